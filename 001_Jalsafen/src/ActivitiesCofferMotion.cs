/*
 * Samples three keyframed curves for a coffer animation lasting 1.05 s and combines them into one
 * pose: lid angle, yaw, and a squash-and-stretch scale. Each curve is a flat float array of (time,
 * value, tangent) triples. Sample interpolates them with cubic Hermite segments and holds the
 * first or last value outside the key range. Evaluate keeps no state, so it can be called with any
 * clip time in any order.
 */
using UnityEngine;

namespace Jalsafen
{
    // Courbes hermites (temps, valeur, tangente) sur la durée du clip (1.05 s) :
    // angle du couvercle, lacet et écrasement du coffre.
    public static class ActivitiesCofferMotion
    {
        public struct Pose
        {
            public float LidDegrees;
            public float YawDegrees;
            /// <summary>
            /// Built from one body-curve value f as (1+f, 1−f, 1+f), so width and depth grow by the
            /// same amount that height shrinks.
            /// </summary>
            public Vector3 Scale;
        }

        // Début de l'ouverture du couvercle et fin de son rebond.
        public const float OpenStarts = 0.676667f;
        public const float OpenSettled = 1.003334f;
        /// <summary>
        /// Matches the lid curve's final value of about 100°, which it reaches after a 110°
        /// overshoot at 0.863 s and a bounce of up to 105°.
        /// </summary>
        public const float HoldLidDegrees = 100f;

        /// <summary>
        /// Lid keys stay flat until 0.677 s and rise to 110° by 0.863 s. They then bounce between
        /// 100° and 105° and rest at 100° from 1.003 s.
        /// </summary>
        private static readonly float[] lid =
        {
            0f, 0f, 0f,
                0.6766667f, 0f, 0f,
                0.6999999f, 4.728339f, 293.81345f,
                0.7233333f, 17.190985f, 625.6276f,
                0.7466667f, 34.807434f, 806.43134f,
                0.77000004f, 55.000004f, 865.39716f,
                0.79333335f, 75.1926f, 806.4322f,
                0.81666666f, 92.809006f, 625.62964f,
                0.84000003f, 105.271706f, 293.81073f,
                0.86333334f, 109.999985f, 0f,
                0.88666666f, 104.999985f, -214.28596f,
                0.90999997f, 99.99998f, 0f,
                0.9333334f, 102.499985f, 107.14279f,
                0.9566667f, 104.999985f, 0f,
                0.98f, 102.499985f, -107.14298f,
                1.0033333f, 99.99998f, 0f,
                1.05f, 99.99998f, 0f
        };

        /// <summary>
        /// Yaw keys sway the coffer between −2.25° and +2.25° and bring it back to 0° at 0.653 s,
        /// before the lid starts to move.
        /// </summary>
        private static readonly float[] yaw =
        {
            0f, 0f, 0f,
                0.02333333f, -0.351635f, -20.719406f,
                0.04666666f, -1.125000f, -33.14421f,
                0.07000001f, -1.898365f, -20.719406f,
                0.09333333f, -2.250000f, 0f,
                0.11666667f, -1.546730f, 41.438816f,
                0.14f, 0f, 66.28844f,
                0.16333334f, 1.546731f, 41.438763f,
                0.18666668f, 2.250000f, 0f,
                0.21000001f, 1.546731f, -41.43878f,
                0.23333335f, 0f, -66.28845f,
                0.2566667f, -1.546730f, -41.438816f,
                0.28f, -2.250000f, 0f,
                0.30333334f, -1.546730f, 41.438816f,
                0.32666668f, 0f, 66.28845f,
                0.35000002f, 1.546731f, 41.438805f,
                0.3733333f, 2.250000f, 0f,
                0.39666668f, 1.898366f, -20.719370f,
                0.42f, 1.125000f, -33.144238f,
                0.44333333f, 0.351635f, -20.719412f,
                0.46666664f, 0f, 0f,
                0.49f, 0.351635f, 20.719402f,
                0.5133333f, 1.125000f, 33.144238f,
                0.53666663f, 1.898366f, 20.719420f,
                0.55999994f, 2.250001f, 0f,
                0.5833333f, 1.898366f, -20.719410f,
                0.6066666f, 1.125000f, -33.144238f,
                0.63f, 0.351635f, -20.719412f,
                0.6533333f, 0f, 0f,
                1.05f, 0f, 0f
        };

        /// <summary>
        /// Squash offsets reach +0.03 at 0.677 s (wider and shorter) and −0.03 at 0.747 s (narrower
        /// and taller), then return to 0 by 0.84 s.
        /// </summary>
        private static readonly float[] body =
        {
            0f, 0f, 0f,
                0.56f, 0f, 0f,
                0.5833333f, 0.003121f, 0.18845831f,
                0.6066666f, 0.010561f, 0.3469738f,
                0.63f, 0.019440f, 0.34694844f,
                0.6533333f, 0.026879f, 0.18849313f,
                0.6766667f, 0.030001f, 0f,
                0.7f, 0.014443f, -0.86671424f,
                0.7233333f, -0.014442f, -0.8667133f,
                0.7466667f, -0.030000f, 0f,
                0.77000004f, -0.025311f, 0.27627614f,
                0.79333335f, -0.015000f, 0.44192186f,
                0.81666666f, -0.004688f, 0.2762434f,
                0.84000003f, 0f, 0f,
                1.05f, 0f, 0f
        };

        public static Pose Evaluate(float seconds)
        {
            // Example: at 0.6766667 s the body curve gives 0.030001, so Scale is about (1.03,
            // 0.97, 1.03).
            float callForce = Sample(body, seconds);
            return new Pose
            {
                LidDegrees = Sample(lid, seconds),
                YawDegrees = Sample(yaw, seconds),
                Scale = new Vector3(1f + callForce, 1f - callForce, 1f + callForce),
            };
        }

        /// <summary>
        /// Requires at least one key, a length that is a multiple of three, and times in strictly
        /// ascending order, because the segment duration is used as a divisor.
        /// </summary>
        private static float Sample(float[] keys, float seconds)
        {
            int count = keys.Length / 3;
            if (seconds <= keys[0]) return keys[1];
            if (seconds >= keys[(count - 1) * 3]) return keys[(count - 1) * 3 + 1];

            // After the early returns, keys[0] < seconds < last time. The binary search keeps the
            // time at lo ≤ seconds < the time at hi until the two keys are adjacent.
            int lo = 0, hi = count - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (seconds < keys[mid * 3]) hi = mid;
                else lo = mid;
            }

            // a and b are the array offsets of the two bracketing triples, and t is normalised to
            // 0..1 within the segment.
            int a = lo * 3, b = hi * 3;
            float duration = keys[b] - keys[a];
            float t = (seconds - keys[a]) / duration;
            float t2 = t * t, t3 = t2 * t;
            // Hermite basis, with the tangents scaled by the segment duration because they are
            // per-second slopes. Example: halfway between lid keys 0.6766667 and 0.6999999, t =
            // 0.5 gives weights 0.5, 0.125, 0.5 and −0.125, so 0.5·4.728 − 0.125·0.02333·293.8 ≈
            // 1.51°.
            return (2f * t3 - 3f * t2 + 1f) * keys[a + 1]
                   + (t3 - 2f * t2 + t) * duration * keys[a + 2]
                   + (-2f * t3 + 3f * t2) * keys[b + 1]
                   + (t3 - t2) * duration * keys[b + 2];
        }
    }
}
