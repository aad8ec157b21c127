/*
 * Adds the decorative geometry for a reaper-style mantle piece or grip to the builder `o`, as
 * boxes, spikes, horns, bands, columns and rings at fixed local positions, rotations and sizes.
 * Each method first resolves its texture indices through `o.T` and turns `craft` into cumulative
 * tier flags. It then picks a layout by `style` and varies it by `detail`. Raising `craft` adds
 * pieces or swaps some materials on top of the chosen layout. Many paired pieces are emitted in
 * loops that set the shared `o.side` field to -1 and then 1, and `o.side` is assigned 1 again
 * afterward.
 */
using UnityEngine;

namespace Jalsafen
{
    public static partial class ReferenceCharacterArt
    {
        /// <summary>
        /// Draws trim for one body part. `part` is compared case-sensitively with "arm", "torso"
        /// and "hips"; any other value draws nothing, although the texture lookups below still run.
        /// Styles 1 to 4 each have a layout, and every other style value, including 0 or negatives,
        /// uses the default layout. `detail` is tested for 0, 1 and 2; other values fall into
        /// whatever else branch a style has.
        /// </summary>
        private static void ReaperMantle(Orn o, string part, int style, int detail, int craft, GearEra era)
        {
            int cloth = o.T("ref05_cloth_soul");
            int dark = o.T(Shade);
            int cord = o.T("ref05_leather_soul");
            // `era` is cast to an int and used as an index into the per-era name arrays, so a
            // value outside their bounds throws `IndexOutOfRangeException` before any geometry is
            // added.
            int bone = o.T(ReaperBoneTex[(int)era]);
            int thread = o.T(ReaperCordTex[(int)era]);
            int chain = o.T(ReaperChainTex[(int)era]);

            // The flags are cumulative thresholds on `craft`. Craft 0 or below sets none, 1 sets
            // `ladder2`, 2 adds `ladder3`, 3 adds `ladder4`, and 4 or more sets all four.
            bool ladder2 = craft >= 1;
            bool ladder3 = craft >= 2;
            bool ladder4 = craft >= 3;
            bool ladder5 = craft >= 4;

            bool arm = part == "arm";
            bool torso = part == "torso";
            bool hips = part == "hips";

            switch (style)
            {
                case 1:
                    if (arm)
                    {
                        // The flat slab sets the shoulder top at y 0.15, which the hanging strips
                        // below hang from.
                        o.Box(cloth, new Vector3(0.04f, 0.15f, 0), new Vector3(0.38f, 0.05f, 0.42f));
                        // `z[i]` and `h[i]` pair up per strip. Both arrays must keep four entries
                        // to match the loop bound.
                        float[] z = { -0.14f, -0.05f, 0.05f, 0.14f };
                        float[] h = { 0.22f, 0.3f, 0.26f, 0.18f };
                        // Each strip is centred at 0.15 - h/2, so its top edge stays at 0.15 for
                        // any length. For example, h 0.3 gives a centre of 0, spanning 0.15 to
                        // -0.15. Even indices use cloth and odd ones use dark, so the colours
                        // alternate along z.
                        for (int i = 0; i < 4; i++)
                            o.Box(i % 2 == 0 ? cloth : dark,
                                new Vector3(0.215f, 0.15f - h[i] * 0.5f, z[i]),
                                new Vector3(0.03f, h[i], 0.085f));
                        // Texture arguments given as literals such as 1 and 3 bypass the `o.T`
                        // lookups and are passed straight through.
                        if (ladder2) o.Box(1, new Vector3(0.05f, 0.15f, 0.222f), new Vector3(0.06f, 0.06f, 0.025f), new Vector3(0, 0, 45));
                        // The offsets 0.04 + i·0.08 place three thin strips at x -0.04, 0.04 and
                        // 0.12 along the slab top.
                        if (ladder4) for (int i = -1; i <= 1; i++) o.Box(3, new Vector3(0.04f + i * 0.08f, 0.178f, 0), new Vector3(0.03f, 0.006f, 0.3f));
                    }
                    else if (torso)
                    {
                        // With detail 0, two strips tilted 22.5° are emitted once per side value,
                        // followed by one diamond at y 0.48.
                        if (detail == 0)
                        {
                            for (int s = -1; s <= 1; s += 2)
                            {
                                o.side = s;
                                o.Box(thread, new Vector3(0.15f, 0.54f, 0.262f), new Vector3(0.33f, 0.03f, 0.03f), new Vector3(0, 0, 22.5f));
                            }

                            o.side = 1;
                            o.Box(thread, new Vector3(0, 0.48f, 0.265f), new Vector3(0.05f, 0.05f, 0.04f), new Vector3(0, 0, 45));
                        }

                        // The back panel depends only on the tier, not on `detail`.
                        if (ladder3)
                            o.Box(cloth, new Vector3(0, 0.6f, -0.32f), new Vector3(0.5f, 0.12f, 0.1f));
                    }
                    else if (hips)
                    {
                        // The front panel is 0.4 tall and centred at -0.2, so it spans y 0 to
                        // -0.4. The small square at -0.43 and the side tabs sit just below that
                        // bottom edge.
                        if (detail == 1)
                        {
                            o.Box(cloth, new Vector3(0, -0.2f, 0.27f), new Vector3(0.2f, 0.4f, 0.025f));
                            o.Box(cloth, new Vector3(0, -0.43f, 0.27f), new Vector3(0.06f, 0.06f, 0.025f));
                            for (int s = -1; s <= 1; s += 2)
                            {
                                o.side = s;
                                o.Box(cloth, new Vector3(0.07f, -0.415f, 0.27f), new Vector3(0.05f, 0.03f, 0.025f));
                            }

                            o.side = 1;
                            if (ladder2) o.Box(1, new Vector3(0, -0.01f, 0.285f), new Vector3(0.22f, 0.03f, 0.012f));
                            if (ladder4) o.Box(3, new Vector3(0, -0.18f, 0.287f), new Vector3(0.06f, 0.06f, 0.008f), new Vector3(0, 0, 45));
                        }

                        // This loop serves both the detail 2 side plates and the `ladder3` side
                        // flaps, so both get a call per side value.
                        for (int s = -1; s <= 1; s += 2)
                        {
                            o.side = s;
                            if (detail == 2)
                            {
                                o.Box(cord, new Vector3(0.2f, -0.3f, 0.245f), new Vector3(0.1f, 0.1f, 0.012f));
                                if (ladder2)
                                {
                                    // Two identical bars rotated +45° and -45° form an X. They are
                                    // placed at z 0.253, slightly in front of the plate at 0.245,
                                    // so they lie over it.
                                    o.Box(1, new Vector3(0.2f, -0.3f, 0.253f), new Vector3(0.08f, 0.012f, 0.006f), new Vector3(0, 0, 45));
                                    o.Box(1, new Vector3(0.2f, -0.3f, 0.253f), new Vector3(0.08f, 0.012f, 0.006f), new Vector3(0, 0, -45));
                                }
                            }

                            if (ladder3)
                            {
                                // Each dark box continues its flap downward. The first flap spans
                                // -0.34 to 0.0, and its tip spans -0.34 to -0.40. The second flap
                                // ends at -0.30, and its tip spans -0.30 to -0.36.
                                o.Box(cloth, new Vector3(0.355f, -0.17f, 0.1f), new Vector3(0.03f, 0.34f, 0.12f));
                                o.Box(cloth, new Vector3(0.355f, -0.15f, -0.1f), new Vector3(0.03f, 0.3f, 0.12f));
                                o.Box(dark, new Vector3(0.355f, -0.37f, 0.12f), new Vector3(0.03f, 0.06f, 0.06f));
                                o.Box(dark, new Vector3(0.355f, -0.33f, -0.08f), new Vector3(0.03f, 0.06f, 0.06f));
                            }
                        }

                        // Resets `o.side` to 1 after the per-side calls.
                        o.side = 1;
                    }

                    break;

                case 2:
                    // Chains and soul links.
                    if (torso)
                    {
                        for (int s = -1; s <= 1; s += 2)
                        {
                            o.side = s;
                            // Detail 1 runs a vertical chain from y 0.6 to 0.12. Every other
                            // detail runs a diagonal from x 0.25 to -0.19 across the chest. The
                            // last argument is 3 at `ladder4` and 0 otherwise.
                            if (detail == 1) ChainLine(o, chain, new Vector3(0.285f, 0.6f, 0.215f), new Vector3(0.285f, 0.12f, 0.215f), ladder4 ? 3 : 0);
                            else ChainLine(o, chain, new Vector3(0.25f, 0.56f, 0.27f), new Vector3(-0.19f, 0.12f, 0.27f), ladder4 ? 3 : 0);
                        }

                        o.side = 1;
                    }
                    else if (hips)
                    {
                        for (int s = -1; s <= 1; s += 2)
                        {
                            o.side = s;
                            // The belt chain appears at any tier with detail 2, and at every
                            // detail once `craft` reaches 1.
                            if (ladder2 || detail == 2)
                            {
                                ChainLine(o, chain, new Vector3(0f, -0.09f, 0.27f), new Vector3(0.22f, 0f, 0.27f), ladder4 ? 3 : 0);
                            }

                            if (detail == 2)
                            {
                                // The short drop chain ends at y -0.15, and the cage is hung lower
                                // at -0.23. Its second material becomes 3 from `ladder2` on.
                                ChainLine(o, chain, new Vector3(0.24f, -0.02f, 0.275f),
                                    new Vector3(0.24f, -0.15f, 0.275f), 0);
                                SoulCage(o, chain, ladder2 ? 3 : dark, new Vector3(0.24f, -0.23f, 0.275f), 0.07f);
                            }
                        }

                        o.side = 1;
                    }
                    else if (arm && ladder3)
                    {
                        // The arm gets chains only from `ladder3`. A band sits at y -0.1, and a
                        // chain hangs from -0.14 to -0.30 at x 0.16.
                        o.Band(chain, new Vector3(0, -0.1f, 0.01f), 0.14f, 0.155f, 0.07f, 0.03f);
                        ChainLine(o, chain, new Vector3(0.16f, -0.14f, 0.01f), new Vector3(0.16f, -0.3f, 0.01f), ladder4 ? 3 : 0);
                        if (ladder4) o.Box(3, new Vector3(0.157f, -0.1f, 0.01f), new Vector3(0.006f, 0.035f, 0.035f), new Vector3(45, 0, 0));
                    }

                    break;

                case 3:
                    // Skulls and bone horns.
                    if (arm)
                    {
                        // Two bone slabs form the shoulder cap: a top plate and an outer edge
                        // plate at x 0.2.
                        o.Box(bone, new Vector3(0.05f, 0.16f, 0), new Vector3(0.34f, 0.07f, 0.4f));
                        o.Box(bone, new Vector3(0.2f, 0.08f, 0), new Vector3(0.05f, 0.15f, 0.36f));
                        // Detail 0 gives three spikes at z -0.12, 0 and 0.12. The size argument is
                        // 0.13 - |i|·0.03, so it is 0.13 for the middle and 0.10 for each side.
                        // Detail 1 gives one horn, and any other detail gives a skull.
                        if (detail == 0)
                            for (int i = -1; i <= 1; i++)
                                o.Spike(bone, new Vector3(0.1f, 0.19f, i * 0.12f), new Vector3(0, 0, -22.5f), 0.13f - Mathf.Abs(i) * 0.03f, 0.055f);
                        else if (detail == 1)
                            o.Horn(bone, new Vector3(0.1f, 0.19f, -0.02f), new Vector3(-10, 0, -22.5f), 4, 0.07f, 0.08f, -12);
                        else
                            Skull(o, bone, ladder4 ? 3 : dark, dark, new Vector3(0.08f, 0.265f, 0.04f), 0.13f);

                        // From here the tier pieces are stacked on top of whichever detail variant
                        // was drawn.
                        if (ladder2) o.Box(1, new Vector3(0.05f, 0.175f, 0.205f), new Vector3(0.2f, 0.025f, 0.02f));
                        if (ladder3) o.Box(bone, new Vector3(0.215f, -0.03f, 0), new Vector3(0.05f, 0.1f, 0.3f));
                        if (ladder4) o.Box(3, new Vector3(0.05f, 0.1965f, 0), new Vector3(0.2f, 0.006f, 0.03f));
                    }
                    else if (torso)
                    {
                        // The collar bar at y 0.615 anchors the row of downward-rotated spikes and
                        // the tier-four diamond at the same height.
                        o.Box(bone, new Vector3(0, 0.615f, 0.2f), new Vector3(0.44f, 0.04f, 0.05f));
                        if (detail == 0)
                        {
                            // The middle spike uses size 0.08, the pairs at x 0.08 and 0.16 use
                            // 0.07 and 0.055, so the row tapers outward.
                            o.Spike(bone, new Vector3(0, 0.595f, 0.215f), new Vector3(180, 0, 0), 0.08f, 0.035f);
                            for (int s = -1; s <= 1; s += 2)
                            {
                                o.side = s;
                                o.Spike(bone, new Vector3(0.08f, 0.595f, 0.215f), new Vector3(180, 0, 0), 0.07f, 0.032f);
                                o.Spike(bone, new Vector3(0.16f, 0.595f, 0.215f), new Vector3(180, 0, 0), 0.055f, 0.03f);
                            }

                            o.side = 1;
                        }
                        else if (detail == 1)
                            Skull(o, bone, ladder4 ? 3 : dark, dark, new Vector3(0, 0.53f, 0.255f), 0.09f);

                        // The diamond is skipped for detail 1, whose skull already uses material 3
                        // at this tier.
                        if (ladder4 && detail != 1)
                            o.Box(3, new Vector3(0, 0.615f, 0.227f), new Vector3(0.035f, 0.035f, 0.008f), new Vector3(0, 0, 45));
                    }
                    else if (hips && ladder3)
                    {
                        // Bone hip plates appear only from `ladder3`. Within that branch `ladder2`
                        // is also true, so the small square is always drawn with the plates.
                        for (int s = -1; s <= 1; s += 2)
                        {
                            o.side = s;
                            o.Box(bone, new Vector3(0.17f, -0.13f, 0.255f), new Vector3(0.14f, 0.2f, 0.03f));
                            if (ladder2) o.Box(1, new Vector3(0.17f, -0.05f, 0.273f), new Vector3(0.03f, 0.03f, 0.01f));
                            if (ladder4) o.Box(3, new Vector3(0.17f, -0.16f, 0.2715f), new Vector3(0.1f, 0.008f, 0.008f));
                        }

                        o.side = 1;
                    }

                    break;

                case 4:
                    // Wraps.
                    if (arm)
                    {
                        // A dark base slab, then rows of tilted wraps. `ladder3` adds a third row.
                        o.Box(dark, new Vector3(0.04f, 0.16f, 0), new Vector3(0.36f, 0.06f, 0.42f));
                        int rows = ladder3 ? 3 : 2;
                        // Each row moves out by 0.015 and down by 0.09. Row 0 sits at (0.2, 0.1),
                        // row 1 at (0.215, 0.01), and row 2 at (0.23, -0.08). Colours alternate by
                        // row.
                        for (int row = 0; row < rows; row++)
                            for (int i = -1; i <= 1; i++)
                                o.Box(row % 2 == 0 ? dark : cloth,
                                    new Vector3(0.2f + row * 0.015f, 0.1f - row * 0.09f, i * 0.12f),
                                    new Vector3(0.03f, 0.17f, 0.1f), new Vector3(0, 0, 22.5f));

                        // Detail 1 adds two loose wrap ends leaning the other way, rising above
                        // the slab.
                        if (detail == 1)
                        {
                            o.Box(dark, new Vector3(0.12f, 0.29f, -0.05f), new Vector3(0.025f, 0.2f, 0.07f), new Vector3(0, 0, -22.5f));
                            o.Box(cloth, new Vector3(0.06f, 0.27f, 0.05f), new Vector3(0.025f, 0.16f, 0.06f), new Vector3(0, 0, -22.5f));
                        }

                        if (ladder2) o.Box(1, new Vector3(0.04f, 0.16f, 0.215f), new Vector3(0.05f, 0.05f, 0.02f), new Vector3(0, 0, 45));
                        if (ladder4) for (int i = -1; i <= 1; i++) o.Box(3, new Vector3(0.235f, 0.025f, i * 0.12f), new Vector3(0.034f, 0.03f, 0.07f), new Vector3(0, 0, 22.5f));
                    }
                    else if (torso)
                    {
                        // Detail 1 uses four taller flaps at 80° to 155°. Any other detail uses
                        // three shorter ones at 85° to 145°.
                        float[] degrees = detail == 1 ? new[] { 80f, 105f, 130f, 155f } : new[] { 85f, 115f, 145f };
                        float height = detail == 1 ? 0.23f : 0.19f;
                        for (int s = -1; s <= 1; s += 2)
                            for (int i = 0; i < degrees.Length; i++)
                            {
                                // Multiplying by `s` mirrors the angle, so here the sides come
                                // from the sign of the angle rather than from `o.side`.
                                float deg = degrees[i] * s;
                                // The flaps sit on a circle of radius 0.46 shifted back by 0.03.
                                // For 85°, x = sin·0.46 ≈ 0.458 and z ≈ 0.040 - 0.03 = 0.010. The
                                // yaw equals the angle, so each flap faces outward from the
                                // centre.
                                var pos = new Vector3(
                                    Mathf.Sin(deg * Mathf.Deg2Rad) * 0.46f,
                                    0.7f + height * 0.2f,
                                    Mathf.Cos(deg * Mathf.Deg2Rad) * 0.46f - 0.03f);
                                o.Box(i % 2 == 0 ? dark : cloth, pos, new Vector3(0.09f, height, 0.025f), new Vector3(20, deg, 0));
                            }

                        // This is the 180° point of the same circle. sin 180° = 0, and cos 180° =
                        // -1 gives z = -0.46 - 0.03 = -0.49, closing the ring at the back.
                        o.Box(dark, new Vector3(0, 0.7f + height * 0.2f, -0.49f), new Vector3(0.09f, height, 0.025f), new Vector3(20, 180, 0));
                        if (detail == 2)
                        {
                            for (int s = -1; s <= 1; s += 2)
                            {
                                o.side = s;
                                // The four back strips step outward by 0.07 and down by 0.03.
                                // Their heights shrink from 0.26 to 0.14, and the tilt goes from
                                // -22.5° for the first two to -45° for the last two.
                                for (int i = 0; i < 4; i++)
                                    o.Box(i % 2 == 0 ? dark : cloth,
                                        new Vector3(0.12f + i * 0.07f, 0.66f - i * 0.03f, -0.335f),
                                        new Vector3(0.07f, 0.26f - i * 0.04f, 0.025f), new Vector3(0, 0, i < 2 ? -22.5f : -45f));
                            }

                            o.side = 1;
                        }

                        if (ladder4) o.Box(3, new Vector3(0, 0.58f, 0.235f), new Vector3(0.04f, 0.04f, 0.01f), new Vector3(0, 0, 45));
                    }
                    else if (hips && ladder3)
                    {
                        for (int s = -1; s <= 1; s += 2)
                        {
                            o.side = s;
                            o.Box(dark, new Vector3(0.355f, -0.1f, -0.08f), new Vector3(0.025f, 0.14f, 0.06f), new Vector3(0, 0, 22.5f));
                            o.Box(cloth, new Vector3(0.355f, -0.12f, -0.16f), new Vector3(0.025f, 0.12f, 0.06f), new Vector3(0, 0, 22.5f));
                        }

                        o.side = 1;
                    }

                    break;

                default:
                    if (torso)
                    {
                        // Clamping limits the stack to 1 to 3 segments. Craft 0 or below gives 1,
                        // craft 1 gives 2, and craft 2 or more gives 3.
                        int height = Mathf.Clamp(craft + 1, 1, 3);
                        for (int s = -1; s <= 1; s += 2)
                        {
                            o.side = s;
                            // A vertical strap and a strap across the shoulders are drawn per side
                            // value.
                            o.Box(cord, new Vector3(0.2f, 0.36f, 0.215f), new Vector3(0.06f, 0.5f, 0.02f));
                            o.Box(cord, new Vector3(0.2f, 0.615f, 0), new Vector3(0.06f, 0.03f, 0.44f));
                            if (detail != 1)
                            {
                                // Each segment is centred at y = 0.5 - i·0.1, giving 0.5, 0.4 and
                                // 0.3. Thin caps sit 0.045 above and 0.042 below each centre. The
                                // centre piece switches from material 0 to 3 at `ladder2`.
                                for (int i = 0; i < height; i++)
                                {
                                    float y = 0.5f - i * 0.1f;
                                    o.Box(1, new Vector3(0.2f, y + 0.045f, 0.25f), new Vector3(0.045f, 0.022f, 0.045f));
                                    o.Box(ladder2 ? 3 : 0, new Vector3(0.2f, y, 0.25f), new Vector3(0.034f, 0.07f, 0.034f));
                                    o.Box(1, new Vector3(0.2f, y - 0.042f, 0.25f), new Vector3(0.04f, 0.014f, 0.04f));
                                }
                            }
                        }

                        o.side = 1;
                        // Detail 1 skips the strap segments and instead adds a block on the back
                        // at z -0.42, with rims 0.135 above and below its centre.
                        if (detail == 1)
                        {
                            o.Box(0, new Vector3(0, 0.58f, -0.42f), new Vector3(0.28f, 0.24f, 0.12f));
                            o.Box(1, new Vector3(0, 0.715f, -0.42f), new Vector3(0.32f, 0.03f, 0.15f));
                            o.Box(1, new Vector3(0, 0.445f, -0.42f), new Vector3(0.32f, 0.03f, 0.15f));
                            o.Box(ladder2 ? 3 : dark, new Vector3(0, 0.58f, -0.482f), new Vector3(0.1f, 0.12f, 0.008f));
                            if (ladder3)
                                for (int s = -1; s <= 1; s += 2)
                                {
                                    o.side = s;
                                    // `o.T(Cloth20)` is resolved inside the loop here, so it is
                                    // looked up once per side.
                                    o.Column(o.T(Cloth20), new Vector3(0.09f, 0.73f, -0.42f), Vector3.zero, 0.08f, 0.035f, 0.03f);
                                    o.Box(3, new Vector3(0.09f, 0.83f, -0.42f), new Vector3(0.025f, 0.035f, 0.025f));
                                }

                            o.side = 1;
                        }
                    }
                    else if (hips)
                    {
                        for (int s = -1; s <= 1; s += 2)
                        {
                            o.side = s;
                            // Hip pouches come from the tier alone. The detail 2 cage chain is
                            // added independently on the same side.
                            if (ladder2)
                            {
                                o.Box(cord, new Vector3(0.15f, 0.03f, 0.245f), new Vector3(0.09f, 0.09f, 0.05f));
                                o.Box(1, new Vector3(0.15f, 0.065f, 0.272f), new Vector3(0.09f, 0.02f, 0.01f));
                            }

                            if (detail == 2)
                            {
                                // The chain ends at y -0.12. The cage is centred at -0.2, and a
                                // downward spike at -0.245 finishes the hang.
                                ChainLine(o, chain, new Vector3(0.38f, 0, 0.1f), new Vector3(0.38f, -0.12f, 0.1f), 0);
                                SoulCage(o, chain, 3, new Vector3(0.38f, -0.2f, 0.1f), 0.08f);
                                o.Spike(1, new Vector3(0.38f, -0.245f, 0.1f), new Vector3(180, 0, 0), 0.05f, 0.03f);
                            }
                        }

                        o.side = 1;
                    }
                    else if (arm && ladder3)
                    {
                        // The arm band appears only from `ladder3`. Its buckle box and the
                        // tier-four inset share the height -0.14.
                        o.Band(cord, new Vector3(0, -0.14f, 0.01f), 0.135f, 0.15f, 0.05f, 0.025f);
                        o.Box(1, new Vector3(0.16f, -0.14f, 0.01f), new Vector3(0.02f, 0.08f, 0.08f), new Vector3(45, 0, 0));
                        if (ladder4) o.Box(3, new Vector3(0.172f, -0.14f, 0.01f), new Vector3(0.006f, 0.035f, 0.035f), new Vector3(45, 0, 0));
                    }

                    break;
            }

            // This block runs after the switch, so every style adds the two columns to the arm at
            // craft 4 or more.
            if (ladder5 && arm)
            {
                o.Column(3, new Vector3(0.08f, 0.18f, -0.06f), new Vector3(-22.5f, 0, -22.5f), 0.18f, 0.05f, 0.05f);
                o.Column(3, new Vector3(0.02f, 0.18f, 0.08f), new Vector3(22.5f, 0, -22.5f), 0.15f, 0.045f, 0.045f);
            }
        }

        /// <summary>
        /// Builds grip decoration with the same `era` indexing and `craft` thresholds as the
        /// mantle, but with no body part. Any style other than 1, 2 or 3 uses the default layout.
        /// </summary>
        private static void ReaperGrip(Orn o, int style, int detail, int craft, GearEra era)
        {
            int dark = o.T(Shade);
            int cloth = o.T(Cloth20);
            int bone = o.T(ReaperBoneTex[(int)era]);
            int edge = o.T(ReaperEdgeTex[(int)era]);
            int chain = o.T(ReaperChainTex[(int)era]);
            o.T(ReaperCordTex[(int)era]);

            bool ladder2 = craft >= 1;
            bool ladder3 = craft >= 2;
            bool ladder4 = craft >= 3;
            bool ladder5 = craft >= 4;
            switch (style)
            {
                case 1:
                    // Three wraps step down by 0.08, from y -0.3 to -0.46. Their tilt alternates
                    // between +22.5° and -22.5° by index.
                    for (int i = 0; i < 3; i++)
                        o.Box(cloth, new Vector3(0, -0.3f - i * 0.08f, 0.015f), new Vector3(0.255f, 0.035f, 0.3f),
                            new Vector3(0, 0, i % 2 == 0 ? 22.5f : -22.5f));
                    o.Box(cloth, new Vector3(0, -0.62f, 0.04f), new Vector3(0.23f, 0.05f, 0.25f));
                    // Detail 0 crosses two straps at ±45°, detail 1 hangs two tails at the back,
                    // and any other detail adds two bone beads.
                    if (detail == 0)
                    {
                        o.Box(cloth, new Vector3(0.112f, -0.64f, 0.04f), new Vector3(0.02f, 0.17f, 0.045f), new Vector3(45, 0, 0));
                        o.Box(cloth, new Vector3(0.112f, -0.64f, 0.04f), new Vector3(0.02f, 0.17f, 0.045f), new Vector3(-45, 0, 0));
                    }
                    else if (detail == 1)
                    {
                        o.Box(cloth, new Vector3(0.1f, -0.6f, -0.09f), new Vector3(0.03f, 0.22f, 0.05f));
                        o.Box(cloth, new Vector3(0.08f, -0.64f, -0.115f), new Vector3(0.03f, 0.17f, 0.045f));
                    }
                    else
                    {
                        for (int i = 0; i < 2; i++)
                            o.Box(bone, new Vector3(0.13f, -0.3f - i * 0.08f, 0.1f), new Vector3(0.04f, 0.04f, 0.04f), new Vector3(45, 0, 0));
                    }

                    // Tier pieces add a lower rim at -0.695, an upper collar at -0.255, and a thin
                    // inset on the wraps.
                    if (ladder2) o.Box(cloth, new Vector3(0, -0.695f, 0.05f), new Vector3(0.22f, 0.03f, 0.25f));
                    if (ladder3) o.Box(dark, new Vector3(0, -0.255f, 0.015f), new Vector3(0.27f, 0.04f, 0.31f));
                    if (ladder4) o.Box(3, new Vector3(0.13f, -0.38f, 0.015f), new Vector3(0.008f, 0.03f, 0.1f));
                    break;

                case 2:
                    o.Box(0, new Vector3(0, -0.6f, 0.17f), new Vector3(0.2f, 0.06f, 0.03f));
                    o.Box(0, new Vector3(0.115f, -0.63f, 0.04f), new Vector3(0.03f, 0.14f, 0.2f));
                    // Three points sit at x -0.07, 0 and 0.07. For detail 0 the size is 0.14 -
                    // |i|·0.02, so 0.14 in the middle and 0.12 at the sides.
                    for (int i = -1; i <= 1; i++)
                    {
                        Vector3 pos = new Vector3(i * 0.07f, -0.775f, 0.135f);
                        if (detail == 0) o.Spike(edge, pos, new Vector3(180, 0, 0), 0.14f - Mathf.Abs(i) * 0.02f, 0.045f);
                        else if (detail == 1)
                        {
                            // Detail 1 builds each point as a column, then a second spike 0.075
                            // lower, turned to 135°.
                            o.Column(edge, pos, new Vector3(180, 0, 0), 0.08f, 0.045f, 0.035f);
                            o.Spike(edge, pos + new Vector3(0, -0.075f, 0), new Vector3(135, 0, 0), 0.08f, 0.035f);
                        }

                        if (ladder4) o.Box(3, pos + new Vector3(0, 0.03f, 0.02f), new Vector3(0.02f, 0.02f, 0.02f));
                    }

                    // Detail 2 replaces the three points with one long column.
                    if (detail == 2)
                        o.Column(edge, new Vector3(0, -0.78f, 0.13f), new Vector3(180, 0, 0), 0.3f, 0.06f, 0.010f);
                    if (ladder2) o.Box(0, new Vector3(0.122f, -0.37f, 0.015f), new Vector3(0.03f, 0.22f, 0.22f));
                    if (ladder3) o.Spike(0, new Vector3(0, -0.26f, -0.125f), new Vector3(-90, 0, 0), 0.12f, 0.05f);
                    break;

                case 3:
                    // A centre band sits at y -0.37. `ladder2` brackets it with bands 0.09 above
                    // and below.
                    o.Band(0, new Vector3(0, -0.37f, 0.015f), 0.13f, 0.155f, 0.18f, 0.03f);
                    if (ladder2)
                    {
                        o.Band(1, new Vector3(0, -0.28f, 0.015f), 0.135f, 0.16f, 0.025f, 0.025f);
                        o.Band(1, new Vector3(0, -0.46f, 0.015f), 0.135f, 0.16f, 0.025f, 0.025f);
                    }

                    // The chain starts at the lower bracket height of -0.46 and ends at -0.62,
                    // where the `ladder3` rim is placed.
                    ChainLine(o, chain, new Vector3(0.15f, -0.46f, 0.02f), new Vector3(0.15f, -0.62f, 0.02f), ladder4 ? 3 : 0);
                    // Detail 0 adds two studs, detail 1 adds two sideways spikes, and other
                    // details add a 12-segment ring around the chain's lower half.
                    if (detail == 0)
                        for (int i = 0; i < 2; i++)
                            o.Box(1, new Vector3(0.147f, -0.33f - i * 0.08f, 0.015f), new Vector3(0.012f, 0.03f, 0.03f));
                    else if (detail == 1)
                        for (int i = 0; i < 2; i++)
                            o.Spike(0, new Vector3(0.145f, -0.33f - i * 0.08f, 0.015f), new Vector3(0, 0, -90), 0.08f, 0.04f);
                    else o.Ring(chain, new Vector3(0, -0.56f, 0.02f), 0.17f, 0.035f, 0.03f, 12);

                    if (ladder3) o.Box(1, new Vector3(0, -0.62f, 0.04f), new Vector3(0.225f, 0.025f, 0.25f));
                    if (ladder4) o.Box(3, new Vector3(0, -0.37f, 0.174f), new Vector3(0.06f, 0.06f, 0.008f), new Vector3(0, 0, 45));
                    break;

                default:
                    // Three bone fingers at x -0.07, 0 and 0.07 each get a knuckle 0.065 above.
                    for (int i = -1; i <= 1; i++)
                    {
                        o.Box(bone, new Vector3(i * 0.07f, -0.68f, 0.165f), new Vector3(0.035f, 0.1f, 0.02f));
                        o.Box(bone, new Vector3(i * 0.07f, -0.615f, 0.17f), new Vector3(0.045f, 0.035f, 0.03f));
                    }

                    o.Box(bone, new Vector3(-0.115f, -0.63f, 0.15f), new Vector3(0.03f, 0.08f, 0.03f));
                    // The band at y -0.52 is the height that the detail 1 spikes and the tier-five
                    // ring share.
                    o.Band(bone, new Vector3(0, -0.52f, 0.02f), 0.135f, 0.16f, 0.05f, 0.03f);
                    if (detail == 1)
                    {
                        o.Spike(bone, new Vector3(0.15f, -0.52f, 0.02f), new Vector3(0, 0, -90), 0.07f, 0.035f);
                        o.Spike(bone, new Vector3(0, -0.52f, 0.18f), new Vector3(90, 0, 0), 0.06f, 0.03f);
                        o.Spike(bone, new Vector3(0, -0.52f, -0.14f), new Vector3(-90, 0, 0), 0.06f, 0.03f);
                    }
                    else if (detail == 2)
                    {
                        o.Box(bone, new Vector3(0.125f, -0.37f, 0.06f), new Vector3(0.025f, 0.24f, 0.03f));
                        o.Box(bone, new Vector3(0.125f, -0.37f, -0.04f), new Vector3(0.025f, 0.22f, 0.03f));
                    }

                    // Tier pieces add a band, then a skull whose material becomes 3 at `ladder4`,
                    // then inlays between the fingers at x ±0.035.
                    if (ladder2) o.Band(bone, new Vector3(0, -0.3f, 0.015f), 0.13f, 0.155f, 0.03f, 0.025f);
                    if (ladder3) Skull(o, bone, ladder4 ? 3 : dark, dark, new Vector3(0, -0.4f, 0.19f), 0.07f);
                    if (ladder4)
                        for (int s = -1; s <= 1; s += 2)
                            o.Box(3, new Vector3(s * 0.035f, -0.68f, 0.168f), new Vector3(0.012f, 0.06f, 0.01f));
                    break;
            }

            // At craft 4 or more, every style gets a 12-segment ring at y -0.52 around the grip.
            if (ladder5)
                o.Ring(o.T("#energy:#glow"), new Vector3(0, -0.52f, 0.02f), 0.19f, 0.02f, 0.02f, 12);
        }
    }
}
