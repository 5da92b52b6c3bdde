// Stand-in for Unity's Transform: parent, children and sibling order, local TRS and the world
// matrices built from them.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal readonly List<Transform> hijos = new List<Transform>();
        private Transform padre;
        private Vector3 posicionLocal;
        private Quaternion rotacionLocal = Quaternion.identity;
        private Vector3 escalaLocal = Vector3.one;

        protected Transform() { }

        public Transform parent
        {
            get => padre;
            set => SetParent(value, true);
        }

        public int childCount => hijos.Count;
        public Transform GetChild(int index) => hijos[index];

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == padre) return;
            Vector3 mundo = position; Quaternion giro = rotation;
            bool antes = gameObject.activeInHierarchy;
            padre?.hijos.Remove(this);
            padre = parent;
            padre?.hijos.Add(this);
            // Only world position and rotation are restored. With worldPositionStays, Unity's
            // SetParent also rescales the child to keep its world scale; this stub does not, so
            // under a scaled parent the child changes size.
            if (worldPositionStays) { position = mundo; rotation = giro; }
            if (antes != gameObject.activeInHierarchy) Reproductor.CambioActividad(gameObject, !antes);
        }

        public void SetAsFirstSibling() { if (padre == null) return; padre.hijos.Remove(this); padre.hijos.Insert(0, this); }
        public void SetAsLastSibling() { if (padre == null) return; padre.hijos.Remove(this); padre.hijos.Add(this); }
        // Takes the place of another transform of the same object (Transform -> RectTransform).
        internal void Reemplazar(Transform viejo)
        {
            padre = viejo.padre;
            if (padre != null) padre.hijos[padre.hijos.IndexOf(viejo)] = this;
            foreach (Transform h in viejo.hijos) { hijos.Add(h); h.padre = this; }
            posicionLocal = viejo.posicionLocal; rotacionLocal = viejo.rotacionLocal; escalaLocal = viejo.escalaLocal;
        }

        public virtual Vector3 localPosition { get => posicionLocal; set => posicionLocal = value; }
        public Quaternion localRotation { get => rotacionLocal; set => rotacionLocal = value; }
        public Vector3 localScale { get => escalaLocal; set => escalaLocal = value; }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, rotacionLocal, escalaLocal);
                return padre == null ? local : padre.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => padre == null ? localPosition : padre.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = padre == null ? value : padre.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => padre == null ? rotacionLocal : padre.rotation * rotacionLocal;
            set => rotacionLocal = padre == null ? value : Quaternion.Inverse(padre.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 punto) => localToWorldMatrix.MultiplyPoint3x4(punto);
        public Vector3 InverseTransformPoint(Vector3 punto) => worldToLocalMatrix.MultiplyPoint3x4(punto);
        public Vector3 TransformDirection(Vector3 direccion) => rotation * direccion;
        public Vector3 InverseTransformDirection(Vector3 direccion) => Quaternion.Inverse(rotation) * direccion;
    }

    public sealed class RectTransform : Transform
    {
        private Vector2 anclaMin = new Vector2(.5f, .5f), anclaMax = new Vector2(.5f, .5f);
        private Vector2 posicionAnclada, tamanoDelta = new Vector2(100f, 100f), pivote = new Vector2(.5f, .5f);
        private float profundidad;
        internal Rect ultimoRect;

        private RectTransform() { }

        public Vector2 anchorMin { get { Ajustar(); return anclaMin; } set => anclaMin = value; }
        public Vector2 anchorMax { get { Ajustar(); return anclaMax; } set => anclaMax = value; }
        public Vector2 anchoredPosition { get { Ajustar(); return posicionAnclada; } set => posicionAnclada = value; }
        public Vector2 sizeDelta { get { Ajustar(); return tamanoDelta; } set => tamanoDelta = value; }
        public Vector2 pivot { get => pivote; set => pivote = value; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivote);
            set
            {
                Vector2 cambio = value - offsetMin;
                tamanoDelta -= cambio;
                posicionAnclada += Vector2.Scale(cambio, Vector2.one - pivote);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivote);
            set
            {
                Vector2 cambio = value - offsetMax;
                tamanoDelta += cambio;
                posicionAnclada += Vector2.Scale(cambio, pivote);
            }
        }

        private Rect RectPadre => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        // An enabled AspectRatioFitter drives anchors, position and size from the parent, as
        // Unity's layout pass does.
        private void Ajustar()
        {
            var ajuste = gameObject.GetComponent<UI.AspectRatioFitter>();
            // Only an enabled FitInParent fitter with a positive ratio is applied, and Unity's
            // other aspect modes are ignored in this stub. Unity applies the fitter on its layout
            // pass, while here every read of anchors, position, size or rect applies it.
            if (ajuste == null || !ajuste.enabled || ajuste.aspectMode != UI.AspectRatioFitter.AspectMode.FitInParent || ajuste.aspectRatio <= 0f) return;
            Vector2 tamanoPadre = RectPadre.size;
            anclaMin = Vector2.zero; anclaMax = Vector2.one; posicionAnclada = Vector2.zero;
            tamanoDelta = Vector2.zero;
            if (tamanoPadre.y * ajuste.aspectRatio < tamanoPadre.x) tamanoDelta.x = tamanoPadre.y * ajuste.aspectRatio - tamanoPadre.x;
            else tamanoDelta.y = tamanoPadre.x / ajuste.aspectRatio - tamanoPadre.y;
        }

        public Rect rect
        {
            get
            {
                Ajustar();
                Vector2 tamano = tamanoDelta;
                if (parent is RectTransform)
                {
                    Vector2 padreTamano = RectPadre.size;
                    tamano += Vector2.Scale(padreTamano, anclaMax - anclaMin);
                }
                return new Rect(-Vector2.Scale(pivote, tamano), tamano);
            }
        }

        // The pivot's place in the parent: the anchors' reference point plus anchoredPosition.
        public override Vector3 localPosition
        {
            get
            {
                if (!(parent is RectTransform)) { Ajustar(); return new Vector3(posicionAnclada.x, posicionAnclada.y, profundidad); }
                Vector2 referencia = Referencia();
                return new Vector3(referencia.x + posicionAnclada.x, referencia.y + posicionAnclada.y, profundidad);
            }
            set
            {
                profundidad = value.z;
                posicionAnclada = parent is RectTransform ? (Vector2)value - Referencia() : (Vector2)value;
            }
        }

        private Vector2 Referencia()
        {
            Ajustar();
            Rect p = RectPadre;
            Vector2 minimo = p.min + Vector2.Scale(p.size, anclaMin);
            Vector2 maximo = p.min + Vector2.Scale(p.size, anclaMax);
            return minimo + Vector2.Scale(maximo - minimo, pivote);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            Matrix4x4 m = localToWorldMatrix;
            fourCornersArray[0] = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin));
            fourCornersArray[1] = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMax));
            fourCornersArray[2] = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax));
            fourCornersArray[3] = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMin));
        }
    }

    public static class RectTransformUtility
    {
        // Overlay canvases put the world in screen pixels, so the camera is not needed.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // This always returns true and ignores cam. Unity uses the camera for non-overlay
            // canvases and returns false when the point's ray misses the rectangle's plane.
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
            return true;
        }
    }
}
