/*
 * Bakes textures from one readable reference image and draws them with immediate-mode GUI. The
 * first call to any property or draw method runs Resolve. Resolve loads the image once, copies its
 * pixels and builds three textures: a cropped frame with its window areas repainted, a shard
 * patch, and an LED patch that keeps only strongly red pixels. The baked textures sit in static
 * fields shared by every caller until Reset destroys them at subsystem registration; the next
 * access then bakes them again. Every draw goes through Patch, which multiplies the current GUI
 * colour by a tint and restores it afterwards.
 */
using UnityEngine;

namespace Jalsafen
{
    public static class StreamTotemArt
    {
        const string SourcePath = "JalsafenArt/StreamTotem/reference-detail";
        /// <summary>
        /// Size of the baked frame; the reference image itself must be 114 by 265, and the frame is
        /// cut from it at offset (16, 3).
        /// </summary>
        public const int ReferenceWidth = 98, ReferenceHeight = 248;

        /// <summary>
        /// source is the loaded asset; frame, crystal and led are textures created here and owned
        /// by this class.
        /// </summary>
        static Texture2D source, frame, crystal, led;
        static bool resolved;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            // Only the baked textures are destroyed; source is a loaded asset and its reference is
            // just dropped.
            Release(frame);
            Release(crystal);
            Release(led);
            led = null;
            crystal = null;
            frame = null;
            source = null;
            resolved = false;
        }

        static void Release(Texture2D texture)
        {
            if (!texture) return;
            if (Application.isPlaying) Object.Destroy(texture);
            else Object.DestroyImmediate(texture);
        }

        static void Resolve()
        {
            if (resolved) return;
            // Set before loading so that a missing, unreadable or wrongly sized image is not
            // retried on every call; all three baked textures then stay null and Ready stays false
            // until the next Reset.
            resolved = true;
            source = Resources.Load<Texture2D>(SourcePath);
            // GetPixels32 needs a CPU-readable texture, and every hard-coded coordinate below
            // assumes exactly 114 by 265.
            if (!source || !source.isReadable || source.width != 114 || source.height != 265) return;
            var pixels = source.GetPixels32();
            frame = BakeFrame(pixels);
            crystal = BakePatch(pixels, 32, 40, 70, 63, false, "StreamTotem_ApprovedShard");
            led = BakePatch(pixels, 36, 22, 14, 16, true, "StreamTotem_ApprovedLed");
        }

        static Color32 At(Color32[] pixels, int x, int y)
        {
            // GetPixels32 returns rows bottom-up, so this flips y to count from the top: y = 0
            // reads row 264, the image's top row, and y = 264 reads row 0.
            return pixels[(264 - y) * 114 + x];
        }

        static bool In(int x, int y, int left, int top, int right, int bottom)
        {
            // Half-open rectangle: left and top are included, right and bottom are excluded.
            return x >= left && x < right && y >= top && y < bottom;
        }

        static bool Silhouette(int x, int y)
        {
            // Horizontal extent of the frame outline for each source row.
            if (y < 4) return false;
            // Rows not listed below keep this 18 to 110 extent. Rows under 4 are empty, so the
            // frame's first source row (3) is always transparent.
            int left = 18, right = 110;
            if (y == 4) { left = 28; right = 102; }
            else if (y == 5) { left = 27; right = 104; }
            else if (y == 6) { left = 26; right = 104; }
            else if (y == 7) { left = 25; right = 105; }
            else if (y == 8) { left = 24; right = 107; }
            else if (y == 9) { left = 23; right = 107; }
            else if (y == 10) { left = 22; right = 108; }
            else if (y == 11) { left = 20; right = 110; }
            else if (y == 12) { left = 19; right = 111; }
            else if (y == 13) { left = 18; right = 111; }
            else if (y < 25) { left = 17; right = 111; }
            else if (y >= 99 && y < 111) { left = 17; right = 111; }
            else if (y >= 171 && y < 185) { left = 17; right = 111; }
            else if (y >= 231 && y < 242) { left = 17; right = 111; }
            else if (y == 242) { left = 19; right = 111; }
            else if (y < 245 && y >= 243) { left = 20; right = 109; }
            else if (y == 245 || y == 246) { left = 22; right = 107; }
            else if (y == 247) { left = 24; right = 105; }
            else if (y == ReferenceHeight) { left = 25; right = 104; }
            else if (y >= 249) { left = 26; right = 104; }
            // right is exclusive, matching In.
            return x >= left && x < right;
        }

        static Texture2D BakeFrame(Color32[] original)
        {
            var pixels = new Color32[ReferenceWidth * ReferenceHeight];
            for (int y = 0; y < ReferenceHeight; y++)
                for (int x = 0; x < ReferenceWidth; x++)
            {
                // sy runs from 3 to 250, so the y == ReferenceHeight and y >= 249 cases shape the
                // last three frame rows.
                int sx = x + 16, sy = y + 3;
                // Skipped pixels keep the array default of zero alpha, which gives the frame its
                // transparent outline.
                if (!Silhouette(sx, sy)) continue;

                var color = At(original, sx, sy);
                bool interiorWall = In(sx, sy, 36, 21, 97, 40);
                bool crystalWindow = In(sx, sy, 32, 40, 102, 103);
                bool glassWindow = In(sx, sy, 34, 117, 99, 168);
                bool ledWindow = In(sx, sy, 33, 182, 101, 232);
                // The four window rectangles do not overlap, so at most one branch applies to a
                // pixel.
                if (glassWindow)
                {
                    var left = At(original, 33, sy);
                    var right = At(original, 98, sy);
                    // Glass rows become a horizontal gradient between the colours at source
                    // columns 33 and 98 on the same row; at sx = 66 the weight is 33 / 65, about
                    // 0.51.
                    color = Color32.Lerp(left, right, Mathf.Clamp01((sx - 33) / 65f));
                }
                else if (ledWindow)
                {
                    var left = At(original, 34, sy);
                    var right = At(original, 96, sy);
                    // Same gradient for the LED window, between columns 34 and 96.
                    color = Color32.Lerp(left, right, Mathf.Clamp01((sx - 34) / 62f));
                }
                else if (interiorWall || crystalWindow)
                {
                    // Reuse the adjacent wall colour for the inner openings.
                    color = At(original, 31, interiorWall ? Mathf.Max(28, sy) : sy);
                }
                // Forced opaque so every pixel inside the silhouette draws solid, whatever the
                // reference alpha.
                color.a = 255;
                // Output rows are written bottom-up so frame row y = 0 becomes the texture's top
                // row, undoing the flip in At.
                pixels[(ReferenceHeight - 1 - y) * ReferenceWidth + x] = color;
            }
            return Finish(pixels, ReferenceWidth, ReferenceHeight, "StreamTotem_ApprovedFrame");
        }

        static Texture2D BakePatch(Color32[] original, int left, int top, int width,
            int height, bool redOnly, string name)
        {
            var pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
            {
                var color = At(original, left + x, top + y);
                // With redOnly, a pixel survives only if its red exceeds 35, 1.45 times its green
                // and 1.15 times its blue. (120, 60, 80) stays because 120 > 87 and 120 > 92;
                // (120, 90, 80) is cleared because 120 <= 130.5.
                if (redOnly && (color.r <= 35 || color.r <= color.g * 1.45f ||
                    color.r <= color.b * 1.15f)) color.a = 0;
                // Rows are flipped for the same reason as in BakeFrame.
                pixels[(height - 1 - y) * width + x] = color;
            }
            return Finish(pixels, width, height, name);
        }

        static Texture2D Finish(Color32[] pixels, int width, int height, string name)
        {
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            texture.name = name;
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            // HideAndDontSave keeps the texture out of the hierarchy and out of saved scenes;
            // Reset destroys it explicitly.
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.SetPixels32(pixels);
            // Uploads without mipmaps and drops the CPU copy, so the texture can no longer be read
            // or edited.
            texture.Apply(false, true);
            return texture;
        }

        public static Texture2D SourceTexture { get { Resolve(); return source; } }
        public static Texture2D FrameTexture { get { Resolve(); return frame; } }
        public static Texture2D CrystalTexture { get { Resolve(); return crystal; } }
        public static Texture2D LedTexture { get { Resolve(); return led; } }
        /// <summary>
        /// True only when all three baked textures exist.
        /// </summary>
        public static bool Ready { get { Resolve(); return frame && crystal && led; } }

        /// <summary>
        /// Size of the baked frame at its natural ratio. On touch the height is
        /// capped to the space left below <paramref name="top"/>.
        /// </summary>
        public static Vector2 FitSize(float scale, float frameHeight, float top, bool touch)
        {
            // Scales below 1 count as 1. At scale 1 on desktop the width is 64 and the height 64 ×
            // 248 / 98 ≈ 161.96, rounded to 162.
            float width = Mathf.Round((touch ? 56f : 64f) * Mathf.Max(1f, scale));
            float height = width * ReferenceHeight / ReferenceWidth;
            // Touch keeps the width and shrinks only the height. With frameHeight 600, top 420 and
            // scale 1 the cap is 600 − 420 − 94 − 8 = 78, so 141.7 becomes 78; the cap never drops
            // below 1.
            if (touch) height = Mathf.Min(height, Mathf.Max(1f, frameHeight - top - 94f * scale - 8f));
            return new Vector2(width, Mathf.Round(height));
        }

        static void Patch(Rect bounds, Texture2D texture, Color tint)
        {
            // A missing texture or an empty rect draws nothing, so draw calls made before a
            // successful bake do nothing.
            if (!texture || bounds.width <= 0 || bounds.height <= 0) return;
            var prior = GUI.color;
            // Multiplying keeps any colour or alpha the caller has already set.
            GUI.color = prior * tint;
            GUI.DrawTexture(bounds, texture, ScaleMode.StretchToFill, true);
            GUI.color = prior;
        }

        public static void DrawFrame(Rect bounds, float hover = 0f)
        {
            Resolve();
            if (!frame) return;
            // The shadow is the same frame shifted 1 px right and 2 px down at 30% black, drawn
            // first so the frame covers it.
            var shadow = bounds; shadow.x += 1f; shadow.y += 2f;
            Patch(shadow, frame, new Color(0f, 0f, 0f, .30f));
            // hover from 0 to 1 raises brightness from 1 to 1.035.
            float brightness = 1f + Mathf.Clamp01(hover) * .035f;
            Patch(bounds, frame, new Color(brightness, brightness, brightness, 1f));
        }

        /// <summary>Draws the shard with a slight brightness pulse scaled by glow.</summary>
        public static void DrawCrystal(Rect bounds, float phase, float glow = 1f)
        {
            Resolve();
            // Brightness swings by at most ±0.018 at glow 1, with one full cycle every 2π / 1.7 ≈
            // 3.7 units of phase; glow 0 stops the pulse.
            float brightness = 1f + Mathf.Sin(phase * 1.7f) * .018f * Mathf.Clamp01(glow);
            // A missing shard texture is skipped inside Patch.
            Patch(bounds, crystal, new Color(brightness, brightness, brightness, 1f));
        }

        public static void DrawLiveDot(Rect bounds, float alpha = 1f)
        {
            Resolve();
            Patch(bounds, led, new Color(1f, 1f, 1f, Mathf.Clamp01(alpha)));
        }
    }
}
