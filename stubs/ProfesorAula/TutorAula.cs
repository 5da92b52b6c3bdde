// Part of the stand-in for the teacher's server "TaldaLia Profesor": the tutor's queue of questions.
// The tutor's model is a service that cannot be had here, so its answers are built from the
// question by a plain rule: its key words, a tiny glossary and an example in the chosen language.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ProfesorAula
{
    /// <summary>
    /// POST /api/tutor queues a job ("en_cola"); each later GET /api/tutor/{id} by its student
    /// moves it one step: "revisando", then "completo" with the answer. A finished question joins
    /// estado.preguntas ("Consultas del aula"), published at once unless the teacher moderates.
    /// </summary>
    public sealed class TutorAula
    {
        private const int MaximoPregunta = 12000;
        private readonly ClaseAula clase;
        private readonly Dictionary<string, Trabajo> trabajos = new Dictionary<string, Trabajo>();
        private readonly List<Consulta> consultas = new List<Consulta>();
        /// <summary>When true, finished answers wait for the teacher's publicar/rechazar.</summary>
        public bool Moderar;

        private static readonly HashSet<string> Vacias = new HashSet<string>(new[]
        {
            "como", "cual", "cuales", "cuando", "cuanto", "cuantos", "donde", "para", "porque", "pero", "sobre",
            "entre", "este", "esta", "esto", "estos", "estas", "eso", "esos", "aquel", "algo", "alguna", "alguno",
            "unos", "unas", "tiene", "tengo", "tienen", "hace", "hacer", "hago", "puedo", "puede", "pueden",
            "sirve", "sirven", "usar", "usarla", "usarlo", "conviene", "debo", "quiero", "necesito", "mucho",
            "muy", "tambien", "solo", "cada", "todo", "todos", "desde", "hasta", "dentro", "fuera", "mejor",
            "diferencia", "explica", "explicame", "significa", "funciona", "ejemplo", "what", "does", "with",
            "that", "this", "from", "have", "there", "their", "where", "which", "when", "would", "could", "should"
        });

        /// <summary>Short code words that count as key words although they have fewer than four letters.</summary>
        private static readonly HashSet<string> PalabrasCodigo = new HashSet<string>(new[]
        {
            "for", "if", "def", "var", "let", "int", "str", "len", "map", "try", "sql", "css", "api"
        });

        /// <summary>
        /// The few concepts the stand-in can define. A key word names one when it equals one of its
        /// roots, or starts with a root of five or more letters. Everything else in the answer
        /// comes from the question itself.
        /// </summary>
        private static readonly (string[] raices, string definicion)[] Glosario =
        {
            (new[] { "funci", "def", "function", "metodo" }, "Una función agrupa instrucciones bajo un nombre para reutilizarlas: recibe parámetros y puede devolver un valor."),
            (new[] { "bucle", "for", "while", "ciclo" }, "Un bucle repite un bloque de instrucciones mientras se cumple una condición o para cada elemento de una colección."),
            (new[] { "variable", "var", "let" }, "Una variable es un nombre que guarda un valor para usarlo y cambiarlo más adelante."),
            (new[] { "lista", "array", "arreglo" }, "Una lista guarda varios valores en orden; cada uno se consulta por su posición, empezando en 0."),
            (new[] { "condici", "if", "else" }, "Una condición (if) decide qué instrucciones se ejecutan según si una expresión es verdadera o falsa."),
            (new[] { "clase", "objeto" }, "Una clase describe un tipo de objeto: sus datos y las funciones (métodos) que trabajan con ellos."),
            (new[] { "cadena", "string", "str" }, "Una cadena es un texto; se escribe entre comillas y se puede unir, recortar o recorrer."),
            (new[] { "error", "excepci" }, "Un error indica qué línea falló y por qué; léelo de abajo arriba y prueba la línea señalada por separado.")
        };

        private sealed class Trabajo
        {
            public string Id;
            public string Sesion;
            public string Pregunta;
            public string Lenguaje;
            public string Estado = "en_cola";
            public string Error = "";
            public JObject Resultado;
        }

        private sealed class Consulta
        {
            public string Id;
            public string Autor;
            public string Pregunta;
            public string Estado;
            public JObject Respuesta;
        }

        public TutorAula(ClaseAula clase)
        {
            this.clase = clase;
        }

        private void ExigirConsultas(AlumnoAula alumno)
        {
            clase.ExigirAcceso(alumno);
            // The app words 403 on the tutor as "El profesor tiene restringidas las consultas…".
            if (!clase.Politica("consultas")) throw new ErrorAula(403, "Las consultas están desactivadas para tu sesión.");
        }

        /// <summary>POST /api/tutor {"pregunta","lenguaje","modo"}.</summary>
        public JObject Crear(AlumnoAula alumno, JObject cuerpo)
        {
            ExigirConsultas(alumno);
            string pregunta = ClaseAula.Texto(cuerpo, "pregunta")?.Trim();
            string lenguaje = ClaseAula.Texto(cuerpo, "lenguaje")?.Trim();
            if (string.IsNullOrEmpty(pregunta)) throw new ErrorAula(400, "Escribe tu pregunta.");
            if (pregunta.Length > MaximoPregunta) throw new ErrorAula(400, "La pregunta supera los 12000 caracteres.");
            if (string.IsNullOrEmpty(lenguaje) || lenguaje.Length > 40) throw new ErrorAula(400, "Elige un tema para la pregunta.");
            var trabajo = new Trabajo
            {
                Id = "job_" + ClaseAula.Hex(8), Sesion = alumno.Sesion, Pregunta = pregunta, Lenguaje = lenguaje
            };
            trabajos[trabajo.Id] = trabajo;
            clase.Avisar(alumno.Rotulo + " preguntó al tutor: " + ClaseAula.Recortar(pregunta.Replace('\n', ' '), 80));
            return Json(trabajo);
        }

        /// <summary>GET /api/tutor/{id}: only its own student sees a job; anyone else gets 404.</summary>
        public JObject Consultar(AlumnoAula alumno, string id)
        {
            ExigirConsultas(alumno);
            if (!trabajos.TryGetValue(id ?? "", out Trabajo trabajo) || trabajo.Sesion != alumno.Sesion)
                throw new ErrorAula(404, "No se encontró esa consulta.");
            if (trabajo.Estado == "en_cola") trabajo.Estado = "revisando";
            else if (trabajo.Estado == "revisando") Terminar(trabajo, alumno);
            return Json(trabajo);
        }

        private void Terminar(Trabajo trabajo, AlumnoAula alumno)
        {
            List<string> claves = PalabrasClave(trabajo.Pregunta, trabajo.Lenguaje);
            if (claves.Count == 0 && !trabajo.Pregunta.Any(char.IsLetter))
            {
                trabajo.Estado = "error";
                trabajo.Error = "La pregunta no tiene palabras que el tutor pueda leer.";
                return;
            }
            var consulta = new Consulta
            {
                Id = "q_" + ClaseAula.Hex(8),
                Autor = alumno.Alias,
                Pregunta = trabajo.Pregunta,
                Estado = Moderar ? "revisando" : "publicada"
            };
            trabajo.Resultado = Responder(trabajo.Pregunta, trabajo.Lenguaje, claves);
            trabajo.Resultado["moderacion"] = Moderar ? "pendiente" : "publicada";
            trabajo.Resultado["pregunta_id"] = consulta.Id;
            trabajo.Estado = "completo";
            consulta.Respuesta = (JObject)trabajo.Resultado.DeepClone();
            consulta.Respuesta.Remove("pregunta_id");
            consulta.Respuesta["tipo"] = "comandos";
            consultas.Add(consulta);
        }

        private static JObject Json(Trabajo trabajo)
        {
            var json = new JObject { ["id"] = trabajo.Id, ["estado"] = trabajo.Estado, ["error"] = trabajo.Error };
            // Copies, so a reply being written outside the lock never shares a token the class may
            // still change (moderation).
            if (trabajo.Resultado != null) json["resultado"] = trabajo.Resultado.DeepClone();
            return json;
        }

        /// <summary>Up to the last 20 class questions, oldest first, as ConsultaTutorAula.</summary>
        public JArray Preguntas() => new JArray(consultas.Skip(Math.Max(0, consultas.Count - 20)).Select(c => new JObject
        {
            ["id"] = c.Id, ["tipo"] = "pregunta", ["pregunta"] = c.Pregunta, ["estado"] = c.Estado,
            ["respuesta"] = c.Respuesta.DeepClone()
        }));

        // ---------------------------------------------------------------- the plain rule

        /// <summary>
        /// Words of four or more letters (or short code words) that are neither filler nor the
        /// chosen topic itself, in order, at most three.
        /// </summary>
        public static List<string> PalabrasClave(string pregunta, string lenguaje)
        {
            var claves = new List<string>();
            var palabra = new StringBuilder();
            foreach (char c in (pregunta ?? "") + " ")
            {
                if (char.IsLetterOrDigit(c) || c == '_') { palabra.Append(c); continue; }
                string candidata = palabra.ToString().ToLowerInvariant();
                palabra.Clear();
                string normal = ClaseAula.Normalizar(candidata);
                if ((candidata.Length >= 4 || PalabrasCodigo.Contains(candidata)) && !candidata.All(char.IsDigit) &&
                    !Vacias.Contains(normal) && normal != ClaseAula.Normalizar(lenguaje) && !claves.Contains(candidata))
                    claves.Add(candidata);
                if (claves.Count == 3) break;
            }
            return claves;
        }

        private static JObject Responder(string pregunta, string lenguaje, List<string> claves)
        {
            string tema = lenguaje == "Programación" ? "programación" : lenguaje;
            string principal = claves.FirstOrDefault() ?? "dato";
            var definiciones = new List<string>();
            foreach (string clave in claves)
                foreach ((string[] raices, string definicion) in Glosario)
                    if (raices.Any(r => Nombra(ClaseAula.Normalizar(clave), r)) && !definiciones.Contains(definicion))
                        definiciones.Add(definicion);
            // Each run of question marks ends one question.
            int preguntas = pregunta.Where((c, i) => c == '?' && (i == 0 || pregunta[i - 1] != '?')).Count();
            var pasos = new List<string>
            {
                "Escribe en una frase qué esperas que haga «" + principal + "» en tu programa.",
                "Prueba el ejemplo, cambia un valor cada vez y observa qué cambia."
            };
            if (claves.Count > 1) pasos.Add("Después relaciona «" + principal + "» con «" + claves[1] + "» en un ejemplo propio.");
            if (preguntas > 1) pasos.Add("Enviaste " + preguntas + " preguntas juntas; haz una cada vez para una respuesta más clara.");
            return new JObject
            {
                ["pregunta"] = pregunta,
                ["resumen"] = claves.Count == 0
                    ? "Tu pregunta es muy corta; añade qué quieres hacer en " + tema + "."
                    : "Tu pregunta trata de " + Enumerar(claves) + " en " + tema + ".",
                ["explicacion"] = definiciones.Count > 0
                    ? string.Join(" ", definiciones)
                    : "No tengo una definición guardada para «" + principal + "»; un ejemplo pequeño te dirá cómo se comporta.",
                ["respuesta"] = "",
                ["pasos"] = new JArray(pasos),
                ["ejemplos"] = new JArray(new JObject
                {
                    ["codigo"] = Ejemplo(lenguaje, principal, pregunta),
                    ["explicacion"] = "Este ejemplo guarda «" + principal + "» en la variable tema y la muestra en pantalla."
                })
            };
        }

        private static bool Nombra(string clave, string raiz) =>
            raiz.Length >= 5 ? clave.StartsWith(raiz, StringComparison.Ordinal) : clave == raiz;

        private static string Ejemplo(string lenguaje, string palabra, string pregunta)
        {
            string linea = ClaseAula.Recortar(pregunta.Replace('\r', ' ').Replace('\n', ' '), 60);
            switch (lenguaje)
            {
                case "Python":
                    return "# " + linea + "\ntema = \"" + palabra + "\"\nprint(tema)";
                case "JavaScript":
                    return "// " + linea + "\nconst tema = \"" + palabra + "\";\nconsole.log(tema);";
                default:
                    return "// " + linea + "\ntema <- \"" + palabra + "\"\nESCRIBIR tema";
            }
        }

        private static string Enumerar(List<string> palabras) => palabras.Count == 1 ? "«" + palabras[0] + "»"
            : string.Join(", ", palabras.Take(palabras.Count - 1).Select(p => "«" + p + "»")) + " y «" + palabras.Last() + "»";

        // ---------------------------------------------------------------- teacher

        public string Listar()
        {
            if (consultas.Count == 0) return "Todavía no hay consultas al tutor" + (Moderar ? " (moderación activa)." : ".");
            var texto = new StringBuilder("Consultas al tutor" + (Moderar ? " (moderación activa)" : "") + ":");
            for (int i = 0; i < consultas.Count; i++)
                texto.Append("\n  ").Append(i + 1).Append(". [").Append(consultas[i].Estado).Append("] ")
                    .Append(consultas[i].Autor).Append(": ").Append(ClaseAula.Recortar(consultas[i].Pregunta.Replace('\n', ' '), 70));
            return texto.ToString();
        }

        /// <summary>Publishes or rejects a class question, chosen by its number in Listar or its id.</summary>
        public string Moderacion(string cual, bool publicar)
        {
            Consulta consulta = int.TryParse(cual, out int numero) && numero >= 1 && numero <= consultas.Count
                ? consultas[numero - 1] : consultas.FirstOrDefault(c => c.Id == cual);
            if (consulta == null) return "No hay ninguna consulta «" + cual + "». Usa «preguntas» para verlas.";
            consulta.Estado = publicar ? "publicada" : "rechazada";
            foreach (Trabajo trabajo in trabajos.Values)
                if (trabajo.Resultado != null && (string)trabajo.Resultado["pregunta_id"] == consulta.Id)
                    trabajo.Resultado["moderacion"] = consulta.Estado;
            return "Consulta de " + consulta.Autor + " " + (publicar ? "publicada." : "rechazada.");
        }
    }
}
