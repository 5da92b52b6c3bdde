// Stand-in for Unity's UnityEngine.Networking upload and download handlers: raw body bytes out,
// the reply body kept as text.

namespace UnityEngine.Networking
{
    public class UploadHandler
    {
        internal byte[] datos;
        internal UploadHandler() { }

        public string contentType { get; set; }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { datos = data; }
    }

    public class DownloadHandler
    {
        private readonly object cerrojo = new object();
        private string texto = "";
        internal DownloadHandler() { }

        /// <summary>The reply body as UTF-8 text, also on HTTP error replies.</summary>
        public string text { get { lock (cerrojo) return texto; } }

        // Called on the thread pool before the request is marked done.
        internal void Recibir(string cuerpo) { lock (cerrojo) texto = cuerpo; }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        public DownloadHandlerBuffer() { }
    }
}
