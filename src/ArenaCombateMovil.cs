/*
 * Draws a two-fighter duel view inside a Unity UI canvas. The class itself builds the arena
 * background, health and mana bars and avatar shadows as a procedural mesh, and DibujarGolpes
 * fills a second mesh with strikes, shields, impacts, idle particles and the knockout puddle.
 * Mostrar takes a duel snapshot and maps server sides to visible slots, where slot 0 is the local
 * player. It stores each round's actions and amounts and starts a timed round animation only when
 * the round number goes up by exactly one. Update then advances unscaled time, repositions avatar
 * images and labels through ActualizarElementos, marks both meshes dirty and raises RondaAnimada
 * once the hit and any knockout tail have finished. Shadows, trails, shields, projectiles and
 * impacts all take their positions from Postura, so they stay in step with the avatars.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TaldaLia {
    // Arena direccional del duelo: golpes rápidos, fuertes, escudos y cada elemento tienen una silueta y
    // trayectoria propias. Todas las capas comparten el mismo cálculo de sacudida, retroceso e impacto.
    [RequireComponent(typeof(CanvasRenderer))]
    internal sealed class ArenaCombateMovil : MaskableGraphic {
        /// <summary>
        /// Durations are in unscaled seconds. The many fractional timings in the pose and effect
        /// code are fractions of whichever round length is active, so changing this value stretches
        /// every phase of a normal round in proportion.
        /// </summary>
        private const float DuracionTurno = .91f;
        /// <summary>
        /// Used instead of DuracionTurno for the whole round when either side plays Definitiva.
        /// </summary>
        private const float DuracionDefinitiva = 1.21f;
        /// <summary>
        /// Extra time after the hit, used only when the duel has ended. Update waits for
        /// duracionGolpe plus this before it ends the animation.
        /// </summary>
        private const float DuracionNocaut = 1.05f;
        private const float DuracionEntrada = .82f;
        /// <summary>
        /// Idle breathing and particles are redrawn at most 24 times per second. This limit applies
        /// only when nothing else is moving.
        /// </summary>
        private const float PasoReposo = 1 / 24f;

        /// <summary>
        /// Action strings that are not recognised map to Ninguna, which neither attacks nor
        /// protects.
        /// </summary>
        private enum Accion { Ninguna, Rapido, Fuerte, Bloqueo, Habilidad, Elemental, Definitiva, }
        /// <summary>
        /// Agua is also the fallback that ElementoDe returns for a missing type or an unknown id.
        /// </summary>
        private enum Elemento { Agua, Rayo, Tierra, Fuego, }

        /// <summary>
        /// X and Y are fractions of the arena rect (see Punto), Ancho and Alto are scale factors
        /// around 1, Giro is degrees about the z axis, and Opacidad runs from 0 to 1.
        /// </summary>
        private struct Pose {
            internal float X;
            internal float Y;
            internal float Ancho;
            internal float Alto;
            internal float Giro;
            internal float Opacidad;
            internal GestoGotita Gesto;
        }

        /// <summary>
        /// Menta and Coral are the default colours of the local and rival slots. Menta also colours
        /// heal text and the heal ring, and Coral is the blend target that separates a mirror
        /// match.
        /// </summary>
        private static readonly Color32 Menta = new Color32(122, 238, 209, 255);
        private static readonly Color32 Coral = new Color32(255, 175, 144, 255);
        private static readonly Color32 Agua = new Color32(201, 249, 255, 255);
        private static readonly Color32 CianMana = new Color32(139, 190, 255, 255);
        private static readonly Color32 BrilloFuego = new Color32(255, 228, 151, 255);
        /// <summary>
        /// Shared unit-circle directions used by every ellipse and ring. The last entry repeats the
        /// first so the shapes close.
        /// </summary>
        private static readonly Vector2[] Contorno = DireccionesCirculo();

        private CapaEfectosCombate efectos;
        private VarianteCombate variante;
        /// <summary>
        /// Zero means the duel has no mana: the mana strips, labels and drain animation are then
        /// skipped.
        /// </summary>
        private int manaMaximo;

        /// <summary>
        /// Every two-element array below is indexed by visible slot (0 = local player, 1 = rival),
        /// not by the server side index.
        /// </summary>
        private readonly Image[] avatares = new Image[2];
        private readonly Text[] etiquetasVida = new Text[2];
        private readonly Text[] etiquetasMana = new Text[2];
        /// <summary>
        /// Null when the duel gives no type for that slot. Null disables tinting by type, element
        /// badges and idle particles for that slot.
        /// </summary>
        private readonly TipoGotita[] tipos = new TipoGotita[2];
        private readonly Text[] impactos = new Text[2];
        private readonly int[] vidas = new int[2];
        /// <summary>
        /// Starts at int.MinValue, which no shown value can equal (shown values are -1 or at least
        /// 0). The first ActualizarElementos therefore always writes the health text.
        /// </summary>
        private readonly int[] vidasRotuladas = { int.MinValue, int.MinValue };
        /// <summary>
        /// Health as it was on screen when the current round animation started. The bar eases from
        /// this value to vidas.
        /// </summary>
        private readonly float[] vidasIniciales = new float[2];
        private readonly int[] mana = new int[2];
        /// <summary>
        /// Starts at -1, the value used for "no mana", so the hidden mana label is not written
        /// until mana appears. Mostrar switches this cache to int.MinValue when the maxima change.
        /// </summary>
        private readonly int[] manaRotulado = { -1, -1 };
        private readonly float[] manaInicial = new float[2];
        private readonly Accion[] acciones = new Accion[2];
        private readonly MovimientoCombate[] movimientos = new MovimientoCombate[2];
        /// <summary>
        /// The four amount arrays hold the current round's damage, healing, recoil and mana drain,
        /// already clamped to their maxima.
        /// </summary>
        private readonly int[] danos = new int[2];
        private readonly int[] curas = new int[2];
        private readonly int[] retrocesos = new int[2];
        private readonly int[] drenajes = new int[2];
        /// <summary>
        /// Last gesture applied to each avatar, so the sprite override is swapped only when the
        /// gesture changes.
        /// </summary>
        private readonly GestoGotita[] gestos = new GestoGotita[2];

        /// <summary>
        /// Default until ConfigurarVariante or Mostrar supplies the duel's maximum. It is used as a
        /// divisor for the health bars.
        /// </summary>
        private int vidaMaxima = 100;
        private bool hayDuelo;
        private bool animaciones;
        private bool nocaut;
        /// <summary>
        /// vistaRonda and vistaLado record the round number and local side last passed to Mostrar.
        /// They decide whether a new snapshot is the next round or a jump.
        /// </summary>
        private int vistaRonda;
        private int vistaLado;
        /// <summary>
        /// A negative value means no round animation is running. The same rule applies to
        /// inicioEntrada for the rival's entrance.
        /// </summary>
        private float inicio = -1f;
        private float inicioEntrada = -1f;
        private float duracionGolpe = DuracionTurno;
        private float siguienteReposo;
        /// <summary>
        /// Rect seen on the last layout pass, so Update can detect resizes and rebuild the meshes.
        /// </summary>
        private Rect rectAnterior;

        /// <summary>
        /// Stays true through both the hit and the knockout tail, until Update or Mostrar resets
        /// inicio.
        /// </summary>
        internal bool Reproduciendo => inicio >= 0f;
        /// <summary>
        /// False during the knockout tail, because Progreso is clamped to 1 once the hit duration
        /// has passed.
        /// </summary>
        internal bool ResolviendoGolpe => Reproduciendo && Progreso() < 1f;
        /// <summary>
        /// Raised once by Update, after inicio is cleared, when a round animation runs to its end.
        /// It is not raised when Mostrar cancels an animation.
        /// </summary>
        internal event System.Action RondaAnimada;
        internal Color32 ColorLocal => Tono(0);
        internal Color32 ColorRival => Tono(1);

        /// <summary>
        /// Builds the arena node, one avatar image per slot, health, mana and impact labels, and
        /// the effects layer. It returns the arena with everything empty.
        /// </summary>
        internal static ArenaCombateMovil Montar(RectTransform padre, Sprite gota, EstiloMovil estilo) {
            RectTransform arena = EstiloMovil.Nodo(padre, "Arena del duelo");
            EstiloMovil.Llenar(arena);
            AspectRatioFitter razon = arena.gameObject.AddComponent<AspectRatioFitter>();
            razon.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            // Aspect 1.39 matches the height * 1.39 term ActualizarElementos uses to size the
            // avatars.
            razon.aspectRatio = 1.39f;

            var combate = arena.gameObject.AddComponent<ArenaCombateMovil>();
            // The arena and its figures are display-only, so none of them blocks pointer input.
            combate.raycastTarget = false;

            // Slot 0 labels sit left-aligned in the left half, and slot 1 labels are mirrored
            // right-aligned. The x ranges match the bars drawn in OnPopulateMesh (.065 or .545
            // plus a width of .39).
            for (int lado = 0; lado < 2; lado++) {
                RectTransform nodo = EstiloMovil.Nodo(arena, lado == 0 ? "Tu gotita" : "Gotita rival");
                var figura = nodo.gameObject.AddComponent<Image>();
                figura.sprite = gota;
                figura.preserveAspect = true;
                figura.raycastTarget = false;
                // Centred anchors make anchoredPosition an offset from the arena centre, which is
                // how ActualizarElementos places the avatars.
                nodo.anchorMin = nodo.anchorMax = new Vector2(.5f, .5f);
                // Same warm tint that ActualizarElementos keeps for the rival in the Aula variant
                // when no type is known.
                figura.color = lado == 0 ? Color.white : new Color(1f, .87f, .75f);
                combate.avatares[lado] = figura;

                Text vida = estilo.Texto(arena, "—", 31, lado == 0 ? Menta : Coral, true,
                    lado == 0 ? TextAnchor.MiddleLeft : TextAnchor.MiddleRight);
                vida.resizeTextForBestFit = true;
                vida.resizeTextMinSize = 14;
                vida.resizeTextMaxSize = 31;
                // The health label sits just above the health bar band (.785 to .846 of the
                // height).
                EstiloMovil.Zona(vida.rectTransform,
                    new Vector2(lado == 0 ? .065f : .545f, .855f), new Vector2(lado == 0 ? .455f : .935f, .946f),
                    Vector2.zero, Vector2.zero);
                combate.etiquetasVida[lado] = vida;

                Text mana = estilo.Texto(arena, "", 22, CianMana, true,
                    lado == 0 ? TextAnchor.MiddleLeft : TextAnchor.MiddleRight);
                DisposicionJuego.AjustarRotulo(mana, 22, 11);
                // The mana label sits just below the mana strip (.744 to .772).
                EstiloMovil.Zona(mana.rectTransform,
                    new Vector2(lado == 0 ? .065f : .545f, .677f), new Vector2(lado == 0 ? .455f : .935f, .739f),
                    Vector2.zero, Vector2.zero);
                combate.etiquetasMana[lado] = mana;

                Text impacto = estilo.Texto(arena, "", 25, Agua, true, TextAnchor.MiddleCenter);
                DisposicionJuego.AjustarRotulo(impacto, 25, 15);
                // Centred anchors so the text can follow the avatar's offset from centre.
                impacto.rectTransform.anchorMin = impacto.rectTransform.anchorMax = new Vector2(.5f, .5f);
                // Kept hidden until ActualizarElementos reveals it at the moment of contact.
                impacto.gameObject.SetActive(false);
                combate.impactos[lado] = impacto;
            }

            // The effects layer is created after the avatars, so as a later sibling it draws over
            // them.
            RectTransform capa = EstiloMovil.Nodo(arena, "Efectos elementales");
            EstiloMovil.Llenar(capa);
            combate.efectos = capa.gameObject.AddComponent<CapaEfectosCombate>();
            // DibujarGolpes fills a mesh with the strike effects. The layer gets this arena as
            // Arena.
            combate.efectos.Arena = combate;
            combate.efectos.raycastTarget = false;
            // The impact numbers are moved to the end so they draw above the effects layer.
            foreach (Text impacto in combate.impactos) impacto.transform.SetAsLastSibling();
            // With no duel yet, this hides both avatars and writes "—" in the health labels.
            combate.ActualizarElementos();
            return combate;
        }

        /// <summary>
        /// Does nothing if the variant is unchanged. Otherwise it resets the maximum health and
        /// label colours, then clears the duel through Restablecer.
        /// </summary>
        internal void ConfigurarVariante(VarianteCombate seleccionada) {
            if (variante == seleccionada) return;
            variante = seleccionada;
            vidaMaxima = MotorCombateLocal.VidaPorVariante(variante);
            for (int i = 0; i < etiquetasVida.Length; i++) {
                // int.MinValue forces the health text to be rewritten with the new maximum.
                vidasRotuladas[i] = int.MinValue;
                etiquetasVida[i].color = Tono(i);
            }
            Restablecer();
            SetVerticesDirty();
        }

        /// <summary>
        /// With known types, each slot takes its type's colour. When both slots hold the same
        /// TipoGotita instance, the rival blends 64% toward Coral so the two stay apart. Without
        /// types, the colour comes from a per-variant palette.
        /// </summary>
        private Color32 Tono(int lado) {
            if (tipos[lado] != null) return lado == 1 && ReferenceEquals(tipos[0], tipos[1]) ?
                Color32.Lerp(tipos[lado].Color, Coral, .64f) : tipos[lado].Color;
            switch (variante) {
                case VarianteCombate.Rafaga: return lado == 0 ? new Color32(255, 214, 126, 255) : new Color32(255, 163, 210, 255);
                case VarianteCombate.Tactico: return lado == 0 ? new Color32(142, 223, 255, 255) : new Color32(203, 177, 255, 255);
                default: return lado == 0 ? Menta : Coral;
            }
        }

        /// <summary>
        /// Compares the snapshot with what was last shown, updates targets and per-round data, and
        /// decides whether to animate a round, play the rival entrance, cancel a running hit or
        /// only refresh.
        /// </summary>
        internal void Mostrar(CombateAula duelo, int jugadorLocal, bool animar) {
            // A duel counts as present only with exactly two health values. Anything else is
            // handled like no duel.
            bool dueloListo = duelo != null && duelo.vida?.Length == 2;
            // Knockout requires the finished phase and at least one side at or below zero health.
            bool fin = dueloListo && duelo.fase == "terminado" && (duelo.vida[0] <= 0 || duelo.vida[1] <= 0);
            // Any value other than 1 is treated as player 0.
            int localIndice = jugadorLocal == 1 ? 1 : 0;
            RondaCombateAula ronda = dueloListo ? duelo.ultima : null;
            int numeroRonda = ronda != null ? ronda.ronda : 0;
            bool mismoLado = vistaLado == localIndice;
            bool entrada = dueloListo && duelo.fase == "jugando" && numeroRonda == 0;
            // The entrance replays only when animating and either no duel was shown, the previous
            // view was past round zero, or the perspective flipped. A repeated round-0 snapshot
            // therefore does not restart it.
            bool animarEntrada = entrada && animar && (!hayDuelo || vistaRonda > 0 || !mismoLado);
            // Only actions and damage must have two entries. Missing heal, recoil or drain arrays
            // read as zeros in LeerMarca.
            bool rondaCompleta = ronda != null && ronda.acciones?.Length == 2 && ronda.danos?.Length == 2;
            // Only the next round in sequence animates: with vistaRonda 3, round 4 plays, but a
            // jump to round 5 is shown directly without animation.
            bool animarRonda = dueloListo && hayDuelo && mismoLado && animar && rondaCompleta
                && numeroRonda == vistaRonda + 1;
            // A running hit is cancelled when animation is off, the duel vanished, the perspective
            // flipped, the round went backward, or the round changed without being animated. The
            // same round number keeps playing.
            bool limpiarGolpe = !animar || !dueloListo || !mismoLado || numeroRonda < vistaRonda
                || (numeroRonda != vistaRonda && !animarRonda);
            // Any of these changes forces a relayout and a rebuild of both meshes.
            bool refrescar = hayDuelo != dueloListo || !mismoLado || numeroRonda != vistaRonda
                || animaciones != animar || nocaut != fin || (limpiarGolpe && Reproduciendo);
            // Zero when the duel has no mana, which hides every mana element.
            int manaMaximoNuevo = dueloListo && MotorCombateLocal.ConMana(duelo) ? duelo.mana_max : 0;
            refrescar |= manaMaximoNuevo != manaMaximo;
            // Clamped to at least 1, because vidaMaxima divides the bar fill in OnPopulateMesh.
            int maximo = Mathf.Max(1, dueloListo ? MotorCombateLocal.VidaMaxima(duelo)
                : MotorCombateLocal.VidaPorVariante(variante));
            // When a maximum changes, both label caches are invalidated so the "value / max" texts
            // are rewritten.
            if (maximo != vidaMaxima || manaMaximoNuevo != manaMaximo) {
                for (int i = 0; i < 2; i++) {
                    vidasRotuladas[i] = int.MinValue;
                    manaRotulado[i] = int.MinValue;
                }
                refrescar = true;
            }

            for (int visible = 0; visible < 2; visible++) {
                // Maps a visible slot to a server side. With localIndice 1, slot 0 reads side 1
                // and slot 1 reads side 0.
                int lado = visible == 0 ? localIndice : 1 - localIndice;
                TipoGotita tipo = MotorCombateLocal.GotaEn(duelo, lado);
                // Target health is clamped into [0, maximo]. With no duel it is 0.
                int vidaDestino = dueloListo ? Mathf.Clamp(duelo.vida[lado], 0, maximo) : 0;
                // Starting values are taken from what is on screen now. Progreso and vidas still
                // describe the previous round here, so a round that follows another mid-animation
                // continues from the bar's current position.
                if (animarRonda) {
                    vidasIniciales[visible] = VidaVisible(visible, Progreso());
                    manaInicial[visible] = ManaVisible(visible, Progreso());
                    // Action strings are matched exactly. Anything else becomes Ninguna.
                    acciones[visible] = ronda.acciones[lado] switch {
                        "rapido" => Accion.Rapido, "fuerte" => Accion.Fuerte,
                        "bloqueo" => Accion.Bloqueo, "habilidad" => Accion.Habilidad,
                        "elemental" => Accion.Elemental, "definitiva" => Accion.Definitiva,
                        _ => Accion.Ninguna,
                    };
                    movimientos[visible] = MotorCombateLocal.Movimiento(tipo, ronda.acciones[lado]);
                    danos[visible] = LeerMarca(ronda.danos, lado, maximo);
                    curas[visible] = LeerMarca(ronda.curas, lado, maximo);
                    retrocesos[visible] = LeerMarca(ronda.retrocesos, lado, maximo);
                    // Drain is clamped to the new mana maximum and the other amounts to the health
                    // maximum.
                    drenajes[visible] = LeerMarca(ronda.mana_drenado, lado, manaMaximoNuevo);
                }
                // A health change, or the duel appearing or disappearing, triggers a refresh.
                if (vidaDestino != vidas[visible] || hayDuelo != dueloListo) {
                    vidas[visible] = vidaDestino;
                    refrescar = true;
                }
                int manaDestino = manaMaximoNuevo > 0 ? Mathf.Clamp(duelo.mana[lado], 0, manaMaximoNuevo) : 0;
                // Types are compared by reference, so a different instance forces a refresh even
                // if it is equivalent.
                refrescar |= manaDestino != mana[visible] || !ReferenceEquals(tipo, tipos[visible]);
                mana[visible] = manaDestino;
                tipos[visible] = tipo;
            }
            // The maxima are committed only after the loop, so the starting values above were
            // captured under the previous state.
            vidaMaxima = maximo;
            manaMaximo = manaMaximoNuevo;

            hayDuelo = dueloListo;
            animaciones = animar;
            nocaut = fin;
            vistaRonda = numeroRonda;
            vistaLado = localIndice;
            if (animarRonda) {
                // One Definitiva on either side lengthens the whole round, for both slots, to
                // DuracionDefinitiva.
                duracionGolpe = acciones[0] == Accion.Definitiva || acciones[1] == Accion.Definitiva
                    ? DuracionDefinitiva : DuracionTurno;
                // Unscaled time keeps the animation running when Time.timeScale is changed.
                inicio = Time.unscaledTime;
                // Impact texts are built once per round from the freshly stored amounts.
                for (int i = 0; i < 2; i++) impactos[i].text = MensajeImpacto(i);
            } else if (limpiarGolpe)
                inicio = -1f;
            // The entrance is cleared when animation is off, the duel has left the round-0 phase,
            // or a round animation took over. Otherwise a running entrance continues.
            if (animarEntrada)
                inicioEntrada = Time.unscaledTime;
            else if (!animar || !entrada || animarRonda)
                inicioEntrada = -1f;

            if (refrescar || animarRonda || animarEntrada) {
                for (int i = 0; i < etiquetasVida.Length; i++) etiquetasVida[i].color = Tono(i);
                ActualizarElementos();
                SetVerticesDirty();
                efectos.SetVerticesDirty();
            }
        }

        /// <summary>
        /// A null duel clears everything: avatars hide, labels show "—", mana is hidden and any
        /// animation stops.
        /// </summary>
        internal void Restablecer() => Mostrar(null, 0, false);

        /// <summary>
        /// Missing or wrong-length arrays read as 0. Values are clamped, so 130 with a maximum of
        /// 100 gives 100 and -5 gives 0.
        /// </summary>
        private static int LeerMarca(int[] valores, int lado, int maximo)
            => valores != null && valores.Length == 2 ? Mathf.Clamp(valores[lado], 0, maximo) : 0;

        /// <summary>
        /// Runs each frame but returns early unless a hit or entrance is playing, the rect was
        /// resized, or an idle redraw is due.
        /// </summary>
        private void Update() {
            float tiempo = Time.unscaledTime;
            bool animado = Reproduciendo;
            bool entrandoDuelo = inicioEntrada >= 0f;
            bool cambioTamano = rectAnterior != rectTransform.rect;
            // Idle breathing redraws need animations on, a duel shown and no knockout, and are
            // throttled by siguienteReposo.
            bool hayVidaQuieta = animaciones && hayDuelo && !nocaut && tiempo >= siguienteReposo;
            if (!animado && !entrandoDuelo && !cambioTamano && !hayVidaQuieta) return;
            // Pushed forward on every pass that does work, so frames that are already animating
            // also delay the next idle-only pass.
            siguienteReposo = tiempo + PasoReposo;

            // A normal round without knockout ends after .91 s. A Definitiva round ending in
            // knockout ends after 1.21 + 1.05 = 2.26 s.
            bool acabar = animado && Tiempo() >= duracionGolpe + (nocaut ? DuracionNocaut : 0f);
            if (acabar) inicio = -1f;
            if (entrandoDuelo && ProgresoEntrada() >= 1f) inicioEntrada = -1f;
            ActualizarElementos();
            // The arena mesh (bars, shadows) is rebuilt only when something moves or the size
            // changes. The effects mesh is rebuilt on every pass that gets this far, because idle
            // particles drift.
            if (animado || entrandoDuelo || cambioTamano) SetVerticesDirty();
            efectos.SetVerticesDirty();
            // Invoked after inicio is cleared, so handlers already see Reproduciendo as false.
            if (acabar) RondaAnimada?.Invoke();
        }

        /// <summary>
        /// Seconds since the round started. Only meaningful while inicio is not negative.
        /// </summary>
        private float Tiempo() => Time.unscaledTime - inicio;
        /// <summary>
        /// Runs from 0 to 1 over duracionGolpe and is 1 when nothing plays. For example, .455 s
        /// into a normal round gives .5.
        /// </summary>
        private float Progreso() => inicio < 0f ? 1f : Mathf.Clamp01(Tiempo() / duracionGolpe);
        /// <summary>
        /// Stays 0 during the hit, then runs from 0 to 1 over DuracionNocaut. With no animation it
        /// is 1, so a knockout shown without animating jumps straight to the final pose.
        /// </summary>
        private float ProgresoNocaut() => inicio < 0f ? 1f : Mathf.Clamp01((Tiempo() - duracionGolpe) / DuracionNocaut);
        private float ProgresoEntrada()
            => inicioEntrada < 0f ? 1f : Mathf.Clamp01((Time.unscaledTime - inicioEntrada) / DuracionEntrada);

        /// <summary>
        /// The bar eases over .22 of the round starting at contact. If the rival's Fuerte lands at
        /// .55, the number falls between .55 and .77.
        /// </summary>
        private float VidaVisible(int lado, float progreso) {
            float inicioDesgaste = ContactoResultado(lado);
            return !Reproduciendo
                ? vidas[lado]
                : Mathf.Lerp(vidasIniciales[lado], vidas[lado], Suave(inicioDesgaste, inicioDesgaste + .22f, progreso));
        }

        /// <summary>
        /// Drain starts when the opponent's strike lands, a block spends at .24, and any other
        /// change starts at this slot's own attack time. The change eases over a window of .25.
        /// </summary>
        private float ManaVisible(int lado, float progreso) {
            // Si un golpe drena maná, su zarandeo mueve también la reserva del rival.
            float inicioDesgaste = drenajes[lado] > 0 ? TiempoAtaque(1 - lado)
                : acciones[lado] == Accion.Bloqueo ? .24f : TiempoAtaque(lado);
            return !Reproduciendo
                ? mana[lado]
                : Mathf.Lerp(manaInicial[lado], mana[lado], Suave(inicioDesgaste, inicioDesgaste + .25f, progreso));
        }

        /// <summary>
        /// Converts rect fractions to local coordinates. y = 0 is the bottom edge.
        /// </summary>
        private static Vector2 Punto(Rect rect, float x, float y)
            => new Vector2(rect.xMin + rect.width * x, rect.yMin + rect.height * y);

        /// <summary>
        /// 0 before desde, 1 after hasta, with a smoothstep in between. InverseLerp clamps, so t
        /// may lie outside the range.
        /// </summary>
        private static float Suave(float desde, float hasta, float t)
            => Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(desde, hasta, t));

        /// <summary>
        /// A bell that rises from desde to 1 at pico and falls back to 0 at hasta. For example,
        /// Impulso(0, .28, .55, .28) = 1.
        /// </summary>
        private static float Impulso(float desde, float pico, float hasta, float t)
            => Suave(desde, pico, t) * (1f - Suave(pico, hasta, t));

        /// <summary>
        /// Every action except none and block counts as an attack, including Habilidad.
        /// </summary>
        private bool Ataca(int lado) => acciones[lado] != Accion.Ninguna && acciones[lado] != Accion.Bloqueo;

        /// <summary>
        /// A Fuerte loses its strike when the opponent played Rapido or a move whose CortaFuerte
        /// flag is set.
        /// </summary>
        private bool Interrumpido(int lado) => acciones[lado] == Accion.Fuerte
            && (acciones[1 - lado] == Accion.Rapido
                || movimientos[1 - lado]?.CortaFuerte == true);

        private bool Especial(int lado) => acciones[lado] is Accion.Habilidad or Accion.Elemental or Accion.Definitiva;
        /// <summary>
        /// Habilidad counts as powerful only for Fuego or Agua types.
        /// </summary>
        private bool Potente(int lado) => acciones[lado] is Accion.Fuerte or Accion.Elemental or Accion.Definitiva
            || acciones[lado] == Accion.Habilidad && ElementoDe(lado) is Elemento.Fuego or Elemento.Agua;

        /// <summary>
        /// The fraction of the round at which this slot's strike lands. A Rayo elemental at .43
        /// lands before a Fuerte at .55. Rapido, block and no action all use .31.
        /// </summary>
        private float TiempoAtaque(int lado) => acciones[lado] switch {
            Accion.Definitiva => .59f,
            Accion.Elemental => ElementoDe(lado) == Elemento.Rayo ? .43f : .53f,
            Accion.Fuerte => .55f,
            Accion.Habilidad => Potente(lado) ? .49f : .36f,
            _ => .31f,
        };

        /// <summary>
        /// With no movement, the lifted comparison on null is false, so only an explicit block
        /// protects.
        /// </summary>
        private bool Protege(int lado) => acciones[lado] == Accion.Bloqueo || movimientos[lado]?.Mitigacion > 0;
        /// <summary>
        /// A guard counts as absorbing only when the other slot actually attacks.
        /// </summary>
        private bool Absorbe(int lado) => Protege(lado) && Ataca(1 - lado);
        private bool RecibeImpacto(int lado) => danos[lado] > 0 || retrocesos[lado] > 0 || Absorbe(lado);
        private bool MuestraResultado(int lado) => RecibeImpacto(lado) || curas[lado] > 0 || drenajes[lado] > 0;

        /// <summary>
        /// Results caused by the opponent (damage, drain, an absorbed hit) appear when the
        /// opponent's strike lands. Self-caused ones such as healing or recoil-only appear at this
        /// slot's own attack time.
        /// </summary>
        private float ContactoResultado(int lado) => danos[lado] > 0 || drenajes[lado] > 0 || Absorbe(lado)
            ? TiempoAtaque(1 - lado) : TiempoAtaque(lado);

        /// <summary>
        /// A null type or an unrecognised id falls back to Agua.
        /// </summary>
        private Elemento ElementoDe(int lado) => tipos[lado]?.Id switch {
            "brasa" => Elemento.Fuego, "chispa" => Elemento.Rayo, "roca" => Elemento.Tierra, _ => Elemento.Agua,
        };

        private static Color32 ColorElemento(Elemento elemento) => elemento switch {
            Elemento.Fuego => new Color32(255, 112, 51, 255),
            Elemento.Rayo => new Color32(255, 220, 104, 255),
            Elemento.Tierra => new Color32(220, 160, 108, 255),
            _ => new Color32(84, 215, 250, 255),
        };

        /// <summary>
        /// Examples: damage 12, recoil 3 and heal 5 give "−15 · +5"; only a drain of 4 gives "−4
        /// maná"; a blocked hit with no loss gives "Bloqueo".
        /// </summary>
        private string MensajeImpacto(int lado) {
            int pierde = danos[lado] + retrocesos[lado];
            if (curas[lado] > 0)
                return pierde > 0 ? $"−{pierde} · +{curas[lado]}" : $"+{curas[lado]}";
            if (pierde > 0)
                return Absorbe(lado) ? $"Defensa · −{pierde}" : $"−{pierde}";
            if (drenajes[lado] > 0) return $"−{drenajes[lado]} maná";
            return Absorbe(lado) ? (acciones[lado] == Accion.Bloqueo ? "Bloqueo" : "Defensa") : "";
        }

        /// <summary>
        /// Resting slots sit at x .256 and .744 (.5 ∓ .244) and y .435. An idle sine adds ±.016 of
        /// bob with opposite squash. During a hit, wind-up, lunge, guard and recoil bells are
        /// added, mirrored by signo so that positive means toward the opponent.
        /// </summary>
        private Pose Postura(int lado, float t) {
            float signo = lado == 0 ? 1f : -1f;
            // The hit branch runs only while t < 1. In the knockout tail t is 1, so poses fall
            // through to AcabarDuelo.
            bool salta = Reproduciendo && t < 1f;
            bool vida = animaciones && !Reproduciendo && !nocaut;
            float pulso = vida ? Mathf.Sin(Time.unscaledTime * 4.35f + 2.3f * lado) : 0f;
            var pose = new Pose {
                X = .5f - signo * .244f,
                Y = .435f + pulso * .016f,
                Ancho = 1f + pulso * .025f,
                Alto = 1f - pulso * .034f,
                Opacidad = 1f,
            };
            // Outside a hit, the priority is knockout pose, then the rival's entrance, then a .16
            // s blink every 4.8 s, offset by 1.31 s per slot so the two don't blink together.
            if (!salta) {
                if (nocaut) AcabarDuelo(lado, signo, ProgresoNocaut(), ref pose);
                else if (lado == 1 && inicioEntrada >= 0f) EntrarRival(ProgresoEntrada(), ref pose);
                else if (vida && Mathf.Repeat(Time.unscaledTime + 1.31f * lado, 4.8f) < .16f) pose.Gesto = GestoGotita.Parpadea;
                return pose;
            }

            bool fuerte = Potente(lado);
            bool escudado = Protege(lado);
            float finAtaque = TiempoAtaque(lado);
            float recogida = fuerte ? .28f : .085f;
            // The wind-up peaks at .28 for powerful moves (.085 otherwise) and ends at contact.
            float preparacion = Ataca(lado) ? Impulso(0f, recogida, finAtaque, t) : 0f;
            // Un fuerte cargado pierde el timing si el contrario sale antes con uno rápido.
            if (Interrumpido(lado)) preparacion *= 1f - Suave(.27f, .4f, t);
            // The lunge peaks at the contact time and is gone by .91 for powerful moves or .73
            // otherwise.
            float activo = Ataca(lado) && !Interrumpido(lado) ? Impulso(recogida, finAtaque, fuerte ? .91f : .73f, t) : 0f;
            // When both sides lunge at once, each reaches only .176 of the width instead of .338.
            float alcance = Ataca(1 - lado) && !Interrumpido(1 - lado) ? .176f : .338f;
            float contacto = ContactoResultado(lado);
            // The hit reaction peaks .13 after contact and fades by .98.
            float impacto = RecibeImpacto(lado) ? Impulso(contacto, contacto + .13f, .98f, t) : 0f;
            float bloqueo = escudado ? Impulso(.015f, .21f, .96f, t) : 0f;
            // Knockback is .031 when guarded, .111 when damage plus recoil reach 30, and .083
            // otherwise.
            float empuje = escudado ? .031f : danos[lado] + retrocesos[lado] >= 30 ? .111f : .083f;
            pose.X += signo * (alcance * activo - .048f * preparacion - empuje * impacto - .014f * bloqueo);
            pose.Y += activo * (fuerte ? .13f : .047f) - preparacion * (fuerte ? .06f : .023f) - .029f * bloqueo + impacto * (escudado ? .008f : .078f);
            pose.Ancho += activo * (fuerte ? .29f : .34f) + .17f * preparacion + .14f * bloqueo - .21f * impacto;
            pose.Alto += -activo * .13f - .24f * preparacion - .19f * bloqueo + impacto * .22f;
            // Angles in degrees. A wind-up leans back, a lunge leans forward and an unguarded hit
            // snaps back up to 29 degrees.
            pose.Giro = signo * (preparacion * (fuerte ? 20 : 12) - activo * (fuerte ? 25 : 17) + impacto * (escudado ? 8 : 29));
            return pose;
        }

        /// <summary>
        /// The rival drops in from .129 further out and .146 higher, at 73% by 71% scale and 22
        /// degrees of tilt. It fades in over the first .36, bounces near .72 and looks surprised
        /// for the first .26.
        /// </summary>
        private static void EntrarRival(float t, ref Pose pose) {
            float aparece = Suave(0f, .67f, t), golpe = Impulso(.51f, .72f, .95f, t);
            pose.X += .129f * (1 - aparece); pose.Y += .146f * (1 - aparece) + .036f * golpe;
            pose.Ancho = .73f + .27f * aparece + golpe * .1f;
            pose.Alto = .71f + .29f * aparece - golpe * .08f;
            pose.Giro = 22f * (1 - aparece) - 10f * golpe; pose.Opacidad = Suave(0f, .36f, t);
            if (t < .26f) pose.Gesto = GestoGotita.Sorprendida;
        }

        /// <summary>
        /// The survivor hops once (peak near .45). The defeated slot slides away from the opponent,
        /// falls, rotates 62 degrees, flattens to 35% height and fades out by .95.
        /// </summary>
        private void AcabarDuelo(int lado, float signo, float t, ref Pose pose) {
            if (vidas[lado] > 0) {
                float alza = Impulso(.06f, .45f, .9f, t);
                pose.Y += .107f * alza; pose.Alto += .12f * alza; pose.Ancho -= .07f * alza;
                pose.Giro = -signo * 13f * alza;
                // Gestures appear only while the animation is still running, so a knockout shown
                // without animating keeps the neutral face.
                if (animaciones && Reproduciendo && t > .09f) pose.Gesto = GestoGotita.Alegre;
                return;
            }
            float arrastre = Suave(.04f, .62f, t), caida = Suave(.22f, .67f, t), plano = Suave(.48f, .75f, t);
            pose.X -= signo * .106f * arrastre;
            pose.Y += .074f * Impulso(0f, .24f, .52f, t) - .186f * caida;
            pose.Giro = signo * 62f * caida; pose.Alto = 1f - .65f * plano; pose.Ancho = 1f + .25f * plano;
            pose.Opacidad = 1f - Suave(.59f, .95f, t);
            if (animaciones && Reproduciendo && t < .8f) pose.Gesto = t < .48f ? GestoGotita.Asombrada : GestoGotita.Triste;
        }

        /// <summary>
        /// Applies the current poses to the avatar images and updates impact texts and number
        /// labels. unidad is the largest width that fits a 1.39 aspect: a 695×500 arena gives 695,
        /// so the avatars are .287 × 695 ≈ 199 px wide.
        /// </summary>
        private void ActualizarElementos() {
            Rect rect = rectTransform.rect;
            rectAnterior = rect;
            float unidad = Mathf.Min(rect.width, rect.height * 1.39f);
            float progreso = Progreso();
            for (int lado = 0; lado < 2; lado++) {
                Image figura = avatares[lado];
                Pose pose = Postura(lado, progreso);
                // The avatar is hidden with no duel or once it is nearly transparent, such as the
                // defeated slot after fading.
                bool visible = hayDuelo && pose.Opacidad > .005f;
                if (figura.gameObject.activeSelf != visible) figura.gameObject.SetActive(visible);
                // Typed slots blend 58% toward their colour. Untyped slots use the Montar tints in
                // Aula and a 28% blend in other variants.
                Color tinte = tipos[lado] != null
                    ? Color.Lerp(Color.white, Tono(lado), .58f)
                    : variante == VarianteCombate.Aula
                        ? (lado == 0 ? Color.white : new Color(1f, .87f, .75f))
                        : Color.Lerp(Color.white, Tono(lado), .28f);
                tinte.a = pose.Opacidad;
                if (figura.color != tinte) figura.color = tinte;
                if (gestos[lado] != pose.Gesto) {
                    gestos[lado] = pose.Gesto;
                    // A neutral gesture, or an image with no sprite, clears the override and shows
                    // the base sprite.
                    figura.overrideSprite = pose.Gesto == GestoGotita.Neutral || figura.sprite == null
                        ? null : RostroGotita.De(figura.sprite).Figura(pose.Gesto);
                }
                // An offset from the rect centre, matching the centred anchors set in Montar.
                Vector2 posicion = Punto(rect, pose.X, pose.Y) - rect.center;
                RectTransform nodo = figura.rectTransform;
                Vector2 diametro = Vector2.one * (unidad * .287f);
                if (nodo.sizeDelta != diametro) nodo.sizeDelta = diametro;
                nodo.anchoredPosition = posicion;
                nodo.localScale = new Vector3(pose.Ancho, pose.Alto, 1f);
                nodo.localRotation = Quaternion.Euler(0f, 0f, pose.Giro);

                Text textoImpacto = impactos[lado];
                float llegadaTexto = ContactoResultado(lado);
                // Shown only during the hit and only from contact onward. It rises from .163 to
                // .238 units above the avatar and fades over the last 70% of that climb.
                bool texto = hayDuelo && ResolviendoGolpe && MuestraResultado(lado) && progreso >= llegadaTexto;
                if (textoImpacto.gameObject.activeSelf != texto) textoImpacto.gameObject.SetActive(texto);
                if (texto) {
                    float subida = Mathf.InverseLerp(llegadaTexto, 1f, progreso);
                    RectTransform limite = textoImpacto.rectTransform;
                    // At least 124 px wide, so short numbers on small arenas are not cramped.
                    Vector2 caja = new Vector2(Mathf.Max(124f, unidad * .33f), 38f);
                    if (limite.sizeDelta != caja) limite.sizeDelta = caja;
                    limite.anchoredPosition = posicion + Vector2.up * (unidad * Mathf.Lerp(.163f, .238f, subida));
                    // Pure healing uses Menta, an absorbed hit uses Agua and any loss uses pale
                    // yellow.
                    Color colorTexto = curas[lado] > 0 && danos[lado] == 0 && retrocesos[lado] == 0
                        ? Menta : Absorbe(lado) ? Agua : new Color(1f, .96f, .74f);
                    colorTexto.a = 1f - Suave(.3f, 1f, subida);
                    textoImpacto.color = colorTexto;
                }
                // -1 marks "no duel" and produces "—". Labels are rewritten only when the rounded
                // value changes.
                int vidaVisible = hayDuelo ? Mathf.RoundToInt(VidaVisible(lado, progreso)) : -1;
                if (vidasRotuladas[lado] != vidaVisible) {
                    vidasRotuladas[lado] = vidaVisible;
                    etiquetasVida[lado].text = vidaVisible >= 0 ? $"{vidaVisible} / {vidaMaxima}" : "—";
                }
                // -1 hides the mana label while the duel has no mana.
                int manaVisible = manaMaximo > 0 ? Mathf.RoundToInt(ManaVisible(lado, progreso)) : -1;
                Text etiquetaMana = etiquetasMana[lado];
                if (etiquetaMana.gameObject.activeSelf != manaVisible >= 0) etiquetaMana.gameObject.SetActive(manaVisible >= 0);
                if (manaRotulado[lado] != manaVisible) {
                    manaRotulado[lado] = manaVisible;
                    if (manaVisible >= 0) etiquetaMana.text = $"{manaVisible} / {manaMaximo} maná";
                }
            }
        }

        /// <summary>
        /// Rebuilds the static arena: frame, glow, guide lines, pedestal, bars per slot, and
        /// shadows and badges once a duel is shown. Here unidad is min(width, height), unlike the
        /// 1.39-aspect unit used for the avatars.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper malla) {
            malla.Clear();
            Rect r = rectTransform.rect;
            // Collapsed rects produce an empty mesh.
            if (r.width < 1f || r.height < 1f) return;
            float unidad = Mathf.Min(r.width, r.height);
            float borde = unidad * .079f;
            Color32 marco = variante switch {
                VarianteCombate.Rafaga => new Color32(131, 75, 104, 255),
                VarianteCombate.Tactico => new Color32(80, 77, 137, 255),
                _ => new Color32(44, 92, 115, 255),
            };
            Marco(malla, r, borde, marco, new Color32(18, 46, 67, 255));
            // The inner panel is inset by 2 px with a 1 px smaller corner cut, which leaves a thin
            // rim of the outer frame colour.
            Rect interior = Rect.MinMaxRect(r.xMin + 2, r.yMin + 2, r.xMax - 2, r.yMax - 2);
            Marco(malla, interior, borde - 1f, new Color32(25, 56, 80, 255), new Color32(11, 21, 38, 255));
            Vector2 centro = Punto(r, .5f, .65f);
            Brillo(malla, centro, r.width * .36f, r.height * .34f, Alfa(marco, 60));
            // Five faint vertical guides at x .19 to .798, alternating alpha 32 and 18.
            for (int i = 0; i < 5; i++) {
                float x = .19f + i * .152f;
                Segmento(malla, Punto(r, x, .72f), Punto(r, x, .265f), 1f,
                    new Color32(94, 145, 166, (byte)(i % 2 == 0 ? 32 : 18)));
            }
            // Stacked ellipses (shadow, rim, top) form the floor. Avatar shadows project onto its
            // y.
            Vector2 pedestal = Punto(r, .5f, .255f);
            Disco(malla, pedestal - Vector2.up * (r.height * .025f), r.width * .443f, r.height * .186f, new Color32(7, 19, 34, 255));
            Disco(malla, pedestal, r.width * .437f, r.height * .175f, new Color32(35, 75, 93, 255));
            Disco(malla, pedestal + Vector2.up * (r.height * .013f), r.width * .417f, r.height * .151f, new Color32(19, 49, 68, 255));
            Anillo(malla, pedestal + Vector2.up * (r.height * .016f), r.width * .389f, r.height * .133f, 1.4f,
                new Color32(79, 141, 163, 115));
            Segmento(malla, Punto(r, .5f, .134f), Punto(r, .5f, .375f), 1.4f, new Color32(88, 156, 173, 107));
            Anillo(malla, pedestal + Vector2.up * (r.height * .016f), r.width * .076f, r.height * .036f, 1.3f,
                new Color32(82, 156, 173, 112));

            float barraProgreso = Progreso();
            for (int lado = 0; lado < 2; lado++) {
                Color32 tono = Tono(lado);
                float x = lado == 0 ? .065f : .545f;
                // Health 45 of 100 fills .45 of the bar. Slot 1 fills from the right edge toward
                // the centre.
                float llenado = VidaVisible(lado, barraProgreso) / vidaMaxima;
                Rect barra = RectPuntos(Punto(r, x, .785f), Punto(r, x + .39f, .846f));
                Marco(malla, barra, unidad * .013f, new Color32(10, 25, 42, 255), new Color32(7, 17, 34, 255));
                if (llenado > 0f) {
                    float ancho = barra.width * llenado;
                    var pista = new Rect(lado == 0 ? barra.xMin : barra.xMax - ancho, barra.yMin, ancho, barra.height);
                    // The corner cut is capped at half the fill width, so a nearly empty bar stays
                    // a valid octagon.
                    Marco(malla, pista, Mathf.Min(unidad * .012f, ancho * .5f), tono, Color32.Lerp(tono, new Color32(57, 71, 106, 255), .35f));
                }
                // Four ticks divide the bar into fifths.
                for (int i = 1; i < 5; i++) {
                    float marca = barra.xMin + barra.width * i / 5f;
                    Segmento(malla, new Vector2(marca, barra.yMin + 2f), new Vector2(marca, barra.yMax - 2f), 1.4f,
                        new Color32(11, 27, 45, 113));
                }
                if (manaMaximo > 0) {
                    Rect franja = RectPuntos(Punto(r, x, .744f), Punto(r, x + .39f, .772f));
                    Marco(malla, franja, unidad * .008f, new Color32(10, 25, 42, 255), new Color32(7, 17, 34, 255));
                    float resto = franja.width * ManaVisible(lado, barraProgreso) / manaMaximo;
                    if (resto > 0f) {
                        var indicador = new Rect(lado == 0 ? franja.xMin : franja.xMax - resto, franja.yMin, resto, franja.height);
                        Marco(malla, indicador, Mathf.Min(unidad * .007f, resto * .5f), CianMana, new Color32(71, 89, 205, 255));
                    }
                }

                if (!hayDuelo) continue;
                Pose pose = Postura(lado, barraProgreso);
                Vector2 figura = Punto(r, pose.X, pose.Y);
                Vector2 sombra = new Vector2(figura.x, pedestal.y);
                // The shadow shrinks from full size at the resting height (.435) to 63% when the
                // avatar rises to .62 or higher.
                float escalaSombra = Mathf.Lerp(1f, .63f, Mathf.InverseLerp(.435f, .62f, pose.Y));
                Disco(malla, sombra, r.width * .102f * escalaSombra, r.height * .055f * escalaSombra, new Color32(9, 27, 43, (byte)(160f * pose.Opacidad)));
                Anillo(malla, sombra + Vector2.up * 2f, r.width * .105f * escalaSombra, r.height * .065f * escalaSombra, 2f,
                    Alfa(tono, (byte)(154f * pose.Opacidad)));
                Brillo(malla, figura, r.width * .146f, r.height * .192f, Alfa(tono, (byte)(31f * pose.Opacidad)));
                if (tipos[lado] != null)
                    DibujarInsignia(malla, Punto(r, lado == 0 ? .256f : .744f, .094f), unidad, ElementoDe(lado));
            }
        }

        /// <summary>
        /// A small dark plate with a coloured rim and the element's glyph. OnPopulateMesh places it
        /// under the slot's bars at the bottom.
        /// </summary>
        private static void DibujarInsignia(VertexHelper malla, Vector2 centro, float unidad, Elemento elemento) {
            Color32 tono = ColorElemento(elemento);
            float medida = unidad * .037f;
            Disco(malla, centro, medida * 1.28f, medida * .85f, new Color32(10, 27, 50, 245));
            Anillo(malla, centro, medida * 1.28f, medida * .85f, Mathf.Max(1f, unidad * .002f), Alfa(tono, 150));
            switch (elemento) {
                case Elemento.Fuego: Llama(malla, centro - Vector2.up * (medida * .5f), medida * .36f, medida * 1.22f, medida * .3f, 1f); break;
                case Elemento.Rayo: Descarga(malla, centro + new Vector2(-.65f, -.41f) * medida, centro + new Vector2(.64f, .47f) * medida, medida * .44f, medida * .16f, 3, 0f, 1f); break;
                case Elemento.Tierra: Fragmento(malla, centro, medida * .48f, medida * .55f, medida * .16f, 1f); break;
                default: GotaDeAgua(malla, centro, medida * .42f, 1f, 0f); break;
            }
        }

        /// <summary>
        /// Fills the effects mesh. Outside a hit it draws the knockout aftermath or idle particles.
        /// During a hit, each slot may draw a strike, a guard, an impact burst and a heal ring, all
        /// sampled at the same progress.
        /// </summary>
        internal void DibujarGolpes(VertexHelper malla) {
            malla.Clear();
            Rect r = rectTransform.rect;
            if (!hayDuelo || r.width < 1f || r.height < 1f) return;
            float unidad = Mathf.Min(r.width, r.height);
            if (!ResolviendoGolpe) {
                if (nocaut) DibujarNocaut(malla, r, unidad, ProgresoNocaut());
                else if (animaciones) DibujarReposo(malla, r, unidad);
                return;
            }
            float t = Progreso();
            for (int lado = 0; lado < 2; lado++) {
                float signo = lado == 0 ? 1f : -1f;
                Color32 tono = Tono(lado);
                Pose pose = Postura(lado, t);
                Vector2 frente = Punto(r, pose.X, pose.Y);
                // An interrupted Fuerte draws nothing. Special actions send an element, and plain
                // ones leave a trail.
                if (Ataca(lado) && !Interrumpido(lado)) {
                    if (Especial(lado)) DibujarElemento(malla, r, unidad, t, lado, signo, frente);
                    else DibujarEstela(malla, r, unidad, t, lado, signo, tono);
                }
                // The guard arc glows from .02 to .97 and bulges around the moment the opponent's
                // strike lands when it absorbs.
                if (Protege(lado)) {
                    float contacto = Impulso(.02f, .24f, .97f, t);
                    float ataqueRecibido = TiempoAtaque(1 - lado);
                    float abultado = Absorbe(lado) ? Impulso(ataqueRecibido - .025f, ataqueRecibido + .015f, ataqueRecibido + .21f, t) : 0f;
                    Vector2 centroEscudo = frente + Vector2.right * (signo * unidad * .065f);
                    float arco = unidad * (.123f + abultado * .043f);
                    // Slot 1's arcs are rotated by π so they open toward the left, facing the
                    // opponent.
                    float rotacion = lado == 0 ? 0f : Mathf.PI;
                    Brillo(malla, centroEscudo, arco, arco * 1.24f, Alfa(Agua, (byte)(34f * contacto + 36f * abultado)));
                    Arco(malla, centroEscudo, arco, arco * 1.21f, rotacion, 1.04f, unidad * .024f, Alfa(tono, (byte)(61f * contacto + 103f * abultado)));
                    Arco(malla, centroEscudo, arco, arco * 1.21f, rotacion, .94f, unidad * .007f, Alfa(Agua, (byte)(150f * contacto + 72f * abultado)));
                    // An earth special adds an outer arc and four rock shards at angles ±.225 and
                    // ±.675 rad around the guard.
                    if (Especial(lado) && ElementoDe(lado) == Elemento.Tierra) {
                        Arco(malla, centroEscudo, arco * 1.24f, arco * 1.43f, rotacion, 1.22f, unidad * .012f,
                            Alfa(tono, (byte)(168f * contacto + 49f * abultado)));
                        for (int i = 0; i < 4; i++) {
                            float angulo = rotacion + (i - 1.5f) * .45f;
                            Vector2 posicion = centroEscudo + new Vector2(Mathf.Cos(angulo) * .92f, Mathf.Sin(angulo) * 1.1f) * arco;
                            Fragmento(malla, posicion, unidad * .015f, unidad * .02f, unidad * (i % 2 == 0 ? .007f : -.007f), contacto);
                        }
                    }
                }
                if (RecibeImpacto(lado)) DibujarImpacto(malla, r, unidad, t, lado, signo, tono);
                if (curas[lado] > 0) {
                    // The heal ring fades in between .34 and .58 and widens with the round's
                    // progress.
                    float aparece = Impulso(.34f, .58f, 1f, t);
                    Anillo(malla, frente - Vector2.up * (unidad * .104f), unidad * (.088f + t * .052f),
                        unidad * .032f, unidad * .005f, Alfa(Menta, (byte)(126f * aparece)));
                }
            }
        }

        /// <summary>
        /// For each typed slot, draws a breathing ring near the feet and five looping element
        /// particles. The rival's effects scale with entrance progress and add a burst glow, ring
        /// and arc while it enters.
        /// </summary>
        private void DibujarReposo(VertexHelper malla, Rect rect, float unidad) {
            float reloj = Time.unscaledTime;
            for (int lado = 0; lado < 2; lado++) {
                if (tipos[lado] == null) continue;
                Elemento elemento = ElementoDe(lado);
                float entrada = lado == 1 ? ProgresoEntrada() : 1f;
                Vector2 centro = Punto(rect, lado == 0 ? .256f : .744f, .258f);
                Color32 tono = ColorElemento(elemento);
                float onda = Mathf.Sin(reloj * 2.7f + lado * 2.04f);
                Anillo(malla, centro, unidad * (.124f + onda * .011f), unidad * .061f,
                    Mathf.Max(.8f, unidad * .003f), Alfa(tono, (byte)(66f * entrada)));
                for (int i = 0; i < 5; i++) {
                    // Each particle loops from 0 to 1 at its own speed. sin(fase·π) fades it in
                    // and out across its climb.
                    float fase = Mathf.Repeat(reloj * (.22f + i * .022f) + .23f * i + lado * .33f, 1f);
                    // Particles alternate sides of the centre at three spacings.
                    float separacion = (i % 2 == 0 ? -1f : 1f) * (.105f + i % 3 * .018f);
                    Vector2 punto = centro + unidad * new Vector2(separacion * (1f - fase * .2f), .027f + fase * .145f);
                    float luz = Mathf.Sin(fase * Mathf.PI) * .4f * entrada;
                    float medida = unidad * (.005f + i % 3 * .002f);
                    if (elemento == Elemento.Fuego) Llama(malla, punto, medida * .52f, medida * 2.4f, medida * .46f, luz);
                    else if (elemento == Elemento.Tierra) Fragmento(malla, punto, medida * .62f, medida * .76f, 0f, luz);
                    else if (elemento == Elemento.Rayo) Centella(malla, punto, medida, Alfa(tono, (byte)(255f * luz)));
                    else GotaDeAgua(malla, punto, medida, luz, 0f);
                }
                if (entrada < 1f) {
                    float aparece = Impulso(.22f, .65f, 1f, entrada), expande = Suave(.37f, 1f, entrada);
                    Brillo(malla, centro, unidad * .188f, unidad * .174f, Alfa(tono, (byte)(132f * aparece)));
                    Anillo(malla, centro, unidad * Mathf.Lerp(.047f, .206f, expande),
                        unidad * Mathf.Lerp(.018f, .085f, expande), unidad * .008f, Alfa(tono, (byte)(205f * aparece)));
                    Arco(malla, centro - Vector2.up * (unidad * .008f), unidad * (.1f + .17f * expande),
                        unidad * (.041f + .1f * expande), 0f, 1.13f, unidad * .008f, Alfa(tono, (byte)(168f * aparece)));
                }
            }
        }

        /// <summary>
        /// The survivor gets one pulsing ring. The defeated slot leaves a puddle that grows from
        /// .46 to .88 of the knockout tail, with seven droplets splashing outward.
        /// </summary>
        private void DibujarNocaut(VertexHelper malla, Rect rect, float unidad, float t) {
            for (int lado = 0; lado < 2; lado++) {
                Color32 tono = Tono(lado);
                // Called with t = 1 so the hit branch is skipped. Only the X position is used, to
                // centre the ring or puddle.
                Pose pose = Postura(lado, 1f);
                if (vidas[lado] > 0) {
                    float salto = Impulso(.09f, .5f, .89f, t);
                    Vector2 centro = Punto(rect, pose.X, .258f);
                    Anillo(malla, centro, unidad * (.137f + .029f * salto), unidad * .054f,
                        1.8f, Alfa(tono, (byte)(106f + salto * 135f)));
                    continue;
                }
                float charco = Suave(.46f, .88f, t);
                // Before .46 nothing is drawn for the defeated slot.
                if (charco <= 0f) continue;
                Vector2 pie = Punto(rect, pose.X, .235f);
                float ancho = unidad * Mathf.Lerp(.025f, .139f, charco);
                float alto = unidad * Mathf.Lerp(.010f, .032f, charco);
                Disco(malla, pie + Vector2.down * 3f, ancho * 1.04f, alto, new Color32(8, 27, 41, 160));
                Disco(malla, pie, ancho, alto, Alfa(tono, (byte)(157f * charco)));
                Brillo(malla, pie + new Vector2(-.18f * ancho, .16f * alto), ancho * .64f, alto * .64f, Alfa(Agua, (byte)(169f * charco)));
                Anillo(malla, pie, ancho, alto, 1.2f, Alfa(tono, (byte)(204f * charco)));
                float gota = Impulso(.49f, .67f, 1f, t);
                for (int i = 0; i < 7 && gota > .01f; i++) {
                    float columna = i - 3;
                    float avance = Suave(.49f, .95f, t);
                    // Columns -3 to 3 spread apart as avance grows, and droplets rise and fall
                    // with gota.
                    Vector2 posicion = pie + unidad * new Vector2(columna * .055f * avance, (.057f + .015f * (i % 3)) * gota);
                    float radio = unidad * (.008f + i % 2 * .004f) * gota;
                    Disco(malla, posicion, radio, radio * 1.28f, Alfa(Agua, (byte)(230f * gota)));
                }
            }
        }

        /// <summary>
        /// Draws 3 or 4 speed streaks from the pose .12 earlier to the shoulder, plus a fist arc in
        /// front. All scale with a bell that peaks at contact and is gone .12 later.
        /// </summary>
        private void DibujarEstela(VertexHelper malla, Rect rect, float unidad, float t, int lado, float signo, Color32 color) {
            bool fuerte = Potente(lado);
            float finAtaque = TiempoAtaque(lado);
            float fuerza = Impulso(fuerte ? .33f : .1f, finAtaque, finAtaque + .12f, t);
            // Faint frames are skipped to avoid adding near-invisible geometry.
            if (fuerza < .015f) return;
            Pose actual = Postura(lado, t);
            // Sampling an earlier pose gives the motion direction. The clamp at 0 keeps t valid at
            // the start.
            Pose previa = Postura(lado, Mathf.Max(t - .12f, 0f));
            Vector2 frente = Punto(rect, actual.X, actual.Y);
            Vector2 detras = Punto(rect, previa.X, previa.Y);
            int tramos = fuerte ? 4 : 3;
            for (int i = 0; i < tramos; i++) {
                float altura = unidad * (-.059f + i * .027f);
                Vector2 desplazamiento = Vector2.up * altura;
                Vector2 hombro = frente + desplazamiento + Vector2.left * (signo * unidad * (.091f + i * .01f));
                Vector2 origen = Vector2.Lerp(detras, hombro, i * .08f) + desplazamiento;
                Segmento(malla, origen, hombro, unidad * (fuerte ? .024f : .012f) * fuerza,
                    Alfa(color, (byte)(155f * fuerza)));
                Segmento(malla, Vector2.Lerp(origen, hombro, .37f), hombro, unidad * .005f, Alfa(Agua, (byte)(192f * fuerza)));
            }
            Vector2 nudillo = frente + new Vector2(signo * unidad * .106f, unidad * .005f);
            Arco(malla, nudillo, unidad * .075f, unidad * (fuerte ? .141f : .102f),
                lado == 0 ? 0f : Mathf.PI, .89f, unidad * (fuerte ? .019f : .01f), Alfa(color, (byte)(211f * fuerza)));
        }

        /// <summary>
        /// A charge ring under the attacker peaks .21 before arrival. Then the element travels from
        /// 17% to 74% of the way between the muzzle and a point just in front of the opponent.
        /// </summary>
        private void DibujarElemento(VertexHelper malla, Rect rect, float unidad, float t, int lado, float signo, Vector2 centro) {
            Elemento elemento = ElementoDe(lado);
            Color32 tono = ColorElemento(elemento);
            float llegada = TiempoAtaque(lado);
            bool definitiva = acciones[lado] == Accion.Definitiva;
            bool elemental = acciones[lado] == Accion.Elemental;
            float carga = Impulso(.03f, llegada - .21f, llegada, t);
            if (carga > .01f) {
                var marca = new Vector2(centro.x, Punto(rect, .5f, .277f).y);
                Anillo(malla, marca, unidad * (.1f + carga * .07f), unidad * (.043f + carga * .023f),
                    unidad * .006f, Alfa(tono, (byte)((definitiva ? 227 : 149) * carga)));
                if (definitiva) Brillo(malla, marca, unidad * .213f, unidad * .141f, Alfa(tono, (byte)(84f * carga)));
            }

            // The projectile is visible within .26 on either side of arrival, capped at .99 so it
            // fades before the round ends.
            float contacto = Impulso(llegada - .26f, llegada, Mathf.Min(.99f, llegada + .26f), t);
            if (contacto < .02f) return;
            // Size scales by 1.41 for Definitiva, 1.13 for Elemental and .91 for Habilidad.
            float tamano = unidad * (definitiva ? 1.41f : elemental ? 1.13f : .91f);
            float vuelo = Suave(llegada - .22f, llegada + .12f, t);
            Pose rival = Postura(1 - lado, t);
            Vector2 disparo = centro + new Vector2(signo * unidad * .088f, unidad * .017f);
            Vector2 impacto = Punto(rect, rival.X, rival.Y) - Vector2.right * (signo * unidad * .062f);
            Vector2 frente = Vector2.Lerp(disparo, impacto, Mathf.Lerp(.17f, .74f, vuelo));
            Brillo(malla, frente, tamano * .18f, tamano * .16f, Alfa(tono, (byte)((definitiva ? 119 : 73) * contacto)));
            switch (elemento) {
                case Elemento.Fuego: DibujarBrasa(malla, frente, tamano, signo, t, contacto, definitiva); break;
                case Elemento.Rayo:
                    // Lightning is a 5-segment zigzag from muzzle to target, or 7 for Definitiva.
                    // Definitiva adds a second bolt whose clock is negated so its jitter differs.
                    Descarga(malla, disparo + Vector2.up * (tamano * .083f), impacto, tamano * .065f,
                        tamano * (definitiva ? .012f : .008f), definitiva ? 7 : 5, t, contacto);
                    if (definitiva) Descarga(malla, frente + new Vector2(-signo * tamano * .043f, tamano * .206f),
                        impacto - Vector2.up * (tamano * .051f), tamano * .075f, tamano * .008f, 5, -t, contacto);
                    for (int i = 0; i < (definitiva ? 7 : 4); i++) {
                        Vector2 punto = new Vector2(signo * (i % 3 - 1) * .078f, (i % 4 - 1.5f) * .048f) * tamano;
                        Centella(malla, frente + punto * (.4f + vuelo), tamano * (.007f + i % 2 * .005f),
                            Alfa(i % 2 == 0 ? tono : BrilloFuego, (byte)(232f * contacto)));
                    }
                    break;
                case Elemento.Tierra: DibujarTierra(malla, frente, tamano, signo, vuelo, contacto, definitiva); break;
                default:
                    // Water draws 2 or 3 crescents that trail behind and shrink 16% each, plus 4
                    // or 8 droplets.
                    float rotacion = lado == 0 ? 0f : Mathf.PI;
                    int arcos = definitiva ? 3 : 2;
                    for (int i = 0; i < arcos; i++) {
                        Vector2 popa = frente - Vector2.right * (signo * tamano * .046f * i);
                        float escala = 1f - .16f * i;
                        Arco(malla, popa, tamano * .083f * escala, tamano * .159f * escala, rotacion, 1.22f, tamano * .037f * escala, Alfa(tono, (byte)(213f * contacto)));
                        Arco(malla, popa, tamano * .088f * escala, tamano * .167f * escala, rotacion, .98f, tamano * .01f, Alfa(Agua, (byte)(242f * contacto)));
                    }
                    for (int i = 0; i < (definitiva ? 8 : 4); i++) {
                        Vector2 desplazamiento = new Vector2(signo * (.029f + i * .015f), (i % 4 - .8f) * .044f);
                        GotaDeAgua(malla, frente + desplazamiento * tamano * (.65f + vuelo), tamano * (.01f + i % 3 * .004f), contacto,
                            signo * tamano * .006f);
                    }
                    break;
            }
        }

        /// <summary>
        /// Flames are spread across the front and flicker via sin(t·17). Embers loop 2.6 times per
        /// round and fade at both ends of their path.
        /// </summary>
        private static void DibujarBrasa(VertexHelper malla, Vector2 frente, float escala, float signo, float t, float fuerza, bool definitiva) {
            int llamas = definitiva ? 5 : 3;
            for (int i = 0; i < llamas; i++) {
                float vaiven = Mathf.Sin(t * 17f + i * 2.1f) * .016f;
                float altura = .187f + i % 3 * .038f;
                Vector2 desplazamiento = new Vector2(signo * (i - (llamas - 1) * .5f) * .052f, -.092f + vaiven);
                Llama(malla, frente + desplazamiento * escala, escala * (.039f + i % 2 * .009f),
                    escala * altura * (.68f + fuerza * .32f), signo * escala * (.097f + vaiven), fuerza);
            }
            int pavesas = definitiva ? 10 : 6;
            for (int i = 0; i < pavesas; i++) {
                float vida = Mathf.Repeat(t * 2.6f + .17f * i, 1f);
                Vector2 punto = new Vector2(signo * (-.133f + vida * .34f), i % 3 * .047f - .057f + vida * .15f);
                Vector2 centro = frente + escala * punto;
                float tenue = fuerza * Mathf.Sin(vida * Mathf.PI);
                Segmento(malla, centro - new Vector2(signo * .018f, .009f) * escala, centro,
                    escala * (.005f + i % 2 * .003f), Alfa(i % 2 == 0 ? BrilloFuego : ColorElemento(Elemento.Fuego), (byte)(245f * tenue)));
            }
        }

        /// <summary>
        /// Shards grow from 43% to full length as the element flies. Each has a short two-part
        /// crack drawn beneath it.
        /// </summary>
        private static void DibujarTierra(VertexHelper malla, Vector2 frente, float escala, float signo, float avance, float fuerza, bool definitiva) {
            Vector2 raiz = frente - Vector2.up * (escala * .101f);
            int ramas = definitiva ? 5 : 3;
            for (int i = 0; i < ramas; i++) {
                float separacion = (i - (ramas - 1) * .5f) * signo * .056f;
                float largo = escala * (.046f + i % 3 * .024f) * (.43f + avance * .57f);
                Vector2 punta = raiz + new Vector2(separacion, -.022f * (i % 2)) * escala;
                Fragmento(malla, punta + Vector2.up * largo * .78f, escala * .035f, largo, signo * .022f * escala, fuerza);
                Vector2 grieta = punta + new Vector2(separacion * .67f, -.039f) * escala;
                Vector2 extremo = grieta + new Vector2(separacion * .33f, .01f) * escala;
                Color32 tono = Alfa(ColorElemento(Elemento.Tierra), (byte)(150f * fuerza));
                Segmento(malla, punta, grieta, Mathf.Max(1f, escala * .006f), tono);
                Segmento(malla, grieta, extremo, Mathf.Max(1f, escala * .004f), tono);
            }
        }

        /// <summary>
        /// A five-triangle fan from the outline points to an inner core. Red and orange rims shade
        /// into a bright centre, and luz scales every alpha.
        /// </summary>
        private static void Llama(VertexHelper malla, Vector2 pie, float radio, float altura, float sesgo, float luz) {
            Color32 sombra = new Color32(216, 55, 34, (byte)(216f * luz));
            Color32 naranja = new Color32(255, 132, 47, (byte)(248f * luz));
            Color32 nucleo = Alfa(BrilloFuego, (byte)(248f * luz));
            Vector2 izq = pie + new Vector2(-radio, altura * .32f);
            Vector2 der = pie + new Vector2(radio * .82f, altura * .25f);
            Vector2 punta = pie + new Vector2(sesgo, altura);
            Vector2 ascua = pie + new Vector2(sesgo * .74f - radio * .27f, altura * .61f);
            Vector2 centro = pie + new Vector2(sesgo * .32f, altura * .26f);
            Triangulo(malla, pie, izq, centro, sombra, naranja, nucleo);
            Triangulo(malla, izq, ascua, centro, sombra, naranja, nucleo);
            Triangulo(malla, ascua, punta, centro, naranja, sombra, nucleo);
            Triangulo(malla, punta, der, centro, sombra, naranja, nucleo);
            Triangulo(malla, der, pie, centro, naranja, sombra, nucleo);
        }

        /// <summary>
        /// Each segment alternates sides at 1 and -.69 of amplitude, jittered by reloj. The last
        /// segment has no offset, so the bolt ends exactly at fin. Every segment gets a wide glow
        /// and a thin core.
        /// </summary>
        private static void Descarga(VertexHelper malla, Vector2 inicio, Vector2 fin, float amplitud, float grueso, int tramos, float reloj, float luz) {
            Vector2 perpendicular = Vector2.Perpendicular((fin - inicio).normalized);
            Vector2 origen = inicio;
            var amarillo = new Color32(255, 179, 72, (byte)(161f * luz));
            var luminoso = new Color32(255, 251, 207, (byte)(246f * luz));
            for (int i = 1; i <= tramos; i++) {
                float avance = i / (float)tramos;
                float signo = i % 2 == 0 ? -.69f : 1f;
                // Zero on the last segment pins the endpoint.
                float vaiven = i == tramos ? 0f : signo * (.83f + Mathf.Sin(i * 3.4f + reloj * 27f) * .17f);
                Vector2 desvio = Vector2.Lerp(inicio, fin, avance) + perpendicular * (vaiven * amplitud);
                Segmento(malla, origen, desvio, grueso * 2.68f, amarillo);
                Segmento(malla, origen, desvio, grueso, luminoso);
                origen = desvio;
            }
        }

        /// <summary>
        /// A five-triangle fan like Llama, with the north edges lit and the south edges shadowed.
        /// sesgo leans the top point.
        /// </summary>
        private static void Fragmento(VertexHelper malla, Vector2 centro, float radio, float altura, float sesgo, float luz) {
            Color32 sombra = new Color32(111, 67, 55, (byte)(247f * luz));
            Color32 ambar = new Color32(206, 139, 92, (byte)(249f * luz));
            Color32 reborde = new Color32(251, 207, 153, (byte)(250f * luz));
            Vector2 oeste = centro + new Vector2(-radio, -altura * .74f);
            Vector2 sur = centro + new Vector2(-radio * .65f + sesgo * .39f, altura * .73f);
            Vector2 norte = centro + new Vector2(radio * .34f + sesgo, altura);
            Vector2 este = centro + new Vector2(radio, altura * .26f);
            Vector2 sureste = centro + new Vector2(radio * .63f, -altura * .88f);
            Vector2 corazon = centro + new Vector2(radio * .13f, -altura * .095f);
            Triangulo(malla, oeste, sur, corazon, sombra, ambar, ambar);
            Triangulo(malla, sur, norte, corazon, reborde, reborde, ambar);
            Triangulo(malla, norte, este, corazon, reborde, ambar, ambar);
            Triangulo(malla, este, sureste, corazon, ambar, sombra, sombra);
            Triangulo(malla, sureste, oeste, corazon, sombra, ambar, ambar);
        }

        /// <summary>
        /// Four triangles around the centre, with an icy rim and a bright core. sesgo leans the
        /// tip.
        /// </summary>
        private static void GotaDeAgua(VertexHelper malla, Vector2 centro, float radio, float luz, float sesgo) {
            Color32 escarcha = new Color32(58, 176, 230, (byte)(236f * luz));
            Color32 nucleo = Alfa(Agua, (byte)(240f * luz));
            Vector2 oeste = centro + new Vector2(-radio * .74f, -radio * .22f);
            Vector2 norte = centro + new Vector2(sesgo, radio * 1.16f);
            Vector2 este = centro + new Vector2(radio * .62f, -radio * .19f);
            Vector2 sur = centro + Vector2.down * (radio * .79f);
            Triangulo(malla, oeste, norte, centro, escarcha, escarcha, nucleo);
            Triangulo(malla, norte, este, centro, escarcha, escarcha, nucleo);
            Triangulo(malla, este, sur, centro, escarcha, escarcha, nucleo);
            Triangulo(malla, sur, oeste, centro, escarcha, escarcha, nucleo);
        }

        /// <summary>
        /// A plus-shaped spark. The vertical stroke is 1.26 times longer and the width never drops
        /// below .8 px.
        /// </summary>
        private static void Centella(VertexHelper malla, Vector2 centro, float radio, Color32 color) {
            Segmento(malla, centro - Vector2.right * radio, centro + Vector2.right * radio,
                Mathf.Max(.8f, radio * .38f), color);
            Segmento(malla, centro - Vector2.up * (radio * 1.26f), centro + Vector2.up * (radio * 1.26f),
                Mathf.Max(.8f, radio * .38f), color);
        }

        /// <summary>
        /// UVs are all zero, so only the vertex colours set the look.
        /// </summary>
        private static void Triangulo(VertexHelper malla, Vector2 a, Vector2 b, Vector2 c,
            Color32 tintaA, Color32 tintaB, Color32 tintaC) {
            int inicio = malla.currentVertCount;
            malla.AddVert(a, tintaA, Vector2.zero);
            malla.AddVert(b, tintaB, Vector2.zero);
            malla.AddVert(c, tintaC, Vector2.zero);
            malla.AddTriangle(inicio, inicio + 1, inicio + 2);
        }

        /// <summary>
        /// Burst where a strike lands, lasting .4 of the round after arrival. Recoil-only results
        /// use this slot's own attack for timing and element. Other results use the opponent's.
        /// </summary>
        private void DibujarImpacto(VertexHelper malla, Rect rect, float unidad, float t, int lado, float signo, Color32 color) {
            int rival = 1 - lado;
            bool devuelto = retrocesos[lado] > 0 && danos[lado] == 0 && !Absorbe(lado);
            int ataque = devuelto ? lado : rival;
            float llegada = TiempoAtaque(ataque);
            float fase = Mathf.InverseLerp(llegada, llegada + .4f, t);
            if (t < llegada || fase >= 1f) return;
            // The receiver's pose is frozen at the moment of arrival, so the burst stays where the
            // hit landed while the avatar recoils.
            Pose recibe = Postura(lado, llegada);
            bool escudo = Absorbe(lado);
            bool fuerte = Potente(ataque);
            Elemento elemento = Especial(ataque) ? ElementoDe(ataque) : Elemento.Agua;
            // The burst sits .157 units ahead of a guard, .094 for a normal hit and .017 for
            // recoil.
            Vector2 origen = Vector2.right * (signo * unidad * (escudo ? .157f : devuelto ? .017f : .094f));
            Vector2 zona = Punto(rect, recibe.X, recibe.Y) + origen;
            float claridad = 1f - Suave(0f, .86f, fase);
            Color32 tono = escudo ? color : ColorElemento(elemento);
            Brillo(malla, zona, unidad * Mathf.Lerp(.056f, .176f, fase), unidad * Mathf.Lerp(.056f, .176f, fase), Alfa(tono, (byte)(201f * claridad)));
            Anillo(malla, zona, unidad * Mathf.Lerp(.035f, .166f, fase), unidad * Mathf.Lerp(.041f, .16f, fase),
                unidad * .01f * Mathf.Max(.15f, claridad), Alfa(tono, (byte)(205f * claridad)));
            // 14 fragments for Definitiva, 11 for powerful strikes and 7 otherwise.
            int fragmentos = acciones[ataque] == Accion.Definitiva ? 14 : fuerte ? 11 : 7;
            for (int i = 0; i < fragmentos; i++) {
                // Steps of 137.5 degrees scatter the fragments without lining them up.
                float angulo = (i * 137.5f + 47f) * Mathf.Deg2Rad;
                float distancia = .084f + i % 5 * .032f + (fuerte ? .057f : 0f);
                Vector2 direccion = new Vector2(Mathf.Cos(angulo), Mathf.Sin(angulo));
                Vector2 punto = zona + direccion * (unidad * (.016f + distancia * fase));
                // Fire fragments drift upward. The others fall with fase², accelerating.
                punto.y += unidad * (elemento == Elemento.Fuego ? .083f * fase : -.115f * fase * fase);
                float medida = unidad * (.012f + i % 3 * .008f) * Mathf.Lerp(1f, .24f, fase);
                switch (elemento) {
                    case Elemento.Fuego: Llama(malla, punto, medida * .51f, medida * 1.42f, direccion.x * medida, claridad); break;
                    case Elemento.Rayo: Centella(malla, punto, medida, Alfa(i % 3 == 0 ? BrilloFuego : tono, (byte)(231f * claridad))); break;
                    case Elemento.Tierra: Fragmento(malla, punto, medida * .64f, medida, direccion.x * medida * .57f, claridad); break;
                    default: GotaDeAgua(malla, punto, medida, claridad, direccion.x * medida * .62f); break;
                }
            }
        }

        /// <summary>
        /// Approximates an elliptical arc of direccion ± apertura radians with 13 connected
        /// segments.
        /// </summary>
        private static void Arco(VertexHelper malla, Vector2 centro, float radioX, float radioY, float direccion,
            float apertura, float ancho, Color32 color) {
            if (color.a == 0 || ancho <= 0f) return;
            const int tramos = 13;
            float angulo = direccion - apertura;
            Vector2 anterior = centro + new Vector2(Mathf.Cos(angulo) * radioX, Mathf.Sin(angulo) * radioY);
            for (int i = 1; i <= tramos; i++) {
                angulo = direccion + Mathf.Lerp(-apertura, apertura, i / (float)tramos);
                Vector2 actual = centro + new Vector2(Mathf.Cos(angulo) * radioX, Mathf.Sin(angulo) * radioY);
                Segmento(malla, anterior, actual, ancho, color);
                anterior = actual;
            }
        }

        private static Color32 Alfa(Color32 tono, byte alpha) => new Color32(tono.r, tono.g, tono.b, alpha);
        private static Rect RectPuntos(Vector2 a, Vector2 b) => Rect.MinMaxRect(a.x, a.y, b.x, b.y);

        /// <summary>
        /// A cut-corner octagon fanned from its first vertex into six triangles. Bottom vertices
        /// use abajo and top ones arriba, giving a vertical gradient.
        /// </summary>
        private static void Marco(VertexHelper malla, Rect rect, float corte, Color32 arriba, Color32 abajo) {
            int inicio = malla.currentVertCount;
            malla.AddVert(new Vector2(rect.xMin + corte, rect.yMin), abajo, Vector2.zero);
            malla.AddVert(new Vector2(rect.xMax - corte, rect.yMin), abajo, Vector2.zero);
            malla.AddVert(new Vector2(rect.xMax, rect.yMin + corte), abajo, Vector2.zero);
            malla.AddVert(new Vector2(rect.xMax, rect.yMax - corte), arriba, Vector2.zero);
            malla.AddVert(new Vector2(rect.xMax - corte, rect.yMax), arriba, Vector2.zero);
            malla.AddVert(new Vector2(rect.xMin + corte, rect.yMax), arriba, Vector2.zero);
            malla.AddVert(new Vector2(rect.xMin, rect.yMax - corte), arriba, Vector2.zero);
            malla.AddVert(new Vector2(rect.xMin, rect.yMin + corte), abajo, Vector2.zero);
            for (int i = 1; i < 7; i++) malla.AddTriangle(inicio, inicio + i, inicio + i + 1);
        }

        /// <summary>
        /// A quad of the given width around the line. If a equals b, normalized returns zero and
        /// the quad has no area.
        /// </summary>
        private static void Segmento(VertexHelper malla, Vector2 a, Vector2 b, float ancho, Color32 color) {
            if (color.a == 0 || ancho <= 0f) return;
            Vector2 direccion = (b - a).normalized;
            Vector2 mitad = new Vector2(-direccion.y, direccion.x) * (ancho * .5f);
            int inicio = malla.currentVertCount;
            malla.AddVert(a - mitad, color, Vector2.zero); malla.AddVert(b - mitad, color, Vector2.zero);
            malla.AddVert(b + mitad, color, Vector2.zero); malla.AddVert(a + mitad, color, Vector2.zero);
            malla.AddTriangle(inicio, inicio + 1, inicio + 2); malla.AddTriangle(inicio, inicio + 2, inicio + 3);
        }

        private static void Disco(VertexHelper malla, Vector2 centro, float radioX, float radioY, Color32 color)
            => Elipse(malla, centro, radioX, radioY, color, color);

        /// <summary>
        /// Centre colour fading to a transparent rim, giving a soft glow.
        /// </summary>
        private static void Brillo(VertexHelper malla, Vector2 centro, float radioX, float radioY, Color32 color)
            => Elipse(malla, centro, radioX, radioY, color, Alfa(color, 0));

        /// <summary>
        /// A triangle fan from the centre. The first rim point only opens the fan, so triangles
        /// begin at i = 1.
        /// </summary>
        private static void Elipse(VertexHelper malla, Vector2 centro, float radioX, float radioY, Color32 color, Color32 borde) {
            if (color.a == 0 && borde.a == 0) return;
            int inicio = malla.currentVertCount;
            malla.AddVert(centro, color, Vector2.zero);
            for (int i = 0; i < Contorno.Length; i++) {
                Vector2 punto = Contorno[i];
                malla.AddVert(centro + new Vector2(punto.x * radioX, punto.y * radioY), borde, Vector2.zero);
                if (i > 0) malla.AddTriangle(inicio, inicio + i, inicio + i + 1);
            }
        }

        /// <summary>
        /// A strip between the outer ellipse and an inner one shrunk by grosor. The inner radii
        /// floor at 0, so a thick ring becomes a filled shape.
        /// </summary>
        private static void Anillo(VertexHelper malla, Vector2 centro, float radioX, float radioY, float grosor, Color32 color) {
            if (color.a == 0 || grosor <= 0f) return;
            int inicio = malla.currentVertCount;
            float rx2 = Mathf.Max(0f, radioX - grosor), ry2 = Mathf.Max(0f, radioY - grosor);
            for (int i = 0; i < Contorno.Length; i++) {
                float x = Contorno[i].x, y = Contorno[i].y;
                malla.AddVert(centro + new Vector2(x * radioX, y * radioY), color, Vector2.zero);
                malla.AddVert(centro + new Vector2(x * rx2, y * ry2), color, Vector2.zero);
                if (i <= 0) continue;
                int v = inicio + (i - 1) * 2;
                // Two triangles join each pair of consecutive outer/inner vertex pairs.
                malla.AddTriangle(v, v + 2, v + 1); malla.AddTriangle(v + 1, v + 2, v + 3);
            }
        }

        /// <summary>
        /// 28 segments. The 29th point repeats the first to close the loop.
        /// </summary>
        private static Vector2[] DireccionesCirculo() {
            const int tramos = 28;
            Vector2[] puntos = new Vector2[tramos + 1];
            for (int i = 0; i < tramos; i++) {
                float angulo = i * Mathf.PI * 2f / tramos;
                puntos[i] = new Vector2(Mathf.Cos(angulo), Mathf.Sin(angulo));
            }
            puntos[tramos] = puntos[0];
            return puntos;
        }
    }
}
