/*
 * Sets Lode effect budgets from the touch-device render tier and the phone heat level, roughly
 * halving most counts when reduced. RigRate reads the animation rates from config at most once per
 * frame.
 */
using UnityEngine;

namespace Jalsafen
{
    /// <summary>Adaptive Lode visual density.</summary>
    public static class LodeQuality
    {
        /// <summary>
        /// A rateFrame of -1 forces a config read on the first call.
        /// </summary>
        static int rateFrame = -1, nearRate = 60, farRate = 30;

        /// <summary>Render tier on touch devices, capped at 3; 0 elsewhere.</summary>
        public static int Tier => !TouchControls.Active ? 0 : Mathf.Min(3, MobilePerf.RenderTier);
        /// <summary>
        /// Heat alone can reduce output on any device, since Tier is 0 without touch controls.
        /// </summary>
        public static bool Reduced => Tier >= 2 || PhoneHeat.Level >= 2;
        public static int Attractors => Reduced ? 4 : 8;
        public static int PlumbLines => Reduced ? 2 : 4;
        public static int Ribbons => Tier >= 3 ? 4 : (Reduced ? 6 : 12);
        /// <summary>
        /// LodeMotes divides this by four to get its cap on drawn motes.
        /// </summary>
        public static int MoteQuads => Reduced ? 24 : 48;
        public static int ShoalFish => Reduced ? 18 : 36;
        public static int MeridianDebris => Tier >= 3 ? 100 : (Reduced ? 150 : 300);
        public static float UploadInterval => Reduced ? .5f : .25f;
        public static int FallCards => Tier >= 3 ? 0 : (Reduced ? 8 : 12);
        public static bool AnimatedFur => Tier < 3;
        public static bool StarLight => !Reduced;
        /// <summary>Animation rate in Hz for near or far creatures, lowered when reduced; read once per frame.</summary>
        public static int RigRate(bool near)
        {
            // The first call in a frame refreshes both rates, and later calls reuse them. Config
            // values are clamped to 10..60 Hz and rounded.
            if (Time.frameCount != rateFrame)
            {
                rateFrame = Time.frameCount; bool reduced = Reduced;
                nearRate = Mathf.RoundToInt(reduced ? LiveConfig.F("anim.lodeNearHot", 30f, 10f, 60f) : LiveConfig.F("anim.lodeNear", 60f, 10f, 60f));
                farRate = Mathf.RoundToInt(reduced ? LiveConfig.F("anim.lodeHot", 15f, 10f, 60f) : LiveConfig.F("anim.lodeFar", 30f, 10f, 60f));
            }
            return near ? nearRate : farRate;
        }
    }
}
