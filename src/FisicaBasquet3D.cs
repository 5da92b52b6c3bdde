/*
 * Simulates a shot of the ball with a Unity Rigidbody in 3D. Positions from a flat screen pattern
 * (x across a 1000-unit court, y growing downward) are converted into metres local to the `mundo`
 * transform. The constructor builds every static collider (floor, walls, platforms, backboards and
 * segmented rings) and leaves the body kinematic at the start point. `Lanzar` turns a validated
 * aim into a velocity. `PasoFijo` must then run every fixed step: it applies gravity and wind by
 * hand, tests for crossings of the target and of the rival ring, scores through `MarcarCanasta`
 * and ends the shot. `FijarActivo` pauses by snapshotting the body, and `Dispose` frees the shared
 * physics material.
 */
using System;
using UnityEngine;

namespace TaldaLia
{
    // Física 3D del tiro a canasta con rebote en aros, tableros y límites de la cancha.
    internal sealed class FisicaBasquet3D
    {
        // Unidades de pantalla del patrón por cada metro de la escena.
        private const float UnidadesPantallaPorMetro = 100f;
        private const float RadioAro = 0.62f;
        internal const float AnchoAroEstrecho = 106f;
        private const float RadioAroEstrecho = 0.45399997f;
        /// <summary>
        /// Tube radius of each ring segment; `CruzaCanasta` also subtracts it to get the clear
        /// opening.
        /// </summary>
        private const float RadioMetal = 0.045f;
        /// <summary>
        /// Seconds of simulated flight after which a shot ends even if the ball is still moving.
        /// </summary>
        private const float TiempoMaximo = 7f;
        /// <summary>
        /// Countdown length in seconds for the Contrarreloj variant; it only starts falling after
        /// the first shot.
        /// </summary>
        private const int DuracionContrarreloj = 60;
        /// <summary>
        /// In the Rachas variant the game is over once this many misses have been counted.
        /// </summary>
        internal const int LimiteFallosRachas = 3;
        private readonly Transform mundo;
        private readonly Rigidbody cuerpo;
        private readonly PhysicsMaterial rebote;
        private readonly Quaternion reposo;
        private readonly Vector3 aroRival;
        private readonly Vector3 gravedad;
        private readonly GameObject aroNormal;
        private readonly GameObject aroEstrecho;
        /// <summary>
        /// Ball position in court space at the previous fixed step; each crossing test checks the
        /// segment from this point to the current one.
        /// </summary>
        private Vector3 anterior;
        /// <summary>
        /// Pause snapshot in world space, written and restored only by `FijarActivo`.
        /// </summary>
        private Vector3 posicionPausada;
        private Vector3 velocidadPausada;
        private Vector3 giroPausado;
        private Quaternion rotacionPausada;

        /// <summary>
        /// False while paused; `Lanzar` and `PasoFijo` do nothing then, and `PosicionLocal` reads
        /// the snapshot instead of the body.
        /// </summary>
        private bool activo = true;
        private float tiempo;
        private float tiempoQuieto;
        /// <summary>
        /// Flight time at which a shot that has scored is closed, 0.66 s after the ball passed the
        /// ring.
        /// </summary>
        private float finEnceste;
        private double tiempoContrarreloj = DuracionContrarreloj;
        internal const float RadioDiana = 0.64f;
        internal const float GrosorDiana = 0.035f;

        public PuntoTiro Posicion
        {
            get
            {
                // At rest this reports the fixed start point; in flight it inverts `EnCancha`,
                // e.g. local (0.75, 2.5) gives screen (575, 324).
                if (!EnVuelo) return MotorBasquetMovil.Inicio;
                Vector3 punto = PosicionLocal;
                return new PuntoTiro(punto.x * UnidadesPantallaPorMetro + 500f, MotorBasquetMovil.Suelo - punto.y * UnidadesPantallaPorMetro);
            }
        }

        public float Profundidad => EnVuelo ? PosicionLocal.z : 0f;
        public bool EnVuelo { get; private set; }
        public bool Enceste { get; private set; }
        public int Puntos { get; private set; }
        public int Tiros { get; private set; }
        public int PuntosDelTiro { get; private set; }
        public int Racha { get; private set; }
        public int Fallos { get; private set; }
        public VarianteBasquet Variante { get; private set; }
        /// <summary>
        /// Rounds up, so 59.2 s left shows as 60.
        /// </summary>
        public int SegundosRestantes => Mathf.CeilToInt((float)tiempoContrarreloj);
        public bool DianaAtravesada { get; private set; }
        /// <summary>
        /// `Lanzar` has already incremented `Tiros` during a flight, so subtracting one keeps the
        /// same target before and during a shot; e.g. `Tiros` = 6 at rest selects index 1 of the 5
        /// centres.
        /// </summary>
        public Vector3 CentroDiana => CentrosDiana[(EnVuelo ? Tiros - 1 : Tiros) % CentrosDiana.Length];
        public float VientoHorizontal => Variante == VarianteBasquet.Viento ? Vientos[(EnVuelo ? Tiros - 1 : Tiros) % Vientos.Length] : 0f;
        public float AnchoCanasta => Variante == VarianteBasquet.AroEstrecho ? AnchoAroEstrecho : MotorBasquetMovil.AnchoAro;
        /// <summary>
        /// Only true at rest, so the last shot always finishes its flight before the game ends.
        /// </summary>
        public bool Terminado => !EnVuelo && (Variante == VarianteBasquet.Contrarreloj ? tiempoContrarreloj <= 0 :
            Variante == VarianteBasquet.Rachas ? Fallos >= LimiteFallosRachas : Tiros >= MotorBasquetMovil.MaxTiros);
        /// <summary>
        /// Unit normal of the tilted target plane; `CruzaDiana` counts only crossings from its
        /// negative side to its positive side.
        /// </summary>
        internal static readonly Vector3 NormalDiana = new Vector3(0.8f, 0f, -0.6f);
        private Vector3 PosicionLocal => mundo.InverseTransformPoint(activo ? cuerpo.position : posicionPausada);
        private static readonly Vector3[] CentrosDiana =
        {
            new Vector3(0f, 4f, 0f), new Vector3(-.35f, 3.45f, 0f), new Vector3(.35f, 4.45f, 0f),
            new Vector3(.55f, 3.65f, 0f), new Vector3(-.5f, 4.32f, 0f)};
        private static readonly float[] Vientos = {40f, -48f, 58f, -36f};

        public FisicaBasquet3D(Transform mundo, GameObject gota)
        {
            this.mundo = mundo;
            reposo = gota.transform.rotation;
            aroRival = EnCancha(MotorBasquetMovil.AroRival);
            // Gravity of 330 screen units/s² becomes 3.3 m/s² downward in court space, turned into
            // a world direction because the body's own gravity is off.
            gravedad = mundo.TransformDirection(Vector3.down * (MotorBasquetMovil.Gravedad / UnidadesPantallaPorMetro));

            rebote = new PhysicsMaterial("Rebote de la gota")
            {
                bounciness = 0.46f,
                bounceCombine = PhysicsMaterialCombine.Average,
                dynamicFriction = 0.28f,
                staticFriction = 0.38f
            };
            // The body starts kinematic and without collisions, and only `ActivarCuerpo` makes it
            // take part in physics.
            cuerpo = gota.AddComponent<Rigidbody>();
            cuerpo.useGravity = false;
            cuerpo.isKinematic = true;
            cuerpo.detectCollisions = false;
            cuerpo.interpolation = RigidbodyInterpolation.Interpolate;
            cuerpo.angularDamping = 0.35f;

            SphereCollider colision = gota.AddComponent<SphereCollider>();
            colision.radius = 0.24f; // 24 píxeles convertidos como el resto de medidas
            colision.sharedMaterial = rebote;

            // Own ring with its backboard on the −x side, then the rival ring with the board on
            // +x. Both ring sizes are built at the rival spot and only one is active at a time.
            CrearLimites();
            Vector3 aroPropio = EnCancha(MotorBasquetMovil.AroPropio);
            CrearTablero(aroPropio, -1);
            CrearAro(aroPropio, RadioAro, "Aro físico propio");
            CrearTablero(aroRival, 1);
            aroNormal = CrearAro(aroRival, RadioAro, "Aro físico normal");
            aroEstrecho = CrearAro(aroRival, RadioAroEstrecho, "Aro físico estrecho");
            aroEstrecho.SetActive(false);
            PonerEnReposo();
        }

        public bool Lanzar(PuntoTiro origen, float angulo, float potencia)
        {
            // Rejects the shot with no state change while paused, in flight, after the game has
            // ended, for a non-finite origin, or for an angle outside 15–80 or a power outside
            // 20–100.
            if (!activo || EnVuelo || Terminado || float.IsNaN(origen.X) || float.IsNaN(origen.Y) ||
                float.IsInfinity(origen.X) || float.IsInfinity(origen.Y) || angulo < 15f || angulo > 80f ||
                potencia < 20f || potencia > 100f) return false;

            // Keeps the origin on the left half, e.g. X in [24, 476] and Y in [32, 424] with
            // radius 24 and platform height 448.
            origen = ReglasTiroMovil.Acotar(origen, 0, MotorBasquetMovil.Ancho, MotorBasquetMovil.Radio, MotorBasquetMovil.PlataformaIzquierda);
            anterior = EnCancha(origen);
            PuntoTiro velocidad = ReglasTiroMovil.Velocidad(0, angulo, potencia);
            // Screen velocity has y pointing down, so it is negated and divided by 100. At power
            // 50 and 45°, the speed of 470 gives about (3.32, 3.32, 0) m/s.
            Vector3 impulso = new Vector3(velocidad.X, -velocidad.Y, 0f) / UnidadesPantallaPorMetro;
            // El giro se define en la cancha y se convierte al mundo.
            Vector3 giro = mundo.TransformDirection(new Vector3(0.35f, 0.15f, -1.3f));
            ActivarCuerpo(mundo.TransformPoint(anterior), reposo, mundo.TransformDirection(impulso), giro);
            tiempo = finEnceste = tiempoQuieto = 0f;
            Enceste = DianaAtravesada = false;
            PuntosDelTiro = 0;
            EnVuelo = true;
            // A shot is counted at launch, before its result is known.
            Tiros++;
            return true;
        }

        public void PasoFijo()
        {
            if (!activo) return;
            float dt = Time.fixedDeltaTime;
            // The countdown runs only once the first shot has been taken, and it keeps running
            // between shots. Snapping tiny leftovers to 0 lets `Terminado` see the exact value 0.
            if (Variante == VarianteBasquet.Contrarreloj && Tiros > 0 && tiempoContrarreloj > 0)
            {
                tiempoContrarreloj -= dt;
                if (tiempoContrarreloj <= 0.0001) tiempoContrarreloj = 0;
            }
            if (!EnVuelo) return;
            Vector3 actual = PosicionLocal;

            // En precisión se comprueba si la gota atraviesa la diana antes de encestar.
            if (Variante == VarianteBasquet.Precision && !Enceste && !DianaAtravesada)
                DianaAtravesada = CruzaDiana(anterior, actual);

            // The `Enceste` guard makes sure a shot scores at most once even if the ball crosses
            // the plane again.
            if (!Enceste && CruzaCanasta(anterior, actual))
            {
                MarcarCanasta();
                finEnceste = tiempo + 0.66f;
            }

            // A speed below 0.2 m/s (squared 0.04) held for 0.45 s counts as the ball having
            // stopped.
            if (cuerpo.linearVelocity.sqrMagnitude < 0.04f) tiempoQuieto += dt;
            else tiempoQuieto = 0f;

            // Ends the shot when scoring time is up, time runs out, the ball stops, or it falls
            // below the floor or leaves a box wider than the walls.
            if ((Enceste && tiempo >= finEnceste) || tiempo >= TiempoMaximo || tiempoQuieto >= 0.45f ||
                actual.y < -0.55f || Mathf.Abs(actual.x) > 7f || Mathf.Abs(actual.z) > 3.5f)
            {
                // Only Rachas penalises a shot that ended without scoring: the streak resets and a
                // miss is counted.
                if (Variante == VarianteBasquet.Rachas && !Enceste)
                {
                    Racha = 0;
                    Fallos++;
                }
                PonerEnReposo();
            }
            else
            {
                // `anterior` advances only while the flight continues, so the next crossing test
                // starts from this step.
                anterior = actual;
                tiempo += dt;
                // Wind is given in screen units, e.g. 40 becomes 0.4 m/s² along court +x. Gravity
                // and wind are added as acceleration, so mass plays no part.
                Vector3 viento = Vector3.right * (VientoHorizontal / UnidadesPantallaPorMetro);
                cuerpo.AddForce(gravedad + mundo.TransformDirection(viento), ForceMode.Acceleration);
            }
        }

        // Calcula la puntuación sólo una vez cuando el centro cruza hacia abajo el plano del aro.
        private void MarcarCanasta()
        {
            Enceste = true;
            if (Variante == VarianteBasquet.Rachas) Racha++;
            // Precision with the target crossed gives 4 and a narrow ring gives 3. Rachas gives
            // twice the streak capped at 8 (streak 1→2, 2→4, 3→6, 4 or more→8), and any other case
            // gives 2.
            PuntosDelTiro = Variante == VarianteBasquet.Precision && DianaAtravesada ? 4 :
                Variante == VarianteBasquet.AroEstrecho ? 3 :
                Variante == VarianteBasquet.Rachas ? Mathf.Min(8, 2 * Racha) : 2;
            Puntos += PuntosDelTiro;
        }

        public void CambiarVariante(VarianteBasquet variante)
        {
            // Choosing the current variant again keeps the score untouched.
            if (Variante == variante) return;
            Variante = variante;
            Reiniciar();
        }

        /// <summary>
        /// Clears score, counters and the countdown, puts the ball back at rest and enables only
        /// the ring that matches the variant; `Variante` itself is kept.
        /// </summary>
        public void Reiniciar()
        {
            Enceste = DianaAtravesada = false;
            Puntos = Tiros = Racha = Fallos = PuntosDelTiro = 0;
            tiempoContrarreloj = DuracionContrarreloj;
            PonerEnReposo();
            bool estrecho = Variante == VarianteBasquet.AroEstrecho;
            aroNormal.SetActive(!estrecho);
            aroEstrecho.SetActive(estrecho);
        }

        // Pausa y reanuda el vuelo conservando su posición, rotación y velocidades.
        public void FijarActivo(bool activo)
        {
            // Pausing at rest only flips the flag; a snapshot is taken only when a flight is under
            // way.
            if (this.activo == activo) return;
            this.activo = activo;
            if (!EnVuelo) return;
            if (activo) ActivarCuerpo(posicionPausada, rotacionPausada, velocidadPausada, giroPausado);
            else
            {
                posicionPausada = cuerpo.position;
                rotacionPausada = cuerpo.rotation;
                velocidadPausada = cuerpo.linearVelocity;
                giroPausado = cuerpo.angularVelocity;
                FijarCinematico();
            }
        }

        // Comprueba si el centro baja por el plano del aro dentro de su radio interior.
        private bool CruzaCanasta(Vector3 previo, Vector3 actual)
        {
            // Only a downward crossing counts: the previous point must be strictly above the ring
            // plane and the current one at or below it.
            if (previo.y <= aroRival.y || actual.y > aroRival.y) return false;
            // Fraction of the step at which the plane is reached, e.g. 0.1 above and then 0.3
            // below gives 0.25.
            float factor = (previo.y - aroRival.y) / (previo.y - actual.y);
            Vector3 diferencia = Vector3.LerpUnclamped(previo, actual, factor) - aroRival;
            float radio = Variante == VarianteBasquet.AroEstrecho ? RadioAroEstrecho : RadioAro;
            // Subtracting the metal and the 0.24 ball radius leaves 0.335 m for the normal ring
            // and about 0.169 m for the narrow one, so only a clean pass counts.
            float radioInterior = radio - RadioMetal - .24f;
            // Only the horizontal distance from the ring centre matters, since the crossing point
            // lies in the ring plane.
            return diferencia.x * diferencia.x + diferencia.z * diferencia.z <= radioInterior * radioInterior;
        }

        private bool CruzaDiana(Vector3 previo, Vector3 actual)
        {
            if (actual.x <= previo.x) return false; // También excluye los movimientos al retroceder.
            Vector3 centro = CentroDiana;
            float anteriorDistancia = Vector3.Dot(previo - centro, NormalDiana);
            float actualDistancia = Vector3.Dot(actual - centro, NormalDiana);
            // The signed distance must go from negative to zero or positive, which also fixes the
            // direction of travel through the target.
            if (anteriorDistancia >= 0 || actualDistancia < 0) return false;
            float factor = anteriorDistancia / (anteriorDistancia - actualDistancia);
            Vector3 cruce = Vector3.LerpUnclamped(previo, actual, factor);
            Vector3 diferencia = cruce - centro;
            // Clear radius is 0.64 − 0.24 − 0.035 = 0.365 m.
            float radioInterior = RadioDiana - .24f - GrosorDiana;
            return diferencia.sqrMagnitude <= radioInterior * radioInterior;
        }

        /// <summary>
        /// Position and rotation are placed before physics is turned back on. Continuous dynamic
        /// detection keeps a fast ball from passing through thin ring segments.
        /// </summary>
        private void ActivarCuerpo(Vector3 posicion, Quaternion rotacion, Vector3 velocidad, Vector3 giro)
        {
            cuerpo.position = posicion;
            cuerpo.rotation = rotacion;
            cuerpo.isKinematic = false;
            cuerpo.detectCollisions = true;
            cuerpo.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            cuerpo.linearVelocity = velocidad;
            cuerpo.angularVelocity = giro;
        }

        private void FijarCinematico()
        {
            // Detection goes back to discrete before the body turns kinematic, because Unity does
            // not support continuous dynamic detection on kinematic bodies.
            cuerpo.collisionDetectionMode = CollisionDetectionMode.Discrete;
            cuerpo.isKinematic = true;
            cuerpo.detectCollisions = false;
        }

        private void PonerEnReposo()
        {
            // Clearing `EnVuelo` first makes `Posicion`, `Profundidad` and `Terminado` report the
            // rest state.
            EnVuelo = false;
            FijarCinematico();
            cuerpo.position = mundo.TransformPoint(EnCancha(MotorBasquetMovil.Inicio));
            cuerpo.rotation = reposo;
        }

        private static Vector3 EnCancha(PuntoTiro punto)
        {
            // Screen x centred on 500 and y measured up from the floor, in metres; e.g. the rival
            // ring (905, 318) becomes (4.05, 2.56, 0).
            return new Vector3(punto.X - 500f, MotorBasquetMovil.Suelo - punto.Y, 0f) / UnidadesPantallaPorMetro;
        }

        private void CrearLimites()
        {
            // Dimensiones del patio expresadas con las mismas unidades de Unity.
            CrearCaja("Suelo físico", new Vector3(0f, -0.13f, 0f), new Vector3(10.2f, 0.26f, 3.5f));
            // Walls at ±5.1 m line up with screen x 0 and 1000. The floor's top face sits at y =
            // 0, and the front and back limits close the depth at ±1.7 m.
            CrearCaja("Pared izquierda", new Vector3(-5.1f, 2.8f, 0f), new Vector3(0.2f, 5.6f, 3.5f));
            CrearCaja("Pared derecha", new Vector3(5.1f, 2.8f, 0f), new Vector3(0.2f, 5.6f, 3.5f));
            CrearCaja("Límite frontal", new Vector3(0f, 1.45f, -1.7f), new Vector3(10.2f, 2.9f, 0.15f));
            CrearCaja("Límite trasero", new Vector3(0f, 1.45f, 1.7f), new Vector3(10.2f, 2.9f, 0.15f));
            CrearPlataforma(-3.575f, MotorBasquetMovil.PlataformaIzquierda);
            CrearPlataforma(3.575f, MotorBasquetMovil.PlataformaDerecha);
        }

        // Crea la colisión de una tarima a la altura indicada en unidades de pantalla.
        private void CrearPlataforma(float x, float altura)
        {
            // Top face of the platform: for the left height of 448 it is (574 − 448) / 100 = 1.26
            // m, and the box hangs 0.24 m below it.
            float y = (MotorBasquetMovil.Suelo - altura) / UnidadesPantallaPorMetro;
            CrearCaja("Plataforma física", new Vector3(x, y - 0.12f, 0f), new Vector3(2.45f, .24f, 2.5f));
        }

        private void CrearTablero(Vector3 centro, int lado)
        {
            // The board sits 0.68 m to the side of the ring centre, just beyond the 0.62 ring
            // radius, and 0.48 m above it.
            CrearCaja("Tablero físico", centro + new Vector3(lado * .68f, .48f, 0f), new Vector3(.08f, .82f, 1.75f));
        }

        private GameObject CrearAro(Vector3 centro, float radio, string nombre)
        {
            GameObject raiz = CrearColision(nombre, centro);
            // The ring is a 16-sided loop of capsules.
            const int tramos = 16;
            for (int i = 0; i < tramos; i++)
            {
                Vector3 desde = PuntoAro(i, tramos, radio);
                Vector3 hasta = PuntoAro(i + 1, tramos, radio);
                Vector3 direccion = hasta - desde;
                CapsuleCollider tramo = CrearColision("Borde del aro", (desde + hasta) / 2f, raiz.transform).AddComponent<CapsuleCollider>();
                // Capsules lie along local Y by default, so each one is rotated from up onto its
                // chord.
                tramo.transform.localRotation = Quaternion.FromToRotation(Vector3.up, direccion);
                tramo.radius = RadioMetal;
                // Capsule height includes both end caps, so adding two tube radii makes the
                // straight part match the chord and neighbours overlap at the joints.
                tramo.height = direccion.magnitude + 2f * RadioMetal;
                tramo.sharedMaterial = rebote;
            }
            return raiz;
        }

        private static Vector3 PuntoAro(int indice, int total, float radio)
        {
            // Index `total` gives angle 2π, the same point as index 0, which closes the loop.
            float angulo = Mathf.PI * 2f * indice / total;
            return new Vector3(Mathf.Cos(angulo) * radio, 0f, Mathf.Sin(angulo) * radio);
        }

        private void CrearCaja(string nombre, Vector3 centro, Vector3 tamano)
        {
            BoxCollider caja = CrearColision(nombre, centro).AddComponent<BoxCollider>();
            caja.size = tamano;
            caja.sharedMaterial = rebote;
        }

        private GameObject CrearColision(string nombre, Vector3 centro, Transform padre = null)
        {
            GameObject objeto = new GameObject(nombre);
            objeto.layer = mundo.gameObject.layer;
            // Local placement keeps `centro` in court coordinates under `mundo` or the given
            // parent.
            objeto.transform.SetParent(padre != null ? padre : mundo, false);
            objeto.transform.localPosition = centro;
            return objeto;
        }

        public void Dispose()
        {
            // Only the shared material made in the constructor is destroyed here; the collider
            // objects stay under `mundo`.
            UnityEngine.Object.Destroy(rebote);
        }
    }
}
