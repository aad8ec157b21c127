/*
 * Draws an ornate IMGUI skin made of nine-sliced frames, buttons, badges, small icons and cropped
 * rule illustrations. Every draw happens only during Repaint events. Frames first try slices of a
 * loaded material-kit texture through AuthoredNine. If that texture is absent, they use 128×128
 * textures that Surface builds pixel by pixel. Icons come from 32×32 glyphs rasterized in code.
 * Loaded and generated textures, parsed colors and the slice scratch arrays are static and shared
 * by every caller. Hover and disabled looks multiply GUI.color, draw an extra layer, and then
 * restore the previous color.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public static class PartyLootArt06
    {
        /// <summary>
        /// Each Skin value is also an index into skins, so the enum must keep at most eight
        /// members.
        /// </summary>
        private enum Skin { Panel, Frame, Selected, Button, Primary, Portrait, Badge, Strip }
        /// <summary>
        /// Holds generated fallback textures, one slot per Skin, filled lazily by Surface.
        /// </summary>
        private static readonly Texture2D[] skins = new Texture2D[8];
        private static Texture2D ruleAtlas;
        private static Texture2D materialKit;
        /// <summary>
        /// These flags make each Resources.Load happen once. A missing asset stays null and is not
        /// looked up again.
        /// </summary>
        private static bool atlasChecked;
        private static bool kitChecked;
        /// <summary>
        /// Holds glyph textures, indexed 0 to 8 to match the cases in Glyph.
        /// </summary>
        private static readonly Texture2D[] glyphs = new Texture2D[9];
        /// <summary>
        /// Scratch slice edges and UV breakpoints shared by Nine and AuthoredNine. Each call
        /// overwrites them, so their values only hold within one call.
        /// </summary>
        private static readonly float[] xs = new float[4], ys = new float[4], uv = new float[4];
        /// <summary>
        /// Pixel rectangles with a top-left origin, one per rule illustration, picked by
        /// RuleArtwork's index 0 to 2.
        /// </summary>
        private static readonly Rect[] artwork =
        {
            new Rect(302,194,391,262), new Rect(744,194,369,262), new Rect(1158,194,375,262)
        };
        /// <summary>
        /// Six nine-slice source rectangles in the material kit, picked by AuthoredNine's
        /// assetIndex.
        /// </summary>
        private static readonly Rect[] kitRects =
        {
            new Rect(46,80,690,267), new Rect(802,80,689,267), new Rect(46,410,692,255),
            new Rect(816,445,659,203), new Rect(47,743,688,176), new Rect(957,761,413,139)
        };
        /// <summary>
        /// Memoizes Art.Hex so the per-pixel Shade calls in the texture builders do not reparse the
        /// same strings.
        /// </summary>
        private static readonly Dictionary<string, Color> palette = new Dictionary<string, Color>();
        /// <summary>
        /// These initializers call Shade, which needs palette to exist. Static fields initialize in
        /// textual order, so palette must stay declared above them.
        /// </summary>
        private static readonly Color Ivory = Shade("f5e7cb"), Gold = Shade("efc574"), Ink = Shade("050b16");
        private static Color Shade(string hex)
        {
            if (!palette.TryGetValue(hex, out Color color)) { color = Art.Hex(hex); palette[hex] = color; }
            return color;
        }

        /// <summary>
        /// Unity's implicit bool conversion gives false when the asset is missing or destroyed.
        /// </summary>
        public static bool ArtworkReady { get { LoadArt(); return ruleAtlas; } }
        public static Vector2 ArtworkTextureSize
        {
            // Returns a zero vector when the atlas is absent, so layout code can use it without a
            // null check.
            get { LoadArt(); return ruleAtlas ? new Vector2(ruleAtlas.width, ruleAtlas.height) : Vector2.zero; }
        }
        public static bool MaterialKitReady { get { LoadKit(); return materialKit; } }
        public static Vector2 MaterialKitTextureSize
        {
            get { LoadKit(); return materialKit ? new Vector2(materialKit.width, materialKit.height) : Vector2.zero; }
        }
        private static void LoadArt()
        {
            if (atlasChecked) return;
            atlasChecked = true;
            ruleAtlas = Resources.Load<Texture2D>("JalsafenArt/Party06/rule-art");
        }
        private static void LoadKit()
        {
            if (kitChecked) return;
            kitChecked = true;
            materialKit = Resources.Load<Texture2D>("JalsafenArt/Party06/material-kit");
        }

        /// <summary>
        /// Multiplies the tint into the current GUI.color instead of replacing it, so outer tints
        /// such as disabled dimming still apply. Zero or negative sizes are skipped.
        /// </summary>
        private static void Fill(Rect r, Color color)
        {
            if (Event.current.type != EventType.Repaint || r.width <= 0 || r.height <= 0) return;
            Color previous = GUI.color;
            GUI.color = previous * color;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = previous;
        }

        private static Texture2D Surface(Skin kind)
        {
            int index = (int)kind;
            if (skins[index]) return skins[index];
            Color32[] pixels = new Color32[128 * 128];
            bool violet = kind == Skin.Primary || kind == Skin.Badge;
            bool selected = kind == Skin.Selected;
            bool panel = kind == Skin.Panel;
            bool portrait = kind == Skin.Portrait;
            bool frameOnly = kind == Skin.Frame || selected;
            for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++)
            {
                // relX and relY are the distances to the nearest vertical and horizontal border,
                // and edge is the smaller of the two. Corners are cut diagonally where relX + relY
                // falls below cut. For example, pixel (3,2) has a sum of 5, so it is transparent
                // for every skin.
                int relX = Mathf.Min(x, 127 - x), relY = Mathf.Min(y, 127 - y), edge = Mathf.Min(relX, relY);
                int cut = panel ? 9 : 7;
                bool outside = relX + relY < cut;
                // Frame and Selected get a transparent interior, so only their rings show. The
                // other skins get a vertical gradient driven by y / 127.
                Color color = frameOnly ? Color.clear
                    : violet ? Color.Lerp(Shade("40096f"), Shade("860be0"), y / 127f)
                    : Color.Lerp(Shade("061121"), Shade("0c1a31"), y / 127f);
                // Bands are chosen by border distance: 0 is the outline, 1 to 3 and 5 are tinted
                // rings, and 4 or 6 and beyond keep the fill.
                if (outside) color = Color.clear;
                else if (edge == 0) color = Ink;
                else if (edge == 1) color = selected ? Shade("c04bff") : violet ? Shade("eda7ff") : (panel || portrait ? Shade("f0d19a") : Shade("788eac"));
                else if (edge == 2) color = selected || violet ? Shade("f0c4ff") : (panel || portrait ? Shade("ad7d45") : Shade("30445f"));
                else if (edge == 3) color = selected || violet ? Shade("8a1cdc") : Shade("101e34");
                else if (edge == 5) color = selected ? Shade("b843ed") : violet ? Shade("a62bef") : Shade("23364e");
                // Panel and Portrait overlay a corner ornament on the triangle where relX + relY
                // is at most 31. A small diamond sits at (12,12) from each corner. For relX 12 and
                // relY 13, rune is 1, which gives the inner accent.
                if ((panel || portrait) && relX >= 2 && relY >= 2 && relX + relY <= 31)
                {
                    int ring = relX + relY;
                    color = ring >= 29 ? Shade("67452e") : ring >= 25 ? Shade("d3a36b") : relX > relY + 7 ? Shade("d4b793") : Ivory;
                    if (relX == 5 || relY == 5) color = Shade("ffe8b6");
                    int rune = Mathf.Abs(relX - 12) + Mathf.Abs(relY - 12);
                    if (rune <= 3) color = rune <= 1 ? Shade("f6d588") : Shade("805330");
                }
                // The other skins get a smaller solid corner triangle, out to a sum of 15.
                if (!outside && !panel && !portrait && relX >= 2 && relY >= 2 && relX + relY <= 15)
                    color = selected || violet ? Shade("e4b1f9") : Shade("a6bad0");
                pixels[y * 128 + x] = color;
            }
            // Point filtering keeps the pixel art crisp when stretched. Clamp stops edge samples
            // wrapping to the opposite side. HideAndDontSave keeps the texture out of saved
            // scenes.
            Texture2D texture = new Texture2D(128, 128, TextureFormat.RGBA32, false) { name = "Party06 / " + kind, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            texture.SetPixels32(pixels);
            // This uploads the pixels without mipmaps and drops the CPU copy. It must come after
            // SetPixels32.
            texture.Apply(false, true);
            return skins[index] = texture;
        }

        private static void Nine(Rect r, Skin kind, float border)
        {
            if (Event.current.type != EventType.Repaint || r.width <= 0 || r.height <= 0) return;
            if (AuthoredNine(r, kind, border)) return;
            Texture2D texture = Surface(kind);
            // Corners are clamped to at most 25% of the width and 45% of the height. For border 18
            // on a 60×30 rect, b = 15 and c = 13.5.
            float b = Mathf.Min(border, r.width * 0.25f), c = Mathf.Min(border, r.height * 0.45f);
            xs[0] = r.x; xs[1] = r.x + b; xs[2] = r.xMax - b; xs[3] = r.xMax;
            ys[0] = r.y; ys[1] = r.y + c; ys[2] = r.yMax - c; ys[3] = r.yMax;
            // The fallback uses the outer quarter of the 128-pixel texture (32 pixels) as each
            // corner.
            uv[0] = 0f; uv[1] = .25f; uv[2] = .75f; uv[3] = 1f;
            // Row 0 is the top on screen, but texture V grows upward, hence the 1 - uv[row + 1].
            for (int row = 0; row < 3; row++) for (int column = 0; column < 3; column++)
                GUI.DrawTextureWithTexCoords(new Rect(xs[column], ys[row], xs[column + 1] - xs[column], ys[row + 1] - ys[row]),
                    texture, new Rect(uv[column], 1f - uv[row + 1], uv[column + 1] - uv[column], uv[row + 1] - uv[row]), true);
        }

        /// <summary>
        /// Returns false when the kit is missing so that Nine falls back to Surface. Portrait has
        /// no case of its own and uses source 0, the same as Panel. Strip shares Frame's source.
        /// </summary>
        private static bool AuthoredNine(Rect r, Skin kind, float border)
        {
            LoadKit();
            if (!materialKit) return false;
            int assetIndex = kind == Skin.Panel ? 0 : kind == Skin.Frame || kind == Skin.Strip ? 1 :
                kind == Skin.Selected ? 2 : kind == Skin.Button ? 3 : kind == Skin.Primary ? 4 : kind == Skin.Badge ? 5 : 0;
            Rect source = kitRects[assetIndex];
            // inset is the horizontal corner width and pixelCut the vertical corner height, both
            // in source pixels. They are independent of the on-screen b and c, so corners are
            // scaled to fit.
            float inset = assetIndex == 0 ? 120 : assetIndex == 5 ? 50 :
                assetIndex == 2 ? 84 : assetIndex == 1 ? 88 : 76;
            float pixelCut = assetIndex == 0 ? 80 : assetIndex == 5 ? 40 :
                assetIndex == 2 ? 70 : assetIndex == 1 ? 76 : assetIndex == 3 ? 56 : 48;
            float b = Mathf.Min(border, r.width * .25f), c = Mathf.Min(border, r.height * .45f);
            xs[0] = r.x; xs[1] = r.x + b; xs[2] = r.xMax - b; xs[3] = r.xMax;
            ys[0] = r.y; ys[1] = r.y + c; ys[2] = r.yMax - c; ys[3] = r.yMax;
            bool hybrid = kind == Skin.Frame || kind == Skin.Selected;
            // Non-hybrid kinds first get a solid fill inset by 2 pixels. Frame and Selected skip
            // both this fill and the center slice, so content behind them stays visible.
            if (!hybrid) Fill(new Rect(r.x + 2, r.y + 2, r.width - 4, r.height - 4),
                kind == Skin.Primary ? Shade("520b9a") : Shade("061224"));
            for (int row = 0; row < 3; row++) for (int column = 0; column < 3; column++)
            {
                if (hybrid && column == 1 && row == 1) continue;
                // Source coordinates are kit pixels from the top. The UV divides them by fixed
                // constants and flips v. For Panel row 0 (y 80 to 160), v starts at 1 - 160/1024 =
                // 0.84375 with height 0.078125.
                float sourceX0 = column == 0 ? source.x : column == 1 ? source.x + inset : source.xMax - inset;
                float sourceX1 = column == 0 ? source.x + inset : column == 1 ? source.xMax - inset : source.xMax;
                float sourceY0 = row == 0 ? source.y : row == 1 ? source.y + pixelCut : source.yMax - pixelCut;
                float sourceY1 = row == 0 ? source.y + pixelCut : row == 1 ? source.yMax - pixelCut : source.yMax;
                GUI.DrawTextureWithTexCoords(new Rect(xs[column], ys[row], xs[column + 1] - xs[column], ys[row + 1] - ys[row]), materialKit,
                    new Rect(sourceX0 / 1536f, 1f - sourceY1 / 1024f, (sourceX1 - sourceX0) / 1536f, (sourceY1 - sourceY0) / 1024f), true);
            }
            return true;
        }

        public static void Panel(Rect r) { Nine(r, Skin.Panel, 18f); }
        public static void PanelModal(Rect r) { Nine(r, Skin.Panel, 13f); }
        public static void Portrait(Rect r, bool leader = false) { Nine(r, Skin.Portrait, 7f); }
        /// <summary>
        /// hover runs 0 to 1 and fades a Selected layer over the plain frame, up to 55% alpha. An
        /// already selected frame ignores hover.
        /// </summary>
        public static void RuleFrame(Rect r, bool selected, float hover = 0f)
        {
            Nine(r, selected ? Skin.Selected : Skin.Frame, 9f);
            if (!selected && hover > 0f)
            {
                Color previous = GUI.color; GUI.color = previous * new Color(1, 1, 1, hover * .55f);
                Nine(r, Skin.Selected, 9f); GUI.color = previous;
            }
        }
        /// <summary>
        /// Disabled buttons are dimmed and get no hover layer. GUI.color is restored on every path.
        /// </summary>
        public static void Action(Rect r, bool primary, bool enabled = true, float hover = 0f)
        {
            Color previous = GUI.color;
            if (!enabled) GUI.color = previous * new Color(.78f, .75f, .85f, .80f);
            Nine(r, primary ? Skin.Primary : Skin.Button, 9f);
            if (enabled && hover > 0f) { GUI.color = previous * new Color(1, 1, 1, hover * .45f); Nine(r, Skin.Selected, 9f); }
            GUI.color = previous;
        }
        public static void CurrentBadge(Rect r) { Nine(r, Skin.Badge, 7f); }
        public static void ModeChip(Rect r) { Nine(r, Skin.Badge, 5f); }
        public static void InfoStrip(Rect r) { Nine(r, Skin.Strip, 7f); }
        /// <summary>
        /// Hover overlays the Selected look on a panel, up to 25% alpha.
        /// </summary>
        public static void HudFrame(Rect r, float hover = 0f)
        {
            Nine(r, Skin.Panel, 8f);
            if (hover > 0f) { Color previous = GUI.color; GUI.color = previous * new Color(1, 1, 1, hover * .25f); Nine(r, Skin.Selected, 8f); GUI.color = previous; }
        }
        /// <summary>
        /// Draws a 1-pixel line inset 3 pixels at each end, with a 4×4 mark at both ends centered
        /// on the rect's vertical middle.
        /// </summary>
        public static void Divider(Rect r)
        {
            Fill(new Rect(r.x + 3, r.center.y, r.width - 6, 1), new Color(.53f, .57f, .74f, .55f));
            Diamond(new Rect(r.x, r.center.y - 2, 4, 4), Shade("a6a4c9"));
            Diamond(new Rect(r.xMax - 4, r.center.y - 2, 4, 4), Shade("a6a4c9"));
        }
        /// <summary>
        /// Approximates a diamond with a plus shape: a 2-wide vertical bar and a 2-tall horizontal
        /// bar crossing at the center.
        /// </summary>
        private static void Diamond(Rect r, Color color) { Fill(new Rect(r.center.x - 1, r.y, 2, r.height), color); Fill(new Rect(r.x, r.center.y - 1, r.width, 2), color); }

        /// <summary>
        /// Each index rasterizes its shape from per-pixel inequalities. Cases 6 and 8 are discs of
        /// radius 14, since 196 = 14². Case 8 darkens the ring beyond radius 12 (144).
        /// </summary>
        private static Texture2D Glyph(int index)
        {
            if (glyphs[index]) return glyphs[index];
            Color32[] pixels = new Color32[32 * 32];
            for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
            {
                bool inside = false; Color color = Ivory;
                switch (index)
                {
                    case 0: inside = (x >= 2 && x <= 20 && y >= 13 && y <= 18) || (x >= 16 && x <= 29 && Mathf.Abs(y - 15.5f) <= 29 - x); color = y >= 16 ? Shade("ffe7a4") : Gold; break;
                    case 1: inside = x >= 6 && x <= 24 && Mathf.Abs(y - 15.5f) <= (x - 5) * .65f; break;
                    case 2: inside = (x >= 3 && x <= 12 && Mathf.Abs(y - (22 - x)) < 3) || (x >= 10 && x <= 28 && Mathf.Abs(y - (x - 2)) < 3); break;
                    case 3: inside = (x >= 3 && x <= 9 && y >= 19 && y <= 25) || (x >= 22 && x <= 28 && y >= 19 && y <= 25) || (x >= 12 && x <= 19 && y >= 22 && y <= 29) || (x >= 1 && x <= 10 && y >= 5 && y <= 16) || (x >= 21 && x <= 30 && y >= 5 && y <= 16) || (x >= 11 && x <= 20 && y >= 2 && y <= 18); break;
                    case 4: inside = (x >= 4 && x <= 27 && y >= 5 && y <= 12) || (x >= 4 && x <= 27 && y >= 12 && y <= 23 && (y <= 14 + Mathf.Abs(x - 15.5f) * .65f || Mathf.Abs(x - 15.5f) < 4)); color = y >= 12 ? Shade("ffda71") : Shade("bb7a27"); if (y >= 6 && y <= 8 && x >= 5 && x <= 26) color = Shade("ffe7a3"); break;
                    case 5: inside = (x >= 6 && x <= 15 && Mathf.Abs(y - (22 - x)) < 2.5f) || (x >= 16 && x <= 25 && Mathf.Abs(y - (x - 9)) < 2.5f); break;
                    case 6: inside = (x - 15.5f) * (x - 15.5f) + (y - 15.5f) * (y - 15.5f) <= 196; color = Shade("a4c7ef"); if (x >= 14 && x <= 17 && ((y >= 13 && y <= 23) || (y >= 8 && y <= 10)) ) color = Ink; break;
                    case 8: inside = (x - 15.5f) * (x - 15.5f) + (y - 15.5f) * (y - 15.5f) <= 196; color = Shade("e91324"); if ((x - 15.5f) * (x - 15.5f) + (y - 15.5f) * (y - 15.5f) > 144) color = Shade("8b0719"); if (x >= 8 && x <= 13 && y >= 21 && y <= 24) color = Shade("ff8d87"); break;
                    case 7: inside = (Mathf.Abs(x - 15.5f) / 12f + Mathf.Abs(y - 15.5f) / 15f <= 1); color = x < 15 ? (y > 15 ? Shade("e3a9ff") : Shade("772cce")) : (y > 15 ? Shade("9138df") : Shade("39146c")); if (inside && x >= 14 && x <= 16) color = Shade("d397ff"); break;
                }
                // SetPixels32 puts row y = 0 at the bottom, so larger y values in the shapes above
                // appear higher on screen.
                pixels[y * 32 + x] = inside ? (Color32)color : new Color32(0, 0, 0, 0);
            }
            Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "Party06 glyph / " + index, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            texture.SetPixels32(pixels); texture.Apply(false, true); return glyphs[index] = texture;
        }
        /// <summary>
        /// ScaleToFit keeps the square glyph undistorted inside any rect, with alpha blending on.
        /// </summary>
        private static void DrawGlyph(Rect r, int index) { if (Event.current.type == EventType.Repaint) GUI.DrawTexture(r, Glyph(index), ScaleMode.ScaleToFit, true); }
        public static void Arrow(Rect r) { DrawGlyph(r, 0); }
        public static void BackIcon(Rect r) { DrawGlyph(r, 1); }
        public static void CheckIcon(Rect r) { DrawGlyph(r, 2); }
        public static void GroupIcon(Rect r) { DrawGlyph(r, 3); }
        public static void Crown(Rect r) { DrawGlyph(r, 4); }
        public static void Chevron(Rect r) { DrawGlyph(r, 5); }
        public static void InfoIcon(Rect r) { DrawGlyph(r, 6); }
        public static void Crystal(Rect r) { DrawGlyph(r, 7); }
        /// <summary>
        /// opacity only scales alpha, on top of any tint already in GUI.color.
        /// </summary>
        public static void Notice(Rect r, float opacity = 1f)
        {
            if (Event.current.type != EventType.Repaint) return;
            Color previous = GUI.color;
            GUI.color = previous * new Color(1f, 1f, 1f, opacity);
            DrawGlyph(r, 8);
            GUI.color = previous;
        }

        /// <summary>
        /// Crops the source region to the target's aspect ratio, then fills the whole rect. An
        /// index outside 0 to 2 or a missing atlas draws nothing.
        /// </summary>
        public static void RuleArtwork(Rect r, int index)
        {
            if (Event.current.type != EventType.Repaint || index < 0 || index > 2 || r.width <= 0 || r.height <= 0) return;
            LoadArt();
            if (!ruleAtlas) return;
            Rect uv = artwork[index];
            float target = r.width / r.height, source = uv.width / uv.height;
            // For a wider target, height is trimmed with 12% of the removed part taken from the
            // top. Index 0 (391×262) in a 300×100 rect keeps height 391 / 3 ≈ 130.3 and starts at
            // y ≈ 209.8.
            if (target > source)
            {
                float cropped = uv.width / target;
                uv.y += (uv.height - cropped) * .12f;
                uv.height = cropped;
            }
            else
            {
                // For a taller target, width is trimmed equally from both sides.
                float cropped = uv.height * target;
                uv.x += (uv.width - cropped) * .5f;
                uv.width = cropped;
            }
            // Converts the pixel crop to normalized UVs, flipping v because texture coordinates
            // start at the bottom.
            GUI.DrawTextureWithTexCoords(r, ruleAtlas, new Rect(uv.x / 1844f, 1f - uv.yMax / 853f, uv.width / 1844f, uv.height / 853f), true);
        }
    }
}
