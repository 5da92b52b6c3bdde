// Stand-in for Unity's pointer input path (input module, GraphicRaycaster and ExecuteEvents): the
// player presses, moves and releases pointers in screen pixels; Puntero finds the top-most graphic
// and delivers the handler calls with Unity's bubbling, drag and click rules.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    internal static class Puntero
    {
        private sealed class Estado
        {
            internal PointerEventData datos;
            internal bool pulsado;
            internal GameObject clic;
            internal List<GameObject> encima = new List<GameObject>();
        }

        private static readonly Dictionary<int, Estado> estados = new Dictionary<int, Estado>();

        /// <summary>Press at a screen point (pixels, y up); id >= 0 is a finger, -1 the left mouse
        /// button. Returns the graphic hit, or null.</summary>
        public static GameObject Bajar(Vector2 pantalla, int id = 0)
        {
            Estado e = De(id);
            e.pulsado = true;
            Contar();
            if (!Listo()) return null;
            try { return Presionar(e, pantalla); }
            catch (Exception ex) { Debug.LogException(ex); return null; }
        }

        // A raycast filter that throws loses the event, as an exception in Unity's EventSystem
        // update does; handlers' exceptions are caught one by one in Enviar.
        private static GameObject Presionar(Estado e, Vector2 pantalla)
        {
            PointerEventData d = e.datos;
            d.delta = d.pointerId >= 0 ? Vector2.zero : pantalla - d.position;
            d.position = pantalla; d.pressPosition = pantalla;
            d.eligibleForClick = true; d.dragging = false; d.useDragThreshold = true;
            GameObject tocado = Lanzar(pantalla);
            Encima(e, tocado);
            // Pressing anything but the selected object (or what holds it) clears the selection;
            // a Selectable then selects itself in OnPointerDown.
            EventSystem sistema = EventSystem.current;
            if (sistema != null && Manejador<Selectable>(tocado) != sistema.currentSelectedGameObject) sistema.SetSelectedGameObject(null);
            GameObject presion = Manejador<IPointerDownHandler>(tocado);
            Enviar<IPointerDownHandler>(presion, d, (h, x) => h.OnPointerDown(x));
            e.clic = Manejador<IPointerClickHandler>(tocado);
            d.pointerPress = presion != null ? presion : e.clic;
            d.pointerDrag = Manejador<IDragHandler>(tocado);
            Enviar<IInitializePotentialDragHandler>(d.pointerDrag, d, (h, x) => h.OnInitializePotentialDrag(x));
            return tocado;
        }

        /// <summary>Moves a pointer: hover (exit, move) and, while pressed, the drag.</summary>
        public static void Mover(Vector2 pantalla, int id = 0)
        {
            Estado e = De(id);
            if (!Listo()) return;
            try { Desplazar(e, pantalla); }
            catch (Exception ex) { Debug.LogException(ex); }
        }

        private static void Desplazar(Estado e, Vector2 pantalla)
        {
            PointerEventData d = e.datos;
            d.delta = pantalla - d.position;
            d.position = pantalla;
            Encima(e, Lanzar(pantalla));
            if (d.IsPointerMoving())
                foreach (GameObject objeto in e.encima.ToArray()) Enviar<IPointerMoveHandler>(objeto, d, (h, x) => h.OnPointerMove(x));
            if (!e.pulsado || d.pointerDrag == null || !d.IsPointerMoving()) return;
            if (!d.dragging)
            {
                float umbral = EventSystem.current.pixelDragThreshold;
                if (d.useDragThreshold && (d.pressPosition - d.position).sqrMagnitude < umbral * umbral) return;
                Enviar<IBeginDragHandler>(d.pointerDrag, d, (h, x) => h.OnBeginDrag(x));
                d.dragging = true;
            }
            // A drag taken by another object (a ScrollRect above a button) ends the press.
            if (d.pointerPress != d.pointerDrag && d.pointerPress != null)
            {
                Enviar<IPointerUpHandler>(d.pointerPress, d, (h, x) => h.OnPointerUp(x));
                d.eligibleForClick = false;
                d.pointerPress = null;
            }
            Enviar<IDragHandler>(d.pointerDrag, d, (h, x) => h.OnDrag(x));
        }

        /// <summary>Releases a pointer: up to what got the press, click if released over the same
        /// click handler, end of drag; a finger also leaves what it was over.</summary>
        public static void Subir(Vector2 pantalla, int id = 0)
        {
            Estado e = De(id);
            bool estaba = e.pulsado;
            e.pulsado = false;
            Contar();
            if (!estaba || !Listo()) return;
            try { Soltar(e, pantalla); }
            catch (Exception ex) { Debug.LogException(ex); }
        }

        private static void Soltar(Estado e, Vector2 pantalla)
        {
            PointerEventData d = e.datos;
            d.delta = pantalla - d.position;
            d.position = pantalla;
            GameObject tocado = Lanzar(pantalla);
            Enviar<IPointerUpHandler>(d.pointerPress, d, (h, x) => h.OnPointerUp(x));
            if (d.eligibleForClick && e.clic != null && Manejador<IPointerClickHandler>(tocado) == e.clic)
                Enviar<IPointerClickHandler>(e.clic, d, (h, x) => h.OnPointerClick(x));
            if (d.dragging) Enviar<IEndDragHandler>(d.pointerDrag, d, (h, x) => h.OnEndDrag(x));
            d.pointerPress = null; d.pointerDrag = null; d.dragging = false; d.eligibleForClick = false;
            e.clic = null;
            Encima(e, d.pointerId >= 0 ? null : tocado);
        }

        /// <summary>Screen point of a 0..1 position inside a rect, from its world corners.</summary>
        public static Vector2 Pantalla(RectTransform rect, Vector2 normalizado)
        {
            var esquinas = new Vector3[4];
            rect.GetWorldCorners(esquinas);
            Vector3 punto = esquinas[0] + (esquinas[3] - esquinas[0]) * normalizado.x + (esquinas[1] - esquinas[0]) * normalizado.y;
            return new Vector2(punto.x, punto.y);
        }

        /// <summary>Forgets every pointer (for a player that starts over).</summary>
        internal static void Reiniciar() { estados.Clear(); Input.toques = 0; }

        private static Estado De(int id)
        {
            if (!estados.TryGetValue(id, out Estado e))
            {
                e = new Estado { datos = new PointerEventData(EventSystem.current) { pointerId = id } };
                estados[id] = e;
            }
            e.datos.pointerId = id;
            e.datos.button = id == -2 ? PointerEventData.InputButton.Right : id == -3 ? PointerEventData.InputButton.Middle : PointerEventData.InputButton.Left;
            return e;
        }

        private static void Contar() => Input.toques = estados.Count(p => p.Key >= 0 && p.Value.pulsado);

        // Unity delivers pointer events only through an enabled EventSystem with an input module.
        private static bool Listo()
        {
            EventSystem sistema = EventSystem.current;
            if (sistema == null || !sistema.isActiveAndEnabled) return false;
            BaseInputModule modulo = sistema.GetComponent<BaseInputModule>();
            if (modulo == null || !modulo.isActiveAndEnabled) return false;
            Lienzos.AjustarRaices();
            return true;
        }

        // The top-most hit: the last in hierarchy order (drawn last) of the active graphics that
        // take raycasts, under a canvas with a GraphicRaycaster, containing the point and
        // accepted by every raycast filter on them and their parents.
        private static GameObject Lanzar(Vector2 pantalla)
        {
            GameObject arriba = null;
            foreach (GameObject objeto in Reproductor.Recorrer().ToList())
            {
                Graphic grafico = objeto.GetComponent<Graphic>();
                if (grafico == null || !grafico.isActiveAndEnabled || !grafico.raycastTarget) continue;
                Canvas lienzo = Lienzos.De(objeto.transform);
                GraphicRaycaster lanzador = lienzo == null ? null : lienzo.GetComponent<GraphicRaycaster>();
                if (lanzador == null || !lanzador.isActiveAndEnabled) continue;
                if (Lienzos.Contiene(grafico.rectTransform, pantalla) && Filtros(objeto, pantalla)) arriba = objeto;
            }
            return arriba;
        }

        private static bool Filtros(GameObject objeto, Vector2 pantalla)
        {
            for (Transform t = objeto.transform; t != null; t = t.parent)
                foreach (Component c in t.gameObject.componentes.ToArray())
                {
                    if (!(c is ICanvasRaycastFilter filtro) || c.destruido || (c is Behaviour b && !b.enabled)) continue;
                    if (!filtro.IsRaycastLocationValid(pantalla, null)) return false;
                }
            return true;
        }

        // A live component of type T that is active and enabled if it is a Behaviour (Graphic's
        // mesh pass uses it too).
        internal static bool Recibe<T>(Component c) => c is T && !c.destruido && (!(c is Behaviour b) || b.isActiveAndEnabled);

        // The nearest object, itself or above, with an active component of type T.
        private static GameObject Manejador<T>(GameObject objeto)
        {
            for (Transform t = objeto == null ? null : objeto.transform; t != null; t = t.parent)
                if (t.gameObject.componentes.Any(Recibe<T>)) return t.gameObject;
            return null;
        }

        // Calls every active T on the object; a handler's exception is logged, as Unity does.
        private static void Enviar<T>(GameObject objeto, PointerEventData d, Action<T, PointerEventData> llamada)
        {
            if (objeto == null) return;
            foreach (Component c in objeto.componentes.ToArray())
            {
                if (!Recibe<T>(c)) continue;
                try { llamada((T)(object)c, d); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        // The objects under the pointer are the hit and its parents; those left get OnPointerExit.
        private static void Encima(Estado e, GameObject tocado)
        {
            var ahora = new List<GameObject>();
            for (Transform t = tocado == null ? null : tocado.transform; t != null; t = t.parent) ahora.Add(t.gameObject);
            foreach (GameObject antes in e.encima)
                if (!ahora.Contains(antes)) Enviar<IPointerExitHandler>(antes, e.datos, (h, x) => h.OnPointerExit(x));
            e.encima = ahora;
        }
    }
}
