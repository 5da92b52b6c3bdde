// Stand-in for Unity's UnityEngine.Object: identity, names and Unity's "fake null" after Destroy.
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        private static int siguienteId;
        private readonly int id = Interlocked.Increment(ref siguienteId);
        private string nombre = "";

        // Set at the end of the frame in which Destroy was called; from then on the object
        // compares equal to null, as in Unity.
        internal bool destruido;

        public string name { get => nombre; set => nombre = value ?? ""; }

        public int GetInstanceID() => id;

        public static void Destroy(Object objeto) => Reproductor.Destruir(objeto);

        // Called once when a destroyed object is taken out: assets drop their data here.
        internal virtual void AlDestruir() { }

        private static bool EsNulo(Object o) => o is null || o.destruido;

        public static bool operator ==(Object a, Object b)
        {
            bool an = EsNulo(a), bn = EsNulo(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !EsNulo(o);

        public override bool Equals(object otro) => otro is Object o ? this == o : otro is null && EsNulo(this);

        public override int GetHashCode() => id;

        public override string ToString() => $"{name} ({GetType().Name})";
    }
}
