using UnityEngine;

namespace Jalsafen
{
    // A saturation offset for materials: the player's colour setting plus, on
    // touch devices, a configurable phone boost. No contrast, gain or tint is
    // touched.
    public static class ColorBoost
    {
        static float level = -1f;
        // 0 = desaturated, 1 = standard (default), 2 = most vivid.
        public static float Level
        {
            get
            {
                if (level < 0f) { level = 1f; try { level = PlayerPrefs.GetFloat("ps_color", 1f); } catch { } }
                return level;
            }
            set { level = Mathf.Clamp(value, 0f, 2f); try { PlayerPrefs.SetFloat("ps_color", level); } catch { } }
        }
        // The delta a caller adds to a static material's base _Saturation:
        // the phone boost on touch devices, plus 40 per level step away from standard.
        public static float Offset => (TouchControls.Active ? LiveConfig.F("look.phoneSat", 16f, 0f, 50f) : 0f) + (Level - 1f) * 40f;
        // Recomputing from the base - not from whatever the uniform already
        // holds - is what lets the control move the world in either
        // direction, instead of only ever adding to the boost.
        public static float Apply(float baseSat) => Mathf.Clamp(baseSat + Offset, -100f, 100f);
    }
}
