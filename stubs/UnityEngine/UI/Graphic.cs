// Stand-in for Unity's UnityEngine.UI Graphic, MaskableGraphic, IMeshModifier, BaseMeshEffect and
// RectMask2D: dirty tracking and mesh building run for real; drawing and materials are inert.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform)), RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        private Color tinte = Color.white;
        private Material materia;

        // Set by SetVerticesDirty; the canvas pass rebuilds the mesh into Malla and clears it.
        internal bool sucio;
        internal readonly VertexHelper Malla = new VertexHelper();

        public virtual Color color
        {
            get => tinte;
            set { if (tinte.Equals(value)) return; tinte = value; SetVerticesDirty(); }
        }

        public virtual bool raycastTarget { get; set; } = true;

        public virtual Material material
        {
            get => materia;
            set { if (materia == value) return; materia = value; SetMaterialDirty(); }
        }

        // Unity gives a white texture here; the stand-in has none to give.
        public virtual Texture mainTexture => null;

        public RectTransform rectTransform => (RectTransform)transform;

        public virtual void SetAllDirty() { SetVerticesDirty(); SetMaterialDirty(); }
        public virtual void SetVerticesDirty() => sucio = true;
        public virtual void SetMaterialDirty() { }

        // No pixel-perfect canvas here, so the rect as it is.
        public Rect GetPixelAdjustedRect() => rectTransform.rect;

        protected override void OnEnable() { base.OnEnable(); SetAllDirty(); }

        protected override void OnRectTransformDimensionsChange() => SetVerticesDirty();

        // The plain quad of the rect in the graphic's colour: BL, TL, TR, BR.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = GetPixelAdjustedRect();
            Cuadro(vh, r, color, new Vector4(0f, 0f, 1f, 1f));
        }

        internal static void Cuadro(VertexHelper vh, Rect r, Color32 c, Vector4 uv)
        {
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector4(uv.x, uv.y, 0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector4(uv.x, uv.w, 0f, 0f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector4(uv.z, uv.w, 0f, 0f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector4(uv.z, uv.y, 0f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        // The canvas pass: OnPopulateMesh on a cleared helper (a negative size gives no mesh),
        // then ModifyMesh of each enabled IMeshModifier on the same object.
        internal void Reconstruir()
        {
            sucio = false;
            Malla.Clear();
            Rect r = rectTransform.rect;
            if (r.width >= 0f && r.height >= 0f) OnPopulateMesh(Malla);
            foreach (Component c in gameObject.componentes.ToArray())
                if (Puntero.Recibe<IMeshModifier>(c)) ((IMeshModifier)c).ModifyMesh(Malla);
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    public interface IMeshModifier
    {
        void ModifyMesh(VertexHelper verts);
    }

    public abstract class BaseMeshEffect : UIBehaviour, IMeshModifier
    {
        protected Graphic graphic => GetComponent<Graphic>();

        protected override void OnEnable() { base.OnEnable(); if (graphic != null) graphic.SetVerticesDirty(); }
        protected override void OnDisable() { base.OnDisable(); if (graphic != null) graphic.SetVerticesDirty(); }

        public abstract void ModifyMesh(VertexHelper vh);
    }

    // Clips raycasts to its rect (drawing is not clipped: nothing is drawn).
    public class RectMask2D : UIBehaviour, ICanvasRaycastFilter
    {
        public RectTransform rectTransform => (RectTransform)transform;

        public virtual bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
            => !isActiveAndEnabled || Lienzos.Contiene(rectTransform, sp);
    }
}
