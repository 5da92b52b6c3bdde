// Stand-in for Unity's UnityEngine.ColorUtility: only TryParseHtmlString, which TaldaLia's scripts use.
namespace UnityEngine
{
    public static class ColorUtility
    {
        // "#RGB", "#RGBA", "#RRGGBB", "#RRGGBBAA" (hex digits in any case) or one of Unity's named
        // colours. Anything else, including null and "", gives false and a clear colour.
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 0f);
            if (string.IsNullOrEmpty(htmlString)) return false;
            if (htmlString[0] != '#') return TryNamed(htmlString.ToLowerInvariant(), out color);

            int n = htmlString.Length - 1;
            if (n != 3 && n != 4 && n != 6 && n != 8) return false;
            uint bits = 0;
            for (int i = 1; i <= n; i++)
            {
                int d = Hex(htmlString[i]);
                if (d < 0) return false;
                bits = (bits << 4) | (uint)d;
            }
            byte r, g, b, a = 255;
            if (n <= 4)
            {
                // Short form: each digit is doubled (#F80 = #FF8800).
                int shift = (n - 1) * 4;
                r = Double((bits >> shift) & 0xF);
                g = Double((bits >> (shift - 4)) & 0xF);
                b = Double((bits >> (shift - 8)) & 0xF);
                if (n == 4) a = Double(bits & 0xF);
            }
            else
            {
                int shift = (n - 2) * 4;
                r = (byte)(bits >> shift);
                g = (byte)(bits >> (shift - 8));
                b = (byte)(bits >> (shift - 16));
                if (n == 8) a = (byte)bits;
            }
            color = new Color32(r, g, b, a);
            return true;
        }

        static byte Double(uint nibble) => (byte)(nibble * 17u);

        static int Hex(char c) =>
            c >= '0' && c <= '9' ? c - '0' :
            c >= 'a' && c <= 'f' ? c - 'a' + 10 :
            c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1;

        // The named colours Unity's documentation lists for this method.
        static bool TryNamed(string name, out Color color)
        {
            uint rgb;
            switch (name)
            {
                case "red": rgb = 0xFF0000; break;
                case "cyan": rgb = 0x00FFFF; break;
                case "blue": rgb = 0x0000FF; break;
                case "darkblue": rgb = 0x0000A0; break;
                case "lightblue": rgb = 0xADD8E6; break;
                case "purple": rgb = 0x800080; break;
                case "yellow": rgb = 0xFFFF00; break;
                case "lime": rgb = 0x00FF00; break;
                case "fuchsia": rgb = 0xFF00FF; break;
                case "white": rgb = 0xFFFFFF; break;
                case "silver": rgb = 0xC0C0C0; break;
                case "grey": rgb = 0x808080; break;
                case "black": rgb = 0x000000; break;
                case "orange": rgb = 0xFFA500; break;
                case "brown": rgb = 0xA52A2A; break;
                case "maroon": rgb = 0x800000; break;
                case "green": rgb = 0x008000; break;
                case "olive": rgb = 0x808000; break;
                case "navy": rgb = 0x000080; break;
                case "teal": rgb = 0x008080; break;
                case "aqua": rgb = 0x00FFFF; break;
                case "magenta": rgb = 0xFF00FF; break;
                default: color = new Color(0f, 0f, 0f, 0f); return false;
            }
            color = new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
            return true;
        }
    }
}
