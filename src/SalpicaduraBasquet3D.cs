/*
 * Drives the impact effect of the 3D ball. A strong enough collision squashes the ball through
 * `Deformacion`. A harder one scatters 12 pooled spheres, created once by `Montar`, which
 * `LateUpdate` moves by hand, pulls back toward the ball and shrinks until `Reunir` hides them.
 * `desde` below zero means no effect is running, and `Montar` must set `mundo` before any impact
 * is handled.
 */
using UnityEngine;

namespace TaldaLia
{
    // Salpicadura de la gota 3D del basquet; no usa la física 2D.
    [DisallowMultipleComponent]
    internal sealed class SalpicaduraBasquet3D : MonoBehaviour
    {
        private const int Cantidad = 12;
        private const float Duracion = 0.62f;
        private readonly Transform[] gotas = new Transform[Cantidad];
        private readonly Vector3[] velocidades = new Vector3[Cantidad];
        private readonly float[] radios = new float[Cantidad];
        private Transform mundo;
        private bool permitido = true;
        private bool partida;
        /// <summary>
        /// Time of the current impact, or −1 when idle.
        /// </summary>
        private float desde = -1f;
        /// <summary>
        /// Impact strength normalised to 0–1.
        /// </summary>
        private float presion;

        // Escala con la que se deforma la gota tras un impacto.
        internal Vector3 Deformacion
        {
            get
            {
                if (desde < 0f) return Vector3.one;
                float edad = Time.time - desde;
                // The squash fades over 0.24 s. At full strength and age 0 the scale is (1.23,
                // 0.66, 1.23).
                float vida = Mathf.Clamp01(1f - edad / .24f) * presion;
                // When the drops burst, the ball scale starts at 0.23 and eases back to full
                // between 0.1 and 0.62 s.
                float arranque = partida ? Mathf.Lerp(.23f, 1f, Mathf.SmoothStep(0f, 1f, (edad - .1f) / .52f)) : 1f;
                return new Vector3(1f + .23f * vida, 1f - .34f * vida, 1f + .23f * vida) * arranque;
            }
        }

        internal static SalpicaduraBasquet3D Montar(GameObject gota, Transform mundo, Mesh esfera, Material agua)
        {
            SalpicaduraBasquet3D salpicadura = gota.AddComponent<SalpicaduraBasquet3D>();
            salpicadura.mundo = mundo;
            for (int i = 0; i < Cantidad; i++)
            {
                GameObject objeto = new GameObject("Gota de salpicadura") { layer = mundo.gameObject.layer };
                objeto.transform.SetParent(mundo, false);
                objeto.AddComponent<MeshFilter>().sharedMesh = esfera;
                MeshRenderer dibujo = objeto.AddComponent<MeshRenderer>();
                dibujo.sharedMaterial = agua;
                dibujo.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                dibujo.receiveShadows = false;
                objeto.SetActive(false);
                salpicadura.gotas[i] = objeto.transform;
            }
            return salpicadura;
        }

        internal void Permitir(bool valor)
        {
            permitido = valor;
            // Forbidding the effect also cancels one already running.
            if (!valor && desde >= 0f) Reunir();
        }

        private void OnDisable()
        {
            if (desde >= 0f) Reunir();
        }

        // Un impacto fuerte reparte gotas en espiral alrededor del punto de choque.
        private void OnCollisionEnter(Collision colision)
        {
            // `&&` binds tighter than `||`, so impacts are ignored only while an effect started
            // less than 0.28 s ago.
            if (!permitido || colision.contactCount == 0 || desde >= 0f && Time.time - desde < .28f) return;
            Vector3 normal = colision.GetContact(0).normal;
            // Only the part of the relative speed along the contact normal counts, and under 1 m/s
            // nothing happens.
            float impacto = Mathf.Abs(Vector3.Dot(colision.relativeVelocity, normal));
            if (impacto < 1f) return;
            Reunir();
            desde = Time.time;
            // Strength maps 1–4.8 m/s onto 0–1. The spheres burst only from 2.55 m/s, about 0.41
            // strength.
            presion = Mathf.InverseLerp(1f, 4.8f, impacto);
            partida = impacto >= 2.55f;
            if (!partida) return;
            Vector3 local = mundo.InverseTransformPoint(transform.position);
            // Tilting the normal upward makes the drops rise even after side hits.
            Vector3 normalLocal = (mundo.InverseTransformDirection(normal) + Vector3.up * .75f).normalized;
            Vector3 borde = Vector3.Cross(normalLocal, Vector3.forward).normalized;
            // If the normal is parallel to forward the cross product vanishes, so a fixed axis is
            // used instead.
            if (borde.sqrMagnitude < .1f) borde = Vector3.right;
            Vector3 borde2 = Vector3.Cross(borde, normalLocal).normalized;
            for (int i = 0; i < Cantidad; i++)
            {
                // Steps by the golden angle so the 12 drops spread in a spiral instead of
                // bunching.
                float angulo = i * 2.39996f;
                // Cycles 0, 1/3, 2/3, 1 to vary drop size and upward speed.
                float nivel = (i % 4) / 3f;
                Vector3 radial = borde * Mathf.Cos(angulo) + borde2 * Mathf.Sin(angulo);
                Transform gota = gotas[i];
                gota.localPosition = local + radial * .095f;
                radios[i] = Mathf.Lerp(.076f, .155f, nivel);
                gota.localScale = Vector3.one * radios[i];
                velocidades[i] = radial * Mathf.Lerp(1.15f, 2.35f, presion) + normalLocal * Mathf.Lerp(1.1f, 2.4f, nivel);
                gota.gameObject.SetActive(true);
            }
        }

        private void LateUpdate()
        {
            if (desde < 0f) return;
            float edad = Time.time - desde;
            if (edad >= (partida ? Duracion : .24f)) { Reunir(); return; }
            if (!partida) return;
            // The step is capped at 0.035 s so a slow frame cannot throw drops far.
            float dt = Mathf.Min(Time.deltaTime, .035f);
            // Pull-back stays at 0 until 0.22 s, then eases to 1 by the end of the effect.
            float avance = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.22f, Duracion, edad));
            Vector3 regreso = mundo.InverseTransformPoint(transform.position);
            for (int i = 0; i < Cantidad; i++)
            {
                Transform gota = gotas[i];
                Vector3 velocidad = velocidades[i] + Vector3.down * (5.6f * dt);
                Vector3 posicion = gota.localPosition + velocidad * dt;
                // Drops bounce on a floor at local y 0.035, keeping 76% of horizontal speed and
                // 40% of vertical speed.
                if (posicion.y < .035f && velocidad.y < 0f)
                {
                    velocidad = new Vector3(velocidad.x * .76f, -velocidad.y * .4f, velocidad.z * .76f);
                    posicion.y = .035f;
                }
                velocidades[i] = velocidad;
                // Drops drift up to 55% of the way to the ball's current position and shrink to
                // 18% of their size.
                gota.localPosition = Vector3.Lerp(posicion, regreso, avance * .55f);
                gota.localScale = Vector3.one * (radios[i] * (1f - .82f * avance));
            }
        }

        private void Reunir()
        {
            desde = -1f;
            partida = false;
            foreach (Transform gota in gotas) if (gota != null && gota.gameObject.activeSelf) gota.gameObject.SetActive(false);
        }
    }
}
