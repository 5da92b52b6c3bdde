// Stand-in for Unity's UnityEngine.Collision and ContactPoint: the argument of OnCollisionEnter (the stand-in sends none itself).
namespace UnityEngine
{
    public class Collision
    {
        private readonly ContactPoint[] contactos = System.Array.Empty<ContactPoint>();

        public Vector3 relativeVelocity { get; }
        public int contactCount => contactos.Length;
        public ContactPoint GetContact(int index) => contactos[index];
    }

    public struct ContactPoint
    {
        public Vector3 normal { get; }
    }
}
