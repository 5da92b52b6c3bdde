// Stand-in for Unity's UnityEngine.EventSystems: EventSystem (current, selection), the input module,
// the event data and the pointer handler interfaces.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerMoveHandler : IEventSystemHandler { void OnPointerMove(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IInitializePotentialDragHandler : IEventSystemHandler { void OnInitializePotentialDrag(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }

    public abstract class AbstractEventData { }

    public class BaseEventData : AbstractEventData
    {
        /// <summary>
        /// The event system argument is dropped in this stub, unlike Unity, whose BaseEventData
        /// keeps it for its input module and selection accessors.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public int pointerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public InputButton button { get; set; }
        public bool useDragThreshold { get; set; }
        public bool dragging { get; set; }
        public bool eligibleForClick { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject pointerDrag { get; set; }

        // Overlay canvases: no camera.
        public Camera pressEventCamera => null;
        public Camera enterEventCamera => null;

        public bool IsPointerMoving() => delta.sqrMagnitude > 0f;
    }

    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> sistemas = new List<EventSystem>();
        private GameObject seleccionado;

        // The first enabled one, as in Unity.
        public static EventSystem current => sistemas.Count > 0 ? sistemas[0] : null;

        public int pixelDragThreshold { get; set; } = 10;

        public GameObject currentSelectedGameObject => seleccionado;

        /// <summary>
        /// This stub only stores the object. Unity also sends deselect and select events to the old
        /// and new selection, and refuses a change made during another selection change.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => seleccionado = selected;

        protected override void OnEnable() { base.OnEnable(); sistemas.Add(this); }
        protected override void OnDisable() { sistemas.Remove(this); base.OnDisable(); }
    }

    [RequireComponent(typeof(EventSystem))]
    public abstract class BaseInputModule : UIBehaviour { }

    // The pointer itself comes from the player through Puntero.
    public class StandaloneInputModule : BaseInputModule { }
}
