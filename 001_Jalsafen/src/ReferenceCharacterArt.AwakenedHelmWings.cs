/*
 * Static helpers that add parts to the AwCut objects passed in, naming each part's material by a
 * string such as ch, trim, gem or a fixed name like glow. Each method only issues calls on its
 * cuts and keeps no state of its own. AwFoxTail and AwHalo also overwrite the pos, rot and sway or
 * spin fields of their cut. Loops derive sizes and angles from an index, and each step's placement
 * builds on the one before.
 */
using UnityEngine;

namespace Jalsafen
{
    public static partial class ReferenceCharacterArt
    {
        /// <summary>
        /// A and L take separate calls, each on its own offsets; ch2 and trim are laid over the ch
        /// pieces.
        /// </summary>
        static void AwLimbPlates(ReferenceCharacterArt.AwCut A, ReferenceCharacterArt.AwCut L, string ch, string ch2, string trim)
        {
            A.Pr(ch, 0.015f, -0.5f, 0.012f, 0.17f, 0.19f, 0.2f, 8, 0f, 0f, 0f);
            A.Pr(trim, 0.015f, -0.31f, 0.012f, 0.2f, 0.2f, 0.028f, 8, 0f, 0f, 0f);
            A.Bq(ch2, new Vector3(0.2f, -0.38f, 0.012f), new Vector3(0.03f, 0.2f, 0.13f), Quaternion.Euler(0f, 0f, 14f));
            A.Pr(trim, 0.015f, -0.52f, 0.012f, 0.18f, 0.18f, 0.025f, 8, 0f, 0f, 0f);
            L.Pr(ch, 0f, -0.62f, 0f, 0.175f, 0.2f, 0.26f, 8, 0f, 0f, 0f);
            L.Pr(trim, 0f, -0.375f, 0f, 0.21f, 0.21f, 0.028f, 8, 0f, 0f, 0f);
            L.B(ch2, 0f, -0.5f, 0.185f, 0.07f, 0.22f, 0.03f, 0f, 0f, 0f);
            L.Pr(ch2, 0f, -0.33f, 0.165f, 0.1f, 0.05f, 0.06f, 8, 90f, 0f, 0f);
            L.Spike(trim, 0f, -0.31f, 0.2f, 0.045f, 0.13f, 12f, 0f, 4);
        }

        static void AwHelm(ReferenceCharacterArt.AwCut Hd, string ch, string ch2, string trim, string gem, string hair = "hair")
        {
            Hd.Pr(ch, 0f, 0.385f, -0.01f, 0.364f, 0.360f, 0.08f, 8, 0f, 0f, 0f);
            Hd.Pr(ch, 0f, 0.465f, -0.01f, 0.360f, 0.310f, 0.05f, 8, 0f, 0f, 0f);
            Hd.Pr(ch, 0f, 0.515f, -0.01f, 0.310f, 0.220f, 0.045f, 8, 0f, 0f, 0f);
            Hd.Pr(ch2, 0f, 0.56f, -0.01f, 0.22f, 0.12f, 0.03f, 8, 0f, 0f, 0f);
            Hd.Ring(trim, 0.395f, -0.01f, 0.343f, 0.343f, 0.024f, 0.016f);
            Hd.B(trim, 0f, 0.585f, -0.01f, 0.04f, 0.035f, 0.26f, 0f, 0f, 0f);
            Hd.B(trim, 0f, 0.545f, 0.17f, 0.04f, 0.03f, 0.12f, 22.5f, 0f, 0f);
            Hd.B(trim, 0f, 0.545f, -0.19f, 0.04f, 0.03f, 0.12f, -22.5f, 0f, 0f);
            Hd.ArcH(ch, 0.255f, -0.01f, 0.348f, 0.348f, 112f, 180f, 8, 0.25f, 0.03f, -5f);
            Hd.ArcH(trim, 0.14f, -0.01f, 0.364f, 0.364f, 112f, 180f, 8, 0.022f, 0.03f, -5f);
            Hd.P2(ch2, 0.352f, 0.225f, 0.08f, 0.03f, 0.27f, 0.17f, 0f, 0f, 0f);
            Hd.P2(trim, 0.370f, 0.33f, 0.1f, 0.02f, 0.045f, 0.07f, 0f, 0f, 0f);
            Hd.P2(trim, 0.370f, 0.1f, 0.08f, 0.02f, 0.022f, 0.17f, 0f, 0f, 0f);
            Hd.P2(trim, 0.09f, 0.43f, 0.34f, 0.17f, 0.04f, 0.03f, 0f, 0f, 22.5f);
            Hd.B(ch, 0f, 0.365f, 0.31f, 0.04f, 0.06f, 0.03f, 0f, 0f, 0f);
            Hd.B(gem, 0f, 0.45f, 0.358f, 0.065f, 0.065f, 0.03f, 0f, 0f, 45f);
            // Passing null for hair stops here, so the helm keeps its shell, trim and gem but gets
            // no hair; the default is the string "hair".
            if (hair == null) return;
            Hd.Spike(hair, -0.21f, 0.39f, 0.27f, 0.05f, 0.10f, 176f, 8f, 4);
            Hd.Spike(hair, -0.06f, 0.39f, 0.275f, 0.045f, 0.07f, 176f, -6f, 4);
            Hd.Spike(hair, 0.06f, 0.39f, 0.275f, 0.045f, 0.08f, 176f, 6f, 4);
            Hd.Spike(hair, 0.21f, 0.39f, 0.27f, 0.05f, 0.10f, 176f, -8f, 4);
            Hd.Spike(hair, -0.285f, 0.385f, 0.200f, 0.045f, 0.28f, 180f, 6f, 4);
            Hd.Spike(hair, 0.285f, 0.385f, 0.200f, 0.045f, 0.28f, 180f, -6f, 4);
            // Runs for s = -1, 0, 1, giving three Chain calls at x = -0.15, 0 and 0.15, with s * 8
            // as the tenth argument.
            for (int s = -1; s <= 1; s++)
                Hd.Chain(hair, s * 0.15f, 0.2f, -0.29f, 0.17f, 0.06f, 0.12f, 2, 10f, 8f, s * 8f, 0.8f, 0f, null, 0f);
        }

        static void AwCoatSkirt(ReferenceCharacterArt.AwCut c, string ch, float y0, float y1, int tiers, float flare, float open, float span, string hem = null)
        {
            // Height of one tier, for example y0 = 0, y1 = -0.6, tiers = 3 gives st = 0.2; tiers
            // of zero makes the loop add nothing.
            float st = (y0 - y1) / tiers;
            // Tilts every tier by the flare gained per tier against its height: flare 0.15 over 3
            // tiers gives -atan2(0.05, 0.2), about -14 degrees.
            float ang = -Mathf.Atan2(flare / tiers, st) * Mathf.Rad2Deg;
            for (int s = 0; s < tiers; s++)
            {
                // Fraction at the tier's middle, so radii grow with depth: tier 0 of 3 gets f =
                // 1/6 and radius 0.415 + flare / 6.
                float f = (s + 0.5f) / tiers;
                // Only the last tier takes the hem material, and only when hem is given; heights
                // are 1.08 times the step.
                c.ArcH(s == tiers - 1 && hem != null ? hem : ch, y0 - st * (s + 0.5f), 0.045f, 0.415f + flare * f, 0.34f + flare * f, open, span, 12, st * 1.08f, 0.035f, ang);
            }
        }

        static void AwFoxTail(ReferenceCharacterArt.AwCut c, int i, int g)
        {
            // i = 4 is the centre (k = 0, e = 0); i = 0 and i = 8 give e = 1, so i is expected in
            // 0..8.
            int k = i - 4;
            float e = Mathf.Abs(k) / 4f;
            c.pos = new Vector3(k * 0.035f, 0.06f, -0.27f);
            c.rot = new Vector3(0f, 0f, k * -23f);
            c.sway = 9f + e * 5f;
            // Centre tails start steeper: i = 4 gives 94 + 22 + 0 = 116 degrees, i = 0 gives 94;
            // odd i adds 10.
            float pitch = 94f + (1f - e) * 22f + (i % 2) * 10f;
            // Outer tails are up to 10% shorter, and larger g lengthens every segment by 0.012 per
            // step.
            float segment = (0.27f + 0.012f * g) * (1f - e * 0.1f);
            float[] wide = { 0.08f, 0.14f, 0.19f, 0.20f, 0.15f };
            Vector3 a = Vector3.zero;
            for (int s = 0; s < 5; s++)
            {
                Quaternion qu = Quaternion.Euler(pitch, 0f, 0f);
                Vector3 dir = qu * Vector3.down;
                // Each piece is centred halfway along its direction from the current tip; the tip
                // piece is glow2, others alternate glow and flame.
                c.Bq((s == 4) ? "glow2" : (s % 2 == 0 ? "glow" : "flame"), a + dir * (segment * 0.5f), new Vector3(wide[s], segment * 1.08f, wide[s] * 0.7f), qu);
                a += dir * segment;
                // Adding 14 degrees per segment bends the tail, 70 degrees in all over the five
                // pieces.
                pitch += 14f;
            }
            // Caps the end point a, using the pitch after the last increment.
            c.Pr("glow2", a.x, a.y, a.z, 0.1f, 0f, 0.2f, 4, pitch - 180f, 0f, 0f);
        }

        static void AwSlimLegs(ReferenceCharacterArt.AwCut H, ReferenceCharacterArt.AwCut L, string ch, string band)
        {
            H.Wrap(ch, -0.05f, 0.035f, 0.37f, 0.29f, 0.20f, 0.035f);
            L.B(ch, 0f, -0.17f, 0f, 0.31f, 0.36f, 0.33f, 0f, 0f, 0f);
            L.B(ch, 0f, -0.42f, 0f, 0.28f, 0.16f, 0.30f, 0f, 0f, 0f);
            L.B(ch, 0f, -0.54f, 0f, 0.25f, 0.10f, 0.27f, 0f, 0f, 0f);
            L.B(band, 0f, -0.61f, 0f, 0.27f, 0.05f, 0.29f, 0f, 0f, 0f);
        }

        // A pair of feather fans, one on each side of the back.
        static void AwWings(ReferenceCharacterArt.AwCut c, string ch, string ch2, int feathers, float len, float w = 0.200f)
        {
            for (int i = 0; i < feathers; i++)
            {
                // Each later feather swings 24 degrees in yaw and droops 20 more: i = 2 gives yaw
                // 110, droop 66.
                float yaw = 158f - i * 24f;
                float droop = 26f + i * 20f;
                // Shortens by 10% per feather, so ten or more feathers give zero or negative
                // length.
                float segment = len * (1f - i * 0.10f);
                string m = (i % 2 == 0) ? ch : ch2;
                c.Chain(m, 0.26f + i * 0.05f, 0.52f - i * 0.03f, -0.36f, w * 1.35f, 0.05f, segment / 3f, 3, yaw, 5f, droop, 0.8f, 0f, null, 0f);
                // Mirrors the first call by negating x and droop.
                c.Chain(m, -(0.26f + i * 0.05f), 0.52f - i * 0.03f, -0.36f, w * 1.35f, 0.05f, segment / 3f, 3, yaw, 5f, -droop, 0.8f, 0f, null, 0f);
            }
        }

        // A spinning ring, optionally with its rays.
        static void AwHalo(ReferenceCharacterArt.AwCut f, string ch, string ch2, float r, Vector3 at, float spin = 10f, bool rays = true)
        {
            f.pos = at;
            f.rot = new Vector3(90f, 0f, 0f);
            f.spin = spin;
            f.ArcH(ch, 0f, 0f, r, r, 0f, 180f, 12, 0.06f, 0.12f, 0f);
            if (!rays) return;
            // Twelve rays at 30 degree steps, placed at radius r + 0.05 by sin and cos: k = 3
            // gives (r + 0.05, 0, 0).
            for (int k = 0; k < 12; k++)
            {
                float y = k * 30f;
                float rad = y * Mathf.Deg2Rad;
                // Even rays use ch and length 0.34; odd rays use ch2 and 0.20.
                f.Pr((k % 2 == 0) ? ch : ch2, Mathf.Sin(rad) * (r + 0.05f), 0f, Mathf.Cos(rad) * (r + 0.05f), 0.09f, 0f, (k % 2 == 0) ? 0.34f : 0.20f, 4, 90f, y, 0f);
            }
        }

        static void AwBolt(ReferenceCharacterArt.AwCut c, string ch, float x, float y, float z, float len, float lean)
        {
            for (int s = 0; s < 3; s++)
            {
                // Alternates plus and minus 28 degrees around lean, so three segments zigzag: with
                // lean 0 the first points up and left, the second up and right.
                float deg = lean + ((s % 2 == 0) ? 28f : -28f);
                Quaternion qu = Quaternion.Euler(0f, 0f, deg);
                Vector3 dir = qu * Vector3.up;
                // Length is 1.1 times len.
                c.Bq(ch, new Vector3(x, y, z) + dir * (len * 0.5f), new Vector3(0.07f, len * 1.1f, 0.04f), qu);
                // Moves the start to this segment's end for the next one; z never changes.
                x += dir.x * len;
                y += dir.y * len;
            }
        }

        static void AwPuff(ReferenceCharacterArt.AwCut c, string ch, float x, float y, float z, float r)
        {
            // Three pieces stacked at y - 0.75r, y - 0.25r and y + 0.25r, 0.5r apart.
            c.Pr(ch, x, y - r * 0.75f, z, r * 0.6f, r, r * 0.5f, 8, 0f, 0f, 0f);
            c.Pr(ch, x, y - r * 0.25f, z, r, r, r * 0.5f, 8, 0f, 0f, 0f);
            c.Pr(ch, x, y + r * 0.25f, z, r, r * 0.55f, r * 0.5f, 8, 0f, 0f, 0f);
        }
    }
}
