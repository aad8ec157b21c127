/*
 * Builds the ornament geometry for hip, forearm and shin pieces and a belt charm, and adds a
 * character-wide aura and weapon decor, all shaped by GearEra and craft tier. Each kit method
 * appends primitives to an Orn according to the era, with higher craft values adding further
 * pieces. Lodestar is handed off to Lode* helpers before the era switches. WeaponOrnament builds
 * each weapon mesh once per cache key into ornamentMeshes and ornamentChannels, then instantiates
 * it with materials, and EraFlourish caches its shard mesh the same way. WeaponOrnament writes the
 * static asc20 and related fields, and HipKit reads asc20.
 */
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// Item ornaments for worn hip, bracer, and shin pieces plus weapons.
    /// </summary>
    public static partial class ReferenceCharacterArt
    {
        /// <summary>Thigh: tassets hanging off the hips.</summary>
        private static void HipKit(Orn o, Bounds b, GearEra era, int craft)
        {
            // asc20 is static, and in this file only WeaponOrnament assigns it, so the hip result
            // can depend on the last weapon that set it. At craft 4 and above with asc20 set,
            // HipAsc20 replaces all era geometry.
            if (craft >= 4 && asc20 >= 0) { HipAsc20(o, b); return; }
            // Lodestar is handed off before the craft test, so LodeHip also receives craft 0 and 1
            // and decides for itself what to draw.
            if (era == GearEra.Lodestar) { LodeHip(o, b, craft); return; }
            // For every other era, craft 0 and 1 leave the hips bare.
            if (craft < 2) return;
            bool plus = craft >= 3;
            float top = b.max.y, x = b.extents.x, front = b.max.z, cz = b.center.z;
            float y = top - 0.10f;
            // The loop runs for sign -1 and then +1 to mirror the panels. With extents.x 0.15 they
            // sit at x = -0.14 and +0.14, at y = top - 0.15, and rot tilts them -8 and +8 degrees
            // about z so both splay symmetrically.
            for (int sign = -1; sign <= 1; sign += 2)
            {
                Vector3 a = new Vector3(sign * (x - 0.01f), y - 0.05f, cz);
                Vector3 rot = new Vector3(0, 0, sign * 8f);
                // The leading integer in each Box or Spike call is a slot from 0 to 3 that stays
                // with the geometry. WeaponOrnament shows Build returning channel names that
                // ChannelMaterials turns into materials.
                switch (era)
                {
                    case GearEra.Rustic: // leather tabard with a buckle.
                        o.Box(2, a + new Vector3(0, 0.02f, 0.05f), new Vector3(0.12f, 0.12f, 0.10f), default);
                        o.Box(1, a + new Vector3(0, 0.09f, 0.05f), new Vector3(0.13f, 0.03f, 0.11f), default);
                        break;
                    case GearEra.Hunter: // fur swag.
                        o.Box(2, a, new Vector3(0.06f, 0.20f, 0.22f), rot);
                        break;
                    case GearEra.Wilds: // hide strips with bone bead.
                        o.Box(0, a, new Vector3(0.05f, 0.20f, 0.20f), rot);
                        o.Spike(1, a + new Vector3(0, -0.10f, 0.06f), new Vector3(0, 0, 180f), 0.07f, 0.03f);
                        break;
                    case GearEra.Arcane: // indigo tassets.
                        o.Box(0, a, new Vector3(0.05f, 0.18f, 0.20f), rot);
                        // The sign * 0.03 offset pushes the accent strip outward on whichever side
                        // is being drawn, so the mirror keeps it on the outer face.
                        o.Box(3, a + new Vector3(sign * 0.03f, 0, 0), new Vector3(0.01f, 0.10f, 0.02f), rot);
                        break;
                    case GearEra.Forged: // plate tasset with lames, and a chain apron beneath.
                        o.Box(0, a, new Vector3(0.05f, 0.10f, 0.22f), rot);
                        // The lower lame drops 0.09 and shifts sign * 0.012 outward, so it
                        // overlaps the upper plate from just outside it.
                        o.Box(0, a + new Vector3(sign * 0.012f, -0.09f, 0), new Vector3(0.05f, 0.10f, 0.21f), rot);
                        break;
                    case GearEra.Noble: // scalloped skirt capelet with gold hem.
                        o.Box(0, a, new Vector3(0.05f, 0.20f, 0.22f), rot);
                        o.Box(1, a + new Vector3(0, -0.10f, 0), new Vector3(0.06f, 0.03f, 0.23f), rot);
                        break;
                    default:
                        o.Box(0, a, new Vector3(0.05f, 0.20f, 0.20f), rot);
                        o.Box(1, a + new Vector3(sign * 0.028f, 0, 0), new Vector3(0.01f, 0.16f, 0.03f), rot);
                        break;
                }
            }
            // Craft 2 stops with the side panels only. Craft 3 and above, and craft 4+ without
            // asc20, continue to the front block.
            if (!plus) return;
            // a front skirt block that joins the two panels so the character reads clad, not naked.
            Vector3 f = new Vector3(0, top - 0.20f, front + 0.005f);
            switch (era)
            {
                case GearEra.Rustic:
                    o.Box(1, f + new Vector3(0, 0.12f, 0.01f), new Vector3(0.07f, 0.07f, 0.03f), default);
                    break;
                case GearEra.Hunter:
                    o.Box(0, f + new Vector3(0, 0.12f, 0.015f), new Vector3(0.10f, 0.06f, 0.03f), default);
                    o.Spike(0, f + new Vector3(0, 0.09f, 0.02f), new Vector3(0, 0, 180f), 0.08f, 0.04f);
                    break;
                case GearEra.Wilds:
                    o.Box(1, f + new Vector3(0, 0.12f, 0.015f), new Vector3(0.09f, 0.07f, 0.03f), default);
                    o.Box(3, f + new Vector3(0, 0.12f, 0.032f), new Vector3(0.04f, 0.025f, 0.01f), default);
                    break;
                case GearEra.Arcane:
                    o.Box(0, f + new Vector3(0, 0.12f, 0.015f), new Vector3(0.10f, 0.08f, 0.03f), default);
                    // The 45-degree z rotation turns the square stud into a diamond. Noble's
                    // fastening below uses the same trick.
                    o.Box(3, f + new Vector3(0, 0.12f, 0.032f), new Vector3(0.035f, 0.035f, 0.01f), new Vector3(0, 0, 45f));
                    break;
                case GearEra.Forged: // plate breastplate panel with a center groove.
                    o.Box(2, f + new Vector3(0, -0.02f, 0), new Vector3(0.15f, 0.26f, 0.025f), default);
                    o.Box(1, f + new Vector3(0, 0.10f, 0.015f), new Vector3(0.17f, 0.03f, 0.02f), default);
                    break;
                case GearEra.Noble: // ivory front panel with gold rules and a frog fastening.
                    o.Box(2, f + new Vector3(0, -0.02f, 0), new Vector3(0.15f, 0.28f, 0.025f), default);
                    o.Box(1, f + new Vector3(0, -0.15f, 0.01f), new Vector3(0.16f, 0.025f, 0.03f), default);
                    o.Box(3, f + new Vector3(0, 0.05f, 0.016f), new Vector3(0.045f, 0.045f, 0.01f), new Vector3(0, 0, 45f));
                    break;
                default:
                    o.Box(2, f + new Vector3(0, -0.02f, 0), new Vector3(0.15f, 0.28f, 0.025f), default);
                    o.Box(3, f + new Vector3(0, -0.02f, 0.016f), new Vector3(0.02f, 0.22f, 0.01f), default);
                    break;
            }
        }

        /// <summary>Upper forearm: bands, straps, and a shoulder-line pauldron.</summary>
        private static void BracerKit(Orn o, Bounds b, GearEra era, int craft)
        {
            // The height is measured from the bottom of the bounds, so the band keeps its place if
            // the arm mesh grows upward.
            float y = b.min.y + 0.37f;          // just above the elbow line
            // The band width is fixed and does not follow the bounds' x size.
            float r = 0.27f;                    // slightly proud of the arm
            // Depth follows the arm but is clamped. A size.z of 0.20 gives 0.18, raised to 0.24;
            // 0.30 gives 0.27, which is kept; 0.40 gives 0.36, capped at 0.30.
            float depth = Mathf.Clamp(b.size.z * 0.9f, 0.24f, 0.30f);
            float cz = b.center.z;
            bool mid = craft >= 2, top = craft >= 3;
            // cx stays 0, so every piece is centred on the holder's local x origin, while depth is
            // centred on the bounds via cz.
            float cx = 0f;
            // Lodestar receives the same y, r, depth and cz, so its pieces share this placement.
            // It returns before the switch.
            if (era == GearEra.Lodestar) { LodeBracer(o, y, r, depth, cz, craft); return; }
            // There is no early return for low craft. Every other era draws its base band at any
            // craft, mid pieces start at craft 2 and top pieces at craft 3.
            switch (era)
            {
                case GearEra.Rustic:
                    o.Box(2, new Vector3(cx, y, cz), new Vector3(r, 0.035f, depth), default);
                    o.Box(2, new Vector3(cx, y - 0.06f, cz), new Vector3(r, 0.035f, depth), default);
                    if (mid) o.Box(0, new Vector3(cx, y - 0.03f, cz), new Vector3(r - 0.02f, 0.10f, depth - 0.02f), default);
                    // The accent sits at cx + r * 0.5, half the band width toward +x. Unlike the
                    // hips' mirrored loop, it is on one side only.
                    if (top) o.Box(1, new Vector3(cx + r * 0.5f, y - 0.03f, cz), new Vector3(0.04f, 0.14f, 0.06f), default);
                    break;
                case GearEra.Hunter:
                    o.Box(2, new Vector3(cx, y, cz), new Vector3(r + 0.02f, 0.07f, depth + 0.02f), default);
                    if (mid) o.Box(0, new Vector3(cx + r * 0.5f, y - 0.04f, cz), new Vector3(0.03f, 0.1f, 0.1f), default);
                    if (top)
                        for (int i = -1; i <= 1; i++)
                            o.Spike(0, new Vector3(cx + r * 0.52f, y - 0.02f, cz + i * 0.07f), new Vector3(0, 0, -90f), 0.08f, 0.035f);
                    break;
                case GearEra.Wilds:
                    o.Box(0, new Vector3(cx, y - 0.02f, cz), new Vector3(r, 0.12f, depth), default);
                    if (mid) o.Box(1, new Vector3(cx, y + 0.045f, cz), new Vector3(r + 0.02f, 0.03f, depth + 0.02f), default);
                    if (top) o.Horn(1, new Vector3(cx + r * 0.45f, y - 0.02f, cz), new Vector3(0, 0, -100f), 3, 0.07f, 0.06f, 25f);
                    break;
                case GearEra.Arcane: // indigo brace with a silver crescent
                    o.Box(0, new Vector3(cx, y - 0.02f, cz), new Vector3(r, 0.11f, depth), default);
                    if (mid) o.Box(3, new Vector3(cx + r * 0.5f, y - 0.02f, cz), new Vector3(0.01f, 0.06f, depth * 0.6f), default);
                    if (top) o.Spike(1, new Vector3(cx + r * 0.45f, y, cz), new Vector3(0, 0, -70f), 0.16f, 0.07f);
                    break;
                case GearEra.Forged: // plate rerebrace with a raised spine and, at top, a dependant lame.
                    o.Box(0, new Vector3(cx, y - 0.02f, cz), new Vector3(r, 0.12f, depth), default);
                    if (mid)
                    {
                        o.Box(1, new Vector3(cx + r * 0.5f, y + 0.01f, cz + 0.06f), new Vector3(0.015f, 0.03f, 0.03f), default);
                        o.Box(1, new Vector3(cx + r * 0.5f, y + 0.01f, cz - 0.06f), new Vector3(0.015f, 0.03f, 0.03f), default);
                    }
                    if (top)
                    {
                        // The top tier adds a band 0.05 larger in width and depth, centred 0.06
                        // above y, plus a thin strip 0.01 further out than the mid studs.
                        o.Box(0, new Vector3(cx, y + 0.06f, cz), new Vector3(r + 0.05f, 0.05f, depth + 0.05f), default);
                        o.Box(3, new Vector3(cx + r * 0.5f + 0.01f, y - 0.04f, cz), new Vector3(0.01f, 0.02f, depth * 0.7f), default);
                    }
                    break;
                case GearEra.Noble: // ivory cuff with gold rules above and below, flared tail off the back.
                    o.Box(0, new Vector3(cx, y - 0.02f, cz), new Vector3(r, 0.12f, depth), default);
                    o.Box(1, new Vector3(cx, y + 0.045f, cz), new Vector3(r + 0.02f, 0.025f, depth + 0.02f), default);
                    if (mid) o.Box(1, new Vector3(cx, y - 0.08f, cz), new Vector3(r + 0.02f, 0.025f, depth + 0.02f), default);
                    if (top) o.Box(3, new Vector3(cx + r * 0.5f + 0.005f, y - 0.02f, cz), new Vector3(0.02f, 0.05f, 0.05f), new Vector3(45, 0, 0));
                    break;
                default:
                    o.Box(0, new Vector3(cx, y - 0.02f, cz), new Vector3(r, 0.12f, depth), default);
                    o.Box(1, new Vector3(cx, y + 0.045f, cz), new Vector3(r + 0.02f, 0.025f, depth + 0.02f), default);
                    // The two conditions are independent, so craft 3 gets both the column and the
                    // accent and craft 2 only the accent.
                    if (top) o.Column(0, new Vector3(cx + r * 0.45f, y - 0.02f, cz), new Vector3(0, 0, -60f), 0.18f, 0.07f, 0.015f);
                    if (mid) o.Box(3, new Vector3(cx + r * 0.5f + 0.005f, y - 0.02f, cz), new Vector3(0.01f, 0.08f, 0.03f), default);
                    break;
            }
        }

        /// <summary>Shin: greaves, boots covers, and knee wraps.</summary>
        private static void KneeKit(Orn o, Bounds b, GearEra era, int craft,
            float ky, Bounds knee, float ay, Bounds ankle)
        {
            float front = knee.max.z;
            // r is used only by the Lodestar call below.
            float r = Mathf.Clamp(knee.size.x + 0.02f, 0.20f, 0.28f);
            // The foot box follows the ankle with padding and clamps. An ankle size.x of 0.15
            // gives 0.175, raised to 0.20, and 0.26 gives 0.285, which is kept. Depth caps at
            // 0.32.
            float footWidth = Mathf.Clamp(ankle.size.x + 0.025f, 0.20f, 0.30f);
            float footDepth = Mathf.Clamp(ankle.size.z + 0.025f, 0.20f, 0.32f);
            float footCentre = ankle.center.z;
            bool mid = craft >= 2, top = craft >= 3;
            // The knee anchor takes its height from ky, its x from the knee bounds centre, and
            // sits 0.012 in front of the knee's front face.
            Vector3 kneeAt = new Vector3(knee.center.x, ky, front + 0.012f);
            // Lodestar receives both the knee anchor and an ankle anchor at height ay, with the
            // foot sizes, and returns.
            if (era == GearEra.Lodestar) { LodeKnee(o, kneeAt, r, new Vector3(ankle.center.x, ay, footCentre), footWidth, footDepth, craft); return; }
            switch (era)
            {
                case GearEra.Rustic:
                    // Only Rustic and Hunter cover the foot. For them the boot box is drawn at any
                    // craft, and the knee pad comes from craft 2.
                    o.Box(2, new Vector3(ankle.center.x, ay, footCentre), new Vector3(footWidth, 0.035f, footDepth), default);
                    if (mid) o.Box(0, kneeAt, new Vector3(0.16f, 0.14f, 0.05f), default);
                    if (top) o.Box(1, kneeAt + new Vector3(0, 0, 0.03f), new Vector3(0.05f, 0.05f, 0.03f), default);
                    break;
                case GearEra.Hunter:
                    o.Box(2, new Vector3(ankle.center.x, ay, footCentre), new Vector3(footWidth + 0.02f, 0.06f, footDepth + 0.02f), default);
                    if (mid) o.Box(0, kneeAt, new Vector3(0.15f, 0.13f, 0.05f), default);
                    if (top) o.Spike(0, kneeAt + new Vector3(0, -0.02f, 0.02f), new Vector3(70, 0, 0), 0.10f, 0.05f);
                    break;
                case GearEra.Wilds:
                    // Wilds draws the rim at any craft, but the pad under it only from craft 2,
                    // tilted -8 degrees about x.
                    if (mid) o.Box(0, kneeAt, new Vector3(0.17f, 0.16f, 0.06f), new Vector3(-8f, 0, 0));
                    o.Box(1, kneeAt + new Vector3(0, 0.08f, 0), new Vector3(0.18f, 0.03f, 0.07f), default);
                    if (top) o.Horn(1, kneeAt + new Vector3(0, 0.02f, 0.02f), new Vector3(80, 0, 0), 3, 0.055f, 0.055f, 0);
                    break;
                case GearEra.Arcane:
                    if (mid) o.Box(0, kneeAt, new Vector3(0.16f, 0.15f, 0.06f), default);
                    o.Box(1, kneeAt + new Vector3(0, 0, 0.035f), new Vector3(0.06f, 0.06f, 0.04f), new Vector3(0, 0, 45f));
                    if (top) o.Box(3, kneeAt + new Vector3(0, 0, 0.055f), new Vector3(0.03f, 0.03f, 0.01f), new Vector3(0, 0, 45f));
                    break;
                case GearEra.Forged: // plate poleyn: a cup over the cap with a steel rim.
                    // Forged always has a knee cup. Craft 2 and above get the larger cup with a
                    // band 0.10 above, and lower craft a smaller 0.15 by 0.12 plate.
                    if (mid)
                    {
                        o.Box(0, kneeAt, new Vector3(0.18f, 0.15f, 0.06f), default);
                        o.Box(0, kneeAt + new Vector3(0, 0.10f, -0.01f), new Vector3(0.16f, 0.05f, 0.05f), default);
                    }
                    else o.Box(0, kneeAt, new Vector3(0.15f, 0.12f, 0.05f), default);
                    if (top) o.Spike(0, kneeAt + new Vector3(0, 0, 0.03f), new Vector3(90, 0, 0), 0.07f, 0.06f);
                    break;
                case GearEra.Noble: // ivory plate poleyn with a gold rim and gold cusps.
                    o.Box(0, kneeAt, new Vector3(0.17f, 0.15f, 0.06f), default);
                    if (mid) o.Box(1, kneeAt + new Vector3(0, 0.085f, 0), new Vector3(0.18f, 0.025f, 0.07f), default);
                    if (top) o.Box(3, kneeAt + new Vector3(0, -0.01f, 0.035f), new Vector3(0.04f, 0.04f, 0.01f), new Vector3(0, 0, 45f));
                    break;
                default:
                    o.Box(0, kneeAt, new Vector3(0.17f, 0.15f, 0.06f), default);
                    o.Box(1, kneeAt + new Vector3(0, 0.085f, 0), new Vector3(0.18f, 0.025f, 0.07f), default);
                    if (top) o.Column(0, kneeAt + new Vector3(0, 0.02f, 0.02f), new Vector3(60, 0, 0), 0.12f, 0.06f, 0.01f);
                    break;
            }
        }

        /// <summary>Character-wide aura keyed off the strongest equipped item.</summary>
        private static void EraFlourish(HumanoidRig r, HumanoidStyle st, GearLook g, PlayerClass cls)
        {
            // One item means one character-wide aura/tier, so "the" equipped piece is the highest-rarity
            // one, tie-broken by ilvl.
            if (!g.equipmentSpecified
                || st.bodyGlow.maxColorComponent > 0.001f || r.torso == null) return;
            // Only Legendary-or-better items compete, and rarity wins before ilvl. The test is
            // strict, so an exact tie keeps the earlier slot in the order chest, helm, weapon,
            // hands, feet, offhand. For example, a Legendary chest at ilvl 60 loses to a Legendary
            // weapon at ilvl 65, and any higher rarity beats both.
            Item strongest = null;
            foreach (Item item in new[] { g.chestItem, g.helmItem, g.weaponItem, g.handsItem, g.feetItem, g.offhandItem })
            {
                if (item == null || item.rarity < Rarity.Legendary) continue;
                if (strongest == null || item.rarity > strongest.rarity
                    || (item.rarity == strongest.rarity && item.ilvl > strongest.ilvl)) strongest = item;
            }
            // Without a Legendary-or-better piece, no aura is added.
            if (strongest == null) return;
            GearEra era = GearStyle.EraOf(strongest);
            int craft = GearStyle.Craft(strongest);
            // Each call that reaches here adds a new GearAura to the rig's object. The floaters
            // added below register with this same instance.
            var gear = r.gameObject.AddComponent<GearAura>();
            gear.Setup(r.torso, era, craft, GearStyle.GlowOf(era, strongest.Glow), st.scale);
            if (craft < 4) return; // 4-6 add a halo of shards.

            // The shard mesh is built once and stored under "float|shard" with a single "#glow"
            // channel. Later characters reuse it from ornamentMeshes.
            if (!ornamentMeshes.TryGetValue("float|shard", out Mesh shard))
            {
                // Two six-sided pyramids base to base.
                var sb = new MeshBuilder();
                sb.Prism(new Vector3(0, -0.07f, 0), 0f, 0.045f, 0.07f, 6, Mathf.PI / 6f, true);
                sb.Prism(Vector3.zero, 0.045f, 0f, 0.12f, 6, Mathf.PI / 6f, true);
                shard = sb.Build("float|shard");
                ornamentMeshes["float|shard"] = shard;
                ornamentChannels[shard] = new[] { "#glow" };
            }
            // The material takes the same era glow colour that Setup received, so the shards match
            // the aura.
            var mat = GlowMaterial(GearStyle.GlowOf(era, strongest.Glow), craft);
            // Three floaters are spaced evenly at phases 0, 2π/3 and 4π/3 (0°, 120°, 240°). Each
            // is parented to the torso and scaled by 1.6 × st.scale, so a scale of 1 gives 1.6.
            for (int i = 0; i < 3; i++)
            {
                var s = Art.MeshObject("Floater", shard, mat, r.torso, Vector3.zero, false);
                s.transform.localScale = Vector3.one * st.scale * 1.6f;
                gear.AddFloater(s.transform, i * Mathf.PI * 2f / 3f);
            }
        }

        /// <summary>Mainhand decor: the weapon's tier, character, and accent material.</summary>
        private static void WeaponOrnament(Transform holder, ReferenceEquipmentSpec spec,
            Item item, HumanoidStyle st, GearLook gear, PlayerClass cls)
        {
            // The body-glow check is the same one EraFlourish uses, so a glowing body gets neither
            // the aura nor the weapon decor.
            if (item == null || !spec.Present || !ReferenceEquipmentCatalog.EraGear
                || st.bodyGlow.maxColorComponent > 0.001f) return;
            int craft = GearStyle.Craft(item);
            if (craft < 1) return; // plain Crude/Common iron stays the reference's bare staff/bow/mace
            GearEra era = spec.Era;
            Bounds b = LocalBounds(holder);
            // The variant is a deterministic hash of the item, so identical items pick identical
            // kit variants and share cached meshes.
            int variant = WeaponVariant(item);
            Color active = Color.clear;
            int arch = -1;
            // In the ascending era/craft range, the aura colour comes from ItemAuraPalette17 and
            // is reduced to an archetype. Otherwise arch stays -1, which the key encodes as "m-1".
            if (Ascends20(era, craft)) { active = ItemAuraPalette17.ColorFor(item, gear); arch = Archetype20(active); }
            // Anything that changes geometry must be in this key. Colours are applied later
            // through materials, so two items that differ only in glow share one mesh.
            string key = "wpn|" + cls + "|" + spec.ModelKey + "|" + era + "|"
                + craft + "|" + variant + "|m" + arch + (Gems20 ? "|g" : "");
            if (!ornamentMeshes.TryGetValue(key, out Mesh mesh))
            {
                var kit = new Orn { craft = craft };
                // Staff and bow get their own kits, and every other WeaponKind falls through to
                // BladeKit. BladeKit also gets bounds sliced from holder points with z between 35%
                // and 80% of b.max.z; for max.z 1.0 that is 0.35 to 0.8.
                if (st.weapon == WeaponKind.Staff) StaffKit(kit, b, era, craft, variant);
                else if (st.weapon == WeaponKind.Bow) BowKit(kit, b, era, craft, variant);
                else BladeKit(kit, b, SliceBounds(holder, p => p.z > b.max.z * 0.35f && p.z < b.max.z * 0.8f, b), era, craft, variant);
                if (arch >= 0)
                {
                    // These statics are written only on a cache miss with an archetype, and only
                    // after the era kit has run. They persist after the call, which is where
                    // HipKit reads asc20. ascOrganic20 compares enum order, so it is true for eras
                    // declared before Forged.
                    asc20 = arch; ascTier20 = Tier20(era); ascOrganic20 = (int)era < (int)GearEra.Forged;
                    WeaponAsc20(kit, b, st.weapon);
                }
                // The result is cached even when the mesh is falsy, so a failed build is not
                // retried for this key. Channels are stored only for a real mesh.
                mesh = kit.Build(key, out string[] ch);
                ornamentMeshes[key] = mesh;
                if (mesh) ornamentChannels[mesh] = ch;
            }
            // Passing this guard means a real mesh, and channels were stored alongside it, so the
            // lookup on the next line finds its entry.
            if (!mesh) return;
            string[] channels = ornamentChannels[mesh];
            // The archetype colour wins when ascending. Otherwise the item's era glow is used, and
            // gemColor20 falls back to GemColor20(item) on the same rule before the materials are
            // made.
            Color lit = arch >= 0 ? active : GearStyle.GlowOf(era, item.Glow);
            gemColor20 = arch >= 0 ? active : GemColor20(item);
            Material[] mats = ChannelMaterials(channels, era, "weapon", st, gear, lit, craft);
            Art.MeshObject("Ornament", mesh, mats, holder, Vector3.zero, true);
            // Weapon shards start at craft 4, the same threshold EraFlourish uses for its halo.
            if (craft >= 4)
                WeaponShards.Attach(holder, b, st.weapon, GlowMaterial(lit, craft));
        }

        /// <summary>
        /// The hash starts at 17 and multiplies by 31 before adding each name character, then ilvl,
        /// then appearanceBase × 7919. unchecked lets overflow wrap instead of throwing, and a null
        /// name contributes no characters.
        /// </summary>
        private static int WeaponVariant(Item it)
        {
            unchecked
            {
                // For example, name "A" (65), ilvl 10 and appearanceBase 1 give 17·31+65 = 592,
                // then 592·31+10 = 18362, then 18362·31+7919 = 577141 before the final fold.
                int h = 17;
                string n = it.name ?? "";
                for (int i = 0; i < n.Length; i++) h = h * 31 + n[i];
                h = h * 31 + it.ilvl;
                h = h * 31 + it.appearanceBase * 7919;
                // XOR with h shifted right by PCount mixes high bits into the low ones. The mask
                // clears the sign bit, so the result is non-negative even after h wraps negative.
                return (h ^ (h >> PCount)) & 0x7FFFFFFF;
            }
        }

        /// <summary>Spec charm dangling off the belt tag, for jewelry-style body boxing.</summary>
        private static void Charm(Orn o, Vector3 at, GearEra era, int craft)
        {
            // A thin stem hangs from at, and the pendant anchor d sits 0.10 below at, at the
            // stem's lower end. Craft is used only by the Lodestar branch.
            o.Box(2, at + new Vector3(0, -0.04f, 0), new Vector3(0.018f, 0.08f, 0.018f), default);
            Vector3 d = at + new Vector3(0, -0.10f, 0);
            switch (era)
            {
                case GearEra.Rustic: o.Box(1, d, new Vector3(0.045f, 0.045f, 0.045f), new Vector3(0, 45, 0)); break;
                case GearEra.Hunter: o.Spike(0, d + new Vector3(0, 0.02f, 0), new Vector3(180, 0, 0), 0.08f, 0.035f); break;
                case GearEra.Wilds:
                    o.Spike(1, d + new Vector3(0, 0.02f, 0), new Vector3(180, 0, 0), 0.07f, 0.04f);
                    o.Box(3, d + new Vector3(0, 0.03f, 0), new Vector3(0.025f, 0.025f, 0.025f), default);
                    break;
                case GearEra.Arcane:
                    // Arcane uses two spikes at the same point, one unrotated and one flipped 180
                    // degrees about x, which form a double point.
                    o.Spike(1, d, Vector3.zero, 0.05f, 0.045f);
                    o.Spike(1, d, new Vector3(180, 0, 0), 0.05f, 0.045f);
                    break;
                case GearEra.Forged:
                    o.Box(0, d, new Vector3(0.05f, 0.05f, 0.015f), new Vector3(0, 0, 45f));
                    break;
                case GearEra.Noble:
                    o.Box(1, d, new Vector3(0.055f, 0.055f, 0.015f), default);
                    o.Box(3, d + new Vector3(0, 0, 0.01f), new Vector3(0.025f, 0.025f, 0.01f), new Vector3(0, 0, 45f));
                    break;
                case GearEra.Lodestar: LodeFacet(o, d, 0.055f, craft); break;
                // The default cube is rotated 45 degrees about both x and y so it hangs on a
                // corner.
                default: o.Box(3, d, new Vector3(0.04f, 0.04f, 0.04f), new Vector3(45, 45, 0)); break;
            }
        }
    }
}
