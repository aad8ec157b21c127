/*
 * Builds the 16x16 icon textures the UI uses for class portraits, elements, rarities, abilities,
 * equipment items and empty equipment slots. Each public method first asks ArtAssets for a named
 * texture. Ability and item icons can also come from a readable template whose marker pixels are
 * recoloured, and each recoloured copy is cached by asset name and packed colours. When no asset
 * is found, the picture is drawn pixel by pixel into the shared static buffer px with the Line,
 * Dot, Fill, Circle and Arrow helpers, then Composite sets it on a shaded badge and Make uploads
 * it. Every drawing path must give px a fresh 256-entry array before drawing and finish with
 * Composite or Make, so only one drawing can be in progress at a time.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public static class Icons
    {
        /// <summary>
        /// Recoloured template copies keyed by asset name plus exact packed dye and rarity colours.
        /// A null value means the template was missing or unreadable, so later calls skip straight
        /// to the fallback without looking the asset up again.
        /// </summary>
        static readonly Dictionary<ArtworkKey, Texture2D> authoredVariants = new Dictionary<ArtworkKey, Texture2D>();

        /// <summary>
        /// Maps an ability glyph name to its "ui_ability_" asset key, so the concatenated string is
        /// built only once per glyph.
        /// </summary>
        static readonly Dictionary<string, string> abilityKeys = new Dictionary<string, string>();
        /// <summary>
        /// The lookup arrays are indexed by casting the matching enum to int, so their order must
        /// follow the enum values. An enum value past the end of its array throws an index
        /// exception.
        /// </summary>
        static readonly string[] classKeys = { "ranger", "warrior", "duelist", "taoist", "soulreaper", "awakened" };
        static readonly string[] slotKeys = { "weapon", "offhand", "helm", "chest", "gloves", "boots", "ring", "amulet" };
        static readonly string[] portraitKeys = { "ui_portrait_ranger", "ui_portrait_warrior", "ui_portrait_duelist", "ui_portrait_taoist", "ui_portrait_soulreaper", "ui_portrait_awakened" };
        static readonly string[] elementKeys = { "ui_element_physical", "ui_element_fire", "ui_element_frost", "ui_element_arcane", "ui_element_water", "ui_element_poison" };
        static readonly string[] rarityKeys = { "ui_rarity_common", "ui_rarity_magic", "ui_rarity_rare", "ui_rarity_legendary", "ui_rarity_mythic" };
        /// <summary>
        /// Flattened slot-by-class table, slot-major: index = slot * classKeys.Length + class. For
        /// example, gloves (slot index 4) for duelist (class index 2) gives 4 * 6 + 2 = 26, which
        /// holds "ui_item_gloves_duelist".
        /// </summary>
        static readonly string[] itemKeys = new string[slotKeys.Length * classKeys.Length];
        static readonly string[] emptyKeys = new string[slotKeys.Length];
        /// <summary>
        /// Base steel that tier 2 and higher armour blends toward before an authored template is
        /// tinted.
        /// </summary>
        static readonly Color equipmentSteel = Art.Hex("d8dde6");
        /// <summary>
        /// Shared 16x16 canvas in row-major order, where x + y * 16 is the index of a pixel.
        /// Unity's SetPixels treats row 0 as the bottom row, so y grows upward in the finished
        /// texture.
        /// </summary>
        static Color[] px;
        /// <summary>
        /// Procedural item icons keyed by a string built from the item's fields. Only the Item
        /// fallback reads or writes this cache.
        /// </summary>
        static readonly Dictionary<string, Texture2D> itemCache = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Fills the two key tables before any member of the class is first used, so Item and Slot
        /// always index complete arrays.
        /// </summary>
        static Icons()
        {
            for (var slot = 0; slot < slotKeys.Length; slot++)
            {
                emptyKeys[slot] = "ui_slot_" + slotKeys[slot];
                for (var cls = 0; cls < classKeys.Length; cls++)
                    itemKeys[(slot * classKeys.Length) + cls] = "ui_item_" + slotKeys[slot] + "_" + classKeys[cls];
            }
        }

        /// <summary>
        /// These three return ArtAssets' texture directly and draw nothing when it is absent.
        /// </summary>
        public static Texture2D Portrait(PlayerClass cls) { return ArtAssets.Texture(portraitKeys[(int)cls]); }
        public static Texture2D ElementIcon(Element element) { return ArtAssets.Texture(elementKeys[(int)element]); }
        public static Texture2D RarityIcon(Rarity rarity) { return ArtAssets.Texture(rarityKeys[(int)rarity]); }

        /// <summary>
        /// Converts the colour to Color32 (clamped to 0..1 and scaled to bytes) and packs it as
        /// RGBA in the low-to-high bytes of a uint. Colours that differ by less than one byte step
        /// therefore share a cache entry.
        /// </summary>
        static uint Packed(Color color)
        {
            Color32 bytes = color;
            return (uint)bytes.r | ((uint)bytes.g << 8) | ((uint)bytes.b << 16) | ((uint)bytes.a << 24);
        }

        static Texture2D Authored(string key, Color dye, Color rarity)
        {
            // The cache is checked before ArtAssets is touched, so a repeat request costs one
            // dictionary lookup.
            ArtworkKey artwork = new ArtworkKey { asset = key, dye = Packed(dye), rarity = Packed(rarity) };
            if (authoredVariants.TryGetValue(artwork, out Texture2D cached))
                return cached;
            Texture2D template = ArtAssets.Texture(key);
            // GetPixels32 cannot read a texture that is not CPU-readable, so an unreadable
            // template is treated like a missing one and remembered as null.
            if (template == null || !template.isReadable)
            {
                authoredVariants[artwork] = null;
                return null;
            }
            Color32[] pixels = template.GetPixels32();
            for (var i = 0; i < pixels.Length; i++)
            {
                Color32 p = pixels[i];
                // Fully transparent pixels keep their stored colour.
                if (p.a == 0)
                    continue;
                Color tinted;
                // Marker convention: a grey with green zero and red equal to blue marks dye,
                // scaled by r/220, and a grey with red zero and green equal to blue marks rarity,
                // scaled by g/230. For example, (110,0,110) with dye (0.8,0.4,0.2) becomes
                // (0.4,0.2,0.1). Any other pixel keeps its authored colour.
                if (p.g == 0 && p.r == p.b && p.r > 0)
                    tinted = dye * (p.r / 220f);
                else if (p.r == 0 && p.g == p.b && p.g > 0)
                    tinted = rarity * (p.g / 230f);
                else
                    continue;
                // Scaling the colour also scaled its alpha, so the template's own alpha is
                // restored here.
                tinted.a = p.a / 255f;
                // Converting back to Color32 clamps channels, so a marker brighter than 220 or 230
                // saturates rather than wrapping.
                pixels[i] = tinted;
            }
            // The copy has no mipmaps and uses point filtering, so the pixel art stays crisp when
            // scaled up.
            var result = new Texture2D(template.width, template.height, TextureFormat.RGBA32, false);
            result.name = key + "_tint";
            result.filterMode = FilterMode.Point;
            result.wrapMode = TextureWrapMode.Clamp;
            result.SetPixels32(pixels);
            // Releasing the CPU copy leaves the cached texture GPU-only, so it cannot itself be
            // fed back in as a template.
            result.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            authoredVariants[artwork] = result;
            return result;
        }
        /// <summary>
        /// Integer Bresenham line covering all directions, with both endpoints included. For
        /// example, (0,0) to (3,1) starts with dx=3, dy=-1, e=2 and plots (0,0), (1,0), (2,1),
        /// (3,1). Every pixel goes through Dot, so points off the canvas are dropped.
        /// </summary>
        static void Line(int x0, int y0, int x1, int y1, Color c)
        {
            int dx = Mathf.Abs(x1 - x0), dy = -Mathf.Abs(y1 - y0);
            int sx = x0 < x1 ? 1 : -1, sy = y0 < y1 ? 1 : -1, e = dx + dy;
            while (true)
            {
                Dot(x0, y0, c);
                if (x0 == x1 && y0 == y1) break;
                // The doubled error decides independently whether to step in x, in y or in both,
                // which produces the diagonal steps.
                int e2 = 2 * e;
                if (e2 >= dy) { e += dy; x0 += sx; }
                if (e2 <= dx) { e += dx; y0 += sy; }
            }
        }

        /// <summary>
        /// Clips to the 16x16 canvas, so shapes may run past the edges without index errors.
        /// </summary>
        static void Dot(int x, int y, Color c)
        {
            if (x < 0 || y < 0 || x >= 16 || y >= 16)
                return;
            px[x + (y * 16)] = c;
        }

        /// <summary>
        /// Inclusive rectangle; it draws nothing when x0 &gt; x1 or y0 &gt; y1.
        /// </summary>
        static void Fill(int x0, int y0, int x1, int y1, Color c)
        {
            for (var y = y0; y <= y1; y++)
                for (var x = x0; x <= x1; x++)
                    Dot(x, y, c);
        }

        /// <summary>
        /// Tests the distance of every canvas pixel from the centre. A filled disc keeps d &lt;= r.
        /// An outline keeps pixels within 0.6 of r, giving a ring about one pixel wide. With r = 1
        /// filled, the centre and its four neighbours (d = 1) are drawn, and the diagonals (d ≈
        /// 1.41) are not.
        /// </summary>
        static void Circle(int cx, int cy, float r, Color c, bool fill)
        {
            for (var y = 0; y < 16; y++)
                for (var x = 0; x < 16; x++)
                {
                    float d = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                    if (fill ? d <= r : Mathf.Abs(d - r) < 0.6f)
                        Dot(x, y, c);
                }
        }

        static void Arrow(int x0, int y0, int x1, int y1, Color shaft, Color head)
        {
            Line(x0, y0, x1, y1, shaft);
            // Sign gives the step direction along each axis. The head is the tip plus two pixels
            // back along x and two back along y. A diagonal from (3,3) to (12,12) therefore gets a
            // head at (12,12), (11,12), (10,12), (12,11), (12,10). For a horizontal shaft dy is 0,
            // so the y-dots land on the tip and the head is just the last three shaft pixels.
            int dx = System.Math.Sign(x1 - x0), dy = System.Math.Sign(y1 - y0);
            Dot(x1, y1, head);
            Dot(x1 - dx, y1, head);
            Dot(x1, y1 - dy, head);
            Dot(x1 - (2 * dx), y1, head);
            Dot(x1, y1 - (2 * dy), head);
        }
        // Square badge backing every glyph, with a crisp outline and lit top edge.
        static Texture2D Composite(Color accent)
        {
            // Keeps the glyph array because px is replaced by the badge before Make runs.
            Color[] glyph = px;
            var badge = new Color[256];
            Color outline = new Color(0.05f, 0.04f, 0.08f);
            for (var y = 0; y < 16; y++)
                for (var x = 0; x < 16; x++)
                {
                    // Offsets are normalised by 8 around (7.5, 9), so the bright bowl sits
                    // slightly above the middle. The radial falloff (up to 0.55) plus a small
                    // Art.Bayer dither term is rounded to quarter steps, which makes banded
                    // shading. At (7,9) the radial part is (1 - 0.0625) * 0.55 ≈ 0.52. Before
                    // dither that rounds to 0.5, a half blend toward the accented tone. Pixels
                    // farther than 8 units away get the darkest base.
                    float u = (x - 7.5f) / 8f, v = (y - 9f) / 8f;
                    float bowl = Mathf.Clamp01(1f - Mathf.Sqrt((u * u) + (v * v))) * 0.55f + Art.Bayer(x, y) * 0.12f;
                    Color c = Color.Lerp(Art.Hex("0e1018"), Color.Lerp(Art.Hex("2a3048"), accent, 0.45f),
                                         Mathf.Round(bowl * 4f) / 4f);
                    // Top row and left column are lightened, bottom row and right column darkened.
                    // The top-right corner gets both, so it is darkened last.
                    if (y == 15 || x == 0) c = Color.Lerp(c, Color.white, 0.18f);
                    if (y == 0 || x == 15) c = Color.Lerp(c, Color.black, 0.35f);
                    c.a = 1f;
                    badge[x + (y * 16)] = c;
                }
            // Off-canvas positions and pixels with alpha up to 0.1 count as background, so
            // Color.clear cut-outs in a glyph show as gaps.
            System.Func<int, int, bool> glyphAt = (x, y) => x >= 0 && y >= 0 && x < 16 && y < 16
                                                        && glyph[x + (y * 16)].a > 0.1f;
            for (var y = 0; y < 16; y++)
                for (var x = 0; x < 16; x++)
                    if (!glyphAt(x, y))
                    {
                        // A background pixel whose up-left neighbour is glyph is darkened, giving
                        // a shadow down and to the right. The outline test runs after it, so a
                        // pixel that touches the glyph on any side ends as outline even if it was
                        // shadowed.
                        if (glyphAt(x - 1, y + 1))
                            badge[x + (y * 16)] = Color.Lerp(badge[x + (y * 16)], Color.black, 0.55f);
                        if (glyphAt(x + 1, y) || glyphAt(x - 1, y) || glyphAt(x, y + 1) || glyphAt(x, y - 1))
                            badge[x + (y * 16)] = outline;
                    }
            for (var y = 0; y < 16; y++)
                for (var x = 0; x < 16; x++)
                    if (glyphAt(x, y))
                    {
                        Color c = glyph[x + (y * 16)];
                        // Glyph pixels with nothing above are lit and those with nothing below are
                        // shaded. A one-pixel-high stroke only gets the light because the first
                        // test wins.
                        if (!glyphAt(x, y + 1)) c = Color.Lerp(c, Color.white, 0.35f);
                        else if (!glyphAt(x, y - 1)) c = Color.Lerp(c, Color.black, 0.25f);
                        // The glyph's own alpha is dropped, so every badge pixel ends fully
                        // opaque.
                        c.a = 1f;
                        badge[x + (y * 16)] = c;
                    }
            px = badge;
            return Make();
        }
        /// <summary>
        /// Uploads whatever array px holds as a new readable 16x16 RGBA texture without mipmaps.
        /// Each call allocates a texture, and only Item keeps the procedural result in a cache.
        /// </summary>
        static Texture2D Make()
        {
            var tex = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels(px);
            tex.Apply();
            return tex;
        }
        /// <summary>
        /// The glyph name picks both the authored asset key and the fallback drawing. The accent
        /// colours the drawing and the badge.
        /// </summary>
        public static Texture2D Ability(string glyph, Color accent)
        {
            if (!abilityKeys.TryGetValue(glyph, out string key))
            {
                key = "ui_ability_" + glyph;
                abilityKeys[glyph] = key;
            }
            // The accent serves as both dye and rarity colour, so both kinds of marker pixel take
            // the same hue.
            Texture2D authored = Authored(key, accent, accent);
            if (authored != null)
                return authored;
            // A new array's entries default to transparent black, so everything not drawn counts
            // as background for Composite.
            px = new Color[256];
            Color ink = Art.Hex("f4eee0"), a = accent, dk = Color.Lerp(accent, Color.black, 0.4f);
            Color wood = Art.Hex("c49060");
            // Any glyph name without a case gets the plain accent disc in the default branch.
            switch (glyph)
            {
                case "arrow": Arrow(3, 3, 12, 12, wood, ink); break;
                case "charged":
                    Arrow(2, 4, 13, 11, a, ink); Line(2, 5, 13, 12, a);
                    Dot(4, 12, ink); Dot(11, 3, ink); break;
                case "roll":
                    for (var i = 0; i < 2; i++) { Line(4 + (i * 5), 3, 8 + (i * 5), 8, a); Line(8 + (i * 5), 8, 4 + (i * 5), 13, a); }
                    break;
                case "fan":
                    Arrow(3, 3, 8, 13, wood, a); Arrow(3, 3, 13, 11, wood, a); Arrow(3, 3, 13, 5, wood, a);
                    break;
                case "trap":
                    for (var j = 0; j < 5; j++) Line(2 + (j * 3), 4, 3 + (j * 3), 11, ink);
                    Line(1, 4, 14, 4, wood); Line(1, 3, 14, 3, wood); break;
                case "rain":
                    for (var k = 0; k < 4; k++) Arrow(4 + (k * 3), 14, 2 + (k * 3), 3 + ((k % 2) * 2), a, ink);
                    break;
                case "block":
                case "shield":
                    for (var l = 3; l < 14; l++)
                    {
                        // Half-width stays 5 for rows 3 to 8, then shrinks by one per row, so row
                        // 13 spans only x 7..8. Every third row uses the accent and the rest the
                        // darker shade.
                        int hw = l < 9 ? 5 : 5 - (l - 9);
                        Line(8 - hw, l, 7 + hw, l, (l % 3 == 0) ? a : dk);
                    }
                    Line(7, 4, 7, 12, ink); Line(4, 7, 11, 7, ink); break;
                case "sword":
                    Line(3, 3, 12, 12, ink); Line(4, 3, 12, 11, Art.Hex("b8c0cc"));
                    Line(2, 10, 6, 14, wood); Dot(3, 12, a); Dot(2, 13, a);
                    break;
                case "charge":
                    for (var n = 0; n < 3; n++) { Line(3 + (n * 4), 3, 6 + (n * 4), 8, a); Line(6 + (n * 4), 8, 3 + (n * 4), 13, a); }
                    Fill(1, 7, 3, 9, ink);
                    break;
                case "whirl":
                    Circle(8, 8, 6, a, false); Circle(8, 8, 3, ink, false); Line(8, 2, 13, 2, ink); Line(8, 14, 3, 14, ink); break;
                case "cry":
                    Circle(5, 8, 3, a, true);
                    for (var o = 0; o < 3; o++) Circle(5, 8, 5 + (o * 2.5f), ink, false);
                    // The left columns 0..4 are wiped after the rings, so the sound rings only
                    // show to the right. The disc is then drawn again because the wipe cut into
                    // it.
                    Fill(0, 0, 4, 15, Color.clear); Circle(5, 8, 3, a, true); break;
                case "fissure":
                    Line(8, 15, 6, 10, a); Line(6, 10, 9, 6, a); Line(9, 6, 7, 1, a);
                    Line(2, 13, 4, 9, dk); Line(13, 13, 11, 9, dk);
                    Fill(6, 11, 9, 13, ink); break;
                case "daggers":
                    Line(3, 12, 10, 3, ink); Line(6, 12, 13, 3, ink); Line(2, 13, 4, 11, wood); Line(5, 13, 7, 11, wood); break;
                case "knives":
                    for (var p = -1; p <= 1; p++) Arrow(8, 14, 8 + (p * 5), 3, ink, a);
                    break;
                case "blink":
                    Circle(4, 10, 2, dk, true); Circle(12, 5, 2, a, true);
                    for (var q = 0; q < 4; q++) Dot(5 + (q * 2), 9 - q, ink);
                    break;
                case "dance":
                    for (var r = 0; r < 4; r++)
                    {
                        Circle(3 + (r * 3), 4 + ((r % 2) * 7), 1f, a, true);
                        // Points alternate between y 4 and y 11, so the connecting lines zigzag
                        // across the icon.
                        if (r < 3) Line(3 + (r * 3), 4 + ((r % 2) * 7), 6 + (r * 3), 4 + (((r + 1) % 2) * 7), ink);
                    }
                    break;
                case "smoke":
                    Circle(6, 8, 4f, Art.Hex("8a8aa0"), true); Circle(10, 9, 4f, Art.Hex("6a6a80"), true);
                    Circle(8, 5, 3f, Art.Hex("a0a0b8"), true); break;
                case "lotus":
                    for (var s = 0; s < 6; s++)
                    {
                        // Six spokes 60 degrees apart, length 6, alternating accent and ink.
                        float ang = s * Mathf.PI / 3f;
                        Line(8, 8, 8 + Mathf.RoundToInt(Mathf.Cos(ang) * 6), 8 + Mathf.RoundToInt(Mathf.Sin(ang) * 6), (s % 2 == 0) ? a : ink);
                    }
                    break;
                case "parry":
                    Line(2, 13, 13, 2, ink); Line(2, 2, 13, 13, a); Circle(8, 8, 2f, ink, true); break;
                case "bolt":
                    Circle(9, 9, 3f, a, true); Circle(9, 9, 1.5f, ink, true);
                    Line(2, 2, 6, 6, dk); Line(3, 1, 7, 5, dk); break;
                case "weave":
                    Circle(5, 10, 3f, Elements.Color(Element.Fire), true);
                    Circle(11, 10, 3f, Elements.Color(Element.Water), true);
                    Circle(8, 5, 3f, Elements.Color(Element.Frost), true);
                    Circle(8, 8, 1.5f, ink, true); break;
                case "mist":
                    Circle(8, 8, 5f, a, false); Circle(8, 8, 2f, ink, false); Dot(3, 3, ink); Dot(13, 12, ink); break;
                case "flame":
                    Circle(8, 6, 4f, Art.Hex("ff7a2a"), true); Circle(8, 7, 2.5f, Art.Hex("ffd24a"), true);
                    Line(8, 1, 8, 4, Art.Hex("ff7a2a")); Circle(8, 7, 1f, ink, true); break;
                case "drop":
                    Circle(8, 6, 4f, Art.Hex("3aa8ff"), true);
                    Line(8, 14, 5, 9, Art.Hex("3aa8ff")); Line(8, 14, 11, 9, Art.Hex("3aa8ff"));
                    Fill(7, 10, 9, 12, Art.Hex("3aa8ff")); Dot(6, 5, ink); break;
                case "snow":
                    Line(8, 1, 8, 14, Art.Hex("bff0ff")); Line(2, 4, 14, 11, Art.Hex("bff0ff"));
                    Line(2, 11, 14, 4, Art.Hex("bff0ff")); Circle(8, 8, 1f, ink, true); break;
                case "leap":
                    Line(2, 13, 6, 4, a); Line(6, 4, 10, 4, a); Line(10, 4, 13, 13, a);
                    Fill(4, 13, 12, 14, ink); Dot(13, 13, ink); break;
                case "berserk":
                    Circle(8, 8, 5f, Art.Hex("e0361a"), true); Circle(8, 8, 3f, Art.Hex("ffb04a"), true);
                    Line(5, 6, 7, 7, Color.black); Line(11, 6, 9, 7, Color.black); Line(6, 11, 10, 11, Color.black); break;
                case "lunge":
                    Arrow(1, 8, 14, 8, dk, ink); Line(1, 6, 10, 6, a); Line(1, 10, 10, 10, a); break;
                case "clone":
                    Circle(5, 7, 2f, ink, true); Fill(4, 9, 6, 14, ink);
                    Circle(11, 7, 2f, a, true); Fill(10, 9, 12, 14, a); break;
                case "mark":
                    Circle(8, 8, 6f, a, false); Line(4, 4, 12, 12, ink); Line(12, 4, 4, 12, ink); Circle(8, 8, 1.5f, a, true); break;
                case "wall":
                    for (var u = 0; u < 5; u++)
                    {
                        Line(2 + (u * 3), 14, 3 + (u * 3), 3 + ((u % 2) * 3), Art.Hex("bff0ff"));
                    }
                    Line(1, 14, 14, 14, ink); break;
                case "sun":
                    Circle(8, 6, 3f, Art.Hex("ffe08a"), true); Fill(7, 9, 9, 15, Art.Hex("fff0b0"));
                    for (var v = 0; v < 8; v++)
                    {
                        float ang = v * Mathf.PI / 4f;
                        Dot(8 + Mathf.RoundToInt(Mathf.Cos(ang) * 5), 6 + Mathf.RoundToInt(Mathf.Sin(ang) * 5), ink);
                    }
                    break;
                case "spirits":
                    Circle(5, 9, 2.5f, Art.Hex("ff7a2a"), true); Circle(11, 6, 2.5f, Art.Hex("ff7a2a"), true);
                    Dot(5, 9, ink); Dot(11, 6, ink); break;
                case "invoke":
                    Circle(8, 8, 6f, a, false);
                    Circle(5, 6, 1.5f, Elements.Color(Element.Frost), true);
                    Circle(11, 6, 1.5f, Elements.Color(Element.Water), true);
                    Circle(8, 11, 1.5f, Elements.Color(Element.Fire), true); break;
                case "ward":
                    Fill(4, 2, 11, 13, Art.Hex("f0d890"));
                    Line(6, 4, 9, 4, Art.Hex("b03a2a")); Line(7, 6, 8, 11, Art.Hex("b03a2a")); Line(5, 8, 10, 8, Art.Hex("b03a2a")); break;
                case "scythe":
                    Line(3, 14, 10, 2, wood); Line(4, 14, 11, 2, dk);
                    for (var x = 0; x < 9; x++)
                    {
                        // Nine dots along an ellipse with radii 7 and 3, swept from 0.2 to 2.5
                        // radians, form the curved blade.
                        float ang = Mathf.Lerp(0.2f, 2.5f, x / 8f);
                        Dot(10 - Mathf.RoundToInt(Mathf.Cos(ang) * 7), 2 + Mathf.RoundToInt(Mathf.Sin(ang) * 3), ink);
                    }
                    Line(3, 2, 9, 1, a); Dot(10, 2, a);
                    break;
                case "chain":
                    for (var z = 0; z < 5; z++) Circle(3 + Mathf.RoundToInt(z * 2.5f), 12 - Mathf.RoundToInt(z * 2.5f), 1.4f, (z % 2 == 0) ? ink : a, false);
                    Circle(14, 1, 1.2f, a, true); break;
                case "phase":
                    for (var aa = 0; aa < 3; aa++) { Dot(2 + (aa * 2), 8 + (aa % 2), a); Dot(2 + (aa * 2), 11, dk); }
                    Circle(10, 6, 2.5f, ink, true); Fill(8, 8, 12, 13, ink);
                    // Clearing two bottom pixels of the filled body splits it into legs, since
                    // glyphAt treats clear pixels as background.
                    Dot(9, 13, Color.clear); Dot(11, 13, Color.clear); break;
                case "raise":
                    Line(1, 13, 14, 13, dk); Line(1, 14, 14, 14, wood);
                    Circle(8, 7, 2.5f, a, true); Fill(6, 9, 10, 12, a);
                    Dot(7, 7, ink); Dot(9, 7, ink);
                    Line(8, 1, 8, 3, ink); Line(6, 3, 8, 1, ink); Line(10, 3, 8, 1, ink); break;
                case "shift":
                    Circle(4, 6, 2f, ink, true); Fill(3, 8, 5, 13, ink);
                    Arrow(6, 8, 10, 8, a, a);
                    Circle(12, 7, 3f, a, true); Dot(11, 6, ink); Dot(13, 6, ink);
                    Line(10, 3, 11, 5, a); Line(14, 3, 13, 5, a); break;
                case "requiem":
                    Fill(2, 6, 5, 11, dk); Fill(3, 7, 4, 10, a); Line(2, 5, 5, 5, wood);
                    for (var ab = 0; ab < 3; ab++)
                    {
                        Circle(8 + Mathf.RoundToInt(ab * 2.5f), 4 + Mathf.RoundToInt(ab * 3.5f), 1.6f, (ab == 1) ? ink : a, true);
                        Line(6 + (ab * 2), 4 + (ab * 3), 8 + (ab * 2), 4 + (ab * 3), dk);
                    }
                    break;
                case "soulward":
                    Circle(8, 8, 6f, a, false); Circle(8, 8, 5f, dk, false);
                    Circle(8, 9, 2.5f, a, true); Line(8, 3, 8, 6, ink); Dot(8, 9, ink); break;
                default: Circle(8, 8, 5f, a, true); break;
            }
            // Every ability fallback, including the default disc, ends on the accent-tinted badge.
            return Composite(accent);
        }
        /// <summary>
        /// Tries sources in a fixed order: ItemIconForge16, then the tinted authored template, then
        /// the procedural cache, then a new drawing that is stored in that cache.
        /// </summary>
        public static Texture2D Item(Item it, PlayerClass cls)
        {
            Texture2D forgeArt = ItemIconForge16.Get(it, cls);
            if (forgeArt != null)
                return forgeArt;
            Color dye = it.dye;
            // This compares enum numbers, so Helm through Boots must be a contiguous run of Slot
            // values. In that run, tier 2 and higher blends the dye 70 percent toward steel before
            // tinting. The procedural path below reads it.dye directly and applies its own tier
            // rules.
            if (it.tier >= 2 && (int)it.slot >= (int)Jalsafen.Slot.Helm && (int)it.slot <= (int)Jalsafen.Slot.Boots)
                dye = Color.Lerp(equipmentSteel, dye, 0.3f);
            // The dye marks take the adjusted dye and the rarity marks take the item's Color.
            Texture2D authored = Authored(itemKeys[(((int)it.slot) * classKeys.Length) + (int)cls], dye, it.Color);
            if (authored != null)
                return authored;
            // Procedural icons are cached per combination of these fields, so items that differ in
            // any listed field get separate textures.
            string key = it.slot + "|" + cls + "|" + it.tier + "|" + it.dye + "|" + it.rarity + "|" + it.power;
            if (itemCache.TryGetValue(key, out var cached))
                return cached;
            px = new Color[256];
            // Lightened and darkened versions of the dye give the body and shadow tones.
            Color metal = Color.Lerp(it.dye, Color.white, 0.3f), dk = Color.Lerp(it.dye, Color.black, 0.35f);
            Color a = it.Color; // rarity accent
            Color ink = Art.Hex("f4eee0"), steel = Color.Lerp(Art.Hex("d8dde6"), it.dye, 0.3f),
                  wood = Color.Lerp(Art.Hex("b07a4a"), it.dye, 0.3f);
            switch (it.slot)
            {
                case Jalsafen.Slot.Weapon:
                    // Weapon and offhand pick a shape by class. The final else takes any class not
                    // named, which among classKeys leaves taoist.
                    if (cls == PlayerClass.Ranger) // curved bow + arrow
                    {
                        for (var i = 0; i < 20; i++)
                        {
                            // Twenty points from -1.2 to 1.2 radians on a radius-6 arc are drawn
                            // in two adjacent columns, making the bow limb two pixels thick.
                            float ang = Mathf.Lerp(-1.2f, 1.2f, i / 19f);
                            Dot(5 + Mathf.RoundToInt(Mathf.Cos(ang) * 6), 8 + Mathf.RoundToInt(Mathf.Sin(ang) * 6), wood);
                            Dot(6 + Mathf.RoundToInt(Mathf.Cos(ang) * 6), 8 + Mathf.RoundToInt(Mathf.Sin(ang) * 6), wood);
                        }
                        Line(7, 2, 7, 14, ink); Dot(11, 8, a); Dot(11, 9, a);
                    }
                    else if (cls == PlayerClass.Warrior) // greatsword
                    {
                        Line(4, 4, 13, 13, steel); Line(5, 4, 13, 12, steel);
                        Line(4, 5, 12, 13, Color.Lerp(steel, Color.white, 0.4f));
                        Line(2, 7, 7, 2, metal); Line(1, 3, 3, 1, dk); Dot(5, 5, a);
                    }
                    else if (cls == PlayerClass.Duelist) // twin daggers
                    {
                        Line(3, 3, 11, 11, steel); Line(13, 3, 5, 11, steel);
                        Line(1, 13, 3, 11, metal); Line(15, 13, 13, 11, metal); Dot(8, 7, a);
                    }
                    else if (cls == PlayerClass.Soulreaper) // scythe
                    {
                        Line(4, 14, 11, 1, dk); Line(5, 14, 12, 1, wood);
                        for (var i = 0; i < 14; i++)
                        {
                            float ang = Mathf.Lerp(0.15f, 2.4f, i / 13f);
                            Dot(11 - Mathf.RoundToInt(Mathf.Cos(ang) * 8), 1 + Mathf.RoundToInt(Mathf.Sin(ang) * 3.2f), steel);
                        }
                        Line(4, 2, 10, 1, Color.Lerp(steel, Color.white, 0.5f));
                        Dot(11, 2, a); Dot(12, 2, a);
                    }
                    else if (cls == PlayerClass.Awakened) // one pure curved blade
                    {
                        for (var i = 0; i < 11; i++)
                        {
                            // The blade climbs one row per column, and from i = 5 on it drops one
                            // extra row, bending it. The shading dot below fills the one-row gap
                            // at that bend.
                            int x = 3 + i, y = 12 - i - (i >= 5 ? 1 : 0);
                            Dot(x, y, steel); Dot(x + 1, y, Color.Lerp(steel, Color.white, 0.45f));
                            if (i > 1 && i < 10) Dot(x, y + 1, Color.Lerp(steel, dk, 0.5f));
                        }
                        Line(1, 10, 5, 14, Art.Hex("f1b24a")); Line(1, 15, 3, 13, dk); Line(0, 15, 2, 13, metal);
                        Dot(7, 9, a); Dot(9, 7, a); Dot(11, 5, a);
                    }
                    else // mage wand + focus gem
                    {
                        Line(3, 1, 11, 13, wood); Line(4, 1, 12, 13, wood);
                        Circle(12, 13, 2.2f, a, true); Dot(12, 14, ink);
                    }
                    break;
                case Jalsafen.Slot.Offhand:
                    if (cls == PlayerClass.Warrior) // shield
                    {
                        for (var y = 2; y < 15; y++)
                        {
                            // Width stays 6 up to row 8, then narrows by one per row, down to a
                            // single-width point at row 14.
                            int w = y < 9 ? 6 : 6 - (y - 9);
                            Line(8 - w, y, 7 + w, y, (y % 4 == 0) ? dk : metal);
                        }
                        Line(7, 4, 7, 13, steel); Line(3, 10, 12, 10, steel); Circle(7, 10, 1.4f, a, true);
                    }
                    else if (cls == PlayerClass.Ranger) // quiver
                    {
                        Fill(5, 1, 10, 11, metal); Fill(5, 1, 10, 2, dk);
                        for (var i = 0; i < 3; i++) { Line(6 + (i * 2), 11, 6 + (i * 2), 14, wood); Dot(6 + (i * 2), 15, a); }
                    }
                    else if (cls == PlayerClass.Duelist) // parrying blade
                    {
                        Line(4, 4, 12, 12, steel); Line(5, 4, 12, 11, steel);
                        Line(2, 2, 4, 4, metal); Fill(1, 4, 5, 5, dk); Dot(8, 8, a);
                    }
                    else if (cls == PlayerClass.Soulreaper) // reaping mask
                    {
                        Circle(8, 2, 1.4f, steel, false);
                        Fill(5, 4, 11, 5, dk); Fill(5, 12, 11, 13, dk);
                        Line(5, 5, 5, 12, steel); Line(11, 5, 11, 12, steel);
                        Line(8, 5, 8, 12, Color.Lerp(steel, dk, 0.5f));
                        Fill(6, 6, 7, 11, a); Fill(9, 6, 10, 11, a); Dot(6, 8, ink); Dot(9, 9, ink);
                    }
                    else if (cls == PlayerClass.Awakened) // resonance focus
                    {
                        Fill(4, 3, 11, 12, metal); Fill(4, 3, 11, 4, dk); Fill(4, 11, 11, 12, dk);
                        Line(4, 6, 11, 6, wood); Line(4, 9, 11, 9, wood);
                        Line(5, 3, 5, 12, Color.Lerp(metal, Color.white, 0.35f));
                        Fill(6, 13, 9, 14, steel); Dot(7, 7, a); Dot(8, 7, a); Dot(7, 8, ink); Dot(8, 8, a);
                    }
                    else // wand wrap (taoist)
                    {
                        Circle(8, 8, 5f, a, true); Circle(8, 8, 3f, Color.Lerp(a, Color.white, 0.5f), true);
                        Dot(7, 10, ink); Fill(2, 2, 3, 5, Art.Hex("f0d890")); Fill(12, 10, 13, 13, Art.Hex("f0d890"));
                    }
                    break;
                case Jalsafen.Slot.Helm:
                    // Tier sets the material: tier 2 and higher uses steel for the shell, and tier
                    // 3 and higher adds rarity-coloured cheek guards and studs.
                    for (var y = 4; y < 12; y++) Line(3, y, 12, y, (it.tier >= 2) ? steel : metal);
                    for (var x = 4; x < 12; x++) Dot(x, 12, (it.tier >= 2) ? steel : metal);
                    Line(5, 13, 10, 13, (it.tier >= 2) ? steel : metal);
                    Line(5, 7, 10, 7, Art.Hex("120e18"));
                    if (it.tier >= 3) { Line(2, 11, 2, 15, a); Line(13, 11, 13, 15, a); Dot(7, 10, a); Dot(8, 10, a); }
                    break;
                case Jalsafen.Slot.Chest:
                    for (var y = 2; y < 13; y++) Line(4, y, 11, y, (it.tier >= 2) ? steel : metal);
                    Fill(1, 9, 3, 12, dk); Fill(12, 9, 14, 12, dk);
                    // The clear line cuts a gap at the hem, and the dark line draws a centre seam.
                    Line(6, 12, 9, 12, Color.clear); Line(7, 3, 8, 10, dk);
                    Dot(7, 9, a); Dot(8, 9, a);
                    break;
                case Jalsafen.Slot.Gloves:
                    for (var y = 2; y < 10; y++) Line(4, y, 10, y, (it.tier >= 2) ? steel : metal);
                    for (var i = 0; i < 4; i++) Line(4 + (i * 2), 10, 4 + (i * 2), 13, (it.tier >= 2) ? steel : metal);
                    Line(11, 7, 13, 9, metal);
                    Line(4, 2, 10, 2, a);
                    break;
                case Jalsafen.Slot.Boots:
                    for (var y = 4; y < 14; y++) Line(4, y, 8, y, (it.tier >= 2) ? steel : metal);
                    for (var y = 2; y < 5; y++) Line(4, y, 12, y, dk);
                    Line(4, 13, 8, 13, a);
                    break;
                case Jalsafen.Slot.Ring:
                    // Ring and amulet use fixed gold tones, so only the gem follows rarity.
                    Circle(8, 7, 4.5f, Art.Hex("ffd34a"), false); Circle(8, 7, 3.6f, Art.Hex("c8a030"), false);
                    Circle(8, 12, 2f, a, true); Dot(7, 13, ink);
                    break;
                // Catches Amulet and any other slot value not listed above.
                default: // amulet
                    Line(3, 14, 8, 7, Art.Hex("ffd34a")); Line(13, 14, 8, 7, Art.Hex("ffd34a"));
                    Circle(8, 5, 2.5f, a, true); Dot(7, 6, ink);
                    break;
            }
            // The rarity colour tints the badge bowl. The finished texture is stored under the
            // field key so later identical items reuse it.
            Texture2D tex = Composite(a);
            itemCache[key] = tex;
            return tex;
        }
        /// <summary>
        /// Draws white silhouettes on transparency with no badge, unlike Ability and Item. These
        /// shapes are drawn with y growing downward and flipped before upload.
        /// </summary>
        public static Texture2D Slot(Slot s)
        {
            Texture2D authored = ArtAssets.Texture(emptyKeys[(int)s]);
            if (authored != null)
                return authored;
            px = new Color[256];
            for (var i = 0; i < 256; i++) px[i] = Color.clear;
            Color d = Color.white;
            switch (s)
            {
                case Jalsafen.Slot.Weapon: Line(2, 2, 13, 13, d); Line(3, 2, 13, 12, d); Line(1, 10, 5, 14, d); break;
                case Jalsafen.Slot.Offhand:
                    for (var y = 2; y < 14; y++) { int w = y < 8 ? 5 : 5 - (y - 8); Line(8 - w, y, 7 + w, y, d); }
                    break;
                case Jalsafen.Slot.Helm:
                    for (var y = 6; y < 13; y++) Line(3, y, 12, y, d);
                    for (var x = 4; x < 12; x++) Dot(x, 5, d);
                    Line(5, 4, 10, 4, d); Line(6, 3, 9, 3, d); Line(6, 9, 9, 9, Color.clear);
                    Line(7, 9, 7, 12, Color.clear); break;
                case Jalsafen.Slot.Chest:
                    for (var y = 3; y < 14; y++) Line(4, y, 11, y, d);
                    Line(1, 3, 3, 8, d); Line(14, 3, 12, 8, d); Line(6, 3, 9, 3, Color.clear); break;
                case Jalsafen.Slot.Gloves:
                    for (var y = 6; y < 14; y++) Line(4, y, 10, y, d);
                    for (var i = 0; i < 4; i++) Line(4 + (i * 2), 2, 4 + (i * 2), 6, d);
                    Line(11, 8, 13, 6, d); break;
                case Jalsafen.Slot.Boots:
                    for (var y = 2; y < 12; y++) Line(5, y, 9, y, d);
                    for (var y = 11; y < 14; y++) Line(5, y, 13, y, d); break;
                case Jalsafen.Slot.Ring:
                    for (var i = 0; i < 32; i++)
                    {
                        float ang = (i / 32f) * Mathf.PI * 2;
                        Dot(8 + Mathf.RoundToInt(Mathf.Cos(ang) * 5), 7 + Mathf.RoundToInt(Mathf.Sin(ang) * 5), d);
                    }
                    Line(7, 13, 9, 13, d); Line(6, 14, 10, 14, d); break;
                case Jalsafen.Slot.Amulet:
                    Line(3, 14, 8, 6, d); Line(13, 14, 8, 6, d);
                    // Half-width 3 - |y - 3| for rows 1 to 5 gives widths 1, 2, 3, 2, 1, a small
                    // diamond pendant.
                    for (var y = 1; y < 6; y++) Line(8 - (3 - Mathf.Abs(y - 3)), y, 8 + (3 - Mathf.Abs(y - 3)), y, d);
                    break;
            }
            // Vertically flip so drawing maps naturally to screen orientation.
            var flipped = new Color[256];
            // Row y moves to row 15 - y. A point drawn at y = 2 ends in row 13, near the top of
            // the texture, because Unity's row 0 is the bottom.
            for (var y = 0; y < 16; y++)
                for (var x = 0; x < 16; x++)
                    flipped[x + ((15 - y) * 16)] = px[x + (y * 16)];
            px = flipped;
            return Make();
        }
        /// <summary>
        /// Value-type cache key for recoloured templates. Colours are stored packed so equality is
        /// exact and cheap.
        /// </summary>
        struct ArtworkKey : System.IEquatable<ArtworkKey>
        {
            public string asset;
            public uint dye;
            public uint rarity;
            /// <summary>
            /// String == compares contents, and two null asset names count as equal.
            /// </summary>
            public bool Equals(ArtworkKey other) { return asset == other.asset && dye == other.dye && rarity == other.rarity; }
            public override bool Equals(object other) { return other is ArtworkKey key && Equals(key); }
            /// <summary>
            /// Multiplication binds tighter than XOR, so this computes ((hash * 397) ^ dye) * 397 ^
            /// rarity. The uint-to-int casts and the products wrap silently in the default
            /// unchecked context.
            /// </summary>
            public override int GetHashCode() { return (((asset == null ? 0 : asset.GetHashCode()) * 397) ^ (int)dye) * 397 ^ (int)rarity; }
        }
    }
}
