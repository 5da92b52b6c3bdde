/*
 * Software rasterizer for the floating droplet, writing packed ARGB ints into a buffer of 224×208
 * units times escala. Actualizar clears the buffer, then draws the body through an inverse
 * rotate-and-scale mapping (clothing back, tinted face, clothing front), then splash droplets,
 * then rest-scene props. It keeps the last drawn origin, center, size and rotation so PuntoTocable
 * and PuntoSobreCuerpo hit-test against that frame. Tinted face images are cached per gesture
 * until the tint changes. Every shape ends in Mezclar, which blends each pixel with the
 * source-over formula.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TaldaLia
{
    /// <summary>Framebuffer CPU de la gotita con giro, rebote y partículas de agua combinados.</summary>
    internal sealed class ImagenMascotaFlotante
    {
        /// <summary>
        /// Example: escala 1.5 gives a 336×312 buffer.
        /// </summary>
        internal readonly int Ancho, Alto;
        /// <summary>
        /// Row-major, index y * Ancho + x, each int holding alpha, red, green and blue from high
        /// byte to low.
        /// </summary>
        internal readonly int[] Pixeles;

        private readonly RostroGotita rostro;
        private readonly float escala;
        private readonly Vector2 centro;
        /// <summary>
        /// Tint that the coloreado cache was built with; a different tint empties the cache.
        /// </summary>
        private Color tinteAnterior;
        /// <summary>
        /// Written by Actualizar and DibujarGota; the hit-tests read them, so they describe only
        /// the last drawn frame.
        /// </summary>
        private Vector2 origenDibujado, centroDibujado, tamañoDibujado;
        private float senoDibujado, cosenoDibujado;
        private readonly DibujosReposoGotita utileria = new DibujosReposoGotita();
        private readonly Dictionary<GestoGotita, Color32[]> coloreado = new Dictionary<GestoGotita, Color32[]>();

        internal ImagenMascotaFlotante(Sprite arte, float escala)
        {
            this.escala = escala;
            Ancho = Mathf.RoundToInt(224 * escala);
            Alto = Mathf.RoundToInt(208 * escala);
            Pixeles = new int[Ancho * Alto];
            // Anchor for the body: horizontal middle, 55% of the height from row 0.
            centro = new Vector2(Ancho / 2f, Alto * 0.55f);
            rostro = RostroGotita.De(arte);
        }

        /// <summary>
        /// Top-left of the buffer in world coordinates, chosen so the given position lands on
        /// centro.
        /// </summary>
        internal Vector2 Origen(Vector2 posicion) => posicion - centro;

        /// <summary>
        /// Uses the last frame's rounded origin; a point is touchable where the drawn alpha is at
        /// least 128, and outside the buffer it never is.
        /// </summary>
        internal bool PuntoTocable(Vector2 cursor)
        {
            var local = cursor - origenDibujado;
            int x = Mathf.FloorToInt(local.x), y = Mathf.FloorToInt(local.y);
            return x >= 0 && x < Ancho && y >= 0 && y < Alto
                && ((uint)Pixeles[y * Ancho + x] >> 24) >= 128;
        }

        /// <summary>
        /// Repeats DibujarGota's inverse mapping to get texture coordinates u and v, then tests the
        /// Normal gesture's face alpha. The result flips v so that the top of the body has y = 1.
        /// </summary>
        internal bool PuntoSobreCuerpo(Vector2 cursor, out Vector2 punto)
        {
            var local = cursor - origenDibujado;
            punto = Vector2.zero;
            // Before the first draw the stored size is zero, so nothing counts as body.
            if (tamañoDibujado.x <= 0 || tamañoDibujado.y <= 0) return false;
            Vector2 rotado = local + Vector2.one * 0.5f - centroDibujado;
            float u = (rotado.x * cosenoDibujado + rotado.y * senoDibujado) / tamañoDibujado.x + 0.5f;
            float v = (-rotado.x * senoDibujado + rotado.y * cosenoDibujado) / tamañoDibujado.y + 0.5f;
            // Rows with v ≥ 0.828 are where DibujarGota draws no face, so they are not body
            // either.
            if (u < 0 || u >= 1 || v < 0
                || v >= 0.828f) return false;
            // The face image is read as 256×256 with rows flipped: u = v = 0.5 gives (255 − 128) *
            // 256 + 128 = 32640.
            int indice = (255 - (int)(v * 256))
                * 256 + (int)(u * 256);
            if (rostro.Pixeles(GestoGotita.Normal)[indice].a < 128) return false;
            punto = new Vector2(u, 1 - v);
            return true;
        }

        internal void Actualizar(FisicaMascotaEscritorio fisica,
            RopaMascotaFlotante ropa, PoseGotita pose)
        {
            System.Array.Clear(Pixeles, 0, Pixeles.Length);
            var origen = Origen(fisica.Posicion);
            // Rounded to whole pixels, the same origin PuntoTocable uses.
            origenDibujado = new Vector2(Mathf.RoundToInt(origen.x), Mathf.RoundToInt(origen.y));
            // edad reaches 1 when the splash ends. contacto stays at 0.11 until edad 0.11, then
            // grows smoothly to 1: edad 0.555 gives InverseLerp 0.5 and contacto 0.555. Body size
            // follows contacto, and body opacity goes from 0.26 to 1.
            float edad = fisica.EdadSalpicadura / 0.64f;
            bool salpicar = edad < 1;
            float contacto = salpicar ? Mathf.SmoothStep(0.11f, 1, Mathf.InverseLerp(0.11f, 1, edad)) : 1;
            var deformacion = Vector2.Scale(fisica.Deformacion, pose.Escala);
            var posicion = centro + new Vector2(pose.Desplazamiento.x, -pose.Desplazamiento.y) * escala;
            float ancho = 166 * escala * deformacion.x * contacto;
            float alto = 170 * escala * deformacion.y * contacto;
            // Tilt from horizontal speed, clamped to ±0.26 rad (at escala 1, a speed of 1170
            // reaches the limit), minus the pose angle converted from degrees.
            float giro = Mathf.Clamp(fisica.Velocidad.x / (4500 * escala), -0.26f, 0.26f) - pose.Giro * (Mathf.PI / 180f);
            DibujarGota(posicion, ancho, alto, giro, RostroColoreado(pose.Gesto, ropa.Tinte),
                ropa.Fondo, ropa.Frente, salpicar ? Mathf.Lerp(0.26f, 1, contacto) : 1);

            // A fully transparent tint falls back to white for the droplets.
            if (salpicar) Salpicar(fisica, edad, ropa.Tinte.a > 0 ? ropa.Tinte : Color.white);
            if (DibujosReposoGotita.UsaUtileria(pose.Escena))
                DibujarUtileria(pose, posicion, ancho, alto, giro);
        }

        /// <summary>
        /// Eleven droplets are spread by the golden angle, offset by the splash count so
        /// consecutive splashes differ. Their origin starts at the impact offset, capped at 46 *
        /// escala, and slides to centro. The sine factor makes them fly out and come back to zero
        /// at both ends of the splash.
        /// </summary>
        private void Salpicar(FisicaMascotaEscritorio fisica, float edad, Color tinte)
        {
            var origen = centro + Vector2.ClampMagnitude(
                fisica.PosicionImpacto - fisica.Posicion, 46 * escala) * (1 - edad);
            var color = (Color32)Color.Lerp(new Color(0.34f, 0.88f, 0.94f, 0.95f), tinte, 0.22f);
            float onda = Mathf.Sin(edad * Mathf.PI);
            const int cuentas = 11;
            for (int i = 0; i < cuentas; i++)
            {
                float angulo = i * 2.39996f + fisica.Salpicaduras * 0.39f;
                // Reach cycles through 23, 33, 43, 53 and 63 units.
                float alcance = (23 + i % 5 * 10) * escala;
                var lanzamiento = new Vector2(
                    Mathf.Cos(angulo) * alcance, Mathf.Sin(angulo) * alcance + 19 * edad * escala) * onda;
                var gota = Vector2.Lerp(origen, centro, edad) + lanzamiento;
                // Each radius shrinks to 28% at the end of the splash; the second, smaller oval is
                // a highlight that fades to transparent.
                float radio = (4 + i % 4 * 1.35f) * escala * (1 - edad * 0.72f);
                Ovoide(gota, radio * 0.85f, radio * 1.23f, color);
                Ovoide(gota + new Vector2(-radio * 0.22f, -radio * 0.38f), radio * 0.29f, radio * 0.22f,
                    new Color32(219, 255, 255, (byte)(220 * (1 - edad))));
            }
        }

        /// <summary>Fondo de la ropa, rostro y frente de la ropa se muestrean con la misma transformación
        /// inversa y se componen en ese orden en un búfer por píxel.</summary>
        private void DibujarGota(Vector2 posicion, float ancho, float alto, float giro,
            Color32[] sprite, Color32[] fondo, Color32[] frente, float opacidad)
        {
            // radio = 0.55 * (w + h) is larger than the half-diagonal of a w×h rectangle, so the
            // scanned square covers the body at any rotation.
            float seno = Mathf.Sin(giro), coseno = Mathf.Cos(giro), radio = (ancho + alto) * 0.55f;
            centroDibujado = posicion;
            tamañoDibujado = new Vector2(ancho, alto);
            senoDibujado = seno;
            cosenoDibujado = coseno;
            int minX = Mathf.Max(0, Mathf.FloorToInt(posicion.x - radio)),
                maxX = Mathf.Min(Ancho, Mathf.CeilToInt(posicion.x + radio)),
                minY = Mathf.Max(0, Mathf.FloorToInt(posicion.y - radio)),
                maxY = Mathf.Min(Alto, Mathf.CeilToInt(posicion.y + radio));
            for (int y = minY; y < maxY; y++)
            {
                float dy = y + 0.5f - posicion.y;
                for (int x = minX; x < maxX; x++)
                {
                    float dx = x + 0.5f - posicion.x;
                    // Rotates the pixel center back into the body's frame and normalizes it to [0,
                    // 1); pixels outside are skipped.
                    float u = (dx * coseno + dy * seno) / ancho + 0.5f;
                    float v = (-dx * seno + dy * coseno) / alto + 0.5f;
                    if (u < 0 || u >= 1 || v < 0 || v >= 1) continue;
                    int indice = (255 - (int)(v * 256))
                        * 256 + (int)(u * 256);
                    if (fondo != null) MezclarCapa(x, y, fondo[indice], opacidad);
                    // The face stops at v = 0.828, while the clothing layers, when present, cover
                    // the full square.
                    if (v < 0.828f) MezclarCapa(x, y, sprite[indice], opacidad);
                    if (frente != null) MezclarCapa(x, y, frente[indice], opacidad);
                }
            }
        }

        /// <summary>Tiñe el cuerpo de la gotita sin volver a dibujar los ojos ni la boca oscuros.</summary>
        private Color32[] RostroColoreado(GestoGotita gesto, Color tinte)
        {
            // A tint with zero alpha returns the untinted shared array. Otherwise one tinted copy
            // per gesture is built and kept.
            var normal = rostro.Pixeles(gesto);
            if (tinte.a == 0) return normal;
            if (tinteAnterior != tinte)
            {
                tinteAnterior = tinte;
                coloreado.Clear();
            }
            if (coloreado.TryGetValue(gesto, out var versión)) return versión;
            versión = (Color32[])normal.Clone();
            for (int i = 0; i < versión.Length; i++)
            {
                Color pixel = versión[i];
                // The mask picks pixels where min(g, b) exceeds r by about 0.025 to 0.14 and green
                // is at least about 0.16; dark eyes and mouth with low green keep their color.
                float verdeMenosRojo = Mathf.Min(pixel.g, pixel.b) - pixel.r;
                float campo = Suavizar(0.025f, 0.14f, verdeMenosRojo)
                    * Suavizar(0.16f, 0.4f, pixel.g);
                if (campo <= 0 || pixel.a <= 0) continue;
                // Conserva la luz y sombra del diseño.
                float luz = pixel.r * 0.299f + pixel.g * 0.587f + pixel.b * 0.114f;
                // Example: luminance 1 gives modulación 1.22 and pulls the tinted color 60% toward
                // white; luminance 0 gives 0.43 and no whitening.
                float pálidos = Suavizar(0.63f, 0.96f, luz) * 0.6f;
                float modulación = Mathf.Lerp(0.43f, 1.22f, luz);
                var teñido = new Color(Mathf.Clamp01(tinte.r * modulación),
                    Mathf.Clamp01(tinte.g * modulación), Mathf.Clamp01(tinte.b * modulación), pixel.a);
                var blanco = new Color(1, 1, 1, pixel.a);
                versión[i] = (Color32)Color.Lerp(pixel, Color.Lerp(teñido, blanco, pálidos), campo);
            }
            coloreado.Add(gesto, versión);
            return versión;
        }

        /// <summary>
        /// 0 at or below inicio, 1 at or above fin, with a smooth curve in between.
        /// </summary>
        private static float Suavizar(float inicio, float fin, float x) =>
            Mathf.SmoothStep(0, 1, Mathf.InverseLerp(inicio, fin, x));

        private void MezclarCapa(int x, int y, Color32 pixel, float opacidad)
        {
            // Nearly transparent samples below alpha 5 are skipped; the rest have their alpha
            // scaled by the layer opacity.
            if (pixel.a < 5) return;
            pixel.a = (byte)(pixel.a * opacidad);
            Mezclar(x, y, pixel);
        }

        /// <summary>Dibuja la utilería de la escena de reposo siguiendo la pose y el giro de la gotita.</summary>
        private void DibujarUtileria(PoseGotita pose, Vector2 posicion, float ancho, float alto, float giro)
        {
            float seno = Mathf.Sin(giro), coseno = Mathf.Cos(giro);
            // Los trazos del reposo usan un lienzo de 256 px y se llevan al escenario con la
            // transformación de la gotita.
            var xEscena = new Vector2(coseno, seno) * (ancho / 256f);
            var yEscena = new Vector2(-seno, coseno) * (alto / 256f);
            // Canvas point (0, 0) lands here, so canvas point (128, 128) lands on the body center.
            var esquina = posicion - 128 * (xEscena + yEscena);
            foreach (TrazoReposoGotita trazo in utileria.Preparar(pose))
            {
                var inicio = esquina + xEscena * trazo.A.x + yEscena * trazo.A.y;
                var fin = esquina + xEscena * trazo.B.x + yEscena * trazo.B.y;
                // For ovals A is the center and B the radii; a line's width is halved into a stamp
                // radius by the 512; rectangles span from A to B along the rotated axes.
                if (trazo.Tipo == TrazoReposoGotita.Forma.Ovalo)
                    Ovoide(inicio, trazo.B.x * ancho / 256f, trazo.B.y * alto / 256f, trazo.Color);
                else if (trazo.Tipo == TrazoReposoGotita.Forma.Linea)
                    Linea(inicio, fin, trazo.Color, trazo.Ancho * ancho / 512f);
                else PintarRectangulo(inicio, xEscena * (trazo.B.x - trazo.A.x),
                    yEscena * (trazo.B.y - trazo.A.y), trazo.Color);
            }
        }

        /// <summary>
        /// Fills the parallelogram a, a+ab, a+ad by scanning its bounding box and projecting each
        /// pixel center onto both edges; it is exact here because the two scene axes are
        /// perpendicular.
        /// </summary>
        private void PintarRectangulo(Vector2 a, Vector2 ab, Vector2 ad, Color32 tinta)
        {
            var b = a + ab; var c = b + ad; var d = a + ad;
            Vector2 minima = Vector2.Min(Vector2.Min(a, b), Vector2.Min(c, d));
            Vector2 maxima = Vector2.Max(Vector2.Max(a, b), Vector2.Max(c, d));
            for (int y = Mathf.Max(0, Mathf.FloorToInt(minima.y));
                y < Mathf.Min(Alto, Mathf.CeilToInt(maxima.y)); y++)
                for (int x = Mathf.Max(0, Mathf.FloorToInt(minima.x));
                    x < Mathf.Min(Ancho, Mathf.CeilToInt(maxima.x)); x++)
                {
                    Vector2 muestra = new Vector2(x + 0.5f, y + 0.5f) - a;
                    float u = Vector2.Dot(muestra, ab) / ab.sqrMagnitude;
                    float v = Vector2.Dot(muestra, ad) / ad.sqrMagnitude;
                    if (u >= 0 && u <= 1 && v >= 0 && v <= 1)
                        Mezclar(x, y, tinta);
                }
        }

        private void Linea(Vector2 inicio, Vector2 fin, Color32 color, float radio = 0)
        {
            if (radio <= 0) radio = 0.9f * escala;
            // One circle per unit of length: a 10.2-long line takes 11 steps and stamps 12
            // circles. The default radius is 0.9 * escala.
            int pasos = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(inicio, fin)));
            for (int i = 0; i <= pasos; i++)
                Ovoide(Vector2.Lerp(inicio, fin, i / (float)pasos), radio, radio, color);
        }

        private void Ovoide(Vector2 posicion, float rx, float ry, Color32 color)
        {
            int minX = Mathf.Max(0, Mathf.FloorToInt(posicion.x - rx)),
                maxX = Mathf.Min(Ancho, Mathf.CeilToInt(posicion.x + rx)),
                minY = Mathf.Max(0, Mathf.FloorToInt(posicion.y - ry)),
                maxY = Mathf.Min(Alto, Mathf.CeilToInt(posicion.y + ry));
            for (int y = minY; y < maxY; y++)
                for (int x = minX; x < maxX; x++)
                {
                    float distancia = 1 - ((x + 0.5f - posicion.x) / rx) * ((x + 0.5f - posicion.x) / rx)
                        - ((y + 0.5f - posicion.y) / ry) * ((y + 0.5f - posicion.y) / ry);
                    // distancia is 1 minus the normalized squared distance. Multiplied by the
                    // smaller radius, it gives a soft edge: with radius 4, full coverage inside
                    // and 0.4 where distancia is 0.1.
                    float cobertura = Mathf.Clamp01(distancia * Mathf.Min(rx, ry));
                    var pixel = color;
                    pixel.a = (byte)(pixel.a * cobertura);
                    Mezclar(x, y, pixel);
                }
        }

        /// <summary>Sobre interior, con canal alfa recto: salpicaduras semitransparentes no
        /// aclaran toda la región.</summary>
        private void Mezclar(int x, int y, Color32 color)
        {
            int indice = y * Ancho + x;
            uint destino = (uint)Pixeles[indice];
            int origen = color.a, inverso = 255 - origen;
            // Adding 127 rounds the division by 255. The alpha adds the uncovered share of the
            // destination: source 128 over alpha 255 gives 128 + 127 = 255.
            int azul = (color.b * origen + (int)(destino & 255) * inverso + 127) / 255;
            int verde = (color.g * origen + (int)((destino >> 8) & 255) * inverso + 127) / 255;
            int rojo = (color.r * origen + (int)((destino >> 16) & 255) * inverso + 127) / 255;
            int alfa = origen + ((int)(destino >> 24) * inverso + 127) / 255;
            Pixeles[indice] = (alfa << 24) | (rojo << 16) | (verde << 8) | azul;
        }
    }
}
