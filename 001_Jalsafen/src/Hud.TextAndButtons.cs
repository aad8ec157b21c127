/*
 * Draws the HUD's text and basic widgets for Unity's immediate-mode GUI. Text is the funnel for
 * labels: it looks up the translation with Loc.T, swaps typographic characters for ASCII with
 * SafeText, and shrinks Portuguese lines with Fitted before drawing a shadow and then the label.
 * Bar, Button and CloseX build on Rect, Frame and Text, and all of these write into the shared
 * style object, so each call sets size and colours again before drawing. Button and CloseX clear
 * the shared clicked flag when they accept a click, so widgets drawn later in the same pass do not
 * react to it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
public partial class Hud : MonoBehaviour {
    /// <summary>
    /// Replaces dashes, arrows, quotes, stars and similar characters with ASCII, for example an en
    /// dash becomes '-' and a right arrow becomes "-&gt;". A string with no such character comes
    /// back as the same instance.
    /// </summary>
    static string SafeText(string s) {
        // v9: monospace bitmap safety. Check before allocating: most HUD labels are clean.
        if (string.IsNullOrEmpty(s)) return s;
        bool rare = false;
        for (int i = 0; i < s.Length; i++) {
            char t = s[i];
            // The t > 127 test keeps ASCII characters away from the switch. SafeSwap must list the
            // same characters as the switch below, or strings whose only odd character is missing
            // from SafeSwap pass through unchanged.
            if (t > 127 && SafeSwap(t)) { rare = true; break; }
        }
        if (!rare) return s;
        // The extra capacity leaves room for the arrows and the ellipsis, which grow to two or
        // three characters.
        var sb = new System.Text.StringBuilder(s.Length + 4);
        for (int i = 0; i < s.Length; i++) {
            char ch = s[i];
            switch (ch) {
                case '\u2012': case '\u2013': case '\u2014': case '\u2212': sb.Append('-'); break;
                case '\u2192': sb.Append("->"); break;
                case '\u2190': sb.Append("<-"); break;
                case '\u2248': sb.Append('~'); break;
                case '\u00d7': sb.Append('x'); break;
                case '\u25a0': case '\u2605': sb.Append('*'); break;
                case '\u25a1': case '\u2606': sb.Append('o'); break;
                case '\u2018': case '\u2019': sb.Append('\''); break;
                case '\u201c': case '\u201d': sb.Append('"'); break;
                case '\u2026': sb.Append("..."); break;
                default: sb.Append(ch); break;
            }
        }
        return sb.ToString();
    }
    static bool SafeSwap(char ch) {
        switch (ch) {
            case '\u2012': case '\u2013': case '\u2014': case '\u2018': case '\u2019': case '\u201c':
            case '\u201d': case '\u2026': case '\u2190': case '\u2192': case '\u2212': case '\u2248':
            case '\u25a0': case '\u25a1': case '\u2605': case '\u2606': case '\u00d7':
                return true;
            default: return false;
        }
    }
    // Portuguese lines are intrinsically longer than the English cut. Measure the text against
    // its rect and only then shrink overlong lines; results are cached per text, size, rect and style.
    int Fitted(string s, int size, Rect r) {
        // Width and height are rounded before they go into the key. Bit 16 marks word wrap, above
        // the FontStyle values 0 to 3, so wrapped and unwrapped measurements of the same text get
        // separate entries.
        var key = (s, size, Mathf.RoundToInt(r.width), Mathf.RoundToInt(r.height), ((int)style.fontStyle) | (style.wordWrap ? 16 : 0));
        if (fittedSizes.TryGetValue(key, out int cached)) return cached;
        // Clearing the whole cache once it passes 2048 entries keeps memory bounded when the text
        // changes often.
        if (fittedSizes.Count > 2048) fittedSizes.Clear();
        measured.text = s;
        int fitted = size;
        style.fontSize = size;
        if (!style.wordWrap) {
            float w = style.CalcSize(measured).x;
            // Single-line text scales by the width ratio, with 2px of slack and a floor of 62% of
            // the size. Example: size 20, width 100, measured 150 gives floor(13.33) = 13, which
            // is above round(12.4) = 12, so the result is 13.
            if (w > r.width + 2f)
                fitted = Mathf.Max(Mathf.RoundToInt(size * 0.62f), Mathf.FloorToInt(size * r.width / w));
        } else {
            // Wrapped text steps down one point at a time until its height fits within r.height +
            // 3 or the size reaches the floor. For size 16 the floor is max(9, 12) = 12.
            int floor = Mathf.Max(9, Mathf.RoundToInt(size * 0.75f));
            while (style.fontSize > floor && style.CalcHeight(measured, r.width) > r.height + 3f) style.fontSize--;
            fitted = style.fontSize;
        }
        fittedSizes[key] = fitted;
        return fitted;
    }
    /// Messages may carry an "EX...): " prefix from their producers. Strip only that framing tag,
    /// preserving every character of the following free text.
    static string StripExTag(string s) {
        // Only strips when "): " begins at index 1 to 29. Example: "EX12): hi" finds it at index 4
        // and returns "hi".
        if (string.IsNullOrEmpty(s) || !s.StartsWith("EX")) return s;
        int close = s.IndexOf("): ");
        if (close <= 0 || close >= 30) return s;
        return s.Substring(close + 3);
    }
    void Text(Rect r, string s, int size, Color c, TextAnchor a = TextAnchor.UpperLeft, bool shadow = true) {
        if (gate03Style) { Gate03Text(r, s, size, c, a, true); return; }
        // Layout and input events return without drawing, so labels are painted once per frame.
        // When Event.current is null, drawing goes ahead.
        if (Event.current != null && Event.current.type != EventType.Repaint) return;
        // Every HUD string funnels through here, so this one spot both packages it (bitmap-safe
        // characters) and lets a Portuguese dictionary entry replace it whole.
        // Dictionary first (it is the authored full sentence); the residual packager then only handles
        // whatever the file did not know, so the two never fight.
        s = SafeText(Loc.T(s));
        style.fontSize = size; style.alignment = a;
        // Fitting applies only to Portuguese, either to short single-line rects without newlines
        // or to wrapped rects under 400px tall. Every other case keeps the requested size.
        if (Loc.Pt && !style.wordWrap && r.width > 24f && r.height < 72f && s.IndexOf('\n') < 0)
            style.fontSize = Fitted(s, size, r);
        else if (Loc.Pt && style.wordWrap && r.height < 400f && r.width > 40f)
            style.fontSize = Fitted(s, size, r);
        if (shadow) {
            // All four state colours are set so that hovering does not recolour the text. The
            // shadow is three black copies at 90% of the text's alpha, offset by (+2,+2), (-1,0)
            // and (+1,-1).
            style.normal.textColor = style.hover.textColor = style.active.textColor = style.focused.textColor = new Color(0, 0, 0, c.a * 0.9f);
            var rr = new Rect(r.x + 2, r.y + 2, r.width, r.height); GUI.Label(rr, s, style);
            var q = new Rect(r.x - 1, r.y, r.width, r.height); GUI.Label(q, s, style);
            var w = new Rect(r.x + 1, r.y - 1, r.width, r.height); GUI.Label(w, s, style);
        }
        style.normal.textColor = style.hover.textColor = style.active.textColor = style.focused.textColor = c;
        GUI.Label(r, s, style);
    }
    // A snug bar: black frame hugging the fill, tinted empty space, glossy highlight on top
    // and a bright edge at the right end of the fill.
    void Bar(Rect r, float frac, Color fill, Color back, string label = null, int size = 16) {
        Rect(r, new Color(0, 0, 0, 0.85f));
        var ir = new Rect(r.x + 2, r.y + 2, r.width - 4, r.height - 4);
        Rect(ir, back);
        // Rounds the fill width to an even number of pixels. Example: an inner width of 96 at 0.33
        // gives 31.68/2 = 15.84, which rounds to 16, so the fill is 32px.
        float fw = Mathf.Round(ir.width * Mathf.Clamp01(frac) / 2) * 2;
        Rect(new Rect(ir.x, ir.y, fw, ir.height), fill);
        Rect(new Rect(ir.x, ir.y, fw, Mathf.Max(2, ir.height * 0.3f)), new Color(1, 1, 1, 0.18f));
        // The bottom shade and the edge need more than 2px of fill. The edge is skipped once the
        // fill reaches within 1px of the end.
        if (fw > 2) {
            Rect(new Rect(ir.x, ir.yMax - Mathf.Max(1, ir.height * 0.2f), fw, Mathf.Max(1, ir.height * 0.2f)), new Color(0, 0, 0, 0.22f));
            if (fw < ir.width - 1)
                Rect(new Rect(ir.x + fw - 2, ir.y, 2, ir.height), Color.Lerp(fill, Color.white, 0.6f));
        }
        if (label != null) Text(r, label, size, Color.white, TextAnchor.MiddleCenter);
    }
    /// <summary>
    /// Draws a 30px square near the panel's top-right corner, with an X made of two diagonals of
    /// twelve 3px squares. It returns true for a left click while the mouse is over it.
    /// </summary>
    bool CloseX(Rect panel) {
        var r = new Rect(panel.xMax - 40, panel.y + 10, 30, 30);
        bool hov = r.Contains(mouse);
        Rect(r, hov ? new Color(0.45f, 0.12f, 0.12f, 1) : new Color(0.1f, 0.08f, 0.14f, 1));
        Frame(r, hov ? Art.Hex("ff8a7a") : new Color(1, 1, 1, 0.25f));
        var xc = hov ? Color.white : Art.Hex("c8c0b0");
        for (int i = 0; i < 12; i++) {
            Rect(new Rect(r.x + 8 + i, r.y + 8 + i, 3, 3), xc);
            Rect(new Rect(r.x + 19 - i, r.y + 8 + i, 3, 3), xc);
        }
        if (hov && clicked && clickButton == 0) { clicked = false; Sfx.Play("ui", 0.5f); return true; }
        return false;
    }
    /// <summary>
    /// A disabled button never counts as hovered, so it can never return true. While pressed, the
    /// button moves its label down 1px.
    /// </summary>
    bool Button(Rect r, string label, int size = 18, bool enabled = true) {
        if (gateStyle) return GateButton(r, label, size, enabled);
        bool hov = r.Contains(mouse) && enabled;
        bool down = hov && GameInput.LMB;
        Rect(new Rect(r.x + 2, r.y + 3, r.width, r.height), new Color(0, 0, 0, 0.35f)); // drop shadow
        Rect(r, !enabled ? new Color(0.06f, 0.055f, 0.07f, 0.9f) : down ? new Color(0.16f, 0.12f, 0.07f, 0.97f) : hov ? new Color(0.22f, 0.17f, 0.1f, 0.97f) : new Color(0.1f, 0.085f, 0.12f, 0.95f));
        if (hov && !down) // soft glow from the top
            for (int i = 0; i < 3; i++)
                Rect(new Rect(r.x, r.y, r.width, r.height * (3 - i) / 6f), new Color(1f, 0.85f, 0.5f, 0.04f));
        Rect(new Rect(r.x + 2, r.y + (down ? 3 : 2), r.width - 4, 1), new Color(1, 1, 1, enabled ? 0.12f : 0.04f)); // top bevel
        Rect(new Rect(r.x + 2, r.yMax - 3, r.width - 4, 1), new Color(0, 0, 0, 0.35f));
        Frame(r, !enabled ? new Color(0.25f, 0.22f, 0.2f, 1) : hov ? Art.Hex("ffe08a") : new Color(0.62f, 0.5f, 0.32f, 1), hov ? 2 : 1);
        var rr = down ? new Rect(r.x, r.y + 1, r.width, r.height) : r;
        Text(rr, label, size, enabled ? (hov ? Art.Hex("fff4d8") : Color.white) : new Color(0.5f, 0.48f, 0.45f), TextAnchor.MiddleCenter);
        if (hov && clicked && clickButton == 0) { clicked = false; Sfx.Play("ui", 0.6f); return true; }
        return false;
    }
    Vector2 ToGUI(Vector3 world) {
        var cam = PixelCamera.I;
        // The sentinel (-999, -999) stands for no camera or a point behind the camera (z < 0),
        // which keeps the result off screen.
        if (!cam) return new Vector2(-999, -999);
        var g = cam.WorldToGUI(world);
        if (g.z < 0) return new Vector2(-999, -999);
        return new Vector2(g.x / ui, g.y / ui); // divided by the current UI scale
    }
    public static bool MinimalHud {
        get {
            if (TouchControls.Active) return true;
            // A negative hudMin means the value has not been read yet, so PlayerPrefs is read only
            // once. The setter changes just this cached value, and touch mode forces the minimal
            // HUD whatever it holds.
            if (hudMin < 0) {
                hudMin = 0;
                try { hudMin = PlayerPrefs.GetInt("ps_hudmin", 0); } catch { }
            }
            return hudMin == 1;
        }
        set { hudMin = value ? 1 : 0; }
    }
    static float GuiDt {
        get {
            // Returns zero outside repaint, so animations that add this value advance once per
            // frame even though OnGUI runs for several events.
            if (Event.current == null || Event.current.type != EventType.Repaint) return 0f;
            return Time.unscaledDeltaTime * 2f;
        }
    }
    void OnGUI() {
        MobilePerf.HudBegin();
        // The finally block makes sure HudEnd is paired with HudBegin even when DrawGui throws.
        try { DrawGui(); }
        finally { MobilePerf.HudEnd(); }
    }
    static bool TouchDragPass {
        get {
            // Is true only for mouse down or drag events in touch mode, and only when the layout
            // is not being edited, no panel or class choice is open and a player exists.
            if (TouchLayout26.Editing) return false;
            if (!TouchControls.Active) return false;
            if ((I && I.contractsGuiOwned29) || TouchControls.PanelOpen || TouchControls.HideWorldButtons || Game.ChoosingClass || !Player.I)
                return false;
            var t = Event.current.type;
            return t == EventType.MouseDrag || t == EventType.MouseDown;
        }
    }
}
}
