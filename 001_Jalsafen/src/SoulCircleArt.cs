using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// The soul-circle art drawn in code: a grayscale outer dial (double ring with tick runes)
    /// and inner star (a hexagram in a thin ring), 64 px each with coverage in alpha, and the flat
    /// ground quad (radius 1, facing up) both are shown on. They are only ever shown tinted.
    /// </summary>
    public static class SoulCircleArt
    {
        const int Size = 64;
        static Texture2D outerSmall, innerSmall;
        static Mesh quad;

        public static Texture2D OuterSmall => outerSmall ? outerSmall : (outerSmall = Paint("soulCircleOuter", Outer));
        public static Texture2D InnerSmall => innerSmall ? innerSmall : (innerSmall = Paint("soulCircleInner", Inner));

        public static Mesh Quad
        {
            get
            {
                if (quad) return quad;
                var mb = new MeshBuilder();
                mb.QuadUV(new Vector3(-1f, 0f, -1f), new Vector3(-1f, 0f, 1f), new Vector3(1f, 0f, 1f), new Vector3(1f, 0f, -1f),
                    new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f));
                quad = mb.Build("soulCircleQuad");
                return quad;
            }
        }

        // Coverage of a pixel at radius r (0 centre, 1 edge) and angle a (radians).
        delegate float Shape(float r, float a);

        static Texture2D Paint(string name, Shape shape)
        {
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
            {
                name = name, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp
            };
            var px = new Color32[Size * Size];
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    float u = (x + 0.5f) / Size * 2f - 1f, v = (y + 0.5f) / Size * 2f - 1f;
                    float k = Mathf.Clamp01(shape(Mathf.Sqrt(u * u + v * v), Mathf.Atan2(v, u)));
                    px[y * Size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(k * 255f));
                }
            tex.SetPixels32(px);
            tex.Apply(false, false);
            return tex;
        }

        static float Band(float r, float at, float half) => Mathf.Abs(r - at) <= half ? 1f : 0f;

        static float Outer(float r, float a)
        {
            if (r > 1f) return 0f;
            float k = Mathf.Max(Band(r, 0.94f, 0.04f), Band(r, 0.74f, 0.025f));
            // Twenty-four ticks between the rings, every third one long.
            float seg = a / (Mathf.PI * 2f) * 24f;
            float frac = Mathf.Abs(seg - Mathf.Round(seg));
            bool longTick = ((int)Mathf.Round(seg) % 3 + 3) % 3 == 0;
            if (frac < 0.12f && r > (longTick ? 0.76f : 0.82f) && r < 0.9f) k = Mathf.Max(k, 0.85f);
            return k;
        }

        static float Inner(float r, float a)
        {
            if (r > 0.7f) return 0f;
            float k = Band(r, 0.64f, 0.025f);
            // A hexagram: two triangles inscribed in radius 0.62; a point is on a side when its
            // distance to the side's line is within the stroke.
            for (int t = 0; t < 2; t++)
                for (int s = 0; s < 3; s++)
                {
                    float mid = t * Mathf.PI / 3f + s * Mathf.PI * 2f / 3f + Mathf.PI / 3f;
                    float d = r * Mathf.Cos(a - mid);
                    if (Mathf.Abs(d - 0.31f) < 0.022f && r < 0.63f) k = Mathf.Max(k, 0.9f);
                }
            if (r < 0.07f) k = Mathf.Max(k, 0.7f);
            return k;
        }
    }
}
