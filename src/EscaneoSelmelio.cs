/*
 * Draws an animated vector illustration as a UI mesh in a fixed 360×242 design space whose y axis
 * points down, scaled uniformly to fit and centred in the graphic's rect. Preparar must run first:
 * it loads the outline and glyph data from a JSON resource and precomputes a normal for each
 * outline vertex; until it succeeds the mesh stays empty. MostrarInstante sets the timeline
 * position and marks the mesh dirty. OnPopulateMesh then rebuilds every shape from that one time
 * value, with each effect driven by its own delayed, clamped phase. OnPopulateMesh also stores the
 * fitting frame and shine values in fields that Vertice reads for each vertex it emits.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TaldaLia
{
    [RequireComponent(typeof(CanvasRenderer))]
    internal sealed class EscaneoSelmelio : MaskableGraphic
    {
        private static readonly Color Borde = new Color32(108, 99, 255, 255);
        private static readonly Color Aqua = new Color32(46, 196, 182, 255);
        private static readonly Color Tinta = new Color32(248, 250, 252, 255);
        /// <summary>
        /// Four groups of three design-space points; each group is drawn as two segments meeting at
        /// its middle point, giving an L-shaped corner mark.
        /// </summary>
        private readonly Vector2[] guia = new[]
        {
            new Vector2(62f, 63f), new Vector2(62f, 31f), new Vector2(91f, 31f),
            new Vector2(269f, 31f), new Vector2(298f, 31f), new Vector2(298f, 63f),
            new Vector2(62f, 124f), new Vector2(62f, 155f), new Vector2(91f, 155f),
            new Vector2(269f, 155f), new Vector2(298f, 155f), new Vector2(298f, 124f)
        };
        /// <summary>
        /// Parsed resource data; null until Preparar succeeds, and OnPopulateMesh draws nothing
        /// while it is null.
        /// </summary>
        private Datos dibujo;
        private Vector2[] contorno;
        private Vector2[] normales;
        private float tiempo;
        /// <summary>
        /// Set by OnPopulateMesh before any shape is drawn and read by Vertice, so they must be
        /// computed ahead of the first emitted vertex.
        /// </summary>
        private float centroBrillo;
        private float intensidadBrillo;
        private Rect marco;

        internal bool Preparar()
        {
            TextAsset creacion = Resources.Load<TextAsset>("TaldaLia/SelmelioEscaneoVector");
            if (creacion == null) return false;
            dibujo = JsonUtility.FromJson<Datos>(creacion.text);
            // Reads x,y pairs, and the last pair in control is not turned into a vertex: a
            // 10-float array gives 4 vertices from indices 0–7.
            int vertices = dibujo.control.Length / 2 - 1;
            contorno = new Vector2[vertices];
            normales = new Vector2[vertices];
            for (int i = 0; i < vertices; i++) contorno[i] = Punto(dibujo.control, i * 2);
            for (int i = 0; i < vertices; i++)
            {
                // The tangent runs from the previous to the next vertex, wrapping at both ends, so
                // each normal bisects the corner rather than following one edge.
                Vector2 direccion = (contorno[(i + 1) % vertices]
                    - contorno[(i + vertices - 1) % vertices]).normalized;
                normales[i] = Vector2.Perpendicular(direccion);
            }
            raycastTarget = false;
            return true;
        }

        internal void MostrarInstante(float segundos)
        {
            // 2.09 s is where the shine phase ends (1.49 + 0.6); an unchanged time skips the
            // rebuild.
            segundos = Mathf.Min(segundos, 2.09f);
            if (tiempo == segundos) return;
            tiempo = segundos;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper malla)
        {
            malla.Clear();
            if (dibujo == null) return;

            Rect lienzo = GetPixelAdjustedRect();
            // Uniform fit: a 720×242 rect gives min(2, 1) = 1, so the 360×242 box is centred with
            // 180 units free on each side.
            float escala = Mathf.Min(lienzo.width / 360f, lienzo.height / 242f);
            Vector2 tamano = new Vector2(360f, 242f) * escala;
            marco = new Rect(lienzo.center - tamano * 0.5f, tamano);
            float brillo = Progreso(1.49f, 0.6f);
            centroBrillo = Mathf.Lerp(-100f, 450f, Salida(brillo));
            intensidadBrillo = Pulso(brillo, 0.25f, 0.65f);
            float lectura = Progreso(0.18f, 0.83f);
            // The scan line moves down from y 17 to 163; shapes given lecturaY as their limit show
            // only above it.
            float lecturaY = Mathf.Lerp(17f, 163f, Salida(lectura));
            float guiaTiempo = Progreso(0.06f, 1.06f);
            float guiaOpacidad = Pulso(guiaTiempo, 0.21f, 0.49f);
            if (guiaOpacidad > 0f)
            {
                for (int i = 0; i < guia.Length; i += 3)
                {
                    Trazo(malla, guia[i], guia[i + 1], 1.2f, Opacidad(Aqua, 0.74f * guiaOpacidad));
                    Trazo(malla, guia[i + 1], guia[i + 2], 1.2f, Opacidad(Aqua, 0.74f * guiaOpacidad));
                }
            }

            float maquina = Progreso(0.57f, 0.93f);
            // The thin outline fades in and back out between 0.09 and 1.0 s, so after that only
            // the thick band remains.
            float borde = 0.54f * Pulso(Progreso(0.09f, 0.91f), 0.25f, 0.57f);
            for (int i = 0; i < contorno.Length; i++)
            {
                int siguiente = (i + 1) % contorno.Length;
                Vector2 inicio = contorno[i];
                Vector2 fin = contorno[siguiente];
                if (borde > 0f && i % 3 != 2) Trazo(malla, inicio, fin, 1.4f, Opacidad(Borde, borde));
                Vector2 gruesoInicio = normales[i] * 6.5f;
                Vector2 gruesoFin = normales[siguiente] * 6.5f;
                // Skips edges whose highest point, band thickness included, is still below the
                // scan line, since all their vertices would get zero alpha.
                if (Mathf.Min(inicio.y, fin.y) - 6.5f < lecturaY)
                    Cuadro(malla, inicio - gruesoInicio, fin - gruesoFin, fin + gruesoFin, inicio + gruesoInicio, Borde, lecturaY);
                // The highlight head moves from -0.1 to 0.98 around the loop, and edges up to 0.16
                // after it are drawn thick. With 100 edges and the head at 0.5, edges 50–65 light
                // up.
                float posicion = Mathf.Repeat(i / (float)contorno.Length - Mathf.Lerp(-0.1f, 0.98f, Salida(maquina)), 1f);
                if (posicion < 0.16f && maquina > 0f && maquina < 1f)
                    Trazo(malla, inicio, fin, 3.2f, Opacidad(Aqua, Pulso(maquina, 0.25f, 0.72f)));
            }

            float desvanecimiento = Pulso(lectura, 0.13f, 0.82f);
            if (desvanecimiento > 0f)
            {
                Trazo(malla, new Vector2(36f, lecturaY), new Vector2(324f, lecturaY), 9f, Opacidad(Aqua, 0.16f * desvanecimiento));
                Trazo(malla, new Vector2(52f, lecturaY), new Vector2(308f, lecturaY), 3f, Opacidad(Aqua, 0.5f * desvanecimiento));
                Trazo(malla, new Vector2(72f, lecturaY), new Vector2(288f, lecturaY), 1.3f, Opacidad(Tinta, desvanecimiento));
            }

            Eje(malla, new Vector2(139f, 94f), Vector2.right, Tinta, 0.43f, lecturaY);
            Eje(malla, new Vector2(139f, 94f), Vector2.up, Tinta, 0.51f, lecturaY);
            Eje(malla, new Vector2(221f, 94f), Vector2.right, Aqua, 0.56f, lecturaY);
            PuntoDivision(malla, 76f, 18f, 0.69f, lecturaY);
            PuntoDivision(malla, 112f, -18f, 0.76f, lecturaY);
            foreach (Letra letra in dibujo.letras)
            {
                float viaje = Salida(Progreso(letra.demora, 0.44f));
                if (viaje <= 0f) continue;
                // The glyph starts 16 units lower (y grows downward) and rises into place while
                // its alpha follows the same eased value; each group of eight floats in puntos is
                // one quad.
                Vector2 desplazamiento = Vector2.up * (16f * (1f - viaje));
                for (int i = 0; i < letra.puntos.Length; i += 8)
                {
                    Cuadro(malla,
                        Punto(letra.puntos, i) + desplazamiento,
                        Punto(letra.puntos, i + 2) + desplazamiento,
                        Punto(letra.puntos, i + 4) + desplazamiento,
                        Punto(letra.puntos, i + 6) + desplazamiento,
                        Opacidad(Tinta, viaje));
                }
            }
        }

        private void Eje(VertexHelper malla, Vector2 centro, Vector2 direccion, Color tinta, float demora, float limite)
        {
            float viaje = Salida(Progreso(demora, 0.35f));
            if (viaje <= 0f) return;
            Vector2 extremo = direccion * Mathf.Lerp(2.5f, 18f, viaje);
            tinta = Opacidad(tinta, viaje);
            Trazo(malla, centro - extremo, centro + extremo, 14f, tinta, limite);
            Circulo(malla, centro - extremo, 7f, tinta, limite);
            Circulo(malla, centro + extremo, 7f, tinta, limite);
        }

        /// <summary>
        /// desplazamiento is a vertical offset that shrinks to zero while the dot grows from radius
        /// 1.3 to 7.
        /// </summary>
        private void PuntoDivision(VertexHelper malla, float y, float desplazamiento, float demora, float limite)
        {
            // With y 76 and an offset of 18 the dot starts at 94 and rises to 76; y 112 with -18
            // also starts at 94.
            float tiempoPunto = Salida(Progreso(demora, 0.39f));
            if (tiempoPunto <= 0f) return;
            Circulo(malla, new Vector2(221f, y + desplazamiento * (1f - tiempoPunto)), Mathf.Lerp(1.3f, 7f, tiempoPunto), Opacidad(Aqua, tiempoPunto), limite);
        }

        private void Circulo(VertexHelper malla, Vector2 centro, float radio, Color color, float limite)
        {
            // Index of the fan centre, captured before any vertex is added so the triangle indices
            // refer to this circle only.
            int raiz = malla.currentVertCount;
            Vertice(malla, centro, color, limite);
            for (int i = 0; i < 16; i++)
            {
                float angulo = Mathf.PI * 2f * i / 16f;
                Vertice(malla, centro + new Vector2(Mathf.Cos(angulo), Mathf.Sin(angulo)) * radio, color, limite);
            }
            for (int i = 0; i < 16; i++) malla.AddTriangle(raiz, raiz + 1 + i, raiz + 1 + (i + 1) % 16);
        }

        private void Trazo(VertexHelper malla, Vector2 inicio, Vector2 fin, float grosor, Color color, float limite = 242f)
        {
            Vector2 normal = Vector2.Perpendicular((fin - inicio).normalized) * (grosor * 0.5f);
            Cuadro(malla, inicio - normal, fin - normal, fin + normal, inicio + normal, color, limite);
        }

        private void Cuadro(VertexHelper malla, Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color color, float limite = 242f)
        {
            int raiz = malla.currentVertCount;
            Vertice(malla, a, color, limite);
            Vertice(malla, b, color, limite);
            Vertice(malla, c, color, limite);
            Vertice(malla, d, color, limite);
            malla.AddTriangle(raiz, raiz + 1, raiz + 2);
            malla.AddTriangle(raiz, raiz + 2, raiz + 3);
        }

        private void Vertice(VertexHelper malla, Vector2 punto, Color color, float limite)
        {
            if (intensidadBrillo > 0f)
            {
                // The shine band runs along x + 0.23y. At (200, 100) that gives 223, and with the
                // centre at 205 the distance of 18 gives a closeness of 0.5.
                float cercania = Mathf.Clamp01(1f - Mathf.Abs(punto.x + punto.y * 0.23f - centroBrillo) / 36f);
                color = Color.Lerp(color, new Color(0.85f, 1f, 0.98f, color.a), cercania * intensidadBrillo);
            }
            // Soft clip: alpha fades to zero over 2 units above the limit. With limit 100, y 99
            // keeps half its alpha and y 101 none; the cut is interpolated across each triangle.
            color.a *= Mathf.Clamp01((limite - punto.y) / 2f);
            malla.AddVert(new Vector3(marco.xMin + punto.x * marco.width / 360f,
                marco.yMax - punto.y * marco.height / 242f, 0f), color, Vector2.zero);
        }

        private float Progreso(float demora, float duracion) => Mathf.Clamp01((tiempo - demora) / duracion);
        private static float Salida(float x) => 1f - (1f - x) * (1f - x) * (1f - x);
        /// <summary>
        /// Rises over [0, entrada], stays at 1, and falls from salida to 0 at 1. Pulso(0.9, 0.25,
        /// 0.65) = min(3.6, 0.29) ≈ 0.29.
        /// </summary>
        private static float Pulso(float x, float entrada, float salida) { return Mathf.Clamp01(Mathf.Min(x / entrada, (1f - x) / (1f - salida))); }
        private static Vector2 Punto(float[] puntos, int i) => new Vector2(puntos[i], puntos[i + 1]);
        private static Color Opacidad(Color color, float alpha) => new Color(color.r, color.g, color.b, alpha);

        /// <summary>
        /// JsonUtility fills only Serializable classes with public fields whose names match the
        /// JSON keys.
        /// </summary>
        [System.Serializable]
        private sealed class Datos
        {
            public float[] control;
            public Letra[] letras;
        }

        [System.Serializable]
        private sealed class Letra
        {
            public float demora;
            public float[] puntos;
        }
    }
}
