/*
 * Draws panels, tabs and buttons as nine-slice pieces cut from one atlas loaded from Resources. It
 * falls back to flat colored fills when the atlas is absent. Each public method forwards a row,
 * cap sizes and a border limit to Draw, which only paints during Repaint. The slice edges are
 * computed into shared static arrays and reused on every call.
 */
using UnityEngine;

namespace Jalsafen
{
    /// <summary>Transparent nine-slice panel, tab and button surfaces.</summary>
    public static class RelicPanelArt28
    {
        private static readonly Color Navy = Art.Hex("101329").linear, Violet = Art.Hex("be72ff").linear, Ivory = Art.Hex("e1cbae").linear, Gold = Art.Hex("dcb173").linear, Amethyst = Art.Hex("6811b3").linear;
        /// <summary>
        /// loaded stays true after a failed load, so a missing atlas is not looked up again until
        /// Reset.
        /// </summary>
        private static Texture2D atlas; private static bool loaded;
        private static readonly float[] dx = new float[4], dy = new float[4], sx = new float[4], sy = new float[4];

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset() { atlas = null; loaded = false; }

        private static void Load()
        {
            if (loaded) return; loaded = true;
            atlas = Resources.Load<Texture2D>("JalsafenArt/RelicPanel28/surfaces");
        }

        public static bool Ready { get { Load(); return atlas; } }

        /// <summary>
        /// Pixel rects in the atlas with a top-left origin. Row 0 is panels, 1 is tabs and 2 is
        /// buttons, and each row has an unselected and a selected variant.
        /// </summary>
        private static Rect Source(bool selected, int row)
        {
            if (row == 0) return selected ? new Rect(791, 90, 701, 331) : new Rect(45, 91, 698, 330);
            if (row == 1) return selected ? new Rect(790, 506, 703, 172) : new Rect(46, 506, 697, 172);
            return selected ? new Rect(789, 768, 704, 161) : new Rect(43, 768, 702, 160);
        }
        private static bool Paintable(Rect r) { return Event.current != null && Event.current.type == EventType.Repaint && r.width > 0 && r.height > 0 && !float.IsNaN(r.width) && !float.IsNaN(r.height); }
        private static void Fill(Rect r, Color color)
        {
            if (r.width <= 0 || r.height <= 0) return;
            GUI.color = color; GUI.DrawTexture(r, Texture2D.whiteTexture);
        }
        /// <summary>
        /// Two overlapping navy fills form a rect with cut corners, laid under the nine-slice
        /// pieces.
        /// </summary>
        private static void Backing(Rect r, float edge, Color tint)
        {
            Fill(new Rect(r.x + edge, r.y + 1, r.width - edge * 2, r.height - 2), tint * Navy);
            Fill(new Rect(r.x + 1, r.y + edge, r.width - 2, r.height - edge * 2), tint * Navy);
        }
        /// <summary>
        /// Outer shape uses Violet or Ivory, inner shape is inset 2 px and uses Navy or Amethyst,
        /// and an accent square sits near each corner.
        /// </summary>
        private static void Fallback(Rect r, bool selected, bool button, float edge, Color tint)
        {
            Color outer = tint * (selected ? Violet : Ivory), inner = tint * (selected && button ? Amethyst : Navy);
            Fill(new Rect(r.x + edge, r.y, r.width - edge * 2, r.height), outer); Fill(new Rect(r.x, r.y + edge, r.width, r.height - edge * 2), outer);
            Fill(new Rect(r.x + edge, r.y + 2, r.width - edge * 2, r.height - 4), inner); Fill(new Rect(r.x + 2, r.y + edge, r.width - 4, r.height - edge * 2), inner);
            Color accent = tint * (selected ? Violet : Gold); float dot = Mathf.Max(2, edge * .5f);
            for (int yy = 0; yy < 2; yy++) for (int xx = 0; xx < 2; xx++) Fill(new Rect(xx == 0 ? r.x + dot : r.xMax - edge, yy == 0 ? r.y + dot : r.yMax - edge, dot, dot), accent);
        }
        private static void Draw(Rect r, bool selected, int row, float capX, float capY, float border)
        {
            if (!Paintable(r)) return; Load(); Color old = GUI.color;
            // Screen corners are capped at border and at 24% of the rect. A 200x40 panel gets maxX
            // 14 and maxY 9.6.
            float maxX = Mathf.Min(border, r.width * .24f), maxY = Mathf.Min(border, r.height * .24f);
            try {
                if (!atlas) { Fallback(r, selected, row == 2, Mathf.Min(maxX, maxY), old); return; }
                Backing(r, Mathf.Min(maxX, maxY), old); GUI.color = old; Rect s = Source(selected, row);
                dx[0] = r.x; dx[1] = r.x + maxX; dx[2] = r.xMax - maxX; dx[3] = r.xMax;
                dy[0] = r.y; dy[1] = r.y + maxY; dy[2] = r.yMax - maxY; dy[3] = r.yMax;
                // The division by 1536 and 1024 gives atlas UVs. The sy values are flipped below
                // with 1 - sy because the Source rects count down from the top.
                sx[0] = s.x / 1536f; sx[1] = (s.x + capX) / 1536f; sx[2] = (s.xMax - capX) / 1536f; sx[3] = s.xMax / 1536f;
                sy[0] = s.y / 1024f; sy[1] = (s.y + capY) / 1024f; sy[2] = (s.yMax - capY) / 1024f; sy[3] = s.yMax / 1024f;
                for (int yy = 0; yy < 3; yy++) for (int xx = 0; xx < 3; xx++)
                GUI.DrawTextureWithTexCoords(new Rect(dx[xx], dy[yy], dx[xx+1]-dx[xx], dy[yy+1]-dy[yy]), atlas, new Rect(sx[xx], 1 - sy[yy+1], sx[xx+1]-sx[xx], sy[yy+1]-sy[yy]), true);
            } finally { GUI.color = old; }
        }
        public static void Panel(Rect r, bool selected = false) { Draw(r, selected, 0, 84, 84, 14); }
        public static void Tab(Rect r, bool selected = false) { Draw(r, selected, 1, 64, 56, 10); }
        /// <summary>
        /// A primary button uses the selected art variant.
        /// </summary>
        public static void Button(Rect r, bool primary = false) { Draw(r, primary, 2, 60, 40, 10); }
    }
}
