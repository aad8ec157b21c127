/*
 * Builds hair for awakened characters by adding fixed layouts of parts to a shared AwCut, each
 * tagged with a channel string that defaults to "hair" in two helpers. Callers combine a cap with
 * bangs, spikes, a brush, long hair or a ponytail on the same cutter.
 */
using UnityEngine;

namespace Jalsafen
{
    public static partial class ReferenceCharacterArt
    {
        // ---- shared parts ----
        static void AwBack(AwCut c, string ch, float w, float y1, float y0, float z = -0.265f)
        {
            // The centre height is the midpoint of y0 and y1 and the height is their difference,
            // so y1 = 0.4 and y0 = 0 gives centre 0.2 and height 0.4; y1 below y0 yields a
            // negative height.
            c.B(ch, 0, (y0 + y1) / 2f, z, w, y1 - y0, 0.035f);
        }

        static void AwHairCap(AwCut c, string ch = "hair")
        {
            c.Pr(ch, 0, 0.39f, -0.01f, 0.37f, 0.36f, 0.11f); // base
            c.Pr(ch, 0, 0.50f, -0.01f, 0.36f, 0.22f, 0.10f); // shell
            c.B(ch, 0, 0.28f, -0.27f, 0.46f, 0.26f, 0.07f);  // neck nape
            c.P2(ch, 0.29f, 0.33f, -0.08f, 0.06f, 0.20f, 0.30f); // sides
        }
        static void AwBangs(AwCut c, string ch = "hair", float len = 0.30f)
        {
            // Side locks mirror each other: same height and depth, opposite x and opposite last
            // angle.
            c.Spike(ch, -0.285f, 0.385f, 0.20f, 0.075f, len, 180, 8, 4);
            c.Spike(ch, 0.285f, 0.385f, 0.20f, 0.075f, len, 180, -8, 4);
            c.Spike(ch, -0.11f, 0.47f, 0.27f, 0.075f, 0.18f, 168, 10, 4);
            c.Spike(ch, 0.03f, 0.48f, 0.28f, 0.070f, 0.150f, 172, -4, 4);
            c.Spike(ch, 0.16f, 0.47f, 0.26f, 0.065f, 0.14f, 165, -14, 4);
        }
        static void AwSpikes(AwCut c, string ch, float k, float fat = 1f)
        {
            // k scales each spike's length and fat its width; paired spikes mirror x and negate
            // the last angle.
            c.Spike(ch, 0, 0.55f, 0.12f, 0.120f * fat, 0.34f * k, -30, 0, 4);
            c.Spike(ch, -0.17f, 0.53f, 0.08f, 0.110f * fat, 0.30f * k, -26, 28, 4);
            c.Spike(ch, 0.17f, 0.53f, 0.08f, 0.110f * fat, 0.30f * k, -26, -28, 4);
            c.Spike(ch, -0.09f, 0.56f, -0.06f, 0.120f * fat, 0.36f * k, -52, 12, 4);
            c.Spike(ch, 0.09f, 0.56f, -0.06f, 0.120f * fat, 0.36f * k, -52, -12, 4);
            c.Spike(ch, 0, 0.50f, -0.20f, 0.120f * fat, 0.34f * k, -78, 0, 4);
            c.Spike(ch, -0.20f, 0.48f, -0.16f, 0.100f * fat, 0.28f * k, -70, 34, 4);
            c.Spike(ch, 0.20f, 0.48f, -0.16f, 0.100f * fat, 0.28f * k, -70, -34, 4);
            c.Spike(ch, -0.30f, 0.42f, -0.02f, 0.090f * fat, 0.22f * k, -20, 70, 4);
            c.Spike(ch, 0.30f, 0.42f, -0.02f, 0.090f * fat, 0.22f * k, -20, -70, 4);
            c.Spike(ch, -0.12f, 0.36f, -0.30f, 0.100f * fat, 0.24f * k, -112, 14, 4);
            c.Spike(ch, 0.12f, 0.36f, -0.30f, 0.100f * fat, 0.24f * k, -112, -14, 4);
        }
        static void AwBrush(AwCut c, string ch, float k)
        {
            for (int n = 0; n < 9; n++)
            {
                // n walks a 3x3 grid: n % 3 picks x from -0.17, 0, 0.17 and n / 3 picks z from
                // -0.18, -0.02, 0.14.
                float x = (n % 3 - 1) * 0.17f, z = (n / 3 - 1) * 0.16f - 0.02f;
                // The centre spike (n = 4) gains 0.14, odd n gains 0.07 and corners gain nothing,
                // so with k = 1 the centre is 0.48 and corners 0.34.
                float h = (0.34f + (n == 4 ? 0.14f : (n % 2 == 0 ? 0f : 0.07f))) * k;
                c.Spike(ch, x, 0.55f, z, 0.115f, h, -6 + z * 40, x * -60, 4);
            }
        }
        static void AwLongHair(AwCut c, string ch, int n, float lift = 0, string tip = null)
        {
            // Three strands sit at x = -0.16, 0 and 0.16, fanned by k * 7; lift raises two angle
            // arguments, the second by 30 percent of it.
            for (int k = -1; k <= 1; k++)
                c.Chain(ch, k * 0.16f, 0.34f, -0.30f, 0.2f, 0.080f, 0.2f, n,
                    8 + lift, 4 + lift * 0.3f, k * 7, 0.92f, 0, tip, 0);
        }
        static void AwPonytail(AwCut c, string ch, float y, float z, int n, float w = 0.17f, string tip = null)
        {
            c.Chain(ch, 0, y, z, w, w * 0.85f, 0.17f, n, 140, -26, 0, 0.95f, 0, tip, 0);
        }
    }
}
