// Stand-in for the app's native Android overlay service (the Java class mx.taldalia.flotante.GotaFlotante)
// and the phone's "draw over other apps" permission: no phone and no overlay here, only their state.
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace GotaFlotante
{
    /// <summary>
    /// The permission starts denied, as on a fresh install. The settings screen opened by
    /// solicitarPermiso stays open over the app until the person leaves it, granting it or not (Permitir).
    /// </summary>
    public static class Servicio
    {
        internal const string ClaseNativa = "mx.taldalia.flotante.GotaFlotante";
        internal const string UnityPlayer = "com.unity3d.player.UnityPlayer";

        private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        private static readonly object candado = new object();
        private static volatile bool permiso, ajustes, visible, animaciones;
        // Each mostrar or ocultar takes a new turn, so a check that answers late shows nothing.
        private static int turno;

        public static bool Visible => visible;

        /// <summary>True while Android's "draw over other apps" screen is open over the app.</summary>
        public static bool AjustesAbiertos => ajustes;

        /// <summary>Registers both Java classes with Unity's bridge, on a phone with a fresh install.</summary>
        public static void Instalar()
        {
            lock (candado) { turno++; permiso = ajustes = visible = animaciones = false; }
            lock (PuenteJava.Clases)
            {
                PuenteJava.Clases[UnityPlayer] = new ClaseUnityPlayer();
                PuenteJava.Clases[ClaseNativa] = new ClaseGotaFlotante();
            }
        }

        /// <summary>The person grants the permission, or not, and the settings screen closes.</summary>
        public static void Permitir(bool concedido) { permiso |= concedido; ajustes = false; }

        internal static bool TienePermiso() => permiso;

        internal static bool SolicitarPermiso() { ajustes = true; return true; }

        internal static bool AnimacionesPermitidas() => animaciones;

        /// <summary>
        /// Starts the service and says whether it started. The droplet appears only once one
        /// request to the teacher's server answered a valid state.
        /// </summary>
        internal static bool Mostrar(string direccion, string clave, string sesion)
        {
            if (!permiso) return false;
            int mio;
            lock (candado) mio = ++turno;
            _ = Verificar(mio, direccion, clave, sesion);
            return true;
        }

        internal static void Ocultar()
        {
            lock (candado) { turno++; visible = false; }
        }

        private static async Task Verificar(int mio, string direccion, string clave, string sesion)
        {
            bool? conAnimaciones = null;
            try
            {
                // The key and session travel as headers, as the app's own client sends them.
                var peticion = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(direccion), "/aula/estado"));
                peticion.Headers.TryAddWithoutValidation("Authorization", "Bearer " + clave);
                peticion.Headers.TryAddWithoutValidation("X-Gota-Sesion", sesion);
                using HttpResponseMessage respuesta = await http.SendAsync(peticion);
                if (respuesta.IsSuccessStatusCode)
                {
                    using JsonDocument estado = JsonDocument.Parse(await respuesta.Content.ReadAsStringAsync());
                    JsonElement raiz = estado.RootElement;
                    if (raiz.ValueKind == JsonValueKind.Object
                        && raiz.TryGetProperty("politica", out JsonElement politica) && politica.ValueKind == JsonValueKind.Object
                        && raiz.TryGetProperty("perfil", out JsonElement perfil) && perfil.ValueKind == JsonValueKind.Object)
                        conAnimaciones = politica.TryGetProperty("animaciones", out JsonElement a) && a.ValueKind == JsonValueKind.True;
                }
            }
            catch (Exception error) when (error is HttpRequestException || error is TaskCanceledException || error is JsonException) { }
            lock (candado)
            {
                if (conAnimaciones == null || turno != mio) return;
                animaciones = conAnimaciones.Value;
                visible = true;
            }
        }
    }
}
