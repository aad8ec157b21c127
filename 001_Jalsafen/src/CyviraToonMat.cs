using UnityEngine;

namespace Jalsafen {

// Cached toon shader and the material factory built on it.
public static class CyviraToonMat {
    public const int RowField = 0, RowDay = 1, RowNight = 2, RowCracked = 3;
    static Shader shader;
    static bool tried;

    public static Shader Shader {
        get {
            // The lookup runs once; a missing or unsupported shader stays null for the session,
            // and every factory then returns null.
            if (!tried) {
                tried = true;
                shader = Shader.Find("Jalsafen/CyviraToon");
                if (shader && !shader.isSupported) shader = null;
            }
            return shader;
        }
    }

    public static Material Row(string tex, Color tint, int row, Color emission, float rim = 0.35f) {
        Shader s = Shader;
        if (!s) return null;
        // The name carries texture and row, e.g. "CyviraToon|grass|2", so instances are told
        // apart in a frame debugger.
        Material m = new Material(s) { name = "CyviraToon|" + tex + "|" + row };
        Texture2D t = Art.Tex(tex);
        if (t) { m.SetTexture("_BaseMap", t); m.mainTexture = t; }
        m.SetColor("_BaseColor", tint);
        m.SetColor("_EmisBase", emission);
        m.SetFloat("_RowMode", row);
        // Rim emission applies only on the night row; every other row gets zero regardless of rim.
        m.SetFloat("_EmRim", row == RowNight ? rim : 0f);
        return m;
    }

    // An index texture looks its colours up in the given palette ramp.
    public static Material Palette(string indexTex, Texture2D palette, int row, float rim = 0.35f) {
        // White tint and black emission so the palette lookup alone sets the colour.
        Material m = Row(indexTex, Color.white, row, Color.black, rim);
        if (!m) return null;
        m.SetTexture("_CyviraPal", palette);
        m.SetFloat("_PalOn", 1f);
        return m;
    }

    // Authored props: a day tint, a night tint and an optional glow mask with its colour.
    public static Material Prop(string tex, Color dayTint, Color nightTint,
                                string glowMask = null, Color glow = default) {
        // Always the field row with no rim; the night look comes from _NightColor instead.
        Material m = Row(tex, dayTint, RowField, Color.black, 0f);
        if (!m) return null;
        m.SetColor("_NightColor", nightTint);
        if (!string.IsNullOrEmpty(glowMask)) {
            // A glow mask name that doesn't resolve still sets a null texture here.
            m.SetTexture("_GlowMap", Art.Tex(glowMask));
            m.SetColor("_GlowColor", glow);
        }
        return m;
    }
}
}
