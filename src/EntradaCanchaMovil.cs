/*
 * Forwards Unity pointer events on this object to the CanchaMovil in Vista, which handles the
 * gesture from press through drag to release.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace TaldaLia
{
    /// <summary>
    /// Reenvia los eventos de puntero de la cancha a su vista.
    /// </summary>
    public sealed class EntradaCanchaMovil : MonoBehaviour,
        IPointerDownHandler, IDragHandler, IPointerUpHandler, IInitializePotentialDragHandler
    {
        /// <summary>
        /// While Vista is null, every event is dropped.
        /// </summary>
        internal CanchaMovil Vista;

        public void OnInitializePotentialDrag(PointerEventData evento)
        {
            // Turning off the drag threshold makes OnDrag fire on the first movement.
            evento.useDragThreshold = false;
        }

        public void OnPointerDown(PointerEventData evento)
        {
            // Only a left press starts a gesture, but drag and release events are forwarded for
            // any button.
            if (evento.button == PointerEventData.InputButton.Left)
                Vista?.ComenzarGesto(evento);
        }

        public void OnDrag(PointerEventData evento)
        {
            Vista?.MoverGesto(evento);
        }

        public void OnPointerUp(PointerEventData evento)
        {
            Vista?.SoltarGesto(evento);
        }
    }
}
