// Part of the stand-in for the teacher's server "TaldaLia Profesor": one match between two students.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ProfesorAula
{
    /// <summary>
    /// What every match type shares: its id and tipo, its two players (side 0 created it, side 1
    /// joined), its estado ("esperando", "activa", "terminada"), the teacher's pause, and its own
    /// play clock. The clock runs only while the match is activa, not paused, and the class lets
    /// both players play; real-time games step on it, so a pause freezes them.
    /// </summary>
    public abstract class Partida
    {
        public const string Esperando = "esperando", Activa = "activa", Terminada = "terminada";

        public string Id { get; }
        public string Tipo { get; }
        public readonly AlumnoAula[] Jugadores = new AlumnoAula[2];
        public string Estado { get; private set; } = Esperando;
        public bool Pausada;
        /// <summary>Seconds this match has been played (its clock), from when the second player joined.</summary>
        protected double Reloj { get; private set; }
        private double ultimaLectura = double.NaN;

        protected Partida(string id, string tipo)
        {
            Id = id;
            Tipo = tipo;
        }

        /// <summary>The key of its game in PartidaAula: "combate", "basquet", "carrera", "mesa" or "duelo".</summary>
        protected abstract string Clave { get; }

        public int Participantes => (Jugadores[0] != null ? 1 : 0) + (Jugadores[1] != null ? 1 : 0);

        /// <summary>0 or 1 for a player of this match, -1 for anyone else.</summary>
        public int Lado(AlumnoAula alumno) => Jugadores[0] == alumno ? 0 : Jugadores[1] == alumno ? 1 : -1;

        /// <summary>Reads the creator's choices from crear_partida (side 0 is already set).</summary>
        public virtual void Configurar(JObject cuerpo) { }

        /// <summary>Seats the second player from unirse_partida and starts the game.</summary>
        public void Unir(AlumnoAula alumno, JObject cuerpo)
        {
            Jugadores[1] = alumno;
            Elegir(cuerpo);
            Estado = Activa;
            Empezar();
        }

        /// <summary>Reads the joiner's choices (the combat's gotita).</summary>
        protected virtual void Elegir(JObject cuerpo) { }

        /// <summary>Builds the game once both players are seated.</summary>
        protected abstract void Empezar();

        /// <summary>
        /// The match ends for both players: by its game's own rules, or by salir_partida (the
        /// other player then sees it terminada).
        /// </summary>
        public void Terminar() => Estado = Terminada;

        /// <summary>
        /// Moves the clock to ahora (seconds of the server's monotonic clock). The time since the
        /// last call counts only if the match could be played then: corre is the class's verdict.
        /// </summary>
        public void Avanzar(double ahora, bool corre)
        {
            double transcurrido = double.IsNaN(ultimaLectura) ? 0 : Math.Max(0, ahora - ultimaLectura);
            ultimaLectura = ahora;
            if (!corre || Estado != Activa || Pausada || transcurrido <= 0) return;
            Reloj += transcurrido;
            Simular();
        }

        /// <summary>Steps the game up to Reloj; turn-based games have nothing to do.</summary>
        protected virtual void Simular() { }

        /// <summary>This game as the side lado sees it, or null before it starts.</summary>
        protected abstract JObject Juego(int lado);

        /// <summary>
        /// PartidaAula for this student: the header for anyone in the class, the game itself only
        /// for its players once it started.
        /// </summary>
        public JObject Json(AlumnoAula alumno)
        {
            int lado = Lado(alumno);
            var json = new JObject
            {
                ["id"] = Id,
                ["tipo"] = Tipo,
                ["estado"] = Estado,
                ["participantes"] = Participantes,
                ["jugador_local"] = lado,
                ["unido"] = lado >= 0,
                ["pausada"] = Pausada
            };
            Cabecera(json, lado);
            JObject juego = lado >= 0 && Estado != Esperando ? Juego(lado) : null;
            if (juego != null) json[Clave] = juego;
            return json;
        }

        /// <summary>Header fields of one match type (the combat's flags).</summary>
        protected virtual void Cabecera(JObject json, int lado) { }

        /// <summary>The players' names for DueloAula.jugadores and BasquetAula.jugadores.</summary>
        protected JArray Nombres() => new JArray(Jugadores.Select(j => new JObject { ["nombre"] = j?.Alias ?? "" }));

        /// <summary>Rounded for the reply: the app draws at most tenths of a unit.</summary>
        protected static double Redondear(double valor, int decimales = 1) => Math.Round(valor, decimales);

        public override string ToString() => Tipo + " " + Id.Substring(0, 8).ToUpperInvariant() + " · " + Estado +
            (Pausada ? " · en pausa" : "") + " · " + (Jugadores[0]?.Alias ?? "?") + " contra " + (Jugadores[1]?.Alias ?? "(nadie)");
    }
}
