using UnityEngine;

namespace Jalsafen
{
    public static partial class ReferenceCharacterArt
    {
        // Short trailing soul mote for ethereal spirit caps.
        private static void Wisp20(Orn o, int soul, Vector3 p)
        {
            o.Box(soul, p, new Vector3(0.09f, 0.09f, 0.09f), new Vector3(0f, 0f, 45f));
            o.Box(soul, p + new Vector3(0.01f, 0.1f, 0f), new Vector3(0.045f, 0.07f, 0.045f), default);
        }

        // Tier-scaled spirit cap: style 0 = flame crest (side flames from
        // tier 1), style 1 = crystal crown, otherwise a skull topped with a
        // flame from tier 1. Tier 2 adds orbiting motes, tier 3 adds more
        // motes and a crown band.
        private static void MythHelm20(Orn o, float top, int tier, int style, int bone, int dark, int soul)
        {
            // Tier 3 gives scale 1.18; only flame heights and crystal size use it, while positions
            // stay fixed.
            float scale = 1f + tier * 0.06f;
            switch (style)
            {
                case 0:
                    Flame20(o, soul, 0f, top, -0.1f, 0.3f * scale, 0.18f);
                    if (tier >= 1)
                        for (int side = -1; side <= 1; side += 2)
                            Flame20(o, soul, side * 0.22f, top - 0.05f, -0.1f, 0.2f * scale, 0.13f);
                    break;
                case 1:
                    CrystalRing20(o, new Vector3(0f, top + 0.12f, -0.06f), 0.34f, tier >= 1 ? 6 : 5, 0.17f * scale, 0.1f);
                    break;
                default:
                    Skull(o, bone, 3, dark, new Vector3(0f, top + 0.22f, -0.12f), 0.18f);
                    if (tier >= 1)
                        Flame20(o, soul, 0f, top + 0.35f, -0.12f, 0.17f * scale, 0.1f);
                    break;
            }

            // Aura ring crown of spiritfire motes from tier 2.
            int motes = tier >= 3 ? 8 : tier == 2 ? 4 : 0;
            for (int i = 0; i < motes; i++)
            {
                // The half-step offset starts the motes between the cardinal directions; with 4
                // motes they sit at 45, 135, 225 and 315 degrees, and the alternating 0.07 lift
                // staggers neighbours.
                float a = (i + 0.5f) * Mathf.PI * 2f / motes;
                Wisp20(o, soul, new Vector3(Mathf.Cos(a) * 0.6f, 0.36f + ((i % 2) * 0.07f), -0.1f + Mathf.Sin(a) * 0.56f));
            }

            // Top tier gets a crown band.
            if (tier >= 3)
                o.Band(3, new Vector3(0f, 0f, -0.1f), 0.35f, 0.31f, 0.04f, 0.04f);
        }

        // Second spirit-cap pass: a halo ring with five spokes that widens
        // with tier, then a style crest (flames, crystal arcs or skulls) that
        // grows with tier; higher tiers add further crystal rings.
        private static void MythHelmPass20(Orn o, float top, int tier, int style, int bone, int dark, int soul)
        {
            // Tier grows this pass faster than the first pass (0.1 per tier against 0.06); tier 3
            // gives scale 1.3 and a halo radius of 0.728.
            float scale = 1f + tier * 0.1f;
            float ring = 0.56f * scale;
            Vector3 core = new Vector3(0f, 0.66f, -0.52f);
            HaloRing(o, soul, core, ring, 0.1f, 0.06f, 16);
            for (int i = -2; i <= 2; i++)
            {
                // Spokes span -90 to 90 degrees in 45-degree steps around straight up, so they fan
                // over the top half of the halo only.
                float ang = 90f + (i * 45f);
                Vector3 dir = new Vector3(Mathf.Cos(ang * Mathf.Deg2Rad), Mathf.Sin(ang * Mathf.Deg2Rad), 0f);
                // Each spoke is pushed 0.19 past the halo radius and rotated by ang - 90 so its
                // long axis points outward; at tier 0 spokes sit 0.75 from the core, and only the
                // centre spoke is taller.
                o.Box(soul, core + (dir * (ring + 0.19f)), new Vector3(0.12f, i == 0 ? 0.38f : 0.28f, 0.06f), new Vector3(0f, 0f, ang - 90f));
            }

            switch (style)
            {
                case 0:
                    Flame20(o, soul, 0f, top, -0.1f, 0.46f * scale, 0.24f);
                    for (int s = -1; s <= 1; s += 2)
                        Flame20(o, soul, s * 0.26f, top - 0.06f, -0.1f, 0.32f * scale, 0.17f);
                    if (tier >= 2)
                        CrystalRing20(o, new Vector3(0f, top + (0.52f * scale), -0.1f), 0.34f, 6, 0.2f, 0.1f);
                    break;
                case 1:
                    // The crystal count rises by one per tier, so tier 3 has nine crystals.
                    CrystalRing20(o, new Vector3(0f, top + 0.18f, -0.06f), 0.46f, 6 + tier, 0.28f * scale, 0.13f);
                    if (tier >= 2)
                        CrystalRing20(o, new Vector3(0f, top + (0.5f * scale), -0.06f), 0.24f, 4, 0.2f, 0.1f);
                    break;
                default:
                    for (int side = -1; side <= 1; side += 2)
                        Skull(o, bone, 3, dark, new Vector3(side * 0.54f, top + 0.06f, -0.12f), 0.17f);
                    Skull(o, bone, 3, dark, new Vector3(0f, top + 0.3f, -0.12f), 0.22f);
                    if (tier >= 2)
                        CrystalRing20(o, new Vector3(0f, top + 0.66f, -0.1f), 0.3f, 6, 0.18f, 0.09f);
                    break;
            }

            if (tier >= 3)
                CrystalRing20(o, core + new Vector3(0f, 0f, 0.03f), ring + 0.34f, 8, 0.2f, 0.1f);
        }
    }
}
