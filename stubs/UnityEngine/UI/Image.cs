// Stand-in for Unity's UnityEngine.UI.Image and RawImage: sprite/texture kept; the mesh is the quad of
// the rect.
namespace UnityEngine.UI
{
    // Every type draws Graphic's quad of the rect, BL, TL, TR, BR: the sprite shells have no size
    // or borders to shrink or slice it with.
    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        private Sprite figura, figuraEncima;

        public Sprite sprite
        {
            get => figura;
            set { if (figura == value) return; figura = value; SetAllDirty(); }
        }

        // Reads back the sprite shown: the override when there is one, otherwise sprite.
        public Sprite overrideSprite
        {
            get => figuraEncima != null ? figuraEncima : figura;
            set { if (figuraEncima == value) return; figuraEncima = value; SetAllDirty(); }
        }

        public Type type { get; set; }

        public bool preserveAspect { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        private Texture textura;

        public Texture texture
        {
            get => textura;
            set { if (textura == value) return; textura = value; SetVerticesDirty(); SetMaterialDirty(); }
        }

        public override Texture mainTexture => textura;
    }
}
