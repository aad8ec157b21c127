/*
 * Defines the shared UI colour palette and a set of static IMGUI drawing helpers that bake
 * text-art pixel maps into point-filtered textures, draw buttons, tabs, close boxes, wells, chips
 * and rules through UxDraw, and lay out wrapped text through UxFont. Pixel maps are turned into
 * textures on first request and cached by id. Wrapped text goes through Fit, which picks a size
 * and line split, memoizes the result per key, and then hands it to DrawFit for drawing or to
 * WrapHeight for measuring. ResetState clears the texture cache, the wrap cache and the lazily
 * built ink table together.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
/// <summary>UX 2.0 颜色基线：Linear/Gamma 双空间 sRGB 值</summary>
public static class UxTokens {
    // 8px spacing scale
    public const float S4 = 4f, S8 = 8f, S12 = 12f, S16 = 16f, S24 = 24f;

    /// <summary>
    /// Each colour is parsed once, when the class is first used, and then read as a plain static
    /// value by every draw helper below.
    /// </summary>
    public static readonly Color Navy900   = Art.Hex("0d1b2e");
    public static readonly Color Navy800   = Art.Hex("13243b");
    public static readonly Color Navy700   = Art.Hex("1a3352");
    public static readonly Color Steel     = Art.Hex("3d4f6a");
    public static readonly Color Ivory     = Art.Hex("f0e8d8");
    public static readonly Color Muted     = Art.Hex("a6a0b6");
    public static readonly Color Violet500 = Art.Hex("7a4cff");
    public static readonly Color Violet300 = Art.Hex("b68cff");
    public static readonly Color Gold      = Art.Hex("f2c96b");
    public static readonly Color Success   = Art.Hex("5ec97b");
    public static readonly Color Danger    = Art.Hex("e05a6a");
    public static readonly Color Disabled  = Art.Hex("394154");
    public static readonly Color SteelHi   = Art.Hex("5a6f8f");
    public static readonly Color Violet700 = Art.Hex("5634c4");
    public static readonly Color VioletInk = Art.Hex("24124f");
    public static readonly Color GoldHi    = Art.Hex("ffe3a0");
    public static readonly Color GoldLo    = Art.Hex("c99a45");
    public static readonly Color GoldInk   = Art.Hex("6e4f19");
    public static readonly Color DangerHi  = Art.Hex("f08a96");
    public static readonly Color DangerLo  = Art.Hex("b5404e");
    public static readonly Color DangerInk = Art.Hex("561923");
    public static readonly Color DisabledInk = Art.Hex("262d3a");
    public static readonly Color Selected  = Art.Hex("1d2a4d");

    /// <summary>
    /// Converts a colour to linear space only when the project renders in Linear colour space; in
    /// Gamma it returns the colour unchanged.
    /// </summary>
    public static Color Tint(Color c)
        => QualitySettings.activeColorSpace == ColorSpace.Linear ? c.linear : c;
}

/// <summary>VIP 桌面部件：像素图、统一字体、自动折行、按钮、标签、关闭零件。</summary>
public static class UxVipDeskParts {
    /// <summary>像素图字母映射表。每个 token 对应唯一 Color32，未映射的字符保持透明。</summary>
    private static Dictionary<char, Color32> ink;
    /// <summary>
    /// Built on first access rather than at class load, so ResetState can set the backing field to
    /// null and have the table rebuilt on the next lookup; any character missing here, such as '.',
    /// is left transparent by Get.
    /// </summary>
    private static Dictionary<char, Color32> Ink => ink ?? (ink = new Dictionary<char, Color32> {
        { 'k', UxTokens.GoldInk },   // 极暗金
        { 'G', UxTokens.GoldLo },    // 暗金
        { 'C', UxTokens.Gold },      // 金
        { 'Y', UxTokens.GoldHi },    // 亮金
        { 'n', UxTokens.VioletInk }, // 极暗紫
        { 'u', UxTokens.Violet700 }, // 暗紫
        { 'v', UxTokens.Violet500 }, // 紫色
        { 'V', UxTokens.Violet300 }, // 亮紫
        { 'I', UxTokens.Ivory },     // 白色
        { 'm', UxTokens.Muted },     // 灰
        { 'T', UxTokens.SteelHi },   // 钢青
        { 'N', UxTokens.Navy900 },   // 邮套底
    });

    /// <summary>
    /// Each entry is a grid of rows read top to bottom; Size takes the width from the first row and
    /// the height from the row count.
    /// </summary>
    static readonly Dictionary<string, string[]> Maps = new Dictionary<string, string[]> {
        { "crown", new[] {
        "..k....kk....k..",
        ".kYk..kYYk..kYk.",
        ".kCk..kCCk..kCk.",
        ".kCCk.kCCk.kCCk.",
        ".kCCCkCCCCkCCCk.",
        ".kCCCCCCCCCCCCk.",
        ".kCCCCCnnCCCCCk.",
        ".kCCCCnVvnCCCCk.",
        ".kCCCCnvunCCCCk.",
        ".kCCCCCnnCCCCCk.",
        ".kYYYYYYYYYYYYk.",
        ".kGGGGGGGGGGGGk.",
        "..kkkkkkkkkkkk..",
    } },
        { "pass", new[] {
        "...I.......I...",
        "..nIn.....nIn..",
        "nvvIvvvvvvvIvvn",
        "nvVVVVVVVVVVVvn",
        "nuuuuuuuuuuuuun",
        "nIIIIIIIIIIIIIn",
        "nIIINNNINNNIIIn",
        "nIIIIINININIIIn",
        "nIIIINNININIIIn",
        "nIIIIINININIIIn",
        "nIIINNNINNNIIIn",
        "nIIIIIIIIIIIIIn",
        "nmmmmmmmmmmmmmn",
        "nnnnnnnnnnnnnnn",
    } },
        { "awakened", new[] {
        "........n........",
        "..I....nIn.......",
        ".III..nIVvn......",
        "..I..nIVVvvn.....",
        "....nIVVVvvvn....",
        ".CCnIVVVVvvvvnCC.",
        "C.nVVVVVvvvvvun.C",
        "kC.nVVVVvvvvun.Ck",
        ".kCCCCCCCCCCCCCk.",
        ".....nvvvvun.....",
        "......nvvun...I..",
        ".......nun...III.",
        "........n.....I..",
    } },
        { "scythe", new[] {
        ".....TTTTTT.....",
        "...TTmmmmmmTkk..",
        "..TmmIIIIIImVk..",
        ".TmII......kGk..",
        ".TI.......kGk...",
        "TI.......kGk....",
        "I.......kGk.....",
        "I......kGk......",
        "......kGk.......",
        ".....kGk........",
        "....kGk.........",
        "...kGk..........",
        "..kGk...........",
        "..kk............",
    } },
        { "bullet", new[] {
        "..V..",
        ".V.V.",
        "V...V",
        ".V.V.",
        "..V..",
    } },
        { "close", new[] {
        "II......II",
        "III....III",
        ".III..III.",
        "..IIIIII..",
        "...IIII...",
        "...IIII...",
        "..IIIIII..",
        ".III..III.",
        "III....III",
        "II......II",
    } },
    };

    /// <summary>
    /// Holds the baked textures keyed by map id; they are created with HideAndDontSave, so this
    /// dictionary is what destroys them again.
    /// </summary>
    static readonly Dictionary<string, Texture2D> baked = new Dictionary<string, Texture2D>();
    /// <summary>
    /// Runs at subsystem registration, before the scene loads, and destroys every cached texture
    /// and empties both caches so a new play session never reuses objects from the previous one.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetState() { foreach (Texture2D t in baked.Values) { if (t) Object.Destroy(t); } baked.Clear(); wraps.Clear(); ink = null; }

    /// <summary>像素图尺寸（逻辑像素单位）。</summary>
    public static Vector2Int Size(string id) {
        // An unknown id gives (0,0), so PixelsSize and PixelsCentered treat it as an empty image.
        return Maps.TryGetValue(id, out string[] map)
            ? new Vector2Int(map[0].Length, map.Length) : Vector2Int.zero;
    }

    /// <summary>取得像素图 texel 贴图（FilterMode.Point，非 per-draw 放大）。</summary>
    public static Texture2D Get(string id) {
        // The bool check on the cached texture fails for a texture that has been destroyed, so
        // such an entry is baked again instead of being returned.
        if (baked.TryGetValue(id, out Texture2D cached) && cached) return cached;
        if (!Maps.TryGetValue(id, out string[] map)) return null;
        // Width comes from the first row; a shorter row leaves its missing tail transparent, and
        // columns beyond the width in a longer row are dropped.
        int w = map[0].Length, h = map.Length;
        Color32[] px = new Color32[w * h];
        for (int row = 0; row < h; row++) {
            for (int col = 0; col < w && col < map[row].Length; col++) {
                if (!Ink.TryGetValue(map[row][col], out Color32 c)) continue;
                // Rows are flipped because texture row 0 is the bottom, while map row 0 is the top
                // line of the picture.
                int x = col, y = h - 1 - row;
                px[y * w + x] = c;
            }
        }
        // Point filtering and clamp wrapping keep each map cell as a hard-edged block when the
        // texture is drawn at a whole-number multiple of its size.
        Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false, false) {
            name = "UxVipDesk " + id, filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave,
        };
        tex.SetPixels32(px);
        // No mipmaps are generated, and the CPU copy is released after upload because the pixels
        // are never read back.
        tex.Apply(false, true);
        baked[id] = tex;
        return tex;
    }

    /// <summary>贴一阵 flat-color 像素图，texel 为逻辑像素大小。</summary>
    public static void Pixels(float x, float y, string id, float texel) {
        // Only draws during Repaint, so calls made during Layout or input events have no effect.
        if (Event.current == null || Event.current.type != EventType.Repaint) return;
        Texture2D tex = Get(id);
        if (!tex) return;
        // The top-left corner is run through the current GUI matrix, and the matrix is then reset
        // to identity, so the texture is drawn at an exact whole-pixel size instead of being
        // scaled again by the matrix; for example texel 2 at scale 1.5 gives 3 screen pixels per
        // cell.
        Matrix4x4 matrix = GUI.matrix;
        float kScale = UxFont.Scale;
        float kPx = Mathf.Max(1f, Mathf.Round(texel * kScale));
        Vector3 pos = matrix.MultiplyPoint3x4(new Vector3(x, y, 0));
        Color savedColor = GUI.color;
        GUI.matrix = Matrix4x4.identity;
        // White RGB keeps the baked colours untinted while still applying the caller's alpha; the
        // finally block restores the matrix and colour even if drawing throws.
        GUI.color = new Color(1f, 1f, 1f, savedColor.a);
        try { GUI.DrawTexture(new Rect(Mathf.Round(pos.x), Mathf.Round(pos.y), tex.width * kPx, tex.height * kPx), tex); }
        finally { GUI.matrix = matrix; GUI.color = savedColor; }
    }

    /// <summary>
    /// Size in logical units is the map's cell count times UxDraw.Texel(texel), the same per-cell
    /// size that PixelsCentered uses to find the top-left corner.
    /// </summary>
    public static Vector2 PixelsSize(string id, float texel) {
        Vector2Int sz = Size(id);
        float kPx = UxDraw.Texel(texel);
        return new Vector2(sz.x * kPx, sz.y * kPx);
    }

    /// <summary>
    /// Half the drawn size is subtracted on each axis so the map's centre lands on c.
    /// </summary>
    public static void PixelsCentered(Vector2 c, string id, float texel) {
        Vector2 sz = PixelsSize(id, texel);
        Pixels(c.x - sz.x / 2, c.y - sz.y / 2, id, texel);
    }

    // ── Display text: size floor of 1.5 physical pixels
    public static Color Faded(Color c) { c.a *= GUI.color.a; return c; }

    /// <summary>
    /// Raises a font size only when it would render smaller than 1.5 physical pixels; at
    /// UxFont.Scale 2 the floor is 0.75.
    /// </summary>
    public static float DisplayPx(float px)
        => Mathf.Max(px, 1.5f / UxFont.Scale);

    public static float DisplayWidth(string text, float px)
        => UxFont.DisplayWidth(text, DisplayPx(px));

    /// <summary>Label at display size, faded by the current GUI alpha</summary>
    public static float Display(Rect r, string text, float px, Color color,
        TextAnchor align = TextAnchor.MiddleCenter, bool shadow = true) {
        // The raised size is passed both as the size and as the final argument, and the colour is
        // multiplied by the current GUI alpha so the label fades along with the surrounding GUI.
        float disp = DisplayPx(px);
        return UxFont.Display(r, text, disp, Faded(color), align, shadow, disp);
    }

    /// <summary>Button label at design size with optional tint override</summary>
    public static void Button(Rect visual, string label, UxDraw.Kind kind, UxDraw.State state,
        float labelPx, Color? tone = null) {
        // The base button is drawn with an empty label, and the label is then drawn here at
        // display size with its own colour rules.
        UxDraw.Button(visual, "", kind, state, labelPx, tone);
        // A disabled button uses the tone override or Muted; otherwise Premium gets dark Navy900
        // text and every other kind gets Ivory.
        Color ink = (state == UxDraw.State.Disabled)
            ? (tone ?? UxTokens.Muted)
            : (kind == UxDraw.Kind.Premium ? UxTokens.Navy900 : UxTokens.Ivory);
        // The label is inset 10 units on each side and 2 at the top and bottom.
        Rect inner = new Rect(visual.x + 10, visual.y + 2, visual.width - 20, visual.height - 4);
        // A pressed button moves its label down by one hairline, so the text appears to sink with
        // the face.
        if (state == UxDraw.State.Pressed) inner.y += UxDraw.Hair;
        Display(inner, label, labelPx, ink,
                shadow: kind != UxDraw.Kind.Premium && state != UxDraw.State.Disabled);
    }

    /// <summary>Tab: navy surface + violet selected indicator</summary>
    public static void Tab(Rect r, string label, bool selected, UxDraw.State state, float labelPx) {
        // H is one hairline, the unit for the chamfer, the outline and the indicator insets below.
        float H = UxDraw.Hair;
        r = UxDraw.Snap(r);
        // Being selected takes priority over hover and press; a pressed tab shares the selected
        // fill, and hover gets Navy700.
        Color fill = selected ? UxTokens.Selected
            : state == UxDraw.State.Pressed ? UxTokens.Selected
            : state == UxDraw.State.Hover ? UxTokens.Navy700 : UxTokens.Navy900;
        Color line = selected
            ? UxTokens.SteelHi
            : (state == UxDraw.State.Hover || state == UxDraw.State.Pressed)
                ? UxTokens.SteelHi : UxTokens.Steel;
        UxDraw.Chamfer(r, fill, H * 2);
        UxDraw.ChamferOutline(r, line, H);
        if (selected) {
            // The selected indicator is a Violet500 bar three texels thick, inset three hairlines
            // from the sides and two from the bottom, with a one-hairline Violet300 highlight
            // along its top edge.
            float t = UxDraw.Texel(3);
            UxDraw.Fill(new Rect(r.x + H * 3, r.yMax - t - H * 2, r.width - H * 6, t),
                        UxTokens.Violet500);
            UxDraw.Fill(new Rect(r.x + H * 3, r.yMax - t - H * 2, r.width - H * 6, H),
                        UxTokens.Violet300);
        }
        // The bottom inset is 6 rather than 4, which keeps the label clear of the indicator bar.
        Rect inner = new Rect(r.x + 10, r.y + 2, r.width - 20, r.height - 6);
        // Only unselected tabs shift their label when pressed; a selected tab keeps its label
        // still.
        if (state == UxDraw.State.Pressed && !selected) inner.y += H;
        Display(inner, label, labelPx, UxTokens.Ivory, shadow: true);
    }

    /// <summary>Close affordance: clean rect + cross → hover/press reacts in place, no motifs</summary>
    public static void Close(Rect r, UxDraw.State state, float crossTexel) {
        // Hover and press both count as hot; press then picks a darker Navy700 fill than hover's
        // Selected.
        bool hot = state == UxDraw.State.Hover || state == UxDraw.State.Pressed;
        UxDraw.Plate(r,
            state == UxDraw.State.Pressed ? UxTokens.Navy700 : (hot ? UxTokens.Selected : UxTokens.Navy900),
            hot ? UxTokens.SteelHi : UxTokens.Navy700,
            UxTokens.Navy900,
            hot ? UxTokens.SteelHi : UxTokens.Steel);
        // The cross is centred in the plate and moves down one hairline while pressed, matching
        // the Button label shift.
        PixelsCentered(r.center + (state == UxDraw.State.Pressed ? new Vector2(0, UxDraw.Hair) : Vector2.zero),
                       "close", crossTexel);
    }

    /// <summary>Portrait/icon well: navy fill + chamfer outline + violet corner brackets</summary>
    public static void IconWell(Rect r, float bracketTexel, bool lit) {
        // Snapping the rect first keeps the chamfer, outline and brackets on the same pixel edges.
        r = UxDraw.Snap(r);
        UxDraw.Chamfer(r, UxTokens.Navy900, UxDraw.Hair * 2);
        UxDraw.ChamferOutline(r, lit ? UxTokens.SteelHi : UxTokens.Steel, UxDraw.Hair);
        UxDraw.Brackets(r, bracketTexel);
    }

    /// <summary>Chip: navy fill + single-line outline, no corner decoration</summary>
    public static void Chip(Rect r, bool lit = false) {
        r = UxDraw.Snap(r);
        UxDraw.Chamfer(r, UxTokens.Navy900, UxDraw.Hair * 2);
        UxDraw.ChamferOutline(r, lit ? UxTokens.SteelHi : UxTokens.Steel, UxDraw.Hair);
    }

    /// <summary>Divider hairline with small circle dot anchors at both ends</summary>
    public static void Rule(float x0, float x1, float y, float dotTexel = 1.5f) {
        // Rules shorter than 8 units are skipped entirely, so the two end dots never overlap.
        if (x1 - x0 < 8) return;
        // The line is raised by half a hairline so its thickness is centred on y, level with the
        // dot centres.
        UxDraw.HLine(x0, x1, y - UxDraw.Hair / 2, UxTokens.Steel);
        UxDraw.PixelsCentered(new Vector2(x0, y), "dot", dotTexel);
        UxDraw.PixelsCentered(new Vector2(x1, y), "dot", dotTexel);
    }

    // ── Text rendering:
    //   Standard line height at design size
    public static float LineHeight(int size, bool bold = false)
        => Mathf.Ceil(Mathf.Max(UxFont.LineHeight(size, bold), size * 1.2f));

    // ── Wrapping cache: memoized by (rendered, width, size, floor, lines, bold) → one fit per state
    private sealed class WrapFit { public string[] Raw; public int Size; public bool Fits; }
    /// <summary>
    /// Key for the wrap cache; Width is stored in quarter units and Text is compared by reference,
    /// so an equal string held in a different instance makes its own entry.
    /// </summary>
    private struct WrapKey : System.IEquatable<WrapKey> {
        public string Text; public int Width, Size, Floor, Lines; public bool Bold;
        public bool Equals(WrapKey o) => ReferenceEquals(Text, o.Text) && Width == o.Width
            && Size == o.Size && Floor == o.Floor && Lines == o.Lines && Bold == o.Bold;
        public override bool Equals(object obj) => obj is WrapKey k && Equals(k);
        /// <summary>
        /// The hash combines every field that Equals compares, multiplying by 31 at each step and
        /// putting Bold in the low bit.
        /// </summary>
        public override int GetHashCode() => (((((Text != null ? Text.GetHashCode() : 0) * 31 + Width) * 31 + Size) * 31 + Floor) * 31 + Lines) * 2 + (Bold ? 1 : 0);
    }
    /// <summary>
    /// Maps a key to its computed fit; Fit clears it completely once it grows past 256 entries.
    /// </summary>
    private static readonly Dictionary<WrapKey, WrapFit> wraps = new Dictionary<WrapKey, WrapFit>();

    // ── Display text: wraps logical lines (Loc result) into at most maxLines physical lines.
    private static WrapFit Fit(string rendered, float width, int size, int floor, int maxLines, bool bold) {
        // Both sizes pass through UxFont.Lifted, and the floor is capped at the size so the shrink
        // loops always run at least once.
        size = UxFont.Lifted(size); floor = Mathf.Min(UxFont.Lifted(floor), size);
        // Width is rounded to quarter units for the key; for example 120.3 gives 481, so tiny
        // float differences reuse the same entry.
        WrapKey key = new WrapKey { Text = rendered, Width = Mathf.RoundToInt(width * 4f), Size = size, Floor = floor, Lines = maxLines, Bold = bold };
        WrapFit hit; if (wraps.TryGetValue(key, out hit)) return hit;
        WrapFit f = new WrapFit();
        string[] lines = null;
        // First tries the whole text on one line, shrinking by at most two steps and never below
        // the floor; size 16 with floor 13 tries 16, 15 and 14.
        for (int s = size; s >= Mathf.Max(floor, size - 2) && lines == null; s--)
            if (UxFont.Width(rendered, s, bold) <= width) { lines = new[] { rendered }; f.Size = s; }
        // If one line fails and more than one is allowed, greedy line breaking is tried at each
        // size from the full size down to the floor.
        for (int s = size; s >= floor && lines == null && maxLines > 1; s--) { lines = Break(rendered, width, s, bold, maxLines); if (lines != null) f.Size = s; }
        f.Fits = lines != null;
        // When nothing fits, Forced truncates at the floor size and Fits stays false; FitsLines
        // and WrapFirstFit read that flag.
        if (lines == null) { lines = Forced(rendered, width, floor, bold, maxLines); f.Size = floor; }
        f.Raw = new string[lines.Length];
        // Lines are measured in their rendered form but stored after Loc.Raw, which is the form
        // DrawFit hands to UxFont.Text.
        for (int i = 0; i < lines.Length; i++) f.Raw[i] = Loc.Raw(lines[i]);
        // The cache is cleared before the new entry is added, so it never holds much more than 256
        // fits.
        if (wraps.Count > 256) wraps.Clear();
        wraps[key] = f;
        return f;
    }
    // No Lift here (Fit passes the lifted size); plain UxFont widths.
    private static string[] Break(string rendered, float width, int size, bool bold, int maxLines) {
        // Greedy splitting on single spaces; it returns null whenever the text cannot be laid out
        // within width and maxLines without truncation.
        string[] words = rendered.Split(' ');
        var lines = new List<string>(maxLines); string cur = null;
        foreach (string w in words) {
            // Empty pieces from repeated spaces are dropped, so runs of spaces collapse to one in
            // the output.
            if (w.Length == 0) continue;
            string cand = cur == null ? w : cur + " " + w;
            if (UxFont.Width(cand, size, bold) <= width) { cur = cand; continue; }
            // A first word that is too wide by itself can never fit, so this size fails.
            if (cur == null) return null;
            lines.Add(cur); cur = w;
            // Starting a new line once maxLines lines are already full, or with a word too wide
            // alone, fails; with maxLines 2, "a b c" laid out as "a b" / "c" succeeds.
            if (lines.Count >= maxLines || UxFont.Width(cur, size, bold) > width) return null;
        }
        if (cur != null) lines.Add(cur);
        // The last partial line is added after the loop, and the line count is checked once more
        // against maxLines.
        return lines.Count <= maxLines ? lines.ToArray() : null;
    }
    private static string[] Forced(string rendered, float width, int size, bool bold, int maxLines) {
        string[] words = rendered.Split(' ');
        var lines = new List<string>(maxLines);
        int i = 0;
        // Fills up to maxLines minus one lines greedily, leaving the last line for whatever
        // remains.
        while (lines.Count < maxLines - 1 && i < words.Length) {
            string w = words[i++];
            // A single word wider than the line is truncated with UxFont.FitString and takes a
            // line by itself.
            if (UxFont.Width(w, size, bold) > width) { lines.Add(UxFont.FitString(w, width, size, bold)); continue; }
            while (i < words.Length && UxFont.Width(w + " " + words[i], size, bold) <= width)
                w = w + " " + words[i++];
            lines.Add(w);
        }
        // All remaining words are joined into the final line and truncated to the width, so the
        // result never has more than maxLines lines.
        if (i < words.Length) lines.Add(UxFont.FitString(string.Join(" ", words, i, words.Length - i), width, size, bold));
        return lines.Count > 0 ? lines.ToArray() : new[] { "" };
    }
    private static float DrawFit(Rect r, WrapFit f, Color color, TextAnchor align, bool bold, out float firstLine) {
        // The block height is the line height times the number of lines, and every line uses the
        // single size chosen by Fit.
        float lh = LineHeight(f.Size, bold), block = lh * f.Raw.Length;
        firstLine = lh;
        // The upper, middle or lower part of align decides where the block starts; for example two
        // 20-unit lines, middle-aligned in a rect at y 0 with height 100, start at y 30.
        float block0 = (align == TextAnchor.UpperLeft || align == TextAnchor.UpperCenter || align == TextAnchor.UpperRight)
            ? r.y : (align == TextAnchor.LowerLeft || align == TextAnchor.LowerCenter || align == TextAnchor.LowerRight)
            ? r.yMax - block : r.center.y - block / 2;
        // Each line sits in its own rect exactly one line tall, so only the left, centre or right
        // part of align is kept, and it is turned into the matching middle anchor.
        TextAnchor la = align == TextAnchor.UpperLeft || align == TextAnchor.MiddleLeft
            || align == TextAnchor.LowerLeft ? TextAnchor.MiddleLeft
            : (align == TextAnchor.UpperRight || align == TextAnchor.MiddleRight
                || align == TextAnchor.LowerRight ? TextAnchor.MiddleRight : TextAnchor.MiddleCenter);
        for (int i = 0; i < f.Raw.Length; i++)
            UxFont.Text(new Rect(r.x, block0 + i * lh, r.width, lh), f.Raw[i], f.Size, color, la, bold, f.Size);
        return block;
    }
    // Wrapped text at Fit size; lines that still overflow get Forced ellipsis: draws and returns visual block height (multiple of LineHeight(f.Size, bold))
    public static float Wrap(Rect r, string text, int size, Color color,
        TextAnchor align, out float firstLine, int maxLines = 2, bool bold = false, int floor = 13) {
        // A null translation becomes an empty string, and the rect width is the wrap width, so the
        // height drawn matches WrapHeight for the same width and arguments.
        return DrawFit(r, Fit(Loc.T(text) ?? "", r.width, size, floor, maxLines, bold), color, align, bold, out firstLine);
    }

    /// <summary>块高度（逻辑像素）— 按 Fit 后最终 size 的 LineHeight × 实际行数（若 Forced 多塞行则反映实际）</summary>
    public static float WrapHeight(float width, string text, int size, int maxLines = 2, bool bold = false, int floor = 13) {
        // This uses the same Fit call as Wrap, so measuring before drawing costs nothing extra on
        // the second call.
        WrapFit f = Fit(Loc.T(text) ?? "", width, size, floor, maxLines, bold);
        return LineHeight(f.Size, bold) * f.Raw.Length;
    }

    /// <summary>候选字号/行数能整句 fit（Break 成功、无行超宽），供组合布局 fallback 判定</summary>
    public static bool FitsLines(float width, string text, int size, int maxLines, bool bold = false)
        => Fit(Loc.T(text) ?? "", width, size, size, maxLines, bold).Fits;

    /// <summary>组合布局：逐候选尝试宽度/行数限制，第一个整句 fit 的候选用它画；全都 fit 不了就走最后一个候选的强制折行降级。</summary>
    public static float WrapFirstFit(Rect r, string[] candidates, int size, Color color, TextAnchor align, int maxLines = 2, bool bold = false, int floor = 13) {
        // Every candidate except the last is drawn only if it fits completely; the floor still
        // allows shrinking within each candidate.
        for (int i = 0; i < candidates.Length - 1; i++) {
            WrapFit f = Fit(Loc.T(candidates[i]) ?? "", r.width, size, floor, maxLines, bold);
            if (f.Fits) return DrawFit(r, f, color, align, bold, out _);
        }
        // The last candidate is always drawn through Wrap, falling back to forced truncation if it
        // does not fit.
        return Wrap(r, candidates[candidates.Length - 1], size, color, align, out _, maxLines, bold, floor);
    }
}
}
