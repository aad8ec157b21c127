/*
 * Draws the pixel-art pieces of the VIP tabs with IMGUI. Character grids are tinted through a
 * legend of kit color tokens, baked once into point-filtered textures cached by id, and drawn only
 * during Repaint at whole screen pixels. Icon measures and draws from these grids first, then the
 * desk grids, then the art atlas. The other helpers combine chamfered fills, outlines and wrapped
 * text from UxDraw, UxFont and UxSettingsParts into fields, switches, pagers, a progress track
 * with tier nodes, a step row and paragraphs. Callers can measure paragraph height in advance with
 * LineCount or FirstFitLines.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// Pixel-Art-Teile der VIP-Tabs: Raster-Symbole, auf die Kit-Tokens getönt, dazu gezeichnete Bausteine
    /// (Felder, Schalter, Blättern, Fortschrittsreihe, Stufenfolge, Absätze).
    public static class UxVipTabsParts
    {
        /// Raster-Tönung: Zeichen-Legende 'k/G/C/Y/n/u/v/V/I/m/T/s/S/R/N' → Kit-Tokens.
        private static Dictionary<char, Color32> ink;
        /// <summary>
        /// The legend is built on first access, so token values are read at that point; ResetState
        /// nulls it so the next access rebuilds it. Characters missing from the legend, such as
        /// '.', stay transparent because Get skips them.
        /// </summary>
        private static Dictionary<char, Color32> Ink => ink ?? (ink = new Dictionary<char, Color32>
        {
            { 'k', UxTokens.GoldInk },  { 'G', UxTokens.GoldLo },   { 'C', UxTokens.Gold },      { 'Y', UxTokens.GoldHi },
            { 'n', UxTokens.VioletInk }, { 'u', UxTokens.Violet700 }, { 'v', UxTokens.Violet500 }, { 'V', UxTokens.Violet300 },
            { 'I', UxTokens.Ivory },    { 'm', UxTokens.Muted },    { 'T', UxTokens.SteelHi },   { 's', UxTokens.Steel },
            { 'S', UxTokens.Success },  { 'R', UxTokens.Danger },   { 'N', UxTokens.Navy900 }
        });

        /// Raster je Symbol. Jede Zeile von OBEN nach unten, '.' = transparent.
        private static readonly Dictionary<string, string[]> Maps = new Dictionary<string, string[]>
        {
            { "taoist", new[] { "....nnnn....", "...nVVVvn...", "...nVIVvn...", "...nVVvvn...", "....nnnn....", "............",
                                ".kkkk..nnnn.", "kYYCCknIIImn", "kYCCCknIImmn", "kCCCGknImmmn", ".kkkk..nnnn.", "............" } },
            { "gear", new[] { ".....kk.....", "..k.kCCk.k..", ".kCkCCCCkCk.", "..kCCYYCCk..", ".kCCYkkCCCk.", "kCCYk..kCCCk",
                              "kCCCk..kCCGk", ".kCCCkkCCGk.", "..kCCCCCGk..", ".kCkCGGCkGk.", "..k.kGGk.k..", ".....kk....." } },
            { "backpack", new[] { "....kkkk....", "...k....k...", "..kkkkkkkk..", ".kCCCCCCCCk.", ".kCYYYYYYCk.", ".kCkkkkkkCk.",
                                  ".kCCCnnCCCk.", ".kCCCVVCCCk.", ".kCCCCCCCCk.", ".kGGGGGGGGk.", "..kkkkkkkk..", "............" } },
            { "people", new[] { "............", "..nn....nn..", ".nIIn..nIIn.", ".nIIn..nIIn.", "..nn....nn..", ".nnnn..nnnn.",
                                "nVVVvnnVVVvn", "nVVvvnnVVvvn", "nVvvvnnVvvvn", "nnnnnnnnnnnn", "............", "............" } },
            { "sets", new[] { "..nnnnnnnn..", "..nVVVVVVn..", "..nVIIIIVn..", "..nVVVVVVn..", "..nVIIIIVn..", "..nVVVVVVn..",
                              "..nVIIIIVn..", "..nVVVVVVn..", "..nVVvvVVn..", "..nVvnnvVn..", "..nvn..nvn..", "..nn....nn.." } },
            { "magnet", new[] { ".nnnn..nnnn.", ".nRRn..nRRn.", ".nRRn..nRRn.", ".nRRn..nRRn.", ".nVVn..nVVn.", ".nVVnnnnVVn.",
                                ".nVVVVVVVVn.", "..nVVVVVVn..", "...nnnnnn...", "..kk...kk...", ".kCYk.kCYk..", "..kk...kk..." } },
            { "sell", new[] { "...kkkk.....", "..kYYCCk....", ".kYCCCCGk...", ".kCCkkCGk...", ".kCCCCCGk...", "..kCGGGk....",
                              "...kkkk.n...", "........nVn.", ".nnnnnnnnVVn", ".nVVVVVVVVVn", ".nnnnnnnnVVn", "........nVn." } },
            { "chest", new[] { "............", "..kkkkkkkk..", ".kGCCCCCCGk.", ".kCYYYYYYCk.", ".kkkkkkkkkk.", ".kGCCnnCCGk.",
                               ".kGCnVVnCGk.", ".kGCCnnCCGk.", ".kGCCCCCCGk.", ".kkkkkkkkkk.", "............", "............" } },
            { "swords", new[] { "T..........T", ".TI......IT.", "..TI....IT..", "...TI..IT...", "....TIIT....", ".....II.....",
                                "....TIIT....", "..kCkTTkCk..", "...kC..Ck...", "..kG....Gk..", ".kG......Gk.", "............" } },
            { "rune", new[] { "....vvvv....", "..vv....vv..", ".v..CCCC..v.", ".v.C....C.v.", "v.C..vv..C.v", "v.C.vVVv.C.v",
                              "v.C.vVVv.C.v", "v.C..vv..C.v", ".v.C....C.v.", ".v..CCCC..v.", "..vv....vv..", "....vvvv...." } },
            // 'shirt': weißes Shirt mit violettem Schatten am Bügel.
            { "shirt", new[] { ".....kk.....", "....k..k....", "......k.....", "...nnnnnn...", ".nnIInnIInn.", "nIIIIVVIIIIn",
                               "nIInIVVInIIn", ".nnnIIIInnn.", "...nIIIIn...", "...nIVVIn...", "...nIIIIn...", "...nnnnnn..." } },
            { "burst", new[] { "............", ".....V......", "..V..V..V...", "...V.V.V....", "....VVV.....", "VVVVVYVVVVV.",
                               "....VVV.....", "...V.V.V....", "..V..V..V...", ".....V......", "............", "............" } },
            { "flame", new[] { ".....n......", "....nVn.....", "....nVvn....", "...nVVvn....", "...nVVVvn...", "..nVVIVVvn..",
                               "..nVIIIVvn..", ".nVVIYIVvvn.", ".nVIYYYIVvn.", ".nVIYYYIVvn.", "..nVIIIVvn..", "...nnnnnn..." } },
            { "crown", new[] { "............", "............", ".k...kk...k.", "kYk.kYYk.kYk", "kCCkCCCCkCCk", "kCCCCnnCCCCk",
                               "kCCCnVvnCCCk", "kCCCCnnCCCCk", "kYYYYYYYYYYk", "kGGGGGGGGGGk", ".kkkkkkkkkk.", "............" } },
            { "node-on", new[] { "...n...", "..nVn..", ".nVIVn.", "nVIVvvn", ".nVvvn.", "..nvn..", "...n..." } },
            { "node-off", new[] { "...T...", "..TsT..", ".TsNsT.", "TsNNNsT", ".TsNsT.", "..TsT..", "...T..." } },
            { "node-gold", new[] { "...k...", "..kYk..", ".kYYCk.", "kYYCCGk", ".kCCGk.", "..kGk..", "...k..." } },    // letzte Stufe erreicht: Goldraute
            { "check", new[] { "........I", ".......II", "......II.", "I....II..", "II..II...", ".IIII....", "..II....." } }
        };

        /// <summary>
        /// Baked textures keyed by grid id; lookups use Unity's object truth test, so an entry
        /// whose texture was destroyed is baked again and overwritten.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> baked = new Dictionary<string, Texture2D>();

        /// Play-Mode-Reset (Assembly-Reload aus): gebackene Texturen verwerfen, Statics auf null.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetState()
        {
            // With domain reload off, statics survive entering Play Mode, so textures from the
            // previous session are destroyed here and the cache and legend are dropped.
            foreach (var texture in baked.Values)
                if (texture) UnityEngine.Object.Destroy(texture);
            baked.Clear();
            ink = null;
        }

        public static bool Has(string id) => Maps.ContainsKey(id);

        public static Vector2Int Size(string id)
        {
            // Width comes from the first row and height from the row count, e.g. "taoist" gives
            // 12×12 and the node grids 7×7; an unknown id yields zero, which Icon treats as not
            // found.
            return Maps.TryGetValue(id, out var map) ? new Vector2Int(map[0].Length, map.Length) : Vector2Int.zero;
        }

        /// Raster als Textur gebacken (Point-Filter) und zwischengespeichert.
        public static Texture2D Get(string id)
        {
            // A cached texture that has since been destroyed compares false and falls through to a
            // fresh bake.
            if (baked.TryGetValue(id, out var cached) && cached) return cached;
            if (!Maps.TryGetValue(id, out var map)) return null;
            // Width is taken from the first row only; a shorter row leaves its remaining cells
            // transparent through the inner loop bound, and a longer row is cut off.
            int width = map[0].Length;
            int height = map.Length;
            // A new Color32 array is all zero, i.e. fully transparent, so only cells with a legend
            // color are written.
            var colors = new Color32[width * height];
            // Texture rows run bottom to top, so grid row r goes to texture row height-1-r; in a
            // 12-row grid the top row lands at offset 11 × width.
            for (int row = 0; row < height; row++)        // Zeilenordnung wie Raster (oben zuerst)
                for (int col = 0; col < width && col < map[row].Length; col++)
                    if (Ink.TryGetValue(map[row][col], out var color))
                        colors[(height - 1 - row) * width + col] = color;
            // Point filtering keeps hard pixel edges when scaled and clamping stops edge bleed;
            // HideAndDontSave keeps the texture out of scenes, which is why ResetState destroys it
            // explicitly.
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            { name = "UxVipTabs " + id, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            texture.SetPixels32(colors);
            // Uploads without generating mipmaps and marks the texture non-readable, dropping its
            // CPU-side copy.
            texture.Apply(false, true);
            baked[id] = texture;
            return texture;
        }

        // Zeichnet nur im Repaint, auf ganze Bildschirmpixel gerundet.
        private static bool Painting => Event.current != null && Event.current.type == EventType.Repaint;
        /// <summary>
        /// x and y are in current GUI coordinates; the origin is mapped through GUI.matrix and
        /// drawn under the identity matrix, so each texel covers a whole number of screen pixels.
        /// </summary>
        public static void Pixels(float x, float y, string id, float texel)
        {
            if (!Painting) return;
            var texture = Get(id);
            if (!texture) return;
            var prevMatrix = GUI.matrix;
            float scale = UxFont.Scale;
            // Texel size in screen pixels, at least 1: texel 2 at UxFont.Scale 1.5 gives 3, so a
            // 12-wide grid draws 36 pixels wide.
            float texelPx = Mathf.Max(1f, Mathf.Round(texel * scale));
            var origin = prevMatrix.MultiplyPoint3x4(new Vector3(x, y, 0f));
            var prevColor = GUI.color;
            // The matrix is reset because the origin is already in screen pixels; the white tint
            // keeps the grid's own colors while inheriting the current alpha, and both are
            // restored in finally even if drawing throws.
            GUI.matrix = Matrix4x4.identity;
            GUI.color = new Color(1f, 1f, 1f, prevColor.a);
            try { GUI.DrawTexture(new Rect(Mathf.Round(origin.x), Mathf.Round(origin.y), texture.width * texelPx, texture.height * texelPx), texture); }
            finally { GUI.matrix = prevMatrix; GUI.color = prevColor; }
        }

        /// <summary>
        /// Size in GUI units for layout and centering, scaled per texel by UxDraw.Texel; an unknown
        /// id gives zero.
        /// </summary>
        public static Vector2 PixelsSize(string id, float texel)
        {
            var size = Size(id);
            float texelPoints = UxDraw.Texel(texel);
            return new Vector2(size.x * texelPoints, size.y * texelPoints);
        }

        /// <summary>
        /// Offsets by half the measured size; Pixels then rounds the resulting origin to whole
        /// pixels.
        /// </summary>
        public static void PixelsCentered(Vector2 center, string id, float texel)
        {
            var size = PixelsSize(id, texel);
            Pixels(center.x - size.x / 2f, center.y - size.y / 2f, id, texel);
        }

        /// Symbol in gegebener Größe zentriert zeichnen.
        public static void Icon(Vector2 center, string id, float size)
        {
            var icon = Has(id) ? Size(id) : UxVipDeskParts.Size(id);       // eigenes Raster vor Desk-Raster, dann UxArt-Atlas
            if (icon == Vector2Int.zero) icon = UxArt.Size(id);
            if (icon == Vector2Int.zero) return;
            // Texel chosen so the longer grid side fills size: size 24 on a 12×12 grid gives 2,
            // with 0.5 as the floor.
            float texel = Mathf.Max(0.5f, size / Mathf.Max(icon.x, icon.y));
            // Draws from the same source the size was measured from, so centering matches the
            // drawn image.
            if (Has(id)) PixelsCentered(center, id, texel);
            else if (UxVipDeskParts.Size(id) != Vector2Int.zero) UxVipDeskParts.PixelsCentered(center, id, texel);
            else UxDraw.PixelsCentered(center, id, texel);
        }

        /// Farbe mit der aktuellen GUI-Deckkraft.
        public static Color Faded(Color c)
        {
            // Scales alpha by the enclosing GUI alpha so helpers fade with their panel: a 0.8
            // alpha under GUI alpha 0.5 becomes 0.4.
            c.a *= GUI.color.a;
            return c;
        }

        /// Display-Text (Seitentitel, Zustands-Slogans) — UxFont mit der aktuellen Deckkraft.
        public static float Display(Rect r, string text, float px, Color color, TextAnchor align = TextAnchor.MiddleCenter, bool shadow = true, float floorPx = 1.25f)
        {
            return UxFont.Display(r, text, px, Faded(color), align, shadow, floorPx);
        }

        /// Absatz-Zeilenmaß.
        public static float Pitch(int size) => size + 3;

        /// Sichtbare Zeilenanzahl, die Para mit gleicher Breite/Grenze setzt.
        public static int LineCount(string text, float width, int size, bool bold, int maxLines)
        {
            // Calls Wrap with the same arguments Para uses, so the count matches the lines Para
            // draws; a null translation becomes an empty string.
            return UxSettingsParts.Wrap(Loc.T(text) ?? "", width, size, bold, maxLines).Lines.Length;
        }

        /// Absatz, ab Oberkante mit [lineAlign]. Liefert die belegte Höhe (Zeilen × Pitch(size)).
        public static float Para(Rect r, string text, int size, Color color, TextAnchor lineAlign,
            bool bold, int maxLines)
        {
            // Returns zero without drawing when no line is allowed or the text is empty.
            if (maxLines < 1 || string.IsNullOrEmpty(text)) return 0f;
            var wrapped = UxSettingsParts.Wrap(Loc.T(text) ?? "", r.width, size, bold, maxLines);
            float pitch = Pitch(size);
            UxSettingsParts.Lines(r, r.y, wrapped.Lines, size, color, lineAlign, bold, pitch);
            // Height is line count times Pitch: three lines at size 13 occupy 3 × 16 = 48.
            return wrapped.Lines.Length * pitch;
        }

        /// Erster Kandidat, der ungekürzt passt; sonst der letzte.
        public static float ParaFirstFit(Rect r, string[] candidates, int size, Color color,
            TextAnchor lineAlign, bool bold, int maxLines)
        {
            // The loop stops before the last candidate, which is drawn whether or not it is cut;
            // with a single candidate the loop is skipped.
            for (int i = 0; i < candidates.Length - 1; i++)
                if (!UxSettingsParts.Wrap(Loc.T(candidates[i]) ?? "", r.width, size, bold, maxLines).Cut)
                    return Para(r, candidates[i], size, color, lineAlign, bold, maxLines);
            return Para(r, candidates[candidates.Length - 1], size, color, lineAlign, bold, maxLines);
        }

        /// Zeilenzahl derselben Auswahl.
        public static int FirstFitLines(string[] candidates, float width, int size, bool bold, int maxLines)
        {
            // Repeats ParaFirstFit's choice with the same Wrap arguments, so a caller can reserve
            // the height ParaFirstFit will use.
            for (int i = 0; i < candidates.Length - 1; i++)
            {
                var wrapped = UxSettingsParts.Wrap(Loc.T(candidates[i]) ?? "", width, size, bold, maxLines);
                if (!wrapped.Cut) return wrapped.Lines.Length;
            }
            return UxSettingsParts.Wrap(Loc.T(candidates[candidates.Length - 1]) ?? "", width, size, bold, maxLines).Lines.Length;
        }

        /// Oktagon-Füller: 3-Stufen-Treppe, Kantenlänge cut.
        public static void Octagon(Rect r, Color c, float cut)
        {
            // The cut is split into three equal steps, each snapped through UxDraw.Texel, and cut
            // is then recomputed from the snapped step.
            r = UxDraw.Snap(r);
            float step = UxDraw.Texel(Mathf.Max(1f, cut / 3f));
            cut = step * 3f;                                      // auf ganze Stufen gerundet
            // The middle band spans the full width and leaves a cut-high strip at top and bottom
            // for the stepped rows.
            UxDraw.Fill(new Rect(r.x, r.y + cut, r.width, r.height - cut * 2f), c);
            for (int level = 0; level < 3; level++)
            {
                // Each level moves one step inward from the edge and narrows by one step per side:
                // with step 3 the indents are 9, 6 and 3, giving the diagonal staircase.
                float indent = cut - step * level;
                UxDraw.Fill(new Rect(r.x + indent, r.y + step * level, r.width - indent * 2f, step), c);
                UxDraw.Fill(new Rect(r.x + indent, r.yMax - step * (level + 1), r.width - indent * 2f, step), c);
            }
        }

        /// Abzeichen: Stahl-Oktagon-Ring (hell, wenn [lit]) mit Navy-Innenfläche.
        public static void Medallion(Rect r, bool lit = false)
        {
            r = UxDraw.Snap(r);
            float ring = UxDraw.Hair;
            // The corner cut is 28% of the width, so a 50-wide badge gets 14; the navy inner
            // octagon reuses the same cut and is inset by one hairline, leaving a ring of that
            // thickness.
            float cut = UnityEngine.Mathf.Round(r.width * 0.28f);
            Octagon(r, lit ? UxTokens.SteelHi : UxTokens.Steel, cut);
            Octagon(new Rect(r.x + ring, r.y + ring, r.width - ring * 2f, r.height - ring * 2f), UxTokens.Navy900, cut);
        }

        /// Vertiefung/Fach: Navy-Füllung auf fester, pixelgerasteter Grenze.
        public static void Well(Rect r, Color line, float lineT)
        {
            r = UxDraw.Snap(r);
            // Fill first, then outline, so the border is drawn over the edge of the fill.
            UxDraw.Chamfer(r, UxTokens.Navy900, UxDraw.Hair * 2f);
            UxDraw.ChamferOutline(r, line, lineT);
        }

        /// Blättern (Panel-Kopf): Pfeil-Buttons + Seitenzähler. [prev]/[next] gelten direkt als Eingabebereiche.
        public static void Pager(Rect r, int page, int count, UxDraw.State prevSt, UxDraw.State nextSt, out Rect prev, out Rect next)
        {
            // Arrow buttons are squares as tall as the row, pinned to both ends; the snapped rects
            // are both drawn and returned for hit testing.
            r = UxDraw.Snap(r);
            prev = UxDraw.Snap(new Rect(r.x, r.y, r.height, r.height));
            next = UxDraw.Snap(new Rect(r.xMax - r.height, r.y, r.height, r.height));
            UxSettingsParts.PageArrow(prev, false, prevSt);
            UxSettingsParts.PageArrow(next, true, nextSt);
            // The counter shows a one-based page, and count is floored to 1, so page 0 of an empty
            // list reads "1 / 1".
            UxFont.Text(Rect.MinMaxRect(prev.xMax + 2f, r.y, next.x - 2f, r.yMax),
                Loc.Raw((page + 1) + " / " + Mathf.Max(1, count)), 13, UxTokens.Ivory, TextAnchor.MiddleCenter, true, 13);
        }

        /// <summary>
        /// Reserves two square arrows, the width of "10 / 10" in the counter's font, and 8 units of
        /// padding.
        /// </summary>
        public static float PagerWidth(float h) => h * 2f + Mathf.Ceil(UxFont.Width("10 / 10", 13, true)) + 8f;

        /// VIP-Fortschrittsreihe: Balken + Stufenknoten, Rahmen in Haarlinienstärke.
        public static void Track(Rect r, float fill, float[] nodes, float nodeTexel)
        {
            // The bar is inset two hairlines from every side of the trough; at width 200 with a
            // hairline of 1, fill 0.5 gives a 98-wide bar.
            float boundary = UxDraw.Hair;
            r = UxDraw.Snap(r);
            fill = Mathf.Clamp01(fill);
            UxDraw.Chamfer(r, UxTokens.Navy900, boundary * 2f);
            float fillWidth = (r.width - boundary * 4f) * fill;
            if (fillWidth > 0f)
            {
                var bar = new Rect(r.x + boundary * 2f, r.y + boundary * 2f, fillWidth, r.height - boundary * 4f);
                UxDraw.Fill(bar, UxTokens.Violet500);
                UxDraw.Fill(new Rect(bar.x, bar.y, bar.width, boundary), UxTokens.Violet300);   // Lichtkante
            }
            // The outline is drawn after the bar so the bar never covers the border.
            UxDraw.ChamferOutline(r, UxTokens.SteelHi, boundary);
            if (nodes == null) return;
            for (int i = 0; i < nodes.Length; i++)
            {
                // Node values are fractions of the track; the 0.0001 tolerance lets a fill equal
                // to a threshold count as reached despite float error. A reached last node is
                // gold, other reached nodes violet, unreached ones steel.
                string icon = i == nodes.Length - 1
                    ? (fill >= nodes[i] - 0.0001f ? "node-gold" : "node-off")
                    : (fill >= nodes[i] - 0.0001f ? "node-on" : "node-off");
                // Nodes are placed on the full rect width, not the inset bar width.
                PixelsCentered(new Vector2(r.x + r.width * nodes[i], r.center.y), icon, nodeTexel);
            }
        }

        /// Stufenfolge: erreichte Stufen violett, die aktuelle hervorgehoben, offene in Navy.
        public static void Steps(Rect r, string[] labels, int current, float gap)
        {
            int n = labels.Length;
            // Cells share the width left after the gaps: width 300, three labels and gap 6 give
            // cells of 96.
            float cell = (r.width - gap * (n - 1)) / n;
            for (int i = 0; i < n; i++)
            {
                // The last cell runs to r.xMax so rounding in earlier cells never leaves a gap at
                // the right edge.
                var cr = UxDraw.Snap(Rect.MinMaxRect(r.x + (cell + gap) * i, r.y, i == n - 1 ? r.xMax : r.x + (cell + gap) * i + cell, r.yMax));
                // Every stage up to and including current counts as reached, with current drawn
                // brighter; a current of -1 marks none reached.
                bool erreicht = i <= current;
                if (erreicht) UxDraw.Plate(cr, i == current ? UxTokens.Violet500 : UxTokens.Violet700,
                    UxTokens.Violet300, UxTokens.Violet700, UxTokens.VioletInk);
                else UxDraw.Plate(cr, UxTokens.Navy900, UxTokens.Navy800, UxTokens.Navy900, UxTokens.Steel);
                var color = erreicht ? UxTokens.Ivory : UxTokens.Muted;
                // Zelle teilen: Stufennummer vorn, Stufenname dahinter — sonst überlappen Nummer und Name.
                var num = (i + 1).ToString();
                // The number column is sized to its own digits plus 2, so longer numbers push the
                // name column right instead of overlapping it.
                float numW = Mathf.Ceil(UxFont.Width(num, 14, true)) + 2f;
                float nx = cr.x + 8f;
                UxFont.Text(new Rect(nx, cr.y, numW, cr.height), Loc.Raw(num), 14,
                    erreicht ? UxTokens.Gold : UxTokens.Muted, TextAnchor.MiddleLeft, true, 13);
                // Namensspalte: passt der Name nicht in eine Zeile und ist die Zelle hoch genug, wird er zweizeilig umbrochen.
                var col = Rect.MinMaxRect(nx + numW + 4f, cr.y, cr.xMax - 6f, cr.yMax);
                var stage = Loc.T(labels[i]) ?? "";
                // A single line is used when the name fits, or when the cell is under 26 high and
                // two lines would not fit.
                if (UxFont.Width(stage, 13, true) <= col.width || cr.height < 26f)
                    UxFont.Text(col, Loc.Raw(stage), 13, color, TextAnchor.MiddleLeft, true, 13);
                else
                {
                    var parts = UxSettingsParts.Wrap(stage, col.width, 13, true, 2);
                    // The wrapped block is centered vertically: two 13-high lines start 13 above
                    // the cell center, moved up 1 more.
                    UxSettingsParts.Lines(col, Mathf.Round(col.center.y - parts.Lines.Length * 13 / 2f) - 1f,
                        parts.Lines, 13, color, TextAnchor.MiddleLeft, true, 13f);
                }
            }
        }

        /// Formularfeld: Navy900-Tiefe, getippter Text in Ivory, sonst Muted-Platzhalter; [open] violette Kontur;
        /// [readOnly]: Navy800-Tiefe + Steel-Kontur.
        public static void Field(Rect r, string typed, string hint, bool open, bool readOnly)
        {
            r = UxDraw.Snap(r);
            float boundary = UxDraw.Hair;
            UxDraw.Chamfer(r, readOnly ? UxTokens.Navy800 : UxTokens.Navy900, boundary * 2f);
            // An open field gets a violet outline two hairlines thick; otherwise read-only fields
            // use steel and editable ones the brighter steel.
            UxDraw.ChamferOutline(r, open ? UxTokens.Violet500 : (readOnly ? UxTokens.Steel : UxTokens.SteelHi), open ? boundary * 2f : boundary);
            var fr = Rect.MinMaxRect(r.x + 10f, r.y, r.xMax - 10f, r.yMax);
            // Typed text is drawn through Loc.Raw at size 15, while the hint goes to UxFont.Text
            // unchanged at size 13.
            if (!string.IsNullOrEmpty(typed)) UxFont.Text(fr, Loc.Raw(typed), 15, UxTokens.Ivory, TextAnchor.MiddleLeft, true, 13);
            else UxFont.Text(fr, hint, 13, UxTokens.Muted, TextAnchor.MiddleLeft);
        }
        /// Schalter mit Wort neben dem Knopf.
        public static void Switch(Rect r, bool on, UxDraw.State st, string onWord, string offWord)
        {
            r = UxDraw.Snap(r);
            UxSettingsParts.Toggle(r, on, st);
            float pad = UxDraw.Texel(3f);
            // The knob is the switch height minus padding on both sides; the word goes on the side
            // opposite the knob, which sits right when on and left when off.
            float knob = r.height - pad * 2f;
            var wordRect = on ? Rect.MinMaxRect(r.x + 6f, r.y, r.xMax - pad - knob - 4f, r.yMax)
                : Rect.MinMaxRect(r.x + pad + knob + 4f, r.y, r.xMax - 6f, r.yMax);
            // Aus-Wort und deaktivierter Zustand in Muted.
            var color = st == UxDraw.State.Disabled ? UxTokens.Muted : (on ? UxTokens.Ivory : UxTokens.Muted);
            UxFont.Text(wordRect, on ? onWord : offWord, 13, color, TextAnchor.MiddleCenter, true, 13);
        }

        public static float SwitchWidth(float h, string onWord, string offWord)
        {
            float wide = UxFont.Width(Loc.T(onWord) ?? "", 13, true), narrow = UxFont.Width(Loc.T(offWord) ?? "", 13, true);
            // Sized for the wider of the two translated words, plus h for the knob and 18 for
            // padding, rounded up so either state's word fits.
            return Mathf.Ceil(Mathf.Max(wide, narrow) + h + 18f);
        }
    }
}
