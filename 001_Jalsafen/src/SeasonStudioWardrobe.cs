/*
 * Loads one studio outfit prefab per player class from Resources and clones the children of each
 * requested slot onto the matching bones of a HumanoidRig. Mount walks the slot bits of the
 * caller's mask. For each slot it finds a child of the same name in the prefab and passes it to
 * MountPiece. MountPiece checks that every child names a known bone before it clones anything, so
 * a slot mounts whole or not at all. It also hides the class armour that the piece covers. The
 * returned mask holds only the bits of slots that actually mounted.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    // Battle Pass studio outfits mounted onto the class's own rig bones.
    internal static class SeasonStudioWardrobe
    {
        /// <summary>
        /// Indexed by (int)PlayerClass in the same order as the sets array in SeasonWardrobe, which
        /// decodes item ids against these names.
        /// </summary>
        private static readonly string[] Sets = { "emerald", "", "violet", "ember", "reaper", "gold" };
        /// <summary>
        /// Position here is the bit position in every mask: slot i is bit 1 &lt;&lt; i, so helm is
        /// bit 0 and aura is bit 7.
        /// </summary>
        private static readonly string[] Slots =
            { "helm", "gloves", "boots", "armor", "cape", "weapon", "offhand", "aura" };
        private static readonly GameObject[] Models = new GameObject[Sets.Length];
        private static readonly bool[] Loaded = new bool[Sets.Length];

        // Indices into Slots.
        private const int HelmIndex = 0, GlovesIndex = 1, BootsIndex = 2, ArmorIndex = 3,
                          CapeIndex = 4, AuraIndex = 7;

        internal static int Mount(HumanoidRig rig, PlayerClass cls, float scale, int mask, bool remote,
                                  bool live = false)
        {
            int c = (int)cls;
            // An out-of-range class, an empty mask or an empty set name returns 0 before any asset
            // load.
            if (mask == 0 || c < 0 || c >= Sets.Length || Sets[c].Length == 0) return 0;
            if (!Loaded[c])
            {
                Models[c] = Resources.Load<GameObject>("JalsafenArt/BattlePass/StudioSets/" + Sets[c]);
                // Set even when the load returned null, so a missing prefab is looked up once and
                // every later call returns 0.
                Loaded[c] = true;
            }
            GameObject set = Models[c];
            if (!set) return 0;

            int mounted = 0;
            for (int slot = 0; slot < Slots.Length; slot++)
            {
                int bit = 1 << slot;
                // Auras of remote players are skipped while Ghosts.OthersFx is 0.
                if ((mask & bit) == 0 || (remote && slot == AuraIndex && Ghosts.OthersFx == 0)) continue;
                Transform piece = set.transform.Find(Slots[slot]);
                // Only successful slots add their bit: with mask 0b1001, a helm that mounts and an
                // armour that fails, the result is 1.
                if (piece && MountPiece(rig, piece, scale, slot, live)) mounted |= bit;
            }
            return mounted;
        }

        private static bool MountPiece(HumanoidRig rig, Transform piece, float scale, int slot, bool live)
        {
            if (piece.childCount == 0) return false;
            // Validation pass: one unknown bone name rejects the slot before any renderer is
            // hidden or clone made.
            foreach (Transform c in piece)
                if (!TargetBone(rig, c.name)) return false;
            if (slot == CapeIndex && rig.cape)
                foreach (MeshRenderer r in rig.cape.GetComponentsInChildren<MeshRenderer>(true))
                    r.forceRenderingOff = true;
            foreach (Transform c in piece)
            {
                Transform target = TargetBone(rig, c.name);
                // Helm, gloves, boots and armour hide the armour they cover; cape, weapon, offhand
                // and aura do not.
                if (slot < CapeIndex) HideUnderlyingArmour(target, slot);
                GameObject g = UnityEngine.Object.Instantiate(c.gameObject, target, false);
                g.name = "Season " + piece.name;
                g.transform.localScale = Vector3.one * scale;
                // Each clone takes the bone's layer so it is drawn and culled like the rig it sits
                // on.
                foreach (Transform t in g.GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = target.gameObject.layer;
                // Only live armour mounted on the hips is handed to SeasonSkirtFollow, which
                // checks the config switch and the parent bone again.
                if (live && slot == ArmorIndex && target == rig.hips)
                    SeasonSkirtFollow.Mount(g, rig);
            }
            return true;
        }

        private static Transform TargetBone(HumanoidRig rig, string name)
        {
            switch (name)
            {
                case "head": return rig.head;
                case "torso": return rig.torso;
                case "hips": return rig.hips;
                case "armL": return rig.armL;
                case "armR": return rig.armR;
                case "legL": return rig.legL;
                case "legR": return rig.legR;
                case "cape": return rig.cape;
                // Looks only at direct children of armR; a missing arm or child gives null, which
                // fails the whole slot.
                case "drawElbow": return rig.armR ? rig.armR.Find("drawElbow") : null;
                default: return null;
            }
        }

        // Hide the class's own armour renderers on this bone that the studio piece covers.
        internal static void HideUnderlyingArmour(Transform bone, int slot)
        {
            // The helm is mapped to Slot.Helm. Armor, and any other slot, hides Slot.Chest.
            Slot covered = slot == BootsIndex ? Slot.Boots
                : slot == GlovesIndex ? Slot.Gloves
                : slot == HelmIndex ? Slot.Helm : Slot.Chest;
            foreach (Transform part in bone)
            {
                string n = part.name;
                // These two containers are searched for renderers of the covered slot as a whole,
                // without the Geometry filtering below.
                if (n == "ReaperGear" || n == "AwakenedGarb") { HideSlotRenderers(part, covered); continue; }
                // Only children whose names end in Geometry are searched, except the weapon and
                // offhand ones.
                if (!n.EndsWith("Geometry", StringComparison.Ordinal)
                    || n == "WeaponGeometry" || n == "OffhandGeometry") continue;
                foreach (Transform honest in part)
                {
                    // Children whose names contain _base_ stay visible.
                    if (honest.name.Contains("_base_")) continue;
                    HideSlotRenderers(honest, covered);
                }
            }
        }

        private static void HideSlotRenderers(Transform part, Slot slot)
        {
            foreach (MeshRenderer r in part.GetComponentsInChildren<MeshRenderer>(true))
            {
                ReferenceItemVisual v = r.GetComponentInParent<ReferenceItemVisual>();
                // A renderer with no ReferenceItemVisual above it is hidden whatever the slot; one
                // with a visual is hidden only when the slot matches.
                if (!v || v.Slot == slot) r.forceRenderingOff = true;
            }
        }
    }
}
