// Stand-in for Unity's AspectRatioFitter; RectTransform applies it when it computes its rect.
namespace UnityEngine.UI
{
    public class AspectRatioFitter : MonoBehaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }

        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1f;
    }
}
