using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using SelectorDocumentos;

namespace TaldaLia
{
    /// <summary>
    /// The file a pupil picked for a submission, kept by ClienteAula as the draft until the server
    /// confirms the upload. Id is taken once per draft, so a retried upload sends the same
    /// solicitud_id.
    /// </summary>
    internal sealed class AdjuntoEntrega
    {
        internal const int LimiteTexto = 256 * 1024, LimiteDocumento = 2 * 1024 * 1024;

        /// <summary>
        /// The class languages. A TXT may declare one of them; the typed name is matched ignoring
        /// case and this spelling is the one sent.
        /// </summary>
        internal static readonly string[] Lenguajes =
        {
            "Python", "JavaScript", "TypeScript", "Java", "C", "C++", "C#", "Go", "Rust", "Kotlin",
            "Swift", "PHP", "Ruby", "SQL", "HTML", "CSS"
        };

        /// <summary>
        /// Code extensions and the language each one implies; every value is in Lenguajes.
        /// </summary>
        internal static readonly Dictionary<string, string> Codigo = new Dictionary<string, string>
        {
            { ".py", "Python" }, { ".js", "JavaScript" }, { ".ts", "TypeScript" }, { ".java", "Java" },
            { ".c", "C" }, { ".h", "C" }, { ".cpp", "C++" }, { ".cc", "C++" }, { ".hpp", "C++" },
            { ".cs", "C#" }, { ".go", "Go" }, { ".rs", "Rust" }, { ".kt", "Kotlin" }, { ".swift", "Swift" },
            { ".php", "PHP" }, { ".rb", "Ruby" }, { ".sql", "SQL" }, { ".html", "HTML" }, { ".htm", "HTML" },
            { ".css", "CSS" }
        };

        /// <summary>
        /// What the picker offers. Phones often type source files as octet-stream, so that is let
        /// through and the extension decides.
        /// </summary>
        private static readonly string[] Tipos =
        {
            "text/*", "application/javascript", "application/octet-stream",
            "application/vnd.openxmlformats-officedocument.wordprocessingml.document", "image/png", "image/jpeg"
        };

        internal string Nombre { get; }
        internal byte[] Contenido { get; }
        internal string Id { get; }
        internal string Lenguaje { get; private set; }
        /// <summary>
        /// "respuestas" for written answers; null lets the server detect the format.
        /// </summary>
        internal string FormatoRevision { get; private set; }
        internal bool PuedeElegirLenguaje { get; }
        internal bool PuedeElegirFormato { get; }

        private AdjuntoEntrega(string nombre, byte[] contenido, string lenguaje, bool texto)
        {
            Nombre = nombre;
            Contenido = contenido;
            Lenguaje = lenguaje;
            PuedeElegirLenguaje = texto;
            // Code is reviewed as code; every other kind may hold written answers.
            PuedeElegirFormato = lenguaje == null;
            Id = Guid.NewGuid().ToString("N");
        }

        internal void ElegirRevision(string lenguaje, bool respuestas)
        {
            FormatoRevision = respuestas ? "respuestas" : null;
            // Only a TXT takes the typed language; code keeps the one from its extension.
            if (PuedeElegirLenguaje) Lenguaje = string.IsNullOrEmpty(lenguaje) ? null : lenguaje;
        }

        /// <summary>
        /// Opens the phone's picker, reads and checks the chosen file, and calls back exactly once:
        /// (adjunto, null) or (null, the message for the pupil).
        /// </summary>
        internal static IEnumerator Elegir(Action<AdjuntoEntrega, string> alTerminar)
        {
            string ruta = null, fallo = null;
            bool respondido = false;
            Selector.Elegir(Tipos, elegida => { ruta = elegida; respondido = true; });
            while (!respondido) yield return null;
            if (ruta == null) fallo = "No se eligió ningún archivo.";
            AdjuntoEntrega adjunto = fallo == null ? Leer(ruta, out fallo) : null;
            alTerminar(adjunto, fallo);
        }

        private static AdjuntoEntrega Leer(string ruta, out string fallo)
        {
            string nombre = Path.GetFileName(ruta);
            string extension = Path.GetExtension(nombre).ToLowerInvariant();
            bool texto = extension == ".txt";
            bool documento = extension == ".docx" || extension == ".png" || extension == ".jpg" || extension == ".jpeg";
            Codigo.TryGetValue(extension, out string lenguaje);
            if (lenguaje == null && !texto && extension != ".md" && !documento)
            {
                fallo = "Ese tipo de archivo no se admite. Elige código, TXT, Markdown, DOCX, PNG o JPEG.";
                return null;
            }

            int limite = documento ? LimiteDocumento : LimiteTexto;
            byte[] contenido = null;
            try
            {
                // The size is checked before reading, so a huge file is never loaded.
                if (new FileInfo(ruta).Length <= limite) contenido = File.ReadAllBytes(ruta);
            }
            catch (Exception)
            {
                fallo = "No se pudo leer el archivo elegido.";
                return null;
            }
            if (contenido == null || contenido.Length > limite)
                fallo = documento ? "Los archivos DOCX, PNG y JPEG pueden pesar hasta 2 MB."
                    : "Los archivos de código, TXT y Markdown pueden pesar hasta 256 KB.";
            else if (contenido.Length == 0) fallo = "El archivo está vacío.";
            else fallo = null;
            return fallo == null ? new AdjuntoEntrega(nombre, contenido, lenguaje, texto) : null;
        }
    }
}
