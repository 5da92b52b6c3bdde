// Part of the stand-in for the teacher's server "TaldaLia Profesor": the students' submissions and their review.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using TaldaLia;

namespace ProfesorAula
{
    /// <summary>
    /// POST /api/entregas checks and keeps a file; GET /api/entregas lists the student's own; each
    /// GET /api/entregas/{id} by its student moves it one step: "en_cola", then "revisando" with a
    /// preliminary analysis, then "calificado" with a review computed from its content. Word files
    /// and images cannot be read by that rule, so they wait as "pendiente_profesor" until the
    /// teacher's calificar command returns them as "devuelta".
    /// </summary>
    public sealed class EntregasAula
    {
        // The code extensions (with the language each implies) and the size limits are the app's
        // own, AdjuntoEntrega.Codigo, LimiteTexto and LimiteDocumento, so the server takes exactly
        // the files the app lets a student pick.
        private readonly ClaseAula clase;
        private readonly List<Entrega> entregas = new List<Entrega>();

        private sealed class Entrega
        {
            public string Id;
            public string Sesion;
            public string Alumno;
            public string Nombre;
            public string Tipo;
            public string Lenguaje;
            public bool LenguajeDado;
            public string Formato;
            public string SolicitudId;
            public string Fecha;
            public byte[] Contenido;
            public string Estado = "en_cola";
            public string Mensaje;
            public JObject ResultadoParcial;
            public JObject Resultado;
        }

        public EntregasAula(ClaseAula clase)
        {
            this.clase = clase;
        }

        private void ExigirEntregas(AlumnoAula alumno)
        {
            clase.ExigirAcceso(alumno);
            if (!clase.Politica("entregas")) throw new ErrorAula(403, "El profesor tiene desactivadas las entregas.");
        }

        private JObject Actividad()
        {
            SemillaClase.ActividadSemilla actividad = clase.Semilla.actividad;
            return new JObject
            {
                ["titulo"] = actividad.titulo ?? "", ["instrucciones"] = actividad.instrucciones ?? "",
                ["rubrica"] = actividad.rubrica ?? ""
            };
        }

        /// <summary>GET /api/entregas: the activity and this student's submissions, newest first.</summary>
        public JObject Lista(AlumnoAula alumno)
        {
            ExigirEntregas(alumno);
            return new JObject
            {
                ["actividad"] = Actividad(),
                ["entregas"] = new JArray(entregas.Where(e => e.Sesion == alumno.Sesion).Reverse().Select(e => Json(e, false)))
            };
        }

        /// <summary>GET /api/entregas/{id}: the full submission, advanced one review step.</summary>
        public JObject Detalle(AlumnoAula alumno, string id)
        {
            ExigirEntregas(alumno);
            Entrega entrega = entregas.FirstOrDefault(e => e.Id == id && e.Sesion == alumno.Sesion)
                ?? throw new ErrorAula(404, "No se encontró esa entrega.");
            Avanzar(entrega);
            return Json(entrega, true);
        }

        /// <summary>
        /// POST /api/entregas {"alumno","nombre","contenido_base64","lenguaje"?,"formato_revision"?,
        /// "solicitud_id"?}. A repeated solicitud_id of the same student returns the first upload.
        /// </summary>
        public JObject Subir(AlumnoAula alumno, JObject cuerpo)
        {
            ExigirEntregas(alumno);
            string solicitud = ClaseAula.Texto(cuerpo, "solicitud_id");
            if (!string.IsNullOrEmpty(solicitud))
            {
                Entrega repetida = entregas.FirstOrDefault(e => e.Sesion == alumno.Sesion && e.SolicitudId == solicitud);
                if (repetida != null) return Json(repetida, true);
            }
            if (string.IsNullOrWhiteSpace(ClaseAula.Texto(cuerpo, "alumno"))) throw new ErrorAula(400, "Falta tu nombre en la entrega.");
            string nombre = ClaseAula.Texto(cuerpo, "nombre")?.Trim();
            if (string.IsNullOrEmpty(nombre) || nombre.Length > 120 || nombre.IndexOfAny(new[] { '/', '\\' }) >= 0 ||
                nombre.Any(char.IsControl))
                throw new ErrorAula(400, "El nombre del archivo no es válido.");
            string extension = Path.GetExtension(nombre).ToLowerInvariant();
            string tipo = AdjuntoEntrega.Codigo.ContainsKey(extension) ? "codigo"
                : extension == ".txt" || extension == ".md" ? "texto"
                : extension == ".docx" ? "documento"
                : extension == ".png" || extension == ".jpg" || extension == ".jpeg" ? "imagen" : null;
            if (tipo == null)
                throw new ErrorAula(400, "Ese tipo de archivo no se admite. Usa código, TXT, Markdown, DOCX, PNG o JPEG.");
            string base64 = ClaseAula.Texto(cuerpo, "contenido_base64");
            if (string.IsNullOrEmpty(base64)) throw new ErrorAula(400, "El archivo está vacío.");
            byte[] contenido = new byte[base64.Length * 3 / 4];
            if (!Convert.TryFromBase64String(base64, contenido, out int leidos))
                throw new ErrorAula(400, "El contenido del archivo no es base64 válido.");
            Array.Resize(ref contenido, leidos);
            if (contenido.Length == 0) throw new ErrorAula(400, "El archivo está vacío.");
            bool esTexto = tipo == "codigo" || tipo == "texto";
            int limite = esTexto ? AdjuntoEntrega.LimiteTexto : AdjuntoEntrega.LimiteDocumento;
            if (contenido.Length > limite)
                throw new ErrorAula(413, "El archivo supera " + (esTexto ? "256 KB" : "2 MB") + ".");
            if (esTexto ? Leer(contenido) == null : !Firma(extension, contenido))
                throw new ErrorAula(400, esTexto ? "El archivo no es texto UTF-8." : "El contenido no corresponde a un archivo " + extension + ".");
            string lenguaje = ClaseAula.Texto(cuerpo, "lenguaje")?.Trim();
            if (lenguaje?.Length > 40) throw new ErrorAula(400, "El lenguaje indicado es demasiado largo.");
            bool dado = !string.IsNullOrEmpty(lenguaje);
            if (!dado) lenguaje = AdjuntoEntrega.Codigo.TryGetValue(extension, out string propio) ? propio : null;
            var entrega = new Entrega
            {
                Id = ClaseAula.Hex(16),
                Sesion = alumno.Sesion,
                Alumno = alumno.Alias,
                Nombre = nombre,
                Tipo = tipo,
                Lenguaje = esTexto ? lenguaje : null,
                LenguajeDado = dado,
                Formato = ClaseAula.Texto(cuerpo, "formato_revision"),
                SolicitudId = solicitud,
                Fecha = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                Contenido = contenido,
                Mensaje = "Recibimos " + nombre + " (" + Tamano(contenido.Length) + ")."
            };
            entregas.Add(entrega);
            clase.Avisar(alumno.Rotulo + " entregó " + nombre + " (" + Tamano(contenido.Length) + ").");
            return Json(entrega, true);
        }

        private static string Tamano(int bytes) => bytes < 1024 ? bytes + " B" : (bytes + 1023) / 1024 + " KB";

        private static string Leer(byte[] contenido)
        {
            try
            {
                string texto = new UTF8Encoding(false, true).GetString(contenido);
                return texto.IndexOf('\0') >= 0 ? null : texto.TrimStart('\uFEFF');
            }
            catch (DecoderFallbackException)
            {
                return null;
            }
        }

        private static bool Firma(string extension, byte[] b)
        {
            switch (extension)
            {
                case ".png": return b.Length > 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47;
                case ".jpg":
                case ".jpeg": return b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF;
                case ".docx": return b.Length > 4 && b[0] == 0x50 && b[1] == 0x4B && b[2] == 0x03 && b[3] == 0x04;
                default: return false;
            }
        }

        private JObject Json(Entrega entrega, bool completo)
        {
            var json = new JObject
            {
                ["id"] = entrega.Id, ["nombre"] = entrega.Nombre, ["tipo"] = entrega.Tipo, ["estado"] = entrega.Estado
            };
            if (entrega.Lenguaje != null) json["lenguaje"] = entrega.Lenguaje;
            json["fecha"] = entrega.Fecha;
            json["mensaje"] = entrega.Mensaje;
            if (!completo) return json;
            json["actividad"] = Actividad();
            if (entrega.ResultadoParcial != null) json["resultado_parcial"] = entrega.ResultadoParcial.DeepClone();
            if (entrega.Resultado != null) json["resultado"] = entrega.Resultado.DeepClone();
            return json;
        }

        // ---------------------------------------------------------------- the plain review rule

        private void Avanzar(Entrega entrega)
        {
            if (entrega.Estado == "en_cola")
            {
                entrega.Estado = "revisando";
                entrega.ResultadoParcial = Preliminar(entrega);
            }
            else if (entrega.Estado == "revisando")
            {
                string texto = entrega.Tipo == "codigo" || entrega.Tipo == "texto" ? Leer(entrega.Contenido) : null;
                if (texto == null)
                {
                    entrega.Estado = "pendiente_profesor";
                    entrega.Mensaje = "El profesor revisará este archivo en persona.";
                    return;
                }
                entrega.Estado = "calificado";
                entrega.Resultado = entrega.Lenguaje != null ? RevisarCodigo(entrega, texto) : RevisarTexto(entrega, texto);
                entrega.Mensaje = "Revisión lista.";
            }
        }

        private static string[] Lineas(string texto)
        {
            string[] lineas = texto.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            return lineas.Length > 1 && lineas[^1].Length == 0 ? lineas[..^1] : lineas;
        }

        private static JObject Preliminar(Entrega entrega)
        {
            string texto = entrega.Tipo == "codigo" || entrega.Tipo == "texto" ? Leer(entrega.Contenido) : null;
            string resumen = texto == null
                ? (entrega.Tipo == "imagen" ? "Imagen de " + Tamano(entrega.Contenido.Length) + " recibida."
                    : "Documento de Word de " + Tamano(entrega.Contenido.Length) + " recibido.")
                : Lineas(texto).Length + " líneas, " + Lineas(texto).Count(l => l.Trim().Length > 0) + " con contenido" +
                  (entrega.Lenguaje != null ? ", en " + entrega.Lenguaje + "." : ", sin lenguaje indicado.");
            return new JObject { ["resumen"] = resumen, ["tipo"] = "preliminar" };
        }

        private static string[] Comentarios(string lenguaje)
        {
            switch (lenguaje)
            {
                case "Python": case "Bash": case "Ruby": return new[] { "#" };
                case "SQL": return new[] { "--" };
                case "HTML": return new[] { "<!--" };
                case "CSS": return new[] { "/*", "*" };
                case "JavaScript": case "TypeScript": case "Java": case "C": case "C++": case "C#": case "Go":
                case "PHP": case "Kotlin": case "Swift":
                    return new[] { "//", "/*", "*" };
                default: return new[] { "#", "//", "--", "/*" };
            }
        }

        /// <summary>
        /// For code, and for a text sent with a language. Ten points: language given in the request
        /// (2), content by non-blank lines (4), comments (2), tidiness:
        /// no line over 100 characters and no trailing spaces (2). Long lines and TODOs are listed
        /// with their line numbers.
        /// </summary>
        private static JObject RevisarCodigo(Entrega entrega, string texto)
        {
            string[] lineas = Lineas(texto);
            int conContenido = lineas.Count(l => l.Trim().Length > 0);
            string[] marcas = Comentarios(entrega.Lenguaje);
            int comentarios = lineas.Count(l => marcas.Any(m => l.TrimStart().StartsWith(m, StringComparison.Ordinal)));
            var largas = new List<int>();
            var pendientes = new List<int>();
            int espacios = 0;
            for (int i = 0; i < lineas.Length; i++)
            {
                if (lineas[i].Length > 100) largas.Add(i + 1);
                if (lineas[i].Contains("TODO", StringComparison.Ordinal)) pendientes.Add(i + 1);
                if (lineas[i].Length > 0 && char.IsWhiteSpace(lineas[i][^1])) espacios++;
            }
            // The criterion looks at what the request said; the comment marks follow the language
            // the extension implies when none was given.
            bool dado = entrega.LenguajeDado;
            int contenido = conContenido >= 12 ? 4 : conContenido >= 8 ? 3 : conContenido >= 4 ? 2 : conContenido >= 1 ? 1 : 0;
            int notaComentarios = comentarios >= Math.Max(1, conContenido / 10) ? 2 : comentarios >= 1 ? 1 : 0;
            int orden = 2 - (largas.Count > 0 ? 1 : 0) - (espacios > 0 ? 1 : 0);
            var fortalezas = new List<string>();
            var mejoras = new List<string>();
            if (dado) fortalezas.Add("Indicaste el lenguaje: " + entrega.Lenguaje + ".");
            else mejoras.Add("Indica el lenguaje del archivo.");
            if (contenido >= 3) fortalezas.Add("El programa tiene " + conContenido + " líneas con contenido.");
            else mejoras.Add("El programa tiene solo " + conContenido + " líneas con contenido; complétalo.");
            if (notaComentarios == 2) fortalezas.Add("Comentaste el código (" + comentarios + " líneas de comentario).");
            else mejoras.Add(comentarios == 0 ? "Añade comentarios que expliquen cada parte." : "Añade algún comentario más.");
            if (largas.Count > 0) mejoras.Add("Parte las líneas de más de 100 caracteres.");
            if (espacios > 0) mejoras.Add("Quita los espacios al final de " + espacios + (espacios == 1 ? " línea." : " líneas."));
            var diagnosticos = new JArray();
            var avisos = largas.Take(5).Select(linea => (linea, "La línea tiene " + lineas[linea - 1].Length + " caracteres.",
                    "Divídela en dos o usa variables intermedias."))
                .Concat(pendientes.Take(5).Select(linea => (linea, "Queda un TODO pendiente.", "Termínalo o bórralo.")));
            foreach ((int linea, string mensaje, string pista) in avisos.OrderBy(a => a.Item1))
                diagnosticos.Add(new JObject { ["linea"] = linea, ["mensaje"] = mensaje, ["pista"] = pista });
            int nota = (dado ? 2 : 0) + contenido + notaComentarios + orden;
            return new JObject
            {
                ["resumen"] = entrega.Nombre + ": " + lineas.Length + " líneas (" + conContenido + " con contenido) en " +
                    entrega.Lenguaje + (dado ? "." : " (deducido de la extensión)."),
                ["explicacion"] = "Revisión automática por reglas: lenguaje, contenido, comentarios y orden.",
                ["moderacion"] = "publicada",
                ["tipo"] = "automatica",
                ["perfil_material"] = "codigo",
                ["nota"] = nota,
                ["escala"] = 10,
                ["fortalezas"] = new JArray(fortalezas),
                ["mejoras"] = new JArray(mejoras),
                ["pasos"] = new JArray(mejoras.Count > 0 ? "Corrige lo de «Cómo mejorar» y vuelve a entregar." : "Prueba el programa con otros datos."),
                ["criterios"] = new JArray(
                    Criterio("Lenguaje indicado", dado ? 2 : 0, 2, dado ? entrega.Lenguaje : "Sin lenguaje."),
                    Criterio("Contenido", contenido, 4, Contar(conContenido, "línea con contenido", "líneas con contenido") + "."),
                    Criterio("Comentarios", notaComentarios, 2, Contar(comentarios, "línea de comentario", "líneas de comentario") + "."),
                    Criterio("Orden", orden, 2, Contar(largas.Count, "línea larga", "líneas largas") + ", " +
                        Contar(espacios, "con espacios al final", "con espacios al final") + ".")),
                ["diagnosticos"] = diagnosticos
            };
        }

        /// <summary>
        /// Ten points for a text without a language: length in words (4), paragraphs (3), and no
        /// paragraph over 200 words (3). With formato_revision "respuestas" each paragraph is one
        /// answer, listed under "Revisión por pregunta".
        /// </summary>
        private static JObject RevisarTexto(Entrega entrega, string texto)
        {
            var parrafos = new List<string>();
            var actual = new StringBuilder();
            foreach (string linea in Lineas(texto))
            {
                if (linea.Trim().Length == 0) { if (actual.Length > 0) parrafos.Add(actual.ToString()); actual.Clear(); }
                else actual.Append(actual.Length > 0 ? " " : "").Append(linea.Trim());
            }
            if (actual.Length > 0) parrafos.Add(actual.ToString());
            int[] palabras = parrafos.Select(p => p.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length).ToArray();
            int total = palabras.Sum();
            int extension = total >= 150 ? 4 : total >= 80 ? 3 : total >= 30 ? 2 : total >= 1 ? 1 : 0;
            int bloques = Math.Min(3, parrafos.Count);
            int largos = palabras.Count(n => n > 200);
            int orden = largos == 0 ? 3 : 1;
            bool respuestas = entrega.Formato == "respuestas";
            var pasos = new JArray();
            if (respuestas)
                for (int i = 0; i < parrafos.Count; i++)
                    pasos.Add("Respuesta " + (i + 1) + ": " + palabras[i] + (palabras[i] == 1 ? " palabra." : " palabras."));
            else pasos.Add("Relee el texto en voz alta y ajusta las frases más largas.");
            var mejoras = new List<string>();
            if (extension < 3) mejoras.Add("Desarrolla más tus ideas: escribiste " + total + " palabras.");
            if (bloques < 2) mejoras.Add("Separa el texto en párrafos.");
            if (largos > 0) mejoras.Add("Divide los párrafos de más de 200 palabras.");
            return new JObject
            {
                ["resumen"] = entrega.Nombre + ": " + total + " palabras en " + parrafos.Count + (parrafos.Count == 1 ? " párrafo." : " párrafos."),
                ["explicacion"] = "Revisión automática por reglas: extensión, párrafos y orden.",
                ["moderacion"] = "publicada",
                ["tipo"] = "automatica",
                ["perfil_material"] = respuestas ? "texto" : "documento",
                ["nota"] = extension + bloques + orden,
                ["escala"] = 10,
                ["fortalezas"] = new JArray(total > 0 ? "Entregaste un texto de " + total + " palabras." : "Entregaste a tiempo."),
                ["mejoras"] = new JArray(mejoras),
                ["pasos"] = pasos,
                ["criterios"] = new JArray(
                    Criterio("Extensión", extension, 4, total + " palabras."),
                    Criterio("Párrafos", bloques, 3, parrafos.Count + " párrafos."),
                    Criterio("Orden", orden, 3, largos + " párrafos de más de 200 palabras.")),
                ["diagnosticos"] = new JArray()
            };
        }

        private static string Contar(int n, string uno, string varios) => n + " " + (n == 1 ? uno : varios);

        private static JObject Criterio(string nombre, int puntos, int maximo, string comentario) => new JObject
        {
            ["criterio"] = ClaseAula.Normalizar(nombre).Replace(' ', '_'), ["nombre"] = nombre, ["comentario"] = comentario,
            ["puntos"] = puntos, ["maximo"] = maximo
        };

        // ---------------------------------------------------------------- teacher

        public string Listar()
        {
            if (entregas.Count == 0) return "Todavía no hay entregas.";
            var texto = new StringBuilder("Entregas:");
            for (int i = 0; i < entregas.Count; i++)
            {
                Entrega e = entregas[i];
                texto.Append("\n  ").Append(i + 1).Append(". ").Append(e.Alumno).Append(" · ").Append(e.Nombre)
                    .Append(" · ").Append(e.Estado);
                if (e.Resultado?["nota"] != null) texto.Append(" · nota ").Append(((double)e.Resultado["nota"]).ToString("0.##", CultureInfo.InvariantCulture));
            }
            return texto.ToString();
        }

        /// <summary>The teacher grades a submission (by its number in Listar or its id); it becomes "devuelta".</summary>
        public string Calificar(string cual, double nota, string comentario)
        {
            Entrega entrega = int.TryParse(cual, out int numero) && numero >= 1 && numero <= entregas.Count
                ? entregas[numero - 1] : entregas.FirstOrDefault(e => e.Id == cual);
            if (entrega == null) return "No hay ninguna entrega «" + cual + "». Usa «entregas» para verlas.";
            if (nota < 0 || nota > 10) return "La nota va de 0 a 10.";
            entrega.Estado = "devuelta";
            entrega.Mensaje = "El profesor devolvió tu trabajo.";
            entrega.Resultado = new JObject
            {
                ["resumen"] = string.IsNullOrWhiteSpace(comentario) ? "Calificado por el profesor." : comentario.Trim(),
                ["moderacion"] = "publicada",
                ["tipo"] = "profesor",
                ["nota"] = nota,
                ["escala"] = 10
            };
            return entrega.Alumno + " · " + entrega.Nombre + ": devuelta con " + nota.ToString("0.##", CultureInfo.InvariantCulture) + "/10.";
        }
    }
}
