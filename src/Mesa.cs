/*
 * Draws a two-player table game board, in air hockey or table football style, as Unity UI meshes
 * and lets the local player steer their paddle by pointer or keyboard. Montar builds the frame,
 * the stands strip, a static surface graphic and the board with two paddle avatars. Mostrar takes
 * each state packet in table units (ancho × alto), and LateUpdate eases the drawn puck and paddles
 * toward it. Pointer and key input are clamped to the local half and sent through the mover
 * callback. EnPantalla and EnCancha convert between table units and the rect, rotating for
 * portrait and flipping for player 1. FondoMesa holds the static surface mesh, so only the board
 * mesh is rebuilt each frame.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace TaldaLia {
    [RequireComponent(typeof(CanvasRenderer))]
    internal sealed class TableroMesa : MaskableGraphic, IPointerDownHandler, IPointerUpHandler, IInitializePotentialDragHandler, IDragHandler, IEndDragHandler {
        /// <summary>
        /// Local paddle speed in table units per second, for both keyboard moves and animated
        /// catch-up toward objetivo.
        /// </summary>
        private const float VelocidadPala = 1050f;
        /// <summary>
        /// Fractions of the outer frame: the play surface spans x from MargenLateral to 1 -
        /// MargenLateral and y from MargenInferior to InicioGradas, and the stands take the strip
        /// above it.
        /// </summary>
        private const float MargenLateral = 0.024f;
        private const float MargenInferior = 0.02f;
        private const float InicioGradas = 0.865f;
        private static readonly Color32 Propio = new Color32(78, 240, 223, 255);
        private static readonly Color32 Rival = new Color32(255, 172, 103, 255);
        /// <summary>
        /// Drawn positions in table units; these lag behind the packet positions while animations
        /// are on.
        /// </summary>
        private Vector2 disco;
        private readonly Vector2[] mazos = new Vector2[2];
        /// <summary>
        /// Last clamped target sent through mover; LateUpdate moves the local paddle toward it
        /// while a pointer or the keyboard is in control.
        /// </summary>
        private Vector2 objetivo;
        private MesaAula datos;
        private ModoMesa modo;
        private readonly Image[] avatares = new Image[2];
        private AspectRatioFitter aspecto;
        private FondoMesa fondo;
        private Action<Vector2> mover;
        /// <summary>
        /// Id of the pointer that captured the paddle; null when no pointer has control.
        /// </summary>
        private int? puntero;
        /// <summary>
        /// Index of the local player's paddle (0 or 1); player 1 sees the board rotated 180
        /// degrees.
        /// </summary>
        private int local = 0;
        /// <summary>
        /// Sum of both scores from the last packet; a change makes Mostrar snap positions instead
        /// of easing them.
        /// </summary>
        private int golesPrevios = -1;
        private bool vertical;
        /// <summary>
        /// Whether input is accepted: data is valid, entry is enabled, the game is not paused and
        /// not finished.
        /// </summary>
        private bool permite;
        private bool congelado;
        private bool animaciones;
        private bool tecladoActivo;
        /// <summary>
        /// Table size in table units until a packet supplies one; Centrar and the aspect ratio use
        /// these defaults.
        /// </summary>
        private float ancho = 1000f;
        private float alto = 600f;
        private float radioPala = 40f;
        private float radioDisco = 21f;

        /// <summary>
        /// The static surface node is created before the board node, so the board's paddles and
        /// puck are drawn over it. fondo must be assigned before AjustarAspecto runs, because that
        /// method marks fondo dirty. Centrar runs before the avatars exist, so ActualizarAvatares
        /// skips their null slots there. It runs again once they are created, and keeps them hidden
        /// until data arrives.
        /// </summary>
        internal static TableroMesa Montar(RectTransform padre, Sprite gota, ModoMesa modo, EstiloMovil estilo, Action<Vector2> mover) {
            RectTransform borde = EstiloMovil.Nodo(padre, "Estadio de mesa");
            EstiloMovil.Llenar(borde);
            AspectRatioFitter aspecto = borde.gameObject.AddComponent<AspectRatioFitter>();
            aspecto.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            estilo.Placa(borde, Color.Lerp(EstiloMovil.Campos, modo.Base, 0.2f), false);
            MontarGradas(borde, modo, estilo);
            RectTransform superficie = EstiloMovil.Nodo(borde, "Pista reglamentaria");
            EstiloMovil.Zona(superficie, new Vector2(MargenLateral, MargenInferior), new Vector2(1f - MargenLateral, InicioGradas), Vector2.zero, Vector2.zero);
            RectTransform estatico = EstiloMovil.Nodo(superficie, "Superficie estática de la pista");
            EstiloMovil.Llenar(estatico);
            RectTransform nodo = EstiloMovil.Nodo(superficie, "Tablero de mesa");
            EstiloMovil.Llenar(nodo);
            TableroMesa tablero = nodo.gameObject.AddComponent<TableroMesa>();
            tablero.aspecto = aspecto;
            tablero.modo = modo;
            tablero.mover = mover;
            tablero.raycastTarget = true;
            tablero.fondo = estatico.gameObject.AddComponent<FondoMesa>();
            tablero.fondo.Configurar(tablero);
            tablero.AjustarAspecto();
            tablero.Centrar();
            for (int i = 0; i < tablero.avatares.Length; i++) {
                RectTransform avatar = EstiloMovil.Nodo(nodo, i == 0 ? "Gota del mazo izquierdo" : "Gota del mazo derecho");
                avatar.anchorMin = avatar.anchorMax = new Vector2(0.5f, 0.5f);
                Image imagen = avatar.gameObject.AddComponent<Image>();
                imagen.sprite = gota;
                imagen.preserveAspect = true;
                imagen.raycastTarget = false;
                tablero.avatares[i] = imagen;
            }
            tablero.ActualizarAvatares();
            return tablero;
        }

        /// <summary>
        /// Fills the strip above the surface with a tinted plate. If the stands texture is not
        /// found in Resources, the plate is left on its own.
        /// </summary>
        private static void MontarGradas(RectTransform marco, ModoMesa modo, EstiloMovil estilo) {
            RectTransform parque = EstiloMovil.Nodo(marco, modo.Futbol ? "Parque KayKit" : "Pista nevada KayKit");
            EstiloMovil.Zona(parque, new Vector2(MargenLateral, InicioGradas), new Vector2(1f - MargenLateral, 0.985f), Vector2.zero, Vector2.zero);
            estilo.Placa(parque, Color.Lerp(EstiloMovil.Fondo, modo.Alternativa, 0.17f), false);
            Texture2D textura = Resources.Load<Texture2D>(modo.Futbol ? "TaldaLia/gradas_futbolito_kaykit" : "TaldaLia/gradas_hockey_kaykit");
            if (textura == null) return;
            RectTransform imagen = EstiloMovil.Nodo(parque, "Diorama KayKit");
            EstiloMovil.Llenar(imagen, 3f);
            AspectRatioFitter ratio = imagen.gameObject.AddComponent<AspectRatioFitter>();
            ratio.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            // Keeps the picture in the texture's own proportions inside the strip.
            ratio.aspectRatio = (float)textura.width / textura.height;
            RawImage dibujo = imagen.gameObject.AddComponent<RawImage>();
            dibujo.texture = textura;
            dibujo.raycastTarget = false;
        }

        /// <summary>
        /// Dropping the pointer and keyboard control avoids continuing a drag whose screen-to-table
        /// mapping has just changed.
        /// </summary>
        internal void Orientar(bool retrato) {
            if (vertical == retrato) return;
            vertical = retrato; puntero = null;
            tecladoActivo = false;
            AjustarAspecto();
        }

        internal void Mostrar(MesaAula estado, int jugador, bool entrada, bool pausa, bool animar) {
            // A packet counts as valid only with exactly two non-null paddles, a puck, and a size
            // over 100 units on each side. Otherwise datos becomes null and the board shows the
            // centred layout.
            bool datosValidos = estado is { mazos: { Length: 2 }, disco: not null, ancho: > 100f, alto: > 100f } && estado.mazos[0] != null && estado.mazos[1] != null;
            bool primeraVez = datos == null;
            float porteriaPrevia = datos?.porteria ?? 0f;
            datos = datosValidos ? estado : null;
            bool cambioLado = local != jugador;
            local = jugador;
            // The static surface shows side colours and the goal opening, so it is rebuilt only
            // when the side or the opening changes.
            if (cambioLado || porteriaPrevia != (datos?.porteria ?? 0f)) fondo.SetVerticesDirty();
            permite = datosValidos && entrada && !pausa && estado.fase != "terminado";
            congelado = pausa;
            animaciones = animar;
            if (!permite || cambioLado) { puntero = null; tecladoActivo = false; }
            if (!datosValidos) { Centrar(); return; }
            // A new table size changes the aspect ratio and the mapping. Keyboard control restarts
            // from the drawn paddle rather than from an objetivo in the old size.
            if (ancho != estado.ancho || alto != estado.alto) { ancho = estado.ancho; alto = estado.alto; tecladoActivo = false; AjustarAspecto(); }
            radioPala = estado.radio_mazo > 0f ? estado.radio_mazo : 40f;
            radioDisco = estado.radio_disco > 0f ? estado.radio_disco : 21f;
            // Scores count only when the array has exactly two entries; otherwise goles is 0.
            int goles = estado.puntuaciones?.Length == 2 ? estado.puntuaciones[0] + estado.puntuaciones[1] : 0;
            // La primera imagen y cualquier gol se sitúan sin estela. En una sucesión continua de
            // paquetes, el disco sigue la interpolación de LateUpdate.
            if (primeraVez || !animar || pausa || goles != golesPrevios) {
                disco = Posicion(estado.disco); mazos[0] = Posicion(estado.mazos[0]); mazos[1] = Posicion(estado.mazos[1]);
            }
            golesPrevios = goles;
            ActualizarAvatares(); SetVerticesDirty();
        }

        private void Centrar() {
            disco = new Vector2(ancho / 2f, alto / 2f); mazos[0] = new Vector2(ancho * .2f, alto / 2f); mazos[1] = new Vector2(ancho * .8f, alto / 2f);
            // -1 makes the next valid packet compare against no previous score, so its positions
            // are applied directly.
            golesPrevios = -1;
            ActualizarAvatares(); SetVerticesDirty();
        }
        private void AjustarAspecto() {
            // 0.845 and 0.952 are the surface's height and width fractions (0.865 - 0.02 and 1 - 2
            // × 0.024), so the inner surface ends up with the table's ratio. Example: 1000×600 in
            // landscape gives 1.667 × 0.845 / 0.952 ≈ 1.479 for the frame.
            if (aspecto != null) aspecto.aspectRatio = (vertical ? alto / ancho : ancho / alto) * 0.845f / 0.952f;
            ActualizarAvatares();
            fondo.SetVerticesDirty();
            SetVerticesDirty();
        }

        private void LateUpdate() {
            if (datos == null || congelado || datos.fase == "terminado") return;
            Vector2 discoPrevio = disco;
            Vector2 mazoPrevioA = mazos[0];
            Vector2 mazoPrevioB = mazos[1];
            // The step is capped at 0.1 s, so a long frame stall cannot throw the paddle far in
            // one jump.
            float paso = Mathf.Min(0.1f, Time.unscaledDeltaTime);
            ActualizarTeclado(ControlTecladoJuego.Direccion(), paso);
            // Frame-rate independent smoothing: at 60 fps, 1 - e^(-24 × 0.0167) ≈ 0.33 of the
            // remaining gap is closed each frame. Without animations, drawn positions jump
            // straight to the packet.
            float factor = animaciones ? 1f - Mathf.Exp(-24f * paso) : 1f;
            disco = Vector2.Lerp(disco, Posicion(datos.disco), factor);
            for (int i = 0; i < mazos.Length; i++) {
                // Only the local paddle under active pointer or keyboard control follows objetivo.
                // The other paddle, and the local one when idle, follow the server positions.
                bool control = permite && (puntero.HasValue || tecladoActivo) && i == local;
                // At 1050 units/s and 60 fps, the paddle moves at most about 17.5 units per frame
                // toward the target.
                if (control) mazos[i] = animaciones ? Vector2.MoveTowards(mazos[i], objetivo, paso * VelocidadPala) : objetivo;
                else mazos[i] = Vector2.Lerp(mazos[i], Posicion(datos.mazos[i]), factor);
            }
            // Meshes are rebuilt only when something moved more than 0.01 units (a squared
            // distance of 0.0001).
            if ((disco - discoPrevio).sqrMagnitude > 0.0001f || (mazos[0] - mazoPrevioA).sqrMagnitude > 0.0001f || (mazos[1] - mazoPrevioB).sqrMagnitude > 0.0001f) {
                ActualizarAvatares();
                SetVerticesDirty();
            }
        }
        /// <summary>
        /// Keyboard input is ignored while a pointer holds the paddle. Releasing all keys ends
        /// keyboard control, and the paddle then eases back to the server position.
        /// </summary>
        private void ActualizarTeclado(Vector2 direccion, float paso) {
            if (!permite || puntero.HasValue || direccion == Vector2.zero || paso <= 0f) {
                tecladoActivo = false;
                return;
            }
            // While keys stay held, steps build on the previous target rather than on the lagging
            // drawn paddle, so speed does not depend on catch-up.
            Vector2 origen = tecladoActivo ? objetivo : mazos[local];
            tecladoActivo = true;
            // EnPantalla draws table y growing downward. In portrait, screen x is table y and
            // screen up is table x, so the key direction is remapped to match.
            Vector2 principal = vertical ? new Vector2(direccion.y, direccion.x) : new Vector2(direccion.x, -direccion.y);
            // Player 1 sees the board rotated 180 degrees, so both axes are reversed for them.
            if (local == 1) principal = -principal;
            Mover(origen + principal * (VelocidadPala * paso));
        }

        private void ActualizarAvatares() {
            // Avatar diameter is 1.82 paddle radii in pixels; it is positioned relative to the
            // rect centre, where its anchors sit.
            Rect rect = GetPixelAdjustedRect(); float d = radioPala * Escala(rect) * 1.82f;
            for (int i = 0; i < avatares.Length; i++) {
                Image imagen = avatares[i];
                if (imagen == null) continue;
                imagen.rectTransform.anchoredPosition = EnPantalla(rect, mazos[i]) - rect.center;
                imagen.rectTransform.sizeDelta = Vector2.one * d;
                imagen.gameObject.SetActive(datos != null && imagen.sprite != null);
            }
        }

        /// <summary>
        /// With no drag threshold, OnDrag fires from the first movement, so the paddle follows the
        /// finger at once.
        /// </summary>
        public void OnInitializePotentialDrag(PointerEventData evento) => evento.useDragThreshold = false;
        public void OnPointerDown(PointerEventData evento) {
            if (!permite || puntero.HasValue || evento.button != PointerEventData.InputButton.Left || !EnCancha(evento, out Vector2 p)) return;
            // The paddle can be grabbed only in the player's own half, in table units: x ≤ ancho/2
            // for player 0 and x ≥ ancho/2 for player 1.
            if (local == 0 ? p.x > ancho / 2 : p.x < ancho / 2) return;
            puntero = evento.pointerId;
            tecladoActivo = false;
            Mover(p);
        }
        public void OnDrag(PointerEventData evento) { if (permite && puntero == evento.pointerId && EnCancha(evento, out Vector2 p)) Mover(p); }
        public void OnPointerUp(PointerEventData evento) => Terminar(evento);
        /// <summary>
        /// Both pointer-up and end-drag reach Terminar. The second call returns early because
        /// puntero is already cleared.
        /// </summary>
        public void OnEndDrag(PointerEventData evento) => Terminar(evento);

        private void OnApplicationFocus(bool activo) {
            // Losing focus releases control, so a missed pointer-up cannot leave the paddle
            // captured.
            if (!activo) { puntero = null; tecladoActivo = false; }
        }

        /// <summary>
        /// Only the captured pointer ends control; it sends one last clamped target before
        /// releasing.
        /// </summary>
        private void Terminar(PointerEventData evento) {
            if (puntero != evento.pointerId) return;
            if (permite && EnCancha(evento, out Vector2 p)) Mover(p);
            puntero = null;
        }

        private void Mover(Vector2 punto) {
            // The target is kept a paddle radius inside the player's half. Example: ancho 1000,
            // alto 600, radius 40 gives x in [40, 460] for player 0, x in [540, 960] for player 1,
            // and y in [40, 560] for both.
            float minimo = local == 0 ? radioPala : ancho / 2f + radioPala;
            float maximo = local == 0 ? ancho / 2f - radioPala : ancho - radioPala;
            objetivo = new Vector2(Mathf.Clamp(punto.x, minimo, maximo), Mathf.Clamp(punto.y, radioPala, alto - radioPala));
            mover?.Invoke(objetivo);
        }
        private bool EnCancha(PointerEventData evento, out Vector2 punto) {
            punto = default;
            // This fails only if the screen point cannot be projected onto the rect's plane.
            // Points outside the rect are still accepted and clamped below.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, evento.position, evento.pressEventCamera, out Vector2 puntoLocal)) return false;
            Rect r = GetPixelAdjustedRect(); if (r.width <= 0 || r.height <= 0) return false;
            // InverseLerp clamps to 0..1, so presses past the rect edge land on the field border.
            // py is 0 at the top of the rect.
            float px = Mathf.InverseLerp(r.xMin, r.xMax, puntoLocal.x), py = Mathf.InverseLerp(r.yMax, r.yMin, puntoLocal.y);
            // Inverse of EnPantalla's portrait rotation: screen x gives table y, and screen height
            // from the bottom gives table x.
            float xp = vertical ? 1f - py : px, yp = vertical ? px : py;
            // Player 1's view is flipped, so the point is mirrored back into shared table
            // coordinates.
            punto = local == 0 ? new Vector2(xp * ancho, yp * alto) : new Vector2((1f - xp) * ancho, (1f - yp) * alto);
            return true;
        }

        internal void DibujarSuperficie(VertexHelper malla, Rect rect) {
            Color32 lineas = modo.Lineas;
            const int bandas = 12;
            for (int i = 0; i < bandas; i++) {
                // Twelve vertical bands across the field. Football alternates the two colours;
                // hockey blends toward Alternativa at the centre. Example: band 0 gets t ≈ 0.08
                // and bands 5 and 6 get t ≈ 0.92.
                float inicio = ancho * i / bandas, final = ancho * (i + 1) / bandas;
                Color32 color = modo.Futbol
                    ? (i % 2 == 0 ? modo.Base : modo.Alternativa)
                    : Color32.Lerp(modo.Base, modo.Alternativa, 1f - Mathf.Abs((i + .5f) / bandas * 2f - 1f));
                Cuadro(malla, EnPantalla(rect, new Vector2(inicio, 0)), EnPantalla(rect, new Vector2(final, 0)), EnPantalla(rect, new Vector2(final, alto)), EnPantalla(rect, new Vector2(inicio, alto)), color);
            }
            Vector2 centro = EnPantalla(rect, new Vector2(ancho / 2f, alto / 2f));
            float e = Escala(rect);
            Trazo(malla, EnPantalla(rect, new Vector2(ancho / 2f, 0)), EnPantalla(rect, new Vector2(ancho / 2f, alto)), 3 * e, lineas);
            Anillo(malla, centro, alto * 0.2f * e, 3.5f * e, lineas);
            Circulo(malla, centro, 6f * e, lineas);
            // The opening is half the goal height, measured from mid-height; without a packet
            // value it is 0.18 × alto, 108 units at 600 high.
            float abertura = datos?.porteria > 0 ? datos.porteria : alto * 0.18f;
            Borde(malla, rect, abertura);
            // Goal colours follow ownership, so the local player's goal is always tinted Propio
            // whichever side they play.
            Porteria(malla, rect, 0, abertura, local == 0 ? Propio : Rival, lineas);
            Porteria(malla, rect, ancho, abertura, local == 1 ? Propio : Rival, lineas);
        }

        protected override void OnPopulateMesh(VertexHelper malla) {
            malla.Clear(); Rect rect = GetPixelAdjustedRect(); if (rect.width <= 0 || rect.height <= 0 || modo == null) return; float escala = Escala(rect); Color32 lineas = modo.Lineas;
            // Obstacles are drawn first and the puck last; shapes added later are drawn over
            // earlier ones.
            if (datos?.obstaculos != null) foreach (ObjetoMesaAula obstaculo in datos.obstaculos) {
                if (obstaculo == null || obstaculo.radio <= 0) continue;
                Vector2 p = EnPantalla(rect, Posicion(obstaculo)); float r = obstaculo.radio * escala;
                Circulo(malla, p + new Vector2(0, -r * 0.16f), r, new Color32(10, 26, 48, 110));
                Circulo(malla, p, r, new Color32(17, 38, 54, 255));
                Circulo(malla, p + new Vector2(0, r * 0.08f), r * 0.75f, new Color32(57, 92, 108, 255));
                Anillo(malla, p, r * 0.86f, 4 * escala, lineas);
                Circulo(malla, p, r * 0.24f, lineas);
            }
            // The trail appears only during live play with no wait pending, and only with
            // animations on and the board not frozen.
            if (animaciones && !congelado && datos?.disco != null && datos.fase == "jugando" && datos.espera_ms == 0) DibujarRastro(malla, rect, escala);
            for (int i = 0; i < mazos.Length; i++) {
                Vector2 p = EnPantalla(rect, mazos[i]); float r = radioPala * escala;
                // The local paddle is tinted Propio and the other Rival. Without data, a centre
                // dot replaces the missing puck.
                Color32 tinta = i == local ? Propio : Rival;
                Circulo(malla, p + new Vector2(0, -r * 0.15f), r, new Color32(14, 36, 52, 85));
                Circulo(malla, p, r, new Color32(23, 59, 73, 255));
                Anillo(malla, p, r * .87f, r * .17f, tinta);
                if (datos == null) Circulo(malla, p, r * .29f, tinta);
            }
            if (datos == null) return;
            Vector2 q = EnPantalla(rect, disco); float rd = radioDisco * escala;
            Circulo(malla, q + new Vector2(0, -rd * .18f), rd * 1.1f, new Color32(13, 35, 49, 76));
            Circulo(malla, q, rd, modo.Futbol ? new Color32(247, 247, 230, 255) : new Color32(18, 43, 64, 255));
            if (modo.Futbol) {
                Circulo(malla, q, rd * .41f, new Color32(29, 63, 74, 255), 5);
                Anillo(malla, q, rd * .8f, rd * .1f, new Color32(117, 152, 142, 255));
            } else Anillo(malla, q, rd * .69f, rd * .12f, new Color32(101, 171, 182, 255));
        }

        private void DibujarRastro(VertexHelper malla, Rect rect, float escala) {
            Vector2 velocidad = new Vector2(datos.disco.vx, datos.disco.vy);
            // The trail appears only at speeds of at least 440 units/s.
            if (velocidad.sqrMagnitude < 440 * 440) return;
            Color32 bruma = new Color32(235, 253, 255, 255);
            // Five ghosts at 0.019 s steps back along the velocity, drawn from farthest to
            // nearest. Example: i = 5 is 0.095 s back with alpha 30 and half the radius; i = 1 is
            // 0.019 s back with alpha 90 and 0.9 of the radius. Ghosts whose centre is within a
            // puck radius of the edge are skipped.
            for (int i = 5; i > 0; i--) {
                Vector2 previo = disco - velocidad * (.019f * i);
                if (previo.x < radioDisco || previo.x > ancho - radioDisco || previo.y < radioDisco || previo.y > alto - radioDisco) continue;
                bruma.a = (byte)(105 - 15 * i);
                Circulo(malla, EnPantalla(rect, previo), radioDisco * escala * (1 - i * .1f), bruma, 12);
            }
        }
        private void Borde(VertexHelper malla, Rect rect, float porteria) {
            Color32 color = Color32.Lerp(new Color32(21, 38, 56, 255), modo.Base, 0.42f);
            // The walls sit 6 table units inside the edge and are 12 pixels per table unit thick.
            // The side walls stop at mid ± porteria to leave the goal mouths open.
            float m = 6, g = 12 * Escala(rect), mid = alto / 2f;
            Trazo(malla, EnPantalla(rect, new Vector2(m, m)), EnPantalla(rect, new Vector2(ancho - m, m)), g, color);
            Trazo(malla, EnPantalla(rect, new Vector2(m, alto - m)), EnPantalla(rect, new Vector2(ancho - m, alto - m)), g, color);
            for (int i = 0; i < 2; i++) { float x = i == 0 ? m : ancho - m; Trazo(malla, EnPantalla(rect, new Vector2(x, m)), EnPantalla(rect, new Vector2(x, mid - porteria)), g, color); Trazo(malla, EnPantalla(rect, new Vector2(x, mid + porteria)), EnPantalla(rect, new Vector2(x, alto - m)), g, color); }
        }
        private void Porteria(VertexHelper malla, Rect rect, float x, float abertura, Color32 color, Color32 linea) {
            // sentido points into the field, so the goal box is drawn inside the surface. Its
            // depth is 106 units for football and 53 for hockey.
            float sentido = x < ancho / 2f ? 1 : -1, fondo = x + sentido * (modo.Futbol ? 106 : 53), arriba = alto / 2f - abertura, abajo = alto / 2f + abertura;
            Color32 relleno = color; relleno.a = 42;
            Vector2 i = EnPantalla(rect, new Vector2(x, arriba)), j = EnPantalla(rect, new Vector2(fondo, arriba)), k = EnPantalla(rect, new Vector2(fondo, abajo)), l = EnPantalla(rect, new Vector2(x, abajo));
            Cuadro(malla, i, j, k, l, relleno);
            float e = Escala(rect);
            Trazo(malla, i, j, e * 3.5f, linea); Trazo(malla, j, k, e * 3.5f, linea); Trazo(malla, k, l, e * 3.5f, linea);
            // Football goals get four net lines at fifths of the box height.
            if (modo.Futbol) for (int i2 = 1; i2 < 5; i2++) Trazo(malla, Vector2.Lerp(i, l, i2 / 5f), Vector2.Lerp(j, k, i2 / 5f), e * 2f, linea);
            float area = x + sentido * 6;
            Trazo(malla, EnPantalla(rect, new Vector2(area, arriba)), EnPantalla(rect, new Vector2(area, abajo)), e * 8f, color);
        }
        /// <summary>
        /// Pixels per table unit, chosen so the whole table fits the rect. Example: 1000×600 in an
        /// 800×480 landscape rect gives 0.8; in portrait the axes are swapped.
        /// </summary>
        private float Escala(Rect rect) => Mathf.Min(rect.width / (vertical ? alto : ancho), rect.height / (vertical ? ancho : alto));
        private Vector2 EnPantalla(Rect rect, Vector2 punto) {
            // Normalises to 0..1 and mirrors for player 1, so each player sees their own goal on
            // the left in landscape and at the bottom in portrait.
            float x = punto.x / ancho, y = punto.y / alto; if (local == 1) { x = 1 - x; y = 1 - y; }
            // Table y = 0 maps to the rect's top. LerpUnclamped lets points beyond the table still
            // map linearly.
            float px = vertical ? y : x, py = vertical ? 1 - x : y;
            return new Vector2(Mathf.LerpUnclamped(rect.xMin, rect.xMax, px), Mathf.LerpUnclamped(rect.yMax, rect.yMin, py));
        }
        private static Vector2 Posicion(ObjetoMesaAula objeto) => new Vector2(objeto.x, objeto.y);
        /// <summary>
        /// A quad from two triangles, a-b-c and a-c-d, using indices offset from the current vertex
        /// count so it can be added onto any mesh.
        /// </summary>
        private static void Cuadro(VertexHelper malla, Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color32 color) { int i = malla.currentVertCount; malla.AddVert(a, color, Vector2.zero); malla.AddVert(b, color, Vector2.zero); malla.AddVert(c, color, Vector2.zero); malla.AddVert(d, color, Vector2.zero); malla.AddTriangle(i, i + 1, i + 2); malla.AddTriangle(i, i + 2, i + 3); }
        /// <summary>
        /// Offsets both ends by half the thickness along the segment's perpendicular to make a
        /// rectangle.
        /// </summary>
        private static void Trazo(VertexHelper malla, Vector2 a, Vector2 b, float grosor, Color32 color) { Vector2 n = Vector2.Perpendicular((b - a).normalized) * grosor / 2; Cuadro(malla, a + n, b + n, b - n, a - n, color); }
        /// <summary>
        /// A triangle fan around the centre vertex. The modulo closes the last triangle back onto
        /// the first rim vertex.
        /// </summary>
        private static void Circulo(VertexHelper malla, Vector2 punto, float radio, Color32 color, int lados = 24) { int centro = malla.currentVertCount; malla.AddVert(punto, color, Vector2.zero); for (int i = 0; i < lados; i++) { float a = i * (Mathf.PI * 2 / lados); malla.AddVert(punto + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radio, color, Vector2.zero); malla.AddTriangle(centro, centro + i + 1, centro + (i + 1) % lados + 1); } }
        /// <summary>
        /// Thirty-six quads between the outer radius and radio - grosor, each spanning from the
        /// previous angle to the current one, starting at angle 0.
        /// </summary>
        private static void Anillo(VertexHelper malla, Vector2 punto, float radio, float grosor, Color32 color) { float interior = radio - grosor; Vector2 paso = Vector2.right; for (int i = 1; i <= 36; i++) { float angulo = i * (Mathf.PI * 2 / 36); Vector2 dir = new Vector2(Mathf.Cos(angulo), Mathf.Sin(angulo)); Cuadro(malla, punto + paso * radio, punto + dir * radio, punto + dir * interior, punto + paso * interior, color); paso = dir; } }
    }

    [RequireComponent(typeof(CanvasRenderer))]
    internal sealed class FondoMesa : MaskableGraphic {
        private TableroMesa tablero;
        /// <summary>
        /// Raycasts are turned off so pointer presses reach the board graphic on top.
        /// </summary>
        internal void Configurar(TableroMesa origen) { tablero = origen; raycastTarget = false; SetVerticesDirty(); }
        protected override void OnPopulateMesh(VertexHelper malla) {
            malla.Clear(); Rect rect = GetPixelAdjustedRect(); if (tablero != null && rect.width > 0 && rect.height > 0) tablero.DibujarSuperficie(malla, rect);
        }
    }
}
