using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Jalsafen
{
    public static partial class ReferenceCharacterArt
    {
        /// <summary>
        /// The reaper's hood for a body/design slot (b * PDark + d). Each slot builds its own head
        /// piece from boxes, octagons, spikes, candles, chains and flames; craft tiers add upgraded,
        /// gilded and heirloom details, and apex craft tops it with the myth helm (or its pass variant).
        /// </summary>
        private static void Hood20(ReferenceCharacterArt.Orn o, int b, int d, int craft, GearEra era, bool pass = false)
        {
            int ei = (int)era;
            // The era ordinal splits early eras, which use the per-era chain table, from era 4
            // onward, which uses named iron and silver textures.
            bool lodestarX = (int)era >= 4;
            int tier = Tier20(era);
            bool upg = craft >= 1;
            bool gild = craft >= 2;
            bool heir = craft >= 3;
            bool apex = craft >= 4;
            int cloth = o.T("ref05_cloth_soul");
            int shade = o.T(Shade);
            // ReaperBoneTex is indexed by the era ordinal for every era, so it must have an entry
            // for each GearEra value or this throws.
            int boneBase = o.T(ReaperBoneTex[ei]);
            // Eras 4 and later bypass ReaperChainTex. Lodestar takes lode_iron and every later era
            // takes era_iron. Only eras 0 to 3 index the array, so it needs an entry for each of
            // those.
            int chainBase = o.T(lodestarX ? (era == GearEra.Lodestar ? "lode_iron" : "era_iron") : ReaperChainTex[ei]);
            // Below gild, gild1 equals chainBase, so trim drawn with gild1 at the upgraded-only
            // tier uses the chain texture. From gild up it switches to the fixed value 1, except
            // in era 4 and later, where it is the era silver texture until heirloom. From heirloom
            // on it is 1 in every era.
            int gild1 = heir ? 1 : (gild ? (lodestarX ? o.T("era_silver") : 1) : chainBase);
            int flame = o.T("#energy:#glow");
            // Scales the horns, prongs and crown blades with craft. Craft 0 gives 1.00, craft 2
            // gives 1.18 and craft 4 gives 1.36.
            float intensity = 1f + (float)craft * 0.09f;
            // These defaults are overwritten by every case, including default. They only matter
            // when the helm is added at apex craft.
            float lift = 0.7f;
            int hornsVar = 0;
            // The body/design pair maps to a single slot number. Any slot without a case,
            // including an out-of-range b or d, falls through to the default hide mask.
            int slot = (b * PDark) + d;
            switch (slot)
            {
                case 10:
                    {
                        // Matriarch: woven-cloth veil with a rope chandelier strung across it;
                        // upgraded it gains shoulder gussets, gilded a band and brow trim, heirloom
                        // a glowing toggle line, a flame and a rear rope strip.
                        int burlap = o.T("reap_burlap");
                        int rope = o.T("era_rope");
                        // Both Head20 users in this method pass true as the last argument, as do
                        // all cowl-free slots here.
                        Head20(o, burlap, 0.66f, 0.04f, 0.52f, true);
                        // Kerchief collar on the chest.
                        Oct(o, burlap, 0f, 0.68f, -0.12f, 0.30f, 0.10f, 0.26f, 0.08f);
                        // Chandelier arm sweeping over the brow.
                        Bx(o, rope, 0f, 0.635f, -0.12f, 0.360f, 0.045f, 0.32f, 0f, 0f);
                        // Patched bits over the crown.
                        Bx(o, burlap, 0.07f, 0.77f, -0.15f, 0.20f, 0.10f, 0.18f, 0f, 0f);
                        Bx(o, burlap, 0.17f, 0.83f, -0.18f, 0.12f, 0.08f, 0.12f, 0f, 0f);
                        // Veil: a black void panel over the faceplate with a bottom band.
                        Sx(o, shade, 0.110f, 0.25f, 0.166f, 0.160f, 0.13f, 0.012f, 0f, 0f);
                        Bx(o, shade, 0f, 0.10f, 0.166f, 0.34f, 0.04f, 0.012f, 0f, 0f);
                        // Toggle chandelier strung across the veil.
                        for (int sk = -2; sk <= 2; sk++)
                        {
                            Bx(o, rope, sk * 0.075f, 0.10f, 0.171f, 0.030f, 0.10f, 0.012f, 0f, 0f);
                        }
                        // Chandelier take-up.
                        o.Band(rope, new Vector3(0f, 0f, -0.10f), 0.300f, 0.25f, 0.08f, 0.07f);
                        // Rear strip.
                        Bx(o, rope, 0.14f, -0.13f, 0.17f, 0.08f, 0.26f, 0.08f, 0f, 0f);
                        if (upg)
                        {
                            // Shoulder gussets widen the wrap.
                            Bx(o, o.T("ref05_leather_soul"), -0.190f, 0.47f, 0.168f, 0.20f, 0.16f, 0.012f, 0f, 0f);
                            Bx(o, shade, 0.16f, 0.46f, 0.168f, 0.03f, 0.16f, 0.012f, 22.5f, 0f);
                        }
                        if (gild)
                        {
                            o.Band(gild1, new Vector3(0f, 0.09f, -0.10f), 0.330f, 0.27f, 0.05f, 0.05f);
                            Sx(o, gild1, 0.11f, 0.34f, 0.172f, 0.200f, 0.035f, 0.014f, 0f, 0f);
                        }
                        if (heir)
                        {
                            // The literal 3 is passed where other calls pass a looked-up texture.
                            // Every glow piece in this method uses it.
                            Bx(o, 3, 0f, 0.10f, 0.169f, 0.300f, 0.030f, 0.012f, 0f, 0f);
                            Flame20(o, flame, -0.10f, 0.72f, -0.10f, 0.440f, 0.22f);
                            Bx(o, rope, -0.2f, -0.10f, -0.36f, 0.080f, 0.34f, 0.08f, 0f, 0f);
                        }
                        // Each case sets lift to clear its own tallest piece and picks hornsVar
                        // for the helm's horn style.
                        lift = 0.80f;
                        // Case 10 sets hornsVar to 0, the same as the default value above.
                        hornsVar = 0;
                        break;
                    }

                case 11:
                    {
                        // Tax Engine: a tall spired coif over a cowl with a leather band; upgraded
                        // it adds a brow plate, gilded visor fins and bars, heirloom a hanging chain
                        // with a soul cage and visor slits.
                        int leather = o.T("ref05_leather_soul");
                        Cowl20(o, cloth, shade, false);
                        // Coif spire.
                        Oct(o, shade, 0f, 0.675f, -0.04f, 1.040f, 0.05f, 1.00f, 0.260f);
                        Oct(o, shade, 0f, 0.80f, -0.08f, 0.520f, 0.200f, 0.50f, 0.120f);   // outer middle segment
                        Oct(o, shade, 0f, 0.95f, -0.12f, 0.380f, 0.120f, 0.36f, 0.090f);   // upper waist of the spire
                        Bx(o, shade, 0.05f, 1.05f, -0.18f, 0.22f, 0.10f, 0.22f, 0f, 0f);
                        Bx(o, shade, 0.13f, 1.12f, -0.25f, 0.13f, 0.08f, 0.13f, 0f, 0f);
                        Oct(o, leather, 0f, 0.73f, -0.08f, 0.56f, 0.07f, 0.54f, 0.120f);
                        if (upg)
                        {
                            // The brow plate appears at upgraded craft using gild1. Until gilded,
                            // gild1 is the chain texture.
                            Bx(o, gild1, 0f, 0.73f, 0.20f, 0.15f, 0.11f, 0.03f, 0f, 0f);
                        }
                        if (gild)
                        {
                            // Visor fins extend the crown plane sideways, with front and back bars.
                            Sx(o, gild1, 0.52f, 0.675f, -0.04f, 0.03f, 0.06f, 0.50f, 0f, 0f);
                            Bx(o, gild1, 0f, 0.675f, 0.46f, 0.54f, 0.06f, 0.03f, 0f, 0f);
                            Bx(o, gild1, 0f, 0.675f, -0.54f, 0.54f, 0.06f, 0.03f, 0f, 0f);
                        }
                        if (heir)
                        {
                            ChainLine(o, chainBase, new Vector3(0.40f, 0.64f, 0.36f), new Vector3(0.40f, 0.500f, 0.36f), 0);
                            SoulCage(o, chainBase, 3, new Vector3(0.40f, 0.40f, 0.36f), 0.110f);
                            // Visor slits at the back.
                            for (int v = -1; v <= 1; v++)
                            {
                                // The centre slit is 0.30 tall and the outer two are 0.22.
                                Bx(o, shade, v * 0.24f, 0.50f, -0.52f, 0.16f, 0.30f - Mathf.Abs(v) * 0.08f, 0.03f, 0f, 0f);
                            }
                            Bx(o, 3, 0f, 0.73f, 0.22f, 0.070f, 0.070f, 0.012f, 45f, 0f);
                        }
                        // The spire reaches about y 1.12, which is why this slot lifts higher than
                        // most.
                        lift = 1.14f;
                        hornsVar = 1;
                        break;
                    }

                case 12:
                    {
                        // Moon Saint: candle spires on the hood's lean wings and a ribbon at the back.
                        int chandelier = o.T(Cloth20);
                        // Passing true instead of false changes the cowl for this slot. The same
                        // true/false split recurs in every Cowl20 case.
                        Cowl20(o, cloth, shade, true);
                        Oct(o, cloth, 0f, 0.60f, -0.05f, 0.92f, 0.07f, 0.86f, 0.220f);
                        Sx(o, cloth, 0.410f, 0.22f, -0.08f, 0.09f, 0.72f, 0.50f, 0f, 0f);   // canted lean wings
                        Bx(o, cloth, 0f, 0.20f, -0.40f, 0.70f, 0.76f, 0.09f, 0f, 0f);       // lowered back length
                        // Chin-piece candle eye.
                        Sx(o, shade, 0.410f, -0.19f, 0.10f, 0.09f, 0.10f, 0.14f, 0f, 0f);
                        // Candle spires at the brow and back corners.
                        Candle20(o, chandelier, 0.360f, 0.635f, 0.18f, 0.13f, upg);
                        // Each candle gets its own last size value (0.13 to 0.24), so the four
                        // brow and back candles differ in height. The upg flag is passed through
                        // to every candle.
                        Candle20(o, chandelier, -0.360f, 0.635f, 0.18f, 0.18f, upg);
                        Candle20(o, chandelier, 0.340f, 0.635f, -0.30f, 0.24f, upg);
                        Candle20(o, chandelier, -0.340f, 0.635f, -0.30f, 0.15f, upg);
                        // Candle bases.
                        Sx(o, chandelier, 0.340f, 0.530f, 0.30f, 0.080f, 0.16f, 0.040f, 0f, 0f);
                        // Back-peak ribbon.
                        Bx(o, chandelier, -0.430f, 0.50f, 0f, 0.040f, 0.20f, 0.090f, 0f, 0f);
                        if (gild)
                        {
                            // Candleholder rings.
                            Sx(o, gild1, 0.360f, 0.64f, 0.180f, 0.16f, 0.03f, 0.16f, 0f, 0f);
                            Sx(o, gild1, 0.340f, 0.64f, -0.30f, 0.16f, 0.03f, 0.16f, 0f, 0f);
                        }
                        if (heir)
                        {
                            // Outer candles splay.
                            Candle20(o, chandelier, 0.450f, 0.635f, -0.06f, 0.30f, true);
                            Candle20(o, chandelier, -0.450f, 0.635f, -0.06f, 0.34f, true);
                            Candle20(o, chandelier, 0f, 0.78f, -0.50f, 0.30f, true);   // spire up the back
                            Sx(o, 3, 0.46f, 0.30f, 0f, 0.012f, 0.34f, 0.05f, 0f, 0f);
                        }
                        lift = 0.86f;
                        hornsVar = 0;
                        break;
                    }

                case 20:
                    {
                        // Lodestar-soul: iron halo bands and poles around the cloth hood; upgraded it
                        // adds pole coils at the back, gilded spikes along the halo, heirloom spike
                        // fans, a fat chain overhead and glow marks.
                        Cowl20(o, cloth, shade, false);
                        // Iron halo bands (top and base).
                        o.Band(chainBase, new Vector3(0f, 0.620f, -0.02f), 0.42f, 0.44f, 0.08f, 0.08f);
                        o.Band(chainBase, new Vector3(0f, 0.020f, -0.02f), 0.42f, 0.44f, 0.08f, 0.08f);
                        Sx(o, chainBase, 0.420f, 0.32f, -0.02f, 0.08f, 0.60f, 0.08f, 0f, 0f);  // front pole follows the lift
                        Sx(o, chainBase, 0.300f, 0.32f, 0.29f, 0.08f, 0.60f, 0.08f, 0f, 0f);
                        Sx(o, chainBase, 0.300f, 0.32f, -0.33f, 0.08f, 0.60f, 0.08f, 0f, 0f);
                        Bx(o, chainBase, 0f, 0.32f, -0.46f, 0.08f, 0.60f, 0.08f, 0f, 0f);   // back arc
                        // Each step moves the three knuckles up 0.09 and inward. For p = 1, 2, 3,
                        // the side x is 0.31, 0.20 and 0.09, y is 0.73, 0.82 and 0.91, and the
                        // front and back z offset is 0.325, 0.21 and 0.095. The poles close in
                        // toward the top knuckle at y 0.98.
                        for (int p = 1; p <= 3; p++)
                        {
                            Sx(o, chainBase, 0.420f - p * 0.110f, 0.640f + p * 0.09f, -0.02f,  // side pole follows the curve
                                0.10f, 0.10f, 0.09f, 0f, 0f);
                            Bx(o, chainBase, 0f, 0.640f + p * 0.09f, -0.02f + (0.44f - p * 0.115f), 0.09f, 0.10f, 0.10f, 0f, 0f);
                            Bx(o, chainBase, 0f, 0.640f + p * 0.09f, -0.02f - (0.44f - p * 0.115f), 0.09f, 0.10f, 0.10f, 0f, 0f);
                        }
                        // Knuckles at the pole tips.
                        Bx(o, chainBase, 0f, 0.98f, -0.02f, 0.18f, 0.10f, 0.18f, 0f, 0f);
                        // The top knuckle always uses gild1, so its look changes with tier even
                        // without an upgrade.
                        Bx(o, gild1, 0f, 1.08f, -0.02f, 0.12f, 0.14f, 0.05f, 0f, 0f);
                        if (upg)
                        {
                            // The upgraded coils use gild1, which below gild resolves to the era's
                            // chain texture.
                            Bx(o, gild1, 0f, -0.04f, 0.44f, 0.16f, 0.15f, 0.07f, 0f, 0f);    // pole coils at the back
                            Sx(o, gild1, 0.05f, 0.060f, 0.44f, 0.04f, 0.08f, 0.04f, 0f, 0f);
                        }
                        if (gild)
                        {
                            // Spikes along the halo: three tips per side.
                            for (int g = -1; g <= 1; g += 2)
                            {
                                // o.side is shared state on the builder, and every Spike or Column
                                // call after this is mirrored by it.
                                o.side = g;
                                o.Spike(gild1, new Vector3(0.30f, 0.660f, 0.290f), Vector3.zero, 0.160f, 0.08f);
                                o.Spike(gild1, new Vector3(0.30f, 0.660f, -0.33f), Vector3.zero, 0.160f, 0.08f);
                                o.Spike(gild1, new Vector3(0.42f, 0.660f, -0.020f), Vector3.zero, 0.160f, 0.08f);
                            }
                        }
                        // Resets the mirror side even when the gilded loop did not run, so the
                        // heirloom block and anything drawn later starts unmirrored.
                        o.side = 1f;
                        if (heir)
                        {
                            // Halo spike fans: three per side, the middle one longest.
                            for (int g = -1; g <= 1; g += 2)
                            {
                                o.side = g;
                                for (int t = -1; t <= 1; t++)
                                {
                                    // t runs -1, 0, 1 and spaces the spikes 0.26 apart along z.
                                    // The middle spike (t == 0) is 0.26 long and the outer two are
                                    // 0.18.
                                    o.Spike(gild1, new Vector3(0.46f, 0.32f, -0.020f + t * 0.26f), new Vector3(0f, 0f, -90f), t == 0 ? 0.26f : 0.18f, 0.09f);
                                }
                            }
                            // Must come before FatChain and the glow boxes, or they would inherit
                            // side -1 from the last loop pass.
                            o.side = 1f;
                            // Fat chain overhead, plus glow marks.
                            FatChain(o, chainBase, new Vector3(0.12f, 1.02f, -0.02f), new Vector3(0.50f, 0.86f, -0.02f), 3);
                            Bx(o, 3, 0f, -0.04f, 0.48f, 0.050f, 0.070f, 0.012f, 0f, 0f);
                            Sx(o, 3, 0.30f, 0.32f, 0.335f, 0.03f, 0.44f, 0.012f, 0f, 0f);
                        }
                        // Lift sits just above the top knuckle at y 1.08.
                        lift = 1.12f;
                        hornsVar = 1;
                        break;
                    }

                case 21:
                    {
                        // Bundled cloth head with stacked rings and a back strip; upgraded it adds a
                        // brow plate, gilded a band, heirloom rising cloth columns and glow lines.
                        int burlap = o.T(Cloth20);
                        Head20(o, burlap, 0.64f, 0.04f, 0.58f, true);   // shared ribboned head
                        // Bundled rings stepping down the head.
                        Oct(o, burlap, 0f, 0.50f, -0.10f, 0.70f, 0.10f, 0.57f, 0.100f);
                        Oct(o, burlap, 0f, 0.37f, -0.10f, 0.69f, 0.06f, 0.56f, 0.100f);
                        Oct(o, burlap, 0f, 0.13f, -0.10f, 0.70f, 0.10f, 0.57f, 0.100f);
                        Bx(o, shade, 0f, 0.25f, 0.166f, 0.50f, 0.11f, 0.012f, 0f, 0f);
                        Bx(o, burlap, 0.37f, 0f, -0.25f, 0.06f, 0.36f, 0.13f, 0f, 0f);    // back ribbon tail
                        Sx(o, burlap, 0.13f, -0.14f, -0.38f, 0.13f, 0.50f, 0.05f, 0f, 0f);   // cape corner dip
                        if (upg)
                        {
                            // Like the other upgraded-only trim, this brow plate uses gild1 and so
                            // shows the chain texture until gilded.
                            Bx(o, gild1, 0f, 0.50f, 0.19f, 0.14f, 0.10f, 0.03f, 0f, 0f);
                        }
                        if (gild)
                        {
                            o.Band(gild1, new Vector3(0f, 0.600f, -0.10f), 0.300f, 0.25f, 0.06f, 0.05f);
                            Bx(o, gild1, 0f, 0.03f, 0.14f, 0.30f, 0.10f, 0.06f, 0f, 0f);   // thicker lower band
                        }
                        if (heir)
                        {
                            for (int r = -1; r <= 1; r += 2)
                            {
                                o.side = r;
                                o.Column(burlap, new Vector3(0.14f, 0.56f, -0.34f), new Vector3(-22.5f, 0f, -22.5f), 0.700f, 0.12f, 0.07f);
                                o.Column(burlap, new Vector3(0.30f, 0.46f, -0.30f), new Vector3(-22.5f, 0f, -45f), 0.56f, 0.11f, 0.06f);
                            }
                            // Restores the default side so no later call stays mirrored to the
                            // left.
                            o.side = 1f;
                            Bx(o, 3, 0f, 0.44f, 0.169f, 0.44f, 0.030f, 0.012f, 0f, 0f);
                            Bx(o, 3, 0f, 0.19f, 0.169f, 0.44f, 0.030f, 0.012f, 0f, 0f);
                        }
                        lift = 0.72f;
                        hornsVar = 2;
                        break;
                    }

                case 22:
                    {
                        // Champion face-mask: a porcelain mask with red warpaint and shade panels;
                        // upgraded it adds a red brow piece, gilded temple and brow trim, heirloom
                        // a full-face mask, a cheek glow and a tall casque crest with glowing bands.
                        int ivory = o.T("lode_porcelain");
                        int red = o.T(WarPaint);
                        Cowl20(o, cloth, shade, true);
                        // Mask face, jaw and forehead band.
                        Bx(o, ivory, 0f, 0.30f, 0.370f, 0.42f, 0.36f, 0.05f, 0f, 0f);
                        Bx(o, ivory, 0f, 0.09f, 0.370f, 0.30f, 0.10f, 0.05f, 0f, 0f);
                        Bx(o, ivory, 0f, 0.50f, 0.370f, 0.32f, 0.08f, 0.05f, 0f, 0f);   // forehead band
                        Sx(o, shade, 0.105f, 0.33f, 0.397f, 0.110f, 0.08f, 0.012f, 0f, 0f);   // eye shade
                        Bx(o, red, 0f, 0.15f, 0.397f, 0.090f, 0.04f, 0.012f, 0f, 0f);
                        Bx(o, shade, 0.13f, 0.46f, 0.397f, 0.030f, 0.14f, 0.012f, 22.5f, 0f);
                        Bx(o, shade, 0.17f, 0.40f, 0.397f, 0.030f, 0.08f, 0.012f, -22.5f, 0f);
                        // Brow panels.
                        for (int h = -3; h <= 3; h++)
                        {
                            // Even offsets get the taller 0.10 panel. In C# the remainder keeps
                            // the sign, so odd negatives give -1, and the == 0 test still
                            // alternates correctly on both sides. Seven panels: four tall and
                            // three short.
                            Bx(o, shade, h * 0.09f, 0.575f, 0.370f, 0.070f, h % 2 == 0 ? 0.10f : 0.06f, 0.030f, 0f, 0f);
                        }
                        if (upg)
                        {
                            Sx(o, red, 0.17f, 0.70f, 0.22f, 0.26f, 0.20f, 0.09f, 22.5f, 0f);
                            Bx(o, red, 0f, 0.68f, 0.22f, 0.11f, 0.13f, 0.11f, 0f, 0f);
                        }
                        if (gild)
                        {
                            // Temple pair, a brow band and a cheek fleck.
                            Sx(o, gild1, 0.225f, 0.30f, 0.375f, 0.040f, 0.40f, 0.060f, 0f, 0f);
                            Bx(o, gild1, 0f, 0.545f, 0.385f, 0.30f, 0.035f, 0.040f, 0f, 0f);
                            Bx(o, gild1, 0.105f, 0.24f, 0.399f, 0.035f, 0.090f, 0.012f, 0f, 0f);
                        }
                        if (heir)
                        {
                            // The ivory elongates to a full face.
                            Sx(o, ivory, 0.36f, 0.30f, 0f, 0.05f, 0.38f, 0.30f, 0f, 0f);
                            Sx(o, shade, 0.388f, 0.34f, 0f, 0.012f, 0.070f, 0.20f, 0f, 0f);
                            Sx(o, 3, 0.105f, 0.33f, 0.400f, 0.060f, 0.040f, 0.012f, 0f, 0f);   // cheek glow
                            // Casque crest with vertical glowing bands.
                            Oct(o, shade, 0f, 0.98f, -0.36f, 0.86f, 0.50f, 0.07f, 0f);
                            Bx(o, shade, 0f, 1.28f, -0.36f, 0.58f, 0.10f, 0.07f, 0f, 0f);
                            Bx(o, shade, 0f, 1.36f, -0.36f, 0.30f, 0.08f, 0.07f, 0f, 0f);
                            for (int c = -2; c <= 2; c++)   // vertical casque bands
                            {
                                // Band height falls by 0.06 per step from the centre: 0.36 at c =
                                // 0, 0.30 at ±1 and 0.24 at ±2.
                                Bx(o, 3, c * 0.16f, 1.00f, -0.32f, 0.03f, 0.36f - Mathf.Abs(c) * 0.06f, 0.012f, 0f, 0f);
                            }
                        }
                        // The casque crest added at heirloom reaches y 1.36, so lift rises to 1.0
                        // to keep the helm above it.
                        lift = heir ? 1f : 0.80f;
                        hornsVar = 2;
                        break;
                    }

                case 30:
                    {
                        // Bull-skull: stepped horns fanning off the hood cheeks with a nasal bridge;
                        // upgraded it adds a ring at the horn, heirloom a sculpted horn column and a
                        // glow at the horn tip.
                        int hornBase = o.T(ReaperHornTex[ei]);
                        Cowl20(o, cloth, shade, true);
                        // Stepped cheek horns.
                        Steps20(o, hornBase, gild ? gild1 : hornBase, new Vector3(0.360f, 0.500f, 0f), intensity * 1.3f,
                            new[] { 0f, 0f, 0f, 0.170f,
                                    0.110f, 0.050f, -0.050f, 0.160f,
                                    0.180f, -0.040f, -0.160f, 0.150f,
                                    0.170f, -0.190f, -0.200f, 0.140f,
                                    0.140f, -0.310f, -0.080f, 0.120f,
                                    0.130f, -0.330f, 0.060f, 0.100f,
                                    0.120f, -0.270f, 0.160f, 0.075f });
                        // Nasal bridge from the face to the crown.
                        Bx(o, boneBase, 0f, 0.560f, 0.365f, 0.340f, 0.130f, 0.060f, 0f, 0f);
                        Bx(o, boneBase, 0f, 0.62f, 0.340f, 0.200f, 0.060f, 0.100f, 0f, 0f);
                        Sx(o, heir ? 3 : shade, 0.09f, 0.565f, 0.397f, 0.08f, 0.06f, 0.012f, 0f, 0f);
                        if (upg)
                        {
                            // Ring position uses the same intensity factor as the horn, so it
                            // moves with the horn as craft rises. At craft 1 (intensity 1.09), x
                            // is about 0.516 and y about 0.571.
                            Sx(o, gild1, 0.360f + 0.143f * intensity, 0.500f + 0.065f * intensity, -0.065f * intensity, 0.24f, 0.06f, 0.24f, 0f, 0f);
                        }
                        if (heir)
                        {
                            SCol(o, hornBase, new Vector3(0.17f, 0.70f, -0.14f), new Vector3(0f, 0f, -22.5f), 0.34f, 0.11f, 0.04f);
                            // The tip glow is offset further out than the ring and scales with
                            // intensity, so it stays at the horn's end at every craft level.
                            Sx(o, 3, 0.360f + 0.234f * intensity + 0.1f, 0.500f - 0.052f * intensity, -0.208f * intensity, 0.012f, 0.08f, 0.080f, 0f, 45f);
                        }
                        // The heirloom horn column pushes the head taller, so lift rises with it.
                        lift = heir ? 0.98f : 0.80f;
                        hornsVar = 1;
                        break;
                    }

                case 31:
                    {
                        // Bone-soul: skeletal head with a jaw, teeth and a stepped antler fan.
                        int hornBase = o.T(ReaperHornTex[ei]);
                        Head20(o, boneBase, 0.64f, 0.17f, 0.58f, true);   // skeletal bone head
                        // Skeletal jaw.
                        Bx(o, boneBase, 0f, 0.100f, 0.020f, 0.38f, 0.18f, 0.40f, 0f, 0f);
                        Bx(o, boneBase, 0f, 0.08f, 0.24f, 0.26f, 0.12f, 0.08f, 0f, 0f);
                        // Eye sockets and nose.
                        Sx(o, shade, 0.110f, 0.26f, 0.166f, 0.17f, 0.13f, 0.012f, 0f, 0f);
                        Bx(o, heir ? 3 : shade, 0f, 0.120f, 0.282f, 0.080f, 0.06f, 0.012f, 0f, 0f);
                        for (int t = -2; t <= 2; t++)   // skull-jaw teeth
                        {
                            // Five teeth at 0.06 spacing. They take gild1 once gilded, and
                            // otherwise match the bone.
                            Bx(o, gild ? gild1 : boneBase, t * 0.06f, -0.02f, 0.22f, 0.04f, 0.09f, 0.05f, 0f, 0f);
                        }
                        Bx(o, boneBase, 0f, 0.38f, 0.18f, 0.5f, 0.07f, 0.05f, 0f, 0f);
                        Oct(o, cloth, 0f, 0f, -0.16f, 0.62f, 0.12f, 0.44f, 0.100f);   // interior hood
                        // Cloth tail down the neck.
                        Bx(o, cloth, 0f, 0.20f, -0.41f, 0.50f, 0.50f, 0.07f, 0f, 0f);
                        // Stepped antler fan.
                        Steps20(o, hornBase, gild ? gild1 : hornBase, new Vector3(0.270f, 0.580f, -0.100f), intensity,
                            new[] { 0f, 0.04f, 0f, 0.17f, 0.09f, 0.14f, 0f, 0.15f, 0.17f, 0.25f, 0f, 0.13f, 0.20f, 0.37f, 0f, 0.115f, 0.19f, 0.48f, 0f, 0.095f, 0.15f, 0.57f, 0f, 0.07f });
                        if (upg)   // patina ring
                        {
                            Sx(o, gild1, 0.270f + 0.09f * intensity, 0.580f + 0.14f * intensity, -0.100f, 0.18f, 0.05f, 0.18f, 0f, 0f);
                        }
                        if (heir)   // crown column plus eye flame
                        {
                            o.Column(boneBase, new Vector3(0f, 0.62f, 0f), new Vector3(22.5f, 0f, 0f), 0.34f, 0.12f, 0.03f);
                            Bx(o, 3, 0f, 0.47f, 0.168f, 0.09f, 0.09f, 0.012f, 45f, 0f);
                        }
                        lift = 0.66f;
                        hornsVar = 0;
                        break;
                    }

                case 32:
                    {
                        // Mind guardian: a bone forehead with a chisel crown of horn blades rising
                        // over it; upgraded adds cloth pieces, gilded a horn keystone and gilded
                        // caps, heirloom extra blades and a glowing tip.
                        int hornBase = o.T(ReaperHornTex[ei]);
                        Cowl20(o, cloth, shade, false);
                        // Bone forehead and brow ridge.
                        Oct(o, boneBase, 0f, 0.69f, 0.08f, 0.34f, 0.10f, 0.50f, 0.08f);
                        Bx(o, boneBase, 0f, 0.65f, 0.40f, 0.20f, 0.12f, 0.16f, 0f, 0f);
                        Bx(o, boneBase, 0f, 0.60f, 0.50f, 0.14f, 0.10f, 0.08f, 0f, 0f);
                        Sx(o, heir ? 3 : shade, 0.10f, 0.745f, 0.20f, 0.09f, 0.012f, 0.10f, 0f, 0f);
                        UnityEngine.Vector3 ro = new UnityEngine.Vector3(0.200f, 0.72f, -0.080f);  // low forehead root
                        // Thickness grows with the square root of intensity, so the blades spread
                        // faster than they fatten. At craft 4, positions scale by 1.36 but sizes
                        // only by about 1.17.
                        float sq = Mathf.Sqrt(intensity);
                        // [x, y, width, height] per crown blade.
                        float[] ch = new float[]
                        {
                            0f, 0.08f, 0.11f, 0.2f,
                            0.10f, 0.23f, 0.11f, 0.16f,
                            0.20f, 0.33f, 0.11f, 0.13f,
                            0.22f, 0.46f, 0.09f, 0.20f,
                            0.02f, 0.30f, 0.08f, 0.20f,
                            0.34f, 0.28f, 0.20f, 0.08f
                        };
                        // The table is read in groups of four, so its length must stay a multiple
                        // of four. Six groups give six blades.
                        for (int e = 0; e < ch.Length; e += 4)
                        {
                            // Blade positions are offsets from the forehead root scaled by
                            // intensity, while depth stays at the root's z for every blade.
                            Sx(o, hornBase, ro.x + ch[e] * intensity, ro.y + ch[e + 1] * intensity, ro.z,
                                ch[e + 2] * sq, ch[e + 3] * sq, 0.11f * sq, 0f, 0f);
                        }
                        if (upg)
                        {
                            // These cloth pieces and the gilded caps below use the same
                            // intensity-scaled offsets as the blades, so they keep sitting on the
                            // crown as it grows.
                            Sx(o, cloth, ro.x + 0.44f * intensity, ro.y + 0.16f * intensity, ro.z, 0.06f, 0.20f, 0.10f, 0f, 0f);
                            Sx(o, cloth, ro.x + 0.02f * intensity, ro.y + 0.34f * intensity, ro.z + 0.07f, 0.06f, 0.12f, 0.030f, 0f, 0f);
                        }
                        if (gild)   // keystone blade plus gilded caps
                        {
                            Sx(o, hornBase, ro.x + 0.36f * intensity, ro.y + 0.44f * intensity, ro.z, 0.18f * sq, 0.080f * sq, 0.100f * sq, 0f, 0f);
                            Sx(o, gild1, ro.x + 0.22f * intensity, ro.y + 0.59f * intensity, ro.z, 0.10f, 0.07f, 0.10f, 0f, 0f);
                            Sx(o, gild1, ro.x + 0.02f * intensity, ro.y + 0.43f * intensity, ro.z, 0.09f, 0.06f, 0.09f, 0f, 0f);
                        }
                        if (heir)   // extra blades and a glowing tip
                        {
                            Sx(o, hornBase, ro.x + 0.12f * intensity, ro.y + 0.50f * intensity, ro.z, 0.090f * sq, 0.20f * sq, 0.10f * sq, 0f, 0f);
                            Sx(o, hornBase, ro.x + 0.10f * intensity, ro.y + 0.10f * intensity, ro.z + 0.14f, 0.09f, 0.09f, 0.220f, 0f, 0f);
                            Sx(o, 3, ro.x + 0.22f * intensity, ro.y + 0.66f * intensity, ro.z, 0.07f, 0.07f, 0.07f, 45f, 0f);
                        }
                        lift = 0.80f;
                        hornsVar = 1;
                        break;
                    }

                case 40:
                    {
                        // Forge: bone head with a toothed brow line and a cloth shroud; upgraded it
                        // adds angled ribs, gilded a band, heirloom a flame and angled horns.
                        Head20(o, boneBase, 0.66f, 0.16f, 0.57f, true);   // shared ribboned head
                        // Crown stepping; snout points forward.
                        Oct(o, boneBase, 0f, 0.11f, -0.07f, 0.50f, 0.12f, 0.47f, 0.090f);
                        Oct(o, boneBase, 0f, 0.000f, -0.05f, 0.40f, 0.10f, 0.40f, 0.090f);
                        // Eye shade, nose and brow line.
                        Sx(o, shade, 0.115f, 0.26f, 0.166f, 0.18f, 0.16f, 0.012f, 0f, 0f);
                        Bx(o, shade, 0f, 0.140f, 0.166f, 0.080f, 0.080f, 0.012f, 0f, 0f);
                        // At heirloom the brow line switches from shade to texture 3, the same
                        // texture used by the other glow pieces.
                        Bx(o, heir ? 3 : shade, 0f, 0.050f, 0.166f, 0.40f, 0.035f, 0.012f, 0f, 0f);   // brow line
                        for (int t = -3; t <= 3; t++)   // teeth along the line
                        {
                            // Seven teeth at 0.058 spacing span about ±0.174 along the 0.40-wide
                            // brow line. They take gild1 once gilded.
                            Bx(o, gild ? gild1 : boneBase, t * 0.058f, 0.05f, 0.171f, 0.036f, 0.080f, 0.012f, 0f, 0f);
                        }
                        // Central rib.
                        Bx(o, boneBase, 0f, 0.385f, 0.175f, 0.5f, 0.060f, 0.040f, 0f, 0f);
                        // Shroud over the back of the head.
                        Oct(o, cloth, 0f, -0.02f, -0.2f, 0.76f, 0.14f, 0.44f, 0.120f);
                        Bx(o, cloth, 0f, 0.2f, -0.41f, 0.56f, 0.5f, 0.08f, 0f, 0f);   // lowered collar back
                        if (upg)  // angled scar ribs
                        {
                            Bx(o, shade, 0.15f, 0.50f, 0.166f, 0.035f, 0.160f, 0.012f, 22.5f, 0f);
                            Bx(o, shade, 0.19f, 0.58f, 0.100f, 0.035f, 0.012f, 0.140f, 0f, 0f);
                        }
                        if (gild)
                        {
                            o.Band(gild1, new Vector3(0f, 0.56f, -0.10f), 0.300f, 0.25f, 0.06f, 0.05f);
                        }
                        if (heir)  // soul-flame plus angled horns
                        {
                            Flame20(o, flame, 0f, 0.66f, -0.10f, 0.50f, 0.28f);
                            for (int g = -1; g <= 1; g += 2)
                            {
                                o.side = g;
                                o.Spike(boneBase, new Vector3(0.24f, 0.62f, 0.06f), new Vector3(0f, 0f, -22.5f), 0.22f, 0.10f);
                                o.Spike(boneBase, new Vector3(0.24f, 0.62f, -0.26f), new Vector3(0f, 0f, -22.5f), 0.20f, 0.10f);
                            }
                            // Restores the default side after the mirrored horn pair.
                            o.side = 1f;
                        }
                        lift = 0.70f;
                        hornsVar = 0;
                        break;
                    }

                case 41:
                    {
                        // Vulture: a feather crest raking back over the crown with feathers down each
                        // temple; gilded it caps each crest feather, upgraded it hangs a back stack,
                        // heirloom adds glow flecks and temple columns.
                        Cowl20(o, cloth, shade, true);
                        // Feather crest raked straight back off the brow.
                        float cS = 0.100f + (float)craft * 0.045f;
                        // Each feather is a block plus a leaning spike, tallest near the middle.
                        for (int f = 0; f < 7; f++)
                        {
                            // Seven feathers from z 0.30 back to -0.45 in steps of 0.125.
                            float cz = 0.30f - f * 0.125f;
                            // Height peaks at cz = -0.15 and falls linearly to the base 0.64 at
                            // 0.40 away. The middle feather (f = 3, cz = -0.075) sits at 0.64 +
                            // 0.20 × 0.8125, which is about 0.80.
                            float cyc = 0.64f + 0.20f * Mathf.Max(0f, 1f - Mathf.Abs(cz + 0.150f) / 0.40f);
                            // Length factor is 1.0 for the middle feather (f = 3) and drops by
                            // 0.12 per step, to 0.64 at f = 0 and f = 6.
                            float fl = 1f - Mathf.Abs(f - 3) * 0.12f;
                            Bx(o, boneBase, 0f, cyc, cz, 0.18f, 0.10f, 0.09f, 0f, 0f);
                            if (gild)
                            {
                                Bx(o, gild1, 0f, cyc + 0.05f, cz, 0.20f, 0.030f, 0.11f, 0f, 0f);
                            }
                            o.Spike(boneBase, new Vector3(0f, cyc + 0.04f, cz), new Vector3(-22.5f, 0f, 0f), cS * fl + 0.10f, 0.09f);
                            // The first feather is skipped, so heirloom adds glow flecks behind
                            // six feathers, not seven.
                            if (heir && f > 0)
                            {
                                Bx(o, 3, 0f, cyc - 0.01f, cz + 0.062f, 0.10f, 0.060f, 0.030f, 0f, 0f);
                            }
                        }
                        for (int sp = 0; sp < 3; sp++)
                        {
                            float cz = 0.14f - sp * 0.20f;
                            // Temple feather with top and bottom pieces.
                            Sx(o, boneBase, 0.370f, 0.40f, cz, 0.07f, 0.42f, 0.090f, 0f, 0f);
                            Sx(o, boneBase, 0.310f, 0.63f, cz, 0.20f, 0.07f, 0.09f, 0f, 0f);
                            Sx(o, boneBase, 0.340f, 0.18f, cz, 0.10f, 0.070f, 0.09f, 0f, 0f);
                        }
                        if (upg)
                        {
                            for (int rb = 0; rb < 3; rb++)
                            {
                                Bx(o, boneBase, 0f, 0.360f - rb * 0.13f, -0.40f, 0.16f, 0.09f, 0.10f, 0f, 0f);
                            }
                        }
                        if (heir)
                        {
                            for (int r = -1; r <= 1; r += 2)
                            {
                                o.side = r;
                                o.Column(boneBase, new Vector3(0.360f, 0.140f, 0.100f), new Vector3(90f, 0f, 0f), 0.360f, 0.11f, 0.04f);
                            }
                            // Restores the default side after the mirrored temple columns.
                            o.side = 1f;
                        }
                        // Lift follows the crest size so the apex helm is raised by the same
                        // craft-dependent amount.
                        lift = 0.90f + cS;
                        hornsVar = 1;
                        break;
                    }

                case 42:
                    {
                        // Bone fence: prongs rising along the brow and sides; upgraded it adds a brow
                        // stud, gilded a front band and gilded corner prongs, heirloom a stepped prong
                        // per side, a jaw fence and a glow mark.
                        Cowl20(o, cloth, shade, true);
                        Bx(o, boneBase, 0f, 0.570f, 0.385f, 0.560f, 0.110f, 0.080f, 0f, 0f);      // widened brow band
                        Sx(o, boneBase, 0.340f, 0.57f, 0.29f, 0.16f, 0.11f, 0.14f, 0f, 0f);     // angled side wing
                        Sx(o, boneBase, 0.400f, 0.57f, 0f, 0.09f, 0.11f, 0.500f, 0f, 0f);
                        Sx(o, boneBase, 0.400f, 0.60f, -0.28f, 0.14f, 0.18f, 0.14f, 0f, 0f);  // rear corner
                        // Rising fence per side: three front prongs, two side prongs.
                        float[] fx = new float[] { 0.070f, 0.210f, 0.350f };
                        float[] fp = new float[] { 0.130f, 0.190f, 0.270f };
                        for (int g = -1; g <= 1; g += 2)
                        {
                            o.side = g;
                            for (int f = 0; f < 3; f++)
                            {
                                // Only the outermost front prong (f == 2) is gilded, and it is set
                                // back to z 0.30 from the brow line at 0.385. Its length, like the
                                // others, is scaled by intensity.
                                o.Spike(gild && f == 2 ? gild1 : boneBase, new Vector3(fx[f], 0.62f, f == 2 ? 0.3f : 0.385f), Vector3.zero, fp[f] * intensity,
                                    0.1f);
                            }
                            for (int sp = 0; sp < 2; sp++)
                            {
                                // Two side prongs per side, at z 0.10 and -0.10.
                                o.Spike(boneBase, new Vector3(0.4f, 0.62f, 0.1f - sp * 0.2f), Vector3.zero, 0.150f * intensity, 0.09f);
                            }
                        }
                        // Restores the side before the single, unmirrored upgrade and gild pieces
                        // below.
                        o.side = 1f;
                        if (upg)
                        {
                            Sx(o, boneBase, 0.14f, 0.64f, 0.385f, 0.05f, 0.080f, 0.05f, 0f, 0f);
                        }
                        if (gild)
                        {
                            Bx(o, gild1, 0f, 0.57f, 0.43f, 0.3f, 0.05f, 0.02f, 0f, 0f);
                        }
                        if (heir)
                        {
                            // Stepped prong per side.
                            Steps20(o, boneBase, boneBase, new Vector3(0.440f, 0.64f, -0.28f), 1f, new float[] {
                                0.050f, 0.08f, 0f, 0.14f, 0.13f, 0.20f, 0f, 0.13f, 0.17f, 0.33f, 0f, 0.11f, 0.15f, 0.45f, 0f, 0.09f,
                                0.10f, 0.54f, 0f, 0.065f
                            });
                            Bx(o, boneBase, 0f, 0.100f, 0.36f, 0.46f, 0.09f, 0.07f, 0f, 0f);
                            Sx(o, boneBase, 0.100f, 0.17f, 0.37f, 0.060f, 0.090f, 0.05f, 0f, 0f);     // fence front post
                            Sx(o, boneBase, 0.200f, 0.19f, 0.37f, 0.060f, 0.120f, 0.05f, 0f, 0f);     // fence outer post
                            Bx(o, 3, 0f, 0.57f, 0.43f, 0.100f, 0.100f, 0.020f, 45f, 0f);
                        }
                        lift = 0.86f;
                        hornsVar = 2;
                        break;
                    }

                case 50:
                    {
                        // Pillar: a dark peaked stone crown over a leather skull face; upgraded it
                        // adds a brow stud and stepped ridges down the face, heirloom a chin bead,
                        // a glowing socket edge, a cloth peak behind the head and a chest plate.
                        int leather = o.T("ref05_leather_soul");
                        Cowl20(o, cloth, shade, false);   // clean brow
                        // Cranium: forehead, nasal ridge and jaw stepping forward.
                        Bx(o, leather, 0f, 0.33f, 0.37f, 0.46f, 0.26f, 0.05f, 0f, 0f);        // forehead mass (wider dome)
                        Bx(o, leather, 0f, 0.22f, 0.45f, 0.22f, 0.20f, 0.14f, 0f, 0f);        // nasal ridge from the brow step down the jaw
                        Bx(o, leather, 0f, 0.17f, 0.57f, 0.17f, 0.16f, 0.14f, 0f, 0f);        // jaw taper
                        Bx(o, leather, 0f, 0.12f, 0.68f, 0.12f, 0.12f, 0.12f, 0f, 0f);        // jaw base
                        // Teeth take gild1 only from gild up, so they match the leather below that
                        // tier.
                        Bx(o, gild ? gild1 : leather, 0f, 0.08f, 0.77f, 0.08f, 0.08f, 0.08f, 0f, 0f);   // teeth (gilded on gild)
                        if (heir)
                        {
                            // The chin bead uses gild1, which is 1 at heirloom in every era.
                            Bx(o, gild1, 0f, 0.05f, 0.84f, 0.06f, 0.06f, 0.08f, 0f, 0f);       // chin bead
                        }
                        // Sockets: a rim with a glowing puddle at its base.
                        Sx(o, gild1, 0.120f, 0.36f, 0.40f, 0.16f, 0.16f, 0.03f, 0f, 0f);
                        Sx(o, 3, 0.120f, 0.36f, 0.418f, 0.10f, 0.10f, 0.012f, 0f, 0f);   // wax puddle at the socket base
                        // Stone crown rings.
                        Oct(o, shade, 0f, 0.675f, -0.04f, 0.98f, 0.05f, 0.96f, 0.240f);
                        Oct(o, shade, 0f, 0.820f, -0.08f, 0.52f, 0.26f, 0.50f, 0.12f);       // front cap
                        Oct(o, leather, 0f, 0.73f, -0.08f, 0.56f, 0.07f, 0.54f, 0.120f);   // band ring (raised with the cap)
                        if (upg)
                        {
                            Bx(o, gild1, 0f, 0.730f, 0.20f, 0.14f, 0.10f, 0.03f, 0f, 0f);
                            for (int rg = 0; rg < 3; rg++)   // stepped ridges down the face
                            {
                                Bx(o, shade, 0f, 0.325f - rg * 0.05f, 0.5f + rg * 0.11f, 0.03f, 0.012f, 0.06f, 0f, 0f);
                            }
                        }
                        if (heir)
                        {
                            Sx(o, 3, 0.115f, 0.22f, 0.50f, 0.012f, 0.07f, 0.12f, 0f, 0f);
                            Bx(o, cloth, 0.3f, 1.00f, -0.14f, 0.06f, 0.44f, 0.16f, -22.5f, 0f);   // fanned peak
                            Bx(o, 3, 0.37f, 1.16f, -0.14f, 0.04f, 0.10f, 0.08f, -22.5f, 0f);
                            // Chest plate.
                            Sx(o, leather, 0.34f, 0.20f, 0.050f, 0.080f, 0.30f, 0.30f, 0f, 0f);
                        }
                        // The stone crown cap rises higher than a plain cowl, so lift is 0.98 at
                        // every craft level.
                        lift = 0.98f;
                        hornsVar = 2;
                        break;
                    }

                case 51:
                    {
                        // Carved pumpkin face-mask with a wooden stem; upgraded its mouth glows,
                        // gilded it adds a stem ring and eye trim, heirloom a flame and a stepped
                        // wooden crown.
                        int squash = o.T("reap_pumpkin");
                        int bark = o.T("ref05_wood");
                        Head20(o, squash, 0.72f, 0.06f, 0.56f, true);   // shared ribboned head (full orange shell)
                        // Shell sides and back, wooden stem.
                        Sx(o, squash, 0.385f, 0.31f, -0.10f, 0.06f, 0.36f, 0.300f, 0f, 0f);
                        Bx(o, squash, 0f, 0.31f, -0.39f, 0.44f, 0.36f, 0.06f, 0f, 0f);
                        Bx(o, bark, 0f, 0.73f, -0.10f, 0.13f, 0.14f, 0.13f, 0f, 0f);    // stem plug
                        Bx(o, bark, 0.06f, 0.82f, -0.10f, 0.10f, 0.08f, 0.10f, 0f, 0f);     // stem corner
                        // Carved face: eyes, brows, nose and a grin.
                        Sx(o, shade, 0.120f, 0.26f, 0.166f, 0.17f, 0.13f, 0.012f, 0f, 0f);
                        Sx(o, shade, 0.100f, 0.345f, 0.166f, 0.09f, 0.05f, 0.012f, 0f, 0f);
                        Bx(o, shade, 0f, 0.185f, 0.166f, 0.070f, 0.060f, 0.012f, 0f, 0f);
                        // From upgraded craft the mouth, teeth and grin wing all switch together
                        // to the same texture, 3, instead of shade.
                        int sm = upg ? 3 : shade;
                        Bx(o, sm, 0f, 0.100f, 0.168f, 0.400f, 0.050f, 0.012f, 0f, 0f);
                        for (int t = -2; t <= 2; t++)   // grin teeth
                        {
                            Bx(o, sm, t * 0.090f, 0.135f, 0.168f, 0.050f, 0.050f, 0.012f, 0f, 0f);
                        }
                        Sx(o, sm, 0.210f, 0.145f, 0.168f, 0.060f, 0.070f, 0.012f, 0f, 0f);   // grin wing
                        Oct(o, cloth, 0f, -0.02f, -0.10f, 0.60f, 0.10f, 0.50f, 0.120f);   // hollow back
                        if (gild)
                        {
                            Bx(o, gild1, 0f, 0.680f, -0.10f, 0.20f, 0.040f, 0.20f, 0f, 0f);
                            Sx(o, gild1, 0.280f, 0.48f, 0.168f, 0.10f, 0.035f, 0.012f, 0f, 0f);
                        }
                        if (heir)
                        {
                            Flame20(o, flame, 0f, 0.68f, -0.10f, 0.460f, 0.26f);
                            // Stepped wooden crown over the shell.
                            Steps20(o, bark, bark, new Vector3(0.300f, 0.62f, -0.1f), 1f, new[] { 0.020f, 0.06f, 0f, 0.11f, 0.12f, 0.14f, 0f, 0.10f, 0.20f, 0.25f, 0f, 0.09f, 0.19f, 0.37f, 0f, 0.08f, 0.11f, 0.43f, 0f, 0.07f });
                            Bx(o, 3, 0f, 0.185f, 0.168f, 0.050f, 0.040f, 0.012f, 0f, 0f);   // glowing nose
                        }
                        lift = 0.72f;
                        hornsVar = 0;
                        break;
                    }

                default:
                    {
                        // Weathered hide mask with visor slits; upgraded it gains a leather brow plate
                        // and a bone nose piece, gilded a nose plate and trim, heirloom a bone column,
                        // a swept peak and a glow strip.
                        int leather = o.T("reap_hide");
                        int red = o.T(WarPaint);
                        Cowl20(o, cloth, shade, true);
                        // Mask face, jaw and nose.
                        Bx(o, leather, 0f, 0.32f, 0.370f, 0.46f, 0.44f, 0.05f, 0f, 0f);
                        Bx(o, leather, 0f, 0.08f, 0.370f, 0.34f, 0.10f, 0.05f, 0f, 0f);
                        Bx(o, leather, 0f, 0.20f, 0.440f, 0.22f, 0.16f, 0.10f, 0f, 0f);
                        Sx(o, shade, 0.050f, 0.20f, 0.492f, 0.050f, 0.070f, 0.012f, 0f, 0f);   // nostrils
                        // Eye hollows.
                        Sx(o, shade, 0.125f, 0.37f, 0.397f, 0.120f, 0.070f, 0.012f, 0f, 0f);
                        Sx(o, 3, 0.125f, 0.37f, 0.400f, 0.050f, 0.040f, 0.012f, 0f, 0f);
                        Sx(o, leather, 0.360f, 0.62f, 0.22f, 0.2f, 0.22f, 0.07f, -22.5f, 0f);  // side yoke block
                        Bx(o, red, 0f, 0.475f, 0.397f, 0.44f, 0.020f, 0.012f, 0f, 0f);   // visor bar
                        for (int v = -2; v <= 2; v++)   // visor slits
                        {
                            Bx(o, shade, v * 0.090f, 0.475f, 0.399f, 0.025f, 0.070f, 0.012f, 0f, 0f);
                        }
                        Bx(o, shade, 0f, 0.08f, 0.397f, 0.26f, 0.030f, 0.012f, 0f, 0f);   // jaw slit
                        if (upg)
                        {
                            Bx(o, o.T("ref05_leather_soul"), 0.13f, 0.52f, 0.399f, 0.180f, 0.080f, 0.012f, 0f, 0f);
                            Sx(o, boneBase, 0.14f, 0.120f, 0.42f, 0.06f, 0.10f, 0.06f, 0f, 0f);
                        }
                        if (gild)   // nose plate + side trim
                        {
                            Bx(o, gild1, 0f, 0.11f, 0.500f, 0.11f, 0.09f, 0.03f, 0f, 0f);
                            Sx(o, gild1, 0.200f, 0.30f, 0.399f, 0.030f, 0.10f, 0.012f, 0f, 0f);
                        }
                        if (heir)   // bone column, swept peak and glow strip
                        {
                            SCol(o, boneBase, new Vector3(0.16f, 0.100f, 0.42f), Vector3.zero, 0.340f, 0.100f, 0.030f);
                            Bx(o, gild1, 0.100f, 0.88f, 0f, 0.050f, 0.3f, 0.36f, -22.5f, 0f);
                            Bx(o, o.T("ref05_wood"), 0.2f, 1.08f, -0.2f, 0.06f, 0.20f, 0.080f, -22.5f, 0f);
                            Bx(o, 3, 0.045f, 0.760f, 0f, 0.030f, 0.06f, 0.34f, -22.5f, 0f);
                        }
                        // The heirloom swept peak reaches about y 1.08, so lift rises to 0.98 to
                        // clear it.
                        lift = heir ? 0.98f : 0.80f;
                        hornsVar = 2;
                        break;
                    }
            }
            // Below apex craft the hood is complete here, and lift and hornsVar go unused.
            if (!apex)
            {
                return;
            }
            // The pass variant always receives tier 3 instead of the era-derived tier.
            if (pass)
            {
                MythHelmPass20(o, lift, 3, hornsVar, boneBase, shade, flame);
            }
            else
            {
                // lift and hornsVar from the chosen case position the helm and pick its horn
                // style, so each case must set both before breaking.
                MythHelm20(o, lift, tier, hornsVar, boneBase, shade, flame);
            }
        }
    }
}
