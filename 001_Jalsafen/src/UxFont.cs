using System;

using UnityEngine;

namespace Jalsafen {
    /// <summary>
    /// v3 §12: two text paths. `Display` scales PixelFont's one-unit drawing
    /// by an INTEGER physical factor and measures every primitive through the
    /// same physical factor, so no interior ink edge depends on rounding.
    /// `Text` draws the Barlow body/strong pair (with fallbacks), shrinking to
    /// a floor and then ellipsizing.
    /// </summary>
    public static class UxFont {
        const string BodyPath = "JalsafenArt/Unified/Barlow-Medium";
        const string StrongPath = "JalsafenArt/Unified/Barlow-SemiBold";
        const string FallbackPath = "JalsafenArt/PipSpeech10/Body";
        static Font body, strong;
        static bool loaded;
        static GUIStyle style;
        const string Ellipsis = "…";

        /// <summary>
        /// Shrink floors by text role, passed as Text's floor: a caption shrinks down to the design
        /// floor that Text defaults to, and no lower.
        /// </summary>
        public static class Roles {
            public const int Capition = 13;
        }

        /// <summary>
        /// Statics are cleared before scene load so a play session with domain reload disabled
        /// starts with no stale font or style.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetState() {
            strong = body = null;
            loaded = false;
            style = null;
        }

        static void Load() {
            // A missing pair is retried on every call, since `loaded` alone does not return early.
            if (loaded && body && strong) return;
            loaded = true;
            body = Resources.Load<Font>(BodyPath);
            strong = Resources.Load<Font>(StrongPath);
            // 10px Body only if the Barlow pair is absent; the built-in font last.
            if (!body) body = Resources.Load<Font>(FallbackPath);
            // If only one Barlow font loads, the other weight reuses it; the built-in font is used
            // only when neither a body font nor the fallback loads.
            if (!strong) strong = body;
            if (!body) body = strong = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        }

        static GUIStyle Style(bool bold, int size) {
            Load();
            // G1: ONE shared style; a bare text string never wraps. Fixed-rect
            // draws always use exactly the measured size (the fit loop owns shrinking).
            if (style == null) style = new GUIStyle {
                padding = new RectOffset(), margin = new RectOffset(),
                richText = false, clipping = TextClipping.Overflow, wordWrap = false,
            };
            style.font = bold ? strong : body;
            style.fontStyle = FontStyle.Normal; // v3 §F2: no synthetic italic/bold
            // Font sizes under 1 are raised to 1.
            style.fontSize = Mathf.Max(1, size);
            style.wordWrap = false;
            return style;
        }

        /// <summary>
        /// v3 §K3: the smallest design size any text may use; smaller sizes
        /// are raised to it.
        /// </summary>
        public static int MinUnits;
        /// <summary>
        /// When MinUnits is zero or negative no lifting happens.
        /// </summary>
        public static int Lifted(int size) => MinUnits <= 0 || size >= MinUnits ? size : MinUnits;

        // ---------------------------------------------------------------
        // v3 §11.2/12: display weight. From phys 3 up, an integer stud of
        // floor((phys + 1) / 3) physical px is added to the measured width
        // and handed to PixelFont when drawing.
        // ---------------------------------------------------------------
        public static float Heavy(float phys) =>
            phys >= 3 ? Mathf.Floor((phys + 1) / 3) : 0; // k=3 base / k=5 heavy

        /// <summary>Width of one physically-measured line (see DisplayWidthPhys).</summary>
        public static float DisplayWidth(string text, float px) {
            float s = Scale, p = Phys(px, s);
            return DisplayWidthPhys(text, p) / s;
        }

        /// <summary>Physical width of a line: PixelFont's width plus the `Heavy` stud.</summary>
        public static float DisplayWidthPhys(string text, float phys) =>
            PixelFont.Width(text, phys) + Heavy(phys);

        /// <summary>
        /// Glyphs are 7 cells tall, accents 3 above and descents 2 below, each cell one physical
        /// step.
        /// </summary>
        public static float DisplayHeight(float px) { float s = Scale; return Phys(px, s) * 7f / s; }
        public static float DisplayAccent(float px) { float s = Scale; return Phys(px, s) * 3f / s; }
        public static float DisplayDescent(float px) { float s = Scale; return Phys(px, s) * 2f / s; }

        /// <summary>
        /// Draws `text` in the pixel font, aligned in `r`, shrinking one
        /// physical step at a time down to `floorPx`; never leaves `r`
        /// (falls back to `Text` when even the floor is too wide).
        /// </summary>
        public static float Display(UnityEngine.Rect r, string text, float px, Color color,
                                    TextAnchor align = TextAnchor.MiddleCenter, bool shadow = true,
                                    float floorPx = 1.25f) {
            float s = Scale;
            float phys = Phys(px, s);
            // The floor is never above the starting size, so a floor larger than the request
            // cannot grow the text.
            float floor = Mathf.Min(phys, Phys(floorPx, s));
            float w = DisplayWidthPhys(text, phys) / s;
            // Shrinking goes one physical pixel at a time, so each size tried is a whole physical
            // size.
            while (w > r.width && phys > floor) {
                phys--;
                w = DisplayWidthPhys(text, phys) / s;
            }
            if (w > r.width) {
                // Fallback: the strong font at about 1.3x the glyph height, never below 13.
                int weight = Mathf.Max(13, Mathf.RoundToInt(phys * 7f / s * 1.30f));
                Text(r, text, weight, color, align, bold: true, floor: 13);
                return 0f; // the returned line height is 0 - caller's layout is a fixed block
            }
            float x = align == TextAnchor.UpperLeft || align == TextAnchor.MiddleLeft || align == TextAnchor.LowerLeft
                ? r.x : align == TextAnchor.UpperRight || align == TextAnchor.MiddleRight || align == TextAnchor.LowerRight
                ? r.xMax - w : r.center.x - w / 2f;
            // Vertical centring uses half of the 7-cell glyph height.
            float y = r.center.y - phys * 3.5f / s;
            DrawPixels(x, y, text, phys, color, shadow);
            return phys / s;
        }

        /// <summary>
        /// Paints PixelFont at the pixel-rounded physical position with the
        /// `Heavy` stud, under an identity GUI.matrix that is restored after.
        /// </summary>
        public static void DrawPixels(float x, float y, string text, float phys, Color color, bool shadow) {
            // Painting and the matrix swap happen only on Repaint.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            var saved = GUI.matrix;
            var parent = saved.MultiplyPoint3x4(new Vector3(x, y, 0));
            GUI.matrix = Matrix4x4.identity;
            try {
                PixelFont.DrawUx(Mathf.Round(parent.x), Mathf.Round(parent.y), text, phys,
                                 UxTokens.Tint(color), shadow, Heavy(phys));
            } finally { GUI.matrix = saved; }
        }

        /// <summary>
        /// One GUIContent is shared by measuring and drawing, so these calls are not reentrant or
        /// thread-safe.
        /// </summary>
        static readonly GUIContent temp = new GUIContent();

        /// <summary>Width of one line of `rendered` at (size, bold).</summary>
        public static float Width(string rendered, int size, bool bold = false) {
            temp.text = rendered ?? "";
            return Style(bold, Lifted(size)).CalcSize(temp).x;
        }

        /// <summary>Height of one line for (size, bold) -- font height, independent of content.</summary>
        public static float LineHeight(int size, bool bold = false) {
            temp.text = "Hg";
            return Style(bold, Lifted(size)).CalcSize(temp).y;
        }

        /// <summary>One line, auto-shrink to floor, then ellipsis. v3 §AUDIT: a shrink never goes below the design floor.</summary>
        public static int Text(UnityEngine.Rect r, string text, int size, Color color,
                               TextAnchor align = TextAnchor.MiddleLeft, bool bold = false, int floor = 13) {
            // The text is localised before fitting, so width is measured on the string actually
            // drawn.
            string s = Loc.T(text) ?? "";
            size = Lifted(size); floor = Lifted(floor);
            int px = FitSize(s, r.width, size, floor, bold);
            s = FitString(s, r.width, px, bold);
            Draw(r, s, px, color, align, bold);
            return px;
        }

        /// <summary>Longest complete candidate that really fits; last candidate follows the normal ellipsis path.</summary>
        public static int TextFirstFit(UnityEngine.Rect r, string[] candidates, int size, Color color,
                                       TextAnchor align = TextAnchor.MiddleLeft, bool bold = false, int floor = 13) {
            size = Lifted(size); floor = Lifted(floor);
            // Earlier candidates are used only if they fit whole at some size down to the floor;
            // the last always goes through the ellipsis path.
            for (int i = 0; i < candidates.Length - 1; i++) {
                string s = Loc.T(candidates[i]) ?? "";
                int px = FitSize(s, r.width, size, floor, bold);
                if (Width(s, px, bold) <= r.width) { Draw(r, s, px, color, align, bold); return px; }
            }
            return Text(r, candidates[candidates.Length - 1], size, color, align, bold, floor);
        }

        public static int FitSize(string rendered, float width, int size, int floor, bool bold) {
            int px = size;
            // Stops at the first size that fits or at the floor, even if the text is still too
            // wide.
            for (; px > floor && Width(rendered, px, bold) > width; px--) { }
            return px;
        }

        public static string FitString(string rendered, float width, int size, bool bold) {
            if (Width(rendered, size, bold) <= width) return rendered;
            // Binary search for the longest prefix that still fits with an ellipsis; `mid` rounds
            // up so `lo = mid` always advances.
            int lo = 0, hi = rendered.Length;
            while (lo < hi) {
                int mid = (lo + hi + 1) / 2;
                string candidate = rendered.Substring(0, mid).TrimEnd() + Ellipsis;
                if (Width(candidate, size, bold) <= width) lo = mid; else hi = mid - 1;
            }
            // If no prefix fits, the ellipsis alone is returned even if it is too wide itself.
            return lo > 0 ? rendered.Substring(0, lo).TrimEnd() + Ellipsis : Ellipsis;
        }

        static void Draw(UnityEngine.Rect r, string rendered, int size, Color color, TextAnchor align, bool bold) {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            var st = Style(bold, Lifted(size));
            st.alignment = align;
            st.normal.textColor = color;
            temp.text = rendered;
            GUI.Label(r, temp, st);
        }

        /// <summary>G3: the render path's real effective scale (never authored Screen.width/height).</summary>
        public static float Scale => Mathf.Max(0.01f, GUI.matrix.m00);
        /// <summary>One physical pixel, at least one.</summary>
        public static float Phys(float px, float scale) => Mathf.Max(1f, Mathf.Round(px * scale));
    }
}
