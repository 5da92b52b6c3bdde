/*
 * Covers the start of the app with no teacher server. The intro ends by time or by its skip
 * button, bad invitations stay on the start screen with their own message, and the tabs open
 * offline with their content locked. The last two tests connect to a server: one checks the
 * droplet's face gestures, the other that a chosen colour survives a restart from the saved
 * preferences.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TaldaLia.Tests
{
    public class InicioTests
    {
        [Fact]
        public void LaIntroTerminaYMuestraInicio()
        {
            using var aula = new Aula(servidor: false);
            Assert.Contains("[Omitir intro]", aula.Ver());
            // 2.8 s of play are enough for the intro to end by itself.
            aula.Hacer("esperar 2.8");
            var inicio = aula.Ver();
            Assert.DoesNotContain("Omitir intro", inicio);
            Assert.Contains("{Invitación del profesor: }", inicio);
        }

        [Fact]
        public void OmitirIntroMuestraInicioAlMomento()
        {
            using var aula = new Aula(servidor: false);
            aula.Hacer("tocar Omitir intro");
            Assert.DoesNotContain("Omitir intro", aula.Ver());
            Assert.Contains("[Conectar]", aula.Ver());
        }

        /// <summary>
        /// The three cases fail at different stages: text that is no address at all, a key shorter
        /// than the six characters the key rule requires, and a port where nothing answers.
        /// </summary>
        [Theory]
        [InlineData("esto no es una dirección", "Escribe el enlace HTTPS o la dirección local que compartió el profesor.")]
        [InlineData("127.0.0.1:7871 | abc", "Revisa la clave de clase de la invitación.")]
        [InlineData("127.0.0.1:1 | abcdef", "No se pudo llegar al profesor.")]
        public void UnaInvitacionMalaNoConecta(string invitacion, string aviso)
        {
            using var aula = new Aula(servidor: false);
            aula.Hacer("tocar Omitir intro");
            aula.Hacer("escribir Invitación del profesor = " + invitacion);
            aula.Hacer("tocar Conectar");
            var pantalla = aula.Esperar(aviso);
            Assert.DoesNotContain("[Salir de la clase]", pantalla);
        }

        [Fact]
        public void JuegosSinConexionMuestraLasSietePracticasBloqueadas()
        {
            using var aula = new Aula(servidor: false);
            aula.Hacer("tocar Omitir intro");
            aula.Hacer("tocar Juegos");
            var pantalla = aula.Ver();
            Assert.Contains("Conéctate al servidor del profesor para usar TaldaLia.", pantalla);
            // All seven games are listed, and every one of them is disabled without a connection.
            foreach (var juego in new[] { "Básquet 3D", "Estelas", "Duelo de gotitas", "Corriente", "Rebote de Agua", "Derribo de bloques", "Carambola de burbujas" })
                Assert.Contains($"[{juego}] (off)", pantalla);
        }

        [Theory]
        [InlineData("Tienda", "— monedas")]
        [InlineData("Tutor", "Conéctate a tu clase para hacer una consulta.")]
        [InlineData("Entregas", "Conéctate a tu clase para entregar trabajos.")]
        [InlineData("Juegos", "[Multijugador]")]
        public void CadaPestanaAbreSuPantalla(string pestana, string texto)
        {
            using var aula = new Aula(servidor: false);
            aula.Hacer("tocar Omitir intro");
            // Each text is absent before its tab is tapped, present afterwards and gone again
            // after Inicio, so it belongs to that tab's screen.
            Assert.DoesNotContain(texto, aula.Ver());
            aula.Hacer("tocar " + pestana);
            Assert.Contains(texto, aula.Ver());
            aula.Hacer("tocar Inicio");
            Assert.DoesNotContain(texto, aula.Ver());
        }

        /// <summary>
        /// Finds the droplet body by its object name while walking the scene. It returns null when
        /// no object has that name, which makes the test fail at the first use.
        /// </summary>
        private static Image Gotita()
        {
            foreach (var objeto in Reproductor.Recorrer())
                if (objeto.name == "Cuerpo de la gotita") return objeto.GetComponent<Image>();
            return null;
        }

        [Fact]
        public void LaGotitaSaludaAlTocarlaYSeMimaAlAcariciarlaSiHayAnimaciones()
        {
            using var aula = new Aula();
            aula.Conectar();
            Image cuerpo = Gotita();
            // Cara returns the sprite for a gesture from the face set of the body's current
            // sprite. Assert.Same therefore compares against the very sprite objects the droplet
            // shows.
            Sprite Cara(GestoGotita gesto) => RostroGotita.De(cuerpo.sprite).Figura(gesto);
            // A drag that starts and ends at the same point counts as a tap and must show the
            // happy face.
            aula.Hacer("arrastrar Cuerpo de la gotita 0.5 0.6 0.5 0.6 0.1");
            Assert.Same(Cara(GestoGotita.Alegre), cuerpo.overrideSprite);
            // A horizontal drag from 0.25 to 0.75 across the body must show the petted face.
            aula.Hacer("arrastrar Cuerpo de la gotita 0.25 0.6 0.75 0.6 0.3");
            Assert.Same(Cara(GestoGotita.Acariciada), cuerpo.overrideSprite);
            aula.Servidor.Comando("politica animaciones off");
            // The client polls the class every 2 s.
            aula.Hacer("esperar 2.5");
            // With animations off, the same tap must leave the normal face.
            aula.Hacer("arrastrar Cuerpo de la gotita 0.5 0.6 0.5 0.6 0.1");
            Assert.Same(Cara(GestoGotita.Normal), cuerpo.overrideSprite);
        }

        [Fact]
        public void ElColorElegidoSeVeAlVolverAAbrirLaAppSinConexion()
        {
            using var aula = new Aula();
            aula.Conectar();
            aula.Tocar("Tienda");
            aula.Tocar("Básicos");
            aula.Tocar("Usar");
            // The chosen colour's row must read Incluido, with Probar enabled and En uso disabled.
            aula.Esperar("Cielo\nIncluido\n[Probar]\n[En uso] (off)");
            Color elegido = Gotita().color;
            // The colour must not be white, so the restart check cannot pass on the default
            // colour.
            Assert.NotEqual(Color.white, elegido);
            // A new start of the app on the same saved data, as a process of its own, not connected.
            using var otra = new OtroJugador(aula.Preferencias);
            Assert.Equal(elegido, otra.Tinte("Cuerpo de la gotita"));
        }
    }
}
