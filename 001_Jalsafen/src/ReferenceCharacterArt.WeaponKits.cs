/*
 * Adds ornament pieces to weapon and helm models through an Orn builder. Each kit takes the item's
 * bounds, an era, a craft level and a design value, and stacks Box, Spike, Column, Horn, Ring and
 * Band calls in layers that unlock as craft rises, returning early once craft has nothing more to
 * add. Left/right pairs come from loops over s = -1 and +1 that flip x offsets, y offsets or
 * rotation signs. HelmKit hands whole builds to other helpers for the Lodestar era, for craft 4,
 * and for design 1 at craft 3, before its own era switch runs. Two material helpers build lantern
 * glass and flame materials and keep them in shared dictionaries keyed by colour.
 */
using UnityEngine;

namespace Jalsafen
{
    public static partial class ReferenceCharacterArt
    {
        // v picks the pommel silhouette (v % 4), the crown style (v / 4 % 3) and the
        // blade trim (v / 12 % 2); craft unlocks trim (2+) and guard detail (3+).
        private static void BladeKit(Orn o, Bounds b, Bounds blade, GearEra era, int craft, int v)
        {
            // Example: v = 17 gives silh 1 (disc pommel), crownStyle 4 % 3 = 1 (stepped crest) and
            // metalV 1 % 2 = 1 (swallow-tails). The pattern repeats every 24 values, since 4 × 3 ×
            // 2 covers each combination once. A negative v gives negative remainders in C#, so
            // silh falls to the wedge peak and crownStyle to the last else branch.
            int silh = v % 4, crownStyle = (v / 4) % 3, metalV = (v / 12) % 2;
            // z sits 0.02 above the bounds' lowest z, where the pommel shapes attach. r is the
            // half-width used to push crest and guard pieces just past the sides.
            float z = b.min.z + 0.02f, r = b.extents.x;
            switch (silh)
            {
                case 0: Charm(o, new Vector3(0, -0.03f, z), era, craft); break;
                case 1: // DISC POMMEL — tilted diamond on a shaft
                    o.Box(1, new Vector3(0, 0, z - 0.01f), new Vector3(0.055f, 0.055f, 0.055f), new Vector3(45f, 0, 45f));
                    o.Box(3, new Vector3(0, 0, z - 0.05f), new Vector3(0.032f, 0.032f, 0.032f), new Vector3(45f, 45f, 0));
                    break;
                case 2: // BANDED COLLAR — two rings graded to the grip end
                    // b.min.z * i / 3 puts the two rings at one and two thirds of the way from z =
                    // 0 to the minimum z. For example, min.z = -0.3 gives rings at -0.1 and -0.2.
                    for (int i = 1; i <= 2; i++)
                        o.Box(2, new Vector3(0, 0, b.min.z * i / 3f), new Vector3(0.07f, 0.07f, 0.028f), default);
                    break;
                default: // WEDGE PEAK
                    o.Spike(0, new Vector3(0, 0, z), new Vector3(-90, 0, 0), 0.09f, 0.045f);
                    break;
            }
            // The pommel is added at every craft level; below craft 2 nothing else is added.
            if (craft < 2) return;
            // metalV 0 places six small diamonds, three per edge, just outside the blade's top and
            // bottom y faces at its quarter, half and three-quarter z points. metalV 1 instead
            // puts six spikes on the x sides at 8, 19 and 30 percent of the blade length from its
            // min z.
            if (metalV == 0)
                for (int i = 1; i <= 3; i++)
                    for (int s = -1; s <= 1; s += 2)
                        o.Box(3, new Vector3(0, s > 0 ? blade.max.y + 0.003f : blade.min.y - 0.003f,
                            blade.min.z + blade.size.z * i / 4f), new Vector3(0.024f, 0.006f, 0.024f), new Vector3(0, 45f, 0)); // trim spine
            else
                for (int i = 0; i < 3; i++)
                    for (int s = -1; s <= 1; s += 2)
                        o.Spike(0, new Vector3(s * blade.extents.x, 0, blade.min.z + blade.size.z * (0.08f + i * 0.11f)),
                            new Vector3(0, 0, -s * 90f), 0.05f, 0.03f); // blade swallow-tails
            // In the stepped crest, horn length grows with craft: 0.14 at craft 2 and 0.16 at
            // craft 3.
            if (crownStyle == 1)
            { // STEPPED CREST — battlement pair + the sight bead
                for (int s = -1; s <= 1; s += 2)
                    o.Spike(1, new Vector3(s * (r + 0.01f), 0, 0.03f), new Vector3(-112.5f, 0, -s * 45f), 0.1f + craft * 0.02f, 0.045f);
                if (craft >= 3) o.Box(3, new Vector3(0, 0, 0.04f), new Vector3(0.035f, 0.035f, 0.02f), new Vector3(0, 0, 45f)); // the sight bead at the crest's root
            }
            else if (crownStyle == 2)
            {
                // RIM WARD — raised side edges (top/bottom plates + spurs); the grip clips between
                o.Box(0, new Vector3(0, 0.04f, 0.03f), new Vector3(r * 2f + 0.05f, 0.022f, 0.045f), default);
                o.Box(0, new Vector3(0, -0.04f, 0.03f), new Vector3(r * 2f + 0.05f, 0.022f, 0.045f), default);
                for (int s = -1; s <= 1; s += 2)
                    o.Box(0, new Vector3(s * (r + 0.015f), 0, 0.03f), new Vector3(0.022f, 0.1f, 0.045f), default);
                if (craft >= 3)
                    for (int s = -1; s <= 1; s += 2) o.Box(3, new Vector3(0, s * 0.055f, 0.03f), new Vector3(0.028f, 0.012f, 0.028f), new Vector3(0, 45f, 0));
            }
            else if (craft >= 3)
            {
                // crownStyle 0 adds nothing at craft 2. From craft 3, each side gets an era-shaped
                // tab at r + 0.01, and eras with no case of their own take the Column default.
                for (int s = -1; s <= 1; s += 2)
                { // TABBED DISC GUARD — the disc's periphery reach
                    Vector3 tab = new Vector3(s * (r + 0.01f), 0, 0.02f);
                    switch (era)
                    {
                        case GearEra.Rustic: o.Box(2, tab - new Vector3(s * 0.02f, 0, 0), new Vector3(0.05f, 0.05f, 0.05f), default); break;
                        case GearEra.Hunter: o.Spike(0, tab, new Vector3(90, 0, -s * 20f), 0.1f, 0.035f); break;
                        case GearEra.Wilds: o.Horn(1, tab, new Vector3(70, 0, -s * 40f), 3, 0.05f, 0.05f, s * 30f); break;
                        case GearEra.Arcane: o.Spike(1, tab, new Vector3(60, 0, -s * 50f), 0.11f, 0.05f); break;
                        case GearEra.Forged: o.Box(0, tab + new Vector3(s * 0.02f, 0, -0.01f), new Vector3(0.06f, 0.03f, 0.07f), new Vector3(0, s * 20f, 0)); break;
                        case GearEra.Noble: o.Box(1, tab, new Vector3(0.05f, 0.05f, 0.05f), new Vector3(0, 45f, 0)); o.Box(3, tab + new Vector3(0, 0.028f, 0), new Vector3(0.025f, 0.01f, 0.025f), new Vector3(0, 45f, 0)); break;
                        default: o.Column(0, tab, new Vector3(70, 0, -s * 55f), 0.14f, 0.05f, 0.01f); break;
                    }
                }
                // Arcane, or any era whose enum value is at or above Forged, also gets a strip
                // along each y face at the blade's centre covering 70 percent of its length. This
                // is added only alongside the metalV 0 trim spine.
                if ((era == GearEra.Arcane || era >= GearEra.Forged) && metalV == 0)
                    for (int s = -1; s <= 1; s += 2)
                        o.Box(3, new Vector3(0, s > 0 ? blade.max.y + 0.003f : blade.min.y - 0.003f, blade.center.z),
                            new Vector3(0.02f, 0.006f, blade.size.z * 0.7f), default);
            }
        }

        // Staff: a grip sleeve + a head by design (craft 2+) and an era crown (craft 3+).
        private static void StaffKit(Orn o, Bounds b, GearEra era, int craft, int v)
        {
            o.Box(2, new Vector3(0, 0.05f, 0), new Vector3(0.094f, 0.1f, 0.094f), default); // grip sleeve
            // Every piece after the sleeve is placed relative to c, which sits 0.12 below the
            // bounds' top on the staff's axis.
            float top = b.max.y; Vector3 c = new Vector3(0, top - 0.12f, 0);
            // The design head depends only on v % 4 and appears at craft 2 and above. The era
            // crown below stacks on it rather than replacing it. A negative v falls to the
            // paired-column default.
            if (craft >= 2) switch (v % 4)                 // STAFF: FORK (prongs) / COLLAR (ring + studs) / RING (+gem) / SPLIT (paired columns)
                {
                    case 0: for (int s = -1; s <= 1; s += 2) { o.Box(2, c + new Vector3(s * 0.075f, -0.14f, 0), new Vector3(0.045f, 0.17f, 0.012f), default); o.Box(3, c + new Vector3(s * 0.075f, -0.2f, 0.008f), new Vector3(0.022f, 0.022f, 0.006f), new Vector3(0, 0, 45f)); } break;
                    case 1: o.Ring(1, c + new Vector3(0, -0.05f, 0), 0.085f, 0.028f, 0.024f, PDark);
                        for (int s = -1; s <= 1; s += 2) o.Box(0, c + new Vector3(s * 0.085f, -0.1f, 0), new Vector3(0.04f, 0.045f, 0.04f), new Vector3(0, 45f, 0)); break;
                    case 2: o.Ring(1, c + new Vector3(0, -0.2f, 0), 0.062f, 0.032f, 0.032f, 8);
                        o.Box(3, c + new Vector3(0, -0.2f, 0.07f), new Vector3(0.03f, 0.03f, 0.03f), new Vector3(45f, 45f, 0)); break;
                    default: for (int s = -1; s <= 1; s += 2) o.Column(2, c + new Vector3(s * 0.035f, -0.04f, 0), new Vector3(0, 0, s * 157.5f), 0.3f, 0.045f, 0.025f); break;
                }
            // Craft 2 ends here; craft 3 adds the era crown.
            if (craft < 3) return;
            // At craft 4 and up, o.k and o.pivot are set to 1.25 and c before the era crown is
            // built, so they are in place for whichever era branch runs. Nothing in this method
            // resets them afterwards.
            if (craft >= 4) { o.k = 1.25f; o.pivot = c; }
            switch (era)
            {
                case GearEra.Rustic:
                    // a broad fork sweeping out, cradling a glowing stone
                    for (int s = -1; s <= 1; s += 2)
                        o.Column(2, c + new Vector3(s * 0.05f, -0.02f, 0), new Vector3(0, 0, s * 160f), 0.2f, 0.05f, 0.02f);
                    o.Box(3, c + new Vector3(0, -0.06f, 0.05f), new Vector3(0.04f, 0.04f, 0.04f), default);
                    break;
                case GearEra.Hunter:
                    // barbed thorn star
                    for (int i = 0; i < 5; i++)
                    {
                        // 1.256 is close to 2π/5, so the five spikes sit about 72 degrees apart on
                        // a 0.07 circle around c, each turned 180 degrees about x.
                        float a = i * 1.256f;
                        o.Spike(0, c + new Vector3(Mathf.Cos(a) * 0.07f, -0.05f, Mathf.Sin(a) * 0.07f),
                            new Vector3(180f, 0, 0), 0.09f, 0.03f);
                    }
                    o.Box(2, c + new Vector3(0, -0.02f, 0), new Vector3(0.16f, 0.035f, 0.16f), default);
                    break;
                case GearEra.Wilds:
                    // antler pair
                    for (int s = -1; s <= 1; s += 2)
                        o.Horn(1, c + new Vector3(s * 0.05f, 0, 0), new Vector3(0, 0, -s * 70f), 4, 0.06f, 0.07f, s * 30f);
                    break;
                case GearEra.Arcane:
                    // astral shard finial + gem, both tips
                    o.Spike(1, c + new Vector3(0, +0.32f, 0), Vector3.zero, 0.12f, 0.09f);
                    o.Spike(1, c + new Vector3(0, +0.32f, 0), new Vector3(180f, 0, 0), 0.12f, 0.09f);
                    o.Box(3, c + new Vector3(0, +0.32f, 0), new Vector3(0.04f, 0.04f, 0.04f), new Vector3(45f, 45f, 0));
                    break;
                case GearEra.Forged:
                    // studded band + inset gem
                    o.Band(0, c + new Vector3(0, 0.02f, 0), 0.1f, 0.1f, 0.05f, 0.03f);
                    o.Box(3, c + new Vector3(0, 0.02f, 0.11f), new Vector3(0.03f, 0.03f, 0.01f), default);
                    break;
                case GearEra.Noble:
                    // open laurel ring + pearl set flat on top
                    o.Band(1, c + new Vector3(0, 0.02f, 0), 0.1f, 0.1f, 0.04f, 0.03f);
                    o.Box(3, c + new Vector3(0, 0.1f, 0), new Vector3(0.06f, 0.06f, 0.06f), new Vector3(45f, 0, 45f));
                    break;
                default:
                    // star halo ring
                    for (int i = 0; i < 12; i++)
                    {
                        // Twelve boxes sit 30 degrees apart on a 0.2 circle in the x-y plane,
                        // centred 0.3 above c. Each z rotation is the angle plus 90 degrees, so
                        // each box lies along the circle. i % 3 == 0 picks index 3 for four of
                        // them (i = 0, 3, 6, 9).
                        float a = i * Mathf.PI * 2f / 12f;
                        o.Box(i % 3 == 0 ? 3 : 1, c + new Vector3(Mathf.Cos(a) * 0.2f, 0.3f + Mathf.Sin(a) * 0.2f, 0),
                            new Vector3(0.06f, 0.025f, 0.03f), new Vector3(0, 0, a * Mathf.Rad2Deg + 90f));
                    }
                    break;
            }
        }

        // Bow: grip sleeve, limb tips by design (craft 2+), era tips (craft 3+), a jewel (craft 4+).
        private static void BowKit(Orn o, Bounds b, GearEra era, int craft, int v)
        {
            o.Box(2, Vector3.zero, new Vector3(0.112f, 0.09f, 0.122f), default); // sleeve hides the bare stock behind the hand grip
            if (craft >= 2)
            {
                // Design tips mirror across y. The lower tip's x angle is 180 minus the upper one
                // (-22.5 and 202.5, 22.5 and 157.5, 45 and 135), so both tips lean the same way in
                // z.
                for (int s = -1; s <= 1; s += 2) switch (v % 4)
                    {// BOW: HOOKED TIPS / RIBBED LIMBS / THORN TIPS / HORN TIPS
                        case 0: o.Column(2, new Vector3(0, s * 0.47f, -0.23f), new Vector3(s > 0 ? -22.5f : 202.5f, 0, 0), 0.14f, 0.05f, 0.015f); break;
                        case 1: o.Box(1, new Vector3(0, s * 0.25f, -0.115f), new Vector3(0.07f, 0.03f, 0.07f), default); o.Box(1, new Vector3(0, s * 0.33f, -0.155f), new Vector3(0.065f, 0.025f, 0.065f), default); break;
                        case 2: o.Spike(3, new Vector3(0, s * 0.5f, -0.25f), new Vector3(s > 0 ? 22.5f : 157.5f, 0, 0), 0.09f, 0.04f); break;
                        default: o.Horn(1, new Vector3(0, s * 0.48f, -0.24f), new Vector3(s > 0 ? 45f : 135f, 0, 0), 2, 0.045f, 0.04f, 0); break;
                    }
            }
            // Craft 2 stops here. Craft 3 adds era tips at (0, ±0.5, -0.25), stacked on any design
            // tips at nearly the same points.
            if (craft < 3) return;
            for (int s = -1; s <= 1; s += 2)
            {
                Vector3 t = new Vector3(0, s * 0.5f, -0.25f);
                switch (era)
                {
                    case GearEra.Rustic: case GearEra.Hunter:
                        o.Column(2, t, new Vector3(-30f, 0, 0), 0.14f, 0.05f, 0.015f); break;
                    case GearEra.Wilds:
                        o.Horn(1, t, new Vector3(s > 0 ? 30f : 150f, 0, 0), 3, 0.05f, 0.05f, 0); break;
                    case GearEra.Arcane:
                        o.Spike(1, t, new Vector3(s > 0 ? 20f : 160f, 0, 0), 0.12f, 0.05f); break;
                    case GearEra.Forged:
                        o.Box(0, t, new Vector3(0.04f, 0.08f, 0.06f), default); break;
                    case GearEra.Noble:
                        o.Box(1, t, new Vector3(0.05f, 0.05f, 0.05f), new Vector3(45f, 0, 0)); o.Box(3, t, new Vector3(0.025f, 0.06f, 0.025f), default); break;
                    default: // straight prong
                        o.Column(3, t, new Vector3(s > 0 ? 25f : 155f, 0, 0), 0.16f, 0.04f, 0.005f); break;
                }
            }
            // Craft 4 adds one jewel on the grip's +z face, turned 45 degrees about z.
            if (craft >= 4)
                o.Box(3, new Vector3(0, 0, 0.072f), new Vector3(0.045f, 0.045f, 0.02f), new Vector3(0, 0, 45f)); // grip jewel
        }

        // Helm: brow gem + crest by era. design 1 swaps in the alternate crest at craft 3;
        // crestOnly skips the brow gem, the craft-2 details and the craft-4 builds.
        private static void HelmKit(Orn o, Bounds b, GearEra era, int craft, int design, bool crestOnly = false)
        {
            // By default the edges come straight from the bounds: front is max z, back is min z,
            // and the brow is 0.12 below the top.
            float top = b.max.y, front = b.max.z, back = b.min.z, mid = b.center.z;
            // A piece with a half-width over 0.42 counts as a hat. Its half-width is pinned to
            // 0.3, front and back are pinned to 0.22 either side of centre, and the brow drops to
            // 0.2 below the top. Example: extents.x 0.5 gives half 0.3 and front mid + 0.22, while
            // extents.x 0.35 keeps half 0.35 and the real front.
            bool hat = b.extents.x > 0.42f;
            float half = hat ? 0.3f : b.extents.x;
            if (hat) { front = mid + 0.22f; back = mid - 0.22f; }
            float brow = hat ? top - 0.2f : top - 0.12f;
            // crestOnly clears tier2 but not tier3 or tier4, so a crest-only helm at craft 3 still
            // gets its crest without the craft-2 details.
            bool tier2 = craft >= 2 && !crestOnly, tier3 = craft >= 3, tier4 = craft >= 4;
            // o.hat is set before any early return, so every helper called below sees it.
            o.hat = hat;
            // asc20 comes from outside this method. When it is non-negative, a non-crest craft-4
            // helm goes entirely to HelmAsc20, and nothing below runs, not even the brow gem.
            if (tier4 && !crestOnly && asc20 >= 0) { HelmAsc20(o, top, half, mid, front, back, brow, hat); return; }
            // Lodestar is handed to LodeHelm before the brow gem is placed. In crest-only mode its
            // craft is capped at 3, so craft 4 passes 3.
            if (era == GearEra.Lodestar)
            {
                LodeHelm(o, top, half, mid, front, brow, hat, crestOnly ? Mathf.Min(craft, 3) : craft, design, crestOnly);
                return;
            }
            if (!crestOnly)
                o.Box(1, new Vector3(0, brow, front + 0.005f), new Vector3(0.07f, 0.07f, 0.03f), new Vector3(0, 0, 45f)); // brow gem
            // The brow gem is placed before the HelmMythic and HelmB hand-offs, so both of those
            // builds keep it. With crestOnly, tier4 is ignored here, and a craft-4 crest falls
            // through to the craft-3 path.
            if (tier4 && !crestOnly) { HelmMythic(o, era, top, half, mid, front, back, brow, hat); return; }
            // Design 1 replaces the era switch with HelmB from craft 3 up; any other design value
            // uses the switch.
            if (tier3 && design == 1) { HelmB(o, era, top, half, mid, front, back, brow, hat); return; }
            switch (era)
            {
                case GearEra.Rustic:
                    // swept-back plume, fanned at craft 3
                    if (tier2 && !tier3)
                        o.Column(2, new Vector3(0, top - 0.04f, back + 0.06f), new Vector3(-35f, 0, 0), 0.24f, 0.06f, 0.03f);
                    // The small craft-2 plume is added only while craft stays below 3, so at craft
                    // 3 the larger plume and fans replace it instead of stacking.
                    if (tier3)
                    {
                        o.Column(2, new Vector3(0, top - 0.03f, back + 0.07f), new Vector3(-30f, 0, 0), 0.34f, 0.08f, 0.03f);
                        for (int s = -1; s <= 1; s += 2)
                            o.Column(0, new Vector3(s * 0.06f, top - 0.05f, back + 0.07f), new Vector3(-30f, 0, -s * 45f), 0.26f, 0.07f, 0.03f);
                        o.Box(3, new Vector3(0, top - 0.02f, back + 0.1f), new Vector3(0.05f, 0.05f, 0.05f), default);
                    }
                    break;
                case GearEra.Hunter:
                    // ear spikes, then branched antlers
                    if (tier2)
                        for (int s = -1; s <= 1; s += 2)
                            o.Spike(0, new Vector3(s * (half * 0.7f), top - 0.01f, mid), new Vector3(0, 0, -s * 20f), 0.12f, 0.05f);
                    if (tier3)
                        for (int s = -1; s <= 1; s += 2)
                        {
                            Vector3 root = new Vector3(s * half * 0.55f, top - 0.02f, mid - 0.02f);
                            // tilt repeats the first antler column's rotation. tine is therefore
                            // the point 0.26 along that tilted up axis, the length passed to the
                            // Column, and the side spike sits halfway along at 0.13.
                            Quaternion tilt = Quaternion.Euler(-10f, 0, -s * 28f);
                            o.Column(0, root, new Vector3(-10f, 0, -s * 28f), 0.26f, 0.05f, 0.03f);
                            Vector3 tine = root + tilt * Vector3.up * 0.26f;
                            o.Column(0, tine, new Vector3(-15f, 0, -s * 55f), 0.18f, 0.035f, 0.015f);
                            o.Spike(0, root + tilt * Vector3.up * 0.13f, new Vector3(20f, 0, -s * 5f), 0.12f, 0.03f);
                            o.Spike(0, tine, new Vector3(-5f, 0, -s * 5f), 0.14f, 0.03f);
                        }
                    break;
                case GearEra.Wilds:
                    // side points, then curled horns
                    if (tier2)
                        for (int s = -1; s <= 1; s += 2)
                            o.Spike(1, new Vector3(s * half * 0.9f, brow + 0.02f, mid), new Vector3(0, 0, -s * 70f), 0.1f, 0.06f);
                    if (tier3)
                        for (int s = -1; s <= 1; s += 2)
                            o.Horn(1, new Vector3(s * half * 0.85f, brow + 0.03f, mid - 0.02f), new Vector3(0, 0, -s * 78f), 5, 0.085f, 0.1f, s * 24f);
                    break;
                case GearEra.Arcane:
                    // temple studs, then a shard circlet
                    if (tier2)
                        for (int s = -1; s <= 1; s += 2)
                            o.Box(1, new Vector3(s * (half + 0.005f), brow, mid), new Vector3(0.03f, 0.07f, 0.07f), new Vector3(45f, 0, 0));
                    if (tier3)
                    {
                        // Circlet radii are capped at 0.24 and fixed at 0.13 on hats. Example:
                        // half 0.25 and extents.z 0.35 give rx 0.2 and rz 0.24 (0.28 capped). The
                        // three front spikes then sit at x -0.12, 0 and 0.12, with the middle one
                        // longest.
                        float rx = hat ? 0.13f : Mathf.Min(half * 0.8f, 0.24f);
                        float rz = hat ? 0.13f : Mathf.Min(b.extents.z * 0.8f, 0.24f);
                        float y = hat ? top - 0.05f : top - 0.02f;
                        o.Band(0, new Vector3(0, y, mid), rx, rz, 0.06f, 0.04f);
                        for (int i = -1; i <= 1; i++)
                            o.Spike(1, new Vector3(i * rx * 0.6f, y + 0.02f, mid + rz), new Vector3(-10f, 0, -i * 12f), i == 0 ? 0.2f : 0.13f, 0.08f);
                        for (int s = -1; s <= 1; s += 2)
                        {
                            o.Spike(1, new Vector3(s * rx, y + 0.02f, mid), new Vector3(0, 0, -s * 14f), 0.11f, 0.07f);
                            o.Spike(1, new Vector3(s * rx * 0.5f, y + 0.02f, mid - rz), new Vector3(8f, 0, 0), 0.08f, 0.06f);
                        }
                        o.Box(3, new Vector3(0, y, mid + rz + 0.02f), new Vector3(0.035f, 0.035f, 0.02f), new Vector3(0, 0, 45f));
                    }
                    break;
                case GearEra.Forged:
                    // cheek plates, then a ridged crest with a hooked comb
                    if (tier2 && !hat)
                        for (int s = -1; s <= 1; s += 2)
                            o.Box(0, new Vector3(s * (half + 0.01f), brow - 0.1f, mid + 0.04f), new Vector3(0.03f, 0.16f, 0.14f), default);
                    if (tier3)
                    {
                        // On a hat, the Forged crest is only a band and a front plate. This break
                        // leaves the whole switch, skipping the ridge and comb.
                        if (hat)
                        {
                            o.Band(0, new Vector3(0, top - 0.07f, mid), 0.15f, 0.15f, 0.06f, 0.035f);
                            o.Box(3, new Vector3(0, top - 0.07f, mid + 0.17f), new Vector3(0.08f, 0.02f, 0.01f), default);
                            break;
                        }
                        // ridge is 72 percent of the depth, with depth capped at 0.6. Example:
                        // size.z 0.5 gives ridge 0.36 and runLength max(0.2, 0.2232) = 0.2232.
                        // size.z 0.3 gives ridge 0.216, and runLength is floored at 0.2.
                        float ridge = Mathf.Min(b.size.z, 0.6f) * 0.72f;
                        o.Box(0, new Vector3(0, top + 0.025f, mid), new Vector3(0.06f, 0.06f, ridge), default);
                        o.Box(1, new Vector3(0, top + 0.06f, mid), new Vector3(0.07f, 0.02f, ridge + 0.02f), default);
                        Vector3 rise = new Vector3(0, top + 0.07f, mid + ridge * 0.42f);
                        o.Column(2, rise, new Vector3(-45f, 0, 0), 0.2f, 0.075f, 0.07f);
                        // Each comb segment starts where the previous one ends. rise is tilted -45
                        // degrees about x, and run begins 0.2 (rise's length) along that tilted up
                        // axis. The -90 degree run heads toward -z, and hook starts runLength
                        // along it.
                        Vector3 run = rise + Quaternion.Euler(-45f, 0, 0) * Vector3.up * 0.2f;
                        float runLength = Mathf.Max(0.2f, ridge * 0.62f);
                        o.Column(2, run, new Vector3(-90f, 0, 0), runLength, 0.07f, 0.065f);
                        Vector3 hook = run + Quaternion.Euler(-90f, 0, 0) * Vector3.up * runLength;
                        o.Column(2, hook, new Vector3(-150f, 0, 0), 0.3f, 0.065f, 0.03f);
                        o.Box(3, new Vector3(0, brow - 0.03f, front + 0.02f), new Vector3(0.16f, 0.02f, 0.01f), default);
                    }
                    break;
                case GearEra.Noble:
                    // brow band, then a jewelled crown
                    if (tier2)
                        o.Band(1, new Vector3(0, hat ? top - 0.06f : brow + 0.02f, mid), hat ? 0.14f : half + 0.01f,
                            hat ? 0.14f : Mathf.Min(b.extents.z, 0.3f) + 0.01f, 0.035f, 0.03f);
                    if (tier3)
                    {
                        float rx = hat ? 0.13f : Mathf.Min(half * 0.82f, 0.25f);
                        float rz = hat ? 0.13f : Mathf.Min(b.extents.z * 0.82f, 0.25f);
                        float y = hat ? top - 0.04f : top + 0.005f;
                        o.Band(1, new Vector3(0, y, mid), rx, rz, 0.06f, 0.035f);
                        for (int i = -2; i <= 2; i++)
                        {
                            // Crown points shrink away from the middle: 0.13 at i = 0, 0.09 at ±1
                            // and 0.07 at ±2. y adds point × 0.35, so bigger points stand higher;
                            // the centre one is raised by 0.0455.
                            float point = i == 0 ? 0.13f : Mathf.Abs(i) == 1 ? 0.09f : 0.07f;
                            o.Box(1, new Vector3(i * rx * 0.5f, y + 0.03f + point * 0.35f, mid + rz), new Vector3(point * 0.7f, point * 0.7f, 0.03f), new Vector3(0, 0, 45f));
                        }
                        if (!hat)
                            for (int s = -1; s <= 1; s += 2)
                                o.Box(1, new Vector3(s * rx, y + 0.055f, mid + rz * 0.3f), new Vector3(0.03f, 0.065f, 0.065f), new Vector3(45f, 0, 0));
                        o.Box(3, new Vector3(0, y + 0.075f, mid + rz + 0.02f), new Vector3(0.045f, 0.045f, 0.02f), new Vector3(0, 0, 45f));
                        for (int s = -1; s <= 1; s += 2)
                            o.Box(3, new Vector3(s * rx * 0.5f, y, mid + rz + 0.02f), new Vector3(0.028f, 0.028f, 0.02f), new Vector3(0, 0, 45f));
                    }
                    break;
                default:
                    // swept fins, then a floating energy halo
                    if (tier2)
                        for (int s = -1; s <= 1; s += 2)
                            o.Column(0, new Vector3(s * (half - 0.01f), brow, mid - 0.02f), new Vector3(-30f, 0, -s * 55f), 0.16f, 0.06f, 0.015f);
                    if (tier3)
                    {
                        int count = 16;
                        // Sixteen boxes float 0.2 above the top on a circle of radius min(half,
                        // 0.3) × 0.7, for example 0.21 when half is 0.3. Every fourth box (i = 0,
                        // 4, 8, 12) gets the "#energy:#glow" key through o.T, and the rest get
                        // "#energy:#trim".
                        float radius = Mathf.Min(half, 0.3f) * 0.7f;
                        for (int i = 0; i < count; i++)
                        {
                            float a = i * Mathf.PI * 2f / count;
                            o.Box(o.T(i % 4 == 0 ? "#energy:#glow" : "#energy:#trim"), new Vector3(Mathf.Cos(a) * radius, top + 0.2f, mid + Mathf.Sin(a) * radius),
                                new Vector3(0.075f, 0.03f, 0.04f), new Vector3(0, -a * Mathf.Rad2Deg + 90f, 0));
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns a glass material tinted toward glow, with k raising its opacity, or its emission
        /// on the fallback path.
        /// </summary>
        private static Material LanternGlass(Color glow, float k)
        {
            // When FxArt is not ready, this falls back to an Art.Mat whose emission scales with k.
            // That result is returned without being stored in glassMats.
            if (!FxArt.Ready)
                return Art.Mat("white", Color.Lerp(Art.Hex("0e2a2a"), glow, 0.3f), glow * k, 0.05f);
            Color c = Color.Lerp(Art.Hex("bff8ee"), glow, 0.45f);
            // Alpha rises with k: k = 0 gives 0.26 and k = 1 gives 0.46.
            c.a = 0.26f + k * 0.2f;
            // The cache key is the final colour, alpha included, so different glow and k inputs
            // that land on the same colour share one material. The !m test uses Unity's
            // destroyed-object check, so an entry whose material was destroyed is rebuilt and
            // overwritten.
            if (!glassMats.TryGetValue(c, out Material m) || !m)
            { m = Art.UnlitMat("white", c, transparent: true); glassMats[c] = m; }
            return m;
        }

        /// <summary>
        /// Follows the same fallback-then-cache steps as LanternGlass, but takes no k. It keys
        /// flameMats by the glow passed in rather than the derived colour, and its fallback
        /// emission is glow × 2.4.
        /// </summary>
        private static Material LanternFlame(Color glow)
        {
            if (!FxArt.Ready)
                return Art.Mat("white", Color.Lerp(Color.white, glow, 0.4f), glow * 2.4f, 0.05f);
            if (!flameMats.TryGetValue(glow, out Material m) || !m)
            {
                m = FxArt.Shell(Color.Lerp(Color.white, glow, 0.55f), fill: 0.65f, rimPow: 1.3f, glow: 1.9f, core: 0.9f);
                flameMats[glow] = m;
            }
            return m;
        }
    }
}
