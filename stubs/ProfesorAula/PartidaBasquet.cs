// Part of the stand-in for the teacher's server "TaldaLia Profesor": the basketball duel between two students.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using TaldaLia;

namespace ProfesorAula
{
    /// <summary>
    /// Turns alternate, side 0 first. lanzar_basquet flies the drop on a ballistic arc from its
    /// origin, angle and power (the app's own launch speed, ReglasTiroMovil.Velocidad) under the
    /// court's gravity; a basket (2 points) is when the drop's centre passes down through the
    /// rival's rim within its inner width. The flight ends on the floor, on a platform or off the
    /// court; it lasts its real duration on the match clock, and then the turn passes. The match
    /// ends after MotorBasquetMovil.MaxTiros throws in all. The court is the app's classic one
    /// (MotorBasquetMovil): side 0 stands left and aims at the right rim, side 1 the mirror.
    /// </summary>
    public sealed class PartidaBasquet : Partida
    {
        private const double PasoVuelo = 1 / 240d;
        private const double IntervaloMuestras = 1 / 30d;
        private const double VueloMaximo = 8;
        private const int PuntosCanasta = 2;
        private const float Suelo = MotorBasquetMovil.Suelo, Radio = MotorBasquetMovil.Radio, Gravedad = MotorBasquetMovil.Gravedad;
        private static readonly (float x, float y, float ancho, float alto)[] Plataformas =
            { (20, MotorBasquetMovil.PlataformaIzquierda, 245, 45), (735, MotorBasquetMovil.PlataformaDerecha, 245, 45) };
        private static readonly PuntoTiro[] Origenes = { MotorBasquetMovil.Inicio, MotorBasquetMovil.InicioRival };
        private static readonly PuntoTiro[] Aros = { MotorBasquetMovil.AroPropio, MotorBasquetMovil.AroRival };

        private readonly Func<AlumnoAula, string> color;
        private string turnoId;
        private string fase;
        private int turno;
        private int tiros;
        private readonly int[] puntuaciones = new int[2];
        private Vuelo vuelo;
        private Vuelo ultimo;

        private sealed class Vuelo
        {
            public int Jugador;
            public double Inicio;
            public double Duracion;
            public bool Enceste;
            public readonly List<(double t, double x, double y)> Muestras = new List<(double, double, double)>();
        }

        /// <param name="color">The colour a student's drop shows (#RRGGBB), or null for plain water.</param>
        public PartidaBasquet(string id, Func<AlumnoAula, string> color) : base(id, "basquet")
        {
            this.color = color;
        }

        protected override string Clave => "basquet";

        protected override void Empezar()
        {
            fase = "apuntando";
            turno = 0;
            turnoId = Guid.NewGuid().ToString("N");
        }

        /// <summary>lanzar_basquet from side lado; the origin is clamped to its own half as the app does.</summary>
        public string Lanzar(int lado, string turnoIdEnviado, double angulo, double potencia, double? origenX, double? origenY)
        {
            if (fase == "terminado") throw new ErrorAula(409, "El duelo de básquet ya terminó.");
            if (fase == "vuelo") throw new ErrorAula(409, "Espera a que caiga la gota.");
            if (turno != lado) throw new ErrorAula(409, "Es el turno del rival.");
            if (turnoIdEnviado != turnoId) throw new ErrorAula(409, "Ese turno ya pasó.");
            if (!double.IsFinite(angulo) || !double.IsFinite(potencia)) throw new ErrorAula(400, "El tiro necesita ángulo y potencia.");
            var origen = Origenes[lado];
            if (origenX.HasValue && origenY.HasValue && double.IsFinite(origenX.Value) && double.IsFinite(origenY.Value))
                origen = new PuntoTiro((float)origenX.Value, (float)origenY.Value);
            origen = ReglasTiroMovil.Acotar(origen, lado, MotorBasquetMovil.Ancho, Radio, Plataformas[lado].y);
            var velocidad = ReglasTiroMovil.Velocidad(lado, (float)Math.Clamp(angulo, 15, 80), (float)Math.Clamp(potencia, 20, 100));
            vuelo = Volar(lado, origen, velocidad);
            vuelo.Inicio = Reloj;
            fase = "vuelo";
            return "Lanzaste la gota.";
        }

        /// <summary>
        /// The whole arc at once, in small fixed steps from the exact parabola: the samples the app
        /// draws (every 1/30 s and the last point), whether it went in, and where it stopped.
        /// </summary>
        private static Vuelo Volar(int lado, PuntoTiro origen, PuntoTiro velocidad)
        {
            var resultado = new Vuelo { Jugador = lado };
            PuntoTiro aro = Aros[1 - lado];
            double interior = MotorBasquetMovil.AnchoAro / 2 - Radio;
            double x = origen.X, y = origen.Y, t = 0, proximaMuestra = IntervaloMuestras;
            resultado.Muestras.Add((0, x, y));
            while (true)
            {
                double tSiguiente = t + PasoVuelo;
                double xs = origen.X + velocidad.X * tSiguiente;
                double ys = origen.Y + velocidad.Y * tSiguiente + 0.5 * Gravedad * tSiguiente * tSiguiente;
                // y grows downward: a basket is the centre crossing the rim's line going down.
                if (!resultado.Enceste && y < aro.Y && ys >= aro.Y)
                {
                    double cruce = x + (xs - x) * (aro.Y - y) / (ys - y);
                    resultado.Enceste = Math.Abs(cruce - aro.X) <= interior;
                }
                double alto = Suelo - Radio;
                bool bajando = ys > y;
                foreach (var plataforma in Plataformas)
                    if (bajando && xs >= plataforma.x && xs <= plataforma.x + plataforma.ancho &&
                        y + Radio <= plataforma.y && ys + Radio > plataforma.y)
                        alto = Math.Min(alto, plataforma.y - Radio);
                bool fin = ys >= alto || xs < -Radio || xs > MotorBasquetMovil.Ancho + Radio || tSiguiente >= VueloMaximo;
                if (fin) ys = Math.Min(ys, alto);
                t = tSiguiente; x = xs; y = ys;
                if (fin || t >= proximaMuestra)
                {
                    resultado.Muestras.Add((t, x, y));
                    proximaMuestra += IntervaloMuestras;
                }
                if (fin) break;
            }
            resultado.Duracion = t;
            return resultado;
        }

        /// <summary>A flight lands once the match clock passes its end: score, then the next turn.</summary>
        protected override void Simular()
        {
            if (fase != "vuelo" || Reloj < vuelo.Inicio + vuelo.Duracion) return;
            if (vuelo.Enceste) puntuaciones[vuelo.Jugador] += PuntosCanasta;
            ultimo = vuelo;
            vuelo = null;
            tiros++;
            turnoId = Guid.NewGuid().ToString("N");
            if (tiros >= MotorBasquetMovil.MaxTiros)
            {
                fase = "terminado";
                Terminar();
                return;
            }
            turno = 1 - turno;
            fase = "apuntando";
        }

        protected override JObject Juego(int lado)
        {
            if (fase == null) return null;
            var json = new JObject
            {
                ["geometria"] = Geometria(),
                ["turno_id"] = turnoId,
                ["fase"] = fase,
                ["turno"] = turno,
                ["puntuaciones"] = new JArray(puntuaciones),
                ["pausada"] = Pausada,
                ["jugadores"] = new JArray(Jugadores.Select(Jugador))
            };
            if (vuelo != null)
            {
                json["vuelo"] = new JObject
                {
                    ["muestras"] = new JArray(vuelo.Muestras.Select(m => new JObject
                        { ["t"] = Redondear(m.t, 4), ["x"] = Redondear(m.x), ["y"] = Redondear(m.y) })),
                    ["duracion"] = Redondear(vuelo.Duracion, 4),
                    ["transcurrido"] = Redondear(Math.Min(vuelo.Duracion, Reloj - vuelo.Inicio), 4),
                    ["jugador"] = vuelo.Jugador
                };
            }
            if (ultimo != null)
                json["ultimo_tiro"] = new JObject
                    { ["jugador"] = ultimo.Jugador, ["enceste"] = ultimo.Enceste, ["puntos"] = ultimo.Enceste ? PuntosCanasta : 0 };
            return json;
        }

        private JObject Jugador(AlumnoAula alumno)
        {
            var json = new JObject { ["nombre"] = alumno?.Alias ?? "" };
            string hex = alumno != null ? color(alumno) : null;
            if (hex != null) json["apariencia"] = new JObject { ["color_hex"] = hex };
            return json;
        }

        /// <summary>The classic court of MotorBasquetMovil; "gota" makes the app send where it dragged the drop.</summary>
        private static JObject Geometria() => new JObject
        {
            ["ancho"] = MotorBasquetMovil.Ancho,
            ["alto"] = MotorBasquetMovil.Alto,
            ["gravedad"] = Gravedad,
            ["radio"] = Radio,
            ["suelo"] = Suelo,
            ["proyectil"] = "gota",
            ["plataformas"] = new JArray(Plataformas.Select(p => new JObject
                { ["x"] = p.x, ["y"] = p.y, ["ancho"] = p.ancho, ["alto"] = p.alto })),
            ["origenes"] = new JArray(Origenes.Select(o => new JObject { ["x"] = o.X, ["y"] = o.Y })),
            ["aros"] = new JArray(Aros.Select((a, i) => new JObject
                { ["x"] = a.X, ["y"] = a.Y, ["ancho"] = MotorBasquetMovil.AnchoAro, ["lado"] = i }))
        };
    }
}
