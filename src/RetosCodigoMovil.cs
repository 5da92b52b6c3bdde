/*
 * Builds and runs a mobile screen for challenging a classmate by code. A student can create a
 * match, look up another student's match by a short or full hex code, join it, copy their own
 * code, or leave. Montar attaches the component, and Construir builds every card and button once.
 * Refrescar then recomputes visibility and interactivity from the client's state on each Cambiado
 * event and after each local action. Actions record a pending request and call the client. A later
 * Refrescar settles that request through ProcesarSolicitud, once the client is neither busy nor
 * updating.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TaldaLia {
    internal sealed class RetosCodigoMovil : MonoBehaviour {
        /// <summary>
        /// Tracks the one request in flight. While it is anything but Ninguna, the action methods
        /// return early and Refrescar's libre flag disables most buttons.
        /// </summary>
        private enum Solicitud { Ninguna, Buscar, Crear, Unirse, Salir }
        /// <summary>
        /// Match types that get a create button, in button order, and the crear array is indexed in
        /// parallel. A type that ModoMesa.Buscar recognises goes in the table-games row; the rest
        /// go in the duels row.
        /// </summary>
        private static readonly string[] Tipos = { "manzanas", "combate", "basquet", "hockey", "futbolito" };
        /// <summary>
        /// Length of the short code. Supported match ids are 16 characters, so a short code is the
        /// first half of an id.
        /// </summary>
        private const int LongitudCorta = 8;

        private ClienteAula cliente;
        /// <summary>
        /// Opens a game, receiving the match type and then its id.
        /// </summary>
        private Action<string, string> abrir;
        private Text clase, aviso, codigoPropio, estadoPropio, versionMesa;
        private RectTransform tarjetaPropia, tarjetaBuscar, tarjetaCrear, variantesMesa, opcionesCombate;
        private SelectorGotitasMovil gotitasCrear, gotitasUnir;
        private Text detalleGotaCrear, detalleGotaUnir;
        private Button crearCombate;
        private TipoGotita gota = TipoGotita.Marea;
        /// <summary>
        /// Whether the gotita panel for creating a duel is expanded. The combat button toggles it,
        /// and choosing a table family clears it.
        /// </summary>
        private bool elegirCombate;
        private InputField codigo;
        private Button conectar, buscar, pegar, unirse, copiar, jugar, cerrar;
        private readonly Button[] crear = new Button[Tipos.Length];
        private readonly Button[] crearVariante = new Button[ModoMesa.Todos.Length];
        private readonly RectTransform[] filasVariantes = new RectTransform[ModoMesa.Todos.Length];
        /// <summary>
        /// The student's own joined, unfinished match, re-chosen on every refresh. Null hides the
        /// own-match card and lets the search and create cards show.
        /// </summary>
        private PartidaAula propia;
        /// <summary>
        /// Null when no table variants are listed; otherwise the ModoMesa.Futbol value whose
        /// variant cards are visible.
        /// </summary>
        private bool? familiaMesa;
        /// <summary>
        /// codigoBuscado is the normalized code being searched and idEncontrado the joinable match
        /// it found. idPendiente is the id being joined. seguimiento is a created or joined match
        /// to open automatically once it becomes active. mensaje is the status text shown when
        /// nothing is pending.
        /// </summary>
        private string codigoBuscado, idEncontrado, idPendiente, seguimiento, mensaje;
        private Solicitud pendiente;
        /// <summary>
        /// Set once the client has actually started the refresh for a search, so ResolverBusqueda
        /// only reads results from that refresh.
        /// </summary>
        private bool busquedaIniciada;
        /// <summary>
        /// Unscaled time before which Update won't poll again for the own waiting match.
        /// </summary>
        private float siguienteConsulta;

        internal static void Montar(RectTransform padre, EstiloMovil estilo, ClienteAula cliente,
                                    Action<string, string> abrirJuego, Action conectarClase) {
            RetosCodigoMovil movil = padre.gameObject.AddComponent<RetosCodigoMovil>();
            movil.cliente = cliente;
            movil.abrir = abrirJuego;
            movil.Construir(padre, estilo, conectarClase);
            // Subscribing keeps the screen in step with later client changes; OnDestroy removes
            // this handler.
            cliente.Cambiado += movil.Refrescar;
            movil.Refrescar();
        }

        private void Construir(RectTransform padre, EstiloMovil estilo, Action conectarClase) {
            // Cards are added in this order to a scrollable root: class, own match, search,
            // warning text, create. Refrescar decides which ones show.
            RectTransform raiz = EstiloMovil.ContenidoDesplazable(padre, "Retar por código");

            RectTransform tarjetaClase = estilo.Tarjeta(raiz, "Mi clase", EstiloMovil.Superficie,
                                                        20, 9);
            clase = estilo.Texto(tarjetaClase, "", 21, EstiloMovil.Muted,
                                 false, TextAnchor.MiddleLeft);
            conectar = estilo.Boton(tarjetaClase, "Entrar a clase", EstiloMovil.Primario,
                                    EstiloMovil.Fondo, conectarClase, 58f);

            tarjetaPropia = estilo.Tarjeta(raiz, "Mi reto", EstiloMovil.Elevado,
                                           20, 8);
            estadoPropio = estilo.Texto(tarjetaPropia, "", 25, EstiloMovil.Blanco,
                                        true, TextAnchor.MiddleLeft);
            codigoPropio = estilo.Texto(tarjetaPropia, "", 35, EstiloMovil.Acento,
                                        true, TextAnchor.MiddleCenter);
            RectTransform accionesPropia = EstiloMovil.Fila(tarjetaPropia, "Acciones del reto", 8, 56f);
            copiar = estilo.Boton(accionesPropia, "Copiar código", EstiloMovil.Primario,
                                  EstiloMovil.Fondo, CopiarCodigo, 55f);
            jugar = estilo.Boton(accionesPropia, "Abrir juego", EstiloMovil.Superficie,
                                 EstiloMovil.Acento, AbrirPropia, 55f);
            cerrar = estilo.Boton(tarjetaPropia, "Salir del reto", EstiloMovil.Superficie,
                                  EstiloMovil.Muted, Salir, 52f);

            tarjetaBuscar = estilo.Tarjeta(raiz, "Tengo un código", EstiloMovil.Elevado,
                                           20, 9);
            estilo.Texto(tarjetaBuscar, "Tengo un código", 26, EstiloMovil.Blanco,
                         true, TextAnchor.MiddleLeft);
            codigo = estilo.Entrada(tarjetaBuscar, "Código del reto", false);
            // Leaves room beyond 16 characters for the spaces and dashes that NormalizarCodigo
            // strips.
            codigo.characterLimit = 40;
            // Any edit invalidates an earlier search. An unresolved search is dropped, and the
            // found match and message are cleared, so Unirse can't join a match for a code no
            // longer in the box.
            codigo.onValueChanged.AddListener(delegate(string _) {
                if (pendiente == Solicitud.Buscar) pendiente = Solicitud.Ninguna;
                codigoBuscado = idEncontrado = mensaje = null;
                Refrescar();
            });
            RectTransform accionesBuscar = EstiloMovil.Fila(tarjetaBuscar, "Buscar código", 8, 55f);
            pegar = estilo.Boton(accionesBuscar, "Pegar código", EstiloMovil.Superficie,
                                 EstiloMovil.Blanco, Pegar, 54f);
            buscar = estilo.Boton(accionesBuscar, "Buscar reto", EstiloMovil.Primario,
                                  EstiloMovil.Fondo, Buscar, 54f);
            gotitasUnir = CrearSelectorGotitas(tarjetaBuscar, estilo);
            detalleGotaUnir = estilo.Texto(tarjetaBuscar, "", 18,
                                           EstiloMovil.Muted, false, TextAnchor.MiddleLeft);
            unirse = estilo.Boton(tarjetaBuscar, "Unirme", EstiloMovil.Primario,
                                  EstiloMovil.Fondo, Unirse, 54f);

            aviso = estilo.Texto(raiz, "", 21, EstiloMovil.Amarillo,
                                 false, TextAnchor.MiddleLeft);

            tarjetaCrear = estilo.Tarjeta(raiz, "Crear reto", EstiloMovil.Superficie,
                                          20, 9);
            estilo.Texto(tarjetaCrear, "Crear reto", 26, EstiloMovil.Blanco,
                         true, TextAnchor.MiddleLeft);
            RectTransform filaDuelos = EstiloMovil.Fila(tarjetaCrear, "Duelos", 8, 58f);
            RectTransform filaMesa = EstiloMovil.Fila(tarjetaCrear, "Juegos de mesa", 8, 58f);
            // Duel buttons go through ElegirDuelo, while table buttons only toggle the variant
            // list for their family.
            for (int indice = 0; indice < Tipos.Length; indice++) {
                // Declared inside the loop body, so each delegate captures its own tipo and modo
                // rather than the last iteration's.
                string tipo = Tipos[indice];
                ModoMesa modo = ModoMesa.Buscar(tipo);
                crear[indice] = estilo.Boton(modo == null ? filaDuelos : filaMesa, Nombre(tipo), EstiloMovil.Elevado,
                                             EstiloMovil.Acento,
                                             delegate { if (modo == null) ElegirDuelo(tipo); else ElegirVariantes(modo.Futbol); }, 56f);
            }
            opcionesCombate = estilo.Tarjeta(tarjetaCrear, "Tu gotita", EstiloMovil.Campos,
                                             12, 7);
            gotitasCrear = CrearSelectorGotitas(opcionesCombate, estilo);
            detalleGotaCrear = estilo.Texto(opcionesCombate, "", 18,
                                            EstiloMovil.Muted, false, TextAnchor.MiddleLeft);
            crearCombate = estilo.Boton(opcionesCombate, "Crear duelo", EstiloMovil.Primario,
                                        EstiloMovil.Fondo, delegate { Crear("combate"); }, 52f);
            variantesMesa = estilo.Tarjeta(tarjetaCrear, "Variantes de la mesa",
                                           EstiloMovil.Campos, 12, 7);
            // One card per ModoMesa, each with its own create button. filasVariantes lets
            // Refrescar show only the cards whose Futbol flag matches familiaMesa.
            for (int indice = 0; indice < ModoMesa.Todos.Length; indice++) {
                ModoMesa modo = ModoMesa.Todos[indice];
                RectTransform tarjeta = estilo.Tarjeta(variantesMesa, modo.Titulo,
                    Color.Lerp(EstiloMovil.Superficie, modo.Base, 0.13f), 9, 3);
                filasVariantes[indice] = tarjeta;
                crearVariante[indice] = estilo.Boton(tarjeta, modo.Variante, EstiloMovil.Elevado,
                                                     EstiloMovil.Blanco,
                                                     delegate { Crear(modo.Tipo); }, 43f);
                estilo.Texto(tarjeta, modo.Regla, 18, EstiloMovil.Muted,
                             false, TextAnchor.MiddleLeft);
            }
            versionMesa = estilo.Texto(tarjetaCrear, "", 20, EstiloMovil.Muted,
                                       false, TextAnchor.MiddleLeft);
        }

        /// <summary>
        /// Both selectors write the single gota field, so a choice in either one is the gotita used
        /// for creating and for joining.
        /// </summary>
        private SelectorGotitasMovil CrearSelectorGotitas(RectTransform padre, EstiloMovil estilo) {
            RectTransform contenedor = EstiloMovil.Nodo(padre, "Tu tipo de gotita");
            LayoutElement alto = contenedor.gameObject.AddComponent<LayoutElement>();
            alto.preferredHeight = 48f;
            return new SelectorGotitasMovil(contenedor, estilo, delegate(TipoGotita seleccionada) {
                gota = seleccionada;
                Refrescar();
            });
        }

        private void ElegirDuelo(string tipo) {
            // With mana combat enabled in the class, the combat button toggles the gotita panel
            // instead of creating at once, and closes any open variant list. Otherwise the match
            // is created directly.
            if (tipo == "combate" && cliente.Estado?.combate_con_mana == true) {
                elegirCombate = !elegirCombate;
                familiaMesa = null;
                Refrescar();
            } else Crear(tipo);
        }

        private void ElegirVariantes(bool futbol) {
            // Pressing the family already open closes the list: familiaMesa true with futbol true
            // gives null. A different family switches to it, and the duel panel closes.
            familiaMesa = familiaMesa == futbol ? (bool?)null : futbol;
            elegirCombate = false;
            Refrescar();
        }

        /// <summary>
        /// Refrescar returns while the component is inactive, so this catches up on changes missed
        /// while hidden. It is skipped until Montar has set the client.
        /// </summary>
        private void OnEnable() { if (cliente != null) Refrescar(); }
        private void OnDestroy() {
            if (cliente != null) cliente.Cambiado -= Refrescar;
        }

        /// <summary>
        /// A pending search asks the client for one refresh. While the own match waits for an
        /// opponent, the client is polled about every 0.85 seconds of unscaled time, which keeps
        /// running when timeScale is zero.
        /// </summary>
        private void Update() {
            if (!cliente.Conectado) return;
            float ahora = Time.unscaledTime;
            if (pendiente == Solicitud.Buscar && !busquedaIniciada && !cliente.Ocupado) {
                // If Actualizando is still false after the call, busquedaIniciada stays false and
                // the next frame tries again.
                cliente.Actualizar(true); busquedaIniciada = cliente.Actualizando;
            } else if (propia?.estado == "esperando" && ahora >= siguienteConsulta) {
                siguienteConsulta = ahora + 0.85f; cliente.Actualizar();
            }
        }

        /// <summary>
        /// Every class switch must be on and games must not be paused. TextoAviso explains which
        /// condition is missing.
        /// </summary>
        private bool Permitido() => cliente.Conectado && cliente.Estado is EstadoAula &&
            (cliente.Estado.politica?.aula_activa == true && cliente.Estado.perfil?.habilitado == true &&
             cliente.Estado.politica.multijugador && cliente.Estado.politica.juegos &&
             !cliente.Estado.politica.pausa_juegos);

        /// <summary>
        /// A type can be created or joined only when it is listed in juegos_red; a null list makes
        /// every type incompatible.
        /// </summary>
        private bool Compatible(string tipo) => cliente.Estado?.juegos_red != null && Array.IndexOf(cliente.Estado.juegos_red, tipo) >= 0;

        /// <summary>
        /// Order matters here. The own match is picked first, then a finished request is settled
        /// using that pick, then a tracked match that turned active opens the game before any
        /// widget updates.
        /// </summary>
        private void Refrescar() {
            if (!isActiveAndEnabled) return;
            PartidaAula[] partidas = cliente.Estado?.partidas;
            // Preference goes to the tracked id, then the id being joined, then the server's
            // partida_id. ElegirPropia still falls back to another eligible match when none of
            // these is present.
            propia = ElegirPropia(partidas, seguimiento ?? idPendiente ?? cliente.Estado?.partida_id);
            // A request is settled only while the client is idle, so the partidas read here
            // reflect the request's outcome.
            if (pendiente != Solicitud.Ninguna && !cliente.Ocupado && !cliente.Actualizando) ProcesarSolicitud(partidas);
            // seguimiento is cleared before opening so the game opens once, and the return skips
            // the rest of this pass.
            if (Permitido() && seguimiento != null && propia?.id == seguimiento && propia.estado == "activa") { seguimiento = null; AbrirPropia(); return; }
            // With nothing joined and nothing pending, tracking stops so a later match won't open
            // by itself.
            if (propia == null && pendiente == Solicitud.Ninguna) seguimiento = null;
            bool conectado = cliente.Conectado;
            bool activo = Permitido();
            // libre means this screen has no request pending and the client is not busy; most
            // buttons require it.
            bool libre = pendiente == Solicitud.Ninguna && !cliente.Ocupado;

            clase.text = conectado ? "Clase de " + cliente.NombreClase :
                "Entra a la misma clase que tu compañero.";
            conectar.gameObject.SetActive(!conectado);
            conectar.interactable = !cliente.Ocupado;
            tarjetaPropia.gameObject.SetActive(propia != null);
            tarjetaBuscar.gameObject.SetActive(activo && propia == null);
            tarjetaCrear.gameObject.SetActive(activo && propia == null);

            if (propia != null) {
                bool esperando = propia.estado == "esperando";
                estadoPropio.text = Nombre(propia.tipo) + " · " +
                    (esperando ? "Espera a tu compañero" : "En juego");
                codigoPropio.text = CodigoPara(propia, partidas);
                codigoPropio.gameObject.SetActive(esperando);
                copiar.gameObject.SetActive(esperando);
                jugar.gameObject.SetActive(!esperando);
                copiar.interactable = libre;
                jugar.interactable = libre && activo;
                cerrar.interactable = libre && conectado;
            }
            // The found match is looked up again in the current partidas on every refresh.
            PartidaAula encontrada = BuscarPorId(partidas, idEncontrado);
            bool invitacionLista = EncontradaDisponible(encontrada);
            // A found match that is no longer joinable is dropped with a message, for example
            // because it filled up, paused, finished or vanished. This does not happen while a
            // join is pending or once the student has an own match.
            if (idEncontrado != null && !invitacionLista && pendiente == Solicitud.Ninguna && propia == null) {
                idEncontrado = null;
                mensaje = "Ese reto ya no está disponible. Pide otro código.";
            }
            unirse.gameObject.SetActive(invitacionLista);
            unirse.interactable = libre && activo && propia == null && invitacionLista;
            unirse.GetComponentInChildren<Text>(true).text = invitacionLista ?
                "Unirme a " + Nombre(encontrada.tipo) : "Unirme";
            // The gotita picker for joining appears only for a mana combat invitation.
            bool mostrarSelectorUnirse = invitacionLista && encontrada?.tipo == "combate" &&
                encontrada.combate_con_mana;
            gotitasUnir.Rect.gameObject.SetActive(mostrarSelectorUnirse);
            detalleGotaUnir.gameObject.SetActive(mostrarSelectorUnirse);
            opcionesCombate.gameObject.SetActive(elegirCombate && cliente.Estado?.combate_con_mana == true);
            // ampliado needs the class option and, when joining, the invited match's option too.
            // When ampliado is false, a Brasa choice is reset to Marea before both selectors are
            // shown.
            bool ampliado = cliente.Estado?.combate_ampliado == true &&
                (!mostrarSelectorUnirse || encontrada.combate_ampliado);
            if (!ampliado && gota == TipoGotita.Brasa) gota = TipoGotita.Marea;
            gotitasUnir.Mostrar(gota, libre && activo && propia == null, ampliado);
            gotitasCrear.Mostrar(gota, libre && activo && propia == null, ampliado);
            // Both detail labels always show the same gotita, since they share gota.
            detalleGotaCrear.text = detalleGotaUnir.text = string.Format(
                "{0} · {1} maná. {2}", gota.Habilidad, gota.Costo, gota.Efecto);
            crearCombate.interactable = libre && activo && propia == null;
            pegar.interactable = activo && libre;
            buscar.interactable = activo && libre && !string.IsNullOrWhiteSpace(codigo.text);
            for (int i = 0; i < Tipos.Length; i++)
                crear[i].interactable = activo && libre && Compatible(Tipos[i]);
            variantesMesa.gameObject.SetActive(familiaMesa.HasValue);
            for (int i = 0; i < crearVariante.Length; i++) {
                ModoMesa modo = ModoMesa.Todos[i];
                filasVariantes[i].gameObject.SetActive(familiaMesa == modo.Futbol);
                crearVariante[i].interactable = activo && libre && Compatible(modo.Tipo);
            }
            // Chooses one of three texts. The first is used when neither base table game is
            // supported, the second when a base game is supported but not both new variants, and
            // an empty text when both variants are supported. An empty text hides the label.
            versionMesa.text = !(Compatible("hockey") || Compatible("futbolito")) ?
                "Hockey y Futbolito requieren Profesor 2.32." :
                (Compatible("hockey_turbo") && Compatible("futbolito_arcos")) ? "" :
                "Las variantes nuevas de la mesa requieren Profesor 2.33.";
            versionMesa.gameObject.SetActive(conectado && !string.IsNullOrEmpty(versionMesa.text));
            aviso.text = TextoAviso(conectado, activo);
            aviso.gameObject.SetActive(!string.IsNullOrEmpty(aviso.text));
        }

        /// <summary>
        /// Gives the first blocking reason in priority order, then a progress line for the pending
        /// request, then the last mensaje. A null or empty result hides the warning.
        /// </summary>
        private string TextoAviso(bool conectado, bool permitido) {
            if (!conectado) return "La invitación del profesor se pega en Inicio.";
            if (cliente.Estado?.politica?.aula_activa != true || cliente.Estado.perfil?.habilitado != true)
                return "El profesor debe habilitar tu acceso a la clase.";
            if (cliente.Estado.politica.pausa_juegos) return "El profesor pausó los juegos. Puedes volver cuando los reanude.";
            if (!permitido) return "El profesor debe activar Juegos y Multijugador en esta clase.";
            switch (pendiente) {
                case Solicitud.Buscar: return "Buscando el código en tu clase…";
                case Solicitud.Crear: return "Creando tu reto…";
                case Solicitud.Unirse: return "Entrando al reto…";
                case Solicitud.Salir: return "Saliendo del reto…";
                default: return mensaje;
            }
        }

        private void ProcesarSolicitud(PartidaAula[] partidas) {
            // A search whose refresh never started stays pending, so Update can still start it.
            if (pendiente == Solicitud.Buscar) {
                if (busquedaIniciada) ResolverBusqueda(partidas);
                return;
            }
            switch (pendiente) {
                case Solicitud.Crear:
                    // After creating, the own match is tracked so it opens once active. With no
                    // own match, the client's message is shown instead.
                    seguimiento = propia?.id;
                    mensaje = propia == null ? cliente.Mensaje : "Copia el código y compártelo con tu compañero.";
                    break;
                case Solicitud.Unirse:
                    // A join counts only if the chosen own match is the requested id; then it is
                    // tracked and no message is shown.
                    seguimiento = propia?.id == idPendiente ? idPendiente : null;
                    mensaje = seguimiento == null ? cliente.Mensaje : null;
                    break;
                case Solicitud.Salir:
                    seguimiento = null;
                    mensaje = cliente.Mensaje;
                    break;
            }
            // Cleared for every outcome, so one settled request never blocks the next.
            pendiente = Solicitud.Ninguna;
            idPendiente = null;
        }

        /// <summary>
        /// Reads the system clipboard, writes a valid code into the box in display form and
        /// searches at once. Changing codigo.text fires onValueChanged, which clears earlier
        /// results before Buscar runs.
        /// </summary>
        private void Pegar() {
            if (!Permitido()) return;
            string completo = GUIUtility.systemCopyBuffer;
            string termino = NormalizarCodigo(completo);
            if (termino == null) {
                mensaje = "Copia el código que te compartió tu compañero y vuelve a pulsar Pegar.";
                Refrescar();
            } else {
                codigo.text = MostrarCodigo(termino);
                Buscar();
            }
        }

        /// <summary>
        /// Only records the request. Update starts the client refresh, and ResolverBusqueda reads
        /// the result.
        /// </summary>
        private void Buscar() {
            if (!Permitido() || pendiente != Solicitud.Ninguna || cliente.Ocupado) return;
            codigoBuscado = NormalizarCodigo(codigo.text);
            idEncontrado = null;
            if (codigoBuscado == null) {
                mensaje = "Revisa el código. Tiene 8 caracteres y también puedes pegar el código completo.";
                Refrescar();
                return;
            }
            pendiente = Solicitud.Buscar;
            busquedaIniciada = false;
            Refrescar();
        }

        private void ResolverBusqueda(PartidaAula[] partidas) {
            // Checked in order: ambiguous prefix, not found, finished, not joinable. Only a
            // joinable match sets idEncontrado.
            pendiente = Solicitud.Ninguna;
            PartidaAula partida = Coincidir(partidas, codigoBuscado, out bool ambiguo);
            if (ambiguo) mensaje = "Hay dos retos con esos caracteres. Pide el código completo.";
            else if (partida == null) mensaje = "No aparece ese reto en tu clase. Revisa el código y que los dos estén en la misma clase.";
            else if (partida.estado == "terminada") mensaje = "Ese reto ya terminó. Pide a tu compañero que cree otro.";
            else if (!EncontradaDisponible(partida)) mensaje = "Ese reto está en curso o en pausa. Pide a tu compañero otro código.";
            else {
                mensaje = "Encontraste un reto de " + Nombre(partida.tipo) + ".";
                idEncontrado = partida.id;
            }
        }

        private void Crear(string tipo) {
            // Refuses while any request is pending or the client is busy, so repeated taps can't
            // create twice. Types without their own case, such as table variants, go to CrearMesa.
            if (!Permitido() || propia != null || !Compatible(tipo) || pendiente != Solicitud.Ninguna || cliente.Ocupado) return;
            pendiente = Solicitud.Crear;
            switch (tipo) {
                case "manzanas": cliente.CrearCarrera(); break;
                case "combate": cliente.CrearCombate(gota.Id); break;
                case "basquet": cliente.CrearBasquet(); break;
                default: cliente.CrearMesa(tipo); break;
            }
        }

        private void Unirse() {
            // Re-reads the found match from current state, so an invitation that changed since the
            // search isn't joined. Mana combat joins also send the chosen gotita.
            PartidaAula partida = BuscarPorId(cliente.Estado?.partidas, idEncontrado);
            if (!Permitido() || propia != null || pendiente != Solicitud.Ninguna || cliente.Ocupado || !EncontradaDisponible(partida)) return;
            idPendiente = partida.id; pendiente = Solicitud.Unirse;
            if (partida.tipo == "combate" && partida.combate_con_mana)
                cliente.UnirCombate(idPendiente, gota.Id);
            else cliente.UnirPartida(idPendiente);
        }

        private void CopiarCodigo() {
            if (propia == null) return;
            // Copies the same display form shown on the card, dash included.
            GUIUtility.systemCopyBuffer = CodigoPara(propia, cliente.Estado?.partidas);
            mensaje = "Código copiado. Compártelo con tu compañero.";
            Refrescar();
        }

        private void AbrirPropia() { if (propia != null && Permitido()) abrir(propia.tipo, propia.id); }

        private void Salir() {
            // Requires only a connection, not Permitido, so a student can leave even while games
            // are paused or disabled.
            if (propia == null || !cliente.Conectado || cliente.Ocupado || pendiente != Solicitud.Ninguna) return;
            pendiente = Solicitud.Salir; cliente.SalirPartida(propia.id);
        }

        /// <summary>
        /// Drops whitespace and dashes, uppercases, and accepts only hex digits, returning exactly
        /// 8 or 16 characters or null. For example " ab12-cd34 " becomes "AB12CD34", while a "G" or
        /// a 17th hex digit returns null at once.
        /// </summary>
        internal static string NormalizarCodigo(string texto) {
            if (string.IsNullOrWhiteSpace(texto)) return null;
            System.Text.StringBuilder limpio = new System.Text.StringBuilder(16);
            foreach (char caracter in texto) {
                if (char.IsWhiteSpace(caracter) || caracter == '-') continue;
                char norm = char.ToUpperInvariant(caracter);
                bool hexa = (norm >= '0' && norm <= '9') || (norm >= 'A' && norm <= 'F');
                if (!hexa || limpio.Length == 16) return null;
                limpio.Append(norm);
            }
            return limpio.Length == LongitudCorta || limpio.Length == 16 ?
                limpio.ToString() : null;
        }

        /// <summary>
        /// Case-insensitive prefix match over supported matches. A second hit sets ambiguo and
        /// returns null, so callers can tell "none" from "too many". A 16-character code matches
        /// only ids equal to it ignoring case, since supported ids are 16 long.
        /// </summary>
        internal static PartidaAula Coincidir(PartidaAula[] partidas, string codigo, out bool ambiguo) {
            ambiguo = false;
            if (partidas == null || codigo == null) return null;
            PartidaAula elegida = null;
            foreach (PartidaAula partida in partidas) {
                if (!Soportada(partida) || !partida.id.StartsWith(codigo, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (elegida != null) { ambiguo = true; return null; }
                elegida = partida;
            }
            return elegida;
        }

        /// <summary>
        /// Keeps the last joined, unfinished, supported match, but stops early at the preferred id.
        /// Without the preferred id, the last eligible entry in the array wins.
        /// </summary>
        private static PartidaAula ElegirPropia(PartidaAula[] partidas, string preferida) {
            if (partidas == null) return null;
            PartidaAula elegida = null;
            foreach (PartidaAula partida in partidas) {
                if (!Soportada(partida) || !partida.unido || partida.estado == "terminada") continue;
                elegida = partida;
                if (partida.id == preferida) break;
            }
            return elegida;
        }

        /// <summary>
        /// Uses an exact, case-sensitive comparison and returns the first hit.
        /// </summary>
        private static PartidaAula BuscarPorId(PartidaAula[] partidas, string id) {
            if (partidas != null && id != null)
                foreach (PartidaAula partida in partidas) if (partida?.id == id) return partida;
            return null;
        }

        /// <summary>
        /// Joinable means waiting, exactly one participant, not paused, and a type this class
        /// supports.
        /// </summary>
        private bool EncontradaDisponible(PartidaAula partida) => partida?.estado == "esperando" &&
            partida.participantes == 1 && !partida.pausada && Compatible(partida.tipo);

        /// <summary>
        /// Requiring 16-character ids is what lets CodigoPara take an 8-character prefix without
        /// overrunning.
        /// </summary>
        private static bool Soportada(PartidaAula partida) => partida != null && partida.id?.Length == 16 &&
            (Array.IndexOf(Tipos, partida.tipo) >= 0 || ModoMesa.Buscar(partida.tipo) != null);

        /// <summary>
        /// The match itself always matches its own prefix, so ambiguity means a second supported
        /// match shares it. For example, an id starting "ab12cd34" alone shows "AB12-CD34", but
        /// with a clash the full 16-character id is shown uppercased.
        /// </summary>
        private static string CodigoPara(PartidaAula partida, PartidaAula[] partidas) {
            string inicial = partida.id.Substring(0, LongitudCorta);
            bool ambiguo;
            Coincidir(partidas, inicial, out ambiguo);
            return MostrarCodigo(ambiguo ? partida.id.ToUpperInvariant() : inicial.ToUpperInvariant());
        }

        /// <summary>
        /// Only 8-character codes get a dash after the fourth character; NormalizarCodigo removes
        /// it again when the code is typed or pasted back.
        /// </summary>
        private static string MostrarCodigo(string codigo) => codigo.Length == LongitudCorta ? codigo.Insert(4, "-") : codigo;

        private static string Nombre(string tipo) {
            switch (tipo) {
                case "manzanas": return "Estelas";
                case "combate": return "Duelo";
                case "basquet": return "Básquet";
                // Unrecognised types give an empty name.
                default: return ModoMesa.Buscar(tipo)?.Titulo ?? "";
            }
        }
    }
}
