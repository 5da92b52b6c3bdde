/*
 * Builds a basketball screen entirely from code and runs it in two modes: local practice, driven
 * by a FisicaBasquet3D simulation, and a classroom duel whose state arrives from ClienteAula.
 * Montar creates the UI tree and subscribes to the client's Cambiado event. Each change re-picks
 * the current game in ElegirPartida and redraws through Refrescar, which shows either the lobby
 * (vestidor) or the arena. Pointer drags on the court are projected from screen space into court
 * units and kept as a short sliding window of samples. That window becomes an angle and a force,
 * which either feed the practice simulation or go to the server. Update polls the client and
 * places the droplets every frame, while FixedUpdate steps practice physics and redraws only when
 * a visible flag changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TaldaLia
{
    public sealed class CanchaMovil : MonoBehaviour
    {
        static readonly Color Aqua = new Color32(121, 232, 214, 255);
        static readonly Color Texto = new Color32(240, 253, 253, 255);
        static readonly Color Secundario = new Color32(166, 200, 213, 255);
        static readonly Color Fondo = new Color32(15, 26, 42, 255);
        static readonly Color Tarjeta = new Color32(20, 38, 56, 255);
        static readonly Color IndicadorRival = new Color32(255, 172, 115, 255);
        static readonly Color Agua = new Color32(113, 231, 242, 255);
        /// <summary>
        /// Labels of the variant buttons. CrearArena casts each index to VarianteBasquet, and
        /// RefrescarPractica indexes this array with the current variant, so the order here must
        /// match the enum order.
        /// </summary>
        static readonly string[] NombresVariantes = new[]
        { "Clásico", "60 segundos", "Precisión", "Aro estrecho", "Viento", "Rachas" };

        FisicaBasquet3D practica;
        ClienteAula cliente;
        Font fuente;
        bool enRed;
        /// <summary>
        /// Containers created once by CrearInterfaz and its helpers. AjustarDisposicion re-anchors
        /// them whenever the size or the mode changes.
        /// </summary>
        RectTransform arena, vestidor, modos, tanteador, controles, selectorVariantes, espacioCancha;
        /// <summary>
        /// Size and mode used by the last layout pass. AjustarDisposicion compares against them so
        /// it only re-lays out when one of them differs.
        /// </summary>
        Vector2 espacioDispuesto;
        bool modoDispuesto;
        /// <summary>
        /// Droplet tints used by ActualizarPosiciones. RefrescarArena recomputes them in each mode:
        /// blended with player appearance colors in a duel, the practice droplet color otherwise.
        /// </summary>
        Color colorPropio = Agua;
        Color colorRival = IndicadorRival;
        EscenarioBasquet3D escenario;
        InputField codigo;
        Button pestanaPractica, pestanaRed, copiarCodigo, secundaria, crear, unir, abrirDisponible;
        Text marcadorLocal, marcadorRival, detalle, instrucciones, detalleLobby, leyendaSecundaria, leyendaDisponible;
        /// <summary>
        /// siguienteConsulta is the unscaled time of the next client poll. sincronizado is the
        /// unscaled time at which the current server estado object was received; flight
        /// interpolation measures from it. The remaining values are court width and platform
        /// heights, written by ConfigurarCancha and read by Acotar.
        /// </summary>
        float siguienteConsulta, sincronizado, anchoCancha, plataformaIzquierdaY, plataformaDerechaY;
        /// <summary>
        /// Pointer id of the drag in progress, or null when no gesture is active. Only events with
        /// this id move or release the droplet.
        /// </summary>
        int? dedo;
        /// <summary>
        /// arrastre is the clamped court position where the droplet is drawn while dragging. ajuste
        /// is the offset from the finger to the droplet origin captured at press time, so the
        /// droplet does not jump under the finger.
        /// </summary>
        PuntoTiro arrastre, ajuste;
        /// <summary>
        /// Sliding window of recent drag samples. RegistrarGesto trims it to at most 20 entries,
        /// matching this initial capacity.
        /// </summary>
        readonly List<MuestraGesto> gesto = new List<MuestraGesto>(20);
        readonly Button[] variantes = new Button[NombresVariantes.Length];
        /// <summary>
        /// partida is the joined game shown in the arena. disponible is an unjoined game waiting
        /// for a second player, offered in the lobby.
        /// </summary>
        PartidaAula partida, disponible;
        /// <summary>
        /// Server basketball state of partida. It is compared by reference in ElegirPartida to
        /// detect a new snapshot.
        /// </summary>
        BasquetAula estado;
        GeometriaBasquet geometria;
        /// <summary>
        /// Id of a game the player chose to leave or close. ElegirPartida skips finished games with
        /// this id, so the view falls back to the lobby.
        /// </summary>
        string partidaQueSeCierra;
        /// <summary>
        /// Lobby notice shown in preference to the client message. It is cleared by any edit of the
        /// code field or any create or join action.
        /// </summary>
        string avisoSala;
        /// <summary>
        /// Game id requested at mount time. ElegirPartida prefers it over everything else while
        /// that game is not finished.
        /// </summary>
        string partidaInicial;
        /// <summary>
        /// One drag sample: a court position and the unscaled time at which it was recorded.
        /// </summary>
        readonly struct MuestraGesto
        {
            public readonly PuntoTiro Posicion;
            public readonly float Tiempo;
            public MuestraGesto(PuntoTiro posicion, float tiempo) { Posicion = posicion; Tiempo = tiempo; }
        }

        /// <summary>
        /// Creates a full-stretch child of padre and attaches the view to it. It builds the whole
        /// interface before subscribing to Cambiado, so change events never reach half-built
        /// fields. With an initial game id it starts directly in duel mode: CambiarModo(true) flips
        /// enRed from false, picks the game and refreshes. Otherwise it refreshes in practice mode.
        /// </summary>
        public static CanchaMovil Montar(
            RectTransform padre, Font fuente, ClienteAula cliente, string partidaInicial = null)
        {
            var raiz = Rectangulo(padre, "Básquet", 0, 0, 1, 1, Vector2.zero, Vector2.zero);
            var vista = raiz.gameObject.AddComponent<CanchaMovil>();
            vista.cliente = cliente; vista.fuente = fuente;
            vista.partidaInicial = partidaInicial;
            vista.CrearInterfaz(raiz);
            if (cliente != null) cliente.Cambiado += vista.CambioAula;
            if (string.IsNullOrEmpty(partidaInicial)) vista.Refrescar();
            else vista.CambiarModo(true);
            return vista;
        }
        /// <summary>
        /// Unsubscribes from the client so the destroyed view no longer receives change events,
        /// then releases the practice simulation.
        /// </summary>
        void OnDestroy()
        {
            if (cliente != null) cliente.Cambiado -= CambioAula;
            practica?.Dispose();
        }
        /// <summary>
        /// Dropping the drag and pausing practice physics keeps a hidden view from finishing a
        /// gesture or simulating in the background.
        /// </summary>
        void OnDisable()
        {
            CancelarGesto();
            practica?.FijarActivo(false);
        }
        /// <summary>
        /// Losing focus can swallow the pointer-up event, so the drag is abandoned rather than left
        /// stuck on a finger id.
        /// </summary>
        void OnApplicationFocus(bool enfocada) { if (!enfocada) CancelarGesto(); }
        void OnRectTransformDimensionsChange() => AjustarDisposicion();
        /// <summary>
        /// Polls the client only while connected: every second in duel mode, every two seconds
        /// otherwise, on unscaled time so time scale does not slow the polling. Droplet positions
        /// are refreshed every frame while the arena is visible, because duel flights are
        /// interpolated over time.
        /// </summary>
        void Update()
        {
            if (cliente != null && cliente.Conectado && Time.unscaledTime >= siguienteConsulta)
            {
                siguienteConsulta = Time.unscaledTime + (enRed ? 1f : 2f);
                cliente.Actualizar();
            }
            if (arena.gameObject.activeSelf) ActualizarPosiciones();
        }
        /// <summary>
        /// Steps practice physics only; duels are simulated on the server. The flags are read
        /// before PasoFijo and compared after it, so the target and the text panel are redrawn only
        /// on frames where flight, basket, target crossing or the countdown actually changed.
        /// </summary>
        void FixedUpdate()
        {
            if (enRed || !JuegosPermitidos()) return;
            bool vuelo = practica.EnVuelo, encesto = practica.Enceste;
            bool diana = practica.DianaAtravesada;
            int segundos = practica.SegundosRestantes;
            practica.PasoFijo();
            if (vuelo != practica.EnVuelo || diana != practica.DianaAtravesada) ActualizarDiana();
            if (vuelo != practica.EnVuelo || encesto != practica.Enceste
                || diana != practica.DianaAtravesada || segundos != practica.SegundosRestantes)
                RefrescarArena();
        }
        /// <summary>
        /// Handler for client changes. In duel mode the game is re-chosen first, so Refrescar works
        /// with the newest partida and estado.
        /// </summary>
        void CambioAula()
        {
            if (enRed) ElegirPartida();
            Refrescar();
        }
        /// <summary>
        /// Switching to duel mode sets the next poll to now, so Update asks the server right away
        /// instead of waiting out the practice interval.
        /// </summary>
        void CambiarModo(bool red)
        {
            if (enRed == red) return;
            enRed = red; CancelarGesto();
            if (enRed) { siguienteConsulta = Time.unscaledTime; ElegirPartida(); }
            Refrescar();
        }
        /// <summary>
        /// Ignored in duel mode and when the variant is already selected, which avoids resetting a
        /// running practice round with the same variant.
        /// </summary>
        void CambiarVariante(VarianteBasquet variante)
        {
            if (enRed || practica.Variante == variante) return;
            CancelarGesto();
            practica.CambiarVariante(variante);
            Refrescar();
        }
        /// <summary>
        /// Walks the client's game list once. disponible ends up as the last unjoined basketball
        /// game that is waiting, has exactly one participant and is not paused. Among joined games,
        /// finished ones are skipped unless they are the current partida and not the one being
        /// closed. The initial id wins immediately when it is not finished. The server's partida_id
        /// ends the search; the current id is kept but the loop goes on. Otherwise the first joined
        /// game is taken, and an unfinished one replaces a finished pick.
        /// </summary>
        void ElegirPartida()
        {
            var estadoAula = cliente?.Estado;
            PartidaAula nueva = null;
            disponible = null;
            if (estadoAula?.partidas != null)
                foreach (var p in estadoAula.partidas)
                {
                    if (p == null || p.tipo != "basquet") continue;
                    if (!p.unido)
                    {
                        if (p.estado == "esperando" && p.participantes == 1 && !p.pausada) disponible = p;
                        continue;
                    }
                    if (p.estado == "terminada" && (p.id != partida?.id || p.id == partidaQueSeCierra)) continue;
                    if (p.id == partidaInicial && p.estado != "terminada") { nueva = p; break; }
                    if (p.id == estadoAula.partida_id || p.id == partida?.id)
                    {
                        nueva = p;
                        if (p.id == estadoAula.partida_id) break;
                    }
                    else if (nueva == null || (nueva.estado == "terminada" && p.estado != "terminada"))
                        nueva = p;
                }
            // A different game or a new turn id makes any drag in progress meaningless, so it is
            // cancelled before the switch.
            if (nueva?.id != partida?.id || nueva?.basquet?.turno_id != estado?.turno_id) CancelarGesto();
            partida = nueva;
            // Only a new state object restarts the interpolation clock; receiving the same
            // reference leaves sincronizado untouched.
            if (estado != partida?.basquet)
            { estado = partida?.basquet; sincronizado = Time.unscaledTime; }
        }
        /// <summary>
        /// Needs a client with no games-blocked notice. In duel mode the class policy must also
        /// explicitly allow multiplayer, so a missing policy counts as not allowed.
        /// </summary>
        bool JuegosPermitidos() =>
            cliente != null && cliente.AvisoBloqueoJuegos == null && (!enRed
            || cliente.Estado?.politica?.multijugador == true);
        /// <summary>
        /// Practice allows a throw when no ball is in flight and the round is not over. A duel
        /// requires an idle client, unpaused state and game, an active game, a local side of 0 or 1
        /// that owns the turn, the aiming phase and a non-empty turn id to send back.
        /// </summary>
        bool PuedeLanzar()
        {
            if (!JuegosPermitidos()) return false;
            if (!enRed) return !practica.EnVuelo && !practica.Terminado;
            int lado = LadoLocal;
            return !cliente.Ocupado && estado != null && !estado.pausada && !partida.pausada
                && partida.estado == "activa" && lado >= 0 && lado <= 1 && estado.turno == lado
                && estado.fase == "apuntando" && !string.IsNullOrEmpty(estado.turno_id);
        }
        /// <summary>
        /// Practice always plays side 0; in a duel the server assigns the local side.
        /// </summary>
        int LadoLocal => enRed && partida != null ? partida.jugador_local : 0;
        float Radio => enRed && geometria != null ? geometria.radio : MotorBasquetMovil.Radio;
        /// <summary>
        /// Uses the server origin for a side only when geometry has an entry for it. Otherwise it
        /// falls back to the engine's start point for side 0 or the rival start point for any other
        /// side.
        /// </summary>
        PuntoTiro Origen(int lado) => enRed && geometria?.origenes != null
            && lado < geometria.origenes.Length && geometria.origenes[lado] != null
            ? new PuntoTiro(geometria.origenes[lado].x, geometria.origenes[lado].y)
            : (lado == 0 ? MotorBasquetMovil.Inicio : MotorBasquetMovil.InicioRival);
        /// <summary>
        /// Any side other than 1 is treated as 0, and that side's platform height limits where the
        /// throw may start.
        /// </summary>
        PuntoTiro Acotar(PuntoTiro punto)
        {
            int lado = LadoLocal == 1 ? 1 : 0;
            float plataformaY = lado == 0 ? plataformaIzquierdaY : plataformaDerechaY;
            return ReglasTiroMovil.Acotar(punto, lado, anchoCancha, Radio, plataformaY);
        }
        /// <summary>
        /// Rechecks permission because a state refresh may have arrived between release and launch.
        /// The origin is clamped before it is sent or simulated. A duel sends the turn id with the
        /// throw; practice runs it locally. Both paths refresh the view afterwards.
        /// </summary>
        void Lanzar(PuntoTiro origen, float grados, float fuerza)
        {
            if (!PuedeLanzar()) return;
            origen = Acotar(origen);
            if (enRed) cliente.LanzarBasquet(partida.id, estado.turno_id, grados, fuerza, origen.X, origen.Y);
            else practica.Lanzar(origen, grados, fuerza);
            Refrescar();
        }
        /// <summary>
        /// A drag starts only with no other finger active, a throw allowed and the press on the
        /// court. The press must also be near the droplet: within max(Radio × 2.2, 58) court units
        /// of the origin, compared by squared distance. With Radio 20 the limit is 58 (44 is too
        /// small); with Radio 30 it is 66.
        /// </summary>
        internal void ComenzarGesto(PointerEventData evento)
        {
            if (dedo != null || !PuedeLanzar() || !PuntoEnCancha(evento, out PuntoTiro punto)) return;
            var origen = Origen(LadoLocal);
            var diferencia = punto - origen;
            float radioGesto = Mathf.Max(Radio * 2.2f, 58f);
            if (diferencia.X * diferencia.X + diferencia.Y * diferencia.Y > radioGesto * radioGesto) return;
            // The first sample is the press point itself, so LeerTiro always has at least one
            // sample while dedo is set.
            dedo = evento.pointerId; ajuste = origen - punto; arrastre = origen;
            gesto.Clear(); gesto.Add(new MuestraGesto(punto, Time.unscaledTime));
        }
        /// <summary>
        /// The droplet follows the finger plus the press-time offset, clamped to the legal area.
        /// When the recent samples form a valid throw, a trajectory guide is drawn from the current
        /// velocity, the server gravity or the engine default, and the wind (practice only);
        /// otherwise the guide is hidden.
        /// </summary>
        internal void MoverGesto(PointerEventData evento)
        {
            if (dedo != evento.pointerId || !PuntoEnCancha(evento, out PuntoTiro punto)) return;
            arrastre = Acotar(punto + ajuste); RegistrarGesto(punto);
            if (LeerTiro(out float grados, out float fuerza))
                escenario.MostrarGuia(arrastre, ReglasTiroMovil.Velocidad(LadoLocal, grados, fuerza),
                    geometria?.gravedad ?? MotorBasquetMovil.Gravedad, enRed ? 0 : practica.VientoHorizontal);
            else escenario.OcultarGuia();
        }
        /// <summary>
        /// A release outside the court records nothing and throws nothing. In every case the
        /// gesture is cleared afterwards, so a rejected or failed throw does not leave the finger
        /// captured.
        /// </summary>
        internal void SoltarGesto(PointerEventData evento)
        {
            if (dedo != evento.pointerId) return;
            if (PuntoEnCancha(evento, out PuntoTiro punto))
            {
                arrastre = Acotar(punto + ajuste); RegistrarGesto(punto);
                if (LeerTiro(out float grados, out float fuerza)) Lanzar(arrastre, grados, fuerza);
            }
            CancelarGesto();
        }
        /// <summary>
        /// The throw comes from the displacement between the oldest and newest samples in the
        /// window and the time between them. Because RegistrarGesto trims old samples, this
        /// reflects the final flick rather than the whole drag.
        /// </summary>
        bool LeerTiro(out float grados, out float fuerza)
        {
            var actual = gesto[gesto.Count - 1];
            var inicial = gesto[0];
            return ReglasTiroMovil.Gesto(actual.Posicion - inicial.Posicion,
                actual.Tiempo - inicial.Tiempo, LadoLocal, out grados, out fuerza);
        }
        /// <summary>
        /// Maps a screen point to court coordinates. The point is first made local to the 3D view
        /// rect, then normalised to 0–1 viewport space and cast as a camera ray. The ray is
        /// intersected with the plane through the scene root facing its forward axis. The hit
        /// point, in the root's local space, is scaled by 100. X is centred on half the court
        /// width, and Y is measured downward from the floor constant. For example, with a court
        /// 1000 wide, a local x of -1 becomes 400.
        /// </summary>
        bool PuntoEnCancha(PointerEventData evento, out PuntoTiro punto)
        {
            punto = default;
            var pantalla = escenario.Pantalla;
            var limites = pantalla.rect;
            // A collapsed rect would divide by zero in the normalisation, and a point outside the
            // rect's plane has no local position, so both cases reject the event.
            if (limites.width <= 0 || limites.height <= 0
                || !RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    pantalla, evento.position, evento.pressEventCamera, out Vector2 puntoEnPantalla))
                return false;
            var muestraPantalla = new Vector3((puntoEnPantalla.x - limites.xMin) / limites.width,
                (puntoEnPantalla.y - limites.yMin) / limites.height);
            var rayo = escenario.Camara.ViewportPointToRay(muestraPantalla);
            var plano = new Plane(escenario.Mundo.forward, escenario.Mundo.position);
            if (!plano.Raycast(rayo, out float distancia)) return false;
            var hit = escenario.Mundo.InverseTransformPoint(rayo.GetPoint(distancia));
            punto = new PuntoTiro(anchoCancha / 2f + hit.x * 100f, MotorBasquetMovil.Suelo - hit.y * 100f);
            return true;
        }
        /// <summary>
        /// Before appending, samples are dropped from the front while more than one remains and the
        /// oldest is over 0.15 s old or the list already holds 20. Example: with samples at 1.00,
        /// 1.10 and 1.20 and a new one at 1.30, the first two are removed (0.30 and 0.20 old), 1.20
        /// is kept, and 1.30 is added.
        /// </summary>
        void RegistrarGesto(PuntoTiro punto)
        {
            float ahora = Time.unscaledTime;
            while (gesto.Count > 1 && (ahora - gesto[0].Tiempo > 0.15f || gesto.Count >= 20)) gesto.RemoveAt(0);
            gesto.Add(new MuestraGesto(punto, ahora));
        }
        void CancelarGesto()
        {
            // Null-conditional because this can run from lifecycle callbacks before the scene has
            // been built.
            dedo = null; gesto.Clear(); escenario?.OcultarGuia();
        }

        /// <summary>
        /// The mode tabs take a 44-unit strip at the top. Arena and lobby both fill the rest below
        /// a 54-unit gap; Refrescar shows only one of them.
        /// </summary>
        void CrearInterfaz(RectTransform raiz)
        {
            modos = Rectangulo(raiz, "Modos", 0, 1, 1, 1, new Vector2(0, -44), Vector2.zero);
            pestanaPractica = Boton(modos, "Práctica", 0f, 0, 0.5f, 1, Vector2.zero, new Vector2(-5, 0), () => CambiarModo(false), out _);
            pestanaRed = Boton(modos, "Duelo en clase", 0.5f, 0, 1, 1, new Vector2(5, 0), Vector2.zero, () => CambiarModo(true), out _);
            arena = Rectangulo(raiz, "Arena", 0, 0, 1, 1, Vector2.zero, new Vector2(0, -54));
            CrearArena();
            vestidor = Rectangulo(raiz, "Salas", 0, 0, 1, 1, Vector2.zero, new Vector2(0, -54));
            CrearVestidor();
        }
        /// <summary>
        /// Returns early until the arena and lobby exist, for a zero-sized rect, and when neither
        /// size nor mode changed. A real size change cancels the drag, because the screen-to-court
        /// mapping moves with the layout. Tabs are capped at 540 wide and the lobby at 660, both
        /// centred.
        /// </summary>
        void AjustarDisposicion()
        {
            if (vestidor == null || controles == null) return;
            Vector2 dimensiones = ((RectTransform)transform).rect.size;
            if (dimensiones.x <= 0 || dimensiones.y <= 0
                || (dimensiones == espacioDispuesto && enRed == modoDispuesto)) return;
            if (dimensiones != espacioDispuesto) CancelarGesto();
            espacioDispuesto = dimensiones; modoDispuesto = enRed;
            float ancho = Mathf.Min(dimensiones.x, 540f);
            var arriba = new Vector2(0.5f, 1f);
            EstiloMovil.Zona(modos, arriba, arriba,
                new Vector2(-ancho / 2f, -44f), new Vector2(ancho / 2f, 0f));
            float anchoSalas = Mathf.Min(dimensiones.x, 660f);
            EstiloMovil.Zona(vestidor, new Vector2(0.5f, 0), arriba,
                new Vector2(-anchoSalas / 2, 0), new Vector2(anchoSalas / 2, -54));
            // Wide screens put score, variants and controls in a right column, at most 315 wide,
            // next to the court. Otherwise they stack above and below it. The court and controls
            // use different heights in duel mode because the variant selector is hidden there.
            bool panel = DisposicionJuego.UsarPanelLateral(dimensiones);
            if (panel)
            {
                float anchoPanel = Mathf.Min(315f, DisposicionJuego.AnchoPanel(dimensiones.x));
                var derecha = new Vector2(1, 0.5f);
                EstiloMovil.Zona(espacioCancha, Vector2.zero, Vector2.one,
                    Vector2.zero, new Vector2(-anchoPanel - 16, 0));
                EstiloMovil.Zona(tanteador, derecha, derecha,
                    new Vector2(-anchoPanel, 103), new Vector2(0, 153));
                EstiloMovil.Zona(selectorVariantes, derecha, derecha,
                    new Vector2(-anchoPanel, 9), new Vector2(0, 95));
                EstiloMovil.Zona(controles, derecha, derecha, new Vector2(-anchoPanel, enRed ? -96 : -142),
                    new Vector2(0, enRed ? 94 : 1));
            }
            else
            {
                EstiloMovil.Zona(tanteador, Vector2.up, Vector2.one, new Vector2(0, -50), Vector2.zero);
                EstiloMovil.Zona(selectorVariantes, Vector2.up, Vector2.one, new Vector2(0, -143), new Vector2(0, -57));
                EstiloMovil.Zona(espacioCancha, Vector2.zero, Vector2.one, new Vector2(0, 134),
                    new Vector2(0, enRed ? -58 : -151));
                EstiloMovil.Zona(controles, Vector2.zero, Vector2.right, Vector2.zero, new Vector2(0, 126));
            }
        }
        /// <summary>
        /// Builds the score card, the variant grid, the aspect-locked 3D court with a transparent
        /// gesture layer on top, and the control card with status, instructions and two buttons.
        /// </summary>
        void CrearArena()
        {
            tanteador = Rectangulo(arena, "Marcador", 0, 1, 1, 1, new Vector2(0, -83), Vector2.zero);
            ColorFondo(tanteador, Tarjeta);
            marcadorLocal = Etiqueta(tanteador, "Marcas propias", "", 26, Aqua, 0, 0, 0.5f, 1);
            marcadorRival = Etiqueta(tanteador, "Marcas rival", "", 26, IndicadorRival, 0.5f, 0, 1, 1);
            DisposicionJuego.AjustarRotulo(marcadorLocal, 23, 14);
            DisposicionJuego.AjustarRotulo(marcadorRival, 23, 14);
            selectorVariantes = Rectangulo(arena, "Variantes de práctica", 0, 1, 1, 1,
                new Vector2(0, -146), new Vector2(0, -91));
            // Six buttons in two rows of three: column is i % 3 and the first three indices form
            // the top row. Inner edges get a 4-unit gap, outer edges none. The variant is copied
            // to a local so each click lambda captures its own value.
            for (int i = 0; i < variantes.Length; i++)
            {
                int columna = i % 3;
                bool arriba = i < 3;
                var variante = (VarianteBasquet)i;
                var izquierda = new Vector2(columna == 0 ? 0f : 4f, 0);
                var derecha = new Vector2(columna == 2 ? 0f : -4f, 0);
                variantes[i] = Boton(selectorVariantes, NombresVariantes[i], columna / 3f,
                    arriba ? .54f : 0, (columna + 1) / 3f, arriba ? 1 : .46f,
                    izquierda, derecha, () => CambiarVariante(variante), out _);
            }
            espacioCancha = Rectangulo(arena, "Espacio de cancha", 0, 0, 1, 1,
                new Vector2(0, 268), new Vector2(0, -156));
            var cancha = Rectangulo(espacioCancha, "Cancha", 0, 0, 1, 1, Vector2.zero, Vector2.zero);
            // Fitting the court rect to the camera's aspect keeps the rect's normalised
            // coordinates equal to viewport coordinates, which PuntoEnCancha relies on.
            var proporcion = cancha.gameObject.AddComponent<AspectRatioFitter>();
            proporcion.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            escenario = EscenarioBasquet3D.Montar(cancha);
            proporcion.aspectRatio = escenario.Camara.aspect;
            practica = new FisicaBasquet3D(escenario.Mundo, escenario.GotaIzquierda);
            // A transparent image that accepts raycasts, so pointer events land on this layer. The
            // attached EntradaCanchaMovil is given this view as Vista; ComenzarGesto, MoverGesto
            // and SoltarGesto are internal and take its PointerEventData.
            var zonaGestos = Rectangulo(cancha, "Gestos de básquet", 0, 0, 1, 1, Vector2.zero, Vector2.zero);
            ColorFondo(zonaGestos, Color.clear).raycastTarget = true;
            zonaGestos.gameObject.AddComponent<EntradaCanchaMovil>().Vista = this;
            controles = Rectangulo(arena, "Tiro", 0, 0, 1, 0, Vector2.zero, new Vector2(0, 126));
            ColorFondo(controles, Tarjeta);
            detalle = Etiqueta(controles, "Estado", "", 26, Aqua,
                0.025f, 0.72f, 0.975f, 1);
            instrucciones = Etiqueta(controles, "Instrucciones", "", 19, Secundario,
                0.035f, 0.36f, 0.965f, 0.72f);
            DisposicionJuego.AjustarRotulo(detalle, 23, 14);
            DisposicionJuego.AjustarRotulo(instrucciones, 18, 14);
            copiarCodigo = Boton(controles, "Copiar código", 0.035f, 0.04f, 0.5f, 0.35f,
                Vector2.zero, new Vector2(-4, 0), CopiarCodigo, out _);
            secundaria = Boton(controles, "Reiniciar", 0.5f, 0.04f, 0.965f, 0.35f,
                new Vector2(4, 0), Vector2.zero, AccionSecundaria, out leyendaSecundaria);
            Marcar(copiarCodigo, true);
        }
        /// <summary>
        /// The upper half of the lobby is a card with title, status text, a code input and create
        /// and join buttons. The open-game button sits below the card and is shown only when
        /// disponible is set.
        /// </summary>
        void CrearVestidor()
        {
            var panel = Rectangulo(vestidor, "Conexión del duelo", 0, 0.49f, 1, 1, Vector2.zero, Vector2.zero);
            ColorFondo(panel, Tarjeta);
            Etiqueta(panel, "Título", "Duelo en clase", 34, Aqua, 0.035f, 0.78f, 0.965f, .96f);
            detalleLobby = Etiqueta(
                panel, "Detalle", "", 23, Secundario, 0.06f, 0.39f, 0.94f, 0.78f);
            var contenedorCodigo = Rectangulo(panel, "Código de partida", 0.05f, 0.215f, 0.95f, 0.385f,
                Vector2.zero, Vector2.zero);
            var fondoCodigo = ColorFondo(contenedorCodigo, Fondo);
            fondoCodigo.raycastTarget = true;
            codigo = contenedorCodigo.gameObject.AddComponent<InputField>();
            codigo.targetGraphic = fondoCodigo;
            codigo.textComponent = Etiqueta(contenedorCodigo, "Entrada", "", 26, Texto,
                0.045f, 0, 0.955f, 1, TextAnchor.MiddleLeft);
            codigo.placeholder = Etiqueta(contenedorCodigo, "Marcador", "Código de partida", 26, Secundario,
                0.045f, 0, 0.955f, 1, TextAnchor.MiddleLeft);
            codigo.lineType = InputField.LineType.SingleLine;
            // Single-line input limited to 96 characters. Each edit clears the notice and
            // re-evaluates whether Unirme can be pressed.
            codigo.characterLimit = 96;
            codigo.onValueChanged.AddListener(_ => { avisoSala = null; RefrescarVestidor(); });
            crear = Boton(panel, "Crear partida", 0.05f, 0.035f, 0.5f, 0.195f,
                Vector2.zero, new Vector2(-5, 0), () => { avisoSala = null; cliente?.CrearBasquet(); }, out _);
            unir = Boton(panel, "Unirme", 0.5f, 0.035f, 0.95f, 0.195f,
                new Vector2(5, 0), Vector2.zero, UnirConCodigo, out _);
            Marcar(crear, true);
            abrirDisponible = Boton(vestidor, "Unirme a la partida abierta", 0f, 0.38f, 1f, 0.48f,
                Vector2.zero, new Vector2(0, -6), () =>
                { if (disponible != null) { avisoSala = null; cliente?.UnirPartida(disponible.id); } }, out leyendaDisponible);
        }
        /// <summary>
        /// Matches the trimmed input against the basketball games the client already knows,
        /// ignoring case, then joins using the server's own spelling of the id. When nothing
        /// matches it shows a notice and asks for a fresh state, so a game created moments ago can
        /// appear on the next try.
        /// </summary>
        void UnirConCodigo()
        {
            string buscado = codigo.text.Trim();
            if (cliente?.Estado?.partidas != null)
                foreach (var partida in cliente.Estado.partidas)
                    if (partida?.tipo == "basquet" && string.Equals(
                        partida.id, buscado, StringComparison.OrdinalIgnoreCase))
                    { avisoSala = null; cliente.UnirPartida(partida.id); return; }
            avisoSala = "No encontramos ese código de básquet en esta clase.";
            cliente?.Actualizar();
            RefrescarVestidor();
        }
        /// <summary>
        /// In a duel the current game is marked as closing. A finished game is simply left locally
        /// by re-choosing, which now skips it and shows the lobby. A running game is left through
        /// the server. Nothing happens while the client is busy. In practice the round restarts
        /// only if games are allowed.
        /// </summary>
        void AccionSecundaria()
        {
            CancelarGesto();
            if (enRed)
            {
                if (partida != null && !cliente.Ocupado)
                {
                    partidaQueSeCierra = partida.id;
                    if (partida.estado == "terminada") ElegirPartida();
                    else cliente.SalirPartida(partida.id);
                }
            }
            else if (JuegosPermitidos())
            {
                practica.Reiniciar();
            }
            Refrescar();
        }
        /// <summary>
        /// Only a waiting game has a code worth sharing; this matches when RefrescarArena shows the
        /// copy button.
        /// </summary>
        void CopiarCodigo()
        {
            if (enRed && partida?.estado == "esperando")
                GUIUtility.systemCopyBuffer = partida.id;
        }
        /// <summary>
        /// Practice physics and splashes run only in practice mode with games allowed. Splashes
        /// also require that the class policy allow animations whenever the client is connected.
        /// Layout is recomputed because the mode affects it. The arena appears in practice or
        /// whenever a duel game exists; otherwise the lobby is shown and refreshed.
        /// </summary>
        void Refrescar()
        {
            practica.FijarActivo(!enRed && isActiveAndEnabled && JuegosPermitidos());
            escenario.PermitirSalpicaduras(!enRed && JuegosPermitidos()
                && (cliente?.Conectado != true || cliente.Estado?.politica?.animaciones == true));
            Marcar(pestanaPractica, !enRed); Marcar(pestanaRed, enRed);
            escenario.AplicarVariante(enRed ? VarianteBasquet.Clasico : practica.Variante);
            selectorVariantes.gameObject.SetActive(!enRed);
            AjustarDisposicion();
            if (!enRed)
                for (int i = 0; i < variantes.Length; i++)
                    Marcar(variantes[i], i == (int)practica.Variante,
                        escenario.ColorGotaPractica);
            ActualizarDiana();
            bool mostrarArena = !enRed || partida != null;
            // Each SetActive call is guarded by a comparison with activeSelf, so it runs only when
            // the visible screen actually changes.
            if (arena.gameObject.activeSelf != mostrarArena) arena.gameObject.SetActive(mostrarArena);
            if (vestidor.gameObject.activeSelf == mostrarArena) vestidor.gameObject.SetActive(!mostrarArena);
            if (!mostrarArena) RefrescarVestidor();
            else { ConfigurarCancha(); RefrescarArena(); ActualizarPosiciones(); }
        }
        /// <summary>
        /// The status message follows a fixed precedence: not connected, then games blocked, then
        /// the local notice, then the client's message, then the default hint. Inputs are enabled
        /// only when connected, allowed and idle; joining additionally needs some non-empty code.
        /// </summary>
        void RefrescarVestidor()
        {
            bool conectado = cliente != null && cliente.Conectado;
            bool activo = JuegosPermitidos();
            bool libre = conectado && activo && !cliente.Ocupado;
            detalleLobby.text = !conectado ? "Conéctate a tu clase para jugar con otra gota de la misma red."
                : !activo ? "El profesor tiene el duelo en pausa o desactivado."
                : !string.IsNullOrWhiteSpace(avisoSala) ? avisoSala
                : !string.IsNullOrWhiteSpace(cliente.Mensaje) ? cliente.Mensaje
                : "Crea una partida y comparte el código, o escribe el código que te pasen.";
            codigo.interactable = libre;
            crear.interactable = libre;
            unir.interactable = libre && !string.IsNullOrWhiteSpace(codigo.text);
            bool mostrarDisponible = conectado && activo && disponible != null; abrirDisponible.gameObject.SetActive(mostrarDisponible);
            if (mostrarDisponible)
            { abrirDisponible.interactable = libre; leyendaDisponible.text = "Unirme a la partida " + disponible.id; }
        }

        /// <summary>
        /// Only reached with a non-null partida in duel mode, since Refrescar shows the arena only
        /// then. A drag is cancelled as soon as throwing stops being allowed. When the copy button
        /// is hidden, the secondary button is re-anchored to a centred, wider span.
        /// </summary>
        void RefrescarArena()
        {
            bool activo = JuegosPermitidos();
            bool puedeLanzar = PuedeLanzar();
            int lado = Mathf.Clamp(LadoLocal, 0, 1);
            int rival = 1 - lado;
            if (!puedeLanzar && dedo != null) CancelarGesto();
            bool copiable = enRed && partida.estado == "esperando";
            copiarCodigo.gameObject.SetActive(copiable);
            EstiloMovil.Zona((RectTransform)secundaria.transform,
                new Vector2(copiable ? 0.52f : 0.2f, 0.04f),
                new Vector2(copiable ? 0.965f : 0.8f, 0.35f), Vector2.zero, Vector2.zero);
            // In a duel the button needs a connected, idle client. In practice it only needs games
            // to be allowed.
            secundaria.interactable = enRed ? cliente.Conectado && !cliente.Ocupado : activo;
            leyendaSecundaria.text = !enRed ? "Reiniciar"
                : (partida.estado == "terminada" ? "Volver a salas" : "Salir de la partida");
            string guiaLocal = lado == 0
                ? "Arrastra la gotita hacia arriba y a la derecha y suelta."
                : "Arrastra la gotita hacia arriba y a la izquierda y suelta.";

            if (enRed)
            {
                marcadorLocal.text = $"Tú  {Marcador(lado)}";
                marcadorLocal.color = Aqua;
                marcadorRival.text = $"Rival  {Marcador(rival)}";
                marcadorRival.color = IndicadorRival;
                string codigoPartida = "Código " + partida.id;
                if (estado == null)
                {
                    detalle.text = partida.estado == "terminada" ? "Terminó el duelo"
                        : (activo && !partida.pausada ? "Esperando a otro alumno" : "Partida en pausa");
                    instrucciones.text = codigoPartida;
                }
                else
                {
                    // Precedence: pause, then end of the duel, then ball in flight, then whose
                    // turn it is. The instructions show the drag hint when the player can throw, a
                    // note after a scored throw outside flight, and the game code otherwise.
                    detalle.text = !activo || partida.pausada || estado.pausada ? "Partida en pausa"
                        : estado.fase == "terminado" || partida.estado == "terminada" ? "Terminó el duelo"
                        : estado.fase == "vuelo" ? "La gota va en camino"
                        : estado.turno == lado ? "Tu turno" : "Turno del rival";
                    instrucciones.text = puedeLanzar ? guiaLocal
                        : ((estado.ultimo_tiro?.enceste ?? false) && estado.fase != "vuelo"
                            ? "El último tiro entró." : codigoPartida);
                }
                // Player colors are blended 55% toward the appearance color the server sends, when
                // it parses. Basket and wind effects are practice-only, so they are turned off
                // here.
                colorPropio = ColorJugador(lado, Agua);
                colorRival = ColorJugador(rival, IndicadorRival);
                escenario.MostrarAcierto(false);
                escenario.MostrarViento(0, false);
            }
            else
            {
                RefrescarPractica(activo, guiaLocal);
                colorPropio = escenario.ColorGotaPractica;
                // The basket flash and wind indicator also respect the class animations policy
                // while connected; offline they are always allowed.
                escenario.MostrarAcierto(practica.EnVuelo && practica.Enceste
                    && (cliente?.Conectado != true || cliente.Estado?.politica?.animaciones == true));
                escenario.MostrarViento(practica.VientoHorizontal, activo && (cliente?.Conectado != true
                    || cliente.Estado?.politica?.animaciones == true));
            }
        }
        /// <summary>
        /// The right counter depends on the variant: misses and streak for Rachas, seconds and
        /// throws for Contrarreloj, throws out of the maximum otherwise. In Contrarreloj it
        /// switches to the warning color at 10 seconds or less.
        /// </summary>
        void RefrescarPractica(bool permitido, string guia)
        {
            bool contrarreloj = practica.Variante == VarianteBasquet.Contrarreloj;
            bool precision = practica.Variante == VarianteBasquet.Precision;
            bool rachas = practica.Variante == VarianteBasquet.Rachas;
            int segundos = practica.SegundosRestantes;
            bool dianaCruzada = precision && practica.DianaAtravesada;
            marcadorLocal.text = $"{practica.Puntos} puntos";
            marcadorLocal.color = escenario.ColorGotaPractica;
            marcadorRival.text = rachas ? $"{practica.Fallos}/{FisicaBasquet3D.LimiteFallosRachas} fallos  ·  Racha {practica.Racha}"
                : contrarreloj ? $"{segundos} s  ·  {practica.Tiros} tiros"
                : $"{practica.Tiros} / {MotorBasquetMovil.MaxTiros} tiros";
            marcadorRival.color = contrarreloj && segundos > 10 ? escenario.ColorGotaPractica : IndicadorRival;
            if (!permitido)
            {
                detalle.text = "Juegos en pausa";
                instrucciones.text = "El profesor controla los juegos desde el aula.";
            }
            else if (practica.Terminado)
            {
                detalle.text = contrarreloj ? "Se acabó el tiempo" : rachas ? "Tres tiros fallidos" : "Terminó la práctica";
                instrucciones.text = "Pulsa Reiniciar para jugar otra ronda.";
            }
            else
            {
                // While a round runs, the status reports a basket, a flight or a
                // crossed-but-missed target. Precision adds its own wording for the golden hoop.
                // With nothing in progress it shows the variant name.
                detalle.text = practica.Enceste ? (dianaCruzada ? "¡Canasta de precisión! +4" : $"¡Canasta! +{practica.PuntosDelTiro}")
                    : practica.EnVuelo ? (dianaCruzada ? "¡Aro dorado! Ahora encesta" : "La gota va en camino")
                    : dianaCruzada ? "Aro cruzado. Faltó encestar." : NombresVariantes[(int)practica.Variante];
                instrucciones.text = practica.Variante switch
                {
                    VarianteBasquet.Precision => "Atraviesa el aro dorado y encesta para sumar 4 puntos.",
                    VarianteBasquet.AroEstrecho => "Apunta al aro pequeño. Cada canasta vale 3 puntos.",
                    VarianteBasquet.Viento => practica.VientoHorizontal > 0
                        ? "Viento a favor. El siguiente tiro cambia de dirección."
                        : "Viento de frente. Compensa con más impulso.",
                    VarianteBasquet.Rachas => "Encesta seguido para sumar hasta 8 puntos. Tres fallos cierran la ronda.",
                    VarianteBasquet.Contrarreloj when practica.Tiros == 0 => "Desliza y suelta. El reloj empieza con tu primer tiro.",
                    _ => guia
                };
            }
        }
        /// <summary>
        /// The target is drawn only in Precision practice before the round ends. It is highlighted
        /// while a ball crossing it is still in flight.
        /// </summary>
        void ActualizarDiana()
        {
            if (!enRed && practica.Variante == VarianteBasquet.Precision && !practica.Terminado)
                escenario.MostrarDiana(practica.CentroDiana, practica.EnVuelo && practica.DianaAtravesada);
            else escenario.OcultarDiana();
        }
        /// <summary>
        /// While dragging, the local droplet is drawn at the drag point with a slight squash. In a
        /// duel, the player named in the server flight is moved to the interpolated point. In
        /// practice, a ball in flight takes its position and depth from the simulation. Both
        /// droplets are scaled by the current radius relative to the engine radius.
        /// </summary>
        void ActualizarPosiciones()
        {
            int lado = Mathf.Clamp(LadoLocal, 0, 1);
            var origen = dedo != null ? arrastre : Origen(lado);
            var rival = Origen(1 - lado);
            // The rival droplet shows only once someone has joined.
            bool rivalVisible = enRed && partida.participantes > 1;
            float profundidad = 0;
            if (enRed && estado?.vuelo?.muestras?.Length > 0)
            {
                var punto = PosicionEnVuelo(estado.vuelo,
                    JuegosPermitidos() && !partida.pausada && !estado.pausada);
                if (estado.vuelo.jugador == lado) origen = punto; else rival = punto;
            }
            else if (!enRed && practica.EnVuelo)
            {
                origen = practica.Posicion;
                profundidad = practica.Profundidad;
            }
            float escala = Radio / MotorBasquetMovil.Radio;
            var aplastamiento = dedo != null ? new Vector3(1.06f, 0.94f, 1.04f) : Vector3.one;
            escenario.PonerGota(lado, origen, profundidad, true, colorPropio, aplastamiento * escala);
            escenario.PonerGota(1 - lado, rival, 0, rivalVisible, colorRival, Vector3.one * escala);
        }
        /// <summary>
        /// A missing or short score array reads as 0 instead of failing.
        /// </summary>
        int Marcador(int lado) => estado?.puntuaciones != null && lado < estado.puntuaciones.Length
            ? estado.puntuaciones[lado] : 0;
        /// <summary>
        /// Returns the default when there is no player entry or its color string does not parse.
        /// </summary>
        Color ColorJugador(int lado, Color defecto)
        {
            if (estado?.jugadores != null && lado < estado.jugadores.Length
                    && ColorUtility.TryParseHtmlString(estado.jugadores[lado]?.apariencia?.color_hex, out Color color))
                return Color.Lerp(defecto, color, 0.55f);
            return defecto;
        }
        /// <summary>
        /// Flight time is the server's elapsed time plus local time since the snapshot, capped at
        /// the duration. It is frozen while paused. A binary search then finds the bracketing
        /// samples, assuming ascending t. Example: t = 0, 0.1, 0.2, 0.3 at time 0.25 ends with
        /// samples 2 and 3 and proportion 0.5. With one sample both ends coincide and that sample
        /// is returned.
        /// </summary>
        PuntoTiro PosicionEnVuelo(VueloBasquet vuelo, bool animar)
        {
            var muestras = vuelo.muestras;
            float tiempo = Mathf.Min(vuelo.duracion,
                vuelo.transcurrido + (animar ? Time.unscaledTime - sincronizado : 0));
            int inicio = 0, fin = muestras.Length - 1;
            while (fin - inicio > 1)
            {
                int medio = (inicio + fin) / 2;
                if (muestras[medio].t <= tiempo) inicio = medio; else fin = medio;
            }
            var desde = muestras[inicio]; var hasta = muestras[fin];
            float proporcion = Mathf.InverseLerp(desde.t, hasta.t, tiempo);
            return new PuntoTiro(Mathf.Lerp(desde.x, hasta.x, proporcion),
                Mathf.Lerp(desde.y, hasta.y, proporcion));
        }
        /// <summary>
        /// Server geometry is used only in a duel and only when width, height and radius are all
        /// positive; otherwise engine constants apply. In practice, the rival hoop width comes from
        /// the simulation, so variants can change it. Hoops and platforms are overridden only when
        /// both entries exist. The platform heights are kept for Acotar.
        /// </summary>
        void ConfigurarCancha()
        {
            var datos = enRed ? estado?.geometria : null;
            geometria = datos != null && datos.ancho > 0 && datos.alto > 0 && datos.radio > 0 ? datos : null;
            anchoCancha = geometria?.ancho ?? MotorBasquetMovil.Ancho;
            float alto = geometria?.alto ?? MotorBasquetMovil.Alto;
            float suelo = geometria?.suelo ?? MotorBasquetMovil.Suelo;
            var aroPropio = MotorBasquetMovil.AroPropio;
            var aroRival = MotorBasquetMovil.AroRival;
            float anchoPropio = MotorBasquetMovil.AnchoAro, anchoRival = enRed ? MotorBasquetMovil.AnchoAro : practica.AnchoCanasta;
            var plataformaIzquierda = new Rect(20, MotorBasquetMovil.PlataformaIzquierda, 245, 45);
            var plataformaDerecha = new Rect(735, MotorBasquetMovil.PlataformaDerecha, 245, 45);
            if (geometria?.aros?.Length >= 2 && geometria.aros[0] != null && geometria.aros[1] != null)
            {
                var aro1 = geometria.aros[0]; var aro2 = geometria.aros[1];
                aroPropio = new PuntoTiro(aro1.x, aro1.y);
                aroRival = new PuntoTiro(aro2.x, aro2.y);
                anchoPropio = aro1.ancho; anchoRival = aro2.ancho;
            }
            if (geometria?.plataformas?.Length >= 2
                && geometria.plataformas[0] != null && geometria.plataformas[1] != null)
            {
                var p1 = geometria.plataformas[0]; var p2 = geometria.plataformas[1];
                plataformaIzquierda = new Rect(p1.x, p1.y, p1.ancho, p1.alto);
                plataformaDerecha = new Rect(p2.x, p2.y, p2.ancho, p2.alto);
            }
            plataformaIzquierdaY = plataformaIzquierda.y;
            plataformaDerechaY = plataformaDerecha.y;
            escenario.Configurar(anchoCancha, alto, suelo, aroPropio, anchoPropio, aroRival,
                anchoRival, plataformaIzquierda, plataformaDerecha);
        }

        /// <summary>
        /// Labels have rich text turned off and ignore raycasts, so they never block the buttons or
        /// the gesture layer under them.
        /// </summary>
        Text Etiqueta(RectTransform padre, string nombre, string texto, int tamaño, Color color,
            float xMin, float yMin, float xMax, float yMax, TextAnchor alineacion = TextAnchor.MiddleCenter)
        {
            var rect = Rectangulo(padre, nombre, xMin, yMin, xMax, yMax, Vector2.zero, Vector2.zero);
            var etiqueta = rect.gameObject.AddComponent<Text>(); etiqueta.font = fuente; etiqueta.fontSize = tamaño;
            etiqueta.color = color; etiqueta.alignment = alineacion; etiqueta.supportRichText = false;
            etiqueta.raycastTarget = false; etiqueta.text = texto;
            return etiqueta;
        }
        /// <summary>
        /// The label is created as the first child of the button's rect, which Marcar depends on
        /// when it fetches GetChild(0). The click wraps the action in a lambda, and the caption
        /// also names the GameObject.
        /// </summary>
        Button Boton(RectTransform padre, string texto, float xMin, float yMin,
            float xMax, float yMax, Vector2 inferior, Vector2 superior, Action acción, out Text leyenda)
        {
            var rect = Rectangulo(padre, texto, xMin, yMin, xMax, yMax, inferior, superior);
            var imagen = ColorFondo(rect, Tarjeta); imagen.raycastTarget = true;
            var botón = rect.gameObject.AddComponent<Button>(); botón.targetGraphic = imagen;
            var colores = botón.colors;
            colores.highlightedColor = new Color(.88f, .97f, 1f); colores.pressedColor = new Color(.72f, .87f, .91f);
            colores.disabledColor = new Color(.6f, .63f, .66f); botón.colors = colores;
            botón.onClick.AddListener(() => acción());
            leyenda = Etiqueta(rect, "Texto", texto, 23, Texto, 0.02f, 0, 0.98f, 1);
            leyenda.fontStyle = FontStyle.Bold;
            DisposicionJuego.AjustarRotulo(leyenda, 21, 14);
            return botón;
        }
        /// <summary>
        /// A selected button is filled with the accent (Aqua by default) and gets dark text; an
        /// unselected one is dark with light text.
        /// </summary>
        static void Marcar(Button botón, bool seleccionado, Color? acento = null)
        {
            botón.image.color = seleccionado ? (acento ?? Aqua) : Fondo;
            botón.transform.GetChild(0).GetComponent<Text>().color = seleccionado ? Fondo : Texto;
        }
        static Image ColorFondo(RectTransform rect, Color color)
        {
            var imagen = rect.gameObject.AddComponent<Image>();
            imagen.color = color; imagen.raycastTarget = false; return imagen;
        }
        /// <summary>
        /// Creates a UI object anchored to the given fraction of its parent, with pixel offsets for
        /// the lower-left and upper-right corners. Parenting with worldPositionStays false keeps
        /// the anchors and offsets exactly as set.
        /// </summary>
        static RectTransform Rectangulo(RectTransform padre, string nombre,
            float xMin, float yMin, float xMax, float yMax, Vector2 inferior, Vector2 superior)
        {
            var objeto = new GameObject(nombre, typeof(RectTransform));
            var rect = (RectTransform)objeto.transform;
            rect.SetParent(padre, false);
            rect.anchorMin = new Vector2(xMin, yMin); rect.anchorMax = new Vector2(xMax, yMax);
            rect.offsetMin = inferior; rect.offsetMax = superior;
            return rect;
        }
    }
}
