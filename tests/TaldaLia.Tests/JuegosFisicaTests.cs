/*
 * Plays the four physics games with scripted drags and keys, after connecting and opening each
 * game by name, and then reads the end screen. The Derribo test also checks that a passed level is
 * saved: it starts a new player on the same preferences file and reads the level grid there.
 */
using UnityEngine;
using Xunit;

namespace TaldaLia.Tests
{
    public class JuegosFisicaTests
    {
        /// <summary>
        /// Returns the Aula without disposing it; each test owns it through using.
        /// </summary>
        private static Aula Abrir(string juego)
        {
            var aula = new Aula();
            aula.Conectar();
            aula.Tocar("Juegos");
            aula.Tocar(juego);
            return aula;
        }

        [Fact]
        public void CorrienteTerminaPorTiempoOVidasConLasBurbujasRecogidas()
        {
            using var aula = Abrir("Corriente");
            aula.Tocar("Jugar");
            aula.Hacer("arrastrar Río 0.5 0.2 0.5 0.9 0.4");
            aula.Hacer("tecla A 0.4");
            var fin = aula.Esperar("[Volver a jugar]", 38);
            // The pattern requires the game to end either by time (0 s) or by lives (Vidas 0). The
            // backreference \1 makes the final message repeat the bubble count shown in the
            // header.
            Assert.Matches(@"Burbujas (\d+)\n(0 s\nVidas \d|\d+ s\nVidas 0)\n[\s\S]*Recogiste \1 burbujas\.", fin);
        }

        [Fact]
        public void ReboteTerminaAlPerderLasVidasConLasGotasRecuperadas()
        {
            using var aula = Abrir("Rebote de Agua");
            aula.Tocar("Caza libre");
            aula.Tocar("Jugar");
            // The platform goes to the right edge before the serve, which leaves from it.
            aula.Hacer("tecla RightArrow 0.4");
            var fin = aula.Esperar("[Volver a jugar]", 46);
            // Same check as Corriente, with a single-digit count of drops out of 4 that the end
            // message must repeat.
            Assert.Matches(@"Gotas (\d)/4\n(0 s\nVidas \d|\d+ s\nVidas 0)\n[\s\S]*Recuperaste \1 de 4 gotas\.", fin);
        }

        [Fact]
        public void DerriboSuperaElNivelYLaCuadriculaLoGuardaTrasReiniciarLaApp()
        {
            using var aula = Abrir("Derribo de bloques");
            Assert.Contains("La pirámide · Jala hacia atrás y suelta", aula.Ver());
            // Pressed on the droplet, pulled back and down to the left, released: a full shot.
            aula.Hacer("arrastrar Arena de Derribo 0.110 0.256 -0.027 0.199 0.3");
            var fin = aula.Esperar("¡Nivel superado!");
            // One shot out of five cleared all six blocks.
            Assert.Contains("6 / 6 bloques\n1 / 5 tiros", fin);

            // The app starts again and reads its saved preferences from the same file.
            PlayerPrefs.Archivo = aula.Preferencias;
            // Iniciar, after PlayerPrefs is pointed at the saved file, starts the app afresh, so
            // the client has to connect again.
            new Jugador.Jugador().Iniciar();
            aula.Conectar();
            aula.Tocar("Juegos");
            aula.Tocar("Derribo de bloques");
            aula.Tocar("Nivel 2 / 20");
            var niveles = aula.Ver();
            Assert.Contains("Primeros escalones", niveles);
            // Passing level 1 unlocks level 2, while level 3 stays disabled.
            Assert.Contains("1 de 20 superados\n[1]\n[2]\n[3] (off)", niveles);
        }

        [Fact]
        public void CarambolaTocaLasBurbujasYSuperaElNivel()
        {
            using var aula = Abrir("Carambola de burbujas");
            aula.Hacer("arrastrar Arena de Carambola 0.179 0.199 -0.005 0.308 0.3");
            Assert.Contains("Sigue el rebote de la gotita", aula.Ver());
            var fin = aula.Esperar("¡Nivel superado!", 7);
            // All five bubbles are touched with the first of five shots.
            Assert.Contains("5 / 5 burbujas\n1 / 5 tiros", fin);
        }
    }
}
