/*
 * Runs a paddle-and-drop water game inside an existing UI RectTransform. Montar builds the
 * scoreboard, mode buttons, board and start button, then a private 2D physics scene with three
 * bouncy walls, two kinematic bumpers and a dynamic drop, then resets and paints the round. Each
 * FixedUpdate advances the clock, eases the platform toward a target set by a ReboteControl drag
 * or by the keyboard, and launches the drop after a countdown. It then steps the local physics
 * scene by hand and applies the platform bounce, the constant-speed rule and capsule pickup
 * itself. Update moves a UI image onto the drop's physics position, and Refrescar rewrites texts
 * and buttons. Starting, switching modes, steering and stepping all first require Permitido.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TaldaLia
{
    // Rebote de Agua: plataforma arrastrable, paredes elásticas, topes
    // móviles y cápsulas recuperables. Se hospeda en un RectTransform
    // existente. La física usa una escena auxiliar de dos dimensiones, de
    // modo que todas las partidas comparten el mismo mundo y se eliminan juntas.
    internal sealed class ReboteMovil : MonoBehaviour
    {
        /// <summary>
        /// Board size in world units: the board's aspect ratio, the wall positions, the platform
        /// clamp and the pixel-to-world scale all come from Ancho and Alto.
        /// </summary>
        internal const float Ancho = 12f, Alto = 8.4f, NivelPlataforma = -3.15f, Semiplataforma = 1.25f;
        private const float RadioGota = 0.22f, VelocidadPlataforma = 20f, VelocidadTeclado = 14f;
        /// <summary>
        /// Serve point: the drop is parked here, above the platform centre at y = -2.57, before
        /// each launch.
        /// </summary>
        private static readonly Vector2 Inicio = new Vector2(0f, NivelPlataforma + .58f);

        /// <summary>
        /// Default targets, shared by reference with the first mode. Their count also sizes
        /// capturadas, so no mode may list more capsules than this array.
        /// </summary>
        internal static readonly Vector2[] Capsulas =
        {
            new Vector2(0f, 3.2f), new Vector2(-4.05f, 2.65f), new Vector2(4.1f, 2.9f),
            new Vector2(-4.2f, .65f), new Vector2(4.05f, 1.05f), new Vector2(.4f, 2.25f)
        };

        /// <summary>
        /// Per-mode settings. The field initialisers are the defaults, and the first mode uses all
        /// of them.
        /// </summary>
        private sealed class Perfil
        {
            internal string nombre, instrucciones;
            /// <summary>
            /// progresion is the speed gained per captured drop, and plataforma is the platform
            /// half-width.
            /// </summary>
            internal float progresion, plataforma = Semiplataforma;
            /// <summary>
            /// dobleTope enables the second bumper; libre allows capsules in any order and changes
            /// the serve and bumper paths.
            /// </summary>
            internal bool dobleTope, libre;
            internal Vector2[] capsulas = Capsulas;
            internal float tiempo = 55f, velocidad = 8f;
            internal int vidas = 4;
            internal Color32 fondo = new Color32(13, 42, 63, 255);
            internal Color32 agua = new Color32(116, 241, 223, 255);
            internal Color32 obstaculo = new Color32(162, 159, 245, 255);
        }

        private static readonly Perfil[] Modos =
        {
            new Perfil { nombre = "Clásico",
                instrucciones = "Mueve la plataforma para recuperar seis gotas en orden." },
            new Perfil { nombre = "Zigzag",
                capsulas = new[] { new Vector2(-3.8f, 2.65f), new Vector2(3.9f, 3.03f), new Vector2(-4.55f, .39f), new Vector2(4.42f, .7f), new Vector2(-2.35f, 3.35f), new Vector2(2.35f, 2.62f) },
                tiempo = 50f, velocidad = 8.55f, plataforma = 1.1f, dobleTope = true,
                fondo = new Color32(39, 37, 77, 255), agua = new Color32(185, 179, 255, 255), obstaculo = new Color32(255, 178, 126, 255),
                instrucciones = "Recupera seis gotas en zigzag y esquiva dos topes móviles." },
            new Perfil { nombre = "Caza libre",
                capsulas = new[] { new Vector2(-4.1f, 2.75f), new Vector2(4.1f, 2.75f), new Vector2(-2.6f, .64f), new Vector2(2.6f, 1.3f) },
                tiempo = 45f, velocidad = 7.6f, progresion = .5f, plataforma = 1.34f, vidas = 3, libre = true,
                fondo = new Color32(29, 63, 54, 255), agua = new Color32(154, 244, 176, 255), obstaculo = new Color32(255, 210, 110, 255),
                instrucciones = "Atrapa cuatro gotas en cualquier orden. Cada una acelera el rebote." }
        };

        private ClienteAula cliente;
        private Scene mundo;
        private PhysicsScene2D fisica;
        private PhysicsMaterial2D elastico;
        private Rigidbody2D gota, tope, segundoTope;
        private RectTransform tablero;
        /// <summary>
        /// One button per mode, in the same order as Modos, so index i both selects and highlights
        /// Modos[i].
        /// </summary>
        private readonly Button[] selectores = new Button[Modos.Length];
        private ReboteControl control;
        private PaisajeAcuatico paisaje;
        private Image retrato, fondo;
        private ReboteDibujo dibujo;
        private Text progreso, tiempo, vidasTexto, mensaje, nombreBoton;
        private Button comenzar;
        /// <summary>
        /// destino is the x the platform eases toward, reloj the elapsed seconds capped at the
        /// mode's time, esperaSaque the countdown before a serve, and pulso a decaying effect
        /// timer.
        /// </summary>
        private float destino, reloj, esperaSaque, pulso;
        private int vidas, recuperadas;
        /// <summary>
        /// Indexed like the current mode's capsules. Only the first Objetivos.Length entries are
        /// used.
        /// </summary>
        private readonly bool[] capturadas = new bool[Capsulas.Length];
        /// <summary>
        /// iniciada stays true after the first start until a mode change, and picks the button
        /// label and end message. permisoAnterior caches the last permission seen by Refrescar.
        /// </summary>
        private bool jugando, iniciada, permisoAnterior;
        private Vector2 estallido;
        private Perfil modo = Modos[0];

        /// <summary>
        /// Animations run when there is no connected client, or when the connected client's policy
        /// enables them.
        /// </summary>
        private bool Animaciones => cliente?.Conectado != true || cliente.Estado?.politica?.animaciones == true;
        /// <summary>
        /// With animations off, the visual clock and pulse read as zero, so effects freeze while
        /// play itself still uses the real values.
        /// </summary>
        internal float RelojVisual => Animaciones ? reloj : 0f;
        internal float CentroPlataforma { get; private set; }
        internal Vector2 Tope => tope.position;
        internal Vector2 SegundoTope => segundoTope.position;
        internal bool TieneSegundoTope => modo.dobleTope;
        internal bool Libre => modo.libre;
        internal float MitadPlataforma => modo.plataforma;
        internal Color32 Agua => modo.agua;
        internal Color32 Obstaculo => modo.obstaculo;
        internal Vector2[] Objetivos => modo.capsulas;
        internal bool Capturada(int i) => capturadas[i];
        internal int Recuperadas => recuperadas;
        internal float Pulso => Animaciones ? pulso : 0f;
        internal Vector2 Estallido => estallido;
        /// <summary>
        /// Speed rises with each capture. For example, in Caza libre after two drops: 7.6 + 2 × 0.5
        /// = 8.6 units per second. The other modes have zero progresion and keep a fixed speed.
        /// </summary>
        private float Velocidad => modo.velocidad + recuperadas * modo.progresion;

        /// <summary>
        /// The order matters: PrepararPartida needs the bodies from CrearFisica and the drawing
        /// layer from Construir, and Colorear and Refrescar need the UI built first.
        /// </summary>
        internal static void Montar(RectTransform padre, Sprite gota, EstiloMovil estilo,
                                    ClienteAula cliente)
        {
            ReboteMovil juego = padre.gameObject.AddComponent<ReboteMovil>();
            juego.cliente = cliente;
            juego.Construir(padre, gota, estilo);
            juego.CrearFisica();
            juego.PrepararPartida();
            juego.Colorear();
            juego.Refrescar();
        }

        /// <summary>
        /// Lays out the UI with normalized anchor bands: the scoreboard at the top, the mode row,
        /// the board, then the message and the start button at the bottom.
        /// </summary>
        private void Construir(RectTransform padre, Sprite sprite, EstiloMovil estilo)
        {
            RectTransform info = EstiloMovil.Nodo(padre, "Marcador de Rebote");
            EstiloMovil.Zona(info, new Vector2(.04f, .88f), new Vector2(.96f, .99f),
                             Vector2.zero, Vector2.zero);
            estilo.Placa(info, EstiloMovil.Superficie, false);
            Text titulo = estilo.Texto(info, "Rebote de Agua", 29, EstiloMovil.Blanco,
                                       true, TextAnchor.MiddleLeft);
            DisposicionJuego.AjustarRotulo(titulo, 26, 14);
            EstiloMovil.Zona(titulo.rectTransform, Vector2.zero, new Vector2(.42f, 1f),
                             new Vector2(13, 0), Vector2.zero);
            progreso = Medidor(estilo, info, .42f, .67f, EstiloMovil.Acento);
            tiempo = Medidor(estilo, info, .67f, .82f, EstiloMovil.Blanco);
            vidasTexto = Medidor(estilo, info, .82f, 1f, EstiloMovil.Amarillo);
            RectTransform fila = EstiloMovil.Fila(padre, "Variantes de Rebote", 6, -1f);
            EstiloMovil.Zona(fila, new Vector2(.04f, .785f), new Vector2(.96f, .875f),
                             Vector2.zero, Vector2.zero);
            for (int i = 0; i < Modos.Length; i++)
            {
                // Copies the loop index so each button's lambda keeps its own mode. Capturing i
                // directly would hand every button the final value Modos.Length.
                int indice = i;
                selectores[i] = estilo.Boton(fila, Modos[i].nombre, EstiloMovil.Superficie,
                                             EstiloMovil.Blanco,
                                             () => CambiarModo(indice), 40f);
                DisposicionJuego.AjustarRotulo(selectores[i].GetComponentInChildren<Text>(), 19, 14);
            }
            RectTransform recinto = EstiloMovil.Nodo(padre, "Marco del estanque");
            EstiloMovil.Zona(recinto, new Vector2(.04f, .205f), new Vector2(.96f, .779f),
                             Vector2.zero, Vector2.zero);
            tablero = EstiloMovil.Nodo(recinto, "Estanque de Rebote");
            // Keeps the board at the world aspect ratio, so one scale factor serves both axes in
            // Guiar and Update.
            var forma = tablero.gameObject.AddComponent<AspectRatioFitter>();
            forma.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            forma.aspectRatio = Ancho / Alto;
            fondo = estilo.Placa(tablero, modo.fondo, true);
            tablero.gameObject.AddComponent<RectMask2D>();
            paisaje = PaisajeAcuatico.Montar(tablero, false);
            control = tablero.gameObject.AddComponent<ReboteControl>();
            control.Preparar(this);
            RectTransform capa = EstiloMovil.Nodo(tablero, "Cápsulas y plataforma");
            EstiloMovil.Llenar(capa, 0f);
            dibujo = capa.gameObject.AddComponent<ReboteDibujo>();
            dibujo.Juego = this;
            dibujo.raycastTarget = false;
            RectTransform elemento = EstiloMovil.Nodo(tablero, "Gota de Rebote");
            retrato = elemento.gameObject.AddComponent<Image>();
            retrato.sprite = sprite;
            retrato.preserveAspect = true;
            retrato.raycastTarget = false;
            // The message and start button sit in the bands below the board.
            mensaje = estilo.Texto(padre, "", 22, EstiloMovil.Muted, false,
                                   TextAnchor.MiddleCenter);
            DisposicionJuego.AjustarRotulo(mensaje, 22, 14);
            EstiloMovil.Zona(mensaje.rectTransform, new Vector2(.055f, .106f),
                             new Vector2(.945f, .205f),
                             Vector2.zero, Vector2.zero);
            comenzar = estilo.Boton(padre, "Jugar", EstiloMovil.Primario, EstiloMovil.Fondo,
                                    Comenzar, 0f);
            EstiloMovil.Zona((RectTransform)comenzar.transform, new Vector2(.25f, .02f),
                             new Vector2(.75f, .105f),
                             Vector2.zero, Vector2.zero);
            nombreBoton = comenzar.GetComponentInChildren<Text>();
        }

        /// <summary>
        /// Creates one scoreboard text spanning the horizontal fraction x0 to x1 of its parent at
        /// full height.
        /// </summary>
        private static Text Medidor(EstiloMovil estilo, Transform padre, float x0, float x1,
                                    Color color)
        {
            Text texto = estilo.Texto(padre, "", 20, color, true, TextAnchor.MiddleCenter);
            DisposicionJuego.AjustarRotulo(texto, 20, 14);
            EstiloMovil.Zona(texto.rectTransform, new Vector2(x0, 0f), new Vector2(x1, 1f),
                             Vector2.zero, Vector2.zero);
            return texto;
        }

        // La escena auxiliar aísla la física del estanque. Al descargarla,
        // Unity retira sus cuerpos, sus colisionadores y su propia simulación
        // sin depender de objetos visibles.
        private void CrearFisica()
        {
            // The instance ID keeps the scene name distinct when several games exist.
            mundo = SceneManager.CreateScene("Rebote de Agua " + GetInstanceID(),
                new CreateSceneParameters(LocalPhysicsMode.Physics2D));
            fisica = mundo.GetPhysicsScene2D();
            elastico = new PhysicsMaterial2D("Rebote del estanque") { friction = 0, bounciness = 1 };
            // Side walls at x = ±6.25 with width 0.5 have their inner faces at ±6, the board edge.
            // The top wall's inner face lands at y = 4.2. There is no bottom wall, so a missed
            // drop falls out of the board.
            Pared(new Vector2(-Ancho / 2 - .25f, 0), new Vector2(.5f, Alto + 1));
            Pared(new Vector2(Ancho / 2 + .25f, 0), new Vector2(.5f, Alto + 1));
            Pared(new Vector2(0, Alto / 2 + .25f), new Vector2(Ancho + 1, .5f));
            // The bumpers are kinematic, so collisions deflect the drop but never push them. They
            // move only through MovePosition in FixedUpdate.
            tope = Cuerpo("Tope de agua", new Vector2(0, -.18f), .48f, RigidbodyType2D.Kinematic);
            segundoTope = Cuerpo("Segundo tope de agua", new Vector2(2.65f, 1.45f), .48f,
                                 RigidbodyType2D.Kinematic);
            gota = Cuerpo("Gota que rebota", Inicio, RadioGota, RigidbodyType2D.Dynamic);
            // Continuous detection and no sleeping keep the fast, gravity-free drop from
            // tunnelling through thin walls or freezing between hits.
            gota.collisionDetectionMode = CollisionDetectionMode2D.Continuous;
            gota.sleepMode = RigidbodySleepMode2D.NeverSleep;
        }

        /// <summary>
        /// Moving each object into the auxiliary scene places its colliders in that scene's physics
        /// world, not the default one.
        /// </summary>
        private GameObject Objeto(string nombre, Vector2 posicion)
        {
            GameObject objeto = new GameObject(nombre);
            SceneManager.MoveGameObjectToScene(objeto, mundo);
            objeto.transform.position = posicion;
            return objeto;
        }

        private void Pared(Vector2 posicion, Vector2 tamano)
        {
            BoxCollider2D caja = Objeto("Límite del estanque", posicion).AddComponent
                                            <BoxCollider2D>();
            caja.size = tamano;
            caja.sharedMaterial = elastico;
        }

        /// <summary>
        /// Every body gets zero gravity, fixed rotation and the frictionless, fully bouncy
        /// material, so motion comes only from the velocities this class sets.
        /// </summary>
        private Rigidbody2D Cuerpo(string nombre, Vector2 posicion, float radio,
                                   RigidbodyType2D tipo)
        {
            GameObject objeto = Objeto(nombre, posicion);
            Rigidbody2D cuerpo = objeto.AddComponent<Rigidbody2D>();
            cuerpo.bodyType = tipo;
            cuerpo.gravityScale = 0;
            cuerpo.constraints = RigidbodyConstraints2D.FreezeRotation;
            CircleCollider2D circulo = objeto.AddComponent<CircleCollider2D>();
            circulo.radius = radio;
            circulo.sharedMaterial = elastico;
            return cuerpo;
        }

        /// <summary>
        /// Without a client, play is refused.
        /// </summary>
        private bool Permitido() => cliente != null && cliente.AvisoBloqueoJuegos == null;

        /// <summary>
        /// Resets the round, then gives a 0.45 s serve delay. Only a positive delay lets
        /// FixedUpdate launch the drop.
        /// </summary>
        private void Comenzar()
        {
            if (!Permitido()) return;
            PrepararPartida();
            iniciada = jugando = true;
            ReiniciarSaque(.45f);
            Refrescar();
        }

        /// <summary>
        /// Picking the active mode again is ignored. Any other choice stops play and resets and
        /// recolours for the new mode.
        /// </summary>
        private void CambiarModo(int indice)
        {
            if (!Permitido() || modo == Modos[indice]) return;
            modo = Modos[indice];
            iniciada = jugando = false;
            PrepararPartida();
            Colorear();
            Refrescar();
        }

        /// <summary>
        /// ReiniciarSaque(0) parks the drop unsimulated with no countdown, so it stays put until
        /// Comenzar arms a serve.
        /// </summary>
        private void PrepararPartida()
        {
            CentroPlataforma = destino = reloj = pulso = 0;
            recuperadas = 0;
            vidas = modo.vidas;
            // Forces the progress text to be rewritten, because the capsule total can change with
            // the mode even when the count is zero again.
            capsulasVisibles = -1;
            System.Array.Clear(capturadas, 0, capturadas.Length);
            tope.position = new Vector2(0f, modo.libre ? .1f : -.18f);
            segundoTope.position = new Vector2(2.65f, 1.45f);
            // With the second bumper unsimulated outside Zigzag, it takes no part in collisions.
            segundoTope.simulated = modo.dobleTope;
            ReiniciarSaque(0);
            dibujo.SetVerticesDirty();
        }

        private void Colorear()
        {
            fondo.color = modo.fondo;
            paisaje.Colores(modo.fondo, modo.agua);
            progreso.color = modo.agua;
            comenzar.image.color = modo.agua;
            retrato.color = Color.Lerp(Color.white, modo.agua, .23f);
            for (int i = 0; i < selectores.Length; i++)
            {
                bool activo = modo == Modos[i];
                selectores[i].image.color = activo ? (Color)modo.agua : EstiloMovil.Superficie;
                selectores[i].GetComponentInChildren<Text>().color = activo
                                    ? EstiloMovil.Fondo : EstiloMovil.Blanco;
            }
        }

        /// <summary>
        /// Maps the pointer's local x on the board to world units and clamps it. For example, on a
        /// 600 px board, local x = 150 gives 150 × 12 / 600 = 3.
        /// </summary>
        internal void Guiar(Vector2 pantalla, Camera camara)
        {
            if (!jugando || !Permitido() || tablero.rect.width <= 0) return;
            Vector2 local;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(tablero, pantalla,
                camara, out local)) return;
            destino = AcotarDestino(local.x * Ancho / tablero.rect.width);
        }

        /// <summary>
        /// Keeps the whole platform inside the side walls. In Clásico the margin is 6 - 1.25 =
        /// 4.75, so destino stays within ±4.75.
        /// </summary>
        private float AcotarDestino(float x)
        {
            float margen = Ancho / 2 - modo.plataforma;
            return Mathf.Clamp(x, -margen, margen);
        }

        /// <summary>
        /// Parks the drop over the current platform centre with no velocity and no simulation until
        /// the countdown ends.
        /// </summary>
        private void ReiniciarSaque(float espera)
        {
            esperaSaque = espera;
            gota.position = new Vector2(CentroPlataforma, Inicio.y);
            gota.linearVelocity = Vector2.zero;
            gota.simulated = false;
        }

        private void FixedUpdate()
        {
            if (!jugando || !Permitido()) return;
            float delta = Time.fixedDeltaTime;
            reloj = Mathf.Min(modo.tiempo, reloj + delta);
            pulso = Mathf.Max(0f, pulso - delta);
            // Keyboard input is ignored while a pointer steers. It sets the target relative to the
            // platform's current centre, at 14 units per second.
            float flechas = control.Guiando ? 0f : ControlTecladoJuego.Horizontal();
            if (flechas != 0f) destino = AcotarDestino(CentroPlataforma
                                         + flechas * VelocidadTeclado * delta);
            // The platform moves at most 20 units per second toward its target, so even a pointer
            // jump appears as a quick slide.
            CentroPlataforma = Mathf.MoveTowards(CentroPlataforma, destino,
                                                 VelocidadPlataforma * delta);
            if (esperaSaque > 0)
            {
                esperaSaque = Mathf.Max(0f, esperaSaque - delta);
                // During the countdown the drop follows the platform, so the serve starts wherever
                // the player has moved it.
                gota.position = new Vector2(CentroPlataforma, Inicio.y);
                if (esperaSaque == 0)
                {
                    gota.simulated = true;
                    // The serve direction is tilted (lateral, 1) scaled to the current speed. In
                    // Clásico the first serve, (0.045, 1), is almost vertical. Later serves lean
                    // left.
                    float lateral = modo.dobleTope ? -.44f : modo.libre ? .38f
                                    : recuperadas == 0 ? .045f : -.16f;
                    gota.linearVelocity = new Vector2(lateral, 1).normalized * Velocidad;
                }
            }
            // The bumpers follow sine or cosine paths of the clock, so their motion restarts with
            // each round.
            if (modo.libre) tope.MovePosition(new Vector2(Mathf.Sin(reloj * .68f) * 2.65f, .1f
                                             + .22f * Mathf.Sin(reloj * .7f)));
            else tope.MovePosition(new Vector2(Mathf.Sin(reloj * .98f) * 3.3f, -.18f));
            if (modo.dobleTope) segundoTope.MovePosition(new Vector2(
                                                    Mathf.Cos(reloj * 1.19f) * 2.65f, 1.45f));
            // The position before the step is saved so RebotarEnPlataforma can find a downward
            // crossing of the platform line inside this tick.
            Vector2 anterior = gota.position;
            // The auxiliary scene is not stepped automatically, so this call is its only physics
            // update.
            fisica.Simulate(delta);
            if (gota.simulated)
            {
                RebotarEnPlataforma(anterior);
                MantenerVelocidad();
                DetectarCapsula();
                // Below -4.2 - 0.22 = -4.42 the drop is fully out of the board. A life is lost,
                // and a new serve is armed only if lives remain.
                if (gota.position.y < -Alto / 2 - RadioGota)
                {
                    vidas--;
                    if (vidas > 0) ReiniciarSaque(.65f);
                }
            }
            // The round ends on no lives, time up or all capsules caught. The drop stops in place,
            // and the next Comenzar resets it.
            if (vidas <= 0 || reloj >= modo.tiempo || recuperadas >= Objetivos.Length)
            {
                jugando = false;
                gota.simulated = false;
            }
            dibujo.SetVerticesDirty();
            Refrescar();
        }

        // La detección discreta evita que una pared o un tope vuelvan a
        // disparar la respuesta en el tick posterior: sólo actúa al cruzar la
        // superficie de arriba hacia abajo.
        private void RebotarEnPlataforma(Vector2 anterior)
        {
            float nivel = -2.77f;
            Vector2 actual = gota.position;
            if (anterior.y < nivel || actual.y >= nivel) return;
            // Interpolates the x where the segment from the previous to the current position
            // crosses the platform line.
            float cruce = Mathf.Lerp(anterior.x, actual.x,
                                     Mathf.InverseLerp(anterior.y, actual.y, nivel));
            float normalizado = (cruce - CentroPlataforma) / modo.plataforma;
            // normalizado is the hit offset in half-widths. Up to 1.12 counts as a hit, so the
            // edges forgive slightly, but the angle is clamped to the ±1 value. For example, with
            // half-width 1.25, a hit 0.625 right of centre gives 0.5, about 30.5°, or velocity
            // (4.06, 6.89) at speed 8.
            if (Mathf.Abs(normalizado) > 1.12f) return;
            float angulo = Mathf.Clamp(normalizado, -1, 1) * 61f * Mathf.Deg2Rad;
            // Placing the drop just above the line means the next tick starts above it while
            // moving up, so the same crossing cannot fire twice.
            gota.position = new Vector2(cruce, nivel + .008f);
            gota.linearVelocity = new Vector2(Mathf.Sin(angulo), Mathf.Cos(angulo))
                                  * Velocidad;
            estallido = gota.position;
            pulso = .25f;
        }

        /// <summary>
        /// Sets a minimum vertical component of 1.15 before rescaling to the mode's speed, so the
        /// drop cannot settle into a near-horizontal path between the side walls. A zero vertical
        /// speed becomes upward, since Mathf.Sign(0) is 1.
        /// </summary>
        private void MantenerVelocidad()
        {
            Vector2 velocidad = gota.linearVelocity;
            if (Mathf.Abs(velocidad.y) < 1.15f) velocidad.y = Mathf.Sign(velocidad.y) * 1.15f;
            gota.linearVelocity = velocidad.normalized * Velocidad;
        }

        /// <summary>
        /// In ordered modes only the capsule at index recuperadas can be taken, and in libre mode
        /// any capsule not yet caught. The drop must come within 0.73 units, and at most one
        /// capsule is taken per tick.
        /// </summary>
        private void DetectarCapsula()
        {
            for (int i = 0; i < Objetivos.Length; i++)
            {
                if (capturadas[i] || (!modo.libre && i != recuperadas)) continue;
                if ((Objetivos[i] - gota.position).sqrMagnitude > .73f * .73f) continue;
                capturadas[i] = true;
                recuperadas++;
                estallido = Objetivos[i];
                pulso = .38f;
                return;
            }
        }

        /// <summary>
        /// While play is blocked FixedUpdate returns early, so this check makes Refrescar show a
        /// permission change anyway.
        /// </summary>
        private void Update()
        {
            if (permisoAnterior != Permitido()) Refrescar();
            // Pixels per world unit. A zero-width board, as before layout, skips the frame.
            float escala = tablero.rect.width / Ancho;
            if (escala <= 0) return;
            Vector2 centro = gota.position;
            RectTransform transformacion = retrato.rectTransform;
            transformacion.anchoredPosition = centro * escala;
            // The image spans 0.95 world units, tilts against horizontal speed while playing, and
            // squashes briefly when a pulse is active within one unit of the last bounce or
            // capture point.
            transformacion.sizeDelta = Vector2.one * (.95f * escala);
            float rotacion = jugando ? -gota.linearVelocity.x * 2.8f : 0f;
            transformacion.localRotation = Quaternion.Euler(0, 0, rotacion);
            float deformacion = Pulso > 0 && (centro - estallido).sqrMagnitude < 1
                                ? Mathf.Sin(Pulso * 10f) * .17f : 0f;
            transformacion.localScale = new Vector3(1 + deformacion, 1 - deformacion, 1);
        }

        // Sólo se asigna `Text.text` cuando cambia el valor mostrado, con lo que
        // la geometría de la interfaz no se invalida sin necesidad.
        private int instanteVisible = -1, vidasVisibles = -1, capsulasVisibles = -1;

        private void Refrescar()
        {
            permisoAnterior = Permitido();
            // The remaining time is rounded up, so 54.7 s left shows as 55 s and the display
            // reaches 0 only when the time runs out.
            int instante = Mathf.CeilToInt(modo.tiempo - reloj);
            if (instanteVisible != instante) tiempo.text = (instanteVisible = instante) + " s";
            if (vidasVisibles != vidas) vidasTexto.text = "Vidas " + (vidasVisibles = vidas);
            if (capsulasVisibles != recuperadas)
                progreso.text = "Gotas " + (capsulasVisibles = recuperadas) + "/" + Objetivos.Length;
            // The start button hides during play, and it and the mode buttons are usable only
            // while games are allowed.
            comenzar.gameObject.SetActive(!jugando);
            comenzar.interactable = permisoAnterior;
            foreach (Button otro in selectores) otro.interactable = permisoAnterior;
            nombreBoton.text = iniciada ? "Volver a jugar" : "Jugar";
            string pista = Application.isMobilePlatform ? "" : " · A/D o flechas";
            // Message priority: blocked games, then in-play hints (serve, libre or ordered, plus
            // the keyboard hint off mobile), then the mode's instructions before the first start,
            // then the final result.
            mensaje.text = !permisoAnterior ? "El profesor pausó los juegos."
                : jugando ? (esperaSaque > 0 ? "Prepara la plataforma."
                   : modo.libre ? "Apunta a cualquier cápsula encendida."
                   : "Apunta con los bordes a la cápsula iluminada.") + pista
                : !iniciada ? modo.instrucciones
                : recuperadas == Objetivos.Length ? "¡Recuperaste todas las gotas!"
                : "Recuperaste " + recuperadas + " de " + Objetivos.Length + " gotas.";
        }

        /// <summary>
        /// Unloading the auxiliary scene removes the walls, bumpers and drop. The runtime-created
        /// material is destroyed separately.
        /// </summary>
        private void OnDestroy()
        {
            if (mundo.IsValid() && mundo.isLoaded) SceneManager.UnloadSceneAsync(mundo);
            if (elastico != null) Destroy(elastico);
        }
    }

    // Captura el arrastre dentro del estanque e informa la posición local
    // del puntero al propietario. No contiene reglas de juego.
    internal sealed class ReboteControl : MonoBehaviour, IPointerDownHandler,
                                          IPointerUpHandler, IDragHandler,
                                          IInitializePotentialDragHandler
    {
        private ReboteMovil juego;
        /// <summary>
        /// ID of the one pointer that owns the drag, or null when none. While it is set, the game
        /// ignores keyboard steering.
        /// </summary>
        private int? puntero;
        internal bool Guiando => puntero.HasValue;

        internal void Preparar(ReboteMovil vista) => juego = vista;
        /// <summary>
        /// With the drag threshold off, drag events flow from the first pixel of movement, so the
        /// platform follows at once.
        /// </summary>
        public void OnInitializePotentialDrag(PointerEventData evento) => evento.useDragThreshold = false;

        /// <summary>
        /// Only the first left-button or touch press is taken. Further pointers are ignored until
        /// it is released. Calling OnDrag right away makes a plain tap move the platform.
        /// </summary>
        public void OnPointerDown(PointerEventData evento)
        {
            if (puntero.HasValue || evento.button != PointerEventData.InputButton.Left) return;
            puntero = evento.pointerId;
            OnDrag(evento);
        }

        public void OnDrag(PointerEventData evento)
        {
            if (puntero == evento.pointerId)
                juego.Guiar(evento.position, evento.pressEventCamera);
        }

        public void OnPointerUp(PointerEventData evento)
        {
            if (puntero == evento.pointerId) puntero = null;
        }

        /// <summary>
        /// Releasing the pointer on disable or focus loss keeps a lost pointer-up from holding the
        /// drag forever and blocking the keyboard.
        /// </summary>
        private void OnDisable() => puntero = null;
        private void OnApplicationFocus(bool activa) { if (!activa) puntero = null; }
    }
}
