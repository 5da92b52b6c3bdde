/*
 * Builds the whole student app in code at startup and switches between its screens. Iniciar runs
 * once the first scene has loaded and creates the root object. Awake then creates the event
 * system, a scaled overlay canvas, the class client with an installation id kept on the device,
 * and one panel and bar button per tab, and fills each panel through that screen's Montar. Tabs
 * are shown and hidden through their CanvasGroup and are never deactivated. Opening a game hides
 * the tab area and bar and lays a fresh panel over them, which Mostrar or CerrarJuego destroys
 * before the tabs come back, so at most one game exists at a time.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TaldaLia
{
    /// <summary>
    /// The app's root, created when the first scene has loaded: the event system, the canvas, the
    /// class client, one panel per tab, and the host panel that each game opens in.
    /// </summary>
    internal sealed class AplicacionMovil : MonoBehaviour
    {
        /// <summary>
        /// Keeps one session id per installation, so the teacher sees the same student after a
        /// restart.
        /// </summary>
        private const string ClaveInstalacion = "TaldaLia.Instalacion";
        /// <summary>
        /// The order of these labels is the tab index for the whole class: paneles and botones
        /// share it, and Mostrar(0) is Inicio, 1 Juegos, 2 Tienda, 3 Tutor and 4 Entregas, which
        /// VolverAJuegos and Navegar rely on.
        /// </summary>
        private static readonly string[] Pestanas = { "Inicio", "Juegos", "Tienda", "Tutor", "Entregas" };

        private Font fuente;
        private EstiloMovil estilo;
        private ClienteAula cliente;
        private Sprite gota;
        private GameObject lienzo;
        private RectTransform zona;
        private RectTransform barra;
        /// <summary>
        /// Filled in Awake in the order of Pestanas, so index i in paneles and in botones is the
        /// same tab.
        /// </summary>
        private readonly RectTransform[] paneles = new RectTransform[Pestanas.Length];
        private readonly Button[] botones = new Button[Pestanas.Length];
        /// <summary>
        /// Root of the game laid over the tabs, or null when none is open; AbrirJuego sets it and
        /// CerrarJuego clears it.
        /// </summary>
        private GameObject juego;

        /// <summary>
        /// AfterSceneLoad runs this once the first scene has loaded, so no object in any scene is
        /// needed to start the app.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Iniciar() => new GameObject("TaldaLia").AddComponent<AplicacionMovil>();

        private void Awake()
        {
            // Without an EventSystem and its input module, the buttons and input fields built
            // below would receive no clicks or touches.
            new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
            lienzo = new GameObject("Lienzo de TaldaLia", typeof(RectTransform));
            lienzo.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            var escala = lienzo.AddComponent<CanvasScaler>();
            escala.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Sizes in this app are in units of a 720×1280 portrait layout; with the match at 0.5
            // both axes count equally, so on a 1440×2560 screen one unit is 2 pixels.
            escala.referenceResolution = new Vector2(720, 1280);
            escala.matchWidthOrHeight = .5f;
            lienzo.AddComponent<GraphicRaycaster>();
            var raiz = (RectTransform)lienzo.transform;
            raiz.gameObject.AddComponent<Image>().color = EstiloMovil.Fondo;

            fuente = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            estilo = new EstiloMovil(fuente);
            gota = Resources.Load<Sprite>("TaldaLia/gota");
            // The client lives outside the canvas: the desktop pet hides the canvas, and
            // ClienteAula.OnDisable would drop the class.
            cliente = gameObject.AddComponent<ClienteAula>();
            var instalacion = PlayerPrefs.GetString(ClaveInstalacion, "");
            // An absent or malformed stored value fails the "N" format check (32 hex digits, no
            // hyphens), so a new id is made and saved; a valid one is reused as it is.
            if (!Guid.TryParseExact(instalacion, "N", out _))
            {
                instalacion = Guid.NewGuid().ToString("N");
                PlayerPrefs.SetString(ClaveInstalacion, instalacion);
                // Save writes the prefs to disk now, so the id survives even if the app is killed
                // before it quits normally.
                PlayerPrefs.Save();
            }
            cliente.UsarSesionInstalacion(instalacion);

            zona = EstiloMovil.Nodo(raiz, "Pantallas");
            EstiloMovil.Zona(zona, Vector2.zero, Vector2.one, new Vector2(0, 84), Vector2.zero);
            // Ver reads a CanvasGroup from every panel it toggles, so zona, barra and each tab
            // panel must get one here, or Ver would throw on the missing component.
            zona.gameObject.AddComponent<CanvasGroup>();
            barra = EstiloMovil.Fila(raiz, "Pestañas", 8);
            barra.gameObject.AddComponent<CanvasGroup>();
            EstiloMovil.Zona(barra, Vector2.zero, Vector2.right, new Vector2(8, 6), new Vector2(-8, 78));
            for (int i = 0; i < Pestanas.Length; i++)
            {
                // A copy of the loop variable for the lambda: every lambda would capture the same
                // i, and after the loop every button would call Mostrar(5), which hides all
                // panels.
                var indice = i;
                paneles[i] = EstiloMovil.Nodo(zona, Pestanas[i]);
                EstiloMovil.Llenar(paneles[i]);
                paneles[i].gameObject.AddComponent<CanvasGroup>();
                botones[i] = estilo.Boton(barra, Pestanas[i], EstiloMovil.Superficie, EstiloMovil.Blanco, () => Mostrar(indice), 70);
            }
            // The desktop pet is offered only in the Windows player and the Windows editor;
            // elsewhere InicioMovil receives null and shows no button for it.
            var windows = Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor;
            InicioMovil.Montar(paneles[0], gota, estilo, cliente, windows ? AbrirMascota : (Action)null);
            JuegosMovil.Montar(paneles[1], estilo, cliente, AbrirPractica, AbrirSala, () => Mostrar(0), false);
            TiendaMovil.Montar(paneles[2], gota, estilo, cliente);
            TutorMovil.Montar(paneles[3], estilo, cliente);
            EntregasMovil.Montar(paneles[4], estilo, cliente);
            // Shows Inicio first; no game is open yet, so the CerrarJuego inside Mostrar returns
            // at once.
            Mostrar(0);
            IntroSelmelio.Mostrar(raiz, estilo);
        }

        private void Mostrar(int pestana)
        {
            // Closing any open game first also makes zona and barra visible again. Then exactly
            // one panel is shown and its button marked; an index outside 0–4 would leave every
            // panel hidden.
            CerrarJuego();
            for (int i = 0; i < Pestanas.Length; i++)
            {
                Ver(paneles[i], i == pestana);
                JuegosMovil.Marcar(botones[i], i == pestana);
            }
        }

        /// <summary>
        /// A game gets a fresh panel over the tabs. Destroying it runs the games' own clean-ups.
        /// Hockey brings its own "Juegos" button; the others get one above the panel.
        /// </summary>
        private RectTransform AbrirJuego(bool atras)
        {
            // Only one game at a time: a previous one is destroyed before the new panel is made.
            CerrarJuego();
            Ver(zona, false);
            Ver(barra, false);
            // Parented on the canvas root after zona and barra, so it is drawn above them; both
            // were made invisible and non-interactive just above.
            var raiz = EstiloMovil.Nodo(lienzo.transform, "Juego abierto");
            EstiloMovil.Llenar(raiz);
            juego = raiz.gameObject;
            var anfitrion = EstiloMovil.Nodo(raiz, "Anfitrión del juego");
            EstiloMovil.Zona(anfitrion, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(0, atras ? -68 : 0));
            if (atras)
            {
                // The button returns to the Juegos tab, and the CerrarJuego in Mostrar destroys
                // this whole panel, the button included.
                var volver = estilo.Boton(raiz, "Juegos", EstiloMovil.Elevado, EstiloMovil.Blanco, VolverAJuegos, 0);
                EstiloMovil.Zona((RectTransform)volver.transform, Vector2.up, Vector2.up, new Vector2(12, -62), new Vector2(128, -6));
            }
            return anfitrion;
        }

        private void CerrarJuego()
        {
            // Returns at once when no game is open, so Mostrar can call it on every tab change.
            if (juego == null) return;
            // Deactivated first because Destroy takes effect only at the end of the frame; until
            // then the old game would still be drawn, updated and clickable.
            juego.SetActive(false);
            Destroy(juego);
            juego = null;
            Ver(zona, true);
            Ver(barra, true);
        }

        /// <summary>
        /// Hidden screens stay active: they repaint on every Cambiado and keep their polls and
        /// coroutines (an open file picker) going, which they can't do under an inactive parent.
        /// </summary>
        private static void Ver(RectTransform panel, bool visible)
        {
            var grupo = panel.GetComponent<CanvasGroup>();
            grupo.alpha = visible ? 1f : 0f;
            // With raycasts off, touches pass through a hidden panel to whatever is visible below
            // it, and with interactable off its controls cannot respond.
            grupo.interactable = grupo.blocksRaycasts = visible;
        }

        private void VolverAJuegos() => Mostrar(1);

        private void AbrirPractica(string id)
        {
            // manzanas and combate share DuelosMovil, and derribo and carambola share
            // TiroFisicoMovil, told apart by the last bool. An unknown id matches no case, so
            // AbrirJuego is never called and the tabs stay as they are.
            switch (id)
            {
                case "basquet": CanchaMovil.Montar(AbrirJuego(true), fuente, cliente); break;
                case "manzanas": DuelosMovil.Montar(AbrirJuego(true), gota, estilo, cliente, false); break;
                case "combate": DuelosMovil.Montar(AbrirJuego(true), gota, estilo, cliente, true); break;
                case "corriente": CorrienteMovil.Montar(AbrirJuego(true), gota, estilo, cliente); break;
                case "rebote": ReboteMovil.Montar(AbrirJuego(true), gota, estilo, cliente); break;
                case "derribo": TiroFisicoMovil.Montar(AbrirJuego(true), gota, estilo, cliente, true); break;
                case "carambola": TiroFisicoMovil.Montar(AbrirJuego(true), gota, estilo, cliente, false); break;
            }
        }

        private void AbrirSala(string tipo, string partidaId)
        {
            // Network matches pass partidaId on. Any type other than duels and basketball opens as
            // hockey only if ModoMesa finds it, without the back button because HockeyMovil
            // receives VolverAJuegos itself; any other type opens nothing.
            if (tipo == "manzanas" || tipo == "combate")
                DuelosMovil.Montar(AbrirJuego(true), gota, estilo, cliente, tipo == "combate", partidaId);
            else if (tipo == "basquet")
                CanchaMovil.Montar(AbrirJuego(true), fuente, cliente, partidaId);
            else if (ModoMesa.Buscar(tipo) != null)
                HockeyMovil.Montar(AbrirJuego(false), estilo, gota, cliente, tipo, partidaId, VolverAJuegos);
        }

        private void AbrirMascota() => MascotaEscritorio.Activar(transform, lienzo, gota, cliente, Navegar);

        private void Navegar(AccionMascotaEscritorio accion)
        {
            switch (accion)
            {
                // These are the tab indices of Pestanas; no action leads to Inicio, and any other
                // value leaves the app as it is.
                case AccionMascotaEscritorio.Tutor: Mostrar(3); break;
                case AccionMascotaEscritorio.Entregas: Mostrar(4); break;
                case AccionMascotaEscritorio.Tienda: Mostrar(2); break;
                case AccionMascotaEscritorio.Juegos: Mostrar(1); break;
            }
        }

        private void OnDestroy()
        {
            // The shared rounded sprite goes only after the canvas that uses it.
            if (lienzo != null) Destroy(lienzo);
            estilo?.Dispose();
        }
    }
}
