/*
 * Pure gait maths for a four-legged rig, with no state of its own. Stride and stance share shrink
 * with the run blend. Each leg reads the shared cycle at its own phase offset, and Foot turns one
 * leg's phase into a planar stance-slide or lifted-swing offset. ValidTravel and BiteContact
 * handle motion sanity checks and a short bite fade.
 */
using UnityEngine;

namespace Jalsafen
{
    /// <summary>Pure scale-aware gait sequencing helpers.</summary>
    public static class WolfMotionProfile
    {
        public static float StrideLength(float scale, float run)
        {
            // Scale is floored at 0.1: scale 1 at run 0.5 gives 1.545.
            return Mathf.Max(0.1f, scale) * Mathf.Lerp(0.74f, 2.35f, Mathf.Clamp01(run));
        }

        public static float StanceFraction(float run)
        {
            // Walking keeps a foot planted for 62% of the cycle and full running for 19.5%.
            return Mathf.Lerp(0.62f, 0.195f, Mathf.Clamp01(run));
        }

        public static float LegPhase(float cycle, int leg, float run)
        {
            float offset;
            switch (leg)
            {
                // The walk blend (run 0) pairs legs 1 and 2 half a cycle after legs 0 and 3, and
                // running spreads them apart. Run is not clamped here.
                case 1: offset = Mathf.Lerp(0.5f, 0.1f, run); break;
                case 2: offset = Mathf.Lerp(0.5f, 0.52f, run); break;
                case 3: offset = Mathf.Lerp(0f, 0.62f, run); break;
                default: offset = 0f; break;
            }
            return Mathf.Repeat(cycle + offset, 1f);
        }

        public static Vector2 Foot(float cycle, float scale, float run, out bool stance)
        {
            float stanceFraction = StanceFraction(run);
            // Half the distance travelled while planted: scale 1, run 0 gives 0.74 * 0.62 * 0.5,
            // about 0.229.
            float stride = StrideLength(scale, run) * stanceFraction * 0.5f;
            stance = cycle < stanceFraction;
            if (stance)
                return new Vector2(Mathf.Lerp(stride, -stride, cycle / stanceFraction), 0f);
            // Swing eases the foot forward and lifts it on a sine arc, 0.105 to 0.185 times scale
            // at its peak.
            float swing = Mathf.Clamp01((cycle - stanceFraction) / (1f - stanceFraction));
            return new Vector2(
                Mathf.Lerp(-stride, stride, Mathf.SmoothStep(0f, 1f, swing)),
                Mathf.Sin(swing * Mathf.PI) * Mathf.Lerp(0.105f, 0.185f, run) * scale);
        }

        public static bool ValidTravel(Vector3 travel, float dt, bool discontinuity)
        {
            // Rejects teleports, zero or over-0.25 second steps, non-finite horizontal components
            // and moves over 6 units.
            return !discontinuity && dt > 0f && dt <= 0.25f &&
                   !float.IsNaN(travel.x) && !float.IsNaN(travel.z) &&
                   !float.IsInfinity(travel.x) && !float.IsInfinity(travel.z) &&
                   travel.sqrMagnitude <= 6f * 6f;
        }

        public static float BiteContact(float age)
        {
            // Full contact at age 0 fades smoothly to 0 by 0.22; negative ages give 0.
            return age < 0f ? 0f : 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / 0.22f));
        }
    }
}
