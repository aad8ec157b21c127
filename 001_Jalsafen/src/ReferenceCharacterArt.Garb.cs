using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    // The awakened garb: the coat, hair and arsenal pieces worn over the katana body, or the
    // wardrobe cuts of the equipped chest and helm, or a chosen awakened skin.
    public static partial class ReferenceCharacterArt
    {
        /// <summary>The cut wardrobe for plain chests and helms; on unless live config switches
        /// "items20.wardrobe" off. Once set, the override no longer follows live config.</summary>
        public static bool Wardrobe20
        {
            get
            {
                bool? stored = wardrobe20Set;
                return stored.HasValue ? stored.GetValueOrDefault() : !LiveConfig.Off("items20.wardrobe");
            }
            set { wardrobe20Set = value; }
        }

        /// <summary>
        /// Dresses the awakened body. A chosen skin dresses the whole form instead. Otherwise the
        /// chest gives the body (a plain chest its wardrobe cut, a haori or no chest the coat, a
        /// haori its own mantle on top), the helm gives the head (an arsenal helm its piece over
        /// the awakened hair, a plain helm its wardrobe cut), and the gloves and boots powers add
        /// the weights and the tabi. Every holder is named "AwakenedGarb" so a failed build can be
        /// cleared.
        /// </summary>
        static void BuildAwakenedGarb(HumanoidRig r, HumanoidStyle st, GearLook g)
        {
            var made = new List<GameObject>();
            AwakenedSkinChoice pick = AwSkinOf(r, g);
            if (pick.skin != AwakenedSkin.None) { AwDressSkin(r, st, g, pick.skin, pick.grade, made); return; }
            float s = st.scale;
            if (!r.cape) r.cape = HumanoidRig.Pivot("cape", r.torso, new Vector3(0, .57f, -.25f) * s);
            Item chest = g.chestItem, helm = g.helmItem;
            bool haori = chest != null && (chest.power == Power.WhiteCaptainHaori || chest.power == Power.DawnHaori);
            if (chest != null && !haori && Wardrobe20) AwDressChest(r, st, g, chest, AwStyleOf(awChestByBase, chest), made);
            else
            {
                AwgCoat(r, st, g, chest, made);
                if (haori) AwDressNamedChest(r, st, g, chest, made);
            }
            bool arsenalHelm = helm != null && (helm.power == Power.WandererKasa || helm.power == Power.CalmOniMask
                || helm.power == Power.AwakenedSunCrown || helm.power == Power.RelicEyeOfInstant);
            if (helm != null && !arsenalHelm && Wardrobe20) AwDressHead(r, st, g, helm, AwStyleOf(awHeadByBase, helm), made, out _);
            else AwgHead(r, st, g, arsenalHelm ? helm : null, made);
            AwgLimbs(r, st, g, made);
        }

        /// <summary>The wardrobe style of an item: its appearance base picks the row, its tier
        /// the column (tiers 0–1, 2–3 and 4).</summary>
        static int AwStyleOf(int[,] table, Item item)
        {
            int row = Mathf.Abs(item.appearanceBase) % table.GetLength(0);
            return table[row, Mathf.Min(table.GetLength(1) - 1, AwTier(item) / 2)];
        }

        // An "AwakenedGarb" holder on a bone at the rig's scale, mirrored across X for the left side.
        static Transform AwgHolder(Transform bone, float s, bool mirror, List<GameObject> made)
        {
            GameObject h = RigidContainer(bone, "AwakenedGarb", s);
            if (mirror) h.transform.localScale = new Vector3(-s, s, s);
            made.Add(h);
            return h.transform;
        }

        // One garb piece under a holder; owned pieces are bound to their item.
        static GameObject AwgPiece(Transform holder, string name, Mesh mesh, Material mat, bool shadows,
            GearLook g, Item item, Slot slot)
        {
            GameObject go = Art.MeshObject(name, mesh, mat, holder, Vector3.zero, shadows);
            if (g.equipmentSpecified && item != null) BindArmour(go, item, slot, "aw_" + name);
            return go;
        }

        // The trim metal of a tier: shaded cloth, bronze, steel, then gold with a faint glow.
        static Material AwgTrim(int t, Color main, Color glow)
        {
            if (t <= 0) return Art.Mat("cloth", AwShadeOf(main, 0.62f));
            if (t == 1) return Art.Metal("bronze", Color.white);
            if (t == 2) return Art.Metal("steel", Art.Hex("eef2f8"));
            return Art.Metal("gold", Color.white, glow * 0.04f);
        }

        // A lit part in the glow colour, brighter with the tier.
        static Material AwgGlow(Color glow, int t) =>
            Art.Mat("white", Color.Lerp(Color.white, glow, 0.6f), glow * (0.6f + 0.15f * t));

        /// <summary>The awakened coat: back and tails on the cape, flaps, collar, lapels, clasp and
        /// sash on the torso, pauldrons and cuffs on the arms; the captain's crest and second trim
        /// or the dawn hem for the two haori.</summary>
        static void AwgCoat(HumanoidRig r, HumanoidStyle st, GearLook g, Item chest, List<GameObject> made)
        {
            AwakenedGarbMeshes();
            float s = st.scale;
            int t = AwTier(chest);
            bool captain = chest != null && chest.power == Power.WhiteCaptainHaori;
            bool dawn = chest != null && chest.power == Power.DawnHaori;
            Color dye = chest != null ? ReferenceEquipmentCatalog.PaletteDye(chest.dye) : AwgViolet;
            Color main = captain ? AwgWhite : Color.Lerp(AwgWhite, dye, 0.18f);
            Color inner = Color.Lerp(AwgNavy, dye, 0.25f);
            Color glow = chest != null ? AwLight(chest, g, t) : AwakenedGlow(g, false);
            Material cloth = Art.Mat("cloth", main), shade = Art.Mat("cloth", AwgShade), dark = Art.Mat("cloth", inner);
            Material trim = captain ? Art.Metal("gold", Color.white, glow * 0.04f) : AwgTrim(t, main, glow);
            Material lit = AwgGlow(glow, t);

            Transform back = AwgHolder(r.cape, s, false, made);
            AwgPiece(back, "coatBack", awgCoatBack, cloth, true, g, chest, Slot.Chest);
            AwgPiece(back, "coatTails", awgCoatTails, cloth, true, g, chest, Slot.Chest);
            AwgPiece(back, "backTrim", awgBackTrim, trim, false, g, chest, Slot.Chest);
            AwgPiece(back, "tailTrim", awgTailTrim, trim, false, g, chest, Slot.Chest);
            AwgPiece(back, "backCrystal", awgBackCrystal, lit, false, g, chest, Slot.Chest);
            AwgPiece(back, "studs", awgStuds, trim, false, g, chest, Slot.Chest);
            if (captain || dawn) ArsenalGarbMeshes();
            if (captain)
            {
                AwgPiece(back, "crest", awgCrest, Art.Metal("gold", Color.white, glow * 0.06f), false, g, chest, Slot.Chest);
                AwgPiece(back, "trim2", awgTrim2, Art.Metal("gold", Color.white), false, g, chest, Slot.Chest);
            }
            if (dawn) AwgPiece(back, "dawnHem", awgDawnHem, Art.Mat("white", Art.Hex("ffc24a"), Art.Hex("ff9a2a") * 1.5f, 0.05f), false, g, chest, Slot.Chest);

            Transform body = AwgHolder(r.torso, s, false, made);
            AwgPiece(body, "flap", awgFlap, cloth, true, g, chest, Slot.Chest);
            AwgPiece(body, "flapTrim", awgFlapTrim, trim, false, g, chest, Slot.Chest);
            if (dawn) AwgPiece(body, "dawnFlap", awgDawnFlap, Art.Mat("white", Art.Hex("d9a8ff"), Art.Hex("a46bff") * 1.5f, 0.05f), false, g, chest, Slot.Chest);
            AwgPiece(body, "collar", awgCollar, cloth, true, g, chest, Slot.Chest);
            AwgPiece(body, "collarRim", awgCollarRim, trim, false, g, chest, Slot.Chest);
            AwgPiece(body, "lapels", awgLapels, dark, false, g, chest, Slot.Chest);
            AwgPiece(body, "clasp", awgClasp, lit, false, g, chest, Slot.Chest);
            AwgPiece(body, "sash", awgSash, dark, false, g, chest, Slot.Chest);
            AwgPiece(body, "knot", awgKnot, dark, false, g, chest, Slot.Chest);

            // The training weights sit where the cuffs would, so a weighted arm wears no cuff.
            bool weights = g.handsItem != null && g.handsItem.power == Power.WeightedBands;
            foreach (bool left in new[] { false, true })
            {
                Transform arm = AwgHolder(left ? r.armL : r.armR, s, left, made);
                AwgPiece(arm, "pauldron", awgPauldron, shade, true, g, chest, Slot.Chest);
                AwgPiece(arm, "pauldronRim", awgPauldronRim, trim, false, g, chest, Slot.Chest);
                if (!weights) AwgPiece(arm, "cuff", awgCuff, dark, false, g, chest, Slot.Chest);
            }
        }

        /// <summary>The awakened hair and, for an arsenal helm, its piece: the wanderer's kasa,
        /// the calm oni's half-mask and horns, the sun crown's halo behind the head (turned by
        /// the kit as "haloPivot"), or the band with the eye of the instant.</summary>
        static void AwgHead(HumanoidRig r, HumanoidStyle st, GearLook g, Item helm, List<GameObject> made)
        {
            if (!r.head) return;
            AwakenedGarbMeshes();
            float s = st.scale;
            int t = AwTier(helm);
            Color glow = helm != null ? AwLight(helm, g, t) : AwakenedGlow(g, false);
            Transform head = AwgHolder(r.head, s, false, made);
            AwgPiece(head, "hair", awgHair, Art.Mat("cloth", AwgHair), true, g, null, Slot.Helm);
            AwgPiece(head, "hairTips", awgHairTips, Art.Mat("cloth", Color.Lerp(AwgHair, glow, 0.45f)), false, g, null, Slot.Helm);
            if (helm == null) return;
            ArsenalGarbMeshes();
            switch (helm.power)
            {
                case Power.WandererKasa:
                    AwgPiece(head, "kasa", awgKasa, Art.Mat("cloth", AwStraw), true, g, helm, Slot.Helm);
                    AwgPiece(head, "kasaBand", awgKasaBand, Art.Mat("cloth", AwgNavy), false, g, helm, Slot.Helm);
                    AwgPiece(head, "kasaCords", awgKasaCords, Art.Mat("cloth", AwInk), false, g, helm, Slot.Helm);
                    AwgPiece(head, "kasaSeal", awgKasaSeal, Art.Mat("white", AwgWhite, glow * 0.2f), false, g, helm, Slot.Helm);
                    break;
                case Power.CalmOniMask:
                    AwgPiece(head, "mask", awgMask, Art.Mat("cloth", AwBone), true, g, helm, Slot.Helm);
                    AwgPiece(head, "maskMarks", awgMaskMarks, Art.Mat("white", Art.Hex("ff3b4e"), Art.Hex("ff3b4e") * 0.8f), false, g, helm, Slot.Helm);
                    AwgPiece(head, "maskSlits", awgMaskSlits, Art.Mat("cloth", AwInk), false, g, helm, Slot.Helm);
                    AwgPiece(head, "horns", awgHorns, Art.Mat("cloth", Color.Lerp(AwCrimson, AwInk, 0.3f)), false, g, helm, Slot.Helm);
                    break;
                case Power.AwakenedSunCrown:
                {
                    // The ring stands upright behind the head and spins in its own plane.
                    var pivot = new GameObject("haloPivot").transform;
                    pivot.SetParent(head, false);
                    pivot.localPosition = new Vector3(0f, .3f, -.34f);
                    pivot.localRotation = Quaternion.Euler(90f, 0f, 0f);
                    pivot.gameObject.AddComponent<Spinner>().degPerSec = 40f;
                    Color gold = Art.Hex("ffd34a");
                    AwgPiece(pivot, "halo", awgHalo, Art.Metal("gold", Color.white, gold * 0.3f), false, g, helm, Slot.Helm);
                    AwgPiece(pivot, "haloRays", awgHaloRays, Art.Mat("white", Color.Lerp(Color.white, gold, 0.6f), gold * 0.9f), false, g, helm, Slot.Helm);
                    break;
                }
                case Power.RelicEyeOfInstant:
                    AwgPiece(head, "band", awgBand, Art.Mat("cloth", AwgNavy), false, g, helm, Slot.Helm);
                    AwgPiece(head, "bandTails", awgBandTails, Art.Mat("cloth", AwgNavy), false, g, helm, Slot.Helm);
                    AwgPiece(head, "bandPlate", awgBandPlate, Art.Metal("gold", Color.white), false, g, helm, Slot.Helm);
                    AwgPiece(head, "eyeSet", awgEyeSet, Art.Metal("gold", Color.white, glow * 0.05f), false, g, helm, Slot.Helm);
                    AwgPiece(head, "eye", awgEye, AwgGlow(glow, t), false, g, helm, Slot.Helm);
                    AwgPiece(head, "eyeRays", awgEyeRays, AwgGlow(glow, t), false, g, helm, Slot.Helm);
                    break;
            }
        }

        /// <summary>The limb pieces of two arsenal powers: the training weights (named "weights",
        /// which the kit hides when they are dropped) on both forearms, and the flash-step tabi on
        /// both feet.</summary>
        static void AwgLimbs(HumanoidRig r, HumanoidStyle st, GearLook g, List<GameObject> made)
        {
            Item hands = g.handsItem, feet = g.feetItem;
            bool weights = hands != null && hands.power == Power.WeightedBands;
            bool tabi = feet != null && feet.power == Power.FlashStepTabi;
            if (!weights && !tabi) return;
            ArsenalGarbMeshes();
            float s = st.scale;
            foreach (bool left in new[] { false, true })
            {
                if (weights)
                {
                    Transform arm = AwgHolder(left ? r.armL : r.armR, s, left, made);
                    AwgPiece(arm, "weights", awgWeights, Art.Metal("steel", Art.Hex("b8c0cc")), true, g, hands, Slot.Gloves);
                    AwgPiece(arm, "weights", awgRivets, Art.Metal("bronze", Color.white), false, g, hands, Slot.Gloves);
                }
                if (tabi)
                {
                    Color glow = AwLight(feet, g, AwTier(feet));
                    Transform leg = AwgHolder(left ? r.legL : r.legR, s, left, made);
                    AwgPiece(leg, "tabi", awgTabi, Art.Mat("cloth", AwgNavy), true, g, feet, Slot.Boots);
                    AwgPiece(leg, "tabiToe", awgTabiToe, Art.Mat("cloth", AwInk), false, g, feet, Slot.Boots);
                    AwgPiece(leg, "tabiStitch", awgTabiStitch, AwgGlow(glow, AwTier(feet)), false, g, feet, Slot.Boots);
                }
            }
        }
    }
}
