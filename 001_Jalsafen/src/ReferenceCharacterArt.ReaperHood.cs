/*
 * Builds reaper-themed headgear and two small props out of boxes, bands, horns, spikes, columns
 * and rings, all emitted through one Orn builder. ReaperHood looks up its textures once, with the
 * bone, horn and cord textures picked by era. It then turns the craft level into four cumulative
 * feature flags and branches on style, and within each style on detail, to choose the base shape.
 * Mirrored parts are given with positive x and drawn inside loops that set o.side to -1 and then
 * 1. The code resets o.side to 1 before any centred part, so later calls are not mirrored. Skull
 * is called from one hood variant, and SoulCage is a standalone builder with the same
 * centre-and-scale signature.
 */
namespace Jalsafen
{
    public static partial class ReferenceCharacterArt
    {
        /// <summary>
        /// Draws a block skull centred on c and scaled by s, so every offset and size is a fraction
        /// of s. The eye and nose plates sit at z = s*0.45 + 0.004. That is 0.004 in front of the
        /// cranium's front face, whose depth s*0.9 puts it at s*0.45, so the plates stay visible
        /// over it. For s = 0.15 the cranium is 0.15 × 0.117 × 0.135 and the eyes are centred at x
        /// = ±0.0345.
        /// </summary>
        private static void Skull(Orn o, int bone, int eyes, int dark, UnityEngine.Vector3 c, float s)
        {
            o.Box(bone, c + new UnityEngine.Vector3(0f, s * 0.12f, 0f), new UnityEngine.Vector3(s, s * 0.78f, s * 0.9f));
            o.Box(bone, c + new UnityEngine.Vector3(0f, -s * 0.42f, s * 0.08f), new UnityEngine.Vector3(s * 0.66f, s * 0.3f, s * 0.7f));
            // i takes only -1 and 1, placing one eye on each side of the centre line rather than
            // relying on o.side.
            for (int i = -1; i <= 1; i += 2) o.Box(eyes, c + new UnityEngine.Vector3(i * s * 0.23f, s * 0.1f, s * 0.45f + 0.004f), new UnityEngine.Vector3(s * 0.26f, s * 0.2f, 0.012f));
            o.Box(dark, c + new UnityEngine.Vector3(0f, -s * 0.12f, s * 0.45f + 0.004f), new UnityEngine.Vector3(s * 0.12f, s * 0.12f, 0.012f), new UnityEngine.Vector3(0f, 0f, 45f));
        }
        /// <summary>
        /// Draws a cage scaled by s around c: a wider cap at +0.55s and a narrower base at -0.55s,
        /// both with the literal index 1. Four posts at the (±0.4s, ±0.4s) corners use frame, and a
        /// core box of 0.5s × 0.7s × 0.5s uses core. Because the posts sit 0.4s out and the core
        /// only reaches 0.25s, the core shows between the posts.
        /// </summary>
        private static void SoulCage(this Orn o, int frame, int core, UnityEngine.Vector3 c, float s)
        {
            o.Box(1, c + new UnityEngine.Vector3(0f, s * 0.55f, 0f), new UnityEngine.Vector3(s * 1.1f, s * 0.3f, s * 1.1f));
            o.Box(1, c - new UnityEngine.Vector3(0f, s * 0.55f, 0f), new UnityEngine.Vector3(s * 0.9f, s * 0.25f, s * 0.9f));
            for (int a = -1; a <= 1; a += 2)
                for (int b = -1; b <= 1; b += 2) o.Box(frame, c + new UnityEngine.Vector3(a * s * 0.4f, 0f, b * s * 0.4f), new UnityEngine.Vector3(s * 0.16f, s * 0.9f, s * 0.16f));
            o.Box(core, c, new UnityEngine.Vector3(s * 0.5f, s * 0.7f, s * 0.5f));
        }
        /// <summary>
        /// style picks one of five hood families, and any style other than 1 to 4 falls to the
        /// default. detail picks a variant inside that family. Where a family tests only detail 0
        /// and 1 in its final else, any other detail value gets the last variant; style 1 instead
        /// draws nothing extra for values other than 0, 1 or 2.
        /// </summary>
        private static void ReaperHood(Orn o, int style, int detail, int craft, GearEra era)
        {
            int cloth = o.T("ref05_cloth_soul"), dark = o.T(Shade), leatherT = o.T("ref05_leather_soul");
            // era is cast to int and used directly as an index into each reaper texture table, so
            // every table needs an entry for every era value.
            int bone = o.T(ReaperBoneTex[(int)era]);
            int horn = o.T(ReaperHornTex[(int)era]);
            int cord = o.T(ReaperCordTex[(int)era]);
            // The flags are cumulative thresholds: craft 3 turns on embroidery, chain and seal but
            // not aura, and craft 0 or below turns them all off.
            bool embroidery = craft >= 1, chain = craft >= 2, seal = craft >= 3, aura = craft >= 4;
            switch (style)
            {
                case 1:
                    o.Box(cloth, new UnityEngine.Vector3(0f, 0.53f, 0.405f), new UnityEngine.Vector3(0.66f, 0.08f, 0.07f));
                    o.Box(cloth, new UnityEngine.Vector3(0f, 0.625f, 0.04f), new UnityEngine.Vector3(0.62f, 0.05f, 0.54f));
                    // Side panels, lower flaps and dark tips are drawn once per side; the seal
                    // loop adds three small tiles per side, each 0.1 lower and 0.05 further back.
                    for (int sd = -1; sd <= 1; sd += 2)
                    {
                        o.side = sd;
                        o.Box(cloth, new UnityEngine.Vector3(0.36f, 0.25f, 0.05f), new UnityEngine.Vector3(0.05f, 0.44f, 0.48f));
                        o.Box(cloth, new UnityEngine.Vector3(0.36f, 0.025f, -0.1f), new UnityEngine.Vector3(0.05f, 0.04f, 0.12f));
                        o.Box(dark, new UnityEngine.Vector3(0.36f, 0.02f, 0.14f), new UnityEngine.Vector3(0.05f, 0.05f, 0.1f));
                        if (detail == 2)
                        {
                            o.Box(cloth, new UnityEngine.Vector3(0.335f, 0.14f, 0.33f), new UnityEngine.Vector3(0.06f, 0.26f, 0.1f));
                            o.Box(dark, new UnityEngine.Vector3(0.335f, 0f, 0.345f), new UnityEngine.Vector3(0.06f, 0.04f, 0.06f));
                        }
                        if (seal) for (int k = 0; k < 3; k++) o.Box(3, new UnityEngine.Vector3(0.388f, 0.37f - k * 0.1f, 0.15f - k * 0.05f), new UnityEngine.Vector3(0.008f, 0.045f, 0.03f));
                    }
                    // Resetting side here keeps the later centred cord, knot and tassel parts from
                    // inheriting the -1 or 1 left by the loop.
                    o.side = 1f;
                    if (detail == 0)
                    {
                        // Detail 0 wraps a cord band around the head and ties a rotated knot at
                        // the back, with two cords hanging from it. The cords are tilted 22.5
                        // degrees, and the side loop draws them as a pair.
                        o.Band(cord, new UnityEngine.Vector3(0f, 0.47f, 0.03f), 0.395f, 0.38f, 0.04f, 0.03f);
                        o.Box(cord, new UnityEngine.Vector3(0f, 0.47f, -0.37f), new UnityEngine.Vector3(0.07f, 0.07f, 0.05f), new UnityEngine.Vector3(0f, 0f, 45f));
                        for (int sd = -1; sd <= 1; sd += 2)
                        {
                            o.side = sd;
                            o.Box(cord, new UnityEngine.Vector3(0.04f, 0.36f, -0.37f), new UnityEngine.Vector3(0.03f, 0.2f, 0.025f), new UnityEngine.Vector3(0f, 0f, 22.5f));
                        }
                        o.side = 1f;
                    }
                    else if (detail == 1)
                    {
                        // Detail 1 stacks three shrinking cloth boxes down and back from the crown
                        // into a pointed tail, ending in a box turned 45 degrees.
                        o.Box(cloth, new UnityEngine.Vector3(0f, 0.745f, -0.5f), new UnityEngine.Vector3(0.07f, 0.07f, 0.08f));
                        o.Box(cloth, new UnityEngine.Vector3(0f, 0.69f, -0.56f), new UnityEngine.Vector3(0.06f, 0.08f, 0.07f));
                        o.Box(cloth, new UnityEngine.Vector3(0f, 0.62f, -0.6f), new UnityEngine.Vector3(0.05f, 0.08f, 0.06f));
                        o.Box(1, new UnityEngine.Vector3(0f, 0.55f, -0.615f), new UnityEngine.Vector3(0.06f, 0.07f, 0.06f), new UnityEngine.Vector3(0f, 0f, 45f));
                    }
                    // The craft extras stack on the brow: an embroidered strip along the crown, a
                    // diamond clasp at the front, and a smaller seal diamond 0.018 further forward
                    // so it shows on top of the clasp.
                    if (embroidery) o.Box(1, new UnityEngine.Vector3(0f, 0.655f, 0.04f), new UnityEngine.Vector3(0.035f, 0.012f, 0.5f));
                    if (chain) o.Box(1, new UnityEngine.Vector3(0f, 0.53f, 0.45f), new UnityEngine.Vector3(0.085f, 0.085f, 0.03f), new UnityEngine.Vector3(0f, 0f, 45f));
                    if (seal) o.Box(3, new UnityEngine.Vector3(0f, 0.53f, 0.468f), new UnityEngine.Vector3(0.038f, 0.038f, 0.012f), new UnityEngine.Vector3(0f, 0f, 45f));
                    break;
                case 2:
                    o.Box(1, new UnityEngine.Vector3(0f, 0.462f, 0.39f), new UnityEngine.Vector3(0.56f, 0.04f, 0.03f));
                    o.Box(leatherT, new UnityEngine.Vector3(0f, 0.195f, 0.25f), new UnityEngine.Vector3(0.5f, 0.03f, 0.03f));
                    // studs gives the x position of each of three strips per side, and backings
                    // gives each strip's drop length; the strips get shorter further out.
                    float[] studs = { 0.03f, 0.1f, 0.17f }, backings = { 0.30f, 0.26f, 0.20f };
                    for (int sd = -1; sd <= 1; sd += 2)
                    {
                        o.side = sd;
                        for (int k = 0; k < 3; k++)
                        {
                            // cut is the strip length, lengthened by 0.04 for detail 1. The k = 2
                            // strip with detail 1 has cut = 0.24, so the dark strip centred at
                            // 0.18 - 0.12 = 0.06 spans from 0.18 down to -0.06. Its tip ends at
                            // -0.08, and a seal gem sits at 0.18 - 0.24 - 0.055 = -0.115.
                            float y = studs[k], top = 0.18f, cut = backings[k] + (detail == 1 ? 0.04f : 0f);
                            if (detail == 0)
                            {
                                // The row count is the strip length divided by the 0.042 pitch and
                                // rounded. For cut 0.30 this gives round(7.14) = 7 rows, which
                                // alternate between a wide flat scale and a narrow deeper one.
                                int rows = UnityEngine.Mathf.RoundToInt(cut / 0.042f);
                                for (int e = 0; e < rows; e++)
                                    o.Box(0, new UnityEngine.Vector3(y, top - 0.02f - e * 0.042f, 0.255f), e % 2 == 0 ? new UnityEngine.Vector3(0.032f, 0.036f, 0.012f) : new UnityEngine.Vector3(0.02f, 0.036f, 0.03f));
                            }
                            else if (detail == 1)
                            {
                                o.Box(dark, new UnityEngine.Vector3(y, top - cut * 0.5f, 0.255f), new UnityEngine.Vector3(0.062f, cut, 0.014f));
                                o.Box(dark, new UnityEngine.Vector3(y + 0.012f, top - cut - 0.02f, 0.255f), new UnityEngine.Vector3(0.03f, 0.04f, 0.014f));
                            }
                            else
                            {
                                // With a 0.055 pitch, a 0.30 strip gives round(5.45) = 5 diamond
                                // links.
                                int links = UnityEngine.Mathf.RoundToInt(cut / 0.055f);
                                for (int e = 0; e < links; e++) o.Box(1, new UnityEngine.Vector3(y, top - 0.03f - e * 0.055f, 0.257f), new UnityEngine.Vector3(0.03f, 0.03f, 0.03f), new UnityEngine.Vector3(0f, 0f, 45f));
                            }
                            // The seal gem is placed just below the bottom of whatever this strip
                            // drew. The gap is 0.055 for detail 1, leaving room for its tip, and
                            // 0.025 for the other details.
                            if (seal) o.Box(3, new UnityEngine.Vector3(y, top - cut - (detail == 1 ? 0.055f : 0.025f), 0.257f), new UnityEngine.Vector3(0.028f, 0.028f, 0.028f), new UnityEngine.Vector3(0f, 0f, 45f));
                        }
                        if (chain)
                        {
                            // The chain texture is looked up per side on every call. The short
                            // chain hangs from 0.14 to 0 at x = 0.3, and a diamond weight sits at
                            // -0.04 just below its lower end.
                            ChainLine(o, o.T(ReaperChainTex[(int)era]), new UnityEngine.Vector3(0.3f, 0.14f, 0.385f), new UnityEngine.Vector3(0.3f, 0f, 0.385f), 0);
                            o.Box(1, new UnityEngine.Vector3(0.3f, -0.04f, 0.385f), new UnityEngine.Vector3(0.05f, 0.05f, 0.05f), new UnityEngine.Vector3(0f, 0f, 45f));
                        }
                    }
                    o.side = 1f;
                    // The seal diamond sits 0.018 in front of the embroidered diamond, so it shows
                    // over it when both are on.
                    if (embroidery) o.Box(1, new UnityEngine.Vector3(0f, 0.462f, 0.41f), new UnityEngine.Vector3(0.07f, 0.07f, 0.03f), new UnityEngine.Vector3(0f, 0f, 45f));
                    if (seal) o.Box(3, new UnityEngine.Vector3(0f, 0.462f, 0.428f), new UnityEngine.Vector3(0.032f, 0.032f, 0.01f), new UnityEngine.Vector3(0f, 0f, 45f));
                    break;
                case 3:
                    for (int sd = -1; sd <= 1; sd += 2)
                    {
                        o.side = sd;
                        // Detail 1 moves the horn base up and inward onto the crown and flattens
                        // it into a wide cap. The other details keep a tall block on the side of
                        // the hood.
                        UnityEngine.Vector3 baseP = detail == 1 ? new UnityEngine.Vector3(0.25f, 0.585f, -0.08f) : new UnityEngine.Vector3(0.335f, 0.47f, -0.03f);
                        // The base takes the literal index 1 once embroidery is on and the horn
                        // texture otherwise.
                        o.Box(embroidery ? 1 : horn, baseP, detail == 1 ? new UnityEngine.Vector3(0.11f, 0.05f, 0.11f) : new UnityEngine.Vector3(0.06f, 0.11f, 0.11f));
                        if (detail == 0)
                        {
                            o.Horn(horn, baseP + new UnityEngine.Vector3(0.02f, 0.02f, 0f), new UnityEngine.Vector3(-10f, 0f, -67.5f), 5, 0.075f, 0.10f, -30f);
                        }
                        else if (detail == 1)
                        {
                            o.Horn(horn, baseP + new UnityEngine.Vector3(0f, 0.02f, 0f), new UnityEngine.Vector3(-22.5f, 0f, -22.5f), 5, 0.09f, 0.09f, 8f);
                        }
                        else
                        {
                            UnityEngine.Vector3 tilt = new UnityEngine.Vector3(-22.5f, 0f, -30f);
                            UnityEngine.Vector3 root = new UnityEngine.Vector3(0.27f, 0.57f, -0.06f);
                            // Detail 2 draws an antler: a main column from root along tilt, plus
                            // two tines. The tines start 0.14 and 0.25 along the main column's
                            // axis, and that axis is tilt applied to the up vector, so both starts
                            // stay on the 0.36-long column whatever tilt is used.
                            o.Column(horn, root, tilt, 0.36f, 0.06f, 0.03f);
                            UnityEngine.Vector3 along = UnityEngine.Quaternion.Euler(tilt) * UnityEngine.Vector3.up;
                            o.Column(horn, root + along * 0.14f, new UnityEngine.Vector3(22.5f, 0f, 0f), 0.13f, 0.04f, 0.015f);
                            o.Column(horn, root + along * 0.25f, new UnityEngine.Vector3(22.5f, 0f, -45f), 0.11f, 0.035f, 0.012f);
                        }
                        if (seal)
                        {
                            // The seal mark is placed just outside the base box face it decorates.
                            // For detail 1 it sits on the top face (half height 0.025, offset
                            // 0.027); otherwise it sits on the outer side face (half width 0.03,
                            // offset 0.032).
                            UnityEngine.Vector3 marking = detail == 1 ? baseP + new UnityEngine.Vector3(0f, 0.027f, 0f) : baseP + new UnityEngine.Vector3(0.032f, 0f, 0f);
                            o.Box(3, marking, detail == 1 ? new UnityEngine.Vector3(0.05f, 0.008f, 0.05f) : new UnityEngine.Vector3(0.008f, 0.05f, 0.05f));
                        }
                        // Aura adds a second, short horn per side, lower on the hood and pointing
                        // sideways.
                        if (aura) o.Horn(horn, new UnityEngine.Vector3(0.335f, 0.3f, 0.02f), new UnityEngine.Vector3(0f, 0f, -90f), 3, 0.06f, 0.06f, -25f);
                    }
                    o.side = 1f;
                    // With chain on, a single centred horn column juts forward from the brow.
                    if (chain) o.Column(horn, new UnityEngine.Vector3(0f, 0.56f, 0.33f), new UnityEngine.Vector3(22.5f, 0f, 0f), 0.14f, 0.06f, 0.01f);
                    break;
                case 4:
                    // Every detail of this style starts from the same bone band around the crown,
                    // and spikes are placed along its front and sides.
                    o.Band(bone, new UnityEngine.Vector3(0f, 0.585f, -0.02f), 0.345f, 0.31f, 0.06f, 0.035f);
                    if (detail == 0)
                    {
                        o.Spike(bone, new UnityEngine.Vector3(0f, 0.615f, 0.29f), UnityEngine.Vector3.zero, 0.22f, 0.065f);
                        for (int sd = -1; sd <= 1; sd += 2)
                        {
                            o.side = sd;
                            o.Spike(bone, new UnityEngine.Vector3(0.12f, 0.615f, 0.29f), UnityEngine.Vector3.zero, 0.16f, 0.06f);
                            o.Spike(bone, new UnityEngine.Vector3(0.24f, 0.615f, 0.29f), UnityEngine.Vector3.zero, 0.11f, 0.055f);
                            o.Spike(bone, new UnityEngine.Vector3(0.345f, 0.615f, 0.1f), UnityEngine.Vector3.zero, 0.09f, 0.05f);
                        }
                    }
                    else if (detail == 1)
                    {
                        for (int sd = -1; sd <= 1; sd += 2)
                        {
                            o.side = sd;
                            // Three front spikes per side at x 0.05, 0.15 and 0.25 alternate 0.09
                            // and 0.07 long. Five side spikes run back from z 0.20 to -0.28 in
                            // 0.12 steps with the same alternation.
                            for (int k = 0; k < 3; k++) o.Spike(bone, new UnityEngine.Vector3(0.05f + k * 0.10f, 0.615f, 0.29f), UnityEngine.Vector3.zero, k % 2 == 0 ? 0.09f : 0.07f, 0.045f);
                            for (int k = 0; k < 5; k++) o.Spike(bone, new UnityEngine.Vector3(0.345f, 0.615f, 0.20f - k * 0.12f), UnityEngine.Vector3.zero, k % 2 == 0 ? 0.08f : 0.06f, 0.045f);
                            o.Spike(bone, new UnityEngine.Vector3(0.12f, 0.615f, -0.33f), UnityEngine.Vector3.zero, 0.07f, 0.045f);
                        }
                    }
                    else
                    {
                        // Detail 2 replaces the front spikes with a skull at the brow. Its eye
                        // plates use the literal index 3 when seal is on and the dark texture
                        // otherwise.
                        Skull(o, bone, seal ? 3 : dark, dark, new UnityEngine.Vector3(0f, 0.665f, 0.33f), 0.15f);
                        for (int sd = -1; sd <= 1; sd += 2)
                        {
                            o.side = sd;
                            o.Spike(bone, new UnityEngine.Vector3(0.17f, 0.615f, 0.29f), UnityEngine.Vector3.zero, 0.12f, 0.055f);
                        }
                    }
                    o.side = 1f;
                    for (int sd = -1; sd <= 1; sd += 2)
                    {
                        o.side = sd;
                        // The embroidery and seal studs move out from x 0.18 to 0.26 for the skull
                        // variant. The seal sits 0.003 in front of the embroidery's front face at
                        // 0.32, so it stays visible on top.
                        if (embroidery) o.Box(1, new UnityEngine.Vector3(detail == 2 ? 0.26f : 0.18f, 0.585f, 0.31f), new UnityEngine.Vector3(0.04f, 0.04f, 0.02f), new UnityEngine.Vector3(0f, 0f, 45f));
                        if (seal) o.Box(3, new UnityEngine.Vector3(detail == 2 ? 0.26f : 0.18f, 0.585f, 0.323f), new UnityEngine.Vector3(0.02f, 0.02f, 0.008f), new UnityEngine.Vector3(0f, 0f, 45f));
                        if (chain) o.Spike(bone, new UnityEngine.Vector3(0.1f, 0.615f, -0.33f), UnityEngine.Vector3.zero, 0.08f, 0.045f);
                    }
                    o.side = 1f;
                    if (chain) o.Spike(bone, new UnityEngine.Vector3(0f, 0.615f, -0.33f), UnityEngine.Vector3.zero, 0.1f, 0.05f);
                    // This style gets its aura as a ring above the crown. The closing halo test
                    // excludes style 4, so it never draws both.
                    if (aura) o.Ring(o.T("#energy:#glow"), new UnityEngine.Vector3(0f, 0.93f, -0.12f), 0.2f, 0.025f, 0.025f, 12);
                    break;
                default:
                    {
                        // The beak plates use the literal index 1 for detail 2 and bone otherwise.
                        int beak = detail == 2 ? 1 : bone;
                        o.Box(beak, new UnityEngine.Vector3(0f, 0.11f, 0.254f), new UnityEngine.Vector3(0.4f, 0.17f, 0.03f));
                        o.Box(beak, new UnityEngine.Vector3(0f, 0.205f, 0.25f), new UnityEngine.Vector3(0.3f, 0.02f, 0.025f));
                        if (detail == 0)
                        {
                            // Detail 0 angles a bone column down and forward over the beak by
                            // rotating it 112.5 degrees about x.
                            o.Column(bone, new UnityEngine.Vector3(0f, 0.15f, 0.265f), new UnityEngine.Vector3(112.5f, 0f, 0f), 0.3f, 0.11f, 0.025f);
                            for (int sd = -1; sd <= 1; sd += 2)
                            {
                                o.side = sd;
                                o.Box(dark, new UnityEngine.Vector3(0.12f, 0.08f, 0.271f), new UnityEngine.Vector3(0.06f, 0.015f, 0.01f));
                            }
                            o.side = 1f;
                            if (seal)
                            {
                                UnityEngine.Vector3 start = new UnityEngine.Vector3(0f, 0.15f, 0.265f);
                                // The seal beads follow the tilted column. up and back are the
                                // column's own axes after the same 112.5 degree rotation. Beads at
                                // 0.08 and 0.16 along the column, pushed 0.05 back, stay on it if
                                // the angle changes.
                                UnityEngine.Vector3 up = UnityEngine.Quaternion.Euler(112.5f, 0f, 0f) * UnityEngine.Vector3.up;
                                UnityEngine.Vector3 back = UnityEngine.Quaternion.Euler(112.5f, 0f, 0f) * UnityEngine.Vector3.forward * -1f;
                                for (int k = 1; k <= 2; k++) o.Box(3, start + up * (k * 0.08f) + back * 0.05f, new UnityEngine.Vector3(0.02f, 0.02f, 0.02f));
                            }
                        }
                        else if (detail == 1)
                        {
                            // Detail 1 draws a dark mouth slit, or a seal-material one when seal
                            // is on, with three teeth per side in front of it at x 0.025, 0.075
                            // and 0.125.
                            o.Box(seal ? 3 : dark, new UnityEngine.Vector3(0f, 0.13f, 0.2705f), new UnityEngine.Vector3(0.3f, 0.06f, 0.01f));
                            for (int sd = -1; sd <= 1; sd += 2)
                            {
                                o.side = sd;
                                for (int i = 0; i < 3; i++) o.Box(bone, new UnityEngine.Vector3(0.025f + i * 0.05f, 0.13f, 0.275f), new UnityEngine.Vector3(0.034f, 0.05f, 0.01f));
                                o.Box(bone, new UnityEngine.Vector3(0.17f, 0.19f, 0.265f), new UnityEngine.Vector3(0.08f, 0.04f, 0.03f));
                            }
                            o.side = 1f;
                        }
                        else
                        {
                            o.Box(dark, new UnityEngine.Vector3(0f, 0.08f, 0.2705f), new UnityEngine.Vector3(0.14f, 0.018f, 0.01f));
                            for (int sd = -1; sd <= 1; sd += 2)
                            {
                                o.side = sd;
                                // Detail 2 adds a thin vertical mark on each side of a narrow
                                // slit, with the same seal-or-dark choice.
                                o.Box(seal ? 3 : dark, new UnityEngine.Vector3(0.12f, 0.15f, 0.2705f), new UnityEngine.Vector3(0.025f, 0.07f, 0.008f));
                            }
                            o.side = 1f;
                        }
                        for (int sd = -1; sd <= 1; sd += 2)
                        {
                            o.side = sd;
                            if (embroidery) o.Box(leatherT, new UnityEngine.Vector3(0.24f, 0.13f, 0.205f), new UnityEngine.Vector3(0.05f, 0.045f, 0.11f));
                            if (chain)
                            {
                                o.Box(1, new UnityEngine.Vector3(0.17f, 0.05f, 0.272f), new UnityEngine.Vector3(0.03f, 0.03f, 0.01f));
                                o.Box(1, new UnityEngine.Vector3(0.17f, 0.17f, 0.272f), new UnityEngine.Vector3(0.03f, 0.03f, 0.01f));
                            }
                        }
                        o.side = 1f;
                        // Aura raises a row of three bone spikes along the top of the head, each
                        // tilted back 22.5 degrees and shrinking toward the rear.
                        if (aura)
                        {
                            o.Spike(bone, new UnityEngine.Vector3(0f, 0.605f, 0.2f), new UnityEngine.Vector3(-22.5f, 0f, 0f), 0.14f, 0.06f);
                            o.Spike(bone, new UnityEngine.Vector3(0f, 0.69f, 0f), new UnityEngine.Vector3(-22.5f, 0f, 0f), 0.13f, 0.055f);
                            o.Spike(bone, new UnityEngine.Vector3(0f, 0.76f, -0.2f), new UnityEngine.Vector3(-22.5f, 0f, 0f), 0.11f, 0.05f);
                        }
                        break;
                    }
            }
            // Every style except 4 gets the glowing halo behind the head when aura is on.
            if (aura && style != 4) HaloRing(o, o.T("#energy:#glow"), new UnityEngine.Vector3(0f, 0.42f, -0.52f), 0.30f, 0.030f, 0.025f, 16);
        }
    }
}
