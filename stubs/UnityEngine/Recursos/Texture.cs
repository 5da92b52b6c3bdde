// Stand-in for Unity's Texture and Texture2D: pixels kept on the CPU (rows bottom-up, as in Unity),
// with a separate "GPU" copy that Graphics.Blit samples.
using System;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1 }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public class Texture : Object
    {
        private readonly int ancho, alto;

        // What the GPU holds: width*height pixels, row 0 at the bottom; null when released.
        internal Color32[] gpu;

        internal Texture(int ancho, int alto) { this.ancho = ancho; this.alto = alto; }

        public int width => ancho;
        public int height => alto;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        // Samples the GPU copy at uv as a shader would, with this texture's filter and wrap modes.
        internal Color32 Muestrear(float u, float v)
        {
            if (gpu == null || ancho == 0 || alto == 0) return default;
            if (filterMode == FilterMode.Point)
                return Texel((int)Math.Floor(u * ancho), (int)Math.Floor(v * alto));
            float x = u * ancho - 0.5f, y = v * alto - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color32 a = Texel(x0, y0), b = Texel(x0 + 1, y0), c = Texel(x0, y0 + 1), d = Texel(x0 + 1, y0 + 1);
            byte Mezcla(byte p, byte q, byte r, byte s) => (byte)Math.Round(
                (p * (1 - fx) + q * fx) * (1 - fy) + (r * (1 - fx) + s * fx) * fy);
            return new Color32(Mezcla(a.r, b.r, c.r, d.r), Mezcla(a.g, b.g, c.g, d.g),
                Mezcla(a.b, b.b, c.b, d.b), Mezcla(a.a, b.a, c.a, d.a));
        }

        private Color32 Texel(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Clamp)
            {
                x = Math.Clamp(x, 0, ancho - 1);
                y = Math.Clamp(y, 0, alto - 1);
            }
            else
            {
                x = ((x % ancho) + ancho) % ancho;
                y = ((y % alto) + alto) % alto;
            }
            return gpu[y * ancho + x];
        }

        internal override void AlDestruir() => gpu = null;
    }

    public sealed class Texture2D : Texture
    {
        // The script-visible copy; null for an imported texture and once Apply(..., true) made it unreadable.
        private Color32[] cpu;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height)
        {
            cpu = new Color32[width * height];
            gpu = new Color32[width * height];
        }

        // An imported texture (Resources): on the GPU only, not readable, as Unity imports by default.
        internal Texture2D(int ancho, int alto, Color32[] pixeles) : base(ancho, alto) { gpu = pixeles; }

        private Color32[] Legible()
        {
            if (cpu == null)
                throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
            return cpu;
        }

        public void SetPixels32(Color32[] colors)
        {
            Color32[] destino = Legible();
            if (colors == null || colors.Length != destino.Length)
                throw new ArgumentException("SetPixels32 called with invalid number of pixels in the array");
            Array.Copy(colors, destino, destino.Length);
        }

        public Color32[] GetPixels32() => (Color32[])Legible().Clone();

        // Copies pixels of RenderTexture.active (rect from its bottom-left) into the CPU copy.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            Color32[] destino = Legible();
            RenderTexture fuente = RenderTexture.active;
            if (fuente == null) return; // the screen: nothing is drawn headless
            Color32[] origen = fuente.Pixeles;
            int x0 = (int)source.x, y0 = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    int sx = x0 + i, sy = y0 + j, dx = destX + i, dy = destY + j;
                    if (sx < 0 || sy < 0 || sx >= fuente.width || sy >= fuente.height) continue;
                    if (dx < 0 || dy < 0 || dx >= width || dy >= height) continue;
                    destino[dy * width + dx] = origen[sy * fuente.width + sx];
                }
        }

        // Uploads the CPU copy to the GPU; makeNoLongerReadable drops the CPU copy.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            gpu = (Color32[])Legible().Clone();
            if (makeNoLongerReadable) cpu = null;
        }

        internal override void AlDestruir()
        {
            cpu = null;
            base.AlDestruir();
        }
    }
}
