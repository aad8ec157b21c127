/*
 * Turns character-grid pixel maps into point-filtered, clamped textures on demand, cached by the
 * full id, and keeps a second cache of 1x1 solid-color textures keyed by RGB. Get resolves an id
 * to its base map through Base, mirrors it if the suffix asks, writes row 0 to the texture's top
 * row, and uploads it once. Size reports a map's cell dimensions without baking anything.
 * ResetState destroys and empties both caches when the runtime starts up.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// The Quest vignette's bitmap ornaments: one character per pixel, a fixed hex palette, rows north
    /// first. Baked once per id to a point-filtered texture; a "bracket" id's "-tr", "-bl" and "-br"
    /// suffixes mirror the corner at bake.
    /// </summary>
    public static class UxArt
    {
        /// <summary>
        /// Any character missing from this palette, such as '.', is never written, so its texel
        /// keeps the default Color32 of all zeros: fully transparent.
        /// </summary>
        private static readonly Dictionary<char, Color32> Ink = new Dictionary<char, Color32>
        {
            { 'k', Art.Hex("3a2a12") }, { 'Y', Art.Hex("fbe6b0") }, { 'G', Art.Hex("e0b25e") }, { 's', Art.Hex("ffe08a") },
            { 'o', Art.Hex("140d24") }, { 'I', Art.Hex("f0e8d8") }, { 'd', Art.Hex("c9bfa8") },
            { 'V', Art.Hex("b68cff") }, { 'v', Art.Hex("7a4cff") }, { 'u', Art.Hex("5634c4") }, { 'W', Art.Hex("fbf6ff") },
            { 'C', Art.Hex("f2c96b") }, { 'c', Art.Hex("c99a45") }, { 'h', Art.Hex("ffe9a8") }, { 'T', Art.Hex("5a6f8f") },
        };

        /// <summary>
        /// Get takes every map's width from row 0 and reads each row up to that width with no
        /// per-row bound, so every row must be at least as long as the first.
        /// </summary>
        private static readonly Dictionary<string, string[]> Maps = new Dictionary<string, string[]>
        {
            { "bracket", new[] {
                "kkkkkkkkkk", "kYYYYYYYYk", "kYGGGGGGGk", "kYGkkkkkkk", "kYGk......",
                "kYGk.s....", "kYGk......", "kYGk......", "kYGk......", "kkkk......" } },
            { "gem", new[] {
                "....o....", "...oWo...", "..oWVvo..", ".oWVVvvo.", "oWVVVvvuo",
                ".oVVvvuo.", "..ovvuo..", "...ouo...", "....o...." } },
            { "coin", new[] {
                "...oooo...", "..ohhhCo..", ".ohCCCCco.", "ohCCCCCCco", "ohCCCCCCco",
                "oCCCCCCCco", "oCCCCCCcco", ".oCCCCcco.", "..occcco..", "...oooo..." } },
            { "dot", new[] { ".T.", "TTT", ".T." } },
            { "back", new[] {
                "....I......", "...II......", "..III......", ".IIIIIIIIII", "IIIIIIIIIII",
                ".IIIIIIIIII", "..III......", "...II......", "....I......" } },
            { "store", new[] {
                "............", ".oooooooooo.", "ovvIIvvIIvvo", "ovvIIvvIIvvo", "ovvIIvvIIvvo",
                ".oooooooooo.", "..oIo..oIo..", "..oIo..oIo..", ".oooooooooo.", ".oIIIIIIIIo.",
                ".oddddddddo.", ".oooooooooo." } },
            { "crown", new[] {
                "............", "............", ".o...oo...o.", "oIo.oIIo.oIo", "oIIoIIIIoIIo",
                "oIIIIVVIIIIo", "oIIIVVVVIIIo", "oIIIIVVIIIIo", "oddddddddddo", ".oooooooooo.",
                "............", "............" } },
            { "person", new[] {
                "............", "....oooo....", "...oIIIIo...", "...oIIIIo...", "...oIIIdo...",
                "....oooo....", "...oooooo...", "..oVVVVVvo..", ".oVVVVVVvvo.", ".oVVVVVVvvo.",
                ".oooooooooo.", "............" } },
            { "gift", new[] {
                "............", "...oo..oo...", "..oIIooIIo..", "..ooIIIIoo..", ".ooooIIoooo.",
                ".oVVVIIVVvo.", ".oooooooooo.", "..oVVIIVvo..", "..oVVIIVvo..", "..oVVIIVvo..",
                "..oooooooo..", "............" } },
            { "crystal", new[] {
                ".....o....I.", "....oWo..III", "...oWVvo..I.", "..oWVVvvo...", ".oWVVVvvvo..",
                "oWVVVVvvvuo.", ".oVVVvvvuo..", "..oVvvvuo...", "I..ovvuo....", "III.ouo.....",
                "I....o......", "............" } },
        };

        private static readonly Dictionary<string, Texture2D> baked = new Dictionary<string, Texture2D>();
        // solid tints as 1x1 textures, baked once per hue and drawn scaled with DrawTexture
        private static readonly Dictionary<int, Texture2D> swatches = new Dictionary<int, Texture2D>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetState()
        {
            foreach (Texture2D tex in baked.Values)
                if (tex) Object.Destroy(tex);
            foreach (Texture2D tex in swatches.Values)
                if (tex) Object.Destroy(tex);
            baked.Clear();
            swatches.Clear();
        }

        public static Vector2Int Size(string id)
        {
            string[] map;
            // Width is the length of the first row and height is the row count, e.g. "dot" gives
            // (3, 3). An unknown id gives zero.
            return Maps.TryGetValue(Base(id), out map) ? new Vector2Int(map[0].Length, map.Length) : Vector2Int.zero;
        }

        private static string Base(string id)
        {
            // Only ids that start with "bracket" are stripped to a base name. Any other id must
            // match a key exactly, so a suffixed non-bracket id like "gem-tr" finds no map and Get
            // returns null.
            return id.StartsWith("bracket") ? "bracket" : id;
        }

        public static Texture2D Get(string id)
        {
            Texture2D cached;
            // The cache is keyed by the full id, so each bracket corner is baked and stored
            // separately. The truthiness test catches a texture that has been destroyed, which is
            // then rebaked.
            if (baked.TryGetValue(id, out cached) && cached) return cached;
            string[] map;
            if (!Maps.TryGetValue(Base(id), out map)) return null;
            // "-tr" mirrors columns only, "-bl" rows only, and "-br" both, which turns the corner
            // by half a turn. A plain "bracket" is drawn as written.
            bool r = id.EndsWith("-tr") || id.EndsWith("-br");
            bool b = id.EndsWith("-bl") || id.EndsWith("-br");
            int w = map[0].Length;
            int h = map.Length;
            Color32[] px = new Color32[w * h];
            for (int row = 0; row < h; row++)
                for (int col = 0; col < w; col++)
                {
                    // The source cell is read from the mirrored position, while the destination
                    // keeps its unmirrored index.
                    int mc = r ? w - 1 - col : col;
                    int mr = b ? h - 1 - row : row;
                    Color32 c;
                    // Texture rows count up from the bottom, so map row r goes to row h-1-r. With
                    // h = 10, map row 0 lands in texture row 9, the top.
                    if (Ink.TryGetValue(map[mr][mc], out c))
                        px[(h - 1 - row) * w + col] = c;
                }
            // No mip chain, and the last argument false means sRGB rather than linear data.
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false, false);
            tex.name = "Ux " + id;
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.SetPixels32(px);
            // The second argument drops the CPU-side copy after upload, so the pixels can't be
            // read or changed again. A rebake makes a new texture.
            tex.Apply(false, true);
            baked[id] = tex;
            return tex;
        }

        /// <summary>A point-filtered solid of the color (alpha dropped), baked lazily per hue.</summary>
        public static Texture2D Swatch(Color c)
        {
            Color32 px = c;
            // Only the RGB bytes are packed, so colors that differ only in alpha share one swatch.
            // The conversion to Color32 also merges floats that quantize to the same bytes. For
            // example, (1, 0, 0) becomes key 0xFF0000.
            int key = px.r << 16 | px.g << 8 | px.b;
            Texture2D cached;
            if (swatches.TryGetValue(key, out cached) && cached) return cached;
            Texture2D tex = new Texture2D(1, 1, TextureFormat.RGBA32, false, false);
            tex.name = "Ux swatch";
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.HideAndDontSave;
            // Alpha is set to 255 after the key is formed, so every swatch is opaque. Any
            // translucency has to come from the color used at draw time.
            px.a = 255;
            tex.SetPixels32(new[] { px });
            tex.Apply(false, true);
            swatches[key] = tex;
            return tex;
        }
    }
}
