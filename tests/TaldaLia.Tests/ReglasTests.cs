/*
 * Tests the game and connection rules directly, with no server or screen. It covers the local
 * combat engine's round resolution and its computer opponent, and the Estelas grid engine's
 * countdown, turns, growth and crashes. It also checks the parsing of addresses, keys and
 * invitations, the mobile shot gesture, and the attachment picker's type, size and cancel rules,
 * driving the picker by hand through its coroutine.
 */
using System;
using System.IO;
using Xunit;

namespace TaldaLia.Tests
{
    /// <summary>The rules the games and the class connection rest on, without a server.</summary>
    public class ReglasTests
    {
        /// <summary>
        /// Builds a round-1 duel in play, with both sides at the same life and a cap of 60 mana;
        /// each side's mana can be set on its own.
        /// </summary>
        private static CombateAula Combate(string gota0, string gota1, int vida = 120, int mana0 = 60, int mana1 = 60) => new CombateAula
        {
            tipo = "combate", fase = "jugando", vida = new[] { vida, vida }, vida_max = 120, acciones_disponibles = 6,
            mana = new[] { mana0, mana1 }, mana_max = 60, tipos_gota = new[] { gota0, gota1 }, listos = new bool[2], ronda = 1
        };

        [Theory]
        // Rápido interrupts Fuerte: only the quick hit lands; both pay their cost.
        [InlineData("fuerte", "rapido", 105, 120, 40, 52)]
        // A block lets through 35 % of Fuerte and gains 24 mana, capped at 60.
        [InlineData("fuerte", "bloqueo", 120, 110, 40, 60)]
        // Corriente lands 22 and then heals 8 of the 30 it took.
        [InlineData("elemental", "fuerte", 88, 98, 42, 40)]
        public void UnaRondaDeCombateSeResuelveConLasReglasDeCadaMovimiento(string propia, string rival, int vida0, int vida1, int mana0, int mana1)
        {
            // Both sides start with 60 mana, so the expected values mean that Fuerte costs 20
            // mana, Rápido costs 8 and Rápido deals 15.
            var anterior = Combate("marea", "roca");
            // Side 0 starts at 110 in the Corriente case. It takes 30 and heals 8, ending at 110 −
            // 30 + 8 = 88. The rival drops from 120 by 22 to 98, and Corriente costs 18 mana.
            if (propia == "elemental") { anterior.vida = new[] { 110, 120 }; }
            var ronda = MotorCombateLocal.ResolverRonda(anterior, propia, rival);
            Assert.Equal(new[] { vida0, vida1 }, ronda.vida);
            Assert.Equal(new[] { mana0, mana1 }, ronda.mana);
            // Each resolved round moves the counter on. With life left on both sides, the duel
            // stays in play.
            Assert.Equal(2, ronda.ronda);
            Assert.Equal("jugando", ronda.fase);
        }

        [Fact]
        public void RelampagoDrenaManaYLlamaradaCuestaVida()
        {
            var ronda = MotorCombateLocal.ResolverRonda(Combate("chispa", "brasa"), "elemental", "elemental");
            // Read from the expected arrays: chispa spends 28 mana, deals 32 and drains 12 mana
            // from the rival. brasa spends 34 mana, deals 42 and costs its own side 6 life.
            // mana_drenado is indexed by the side that lost the mana.
            Assert.Equal(new[] { 120 - 42, 120 - 32 - 6 }, ronda.vida);
            Assert.Equal(new[] { 60 - 28, 60 - 34 - 12 }, ronda.mana);
            Assert.Equal(new[] { 0, 12 }, ronda.ultima.mana_drenado);
        }

        [Fact]
        public void ElDueloTerminaAlAgotarUnaVidaOEnEmpateSiSeAgotanAmbas()
        {
            // At 15 life, a block keeps Rápido from finishing the rival. Rápido against Fuerte
            // wins for side 0, and two Rápidos leave both sides at 0, which is a draw with a null
            // winner and no score.
            var gana = MotorCombateLocal.ResolverRonda(Combate("marea", "roca", vida: 15), "rapido", "bloqueo");
            Assert.Equal("jugando", gana.fase);
            gana = MotorCombateLocal.ResolverRonda(Combate("marea", "roca", vida: 15), "rapido", "fuerte");
            Assert.Equal("terminado", gana.fase);
            Assert.Equal(0, gana.ganador);
            var empate = MotorCombateLocal.ResolverRonda(Combate("marea", "roca", vida: 15), "rapido", "rapido");
            Assert.Equal("terminado", empate.fase);
            Assert.Null(empate.ganador);
            Assert.Equal(new[] { 0, 0 }, empate.puntuaciones);
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        public void LaComputadoraSoloEligeMovimientosQuePuedePagar(int variante)
        {
            var motor = new MotorCombateLocal();
            motor.Empezar(TipoGotita.Marea, (VarianteCombate)variante);
            // Forty matches for each variant, with the player always blocking. Each CPU move is
            // checked against the state before its round, when it still had to pay for that move.
            for (int partida = 0; partida < 40; partida++)
            {
                motor.Reiniciar();
                while (motor.Estado.fase == "jugando")
                {
                    var antes = motor.Estado;
                    Assert.True(motor.Jugar(MotorCombateLocal.Bloqueo));
                    string cpu = motor.Estado.ultima.acciones[1];
                    Assert.True(MotorCombateLocal.PuedeUsar(antes, 1, cpu), $"{cpu} con {antes.mana[1]} de maná");
                }
            }
            // After the last match the phase is no longer jugando, so any move is refused.
            Assert.False(motor.Jugar(MotorCombateLocal.Rapido));
        }

        /// <summary>
        /// Clears the apples so that none can grow the trail, and checks that nothing steps during
        /// the first half second of the countdown. It then runs past the countdown, leaving the
        /// head at [6,8] heading right.
        /// </summary>
        private static MotorEstelasLocal Estelas()
        {
            var motor = new MotorEstelasLocal();
            motor.Estado.manzanas = Array.Empty<int[]>();
            Assert.False(motor.Avanzar(0.5f) && motor.Estado.tic > 0);
            motor.Avanzar(2.5f);
            return motor;
        }

        [Fact]
        public void EstelasEsperaLaCuentaYAvanzaUnaCeldaPorPaso()
        {
            var motor = Estelas();
            Assert.Equal(new[] { 6, 8 }, motor.Estado.cuerpos[0][0]);
            motor.Avanzar(0.22f);
            // One 0.22 s step moves the head one cell along x, and the length stays at 3.
            Assert.Equal(new[] { 7, 8 }, motor.Estado.cuerpos[0][0]);
            Assert.Equal(3, motor.Estado.cuerpos[0].Length);
        }

        [Fact]
        public void EstelasAceptaUnGiroPorPasoYRechazaLaMarchaAtras()
        {
            var motor = Estelas();
            // While heading right, left is a reversal and right is no turn at all, so both are
            // refused. Up is accepted, and down is refused after it.
            Assert.False(motor.Jugar("izquierda"));
            Assert.False(motor.Jugar("derecha"));
            Assert.True(motor.Jugar("arriba"));
            Assert.False(motor.Jugar("abajo"));
            motor.Avanzar(0.22f);
            // Going up lowers y: [6,8] becomes [6,7].
            Assert.Equal(new[] { 6, 7 }, motor.Estado.cuerpos[0][0]);
            Assert.Equal("arriba", motor.Estado.direcciones[0]);
        }

        [Fact]
        public void EstelasCreceAlComerUnaManzana()
        {
            var motor = Estelas();
            // An apple on the next cell, [7,8], is eaten on that step: the length goes from 3 to 4
            // and the apple is removed.
            motor.Estado.manzanas = new[] { new[] { 7, 8 } };
            motor.Avanzar(0.22f);
            Assert.Equal(4, motor.Estado.cuerpos[0].Length);
            Assert.DoesNotContain(motor.Estado.manzanas, m => m[0] == 7 && m[1] == 8);
        }

        [Fact]
        public void EstelasTerminaCuandoLaGotaChocaConElBorde()
        {
            var motor = Estelas();
            motor.Jugar("arriba");
            // Heading up from y 8 reaches row 0 in 8 steps and crashes on the next one, so 12
            // steps leave a margin. The head stays on [6,0], and the other side wins.
            for (int paso = 0; paso < 12 && motor.Estado.fase == "jugando"; paso++) motor.Avanzar(0.22f);
            Assert.Equal("terminado", motor.Estado.fase);
            Assert.True(motor.Estado.choques[0]);
            Assert.Equal(1, motor.Estado.ganador);
            Assert.Equal(new[] { 6, 0 }, motor.Estado.cuerpos[0][0]);
        }

        [Theory]
        [InlineData("127.0.0.1:7871", "http://127.0.0.1:7871/")]
        [InlineData("192.168.1.20", "http://192.168.1.20:7871/")]
        [InlineData("https://172.16.0.5:9000", "https://172.16.0.5:9000/")]
        [InlineData("https://aula.colegio.example", "https://aula.colegio.example/")]
        [InlineData("8.8.8.8", null)]
        [InlineData("010.0.0.1", null)]
        [InlineData("127.0.0.1:0", null)]
        [InlineData("http://aula.colegio.example", null)]
        [InlineData("https://aula.colegio.example/ruta", null)]
        public void SoloSeAceptanDireccionesPrivadasOHttpsConNombre(string texto, string esperada)
        {
            // A private address without a port gets http and port 7871, and https keeps its port
            // or host name. Public addresses, an octet with a leading zero, port 0, http with a
            // host name and an https path are all refused, and the Uri is then null.
            Assert.Equal(esperada != null, DireccionAula.TryLeer(texto, out Uri direccion));
            Assert.Equal(esperada, direccion?.AbsoluteUri);
        }

        /// <summary>
        /// A valid key has six or more visible ASCII characters, so a five-letter key, a space or
        /// non-ASCII letters fail.
        /// </summary>
        [Theory]
        [InlineData("Secreta42", true)]
        [InlineData("corta", false)]
        [InlineData("con espacio", false)]
        [InlineData("clave-ñandú", false)]
        public void LaClaveDeClaseEsAsciiVisibleDeSeisOMas(string clave, bool valida) =>
            Assert.Equal(valida, DireccionAula.ClaveValida(clave));

        [Theory]
        [InlineData("127.0.0.1:7871 | Secreta42", true)]
        [InlineData("  127.0.0.1:7871 Secreta42 ", true)]
        [InlineData("Aula: 3.º B\nDirección: 10.0.0.7\nClave de clase: Secreta42", true)]
        [InlineData("Dirección: 10.0.0.7 Clave de clase: Secreta42", true)]
        [InlineData("Dirección: 10.0.0.7\nDirección: 10.0.0.8\nClave de clase: Secreta42", false)]
        [InlineData("127.0.0.1:7871 | abc", false)]
        [InlineData("8.8.8.8 | Secreta42", false)]
        public void LaInvitacionDaDireccionYClave(string texto, bool valida)
        {
            // The address and key may be split by a bar or by spaces, or given as labelled lines
            // on one line or several. Two addresses are ambiguous, and the address and key rules
            // above still apply. On failure the address out value is null.
            Assert.Equal(valida, DireccionAula.TryLeerInvitacion(texto, out string direccion, out string clave));
            if (valida) Assert.Equal("Secreta42", clave);
            else Assert.Null(direccion);
        }

        [Theory]
        // 40 units forward and 20 up in 0.1 s: a valid flick.
        [InlineData(40f, -20f, 0.1f, 0, true)]
        [InlineData(-40f, -20f, 0.1f, 1, true)]
        [InlineData(-40f, -20f, 0.1f, 0, false)]
        [InlineData(40f, -20f, 0.3f, 0, false)]
        [InlineData(40f, 10f, 0.1f, 0, false)]
        [InlineData(5f, -5f, 0.02f, 0, false)]
        public void ElGestoDeTiroPideUnImpulsoRapidoHaciaDelante(float x, float y, float segundos, int lado, bool valido)
        {
            Assert.Equal(valido, ReglasTiroMovil.Gesto(new PuntoTiro(x, y), segundos, lado, out float angulo, out float potencia));
            if (!valido) return;
            // The angle is atan(20 / 40) ≈ 26.565°, so a negative y points upward, and side 1
            // mirrors forward to negative x. A flick that is too slow (0.3 s), points downward or
            // is small (5 units) fails.
            Assert.Equal(26.565f, angulo, 2);
            Assert.InRange(potencia, 20f, 100f);
        }

        /// <summary>
        /// Writes a zero-filled file of the given size into a fresh temporary folder. The folder is
        /// deleted as soon as the picker finishes, so the attachment must already hold the bytes it
        /// read.
        /// </summary>
        private static (AdjuntoEntrega, string) Adjuntar(string nombre, int bytes)
        {
            string carpeta = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(carpeta);
            string ruta = Path.Combine(carpeta, nombre);
            File.WriteAllBytes(ruta, new byte[bytes]);
            try { return Elegir(ruta); }
            finally { Directory.Delete(carpeta, true); }
        }

        /// <summary>Runs the picker to its end with the file the person picks (null: cancelled).</summary>
        private static (AdjuntoEntrega, string) Elegir(string ruta)
        {
            (AdjuntoEntrega, string) resultado = default;
            // The callback stores either the attachment or the failure message. The routine's
            // first step runs before the chosen path is handed to the selector, and the remaining
            // steps are drained after it.
            var rutina = AdjuntoEntrega.Elegir((adjunto, fallo) => resultado = (adjunto, fallo));
            rutina.MoveNext();
            SelectorDocumentos.Selector.Entregar(ruta);
            while (rutina.MoveNext()) { }
            return resultado;
        }

        /// <summary>
        /// Only code files get a fixed language. Plain text may choose both the language and the
        /// review format, while Markdown and images may choose only the format; 1.5 MB is within
        /// the 2 MB image limit.
        /// </summary>
        [Theory]
        [InlineData("tarea.py", 1000, "Python", false, false)]
        [InlineData("notas.txt", 1000, null, true, true)]
        [InlineData("informe.md", 1000, null, false, true)]
        [InlineData("foto.png", 1_500_000, null, false, true)]
        public void UnArchivoAdmitidoDaSuLenguajeYSuFormato(string nombre, int bytes, string lenguaje, bool eligeLenguaje, bool eligeFormato)
        {
            var (adjunto, fallo) = Adjuntar(nombre, bytes);
            Assert.Null(fallo);
            Assert.Equal(nombre, adjunto.Nombre);
            Assert.Equal(bytes, adjunto.Contenido.Length);
            Assert.Equal(lenguaje, adjunto.Lenguaje);
            Assert.Equal(eligeLenguaje, adjunto.PuedeElegirLenguaje);
            Assert.Equal(eligeFormato, adjunto.PuedeElegirFormato);
            string id = adjunto.Id;
            // The requested review gives the respuestas format in every case, changes the language
            // only where choosing one is allowed, and keeps the same Id.
            adjunto.ElegirRevision("JavaScript", true);
            Assert.Equal("respuestas", adjunto.FormatoRevision);
            Assert.Equal(eligeLenguaje ? "JavaScript" : lenguaje, adjunto.Lenguaje);
            Assert.Equal(id, adjunto.Id);
        }

        /// <summary>
        /// Each size is one byte over its limit: 256 KB for code, text and Markdown, and 2 MB for
        /// DOCX and images. An unknown extension is refused whatever its size.
        /// </summary>
        [Theory]
        [InlineData("programa.exe", 10, "Ese tipo de archivo no se admite. Elige código, TXT, Markdown, DOCX, PNG o JPEG.")]
        [InlineData("grande.py", 256 * 1024 + 1, "Los archivos de código, TXT y Markdown pueden pesar hasta 256 KB.")]
        [InlineData("enorme.docx", 2 * 1024 * 1024 + 1, "Los archivos DOCX, PNG y JPEG pueden pesar hasta 2 MB.")]
        public void UnArchivoDeOtroTipoOGrandeSeRechaza(string nombre, int bytes, string aviso)
        {
            var (adjunto, fallo) = Adjuntar(nombre, bytes);
            Assert.Null(adjunto);
            Assert.Equal(aviso, fallo);
        }

        [Fact]
        public void CancelarElSelectorNoDaArchivo()
        {
            // A null path stands for a cancelled picker: no attachment is given, only a message.
            var (adjunto, fallo) = Elegir(null);
            Assert.Null(adjunto);
            Assert.Equal("No se eligió ningún archivo.", fallo);
        }
    }
}
