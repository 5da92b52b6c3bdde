// Part of the stand-in for the teacher's server "TaldaLia Profesor": the class's matches, their actions and live channels.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json.Linq;
using TaldaLia;

namespace ProfesorAula
{
    /// <summary>
    /// Every match of the class, oldest first. Each student's state lists them all (so a code can
    /// be found from another session) with the game itself only for its players. A student has at
    /// most one unfinished match. Before any request or teacher command is served, Avanzar moves
    /// every match's clock to now, so real-time games advance from the elapsed time alone. The
    /// caller holds the class lock.
    /// </summary>
    public sealed class PartidasAula
    {
        /// <summary>The tipos this server plays (EstadoAula.juegos_red), as the app compares them.</summary>
        public static readonly string[] JuegosRed =
            new[] { "manzanas", "combate", "basquet", "estelas" }.Concat(ModoMesa.Todos.Select(m => m.Tipo)).ToArray();
        /// <summary>Tipos the app announces in X-Gota-Juegos; an app without one cannot join it.</summary>
        private static readonly string[] Anunciados = new[] { "combate", "manzanas" }.Concat(ModoMesa.Todos.Select(m => m.Tipo)).ToArray();
        private const int FinalizadasGuardadas = 40;
        private static readonly Stopwatch Cronometro = Stopwatch.StartNew();

        private readonly ClaseAula clase;
        private readonly List<Partida> partidas = new List<Partida>();
        /// <summary>Each student's latest created or joined match: EstadoAula.partida_id.</summary>
        private readonly Dictionary<AlumnoAula, Partida> actuales = new Dictionary<AlumnoAula, Partida>();

        public PartidasAula(ClaseAula clase)
        {
            this.clase = clase;
        }

        public void Avanzar()
        {
            // Seconds of a monotonic clock.
            double ahora = Cronometro.Elapsed.TotalSeconds;
            bool clasePermite = ClaseDejaJugar();
            foreach (Partida partida in partidas)
                partida.Avanzar(ahora, clasePermite && partida.Jugadores.All(j => j == null || j.Habilitado));
        }

        /// <summary>The class policy lets matches run: class open, games and multiplayer on, games not paused.</summary>
        private bool ClaseDejaJugar() =>
            clase.Politica("aula_activa") && clase.Politica("juegos") && clase.Politica("multijugador") && !clase.Politica("pausa_juegos");

        // ---------------------------------------------------------------- state

        public JArray Lista(AlumnoAula alumno) => new JArray(partidas.Select(p => p.Json(alumno)));

        public string Actual(AlumnoAula alumno) => actuales.TryGetValue(alumno, out Partida partida) ? partida.Id : null;

        // ---------------------------------------------------------------- actions

        private void ExigirJuegos(AlumnoAula alumno)
        {
            clase.ExigirAcceso(alumno);
            if (!clase.Politica("juegos")) throw new ErrorAula(409, "El profesor desactivó los juegos.");
            if (clase.Politica("pausa_juegos")) throw new ErrorAula(409, "El profesor pausó los juegos.");
            if (!clase.Politica("multijugador")) throw new ErrorAula(409, "El profesor desactivó el multijugador.");
        }

        private void ExigirLibre(AlumnoAula alumno)
        {
            if (partidas.Any(p => p.Estado != Partida.Terminada && p.Lado(alumno) >= 0))
                throw new ErrorAula(409, "Ya tienes otra partida abierta en esta clase.");
        }

        private void ExigirAnunciado(AlumnoAula alumno, string tipo)
        {
            if (!string.IsNullOrEmpty(alumno.Juegos) && Anunciados.Contains(tipo) &&
                !alumno.Juegos.Split(',').Select(j => j.Trim()).Contains(tipo))
                throw new ErrorAula(409, "Tu versión de TaldaLia no tiene " + Nombre(tipo) + ". Actualízala para jugar.");
        }

        /// <summary>crear_partida: a new match waiting for a partner, with the creator as side 0.</summary>
        public string Crear(AlumnoAula alumno, JObject cuerpo)
        {
            ExigirJuegos(alumno);
            string tipo = ClaseAula.Texto(cuerpo, "tipo");
            if (!JuegosRed.Contains(tipo)) throw new ErrorAula(400, "Este servidor no tiene ese juego.");
            ExigirAnunciado(alumno, tipo);
            ExigirLibre(alumno);
            string id = NuevoId();
            Partida partida = tipo switch
            {
                "combate" => new PartidaCombate(id),
                "basquet" => new PartidaBasquet(id, a => clase.ColorDeGota(a)),
                "manzanas" => new PartidaCarrera(id),
                "estelas" => new PartidaEstelas(id),
                _ => new PartidaMesa(id, ModoMesa.Buscar(tipo))
            };
            partida.Jugadores[0] = alumno;
            partida.Configurar(cuerpo);
            partidas.Add(partida);
            actuales[alumno] = partida;
            Olvidar();
            clase.Avisar(alumno.Rotulo + " creó " + partida + ".");
            return "Creaste una partida de " + Nombre(tipo) + ". Comparte el código " + Codigo(partida) + ".";
        }

        /// <summary>unirse_partida: a second session takes side 1 and the match becomes activa.</summary>
        public string Unirse(AlumnoAula alumno, JObject cuerpo)
        {
            ExigirJuegos(alumno);
            Partida partida = Buscar(cuerpo);
            if (partida.Lado(alumno) >= 0)
                throw new ErrorAula(409, partida.Estado == Partida.Terminada ? "Esa partida ya terminó." : "Ya estás en esa partida.");
            if (partida.Estado == Partida.Terminada) throw new ErrorAula(409, "Esa partida ya terminó.");
            if (partida.Estado != Partida.Esperando || partida.Participantes != 1) throw new ErrorAula(409, "Esa partida ya tiene dos jugadores.");
            if (partida.Pausada) throw new ErrorAula(409, "El profesor pausó esa partida.");
            ExigirAnunciado(alumno, partida.Tipo);
            ExigirLibre(alumno);
            (partida as PartidaCombate)?.ValidarUnion(cuerpo);
            partida.Unir(alumno, cuerpo);
            actuales[alumno] = partida;
            clase.Avisar(alumno.Rotulo + " se unió: " + partida + ".");
            return "Te uniste a la partida de " + Nombre(partida.Tipo) + " de " + partida.Jugadores[0].Alias + ".";
        }

        /// <summary>salir_partida: an unfinished match ends for both players.</summary>
        public string Salir(AlumnoAula alumno, JObject cuerpo)
        {
            clase.ExigirAcceso(alumno);
            Partida partida = Buscar(cuerpo);
            if (partida.Lado(alumno) < 0) throw new ErrorAula(409, "No juegas en esa partida.");
            if (partida.Estado == Partida.Terminada) return "Esa partida ya había terminado.";
            partida.Terminar();
            Olvidar();
            clase.Avisar(alumno.Rotulo + " salió de " + partida + ".");
            return "Saliste de la partida de " + Nombre(partida.Tipo) + ".";
        }

        /// <summary>jugar_duelo: a combat move or an estelas direction for the current round.</summary>
        public string Jugar(AlumnoAula alumno, JObject cuerpo)
        {
            ExigirJuegos(alumno);
            Partida partida = Jugable(alumno, cuerpo, out int lado);
            string turno = ClaseAula.Texto(cuerpo, "turno_id");
            string movimiento = ClaseAula.Texto(cuerpo, "movimiento");
            if (string.IsNullOrEmpty(turno) || string.IsNullOrEmpty(movimiento)) throw new ErrorAula(400, "Falta el turno o el movimiento.");
            return partida switch
            {
                PartidaCombate combate => combate.Jugar(lado, turno, movimiento),
                PartidaEstelas estelas => estelas.Jugar(lado, turno, movimiento),
                _ => throw new ErrorAula(409, "Esa partida no se juega por rondas.")
            };
        }

        /// <summary>lanzar_basquet: a throw on this side's turn.</summary>
        public string Lanzar(AlumnoAula alumno, JObject cuerpo)
        {
            ExigirJuegos(alumno);
            if (!(Jugable(alumno, cuerpo, out int lado) is PartidaBasquet basquet)) throw new ErrorAula(409, "Esa partida no es de básquet.");
            double angulo = Numero(cuerpo, "angulo") ?? double.NaN, potencia = Numero(cuerpo, "potencia") ?? double.NaN;
            return basquet.Lanzar(lado, ClaseAula.Texto(cuerpo, "turno_id"), angulo, potencia,
                Numero(cuerpo, "origen_x"), Numero(cuerpo, "origen_y"));
        }

        /// <summary>A JSON number field as a double; null when it is missing or not a number.</summary>
        private static double? Numero(JObject cuerpo, string campo) =>
            cuerpo[campo]?.Type == JTokenType.Integer || cuerpo[campo]?.Type == JTokenType.Float ? (double)cuerpo[campo] : (double?)null;

        private Partida Jugable(AlumnoAula alumno, JObject cuerpo, out int lado)
        {
            Partida partida = Buscar(cuerpo);
            lado = partida.Lado(alumno);
            if (lado < 0) throw new ErrorAula(409, "No juegas en esa partida.");
            if (partida.Estado == Partida.Esperando) throw new ErrorAula(409, "Todavía falta tu compañero.");
            if (partida.Estado == Partida.Terminada) throw new ErrorAula(409, "Esa partida ya terminó.");
            if (partida.Pausada) throw new ErrorAula(409, "El profesor pausó esta partida.");
            return partida;
        }

        private Partida Buscar(JObject cuerpo) => Buscar(ClaseAula.Texto(cuerpo, "partida_id"));

        private Partida Buscar(string id)
        {
            if (string.IsNullOrEmpty(id)) throw new ErrorAula(400, "Falta la partida.");
            return partidas.FirstOrDefault(p => p.Id == id) ?? throw new ErrorAula(404, "No encontramos esa partida en tu clase.");
        }

        // ---------------------------------------------------------------- live channels

        /// <summary>
        /// GET (objetivo null) or POST /aula/mesa: the table as this student sees it, with the
        /// class policy and the student's access, after a player's target is taken. Any student
        /// may watch; a target counts only from a player while the class lets games run.
        /// </summary>
        public JObject Mesa(AlumnoAula alumno, string partidaId, JObject objetivo)
        {
            if (!(Buscar(partidaId) is PartidaMesa mesa)) throw new ErrorAula(404, "Esa partida no es de mesa.");
            if (objetivo != null)
            {
                int lado = mesa.Lado(alumno);
                if (lado < 0) throw new ErrorAula(409, "No juegas en esa partida.");
                if (PuedeMover(alumno, mesa)) mesa.Mover(lado, Numero(objetivo, "x") ?? double.NaN, Numero(objetivo, "y") ?? double.NaN);
            }
            return Vista(alumno, mesa);
        }

        /// <summary>GET or POST /aula/carrera, as Mesa, with a turn instead of a target.</summary>
        public JObject Carrera(AlumnoAula alumno, string partidaId, string direccion)
        {
            if (!(Buscar(partidaId) is PartidaCarrera carrera)) throw new ErrorAula(404, "Esa partida no es una carrera de Estelas.");
            if (direccion != null)
            {
                int lado = carrera.Lado(alumno);
                if (lado < 0) throw new ErrorAula(409, "No juegas en esa partida.");
                if (PuedeMover(alumno, carrera)) carrera.Girar(lado, direccion);
            }
            return Vista(alumno, carrera);
        }

        private bool PuedeMover(AlumnoAula alumno, Partida partida) =>
            partida.Estado == Partida.Activa && !partida.Pausada && alumno.Habilitado && ClaseDejaJugar();

        /// <summary>VistaMesaAula / VistaCarreraAula: {partida, politica, perfil}; the app reads perfil.habilitado.</summary>
        private JObject Vista(AlumnoAula alumno, Partida partida) => new JObject
        {
            ["partida"] = partida.Json(alumno),
            ["politica"] = clase.PoliticaJson(),
            ["perfil"] = new JObject { ["habilitado"] = alumno.Habilitado }
        };

        // ---------------------------------------------------------------- teacher

        public string Listar()
        {
            if (partidas.Count == 0) return "Todavía no hay partidas.";
            return "Partidas:\n" + string.Join("\n", partidas.Select(p => "  " + p));
        }

        /// <summary>
        /// Pauses or resumes the one match whose id starts with codigo: any non-empty prefix, dashes
        /// and surrounding spaces ignored, case-insensitive. No match or several is reported instead.
        /// </summary>
        public string Pausar(string codigo, bool pausar)
        {
            string limpio = (codigo ?? "").Replace("-", "").Trim().ToLowerInvariant();
            Partida[] halladas = limpio.Length == 0 ? Array.Empty<Partida>() : partidas.Where(p => p.Id.StartsWith(limpio, StringComparison.Ordinal)).ToArray();
            if (halladas.Length != 1)
                return halladas.Length == 0 ? "No hay ninguna partida «" + codigo + "». Usa «partidas» para verlas." : "Hay varias partidas con ese código; escribe el id completo.";
            halladas[0].Pausada = pausar;
            return halladas[0].ToString();
        }

        // ---------------------------------------------------------------- ids

        /// <summary>16 lowercase hex digits whose first 8 (the code the app shows) no other kept match shares.</summary>
        private string NuevoId()
        {
            string id;
            do id = ClaseAula.Hex(8);
            while (partidas.Any(p => p.Id.StartsWith(id.Substring(0, 8), StringComparison.Ordinal)));
            return id;
        }

        /// <summary>Keeps the latest finished matches only, so the state stays small.</summary>
        private void Olvidar()
        {
            while (partidas.Count(p => p.Estado == Partida.Terminada) > FinalizadasGuardadas)
            {
                Partida vieja = partidas.First(p => p.Estado == Partida.Terminada);
                partidas.Remove(vieja);
                foreach (AlumnoAula alumno in actuales.Where(a => a.Value == vieja).Select(a => a.Key).ToList()) actuales.Remove(alumno);
            }
        }

        private static string Codigo(Partida partida) => partida.Id.Substring(0, 4).ToUpperInvariant() + "-" + partida.Id.Substring(4, 4).ToUpperInvariant();

        private static string Nombre(string tipo) => tipo switch
        {
            "manzanas" => "Estelas",
            "estelas" => "Estelas por turnos",
            "combate" => "Duelo",
            "basquet" => "Básquet",
            _ => ModoMesa.Buscar(tipo)?.Titulo ?? tipo
        };
    }
}
