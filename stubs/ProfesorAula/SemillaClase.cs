// Part of the stand-in for the teacher's server "TaldaLia Profesor": the seed class read from clase.json.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace ProfesorAula
{
    /// <summary>
    /// The class the server starts from: its name, the challenges, the shop, the basic colours and
    /// the submission activity. Field names are the JSON keys of clase.json.
    /// </summary>
    public sealed class SemillaClase
    {
        public const string ArchivoPredeterminado = "clase.json";
        private static readonly string[] TiposArticulo = { "capa", "lentes", "bigote", "color" };

        public string id;
        public string nombre;
        public PerfilInicial perfil_inicial = new PerfilInicial();
        public List<RetoSemilla> retos = new List<RetoSemilla>();
        public List<ArticuloSemilla> catalogo = new List<ArticuloSemilla>();
        public List<ColorSemilla> colores = new List<ColorSemilla>();
        public ActividadSemilla actividad = new ActividadSemilla();

        public sealed class PerfilInicial
        {
            public int monedas = 20;
            public int nivel = 1;
            public int experiencia_por_nivel = 100;
        }

        public sealed class RetoSemilla
        {
            public string id;
            public string titulo;
            public string area;
            public string categoria;
            public string pregunta;
            /// <summary>Options answered by 0-based index; null for a short-answer challenge.</summary>
            public string[] opciones;
            public int correcta;
            /// <summary>Accepted short answers, compared without case, accents or extra spaces.</summary>
            public string[] respuestas;
            public string pista;
            public int nivel = 1;
            public int puntos;
            public int monedas;
            public int experiencia;
            public int intentos = 1;
            public bool diario;

            public bool DeOpciones => opciones != null && opciones.Length > 0;
        }

        public sealed class ArticuloSemilla
        {
            public string id;
            public string nombre;
            public string tipo;
            public string color;
            public string acento;
            public string forro;
            public string estilo;
            public string patron;
            public string descripcion;
            public string efecto;
            public int precio;
            public int nivel_minimo = 1;
            public bool fuera_temporada;
        }

        public sealed class ColorSemilla
        {
            public string id;
            public string nombre;
            public string color;
            public string efecto;
        }

        public sealed class ActividadSemilla
        {
            public string titulo;
            public string instrucciones;
            public string rubrica;
        }

        /// <summary>
        /// Reads the seed from the given path, or from clase.json beside this assembly when the path
        /// is null. A malformed seed fails here with the reason, not later in a reply.
        /// </summary>
        public static SemillaClase Cargar(string ruta = null)
        {
            ruta = ruta ?? RutaPredeterminada();
            SemillaClase semilla = JsonConvert.DeserializeObject<SemillaClase>(File.ReadAllText(ruta))
                ?? throw new InvalidDataException(ruta + " está vacío.");
            semilla.Validar(ruta);
            return semilla;
        }

        /// <summary>
        /// clase.json is copied to the output folder; a test that references this project gets the
        /// copy beside its own assemblies, so both places are tried.
        /// </summary>
        public static string RutaPredeterminada()
        {
            string junto = Path.Combine(
                Path.GetDirectoryName(typeof(SemillaClase).Assembly.Location) ?? "", ArchivoPredeterminado);
            return File.Exists(junto) ? junto : Path.Combine(AppContext.BaseDirectory, ArchivoPredeterminado);
        }

        private void Validar(string ruta)
        {
            void Falla(string motivo) => throw new InvalidDataException(ruta + ": " + motivo);
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(nombre)) Falla("faltan id o nombre.");
            if (perfil_inicial == null || perfil_inicial.experiencia_por_nivel <= 0) Falla("perfil_inicial no es válido.");
            retos = retos ?? new List<RetoSemilla>();
            catalogo = catalogo ?? new List<ArticuloSemilla>();
            colores = colores ?? new List<ColorSemilla>();
            actividad = actividad ?? new ActividadSemilla();
            var vistos = new HashSet<string>();
            foreach (RetoSemilla reto in retos)
            {
                if (string.IsNullOrWhiteSpace(reto?.id) || !vistos.Add("reto:" + reto.id)) Falla("reto sin id o repetido.");
                if (reto.DeOpciones ? reto.correcta < 0 || reto.correcta >= reto.opciones.Length
                    : reto.respuestas == null || reto.respuestas.Length == 0)
                    Falla("el reto " + reto.id + " necesita opciones con «correcta» o «respuestas».");
                if (reto.intentos < 1) Falla("el reto " + reto.id + " necesita al menos un intento.");
            }
            foreach (ArticuloSemilla articulo in catalogo)
            {
                if (string.IsNullOrWhiteSpace(articulo?.id) || !vistos.Add("articulo:" + articulo.id)) Falla("artículo sin id o repetido.");
                if (Array.IndexOf(TiposArticulo, articulo.tipo) < 0) Falla("tipo desconocido en " + articulo.id + ".");
                // The app sells only colours whose id starts with "color_"; any other colour id
                // is a free basic colour (TiendaMovil).
                if ((articulo.tipo == "color") != articulo.id.StartsWith("color_", StringComparison.Ordinal))
                    Falla("los colores de la tienda llevan el prefijo color_ y solo ellos: " + articulo.id + ".");
                if (articulo.precio < 0) Falla("precio negativo en " + articulo.id + ".");
            }
            foreach (ColorSemilla color in colores)
            {
                if (string.IsNullOrWhiteSpace(color?.id) || !vistos.Add("color:" + color.id)) Falla("color sin id o repetido.");
                if (color.id.StartsWith("color_", StringComparison.Ordinal)) Falla("un color básico no lleva el prefijo color_: " + color.id + ".");
            }
        }
    }
}
