// Stand-in for Unity's 2D colliders (Collider2D, CircleCollider2D, BoxCollider2D), PhysicsMaterial2D,
// ColliderDistance2D and RaycastHit2D: shapes placed at their body's pose, plus the pair geometry the
// 2D world uses (separation, normal and contact point of two shapes, circle sweeps).
using System;

namespace UnityEngine
{
    public sealed class PhysicsMaterial2D : Object
    {
        public PhysicsMaterial2D(string name) { this.name = name; }
        public float friction { get; set; } = 0.4f;
        public float bounciness { get; set; }
    }

    public struct ColliderDistance2D
    {
        internal float distancia;
        public bool isOverlapped => distancia < 0f;
    }

    public struct RaycastHit2D
    {
        internal Collider2D colision;
        internal float distancia;
        public static implicit operator bool(RaycastHit2D hit) => hit.colision != null;
    }

    public abstract class Collider2D : Behaviour
    {
        // Box2D keeps polygons this far apart ("polygon radius"); boxes carry it as a skin.
        internal const float Piel = 0.01f;

        public bool isTrigger { get; set; }
        public PhysicsMaterial2D sharedMaterial { get; set; }

        // Pose in the world and bounding box, refreshed by Colocar.
        internal Rigidbody2D cuerpo;
        internal Mundo2D mundo;
        internal Vector2 centro, amin, amax;
        internal float cos = 1f, sen;
        private float grados;

        internal float Friccion => sharedMaterial != null ? sharedMaterial.friction : 0.4f;
        internal float Rebote => sharedMaterial != null ? sharedMaterial.bounciness : 0f;

        // True when the two overlapped (or touched) at the end of the last Simulate of their world.
        public bool IsTouching(Collider2D collider)
        {
            if (collider == null || mundo == null || collider.mundo != mundo) return false;
            return Participa && collider.Participa && mundo.Tocan(this, collider);
        }

        // Measured at the current poses; isOverlapped when the shapes overlap.
        public ColliderDistance2D Distance(Collider2D collider)
        {
            if (collider == null || !Participa || !collider.Participa) return default;
            Colocar();
            collider.Colocar();
            Geometria2D.Separar(this, collider, out _, out _, out float s);
            return new ColliderDistance2D { distancia = s };
        }

        internal Rigidbody2D CuerpoActual => cuerpo != null && cuerpo.gameObject == gameObject ? cuerpo : GetComponentInParent<Rigidbody2D>();

        internal bool Participa
        {
            get
            {
                if (!enabled || destruido || !gameObject.activeInHierarchy) return false;
                Rigidbody2D c = CuerpoActual;
                return c == null || c.Activo;
            }
        }

        internal void Colocar()
        {
            Rigidbody2D c = CuerpoActual;
            float angulo;
            if (c != null && c.gameObject == gameObject) { centro = c.pos; angulo = c.giro; }
            else { centro = transform.position; angulo = transform.rotation.eulerAngles.z; }
            if (angulo != grados)
            {
                grados = angulo;
                double rad = angulo * (Math.PI / 180.0);
                cos = (float)Math.Cos(rad);
                sen = (float)Math.Sin(rad);
            }
            Vector2 e = Extension();
            amin = centro - e;
            amax = centro + e;
        }

        internal abstract Vector2 Extension();
    }

    public sealed class CircleCollider2D : Collider2D
    {
        private CircleCollider2D() { }
        public float radius { get; set; } = 0.5f;
        internal override Vector2 Extension() => new Vector2(radius, radius);
    }

    public sealed class BoxCollider2D : Collider2D
    {
        private BoxCollider2D() { }
        public Vector2 size { get; set; } = Vector2.one;

        internal override Vector2 Extension()
        {
            float hx = size.x * .5f, hy = size.y * .5f, c = Math.Abs(cos), s = Math.Abs(sen);
            return new Vector2(c * hx + s * hy + Piel, s * hx + c * hy + Piel);
        }

        // World vector of a local one, and local of a world one.
        internal Vector2 AMundo(Vector2 v) => new Vector2(cos * v.x - sen * v.y, sen * v.x + cos * v.y);
        internal Vector2 ALocal(Vector2 v) => new Vector2(cos * v.x + sen * v.y, -sen * v.x + cos * v.y);
    }

    // Plain pair geometry. s is the separation (negative when overlapping, box skins included),
    // n the unit normal from a to b and p a contact point.
    internal static class Geometria2D
    {
        internal static void Separar(Collider2D a, Collider2D b, out Vector2 n, out Vector2 p, out float s)
        {
            if (a is CircleCollider2D ca)
            {
                if (b is CircleCollider2D cb) Circulos(a.centro, ca.radius, b.centro, cb.radius, out n, out p, out s);
                else { CajaCirculo((BoxCollider2D)b, a.centro, ca.radius, out n, out p, out s); n = -n; }
            }
            else if (b is CircleCollider2D cb) CajaCirculo((BoxCollider2D)a, b.centro, cb.radius, out n, out p, out s);
            else Cajas((BoxCollider2D)a, (BoxCollider2D)b, out n, out p, out s);
        }

        internal static void Circulos(Vector2 ca, float ra, Vector2 cb, float rb, out Vector2 n, out Vector2 p, out float s)
        {
            Vector2 d = cb - ca;
            float l = d.magnitude;
            n = l > 1e-6f ? d / l : Vector2.up;
            s = l - ra - rb;
            p = ca + n * (ra + s * .5f);
        }

        // Normal from the box to the circle.
        internal static void CajaCirculo(BoxCollider2D caja, Vector2 c, float r, out Vector2 n, out Vector2 p, out float s)
        {
            Vector2 l = caja.ALocal(c - caja.centro);
            float hx = caja.size.x * .5f, hy = caja.size.y * .5f;
            Vector2 q, nl;
            if (Math.Abs(l.x) <= hx && Math.Abs(l.y) <= hy)
            {
                // Centre inside: out through the nearest face.
                float fx = hx - Math.Abs(l.x), fy = hy - Math.Abs(l.y);
                if (fx < fy) { nl = new Vector2(Mathf.Sign(l.x), 0f); q = new Vector2(nl.x * hx, l.y); s = -fx; }
                else { nl = new Vector2(0f, Mathf.Sign(l.y)); q = new Vector2(l.x, nl.y * hy); s = -fy; }
            }
            else
            {
                q = new Vector2(Mathf.Clamp(l.x, -hx, hx), Mathf.Clamp(l.y, -hy, hy));
                Vector2 d = l - q;
                s = d.magnitude;
                nl = d / s;
            }
            s -= r + Collider2D.Piel;
            n = caja.AMundo(nl);
            p = caja.centro + caja.AMundo(q);
        }

        // Separating axes of two boxes; the axis of least overlap gives the normal.
        internal static void Cajas(BoxCollider2D a, BoxCollider2D b, out Vector2 n, out Vector2 p, out float s)
        {
            Vector2 d = b.centro - a.centro;
            Vector2 a1 = new Vector2(a.cos, a.sen), a2 = new Vector2(-a.sen, a.cos);
            Vector2 b1 = new Vector2(b.cos, b.sen), b2 = new Vector2(-b.sen, b.cos);
            float ax = a.size.x * .5f, ay = a.size.y * .5f, bx = b.size.x * .5f, by = b.size.y * .5f;
            s = float.NegativeInfinity;
            n = Vector2.up;
            for (int i = 0; i < 4; i++)
            {
                Vector2 u = i == 0 ? a1 : i == 1 ? a2 : i == 2 ? b1 : b2;
                float ea = ax * Math.Abs(Vector2.Dot(a1, u)) + ay * Math.Abs(Vector2.Dot(a2, u));
                float eb = bx * Math.Abs(Vector2.Dot(b1, u)) + by * Math.Abs(Vector2.Dot(b2, u));
                float du = Vector2.Dot(d, u);
                float sep = Math.Abs(du) - ea - eb;
                if (sep > s) { s = sep; n = du < 0f ? -u : u; }
            }
            s -= 2f * Collider2D.Piel;
            p = (a.centro + b.centro) * .5f;
        }

        // Distance along the unit direction d at which a circle of radius r leaving o first touches
        // the collider (0 when it starts overlapping it), or infinity.
        internal static float Barrido(Collider2D col, Vector2 o, Vector2 d, float r)
        {
            if (col is CircleCollider2D c) return RayoCirculo(o - c.centro, d, r + c.radius);
            var caja = (BoxCollider2D)col;
            float radio = r + Collider2D.Piel, hx = caja.size.x * .5f, hy = caja.size.y * .5f;
            Vector2 lo = caja.ALocal(o - caja.centro), ld = caja.ALocal(d);
            // The rounded box: two widened boxes and four corner circles.
            float t = Math.Min(RayoCaja(lo, ld, hx + radio, hy), RayoCaja(lo, ld, hx, hy + radio));
            for (int i = 0; i < 4; i++)
            {
                var esquina = new Vector2((i & 1) == 0 ? hx : -hx, (i & 2) == 0 ? hy : -hy);
                t = Math.Min(t, RayoCirculo(lo - esquina, ld, radio));
            }
            return t;
        }

        // Ray from m (relative to the circle's centre) along unit d.
        private static float RayoCirculo(Vector2 m, Vector2 d, float r)
        {
            float c = Vector2.Dot(m, m) - r * r;
            if (c <= 0f) return 0f;
            float b = Vector2.Dot(m, d), disc = b * b - c;
            if (b > 0f || disc < 0f) return float.PositiveInfinity;
            return -b - (float)Math.Sqrt(disc);
        }

        private static float RayoCaja(Vector2 o, Vector2 d, float hx, float hy)
        {
            float entrada = 0f, salida = float.PositiveInfinity;
            for (int eje = 0; eje < 2; eje++)
            {
                float oe = eje == 0 ? o.x : o.y, de = eje == 0 ? d.x : d.y, h = eje == 0 ? hx : hy;
                if (Math.Abs(de) < 1e-9f) { if (Math.Abs(oe) > h) return float.PositiveInfinity; continue; }
                float t1 = (-h - oe) / de, t2 = (h - oe) / de;
                if (t1 > t2) (t1, t2) = (t2, t1);
                entrada = Math.Max(entrada, t1);
                salida = Math.Min(salida, t2);
                if (entrada > salida) return float.PositiveInfinity;
            }
            return entrada;
        }
    }
}
