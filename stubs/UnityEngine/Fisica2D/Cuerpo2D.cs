// Stand-in for Unity's Rigidbody2D and its enums: the body's pose, velocities, forces and sleep state,
// advanced by the 2D world of its scene (Mundo2D) when that world's PhysicsScene2D.Simulate runs.
using System;

namespace UnityEngine
{
    public enum RigidbodyType2D { Dynamic = 0, Kinematic = 1, Static = 2 }

    [Flags]
    public enum RigidbodyConstraints2D { None = 0, FreezeRotation = 4 }

    public enum CollisionDetectionMode2D { Discrete = 0, Continuous = 1 }

    public enum RigidbodySleepMode2D { NeverSleep = 0, StartAwake = 1, StartAsleep = 2 }

    public enum ForceMode2D { Force = 0, Impulse = 1 }

    public sealed class Rigidbody2D : Component
    {
        // Pose and motion as Box2D keeps them: position, rotation in degrees, velocities.
        internal Vector2 pos;
        internal float giro;
        internal Vector2 vel;
        internal float velGiro;
        internal Vector2 fuerza;
        internal bool despierto = true;
        internal float quietud;
        internal bool hayDestino;
        internal Vector2 destino, velAntes;
        // Filled by the world at each Simulate.
        internal float invMasa, invInercia;
        internal int indice;
        private float masa = 1f;
        private bool simulado = true;

        private Rigidbody2D()
        {
            pos = transform.position;
            giro = transform.rotation.eulerAngles.z;
        }

        public RigidbodyType2D bodyType { get; set; }
        public float gravityScale { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public RigidbodyConstraints2D constraints { get; set; }
        public CollisionDetectionMode2D collisionDetectionMode { get; set; }
        public RigidbodySleepMode2D sleepMode { get; set; } = RigidbodySleepMode2D.StartAwake;
        public float mass { get => masa; set => masa = Mathf.Max(value, 0.0001f); }

        // False takes the body and its colliders out of the world (no contacts, no queries).
        public bool simulated
        {
            get => simulado;
            set { simulado = value; if (!value) { fuerza = Vector2.zero; hayDestino = false; } }
        }

        // Setting the pose teleports the body and wakes it.
        public Vector2 position { get => pos; set { pos = value; hayDestino = false; Despertar(); } }
        public float rotation { get => giro; set { giro = value; Despertar(); } }

        public Vector2 linearVelocity
        {
            get => vel;
            set { if (bodyType == RigidbodyType2D.Static) return; vel = value; if (value.sqrMagnitude > 0f) Despertar(); }
        }

        // Degrees per second.
        public float angularVelocity
        {
            get => velGiro;
            set { if (bodyType == RigidbodyType2D.Static) return; velGiro = value; if (value != 0f) Despertar(); }
        }

        // Force: applied over the next Simulate, then cleared. Impulse: changes the velocity at once.
        public void AddForce(Vector2 force) => AddForce(force, ForceMode2D.Force);

        public void AddForce(Vector2 force, ForceMode2D mode)
        {
            if (bodyType != RigidbodyType2D.Dynamic || !simulado) return;
            if (mode == ForceMode2D.Impulse) vel += force / masa; else fuerza += force;
            Despertar();
        }

        // The body reaches the position during the next Simulate, moving with the velocity that implies.
        public void MovePosition(Vector2 position)
        {
            destino = position;
            hayDestino = true;
            Despertar();
        }

        public bool IsSleeping() => !despierto;

        public void Sleep()
        {
            despierto = false;
            vel = Vector2.zero;
            velGiro = 0f;
            fuerza = Vector2.zero;
            quietud = 0f;
        }

        internal void Despertar()
        {
            if (!despierto) quietud = 0f;
            despierto = true;
        }

        internal bool Dinamico => bodyType == RigidbodyType2D.Dynamic;
        internal bool Activo => simulado && !destruido && gameObject.activeInHierarchy;
    }
}
