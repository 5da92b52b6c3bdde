// Part of the stand-in for the teacher's server "TaldaLia Profesor": the open class, its policy, its students and their actions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using TaldaLia;

namespace ProfesorAula
{
    /// <summary>
    /// The one class the server keeps in memory. Not thread-safe by itself: ServidorAula holds
    /// Candado around every request and every teacher command. Each reply is built from what the
    /// class holds at that moment; the shapes follow src/EstadoAula.cs field by field.
    /// </summary>
    public sealed class ClaseAula
    {
        /// <summary>The teacher's switches, in the order of PoliticaAula.</summary>
        public static readonly string[] CamposPolitica =
        {
            "aula_activa", "entregas", "consultas", "juegos", "multijugador", "pausa_juegos", "retos",
            "animaciones", "tienda"
        };
        private static readonly string[] Ranuras = { "capa", "lentes", "bigote" };

        public readonly object Candado = new object();
        public SemillaClase Semilla { get; }
        public string Id => Semilla.id;
        public string Nombre => Semilla.nombre;
        public TutorAula Tutor { get; }
        public EntregasAula Entregas { get; }
        public PartidasAula Partidas { get; }
        public readonly List<AlumnoAula> Alumnos = new List<AlumnoAula>();
        /// <summary>
        /// Whether the server offers registrar_nombre (estado.registro_nombre). Off, it acts as an
        /// older teacher's server, so the app's "Actualiza TaldaLia Profesor…" paths can be reached.
        /// </summary>
        public bool RegistroNombre = true;
        private readonly Dictionary<string, bool> politica = new Dictionary<string, bool>();
        private readonly Dictionary<string, AlumnoAula> porSesion = new Dictionary<string, AlumnoAula>();

        /// <summary>Raised with a line for the teacher's console when something worth seeing happens.</summary>
        public event Action<string> Aviso;

        public ClaseAula(SemillaClase semilla)
        {
            Semilla = semilla;
            foreach (string campo in CamposPolitica) politica[campo] = campo != "pausa_juegos";
            Tutor = new TutorAula(this);
            Entregas = new EntregasAula(this);
            Partidas = new PartidasAula(this);
        }

        public bool Politica(string campo) => politica.TryGetValue(campo, out bool valor) && valor;

        public void CambiarPolitica(string campo, bool valor)
        {
            if (!politica.ContainsKey(campo)) throw new ArgumentException("Campo de política desconocido: " + campo);
            politica[campo] = valor;
        }

        internal void Avisar(string texto) => Aviso?.Invoke(texto);

        public static string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

        /// <summary>The student of this session, created on its first request.</summary>
        public AlumnoAula Alumno(string sesion)
        {
            if (!porSesion.TryGetValue(sesion, out AlumnoAula alumno))
            {
                alumno = new AlumnoAula(sesion, Alumnos.Count + 1, "p-" + Hex(6), Semilla.perfil_inicial);
                porSesion[sesion] = alumno;
                Alumnos.Add(alumno);
                Avisar("Entró un alumno nuevo: " + alumno.Rotulo + ".");
            }
            alumno.UltimaVez = DateTime.UtcNow;
            return alumno;
        }

        /// <summary>
        /// Access to anything beyond the state poll needs the student enabled and the class open.
        /// The app words 403 itself and polls the state at once, which then shows the lock.
        /// </summary>
        public void ExigirAcceso(AlumnoAula alumno)
        {
            if (!alumno.Habilitado) throw new ErrorAula(403, "El profesor pausó tu acceso al aula.");
            if (!Politica("aula_activa")) throw new ErrorAula(403, "El profesor cerró el aula temporalmente.");
        }

        /// <summary>GET /api/clase: read with JsonUtility as {clase:{id,nombre,abierta}}.</summary>
        public JObject Clase() => new JObject
        {
            ["clase"] = new JObject { ["id"] = Id, ["nombre"] = Nombre, ["abierta"] = Politica("aula_activa") }
        };

        // ---------------------------------------------------------------- state

        /// <summary>The teacher's switches as PoliticaAula.</summary>
        public JObject PoliticaJson()
        {
            var json = new JObject();
            foreach (string campo in CamposPolitica) json[campo] = politica[campo];
            return json;
        }

        /// <summary>
        /// GET /aula/estado: the whole EstadoAula for this student. Apart from the weekly shop
        /// edition, only running matches change it with the clock, so an unchanged class gives
        /// byte-identical polls, which the app accepts without parsing again.
        /// </summary>
        public JObject Estado(AlumnoAula alumno)
        {
            var estado = new JObject
            {
                ["politica"] = PoliticaJson(),
                ["perfil"] = Perfil(alumno),
                ["preguntas"] = Tutor.Preguntas(),
                ["retos"] = new JArray(Semilla.retos.Select(reto => Reto(alumno, reto))),
                ["partidas"] = Partidas.Lista(alumno),
                ["catalogo"] = new JArray(Semilla.catalogo.Select(articulo => Articulo(alumno, articulo))),
                ["colores_disponibles"] = new JArray(Semilla.colores.Select(color => new JObject
                {
                    ["id"] = color.id, ["nombre"] = color.nombre ?? color.id, ["color"] = color.color ?? "#FFFFFF",
                    ["efecto"] = color.efecto ?? ""
                })),
                ["tienda"] = Coleccion(alumno),
                ["juegos_red"] = new JArray(PartidasAula.JuegosRed),
                // The mana and six-move duels: the app then sends tipo_gota and combate_ampliado.
                ["combate_con_mana"] = true,
                ["combate_ampliado"] = true,
                ["registro_nombre"] = RegistroNombre
            };
            string actual = Partidas.Actual(alumno);
            if (actual != null) estado["partida_id"] = actual;
            return estado;
        }

        private JObject Perfil(AlumnoAula alumno)
        {
            ColorVisible(alumno.ColorId, out string hex, out string efecto);
            return new JObject
            {
                ["habilitado"] = alumno.Habilitado,
                ["alias"] = alumno.Alias,
                ["nombre_registrado"] = alumno.NombreRegistrado,
                ["selmelio_vinculado"] = alumno.SelmelioVinculado,
                ["color_hex"] = hex,
                ["color_id"] = alumno.ColorId,
                ["color_efecto"] = efecto,
                ["comprados"] = new JArray(alumno.Comprados),
                ["equipado"] = new JObject { ["capa"] = alumno.Capa, ["lentes"] = alumno.Lentes, ["bigote"] = alumno.Bigote },
                ["id_publico"] = alumno.IdPublico,
                ["puntos"] = alumno.Puntos,
                ["monedas"] = alumno.Monedas,
                ["nivel"] = alumno.Nivel,
                ["nivel_acceso"] = 1,
                ["experiencia"] = alumno.Experiencia
            };
        }

        private JObject Reto(AlumnoAula alumno, SemillaClase.RetoSemilla reto)
        {
            alumno.Retos.TryGetValue(reto.id, out AlumnoAula.ProgresoReto progreso);
            bool resuelto = progreso?.Resuelto == true, perdido = progreso?.Perdido == true;
            bool pistaPedida = progreso?.PistaPedida == true;
            var json = new JObject
            {
                ["id"] = reto.id,
                ["titulo"] = reto.titulo ?? reto.id,
                ["pregunta"] = reto.pregunta ?? "",
                ["tipo"] = reto.DeOpciones ? "opcion" : "respuesta_corta",
                ["area"] = reto.area ?? "",
                ["categoria"] = reto.categoria ?? "",
                // Daily challenges carry today's date; the others none.
                ["fecha"] = reto.diario ? DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "",
                // The hint is shown only once it was asked for.
                ["pista"] = pistaPedida ? reto.pista ?? "" : ""
            };
            if (reto.DeOpciones) json["opciones"] = new JArray(reto.opciones);
            json["nivel"] = reto.nivel;
            json["puntos"] = reto.puntos;
            json["monedas"] = reto.monedas;
            json["experiencia"] = reto.experiencia;
            json["intentos_restantes"] = Math.Max(0, reto.intentos - (progreso?.IntentosUsados ?? 0));
            json["diario"] = reto.diario;
            json["resuelto"] = resuelto;
            json["perdido"] = perdido;
            json["bloqueado"] = RetoBloqueado(alumno, reto) != null;
            json["pista_disponible"] = !string.IsNullOrEmpty(reto.pista) && !pistaPedida && !resuelto && !perdido;
            return json;
        }

        private string RetoBloqueado(AlumnoAula alumno, SemillaClase.RetoSemilla reto)
        {
            if (!Politica("retos")) return "El profesor desactivó los retos.";
            return alumno.Nivel < reto.nivel ? "Este reto se abre en el nivel " + reto.nivel + "." : null;
        }

        private JObject Articulo(AlumnoAula alumno, SemillaClase.ArticuloSemilla articulo)
        {
            var json = new JObject
            {
                ["id"] = articulo.id,
                ["nombre"] = articulo.nombre ?? articulo.id,
                ["tipo"] = articulo.tipo,
                ["color"] = articulo.color ?? "",
                ["acento"] = articulo.acento ?? "",
                ["forro"] = articulo.forro ?? "",
                ["estilo"] = articulo.estilo ?? "",
                ["patron"] = articulo.patron ?? "",
                ["descripcion"] = articulo.descripcion ?? "",
                ["efecto"] = articulo.efecto ?? "",
                ["precio"] = articulo.precio,
                ["nivel_minimo"] = articulo.nivel_minimo,
                // Items of a past edition stay visible but can no longer be bought.
                ["disponible"] = !articulo.fuera_temporada,
                ["adquirido"] = alumno.Comprados.Contains(articulo.id),
                ["fuera_temporada"] = articulo.fuera_temporada
            };
            return json;
        }

        /// <summary>
        /// The weekly edition is the ISO week; it renews next Monday 00:00 UTC. The offers are the
        /// cheapest items this student can still buy at their level.
        /// </summary>
        private JObject Coleccion(AlumnoAula alumno)
        {
            DateTime hoy = DateTime.UtcNow.Date;
            int dias = ((int)DayOfWeek.Monday - (int)hoy.DayOfWeek + 7) % 7;
            DateTime lunes = hoy.AddDays(dias == 0 ? 7 : dias);
            return new JObject
            {
                ["edicion"] = ISOWeek.GetWeekOfYear(hoy),
                ["renueva_en"] = new DateTimeOffset(lunes, TimeSpan.Zero).ToUnixTimeSeconds(),
                ["ofertas"] = new JArray(Semilla.catalogo
                    .Where(a => !a.fuera_temporada && !alumno.Comprados.Contains(a.id) && a.nivel_minimo <= alumno.Nivel)
                    .OrderBy(a => a.precio).Take(3).Select(a => a.id))
            };
        }

        /// <summary>The colour a student's drop shows in a match, or null for plain water.</summary>
        public string ColorDeGota(AlumnoAula alumno)
        {
            if (alumno.ColorId == "agua") return null;
            ColorVisible(alumno.ColorId, out string hex, out _);
            return hex;
        }

        private void ColorVisible(string colorId, out string hex, out string efecto)
        {
            hex = "#FFFFFF";
            efecto = "";
            SemillaClase.ColorSemilla basico = Semilla.colores.FirstOrDefault(c => c.id == colorId);
            if (basico != null) { hex = basico.color ?? hex; efecto = basico.efecto ?? ""; return; }
            SemillaClase.ArticuloSemilla especial = Semilla.catalogo.FirstOrDefault(a => a.tipo == "color" && a.id == colorId);
            if (especial != null) { hex = especial.color ?? hex; efecto = especial.efecto ?? ""; }
        }

        // ---------------------------------------------------------------- actions

        /// <summary>
        /// POST /aula/accion. On success the reply is the student's new state plus "mensaje" (the
        /// app shows pista ?? mensaje). A refusal throws ErrorAula, answered as 4xx {"error"}.
        /// </summary>
        public JObject Accion(AlumnoAula alumno, JObject cuerpo)
        {
            string accion = Texto(cuerpo, "accion");
            var extra = new JObject();
            string mensaje;
            switch (accion)
            {
                case "registrar_nombre" when RegistroNombre:
                    mensaje = RegistrarNombre(alumno, Texto(cuerpo, "nombre"), Texto(cuerpo, "codigo_selmelio"));
                    break;
                case "responder_reto":
                    ExigirAcceso(alumno);
                    mensaje = ResponderReto(alumno, Texto(cuerpo, "reto_id"), cuerpo["respuesta"], extra);
                    break;
                case "pedir_pista":
                    ExigirAcceso(alumno);
                    mensaje = PedirPista(alumno, Texto(cuerpo, "reto_id"), extra);
                    break;
                case "comprar":
                    ExigirAcceso(alumno);
                    mensaje = Comprar(alumno, Texto(cuerpo, "articulo"));
                    break;
                case "equipar":
                    ExigirAcceso(alumno);
                    mensaje = Equipar(alumno, Texto(cuerpo, "tipo"), Texto(cuerpo, "articulo"));
                    break;
                case "elegir_color":
                    ExigirAcceso(alumno);
                    mensaje = ElegirColor(alumno, Texto(cuerpo, "color_id"));
                    break;
                case "crear_partida":
                    mensaje = Partidas.Crear(alumno, cuerpo);
                    break;
                case "unirse_partida":
                    mensaje = Partidas.Unirse(alumno, cuerpo);
                    break;
                case "salir_partida":
                    mensaje = Partidas.Salir(alumno, cuerpo);
                    break;
                case "jugar_duelo":
                    mensaje = Partidas.Jugar(alumno, cuerpo);
                    break;
                case "lanzar_basquet":
                    mensaje = Partidas.Lanzar(alumno, cuerpo);
                    break;
                case null:
                case "":
                    throw new ErrorAula(400, "Falta la acción.");
                default:
                    throw new ErrorAula(400, Recortar("Acción desconocida: " + accion + ".", 120));
            }
            JObject estado = Estado(alumno);
            estado["mensaje"] = mensaje;
            foreach (KeyValuePair<string, JToken> campo in extra) estado[campo.Key] = campo.Value;
            return estado;
        }

        private string RegistrarNombre(AlumnoAula alumno, string nombre, string codigo)
        {
            nombre = string.Join(" ", (nombre ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            codigo = (codigo ?? "").Trim();
            if (nombre.Length == 0 && codigo.Length == 0)
                throw new ErrorAula(400, "Escribe tu nombre o un código de Selmelio.");
            if (codigo.Length > 0)
            {
                // The Selmelio accounts service cannot be had here: any well-formed code links.
                if (codigo.Length < 4 || codigo.Length > 40 || !codigo.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))
                    throw new ErrorAula(400, "El código de Selmelio no es válido.");
                alumno.SelmelioVinculado = true;
                alumno.NombreRegistrado = true;
                Avisar(alumno.Rotulo + " vinculó su cuenta de Selmelio (" + codigo + ").");
                if (nombre.Length == 0) return "Tu cuenta de Selmelio quedó vinculada al aula.";
            }
            if (nombre.Length > 40 || nombre.Any(char.IsControl))
                throw new ErrorAula(400, "El nombre debe tener entre 1 y 40 caracteres.");
            string anterior = alumno.Rotulo;
            alumno.Alias = nombre;
            alumno.NombreRegistrado = true;
            Avisar(anterior + " se registró como " + nombre + ".");
            return "Te registraste como " + nombre + ".";
        }

        private SemillaClase.RetoSemilla BuscarReto(AlumnoAula alumno, string retoId, bool paraResponder)
        {
            if (string.IsNullOrEmpty(retoId)) throw new ErrorAula(400, "Falta el reto.");
            SemillaClase.RetoSemilla reto = Semilla.retos.FirstOrDefault(r => r.id == retoId)
                ?? throw new ErrorAula(404, "Ese reto no existe.");
            string bloqueo = RetoBloqueado(alumno, reto);
            if (bloqueo != null) throw new ErrorAula(409, bloqueo);
            AlumnoAula.ProgresoReto progreso = alumno.Progreso(reto.id);
            if (paraResponder && progreso.Resuelto) throw new ErrorAula(409, "Ya resolviste este reto.");
            if (paraResponder && progreso.Perdido) throw new ErrorAula(409, "Ya no te quedan intentos en este reto.");
            return reto;
        }

        private string ResponderReto(AlumnoAula alumno, string retoId, JToken respuesta, JObject extra)
        {
            SemillaClase.RetoSemilla reto = BuscarReto(alumno, retoId, true);
            bool correcta = reto.DeOpciones ? Opcion(reto, respuesta) == reto.correcta : RespuestaCorta(reto, respuesta);
            AlumnoAula.ProgresoReto progreso = alumno.Progreso(reto.id);
            extra["correcta"] = correcta;
            if (correcta)
            {
                progreso.Resuelto = true;
                int nivelAntes = alumno.Nivel;
                alumno.Monedas += reto.monedas;
                alumno.Puntos += reto.puntos;
                alumno.Experiencia += reto.experiencia;
                alumno.Nivel = Math.Max(alumno.Nivel, 1 + alumno.Experiencia / Semilla.perfil_inicial.experiencia_por_nivel);
                extra["puntos_ganados"] = reto.puntos;
                extra["experiencia_ganada"] = reto.experiencia;
                Avisar(alumno.Rotulo + " resolvió el reto " + reto.id + ".");
                return "¡Correcto! Ganaste " + EstiloMovil.Monedas(reto.monedas) + " y " + reto.experiencia + " de experiencia." +
                    (alumno.Nivel > nivelAntes ? " Subiste al nivel " + alumno.Nivel + "." : "");
            }
            progreso.IntentosUsados++;
            int quedan = reto.intentos - progreso.IntentosUsados;
            extra["puntos_ganados"] = 0;
            extra["experiencia_ganada"] = 0;
            if (quedan > 0)
                return "Respuesta incorrecta. Te " + (quedan == 1 ? "queda 1 intento." : "quedan " + quedan + " intentos.");
            progreso.Perdido = true;
            string solucion = reto.DeOpciones ? reto.opciones[reto.correcta] : reto.respuestas[0];
            return "Respuesta incorrecta. Se acabaron tus intentos; la respuesta era «" + solucion + "».";
        }

        /// <summary>The app sends an index for an option challenge; the text of an option is also accepted.</summary>
        private static int Opcion(SemillaClase.RetoSemilla reto, JToken respuesta)
        {
            if (respuesta?.Type == JTokenType.Integer || respuesta?.Type == JTokenType.Float)
            {
                double valor = respuesta.Value<double>();
                if (valor != Math.Floor(valor) || valor < 0 || valor >= reto.opciones.Length)
                    throw new ErrorAula(400, "Esa opción no existe.");
                return (int)valor;
            }
            if (respuesta?.Type == JTokenType.String && !string.IsNullOrWhiteSpace((string)respuesta))
            {
                string escrita = Normalizar((string)respuesta);
                int indice = Array.FindIndex(reto.opciones, o => Normalizar(o) == escrita);
                if (indice >= 0) return indice;
                throw new ErrorAula(400, "Esa opción no existe.");
            }
            throw new ErrorAula(400, "Falta la respuesta.");
        }

        private static bool RespuestaCorta(SemillaClase.RetoSemilla reto, JToken respuesta)
        {
            if (respuesta?.Type != JTokenType.String || string.IsNullOrWhiteSpace((string)respuesta))
                throw new ErrorAula(400, "Este reto se responde con un texto corto.");
            string escrita = Normalizar((string)respuesta);
            return reto.respuestas.Any(r => Normalizar(r) == escrita);
        }

        /// <summary>Lower case, no accents, single spaces, no final period.</summary>
        public static string Normalizar(string texto)
        {
            var limpio = new StringBuilder();
            foreach (char c in (texto ?? "").Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD))
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) limpio.Append(c);
            string resultado = string.Join(" ", limpio.ToString().Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            return resultado.TrimEnd('.');
        }

        private string PedirPista(AlumnoAula alumno, string retoId, JObject extra)
        {
            SemillaClase.RetoSemilla reto = BuscarReto(alumno, retoId, false);
            if (string.IsNullOrEmpty(reto.pista)) throw new ErrorAula(409, "Este reto no tiene pista.");
            alumno.Progreso(reto.id).PistaPedida = true;
            extra["pista"] = reto.pista;
            return "Pista de «" + (reto.titulo ?? reto.id) + "».";
        }

        private SemillaClase.ArticuloSemilla BuscarArticulo(string id)
        {
            if (string.IsNullOrEmpty(id)) throw new ErrorAula(400, "Falta el artículo.");
            return Semilla.catalogo.FirstOrDefault(a => a.id == id) ?? throw new ErrorAula(404, "Ese artículo no está en la tienda.");
        }

        private void ExigirTienda()
        {
            if (!Politica("tienda")) throw new ErrorAula(409, "La tienda está cerrada. Puedes elegir colores básicos.");
        }

        private string Comprar(AlumnoAula alumno, string id)
        {
            ExigirTienda();
            SemillaClase.ArticuloSemilla articulo = BuscarArticulo(id);
            string nombre = articulo.nombre ?? articulo.id;
            if (alumno.Comprados.Contains(articulo.id)) throw new ErrorAula(409, "Ya tienes " + nombre + ".");
            if (articulo.fuera_temporada) throw new ErrorAula(409, nombre + " ya no está a la venta.");
            if (alumno.Nivel < articulo.nivel_minimo)
                throw new ErrorAula(409, nombre + " se desbloquea en el nivel " + articulo.nivel_minimo + ".");
            if (alumno.Monedas < articulo.precio)
                throw new ErrorAula(409, "Te faltan " + EstiloMovil.Monedas(articulo.precio - alumno.Monedas) + " para " + nombre + ".");
            alumno.Monedas -= articulo.precio;
            alumno.Comprados.Add(articulo.id);
            Avisar(alumno.Rotulo + " compró " + nombre + ".");
            return "Compraste " + nombre + " por " + EstiloMovil.Monedas(articulo.precio) + ".";
        }

        private string Equipar(AlumnoAula alumno, string tipo, string id)
        {
            if (Array.IndexOf(Ranuras, tipo) < 0) throw new ErrorAula(400, "Solo se equipan capa, lentes o bigote.");
            ExigirTienda();
            if (string.IsNullOrEmpty(id))
            {
                string puesto = alumno.Equipado(tipo);
                alumno.Equipar(tipo, "");
                SemillaClase.ArticuloSemilla quitado = Semilla.catalogo.FirstOrDefault(a => a.id == puesto);
                return quitado == null ? "No llevabas nada en " + tipo + "." : "Guardaste " + (quitado.nombre ?? quitado.id) + " en tu armario.";
            }
            SemillaClase.ArticuloSemilla articulo = BuscarArticulo(id);
            if (articulo.tipo != tipo) throw new ErrorAula(400, (articulo.nombre ?? articulo.id) + " no es de tipo " + tipo + ".");
            if (!alumno.Comprados.Contains(articulo.id)) throw new ErrorAula(409, "Primero compra " + (articulo.nombre ?? articulo.id) + ".");
            alumno.Equipar(tipo, articulo.id);
            return "Te pusiste " + (articulo.nombre ?? articulo.id) + ".";
        }

        /// <summary>
        /// Basic colours (and "agua", no colour) are free and work with the shop closed; a shop
        /// colour must be bought and needs the shop open.
        /// </summary>
        private string ElegirColor(AlumnoAula alumno, string colorId)
        {
            if (string.IsNullOrEmpty(colorId)) throw new ErrorAula(400, "Falta el color.");
            SemillaClase.ColorSemilla basico = Semilla.colores.FirstOrDefault(c => c.id == colorId);
            if (basico != null || colorId == "agua")
            {
                alumno.ColorId = colorId;
                return colorId == "agua" ? "Tu gotita volvió a ser de agua." : "Tu gotita ahora es " + (basico.nombre ?? colorId) + ".";
            }
            SemillaClase.ArticuloSemilla especial = Semilla.catalogo.FirstOrDefault(a => a.tipo == "color" && a.id == colorId)
                ?? throw new ErrorAula(404, "Ese color no existe.");
            ExigirTienda();
            if (!alumno.Comprados.Contains(especial.id)) throw new ErrorAula(409, "Primero compra " + (especial.nombre ?? especial.id) + ".");
            alumno.ColorId = especial.id;
            return "Tu gotita ahora es " + (especial.nombre ?? especial.id) + ".";
        }

        // ---------------------------------------------------------------- helpers

        public static string Texto(JObject cuerpo, string campo)
        {
            JToken valor = cuerpo?[campo];
            return valor == null || valor.Type == JTokenType.Null ? null
                : valor.Type == JTokenType.String ? (string)valor : valor.ToString(Newtonsoft.Json.Formatting.None);
        }

        public static string Recortar(string texto, int maximo) =>
            texto == null || texto.Length <= maximo ? texto : texto.Substring(0, maximo - 1) + "…";
    }
}
