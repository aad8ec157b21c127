/*
 * Assembles a humanoid character's visual hierarchy on a HumanoidRig: joint pivots, then body
 * geometry, then weapon and offhand props, then glow effects and the weapon pose. Build derives a
 * class from the weapon kind and picks one of four body paths: scythe (soulreaper body plus reaper
 * gear and an optional reaper skin), katana (awakened garb), modular equipment-driven parts, or
 * the fixed per-class model set. The static reaperSkinNow is set only while reaper gear is being
 * built and is reset in a finally block, so code called during that window can read it. Quality
 * meshes built here go into a static cache keyed by part, base and family, and BindArmour keeps at
 * most one ReferenceItemVisual per module.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
namespace Jalsafen {
public static partial class ReferenceCharacterArt {
    /// <summary>
    /// Replaces c with the reaper aura colour only for helm or chest slots on a rig that carries a
    /// ReaperSkinMark with a skin other than None; in every other case c keeps the value passed in.
    /// </summary>
    public static void ReaperSkinLight(HumanoidRig rig, Slot slot, ref Color c) {
        if (!rig || (slot != Slot.Helm && slot != Slot.Chest)) return;
        var m = rig.GetComponent<ReaperSkinMark>();
        if (m && m.skin != ReaperSkin.None) c = ReaperSkinAura1;
    }
    /// <summary>
    /// With no ReaperSkinFor delegate assigned, this always yields None, so no reaper skin is ever
    /// applied.
    /// </summary>
    static ReaperSkin ReaperSkinOf(HumanoidRig r, GearLook g) {
        return ReaperSkinFor != null ? ReaperSkinFor(r, g) : ReaperSkin.None;
    }

    /// <summary>
    /// Matches by reference against the two lazily created skin items, so a separately created item
    /// with the same fields does not count.
    /// </summary>
    static bool IsReaperSkinItem(Item item) {
        return item != null && (item == reaperSkinHelm || item == reaperSkinChest);
    }

    /// <summary>
    /// The skin argument is ignored; every skin maps to the same cloth key.
    /// </summary>
    static string ReaperSkinCloth(ReaperSkin _) { return "ref05_cloth_purple"; }

    /// <summary>
    /// With None the look is returned unchanged; otherwise the helm and chest are overwritten with
    /// the shared skin items at tier 3, white tint and the aura glow.
    /// </summary>
    public static GearLook ReaperSkinLook(GearLook g, ReaperSkin skin) {
        if (skin == ReaperSkin.None) return g;
        // Only the helm is null-checked because both items are always created together in this
        // block, and they are reused by every later call.
        if (reaperSkinHelm == null) {
            reaperSkinHelm = new Item { name = "#skin1", slot = Slot.Helm,
                rarity = Rarity.Mythic, ilvl = 216, anyClass = false, forClass = PlayerClass.Soulreaper, dye = Color.white, tier = 3, appearanceBase = 4, visualDesign = 2 };
            reaperSkinChest = new Item { name = "#skin1", slot = Slot.Chest,
                rarity = Rarity.Mythic, ilvl = 216, anyClass = false, forClass = PlayerClass.Soulreaper, dye = Color.white, tier = 3, appearanceBase = 2, visualDesign = 2 };
        }
        // Marking the equipment as specified matters downstream: BuildOriginalBody only binds body
        // modules to items when this flag is set, so with the scythe's forced soul flag the torso,
        // hips and cape bind to the skin chest.
        g.equipmentSpecified = true;
        g.helmItem = reaperSkinHelm;
        g.helmTier = 3; g.helmTint = Color.white; g.helmGlow = ReaperSkinAura1;
        g.chestItem = reaperSkinChest;
        g.chestTier = 3; g.chestTint = Color.white; g.chestGlow = ReaperSkinAura1;
        return g;
    }
    /// <summary>
    /// Reapplies a skin to a rig that is already built. It does nothing for None, a missing rig, or
    /// a style whose body glow has any channel above 0.001, which is the same test Build uses to
    /// suppress the skin.
    /// </summary>
    public static void DressReaperSkin(HumanoidRig r, HumanoidStyle st, GearLook g, ReaperSkin skin) {
        if (skin == ReaperSkin.None || !r || st.bodyGlow.maxColorComponent > 0.001f) return;
        foreach (var p in new[] { r.head, r.torso, r.hips, r.armL, r.armR, r.legL, r.legR }) {
            if (!p) continue;
            for (int i = p.childCount - 1; i >= 0; i--) {
                var c = p.GetChild(i);
                // Only reaper gear children and, under the head, soulreaper head models are
                // removed; all other attachments stay.
                if (c.name == "ReaperGear" || (p == r.head && c.name.StartsWith("ref05_soulreaper_head", StringComparison.Ordinal))) {
                    // Destroy takes effect at the end of the frame, so the child is deactivated
                    // first to hide it immediately, before the new gear is built beside it.
                    c.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(c.gameObject);
                }
            }
        }
        // An existing mark is reused rather than a second one being added, so repeated dressing
        // leaves one mark for ReaperSkinLight to read.
        var m = r.GetComponent<ReaperSkinMark>();
        if (!m) m = r.gameObject.AddComponent<ReaperSkinMark>();
        m.skin = skin;
        // Code reached through SafeReaperGear can read the active skin from this static only
        // during the call. The finally block restores None even if an exception propagates, so a
        // later build never sees a stale skin.
        reaperSkinNow = skin;
        try {
            SafeReaperGear(r, st, ReaperSkinLook(g, skin));
        } finally {
            reaperSkinNow = ReaperSkin.None;
        }
    }

    /// <summary>
    /// These expose the sizes of the static caches shared by every rig this class builds.
    /// </summary>
    public static int QualityMeshCacheCount => qualityMeshes.Count;
    public static int MaterialCacheCount => materials.Count;
    public static int OutlineCacheCount => outlineMeshes.Count;

    /// <summary>
    /// Call once on a rig with no joints yet: it creates every pivot, so a second call on the same
    /// rig would add a duplicate hierarchy and duplicate components.
    /// </summary>
    public static void Build(HumanoidRig r, HumanoidStyle st, GearLook g) {
        float s = st.scale; bool katana = st.weapon == WeaponKind.Katana;
        // Sword maps to Warrior, Dagger or Katana to Duelist, Staff to Taoist, and anything else,
        // Bow and Scythe included, to Ranger. The scythe body ignores this and uses the
        // "soulreaper" key directly.
        PlayerClass cls = st.weapon == WeaponKind.Sword ? PlayerClass.Warrior
            : (st.weapon == WeaponKind.Dagger || katana) ? PlayerClass.Duelist
            : st.weapon == WeaponKind.Staff ? PlayerClass.Taoist : PlayerClass.Ranger;
        // Katana forces the awakened flag and scythe forces the soul flag. In BuildOriginalBody,
        // awakened suppresses the cape model, and either flag enables item binding.
        if (katana) st.awakened = true;
        bool scythe = st.weapon == WeaponKind.Scythe; if (scythe) st.soul = true;
        string cls5 = ReferenceEquipmentCatalog.ClassKey(cls);

        // Hip height is 0.865 × scale for duelists and 0.78 × scale otherwise; at scale 1.2 that
        // gives 1.038 versus 0.936.
        r.hips = HumanoidRig.Pivot("hips", r.transform, new Vector3(0, (cls == PlayerClass.Duelist ? .865f : .78f) * s, 0));
        r.torso = HumanoidRig.Pivot("torso", r.hips, Vector3.zero);
        r.head = HumanoidRig.Pivot("head", r.torso, Vector3.up * .62f * s);
        r.armL = HumanoidRig.Pivot("armL", r.torso, new Vector3(-.36f, .55f, 0) * s);
        r.armR = HumanoidRig.Pivot("armR", r.torso, new Vector3(.36f, .55f, 0) * s);
        r.legL = HumanoidRig.Pivot("legL", r.hips, Vector3.left * .19f * s);
        r.legR = HumanoidRig.Pivot("legR", r.hips, Vector3.right * .19f * s);
        r.armL.localRotation = Quaternion.Euler(0, 0, -8f);
        // The right arm tilts 20 degrees for Taoists and 8 degrees for everyone else, mirroring
        // the left arm's -8.
        r.armR.localRotation = Quaternion.Euler(0, 0, (cls == PlayerClass.Taoist ? 20f : 8f));

        // The pose component exists before the bodies because BuildDrawArm stores its arm binding
        // on it. It is applied only at the end, once the weapon, tips and string pivots exist.
        var weaponPose = r.gameObject.AddComponent<ReferenceWeaponPose>();
        weaponPose.rig = r; weaponPose.kind = st.weapon; weaponPose.scale = s;
        // Rangers always take the modular path unless an earlier branch wins. Other classes take
        // it once any armour item is set; for example, a Warrior with only gloves is built
        // modularly.
        bool modularBody = !katana &&
            (cls == PlayerClass.Ranger || g.helmItem != null || g.chestItem != null || g.handsItem != null || g.feetItem != null);

        if (scythe) {
            // A visible body glow disables the skin; otherwise the delegate chooses it.
            reaperSkinNow = st.bodyGlow.maxColorComponent > 0.001f ? ReaperSkin.None : ReaperSkinOf(r, g);
            try {
                var look = reaperSkinNow != ReaperSkin.None ? ReaperSkinLook(g, reaperSkinNow) : g;
                if (reaperSkinNow != ReaperSkin.None) r.gameObject.AddComponent<ReaperSkinMark>().skin = reaperSkinNow;
                BuildOriginalBody(r, st, look, "soulreaper");
                SafeReaperGear(r, st, look);
            } finally {
                reaperSkinNow = ReaperSkin.None;
            }
        } else if (katana) {
            BuildOriginalBody(r, st, g, cls5);
            SafeAwakenedGarb(r, st, g);
        } else if (modularBody) {
            BuildModularBody(r, st, g, cls, weaponPose);
        } else {
            BuildOriginalBody(r, st, g, cls5);
        }

        // Without specified equipment, default weapon and offhand props are shown. With it, each
        // prop appears only if the matching item exists.
        bool includeWeapon = !g.equipmentSpecified || g.weaponItem != null;
        bool includeOffhand = !g.equipmentSpecified || g.offhandItem != null;
        // The scythe resolves its specs without items, but those specs are only used by the
        // generic prop blocks, which the scythe branch disables.
        var weaponSpec = ReferenceEquipmentCatalog.Resolve(scythe ? null : g.weaponItem, cls, Slot.Weapon);
        var offSpec = ReferenceEquipmentCatalog.Resolve(scythe ? null : g.offhandItem, cls, Slot.Offhand);

        if (scythe) {
            BuildReaperEyes(r.head, s);
            if (includeWeapon) {
                r.weapon = HumanoidRig.Pivot("weapon", r.armR, new Vector3(.05f, -.61f, .08f) * s);
                var weaponGeometry = RigidContainer(r.weapon, "WeaponGeometry", s);
                BuildReaperScythe(weaponGeometry.transform, st, g);
                if (g.equipmentSpecified) WeaponAura.Attach(weaponGeometry.transform, g.weaponItem);
                r.weaponTip = HumanoidRig.Pivot("tip", r.weapon, new Vector3(1.5f, .8f, 0) * s);
            }
            if (includeOffhand) {
                r.offhand = HumanoidRig.Pivot("offhand", r.armL, new Vector3(0, -.7f, .08f) * s);
                var offGeometry = RigidContainer(r.offhand, "OffhandGeometry", s);
                BuildReaperLantern(offGeometry.transform, st, g);
                r.offTip = HumanoidRig.Pivot("tip", r.offhand, new Vector3(0, -.53f, 0) * s);
            }
            // Clearing both flags makes the generic prop blocks below skip, because the scythe has
            // already built its own scythe and lantern.
            includeWeapon = includeOffhand = false;
        }

        if (katana) {
            // Only an equipped helm owns the forehead.
            if (g.helmItem == null) BuildAwakenedBand(r.head, s);
            if (includeWeapon) {
                r.weapon = HumanoidRig.Pivot("weapon", r.armR, new Vector3(.02f, -.6f, .06f) * s);
                var weaponGeometry = RigidContainer(r.weapon, "WeaponGeometry", s);
                BuildAwakenedBlade(weaponGeometry.transform, st, g);
                if (g.equipmentSpecified) WeaponAura.Attach(weaponGeometry.transform, g.weaponItem);
                r.weaponTip = HumanoidRig.Pivot("tip", r.weapon, new Vector3(0, .1f, 1.15f) * s);
            }
            if (includeOffhand) {
                r.offhand = HumanoidRig.Pivot("offhand", r.armL, Vector3.zero);
                var offGeometry = RigidContainer(r.offhand, "OffhandGeometry", s);
                BuildAwakenedBracer(offGeometry.transform, st, g);
                if (g.equipmentSpecified) WeaponAura.Attach(offGeometry.transform, g.offhandItem);
                r.offTip = HumanoidRig.Pivot("tip", r.offhand, new Vector3(0, -.62f, .1f) * s);
            }
            includeWeapon = includeOffhand = false;
        }

        if (includeWeapon) {
            // The catalog anchor supplies the socket, grip and tip. The weapon goes on the left
            // arm only when the socket is ArmLeft, and on the right arm otherwise.
            var weaponAnchor = ReferenceEquipmentCatalog.Anchors(cls, Slot.Weapon, false);
            var weaponParent = weaponAnchor.Socket == ReferenceEquipmentSocket.ArmLeft ? r.armL : r.armR;
            r.weapon = HumanoidRig.Pivot("weapon", weaponParent, weaponAnchor.Grip * s);
            string wk = cls switch { PlayerClass.Duelist => "ref05_dagger", PlayerClass.Warrior => "ref05_sword",
                PlayerClass.Ranger => "ref05_bow", _ => "ref05_staff" };
            // A resolved item supplies the model key; otherwise a class default is used, with
            // Taoist as the fallback case through the staff.
            string weaponModel = weaponSpec.Present ? weaponSpec.ModelKey : wk;
            // Duelist props are drawn 1.18 times larger. The tip offset is multiplied by the same
            // factor so it stays at the visual end; for example, a tip at z 0.5 with scale 1 lands
            // at 0.59.
            float weaponVisualScale = cls == PlayerClass.Duelist ? 1.18f : 1f;
            var weaponGeometry = RigidContainer(r.weapon, "WeaponGeometry", s * weaponVisualScale);
            Attach(weaponModel, weaponGeometry.transform, 1f, st, g, "weapon", 0f, false);
            BindEquipment(r.weapon, weaponGeometry.transform, g, Slot.Weapon, weaponModel, st, cls);
            if (g.equipmentSpecified) WeaponOrnament(weaponGeometry.transform, weaponSpec, g.weaponItem, st, g, cls);
            // The era and quality suffix is added only for specified, present gear while era gear
            // is enabled. For example, era 2 and quality 3 append "_e2c3" to the prop outline key.
            AddModuleOutline(PropOutlineKey(weaponSpec, weaponModel) +
                (g.equipmentSpecified && weaponSpec.Present && ReferenceEquipmentCatalog.EraGear ?
                 "_e" + ((int)weaponSpec.Era) + "c" + ((int)weaponSpec.Quality) : ""), weaponGeometry);
            if (g.equipmentSpecified) WeaponAura.Attach(weaponGeometry.transform, g.weaponItem);
            r.weaponTip = HumanoidRig.Pivot("tip", r.weapon, weaponAnchor.Tip * s * weaponVisualScale);
            if (st.weapon == WeaponKind.Bow) {
                r.bowString = HumanoidRig.Pivot("string", r.weapon, Vector3.forward * -.27f * s);
                // The unit box mesh is built once and shared by both string halves; the pose
                // component positions and stretches the two transforms it is given.
                if (!stringUnit) { var m = new MeshBuilder(); m.Box(Vector3.zero, Vector3.one); stringUnit = m.Build("Reference05_StringUnit"); }
                weaponPose.stringLower = Art.MeshObject("lowerString", stringUnit, Art.Mat("white", Art.Hex("e4d8bc"), null, .05f), r.bowString, Vector3.zero, false).transform;
                weaponPose.stringUpper = Art.MeshObject("upperString", stringUnit, Art.Mat("white", Art.Hex("e4d8bc"), null, .05f), r.bowString, Vector3.zero, false).transform;
            }
        }

        if (includeOffhand) {
            // An orb offhand changes the anchor set and the pivot name, makes r.orb refer to the
            // same pivot, and uses the orb itself as the offhand tip.
            bool orb = offSpec.Present && offSpec.UsesOrb;
            var offhandAnchor = ReferenceEquipmentCatalog.Anchors(cls, Slot.Offhand, orb);
            // A torso socket hangs the offhand from the torso, for example a quiver; every other
            // socket uses the left arm.
            Transform offhandParent = offhandAnchor.Socket == ReferenceEquipmentSocket.Torso ? r.torso : r.armL;
            r.offhand = HumanoidRig.Pivot(orb ? "orb" : "offhand", offhandParent, offhandAnchor.Grip * s);
            r.offhand.localRotation = Quaternion.Euler(offhandAnchor.IdleEuler);
            if (orb) r.orb = r.offhand;
            string ok = cls switch { PlayerClass.Duelist => "ref05_dagger", PlayerClass.Warrior => "ref05_shield",
                PlayerClass.Ranger => "ref05_quiver", _ => "ref05_seal" };
            string offModel = offSpec.Present ? offSpec.ModelKey : ok;
            float offVisualScale = cls == PlayerClass.Duelist ? 1.18f : 1f;
            var offGeometry = RigidContainer(r.offhand, "OffhandGeometry", s * offVisualScale);
            Attach(offModel, offGeometry.transform, 1f, st, g, "offhand", 0f, false);
            BindEquipment(r.offhand, offGeometry.transform, g, Slot.Offhand, offModel, st, cls);
            AddModuleOutline(PropOutlineKey(offSpec, offModel), offGeometry);
            if (g.equipmentSpecified) WeaponAura.Attach(offGeometry.transform, g.offhandItem);
            r.offTip = orb ? r.orb : HumanoidRig.Pivot("tip", r.offhand, offhandAnchor.Tip * s * offVisualScale);
        }

        // Effects are added only when the glow's brightest channel exceeds 0.001 and a tip pivot
        // exists. A negative tier is clamped to zero.
        if (g.weaponGlow.maxColorComponent > .001f && r.weaponTip) {
            var fx = r.weaponTip.gameObject.AddComponent<ReferenceEquipmentFx>();
            fx.Setup(g.weaponElement, g.weaponGlow, Mathf.Max(0, g.weaponTier), g.weaponRank, g.weaponItem != null ? g.weaponItem.power : Power.None);
        }
        if (g.offGlow.maxColorComponent > .001f && r.offTip) {
            var fx = r.offTip.gameObject.AddComponent<ReferenceEquipmentFx>();
            // Without specified equipment, the offhand borrows the weapon's element.
            fx.Setup(g.equipmentSpecified ? g.offElement : g.weaponElement, g.offGlow, Mathf.Max(0, g.offTier), g.offRank, g.offhandItem != null ? g.offhandItem.power : Power.None);
        }
        if (ReferenceEquipmentCatalog.EraGear)
            EraFlourish(r, st, g, cls);
        AscendantAura16.Attach(r, st, g);
        // The pose is applied last, after every pivot it drives has been created.
        weaponPose.Apply();
    }

    /// <summary>
    /// SetParent with worldPositionStays false leaves the new object at the parent's origin with no
    /// rotation, so the only change is the uniform scale.
    /// </summary>
    static GameObject RigidContainer(Transform parent, string name, float scale) {
        var g = new GameObject(name);
        g.transform.SetParent(parent, false);
        g.transform.localScale = Vector3.one * scale;
        return g;
    }

    /// <summary>
    /// Model keys follow "ref05_&lt;cls&gt;_&lt;part&gt;"; for example, cls "duelist" with the left
    /// arm gives "ref05_duelist_arm_l". The trailing strings are the gear kinds each part is tinted
    /// as.
    /// </summary>
    static void BuildOriginalBody(HumanoidRig r, HumanoidStyle st, GearLook g, string cls) {
        float s = st.scale;
        var hips = Attach("ref05_" + cls + "_hips", r.hips, s, st, g, "chest");
        var torso = Attach("ref05_" + cls + "_torso", r.torso, s, st, g, "chest");
        // The soulreaper head model is skipped when ReaperHeadReplaced20 reports that it is
        // replaced.
        if (!(cls == "soulreaper" && ReaperHeadReplaced20(st, g)))
            Attach("ref05_" + cls + "_head", r.head, s, st, g, "head");
        var armL = Attach("ref05_" + cls + "_arm_l", r.armL, s, st, g, "hands");
        var armR = Attach("ref05_" + cls + "_arm_r", r.armR, s, st, g, "hands");
        var legL = Attach("ref05_" + cls + "_leg_l", r.legL, s, st, g, "feet");
        var legR = Attach("ref05_" + cls + "_leg_r", r.legR, s, st, g, "feet");
        GameObject cape = null;
        // The cape pivot is created even for awakened styles, but the cape model is not, so cape
        // can stay null; BindBody tolerates that.
        if (cls == "ranger" || cls == "duelist" || cls == "soulreaper") {
            r.cape = HumanoidRig.Pivot("cape", r.torso, new Vector3(0, .57f, -.25f) * s);
            if (!st.awakened)
                cape = Attach("ref05_" + cls + "_cape", r.cape, s, st, g, "chest");
        }
        // Body modules are tied to items only for soul or awakened styles with specified
        // equipment. Slots without an item are skipped inside BindBody.
        if ((st.soul || st.awakened) && g.equipmentSpecified) {
            BindBody(torso, g.chestItem, Slot.Chest, cls + "_torso");
            BindBody(hips, g.chestItem, Slot.Chest, cls + "_hips");
            BindBody(cape, g.chestItem, Slot.Chest, cls + "_cape");
            BindBody(armL, g.handsItem, Slot.Gloves, cls + "_arm_l");
            BindBody(armR, g.handsItem, Slot.Gloves, cls + "_arm_r");
            BindBody(legL, g.feetItem, Slot.Boots, cls + "_leg_l");
            BindBody(legR, g.feetItem, Slot.Boots, cls + "_leg_r");
        }
    }

    /// <summary>
    /// Missing models or empty slots are skipped. Keys get the body prefix so they stay distinct
    /// from modular armour keys.
    /// </summary>
    static void BindBody(GameObject model, Item item, Slot slot, string part) {
        if (!model || item == null) return;
        BindArmour(model, item, slot, BodyBindingPrefix + part);
    }

    /// <summary>
    /// Each body zone gets its own rigid container with three layers: an anatomy base model, the
    /// armour for the covering slot, and ornaments. An outline key is then built from the tokens of
    /// the armour actually used.
    /// </summary>
    static void BuildModularBody(HumanoidRig r, HumanoidStyle st, GearLook g, PlayerClass cls,
        ReferenceWeaponPose presentation) {
        float s = st.scale;
        string cls5 = "eq05_" + ReferenceEquipmentCatalog.ClassKey(cls);
        var helm = ReferenceEquipmentCatalog.Resolve(g.helmItem, cls, Slot.Helm);
        var chest = ReferenceEquipmentCatalog.Resolve(g.chestItem, cls, Slot.Chest);
        var hands = ReferenceEquipmentCatalog.Resolve(g.handsItem, cls, Slot.Gloves);
        var feet = ReferenceEquipmentCatalog.Resolve(g.feetItem, cls, Slot.Boots);

        var headPart = RigidContainer(r.head, "HeadGeometry", s);
        Attach(ReferenceEquipmentCatalog.AnatomyKey(cls, "head"), headPart.transform, 1f, st, g, "anatomy", 0f, false);
        // With no resolved helm, the class default helm model is used, and the head still gets its
        // anatomy.
        string headModel = helm.Present ? helm.ModelKey : ReferenceEquipmentCatalog.DefaultKey(cls, Slot.Helm);
        BindArmour(AttachArmour(headModel, headPart.transform, helm, g.helmItem, st, g, "head"), g.helmItem, Slot.Helm, headModel);
        Ornament(headPart.transform, OrnamentSocket.Head, 1f, helm, g.helmItem, Slot.Helm, st, g, cls);
        AddModuleOutline(cls5 + "_" + Token(helm, headModel) + "_head", headPart);

        // The chest item covers both the torso and hips zones, each in its own container under the
        // matching joint.
        foreach (string zone in new[] { "torso", "hips" }) {
            var parent = zone == "torso" ? r.torso : r.hips;
            var part = RigidContainer(parent, zone + "Geometry", s);
            Attach(ReferenceEquipmentCatalog.AnatomyKey(cls, zone), part.transform, 1f, st, g, "anatomy", 0f, false);
            string key = ArmourKey(cls, chest, Slot.Chest, zone);
            BindArmour(AttachArmour(key, part.transform, chest, g.chestItem, st, g, "chest", zone), g.chestItem, Slot.Chest, key);
            Ornament(part.transform, zone == "torso" ? OrnamentSocket.Torso : OrnamentSocket.Hips, 1f, chest, g.chestItem, Slot.Chest, st, g, cls);
            AddModuleOutline(cls5 + "_" + Token(chest, key) + "_" + zone, part);
        }

        foreach (string side in new[] { "l", "r" }) {
            string zone = "arm_" + side;
            var parent = side == "l" ? r.armL : r.armR;
            // The ranger's right arm is built by BuildDrawArm in three jointed pieces, so the loop
            // skips the normal single container for it.
            if (cls == PlayerClass.Ranger && side == "r") {
                BuildDrawArm(r, st, g, chest, hands, presentation);
                continue;
            }
            var part = RigidContainer(parent, zone + "Geometry", s);
            Attach(ReferenceEquipmentCatalog.AnatomyKey(cls, zone), part.transform, 1f, st, g, "anatomy", 0f, false);
            string chestKey = ArmourKey(cls, chest, Slot.Chest, zone);
            string glovesKey = ArmourKey(cls, hands, Slot.Gloves, side);
            var chestModel = AttachArmour(chestKey, part.transform, chest, g.chestItem, st, g, "chest", zone);
            // This is reached only for the left arm, because the ranger's right arm has already
            // been diverted. A quality-replacement ranger chest also adds its lower-left-arm piece
            // here.
            if (cls == PlayerClass.Ranger && chest.UsesQualityReplacement)
                AttachArmour(chest.PartKey("arm_l_lower"), part.transform, chest, g.chestItem, st, g, "chest", "arm_l_lower");
            var glovesModel = AttachArmour(glovesKey, part.transform, hands, g.handsItem, st, g, "hands");
            BindArmour(chestModel, g.chestItem, Slot.Chest, chestKey);
            BindArmour(glovesModel, g.handsItem, Slot.Gloves, glovesKey);
            // The side sign is -1 for left and +1 for right, so ornaments mirror across the body.
            Ornament(part.transform, OrnamentSocket.Arm, side == "l" ? -1 : 1, chest, g.chestItem, Slot.Chest, st, g, cls);
            Ornament(part.transform, OrnamentSocket.Arm, side == "l" ? -1 : 1, hands, g.handsItem, Slot.Gloves, st, g, cls);
            AddModuleOutline(cls5 + "_" + Token(chest, chestKey) + "_" + Token(hands, glovesKey) + "_" + zone, part);
        }
        foreach (string side in new[] { "l", "r" }) {
            string zone = "leg_" + side;
            var part = RigidContainer(side == "l" ? r.legL : r.legR, zone + "Geometry", s);
            Attach(ReferenceEquipmentCatalog.AnatomyKey(cls, zone), part.transform, 1f, st, g, "anatomy", 0f, false);
            string key = ArmourKey(cls, feet, Slot.Boots, side);
            BindArmour(AttachArmour(key, part.transform, feet, g.feetItem, st, g, "feet"), g.feetItem, Slot.Boots, key);
            Ornament(part.transform, OrnamentSocket.Leg, side == "l" ? -1 : 1, feet, g.feetItem, Slot.Boots, st, g, cls);
            AddModuleOutline(cls5 + "_" + Token(feet, key) + "_" + zone, part);
        }
        // In modular builds only rangers and duelists get a cape, and the chest item drives its
        // model.
        if (cls == PlayerClass.Ranger || cls == PlayerClass.Duelist) {
            r.cape = HumanoidRig.Pivot("cape", r.torso, new Vector3(0, .57f, -.25f) * s);
            var part = RigidContainer(r.cape, "CapeGeometry", s);
            string key = ArmourKey(cls, chest, Slot.Chest, "cape");
            BindArmour(AttachArmour(key, part.transform, chest, g.chestItem, st, g, "chest", "cape"), g.chestItem, Slot.Chest, key);
            AddModuleOutline(cls5 + "_" + Token(chest, key) + "_cape", part);
        }
    }

    /// <summary>
    /// The right arm is split into an upper arm, a forearm under an elbow pivot and a hand under a
    /// wrist pivot. The ReferenceArmBinding created at the end drives these joints for the bow
    /// draw.
    /// </summary>
    static void BuildDrawArm(HumanoidRig r, HumanoidStyle st, GearLook g,
        ReferenceEquipmentSpec chest, ReferenceEquipmentSpec hands,
        ReferenceWeaponPose presentation) {
        float s = st.scale;
        var cls = PlayerClass.Ranger;
        // inverseBindY matches the elbow's -0.32 offset. Forearm models are shifted by (0, 0.32,
        // 0), so meshes authored in whole-arm space line up after being parented under the elbow.
        const float inverseBindY = -0.32f, inverseBindZ = 0f;
        const float handX = 0f, handZ = 0.04f;
        var upper = RigidContainer(r.armR, "DrawUpperArmGeometry", s);
        string chestUpperKey = ArmourKey(cls, chest, Slot.Chest, "arm_r_upper");
        BindArmour(AttachArmour(chestUpperKey, upper.transform, chest, g.chestItem, st, g, "chest", "arm_r_upper"), g.chestItem, Slot.Chest, chestUpperKey);
        Ornament(upper.transform, OrnamentSocket.ArmUpper, 1, chest, g.chestItem, Slot.Chest, st, g, cls);
        AddModuleOutline("eq05_ranger_" + Token(chest, chestUpperKey) + "_arm_r_upper", upper);
        var elbow = HumanoidRig.Pivot("drawElbow", r.armR, new Vector3(0f, -.32f, 0f) * s);
        var lower = RigidContainer(elbow, "DrawForearmGeometry", s);
        string chestLowerKey = ArmourKey(cls, chest, Slot.Chest, "arm_r_lower");
        string glovesKey = ArmourKey(cls, hands, Slot.Gloves, "r");
        var chestLowerModel = AttachArmour(chestLowerKey, lower.transform, chest, g.chestItem, st, g, "chest", "arm_r_lower", -new Vector3(0f, inverseBindY, inverseBindZ));
        var glovesModel = AttachArmour(glovesKey, lower.transform, hands, g.handsItem, st, g, "hands", null, -new Vector3(0f, inverseBindY, inverseBindZ));
        BindArmour(chestLowerModel, g.chestItem, Slot.Chest, chestLowerKey);
        BindArmour(glovesModel, g.handsItem, Slot.Gloves, glovesKey);
        Ornament(lower.transform, OrnamentSocket.ArmLower, 1, hands, g.handsItem, Slot.Gloves, st, g, cls);
        AddModuleOutline("eq05_ranger_" + Token(chest, chestLowerKey) + "_" + Token(hands, glovesKey) + "_arm_r_lower", lower);
        var wristPosition = new Vector3(handX, -.635f, handZ);
        // The wrist rests at (0, -0.635, 0.04) in arm space; relative to the elbow this is (0,
        // -0.315, 0.04) × scale.
        var wrist = HumanoidRig.Pivot("drawWrist", elbow, (wristPosition - new Vector3(0f, inverseBindY, inverseBindZ)) * s);
        var hand = RigidContainer(wrist, "DrawHandGeometry", s);
        // The whole right-arm anatomy model is hung under the wrist and shifted back by the wrist
        // position, so at rest it sits where an unsplit arm would.
        Attach(ReferenceEquipmentCatalog.AnatomyKey(cls, "arm_r"), hand.transform, 1f, st, g, "anatomy", 0f, false, -wristPosition);
        AddModuleOutline("eq05_ranger_base_arm_r_hand", hand);
        // The binding receives the shoulder, elbow and wrist, plus the rest wrist position and the
        // scale, and is handed to the weapon pose.
        var binding = r.gameObject.AddComponent<ReferenceArmBinding>();
        binding.Configure(r.armR, elbow, wrist, wristPosition, s);
        presentation.drawArm = binding;
    }

    static string ArmourKey(PlayerClass cls, ReferenceEquipmentSpec spec, Slot slot, string part) {
        return spec.Present ? spec.PartKey(part) : ReferenceEquipmentCatalog.DefaultKey(cls, slot, part);
    }

    /// <summary>
    /// Builds the outline-key fragment from the model key, base and quality. For example, model "x"
    /// with base 1 and quality 2 gives "x_b1_q2", and an era cut at era 3, design 2 extends it to
    /// "x_b1_q2_e3d2". Without a resolved spec, the fallback key is used as-is.
    /// </summary>
    static string Token(ReferenceEquipmentSpec spec, string fallback) {
        return spec.Present ? spec.ModelKey + "_b" + spec.BaseIndex + "_q" + (int)spec.Quality +
            (spec.EraCut || (spec.Design == 2 && ReferenceEquipmentCatalog.EraGear) ? "_e" + (int)spec.Era + "d" + spec.Design : "") : fallback;
    }

    /// <summary>
    /// A module carries at most one item binding. Rebinding with the same item reference, slot and
    /// key returns early; any mismatch throws instead of overwriting.
    /// </summary>
    static void BindArmour(GameObject model, Item item, Slot slot, string key, string familyModel = null) {
        if (!model || item == null) return;
        var binding = model.GetComponent<ReferenceItemVisual>();
        if (binding) {
            if (!ReferenceEquals(binding.Item, item) || binding.Slot != slot ||
                binding.ModelKey != key)
                throw new InvalidOperationException("Equipment module contains a stale binding: " + key);
            return;
        }
        model.AddComponent<ReferenceItemVisual>().Bind(item, slot, key, familyModel);
    }

    static GameObject AttachArmour(string key, Transform parent, ReferenceEquipmentSpec spec, Item item,
        HumanoidStyle st, GearLook gear, string slot, string part = null, Vector3 offset = default) {
        // Quality replacements ignore the given key and slot kind and build from the spec's own
        // slot and class instead; they may return null when no quality part exists.
        if (spec.UsesQualityReplacement)
            return AttachQuality(parent, item, spec.Slot, st, gear, spec.Class, part, offset);
        return Attach(key, parent, 1f, st, gear, slot, 0f, false, offset);
    }

    static string PropOutlineKey(ReferenceEquipmentSpec spec, string model) {
        // The base and quality suffix is added only when the spec is present and has a quality
        // part; otherwise the bare model key is used.
        return !spec.Present || spec.QualityPartKey(null) == null ? model : model + "_b" + spec.BaseIndex + "_" + spec.QualityKey;
    }

    /// <summary>
    /// The spec is resolved again from the item. If there is no quality part key, nothing is
    /// created and null is returned.
    /// </summary>
    static GameObject AttachQuality(Transform parent, Item item, Slot slot, HumanoidStyle st,
        GearLook gear, PlayerClass cls, string part = null, Vector3 offset = default) {
        var spec = ReferenceEquipmentCatalog.Resolve(item, cls, slot);
        string key = spec.QualityPartKey(part);
        if (key == null) return null;
        string familyModel = spec.FamilyInsertKey(part);
        // Null parts and family models concatenate as empty text. For example, key "k", base 2,
        // part "cape" and no family give "k|b2|cape|". Each distinct combination builds its
        // geometry once, and the static cache then reuses it for all rigs.
        string meshKey = key + "|b" + spec.BaseIndex + "|" + part + "|" + familyModel;
        if (!qualityMeshes.TryGetValue(meshKey, out var geometry)) {
            geometry = BuildQualityGeometry(spec, key, part, familyModel);
            qualityMeshes[meshKey] = geometry;
        }
        var g = new GameObject(key);
        g.transform.SetParent(parent, false);
        g.transform.localPosition = offset;
        g.AddComponent<MeshFilter>().sharedMesh = geometry.mesh;
        var r = g.AddComponent<MeshRenderer>();
        // Every slot that is not a helm, chest, gloves, boots or weapon is tinted as an offhand.
        string kind = slot switch {
            Slot.Helm => "head", Slot.Chest => "chest", Slot.Gloves => "hands",
            Slot.Boots => "feet", _ => slot != Slot.Weapon ? "offhand" : "weapon"
        };
        // One material is built per geometry texture, in the same order, each tinted for this
        // slot's gear kind.
        var mats = new Material[geometry.textures.Length];
        for (int i = 0; i < mats.Length; i++)
            mats[i] = Surface(geometry.textures[i], kind, st, gear, true);
        r.sharedMaterials = mats;
        r.shadowCastingMode = ShadowCastingMode.On; r.receiveShadows = true;
        // The module is bound here with the quality key and family model, so callers that bind it
        // again with the same values return early.
        BindArmour(g, item, slot, key, familyModel);
        return g;
    }
}
}
