// Part of the stand-in for the teacher's server "TaldaLia Profesor": the table games (hockey and futbolito) between two students.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using TaldaLia;

namespace ProfesorAula
{
    /// <summary>
    /// The real-time table of /aula/mesa for the six ModoMesa tipos, on a 1000×600 table (x
    /// right, y down), side 0 defending the left goal. In fixed steps of 1/120 s of the match
    /// clock, each mallet moves toward the target its player last sent, at the app's own mallet
    /// speed and within its half; the puck moves, slows by the mode's friction, and bounces off
    /// the bands (except across a goal mouth), the obstacles and the mallets (a mallet's own
    /// speed carries over). A puck whose centre crosses a goal line inside the mouth is a goal:
    /// it returns to the centre at rest for a 1 s serve wait. The first to the mode's goal count
    /// (ModoMesa.Meta) wins. The match starts with a 3 s wait.
    /// </summary>
    public sealed class PartidaMesa : Partida
    {
        private const float Ancho = 1000, Alto = 600, RadioMazo = 40, RadioDisco = 21;
        private const double Paso = 1 / 120d;
        /// <summary>Mesa.VelocidadPala: the speed at which the app moves its own mallet.</summary>
        private const double VelocidadMazo = 1050;
        private const double EsperaInicio = 3, EsperaGol = 1;

        /// <summary>One table per tipo: goal half-opening, band and mallet restitution, friction per second, speed cap, obstacles.</summary>
        private sealed class Reglas
        {
            public double Porteria, Banda, Golpe, Rozamiento, Maxima;
            public (float x, float y, float radio)[] Obstaculos = Array.Empty<(float, float, float)>();
        }

        private static Reglas ReglasDe(string tipo)
        {
            double porteria = Alto * 0.18;
            switch (tipo)
            {
                case "hockey_turbo":
                    return new Reglas { Porteria = porteria, Banda = 0.95, Golpe = 1.25, Rozamiento = 0.1, Maxima = 2000 };
                case "hockey_rebotes":
                    return new Reglas { Porteria = porteria, Banda = 1, Golpe = 0.9, Rozamiento = 0.2, Maxima = 1500,
                        Obstaculos = new (float, float, float)[] { (330, 170, 34), (330, 430, 34), (670, 170, 34), (670, 430, 34) } };
                case "futbolito":
                    return new Reglas { Porteria = porteria, Banda = 0.8, Golpe = 0.85, Rozamiento = 0.6, Maxima = 1400,
                        Obstaculos = new (float, float, float)[] { (260, 200, 22), (260, 400, 22), (740, 200, 22), (740, 400, 22) } };
                case "futbolito_libre":
                    return new Reglas { Porteria = Alto * 0.25, Banda = 0.8, Golpe = 0.85, Rozamiento = 0.6, Maxima = 1400 };
                case "futbolito_arcos":
                    return new Reglas { Porteria = Alto * 0.12, Banda = 0.8, Golpe = 0.85, Rozamiento = 0.6, Maxima = 1400,
                        Obstaculos = new (float, float, float)[] { (150, 215, 22), (150, 385, 22), (850, 215, 22), (850, 385, 22) } };
                default:
                    return new Reglas { Porteria = porteria, Banda = 0.9, Golpe = 0.9, Rozamiento = 0.3, Maxima = 1500 };
            }
        }

        private readonly Reglas reglas;
        private readonly int meta;
        private readonly double[] mazosX = new double[2], mazosY = new double[2];
        private readonly double[] objetivosX = new double[2], objetivosY = new double[2];
        private readonly int[] puntuaciones = new int[2];
        private double discoX, discoY, discoVx, discoVy;
        private double tiempoSimulado;
        private double esperaHasta;
        private string fase;
        private int? ganador;

        internal PartidaMesa(string id, ModoMesa modo) : base(id, modo.Tipo)
        {
            reglas = ReglasDe(modo.Tipo);
            meta = modo.Meta;
        }

        protected override string Clave => "mesa";

        protected override void Empezar()
        {
            for (int lado = 0; lado < 2; lado++)
            {
                mazosX[lado] = objetivosX[lado] = lado == 0 ? Ancho * 0.2 : Ancho * 0.8;
                mazosY[lado] = objetivosY[lado] = Alto / 2;
            }
            Sacar(EsperaInicio);
            fase = "jugando";
        }

        private void Sacar(double espera)
        {
            discoX = Ancho / 2;
            discoY = Alto / 2;
            discoVx = discoVy = 0;
            esperaHasta = tiempoSimulado + espera;
        }

        /// <summary>A POSTed target, clamped to this side's half as the app clamps it.</summary>
        public void Mover(int lado, double x, double y)
        {
            if (!double.IsFinite(x) || !double.IsFinite(y))
                throw new ErrorAula(400, "El destino de la pala debe tener x e y.");
            double minimo = lado == 0 ? RadioMazo : Ancho / 2 + RadioMazo;
            double maximo = lado == 0 ? Ancho / 2 - RadioMazo : Ancho - RadioMazo;
            objetivosX[lado] = Math.Clamp(x, minimo, maximo);
            objetivosY[lado] = Math.Clamp(y, RadioMazo, Alto - RadioMazo);
        }

        protected override void Simular()
        {
            while (fase == "jugando" && tiempoSimulado + Paso <= Reloj) PasoFijo();
        }

        private void PasoFijo()
        {
            tiempoSimulado += Paso;
            var velocidadMazo = new (double x, double y)[2];
            for (int lado = 0; lado < 2; lado++)
            {
                double dx = objetivosX[lado] - mazosX[lado], dy = objetivosY[lado] - mazosY[lado];
                double distancia = Math.Sqrt(dx * dx + dy * dy), avance = Math.Min(distancia, VelocidadMazo * Paso);
                if (distancia > 0)
                {
                    mazosX[lado] += dx / distancia * avance;
                    mazosY[lado] += dy / distancia * avance;
                    velocidadMazo[lado] = (dx / distancia * avance / Paso, dy / distancia * avance / Paso);
                }
                // A mallet slides around an obstacle rather than through it.
                foreach (var o in reglas.Obstaculos) Separar(ref mazosX[lado], ref mazosY[lado], o.x, o.y, RadioMazo + o.radio);
            }
            if (tiempoSimulado < esperaHasta) return;

            discoX += discoVx * Paso;
            discoY += discoVy * Paso;
            double frenado = Math.Max(0, 1 - reglas.Rozamiento * Paso);
            discoVx *= frenado;
            discoVy *= frenado;
            if (discoY < RadioDisco) { discoY = RadioDisco; discoVy = Math.Abs(discoVy) * reglas.Banda; }
            if (discoY > Alto - RadioDisco) { discoY = Alto - RadioDisco; discoVy = -Math.Abs(discoVy) * reglas.Banda; }
            bool enBoca = Math.Abs(discoY - Alto / 2) < reglas.Porteria;
            if (enBoca && (discoX < 0 || discoX > Ancho))
            {
                Gol(discoX < 0 ? 1 : 0);
                return;
            }
            if (!enBoca && discoX < RadioDisco) { discoX = RadioDisco; discoVx = Math.Abs(discoVx) * reglas.Banda; }
            if (!enBoca && discoX > Ancho - RadioDisco) { discoX = Ancho - RadioDisco; discoVx = -Math.Abs(discoVx) * reglas.Banda; }
            foreach (var o in reglas.Obstaculos) Rebotar(o.x, o.y, o.radio, 0, 0, reglas.Banda);
            for (int lado = 0; lado < 2; lado++)
                Rebotar(mazosX[lado], mazosY[lado], RadioMazo, velocidadMazo[lado].x, velocidadMazo[lado].y, reglas.Golpe);
            double rapidez = Math.Sqrt(discoVx * discoVx + discoVy * discoVy);
            if (rapidez > reglas.Maxima)
            {
                discoVx *= reglas.Maxima / rapidez;
                discoVy *= reglas.Maxima / rapidez;
            }
        }

        /// <summary>Pushes a circle at (x, y) out to distancia from (cx, cy); false if they did not overlap.</summary>
        private static bool Separar(ref double x, ref double y, double cx, double cy, double distancia)
        {
            double dx = x - cx, dy = y - cy, actual = Math.Sqrt(dx * dx + dy * dy);
            if (actual >= distancia) return false;
            if (actual < 1e-9) { dx = 0; dy = -1; actual = 1; }
            x = cx + dx / actual * distancia;
            y = cy + dy / actual * distancia;
            return true;
        }

        /// <summary>
        /// The puck against a round body moving at (vx, vy): out of it, and the approaching part
        /// of their relative speed reflected with restitution e.
        /// </summary>
        private void Rebotar(double cx, double cy, double radio, double vx, double vy, double e)
        {
            if (!Separar(ref discoX, ref discoY, cx, cy, radio + RadioDisco)) return;
            double nx = discoX - cx, ny = discoY - cy, largo = Math.Sqrt(nx * nx + ny * ny);
            nx /= largo;
            ny /= largo;
            double rx = discoVx - vx, ry = discoVy - vy, normal = rx * nx + ry * ny;
            if (normal >= 0) return;
            discoVx = vx + rx - (1 + e) * normal * nx;
            discoVy = vy + ry - (1 + e) * normal * ny;
        }

        private void Gol(int autor)
        {
            puntuaciones[autor]++;
            if (puntuaciones[autor] < meta)
            {
                Sacar(EsperaGol);
                return;
            }
            fase = "terminado";
            ganador = autor;
            discoVx = discoVy = 0;
            Terminar();
        }

        protected override JObject Juego(int lado)
        {
            if (fase == null) return null;
            var json = new JObject
            {
                ["fase"] = fase,
                ["ancho"] = Ancho,
                ["alto"] = Alto,
                ["espera_ms"] = (int)Math.Max(0, Math.Ceiling((esperaHasta - tiempoSimulado) * 1000)),
                ["disco"] = new JObject
                {
                    ["x"] = Redondear(discoX), ["y"] = Redondear(discoY), ["vx"] = Redondear(discoVx), ["vy"] = Redondear(discoVy)
                },
                ["mazos"] = new JArray(Enumerable.Range(0, 2).Select(i => new JObject
                    { ["x"] = Redondear(mazosX[i]), ["y"] = Redondear(mazosY[i]) })),
                ["puntuaciones"] = new JArray(puntuaciones),
                ["radio_disco"] = RadioDisco,
                ["radio_mazo"] = RadioMazo,
                ["porteria"] = Redondear(reglas.Porteria),
                ["meta"] = meta,
                ["obstaculos"] = new JArray(reglas.Obstaculos.Select(o => new JObject { ["x"] = o.x, ["y"] = o.y, ["radio"] = o.radio }))
            };
            if (ganador.HasValue) json["ganador"] = ganador.Value;
            return json;
        }
    }
}
