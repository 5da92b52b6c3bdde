// Stand-in for Unity's UnityEngine.Collision and ContactPoint: the argument of OnCollisionEnter (the stand-in sends none itself).
namespace UnityEngine
{
    public class Collision
    {
        private readonly ContactPoint[] contactos;

        internal Collision(Vector3 velocidadRelativa, params ContactPoint[] contactos)
        {
            relativeVelocity = velocidadRelativa;
            this.contactos = contactos;
        }

        public Vector3 relativeVelocity { get; }
        public int contactCount => contactos.Length;
        public ContactPoint GetContact(int index) => contactos[index];
    }

    public struct ContactPoint
    {
        internal ContactPoint(Vector3 normal) { this.normal = normal; }
        public Vector3 normal { get; }
    }
}
