// Stand-in for Unity's AudioClip and AudioSource: no sound headless; settings are stored.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private AudioClip() { }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public void Play() { }
        public void Stop() { }
    }
}
