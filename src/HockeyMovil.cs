/*
 * Defines a fixed catalogue of six table-game modes (hockey and football variants), each with a
 * goal target and colours, and a screen component that builds a live match view for one of them
 * under a given UI parent. Montar picks the mode, builds the header, scoreboard, board, overlay
 * notice and exit button, subscribes Refrescar to both client change events, and draws once. Each
 * frame, Update re-orients the board, keeps the match watched and polls the client every two
 * seconds. Refrescar then recomputes scores, goal flashes, status text and whether the board
 * accepts input. The board reports moves through Mover, and Salir with the saliendo flag drives
 * leaving, which ends in the volver callback.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TaldaLia
{
    // Minijuegos de mesa entre estudiantes: hockey, futbolito y sus variantes.
    internal sealed class ModoMesa
    {
        private ModoMesa(string tipo, string titulo, string variante, string regla, bool futbol, int meta, Color32 baseCancha, Color32 alternativa, Color32 lineas)
        {
            Tipo = tipo;
            Titulo = titulo;
            Variante = variante;
            Regla = regla;
            Futbol = futbol;
            Meta = meta;
            Base = baseCancha;
            Alternativa = alternativa;
            Lineas = lineas;
        }

        internal string Tipo { get; }
        internal string Titulo { get; }
        internal string Variante { get; }
        internal string Regla { get; }
        /// <summary>
        /// Chooses "el balón" or "el disco" in the on-screen hint.
        /// </summary>
        internal bool Futbol { get; }
        /// <summary>
        /// Default goal target, shown only when the live table does not report a positive meta of
        /// its own.
        /// </summary>
        internal int Meta { get; }
        internal Color32 Base { get; }
        internal Color32 Alternativa { get; }
        internal Color32 Lineas { get; }

        /// <summary>
        /// Entry 0 is the fallback that Montar uses when the requested type is unknown.
        /// </summary>
        internal static readonly ModoMesa[] Todos =
        {
            new ModoMesa("hockey", "Hockey de mesa", "Clásico", "Pista de hielo abierta a 5 goles.", false, 5,
                new Color32(155, 198, 218, 255), new Color32(209, 237, 250, 255), new Color32(60, 118, 170, 155)),
            new ModoMesa("hockey_turbo", "Hockey Turbo", "Turbo", "Disco más rápido. Gana quien anote 3 goles.", false, 3,
                new Color32(66, 40, 112, 255), new Color32(107, 68, 155, 255), new Color32(234, 198, 255, 168)),
            new ModoMesa("hockey_rebotes", "Hockey de Rebotes", "Rebotes", "Cuatro topes y bandas que conservan el impulso. A 4 goles.", false, 4,
                new Color32(45, 99, 120, 255), new Color32(72, 148, 156, 255), new Color32(254, 215, 151, 181)),
            new ModoMesa("futbolito", "Futbolito", "Clásico", "Cuatro postes para desviar el balón. A 3 goles.", true, 3,
                new Color32(36, 115, 82, 255), new Color32(56, 145, 104, 255), new Color32(218, 248, 207, 162)),
            new ModoMesa("futbolito_libre", "Futbolito Libre", "Libre", "Cancha despejada con porterías más anchas. A 5 goles.", true, 5,
                new Color32(43, 84, 123, 255), new Color32(55, 110, 153, 255), new Color32(193, 230, 255, 168)),
            new ModoMesa("futbolito_arcos", "Futbolito de Precisión", "Precisión", "Arcos estrechos y postes más cerca de la portería. A 3 goles.", true, 3,
                new Color32(94, 58, 88, 255), new Color32(130, 77, 112, 255), new Color32(255, 218, 210, 178))
        };

        internal static readonly string Capacidades = string.Join(",", Array.ConvertAll(Todos, modo => modo.Tipo));

        /// <summary>
        /// Linear scan with exact, case-sensitive string equality. It returns null when nothing
        /// matches, including for a null tipo.
        /// </summary>
        internal static ModoMesa Buscar(string tipo)
        {
            foreach (ModoMesa modo in Todos)
            {
                if (modo.Tipo == tipo) return modo;
            }
            return null;
        }
    }

    // Une a dos estudiantes en una mesa. La pista se toca y el servidor publica el estado.
    internal sealed class HockeyMovil : MonoBehaviour
    {
        private static readonly Color Propio = new Color32(105, 234, 230, 255);
        private static readonly Color Rival = new Color32(255, 180, 112, 255);

        private ClienteAula cliente;
        private string tipo;
        private string partidaId;
        private ModoMesa modo;
        private Action volver;
        private RectTransform areaTablero;
        private RectTransform aviso;
        private Text meta;
        private Text propios;
        private Text rivales;
        private Text estado;
        private Text mensaje;
        private Button salir;
        private TableroMesa tablero;
        private bool saliendo;
        /// <summary>
        /// Set once any match has been seen and never cleared, so a later missing match reads as
        /// "La mesa se cerró" rather than "Cargando mesa…".
        /// </summary>
        private bool encontroSala;
        /// <summary>
        /// -1 means no scoreboard has been seen yet, so the first snapshot never triggers a goal
        /// flash.
        /// </summary>
        private int golesVistos = -1;
        private int marcadorPropioAnterior;
        /// <summary>
        /// Measured on the unscaled clock. It starts at 0, so the first eligible frame polls
        /// immediately.
        /// </summary>
        private float proximaConsulta;
        /// <summary>
        /// The goal message in gol replaces the status text until this time passes.
        /// </summary>
        private float golHasta;
        private string gol;

        internal static void Montar(RectTransform padre, EstiloMovil estilo, Sprite gota, ClienteAula cliente, string tipo, string partidaId, Action volver)
        {
            // Construir must run before subscribing, because Refrescar writes to the UI fields it
            // creates.
            HockeyMovil hockey = padre.gameObject.AddComponent<HockeyMovil>();
            hockey.cliente = cliente;
            hockey.tipo = tipo;
            hockey.modo = ModoMesa.Buscar(tipo) ?? ModoMesa.Todos[0];
            hockey.partidaId = partidaId;
            hockey.volver = volver;
            hockey.Construir(padre, estilo, gota);
            // Both handlers are removed again in OnDestroy.
            cliente.Cambiado += hockey.Refrescar;
            cliente.MesaCambiada += hockey.Refrescar;
            hockey.Refrescar();
        }

        private void Construir(RectTransform padre, EstiloMovil estilo, Sprite gota)
        {
            RectTransform cabecera = EstiloMovil.Nodo(padre, "Cabecera de la mesa");
            // A 60-pixel band pinned to the top edge with 12-pixel side margins.
            EstiloMovil.Zona(cabecera, Vector2.up, Vector2.one, new Vector2(12, -64), new Vector2(-12, -4));
            Button atras = estilo.Boton(cabecera, "Juegos", EstiloMovil.Elevado, EstiloMovil.Blanco, () =>
            {
                if (volver != null) volver();
            }, 0);
            // The back button is 104 pixels wide on the left; the title starts at 117 to clear it.
            EstiloMovil.Zona(atras.transform as RectTransform, Vector2.zero, Vector2.up, Vector2.zero, new Vector2(104, 0));
            Text textoAtras = atras.GetComponentInChildren<Text>();
            textoAtras.fontSize = 21;
            EstiloMovil.Llenar(textoAtras.rectTransform, 7);
            Text titulo = estilo.Texto(cabecera, modo.Titulo, 35, EstiloMovil.Blanco, true, TextAnchor.MiddleLeft);
            EstiloMovil.Zona(titulo.rectTransform, Vector2.zero, Vector2.one, new Vector2(117, 2), new Vector2(-4, -2));
            titulo.resizeTextForBestFit = true;
            titulo.resizeTextMinSize = 21;
            titulo.resizeTextMaxSize = 35;

            RectTransform marcador = EstiloMovil.Nodo(padre, "Marcador de la mesa");
            EstiloMovil.Zona(marcador, Vector2.up, Vector2.one, new Vector2(12, -136), new Vector2(-12, -73));
            estilo.Placa(marcador, EstiloMovil.Superficie, false);
            propios = estilo.Texto(marcador, "Tú  0", 34, Propio, true, TextAnchor.MiddleCenter);
            // The scoreboard is split 35% own score, 30% goal target, 35% rival score.
            EstiloMovil.Zona(propios.rectTransform, Vector2.zero, new Vector2(0.35f, 1), Vector2.zero, Vector2.zero);
            meta = estilo.Texto(marcador, "A " + modo.Meta + " goles", 22, EstiloMovil.Muted, true, TextAnchor.MiddleCenter);
            EstiloMovil.Zona(meta.rectTransform, new Vector2(0.35f, 0), new Vector2(0.65f, 1), Vector2.zero, Vector2.zero);
            rivales = estilo.Texto(marcador, "0  Rival", 34, Rival, true, TextAnchor.MiddleCenter);
            EstiloMovil.Zona(rivales.rectTransform, new Vector2(0.65f, 0), Vector2.one, Vector2.zero, Vector2.zero);

            areaTablero = EstiloMovil.Nodo(padre, "Espacio de juego");
            // The board fills the space between the scoreboard bottom (148 px from the top) and
            // the message and exit-button strip (95 px from the bottom).
            EstiloMovil.Zona(areaTablero, Vector2.zero, Vector2.one, new Vector2(13, 95), new Vector2(-13, -148));
            tablero = TableroMesa.Montar(areaTablero, gota, modo, estilo, Mover);

            // Parented to the board so the notice overlays its middle fifth.
            aviso = EstiloMovil.Nodo(tablero.transform, "Aviso de la mesa");
            EstiloMovil.Zona(aviso, new Vector2(0.08f, 0.4f), new Vector2(0.92f, 0.6f), Vector2.zero, Vector2.zero);
            estilo.Placa(aviso, new Color32(12, 26, 42, 243), false);
            estado = estilo.Texto(aviso, "", 35, EstiloMovil.Blanco, true, TextAnchor.MiddleCenter);
            EstiloMovil.Llenar(estado.rectTransform, 14);
            estado.resizeTextForBestFit = true;
            estado.resizeTextMinSize = 20;
            estado.resizeTextMaxSize = 35;

            mensaje = estilo.Texto(padre, "", 22, EstiloMovil.Muted, false, TextAnchor.MiddleCenter);
            // The message sits between 53 and 90 px from the bottom, just above the 46-pixel exit
            // button.
            EstiloMovil.Zona(mensaje.rectTransform, Vector2.zero, Vector2.right, new Vector2(14, 53), new Vector2(-14, 90));
            mensaje.resizeTextForBestFit = true;
            mensaje.resizeTextMinSize = 16;
            mensaje.resizeTextMaxSize = 22;
            salir = estilo.Boton(padre, "Salir de la mesa", EstiloMovil.Elevado, EstiloMovil.Blanco, Salir, 0);
            EstiloMovil.Zona(salir.transform as RectTransform, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(-142, 0), new Vector2(142, 46));
        }

        private void Update()
        {
            // Passes true when the play area is taller than wide, i.e. portrait.
            tablero.Orientar(areaTablero.rect.width < areaTablero.rect.height);
            // Watching and polling stop while leaving, disconnected, or without a match id.
            if (!string.IsNullOrEmpty(partidaId) && cliente.Conectado && !saliendo)
            {
                cliente.VigilarMesa(partidaId);
                if (Time.unscaledTime >= proximaConsulta)
                {
                    // The two-second interval uses unscaled time, so changes to Time.timeScale do
                    // not slow polling.
                    proximaConsulta = Time.unscaledTime + 2;
                    cliente.Actualizar();
                }
            }
        }

        private void Refrescar()
        {
            // Events can fire while the component is disabled; nothing is redrawn then.
            if (!isActiveAndEnabled) return;
            PartidaAula partida = BuscarPartida();
            // The leave completes once the client is idle and either the connection is gone or the
            // match is no longer "activa" (a missing match counts too).
            if (saliendo && !cliente.Ocupado && (!cliente.Conectado || partida?.estado != "activa"))
            {
                if (volver != null) volver();
                return;
            }
            // The client is idle but the match is still active, so the flag is cleared and the
            // screen and exit button become usable again.
            if (saliendo && !cliente.Ocupado) saliendo = false;
            VistaMesaAula vista = cliente.MesaEnVivo;
            // A live view of another match is ignored; the match from the state list is used
            // instead.
            if (vista?.partida?.id != partidaId) vista = null;
            PartidaAula partidaVisible = vista?.partida ?? partida;
            MesaAula mesaVisible = partidaVisible?.mesa;
            PoliticaAula politica = vista?.politica ?? cliente.Estado?.politica;
            bool accesoActivo = cliente.Conectado && cliente.AvisoBloqueoJuegos == null && (vista == null || vista.perfil?.habilitado != false)
                && politica != null && politica.aula_activa && politica.juegos && politica.multijugador && !politica.pausa_juegos && cliente.Estado?.perfil?.habilitado == true;
            // The match is over: either the match or its table reports it finished.
            bool terminada = partidaVisible?.estado == "terminada" || mesaVisible?.fase == "terminado";
            bool bloqueada = !(accesoActivo && (partidaVisible == null || !partidaVisible.pausada) && !saliendo)
                || !string.IsNullOrEmpty(cliente.AvisoMesa);
            // Any jugador_local other than 1, including null, maps to player 0.
            int local = partidaVisible?.jugador_local == 1 ? 1 : 0;
            // Input is accepted only in an unblocked, unfinished, active match whose table exists.
            bool entrada = !bloqueada && !terminada && partidaVisible?.estado == "activa" && mesaVisible != null;
            encontroSala |= partidaVisible != null;
            tablero.Mostrar(mesaVisible, local, entrada, bloqueada, politica != null && politica.animaciones);
            // Scores are read only when exactly two are present, so indexes local and 1 - local
            // are valid.
            if (mesaVisible?.puntuaciones?.Length == 2)
            {
                propios.text = string.Format("Tú  {0}", mesaVisible.puntuaciones[local]);
                rivales.text = string.Format("{0}  Rival", mesaVisible.puntuaciones[1 - local]);
                int total = mesaVisible.puntuaciones[0] + mesaVisible.puntuaciones[1];
                // Example: golesVistos 2, new scores 2 and 1 give total 3. If the own score went
                // from 1 to 2, "¡Gol tuyo!" shows for 0.6 s.
                if (golesVistos >= 0 && total > golesVistos && !bloqueada && !terminada)
                {
                    gol = mesaVisible.puntuaciones[local] > marcadorPropioAnterior ? "¡Gol tuyo!" : "Gol del rival";
                    golHasta = Time.unscaledTime + 0.6f;
                }
                // Updated even while blocked or finished, so goals scored then never flash later.
                golesVistos = total;
                marcadorPropioAnterior = mesaVisible.puntuaciones[local];
            }
            meta.text = "A " + (mesaVisible != null && mesaVisible.meta > 0 ? mesaVisible.meta : modo.Meta) + " goles";
            // The first matching case wins. Example: a match in play with espera_ms 2300 and no
            // goal flash shows "Saque en 3" (2.3 rounded up).
            estado.text = saliendo ? "Saliendo de la mesa…"
                : !cliente.Conectado ? "Conéctate a tu clase"
                : terminada ? Resultado(mesaVisible, local)
                : !string.IsNullOrEmpty(cliente.AvisoMesa) ? "Actualizando la mesa…"
                : accesoActivo && (partidaVisible == null || !partidaVisible.pausada) ? partidaVisible == null ? encontroSala ? "La mesa se cerró" : "Cargando mesa…"
                    : partidaVisible.estado == "esperando" ? "Esperando al rival"
                    : mesaVisible == null ? "Preparando la mesa…"
                    : Time.unscaledTime < golHasta ? gol : mesaVisible.espera_ms > 0 ? "Saque en " + Mathf.CeilToInt(mesaVisible.espera_ms / 1000f) : ""
                : "Juegos en pausa";
            // The overlay hides only for empty text, which happens in open play with no flash or
            // countdown.
            aviso.gameObject.SetActive(estado.text.Length > 0);
            // An explicit client block notice wins over a disabled profile in the live view, then
            // the table notice, then hints.
            string bloqueo = cliente.AvisoBloqueoJuegos ?? (vista?.perfil?.habilitado == false ? "El profesor pausó tu acceso al aula." : null);
            mensaje.text = bloqueo ?? cliente.AvisoMesa ?? (terminada ? "La mesa está lista para otra partida."
                : !Application.isMobilePlatform ? "Mueve tu pala con WASD, flechas o arrastrándola."
                : "Mueve tu pala turquesa y manda " + (modo.Futbol ? "el balón" : "el disco") + " a la portería rival.");
            salir.interactable = !cliente.Ocupado && !saliendo;
            salir.GetComponentInChildren<Text>().text = terminada ? "Volver a Juegos" : "Salir de la mesa";
        }

        private static string Resultado(MesaAula mesa, int jugador)
        {
            // With a null table or null winner this yields "Mesa terminada"; any other winner
            // index means the rival won.
            return mesa?.ganador == jugador ? "¡Ganaste!" : mesa?.ganador != null ? "Ganó tu rival" : "Mesa terminada";
        }

        private PartidaAula BuscarPartida()
        {
            if (cliente.Estado?.partidas != null)
            {
                foreach (PartidaAula item in cliente.Estado.partidas)
                {
                    // A match must match the id and type and be joined; otherwise the screen
                    // treats it as absent.
                    if (item?.id == partidaId && item.tipo == tipo && item.unido) return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Board coordinates are forwarded unchanged to the client for this match.
        /// </summary>
        private void Mover(Vector2 punto) { cliente.MoverMesa(partidaId, punto); }

        private void Salir()
        {
            // Prefers the live view of this match, falling back to the state list.
            PartidaAula visible = cliente.MesaEnVivo?.partida?.id == partidaId ? cliente.MesaEnVivo.partida : BuscarPartida();
            // With nothing active to leave, the screen returns at once without a request.
            if (!cliente.Conectado || visible == null || visible.estado == "terminada")
            {
                if (volver != null) volver();
                return;
            }
            // Set before the request so any Refrescar it triggers already shows "Saliendo de la
            // mesa…".
            saliendo = true;
            cliente.SalirPartida(partidaId);
        }

        private void OnDisable()
        {
            // Update calls VigilarMesa again once the component is re-enabled.
            cliente?.DetenerMesa();
        }

        private void OnDestroy()
        {
            // Montar never ran on this component, so there is nothing to unsubscribe.
            if (cliente == null) return;
            cliente.Cambiado -= Refrescar;
            cliente.MesaCambiada -= Refrescar;
        }
    }
}
