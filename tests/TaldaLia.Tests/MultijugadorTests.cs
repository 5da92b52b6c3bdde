using System;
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

        private static readonly (string nombre, string tecla, int x, int y)[] Rumbos =
            { ("arriba", "UpArrow", 0, -1), ("derecha", "RightArrow", 1, 0), ("abajo", "DownArrow", 0, 1), ("izquierda", "LeftArrow", -1, 0) };

        /// <summary>
        /// The key that takes a head toward the nearest apple on its own half without running into
        /// a wall or a body, or null to go on.
        /// </summary>
        private static string Rumbo(CarreraAula carrera, int lado)
        {
            var actual = Array.Find(Rumbos, r => r.nombre == carrera.direcciones[lado]);
            // A turn sent now takes effect a step later: plan from where the head will be.
            int[] cabeza = { carrera.cuerpos[lado][0][0] + actual.x, carrera.cuerpos[lado][0][1] + actual.y };
            int[] meta = { lado == 0 ? 6 : 20, 8 };
            foreach (int[] m in carrera.manzanas)
                if ((lado == 0 ? m[0] <= 12 : m[0] >= 14) && Math.Abs(m[0] - cabeza[0]) + Math.Abs(m[1] - cabeza[1]) < Math.Abs(meta[0] - cabeza[0]) + Math.Abs(meta[1] - cabeza[1]) + (meta[1] == 8 && meta[0] % 14 == 6 ? 99 : 0)) meta = m;
            int dx = Math.Sign(meta[0] - cabeza[0]), dy = Math.Sign(meta[1] - cabeza[1]);
            (string nombre, string tecla, int x, int y) elegido = default;
            foreach (var r in new[] { actual }.Concat(Rumbos))
            {
                int x = cabeza[0] + r.x, y = cabeza[1] + r.y;
                bool libre = x >= 0 && y >= 0 && x < carrera.ancho && y < carrera.alto && !carrera.cuerpos.Any(c => c.Any(celda => celda[0] == x && celda[1] == y));
                if ((r.x == -actual.x && r.y == -actual.y) || !libre) continue;
                if (elegido.nombre == null || dx * r.x + dy * r.y > 0 && dx * elegido.x + dy * elegido.y <= 0) elegido = r;
            }
            return elegido.nombre == null || elegido.nombre == actual.nombre ? null : elegido.tecla;
        }

        [Fact]
        public void UnaCarreraGiraYCreceConUnaManzana()
        {
            using var aula = new Aula();
            var (ana, beto) = Sala(aula, "Estelas");
            ana.Esperar("Desliza o toca una flecha");
            ClienteAula cliente = null;
            foreach (var objeto in UnityEngine.Reproductor.Recorrer()) cliente ??= objeto.GetComponent<ClienteAula>();
            bool giro = false;
            for (var reloj = System.Diagnostics.Stopwatch.StartNew(); reloj.Elapsed.TotalSeconds < 15;)
            {
                var carrera = cliente.Carrera?.partida?.carrera;
                Assert.True(carrera?.fase != "terminado", Newtonsoft.Json.JsonConvert.SerializeObject(carrera));
                if (carrera == null) { ana.Hacer("esperar 0.05"); continue; }
                giro |= carrera.direcciones[0] == "arriba";
                if (giro && carrera.cuerpos[0].Length > 3) break;
                // Ana's first turn is up, sent from the countdown on; then both heads go for their apples.
                if (!giro) ana.Hacer("tecla UpArrow 0.02");
                else if (carrera.espera_ms == 0 && Rumbo(carrera, 0) is string suya) ana.Hacer("tecla " + suya + " 0.02");
                if (carrera.espera_ms == 0 && Rumbo(carrera, 1) is string tecla) beto.Hacer("tecla " + tecla + " 0.02");
                ana.Hacer("esperar 0.02");
                beto.Hacer("esperar 0.02");
            }
            ana.EsperarAlguno(5, "Tú · 1 manzana", "Tú · 2 manzanas");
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
