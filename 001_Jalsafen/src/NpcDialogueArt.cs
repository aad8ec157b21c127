/*
 * Draws dialogue UI pieces with Unity's immediate-mode GUI by stretching rectangles cut from a
 * single atlas texture loaded lazily from Resources. Source rectangles are given in atlas pixels
 * with a top-left origin, and Patch converts them to UVs. Panel and portrait frames are built from
 * edge strips and stepped corner pieces that share one scale factor, while replies use a
 * nine-slice layout. Because drawing goes through GUI, calls belong in OnGUI.
 */
using UnityEngine;

namespace Jalsafen {
    public static class NpcDialogueArt {
        private const string Path = "JalsafenArt/Npcs/dialogue_stone_ivory";
        /// <summary>
        /// Atlas size in pixels that all source rectangles are measured against.
        /// </summary>
        private const float SourceWidth = 1774f, SourceHeight = 887f;
        private static Texture2D atlas;
        private static bool resolved;

        /// <summary>
        /// Clears the cache when subsystems register, so a new play session reloads the atlas even
        /// if static fields survive.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset() { atlas = null; resolved = false; }

        private static bool Resolve() {
            // Loads only once. If the texture is missing, resolved still becomes true, no later
            // load is attempted, and Patch draws nothing.
            if (!resolved) { atlas = Resources.Load<Texture2D>(Path); resolved = true; }
            return atlas;
        }

        private static void Patch(Rect destination, Rect source, Color tint) {
            if (destination.width <= 0 || destination.height <= 0 || !Resolve()) return;
            var old = GUI.color; GUI.color = tint;
            // The y axis flips because UVs start at the bottom: a source at y 388 with height 64
            // maps to v = 1 - 452 / 887.
            GUI.DrawTextureWithTexCoords(destination, atlas,
                new Rect(source.x / SourceWidth, 1f - source.yMax / SourceHeight, source.width / SourceWidth, source.height / SourceHeight),
                false);
            // Restores the previous GUI.color so the tint does not affect later drawing.
            GUI.color = old;
        }

        public static void DrawPanel(Rect rect) {
            // One scale factor from a 1726 by 679 reference keeps the frame pieces in proportion.
            // The body tile is stretched over the whole rect first so the frame draws on top of
            // it.
            float scale = Mathf.Min(rect.width / 1726f, rect.height / 679f);
            Patch(rect, new Rect(768f, 388f, 128f, 64f), Color.white);
            Frame(rect, scale);
        }

        /// <summary>
        /// Same frame, scaled against a narrower 550-wide reference.
        /// </summary>
        public static void DrawPortraitFrame(Rect rect) { Frame(rect, Mathf.Min(rect.width / 550f, rect.height / 679f)); }

        public static void DrawPortraitBacking(Rect rect) {
            Patch(rect, new Rect(768f, 388f, 128f, 64f), Color.white);
        }

        private static void Frame(Rect rect, float scale) {
            // Four edge strips stretched along their length, followed by three stepped corner
            // pieces drawn over them.
            Patch(new Rect(rect.x + 151f*scale, rect.y, rect.width - 151f*scale, 40f*scale), new Rect(155f, 71f, 1410f, 40f), Color.white);
            Patch(new Rect(rect.x, rect.y + 143f*scale, 44f*scale, rect.height - 257f*scale), new Rect(4f, 214f, 44f, 403f), Color.white);
            Patch(new Rect(rect.xMax - 35f*scale, rect.y + 40f*scale, 35f*scale, rect.height - 114f*scale), new Rect(1695f, 214f, 35f, 403f), Color.white);
            Patch(new Rect(rect.x + 70f*scale, rect.yMax - 41f*scale, rect.width - 162f*scale, 41f*scale), new Rect(155f, 707f, 1410f, 41f), Color.white);
            Corner(new Rect(rect.x, rect.y, 151f*scale, 143f*scale), new Rect(4, 71, 151, 143), 0);
            Corner(new Rect(rect.x, rect.yMax - 114f*scale, 70f*scale, 114f*scale), new Rect(4, 634, 70, 114), 1);
            Corner(new Rect(rect.xMax - 92f*scale, rect.yMax - 74f*scale, 92f*scale, 74f*scale), new Rect(1638, 674, 92, 74), 2);
        }

        private static void Corner(Rect destination, Rect source, int corner) {
            // Draws the corner in 24 horizontal bands, trimming each band's left or right extent
            // to follow a slanted edge. Corner 0 starts with a left trim of 21/151 that reaches 0
            // from band 5 on. Corner 1 trims up to 23/70 of the width below source row 84, and
            // corner 2 narrows the right side below row 46.
            const int Bands = 24;
            for (int band = 0; band < Bands; band += 1) {
                float v0 = band / (float)Bands, v1 = (band + 1) / (float)Bands, left = 0f, right = 1f;
                float sourceY = v1 * source.height;
                if (corner == 0) left = Mathf.Max(0f, 21f * (1f - band / (float)Bands * 143f / 27f)) / 151f;
                if (corner == 1) left = sourceY <= 84f ? 0f : (sourceY >= 104 ? 23f / 70f : (sourceY - 84f)*23f/1400f);
                if (corner == 2) right = sourceY <= 46f ? 1f : (92f - (sourceY - 46f)*20f/28f)/92f;
                // The extra 0.02 of height makes adjacent bands overlap slightly so no gaps show
                // between them.
                Patch(new Rect(destination.x + destination.width * left, destination.y + destination.height * v0, destination.width * (right - left), destination.height * (v1 - v0) + 0.02f),
                    new Rect(source.x + source.width * left, source.y + source.height * v0, source.width * (right - left), source.height * (v1 - v0)), Color.white);
            }
        }

        public static void DrawReply(Rect rect, bool primary, bool hover) {
            // src is the full reply graphic used for the nine-slice; plate is a small patch
            // stretched under the whole rect to form the middle.
            Rect src = primary ? new Rect(77f, 493f, 547f, 185f) : new Rect(649f, 493f, 493f, 181f);
            Rect plate = primary ? new Rect(133f, 533f, 40f, 96f) : new Rect(686f, 536f, 52f, 95f);
            Color tint = hover ? new Color(1f, 1f, 0.94f) : Color.white;
            Patch(rect, plate, tint);
            float cut = primary ? 44 : 32;
            // Border sizes scale with rect.height / src.height, capped at 22% of the width and 32%
            // of the height; a primary reply 92.5 high and 300 wide gives dx = dy = 22.
            float dx = Mathf.Min(44f * rect.height / src.height, rect.width * 0.22f);
            float dy = Mathf.Min(cut * rect.height / src.height, rect.height * 0.32f);
            for (int row = 0; row < 3; row += 1)
            for (int col = 0; col < 3; col += 1) {
                // The middle cell is skipped because the plate already covers it; the other eight
                // cells take fixed 44-wide side columns and cut-high top and bottom rows from src.
                if (col == 1 && row == 1) continue;
                float x0 = col == 0 ? src.x : (col == 1 ? src.x + 44f : src.xMax - 44f);
                float y0 = row == 0 ? src.y : (row == 1 ? src.y + cut : src.yMax - cut);
                float x1 = col == 1 ? src.width - 88f : 44f;
                float y1 = row == 1 ? src.height - cut * 2 : cut;
                float px = col == 0 ? rect.x : (col == 1 ? rect.x + dx : rect.xMax - dx);
                float py = row == 0 ? rect.y : (row == 1 ? rect.y + dy : rect.yMax - dy);
                float pw = col == 1 ? rect.width - dx * 2 : dx;
                float ph = row == 1 ? rect.height - dy * 2 : dy;
                Patch(new Rect(px, py, pw, ph), new Rect(x0, y0, x1, y1), tint);
            }
        }

        public static void DrawClose(Rect rect, bool hover) {
            // Hover applies the same warm tint used by replies.
            Patch(rect, new Rect(1606f, 96f, 122f, 114f), hover ? new Color(1f,1f,0.94f) : Color.white);
        }
    }
}
