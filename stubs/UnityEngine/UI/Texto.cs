// Stand-in for Unity's UnityEngine.UI.Text and its enums: the text and its settings are kept; no
// glyphs are built.
namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
}

namespace UnityEngine.UI
{
    public class Text : MaskableGraphic
    {
        private string valor = "";

        // Never null: null reads back as "".
        public virtual string text
        {
            get => valor;
            // This stub marks only the vertices dirty; Unity's Text also marks its layout dirty
            // when the text changes.
            set { value ??= ""; if (valor == value) return; valor = value; SetVerticesDirty(); }
        }

        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public float lineSpacing { get; set; } = 1f;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;

        protected override void OnPopulateMesh(VertexHelper toFill) => toFill.Clear();
    }
}
