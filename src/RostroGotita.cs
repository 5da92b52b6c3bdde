/*
 * Derives facial expressions for the droplet by repainting its eyes and mouth on a 256×256 copy of
 * the base sprite's pixels. A shared instance per sprite reads the art once through the GPU.
 * Pixeles clones those pixels for each gesture, erases each eye or the mouth by filling it with
 * colour interpolated from the surrounding skin, and redraws a squashed, shifted or closed eye or
 * a new mouth on top. Results are cached per gesture, and Figura wraps each pixel set in a texture
 * and a sprite that are cached as well.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace TaldaLia
{
    /// <summary>Genera gestos a partir del arte original para conservar el grafismo sin fotogramas.</summary>
    internal sealed class RostroGotita
    {
        /// <summary>
        /// Side of the working canvas; every pixel array here is Lado×Lado.
        /// </summary>
        internal const int Lado = 256;
        /// <summary>
        /// Ink used for closed-eye lines, arcs and the inside of open mouths.
        /// </summary>
        private static readonly Color32 Tinta = new Color32(13, 43, 64, 255);
        /// <summary>
        /// Only one instance exists at a time; De replaces it whenever a different sprite is
        /// passed.
        /// </summary>
        private static RostroGotita compartido;
        private readonly Sprite original;
        /// <summary>
        /// Pixels of the original art, left unmodified; every gesture starts from a clone of them.
        /// </summary>
        private readonly Color32[] basePixeles;
        private readonly Dictionary<GestoGotita, Color32[]> caras = new Dictionary<GestoGotita, Color32[]>();
        private readonly Dictionary<GestoGotita, Sprite> figuras = new Dictionary<GestoGotita, Sprite>();

        private RostroGotita(Sprite original)
        {
            this.original = original;
            basePixeles = LeerSprite(original);
        }

        internal static RostroGotita De(Sprite original)
        {
            // Asking for a new sprite drops the previous instance together with its caches.
            if (compartido == null || compartido.original != original) compartido = new RostroGotita(original);
            return compartido;
        }

        internal Sprite Figura(GestoGotita gesto)
        {
            if (gesto == GestoGotita.Normal) return original;
            if (figuras.TryGetValue(gesto, out Sprite cacheada)) return cacheada;
            Texture2D textura = new Texture2D(Lado, Lado, TextureFormat.RGBA32, false)
            {
                name = "Rostro " + gesto, wrapMode = TextureWrapMode.Clamp
            };
            // Apply with makeNoLongerReadable set to true uploads the pixels and releases the CPU
            // copy.
            textura.SetPixels32(Pixeles(gesto)); textura.Apply(false, true);
            // Using the same pixels-per-unit and a centred pivot keeps the generated face at the
            // original's size and position.
            cacheada = Sprite.Create(textura, new Rect(0, 0, Lado, Lado), new Vector2(0.5f, 0.5f),
                original.pixelsPerUnit, 0, SpriteMeshType.FullRect);
            cacheada.name = textura.name;
            figuras.Add(gesto, cacheada);
            return cacheada;
        }

        internal Color32[] Pixeles(GestoGotita gesto)
        {
            // The normal gesture returns the base array itself, not a copy.
            if (gesto == GestoGotita.Normal) return basePixeles;
            if (caras.TryGetValue(gesto, out Color32[] cacheada)) return cacheada;
            Color32[] piel = (Color32[])basePixeles.Clone();
            // An aperture of 0.52 redraws the original eye at about half its height.
            if (gesto == GestoGotita.Entrecierra || gesto == GestoGotita.Bostezo || gesto == GestoGotita.Triste)
                { PintarOjo(piel, 96, 0.52f); PintarOjo(piel, 159, 0.52f); }
            else if (gesto == GestoGotita.Parpadea || gesto == GestoGotita.Dormida || gesto == GestoGotita.Alegre)
                { PintarOjo(piel, 96, 0, 0, gesto == GestoGotita.Alegre); PintarOjo(piel, 159, 0, 0, gesto == GestoGotita.Alegre); }
            else if (gesto == GestoGotita.Acariciada)
                { PintarOjoSereno(piel, 96); PintarOjoSereno(piel, 159); }
            else if (gesto == GestoGotita.MiraIzquierda || gesto == GestoGotita.MiraDerecha)
            {
                // Looking left or right keeps the eye at full size and moves it 2.5 pixels.
                float mirada = gesto == GestoGotita.MiraIzquierda ? -2.5f : 2.5f;
                PintarOjo(piel, 96, 1, mirada); PintarOjo(piel, 159, 1, mirada);
            }
            // Only these gestures change the mouth; the others keep the original one.
            if (gesto == GestoGotita.Dormida || gesto == GestoGotita.Bostezo || gesto == GestoGotita.Sorprendida ||
                gesto == GestoGotita.Alegre || gesto == GestoGotita.Acariciada || gesto == GestoGotita.Triste) PintarBoca(piel, gesto);
            caras.Add(gesto, piel);
            return piel;
        }

        /// <summary>
        /// Works on the 22×24 ellipse around (centroX, 129), with y counted from the top because
        /// Indice flips the rows. Each opaque pixel inside is faded toward the skin estimate from
        /// Fondo, fully once campo drops below about 0.91, so the rim stays soft. When apertura is
        /// above zero, the original eye is sampled back in. For a row 10 pixels below centre with
        /// apertura 0.52, it reads from 129 + 10 / 0.52 ≈ 148.2, which squashes the eye, and
        /// reading at x - mirada moves the eye by mirada pixels.
        /// </summary>
        private void PintarOjo(Color32[] destino, int centroX, float apertura, float mirada = 0,
            bool alegre = false)
        {
            const float cy = 129, rx = 22, ry = 24;
            for (int y = 105; y <= 153; y++)
                for (int x = centroX - 24; x <= centroX + 24; x++)
                {
                    float dx = (x - centroX) / rx, dy = (y - cy) / ry;
                    float campo = Mathf.Sqrt(dx * dx + dy * dy);
                    int i = Indice(x, y);
                    // Skips pixels outside the ellipse and pixels that are not nearly opaque in
                    // the base art.
                    if (campo >= 1 || basePixeles[i].a < 248) continue;
                    Color32 fondo = Fondo(x, y, centroX, (int)cy, rx, ry);
                    Color32 color = Color32.Lerp(basePixeles[i], fondo, Mathf.Clamp01((1 - campo) * 11));
                    if (apertura > 0)
                    {
                        float cuerpoX = x - mirada, cuerpoY = cy + (y - cy) / apertura;
                        // The sampled eye is clipped to an ellipse one pixel narrower and 1.8
                        // pixels shorter than the erased area, with its edge feathered over about
                        // 1/14 of that radius.
                        float cuerpoDx = (cuerpoX - centroX) / (rx - 1), cuerpoDy = (cuerpoY - cy) / (ry - 1.8f);
                        float cuerpo = 1 - Mathf.Sqrt(cuerpoDx * cuerpoDx + cuerpoDy * cuerpoDy);
                        if (cuerpo > 0) color = Color32.Lerp(color, Muestra(cuerpoX, cuerpoY), Mathf.Clamp01(cuerpo * 14));
                    }
                    else
                    {
                        // t runs from -1 to 1 across 32 pixels. The plain closed line sits at 131
                        // at the centre and 126 at the ends; the happy one sits at 126 at the
                        // centre and 132 at the ends. Since y grows downward, the two arcs bend
                        // opposite ways.
                        float t = (x - centroX) / 16f;
                        float curva = cy + (alegre ? -3 + 6 * t * t : 2 - 5 * t * t);
                        // Ink coverage is the smaller of a taper toward the ends and a
                        // half-thickness of 2.65 pixels, so nothing is drawn beyond |t| = 1.
                        float trazo = Mathf.Min((1 - Mathf.Abs(t)) * 8, 2.65f - Mathf.Abs(y - curva));
                        color = Color32.Lerp(color, Tinta, Mathf.Clamp01(trazo));
                    }
                    destino[i] = color;
                }
        }

        /// <summary>
        /// Draws the calm closed eye of the petted gesture by filling the eye hole smoothly instead
        /// of copying skin from its edge. In a 53×55 window, nearly opaque pixels inside the 25×26
        /// ellipse become unknowns seeded from Fondo. All other pixels keep the art's colour and
        /// act as fixed borders. Ninety-six in-place passes of four-neighbour averaging then spread
        /// the surrounding skin smoothly across the hole, and an arched ink line is drawn over the
        /// result.
        /// </summary>
        private void PintarOjoSereno(Color32[] destino, int centroX)
        {
            int x0 = centroX - 25 - 1, y0 = 102;
            Vector3[] iris = new Vector3[55 * 53];
            float[] hueco = new float[iris.Length];
            int[] interior = new int[iris.Length];
            int cuenta = 0;
            for (int yy = 0; yy < 55; yy++)
                for (int xx = 0; xx < 53; xx++)
                {
                    int ia = yy * 53 + xx;
                    int x = x0 + xx, y = y0 + yy;
                    Color32 fondo = basePixeles[Indice(x, y)];
                    float dx = (x - centroX) / 25f, dy = (y - 129) / 26f;
                    float radio = dx * dx + dy * dy;
                    if (radio < 1 && fondo.a >= 248)
                    {
                        // Weight of the fill over the art: it rises from 0 at the ellipse edge to
                        // 1 once radio, the squared distance, falls to 0.8.
                        hueco[ia] = Mathf.SmoothStep(0, 1, (1 - radio) * 5);
                        // Interior pixels lie at least two cells inside the window on every side,
                        // so the neighbours at ±1 and ±53 used below never fall outside it.
                        interior[cuenta++] = ia;
                        fondo = Fondo(x, y, centroX, 129, 25, 26);
                    }
                    iris[ia] = new Vector3(fondo.r, fondo.g, fondo.b);
                }
            for (int paso = 0; paso < 96; paso++)
                for (int ii = 0; ii < cuenta; ii++)
                {
                    int a = interior[ii];
                    Vector3 media = (iris[a - 1] + iris[a + 1] + iris[a - 53] + iris[a + 53]) * 0.25f;
                    // A factor of 1.65 over-relaxes each step, overshooting the neighbour average
                    // so the fill settles in fewer passes.
                    iris[a] = Vector3.LerpUnclamped(iris[a], media, 1.65f);
                }
            for (int ii = 0; ii < cuenta; ii++)
            {
                int a = interior[ii];
                int i = Indice(x0 + a % 53, y0 + a / 53);
                Color32 arte = basePixeles[i];
                Vector3 v = iris[a];
                // Values are clamped back into byte range, and the art's alpha is kept.
                Color32 pintura = new Color32((byte)Mathf.Clamp(v.x, 0, 255), (byte)Mathf.Clamp(v.y, 0, 255),
                    (byte)Mathf.Clamp(v.z, 0, 255), arte.a);
                float curvaX = (x0 + a % 53 - centroX) / 15f;
                // The arc sits at 125.2 at the centre and 131.5 at x = centroX ± 15, where it
                // tapers to nothing; its half-thickness is 2.5 pixels.
                float curvaY = 125.2f + 6.3f * curvaX * curvaX;
                float trazo = Mathf.Min((1 - Mathf.Abs(curvaX)) * 6, 2.5f - Mathf.Abs(y0 + a / 53 - curvaY));
                // The fill is blended in according to hueco, then the ink is laid over it.
                destino[i] = Color32.Lerp(Color32.Lerp(arte, pintura, hueco[a]), Tinta, Mathf.Clamp01(trazo));
            }
        }

        /// <summary>
        /// Erases the 17×10 ellipse around (128, 155) toward Fondo, in the same way as the eyes,
        /// then draws either a thin arc or an open mouth.
        /// </summary>
        private void PintarBoca(Color32[] destino, GestoGotita gesto)
        {
            const float cx = 128, cy = 155;
            // Alegre falls through to the widest 10.5×6.5 opening; Acariciada and Triste ignore the
            // axes and draw only an arc.
            Vector2 eje = gesto == GestoGotita.Dormida ? new Vector2(4, 2)
                : gesto == GestoGotita.Bostezo ? new Vector2(7, 7.5f)
                : gesto == GestoGotita.Sorprendida ? new Vector2(5.5f, 6) : new Vector2(10.5f, 6.5f);
            // The loop bounds are the bounding box of that 17×10 ellipse.
            for (int y = 145; y <= 165; y++)
                for (int x = 111; x <= 145; x++)
                {
                    float dx = (x - cx) / 17f, dy = (y - cy) / 10f;
                    float campo = Mathf.Sqrt(dx * dx + dy * dy);
                    if (campo >= 1) continue;
                    int i = Indice(x, y);
                    Color32 fondo = Fondo(x, y, (int)cx, (int)cy, 17, 10);
                    Color32 color = Color32.Lerp(basePixeles[i], fondo, Mathf.Clamp01((1 - campo) * 11));
                    if (gesto == GestoGotita.Acariciada || gesto == GestoGotita.Triste)
                    {
                        float arco = (x - cx) / 14.5f;
                        // The smile sits at 158.1 at centre and 152.5 at its ends; the sad arc is
                        // the same curve turned over, 152.5 at centre and 158.1 at its ends.
                        float curva = gesto == GestoGotita.Triste ? 152.5f + 5.6f * arco * arco : 158.1f - 5.6f * arco * arco;
                        float grosor = Mathf.Min((1 - Mathf.Abs(arco)) * 9, 2.05f - Mathf.Abs(y - curva));
                        destino[i] = Color32.Lerp(color, Tinta, Mathf.Clamp01(grosor));
                        continue;
                    }
                    // Open mouth: an ellipse with the chosen axes, its edge feathered over 1/8 of
                    // its radius.
                    float ex = (x - cx) / eje.x, ey = (y - cy) / eje.y;
                    float hueco = 1 - Mathf.Sqrt(ex * ex + ey * ey);
                    if (hueco > 0)
                    {
                        // Inside the mouth, the colour runs from ink toward the second colour. The
                        // change starts at 16% of the half-height below centre and is complete at
                        // 66%. The sleeping mouth stays all ink.
                        Color32 luz = Color32.Lerp(Tinta, new Color32(232, 116, 124, 255),
                            gesto == GestoGotita.Dormida ? 0 : Mathf.Clamp01((ey - 0.16f) * 2));
                        color = Color32.Lerp(color, luz, Mathf.Clamp01(hueco * 8));
                    }
                    destino[i] = color;
                }
        }

        /// <summary>
        /// Estimates the skin under a removed feature from pixels just outside its bounding box.
        /// Samples to the left and right on the same row are blended by horizontal position, and
        /// samples above and below in the same column by vertical position. The two results are
        /// mixed 65% horizontal to 35% vertical. The base art's alpha is kept, so the outline does
        /// not change.
        /// </summary>
        private Color32 Fondo(int x, int y, int cx, int cy, float rx, float ry)
        {
            float u = Mathf.InverseLerp(cx - rx, cx + rx, x), v = Mathf.InverseLerp(cy - ry, cy + ry, y);
            Color32 horizontal = Color32.Lerp(Muestra(cx - rx - 1, y), Muestra(cx + rx + 1, y), u);
            Color32 vertical = Color32.Lerp(Muestra(x, cy - ry - 1), Muestra(x, cy + ry + 1), v);
            Color32 mezcla = Color32.Lerp(horizontal, vertical, 0.35f);
            mezcla.a = basePixeles[Indice(x, y)].a;
            return mezcla;
        }

        /// <summary>
        /// Bilinear sample of the base art. For (10.25, 20.5) it weights column 10 by 0.75 and
        /// column 11 by 0.25 on rows 20 and 21, then averages the two rows equally.
        /// </summary>
        private Color32 Muestra(float x, float y)
        {
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            Color32 inferior = Color32.Lerp(basePixeles[Indice(x0, y0)], basePixeles[Indice(x0 + 1, y0)], x - x0);
            Color32 superior = Color32.Lerp(basePixeles[Indice(x0, y0 + 1)], basePixeles[Indice(x0 + 1, y0 + 1)], x - x0);
            return Color32.Lerp(inferior, superior, y - y0);
        }

        /// <summary>
        /// Flips y because GetPixels32 stores the bottom row first, so every painting coordinate
        /// counts y from the top of the image.
        /// </summary>
        private static int Indice(int x, int y) => (255 - y) * Lado + x;

        /// <summary>
        /// Copies only the sprite's rectangle out of its texture, which may be an atlas. It blits
        /// with a UV scale and offset into a temporary 256×256 render texture and reads the result
        /// back. Going through the GPU means the source texture does not need to be readable. The
        /// sprite is stretched to 256×256 whatever its own size.
        /// </summary>
        private static Color32[] LeerSprite(Sprite arte)
        {
            Rect r = arte.textureRect; Texture2D fuente = arte.texture;
            Vector2 escala = new Vector2(r.width / fuente.width, r.height / fuente.height);
            Vector2 offset = new Vector2(r.x / fuente.width, r.y / fuente.height);
            Texture2D salida = new Texture2D(Lado, Lado, TextureFormat.RGBA32, false);
            RenderTexture puente = RenderTexture.GetTemporary(Lado, Lado, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture previa = RenderTexture.active;
            try
            {
                Graphics.Blit(fuente, puente, escala, offset);
                RenderTexture.active = puente;
                salida.ReadPixels(new Rect(0, 0, Lado, Lado), 0, 0, false);
                return salida.GetPixels32();
            }
            finally
            {
                // Restores the previously active render texture and frees the temporaries even
                // when reading fails.
                RenderTexture.active = previa; RenderTexture.ReleaseTemporary(puente);
                UnityEngine.Object.Destroy(salida);
            }
        }
    }
}
