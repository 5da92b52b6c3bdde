/*
 * Keeps a Unity client connected to a class server over HTTP. Conectar checks an invitation and
 * probes /health, /api/clase and /aula/estado before it adopts the server, then Update polls the
 * state on a timer while actions, submissions, tutor jobs and the race and table games post to
 * their own routes. Every request goes through the Enviar coroutine, which tracks it on one of
 * four channels (main, state, race, table) so each can be aborted on its own; the main channel is
 * guarded by operacion and Ocupado. RegistrarFalloRed turns unreachable, 401 and redirect replies
 * into loss of the confirmed connection, and a shared sequence number keeps a late reply from
 * replacing newer state. Listeners learn of changes through Cambiado, CarreraCambiada and
 * MesaCambiada.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

namespace TaldaLia
{
public sealed class ClienteAula : MonoBehaviour
{
    /// <summary>
    /// Minimum gap in unscaled seconds between table polls, also reused for race polls; a poll
    /// started at 10.00 allows the next one from 10.09.
    /// </summary>
    private const float IntervaloMesa = 0.09f;
    private Coroutine operacionMesa;
    private UnityWebRequest peticionMesa;
    private string salaMesa;
    /// <summary>
    /// Latest table target set by MoverMesa, waiting for the next VigilarMesa poll; a newer target
    /// overwrites an unsent one, and taking it clears the field.
    /// </summary>
    private Vector2? movimientoMesa;
    private float proximaMesa;
    /// <summary>
    /// Throttle in realtime seconds between state polls started through Actualizar.
    /// </summary>
    private const float IntervaloEstado = 0.65f;
    /// <summary>
    /// Update starts a state poll once this many seconds have passed since the last one began.
    /// </summary>
    private const double IntervaloVigilancia = 2;
    /// <summary>
    /// A successful state reply keeps ConexionVigente true for this many seconds; confirmed at
    /// 100.0, it lapses at 105.0 unless another success arrives.
    /// </summary>
    private const double VigenciaEstado = 5;
    /// <summary>
    /// Timeout in seconds for state requests, shorter than the general one below.
    /// </summary>
    private const int EsperaEstado = 3;
    private const int EsperaRed = 8;

    private Uri servidor;
    /// <summary>
    /// Session id in GUID "N" form (32 hex digits, no dashes). It travels as a header and in query
    /// strings or bodies, and since it has only hex digits it is concatenated into URLs without
    /// escaping.
    /// </summary>
    private string sesion = Guid.NewGuid().ToString("N");
    private string clave;
    /// <summary>
    /// Main channel: one coroutine and its request at a time, shared by actions, connection,
    /// submissions, tutor and submission reads.
    /// </summary>
    private Coroutine operacion;
    private UnityWebRequest peticionActiva;
    private Coroutine operacionEstado;
    private UnityWebRequest peticionEstado;
    private Coroutine operacionCarrera;
    private UnityWebRequest peticionCarrera;
    private string salaCarrera;
    private string giroCarrera;
    private float proximaCarrera;
    /// <summary>
    /// Realtime at which Actualizar may start the next state poll; zero lets the next call through
    /// at once.
    /// </summary>
    private double proximaActualizacion;
    /// <summary>
    /// Realtime at which Update triggers a poll; RegistrarFalloRed zeroes it to force a check on
    /// the next frame.
    /// </summary>
    private double proximaVigilancia;
    private double estadoConfirmadoHasta;
    private bool estadoConfirmado;
    /// <summary>
    /// When set, the next state poll raises Cambiado even if nothing changed, and Enviar skips the
    /// identical-JSON shortcut so the reply is parsed.
    /// </summary>
    private bool notificarFinConsulta;
    /// <summary>
    /// Counter shared by state polls and actions; each request takes the next number when it
    /// starts.
    /// </summary>
    private int solicitudEstado;
    /// <summary>
    /// Number of the request whose state is currently published; replies with a lower number are
    /// discarded.
    /// </summary>
    private int estadoPublicado;
    /// <summary>
    /// Raw JSON of the last state published from a poll. Publishing from an action clears it, so
    /// the poll after an action always parses its reply.
    /// </summary>
    private string jsonEstadoPublicado;
    /// <summary>
    /// Mensaje shows avisoRed whenever it is non-empty, otherwise this activity text.
    /// </summary>
    private string mensajeActividad = "";
    private string avisoRed = "";
    /// <summary>
    /// Question ids produced by tutor jobs, answered through EsConsultaDelTutor and cleared on
    /// disconnect.
    /// </summary>
    private readonly HashSet<string> consultasTutor = new HashSet<string>();
    /// <summary>
    /// Submission state read by the UI. Reads of the list and of one item use the main channel
    /// without setting Ocupado; only sending sets it.
    /// </summary>
    internal ListaEntregasAula ListaEntregas { get; private set; }
    internal EntregaAula DetalleEntrega { get; private set; }
    internal AdjuntoEntrega BorradorEntrega { get; set; }
    internal string AvisoListaEntregas { get; private set; }
    internal string AvisoEnvioEntrega { get; private set; }
    internal string AvisoDetalleEntrega { get; private set; }
    internal string UltimaEntregaEnviada { get; private set; }
    internal bool EnviandoEntrega { get; private set; }
    /// <summary>
    /// A null AvisoBloqueoAula means Estado.politica.aula_activa was true, so Estado and politica
    /// are non-null and the short-circuit never reads politica on a null Estado.
    /// </summary>
    internal bool PuedeGestionarEntregas =>
        AvisoBloqueoAula == null && Estado.politica.entregas;

    /// <summary>
    /// Starts a list read on the main channel and returns false when refused. It refuses while
    /// anything else holds operacion, and since it leaves Ocupado false, Actualizando reports it.
    /// </summary>
    internal bool ActualizarEntregas()
    {
        if (!PuedeGestionarEntregas || !isActiveAndEnabled || operacion != null)
        {
            return false;
        }
        operacion = StartCoroutine(ConsultarListaEntregas());
        return true;
    }

    private IEnumerator ConsultarListaEntregas()
    {
        var respuesta = new Respuesta<ListaEntregasAula>();
        // No body, so Enviar issues a GET with the default timeout.
        yield return Enviar(servidor, "/api/entregas", clave, sesion, null, respuesta);
        ListaEntregas = respuesta.Valor;
        // A 404 gets its own message about the teacher's program; any other missing value uses the
        // server or network error or a fallback, and success clears the notice. ListaEntregas is
        // overwritten with null on failure.
        AvisoListaEntregas = respuesta.Codigo == 404 ?
            "Pide al profesor que abra la versión 2.28 o posterior para consultar tus entregas." :
            respuesta.Valor == null ?
            respuesta.Error ?? "No se pudieron consultar tus entregas." :
            null;
        // The loss flag returned here is not needed, because TerminarLecturaEntrega raises
        // Cambiado anyway.
        RegistrarFalloRed(respuesta);
        TerminarLecturaEntrega();
    }

    internal bool ConsultarEntrega(string id)
    {
        // The id must pass IdentificadorEntregaValido, so only 32 lowercase hex characters are
        // ever appended to the request path.
        if (!PuedeGestionarEntregas || !isActiveAndEnabled || operacion != null ||
            !IdentificadorEntregaValido(id))
        {
            return false;
        }
        operacion = StartCoroutine(LeerEntrega(id));
        return true;
    }

    private IEnumerator LeerEntrega(string id)
    {
        var respuesta = new Respuesta<EntregaAula>();
        yield return Enviar(servidor, "/api/entregas/" + id, clave, sesion, null, respuesta);
        // The detail is kept only when the reply's id equals the requested one; a mismatched or
        // missing reply clears it and shows an error.
        DetalleEntrega = respuesta.Valor?.id == id ? respuesta.Valor : null;
        AvisoDetalleEntrega = DetalleEntrega == null ?
            respuesta.Error ?? "No se pudo consultar el trabajo." : null;
        RegistrarFalloRed(respuesta);
        TerminarLecturaEntrega();
    }

    /// <summary>
    /// Releases only operacion: reads never set Ocupado, so it stays as it was.
    /// </summary>
    private void TerminarLecturaEntrega()
    {
        operacion = null;
        Cambiado?.Invoke();
    }

    /// <summary>
    /// Needs a loaded list, an idle main channel, a draft and a non-blank profile alias. It marks
    /// both EnviandoEntrega and Ocupado and returns false when it does not start.
    /// </summary>
    internal bool EnviarEntrega()
    {
        var adjunto = BorradorEntrega;
        string alias = Estado?.perfil?.alias;
        if (!PuedeGestionarEntregas || ListaEntregas == null ||
            !isActiveAndEnabled || Ocupado || adjunto == null ||
            string.IsNullOrWhiteSpace(alias))
        {
            return false;
        }
        // With Ocupado false here, the only main-channel work this can stop is a background
        // submission read.
        CancelarOperacion();
        AvisoEnvioEntrega = null;
        UltimaEntregaEnviada = null;
        EnviandoEntrega = Ocupado = true;
        var solicitud = new SolicitudEntregaAula
        {
            alumno = alias,
            nombre = adjunto.Nombre,
            contenido_base64 = Convert.ToBase64String(adjunto.Contenido),
            lenguaje = adjunto.Lenguaje,
            formato_revision = adjunto.FormatoRevision,
            solicitud_id = adjunto.Id
        };
        // Newtonsoft with NullValueHandling.Ignore leaves out null fields; for example, a null
        // Lenguaje omits the lenguaje key instead of sending null.
        string json = JsonConvert.SerializeObject(
            solicitud, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });
        operacion = StartCoroutine(SubirEntrega(json));
        Cambiado?.Invoke();
        return true;
    }

    private IEnumerator SubirEntrega(string json)
    {
        var respuesta = new Respuesta<EntregaAula>();
        // POST with a 30-second timeout instead of the default 8.
        yield return Enviar(servidor, "/api/entregas", clave, sesion, json, respuesta, false, 30);
        EnviandoEntrega = false;
        // Success is judged by a valid 32-hex id in the reply. The draft is then dropped and the
        // id kept; on failure the draft stays so the same attachment can be sent again.
        if (IdentificadorEntregaValido(respuesta.Valor?.id))
        {
            DetalleEntrega = respuesta.Valor;
            BorradorEntrega = null;
            UltimaEntregaEnviada = respuesta.Valor.id;
        }
        else
        {
            AvisoEnvioEntrega = respuesta.Error ??
                "No se confirmó la entrega. Puedes reintentar el envío.";
            RegistrarFalloRed(respuesta);
        }
        CerrarOperacion();
    }

    /// <summary>
    /// Replaces the draft (null clears it) and clears the previous send result; ignored while
    /// submissions are not allowed.
    /// </summary>
    internal void SeleccionarAdjunto(AdjuntoEntrega adjunto)
    {
        if (!PuedeGestionarEntregas)
        {
            return;
        }
        BorradorEntrega = adjunto;
        AvisoEnvioEntrega = null;
        UltimaEntregaEnviada = null;
        Cambiado?.Invoke();
    }

    private void LimpiarEntregas()
    {
        ListaEntregas = null;
        DetalleEntrega = null;
        BorradorEntrega = null;
        AvisoListaEntregas = AvisoEnvioEntrega = AvisoDetalleEntrega =
            UltimaEntregaEnviada = null;
        EnviandoEntrega = false;
    }

    /// <summary>
    /// Accepts exactly 32 characters in 0-9 or a-f. Uppercase hex fails, and a null id fails
    /// because null?.Length compared with 32 is false.
    /// </summary>
    internal static bool IdentificadorEntregaValido(string id)
    {
        if (id?.Length != 32) return false;
        foreach (char c in id)
        {
            if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
        }
        return true;
    }
    internal VistaMesaAula MesaEnVivo { get; private set; }
    internal string AvisoMesa { get; private set; }
    /// <summary>
    /// Raised after every finished table exchange that still belongs to the watched game, whether
    /// or not it succeeded.
    /// </summary>
    internal event Action MesaCambiada;
    /// <summary>
    /// Sends only when ModoMesa.Buscar returns a non-null value for the type.
    /// </summary>
    internal void CrearMesa(string tipo)
    {
        if (ModoMesa.Buscar(tipo) != null)
        {
            Hacer(new AccionCrearPartida { accion = "crear_partida", tipo = tipo });
        }
    }
    /// <summary>
    /// Each call either does nothing or starts one exchange. A different id stops the previous
    /// table first. Calls are dropped while an exchange runs, while the main channel is Ocupado,
    /// before proximaMesa, or once the game reports "terminada"; a block or empty id stops
    /// watching.
    /// </summary>
    internal void VigilarMesa(string partidaId)
    {
        if (AvisoBloqueoAula != null || !isActiveAndEnabled ||
            string.IsNullOrEmpty(partidaId))
        {
            DetenerMesa();
            return;
        }
        if (salaMesa != partidaId)
        {
            DetenerMesa();
            salaMesa = partidaId;
        }
        if (operacionMesa != null || Ocupado || Time.unscaledTime < proximaMesa ||
            MesaEnVivo?.partida?.estado == "terminada")
        {
            return;
        }
        // A pending target is sent only when games are not blocked; it is cleared in both cases,
        // so a blocked move is discarded rather than deferred.
        var movimiento = AvisoBloqueoJuegos == null ? movimientoMesa : null;
        movimientoMesa = null;
        proximaMesa = Time.unscaledTime + IntervaloMesa;
        operacionMesa = StartCoroutine(IntercambiarMesa(partidaId, movimiento));
    }
    /// <summary>
    /// Only stores the target for the next VigilarMesa poll, and only for the game being watched;
    /// NaN or infinite coordinates are ignored.
    /// </summary>
    internal void MoverMesa(string partidaId, Vector2 objetivo)
    {
        if (AvisoBloqueoJuegos != null || !isActiveAndEnabled ||
            salaMesa != partidaId || !Finito(objetivo.x) || !Finito(objetivo.y))
        {
            return;
        }
        movimientoMesa = objetivo;
    }
    /// <summary>
    /// Enviar's finally block disposes a request only while the channel field still holds it, so
    /// clearing the field before Abort leaves disposal to this method. Resetting proximaMesa lets a
    /// new watch poll at once.
    /// </summary>
    internal void DetenerMesa()
    {
        var peticion = peticionMesa;
        peticionMesa = null;
        peticion?.Abort();
        if (operacionMesa != null) StopCoroutine(operacionMesa);
        peticion?.Dispose();
        operacionMesa = null;
        salaMesa = AvisoMesa = null;
        movimientoMesa = null;
        proximaMesa = 0;
        MesaEnVivo = null;
    }
    /// <summary>
    /// With a target, POSTs a JSON body; without one, GETs with the session and the escaped game id
    /// in the query.
    /// </summary>
    private IEnumerator IntercambiarMesa(string partidaId, Vector2? movimiento)
    {
        string ruta = "/aula/mesa";
        string json = null;
        if (movimiento != null)
        {
            Vector2 objetivo = movimiento.Value;
            json = JsonUtility.ToJson(new EntradaMesa
            {
                sesion = sesion,
                partida_id = partidaId,
                x = objetivo.x,
                y = objetivo.y
            });
        }
        else
        {
            ruta += "?sesion=" + sesion + "&partida_id=" +
                Uri.EscapeDataString(partidaId);
        }
        var respuesta = new Respuesta<VistaMesaAula>();
        // canalMesa forces the 2-second timeout and tracks the request in peticionMesa.
        yield return Enviar(servidor, ruta, clave, sesion, json, respuesta, false, EsperaRed, true);
        operacionMesa = null;
        // If DetenerMesa ran or another game is now watched, the reply is dropped without
        // notifying.
        if (salaMesa != partidaId) yield break;
        // A view is accepted only when its game id matches and it carries a policy; anything else
        // counts as a failure.
        if (respuesta.Valor?.partida?.id == partidaId && respuesta.Valor.politica != null)
        {
            MesaEnVivo = respuesta.Valor;
            AvisoMesa = null;
        }
        else
        {
            AvisoMesa = respuesta.Error ?? "El aula no pudo actualizar la mesa.";
            movimientoMesa = null;
            // After a failure the next poll waits 0.45 s instead of 0.09 s, and a pending move is
            // thrown away.
            proximaMesa = Time.unscaledTime + .45f;
        }
        // Cambiado fires only when RegistrarFalloRed reports that a confirmed connection was just
        // lost; MesaCambiada fires on every finished exchange.
        if (RegistrarFalloRed(respuesta)) Cambiado?.Invoke();
        MesaCambiada?.Invoke();
    }

    /// <summary>
    /// True while the main channel holds an action, connection, submission or tutor request; Hacer,
    /// Conectar and the race and table polls all wait on it.
    /// </summary>
    public bool Ocupado { get; private set; }
    /// <summary>
    /// &amp;&amp; binds tighter than ||: true during a state poll, or while the main channel runs
    /// work that does not hold Ocupado, such as submission reads.
    /// </summary>
    public bool Actualizando => operacionEstado != null || operacion != null && !Ocupado;
    public bool Conectado => servidor != null;
    /// <summary>
    /// Needs both the flag and an unexpired window; Update clears the flag once the window ends.
    /// </summary>
    internal bool ConexionVigente => Conectado && estadoConfirmado &&
        Time.realtimeSinceStartupAsDouble < estadoConfirmadoHasta;
    public string Mensaje => string.IsNullOrEmpty(avisoRed) ? mensajeActividad : avisoRed;
    public EstadoAula Estado { get; private set; }
    public event Action Cambiado;
    internal TrabajoTutorAula TrabajoTutor { get; private set; }
    internal string ErrorTutor { get; private set; }
    internal bool EnviandoTutor { get; private set; }
    /// <summary>
    /// Queued or under review; while true, PreguntarTutor refuses a new question and ConsultarTutor
    /// may poll.
    /// </summary>
    internal bool TutorEnCurso =>
        TrabajoTutor?.estado == "en_cola" || TrabajoTutor?.estado == "revisando";

    internal bool PuedeConsultarTutor => AvisoBloqueoAula == null && Estado.politica.consultas;
    /// <summary>
    /// Checks run in order and the first failing one supplies the text: no server, no fresh
    /// confirmation, profile missing or not enabled, class closed. Null means every check passed;
    /// actions, submissions, tutor, race and table all depend on it.
    /// </summary>
    internal string AvisoBloqueoAula
    {
        get
        {
            if (!Conectado) return "Conéctate al servidor del profesor para usar TaldaLia.";
            if (!ConexionVigente) return "Esperando conexión con el servidor del profesor.";
            if (Estado?.perfil?.habilitado != true)
            {
                return "El profesor pausó tu acceso al aula.";
            }
            return Estado?.politica?.aula_activa != true ?
                "El profesor cerró el aula temporalmente." : null;
        }
    }
    /// <summary>
    /// Adds two game checks after the class checks; Estado.politica is dereferenced only after
    /// juegos was true, which proves it non-null.
    /// </summary>
    internal string AvisoBloqueoJuegos
    {
        get
        {
            string avisoAula = AvisoBloqueoAula;
            return avisoAula ??
                (Estado?.politica?.juegos != true ? "El profesor desactivó los juegos." :
                Estado.politica.pausa_juegos ? "El profesor pausó los juegos." : null);
        }
    }

    internal VistaCarreraAula Carrera { get; private set; }
    internal string AvisoCarrera { get; private set; }
    internal event Action CarreraCambiada;

    /// <summary>
    /// Takes effect only while disconnected and idle. The value must parse in GUID "N" form, so a
    /// dashed id is refused; the empty GUID is refused too, and the stored value is the normalized
    /// "N" text.
    /// </summary>
    internal void UsarSesionInstalacion(string identificador)
    {
        if (!Conectado && !Ocupado && Guid.TryParseExact(identificador, "N", out var guid) &&
            guid != Guid.Empty)
        {
            sesion = guid.ToString("N");
        }
    }

    /// <summary>
    /// All outputs start as null, so a false return leaves them null. A null block notice implies
    /// Conectado, so servidor is set when it is read.
    /// </summary>
    internal bool DatosVerificacionFlotante(out string direccion, out string claveClase,
        out string sesionAula)
    {
        direccion = claveClase = sesionAula = null;
        if (AvisoBloqueoAula != null) return false;
        direccion = servidor.AbsoluteUri;
        claveClase = clave;
        sesionAula = sesion;
        return true;
    }

    /// <summary>
    /// A constant true, so the plain-HTTP check in Conectar never rejects a destination.
    /// </summary>
    internal static bool PermiteHttpLocal => true;

    public static bool TryLeerInvitacion(string texto, out string direccion, out string clave)
    {
        return DireccionAula.TryLeerInvitacion(texto, out direccion, out clave);
    }

    /// <summary>
    /// Validation failures only show a notice and leave any current connection in place. Past
    /// validation the old connection is torn down, Ocupado stays set until AbrirConexion ends, and
    /// Conectado stays false until the probes succeed.
    /// </summary>
    public void Conectar(string direccion, string claveClase, string nombre = null,
        string codigoSelmelio = null)
    {
        if (!isActiveAndEnabled || Ocupado) return;
        if (!DireccionAula.TryLeer(direccion, out var destino))
        {
            MostrarAviso("Escribe el enlace HTTPS o la dirección local que compartió el profesor.");
            return;
        }
        if (destino.Scheme == Uri.UriSchemeHttp && !PermiteHttpLocal)
        {
            MostrarAviso("Usa una invitación HTTPS o pide al profesor la versión de aula para su red local.");
            return;
        }
        // Trimmed before validation, so a pasted key with surrounding spaces is accepted.
        claveClase = claveClase?.Trim();
        if (!DireccionAula.ClaveValida(claveClase))
        {
            MostrarAviso("Revisa la clave de clase de la invitación.");
            return;
        }
        CancelarOperacion();
        // Stops the state, race and table polls and clears all session data, so no reply from the
        // previous server can land after this.
        LimpiarConexion();
        Ocupado = true;
        mensajeActividad = "Conectando con el aula…";
        operacion = StartCoroutine(AbrirConexion(
            destino, claveClase, nombre, codigoSelmelio));
        Cambiado?.Invoke();
    }

    public void Desconectar()
    {
        CancelarOperacion();
        LimpiarConexion();
        Cambiado?.Invoke();
    }

    public void Actualizar() => Actualizar(false);

    /// <summary>
    /// With a poll in flight, the call only adds its notify request. Otherwise the throttle
    /// applies: a poll started at 10.0 blocks new ones until 10.65, and Update's next watch is at
    /// 12.0.
    /// </summary>
    internal void Actualizar(bool notificarSiIgual)
    {
        double ahora = Time.realtimeSinceStartupAsDouble;
        if (!isActiveAndEnabled || !Conectado) return;
        if (operacionEstado != null)
        {
            // OR keeps an earlier request to notify from being erased by a later call that passes
            // false.
            notificarFinConsulta |= notificarSiIgual;
            return;
        }
        if (ahora < proximaActualizacion) return;
        notificarFinConsulta = notificarSiIgual;
        proximaActualizacion = ahora + IntervaloEstado;
        proximaVigilancia = ahora + IntervaloVigilancia;
        operacionEstado = StartCoroutine(ConsultarEstado());
    }

    /// <summary>
    /// Runs every frame while connected. An expired confirmation is dropped once, with a single
    /// Cambiado, and a due watch calls Actualizar, whose own throttle still applies.
    /// </summary>
    private void Update()
    {
        if (!Conectado) return;
        if (estadoConfirmado && !ConexionVigente)
        {
            estadoConfirmado = false;
            Cambiado?.Invoke();
        }
        if (Time.realtimeSinceStartupAsDouble >= proximaVigilancia) Actualizar();
    }

    public void Responder(string retoId, int opcion)
    {
        // Negative option indexes are ignored.
        if (string.IsNullOrEmpty(retoId) || opcion < 0) return;
        Hacer(new RespuestaOpcion { accion = "responder_reto", reto_id = retoId, respuesta = opcion });
    }

    public void Responder(string retoId, string respuesta)
    {
        if (string.IsNullOrEmpty(retoId) || string.IsNullOrWhiteSpace(respuesta)) return;
        Hacer(new RespuestaCorta { accion = "responder_reto", reto_id = retoId, respuesta = respuesta.Trim() });
    }

    public void PedirPista(string retoId)
    {
        if (string.IsNullOrEmpty(retoId)) return;
        Hacer(new AccionReto { accion = "pedir_pista", reto_id = retoId });
    }

    public void ComprarArticulo(string articulo)
    {
        if (string.IsNullOrEmpty(articulo)) return;
        Hacer(new AccionCompra { accion = "comprar", articulo = articulo });
    }

    public void EquiparAccesorio(string tipo, string articulo)
    {
        // Only the three slot names pass; only a null articulo is refused, so an empty string is
        // still sent.
        if (articulo == null || tipo != "capa" && tipo != "lentes" && tipo != "bigote") return;
        Hacer(new AccionVestuario { accion = "equipar", articulo = articulo, tipo = tipo });
    }

    public void ElegirColor(string colorId)
    {
        if (string.IsNullOrEmpty(colorId)) return;
        Hacer(new AccionColor { accion = "elegir_color", color_id = colorId });
    }

    /// <summary>
    /// The question is trimmed and must be 1 to 12000 characters, with no job queued or under
    /// review and an idle main channel. Returns true when sent; the previous job and error are
    /// cleared first.
    /// </summary>
    internal bool PreguntarTutor(string pregunta, string lenguaje)
    {
        pregunta = pregunta?.Trim();
        if (!PuedeConsultarTutor || !isActiveAndEnabled || Ocupado || TutorEnCurso ||
            string.IsNullOrWhiteSpace(pregunta) || pregunta.Length > 12000 ||
            string.IsNullOrEmpty(lenguaje))
        {
            return false;
        }
        CancelarOperacion();
        TrabajoTutor = null;
        ErrorTutor = null;
        EnviandoTutor = Ocupado = true;
        string json = JsonUtility.ToJson(new SolicitudTutor
        {
            pregunta = pregunta,
            lenguaje = lenguaje
        });
        operacion = StartCoroutine(EnviarTrabajoTutor("/api/tutor", json));
        Cambiado?.Invoke();
        return true;
    }

    /// <summary>
    /// Polls the current job by its id on the main channel and holds Ocupado until the reply. The
    /// id was checked by IdentificadorTutorValido when stored, so the path gets only letters,
    /// digits, '_' and '-'.
    /// </summary>
    internal void ConsultarTutor()
    {
        if (!PuedeConsultarTutor || !isActiveAndEnabled || operacion != null || !TutorEnCurso)
        {
            return;
        }
        Ocupado = true;
        operacion = StartCoroutine(EnviarTrabajoTutor("/api/tutor/" + TrabajoTutor.id, null));
    }

    internal bool EsConsultaDelTutor(string id) => consultasTutor.Contains(id);

    /// <summary>
    /// Used both to submit a question (with json) and to poll a job (GET). A reply is kept only
    /// with a valid id and one of four known states; anything else clears the job.
    /// </summary>
    private IEnumerator EnviarTrabajoTutor(string ruta, string json)
    {
        var respuesta = new Respuesta<TrabajoTutorAula>();
        yield return Enviar(servidor, ruta, clave, sesion, json, respuesta);
        EnviandoTutor = Ocupado = false;
        operacion = null;
        var trabajo = respuesta.Valor;
        if (trabajo != null && IdentificadorTutorValido(trabajo.id) &&
            (trabajo.estado == "en_cola" || trabajo.estado == "revisando" ||
             trabajo.estado == "completo" || trabajo.estado == "error"))
        {
            TrabajoTutor = trabajo;
            ErrorTutor = null;
            // A valid question id in the result is remembered, and zeroing the throttle makes
            // Actualizar poll state immediately.
            if (IdentificadorTutorValido(trabajo.resultado?.pregunta_id))
            {
                consultasTutor.Add(trabajo.resultado.pregunta_id);
                proximaActualizacion = 0;
                Actualizar();
            }
        }
        else
        {
            TrabajoTutor = null;
            ErrorTutor = respuesta.Error ?? "El aula no devolvió una respuesta válida.";
            RegistrarFalloRed(respuesta);
            // A 401 or 403 also forces an immediate state poll; a 403 replaces the error with the
            // restricted-questions text.
            if (respuesta.Codigo == 401 || respuesta.Codigo == 403)
            {
                ErrorTutor = respuesta.Codigo == 403 ?
                    "El profesor tiene restringidas las consultas en este momento." : ErrorTutor;
                proximaActualizacion = 0;
                Actualizar();
            }
        }
        Cambiado?.Invoke();
    }

    /// <summary>
    /// Accepts 16 to 80 ASCII letters, digits, '_' or '-'; a 15-character id or one containing a
    /// space fails.
    /// </summary>
    private static bool IdentificadorTutorValido(string id)
    {
        if (id == null || id.Length < 16 || id.Length > 80) return false;
        foreach (char caracter in id)
        {
            if ((caracter < 'a' || caracter > 'z') && (caracter < 'A' || caracter > 'Z') &&
                (caracter < '0' || caracter > '9') && caracter != '_' && caracter != '-')
            {
                return false;
            }
        }
        return true;
    }

    public void CrearBasquet()
    {
        Hacer(new AccionCrearPartida { accion = "crear_partida", tipo = "basquet" });
    }

    public void CrearEstelas()
    {
        Hacer(new AccionCrearPartida { accion = "crear_partida", tipo = "estelas" });
    }

    internal void CrearCarrera()
    {
        Hacer(new AccionCrearPartida { accion = "crear_partida", tipo = "manzanas" });
    }

    /// <summary>
    /// Same pattern as VigilarMesa, with one difference: a pending turn skips the interval wait,
    /// though it still waits for a running exchange or an Ocupado main channel. A game reported
    /// "terminada" is no longer polled.
    /// </summary>
    internal void VigilarCarrera(string partidaId)
    {
        if (AvisoBloqueoAula != null || !isActiveAndEnabled || string.IsNullOrEmpty(partidaId))
        {
            DetenerCarrera();
            return;
        }
        if (salaCarrera != partidaId)
        {
            DetenerCarrera();
            salaCarrera = partidaId;
        }
        if (operacionCarrera != null || Ocupado || Time.unscaledTime < proximaCarrera && giroCarrera == null)
        {
            return;
        }
        if (Carrera?.partida?.estado == "terminada") return;
        // A turn is sent only when games are not blocked, and it is cleared in both cases.
        string giro = AvisoBloqueoJuegos == null ? giroCarrera : null;
        giroCarrera = null;
        proximaCarrera = Time.unscaledTime + IntervaloMesa;
        operacionCarrera = StartCoroutine(IntercambiarCarrera(partidaId, giro));
    }

    /// <summary>
    /// Accepts one of four directions for the watched game, stores it and tries to send at once; if
    /// an exchange is running, it waits for the next VigilarCarrera call.
    /// </summary>
    internal void GirarCarrera(string partidaId, string direccion)
    {
        if (AvisoBloqueoJuegos != null || string.IsNullOrEmpty(partidaId) ||
            salaCarrera != partidaId || direccion != "arriba" &&
            direccion != "derecha" && direccion != "abajo" && direccion != "izquierda")
        {
            return;
        }
        giroCarrera = direccion;
        VigilarCarrera(partidaId);
    }

    /// <summary>
    /// Same teardown order as DetenerMesa, so the request is disposed here and not in Enviar's
    /// finally.
    /// </summary>
    internal void DetenerCarrera()
    {
        var peticion = peticionCarrera;
        peticionCarrera = null;
        if (peticion != null) peticion.Abort();
        if (operacionCarrera != null) StopCoroutine(operacionCarrera);
        peticion?.Dispose();
        operacionCarrera = null;
        salaCarrera = giroCarrera = AvisoCarrera = null;
        proximaCarrera = 0;
        Carrera = null;
    }

    /// <summary>
    /// A poll GETs with the query string; a turn POSTs JSON. canalCarrera gives the 2-second
    /// timeout.
    /// </summary>
    private IEnumerator IntercambiarCarrera(string partidaId, string giro)
    {
        string ruta = "/aula/carrera";
        string json = null;
        if (giro == null)
        {
            ruta += "?sesion=" + sesion + "&partida_id=" +
                Uri.EscapeDataString(partidaId);
        }
        else
        {
            json = JsonUtility.ToJson(new GiroCarrera
            {
                sesion = sesion,
                partida_id = partidaId,
                direccion = giro
            });
        }
        var resultado = new Respuesta<VistaCarreraAula>();
        yield return Enviar(servidor, ruta, clave, sesion, json, resultado, true);
        operacionCarrera = null;
        if (salaCarrera != partidaId) yield break;
        if (resultado.Valor?.partida?.id == partidaId && resultado.Valor.politica != null)
        {
            Carrera = resultado.Valor;
            AvisoCarrera = null;
        }
        else if (giro == null || resultado.SinConexion)
        {
            AvisoCarrera = resultado.Error;
            giroCarrera = null;
            proximaCarrera = Time.unscaledTime + .6f;
        }
        if (RegistrarFalloRed(resultado)) Cambiado?.Invoke();
        CarreraCambiada?.Invoke();
    }

    public void CrearCombate()
    {
        Hacer(new AccionCrearPartida { accion = "crear_partida", tipo = "combate" });
    }

    /// <summary>
    /// Picks the request shape from the server flags in Estado: extended combat sends tipo_gota as
    /// given plus combate_ampliado; mana combat sends the mapped value from TipoDeCombateLegado;
    /// otherwise plain combat with no tipo_gota.
    /// </summary>
    internal void CrearCombate(string tipoGota)
    {
        if (Estado?.combate_ampliado == true)
        {
            Hacer(new AccionCrearCombateAmpliado
                { accion = "crear_partida", tipo = "combate", tipo_gota = tipoGota });
        }
        else if (Estado?.combate_con_mana == true)
        {
            Hacer(new AccionCrearCombate
                { accion = "crear_partida", tipo = "combate", tipo_gota = TipoDeCombateLegado(tipoGota) });
        }
        else
        {
            CrearCombate();
        }
    }

    public void JugarEstelas(string partidaId, string turnoId, string movimiento)
    {
        if (movimiento == "arriba" || movimiento == "derecha" ||
            movimiento == "abajo" || movimiento == "izquierda")
        {
            JugarDuelo(partidaId, turnoId, movimiento);
        }
    }

    public void JugarCombate(string partidaId, string turnoId, string movimiento)
    {
        // && binds tighter than ||: the three basic moves always pass; "habilidad" needs
        // combate_con_mana; "elemental" and "definitiva" need combate_ampliado.
        if (movimiento == "rapido" || movimiento == "fuerte" || movimiento == "bloqueo" ||
            movimiento == "habilidad" && Estado?.combate_con_mana == true ||
            movimiento == "elemental" && Estado?.combate_ampliado == true ||
            movimiento == "definitiva" && Estado?.combate_ampliado == true)
        {
            JugarDuelo(partidaId, turnoId, movimiento);
        }
    }

    private void JugarDuelo(string partidaId, string turnoId, string movimiento)
    {
        // Both ids are required; this is where the Estelas and combat moves finally reach Hacer.
        if (string.IsNullOrEmpty(partidaId) || string.IsNullOrEmpty(turnoId)) return;
        Hacer(new AccionMovimientoDuelo
            { accion = "jugar_duelo", partida_id = partidaId, turno_id = turnoId, movimiento = movimiento });
    }

    public void UnirPartida(string partidaId)
    {
        CambiarPartida("unirse_partida", partidaId);
    }

    /// <summary>
    /// Same three-way choice as CrearCombate, applied to joining an existing game.
    /// </summary>
    internal void UnirCombate(string partidaId, string tipoGota)
    {
        if (string.IsNullOrEmpty(partidaId)) return;
        if (Estado?.combate_ampliado == true)
        {
            Hacer(new AccionUnirCombateAmpliado
                { accion = "unirse_partida", partida_id = partidaId, tipo_gota = tipoGota });
        }
        else if (Estado?.combate_con_mana == true)
        {
            Hacer(new AccionUnirCombate
                { accion = "unirse_partida", partida_id = partidaId, tipo_gota = TipoDeCombateLegado(tipoGota) });
        }
        else
        {
            UnirPartida(partidaId);
        }
    }

    /// <summary>
    /// Maps "brasa" to "marea" for servers that report only combate_con_mana; any other value, null
    /// included, passes through.
    /// </summary>
    private static string TipoDeCombateLegado(string tipoGota) =>
        tipoGota == "brasa" ? "marea" : tipoGota;

    public void SalirPartida(string partidaId)
    {
        CambiarPartida("salir_partida", partidaId);
    }

    /// <summary>
    /// Rejects empty ids and non-finite numbers. It looks up the game in the last state; if its
    /// projectile is "gota", the origin coordinates are added. An unknown game sends a plain launch
    /// without origin.
    /// </summary>
    public void LanzarBasquet(string partidaId, string turnoId, float angulo,
        float potencia, float origenX, float origenY)
    {
        if (string.IsNullOrEmpty(partidaId) || string.IsNullOrEmpty(turnoId) ||
            !Finito(angulo) || !Finito(potencia) || !Finito(origenX) || !Finito(origenY))
        {
            return;
        }
        bool desdePosicion = false;
        if (Estado?.partidas != null)
        {
            foreach (var partida in Estado.partidas)
            {
                if (partida.id == partidaId)
                {
                    desdePosicion = partida.basquet?.geometria?.proyectil == "gota";
                    break;
                }
            }
        }
        AccionLanzamiento accion = desdePosicion ?
            new AccionLanzamientoDesdePosicion { origen_x = origenX, origen_y = origenY } :
            new AccionLanzamiento();
        accion.accion = "lanzar_basquet";
        accion.partida_id = partidaId;
        accion.turno_id = turnoId;
        accion.angulo = angulo;
        accion.potencia = potencia;
        Hacer(accion);
    }

    /// <summary>
    /// JsonUtility writes public fields under their own names, so these field names are the JSON
    /// keys the server reads; the same holds for every serializable class below.
    /// </summary>
    [Serializable]
    private sealed class EntradaMesa
    {
        public string sesion;
        public string partida_id;
        public float x;
        public float y;
    }

    [Serializable]
    private sealed class GiroCarrera
    {
        public string sesion;
        public string partida_id;
        public string direccion;
    }

    /// <summary>
    /// Probes in three steps without touching servidor: /health with no headers, /api/clase with
    /// the key but no session, then the initial state with both and the shorter timeout. Any
    /// failure ends with TerminarConexion and leaves the client disconnected.
    /// </summary>
    private IEnumerator AbrirConexion(Uri destino, string claveClase, string nombre, string codigoSelmelio)
    {
        var salud = new Respuesta<Salud>();
        yield return Enviar(destino, "/health", null, null, null, salud, false, EsperaRed);
        if (salud.Valor?.app != "taldalia")
        {
            // A redirect, or a server that answers but is not the expected app, gets the same "not
            // a TaldaLia server" message; an unreachable server keeps its network error.
            TerminarConexion(salud.SinConexion ?
                salud.Error : "La dirección no corresponde a un servidor de TaldaLia Profesor.");
            yield break;
        }

        var clase = new Respuesta<RespuestaClase>();
        yield return Enviar(destino, "/api/clase", claveClase, null, null, clase, false, EsperaRed);
        if (clase.Valor?.clase == null || string.IsNullOrEmpty(clase.Valor.clase.id))
        {
            TerminarConexion(clase.Error ?? "El servidor no devolvió una clase válida.");
            yield break;
        }
        if (!clase.Valor.clase.abierta)
        {
            TerminarConexion("El profesor cerró esta clase. Espera a que vuelva a abrirla.");
            yield break;
        }
        var inicio = new Respuesta<EstadoAula>();
        yield return Enviar(destino, "/aula/estado?sesion=" + sesion, claveClase, sesion, null, inicio,
            false, EsperaEstado);
        if (!EstadoValido(inicio.Valor))
        {
            TerminarConexion(inicio.Error ?? "El servidor no devolvió el estado del aula.");
            yield break;
        }

        // Registration runs only when the server reports registro_nombre and either a linking code
        // was given or an unregistered profile has a name to send. When linking, the name goes out
        // empty. A profile already registered with no code skips it and keeps "Conectado al aula."
        bool vincular = !string.IsNullOrEmpty(codigoSelmelio);
        string mensaje = "Conectado al aula.";
        if (inicio.Valor.registro_nombre && (vincular || !inicio.Valor.perfil.nombre_registrado &&
            !string.IsNullOrEmpty(nombre)))
        {
            var registro = new Respuesta<EstadoAula>();
            var accion = new AccionRegistro
            {
                accion = "registrar_nombre",
                sesion = sesion,
                nombre = vincular ? "" : nombre,
                codigo_selmelio = codigoSelmelio ?? ""
            };
            yield return Enviar(destino, "/aula/accion", claveClase, sesion, JsonUtility.ToJson(accion),
                registro, false, EsperaRed);
            if (!EstadoValido(registro.Valor))
            {
                TerminarConexion(registro.Error ?? "No se pudo registrar el nombre en el aula.");
                yield break;
            }
            // The state returned by registration replaces the initial one.
            inicio = registro;
        }
        else
        {
            // A server without registro_nombre cannot link, so the attempt stops; with only a name
            // it connects anyway and says the name was not saved.
            if (!inicio.Valor.registro_nombre && vincular)
            {
                TerminarConexion("Actualiza TaldaLia Profesor para vincular tu cuenta de Selmelio.");
                yield break;
            }
            if (!inicio.Valor.registro_nombre && !string.IsNullOrEmpty(nombre))
            {
                mensaje = "Conectado al aula. Profesor necesita actualizarse para registrar tu nombre.";
            }
        }

        // Only here are the server, key and state adopted. ConfirmarVigencia opens the 5-second
        // window, and polls are scheduled 0.65 s and 2 s ahead.
        servidor = destino;
        clave = claveClase;
        NombreClase = clase.Valor.clase.nombre ?? "Aula";
        Estado = inicio.Valor;
        ConfirmarVigencia();
        double ahora = Time.realtimeSinceStartupAsDouble;
        proximaActualizacion = ahora + IntervaloEstado;
        proximaVigilancia = ahora + IntervaloVigilancia;
        TerminarConexion(mensaje);
    }

    /// <summary>
    /// Success and failure texts both go through mensajeActividad; avisoRed is emptied so it cannot
    /// hide them.
    /// </summary>
    private void TerminarConexion(string mensaje)
    {
        mensajeActividad = mensaje;
        avisoRed = "";
        CerrarOperacion();
    }

    /// <summary>
    /// Takes its sequence number before waiting. For example, if poll 6 is in flight when action 7
    /// publishes, poll 6's later reply is not published, yet it still confirms the connection.
    /// </summary>
    private IEnumerator ConsultarEstado()
    {
        int numero = ++solicitudEstado;
        var resultado = new Respuesta<EstadoAula>();
        yield return Enviar(servidor, "/aula/estado?sesion=" + sesion, clave, sesion, null,
            resultado, false, EsperaEstado, false, true);
        operacionEstado = null;
        // Snapshots taken before any change, so Cambiado fires only when the state object, the
        // freshness or the notice changed, or when a caller asked for it.
        bool vigenteAntes = ConexionVigente;
        string avisoAntes = avisoRed;
        var estadoAntes = Estado;
        if (resultado.EstadoIdentico || EstadoValido(resultado.Valor))
        {
            // An identical reply publishes nothing; it only records its number as published, never
            // lowering it.
            if (resultado.EstadoIdentico) estadoPublicado = Math.Max(estadoPublicado, numero);
            else PublicarEstado(resultado.Valor, numero, resultado.JsonEstado);
            ConfirmarVigencia();
            avisoRed = "";
        }
        else
        {
            // Any failure, including an unparsable 200 reply, drops the confirmation at once
            // instead of waiting for the window to expire.
            estadoConfirmado = false;
            avisoRed = resultado.Error ?? "No se pudo comprobar la conexión con el profesor.";
        }
        bool notificar = notificarFinConsulta;
        notificarFinConsulta = false;
        if (notificar || !ReferenceEquals(estadoAntes, Estado) || vigenteAntes != ConexionVigente ||
            avisoAntes != avisoRed)
        {
            Cambiado?.Invoke();
        }
    }

    private void ConfirmarVigencia()
    {
        estadoConfirmadoHasta = Time.realtimeSinceStartupAsDouble + VigenciaEstado;
        estadoConfirmado = true;
    }

    /// <summary>
    /// Equal numbers still publish. A null json, which actions pass, clears the stored poll JSON.
    /// </summary>
    private void PublicarEstado(EstadoAula estado, int numero, string json = null)
    {
        if (numero < estadoPublicado) return;
        estadoPublicado = numero;
        Estado = estado;
        jsonEstadoPublicado = json;
    }

    private void CambiarPartida(string accion, string partidaId)
    {
        if (string.IsNullOrEmpty(partidaId)) return;
        Hacer(new AccionPartida { accion = accion, partida_id = partidaId });
    }

    /// <summary>
    /// Base of every /aula/accion body; Hacer fills sesion just before sending, and JsonUtility
    /// includes the inherited fields.
    /// </summary>
    [Serializable]
    private abstract class Accion
    {
        public string accion;
        public string sesion;
    }

    [Serializable]
    private sealed class AccionRegistro : Accion
    {
        public string nombre;
        public string codigo_selmelio;
    }

    [Serializable]
    private class AccionCompra : Accion
    {
        public string articulo;
    }

    [Serializable]
    private sealed class AccionVestuario : AccionCompra
    {
        public string tipo;
    }

    [Serializable]
    private sealed class AccionColor : Accion
    {
        public string color_id;
    }

    [Serializable]
    private class AccionReto : Accion
    {
        public string reto_id;
    }

    [Serializable]
    private sealed class RespuestaOpcion : AccionReto
    {
        public int respuesta;
    }

    [Serializable]
    private sealed class RespuestaCorta : AccionReto
    {
        public string respuesta;
    }

    [Serializable]
    private class AccionCrearPartida : Accion
    {
        public string tipo;
    }

    [Serializable]
    private class AccionCrearCombate : AccionCrearPartida
    {
        public string tipo_gota;
    }

    [Serializable]
    private sealed class AccionCrearCombateAmpliado : AccionCrearCombate
    {
        /// <summary>
        /// Always serialized as true.
        /// </summary>
        public bool combate_ampliado = true;
    }

    [Serializable]
    private sealed class SolicitudTutor
    {
        public string pregunta;
        public string lenguaje;
        /// <summary>
        /// Sent as "comandos" in every tutor question.
        /// </summary>
        public string modo = "comandos";
    }

    [Serializable]
    private class AccionPartida : Accion
    {
        public string partida_id;
    }

    [Serializable]
    private class AccionUnirCombate : AccionPartida
    {
        public string tipo_gota;
    }

    [Serializable]
    private sealed class AccionUnirCombateAmpliado : AccionUnirCombate
    {
        public bool combate_ampliado = true;
    }

    [Serializable]
    private sealed class AccionMovimientoDuelo : AccionPartida
    {
        public string turno_id;
        public string movimiento;
    }

    [Serializable]
    private class AccionLanzamiento : AccionPartida
    {
        public string turno_id;
        public float angulo;
        public float potencia;
    }

    [Serializable]
    private sealed class AccionLanzamientoDesdePosicion : AccionLanzamiento
    {
        public float origen_x;
        public float origen_y;
    }

    /// <summary>
    /// Single entry point for actions. It does nothing while blocked, disabled or Ocupado, and it
    /// clears the network notice so the action's own result shows.
    /// </summary>
    private void Hacer(Accion accion)
    {
        if (!isActiveAndEnabled || AvisoBloqueoAula != null || Ocupado) return;
        // Ocupado is false here, so the only thing this can stop is a background submission read.
        CancelarOperacion();
        accion.sesion = sesion;
        Ocupado = true;
        avisoRed = "";
        operacion = StartCoroutine(EnviarAccion(accion));
        Cambiado?.Invoke();
    }

    private IEnumerator EnviarAccion(Accion accion)
    {
        // Actions share the poll counter, so a slower poll that started earlier cannot overwrite
        // the state this action returns.
        int numero = ++solicitudEstado;
        var resultado = new Respuesta<EstadoAula>();
        yield return Enviar(servidor, "/aula/accion", clave, sesion, JsonUtility.ToJson(accion), resultado);
        if (EstadoValido(resultado.Valor))
        {
            PublicarEstado(resultado.Valor, numero);
            // Text preference: the reply's pista, then its mensaje, then a generic confirmation.
            mensajeActividad = resultado.Valor.pista ?? resultado.Valor.mensaje ?? "Cambio guardado.";
        }
        else
        {
            RegistrarFalloRed(resultado);
            avisoRed = resultado.Error ?? "El servidor del aula no pudo completar la acción.";
            mensajeActividad = avisoRed;
        }
        CerrarOperacion();
    }

    /// <summary>
    /// GET when json is null, otherwise POST. It never throws for HTTP failures: the outcome is
    /// left in respuesta as Valor, Codigo, SinConexion, Error and, for state polls, the raw JSON.
    /// </summary>
    private IEnumerator Enviar<T>(Uri destino, string ruta, string credencial, string idSesion,
        string json, Respuesta<T> respuesta, bool canalCarrera = false, int tiempo = EsperaRed,
        bool canalMesa = false, bool canalEstado = false) where T : class
    {
        // Every request is built here. The key travels only as a header, the session also as one.
        // With redirectLimit 0, a 3xx reply is never followed; it comes back as its own code and is
        // reported as a redirect error. Race and table polls time out after 2 seconds, whatever
        // the caller passes as tiempo.
        var solicitud = new UnityWebRequest(new Uri(destino, ruta),
            json == null ? UnityWebRequest.kHttpVerbGET : UnityWebRequest.kHttpVerbPOST)
        {
            downloadHandler = new DownloadHandlerBuffer(),
            redirectLimit = 0,
            timeout = canalCarrera || canalMesa ? 2 : tiempo,
            useHttpContinue = false
        };
        // Records the request in its channel's field so the matching stop method can abort it.
        if (canalEstado) peticionEstado = solicitud;
        else { if (canalMesa) peticionMesa = solicitud;
            else { if (canalCarrera) peticionCarrera = solicitud; else peticionActiva = solicitud; } }
        try
        {
            if (credencial != null)
            {
                solicitud.SetRequestHeader("Authorization", "Bearer " + credencial);
                // Only authenticated requests carry this list: combate, manzanas and whatever
                // ModoMesa.Capacidades returns. The /health probe gets neither header.
                solicitud.SetRequestHeader("X-Gota-Juegos",
                    "combate,manzanas," + ModoMesa.Capacidades);
            }
            if (idSesion != null) solicitud.SetRequestHeader("X-Gota-Sesion", idSesion);
            if (json != null)
            {
                solicitud.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(json));
                solicitud.uploadHandler.contentType = "application/json";
            }
            UnityWebRequestAsyncOperation envio = IniciarEnvio(solicitud, respuesta);
            // A null operation means the send could not start; IniciarEnvio has already filled
            // respuesta.
            if (envio == null) yield break;
            yield return envio;
            respuesta.Codigo = solicitud.responseCode;
            // Counts as unreachable only for a connection error with no HTTP status; any reply
            // with a status, such as 500, counts as answered.
            respuesta.SinConexion = solicitud.result == UnityWebRequest.Result.ConnectionError && respuesta.Codigo <= 0;
            string contenido = solicitud.downloadHandler.text;
            if (solicitud.result == UnityWebRequest.Result.Success)
            {
                // Shortcut for state polls only: if nobody asked to be notified and the body
                // equals the last published poll JSON, parsing is skipped, and both Valor and
                // Error stay null.
                respuesta.EstadoIdentico = canalEstado && !notificarFinConsulta &&
                    jsonEstadoPublicado != null && contenido == jsonEstadoPublicado;
                if (!respuesta.EstadoIdentico)
                {
                    respuesta.Valor = LeerJson<T>(contenido);
                    if (canalEstado) respuesta.JsonEstado = contenido;
                }
            }
            if (respuesta.Valor == null && !respuesta.EstadoIdentico)
            {
                // An error text is produced for every reply without a value, including a 200 reply
                // that failed to parse.
                respuesta.Error = ErrorDeRespuesta(respuesta.Codigo, respuesta.SinConexion, contenido, credencial);
            }
        }
        finally
        {
            // Disposes only while the field still holds this request; a stop method that already
            // cleared the field disposes it itself.
            if (canalEstado && ReferenceEquals(peticionEstado, solicitud))
            {
                peticionEstado = null;
                solicitud.Dispose();
            }
            else if (canalMesa && ReferenceEquals(peticionMesa, solicitud))
            {
                peticionMesa = null;
                solicitud.Dispose();
            }
            else if (canalCarrera && ReferenceEquals(peticionCarrera, solicitud))
            {
                peticionCarrera = null;
                solicitud.Dispose();
            }
            else if (!canalEstado && !canalCarrera && !canalMesa && ReferenceEquals(peticionActiva, solicitud))
            {
                peticionActiva = null;
                solicitud.Dispose();
            }
        }
    }

    /// <summary>
    /// Turns an InvalidOperationException from SendWebRequest into an unreachable-style result with
    /// a fixed message, so callers handle it like a connection failure.
    /// </summary>
    private static UnityWebRequestAsyncOperation IniciarEnvio<T>(UnityWebRequest solicitud,
        Respuesta<T> respuesta) where T : class
    {
        try
        {
            return solicitud.SendWebRequest();
        }
        catch (InvalidOperationException)
        {
            respuesta.SinConexion = true;
            respuesta.Error = "No se pudo abrir la conexión. En Android, usa la compilación de prueba para HTTP local.";
            return null;
        }
    }

    /// <summary>
    /// Checks in order: unreachable, 3xx, 401, 403, then the server's own "error" text. That text
    /// is used only if non-blank, at most 240 characters and free of the class key; a 300-character
    /// message falls back to the generic text.
    /// </summary>
    private static string ErrorDeRespuesta(long codigo, bool sinConexion, string contenido, string credencial)
    {
        if (sinConexion) return "No se pudo llegar al profesor. Revisa la dirección, la red y que el servidor esté iniciado.";
        if (EsRedireccion(codigo)) return "La dirección intentó redirigir la conexión. Revisa la invitación del profesor.";
        if (codigo == 401) return "Clave de clase incorrecta.";
        if (codigo == 403) return "El servidor rechazó el acceso. Verifica con el profesor que la clase siga abierta.";
        string mensaje = LeerJson<ErrorServidor>(contenido)?.error;
        return !string.IsNullOrWhiteSpace(mensaje) && mensaje.Length <= 240 &&
            (string.IsNullOrEmpty(credencial) || !mensaje.Contains(credencial)) ?
            mensaje : "El servidor del aula no pudo completar la solicitud.";
    }

    private static bool EsRedireccion(long codigo)
    {
        return codigo >= 300 && codigo < 400;
    }

    /// <summary>
    /// For Newtonsoft reads: nesting is capped at 32 levels, dates stay as strings, and $-prefixed
    /// metadata properties are read as ordinary data.
    /// </summary>
    private static readonly JsonSerializerSettings
        LecturaEstado = new JsonSerializerSettings
        {
            MaxDepth = 32,
            DateParseHandling = DateParseHandling.None,
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore
        };

    /// <summary>
    /// Blank input gives null. The five state and view types use Newtonsoft with LecturaEstado;
    /// everything else uses JsonUtility. Parse errors of either kind also give null.
    /// </summary>
    private static T LeerJson<T>(string contenido) where T : class
    {
        if (string.IsNullOrWhiteSpace(contenido)) return null;
        try
        {
            if (typeof(T) == typeof(EstadoAula) || typeof(T) == typeof(VistaCarreraAula) ||
                typeof(T) == typeof(VistaMesaAula) || typeof(T) == typeof(ListaEntregasAula) ||
                typeof(T) == typeof(EntregaAula))
            {
                return JsonConvert.DeserializeObject<T>(contenido, LecturaEstado);
            }
            return JsonUtility.FromJson<T>(contenido);
        }
        catch (Exception error) when (error is ArgumentException || error is JsonException)
        {
            return null;
        }
    }

    [Serializable]
    private sealed class Salud { public string app; }

    [Serializable]
    private sealed class RespuestaClase { public Clase clase; }

    [Serializable]
    private sealed class Clase { public string id; public string nombre; public bool abierta; }

    [Serializable]
    private sealed class ErrorServidor { public string error; }

    public string NombreClase { get; private set; } = "";

    /// <summary>
    /// Result holder shared by Enviar and its callers. Codigo stays 0 when the send never started,
    /// and Error is set whenever Valor is null, except for the identical-state case.
    /// </summary>
    private sealed class Respuesta<T> where T : class
    {
        public T Valor;
        public string JsonEstado;
        public bool EstadoIdentico;
        public long Codigo;
        public bool SinConexion;
        public string Error;
    }

    /// <summary>
    /// A 403 only schedules an immediate check. Unreachable, 401 and 3xx replies drop the
    /// confirmation, force a check and set the notice. The return is true only when a confirmation
    /// was held before, so callers raise Cambiado once per loss.
    /// </summary>
    private bool RegistrarFalloRed<T>(Respuesta<T> resultado) where T : class
    {
        if (resultado.Codigo == 403) proximaVigilancia = 0;
        if (!resultado.SinConexion && resultado.Codigo != 401 && !EsRedireccion(resultado.Codigo))
            return false;
        bool anterior = estadoConfirmado;
        estadoConfirmado = false;
        proximaVigilancia = 0;
        avisoRed = resultado.Error ?? "No se pudo comprobar la conexión con el profesor.";
        return anterior;
    }

    private void MostrarAviso(string aviso)
    {
        avisoRed = aviso;
        Cambiado?.Invoke();
    }

    /// <summary>
    /// Ends main-channel work that held Ocupado and notifies listeners.
    /// </summary>
    private void CerrarOperacion()
    {
        operacion = null;
        Ocupado = false;
        Cambiado?.Invoke();
    }

    /// <summary>
    /// Clears the field before Abort so Enviar's finally leaves disposal to this method. Ocupado is
    /// not reset here; every caller either sets it right after or calls LimpiarConexion, which
    /// clears it.
    /// </summary>
    private void CancelarOperacion()
    {
        var peticion = peticionActiva;
        peticionActiva = null;
        if (peticion != null) peticion.Abort();
        if (operacion != null)
        {
            StopCoroutine(operacion);
            operacion = null;
        }
        peticion?.Dispose();
    }

    /// <summary>
    /// Resets every per-connection value. The state poll is stopped first, so the sequence counters
    /// can restart at 0 with no older numbered reply left to compare against.
    /// </summary>
    private void LimpiarConexion()
    {
        var peticion = peticionEstado;
        peticionEstado = null;
        peticion?.Abort();
        if (operacionEstado != null) StopCoroutine(operacionEstado);
        peticion?.Dispose();
        operacionEstado = null;
        proximaVigilancia = estadoConfirmadoHasta = proximaActualizacion = 0;
        estadoConfirmado = false;
        solicitudEstado = estadoPublicado = 0;
        jsonEstadoPublicado = null;
        notificarFinConsulta = false;
        DetenerCarrera();
        DetenerMesa();
        Ocupado = false;
        servidor = null;
        clave = null;
        NombreClase = "";
        Estado = null;
        LimpiarEntregas();
        TrabajoTutor = null;
        ErrorTutor = null;
        EnviandoTutor = false;
        consultasTutor.Clear();
        mensajeActividad = "";
        avisoRed = "";
    }

    /// <summary>
    /// Disabling the component ends the connection completely; after re-enabling, Conectar has to
    /// run again.
    /// </summary>
    private void OnDisable()
    {
        CancelarOperacion();
        LimpiarConexion();
    }

    /// <summary>
    /// A state is usable only with policy, profile, challenges and games all present; a reply
    /// missing any of them is treated as a failure.
    /// </summary>
    private static bool EstadoValido(EstadoAula estado)
    {
        return estado?.politica != null && estado.perfil != null && estado.retos != null &&
            estado.partidas != null;
    }

    /// <summary>
    /// Rejects NaN and both infinities before they are put into a request.
    /// </summary>
    private static bool Finito(float numero)
    {
        return !float.IsNaN(numero) && !float.IsInfinity(numero);
    }
}
}
