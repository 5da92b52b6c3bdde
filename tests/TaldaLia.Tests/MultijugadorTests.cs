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
    }
}
