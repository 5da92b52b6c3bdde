// Stand-in for Unity's 2D physics worlds: Physics2D, PhysicsScene2D (a scene's own world, stepped only
// by Simulate) and the plain solver behind them. Bodies move by velocity, forces, gravity and damping;
// circles and boxes collide with bounciness and friction (one contact point per pair, no torque on
// boxes); the solver warm-starts resting contacts and corrects overlaps Baumgarte-style; fast bodies
// are substepped so they do not tunnel; touching groups of bodies at rest sleep together.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Physics2D
    {
        public const int DefaultRaycastLayers = -5;
        public static Vector2 gravity { get; set; } = new Vector2(0f, -9.81f);
    }

    public struct PhysicsScene2D
    {
        internal int handle;

        private Mundo2D Mundo => SceneManager.escenas.TryGetValue(handle, out Escena e) ? e.mundo : null;

        public bool Simulate(float step) => Mundo is Mundo2D mundo && mundo.Simular(step);

        // Triggers are hit too, and a circle that starts overlapping hits at once, as Unity's defaults.
        public RaycastHit2D CircleCast(Vector2 origin, float radius, Vector2 direction, float distance, int layerMask)
            => Mundo is Mundo2D mundo ? mundo.Lanzar(origin, radius, direction, distance, layerMask) : default;
    }

    public static class PhysicsSceneExtensions2D
    {
        public static PhysicsScene2D GetPhysicsScene2D(this Scene scene) => new PhysicsScene2D { handle = scene.handle };
    }

    internal sealed class Mundo2D
    {
        private const float Tramo = 0.05f;          // most a body travels in one substep
        private const int MaxSubpasos = 32, Iteraciones = 8, IteracionesPosicion = 3;
        private const float Holgura = 0.005f, Baumgarte = 0.2f, CorreccionMaxima = 0.2f;
        private const float UmbralRebote = 1f;      // Physics2D.bounceThreshold
        private const float TolLineal = 0.01f, TolGiro = 2f, TiempoSueno = 0.5f;  // Physics2D sleep defaults

        private sealed class Contacto
        {
            internal Collider2D a, b;
            internal Rigidbody2D A, B;
            internal Vector2 n, rA, rB;
            internal float s, kn, kt, objetivo, pn, pt, mu;
            // Inverse masses, and inverse inertias in degrees (0 for bodies that do not move here).
            internal float iA, iB, jA, jB;
        }

        private readonly Escena escena;
        private readonly List<Rigidbody2D> cuerpos = new List<Rigidbody2D>();
        private readonly List<Collider2D> colisionadores = new List<Collider2D>();
        private readonly List<Contacto> contactos = new List<Contacto>();
        private readonly List<Contacto> reserva = new List<Contacto>();
        private readonly HashSet<long> tocando = new HashSet<long>();
        private readonly Dictionary<long, Fuerza> fuerzas = new Dictionary<long, Fuerza>();

        private struct Fuerza { internal Vector2 n; internal float normal, tangente; }
        private int[] grupo = new int[0];
        private float[] minimo = new float[0];

        internal Mundo2D(Escena escena) { this.escena = escena; }

        internal bool Tocan(Collider2D a, Collider2D b) => tocando.Contains(Clave(a, b));

        private static long Clave(Collider2D a, Collider2D b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? ((long)x << 32) | (uint)y : ((long)y << 32) | (uint)x;
        }

        // The bodies and colliders of the scene's roots and their children that take part now.
        private void Preparar()
        {
            cuerpos.Clear();
            colisionadores.Clear();
            escena.raices.RemoveAll(r => r == null);
            foreach (GameObject raiz in escena.raices) Recoger(raiz, null);
            foreach (Rigidbody2D c in cuerpos)
            {
                c.invMasa = c.Dinamico ? 1f / c.mass : 0f;
                c.invInercia = 0f;
            }
            foreach (Collider2D col in colisionadores)
            {
                Rigidbody2D c = col.cuerpo;
                // Only circles turn: I = m r^2 / 2 about the centre.
                if (c != null && c.Dinamico && col is CircleCollider2D circulo && col.gameObject == c.gameObject &&
                    (c.constraints & RigidbodyConstraints2D.FreezeRotation) == 0 && circulo.radius > 0f)
                    c.invInercia = 1f / (.5f * c.mass * circulo.radius * circulo.radius);
                col.Colocar();
            }
        }

        private void Recoger(GameObject go, Rigidbody2D cuerpo)
        {
            if (!go.activeSelf) return;
            Rigidbody2D propio = go.GetComponent<Rigidbody2D>();
            if (propio != null)
            {
                cuerpo = propio;
                if (propio.simulated) cuerpos.Add(propio);
            }
            foreach (Component comp in go.componentes)
            {
                if (!(comp is Collider2D col) || col.destruido) continue;
                col.mundo = this;
                col.cuerpo = cuerpo;
                if (col.enabled && (cuerpo == null || cuerpo.simulated)) colisionadores.Add(col);
            }
            foreach (Transform hijo in go.transform.hijos) Recoger(hijo.gameObject, cuerpo);
        }

        internal bool Simular(float dt)
        {
            if (dt <= 0f) return false;
            Preparar();
            // Velocities change once per step, as in one Box2D step; the step is then cut into substeps
            // short enough for contacts not to be missed.
            Velocidades(dt);
            float recorrido = 0f;
            foreach (Rigidbody2D c in cuerpos)
            {
                if (c.bodyType == RigidbodyType2D.Static) continue;
                if (c.hayDestino) { c.velAntes = c.vel; c.vel = (c.destino - c.pos) / dt; }
                if (c.despierto) recorrido = Math.Max(recorrido, c.vel.magnitude * dt);
            }
            int pasos = Math.Min(MaxSubpasos, Math.Max(1, (int)Math.Ceiling(recorrido / Tramo)));
            float h = dt / pasos;
            for (int i = 0; i < pasos; i++)
            {
                Detectar(h, i == 0 ? dt : 0f);
                Resolver();
                if (i == 0) Guardar(dt);
                Posiciones(h);
                Corregir();
            }
            foreach (Rigidbody2D c in cuerpos)
            {
                if (c.hayDestino) { c.pos = c.destino; c.vel = c.velAntes; c.hayDestino = false; }
                c.fuerza = Vector2.zero;
            }
            Dormir(dt);
            Toques();
            foreach (Rigidbody2D c in cuerpos)
            {
                Transform t = c.transform;
                t.position = new Vector3(c.pos.x, c.pos.y, t.position.z);
                t.rotation = Quaternion.Euler(0f, 0f, c.giro);
            }
            return true;
        }

        private static bool Gira(Rigidbody2D c) => (c.constraints & RigidbodyConstraints2D.FreezeRotation) == 0;
        // The lists hold live objects only, so plain reference tests do here.
        private static bool Mueve(Rigidbody2D c) => !(c is null) && c.despierto && c.bodyType != RigidbodyType2D.Static;
        private static bool Dinamico(Rigidbody2D c) => !(c is null) && c.Dinamico;
        private static float InvM(Rigidbody2D c) => !(c is null) && c.Dinamico && c.despierto ? c.invMasa : 0f;
        private static float InvI(Rigidbody2D c) => !(c is null) && c.Dinamico && c.despierto ? c.invInercia : 0f;
        private static float Cruz(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;

        // Velocity of the body's point at offset r (angular velocity in degrees per second).
        private static Vector2 Vel(Rigidbody2D c, Vector2 r)
        {
            if (!Mueve(c)) return Vector2.zero;
            float w = c.velGiro * Mathf.Deg2Rad;
            return c.vel + new Vector2(-w * r.y, w * r.x);
        }

        // A body that wakes the sleeping bodies it touches: an awake dynamic one or a moving kinematic one.
        private static bool Despierta(Rigidbody2D c) => !(c is null) && c.despierto &&
            (c.Dinamico || c.bodyType == RigidbodyType2D.Kinematic && c.vel.sqrMagnitude > 0f);

        private void Velocidades(float h)
        {
            Vector2 g = Physics2D.gravity;
            foreach (Rigidbody2D c in cuerpos)
            {
                if (!c.Dinamico || !c.despierto) continue;
                c.vel += (g * c.gravityScale + c.fuerza * c.invMasa) * h;
                c.vel *= 1f / (1f + h * c.linearDamping);
                c.velGiro = Gira(c) ? c.velGiro / (1f + h * c.angularDamping) : 0f;
            }
        }

        // Contacts of the pairs that may meet during this substep (one side dynamic and one moving). A
        // sleeping body that a waking one touches, or will meet within the substep, wakes; its own
        // sleeping neighbours are found at the next substep.
        private void Detectar(float h, float calentar)
        {
            reserva.AddRange(contactos);
            contactos.Clear();
            for (int i = 0; i < colisionadores.Count; i++)
            {
                Collider2D a = colisionadores[i];
                if (a.isTrigger) continue;
                Rigidbody2D A = a.cuerpo;
                bool mueveA = Mueve(A);
                float margenA = mueveA ? A.vel.magnitude * h : 0f;
                for (int j = i + 1; j < colisionadores.Count; j++)
                {
                    Collider2D b = colisionadores[j];
                    Rigidbody2D B = b.cuerpo;
                    bool mueveB = Mueve(B);
                    if (b.isTrigger || !mueveA && !mueveB || !(A is null) && ReferenceEquals(A, B) || !Dinamico(A) && !Dinamico(B)) continue;
                    float margen = margenA + (mueveB ? B.vel.magnitude * h : 0f) + Holgura;
                    if (a.amin.x > b.amax.x + margen || b.amin.x > a.amax.x + margen ||
                        a.amin.y > b.amax.y + margen || b.amin.y > a.amax.y + margen) continue;
                    Geometria2D.Separar(a, b, out Vector2 n, out Vector2 p, out float s);
                    if (s > margen) continue;
                    Contacto c;
                    if (reserva.Count > 0) { c = reserva[reserva.Count - 1]; reserva.RemoveAt(reserva.Count - 1); }
                    else c = new Contacto();
                    c.a = a; c.b = b; c.A = A; c.B = B; c.n = n; c.s = s;
                    c.rA = p - (A is null ? a.centro : A.pos);
                    c.rB = p - (B is null ? b.centro : B.pos);
                    contactos.Add(c);
                    float vn = Vector2.Dot(Vel(B, c.rB) - Vel(A, c.rA), n);
                    if (s > 0f && vn * h >= -s) continue;
                    if (Dinamico(A) && !A.despierto && Despierta(B)) A.Despertar();
                    if (Dinamico(B) && !B.despierto && Despierta(A)) B.Despertar();
                }
            }
            foreach (Contacto c in contactos) Preparar(c, h);
            // Warm start of the first substep: a pair that touched in the previous step starts from the
            // impulse it needed then, which lets resting stacks (a heavy drop on light blocks) settle.
            if (calentar > 0f) foreach (Contacto c in contactos)
            {
                if (c.kn <= 0f || !fuerzas.TryGetValue(Clave(c.a, c.b), out Fuerza f) || Vector2.Dot(f.n, c.n) < .95f) continue;
                c.pn = f.normal * calentar;
                c.pt = f.tangente * calentar;
                Aplicar(c, c.n * c.pn + Vector2.Perpendicular(c.n) * c.pt);
            }
        }

        private void Guardar(float h)
        {
            fuerzas.Clear();
            foreach (Contacto c in contactos)
                if (c.pn > 0f) fuerzas[Clave(c.a, c.b)] = new Fuerza { n = c.n, normal = c.pn / h, tangente = c.pt / h };
        }

        private static void Preparar(Contacto c, float h)
        {
            Vector2 n = c.n, t = Vector2.Perpendicular(n);
            float iA = InvM(c.A), iB = InvM(c.B), jA = InvI(c.A), jB = InvI(c.B);
            c.iA = iA; c.iB = iB; c.jA = jA * Mathf.Rad2Deg; c.jB = jB * Mathf.Rad2Deg;
            float cnA = Cruz(c.rA, n), cnB = Cruz(c.rB, n), ctA = Cruz(c.rA, t), ctB = Cruz(c.rB, t);
            c.kn = iA + iB + jA * cnA * cnA + jB * cnB * cnB;
            c.kt = iA + iB + jA * ctA * ctA + jB * ctB * ctB;
            // Box2D mixing: friction sqrt(a*b), bounciness the larger one.
            c.mu = (float)Math.Sqrt(c.a.Friccion * c.b.Friccion);
            float e = Math.Max(c.a.Rebote, c.b.Rebote);
            float vn = Vector2.Dot(Vel(c.B, c.rB) - Vel(c.A, c.rA), n);
            float rebote = vn < -UmbralRebote ? -e * vn : 0f;
            // Apart: they may close the gap within this substep (and bounce if they would meet fast).
            c.objetivo = c.s > 0f ? (rebote > 0f && vn * h < -c.s ? rebote : -c.s / h) : rebote;
            c.pn = c.pt = 0f;
        }

        private void Resolver()
        {
            for (int it = 0; it < Iteraciones; it++)
                foreach (Contacto c in contactos)
                {
                    if (c.kn <= 0f) continue;
                    Vector2 t = Vector2.Perpendicular(c.n);
                    float vt = Vector2.Dot(Vel(c.B, c.rB) - Vel(c.A, c.rA), t);
                    float limite = c.mu * c.pn, pt = Mathf.Clamp(c.pt - vt / c.kt, -limite, limite);
                    Aplicar(c, t * (pt - c.pt));
                    c.pt = pt;
                    float vn = Vector2.Dot(Vel(c.B, c.rB) - Vel(c.A, c.rA), c.n);
                    float pn = Math.Max(c.pn + (c.objetivo - vn) / c.kn, 0f);
                    Aplicar(c, c.n * (pn - c.pn));
                    c.pn = pn;
                }
        }

        private static void Aplicar(Contacto c, Vector2 impulso)
        {
            if (c.iA > 0f) { c.A.vel -= impulso * c.iA; c.A.velGiro -= Cruz(c.rA, impulso) * c.jA; }
            if (c.iB > 0f) { c.B.vel += impulso * c.iB; c.B.velGiro += Cruz(c.rB, impulso) * c.jB; }
        }

        private void Posiciones(float h)
        {
            foreach (Rigidbody2D c in cuerpos)
            {
                if (!Mueve(c)) continue;
                c.pos += c.vel * h;
                if (Gira(c)) c.giro += c.velGiro * h;
            }
            foreach (Collider2D col in colisionadores) if (Mueve(col.cuerpo)) col.Colocar();
        }

        // Pushes overlapping pairs apart (a fraction of the overlap beyond the slop per pass).
        private void Corregir()
        {
            for (int it = 0; it < IteracionesPosicion; it++)
                foreach (Contacto c in contactos)
                {
                    float iA = c.iA, iB = c.iB;
                    if (iA + iB <= 0f) continue;
                    Geometria2D.Separar(c.a, c.b, out Vector2 n, out _, out float s);
                    float correccion = Mathf.Clamp(Baumgarte * (s + Holgura), -CorreccionMaxima, 0f);
                    if (correccion >= 0f) continue;
                    float paso = -correccion / (iA + iB);
                    if (iA > 0f) { c.A.pos -= n * (paso * iA); c.a.Colocar(); }
                    if (iB > 0f) { c.B.pos += n * (paso * iB); c.b.Colocar(); }
                }
        }

        // Box2D's rule: a group of touching dynamic bodies sleeps when all of it has been still for
        // TiempoSueno.
        private void Dormir(float dt)
        {
            if (grupo.Length < cuerpos.Count) { grupo = new int[cuerpos.Count * 2]; minimo = new float[grupo.Length]; }
            for (int i = 0; i < cuerpos.Count; i++)
            {
                Rigidbody2D c = cuerpos[i];
                c.indice = i;
                grupo[i] = i;
                minimo[i] = float.PositiveInfinity;
                if (!c.Dinamico || !c.despierto) continue;
                bool quieto = c.sleepMode != RigidbodySleepMode2D.NeverSleep && c.vel.sqrMagnitude <= TolLineal * TolLineal &&
                    Math.Abs(c.velGiro) <= TolGiro;
                c.quietud = quieto ? c.quietud + dt : 0f;
            }
            foreach (Contacto c in contactos)
                if (c.s <= 0f && Dinamico(c.A) && Dinamico(c.B) && c.A.despierto && c.B.despierto)
                    grupo[Raiz(c.A.indice)] = Raiz(c.B.indice);
            foreach (Rigidbody2D c in cuerpos)
            {
                if (!c.Dinamico || !c.despierto) continue;
                int r = Raiz(c.indice);
                minimo[r] = Math.Min(minimo[r], c.quietud);
            }
            foreach (Rigidbody2D c in cuerpos)
                if (c.Dinamico && c.despierto && minimo[Raiz(c.indice)] >= TiempoSueno) c.Sleep();
        }

        private int Raiz(int i)
        {
            while (grupo[i] != i) i = grupo[i] = grupo[grupo[i]];
            return i;
        }

        // Pairs that overlap at the end of the step, triggers included (for IsTouching).
        private void Toques()
        {
            tocando.Clear();
            foreach (Collider2D col in colisionadores) col.Colocar();
            for (int i = 0; i < colisionadores.Count; i++)
                for (int j = i + 1; j < colisionadores.Count; j++)
                {
                    Collider2D a = colisionadores[i], b = colisionadores[j];
                    if (!(a.cuerpo is null) && ReferenceEquals(a.cuerpo, b.cuerpo) || !Dinamico(a.cuerpo) && !Dinamico(b.cuerpo) ||
                        a.amin.x > b.amax.x || b.amin.x > a.amax.x || a.amin.y > b.amax.y || b.amin.y > a.amax.y) continue;
                    Geometria2D.Separar(a, b, out _, out _, out float s);
                    if (s <= 0f) tocando.Add(Clave(a, b));
                }
        }

        internal RaycastHit2D Lanzar(Vector2 origen, float radio, Vector2 direccion, float distancia, int capas)
        {
            Preparar();
            Vector2 d = direccion.sqrMagnitude > 0f ? direccion.normalized : Vector2.zero;
            var golpe = new RaycastHit2D { distancia = float.PositiveInfinity };
            foreach (Collider2D col in colisionadores)
            {
                if ((capas & (1 << col.gameObject.layer)) == 0) continue;
                float t = Geometria2D.Barrido(col, origen, d, radio);
                if (t <= distancia && t < golpe.distancia) { golpe.distancia = t; golpe.colision = col; }
            }
            return golpe;
        }
    }
}
