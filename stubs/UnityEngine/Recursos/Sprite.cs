// Stand-in for Unity's Sprite: a rect of a Texture2D with pivot, pixels per unit and border.
namespace UnityEngine
{
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public sealed class Sprite : Object
    {
        private Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        // Not packed in an atlas, so the texture rect is the sprite's own rect.
        public Rect textureRect => rect;
        // In pixels from the rect's bottom-left corner, as Unity gives it.
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit,
            uint extrude, SpriteMeshType meshType, Vector4 border) => new Sprite
        {
            texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit, border = border,
            pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height)
        };

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit,
            uint extrude, SpriteMeshType meshType) =>
            Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, default);
    }
}
