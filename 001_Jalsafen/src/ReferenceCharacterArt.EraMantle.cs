/*
 * Builds one piece of gear for a character by issuing a long series of placement calls on the Orn
 * it is given, with nothing returned. It first derives the era index, the tier, the cumulative
 * craft flags and a set of texture values, then picks one style block by the ward flag or by the
 * (famA, famB) pair, and inside that block one of three layouts by part: torso, arm or anything
 * else. Higher craft only ever adds pieces or swaps materials. Mirrored pieces are drawn in loops
 * that set o.side and reset it to 1 afterwards. At craft 4 and up a final glow pass runs, placed
 * at gloomZ, in either a tier-scaled form or, when pass is set, a fixed form.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    public static partial class ReferenceCharacterArt
    {
        /// <summary>
        /// part is matched with case-sensitive equality against "torso" and "arm", and any other
        /// value, null included, takes each block's third layout. A (famA, famB) pair that no block
        /// lists, such as famA 0, famB 3 or famA 5 with famB 2, falls through to the final else
        /// block. pass is read only after the master check, so below craft 4 it has no effect.
        /// </summary>
        private static void Mantle20(Orn o, string part, int famA, int famB, int craft, GearEra era,
            bool ward, bool pass = false)
        {
            // The era's ordinal is used both as an index into the per-era texture tables and,
            // through the >= comparison, to decide eraRich. Both depend on the order of the
            // GearEra values, and ei must stay inside the range of ReaperBoneTex and
            // ReaperChainTex.
            int ei = (int)era;
            // The Lodestar test that picks the iron texture is only reached when this flag is
            // true.
            bool eraRich = ei >= (int)GearEra.Forged;
            // tier is only read by the master glow pass at the end, and the extra pass overwrites
            // it with 3 before using it.
            int tier = Tier20(era);
            // The craft flags build on each other: craft 1 sets formedMetal, 2 adds emblazoned, 3
            // adds soulBound and 4 adds master. Craft 0 or below leaves all of them false.
            bool formedMetal = craft >= 1;
            bool emblazoned = craft >= 2;
            bool soulBound = craft >= 3;
            bool master = craft >= 4;
            // A part of "Arm" or "ARM" would not match, and would get the third layout of
            // whichever block is chosen.
            bool isArm = part == "arm";
            bool isTorso = part == "torso";
            // These lookups run on every call before any block is chosen, so each texture is
            // requested even when the chosen layout never uses it.
            int cloth = o.T("ref05_cloth_soul");
            int shade = o.T(Shade);
            int hide = o.T("ref05_leather_soul");
            // Because this indexing happens before the ward test, an out-of-range era throws here
            // even for a ward piece that draws no bone.
            int bone = o.T(ReaperBoneTex[ei]);
            // Rich eras use a shared iron texture, and Lodestar gets its own. Older eras take
            // their iron from the per-era chain table.
            int rustIron = o.T(eraRich ? (era == GearEra.Lodestar ? "lode_iron" : "era_iron") : ReaperChainTex[ei]);
            // The metal texture depends on craft. Soul-bound gear uses index 1 directly.
            // Emblazoned gear uses silver only in rich eras and index 1 otherwise. Lower craft
            // falls back to the rusted iron.
            int metal = soulBound ? 1 : (emblazoned ? (eraRich ? o.T("era_silver") : 1) : rustIron);
            // glow feeds the flame calls inside several style blocks and every piece of the master
            // pass, so it is fetched once here and not per branch.
            int glow = o.T("#energy:#glow");
            // Default depth for the back glow effects at master craft. The ward branch and several
            // torso branches push it further back (to -0.50 or -0.74), presumably so the flames or
            // crystals sit behind the larger back pieces those branches add.
            float gloomZ = -0.44f;

            // The ward look replaces every style family: when ward is set, famA and famB are
            // ignored.
            if (ward)
            {
                // rune is looked up only in this block, and none of the famA or famB blocks use
                // it.
                int rune = o.T("era_runestone");
                if (isTorso)
                {
                    // Five back posts sit 0.24 apart, at x -0.48, -0.24, 0, 0.24 and 0.48, each
                    // with a 45°-turned metal cap at y 1.56.
                    for (int zz = -2; zz <= 2; zz++)
                    {
                        o.Bx(rustIron, zz * 0.24f, 1.00f, -0.38f, 0.08f, 1.0f, 0.08f);
                        o.Bx(metal, zz * 0.24f, 1.56f, -0.38f, 0.15f, 0.15f, 0.08f, zRot: 45f);
                    }

                    // The two long rails at y 0.72 and 1.30 cross all five posts at the posts' own
                    // depth of -0.38.
                    o.Bx(rustIron, 0, 0.72f, -0.38f, 1.10f, 0.08f, 0.07f);
                    o.Bx(rustIron, 0, 1.30f, -0.38f, 1.10f, 0.08f, 0.07f);
                    // The front plaque and the small bar above it both sit at z 0.30, and the
                    // three pieces that follow are placed slightly further forward at 0.345.
                    o.Bx(rune, 0, 0.32f, 0.30f, 0.34f, 0.40f, 0.08f);
                    o.Bx(rune, 0, 0.55f, 0.30f, 0.24f, 0.08f, 0.08f);
                    // These three pieces pass the literal 3 where other calls pass a texture from
                    // o.T. The wider bar at y 0.27 sits between the turned square above and the
                    // short bar below.
                    o.Bx(3, 0, 0.43f, 0.345f, 0.10f, 0.10f, 0.012f, zRot: 45f);
                    o.Bx(3, 0, 0.27f, 0.345f, 0.18f, 0.04f, 0.012f);
                    o.Bx(3, 0, 0.19f, 0.345f, 0.10f, 0.04f, 0.012f);
                }
                else if (isArm)
                {
                    // The three rune blocks step up in y (0.16, 0.34, 0.54) and narrow in depth
                    // (0.44, 0.36, 0.24).
                    o.Bx(rune, 0.05f, 0.16f, 0f, 0.36f, 0.08f, 0.44f);
                    o.Bx(rune, 0.10f, 0.34f, 0f, 0.11f, 0.32f, 0.36f);
                    o.Bx(rune, 0.10f, 0.54f, 0f, 0.11f, 0.09f, 0.24f);
                    // The two thin pieces at x 0.158 form a cross: one is tall and shallow, the
                    // other short and deep.
                    o.Bx(3, 0.158f, 0.36f, 0f, 0.012f, 0.16f, 0.05f);
                    o.Bx(3, 0.158f, 0.40f, 0f, 0.012f, 0.05f, 0.16f);
                    // The cloth strip sits forward at z 0.10 and the shade strip behind at z
                    // -0.08, both at x 0.20.
                    o.Bx(cloth, 0.20f, -0.04f, 0.10f, 0.04f, 0.3f, 0.1f);
                    o.Bx(shade, 0.20f, 0f, -0.08f, 0.04f, 0.22f, 0.1f);
                }
                else
                {
                    // For a part other than torso or arm, the ward look is a front panel with a
                    // turned square, plus a Cloth20 strip and a thinner shade strip laid over it
                    // at nearly the same depth.
                    o.Bx(cloth, 0, -0.24f, 0.27f, 0.28f, 0.50f, 0.03f);
                    o.Bx(3, 0, -0.20f, 0.29f, 0.13f, 0.13f, 0.012f, zRot: 45f);
                    // Cloth20 is looked up inline here because cloth holds a different texture.
                    o.Sx(o.T(Cloth20), 0.26f, -0.16f, 0.265f, 0.10f, 0.26f, 0.02f);
                    o.Sx(shade, 0.26f, -0.16f, 0.277f, 0.030f, 0.18f, 0.008f);
                }

                // Every ward part moves the back glow further out, not only the torso.
                gloomZ = -0.50f;
            }
            else if (famA == 1 && famB == 0)
            {
                // rag comes from the Cloth20 name, so this style's cloth differs from the cloth
                // value fetched at the top.
                int rag = o.T(Cloth20);
                if (isTorso)
                {
                    // The Oct piece forms the torso's base, and everything else in this layout is
                    // added on top of it.
                    o.Oct(rag, 0, 0.31f, 0.02f, 0.62f, 0.52f, 0.64f, 0.08f);
                    // Three hide straps step down 0.16 each, at y 0.49, 0.33 and 0.17, all at the
                    // front depth 0.345.
                    for (int t = 0; t < 3; t++)
                    {
                        o.Bx(hide, 0, 0.49f - t * 0.16f, 0.345f, 0.50f, 0.07f, 0.03f);
                        // The small plates alternate sides as they go down: t = 0 and t = 2 sit at
                        // x = +0.10, and t = 1 sits at x = -0.10.
                        if (formedMetal) o.Bx(metal, ((t % 2) == 0 ? 1 : -1) * 0.10f, 0.49f - t * 0.16f, 0.360f, 0.10f, 0.10f, 0.03f);
                    }

                    // Emblazoned craft adds a wide metal bar at y 0.59 and a small plate just
                    // below and in front of it at y 0.52, z 0.38.
                    if (emblazoned) o.Bx(metal, 0, 0.59f, 0.33f, 0.46f, 0.06f, 0.06f);
                    if (emblazoned) o.Bx(metal, 0, 0.52f, 0.38f, 0.10f, 0.12f, 0.04f);
                    if (soulBound)
                    {
                        // side runs -1 and then 1, so each piece in the loop is placed once per
                        // side.
                        for (int side = -1; side <= 1; side += 2)
                        {
                            o.side = side;
                            // The upper chain ends at (0.66, 1.08) and the metal block sits just
                            // past it at (0.72, 1.14). The lower chain runs lower and flatter,
                            // from y 0.50 to 0.70.
                            o.FatChain(rustIron, new Vector3(0.20f, 0.62f, -0.34f), new Vector3(0.66f, 1.08f, -0.34f), 3);
                            o.Bx(metal, 0.72f, 1.14f, -0.34f, 0.16f, 0.16f, 0.08f);
                            o.FatChain(rustIron, new Vector3(0.24f, 0.50f, -0.34f), new Vector3(0.74f, 0.70f, -0.34f), 3);
                        }

                        // o.side is shared state on o that the mirrored calls read. It is reset to
                        // 1 after every mirrored loop so that later unmirrored calls, and later
                        // branches, are not left flipped to -1.
                        o.side = 1f;
                        // These two thin pieces are placed once, after the reset, with opposite
                        // 22.5° turns and nearly opposite x offsets.
                        o.Bx(3, 0.14f, 0.40f, 0.347f, 0.04f, 0.2f, 0.012f, zRot: 22.5f);
                        o.Bx(3, -0.13f, 0.20f, 0.347f, 0.04f, 0.16f, 0.012f, zRot: -22.5f);
                    }
                }
                else if (isArm)
                {
                    // Arm layout: a rag sleeve, a hide band at its top edge and a long rag tail at
                    // x 0.16 hanging to about y -0.52. Formed metal tips the tail at y -0.78.
                    o.Bx(rag, 0.03f, -0.07f, 0, 0.32f, 0.44f, 0.35f);
                    o.Bx(hide, 0.03f, 0f, 0, 0.34f, 0.07f, 0.37f);
                    o.Bx(rag, 0.16f, -0.52f, -0.06f, 0.06f, 0.50f, 0.13f);
                    if (formedMetal) o.Bx(metal, 0.16f, -0.78f, -0.06f, 0.08f, 0.08f, 0.15f);
                    // The emblazoned plate sits flat on the outer face at x 0.20.
                    if (emblazoned) o.Bx(metal, 0.20f, 0f, 0f, 0.03f, 0.12f, 0.14f);
                }
                else
                {
                    // The hide strip at y 0 is wider than the rag panel (0.72 against 0.50) and
                    // spans the full front.
                    o.Bx(rag, 0, -0.20f, 0.262f, 0.50f, 0.42f, 0.03f);
                    o.Bx(hide, 0, -0.22f, 0.28f, 0.09f, 0.40f, 0.02f);
                    o.Bx(hide, 0, 0f, 0.27f, 0.72f, 0.08f, 0.05f);
                    // This Sx strip is set out at x 0.365 and at a depth near zero, unlike the
                    // front pieces at z around 0.27.
                    o.Sx(hide, 0.365f, -0.22f, 0.04f, 0.03f, 0.40f, 0.08f);
                    if (formedMetal) o.Bx(metal, 0, 0f, 0.30f, 0.12f, 0.11f, 0.02f);
                }
            }
            else if (famA == 1 && famB == 1)
            {
                // apron and paint are looked up only in this block. The torso layout uses only
                // apron, and paint is used only by the arm.
                int apron = o.T("reap_apron");
                int paint = o.T(WarPaint);
                if (isTorso)
                {
                    // The apron panel sits at the front, at z 0.30.
                    o.Bx(apron, 0, 0.33f, 0.30f, 0.44f, 0.46f, 0.06f);
                    o.Sx(hide, 0.17f, 0.58f, 0.29f, 0.06f, 0.08f, 0.06f);
                    if (soulBound)
                    {
                        // This reads gloomZ while it is still -0.44, because the ward branch, the
                        // only earlier place that changes it, cannot run in the same call. The
                        // frame pieces sit 0.06 in front of the glow depth, at -0.38.
                        o.Bx(rustIron, 0, 0.90f, gloomZ + 0.06f, 0.10f, 1.0f, 0.10f);
                        // The crossbar is 1.20 wide at y 1.36, on top of the 1.0-tall post centred
                        // at y 0.90. Both are at depth -0.38.
                        o.Bx(rustIron, 0, 1.36f, gloomZ + 0.06f, 1.20f, 0.10f, 0.10f);
                        for (int sd = -1; sd <= 1; sd += 2)
                        {
                            o.side = sd;
                            // The chain runs straight down from the crossbar to the hanging charm,
                            // with the charm's three boxes and its flame clustered at about y 0.86
                            // to 0.93.
                            o.FatChain(rustIron, new Vector3(0.54f, 1.30f, gloomZ + 0.06f), new Vector3(0.54f, 1.02f, gloomZ + 0.06f), 0);
                            o.Bx(metal, 0.54f, 0.93f, gloomZ + 0.06f, 0.06f, 0.14f, 0.06f);
                            o.Bx(metal, 0.48f, 0.86f, gloomZ + 0.06f, 0.14f, 0.06f, 0.06f);
                            o.Bx(metal, 0.43f, 0.90f, gloomZ + 0.06f, 0.06f, 0.10f, 0.06f);
                            // Each side's flame sits at x 0.48, y 0.9, in the middle of the three
                            // metal pieces of its charm.
                            o.Flame20(glow, 0.48f, 0.9f, gloomZ + 0.06f, 0.20f, 0.12f);
                        }

                        o.side = 1f;
                    }
                }
                else if (isArm)
                {
                    // The hide sleeve is 0.36 tall here, against 0.44 in the famB 0 arm, with an
                    // apron band above it.
                    o.Bx(hide, 0.03f, -0.1f, 0, 0.32f, 0.36f, 0.35f);
                    o.Bx(apron, 0.03f, 0.1f, 0, 0.35f, 0.08f, 0.39f);
                    // The paint mark is a 0.012-thick sheet placed out on the sleeve's outer face
                    // at x 0.195.
                    o.Bx(paint, 0.195f, -0.12f, 0.04f, 0.012f, 0.16f, 0.16f);
                    if (emblazoned) o.Bx(metal, 0.05f, 0.16f, 0f, 0.20f, 0.04f, 0.20f);
                }
                else
                {
                    // Third layout: an apron skirt in front with a hide band across the top.
                    // Formed metal adds two small Sx pieces at z 0.32.
                    o.Bx(apron, 0, -0.28f, 0.27f, 0.58f, 0.56f, 0.04f);
                    o.Bx(hide, 0, 0f, 0.28f, 0.74f, 0.09f, 0.07f);
                    if (formedMetal)
                    {
                        o.Sx(metal, 0.25f, -0.12f, 0.32f, 0.05f, 0.16f, 0.05f);
                        o.Sx(metal, 0.21f, -0.20f, 0.32f, 0.13f, 0.05f, 0.05f);
                    }

                    if (emblazoned)
                    {
                        // The emblazoned plate and the wooden piece share x 0.40 and sit to the
                        // side, not at the front. The soul-bound strip overlays the plate's face
                        // at z 0.185.
                        o.Bx(metal, 0.40f, -0.24f, 0.06f, 0.04f, 0.26f, 0.24f);
                        o.Bx(o.T("ref05_wood"), 0.40f, -0.05f, 0, 0.06f, 0.14f, 0.07f);
                        // This test can never be blocked by the enclosing emblazoned test, because
                        // craft 3 already meets the craft 2 threshold.
                        if (soulBound) o.Bx(3, 0.40f, -0.24f, 0.185f, 0.045f, 0.26f, 0.02f);
                    }
                }
            }
            else if (famA == 1 && famB == 2)
            {
                // Four textures are fetched for this block, and every layout in it uses some of
                // them.
                int upperHide = o.T("reap_hide");
                int rawhide = o.T("era_rawhide");
                int fur = o.T("era_fur");
                int paint = o.T(WarPaint);
                if (isTorso)
                {
                    // The two body halves are each 0.31 wide and centred at x ∓0.155, so upperHide
                    // covers the -x half and rawhide the +x half, and they meet at x 0.
                    o.Bx(upperHide, -0.155f, 0.31f, 0.02f, 0.31f, 0.52f, 0.62f);
                    o.Bx(rawhide, 0.155f, 0.31f, 0.02f, 0.31f, 0.52f, 0.62f);
                    // A thin paint stripe runs down the seam at x 0, slightly in front of the
                    // halves.
                    o.Bx(paint, 0, 0.31f, 0.335f, 0.035f, 0.5f, 0.012f);
                    // Stripe material goes up with craft: shade at craft 0, bone at 1 and metal
                    // from 2. Metal or bone stripes are also thicker, 0.03 deep instead of 0.012.
                    for (int stripe = 0; stripe < 5; stripe++)
                        o.Bx(formedMetal ? (emblazoned ? metal : bone) : shade, 0, 0.52f - stripe * 0.10f, 0.342f, 0.12f, 0.035f,
                            formedMetal ? 0.03f : 0.012f);
                    o.Bx(hide, 0.15f, 0.40f, 0.335f, 0.20f, 0.16f, 0.014f);
                    // The fur Sx piece sits out at x 0.43 near shoulder height, and the fur bar at
                    // z -0.38 crosses the back.
                    o.Sx(fur, 0.43f, 0.60f, -0.02f, 0.20f, 0.16f, 0.5f);
                    o.Bx(fur, 0, 0.64f, -0.38f, 1.04f, 0.20f, 0.16f);
                    if (soulBound)
                    {
                        // The soul-bound chest patch sits on the upperHide side at x -0.14, with
                        // two small squares above a shade bar.
                        o.Bx(upperHide, -0.14f, 0.26f, 0.338f, 0.20f, 0.24f, 0.014f);
                        o.Bx(3, -0.18f, 0.30f, 0.347f, 0.045f, 0.035f, 0.01f);
                        o.Bx(3, -0.10f, 0.30f, 0.347f, 0.045f, 0.035f, 0.01f);
                        o.Bx(shade, -0.14f, 0.20f, 0.347f, 0.10f, 0.025f, 0.01f);
                        for (int sd = -1; sd <= 1; sd += 2)
                        {
                            o.side = sd;
                            // The fur pad at x 0.34 sits directly above the three spikes.
                            o.Bx(fur, 0.34f, 0.46f, 0.30f, 0.16f, 0.22f, 0.1f);
                            // Three spikes hang side by side at x 0.29, 0.34 and 0.39. The 180° x
                            // rotation points them downward.
                            for (int z = -1; z <= 1; z++)
                                o.Spike(bone, new Vector3(0.34f + z * 0.05f, 0.35f, 0.32f), new Vector3(180f, 0, 0), 0.10f, 0.05f);
                        }

                        o.side = 1f;
                        // The wider back fur at y 0.80 is placed once, after the reset.
                        o.Bx(fur, 0, 0.80f, -0.42f, 0.70f, 0.16f, 0.14f);
                    }
                }
                else if (isArm)
                {
                    // Arm layout: a rawhide sleeve, a wider fur cuff above it, and a thin
                    // upperHide patch on the outer face at x 0.195.
                    o.Bx(rawhide, 0.03f, -0.07f, 0, 0.32f, 0.42f, 0.35f);
                    o.Bx(fur, 0.07f, 0.18f, 0, 0.44f, 0.13f, 0.48f);
                    o.Bx(upperHide, 0.195f, -0.12f, 0, 0.014f, 0.18f, 0.20f);
                    if (emblazoned) o.Bx(metal, 0.20f, 0.02f, 0f, 0.03f, 0.08f, 0.20f);
                }
                else
                {
                    // Third layout: a rawhide side flap out at x 0.37, an upperHide front flap
                    // with a paint stripe across it at y -0.12, and a hide band along the top.
                    o.Sx(rawhide, 0.37f, -0.30f, -0.02f, 0.05f, 0.62f, 0.5f);
                    o.Sx(upperHide, 0.20f, -0.26f, 0.265f, 0.24f, 0.50f, 0.03f);
                    o.Sx(paint, 0.20f, -0.12f, 0.283f, 0.24f, 0.025f, 0.01f);
                    o.Bx(hide, 0, 0f, 0.28f, 0.74f, 0.08f, 0.06f);
                    // The emblazoned plate sits centred on the band, slightly in front at z 0.32.
                    if (emblazoned) o.Bx(metal, 0, 0f, 0.32f, 0.14f, 0.12f, 0.02f);
                }
            }
            else if (famA == 2 && famB == 0)
            {
                // This torso layout uses no style-specific textures. It is drawn entirely from
                // rustIron, metal and shade.
                if (isTorso)
                {
                    for (int side = -1; side <= 1; side += 2)
                    {
                        o.side = side;
                        // The sash chain crosses from upper right to lower left and is mirrored by
                        // side, so the two chains form an X over the chest.
                        o.FatChain(rustIron, new Vector3(0.27f, 0.58f, 0.30f), new Vector3(-0.23f, 0.10f, 0.30f), soulBound ? 3 : 0);
                    }

                    o.side = 1f;
                    // The metal boss at the crossing is made of a centre block, a small Sx piece
                    // above it at y 0.44 and a bar at y 0.50.
                    o.Bx(metal, 0, 0.30f, 0.35f, 0.22f, 0.20f, 0.09f);
                    o.Sx(metal, 0.07f, 0.44f, 0.35f, 0.05f, 0.10f, 0.05f);
                    o.Bx(metal, 0, 0.50f, 0.35f, 0.19f, 0.05f, 0.05f);
                    // Below craft 3 the boss's centre inset uses shade, and soul-bound craft
                    // passes the literal 3 in its place.
                    o.Bx(soulBound ? 3 : shade, 0, 0.30f, 0.40f, 0.05f, 0.09f, 0.012f);
                    // This belt chain runs straight across at y 0.14 and is drawn once, not per
                    // side.
                    if (formedMetal) o.FatChain(rustIron, new Vector3(-0.28f, 0.14f, 0.32f), new Vector3(0.28f, 0.14f, 0.32f), 0);
                    if (emblazoned) o.Bx(metal, 0, 0.59f, 0.30f, 0.46f, 0.07f, 0.07f);
                    if (soulBound)
                    {
                        for (int side = -1; side <= 1; side += 2)
                        {
                            o.side = side;
                            // Two spikes per side, at x 0.12 and 0.24, all tilted 67.5° about x.
                            for (int s2 = 0; s2 < 2; s2++)
                                o.Spike(metal, new Vector3(0.12f + s2 * 0.12f, 0.6f, 0.33f), new Vector3(67.5f, 0f, 0f), 0.16f, 0.08f);
                            // Each back chain ends near a metal block: the upper chain ends at
                            // (0.70, 1.12) with its block at (0.76, 1.18), and the lower one ends
                            // at (0.82, 0.78) with its block at (0.88, 0.80).
                            o.FatChain(rustIron, new Vector3(0.20f, 0.62f, -0.34f), new Vector3(0.70f, 1.12f, -0.34f), 3);
                            o.FatChain(rustIron, new Vector3(0.24f, 0.50f, -0.34f), new Vector3(0.82f, 0.78f, -0.34f), 3);
                            o.Bx(metal, 0.76f, 1.18f, -0.34f, 0.16f, 0.16f, 0.08f);
                            o.Bx(metal, 0.88f, 0.80f, -0.34f, 0.16f, 0.16f, 0.08f);
                        }

                        o.side = 1f;
                    }
                }
                else if (isArm)
                {
                    // Arm bands stack with craft: one at y -0.04 always, a second at -0.18 from
                    // craft 1, and a slightly larger metal band at 0.10 from craft 2.
                    o.Band(rustIron, new Vector3(0f, -0.04f, 0f), 0.15f, 0.17f, 0.08f, 0.06f);
                    if (formedMetal) o.Band(rustIron, new Vector3(0f, -0.18f, 0f), 0.15f, 0.17f, 0.08f, 0.06f);
                    if (emblazoned)
                    {
                        o.Band(metal, new Vector3(0f, 0.10f, 0f), 0.16f, 0.18f, 0.10f, 0.05f);
                        // The emblazoned arm chain hangs from y -0.24 down to -0.56 at x 0.18. Its
                        // last argument becomes 3 only at soul-bound craft.
                        o.FatChain(rustIron, new Vector3(0.18f, -0.24f, 0f), new Vector3(0.18f, -0.56f, 0f), soulBound ? 3 : 0);
                    }
                }
                else
                {
                    // Third layout: a belt chain across the full front at y -0.02, then on each
                    // side a chain hanging from -0.06 to -0.30 with an Oct weight at -0.4. It has
                    // no craft tests, so every craft level looks the same.
                    o.FatChain(rustIron, new Vector3(-0.34f, -0.02f, 0.28f), new Vector3(0.34f, -0.02f, 0.28f), 0);
                    for (int side = -1; side <= 1; side += 2)
                    {
                        o.side = side;
                        o.FatChain(rustIron, new Vector3(0.30f, -0.06f, 0.28f), new Vector3(0.30f, -0.30f, 0.28f), 0);
                        o.Oct(rustIron, 0.30f, -0.4f, 0.28f, 0.18f, 0.16f, 0.18f, 0.04f);
                    }

                    o.side = 1f;
                }
            }
            else if (famA == 2 && famB == 1)
            {
                // wood and rope are used by the torso and third layouts. The arm uses neither.
                int wood = o.T("ref05_wood");
                int rope = o.T("era_rope");
                if (isTorso)
                {
                    // Two 1.30-wide wooden beams at the same height, one in front at z 0.34 and
                    // one behind at -0.32, with a rustIron piece at x 0.65 running between them in
                    // depth.
                    o.Bx(wood, 0, 0.55f, 0.34f, 1.30f, 0.17f, 0.10f);
                    o.Bx(wood, 0, 0.55f, -0.32f, 1.30f, 0.17f, 0.10f);
                    o.Sx(rustIron, 0.65f, 0.55f, 0.010f, 0.09f, 0.22f, 0.78f);
                    o.Sx(shade, 0.47f, 0.55f, 0.392f, 0.12f, 0.11f, 0.012f);
                    for (int side = -1; side <= 1; side += 2)
                    {
                        o.side = side;
                        // Each side's chain hangs straight down at x 0.65, from y 0.42 to 0.12.
                        o.FatChain(rustIron, new Vector3(0.65f, 0.42f, 0.30f), new Vector3(0.65f, 0.12f, 0.30f), soulBound ? 3 : 0);
                    }

                    o.side = 1f;
                    if (formedMetal) o.Sx(rustIron, 0.25f, 0.55f, 0.34f, 0.07f, 0.20f, 0.12f);
                    if (emblazoned)
                    {
                        // Emblazoned craft adds a plate at the front centre and a metal cap over
                        // the rustIron piece, 0.02 wider and deeper than it.
                        o.Bx(metal, 0, 0.50f, 0.41f, 0.16f, 0.16f, 0.05f);
                        o.Sx(metal, 0.65f, 0.68f, 0.010f, 0.11f, 0.05f, 0.80f);
                    }

                    if (soulBound)
                    {
                        // cloth2 holds the same Cloth20 lookup that other blocks call rag or ragX,
                        // and is used only for the candles.
                        int cloth2 = o.T(Cloth20);
                        for (int side = -1; side <= 1; side += 2)
                            Skull(o, bone, 3, shade, new Vector3(side * 0.65f, 0f, 0.30f), 0.17f);
                        // The candle y of 0.635 matches 0.55 + 0.17 / 2 from the beams above. The
                        // four candles differ in size: 0.20 and 0.14 on the front beam at x ±0.50,
                        // and 0.26 and 0.30 on the back beam at x ±0.30.
                        Candle20(o, cloth2, 0.50f, 0.635f, 0.34f, 0.20f, true);
                        Candle20(o, cloth2, -0.50f, 0.635f, 0.34f, 0.14f, true);
                        Candle20(o, cloth2, 0.30f, 0.635f, -0.32f, 0.26f, true);
                        Candle20(o, cloth2, -0.30f, 0.635f, -0.32f, 0.30f, true);
                        // These two strips are placed once, at uneven x offsets, at the same depth
                        // 0.392 as the shade piece above.
                        o.Bx(3, 0.20f, 0.55f, 0.392f, 0.20f, 0.03f, 0.012f);
                        o.Bx(3, -0.24f, 0.52f, 0.392f, 0.14f, 0.03f, 0.012f);
                    }
                }
                else if (isArm)
                {
                    // The arm layout is a single metal band, with no craft tests.
                    o.Band(metal, new Vector3(0f, -0.2f, 0f), 0.15f, 0.17f, 0.10f, 0.05f);
                }
                else
                {
                    // The rope belt runs across, with a strap down at x 0.12. Formed metal adds a
                    // shorter second strap at x -0.10.
                    o.Bx(rope, 0, 0f, 0.27f, 0.72f, 0.07f, 0.06f);
                    o.Bx(rope, 0.12f, -0.18f, 0.28f, 0.07f, 0.30f, 0.06f);
                    if (formedMetal) o.Bx(rope, -0.10f, -0.12f, 0.28f, 0.07f, 0.20f, 0.06f);
                }
            }
            else if (famA == 2 && famB == 2)
            {
                if (isTorso)
                {
                    // A shade backing is framed top and bottom by two Oct rims of metal at y 0.51
                    // and 0.13, with a Sx upright at x 0.16 and a bar at y 0.57 above.
                    o.Bx(shade, 0, 0.32f, 0.26f, 0.36f, 0.36f, 0.03f);
                    o.Oct(metal, 0, 0.51f, 0.34f, 0.40f, 0.06f, 0.24f, 0.05f);
                    o.Oct(metal, 0, 0.13f, 0.34f, 0.40f, 0.06f, 0.24f, 0.05f);
                    o.Sx(metal, 0.16f, 0.32f, 0.42f, 0.06f, 0.34f, 0.06f);
                    o.Bx(metal, 0, 0.57f, 0.34f, 0.22f, 0.06f, 0.14f);
                    // Formed metal lights a flame in the lower rim, size 0.24 or 0.32 once
                    // soul-bound. Craft 0 puts a small shade block in the same spot.
                    if (formedMetal) o.Flame20(glow, 0, 0.17f, 0.34f, soulBound ? 0.32f : 0.24f, 0.15f);
                    else o.Bx(shade, 0, 0.20f, 0.34f, 0.14f, 0.08f, 0.12f);
                    if (soulBound)
                    {
                        for (int side = -1; side <= 1; side += 2)
                        {
                            // Like the skull loop in the famB 1 block, this loop mirrors by
                            // multiplying x by side rather than setting o.side. It builds two back
                            // pillars at x ±0.24, each capped with a metal Oct and a flame at y
                            // 1.20.
                            o.Oct(rustIron, side * 0.24f, 0.85f, -0.36f, 0.18f, 0.60f, 0.18f, 0.04f);
                            o.Oct(metal, side * 0.24f, 1.17f, -0.36f, 0.22f, 0.06f, 0.22f, 0.05f);
                            o.Flame20(glow, side * 0.24f, 1.20f, -0.36f, 0.34f, 0.16f);
                        }

                        o.Sx(metal, 0.28f, 0.5f, 0.30f, 0.1f, 0.08f, 0.08f);
                    }
                }
                else if (isArm)
                {
                    // The emblazoned arm replaces the iron band with a SoulCage, and the metal
                    // band at y 0.16 is drawn at every craft.
                    o.Bx(metal, 0.05f, 0.16f, 0f, 0.30f, 0.05f, 0.32f);
                    if (emblazoned) o.SoulCage(metal, 3, new Vector3(0.07f, 0.32f, 0f), 0.17f);
                    else o.Band(rustIron, new Vector3(0f, -0.1f, 0f), 0.15f, 0.17f, 0.08f, 0.05f);
                }
                else if (formedMetal)
                {
                    // For any part other than torso or arm this style draws nothing below craft 1,
                    // because the formedMetal test takes the place of a plain else.
                    for (int side = -1; side <= 1; side += 2)
                    {
                        o.side = side;
                        o.ChainLine(rustIron, new Vector3(0.38f, 0f, 0.10f), new Vector3(0.38f, -0.12f, 0.10f), 0);
                        // Each side hangs a short chain from y 0 to -0.12 and a small SoulCage
                        // just below it, at y -0.22.
                        o.SoulCage(rustIron, 3, new Vector3(0.38f, -0.22f, 0.10f), 0.11f);
                    }

                    o.side = 1f;
                }
            }
            else if (famA == 3 && famB == 0)
            {
                if (isTorso)
                {
                    // A shade backing sits behind a bone spine at x 0, with the ribs laid out from
                    // it.
                    o.Bx(shade, 0, 0.33f, 0.25f, 0.54f, 0.50f, 0.03f);
                    o.Bx(bone, 0, 0.36f, 0.30f, 0.10f, 0.44f, 0.07f);
                    // Formed metal adds a fifth rib. Each rib is 0.10 lower than the last,
                    // starting at y 0.55, so five ribs reach y 0.15.
                    int rib = formedMetal ? 5 : 4;
                    for (int stage = 0; stage < rib; stage++)
                    {
                        float ry = 0.55f - stage * 0.10f;
                        // The inner rib sits at x 0.17 and z 0.29. The outer rib end added next
                        // sits further out at x 0.3 and further back at z 0.20.
                        o.Sx(bone, 0.17f, ry, 0.29f, 0.25f, 0.065f, 0.06f);
                        // The outer rib ends sit 0.012 below the inner ribs and turn to metal once
                        // emblazoned.
                        o.Sx(emblazoned ? metal : bone, 0.3f, ry - 0.012f, 0.20f, 0.07f, 0.085f, 0.2f);
                    }

                    // Emblazoned craft lays a thin metal strip along the spine. Soul-bound craft
                    // adds a 45°-turned square in front of it, just ahead of the spine's depth.
                    if (emblazoned) o.Bx(metal, 0, 0.36f, 0.34f, 0.06f, 0.40f, 0.02f);
                    if (soulBound) o.Bx(3, 0, 0.40f, 0.275f, 0.17f, 0.17f, 0.02f, zRot: 45f);
                    if (soulBound)
                    {
                        // Three copies of the same step shape are stacked 0.13 apart, at y 0.52,
                        // 0.39 and 0.26. The float array is passed to Steps20 unchanged each time.
                        for (int step = 0; step < 3; step++)
                            Steps20(o, bone, bone, new Vector3(0.34f, 0.52f - step * 0.13f, 0.22f), 1f,
                                new float[] { 0.04f, 0f, 0.06f, 0.1f, 0.1f, 0f, 0.16f, 0.095f, 0.1f, 0f, 0.27f, 0.08f, 0.05f, 0f, 0.35f, 0.06f });
                        // The two back columns lean by -22.5° about both x and z and start at x
                        // 0.16, y 0.58.
                        for (int sd = -1; sd <= 1; sd += 2)
                        {
                            o.side = sd;
                            o.Column(bone, new Vector3(0.16f, 0.58f, -0.34f), new Vector3(-22.5f, 0, -22.5f), 0.50f, 0.12f, 0.04f);
                        }

                        o.side = 1f;
                    }
                }
                else if (isArm)
                {
                    // Arm layout: four bone blocks form a cap, an outer plate, a strut and a lower
                    // knob, stepping down from y 0.165 to -0.27.
                    o.Bx(bone, 0.05f, 0.165f, 0f, 0.36f, 0.08f, 0.44f);
                    o.Bx(bone, 0.21f, 0.08f, 0f, 0.06f, 0.16f, 0.38f);
                    o.Bx(bone, 0.165f, -0.10f, 0f, 0.08f, 0.34f, 0.10f);
                    o.Bx(bone, 0.165f, -0.27f, 0f, 0.11f, 0.08f, 0.13f);
                    if (soulBound)
                        for (int z = -1; z <= 1; z++)
                            o.Spike(bone, new Vector3(0.10f, 0.20f, z * 0.14f), new Vector3(0f, 0, -22.5f), 0.22f - Mathf.Abs(z) * 0.05f, 0.09f);
                }
                else
                {
                    // A bone bar runs across with an Sx bone piece at x 0.25. Emblazoned craft
                    // adds a longer piece below it at y -0.32, tipped with metal at -0.48.
                    o.Bx(bone, 0, -0.02f, 0.27f, 0.62f, 0.10f, 0.06f);
                    o.Sx(bone, 0.25f, -0.10f, 0.25f, 0.20f, 0.16f, 0.07f);
                    if (emblazoned)
                    {
                        o.Sx(bone, 0.20f, -0.32f, 0.27f, 0.09f, 0.30f, 0.06f);
                        o.Sx(metal, 0.20f, -0.48f, 0.27f, 0.12f, 0.08f, 0.08f);
                    }
                }
            }
            else if (famA == 3 && famB == 1)
            {
                if (isTorso)
                {
                    // Five spine stages sit 0.13 apart, at y 0.58, 0.45, 0.32, 0.19 and 0.06, each
                    // with a bone block behind at z -0.34.
                    for (int stage = 0; stage < 5; stage++)
                    {
                        float ry = 0.58f - stage * 0.13f;
                        o.Bx(bone, 0, ry, -0.34f, 0.20f, 0.10f, 0.14f);
                        // Column length grows with craft and shrinks further down. For example,
                        // craft 2 gives 0.30 at stage 0 and 0.30 × 0.52 = 0.156 at stage 4.
                        o.Column(emblazoned ? metal : bone, new Vector3(0f, ry, -0.380f), new Vector3(-67.5f, 0f, 0f), (0.16f + craft * 0.07f) * (1f - stage * 0.12f), 0.1f, 0.030f);
                        // The top stage gets no soul-bound bar.
                        if (soulBound && stage > 0) o.Bx(3, 0.0f, ry + 0.065f, -0.360f, 0.10f, 0.030f, 0.1f);
                    }

                    // The bone bar at y 0.6 sits just above the front skull at y 0.48.
                    o.Bx(bone, 0, 0.6f, 0.27f, 0.5f, 0.06f, 0.07f);
                    // The skull's second texture argument becomes 3 at soul-bound craft and is
                    // shade otherwise. The third is always shade.
                    Skull(o, bone, soulBound ? 3 : shade, shade, new Vector3(0f, 0.48f, 0.30f), 0.15f);
                    if (soulBound)
                    {
                        for (int side = -1; side <= 1; side += 2)
                        {
                            o.side = side;
                            // Each side gets three columns whose z turns are -33.75°, -56.25° and
                            // -78.75°, with lengths 0.58, 0.50 and 0.42.
                            for (int k = 1; k <= 3; k++)
                                o.Column(bone, new Vector3(0.14f, 0.56f, -0.36f), new Vector3(-22.5f, 0f, -22.5f * k - 11.25f), 0.66f - k * 0.08f, 0.12f, 0.04f);
                        }

                        o.side = 1f;
                    }
                }
                else if (isArm)
                {
                    // The bone cap is placed first, and emblazoned craft adds a slightly larger
                    // metal plate over it at y 0.20.
                    o.Bx(bone, 0.05f, 0.155f, 0f, 0.36f, 0.07f, 0.42f);
                    // The arm skull rises and grows with craft. At craft 4 it sits at y 0.34 with
                    // size 0.34.
                    Skull(o, bone, soulBound ? 3 : shade, shade, new Vector3(0.07f, 0.30f + craft * 0.01f, 0.02f), 0.24f + craft * 0.025f);
                    if (emblazoned) o.Bx(metal, 0.05f, 0.20f, 0f, 0.40f, 0.04f, 0.46f);
                }
                else
                {
                    // Third layout: a small front skull at y -0.03. Emblazoned craft adds three
                    // bone bars below it, stepping down 0.10 each and narrowing from 0.20 to 0.12.
                    Skull(o, bone, soulBound ? 3 : shade, shade, new Vector3(0f, -0.03f, 0.29f), 0.13f);
                    if (emblazoned)
                    {
                        o.Sx(bone, 0.20f, -0.20f, 0.27f, 0.20f, 0.06f, 0.05f);
                        o.Sx(bone, 0.20f, -0.30f, 0.27f, 0.16f, 0.06f, 0.05f);
                        o.Sx(bone, 0.20f, -0.40f, 0.27f, 0.12f, 0.06f, 0.05f);
                    }
                }
            }
            else if (famA == 3 && famB == 2)
            {
                // fur and rope are looked up for this block. The arm layout uses only fur.
                int fur = o.T("era_fur");
                int rope = o.T("era_rope");
                // Unlike the other blocks, arm is tested before torso here. This does not change
                // which layout runs, because part cannot equal both strings.
                if (isArm)
                {
                    // The large bone cap and the outer block form the shoulder, and two thin
                    // squares sit on its front and back faces at z ±0.13.
                    o.Bx(bone, 0.07f, 0.21f, 0, 0.42f, 0.15f, 0.46f);
                    o.Bx(bone, 0.31f, 0.18f, 0, 0.16f, 0.10f, 0.30f);
                    o.Bx(soulBound ? 3 : shade, 0.12f, 0.29f, 0.13f, 0.10f, 0.012f, 0.09f);
                    o.Bx(soulBound ? 3 : shade, 0.12f, 0.29f, -0.13f, 0.10f, 0.012f, 0.09f);
                    for (int z = -1; z <= 1; z++)
                        o.Spike(emblazoned ? metal : bone, new Vector3(0.34f, 0.13f, z * 0.11f), new Vector3(180f, 0f, 0f), 0.15f, 0.08f);
                    o.Bx(fur, 0.03f, 0.08f, 0f, 0.34f, 0.12f, 0.40f);
                    if (formedMetal)
                    {
                        o.Bx(bone, 0.25f, -0.14f, 0f, 0.2f, 0.07f, 0.34f);
                        for (int z = -1; z <= 1; z += 2)
                            o.Spike(bone, new Vector3(0.32f, -0.10f, z * 0.11f), Vector3.zero, 0.11f, 0.07f);
                    }

                    if (emblazoned)
                    {
                        // Emblazoned craft stacks three shrinking bone blocks rising from y 0.33
                        // to 0.54 behind the shoulder.
                        o.Bx(bone, -0.02f, 0.33f, -0.13f, 0.11f, 0.11f, 0.11f);
                        o.Bx(bone, -0.06f, 0.44f, -0.15f, 0.09f, 0.11f, 0.09f);
                        o.Bx(bone, -0.04f, 0.54f, -0.15f, 0.060f, 0.1f, 0.06f);
                    }

                    if (soulBound)
                    {
                        // Each group of three values is x, y and a cube edge, giving five cubes
                        // whose sizes shrink from 0.13 to 0.065. The array length must stay a
                        // multiple of 3 so that the o2 + 2 index stays in range.
                        float[] old = { 0.17f, 0.34f, 0.13f, 0.27f, 0.46f, 0.12f, 0.33f, 0.59f, 0.10f, 0.32f, 0.71f, 0.085f, 0.26f, 0.81f, 0.065f };
                        for (int o2 = 0; o2 < old.Length; o2 += 3)
                            o.Bx(bone, old[o2], old[o2 + 1], 0.10f, old[o2 + 2], old[o2 + 2], old[o2 + 2]);
                    }
                }
                else if (isTorso)
                {
                    // A fur collar sits at y 0.56, with a rope line just below at 0.47 that the
                    // spikes hang from.
                    o.Bx(fur, 0, 0.56f, 0.26f, 0.56f, 0.12f, 0.08f);
                    o.Bx(rope, 0, 0.47f, 0.28f, 0.50f, 0.04f, 0.04f);
                    for (int sd = -1; sd <= 1; sd += 2)
                    {
                        o.side = sd;
                        // Stage 0 puts a spike at x 0 on both sides, so the left side skips it and
                        // the centre spike is drawn once. This gives five spikes: 0.22 long at x
                        // 0, then 0.175 and 0.13 at ±0.11 and ±0.22.
                        for (int stage = 0; stage <= 2; stage++)
                            if (stage > 0 || sd > 0)
                                o.Spike(bone, new Vector3(stage * 0.11f, 0.46f, 0.29f), new Vector3(180f, 0f, 0f), 0.22f - stage * 0.045f, 0.08f);
                    }

                    o.side = 1f;
                    if (soulBound) o.Bx(3, 0, 0.56f, 0.31f, 0.10f, 0.10f, 0.02f, zRot: 45f);
                }
                else
                {
                    // Third layout: a fur band, a bone Sx panel with a thin shade inlay, and an
                    // emblazoned 45°-turned metal Sx piece above them.
                    o.Bx(fur, 0, 0f, 0.27f, 0.74f, 0.13f, 0.09f);
                    o.Sx(bone, 0.20f, -0.18f, 0.27f, 0.22f, 0.30f, 0.05f);
                    o.Sx(shade, 0.20f, -0.18f, 0.297f, 0.030f, 0.24f, 0.008f);
                    if (emblazoned) o.Sx(metal, 0.20f, -0.05f, 0.30f, 0.08f, 0.08f, 0.02f, zRot: 45f);
                }
            }
            else if (famA == 4 && famB == 0)
            {
                if (isArm)
                {
                    // The shade cap at y 0.17 tops the rows of flaps below it.
                    o.Bx(shade, 0.04f, 0.17f, 0, 0.42f, 0.08f, 0.48f);
                    // Emblazoned arms get a fourth row of flaps. Each row steps 0.02 outward and
                    // 0.11 down, with three flaps per row across z.
                    int stage = emblazoned ? 4 : 3;
                    // Rows alternate shade and cloth. Flap x grows by 0.02 and y drops by 0.11 per
                    // row, so row 3 sits at x 0.26, y -0.25.
                    for (int s = 0; s < stage; s++)
                        for (int leg = -1; leg <= 1; leg++)
                            o.Bx((s % 2) == 0 ? shade : cloth,
                                0.2f + s * 0.02f, 0.08f - s * 0.11f, leg * 0.155f,
                                0.06f, 0.20f, 0.145f, 22.5f);
                    // Soul-bound craft implies emblazoned, so stage is 4 here. Each tip then sits
                    // at y 0.08 - 3 × 0.11 - 0.08 = -0.33, just below the last row.
                    if (soulBound)
                        for (int leg = -1; leg <= 1; leg++)
                            o.Bx(3, 0.29f, 0.08f - (stage - 1) * 0.11f - 0.08f, leg * 0.155f,
                                0.05f, 0.04f, 0.10f, 22.5f);
                }
                else if (isTorso)
                {
                    // Feather length grows with craft, from 0.30 at craft 0 to 0.42 at craft 4.
                    // The feathers are raised by a quarter of that length.
                    float foot = 0.30f + craft * 0.03f;
                    // The four angles are multiplied by side, so the left side gets -75 to -160.
                    // That makes eight feathers in all, alternating shade and cloth by index.
                    int[] degrees = { 75, 105, 135, 160 };
                    for (int side = -1; side <= 1; side += 2)
                        for (int rib = 0; rib < degrees.Length; rib++)
                        {
                            float d = degrees[rib] * side;
                            // Feathers are placed on a circle of radius 0.5 around the body, at
                            // the listed yaw angles on each side. For example, 75° gives x ≈ 0.483
                            // and z ≈ 0.129 - 0.03 = 0.099.
                            Vector3 offset = new Vector3(
                                Mathf.Sin(d * Mathf.Deg2Rad) * 0.5f,
                                0.68f + foot * 0.25f,
                                Mathf.Cos(d * Mathf.Deg2Rad) * 0.5f - 0.03f);
                            // Each feather is tilted 20° about x and yawed by d, so it faces out
                            // from the body along its own angle.
                            o.Box(rib % 2 == 0 ? shade : cloth, offset,
                                new Vector3(0.17f, foot, 0.06f), new Vector3(20f, d, 0f));
                        }

                    // Three front panels narrow as they go down: 0.46, 0.32 and 0.18 wide at y
                    // 0.45, 0.30 and 0.20.
                    o.Bx(shade, 0, 0.45f, 0.27f, 0.46f, 0.20f, 0.05f);
                    o.Bx(cloth, 0, 0.30f, 0.27f, 0.32f, 0.14f, 0.05f);
                    o.Bx(shade, 0, 0.20f, 0.27f, 0.18f, 0.10f, 0.05f);
                    // Formed metal adds two bone pieces over the top panel, one at z 0.31 and a
                    // narrower one further forward at 0.35.
                    if (formedMetal) o.Bx(bone, 0, 0.53f, 0.31f, 0.13f, 0.11f, 0.09f);
                    if (formedMetal) o.Bx(bone, 0, 0.45f, 0.35f, 0.07f, 0.12f, 0.07f);
                    if (emblazoned) o.Sx(metal, 0.20f, 0.57f, 0.29f, 0.10f, 0.10f, 0.03f, zRot: 45f);
                    if (soulBound)
                    {
                        for (int side = -1; side <= 1; side += 2)
                        {
                            for (int rib = 0; rib < 4; rib++)
                            {
                                // Back ribs fan outward in 22.5° steps, from 22.5° to 90°, and
                                // shorten from 0.76 to 0.46.
                                float d = side * (22.5f + rib * 22.5f);
                                float h = 0.76f - rib * 0.10f;
                                // The rib base moves 0.03 out, 0.05 down and 0.012 back per rib,
                                // so rib 3 starts at (±0.23, 0.47, -0.436).
                                Vector3 o2 = new Vector3(side * (0.14f + rib * 0.030f), 0.62f - rib * 0.05f, -0.40f - rib * 0.012f);
                                // Rotating up by -d about z leans each rib toward its own side. On
                                // the right, rib 0 points along about (0.383, 0.924).
                                Vector3 dir = Quaternion.Euler(0f, 0f, -d) * Vector3.up;
                                // Each box is centered half its length along dir from o2, so its
                                // base sits at o2. The glowing tip on the first two ribs sits just
                                // past the far end, at h + 0.03.
                                o.Box(rib % 2 == 1 ? cloth : shade, o2 + dir * (h * 0.5f),
                                    new Vector3(0.17f, h, 0.05f), new Vector3(0f, 0f, -d));
                                if (rib < 2) o.Box(3, o2 + dir * (h + 0.03f), new Vector3(0.1f, 0.07f, 0.05f), new Vector3(0f, 0f, -d));
                            }
                        }

                        // In this block only the soul-bound torso moves gloomZ. Lower craft keeps
                        // the default.
                        gloomZ = -0.50f;
                    }
                }
                else
                {
                    // Third layout: two side flaps at x 0.37, shade behind and cloth in front.
                    // Emblazoned craft adds a third flap further back at z -0.22.
                    o.Sx(shade, 0.37f, -0.20f, -0.10f, 0.05f, 0.42f, 0.15f);
                    o.Sx(cloth, 0.37f, -0.26f, 0.06f, 0.05f, 0.42f, 0.13f);
                    if (emblazoned) o.Sx(shade, 0.37f, -0.34f, -0.22f, 0.05f, 0.40f, 0.1f);
                }
            }
            else if (famA == 4 && famB == 1)
            {
                // Four textures are fetched for this block. Straw is named by the Straw member,
                // and the others by literal names.
                int wood = o.T("ref05_wood");
                int straw = o.T(Straw);
                int burlap = o.T("reap_burlap");
                int rope = o.T("era_rope");
                if (isTorso)
                {
                    // Two wooden beams cross on the back at z -0.33: a 1.64-wide horizontal one at
                    // y 0.6 and a 1.50-tall vertical one at y 0.76.
                    o.Bx(wood, 0, 0.6f, -0.33f, 1.64f, 0.11f, 0.11f);
                    o.Bx(wood, 0, 0.76f, -0.33f, 0.11f, 1.50f, 0.11f);
                    // The burlap Oct is the torso body, with hide and cloth patches, a rope belt
                    // and a straw tuft laid on its front.
                    o.Oct(burlap, 0, 0.30f, 0.02f, 0.62f, 0.50f, 0.62f, 0.08f);
                    o.Bx(hide, 0.14f, 0.42f, 0.335f, 0.18f, 0.16f, 0.014f);
                    o.Bx(cloth, -0.12f, 0.20f, 0.335f, 0.16f, 0.14f, 0.014f);
                    o.Bx(rope, 0, 0.08f, 0.34f, 0.56f, 0.05f, 0.03f);
                    o.Sx(straw, 0.20f, 0.60f, 0.30f, 0.18f, 0.10f, 0.09f);
                    // This straw Sx piece sits at x 0.86, out past the end of the horizontal beam.
                    o.Sx(straw, 0.86f, 0.60f, -0.33f, 0.14f, 0.22f, 0.22f);
                    if (formedMetal) o.Sx(rope, 0.50f, 0.60f, -0.33f, 0.08f, 0.15f, 0.15f);
                    if (emblazoned)
                    {
                        for (int sd = -1; sd <= 1; sd += 2)
                        {
                            o.side = sd;
                            // The short chains hang at x 0.72 from y 0.54 to 0.42. The metal
                            // pieces below them at 0.34 and 0.26 are placed after the reset.
                            o.ChainLine(rustIron, new Vector3(0.72f, 0.54f, -0.33f), new Vector3(0.72f, 0.42f, -0.33f), 0);
                        }

                        o.side = 1f;
                        o.Sx(metal, 0.72f, 0.34f, -0.33f, 0.13f, 0.12f, 0.13f);
                        o.Sx(metal, 0.72f, 0.26f, -0.33f, 0.17f, 0.05f, 0.17f);
                    }

                    if (soulBound)
                    {
                        // The two Crow20 calls use explicit x values of 0.62 and -0.50, so they
                        // are not symmetric. A small piece at y 0.87 sits above each one.
                        o.Crow20(shade, metal, 0.62f, 0.655f, -0.33f);
                        o.Crow20(shade, metal, -0.50f, 0.655f, -0.33f);
                        o.Bx(3, 0.62f, 0.87f, -0.15f, 0.12f, 0.03f, 0.012f);
                        o.Bx(3, -0.50f, 0.87f, -0.15f, 0.12f, 0.03f, 0.012f);
                        // A short wooden crossbar near the top of the vertical beam, at y 1.44,
                        // topped with straw at 1.52.
                        o.Bx(wood, 0, 1.44f, -0.33f, 0.50f, 0.10f, 0.10f);
                        o.Sx(straw, 0, 1.52f, -0.33f, 0.20f, 0.10f, 0.14f);
                    }
                }
                else if (isArm)
                {
                    // Arm layout: straw at the top and bottom edges of a burlap sleeve, and a thin
                    // hide patch on the outer face.
                    o.Bx(straw, 0.08f, 0.16f, 0, 0.38f, 0.10f, 0.44f);
                    o.Bx(burlap, 0.03f, -0.08f, 0, 0.32f, 0.40f, 0.35f);
                    o.Bx(straw, 0.03f, -0.31f, 0, 0.37f, 0.09f, 0.40f);
                    o.Bx(hide, 0.195f, -0.10f, 0.020f, 0.014f, 0.16f, 0.16f);
                }
                else
                {
                    // Third layout: a burlap skirt with a straw hem at y -0.38 and a rope belt at
                    // y 0.
                    o.Bx(burlap, 0, -0.18f, 0.265f, 0.50f, 0.32f, 0.03f);
                    o.Bx(straw, 0, -0.38f, 0.27f, 0.54f, 0.11f, 0.05f);
                    o.Bx(rope, 0, 0f, 0.27f, 0.72f, 0.06f, 0.05f);
                }
            }
            else if (famA == 4 && famB == 2)
            {
                // Only paint is fetched for this block. Every layout uses shade and paint.
                int paint = o.T(WarPaint);
                if (isTorso)
                {
                    // A shade back panel at y 0.92 with Sx side pieces, each painted over by a
                    // thinner paint sheet just in front of it.
                    o.Bx(shade, 0, 0.92f, -0.38f, 0.80f, 0.66f, 0.07f);
                    o.Sx(shade, 0.50f, 0.86f, -0.30f, 0.22f, 0.54f, 0.07f);
                    o.Sx(shade, 0.60f, 0.90f, -0.18f, 0.07f, 0.50f, 0.22f);
                    o.Sx(shade, 0.56f, 1.20f, -0.30f, 0.14f, 0.16f, 0.07f);
                    o.Bx(paint, 0, 0.90f, -0.34f, 0.76f, 0.58f, 0.02f);
                    o.Sx(paint, 0.56f, 0.88f, -0.19f, 0.02f, 0.42f, 0.18f);
                    // The metal bar at the front collar is drawn at every craft. Formed metal adds
                    // a turned square over it that uses paint, or the literal 3 once soul-bound.
                    o.Bx(metal, 0, 0.57f, 0.28f, 0.44f, 0.05f, 0.05f);
                    if (formedMetal) o.Bx(soulBound ? 3 : paint, 0, 0.57f, 0.31f, 0.11f, 0.11f, 0.02f, zRot: 45f);
                    if (soulBound)
                    {
                        for (int sd = -1; sd <= 1; sd += 2)
                        {
                            o.side = sd;
                            // Each side gets two back columns turned -33.75° and -67.5°, with
                            // paint panels near their tips and a small turned cube high up at y
                            // 1.66.
                            o.Column(shade, new Vector3(0.36f, 1.00f, -0.40f), new Vector3(0f, 0f, -33.75f), 0.78f, 0.12f, 0.050f);
                            o.Column(shade, new Vector3(0.40f, 0.90f, -0.40f), new Vector3(0f, 0f, -67.5f), 0.70f, 0.12f, 0.050f);
                            o.Bx(paint, 0.62f, 1.14f, -0.40f, 0.30f, 0.30f, 0.03f);
                            o.Bx(paint, 0.82f, 1.00f, -0.40f, 0.20f, 0.18f, 0.03f);
                            o.Bx(3, 0.80f, 1.66f, -0.40f, 0.07f, 0.07f, 0.07f, zRot: 45f);
                        }

                        o.side = 1f;
                        gloomZ = -0.50f;
                    }
                }
                else if (isArm)
                {
                    // Arm layout: a shade cap and a tall shade panel on the outer side, with a
                    // slightly smaller paint sheet just inside it at x 0.18.
                    o.Bx(shade, 0.05f, 0.16f, 0, 0.38f, 0.07f, 0.46f);
                    o.Bx(shade, 0.21f, -0.20f, -0.08f, 0.05f, 0.64f, 0.44f);
                    o.Bx(paint, 0.18f, -0.20f, -0.08f, 0.014f, 0.58f, 0.40f);
                    if (emblazoned) o.Bx(metal, 0.05f, 0.20f, 0.20f, 0.12f, 0.05f, 0.08f);
                }
                else
                {
                    // Third layout: a tall shade Sx panel at x 0.38 with a narrow paint strip
                    // along its front edge.
                    o.Sx(shade, 0.38f, -0.36f, -0.06f, 0.05f, 0.70f, 0.50f);
                    o.Sx(paint, 0.352f, -0.36f, 0.20f, 0.014f, 0.64f, 0.020f);
                }
            }
            else if (famA == 5 && famB == 0)
            {
                // ragX is the same Cloth20 lookup that other blocks name rag.
                int ragX = o.T(Cloth20);
                if (isArm)
                {
                    o.Bx(ragX, 0.05f, 0.165f, 0, 0.40f, 0.09f, 0.46f);
                    o.Bx(ragX, 0.215f, 0.04f, 0.12f, 0.06f, 0.22f, 0.10f);
                    o.Bx(ragX, 0.215f, 0.08f, -0.10f, 0.06f, 0.13f, 0.10f);
                    o.Bx(ragX, 0.05f, 0.06f, 0.22f, 0.11f, 0.15f, 0.05f);
                    // These two candles pass formedMetal as their last argument, while the
                    // emblazoned third candle and the soul-bound torso candles pass true.
                    Candle20(o, ragX, 0.12f, 0.20f, -0.10f, 0.24f, formedMetal);
                    Candle20(o, ragX, 0f, 0.20f, 0.09f, 0.15f, formedMetal);
                    if (emblazoned)
                        Candle20(o, ragX, -0.08f, 0.20f, -0.10f, 0.32f, true);
                    // A second emblazoned test adds a thin metal plate over the arm cap, after the
                    // third candle.
                    if (emblazoned)
                        o.Bx(metal, 0.05f, 0.215f, 0f, 0.44f, 0.03f, 0.50f);
                }
                else if (isTorso)
                {
                    // A hide Sx strap with a rag band across the top and two small rag tabs below
                    // it.
                    o.Sx(hide, 0.2f, 0.36f, 0.26f, 0.08f, 0.5f, 0.04f);
                    o.Bx(ragX, 0, 0.57f, 0.27f, 0.50f, 0.08f, 0.07f);
                    o.Bx(ragX, -0.1f, 0.46f, 0.285f, 0.08f, 0.17f, 0.04f);
                    o.Bx(ragX, 0.13f, 0.50f, 0.285f, 0.07f, 0.1f, 0.04f);
                    // One lantern per craft level plus one, capped at 3: craft 0 gives 1, craft 1
                    // gives 2, and craft 2 or more gives 3. A negative craft still gives 1.
                    int lanterns = Mathf.Clamp(craft + 1, 1, 3);
                    for (int s2 = 0; s2 < lanterns; s2++)
                    {
                        // Lanterns step down 0.14 each, at y 0.42, 0.28 and 0.14, each with a
                        // metal cap 0.06 above its body.
                        float ly = 0.42f - s2 * 0.14f;
                        o.Sx(metal, 0.2f, ly + 0.06f, 0.31f, 0.09f, 0.03f, 0.09f);
                        // A second lantern needs craft 1 or more, which also sets formedMetal. So
                        // only the single craft 0 lantern, or one with negative craft, has a
                        // rustIron body.
                        o.Sx(formedMetal ? 3 : rustIron, 0.2f, ly, 0.31f, 0.07f, 0.1f, 0.07f);
                    }

                    if (soulBound)
                    {
                        // Soul-bound craft adds a back post and a 1.26-wide crossbar at y 1.02
                        // with two Sx uprights. Four candles stand at x ±0.6 and ±0.44 with sizes
                        // 0.26, 0.2, 0.16 and 0.22.
                        o.Bx(metal, 0, 0.8f, -0.36f, 0.09f, 0.50f, 0.09f);
                        o.Bx(metal, 0, 1.02f, -0.36f, 1.26f, 0.08f, 0.08f);
                        o.Sx(metal, 0.60f, 1.12f, -0.36f, 0.08f, 0.20f, 0.08f);
                        o.Sx(metal, 0.44f, 1.08f, -0.36f, 0.08f, 0.12f, 0.08f);
                        Candle20(o, ragX, 0.6f, 1.22f, -0.36f, 0.26f, true);
                        Candle20(o, ragX, -0.6f, 1.22f, -0.36f, 0.2f, true);
                        Candle20(o, ragX, 0.44f, 1.14f, -0.36f, 0.16f, true);
                        Candle20(o, ragX, -0.44f, 1.14f, -0.36f, 0.22f, true);
                        gloomZ = -0.50f;
                    }
                }
                else
                {
                    // Third layout: a hide belt with a rag tab. Formed metal adds a hide pouch at
                    // x -0.20.
                    o.Bx(hide, 0, 0f, 0.27f, 0.72f, 0.08f, 0.06f);
                    o.Sx(ragX, 0.16f, -0.08f, 0.285f, 0.08f, 0.14f, 0.04f);
                    if (formedMetal) o.Bx(hide, -0.20f, -0.10f, 0.29f, 0.14f, 0.14f, 0.08f);
                }
            }
            else if (famA == 5 && famB == 1)
            {
                int wood = o.T("ref05_wood");
                if (isTorso)
                {
                    o.Sx(hide, 0.2f, 0.36f, 0.26f, 0.08f, 0.5f, 0.04f);
                    o.Bx(hide, 0f, 0.3f, 0.275f, 0.5f, 0.08f, 0.04f);
                    // The shaft's centre sits well behind the body at z -0.52.
                    Vector3 center = new Vector3(0.02f, 0.86f, -0.52f);
                    // This is a unit vector tilted 22.5° from vertical (sin and cos of 22.5°). It
                    // matches the -22.5° z rotation of each plank, so t slides a plank along the
                    // tilted shaft.
                    Vector3 axis = new Vector3(0.3827f, 0.9239f, 0f);
                    // Arguments are texture, position t along the axis, plank height, width and
                    // depth. Every plank shares the same center and tilt.
                    Action<int, float, float, float, float> plank = (tex, t, len, w, depth) =>
                        o.Box(tex, center + axis * t, new Vector3(w, len, depth), new Vector3(0f, 0f, -22.5f));
                    // The five wooden planks sit at t = -0.84, -0.5, 0, 0.46 and 0.72 along the
                    // axis. Their widths taper toward both ends, from 0.7 at the middle to 0.44
                    // and 0.46.
                    plank(wood, 0f, 0.6f, 0.7f, 0.26f);
                    plank(wood, 0.46f, 0.34f, 0.6f, 0.26f);
                    plank(wood, 0.72f, 0.2f, 0.44f, 0.26f);
                    plank(wood, -0.5f, 0.42f, 0.6f, 0.26f);
                    plank(wood, -0.84f, 0.3f, 0.46f, 0.26f);
                    // A thin shade sheet 1.6 tall sits 0.135 behind the planks' centre, with the
                    // same tilt.
                    o.Box(shade, center + new Vector3(0f, 0f, -0.135f), new Vector3(0.5f, 1.6f, 0.012f), new Vector3(0f, 0f, -22.5f));
                    if (formedMetal)
                    {
                        // The iron and metal bands use slightly deeper boxes (0.3 instead of 0.26)
                        // so they wrap the wooden planks.
                        plank(rustIron, 0.3f, 0.09f, 0.68f, 0.3f);
                        plank(rustIron, -0.42f, 0.09f, 0.64f, 0.3f);
                    }

                    if (emblazoned)
                    {
                        // The emblazoned square sits behind the shaft at -0.145 and is turned 45°.
                        // Two thin metal bands near the ends, at t 0.84 and -1, are deeper than
                        // the wood.
                        o.Box(metal, center + new Vector3(0f, 0f, -0.145f), new Vector3(0.22f, 0.22f, 0.02f), new Vector3(0f, 0f, 45f));
                        plank(metal, 0.84f, 0.06f, 0.48f, 0.3f);
                        plank(metal, -1f, 0.06f, 0.5f, 0.3f);
                    }

                    if (soulBound)
                    {
                        // Soul-bound craft adds a thin sheet 0.14 in front of the centre and a
                        // band at t 0.3 that lies over the iron band at the same t.
                        o.Box(3, center + new Vector3(0f, 0f, 0.14f), new Vector3(0.56f, 1.5f, 0.012f), new Vector3(0f, 0f, -22.5f));
                        plank(3, 0.3f, 0.05f, 0.72f, 0.31f);
                        // The flame is placed near the upper end of the shaft, following the same
                        // axis the planks use.
                        o.Flame20(glow, center.x + axis.x * 0.86f, center.y + axis.y * 0.84f, -0.52f, 0.5f, 0.26f);
                        for (int side = -1; side <= 1; side += 2)
                        {
                            o.side = side;
                            // The chains cross the back from (0.3, 0.62) down to (-0.2, 0.14) and
                            // are mirrored by side, forming an X at z -0.36.
                            o.FatChain(rustIron, new Vector3(0.3f, 0.62f, -0.36f), new Vector3(-0.2f, 0.14f, -0.36f), 3);
                        }

                        o.side = 1f;
                    }

                    // This back-mounted piece pushes the glow depth back to -0.74 at every craft
                    // level, not only when soul-bound.
                    gloomZ = -0.74f;
                }
                else if (isArm)
                {
                    // Arm layout: two hide bands. The emblazoned plate sits on the outer face at x
                    // 0.21.
                    o.Bx(hide, 0.04f, 0.155f, 0f, 0.38f, 0.06f, 0.44f);
                    o.Bx(hide, 0.03f, -0f, 0f, 0.33f, 0.07f, 0.36f);
                    if (emblazoned) o.Bx(metal, 0.21f, -0f, 0f, 0.030f, 0.10f, 0.12f);
                }
                else
                {
                    // Third layout: a hide belt. Formed metal adds a small metal piece shaped like
                    // an upside-down T at x 0.18.
                    o.Bx(hide, 0f, 0f, 0.27f, 0.72f, 0.08f, 0.06f);
                    if (formedMetal)
                    {
                        o.Bx(metal, 0.18f, -0.12f, 0.29f, 0.05f, 0.2f, 0.04f);
                        o.Bx(metal, 0.18f, -0.24f, 0.29f, 0.12f, 0.06f, 0.04f);
                    }
                }
            }
            else
            {
                if (isTorso)
                {
                    // This fallback torso is a metal chest piece with a hide strap, a centre inset
                    // using the literal 3 or shade, and a thin bone line over it.
                    o.Sx(hide, 0.2f, 0.36f, 0.26f, 0.08f, 0.50f, 0.04f);
                    o.Bx(metal, 0, 0.33f, 0.31f, 0.30f, 0.34f, 0.12f);
                    o.Bx(metal, 0, 0.53f, 0.31f, 0.38f, 0.07f, 0.16f);
                    o.Bx(metal, 0, 0.60f, 0.31f, 0.22f, 0.07f, 0.12f);
                    o.Bx(formedMetal ? 3 : shade, 0, 0.33f, 0.375f, 0.15f, 0.20f, 0.012f);
                    o.Bx(bone, 0, 0.33f, 0.385f, 0.045f, 0.14f, 0.012f);
                    if (emblazoned)
                    {
                        // The hanging posts reach higher when soul-bound: 1.20 instead of 0.96.
                        float tall = soulBound ? 1.20f : 0.96f;
                        for (int side = -1; side <= 1; side += 2)
                        {
                            o.side = side;
                            // The post leans 45°, so a vertical rise of (tall - 0.58) needs a
                            // length of rise × √2. For tall 1.20 that is 0.62 × 1.414 ≈ 0.877.
                            o.Column(rustIron, new Vector3(0.2f, 0.58f, -0.34f), new Vector3(0f, 0, -45), (tall - 0.58f) * 1.414f, 0.1f, 0.09f);
                            // At 45° the horizontal reach equals the rise, so the cage hangs at x
                            // = 0.2 + 0.62 = 0.82 when tall is 1.20.
                            float hx = 0.2f + (tall - 0.58f);
                            // The chain runs from tall - 0.04 down to tall - 0.22, and the cage
                            // hangs at tall - 0.36. For tall 0.96 that gives x 0.58, a chain from
                            // 0.92 to 0.74 and a cage at 0.60.
                            o.ChainLine(rustIron, new Vector3(hx, tall - 0.04f, -0.34f), new Vector3(hx, tall - 0.22f, -0.34f), 0);
                            o.SoulCage(metal, 3, new Vector3(hx, tall - 0.36f, -0.34f), 0.15f);
                            if (soulBound)
                            {
                                // The flame sits inside the cage, 0.06 above its centre, and a
                                // turned metal cap sits just above the post top at tall + 0.03.
                                o.Flame20(glow, hx, tall - 0.30f, -0.34f, 0.26f, 0.10f);
                                o.Bx(metal, hx, tall + 0.03f, -0.34f, 0.14f, 0.14f, 0.10f, zRot: 45f);
                            }
                        }

                        o.side = 1f;
                    }
                }
                else if (isArm)
                {
                    // Arm layout: a hide band. Emblazoned craft adds a metal cap at y 0.16.
                    o.Band(hide, new Vector3(0f, -0.12f, 0f), 0.15f, 0.17f, 0.08f, 0.04f);
                    if (emblazoned) o.Bx(metal, 0.05f, 0.16f, 0f, 0.30f, 0.05f, 0.34f);
                }
                else
                {
                    // Third layout: a hide belt. Formed metal hangs a short chain and a small
                    // rustIron SoulCage on each side, like the famA 2, famB 2 layout but with a
                    // smaller cage.
                    o.Bx(hide, 0, 0f, 0.27f, 0.72f, 0.08f, 0.06f);
                    if (formedMetal)
                    {
                        for (int side = -1; side <= 1; side += 2)
                        {
                            o.side = side;
                            o.ChainLine(rustIron, new Vector3(0.38f, 0f, 0.10f), new Vector3(0.38f, -0.12f, 0.10f), 0);
                            o.SoulCage(rustIron, 3, new Vector3(0.38f, -0.21f, 0.10f), 0.10f);
                        }
                    }

                    // The reset runs even when the loop above was skipped, which is harmless
                    // because side is already 1.
                    o.side = 1f;
                }
            }

            // Below this point only craft level 4 and up adds anything. The glow pieces that
            // follow are placed at gloomZ, so the body-part branches above must run first so that
            // any gloomZ change they make is already in place.
            if (!master) return;

            // The ordinary master pass scales its effects by the era tier and ends with its own
            // return, so it never also runs the extra-pass pieces below.
            if (!pass)
            {
                // The arm flame grows 0.03 per tier. For example, tier 2 gives 0.22 + 0.06 = 0.28.
                if (isArm)
                    o.Flame20(glow, 0.08f, 0.2f, -0.02f, 0.22f + tier * 0.03f, 0.13f);
                else if (isTorso)
                {
                    // Only tier 3 and up gets the bar and streak set. Every lower tier gets
                    // crystals.
                    if (tier >= 3)
                    {
                        // The glow bar at y 0.6 sits 0.02 above the streak tops at 0.58, at the
                        // same gloomZ depth.
                        o.Bx(glow, 0, 0.6f, gloomZ, 0.80f, 0.07f, 0.05f);
                        // There are five glow streaks spaced 0.19 apart, from x -0.38 to 0.38.
                        // Only the outer two (k = 0 and k = 4) tilt, by ∓22.5°. The middle one, k
                        // = 2, is the longest at 0.86.
                        float[] levels = { 0.74f, 0.56f, 0.86f, 0.60f, 0.70f };
                        for (int k = 0; k < 5; k++)
                        {
                            // The nested choice gives -22.5 for k = 0, 22.5 for k = 4, and 0 for k
                            // = 1, 2 and 3.
                            float ang = (k == 2) ? 0f : ((k == 0) ? -22.5f : ((k == 4) ? 22.5f : 0f));
                            float col = (k - 2) * 0.19f;
                            Vector3 top = new Vector3(col, 0.58f, gloomZ);
                            // Rotating down by ang swings the outer streaks outward. For k = 0,
                            // -22.5° gives about (-0.383, -0.924), which leans left, away from its
                            // column at x -0.38.
                            Vector3 dir = Quaternion.Euler(0f, 0f, ang) * Vector3.down;
                            // The streak hangs down along dir with its top at y 0.58. A small cap
                            // box sits 0.05 past its lower end.
                            o.Box(glow, top + dir * (levels[k] * 0.5f), new Vector3(0.13f, levels[k], 0.04f), new Vector3(0f, 0f, ang));
                            o.Box(glow, top + dir * (levels[k] + 0.05f), new Vector3(0.07f, 0.10f, 0.04f), new Vector3(0f, 0f, ang));
                        }
                    }
                    else
                    {
                        // Tier 2 gives two crystals per side with a tighter 32° fan. Lower tiers
                        // give one per side at 50°.
                        int spread = tier >= 2 ? 2 : 1;
                        // sp skips 0, so spread 1 gives sp -1 and 1, and spread 2 gives -2, -1, 1
                        // and 2. At tier 2 the inner crystals are 0.50 + 0.14 = 0.64 long and the
                        // outer ones 0.50, at x ±0.20 and ±0.40.
                        for (int sp = -spread; sp <= spread; sp++)
                        {
                            if (sp == 0) continue;
                            o.Crystal20(new Vector3(sp * 0.20f, 0.58f, gloomZ), new Vector3(-22.5f, 0f, -sp * (spread == 2 ? 32f : 50f)),
                                0.50f + tier * 0.07f - (Mathf.Abs(sp) - 1) * 0.14f, 0.15f);
                        }
                    }
                }
                else
                {
                    // Other parts get a turned square on the front at every tier. Tier 3 and up
                    // adds a thin Sx strip at x 0.355.
                    o.Bx(3, 0, -0.02f, 0.33f, 0.10f, 0.10f, 0.02f, zRot: 45f);
                    if (tier >= 3)
                        o.Sx(3, 0.355f, -0.30f, 0f, 0.012f, 0.50f, 0.030f);
                }

                // This return keeps the ordinary master pass from also running the fixed-tier
                // pieces below.
                return;
            }

            // The extra pass always uses tier 3, whatever the era. So the tier >= 2 and tier >= 3
            // checks below are always true here: spread is always 2 and the lower crystal pair is
            // always added.
            tier = 3;
            if (isArm)
            {
                // With tier fixed at 3, these flames have sizes 0.45 and 0.34.
                o.Flame20(glow, 0.10f, 0.2f, -0.08f, 0.30f + tier * 0.05f, 0.15f);
                o.Flame20(glow, 0, 0.2f, 0.10f, 0.22f + tier * 0.04f, 0.12f);
            }
            else if (isTorso)
            {
                // With spread 2 the crystals turn by -sp × 30°, so -30°, -60°, 30° and 60°. Their
                // lengths are 1.00 - |sp| × 0.12 + 0.18, which is 1.06 for the inner pair and 0.94
                // for the outer pair.
                int spread = tier >= 2 ? 2 : 1;
                for (int sp = -spread; sp <= spread; sp++)
                {
                    if (sp == 0) continue;
                    o.Crystal20(new Vector3(sp * 0.20f, 0.6f, gloomZ), new Vector3(-22.5f, 0f, -sp * (spread == 2 ? 30f : 50f)),
                        1.00f - Mathf.Abs(sp) * 0.12f + tier * 0.06f, 0.19f);
                }

                // The lower pair sits at x ±0.30, y 0.3, turned ∓100° about z, and each one is 0.5
                // long.
                if (tier >= 3)
                    for (int z = -1; z <= 1; z += 2)
                        o.Crystal20(new Vector3(z * 0.30f, 0.3f, gloomZ), new Vector3(-22.5f, 0f, -z * 100f), 0.5f, 0.14f);
            }
            else
            {
                // Other parts get a glow Sx piece low at x 0.36, plus the same turned square the
                // ordinary pass places.
                o.Sx(glow, 0.36f, -0.50f, 0.10f, 0.06f, 0.20f, 0.12f);
                o.Bx(3, 0, -0.02f, 0.33f, 0.10f, 0.10f, 0.02f, zRot: 45f);
            }
        }
    }
}
