using System.Diagnostics;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace TaldaLia.Tests
{
    /// <summary>
    /// The desktop pet on the player's Windows desk (stubs/Win32): a 1920x1080 screen whose work
    /// area ends at y 1040, so the pet's 208-pixel window rests with its top between 856 and 862
    /// (the floor, less its idle bob of 6 pixels).
    /// </summary>
    public class MascotaEscritorioTests
    {
        private static Aula Abrir()
        {
            var aula = new Aula(plataforma: RuntimePlatform.WindowsPlayer);
            aula.Conectar();
            aula.Hacer("tocar Gotita de escritorio");
            return aula;
        }

        // The pet window's left, top, right and bottom.
        private static (int x, int y, int x2, int y2) Gotita(Aula aula)
        {
            var m = Regex.Match(aula.Ver(), @"gotita en (-?\d+),(-?\d+) a (-?\d+),(-?\d+)");
            Assert.True(m.Success, "no hay gotita en el escritorio");
            return (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value), int.Parse(m.Groups[4].Value));
        }

        // The body's centre, where the pet takes presses.
        private static void SobreLaGotita(Aula aula)
        {
            var r = Gotita(aula);
            aula.Hacer($"cursor {(r.x + r.x2) / 2} {r.y + (r.y2 - r.y) * 55 / 100}");
        }

        [Fact]
        public void LaGotitaSeLanzaReposaEnElSueloYSuMenuVuelveATienda()
        {
            using var aula = Abrir();
            var pantalla = aula.Ver();
            Assert.Contains("ventana principal oculta", pantalla);
            Assert.DoesNotContain("[Inicio]", pantalla);
            var inicio = Gotita(aula);

            SobreLaGotita(aula);
            aula.Hacer("pulsar");
            aula.Hacer("cursor 900 300 0.4");
            aula.Hacer("soltar 900 250 0.1");
            var reloj = Stopwatch.StartNew();
            var ahora = inicio;
            for (int quieta = 0; quieta < 6; quieta = ahora.y >= 856 && ahora.y <= 862 ? quieta + 1 : 0)
            {
                Assert.True(reloj.Elapsed.TotalSeconds < 9, "la gotita no llegó a reposar en el suelo");
                aula.Hacer("esperar 0.1");
                ahora = Gotita(aula);
            }
            Assert.True(inicio.x - ahora.x > 500, $"la gotita no se movió: {inicio.x} → {ahora.x}");

            SobreLaGotita(aula);
            Assert.Equal("", aula.Hacer("menu Tienda"));
            pantalla = aula.Ver();
            Assert.Contains("sin gotita, ventana principal visible", pantalla);
            Assert.Contains("[Mi armario]", pantalla);
        }

        // A dismissed menu keeps the pet; Salir quits.
        [Theory]
        [InlineData("", "gotita en", false)]
        [InlineData("Salir", "sin gotita, ventana principal oculta", true)]
        public void ElMenuSinOpcionYSalir(string opcion, string texto, bool sale)
        {
            using var aula = Abrir();
            SobreLaGotita(aula);
            aula.Hacer("menu " + opcion);
            Assert.Contains(texto, aula.Ver());
            Assert.Equal(sale, Reproductor.SalidaPedida);
        }

        // A locked student gets the app back and can't send the pet out again.
        [Fact]
        public void UnBloqueoDelProfesorDevuelveLaApp()
        {
            using var aula = Abrir();
            aula.Servidor.Comando("bloquear todos");
            aula.Esperar("sin gotita, ventana principal visible");
            aula.Hacer("tocar Gotita de escritorio");
            Assert.Contains("sin gotita, ventana principal visible", aula.Ver());
        }

        // The hidden shop rebuilds its cards on each change.
        [Fact]
        public void LaTiendaSeRehaceConLaGotitaFuera()
        {
            using var aula = Abrir();
            aula.Servidor.Comando("nivel Ana 2");
            aula.Servidor.Comando("monedas Ana +50");
            // With the screens hidden, the client's own watch polls every 2 s.
            aula.Hacer("esperar 2.5");
            SobreLaGotita(aula);
            aula.Hacer("menu Tienda");
            Assert.Contains("Capa de exploración\n30 monedas\n[Probar]\n[Comprar]\n", aula.Ver());
        }
    }
}
