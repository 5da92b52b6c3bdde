/*
 * Checks the floating droplet on the Android platform: the overlay permission request, showing and
 * hiding the droplet, and that a class closed by the teacher hides it and disables its button.
 * With the animation policy off, the droplet must only offer dragging.
 */
using UnityEngine;
using Xunit;

namespace TaldaLia.Tests
{
    public class GotitaFlotanteTests
    {
        [Fact]
        public void LaGotitaFlotantePidePermisoSeMuestraYSeOcultaAlCerrarElAula()
        {
            using var aula = new Aula(plataforma: RuntimePlatform.Android);
            aula.Conectar();
            aula.Hacer("tocar Gotita flotante");
            var pantalla = aula.Ver();
            // While the permission prompt is pending, the button shows its activating label,
            // disabled, and the status names the Android setting being asked for.
            Assert.Contains("[Activando gotita…] (off)", pantalla);
            Assert.Contains("Gotita flotante: oculta (Android pide «Mostrar sobre otras apps»: permitir)", pantalla);
            // Answers the prompt with a refusal, which leaves the droplet hidden and shows a hint
            // about the permission.
            aula.Hacer("permitir no");
            aula.Esperar("Permite «Mostrar sobre otras apps» para activar la gotita.", 3);
            aula.Hacer("tocar Gotita flotante");
            aula.Hacer("permitir");
            Assert.Contains("Gotita flotante: visible", aula.Esperar("[Ocultar gotita flotante]", 3));
            aula.Hacer("tocar Ocultar gotita flotante");
            Assert.Contains("Gotita flotante: oculta", aula.Ver());
            // The droplet is shown again first, so the close command has something visible to
            // hide.
            aula.Hacer("tocar Gotita flotante");
            aula.Esperar("[Ocultar gotita flotante]", 3);
            aula.Servidor.Comando("cerrar");
            pantalla = aula.Esperar("El profesor cerró el aula temporalmente.", 5);
            Assert.Contains("Gotita flotante: oculta", pantalla);
            Assert.Contains("[Gotita flotante] (off)", pantalla);
        }

        [Fact]
        public void SinAnimacionesLaGotitaSoloSeArrastra()
        {
            using var aula = new Aula(plataforma: RuntimePlatform.Android);
            // The policy is set before connecting, so it already applies when the client joins the
            // class.
            aula.Servidor.Comando("politica animaciones off");
            aula.Conectar();
            aula.Hacer("tocar Gotita flotante");
            aula.Hacer("permitir");
            aula.Esperar("Arrástrala para moverla.", 3);
        }
    }
}
