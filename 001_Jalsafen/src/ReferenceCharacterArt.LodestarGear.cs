/*
 * Places procedural gear pieces on an Orn by calling its primitive builders (Box, Column, Spike,
 * Horn, Band) with positions and sizes derived from body measurements passed in by the caller.
 * ShoulderMythic, BackB and BackMythic pick one shape set per GearEra, but send the Lodestar era
 * to the shared Lode helpers with fixed craft and design values. Those helpers add more pieces as
 * craft rises past 2, 3 and 4, and design 1 unlocks some craft 4 extras early. The rest holds
 * config-backed feature switches that a setter can override, a name-hashed gem colour pick with a
 * per-colour material cache, and a two-stage crystal builder.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    // Cohesive dark-fantasy equipment language for the shipped player model.
    public static partial class ReferenceCharacterArt
    {
        /// <summary>
        /// Lodestar returns early through LodeShoulder at craft 4 with design 1, so it gets every
        /// tier of that helper. Each other era builds its own set relative to the pad centre (x, y,
        /// zc) and the pad width W and depth D, and ends with return.
        /// </summary>
        static void ShoulderMythic(Orn o, GearEra era, float x, float y, float zc, float W, float D)
        {
            if (era == GearEra.Lodestar)
            {
                LodeShoulder(o, x, y, zc, W, D, 4, 1);
                return;
            }
            switch (era)
            {
                case GearEra.Rustic:
                {
                    int leaf = o.T(Leaf);
                    o.Box(0, new Vector3(x, y, zc), new Vector3(W * 0.9f, 0.08f, D * 0.9f), Vector3.zero);
                    // Four leaves spread along z at (i - 1.5) * D * 0.22. With D = 0.2 the offsets
                    // are -0.066, -0.022, 0.022 and 0.066, and their X tilts run -30, -8, 14 and
                    // 36 degrees.
                    for (int i = 0; i < 4; i++)
                    {
                        Vector3 euler = new Vector3(-30f + i * 22f, 0f, -55f);
                        Vector3 root = new Vector3(x + 0.02f, y + 0.03f, zc + (i - 1.5f) * D * 0.22f);
                        o.Column(leaf, root, euler, 0.24f, 0.1f, 0.03f);
                        // The bead sits 0.22 along the leaf's rotated up axis, which puts it just
                        // short of the 0.24 column length so it tracks each leaf's tilt.
                        o.Box(3, root + Quaternion.Euler(euler) * Vector3.up * 0.22f, new Vector3(0.03f, 0.03f, 0.03f), Vector3.zero);
                    }
                    return;
                }
                case GearEra.Hunter:
                {
                    o.Box(2, new Vector3(x, y + 0.02f, zc), new Vector3(W * 1.05f, 0.16f, D), Vector3.zero);
                    o.Box(2, new Vector3(x + W * 0.5f, y - 0.01f, zc), new Vector3(0.14f, 0.1f, 0.14f), Vector3.zero);
                    o.Box(o.T(Shade), new Vector3(x + W * 0.5f + 0.075f, y + 0.01f, zc), new Vector3(0.02f, 0.04f, 0.05f), Vector3.zero);
                    // side takes only -1 and 1, which mirrors each piece across the pad's centre
                    // in z.
                    for (int side = -1; side <= 1; side += 2)
                    {
                        o.Spike(0, new Vector3(x + W * 0.5f + 0.05f, y - 0.06f, zc + side * 0.04f), new Vector3(180f, 0f, 0f), 0.07f, 0.025f);
                        o.Box(3, new Vector3(x + W * 0.42f, y + 0.07f, zc + side * 0.05f), new Vector3(0.02f, 0.02f, 0.025f), Vector3.zero);
                        o.Spike(2, new Vector3(x + W * 0.25f, y + 0.09f, zc + side * 0.07f), new Vector3(0f, 0f, -10f), 0.1f, 0.06f);
                    }
                    return;
                }
                case GearEra.Wilds:
                {
                    // The second plate moves out 0.04 and down 0.06, is 12% narrower, and is
                    // tilted -15 degrees about Z, so the plates overlap like shingles.
                    for (int i = 0; i < 2; i++)
                    {
                        o.Box(0, new Vector3(x + i * 0.04f, y - i * 0.06f, zc), new Vector3(W * (1f - i * 0.12f), 0.08f, D), new Vector3(0f, 0f, -i * 15));
                    }
                    o.Horn(1, new Vector3(x, y + 0.05f, zc - D * 0.2f), new Vector3(-30f, 0f, -15f), 5, 0.09f, 0.09f, 8f);
                    o.Horn(1, new Vector3(x + 0.05f, y + 0.05f, zc + D * 0.15f), new Vector3(-10f, 0f, -35f), 4, 0.07f, 0.07f, 10f);
                    o.Box(o.T(WarPaint), new Vector3(x, y + 0.045f, zc), new Vector3(W * 0.8f, 0.01f, D * 0.3f), Vector3.zero);
                    return;
                }
                case GearEra.Arcane:
                {
                    // All four spikes and the glow cube share this raised centre. Spikes at 0 and
                    // 180 degrees X point up and down, and the two side spikes are mirrored in X
                    // tilt and z offset.
                    Vector3 core = new Vector3(x + 0.03f, y + 0.16f, zc);
                    o.Spike(o.T("#energy:#trim"), core, new Vector3(0f, 0f, -10f), 0.26f, 0.12f);
                    o.Spike(o.T("#energy:#trim"), core, new Vector3(180f, 0f, -10f), 0.12f, 0.12f);
                    o.Spike(o.T("#energy:#trim"), core + new Vector3(0.05f, -0.02f, 0.1f), new Vector3(25f, 0f, -40f), 0.16f, 0.08f);
                    o.Spike(o.T("#energy:#trim"), core + new Vector3(0.05f, -0.02f, -0.1f), new Vector3(-25f, 0f, -40f), 0.16f, 0.08f);
                    o.Box(o.T("#energy:#glow"), core, new Vector3(0.05f, 0.05f, 0.05f), new Vector3(45f, 45f, 0f));
                    o.Box(0, new Vector3(x, y, zc), new Vector3(W * 0.8f, 0.06f, D * 0.8f), Vector3.zero);
                    return;
                }
                case GearEra.Forged:
                {
                    // Each lower plate steps 0.05 outward, 0.07 down and 14 degrees further about
                    // Z, and narrows by 0.12 W. The strip under each plate reuses the same euler
                    // so it follows that plate's tilt.
                    for (int i = 0; i < 3; i++)
                    {
                        Vector3 plate = new Vector3(x + i * 0.05f, y - i * 0.07f, zc);
                        Vector3 euler = new Vector3(0f, 0f, -i * 14);
                        o.Box(0, plate, new Vector3(W * (1.05f - i * 0.12f), 0.06f, D * (1f - i * 0.03f)), euler);
                        o.Box(3, plate + new Vector3(0.01f, -0.04f, 0f), new Vector3(W * (0.95f - i * 0.12f), 0.015f, D * 0.9f), euler);
                    }
                    o.Spike(0, new Vector3(x, y + 0.03f, zc), new Vector3(0f, 0f, -25f), 0.2f, 0.08f);
                    return;
                }
                case GearEra.Noble:
                {
                    o.Box(0, new Vector3(x, y, zc), new Vector3(W, 0.1f, D), Vector3.zero);
                    o.Box(1, new Vector3(x - W * 0.15f, y + 0.13f, zc), new Vector3(0.05f, 0.22f, D * 0.95f), new Vector3(0f, 0f, 12f));
                    // k runs -1, 0 and 1. This fans three columns across the raised edge at z
                    // offsets of -0.3, 0 and 0.3 times D, tilted -25, 0 and 25 degrees in X.
                    for (int k = -1; k <= 1; k++)
                    {
                        o.Column(1, new Vector3(x - W * 0.15f, y + 0.22f, zc + k * D * 0.3f), new Vector3(k * 25, 0f, 20f), 0.12f, 0.07f, 0.025f);
                    }
                    o.Box(3, new Vector3(x + W * 0.15f, y + 0.02f, zc + D * 0.5f), new Vector3(0.06f, 0.06f, 0.02f), new Vector3(0f, 0f, 45f));
                    return;
                }
                default:
                {
                    o.Box(0, new Vector3(x, y, zc), new Vector3(W, 0.08f, D), Vector3.zero);
                    // Five columns alternate between material indices 0 and 3 on even and odd i.
                    // They step 0.02 in z and shrink from 0.42 to 0.22 in length, with tilts that
                    // grow with i.
                    for (int i = 0; i < 5; i++)
                    {
                        o.Column(i % 2 == 0 ? 0 : 3, new Vector3(x - 0.02f, y + 0.03f, zc - 0.1f + i * 0.02f), new Vector3(-30 - i * 6, 0f, -30 - i * PCount), 0.42f - i * 0.05f, 0.08f, 0.015f);
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Lodestar goes to LodeBack at craft 3 with design 1, so the top band is still drawn even
        /// though craft is below 4. Other eras use break and fall out of the switch; top, hw and
        /// back are the torso's top height, half width and back face z.
        /// </summary>
        static void BackB(Orn o, GearEra era, float top, float hw, float back, bool hasCape)
        {
            if (era == GearEra.Lodestar)
            {
                LodeBack(o, top, hw, back, hasCape, 3, 1);
                return;
            }
            switch (era)
            {
                case GearEra.Rustic:
                    // With a cape the Rustic back adds nothing.
                    if (!hasCape)
                    {
                        o.Box(o.T(Straw), new Vector3(0f, top - 0.22f, back - 0.03f), new Vector3(hw * 1.7f, 0.38f, 0.05f), new Vector3(-5f, 0f, 0f));
                    }
                    break;
                case GearEra.Hunter:
                    o.Box(2, new Vector3(0f, top - 0.05f, back - 0.04f), new Vector3(hw * 1.9f, 0.12f, 0.1f), Vector3.zero);
                    o.Box(2, new Vector3(0f, top - 0.3f, back - 0.05f), new Vector3(0.12f, 0.32f, 0.08f), Vector3.zero);
                    o.Box(0, new Vector3(0f, top - 0.1f, back - 0.095f), new Vector3(0.08f, 0.06f, 0.02f), Vector3.zero);
                    break;
                case GearEra.Wilds:
                    o.Box(0, new Vector3(0f, top - 0.22f, back - 0.05f), new Vector3(hw * 1.6f, 0.36f, 0.08f), Vector3.zero);
                    o.Box(0, new Vector3(0f, top - 0.22f, back - 0.1f), new Vector3(hw * 1.1f, 0.28f, 0.06f), Vector3.zero);
                    o.Box(3, new Vector3(0f, top - 0.22f, back - 0.135f), new Vector3(0.03f, 0.22f, 0.01f), Vector3.zero);
                    break;
                case GearEra.Arcane:
                    for (int i = 0; i < 4; i++)
                    {
                        // angle takes -0.75, -0.25, 0.25 and 0.75 radians. The plates lie on an
                        // arc of radius 0.34 through sin for x and cos for height, and each one is
                        // rolled by -angle in degrees so the set fans out symmetrically.
                        float angle = (-1.5f + i) * 0.5f;
                        Vector3 plate = new Vector3(Mathf.Sin(angle) * 0.34f, top - 0.02f + Mathf.Cos(angle) * 0.1f, back - 0.14f);
                        Vector3 euler = new Vector3(0f, 0f, -angle * Mathf.Rad2Deg);
                        o.Box(o.T("#energy:#hard"), plate, new Vector3(0.09f, 0.15f, 0.03f), euler);
                        // The glow inset is pushed 0.017 further toward -z than its plate and uses
                        // the same euler, so it lies flat on the plate's face.
                        o.Box(o.T("#energy:#glow"), plate + new Vector3(0f, 0f, -0.017f), new Vector3(0.025f, 0.09f, 0.005f), euler);
                    }
                    break;
                case GearEra.Forged:
                    // Both straps are centred at x = 0 and tilted +35 and -35 degrees, so they
                    // cross in an X. The small bars go to each side at x = ±0.18.
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Vector3 euler = new Vector3(0f, 0f, side * 35);
                        o.Box(0, new Vector3(0f, top - 0.25f, back - 0.05f), new Vector3(0.05f, 0.62f, 0.02f), euler);
                        o.Box(1, new Vector3(side * 0.18f, top - 0.5f, back - 0.05f), new Vector3(0.12f, 0.03f, 0.04f), euler);
                    }
                    break;
                case GearEra.Noble:
                    o.Box(0, new Vector3(0f, top + 0.08f, back + 0.02f), new Vector3(hw * 1.6f, 0.2f, 0.04f), new Vector3(15f, 0f, 0f));
                    o.Box(1, new Vector3(0f, top + 0.18f, back), new Vector3(hw * 1.65f, 0.03f, 0.05f), new Vector3(15f, 0f, 0f));
                    break;
                default:
                    // Two rings of 14 boxes sit on a 0.36 by 0.2 ellipse. One ring is rolled +30
                    // degrees and the other -30 about Z, so they interlock.
                    for (int ring = 0; ring < 2; ring++)
                    {
                        float tilt = ring == 0 ? 30f : -30f;
                        for (int i = 0; i < 14; i++)
                        {
                            float angle = i * Mathf.PI * 2f / 14f;
                            Vector3 offset = Quaternion.Euler(0f, 0f, tilt) * new Vector3(Mathf.Cos(angle) * 0.36f, Mathf.Sin(angle) * 0.2f, 0f);
                            // Indices 0, 4, 8 and 12, four of the fourteen, use the glow string.
                            // The roll of tilt plus angle plus 90 degrees turns each box along the
                            // ellipse's tangent instead of pointing it at the centre.
                            o.Box(o.T(i % 4 == 0 ? "#energy:#glow" : "#energy:#trim"), offset + new Vector3(0f, top - 0.15f, back - 0.14f), new Vector3(0.06f, 0.025f, 0.025f), new Vector3(0f, 0f, tilt + angle * Mathf.Rad2Deg + 90f));
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Lodestar goes to LodeBack at craft 4 with design 1, the fullest back piece. Each other
        /// era builds its own set and returns.
        /// </summary>
        static void BackMythic(Orn o, GearEra era, float top, float hw, float back, bool hasCape)
        {
            if (era == GearEra.Lodestar)
            {
                LodeBack(o, top, hw, back, hasCape, 4, 1);
                return;
            }
            switch (era)
            {
                case GearEra.Rustic:
                {
                    int leaf = o.T(Leaf);
                    for (int i = 0; i < 9; i++)
                    {
                        // i from 0 to 8 maps to a 3 by 3 grid. For example i = 5 gives row 1 and
                        // col 1, which puts the leaf at x 0.14 and height top - 0.22. Each lower
                        // row also moves 0.015 further toward -z.
                        int row = i / 3;
                        int col = i % 3 - 1;
                        Vector3 pos = new Vector3(col * 0.14f, top - 0.08f - row * 0.14f, back - 0.04f - row * 0.015f);
                        o.Box(leaf, pos, new Vector3(0.15f, 0.12f, 0.03f), new Vector3(-6f, 0f, col * 12));
                    }
                    for (int side = -1; side <= 1; side += 2)
                    {
                        o.Box(3, new Vector3(side * 0.14f, top - 0.08f, back - 0.07f), new Vector3(0.035f, 0.035f, 0.035f), Vector3.zero);
                    }
                    o.Box(3, new Vector3(0f, top - 0.22f, back - 0.08f), new Vector3(0.035f, 0.035f, 0.035f), Vector3.zero);
                    return;
                }
                case GearEra.Hunter:
                {
                    o.Box(2, new Vector3(0f, top - 0.02f, back + 0.02f), new Vector3(hw * 2.2f, 0.14f, 0.2f), Vector3.zero);
                    // The tall Hunter panel is left out when a cape is present, but the shoulder
                    // bar and clasp are not.
                    if (!hasCape)
                    {
                        o.Box(2, new Vector3(0f, top - 0.28f, back - 0.04f), new Vector3(hw * 1.8f, 0.42f, 0.06f), Vector3.zero);
                    }
                    o.Box(3, new Vector3(0f, top - 0.06f, back - 0.09f), new Vector3(0.05f, 0.05f, 0.02f), new Vector3(0f, 0f, 45f));
                    return;
                }
                case GearEra.Wilds:
                {
                    for (int side = -1; side <= 1; side += 2)
                    {
                        for (int i = 0; i < 3; i++)
                        {
                            // On each side three columns fan out at 35, 57 and 79 degrees.
                            Vector3 euler = new Vector3(-15f, 0f, -side * (35 + i * 22));
                            Vector3 root = new Vector3(side * 0.08f, top - 0.12f, back - 0.06f);
                            o.Column(1, root, euler, 0.44f - i * 0.08f, 0.045f, 0.015f);
                            if (i < 2)
                            {
                                // Paint angles of 46 and 68 degrees fall midway between adjacent
                                // columns, so only the first two gaps get a strip, which is why i
                                // < 2.
                                Vector3 paintEuler = new Vector3(-15f, 0f, -side * (46 + i * 22));
                                o.Box(o.T(WarPaint), root + Quaternion.Euler(paintEuler) * Vector3.up * 0.18f, new Vector3(0.025f, 0.3f - i * 0.06f, 0.015f), paintEuler);
                            }
                        }
                    }
                    return;
                }
                case GearEra.Arcane:
                {
                    for (int ring = 0; ring < 2; ring++)
                    {
                        for (int i = 0; i < 18; i++)
                        {
                            float angle = i * Mathf.PI * 2f / 18f;
                            // The outer ring has radius 0.34 and the inner 0.24. The inner ring
                            // also sits 0.04 further toward -z.
                            float radius = ring == 0 ? 0.34f : 0.24f;
                            Vector3 pos = new Vector3(Mathf.Cos(angle) * radius, top - 0.12f + Mathf.Sin(angle) * radius, back - 0.12f - ring * 0.04f);
                            // i % 3 == ring makes indices 0, 3, …, 15 glow on the outer ring and
                            // 1, 4, …, 16 on the inner one. That gives six per ring, staggered by
                            // one step.
                            o.Box(o.T(i % 3 == ring ? "#energy:#glow" : "#energy:#hard"), pos, new Vector3(0.1f, 0.045f, 0.03f), new Vector3(0f, 0f, angle * Mathf.Rad2Deg + 90f));
                        }
                    }
                    return;
                }
                case GearEra.Forged:
                {
                    o.Box(0, new Vector3(0f, top - 0.22f, back - 0.05f), new Vector3(hw * 1.4f, 0.34f, 0.08f), Vector3.zero);
                    // Four horizontal strips step down 0.055 apiece from top - 0.14 across the
                    // plate face.
                    for (int i = 0; i < 4; i++)
                    {
                        o.Box(3, new Vector3(0f, top - 0.14f - i * 0.055f, back - 0.095f), new Vector3(hw * 1f, 0.02f, 0.01f), Vector3.zero);
                    }
                    for (int side = -1; side <= 1; side += 2)
                    {
                        o.Box(0, new Vector3(side * hw * 0.5f, top + 0.02f, back - 0.07f), new Vector3(0.07f, 0.14f, 0.07f), Vector3.zero);
                    }
                    return;
                }
                case GearEra.Noble:
                {
                    // Eight columns share one root and are rolled in 45 degree steps. Even ones
                    // are 0.32 long and odd ones 0.22, which makes an alternating star behind the
                    // two stacked diamond boxes.
                    for (int i = 0; i < 8; i++)
                    {
                        float spin = i * 45f;
                        o.Column(1, new Vector3(0f, top - 0.16f, back - 0.08f), new Vector3(0f, 0f, spin), i % 2 == 0 ? 0.32f : 0.22f, 0.075f, 0.03f);
                    }
                    o.Box(1, new Vector3(0f, top - 0.16f, back - 0.1f), new Vector3(0.17f, 0.17f, 0.03f), new Vector3(0f, 0f, 45f));
                    o.Box(3, new Vector3(0f, top - 0.16f, back - 0.12f), new Vector3(0.09f, 0.09f, 0.02f), new Vector3(0f, 0f, 45f));
                    return;
                }
                default:
                {
                    for (int side = -1; side <= 1; side += 2)
                    {
                        for (int i = 0; i < 5; i++)
                        {
                            // On each side five columns spread from 42 to 94 degrees in 13 degree
                            // steps. Their roots drop 0.04 each and their lengths fall from 0.55
                            // to 0.27, and odd i switches to material index 3.
                            float spread = side * (42f + i * 13f);
                            Vector3 root = new Vector3(side * 0.1f, top - 0.06f - i * 0.04f, back - 0.07f);
                            o.Column(i % 2 == 1 ? 3 : 0, root, new Vector3(-14f, 0f, -spread), 0.55f - i * 0.07f, 0.09f, 0.015f);
                        }
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// The 45 degree roll about Z makes the square a diamond. At craft 3 and above, a narrower
        /// inset is laid 0.015 forward in z on top of it.
        /// </summary>
        static void LodeFacet(Orn o, Vector3 at, float size, int craft)
        {
            o.Box(o.T("lode_ivory"), at, new Vector3(size, size, 0.025f), new Vector3(0f, 0f, 45f));
            if (craft >= 3)
            {
                o.Box(3, at + new Vector3(0f, 0f, 0.015f), new Vector3(size * 0.34f, size * 0.7f, 0.012f), new Vector3(0f, 0f, 45f));
            }
        }

        /// <summary>
        /// radius is capped at 0.24: hw 0.2 gives 0.152, while hw 0.4 would give 0.304 and is
        /// clamped. ringY sits lower with a hat so the ring stays below the brim line.
        /// </summary>
        static void LodeHelm(Orn o, float top, float hw, float zc, float front, float brow, bool hat, int craft, int design, bool crestOnly = false)
        {
            float radius = Mathf.Min(hw * 0.76f, 0.24f);
            float ringY = hat ? top - 0.055f : top + 0.005f;
            // crestOnly skips the brow facet and the side pieces but still reaches the craft 3 and
            // above ring and crest below.
            if (!crestOnly)
            {
                LodeFacet(o, new Vector3(0f, brow, front + 0.02f), 0.065f, craft);
            }
            if (craft >= 2 && !crestOnly)
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    o.Box(0, new Vector3(side * (hw - 0.01f), brow - 0.035f, zc), new Vector3(0.035f, 0.1f, 0.105f), Vector3.zero);
                    o.Box(o.T("lode_ivory"), new Vector3(side * hw, brow + 0.025f, zc), new Vector3(0.04f, 0.035f, 0.1f), Vector3.zero);
                }
            }
            // Below craft 3 the helm stops at the brow pieces.
            if (craft < 3)
            {
                return;
            }
            o.Band(0, new Vector3(0f, ringY, zc), radius, radius * 0.86f, 0.045f, 0.025f);
            // Four studs sit at 0, 90, 180 and 270 degrees on the ring. The z term is scaled by
            // 0.86 to match the band's second radius, so the studs follow the ellipse.
            for (int i = 0; i < 4; i++)
            {
                float angle = i * Mathf.PI * 0.5f;
                Vector3 stud = new Vector3(Mathf.Cos(angle) * radius, ringY + 0.025f, zc + Mathf.Sin(angle) * radius * 0.86f);
                o.Box(1, stud, new Vector3(0.055f, 0.025f, 0.055f), new Vector3(0f, 45f, 0f));
            }
            // design 1 unlocks the inner band and top facet at craft 3. Otherwise craft 4 is
            // needed.
            if (design == 1 || craft >= 4)
            {
                o.Band(1, new Vector3(0f, ringY + 0.055f, zc), radius * 0.72f, radius * 0.66f, 0.03f, 0.022f);
                LodeFacet(o, new Vector3(0f, ringY + 0.075f, zc + radius * 0.74f), 0.07f, craft);
            }
            if (craft >= 4)
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    // The two columns are mirrored by -side * 22.5 degrees so they lean outward on
                    // both sides.
                    o.Column(0, new Vector3(side * radius * 0.8f, ringY + 0.04f, zc), new Vector3(0f, 0f, -side * 22.5f), 0.15f, 0.05f, 0.025f);
                }
            }
        }

        /// <summary>
        /// The base plate, edge rail and ivory chip are built at every craft. Craft 3 adds the
        /// raised plate and facet, design 1 or craft 4 adds the column, and craft 4 alone adds the
        /// band.
        /// </summary>
        static void LodeShoulder(Orn o, float x, float y, float zc, float width, float depth, int craft, int design)
        {
            o.Box(0, new Vector3(x, y, zc), new Vector3(width, 0.08f, depth), Vector3.zero);
            o.Box(1, new Vector3(x + width * 0.38f, y + 0.04f, zc), new Vector3(0.035f, 0.035f, depth * 0.88f), Vector3.zero);
            o.Box(o.T("lode_ivory"), new Vector3(x - width * 0.25f, y + 0.055f, zc + depth * 0.27f), new Vector3(0.08f, 0.035f, 0.09f), new Vector3(0f, 45f, 0f));
            if (craft < 3)
            {
                return;
            }
            o.Box(0, new Vector3(x + width * 0.12f, y + 0.08f, zc), new Vector3(width * 0.72f, 0.055f, depth * 0.7f), Vector3.zero);
            LodeFacet(o, new Vector3(x + width * 0.28f, y + 0.07f, zc + depth * 0.43f), 0.07f, craft);
            if (design == 1 || craft >= 4)
            {
                o.Column(1, new Vector3(x + width * 0.3f, y + 0.1f, zc), new Vector3(0f, 0f, -22.5f), 0.16f, 0.055f, 0.025f);
            }
            if (craft >= 4)
            {
                o.Band(0, new Vector3(x, y + 0.18f, zc), width * 0.28f, depth * 0.28f, 0.035f, 0.022f);
            }
        }

        /// <summary>
        /// Nothing is built below craft 3, which also applies when LodeChest calls this. Width is
        /// capped at 0.62: hw 0.3 gives 0.42, while hw 0.5 would give 0.7 and is clamped.
        /// </summary>
        static void LodeBack(Orn o, float top, float hw, float back, bool hasCape, int craft, int design)
        {
            if (craft < 3)
            {
                return;
            }
            float width = Mathf.Min(hw * 1.4f, 0.62f);
            // A cape moves the plate 0.11 rather than 0.06 from the back face, which keeps it on
            // the far side of the cape.
            float z = back - (hasCape ? 0.11f : 0.06f);
            o.Box(0, new Vector3(0f, top - 0.18f, z), new Vector3(width, 0.26f, 0.035f), Vector3.zero);
            for (int side = -1; side <= 1; side += 2)
            {
                o.Box(o.T("lode_ivory"), new Vector3(side * width * 0.36f, top - 0.18f, z - 0.025f), new Vector3(0.06f, 0.2f, 0.025f), Vector3.zero);
            }
            o.Box(3, new Vector3(0f, top - 0.18f, z - 0.025f), new Vector3(0.018f, 0.16f, 0.012f), Vector3.zero);
            if (design == 1 || craft >= 4)
            {
                o.Band(1, new Vector3(0f, top + 0.015f, z), width * 0.28f, 0.07f, 0.03f, 0.025f);
            }
        }

        /// <summary>
        /// The chest collar and facet are built at every craft, and the ivory straps from craft 2.
        /// The call to LodeBack at the end draws the matching back plate under the same craft and
        /// design rules.
        /// </summary>
        static void LodeChest(Orn o, float top, float hw, float front, float back, bool hasCape, int craft, int design)
        {
            o.Box(0, new Vector3(0f, top - 0.045f, front), new Vector3(0.36f, 0.045f, 0.045f), Vector3.zero);
            LodeFacet(o, new Vector3(0f, top - 0.12f, front + 0.025f), 0.075f, craft);
            if (craft >= 2)
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    o.Box(o.T("lode_ivory"), new Vector3(side * hw * 0.62f, top - 0.19f, front + 0.015f), new Vector3(0.045f, 0.14f, 0.03f), new Vector3(0f, 0f, -side * 22.5f));
                }
            }
            LodeBack(o, top, hw, back, hasCape, craft, design);
        }

        /// <summary>
        /// The bounds give the hip frame: max.y sets the heights, extents.x the half width for the
        /// side plates, and center.z and max.z the depth.
        /// </summary>
        static void LodeHip(Orn o, Bounds b, int craft)
        {
            if (craft < 2)
            {
                return;
            }
            float y = b.max.y - 0.15f;
            float halfWidth = b.extents.x;
            for (int side = -1; side <= 1; side += 2)
            {
                // The side plates are inset 0.01 from the half width so they sit on the hip edge
                // rather than past it.
                o.Box(0, new Vector3(side * (halfWidth - 0.01f), y, b.center.z), new Vector3(0.055f, 0.19f, 0.21f), Vector3.zero);
                o.Box(o.T("lode_ivory"), new Vector3(side * halfWidth, y + 0.055f, b.center.z + 0.07f), new Vector3(0.035f, 0.055f, 0.055f), Vector3.zero);
            }
            if (craft >= 3)
            {
                float front = b.max.z;
                o.Box(2, new Vector3(0f, b.max.y - 0.22f, front + 0.02f), new Vector3(0.14f, 0.24f, 0.025f), Vector3.zero);
                LodeFacet(o, new Vector3(0f, b.max.y - 0.16f, front + 0.04f), 0.06f, craft);
            }
        }

        /// <summary>
        /// The rim is 0.015 wider and deeper than the base so it overhangs it. The facet from craft
        /// 2 sits 0.015 past the front face at zc + depth/2.
        /// </summary>
        static void LodeBracer(Orn o, float y, float width, float depth, float zc, int craft)
        {
            o.Box(0, new Vector3(0f, y - 0.02f, zc), new Vector3(width, 0.1f, depth), Vector3.zero);
            o.Box(1, new Vector3(0f, y + 0.035f, zc), new Vector3(width + 0.015f, 0.025f, depth + 0.015f), Vector3.zero);
            if (craft >= 2)
            {
                LodeFacet(o, new Vector3(0f, y - 0.015f, zc + depth * 0.5f + 0.015f), 0.06f, craft);
            }
            if (craft >= 3)
            {
                o.Column(0, new Vector3(width * 0.4f, y + 0.04f, zc), new Vector3(0f, 0f, -22.5f), 0.14f, 0.055f, 0.025f);
            }
        }

        /// <summary>
        /// The ankle wrap is built at every craft. The knee plate and ivory bar need craft 2, and
        /// the facet needs craft 3.
        /// </summary>
        static void LodeKnee(Orn o, Vector3 knee, float width, Vector3 ankle, float wrapWidth, float wrapDepth, int craft)
        {
            o.Box(1, ankle, new Vector3(wrapWidth, 0.035f, wrapDepth), Vector3.zero);
            if (craft < 2)
            {
                return;
            }
            o.Box(0, knee, new Vector3(width * 0.85f, 0.15f, 0.055f), Vector3.zero);
            o.Box(o.T("lode_ivory"), knee + new Vector3(0f, 0.07f, 0.02f), new Vector3(width * 0.75f, 0.035f, 0.035f), Vector3.zero);
            if (craft >= 3)
            {
                LodeFacet(o, knee + new Vector3(0f, 0f, 0.035f), 0.055f, craft);
            }
        }

        /// <summary>
        /// A value set through the setter overrides the config. While the backing field is still
        /// null, the getter reports true unless LiveConfig.Off reports the key as off.
        /// </summary>
        public static bool Mythic20
        {
            get
            {
                bool? stored = mythic20Set;
                return stored.HasValue ? stored.GetValueOrDefault() : !LiveConfig.Off("items20.mythic");
            }
            set
            {
                mythic20Set = value;
            }
        }
        /// <summary>
        /// Same pattern as Mythic20, backed by crowns20Set and the "items20.crowns" key.
        /// </summary>
        public static bool Crowns20
        {
            get
            {
                bool? stored = crowns20Set;
                return stored.HasValue ? stored.GetValueOrDefault() : !LiveConfig.Off("items20.crowns");
            }
            set
            {
                crowns20Set = value;
            }
        }
        /// <summary>
        /// Same pattern as Mythic20, backed by gems20Set and the "items20.gems" key.
        /// </summary>
        public static bool Gems20
        {
            get
            {
                bool? stored = gems20Set;
                return stored.HasValue ? stored.GetValueOrDefault() : !LiveConfig.Off("items20.gems");
            }
            set
            {
                gems20Set = value;
            }
        }

        /// <summary>
        /// A null item takes the first palette entry. Otherwise the name is hashed FNV-1a style,
        /// starting from the offset basis and multiplying by the FNV prime for each character, so
        /// equal names with equal power and slot always pick the same colour.
        /// </summary>
        static Color GemColor20(Item item)
        {
            if (item == null)
            {
                return Art.Hex(GemHex20[0]);
            }
            uint h = 2166136261u;
            string n = item.name ?? "";
            for (int i = 0; i < n.Length; i++)
            {
                h = (h ^ (uint)n[i]) * 16777619u;
            }
            // Power and slot are folded in with their own multipliers, so items that share a name
            // can still differ in colour.
            h = (h ^ ((uint)(int)item.power * 68917u + (uint)(int)item.slot * 7919u)) * 16777619u;
            // Shifting the high bits down before the modulo lets them affect which palette index
            // is chosen.
            h ^= h >> 15;
            return Art.Hex(GemHex20[h % (uint)GemHex20.Length]);
        }

        /// <summary>
        /// Results are cached by colour. The Unity object truth test on existing makes a destroyed
        /// cached material get rebuilt instead of returned.
        /// </summary>
        static Material GemMaterial20(Color c)
        {
            if (gemMats20.TryGetValue(c, out Material existing) && existing)
            {
                return existing;
            }
            /* Dark saturated body carrying its own light term: a colored
               gem even in deepest shadow, never a brown smear. */
            float mx = Mathf.Max(0.01f, c.maxColorComponent);
            // Dividing by the largest channel pushes it to 1: (0.2, 0.1, 0.05) becomes (1, 0.5,
            // 0.25), and the 0.82 scale then gives (0.82, 0.41, 0.205). The 0.01 floor keeps black
            // from dividing by zero.
            Color sat = new Color(c.r / mx, c.g / mx, c.b / mx, 1f);
            Color body = sat * 0.82f;
            body.a = 1f;
            // The new Material copy keeps the cached gem material separate from whatever Art.Mat
            // returns. The colour string in the name tells cached entries apart.
            Material mat = new Material(Art.Mat("white", body, body * 0.5f, 0.9f))
            {
                name = "Gem20|" + c.ToString()
            };
            gemMats20[c] = mat;
            return mat;
        }

        /// <summary>
        /// The shared light material is built once and reused, and is rebuilt only if the stored
        /// reference has been destroyed.
        /// </summary>
        static Material GemLight20()
        {
            if (!gemLight20)
            {
                Material m = new Material(Art.Mat("white", Color.white, Color.white * 1.6f, 0.05f))
                {
                    name = "Gem20|light"
                };
                gemLight20 = m;
            }
            return gemLight20;
        }

        /* 1 = cool white-blue light, 2 = light whose red outweighs its
           blue, 0 = the rest. */
        public static int Archetype20(Color light)
        {
            // Worked cases: (0.5, 0.6, 0.7) gives 1, (0.8, 0.5, 0.3) gives 2, and (0.3, 0.2, 0.5)
            // has g not above r, so it falls through and returns 0 because r is not above b.
            if (light.b > light.r && light.g > light.r)
            {
                return 1;
            }
            // Equal red and blue, as in grey, also lands here and returns 0.
            if (!(light.r > light.b))
            {
                return 0;
            }
            return 2;
        }

        /* Mythic once the foundation is at full breath (craft 4+). */
        public static bool Ascends20(GearEra era, int craft)
        {
            // Both the Mythic20 switch and the separate "mythic20" config key must allow it, on
            // top of the craft threshold.
            return Mythic20 && craft >= 4 && !LiveConfig.Off("mythic20");
        }

        public static int Tier20(GearEra era)
        {
            // The era's underlying value minus 4, clamped: values 4 or below give 0, 6 gives 2,
            // and 7 or above give 3.
            return Mathf.Clamp((int)era - 4, 0, 3);
        }

        static void Crystal20(this Orn o, Vector3 at, Vector3 euler, float h, float w)
        {
            /* One jewel form: a two-stage point, always a solid long
               diamond. */
            int m = o.T("#energy:#glow");
            // The first stage uses 55% of h with widths w * 0.62 and w. The second starts at that
            // stage's end along the rotated up axis and uses widths w and 0. For h = 0.2 that is
            // 0.11 then 0.09, meeting at the full width w.
            o.Column(m, at, euler, h * 0.55f, w * 0.62f, w);
            Vector3 tipAt = at + Quaternion.Euler(euler) * Vector3.up * (h * 0.55f);
            o.Column(m, tipAt, euler, h * 0.45f, w, 0f);
        }
    }
}
