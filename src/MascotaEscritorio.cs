/*
 * Runs a floating desktop droplet. MascotaEscritorio hides the main window and canvas and shows
 * the sprite in its own Win32 window. Each Update feeds the mouse into FisicaMascotaEscritorio,
 * takes a PoseGotita from RitmoGotita and redraws through ImagenMascotaFlotante. Window messages
 * reach Recibir, which only sets flags for Update to act on. Once an action is chosen, drawing
 * fails or the client reports a lock, Restaurar brings back the main window and settings before
 * quitting or navigating. RitmoGotita is a clock-driven state machine for blinks, greetings,
 * stroke reactions and idle scenes; OndulacionGotita ripples a UI quad during strokes and morph
 * scenes.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TaldaLia
{
    /// <summary>
    /// Added to the owner by Activar; lives until an action ends it, and Restaurar must run before
    /// it is gone.
    /// </summary>
    internal sealed class MascotaEscritorio : MonoBehaviour
    {
        /// <summary>
        /// Handle of the main window; zero means none was found and Preparar gives up.
        /// </summary>
        System.IntPtr principal;
        VentanaMascotaWin32 ventana;
        ImagenMascotaFlotante imagen;
        FisicaMascotaEscritorio fisica;
        RopaMascotaFlotante ropa;
        RitmoGotita ritmo;
        Vector2 cursorCaricia;
        GameObject lienzo;
        ClienteAula cliente;
        System.Action<AccionMascotaEscritorio> navegar;
        /// <summary>
        /// The saved values are written back by Restaurar only while principalOculta is true.
        /// cerrando makes it skip restoring the canvas and main window.
        /// </summary>
        bool corriendoAntes, lienzoActivo, principalOculta, cerrando;
        int fpsAntes, sincAntes;
        /// <summary>
        /// Press state. Recibir sets presionado and soltar, and Update turns them into drag, throw
        /// or menu.
        /// </summary>
        bool presionado, arrastrando, soltar, mostrarMenu;
        Vector2 distanciaAlCursor, cursorAnterior, impulso, puntoPresion, puntoSoltar, puntoMenu;
        /// <summary>
        /// Clock times from Time.unscaledTime. Setting proximoDibujo to 0 forces a redraw on the
        /// next Update.
        /// </summary>
        float revisarArea, proximoDibujo, umbralArrastre;
        /// <summary>
        /// Pending action chosen from the menu, a window message or a failed draw; Update acts on
        /// it when it is not Ninguna.
        /// </summary>
        AccionMascotaEscritorio accion;

        internal static bool Disponible => true;

        internal static void Activar(Transform propietario, GameObject lienzoPrincipal, Sprite gota, ClienteAula cliente, System.Action<AccionMascotaEscritorio> navegar)
        {
            // A lock notice on the client blocks the pet from starting at all.
            if (propietario == null || lienzoPrincipal == null || gota == null || cliente == null || cliente.AvisoBloqueoAula != null) return;
            // At most one pet per owner; a second call is ignored.
            if (propietario.GetComponent<MascotaEscritorio>() != null) return;
            MascotaEscritorio mascota = propietario.gameObject.AddComponent<MascotaEscritorio>();
            // On failure the component is destroyed, so OnDestroy runs Restaurar and disposes any
            // window or clothing already built. Settings are untouched because principalOculta is
            // still false.
            if (!mascota.Preparar(lienzoPrincipal, gota, cliente, navegar)) Destroy(mascota);
        }

        /// <summary>
        /// Builds the helpers, opens and draws the floating window, and only then hides the main
        /// canvas and window. Returns false if any step fails.
        /// </summary>
        bool Preparar(GameObject lienzoPrincipal, Sprite arte, ClienteAula cliente, System.Action<AccionMascotaEscritorio> navegar)
        {
            this.cliente = cliente; this.navegar = navegar;
            lienzo = lienzoPrincipal;
            principal = VentanaMascotaWin32.ObtenerPrincipal();
            if (principal == System.IntPtr.Zero) return false;
            if (Bloqueada()) return false;
            try
            {
                float escala = VentanaMascotaWin32.Escala(principal);
                // Drag threshold in screen pixels, at least 6: a scale of 1.5 gives 10.5, a scale
                // of 0.5 gives 6.
                umbralArrastre = Mathf.Max(6f, 7f * escala);
                imagen = new ImagenMascotaFlotante(arte, escala);
                cursorCaricia = VentanaMascotaWin32.Cursor();
                // The physics starts inside the area that holds the cursor.
                fisica = new FisicaMascotaEscritorio(VentanaMascotaWin32.Area(cursorCaricia), escala);
                ropa = new RopaMascotaFlotante(transform);
                ritmo = new RitmoGotita(Time.unscaledTime);
                ventana = new VentanaMascotaWin32(imagen.Ancho, imagen.Alto);
                // Short-circuit order: the window must exist before the first frame is drawn, and
                // be drawn before it is shown.
                if (!ventana.Crear(Recibir) || !Dibujar() || !ventana.MostrarSinActivar())
                {
                    Debug.LogWarning("Windows no pudo abrir la gotita flotante.");
                    return false;
                }
                // The saved values are read only after the window is up, so a failed start leaves
                // everything as it was.
                lienzoActivo = lienzo.activeSelf;
                lienzo.SetActive(false);
                corriendoAntes = Application.runInBackground;
                fpsAntes = Application.targetFrameRate;
                sincAntes = QualitySettings.vSyncCount;
                // Runs in the background without vsync at 60 fps, so the pet keeps animating while
                // the hidden main window has no focus.
                Application.runInBackground = true; Application.targetFrameRate = 60; QualitySettings.vSyncCount = 0;
                // Set before hiding so that Restaurar knows the settings and the main window must
                // come back.
                principalOculta = true;
                VentanaMascotaWin32.OcultarPrincipal(principal);
                return true;
            }
            catch (System.Exception error)
            {
                Debug.LogWarning("Windows no pudo preparar la gotita flotante: " + error.Message);
                return false;
            }
        }

        /// <summary>
        /// Called by the window for each message. It only records intent; Update does the work.
        /// </summary>
        void Recibir(uint mensaje, Vector2 cursor)
        {
            // Message 16 asks to return to the app, the same as choosing Abrir.
            if (mensaje == 16) accion = AccionMascotaEscritorio.Abrir;
            else if (mensaje == 517)
            {
                // Message 517 opens the menu only over the visible body.
                if (imagen.PuntoTocable(cursor)) PedirMenu(cursor);
            }
            else if (mensaje == 513)
            {
                // Message 513 starts a press only over the body and only while no menu is pending.
                if (mostrarMenu || !imagen.PuntoTocable(cursor)) return;
                ritmo.Interactuar(Time.unscaledTime);
                ReiniciarCaricia();
                presionado = true; arrastrando = soltar = false;
                puntoPresion = cursorAnterior = cursor;
                // Keeps the grab offset so the body does not jump to the cursor while dragged.
                distanciaAlCursor = cursor - fisica.Posicion; impulso = Vector2.zero;
                // Captures the pointer so moves and releases still count off the window.
                ventana.CapturarPuntero(); proximoDibujo = 0f;
            }
            else if (mensaje == 514 && presionado)
            {
                // Message 514 keeps the release point; Update finishes the press there on its next
                // run.
                puntoSoltar = cursor;
                soltar = true;
            }
        }
        /// <summary>
        /// Clears any press, greets, and defers the menu to Update.
        /// </summary>
        void PedirMenu(Vector2 punto)
        {
            CancelarPulsacion();
            ReiniciarCaricia();
            ritmo.Saludar(Time.unscaledTime);
            puntoMenu = punto; mostrarMenu = true;
            proximoDibujo = 0f;
        }
        void CancelarPulsacion() { soltar = arrastrando = presionado = false; ventana?.SoltarPuntero(); }
        /// <summary>
        /// A missing client counts as locked, which Update turns into Abrir.
        /// </summary>
        bool Bloqueada() => cliente == null || cliente.AvisoBloqueoAula != null;

        void Update()
        {
            // Once Restaurar has run, nothing more happens until the component is destroyed.
            if (!principalOculta) return;
            if (mostrarMenu)
            {
                mostrarMenu = false;
                // The menu opens from Update, not from the message handler; its choice becomes the
                // pending action.
                if (!Bloqueada()) accion = ventana.MostrarAcciones(puntoMenu);
            }
            if (accion != AccionMascotaEscritorio.Ninguna || Bloqueada())
            {
                // A lock overrides any chosen action and sends the user back with Abrir.
                AccionMascotaEscritorio ejecutar = Bloqueada() ? AccionMascotaEscritorio.Abrir : accion;
                cerrando = ejecutar == AccionMascotaEscritorio.Salir;
                // Restaurar runs before quitting or navigating, so the main window and canvas are
                // back before the handler runs. When cerrando is true, Restaurar brings back only
                // the settings. Destroy then triggers OnDestroy, which calls Restaurar again; that
                // second call only clears the press flags, because ventana is null and
                // principalOculta is false.
                Restaurar();
                if (cerrando) Application.Quit();
                else if (ejecutar != AccionMascotaEscritorio.Ninguna) navegar?.Invoke(ejecutar);
                Destroy(this);
                return;
            }

            float ahora = Time.unscaledTime;
            // Clamped step: 2 ms to 100 ms, so a long stall cannot make a huge physics jump.
            float paso = Mathf.Clamp(Time.unscaledDeltaTime, 0.002f, 0.1f);
            bool permitida = AnimacionGotitaInicio.Permitida(cliente);
            if (presionado)
            {
                // Once released, the saved release point is used instead of the live cursor.
                Vector2 cursor = soltar ? puntoSoltar : VentanaMascotaWin32.Cursor();
                // Compares squared distances, avoiding a square root; a press counts as a drag
                // after moving umbralArrastre pixels.
                if (!arrastrando && (cursor - puntoPresion).sqrMagnitude >= umbralArrastre * umbralArrastre) arrastrando = true;
                if (arrastrando)
                {
                    // Re-reads the area under the cursor, so the pet can be dragged onto another
                    // area.
                    fisica.AjustarArea(VentanaMascotaWin32.Area(cursor));
                    Vector2 muestra = (cursor - cursorAnterior) / paso;
                    // Exponential smoothing of cursor speed: at a step of 1/60 s the weight is 1 -
                    // exp(-0.467) ≈ 0.37 toward the newest sample.
                    impulso = Vector2.Lerp(impulso, muestra, 1f - Mathf.Exp(-28f * paso));
                    fisica.Arrastrar(cursor - distanciaAlCursor, impulso, permitida);
                    cursorAnterior = cursor;
                }
                // Also ends the press when the button is no longer down, even if no release
                // message arrived.
                if (soltar || !VentanaMascotaWin32.Presionado)
                {
                    // A drag ends in a throw with the smoothed speed, or with none when animation
                    // is not allowed.
                    if (arrastrando) fisica.Soltar(permitida ? impulso : Vector2.zero);
                    else if (imagen.PuntoTocable(cursor)) PedirMenu(cursor);
                    CancelarPulsacion();
                }
            }
            else
            {
                // When idle, the area under the pet is checked again every 0.75 s.
                if (ahora >= revisarArea) { fisica.AjustarArea(VentanaMascotaWin32.Area(fisica.Posicion)); revisarArea = ahora + 0.75f; }
                fisica.Avanzar(paso, permitida);
            }
            // Busy while dragged, flying, or still in the splash after landing.
            bool ocupada = arrastrando || fisica.EnVuelo || fisica.EdadSalpicadura < FisicaMascotaEscritorio.DuracionSalpicadura;
            if (permitida && !presionado && !mostrarMenu && !ocupada) RevisarCaricia(ahora);
            else ReiniciarCaricia();
            // Pressing or being busy gives the surprised pose and resets the idle timer.
            pose = ritmo.Actualizar(ahora, permitida, presionado || ocupada);
            if (ahora >= proximoDibujo)
            {
                bool rapido = arrastrando || fisica.EnVuelo || pose.Escena == EscenaGotita.Caricia;
                // Redraws at about 60 fps while moving or stroked, otherwise at about 30 fps.
                proximoDibujo = ahora + (rapido ? 0.016666668f : 0.033333335f);
                // A failed draw leads back to the app on the next Update.
                if (!Dibujar()) accion = AccionMascotaEscritorio.Abrir;
            }
        }
        readonly CariciaGotita caricia = new CariciaGotita();
        /// <summary>
        /// Last pose from RitmoGotita; Dibujar uses it, so it must be set before drawing.
        /// </summary>
        PoseGotita pose = PoseGotita.Neutra;
        /// <summary>
        /// Lets the user stroke the pet by moving the cursor over its body with no mouse button
        /// down.
        /// </summary>
        void RevisarCaricia(float ahora)
        {
            Vector2 cursor = VentanaMascotaWin32.Cursor();
            // Compared with the last sample, so a still cursor does not count as stroking.
            bool movido = cursor != cursorCaricia;
            cursorCaricia = cursor;
            // Resets the stroke if the cursor is off the body, a button is held, or the window
            // does not hold the cursor.
            if (!(imagen.PuntoSobreCuerpo(cursor, out Vector2 punto) && !VentanaMascotaWin32.BotonPulsado) || !ventana.TieneCursor(cursor))
            {
                caricia.Reiniciar();
                return;
            }
            if (!movido) return;
            // The side of the stroke is the sign of punto.x*2-1, so it flips at punto.x = 0.5.
            if (caricia.Mover(punto, ahora)) { ritmo.Acariciar(ahora, punto.x * 2f - 1f); proximoDibujo = 0f; }
        }
        /// <summary>
        /// Re-sampling the cursor means the first move after a reset compares against a fresh
        /// position.
        /// </summary>
        void ReiniciarCaricia() { caricia.Reiniciar(); cursorCaricia = VentanaMascotaWin32.Cursor(); }

        /// <summary>
        /// Clothing and image follow the client state and physics; false from Presentar means the
        /// frame could not be shown.
        /// </summary>
        bool Dibujar()
        {
            ropa.Actualizar(cliente.Estado);
            imagen.Actualizar(fisica, ropa, pose);
            return ventana.Presentar(imagen.Pixeles, imagen.Origen(fisica.Posicion));
        }
        /// <summary>
        /// During application quit Restaurar restores only the settings.
        /// </summary>
        void OnApplicationQuit() => cerrando = true;
        void OnDestroy() => Restaurar();
        /// <summary>
        /// Safe to call more than once; the second call only releases the press, as ventana and
        /// ropa are already null.
        /// </summary>
        void Restaurar()
        {
            CancelarPulsacion();
            // The pointer is released before the window is disposed.
            ventana?.Dispose(); ventana = null; ropa?.Dispose(); ropa = null;
            if (!principalOculta) return;
            principalOculta = false;
            Application.runInBackground = corriendoAntes; Application.targetFrameRate = fpsAntes; QualitySettings.vSyncCount = sincAntes;
            // When quitting, the canvas and main window are left hidden.
            if (cerrando) return;
            if (lienzo != null) lienzo.SetActive(lienzoActivo);
            VentanaMascotaWin32.RestaurarPrincipal(principal);
        }
    }

    /// <summary>
    /// UI mesh effect that replaces a single quad with a grid and sways part of it while a stroke
    /// or morph scene plays.
    /// </summary>
    internal sealed class OndulacionGotita : BaseMeshEffect
    {
        /// <summary>
        /// 12 divisions give 13×13 = 169 vertices and 288 triangles.
        /// </summary>
        const int Divisiones = 12;
        float fuerza, fase, direccion;
        internal void Mostrar(PoseGotita pose)
        {
            // A stroke uses full opacity as strength, morphing uses three quarters, and every
            // other scene uses none.
            float objetivo = pose.Escena switch
            {
                EscenaGotita.Caricia => pose.Opacidad,
                EscenaGotita.Morfear => pose.Opacidad * 0.75f,
                _ => 0f
            };
            // Skips the mesh rebuild while idle; a call whose target is zero still runs once when
            // strength was above zero, so the sway is cleared.
            if (objetivo <= 0.001f && fuerza <= 0.001f) return;
            fuerza = objetivo;
            // A fast phase (13 per second) for a stroke, a slow one (2.8) for morphing.
            fase = pose.Tiempo * (pose.Escena == EscenaGotita.Caricia ? 13 : 2.8f);
            direccion = pose.Escena == EscenaGotita.Caricia ? pose.Direccion : 1f;
            graphic.SetVerticesDirty();
        }
        public override void ModifyMesh(VertexHelper malla)
        {
            // Works only on a quad of four vertices; any other mesh is left as it is.
            if (!IsActive() || fuerza <= 0.001f || malla.currentVertCount != 4) return;
            UIVertex a = UIVertex.simpleVert, b = UIVertex.simpleVert;
            // Vertices 0 and 2 are taken as opposite corners; width and height come from their
            // difference.
            malla.PopulateUIVertex(ref a, 0); malla.PopulateUIVertex(ref b, 2);
            float ancho = b.position.x - a.position.x, alto = b.position.y - a.position.y;
            malla.Clear();
            for (int fila = 0; fila <= Divisiones; fila++)
            {
                float v = (float)fila / Divisiones;
                // Rows with v under 0.55 stay still; the sway rises smoothly to full at v = 0.79.
                float zona = Mathf.SmoothStep(0f, 1f, (v - 0.55f) / 0.24f) * fuerza;
                for (int columna = 0; columna <= Divisiones; columna++)
                {
                    float u = (float)columna / Divisiones;
                    // The wave travels along v; direccion tilts it along u, so a stroke from the
                    // other side mirrors it.
                    float vaiven = Mathf.Sin(fase - v * 10.5f + u * direccion * 3.6f) * zona;
                    UIVertex vertice = a;
                    vertice.position.x += ancho * (u + direccion * 0.035f * vaiven);
                    // The vertical shift is scaled by sin(u·π), so the left and right edges do not
                    // move up or down.
                    vertice.position.y += alto * (v + 0.022f * Mathf.Sin(u * Mathf.PI) * vaiven);
                    vertice.uv0.x = Mathf.Lerp(a.uv0.x, b.uv0.x, u);
                    vertice.uv0.y = Mathf.Lerp(a.uv0.y, b.uv0.y, v);
                    malla.AddVert(vertice);
                    // Each vertex is added before its triangles, so the indices below already
                    // exist.
                    if (fila == 0 || columna == 0) continue;
                    int indice = fila * (Divisiones + 1) + columna;
                    // Two triangles per cell: at row 1, column 1 the index is 14, giving (0,13,14)
                    // and (14,1,0).
                    malla.AddTriangle(indice - Divisiones - 2, indice - 1, indice);
                    malla.AddTriangle(indice, indice - Divisiones - 1, indice - Divisiones - 2);
                }
            }
        }
    }

    /// <summary>
    /// Pose offsets from the rest state, read by the image and by OndulacionGotita.
    /// </summary>
    internal struct PoseGotita
    {
        internal Vector2 Desplazamiento, Escala; internal float Giro, Opacidad, Tiempo, Direccion;
        internal GestoGotita Gesto;
        internal EscenaGotita Escena;
        /// <summary>
        /// Neutral pose: scale 1 and every other field left at its default.
        /// </summary>
        internal static PoseGotita Neutra => new PoseGotita { Escala = Vector2.one };
    }

    /// <summary>
    /// Chooses the pose on each frame from the clock: blinks, a greeting, a stroke, or after 300 s
    /// of no interaction a fixed sequence of scenes.
    /// </summary>
    internal sealed class RitmoGotita
    {
        internal const float EsperaDeReposo = 300f;
        const float IntervaloEntreEscenas = 24f;
        const float DuracionParpadeo = .2f;
        const float DuracionCaricia = .94f;
        int indiceEscena;
        /// <summary>
        /// Times start as negative infinity, so their progress comes out as +infinity and the
        /// effect stays off.
        /// </summary>
        float proximaEscena, proximoParpadeo, parpadeo, comienzo, duracion, saludoDesde, cariciaDesde, direccionCaricia;
        EscenaGotita escena;
        readonly System.Random azar = new System.Random();
        /// <summary>
        /// Scenes play in this order and wrap around; Interactuar never resets the index, so the
        /// sequence carries on after each interruption.
        /// </summary>
        static readonly EscenaGotita[] Escenas = { EscenaGotita.Leer, EscenaGotita.Graficar, EscenaGotita.Estirar, EscenaGotita.Teclear, EscenaGotita.Dormitar, EscenaGotita.Depurar, EscenaGotita.Bostezar, EscenaGotita.Mirar, EscenaGotita.Robot, EscenaGotita.Burbujas, EscenaGotita.Pensar, EscenaGotita.Contar, EscenaGotita.OrdenarBloques, EscenaGotita.Respirar, EscenaGotita.RevisarCodigo, EscenaGotita.Equilibrio, EscenaGotita.EstirarBrazos, EscenaGotita.Morfear };
        internal RitmoGotita(float ahora) { proximoParpadeo = ahora + 2.8f; cariciaDesde = saludoDesde = parpadeo = float.NegativeInfinity; Interactuar(ahora); }
        /// <summary>
        /// Any interaction pushes the next scene 300 s away and stops the current one.
        /// </summary>
        internal void Interactuar(float ahora) { proximaEscena = ahora + EsperaDeReposo; escena = EscenaGotita.Ninguna; }
        internal void Saludar(float ahora)
        {
            // A greeting cancels a running stroke reaction.
            Interactuar(ahora); saludoDesde = ahora; cariciaDesde = float.NegativeInfinity;
        }
        internal void Acariciar(float ahora, float direccion)
        {
            Interactuar(ahora);
            cariciaDesde = ahora; saludoDesde = float.NegativeInfinity;
            // Only the sign is kept, so the reaction always has the same size on either side.
            direccionCaricia = Mathf.Sign(direccion);
        }
        internal PoseGotita Actualizar(float ahora, bool permitido, bool ocupado = false)
        {
            PoseGotita pose = PoseGotita.Neutra;
            // While animation is not allowed, all timers reset and the pose stays neutral; the
            // next blink comes 2.8 s later.
            if (!permitido)
            {
                Interactuar(ahora); parpadeo = cariciaDesde = saludoDesde = float.NegativeInfinity;
                proximoParpadeo = ahora + 2.8f;
                return pose;
            }
            if (ocupado)
            {
                Interactuar(ahora); cariciaDesde = saludoDesde = float.NegativeInfinity;
                pose.Gesto = GestoGotita.Sorprendida;
                return pose;
            }
            // Next blink is 2.8 to 6.5 s after this one, picked at random.
            if (ahora >= proximoParpadeo)
            {
                parpadeo = ahora;
                proximoParpadeo = ahora + Mathf.Lerp(2.8f, 6.5f, (float)azar.NextDouble());
            }
            float progresoParpadeo = (ahora - parpadeo) / DuracionParpadeo;
            // A blink lasts 0.2 s: half-closed between 26% and 74% of it, closed at the start and
            // end.
            if (progresoParpadeo < 1f) pose.Gesto = progresoParpadeo > .26f && progresoParpadeo < .74f ? GestoGotita.Entrecierra : GestoGotita.Cierra;
            float mimo = ahora - cariciaDesde;
            // A stroke reaction (0.94 s) beats the greeting and scenes, but keeps any blink
            // gesture only until DibujarCaricia overwrites it.
            if (mimo >= 0f && mimo < DuracionCaricia) { DibujarCaricia(mimo, ref pose); return pose; }
            // Greeting lasts 0.82 s: a single sine hump that lifts, stretches and tilts the body.
            float saludo = (ahora - saludoDesde) / .82f;
            if (saludo >= 0f && saludo < 1f)
            {
                float senal = Mathf.Sin(saludo * Mathf.PI);
                pose.Desplazamiento.y = senal * 12f; pose.Escala = new Vector2(1f - senal * .045f, 1f + senal * .075f);
                pose.Giro = -3.5f * senal; pose.Gesto = GestoGotita.Alegre; return pose;
            }
            if (escena != EscenaGotita.Ninguna && ahora - comienzo >= duracion)
            {
                // The gap counts from the scheduled end: a 17 s scene starting at 300 ends at 317,
                // and the next starts at 341.
                escena = EscenaGotita.Ninguna; proximaEscena = comienzo + duracion + IntervaloEntreEscenas;
            }
            if (escena == EscenaGotita.Ninguna && ahora >= proximaEscena)
            {
                escena = Escenas[indiceEscena]; indiceEscena = (indiceEscena + 1) % Escenas.Length; comienzo = ahora;
                // Dormitar lasts 25 s, Bostezar 9 s, Morfear and EstirarBrazos 12 s, every other
                // scene 17 s.
                duracion = escena switch { EscenaGotita.Dormitar => 25f, EscenaGotita.Bostezar => 9f, EscenaGotita.Morfear or EscenaGotita.EstirarBrazos => 12f, _ => 17f };
            }
            if (escena != EscenaGotita.Ninguna) DibujarEscena(ahora - comienzo, ref pose);
            return pose;
        }
        void DibujarCaricia(float paso, ref PoseGotita pose)
        {
            // Rises over 0.12 s and falls from 0.24 s over 0.70 s, reaching zero right at
            // DuracionCaricia.
            float acercamiento = Mathf.SmoothStep(0f, 1f, paso / .12f) * Mathf.SmoothStep(1f, 0f, (paso - .24f) / .70f);
            // Damped wobble at 23 rad/s that fades with exp(-5.5t).
            float vaiven = Mathf.Sin(paso * 23f) * Mathf.Exp(-5.5f * paso);
            float resorte = acercamiento * .068f + vaiven * .041f;
            pose.Desplazamiento = new Vector2(direccionCaricia * (4f * acercamiento + 2.5f * vaiven), 4.7f * acercamiento + 2.2f * vaiven);
            pose.Giro = -direccionCaricia * (6.4f * acercamiento + 3.2f * vaiven);
            // Widens as it shortens, keeping the body's area roughly the same.
            pose.Escala = new Vector2(1f + resorte, 1f - resorte * .78f);
            pose.Escena = EscenaGotita.Caricia; pose.Gesto = paso < .78f ? GestoGotita.Mimada : GestoGotita.Cierra;
            // Opacity drives OndulacionGotita: up over 0.09 s, down from 0.50 to 0.94 s.
            pose.Opacidad = Mathf.SmoothStep(0f, 1f, paso / .09f) * Mathf.SmoothStep(1f, 0f, (paso - .50f) / .44f);
            pose.Tiempo = paso; pose.Direccion = direccionCaricia;
        }
        void DibujarEscena(float paso, ref PoseGotita pose)
        {
            // Strength fades in over 0.8 s and out over the last 1.6 s: in a 9 s yawn at 8.2 s,
            // (9-8.2)/1.6 = 0.5 gives an out-factor of 0.5.
            float ingreso = Mathf.SmoothStep(0f, 1f, paso / .8f), salida = Mathf.SmoothStep(0f, 1f, (duracion - paso) / 1.6f), fuerza = ingreso * salida;
            float vaiven = Mathf.Sin(paso * .8f) * fuerza;
            // Opacity set to strength lets OndulacionGotita ripple during Morfear.
            pose.Opacidad = fuerza; pose.Tiempo = paso; pose.Escena = escena;
            switch (escena)
            {
                case EscenaGotita.Dormitar:
                    // Sleeping and yawning overwrite any blink gesture; most other scenes set one
                    // only when the blink left none.
                    pose.Gesto = fuerza > .25f ? GestoGotita.Dormida : GestoGotita.Cierra;
                    pose.Escala = new Vector2(1f + .05f * fuerza, 1f - .08f * fuerza); pose.Desplazamiento.y = -3f * fuerza; pose.Giro = vaiven * 2.5f;
                    break;
                case EscenaGotita.Bostezar:
                    pose.Gesto = fuerza > .35f ? GestoGotita.Boca : GestoGotita.Cierra;
                    pose.Escala = new Vector2(1f + .055f * fuerza, 1f - .04f * fuerza); pose.Giro = -4f * fuerza;
                    break;
                case EscenaGotita.Estirar:
                    pose.Escala = new Vector2(1f - .09f * fuerza, 1f + .13f * fuerza); pose.Desplazamiento.y = 4f * fuerza; pose.Giro = vaiven * 1.6f;
                    break;
                case EscenaGotita.Mirar:
                    pose.Gesto = vaiven > .12f ? GestoGotita.MiraDerecha : vaiven < -.12f ? GestoGotita.MiraIzquierda : pose.Gesto;
                    pose.Giro = vaiven * 4f; pose.Desplazamiento.x = vaiven * 3f;
                    break;
                case EscenaGotita.Leer:
                    // Every 4.6 s: looks left for the first 2 s, then right.
                    float alterna = Mathf.Repeat(paso, 4.6f);
                    pose.Giro = vaiven * 2f - 1.4f * fuerza;
                    pose.Desplazamiento.y = (3f + Mathf.Sin(paso * 1.9f)) * fuerza;
                    if (pose.Gesto == GestoGotita.Ninguna && fuerza > .35f) pose.Gesto = alterna < 2f ? GestoGotita.MiraIzquierda : GestoGotita.MiraDerecha;
                    break;
                case EscenaGotita.Teclear:
                    // Cubed positive half of a sine at 12 rad/s: a short key tap about every 0.52
                    // s.
                    float impulso = Mathf.Pow(Mathf.Max(0, Mathf.Sin(paso * 12f)), 3) * fuerza;
                    pose.Giro = -.9f * fuerza + vaiven * 1.2f;
                    pose.Desplazamiento.y = 2f * fuerza - 2.3f * impulso; pose.Escala = new Vector2(1f + .018f * impulso, 1f - .028f * impulso);
                    // Cheerful for the last 0.55 s of each 4 s cycle.
                    if (pose.Gesto == GestoGotita.Ninguna && fuerza > .2f) pose.Gesto = Mathf.Repeat(paso, 4) > 3.45f ? GestoGotita.Alegre : GestoGotita.Cierra;
                    break;
                case EscenaGotita.Graficar:
                    float lado = Mathf.PingPong(paso * .38f, 1f);
                    pose.Giro = (lado - .5f) * 8f * fuerza; pose.Desplazamiento.x = (lado - .5f) * 6f * fuerza;
                    if (pose.Gesto == GestoGotita.Ninguna && fuerza > .35f) pose.Gesto = lado < .45f ? GestoGotita.MiraIzquierda : GestoGotita.MiraDerecha;
                    break;
                case EscenaGotita.Depurar:
                    // 5.2 s cycle: tilt from -5 to 4 between 0.5 and 3.25 s, then a hop with a
                    // cheerful face until 4.05 s.
                    float ciclo = Mathf.Repeat(paso, 5.2f);
                    float acierto = Mathf.Sin(Mathf.PI * Mathf.InverseLerp(3.25f, 4.05f, ciclo)) * fuerza;
                    pose.Giro = Mathf.Lerp(-5f, 4f, Mathf.InverseLerp(.5f, 3.25f, ciclo)) * fuerza;
                    pose.Desplazamiento.y = (4f + acierto * 7f) * fuerza; pose.Escala = new Vector2(1f - .05f * acierto, 1f + .075f * acierto);
                    if (pose.Gesto == GestoGotita.Ninguna && fuerza > .35f) pose.Gesto = ciclo < 3.25f ? GestoGotita.Cierra : GestoGotita.Alegre;
                    break;
                case EscenaGotita.Robot:
                    // Squared sine at 3.5 rad/s makes sharp up-and-down steps.
                    float quiebre = Mathf.Pow(Mathf.Max(0, Mathf.Sin(paso * 3.5f)), 2) * fuerza;
                    pose.Giro = -5f * fuerza + vaiven * 2.8f; pose.Desplazamiento.y = quiebre * 6f;
                    pose.Escala = new Vector2(1f - .025f * quiebre, 1f + .042f * quiebre);
                    if (pose.Gesto == GestoGotita.Ninguna && fuerza > .3f) pose.Gesto = quiebre > .62f ? GestoGotita.Alegre : GestoGotita.MiraDerecha;
                    break;
                case EscenaGotita.Pensar:
                    pose.Giro = -3f * fuerza;
                    if (pose.Gesto == GestoGotita.Ninguna && fuerza > .2f) pose.Gesto = GestoGotita.MiraDerecha;
                    break;
                case EscenaGotita.Burbujas:
                    pose.Giro = vaiven * 3f; pose.Desplazamiento.y = 3f * fuerza; break;
                case EscenaGotita.Equilibrio:
                    pose.Giro = vaiven * 7f; pose.Desplazamiento.x = vaiven * 4f; pose.Desplazamiento.y = 3f * fuerza; break;
                case EscenaGotita.Respirar:
                    pose.Escala = new Vector2(1f + .055f * vaiven, 1f - .042f * vaiven); break;
                case EscenaGotita.Morfear:
                    float ameba = Mathf.Sin(paso * 1.65f) * fuerza;
                    pose.Escala = new Vector2(1f + .145f * ameba, 1f - .112f * ameba); pose.Giro = vaiven * 5f; pose.Desplazamiento.y = -6f * ameba; break;
                case EscenaGotita.Contar:
                    pose.Gesto = fuerza > .25f ? GestoGotita.MiraDerecha : pose.Gesto;
                    pose.Giro = -3.8f * fuerza + Mathf.Sin(paso * 2.4f) * 2.8f * fuerza; break;
                case EscenaGotita.OrdenarBloques:
                    pose.Gesto = fuerza > .25f ? GestoGotita.Entrecierra : pose.Gesto;
                    pose.Desplazamiento.x = vaiven * 5f; pose.Giro = -4.5f * vaiven; break;
                case EscenaGotita.RevisarCodigo:
                    // While visible, alternates looking left and closing eyes each half turn of a
                    // 1.5 rad/s sine.
                    pose.Gesto = fuerza > .25f ? Mathf.Sin(paso * 1.5f) < 0f ? GestoGotita.MiraIzquierda : GestoGotita.Cierra : pose.Gesto;
                    pose.Giro = 2f * fuerza; break;
                case EscenaGotita.EstirarBrazos:
                    // Opening stays between 0.4 and 1.0 of strength, so the stretch never fully
                    // relaxes mid-scene.
                    float apertura = (.7f + .3f * Mathf.Sin(paso * 1.2f)) * fuerza;
                    pose.Gesto = fuerza > .4f ? GestoGotita.Alegre : pose.Gesto;
                    pose.Escala = new Vector2(1f + .07f * apertura, 1f + .065f * apertura);
                    pose.Desplazamiento.y = 2.5f * apertura; break;
            }
        }
    }
}
