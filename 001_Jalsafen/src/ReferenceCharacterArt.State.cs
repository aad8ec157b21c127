using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    // The awakened garb's shared helpers: the cloth colour rules the palettes use, the tier of an
    // item, and the bake and hang steps every cut goes through.
    public static partial class ReferenceCharacterArt
    {
        /// <summary>A cloth tone of a dye: saturation scaled by sat and value by val, each kept in 0..1.</summary>
        static Color AwCloth(Color dye, float sat, float val)
        {
            Color.RGBToHSV(dye, out float h, out float s, out float v);
            Color c = Color.HSVToRGB(h, Mathf.Clamp01(s * sat), Mathf.Clamp01(v * val));
            c.a = dye.a;
            return c;
        }

        /// <summary>The same colour darkened to k of its brightness, alpha kept.</summary>
        static Color AwShadeOf(Color c, float k) => new Color(c.r * k, c.g * k, c.b * k, c.a);

        /// <summary>The colour with its hue turned by shift (a fraction of the wheel).</summary>
        static Color AwHue(Color c, float shift)
        {
            Color.RGBToHSV(c, out float h, out float s, out float v);
            Color o = Color.HSVToRGB(Mathf.Repeat(h + shift, 1f), s, v);
            o.a = c.a;
            return o;
        }

        /// <summary>The garb tier 0..4: the item's own tier (0..3), one more for a mythic.</summary>
        static int AwTier(Item item)
        {
            if (item == null) return 0;
            return Mathf.Clamp(item.tier + (item.rarity >= Rarity.Mythic ? 1 : 0), 0, 4);
        }

        /// <summary>The glow the garb's lit parts share: the look's own glow for the slot when it
        /// has one, else the item's glow as its era shows it.</summary>
        static Color AwLight(Item item, GearLook g, int t)
        {
            if (item == null) return Color.black;
            Color look = item.slot == Slot.Helm ? g.helmGlow : g.chestGlow;
            if (look.maxColorComponent > 0.05f) return look;
            return GearStyle.GlowOf(GearStyle.EraOf(item), item.Glow);
        }

        /// <summary>Bakes each cut into one mesh with a submesh per channel and caches the set
        /// under key in awWardrobe, so later calls with the same key skip the cutting.</summary>
        static AwPartMesh[] AwBake(string key, AwCut[] cuts)
        {
            var parts = new AwPartMesh[cuts.Length];
            for (int i = 0; i < cuts.Length; i++)
            {
                AwCut c = cuts[i];
                parts[i] = new AwPartMesh
                {
                    mesh = c.Build(key + "#" + i, out string[] channels),
                    channels = channels, pos = c.pos, rot = c.rot,
                    spin = c.spin, pulse = c.pulse, sway = c.sway
                };
            }
            awWardrobe[key] = parts;
            return parts;
        }

        /// <summary>Hangs one baked part on a bone: a rigid "AwakenedGarb" holder at the rig's
        /// scale, the mesh with each channel's material from the palette, mirrored across X for
        /// the left side, and the part's spin, pulse and sway. An owned part is bound to its item
        /// so the equipment lookups find it.</summary>
        static void AwHang(AwPartMesh part, Transform bone, float scale, string name,
            Dictionary<string, Material> mats, Item item, Slot slot, bool own, bool shadows, bool mirror,
            List<GameObject> made)
        {
            if (part == null || !part.mesh || !bone) return;
            var mm = new Material[part.channels.Length];
            for (int i = 0; i < mm.Length; i++) mats.TryGetValue(part.channels[i], out mm[i]);
            GameObject holder = RigidContainer(bone, "AwakenedGarb", scale);
            if (mirror) holder.transform.localScale = new Vector3(-scale, scale, scale);
            GameObject go = Art.MeshObject(name, part.mesh, mm, holder.transform, part.pos, shadows);
            go.transform.localRotation = Quaternion.Euler(part.rot);
            if (part.spin != 0f) go.AddComponent<Spinner>().degPerSec = part.spin;
            if (part.pulse > 0f) go.AddComponent<AwPulse>().amp = part.pulse;
            if (part.sway > 0f) go.AddComponent<AwSway>().amp = part.sway;
            if (own) BindArmour(go, item, slot, "aw_" + name);
            made?.Add(holder);
        }
    }
}
