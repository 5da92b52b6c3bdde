// Stand-in for Unity's 3D colliders and PhysicsMaterial: stores only, the stand-in solves no contacts.
namespace UnityEngine
{
    public class Collider : Component
    {
        internal Collider() { }
        public PhysicsMaterial sharedMaterial { get; set; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
    }

    public sealed class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
    }

    public sealed class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
    }

    public sealed class PhysicsMaterial : Object
    {
        public PhysicsMaterial(string name) { this.name = name; }
        public float bounciness { get; set; }
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public PhysicsMaterialCombine bounceCombine { get; set; }
    }

    /// <summary>
    /// Only Average is defined in this stub, while Unity's enum also has Multiply, Minimum and
    /// Maximum, so no other combine mode can be set here.
    /// </summary>
    public enum PhysicsMaterialCombine { Average = 0 }
}
