using UnityEngine;
using UnityEngine.UI;

namespace TaldaLia
{
    /// <summary>
    /// The still water scenery behind Corriente (a river 14 by 8 units) and Rebote (a pond 12 by
    /// 8.4). It takes no presses and no clock: it redraws only when the colours change or the rect
    /// resizes.
    /// </summary>
    internal sealed class PaisajeAcuatico : DibujoAgua
    {
        private bool corriente;
        private Color32 fondo, agua;

        /// <summary>
        /// The zone already holds its plate Image and a GameObject takes one Graphic, so the
        /// scenery gets a child of its own. Made before the game's other children, it draws just
        /// above the plate and below everything else.
        /// </summary>
        internal static PaisajeAcuatico Montar(RectTransform zona, bool corriente)
        {
            RectTransform nodo = EstiloMovil.Nodo(zona, corriente ? "Paisaje del río" : "Paisaje del estanque");
            EstiloMovil.Llenar(nodo, 0f);
            PaisajeAcuatico paisaje = nodo.gameObject.AddComponent<PaisajeAcuatico>();
            paisaje.corriente = corriente;
            paisaje.raycastTarget = false;
            return paisaje;
        }

        internal void Colores(Color32 fondo, Color32 agua)
        {
            this.fondo = fondo;
            this.agua = agua;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper malla)
        {
            malla.Clear();
            caja = rectTransform.rect;
            if (caja.width <= 0f || caja.height <= 0f)
                return;

            // One scale fits both axes because the parent's AspectRatioFitter keeps the scene's
            // proportions, the same mapping the games use to place their pieces.
            unidad = caja.width / (corriente ? 14f : ReboteMovil.Ancho);
            vertices = malla;
            if (corriente)
                Rio(7f, 4f);
            else
                Estanque(ReboteMovil.Ancho * 0.5f, ReboteMovil.Alto * 0.5f);
            vertices = null;
        }

        private void Rio(float lado, float altura)
        {
            // Deeper downstream: the bottom edge takes the darker colour.
            Color32 profundo = Color32.Lerp(fondo, Sombra, 0.35f);
            Color32 claro = Color32.Lerp(fondo, agua, 0.16f);
            Cuadrilatero(new Vector2(-lado, -altura), new Vector2(-lado, altura), new Vector2(lado, altura),
                         new Vector2(lado, -altura), profundo, claro);

            // A lighter channel down the middle fades out toward both banks. The corners are
            // ordered so the gradient runs sideways: a and d on the outer edge, b and c at the
            // centre line.
            Color32 canal = Alfa(Color32.Lerp(fondo, agua, 0.3f), 46);
            Color32 sinCanal = Alfa(canal, 0);
            Cuadrilatero(new Vector2(-3.6f, -altura), new Vector2(0f, -altura), new Vector2(0f, altura),
                         new Vector2(-3.6f, altura), sinCanal, canal);
            Cuadrilatero(new Vector2(3.6f, -altura), new Vector2(0f, -altura), new Vector2(0f, altura),
                         new Vector2(3.6f, altura), sinCanal, canal);

            // Downstream streaks at fixed lanes; the modular steps vary their length and height
            // without randomness, so every redraw looks the same.
            for (int i = 0; i < 11; ++i)
            {
                float x = -5.5f + 1.1f * i;
                float largo = 0.7f + ((i * 5) % 7) * 0.22f;
                for (float y = altura - ((i * 3) % 5) * 0.5f; y > -altura; y -= 2.9f)
                    Segmento(new Vector2(x, y), new Vector2(x + 0.06f, y - largo), 0.035f, Alfa(agua, 26 + (i % 3) * 9));
            }

            Orilla(-lado, 1f, altura);
            Orilla(lado, -1f, altura);
        }

        /// <summary>
        /// A bank down one side, its inner edge wavy. hacia is +1 for the left bank, whose water
        /// lies to its right, and -1 for the right bank.
        /// </summary>
        private void Orilla(float borde, float hacia, float altura)
        {
            Color32 tierra = Color32.Lerp(fondo, Sombra, 0.5f);
            Color32 espuma = Alfa(Color32.Lerp(fondo, agua, 0.55f), 120);
            const int tramos = 16;
            for (int i = 0; i < tramos; ++i)
            {
                float y0 = altura * (2f * i / tramos - 1f), y1 = altura * (2f * (i + 1) / tramos - 1f);
                Vector2 interior0 = new Vector2(borde + hacia * AnchoOrilla(i), y0);
                Vector2 interior1 = new Vector2(borde + hacia * AnchoOrilla(i + 1), y1);
                Cuadrilatero(new Vector2(borde, y0), new Vector2(borde, y1), interior1, interior0, tierra);
                Segmento(interior0, interior1, 0.05f, espuma);
            }

            for (int i = 0; i < 6; ++i)
            {
                // Pebbles sit inside the bank, at most 0.3 in from the edge.
                Vector2 piedra = new Vector2(borde + hacia * (0.12f + (i % 3) * 0.08f), altura * (0.34f * i - 0.83f));
                Disco(piedra, 0.07f + (i % 2) * 0.04f, Color32.Lerp(tierra, agua, 0.18f));
            }
        }

        /// <summary>
        /// Bank width in units at one of the 17 points down the river, between 0.3 and 0.6.
        /// </summary>
        private static float AnchoOrilla(int punto)
        {
            return 0.45f + 0.15f * Mathf.Sin(punto * 1.7f);
        }

        private void Estanque(float lado, float altura)
        {
            Color32 profundo = Color32.Lerp(fondo, Sombra, 0.4f);
            Color32 claro = Color32.Lerp(fondo, agua, 0.14f);
            Cuadrilatero(new Vector2(-lado, -altura), new Vector2(-lado, altura), new Vector2(lado, altura),
                         new Vector2(lado, -altura), profundo, claro);

            // Below the platform the water darkens toward the open bottom, where a drop is lost.
            Color32 caida = Alfa(Sombra, 120);
            Cuadrilatero(new Vector2(-lado, -altura), new Vector2(-lado, ReboteMovil.NivelPlataforma),
                         new Vector2(lado, ReboteMovil.NivelPlataforma), new Vector2(lado, -altura), caida, Alfa(caida, 0));

            // Still-water ripples: two or three rings around fixed centres, fading outward.
            for (int i = 0; i < Ondas.Length; ++i)
                for (int anillo = 0; anillo < 2 + i % 2; ++anillo)
                    Aro(Ondas[i], 0.45f + anillo * 0.42f, 0.03f, Alfa(agua, 40 - anillo * 11));

            // The rim runs down the left, across the top and down the right. The sides fade out
            // toward the open bottom.
            Color32 marco = Color32.Lerp(fondo, agua, 0.42f);
            const float grosor = 0.16f;
            Cuadrilatero(new Vector2(-lado, -altura), new Vector2(-lado, altura), new Vector2(-lado + grosor, altura),
                         new Vector2(-lado + grosor, -altura), Alfa(marco, 0), marco);
            Cuadrilatero(new Vector2(lado, -altura), new Vector2(lado, altura), new Vector2(lado - grosor, altura),
                         new Vector2(lado - grosor, -altura), Alfa(marco, 0), marco);
            Cuadrilatero(new Vector2(-lado, altura - grosor), new Vector2(-lado, altura), new Vector2(lado, altura),
                         new Vector2(lado, altura - grosor), marco);
            Segmento(new Vector2(-lado + grosor, altura - grosor), new Vector2(lado - grosor, altura - grosor), 0.03f, Alfa(Luz, 60));

            // Reeds in the two lower corners.
            for (int i = 0; i < 5; ++i)
            {
                float alto = 0.55f + ((i * 3) % 4) * 0.18f;
                float x = lado - 0.3f - i * 0.13f;
                Color32 junco = Alfa(Color32.Lerp(fondo, agua, 0.3f + i * 0.05f), 150);
                Segmento(new Vector2(-x, -altura), new Vector2(-x - 0.08f, -altura + alto), 0.05f, junco);
                Segmento(new Vector2(x, -altura), new Vector2(x + 0.08f, -altura + alto), 0.05f, junco);
            }
        }

        private static readonly Color32 Sombra = new Color32(8, 18, 34, 255);
        private static readonly Vector2[] Ondas =
        {
            new Vector2(-2.6f, 0.2f), new Vector2(2.3f, -1.4f), new Vector2(-0.6f, 2.1f), new Vector2(3.4f, 2.9f)
        };
    }
}
