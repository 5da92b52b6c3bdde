/*
 * Animates the start-screen droplet and turns pointer input on its body into taps, strokes and
 * greetings. Each frame, Update blends a sine-based bob, sway and squash with the pose returned by
 * RitmoGotita, then passes that pose to the ripple and prop components. Pointer events are
 * accepted only over opaque pixels of the body sprite, above its lowest 18%, and only while
 * Permitida holds. At most one pointer owns a press at a time. CariciaGotita turns successive
 * pointer samples into discrete strokes, and EscenaGraficaGotita rebuilds its prop mesh whenever
 * the pose's scene needs props.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TaldaLia
{
    // Juego mínimo de la gotita para la pantalla de inicio: escucha y toquecitos.
    internal sealed class AnimacionGotitaInicio : MonoBehaviour,
        IPointerDownHandler, IPointerUpHandler, IPointerMoveHandler, IPointerExitHandler,
        IInitializePotentialDragHandler, IDragHandler, ICanvasRaycastFilter
    {
        /// <summary>
        /// Marks that no pointer owns a press. int.MinValue does not clash with the negative mouse
        /// ids or the non-negative touch ids used below.
        /// </summary>
        private const int SinPuntero = int.MinValue;
        /// <summary>
        /// Distance in normalized body units, compared squared, so a press stays a tap only while
        /// it drifts no more than 0.045 from where it started.
        /// </summary>
        private const float ToleranciaToque = 0.0450f;
        private RectTransform retrato;
        private ClienteAula cliente;
        private RitmoGotita ritmo;
        private Image cuerpo;
        private EscenaGraficaGotita utileria;
        private OndulacionGotita ondulacion;
        private GestoGotita gesto;

        private int puntero = SinPuntero;
        private Vector2 puntoToque;
        private float inicioToque;
        private bool toqueCorto;
        /// <summary>
        /// Set only when OnEnable itself turned runInBackground on, so OnDisable reverts only its
        /// own change.
        /// </summary>
        private bool mantenerInicioActivo;
        private readonly CariciaGotita caricia = new CariciaGotita();

        /// <summary>
        /// Fields are assigned after AddComponent, so OnEnable has already run by then; this works
        /// because OnEnable reads none of them. The body is made a raycast target so it receives
        /// pointer events, while the prop layer is not, so props never intercept them.
        /// </summary>
        internal static void Montar(RectTransform retrato, VistaGotita vista, ClienteAula cliente)
        {
            AnimacionGotitaInicio animacion = retrato.gameObject.AddComponent<AnimacionGotitaInicio>();
            animacion.retrato = retrato;
            animacion.cliente = cliente;
            animacion.cuerpo = vista.Cuerpo;
            animacion.cuerpo.raycastTarget = true;
            animacion.ondulacion = animacion.cuerpo.gameObject.AddComponent<OndulacionGotita>();
            animacion.ritmo = new RitmoGotita(Time.unscaledTime);
            RectTransform area = EstiloMovil.Nodo((RectTransform)vista.transform, "Animación en reposo");
            EstiloMovil.Llenar(area, 0f);
            animacion.utileria = area.gameObject.AddComponent<EscenaGraficaGotita>();
            animacion.utileria.raycastTarget = false;
        }

        private void OnEnable()
        {
            // Does nothing unless MascotaEscritorio.Disponible is true and the app is not already
            // running in background.
            if (!MascotaEscritorio.Disponible || Application.runInBackground) return;
            Application.runInBackground = true;
            mantenerInicioActivo = true;
        }

        private void Update()
        {
            float ahora = Time.unscaledTime;
            bool permitida = Permitida(cliente);
            // A press held while animations become disallowed is dropped, so it cannot later
            // finish as a greeting.
            if (!permitida) CancelarPuntero();
            // Any key or touch while focused counts as interaction for the rhythm, even away from
            // the body.
            if (Application.isFocused && (Input.anyKeyDown || Input.touchCount > 0)) ritmo.Interactuar(ahora);
            PoseGotita pose = ritmo.Actualizar(ahora, permitida, false);

            // Bob and squash share a 2.1 rate, with squash lagging 0.7 rad. When not allowed all
            // three terms are 0, so the position is (0, 3) plus the pose offset and the scale is
            // the pose scale.
            float flotacion = permitida ? Mathf.Sin(ahora * 2.1f) : 0f;
            float balanceo = permitida ? Mathf.Sin(ahora * 1.4f) : 0f;
            float peso = permitida ? Mathf.Sin(ahora * 2.1f - 0.7f) : 0f;
            retrato.anchoredPosition = new Vector2(balanceo * 2.1f, 3f + flotacion * 4.2f) + pose.Desplazamiento;
            retrato.localRotation = Quaternion.Euler(0f, 0f, balanceo * 2.8f + pose.Giro);
            // At peso = 1 the body narrows to 0.976 and stretches to 1.034 of the pose scale.
            retrato.localScale = new Vector3((1f - peso * 0.024f) * pose.Escala.x,
                (1f + peso * 0.034f) * pose.Escala.y, 1f);
            // The sprite override is touched only when the gesture changes. Normal, or a missing
            // base sprite, clears it back to null.
            if (pose.Gesto != gesto)
            {
                gesto = pose.Gesto;
                cuerpo.overrideSprite = gesto != GestoGotita.Normal && cuerpo.sprite != null
                    ? RostroGotita.De(cuerpo.sprite).Figura(gesto) : null;
            }
            ondulacion.Mostrar(pose);
            utileria.Mostrar(pose);
        }

        public void OnPointerDown(PointerEventData evento)
        {
            // Only a left-button press that lands on the body starts a tap.
            if (evento.button == PointerEventData.InputButton.Left
                && EnCuerpo(evento.position, evento.pressEventCamera, out Vector2 punto))
                IniciarToque(punto, evento.pointerId, Time.unscaledTime);
        }

        public void OnPointerUp(PointerEventData evento)
        {
            // Releases from pointers other than the owner are ignored. A release off the body
            // cancels without a greeting.
            if (evento.pointerId != puntero) return;
            if (EnCuerpo(evento.position, evento.pressEventCamera, out Vector2 punto))
                SoltarToque(punto, evento.pointerId, Time.unscaledTime);
            else CancelarPuntero();
        }

        public void OnPointerMove(PointerEventData evento)
        {
            // Negative ids are mouse pointers, so this forwards hover movement, with no button
            // needed, to MoverPuntero.
            if (evento.pointerId < 0 && evento.IsPointerMoving()
                && EnCuerpo(evento.position, evento.enterEventCamera, out Vector2 punto))
                MoverPuntero(punto, evento.pointerId, Time.unscaledTime);
        }

        public void OnPointerExit(PointerEventData evento)
        {
            // An exit by another pointer while one is held is ignored. An exit by the owner voids
            // the tap but keeps the press, and any exit resets the stroke.
            if (puntero != SinPuntero && puntero != evento.pointerId) return;
            if (evento.pointerId == puntero) toqueCorto = false;
            caricia.Reiniciar();
        }

        /// <summary>
        /// Without a drag threshold OnDrag arrives from the first pixel, so strokes can build up
        /// from small steps.
        /// </summary>
        public void OnInitializePotentialDrag(PointerEventData evento) => evento.useDragThreshold = false;

        private void OnDisable()
        {
            CancelarPuntero();
            if (!mantenerInicioActivo) return;
            mantenerInicioActivo = false;
            Application.runInBackground = false;
        }

        // WebGL no entrega el botón del ratón al perder el foco. Mantener el contacto
        // confirmado podría convertir el contenido posterior de la página en una caricia.
        private void OnApplicationFocus(bool enfocada)
        {
            if (!enfocada) CancelarPuntero();
        }

        public void OnDrag(PointerEventData evento)
        {
            // Leaving the body mid-drag voids the tap and the stroke but keeps ownership, so
            // returning resumes stroking.
            if (evento.pointerId != puntero) return;
            if (EnCuerpo(evento.position, evento.pressEventCamera, out Vector2 punto))
                MoverPuntero(punto, evento.pointerId, Time.unscaledTime);
            else { toqueCorto = false; caricia.Reiniciar(); }
        }

        /// <summary>
        /// Rejecting hits outside the opaque body, or while disallowed, lets clicks pass through to
        /// whatever lies behind.
        /// </summary>
        public bool IsRaycastLocationValid(Vector2 pantalla, Camera camara)
            => Permitida(cliente) && EnCuerpo(pantalla, camara, out _);

        internal void IniciarToque(Vector2 punto, int id, float ahora)
        {
            // A second press is ignored until the first is released or cancelled.
            if (puntero != SinPuntero || !Permitida(cliente)) return;
            puntero = id;
            puntoToque = punto;
            inicioToque = ahora;
            toqueCorto = true;
            ritmo.Interactuar(ahora);
            caricia.Reiniciar();
            // Touches seed the stroke at the press point. A held mouse does not stroke (see
            // MoverPuntero).
            if (id >= 0) caricia.Mover(punto, ahora);
        }

        internal void MoverPuntero(Vector2 punto, int id, float ahora)
        {
            // While a press is held, movement from any other pointer is ignored.
            if (!Permitida(cliente) || (puntero != SinPuntero && id != puntero)) return;
            bool principal = puntero == id;
            if (principal)
            {
                // Once drift exceeds the tolerance, the tap stays void for the rest of the press.
                toqueCorto &= (punto - puntoToque).sqrMagnitude <= ToleranciaToque * ToleranciaToque;
                ritmo.Interactuar(ahora);
            }
            // This parses as (id >= 0) != principal. A held touch and an unheld hovering mouse
            // continue to stroke. A held mouse and an unheld touch return here.
            if (id >= 0 != principal) return;
            if (caricia.Mover(punto, ahora))
            {
                toqueCorto = false;
                // Passes the horizontal offset from the centre, from -0.5 at the left edge to 0.5
                // at the right.
                ritmo.Acariciar(ahora, punto.x - 0.5f);
            }
        }

        internal void SoltarToque(Vector2 punto, int id, float ahora)
        {
            if (id != puntero) return;
            // A greeting needs all of: no drift or stroke, at most 0.5 s held, still allowed, and
            // a release within tolerance of the start.
            if (toqueCorto && ahora - inicioToque <= 0.5f && Permitida(cliente)
                && (punto - puntoToque).sqrMagnitude <= ToleranciaToque * ToleranciaToque)
                ritmo.Saludar(ahora);
            CancelarPuntero();
        }

        private void CancelarPuntero()
        {
            puntero = SinPuntero;
            toqueCorto = false;
            caricia.Reiniciar();
        }

        // Solo el cuerpo recibe toques: el hueco translúcido alrededor no responde.
        private bool EnCuerpo(Vector2 pantalla, Camera camara, out Vector2 punto)
        {
            punto = Vector2.zero;
            // Fails with no sprite, or when the screen point cannot be projected onto the body's
            // plane.
            if (cuerpo == null || cuerpo.sprite == null
                || !RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    cuerpo.rectTransform, pantalla, camara, out Vector2 local)) return false;
            Rect dibujado = cuerpo.rectTransform.rect;
            if (!dibujado.Contains(local) || dibujado.width <= 0f || dibujado.height <= 0f) return false;
            // Normalized from the rect's bottom-left, so y = 0.18 is 18% up from the bottom edge.
            punto = Rect.PointToNormalized(dibujado, local);
            if (punto.y < 0.18f) return false;

            // The clamp maps punto.x = 1 (the right edge) to index Lado - 1 instead of Lado, which
            // would be out of range.
            int x = Mathf.Min(RostroGotita.Lado - 1, Mathf.FloorToInt(punto.x * RostroGotita.Lado));
            int y = Mathf.Min(RostroGotita.Lado - 1, Mathf.FloorToInt(punto.y * RostroGotita.Lado));
            Color32[] cuerpoNormal = RostroGotita.De(cuerpo.sprite).Pixeles(GestoGotita.Normal);
            // Reads the Normal gesture's pixels, so the hit area does not change with the face.
            // Alpha of 128 or more counts as body.
            return cuerpoNormal[y * RostroGotita.Lado + x].a >= 128;
        }

        internal static bool Permitida(ClienteAula cliente)
            => cliente != null && cliente.AvisoBloqueoAula == null
                && cliente.Estado?.politica?.animaciones == true;
    }

    // Un roce se acumula hasta cubrir la gotita sin frenar entre muestras del puntero.
    internal sealed class CariciaGotita
    {
        /// <summary>
        /// A stroke needs 0.13 of travel, at least two steps and 0.085 s. A gap over 0.55 s
        /// restarts tracking, and strokes are at least 0.78 s apart.
        /// </summary>
        private const float RecorridoMinimo = 0.13f;
        private const float PausaEntreMuestras = 0.55f;
        private const float DuracionMinima = 0.085f;
        private const float EsperaEntreCaricias = 0.78f;

        private Vector2 anterior;
        private float comienzo;
        private float ultimaMuestra;
        private float siguienteCaricia;
        private float recorrido;
        private int pasos;
        private bool siguiendo;

        /// <summary>
        /// Returns true only on the sample that completes a stroke.
        /// </summary>
        internal bool Mover(Vector2 puntoNormalizado, float ahora)
        {
            // The first sample, a clock that went backwards, or too long a pause only starts
            // tracking.
            if (!siguiendo || ahora < ultimaMuestra || ahora - ultimaMuestra > PausaEntreMuestras)
            {
                Comenzar(puntoNormalizado, ahora);
                return false;
            }
            float tramo = Vector2.Distance(anterior, puntoNormalizado);
            // Tiny steps are dropped without updating the last sample time, so jitter alone
            // eventually exceeds the pause and restarts tracking.
            if (tramo < 0.007f) return false;
            // A jump over 0.28 is treated as a new contact rather than travel.
            if (tramo > 0.28f) { Comenzar(puntoNormalizado, ahora); return false; }
            anterior = puntoNormalizado;
            ultimaMuestra = ahora;
            recorrido += tramo;
            pasos++;
            // Example: three 0.05 steps 0.03 s apart. After two, travel is 0.10 (< 0.13). After
            // three, travel is 0.15 over 3 steps and 0.09 s, so it returns true if no cooldown is
            // pending.
            if (recorrido < RecorridoMinimo || pasos < 2 || ahora - comienzo < DuracionMinima
                || ahora < siguienteCaricia) return false;
            // Travel keeps building during the cooldown, so a stroke can fire as soon as the
            // cooldown ends.
            siguienteCaricia = ahora + EsperaEntreCaricias;
            Comenzar(puntoNormalizado, ahora);
            return true;
        }

        /// <summary>
        /// Only clears the flag. The next Mover then restarts tracking from its point.
        /// </summary>
        internal void Reiniciar() => siguiendo = false;

        private void Comenzar(Vector2 punto, float ahora)
        {
            siguiendo = true;
            anterior = punto;
            comienzo = ultimaMuestra = ahora;
            recorrido = 0f;
            pasos = 0;
        }
    }

    /// <summary>
    /// Draws the idle props as a mesh built from the pose's strokes.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    internal sealed class EscenaGraficaGotita : MaskableGraphic
    {
        private PoseGotita pose;
        private readonly DibujosReposoGotita dibujo = new DibujosReposoGotita();

        /// <summary>
        /// Marks the mesh dirty when either the old or the new scene uses props, so leaving a prop
        /// scene clears the mesh once, and other changes cost nothing.
        /// </summary>
        internal void Mostrar(PoseGotita valor)
        {
            bool antiguo = DibujosReposoGotita.UsaUtileria(pose.Escena);
            pose = valor;
            if (antiguo || DibujosReposoGotita.UsaUtileria(pose.Escena)) SetVerticesDirty();
        }

        /// <summary>
        /// Stroke coordinates live in a 256-unit box with y pointing down, and Punto maps them onto
        /// the rect.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper malla)
        {
            malla.Clear();
            if (!DibujosReposoGotita.UsaUtileria(pose.Escena)) return;
            Rect rect = GetPixelAdjustedRect();
            foreach (TrazoReposoGotita trazo in dibujo.Preparar(pose))
            {
                Vector2 inicio = Punto(rect, trazo.A);
                if (trazo.Tipo == TrazoReposoGotita.Forma.Rectangulo)
                {
                    Vector2 fin = Punto(rect, trazo.B);
                    Cuadrado(malla, inicio, new Vector2(inicio.x, fin.y), fin,
                        new Vector2(fin.x, inicio.y), trazo.Color);
                }
                else if (trazo.Tipo == TrazoReposoGotita.Forma.Linea)
                {
                    Vector2 fin = Punto(rect, trazo.B);
                    Vector2 dir = (fin - inicio).normalized;
                    // Each side is offset by Ancho/512 of the width, so the full thickness is
                    // Ancho in the same 256-unit scale as the points.
                    Vector2 grosor = new Vector2(-dir.y, dir.x) * (rect.width * trazo.Ancho / 512f);
                    Cuadrado(malla, inicio + grosor, inicio - grosor, fin - grosor, fin + grosor,
                        trazo.Color);
                }
                else if (trazo.Tipo == TrazoReposoGotita.Forma.Ovalo)
                {
                    // A is the centre and B the radii. This adds a fan of a centre vertex plus 18
                    // rim vertices, and the last triangle wraps from rim 17 back to rim 0.
                    int centro = malla.currentVertCount;
                    malla.AddVert(inicio, trazo.Color, Vector2.zero);
                    for (int i = 0; i < 18; i++)
                    {
                        float a = i * Mathf.PI * 2f / 18f;
                        Vector2 punto = trazo.A + new Vector2(
                            Mathf.Cos(a) * trazo.B.x, Mathf.Sin(a) * trazo.B.y);
                        malla.AddVert(Punto(rect, punto), trazo.Color, Vector2.zero);
                        malla.AddTriangle(centro, centro + i + 1, centro + ((i + 1) % 18) + 1);
                    }
                }
            }
        }

        /// <summary>
        /// Example: rect xMin 0, width 200, yMax 100, and p = (128, 0) gives (100, 100), the top
        /// middle.
        /// </summary>
        private static Vector2 Punto(Rect rect, Vector2 p) => new Vector2(
            rect.xMin + rect.width * p.x / 256f, rect.yMax - rect.height * p.y / 256f);

        /// <summary>
        /// The corners go around the quad in order, forming the triangles a-b-c and a-c-d.
        /// </summary>
        private static void Cuadrado(VertexHelper malla, Vector2 a, Vector2 b, Vector2 c,
            Vector2 d, Color32 color)
        {
            int i = malla.currentVertCount;
            malla.AddVert(a, color, Vector2.zero);
            malla.AddVert(b, color, Vector2.zero);
            malla.AddVert(c, color, Vector2.zero);
            malla.AddVert(d, color, Vector2.zero);
            malla.AddTriangle(i, i + 1, i + 2);
            malla.AddTriangle(i, i + 2, i + 3);
        }
    }
}
