using UnityEngine;

namespace Jalsafen {
    /// <summary>
    /// v3 §11.2: the display rectangle and the pixel grid are different things.
    /// `Hair` is exactly one painted pixel at the current scale; `SnapX/Y` makes
    /// every composition edge land on the physical grid in that same matrix, so
    /// GUI's own float layout can never scatter a chip one pixel off course.
    /// </summary>
    public static class UxDraw {
        /// <summary>
        /// Every snap and texel size reads the scale from GUI.matrix.m00, so it must be called
        /// inside the matrix the drawing will use.
        /// </summary>
        static float S => UxFont.Scale;

        // v3 §K5: the semantic one-pixel size, always a whole number of
        // physical pixels; nested compositions never rebuild their own.
        public static float Hair => UnityEngine.Mathf.Max(1f, UnityEngine.Mathf.Round(S)) / S;
        /// <summary>
        /// Rounds a requested size to whole physical pixels, at least one; at scale 2.5 a request
        /// of 1.25 gives 3 physical pixels, returned as 1.2 units.
        /// </summary>
        public static float Texel(float css) => UnityEngine.Mathf.Max(1f, UnityEngine.Mathf.Round(css * S)) / S;

        /// <summary>
        /// Only a pure scale-plus-translate matrix is assumed: rotation or skew terms are ignored
        /// when rounding to the grid.
        /// </summary>
        static float SnapX(float x) {
            var m = UnityEngine.GUI.matrix;
            float s = S, ox = m.m03;
            return (UnityEngine.Mathf.Round(ox + x * s) - ox) / s;
        }
        static float SnapY(float y) {
            var m = UnityEngine.GUI.matrix;
            // The vertical scale comes from m11 rather than the shared scale, so a matrix whose
            // two axes differ still snaps correctly vertically.
            float s = UnityEngine.Mathf.Max(0.01f, m.m11), oy = m.m13;
            return (UnityEngine.Mathf.Round(oy + y * s) - oy) / s;
        }

        /// <summary>
        /// Each edge is snapped independently rather than the origin plus size, so adjacent
        /// rectangles that share an edge stay flush with no gap or overlap.
        /// </summary>
        public static UnityEngine.Rect Snap(UnityEngine.Rect r) =>
            UnityEngine.Rect.MinMaxRect(SnapX(r.xMin), SnapY(r.yMin),
                                        SnapX(r.xMax), SnapY(r.yMax));

        /// <summary>
        /// Drawing is only valid during Repaint; layout and input events pass through without
        /// painting.
        /// </summary>
        static bool Painting => UnityEngine.Event.current != null
            && UnityEngine.Event.current.type == UnityEngine.EventType.Repaint;

        // ---- primitives (all snapped; only GUI.DrawTexture, never graphics) ----

        public static void Fill(UnityEngine.Rect r, UnityEngine.Color c) {
            // Fully transparent colours and non-repaint events skip the work before any snapping.
            if (!Painting || c.a <= 0f) return;
            r = Snap(r);
            // Snapping can collapse a thin rectangle to zero, in which case nothing is drawn.
            if (r.width <= 0f || r.height <= 0f) return;
            var was = UnityEngine.GUI.color;
            // The colour is baked into the swatch texture, so GUI.color keeps only the combined
            // alpha; the caller's tint is restored afterwards.
            UnityEngine.GUI.color = new UnityEngine.Color(1f, 1f, 1f, was.a * c.a);
            UnityEngine.GUI.DrawTexture(r, UxArt.Swatch(c));
            UnityEngine.GUI.color = was;
        }

        /// <summary>Four rectangles, never a diagonal stroke.</summary>
        public static void Frame(UnityEngine.Rect r, UnityEngine.Color c, float t) {
            // Sides are inset by `t` at top and bottom so the corner pixels are painted once and a
            // translucent colour does not double up.
            r = Snap(r);
            Fill(new UnityEngine.Rect(r.x, r.y, r.width, t), c);
            Fill(new UnityEngine.Rect(r.x, r.yMax - t, r.width, t), c);
            Fill(new UnityEngine.Rect(r.x, r.y + t, t, r.height - t * 2), c);
            Fill(new UnityEngine.Rect(r.xMax - t, r.y + t, t, r.height - t * 2), c);
        }

        public static void HLine(float x0, float x1, float y, UnityEngine.Color c) =>
            Fill(new UnityEngine.Rect(x0, y, x1 - x0, Hair), c);
        public static void VLine(float x, float y0, float y1, UnityEngine.Color c) =>
            Fill(new UnityEngine.Rect(x, y0, Hair, y1 - y0), c);

        /// <summary>C1: corners cut so they are no longer a literal box.</summary>
        public static void Chamfer(UnityEngine.Rect r, UnityEngine.Color c, float cut) {
            // Three fills form a plus-shaped body; `cut` must be at most half the width and height
            // or the strips become negative and are skipped.
            r = Snap(r);
            Fill(new UnityEngine.Rect(r.x, r.y + cut, r.width, r.height - cut * 2), c);
            Fill(new UnityEngine.Rect(r.x + cut, r.y, r.width - cut * 2, cut), c);
            Fill(new UnityEngine.Rect(r.x + cut, r.yMax - cut, r.width - cut * 2, cut), c);
        }

        /// <summary>A chamfered border: straight edges with mitered 1px corners.</summary>
        public static void ChamferOutline(UnityEngine.Rect r, UnityEngine.Color c, float t) {
            // Corners sit one stroke in from the cut, so the outline steps diagonally one `t` at a
            // time; it needs at least 4t of width and height to draw straight edges.
            r = Snap(r);
            float cut = t * 2;
            Fill(new UnityEngine.Rect(r.x + cut, r.y, r.width - cut * 2, t), c);
            Fill(new UnityEngine.Rect(r.x + cut, r.yMax - t, r.width - cut * 2, t), c);
            Fill(new UnityEngine.Rect(r.x, r.y + cut, t, r.height - cut * 2), c);
            Fill(new UnityEngine.Rect(r.xMax - t, r.y + cut, t, r.height - cut * 2), c);
            Fill(new UnityEngine.Rect(r.x + t, r.y + t, t, t), c);
            Fill(new UnityEngine.Rect(r.xMax - cut, r.y + t, t, t), c);
            Fill(new UnityEngine.Rect(r.x + t, r.yMax - cut, t, t), c);
            Fill(new UnityEngine.Rect(r.xMax - cut, r.yMax - cut, t, t), c);
        }

        /// <summary>
        /// §11.2: one relief vocabulary. A chamfered body, an inset highlight
        /// on the top edge and an inset shadow on the bottom edge -- the caller
        /// decides which colours go where.
        /// </summary>
        public static void Plate(UnityEngine.Rect r, UnityEngine.Color fill,
                                 UnityEngine.Color hi, UnityEngine.Color lo, UnityEngine.Color line) {
            // Hair is computed once so every layer of the relief shares the same physical stroke.
            float t = Hair;
            float cut = t * 2;
            r = Snap(r);
            Chamfer(r, fill, cut);
            // Highlight and shadow sit one stroke inside the rim and inside the cut, so the
            // outline drawn last covers their ends.
            Fill(new UnityEngine.Rect(r.x + cut, r.y + t, r.width - cut * 2, t), hi);        // top lit
            Fill(new UnityEngine.Rect(r.x + cut, r.yMax - t * 2, r.width - cut * 2, t), lo); // bottom shadow
            ChamferOutline(r, line, t);                                                      // owning rim
        }

        // ---------------------------------------------------------------
        // The drawings: a source rectangle → an exact physical rectangle.
        // ---------------------------------------------------------------

        /// <summary>
        /// One of UxArt's drawings at an integer physical scale, with no
        /// GUI.matrix multiply adding a second resample on top. GUI.matrix is
        /// replaced for the instant of the draw and restored.
        /// </summary>
        public static void Pixels(float x, float y, string id, float texel) {
            // The whole blit, including the matrix swap, happens only on Repaint.
            if (!Painting) return;
            var t = UxArt.Get(id);
            // An unknown id yields no texture and the draw is skipped silently.
            if (!t) return;
            var m = UnityEngine.GUI.matrix;
            float s = S;
            // The magnification is a whole number of physical pixels per texel, at least 1, so the
            // art is never resampled by a fractional factor.
            float k = UnityEngine.Mathf.Max(1f, UnityEngine.Mathf.Round(texel * s));
            // The position is mapped through the current matrix first, then rounded to physical
            // pixels in identity space.
            var p = m.MultiplyPoint3x4(new UnityEngine.Vector3(x, y, 0));
            var was = UnityEngine.GUI.color;
            UnityEngine.GUI.matrix = UnityEngine.Matrix4x4.identity;
            // The tint's RGB is dropped so the art keeps its own colours; only the inherited alpha
            // fades it.
            UnityEngine.GUI.color = new UnityEngine.Color(1, 1, 1, was.a);
            try {
                UnityEngine.GUI.DrawTexture(new UnityEngine.Rect(
                    UnityEngine.Mathf.Round(p.x), UnityEngine.Mathf.Round(p.y),
                    t.width * k, t.height * k), t);
            } finally {
                UnityEngine.GUI.matrix = m;
                UnityEngine.GUI.color = was;
            }
        }

        /// <summary>
        /// The size is converted back to GUI units with the same rounded factor Pixels uses, so the
        /// centre matches the drawn image.
        /// </summary>
        public static void PixelsCentered(UnityEngine.Vector2 c, string id, float texel) {
            var sz = UxArt.Size(id);
            float s = S;
            float k = UnityEngine.Mathf.Max(1f, UnityEngine.Mathf.Round(texel * s)) / s;
            Pixels(c.x - sz.x * k / 2f, c.y - sz.y * k / 2f, id, texel);
        }

        /// <summary>
        /// Gives the rendered size in GUI units; at scale 2 a 10×10 drawing at texel 1.25 is 10 ×
        /// 1.5 = 15 units wide.
        /// </summary>
        public static UnityEngine.Vector2 PixelsSize(string id, float texel) {
            var sz = UxArt.Size(id);
            float t = Texel(texel);
            return new UnityEngine.Vector2(sz.x * t, sz.y * t);
        }

        /// <summary>
        /// C4: the viewfinder brackets, 10 texels per corner.
        /// `texel` is a request; the rendered cell is rounded to an integer
        /// physical quantity first, so the strokes land at exact offsets.
        /// </summary>
        public static void Brackets(UnityEngine.Rect r, float texel) {
            // Offsets use the rounded texel size, so the 10-texel corners line up with the
            // rectangle's edges to the physical pixel.
            float t = Texel(texel);
            float a = 10f * t, k = t * 2; // delta starts two rendered pixels outside
            Pixels(r.x - k, r.y - k, "bracket-tl", texel);
            // The right and bottom brackets are shifted back by their own 10-texel size so they
            // sit flush with the outer corner.
            Pixels(r.xMax + k - a, r.y - k, "bracket-tr", texel);
            Pixels(r.x - k, r.yMax + k - a, "bracket-bl", texel);
            Pixels(r.xMax + k - a, r.yMax + k - a, "bracket-br", texel);
        }

        // ---- composed components (the single shape, §5.6) ----

        public static void Panel(UnityEngine.Rect r, float bracketTexel = 1.25f) {
            // Fill, frame, then brackets: later layers draw over earlier ones, and the brackets
            // sit outside the frame.
            Fill(r, UxTokens.Navy800);
            Frame(r, UxTokens.Steel, Hair);
            Brackets(r, bracketTexel);
        }

        public static void Card(UnityEngine.Rect r, bool lit = false, float bracketTexel = 1.25f) {
            Fill(r, lit ? UxTokens.Selected : UxTokens.Navy800);
            Frame(r, lit ? UxTokens.SteelHi : UxTokens.Steel, Hair);
            Brackets(r, bracketTexel);
        }

        /// <summary>
        /// A card's title row: the `gem` crystal, a 6px gap and the title as
        /// one group; on a centred card the group is centred. Returns the y
        /// below the row.
        /// </summary>
        public static float CardTitle(UnityEngine.Rect card, string title, float titlePx,
                                      float top, float gemTexel, UnityEngine.TextAnchor align = UnityEngine.TextAnchor.MiddleLeft) {
            // `top` is measured from the card's top edge; the returned y adds the row height and a
            // further 6-unit gap.
            float inset = 12f;
            float glyph = UxFont.DisplayHeight(titlePx);
            var gemSize = PixelsSize("gem", gemTexel);
            // The row is as tall as the taller of the gem and the glyphs, and both are centred on
            // the same line.
            float rowH = Mathf.Max(glyph, gemSize.y);
            float cy = card.y + top + rowH / 2f;
            // The title width is capped by the space left after the insets, gem and gap, so a long
            // title cannot push a centred group off the card.
            float titleW = Mathf.Min(UxFont.DisplayWidth(title, titlePx),
                                     card.width - inset * 2f - gemSize.x - 6f);
            // Centre a gem+gap+title group on a centred card, not its own box.
            float originX = (align == TextAnchor.MiddleCenter)
                ? card.center.x - (gemSize.x + 6f + titleW) / 2f
                : card.x + inset;
            Pixels(originX, cy - gemSize.y / 2f, "gem", gemTexel);
            // The title rectangle always runs to the card's right inset, even when the group is
            // centred, and Display then shrinks or falls back within it.
            var r = new UnityEngine.Rect(originX + gemSize.x + 6f, cy - rowH / 2f,
                                         card.xMax - inset - (originX + gemSize.x + 6f), rowH);
            UxFont.Display(r, title, titlePx, UxTokens.Ivory, TextAnchor.MiddleLeft,
                           true, 1.25f);
            return card.y + top + rowH + 6f;
        }

        public static void Button(UnityEngine.Rect visual, string label, Kind kind, State state,
                                    float labelPx, UnityEngine.Color? tone = null) {
            UnityEngine.Color face, hi, lo, line, ink;
            switch (kind) {
                case Kind.Primary: face = UxTokens.Violet500; hi = UxTokens.Violet300; lo = UxTokens.Violet700; line = UxTokens.VioletInk; ink = UxTokens.Ivory; break;
                case Kind.Premium: face = UxTokens.Gold; hi = UxTokens.GoldHi; lo = UxTokens.GoldLo; line = UxTokens.GoldInk; ink = UxTokens.Navy900; break;
                case Kind.Danger: face = UxTokens.Danger; hi = UxTokens.DangerHi; lo = UxTokens.DangerLo; line = UxTokens.DangerInk; ink = UxTokens.Ivory; break;
                default: face = UxTokens.Navy800; hi = UxTokens.SteelHi; lo = UxTokens.Navy900; line = UxTokens.Steel; ink = UxTokens.Ivory; break;
            }
            // The pressed highlight derives from the already darkened face and the shadow equals
            // the face, flattening the relief.
            if (state == State.Hover) { face = UnityEngine.Color.Lerp(face, UnityEngine.Color.white, 0.12f); hi = UnityEngine.Color.Lerp(hi, UnityEngine.Color.white, 0.2f); }
            else if (state == State.Pressed) { face = UnityEngine.Color.Lerp(face, UnityEngine.Color.black, 0.18f); hi = UnityEngine.Color.Lerp(face, UnityEngine.Color.black, 0.1f); lo = face; }
            else if (state == State.Disabled) { face = UxTokens.Disabled; hi = UnityEngine.Color.Lerp(UxTokens.Disabled, UnityEngine.Color.white, 0.08f); lo = UxTokens.DisabledInk; line = UxTokens.DisabledInk; ink = tone ?? UxTokens.Muted; }
            Plate(visual, face, hi, lo, line);
            // The label area is inset 8 units horizontally and 2 vertically from the button's
            // visual rectangle.
            var t = new UnityEngine.Rect(visual.x + 8, visual.y + 2, visual.width - 16, visual.height - 4);
            if (state == State.Pressed) t.y += Hair; // content moves; fill does not
            // Premium and disabled labels are drawn without the shadow.
            UxFont.Display(t, label, labelPx, ink, TextAnchor.MiddleCenter,
                           kind != Kind.Premium && state != State.Disabled, 1f);
        }

        /// <summary>
        /// v3 §K2: the top bar's rectangles: the back button with its hit
        /// area, the centred title plate and the right-hand slot.
        /// </summary>
        public struct TopBarLayout {
            public UnityEngine.Rect Bar, Back, BackHit, Plate, Right;
            public float MarkEnd;
        }

        public static TopBarLayout LayoutTopBar(UnityEngine.Rect bar, string title,
                                                float titlePx, float rightWidth, bool compact) {
            var hsl = new TopBarLayout { Bar = bar };
            // The back button and the right slot share this height and are centred vertically on
            // the bar.
            float belt = compact ? 28 : 30;
            float bw = compact ? 38 : 42;
            hsl.Back = Snap(new UnityEngine.Rect(bar.x + 2f, bar.center.y - belt / 2f, bw, belt));
            // The hit area is derived from the snapped visual rectangle, which may differ in size.
            hsl.BackHit = UxMetrics.Hit(hsl.Back);

            float plateH = TitlePlateHeight(titlePx, compact);
            // The plate is the title width plus 44 units of padding, with a minimum of 80 or 96.
            float pw = UnityEngine.Mathf.Max(compact ? 80 : 96, UxFont.DisplayWidth(title, titlePx) + 44);
            hsl.Plate = Snap(new UnityEngine.Rect(bar.center.x - pw / 2f, bar.center.y - plateH / 2f, pw, plateH));
            hsl.Right = Snap(new UnityEngine.Rect(bar.xMax - 2 - rightWidth, bar.center.y - belt / 2f, rightWidth, belt));
            return hsl;
        }
        public static float TitlePlateHeight(float titlePx, bool compact) {
            // Height covers the glyphs, an accent above and below, two hair rims and 2 units of
            // air, and is rounded up to whole units.
            float th = UxFont.DisplayHeight(titlePx) + UxFont.DisplayAccent(titlePx) * 2 + Hair * 2 + 2;
            return UnityEngine.Mathf.Max(compact ? 28 : 32, UnityEngine.Mathf.Ceil(th));
        }

        // ---------------------------------------------------------------
        // The shared top bar and dock: callers pass a label and a visual
        // state and get exactly one shape, inherited by every screen.
        // ---------------------------------------------------------------

        public static void TopBar(ref TopBarLayout l, string title, float titlePx,
                                  State back, bool compact, float crystalY) {
            // Back: a plate with the chevron centred on it.
            Plate(l.Back, back == State.Pressed ? UxTokens.Navy700
                      : back == State.Hover ? UxTokens.Selected : UxTokens.Navy900,
                  back == State.Hover ? UxTokens.SteelHi : UxTokens.Navy700, UxTokens.Navy900,
                  back == State.Hover ? UxTokens.SteelHi : UxTokens.Steel);
            // Pressing moves the chevron down one hair while the plate stays put, as on Button.
            PixelsCentered(l.Back.center + (back == State.Pressed
                ? new UnityEngine.Vector2(0, Hair) : UnityEngine.Vector2.zero),
                "back", compact ? 1.25f : 1.5f);

            // The companion mark: the gem at d, then the wordmark after a 6px gap.
            // The wordmark yields to the plate on narrow headers.
            float d = compact ? 1 : 1.25f, dw = compact ? 1.5f : 2;
            var gem = PixelsSize("gem", d);
            float markX = l.Back.xMax + (compact ? 10 : 14);
            Pixels(markX, l.Bar.center.y - gem.y / 2f, "gem", d);
            float pw = UxFont.DisplayWidth("DRARIRA", dw);
            float markW = markX + gem.x + 6f;
            // The wordmark is drawn only if it ends at least 12 units before the plate; otherwise
            // the mark ends at the gem.
            if (markW + pw < l.Plate.x - 12f) {
                UxFont.Display(new UnityEngine.Rect(markW, l.Bar.y, pw + 2, l.Bar.height), "DRARIRA", dw,
                    UxTokens.Ivory, TextAnchor.MiddleLeft);
                l.MarkEnd = markW + pw;
            } else {
                l.MarkEnd = markX + gem.x;
            }

            // The two rules step to the plate, but do not imprison its measured text.
            float gap = 14, maxLeft = l.Plate.x - gap - (l.MarkEnd + 18), maxRight = (l.Right.x - 18) - (l.Plate.xMax + gap);
            float ro = UnityEngine.Mathf.Min(compact ? 56 : 84, maxLeft, maxRight);
            // A rule of 20 units or less is dropped on both sides together, so the bar stays
            // symmetrical.
            if (ro > 20) {
                float cy = l.Bar.center.y, sz = compact ? 1f : 1.25f;
                HLine(l.Plate.x - gap - ro, l.Plate.x - gap, cy, UxTokens.Steel);
                HLine(l.Plate.xMax + gap, l.Plate.xMax + gap + ro, cy, UxTokens.Steel);
                PixelsCentered(new UnityEngine.Vector2(l.Plate.x - gap - ro, cy), "dot", sz);
                PixelsCentered(new UnityEngine.Vector2(l.Plate.x - gap, cy), "dot", sz);
                PixelsCentered(new UnityEngine.Vector2(l.Plate.xMax + gap, cy), "dot", sz);
                PixelsCentered(new UnityEngine.Vector2(l.Plate.xMax + gap + ro, cy), "dot", sz);
            }

            // The plate: a chamfered steel box around the title.
            Chamfer(l.Plate, UxTokens.Navy900, Hair * 2);
            ChamferOutline(l.Plate, UxTokens.Steel, Hair);
            UxFont.Display(l.Plate, title, titlePx, UxTokens.Ivory, TextAnchor.MiddleCenter);
            // The crystal is centred on the plate but its y comes from the caller, not from the
            // plate.
            PixelsCentered(new UnityEngine.Vector2(l.Plate.center.x, crystalY), "gem", compact ? 1.25f : 1.5f);
        }

        /// <summary>
        /// `tabs` must already have the target length and be non-empty; a zero length divides by
        /// zero. Each tab's edge is snapped from the same formula as its neighbour's, so tabs tile
        /// with no gaps.
        /// </summary>
        public static void DockTabs(UnityEngine.Rect dock, UnityEngine.Rect[] tabs) {
            int n = tabs.Length;
            float w = dock.width / n;
            for (int i = 0; i < n; i++) {
                // The last tab ends at the snapped dock edge, which absorbs any rounding
                // remainder.
                float l = SnapX(dock.x + w * i), rt = i == n - 1 ? SnapX(dock.xMax) : SnapX(dock.x + w * (i + 1));
                tabs[i] = new UnityEngine.Rect(l, dock.y, rt - l, dock.height);
            }
        }
        public static void Dock(UnityEngine.Rect dock, UnityEngine.Rect[] tabs, string[] labels, string[] icons,
                                int selected, int hover, int pressed, bool compact) {
            Fill(dock, UxTokens.Navy900);
            float t = Hair;
            for (int i = 0; i < tabs.Length; i++) {
                var r = tabs[i];
                bool on = i == selected, pr = i == pressed, ho = i == hover;
                // Selected wins over pressed, and pressed over hover; the fill is inset one hair
                // so the dividers and frame stay visible.
                if (on) Fill(new UnityEngine.Rect(r.x + t, r.y + t, r.width - t * 2, r.height - t * 2), UxTokens.Selected);
                else if (pr) Fill(new UnityEngine.Rect(r.x + t, r.y + t, r.width - t * 2, r.height - t * 2), UxTokens.Navy700);
                else if (ho) Fill(new UnityEngine.Rect(r.x + t, r.y + t, r.width - t * 2, r.height - t * 2), UxTokens.Navy800);
                // Dividers are drawn on each tab's left edge except the first; the dock frame
                // covers the outer edges.
                if (i > 0) VLine(r.x, r.y, r.yMax, UxTokens.Steel);

                // Two-line fit: icon and label are centred as one block.
                float gTex = compact ? 1.5f : 2, labPx = compact ? 1.25f : 1.5f;
                // `icons` and `labels` must be at least as long as `tabs`.
                var gs = PixelsSize(icons[i], gTex);
                float labH = UxFont.DisplayHeight(labPx), gap = compact ? 3 : 4, acc = UxFont.DisplayAccent(labPx);
                float block = gs.y + gap + acc + labH;
                // The icon and label block is centred in the height left above the 3-unit
                // indicator, whether or not the tab is selected.
                float top = r.y + (r.height - Texel(3) - block) / 2f; // above the violet indicator
                Pixels(r.center.x - gs.x / 2f, top, icons[i], gTex);
                UxFont.Display(new UnityEngine.Rect(r.x + 4, top + gs.y + gap + acc, r.width - 8, labH), labels[i],
                    labPx, UxTokens.Ivory, TextAnchor.MiddleCenter, true, 1);
                if (on) { // the 3px violet selected indicator at the tab's bottom edge
                    float hh = Texel(3);
                    // The indicator is inset two hairs at the sides and one from the bottom so it
                    // sits inside the frame, with a one-hair highlight along its top.
                    Fill(new UnityEngine.Rect(r.x + t * 2, r.yMax - hh - t, r.width - t * 4, hh), UxTokens.Violet500);
                    Fill(new UnityEngine.Rect(r.x + t * 2, r.yMax - hh - t, r.width - t * 4, t), UxTokens.Violet300);
                }
            }
            // The frame is drawn after the tabs so it covers the tab fills' edges.
            Frame(dock, UxTokens.Steel, t);
            // dock corner brackets
            Pixels(dock.x - Texel(1.25f) * 2, dock.y - Texel(1.25f) * 2, "bracket-tl", 1.25f);
            // Only the top brackets are drawn; the right bracket is shifted back by its 10-texel
            // width.
            Pixels(dock.xMax + Texel(1.25f) * 2 - Texel(1.25f) * 10, dock.y - Texel(1.25f) * 2, "bracket-tr", 1.25f);
        }

        public static void ProgressBar(UnityEngine.Rect r, float fill, string label, int size = 13) {
            float t = Hair;
            r = Snap(r);
            Chamfer(r, UxTokens.Navy900, t * 2);
            // `fill` is clamped to 0..1 and fills the space inside a two-hair inset; an empty bar
            // draws no fill or gloss.
            float fw = (r.width - t * 4) * UnityEngine.Mathf.Clamp01(fill);
            if (fw > 0) {
                var bar = new UnityEngine.Rect(r.x + t * 2, r.y + t * 2, fw, r.height - t * 4);
                Fill(bar, UxTokens.Violet500);
                Fill(new UnityEngine.Rect(bar.x, bar.y, bar.width, t), UxTokens.Violet300); // top gloss
            }
            // The outline is drawn after the fill so it sits over the fill's ends.
            ChamferOutline(r, UxTokens.SteelHi, t);
            if (!string.IsNullOrEmpty(label))
                UxFont.Text(r, label, size, UxTokens.Ivory, TextAnchor.MiddleCenter, true,
                            UnityEngine.Mathf.Min(13, size));
        }

        public enum Kind { Primary, Secondary, Premium, Danger }
        public enum State { Normal, Hover, Pressed, Disabled }
    }
}
