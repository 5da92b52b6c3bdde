using System.Text.RegularExpressions;
using Xunit;

namespace TaldaLia.Tests
{
    public class JuegosCanchaDuelosTests
    {
        private const string Pausa = "El profesor pausó los juegos.";

        private static Aula Abrir(string juego)
        {
            var aula = new Aula();
            try
            {
                aula.Conectar();
                aula.Hacer("tocar Juegos");
                aula.Hacer("tocar " + juego);
                return aula;
            }
            catch { aula.Dispose(); throw; }
        }

        [Fact]
        public void BasquetEncestaYLaRachaAcabaConTresFallos()
        {
            using var aula = Abrir("Básquet 3D");
            aula.Hacer("tocar Rachas");
            // Pressed just below the drop and flicked steeply up: a lob at 80° and full power that
            // falls through the far hoop.
            aula.Hacer("arrastrar Gestos de básquet 0.23 0.37 0.29 0.96 0.1");
            Assert.Contains("2 puntos", aula.Esperar("¡Canasta! +2", 7));
            aula.Hacer("esperar 0.8");
            // A flat flick to the right never rises to the hoop.
            for (int fallo = 1; fallo <= 3; fallo++)
            {
                aula.Hacer("arrastrar Gestos de básquet 0.23 0.44 0.48 0.44 0.15");
                aula.Esperar($"{fallo}/3 fallos", 3);
            }
            Assert.Contains("Tres tiros fallidos", aula.Ver());
        }

        [Fact]
        public void EstelasUnDeslizHaciaLaRocaDecideElDuelo()
        {
            using var aula = Abrir("Estelas");
            aula.Hacer("tocar Barreras");
            // Swiping up turns the drop at (6, 8) towards the rock at (6, 3).
            aula.Hacer("arrastrar Jugadores de Estelas 0.5 0.4 0.5 0.6");
            aula.Esperar("La otra gota ganó el duelo.", 6);
        }

        [Fact]
        public void DueloDeGotitasTerminaCuandoUnaSeQuedaSinVida()
        {
            using var aula = Abrir("Duelo de gotitas");
            aula.Hacer("tocar Ráfaga");
            aula.Hacer("tocar Brasa · Fuego");
            const string final = "¡Ganaste el duelo!|Te quedaste sin vida.|Empate. Las dos gotitas se quedaron sin vida.";
            string pantalla = aula.Ver();
            Assert.Contains("Ronda 1 · Elige tu acción", pantalla);
            // The strongest move the mana allows; keys go unheard while a round plays.
            for (int vuelta = 0; vuelta < 30 && !Regex.IsMatch(pantalla, final); vuelta++)
            {
                foreach (var tecla in new[] { "Alpha6", "Alpha5", "Alpha4", "Alpha2", "Alpha1", "Alpha3" })
                    aula.Hacer("tecla " + tecla);
                pantalla = aula.Ver();
            }
            Assert.Matches(final, pantalla);
            Assert.Matches(@"(?m)^0 / 80\r?$", pantalla);
        }

        [Fact]
        public void ConLosJuegosEnPausaEstelasSeDetieneYAvisa()
        {
            using var aula = Abrir("Estelas");
            aula.Hacer("tocar Barreras");
            aula.Hacer("arrastrar Jugadores de Estelas 0.5 0.4 0.5 0.6");
            aula.Servidor.Comando("pausar");
            aula.Esperar(Pausa, 3);
            // Running, the drop would hit the rock 4.1 s after the start.
            aula.Hacer("esperar 4.5");
            var pantalla = aula.Ver();
            Assert.Contains(Pausa, pantalla);
            Assert.DoesNotContain("ganó el duelo", pantalla);
            Assert.Contains("[↑] (off)", pantalla);
        }
    }
}
