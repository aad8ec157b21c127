/*
 * Cuts a fixed set of textures out of one 1536×1024 readable reference image and draws them with
 * IMGUI as a framed panel with cards, buttons, icons and badges. The first public call runs
 * Resolve once, which loads the image and bakes every piece through Fragment, CleanPanel or
 * StatusMask, and each of those ends in Bake. The drawing methods act only during Repaint and
 * resolve lazily, then draw with Patch (whole texture), Slice (nine-slice) or Atlas (region of the
 * reference image). All state is static, and Reset clears it when a play session starts. A second
 * class holds static layout and interaction records that StreamEntryReview01.Active gates.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// First pixel-derived streaming entry self-build.
    /// Every runtime texture is cut from the reference image and assembled below.
    /// </summary>
    public static class StreamEntryArt01
    {
        /// <summary>
        /// Resolve rejects a reference image of any other size, and At and Atlas compute indices
        /// and UVs from these two dimensions.
        /// </summary>
        private const int SourceWidth = 1536;
        private const int SourceHeight = 1024;
        private const string SourcePath = "JalsafenArt/StreamEntry01/reference";

        private static Texture2D source;
        private static readonly Texture2D[] stepIcons = new Texture2D[3];
        private static readonly Texture2D[] stepBadges = new Texture2D[3];
        /// <summary>
        /// Baked textures owned by this class, created in Resolve and destroyed in Reset.
        /// </summary>
        private static Texture2D frameFill, topLeft, topRight, bottomLeft, bottomRight, crest, shortcut, providerCard, inset;
        private static Texture2D twitch, kick, twitchButton, kickButton, xp, mythic, statusDot, stepArrow;
        /// <summary>
        /// Set as soon as Resolve starts, so a failed load is not retried until Reset runs.
        /// </summary>
        private static bool resolved;

        private static readonly Color Navy = new Color32(8, 16, 29, 255);

        /// <summary>
        /// Selects the colour test that Visible uses to decide which source pixels Fragment keeps;
        /// None keeps every pixel.
        /// </summary>
        private enum Mask
        {
            None,
            Violet,
            Green,
            Gold,
            Ivory,
            Crest
        }

        /// <summary>
        /// Runs at SubsystemRegistration, before any scene loads at play start, so textures from an
        /// earlier session are destroyed and Resolve runs again. The source asset is only dropped,
        /// not destroyed.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            Release(frameFill); Release(topLeft); Release(topRight);
            Release(bottomLeft); Release(bottomRight); Release(crest);
            Release(shortcut); Release(providerCard); Release(inset);
            Release(twitch); Release(kick); Release(twitchButton);
            Release(kickButton); Release(xp); Release(mythic);
            Release(statusDot); Release(stepArrow);
            for (int i = 0; i < 3; i++)
            {
                Release(stepIcons[i]);
                Release(stepBadges[i]);
                stepIcons[i] = stepBadges[i] = null;
            }
            shortcut = crest = bottomRight = bottomLeft = topRight = topLeft = frameFill = source = null;
            mythic = xp = kickButton = twitchButton = kick = twitch = inset = providerCard = stepArrow = statusDot = null;
            resolved = false;
        }

        private static void Release(Texture2D texture)
        {
            if (!texture) return;
            // Destroy is deferred and works only in play mode, so edit mode uses DestroyImmediate.
            if (Application.isPlaying) Object.Destroy(texture);
            else Object.DestroyImmediate(texture);
        }

        public static bool Ready
        {
            // True only when the reference image loaded and at least the shortcut and crest
            // textures were baked.
            get { Resolve(); return source && shortcut && crest; }
        }

        public static Texture2D SourceTexture
        {
            get { Resolve(); return source; }
        }

        private static void Resolve()
        {
            if (resolved) return;
            resolved = true;
            source = Resources.Load<Texture2D>(SourcePath);
            // If the image is missing, unreadable or the wrong size, every baked texture stays
            // null. Drawing then skips them, and Frame falls back to a solid navy fill.
            if (!source || !source.isReadable || source.width != SourceWidth || source.height != SourceHeight)
                return;

            // GetPixels32 returns rows from the bottom up, so every lookup below goes through At.
            Color32[] p = source.GetPixels32();

            // Only interior stone may be repeated. Every visual edge stays a source-pixel slice.
            frameFill = Bake(new[] { (Color32)Navy }, 1, 1, "navy frame interior");
            // Each polygon is a flat list of x,y pairs in slice coordinates with y running down.
            // Here pixel (0,0) lies outside the edge from (0,28) to (28,0), so the corner is cut
            // away and stays transparent.
            topLeft = Fragment(p, "ivory top left", new RectInt(400, 118, 83, 113), Mask.None, new[] { 0, 28, 28, 0, 83, 0, 83, 113, 10, 113, 10, 76, 0, 76 });
            topRight = Fragment(p, "ivory top right", new RectInt(1400, 118, 97, 113), Mask.None, new[] { 0, 0, 68, 0, 97, 29, 97, 77, 88, 77, 88, 113, 54, 113, 54, 52, 0, 52 });
            bottomLeft = Fragment(p, "ivory bottom left", new RectInt(399, 850, 141, 112), Mask.None, new[] { 10, 0, 42, 0, 42, 35, 74, 78, 141, 78, 141, 112, 29, 112, 0, 83, 0, 34, 10, 34 });
            bottomRight = Fragment(p, "ivory bottom right", new RectInt(1399, 850, 99, 112), Mask.None, new[] { 62, 0, 88, 0, 88, 38, 99, 38, 99, 83, 72, 112, 0, 112, 0, 78, 30, 78, 62, 35 });
            crest = Fragment(p, "violet header crest", new RectInt(869, 88, 158, 79), Mask.Crest);
            shortcut = Fragment(p, "original broadcast shortcut", new RectInt(70, 245, 277, 265), Mask.None, new[] { 0, 29, 29, 0, 247, 0, 277, 30, 277, 234, 247, 265, 29, 265, 0, 234 });
            providerCard = CleanPanel(p, "gold platform card", new RectInt(474, 316, 468, 250), 18, false);
            inset = CleanPanel(p, "navy inset", new RectInt(475, 582, 955, 142), 14, false);
            twitch = Fragment(p, "Twitch mark", new RectInt(521, 343, 103, 111), Mask.Violet);
            kick = Fragment(p, "Kick mark", new RectInt(1000, 345, 99, 104), Mask.Green);
            twitchButton = CleanPanel(p, "Twitch button without label", new RectInt(496, 467, 423, 76), 17, true);
            kickButton = CleanPanel(p, "Kick button without label", new RectInt(979, 467, 424, 76), 17, true);
            xp = Fragment(p, "XP medal", new RectInt(548, 792, 79, 87), Mask.Gold);
            mythic = Fragment(p, "mythic shard", new RectInt(949, 798, 61, 79), Mask.Violet);
            statusDot = StatusMask(p, new RectInt(662, 408, 24, 25));
            stepArrow = Fragment(p, "gold step arrow", new RectInt(763, 625, 27, 44), Mask.Gold);
            stepIcons[0] = Fragment(p, "connect chain", new RectInt(508, 660, 48, 47), Mask.Ivory);
            stepIcons[1] = Fragment(p, "broadcast signal", new RectInt(821, 660, 51, 46), Mask.Ivory);
            stepIcons[2] = Fragment(p, "game control", new RectInt(1136, 660, 55, 46), Mask.Ivory);
            stepBadges[0] = CleanPanel(p, "step medal left", new RectInt(501, 599, 56, 55), 10, false);
            stepBadges[1] = CleanPanel(p, "step medal middle", new RectInt(817, 599, 56, 55), 10, false);
            stepBadges[2] = CleanPanel(p, "step medal right", new RectInt(1134, 599, 57, 55), 10, false);
        }

        private static Color32 At(Color32[] pixels, int x, int y)
        {
            // Turns a top-down y into a bottom-up row index: (x, 0) reads index 1023·1536 + x, the
            // last row of the array.
            return pixels[(SourceHeight - 1 - y) * SourceWidth + x];
        }

        /// <summary>
        /// Produces a white, opaque silhouette of the strongly red pixels in the sample, which
        /// StatusDot then tints to any colour. For example (200,60,60) passes because 200 &gt; 110
        /// and 200 &gt; 96, while every other pixel stays transparent black.
        /// </summary>
        private static Texture2D StatusMask(Color32[] original, RectInt sample)
        {
            int w = sample.width, h = sample.height;
            Color32[] p = new Color32[w * h];
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                Color32 c = At(original, sample.x + x, sample.y + y);
                if (c.r > 110 && c.r > c.g * 1.6f && c.r > c.b * 1.6f)
                    p[(h - 1 - y) * w + x] = new Color32(255, 255, 255, 255);
            }
            return Bake(p, w, h, "account status silhouette");
        }

        /// <summary>
        /// Even-odd ray cast from the pixel centre (x+0.5, y+0.5). Each polygon edge crossed on the
        /// right flips the result. A null polygon accepts every pixel.
        /// </summary>
        private static bool Inside(int x, int y, int[] polygon)
        {
            if (polygon == null) return true;
            bool inside = false;
            float tx = x + 0.5f, ty = y + 0.5f;
            for (int i = 0, j = polygon.Length - 2; i < polygon.Length; i += 2)
            {
                int xi = polygon[i], yi = polygon[i + 1], xj = polygon[j], yj = polygon[j + 1];
                // The first test means that only edges spanning ty are counted, so horizontal
                // edges never reach the division.
                if (yi > ty != yj > ty && tx < (xj - xi) * (ty - yi) / (float)(yj - yi) + xi) inside = !inside;
                j = i;
            }
            return inside;
        }

        /// <summary>
        /// Colour tests on 0–255 channels. For example (60,40,120) counts as violet because 120
        /// &gt; 85, 60 &gt; 45 and 120 &gt; 40·1.24 = 49.6.
        /// </summary>
        private static bool Visible(Color32 c, Mask mask)
        {
            bool white = c.r > 135 && c.g > 135 && c.b > 135;
            bool violet = c.b > 85 && c.r > 45 && c.b > c.g * 1.24f;
            bool gold = c.r > 80 && c.g > 50 && c.r >= c.g * 0.9f && c.g > c.b * 1.15f;
            bool green = c.g > 80 && c.g > c.r * 1.4f && c.g > c.b * 1.25f;
            if (mask == Mask.Violet) return violet || white;
            if (mask == Mask.Green) return green;
            if (mask == Mask.Gold) return gold || white;
            if (mask == Mask.Ivory) return c.r > 115 && c.g > 115 && c.b > 100;
            if (mask == Mask.Crest) return violet || gold || white;
            return true;
        }

        /// <summary>
        /// Copies a rectangle of the source, clipped by an optional polygon and an optional colour
        /// mask. Pixels that are dropped remain default(Color32), which is transparent black.
        /// </summary>
        private static Texture2D Fragment(Color32[] original, string name, RectInt sample, Mask mask, int[] polygon = null)
        {
            int w = sample.width, h = sample.height;
            Color32[] p = new Color32[w * h];
            bool[] keep = mask == Mask.None ? null : new bool[w * h];
            if (keep != null)
            {
                for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
                {
                    if (!Visible(At(original, sample.x + x, sample.y + y), mask)) continue;
                    // Each matching pixel marks its 5×5 neighbourhood, so the kept region extends
                    // two pixels past the matching colours and is clipped to the slice bounds.
                    for (int dy = -2; dy <= 2; dy++) for (int dx = -2; dx <= 2; dx++)
                    {
                        int xx = x + dx, yy = y + dy;
                        if (xx >= 0 && xx < w && yy >= 0 && yy < h) keep[yy * w + xx] = true;
                    }
                }
            }
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                if (!Inside(x, y, polygon) || (keep != null && !keep[y * w + x])) continue;
                p[(h - 1 - y) * w + x] = At(original, sample.x + x, sample.y + y);
            }
            return Bake(p, w, h, name);
        }

        /// <summary>
        /// Keeps a border band of source pixels and rebuilds the interior. Panels get flat navy.
        /// Buttons repeat, on each row, the source pixel at column border+5 (22 for border 17),
        /// which stretches that column across the inner area.
        /// </summary>
        private static Texture2D CleanPanel(Color32[] original, string name, RectInt sample, int border, bool button)
        {
            int w = sample.width, h = sample.height;
            Color32[] p = new Color32[w * h];
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                Color32 c = At(original, sample.x + x, sample.y + y);
                if (x >= border && x < w - border && y >= border && y < h - border)
                    c = button ? At(original, sample.x + border + 5, sample.y + y) : (Color32)Navy;
                p[(h - 1 - y) * w + x] = c;
            }
            return Bake(p, w, h, name);
        }

        private static Texture2D Bake(Color32[] pixels, int width, int height, string name)
        {
            // Point filtering and clamping keep the pixel-art slices sharp and stop edge bleed.
            // HideAndDontSave keeps the textures out of scenes and off automatic unloading, which
            // is why Reset destroys them explicitly.
            Texture2D baked = new Texture2D(width, height, TextureFormat.RGBA32, false, false) { name = "Stream Entry 01 / " + name, hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, anisoLevel = 0 };
            baked.SetPixels32(pixels);
            // makeNoLongerReadable=true drops the CPU copy, so these textures cannot be read back
            // or changed after baking.
            baked.Apply(false, true);
            return baked;
        }

        /// <summary>
        /// Restricts drawing to Repaint events and to rects with positive size. Layout and input
        /// passes skip the work, including the lazy Resolve.
        /// </summary>
        private static bool Paint(Rect r) { return Event.current != null && Event.current.type == EventType.Repaint && r.width > 0f && r.height > 0f; }

        private static void Solid(Rect r, Color color)
        {
            if (r.width <= 0f || r.height <= 0f) return;
            // The tint multiplies the current GUI.color, which is restored afterwards so callers'
            // colour state survives.
            Color old = GUI.color;
            GUI.color = old * color;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = old;
        }

        private static void Patch(Rect r, Texture2D texture, Color tint, bool fit = false)
        {
            if (!texture || r.width <= 0f || r.height <= 0f) return;
            Color old = GUI.color;
            GUI.color = old * tint;
            GUI.DrawTexture(r, texture, fit ? ScaleMode.ScaleToFit : ScaleMode.StretchToFill, true);
            GUI.color = old;
        }

        private static void Atlas(Rect r, RectInt sample)
        {
            if (!source || r.width <= 0f || r.height <= 0f) return;
            // Converts a top-down pixel rect to bottom-up UVs. For (484,133,385,30), yMax is 163,
            // so v = 1 − 163/1024 ≈ 0.841 and the height is 30/1024 ≈ 0.029.
            GUI.DrawTextureWithTexCoords(r, source, new Rect(sample.x / (float)SourceWidth, 1f - sample.yMax / (float)SourceHeight, sample.width / (float)SourceWidth, sample.height / (float)SourceHeight), true);
        }

        /// <summary>
        /// Nine-slice drawing. sourceBorder is the border in texture pixels and sets the UV insets.
        /// border is the on-screen border, capped at 40% of each side so the middle never goes
        /// negative.
        /// </summary>
        private static void Slice(Rect r, Texture2D texture, float sourceBorder, float border, Color tint)
        {
            if (!texture || r.width <= 0f || r.height <= 0f) return;
            // For example, with border 10 on a rect 20 pixels tall, v = min(10, 8) = 8.
            float b = Mathf.Min(border, r.width * 0.4f), v = Mathf.Min(border, r.height * 0.4f);
            float su = sourceBorder / texture.width, sv = sourceBorder / texture.height;
            Color old = GUI.color;
            GUI.color = old * tint;
            for (int row = 0; row < 3; row++) for (int column = 0; column < 3; column++)
            {
                float x = column == 0 ? r.x : (column == 1 ? r.x + b : r.xMax - b);
                float y = row == 0 ? r.y : (row == 1 ? r.y + v : r.yMax - v);
                float w = column == 1 ? r.width - 2f * b : b;
                float h = row == 1 ? r.height - 2f * v : v;
                Rect rect = new Rect(x, y, w, h);
                Texture2D t = texture;
                float u0 = column == 0 ? 0f : (column == 1 ? su : 1f - su);
                // GUI rows run downward but UVs run upward, so screen row 0 samples the top band
                // starting at 1 − sv.
                float v0 = row == 0 ? 1f - sv : (row == 1 ? sv : 0f);
                float ru = column == 1 ? 1f - 2f * su : su;
                float rv = row == 1 ? 1f - 2f * sv : sv;
                GUI.DrawTextureWithTexCoords(rect, t, new Rect(u0, v0, ru, rv), true);
            }
            GUI.color = old;
        }

        public static void Frame(Rect r)
        {
            if (!Paint(r)) return;
            Resolve();
            // Scales against a 1096×840 layout, clamped to [0.43, 1]. A 548×420 rect gives 0.5.
            float scale = Mathf.Clamp(Mathf.Min(r.width / 1096f, r.height / 840f), 0.43f, 1f);
            // c reserves a strip above the canvas that the crest overhangs, because the crest is
            // placed from r.y rather than canvas.y.
            float hs = scale, c = 30f * scale;
            Rect canvas = new Rect(r.x, r.y + c, r.width, r.height - c);
            Rect inner = new Rect(canvas.x + 9f * scale, canvas.y + 15f * scale, canvas.width - 18f * scale, canvas.height - 23f * scale);
            // The 1×1 navy texture is stretched over the inner area. Solid covers the case where
            // baking never ran.
            if (frameFill) Patch(inner, frameFill, Color.white);
            else Solid(inner, Navy);
            if (!source) return;
            // Edge strips stretch regions straight from the reference image; the corner pieces
            // drawn after them cover their ends.
            Atlas(new Rect(canvas.x + 80f * scale, canvas.y + 15f * scale, canvas.width - 176f * scale, 30f * scale), new RectInt(484, 133, 385, 30));
            Atlas(new Rect(canvas.x + 140f * scale, canvas.yMax - 28f * scale, canvas.width - 239f * scale, 27f * scale), new RectInt(540, 934, 858, 27));
            Atlas(new Rect(canvas.x + 9f * scale, canvas.y + 110f * scale, 31f * scale, canvas.height - 222f * scale), new RectInt(409, 231, 31, 619));
            Atlas(new Rect(canvas.xMax - 35f * scale, canvas.y + 110f * scale, 32f * scale, canvas.height - 222f * scale), new RectInt(1462, 231, 32, 619));
            Patch(new Rect(canvas.x, canvas.y, 83f * scale, 113f * scale), topLeft, Color.white);
            Patch(new Rect(canvas.xMax - 97f * scale, canvas.y, 97f * scale, 113f * scale), topRight, Color.white);
            Patch(new Rect(canvas.x, canvas.yMax - 112f * scale, 141f * scale, 112f * scale), bottomLeft, Color.white);
            Patch(new Rect(canvas.xMax - 99f * scale, canvas.yMax - 112f * scale, 99f * scale, 112f * scale), bottomRight, Color.white);
            Patch(new Rect(r.center.x - 79f * hs, r.y, 158f * hs, 79f * hs), crest, Color.white);
        }

        public static void Inset(Rect r) { if (Paint(r)) { Resolve(); Slice(r, inset, 14, 10f, Color.white); } }
        public static void ProviderCard(Rect r) { if (Paint(r)) { Resolve(); Slice(r, providerCard, 18, 11f, Color.white); } }

        public static void Shortcut(Rect r, float hover, float time)
        {
            if (!Paint(r)) return;
            Resolve();
            // Multiplier of 1 up to 1.06 with hover, plus a pulse of up to 0.012. With full hover
            // at a sine peak the result is 1.072.
            float p = 1f + Mathf.Clamp01(hover) * 0.06f + (0.5f + 0.5f * Mathf.Sin(time * 1.8f)) * 0.012f;
            Patch(r, shortcut, new Color(p, p, p, 1f), true);
        }

        public static void Platform(Rect r, bool isKick) { if (Paint(r)) { Resolve(); Patch(r, isKick ? kick : twitch, Color.white, true); } }

        public static void ConnectButton(Rect r, bool isKick, float hover, bool enabled)
        {
            if (!Paint(r)) return;
            Resolve();
            // Disabled buttons are dimmed to 0.48 whatever the hover value is.
            float p = enabled ? 1f + Mathf.Clamp01(hover) * 0.08f : 0.48f;
            Slice(r, isKick ? kickButton : twitchButton, 17, 9f, new Color(p, p, p, 1f));
        }

        public static void XpIcon(Rect r) { if (Paint(r)) { Resolve(); Patch(r, xp, Color.white, true); } }
        public static void MythicIcon(Rect r) { if (Paint(r)) { Resolve(); Patch(r, mythic, Color.white, true); } }
        public static void StatusDot(Rect r, Color color) { if (Paint(r)) { Resolve(); Patch(r, statusDot, color, true); } }
        public static void StepArrow(Rect r) { if (Paint(r)) { Resolve(); Patch(r, stepArrow, Color.white, true); } }
        /// <summary>
        /// Out-of-range step values are clamped to 0–2, so they reuse the first or last icon
        /// instead of indexing out of bounds.
        /// </summary>
        public static void StepIcon(Rect r, int step) { if (Paint(r)) { Resolve(); Patch(r, stepIcons[Mathf.Clamp(step, 0, 2)], Color.white, true); } }
        public static void StepBadge(Rect r, int step) { if (Paint(r)) { Resolve(); Slice(r, stepBadges[Mathf.Clamp(step, 0, 2)], 10, 6f, Color.white); } }
    }

    /// <summary>
    /// Review-only stream entry state, active only in the editor while validation mode is on.
    /// </summary>
    public static class StreamEntryReview01
    {
        /// <summary>
        /// One drawn text element: its rect, content, role, font size, the height it needs and
        /// whether it was clipped.
        /// </summary>
        public struct Record
        {
            public Rect Rect;
            public string Text;
            public string Role;
            public int FontSize;
            public float RequiredHeight;
            public bool Clipped;
        }

        public static bool Enabled, SignedIn, MeLive, Visible, ShortcutVisible, MobileFlat;
        public static StreamEntryAccountState01 TwitchState, KickState;
        public static Vector2? PointerPixels;
        public static int ActionCount, Frame;
        public static string LastAction = "";
        public static readonly Dictionary<string, Rect> Buttons = new Dictionary<string, Rect>();
        public static readonly List<Record> Texts = new List<Record>();
        public static Rect Window, Shortcut, Close, Content, HeaderBonuses;
        public static float ScrollMax, ScrollY, Scale;
        /// <summary>
        /// Requires the Enabled flag, the editor and ArtAssets.ValidationMode all at once. Enabled
        /// alone has no effect in a player build.
        /// </summary>
        public static bool Active { get { return Enabled && Application.isEditor && ArtAssets.ValidationMode; } }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            // Restores every field to its default at SubsystemRegistration so nothing carries over
            // between play sessions. Scale returns to 1, not 0.
            Enabled = SignedIn = MeLive = Visible = ShortcutVisible = MobileFlat = false;
            TwitchState = KickState = default(StreamEntryAccountState01);
            PointerPixels = null; LastAction = ""; ActionCount = Frame = 0;
            Window = Shortcut = Close = Content = HeaderBonuses = new Rect(); ScrollMax = ScrollY = 0f; Scale = 1f;
            Buttons.Clear(); Texts.Clear();
        }
    }
}
