// Part of the stand-in for the teacher's server "TaldaLia Profesor": the teacher's typed commands.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using TaldaLia;

namespace ProfesorAula
{
    /// <summary>
    /// One command per line, in Spanish, as the teacher would switch things in the real server.
    /// Each change shows in the next /aula/estado, so every lock the app shows can be brought
    /// about. The caller holds the class lock.
    /// </summary>
    public sealed class ComandosProfesor
    {
        public const string Ayuda =
            "Comandos del profesor:\n" +
            "  clase                          nombre, invitación, política y alumnos\n" +
            "  politica                       muestra los interruptores\n" +
            "  politica <campo> on|off        aula_activa entregas consultas juegos multijugador\n" +
            "                                 pausa_juegos retos animaciones tienda\n" +
            "  pausar | reanudar              pausa_juegos on | off\n" +
            "  partidas                       partidas de la clase (código, estado, jugadores)\n" +
            "  pausar | reanudar <código>     pausa o reanuda esa partida\n" +
            "  cerrar | abrir                 aula_activa off | on (una clase cerrada no admite conexiones)\n" +
            "  alumnos                        lista de alumnos (#n, nombre, sesión, acceso, monedas, nivel)\n" +
            "  bloquear <alumno>              habilitado off (alumno: nombre, #n o todos)\n" +
            "  habilitar <alumno>             habilitado on\n" +
            "  monedas <alumno> <n|+n|-n>     fija, suma o resta monedas\n" +
            "  nivel <alumno> <n>             fija el nivel\n" +
            "  preguntas                      consultas al tutor\n" +
            "  moderar on|off                 las respuestas del tutor esperan revisión\n" +
            "  publicar <n> | rechazar <n>    modera una consulta\n" +
            "  entregas                       entregas recibidas\n" +
            "  calificar <n> <nota> [texto]   devuelve una entrega con nota de 0 a 10\n" +
            "  registro on|off                ofrece registrar_nombre (off: como un Profesor antiguo)\n" +
            "  ayuda                          esta lista\n" +
            "  salir                          termina el servidor";

        private readonly ServidorAula servidor;
        private readonly ClaseAula clase;

        public ComandosProfesor(ServidorAula servidor, ClaseAula clase)
        {
            this.servidor = servidor;
            this.clase = clase;
        }

        public string Ejecutar(string linea)
        {
            string[] partes = (linea ?? "").Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (partes.Length == 0) return "";
            string orden = partes[0].ToLowerInvariant();
            string resto = partes.Length > 1 ? string.Join(" ", partes.Skip(1)) : "";
            switch (orden)
            {
                case "ayuda":
                case "?":
                    return Ayuda;
                case "clase":
                    return Clase();
                case "politica":
                case "política":
                    return partes.Length == 1 ? Politica() : CambiarPolitica(partes);
                case "pausar":
                case "reanudar":
                    return resto.Length > 0 ? clase.Partidas.Pausar(resto, orden == "pausar") : Fijar("pausa_juegos", orden == "pausar");
                case "partidas": return clase.Partidas.Listar();
                case "cerrar": return Fijar("aula_activa", false);
                case "abrir": return Fijar("aula_activa", true);
                case "alumnos": return Alumnos();
                case "bloquear": return Habilitar(resto, false);
                case "habilitar": return Habilitar(resto, true);
                case "monedas": return Monedas(partes);
                case "nivel": return Nivel(partes);
                case "preguntas": return clase.Tutor.Listar();
                case "moderar":
                    if (partes.Length != 2 || Interruptor(partes[1]) == null) return "Uso: moderar on|off";
                    clase.Tutor.Moderar = Interruptor(partes[1]).Value;
                    return clase.Tutor.Moderar ? "Las respuestas del tutor esperarán tu revisión." : "Las respuestas del tutor se publican al momento.";
                case "publicar":
                case "rechazar":
                    return partes.Length != 2 ? "Uso: " + orden + " <n>" : clase.Tutor.Moderacion(partes[1], orden == "publicar");
                case "entregas": return clase.Entregas.Listar();
                case "registro":
                    if (partes.Length != 2 || Interruptor(partes[1]) == null) return "Uso: registro on|off";
                    clase.RegistroNombre = Interruptor(partes[1]).Value;
                    return "registro_nombre = " + (clase.RegistroNombre ? "on" : "off");
                case "calificar": return Calificar(partes);
                default:
                    return "Comando desconocido: " + partes[0] + ". Escribe «ayuda».";
            }
        }

        private string Clase()
        {
            return "Clase «" + clase.Nombre + "» (" + clase.Id + ") en " + servidor.Direccion + "\n" +
                "Invitación: " + servidor.Invitacion + "\n" + Politica() + "\n" + clase.Alumnos.Count +
                (clase.Alumnos.Count == 1 ? " alumno." : " alumnos.");
        }

        private string Politica()
        {
            return "Política: " + string.Join(" ", ClaseAula.CamposPolitica.Select(c => c + "=" + (clase.Politica(c) ? "on" : "off")));
        }

        private string CambiarPolitica(string[] partes)
        {
            bool? valor = partes.Length == 3 ? Interruptor(partes[2]) : null;
            string campo = partes.Length > 1 ? partes[1].ToLowerInvariant() : "";
            if (valor == null || Array.IndexOf(ClaseAula.CamposPolitica, campo) < 0)
                return "Uso: politica <campo> on|off, con campo en: " + string.Join(" ", ClaseAula.CamposPolitica);
            return Fijar(campo, valor.Value);
        }

        private string Fijar(string campo, bool valor)
        {
            clase.CambiarPolitica(campo, valor);
            return campo + " = " + (valor ? "on" : "off");
        }

        private static bool? Interruptor(string texto)
        {
            switch (texto.ToLowerInvariant())
            {
                case "on": case "si": case "sí": case "true": case "1": return true;
                case "off": case "no": case "false": case "0": return false;
                default: return null;
            }
        }

        private string Alumnos()
        {
            if (clase.Alumnos.Count == 0) return "Todavía no hay alumnos. Comparte la invitación: " + servidor.Invitacion;
            var texto = new StringBuilder("Alumnos:");
            foreach (AlumnoAula alumno in clase.Alumnos)
                texto.Append("\n  ").Append(alumno.Rotulo).Append(alumno.Habilitado ? " · habilitado" : " · bloqueado")
                    .Append(" · ").Append(EstiloMovil.Monedas(alumno.Monedas)).Append(" · nivel ").Append(alumno.Nivel)
                    .Append(alumno.SelmelioVinculado ? " · Selmelio" : "")
                    .Append(" · hace ").Append((int)(DateTime.UtcNow - alumno.UltimaVez).TotalSeconds).Append(" s");
            return texto.ToString();
        }

        /// <summary>Students named by "#n", by "todos", or by alias (every one with that alias, without case).</summary>
        private AlumnoAula[] Buscar(string quien)
        {
            quien = (quien ?? "").Trim();
            if (quien.Equals("todos", StringComparison.OrdinalIgnoreCase)) return clase.Alumnos.ToArray();
            if (quien.StartsWith("#") && int.TryParse(quien.Substring(1), out int numero))
                return clase.Alumnos.Where(a => a.Numero == numero).ToArray();
            return clase.Alumnos.Where(a => string.Equals(a.Alias, quien, StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        private static string Ninguno(string quien) => "No hay ningún alumno «" + quien + "». Usa «alumnos» para verlos.";

        private string Habilitar(string quien, bool habilitado)
        {
            if (quien.Length == 0) return "Uso: " + (habilitado ? "habilitar" : "bloquear") + " <alumno>";
            AlumnoAula[] alumnos = Buscar(quien);
            if (alumnos.Length == 0) return Ninguno(quien);
            foreach (AlumnoAula alumno in alumnos) alumno.Habilitado = habilitado;
            return string.Join("\n", alumnos.Select(a => a.Rotulo + (habilitado ? " habilitado." : " bloqueado.")));
        }

        private string Monedas(string[] partes)
        {
            if (partes.Length < 3) return "Uso: monedas <alumno> <n|+n|-n>";
            string cantidad = partes[^1];
            string quien = string.Join(" ", partes.Skip(1).Take(partes.Length - 2));
            bool relativa = cantidad.StartsWith("+") || cantidad.StartsWith("-");
            if (!int.TryParse(cantidad, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int n) || (!relativa && n < 0))
                return "Uso: monedas <alumno> <n|+n|-n>";
            AlumnoAula[] alumnos = Buscar(quien);
            if (alumnos.Length == 0) return Ninguno(quien);
            foreach (AlumnoAula alumno in alumnos) alumno.Monedas = Math.Max(0, relativa ? alumno.Monedas + n : n);
            return string.Join("\n", alumnos.Select(a => a.Rotulo + ": " + EstiloMovil.Monedas(a.Monedas) + "."));
        }

        private string Nivel(string[] partes)
        {
            if (partes.Length < 3 || !int.TryParse(partes[^1], NumberStyles.None, CultureInfo.InvariantCulture, out int nivel) || nivel < 1)
                return "Uso: nivel <alumno> <n>, con n desde 1";
            string quien = string.Join(" ", partes.Skip(1).Take(partes.Length - 2));
            AlumnoAula[] alumnos = Buscar(quien);
            if (alumnos.Length == 0) return Ninguno(quien);
            foreach (AlumnoAula alumno in alumnos) alumno.Nivel = nivel;
            return string.Join("\n", alumnos.Select(a => a.Rotulo + ": nivel " + a.Nivel + "."));
        }

        private string Calificar(string[] partes)
        {
            if (partes.Length < 3 || !double.TryParse(partes[2].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double nota))
                return "Uso: calificar <n> <nota> [comentario]";
            return clase.Entregas.Calificar(partes[1], nota, partes.Length > 3 ? string.Join(" ", partes.Skip(3)) : null);
        }
    }
}
