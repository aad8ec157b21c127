/*
 * Reports a display pixel ratio for pause screens. PixelRatio returns a set validation override
 * while ArtAssets.ValidationMode is on, otherwise a value computed once per frame and cached
 * against Time.frameCount. ValidRatio sanitizes every result.
 */
using UnityEngine;

namespace Jalsafen
{
    public static class PauseDisplayMetrics
    {
        /// <summary>
        /// -1 never equals Time.frameCount, so the first read always recomputes.
        /// </summary>
        static int cachedFrame = -1;
        static float cachedRatio = 1f;
        static float? validationOverride;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            cachedFrame = -1;
            cachedRatio = 1f;
            validationOverride = null;
        }

        public static float? ValidationOverride
        {
            get => ArtAssets.ValidationMode ? validationOverride : null;
            set
            {
                // Outside validation mode any assignment stores null, and clearing cachedFrame
                // forces the next read to recompute.
                validationOverride = ArtAssets.ValidationMode ? value : null;
                cachedFrame = -1;
            }
        }
        public static float PixelRatio
        {
            get
            {
                if (ArtAssets.ValidationMode && validationOverride.HasValue)
                    return ValidRatio(validationOverride.Value);
                if (cachedFrame == Time.frameCount)
                    return cachedRatio;

                cachedFrame = Time.frameCount;
                cachedRatio = ValidRatio(1f);
                return cachedRatio;
            }
        }

        static float ValidRatio(float value)
        {
            // Examples: NaN or 0 gives 1, 6 clamps to 4, and 0.2 clamps to 0.5.
            if (float.IsNaN(value) || float.IsInfinity(value) || value <= 0f)
                return 1f;
            return Mathf.Clamp(value, .5f, 4f);
        }
    }
}
