/*
 * Plays a short full-screen intro over a canvas. Mostrar adds a filling layer and this component,
 * and Construir lays out a background, a vector scan drawing and a skip button, then starts an
 * optional melody. Update drives the drawing and the fade each frame until time runs out or Escape
 * is pressed, and the skip button can end it at any point. Every exit goes through Cerrar, which
 * stops the audio and removes the layer.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TaldaLia
{
    [RequireComponent(typeof(CanvasGroup))]
    internal sealed class IntroSelmelio : MonoBehaviour
    {
        /// <summary>
        /// Total length in seconds; the last 0.3 s, from 2.38 on, is the fade-out computed in
        /// Animar.
        /// </summary>
        const float Duracion = 2.68f;
        CanvasGroup telon;
        EscaneoSelmelio dibujo;
        AudioSource melodia;
        float inicio;

        internal static IntroSelmelio Mostrar(RectTransform lienzo, EstiloMovil estilo)
        {
            var capa = EstiloMovil.Nodo(lienzo, "Intro de Selmelio");
            EstiloMovil.Llenar(capa, 0f);
            var intro = capa.gameObject.AddComponent<IntroSelmelio>();
            intro.Construir(capa, estilo);
            return intro;
        }

        void Construir(RectTransform capa, EstiloMovil estilo)
        {
            var fondo = capa.gameObject.AddComponent<Image>();
            fondo.color = EstiloMovil.Fondo;
            telon = GetComponent<CanvasGroup>();

            var centro = EstiloMovil.Nodo(capa, "Identidad de Selmelio");
            EstiloMovil.Zona(centro, new Vector2(.12f, .25f), new Vector2(.88f, .75f), Vector2.zero, Vector2.zero);
            var zona = EstiloMovil.Nodo(centro, "Escaneo vectorial de Selmelio");
            EstiloMovil.Llenar(zona, 0f);
            dibujo = zona.gameObject.AddComponent<EscaneoSelmelio>();
            // If the drawing cannot be prepared the intro closes at once, before the button, timer
            // and audio are set up, so nothing is left to animate.
            if (!dibujo.Preparar())
            {
                Cerrar();
                return;
            }

            var omitir = estilo.Boton(capa, "Omitir intro", EstiloMovil.Elevado, EstiloMovil.Blanco, Cerrar, 0f);
            var textoOmitir = omitir.GetComponentInChildren<Text>();
            textoOmitir.fontSize = 20;
            textoOmitir.fontStyle = FontStyle.Normal;
            EstiloMovil.Zona((RectTransform)omitir.transform, new Vector2(.5f, .13f), new Vector2(.5f, .13f), new Vector2(-84, -25), new Vector2(84, 25));
            // Selecting the skip button lets a keyboard or gamepad submit it without pointing at
            // it.
            if (UnityEngine.EventSystems.EventSystem.current != null)
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(omitir.gameObject);
            // Unscaled time keeps the intro running even while Time.timeScale is zero.
            inicio = Time.unscaledTime;
            var pista = Resources.Load<AudioClip>("TaldaLia/SelmelioEscaneoMelodia");
            if (pista != null)
            {
                melodia = gameObject.AddComponent<AudioSource>();
                melodia.clip = pista;
                melodia.playOnAwake = false;
                melodia.loop = false;
                melodia.spatialBlend = 0f;
                melodia.Play();
            }
            // Draws the first frame right away instead of waiting for the first Update.
            Animar(0f);
        }

        void Update()
        {
            var tiempo = Time.unscaledTime - inicio;
            if (tiempo >= Duracion || Input.GetKeyDown(KeyCode.Escape))
                Cerrar();
            else
                Animar(tiempo);
        }

        void Animar(float tiempo)
        {
            dibujo.MostrarInstante(tiempo);
            // Alpha stays 1 until 2.38 s, then eases to 0 at 2.68 s; at 2.53 s InverseLerp gives
            // 0.5 and SmoothStep keeps it at 0.5.
            telon.alpha = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(2.38f, Duracion, tiempo));
        }

        void Cerrar()
        {
            if (melodia != null)
                melodia.Stop();
            // Deactivating first stops Update and hides the layer in this frame, since Destroy
            // only takes effect at the end of the frame.
            gameObject.SetActive(false);
            Destroy(gameObject);
        }
    }
}
