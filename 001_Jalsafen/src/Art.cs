/*
 * Builds pixel-art textures in code from a deterministic integer hash and tileable value noise,
 * then wraps them in cached URP materials and creates simple mesh GameObjects. Tex is the entry
 * point for textures: it checks its cache, then asks ArtAssets, then calls Build. Build tries
 * GroundTex for ids starting "g_", then its own catalogue, then AmberArt, LodeKit, ElyKit and
 * ElysiumArt in that order, and finally falls back to a white texture. Every generated texture
 * goes through MakeTex, whose per-texel closures mix Fbm, ValueNoise and Hash and quantise the
 * result to a palette with Pal's Bayer dither. Mat, UnlitMat and GlowMat share one material cache
 * keyed by their arguments. Metal, the shader properties and the reflection cubemap are static
 * state that is built lazily on first use.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Jalsafen
{
    /// <summary>
    /// DrariRa's procedural textures, materials and mesh helpers for Unity URP.
    /// Uses ordered dithering and point-filtered textures.
    /// </summary>
    public static class Art
    {
        /// <summary>
        /// Also serves as the finest Fbm cell size in every ground texture, the grout spacing in
        /// g_gold and the edge length of the reflection cubemap faces.
        /// </summary>
        public const int TexelsPerUnit = 16;
        /// <summary>
        /// Keyed by texture id. Tex also stores the white fallback under an unknown id, so Build
        /// runs and its warning is logged only once per unknown id.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> texCache = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Shared by Mat, UnlitMat and GlowMat. Their key prefixes "L|", "U|" and "G|" keep lit,
        /// unlit and glow materials with the same texture and colour from colliding.
        /// </summary>
        private static readonly Dictionary<string, Material> matCache = new Dictionary<string, Material>();

        // ------------------------------------------------------------------
        // Noise / dither helpers
        // ------------------------------------------------------------------
        private static readonly float[] bayer =
        {
             0, 8, 2,10,12, 4,14, 6, 3,11, 1, 9,15, 7,13, 5,
        };

        /// <summary>Ordered-dither threshold, -0.5..0.5.</summary>
        public static float Bayer(int x, int y) => bayer[(x & 3) + (y & 3) * 4] / 16f - 0.5f;

        /// <summary>Deterministic 0..1 hash.</summary>
        public static float Hash(int x, int y, int seed)
        {
            // The int products wrap around on overflow. The large odd multipliers scatter
            // neighbouring x, y and seed values across the whole int range.
            int h = (x * 374761393) + (y * 668265263) + seed * 1442695040;
            // The xor with a right-shifted copy folds high bits into low bits before a second
            // multiply mixes them again. `>>` on int is an arithmetic shift, so sign bits are
            // copied in.
            h = (h ^ (h >> 13)) * 1274126177;
            // Clearing the sign bit leaves h in 0..2147483647.
            h = (h ^ (h >> 16)) & 0x7fffffff;
            // The result is in 0..1 and can reach exactly 1, which is why callers that index
            // arrays scale by slightly less than the array length.
            return h / 2147483647f;
        }

        /// <summary>
        /// Remainder that is never negative: Mod(-1, 4) is 3, where `%` alone gives -1. The noise
        /// lattice wraps with it, so negative coordinates tile the same way as positive ones. An m
        /// of zero throws.
        /// </summary>
        private static int Mod(int a, int m) { int r = a % m; return r < 0 ? r + m : r; }

        /// <summary>Tileable smoothed value noise in 0..1; periodY, if given, is the period in y.</summary>
        public static float ValueNoise(float x, float y, int seed, int period, int periodY = 0)
        {
            // FloorToInt rather than a cast, so negative inputs round down: x = -0.25 gives xi =
            // -1 and tx = 0.75, keeping tx in 0..1.
            int xi = Mathf.FloorToInt(x), yi = Mathf.FloorToInt(y);
            float tx = x - xi, ty = y - yi;
            // Smoothstep 3t² - 2t³ makes the slope zero at lattice points, which hides the grid.
            // tx 0.25 becomes 0.15625, and 0.5 stays 0.5.
            tx = tx * tx * (3 - 2 * tx);
            ty = ty * ty * (3 - 2 * ty);
            // Wrapping the lattice indices makes the noise repeat every `period` units. With
            // period 8 and xi = 7, ix0 is 7 and ix1 wraps to 0, so the right edge blends back into
            // column 0.
            int ix0 = Mod(xi, period), ix1 = Mod(xi + 1, period);
            // A periodY of 0 means the same period on both axes. It must be resolved here, before
            // the y indices are wrapped.
            if (periodY == 0) periodY = period;
            int iy0 = Mod(yi, periodY), iy1 = Mod(yi + 1, periodY);
            float v00 = Hash(ix0, iy0, seed), v10 = Hash(ix1, iy0, seed);
            float v01 = Hash(ix0, iy1, seed), v11 = Hash(ix1, iy1, seed);
            // Bilinear blend of the four corner hashes. Because this is a weighted average of
            // values in 0..1, the result also stays in 0..1.
            return Mathf.Lerp(Mathf.Lerp(v00, v10, tx), Mathf.Lerp(v01, v11, tx), ty);
        }

        /// <summary>Tileable fBm.</summary>
        public static float Fbm(int x, int y, int seed, int size, int cell, int octaves)
        {
            // max accumulates the amplitudes actually used, so the sum can be normalised back to
            // 0..1.
            float v = 0, amp = 1, max = 0;
            // cell halves by integer division each octave, and the loop stops once it falls below
            // 2. For example, cell 16 with 3 octaves samples cells 16, 8 and 4. A starting cell of
            // 3 runs once, since 3 / 2 is 1.
            for (int o = 0; o < octaves && cell >= 2; o++)
            {
                // Sampling at x/cell with period size/cell makes each octave repeat after `size`
                // texels when cell divides size evenly. The seed offset of o*17 gives each octave
                // its own lattice.
                v += ValueNoise(x / (float)cell, y / (float)cell, seed + o * 17, size / cell) * amp;
                // Each finer octave gets half the weight. For cell 128 with 2 octaves the
                // amplitudes are 1 and 0.5, so max ends at 1.5.
                max += amp; cell /= 2; amp *= 0.5f;
            }
            // Dividing by max keeps the sum in 0..1. With zero octaves, or a starting cell below
            // 2, no octave runs and the result is 0 rather than a division by zero.
            return max > 0 ? v / max : 0;
        }

        /// <summary>
        /// Parses "rrggbb" colour text, with or without a leading '#', and memoises the parsed
        /// colours because the texture closures call it per texel.
        /// </summary>
        public static Color Hex(string hex)
        {
            // Texture closures call this once per texel with constant strings, so the lookup saves
            // reparsing the same text tens of thousands of times.
            if (hex != null && hexCache.TryGetValue(hex, out Color cached)) return cached;
            // ColorUtility expects a leading '#' for hex input, so one is prefixed when missing.
            ColorUtility.TryParseHtmlString(hex.StartsWith("#") ? hex : "#" + hex, out Color c);
            // The 4096-entry cap bounds the memo. Once it is full, new strings are still parsed
            // but no longer stored.
            if (hexCache.Count < 4096) hexCache[hex] = c;
            return c;
        }
        /// <summary>
        /// Static field initialisers all run before Hex can execute, so declaring this after its
        /// use is harmless.
        /// </summary>
        private static readonly Dictionary<string, Color> hexCache = new Dictionary<string, Color>();

        /// <summary>
        /// Turns a 0..1 value into one palette entry, adding an ordered-dither offset first. Smooth
        /// gradients therefore break into patterned bands instead of hard steps.
        /// </summary>
        private static Color Pal(Color[] pal, float v, int x, int y, float dither = 0.18f)
        {
            // Bayer returns -0.5 up to 0.4375 in steps of 1/16, so a dither of 0.18 shifts v by at
            // most about ±0.09 before clamping.
            v = Mathf.Clamp01(v + Bayer(x, y) * dither);
            // Example with five colours and v = 0.5: at (0,0) the Bayer term is -0.5, giving 0.41
            // and floor(2.05) = 2. At (1,0) it is 0, giving floor(2.5) = 2. A v of 1 gives 5,
            // which is clamped to 4.
            int idx = Mathf.Clamp(Mathf.FloorToInt(v * pal.Length), 0, pal.Length - 1);
            return pal[idx];
        }

        // ------------------------------------------------------------------
        // Texturing base (dithered, unfiltered, repeat)
        // ------------------------------------------------------------------
        public static Texture2D MakeTex(string name, int w, int h, System.Func<int, int, Color> f, bool clamp = false)
        {
            // No mipmaps are created, so the texels stay crisp at every distance.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = name };
            // Point filtering keeps hard texel edges.
            tex.filterMode = FilterMode.Point;
            // Repeat lets surface textures tile. Clamp is used for effect sprites so their
            // transparent border does not pick up the opposite edge.
            tex.wrapMode = clamp ? TextureWrapMode.Clamp : TextureWrapMode.Repeat;
            // Row-major buffer indexed x + y*w. SetPixels treats the first row as the bottom of
            // the image, so y = 0 is the bottom edge.
            var px = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    px[x + y * w] = f(x, y);
            // SetPixels needs an array of exactly w*h colours, which is how the buffer was sized.
            tex.SetPixels(px);
            // Apply uploads the pixels to the GPU. Without it, the texture would not show the
            // generated data.
            tex.Apply();
            return tex;
        }

        /// <summary>Large tileable ground textures for the terrain roles.</summary>
        private static Texture2D GroundTex(string id)
        {
            // Every case builds a 256x256 texture whose Fbm calls pass size 256, so the octaves
            // with cells that divide 256 tile seamlessly. An unrecognised id returns null so Build
            // can keep looking.
            switch (id)
            {
            case "g_grass":
            {
                // The two base palettes, chosen per texel by the scrub test below. flowers is
                // indexed 0..3 further down.
                var lush = new[] { Hex("2f6b3a"), Hex("3c8044"), Hex("4d9a4c"), Hex("62ad55"), Hex("7dc263") };
                var dry = new[] { Hex("4a6a34"), Hex("5d7f3e"), Hex("74944a"), Hex("8ca856"), Hex("a6bb68") };
                var flowers = new[] { Hex("f2e27a"), Hex("e8f0ff"), Hex("c8a0ff"), Hex("ff9ab8") };
                return MakeTex(id, 256, 256, (x, y) =>
                {
                    // Three scales of noise: broad sets large tonal patches, biome decides scrub
                    // regions, and detail adds texel-level texture at 16-texel cells.
                    float broad = Fbm(x, y, 301, 256, 128, 2);
                    float biome = Fbm(x, y, 302, 256, 64, 3);
                    float detail = Fbm(x, y, 303, 256, TexelsPerUnit, 3);
                    // The Bayer term, at up to ±0.05, dithers the 0.6 threshold, so lush/scrub
                    // borders become a stippled fringe rather than a smooth contour.
                    bool scrub = biome + Bayer(x, y) * 0.1f > 0.6f;
                    // The weights give at most 0.98 before dither. The constant 0.03 lifts the
                    // darkest results a little off index 0.
                    Color c = Pal(scrub ? dry : lush, detail * 0.55f + broad * 0.4f + 0.03f, x, y, 0.2f);
                    // One hash drives both speckle kinds. Above 0.95 (about 5%) takes the
                    // brightest entry of the current palette; below 0.035 takes the darkest lush
                    // entry, even in scrub.
                    float r = Hash(x, y, 11);
                    if (r > 0.95f) c = (scrub ? dry : lush)[4]; else if (r < 0.035f) c = lush[0];
                    // Flowers appear only inside patches where a 32-cell noise exceeds 0.7, and
                    // there only on about 7% of texels.
                    if (Fbm(x, y, 304, 256, 32, 1) > 0.7f && Hash(x, y, 91) > 0.93f)
                        c = flowers[(int)(Hash(x / 24, y / 24, 92) * 3.99f)];
                    // Rare stones appear only deep inside scrub, where biome clears 0.72, on about
                    // 1.5% of those texels.
                    if (scrub && biome > 0.72f && Hash(x, y, 93) > 0.985f) c = Hex("a8a090");
                    return c;
                });
            }
            case "g_grassdark":
            {
                var pal = new[] { Hex("1f4a33"), Hex("29603a"), Hex("347443"), Hex("43874b"), Hex("559a55") };
                var moss = new[] { Hex("2a4a2a"), Hex("365a30"), Hex("44703a"), Hex("588448") };
                return MakeTex(id, 256, 256, (x, y) =>
                {
                    float broad = Fbm(x, y, 311, 256, 128, 2), detail = Fbm(x, y, 312, 256, TexelsPerUnit, 3);
                    // Same dithered-threshold patch selection as g_grass, here switching to the
                    // moss palette above 0.62.
                    var use = (Fbm(x, y, 313, 256, 64, 2) + Bayer(x, y) * 0.1f > 0.62f) ? moss : pal;
                    // The Hash term adds per-texel grain of up to 0.1 on top of the broad and
                    // detail mix.
                    Color c = Pal(use, detail * 0.5f + broad * 0.4f + Hash(x, y, 2) * 0.1f, x, y, 0.18f);
                    // About 3% of texels take the brightest base entry regardless of the moss
                    // choice.
                    if (Hash(x, y, 314) > 0.97f) c = pal[4];
                    // Pale specks appear only inside high 32-cell noise patches, and on about 5%
                    // of texels there.
                    if (Fbm(x, y, 315, 256, 32, 1) > 0.74f && Hash(x, y, 316) > 0.95f) c = Hex("d8e0a0");
                    return c;
                });
            }
            case "g_snow":
            {
                var pal = new[] { Hex("aebbd4"), Hex("c2cfe6"), Hex("d6e1f2"), Hex("e8eff9"), Hex("f6f9fe") };
                return MakeTex(id, 256, 256, (x, y) =>
                {
                    // drift gives the large drifts and detail the fine surface.
                    float drift = Fbm(x, y, 321, 256, 128, 2), detail = Fbm(x, y, 322, 256, TexelsPerUnit, 3);
                    // Sampling x at 1/32 and y at 1/4 stretches the noise along x, giving long
                    // wind streaks; periods 8 and 64 match 256/32 columns and 256/4 rows.
                    float wind = ValueNoise(x / 32f, y / 4f, 323, 8, 64) * 0.5f;
                    // wind has already been halved, so it adds at most 0.15. Together the terms
                    // reach about 0.95 before dither.
                    Color c = Pal(pal, drift * 0.5f + detail * 0.3f + wind * 0.3f, x, y, 0.2f);
                    // Roughly 1.2% of texels become pure white sparkles.
                    if (Hash(x, y, 324) > 0.988f) c = Color.white;
                    // Darker flecks are checked last, so they override sparkles where both hit.
                    if (Fbm(x, y, 325, 256, 32, 1) > 0.76f && Hash(x, y, 326) > 0.96f) c = Hex("8a98b0");
                    return c;
                });
            }
            case "g_ash":
            {
                var pal = new[] { Hex("241f21"), Hex("322a2d"), Hex("42383b"), Hex("54484a"), Hex("665658") };
                return MakeTex(id, 256, 256, (x, y) =>
                {
                    float broad = Fbm(x, y, 331, 256, 128, 2), detail = Fbm(x, y, 332, 256, TexelsPerUnit, 3);
                    // broad dominates the tone, and the 0.15 hash term adds fine grit.
                    Color c = Pal(pal, broad * 0.5f + detail * 0.35f + Hash(x, y, 333) * 0.15f, x, y, 0.18f);
                    // Embers appear only in patches where a 64-cell noise exceeds 0.68, on about
                    // 2.5% of texels there, split evenly between two colours by a third hash.
                    if (Fbm(x, y, 334, 256, 64, 2) > 0.68f && Hash(x, y, 335) > 0.975f) c = Hash(x, y, 336) > 0.5f ? Hex("ff7a2a") : Hex("ffb24a");
                    // Checked after the embers, so the rare pale stones win where both hit.
                    if (Hash(x, y, 337) > 0.992f) c = Hex("8a7a74");
                    return c;
                });
            }
            case "g_glass":
            {
                var sand = new[] { Hex("8a7a6c"), Hex("9c8c7c"), Hex("ae9e8c"), Hex("c0b09c"), Hex("d2c4b0") };
                var glass = new[] { Hex("8a90a8"), Hex("a2a8c0"), Hex("bcc2d6"), Hex("e0e4f0") };
                return MakeTex(id, 256, 256, (x, y) =>
                {
                    // frost uses the same stretched sampling and periods as the g_snow wind, so
                    // the sand carries long streaks along x.
                    float broad = Fbm(x, y, 341, 256, 128, 2), frost = ValueNoise(x / 32f, y / 4f, 342, 8, 64);
                    // The dithered threshold splits glass patches from sand, giving stippled
                    // borders.
                    bool isGlass = Fbm(x, y, 343, 256, 64, 2) + Bayer(x, y) * 0.1f > 0.66f;
                    // Glass patches use their own two-octave 16-cell noise and ignore broad. Sand
                    // mixes broad and frost, with a small lift of 0.05.
                    Color c = isGlass ? Pal(glass, Fbm(x, y, 344, 256, TexelsPerUnit, 2), x, y, 0.18f)
                        : Pal(sand, broad * 0.5f + frost * 0.4f + 0.05f, x, y, 0.2f);
                    // The glint threshold depends on the surface: about 2.5% of glass texels
                    // versus 0.7% of sand texels.
                    if (Hash(x, y, 345) > (isGlass ? 0.975f : 0.993f)) c = Hex("fff4c0");
                    return c;
                });
            }
            case "g_moss":
            {
                var pal = new[] { Hex("2a4038"), Hex("344c42"), Hex("3e584c"), Hex("4a6656"), Hex("587462") };
                return MakeTex(id, 256, 256, (x, y) =>
                {
                    float broad = Fbm(x, y, 351, 256, 128, 2), detail = Fbm(x, y, 352, 256, TexelsPerUnit, 3);
                    // Plain two-term mix. Its weights reach 0.95 before dither.
                    Color c = Pal(pal, broad * 0.5f + detail * 0.45f, x, y, 0.18f);
                    // Texels where the 32-cell noise lies within 0.018 of 0.5 form a thin band
                    // along that contour, which draws wandering line shapes across the moss.
                    if (Mathf.Abs(Fbm(x, y, 353, 256, 32, 2) - 0.5f) < 0.018f) c = Hex("3a2a1e");
                    // Glowing specks appear only in high-noise patches on about 5% of texels,
                    // split evenly between two colours.
                    if (Fbm(x, y, 354, 256, 32, 1) > 0.68f && Hash(x, y, 355) > 0.95f) c = Hash(x, y, 356) > 0.5f ? Hex("6affe0") : Hex("b0ff8a");
                    return c;
                });
            }
            case "g_stone":
            {
                var pal = new[] { Hex("4a505a"), Hex("565c66"), Hex("626a74"), Hex("707882"), Hex("808892") };
                return MakeTex(id, 256, 256, (x, y) =>
                {
                    float broad = Fbm(x, y, 361, 256, 128, 2), detail = Fbm(x, y, 362, 256, TexelsPerUnit, 3);
                    // detail is weighted slightly above broad here, giving a grainier stone.
                    Color c = Pal(pal, broad * 0.45f + detail * 0.5f, x, y, 0.18f);
                    // The contour trick again, narrower at 0.015, draws thin dark cracks.
                    if (Mathf.Abs(Fbm(x, y, 363, 256, 32, 2) - 0.5f) < 0.015f) c = Hex("1e222c");
                    // Where a 64-cell noise exceeds 0.7, the colour is blended 55% toward a dark
                    // shade, leaving darker patches that the cracks still show through.
                    if (Fbm(x, y, 364, 256, 64, 2) > 0.7f) c = Color.Lerp(c, Hex("1a2030"), 0.55f);
                    // Rare glints appear on about 0.4% of texels and override everything before
                    // them.
                    if (Hash(x, y, 365) > 0.996f) c = Hex("a8c8ff");
                    return c;
                });
            }
            case "g_void":
            {
                var pal = new[] { Hex("3a3644"), Hex("44404e"), Hex("4e4a5a"), Hex("5a5666"), Hex("666274") };
                return MakeTex(id, 256, 256, (x, y) =>
                {
                    float broad = Fbm(x, y, 371, 256, 128, 2), detail = Fbm(x, y, 372, 256, TexelsPerUnit, 3);
                    Color c = Pal(pal, broad * 0.5f + detail * 0.45f, x, y, 0.18f);
                    // vein is the distance from the 0.5 contour of a 64-cell noise. Small values
                    // lie along the contour line.
                    float vein = Mathf.Abs(Fbm(x, y, 373, 256, 64, 2) - 0.5f);
                    // Two nested bands: within 0.012 of the contour gets the vein colour, and
                    // 0.012 to 0.022 gets a darker rim on both sides of it.
                    if (vein < 0.012f) c = Hex("b89ae0"); else if (vein < 0.022f) c = Hex("4a405e");
                    // About 0.8% of texels become stars, 40% of them one colour and 60% the other.
                    if (Hash(x, y, 374) > 0.992f) c = Hash(x, y, 375) > 0.6f ? Hex("ffffff") : Hex("8fd8ff");
                    return c;
                });
            }
            case "g_heaven":
            {
                var marble = new[] { Hex("bcb4a8"), Hex("c6beb2"), Hex("d0c8bc"), Hex("d8d0c4"), Hex("e0d8cc") };
                return MakeTex(id, 256, 256, (x, y) =>
                {
                    float broad = Fbm(x, y, 1391, 256, 128, 2), detail = Fbm(x, y, 1392, 256, TexelsPerUnit, 3);
                    Color c = Pal(marble, broad * 0.5f + detail * 0.45f, x, y, 0.18f);
                    // Grout lines every 32 texels give eight squares per side, so the grid lines
                    // up when the 256 texture tiles.
                    if (x % 32 == 0 || y % 32 == 0) c = Color.Lerp(c, Hex("c8a860"), 0.55f);
                    // Thin veins along a contour of a 48-cell noise, blended 60% so the marble
                    // still shows through.
                    if (Mathf.Abs(Fbm(x, y, 1393, 256, 48, 2) - 0.5f) < 0.01f) c = Color.Lerp(c, Hex("8a8070"), 0.6f);
                    // Checked last, so rare glints override grout and veins.
                    if (Hash(x, y, 1394) > 0.994f) c = Hex("ffe08a");
                    return c;
                });
            }
            case "g_wyrm":
            {
                var slate = new[] { Hex("5a5a62"), Hex("64646c"), Hex("6e6e76"), Hex("787880"), Hex("82828a") };
                return MakeTex(id, 256, 256, (x, y) =>
                {
                    float broad = Fbm(x, y, 1291, 256, 128, 2), detail = Fbm(x, y, 1292, 256, TexelsPerUnit, 3);
                    Color c = Pal(slate, broad * 0.5f + detail * 0.45f, x, y, 0.18f);
                    // This noise only drives the blend below. It adds nothing where it stays at or
                    // below 0.67.
                    float ochre = Fbm(x, y, 1293, 256, 64, 2);
                    // The blend strength ramps from 0 at 0.67 to full at 0.87, because of the
                    // factor of 5. An ochre of 0.77 gives a half blend.
                    if (ochre > 0.67f) c = Color.Lerp(c, Hex("c8ccd6"), Mathf.Clamp01((ochre - 0.67f) * 5f));
                    // Dark patches, blended 60%, sit on top of the light patches where both occur.
                    if (Fbm(x, y, 1294, 256, 48, 2) > 0.74f) c = Color.Lerp(c, Hex("2a2426"), 0.6f);
                    if (Hash(x, y, 1295) > 0.997f) c = Hex("ff9a3a");
                    return c;
                });
            }
            case "g_forge":
            {
                var iron = new[] { Hex("3a3438"), Hex("443c40"), Hex("4e4448"), Hex("585050"), Hex("625a58") };
                return MakeTex(id, 256, 256, (x, y) =>
                {
                    // Here drift carries the fine 16-cell noise and panel the broad 128-cell one.
                    float drift = Fbm(x, y, 1191, 256, TexelsPerUnit, 3), panel = Fbm(x, y, 1192, 256, 128, 2);
                    Color c = Pal(iron, panel * 0.5f + drift * 0.45f, x, y, 0.18f);
                    // A dark grid every 32 texels outlines eight panels per side, so the grid
                    // tiles with the texture.
                    if (x % 32 == 0 || y % 32 == 0) c = Color.Lerp(c, Hex("1e1a1c"), 0.6f);
                    // Rivets sit 4 texels in from each panel edge on both axes, giving four
                    // single-texel rivets per 32x32 panel.
                    if (x % 32 == 4 || x % 32 == 28) if (y % 32 == 4 || y % 32 == 28) c = Hex("8a7a70");
                    // seam is the distance from the 0.5 contour of a 48-cell noise.
                    float seam = Mathf.Abs(Fbm(x, y, 1193, 256, 48, 2) - 0.5f);
                    // A glowing core within 0.006 of the contour, with a 45% tinted fringe out to
                    // 0.013.
                    if (seam < 0.006f) c = Hex("e8782a"); else if (seam < 0.013f) c = Color.Lerp(c, Hex("a8401a"), 0.45f);
                    return c;
                });
            }
            case "g_aeon":
            {
                var sand = new[] { Hex("b0966a"), Hex("bca276"), Hex("c6ac80"), Hex("d0b68a"), Hex("d8c094") };
                return MakeTex(id, 256, 256, (x, y) =>
                {
                    float broad = Fbm(x, y, 1091, 256, 128, 2), detail = Fbm(x, y, 1092, 256, TexelsPerUnit, 3);
                    // Parallel ripple lines run across the diagonal direction (0.35, 0.12). Adding
                    // broad*6 to the phase bends them along the broad noise. The sine is remapped
                    // from -1..1 to 0..1.
                    float ripple = Mathf.Sin(x * 0.35f + y * 0.12f + broad * 6f) * 0.5f + 0.5f;
                    // The ripple takes a quarter of the palette input, so the bands show as
                    // alternating palette steps.
                    Color c = Pal(sand, broad * 0.45f + ripple * 0.25f + detail * 0.3f, x, y, 0.18f);
                    // A light 22% tint over patches where a 32-cell noise exceeds 0.76.
                    if (Fbm(x, y, 1093, 256, 32, 1) > 0.76f) c = Color.Lerp(c, Hex("6ab8b0"), 0.22f);
                    // Blended only where the second patch noise is high and the fine detail is
                    // above 0.5, so the patches look broken up.
                    if (Fbm(x, y, 1094, 256, 32, 1) > 0.78f && detail > 0.5f) c = Color.Lerp(c, Hex("b89a6a"), 0.6f);
                    // About 0.6% of texels become glints.
                    if (Hash(x, y, 1095) > 0.994f) c = Hex("fff4d0");
                    return c;
                });
            }
            case "g_carnival":
            {
                var a = new[] { Hex("5a3a7a"), Hex("624284"), Hex("6a4a8e") };
                var b = new[] { Hex("3a2a5a"), Hex("422e64"), Hex("4a346e") };
                return MakeTex(id, 256, 256, (x, y) =>
                {
                    // A checkerboard of 32-texel squares, eight per side, so it tiles. For example
                    // x = 40, y = 10 gives 1 + 0 = 1, which is odd, so palette b is used.
                    bool tile = (x / 32 + y / 32) % 2 == 0;
                    float detail = Fbm(x, y, 991, 256, TexelsPerUnit, 3);
                    // Only fine detail feeds Pal here, so each square keeps its own three-colour
                    // palette and only texture varies.
                    Color c = Pal(tile ? a : b, detail, x, y, 0.18f);
                    // A 30% wash over patches where a 32-cell noise exceeds 0.76, laid across both
                    // square colours.
                    if (Fbm(x, y, 992, 256, 32, 1) > 0.76f) c = Color.Lerp(c, Hex("9a7a50"), 0.3f);
                    // One hash feeds all three sparkle colours.
                    float sparkle = Hash(x, y, 993);
                    // The thresholds are tested from highest to lowest, so the bands 0.9975+,
                    // 0.995-0.9975 and 0.9925-0.995 do not overlap, giving about 0.25% of texels
                    // each.
                    if (sparkle > 0.9975f) c = Hex("ffd34a"); else if (sparkle > 0.995f) c = Hex("ff4a8a"); else if (sparkle > 0.9925f) c = Hex("8ff3ff");
                    return c;
                });
            }
            case "g_jungle":
            {
                var moss = new[] { Hex("24502c"), Hex("2e6034"), Hex("386c3c"), Hex("447a46"), Hex("54864e") };
                return MakeTex(id, 256, 256, (x, y) =>
                {
                    float broad = Fbm(x, y, 891, 256, 128, 2), detail = Fbm(x, y, 892, 256, TexelsPerUnit, 3);
                    Color c = Pal(moss, broad * 0.5f + detail * 0.45f, x, y, 0.18f);
                    // Heavy 60% blend over patches where the 32-cell noise exceeds 0.75.
                    if (Fbm(x, y, 893, 256, 32, 1) > 0.75f) c = Color.Lerp(c, Hex("5a4028"), 0.6f);
                    // The second hash is tested only when the first misses, so the two flower
                    // colours never land on the same texel.
                    if (Hash(x, y, 894) > 0.992f) c = Hex("ff6ad8"); else if (Hash(x, y, 895) > 0.993f) c = Hex("d8ff6a");
                    return c;
                });
            }
            case "g_star":
            {
                var marble = new[] { Hex("4a4a86"), Hex("54548f"), Hex("5e5e9a"), Hex("6a68a6"), Hex("7674b2") };
                return MakeTex(id, 256, 256, (x, y) =>
                {
                    float broad = Fbm(x, y, 791, 256, 128, 2), detail = Fbm(x, y, 792, 256, TexelsPerUnit, 3);
                    Color c = Pal(marble, broad * 0.5f + detail * 0.45f, x, y, 0.18f);
                    // A darker grid every 32 texels, blended at half strength.
                    if (x % 32 == 0 || y % 32 == 0) c = Color.Lerp(c, Hex("2e2e5a"), 0.5f);
                    // Thin lines along the 0.5 contour of a 32-cell noise are replaced outright,
                    // so they stay crisp over the grid.
                    if (Mathf.Abs(Fbm(x, y, 793, 256, 32, 2) - 0.5f) < 0.012f) c = Hex("d8b860");
                    // Rare glints on about 0.5% of texels, checked last.
                    if (Hash(x, y, 794) > 0.995f) c = Hex("fff4c8");
                    return c;
                });
            }
            case "g_sand":
            {
                var sand = new[] { Hex("c4ae84"), Hex("d0bc92"), Hex("dac6a0"), Hex("e4d2ae"), Hex("ecdcb8") };
                return MakeTex(id, 256, 256, (x, y) =>
                {
                    float broad = Fbm(x, y, 691, 256, 128, 2), detail = Fbm(x, y, 692, 256, TexelsPerUnit, 3);
                    Color c = Pal(sand, broad * 0.5f + detail * 0.45f, x, y, 0.18f);
                    float o = Fbm(x, y, 693, 256, 64, 2);
                    // The blend ramps in above 0.64 at four times the excess, capped at 0.7. For
                    // example o = 0.84 gives a 0.8 ramp and a blend of 0.56.
                    if (o > 0.64f) c = Color.Lerp(c, Hex("7ad8d0"), Mathf.Clamp01((o - 0.64f) * 4f) * 0.7f);
                    // An else-if chain, so each texel gets at most one of the two speck colours or
                    // the clump below.
                    if (Hash(x, y, 694) > 0.993f) c = Hex("fff4f0"); else if (Hash(x, y, 695) > 0.995f) c = Hex("ff9a8a");
                    else if (Fbm(x, y, 696, 256, 8, 1) > 0.8f && Hash(x, y, 697) > 0.7f) c = Hex("4a7a5a");
                    return c;
                });
            }
            case "g_steppe":
            {
                var grass = new[] { Hex("8a5a30"), Hex("a06a34"), Hex("b8823c"), Hex("c89a48"), Hex("d8b05a") };
                return MakeTex(id, 256, 256, (x, y) =>
                {
                    float broad = Fbm(x, y, 591, 256, 128, 2), detail = Fbm(x, y, 592, 256, TexelsPerUnit, 3);
                    Color c = Pal(grass, broad * 0.5f + detail * 0.45f, x, y, 0.18f);
                    // A 35% tint over patches where the 64-cell noise exceeds 0.66.
                    if (Fbm(x, y, 593, 256, 64, 2) > 0.66f) c = Color.Lerp(c, Hex("c84a2a"), 0.35f);
                    // The else-if keeps the two speck colours exclusive, with the first hash
                    // tested first.
                    if (Hash(x, y, 594) > 0.99f) c = Hex("e8d8b0"); else if (Hash(x, y, 595) > 0.994f) c = Hex("6a6058");
                    return c;
                });
            }
            case "g_grave":
            {
                var grass = new[] { Hex("4a5a52"), Hex("566a5e"), Hex("62766a"), Hex("708478"), Hex("82948a") };
                return MakeTex(id, 256, 256, (x, y) =>
                {
                    float broad = Fbm(x, y, 491, 256, 128, 2), detail = Fbm(x, y, 492, 256, TexelsPerUnit, 3);
                    Color c = Pal(grass, broad * 0.5f + detail * 0.45f, x, y, 0.18f);
                    // Pale patches are blended only where the fine detail is above 0.5, which
                    // breaks them up.
                    if (Fbm(x, y, 493, 256, 32, 1) > 0.76f && detail > 0.5f) c = Color.Lerp(c, Hex("b8b6aa"), 0.34f);
                    // The rarer colour, at about 0.8%, is tested first. The other covers roughly
                    // 1.5% of the remaining texels.
                    if (Hash(x, y, 494) > 0.992f) c = Hex("7ff0e0"); else if (Hash(x, y, 495) > 0.985f) c = Hex("d8d4c8");
                    return c;
                });
            }
            case "g_petal":
            {
                var grass = new[] { Hex("3c7a48"), Hex("4a8a50"), Hex("5a9a5a"), Hex("6aaa62"), Hex("7cb86c") };
                return MakeTex(id, 256, 256, (x, y) =>
                {
                    float broad = Fbm(x, y, 391, 256, 128, 2), detail = Fbm(x, y, 392, 256, TexelsPerUnit, 3);
                    Color c = Pal(grass, broad * 0.5f + detail * 0.45f, x, y, 0.18f);
                    // Petals cover about 14% of texels inside patches where a 64-cell noise
                    // exceeds 0.58, split roughly 60/40 between two colours by a third hash.
                    if (Fbm(x, y, 393, 256, 64, 2) > 0.58f && Hash(x, y, 394) > 0.86f) c = Hash(x, y, 395) > 0.4f ? Hex("ffb0d0") : Hex("ffe0ec");
                    else if (Hash(x, y, 396) > 0.993f) c = Hex("ffc8dc");
                    // Applied after the petals, so this 60% blend can mute petals that fall in its
                    // patches.
                    if (Fbm(x, y, 397, 256, 32, 1) > 0.74f && detail > 0.5f) c = Color.Lerp(c, Hex("8a9a8a"), 0.6f);
                    return c;
                });
            }
            case "g_salt":
            {
                var salt = new[] { Hex("c2bcc0"), Hex("ccc6c8"), Hex("d4cfcf"), Hex("dcd7d5"), Hex("e3dfdb") };
                return MakeTex(id, 256, 256, (x, y) =>
                {
                    float broad = Fbm(x, y, 1491, 256, 128, 2), detail = Fbm(x, y, 1492, 256, TexelsPerUnit, 3);
                    Color c = Pal(salt, broad * 0.5f + detail * 0.45f, x, y, 0.18f);
                    // Each coordinate is displaced by up to 6 texels of noise and divided by 15,
                    // so the cell pattern below is about 15 texels across and wobbles instead of
                    // being perfectly regular.
                    float fx = (x + Fbm(x, y, 1493, 256, 32, 1) * 6f) / 15f;
                    float fy = (y + Fbm(x, y, 1494, 256, 32, 1) * 6f) / 15f;
                    // 0.57735 is 1/√3. a, b and cc are three lattice coordinates at 60° to each
                    // other, built so that a + b + cc = 0.
                    float a = fx * 0.57735f * 2f, b = fy - fx * 0.57735f, cc = -a - b;
                    float ra = Mathf.Round(a), rb = Mathf.Round(b), rc = Mathf.Round(cc);
                    // Each difference is how far a coordinate sits from its nearest integer. dc
                    // uses -(a + b), which equals cc.
                    float da = Mathf.Abs(ra - a), db = Mathf.Abs(rb - b), dc = Mathf.Abs(rc + a + b);
                    // The largest rounding distance approaches 0.5 on the half-integer lines of
                    // any of the three axes, which outline the cells.
                    float m = Mathf.Max(da, Mathf.Max(db, dc));
                    // Above 0.47 is the line itself, in a darker 35% tint. From 0.4 to 0.47 a
                    // lighter 50% rim runs alongside it.
                    if (m > 0.47f) c = Color.Lerp(c, Hex("aaa2b6"), 0.35f);
                    else if (m > 0.4f) c = Color.Lerp(c, Hex("f0ece6"), 0.5f);
                    // A very thin contour line, within 0.006 of 0.5, laid over the cells.
                    if (Mathf.Abs(Fbm(x, y, 1495, 256, 64, 2) - 0.5f) < 0.006f) c = Color.Lerp(c, Hex("a898c0"), 0.4f);
                    // Rare glints on about 0.5% of texels, in two colours.
                    if (Hash(x, y, 1496) > 0.995f) c = Hash(x, y, 1497) > 0.5f ? Hex("ffffff") : Hex("f2c8d8");
                    return c;
                });
            }
            case "g_gold":
            {
                var sand = new[] { Hex("b08a4a"), Hex("c49c56"), Hex("d4ae64"), Hex("e2c078"), Hex("eed294") };
                var marble = new[] { Hex("c8c0b0"), Hex("d6cebe"), Hex("e4dccc"), Hex("f0eade") };
                return MakeTex(id, 256, 256, (x, y) =>
                {
                    // veining is sampled at x/4, y/28, so its features stretch seven times longer
                    // along y than along x.
                    float broad = Fbm(x, y, 381, 256, 128, 2), veining = ValueNoise(x / 4f, y / 28f, 382, 64);
                    Color c;
                    // A dithered threshold on a 64-cell noise marks marble regions. Everywhere
                    // else is sand.
                    if (Fbm(x, y, 383, 256, 64, 2) + Bayer(x, y) * 0.08f > 0.68f)
                    {
                        c = Pal(marble, Fbm(x, y, 384, 256, TexelsPerUnit, 2), x, y, 0.18f);
                        // Grout lines every 16 texels appear only inside marble regions, so the
                        // sand stays unlined.
                        if (x % TexelsPerUnit == 0 || y % TexelsPerUnit == 0) c = Hex("a89a84");
                    }
                    else c = Pal(sand, broad * 0.5f + veining * 0.4f + 0.05f, x, y, 0.2f);
                    // Checked last, so rare glints override both marble and sand, split evenly
                    // between two colours.
                    if (Hash(x, y, 385) > 0.994f) c = Hash(x, y, 386) > 0.5f ? Hex("fff4c0") : Hex("6af0e0");
                    return c;
                });
            }
            // Returning null lets Build keep looking for the id.
            default: return null;
            }
        }

        // ------------------------------------------------------------------
        // Art catalogue
        // ------------------------------------------------------------------
        private static Texture2D Build(string id)
        {
            // Only ids with the "g_" prefix go to GroundTex. One GroundTex does not know falls
            // through to the switch, which has no "g_" cases, and ends at the default chain.
            if (id.StartsWith("g_"))
            {
                var ground = GroundTex(id);
                // Unity's object-to-bool conversion is false for null, so this accepts any texture
                // GroundTex actually made.
                if (ground) return ground;
            }
            switch (id)
            {
            // -------- Terrain --------
            case "grass":
            {
                var pal = new[] { Hex("2f6b3a"), Hex("3c8044"), Hex("4d9a4c"), Hex("62ad55"), Hex("7dc263") };
                return MakeTex(id, 64, 64, (x, y) =>
                {
                    // At 64 texels, x/8 with period 8 and x/4 with period 16 both complete whole
                    // periods, so both layers tile. The weights sum to 1.
                    float broad = ValueNoise(x / 8f, y / 8f, 3, 8) * 0.6f + ValueNoise(x / 4f, y / 4f, 7, 16) * 0.4f;
                    // Scaled into 0.05..0.95 so dither rarely forces the extreme palette entries.
                    Color c = Pal(pal, broad * 0.9f + 0.05f, x, y, 0.18f);
                    float r = Hash(x, y, 11);
                    // One hash gives about 7% bright and 5% dark speckles.
                    if (r > 0.93f) c = pal[4]; else if (r < 0.05f) c = pal[0];
                    // About 0.4% of texels become flowers, split evenly between two colours.
                    if (Hash(x, y, 91) > 0.996f) c = Hash(x, y, 5) > 0.5f ? Hex("f2e27a") : Hex("e8f0ff");
                    return c;
                });
            }
            case "grassdark":
            {
                var pal = new[] { Hex("1f4a33"), Hex("29603a"), Hex("347443"), Hex("43874b") };
                return MakeTex(id, 64, 64, (x, y) =>
                {
                    // x/8 with period 8 tiles across 64 texels. The 0.3 hash term adds per-texel
                    // grain.
                    float broad = ValueNoise(x / 8f, y / 8f, 13, 8) * 0.7f + Hash(x, y, 2) * 0.3f;
                    return Pal(pal, broad, x, y, 0.18f);
                });
            }
            case "dirt":
            {
                var pal = new[] { Hex("6b4a2f"), Hex("80593a"), Hex("946b46"), Hex("a98055") };
                return MakeTex(id, 32, 32, (x, y) =>
                {
                    // x/4 with period 8 completes exactly one period across 32 texels.
                    float broad = ValueNoise(x / 4f, y / 4f, 21, 8) * 0.6f + Hash(x, y, 4) * 0.4f;
                    Color c = Pal(pal, broad, x, y, 0.18f);
                    // About 5% of texels become pebbles.
                    if (Hash(x, y, 77) > 0.95f) c = Hex("b9b2a2");
                    return c;
                });
            }
            case "cobble":
            {
                var pal = new[] { Hex("5d5f6b"), Hex("71737f"), Hex("878a94"), Hex("9fa2a9") };
                return MakeTex(id, 32, 32, (x, y) =>
                {
                    // Cellular pattern: for each texel the loop keeps the squared distances to the
                    // nearest and second-nearest stone centre, and bi records the nearest stone's
                    // index.
                    float best = 99, second = 99; int bi = 0;
                    // The grid has 4x4 cells of 8 texels. The range -1..4 also covers neighbouring
                    // cells outside the texture, so texels near an edge see stones from beyond it.
                    for (int j = -1; j <= 4; j++)
                        for (int i = -1; i <= 4; i++)
                        {
                            // Wrapping the cell indices makes an out-of-range cell reuse the
                            // jitter of the cell on the opposite side, so the stones tile across
                            // texture edges.
                            int ii = Mod(i, 4), jj = Mod(j, 4);
                            // Each centre sits 2 to 6 texels into its 8-texel cell, jittered by
                            // two hashes.
                            float cx = i * 8 + 2 + Hash(ii, jj, 31) * 4f, cy = j * 8 + 2 + Hash(ii, jj, 32) * 4f;
                            float d = (x - cx) * (x - cx) + (y - cy) * (y - cy);
                            // When a nearer centre is found, the old best becomes the second-best.
                            if (d < best) { second = best; best = d; bi = ii + jj * 4; }
                            else if (d < second) second = d;
                        }
                    // Texels whose nearest and second-nearest centres are almost equally far,
                    // within 1.1 texels, lie on the border between stones and become mortar.
                    if (Mathf.Sqrt(second) - Mathf.Sqrt(best) < 1.1f) return Hex("3d3e48");
                    // Each stone gets one shade from its wrapped index, so it is flat-coloured.
                    // Rows with y % 8 below 2 are lifted by 0.15.
                    float shade = Hash(bi, 0, 40) * 0.6f + 0.25f + (y % 8 < 2 ? 0.15f : 0f);
                    return Pal(pal, shade, x, y, 0.25f);
                });
            }
            case "brick":
            {
                var pal = new[] { Hex("6e6a66"), Hex("847f78"), Hex("9a948b"), Hex("b0a99e") };
                return MakeTex(id, 32, 32, (x, y) =>
                {
                    // Courses are 8 texels high, and every odd course shifts by half a brick (8
                    // texels) for a running bond. For example x = 8 in course 1 gives 16 % 16 = 0,
                    // a vertical joint.
                    int row = y / 8, off = (row % 2) * 8;
                    int col = (x + off) / 16;
                    // The bottom row of each course and each shifted 16-texel boundary become
                    // mortar.
                    if (y % 8 == 0 || (x + off) % 16 == 0) return Hex("4a4644");
                    // A per-brick hash sets the base shade. The top row of each course (y % 8 ==
                    // 7) is lifted by 0.2.
                    float shade = Hash(col, row, 50) * 0.5f + Hash(x, y, 51) * 0.3f + (y % 8 == 7 ? 0.2f : 0f);
                    return Pal(pal, shade, x, y, 0.18f);
                });
            }
            case "ashlar":
            {
                var pal = new[] { Hex("cdbfa4"), Hex("d9ccb2"), Hex("e3d8c0"), Hex("ece3cf") };
                return MakeTex(id, 32, 32, (x, y) =>
                {
                    // Same running-bond layout as brick: 8-texel courses, 16-texel blocks, odd
                    // courses shifted by 8.
                    int row = y / 8, off = (row % 2) * 8;
                    int col = (x + off) / 16, rx = (x + off) % 16, ry = y % 8;
                    // rx and ry are positions inside a block. Index 0 on either axis is the joint.
                    bool joint = ry == 0 || rx == 0;
                    if (joint) return Hex("8e8270");
                    // Light along the top row and the first column next to the joint, with dark on
                    // the opposite sides, gives each block a raised bevel. The order of tests
                    // decides which edge wins at corners.
                    if (ry == 7 || rx == 1) return Hex("f6efdf");
                    if (ry == 1 || rx == 15) return Hex("b3a68c");
                    // A per-block hash gives a base tone. x/4 with period 8 tiles across 32
                    // texels.
                    float shade = Hash(col, row, 140) * 0.55f + ValueNoise(x / 4f, y / 4f, 141, 8) * 0.3f + Hash(x, y, 142) * 0.15f;
                    return Pal(pal, shade, x, y, 0.12f);
                });
            }
            case "slate":
            {
                var pal = new[] { Hex("3a2f5a"), Hex("463870"), Hex("524382"), Hex("615194") };
                return MakeTex(id, 32, 32, (x, y) =>
                {
                    // Shingle rows are 6 texels high, and alternate rows shift by 4, half a
                    // shingle's width.
                    int row = y / 6, off = (row % 2) * 4;
                    int col = (x + off) % 8, ry = y % 6;
                    // uniform measures how far a column is from the centre of its 8-wide shingle:
                    // 0 in the middle, 1 at the edges.
                    float uniform = Mathf.Abs(col - 3.5f) / 3.5f;
                    // Column 0 of each shingle is the dark gap between shingles.
                    if (col == 0) return Hex("251d3e");
                    // The bottom row is dark only toward the shingle edges, which rounds the
                    // shingle corners.
                    if (ry == 0 && uniform > 0.45f) return Hex("251d3e");
                    // The next row up is lit only near the centre.
                    if (ry == 1 && uniform < 0.5f) return Hex("7a6aa8");
                    // Shade rises with height in the row. A hash per 8-column, per-row block adds
                    // variation between shingles.
                    return Pal(pal, ry / 6f * 0.6f + Hash(x / 8, row, 150) * 0.25f + Hash(x, y, 151) * 0.15f, x, y, 0.12f);
                });
            }
            case "flagstone":
            {
                var pal = new[] { Hex("aea697"), Hex("bdb5a6"), Hex("cac3b4"), Hex("d6d0c2") };
                return MakeTex(id, 32, 32, (x, y) =>
                {
                    // Slabs are 16x16 texels, and the upper row shifts by half a slab. Two rows
                    // fill 32 texels.
                    int row = y / 16, off = (row % 2) * 8;
                    int col = (x + off) / 16, rx = (x + off) % 16, ry = y % 16;
                    // Dark joints on the bottom row and first column, with a light edge just
                    // inside, give a bevelled look.
                    if (ry == 0 || rx == 0) return Hex("6f685e");
                    if (ry == 15 || rx == 1) return Hex("e2ddd0");
                    // A per-slab hash sets the base tone. Noise and a per-texel hash add mottling.
                    float shade = Hash(col, row, 160) * 0.5f + ValueNoise(x / 5f, y / 5f, 161, 6) * 0.35f + Hash(x, y, 162) * 0.15f;
                    return Pal(pal, shade, x, y, 0.12f);
                });
            }
            case "plaster":
            {
                var pal = new[] { Hex("c9b99a"), Hex("d8c9a8"), Hex("e4d7b8"), Hex("efe5ca") };
                return MakeTex(id, 32, 32, (x, y) =>
                {
                    // Low-frequency noise for soft blotches, plus 30% per-texel grain.
                    float broad = ValueNoise(x / 5f, y / 5f, 60, 7) * 0.7f + Hash(x, y, 61) * 0.3f;
                    return Pal(pal, broad, x, y, 0.18f);
                });
            }
            // -------- Structures & foliage --------
            case "wood":
            {
                var pal = new[] { Hex("4e3121"), Hex("643f29"), Hex("7a4f33"), Hex("8f6040") };
                return MakeTex(id, 32, 32, (x, y) =>
                {
                    // Every 8th column is a dark gap, giving four planks per texture.
                    if (x % 8 == 0) return Hex("3a2418");
                    // The seed changes per 8-column plank, so each plank has its own grain.
                    // Sampling at x/2, y/9 stretches the grain along y.
                    float v = ValueNoise(x / 2f, y / 9f, 70 + x / 8, 4) * 0.7f + Hash(x, y, 71) * 0.3f;
                    return Pal(pal, v, x, y, 0.18f);
                });
            }
            case "roof":
            {
                var pal = new[] { Hex("7a2f2a"), Hex("933a30"), Hex("ac4a36"), Hex("c25e40") };
                return MakeTex(id, 32, 32, (x, y) =>
                {
                    // Tile rows 6 texels high, with alternate rows offset by 4.
                    int row = y / 6, off = (row % 2) * 4;
                    // Horizontal gaps come before vertical ones, so row lines stay unbroken.
                    if (y % 6 == 0) return Hex("5a1f1d");
                    if ((x + off) % 8 == 0) return Hex("6a2622");
                    // Shading rises with the height inside each row, so each tile has a gradient.
                    return Pal(pal, (y % 6) / 6f * 0.7f + Hash(x, y, 81) * 0.3f, x, y, 0.18f);
                });
            }
            case "roofblue":
            {
                var pal = new[] { Hex("2b3a63"), Hex("34497a"), Hex("40598f"), Hex("506ca3") };
                return MakeTex(id, 32, 32, (x, y) =>
                {
                    // Same tile layout as roof, with its own palette and hash seed.
                    int row = y / 6, off = (row % 2) * 4;
                    if (y % 6 == 0) return Hex("1d2747");
                    if ((x + off) % 8 == 0) return Hex("243258");
                    return Pal(pal, (y % 6) / 6f * 0.7f + Hash(x, y, 82) * 0.3f, x, y, 0.18f);
                });
            }
            case "foliage":
            {
                // A grey palette, so the material tint supplies the colour. The noise and seeds
                // match leaves, so both show the same clump pattern.
                var pal = new[] { Hex("4c4c4c"), Hex("5e5e5e"), Hex("727272"), Hex("8c8c8c"), Hex("aaaaaa") };
                return MakeTex(id, 32, 32, (x, y) =>
                {
                    float v = ValueNoise(x / 3f, y / 3f, 90, 11) * 0.75f + Hash(x, y, 91) * 0.25f;
                    // The high dither of 0.30 gives a scattered, leafy texture.
                    return Pal(pal, v, x, y, 0.30f);
                });
            }
            case "leaves":
            {
                var pal = new[] { Hex("1f5a32"), Hex("2b7139"), Hex("3a8a41"), Hex("54a64e"), Hex("7cc35e") };
                return MakeTex(id, 32, 32, (x, y) =>
                {
                    // Same noise as foliage, in a fixed palette.
                    float v = ValueNoise(x / 3f, y / 3f, 90, 11) * 0.75f + Hash(x, y, 91) * 0.25f;
                    return Pal(pal, v, x, y, 0.30f);
                });
            }
            case "blossom":
            {
                var pal = new[] { Hex("c8507e"), Hex("e06a98"), Hex("f088b0"), Hex("ffa8c8"), Hex("ffc8dc") };
                return MakeTex(id, 32, 32, (x, y) =>
                {
                    // Own seeds, so blossom clusters differ from leaves.
                    float v = ValueNoise(x / 3f, y / 3f, 95, 11) * 0.75f + Hash(x, y, 96) * 0.25f;
                    Color c = Pal(pal, v, x, y, 0.30f);
                    // About 7% of texels become pale petal highlights.
                    if (Hash(x, y, 97) > 0.93f) c = Hex("fff0f6");
                    return c;
                });
            }
            case "pinefoliage":
            {
                var pal = new[] { Hex("383838"), Hex("464646"), Hex("565656"), Hex("6a6a6a") };
                // (y + x/2) % 5 makes diagonal bands one step per five rows. The band position
                // supplies up to 0.48 of the value and the hash the rest.
                return MakeTex(id, 32, 32, (x, y) =>
                    Pal(pal, ((y + x / 2) % 5) / 5f * 0.6f + Hash(x, y, 92) * 0.4f, x, y, 0.18f));
            }
            case "pine":
            {
                var pal = new[] { Hex("173d32"), Hex("1f4f3c"), Hex("2a6347"), Hex("3a7a52") };
                // The same banding as pinefoliage, but with a fixed palette instead of a grey one.
                return MakeTex(id, 32, 32, (x, y) =>
                    Pal(pal, ((y + x / 2) % 5) / 5f * 0.6f + Hash(x, y, 92) * 0.4f, x, y, 0.18f));
            }
            case "bark":
            {
                var pal = new[] { Hex("3b271b"), Hex("4d3323"), Hex("60412c") };
                return MakeTex(id, 16, 32, (x, y) =>
                    Pal(pal, ValueNoise(x / 1.5f, y / 6f, 93, 11) * 0.8f + Hash(x, y, 94) * 0.2f, x, y, 0.18f));
            }
            case "rock":
            {
                var pal = new[] { Hex("4b4f5a"), Hex("5f6470"), Hex("777c87"), Hex("8f949d") };
                return MakeTex(id, 32, 32, (x, y) =>
                {
                    // The 0.4 hash term makes rock grainier than the smoother plaster.
                    float v = ValueNoise(x / 4f, y / 4f, 95, 8) * 0.6f + Hash(x, y, 96) * 0.4f;
                    Color c = Pal(pal, v, x, y, 0.18f);
                    // Only where a coarser noise exceeds 0.72 is the colour blended 60% toward the
                    // moss colour.
                    if (ValueNoise(x / 6f, y / 6f, 97, 5) > 0.72f) c = Color.Lerp(c, Hex("4e7a3f"), 0.6f); // moss streaks
                    return c;
                });
            }
            case "cloth":
                return MakeTex(id, 16, 16, (x, y) =>
                {
                    // Every fourth diagonal (x + y) % 4 == 0 is 0.08 darker, which reads as a
                    // weave. The values stay near white, so the tint decides the colour.
                    float weave = 0.82f + (((x + y) % 4 == 0) ? -0.08f : 0f) + Hash(x, y, 98) * 0.10f;
                    return new Color(weave, weave, weave, 1f);
                });
            case "metal":
                return MakeTex(id, 16, 16, (x, y) =>
                {
                    // Brightness rises from 0.60 at the bottom row toward 0.88 at the top, with a
                    // little dither.
                    float grain = 0.60f + (y / 16f) * 0.30f + Bayer(x, y) * 0.1f;
                    // Row 0 and column 0 are set darker, so tiled copies show a seam between
                    // panels.
                    if (x == 0 || y == 0) grain = 0.45f;
                    // Blue is raised 5% for a cool cast.
                    return new Color(grain, grain, grain * 1.05f, 1f);
                });
            case "skin":
                return MakeTex(id, 8, 8, (x, y) =>
                {
                    // Nearly white, 0.94 to 1.0, so the material tint sets the colour with only
                    // faint variation.
                    float g = 0.94f + Hash(x, y, 99) * 0.06f;
                    return new Color(g, g, g, 1f);
                });
            case "white":
                // A plain 4x4 white texture. Build also returns it for ids that no builder knows.
                return MakeTex(id, 4, 4, (x, y) => Color.white);
            // -------- Water, snow & fire --------
            case "water":
            {
                var pal = new[] { Hex("1f4f7a"), Hex("2a6594"), Hex("3a7fae"), Hex("6aaed6"), Hex("bfe6f5") };
                return MakeTex(id, 32, 32, (x, y) =>
                {
                    // x/6, y/3 stretches the ripples along x.
                    float v = ValueNoise(x / 6f, y / 3f, 101, 6) * 0.8f + Hash(x, y, 102) * 0.2f;
                    // The value is scaled by 0.85 and lightly dithered, so the top entry appears
                    // mainly through the override below.
                    Color c = Pal(pal, v * 0.85f, x, y, 0.1f);
                    // Peaks above 0.86 get the foam colour directly.
                    if (v > 0.86f) c = pal[4];
                    return c;
                });
            }
            case "snow":
            {
                var pal = new[] { Hex("b9c6dc"), Hex("cdd8ea"), Hex("dfe8f5"), Hex("f0f5fc") };
                return MakeTex(id, 64, 64, (x, y) =>
                {
                    // Both layers tile over 64 texels, just as in the grass texture.
                    float broad = ValueNoise(x / 8f, y / 8f, 140, 8) * 0.6f + ValueNoise(x / 4f, y / 4f, 141, 16) * 0.4f;
                    Color c = Pal(pal, broad * 0.9f + 0.1f, x, y, 0.18f);
                    // About 1.5% of texels become white sparkles. The flecks on the next line are
                    // tested afterwards and override them.
                    if (Hash(x, y, 142) > 0.985f) c = Hex("ffffff");
                    if (Hash(x, y, 143) > 0.993f) c = Hex("8a98b0");
                    return c;
                });
            }
            case "ice":
            {
                var pal = new[] { Hex("5a8ab8"), Hex("74a6d0"), Hex("94c2e4"), Hex("c4e4f6") };
                return MakeTex(id, 32, 32, (x, y) =>
                {
                    float v = ValueNoise(x / 5f, y / 5f, 150, 7);
                    // A single noise layer with little dither gives smooth ice.
                    Color c = Pal(pal, v, x, y, 0.1f);
                    // The contour band within 0.03 of 0.5 draws the cracks.
                    if (Mathf.Abs(ValueNoise(x / 6f, y / 6f, 151, 6) - 0.5f) < 0.03f) c = Hex("e8f8ff"); // cracks
                    return c;
                });
            }
            case "snowpine":
            {
                var pal = new[] { Hex("1c4038"), Hex("265244"), Hex("cfdcec"), Hex("eef4fb") };
                // The diagonal banding from pine, but the top 40% of each 6-row band uses values
                // of 0.6 and above, mostly the light entries. The rest stays below 0.45 and so
                // mostly takes the two dark entries.
                return MakeTex(id, 32, 32, (x, y) =>
                    ((y + x / 2) % 6) / 6f > 0.6f
                        ? Pal(pal, 0.6f + Hash(x, y, 152) * 0.4f, x, y, 0.18f)
                        : Pal(pal, Hash(x, y, 153) * 0.45f, x, y, 0.18f));
            }
            case "frostrock":
            {
                var pal = new[] { Hex("4a5468"), Hex("5e6a80"), Hex("7a879c"), Hex("dce8f4") };
                return MakeTex(id, 32, 32, (x, y) =>
                {
                    float v = ValueNoise(x / 4f, y / 4f, 154, 8) * 0.7f + Hash(x, y, 155) * 0.3f;
                    // Scaled by 0.75 so the rock mostly keeps to the darker entries and leaves the
                    // lightest for the cap below.
                    Color c = Pal(pal, v * 0.75f, x, y, 0.18f);
                    // The threshold depends only on x and wobbles between rows 22 and 28. Since y
                    // = 0 is the bottom row, the texels above it form the cap at the top of the
                    // texture.
                    if (y > 22f + ValueNoise(x / 3f, 0f, 156, 11) * 6f) c = Hex("e8f0fa"); // snow cap
                    return c;
                });
            }
            case "ash":
            {
                var pal = new[] { Hex("2a2426"), Hex("3a3134"), Hex("4a4043"), Hex("5e5254") };
                return MakeTex(id, 64, 64, (x, y) =>
                {
                    float v = ValueNoise(x / 8f, y / 8f, 160, 8) * 0.6f + Hash(x, y, 161) * 0.4f;
                    // Coarse noise plus 40% grain.
                    Color c = Pal(pal, v, x, y, 0.18f);
                    // About 0.8% of texels become embers.
                    if (Hash(x, y, 162) > 0.992f) c = Hex("ff7a2a"); // embers
                    return c;
                });
            }
            case "lava":
            {
                var pal = new[] { Hex("8a1a0a"), Hex("d4380e"), Hex("ff7a1a"), Hex("ffc04a"), Hex("fff2a0") };
                return MakeTex(id, 32, 32, (x, y) =>
                {
                    // Noise stretched slightly along y, with light dither so the bright bands stay
                    // smooth.
                    float v = ValueNoise(x / 5f, y / 4f, 163, 7) * 0.8f + Hash(x, y, 164) * 0.2f;
                    Color c = Pal(pal, v, x, y, 0.12f);
                    // Where a second noise falls below 0.22, the crust overrides the molten
                    // colour.
                    if (ValueNoise(x / 4f, y / 4f, 165, 8) < 0.22f) c = Hex("3a1410"); // cooled crust
                    return c;
                });
            }
            case "obsidian":
            {
                var pal = new[] { Hex("141018"), Hex("201a26"), Hex("2e2636"), Hex("463a52") };
                return MakeTex(id, 32, 32, (x, y) =>
                {
                    float v = ValueNoise(x / 4f, y / 4f, 166, 8) * 0.6f + Hash(x, y, 167) * 0.4f;
                    // A mostly dark palette.
                    Color c = Pal(pal, v, x, y, 0.18f);
                    // The crack colour is what makes the texture glow when Mat uses it as its own
                    // emission map.
                    if (Mathf.Abs(ValueNoise(x / 5f, y / 5f, 168, 7) - 0.5f) < 0.035f) c = Hex("ff5a1a"); // glowing cracks
                    return c;
                });
            }
            // -------- Creature skins (multiplied by body color) --------
            case "fur":
                return MakeTex(id, 16, 16, (x, y) =>
                {
                    // Offsetting y by x % 3 staggers short darker streaks, one row in four. The
                    // values stay near white so the body colour dominates.
                    float g = 0.78f + (((y + (x % 3)) % 4 == 0) ? -0.12f : 0f) + Hash(x, y, 170) * 0.12f;
                    return new Color(g, g, g, 1f);
                });
            case "plate":
                return MakeTex(id, 16, 16, (x, y) =>
                {
                    // Brightness rises across each 8-row band, so each band looks like an
                    // overlapping plate.
                    float arc = 0.55f + (y % 8) / 8f * 0.35f + Bayer(x, y) * 0.06f;
                    if (y % 8 == 0) arc = 0.35f;                 // plate bottom edge
                    // A rivet sits in the middle row of each plate at columns 3 and 12.
                    if (x == 3 || x == 12) if (y % 8 == 4) arc = 0.95f; // rivet highlight
                    // Blue is raised 4% for a cool cast.
                    return new Color(arc, arc, arc * 1.04f, 1f);
                });
            case "leather":
                return MakeTex(id, 16, 16, (x, y) =>
                {
                    // Soft mottling between 0.72 and 0.92.
                    float g = 0.72f + ValueNoise(x / 2f, y / 2f, 171, 8) * 0.2f;
                    if ((x % 8) == 7 && y % 2 == 0) g = 0.95f; // stitch line
                    // Green and blue are scaled slightly down for a warm cast.
                    return new Color(g, g * 0.97f, g * 0.94f, 1f);
                });
            // -------- Effects --------
            case "circle":
                return MakeTex(id, 64, 64, (x, y) =>
                {
                    // Normalised coordinates run -1..1 across the 64 texels, sampled at texel
                    // centres.
                    float dx = (x + 0.5f) / 32f - 1f, dy = (y + 0.5f) / 32f - 1f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Outside the unit circle is fully transparent, and clamp wrap keeps the edge
                    // from bleeding.
                    if (r > 1f) return new Color(1, 1, 1, 0);
                    // A solid rim from radius 0.9 outward, with a faint fill inside rising from
                    // 0.25 at the centre to about 0.475 near the rim.
                    float a = r > 0.9f ? 1f : 0.25f + 0.25f * r;
                    return new Color(1, 1, 1, a);
                }, true);
            case "disc":
                return MakeTex(id, 32, 32, (x, y) =>
                {
                    float dx = (x + 0.5f) / 16f - 1f, dy = (y + 0.5f) / 16f - 1f;
                    // A hard-edged filled disc: alpha is 1 inside the unit circle and 0 outside.
                    return new Color(1, 1, 1, Mathf.Sqrt(dx * dx + dy * dy) > 1f ? 0f : 1f);
                }, true);
            case "softdisc":
                // Soft disc with stepped alpha.
                return MakeTex(id, 32, 32, (x, y) =>
                {
                    float dx = (x + 0.5f) / 16f - 1f, dy = (y + 0.5f) / 16f - 1f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Alpha falls linearly from 1 at the centre to 0 at the edge.
                    float core = Mathf.Clamp01(1f - r);
                    // Squaring, then rounding to fifths, gives six alpha levels. For example r =
                    // 0.5 gives 0.25 × 5 = 1.25, which rounds to 1, so alpha is 0.2.
                    core = Mathf.Round(core * core * 5f) / 5f;
                    return new Color(1, 1, 1, core);
                }, true);
            case "frame":
                return MakeTex(id, 32, 32, (x, y) =>
                {
                    // A 2-texel opaque border around a translucent interior of 0.22.
                    bool edge = x < 2 || x > 29 || y < 2 || y > 29;
                    return new Color(1, 1, 1, edge ? 1f : 0.22f);
                }, true);
            case "flare":
                return MakeTex(id, 16, 16, (x, y) =>
                {
                    // Distances from the centre on each axis, normalised to 0..1.
                    float ax = Mathf.Abs(x - 7.5f) / 7.5f, by = Mathf.Abs(y - 7.5f) / 7.5f;
                    // Two bars: a horizontal one within 12% of the centre row and a vertical one
                    // within 12% of the centre column, each fading toward its ends.
                    float bar = Mathf.Max(Mathf.Clamp01(1f - ax * 1.05f) * (by < 0.12f ? 1f : 0f),
                                          Mathf.Clamp01(1f - by * 1.05f) * (ax < 0.12f ? 1f : 0f));
                    // A round core that reaches zero at about 38% of the half-width.
                    float core = Mathf.Clamp01(1f - Mathf.Sqrt(ax * ax + by * by) * 2.6f);
                    // The brighter of bars and core, rounded to quarter steps for a stepped look.
                    return new Color(1, 1, 1, Mathf.Round(Mathf.Clamp01(Mathf.Max(bar, core)) * 4f) / 4f);
                }, true);
            case "lightshaft":
                return MakeTex(id, 16, 64, (x, y) =>
                {
                    // cross runs -1..1 across the width.
                    float cross = (x - 7.5f) / 7.5f;
                    // A Gaussian falloff across the shaft, fully bright at the centre.
                    float soft = Mathf.Exp(-cross * cross * 3.2f);
                    // The fade runs from 1 at the bottom row toward zero at the top.
                    float fade = Mathf.Pow(1f - y / 64f, 1.35f);
                    float value = soft * fade + Bayer(x, y) * 0.06f;
                    // A little dither, then rounding to eighths, gives banded alpha.
                    return new Color(1, 1, 1, Mathf.Clamp01(Mathf.Round(value * 8f) / 8f));
                }, true);
            case "beam":
                return MakeTex(id, 8, 32, (x, y) =>
                {
                    // Linear fades along y and across x multiplied together, then rounded to
                    // quarter steps.
                    float fade = (1f - y / 32f) * (1f - Mathf.Abs(x - 3.5f) / 4f);
                    return new Color(1, 1, 1, Mathf.Round(fade * 4f) / 4f);
                }, true);
            default:
                // Each external builder is tried in order, and the first that returns a texture
                // wins.
                var amber = AmberArt.Build(id);
                if (amber) return amber;
                var lode = LodeKit.BuildTexture(id);
                if (lode) return lode;
                var ely = ElyKit.BuildTexture(id);
                if (ely) return ely;
                var elys = ElysiumArt.Build(id);
                if (elys) return elys;
                // Falls back to the white texture after a warning. Tex then caches white under the
                // requested id, so this warning appears once per id.
                UnityEngine.Debug.LogWarning("Unknown texture " + id);
                return Tex("white");
            }
        }

        /// <summary>
        /// Cached lookup for any texture id. A texture from ArtAssets takes priority over a
        /// generated one with the same id.
        /// </summary>
        public static Texture2D Tex(string id)
        {
            // A cache hit returns the same Texture2D instance every time, so materials share
            // textures.
            if (texCache.TryGetValue(id, out Texture2D t)) return t;
            t = ArtAssets.Texture(id);
            // Unity's bool conversion treats a missing texture as false, so only then is the
            // texture built in code.
            if (!t) t = Build(id);
            // The result is cached whatever its source, including the white fallback.
            texCache[id] = t;
            return t;
        }

        // ------------------------------------------------------------------
        // Shaders / materials
        // ------------------------------------------------------------------
        private static Shader litShader, unlitShader, particleShader;
        /// <summary>
        /// Built once by EnsureMetalReflection and then reused.
        /// </summary>
        private static Cubemap metalReflection;

        public static Shader Lit
        {
            get
            {
                // Shader.Find returns null when a shader is not found, so `??` falls back to the
                // built-in pipeline's shader. The lookup repeats only while the field is unset.
                if (!litShader) litShader = Shader.Find("Universal Render Pipeline/Lit")
                                            ?? Shader.Find("Standard");
                return litShader;
            }
        }

        public static Shader Unlit
        {
            get
            {
                // Same lazy lookup, with an unlit built-in fallback.
                if (!unlitShader) unlitShader = Shader.Find("Universal Render Pipeline/Unlit")
                                                ?? Shader.Find("Unlit/Color");
                return unlitShader;
            }
        }

        public static Shader ParticleUnlit
        {
            get
            {
                // Same lazy lookup, with a sprite shader as fallback.
                if (!particleShader) particleShader = Shader.Find("Universal Render Pipeline/Particles/Unlit")
                                                      ?? Shader.Find("Sprites/Default");
                return particleShader;
            }
        }

        /// <summary>Cached lit, matte material without specular highlights or reflections.</summary>
        public static Material Mat(string tex, Color tint, Color? emission = null, float smooth = 0.05f)
        {
            // A missing emission means black, and black is also what goes into the cache key.
            Color em = emission ?? Color.black;
            // The key combines the texture id, tint, emission and smoothness, so equal arguments
            // share one material.
            string key = "L|" + tex + "|" + tint + "|" + em + "|" + smooth;
            if (matCache.TryGetValue(key, out Material m)) return m;
            // The key doubles as the material name, which makes cached materials identifiable.
            m = new Material(Lit) { name = key };
            var t = Tex(tex);
            // Both URP and built-in property names are set, so either fallback shader picks up the
            // texture, colour and smoothness.
            m.SetTexture("_BaseMap", t);
            m.SetTexture("_MainTex", t);
            m.SetColor("_BaseColor", tint);
            m.SetColor("_Color", tint);
            m.SetFloat("_Smoothness", smooth);
            m.SetFloat("_Glossiness", smooth);
            m.SetFloat("_Metallic", 0f);
            // Specular highlights and environment reflections are switched off through both the
            // float properties and the matching keywords, keeping the material matte.
            m.SetFloat("_SpecularHighlights", 0f);
            m.SetFloat("_EnvironmentReflections", 0f);
            m.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
            m.EnableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
            // Emission is always enabled. With the default black emission colour it adds nothing.
            m.EnableKeyword("_EMISSION");
            // Emission does not feed global illumination.
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            m.SetColor("_EmissionColor", em);
            // Emissive obsidian glows through its own texture, scaled to a brightest channel of 0.85.
            if (tex == "obsidian" && em.maxColorComponent > 0.001f)
            {
                m.SetTexture("_EmissionMap", t);
                // Scales the emission so its brightest channel is 0.85. For example (0.5, 0.2, 0)
                // × 1.7 gives (0.85, 0.34, 0).
                m.SetColor("_EmissionColor", em * (0.85f / em.maxColorComponent));
            }
            matCache[key] = m;
            return m;
        }

        /// <summary>
        /// Untinted shorthand: white leaves the texture colours unchanged.
        /// </summary>
        public static Material Mat(string tex) => Mat(tex, Color.white);

        /// <summary>Metallic material (gold, bronze or steel) with specular highlights and
        /// the painted sky reflection.</summary>
        public static Material Metal(string alloy, Color tint, Color? emission = null)
        {
            // Any alloy other than gold or bronze becomes steel.
            alloy = alloy == "gold" || alloy == "bronze" ? alloy : "steel";
            // The reflection cubemap is installed before the material is built, so reflections
            // have something to show.
            EnsureMetalReflection();
            float smoothness = alloy == "gold" ? 0.62f : alloy == "bronze" ? 0.50f : 0.58f;
            // Goes through the shared Mat cache under the texture id "metal_" plus the alloy, then
            // adds the metal settings to the returned material.
            var material = Mat("metal_" + alloy, tint, emission, smoothness);
            material.SetFloat("_Metallic", alloy == "gold" ? 0.95f : alloy == "bronze" ? 0.90f : 0.96f);
            material.SetFloat("_SpecularHighlights", 1f);
            material.SetFloat("_EnvironmentReflections", 1f);
            // Removing the keywords that Mat enabled turns highlights and reflections back on in
            // the shader.
            material.DisableKeyword("_SPECULARHIGHLIGHTS_OFF");
            material.DisableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
            return material;
        }

        public static void EnsureMetalReflection()
        {
            if (!metalReflection)
            {
                // A 16-texel cube with mipmaps and trilinear filtering, so reflections blur
                // smoothly with roughness.
                metalReflection = new Cubemap(TexelsPerUnit, TextureFormat.RGBA32, true)
                {
                    name = "DrariRa_PaintedSkyReflection",
                    filterMode = FilterMode.Trilinear,
                    wrapMode = TextureWrapMode.Clamp,
                };
                // Each face follows Unity's CubemapFace order: +X, -X, +Y, -Y, +Z, -Z.
                for (int face = 0; face < 6; face++)
                {
                    var pixels = new Color[TexelsPerUnit * TexelsPerUnit];
                    for (int y = 0; y < TexelsPerUnit; y++)
                    {
                        for (int x = 0; x < TexelsPerUnit; x++)
                        {
                            // u and v map texel centres to -1..1 on the face.
                            float u = (x + 0.5f) / TexelsPerUnit * 2f - 1f;
                            float v = (y + 0.5f) / TexelsPerUnit * 2f - 1f;
                            Vector3 dir;
                            // Each case turns face coordinates into a 3D direction on that cube
                            // face.
                            switch (face)
                            {
                                case 0: dir = new Vector3(1f, -v, -u); break;
                                case 1: dir = new Vector3(-1f, -v, u); break;
                                case 2: dir = new Vector3(u, 1f, v); break;
                                case 3: dir = new Vector3(u, -1f, -v); break;
                                case 4: dir = new Vector3(u, -v, 1f); break;
                                default: dir = new Vector3(-u, -v, -1f); break;
                            }
                            dir.Normalize();
                            // Maps the direction's height from -1..1 to 0..1: straight down gives
                            // 0, the horizon 0.5, and straight up 1.
                            float vertical = Mathf.Clamp01(dir.y * 0.5f + 0.5f);
                            // Two-part gradient: from the low colour to the horizon colour below
                            // the horizon, then from the horizon to the sky colour above it.
                            Color color = vertical < 0.5f
                                ? Color.Lerp(Hex("283246"), Hex("b9a17c"), vertical * 2f)
                                : Color.Lerp(Hex("b9a17c"), Hex("dcecff"), (vertical - 0.5f) * 2f);
                            // A warm highlight eases in as the direction nears a fixed upper light
                            // direction, reaching full strength at a dot product of 0.90.
                            float warmGlint = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.35f, 0.90f,
                                Vector3.Dot(dir, new Vector3(-0.6f, 0.65f, 0.45f).normalized)));
                            // A cooler, darker patch on the opposite side. It is applied first, so
                            // the warm glint stays on top where both overlap.
                            float coolGlint = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.15f, 0.85f,
                                Vector3.Dot(dir, new Vector3(0.75f, 0.10f, -0.65f).normalized)));
                            color = Color.Lerp(color, Hex("17243d"), coolGlint * 0.72f);
                            color = Color.Lerp(color, Hex("fff5d2"), warmGlint * 0.92f);
                            // Row-major index, y*size + x, for this face.
                            pixels[y * TexelsPerUnit + x] = color;
                        }
                    }
                    metalReflection.SetPixels(pixels, (CubemapFace)face);
                }
                // Generates the mipmaps and then marks the cubemap non-readable, so its pixels
                // cannot be read back on the CPU afterward.
                metalReflection.Apply(true, true);
            }
            // Runs on every call, even when the cubemap already exists, so any scene reflection
            // settings made in between are replaced again.
            RenderSettings.defaultReflectionMode = DefaultReflectionMode.Custom;
            RenderSettings.customReflection = metalReflection;
        }

        /// <summary>Cached unlit material with optional transparency, additive blending
        /// and front-face culling.</summary>
        public static Material UnlitMat(string tex, Color color, bool transparent = false, bool additive = false,
                                        bool cullFront = false)
        {
            // The three flags are written one after another, for example "TrueFalseFalse", so each
            // combination gets its own cached material.
            string key = "U|" + tex + "|" + color + "|" + transparent + additive + cullFront;
            if (matCache.TryGetValue(key, out Material m)) return m;
            m = new Material(Unlit) { name = key };
            var t = Tex(tex);
            m.SetTexture("_BaseMap", t);
            m.SetTexture("_MainTex", t);
            m.SetColor("_BaseColor", color);
            m.SetColor("_Color", color);
            // Culling front faces draws only back faces. Outline relies on this.
            if (cullFront) m.SetFloat("_Cull", 1f); // URP Unlit: _Cull 1 = Front
            // Blending is configured only when the material is transparent. Otherwise it stays
            // opaque.
            if (transparent) MakeTransparent(m, additive);
            matCache[key] = m;
            return m;
        }

        public static void MakeTransparent(Material m, bool additive = false)
        {
            // _Surface 1 means transparent in URP. _Blend 2 is URP's additive mode and 0 its alpha
            // mode.
            m.SetFloat("_Surface", 1f);
            m.SetFloat("_Blend", additive ? 2f : 0f);
            // In BlendMode values, 1 is One, 5 is SrcAlpha and 10 is OneMinusSrcAlpha. Additive is
            // therefore One/One and normal is SrcAlpha/OneMinusSrcAlpha.
            m.SetFloat("_SrcBlend", additive ? 1f : 5f);
            m.SetFloat("_DstBlend", additive ? 1f : 10f);
            m.SetFloat("_SrcBlendAlpha", 1f);
            m.SetFloat("_DstBlendAlpha", 10f);
            // Transparent surfaces do not write depth, so overlapping effects do not hide each
            // other.
            m.SetFloat("_ZWrite", 0f);
            m.SetOverrideTag("RenderType", "Transparent");
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            // 3000 is Unity's transparent queue, drawn after opaque geometry.
            m.renderQueue = 3000;
        }

        public static void MakeGlow(Material m)
        {
            MakeTransparent(m, true);
            // Changes the additive source factor to SrcAlpha, so texture alpha scales the added
            // light and soft sprites fade out.
            m.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
        }

        /// <summary>Shared, cached additive glow material.</summary>
        public static Material GlowMat(string tex, Color color)
        {
            // Cached by texture and colour, so every caller with the same arguments gets the same
            // glow material.
            string key = "G|" + tex + "|" + color;
            if (matCache.TryGetValue(key, out Material m)) return m;
            m = new Material(Unlit) { name = key };
            var t = Tex(tex);
            m.SetTexture("_BaseMap", t);
            m.SetTexture("_MainTex", t);
            m.SetColor("_BaseColor", color);
            m.SetColor("_Color", color);
            MakeGlow(m);
            matCache[key] = m;
            return m;
        }

        /// <summary>Non-shared additive glow material.</summary>
        public static Material NewGlowMat(string tex, Color color)
        {
            // Each call returns a new material that no cache holds, so the caller may change its
            // colour freely and must destroy it when done.
            var m = NewFadeMat(tex, color, true);
            m.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            return m;
        }

        /// <summary>Non-shared fading particle material (transparent, optionally additive).</summary>
        public static Material NewFadeMat(string tex, Color color, bool additive = false)
        {
            // A new unnamed material each call, never cached.
            var m = new Material(Unlit);
            var t = Tex(tex);
            m.SetTexture("_BaseMap", t);
            m.SetTexture("_MainTex", t);
            m.SetColor("_BaseColor", color);
            m.SetColor("_Color", color);
            MakeTransparent(m, additive);
            return m;
        }

        private static Material outlineMat;
        public static Material Outline
        {
            get
            {
                // Built once through UnlitMat: opaque, in one fixed colour, with front faces
                // culled.
                if (!outlineMat) outlineMat = UnlitMat("white", Hex("140f1c"), false, false, true);
                return outlineMat;
            }
        }

        // ------------------------------------------------------------------
        // Mesh building
        // ------------------------------------------------------------------
        public const float OutlineStyleMultiplier = 1.35f;

        /// <summary>Create a child GameObject with a MeshFilter + MeshRenderer sharing one mesh.</summary>
        public static GameObject MeshObject(string name, Mesh mesh, Material[] mats, Transform parent,
                                            Vector3 localPos = default, bool shadows = true)
        {
            var go = new GameObject(name);
            // Passing false keeps the local transform, so localPos is relative to the parent.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            // sharedMesh assigns the mesh itself, so every object built from one mesh refers to
            // the same instance.
            var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>(); mr.sharedMaterials = mats;
            // Shadow casting is optional, but every object still receives shadows.
            mr.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            mr.receiveShadows = true;
            return go;
        }

        public static GameObject MeshObject(string name, Mesh mesh, Material mat, Transform parent,
                                            Vector3 localPos = default, bool shadows = true)
            => MeshObject(name, mesh, new[] { mat }, parent, localPos, shadows);

        private static Mesh quadMesh;
        public static GameObject Quad(string name)
        {
            // The quad mesh is built on first use and shared by all quads.
            if (!quadMesh)
            {
                quadMesh = new Mesh { name = "quad" };
                // A unit square centred on the origin in the XY plane.
                quadMesh.vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0),
                                            new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0) };
                // Each UV corner matches its vertex's position, so the texture maps upright and
                // unmirrored.
                quadMesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one };
                // Two triangles cover the square, listed with the same winding, so one side of the
                // quad faces the camera.
                quadMesh.triangles = new[] { 0, 3, 1, 3, 0, 2 };
                quadMesh.RecalculateNormals();
                quadMesh.RecalculateBounds();
            }
            var go = new GameObject(name);
            go.AddComponent<MeshFilter>().sharedMesh = quadMesh;
            // No material is assigned, so callers must set one.
            go.AddComponent<MeshRenderer>();
            return go;
        }

        /// <summary>Records the object's shared mesh in an OwnedMesh component.</summary>
        public static GameObject Owns(GameObject go)
        {
            // Works with a null object or one without a MeshFilter: both simply return go
            // unchanged.
            var meshFilter = go ? go.GetComponent<MeshFilter>() : null;
            // Only an object that has a shared mesh gets the OwnedMesh component.
            if (meshFilter && meshFilter.sharedMesh) go.AddComponent<OwnedMesh>().mesh = meshFilter.sharedMesh;
            return go;
        }

        /// <summary>Adds a dark outline: a scaled child sharing the mesh, drawn front-culled.</summary>
        public static void AddOutline(GameObject go, float thickness = 0.05f)
        {
            var mf = go.GetComponent<MeshFilter>();
            // Objects without a MeshFilter get no outline.
            if (!mf) return;
            var child = new GameObject("outline");
            child.transform.SetParent(go.transform, false);
            var b = mf.sharedMesh.bounds;
            Vector3 s = b.size;
            // The scale grows each axis by `thickness` on both sides, in mesh-local units. For
            // example a 1-unit extent with 0.05 becomes 1.1. The 0.001 floor avoids dividing by
            // zero on flat axes.
            Vector3 scale = new Vector3((s.x + 2 * thickness) / Mathf.Max(0.001f, s.x),
                                        (s.y + 2 * thickness) / Mathf.Max(0.001f, s.y),
                                        (s.z + 2 * thickness) / Mathf.Max(0.001f, s.z));
            child.transform.localScale = scale;
            // Scaling happens around the child's pivot, so this offset moves the scaled bounds
            // centre back onto the original centre. For example centre y 0.5 with scale 1.1 gives
            // an offset of -0.05, and 0.55 - 0.05 = 0.5.
            child.transform.localPosition = Vector3.Scale(b.center, Vector3.one - scale);
            var m = child.AddComponent<MeshFilter>(); m.sharedMesh = mf.sharedMesh;
            var r = child.AddComponent<MeshRenderer>();
            // One outline material per submesh, so every part of the mesh is covered.
            var mats = new Material[mf.sharedMesh.subMeshCount];
            for (int i = 0; i < mats.Length; i++) mats[i] = Outline;
            r.sharedMaterials = mats;
            // The outline shell neither casts nor receives shadows, so it only adds a dark rim.
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
        }
    }
}
