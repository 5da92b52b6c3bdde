// Stand-in for Unity's Canvas, CanvasGroup, CanvasRenderer, ICanvasRaycastFilter, CanvasScaler and
// GraphicRaycaster: a root overlay canvas spans the screen, so world units are screen pixels.
using System;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        private float factor = 1f;

        private Canvas() { Ajustar(); }

        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;

        public float scaleFactor { get => factor; set { factor = value; Ajustar(); } }

        public bool isRootCanvas
        {
            get
            {
                for (Transform t = transform.parent; t != null; t = t.parent)
                    if (t.gameObject.GetComponent<Canvas>() != null) return false;
                return true;
            }
        }

        /// <summary>
        /// In this stub it runs the canvas pass at once, sizing the root canvases and rebuilding
        /// graphics, whereas Unity raises its willRenderCanvases update.
        /// </summary>
        public static void ForceUpdateCanvases() => Lienzos.Pasar();

        // A root overlay canvas takes the screen: size = screen / scaleFactor, centred, scaled
        // by scaleFactor. Says whether its size or scale changed.
        internal bool Ajustar()
        {
            if (destruido || renderMode != RenderMode.ScreenSpaceOverlay || !isRootCanvas) return false;
            CanvasScaler escalador = GetComponent<CanvasScaler>();
            if (escalador != null && escalador.isActiveAndEnabled) factor = escalador.Factor();
            var rect = (RectTransform)transform;
            Vector2 pantalla = Reproductor.Pantalla, tamano = pantalla / factor;
            bool cambio = !rect.sizeDelta.Equals(tamano) || rect.localScale.x != factor;
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.zero; rect.pivot = new Vector2(.5f, .5f);
            rect.sizeDelta = tamano;
            rect.anchoredPosition = pantalla / 2f;
            rect.localScale = new Vector3(factor, factor, factor);
            return cambio;
        }
    }

    public sealed class CanvasGroup : Behaviour, ICanvasRaycastFilter
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;

        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => blocksRaycasts;
    }

    public sealed class CanvasRenderer : Component { }

    // The canvas pass and the queries the UI shares.
    internal static class Lienzos
    {
        // Nearest enabled canvas of a transform, itself included.
        internal static Canvas De(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                Canvas lienzo = t.gameObject.GetComponent<Canvas>();
                if (lienzo != null && lienzo.isActiveAndEnabled) return lienzo;
            }
            return null;
        }

        // Whether a screen point falls inside a rect, through the rect's world transform.
        internal static bool Contiene(RectTransform rect, Vector2 pantalla)
        {
            Vector2 local = rect.InverseTransformPoint(new Vector3(pantalla.x, pantalla.y, 0f));
            return rect.rect.Contains(local);
        }

        internal static bool AjustarRaices()
        {
            bool cambio = false;
            foreach (GameObject objeto in Reproductor.Recorrer().ToList())
            {
                Canvas lienzo = objeto.GetComponent<Canvas>();
                if (lienzo != null && lienzo.enabled) cambio |= lienzo.Ajustar();
            }
            return cambio;
        }

        // Rebuilds the mesh of every active, enabled, dirty Graphic in hierarchy order; all of
        // them when a root canvas changed size.
        internal static void Pasar()
        {
            bool todos = AjustarRaices();
            foreach (GameObject objeto in Reproductor.Recorrer().ToList())
            {
                Graphic grafico = objeto.GetComponent<Graphic>();
                if (grafico == null || !grafico.isActiveAndEnabled || !(todos || grafico.sucio)) continue;
                try { grafico.Reconstruir(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }

        private float mezcla;

        public ScaleMode uiScaleMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get => mezcla; set => mezcla = Mathf.Clamp01(value); }

        protected override void OnEnable() { base.OnEnable(); GetComponent<Canvas>()?.Ajustar(); }

        protected override void OnDisable()
        {
            base.OnDisable();
            Canvas lienzo = GetComponent<Canvas>();
            if (lienzo != null) lienzo.scaleFactor = 1f;
        }

        protected virtual void Update() => GetComponent<Canvas>()?.Ajustar();

        // Scale with screen size: the width and height ratios blended on a log2 scale.
        internal float Factor()
        {
            // Constant physical size falls back to the plain scaleFactor in this stub, unlike
            // Unity, which derives the factor from the screen dpi and the physical unit settings.
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
            Vector2 pantalla = Reproductor.Pantalla;
            float ancho = pantalla.x / referenceResolution.x, alto = pantalla.y / referenceResolution.y;
            switch (screenMatchMode)
            {
                case ScreenMatchMode.Expand: return Mathf.Min(ancho, alto);
                case ScreenMatchMode.Shrink: return Mathf.Max(ancho, alto);
                default:
                    float log = Mathf.Lerp((float)Math.Log2(ancho), (float)Math.Log2(alto), mezcla);
                    return (float)Math.Pow(2.0, log);
            }
        }
    }

    /// <summary>
    /// This stub gives it no members, unlike Unity's GraphicRaycaster, which raycasts pointer
    /// positions against the canvas's graphics for the event system.
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : UIBehaviour { }
}
