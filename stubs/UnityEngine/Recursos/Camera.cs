// Stand-in for Unity's Camera and Light: settings are stored and nothing is rendered; the camera's
// orthographic projection is real for ViewportPointToRay.
namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum LightType { Directional = 1, Point = 2 }
    public enum LightShadows { None = 0 }

    public sealed class Camera : Behaviour
    {
        private float? aspectoFijo;

        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public int cullingMask { get; set; } = -1;
        public bool allowHDR { get; set; } = true;
        public RenderTexture targetTexture { get; set; }

        // Width over height of the target texture, or of the screen; once set, it stays.
        public float aspect
        {
            get
            {
                if (aspectoFijo.HasValue) return aspectoFijo.Value;
                if (targetTexture != null) return (float)targetTexture.width / targetTexture.height;
                return Reproductor.Pantalla.x / Reproductor.Pantalla.y;
            }
            set => aspectoFijo = value;
        }

        // Ray from the near plane through the viewport point (0..1, bottom-left origin); z is ignored.
        // Orthographic only: the scripts' one camera is set orthographic.
        public Ray ViewportPointToRay(Vector3 pos)
        {
            Transform t = transform;
            float sx = pos.x * 2f - 1f, sy = pos.y * 2f - 1f;
            Vector3 origen = t.position + t.right * (sx * orthographicSize * aspect)
                + t.up * (sy * orthographicSize) + t.forward * nearClipPlane;
            return new Ray(origen, t.forward);
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public int cullingMask { get; set; } = -1;
    }
}
