// Part of the stand-in for the teacher's server "TaldaLia Profesor": one student of the class.
using System;
using System.Collections.Generic;

namespace ProfesorAula
{
    /// <summary>
    /// A student is known only by the session id the app sends (X-Gota-Sesion, or ?sesion= and the
    /// body's "sesion"); the first request with a new session creates one.
    /// </summary>
    public sealed class AlumnoAula
    {
        public string Sesion { get; }
        /// <summary>1-based order of arrival; the teacher's commands accept it as #n.</summary>
        public int Numero { get; }
        public string IdPublico { get; }
        public string Alias;
        public bool NombreRegistrado;
        public bool SelmelioVinculado;
        public bool Habilitado = true;
        public string ColorId = "agua";
        public int Monedas;
        public int Puntos;
        public int Nivel;
        public int Experiencia;
        public readonly List<string> Comprados = new List<string>();
        public string Capa = "";
        public string Lentes = "";
        public string Bigote = "";
        /// <summary>The games the app advertises in X-Gota-Juegos; an app without a tipo cannot create or join it.</summary>
        public string Juegos = "";
        public DateTime UltimaVez;
        public readonly Dictionary<string, ProgresoReto> Retos = new Dictionary<string, ProgresoReto>();

        public sealed class ProgresoReto
        {
            public int IntentosUsados;
            public bool Resuelto;
            public bool Perdido;
            public bool PistaPedida;
        }

        public AlumnoAula(string sesion, int numero, string idPublico, SemillaClase.PerfilInicial inicial)
        {
            Sesion = sesion;
            Numero = numero;
            IdPublico = idPublico;
            // A default name, so a student who typed none can still send submissions (the app
            // refuses them with a blank alias); registrar_nombre replaces it.
            Alias = "Alumno " + numero;
            Monedas = inicial.monedas;
            Nivel = Math.Max(1, inicial.nivel);
        }

        public ProgresoReto Progreso(string retoId)
        {
            if (!Retos.TryGetValue(retoId, out ProgresoReto progreso))
                Retos[retoId] = progreso = new ProgresoReto();
            return progreso;
        }

        public string Equipado(string tipo)
        {
            switch (tipo)
            {
                case "capa": return Capa;
                case "lentes": return Lentes;
                case "bigote": return Bigote;
                default: return null;
            }
        }

        public void Equipar(string tipo, string articulo)
        {
            switch (tipo)
            {
                case "capa": Capa = articulo; break;
                case "lentes": Lentes = articulo; break;
                case "bigote": Bigote = articulo; break;
            }
        }

        /// <summary>Short text for the teacher's list: "#2 Ana (sesión 1a2b3c4d)".</summary>
        public string Rotulo => "#" + Numero + " " + Alias + " (sesión " + Sesion.Substring(0, Math.Min(8, Sesion.Length)) + ")";
    }
}
