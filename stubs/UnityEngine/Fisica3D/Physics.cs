// Stand-in for Unity's UnityEngine.Physics: the gravity of the default 3D world and its step after FixedUpdate.
namespace UnityEngine
{
    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        // Called by the player after FixedUpdate.
        internal static void Paso(float paso)
        {
            foreach (Rigidbody cuerpo in Rigidbody.cuerpos.ToArray()) cuerpo.Paso(paso);
        }
    }
}
