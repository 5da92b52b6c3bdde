/*
 * Connects a Unity button to a native Android overlay class called through JNI, and keeps a local
 * copy of its permission and visibility state. Crear reads the permission once, runs a first check
 * and subscribes Comprobar to the client's Cambiado event; OnDestroy removes that subscription.
 * While the app is focused, Update polls the native side at most every 0.35 s of real time, and
 * focus or pause changes schedule a fresh permission read. Alternar handles the button by hiding,
 * showing or asking for permission. Dibujar turns the shared flags and timers into the button's
 * label, interactivity and hint, and does nothing until Montar has created them.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TaldaLia
{
    /// <summary>Controles Unity, permiso de Android y paso de los datos del aula hacia la gotita.</summary>
    internal sealed class GotitaFlotanteAndroid : MonoBehaviour
    {
        private const string ClaseNativa = "mx.taldalia.flotante.GotaFlotante";
        private const float IntervaloComprobacion = 0.35f;

        private ClienteAula cliente;
        private Button boton;
        private Text rotulo;
        private Text indicacion;
        private bool permiso;
        private bool visible;
        /// <summary>
        /// Set while a permission request is open; salioDeLaApp records that the app lost focus
        /// during it, so regaining focus means the user came back from the system screen.
        /// </summary>
        private bool esperandoPermiso;
        private bool salioDeLaApp;
        private bool revisarPermiso;
        /// <summary>
        /// Null while the overlay is hidden; otherwise the native answer that picks which drag hint
        /// Dibujar shows.
        /// </summary>
        private bool? animacionesAplicadas;
        /// <summary>
        /// Real-time deadline, 5 s after a successful mostrar call, for the overlay to report
        /// itself visible; 0 means nothing is pending.
        /// </summary>
        private float pendienteHasta;
        /// <summary>
        /// Real-time deadline for an automatic show after permission was granted on return; 0 means
        /// none.
        /// </summary>
        private float activarHasta;
        private float proximaComprobacion;
        /// <summary>
        /// Message shown under the button when the classroom gives no block message; Alternar
        /// clears it.
        /// </summary>
        private string aviso;

        internal static bool Disponible => Application.platform == RuntimePlatform.Android;

        internal static GotitaFlotanteAndroid Crear(GameObject contenedor, ClienteAula cliente)
        {
            var script = contenedor.AddComponent<GotitaFlotanteAndroid>();
            script.cliente = cliente;
            script.permiso = Invocar("tienePermiso", true);
            script.Comprobar();
            // Comprobar reruns on every client change until OnDestroy unsubscribes.
            cliente.Cambiado += script.Comprobar;
            return script;
        }

        internal void Montar(Transform padre, EstiloMovil estilo)
        {
            boton = estilo.Boton(padre, "Gotita flotante",
                EstiloMovil.Elevado, EstiloMovil.Acento, Alternar, 54);
            rotulo = boton.GetComponentInChildren<Text>();
            indicacion = estilo.Texto(padre, "", 20, EstiloMovil.Muted);
            Dibujar();
        }

        private void OnDestroy()
        {
            if (cliente != null) cliente.Cambiado -= Comprobar;
        }

        private void OnApplicationFocus(bool activa) => EstadoAplicacion(activa);
        private void OnApplicationPause(bool pausada) => EstadoAplicacion(!pausada);

        /// <summary>
        /// Losing focus only matters during a permission request. Regaining it zeroes
        /// proximaComprobacion so the very next Update reads the permission.
        /// </summary>
        private void EstadoAplicacion(bool activa)
        {
            if (!activa)
            {
                if (esperandoPermiso) salioDeLaApp = true;
                return;
            }
            revisarPermiso = true;
            proximaComprobacion = 0;
        }

        private void Update()
        {
            if (!Application.isFocused || Time.realtimeSinceStartup < proximaComprobacion) return;
            proximaComprobacion = Time.realtimeSinceStartup + IntervaloComprobacion;
            if (revisarPermiso)
            {
                revisarPermiso = false;
                permiso = Invocar("tienePermiso", true);
                // The result is reported only when the request flow actually left the app and came
                // back. If permission was granted, activarHasta gives Comprobar 5 s to call
                // Mostrar by itself.
                if (esperandoPermiso && salioDeLaApp)
                {
                    esperandoPermiso = salioDeLaApp = false;
                    aviso = permiso
                        ? null : "Permite «Mostrar sobre otras apps» para activar la gotita.";
                    if (permiso)
                        activarHasta = Time.realtimeSinceStartup + 5;
                }
            }
            // Polls only when there is UI to refresh, an overlay to watch or a show still pending.
            if (boton != null || visible || pendienteHasta > 0) Comprobar();
        }

        private void Comprobar()
        {
            visible = Invocar("visible");
            // The == false tests mean a null state, policy or profile does not block; only an
            // explicit false does.
            bool bloqueada = !permiso || !cliente.Conectado
                || cliente.Estado?.politica?.aula_activa == false
                || cliente.Estado?.perfil?.habilitado == false;
            if (bloqueada)
            {
                activarHasta = 0;
                if (visible || pendienteHasta > 0) Ocultar();
            }
            else if (visible)
            {
                pendienteHasta = 0;
                animacionesAplicadas = Invocar("animacionesPermitidas");
            }
            else if (pendienteHasta > 0 && Time.realtimeSinceStartup >= pendienteHasta)
            {
                pendienteHasta = 0;
                aviso = "La gotita no pudo verificar la conexión con el profesor.";
            }
            if (activarHasta > 0)
            {
                // An expired or already visible request is dropped. While a classroom block
                // message exists the request keeps waiting until it expires.
                if (Time.realtimeSinceStartup >= activarHasta || visible)
                    activarHasta = 0;
                else if (cliente.AvisoBloqueoAula == null)
                {
                    activarHasta = 0;
                    Mostrar();
                }
            }
            if (!visible) animacionesAplicadas = null;
            Dibujar();
        }

        /// <summary>
        /// Re-reads the permission, because the user may have changed it in settings. When a block
        /// message exists and the overlay is hidden, it returns without redrawing.
        /// </summary>
        private void Alternar()
        {
            aviso = null;
            permiso = Invocar("tienePermiso", true);
            if (Invocar("visible")) Ocultar();
            else if (cliente.AvisoBloqueoAula != null) return;
            else if (permiso) Mostrar();
            else
            {
                esperandoPermiso = true;
                salioDeLaApp = false;
                // Invocar also returns false when there is no current activity or the JNI call
                // throws, so each of those cases ends in the settings message.
                if (!Invocar("solicitarPermiso", true))
                {
                    esperandoPermiso = false;
                    aviso = "Abre Ajustes y permite «Mostrar sobre otras apps» para TaldaLia.";
                }
            }
            Dibujar();
        }

        private void Mostrar()
        {
            // The address, key and session from the client are passed to the native show call;
            // without them the block message or a connect hint is shown instead.
            if (!cliente.DatosVerificacionFlotante(out var direccion, out var clave, out var sesion))
                aviso = cliente.AvisoBloqueoAula
                    ?? "Conéctate al servidor del profesor.";
            else if (Invocar("mostrar", true, false, direccion, clave, sesion))
                pendienteHasta = Time.realtimeSinceStartup + 5;
            else aviso = "Android no pudo mostrar la gotita. Revisa el permiso en Ajustes.";
        }

        /// <summary>
        /// Local state is reset at once, without waiting for the native side to confirm.
        /// </summary>
        private void Ocultar()
        {
            Invocar("ocultar", true, true);
            visible = false;
            pendienteHasta = activarHasta = 0;
        }

        private void Dibujar()
        {
            if (boton == null) return;
            string bloqueo = cliente.AvisoBloqueoAula;
            bool solicitando = pendienteHasta > 0 || activarHasta > 0 || esperandoPermiso;
            // A blocked classroom still lets the user hide a visible overlay; any pending request
            // disables the button.
            boton.interactable = (bloqueo == null || visible) && !solicitando;
            rotulo.text = visible ? "Ocultar gotita flotante"
                : solicitando ? "Activando gotita…" : "Gotita flotante";
            string gesto = animacionesAplicadas == false
                ? "Arrástrala para moverla."
                : "Deslízala rápido y suéltala para que rebote.";
            // Priority is the classroom block message, then aviso, then a hint built from
            // visibility and permission.
            indicacion.text = bloqueo ?? aviso ?? (visible
                ? gesto + " Tócala para abrir TaldaLia o mantén pulsado para ocultarla."
                : permiso
                    ? "Déjala visible mientras usas otras apps."
                    : "Android te pedirá permiso para mostrarla sobre otras apps.");
        }

        /// <summary>
        /// Returns false on AndroidJavaException or a null activity. With sinRespuesta it calls the
        /// void method and returns true. The three strings are passed only when direccion is not
        /// null.
        /// </summary>
        private static bool Invocar(string metodo, bool conActividad = false, bool sinRespuesta = false,
            string direccion = null, string clave = null, string sesion = null)
        {
            try
            {
                using (var clase = new AndroidJavaClass(ClaseNativa))
                {
                    // Calls without the activity take no arguments at all.
                    if (!conActividad)
                        return clase.CallStatic<bool>(metodo);
                    using (var player = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
                    using (var actividad = player.GetStatic<AndroidJavaObject>("currentActivity"))
                    {
                        if (actividad == null) return false;
                        if (sinRespuesta) clase.CallStatic(metodo, actividad);
                        else return direccion != null
                            ? clase.CallStatic<bool>(metodo, actividad, direccion, clave, sesion)
                            : clase.CallStatic<bool>(metodo, actividad);
                    }
                }
            }
            catch (AndroidJavaException)
            {
                // El servicio falló o todavía no existe el puente nativo.
                return false;
            }
            return true;
        }
    }
}
