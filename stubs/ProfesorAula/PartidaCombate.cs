// Part of the stand-in for the teacher's server "TaldaLia Profesor": the gotita combat duel between two students.
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TaldaLia;

namespace ProfesorAula
{
    /// <summary>
    /// Simultaneous rounds played by the app's own rules: each side sends one move per round
    /// (jugar_duelo with the round's turno_id); once both are in, MotorCombateLocal.ResolverRonda
    /// resolves them exactly as the app shows and plays offline, and the match
    /// ends when a life reaches 0. The creator's body picks the form: no tipo_gota is the classic
    /// duel (three moves, no mana), tipo_gota the mana duel (four moves), and
    /// combate_ampliado:true the expanded duel (six moves and their effects, Brasa allowed).
    /// </summary>
    public sealed class PartidaCombate : Partida
    {
        private static readonly JsonSerializer Escritor = new JsonSerializer { NullValueHandling = NullValueHandling.Ignore };
        /// <summary>Keys of CombateAula that no screen reads in class.</summary>
        private static readonly string[] SinLector = { "tipo", "movimientos", "puntuaciones", "max_rondas" };

        public bool ConMana { get; private set; }
        public bool Ampliado { get; private set; }
        private readonly string[] tipos = { "marea", "marea" };
        private readonly string[] elegidas = new string[2];
        private CombateAula combate;

        public PartidaCombate(string id) : base(id, "combate") { }

        protected override string Clave => "combate";

        public override void Configurar(JObject cuerpo)
        {
            string gota = ClaseAula.Texto(cuerpo, "tipo_gota");
            Ampliado = gota != null && cuerpo["combate_ampliado"]?.Type == JTokenType.Boolean && (bool)cuerpo["combate_ampliado"];
            ConMana = gota != null;
            if (ConMana) tipos[0] = Gotita(gota, false);
        }

        /// <summary>
        /// The joiner's gotita counts only in a mana duel; none means Marea. Brasa in a duel that is
        /// not expanded becomes Marea, the app's own rule for such a server.
        /// </summary>
        protected override void Elegir(JObject cuerpo)
        {
            string gota = ClaseAula.Texto(cuerpo, "tipo_gota");
            if (ConMana && gota != null) tipos[1] = Gotita(gota, true);
        }

        private string Gotita(string id, bool unirse)
        {
            if (id == "brasa" && !Ampliado)
            {
                if (unirse) return "marea";
                throw new ErrorAula(400, "Brasa solo juega en el duelo ampliado.");
            }
            return TipoGotita.Buscar(id)?.Id ?? throw new ErrorAula(400, "Ese tipo de gotita no existe.");
        }

        /// <summary>Checked before Unir seats the joiner, so a bad gotita leaves the match waiting.</summary>
        public void ValidarUnion(JObject cuerpo)
        {
            string gota = ClaseAula.Texto(cuerpo, "tipo_gota");
            if (ConMana && gota != null) Gotita(gota, true);
        }

        /// <summary>The opening state, as MotorCombateLocal.Reiniciar builds it, with both human sides.</summary>
        protected override void Empezar()
        {
            int vida = MotorCombateLocal.VidaInicial;
            combate = new CombateAula
            {
                tipo = "combate",
                fase = "jugando",
                turno_id = Guid.NewGuid().ToString("N"),
                vida = new[] { vida, vida },
                vida_max = vida,
                acciones_disponibles = Ampliado ? MotorCombateLocal.Acciones.Length : ConMana ? 4 : 3,
                mana = ConMana ? new[] { MotorCombateLocal.ManaMaximo, MotorCombateLocal.ManaMaximo } : null,
                mana_max = ConMana ? MotorCombateLocal.ManaMaximo : 0,
                tipos_gota = ConMana ? (string[])tipos.Clone() : null,
                puntuaciones = new int[2],
                listos = new bool[2],
                ronda = 1
            };
        }

        /// <summary>jugar_duelo: records this side's move; the second move resolves the round.</summary>
        public string Jugar(int lado, string turnoId, string movimiento)
        {
            if (combate.fase != "jugando") throw new ErrorAula(409, "El duelo ya terminó.");
            if (turnoId != combate.turno_id) throw new ErrorAula(409, "Esa ronda ya se resolvió. Elige otra vez.");
            if (combate.listos[lado]) throw new ErrorAula(409, "Ya elegiste tu acción en esta ronda.");
            if (Array.IndexOf(MotorCombateLocal.Acciones, movimiento) < 0) throw new ErrorAula(400, "Ese movimiento no existe.");
            if (!MotorCombateLocal.PuedeUsar(combate, lado, movimiento))
                throw new ErrorAula(409, Array.IndexOf(MotorCombateLocal.Acciones, movimiento) >= MotorCombateLocal.CantidadMovimientos(combate)
                    ? "Este duelo no tiene ese movimiento." : "No tienes maná suficiente para ese movimiento.");
            elegidas[lado] = movimiento;
            combate.listos[lado] = true;
            if (!combate.listos[1 - lado]) return "Elegiste tu acción. Espera a la otra gota.";
            int ronda = combate.ronda;
            combate = MotorCombateLocal.ResolverRonda(combate, elegidas[0], elegidas[1]);
            elegidas[0] = elegidas[1] = null;
            if (combate.fase == "terminado") Terminar();
            return combate.fase != "terminado" ? "Ronda " + ronda + " resuelta."
                : combate.ganador == null ? "Empate. Las dos gotitas se quedaron sin vida."
                : combate.ganador == lado ? "¡Ganaste el duelo!" : "Te quedaste sin vida.";
        }

        protected override void Cabecera(JObject json, int lado)
        {
            json["combate_con_mana"] = ConMana;
            json["combate_ampliado"] = Ampliado;
            if (lado >= 0 && ConMana) json["tipo_gota_local"] = tipos[lado];
        }

        protected override JObject Juego(int lado)
        {
            if (combate == null) return null;
            JObject json = JObject.FromObject(combate, Escritor);
            foreach (string clave in SinLector) json.Remove(clave);
            json["jugadores"] = Nombres();
            return json;
        }
    }
}
