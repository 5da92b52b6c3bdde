// Stand-in for Unity's UnityEngine.Networking.UnityWebRequest: real HTTP over one shared HttpClient,
// completed on the thread pool; a waiting coroutine resumes on the frame after it completes.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";

        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        // No automatic redirects, cookies or proxy; each request brings its own timeout.
        private static readonly HttpClient cliente = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = false
        }) { Timeout = Timeout.InfiniteTimeSpan };

        private readonly Uri destino;
        private readonly string metodo;
        private readonly Dictionary<string, string> cabeceras =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Guards the outcome, which the thread pool writes and the frame loop reads.
        private readonly object cerrojo = new object();
        private UnityWebRequestAsyncOperation operacion;
        private CancellationTokenSource cancelacion;
        private bool desechada;
        private long codigo;
        private Result resultado = Result.InProgress;

        public UnityWebRequest(Uri uri, string method)
        {
            destino = uri;
            metodo = method;
        }

        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        /// <summary>
        /// This value is stored but not used. The shared client never follows redirects, so a 3xx
        /// reply ends the request with that code and ProtocolError, where Unity follows up to
        /// redirectLimit.
        /// </summary>
        public int redirectLimit { get; set; } = 32;
        /// <summary>Whole seconds; 0 waits forever.</summary>
        public int timeout { get; set; }
        public bool useHttpContinue { get; set; } = true;

        public long responseCode { get { lock (cerrojo) return codigo; } }
        public Result result { get { lock (cerrojo) return resultado; } }

        public void SetRequestHeader(string name, string value) => cabeceras[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (desechada) throw new InvalidOperationException("The UnityWebRequest has already been disposed.");
            if (operacion != null)
                throw new InvalidOperationException("UnityWebRequest has already been sent; cannot begin another request.");
            var mensaje = new HttpRequestMessage(new HttpMethod(metodo), destino);
            // Expect: 100-continue is always off, whatever useHttpContinue says; Unity sends it
            // when useHttpContinue is true.
            mensaje.Headers.ExpectContinue = false;
            if (uploadHandler != null)
            {
                mensaje.Content = new ByteArrayContent(uploadHandler.datos ?? Array.Empty<byte>());
                mensaje.Content.Headers.TryAddWithoutValidation("Content-Type",
                    uploadHandler.contentType ?? "application/octet-stream");
            }
            // The scripts set request headers only (Authorization, X-Gota-*), never content headers.
            foreach (var cabecera in cabeceras) mensaje.Headers.TryAddWithoutValidation(cabecera.Key, cabecera.Value);
            operacion = new UnityWebRequestAsyncOperation();
            cancelacion = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout))
                : new CancellationTokenSource();
            CancellationTokenSource propia = cancelacion;
            Task.Run(() => Transferir(mensaje, propia));
            return operacion;
        }

        private async Task Transferir(HttpRequestMessage mensaje, CancellationTokenSource fuente)
        {
            long estado = 0;
            try
            {
                using (mensaje)
                using (HttpResponseMessage respuesta = await cliente.SendAsync(mensaje,
                    HttpCompletionOption.ResponseHeadersRead, fuente.Token))
                {
                    estado = (long)respuesta.StatusCode;
                    byte[] cuerpo = await respuesta.Content.ReadAsByteArrayAsync(fuente.Token);
                    downloadHandler?.Recibir(Encoding.UTF8.GetString(cuerpo));
                    Terminar(estado, estado >= 200 && estado < 300 ? Result.Success : Result.ProtocolError);
                }
            }
            catch (Exception)
            {
                Terminar(estado, Result.ConnectionError);
            }
            finally
            {
                fuente.Dispose();
            }
        }

        // The outcome is written before hecho, under the lock, so the frame loop sees it whole.
        // Returns false when the request had already ended (an abort wins over a late reply).
        private bool Terminar(long estado, Result fin)
        {
            lock (cerrojo)
            {
                if (operacion == null || resultado != Result.InProgress) return false;
                codigo = estado;
                resultado = fin;
                operacion.hecho = true;
                return true;
            }
        }

        public void Abort()
        {
            if (!Terminar(0, Result.ConnectionError)) return;
            try { cancelacion.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        public void Dispose()
        {
            if (desechada) return;
            Abort();
            desechada = true;
        }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation() { }
    }
}
