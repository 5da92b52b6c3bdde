using System;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace TaldaLia.Tests
{
    /// <summary>Two students of one class play each other through the teacher's server stand-in.</summary>
    public class MultijugadorTests
    {
        /// <summary>Ana creates a room of the game, Beto finds it by its code and joins; both games open.</summary>
        private static (Telefono ana, Telefono beto) Sala(Aula aula, string juego, string variante = null)
        {
            var ana = aula.Telefono;
            var beto = aula.Segundo();
            ana.Conectar(aula.Servidor.Invitacion, "Ana");
            beto.Conectar(aula.Servidor.Invitacion, "Beto");
            foreach (var telefono in new[] { ana, beto })
            {
                telefono.Tocar("Juegos");
                telefono.Tocar("Multijugador");
            }
            ana.Tocar(juego);
            if (variante != null) ana.Tocar(variante);
            string codigo = Regex.Match(ana.Esperar("Espera a tu compañero"), @"\b[0-9A-F]{4}-[0-9A-F]{4}\b").Value;
            beto.Hacer("escribir Código del reto = " + codigo);
            beto.Tocar("Buscar reto");
            string unirse = Regex.Match(beto.Esperar("Encontraste un reto"), @"\[(Unirme a [^\]]+)\]").Groups[1].Value;
            beto.Tocar(unirse);
            return (ana, beto);
        }

        [Fact]
        public void UnDueloEnClaseSeJuegaHastaElFinal()
        {
            using var aula = new Aula();
            var (ana, beto) = Sala(aula, "Duelo", "Crear duelo");
            // Ana plays Rápido while she can pay it; Beto's Fuerte is cut by it and his blocks only
            // delay the end.
            for (int ronda = 1; ana.EsperarAlguno(10, $"Ronda {ronda} · Elige", "¡Ganaste el duelo!").Contains("Elige"); ronda++)
            {
                beto.Esperar($"Ronda {ronda} · Elige");
                if (ana.Hacer("tocar Rápido") != "") ana.Tocar("Defender");
                ana.Esperar("Espera a la otra gota");
                beto.Tocar(ronda % 2 == 1 ? "Fuerte" : "Defender");
            }
            beto.Esperar("Te quedaste sin vida.");
        }

        [Fact]
        public void UnaMesaMueveLaPalaYMarcaGol()
        {
            using var aula = new Aula();
            var (ana, beto) = Sala(aula, "Hockey de mesa", "Clásico");
            ana.Esperar("Saque en");
            beto.Hacer("esperar 3.2");
            // Beto's mallet leaves the middle of his goal; Ana's pushes the puck straight at it.
            beto.Hacer("tecla W 0.4");
            ana.Hacer("tecla D 1");
            ana.Esperar("Tú  1");
            beto.Esperar("1  Rival");
        }

        private static ClienteAula ClienteDeLaApp() =>
            UnityEngine.Reproductor.Recorrer().Select(objeto => objeto.GetComponent<ClienteAula>()).First(cliente => cliente != null);

        [Fact]
        public void UnaCarreraMuestraElGiroQueEnviaElJugador()
        {
            using var aula = new Aula();
            var (ana, beto) = Sala(aula, "Estelas");
            ana.Esperar("Desliza o toca una flecha");
            ClienteAula cliente = ClienteDeLaApp();
            // Ana turns up, from the countdown on, until the race the app reads back shows it.
            for (var reloj = Stopwatch.StartNew(); cliente.Carrera?.partida?.carrera?.direcciones[0] != "arriba";)
            {
                Assert.True(reloj.Elapsed.TotalSeconds < 8, "el giro no llegó a la carrera");
                ana.Hacer("tecla UpArrow 0.02");
                beto.Hacer("esperar 0.02");
            }
        }

        /// <summary>
        /// The turn-based Estelas duel that no screen offers, through the client's public calls: a
        /// second student's client beside the app's own, both in the same class.
        /// </summary>
        [Fact]
        public void UnDueloDeEstelasPorTurnosAvanzaYTerminaConUnChoque()
        {
            using var aula = new Aula();
            aula.Conectar("Ana");
            ClienteAula ana = ClienteDeLaApp();
            var beto = new UnityEngine.GameObject("Cliente de Beto").AddComponent<ClienteAula>();
            ClienteAula.TryLeerInvitacion(aula.Servidor.Invitacion, out string direccion, out string clave);
            beto.Conectar(direccion, clave, "Beto");
            void Hasta(Func<bool> condicion)
            {
                for (var reloj = Stopwatch.StartNew(); !condicion(); aula.Hacer("esperar 0.05"))
                    Assert.True(reloj.Elapsed.TotalSeconds < 8, "el duelo no avanzó");
            }
            PartidaAula Partida(ClienteAula cliente) => cliente.Estado?.partidas?.FirstOrDefault(p => p.tipo == "estelas");
            Hasta(() => beto.Conectado && !beto.Ocupado);
            ana.CrearEstelas();
            Hasta(() => Partida(ana) != null && !ana.Ocupado);
            string id = Partida(ana).id;
            beto.UnirPartida(id);
            Hasta(() => Partida(ana)?.duelo?.fase == "jugando" && !beto.Ocupado);
            int lado = Partida(ana).jugador_local;

            // Both go up: both heads move a cell and leave a trail, and a new round comes.
            string turno = Partida(ana).duelo.turno_id;
            ana.JugarEstelas(id, turno, "arriba");
            beto.JugarEstelas(id, turno, "arriba");
            Hasta(() => Partida(ana).duelo.turno_id != turno && !ana.Ocupado && !beto.Ocupado);
            DueloEstelasAula duelo = Partida(ana).duelo;
            Assert.Equal(2, duelo.ronda);
            Assert.Equal(new[] { new[] { 6, 7 }, new[] { 20, 7 } }, duelo.cabezas);
            Assert.Equal(lado, duelo.celdas[7 * duelo.ancho + (lado == 0 ? 6 : 20)]);

            // Ana turns back onto her own trail and crashes: Beto wins.
            turno = duelo.turno_id;
            ana.JugarEstelas(id, turno, "abajo");
            beto.JugarEstelas(id, turno, "arriba");
            Hasta(() => Partida(beto)?.duelo?.fase == "terminado");
            Assert.Equal(1 - lado, Partida(beto).duelo.ganador);
        }

        [Fact]
        public void EnBasquetUnTiroEncestaYOtroFalla()
        {
            using var aula = new Aula();
            var (ana, beto) = Sala(aula, "Básquet");
            ana.Esperar("Tu turno");
            // A steady 45° flick from the droplet drops it through the rival's rim.
            ana.Hacer("arrastrar Gestos de básquet 0.23 0.37 0.323 0.508 0.25");
            ana.Esperar("La gota va en camino");
            ana.Esperar("El último tiro entró.", 6);
            Assert.Contains("Tú  2", ana.Ver());
            beto.Esperar("Tu turno");
            // A fast flat flick flies over the far wall.
            beto.Hacer("arrastrar Gestos de básquet 0.77 0.33 0.57 0.38 0.1");
            ana.Esperar("Tu turno", 6);
            Assert.Contains("Rival  0", ana.Ver());
            Assert.DoesNotContain("El último tiro entró.", ana.Ver());
        }
    }
}
