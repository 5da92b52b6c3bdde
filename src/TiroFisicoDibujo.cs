/*
 * Draws a game board as one UI mesh of flat quads, discs, rings and atlas sprites, in game units
 * centred on the rect and scaled so that Juego.Ancho by Juego.Alto fills it. OnPopulateMesh keeps
 * the VertexHelper in a field so the shape helpers can append to it, and clears the field on every
 * exit. Each instance builds one of three layers. With Estatico it builds the framed,
 * atlas-textured backdrop; with SoloBurbujas it builds the bubbles; otherwise it builds the moving
 * overlay of launch rings, blocks, trail, pulse and aim guide. Shapes appended later cover earlier
 * ones.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TaldaLia
{
    [RequireComponent(typeof(CanvasRenderer))]
    internal sealed class TiroFisicoDibujo : MaskableGraphic
    {
        /// <summary>
        /// Shared by every instance and loaded at most once. It stays null if the resource is
        /// missing, in which case sprites are skipped and plain shapes fall back to the default
        /// texture.
        /// </summary>
        private static Texture2D atlas;

        internal TiroFisicoMovil Juego;
        /// <summary>
        /// Takes precedence over SoloBurbujas: when both are set, only the backdrop is drawn.
        /// </summary>
        internal bool Estatico;
        internal bool SoloBurbujas;

        /// <summary>
        /// Valid only during OnPopulateMesh. Every shape helper dereferences it, so they must not
        /// be called from anywhere else.
        /// </summary>
        private VertexHelper vertices;
        private Rect caja;

        /// <summary>
        /// Width of the board in game units. It requires Juego to be non-null, which OnPopulateMesh
        /// checks before any drawing.
        /// </summary>
        private float Ancho { get => Juego.Ancho; }
        private float Alto { get => Juego.Alto; }

        protected override void Awake()
        {
            base.Awake();

            if (atlas == null)
                atlas = Resources.Load<Texture2D>("TaldaLia/tiros_kaykit");
        }

        /// <summary>
        /// Binds the atlas only for the static layer, and only when it loaded. The same condition
        /// in Vertice picks the UVs, so the texture and the UVs always agree.
        /// </summary>
        public override UnityEngine.Texture mainTexture
        {
            get
            {
                return Estatico && atlas != null ? atlas : base.mainTexture;
            }
        }

        protected override void OnPopulateMesh(VertexHelper malla)
        {
            malla.Clear();

            if (Juego == null)
                return;

            vertices = malla;
            // The local rect is cached so that every vertex maps against the same rect.
            caja = rectTransform.rect;

            if (Estatico)
            {
                Fondo();
                vertices = null;
                return;
            }

            if (SoloBurbujas)
            {
                for (int i = 0; i < Juego.Piezas; ++i)
                    Burbuja(Juego.Posicion(i), TiroFisicoMovil.ColorPieza(i), Juego.Logrado(i));

                vertices = null;
                return;
            }

            if (!Juego.Disparada)
            {
                Vector2 inicio = Juego.Inicio;
                // Acentos has four entries, so Juego.Tema must be 0 to 3 or this index throws.
                Aro(inicio, 0.52f, 0.055f, Juego.EsDerribo ? Alfa(Acentos[Juego.Tema], 172) : Alfa(AzulHangar, 178));
                // The outer, fainter ring is drawn after the inner one, so it lies on top where
                // they overlap.
                Aro(inicio, 0.68f, 0.028f, Alfa(Borde, 74));
            }

            if (Juego.EsDerribo)
            {
                for (int i = 0; i < Juego.Piezas; ++i)
                {
                    if (Juego.Retirado(i))
                        continue;

                    Bloque(Juego.Posicion(i), Juego.Giro(i), TiroFisicoMovil.ColorPieza(i), Juego.Logrado(i));
                }
            }

            for (int i = 0; Juego.Disparada && i < Juego.LongitudTrazo; ++i)
            {
                // The trail fades linearly with age. At index 0 a disc has radius 0.2 and alpha
                // 120; at index 7 it has radius 0.1 and alpha 60; at index 14 both reach zero.
                float recorrido = 1f - i / 14f;
                Disco(Juego.PuntoTrazo(i), 0.2f * recorrido, Alfa(Guia, (int)(120 * recorrido)));
            }

            if (Juego.Pulso > 0f)
            {
                // The ring grows and fades as Pulso falls. For example, Pulso 0.24 gives visible
                // 0.5, a radius of Lerp(0.34, 0.98, 0.5) = 0.66 and alpha 109.
                float visible = Juego.Pulso / 0.48f;
                Aro(Juego.UltimoLogro, Mathf.Lerp(0.34f, 0.98f, 1f - visible), 0.04f, Alfa(Guia, (int)(218 * visible)));
            }

            if (Juego.Apuntando)
                Apuntar();

            vertices = null;
        }

        private void Fondo()
        {
            // The frame sits 0.09 inside each board edge.
            float lado = Ancho * 0.5f - 0.09f;
            float altura = Alto * 0.5f - 0.09f;

            if (Juego.EsDerribo)
                PaisajeArrecife(lado, altura, Acentos[Juego.Tema]);
            else
                Hangar(lado, altura);

            // The bottom border is thicker (0.12) than the other three (0.08). The borders are
            // drawn after the scenery so they lie over it.
            Segmento(new Vector2(-lado, -altura), new Vector2(lado, -altura), 0.12f, Borde);
            Segmento(new Vector2(-lado, altura), new Vector2(lado, altura), 0.08f, Borde);
            Segmento(new Vector2(-lado, -altura), new Vector2(-lado, altura), 0.08f, Borde);
            Segmento(new Vector2(lado, -altura), new Vector2(lado, altura), 0.08f, Borde);
        }

        private void Hangar(float lado, float altura)
        {
            Color32 inferiorFondo = new Color32(11, 24, 46, 255);
            Color32 superiorFondo = new Color32(24, 57, 84, 255);
            // The first colour goes to the bottom edge.
            Gradiente(-lado, lado, -altura, altura, inferiorFondo, superiorFondo);

            // Grid lines fall on whole game units, from x = -5 to 5 and from y = -3 to 3.
            for (int i = -5; i <= 5; ++i)
                Segmento(new Vector2(i, -altura), new Vector2(i, altura), 0.017f, Alfa(AzulHangar, 21));

            for (int i = -3; i <= 3; ++i)
                Segmento(new Vector2(-lado, i), new Vector2(lado, i), 0.017f, Alfa(AzulHangar, 21));

            float suelo = -altura + 0.42f;
            Cuadro(new Vector2(0f, suelo - 0.18f), new Vector2(lado * 2f, 0.35f), 0f, Alfa(Sombra, 150));

            for (int i = -5; i < 6; ++i)
            {
                Cuadro(new Vector2(i, suelo - 0.26f), new Vector2(0.54f, 0.045f), 0f, Alfa(AzulHangar, 74));
                Cuadro(new Vector2(i, altura - 0.21f), new Vector2(0.36f, 0.035f), 0f, Alfa(AzulHangar, 86));
            }

            Color32 acero = new Color32(144, 181, 213, 154);
            PiezaKayKit(ArteKayKit.Modulo, new Vector2(-3.48f, suelo + 0.93f), 2.20f, acero);
            PiezaKayKit(ArteKayKit.Panel, new Vector2(-4.93f, suelo + 0.42f), 1.56f, acero);
            PiezaKayKit(ArteKayKit.Carga, new Vector2(3.66f, suelo + 0.72f), 1.93f, acero);
            PiezaKayKit(ArteKayKit.Tanque, new Vector2(5.015f, suelo + 0.5f), 1.28f, acero);

            // For each tope, the shadow disc goes first, then the sprite, then the outline ring on
            // top.
            foreach (Vector2 tope in Juego.Topes)
            {
                Disco(tope, TiroFisicoMovil.RadioTope, Sombra);
                PiezaKayKit(ArteKayKit.Tope, tope, 1.3056f, Luz);
                Aro(tope, TiroFisicoMovil.RadioTope, 0.047f, LuzTope);
            }
        }

        private void PaisajeArrecife(float lado, float altura, Color32 acento)
        {
            // The top colour is tinted 23% toward the theme accent. The bottom stays a fixed deep
            // blue.
            Color32 azulTenido = Color32.Lerp(new Color32(24, 45, 73, 255), acento, 0.23f);
            Color32 azulProfundo = new Color32(12, 22, 45, 255);
            Gradiente(-lado, lado, -altura, altura, azulProfundo, azulTenido);

            Color32 rayo = new Color32(acento.r, acento.g, acento.b, 34);
            // Only the alpha differs from rayo. With the gradient's vertex order, each ray is
            // transparent at its wide bottom edge (y = -2.7) and alpha 34 at its narrow top.
            Color32 rayoSuave = Alfa(rayo, 0);
            for (int i = 0; i < 5; ++i)
            {
                float x = -7.7f + 3.45f * i;
                Cuadrilatero(new Vector2(x + 1.1f, -2.7f), new Vector2(x, altura),
                             new Vector2(x + 0.7f, altura), new Vector2(x + 3.15f, -2.7f), rayoSuave, rayo);
            }

            Color32 roca = Color32.Lerp(azulProfundo, azulTenido, 0.44f);
            for (int i = 0; i < 8; ++i)
            {
                float x = -8.1f + 2.22f * i;
                // Gives each rock a varied height without randomness. For example, i = 1 gives (7
                // % 11) = 7, so 0.38 + 0.84 = 1.22; i = 2 gives 14 % 11 = 3, so 0.74. The right
                // shoulder is 0.87 of that height.
                float crecimiento = 0.38f + ((i * 7) % 11) * 0.12f;
                Cuadrilatero(new Vector2(x - 1.1f, -altura),
                             new Vector2(x - 0.68f, -altura + crecimiento),
                             new Vector2(x + 0.53f, -altura + crecimiento * 0.87f),
                             new Vector2(x + 1.25f, -altura), roca);

                Disco(new Vector2(x + (i % 3) * 0.27f, 0.48f + ((i * 11) % 7) * 0.46f),
                      0.025f + (i % 3) * 0.022f, Alfa(acento, 77));
            }

            Color32 piedra = Color32.Lerp(new Color32(134, 166, 193, 151), Alfa(acento, 151), 0.22f);
            PiezaKayKit(ArteKayKit.Arco, new Vector2(-4.1f, -altura + 0.99f), 2.2f, piedra);
            PiezaKayKit(ArteKayKit.Pilar, new Vector2(4.4f, -altura + 1.13f), 2.47f, piedra);
            PiezaKayKit(ArteKayKit.Roca, new Vector2(-5.6f, -altura + 0.47f), 1.05f, piedra);
            PiezaKayKit(ArteKayKit.Roca, new Vector2(5.2f, -altura + 0.58f), 1.3f, piedra);

            // Unlike the frame, the sand spans the full board width and sits 0.07 above the true
            // bottom edge.
            Vector2 arena = new Vector2(0f, -Alto * 0.5f + 0.07f);
            Cuadro(arena, new Vector2(Ancho, 0.085f), 0f, Color32.Lerp(roca, acento, 0.4f));
            for (int i = -7; i <= 7; ++i)
                Segmento(new Vector2(i, arena.y + 0.08f), new Vector2(i, arena.y + 0.19f), 0.026f, Alfa(acento, 60));

            foreach (PlataformaTiro plataforma in Juego.Plataformas)
                Plataforma(plataforma, acento);
        }

        private void Burbuja(Vector2 centro, Color32 tono, bool logrado)
        {
            // A bubble marked as achieved collapses to a faint ring and a small dot.
            if (logrado)
            {
                Aro(centro, TiroFisicoMovil.RadioBurbuja, 0.035f, Alfa(tono, 66));
                Disco(centro, 0.044f, Alfa(tono, 77));
                return;
            }

            // The halo is drawn first and the shadow fill next, so only a 0.495 − RadioBurbuja
            // band of the halo stays visible around the bubble.
            Disco(centro, 0.495f, Alfa(tono, 38));
            Disco(centro, TiroFisicoMovil.RadioBurbuja, Sombra);
            Disco(centro + new Vector2(0f, 0.015f), 0.378f, Alfa(tono, 94));
            Aro(centro, TiroFisicoMovil.RadioBurbuja, 0.055f, tono);
            Aro(centro, 0.32f, 0.021f, Alfa(tono, 125));
            Disco(centro + new Vector2(-0.13f, 0.15f), 0.074f, Luz);
            Disco(centro + new Vector2(0.12f, -0.14f), 0.04f, Alfa(tono, 181));
        }

        private void Plataforma(PlataformaTiro plataforma, Color32 acento)
        {
            float angulo = plataforma.Giro * Mathf.Deg2Rad;
            // These are the rotated up axis and right axis for Giro degrees, matching the axes
            // Cuadro uses, so the offsets below stay attached to the rotated platform.
            Vector2 ejeY = new Vector2(-Mathf.Sin(angulo), Mathf.Cos(angulo));
            Vector2 ejeX = new Vector2(ejeY.y, -ejeY.x);
            Vector2 centro = plataforma.Centro;
            Vector2 tamano = plataforma.Tamano;
            Color32 piedra = Color32.Lerp(Sombra, acento, plataforma.EsObstaculo ? 0.32f : 0.46f);
            Color32 cima = Color32.Lerp(piedra, acento, 0.52f);

            Cuadro(centro, tamano, plataforma.Giro, piedra);
            Cuadro(centro - ejeY * (tamano.y * 0.29f), new Vector2(tamano.x - 0.08f, tamano.y * 0.30f),
                   plataforma.Giro, Color32.Lerp(piedra, Sombra, 0.45f));

            // The crown's centre is half its 0.134 thickness below the top face, so its upper edge
            // lines up with the platform's top.
            Vector2 corona = centro + ejeY * (tamano.y * 0.5f - 0.067f);
            Cuadro(corona, new Vector2(tamano.x, 0.134f), plataforma.Giro, cima);
            Cuadro(corona + ejeY * 0.035f, new Vector2(tamano.x - 0.07f, 0.044f), plataforma.Giro,
                   Color32.Lerp(cima, Luz, 0.41f));

            // An obstacle gets a two-segment crack instead of joints.
            if (plataforma.EsObstaculo)
            {
                Segmento(centro - ejeX * tamano.x * 0.32f + ejeY * tamano.y * 0.19f,
                         centro + ejeX * tamano.x * 0.12f - ejeY * tamano.y * 0.31f, 0.046f, Alfa(Luz, 73));
                Segmento(centro + ejeX * tamano.x * 0.12f - ejeY * tamano.y * 0.31f,
                         centro + ejeX * tamano.x * 0.35f - ejeY * tamano.y * 0.14f, 0.046f, Alfa(Luz, 73));
                return;
            }

            // Joints are spaced every 0.61 units from the left end, with the ends themselves
            // skipped. For example, width 2.0 gives 3, so joints sit at offsets -0.39 and 0.22
            // from the centre.
            int juntas = Mathf.FloorToInt(tamano.x / 0.61f);
            for (int i = 1; i < juntas; ++i)
            {
                float sillar = -tamano.x * 0.5f + i * 0.61f;
                Cuadro(centro + ejeX * sillar - ejeY * 0.08f, new Vector2(0.04f, 0.13f), plataforma.Giro, Alfa(Luz, 57));
            }
        }

        private void Bloque(Vector2 posicion, float giro, Color32 tono, bool logrado)
        {
            // An achieved block is darkened 62% toward Sombra, and its highlight alpha drops from
            // 156 to 64.
            tono = logrado ? Color32.Lerp(tono, Sombra, 0.62f) : tono;
            float angulo = giro * Mathf.Deg2Rad;
            Vector2 ejeY = new Vector2(-Mathf.Sin(angulo), Mathf.Cos(angulo));
            Vector2 ejeX = new Vector2(ejeY.y, -ejeY.x);
            Cuadro(posicion, Vector2.one * TiroFisicoMovil.LadoBloque, giro, Color32.Lerp(tono, Sombra, 0.38f));
            Cuadro(posicion + ejeY * 0.035f - ejeX * 0.024f, new Vector2(0.57f, 0.55f), giro, tono);
            Cuadro(posicion + ejeY * 0.242f - ejeX * 0.024f, new Vector2(0.55f, 0.11f), giro, Color32.Lerp(tono, Luz, 0.48f));
            Cuadro(posicion - ejeY * 0.22f - ejeX * 0.02f, new Vector2(0.41f, 0.055f), giro, Color32.Lerp(tono, Sombra, 0.25f));
            Cuadro(posicion - ejeX * 0.17f + ejeY * 0.045f, new Vector2(0.075f, 0.14f), giro, Alfa(Luz, logrado ? 64 : 156));
        }

        /// <summary>
        /// Vertices a and d form the bottom edge and get baseColor; b and c, at the top, get cima.
        /// </summary>
        private void Gradiente(float izquierda, float derecha, float abajo, float arriba, Color32 baseColor, Color32 cima)
        {
            Cuadrilatero(new Vector2(izquierda, abajo), new Vector2(izquierda, arriba),
                         new Vector2(derecha, arriba), new Vector2(derecha, abajo), baseColor, cima);
        }

        private void Apuntar()
        {
            Vector2 inicio = Juego.Inicio;
            Vector2 direccion = Juego.Arrastre;
            // The stub is 0.4 of Arrastre, drawn from the launch point.
            Segmento(inicio, inicio + direccion * 0.4f, 0.045f, Alfa(Guia, 128));

            int longitud = Juego.LongitudGuia;
            for (int i = 0; i < longitud; ++i)
            {
                Vector2 punto = Juego.PuntoGuia(i);
                // Mathf.Lerp clamps its t, so from index 15 onward the dots stay at radius 0.043.
                // Alpha drops by 10 per dot: 246 at index 0, 96 at index 15.
                float radio = Mathf.Lerp(0.081f, 0.043f, i / 15f);
                // The shadow disc is 0.026 wider and drawn first, so it shows as a dark rim around
                // the dot.
                Disco(punto, radio + 0.026f, Alfa(Sombra, 195));
                Disco(punto, radio, Alfa(Guia, 246 - i * 10));
            }
        }

        private void PiezaKayKit(ArteKayKit pieza, Vector2 centro, float medida, Color32 color)
        {
            // Without the atlas, sprites are left out entirely rather than drawn untextured.
            if (atlas == null) return;

            // The atlas is a grid of 4 columns by 2 rows, in enum order. For example, Tanque (3)
            // uses u 0.75–1 and v 0.5–1, and Carga (4) uses u 0–0.25 and v 0–0.5. Reordering
            // ArteKayKit changes which cell each piece shows.
            int indice = (int)pieza;
            float izquierda = (indice % 4) * 0.25f;
            float arriba = 1f - (indice / 4) * 0.5f;
            Vector2 mitad = Vector2.one * (medida * 0.5f);
            int inicio = vertices.currentVertCount;
            // The UV insets are the same fraction of a cell's width (0.25) and height (0.5). They
            // keep sampling inside the cell so neighbouring cells do not show at the edges.
            Vertice(centro - mitad, color, new Vector2(izquierda + 0.0048828125f, arriba - 0.5f + 0.009765625f));
            Vertice(centro + new Vector2(-mitad.x, mitad.y), color, new Vector2(izquierda + 0.0048828125f, arriba - 0.009765625f));
            Vertice(centro + mitad, color, new Vector2(izquierda + 0.25f - 0.0048828125f, arriba - 0.009765625f));
            Vertice(centro + new Vector2(mitad.x, -mitad.y), color, new Vector2(izquierda + 0.25f - 0.0048828125f, arriba - 0.5f + 0.009765625f));
            TriangulosCuadrilatero(inicio);
        }

        private void Cuadro(Vector2 centro, Vector2 tamano, float grados, Color32 color)
        {
            float radianes = grados * Mathf.Deg2Rad;
            // frente is the rotated x axis scaled to half the width, and lado is the rotated y
            // axis scaled to half the height. The corners follow the same bottom-left, top-left,
            // top-right, bottom-right order as other quads.
            Vector2 frente = new Vector2(Mathf.Cos(radianes), Mathf.Sin(radianes)) * (tamano.x * 0.5f);
            Vector2 lado = new Vector2(-Mathf.Sin(radianes), Mathf.Cos(radianes)) * (tamano.y * 0.5f);
            Cuadrilatero(centro - frente - lado, centro - frente + lado, centro + frente + lado, centro + frente - lado, color);
        }

        private void Segmento(Vector2 a, Vector2 b, float grosor, Color32 color)
        {
            // A zero-length segment normalizes to the zero vector, which gives a zero-area quad.
            Vector2 frente = (b - a).normalized;
            Vector2 lado = new Vector2(-frente.y, frente.x) * (grosor * 0.5f);
            Cuadrilatero(a - lado, a + lado, b + lado, b - lado, color);
        }

        private void Cuadrilatero(Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color32 color)
        {
            Cuadrilatero(a, b, c, d, color, color);
        }

        private void Cuadrilatero(Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color32 baseColor, Color32 cima)
        {
            // Indices are taken relative to the current vertex count, so the triangles reference
            // only the four vertices appended here.
            int inicio = vertices.currentVertCount;
            Vertice(a, baseColor);
            Vertice(b, cima);
            Vertice(c, cima);
            Vertice(d, baseColor);
            TriangulosCuadrilatero(inicio);
        }

        private void TriangulosCuadrilatero(int inicio)
        {
            // These two triangles split the quad along the a–c diagonal, so a, b, c, d must go
            // round the quad in order.
            vertices.AddTriangle(inicio, inicio + 1, inicio + 2);
            vertices.AddTriangle(inicio, inicio + 2, inicio + 3);
        }

        private void Disco(Vector2 centro, float radio, Color32 color)
        {
            // The centre vertex is followed by the rim points as a triangle fan. The modulo wraps
            // the last triangle back to rim point 0.
            int inicio = vertices.currentVertCount;
            Vertice(centro, color);

            for (int i = 0; i < Circulo.Length; ++i)
            {
                Vertice(centro + Circulo[i] * radio, color);
                vertices.AddTriangle(inicio, inicio + 1 + i, inicio + 1 + ((i + 1) % Circulo.Length));
            }
        }

        /// <summary>
        /// ancho is measured inward, so the ring covers radii from radio − ancho to radio.
        /// </summary>
        private void Aro(Vector2 centro, float radio, float ancho, Color32 color)
        {
            // Starting from the last rim point makes the first quad close the loop.
            Vector2 anterior = Circulo[Circulo.Length - 1];
            foreach (Vector2 direccion in Circulo)
            {
                Cuadrilatero(centro + anterior * (radio - ancho), centro + anterior * radio,
                             centro + direccion * radio, centro + direccion * (radio - ancho), color);
                anterior = direccion;
            }
        }

        private static Vector2[] CrearCirculo()
        {
            const int segmentos = 24;
            Vector2[] puntos = new Vector2[segmentos];
            for (int i = 0; i < segmentos; ++i)
            {
                // A negative angle lists the points clockwise, the same winding as the quads'
                // a-b-c order.
                float angulo = -Mathf.PI * 2f * i / segmentos;
                puntos[i] = new Vector2(Mathf.Cos(angulo), Mathf.Sin(angulo));
            }
            return puntos;
        }

        /// <summary>
        /// Plain shapes sample BlancoAtlas only when the atlas is the bound texture. Otherwise they
        /// use UV zero of the default texture.
        /// </summary>
        private void Vertice(Vector2 punto, Color32 color)
        {
            Vertice(punto, color, Estatico && atlas != null ? BlancoAtlas : Vector2.zero);
        }

        private void Vertice(Vector2 punto, Color32 color, Vector2 uv)
        {
            // Game units map linearly onto the rect. The game origin falls on the rect's centre,
            // and a point at (Ancho/2, Alto/2) falls on its top-right corner.
            vertices.AddVert(caja.center + new Vector2(punto.x * caja.width / Ancho, punto.y * caja.height / Alto),
                             color, uv);
        }

        /// <summary>
        /// Color32 is a struct passed by value, so only the returned copy has its alpha replaced.
        /// </summary>
        private static Color32 Alfa(Color32 color, int alfa)
        {
            color.a = (byte)alfa;
            return color;
        }

        private enum ArteKayKit { Tope, Modulo, Panel, Tanque, Carga, Arco, Pilar, Roca }

        private static readonly Color32 Borde = new Color32(116, 161, 200, 82);
        private static readonly Color32 Guia = new Color32(182, 235, 245, 225);
        private static readonly Color32 Luz = new Color32(242, 250, 255, 255);
        private static readonly Color32 Sombra = new Color32(14, 24, 49, 255);
        private static readonly Color32 AzulHangar = new Color32(79, 191, 232, 255);
        private static readonly Color32 LuzTope = new Color32(253, 187, 114, 255);
        private static readonly Vector2 BlancoAtlas = new Vector2(0.001953125f, 0.99609375f);
        /// <summary>
        /// Theme accents, indexed by Juego.Tema.
        /// </summary>
        private static readonly Color32[] Acentos = new Color32[]
        {
            new Color32(78, 205, 196, 255),
            new Color32(255, 121, 120, 255),
            new Color32(172, 163, 255, 255),
            new Color32(255, 207, 119, 255)
        };
        /// <summary>
        /// Built once, with 24 unit-length rim directions, and shared by Disco and Aro.
        /// </summary>
        private static readonly Vector2[] Circulo = CrearCirculo();
    }
}
