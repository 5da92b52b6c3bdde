/*
 * Gives the water drawings a small set of mesh shapes that subclasses call while they fill their
 * vertex list. vertices, caja and unidad must be set before any shape is added. Segmento, Disco,
 * Aro and Cuadrilatero each append vertices through Vertice, which turns a scene point into canvas
 * pixels, and add triangles indexed from the vertex count at the start of the call.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TaldaLia
{
    /// <summary>
    /// The vertex-coloured shapes that the water drawings of Corriente and Rebote share, placed in
    /// scene units: the rect centre is the origin and one unit is unidad pixels.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    internal abstract class DibujoAgua : MaskableGraphic
    {
        protected static readonly Color32 Luz = new Color32(242, 250, 255, 255);

        protected VertexHelper vertices;
        protected Rect caja;
        protected float unidad;

        protected void Segmento(Vector2 a, Vector2 b, float grosor, Color32 color)
        {
            // A zero-length segment gives a zero direction, so all four corners fall on a and the
            // quad covers no area.
            Vector2 frente = (b - a).normalized;
            Vector2 lado = new Vector2(-frente.y, frente.x) * (grosor * 0.5f);
            Cuadrilatero(a - lado, a + lado, b + lado, b - lado, color);
        }

        protected void Cuadrilatero(Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color32 color)
        {
            Cuadrilatero(a, b, c, d, color, color);
        }

        /// <summary>
        /// a and d take baseColor while b and c take cima.
        /// </summary>
        protected void Cuadrilatero(Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color32 baseColor, Color32 cima)
        {
            // Indices count from the number of vertices already added, so shapes can follow one
            // another in the same VertexHelper.
            int inicio = vertices.currentVertCount;
            Vertice(a, baseColor);
            Vertice(b, cima);
            Vertice(c, cima);
            Vertice(d, baseColor);
            vertices.AddTriangle(inicio, inicio + 1, inicio + 2);
            vertices.AddTriangle(inicio, inicio + 2, inicio + 3);
        }

        protected void Disco(Vector2 centro, float radio, Color32 color)
        {
            int inicio = vertices.currentVertCount;
            Vertice(centro, color);
            for (int i = 0; i < Circulo.Length; ++i)
            {
                Vertice(centro + Circulo[i] * radio, color);
                // The modulo closes the fan: with 24 points the last triangle joins rim point 24
                // back to rim point 1.
                vertices.AddTriangle(inicio, inicio + 1 + i, inicio + 1 + ((i + 1) % Circulo.Length));
            }
        }

        protected void Aro(Vector2 centro, float radio, float ancho, Color32 color)
        {
            // Starting from the last direction makes the first quad join point 23 to point 0, so
            // the ring closes with no gap.
            Vector2 anterior = Circulo[Circulo.Length - 1];
            foreach (Vector2 direccion in Circulo)
            {
                Cuadrilatero(centro + anterior * (radio - ancho), centro + anterior * radio,
                             centro + direccion * radio, centro + direccion * (radio - ancho), color);
                anterior = direccion;
            }
        }

        protected void Vertice(Vector2 punto, Color32 color)
        {
            // With unidad 40, the scene point (1, 0) lands 40 pixels right of the rect's centre;
            // every UV is zero because colour comes from the vertices.
            vertices.AddVert(caja.center + punto * unidad, color, Vector2.zero);
        }

        protected static Color32 Alfa(Color32 color, int alfa)
        {
            color.a = (byte)alfa;
            return color;
        }

        private static Vector2[] CrearCirculo()
        {
            const int segmentos = 24;
            Vector2[] puntos = new Vector2[segmentos];
            for (int i = 0; i < segmentos; ++i)
            {
                // The minus sign lays the points clockwise in Unity's y-up space, starting at
                // angle 0 on the +x axis.
                float angulo = -Mathf.PI * 2f * i / segmentos;
                puntos[i] = new Vector2(Mathf.Cos(angulo), Mathf.Sin(angulo));
            }
            return puntos;
        }

        private static readonly Vector2[] Circulo = CrearCirculo();
    }
}
