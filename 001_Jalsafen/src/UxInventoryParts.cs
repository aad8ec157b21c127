/*
 * Draws inventory controls with Unity's immediate-mode GUI. Small character-map glyphs are baked
 * on first use into point-filtered textures and cached by id, and Icon draws them at whole screen
 * pixels. The remaining methods combine UxDraw fills, plates and chamfer outlines into segment
 * buttons, page tabs, icon buttons, slot frames, tags and marks. Text colours go through Faded, so
 * they follow the current GUI.color alpha. The static texture cache is emptied by ResetState when
 * a play session starts.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// Inventory drawing parts: segment buttons, page tabs, slot frames,
    /// rarity-tinted plates, icon glyphs and marks.
    /// </summary>
    public static class UxInventoryParts
    {
        /// <summary>
        /// Palette for the glyph maps; any character missing from this table, such as '.', leaves
        /// its pixel at the default Color32, which is fully transparent.
        /// </summary>
        static readonly Dictionary<char, Color32> Ink = new Dictionary<char, Color32>
        {
            { 'o', Art.Hex("140d24") },
            { 'I', Art.Hex("f0e8d8") },
            { 'V', Art.Hex("b68cff") },
            { 'v', Art.Hex("7a4cff") },
            { 'Y', Art.Hex("fbe6b0") },
            { 'C', Art.Hex("f2c96b") },
            { 'c', Art.Hex("c99a45") },
            { 'T', Art.Hex("5a6f8f") },
        };

        /// <summary>
        /// Glyph rows run top to bottom, one character per pixel; the first row's length sets the
        /// width, so "next" is 11 by 9 and each gem is 7 by 7.
        /// </summary>
        static readonly Dictionary<string, string[]> Maps = new Dictionary<string, string[]>
        {
            { "sort", new[] {
                "............",
                "IIIIIII..I..",
                "IIIIIII..I..",
                ".........I..",
                "IIIII....I..",
                "IIIII....I..",
                ".........I..",
                "III......I..",
                "III....IIIII",
                "........III.",
                ".........I..",
                "............" } },
            { "look", new[] {
                "............",
                "..VVV..VVV..",
                ".VVVVIIVVVV.",
                "VVVVVVVVVVVV",
                "VVVVVVVVVVVV",
                "VV.VVVVVV.VV",
                "...VVVVVV...",
                "...VVVVVV...",
                "...VVVVVV...",
                "...VVVVVV...",
                "...vvvvvv...",
                "............" } },
            { "bars", new[] {
                "........VV",
                "........VV",
                "....VV..VV",
                "....VV..VV",
                "VV..VV..VV",
                "VV..VV..VV",
                "VV..VV..VV",
                "IIIIIIIIII" } },
            { "lens", new[] {
                ".III...",
                "I...I..",
                "I...I..",
                "I...I..",
                ".III...",
                "....II.",
                ".....II" } },
            { "next", new[] {
                "......I....",
                "......II...",
                "......III..",
                "IIIIIIIIII.",
                "IIIIIIIIIII",
                "IIIIIIIIII.",
                "......III..",
                "......II...",
                "......I...." } },
            { "gemgold", new[] {
                "...o...",
                "..oYo..",
                ".oYCCo.",
                "oYCCCco",
                ".oCCco.",
                "..oco..",
                "...o..." } },
            { "gemoff", new[] {
                "...o...",
                "..oTo..",
                ".oTTTo.",
                "oTTTTTo",
                ".oTTTo.",
                "..oTo..",
                "...o..." } },
        };

        /// <summary>
        /// Baked textures keyed by glyph id; an entry can point to a destroyed texture, which Get
        /// detects and rebuilds.
        /// </summary>
        static readonly Dictionary<string, Texture2D> baked = new Dictionary<string, Texture2D>();

        // Drop baked textures at startup, before scene objects exist.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetState()
        {
            // Static fields can outlive a play session when domain reload is skipped, so leftover
            // textures are destroyed here rather than leaked.
            foreach (var t in baked.Values)
                if (t) Object.Destroy(t);
            baked.Clear();
        }

        /// <summary>
        /// Gives a glyph's size in map pixels, width from the first row and height from the row
        /// count, or zero for an unknown id.
        /// </summary>
        public static Vector2Int Size(string id)
        {
            string[] map;
            return Maps.TryGetValue(id, out map)
                ? new Vector2Int(map[0].Length, map.Length) : Vector2Int.zero;
        }

        static Texture2D Get(string id)
        {
            Texture2D t;
            // A destroyed Unity object compares false, so a stale cache entry falls through and is
            // baked again.
            if (baked.TryGetValue(id, out t) && t) return t;
            string[] map;
            if (!Maps.TryGetValue(id, out map)) return null;
            // Rows shorter than the first stay transparent past their end because of the x bound
            // check; extra characters on longer rows are never read.
            int w = map[0].Length, h = map.Length;
            Color32[] px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color32 c;
                    // Texture rows start at the bottom, so map row y goes to texture row h - 1 -
                    // y; for a 7-row gem, map row 0 lands in row 6.
                    if (x < map[y].Length && Ink.TryGetValue(map[y][x], out c))
                        px[(h - 1 - y) * w + x] = c;
                }
            t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.name = "UxInv " + id;
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            // HideAndDontSave keeps the texture out of saved scenes and out of automatic
            // unloading, so its only release path is ResetState.
            t.hideFlags = HideFlags.HideAndDontSave;
            t.SetPixels32(px);
            // Uploads without mipmaps and marks the texture non-readable, which frees the CPU
            // copy; pixels cannot be read back afterwards.
            t.Apply(false, true);
            baked[id] = t;
            return t;
        }

        /// <summary>Pixel glyph, centred and snapped to whole screen pixels.</summary>
        public static void Icon(Vector2 c, string id, float texel)
        {
            // Drawing happens only on Repaint; layout and input events return without baking or
            // drawing.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            var t = Get(id);
            if (!t) return;
            Matrix4x4 m = GUI.matrix;
            float s = UxFont.Scale;
            // One glyph pixel becomes texel times the UI scale, rounded and at least 1; texel 2 at
            // scale 1.5 gives 3, so "next" draws 33 by 27.
            float px = Mathf.Max(1, Mathf.Round(texel * s));
            // The centre is moved into screen space, and the matrix is set to identity before
            // drawing so the rounded size is not scaled a second time.
            Vector3 p = m.MultiplyPoint3x4(new Vector3(c.x, c.y, 0f));
            float w = t.width * px, h = t.height * px;
            Color col = GUI.color;
            GUI.matrix = Matrix4x4.identity;
            // A white tint keeps the glyph's own colours while still honouring the caller's fade
            // alpha.
            GUI.color = new Color(1f, 1f, 1f, col.a);
            // The finally block restores GUI.matrix and GUI.color even when drawing throws, so
            // later controls are not drawn in screen space.
            try
            {
                GUI.DrawTexture(new Rect(Mathf.Round(p.x - w / 2f),
                    Mathf.Round(p.y - h / 2f), w, h), t);
            }
            finally
            {
                GUI.matrix = m;
                GUI.color = col;
            }
        }

        /// <summary>
        /// Scales a colour's alpha by the current GUI alpha; 0.8 under a GUI alpha of 0.5 becomes
        /// 0.4.
        /// </summary>
        public static Color Faded(Color c) { c.a *= GUI.color.a; return c; }

        /// <summary>Control plate: navy body, steel hairline, dark keyline.</summary>
        public static void NavyPlate(Rect r, UxDraw.State state, bool lit)
        {
            // lit picks the selected palette first, then state overrides it: hover lightens the
            // body 8% toward white, pressed hides the hairline by matching it to the body, and
            // disabled replaces the colours whatever lit is.
            Color body = lit ? UxTokens.Selected : UxTokens.Navy800;
            Color hair = lit ? UxTokens.Violet700 : UxTokens.SteelHi;
            Color key = UxTokens.Navy900;
            Color hl = lit ? UxTokens.Violet300 : UxTokens.Steel;
            if (state == UxDraw.State.Hover)
            {
                body = Color.Lerp(body, Color.white, 0.08f);
                hl = UxTokens.SteelHi;
            }
            else if (state == UxDraw.State.Pressed)
            {
                body = UxTokens.Navy700; hair = body;
            }
            else if (state == UxDraw.State.Disabled)
            {
                body = UxTokens.Navy900; hair = UxTokens.Navy800;
                key = UxTokens.Navy900; hl = UxTokens.Navy700;
            }
            UxDraw.Plate(r, body, hair, key, hl);
        }

        public static void Segment(Rect r, string label, string count,
            bool on, UxDraw.State state, Color countInk, float labelPx, bool interactive)
        {
            // A passive, unselected segment gets no plate and shows only its text.
            if (interactive || on)
                NavyPlate(r, state, on);
            float h = UxDraw.Hair;
            float lh = UxFont.DisplayHeight(labelPx);
            // The count gets its own row only when it is non-empty and the control is at least 40
            // tall; otherwise the label fills the whole height.
            bool two = !string.IsNullOrEmpty(count) && r.height >= 40f;
            // Label and count live as one block, centred in the control.
            float top = two ? r.y + (r.height - (lh + 3f + 16f)) / 2f - 1f : r.y;
            UxFont.Display(two
                    ? new Rect(r.x + 6f, top, r.width - 12f, lh)
                    : new Rect(r.x + 6f, r.y, r.width - 12f, r.height),
                label, labelPx, Faded(on ? UxTokens.Ivory : UxTokens.Muted),
                TextAnchor.MiddleCenter, true);
            if (two)
                UxFont.Text(new Rect(r.x + 4f, top + lh + 3f, r.width - 8f, 16f),
                    Loc.Raw(count), 13, countInk, TextAnchor.MiddleCenter, true);
            if (on)
            {
                // The active underline is Texel(2.5) thick, inset three hairlines from each side
                // and two from the bottom; the second fill repaints its top hairline lighter.
                float t = UxDraw.Texel(2.5f);
                UxDraw.Fill(new Rect(r.x + h * 3f, r.yMax - t - h * 2f,
                    r.width - h * 6f, t), UxTokens.Violet500);
                UxDraw.Fill(new Rect(r.x + h * 3f, r.yMax - t - h * 2f,
                    r.width - h * 6f, h), UxTokens.Violet300);
            }
        }

        public static void PageTab(Rect r, string label, bool on, bool locked,
            UxDraw.State state, float labelPx)
        {
            // The active tab ignores state and always uses the violet plate; inactive tabs use the
            // unlit navy plate. Label colour goes ivory when active, steel when locked, otherwise
            // muted.
            if (on)
                UxDraw.Plate(r, UxTokens.Violet500, UxTokens.Violet300,
                    UxTokens.Violet700, UxTokens.VioletInk);
            else
                NavyPlate(r, state, false);
            UxFont.Display(new Rect(r.x + 2f, r.y, r.width - 4f, r.height), label, labelPx,
                Faded(on ? UxTokens.Ivory : locked ? UxTokens.Steel : UxTokens.Muted),
                TextAnchor.MiddleCenter, on);
        }

        public static void IconButton(Rect r, string id, UxDraw.State state, bool lit,
            float texel, bool kitArt = false)
        {
            NavyPlate(r, state, lit);
            // Pressing shifts the glyph down by one hairline to match the pressed plate.
            Vector2 c = r.center + (state == UxDraw.State.Pressed
                ? new Vector2(0f, UxDraw.Hair) : Vector2.zero);
            Color col = GUI.color;
            // Disabled glyphs drop to 35% of the current alpha; the colour is restored after
            // drawing.
            if (state == UxDraw.State.Disabled) GUI.color = new Color(1f, 1f, 1f, col.a * 0.35f);
            // Kit art is drawn through UxDraw; bitmap glyphs otherwise.
            if (kitArt) UxDraw.PixelsCentered(c, id, texel);
            else Icon(c, id, texel);
            GUI.color = col;
        }

        /// <summary>Gold chamfered VIP tag on a slot's top-right corner.</summary>
        public static void VipTag(Rect host)
        {
            // Label size 1; the tag is the text size plus 8 wide and 5 tall, rounded up.
            float px = 1f;
            float w = Mathf.Ceil(UxFont.DisplayWidth("VIP", px) + 8f);
            float h = Mathf.Ceil(UxFont.DisplayHeight(px) + 5f);
            // Sits 3 past the host's right edge and straddles its top edge, snapped to the pixel
            // grid.
            Rect r = UxDraw.Snap(new Rect(host.xMax - w + 3f,
                host.y - h / 2f - 1f, w, h));
            UxDraw.Chamfer(r, UxTokens.Gold, UxDraw.Hair);
            UxDraw.ChamferOutline(r, UxTokens.GoldInk, UxDraw.Hair);
            UxFont.Display(r, "VIP", px, Faded(UxTokens.Navy900),
                TextAnchor.MiddleCenter);
        }

        /// <summary>Violet selection corners.</summary>
        public static void SelectCorners(Rect r, float pulse)
        {
            // Each corner is an L of two bars, t thick and cl long, on a box padded by Texel(3) on
            // every side; width 30 gives cl = round(8.4) = 8, capped at 12.
            float t = UxDraw.Texel(2f);
            float cl = Mathf.Round(Mathf.Min(12f, r.width * 0.28f));
            float pad = UxDraw.Texel(3f);
            // pulse blends the colour from Violet500 toward Violet300; Color.Lerp clamps it to
            // 0..1.
            Color col = Color.Lerp(UxTokens.Violet500, UxTokens.Violet300, pulse);
            Rect b = new Rect(r.x - pad, r.y - pad, r.width + pad * 2f, r.height + pad * 2f);
            UxDraw.Fill(new Rect(b.x, b.y, cl, t), col);
            UxDraw.Fill(new Rect(b.x, b.y, t, cl), col);
            UxDraw.Fill(new Rect(b.xMax - cl, b.y, cl, t), col);
            UxDraw.Fill(new Rect(b.xMax - t, b.y, t, cl), col);
            UxDraw.Fill(new Rect(b.x, b.yMax - t, cl, t), col);
            UxDraw.Fill(new Rect(b.x, b.yMax - cl, t, cl), col);
            UxDraw.Fill(new Rect(b.xMax - cl, b.yMax - t, cl, t), col);
            UxDraw.Fill(new Rect(b.xMax - t, b.yMax - cl, t, cl), col);
        }

        /// <summary>
        /// Owned slot: navy body, steel hairline, keyline, bevel, and the
        /// rarity border when known. Locked slots use the disabled palette.
        /// </summary>
        public static void SlotFrame(Rect r, Color? rarity, bool selected, bool pressed, bool locked)
        {
            // Snapping first keeps every following inset, which are whole hairline multiples, on
            // whole pixels.
            float t = UxDraw.Hair;
            r = UxDraw.Snap(r);
            // Locked slots return early, so rarity and selection are never drawn for them.
            if (locked)
            {
                UxDraw.Chamfer(r, UxTokens.DisabledInk, t * 2f);
                UxDraw.ChamferOutline(r, UxTokens.Navy700, t);
                return;
            }
            // Body colour priority is pressed, then selected, then default navy.
            UxDraw.Chamfer(r, pressed ? UxTokens.Navy700
                : selected ? UxTokens.Selected : UxTokens.Navy900, t * 2f);
            // Lighter band over the top 40%, inset two hairlines, giving the bevel.
            UxDraw.Fill(new Rect(r.x + t * 2f, r.y + t * 2f, r.width - t * 4f,
                Mathf.Round(r.height * 0.4f)), UxTokens.Navy800);
            if (rarity.HasValue)
            {
                // Rarity alpha is forced opaque for the border, while the bottom 30% gets a
                // 0.14-alpha tint of the same hue.
                Color rar = rarity.Value; rar.a = 1f;
                Color tint = rar; tint.a = 0.14f;
                UxDraw.Fill(new Rect(r.x + t * 2f,
                    r.yMax - Mathf.Round(r.height * 0.3f),
                    r.width - t * 4f, Mathf.Round(r.height * 0.3f) - t * 2f), tint);
                UxDraw.ChamferOutline(r, rar, t);
                // A second outline one hairline inside, darkened 45% toward navy, gives the border
                // depth.
                UxDraw.ChamferOutline(new Rect(r.x + t, r.y + t, r.width - t * 2f, r.height - t * 2f),
                    Color.Lerp(rar, UxTokens.Navy900, 0.45f), t);
            }
            else
            {
                UxDraw.ChamferOutline(r, UxTokens.Steel, t);
            }
            if (selected)
            {
                // Selection adds two violet outlines outside the frame, pushed out by Texel(2),
                // with the lighter one outermost.
                float pad = UxDraw.Texel(2f);
                UxDraw.ChamferOutline(new Rect(r.x - pad - t, r.y - pad - t,
                    r.width + (pad + t) * 2f, r.height + (pad + t) * 2f), UxTokens.Violet300, t);
                UxDraw.ChamferOutline(new Rect(r.x - pad, r.y - pad,
                    r.width + pad * 2f, r.height + pad * 2f), UxTokens.Violet500, t);
            }
        }

        /// <summary>Pixel plus sign for empty slots.</summary>
        public static void EmptyPlus(Rect r, bool lit)
        {
            // Arm length is 26% of the width, capped at 14 and rounded; width 40 gives 10.
            float len = Mathf.Round(Mathf.Min(14f, r.width * 0.26f));
            float th = UxDraw.Texel(2f);
            Color c = lit ? UxTokens.SteelHi : UxTokens.Steel;
            UxDraw.Fill(new Rect(r.center.x - len / 2f, r.center.y - th / 2f, len, th), c);
            UxDraw.Fill(new Rect(r.center.x - th / 2f, r.center.y - len / 2f, th, len), c);
        }

        /// <summary>Pixel diamond mark.</summary>
        public static void Diamond(Vector2 c, float rad, Color col)
        {
            float t = UxDraw.Hair;
            // steps counts hairlines from centre to tip and is at least 1; row i is (steps - |i|)
            // * 2 + 1 hairlines wide, so rad 3 with hair 1 gives rows 1, 3, 5, 7, 5, 3, 1.
            int steps = Mathf.Max(1, Mathf.RoundToInt(rad / t));
            for (int i = -steps; i <= steps; i++)
            {
                float w = (steps - Mathf.Abs(i)) * 2 + 1;
                UxDraw.Fill(new Rect(c.x - w * t / 2f, c.y + i * t - t / 2f, w * t, t), col);
            }
        }
    }
}
