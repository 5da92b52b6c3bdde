// Stand-in for Unity's UnityEngine.Rigidbody: gravity, forces, velocity and damping in the default world; no contacts.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> cuerpos = new List<Rigidbody>();
        private Vector3 aceleracion;

        public Rigidbody() { cuerpos.Add(this); }

        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        // Stores: there are no contacts, and interpolation is visual only.
        public bool detectCollisions { get; set; } = true;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        // The body's pose is its transform's world pose.
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        // Accumulated until the next physics step, as in Unity; ignored on a kinematic body.
        // Acceleration is the only mode the scripts use.
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (!isKinematic) aceleracion += force;
        }

        // One step of semi-implicit Euler: velocity first, then damping, then the pose.
        internal void Paso(float dt)
        {
            Vector3 a = aceleracion;
            aceleracion = Vector3.zero;
            if (isKinematic || !gameObject.activeInHierarchy) return;
            if (useGravity) a += Physics.gravity;
            linearVelocity += a * dt;
            angularVelocity *= Math.Max(0f, 1f - angularDamping * dt);
            position += linearVelocity * dt;
            float angulo = angularVelocity.magnitude * dt;
            if (angulo > 0f)
            {
                Vector3 eje = angularVelocity.normalized * (float)Math.Sin(angulo / 2f);
                Quaternion giro = new Quaternion(eje.x, eje.y, eje.z, (float)Math.Cos(angulo / 2f));
                rotation = Quaternion.Normalized(giro * rotation);
            }
        }

        internal override void AlDestruir() => cuerpos.Remove(this);
    }

    public enum ForceMode { Acceleration = 5 }

    public enum RigidbodyInterpolation { None = 0, Interpolate = 1 }

    public enum CollisionDetectionMode { Discrete = 0, ContinuousDynamic = 2 }
}
