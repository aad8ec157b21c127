using UnityEngine;
using UnityEngine.Rendering;

// ux.md §16.1.2 · §16.2 · §16.3 · §16.5.1 — the shared constructions of
// the Journal: the art-directed icon and rank glyphs (§16.3.1), the
// titlebar with its centred title plate (§16.2), the selectable rail row
// and its compact tile (§16.1.2), the fixed common display size, the
// stat and progress components (§16.2, §16.6.1.1), and the pager row.
//
// Icons and glyphs are pixel bitmaps with a fixed palette: every ink is
// given, so they read the same under every theme. They paint in
// Event.Repaint only. The textures are static, HideAndDontSave, baked
// once on first use and destroyed on a domain reset.
namespace Jalsafen
{
    public static class UxJournalParts
    {
        static readonly System.Collections.Generic.Dictionary<char, Color32> Ink =
            new System.Collections.Generic.Dictionary<char, Color32>
            {
                { 'o', new Color32(0x0d, 0x1b, 0x2e, 255) }, // closed outline — navy-900
                { 'I', new Color32(0xf0, 0xe8, 0xd8, 255) }, // ivory highlight
                { 'd', new Color32(0xa6, 0xa0, 0xb6, 255) }, // disabled / inactive
                { 'V', new Color32(0xb6, 0x8c, 0xff, 255) }, // crystal highlight
                { 'v', new Color32(0x7a, 0x4c, 0xff, 255) }, // crystal
                { 'u', new Color32(0x56, 0x34, 0xc4, 255) }, // muted crystal disc
                { 'G', new Color32(0xf2, 0xc9, 0x6b, 255) }, // gold
                { 'g', new Color32(0xc9, 0x9a, 0x45, 255) }, // gold shading
                { 'h', new Color32(0xff, 0xe3, 0xa0, 255) }, // highlight-face alone
                { 'k', new Color32(0x6e, 0x4f, 0x19, 255) }, // ink on a gold fill
                { 's', new Color32(0x3d, 0x4f, 0x6a, 255) }, // steel (inactive tokens)
                { 'T', new Color32(0x5a, 0x6f, 0x8f, 255) }, // steel-hi (classic alt)
                { '#', new Color32(255, 255, 255, 255) },    // mask white, tinted at draw
            };

        // One designed ASCII map per id, row 0 the canvas top. The '#'
        // texels bake white and take the draw colour through the mask.
        static readonly System.Collections.Generic.Dictionary<string, string[]> Maps =
            new System.Collections.Generic.Dictionary<string, string[]>
            {
                // Journal tiles and bars (§16.1.2, §16.2, §16.3.1).
                { "feats", new[] {
                    "............", ".oooooooooo.", "oIoGGGGGGoIo", "oIoGhGGGGoIo", ".ooGhGGGGoo.", "...oGGGGo...",
                    "....oGGo....", ".....oo.....", "....oGGo....", "...oGGGGo...", "..oooooooo..", "............" } },
                { "codex", new[] {
                    "............", ".oooo..oooo.", "oIIIIooIIIIo", "oIddIooIddIo", "oIIIIooIIIIo", "oIddIooIddIo",
                    "oIIIIooIIIIo", "oIddIooIddIo", "oIIIIooIIIIo", "oVVVVooVVVVo", ".oooo..oooo.", "............" } },
                { "hunter", new[] {
                    "............", "...oo..oo...", "..oIIooIIo..", "..oIIooIIo..", ".oo.oooo.oo.", "oIIo....oIIo",
                    "oIIo.oo.oIIo", ".oo.oIIo.oo.", "...oIIIIo...", "..oIIIIIIo..", "..oIIIIIIo..", "...oooooo..." } },
                { "combat", new[] {
                    "o..........o", "oIo......oIo", ".oIo....oIo.", "..oIo..oIo..", "...oIooIo...",
                    "....oIIo....", "....oIIo....", "...oIooIo...", "..oGo..oGo..", ".oGGo..oGGo.", "oGGo....oGGo", "oo........oo" } },
                { "talents", new[] {
                    "......o.....", ".....oVo....", ".....oVo....", "....oVIVo...", ".oooVIIIVooo", "oVVIIIIIIIVo",
                    ".oooVIIIVooo", "....oVIVo...", ".....oVo....", ".....oVo....", "......o.....", "............" } },
                { "level", new[] {
                    "............", "........ooo.", "........oVo.", "....ooo.oIo.", "....oVo.oIo.", "....oIo.oIo.",
                    "ooo.oIo.oIo.", "oVo.oIo.oIo.", "oIo.oIo.oIo.", "oIo.oIo.oIo.", "ooooooooooo.", "............" } },
                { "daily", new[] {
                    "..oo....oo..", "ooIIooooIIoo", "oVVVVVVVVVVo", "oVVVVVVVVVVo", "oIIIIIIIIIIo", "oIIIIIIIIIIo",
                    "oIoIoIoIoIIo", "oIIIIIIIIIIo", "oIoIoIoIoIIo", "oIIIIIIIIIIo", "oooooooooooo", "............" } },
                { "rares", new[] {
                    "............", "...oooooo...", "..oVVIVVVo..", ".oVIIVVVVvo.", "oooooooooooo", ".oVVVVVVVvo.",
                    "..oVVVVVvo..", "...oVVVvo...", "....oVvo....", ".....oo.....", "............", "............" } },
                { "bosses", new[] {
                    "............", "o..........o", "oIo......oIo", ".oIooooooIo.", "..oIIIIIIo..", ".oIIIIIIIIo.", ".oIooIIooIo.",
                    ".oIooIIooIo.", ".oIIIooIIIo.", "..oIIIIIIo..", "...oIoIoIo..", "...ooooooo.." } },
                { "style", new[] {
                    ".oooooooooo.", "oVVVVVVVVVVo", "oVVIIIIIIVVo", "oVIIVVVVVVVo", "oVIIVVVVVVVo", "oVVIIIIIIVVo",
                    "oVVVVVVVIIVo", "oVVVVVVVIIVo", "oVVIIIIIIVVo", "oVVVVVVVVVVo", ".oVVVVVVVVo.", "..oooooooo.." } },
                // Rank glyph and place glyph (§16.3.1).
                { "medal", new[] {
                    "..ooooo..", ".oGGGGGo.", "oGGhIhGGo", "oGhIIIhGo", "oGGhIhGGo", ".oGGGGGo.", "..ooooo..",
                    ".oVo.oVo.", ".oVo.oVo.", "oVVo.oVVo", "oVo...oVo", "oo.....oo" } },
                { "place", new[] {
                    "..ooooo..", ".oGGGGGo.", "oGGGGGGGo", "oGGGGGGGo", "oGGGGGGgo", ".oGGGGgo.", "..ooooo..",
                    ".oVo.oVo.", "oVVo.oVVo", "oo.....oo" } },
                // Masks, tinted at draw.
                { "check", new[] {
                    "........#", ".......##", "......##.", "#....##..", "##..##...", ".####....", "..##....." } },
                { "lock", new[] {
                    "..###..", ".#...#.", ".#...#.", "#######", "###.###", "###.###", "#######" } },
                { "pip", new[] {
                    "..#..", ".###.", "#####", ".###.", "..#.." } },
                { "gemmask", new[] {
                    "....#....", "...###...", "..#####..", ".#######.", "#########", ".#######.", "..#####..", "...###...", "....#...." } },
                { "dot", new[] {
                    ".##.", "####", "####", ".##." } },
            };

        static string[] pageLabels;

        // The inactive medal and the second- and third-place glyphs are
        // ink swaps of their source maps.
        static UxJournalParts()
        {
            // This runs after the Maps initializer, so the source maps already exist. The derived
            // maps are then looked up by id like any other map.
            Maps["medal-off"] = Swap(Maps["medal"], "GhIV", "sTTT");
            Maps["place-2"] = Swap(Maps["place"], "Gg", "Id");
            Maps["place-3"] = Swap(Maps["place"], "Gg", "gk");
        }

        // Domain reset (§17.8): the baked textures are destroyed and
        // forgotten, so they rebake on next use.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetState()
        {
            // This runs at SubsystemRegistration, before the first scene loads. The statics can
            // outlive a play session when domain reload is skipped, so the cache is emptied here
            // to force a fresh bake.
            foreach (Texture2D t in baked.Values)
                if (t) Object.Destroy(t);
            foreach (Texture2D t in glyphs.Values)
                if (t) Object.Destroy(t);
            baked.Clear();
            glyphs.Clear();
        }

        static string[] Swap(string[] map, string from, string to)
        {
            string[] m = new string[map.Length];
            for (int r = 0; r < map.Length; r++)
            {
                char[] row = map[r].ToCharArray();
                for (int i = 0; i < row.Length; i++)
                {
                    // Inks are swapped by position, so `from` and `to` must be the same length.
                    // For example, "GhIV" to "sTTT" turns gold into steel and every highlight into
                    // steel-hi.
                    int k = from.IndexOf(row[i]);
                    if (k >= 0) row[i] = to[k];
                }
                m[r] = new string(row);
            }
            return m;
        }

        static readonly System.Collections.Generic.Dictionary<string, Texture2D> baked =
            new System.Collections.Generic.Dictionary<string, Texture2D>();

        static Texture2D Bake(string[] m, string name)
        {
            int w = m[0].Length;
            int h = m.Length;
            var px = new Color32[w * h];
            for (int r = 0; r < h; r++)
                for (int c = 0; c < w && c < m[r].Length; c++)
                {
                    char ch = m[r][c];
                    Color32 col;
                    if (ch == '#') col = new Color32(255, 255, 255, 255);
                    else if (!Ink.TryGetValue(ch, out col)) continue;
                    // Map row 0 is the top, but the texture's row 0 is the bottom, so rows are
                    // flipped. For example, with h = 12, map row 0 lands in texture row 11.
                    px[(h - 1 - r) * w + c] = col; // texture origin is bottom-left
                }
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false, false)
            {
                name = "UxJournal " + name,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
            };
            t.SetPixels32(px);
            // No mipmaps. Passing true makes the texture no longer readable, so the CPU copy of
            // the pixels is released after upload.
            t.Apply(false, true);
            return t;
        }

        static Texture2D Get(string id)
        {
            Texture2D t;
            // The `&& t` test uses Unity's null check, so a destroyed texture still in the cache
            // is baked again rather than returned.
            if (baked.TryGetValue(id, out t) && t) return t;
            string[] m;
            // An unknown id returns null, and Blit then draws nothing.
            if (!Maps.TryGetValue(id, out m)) return null;
            t = Bake(m, id);
            baked[id] = t;
            return t;
        }

        // Glyphs passed as map arrays memoise by the array itself.
        static readonly System.Collections.Generic.Dictionary<string[], Texture2D> glyphs =
            new System.Collections.Generic.Dictionary<string[], Texture2D>();

        static Texture2D GetGlyph(string[] map)
        {
            Texture2D t;
            // The key is the array reference, not its contents. A caller must pass the same array
            // instance each time, or every call bakes and keeps a new texture.
            if (glyphs.TryGetValue(map, out t) && t) return t;
            t = Bake(map, "glyph");
            glyphs[map] = t;
            return t;
        }

        static bool Painting { get { return Event.current != null && Event.current.type == EventType.Repaint; } }

        // Design size in layout pixels: texel × the baked dimensions.
        public static Vector2 Size(string id, float texel)
        {
            string[] m;
            if (!Maps.TryGetValue(id, out m)) return Vector2.zero;
            return new Vector2(m[0].Length * UxDraw.Texel(texel), m.Length * UxDraw.Texel(texel));
        }

        public static Vector2 GlyphSize(string[] map, float texel)
        {
            return new Vector2(map[0].Length * UxDraw.Texel(texel), map.Length * UxDraw.Texel(texel));
        }

        // texel is the DESIGN texel (the baked constant); rendering snaps
        // texel × UxFont.Scale to an integer device texel (ux.md §13.5),
        // so "1 texel" is the smallest device texel at any resolution.
        static void Blit(Texture2D tex, float x, float y, float texel, Color? tint)
        {
            // Layout passes reach here too but draw nothing. Sizes come from Size and GlyphSize,
            // so layout never depends on a texture being baked.
            if (!Painting || !tex) return; // layout sizes independently of paint
            Matrix4x4 m = GUI.matrix;
            float k = UxFont.Scale;              // sampled once per draw (§13.5)
            // The design texel times the UI scale is rounded to whole device pixels and is never
            // below 1. For example, texel 1.5 at scale 1.25 gives 1.875, which rounds to 2, so a
            // 12-texel icon draws 24 device pixels wide.
            float deviceTexel = Mathf.Max(1f, Mathf.Round(texel * k)); // integer device texels
            // Snap the DEVICE position, not the layout one (§13.5), so an
            // icon never lands on a fractional device pixel and blurs.
            Vector3 dp = m.MultiplyPoint3x4(new Vector3(x, y, 0f));
            Color prevTint = GUI.color;
            Color tcol = tint.HasValue ? UxTokens.Tint(tint.Value) : Color.white;
            // The position was already taken through the old matrix above. Leaving that matrix in
            // place would scale and offset the rect a second time.
            GUI.matrix = Matrix4x4.identity; // rect already in device space
            // A tint only sets the colour. Its alpha is multiplied into any alpha fade already set
            // on GUI.color, so a fading screen still fades its icons.
            GUI.color = new Color(tcol.r, tcol.g, tcol.b,
                prevTint.a * (tint.HasValue ? tint.Value.a : 1f));
            // The finally block puts back the caller's matrix and colour even if the draw throws.
            // Otherwise every later IMGUI call would draw in device space.
            try
            {
                GUI.DrawTexture(new Rect(Mathf.Round(dp.x), Mathf.Round(dp.y),
                    tex.width * deviceTexel, tex.height * deviceTexel), tex);
            }
            finally
            {
                GUI.matrix = m;
                GUI.color = prevTint;
            }
        }

        // Top-left placement of a named crisp icon.
        public static void Icon(float x, float y, string id, float texel)
        {
            Blit(Get(id), x, y, texel, null);
        }

        public static void IconAt(Vector2 c, string id, float texel)
        {
            Vector2 s = Size(id, texel);
            Icon(c.x - s.x / 2f, c.y - s.y / 2f, id, texel);
        }

        public static void MaskAt(Vector2 c, string id, float texel, Color color)
        {
            Vector2 s = Size(id, texel);
            Blit(Get(id), c.x - s.x / 2f, c.y - s.y / 2f, texel, color);
        }

        public static void GlyphAt(Vector2 c, string[] map, float texel, Color color)
        {
            Vector2 s = GlyphSize(map, texel);
            Blit(GetGlyph(map), c.x - s.x / 2f, c.y - s.y / 2f, texel, color);
        }

        // §16.2 — the in-game bar: back control at the left, a centred
        // gradient-and-outline title plate, and a right-aligned block the
        // caller fills (crumb lines, a visit counter). On the menu bars
        // there is no back control and the plate sits dead centre.
        public struct Bar
        {
            public Rect Strip;
            public Rect Back;
            public Rect BackHit;
            public Rect Plate;
            public Rect Right;
            public bool HasBack;
        }

        public static Bar LayoutBar(Rect strip, string title, float titlePx, float rightWidth, bool back, bool compact)
        {
            // The Bar is computed once for a given strip and reused by DrawBar. All of its rects
            // are in the strip's layout space.
            var l = new Bar { Strip = strip, HasBack = back };
            float btn = compact ? 28 : 30;
            float btnW = compact ? 38 : 42;
            if (back)
            {
                l.Back = UxDraw.Snap(new Rect(strip.x + 2f, strip.center.y - btn / 2f, btnW, btn));
                l.BackHit = UxMetrics.Hit(l.Back); // §13.9 — 44 logical; the stretch fills the margin
            }
            else
                l.Back = new Rect(strip.x - 8f, strip.center.y - btn / 2f, 0f, btn);
            float plateH = compact ? 28 : 32;
            // The plate is the title's width plus 44 of padding, but never narrower than 96, or 80
            // when compact, so short titles still get a plate of fixed size.
            float plateW = Mathf.Max(compact ? 80 : 96, UxFont.DisplayWidth(title, titlePx) + 44f);
            l.Plate = UxDraw.Snap(new Rect(strip.center.x - plateW / 2f, strip.center.y - plateH / 2f, plateW, plateH));
            // The right block shares the back control's height and centre line, so its contents
            // line up with the back control.
            l.Right = UxDraw.Snap(new Rect(strip.xMax - 2f - rightWidth, strip.center.y - btn / 2f, rightWidth, btn));
            return l;
        }

        // `mark` (ux.md §16.2.1) is the screen's own occupation: a violet
        // gem plus an ivory caption at the strip's far left, after the
        // back control. The caption drops first, then the gem, when they
        // would not clear the plate by 12; the plate never moves for it.
        public static void DrawBar(ref Bar l, string title, float titlePx, string mark, UxDraw.State back, bool compact, float crystalY)
        {
            if (l.HasBack)
            {
                UxDraw.Plate(l.Back,
                    back == UxDraw.State.Pressed ? UxTokens.Navy700 : back == UxDraw.State.Hover ? UxTokens.Selected : UxTokens.Navy900,
                    back == UxDraw.State.Hover ? UxTokens.SteelHi : UxTokens.Navy700,
                    UxTokens.Navy900,
                    back == UxDraw.State.Hover ? UxTokens.SteelHi : UxTokens.Steel);
                UxDraw.PixelsCentered(l.Back.center + (back == UxDraw.State.Pressed ? new Vector2(0f, UxDraw.Hair) : Vector2.zero),
                    "back", compact ? 1.25f : 1.5f);
            }
            // The screen's occupation at the far left (§16.2.1): the violet
            // gem and the ivory caption, back to back with a small gap,
            // vertical centre on the strip.
            float gemScale = compact ? 1f : 1.25f;
            float markPx = compact ? 1.5f : 2f;
            Vector2 gs = UxDraw.PixelsSize("gem", gemScale);
            float gemX = l.Back.xMax + (compact ? 10 : 14);
            // `released` is where the left-hand content ends. When nothing is drawn it stays at
            // the gem's start, and the through-line may then reach that far.
            float released = gemX;
            float textW = UxFont.DisplayWidth(mark, markPx);
            float textX = gemX + gs.x + 6f;
            // The caption is tried first, then the gem alone. Each must end more than 12 short of
            // the plate, so the plate position never depends on the mark.
            if (textX + textW < l.Plate.x - 12f)
            {
                UxDraw.Pixels(gemX, l.Strip.center.y - gs.y / 2f, "gem", gemScale);
                UxFont.Display(new Rect(textX, l.Strip.y, textW + 2f, l.Strip.height), mark, markPx,
                    UxTokens.Ivory, TextAnchor.MiddleLeft, true, 1.25f);
                released = textX + textW;
            }
            else if (gemX + gs.x < l.Plate.x - 12f)
            {
                UxDraw.Pixels(gemX, l.Strip.center.y - gs.y / 2f, "gem", gemScale);
                released = gemX + gs.x;
            }
            // A through-line either side of the centred plate, ending in
            // dots, when the free stretch on both sides allows more than 20.
            float runGap = 14f;
            // The shorter of the two free stretches sets both lines, so the lines stay symmetric
            // about the plate. Each side keeps 18 clear of its neighbour.
            float runAvail = Mathf.Min(l.Plate.x - runGap - (released + 18f),
                l.Right.x - 18f - (l.Plate.xMax + runGap));
            float runLen = Mathf.Min(compact ? 56 : 84, runAvail);
            if (runLen > 20f)
            {
                float cy = l.Strip.center.y;
                float dotPx = compact ? 1f : 1.25f;
                UxDraw.HLine(l.Plate.x - runGap - runLen, l.Plate.x - runGap, cy, UxTokens.Steel);
                UxDraw.HLine(l.Plate.xMax + runGap, l.Plate.xMax + runGap + runLen, cy, UxTokens.Steel);
                UxDraw.PixelsCentered(new Vector2(l.Plate.x - runGap - runLen, cy), "dot", dotPx);
                UxDraw.PixelsCentered(new Vector2(l.Plate.x - runGap, cy), "dot", dotPx);
                UxDraw.PixelsCentered(new Vector2(l.Plate.xMax + runGap, cy), "dot", dotPx);
                UxDraw.PixelsCentered(new Vector2(l.Plate.xMax + runGap + runLen, cy), "dot", dotPx);
            }
            UxDraw.Chamfer(l.Plate, UxTokens.Navy900, UxDraw.Hair * 2f);
            UxDraw.ChamferOutline(l.Plate, UxTokens.Steel, UxDraw.Hair);
            UxFont.Display(l.Plate, title, titlePx, UxTokens.Ivory, TextAnchor.MiddleCenter, true, 1.25f);
            UxDraw.PixelsCentered(new Vector2(l.Plate.center.x, crystalY), "gem", compact ? 1.25f : 1.5f);
        }

        // §16.1.2 rail — a row (icon at the left of padX, label after it)
        // for the left rail, a tile (icon centred) for the compact bars.
        public static float RailIconTexel(bool compact)
        {
            return compact ? 1.5f : 1.75f;
        }

        // The width left for a rail row's label: the row less its padding,
        // icon, gap and right inset (§16.1.2).
        public static float RailLabelWidth(float rowWidth, bool compact)
        {
            float pad = compact ? 8 : 12;
            Vector2 iconSize = Size("feats", RailIconTexel(compact));
            // This must match RailRow's padding, gap and 6 right inset. It measures "feats", so it
            // holds for icons of that size.
            return rowWidth - pad - iconSize.x - (compact ? 8 : 10) - 6f;
        }

        public static void RailPlate(Rect r, bool on, UxDraw.State st)
        {
            if (on)
                UxDraw.Plate(r, st == UxDraw.State.Pressed ? UxTokens.Violet700 : UxTokens.Violet500,
                    UxTokens.Violet300, UxTokens.Violet700, UxTokens.VioletInk);
            else
            {
                Color idle = st == UxDraw.State.Pressed ? UxTokens.Navy700 : st == UxDraw.State.Hover ? UxTokens.Selected : UxTokens.Navy800;
                UxDraw.Plate(r, idle, UxTokens.SteelHi, UxTokens.Navy900,
                    st == UxDraw.State.Hover ? UxTokens.SteelHi : UxTokens.Steel);
            }
        }

        public static void RailRow(Rect r, string icon, string label, float labelPx, bool on, UxDraw.State st, bool compact)
        {
            r = UxDraw.Snap(r);
            RailPlate(r, on, st);
            float texel = RailIconTexel(compact);
            float pad = compact ? 8 : 12;
            float gap = compact ? 8 : 10;
            Vector2 iconSize = Size(icon, texel);
            float ix = r.x + pad;
            // When pressed, the icon and label drop one hairline together, so the row reads as
            // pushed in.
            float press = st == UxDraw.State.Pressed ? UxDraw.Hair : 0f;
            Icon(ix, r.center.y - iconSize.y / 2f + press, icon, texel);
            float textX = ix + iconSize.x + gap;
            UxFont.Display(new Rect(textX, r.y + press, r.xMax - 6f - textX, r.height), label, labelPx,
                UxTokens.Ivory, TextAnchor.MiddleLeft, true, 1f);
        }

        public static void RailTile(Rect r, string icon, bool on, UxDraw.State st)
        {
            r = UxDraw.Snap(r);
            RailPlate(r, on, st);
            // Tiles use a fixed 1.75 texel whatever the compact setting, unlike rows.
            IconAt(r.center + (st == UxDraw.State.Pressed ? new Vector2(0f, UxDraw.Hair) : Vector2.zero), icon, 1.75f);
        }

        // §16.2 — the common display size: the largest px ≤ `px`, stepped
        // down one device pixel at a time, at which every one of the
        // group's titles fits `width`.
        public static float CommonDisplayPx(string[] labels, float width, float px)
        {
            // The step is one device pixel expressed in layout units. At scale 2 the size drops
            // 0.5 at a time. If nothing fits above 1, the result is 1.
            float step = 1f / UxFont.Scale;
            for (float f = px; f > 1f; f -= step)
            {
                bool fits = true;
                foreach (string label in labels)
                    if (UxFont.DisplayWidth(label, f) > width) { fits = false; break; }
                if (fits) return f;
            }
            return 1f;
        }

        // §16.2 quiet-section card: navy fill, edge outline, corner
        // brackets at the four corners.
        public static void Card(Rect r, Color edge, bool lit, float bracketTexel)
        {
            UxDraw.Fill(r, lit ? UxTokens.Selected : UxTokens.Navy800);
            UxDraw.Frame(r, edge, UxDraw.Hair);
            UxDraw.Brackets(r, bracketTexel);
        }

        // §16.6.1.1 THIN BARS: a navy track with a fill of the given
        // colour and share, under a Steel outline.
        public static void ThinBar(Rect r, float fill, Color color)
        {
            r = UxDraw.Snap(r);
            float h = UxDraw.Hair;
            UxDraw.Chamfer(r, UxTokens.Navy900, h);
            // The fill is clamped to 0 to 1 of the inner width. A zero share draws no fill rect at
            // all.
            float w = (r.width - h * 2f) * Mathf.Clamp01(fill);
            if (w > 0f)
                UxDraw.Fill(new Rect(r.x + h, r.y + h, w, r.height - h * 2f), color);
            UxDraw.ChamferOutline(r, UxTokens.Steel, h);
        }

        // §16.1.4 chip: filled chamfer + 1 px outline + a centred label.
        public static void Chip(Rect r, string label, Color fill, Color line, Color ink, float px)
        {
            r = UxDraw.Snap(r);
            float h = UxDraw.Hair;
            UxDraw.Chamfer(r, fill, h * 2f);
            UxDraw.ChamferOutline(r, line, h);
            UxFont.Display(r, label, px, ink, TextAnchor.MiddleCenter, false, 1f);
        }

        // The chip width its label needs: the label plus 12 of padding,
        // rounded up to a whole pixel.
        public static float ChipWidth(string label, float px)
        {
            // For example, a label 37.3 wide gives a chip width of ceil(49.3) = 50.
            return Mathf.Ceil(UxFont.DisplayWidth(label, px) + 12f);
        }

        // §16.1.4 single check — gold box with the "check" mask tinted
        // gold and centred in it.
        public static void CheckBox(Rect r)
        {
            r = UxDraw.Snap(r);
            float h = UxDraw.Hair;
            UxDraw.Chamfer(r, UxTokens.Navy900, h * 2f);
            UxDraw.ChamferOutline(r, UxTokens.Gold, h);
            // Texel ≥ 1, sized so the 9x7 check bitmap fills the box
            // less its inset.
            MaskAt(r.center, "check", Mathf.Max(1f, (r.width - 6f) / 9f), UxTokens.Gold);
        }

        // §16.2.1 pager labels — memoised by the clamped pair: ONE
        // allocation per distinct value.
        public static string PageLabel(int page, int pages)
        {
            // The table is allocated lazily, on the first label, with one slot for each clamped
            // pair from 0 to 40.
            if (pageLabels == null) pageLabels = new string[41 * 41];
            // Clamp before keying: the memo keys by integer pair, so an
            // unbounded caller would run past the 41×41 table.
            int p = Mathf.Clamp(page + 1, 0, 40);
            int pg = Mathf.Clamp(pages, 0, 40);
            int slot = p * 41 + pg;
            // The label is built on the first request only. After that the cached string is
            // returned, so repaints allocate nothing.
            return pageLabels[slot] ?? (pageLabels[slot] = p + " / " + pg);
        }

        // §16.2.1 / §11.2 stepper layout: an arrow button per side and the
        // "n / m" label between, the whole group flush-right against
        // `xMax`. Returns the group's width.
        public static float PagerLayout(float xMax, float cy, bool compact,
            out Rect prev, out Rect label, out Rect next)
        {
            float btn = compact ? 36 : 40;
            float btnH = compact ? 28 : 30;
            float labelW = 56f; // "99 / 99" at 15 RAJDHANI clears with margin
            float gap = 6f;
            // The group is laid out from the right: next first, then the label, then prev. The
            // returned width is measured from xMax back to prev's left edge.
            next = UxDraw.Snap(new Rect(xMax - btn, cy - btnH / 2f, btn, btnH));
            label = new Rect(next.x - gap - labelW, cy - 12f, labelW, 24f);
            prev = UxDraw.Snap(new Rect(label.x - gap - btn, cy - btnH / 2f, btn, btnH));
            return xMax - prev.x;
        }

        // Footer pager: prev arrow, "n / m" label, next arrow; an arrow
        // with no page to go to is disabled.
        public static void Pager(Rect prev, Rect label, Rect next, int page, int pages,
            UxDraw.State prevSt, UxDraw.State nextSt)
        {
            // Prev is disabled on the first page, and next on the last. When pages is 0 or 1, both
            // are disabled.
            UxSettingsParts.PageArrow(prev, false, page > 0 ? prevSt : UxDraw.State.Disabled);
            UxSettingsParts.PageArrow(next, true, page < pages - 1 ? nextSt : UxDraw.State.Disabled);
            UxFont.Text(label, PageLabel(page, pages), 15, UxTokens.Ivory,
                TextAnchor.MiddleCenter, true, 13);
        }

        public struct Grid
        {
            public Rect Area;
            public int Cols, Rows, PerPage;
            public float W, H, Gap;
        }

        // §16.5.1 — the plan grid for a wide viewport: the most columns
        // the width admits at `minW` up to `maxCols` (the columns divide
        // the area evenly), rows floored the same way at `minH`, cells no
        // taller than `maxH`. One page is cols×rows cells.
        public static Grid PlanGrid(Rect area, float minW, float minH, float maxH, float gap, int maxCols)
        {
            var g = new Grid { Area = area, Gap = gap };
            // Each column takes minW plus one gap, and the last column needs no gap, which is why
            // gap is added to the width. For example, width 500, gap 10 and minW 150 give
            // floor(510 / 160) = 3 columns, each (500 - 20) / 3 = 160 wide.
            g.Cols = Mathf.Clamp(Mathf.FloorToInt((area.width + gap) / (minW + gap)), 1, Mathf.Max(1, maxCols));
            g.Rows = Mathf.Max(1, Mathf.FloorToInt((area.height + gap) / (minH + gap)));
            g.W = (area.width - gap * (g.Cols - 1)) / g.Cols;
            // Cell height is capped at maxH, so a tall area leaves free space below the grid
            // instead of stretching the cells.
            g.H = Mathf.Min(maxH, (area.height - gap * (g.Rows - 1)) / g.Rows);
            g.PerPage = g.Cols * g.Rows;
            return g;
        }

        public static Rect Cell(ref Grid g, int k)
        {
            // Cells run row by row. Index k gives column k % Cols and row k / Cols, held here in r
            // and c. For example, with 3 columns, k = 4 lands in column 1 of row 1.
            int r = k % g.Cols, c = k / g.Cols;
            return UxDraw.Snap(new Rect(g.Area.x + r * (g.W + g.Gap), g.Area.y + c * (g.H + g.Gap), g.W, g.H));
        }

        public static int Pages(int count, int perPage)
        {
            // This is a ceiling division with at least one page, even for a count of zero. A
            // perPage below 1 is treated as 1. For example, 25 items at 12 per page give 3 pages.
            return Mathf.Max(1, (count + Mathf.Max(1, perPage) - 1) / Mathf.Max(1, perPage));
        }

        // §16.1.4's bounded paragraph: wrapped to at most `maxLines`
        // lines at an explicit top. Returns the lines drawn.
        public static int Para(Rect r, float top, string rendered, int size, Color color,
            TextAnchor align, bool bold, int maxLines, float pitch)
        {
            // An empty text or a maxLines below 1 returns 0 without wrapping or drawing.
            if (maxLines < 1 || string.IsNullOrEmpty(rendered)) return 0;
            UxSettingsParts.Wrapped w = UxSettingsParts.Wrap(rendered, r.width, size, bold, maxLines);
            UxSettingsParts.Lines(r, top, w.Lines, size, color, align, bold, pitch);
            return w.Lines.Length;
        }

        // How many wrapped lines the text takes at `width`, counted with
        // the same Wrap the paragraph uses.
        public static int LineCount(string rendered, float width, int size, bool bold, int maxLines = 2)
        {
            // The early return uses the same rules as Para, so this count always matches what Para
            // draws.
            if (string.IsNullOrEmpty(rendered) || maxLines < 1) return 0;
            return UxSettingsParts.Wrap(rendered, width, size, bold, maxLines).Lines.Length;
        }
    }
}
