// Part of the stand-in for the teacher's server "TaldaLia Profesor": the Estelas apple race between two students.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using TaldaLia;

namespace ProfesorAula
{
    /// <summary>
    /// The real-time race of /aula/carrera on the practice board (MotorEstelasLocal: 27×17 cells,
    /// side 0 from (6,8) heading right, side 1 from (20,8) heading left, bodies of three). After a
    /// 3 s countdown both heads advance one cell every 220 ms of the match clock. A POSTed turn
    /// takes effect on the next step; a reverse turn, or a second turn in the same step, is
    /// ignored. A head crashes on the wall, on any body (its own included), on the other head's
    /// cell or when both heads reach the same cell; eating an apple grows the body by one and a
    /// new apple appears, at a cell drawn by a rule seeded with the match id. A crash ends the
    /// race: the one still moving wins, both crashing is a draw.
    /// </summary>
    public sealed class PartidaCarrera : Partida
    {
        private const int Ancho = MotorEstelasLocal.Ancho, Alto = MotorEstelasLocal.Alto;
        /// <summary>The practice engine's classic step and countdown.</summary>
        private const int PasoMs = 220, EsperaMs = 3000, CantidadManzanas = 5;
        /// <summary>Clockwise, so (i + 2) % 4 is the reverse.</summary>
        internal static readonly (string nombre, int x, int y)[] Direcciones =
            { ("arriba", 0, -1), ("derecha", 1, 0), ("abajo", 0, 1), ("izquierda", -1, 0) };

        private readonly Random azar;
        private readonly List<int[]>[] cuerpos = new List<int[]>[2];
        private readonly int[] direcciones = { 1, 3 };
        private readonly int?[] giros = new int?[2];
        private readonly List<int[]> manzanas = new List<int[]>();
        private readonly bool[] choques = new bool[2];
        private string fase;
        private int? ganador;
        private int tic;

        public PartidaCarrera(string id) : base(id, "manzanas")
        {
            // The apples' seed is the id's first eight hex digits.
            azar = new Random(Convert.ToInt32(id.Substring(0, 8), 16));
        }

        protected override string Clave => "carrera";

        protected override void Empezar()
        {
            const int fila = 8, cabeza = 6;
            cuerpos[0] = new List<int[]> { new[] { cabeza, fila }, new[] { cabeza - 1, fila }, new[] { cabeza - 2, fila } };
            int rival = Ancho - 1 - cabeza;
            cuerpos[1] = new List<int[]> { new[] { rival, fila }, new[] { rival + 1, fila }, new[] { rival + 2, fila } };
            fase = "jugando";
            CompletarManzanas();
        }

        /// <summary>A POSTed direccion: held for the next step unless it reverses or repeats the heading.</summary>
        public void Girar(int lado, string direccion)
        {
            int indice = Array.FindIndex(Direcciones, d => d.nombre == direccion);
            if (indice < 0) throw new ErrorAula(400, "La dirección debe ser arriba, derecha, abajo o izquierda.");
            if (fase != "jugando" || giros[lado].HasValue) return;
            if (indice == direcciones[lado] || indice == (direcciones[lado] + 2) % 4) return;
            giros[lado] = indice;
        }

        /// <summary>Every step whose time has come on the match clock.</summary>
        protected override void Simular()
        {
            while (fase == "jugando" && Reloj * 1000 >= EsperaMs + (tic + 1) * PasoMs) Paso();
        }

        private void Paso()
        {
            for (int lado = 0; lado < 2; lado++)
            {
                if (giros[lado].HasValue) direcciones[lado] = giros[lado].Value;
                giros[lado] = null;
            }
            var destinos = new int[2][];
            var come = new bool[2];
            for (int lado = 0; lado < 2; lado++)
            {
                int[] cabeza = cuerpos[lado][0];
                destinos[lado] = new[] { cabeza[0] + Direcciones[direcciones[lado]].x, cabeza[1] + Direcciones[direcciones[lado]].y };
                come[lado] = manzanas.Any(m => Igual(m, destinos[lado]));
            }
            bool mismo = Igual(destinos[0], destinos[1]);
            // A tail cell is free this step unless its body eats (then it stays).
            var impacto = new bool[2];
            for (int lado = 0; lado < 2; lado++)
            {
                int[] d = destinos[lado];
                impacto[lado] = mismo || d[0] < 0 || d[0] >= Ancho || d[1] < 0 || d[1] >= Alto ||
                    Ocupada(d, cuerpos[0], come[0]) || Ocupada(d, cuerpos[1], come[1]);
            }
            // Moving onto the rival's tail is safe only if the rival moves: a crashed body stays put.
            for (int lado = 0; lado < 2; lado++)
                choques[lado] = impacto[lado] || impacto[1 - lado] && Igual(cuerpos[1 - lado][cuerpos[1 - lado].Count - 1], destinos[lado]);
            for (int lado = 0; lado < 2; lado++)
            {
                if (choques[lado]) continue;
                cuerpos[lado].Insert(0, destinos[lado]);
                if (come[lado]) manzanas.RemoveAll(m => Igual(m, destinos[lado]));
                else cuerpos[lado].RemoveAt(cuerpos[lado].Count - 1);
            }
            tic++;
            if (choques[0] || choques[1])
            {
                fase = "terminado";
                ganador = choques[0] == choques[1] ? (int?)null : choques[0] ? 1 : 0;
                Terminar();
                return;
            }
            CompletarManzanas();
        }

        private static bool Igual(int[] a, int[] b) => a[0] == b[0] && a[1] == b[1];

        private static bool Ocupada(int[] celda, List<int[]> cuerpo, bool conservaCola)
        {
            int largo = cuerpo.Count - (conservaCola ? 0 : 1);
            for (int i = 0; i < largo; i++) if (Igual(cuerpo[i], celda)) return true;
            return false;
        }

        /// <summary>Fills up to five apples, each on a free cell drawn by the seeded rule.</summary>
        private void CompletarManzanas()
        {
            var libres = new List<int[]>();
            for (int y = 0; y < Alto; y++)
                for (int x = 0; x < Ancho; x++)
                {
                    var celda = new[] { x, y };
                    if (!cuerpos.Any(c => c.Any(p => Igual(p, celda))) && !manzanas.Any(m => Igual(m, celda))) libres.Add(celda);
                }
            while (manzanas.Count < CantidadManzanas && libres.Count > 0)
            {
                int elegida = azar.Next(libres.Count);
                manzanas.Add(libres[elegida]);
                libres.RemoveAt(elegida);
            }
        }

        protected override JObject Juego(int lado)
        {
            if (fase == null) return null;
            var json = new JObject
            {
                ["fase"] = fase,
                ["ancho"] = Ancho,
                ["alto"] = Alto,
                ["tic"] = tic,
                ["espera_ms"] = (int)Math.Max(0, Math.Ceiling(EsperaMs - Reloj * 1000)),
                ["paso_ms"] = PasoMs,
                ["regla_choque_propio"] = true,
                ["cuerpos"] = new JArray(cuerpos.Select(c => new JArray(c.Select(p => new JArray(p))))),
                ["manzanas"] = new JArray(manzanas.Select(m => new JArray(m))),
                ["choques"] = new JArray(choques),
                ["direcciones"] = new JArray(direcciones.Select(d => Direcciones[d].nombre)),
                ["jugadores"] = Nombres()
            };
            if (ganador.HasValue) json["ganador"] = ganador.Value;
            return json;
        }
    }
}
