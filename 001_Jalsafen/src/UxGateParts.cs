/*
 * Bakes small character-grid icons into cached, point-filtered textures and draws them at
 * whole-pixel sizes, and fits, wraps and draws text for the gate's fields, buttons, dividers,
 * loading bars and pager. An icon id goes through Get, which can mirror a left-facing map, into
 * Bake, which caches the texture by id; Pixels then draws it in backbuffer pixels rather than
 * through the GUI matrix. Single-line labels use FirstDisplayFit to choose a candidate and shrink
 * it, while blocks go through Measure and Wrap, whose results are cached. The texture cache, ink
 * table and wrap cache are static and are emptied by ResetState before the first scene of a run.
 * The scratch arrays are rewritten by each call that uses them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// The UX gate's shared physical vocabulary. Icons are deterministic bitmaps baked once from
    /// character rows and drawn at logical positions snapped to physical pixels.
    /// </summary>
    public static class UxGateParts
    {
        /// <summary>
        /// Backing field for Ink; left null until first read and set back to null by ResetState so
        /// the table is rebuilt.
        /// </summary>
        static Dictionary<char, Color> ink;
        static Dictionary<char, Color> Ink
        {
            get
            {
                // Maps each map character to a token colour. Any character not listed here, such
                // as '.', bakes as a transparent texel.
                if (ink == null) ink = new Dictionary<char, Color>
                {
                    {'o', UxTokens.Navy900}, {'I', UxTokens.Ivory}, {'m', UxTokens.Muted},
                    {'C', UxTokens.Gold}, {'h', UxTokens.GoldHi}, {'c', UxTokens.GoldLo},
                    {'V', UxTokens.Violet300}, {'v', UxTokens.Violet500}, {'u', UxTokens.Violet700},
                    {'k', UxTokens.VioletInk}, {'S', UxTokens.Steel}, {'T', UxTokens.SteelHi}
                };
                return ink;
            }
        }

        /// <summary>
        /// Character rows per icon id, top row first. Muted variants repeat the same shape with the
        /// 'm' ink. Only left-facing chevrons are stored; Get builds "-r" ids by mirroring these.
        /// </summary>
        static readonly Dictionary<string, string[]> Maps = new Dictionary<string, string[]>
        {
            {"mail", new[]{"IIIIIIIIIII","II.......II","I.I.....I.I","I..I...I..I","I...III...I","I.........I","I.........I","IIIIIIIIIII"}},
            {"mail-muted", new[]{"mmmmmmmmmmm","mm.......mm","m.m.....m.m","m..m...m..m","m...mmm...m","m.........m","m.........m","mmmmmmmmmmm"}},
            {"lock", new[]{"..IIIII..",".II...II.",".I.....I.",".I.....I.","IIIIIIIII","IIIIIIIII","IIII.IIII","IIII.IIII","IIIIIIIII","IIIIIIIII"}},
            {"lock-muted", new[]{"..mmmmm..",".mm...mm.",".m.....m.",".m.....m.","mmmmmmmmm","mmmmmmmmm","mmmm.mmmm","mmmm.mmmm","mmmmmmmmm","mmmmmmmmm"}},
            {"person", new[]{"...III...","..IIIII..","..IIIII..","...III...",".........",".IIIIIII.","IIIIIIIII","IIIIIIIII","IIIIIIIII"}},
            {"person-muted", new[]{"...mmm...","..mmmmm..","..mmmmm..","...mmm...",".........",".mmmmmmm.","mmmmmmmmm","mmmmmmmmm","mmmmmmmmm"}},
            {"crown", new[]{"h....h....h","Ch..hCh..hC","CCh.CCC.hCC","CCCCCCCCCCC","CCCVCCCVCCC","CCCCCCCCCCC","ccccccccccc"}},
            {"dice", new[]{".IIIIIIIIII.","IIIIIIIIIIII","IIooIIIIIIII","IIooIIIIIIII","IIIIIIIIIIII","IIIIIooIIIII","IIIIIooIIIII","IIIIIIIIIIII","IIIIIIIIooII","IIIIIIIIooII","IIIIIIIIIIII",".IIIIIIIIII."}},
            {"dice-muted", new[]{".mmmmmmmmmm.","mmmmmmmmmmmm","mmoommmmmmmm","mmoommmmmmmm","mmmmmmmmmmmm","mmmmmoommmmm","mmmmmoommmmm","mmmmmmmmmmmm","mmmmmmmmoomm","mmmmmmmmoomm","mmmmmmmmmmmm",".mmmmmmmmmm."}},
            {"chev-l", new[]{"....I","...II","..II.",".II..","II...",".II..","..II.","...II","....I"}},
            {"chev-l-muted", new[]{"....m","...mm","..mm.",".mm..","mm...",".mm..","..mm.","...mm","....m"}},
            {"arrow-l", new[]{"..m.....",".mm.....","mmmmmmmm",".mm.....","..m....."}},
        };

        /// <summary>
        /// Baked textures keyed by the requested id, so a mirrored id gets its own entry apart from
        /// its source map.
        /// </summary>
        static readonly Dictionary<string, Texture2D> baked = new Dictionary<string, Texture2D>();

        /// <summary>Destroy baked bitmaps and clear caches before the first scene of a run.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetState()
        {
            // The Unity bool check skips entries whose texture has already been destroyed.
            foreach (var t in baked.Values)
                if (t) Object.Destroy(t);
            baked.Clear();
            // Clearing the ink table means the colours are read from the tokens again on next use.
            ink = null;
            wraps.Clear();
        }

        public static Texture2D Get(string id)
        {
            // A cached texture that was destroyed compares false here, so it is baked again rather
            // than returned.
            if (baked.TryGetValue(id, out var tex) && tex) return tex;
            // Right-facing ids map to their left source, e.g. "chev-r" becomes "chev-l" and
            // "chev-r-muted" (the 8-character suffix) becomes "chev-l-muted", and are then
            // mirrored.
            bool flip = id.EndsWith("-r") || id.EndsWith("-r-muted");
            string source = flip
                ? (id.EndsWith("-r")
                    ? id.Substring(0, id.Length - 2) + "-l"
                    : id.Substring(0, id.Length - 8) + "-l-muted")
                : id;
            // Unknown ids return null; Field relies on this to fall back from a missing muted
            // variant to the plain icon.
            if (!Maps.TryGetValue(source, out var map)) return null;
            // Bake is keyed by the requested id, not the source, so the mirrored result is stored
            // under "chev-r".
            return Bake(id, map, Ink, flip);
        }

        /// <summary>
        /// Bitmap-bake a character map to a point-filtered RGBA texture. Art is authored LEFT-facing;
        /// <paramref name="flipX"/> mirrors at bake time. Characters without a colour stay transparent.
        /// </summary>
        public static Texture2D Bake(string id, string[] m, Dictionary<char, Color> colours, bool flipX = false)
        {
            // The cache is keyed only by id, so a later call with the same id returns the first
            // texture whatever map or colours it is given.
            if (baked.TryGetValue(id, out var tex) && tex) return tex;
            // Texture width comes from the first row; shorter rows leave their missing columns
            // transparent through the bounds check below.
            int w = m[0].Length, h = m.Length;
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Mirroring reads the source column from the right while writing left to
                    // right, e.g. with w = 5, x = 0 reads column 4.
                    int sx = flipX ? w - 1 - x : x;
                    // Texels left unwritten keep the default Color32, which is fully transparent.
                    if (sx >= m[y].Length || !colours.TryGetValue(m[y][sx], out var c)) continue;
                    var b = (Color32)c;
                    // Alpha is forced opaque so token colours with partial alpha still bake solid;
                    // fading is done at draw time.
                    b.a = 255;
                    // Texture rows start at the bottom, so map row 0 is written to texture row h -
                    // 1 to keep the art upright.
                    px[(h - 1 - y) * w + x] = b;
                }
            }
            // Point filtering and clamping keep hard texel edges; HideAndDontSave keeps the
            // texture out of scenes and across loads until ResetState destroys it.
            tex = new Texture2D(w, h, TextureFormat.RGBA32, false, false)
            {
                name = "UxGate " + id, filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            tex.SetPixels32(px);
            // Uploads without mipmaps and releases the CPU-side copy, so the pixels cannot be read
            // back afterwards.
            tex.Apply(false, true);
            baked[id] = tex;
            return tex;
        }

        /// <summary>
        /// True only while IMGUI is repainting; layout and input passes skip drawing.
        /// </summary>
        static bool Painting => Event.current != null && Event.current.type == EventType.Repaint;

        /// <summary>
        /// Draw a bitmap whose (x,y) is its logical top-left. <paramref name="texel"/> is logical
        /// units per texel; final size snaps to backbuffer pixels.
        /// </summary>
        public static void Pixels(float x, float y, Texture2D tex, float texel)
        {
            if (!Painting || !tex) return;
            var old = GUI.matrix;
            float s = UxFont.Scale;
            // Each texel becomes a whole number of backbuffer pixels, at least one, e.g. texel 1.5
            // at scale 2 gives 3, so an 11-by-8 map draws as 33 by 24.
            float physical = Mathf.Max(1f, Mathf.Round(texel * s));
            // The logical top-left is moved through the current GUI matrix first, so callers can
            // still position icons in logical space.
            var p = old.MultiplyPoint3x4(new Vector3(x, y, 0));
            var col = GUI.color;
            // With an identity matrix the texture is drawn at exactly the physical size computed
            // above, without being scaled again.
            GUI.matrix = Matrix4x4.identity;
            // White keeps the baked colours untinted while the caller's alpha still fades the
            // icon.
            GUI.color = new Color(1, 1, 1, col.a);
            try
            {
                GUI.DrawTexture(new Rect(Mathf.Round(p.x), Mathf.Round(p.y),
                    tex.width * physical, tex.height * physical), tex);
            }
            finally
            {
                // Restored in finally so a failing draw cannot leave later GUI code with the
                // identity matrix or the white colour.
                GUI.matrix = old;
                GUI.color = col;
            }
        }

        public static Vector2 Size(Texture2D tex, float texel)
        {
            if (!tex) return Vector2.zero;
            // Size scales each texel by UxDraw.Texel instead of using the rounding in Pixels; a
            // destroyed or null texture measures zero.
            float physicalTexel = UxDraw.Texel(texel);
            return new Vector2(tex.width * physicalTexel, tex.height * physicalTexel);
        }

        public static void PixelsCentered(Vector2 c, Texture2D tex, float texel)
        {
            var sz = Size(tex, texel);
            // Offsets by half the measured size so the icon's centre lands on c.
            Pixels(c.x - sz.x / 2f, c.y - sz.y / 2f, tex, texel);
        }

        public static void Icon(Vector2 c, string id, float texel) => PixelsCentered(c, Get(id), texel);

        /// <summary>Full logical dimensions of an icon before callers add their side inset.</summary>
        public static Vector2 IconSize(string id, float texel) => Size(Get(id), texel);

        /// <summary>
        /// Non-interactive display text with its own nominal floor, faded with the current GUI alpha.
        /// </summary>
        public static float Display(Rect r, string text, float px, Color color,
            TextAnchor align = TextAnchor.MiddleCenter, bool shadow = true, float floorPx = 1.25f)
        {
            // The caller's colour is faded by the current GUI alpha before drawing.
            color.a *= GUI.color.a;
            // Nearly invisible text is not drawn; the requested size is returned unchanged so
            // layout stays the same.
            if (color.a <= 0.004f) return px;
            return UxFont.Display(r, text, px, color, align, shadow, floorPx);
        }

        /// <summary>
        /// Index of the first candidate that fits the width at or above the floor size, or -1.
        /// </summary>
        public static int FirstDisplayFit(string[] candidates, float width,
            float labelPx, float floorPx, out float px)
        {
            return FirstDisplayFit(candidates, candidates.Length, width, labelPx, floorPx, out px);
        }

        public static int FirstDisplayFit(string[] candidates, int count, float width,
            float labelPx, float floorPx, out float px)
        {
            // Candidates are tried in order and the first that fits wins, so callers list their
            // preferred wording first.
            float scale = UxFont.Scale;
            for (int i = 0; i < count; i++)
            {
                float size = UxFont.Phys(labelPx, scale);
                // The floor is capped at the starting size, so a floor above the label size means
                // no shrinking at all.
                float floor = Mathf.Min(size, UxFont.Phys(floorPx, scale));
                // Measure directly in the candidate's physical size.
                float logical = PixelFont.Width(candidates[i], size) / scale;
                // Shrinks one physical unit at a time, e.g. at scale 2 and width 40, a label
                // measuring 96 at size 6 (48 logical) drops to size 5, measures 80 (40 logical)
                // and fits with px 2.5.
                while (logical > width && size > floor)
                {
                    size--;
                    logical = PixelFont.Width(candidates[i], size) / scale;
                }
                // The chosen size is returned in logical units by dividing the physical size by
                // the scale.
                if (logical <= width) { px = size / scale; return i; }
            }
            // When nothing fits, the requested size comes back with -1 and the caller handles
            // overflow.
            px = labelPx;
            return -1;
        }

        /// <summary>
        /// Reused by every Wrap call to gather lines before they are copied into the cached array.
        /// </summary>
        static readonly List<string> wrapScratch = new List<string>();
        /// <summary>
        /// Cached wrap result keyed by text, width, size, weight and line cap. The cache is cleared
        /// once it holds 32 entries.
        /// </summary>
        struct WrapEntry
        {
            public string Text;
            public float Width;
            public int Size, Max;
            public bool Bold;
            public string[] Lines;
        }
        /// <summary>
        /// Wrap cache searched linearly. Returned arrays are the cached instances, so callers must
        /// not modify them.
        /// </summary>
        static readonly List<WrapEntry> wraps = new List<WrapEntry>();

        /// <summary>
        /// Word-wrap already-rendered text at one fixed font size, manually breaking any single word
        /// wider than the limit, returning at most <paramref name="maxLines"/> lines.
        /// </summary>
        public static string[] Wrap(string s, float width, int size, bool bold, int maxLines)
        {
            // Null text wraps as empty, which yields zero lines.
            s = s ?? "";
            // A hit needs equal size, weight and line cap and widths within 0.01.
            for (int c = 0; c < wraps.Count; c++)
            {
                var e = wraps[c];
                if (e.Size != size || e.Bold != bold || e.Max != maxLines ||
                    Mathf.Abs(e.Width - width) >= 0.01f) continue;
                // The reference check is a quick match for the same string instance; otherwise the
                // contents are compared.
                if (!ReferenceEquals(e.Text, s) && e.Text != s) continue;
                return e.Lines;
            }
            wrapScratch.Clear();
            int i = 0;
            int n = s.Length;
            // A line cap of zero or less produces no lines.
            while (i < n && wrapScratch.Count < maxLines)
            {
                while (i < n && s[i] == ' ') i++;
                // Only spaces remain, so no further line is produced.
                if (i >= n) break;
                // lastBreak is the end of the widest run of whole words that fits; -1 means not
                // even the first word fits.
                int lastBreak = -1, j = i;
                bool hardBreak = false;
                // Adds one word per pass and measures the whole run from the line start, stopping
                // at the first word that overflows or at a newline.
                while (true)
                {
                    int k = j;
                    while (k < n && s[k] != ' ' && s[k] != '\n') k++;
                    // Measuring the full substring each pass makes the cost grow with the square
                    // of the line length, which is part of why results are cached.
                    if (UxFont.Width(s.Substring(i, k - i), size, bold) > width) break;
                    lastBreak = k;
                    if (k >= n) break;
                    // A newline ends the line even if more words would fit.
                    if (s[k] == '\n') { hardBreak = true; break; }
                    j = k + 1;
                }
                // On the last allowed line, with text still left, all the rest is joined with
                // newlines turned into spaces and fitted into one line by FitString.
                if (wrapScratch.Count == maxLines - 1 && (lastBreak < n || hardBreak))
                {
                    string rest = s.Substring(i).Replace('\n', ' ').TrimEnd();
                    wrapScratch.Add(UxFont.FitString(rest, width, size, bold));
                    // Nothing after this line is wrapped, so the loop ends.
                    i = n;
                }
                else if (lastBreak < 0)
                {
                    // A single word wider than the limit is fitted alone by FitString, and
                    // wrapping resumes after the end of that word.
                    int k = i;
                    while (k < n && s[k] != ' ' && s[k] != '\n') k++;
                    wrapScratch.Add(UxFont.FitString(s.Substring(i, k - i), width, size, bold));
                    // A newline right after the word is consumed so it does not start an extra
                    // empty line.
                    i = k; if (i < n && s[i] == '\n') i++;
                }
                else
                {
                    // The line ends at the last fitting word, so it carries no trailing space;
                    // spaces before the next line are skipped at the top of the loop.
                    wrapScratch.Add(s.Substring(i, lastBreak - i));
                    i = lastBreak; if (hardBreak) i++;
                }
            }
            var lines = new string[wrapScratch.Count];
            // Each line goes through Loc.Raw before it is cached and returned.
            for (int c = 0; c < lines.Length; c++) lines[c] = Loc.Raw(wrapScratch[c]);
            // When the cache reaches 32 entries it is emptied completely before the new entry is
            // added.
            if (wraps.Count >= 32) wraps.Clear();
            wraps.Add(new WrapEntry { Text = s, Width = width, Size = size, Bold = bold,
                Max = maxLines, Lines = lines });
            return lines;
        }

        /// <summary>Whole physical line height for one exact PixelFont size. No filled-glyph padding.</summary>
        public static float Line(int size, bool bold = false) => Mathf.Ceil(UxFont.LineHeight(size, bold));

        /// <summary>
        /// Step down from the caller's size to its floor until the wrapped text fits the height and
        /// line cap. Returns the rendered height and its used size/line count through outputs; at the
        /// floor, as many lines as the box can hold are kept.
        /// </summary>
        public static float Measure(string rendered, float width, int size, int floor,
            float maxHeight, int maxLines, bool bold, out int used, out int lines)
        {
            // Tries sizes from the requested one down to the floor and takes the first that fits
            // both the line cap and the height. If floor is above size, it goes straight to the
            // fallback.
            for (int sz = size; sz >= floor; sz--)
            {
                float line = Line(sz, bold);
                // A cap of 64 lines lets the true line count be compared with maxLines, instead of
                // being cut off by the cap.
                var parts = Wrap(rendered, width, sz, bold, 64);
                // Half a pixel of slack admits blocks whose rounded line heights just exceed the
                // box.
                if (parts.Length <= maxLines && parts.Length * line <= maxHeight + 0.5f)
                {
                    // Empty text still counts as one line so the returned height is never zero.
                    used = sz; lines = Mathf.Max(1, parts.Length);
                    return lines * line;
                }
            }
            // Fallback at the floor: keep as many lines as the box holds, with the overflow
            // squeezed into the last one.
            used = floor;
            float floorLine = Line(floor, bold);
            // E.g. maxHeight 40 and a 12-pixel floor line give floor(40.5 / 12) = 3 lines, then
            // clamped to maxLines; at least one line is kept even if none fits.
            lines = Mathf.Clamp(Mathf.FloorToInt((maxHeight + 0.5f) / floorLine),
                1, maxLines);
            // Wrapping again with the smaller cap makes the last line carry the rest of the text,
            // matching what TextBlock will draw.
            lines = Mathf.Max(1, Wrap(rendered, width, floor, bold, lines).Length);
            return lines * floorLine;
        }

        /// <summary>Draw Loc text with the gate-only shared height/width fit; returns used cap height.</summary>
        public static float TextBlock(Rect r, string text, int size, int floor, Color color,
            TextAnchor align, bool bold, int maxLines)
        {
            // Text is localised before measuring so the fit uses the shown wording.
            string rendered = Loc.T(text) ?? "";
            int used, count;
            float visualHeight = Measure(rendered, r.width, size, floor, r.height,
                maxLines, bold, out used, out count);
            // Same size and cap as Measure chose, so the lines match the measured height and this
            // call usually hits the wrap cache.
            var parts = Wrap(rendered, r.width, used, bold, count);
            float line = Line(used, bold);     // exact rasterized stride; glyph rows stay snug
            // Centres the block vertically, rounded to whole pixels so glyph rows stay crisp.
            float y = r.y + Mathf.Round((r.height - parts.Length * line) / 2f);
            // Upper alignments pin the block to the top instead.
            if (align == TextAnchor.UpperLeft || align == TextAnchor.UpperCenter) y = r.y;
            // Only centred or left alignment is kept per line; any other anchor, including right
            // ones, draws left-aligned.
            var h = align == TextAnchor.UpperCenter || align == TextAnchor.MiddleCenter
                ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft;
            for (int i = 0; i < parts.Length; i++)
                UxFont.Text(new Rect(r.x, y + i * line, r.width, line), parts[i], used, color, h, bold, used);
            // Returns the measured height, not the drawn rows, so layout matches BlockHeight for
            // the same inputs.
            return visualHeight;
        }

        public static float BlockHeight(string text, float width, int size, int floor,
            float maxHeight, int maxLines, bool bold = false)
        {
            int used, count;
            // Runs the same localisation and measurement as TextBlock without drawing, so layout
            // can reserve the height TextBlock will use.
            return Measure(Loc.T(text) ?? "", width, size, floor,
                maxHeight, maxLines, bold, out used, out count);
        }

        /// <summary>Single-line right-aligned affordance; never character-wraps or overflows.</summary>
        public static string Tail(string rendered, float width, int size, bool bold)
        {
            // Text that already fits is returned unchanged, without an ellipsis.
            if (UxFont.Width(rendered, size, bold) <= width) return rendered;
            int lo = 0, hi = rendered.Length;
            while (lo < hi)
            {
                // Binary search for the longest suffix that fits after a leading ellipsis;
                // rounding mid up keeps the loop moving when lo takes mid.
                int mid = (lo + hi + 1) / 2;
                string candidate = "…" + rendered.Substring(rendered.Length - mid);
                if (UxFont.Width(candidate, size, bold) <= width) lo = mid; else hi = mid - 1;
            }
            // E.g. "abcdef" with room for three characters after the ellipsis gives "…def"; if
            // even the ellipsis alone is too wide, lo stays 0 and only "…" is returned.
            return "…" + rendered.Substring(rendered.Length - lo);
        }

        // ------------------------------------------------------------ gate fields

        /// <summary>
        /// A flat chamfered input plate: navy fill and steel hairline border. Focus promotes the
        /// border to violet and adds an underline. <paramref name="icon"/> and
        /// <paramref name="inline"/> are optional leading content. Long text keeps its tail visible.
        /// </summary>
        public static void Field(Rect r, string value, bool masked, string placeholder,
            bool open, UxDraw.State st, string icon, int size, string inline = null)
        {
            // Snapping first keeps the fill, border and underline on whole pixels.
            r = UxDraw.Snap(r);
            float hair = UxDraw.Hair;
            UxDraw.Chamfer(r, st == UxDraw.State.Pressed ? UxTokens.Navy800 : UxTokens.Navy900, hair * 2f);
            // Focus takes priority over the pointer state; hover and pressed share the bright
            // steel edge.
            var edge = open ? UxTokens.Violet300 :
                (st == UxDraw.State.Hover || st == UxDraw.State.Pressed) ? UxTokens.SteelHi :
                (st == UxDraw.State.Disabled) ? UxTokens.DisabledInk : UxTokens.Steel;
            UxDraw.ChamferOutline(r, edge, hair);
            // The focus underline is inset four hairs on each side and sits three hairs above the
            // bottom edge.
            if (open) UxDraw.Fill(new Rect(r.x + hair * 4f, r.yMax - hair * 3f,
                r.width - hair * 8f, hair), UxTokens.Violet500);
            float left = r.x + 12f;
            bool empty = string.IsNullOrEmpty(value);
            if (!string.IsNullOrEmpty(icon))
            {
                // An empty field shows the muted icon; if that id has no map, Get returns null and
                // the plain icon is used.
                var tex = Get(empty ? icon + "-muted" : icon) ?? Get(icon);
                Vector2 iconSize = Size(tex, 1.5f);
                Pixels(left, Mathf.Round(r.center.y - iconSize.y / 2f), tex, 1.5f);
                // Text starts 10 units after the icon's measured width.
                left += iconSize.x + 10f;
            }
            if (!string.IsNullOrEmpty(inline))
            {
                string inlineText = Loc.T(inline) ?? "";
                // Inline text is drawn at size 13 and takes at most 42% of the space left, so the
                // value keeps most of the field.
                float inlineWidth = Mathf.Min(UxFont.Width(inlineText, 13, false) + 2f,
                    (r.xMax - left) * 0.42f);
                UxFont.Text(new Rect(left, r.y, inlineWidth, r.height), Loc.Raw(
                    UxFont.FitString(inlineText, inlineWidth, 13, false)),
                    13, UxTokens.Muted, TextAnchor.MiddleLeft, false, 13);
                left += inlineWidth + 10f;
            }
            // Value and placeholder share the area from the current left edge to 12 units short of
            // the right edge.
            var inner = Rect.MinMaxRect(left, r.y, r.xMax - 12f, r.yMax);
            if (empty)
            {
                // The placeholder is at least size 13, one step below the value size otherwise.
                if (!string.IsNullOrEmpty(placeholder))
                    UxFont.Text(inner, placeholder, Mathf.Max(13, size - 1),
                        UxTokens.Muted, TextAnchor.MiddleLeft, false, 13);
                return;
            }
            // Masking uses one asterisk per character, so only the length is shown.
            var shown = masked ? new string('*', value.Length) : value;
            // Tail keeps the end of long input visible, where typing happens, instead of wrapping
            // or overflowing.
            UxFont.Text(inner, Loc.Raw(Tail(shown, inner.width, size, false)), size,
                UxTokens.Ivory, TextAnchor.MiddleLeft, false, size);
        }

        /// <summary>
        /// Raised button with an optional icon slot. Shows the first label candidate that fits;
        /// when none does, the last one is shrunk within the bold body range and clipped.
        /// </summary>
        public static void Button(Rect visual, string[] labels, UxDraw.Kind kind,
            UxDraw.State state, float labelPx, float iconWidth,
            out Rect iconSlot, bool raw = false, float floorPx = 1.25f)
        {
            // Draws only the plate with an empty label; the text is laid out and drawn below.
            UxDraw.Button(visual, "", kind, state, labelPx);
            // Premium plates take dark ink, all others ivory; disabled buttons are muted.
            var ink = kind == UxDraw.Kind.Premium ? UxTokens.Navy900 : UxTokens.Ivory;
            if (state == UxDraw.State.Disabled) ink = UxTokens.Muted;
            bool shadow = kind != UxDraw.Kind.Premium && state != UxDraw.State.Disabled;
            // Content is inset 8 units on each side and 2 top and bottom; pressing moves it down
            // one hair along with the plate.
            var content = new Rect(visual.x + 8f, visual.y + 2f, visual.width - 16f, visual.height - 4f);
            if (state == UxDraw.State.Pressed) content.y += UxDraw.Hair;
            // The 7-unit gap exists only when there is an icon, so an icon-free label centres on
            // its own width.
            float gap = iconWidth > 0 ? 7f : 0f;
            float available = Mathf.Max(0, content.width - iconWidth - gap);
            var fitLabels = labels;
            // The labels are copied through Loc.Raw into a shared scratch array that grows as
            // needed and is overwritten on the next raw call.
            if (raw)
            {
                if (rawScratch.Length < labels.Length) rawScratch = new string[labels.Length];
                for (int i = 0; i < labels.Length; i++) rawScratch[i] = Loc.Raw(labels[i]);
                fitLabels = rawScratch;
            }
            // The count comes from labels, since the scratch array can hold stale entries past the
            // current labels.
            int candidateCount = labels.Length;
            int index = FirstDisplayFit(fitLabels, candidateCount, available,
                labelPx, floorPx, out float fittedPx);
            string overflow = null;
            int overflowPx = 13;
            float shown;
            // The width of the fitted label is what the centring below uses.
            if (index >= 0) shown = UxFont.DisplayWidth(fitLabels[index], fittedPx);
            else
            {
                string rendered = Loc.T(fitLabels[candidateCount - 1]) ?? "";
                // Scale the label size into the bold body range, then fit and clip it.
                overflowPx = Mathf.Clamp(Mathf.RoundToInt(
                    labelPx * 7f * 1.1f), 13, 16);
                // Overflow size is labelPx × 7.7 clamped to 13–16, e.g. 1.5 gives 11.55, rounded
                // to 12 and raised to 13, and 2 gives 15.4, rounded to 15; FitSize then shrinks it
                // toward 13 before the string is fitted and clipped.
                overflowPx = UxFont.FitSize(rendered, available, overflowPx, 13, true);
                overflow = UxFont.FitString(rendered, available, overflowPx, true);
                shown = Mathf.Min(available, UxFont.Width(overflow, overflowPx, true));
            }
            // The icon, gap and text are centred together as one group in the content area.
            float x = content.center.x - (iconWidth + gap + shown) / 2f;
            // The icon slot is only returned; the caller draws whatever goes in it.
            iconSlot = new Rect(x, content.y, iconWidth, content.height);
            var textRect = new Rect(x + iconWidth + gap, content.y,
                Mathf.Max(shown + 2f, 1f), content.height);
            // Overflowed text is drawn bold without the shadow choice; a fitted label goes through
            // Display with its fitted size as its own floor.
            if (overflow != null)
                UxFont.Text(textRect, Loc.Raw(overflow), overflowPx, ink, TextAnchor.MiddleLeft, true, 13);
            else Display(textRect, fitLabels[index], fittedPx, ink, TextAnchor.MiddleLeft,
                shadow, fittedPx);
        }

        /// <summary>
        /// Scratch array for raw labels, grown by Button when a call has more labels than it holds.
        /// </summary>
        static string[] rawScratch = new string[2];
        /// <summary>
        /// Reused single-entry array so the one-label overload allocates nothing per call.
        /// </summary>
        static readonly string[] buttonOne = new string[1];

        public static void Button(Rect visual, string label, UxDraw.Kind kind,
            UxDraw.State state, float labelPx)
        {
            // Delegates with no icon width, so the icon slot it gets back is discarded.
            buttonOne[0] = label;
            Button(visual, buttonOne, kind, state, labelPx, 0f, out _);
        }

        /// <summary>A centered muted word between two horizontal steel rules.</summary>
        public static void Divider(Rect r, string word)
        {
            string divided = Loc.T(word) ?? "";
            // The word's width plus 20 units of padding makes the gap left open between the two
            // rules.
            float words = UxFont.Width(divided, 14, false) + 20f;
            float y = Mathf.Round(r.center.y);
            // Each rule runs from an outer edge to the gap at a rounded centre line.
            UxDraw.HLine(r.x, r.center.x - words / 2f, y, UxTokens.Steel);
            UxDraw.HLine(r.center.x + words / 2f, r.xMax, y, UxTokens.Steel);
            UxFont.Text(new Rect(r.center.x - words / 2f, r.y, words, r.height),
                Loc.Raw(divided), 14, UxTokens.Muted, TextAnchor.MiddleCenter, false, 13);
        }

        /// <summary>A short violet segment sliding back and forth along the bottom of the rect.</summary>
        public static void Sweep(Rect r)
        {
            float hair = UxDraw.Hair;
            // The segment is 22% of the rect width, rounded to whole units.
            float w = Mathf.Round(r.width * 0.22f);
            // Unscaled time keeps the sweep moving when the time scale is zero; one pass across
            // takes about 1.1 seconds.
            float t = Mathf.PingPong(Time.unscaledTime * 0.9f, 1f);
            // Travel is kept 8 units inside each edge, so the segment never touches the ends.
            float x = r.x + 8f + (r.width - 16f - w) * t;
            UxDraw.Fill(new Rect(x, r.yMax - hair * 5f, w, hair * 2f), UxTokens.Violet300);
        }

        public static void Indeterminate(Rect r)
        {
            r = UxDraw.Snap(r);
            float hair = UxDraw.Hair;
            UxDraw.Chamfer(r, UxTokens.Navy900, hair * 2f);
            // The moving segment is 28% of the track width and stays within its two-hair inset.
            float w = Mathf.Round(r.width * 0.28f);
            float t = Mathf.PingPong(Time.unscaledTime * 0.8f, 1f);
            // Ping-pong at 0.8 means one pass along the track takes 1.25 seconds.
            float x = r.x + hair * 2f + (r.width - hair * 4f - w) * t;
            var seg = new Rect(x, r.y + hair * 2f, w, r.height - hair * 4f);
            UxDraw.Fill(seg, UxTokens.Violet500);
            // A one-hair lighter band along the top of the segment.
            UxDraw.Fill(new Rect(seg.x, seg.y, seg.width, hair), UxTokens.Violet300);
            // The outline is drawn last so it stays over the moving segment.
            UxDraw.ChamferOutline(r, UxTokens.SteelHi, hair);
        }

        /// <summary>Previous/next arrow plates around a label and a page count; never wraps.</summary>
        public static void Pager(Rect strip, string label, int page, int count,
            UxDraw.State prev, UxDraw.State next, out Rect prevHit, out Rect nextHit)
        {
            const float arrow = 30f;
            float h = strip.height;
            // Both arrow plates are 30 units wide and full strip height at the ends of the strip.
            var prevVisual = UxDraw.Snap(new Rect(strip.x, strip.y, arrow, h));
            var nextVisual = UxDraw.Snap(new Rect(strip.xMax - arrow, strip.y, arrow, h));
            // Hit areas come from UxMetrics.Hit applied to the visual plates and are returned for
            // input handling.
            prevHit = UxMetrics.Hit(prevVisual);
            nextHit = UxMetrics.Hit(nextVisual);
            ArrowPlate(prevVisual, "chev-l", prev);
            // "chev-r" has no map of its own; Get bakes it by mirroring "chev-l".
            ArrowPlate(nextVisual, "chev-r", next);
            // page is zero-based, e.g. page 0 of 5 shows "1/5".
            string cnt = (page + 1) + "/" + count;
            float cntW = UxFont.Width(cnt, 13, true) + 2f;
            float gap = 6f;
            var mid = Rect.MinMaxRect(prevVisual.xMax + 6f,
                strip.y, nextVisual.x - 6f, strip.yMax);
            pagerOne[0] = label;
            // The label gets what is left after the count and gap, tried at 1.5 with a 1.25 floor.
            int fit = FirstDisplayFit(pagerOne, mid.width - cntW - gap,
                1.5f, 1.25f, out float labelPx);
            // When the label cannot fit, it falls back to size 13 bold text, limited to the space
            // left.
            float labelW = fit >= 0
                ? UxFont.DisplayWidth(label, labelPx)
                : Mathf.Min(mid.width - cntW - gap,
                    UxFont.Width(Loc.T(label) ?? "", 13, true));
            // Label, gap and count are centred together as one group between the arrows.
            float labelX = mid.center.x - (labelW + gap + cntW) / 2f;
            if (fit >= 0) Display(new Rect(labelX, mid.y,
                labelW + 2f,
                mid.height), label, labelPx, UxTokens.Ivory, TextAnchor.MiddleLeft,
                true, labelPx);
            else
                UxFont.Text(new Rect(labelX, mid.y, labelW, mid.height),
                    label, 13, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 13);
            UxFont.Text(new Rect(labelX + labelW + gap, mid.y, cntW, mid.height),
                Loc.Raw(cnt), 13, UxTokens.Muted, TextAnchor.MiddleLeft, true, 13);
        }

        static readonly string[] pagerOne = new string[1];
        static void ArrowPlate(Rect r, string icon, UxDraw.State st)
        {
            // Plate colours follow the state: pressed darkens, hover highlights, disabled drops
            // the edge to the fill colour.
            var fill = st == UxDraw.State.Pressed ? UxTokens.Navy700
                : st == UxDraw.State.Hover ? UxTokens.Selected : UxTokens.Navy900;
            var edge = st == UxDraw.State.Disabled ? UxTokens.Navy900
                : st == UxDraw.State.Hover ? UxTokens.SteelHi : UxTokens.Navy700;
            var glyph = st == UxDraw.State.Disabled ? UxTokens.DisabledInk
                : st == UxDraw.State.Hover ? UxTokens.SteelHi : UxTokens.Steel;
            UxDraw.Plate(r, fill, edge, UxTokens.Navy900, glyph);
            // A pressed plate moves its glyph down one hair.
            Vector2 p = st == UxDraw.State.Pressed
                ? new Vector2(0, UxDraw.Hair) : Vector2.zero;
            // Disabled plates use the muted chevron, which Get mirrors for the right-facing id as
            // well.
            if (st == UxDraw.State.Disabled) { icon += "-muted"; }
            Icon(r.center + p, icon, 1.5f);
        }
    }
}
