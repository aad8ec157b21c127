/*
 * Builds the Ascended costume ornaments for the helm, shoulders, chest, hips and weapon by adding
 * boxes and Crystal20 shapes to an Orn. The ornament methods read shared static state:
 * ascOrganic20 picks the material set, asc20 picks the class branch and ascTier20 adds pieces and
 * scales sizes. The helpers below measure the outfit's meshes in the container's local space.
 * UpperBounds feeds LocalBounds' result into SliceBounds, and the static ornament collections are
 * emptied through ClearOrnaments and counted through OrnamentCacheCount.
 */
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// Runtime reference silhouettes, procedurally extracted from the Archeum character sheet.
    /// The gold breastplate, crystal detailing, crest, belt and tiny panel seams stay on the painted
    /// SkinnedMeshRenderer material so UI colour changes still read cleanly.
    /// </summary>
    public static partial class ReferenceCharacterArt
    {
        // ——— 20th-anniversary Ascended ornaments (crystal/geometry regions of the
        // costume art). Worn over the base outfit like the sigil, with
        // crystal/gold accents where they belong.
        static void CrystalRing20(Orn o, Vector3 center, float r, int n, float h, float w)
        {
            // Places n crystals evenly on a horizontal circle of radius r around center; n of zero
            // or less adds nothing.
            for (int i = 0; i < n; i++)
            {
                // The half-step offset keeps the crystals off the axes: for n = 4 the angles are
                // 45°, 135°, 225° and 315°, so no crystal sits dead front or dead side.
                float t = (i + 0.5f) * Mathf.PI * 2f / n;
                // Cos and sin go into x and z, so the ring lies in the XZ plane at center's
                // height, and every crystal is unrotated.
                Crystal20(o, center + new Vector3(Mathf.Cos(t) * r, 0f, Mathf.Sin(t) * r),
                    Vector3.zero, h, w);
            }
        }
        /// <summary>
        /// Adds the crown for the current class and tier. The anchors are top, hw, zc, front, back
        /// and brow; hat switches to the alternate layout, which lowers the crown, fixes its width
        /// and drops the front brow bands.
        /// </summary>
        static void HelmAsc20(Orn o, float top, float hw, float zc, float front, float back, float brow, bool hat)
        {
            // ascOrganic20 chooses between two sets of three material strings, and the same
            // selection is repeated in ChestAsc20 and ShoulderAsc20.
            int goldM = o.T(ascOrganic20 ? "era_bone" : Ivory20);
            int tealM = o.T(ascOrganic20 ? "#trim" : Gold20), darkM = o.T(ascOrganic20 ? "#hard" : Dark20);
            // Tier tests below are t >= 1, 2 or 3, so values above 3 add nothing beyond tier 3
            // except larger rise-scaled sizes.
            int t = ascTier20;
            // With a hat the crown base drops 0.05 below top.
            float crown = hat ? top - 0.05f : top;
            // Half-width used for crown spacing: 0.3 with a hat, otherwise hw capped at 0.34 (hw
            // 0.4 gives 0.34, hw 0.25 stays 0.25).
            float eyeHalf = hat ? 0.3f : Mathf.Min(hw, 0.34f);
            // Height multiplier from tier: tier 0 gives 1.0, tier 3 gives 1.36.
            float rise = 1f + t * 0.12f;
            // brow fillets: the teal band (clothed heads only)
            if (!hat)
            {
                // Wide lower band just below top; its width is 1.7 × eyeHalf.
                o.Box(tealM, new Vector3(0, top - 0.035f, front + 0.012f),
                    new Vector3(eyeHalf * 1.7f, 0.06f, 0.045f));
                // Narrow upper band, 0.6 × eyeHalf wide, overlapping the lower one at the centre
                // line.
                o.Box(tealM, new Vector3(0, top + 0.02f, front + 0.012f),
                    new Vector3(eyeHalf * 0.6f, 0.07f, 0.045f));
            }
            // A small box turned 45° about z uses the literal material index 3. It goes on the
            // brow for clothed heads, and with a hat it sits at the crown line pushed 0.2 forward
            // of zc.
            o.Box(3, new Vector3(0, hat ? crown - 0.02f : top + 0.01f, (hat ? zc + 0.2f : front) + 0.04f),
                new Vector3(0.09f, 0.09f, 0.03f), new Vector3(0, 0, 45));
            // per-class crown language, dressed in that class's own identity
            // colours and base materials; tier raises the crown and adds
            // crystal rings above it.
            switch (asc20)
            {
                // Hero branch: each side gets a four-box stack that steps outward and up, then
                // three crystals and up to two tier rings.
                case 0: // HERO — a gold-plated crown with raised teal jewels
                {
                    // s takes only -1 and +1, mirroring each stack across x = 0.
                    for (int s = -1; s <= 1; s += 2)
                    {
                        Vector3 pl = new Vector3(s * eyeHalf * 0.86f, crown - 0.06f, zc - 0.02f);
                        o.Box(darkM, pl + new Vector3(s*0.05f, 0.05f, 0), new Vector3(0.13f, 0.13f, 0.13f));
                        o.Box(darkM, pl + new Vector3(s*0.13f, 0.15f, 0), new Vector3(0.11f, 0.13f, 0.11f));
                        // Only the top two boxes scale with rise, so higher tiers lift the tips
                        // without moving the base of the stack.
                        o.Box(darkM, pl + new Vector3(s*0.17f, 0.26f*rise, 0), new Vector3(0.09f, 0.12f*rise, 0.09f));
                        o.Box(tealM, pl + new Vector3(s*0.17f, 0.345f*rise, 0), new Vector3(0.07f, 0.07f, 0.07f));
                    }
                    // Central crystal, 0.34 × rise tall and unrotated.
                    Crystal20(o, new Vector3(0, crown, zc), Vector3.zero, 0.34f*rise, 0.15f);
                    // Flanking crystals rolled by -s × 22.5°, so the pair mirrors each other
                    // across the centre.
                    for (int s = -1; s <= 1; s += 2)
                        Crystal20(o, new Vector3(s * eyeHalf * 0.42f, crown, zc),
                            new Vector3(0f, 0f, -s * 22.5f), 0.2f * rise, 0.1f);
                    // Tier 2 adds a six-crystal ring 0.52 × rise above the crown. Tier 3 adds a
                    // smaller four-crystal ring higher still, at 0.78 × rise and 0.55 × eyeHalf
                    // radius.
                    if (t >= 2)
                        CrystalRing20(o, new Vector3(0, crown + 0.52f * rise, zc), eyeHalf * 0.95f, 6, 0.2f, 0.1f);
                    if (t >= 3) CrystalRing20(o, new Vector3(0, crown + 0.78f * rise, zc), eyeHalf * 0.55f, 4, 0.16f, 0.09f);
                    break;
                }
                // Archer branch: each side gets a stack of seven goldM boxes plus tier extras,
                // then a row of three crystals.
                case 1: // ARCHER — diamond crown of pearl hornlets
                {
                    for (int s = -1; s <= 1; s += 2)
                    {
                        Vector3 pl = new Vector3(s * eyeHalf * 0.8f, crown - 0.04f, zc - 0.03f);
                        o.Box(goldM, pl + new Vector3(s*0.04f, 0.06f, 0), new Vector3(0.1f, 0.14f, 0.1f));
                        o.Box(goldM, pl + new Vector3(s*0.11f, 0.17f, 0), new Vector3(0.09f, 0.13f, 0.09f));
                        o.Box(goldM, pl + new Vector3(s*0.19f, 0.26f, 0), new Vector3(0.09f, 0.1f, 0.09f));
                        // Only this box scales with rise; the others keep fixed heights.
                        o.Box(goldM, pl + new Vector3(s*0.19f, 0.36f*rise, 0), new Vector3(0.07f, 0.12f*rise, 0.07f));
                        o.Box(goldM, pl + new Vector3(s*0.04f, 0.22f, 0), new Vector3(0.07f, 0.14f, 0.07f));
                        o.Box(goldM, pl + new Vector3(s*0.28f, 0.2f, 0), new Vector3(0.1f, 0.07f, 0.07f));
                        // Tier 2 adds one more side box beside the top of each stack.
                        if (t >= 2) o.Box(goldM, pl + new Vector3(s * 0.29f, 0.34f, 0f),
                            new Vector3(0.1f, 0.07f, 0.07f));
                        // From tier 1, a small box on material index 3, turned 45°, caps each
                        // stack at 0.45 × rise.
                        if (t >= 1)
                            o.Box(3, pl + new Vector3(s * 0.19f, 0.45f * rise, 0f),
                                new Vector3(0.06f, 0.06f, 0.06f), new Vector3(0, 0, 45));
                    }
                    // s runs -1, 0 and 1 here, giving three crystals with the centre one taller
                    // (0.22 against 0.15, before rise).
                    for (int s = -1; s <= 1; s++)
                        Crystal20(o, new Vector3(s * eyeHalf * 0.45f, crown - 0.01f, zc + 0.05f), Vector3.zero,
                            (s == 0 ? 0.22f : 0.15f) * rise, 0.1f);
                    if (t >= 2)
                        CrystalRing20(o, new Vector3(0, crown + 0.62f * rise, zc), eyeHalf * 0.95f, t >= 3 ? 8 : 6, 0.18f, 0.09f);
                    break;
                }
                // Wizard branch: a vertical halo in the XY plane behind the head (z = back -
                // 0.05), centred above the crown.
                default: // WIZARD — orbital crown: a graduated halo of emerald spires
                {
                    // Halo radius h0 grows with width and tier, and its centre sits 0.55 × h0
                    // above crown. For example, eyeHalf 0.34 at rise 1 gives h0 ≈ 0.408 and cy ≈
                    // crown + 0.224.
                    float h0 = eyeHalf * 1.2f * rise, cy = crown + h0 * 0.55f;
                    // Four spikes below tier 2, eight from tier 2; the band always has 16
                    // segments.
                    int spikes = t >= 2 ? 8 : 4, segs = 16;
                    for (int k = 0; k < segs; k++) // full base band ring
                    {
                        // th goes round the full circle in 22.5° steps.
                        float th = k * Mathf.PI * 2f / segs;
                        // Each segment is the arc length 2π·h0/16 stretched by 1.15, so neighbours
                        // overlap and leave no gaps. It is rolled th + 90° so its long side
                        // follows the circle's tangent.
                        o.Box(tealM, new Vector3(Mathf.Cos(th) * h0, cy + Mathf.Sin(th) * h0, back - 0.05f),
                            new Vector3(Mathf.PI * 2f * h0 / segs * 1.15f, 0.075f, 0.05f),
                            new Vector3(0f, 0f, th * Mathf.Rad2Deg + 90f));
                    }
                    // Spike angles are s × 360 / spikes measured from straight up.
                    for (int s = 0; s < spikes; s++)
                    {
                        // With 4 spikes the angles are 0, 90, 180 and 270, and 180 is skipped,
                        // leaving 3. With 8 spikes, 135, 180 and 225 are skipped, leaving 5.
                        if (s * 360f / spikes > 100f && s * 360f / spikes < 260f) continue; // behind the head
                        float sign = s * 360f / spikes;
                        // Rotating Vector3.up by the angle about z gives the outward direction.
                        // Spikes sit 0.09 beyond the band radius.
                        Vector3 dir = Quaternion.Euler(0f, 0f, sign) * Vector3.up;
                        // Only the top spike (angle 0) is enlarged and uses material index 3.
                        bool main = s == 0;
                        o.Box(main ? 3 : tealM, new Vector3(dir.x * (h0 + 0.09f), cy + dir.y * (h0 + 0.09f), back - 0.05f),
                            main ? new Vector3(0.13f, 0.13f, 0.05f) : new Vector3(0.1f, 0.1f, 0.05f), new Vector3(0, 0, 45));
                    }
                    // tier 3: the spires carry a thin charged ring on the inner side
                    if (t >= 3)
                        for (int k = 0; k < PDark; k++)
                        {
                            // The inner ring is drawn at 0.62 × h0 and slightly further back (back
                            // - 0.08) than the band; its segment count and spacing come from
                            // PDark.
                            float th = k * Mathf.PI * 2f / PDark;
                            // Segments are rolled th + 90° like the band, so each lies along the
                            // tangent.
                            o.Box(o.T("#energy:#glow"), new Vector3(Mathf.Cos(th) * h0 * 0.62f, cy + Mathf.Sin(th) * h0 * 0.62f, back - 0.08f),
                                new Vector3(0.07f, 0.04f, 0.03f), new Vector3(0, 0, th * Mathf.Rad2Deg + 90f));
                        }
                    // brow fillets both sides (front faces), to make the crown unmistakable
                    if (!hat)
                        for (int s = -1; s <= 1; s += 2)
                            for (int k = 0; k < 3; k++)
                                o.Box(tealM, new Vector3(s * (eyeHalf + 0.04f + k * 0.05f), brow + 0.06f + k * 0.09f, zc - 0.02f - k * 0.03f),
                                    new Vector3(0.06f, 0.16f - k * 0.02f, 0.2f - k * 0.04f));
                    // Any asc20 value other than 0 or 1 lands in this wizard branch.
                    break;
                }
            }
        }
        /// <summary>
        /// Adds one pauldron at (x, y, zc). W and D are width and depth limits that are capped
        /// before use, and the class and tier choose the pieces.
        /// </summary>
        static void ShoulderAsc20(Orn o, float x, float y, float zc, float W, float D)
        {
            int goldM = o.T(ascOrganic20 ? "era_bone" : Ivory20);
            int tealM = o.T(ascOrganic20 ? "#trim" : Gold20), darkM = o.T(ascOrganic20 ? "#hard" : Dark20);
            int furM = o.T(Fur20);
            int t = ascTier20;
            // Caps width at 0.28 and depth at 0.3, so wide bodies don't produce oversized
            // pauldrons.
            W = Mathf.Min(W, 0.28f); D = Mathf.Min(D, 0.3f);
            // Rescales x by 0.62 / 0.32 ≈ 1.94: an x of 0.32 becomes 0.62 and 0.16 becomes 0.31,
            // pushing the pauldron outward.
            x = x / 0.32f * 0.62f;
            // per-class pauldron language — hero: crystal plates and
            // a pointed crest; archer: lamellar bracers with a crystal boss;
            // wizard: a shaped aurelian mantle of teal panels fanning out from the
            // edge.
            switch (asc20)
            {
                // Hero: a stack of three plates, an outer strip from tier 1 and two or three
                // crystals.
                case 0:
                    o.Box(darkM, new Vector3(x, y, zc), new Vector3(W + 0.04f, 0.1f, D + 0.04f));
                    o.Box(tealM, new Vector3(x, y + 0.065f, zc), new Vector3(W - 0.02f, 0.04f, D - 0.02f));
                    o.Box(darkM, new Vector3(x-W*0.12f, y+0.12f, zc), new Vector3(W*0.6f, 0.08f, D*0.7f));
                    // The strip sits at x + W/2 + 0.02, on the +x edge of the plate.
                    if (t >= 1) o.Box(tealM, new Vector3(x + W * 0.5f + 0.02f, y - 0.05f, zc), new Vector3(0.05f, 0.14f, D * 0.8f));
                    // The main crystal leans 22.5° and grows by 0.03 per tier; the z-tilted
                    // crystal is mirrored on the +z side only from tier 2.
                    Crystal20(o, new Vector3(x-W*0.22f, y+0.13f, zc), new Vector3(0, 0, 22.5f), 0.28f + t * 0.03f, 0.13f);
                    Crystal20(o, new Vector3(x, y+0.1f, zc-D*0.2f), new Vector3(-22.5f, 0, 0), 0.18f, 0.1f);
                    if (t >= 2) Crystal20(o, new Vector3(x, y+0.1f, zc+D*0.2f), new Vector3(22.5f, 0, 0), 0.18f, 0.1f);
                    break;
                // Archer: three stacked furM slabs that narrow upward, strips on three edges, and
                // a crystal boss.
                case 1:
                    o.Box(furM, new Vector3(x, y + 0.01f, zc), new Vector3(W + 0.08f, 0.1f, D + 0.08f));
                    o.Box(furM, new Vector3(x-W*0.06f, y+0.1f, zc), new Vector3(W*0.86f, 0.09f, D*0.9f));
                    o.Box(furM, new Vector3(x-W*0.12f, y+0.18f, zc), new Vector3(W*0.6f, 0.07f, D*0.62f));
                    // s = -1, 0 and 1 give three strips per edge. The middle strip is 0.12 tall
                    // and the outer two are 0.09.
                    for (int s = -1; s <= 1; s++)
                    { // lamellar bracer strips down the plate
                        o.Box(furM, new Vector3(x - W * 0.5f - 0.03f, y - 0.07f, zc + s * D * 0.34f),
                            new Vector3(0.08f, 0.12f - Mathf.Abs(s) * 0.03f, 0.09f));
                        o.Box(furM, new Vector3(x + s * W * 0.32f, y - 0.07f, zc + D * 0.5f + 0.04f),
                            new Vector3(0.09f, 0.12f - Mathf.Abs(s) * 0.03f, 0.07f));
                        o.Box(furM, new Vector3(x + s * W * 0.32f, y - 0.07f, zc - D * 0.5f - 0.04f),
                            new Vector3(0.09f, 0.12f - Mathf.Abs(s) * 0.03f, 0.07f));
                    }
                    Crystal20(o, new Vector3(x-W*0.12f, y+0.2f, zc), Vector3.zero, 0.16f + t * 0.03f, 0.1f);
                    // Tier 2 adds two smaller crystals at ±0.26 D, tilted ±22.5° about x, away
                    // from the centre.
                    if (t >= 2) for (int s = -1; s <= 1; s += 2)
                        Crystal20(o, new Vector3(x - W * 0.12f, y + 0.16f, zc + s * D * 0.26f),
                            new Vector3(s * 22.5f, 0f, 0f), 0.12f, 0.08f);
                    break;
                default: // wizard — aurelian shoulder knots with teal panel collars
                    o.Box(tealM, new Vector3(x, y, zc), new Vector3(W + 0.04f, 0.09f, D + 0.04f));
                    o.Box(goldM, new Vector3(x, y + 0.06f, zc), new Vector3(W - 0.04f, 0.04f, D - 0.04f));
                    // Three collar panels, four from tier 2.
                    int panels = 3 + (t >= 2 ? 1 : 0);
                    for (int k = 0; k < panels; k++) // layered collar panels, out across the shoulder
                    {
                        // Panels fan upward from 22.5° in 22.5° steps: 22.5°, 45°, 67.5°, then 90°
                        // when there are four.
                        float ang = 22.5f + k * 22.5f;
                        Vector3 dir = Quaternion.Euler(0, 0, ang) * Vector3.right;
                        // Length shrinks with k and grows with tier. At tier 2, panel 0 is 0.34
                        // and panel 3 is 0.235.
                        float len = 0.3f - k * 0.035f + t * 0.02f;
                        // Offsetting the centre by half the length along dir puts each panel's
                        // inner end at the common pivot. Even k uses tealM and odd k goldM, and
                        // depth narrows to 0.48 D by panel 3.
                        o.Box(k % 2 == 0 ? tealM : goldM, new Vector3(x - W * 0.1f, y + 0.08f, zc - k * 0.035f) + dir * (len * 0.5f),
                            new Vector3(len, 0.075f, D * (0.9f - k * 0.14f)), new Vector3(0, 0, ang));
                    }
                    // A small box on material index 3, turned 45°, on the +z face of the pauldron.
                    o.Box(3, new Vector3(x + W * 0.12f, y + 0.02f, zc + D * 0.5f + 0.03f),
                        new Vector3(0.08f, 0.08f, 0.025f), new Vector3(0, 0, 45));
                    break;
            }
        }
        /// <summary>
        /// Adds a front brooch and epaulet prongs for every class, then a class-specific piece near
        /// the back plane.
        /// </summary>
        static void ChestAsc20(Orn o, float top, float hw, float front, float back, bool hasCape)
        {
            int goldM = o.T(ascOrganic20 ? "era_bone" : Ivory20);
            int tealM = o.T(ascOrganic20 ? "#trim" : Gold20), darkM = o.T(ascOrganic20 ? "#hard" : Dark20);
            int t = ascTier20;
            // The brooch centre sits 0.23 below top, and its size grows 0.012 per tier (0.15 at
            // tier 0, 0.186 at tier 3).
            float cy = top - 0.23f, sz = 0.15f + t * 0.012f;
            // tiered brooch: gold diamond mounting reaching wider every tier, and
            // the charged crystal humming at the centre.
            o.Box(tealM, new Vector3(0, cy, front + 0.012f), new Vector3(sz + 0.09f, sz + 0.09f, 0.04f), new Vector3(0, 0, 45));
            o.Box(o.T("#energy:#glow"), new Vector3(0, cy, front + 0.04f), new Vector3(sz, sz, 0.04f), new Vector3(0, 0, 45));
            for (int s = -1; s <= 1; s += 2)
            { // mounting prongs spring out along the epaulets
                // Prongs centred at ±hw/2 and tilted ∓22.5°, mirroring each other; from tier 1 a
                // shorter pair below the brooch tilts the other way.
                o.Box(tealM, new Vector3(s * hw * 0.5f, top - 0.07f, front + 0.01f),
                    new Vector3(hw * 0.95f, 0.07f, 0.05f), new Vector3(0, 0, -s * 22.5f));
                if (t >= 1)
                    o.Box(tealM, new Vector3(s * hw * 0.62f, cy - 0.12f, front + 0.008f),
                        new Vector3(hw * 0.5f, 0.05f, 0.04f), new Vector3(0, 0, s * 22.5f));
            }
            switch (asc20)
            {
                case 0: // hero — crystal lozenges down a gold plastron
                {
                    // Three crystals below tier 2, five from tier 2.
                    int half = t >= 2 ? 2 : 1;
                    for (int k = -half; k <= half; k++)
                        Crystal20(o, new Vector3(k * 0.15f, top - 0.1f, back - 0.09f),
                            new Vector3(-22.5f, 0, -k * (half == 2 ? 33.75f : 45f)),
                            (k == 0 ? 0.5f : 0.42f - Mathf.Abs(k) * 0.04f) + t * 0.03f, 0.14f);
                    break;
                }
                case 1: // archer — pearl quiver ridge with hanging teardrops
                    // Archer: three furM slabs that narrow downward, three small drops at the
                    // bottom, and from tier 2 three crystals along the top.
                    o.Box(o.T(Fur20), new Vector3(0, top, back - 0.03f), new Vector3(hw * 2f + 0.1f, 0.16f, 0.14f));
                    o.Box(o.T(Fur20), new Vector3(0, top - 0.14f, back - 0.06f), new Vector3(hw * 1.5f, 0.14f, 0.1f));
                    for (int k = -1; k <= 1; k++) o.Box(o.T(Fur20), new Vector3(k * hw * 0.6f, top - 0.26f, back - 0.07f),
                        new Vector3(0.12f, 0.1f, 0.08f));
                    if (t >= 2) for (int s = -1; s <= 1; s++)
                        Crystal20(o, new Vector3(s * 0.17f, top + 0.04f, back - 0.08f),
                            new Vector3(-22.5f, 0f, -s * 22.5f), s == 0 ? 0.36f : 0.28f, 0.12f);
                    break;
                default: // wizard — chest-side collars, one stacked tier each rank
                {
                    // One rank of collars, two at tier 3.
                    for (int rank = 0; rank < (t >= 3 ? 2 : 1); rank++)
                        for (int sgn = -1; sgn <= 1; sgn += 2)
                        {
                            // Rank 0 gets a fourth blade from tier 2; rank 1 always has three.
                            int n = 3 + (rank == 0 && t >= 2 ? 1 : 0);
                            for (int k = 0; k < n; k++)
                            {
                                // Blade angles start at 45° for rank 0 and 90° for rank 1,
                                // stepping 22.5°, with sgn mirroring the two sides.
                                float ang = sgn * ((rank == 0 ? 45f : 90f) + k * 22.5f);
                                Vector3 baseP = new Vector3(sgn * 0.12f, top - 0.08f - k * 0.07f - rank * 0.2f,
                                    back - 0.08f - k * 0.015f - rank * 0.03f);
                                // dir uses the same -ang roll as the box, so the box's long y side
                                // lines up with dir. Shifting the centre by len/2 puts the blade's
                                // root at baseP.
                                Vector3 dir = Quaternion.Euler(0f, 0f, -ang) * Vector3.up;
                                // Blade length shrinks with k and grows with tier, and rank 1 is
                                // scaled by 0.7. For example, tier 3, rank 1, k = 0 gives (0.52 +
                                // 0.09) × 0.7 ≈ 0.427.
                                float len = (0.52f - k * 0.08f + t * 0.03f) * (rank == 0 ? 1f : 0.7f);
                                o.Box(k % 2 == 1 ? goldM : tealM, baseP + dir * (len * 0.5f),
                                    new Vector3(0.13f, len, 0.05f), new Vector3(0f, 0f, -ang));
                            }
                        }
                    break;
                }
            }
        }
        /// <summary>
        /// Places a front panel and side plaques from the hip bounds b alone; it reads no class or
        /// tier.
        /// </summary>
        static void HipAsc20(Orn o, Bounds b)
        {
            // goldM here takes the same choice that the other methods name tealM.
            int goldM = o.T(ascOrganic20 ? "#trim" : Gold20);
            int clothM = o.T(Cloth20);
            float top = b.max.y, rx = b.extents.x, front = b.max.z;
            float zc = b.center.z;
            // The panel group is anchored 0.2 below the top of the bounds and 0.01 in front of its
            // front face.
            Vector3 p = new Vector3(0f, top - 0.2f, front + 0.01f);
            o.Box(clothM, p + new Vector3(0, -0.05f, 0), new Vector3(0.2f, 0.36f, 0.03f)); // kilt panel
            o.Box(goldM, p + new Vector3(0, 0.13f, 0.012f), new Vector3(0.24f, 0.05f, 0.03f)); // mounting bar
            o.Box(goldM, p + new Vector3(0, -0.22f, 0.008f), new Vector3(0.2f, 0.04f, 0.035f)); // hem slat
            o.Box(3, p + new Vector3(0, -0.06f, 0.02f), new Vector3(0.09f, 0.09f, 0.012f), new Vector3(0,0,45)); // crystal seam
            for (int s = -1; s <= 1; s += 2)
            { // decorative side plaques (detailed-panel revision)
                // Plaques sit at ±rx, the half-width of b, so they follow the hip width; the lower
                // pair stands 0.015 further out.
                o.Box(goldM, new Vector3(s * (rx - 0.005f), top - 0.14f, zc), new Vector3(0.06f, 0.12f, 0.24f));
                o.Box(goldM, new Vector3(s * (rx + 0.01f), top - 0.25f, zc), new Vector3(0.06f, 0.12f, 0.2f));
            }
        }
        /// <summary>
        /// Adds weapon-head ornaments. The staff is anchored on b's top, the bow uses fixed offsets
        /// from the origin, and the sword uses b's width and near-z extent.
        /// </summary>
        static void WeaponAsc20(Orn o, Bounds b, WeaponKind kind)
        {
            int goldM = o.T(ascOrganic20 ? "#trim" : Gold20);
            int t = ascTier20;
            // one language across all three weapons, like the sigil: a gold
            // mount crowned with crystals at each head; tier grows the main
            // crystals, and on the staff tier 2 adds a second crystal pair.
            if (kind == WeaponKind.Staff)
            {
                // Everything on the staff is positioned relative to the top of b.
                float cap = b.max.y; // the moulded capital rides the staff
                o.Box(goldM, new Vector3(0f, cap - 0.1f, 0f), new Vector3(0.15f, 0.07f, 0.15f));
                // The central crystal grows 0.03 per tier; side crystals are tilted ∓45° about z,
                // and from tier 2 a front and back pair is tilted about x.
                Crystal20(o, new Vector3(0f, cap - 0.04f, 0f), Vector3.zero, 0.28f + t * 0.03f, 0.13f);
                for (int s = -1; s <= 1; s += 2)
                    Crystal20(o, new Vector3(s * 0.09f, cap - 0.08f, 0f), new Vector3(0f, 0f, -s * 45f), 0.17f, 0.09f);
                if (t >= 2) for (int s = -1; s <= 1; s += 2)
                    Crystal20(o, new Vector3(0f, cap - 0.08f, s * 0.09f), new Vector3(s * 45f, 0f, 0f), 0.17f, 0.09f);
            }
            else if (kind == WeaponKind.Bow) // crystal limb tips, capping both limbs
            {
                // Bow parts don't read b at all, so limb tips always sit at y = ±0.5 regardless of
                // the bow's size.
                o.Box(goldM, Vector3.zero, new Vector3(0.13f, 0.13f, 0.14f));
                o.Box(3, new Vector3(0, 0, 0.075f), new Vector3(0.07f, 0.07f, 0.02f), new Vector3(0, 0, 45));
                for (int s = -1; s <= 1; s += 2)
                {
                    o.Box(goldM, new Vector3(0, s * 0.5f, -0.25f), new Vector3(0.09f, 0.08f, 0.09f));
                    // The lower crystal is rotated 180° about x, mirroring the upper one; tip size
                    // grows 0.02 per tier.
                    Crystal20(o, new Vector3(0, s * 0.545f, -0.27f), new Vector3(s > 0 ? 0 : 180, 0, 0), 0.16f + t * 0.02f, 0.08f);
                }
            }
            else // sword — plate with roots at the quillon hinges
            {
                // tipL lies 0.02 inside b's minimum z, and the guard half-width is b's x extent
                // capped at 0.2.
                float tipL = b.min.z + 0.02f, qx = Mathf.Min(b.extents.x, 0.2f);
                // The guard spans both quillons plus 0.06.
                o.Box(goldM, new Vector3(0, 0, 0.02f), new Vector3(qx * 2f + 0.06f, 0.075f, 0.075f));
                o.Box(3, new Vector3(0, 0.042f, 0.02f), new Vector3(0.07f, 0.012f, 0.07f), new Vector3(0, 45, 0));
                o.Box(3, new Vector3(0, -0.042f, 0.02f), new Vector3(0.07f, 0.012f, 0.07f), new Vector3(0, 45, 0));
                // One crystal at each guard end, 0.02 beyond qx, rolled -s × 90° so the pair is
                // mirrored.
                for (int s = -1; s <= 1; s += 2)
                    Crystal20(o, new Vector3(s * (qx + 0.02f), 0f, 0.02f), new Vector3(0, 0, -s * 90f),
                        0.13f + t * 0.02f, 0.08f);
                // A fixed-size crystal at tipL, rotated -90° about x.
                Crystal20(o, new Vector3(0, 0, tipL), new Vector3(-90, 0, 0), 0.12f, 0.075f);
            }
        }
        // Ornaments are surface crystal regions of the texture composition — kept as cached
        // region meshes so a tinted Arcane material could join them.
        public static void ClearOrnaments() { ornamentMeshes.Clear(); ornamentChannels.Clear(); }
        /// <summary>
        /// Number of entries currently held in ornamentMeshes.
        /// </summary>
        public static int OrnamentCacheCount { get { return ornamentMeshes.Count; } }

        // the sculpted upper portion (hood/helm) of the current outfit's taller body
        // meshes — used to scale an outfit's chest up with dome
        static Bounds UpperBounds(Transform container, float depth)
        {
            // Vertices within depth of the top of the whole outfit are kept. For example, max.y
            // 1.8 and depth 0.4 keep y ≥ 1.4; if none qualify, the full bounds come back.
            Bounds full = LocalBounds(container);
            float floor = full.max.y - depth;
            return SliceBounds(container, p => p.y >= floor, full);
        }

        // bounds of the vertices kept by a slice — fitting mesh atop the *sculpted* band
        static Bounds SliceBounds(Transform container, System.Func<Vector3, bool> keep, Bounds fallback)
        {
            // first marks whether any point has been seen, so the Bounds starts at the first point
            // rather than at default's origin.
            bool first = false; Bounds b = default(Bounds);
            Matrix4x4 worldToLocal = container.worldToLocalMatrix;
            // The true argument includes inactive children.
            foreach (var mf in container.GetComponentsInChildren<MeshFilter>(true))
            {
                // Meshes named outline or Ornament are skipped, so ornaments and outlines don't
                // feed back into the measurement.
                if (mf.sharedMesh == null || mf.name == "outline" || mf.name == "Ornament") continue;
                // Combines each mesh's local-to-world with the container's world-to-local, putting
                // every vertex in container space.
                Matrix4x4 toLocal = worldToLocal * mf.transform.localToWorldMatrix;
                // Every vertex is tested, so the result fits the kept points exactly; the cost
                // grows with vertex count.
                foreach (Vector3 v in mf.sharedMesh.vertices)
                {
                    Vector3 p = toLocal.MultiplyPoint3x4(v);
                    if (!keep(p)) continue;
                    if (!first) { b = new Bounds(p, Vector3.zero); first = true; }
                    else b.Encapsulate(p);
                }
            }
            // If keep rejects every vertex or there are no meshes, the caller's fallback is
            // returned.
            return first ? b : fallback;
        }

        // the outfit's whole-body extents in its own (skinned) local space
        static Bounds LocalBounds(Transform container)
        {
            // Same first-point seeding as SliceBounds.
            bool first = false; Bounds b = default(Bounds);
            Matrix4x4 worldToLocal = container.worldToLocalMatrix;
            foreach (var mf in container.GetComponentsInChildren<MeshFilter>(true))
            {
                // The same skip rules as SliceBounds keep the two measurements consistent.
                if (mf.sharedMesh == null || mf.name == "outline" || mf.name == "Ornament") continue;
                Bounds mb = mf.sharedMesh.bounds;
                Matrix4x4 toLocal = worldToLocal * mf.transform.localToWorldMatrix;
                // Uses only the eight corners of each mesh's own bounds, which is cheaper than
                // vertices but can be looser when a mesh is rotated.
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i choose the sign on x, y and z: i = 5 (binary 101) gives
                    // (+x, -y, +z).
                    Vector3 corner = mb.center + Vector3.Scale(mb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 p = toLocal.MultiplyPoint3x4(corner);
                    if (!first) { b = new Bounds(p, Vector3.zero); first = true; }
                    else b.Encapsulate(p);
                }
            }
            // With no usable mesh this returns default(Bounds): zero centre and zero size.
            return b;
        }

        /// <summary>
        /// Maps a Slot to its lowercase name.
        /// </summary>
        static string SlotString(Slot slot)
        {
            // Boots, Gloves, Chest, Helm and Weapon have explicit names; every other slot value
            // returns "offhand".
            switch (slot) { case Slot.Boots: return "feet"; case Slot.Gloves: return "hands"; case Slot.Chest: return "chest"; case Slot.Helm: return "head"; case Slot.Weapon: return "weapon"; default: return "offhand"; }
        }
    }
}
