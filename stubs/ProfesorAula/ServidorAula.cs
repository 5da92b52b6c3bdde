// Part of the stand-in for the teacher's server "TaldaLia Profesor": the HTTP listener and its routes.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TaldaLia;

namespace ProfesorAula
{
    /// <summary>
    /// Serves the contract that ClienteAula expects on http://127.0.0.1:{Puerto}/ only. Every request
    /// runs on its own pool thread, so a slow poll never holds up another of the app's channels;
    /// the class is guarded by one lock, held only while a reply is computed. Tests start it
    /// in-process with port 0 and drive the teacher through Comando.
    /// </summary>
    public sealed class ServidorAula : IDisposable
    {
        public const int PuertoPredeterminado = 7871;
        /// <summary>Large enough for a 2 MB file in base64 plus the rest of the JSON.</summary>
        private const long MaximoCuerpo = 3 * 1024 * 1024;
        private const string AlfabetoClave = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        private readonly int puertoPedido;
        private readonly ClaseAula clase;
        private readonly ComandosProfesor comandos;
        private HttpListener escucha;
        private Thread hilo;
        private volatile bool activo;

        public int Puerto { get; private set; }
        public string Clave { get; }
        /// <summary>The text to paste in the app's Inicio: its short form "address | key".</summary>
        public string Invitacion => "127.0.0.1:" + Puerto + " | " + Clave;
        public string Direccion => "http://127.0.0.1:" + Puerto + "/";
        public string NombreClase => clase.Nombre;

        /// <summary>Lines for the teacher's console: new students, names, questions, uploads.</summary>
        public event Action<string> Aviso
        {
            add { lock (clase.Candado) clase.Aviso += value; }
            remove { lock (clase.Candado) clase.Aviso -= value; }
        }

        /// <param name="puerto">0 picks a free loopback port when started.</param>
        /// <param name="clave">The class key; null draws a random one. It must be 6 to 256 printable ASCII characters without spaces, as the app checks.</param>
        /// <param name="rutaSemilla">The seed class; null reads clase.json beside this assembly.</param>
        public ServidorAula(int puerto = 0, string clave = null, string rutaSemilla = null)
        {
            if (puerto < 0 || puerto > 65535) throw new ArgumentOutOfRangeException(nameof(puerto));
            if (clave != null && !DireccionAula.ClaveValida(clave))
                throw new ArgumentException("La clave debe tener de 6 a 256 caracteres ASCII visibles, sin espacios.");
            puertoPedido = puerto;
            Clave = clave ?? NuevaClave();
            clase = new ClaseAula(SemillaClase.Cargar(rutaSemilla));
            comandos = new ComandosProfesor(this, clase);
        }

        private static string NuevaClave()
        {
            var clave = new char[10];
            for (int i = 0; i < clave.Length; i++) clave[i] = AlfabetoClave[RandomNumberGenerator.GetInt32(AlfabetoClave.Length)];
            return new string(clave);
        }

        public void Iniciar()
        {
            if (escucha != null) throw new InvalidOperationException("El servidor ya está iniciado.");
            // Port 0: ask the system for a free loopback port, then listen on it; another process
            // could take it in between, so a few tries.
            for (int intento = 0; ; intento++)
            {
                int puerto = puertoPedido != 0 ? puertoPedido : PuertoLibre();
                var candidata = new HttpListener();
                candidata.Prefixes.Add("http://127.0.0.1:" + puerto + "/");
                try
                {
                    candidata.Start();
                    escucha = candidata;
                    Puerto = puerto;
                    break;
                }
                catch (HttpListenerException error)
                {
                    candidata.Close();
                    if (puertoPedido != 0 || intento >= 4)
                        throw new InvalidOperationException("No se pudo escuchar en 127.0.0.1:" + puerto + ": " + error.Message, error);
                }
            }
            activo = true;
            hilo = new Thread(Escuchar) { IsBackground = true, Name = "ProfesorAula " + Puerto };
            hilo.Start();
        }

        private static int PuertoLibre()
        {
            var sonda = new TcpListener(IPAddress.Loopback, 0);
            sonda.Start();
            int puerto = ((IPEndPoint)sonda.LocalEndpoint).Port;
            sonda.Stop();
            return puerto;
        }

        /// <summary>Runs one teacher command and returns what it prints.</summary>
        public string Comando(string linea)
        {
            lock (clase.Candado)
            {
                // A pause takes effect from now: the matches first catch up with the clock.
                clase.Partidas.Avanzar();
                return comandos.Ejecutar(linea);
            }
        }

        public void Dispose()
        {
            activo = false;
            HttpListener cerrar = escucha;
            escucha = null;
            if (cerrar == null) return;
            try { cerrar.Stop(); } catch (ObjectDisposedException) { }
            cerrar.Close();
            if (hilo != null && hilo != Thread.CurrentThread) hilo.Join(2000);
        }

        private void Escuchar()
        {
            HttpListener propia = escucha;
            while (activo)
            {
                HttpListenerContext contexto;
                try { contexto = propia.GetContext(); }
                catch (Exception) when (!activo) { return; }
                catch (HttpListenerException) { continue; }
                ThreadPool.UnsafeQueueUserWorkItem(_ => Atender(contexto), null);
            }
        }

        // ---------------------------------------------------------------- requests

        private void Atender(HttpListenerContext contexto)
        {
            int codigo;
            JObject respuesta;
            try
            {
                respuesta = Responder(contexto.Request);
                codigo = 200;
            }
            catch (ErrorAula error)
            {
                codigo = error.Codigo;
                respuesta = new JObject { ["error"] = error.Message };
            }
            catch (Exception error)
            {
                codigo = 500;
                respuesta = new JObject { ["error"] = "El servidor del aula tuvo un error interno." };
                clase.Avisar("Error interno en " + contexto.Request.HttpMethod + " " + contexto.Request.Url?.AbsolutePath + ": " + error);
            }
            try
            {
                byte[] cuerpo = Utf8.GetBytes(respuesta.ToString(Formatting.None));
                contexto.Response.StatusCode = codigo;
                contexto.Response.ContentType = "application/json; charset=utf-8";
                contexto.Response.ContentLength64 = cuerpo.Length;
                contexto.Response.Headers["Cache-Control"] = "no-store";
                contexto.Response.OutputStream.Write(cuerpo, 0, cuerpo.Length);
                contexto.Response.Close();
            }
            catch (Exception)
            {
                // The app gave up on the request (timeout or cancel); nothing to answer.
                try { contexto.Response.Abort(); } catch (Exception) { }
            }
        }

        private JObject Responder(HttpListenerRequest peticion)
        {
            string ruta = peticion.Url.AbsolutePath.TrimEnd('/');
            string metodo = peticion.HttpMethod;
            if (ruta == "/health")
            {
                Metodo(metodo, "GET");
                return new JObject { ["app"] = "taldalia" };
            }
            // Every other route needs the class key; the app shows 401 as "Clave de clase incorrecta.".
            string autorizacion = peticion.Headers["Authorization"];
            if (autorizacion == null || autorizacion != "Bearer " + Clave) throw new ErrorAula(401, "Clave de clase incorrecta.");
            if (ruta == "/api/clase")
            {
                Metodo(metodo, "GET");
                lock (clase.Candado) return clase.Clase();
            }
            bool aula = ruta == "/aula/estado" || ruta == "/aula/accion" || ruta == "/aula/mesa" || ruta == "/aula/carrera";
            bool tutor = ruta == "/api/tutor" || ruta.StartsWith("/api/tutor/", StringComparison.Ordinal);
            bool entregas = ruta == "/api/entregas" || ruta.StartsWith("/api/entregas/", StringComparison.Ordinal);
            if (!aula && !tutor && !entregas) throw new ErrorAula(404, "Ruta desconocida.");

            JObject cuerpo = metodo == "POST" ? LeerCuerpo(peticion) : null;
            string sesion = Sesion(peticion, cuerpo);
            string juegos = peticion.Headers["X-Gota-Juegos"];
            lock (clase.Candado)
            {
                AlumnoAula alumno = clase.Alumno(sesion);
                if (juegos != null) alumno.Juegos = juegos;
                // Real-time matches catch up with the clock before anything is read or changed.
                clase.Partidas.Avanzar();
                switch (ruta)
                {
                    case "/aula/estado":
                        Metodo(metodo, "GET");
                        return clase.Estado(alumno);
                    case "/aula/accion":
                        Metodo(metodo, "POST");
                        return clase.Accion(alumno, cuerpo);
                    // The live channels: a POST carries the target or the turn, a GET only asks.
                    case "/aula/mesa":
                        return cuerpo != null ? clase.Partidas.Mesa(alumno, ClaseAula.Texto(cuerpo, "partida_id"), cuerpo)
                            : Get(metodo, () => clase.Partidas.Mesa(alumno, peticion.QueryString["partida_id"], null));
                    case "/aula/carrera":
                        return cuerpo != null
                            ? clase.Partidas.Carrera(alumno, ClaseAula.Texto(cuerpo, "partida_id"), ClaseAula.Texto(cuerpo, "direccion") ?? "")
                            : Get(metodo, () => clase.Partidas.Carrera(alumno, peticion.QueryString["partida_id"], null));
                    case "/api/tutor":
                        Metodo(metodo, "POST");
                        return clase.Tutor.Crear(alumno, cuerpo);
                    case "/api/entregas":
                        return metodo == "POST" ? clase.Entregas.Subir(alumno, cuerpo) : Get(metodo, () => clase.Entregas.Lista(alumno));
                }
                string id = ruta.Substring(ruta.LastIndexOf('/') + 1);
                Metodo(metodo, "GET");
                return tutor ? clase.Tutor.Consultar(alumno, id) : clase.Entregas.Detalle(alumno, id);
            }
        }

        private static JObject Get(string metodo, Func<JObject> leer)
        {
            Metodo(metodo, "GET");
            return leer();
        }

        private static void Metodo(string metodo, string esperado)
        {
            if (metodo != esperado) throw new ErrorAula(405, "Método no admitido: usa " + esperado + ".");
        }

        /// <summary>
        /// The app sends the session as X-Gota-Sesion on every call but /health and /api/clase, and
        /// also as ?sesion= or the body's "sesion" on the /aula routes; the header wins.
        /// </summary>
        private static string Sesion(HttpListenerRequest peticion, JObject cuerpo)
        {
            string sesion = peticion.Headers["X-Gota-Sesion"];
            if (string.IsNullOrEmpty(sesion)) sesion = peticion.QueryString["sesion"];
            if (string.IsNullOrEmpty(sesion)) sesion = ClaseAula.Texto(cuerpo, "sesion");
            if (string.IsNullOrEmpty(sesion) || sesion.Length > 64 || !sesion.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_'))
                throw new ErrorAula(400, "Falta la sesión del alumno.");
            return sesion;
        }

        private static JObject LeerCuerpo(HttpListenerRequest peticion)
        {
            if (peticion.ContentLength64 > MaximoCuerpo) throw new ErrorAula(413, "La solicitud es demasiado grande.");
            string texto;
            using (var lector = new MemoryStream())
            {
                var bloque = new byte[81920];
                int leidos;
                while ((leidos = peticion.InputStream.Read(bloque, 0, bloque.Length)) > 0)
                {
                    lector.Write(bloque, 0, leidos);
                    if (lector.Length > MaximoCuerpo) throw new ErrorAula(413, "La solicitud es demasiado grande.");
                }
                texto = Utf8.GetString(lector.GetBuffer(), 0, (int)lector.Length);
            }
            try
            {
                using (var lector = new JsonTextReader(new StringReader(texto)) { DateParseHandling = DateParseHandling.None })
                    return JToken.ReadFrom(lector) as JObject ?? throw new ErrorAula(400, "La solicitud debe ser un objeto JSON.");
            }
            catch (JsonException)
            {
                throw new ErrorAula(400, "La solicitud no es JSON válido.");
            }
        }
    }
}
