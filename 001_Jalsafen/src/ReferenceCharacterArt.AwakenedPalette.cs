/*
 * Builds the awakened-style outfit for reference characters. A palette method turns an item's dye,
 * the gear era, a tier t and a style number into a dictionary of named materials. A set of small
 * helpers then add garment pieces to an AwCut: jackets, collars, capes, sleeves, skirts, sashes,
 * ribbons and a back disc. The helpers take the material name as a string, and the fixed names
 * some of them use ("glow", "glow2", "white", "shade") match keys of that dictionary. Pieces at
 * positive z sit on the front and those at negative z behind the back plane.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Jalsafen
{
    public static partial class ReferenceCharacterArt
    {
        private static Dictionary<string, Material> AwPalette(Item item, bool head, int style, int t, GearEra era, HumanoidStyle st, GearLook g)
        {
            Color dye = ReferenceEquipmentCatalog.PaletteDye(item.dye);
            // Integer division halves the era and the cap of 3 limits that term to 0.21, so era 4
            // with tier 2 gives 0.78 + 0.14 + 0.12 = 1.04, and the largest possible v is 1.11.
            float v = 0.78f + 0.07f * Mathf.Min((int)era / 2, 3) + (t >= 2 ? 0.12f : 0f);
            Color hi = AwCloth(dye, 1.25f * v, 1.05f);
            Color lo = AwCloth(dye, 1.1f * v, 0.55f);
            // These defaults cover any slot a case leaves unset: body style 0 and unlisted body
            // styles keep them all, while unlisted head styles only change alt to hi.
            Color main = hi, alt = AwgNavy, dark = AwInk, white = AwgWhite, key = AwHue(hi, 0.42f);
            if (!head)
            {
                // Body styles 1 to 15; style 2 reassigns the defaults unchanged.
                switch (style)
                {
                    case 1: main = AwgWhite; alt = hi; break;
                    case 2: main = hi; alt = AwgNavy; break;
                    case 3: main = Color.Lerp(hi, AwCrimson, 0.3f); alt = AwBone; break;
                    case 4: main = Color.Lerp(lo, hi, 0.4f); alt = AwHue(hi, 0.12f); break;
                    case 5: main = AwgWhite; alt = hi; dark = Color.Lerp(AwgNavy, lo, 0.3f); break;
                    case 6: main = hi; alt = Color.Lerp(AwgNavy, lo, 0.35f); break;
                    case 7: main = hi; alt = key; white = AwBone; break;
                    case 8: main = hi; alt = AwStraw; break;
                    case 9: main = Color.Lerp(AwKhaki, hi, 0.22f); alt = Color.Lerp(lo, hi, 0.35f); dark = AwWood; break;
                    case 10: main = hi; alt = key; dark = Color.Lerp(AwgNavy, AwInk, 0.3f); break;
                    case 11: main = AwgWhite; alt = hi; dark = Color.Lerp(AwInk, AwgNavy, 0.35f); break;
                    case 12: main = hi; alt = AwgWhite; break;
                    case 13: main = Color.Lerp(AwInk, lo, 0.35f); alt = hi; break;
                    // dark is set first because main copies it.
                    case 14: dark = Color.Lerp(AwInk, lo, 0.12f); main = dark; alt = hi; break;
                    case 15: main = hi; alt = Color.Lerp(AwgWhite, hi, 0.22f); dark = Color.Lerp(AwInk, AwgNavy, 0.4f); break;
                    default: break;
                }
            }
            else
            {
                // Head styles: cases 1 and 7 change only main, so alt stays navy there, and
                // unlisted numbers end with both main and alt equal to hi.
                switch (style)
                {
                    case 0:
                        main = t >= 2 ? AwgWhite : AwBone; alt = hi; break;
                    case 1:
                        main = Color.Lerp(lo, hi, 0.3f); break;
                    case 2:
                        main = AwStraw; alt = hi; break;
                    case 3:
                        main = AwgWhite; alt = hi; break;
                    case 4:
                        main = AwBone; alt = Color.Lerp(AwCrimson, hi, 0.4f); break;
                    case 5:
                        main = AwBone; alt = Color.Lerp(AwCrimson, hi, 0.4f); break;
                    case 6:
                        main = Color.Lerp(AwInk, lo, 0.45f); alt = hi; break;
                    case 7:
                        main = Color.Lerp(AwInk, lo, 0.3f); break;
                    case 9:
                        main = hi; alt = AwStraw; break;
                    case 11:
                        main = AwgWhite; alt = hi; break;
                    case 15:
                        main = AwBone; alt = Color.Lerp(AwCrimson, hi, 0.3f); break;
                    default: alt = hi; break;
                }
            }
            // glow depends on the item, look and tier and feeds the trim, glow, glow2 and hair
            // slots.
            Color glow = AwLight(item, g, t);
            // The plate surface is looked up per body zone, head or chest.
            string iz = head ? "head" : "chest";
            // Trim goes by tier: shaded cloth at 0 or below, bronze at 1, steel at 2, gold with
            // glow * 0.04 as its third argument above 2. glow and glow2 switch to AwLightMat from
            // tier 2 and get 0.5 as the last argument from tier 3. Below tier 2 their emission
            // ternaries always resolve to 0.15, because that branch only runs for t under 2. hair
            // glows only from tier 4.
            var m = new Dictionary<string, Material>
            {
                { "main", Art.Mat("cloth", main) },
                { "alt", Art.Mat("cloth", alt) },
                { "dark", Art.Mat("cloth", dark) },
                { "white", Art.Mat("cloth", white) },
                { "shade", Art.Mat("cloth", AwShadeOf(main, 0.74f)) },
                { "straw", Art.Mat("cloth", AwStraw) },
                { "wood", Art.Mat("cloth", AwWood) },
                { "red", Art.Mat("cloth", Color.Lerp(AwCrimson, hi, 0.25f)) },
                { "trim", t > 0 ? (t == 2 ? Art.Metal("steel", Art.Hex("eef2f8")) : t == 1 ? Art.Metal("bronze", Color.white) : Art.Metal("gold", Color.white, glow * 0.04f)) : Art.Mat("cloth", AwShadeOf(main, 0.62f)) },
                { "plate", Surface("ref05_steel", iz, st, g) },
                { "glow", t >= 2 ? AwLightMat(AwCloth(glow, 1.3f, 0.92f), true, 1f, 0.6f, 0.3f, t >= 3 ? 0.5f : 0f) : Art.Mat("white", AwCloth(glow, 1.3f, 0.92f), AwCloth(glow, 1.3f, 0.92f) * (t >= 4 ? 0.95f : t == 3 ? 0.7f : t == 2 ? 0.3f : 0.15f)) },
                { "glow2", t >= 2 ? AwLightMat(Color.Lerp(glow, Color.white, 0.45f), true, 0.95f, 0.5f, 0.3f, t >= 3 ? 0.5f : 0f) : Art.Mat("white", Color.Lerp(glow, Color.white, 0.45f), glow * (t >= 4 ? 0.95f : t == 3 ? 0.7f : t == 2 ? 0.3f : 0.15f) * 0.55f) },
                { "hair", t >= 4 ? AwLightMat(Color.Lerp(AwCloth(glow, 1.3f, 0.92f), Color.white, 0.2f), true, 1f, 0.7f, 0.34f, 0.6f) : Art.Mat("cloth", AwgHair) }
            };
            return m;
        }

        private static void AwJacket(AwCut c, string ch, float y0, float gap, float y1 = 0.6f)
        {
            float h = y1 - y0; float cy = (y0 + y1) * 0.5f;
            c.B(ch, 0f, cy, -0.225f, 0.690f, h, 0.040f);
            c.P2(ch, 0.325f, cy, 0.06f, 0.040f, h, 0.570f);
            // A positive gap opens the front: each half is 0.345 - gap/2 wide and centred so it
            // runs from gap/2 to 0.345; gap 0.1 gives w 0.295 centred at 0.1975.
            if (gap <= 0f) c.B(ch, 0f, cy, 0.345f, 0.690f, h, 0.040f);
            else { float w = 0.345f - gap * 0.5f; c.P2(ch, gap * 0.5f + w * 0.5f, cy, 0.345f, w, h, 0.040f); }
            AwShoulders(c, ch);
        }
        /// <summary>
        /// grow widens the shoulder piece outward only: centre 0.21 + grow/2 minus half its width
        /// (0.30 + grow)/2 is always 0.06, so the inner edge stays put.
        /// </summary>
        private static void AwShoulders(AwCut c, string ch, float grow = 0f)
        {
            c.P2(ch, 0.210f + grow * 0.5f, 0.625f, 0.06f, 0.30f + grow, 0.06f, 0.600f, 0f, 0f, -22.5f);
            c.B(ch, 0f, 0.660f, -0.17f, 0.44f, 0.07f, 0.140f);
        }
        /// <summary>
        /// Sits at z 0.374, just ahead of the jacket front at 0.345, tilted -22.5 degrees like the
        /// shoulder pieces.
        /// </summary>
        private static void AwLapels(AwCut c, string ch, float x, float len = 0.40f, float w = 0.10f, float y = 0.44f)
        { c.P2(ch, x, y, 0.374f, w, len, 0.035f, 0f, 0f, -22.5f); }
        /// <summary>
        /// The two straps tilt +22.5 and -22.5 degrees and sit at slightly different depths so they
        /// do not share a plane.
        /// </summary>
        private static void AwCross(AwCut c, string ch, string under)
        {
            c.B(under, 0f, 0.50f, 0.366f, 0.30f, 0.26f, 0.020f); // navy V inset BEHIND the straps so the glyph reads cream-on-navy
            c.B(ch, 0.090f, 0.40f, 0.378f, 0.12f, 0.52f, 0.035f, 0f, 0f, -22.5f);
            c.B(ch, -0.13f, 0.50f, 0.374f, 0.12f, 0.30f, 0.035f, 0f, 0f, 22.5f);
        }
        /// <summary>
        /// Centring at 0.670 + h/2 keeps the collar's lower edge at 0.670 whatever its height h;
        /// lean tilts it the same way tp does in AwSkirtBell.
        /// </summary>
        private static void AwCollar(AwCut c, string ch, float h, float lean = 12f, float r = 0.33f, float from = 50f)
        { c.ArcH(ch, 0.670f + h * 0.5f, -0.010f, r, r, from, 180f, 10, h, 0.05f, lean); }
        private static void AwScarf(AwCut c, string ch, float h = 0.16f)
        {
            // Sits at 0.710, above the collar base of 0.670, with fewer segments (8) than the
            // collar's 10.
            c.ArcH(ch, 0.710f, 0, 0.330f, 0.350f, 0, 180f, 8, h, 0.09f);
        }
        /// <summary>
        /// The right chain is 10 percent narrower, with 10 percent shorter links, one link fewer
        /// but at least 2, and 14 degrees more pitch; n 3 gives 3 and 2 links, n 1 gives 1 and 2.
        /// </summary>
        private static void AwStream(AwCut c, string ch, int n, float w, float seg, float pitch = 55f, float step = -9f, string tip = null)
        {
            c.Chain(ch, -0.11f, 0.72f, -0.32f, w, 0.035f, seg, n, pitch, step, -9f, 0.94f, 0f, tip);
            c.Chain(ch, 0.10f, 0.70f, -0.32f, w * 0.9f, 0.035f, seg * 0.9f, Mathf.Max(2, n - 1), pitch + 14f, step, 8f, 0.94f, 0f, tip);
        }
        private static void AwCape(AwCut c, string ch, float w, float len, int n, float grow = 0.07f, float pitch = 6f, float step = 5f, string hem = null)
        {
            // Link length len / n makes the n links add up to len.
            c.Chain(ch, 0f, 0.640f, -0.27f, w, 0.040f, len / n, n, pitch, step, 0f, 1f, grow, hem);
        }
        private static void AwTails(AwCut c, string ch, float y, float len, int n, float w = 0.33f, float tailCurl = 5f, float tailSpread = 5f, string ribbonColor = null)
        {
            // The tails mirror at x ±0.175 with opposite side angles, hanging just behind the
            // jacket's back panel at -0.225.
            c.Chain(ch, 0.175f, y, -0.262f, w, 0.035f, len / n, n, tailCurl, tailSpread, 3f, 1f, 0.02f, ribbonColor);
            c.Chain(ch, -0.175f, y, -0.262f, w, 0.035f, len / n, n, tailCurl, tailSpread, -3f, 1f, 0.02f, ribbonColor);
        }
        private static void AwBell(AwCut c, string ch, float len, float flare = 0.12f, string cuff = null)
        {
            // A narrow wrist flaring towards the hand, the last segment optionally in the cuff material.
            float y = 0.07f; float seg = len / 3f;
            // Segments step down from y 0.07 by len/3 and widen by flare/2 each, so flare 0.12
            // gives widths 0.33, 0.39, 0.45. A height of 1.03 * seg overlaps neighbours slightly,
            // and depth is width plus 0.04.
            for (int i = 0; i < 3; i++)
            {
                float w = 0.330f + flare * i * 0.5f;
                c.B(i == 2 && cuff != null ? cuff : ch, 0.015f, y - seg * 0.5f, 0.012f, w, seg * 1.03f, w + 0.04f);
                y -= seg;
            }
        }
        private static void AwCap(AwCut c, string ch, float len = 0.20f, string edge = null)
        {
            // The top edge sits at y 0.07 like AwBell's; the optional edge band is centred on the
            // cap's lower edge and 0.03 wider on both axes.
            c.B(ch, 0.015f, 0.07f - len * 0.5f, 0.012f, 0.340f, len, 0.380f);
            if (edge != null) c.B(edge, 0.015f, 0.07f - len, 0.012f, 0.370f, 0.070f, 0.410f);
        }
        private static void AwSkirtBell(AwCut c, string ch, float y0, float y1, int tiers, float flare, float open = 16f, float span = 180f, string hem = null)
        {
            // Tapered robe: the waist widens gradually to a bell hem by stacked short frusta,
            // so the slope reads at every angle of the turn.
            float hgt = (y0 - y1) / tiers;
            // Example: flare 0.12 over 3 tiers of height 0.1 widens 0.04 per tier, and atan2(0.04,
            // 0.1) is about 21.8 degrees, so tp is about -21.8.
            float tp = -Mathf.Atan2(flare / tiers, hgt) * Mathf.Rad2Deg; // lean AWAY the wider tier below
            for (int i = 0; i < tiers; i++)
            {
                // n is the tier's mid fraction (1/6, 1/2, 5/6 for 3 tiers), so radii grow towards
                // 0.47 + flare. Heights of 1.08 * hgt overlap the tiers, and y0 must exceed y1 for
                // hgt to be positive.
                float n = (i + 0.5f) / tiers;
                c.ArcH(i == tiers - 1 && hem != null ? hem : ch, y0 - hgt * (i + 0.5f), 0.035f,
                    0.47f + flare * n, 0.42f + flare * n, open, span, 12, hgt * 1.08f, 0.040f, tp);
            }
        }
        private static void AwHemFlames(AwCut c, string ch, float y, float r, float open, float h = 0.17f, float span = 180f)
        {
            // Hem flames: a tongue every 30deg along the hem, skipping the opening and beyond the span,
            // alternating tall and short.
            for (int i = 0; i < 12; i++)
            {
                // Longitudes run 15, 45 ... 165, then wrap to -165 ... -15, so no tongue sits at
                // 0, the front where cos is 1. With open 16 only the ±15 tongues drop, and span
                // 180 keeps all the rest.
                float lon = i * 30f + 15f; if (lon > 180f) lon -= 360f;
                if (Mathf.Abs(lon) < open || Mathf.Abs(lon) > span) continue;
                float a = lon * Mathf.Deg2Rad;
                // Even indices get full height h and odd ones 0.65 h; tongues sit 0.05 outside r
                // sideways but 0.02 inside it front to back.
                c.Pr(ch, Mathf.Sin(a) * (r + 0.05f), y, 0.035f + Mathf.Cos(a) * (r - 0.02f), 0.085f,
                    0f, i % 2 == 0 ? h : h * 0.65f, 4, 0f, lon);
            }
        }
        private static void AwTrunk(AwCut c, string ch)
        {
            // Wraps at y -0.2 around the same z centre 0.035 used by the skirt and sash.
            c.Wrap(ch, -0.200f, 0.035f, 0.385f, 0.30f, 0.52f, 0.040f);
        }

        private static void AwPants(AwCut c, string ch, int cut = 0, string band = null)
        {
            // Any cut other than 0 or 1, negatives included, takes the three-tier path.
            if (cut == 0)
                c.B(ch, 0f, -0.31f, 0, 0.300f, 0.620f, 0.320f);
            else if (cut == 1)
            {
                c.B(ch, 0f, -0.22f, 0, 0.360f, 0.460f, 0.380f);
                c.B(ch, 0f, -0.50f, 0, 0.320f, 0.140f, 0.340f);
                // The band at -0.60 falls back to ch when no band material is given.
                c.B(band ?? ch, 0f, -0.60f, 0, 0.290f, 0.080f, 0.310f);
            }
            else
            {
                for (int i = 0; i < 3; i++)
                {
                    // Tiers centred at -0.11, -0.33, -0.55 widen from 0.33 to 0.45; the "shade"
                    // name is fixed, so the palette in use needs that key.
                    c.B(ch, 0f, -0.11f - 0.22f * i, 0, 0.330f + 0.060f * i, 0.23f, 0.350f + 0.070f * i);
                }
                c.P2("shade", 0.08f, -0.360f, 0.23f, 0.035f, 0.560f, 0.030f, -6f);
            }
        }
        private static void AwSash(AwCut c, string ch, float h = 0.120f, float ends = 0.30f, float side = -1f)
        {
            c.Wrap(ch, 0.040f, 0.035f, 0.385f, 0.30f, h, 0.050f);       // the belt proper, a touch above centre
            if (ends <= 0f) return;                                     // open robe: no tied ends to hang
            // side -1 puts the 45-degree knot and its hanging ends on negative x, and +1 mirrors
            // them.
            c.B(ch, 0.17f * side, 0.04f, 0.375f, 0.13f, 0.13f, 0.070f, 0, 0, 45f);
            // Two ends of 2 links each, 0.5 and 0.62 of ends long, angled away from each other.
            c.Chain(ch, 0.22f * side, 0f, 0.385f, 0.085f, 0.030f, ends * 0.5f, 2, -4f, -6f, 6f * side, 0.9f, 0, null, 0f);
            c.Chain(ch, 0.12f * side, 0f, 0.390f, 0.080f, 0.030f, ends * 0.62f, 2, -8f, -6f, -5f * side, 0.9f, 0);
        }
        private static void AwKiRibbons(AwCut c, int pairs, float len)
        {
            // Each pair of glowing ribbons streams from either shoulder, anchored behind the back plane;
            // at most two pairs, the outer one lifted further out.
            pairs = Mathf.Min(pairs, 2);
            // Halving len before splitting into 2 links makes each ribbon len/2 long in total: len
            // 0.8 gives two links of 0.2.
            len *= 0.5f;
            for (int k = 0; k < pairs; k++)
            {
                // Pair 0: x ±0.24, lift 24, y 0.50, width 0.30 in "glow"; pair 1: x ±0.38, lift
                // 46, y 0.40, width 0.25 in "glow2". Zero or negative pairs add nothing.
                float side = 0.240f + k * 0.140f; float lift = 24f + k * 22f; float baseY = 0.50f - k * 0.100f;
                float w = 0.30f - k * 0.05f;
                c.Chain(k % 2 == 0 ? "glow" : "glow2", side, baseY, -0.30f, w, 0.060f, len / 2f, 2, 132f + k * 10f, 20f, lift, 0.6f);
                c.Chain(k % 2 == 0 ? "glow" : "glow2", -side, baseY, -0.30f, w, 0.060f, len / 2f, 2, 132f + k * 10f, 20f, -lift, 0.6f);
            }
        }
        private static void AwDisc(AwCut f, int kind, float r, bool inner = false)
        {
            // Sets the cut's placement before adding parts: centred behind the figure at y 0.82, z
            // -0.50, turned 90 degrees about x; kind 1 gets spin 0 and other kinds 12.
            f.pos = new Vector3(0f, 0.82f, -0.50f); f.rot = new Vector3(90f, 0f, 0f); f.spin = kind == 1 ? 0f : 12f;
            f.ArcH("glow", 0f, 0f, r, r, 0f, 180f, 12, 0.060f, 0.130f);  // ring
            // Kind 0 uses all twelve 30-degree positions, kinds 1 and 2 only the six even ones,
            // and any other kind adds nothing beyond the ring. The star points at 0, 120 and 240
            // degrees are white and the other three glow2.
            for (int i = 0; i < 12; i++)
            {
                float d = i * 30f, a = d * Mathf.Deg2Rad;
                if (kind == 0) // rings: chevron plates on the ring
                    f.Pr(i % 2 == 0 ? "glow" : "glow2", Mathf.Sin(a) * (r + 0.05f), 0, Mathf.Cos(a) * (r + 0.05f),
                        0.09f, 0f, i % 2 == 0 ? 0.3f : 0.18f, 4, 90f, d);
                else if (kind == 2 && i % 2 == 0) // flame: leaf flames
                    f.Bq("glow2", new Vector3(Mathf.Sin(a) * (r + 0.1f), 0, Mathf.Cos(a) * (r + 0.1f)),
                        new Vector3(0.16f, 0.05f, 0.16f), Quaternion.Euler(0, d + 45f, 0));
                else if (kind == 1 && i % 2 == 0) // star: points
                    f.Bq(i % 4 == 0 ? "white" : "glow2", new Vector3(Mathf.Sin(a) * (r + 0.16f), 0, Mathf.Cos(a) * (r + 0.16f)),
                        new Vector3(0.13f, 0.04f, 0.26f), Quaternion.Euler(0, d, 0));
            }
            // The optional inner ring is 62 percent of r, in glow2.
            if (inner) f.ArcH("glow2", 0f, 0, r * 0.62f, r * 0.62f, 0f, 180f, 12, 0.05f, 0.05f);
        }

    }
}
