// Stand-in for Unity's UnityEngine.UI Selectable, Button, ColorBlock and Navigation: interactable
// state (with parent CanvasGroups), selection on press and the click event; no colour tinting.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }

        /// <summary>
        /// Unity's default block also carries a colour multiplier of 1 and a fade duration of 0.1
        /// s, which this struct has no fields for.
        /// </summary>
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255),
            highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255),
            selectedColor = new Color32(245, 245, 245, 255),
            disabledColor = new Color32(200, 200, 200, 128),
        };
    }

    public struct Navigation
    {
        [System.Flags]
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }

        public Mode mode { get; set; }

        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        private bool interactuable = true;

        public bool interactable
        {
            get => interactuable;
            set
            {
                interactuable = value;
                // A selectable that stops being interactable loses the selection.
                EventSystem sistema = EventSystem.current;
                if (!value && sistema != null && sistema.currentSelectedGameObject == gameObject) sistema.SetSelectedGameObject(null);
            }
        }

        public Graphic targetGraphic { get; set; }
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;

        // For the player's click: what Button requires before invoking onClick.
        internal bool Pulsable => IsActive() && IsInteractable();

        // False when itself or any enabled CanvasGroup above it is not interactable.
        public virtual bool IsInteractable()
        {
            if (!interactuable) return false;
            for (Transform t = transform; t != null; t = t.parent)
                foreach (Component c in t.gameObject.componentes)
                    if (c is CanvasGroup grupo && !c.destruido && grupo.enabled && !grupo.interactable) return false;
            return true;
        }

        // A press selects it, unless its navigation is None.
        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            EventSystem sistema = EventSystem.current;
            if (IsInteractable() && navigation.mode != Navigation.Mode.None && sistema != null)
                sistema.SetSelectedGameObject(gameObject);
        }

        /// <summary>
        /// Empty in this stub, while Unity clears its pressed state here and updates the selection
        /// transition.
        /// </summary>
        public virtual void OnPointerUp(PointerEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !Pulsable) return;
            onClick.Invoke();
        }
    }
}
