/*
 * Cuts, bakes and hangs the gear of an awakened form. AwDressFormHead and AwDressFormChest build a
 * cache key from form and tier, cut AwCut shapes only when awWardrobe lacks that key, and bake
 * them with AwBake. They then hang each part on a rig socket with the form's palette and finish
 * with AwSparks. AwFormHeadCut fills its three cuts in the order head, halo, aura, and
 * AwDressFormHead hangs parts 0 to 2 in that same order. For kinds 0, 1 and 9, AwBareHead first
 * swaps the hooded head for an anatomy face with its own eyes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public static partial class ReferenceCharacterArt
    {
        // ------------------------------------------------------------------
        // The awakening's wardrobe: each form's head gear, body garments and
        // sparks, cut per form and per tier and hung on the rig.
        // ------------------------------------------------------------------

        /// <summary>Cuts the form's head gear: the crown on Hd, a halo on F
        /// and the glowing aura on G; tier g makes it grow.</summary>
        private static void AwFormHeadCut(int form, int g, AwCut Hd, AwCut F, AwCut G)
        {
            // The kind picks the branch below. Kinds 0, 1, 2, 3, 5, 6 and 7 have their own cases,
            // and any other kind, 4 and 9 included, takes the default scaled helm.
            int kind = AwFormKind(form);
            // Growth factor for lengths that scale with the tier: g = 0 gives 1, g = 2 gives 1.12
            // and g = 5 gives 1.3.
            float pulse = 1f + 0.06f * g;
            switch (kind)
            {
                case 0:
                    // crest picks one of five crown styles for kind 0, chosen by form; any value
                    // other than 0 to 3 falls through to the last branch.
                    int crest = AwGoldCrest(form);
                    AwHelm(Hd, "gold", "gold", "gold2", "glow", "hair");
                    if (crest == 0)
                    {
                        // Crest 0 is two six-link chains, mirrored by negating x and the third
                        // angle, that sweep back from the crown; pulse does not lengthen them.
                        Hd.Chain("gold2", 0.35f, 0.48f, -0.02f, 0.11f, 0.11f, 0.11f, 6, 118f, 36f, 22f, 0.9f, rollStep: 0f);
                        Hd.Chain("gold2", -0.35f, 0.48f, -0.02f, 0.11f, 0.11f, 0.11f, 6, 118f, 36f, -22f, 0.9f, rollStep: 0f);
                    }
                    else if (crest == 1)
                    { 
                        // Crest 1 is nine rays fanned around the back of the head, one every 32
                        // degrees from -128 to 128.
                        for (int i = 0; i < 9; i++)
                        {
                            float a = (i - 4) * 32f;
                            float r = a * Mathf.Deg2Rad;
                            // Each ray sits on a circle. For i = 4, a = 0, which gives x = 0 and z
                            // = -0.29, straight behind. For i = 0, a = -128, which gives x of
                            // about -0.25 and z of about 0.19. Odd rays are 0.07 longer, so
                            // lengths alternate 0.3 and 0.37 before pulse, and each ray turns by
                            // 180 + a.
                            Hd.Pr("gold2", Mathf.Sin(r) * 0.32f, 0.5f, -0.01f - Mathf.Cos(r) * 0.3f + 0.02f,
                                0.085f, 0f, (0.3f + (i % 2) * 0.07f) * pulse, 4, -62f, 180f + a);
                        }
                    }
                    else if (crest == 2)
                    {
                        // Crest 2 stacks three prongs per side, each 0.04 higher in y. The first
                        // angle runs 150, 124, 98 and the splay runs 10, 18, 26 degrees, negated
                        // on the left.
                        for (int i = 0; i < 3; i++)
                        {
                            Hd.Chain("gold2", 0.38f, 0.4f + i * 0.04f, -0.02f, 0.035f, 0.12f, 0.15f * pulse,
                                3, 150f - i * 26f, 4f, 10f + i * 8f, 0.86f);
                            Hd.Chain("gold2", -0.38f, 0.4f + i * 0.04f, -0.02f, 0.035f, 0.12f, 0.15f * pulse,
                                3, 150f - i * 26f, 4f, -10f - i * 8f, 0.86f);
                        }
                    }
                    else if (crest == 3)
                    {
                        // Crest 3 is one seven-link gold chain down the middle, with glow passed
                        // as a second material at the end.
                        Hd.Chain("gold", 0f, 0.6f, -0.08f, 0.13f, 0.12f, 0.13f * pulse, 7,
                            152f, -27f, 0f, 0.9f, 0f, "glow");
                    }
                    else
                    {
                        // Any other crest value gets two tall three-link chains, mirrored by x and
                        // the last angle.
                        Hd.Chain("gold2", 0.26f, 0.58f, -0.04f, 0.05f, 0.32f, 0.19f * pulse, 3, 152f, 10f, 12f, 0.84f);
                        Hd.Chain("gold2", -0.26f, 0.58f, -0.04f, 0.05f, 0.32f, 0.19f * pulse, 3, 152f, 10f, -12f, 0.84f);
                    }
                    // From tier 1 up, kind 0 also gets two energy chains behind the head and a
                    // halo in the F cut whose size grows 0.03 per tier, so 0.53 at g = 1.
                    if (g > 0)
                    {
                        AwHalo(F, "glow", "glow2", 0.5f + 0.03f * g,
                            new Vector3(0f, 0.46f, -0.44f), 10f, true);
                        Hd.Chain("energy", 0.3f, 0.4f, -0.36f, 0.14f, 0.04f, 0.24f, 3,
                            124f, 14f, 26f, 0.82f);
                        Hd.Chain("energy", -0.3f, 0.4f, -0.36f, 0.14f, 0.04f, 0.24f, 3,
                            124f, 14f, -26f, 0.82f);
                    }
                    break;

                case 1:
                    // Kind 1 starts from a shell helm with no hair material, then stacks three
                    // face plates, each slightly further forward in z.
                    AwHelm(Hd, "shell", "shell2", "glow", "glow", null);
                    Hd.B("shell", 0f, 0.33f, 0.275f, 0.46f, 0.2f, 0.07f);
                    Hd.B("shell2", 0f, 0.18f, 0.28f, 0.38f, 0.12f, 0.08f);
                    Hd.B("shell", 0f, 0.07f, 0.285f, 0.26f, 0.1f, 0.08f);
                    Hd.P2("glow", 0.115f, 0.33f, 0.315f, 0.14f, 0.05f, 0.02f, rotZ: 22.5f);
                    // Five bone teeth, 0.07 apart, spanning x from -0.14 to 0.14.
                    for (int i = -2; i <= 2; i++)
                    {
                        Hd.B("bone", i * 0.07f, 0.15f, 0.325f, 0.05f, 0.07f, 0.02f);
                    }
                    // Four crest spikes step back along the skull, alternating the two shell
                    // materials. Each one is 0.04 lower, 0.14 further back, 12 degrees more tilted
                    // and 0.03 shorter than the last.
                    for (int i = 0; i < 4; i++)
                    {
                        Hd.Spike(i % 2 == 0 ? "shell2" : "shell", 0f, 0.58f - i * 0.04f,
                            0.1f - i * 0.14f, 0.075f, (0.24f - i * 0.03f) * pulse, -50f - i * 12f);
                    }
                    Hd.Chain("bone", 0.34f, 0.44f, -0.06f, 0.09f, 0.09f, 0.13f, 4,
                        118f, -8f, 20f, 0.82f);
                    Hd.Chain("bone", -0.34f, 0.44f, -0.06f, 0.09f, 0.09f, 0.13f, 4,
                        118f, -8f, -20f, 0.82f);
                    if (g > 0)
                    {
                        Hd.B("glow", 0f, 0.12f, 0.33f, 0.2f, 0.03f, 0.02f);
                        for (int i = -1; i <= 1; i++)
                        {
                            // Three energy spikes sit at x -0.16, 0 and 0.16, with their roll
                            // negated with i so they fan out. Their length is 0.4 + 0.06g, so 0.46
                            // at g = 1.
                            Hd.Spike("energy", i * 0.16f, 0.56f, -0.2f, 0.1f, 0.4f + 0.06f * g,
                                -60f, i * -20f);
                        }
                    }
                    break;

                case 2:
                    // Kinds 2, 3, 5, 6 and 7 start from a hair cap on Hd rather than a helm.
                    AwHairCap(Hd, "hair");
                    AwSpikes(Hd, "hair", 1.5f * pulse, 1.1f);
                    AwBangs(Hd, "hair", 0.3f);
                    Hd.Spike("hair", -0.17f, 0.56f, 0.12f, 0.11f, 0.5f * pulse, -8f, 16f);
                    Hd.Spike("hair", 0.17f, 0.56f, 0.12f, 0.11f, 0.5f * pulse, -8f, -16f);
                    Hd.P2("dark", 0.19f, 0.16f, 0.245f, 0.13f, 0.035f, 0.02f);
                    Hd.P2("dark", 0.19f, 0.1f, 0.245f, 0.13f, 0.035f, 0.02f);
                    Hd.Ring("dark", 0.385f, -0.01f, 0.352f, 0.352f, 0.05f, 0.03f);
                    // A second, smaller set of energy spikes goes into the Hd cut itself, so kind
                    // 2 carries energy spikes at every tier.
                    AwSpikes(Hd, "energy", 1.1f * pulse, 0.55f);
                    if (g > 0)
                    {
                        // G.pulse is set only above tier 0; at tier 0 kind 2 puts nothing in the G
                        // cut.
                        G.pulse = 0.1f;
                        for (int i = -1; i <= 1; i++)
                        {
                            G.Spike("energy2", i * 0.2f, 0.6f, -0.06f, 0.13f, 0.7f + 0.1f * g,
                                -16f, i * -22f);
                        }
                    }
                    break;

                case 3:
                    AwHairCap(Hd, "hair");
                    AwSpikes(Hd, "hair", 1.5f * pulse, 1.15f);
                    AwBangs(Hd, "hair", 0.26f);
                    // Three four-link hair chains: one centred on top and one to each side,
                    // mirrored by x, splay and rollStep.
                    Hd.Chain("hair", 0f, 0.6f, -0.02f, 0.2f, 0.18f, 0.16f, 4, 176f, 0f, 8f, 0.84f, rollStep: 16f);
                    Hd.Chain("hair", -0.2f, 0.54f, -0.08f, 0.15f, 0.14f, 0.14f, 4, 170f, -6f, -10f, 0.84f, rollStep: -18f);
                    Hd.Chain("hair", 0.2f, 0.54f, -0.08f, 0.15f, 0.14f, 0.14f, 4, 170f, -6f, 10f, 0.84f, rollStep: 18f);
                    Hd.P2("dark", 0.1f, 0.345f, 0.245f, 0.13f, 0.04f, 0.02f, rotZ: -22.5f);
                    if (g > 0)
                    {
                        G.pulse = 0.09f;
                        // The centre energy chain gains a link every two tiers by integer
                        // division: g = 1 gives 4 links, and g = 2 or 3 gives 5.
                        G.Chain("energy2", 0f, 0.66f, -0.04f, 0.2f, 0.16f, 0.2f, 4 + g / 2,
                            178f, 0f, -6f, 0.84f, rollStep: 14f);
                        G.Chain("energy2", -0.26f, 0.5f, -0.2f, 0.14f, 0.1f, 0.18f, 4,
                            160f, -6f, -14f, 0.84f, rollStep: -14f);
                        G.Chain("energy2", 0.26f, 0.5f, -0.2f, 0.14f, 0.1f, 0.18f, 4,
                            160f, -6f, 14f, 0.84f, rollStep: 14f);
                    }
                    break;

                case 5:
                    AwHairCap(Hd, "hair");
                    // Kind 5 scales its hair spikes straight from the tier, 2.1 + 0.12g, rather
                    // than through pulse, so g = 2 gives 2.34.
                    AwSpikes(Hd, "hair", 2.1f + 0.12f * g, 1.25f);
                    AwBangs(Hd, "hair", 0.3f);
                    Hd.Spike("hair", -0.3f, 0.44f, 0.1f, 0.09f, 0.34f, -30f, 60f);
                    Hd.Spike("hair", 0.3f, 0.44f, 0.1f, 0.09f, 0.34f, -30f, -60f);
                    // Unlike kinds 2, 3 and 7, kind 5 sets G.pulse and fills G at every tier. The
                    // energy spikes and two bolts always appear, and a third bolt is added from
                    // tier 1.
                    G.pulse = 0.1f;
                    AwSpikes(G, "energy", 2.5f + 0.14f * g, 0.7f);
                    AwBolt(G, "bolt", -0.44f, 0.3f, 0.2f, 0.16f, 14f);
                    AwBolt(G, "bolt", 0.46f, 0.5f, 0f, 0.15f, -18f);
                    if (g > 0)
                    {
                        AwBolt(G, "bolt", 0.1f, 0.9f, 0.26f, 0.16f, 6f);
                    }
                    break;

                case 6:
                    AwHairCap(Hd, "hair");
                    AwSpikes(Hd, "hair", 1.2f, 1f);
                    AwBangs(Hd, "hair", 0.4f);
                    Hd.Ring("dark", 0.385f, -0.01f, 0.352f, 0.352f, 0.06f, 0.035f);
                    // Kind 6 puts one glow patch and one energy chain on the +x side only; the
                    // tier-1 block adds their mirrors at -x with the splay negated.
                    Hd.B("glow", 0.11f, 0.245f, 0.245f, 0.11f, 0.08f, 0.02f);
                    Hd.Chain("energy", 0.15f, 0.28f, 0.25f, 0.08f, 0.04f, 0.12f, 3,
                        150f, 12f, 16f, 0.8f);
                    Hd.P2("energy", 0.22f, 0.47f, 0.2f, 0.07f, 0.2f * pulse, 0.07f,
                        -10f, 0f, -22.5f);
                    if (g > 0)
                    {
                        Hd.B("glow", -0.11f, 0.245f, 0.245f, 0.11f, 0.08f, 0.02f);
                        Hd.Chain("energy", -0.15f, 0.28f, 0.25f, 0.08f, 0.04f, 0.12f, 3,
                            150f, 12f, -16f, 0.8f);
                        // The kind 6 halo has a fixed size of 0.46 at every tier and passes false
                        // where kind 0 passes true.
                        AwHalo(F, "energy", "energy2", 0.46f,
                            new Vector3(0f, 0.46f, -0.42f), 12f, false);
                    }
                    break;

                case 7:
                    AwHairCap(Hd, "hair");
                    AwLongHair(Hd, "hair", 4, 0f, null);
                    // the mask: three bars and a red port
                    Hd.B("bone", 0f, 0.33f, 0.27f, 0.47f, 0.24f, 0.06f);
                    Hd.B("bone", 0f, 0.17f, 0.275f, 0.4f, 0.12f, 0.07f);
                    Hd.B("bone", 0f, 0.07f, 0.28f, 0.26f, 0.1f, 0.08f);
                    Hd.Pr("bone", 0f, 0.43f, 0.12f, 0.3f, 0.22f, 0.06f, 8);
                    Hd.P2("red", 0.12f, 0.26f, 0.31f, 0.07f, 0.36f, 0.02f);
                    Hd.P2("glow", 0.12f, 0.32f, 0.315f, 0.12f, 0.045f, 0.02f, rotZ: 22.5f);
                    // Five dark slits, 0.07 apart, run across the mask's lower bars.
                    for (int i = -2; i <= 2; i++)
                    {
                        Hd.B("dark", i * 0.07f, 0.12f, 0.32f, 0.025f, 0.08f, 0.02f);
                    }
                    // Five-link bone chains, mirrored by x and splay. They also take dark as a
                    // second material and a last angle of -5 on the right and 5 on the left.
                    Hd.Chain("bone", 0.34f, 0.42f, 0.02f, 0.14f, 0.14f, 0.16f * pulse, 5,
                        148f, 22f, 24f, 0.86f, 0f, "dark", -5f);
                    Hd.Chain("bone", -0.34f, 0.42f, 0.02f, 0.14f, 0.14f, 0.16f * pulse, 5,
                        148f, 22f, -24f, 0.86f, 0f, "dark", 5f);
                    if (g > 0)
                    {
                        G.pulse = 0.08f;
                        for (int i = -1; i <= 1; i++)
                        {
                            G.Spike("energy", i * 0.2f, 0.5f, -0.3f, 0.11f, 0.5f + 0.08f * g,
                                -70f, i * -24f);
                        }
                    }
                    break;

                default:
                    // The default case covers every kind without its own case: a scale-and-bone
                    // helm built from plates, spikes, two mirrored chains and a row of back
                    // spikes.
                    AwHelm(Hd, "scale", "scale2", "bone", "glow", "hair");
                    Hd.B("scale", 0f, 0.47f, 0.33f, 0.3f, 0.07f, 0.16f, 11f);
                    Hd.B("scale2", 0f, 0.49f, 0.43f, 0.18f, 0.055f, 0.08f, 11f);
                    Hd.P2("glow", 0.11f, 0.49f, 0.41f, 0.06f, 0.04f, 0.03f, rotZ: 22.5f);
                    // Two bone spikes sit at x -0.2 and 0.2, and three smaller ones at -0.07, 0
                    // and 0.07 further forward; all take the extra argument 4.
                    Hd.Spike("bone", -0.2f, 0.4f, 0.36f, 0.04f, 0.13f, 180f, 0f, 4);
                    Hd.Spike("bone", 0.2f, 0.4f, 0.36f, 0.04f, 0.13f, 180f, 0f, 4);
                    for (int i = -1; i <= 1; i++)
                    {
                        Hd.Spike("bone", i * 0.07f, 0.455f, 0.47f, 0.025f, 0.07f, 180f, 0f, 4);
                    }
                    // Three side plates alternate scale2 and bone. Each steps 0.075 lower and 0.05
                    // further back, and its last size shrinks by 0.05.
                    for (int i = 0; i < 3; i++)
                    {
                        Hd.P2(i % 2 == 0 ? "scale2" : "bone", 0.37f + i * 0.012f,
                            0.3f - i * 0.075f, -0.02f - i * 0.05f, 0.03f, 0.09f,
                            0.26f - i * 0.05f, rotZ: -22.5f);
                    }
                    Hd.P2("bone", 0.15f, 0.56f, 0.1f, 0.05f, 0.05f, 0.05f,
                        rotZ: 45f);
                    Hd.Chain("bone", 0.26f, 0.54f, -0.04f, 0.095f, 0.095f, 0.15f * pulse, 4,
                        126f, -7f, 16f, 0.84f);
                    Hd.Chain("bone", -0.26f, 0.54f, -0.04f, 0.095f, 0.095f, 0.15f * pulse, 4,
                        126f, -7f, -16f, 0.84f);
                    // Four scale2 spikes run down the back of the skull. Each is 0.05 lower, 0.13
                    // further back and 10 degrees more tilted than the one before.
                    for (int i = 0; i < 4; i++)
                    {
                        Hd.Spike("scale2", 0f, 0.6f - i * 0.05f, 0f - i * 0.13f, 0.065f,
                            0.17f, -56f - i * 10f);
                    }
                    // Tier 1 and above adds two front energy chains, mirrored by x and splay.
                    if (g > 0)
                    {
                        Hd.Chain("energy", 0.2f, 0.46f, 0.46f, 0.05f, 0.04f, 0.16f, 3,
                            -70f, -14f, 20f, 0.8f);
                        Hd.Chain("energy", -0.2f, 0.46f, 0.46f, 0.05f, 0.04f, 0.16f, 3,
                            -70f, -14f, -20f, 0.8f);
                    }
                    break;
            }
        }

        /// <summary>Dress the form's BODY the way its HEAD is dressed: chest,
        /// hips, back, arms and legs each hang on their own socket, plus the
        /// wheel, the aura and, for one kind, the tails.</summary>
        private static void AwDressFormChest(HumanoidRig r, HumanoidStyle st, GearLook g, Item chest,
            int form, int m, List<GameObject> made)
        {
            // The key holds both form and tier, so a hit in awWardrobe skips all the cutting and
            // baking below for that pair.
            string key = "awfc|" + form + "|" + m;
            if (!awWardrobe.TryGetValue(key, out AwPartMesh[] parts))
            {
                // Kind 2 gets nine tails from tier 1 up. Kind and tier both feed the key, so a
                // cached entry was built with the same tail count.
                int tails = AwFormKind(form) == 2 && m > 0 ? 9 : 0;
                AwCut[] cuts = new AwCut[7 + tails];    // the chest set, then the tails
                for (int i = 0; i < cuts.Length; i++)
                {
                    cuts[i] = new AwCut();
                }
                // The back cut gets its offset before AwFormChestCut fills it, so whatever goes
                // into cuts[2] is cut with that offset already in place.
                cuts[2].off = new Vector3(0f, -0.57f, 0.25f);
                // AwFormChestCut fills cuts 0 to 6, which are hung below as torso, hips, back,
                // arm, leg, wheel and aura in that order.
                AwFormChestCut(form, m, cuts[0], cuts[1], cuts[2], cuts[3], cuts[4], cuts[5], cuts[6]);
                for (int i = 0; i < tails; i++)
                {
                    AwFoxTail(cuts[7 + i], i, m);
                }
                parts = AwBake(key, cuts);
            }
            // Passing false asks for the body palette; AwDressFormHead passes true for the head.
            Dictionary<string, Material> pal = AwFormPalette(false, form, m, st, g);
            float s = st.scale;
            // own is true only when the look specifies equipment and a chest item exists. It is
            // passed for the garments from torso to legs, while the wheel, aura and tails pass
            // false.
            bool own = g.equipmentSpecified && chest != null;
            AwHang(parts[0], r.torso, s, "form", pal, chest, Slot.Chest, own, default, default, made);
            AwHang(parts[1], r.hips, s, "formHips", pal, chest, Slot.Chest, own, default, default, made);
            AwHang(parts[2], r.cape, s, "formBack", pal, chest, Slot.Chest, own, default, default, made);
            AwHang(parts[3], r.armR, s, "formArm", pal, chest, Slot.Chest, own, default, default, made);
            // Both arms share one arm part, and both legs share one leg part. The left side
            // differs only by the true passed after the two defaults.
            AwHang(parts[3], r.armL, s, "formArm", pal, chest, Slot.Chest, own, default, true, made);
            AwHang(parts[4], r.legR, s, "formLeg", pal, chest, Slot.Chest, own, default, default, made);
            AwHang(parts[4], r.legL, s, "formLeg", pal, chest, Slot.Chest, own, default, true, made);
            AwHang(parts[5], r.torso, s, "formWheel", pal, chest, Slot.Chest, false, default, default, made);
            AwHang(parts[6], r.torso, s, "formAura", pal, chest, Slot.Chest, false, default, default, made);
            // The tail loop runs from index 7 to the end of parts, so it hangs nothing when the
            // form has no tails.
            for (int i = 7; i < parts.Length; i++)
            {
                AwHang(parts[i], r.torso, s, "formTail", pal, chest, Slot.Chest, false, default, default, made);
            }
            // Body sparks circle the torso at (0, 0.5, 0) with radius 0.66; the head uses a
            // smaller, higher ring.
            AwSparks(r, r.torso, s, pal, AwFormKind(form), m, new Vector3(0f, 0.5f, 0f), 0.66f, made);
        }

        /// <summary>The chain lightning that rolls over an awakened form, in
        /// the kind's own colour and rhythm; one kind has none.</summary>
        private static void AwSparks(HumanoidRig r, Transform pivot, float s, Dictionary<string, Material> pal, int kind,
            int g, Vector3 centre, float radius, List<GameObject> made)
        {
            // Each kind picks a palette material, a centre and the numbers passed to
            // AwArcs.Attach. The palette must hold bolt for kinds 0, 5 and the default, and glow
            // for kinds 2 and 7, or the dictionary lookup throws.
            switch (kind)
            {
                case 0:
                    AwArcs.Attach(r, pivot, s, pal["bolt"], centre, radius, made, 1, 0.5f, 1.3f, 0.1f, 0.16f);
                    break;
                case 2:
                    // Kind 2 drops the centre by 0.5, so its arcs centre on (0, 0, 0) for the
                    // torso and (0, 0.12, 0) for the head.
                    AwArcs.Attach(r, pivot, s, pal["glow"], centre + Vector3.down * 0.5f, radius, made, 2, 0.35f, 0.8f, 0.3f, 0.5f);
                    break;
                case 5:
                    AwArcs.Attach(r, pivot, s, pal["bolt"], centre, radius, made, 0, 0.3f, 0.75f, 0.08f, 0.15f);
                    break;
                case 7:
                    AwArcs.Attach(r, pivot, s, pal["glow"], centre, radius, made, 0, 0.5f, 1.1f, 0.06f, 0.12f);
                    break;
                // Kind 3 attaches no arcs at all.
                case 3:
                    break;
                default:
                    AwArcs.Attach(r, pivot, s, pal["bolt"], centre, radius, made, 0, 1.6f, 3.2f, 0.09f, 0.16f);
                    break;
            }
        }

        /// <summary>The face the ascension WEARS where the hooded head left
        /// none: the hood is hidden, a bare anatomy head is attached, and a
        /// pair of eyes is placed at the front of that face.</summary>
        private static void AwBareHead(HumanoidRig r, HumanoidStyle st, GearLook g, float s,
            List<GameObject> made)
        {
            try
            {
                // The hood is found as a direct child whose name starts with ref05_ and ends with
                // _head. If several children match, the last one wins, because the loop never
                // stops early.
                Transform core = null;
                for (int i = 0; i < r.head.childCount; i++)
                {
                    string cn = r.head.GetChild(i).name;
                    if (cn.StartsWith("ref05_") && cn.EndsWith("_head"))
                    {
                        core = r.head.GetChild(i);
                    }
                }
                // With no such child there is nothing to replace, so no face is attached and the
                // rig is left as it was.
                if (!core)
                {
                    return;
                }
                // The face is always the Duelist anatomy head, whatever class is being dressed.
                GameObject face = Attach(ReferenceEquipmentCatalog.AnatomyKey(PlayerClass.Duelist, "head"),
                    r.head, s, st, g, "anatomy");
                if (!face)
                {
                    return;
                }
                // The hood is hidden only after the face has attached, so a failed attach leaves
                // the hooded head showing.
                core.gameObject.SetActive(false);
                // the eyes sit at the front of the attached face
                float faceZ = -10f;
                // faceZ starts at -10 so the first mesh replaces it. For each mesh, the min and
                // max corners of its bounds are moved into head space and divided by s to undo the
                // rig scale, and the largest z is kept.
                foreach (MeshFilter mf in face.GetComponentsInChildren<MeshFilter>())
                {
                    if (!mf.sharedMesh)
                    {
                        continue;
                    }
                    Bounds b = mf.sharedMesh.bounds;
                    faceZ = Mathf.Max(faceZ,
                        r.head.InverseTransformPoint(mf.transform.TransformPoint(b.max)).z / s,
                        r.head.InverseTransformPoint(mf.transform.TransformPoint(b.min)).z / s);
                }
                // The clamp keeps the eyes between 0.16 and 0.32. With no meshes, faceZ stays at
                // -10 and becomes 0.16; a face reaching 0.4 gives 0.32.
                faceZ = Mathf.Clamp(faceZ, 0.16f, 0.32f);
                // The eye mesh is shared through awEyes. It is rebuilt only when missing or when
                // the face depth has moved more than 0.0005, so repeated heads of one shape reuse
                // one mesh.
                if (!awEyes || Mathf.Abs(awEyesZ - faceZ) > 0.0005f)
                {
                    AwCut cut = new AwCut();
                    // The eyes sit 0.003 in front of the measured face depth.
                    cut.P2("dark", 0.11f, 0.245f, faceZ + 0.003f, 0.045f, 0.095f, 0.01f);
                    awEyes = cut.Build("awEyes", out _);
                    awEyesZ = faceZ;
                }
                // The eyes go into an AwakenedGarb container on the head, and that container is
                // what gets added to made.
                GameObject meshes = RigidContainer(r.head, "AwakenedGarb", s);
                Art.MeshObject("eyes", awEyes, Art.Mat("cloth", AwInk), meshes.transform, Vector3.zero, false);
                made.Add(meshes);
            }
            catch (Exception e)
            {
                // Any exception is logged as a warning instead of being thrown, so the head gear
                // is still hung afterwards.
                Debug.LogWarning("[AwakenedForms] kept the hooded head: " + e.Message);
            }
        }

        /// <summary>Dress the form's HEAD: the crown, the halo and the aura
        /// each hang on the head socket; some kinds get a bare face first.</summary>
        private static void AwDressFormHead(HumanoidRig r, HumanoidStyle st, GearLook g, Item helm,
            int form, int m, List<GameObject> made)
        {
            // Head parts use their own awfh key, kept apart from the awfc body key, with form and
            // tier in it.
            string key = "awfh|" + form + "|" + m;
            if (!awWardrobe.TryGetValue(key, out AwPartMesh[] parts))
            {
                AwCut[] cuts = { new AwCut(), new AwCut(), new AwCut() };
                // The cuts are passed as Hd, F and G, so parts[0] is the head gear, parts[1] the
                // halo and parts[2] the aura.
                AwFormHeadCut(form, m, cuts[0], cuts[1], cuts[2]);
                parts = AwBake(key, cuts);
            }
            Dictionary<string, Material> pal = AwFormPalette(true, form, m, st, g);
            float s = st.scale;
            bool own = g.equipmentSpecified && helm != null;
            int kind = AwFormKind(form);
            // Kinds 0, 1 and 9 take helm-based head gear. AwBareHead runs for them before anything
            // is hung, so the gear goes over the bare face.
            if (kind == 0 || kind == 1 || kind == 9)
            {
                AwBareHead(r, st, g, s, made);
            }
            AwHang(parts[0], r.head, s, "formHead", pal, helm, Slot.Helm, own, default, default, made);
            // The halo and aura never count as the equipped helm, so they pass false for own.
            AwHang(parts[1], r.head, s, "formHalo", pal, helm, Slot.Helm, false, default, default, made);
            AwHang(parts[2], r.head, s, "formHeadAura", pal, helm, Slot.Helm, false, default, default, made);
            // Head sparks centre on (0, 0.62, 0) with radius 0.5, pivoting on the head socket
            // rather than the torso.
            AwSparks(r, r.head, s, pal, AwFormKind(form), m, new Vector3(0f, 0.62f, 0f), 0.5f, made);
        }
    }
}
