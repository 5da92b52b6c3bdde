// Stand-in for Unity's RenderTexture and Graphics.Blit: a pixel buffer that Blit fills on the CPU
// and Texture2D.ReadPixels reads back.
namespace UnityEngine
{
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { sRGB = 2 }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : base(width, height) { }

        public static RenderTexture active { get; set; }
        public int antiAliasing { get; set; } = 1;

        // Created on first use and again after Release, as Unity recreates a released target.
        internal Color32[] Pixeles => gpu ??= new Color32[width * height];

        public void Release() => gpu = null;

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer,
            RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture(width, height, depthBuffer, format);

        public static void ReleaseTemporary(RenderTexture temp) => temp?.Release();
    }

    public static class Graphics
    {
        // Each destination pixel samples the source at uv * scale + offset; dest becomes active.
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            RenderTexture.active = dest;
            if (dest == null) return; // the screen: nothing is drawn headless
            Color32[] destino = dest.Pixeles;
            int w = dest.width, h = dest.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    destino[y * w + x] = source.Muestrear((x + 0.5f) / w * scale.x + offset.x,
                        (y + 0.5f) / h * scale.y + offset.y);
        }
    }
}
