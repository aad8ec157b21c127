/*
 * Resolves the hero nameplate style from a validation override, else Floating in art-review or
 * validation mode, else a PlayerPrefs value read once and cached. While isolated or overridden,
 * writes only replace the override; otherwise they persist to PlayerPrefs.
 */
using UnityEngine;

namespace Jalsafen
{
    /// <summary>Chooses the hero nameplate style.</summary>
    public static class HeroNameplateSettings06
    {
        const string PreferenceKey = "ps_nameplate_style06";
        static HeroNameplateStyle06? validationOverride;
        /// <summary>
        /// -1 marks the preference as not yet read.
        /// </summary>
        static int savedStyle = -1;
        static bool Isolated => Online.LocalArtReview || ArtAssets.ValidationMode;

        /// <summary>
        /// Any value other than Integrated, including out-of-range casts, becomes Floating.
        /// </summary>
        static HeroNameplateStyle06 Valid(HeroNameplateStyle06 value)
            => value == HeroNameplateStyle06.Integrated ? HeroNameplateStyle06.Integrated : HeroNameplateStyle06.Floating;

        /// <summary>
        /// Temporary validation-only selector. Setting this does not save or restore
        /// the player's ordinary HUD preference; setting null resumes normal reads.
        /// </summary>
        public static HeroNameplateStyle06? ValidationOverride
        {
            get => validationOverride;
            set => validationOverride = value.HasValue ? Valid(value.Value) : null;
        }

        public static HeroNameplateStyle06 Style
        {
            get
            {
                if (validationOverride.HasValue) return validationOverride.Value;
                if (Isolated) return HeroNameplateStyle06.Floating;
                if (savedStyle < 0)
                {
                    // Set before the read so a throwing PlayerPrefs call still caches a value and
                    // is not retried.
                    savedStyle = 0;
                    try { savedStyle = (int)Valid((HeroNameplateStyle06)PlayerPrefs.GetInt(PreferenceKey, 0)); }
                    catch { }
                }
                return (HeroNameplateStyle06)savedStyle;
            }
            set
            {
                value = Valid(value);
                if (Isolated || validationOverride.HasValue) { validationOverride = value; return; }
                // Skips the disk write when the cached style already matches.
                if (savedStyle == (int)value) return;
                savedStyle = (int)value;
                try { PlayerPrefs.SetInt(PreferenceKey, savedStyle); PlayerPrefs.Save(); } catch { }
            }
        }

        /// <summary>
        /// Clears the cache and override at startup so static state does not carry between play
        /// sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset() { savedStyle = -1; validationOverride = null; }
    }
}
