// Part of the stand-in for the teacher's server "TaldaLia Profesor": the turn-based estelas duel between two students.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using TaldaLia;

namespace ProfesorAula
{
    /// <summary>
    /// The API-only duel of ClienteAula.CrearEstelas and JugarEstelas, on the race's board: each
    /// side sends a direction for the round (jugar_duelo with its turno_id); once both are in,
    /// both heads advance one cell and leave a trail. A head crashes off the board, on any trail
    /// or when both heads reach the same cell; a crash ends the duel (the one still moving wins,
    /// both crashing is a draw). ultima records the round's destinations and crashes.
    /// </summary>
    public sealed class PartidaEstelas : Partida
    {
        private const int Ancho = MotorEstelasLocal.Ancho, Alto = MotorEstelasLocal.Alto;
        private static readonly (string nombre, int x, int y)[] Direcciones = PartidaCarrera.Direcciones;

        /// <summary>Row-major cells: -1 empty, otherwise the side whose trail is there.</summary>
        private readonly int[] celdas = Enumerable.Repeat(-1, Ancho * Alto).ToArray();
        private readonly int[][] cabezas = { new[] { 6, Alto / 2 }, new[] { Ancho - 7, Alto / 2 } };
        private readonly string[] elegidas = new string[2];
        private readonly bool[] listos = new bool[2];
        private JObject ultima;
        private string fase;
        private string turnoId;
        private int ronda;
        private int? ganador;

        public PartidaEstelas(string id) : base(id, "estelas") { }

        protected override string Clave => "duelo";

        protected override void Empezar()
        {
            for (int lado = 0; lado < 2; lado++) celdas[cabezas[lado][1] * Ancho + cabezas[lado][0]] = lado;
            fase = "jugando";
            ronda = 1;
            turnoId = Guid.NewGuid().ToString("N");
        }

        /// <summary>jugar_duelo: records this side's direction; the second one plays the round.</summary>
        public string Jugar(int lado, string turnoIdEnviado, string movimiento)
        {
            if (fase != "jugando") throw new ErrorAula(409, "El duelo ya terminó.");
            if (turnoIdEnviado != turnoId) throw new ErrorAula(409, "Esa ronda ya se resolvió. Elige otra vez.");
            if (listos[lado]) throw new ErrorAula(409, "Ya elegiste tu dirección en esta ronda.");
            if (Array.FindIndex(Direcciones, d => d.nombre == movimiento) < 0)
                throw new ErrorAula(400, "La dirección debe ser arriba, derecha, abajo o izquierda.");
            elegidas[lado] = movimiento;
            listos[lado] = true;
            if (!listos[1 - lado]) return "Elegiste tu dirección. Espera a la otra gota.";
            var destinos = new int[2][];
            for (int i = 0; i < 2; i++)
            {
                var d = Direcciones[Array.FindIndex(Direcciones, c => c.nombre == elegidas[i])];
                destinos[i] = new[] { cabezas[i][0] + d.x, cabezas[i][1] + d.y };
            }
            bool mismo = destinos[0][0] == destinos[1][0] && destinos[0][1] == destinos[1][1];
            var choques = new bool[2];
            for (int i = 0; i < 2; i++)
            {
                int x = destinos[i][0], y = destinos[i][1];
                choques[i] = mismo || x < 0 || x >= Ancho || y < 0 || y >= Alto || celdas[y * Ancho + x] >= 0;
            }
            for (int i = 0; i < 2; i++)
            {
                if (choques[i]) continue;
                cabezas[i] = destinos[i];
                celdas[destinos[i][1] * Ancho + destinos[i][0]] = i;
            }
            ultima = new JObject
            {
                ["choques"] = new JArray(choques),
                ["destinos"] = new JArray(destinos.Select(d => new JArray(d))),
                ["ronda"] = ronda
            };
            elegidas[0] = elegidas[1] = null;
            listos[0] = listos[1] = false;
            turnoId = Guid.NewGuid().ToString("N");
            if (!choques[0] && !choques[1])
            {
                ronda++;
                return "Ronda " + (ronda - 1) + " jugada.";
            }
            fase = "terminado";
            ganador = choques[0] == choques[1] ? (int?)null : choques[0] ? 1 : 0;
            Terminar();
            return ganador == null ? "Empate. Choque simultáneo." : ganador == lado ? "¡Ganaste el duelo!" : "La otra gota ganó el duelo.";
        }

        protected override JObject Juego(int lado)
        {
            if (fase == null) return null;
            var json = new JObject
            {
                ["fase"] = fase,
                ["turno_id"] = turnoId,
                ["ronda"] = ronda,
                ["listos"] = new JArray(listos),
                ["ancho"] = Ancho,
                ["alto"] = Alto,
                ["cabezas"] = new JArray(cabezas.Select(c => new JArray(c))),
                ["celdas"] = new JArray(celdas),
                ["jugadores"] = Nombres()
            };
            if (ganador.HasValue) json["ganador"] = ganador.Value;
            if (ultima != null) json["ultima"] = ultima.DeepClone();
            return json;
        }
    }
}
