/*
 * Builds the body armor for one character form at one power tier, adding every shape to the nine
 * AwCut targets passed in and returning nothing. AwFormKind(form) picks a style branch. Kinds 0,
 * 1, 2, 3, 5, 6 and 7 each have their own outfit, and every other kind, 4 included, falls to the
 * default branch. Most branches call shared Aw* helpers first (cuirass, tassets, pauldrons,
 * jackets, sashes, legs) and then add their own accents. The tier g scales sizes and counts, and
 * in most branches a g above zero adds extra pieces such as wings, halos or aura spikes.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
namespace Jalsafen
{
    public static partial class ReferenceCharacterArt
    {
        // Chest armor for one form and tier. T=trunk, H=hips, C=chest, A=arms, L=legs,
        // F=fx root, G=aura.
        static void AwFormChestCut(int form, int g, AwCut T, AwCut H, AwCut C,
                                   AwCut A, AwCut L, AwCut F, AwCut G)
        {
            // Shared tier scale: g = 0 gives 1.0 and g = 2 gives 1.10. Several branches multiply
            // sizes by it.
            float b = 1f + 0.05f * g;
            switch (AwFormKind(form))
            {
            case 0:
            {
                // Crest variant for this form. The trunk branches below handle 0 to 3 and send
                // every other value to the final else, while the back-piece chain further down
                // tests 4 on its own.
                int crestEA = AwGoldCrest(form);
                // The count argument comes from the crest: crest 3 gives 2, crest 2 gives 4, and
                // 0, 1 or any other value gives 3.
                AwCuirass(T, "gold", "gold", "gold2", null,
                    crestEA == 3 ? 2 : (crestEA == 2 ? 4 : 3), crestEA);
                if (crestEA == 0)
                {
                    T.Arc("gold2", 0.15f, 0.47f, 0.414f, 0.10f, -70f, 200f, 7, 0.04f, 0.035f);
                    T.Arc("gold2", -0.15f, 0.47f, 0.414f, 0.10f, 70f, -200f, 7, 0.04f, 0.035f);
                    T.P2("gold2", 0.15f, 0.47f, 0.414f, 0.05f, 0.05f, 0.035f, 0f, 0f, 45f);
                    T.Pr("glow", 0f, 0.47f, 0.41f, 0.05f, 0.025f, 0.03f, 8, 90f, 0f, 0f);
                }
                else if (crestEA == 1)
                {
                    T.Pr("gold2", 0f, 0.47f, 0.40f, 0.11f, 0.085f, 0.045f, 8, 90f, 0f, 0f);
                    // Eight pieces on a ring of radius 0.165 around (0, 0.47), offset by 22.5
                    // degrees so none points straight up. For example, rr = 0 gives a = 22.5, x ≈
                    // 0.063 and y ≈ 0.622. Rolling each piece by -a keeps it pointing outward from
                    // the centre.
                    for (int rr = 0; rr < 8; rr++)
                    {
                        float a = rr * 45f + 22.5f, ra = a * Mathf.Deg2Rad;
                        T.Bq("gold2", new Vector3(Mathf.Sin(ra) * 0.165f, 0.47f + Mathf.Cos(ra) * 0.165f, 0.41f),
                             new Vector3(0.045f, 0.09f, 0.03f), Quaternion.Euler(0, 0, -a));
                    }
                    T.Pr("glow", 0f, 0.47f, 0.44f, 0.055f, 0.03f, 0.025f, 8, 90f, 0f, 0f);
                    T.Spike("gold2", -0.06f, 0.335f, 0.40f, 0.03f, 0.10f, 180f, 0f, 4);
                    T.Spike("gold2", 0.06f, 0.335f, 0.40f, 0.03f, 0.10f, 180f, 0f, 4);
                }
                else if (crestEA == 2)
                {
                    // Four rows mirrored by sg = -1 and +1, giving eight pieces that alternate
                    // gold2 and gold. Each row moves 0.07 outward and 0.05 up, loses 0.02 of
                    // height and tilts 17 degrees more, so row 3 sits at x = ±0.28 with height
                    // 0.14 and a 79-degree tilt.
                    for (int h = 0; h < 4; h++)
                        for (int sg = -1; sg <= 1; sg += 2)
                            T.Bq(h % 2 == 0 ? "gold2" : "gold", new Vector3(sg * (0.07f + h * 0.07f), 0.42f + h * 0.05f, 0.41f + h * 0.004f),
                                 new Vector3(0.055f, 0.20f - h * 0.02f, 0.03f), Quaternion.Euler(0f, 0f, -sg * (28f + h * 17f)));
                    T.B("glow", 0f, 0.37f, 0.415f, 0.07f, 0.07f, 0.03f, 0f, 0f, 45f);
                }
                else if (crestEA == 3)
                {
                    // Four stacked pieces stepping down 0.075 from y 0.585 and narrowing 0.004
                    // each. Only the top one uses glow.
                    for (int j = 0; j < 4; j++)
                        T.Pr(j == 0 ? "glow" : "gold2", 0, 0.585f - j * 0.075f, 0.405f, 0.05f - j * 0.004f, 0.035f, 0.045f, 6, 90f, 0f, 0f);
                    T.Spike("gold2", 0, 0.30f, 0.41f, 0.04f, 0.17f, 180f, 0f, 4);
                    T.P2("gold2", 0.19f, 0.60f, 0.408f, 0.15f, 0.04f, 0.03f, 0f, 0f, 22.5f);
                    T.P2("gold2", 0.27f, 0.56f, 0.408f, 0.04f, 0.09f, 0.03f, 0f, 0f, 0f);
                }
                else
                {
                    T.B("gold2", 0f, 0.46f, 0.416f, 0.032f, 0.26f, 0.03f, 0f, 0f, 0f);
                    T.P2("gold2", 0.085f, 0.51f, 0.416f, 0.030f, 0.150f, 0.030f, 0f, 0f, 0f);
                    T.B("gold2", 0f, 0.44f, 0.416f, 0.200f, 0.03f, 0.03f, 0f, 0f, 0f);
                    T.Spike("gold2", 0f, 0.59f, 0.416f, 0.03f, 0.07f, 0f, 0f, 4);
                    T.P2("gold2", 0.085f, 0.6f, 0.416f, 0.042f, 0.042f, 0.03f, 0f, 0f, 45f);
                    T.B("glow", 0f, 0.34f, 0.416f, 0.06f, 0.06f, 0.03f, 0f, 0f, 45f);
                }
                // Crest 2 gives 0.34, crest 1 gives 0.26, and every other crest gives 0.30.
                AwTassets(H, "gold", "gold", "gold2", crestEA == 2 ? 0.34f : (crestEA == 1 ? 0.26f : 0.30f), "white", null);
                // Pauldron size grows 2 percent per tier, half the slope of b: g = 2 gives 0.208.
                AwPauldron(A, "gold", 0.20f * (1f + 0.02f * g), 2, "gold2", null);
                if (crestEA == 1)
                {
                    for (int i = 0; i < 3; i++) A.Spike("gold2", 0.10f + i * 0.05f, 0.12f, (i - 1) * 0.10f + 0.012f, 0.04f, 0.16f, (i - 1) * 24f, -52f, 4);
                }
                else if (crestEA == 2)
                {
                    for (int i = 0; i < 3; i++)
                        A.Bq("gold2", new Vector3(0.13f + i * 0.03f, 0.12f - i * 0.06f, 0.012f),
                             new Vector3(0.030f, 0.10f, 0.30f - i * 0.05f), Quaternion.Euler(0f, 0f, -30f));
                }
                else if (crestEA == 3)
                {
                    A.Bq("gold2", new Vector3(0.17f, 0.13f, 0.13f), new Vector3(0.07f, 0.06f, 0.20f), Quaternion.Euler(0, -20f, 0));
                    A.Bq("gold2", new Vector3(0.17f, 0.13f, -0.10f), new Vector3(0.07f, 0.06f, 0.20f), Quaternion.Euler(0, 20f, 0));
                }
                else A.Bq("gold2", new Vector3(0.10f, 0.19f, 0.012f), new Vector3(0.20f, 0.09f, 0.03f), Quaternion.Euler(0, 0, -24f));
                AwLimbPlates(A, L, "gold", "gold", "gold2");
                // The count passed next is 5, matching the divisor, so this value is a fifth of
                // 1.10 + 0.06g: 0.22 at g = 0 and 0.244 at g = 2. From tier 1 the last material
                // argument switches from gold2 to energy.
                C.Chain("white", 0f, 0.64f, -0.27f, 0.50f, 0.04f, (1.10f + 0.06f * g) / 5f,
                        5, 8f, 6f, 0f, 1f, 0.035f, g > 0 ? "energy" : "gold2", 0f);
                C.Chain("alt", 0f, 0.65f, -0.292f, 0.40f, 0.03f, 0.17f,
                        3, 11f, 6f, 0f, 0.72f, 0f);
                C.B("gold2", 0f, 0.50f, -0.325f, 0.090f, 0.090f, 0.030f, 0f, 0f, 45f);
                C.P2("gold2", 0.26f, 0.67f, -0.22f, 0.150f, 0.150f, 0.06f, 0f, 0f, 45f);
                if (crestEA == 1)
                {
                    // Seven spikes fanned from -90 to 90 degrees in 30-degree steps. The x
                    // position follows sin and reaches ±0.40 at the ends, while the cos terms
                    // raise the middle spike and push it back the most: rr = 3 gives a = 0, x = 0,
                    // y = 0.82, z = -0.34.
                    for (int rr = 0; rr < 7; rr++)
                    {
                        float a = (rr - 3) * 30f, ra = a * Mathf.Deg2Rad;
                        C.Spike("gold2", Mathf.Sin(ra) * 0.40f, 0.72f + Mathf.Cos(ra) * 0.10f, -0.20f - Mathf.Cos(ra) * 0.14f,
                                0.10f, 0.34f, -50f, -a * 0.8f, 4);
                    }
                }
                else if (crestEA == 2)
                {
                    AwWings(C, "gold", "gold2", 2, 0.7f, 0.18f);
                }
                else if (crestEA == 3)
                {
                    C.Chain("gold", 0f, 0.10f, -0.34f, 0.17f, 0.15f, 0.20f, 6, 96f, 20f, 0f, 0.90f, 0f, "glow");
                }
                else if (crestEA == 4)
                {
                    // Reached only when the crest is exactly 4, because the earlier tests have
                    // already taken 1, 2 and 3.
                    A.Chain("gold2", 0.2f, 0.20f, 0f, 0.05f, 0.34f, 0.18f,
                            3, 164f, 8f, 26f, 0.82f, 0f);
                    C.Chain("gold2", 0f, 0.66f, -0.30f, 0.05f, 0.30f, 0.20f,
                            4, 60f, 14f, 0f, 0.84f, 0f);
                }
                else {
                    // Crest 0 and any value outside 1 to 4 end up here.
                    A.Chain("gold2", 0.26f, 0.12f, 0f, 0.12f, 0.12f, 0.12f, 5, 150f, 40f, 16f, 0.88f, 0f);
                }
                if (g > 0)
                {
                    // From tier 1, energy wings are added with a count of 3 + g / 2 in integer
                    // division, so g = 1 gives 3 and g = 2 or 3 gives 4. The halo size grows 0.03
                    // per tier.
                    AwWings(C, "energy", "energy2", 3 + g / 2, 1.0f + 0.1f * g, 0.24f); AwHalo(F, "glow", "glow2", 0.5f + 0.03f * g, new Vector3(0f, 0.9f, -0.5f), 5f, true);
                }
                break;
            }
            case 1:
            {
                // Shell style: a shell cuirass with glow trim, bone spikes on the arm target and a
                // spined back.
                AwCuirass(T, "shell", "shell2", "glow", "glow", 4, 0);
                T.Pr("glow", 0f, 0.46f, 0.41f, 0.085f, 0.05f, 0.045f, 6, 90f, 0f, 0f);
                T.P2("shell2", 0.2f, 0.56f, 0.40f, 0.20f, 0.05f, 0.04f, 0f, 0f, 22.5f);
                AwTassets(H, "shell", "shell2", "glow", 0.30f, null, "glow");
                AwPauldron(A, "shell", 0.20f * b, 2, null, "glow");
                // Three arm spikes, each 0.07 further out, 0.05 lower and tilted 25 degrees more
                // than the last. Their length grows 0.03 per tier.
                for (int i = 0; i < 3; i++) A.Spike("bone", 0.08f + i * 0.07f, 0.12f - i * 0.05f, 0.012f, 0.055f, 0.20f + 0.03f * g, -20f, -30f - i * 25f);
                AwLimbPlates(A, L, "shell", "shell2", "glow");
                for (int i = -1; i <= 1; i++) A.Spike("bone", i * 0.09f, -0.7f, 0.08f, 0.05f, 0.2f, 165f, 0);
                // A back ridge of four spikes placed 0.15 apart down the trunk and alternating
                // shell2 and shell. Each spike is 0.04 shorter before the b scaling and pitched 6
                // degrees further, and each has a glow piece set just behind it at z -0.27.
                for (int i = 0; i < 4; i++)
                {
                    T.Spike(i % 2 == 0 ? "shell2" : "shell", 0f, 0.60f - i * 0.15f, -0.24f,
                            0.09f, (0.32f - i * 0.04f) * b, -68f - i * 6f, 0f, 4);
                    T.Pr("glow", 0f, 0.60f - i * 0.15f, -0.27f, 0.075f, 0.075f, 0.03f, 4, -90f, 0f, 0f);
                }
                // The segment count rises by one every two tiers: g = 0 or 1 gives 4, g = 2 or 3
                // gives 5.
                H.Chain("shell", 0f, -0.2f, -0.3f, 0.18f, 0.16f, 0.19f, 4 + g / 2, 52f, 8f, 0f, 0.84f, 0f, "bone");
                if (g > 0)
                {
                    // In this branch the aura target only gets pieces from tier 1, so its pulse is
                    // set only here. Its spikes are spaced 0.2 apart around x = 0.
                    G.pulse = 0.07f;
                    for (int i = 0; i < 3 + g / 2; i++) G.Spike("energy", (i - 1) * 0.2f, 0.7f, -0.36f, 0.12f, 0.6f + 0.08f * g, -40f, (i - 1) * -22f);
                    T.P2("energy2", 0.3f, 0.5f, -0.34f, 0.12f, 0.50f, 0.05f, -30f, 0f, -34f);
                }
                break;
            }
            case 2:
            {
                // Flame jacket style with energy lapels, a dark inner panel, layered hem flames, a
                // coat skirt and ki ribbons.
                AwJacket(T, "flame", 0.08f, 0.26f, 0.60f);
                T.B("dark", 0f, 0.34f, 0.338f, 0.36f, 0.56f, 0.020f);
                AwLapels(T, "energy", 0.15f, 0.50f, 0.040f, 0.36f);
                T.Spike("flame", 0.35f, 0.60f, 0.06f, 0.10f, 0.24f, 0f, -56f, 4);
                T.Spike("flame", -0.35f, 0.60f, 0.06f, 0.10f, 0.24f, 0f, 56f, 4);
                T.Spike("energy", 0.33f, 0.62f, -0.08f, 0.07f, 0.18f, -20f, -40f, 4);
                T.Spike("energy", -0.33f, 0.62f, -0.08f, 0.07f, 0.18f, -20f, 40f, 4);
                H.Pr("glow", 0f, 0.04f, 0.40f, 0.065f, 0.030f, 0.035f, 8, 90f, 0f, 0f);
                H.P2("glow", 0.12f, 0.04f, 0.40f, 0.050f, 0.050f, 0.030f, 0f, 0f, 45f);
                // Three dark pieces down the front at x 0.235, shrinking from 0.12 to 0.08 to
                // 0.05.
                T.P2("dark", 0.235f, 0.44f, 0.37f, 0.12f, 0.12f, 0.020f, 0f, 0f, 45f);
                T.P2("dark", 0.235f, 0.27f, 0.37f, 0.08f, 0.08f, 0.020f, 0f, 0f, 45f);
                T.P2("dark", 0.235f, 0.15f, 0.37f, 0.05f, 0.05f, 0.020f, 0f, 0f, 45f);
                T.ArcH("dark", 0.67f, 0f, 0.345f, 0.355f, 0f, 180f, 8, 0.06f, 0.07f);
                AwSash(H, "dark", 0.09f, 0f, -1f);
                AwCoatSkirt(H, "flame", -0.02f, -0.46f, 2, 0.05f, 58f, 115f);
                AwHemFlames(H, "dark", -0.42f, 0.45f, 58f, 0.10f, 115f);
                // A mirrored pair of hip chains and dark diamonds, built for sg = -1 and then +1.
                // The chain's side angle flips with the side.
                for (int sg = -1; sg <= 1; sg += 2)
                {
                    H.Chain("flame", sg * 0.25f, -0.02f, 0.375f, 0.24f, 0.035f, 0.20f,
                            3, -5f, -3f, sg * 6f, 0.74f, 0f, "energy");
                    H.P2("dark", sg * 0.250f, -0.16f, 0.397f, 0.07f, 0.07f, 0.020f, 0f, 0f, 45f);
                }
                // A second, longer energy hem layer below the dark one added earlier. Its size
                // term grows 0.03 per tier.
                AwHemFlames(H, "energy", -0.48f, 0.47f, 58f, 0.20f + 0.03f * g, 115f);
                AwTails(C, "flame", 0.1f, 0.72f, 3, 0.36f, 8f, 8f, "energy");
                AwBack(C, "flame", 0.68f, 0.62f, 0.08f, -0.265f);
                C.P2("dark", 0.090f, 0.45f, -0.285f, 0.240f, 0.050f, 0.020f, 0f, 0f, -45f);
                C.P2("dark", 0.090f, 0.27f, -0.285f, 0.240f, 0.050f, 0.020f, 0f, 0f, 45f);
                C.B("dark", 0f, 0.36f, -0.285f, 0.080f, 0.080f, 0.020f, 0f, 0f, 45f);
                AwBell(A, "flame", 0.46f, 0.06f, null);
                A.B("dark", 0.015f, -0.30f, 0.012f, 0.47f, 0.045f, 0.50f, 0f, 0f, 0f);
                AwPants(L, "dark", 0, null);
                AwTrunk(H, "dark");
                G.pulse = 0.10f;
                // Eight candidate slots at 22.5 + 45i degrees around the aura. Any slot within 40
                // degrees of 0 is skipped, which removes a = 22.5 and a = 337.5 (DeltaAngle gives
                // -22.5 for the latter). The other six are added, alternating energy and energy2
                // by slot index.
                for (int i = 0; i < 8; i++)
                {
                    float a = i * 45f + 22.5f, ra = a * Mathf.Deg2Rad;
                    if (Mathf.Abs(Mathf.DeltaAngle(a, 0f)) < 40f) continue;
                    G.Pr(i % 2 == 0 ? "energy" : "energy2", Mathf.Sin(ra) * 0.40f, 0.68f,
                         Mathf.Cos(ra) * 0.40f, 0.1f, 0f, 0.30f + 0.04f * g, 4, 14f, a, 0f);
                }
                // The ribbon count is 1 at g = 0 and 2 at any higher tier. The length term rises
                // 0.10 per tier.
                AwKiRibbons(C, 1 + (g > 0 ? 1 : 0), 0.8f + 0.10f * g);
                // The fx root's position, rotation and spin are set before any of its pieces are
                // added.
                F.pos = new Vector3(0, 0.60f, -0.56f); F.rot = new Vector3(90, 0, 0); F.spin = 16f;
                // The fx ring appears only at the base tier. Any g above zero makes n = 0, so the
                // loop body, including its division by n, never runs.
                for (int i = 0, n = (g > 0 ? 0 : 6); i < n; i++)
                {
                    // Six points 60 degrees apart on a circle of radius 0.56, since the 0.03g term
                    // is zero whenever this runs. Each point gets two identical pieces, one turned
                    // 0 degrees and one turned 180 degrees.
                    float a = i * 360f / n * Mathf.Deg2Rad, rr = 0.56f + 0.03f * g;
                    F.Pr("glow", Mathf.Sin(a) * rr, 0f, Mathf.Cos(a) * rr, 0.11f, 0f, 0.12f, 8, 0f, 0f, 0f);
                    F.Pr("glow", Mathf.Sin(a) * rr, 0f, Mathf.Cos(a) * rr, 0.11f, 0f, 0.12f, 8, 180f, 0f, 0f);
                }
                break;
            }
            case 3:
            {
                // Cloud style: a plain jacket, cap and slim legs, with cloud puffs circling on the
                // fx root and trailing behind.
                AwJacket(T, "main", 0.1f, 0.3f, 0.6f);
                AwLapels(T, "shade", 0.21f, 0.44f, 0.08f, 0.38f);
                T.B("main", 0f, 0.20f, 0.338f, 0.36f, 0.30f, 0.020f);
                AwCap(A, "main", 0.12f, null);
                A.B("dark", 0f, -0.30f, 0.012f, 0.32f, 0.05f, 0.39f, 0f, 0f, 0f);
                A.B("main", 0f, -0.24f, 0.012f, 0.32f, 0.05f, 0.39f, 0f, 0f, 0f);
                AwSash(H, "alt", 0.13f, 0.5f, 1f);
                AwSlimLegs(H, L, "main", "dark");
                F.pos = new Vector3(0, 0.78f, -0.02f); F.spin = 9f;
                // Nine puffs on a slightly oval ring, 0.52 across x and 0.5 across z, with every
                // other puff raised 0.05. Sizes cycle 0.16, 0.18 and 0.20 by i % 3 and are then
                // scaled by b.
                for (int i = 0, n = 9; i < n; i++)
                {
                    float a = i * 360f / n * Mathf.Deg2Rad;
                    AwPuff(F, "cloud", Mathf.Sin(a) * 0.52f, i % 2 * 0.05f, Mathf.Cos(a) * 0.5f, (0.16f + i % 3 * 0.02f) * b);
                }
                // Trailing back puffs in 3 + g / 2 pairs. Each pair sits higher and further back
                // and is 0.02 smaller than the one before, so at g = 2 there are 4 pairs and the
                // last one has sizes 0.09 and 0.08.
                for (int i = 0; i < 3 + g / 2; i++)
                {
                    AwPuff(C, "cloud", -0.2f - i * 0.1f, 0.74f + i * 0.13f, -0.5f - i * 0.2f, 0.15f - i * 0.02f);
                    AwPuff(C, "cloud", 0.22f + i * 0.1f, 0.7f + i * 0.11f, -0.48f - i * 0.18f, 0.14f - i * 0.02f);
                }
                if (g > 0)
                {
                    G.pulse = 0.10f;
                    for (int i = 0; i < 3 + g / 2; i++)
                    {
                        // Aura puffs spaced evenly by the same count and turned by 60 degrees. At
                        // g = 2 there are 4 puffs at 60, 150, 240 and 330 degrees, alternating low
                        // and high by i % 2.
                        float a = (i * 360f / (3 + g / 2) + 60f) * Mathf.Deg2Rad;
                        AwPuff(G, "cloud", Mathf.Sin(a) * 0.8f, 0.3f + i % 2 * 0.5f, Mathf.Cos(a) * 0.7f - 0.1f, 0.1f + i % 2 * 0.03f);
                    }
                    AwKiRibbons(C, 1 + g / 2, 0.8f + 0.10f * g);
                }
                break;
            }
            case 5:
            {
                // Minimal style: a jacket, cross, arm bands, slim legs and a sash. Nothing here
                // depends on the tier.
                AwJacket(T, "main", 0f, 0f, 0.6f);
                AwCross(T, "shade", "alt");
                T.Chain("main", 0.30f, 0.62f, 0.20f, 0.16f, 0.04f, 0.14f, 2, -30f, 8f, 20f, 0.80f, 0f);
                A.B("alt", 0.015f, -0.05f, 0.012f, 0.32f, 0.20f, 0.37f, 0f, 0f, 0f);
                A.B("alt", 0f, -0.31f, 0.012f, 0.32f, 0.100f, 0.39f, 0f, 0f, 0f);
                AwSlimLegs(H, L, "main", "alt");
                AwSash(H, "alt", 0.120f, 0.50f, -1f);
                break;
            }
            case 6:
            {
                AwJacket(T, "dark", 0f, 0f, 0.6f);
                AwCross(T, "shade", "white");
                AwBell(A, "dark", 0.46f, 0.14f, null);
                AwSash(H, "white", 0.100f, 0.30f, -1f);
                AwSkirtBell(H, "dark", -0.02f, -0.50f, 2, 0.1f, 0f, 180f);
                AwPants(L, "dark", 0, null);
                // C.k is held at b while the large energy construct and its tier extras are added,
                // and it is reset to 1f after them, so C leaves this branch with k at 1f.
                C.k = b; C.pivot = new Vector3(0f, 0.6f, -0.2f);
                for (int i = 0; i < 4; i++) C.ArcH("energy", 0.14f + i * 0.15f, 0.04f, 0.60f - i * 0.015f, 0.56f, 28f, 152f, 12, 0.08f, 0.08f);
                // Five pieces stacked 0.15 apart, from y 0.10 to 0.70, behind the body at z -0.56.
                for (int i = 0; i < 5; i++) C.Pr("energy", 0f, 0.10f + i * 0.15f, -0.56f, 0.09f, 0.09f, 0.11f, 8);
                C.Pr("energy", 0f, 1.54f, -0.30f, 0.400f, 0.460f, 0.200f, 8);
                C.Pr("energy", 0f, 1.74f, -0.30f, 0.460f, 0.300f, 0.200f, 8);
                C.B("energy", 0f, 1.46f, -0.14f, 0.50f, 0.12f, 0.32f);
                C.P2("glow", 0.17f, 1.66f, 0.13f, 0.160f, 0.110f, 0.040f, 0f, 0f, 22.5f);
                // A row of five pieces 0.09 apart, running from x -0.18 to 0.18.
                for (int p = -2; p <= 2; p++) C.B("energy2", p * 0.09f, 1.53f, 0.100f, 0.06f, 0.09f, 0.040f);
                // A mirror pair: the x position, the side angle and the final argument all flip
                // sign together.
                C.Chain("energy", 0.42f, 1.76f, -0.30f, 0.14f, 0.14f, 0.16f, 4, 168f, 0f, 34f, 0.82f, 0f, null, -12f);
                C.Chain("energy", -0.42f, 1.76f, -0.30f, 0.14f, 0.14f, 0.16f, 4, 168f, 0f, -34f, 0.82f, 0f, null, 12f);
                C.P2("energy", 0.62f, 0.70f, -0.10f, 0.300f, 0.140f, 0.340f, 0f, 0f, -22.5f);
                if (g > 0)
                {
                    C.Chain("energy", 0.86f, 0.74f, -0.10f, 0.20f, 0.2f, 0.3f, 2, 0f, -14f, 10f, 0.9f);
                    C.Chain("energy", -0.86f, 0.74f, -0.10f, 0.20f, 0.2f, 0.3f, 2, 0f, -14f, -10f, 0.9f);
                    // Three spikes per side, 0.08 apart, clustered around x ±0.92.
                    for (int i = -1; i <= 1; i++)
                    {
                        C.Spike("energy2", 0.92f + i * 0.08f, 0.14f, 0.100f, 0.05f, 0.2f, 170f, 0);
                        C.Spike("energy2", -0.92f + i * 0.08f, 0.14f, 0.100f, 0.05f, 0.2f, 170f, 0);
                    }
                    C.Spike("energy2", 0f, 1.92f, -0.30f, 0.1f, 0.30f + 0.05f * g, 0f, 0f, 4);
                }
                C.k = 1f;
                // Unlike the shell and cloud branches, this branch sets the aura pulse and adds
                // the top chains at every tier.
                G.pulse = 0.09f;
                G.Chain("energy2", 0.3f, 1.90f, -0.30f, 0.12f, 0.04f, 0.16f, 3, 176f, 0f, 6f, 0.8f, 0f, null, 12f);
                G.Chain("energy2", -0.3f, 1.90f, -0.30f, 0.12f, 0.04f, 0.16f, 3, 176f, 0f, -6f, 0.8f, 0f, null, -12f);
                break;
            }
            case 7:
            {
                // Dark coat style with red trim: a long coat skirt with hem flames, tails, bell
                // sleeves, a collar and ki ribbons.
                AwJacket(T, "dark", 0f, 0.2f, 0.6f);
                AwLapels(T, "red", 0.16f, 0.56f, 0.07f, 0.33f);
                T.B("dark", 0f, 0.30f, 0.338f, 0.30f, 0.50f, 0.020f);
                T.ArcH("bone", 0.69f, -0.02f, 0.33f, 0.33f, 30f, 180f, PDark, 0.11f, 0.09f, 8f);
                AwCollar(T, "dark", 0.220f, 18f, 0.400f, 60f);
                AwSash(H, "red", 0.09f, 0.30f, -1f);
                AwCoatSkirt(H, "dark", -0.04f, -0.70f, 3, 0.08f, 36f, 112f);
                AwHemFlames(H, "dark", -0.72f, 0.50f, 36f, 0.18f, 112f);
                AwTails(C, "dark", 0.1f, 0.94f, 4, 0.38f, 7f, 7f, "red");
                AwBack(C, "dark", 0.68f, 0.62f, 0.08f, -0.265f);
                AwBell(A, "dark", 0.50f, 0.08f, "red");
                // Four pieces at the corners of a square. i < 2 gives x -0.20 and even i gives z
                // -0.20, so i = 0 to 3 land at (-,-), (-,+), (+,-) and (+,+) around the 0.015 and
                // 0.012 base offsets.
                for (int i = 0; i < 4; i++)
                    A.Pr("dark", 0.015f + ((i < 2) ? -0.20f : 0.20f), -0.44f, 0.012f + ((i % 2 == 0) ? -0.20f : 0.20f),
                         0.080f, 0f, 0.16f, 4, 180f, 0f, 0f);
                AwPants(L, "dark", 2, null);
                // One ribbon at g = 0 and two at any higher tier. The energy wings appear only
                // from tier 1.
                AwKiRibbons(C, 1 + (g > 0 ? 1 : 0), 0.7f + 0.10f * g);
                if (g > 0) AwWings(C, "energy", "energy2", 2, 0.8f + 0.08f * g, 0.20f);
                break;
            }
            default:
            {
                // Scale-and-bone style, used for every kind without its own case, 4 included.
                AwCuirass(T, "scale", "scale2", "bone", null, 4, 4);
                T.Pr("bone", 0f, 0.47f, 0.405f, 0.075f, 0.06f, 0.035f, 6, 90f, 0f, 0f);
                T.Pr("glow", 0f, 0.47f, 0.435f, 0.045f, 0.02f, 0.025f, 6, 90f, 0f, 0f);
                T.P2("bone", 0.3f, 0.6f, 0.36f, 0.05f, 0.05f, 0.05f, 0f, 0f, 45f);
                // Three bone bands stacked 0.075 apart, each 0.03 wider than the one below it.
                for (int i = 0; i < 3; i++)
                    T.Bq("bone", new Vector3(0f, 0.075f + i * 0.075f, 0.372f),
                         new Vector3(0.2f + i * 0.03f, 0.06f, 0.04f), Quaternion.Euler(-6f, 0f, 0f));
                T.ArcH("white", 0.665f, 0.02f, 0.3f, 0.31f, 0f, 180f, 8, 0.085f, 0.05f);
                T.B("white", 0.12f, 0.6f, 0.37f, 0.09f, 0.1f, 0.04f, 0f, 0f, 22.5f);
                AwStream(C, "white", 5, 0.15f, 0.24f, 60f, -9f, "scale2");
                // A mirrored pair of back chains per side. The x position and the side angle flip
                // with sg.
                for (int sg = -1; sg <= 1; sg += 2)
                {
                    C.Chain("bone", sg * 0.2f, 0.56f, -0.3f, 0.05f, 0.05f, 0.2f, 3, 150f, 14f, sg * 22f, 0.86f, 0f);
                    C.Chain("scale2", sg * 0.23f, 0.5f, -0.32f, 0.2f, 0.03f, 0.19f, 3, 140f, 12f, sg * 30f, 0.8f, 0f);
                }
                AwTassets(H, "scale", "scale2", "bone", 0.3f, null, null);
                AwPauldron(A, "scale", 0.2f * b, 2, "scale2", null);
                A.Chain("bone", 0.16f, 0.1f, 0f, 0.08f, 0.08f, 0.12f, 3, 150f, -14f, 34f, 0.78f, 0f);
                A.Chain("bone", 0.08f, 0.15f, -0.08f, 0.065f, 0.065f, 0.1f, 3, 140f, -10f, 14f, 0.78f, 0f);
                for (int i = -1; i <= 1; i++)
                    A.Spike("bone", 0.13f, -0.2f, 0.012f + i * 0.1f, 0.035f, 0.12f, 180f + i * 12f, 20f, 4);
                // Three plates alternating scale2 and scale, stepping down from y -0.30 by 0.05.
                // Their depth shrinks 0.03 each: 0.16, 0.13, 0.10.
                for (int i = 0; i < 3; i++)
                    A.B(i % 2 == 0 ? "scale2" : "scale", 0.185f, -0.38f - i * 0.05f + 0.08f, 0.012f,
                        0.03f, 0.07f, 0.16f - i * 0.03f, 0f, 0f, 22.5f);
                AwLimbPlates(A, L, "scale", "scale2", "bone");
                // The tail count is 5 + g / 2, one segment more than the shell branch's hip chain
                // at the same tier.
                H.Chain("scale", 0f, -0.2f, -0.3f, 0.18f, 0.17f, 0.2f, 5 + g / 2, 50f, 9f, 0f, 0.84f, 0f, "bone");
                // Four bone spikes down the back, 0.15 apart, each pitched at -74 degrees.
                for (int i = 0; i < 4; i++)
                    T.Spike("bone", 0f, 0.58f - i * 0.15f, -0.25f, 0.065f, 0.2f, -74f, 0f, 4);
                if (g > 0)
                {
                    // From tier 1, three chains per side whose length term grows 0.03 per tier.
                    // The x position and the side angle flip with sg.
                    for (int sg = -1; sg <= 1; sg += 2)
                    {
                        C.Chain("scale2", sg * 0.26f, 0.5f, -0.36f, 0.09f, 0.09f, 0.3f + 0.03f * g, 3, 160f, 6f, sg * 34f, 0.86f, 0f);
                        C.Chain("scale2", sg * 0.3f, 0.5f, -0.38f, 0.08f, 0.08f, 0.3f + 0.03f * g, 3, 128f, 4f, sg * 60f, 0.86f, 0f);
                        C.Chain("energy", sg * 0.3f, 0.5f, -0.4f, 0.44f, 0.03f, 0.26f + 0.03f * g, 3, 144f, 5f, sg * 46f, 0.9f, 0f);
                    }
                    T.Pr("glow", 0f, 0.48f, 0.44f, 0.08f, 0.04f, 0.04f, 8, 90f, 0f, 0f);
                }
                break;
            }
            }
        }
    }
}
