/*
 * Renders a two-player trail board as a UI graphic and turns swipes on it into direction strings.
 * Montar builds the layer stack and the two head images, and Mostrar receives each game state and
 * decides whether anything changed. When the tick advances by exactly one, Mostrar starts a short
 * interpolation from the previous tick's bodies, and Update runs it and the crash burst to
 * completion, redrawing each frame. Terrain and vegetation are drawn into meshes passed to
 * DibujarTerreno and DibujarVegetacion, while OnPopulateMesh draws apples, bodies and head
 * shadows. All placement goes through Pista, Centro and Inclinar, which share ancho, alto and the
 * perspective and shear constants.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TaldaLia
{
    [RequireComponent(typeof(CanvasRenderer))]
    internal sealed class TableroEstelas :
        MaskableGraphic, IPointerDownHandler, IPointerUpHandler, IInitializePotentialDragHandler,
        IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>
        /// Board size used before any valid state arrives, and for the aspect fitter's first ratio.
        /// </summary>
        private const int AnchoInicial = 27;
        private const int AltoInicial = 17;
        /// <summary>
        /// Each row is drawn this fraction of a cell's width tall, flattening the board vertically.
        /// </summary>
        private const float Perspectiva = 0.8f;
        /// <summary>
        /// Horizontal shift per unit of height away from the track centre, giving the slant; Pista
        /// and Proporcion reserve extra width for it.
        /// </summary>
        private const float Sesgo = 0.18f;
        /// <summary>
        /// Extra room, in cells, kept around the track for the frame, shores and front slab.
        /// </summary>
        private const float MargenX = 3.3f;
        private const float MargenY = 3.1f;
        /// <summary>
        /// Rim vertex count of every ellipse and sphere drawn by Elipse.
        /// </summary>
        private const int LadosGota = 12;
        /// <summary>
        /// Seconds the crash burst takes to expand and fade.
        /// </summary>
        private const float DuracionChoque = 0.42f;
        private static readonly Color32 Menta = new Color32(0x66, 0xf4, 0xdc, 0xff);
        private static readonly Color32 Coral = new Color32(0xff, 0xa6, 0x8b, 0xff);
        private static readonly Color32 Choque = new Color32(0xff, 0xde, 0x94, 0xff);
        private static readonly Color32 ManzanaRoja = new Color32(0xf6, 0x5b, 0x53, 0xff);
        private static readonly Color32 Hoja = new Color32(0x93, 0xea, 0x78, 0xff);
        private static readonly Color32 Sombra = new Color32(0x07, 0x10, 0x1f, 0x93);
        /// <summary>
        /// Unit-circle directions shared by every ellipse, computed once when the type is
        /// initialised.
        /// </summary>
        private static readonly Vector2[] Anillo = CrearAnillo();

        /// <summary>
        /// One head image per player, indexed like datos.cuerpos.
        /// </summary>
        private readonly Image[] gotas = new Image[2];
        private VarianteEstelas variante;
        private AspectRatioFitter ajuste;
        private FondoEstelas suelo;
        private FondoEstelas paisaje;
        private CarreraAula datos;
        /// <summary>
        /// Bodies from the tick before the current one; non-null only while a step interpolation is
        /// running.
        /// </summary>
        private int[][][] cuerposAnteriores;
        private int ancho = AnchoInicial;
        private int alto = AltoInicial;
        /// <summary>
        /// -1 means no valid state has been shown yet.
        /// </summary>
        private int ultimoTic = -1;
        /// <summary>
        /// Time the current step interpolation began, or -1 when no step is animating.
        /// </summary>
        private float tiempoPaso = -1f;
        private float duracionPaso = 0.2f;
        /// <summary>
        /// Time the crash burst began, or -1 when no burst is playing.
        /// </summary>
        private float tiempoChoque = -1f;
        private int jugadorLocal;
        /// <summary>
        /// Barrier cells as [x, y] pairs; set by ConfigurarVariante.
        /// </summary>
        private int[][] barreras = Array.Empty<int[]>();
        private bool animaciones;
        private bool terminado;
        /// <summary>
        /// Rect used by the last ActualizarGotas, so Update can re-place the heads after a resize.
        /// </summary>
        private Rect ultimoRectangulo;
        private Action<string> direccion;
        /// <summary>
        /// Press position in local coordinates; swipes are measured from here.
        /// </summary>
        private Vector2 inicioGesto;
        /// <summary>
        /// Id of the pointer whose press is being tracked; null when none, which OnPointerDown
        /// requires before accepting a new press.
        /// </summary>
        private int? puntero;
        /// <summary>
        /// Ensures at most one direction is sent per press.
        /// </summary>
        private bool giroEnviado;

        internal Color32 ColorLocal => ColorJugador(jugadorLocal);
        internal Color32 ColorRival => ColorJugador(1 - jugadorLocal);

        /// <summary>
        /// Builds a stretched root under padre with an aspect fitter, then child layers in this
        /// order: relief, optional forest, players. Later siblings draw over earlier ones, so the
        /// board graphic and head images sit on top of the terrain.
        /// </summary>
        internal static TableroEstelas Montar(RectTransform padre, Sprite gota, Action<string> direccion)
        {
            var raiz = new GameObject(
                "Tablero de Estelas",
                typeof(RectTransform),
                typeof(CanvasRenderer));
            var rect = (RectTransform)raiz.transform;
            rect.SetParent(padre, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            var ajuste = raiz.AddComponent<AspectRatioFitter>();
            // FitInParent keeps the whole board visible at the ratio from Proporcion; Mostrar
            // updates the ratio when the grid size changes.
            ajuste.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            ajuste.aspectRatio = Proporcion(AnchoInicial, AltoInicial);

            var relieve = Capa(rect, "Relieve de Estelas")
                .gameObject.AddComponent<FondoEstelas>();
            var bosque = Resources.Load<Texture2D>("TaldaLia/estelas_kaykit");
            // The forest layer exists only if the texture resource loads; everything else checks
            // paisaje for null.
            FondoEstelas paisaje = bosque != null
                ? Capa(rect, "Bosque KayKit").gameObject.AddComponent<FondoEstelas>() : null;
            var capaGotas = Capa(rect, "Jugadores de Estelas");
            var tablero = capaGotas.gameObject.AddComponent<TableroEstelas>();
            tablero.ajuste = ajuste;
            tablero.direccion = direccion;
            tablero.raycastTarget = true;
            tablero.suelo = relieve;
            tablero.paisaje = paisaje;
            relieve.Configurar(tablero, null);
            if (paisaje != null) paisaje.Configurar(tablero, bosque);
            // Head images start hidden with centred anchors; ActualizarGotas shows and places them
            // relative to the parent's centre.
            for (var i = 0; i < tablero.gotas.Length; i++)
            {
                var imagen = new GameObject(
                    "Gota " + (i + 1),
                    typeof(RectTransform),
                    typeof(CanvasRenderer)).AddComponent<Image>();
                imagen.transform.SetParent(capaGotas, false);
                imagen.sprite = gota;
                imagen.preserveAspect = true;
                // Heads must not block raycasts, or presses would miss this graphic and no swipe
                // would be detected.
                imagen.raycastTarget = false;
                imagen.gameObject.SetActive(false);
                imagen.rectTransform.anchorMin = imagen.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                tablero.gotas[i] = imagen;
            }
            return tablero;
        }

        /// <summary>
        /// Adds a full-size child rect under padre, used for each drawing layer.
        /// </summary>
        private static RectTransform Capa(RectTransform padre, string nombre)
        {
            var raiz = new GameObject(nombre, typeof(RectTransform), typeof(CanvasRenderer));
            var rect = (RectTransform)raiz.transform;
            rect.SetParent(padre, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            return rect;
        }

        /// <summary>
        /// Switches colours and barrier layout. The early return compares the barrier array by
        /// reference, so passing a new array with equal contents still redraws. Pending step and
        /// crash animations are dropped because their old positions and colours no longer fit.
        /// </summary>
        internal void ConfigurarVariante(VarianteEstelas seleccionada, int[][] celdas)
        {
            if (variante == seleccionada && barreras == celdas) return;
            variante = seleccionada;
            barreras = celdas;
            tiempoPaso = tiempoChoque = -1f;
            cuerposAnteriores = null;
            RedibujarTerreno();
            SetVerticesDirty();
        }

        /// <summary>
        /// Accepts a state only if it has exactly two bodies and a grid between 3 and 32 on each
        /// side; otherwise the board falls back to the initial size and shows nothing. The check
        /// guarantees that datos, when non-null, always has two bodies, which MismosCuerpos and the
        /// drawing loops index without checking.
        /// </summary>
        internal void Mostrar(CarreraAula estado, int local, bool animar)
        {
            var nuevo = estado != null &&
                estado.cuerpos != null && estado.cuerpos.Length == 2 &&
                estado.ancho >= 3 && estado.ancho <= 32 &&
                estado.alto >= 3 && estado.alto <= 32;
            var nuevoAncho = nuevo ? estado.ancho : AnchoInicial;
            var nuevoAlto = nuevo ? estado.alto : AltoInicial;
            var nuevoTic = nuevo ? estado.tic : -1;
            var nuevoLocal = local == 1 ? 1 : 0;
            var nuevoTerminado = nuevo && estado.fase == "terminado";
            var mismaMedida = nuevoAncho == ancho && nuevoAlto == alto;
            // Any field difference counts as a change; datos == null short-circuits before
            // MismosCuerpos so the previous bodies are only read when they exist.
            var cambioEstado = nuevoTic != ultimoTic ||
                !mismaMedida || nuevoLocal != jugadorLocal ||
                nuevoTerminado != terminado || animar != animaciones ||
                (nuevo && (datos == null || !MismosCuerpos(datos.cuerpos, estado.cuerpos) ||
                !MismasCeldas(datos.manzanas, estado.manzanas))) ||
                (!nuevo && datos != null);
            // Interpolation is only possible from tick n to n+1 on the same grid; a skipped tick
            // or a resize snaps directly to the new state.
            var continuo = nuevo && datos != null && cambioEstado && mismaMedida &&
                nuevoTic == ultimoTic + 1;
            var ahora = Time.unscaledTime;
            if (continuo && animar)
            {
                cuerposAnteriores = datos.cuerpos;
                tiempoPaso = ahora;
                // Step length follows the server's step time: paso_ms 150 gives 0.138 s, while 500
                // gives 0.46, clamped to 0.35.
                duracionPaso = Mathf.Clamp(estado.paso_ms * 0.00092f, 0.08f, 0.35f);
            }
            else if (!animar || nuevoTic != ultimoTic || !nuevo)
            {
                cuerposAnteriores = null;
                tiempoPaso = -1f;
            }
            // The burst starts only on the transition into the finished phase; an already finished
            // game keeps its burst, or none, until it leaves that phase or animations are turned
            // off.
            if (nuevoTerminado && !terminado && animar) tiempoChoque = ahora;
            else if (!nuevoTerminado || !animar) tiempoChoque = -1f;

            // The fields must be stored before RedibujarTerreno and ActualizarGotas, which read
            // ancho, alto, jugadorLocal and datos.
            ancho = nuevoAncho;
            alto = nuevoAlto;
            ultimoTic = nuevoTic;
            jugadorLocal = nuevoLocal;
            terminado = nuevoTerminado;
            animaciones = animar;
            datos = nuevo ? estado : null;
            if (!mismaMedida)
            {
                ajuste.aspectRatio = Proporcion(ancho, alto);
                RedibujarTerreno();
            }
            if (cambioEstado)
            {
                ActualizarGotas(ahora);
                SetVerticesDirty();
            }
        }

        /// <summary>
        /// Disabling the drag threshold makes OnBeginDrag and OnDrag fire at once, so IntentarGiro
        /// applies its own size-based threshold.
        /// </summary>
        public void OnInitializePotentialDrag(PointerEventData evento)
            => evento.useDragThreshold = false;

        public void OnBeginDrag(PointerEventData evento) => IntentarGiro(evento);
        public void OnDrag(PointerEventData evento) => IntentarGiro(evento);

        public void OnPointerDown(PointerEventData evento)
        {
            // Only left-button presses start a swipe, and only while a state is shown and no other
            // pointer is being tracked.
            if (datos == null || puntero != null || evento.button != PointerEventData.InputButton.Left)
                return;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                rectTransform, evento.position, evento.pressEventCamera, out inicioGesto))
            {
                puntero = evento.pointerId;
                giroEnviado = false;
            }
        }

        /// <summary>
        /// Evaluating on release catches quick flicks whose drag events never crossed the
        /// threshold, then frees the pointer.
        /// </summary>
        public void OnPointerUp(PointerEventData evento)
        {
            IntentarGiro(evento);
            OnEndDrag(evento);
        }

        public void OnEndDrag(PointerEventData evento)
        {
            if (puntero == evento.pointerId) puntero = null;
        }

        /// <summary>
        /// Sends one direction per press once the pointer has moved past a threshold of 3.7% of the
        /// board width, clamped to 18–32 units. For example, a 600-wide board needs 22.2 units, and
        /// a 400-wide one needs 18. The dominant axis picks the direction, ties go horizontal, and
        /// positive local y is "arriba".
        /// </summary>
        private void IntentarGiro(PointerEventData evento)
        {
            if (puntero != evento.pointerId || giroEnviado || datos == null) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                rectTransform, evento.position, evento.pressEventCamera, out var actual)) return;
            var resta = actual - inicioGesto;
            var umbral = Mathf.Clamp(rectTransform.rect.width * 0.037f, 18f, 32f);
            if (resta.sqrMagnitude < umbral * umbral) return;
            giroEnviado = true;
            var cual = Mathf.Abs(resta.x) >= Mathf.Abs(resta.y)
                ? (resta.x > 0f ? "derecha" : "izquierda") : (resta.y > 0f ? "arriba" : "abajo");
            direccion?.Invoke(cual);
        }

        protected override void OnDisable()
        {
            // Clearing the tracked pointer keeps a press interrupted by disabling from blocking
            // every later press.
            puntero = null;
            base.OnDisable();
        }

        /// <summary>
        /// Captures the animation flags before clearing them, so the frame on which a step or burst
        /// ends still redraws once at its final state: Progreso returns 1, and the cross is drawn
        /// without the burst.
        /// </summary>
        private void Update()
        {
            var ahora = Time.unscaledTime;
            var animandoPaso = tiempoPaso >= 0f;
            if (animandoPaso && ahora - tiempoPaso >= duracionPaso)
            {
                cuerposAnteriores = null;
                tiempoPaso = -1f;
            }
            var animandoChoque = tiempoChoque >= 0f;
            if (animandoChoque && ahora - tiempoChoque >= DuracionChoque) tiempoChoque = -1f;
            if (animandoPaso || ultimoRectangulo != rectTransform.rect) ActualizarGotas(ahora);
            if (animandoPaso || animandoChoque) SetVerticesDirty();
        }

        /// <summary>
        /// Draws apples first, then each player's body from tail to head so nearer segments overlap
        /// farther ones, then the head shadow, a head sphere when there is no sprite, and the crash
        /// mark. A player whose head cell can't be read is skipped entirely.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper malla)
        {
            malla.Clear();
            var total = rectTransform.rect;
            if (total.width < 1f || total.height < 1f || datos == null) return;
            var pista = Pista(total);
            var paso = pista.width / ancho;
            if (datos.manzanas != null)
            {
            foreach (var celda in datos.manzanas)
                if (LeerPunto(celda, out var punto))
                    DibujarManzana(malla, Centro(pista, paso, punto), paso);
            }

            var ahora = Time.unscaledTime;
            var avance = Progreso(ahora);
            for (var lado = 0; lado < gotas.Length; lado++)
            {
                var cuerpo = datos.cuerpos[lado];
                if (!LeerCelda(cuerpo, 0, out var cabeza)) continue;
                var color = ColorJugador(lado);
                // Caps the segments drawn at the number of grid cells.
                var celdas = Mathf.Min(cuerpo.Length, ancho * alto);
                for (var i = celdas - 1; i > 0; i--)
                {
                    if (!LeerCelda(cuerpo, i, out var actual)) continue;
                    var c = Centro(pista, paso, PosicionSegmento(lado, i, actual, avance));
                    if (LeerCelda(cuerpo, i - 1, out var previa))
                    {
                        var d = Centro(pista, paso, PosicionSegmento(lado, i - 1, previa, avance));
                        var salto = Vector2.up * (paso * 0.15f);
                        // Skips the connector when both segments sit on the same spot, since
                        // Segmento would get a zero direction.
                        if ((d - c).sqrMagnitude > 0.001f)
                            Segmento(malla, c + salto, d + salto, paso * 0.3f,
                                Color32.Lerp(color, Sombra, 0.36f));
                    }
                    // Segments shrink toward the tail: with 10 cells, i=1 gives cola 0.9 and
                    // radius 0.33·paso, while i=9 gives 0.1 and 0.25·paso.
                    var cola = 1f - i / (float)celdas;
                    var radio = paso * (0.24f + 0.1f * cola);
                    Elipse(malla, c - Vector2.up * (paso * 0.11f),
                        new Vector2(radio, radio * 0.49f), Sombra, Sombra);
                    Esfera(malla, c + Vector2.up * (paso * 0.16f), radio, color);
                }
                var centroCabeza = Centro(pista, paso, PosicionSegmento(lado, 0, cabeza, avance));
                Elipse(malla, centroCabeza, new Vector2(paso * 0.51f, paso * 0.26f), Sombra, Sombra);
                Elipse(malla, centroCabeza, new Vector2(paso * 0.45f, paso * 0.2f),
                    ConAlpha(color, 144), ConAlpha(color, 56));
                // With a sprite, the head image from ActualizarGotas stands in for this sphere.
                if (gotas[lado].sprite == null)
                    Esfera(malla, centroCabeza + Vector2.up * (paso * 0.27f), paso * 0.4f, color);
                if (datos.choques != null && datos.choques.Length == 2 && datos.choques[lado])
                    DibujarChoque(malla, centroCabeza, paso, ahora);
            }
        }

        /// <summary>
        /// Terrain lives in the separate background layers, so changing it means dirtying their
        /// meshes rather than this one.
        /// </summary>
        private void RedibujarTerreno()
        {
            suelo.SetVerticesDirty();
            if (paisaje != null) paisaje.SetVerticesDirty();
        }

        /// <summary>
        /// Fills a supplied mesh with the static board: frame, decorative lines, front slab with
        /// left and bottom faces, track surface, one tile per cell, barriers and, with a forest
        /// layer, two shore bases. Colours depend on the variant, and layout uses the same Pista as
        /// the moving pieces so they line up.
        /// </summary>
        internal void DibujarTerreno(VertexHelper malla, Rect total)
        {
            var pista = Pista(total);
            var paso = pista.width / ancho;
            var profundo = paso * 1.15f;
            var arriba = variante == VarianteEstelas.Turbo
                ? new Color32(0x84, 0x52, 0xb9, 0xff)
                : variante == VarianteEstelas.Barreras
                    ? new Color32(0x4b, 0x93, 0x67, 0xff)
                    : new Color32(0x4a, 0x99, 0x9b, 0xff);
            var abajo = new Color32(0x0e, 0x31, 0x4b, 0xff);
            Marco(malla, total, profundo, abajo, new Color32(0x09, 0x19, 0x2b, 0xff));
            var linea = new Color32(0x52, 0xaa, 0xc1, 0x3a);
            // Eight short strokes spaced at ninths of the width along the top and bottom edges,
            // alternating offsets and lengths by i.
            for (var i = 0; i < 8; i++)
            {
                var x = (i + 1) * total.width / 9f;
                var deriva = (i % 2) * paso * 0.25f + paso * 0.24f;
                var contra = new Vector2(x + total.xMin, total.yMax - deriva);
                Segmento(malla, contra, contra + Vector2.right * (paso * (1.6f - (i % 3) * 0.29f)), paso * 0.045f, linea);
                contra.y = total.yMin + deriva;
                contra.x -= paso * 0.5f;
                Segmento(malla, contra, contra + Vector2.right * (paso * 1.15f), paso * 0.04f, linea);
            }

            // A negative margin grows the rect, so the slab extends 0.34 cells beyond the track on
            // every side.
            var frente = Ajustar(pista, -paso * 0.34f);
            var fl = Inclinar(new Vector2(frente.xMin, frente.yMin), pista);
            var ft = Inclinar(new Vector2(frente.xMin, frente.yMax), pista);
            var fr = Inclinar(new Vector2(frente.xMax, frente.yMax), pista);
            var fb = Inclinar(new Vector2(frente.xMax, frente.yMin), pista);
            // Offset down and slightly left that gives the slab its visible thickness below the
            // top face.
            var espesor = new Vector2(-paso * 0.12f, -paso * 0.67f);
            var costado = new Color32(0x25, 0x42, 0x52, 0xff);
            var pie = new Color32(0x13, 0x2a, 0x3e, 0xff);
            PoligonoCuatro(malla, fl + espesor, fl, ft, ft + espesor, pie, costado, costado, pie);
            PoligonoCuatro(malla, fl + espesor, fl, fb, fb + espesor, pie, costado, costado, pie);
            PoligonoCuatro(malla, fl, ft, fr, fb, arriba, arriba, arriba, arriba);
            Superficie(malla, pista, pista, new Color32(0x13, 0x26, 0x39, 0xff),
                new Color32(0x12, 0x31, 0x3f, 0xff));

            for (var y = 0; y < alto; y++)
            {
                for (var x = 0; x < ancho; x++)
                {
                    var centro = new Vector2(
                        pista.xMin + (x + 0.5f) * paso,
                        pista.yMax - (y + 0.5f) * paso * Perspectiva);
                    // Deterministic shade jitter of up to 0.08 on top of a checkerboard. Cell
                    // (2,1) gets (7+6)%11=2, which gives 0.016, plus 0.21, so it blends 0.226 of
                    // the way to the top colour.
                    var azar = ((y * 7 + x * 3) % 11) * 0.008f;
                    var relieve = (y + x) % 2 == 0 ? 0.28f : 0.21f;
                    var borde = Color32.Lerp(abajo, arriba, relieve + azar);
                    var luz = Color32.Lerp(borde, arriba, 0.22f);
                    // Tiles are a little smaller than the cell so the darker surface shows as
                    // grout lines.
                    Superficie(malla, RectCentrado(centro,
                        paso * 0.945f, paso * Perspectiva * 0.915f), pista, borde, luz);
                }
            }
            foreach (var celda in barreras)
                if (LeerPunto(celda, out var punto))
                    DibujarBarrera(malla, Centro(pista, paso, punto), paso);
            if (paisaje != null)
            {
                // Larger barrier bases at the two shore points, under the vegetation stamps placed
                // at the same spots.
                DibujarBarrera(malla, Orilla(pista, paso, true), paso * 1.43f);
                DibujarBarrera(malla, Orilla(pista, paso, false), paso * 1.34f);
            }
        }

        /// <summary>
        /// Shadow, grey block and raised green cap, all scaled by paso.
        /// </summary>
        private static void DibujarBarrera(VertexHelper malla, Vector2 centro, float paso)
        {
            Elipse(malla, centro - Vector2.up * (paso * 0.19f), new Vector2(paso * 0.5f, paso * 0.29f), Sombra, Sombra);
            Marco(malla, RectCentrado(centro, paso * 0.88f, paso * 0.66f), paso * 0.14f,
                new Color32(0x63, 0x7e, 0x8b, 0xff), new Color32(0x2f, 0x49, 0x57, 0xff));
            Marco(malla, RectCentrado(centro + Vector2.up * (paso * 0.24f), paso * 0.86f, paso * 0.48f),
                paso * 0.16f, new Color32(0xb5, 0xdb, 0x92, 0xff), new Color32(0x52, 0x8f, 0x6c, 0xff));
        }

        /// <summary>
        /// Emits textured quads at the two shores and at every third barrier (indices 0, 3, 6,
        /// ...), using the same layout as DibujarTerreno so they sit on its bases.
        /// </summary>
        internal void DibujarVegetacion(VertexHelper malla, Rect total)
        {
            var pista = Pista(total);
            var paso = pista.width / ancho;
            Estampa(malla, Orilla(pista, paso, true) + Vector2.up * (paso * 0.27f), paso * 1.94f);
            Estampa(malla, Orilla(pista, paso, false) + Vector2.up * (paso * 0.24f), paso * 1.79f);
            for (var i = 0; i < barreras.Length; i += 3)
                if (LeerPunto(barreras[i], out var punto))
                    Estampa(malla, Centro(pista, paso, punto) + Vector2.up * (paso * 0.36f), paso * 1.12f);
        }

        /// <summary>
        /// Two points just outside the track, one past the top-left corner and one past the
        /// bottom-right, sheared like the board.
        /// </summary>
        private static Vector2 Orilla(Rect pista, float paso, bool inicio)
            => inicio
                ? Inclinar(new Vector2(pista.xMin - paso * 0.91f, pista.yMax - paso * 1.2f), pista)
                : Inclinar(new Vector2(pista.xMax + paso * 0.91f, pista.yMin + paso * 0.52f), pista);

        /// <summary>
        /// White vertices with UVs spanning 0 to 1 show the full texture untinted; the quad sits
        /// above its base point so the image appears to stand on it.
        /// </summary>
        private static void Estampa(VertexHelper malla, Vector2 baseEstampa, float tamano)
        {
            var rect = RectCentrado(baseEstampa + Vector2.up * (tamano * 0.31f), tamano, tamano);
            var inicial = malla.currentVertCount;
            malla.AddVert(new Vector2(rect.xMin, rect.yMin), Color.white, Vector2.zero);
            malla.AddVert(new Vector2(rect.xMin, rect.yMax), Color.white, Vector2.up);
            malla.AddVert(new Vector2(rect.xMax, rect.yMax), Color.white, Vector2.one);
            malla.AddVert(new Vector2(rect.xMax, rect.yMin), Color.white, Vector2.right);
            malla.AddTriangle(inicial, inicial + 1, inicial + 2);
            malla.AddTriangle(inicial, inicial + 2, inicial + 3);
        }

        /// <summary>
        /// Two overlapping spheres form the fruit, plus a stem and leaf; the Turbo variant uses an
        /// orange fruit.
        /// </summary>
        private void DibujarManzana(VertexHelper malla, Vector2 centro, float paso)
        {
            var pulpa = variante == VarianteEstelas.Turbo
                ? new Color32(0xff, 0x9a, 0x54, 0xff)
                : ManzanaRoja;
            Elipse(malla, centro - Vector2.up * (paso * 0.1f), new Vector2(paso * 0.28f, paso * 0.15f), Sombra, Sombra);
            centro += Vector2.up * (paso * 0.16f);
            var izquierda = centro + new Vector2(-paso * 0.095f, 0f);
            var derecha = centro + new Vector2(paso * 0.095f, 0f);
            Esfera(malla, derecha, paso * 0.21f, pulpa);
            Esfera(malla, izquierda, paso * 0.21f, pulpa);
            var tallo = centro + Vector2.up * (paso * 0.16f);
            Segmento(malla, tallo, tallo + new Vector2(paso * 0.043f, paso * 0.15f), paso * 0.05f, new Color32(0xe0, 0xae, 0x6e, 0xff));
            Segmento(malla, tallo + new Vector2(paso * 0.051f, paso * 0.03f),
                tallo + new Vector2(paso * 0.21f, paso * 0.16f), paso * 0.096f, Hoja);
        }

        /// <summary>
        /// During the burst, seven dots move outward from 0.18 to 0.72 cells while shrinking and
        /// fading to transparent over DuracionChoque. The X cross is always drawn so a finished
        /// crash stays marked.
        /// </summary>
        private void DibujarChoque(VertexHelper malla, Vector2 punto, float paso, float ahora)
        {
            if (tiempoChoque >= 0f)
            {
                var fase = Mathf.Clamp01((ahora - tiempoChoque) / DuracionChoque);
                for (var i = 0; i < 7; i++)
                {
                    var angulo = i * Mathf.PI * 2f / 7f;
                    var salida = new Vector2(Mathf.Cos(angulo), Mathf.Sin(angulo)) * (paso * (0.18f + fase * 0.54f));
                    var radio = paso * (0.1f - 0.05f * fase);
                    var color = ConAlpha(Choque, (byte)(240 * (1f - fase)));
                    Elipse(malla, punto + salida, Vector2.one * radio, color, ConAlpha(color, 0));
                }
            }
            var brazo = new Vector2(paso * 0.24f, paso * 0.24f);
            Segmento(malla, punto - brazo, punto + brazo, paso * 0.08f, Choque);
            brazo.y *= -1f;
            Segmento(malla, punto - brazo, punto + brazo, paso * 0.08f, Choque);
        }

        /// <summary>
        /// Places each head image over the interpolated head cell, raised 0.27 cells. During a
        /// step, paso01 = sin(π·avance) is 0 at both ends and 1 halfway, adding a hop, a squash and
        /// stretch along the travel axis, and a ±13° lean for sideways moves. Images are hidden
        /// when there is no sprite, no state or no readable head.
        /// </summary>
        private void ActualizarGotas(float ahora)
        {
            var rect = rectTransform.rect;
            ultimoRectangulo = rect;
            var pista = Pista(rect);
            var paso = pista.width / ancho;
            var avance = Progreso(ahora);
            for (var lado = 0; lado < gotas.Length; lado++)
            {
                var imagen = gotas[lado];
                var cabeza = default(Vector2);
                var visible = imagen.sprite != null && datos != null
                    && LeerCelda(datos.cuerpos[lado], 0, out cabeza);
                if (imagen.gameObject.activeSelf != visible) imagen.gameObject.SetActive(visible);
                if (!visible) continue;
                var rt = imagen.rectTransform;
                var tamano = Vector2.one * (paso * 1.12f);
                if (rt.sizeDelta != tamano) rt.sizeDelta = tamano;
                var posicion = PosicionSegmento(lado, 0, cabeza, avance);
                var imagenPanel = Centro(pista, paso, posicion);
                var paso01 = tiempoPaso >= 0f ? Mathf.Sin(avance * Mathf.PI) : 0f;
                var cual = datos.direcciones != null && datos.direcciones.Length == 2 ? datos.direcciones[lado] : null;
                var vertical = cual == "arriba" || cual == "abajo";
                // The images are children of this graphic with centred anchors, so board
                // coordinates are shifted by the rect centre.
                rt.anchoredPosition = imagenPanel - rect.center + Vector2.up * (paso * (0.27f + paso01 * 0.1f));
                rt.localScale = new Vector3(
                    1f + paso01 * (vertical ? -0.12f : 0.15f),
                    1f + paso01 * (vertical ? 0.15f : -0.12f), 1f);
                var inclinacion = cual == "izquierda" ? 13f : cual == "derecha" ? -13f : 0f;
                rt.localRotation = Quaternion.Euler(0f, 0f, inclinacion * paso01);
                var choque = datos.choques != null && datos.choques.Length == 2 && datos.choques[lado];
                // Crashed heads turn grey and translucent, and the rival gets a warm tint so the
                // local player stands out.
                imagen.color = choque ? new Color(0.65f, 0.72f, 0.78f, 0.82f)
                    : lado == jugadorLocal ? Color.white : new Color(1f, 0.86f, 0.74f);
            }
        }

        /// <summary>
        /// Step progress from 0 to 1, returning 1 when no step is animating so positions equal the
        /// current cells.
        /// </summary>
        private float Progreso(float ahora)
            => tiempoPaso < 0f ? 1f : Mathf.Clamp01((ahora - tiempoPaso) / duracionPaso);

        /// <summary>
        /// Slides a segment from its previous cell only when it moved at most one cell in a
        /// straight line (squared distance ≤ 1). Longer or diagonal jumps, or a missing previous
        /// cell, snap straight to the new cell.
        /// </summary>
        private Vector2 PosicionSegmento(int lado, int indice, Vector2 celda, float avance)
        {
            return cuerposAnteriores != null && LeerCelda(cuerposAnteriores[lado], indice, out var anterior) &&
                (anterior - celda).sqrMagnitude <= 1f
                    ? Vector2.LerpUnclamped(anterior, celda, avance)
                    : celda;
        }

        /// <summary>
        /// Picks the largest cell size that fits both the width and the height including slant and
        /// margins, then centres the track a little low. For 27×17, rows span 13.6 cells, so width
        /// is divided by 32.748 and height by 16.7.
        /// </summary>
        private Rect Pista(Rect rect)
        {
            var claro = alto * Perspectiva;
            var paso = Mathf.Min(rect.width / (ancho + claro * Sesgo + MargenX),
                rect.height / (claro + MargenY));
            return RectCentrado(rect.center - Vector2.up * (paso * 0.14f), paso * ancho, paso * claro);
        }

        /// <summary>
        /// Same terms as Pista, so once the fitter applies this ratio both limits give the same
        /// cell size; for 27×17 it is about 1.961.
        /// </summary>
        private static float Proporcion(int ancho, int alto)
            => (ancho + alto * Perspectiva * Sesgo + MargenX) / (alto * Perspectiva + MargenY);

        /// <summary>
        /// Colours are chosen by whether the player is local, not by index, so each side sees
        /// itself in the same colour.
        /// </summary>
        private Color32 ColorJugador(int jugador)
        {
            var local = jugador == jugadorLocal;
            return variante == VarianteEstelas.Turbo
                ? (local ? new Color32(0xcf, 0xaf, 0xff, 0xff) : new Color32(0xff, 0xd4, 0x73, 0xff))
                : variante == VarianteEstelas.Barreras
                    ? (local ? new Color32(0x89, 0xe4, 0xff, 0xff) : new Color32(0xff, 0xaa, 0x82, 0xff))
                    : (local ? Menta : Coral);
        }

        /// <summary>
        /// Null arrays, out-of-range indices and short cells all read as missing, with a zero
        /// point.
        /// </summary>
        private static bool LeerCelda(int[][] celdas, int indice, out Vector2 punto)
            => LeerPunto(celdas != null && indice < celdas.Length ? celdas[indice] : null, out punto);

        /// <summary>
        /// Needs at least two ints; extra values are ignored.
        /// </summary>
        private static bool LeerPunto(int[] celda, out Vector2 punto)
        {
            punto = celda != null && celda.Length >= 2 ? new Vector2(celda[0], celda[1]) : default;
            return celda != null && celda.Length >= 2;
        }

        /// <summary>
        /// Both arrays must hold two bodies, which the validity check in Mostrar guarantees for
        /// datos.
        /// </summary>
        private static bool MismosCuerpos(int[][][] previo, int[][][] siguiente)
            => MismasCeldas(previo[0], siguiente[0]) && MismasCeldas(previo[1], siguiente[1]);

        /// <summary>
        /// Compares cell by cell, so separately built arrays with the same coordinates count as
        /// equal; unreadable cells only match other unreadable cells.
        /// </summary>
        private static bool MismasCeldas(int[][] previas, int[][] siguientes)
        {
            if (previas == siguientes) return true;
            if (previas == null || siguientes == null || previas.Length != siguientes.Length) return false;
            for (var i = 0; i < previas.Length; i++)
            {
                var previaLegible = LeerCelda(previas, i, out var puntoPrevio);
                var siguienteLegible = LeerCelda(siguientes, i, out var puntoSiguiente);
                if (previaLegible != siguienteLegible || puntoPrevio != puntoSiguiente) return false;
            }
            return true;
        }

        /// <summary>
        /// Positive margins shrink the rect on every side, while negative ones grow it.
        /// </summary>
        private static Rect Ajustar(Rect rect, float margen)
            => Rect.MinMaxRect(rect.xMin + margen, rect.yMin + margen,
                rect.xMax - margen, rect.yMax - margen);

        private static Rect RectCentrado(Vector2 centro, float ancho, float alto)
            => new Rect(centro.x - ancho / 2f, centro.y - alto / 2f, ancho, alto);

        private static Vector2 Centro(Rect pista, float paso, Vector2 celda)
            => Inclinar(new Vector2(
                pista.xMin + (celda.x + 0.5f) * paso,
                pista.yMax - (celda.y + 0.5f) * paso * Perspectiva), pista);

        /// <summary>
        /// Shears horizontally: points above the track centre move right and points below move
        /// left, by Sesgo times the height difference.
        /// </summary>
        private static Vector2 Inclinar(Vector2 punto, Rect pista)
            => new Vector2(punto.x + (punto.y - pista.center.y) * Sesgo, punto.y);

        private static Color32 ConAlpha(Color32 color, byte alpha)
            => new Color32(color.r, color.g, color.b, alpha);

        /// <summary>
        /// Quad of the given width around the line from a to b; a zero-length line yields a
        /// degenerate quad.
        /// </summary>
        private static void Segmento(VertexHelper malla, Vector2 a, Vector2 b, float ancho, Color32 color)
        {
            var direccion = b - a;
            var mitad = new Vector2(-direccion.y, direccion.x).normalized * (ancho / 2f);
            PoligonoCuatro(malla, a - mitad, a + mitad, b + mitad, b - mitad, color, color, color, color);
        }

        /// <summary>
        /// Sheared quad whose bottom edge uses puntoBajo and top edge puntoAlto, giving a vertical
        /// gradient.
        /// </summary>
        private static void Superficie(VertexHelper malla, Rect rect, Rect pista,
            Color32 puntoBajo, Color32 puntoAlto)
        {
            var a = Inclinar(new Vector2(rect.xMin, rect.yMin), pista);
            var b = Inclinar(new Vector2(rect.xMin, rect.yMax), pista);
            var c = Inclinar(new Vector2(rect.xMax, rect.yMax), pista);
            var d = Inclinar(new Vector2(rect.xMax, rect.yMin), pista);
            PoligonoCuatro(malla, a, b, c, d, puntoBajo, puntoAlto, puntoAlto, puntoBajo);
        }

        private static void PoligonoCuatro(VertexHelper malla, Vector2 a, Vector2 b, Vector2 c, Vector2 d,
            Color32 colorA, Color32 colorB, Color32 colorC, Color32 colorD)
        {
            var inicial = malla.currentVertCount;
            malla.AddVert(a, colorA, Vector2.zero);
            malla.AddVert(b, colorB, Vector2.zero);
            malla.AddVert(c, colorC, Vector2.zero);
            malla.AddVert(d, colorD, Vector2.zero);
            malla.AddTriangle(inicial, inicial + 1, inicial + 2);
            malla.AddTriangle(inicial, inicial + 2, inicial + 3);
        }

        /// <summary>
        /// Octagon made of the rect with corners cut by esquina, fanned from the centre; the lower
        /// vertices use abajo and the upper ones arriba.
        /// </summary>
        private static void Marco(VertexHelper malla, Rect rect, float esquina, Color32 arriba, Color32 abajo)
        {
            var inicial = malla.currentVertCount;
            malla.AddVert(rect.center, Color32.Lerp(abajo, arriba, 0.5f), Vector2.zero);
            malla.AddVert(new Vector2(rect.xMin + esquina, rect.yMin), abajo, Vector2.zero);
            malla.AddVert(new Vector2(rect.xMin, rect.yMin + esquina), abajo, Vector2.zero);
            malla.AddVert(new Vector2(rect.xMin, rect.yMax - esquina), arriba, Vector2.zero);
            malla.AddVert(new Vector2(rect.xMin + esquina, rect.yMax), arriba, Vector2.zero);
            malla.AddVert(new Vector2(rect.xMax - esquina, rect.yMax), arriba, Vector2.zero);
            malla.AddVert(new Vector2(rect.xMax, rect.yMax - esquina), arriba, Vector2.zero);
            malla.AddVert(new Vector2(rect.xMax, rect.yMin + esquina), abajo, Vector2.zero);
            malla.AddVert(new Vector2(rect.xMax - esquina, rect.yMin), abajo, Vector2.zero);
            for (var i = 0; i < 8; i++)
                malla.AddTriangle(inicial, inicial + i + 1, inicial + ((i + 1) % 8) + 1);
        }

        /// <summary>
        /// Flattened ellipse with a light centre shifted up and left by a third of the radius and a
        /// darker rim, read as a lit ball.
        /// </summary>
        private static void Esfera(VertexHelper malla, Vector2 centro, float radio, Color32 color)
        {
            var luz = Color32.Lerp(color, Color.white, 0.67f);
            var sombra = Color32.Lerp(color, Sombra, 0.42f);
            Elipse(malla, centro, new Vector2(radio, radio * 0.91f), luz, sombra, radio * 0.32f);
        }

        private static Vector2[] CrearAnillo()
        {
            var anillo = new Vector2[LadosGota];
            for (var i = 0; i < anillo.Length; i++)
            {
                var angulo = i * Mathf.PI * 2f / anillo.Length;
                anillo[i] = new Vector2(Mathf.Cos(angulo), Mathf.Sin(angulo));
            }
            return anillo;
        }

        /// <summary>
        /// Triangle fan from a centre vertex, optionally offset up-left by reflejo, to the shared
        /// ring scaled per axis by radio. A transparent rim colour gives a soft edge.
        /// </summary>
        private static void Elipse(VertexHelper malla, Vector2 centro, Vector2 radio,
            Color32 luz, Color32 borde, float reflejo = 0f)
        {
            var inicial = malla.currentVertCount;
            malla.AddVert(centro + new Vector2(-reflejo, reflejo), luz, Vector2.zero);
            foreach (var vector in Anillo)
                malla.AddVert(centro + Vector2.Scale(vector, radio), borde, Vector2.zero);
            for (var i = 0; i < Anillo.Length; i++)
                malla.AddTriangle(inicial, inicial + ((i + 1) % Anillo.Length) + 1, inicial + i + 1);
        }
    }
}
