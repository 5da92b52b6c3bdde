// Stand-in for the phone's document picker (the native plug-in the app calls to let the person choose a file).
using System;
using System.Threading;

namespace SelectorDocumentos
{
    /// <summary>
    /// One request at a time: Elegir opens the picker and Entregar is what the person chose. The
    /// waiting callback is taken out before it runs, so each request is answered exactly once.
    /// </summary>
    public static class Selector
    {
        private static Action<string> pendiente;

        /// <summary>
        /// The MIME types are what a real picker would filter by; here the person may hand over any
        /// path, and the app checks the file itself. A new request cancels the one still open.
        /// </summary>
        public static void Elegir(string[] tipos, Action<string> alElegir)
        {
            Interlocked.Exchange(ref pendiente, alElegir)?.Invoke(null);
        }

        /// <summary>
        /// Null or empty means the person closed the picker without choosing. Does nothing when no
        /// picker is open.
        /// </summary>
        public static void Entregar(string ruta)
        {
            Interlocked.Exchange(ref pendiente, null)?.Invoke(string.IsNullOrEmpty(ruta) ? null : ruta);
        }
    }
}
