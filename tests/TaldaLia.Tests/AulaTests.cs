/*
 * Runs the student app end to end against the teacher server that Aula starts. Each test connects,
 * taps buttons by their label, types into fields and then reads the rendered screen as text,
 * either at once with Ver or by waiting for a line with Esperar. The teacher side is driven
 * through Servidor.Comando, so a test can block a student, pause the games or list who joined. The
 * assertions read a button as its label in brackets, and a disabled one as that label followed by
 * (off).
 */
using System.IO;
using Xunit;

namespace TaldaLia.Tests
{
    /// <summary>The class jobs against the teacher's server stand-in: connect, challenges, shop, tutor, submissions.</summary>
    public class AulaTests
    {
        [Fact]
        public void ConectaConLaInvitacionYRegistraElNombre()
        {
            using var aula = new Aula();
            // Joins under the name Ana, so the teacher's student list and the block command below
            // can find this student by that name.
            aula.Conectar("Ana");
            Assert.Contains("Clase de 3.º B Programación", aula.Ver());
            Assert.Contains("Ana", aula.Servidor.Comando("alumnos"));
            // The teacher's block must reach the open client without any tap from the student.
            // Leaving then goes back to the invitation prompt, not to the class.
            aula.Servidor.Comando("bloquear Ana");
            aula.Esperar("El profesor pausó tu acceso al aula.");
            aula.Tocar("Salir de la clase");
            Assert.Contains("Pega la invitación que compartió el profesor.", aula.Ver());
        }

        [Fact]
        public void UnaClaveIncorrectaNoConecta()
        {
            using var aula = new Aula();
            // The intro is skipped first so that the invitation field is on screen to type into.
            aula.Tocar("Omitir intro");
            // The address points at the test server's real port, so the key is the only part of
            // the invitation that is wrong.
            aula.Hacer($"escribir Invitación del profesor = 127.0.0.1:{aula.Servidor.Puerto} | NoEsLaClave");
            aula.Tocar("Conectar");
            var pantalla = aula.Esperar("Clave de clase incorrecta.");
            // Staying out of the class is checked through the exit button, which must not appear.
            Assert.DoesNotContain("[Salir de la clase]", pantalla);
        }

        [Fact]
        public void UnRetoBienRespondidoPagaYUnoMalGastaUnIntento()
        {
            using var aula = new Aula();
            aula.Conectar();
            // The first option tapped is expected to solve its challenge.
            aula.Tocar("3");
            aula.Esperar("Resuelto");
            // A wrong option leaves one attempt. The hint and the typed answer then solve the next
            // challenge, which is shown with its question and Resuelto.
            aula.Tocar("tuple");
            aula.Esperar("Intentos restantes: 1 · 8 monedas");
            aula.Tocar("Pedir pista");
            aula.Esperar("Pista: Se escribe entre corchetes y se puede modificar.");
            aula.Hacer("escribir Escribe tu respuesta = print");
            aula.Tocar("Responder");
            aula.Esperar("¿Qué función de Python muestra un texto en la pantalla?\nResuelto");
            aula.Tocar("Tienda");
            // The shop header shows the balance after the rewards of this test.
            Assert.Contains("42 monedas", aula.Ver());
        }

        [Fact]
        public void LaTiendaCompraEquipaYEligeColor()
        {
            using var aula = new Aula();
            aula.Conectar();
            aula.Tocar("Tienda");
            aula.Tocar("Capas");
            // Buying the cape leaves 5 coins, and equipping it marks it in use.
            aula.Tocar("Comprar");
            aula.Esperar("5 monedas");
            aula.Tocar("Equipar");
            aula.Esperar("En uso");
            aula.Tocar("Lentes");
            var lentes = aula.Ver();
            // The screen says 5 coins are missing while 5 are left, so the lenses cost 10. Comprar
            // may appear only in its disabled form, which is why an enabled [Comprar] line must be
            // absent.
            Assert.Contains("Te faltan 5 monedas", lentes);
            Assert.Contains("[Comprar] (off)", lentes);
            Assert.DoesNotContain("[Comprar]\n", lentes);
            aula.Tocar("Básicos");
            // Using a colour from Básicos marks that colour in use. Back in Capas the cape is
            // still in use, so the colour and the cape are held apart.
            aula.Tocar("Usar");
            aula.Esperar("[En uso] (off)");
            aula.Tocar("Capas");
            Assert.Contains("Capa heroica\nEn uso", aula.Ver());
        }

        [Fact]
        public void ElTutorRespondeLaPregunta()
        {
            using var aula = new Aula();
            aula.Conectar();
            aula.Tocar("Tutor");
            // Picks the Python subject. The answer quotes the topic word found in the question.
            aula.Tocar("Python");
            const string campo = "escribir Ej. ¿Qué es una función y cuándo conviene usarla? = ";
            aula.Hacer(campo + "¿Qué es una lista?");
            aula.Tocar("Preguntar");
            aula.Esperar("Respuesta\n¿Qué es una lista?\nTu pregunta trata de «lista» en Python.");
            aula.Hacer(campo + "¿Qué es una variable?");
            aula.Tocar("Preguntar");
            aula.Esperar("Respuesta\n¿Qué es una variable?\nTu pregunta trata de «variable» en Python.");
            // After the second question the first is still listed under the class's queries, so
            // earlier questions stay on screen.
            aula.Esperar("Consultas del aula\n¿Qué es una lista?\nTu pregunta trata de «lista» en Python.");
        }

        [Fact]
        public void UnaEntregaSeSubeYSeRevisa()
        {
            // A unique temporary .py file, which the finally block deletes even when an assertion
            // fails.
            var archivo = Path.Combine(Path.GetTempPath(), "tarea-" + System.Guid.NewGuid().ToString("N") + ".py");
            File.WriteAllText(archivo, "# Muestra del 1 al 10\nfor i in range(1, 11):\n    print(i)\n");
            try
            {
                using var aula = new Aula();
                aula.Conectar();
                aula.Tocar("Entregas");
                aula.Tocar("Adjuntar archivo");
                // At this point the picker is only announced; the file path is handed in by the
                // next command.
                Assert.Contains("Abriendo el selector de archivos…", aula.Ver());
                aula.Hacer("adjuntar " + archivo);
                aula.Esperar(Path.GetFileName(archivo));
                aula.Tocar("Enviar al profesor");
                // Waits with a larger second argument for the review. The review must name Python,
                // the language of the .py file.
                var revision = aula.Esperar("Calificación", 12);
                Assert.Contains("Python", revision);
            }
            finally { File.Delete(archivo); }
        }

        [Fact]
        public void LosJuegosSeAbrenConectadoYSeBloqueanEnPausa()
        {
            using var aula = new Aula();
            aula.Conectar();
            aula.Tocar("Juegos");
            // While connected the game button is enabled. A teacher pause must disable it on the
            // screen that is already open.
            Assert.Contains("[Corriente]\n", aula.Ver());
            aula.Servidor.Comando("pausar");
            var pausa = aula.Esperar("El profesor pausó los juegos.");
            Assert.Contains("[Corriente] (off)", pausa);
        }
    }
}
