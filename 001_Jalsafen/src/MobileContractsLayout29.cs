/*
 * Searches for a drawer and its square tab that fit inside a margin-inset safe area without
 * touching any obstacle rectangle, preferring positions near a requested tab point. Calculate
 * tries a 270-unit drawer, then a 240-unit one, each scaled by the clamped density. For each width
 * it builds candidate tab x and drawer y values from the preferred point, the area edges and both
 * sides of every obstacle. Each candidate is checked with Overlaps and scored, and the lowest
 * score wins. When nothing fits or the input is unusable, the default value comes back with Valid
 * false.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>Stateless layout arithmetic for the mobile contracts drawer and its tab.</summary>
    public struct MobileContractsLayout29
    {
        public bool Valid;
        public float Density;
        public Rect Tab, Drawer, Header, Row0, Row1, Row2;

        /// <summary>
        /// Indices 0 and 1 return their own rows; any other index, negative ones included, returns
        /// Row2.
        /// </summary>
        public Rect Row(int index)
        {
            return index == 0 ? Row0 : index == 1 ? Row1 : Row2;
        }

        public static MobileContractsLayout29 Calculate(Rect safe, float density, Vector2 preferredTab, IReadOnlyList<Rect> obstacles)
        {
            MobileContractsLayout29 layout = new MobileContractsLayout29();
            if (!Finite(safe.x) || !Finite(safe.y) || !Finite(safe.width) || !Finite(safe.height)
                || !Finite(density) || density <= 0 || !Finite(preferredTab.x) || !Finite(preferredTab.y)) { return layout; }
            // Density is clamped to 0.5–4 and every size scales with it: a 4-unit margin and gap,
            // and a 44-unit square tab.
            float scale = Mathf.Clamp(density, .5f, 4f), margin = 4 * scale, gap = 4 * scale, target = 44 * scale;
            Rect bounds = new Rect(safe.x + margin, safe.y + margin, safe.width - margin * 2, safe.height - margin * 2);
            // The area must hold at least the narrow drawer, its gap and the tab (240 + 4 + 44 =
            // 288), and the drawer's 170 height.
            if (bounds.width < 288 * scale || bounds.height < 170 * scale) { return layout; }
            float bestCost = float.PositiveInfinity;
            int count = obstacles == null ? 0 : obstacles.Count;
            // A single non-finite obstacle makes the whole result invalid.
            for (int a = 0; a < count; a++)
            {
                if (!Finite(obstacles[a].x) || !Finite(obstacles[a].y) || !Finite(obstacles[a].width) || !Finite(obstacles[a].height)) { return layout; }
            }
            for (int attempt = 0; attempt < 2; attempt++)
            {
                float width = (attempt == 0 ? 270f : 240f) * scale, height = 170 * scale;
                if (bounds.width < width + gap + target) { continue; }
                // Indices -2 and -1 try the preferred x and the right edge. Each obstacle k then
                // gives two values: 2k places the tab just left of it and 2k+1 places the drawer
                // just right of it. The clamp keeps the drawer inside the left edge and the tab
                // inside the right edge.
                for (int xi = -2; xi < count * 2; xi++)
                {
                    float x = xi == -2 ? preferredTab.x : xi == -1 ? bounds.xMax - target
                        : xi % 2 == 0 ? obstacles[xi / 2].xMin - gap - target : obstacles[xi / 2].xMax + width + gap * 2;
                    x = Mathf.Clamp(x, bounds.xMin + width + gap, bounds.xMax - target);
                    // Rows likewise try the preferred y, the top, the bottom, then positions above
                    // and below each obstacle.
                    for (int yi = -3; yi < count * 2; yi++)
                    {
                        float y = yi == -3 ? preferredTab.y : yi == -2 ? bounds.yMin : yi == -1 ? bounds.yMax - height
                            : yi % 2 == 0 ? obstacles[yi / 2].yMin - height - gap : obstacles[yi / 2].yMax + gap;
                        y = Mathf.Clamp(y, bounds.yMin, bounds.yMax - height);
                        Rect drawer = new Rect(x - gap - width, y, width, height);
                        // The tab follows the preferred y as far as the drawer's height allows.
                        float tabY = Mathf.Clamp(preferredTab.y, drawer.yMin, drawer.yMax - target);
                        Rect tab = new Rect(x, tabY, target, target);
                        if (Overlaps(drawer, obstacles, gap) || Overlaps(tab, obstacles, gap)) { continue; }
                        float dx = (tab.x - preferredTab.x) / scale, dy = (tab.y - preferredTab.y) / scale;
                        // The cost is the squared tab distance from the preferred point in
                        // unscaled units, plus four times the drawer's vertical offset, plus 1800
                        // for the narrow drawer. A tab 10 units off in x with the drawer level
                        // costs 100. The strict comparison keeps the first of equal candidates.
                        float cost = dx * dx + dy * dy + Mathf.Abs(drawer.y - preferredTab.y) / scale * 4f + attempt * 1800f;
                        if (cost >= bestCost) { continue; }
                        bestCost = cost;
                        // The header and three 40-unit rows are inset 10 units and stacked at 4,
                        // 42, 82 and 122, ending at 162 inside the 170 drawer.
                        float rowHeight = 40 * scale;
                        layout = new MobileContractsLayout29
                        {
                            Valid = true, Density = scale, Tab = tab, Drawer = drawer,
                            Header = new Rect(drawer.x + 10 * scale, drawer.y + 4 * scale, drawer.width - 20 * scale, 36 * scale),
                            Row0 = new Rect(drawer.x + 10 * scale, drawer.y + 42 * scale, drawer.width - 20 * scale, rowHeight),
                            Row1 = new Rect(drawer.x + 10 * scale, drawer.y + 82 * scale, drawer.width - 20 * scale, rowHeight),
                            Row2 = new Rect(drawer.x + 10 * scale, drawer.y + 122 * scale, drawer.width - 20 * scale, rowHeight)
                        };
                    }
                }
            }
            return layout;
        }

        /// <summary>
        /// Obstacles with zero or negative size are ignored. The others are grown by gap on every
        /// side, and exact contact at that distance does not count as overlap.
        /// </summary>
        public static bool Overlaps(Rect rect, IReadOnlyList<Rect> obstacles, float gap = 0)
        {
            if (obstacles == null) { return false; }
            for (int a = 0; a < obstacles.Count; a++)
            {
                Rect box = obstacles[a];
                if (box.width > 0 && box.height > 0 && rect.xMin < box.xMax + gap && rect.xMax > box.xMin - gap
                    && rect.yMin < box.yMax + gap && rect.yMax > box.yMin - gap) { return true; }
            }
            return false;
        }

        private static bool Finite(float f)
        {
            return !float.IsNaN(f) && !float.IsInfinity(f);
        }
    }
}
