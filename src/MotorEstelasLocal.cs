/*
 * Runs a local two-snake race on a 27×17 grid between the player and a CPU snake that chase
 * apples. Reiniciar builds the starting CarreraAula, Jugar queues at most one player turn, and
 * Avanzar spends real time first on a 3-second countdown and then on fixed-length steps, each
 * handled by AvanzarCelda. AvanzarCelda lets ElegirJugadaCpu pick the CPU direction, applies the
 * queued turn, resolves collisions and replaces Estado with a new snapshot. The ocupacion and
 * celdasLibres arrays and the pendientesCpu queue are scratch space shared by CompletarManzanas
 * and ContarEspacio, so each use clears or drains them first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TaldaLia
{
    internal sealed class MotorEstelasLocal
    {
        internal const int Ancho = 27;
        internal const int Alto = 17;

        private const int PasoClasico = 220;
        private const int PasoTurbo = 145;
        /// <summary>
        /// Caps how many steps one Avanzar call may run; any further backlog is trimmed rather than
        /// replayed.
        /// </summary>
        private const int MaxPasosAtrasados = 6;
        /// <summary>
        /// Absorbs floating-point drift so that, for example, an accumulated 0.2199999 s still
        /// counts as a full 0.22 s step.
        /// </summary>
        private const double Tolerancia = .000001d;
        private const string Jugando = "jugando";
        /// <summary>
        /// Order matters: indices 0–3 go clockwise with y growing downward, so OppositeDirection is
        /// (i+2)%4, and the direcciones field stores indices into this table.
        /// </summary>
        private static readonly (string nombre, int x, int y)[] Direcciones =
        {
            ("arriba", 0, -1),
            ("derecha", 1, 0),
            ("abajo", 0, 1),
            ("izquierda", -1, 0)
        };

        /// <summary>
        /// Barrier cells as {x, y}, used only when Variante is Barreras.
        /// </summary>
        private static readonly int[][] Islas =
        {
            new[] { 6, 3 }, new[] { 7, 3 }, new[] { 7, 4 },
            new[] { 20, 3 }, new[] { 19, 3 }, new[] { 19, 4 },
            new[] { 6, 13 }, new[] { 7, 13 }, new[] { 7, 12 },
            new[] { 20, 13 }, new[] { 19, 13 }, new[] { 19, 12 },
            new[] { 13, 5 }, new[] { 13, 6 }, new[] { 13, 10 }, new[] { 13, 11 }
        };

        private readonly Random azar = new Random();
        /// <summary>
        /// Current direction index per snake: slot 0 is the player, slot 1 the CPU.
        /// </summary>
        private readonly int[] direcciones = new int[2];
        /// <summary>
        /// Row-major occupancy grid indexed by Indice; rebuilt by PrepararOcupacion before every
        /// use.
        /// </summary>
        private readonly bool[] ocupacion = new bool[Ancho * Alto];
        /// <summary>
        /// During CompletarManzanas, the first libres entries hold indices of free cells.
        /// </summary>
        private readonly int[] celdasLibres = new int[Ancho * Alto];
        /// <summary>
        /// Breadth-first frontier for ContarEspacio; it is fully drained by the end of each call.
        /// </summary>
        private readonly Queue<(int x, int y)> pendientesCpu = new Queue<(int x, int y)>(Ancho * Alto);

        /// <summary>
        /// Player turn accepted by Jugar but not yet applied; null means none, and a pending value
        /// blocks further turns until the next step.
        /// </summary>
        private int? giro;
        /// <summary>
        /// Countdown seconds left before steps start; Estado.espera_ms mirrors it in milliseconds.
        /// </summary>
        private double cuenta;
        /// <summary>
        /// Seconds accumulated toward the next step.
        /// </summary>
        private double transcurrido;

        internal CarreraAula Estado { get; private set; }
        internal VarianteEstelas Variante { get; private set; }
        /// <summary>
        /// Cells blocked by barriers in the current variant; an empty array for any other variant.
        /// </summary>
        internal int[][] Barreras => Variante == VarianteEstelas.Barreras ? Islas : Array.Empty<int[]>();

        private int PasoMs => Variante == VarianteEstelas.Turbo ? PasoTurbo : PasoClasico;
        private int CantidadManzanas => Variante == VarianteEstelas.Turbo ? 6 : 5;

        internal MotorEstelasLocal()
        {
            Reiniciar();
        }

        internal void CambiarVariante(VarianteEstelas variante)
        {
            Variante = variante;
            Reiniciar();
        }

        /// <summary>
        /// Restores start positions, directions, the countdown and a fresh set of apples; scores in
        /// the new Estado start at zero.
        /// </summary>
        internal void Reiniciar()
        {
            direcciones[0] = 1; // jugador: derecha
            direcciones[1] = 3; // CPU: izquierda
            giro = null;
            cuenta = 3d;
            transcurrido = 0d;

            // Both snakes start three cells long on row 8, mirrored: the player's head at x=6 with
            // the body trailing to x=4, the CPU's head at x=20 trailing to x=22, facing each
            // other.
            const int fila = 8;
            int cabezaJugador = 6;
            int cabezaCpu = Ancho - 1 - cabezaJugador;
            int[][][] cuerpos =
            {
                new[] { new[] { cabezaJugador, fila }, new[] { cabezaJugador - 1, fila }, new[] { cabezaJugador - 2, fila } },
                new[] { new[] { cabezaCpu, fila }, new[] { cabezaCpu + 1, fila }, new[] { cabezaCpu + 2, fila } }
            };
            var manzanas = new List<int[]>();
            CompletarManzanas(cuerpos, manzanas);

            Estado = new CarreraAula
            {
                tipo = "manzanas",
                fase = Jugando,
                ancho = Ancho,
                alto = Alto,
                paso_ms = PasoMs,
                regla_choque_propio = true,
                espera_ms = 3000,
                ronda = 1,
                cuerpos = cuerpos,
                manzanas = manzanas.ToArray(),
                choques = new bool[2],
                direcciones = NombresDirecciones(),
                puntuaciones = new int[2],
                listos = new bool[2],
                jugadores = new[]
                {
                    new JugadorBasquet { nombre = "Tú" },
                    new JugadorBasquet { nombre = "Gota CPU" }
                }
            };
        }

        /// <summary>
        /// Ignores the input and returns false when not playing, when a turn is already pending,
        /// when the name is not in Direcciones, or when it equals the current direction or its
        /// reverse; heading right (1), "izquierda" (3) is rejected.
        /// </summary>
        internal bool Jugar(string direccion)
        {
            if (Estado.fase != Jugando || giro.HasValue) return false;
            int posible = Array.FindIndex(Direcciones, d => d.nombre == direccion);
            if (posible < 0 || posible == direcciones[0] || posible == OppositeDirection(direcciones[0])) return false;
            giro = posible;
            return true;
        }

        /// <summary>
        /// dt is in seconds; returns whether anything visible changed, either the whole-second
        /// countdown figure or at least one step.
        /// </summary>
        internal bool Avanzar(float dt)
        {
            if (Estado.fase != Jugando || float.IsNaN(dt) || float.IsInfinity(dt) || dt <= 0f) return false;

            double restante = dt;
            bool cambio = false;

            if (cuenta > 0d)
            {
                // Whole seconds shown, rounded up: 3000 and 2500 ms both give 3, so that drop
                // reports no change, while 2001 to 2000 ms goes from 3 to 2.
                int antes = (Estado.espera_ms + 999) / 1000;
                double gastado = Math.Min(cuenta, restante);
                cuenta -= gastado;
                restante -= gastado;
                // Subtracting Tolerancia keeps a value like 1.0000000001 s from rounding up to
                // 1001 ms.
                Estado.espera_ms = Math.Max(0, (int)Math.Ceiling(cuenta * 1000d - Tolerancia));
                cambio = (Estado.espera_ms + 999) / 1000 != antes;
            }

            // Only time left over after the countdown counts toward steps, so the frame that ends
            // the countdown may also run steps.
            transcurrido += restante;
            double pasoSegundos = PasoMs / 1000d;
            // The loop also stops as soon as a step ends the game.
            for (int i = 0; i < MaxPasosAtrasados && transcurrido + Tolerancia >= pasoSegundos && Estado.fase == Jugando; i++)
            {
                // Clamps to zero because Tolerancia lets a step fire while slightly short.
                transcurrido = Math.Max(0d, transcurrido - pasoSegundos);
                AvanzarCelda();
                cambio = true;
            }
            // Drops backlog beyond MaxPasosAtrasados: with 0.22 s steps and 2.0 s accumulated, six
            // steps leave 0.68 s, trimmed to about 0.02 s.
            if (transcurrido >= pasoSegundos) transcurrido %= pasoSegundos;
            return cambio;
        }

        private void AvanzarCelda()
        {
            CarreraAula actual = Estado;
            // The CPU decides from the pre-step state and sees the player's old direction, not the
            // queued turn.
            direcciones[1] = ElegirJugadaCpu(actual.cuerpos, actual.manzanas);
            if (giro.HasValue) direcciones[0] = giro.Value;
            giro = null;

            var destino0 = Siguiente(actual.cuerpos[0][0], direcciones[0]);
            var destino1 = Siguiente(actual.cuerpos[1][0], direcciones[1]);
            int[][] cuerpo0 = actual.cuerpos[0];
            int[][] cuerpo1 = actual.cuerpos[1];
            bool come0 = Come(actual.manzanas, destino0);
            bool come1 = Come(actual.manzanas, destino1);

            bool mismoDestino = destino0.x == destino1.x && destino0.y == destino1.y;
            // A snake hits when both heads target the same cell, when its target is off the board
            // or a barrier, or when it lies on either body; a body's tail counts only if that
            // snake eats this step, since otherwise the tail moves away.
            bool impacto0 = !(!mismoDestino && Transitable(destino0) && !Ocupada(destino0, cuerpo0, come0)) || Ocupada(destino0, cuerpo1, come1);
            bool impacto1 = !(!mismoDestino && Transitable(destino1) && !Ocupada(destino1, cuerpo0, come0)) || Ocupada(destino1, cuerpo1, come1);
            // A crashing snake stays still, so its tail remains; the other snake also crashes if
            // it was heading into that tail.
            bool[] choques = { impacto0 || (impacto1 && EsCelda(cuerpo1[cuerpo1.Length - 1], destino0)), impacto1 || (impacto0 && EsCelda(cuerpo0[cuerpo0.Length - 1], destino1)) };
            bool hayChoque = choques[0] || choques[1];
            // No winner when both or neither crash; otherwise the index of the survivor, who gets
            // the single point.
            int? ganador = choques[0] == choques[1] ? (int?)null : (choques[0] ? 1 : 0);
            var manzanas = new List<int[]>(actual.manzanas);
            var nuevosCuerpos = new[]
            {
                choques[0] ? cuerpo0 : Desplazar(cuerpo0, destino0, manzanas),
                choques[1] ? cuerpo1 : Desplazar(cuerpo1, destino1, manzanas)
            };
            // Apples are topped up only while the game continues.
            if (!hayChoque && manzanas.Count < CantidadManzanas) CompletarManzanas(nuevosCuerpos, manzanas);

            // Each step builds a new CarreraAula rather than changing the old one; tic and ronda
            // advance by one and movimientos by two.
            Estado = new CarreraAula
            {
                tipo = actual.tipo,
                fase = hayChoque ? "terminado" : Jugando,
                ganador = ganador,
                ancho = Ancho,
                alto = Alto,
                paso_ms = PasoMs,
                regla_choque_propio = true,
                tic = actual.tic + 1,
                ronda = actual.ronda + 1,
                movimientos = actual.movimientos + 2,
                cuerpos = nuevosCuerpos,
                manzanas = manzanas.ToArray(),
                choques = choques,
                direcciones = NombresDirecciones(),
                puntuaciones = new[] { ganador == 0 ? 1 : 0, ganador == 1 ? 1 : 0 },
                listos = new bool[2],
                jugadores = actual.jugadores
            };
        }

        private string[] NombresDirecciones() => new[] { Direcciones[direcciones[0]].nombre, Direcciones[direcciones[1]].nombre };

        /// <summary>
        /// Puts the head on destino and shifts the rest back. If destino holds an apple, it is
        /// removed from manzanas and the whole old body is kept, growing by one; otherwise the last
        /// cell is dropped, so length 3 copies 2 old cells.
        /// </summary>
        private static int[][] Desplazar(int[][] cuerpo, (int x, int y) destino, List<int[]> manzanas)
        {
            int indice = manzanas.FindIndex(m => EsCelda(m, destino));
            int largo = cuerpo.Length + (indice >= 0 ? 1 : 0);
            if (indice >= 0) manzanas.RemoveAt(indice);
            var nuevo = new int[largo][];
            nuevo[0] = new[] { destino.x, destino.y };
            Array.Copy(cuerpo, 0, nuevo, 1, largo - 1);
            return nuevo;
        }

        /// <summary>
        /// Fills manzanas up to CantidadManzanas with random distinct cells not on either body
        /// (tails included), a barrier or an existing apple; stops early if no free cells remain.
        /// </summary>
        private void CompletarManzanas(int[][][] cuerpos, List<int[]> manzanas)
        {
            PrepararOcupacion(cuerpos[0], cuerpos[1], true, true);
            foreach (var manzana in manzanas) ocupacion[Indice((manzana[0], manzana[1]))] = true;
            int libres = 0;
            for (int i = 0; i < ocupacion.Length; i++) if (!ocupacion[i]) celdasLibres[libres++] = i;
            while (manzanas.Count < CantidadManzanas && libres > 0)
            {
                int posicion = azar.Next(libres);
                int indice = celdasLibres[posicion];
                // Converts the row-major index back: 230 gives x = 230 % 27 = 14, y = 230 / 27 =
                // 8.
                manzanas.Add(new[] { indice % Ancho, indice / Ancho });
                // Swap-remove: the last free cell replaces the chosen one, so no cell is picked
                // twice.
                celdasLibres[posicion] = celdasLibres[--libres];
            }
        }

        /// <summary>
        /// Scores each non-reversing direction and returns the best; blocked moves are skipped, and
        /// if all are blocked the current direction is kept.
        /// </summary>
        private int ElegirJugadaCpu(int[][][] cuerpos, int[][] manzanas)
        {
            int actual = direcciones[1];
            int mejor = actual;
            int mejorValor = int.MinValue;
            for (int i = 0; i < Direcciones.Length; i++)
            {
                if (i == OppositeDirection(actual)) continue;
                var destino = Siguiente(cuerpos[1][0], i);
                bool come = Come(manzanas, destino);
                // The player's tail counts as free here, while the CPU's own tail blocks only when
                // it would eat.
                if (!Transitable(destino) || Ocupada(destino, cuerpos[0], false) || Ocupada(destino, cuerpos[1], come)) continue;
                int espacio = ContarEspacio(destino, cuerpos[0], cuerpos[1], come);
                int distanciaManzana = 44;
                foreach (var manzana in manzanas) distanciaManzana = Math.Min(distanciaManzana, Math.Abs(manzana[0] - destino.x) + Math.Abs(manzana[1] - destino.y));
                // Favors open space and nearby apples: reachable area 100, nearest apple 3 cells
                // away and going straight give 200 − 39 + 3 plus 0–2 at random. With no apples the
                // distance stays 44.
                int valor = espacio * 2 - distanciaManzana * 13 + (i == actual ? 3 : 0) + azar.Next(3);
                // Penalizes stepping onto the player's tail, which stays put if the player eats or
                // crashes.
                if (EsCelda(cuerpos[0][cuerpos[0].Length - 1], destino)) valor -= 459;
                // Penalizes a cell the player's head could also reach next, skipping only the
                // player's reverse direction.
                for (int rivalDireccion = 0; rivalDireccion < Direcciones.Length; rivalDireccion++)
                    if (rivalDireccion != OppositeDirection(direcciones[0]) && destino == Siguiente(cuerpos[0][0], rivalDireccion)) valor -= 459;
                if (valor > mejorValor)
                {
                    mejorValor = valor;
                    mejor = i;
                }
            }
            return mejor;
        }

        /// <summary>
        /// Flood-fills from origen over four-neighbours and returns the count of reachable cells,
        /// origen included. The rival's tail counts as free; the own tail blocks only when crece.
        /// </summary>
        private int ContarEspacio((int x, int y) origen, int[][] rival, int[][] propio, bool crece)
        {
            PrepararOcupacion(rival, propio, false, crece);
            pendientesCpu.Enqueue(origen);
            ocupacion[Indice(origen)] = true;
            int encontrados = 0;
            while (pendientesCpu.Count > 0)
            {
                var actual = pendientesCpu.Dequeue();
                encontrados++;
                foreach (var (_, x, y) in Direcciones)
                {
                    var vecino = (actual.x + x, actual.y + y);
                    if (!EnTablero(vecino) || ocupacion[Indice(vecino)]) continue;
                    ocupacion[Indice(vecino)] = true;
                    pendientesCpu.Enqueue(vecino);
                }
            }
            return encontrados;
        }

        private void PrepararOcupacion(int[][] a, int[][] b, bool colaA, bool colaB)
        {
            Array.Clear(ocupacion, 0, ocupacion.Length);
            Bloquear(a, colaA);
            Bloquear(b, colaB);
            Bloquear(Barreras, true);
        }

        private void Bloquear(int[][] cuerpo, bool conservaCola)
        {
            // Leaves out the last cell when conservaCola is false, since that tail moves away on
            // the step.
            int largo = cuerpo.Length - (conservaCola ? 0 : 1);
            for (int i = 0; i < largo; i++) ocupacion[Indice((cuerpo[i][0], cuerpo[i][1]))] = true;
        }

        private static (int x, int y) Siguiente(int[] cabeza, int direccion) => (cabeza[0] + Direcciones[direccion].x, cabeza[1] + Direcciones[direccion].y);
        private static bool EsCelda(int[] celda, (int x, int y) buscada) => celda[0] == buscada.x && celda[1] == buscada.y;
        private static bool Come(int[][] manzanas, (int x, int y) destino) => Array.Exists(manzanas, m => EsCelda(m, destino));
        /// <summary>
        /// Board edges and barrier cells make a cell impassable.
        /// </summary>
        private bool Transitable((int x, int y) celda) => EnTablero(celda) && !Ocupada(celda, Barreras, true);
        private static bool Ocupada((int x, int y) celda, int[][] cuerpo, bool conservaCola)
        {
            int largo = cuerpo.Length - (conservaCola ? 0 : 1);
            for (int i = 0; i < largo; i++) if (EsCelda(cuerpo[i], celda)) return true;
            return false;
        }
        private static bool EnTablero((int x, int y) celda) => celda.x >= 0 && celda.x < Ancho && celda.y >= 0 && celda.y < Alto;
        private static int Indice((int x, int y) celda) => celda.y * Ancho + celda.x;
        /// <summary>
        /// Maps 0↔2 and 1↔3 because Direcciones lists the directions clockwise.
        /// </summary>
        private static int OppositeDirection(int indice) => (indice + 2) % Direcciones.Length;
    }
}
