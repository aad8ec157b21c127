using UnityEngine;

namespace Jalsafen {
    public static class PixelLook20 {
        public static bool Sharp;
        public static float IntScale = 0f;
        public static Vector4 AuraTuning;
        static RenderTexture big;

        // Point-upscales to the next integer multiple so the remaining
        // non-integer scale is filtered smoothly
        public static Texture Sharpen(Texture shown, float scale) {
            // Returns the input unchanged when sharpening is off or the scale is within 0.001 of a
            // whole number, since point filtering alone is exact then.
            if (!Sharp || shown == null || Mathf.Abs(scale - Mathf.Round(scale)) < 0.001f) return shown;
            // Example: scale 2.4 gives k = 4, so a 320x180 image becomes 1280x720 before the final
            // bilinear downscale.
            int k = Mathf.CeilToInt(scale) + 1;
            int w = shown.width * k, h = shown.height * k;
            // The target is rebuilt only when the needed size changes; the old one is released and
            // destroyed so GPU memory is not leaked.
            if (big == null || big.width != w || big.height != h) {
                if (big != null) { big.Release(); Object.Destroy(big); }
                big = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32,
                                        RenderTextureReadWrite.sRGB) { filterMode = FilterMode.Bilinear, name = "PixelSharpRT" };
            }
            var prev = RenderTexture.active;
            bool srgb = GL.sRGBWrite;
            // Point filtering on the source keeps pixel edges hard in the integer upscale.
            shown.filterMode = FilterMode.Point;
            // In linear color space the blit must encode to sRGB for the sRGB target; the previous
            // flag and active target are restored afterward.
            GL.sRGBWrite = QualitySettings.activeColorSpace == ColorSpace.Linear;
            Graphics.Blit(shown, big);
            GL.sRGBWrite = srgb;
            RenderTexture.active = prev;
            return big;
        }
        // Outline settings read by the pixel lines pass
        public static float LumaLines = 1f;
        public static float DepthLines = 0f;
        public static float DepthWidth = 1f;
        public static float LineWorld = 31f / 1000f; // constant world-space thickness
        public static float DepthStep = 0.035f;      // relative depth break for a contour (linear01)
    }
}
