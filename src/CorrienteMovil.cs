/*
 * A Unity minigame in which a droplet dodges falling rocks and collects falling bubbles inside a
 * fixed 14 by 8 world, drawn into a UI rectangle. Montar attaches the component, builds the UI,
 * creates a private scene with its own 2D physics, then colors and refreshes it. Each FixedUpdate
 * spawns objects on timers, pulls the swimmer toward a target set by CorrienteControl's pointer or
 * by the keyboard, steps the private physics by hand and checks overlaps for score and lives.
 * Update and Dibujar map physics positions to UI pixels. Refrescar shows the shared clock, score
 * and lives, and play stops while the client reports a block notice.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TaldaLia
{
    /// <summary>Corrientes de agua con obstáculos reales y física aislada.</summary>
    internal sealed class CorrienteMovil : MonoBehaviour
    {
        /// <summary>
        /// World units are centered on the origin, so x runs from -7 to 7 and y from -4 to 4.
        /// Margen keeps the swimmer's center 0.55 inside each edge. AlcanceTeclado is how far ahead
        /// of the swimmer a held key places the target.
        /// </summary>
        private const float Ancho = 14f, Alto = 8f, Margen = 0.55f, AlcanceTeclado = 2f;
        private ClienteAula cliente;
        private Scene mundo;
        private PhysicsScene2D fisica;
        private RectTransform arena;
        private CorrienteControl control;
        private PaisajeAcuatico paisaje;
        private CorrienteDibujo ondas;
        private Image gota, fondo;
        private Text marcador, tiempo, golpes, mensaje, rotuloJugar;
        private Button jugar;
        /// <summary>
        /// One button per entry of Modos, in the same order, so CambiarModo and Colorear can
        /// address them by index.
        /// </summary>
        private readonly UnityEngine.UI.Button[] selectores = new UnityEngine.UI.Button[Modos.Length];
        private Rigidbody2D nadador;
        private CircleCollider2D colisionNadador;
        /// <summary>
        /// Each entry owns both a physics body and a UI image, and Retirar destroys the two
        /// together.
        /// </summary>
        private readonly List<Objeto> obstaculos = new List<Objeto>(18);
        private Perfil modo = Modos[0];
        /// <summary>
        /// Target point in world units that the spring force in FixedUpdate pulls the swimmer
        /// toward.
        /// </summary>
        private Vector2 destino;
        /// <summary>
        /// reloj is the elapsed play time, capped at the mode's duration. proximaBurbuja and
        /// proximaPiedra are reloj values at which the next spawn is due. inmune and reaccion count
        /// down the time left of invulnerability and of the pickup animation. anchoAnterior is the
        /// arena width at the last draw.
        /// </summary>
        private float reloj, proximaBurbuja, proximaPiedra, inmune, reaccion, anchoAnterior;
        /// <summary>
        /// reunidas counts points rather than bubbles, since a golden bubble adds 3. emitidas
        /// numbers bubbles for the golden cadence, oleadas numbers rock spawns in pair mode, and
        /// ultimoPremio is the value of the last bubble caught.
        /// </summary>
        private int reunidas, vidas, oleadas, emitidas, ultimoPremio;
        /// <summary>
        /// iniciada stays true after the first game and only changes the button label.
        /// permisoAnterior lets Update refresh the UI only when permission changes.
        /// </summary>
        private bool corriendo, iniciada, permisoAnterior, usandoTeclado;
        private static readonly Vector2 Inicio = new Vector2(0f, -2.35f);
        /// <summary>
        /// Fields not set here keep the Perfil defaults, so Clásico lasts 35 s, has no goal, has 3
        /// lives and has no golden bubbles.
        /// </summary>
        private static readonly Perfil[] Modos =
        {
            new Perfil { nombre = "Clásico", instrucciones = "Recoge burbujas y esquiva las piedras durante 35 segundos." },
            new Perfil
            {
                nombre = "Remolino", instrucciones = "Recoge 10 burbujas entre corrientes cruzadas y parejas de rocas.",
                duracion = 40f, meta = 10, piedras = 1.1f, caida = 1.11f, corriente = 15f, parejas = true,
                fondo = c(40, 39, 81), agua = c(189, 170, 255), roca = c(255, 187, 121)
            },
            new Perfil
            {
                nombre = "Burbuja dorada", instrucciones = "Suma 15 puntos. Cada cuarta burbuja es dorada y vale tres.",
                duracion = 42f, meta = 15, vidas = 2, burbujas = 0.73f, piedras = 1.18f, cadaDorada = 4,
                fondo = c(29, 64, 57), agua = c(145, 240, 189), roca = c(255, 157, 123)
            }
        };
        private static Color32 c(byte r, byte g, byte b) { return new Color32(r, g, b, 255); }

        /// <summary>
        /// A meta of 0 means no goal, so the game ends only on time or lives. A cadaDorada of 0
        /// disables golden bubbles. burbujas and piedras are spawn intervals in seconds, caida
        /// multiplies fall speed and corriente is the amplitude of the sideways current.
        /// </summary>
        private sealed class Perfil
        {
            internal string nombre, instrucciones;
            internal int meta, cadaDorada;
            internal bool parejas;
            internal float duracion = 35f, burbujas = 0.82f, piedras = 1.3f, caida = 1f, corriente = 2.6f;
            internal int vidas = 3;
            internal Color32 fondo = c(16, 51, 69), agua = c(99, 219, 240), roca = c(255, 167, 132);
        }

        /// <summary>
        /// x is the lane center the object sways around. fase offsets the sway and sets a fixed
        /// tilt. velocidad is the fall speed in units per second, and tamano is the drawn size in
        /// world units.
        /// </summary>
        private sealed class Objeto
        {
            internal Rigidbody2D cuerpo;
            internal CircleCollider2D colision;
            internal RectTransform retrato;
            internal bool burbuja;
            internal int puntos;
            internal float x, fase, velocidad, tamano;
        }

        /// <summary>
        /// The order matters: PrepararFisica needs the UI that Construir creates, Colorear and
        /// Refrescar need both, and Update assumes the swimmer body already exists.
        /// </summary>
        internal static void Montar(RectTransform padre, Sprite gota, EstiloMovil estilo, ClienteAula cliente)
        {
            CorrienteMovil vista = padre.gameObject.AddComponent<CorrienteMovil>();
            vista.cliente = cliente;
            vista.Construir(padre, gota, estilo);
            vista.PrepararFisica();
            vista.Colorear();
            vista.Refrescar();
        }

        private void Construir(RectTransform padre, Sprite arte, EstiloMovil estilo)
        {
            // Panels are placed by anchors as fractions of padre: the header at the top, the mode
            // row below it, the play zone between 0.2 and 0.779, then the message and the play
            // button.
            RectTransform cabecera = EstiloMovil.Nodo(padre, "Cabecera de Corriente");
            EstiloMovil.Zona(cabecera, new Vector2(0.04f, 0.88f), new Vector2(0.96f, 0.99f), Vector2.zero, Vector2.zero);
            estilo.Placa(cabecera, EstiloMovil.Superficie, false);
            Text titulo = estilo.Texto(cabecera, "Corriente", 29, EstiloMovil.Blanco, true, TextAnchor.MiddleLeft);
            DisposicionJuego.AjustarRotulo(titulo, 29, 14);
            EstiloMovil.Zona(titulo.rectTransform, Vector2.zero, new Vector2(0.38f, 1f), new Vector2(14f, 0f), Vector2.zero);
            marcador = Medidor(estilo, cabecera, 0.38f, 0.64f, EstiloMovil.Acento);
            tiempo = Medidor(estilo, cabecera, 0.64f, 0.8f, EstiloMovil.Blanco);
            golpes = Medidor(estilo, cabecera, 0.8f, 1f, EstiloMovil.Amarillo);

            RectTransform selector = EstiloMovil.Fila(padre, "Variantes de Corriente", 6, -1f);
            EstiloMovil.Zona(selector, new Vector2(0.04f, 0.785f), new Vector2(0.96f, 0.875f), Vector2.zero, Vector2.zero);
            for (int i = 0; i < Modos.Length; i++)
            {
                // Copying the loop variable gives each lambda its own index instead of the final
                // value of i.
                int indice = i;
                selectores[i] = estilo.Boton(selector, Modos[i].nombre, EstiloMovil.Superficie, EstiloMovil.Blanco, () => CambiarModo(indice), 40f);
                DisposicionJuego.AjustarRotulo(selectores[i].GetComponentInChildren<Text>(), 19, 14);
            }

            RectTransform zona = EstiloMovil.Nodo(padre, "Zona de juego de Corriente");
            EstiloMovil.Zona(zona, new Vector2(0.04f, 0.2f), new Vector2(0.96f, 0.779f), Vector2.zero, Vector2.zero);
            arena = EstiloMovil.Nodo(zona, "Río");
            // Keeping the arena at 14:8 makes the pixels-per-unit scale equal on both axes, so
            // Guiar and Dibujar can derive it from the width alone.
            AspectRatioFitter ajuste = arena.gameObject.AddComponent<AspectRatioFitter>();
            ajuste.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            ajuste.aspectRatio = Ancho / Alto;
            fondo = estilo.Placa(arena, modo.fondo, true);
            // Clips objects while they sit above the top edge, where they spawn.
            arena.gameObject.AddComponent<RectMask2D>();
            paisaje = PaisajeAcuatico.Montar(arena, true);
            control = arena.gameObject.AddComponent<CorrienteControl>();
            control.Preparar(this);

            RectTransform lineas = EstiloMovil.Nodo(arena, "Corrientes de agua");
            EstiloMovil.Llenar(lineas, 0f);
            ondas = lineas.gameObject.AddComponent<CorrienteDibujo>();
            ondas.raycastTarget = false;

            // Created after the waves so the droplet draws above them. CrearObjeto re-raises it
            // each time a new object is added.
            RectTransform retrato = EstiloMovil.Nodo(arena, "Gotita");
            gota = retrato.gameObject.AddComponent<Image>();
            gota.sprite = arte; gota.preserveAspect = true; gota.raycastTarget = false;

            mensaje = estilo.Texto(padre, "", 23, EstiloMovil.Muted, false, TextAnchor.MiddleCenter);
            DisposicionJuego.AjustarRotulo(mensaje, 23, 14);
            EstiloMovil.Zona(mensaje.rectTransform, new Vector2(0.04f, 0.11f), new Vector2(0.96f, 0.2f), Vector2.zero, Vector2.zero);
            jugar = estilo.Boton(padre, "Jugar", EstiloMovil.Primario, EstiloMovil.Fondo, Comenzar, 0f);
            EstiloMovil.Zona((RectTransform)jugar.transform, new Vector2(0.23f, 0.02f), new Vector2(0.77f, 0.105f), Vector2.zero, Vector2.zero);
            rotuloJugar = jugar.GetComponentInChildren<Text>();
        }

        /// <summary>
        /// A header readout filling the horizontal slice desde–hasta of its parent, with its text
        /// shrinking between sizes 20 and 13 to fit.
        /// </summary>
        private static Text Medidor(EstiloMovil estilo, Transform padre, float desde, float hasta, Color tinta)
        {
            Text texto = estilo.Texto(padre, "", 20, tinta, true, TextAnchor.MiddleCenter);
            texto.resizeTextForBestFit = true; texto.resizeTextMinSize = 13; texto.resizeTextMaxSize = 20;
            EstiloMovil.Zona(texto.rectTransform, new Vector2(desde, 0f), new Vector2(hasta, 1f), Vector2.zero, Vector2.zero);
            return texto;
        }

        private void PrepararFisica()
        {
            // A scene with LocalPhysicsMode.Physics2D has its own 2D physics world, so these
            // bodies ignore the main scene's and move only when fisica.Simulate is called. The
            // instance ID keeps scene names distinct.
            mundo = SceneManager.CreateScene($"Corriente {GetInstanceID()}",
                new CreateSceneParameters(LocalPhysicsMode.Physics2D));
            fisica = mundo.GetPhysicsScene2D();
            nadador = CrearCuerpo("Nadador", Inicio, 0.47f, RigidbodyType2D.Dynamic, out colisionNadador);
            destino = Inicio; vidas = modo.vidas;
        }

        private Rigidbody2D CrearCuerpo(string nombre, Vector2 posicion, float radio,
            RigidbodyType2D tipo, out CircleCollider2D colision)
        {
            GameObject objeto = new GameObject(nombre);
            // The object is moved into the private scene before its Rigidbody2D is added.
            SceneManager.MoveGameObjectToScene(objeto, mundo);
            Rigidbody2D cuerpo = objeto.AddComponent<Rigidbody2D>();
            cuerpo.bodyType = tipo; cuerpo.gravityScale = 0f;
            cuerpo.constraints = RigidbodyConstraints2D.FreezeRotation;
            cuerpo.position = posicion;
            colision = objeto.AddComponent<CircleCollider2D>();
            // Every collider is a trigger, so bodies never push each other. Contacts are found by
            // ComprobarChoques through Distance instead.
            colision.radius = radio; colision.isTrigger = true;
            return cuerpo;
        }

        /// <summary>
        /// Without a client, nothing is ever allowed.
        /// </summary>
        private bool Permitido() { return cliente != null && cliente.AvisoBloqueoJuegos == null; }
        private void Comenzar() { if (Permitido()) { PrepararPartida(); iniciada = corriendo = true; Refrescar(); } }

        private void CambiarModo(int indice)
        {
            // Picking the mode already selected is ignored, so it does not reset a running game.
            if (!Permitido() || modo == Modos[indice]) return;
            modo = Modos[indice]; iniciada = corriendo = false;
            PrepararPartida(); Colorear(); Refrescar();
        }

        private void PrepararPartida()
        {
            // Iterating backwards keeps RemoveAt from shifting entries not yet visited.
            for (int i = obstaculos.Count - 1; i >= 0; i--) Retirar(i);
            // The first bubble comes at 0.2 s and the first rock at 1.35 s.
            proximaBurbuja = 0.2f; proximaPiedra = 1.35f; reloj = inmune = reaccion = 0f;
            reunidas = oleadas = emitidas = ultimoPremio = 0; vidas = modo.vidas;
            // The target is reset to the start too, otherwise the spring would drag the swimmer
            // back toward the old target.
            destino = nadador.position = Inicio; nadador.linearVelocity = Vector2.zero; usandoTeclado = false; Dibujar();
        }

        private void Colorear()
        {
            fondo.color = modo.fondo;
            paisaje.Colores(modo.fondo, modo.agua);
            ondas.Colores(modo.agua, modo.roca);
            marcador.color = modo.agua;
            jugar.image.color = modo.agua;
            for (int i = 0; i < selectores.Length; i++)
            {
                bool actual = modo == Modos[i];
                selectores[i].image.color = actual ? (Color)modo.agua : EstiloMovil.Superficie;
                selectores[i].GetComponentInChildren<Text>().color = actual ? EstiloMovil.Fondo : EstiloMovil.Blanco;
            }
        }

        /// <summary>
        /// Converts the screen point to arena-local pixels, then scales by 14 / width into world
        /// units. For example, with a 700 px arena, (175, 100) becomes (3.5, 2.0), and 350 px
        /// becomes 7, which is clamped to 6.45.
        /// </summary>
        internal void Guiar(Vector2 pantalla, Camera camara)
        {
            if (!corriendo || !Permitido()) return;
            Vector2 punto;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(arena, pantalla, camara, out punto)) return;
            if (arena.rect.width <= 0f) return;
            destino = Acotar(punto * (Ancho / arena.rect.width));
            usandoTeclado = false;
        }

        /// <summary>
        /// Clamps x to [-6.45, 6.45] and y to [-3.45, 3.45].
        /// </summary>
        private static Vector2 Acotar(Vector2 punto)
        {
            return new Vector2(Mathf.Clamp(punto.x, -Ancho / 2f + Margen, Ancho / 2f - Margen),
                Mathf.Clamp(punto.y, -Alto / 2f + Margen, Alto / 2f - Margen));
        }

        /// <summary>
        /// Pointer steering wins. A held key puts the target 2 units ahead of the current position,
        /// so it keeps moving with the swimmer. On release, the target snaps to the current
        /// position once so the swimmer stops, and usandoTeclado stops it overwriting a later
        /// pointer target.
        /// </summary>
        private void GuiarConTeclado()
        {
            if (control.Guiando) return;
            Vector2 impulso = ControlTecladoJuego.Direccion();
            if (impulso != Vector2.zero) { destino = Acotar(nadador.position + impulso * AlcanceTeclado); usandoTeclado = true; }
            else if (usandoTeclado) { destino = nadador.position; usandoTeclado = false; }
        }

        private void Update()
        {
            bool permitido = Permitido();
            if (permitido != permisoAnterior) Refrescar();
            // While stopped, the game redraws only when the arena width changes, such as after a
            // layout pass.
            if (corriendo || !Mathf.Approximately(anchoAnterior, arena.rect.width)) Dibujar();
        }

        private void FixedUpdate()
        {
            if (!corriendo || !Permitido()) return;
            GuiarConTeclado();
            float dt = Time.fixedDeltaTime;
            // Capping reloj makes the end condition below reachable exactly and keeps the
            // remaining time from going negative.
            reloj = Mathf.Min(modo.duracion, reloj + dt);
            inmune = Mathf.Max(0f, inmune - dt); reaccion = Mathf.Max(0f, reaccion - dt);

            // At most one bubble spawns per step.
            if (reloj >= proximaBurbuja)
            {
                Aparecer(true);
                proximaBurbuja = reloj + modo.burbujas;
            }
            if (reloj >= proximaPiedra)
            {
                // The && short-circuits, so oleadas only counts in pair mode. Every third rock
                // spawn places two rocks 4.3 apart on alternating sides. For example, oleadas 3
                // gives x 0.6 and 4.9, and oleadas 6 gives -4.9 and -0.6.
                if (modo.parejas && ++oleadas % 3 == 0)
                {
                    float lado = oleadas % 2 == 0 ? -1f : 1f;
                    CrearObjeto(false, lado * 2.75f - 2.15f);
                    CrearObjeto(false, lado * 2.75f + 2.15f);
                }
                else Aparecer(false);
                // The rock interval shrinks linearly to half by the end. In Clásico it is 1.3 s at
                // the start, 0.975 s at 17.5 s and 0.65 s at 35 s.
                proximaPiedra = reloj + Mathf.Lerp(modo.piedras, modo.piedras * 0.5f, reloj / modo.duracion);
            }

            // The current's phase depends on both time and height, so its sideways push differs
            // across the river. A constant -0.65 drifts the swimmer downward.
            float ritmo = reloj * (modo.parejas ? 1.9f : 1.15f) + nadador.position.y * 0.65f;
            Vector2 impulso = new Vector2(Mathf.Sin(ritmo) * modo.corriente, -0.65f);
            // Spring toward destino with stiffness 38, damped by 8.7 times the velocity, plus the
            // current.
            nadador.AddForce((destino - nadador.position) * 38f - nadador.linearVelocity * 8.7f + impulso);
            for (int i = 0; i < obstaculos.Count; i++)
            {
                Objeto objeto = obstaculos[i];
                // Bubbles sway ±0.55 and rocks ±1.15 around their lane while falling. MovePosition
                // on kinematic bodies takes effect during Simulate.
                float carril = Mathf.Sin(reloj * 1.65f + objeto.fase) * (objeto.burbuja ? 0.55f : 1.15f);
                objeto.cuerpo.MovePosition(new Vector2(objeto.x + carril, objeto.cuerpo.position.y - objeto.velocidad * dt));
            }

            // The private scene is not simulated automatically, so this call is what actually
            // moves every body. The clamp runs after it because forces can carry the swimmer past
            // the margin.
            fisica.Simulate(dt);
            Vector2 limitado = Acotar(nadador.position);
            if (limitado != nadador.position) nadador.position = limitado;
            ComprobarChoques();
            // The game ends on time, on zero lives or, when a goal exists, on reaching it.
            if (reloj >= modo.duracion || vidas == 0 || (modo.meta > 0 && reunidas >= modo.meta))
            {
                corriendo = false; Dibujar();
            }
            Refrescar();
        }

        private void Aparecer(bool burbuja)
        {
            CrearObjeto(burbuja, Random.Range(-5.6f, 5.6f));
        }

        private void CrearObjeto(bool burbuja, float x)
        {
            // Bubbles have radius 0.3, golden ones 0.37, and rocks a random radius from 0.48 to
            // 0.7.
            float radio = burbuja ? 0.3f : Random.Range(0.48f, 0.7f);
            int puntos = 0;
            if (burbuja)
            {
                emitidas++;
                // A bubble is golden when its number is a multiple of cadaDorada. With 4, that is
                // the 4th, 8th, 12th, and so on.
                puntos = modo.cadaDorada > 0 && emitidas % modo.cadaDorada == 0 ? 3 : 1;
                if (puntos == 3) radio = 0.37f;
            }
            Objeto objeto = new Objeto
            {
                x = x, fase = Random.value * 6.28f, burbuja = burbuja, puntos = puntos,
                velocidad = ((burbuja ? 2.5f : 3.2f) + reloj * 0.025f) * modo.caida, tamano = radio * 2.3f
            };
            objeto.cuerpo = CrearCuerpo(burbuja ? "Burbuja" : "Piedra",
                new Vector2(x, Alto / 2f + radio), radio,
                RigidbodyType2D.Kinematic, out objeto.colision);
            objeto.retrato = EstiloMovil.Nodo(arena, burbuja ? "Burbuja luminosa" : "Piedra de corriente");
            CorrienteDibujo dibujo = objeto.retrato.gameObject.AddComponent<CorrienteDibujo>();
            dibujo.Forma = puntos == 3 ? CorrienteDibujo.Tipo.Dorada : (burbuja ? CorrienteDibujo.Tipo.Burbuja : CorrienteDibujo.Tipo.Piedra);
            dibujo.Colores(modo.agua, modo.roca); dibujo.raycastTarget = false;
            objeto.retrato.localRotation = Quaternion.Euler(0f, 0f, objeto.fase * Mathf.Rad2Deg);
            gota.transform.SetAsLastSibling();
            obstaculos.Add(objeto);
        }

        private void ComprobarChoques()
        {
            for (int i = obstaculos.Count - 1; i >= 0; i--)
            {
                Objeto objeto = obstaculos[i];
                // Objects more than 1 unit below the bottom, y < -5, are discarded.
                if (objeto.cuerpo.position.y < -Alto / 2f - 1f) { Retirar(i); continue; }
                // Triggers raise no callbacks here, so overlap is tested directly against the
                // swimmer.
                if (!colisionNadador.Distance(objeto.colision).isOverlapped) continue;
                if (objeto.burbuja)
                {
                    reunidas += objeto.puntos; ultimoPremio = objeto.puntos;
                    reaccion = objeto.puntos == 3 ? 0.74f : 0.36f; Retirar(i);
                }
                else if (inmune <= 0f)
                {
                    // While inmune is running, rocks pass through and stay in play. A hit costs a
                    // life, grants 0.92 s of immunity and knocks the swimmer away from the rock.
                    vidas--; inmune = 0.92f;
                    nadador.AddForce((nadador.position - objeto.cuerpo.position).normalized * 2.4f,
                        ForceMode2D.Impulse);
                    Retirar(i);
                }
            }
        }

        private void Retirar(int indice)
        {
            Objeto objeto = obstaculos[indice];
            // Destroy is deferred, so disabling and hiding the object first keeps a removed object
            // from being hit or drawn again before it goes.
            objeto.colision.enabled = false;
            objeto.retrato.gameObject.SetActive(false);
            Destroy(objeto.cuerpo.gameObject);
            Destroy(objeto.retrato.gameObject);
            obstaculos.RemoveAt(indice);
        }

        private void Dibujar()
        {
            // A width of zero means the layout is not ready yet, so nothing is drawn. The stored
            // width is still recorded so Update retries.
            anchoAnterior = arena.rect.width;
            if (anchoAnterior <= 0f) return;
            // Pixels per world unit.
            float unidad = anchoAnterior / Ancho;
            Disponer(gota.rectTransform, nadador.position, 1.85f, unidad);
            gota.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -nadador.linearVelocity.x * 2.1f);
            // Matches the reaccion set in ComprobarChoques, so the sine rises and falls once over
            // the pickup. For example, at 0.18 of 0.36, celebra is 0.14 and the scale is 0.909 by
            // 1.14.
            float duracion = ultimoPremio == 3 ? 0.74f : 0.36f;
            // Animation is on when the client is not connected or its policy allows it.
            bool animar = cliente?.Conectado != true || cliente.Estado?.politica?.animaciones == true;
            float celebra = animar ? Mathf.Sin(reaccion / duracion * Mathf.PI) * 0.14f : 0f;
            gota.rectTransform.localScale = new Vector3(1f - celebra * 0.65f, 1f + celebra, 1f);
            // During immunity, the tint blinks about every 1/19 s. Without animation, it stays
            // steadily tinted.
            gota.color = inmune > 0f && (!animar || Mathf.FloorToInt(inmune * 19f) % 2 == 0)
                ? new Color(1f, 0.66f, 0.49f, 0.68f) : Color.Lerp(Color.white, modo.agua, 0.25f);
            foreach (Objeto objeto in obstaculos) Disponer(objeto.retrato, objeto.cuerpo.position, objeto.tamano, unidad);
            // Waves freeze at phase 0 when animation is off.
            ondas.Avanzar(animar ? reloj : 0f);
        }

        private static void Disponer(RectTransform rect, Vector2 posicion, float tamano, float unidad)
        {
            rect.anchoredPosition = posicion * unidad; rect.sizeDelta = Vector2.one * (tamano * unidad);
        }

        private void Refrescar()
        {
            permisoAnterior = Permitido();
            // Rounds up, so 0.1 s left shows as 1 s.
            int restante = Mathf.CeilToInt(modo.duracion - reloj);
            string marca = modo.meta > 0 ? reunidas + " / " + modo.meta : "Burbujas " + reunidas;
            // Each text is compared before it is assigned, so unchanged strings are not rewritten
            // every physics step.
            if (marcador.text != marca) marcador.text = marca;
            string tiempoTexto = restante + " s";
            if (tiempo.text != tiempoTexto) tiempo.text = tiempoTexto;
            string golpeTexto = "Vidas " + vidas;
            if (golpes.text != golpeTexto) golpes.text = golpeTexto;
            jugar.gameObject.SetActive(!corriendo); jugar.interactable = permisoAnterior;
            foreach (UnityEngine.UI.Button opcion in selectores) opcion.interactable = permisoAnterior;
            rotuloJugar.text = iniciada ? "Volver a jugar" : "Jugar";
            string guia = Application.isMobilePlatform ? "Guía a Gota con el dedo." : "Mueve a Gota con WASD, flechas o el ratón.";
            // Priority: a block notice first, then during play the golden banner while its pickup
            // animation runs or the control hint, then the instructions before the first game,
            // then the result.
            mensaje.text = !permisoAnterior ? "El profesor pausó los juegos."
                : corriendo ? (reaccion > 0f && ultimoPremio == 3 ? "Burbuja dorada · +3" : guia)
                : !iniciada ? modo.instrucciones : modo.meta > 0 && reunidas >= modo.meta ? "¡Meta alcanzada! " + reunidas + " puntos."
                : modo.meta > 0 ? "Llegaste a " + reunidas + " de " + modo.meta + "." : "Recogiste " + reunidas + " burbujas.";
        }

        private void OnDestroy()
        {
            // Unloading the private scene disposes of its bodies and its physics world with the
            // component.
            if (mundo.IsValid() && mundo.isLoaded) SceneManager.UnloadSceneAsync(mundo);
        }
    }

    /// <summary>
    /// Follows one pointer at a time, left button only, and forwards its press and drag positions
    /// to Guiar. Guiando tells the keyboard path to stand aside.
    /// </summary>
    internal sealed class CorrienteControl : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IDragHandler, IInitializePotentialDragHandler
    {
        private CorrienteMovil vista;
        private int? puntero;
        internal bool Guiando { get { return puntero != null; } }
        internal void Preparar(CorrienteMovil vista) { this.vista = vista; }
        /// <summary>
        /// Removes the drag threshold so even tiny moves steer.
        /// </summary>
        public void OnInitializePotentialDrag(PointerEventData evento) { evento.useDragThreshold = false; }
        public void OnPointerDown(PointerEventData evento)
        {
            if (puntero != null || evento.button != PointerEventData.InputButton.Left) return;
            puntero = evento.pointerId;
            // Steers to the press point right away, without waiting for movement.
            OnDrag(evento);
        }
        public void OnPointerUp(PointerEventData evento) { if (puntero == evento.pointerId) puntero = null; }
        public void OnDrag(PointerEventData evento) { if (puntero == evento.pointerId) vista.Guiar(evento.position, evento.pressEventCamera); }
        /// <summary>
        /// Forgetting the pointer here and on focus loss keeps a missed release from blocking
        /// keyboard steering.
        /// </summary>
        private void OnDisable() { puntero = null; }
        private void OnApplicationFocus(bool activa) { if (!activa) puntero = null; }
    }
}
