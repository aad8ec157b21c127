// Stand-in for the Unity engine: Color, Color32 and ColorUtility, real, written from the game's callers and Unity's documented behaviour.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    [Serializable]
    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; a = 1f; }

        public static Color red => new Color(1f, 0f, 0f, 1f);
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f, 1f);
        public static Color grey => new Color(0.5f, 0.5f, 0.5f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);

        public float grayscale => 0.299f * r + 0.587f * g + 0.114f * b;
        public float maxColorComponent => Math.Max(Math.Max(r, g), b);

        public Color linear => new Color(Mathf.GammaToLinearSpace(r), Mathf.GammaToLinearSpace(g), Mathf.GammaToLinearSpace(b), a);

        public static Color Lerp(Color a, Color b, float t) { t = Mathf.Clamp01(t); return LerpUnclamped(a, b, t); }
        public static Color LerpUnclamped(Color a, Color b, float t)
            => new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);

        public static Color operator +(Color a, Color b) => new Color(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a);
        public static Color operator *(Color a, Color b) => new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a * b.a);
        public static Color operator *(Color a, float b) => new Color(a.r * b, a.g * b, a.b * b, a.a * b);
        public static Color operator /(Color a, float b) => new Color(a.r / b, a.g / b, a.b / b, a.a / b);

        public static bool operator ==(Color lhs, Color rhs) => (Vector4)lhs == (Vector4)rhs;
        public static bool operator !=(Color lhs, Color rhs) => !(lhs == rhs);

        public static implicit operator Vector4(Color c) => new Vector4(c.r, c.g, c.b, c.a);
        public static implicit operator Color(Vector4 v) => new Color(v.x, v.y, v.z, v.w);

        public static void RGBToHSV(Color rgbColor, out float H, out float S, out float V)
        {
            float r = rgbColor.r, g = rgbColor.g, b = rgbColor.b;
            float max = Math.Max(r, Math.Max(g, b));
            float min = Math.Min(r, Math.Min(g, b));
            float delta = max - min;
            V = max;
            if (max <= 0f || delta <= 0f) { H = 0f; S = 0f; return; }
            S = delta / max;
            float h;
            if (r >= max) h = (g - b) / delta;
            else if (g >= max) h = 2f + (b - r) / delta;
            else h = 4f + (r - g) / delta;
            h /= 6f;
            if (h < 0f) h += 1f;
            H = h;
        }

        // As Unity's default (hdr), values above 1 are kept.
        public static Color HSVToRGB(float H, float S, float V)
        {
            Color c = white;
            if (S == 0f) { c.r = V; c.g = V; c.b = V; }
            else if (V == 0f) { c.r = 0f; c.g = 0f; c.b = 0f; }
            else
            {
                float hue = H * 6f;
                int sector = (int)Math.Floor(hue);
                float f = hue - sector;
                float p = V * (1f - S);
                float q = V * (1f - S * f);
                float t = V * (1f - S * (1f - f));
                switch (sector)
                {
                    case 0: c.r = V; c.g = t; c.b = p; break;
                    case 1: c.r = q; c.g = V; c.b = p; break;
                    case 2: c.r = p; c.g = V; c.b = t; break;
                    case 3: c.r = p; c.g = q; c.b = V; break;
                    case 4: c.r = t; c.g = p; c.b = V; break;
                    case 5: c.r = V; c.g = p; c.b = q; break;
                    case 6: c.r = V; c.g = t; c.b = p; break;
                    case -1: c.r = V; c.g = p; c.b = q; break;
                }
            }
            return c;
        }

        public override bool Equals(object other) => other is Color c && r.Equals(c.r) && g.Equals(c.g) && b.Equals(c.b) && a.Equals(c.a);
        public override int GetHashCode() => ((Vector4)this).GetHashCode();

        public override string ToString() => ToString("F3");
        public string ToString(string format)
        {
            var f = CultureInfo.InvariantCulture.NumberFormat;
            return "RGBA(" + r.ToString(format, f) + ", " + g.ToString(format, f) + ", " + b.ToString(format, f) + ", " + a.ToString(format, f) + ")";
        }
    }

    [Serializable]
    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        static byte ToByte(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);

        public static implicit operator Color32(Color c) => new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);

        public static Color32 Lerp(Color32 a, Color32 b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color32((byte)(a.r + (b.r - a.r) * t), (byte)(a.g + (b.g - a.g) * t), (byte)(a.b + (b.b - a.b) * t), (byte)(a.a + (b.a - a.a) * t));
        }

        public override string ToString() => "RGBA(" + r + ", " + g + ", " + b + ", " + a + ")";
    }

    public static class ColorUtility
    {
        static readonly Dictionary<string, Color32> Named = new Dictionary<string, Color32>(StringComparer.OrdinalIgnoreCase)
        {
            { "red", new Color32(255, 0, 0, 255) }, { "cyan", new Color32(0, 255, 255, 255) }, { "blue", new Color32(0, 0, 255, 255) },
            { "darkblue", new Color32(0, 0, 160, 255) }, { "lightblue", new Color32(173, 216, 230, 255) }, { "purple", new Color32(128, 0, 128, 255) },
            { "yellow", new Color32(255, 255, 0, 255) }, { "lime", new Color32(0, 255, 0, 255) }, { "fuchsia", new Color32(255, 0, 255, 255) },
            { "white", new Color32(255, 255, 255, 255) }, { "silver", new Color32(192, 192, 192, 255) }, { "grey", new Color32(128, 128, 128, 255) },
            { "black", new Color32(0, 0, 0, 255) }, { "orange", new Color32(255, 165, 0, 255) }, { "brown", new Color32(165, 42, 42, 255) },
            { "maroon", new Color32(128, 0, 0, 255) }, { "green", new Color32(0, 128, 0, 255) }, { "olive", new Color32(128, 128, 0, 255) },
            { "navy", new Color32(0, 0, 128, 255) }, { "teal", new Color32(0, 128, 128, 255) }, { "aqua", new Color32(0, 255, 255, 255) },
            { "magenta", new Color32(255, 0, 255, 255) },
        };

        // "#RGB", "#RGBA", "#RRGGBB", "#RRGGBBAA" or a colour name; on failure the colour is black with alpha 1 and false is returned.
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 1f);
            if (string.IsNullOrEmpty(htmlString)) return false;
            if (htmlString[0] != '#')
            {
                if (Named.TryGetValue(htmlString, out Color32 named)) { color = named; return true; }
                return false;
            }
            string hex = htmlString.Substring(1);
            foreach (char ch in hex) if (!Uri.IsHexDigit(ch)) return false;
            byte[] c = { 0, 0, 0, 255 };
            switch (hex.Length)
            {
                case 3:
                case 4:
                    for (int i = 0; i < hex.Length; i++) { int v = Convert.ToInt32(hex.Substring(i, 1), 16); c[i] = (byte)(v * 17); }
                    break;
                case 6:
                case 8:
                    for (int i = 0; i < hex.Length / 2; i++) c[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
                    break;
                default:
                    return false;
            }
            color = new Color32(c[0], c[1], c[2], c[3]);
            return true;
        }

        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }

        public static string ToHtmlStringRGBA(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2") + c.a.ToString("X2");
        }
    }
}
