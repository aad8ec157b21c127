using UnityEngine;
using System.Collections.Generic;

namespace Jalsafen
{
    /// <summary>
    /// Layers between the generic <see cref="UxDraw"/> primitives and the petcard surfaces.
    /// Everything the petcard draws that the park/banner/market do not already draw lives here;
    /// scope is deliberately the petcard surface only, not a general UI kit.
    /// </summary>
    public static class UxPetsParts
    {
        public static readonly Color RareBlue = Art.Hex("6f9bff");

        public static Color RarityColor(int rarity)
        {
            switch (rarity)
            {
                case 1: return RareBlue;
                case 2: return UxTokens.Violet300;
                case 3: return UxTokens.Gold;
                default: return UxTokens.Muted;
            }
        }

        // Pixel art: small pixel maps baked into Texture2Ds ONCE per process (static
        // Dictionary cache + domain-reload reset, hideFlags so the editor never saves
        // them) and drawn with filterMode=Point — zero per-frame generation, crisp at
        // any size because one art pixel = an integer ≥1 screen px.
        private static readonly Dictionary<string, string[]> Maps = new Dictionary<string, string[]>
        {
            { "star", new[] { "...G...", "..GHG..", "GGGHGGG", ".GGGGG.", "..GGG..", ".GG.GG.", ".G...G." } },
            { "sparkle", new[] { "..H..", "..H..", "HHIHH", "..H..", "..H.." } },
            { "equipped", new[] { ".ooooooo.", "ovvvvvvvo", "ovvvvvvIo", "ovvvvvIIo", "oIvvvIIvo", "oIIvIIvvo", "ovIIIvvvo", "ovvIvvvvo", ".ooooooo." } }
        };

        // -off ids recolor the gold glyphs to Steel for unlit star pips.
        private static readonly Dictionary<string, Texture2D> baked = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Runs before scene load on each play start, so textures and wrapped lines from an earlier
        /// session are not reused when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetState()
        {
            foreach (var t in baked.Values)
            {
                if (t) Object.Destroy(t);
            }
            baked.Clear();
            wrapCache.Clear();
        }

        private static Color Ink(char k, bool off)
        {
            switch (k)
            {
                case 'G': return off ? UxTokens.Steel : UxTokens.Gold;
                case 'H': return off ? UxTokens.Steel : UxTokens.GoldHi;
                case 'I': return UxTokens.Ivory;
                case 'v': return UxTokens.Violet500;
                case 'o': return UxTokens.VioletInk;
                default: return Color.clear;
            }
        }

        public static Texture2D Get(string id)
        {
            // A cached texture that Unity has since destroyed compares false, so it is rebuilt
            // rather than returned.
            if (baked.TryGetValue(id, out Texture2D t) && t) return t;
            bool off = id.EndsWith("-off");
            // Ids ending in -off reuse the base map with gold recoloured; an unknown id returns
            // null, so callers must check the result.
            if (!Maps.TryGetValue(off ? id.Substring(0, id.Length - 4) : id, out string[] map)) return null;
            // All rows of a map must share the first row's length; a shorter row would index past
            // its end.
            int w = map[0].Length, h = map.Length;
            var px = new Color32[w * h];
            for (int row = 0; row < h; row++)
            {
                for (int col = 0; col < w; col++)
                {
                    char k = map[row][col];
                    if (k == '.') continue;
                    Color32 c = Ink(k, off);
                    c.a = 255; // painted pixels are fully opaque; '.' cells stay transparent
                    px[(h - 1 - row) * w + col] = c; // Texture2D origin is bottom-left; maps read top-down
                }
            }
            var nt = new Texture2D(w, h, TextureFormat.RGBA32, false, false)
            {
                name = "UxPets " + id, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            t = nt;
            t.SetPixels32(px);
            // Pixels are uploaded once and the CPU copy freed, so the texture cannot be read or
            // edited afterwards.
            t.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            baked[id] = t;
            return t;
        }

        public static Vector2 Size(string id, float texel)
        {
            Texture2D t = Get(id);
            if (!t) return Vector2.zero;
            float q = UxDraw.Texel(texel);
            return new Vector2(t.width * q, t.height * q);
        }

        /// <summary>
        /// Snug inset box: a navy chamfered fill framed by a hairline steel chamfer outline.
        /// </summary>
        public static void InsetBox(Rect r)
        {
            float h = UxDraw.Hair;
            UxDraw.Chamfer(r, UxTokens.Navy900, h * 2f);
            UxDraw.ChamferOutline(r, UxTokens.Steel, h);
        }

        /// <summary>
        /// A slot's decoration only (fill + darker bottom band + outer frame + caller's
        /// colored inner frame) — NEVER its pet: callers draw the pet themselves.
        /// </summary>
        public static void Slot(Rect r, Color frame, bool known, bool pressed)
        {
            float h = UxDraw.Hair;
            r = UxDraw.Snap(r);
            UxDraw.Fill(r, pressed ? UxTokens.Navy700 : UxTokens.Navy800);
            // The bottom band is 22% of the snapped slot height, rounded to whole pixels, and
            // turns the selected colour while pressed.
            UxDraw.Fill(new Rect(r.x, r.yMax - Mathf.Round(r.height * 0.22f), r.width, Mathf.Round(r.height * 0.22f)),
                pressed ? UxTokens.Selected : UxTokens.Navy900);
            UxDraw.Frame(r, UxTokens.Navy900, h);
            // Known pets get a frame twice as thick, inset by one hairline inside the dark outer
            // frame.
            UxDraw.Frame(new Rect(r.x + h, r.y + h, r.width - h * 2f, r.height - h * 2f), frame, known ? h * 2f : h);
        }

        /// <summary>
        /// Magnifier corner brackets as pixel runs (two fills per corner, outset from the caller's rect).
        /// </summary>
        public static void Corners(Rect r, Color c, float arm, float thick, float off)
        {
            // Brackets sit off px outside the caller's rect on every side; arm and thick are not
            // clamped, so an arm longer than half the side makes brackets overlap.
            Rect rr = UxDraw.Snap(new Rect(r.x - off, r.y - off, r.width + off * 2f, r.height + off * 2f));
            UxDraw.Fill(new Rect(rr.x, rr.y, arm, thick), c);
            UxDraw.Fill(new Rect(rr.x, rr.y, thick, arm), c);
            UxDraw.Fill(new Rect(rr.xMax - arm, rr.y, arm, thick), c);
            UxDraw.Fill(new Rect(rr.xMax - thick, rr.y, thick, arm), c);
            UxDraw.Fill(new Rect(rr.x, rr.yMax - thick, arm, thick), c);
            UxDraw.Fill(new Rect(rr.x, rr.yMax - arm, thick, arm), c);
            UxDraw.Fill(new Rect(rr.xMax - arm, rr.yMax - thick, arm, thick), c);
            UxDraw.Fill(new Rect(rr.xMax - thick, rr.yMax - arm, thick, arm), c);
        }

        /// <summary>Pixel sprite with its top-left at (x, y), scaled by texel (1.5=petcard sheet, 1.25=compact shelf)</summary>
        public static void Pixels(float x, float y, string id, float texel)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            Texture2D t = Get(id);
            if (!t) return;
            var prev = GUI.matrix;
            float k = UxFont.Scale; // GUI.matrix scale (retina) must NOT also size the texels
            // The texel is snapped to a whole number of screen pixels, at least one, so art pixels
            // stay crisp. Example: texel 1.5 at scale 2 gives 3 screen px per art pixel.
            float q = Mathf.Max(1f, Mathf.Round(texel * k));
            // The top-left is moved into screen space with the old matrix before identity is set,
            // so placement still follows the GUI transform while size does not.
            Vector3 p = prev.MultiplyPoint3x4(new Vector3(x, y, 0));
            var prevColor = GUI.color;
            GUI.matrix = Matrix4x4.identity;
            // Tint is reset to white so the baked colours show as is, while the caller's alpha
            // still fades the sprite.
            GUI.color = new Color(1f, 1f, 1f, prevColor.a);
            // Matrix and colour are restored in finally so a throw during drawing cannot leave the
            // GUI state changed for later draws.
            try
            {
                GUI.DrawTexture(new Rect(Mathf.Round(p.x), Mathf.Round(p.y), t.width * q, t.height * q), t);
            }
            finally
            {
                GUI.matrix = prev;
                GUI.color = prevColor;
            }
        }

        /// <summary>Star pips starting at (x, y): count cells, the first lit ones gold, gap between cells. Returns total width.</summary>
        public static float Stars(float x, float y, int count, int lit, float texel, float gap)
        {
            Vector2 s = Size("star", texel);
            for (int i = 0; i < count; i++)
            {
                Pixels(x + i * (s.x + gap), y, i < lit ? "star" : "star-off", texel);
            }
            // Example: five stars 10 wide with gap 2 give 5*10 + 4*2 = 58. Count zero returns
            // minus gap.
            return count * s.x + (count - 1) * gap;
        }

        // ---------- Title bar (petcard sheet header + shelf toolbar, one primitive) ----------
        /// <summary>
        /// The title-bar layout shared by both pet sheets: a back link on the left and a chip rect on the right,
        /// both taken from <see cref="UxDraw.LayoutTopBar"/>.
        /// </summary>
        public struct BarLayout
        {
            public Rect Bar;     // the band itself
            public Rect Back;    // visible back link rect
            public Rect BackHit; // hit area of the back link
            public Rect Right;   // right chip rect
        }

        public static BarLayout LayoutTitleBar(Rect bar, float rightWidth, bool compact)
        {
            // The top-bar helper gets no title and scale 1 here; only its back and right rects are
            // used, and this bar draws its own title.
            UxDraw.TopBarLayout top = UxDraw.LayoutTopBar(bar, "", 1f, rightWidth, compact);
            return new BarLayout { Bar = bar, Back = top.Back, BackHit = top.BackHit, Right = top.Right };
        }

        public static void TitleBar(BarLayout l, string title, float titlePx, UxDraw.State back, bool compact)
        {
            float hl = UxDraw.Hair;
            UxDraw.Plate(l.Back, back == UxDraw.State.Pressed ? UxTokens.Navy700 : back == UxDraw.State.Hover ? UxTokens.Selected : UxTokens.Navy900,
                back == UxDraw.State.Hover ? UxTokens.SteelHi : UxTokens.Navy700, UxTokens.Navy900, back == UxDraw.State.Hover ? UxTokens.SteelHi : UxTokens.Steel);
            UxDraw.PixelsCentered(l.Back.center + (back == UxDraw.State.Pressed ? new Vector2(0f, hl) : Vector2.zero),
                "back", compact ? 1.25f : 1.5f);
            // A small violet gem introduces the title.
            float texel = compact ? 1.25f : 1.5f;
            Vector2 g = UxDraw.PixelsSize("gem", texel);
            float gx = l.Back.xMax + (compact ? 10 : 14);
            float cy = l.Bar.center.y;
            UxDraw.Pixels(gx, cy - g.y / 2f, "gem", texel);
            float tx = gx + g.x + (compact ? 6 : 8);
            float tw = UxFont.DisplayWidth(title, titlePx);
            // The title is clipped so it stops 16px short of the right chip, but never narrower
            // than 8px.
            float titleW = Mathf.Max(8f, Mathf.Min(tw + 2f, l.Right.x - 16f - tx));
            UxFont.Display(new Rect(tx, l.Bar.y, titleW, l.Bar.height), title, titlePx,
                UxTokens.Ivory, TextAnchor.MiddleLeft, true, 1.25f);

            // Rule-and-gem fill between the title and the chip: a steel hairline on each side
            // of the bar's midpoint, a dot at each outer end and a gem on the midpoint; drawn
            // only when the open middle is wide enough.
            float tx2 = tx + Mathf.Min(tw, titleW);
            float mx = l.Bar.center.x;
            float gap = compact ? 13 : 16;
            // Both halves use the same length, set by the tighter side and capped at 72 or 120, so
            // the ornament stays symmetric about the bar midpoint.
            float runLen = Mathf.Min(compact ? 72f : 120f, Mathf.Min(mx - gap - (tx2 + 18f), l.Right.x - 18f - (mx + gap)));
            // Under 20px the rules would read as clutter, so the middle ornament is skipped
            // entirely.
            if (runLen > 20f)
            {
                float d = compact ? 1f : 1.25f;
                UxDraw.HLine(mx - gap - runLen, mx - gap, cy, UxTokens.Steel);
                UxDraw.HLine(mx + gap, mx + gap + runLen, cy, UxTokens.Steel);
                UxDraw.PixelsCentered(new Vector2(mx - gap - runLen, cy), "dot", d);
                UxDraw.PixelsCentered(new Vector2(mx + gap + runLen, cy), "dot", d);
                UxDraw.PixelsCentered(new Vector2(mx, cy), "gem", compact ? 1.5f : 1.75f);
            }
            // Right child: a chamfered navy chip with a steel hairline outline.
            UxDraw.Chamfer(l.Right, UxTokens.Navy900, hl * 2f);
            UxDraw.ChamferOutline(l.Right, UxTokens.Steel, hl);
        }

        // ---------- Responsive square grid (pet shelf) ----------
        /// <summary>Grid planner output: columns × rows per page, square slots, centered grid rect, pager rect.</summary>
        public struct GridPlan
        {
            public int Cols, Rows, PerPage, Pages;
            public float Slot, Gap;
            public Rect Grid, Pager;
        }

        /// <summary>
        /// Picks the column count for a single page: the best reachable slot size is found first, then the highest
        /// column count whose slot is usable (>= min) and within 3px of that best wins. Only when no column count
        /// gives a usable single-page slot does the grid fall back to the most columns and page, reserving pager height.
        /// </summary>
        public static GridPlan PlanGrid(Rect area, int n, float min, float cap, float gap, float pagerH)
        {
            var plan = new GridPlan { Gap = gap, Pages = 1 };
            // An empty shelf is planned as if it held one pet, so rows and slot math never divide
            // by zero.
            n = Mathf.Max(1, n);
            // Columns are limited to those whose slot could still reach min; example width 300,
            // gap 10, min 60 gives floor(310/70) = 4 columns at most.
            int maxCols = Mathf.Max(1, Mathf.FloorToInt((area.width + gap) / (min + gap)));

            float best = 0;
            // First pass finds the largest single-page slot any column count can reach; slot sizes
            // are floored and capped, so ties are common.
            for (int c = 1; c <= maxCols; c++) best = Mathf.Max(best, OnePageSlot(area, n, c, gap, cap));
            int usable = 0;                 // largest column count with a usable (>= min) single-page slot
            if (best >= min)                // tie rule: highest such column count wins
            {
                for (int c = 1; c <= maxCols; c++)
                {
                    float s = OnePageSlot(area, n, c, gap, cap);
                    // Among usable counts within 3px of the best, the highest wins. Example: best
                    // 60, counts giving 58 and 60 both qualify, so the wider layout is chosen.
                    if (s >= min && s >= best - 3f) usable = c; // within 3px of best usable = effective tie
                }
            }

            if (usable > 0)
            {
                int r = Mathf.CeilToInt((float)n / usable);
                float s = OnePageSlot(area, n, usable, gap, cap);
                plan.Cols = usable; plan.Rows = r; plan.Slot = s; plan.PerPage = n; plan.Pages = 1;
                var gridSize = new Vector2(usable * s + (usable - 1) * gap, r * s + (r - 1) * gap);
                plan.Grid = new Rect(Mathf.Round(area.center.x - gridSize.x / 2f), Mathf.Round(area.center.y - gridSize.y / 2f),
                    gridSize.x, gridSize.y);
                plan.Pager = new Rect(area.x, area.yMax, area.width, 0); // nothing to page
                return plan;
            }

            // Height genuinely overflows: use the most columns, fit as many rows as the area
            // minus the pager allows, then page.
            float wide = area.height - pagerH - gap;
            int cols = maxCols;
            // At least one row is kept even when the area is shorter than one min slot, so the
            // slot may fall below min here.
            int rows = Mathf.Max(1, Mathf.FloorToInt((wide + gap) / (min + gap)));
            float slot = Mathf.Min(cap, Mathf.Floor(Mathf.Min((area.width - (cols - 1) * gap) / cols, (wide - (rows - 1) * gap) / rows)));
            plan.Cols = cols; plan.Rows = rows; plan.Slot = slot; plan.PerPage = cols * rows;
            plan.Pages = Mathf.Max(1, Mathf.CeilToInt((float)n / plan.PerPage));
            Vector2 g2 = new Vector2(cols * slot + (cols - 1) * gap, rows * slot + (rows - 1) * gap);
            // The paged grid is centered in the height left above the pager, not in the whole
            // area.
            plan.Grid = new Rect(Mathf.Round(area.center.x - g2.x / 2f), Mathf.Round(area.y + (wide - g2.y) / 2f), g2.x, g2.y);
            plan.Pager = new Rect(area.x, area.yMax - pagerH, area.width, pagerH);
            return plan;
        }

        /// <summary>One candidate column count's slot size for a single page: as wide and as tall as fits, capped by `cap`.</summary>
        private static float OnePageSlot(Rect area, int n, int cols, float gap, float cap)
        {
            // Rows needed to show all n pets with this column count on one page.
            int rows = Mathf.CeilToInt((float)n / cols);
            return Mathf.Min(cap, Mathf.Floor(Mathf.Min((area.width - (cols - 1) * gap) / cols, (area.height - (rows - 1) * gap) / rows)));
        }

        // ---------- Pager rules ----------
        /// <summary>Steel rules outside the arrow buttons, each capped by a pixel dot — the titlebar's rule grammar on a small scale.</summary>
        public static void PagerRules(Rect row, Rect first, Rect last, bool compact)
        {
            float cy = row.center.y;
            float gap = 12f;
            float d = compact ? 1f : 1.25f;
            // Rules take the shorter of the two free spans, so both sides stay equal in length.
            float runLen = Mathf.Min(first.x - gap - (row.x + 6f), row.xMax - 6f - (last.xMax + gap)); // reaches toward the row's left/right edges
            if (runLen < 16f) return;                                           // too narrow to read as anything but dead space — draw nothing
            UxDraw.HLine(first.x - gap - runLen, first.x - gap, cy, UxTokens.Steel);
            UxDraw.HLine(last.xMax + gap, last.xMax + gap + runLen, cy, UxTokens.Steel);
            UxDraw.PixelsCentered(new Vector2(first.x - gap - runLen, cy), "dot", d);
            UxDraw.PixelsCentered(new Vector2(last.xMax + gap + runLen, cy), "dot", d);
        }

        // Memo of wrapped lines keyed by text, width, size, weight and line cap; cleared once it
        // grows past 96 entries.
        private static readonly Dictionary<string, string[]> wrapCache = new Dictionary<string, string[]>();

        public static string[] Wrap(string rendered, float width, int size, bool bold, int maxLines)
        {
            rendered = rendered ?? "";
            string cacheKey = string.Concat(rendered, "\x1", Mathf.RoundToInt(width * 4f).ToString(), "\x1", size.ToString(), bold ? "b" : "r", maxLines.ToString());
            // The key joins text, width in quarter pixels, size, weight and line cap, so widths
            // within a quarter pixel share an entry and any change to the other inputs misses.
            if (wrapCache.TryGetValue(cacheKey, out string[] cachedLines)) return cachedLines;
            var lines = new List<string>(maxLines);
            int start = 0, n = rendered.Length;
            // Leading spaces are skipped per line; empty or all-space text yields an empty array,
            // and maxLines of zero or less also yields an empty array.
            while (start < n && lines.Count < maxLines)
            {
                while (start < n && rendered[start] == ' ') start++;
                if (start >= n) break;
                // The last allowed line takes all remaining text, trimmed to the width by
                // FitString, so nothing past the cap is silently dropped without a fitted tail.
                if (lines.Count == maxLines - 1)
                {
                    lines.Add(UxFont.FitString(rendered.Substring(start), width, size, bold));
                    break;
                }
                int best = -1;
                // Each pass extends the candidate to the next space; the loop stops at the first
                // extension that overflows, so best holds the longest prefix ending at a word
                // boundary that fits.
                for (int end = start; ; end = end + 1)
                {
                    int next = rendered.IndexOf(' ', end);
                    if (next < 0) next = n;
                    if (UxFont.Width(rendered.Substring(start, next - start), size, bold) > width) break;
                    best = next;
                    if (next >= n) break;
                    end = next;
                }
                // No whole word fits: the single word is fitted alone and the line ends there, so
                // an overlong word never stalls the loop.
                if (best < 0)
                {
                    int word = rendered.IndexOf(' ', start);
                    if (word < 0) word = n;
                    lines.Add(UxFont.FitString(rendered.Substring(start, word - start), width, size, bold));
                    start = word;
                }
                else
                {
                    lines.Add(rendered.Substring(start, best - start));
                    start = best;
                }
            }
            string[] result = lines.ToArray();
            // The whole memo is dropped once it holds more than 96 entries, so memory stays
            // bounded at the cost of recomputing every entry afterwards.
            if (wrapCache.Count > 96) wrapCache.Clear();
            wrapCache[cacheKey] = result;
            return result;
        }

        // ---------- Pet portrait stage ----------
        /// <summary>
        /// The portrait stage: a navy well with a darker band toward the pedestal, a pixel arch behind the sprite,
        /// a drifting starfield, a soft concentric violet halo behind the sprite when the pet is known, and three
        /// stepped pedestal slabs in the band `pedTop..pedTop+pedH`, positioned by the caller.
        /// </summary>
        public static void Stage(Rect inner, float pedTop, float pedH, float glowY, float glowR, bool known, bool reduce, bool compact)
        {
            float hl = UxDraw.Hair;
            float cx = inner.center.x;
            UxDraw.Fill(inner, UxTokens.Navy900);
            UxDraw.Fill(new Rect(inner.x, pedTop - Mathf.Round(inner.height * 0.18f), inner.width,
                inner.yMax - pedTop + Mathf.Round(inner.height * 0.18f)), UxTokens.Navy800); // dark-well gradient (flat approx.)
            // Arch behind the sprite: two legs from the arch base down to the pedestal top,
            // joined by a terraced curve that rises to `topY` in the middle.
            float capW = Mathf.Round(inner.width * 0.62f);
            float footW = Mathf.Max(6f, Mathf.Round(inner.width * 0.1f));
            float topY = inner.y + Mathf.Round(inner.height * 0.16f);
            // The arch base sits 30% of its width below the crown; example width 100 puts the base
            // 30px under topY.
            float baseTop = topY + Mathf.Round(capW * 0.3f); // the arch's base line; its crown reaches `topY`
            UxDraw.Fill(new Rect(cx - capW / 2f, baseTop, footW, pedTop - baseTop), UxTokens.Navy700);
            UxDraw.Fill(new Rect(cx + capW / 2f - footW, baseTop, footW, pedTop - baseTop), UxTokens.Navy700);
            // One fill per terrace step of the curve, so it reads as stacked slabs, not a smooth line.
            const int terraces = 7;
            for (int i = 0; i < terraces; i++)
            {
                // Steps are spread evenly from 0 to 1, so the first and last sit on the legs and
                // the middle one lifts the full base-to-crown height.
                float t = (float)i / (terraces - 1);
                float lift = Mathf.Sin(t * Mathf.PI) * (baseTop - topY); // the curve, sampled once per step
                UxDraw.Fill(new Rect(cx - capW / 2f + t * (capW - footW), baseTop - lift, footW,
                    Mathf.Max(footW * 0.7f, 4f)), UxTokens.Navy700);
            }
            // Soft starfield: deterministic golden-ratio scatter so it composes but never
            // repeats; motion only outside Reduce Motion.
            float clk = reduce ? 0f : Time.unscaledTime;
            for (int i = 0; i < 18; i++)
            {
                // Multiples of the golden ratio fraction spread the 18 stars evenly across the
                // width without any two sharing a column.
                float fx = Mathf.Repeat(i * 0.6180339f, 1f);
                // The vertical phase wraps with Repeat, so each star leaves the top and re-enters
                // at the bottom; faster stars are those further right.
                float fy = Mathf.Repeat(Mathf.Repeat(i * 0.4142135f + 0.3f, 1f) - clk * (0.015f + fx * 0.02f), 1f); // drifts up-slow
                float px = inner.x + 6f + fx * (inner.width - 12f);
                float py = inner.y + 6f + fy * (pedTop - inner.y - 12f); // keep the field clear of the pedestal
                // With reduced motion the clock is frozen at zero and every star holds a fixed 0.6
                // twinkle.
                float tw = reduce ? 0.6f : (Mathf.Sin(clk * (1.5f + fx * 2f) + i) + 1f) * 0.5f;
                Color s = known ? UxTokens.Violet300 : UxTokens.Steel;
                s.a = 0.25f + tw * 0.45f;
                float sz = i % 5 == 0 ? UxDraw.Texel(2f) : UxDraw.Texel(1.5f); // every 5th star is larger
                UxDraw.Fill(new Rect(px, py, sz, sz), s);
            }
            if (known)
            {
                // Soft halo: four faint concentric chamfered rings centered on the sprite.
                for (int i = 0; i < 4; i++)
                {
                    // Rings grow from 0.55 to 1.21 of glowR in 0.22 steps; each is 0.9 as tall as
                    // wide, and the low alpha stacks toward the centre.
                    float g = glowR * (0.55f + i * 0.22f);
                    Color gc = UxTokens.Violet500;
                    gc.a = 0.07f;
                    UxDraw.Chamfer(new Rect(cx - g, glowY - g * 0.9f, g * 2f, g * 1.8f), gc, Mathf.Round(g * 0.3f));
                }
            }
            // The pedestal: a top slab, a wider middle slab and the widest base slab, each
            // with a hairline highlight along its top edge.
            float pedW = Mathf.Round(inner.width * (compact ? 0.7f : 0.66f));
            float midW = Mathf.Round(pedW * 1.1f);
            float baseW = Mathf.Round(pedW * 1.22f);
            float hFull = Mathf.Round(pedH * 0.38f);
            float hMid = Mathf.Round(pedH * 0.3f);
            // The base takes whatever height is left after the two rounded slabs, so the three
            // always add up exactly to pedH.
            float hBase = pedH - hFull - hMid;
            UxDraw.Fill(new Rect(cx - pedW / 2f, pedTop, pedW, hFull), UxTokens.SteelHi);
            UxDraw.Fill(new Rect(cx - pedW / 2f + hl * 2f, pedTop, pedW - hl * 4f, hl), known ? UxTokens.Violet300 : UxTokens.Steel);
            UxDraw.Fill(new Rect(cx - midW / 2f, pedTop + hFull, midW, hMid), UxTokens.Steel);
            UxDraw.Fill(new Rect(cx - midW / 2f, pedTop + hFull, midW, hl), UxTokens.SteelHi);
            UxDraw.Fill(new Rect(cx - baseW / 2f, pedTop + hFull + hMid, baseW, hBase), UxTokens.Navy700);
            UxDraw.Fill(new Rect(cx - baseW / 2f, pedTop + hFull + hMid, baseW, hl), UxTokens.Steel);
        }
    }
}
