using UnityEngine;
using UnityEngine.UI;

namespace TaldaLia
{
    /// <summary>
    /// Two roles in Corriente. With the default Forma it is the layer of water lines over the
    /// whole river, scrolling downstream with the time given to Avanzar. With any other Forma it
    /// draws one obstacle filling its own square node: a bubble, a golden bubble or a rock.
    /// </summary>
    internal sealed class CorrienteDibujo : DibujoAgua
    {
        internal enum Tipo { Corriente, Burbuja, Dorada, Piedra }

        internal Tipo Forma;

        private Color32 agua, roca;
        private float tiempo;

        internal void Colores(Color32 agua, Color32 roca)
        {
            this.agua = agua;
            this.roca = roca;
            SetVerticesDirty();
        }

        /// <summary>
        /// Called every frame while a game runs, and with 0 when animations are off, so the
        /// lines then stand still.
        /// </summary>
        internal void Avanzar(float tiempo)
        {
            if (this.tiempo == tiempo)
                return;

            this.tiempo = tiempo;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper malla)
        {
            malla.Clear();
            caja = rectTransform.rect;
            if (caja.width <= 0f || caja.height <= 0f)
                return;

            vertices = malla;
            if (Forma == Tipo.Corriente)
            {
                // River units, as CorrienteMovil places its pieces: 14 across, origin at the
                // centre.
                unidad = caja.width / 14f;
                Lineas();
            }
            else
            {
                // An obstacle's node is 2.3 radii wide and its collider 2 radii, so a radius of
                // 1 here (half the node) puts the collider's edge at 0.87.
                unidad = caja.width * 0.5f;
                if (Forma == Tipo.Piedra)
                    Piedra();
                else
                    Burbuja(Forma == Tipo.Dorada ? Color32.Lerp(Oro, agua, 0.12f) : agua, Forma == Tipo.Dorada);
            }
            vertices = null;
        }

        private void Lineas()
        {
            // Nine lanes of dashes fall at 1.4 to 2 units a second and sway sideways as they go.
            // Each dash wraps back to the top after a 10-unit cycle, 2 units above the edge.
            for (int carril = 0; carril < 9; ++carril)
            {
                float x = -6f + 1.5f * carril;
                float velocidad = 1.4f + (carril % 3) * 0.3f;
                float largo = 0.9f + ((carril * 5) % 4) * 0.2f;
                Color32 tinta = Alfa(agua, 34 + (carril % 2) * 20);
                for (int trazo = 0; trazo < 3; ++trazo)
                {
                    float y = 6f - Mathf.Repeat(tiempo * velocidad + carril * 1.37f + trazo * 3.33f, 10f);
                    // Three short steps follow the sway, so the dash bends like running water.
                    for (int paso = 0; paso < 3; ++paso)
                    {
                        float arriba = y - largo * paso / 3f, abajo = y - largo * (paso + 1) / 3f;
                        Segmento(new Vector2(x + Vaiven(arriba, carril), arriba), new Vector2(x + Vaiven(abajo, carril), abajo),
                                 0.05f, tinta);
                    }
                }
            }
        }

        private static float Vaiven(float y, int carril)
        {
            return 0.2f * Mathf.Sin(y * 1.1f + carril * 0.9f);
        }

        private void Burbuja(Color32 tono, bool dorada)
        {
            Disco(Vector2.zero, 0.98f, Alfa(tono, dorada ? 60 : 38));
            Disco(Vector2.zero, 0.87f, Alfa(Color32.Lerp(tono, Sombra, 0.5f), 120));
            Disco(new Vector2(0f, 0.03f), 0.76f, Alfa(tono, 94));
            Aro(Vector2.zero, 0.87f, 0.11f, tono);
            Aro(Vector2.zero, 0.64f, 0.045f, Alfa(tono, 125));
            Disco(new Vector2(-0.3f, 0.34f), 0.17f, Luz);
            Disco(new Vector2(0.28f, -0.3f), 0.09f, Alfa(tono, 181));
            if (!dorada)
                return;

            // The golden one, worth three, gets a sparkle across its centre.
            Color32 brillo = Alfa(Luz, 200);
            Segmento(new Vector2(-0.42f, 0f), new Vector2(0.42f, 0f), 0.07f, brillo);
            Segmento(new Vector2(0f, -0.42f), new Vector2(0f, 0.42f), 0.07f, brillo);
            Disco(Vector2.zero, 0.11f, Luz);
        }

        private void Piedra()
        {
            // An irregular outline from fixed radii; the node's random rotation varies each rock.
            Color32 cuerpo = Color32.Lerp(roca, Sombra, 0.2f);
            Poligono(new Vector2(0.05f, -0.09f), 0.9f, Color32.Lerp(roca, Sombra, 0.7f));
            Poligono(Vector2.zero, 0.87f, cuerpo);
            Poligono(new Vector2(-0.12f, 0.14f), 0.55f, Color32.Lerp(roca, Luz, 0.22f));
            Disco(new Vector2(-0.26f, 0.3f), 0.1f, Alfa(Luz, 110));
            Segmento(new Vector2(0.1f, 0.05f), new Vector2(0.42f, -0.3f), 0.06f, Color32.Lerp(roca, Sombra, 0.5f));
            Segmento(new Vector2(0.42f, -0.3f), new Vector2(0.38f, -0.55f), 0.05f, Color32.Lerp(roca, Sombra, 0.5f));
        }

        /// <summary>
        /// A fan over Contorno, the rock's outline scaled by radio.
        /// </summary>
        private void Poligono(Vector2 centro, float radio, Color32 color)
        {
            int inicio = vertices.currentVertCount;
            Vertice(centro, color);
            for (int i = 0; i < Contorno.Length; ++i)
            {
                float angulo = -Mathf.PI * 2f * i / Contorno.Length;
                Vertice(centro + new Vector2(Mathf.Cos(angulo), Mathf.Sin(angulo)) * (radio * Contorno[i]), color);
                vertices.AddTriangle(inicio, inicio + 1 + i, inicio + 1 + ((i + 1) % Contorno.Length));
            }
        }

        private static readonly Color32 Sombra = new Color32(14, 24, 49, 255);
        private static readonly Color32 Oro = new Color32(255, 212, 96, 255);
        private static readonly float[] Contorno = { 1f, 0.9f, 0.97f, 0.84f, 0.94f, 1f, 0.88f, 0.93f, 0.82f, 0.96f };
    }
}
