using UnityEngine;

namespace Jalsafen
{
    // Atoms of the multi-NPC conversation panel's own language: square-cornered, hairline-violet
    // chambers. One measured nine-row close sprite is baked once and shared, and the two font roles
    // are baked into a GUIStyle because only a GUIStyle can name a non-default font.
    public static class UxChatParts
    {
        // One font per panel: the unified body and strong cuts, with the speech font as fallback.
        const string BodyPath = "JalsafenArt/Unified/Barlow-Medium";
        /// <summary>
        /// If this cut fails to load, the strong role reuses whatever body font was loaded, so bold
        /// text loses its weight rather than its glyphs.
        /// </summary>
        const string StrongPath = "JalsafenArt/Unified/Barlow-SemiBold";
        const string FallbackPath = "JalsafenArt/PipSpeech10/Body";
        const string Ellipsis = "…";
        static Font body;
        static Font strong;
        static bool loaded;
        static GUIStyle style;
        static readonly GUIContent temp = new GUIContent();

        // The baked marks are inked in two colours only, so the tint is a lookup.
        static readonly System.Collections.Generic.Dictionary<char, Color> Ink =
            new System.Collections.Generic.Dictionary<char, Color>
            {
                { 'I', UxTokens.Ivory },
                { 'o', UxTokens.Navy900 },
            };

        // One nine-row close mark.
        static readonly System.Collections.Generic.Dictionary<string, string[]> Maps =
            new System.Collections.Generic.Dictionary<string, string[]>
            {
                { "close", new[] {
                    "II.....II", "III...III", ".III.III.", "..IIIII..", "...III...",
                    "..IIIII..", ".III.III.", "III...III", "II.....II" } },
            };
        static readonly System.Collections.Generic.Dictionary<string, Texture2D> baked
            = new System.Collections.Generic.Dictionary<string, Texture2D>();

        /// <summary>
        /// Runs before scene load so that, with domain reload off, no stale font, style or
        /// destroyed texture survives into the next play session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetState()
        {
            strong = null; body = null; loaded = false; style = null;
            // The Unity null check skips textures that are already destroyed, then the cache is
            // emptied so Get rebakes on demand.
            foreach (var b in baked.Values) if (b) Object.Destroy(b);
            baked.Clear();
        }

        static void Load()
        {
            // Reloaded if either font was unloaded since the last load.
            if (loaded && body && strong) return;
            // Set before the loads so a missing asset is not retried on every call while the fonts
            // stay alive.
            loaded = true;
            body = Resources.Load<Font>(BodyPath);
            strong = Resources.Load<Font>(StrongPath);
            if (!body) body = Resources.Load<Font>(FallbackPath);
            if (!strong) strong = body;
            // Never leave GUIStyle falling back to the editor's default sans.
            if (!body) body = strong = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        }

        static GUIStyle Style(bool bold, int size)
        {
            Load();
            // One shared style is mutated per call, so every caller must set alignment and colour
            // itself before drawing.
            if (style == null) style = new GUIStyle
            {
                padding = new RectOffset(), margin = new RectOffset(),
                richText = false, clipping = TextClipping.Overflow, wordWrap = false,
            };
            style.font = bold ? strong : body;
            style.fontStyle = FontStyle.Normal;     // the strong font is already the bold cut
            // Clamped to at least 1, so a zero or negative size still yields a usable style.
            style.fontSize = Mathf.Max(1, size);
            style.wordWrap = false;
            return style;
        }

        static bool Painting { get { return Event.current != null && Event.current.type == EventType.Repaint; } }

        // Measured in the EXISTING style so caret placement and hit-testing agree with the glyphs.
        public static float Width(string rendered, int size, bool bold)
        {
            temp.text = rendered ?? "";
            return Style(bold, size).CalcSize(temp).x;
        }
        public static float LineHeight(int size, bool bold)
        {
            // Ascender and descender glyphs give a height that does not depend on the text being
            // measured.
            temp.text = "Hg";
            return Style(bold, size).CalcSize(temp).y;
        }

        // Cuts at a whole character, never mid-glyph, so a long line ends with an ellipsis
        // instead of wrapping.
        public static string Fit(string rendered, float width, int size, bool bold)
        {
            rendered = rendered ?? "";
            // Fast path: text that already fits is returned unchanged with no ellipsis.
            if (Width(rendered, size, bold) <= width) return rendered;
            int lo = 0, hi = rendered.Length;
            while (lo < hi)
            {
                // Rounds up so lo always advances and the search ends. Lo is the longest prefix
                // whose trimmed form plus the ellipsis still fits; hi is above any prefix known to
                // fail.
                int m = (lo + hi + 1) / 2;
                // Trailing spaces are trimmed before the ellipsis so it never floats after a gap,
                // e.g. "Hello w" becomes "Hello…" rather than "Hello …".
                if (Width(rendered.Substring(0, m).TrimEnd() + Ellipsis, size, bold) <= width) lo = m;
                else hi = m - 1;
            }
            // If even one character plus the ellipsis is too wide, the result is the bare
            // ellipsis, which may itself overflow the width.
            return lo > 0 ? rendered.Substring(0, lo).TrimEnd() + Ellipsis : Ellipsis;
        }

        // A plain label in the panel's own font. Ink only — never a filled glyph box.
        public static void Raw(Rect r, string rendered, int size, Color color,
            TextAnchor align = TextAnchor.MiddleLeft, bool bold = false)
        {
            // Layout and input events skip drawing, so the label only draws on Repaint and empty
            // text costs nothing.
            if (!Painting || string.IsNullOrEmpty(rendered)) return;
            GUIStyle s = Style(bold, size);
            s.alignment = align;
            s.normal.textColor = color;
            temp.text = rendered;
            GUI.Label(r, temp, s);
        }

        // A hairline outline drawn at the four orthogonal offsets, then the text on top.
        public static void Outlined(Rect r, string rendered, int size, Color color, Color outline,
            TextAnchor align = TextAnchor.MiddleLeft, bool bold = false)
        {
            if (!Painting || string.IsNullOrEmpty(rendered)) return;
            float d = UxDraw.Hair;
            // The outline fades with the text, so a half-transparent label also gets a
            // half-transparent rim.
            outline.a *= color.a;
            Raw(new Rect(r.x - d, r.y, r.width, r.height), rendered, size, outline, align, bold);
            Raw(new Rect(r.x + d, r.y, r.width, r.height), rendered, size, outline, align, bold);
            Raw(new Rect(r.x, r.y - d, r.width, r.height), rendered, size, outline, align, bold);
            Raw(new Rect(r.x, r.y + d, r.width, r.height), rendered, size, outline, align, bold);
            // Drawn last so the fill colour sits over the four offset copies.
            Raw(r, rendered, size, color, align, bold);
        }

        public static Color Alpha(Color c, float a) { c.a *= a; return c; }

        // The chat's own tab: a chamfered plate, and a violet underline on the selected one.
        public static void Tab(Rect r, string label, float labelPx, bool selected, bool hover,
            bool pressed, bool enabled = true)
        {
            float d = UxDraw.Hair;
            Color fill = selected ? UxTokens.Selected
                : pressed ? UxTokens.Navy700 : hover ? UxTokens.Navy800 : UxTokens.Navy900;
            UxDraw.Chamfer(r, fill, d * 2f);
            UxDraw.ChamferOutline(r, selected ? UxTokens.SteelHi : UxTokens.Steel, d);
            Rect t = new Rect(r.x + 6f, r.y + 2f, r.width - 12f, r.height - 4f);
            // A pressed tab nudges its label down one hairline to read as pushed in.
            if (pressed) t.y += d;
            UxFont.Display(t, label, labelPx,
                enabled ? UxTokens.Ivory : UxTokens.Muted, TextAnchor.MiddleCenter, enabled, 1f);
            if (!selected) return;
            float texel = UxDraw.Texel(3f);
            UxDraw.Fill(new Rect(r.x + d * 3f, r.yMax - texel - d * 2f, r.width - d * 6f, texel),
                UxTokens.Violet500);
            // A one-hairline Violet300 highlight along the top edge of the thicker Violet500
            // underline.
            UxDraw.Fill(new Rect(r.x + d * 3f, r.yMax - texel - d * 2f, r.width - d * 6f, d),
                UxTokens.Violet300);
        }

        // The panel's close control: a plate with the baked close mark centred on it.
        public static void Close(Rect r, UxDraw.State state)
        {
            UxDraw.Plate(r,
                state == UxDraw.State.Pressed ? UxTokens.Navy700 :
                    state == UxDraw.State.Hover ? UxTokens.Selected : UxTokens.Navy900,
                state == UxDraw.State.Hover ? UxTokens.SteelHi : UxTokens.Navy700,
                UxTokens.Navy900,
                state == UxDraw.State.Hover ? UxTokens.SteelHi : UxTokens.Steel);
            // The 9x9 mark scales with the plate's height.
            float texel = Mathf.Max(1f, r.height / 22f);
            // Pressed shifts the mark down one hairline, matching the tab's pressed label.
            PixelsCentered(r.center + (state == UxDraw.State.Pressed
                ? new Vector2(0f, UxDraw.Hair) : Vector2.zero), "close", texel);
        }

        // The chat's one input well: chamfered, with a violet rim while focused. The text field
        // itself is drawn by the caller on top of it.
        public static void Field(Rect r, bool focused, bool enabled)
        {
            float d = UxDraw.Hair;
            UxDraw.Chamfer(r, enabled ? UxTokens.Navy900 : UxTokens.DisabledInk, d * 2f);
            UxDraw.ChamferOutline(r, focused ? UxTokens.Violet300 : UxTokens.Steel, d);
            // The second rim is inset one hairline inside the first, so focus reads as a two-tone
            // double line.
            if (focused) UxDraw.ChamferOutline(new Rect(r.x + d, r.y + d, r.width - d * 2f,
                r.height - d * 2f), UxTokens.Violet500, d);
        }

        // A track rail plus a flat steel thumb. Drawn only when the log actually overflows.
        public static void ScrollThumb(Rect track, float visible, float fromBottom)
        {
            visible = Mathf.Clamp01(visible);
            fromBottom = Mathf.Clamp01(fromBottom);
            // Nothing is drawn when everything is visible; this check comes after clamping, so a
            // ratio above 1 also hides the bar.
            if (visible >= 1f) return;
            UxDraw.Fill(track, UxTokens.Navy900);
            // The thumb never gets shorter than three track widths. Example: a 6-wide, 300-tall
            // track at 0.02 visible gives 18, not 6.
            float thumb = Mathf.Max(track.width * 3f, track.height * visible);
            // At fromBottom 0 the thumb sits at the bottom of the track; at 1 it sits at the top.
            float y = track.yMax - thumb - (track.height - thumb) * fromBottom;
            UxDraw.Fill(new Rect(track.x, y, track.width, thumb), UxTokens.Steel);
        }

        // The speech bubble: a chamfered hairline rim with a three-step tail nosing out toward
        // the speaker.
        public static void Bubble(Rect r, float tailX, bool tailBelow, float tail)
        {
            float d = UxDraw.Hair;
            UxDraw.Chamfer(r, UxTokens.Navy900, d * 2f);
            UxDraw.ChamferOutline(r, UxTokens.SteelHi, d);
            // Keeps the widest tail step inside the bubble. A bubble narrower than four tails
            // makes the clamp bounds cross.
            tailX = Mathf.Clamp(tailX, r.x + tail * 2f, r.xMax - tail * 2f);
            for (int step = 0; step < 3; step++)
            {
                // Widths shrink by a third per step. Example: tail 6 gives widths 12, 8 and 4,
                // each 2 tall.
                float w = tail * 2f - step * tail * 2f / 3f;
                float h = tail / 3f;
                // Each step overlaps the rim by one hairline and is filled in navy, which breaks
                // the outline where the tail joins.
                float y = tailBelow ? r.yMax - d + step * h : r.y + d - (step + 1) * h;
                // The extra hairline of height closes seams between steps.
                UxDraw.Fill(new Rect(tailX - w / 2f, y, w, h + d), UxTokens.Navy900);
                UxDraw.Fill(new Rect(tailX - w / 2f - d, y, d, h + d), UxTokens.SteelHi);
                UxDraw.Fill(new Rect(tailX + w / 2f, y, d, h + d), UxTokens.SteelHi);
            }
        }

        // --- Baked pixel marks, drawn centred on a point.
        static Texture2D Get(string id)
        {
            Texture2D t;
            // A destroyed cached texture fails the Unity bool check and is rebaked.
            if (baked.TryGetValue(id, out t) && t) return t;
            string[] rows;
            if (!Maps.TryGetValue(id, out rows)) return null;
            int w = rows[0].Length, h = rows.Length;
            Color32[] px = new Color32[w * h];
            for (int gy = 0; gy < h; gy++) for (int gx = 0; gx < w; gx++)
            {
                Color ink;
                if (Ink.TryGetValue(rows[gy][gx], out ink)) px[(h - 1 - gy) * w + gx] = ink;
            }
            t = new Texture2D(w, h, TextureFormat.RGBA32, false, false)
            { name = "Ux chat " + id, filterMode = FilterMode.Point,
              wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            t.SetPixels32(px);
            // Mipmaps are skipped and the texture is made non-readable, which frees the CPU copy
            // after upload.
            t.Apply(false, true);
            baked[id] = t;
            return t;
        }

        public static void PixelsCentered(Vector2 c, string id, float texel)
        {
            if (!Painting) return;
            Texture2D t = Get(id);
            if (!t) return;
            Matrix4x4 old = GUI.matrix;
            float z = UxFont.Scale;
            // The scale is rounded to whole physical pixels, at least 1, so point-filtered marks
            // stay crisp at any UI scale.
            float scale = Mathf.Max(1f, Mathf.Round(texel * z));
            Vector3 q = old.MultiplyPoint3x4(new Vector3(c.x, c.y, 0f));
            Color oldColor = GUI.color;
            // Draws in screen space using the point transformed by the old matrix. The finally
            // block restores the matrix and colour even if the draw throws.
            GUI.matrix = Matrix4x4.identity;
            // The tint is stripped so the baked colours show as drawn, but the caller's fade is
            // kept.
            GUI.color = new Color(1f, 1f, 1f, oldColor.a);
            try
            {
                GUI.DrawTexture(new Rect(Mathf.Round(q.x - t.width * scale / 2f),
                    Mathf.Round(q.y - t.height * scale / 2f), t.width * scale, t.height * scale), t);
            }
            finally { GUI.matrix = old; GUI.color = oldColor; }
        }
    }
}
