/*
 * Runs a local turn-based duel between the player (side 0) and the CPU (side 1). TipoGotita
 * defines four fixed droplet types, and each one carries three special moves. MotorCombateLocal
 * holds the chosen type and variant and builds a fresh CombateAula in Reiniciar. On each Jugar it
 * picks a CPU action and replaces its state with the one returned by the static ResolverRonda. The
 * static helpers read only the CombateAula passed to them, so one set of rules covers states with
 * or without mana and with three, four or six moves.
 */
using System;
using Newtonsoft.Json;

namespace TaldaLia
{
    // Capa visual del duelo: solo dibuja los golpes que le pasa la arena.
    [UnityEngine.RequireComponent(typeof(UnityEngine.CanvasRenderer))]
    sealed class CapaEfectosCombate : UnityEngine.UI.MaskableGraphic
    {
        /// <summary>
        /// Source of the hits to draw; while it is null the graphic shows nothing.
        /// </summary>
        internal ArenaCombateMovil Arena { get; set; }

        /// <summary>
        /// Unity calls this whenever the graphic's mesh is rebuilt, so drawing always reflects
        /// whatever Arena holds at that moment.
        /// </summary>
        protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper malla)
        {
            // Clearing replaces the base Graphic's default rectangle, so an unassigned layer stays
            // invisible instead of painting a solid quad.
            if (Arena == null) malla.Clear(); else Arena.DibujarGolpes(malla);
        }
    }

    // Ficha de un movimiento: coste, daño y efectos.
    sealed class MovimientoCombate
    {
        /// <summary>
        /// Id doubles as the action key that Dano compares against Fuerte and Bloqueo.
        /// </summary>
        internal readonly string Id; internal readonly string Nombre;
        internal readonly string Efecto; internal readonly int Costo; internal readonly int Dano;
        /// <summary>
        /// Perfora is the percentage of Dano that still lands on a blocking rival; Mitigacion is
        /// the percentage cut from damage this side receives while using the move.
        /// </summary>
        internal readonly int Perfora; internal readonly int Mitigacion;
        /// <summary>
        /// Cura is healing gained only when this move hits; Drena is mana taken from the rival only
        /// when this move hits them.
        /// </summary>
        internal readonly int Cura; internal readonly int Drena;
        /// <summary>
        /// Retroceso is life this side loses every round it uses the move, hit or not.
        /// </summary>
        internal readonly int Retroceso;
        /// <summary>
        /// CortaFuerte makes an incoming Fuerte deal zero damage.
        /// </summary>
        internal readonly bool CortaFuerte; internal readonly UnityEngine.Color32 Color;
        /// <summary>
        /// The optional parameters default to zero or false, so a plain attack needs only the first
        /// six arguments.
        /// </summary>
        internal MovimientoCombate(string id, string nombre, int costo, int dano, string efecto,
            UnityEngine.Color32 color, int perfora = 0, int mitigacion = 0, bool cortaFuerte = false,
            int cura = 0, int drena = 0, int retroceso = 0)
        { Id = id; Nombre = nombre; Costo = costo; Dano = dano; Efecto = efecto; Color = color;
          Perfora = perfora; Mitigacion = mitigacion; CortaFuerte = cortaFuerte;
          Cura = cura; Drena = drena; Retroceso = retroceso; }
    }

    /// <summary>
    /// One of four fixed droplet types; the constructor is private, so the static instances below
    /// are the only ones that exist.
    /// </summary>
    sealed class TipoGotita
    {
        internal readonly string Id; internal readonly string Nombre;
        internal readonly string Elemento; internal readonly string Resumen;
        internal readonly UnityEngine.Color32 Color;
        internal readonly MovimientoCombate Especial;
        internal readonly MovimientoCombate Tecnica;
        internal readonly MovimientoCombate Remate;

        /// <summary>
        /// These shortcuts all read from Especial, the move bound to the Habilidad action.
        /// </summary>
        internal string Habilidad => Especial.Nombre;
        internal string Efecto => Especial.Efecto;
        internal int Costo => Especial.Costo;
        internal int Dano => Especial.Dano;

        private TipoGotita(string id, string nombre, string elemento, string resumen,
            UnityEngine.Color32 color, MovimientoCombate especial,
            MovimientoCombate tecnica, MovimientoCombate remate)
        {
            Id = id; Nombre = nombre; Elemento = elemento; Resumen = resumen; Color = color;
            Especial = especial; Tecnica = tecnica; Remate = remate;
        }

        /// <summary>
        /// In these tables a bare number after the colour is perfora, and a second bare number is
        /// mitigacion. For example, Oleada against a block deals 34 * 50 / 100 = 17.
        /// </summary>
        internal static readonly TipoGotita Marea = new TipoGotita("marea", "Marea", "Agua",
            "Atraviesa guardias y recupera vida.", new UnityEngine.Color32(112, 238, 223, 255),
            new MovimientoCombate("habilidad", "Oleada", 28, 34, "Hace 17 de daño contra el bloqueo.",
                new UnityEngine.Color32(112, 238, 223, 255), 50),
            new MovimientoCombate("elemental", "Corriente", 18, 22, "Al acertar, recupera hasta 8 de vida.",
                new UnityEngine.Color32(133, 225, 255, 255), cura: 8),
            new MovimientoCombate("definitiva", "Maremoto", 55, 50, "Hace 30 de daño contra el bloqueo y reduce el daño recibido un 25 %.",
                new UnityEngine.Color32(151, 205, 255, 255), 60, 25));
        /// <summary>
        /// Relámpago's drain is capped by the rival's remaining mana in AplicarEfectos.
        /// </summary>
        internal static readonly TipoGotita Chispa = new TipoGotita("chispa", "Chispa", "Rayo",
            "Interrumpe golpes fuertes y drena maná.", new UnityEngine.Color32(255, 223, 115, 255),
            new MovimientoCombate("habilidad", "Destello", 16, 20, "Interrumpe el golpe fuerte.",
                new UnityEngine.Color32(255, 223, 115, 255), cortaFuerte: true),
            new MovimientoCombate("elemental", "Relámpago", 28, 32, "Al acertar, quita hasta 12 de maná al rival.",
                new UnityEngine.Color32(246, 246, 166, 255), drena: 12),
            new MovimientoCombate("definitiva", "Tormenta", 52, 46, "Interrumpe el golpe fuerte y hace 18 de daño contra el bloqueo.",
                new UnityEngine.Color32(241, 208, 129, 255), 40, cortaFuerte: true));
        /// <summary>
        /// Coraza halves incoming damage: a Rápido (15) becomes 15 - 15 * 50 / 100 = 8 under
        /// integer division.
        /// </summary>
        internal static readonly TipoGotita Roca = new TipoGotita("roca", "Roca", "Tierra",
            "Absorbe impactos y responde con golpes pesados.", new UnityEngine.Color32(203, 179, 136, 255),
            new MovimientoCombate("habilidad", "Coraza", 24, 16, "Reduce a la mitad el daño recibido.",
                new UnityEngine.Color32(203, 179, 136, 255), mitigacion: 50),
            new MovimientoCombate("elemental", "Terremoto", 32, 38, "Hace 17 de daño contra el bloqueo.",
                new UnityEngine.Color32(229, 186, 123, 255), 45),
            new MovimientoCombate("definitiva", "Muralla", 56, 42, "Reduce el daño recibido un 75 % y hace 10 de daño contra el bloqueo.",
                new UnityEngine.Color32(224, 200, 163, 255), perfora: 25, mitigacion: 75));
        /// <summary>
        /// Erupción's 10 recoil applies even when the rival blocks, which can end the match for the
        /// user.
        /// </summary>
        internal static readonly TipoGotita Brasa = new TipoGotita("brasa", "Brasa", "Fuego",
            "Cambia parte de su vida por ataques muy fuertes.", new UnityEngine.Color32(255, 138, 103, 255),
            new MovimientoCombate("habilidad", "Ascua", 20, 26, "Hace 6 de daño contra el bloqueo.",
                new UnityEngine.Color32(255, 152, 114, 255), perfora: 25),
            new MovimientoCombate("elemental", "Llamarada", 34, 42, "Pierdes 6 de vida aunque el rival bloquee.",
                new UnityEngine.Color32(255, 129, 101, 255), retroceso: 6),
            new MovimientoCombate("definitiva", "Erupción", 58, 60, "Hace 42 de daño contra el bloqueo y te cuesta 10 de vida.",
                new UnityEngine.Color32(255, 169, 96, 255), 70, retroceso: 10));
        /// <summary>
        /// Reiniciar depends on this order to skip the player's own type when drawing the rival.
        /// </summary>
        internal static readonly TipoGotita[] Todas = new[]{ Marea, Chispa, Roca, Brasa };
        /// <summary>
        /// Unknown or null ids give null, which GotaEn passes on and Movimiento turns into null
        /// special moves.
        /// </summary>
        internal static TipoGotita Buscar(string id)
        {
            switch (id)
            {
                case "marea": return Marea;
                case "chispa": return Chispa;
                case "roca": return Roca;
                case "brasa": return Brasa;
                default: return null;
            }
        }
    }

    // Motor local del combate contra la CPU. Guarda variante y gota
    // elegidas y resuelve cada ronda.
    sealed class MotorCombateLocal
    {
        readonly System.Random azar = new System.Random();
        /// <summary>
        /// Starting life in the tactical variant; Rafaga uses 80 instead.
        /// </summary>
        internal const int VidaInicial = 120;
        /// <summary>
        /// Fallback maximum life for states without vida_max. It is also the divisor that turns
        /// Perfora and Mitigacion into percentages.
        /// </summary>
        const int VidaLegada = 100;
        internal const int ManaMaximo = 60;
        /// <summary>
        /// Mana gained by blocking, capped at mana_max.
        /// </summary>
        internal const int ManaBloqueo = 24;
        internal const int CostoRapido = 8;
        internal const int CostoFuerte = 20;
        internal TipoGotita Gota { get; private set; } = TipoGotita.Marea;
        const string Jugando = "jugando";
        internal const string Rapido = "rapido", Fuerte = "fuerte", Bloqueo = "bloqueo",
            Habilidad = "habilidad", Elemental = "elemental", Definitiva = "definitiva";
        /// <summary>
        /// Order matters: PuedeUsar allows only the first CantidadMovimientos entries, so three
        /// moves mean Rápido, Fuerte and Bloqueo.
        /// </summary>
        internal static readonly string[] Acciones = new[]
        { Rapido, Fuerte, Bloqueo, Habilidad, Elemental, Definitiva };
        /// <summary>
        /// Weights aligned with Acciones for the Rafaga CPU; Rápido is six times as likely as
        /// Definitiva when both are usable.
        /// </summary>
        static readonly int[] PesosRafaga = { 6, 3, 3, 3, 2, 1 };
        /// <summary>
        /// Last player action and how many consecutive rounds it has been used; the tactical CPU
        /// reads these.
        /// </summary>
        string movimientoAnterior;
        int repeticiones;
        internal CombateAula Estado { get; private set; }
        internal VarianteCombate Variante { get; private set; }

        /// <summary>
        /// Rápido costs 8 mana, deals 15 and cancels an opposing Fuerte.
        /// </summary>
        static readonly MovimientoCombate AtaqueRapido = new MovimientoCombate(Rapido,
            "Rápido", CostoRapido, 15, "Interrumpe el golpe fuerte.",
            new UnityEngine.Color32(122, 238, 209, 255), cortaFuerte: true);
        static readonly MovimientoCombate AtaqueFuerte = new MovimientoCombate(Fuerte,
            "Fuerte", CostoFuerte, 30, "Hace 10 de daño contra el bloqueo.",
            new UnityEngine.Color32(255, 175, 144, 255), 35);
        static readonly MovimientoCombate Defensa = new MovimientoCombate(Bloqueo,
            "Defender", 0, 0, "Bloquea ataques y recupera hasta 24 de maná.",
            new UnityEngine.Color32(151, 190, 247, 255));

        /// <summary>
        /// Rafaga starts at 80 life, and every other variant starts at 120.
        /// </summary>
        internal static int VidaPorVariante(VarianteCombate variante) =>
            variante == VarianteCombate.Rafaga ? 80 : VidaInicial;
        /// <summary>
        /// A missing or non-positive vida_max falls back to 100, which caps healing.
        /// </summary>
        internal static int VidaMaxima(CombateAula estado) =>
            estado != null && estado.vida_max > 0 ? estado.vida_max : VidaLegada;
        /// <summary>
        /// Mana rules apply only when both the mana and the type arrays hold exactly two entries;
        /// otherwise costs, mana changes and special moves are ignored.
        /// </summary>
        internal static bool ConMana(CombateAula estado) =>
            estado != null && estado.mana_max > 0 && estado.mana?.Length == 2 &&
            estado.tipos_gota?.Length == 2;

        // Cantidad de botones disponibles según el estado: tres sin maná,
        // cuatro o los seis cuando el estado los anuncia todos.
        internal static int CantidadMovimientos(CombateAula estado)
        {
            // No state means no buttons, so PuedeUsar rejects every action.
            if (estado == null) return 0;
            if (!ConMana(estado)) return 3;
            // Any count other than six, including zero, gives four buttons when mana is on.
            return estado.acciones_disponibles == Acciones.Length ? Acciones.Length : 4;
        }
        /// <summary>
        /// With the default of six, this is true only for states that announce every action.
        /// </summary>
        internal static bool ConMovimientos(CombateAula estado, int cantidad = 6) =>
            CantidadMovimientos(estado) >= cantidad;
        /// <summary>
        /// Gives null without mana or for a side other than 0 or 1, which leaves only the three
        /// basic moves resolvable.
        /// </summary>
        internal static TipoGotita GotaEn(CombateAula estado, int lado) =>
            ConMana(estado) && (lado == 0 || lado == 1) ? TipoGotita.Buscar(estado.tipos_gota[lado]) : null;

        /// <summary>
        /// The three basic moves are shared by every type; the other three come from the given type
        /// and are null when it is.
        /// </summary>
        internal static MovimientoCombate Movimiento(TipoGotita gota, string accion)
        {
            switch (accion)
            {
                case Rapido: return AtaqueRapido;
                case Fuerte: return AtaqueFuerte;
                case Bloqueo: return Defensa;
                case Habilidad: return gota?.Especial;
                case Elemental: return gota?.Tecnica;
                case Definitiva: return gota?.Remate;
                default: return null;
            }
        }
        internal static bool PuedeUsar(CombateAula estado, int lado, string accion)
        {
            if (estado == null || lado < 0 || lado > 1) return false;
            int indice = Array.IndexOf(Acciones, accion);
            // Rejects unknown actions and those beyond the allowed button count.
            if (indice < 0 || indice >= CantidadMovimientos(estado)) return false;
            var movimiento = Movimiento(GotaEn(estado, lado), accion);
            // Without mana any resolvable move is allowed; with mana, the side must hold at least
            // the move's cost. Bloqueo costs 0, so it stays usable.
            return movimiento != null && (!ConMana(estado) || estado.mana[lado] >= movimiento.Costo);
        }

        /// <summary>
        /// Builds a valid state at once, so Estado is never null after construction.
        /// </summary>
        internal MotorCombateLocal() => Reiniciar();

        /// <summary>
        /// A null variant keeps the current one, so Empezar(gota) changes only the type.
        /// </summary>
        internal void Empezar(TipoGotita gota, VarianteCombate? variante = null)
        {
            if (gota == null) throw new ArgumentNullException("gota");
            Gota = gota;
            Variante = variante ?? Variante;
            Reiniciar();
        }

        /// <summary>
        /// Clears the repetition streak and deals a new starting state with full life and mana for
        /// the current variant.
        /// </summary>
        internal void Reiniciar()
        {
            movimientoAnterior = null;
            repeticiones = 0;
            int vida = VidaPorVariante(Variante);
            int indice = Array.IndexOf(TipoGotita.Todas, Gota);
            // Draws one of the three other types. If the player is Roca (index 2), a draw of 0 or
            // 1 maps to Marea or Chispa, and a draw of 2 is shifted to Brasa.
            int elegido = azar.Next(TipoGotita.Todas.Length - 1);
            TipoGotita rival = TipoGotita.Todas[elegido < indice ? elegido
                                                                : elegido + 1];
            // A new turn_id is created on each reset and each round.
            Estado = new CombateAula { tipo = "combate", fase = Jugando,
                turno_id = Guid.NewGuid().ToString("N"),
                vida = new[]{ vida, vida }, vida_max = vida,
                acciones_disponibles = Acciones.Length,
                mana = new[]{ ManaMaximo, ManaMaximo }, mana_max = ManaMaximo,
                tipos_gota = new[]{ Gota.Id, rival.Id },
                puntuaciones = new int[2], listos = new bool[2], ronda = 1,
                jugadores = new[]{
                    new JugadorBasquet { nombre = "Tú" },
                    new JugadorBasquet { nombre = "Gota CPU" }
                } };
        }

        internal void CambiarVariante(VarianteCombate variante) => Empezar(Gota, variante);
        /// <summary>
        /// Picking the same type again does not restart the match.
        /// </summary>
        internal void CambiarGota(TipoGotita gota) { if (Gota != gota) Empezar(gota); }

        internal bool Jugar(string accion)
        {
            // Refuses input once the match is over or when side 0 cannot afford or access the
            // move.
            if (Estado.fase != Jugando || !PuedeUsar(Estado, 0, accion)) return false;
            // The CPU picks before the streak is updated, so it reacts to earlier rounds and never
            // sees the current choice.
            string cpu = ElegirAccionCpu();
            // A first or changed action resets the streak to 1; the same action twice in a row
            // makes it 2.
            repeticiones = accion == movimientoAnterior ? repeticiones + 1 : 1;
            movimientoAnterior = accion;
            Estado = ResolverRonda(Estado, accion, cpu);
            return true;
        }

        // En variante táctica, cuando el jugador repite el mismo movimiento
        // la CPU suele responder a él. En otro caso elige al azar, con pesos
        // en la variante rápida.
        string ElegirAccionCpu()
        {
            // Counters fire only after the player has repeated a move at least twice, and then on
            // two of three rolls.
            if (Variante == VarianteCombate.Tactico && repeticiones >= 2 && azar.Next(3) != 0)
            {
                // Bloqueo stops Rápido, and Rápido cancels Fuerte. Against a blocker it uses
                // Fuerte, which deals 10 through a block, unless the CPU is Marea, which uses
                // Oleada for 17. Any special move is met with a block.
                string respuesta = movimientoAnterior == Rapido ? Bloqueo
                                   : movimientoAnterior == Fuerte ? Rapido
                                   : movimientoAnterior == Bloqueo
                                       ? (GotaEn(Estado, 1) != TipoGotita.Marea ? Fuerte : Habilidad)
                                       : Bloqueo;
                if (PuedeUsar(Estado, 1, respuesta)) return respuesta;
            }
            // Sums the weights of usable actions only. Bloqueo is always usable, so the total is
            // at least 1 and Next gets a valid bound.
            int total = 0;
            for (int i = 0; i < Acciones.Length; i++)
                if (PuedeUsar(Estado, 1, Acciones[i])) total += Variante == VarianteCombate.Rafaga ? PesosRafaga[i] : 1;
            // Example in Rafaga with everything usable except Definitiva: the total is 17, and
            // rolls 0 to 5 pick Rápido, while 6 to 8 pick Fuerte.
            int tirada = azar.Next(total);
            for (int i = 0; i < Acciones.Length; i++)
            {
                if (!PuedeUsar(Estado, 1, Acciones[i])) continue;
                tirada -= Variante == VarianteCombate.Rafaga ? PesosRafaga[i] : 1;
                if (tirada < 0) return Acciones[i];
            }
            return Bloqueo;
        }

        // Resuelve una ronda con las acciones de ambos lados, incluidos los
        // efectos de las técnicas.
        internal static CombateAula ResolverRonda(CombateAula anterior, string primera, string segunda)
        {
            // Side 0 acts with the first action and side 1 with the second; each move is looked up
            // with that side's own type.
            var reglas = new[]{ Movimiento(GotaEn(anterior, 0), primera),
                                Movimiento(GotaEn(anterior, 1), segunda) };
            string[] acciones = { primera, segunda };
            // danos[i] is the damage side i receives, so it is computed with the other side's move
            // as the attack.
            var ultima = new RondaCombateAula { ronda = anterior.ronda, acciones = acciones,
                danos = new[]{ Dano(reglas[1], reglas[0]), Dano(reglas[0], reglas[1]) } };
            // Life is clamped at zero before any effect applies.
            int[] vida = {
                Math.Max(0, anterior.vida[0] - ultima.danos[0]),
                Math.Max(0, anterior.vida[1] - ultima.danos[1]) };
            int[] mana = null;
            if (ConMana(anterior))
            {
                mana = new int[2];
                for (int i = 0; i < mana.Length; i++)
                {
                    // Blocking restores 24 mana; any other move spends its cost.
                    int variacion = acciones[i] == Bloqueo ? ManaBloqueo : -reglas[i].Costo;
                    // Only the upper bound is clamped here.
                    mana[i] = Math.Min(anterior.mana_max, anterior.mana[i] + variacion);
                }
                // Los efectos de las técnicas solo se aplican con los seis movimientos.
                if (ConMovimientos(anterior))
                    AplicarEfectos(ultima, reglas, vida, mana, VidaMaxima(anterior));
                // The delta is taken after AplicarEfectos, so it includes any mana drained.
                ultima.mana_delta = new[]{ mana[0] - anterior.mana[0], mana[1] - anterior.mana[1] };
            }
            // Checked after effects, so recoil alone can end the match.
            bool terminada = vida[0] == 0 || vida[1] == 0;
            // When both sides reach zero together, the winner is null and neither score is set.
            int? ganador = terminada && vida[0] != vida[1] ? (vida[0] > vida[1] ? 0 : 1) : (int?)null;
            // A finished match keeps its round number; otherwise the round advances by one.
            return new CombateAula { tipo = anterior.tipo, fase = terminada ? "terminado" : Jugando,
                turno_id = Guid.NewGuid().ToString("N"), ganador = ganador, vida = vida,
                vida_max = anterior.vida_max, acciones_disponibles = anterior.acciones_disponibles,
                mana = mana, mana_max = anterior.mana_max, tipos_gota = anterior.tipos_gota,
                puntuaciones = new[]{ ganador == 0 ? 1 : 0, ganador == 1 ? 1 : 0 },
                listos = new bool[2], ronda = terminada ? anterior.ronda : anterior.ronda + 1,
                movimientos = anterior.movimientos + 2, jugadores = anterior.jugadores,
                ultima = ultima };
        }

        // Retroceso propio, cura solo tras acertar y maná drenado por el
        // golpe rival.
        static void AplicarEfectos(RondaCombateAula ultima, MovimientoCombate[] reglas,
            int[] vida, int[] mana, int vidaMaxima)
        {
            // These result arrays are filled only when the six-move effects apply.
            ultima.curas = new int[2]; ultima.retrocesos = new int[2];
            ultima.mana_drenado = new int[2];
            for (int i = 0; i < vida.Length; i++)
            {
                MovimientoCombate propia = reglas[i], rival = reglas[1 - i];
                // Recoil cannot take life below zero.
                int retroceso = Math.Min(vida[i], propia.Retroceso);
                vida[i] -= retroceso;
                // Healing requires that this side survived its own recoil and that its move hurt
                // the rival. It is capped at the missing life, so at full life it heals 0.
                int cura = vida[i] > 0 && ultima.danos[1 - i] > 0
                    ? Math.Min(vidaMaxima - vida[i], propia.Cura) : 0;
                vida[i] += cura;
                // Drain triggers only when this side was hurt, and it can take no more than the
                // mana left after costs.
                int drenado = ultima.danos[i] > 0 ? Math.Min(mana[i], rival.Drena) : 0;
                mana[i] -= drenado;
                ultima.curas[i] = cura; ultima.retrocesos[i] = retroceso;
                ultima.mana_drenado[i] = drenado;
            }
        }

        /// <summary>
        /// Returns the damage the defender receives from the attacker's move.
        /// </summary>
        static int Dano(MovimientoCombate ataque, MovimientoCombate defensa)
        {
            // A Fuerte against Rápido or Destello deals nothing, even before a block is
            // considered.
            if (ataque.Id == Fuerte && defensa.CortaFuerte) return 0;
            // Against a block only the Perfora share lands: Fuerte deals 30 * 35 / 100 = 10, and
            // Rápido deals 0.
            if (defensa.Id == Bloqueo) return ataque.Dano * ataque.Perfora / VidaLegada;
            // Otherwise the defender's Mitigacion percentage is removed. Because division
            // truncates, the mitigated part rounds down and the damage that lands rounds up.
            return ataque.Dano - ataque.Dano * defensa.Mitigacion / VidaLegada;
        }
    }
}
