/*
 * Turns a saved equipment item, a player class and a slot into a ReferenceEquipmentSpec, then maps
 * that spec to the string keys, transforms, offsets, metals, morph profiles and submesh materials
 * that the renderers look up. Resolve is the entry point. It folds the legacy classes into the
 * four canonical ones and picks a one-based base index from a pinned power, the saved appearance
 * base, or a guess from the legacy name and item level. It then bundles the family name, tier,
 * finish, coverage and dye channels. The other public methods build keys of the form
 * eq05_<class>_... from that spec and read static tables built once at type initialisation; no
 * method here writes to them. The only mutable state is the public EraGear switch, which Resolve
 * reads.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Jalsafen
{
    /// <summary>
    /// Every member is static, and every table is filled by a field initialiser, so BuildPalette
    /// and all dictionary literals run before the first use of any member. The key methods only
    /// join fixed fragments: "eq05_", the class key, the slot key, the tier name and a two-digit
    /// "_bNN" suffix. Renaming any fragment therefore renames every derived asset key at once, and
    /// the table keys below must be renamed with it or lookups start failing or throwing.
    /// </summary>
    public static class ReferenceEquipmentCatalog
    {
        /// <summary>Era gear records carry a <c>gearEra</c> stamp and only render when it is
        /// current, same lesson as the shape era: a silhouette change must not inherit the stats
        /// or rarity promises of saves made against the old shape vocabulary.</summary>
        public static bool EraGear = true;

        /// <summary>
        /// Filled once from BuildPalette. PaletteIndex returns positions in this array and
        /// PaletteColour reads them back, so the order of entries is part of the contract, not only
        /// the set of colours.
        /// </summary>
        static readonly Color[] FinishPalette = BuildPalette();
        /// <summary>
        /// Rows run in class order: bows, swords, daggers, staves. Resolve reads them as
        /// WeaponFamilies[(int)cls][base - 1], so the four canonical class values must be 0–3 in
        /// this row order. Each row needs BaseCount(Slot.Weapon) = 6 entries, because PowerBase can
        /// pin base 6 for weapons. Example: third row, base 5 → "shadow_kukri".
        /// </summary>
        static readonly string[][] WeaponFamilies =
        {
            new[] { "shortbow", "hunting_bow", "longbow", "composite_bow", "war_bow", "elven_greatbow" },
            new[] { "short_sword", "arming_sword", "broadsword", "bastard_sword", "knights_blade", "runeblade" },
            new[] { "dirk", "stiletto", "kris", "fang_knife", "shadow_kukri", "moonblade" },
            new[] { "oak_staff", "bamboo_staff", "jade_staff", "crescent_staff", "dragon_staff", "celestial_staff" }
        };
        /// <summary>
        /// Offhand family ids use the same class-row order as WeaponFamilies. Each row has four
        /// entries to match BaseCount(Slot.Offhand). PowerBase pins offhands only to bases 3 and 4,
        /// so those columns must exist in every row. Example: second row, base 4 → "aegis", the
        /// base that Power.OathBulwark pins.
        /// </summary>
        static readonly string[][] OffhandFamilies =
        {
            new[] { "quiver", "hunters_quiver", "deep_quiver", "sky_quiver" },
            new[] { "buckler", "kite_shield", "tower_shield", "aegis" },
            new[] { "parrying_dagger", "main_gauche", "twin_kris", "night_fang" },
            new[] { "paper_talisman", "spirit_orb", "jade_orb", "yin_yang_orb" }
        };
        /// <summary>
        /// Armour rows are shared by all classes and indexed by (int)slot − (int)Slot.Helm. Helm,
        /// Chest, Gloves and Boots must therefore be consecutive enum values in that order. Row
        /// lengths are 5, 5, 4 and 5, matching BaseCount for helm, chest, gloves and boots.
        /// Example: Boots row, base 3 → "travelers_boots".
        /// </summary>
        static readonly string[][] ArmorFamilies =
        {
            new[] { "cap", "leather_cap", "iron_coif", "great_helm", "crowned_helm" },
            new[] { "tunic", "jerkin", "leather_armor", "chainmail", "plate_armor" },
            new[] { "gloves", "bracers", "leather_gauntlets", "iron_gauntlets" },
            new[] { "sandals", "boots", "travelers_boots", "greaves", "plate_sabatons" }
        };
        /// <summary>
        /// Display names run parallel to WeaponFamilies, row for row and column for column.
        /// LegacyBase searches an item's name for these strings and turns the matching column i
        /// into base i + 1. Editing a name changes which old items match, and the two arrays must
        /// keep the same shape or a legacy match will point at the wrong family.
        /// </summary>
        static readonly string[][] WeaponNames =
        {
            new[] { "Shortbow", "Hunting Bow", "Longbow", "Composite Bow", "War Bow", "Elven Greatbow" },
            new[] { "Short Sword", "Arming Sword", "Broadsword", "Bastard Sword", "Knight's Blade", "Runeblade" },
            new[] { "Dirk", "Stiletto", "Kris", "Fang Knife", "Shadow Kukri", "Moonblade" },
            new[] { "Oak Staff", "Bamboo Staff", "Jade Staff", "Crescent Staff", "Dragon Staff", "Celestial Staff" }
        };
        /// <summary>
        /// Offhand display names, parallel to OffhandFamilies. LegacyBase uses them only for items
        /// below Magic rarity that have a name and no appearance base. "Main-Gauche" and "Yin-Yang
        /// Orb" keep their hyphens, so the case-insensitive substring search matches only names
        /// spelled the same way.
        /// </summary>
        static readonly string[][] OffhandNames =
        {
            new[] { "Quiver", "Hunter's Quiver", "Deep Quiver", "Sky Quiver" },
            new[] { "Buckler", "Kite Shield", "Tower Shield", "Aegis" },
            new[] { "Parrying Dagger", "Main-Gauche", "Twin Kris", "Night Fang" },
            new[] { "Paper Talisman", "Spirit Orb", "Jade Orb", "Yin-Yang Orb" }
        };
        /// <summary>
        /// Armour display names, shared across classes and indexed like ArmorFamilies. Because
        /// "Cap" is a substring of "Leather Cap" and "Boots" of "Traveler's Boots", LegacyBase
        /// prefers the longest match. An item called "Worn Leather Cap" therefore resolves to base
        /// 2, not base 1.
        /// </summary>
        static readonly string[][] ArmorNames =
        {
            new[] { "Cap", "Leather Cap", "Iron Coif", "Great Helm", "Crowned Helm" },
            new[] { "Tunic", "Jerkin", "Leather Armor", "Chainmail", "Plate Armor" },
            new[] { "Gloves", "Bracers", "Leather Gauntlets", "Iron Gauntlets" },
            new[] { "Sandals", "Boots", "Traveler's Boots", "Greaves", "Plate Sabatons" }
        };

        // Grounded iteration rule: a model whose authored intent dominates the shared base is
        // re-authored with that intent, never driven half-way by a giant fit.
        static readonly Dictionary<string, string> qualityPartOverrides = new Dictionary<string, string>
        {
            ["duelist/mythic/chest_arm_r"] = "eq05_duelist_quality_mythic_chest_arm_r"
        };

        /// <summary>
        /// Per-class, per-part fit matrices keyed "&lt;class&gt;/&lt;part name&gt;", where the part
        /// name comes from QualityPartName. Each array is read at BaseIndex − 1 and its length is
        /// the authored base range that QualityFamilyTransform enforces. Every TRS entry is built
        /// from zero translation, identity rotation and unit scale. Only the offhand rows move
        /// anything: a translation along local Z, for example −0.14 for the Taoist base-1 offhand.
        /// </summary>
        static readonly Dictionary<string, Matrix4x4[]> qualityFamilyFits = new Dictionary<string, Matrix4x4[]>
        {
            ["ranger/helm"] = new[]
            {
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
            },
            ["ranger/chest_torso"] = new[]
            {
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
            },
            ["ranger/chest_hips"] = new[]
            {
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
            },
            ["ranger/chest_arm"] = new[]
            {
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
            },
            ["ranger/chest_arm_lower"] = new[]
            {
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
            },
            ["ranger/offhand"] = new[]
            {
                Matrix4x4.Translate(new Vector3(0f, 0f, 0.000000f)),
                Matrix4x4.Translate(new Vector3(0f, 0f, 0.018000f)),
                Matrix4x4.Translate(new Vector3(0f, 0f, 0.018000f)),
                Matrix4x4.Translate(new Vector3(0f, 0f, 0.028000f)),
            },
            ["ranger/gloves"] = new[]
            {
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
            },
            ["ranger/boots"] = new[]
            {
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
            },
            ["ranger/chest_cape"] = new[]
            {
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
            },
            ["warrior/helm"] = new[]
            {
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
            },
            ["warrior/chest_torso"] = new[]
            {
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
            },
            ["warrior/chest_hips"] = new[]
            {
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
            },
            ["warrior/chest_arm"] = new[]
            {
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
            },
            ["warrior/chest_arm_lower"] = new[]
            {
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
            },
            ["warrior/offhand"] = new[]
            {
                Matrix4x4.Translate(new Vector3(0f, 0f, 0.000000f)),
                Matrix4x4.Translate(new Vector3(0f, 0f, -0.010000f)),
                Matrix4x4.Translate(new Vector3(0f, 0f, -0.010000f)),
                Matrix4x4.Translate(new Vector3(0f, 0f, -0.010000f)),
            },
            ["warrior/gloves"] = new[]
            {
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
            },
            ["warrior/boots"] = new[]
            {
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
            },
            ["warrior/chest_cape"] = new[]
            {
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
            },
            ["duelist/helm"] = new[]
            {
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
            },
            ["duelist/chest_torso"] = new[]
            {
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
            },
            ["duelist/chest_hips"] = new[]
            {
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
            },
            ["duelist/chest_arm"] = new[]
            {
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
            },
            ["duelist/chest_arm_r"] = new[]
            {
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
            },
            ["duelist/chest_arm_lower"] = new[]
            {
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
            },
            ["duelist/offhand"] = new[]
            {
                Matrix4x4.Translate(new Vector3(0f, 0f, 0.000000f)),
                Matrix4x4.Translate(new Vector3(0f, 0f, 0.000051f)),
                Matrix4x4.Translate(new Vector3(0f, 0f, 0.000305f)),
                Matrix4x4.Translate(new Vector3(0f, 0f, 0.000299f)),
            },
            ["duelist/gloves"] = new[]
            {
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
            },
            ["duelist/boots"] = new[]
            {
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
            },
            ["duelist/chest_cape"] = new[]
            {
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
            },
            ["taoist/helm"] = new[]
            {
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
            },
            ["taoist/chest_torso"] = new[]
            {
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
            },
            ["taoist/chest_hips"] = new[]
            {
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
            },
            ["taoist/chest_arm"] = new[]
            {
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
            },
            ["taoist/chest_arm_lower"] = new[]
            {
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
            },
            ["taoist/offhand"] = new[]
            {
                Matrix4x4.Translate(new Vector3(0f, 0f, -0.140000f)),
                Matrix4x4.Translate(new Vector3(0f, 0f, 0.000000f)),
                Matrix4x4.Translate(new Vector3(0f, 0f, 0.000000f)),
                Matrix4x4.Translate(new Vector3(0f, 0f, 0.000000f)),
            },
            ["taoist/gloves"] = new[]
            {
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
            },
            ["taoist/boots"] = new[]
            {
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
            },
            ["taoist/chest_cape"] = new[]
            {
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
                Matrix4x4.TRS(
                    new Vector3(0.000000f, 0.000000f, 0.000000f),
                    new Quaternion(0.000000f, 0.000000f, 0.000000f, 1f),
                    new Vector3(1.000000f, 1.000000f, 1.000000f)),
            },
        };
        /// <summary>
        /// Seam offsets keyed "&lt;class&gt;/&lt;slot&gt;/&lt;tier&gt;", using SlotKey and
        /// QualityName, so the tier is spelled "legend". Arrays hold five entries for helm, chest
        /// and boots and four for gloves, read at BaseIndex − 1 by FamilyInsertOffset. Every entry
        /// has zero X and Y, so only the depth along local Z changes. Example: warrior helm at
        /// rare, base 3 → (0, 0, 0.041).
        /// </summary>
        static readonly Dictionary<string, Vector3[]> familyInsertOffsets = new Dictionary<string, Vector3[]>
        {
            ["ranger/helm/magic"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, 0.020500f),
                new Vector3(0.000000f, 0.000000f, 0.023177f),
                new Vector3(0.000000f, 0.000000f, 0.031208f),
                new Vector3(0.000000f, 0.000000f, 0.039239f),
                new Vector3(0.000000f, 0.000000f, 0.025854f),
            },
            ["ranger/helm/rare"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.005000f),
                new Vector3(0.000000f, 0.000000f, -0.002865f),
                new Vector3(0.000000f, 0.000000f, 0.003540f),
                new Vector3(0.000000f, 0.000000f, 0.009945f),
                new Vector3(0.000000f, 0.000000f, -0.000730f),
            },
            ["ranger/helm/legend"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, 0.047500f),
                new Vector3(0.000000f, 0.000000f, 0.050360f),
                new Vector3(0.000000f, 0.000000f, 0.058940f),
                new Vector3(0.000000f, 0.000000f, 0.067520f),
                new Vector3(0.000000f, 0.000000f, 0.053220f),
            },
            ["ranger/helm/mythic"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, 0.040000f),
                new Vector3(0.000000f, 0.000000f, 0.042100f),
                new Vector3(0.000000f, 0.000000f, 0.048400f),
                new Vector3(0.000000f, 0.000000f, 0.054700f),
                new Vector3(0.000000f, 0.000000f, 0.044200f),
            },
            ["ranger/chest/magic"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.145500f),
                new Vector3(0.000000f, 0.000000f, -0.140000f),
                new Vector3(0.000000f, 0.000000f, -0.129000f),
                new Vector3(0.000000f, 0.000000f, -0.123500f),
                new Vector3(0.000000f, 0.000000f, -0.137250f),
            },
            ["ranger/chest/rare"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.117642f),
                new Vector3(0.000000f, 0.000000f, -0.112500f),
                new Vector3(0.000000f, 0.000000f, -0.100400f),
                new Vector3(0.000000f, 0.000000f, -0.094350f),
                new Vector3(0.000000f, 0.000000f, -0.109475f),
            },
            ["ranger/chest/legend"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.133250f),
                new Vector3(0.000000f, 0.000000f, -0.127500f),
                new Vector3(0.000000f, 0.000000f, -0.116000f),
                new Vector3(0.000000f, 0.000000f, -0.110250f),
                new Vector3(0.000000f, 0.000000f, -0.124625f),
            },
            ["ranger/chest/mythic"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.000950f),
                new Vector3(0.000000f, 0.000000f, 0.007500f),
                new Vector3(0.000000f, 0.000000f, 0.024400f),
                new Vector3(0.000000f, 0.000000f, 0.032850f),
                new Vector3(0.000000f, 0.000000f, 0.011725f),
            },
            ["ranger/gloves/magic"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.040762f),
                new Vector3(0.000000f, 0.000000f, -0.037500f),
                new Vector3(0.000000f, 0.000000f, -0.029344f),
                new Vector3(0.000000f, 0.000000f, -0.024450f),
            },
            ["ranger/gloves/rare"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.039458f),
                new Vector3(0.000000f, 0.000000f, -0.037500f),
                new Vector3(0.000000f, 0.000000f, -0.026625f),
                new Vector3(0.000000f, 0.000000f, -0.020100f),
            },
            ["ranger/gloves/legend"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.002650f),
                new Vector3(0.000000f, 0.000000f, 0.002500f),
                new Vector3(0.000000f, 0.000000f, 0.015375f),
                new Vector3(0.000000f, 0.000000f, 0.023100f),
            },
            ["ranger/gloves/mythic"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.011470f),
                new Vector3(0.000000f, 0.000000f, -0.010000f),
                new Vector3(0.000000f, 0.000000f, 0.002250f),
                new Vector3(0.000000f, 0.000000f, 0.009600f),
            },
            ["ranger/boots/magic"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
            },
            ["ranger/boots/rare"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
            },
            ["ranger/boots/legend"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, 0.002500f),
                new Vector3(0.000000f, 0.000000f, 0.015000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
            },
            ["ranger/boots/mythic"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, 0.007500f),
                new Vector3(0.000000f, 0.000000f, 0.010125f),
                new Vector3(0.000000f, 0.000000f, 0.015375f),
                new Vector3(0.000000f, 0.000000f, 0.028500f),
                new Vector3(0.000000f, 0.000000f, 0.007905f),
            },
            ["warrior/helm/magic"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, 0.017500f),
                new Vector3(0.000000f, 0.000000f, 0.020611f),
                new Vector3(0.000000f, 0.000000f, 0.029945f),
                new Vector3(0.000000f, 0.000000f, 0.039279f),
                new Vector3(0.000000f, 0.000000f, 0.023722f),
            },
            ["warrior/helm/rare"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, 0.027500f),
                new Vector3(0.000000f, 0.000000f, 0.030875f),
                new Vector3(0.000000f, 0.000000f, 0.041000f),
                new Vector3(0.000000f, 0.000000f, 0.051125f),
                new Vector3(0.000000f, 0.000000f, 0.034250f),
            },
            ["warrior/helm/legend"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, 0.027500f),
                new Vector3(0.000000f, 0.000000f, 0.028850f),
                new Vector3(0.000000f, 0.000000f, 0.032900f),
                new Vector3(0.000000f, 0.000000f, 0.036950f),
                new Vector3(0.000000f, 0.000000f, 0.030200f),
            },
            ["warrior/helm/mythic"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, 0.040000f),
                new Vector3(0.000000f, 0.000000f, 0.043500f),
                new Vector3(0.000000f, 0.000000f, 0.040000f),
                new Vector3(0.000000f, 0.000000f, 0.064500f),
                new Vector3(0.000000f, 0.000000f, 0.040000f),
            },
            ["warrior/chest/magic"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.099930f),
                new Vector3(0.000000f, 0.000000f, -0.093500f),
                new Vector3(0.000000f, 0.000000f, -0.080640f),
                new Vector3(0.000000f, 0.000000f, -0.074210f),
                new Vector3(0.000000f, 0.000000f, -0.090285f),
            },
            ["warrior/chest/rare"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.117642f),
                new Vector3(0.000000f, 0.000000f, -0.112500f),
                new Vector3(0.000000f, 0.000000f, -0.100400f),
                new Vector3(0.000000f, 0.000000f, -0.094350f),
                new Vector3(0.000000f, 0.000000f, -0.109475f),
            },
            ["warrior/chest/legend"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.049950f),
                new Vector3(0.000000f, 0.000000f, -0.042500f),
                new Vector3(0.000000f, 0.000000f, -0.027600f),
                new Vector3(0.000000f, 0.000000f, -0.020150f),
                new Vector3(0.000000f, 0.000000f, -0.038775f),
            },
            ["warrior/chest/mythic"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, 0.029600f),
                new Vector3(0.000000f, 0.000000f, 0.035000f),
                new Vector3(0.000000f, 0.000000f, 0.053000f),
                new Vector3(0.000000f, 0.000000f, 0.062000f),
                new Vector3(0.000000f, 0.000000f, 0.039500f),
            },
            ["warrior/gloves/magic"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.040762f),
                new Vector3(0.000000f, 0.000000f, -0.037500f),
                new Vector3(0.000000f, 0.000000f, -0.029344f),
                new Vector3(0.000000f, 0.000000f, -0.024450f),
            },
            ["warrior/gloves/rare"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.039458f),
                new Vector3(0.000000f, 0.000000f, -0.037500f),
                new Vector3(0.000000f, 0.000000f, -0.026625f),
                new Vector3(0.000000f, 0.000000f, -0.020100f),
            },
            ["warrior/gloves/legend"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.002650f),
                new Vector3(0.000000f, 0.000000f, 0.002500f),
                new Vector3(0.000000f, 0.000000f, 0.015375f),
                new Vector3(0.000000f, 0.000000f, 0.023100f),
            },
            ["warrior/gloves/mythic"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.014410f),
                new Vector3(0.000000f, 0.000000f, -0.010000f),
                new Vector3(0.000000f, 0.000000f, 0.002250f),
                new Vector3(0.000000f, 0.000000f, 0.009600f),
            },
            ["warrior/boots/magic"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
            },
            ["warrior/boots/rare"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
            },
            ["warrior/boots/legend"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, 0.002500f),
                new Vector3(0.000000f, 0.000000f, 0.015000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
            },
            ["warrior/boots/mythic"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, 0.007500f),
                new Vector3(0.000000f, 0.000000f, 0.010125f),
                new Vector3(0.000000f, 0.000000f, 0.015375f),
                new Vector3(0.000000f, 0.000000f, 0.028500f),
                new Vector3(0.000000f, 0.000000f, 0.007905f),
            },
            ["duelist/helm/magic"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.015000f),
                new Vector3(0.000000f, 0.000000f, -0.014410f),
                new Vector3(0.000000f, 0.000000f, -0.012640f),
                new Vector3(0.000000f, 0.000000f, -0.010870f),
                new Vector3(0.000000f, 0.000000f, -0.013820f),
            },
            ["duelist/helm/rare"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, 0.000000f),
                new Vector3(0.000000f, 0.000000f, 0.001860f),
                new Vector3(0.000000f, 0.000000f, 0.007440f),
                new Vector3(0.000000f, 0.000000f, 0.013020f),
                new Vector3(0.000000f, 0.000000f, 0.003720f),
            },
            ["duelist/helm/legend"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, 0.010000f),
                new Vector3(0.000000f, 0.000000f, 0.013200f),
                new Vector3(0.000000f, 0.000000f, 0.010000f),
                new Vector3(0.000000f, 0.000000f, 0.032400f),
                new Vector3(0.000000f, 0.000000f, 0.010000f),
            },
            ["duelist/helm/mythic"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.020000f),
                new Vector3(0.000000f, 0.000000f, -0.020000f),
                new Vector3(0.000000f, 0.000000f, -0.020000f),
                new Vector3(0.000000f, 0.000000f, -0.020000f),
                new Vector3(0.000000f, 0.000000f, -0.020000f),
            },
            ["duelist/chest/magic"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.106030f),
                new Vector3(0.000000f, 0.000000f, -0.100000f),
                new Vector3(0.000000f, 0.000000f, -0.087941f),
                new Vector3(0.000000f, 0.000000f, -0.081911f),
                new Vector3(0.000000f, 0.000000f, -0.096985f),
            },
            ["duelist/chest/rare"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.117642f),
                new Vector3(0.000000f, 0.000000f, -0.112500f),
                new Vector3(0.000000f, 0.000000f, -0.100400f),
                new Vector3(0.000000f, 0.000000f, -0.094350f),
                new Vector3(0.000000f, 0.000000f, -0.109475f),
            },
            ["duelist/chest/legend"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.109960f),
                new Vector3(0.000000f, 0.000000f, -0.105000f),
                new Vector3(0.000000f, 0.000000f, -0.092600f),
                new Vector3(0.000000f, 0.000000f, -0.086400f),
                new Vector3(0.000000f, 0.000000f, -0.101900f),
            },
            ["duelist/chest/mythic"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.015650f),
                new Vector3(0.000000f, 0.000000f, -0.007500f),
                new Vector3(0.000000f, 0.000000f, 0.008800f),
                new Vector3(0.000000f, 0.000000f, 0.016950f),
                new Vector3(0.000000f, 0.000000f, -0.003425f),
            },
            ["duelist/gloves/magic"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.040762f),
                new Vector3(0.000000f, 0.000000f, -0.037500f),
                new Vector3(0.000000f, 0.000000f, -0.029344f),
                new Vector3(0.000000f, 0.000000f, -0.024450f),
            },
            ["duelist/gloves/rare"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.039458f),
                new Vector3(0.000000f, 0.000000f, -0.037500f),
                new Vector3(0.000000f, 0.000000f, -0.026625f),
                new Vector3(0.000000f, 0.000000f, -0.020100f),
            },
            ["duelist/gloves/legend"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.002650f),
                new Vector3(0.000000f, 0.000000f, 0.002500f),
                new Vector3(0.000000f, 0.000000f, 0.015375f),
                new Vector3(0.000000f, 0.000000f, 0.023100f),
            },
            ["duelist/gloves/mythic"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.014410f),
                new Vector3(0.000000f, 0.000000f, -0.010000f),
                new Vector3(0.000000f, 0.000000f, 0.002250f),
                new Vector3(0.000000f, 0.000000f, 0.009600f),
            },
            ["duelist/boots/magic"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
            },
            ["duelist/boots/rare"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
            },
            ["duelist/boots/legend"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, 0.002500f),
                new Vector3(0.000000f, 0.000000f, 0.015000f),
                new Vector3(0.000000f, 0.000000f, 0.002500f),
            },
            ["duelist/boots/mythic"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, 0.007500f),
                new Vector3(0.000000f, 0.000000f, 0.010125f),
                new Vector3(0.000000f, 0.000000f, 0.015375f),
                new Vector3(0.000000f, 0.000000f, 0.028500f),
                new Vector3(0.000000f, 0.000000f, 0.015375f),
            },
            ["taoist/helm/magic"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.165000f),
                new Vector3(0.000000f, 0.000000f, -0.163300f),
                new Vector3(0.000000f, 0.000000f, -0.158200f),
                new Vector3(0.000000f, 0.000000f, -0.153100f),
                new Vector3(0.000000f, 0.000000f, -0.161600f),
            },
            ["taoist/helm/rare"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.195000f),
                new Vector3(0.000000f, 0.000000f, -0.335000f),
                new Vector3(0.000000f, 0.000000f, -0.335000f),
                new Vector3(0.000000f, 0.000000f, -0.335000f),
                new Vector3(0.000000f, 0.000000f, -0.335000f),
            },
            ["taoist/helm/legend"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.015000f),
                new Vector3(0.000000f, 0.000000f, -0.011800f),
                new Vector3(0.000000f, 0.000000f, -0.002200f),
                new Vector3(0.000000f, 0.000000f, 0.007400f),
                new Vector3(0.000000f, 0.000000f, -0.008600f),
            },
            ["taoist/helm/mythic"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, 0.215000f),
                new Vector3(0.000000f, 0.000000f, 0.220500f),
                new Vector3(0.000000f, 0.000000f, 0.237000f),
                new Vector3(0.000000f, 0.000000f, 0.253500f),
                new Vector3(0.000000f, 0.000000f, 0.226000f),
            },
            ["taoist/chest/magic"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.101039f),
                new Vector3(0.000000f, 0.000000f, -0.095000f),
                new Vector3(0.000000f, 0.000000f, -0.082922f),
                new Vector3(0.000000f, 0.000000f, -0.076883f),
                new Vector3(0.000000f, 0.000000f, -0.091981f),
            },
            ["taoist/chest/rare"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.117642f),
                new Vector3(0.000000f, 0.000000f, -0.112500f),
                new Vector3(0.000000f, 0.000000f, -0.100400f),
                new Vector3(0.000000f, 0.000000f, -0.094350f),
                new Vector3(0.000000f, 0.000000f, -0.109475f),
            },
            ["taoist/chest/legend"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.108750f),
                new Vector3(0.000000f, 0.000000f, -0.102500f),
                new Vector3(0.000000f, 0.000000f, -0.090000f),
                new Vector3(0.000000f, 0.000000f, -0.083750f),
                new Vector3(0.000000f, 0.000000f, -0.112668f),
            },
            ["taoist/chest/mythic"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.081800f),
                new Vector3(0.000000f, 0.000000f, -0.075000f),
                new Vector3(0.000000f, 0.000000f, -0.061400f),
                new Vector3(0.000000f, 0.000000f, -0.054600f),
                new Vector3(0.000000f, 0.000000f, -0.071600f),
            },
            ["taoist/gloves/magic"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.027545f),
                new Vector3(0.000000f, 0.000000f, -0.027500f),
                new Vector3(0.000000f, 0.000000f, -0.016125f),
                new Vector3(0.000000f, 0.000000f, -0.009300f),
            },
            ["taoist/gloves/rare"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.027545f),
                new Vector3(0.000000f, 0.000000f, -0.027500f),
                new Vector3(0.000000f, 0.000000f, -0.016125f),
                new Vector3(0.000000f, 0.000000f, -0.009300f),
            },
            ["taoist/gloves/legend"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.025000f),
                new Vector3(0.000000f, 0.000000f, -0.025000f),
                new Vector3(0.000000f, 0.000000f, -0.013500f),
                new Vector3(0.000000f, 0.000000f, -0.006600f),
            },
            ["taoist/gloves/mythic"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.007995f),
                new Vector3(0.000000f, 0.000000f, -0.007500f),
                new Vector3(0.000000f, 0.000000f, 0.004875f),
                new Vector3(0.000000f, 0.000000f, 0.012300f),
            },
            ["taoist/boots/magic"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
            },
            ["taoist/boots/rare"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
            },
            ["taoist/boots/legend"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
                new Vector3(0.000000f, 0.000000f, 0.002500f),
                new Vector3(0.000000f, 0.000000f, 0.015000f),
                new Vector3(0.000000f, 0.000000f, -0.000000f),
            },
            ["taoist/boots/mythic"] = new[]
            {
                new Vector3(0.000000f, 0.000000f, 0.007500f),
                new Vector3(0.000000f, 0.000000f, 0.010125f),
                new Vector3(0.000000f, 0.000000f, 0.015375f),
                new Vector3(0.000000f, 0.000000f, 0.028500f),
                new Vector3(0.000000f, 0.000000f, 0.007905f),
            },
        };
        /// <summary>
        /// Primary metal asset id per class and armour slot, with four entries read at (int)Quality
        /// − 1 by QualityPrimaryMetal. Tier values 1 through 4 pick the four columns in order.
        /// Within a class all four slots share the same row. For example, warrior moves to
        /// "ref05_quality_obsidian" at the top tier, where duelist stays on "ref05_steel".
        /// </summary>
        static readonly Dictionary<string, string[]> qualityPrimaryMetals = new Dictionary<string, string[]>
        {
            ["ranger/helm"] = new[]
            {
                "ref05_steel", "ref05_quality_bronze", "ref05_gold", "ref05_gold"
            },
            ["ranger/chest"] = new[]
            {
                "ref05_steel", "ref05_quality_bronze", "ref05_gold", "ref05_gold"
            },
            ["ranger/gloves"] = new[]
            {
                "ref05_steel", "ref05_quality_bronze", "ref05_gold", "ref05_gold"
            },
            ["ranger/boots"] = new[]
            {
                "ref05_steel", "ref05_quality_bronze", "ref05_gold", "ref05_gold"
            },
            ["warrior/helm"] = new[]
            {
                "ref05_quality_steel_blue", "ref05_quality_bronze", "ref05_gold", "ref05_quality_obsidian"
            },
            ["warrior/chest"] = new[]
            {
                "ref05_quality_steel_blue", "ref05_quality_bronze", "ref05_gold", "ref05_quality_obsidian"
            },
            ["warrior/gloves"] = new[]
            {
                "ref05_quality_steel_blue", "ref05_quality_bronze", "ref05_gold", "ref05_quality_obsidian"
            },
            ["warrior/boots"] = new[]
            {
                "ref05_quality_steel_blue", "ref05_quality_bronze", "ref05_gold", "ref05_quality_obsidian"
            },
            ["duelist/helm"] = new[]
            {
                "ref05_steel", "ref05_quality_bronze", "ref05_gold", "ref05_steel"
            },
            ["duelist/chest"] = new[]
            {
                "ref05_steel", "ref05_quality_bronze", "ref05_gold", "ref05_steel"
            },
            ["duelist/gloves"] = new[]
            {
                "ref05_steel", "ref05_quality_bronze", "ref05_gold", "ref05_steel"
            },
            ["duelist/boots"] = new[]
            {
                "ref05_steel", "ref05_quality_bronze", "ref05_gold", "ref05_steel"
            },
            ["taoist/helm"] = new[]
            {
                "ref05_steel", "ref05_quality_bronze", "ref05_gold", "ref05_quality_jade"
            },
            ["taoist/chest"] = new[]
            {
                "ref05_steel", "ref05_quality_bronze", "ref05_gold", "ref05_quality_jade"
            },
            ["taoist/gloves"] = new[]
            {
                "ref05_steel", "ref05_quality_bronze", "ref05_gold", "ref05_quality_jade"
            },
            ["taoist/boots"] = new[]
            {
                "ref05_steel", "ref05_quality_bronze", "ref05_gold", "ref05_quality_jade"
            },
        };
        /// <summary>
        /// Morph profiles keyed "&lt;class&gt;/&lt;part name&gt;" in the QualityPartName
        /// vocabulary, one per base and read at BaseIndex − 1 by TryQualityMorph. Gloves keys carry
        /// four profiles and the rest five, matching BaseCount, because that read is not
        /// range-checked. Within each key only some constructor arguments vary from base to base;
        /// the rest repeat unchanged down the array.
        /// </summary>
        static readonly Dictionary<string, ReferenceEquipmentMorph[]> qualityMorphs = new Dictionary<string, ReferenceEquipmentMorph[]>
        {
            ["ranger/helm"] = new[]
            {
                new ReferenceEquipmentMorph(
                    0.490000f, 0.300000f, 1.000000f, 0.870000f, 1.000000f, 0.970000f, 1.000000f,
                    0.000000f, 0.000000f, 0.300000f, 0.960000f, 0.480000f, 2f, 0.050000f, 0.870000f),
                new ReferenceEquipmentMorph(
                    0.490000f, 0.300000f, 1.000000f, 1.000000f, 0.990000f, 1.040000f, 1.010000f,
                    0.000000f, 0.000000f, 0.300000f, 0.960000f, 0.480000f, 2f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    0.490000f, 0.300000f, 1.000000f, 1.140000f, 1.030000f, 1.060000f, 1.040000f,
                    0.000000f, 0.000000f, 0.300000f, 0.960000f, 0.480000f, 2f, 0.050000f, 1.140000f),
                new ReferenceEquipmentMorph(
                    0.490000f, 0.300000f, 1.000000f, 0.980000f, 1.100000f, 1.130000f, 1.070000f,
                    0.000000f, 0.000000f, 0.300000f, 0.960000f, 0.480000f, 2f, 0.050000f, 0.980000f),
                new ReferenceEquipmentMorph(
                    0.490000f, 0.300000f, 1.000000f, 1.120000f, 0.980000f, 1.020000f, 1.020000f,
                    0.000000f, 0.000000f, 0.300000f, 0.960000f, 0.480000f, 2f, 0.050000f, 1.120000f),
            },
            ["ranger/chest_torso"] = new[]
            {
                new ReferenceEquipmentMorph(
                    0.560000f, 0.550000f, -1.000000f, 1.000000f, 0.950000f, 0.880000f, 0.980000f,
                    0.000000f, 0.000000f, -0.120000f, 0.700000f, -2f, 0.560000f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    0.560000f, 0.550000f, -1.000000f, 1.000000f, 1.000000f, 1.000000f, 1.000000f,
                    0.070000f, 0.000000f, -0.120000f, 0.700000f, -2f, 0.560000f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    0.560000f, 0.550000f, -1.000000f, 1.010000f, 1.100000f, 1.120000f, 1.040000f,
                    0.000000f, 0.000000f, -0.120000f, 0.700000f, -2f, 0.560000f, 0.050000f, 1.010000f),
                new ReferenceEquipmentMorph(
                    0.560000f, 0.550000f, -1.000000f, 1.000000f, 1.080000f, 1.160000f, 1.060000f,
                    0.000000f, 0.000000f, -0.120000f, 0.700000f, -2f, 0.560000f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    0.560000f, 0.550000f, -1.000000f, 1.040000f, 1.010000f, 1.040000f, 1.010000f,
                    0.025000f, 0.000000f, -0.120000f, 0.700000f, -2f, 0.560000f, 0.050000f, 1.040000f),
            },
            ["ranger/chest_hips"] = new[]
            {
                new ReferenceEquipmentMorph(
                    0.000000f, 0.440000f, -1.000000f, 0.780000f, 0.980000f, 0.900000f, 0.960000f,
                    0.000000f, 0.000000f, -0.800000f, 2.000000f, -2f, 2f, 0.050000f, 0.780000f),
                new ReferenceEquipmentMorph(
                    0.000000f, 0.440000f, -1.000000f, 1.000000f, 1.000000f, 0.980000f, 1.000000f,
                    0.300000f, 0.005000f, -0.800000f, 2.000000f, -2f, 2f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    0.000000f, 0.440000f, -1.000000f, 0.920000f, 1.040000f, 1.100000f, 1.040000f,
                    0.000000f, 0.025000f, -0.800000f, 2.000000f, -2f, 2f, 0.050000f, 0.920000f),
                new ReferenceEquipmentMorph(
                    0.000000f, 0.440000f, -1.000000f, 0.840000f, 1.100000f, 1.280000f, 1.050000f,
                    0.000000f, 0.040000f, -0.800000f, 2.000000f, -2f, 2f, 0.050000f, 0.840000f),
                new ReferenceEquipmentMorph(
                    0.000000f, 0.440000f, -1.000000f, 1.200000f, 0.980000f, 1.080000f, 0.990000f,
                    0.120000f, 0.065000f, -0.800000f, 2.000000f, -2f, 2f, 0.050000f, 1.200000f),
            },
            ["ranger/chest_arm"] = new[]
            {
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 0.720000f, 0.850000f, 0.900000f,
                    0.000000f, 0.000000f, -0.500000f, 0.320000f, -2f, 2f, 0.050000f, 0.650000f),
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 1.000000f, 0.980000f, 1.000000f,
                    0.000000f, 0.000000f, -0.500000f, 0.320000f, -2f, 2f, 0.050000f, 0.920000f),
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 1.080000f, 1.040000f, 1.040000f,
                    0.000000f, 0.000000f, -0.500000f, 0.320000f, -2f, 2f, 0.050000f, 1.100000f),
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 1.180000f, 1.130000f, 1.070000f,
                    0.000000f, 0.000000f, -0.500000f, 0.320000f, -2f, 2f, 0.050000f, 0.920000f),
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 0.830000f, 0.970000f, 1.020000f,
                    0.000000f, 0.000000f, -0.500000f, 0.320000f, -2f, 2f, 0.050000f, 1.250000f),
            },
            ["ranger/chest_arm_r"] = new[]
            {
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 0.720000f, 0.850000f, 0.900000f,
                    0.000000f, 0.000000f, -0.500000f, 0.320000f, -2f, 2f, 0.050000f, 0.650000f),
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 1.000000f, 0.980000f, 1.000000f,
                    0.000000f, 0.000000f, -0.500000f, 0.320000f, -2f, 2f, 0.050000f, 0.920000f),
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 1.080000f, 1.040000f, 1.040000f,
                    0.000000f, 0.000000f, -0.500000f, 0.320000f, -2f, 2f, 0.050000f, 1.100000f),
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 1.180000f, 1.130000f, 1.070000f,
                    0.000000f, 0.000000f, -0.500000f, 0.320000f, -2f, 2f, 0.050000f, 0.920000f),
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 0.830000f, 0.970000f, 1.020000f,
                    0.000000f, 0.000000f, -0.500000f, 0.320000f, -2f, 2f, 0.050000f, 1.250000f),
            },
            ["ranger/chest_arm_lower"] = new[]
            {
                new ReferenceEquipmentMorph(
                    -0.320000f, 0.170000f, -1.000000f, 1.000000f, 0.980000f, 0.900000f, 0.960000f,
                    0.000000f, 0.000000f, -0.490000f, -0.240000f, -2f, 2f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    -0.320000f, 0.170000f, -1.000000f, 1.000000f, 1.000000f, 0.980000f, 1.000000f,
                    0.000000f, 0.000000f, -0.490000f, -0.240000f, -2f, 2f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    -0.320000f, 0.170000f, -1.000000f, 1.000000f, 1.040000f, 1.100000f, 1.040000f,
                    0.000000f, 0.000000f, -0.490000f, -0.240000f, -2f, 2f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    -0.320000f, 0.170000f, -1.000000f, 1.000000f, 1.100000f, 1.280000f, 1.050000f,
                    0.000000f, 0.000000f, -0.490000f, -0.240000f, -2f, 2f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    -0.320000f, 0.170000f, -1.000000f, 1.000000f, 0.980000f, 1.080000f, 0.990000f,
                    0.000000f, 0.000000f, -0.490000f, -0.240000f, -2f, 2f, 0.050000f, 1.000000f),
            },
            ["ranger/chest_cape"] = new[]
            {
                new ReferenceEquipmentMorph(
                    -0.010000f, 1.000000f, -1.000000f, 0.820000f, 0.980000f, 0.920000f, 0.960000f,
                    0.000000f, 0.000000f, -1.240000f, 0.010000f, -2f, 2f, 0.050000f, 0.820000f),
                new ReferenceEquipmentMorph(
                    -0.010000f, 1.000000f, -1.000000f, 0.940000f, 1.000000f, 0.970000f, 1.000000f,
                    0.180000f, 0.010000f, -1.240000f, 0.010000f, -2f, 2f, 0.050000f, 0.940000f),
                new ReferenceEquipmentMorph(
                    -0.010000f, 1.000000f, -1.000000f, 0.940000f, 1.040000f, 1.080000f, 1.040000f,
                    0.000000f, 0.025000f, -1.240000f, 0.010000f, -2f, 2f, 0.050000f, 0.940000f),
                new ReferenceEquipmentMorph(
                    -0.010000f, 1.000000f, -1.000000f, 0.880000f, 1.100000f, 1.350000f, 1.050000f,
                    0.000000f, 0.025000f, -1.240000f, 0.010000f, -2f, 2f, 0.050000f, 0.880000f),
                new ReferenceEquipmentMorph(
                    -0.010000f, 1.000000f, -1.000000f, 1.150000f, 0.980000f, 0.920000f, 0.990000f,
                    0.060000f, 0.060000f, -1.240000f, 0.010000f, -2f, 2f, 0.050000f, 1.150000f),
            },
            ["ranger/gloves"] = new[]
            {
                new ReferenceEquipmentMorph(
                    -0.600000f, 0.250000f, 1.000000f, 0.900000f, 1.000000f, 0.950000f, 0.980000f,
                    0.000000f, 0.000000f, -0.600000f, -0.250000f, -0.6f, 2f, 0.050000f, 0.900000f),
                new ReferenceEquipmentMorph(
                    -0.600000f, 0.250000f, 1.000000f, 1.000000f, 1.000000f, 1.050000f, 1.000000f,
                    0.000000f, 0.000000f, -0.600000f, -0.250000f, -0.6f, 2f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    -0.600000f, 0.250000f, 1.000000f, 1.100000f, 1.000000f, 1.100000f, 1.050000f,
                    0.000000f, 0.000000f, -0.600000f, -0.250000f, -0.6f, 2f, 0.050000f, 1.100000f),
                new ReferenceEquipmentMorph(
                    -0.600000f, 0.250000f, 1.000000f, 1.150000f, 1.000000f, 1.220000f, 1.080000f,
                    0.000000f, 0.000000f, -0.600000f, -0.250000f, -0.6f, 2f, 0.050000f, 1.150000f),
            },
            ["ranger/boots"] = new[]
            {
                new ReferenceEquipmentMorph(
                    -0.780000f, 0.380000f, 1.000000f, 0.880000f, 1.000000f, 0.940000f, 1.000000f,
                    0.000000f, 0.000000f, -0.780000f, -0.250000f, -0.66f, 2f, 0.100000f, 0.880000f),
                new ReferenceEquipmentMorph(
                    -0.780000f, 0.380000f, 1.000000f, 0.960000f, 1.000000f, 1.040000f, 1.010000f,
                    0.000000f, 0.000000f, -0.780000f, -0.250000f, -0.66f, 2f, 0.100000f, 0.960000f),
                new ReferenceEquipmentMorph(
                    -0.780000f, 0.380000f, 1.000000f, 1.040000f, 1.000000f, 1.100000f, 1.030000f,
                    0.000000f, 0.000000f, -0.780000f, -0.250000f, -0.66f, 2f, 0.100000f, 1.040000f),
                new ReferenceEquipmentMorph(
                    -0.780000f, 0.380000f, 1.000000f, 0.940000f, 1.000000f, 1.250000f, 1.080000f,
                    0.000000f, 0.000000f, -0.780000f, -0.250000f, -0.66f, 2f, 0.100000f, 0.940000f),
                new ReferenceEquipmentMorph(
                    -0.780000f, 0.380000f, 1.000000f, 1.180000f, 1.000000f, 1.020000f, 1.030000f,
                    0.000000f, 0.000000f, -0.780000f, -0.250000f, -0.66f, 2f, 0.100000f, 1.180000f),
            },
            ["warrior/helm"] = new[]
            {
                new ReferenceEquipmentMorph(
                    0.490000f, 0.300000f, 1.000000f, 0.870000f, 1.000000f, 0.970000f, 1.000000f,
                    0.000000f, 0.000000f, 0.300000f, 0.960000f, 0.480000f, 2f, 0.050000f, 0.870000f),
                new ReferenceEquipmentMorph(
                    0.490000f, 0.300000f, 1.000000f, 1.000000f, 0.990000f, 1.040000f, 1.010000f,
                    0.000000f, 0.000000f, 0.300000f, 0.960000f, 0.480000f, 2f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    0.490000f, 0.300000f, 1.000000f, 1.140000f, 1.030000f, 1.060000f, 1.040000f,
                    0.000000f, 0.000000f, 0.300000f, 0.960000f, 0.480000f, 2f, 0.050000f, 1.140000f),
                new ReferenceEquipmentMorph(
                    0.490000f, 0.300000f, 1.000000f, 0.980000f, 1.100000f, 1.130000f, 1.070000f,
                    0.000000f, 0.000000f, 0.300000f, 0.960000f, 0.480000f, 2f, 0.050000f, 0.980000f),
                new ReferenceEquipmentMorph(
                    0.490000f, 0.300000f, 1.000000f, 1.120000f, 0.980000f, 1.020000f, 1.020000f,
                    0.000000f, 0.000000f, 0.300000f, 0.960000f, 0.480000f, 2f, 0.050000f, 1.120000f),
            },
            ["warrior/chest_torso"] = new[]
            {
                new ReferenceEquipmentMorph(
                    0.560000f, 0.550000f, -1.000000f, 1.000000f, 0.950000f, 0.880000f, 0.980000f,
                    0.000000f, 0.000000f, -0.120000f, 0.700000f, -2f, 0.560000f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    0.560000f, 0.550000f, -1.000000f, 1.000000f, 1.000000f, 1.000000f, 1.000000f,
                    0.070000f, 0.000000f, -0.120000f, 0.700000f, -2f, 0.560000f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    0.560000f, 0.550000f, -1.000000f, 1.010000f, 1.100000f, 1.120000f, 1.040000f,
                    0.000000f, 0.000000f, -0.120000f, 0.700000f, -2f, 0.560000f, 0.050000f, 1.010000f),
                new ReferenceEquipmentMorph(
                    0.560000f, 0.550000f, -1.000000f, 1.000000f, 1.080000f, 1.160000f, 1.060000f,
                    0.000000f, 0.000000f, -0.120000f, 0.700000f, -2f, 0.560000f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    0.560000f, 0.550000f, -1.000000f, 1.040000f, 1.010000f, 1.040000f, 1.010000f,
                    0.025000f, 0.000000f, -0.120000f, 0.700000f, -2f, 0.560000f, 0.050000f, 1.040000f),
            },
            ["warrior/chest_hips"] = new[]
            {
                new ReferenceEquipmentMorph(
                    0.000000f, 0.440000f, -1.000000f, 0.780000f, 0.980000f, 0.900000f, 0.960000f,
                    0.000000f, 0.000000f, -0.800000f, 2.000000f, -2f, 2f, 0.050000f, 0.780000f),
                new ReferenceEquipmentMorph(
                    0.000000f, 0.440000f, -1.000000f, 1.000000f, 1.000000f, 0.980000f, 1.000000f,
                    0.300000f, 0.005000f, -0.800000f, 2.000000f, -2f, 2f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    0.000000f, 0.440000f, -1.000000f, 0.920000f, 1.040000f, 1.100000f, 1.040000f,
                    0.000000f, 0.025000f, -0.800000f, 2.000000f, -2f, 2f, 0.050000f, 0.920000f),
                new ReferenceEquipmentMorph(
                    0.000000f, 0.440000f, -1.000000f, 0.840000f, 1.100000f, 1.280000f, 1.050000f,
                    0.000000f, 0.040000f, -0.800000f, 2.000000f, -2f, 2f, 0.050000f, 0.840000f),
                new ReferenceEquipmentMorph(
                    0.000000f, 0.440000f, -1.000000f, 1.200000f, 0.980000f, 1.080000f, 0.990000f,
                    0.120000f, 0.065000f, -0.800000f, 2.000000f, -2f, 2f, 0.050000f, 1.200000f),
            },
            ["warrior/chest_arm"] = new[]
            {
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 0.720000f, 0.850000f, 0.900000f,
                    0.000000f, 0.000000f, -0.500000f, 0.320000f, -2f, 2f, 0.050000f, 0.650000f),
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 1.000000f, 0.980000f, 1.000000f,
                    0.000000f, 0.000000f, -0.500000f, 0.320000f, -2f, 2f, 0.050000f, 0.920000f),
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 1.080000f, 1.040000f, 1.040000f,
                    0.000000f, 0.000000f, -0.500000f, 0.320000f, -2f, 2f, 0.050000f, 1.100000f),
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 1.180000f, 1.130000f, 1.070000f,
                    0.000000f, 0.000000f, -0.500000f, 0.320000f, -2f, 2f, 0.050000f, 0.920000f),
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 0.830000f, 0.970000f, 1.020000f,
                    0.000000f, 0.000000f, -0.500000f, 0.320000f, -2f, 2f, 0.050000f, 1.250000f),
            },
            ["warrior/chest_arm_r"] = new[]
            {
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 0.720000f, 0.850000f, 0.900000f,
                    0.000000f, 0.000000f, -0.500000f, 0.320000f, -2f, 2f, 0.050000f, 0.650000f),
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 1.000000f, 0.980000f, 1.000000f,
                    0.000000f, 0.000000f, -0.500000f, 0.320000f, -2f, 2f, 0.050000f, 0.920000f),
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 1.080000f, 1.040000f, 1.040000f,
                    0.000000f, 0.000000f, -0.500000f, 0.320000f, -2f, 2f, 0.050000f, 1.100000f),
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 1.180000f, 1.130000f, 1.070000f,
                    0.000000f, 0.000000f, -0.500000f, 0.320000f, -2f, 2f, 0.050000f, 0.920000f),
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 0.830000f, 0.970000f, 1.020000f,
                    0.000000f, 0.000000f, -0.500000f, 0.320000f, -2f, 2f, 0.050000f, 1.250000f),
            },
            ["warrior/chest_arm_lower"] = new[]
            {
                new ReferenceEquipmentMorph(
                    -0.320000f, 0.170000f, -1.000000f, 1.000000f, 0.980000f, 0.900000f, 0.960000f,
                    0.000000f, 0.000000f, -0.490000f, -0.240000f, -2f, 2f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    -0.320000f, 0.170000f, -1.000000f, 1.000000f, 1.000000f, 0.980000f, 1.000000f,
                    0.000000f, 0.000000f, -0.490000f, -0.240000f, -2f, 2f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    -0.320000f, 0.170000f, -1.000000f, 1.000000f, 1.040000f, 1.100000f, 1.040000f,
                    0.000000f, 0.000000f, -0.490000f, -0.240000f, -2f, 2f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    -0.320000f, 0.170000f, -1.000000f, 1.000000f, 1.100000f, 1.280000f, 1.050000f,
                    0.000000f, 0.000000f, -0.490000f, -0.240000f, -2f, 2f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    -0.320000f, 0.170000f, -1.000000f, 1.000000f, 0.980000f, 1.080000f, 0.990000f,
                    0.000000f, 0.000000f, -0.490000f, -0.240000f, -2f, 2f, 0.050000f, 1.000000f),
            },
            ["warrior/chest_cape"] = new[]
            {
                new ReferenceEquipmentMorph(
                    -0.010000f, 1.000000f, -1.000000f, 0.820000f, 0.980000f, 0.920000f, 0.960000f,
                    0.000000f, 0.000000f, -1.240000f, 0.010000f, -2f, 2f, 0.050000f, 0.820000f),
                new ReferenceEquipmentMorph(
                    -0.010000f, 1.000000f, -1.000000f, 0.940000f, 1.000000f, 0.970000f, 1.000000f,
                    0.180000f, 0.010000f, -1.240000f, 0.010000f, -2f, 2f, 0.050000f, 0.940000f),
                new ReferenceEquipmentMorph(
                    -0.010000f, 1.000000f, -1.000000f, 0.940000f, 1.040000f, 1.080000f, 1.040000f,
                    0.000000f, 0.025000f, -1.240000f, 0.010000f, -2f, 2f, 0.050000f, 0.940000f),
                new ReferenceEquipmentMorph(
                    -0.010000f, 1.000000f, -1.000000f, 0.880000f, 1.100000f, 1.350000f, 1.050000f,
                    0.000000f, 0.025000f, -1.240000f, 0.010000f, -2f, 2f, 0.050000f, 0.880000f),
                new ReferenceEquipmentMorph(
                    -0.010000f, 1.000000f, -1.000000f, 1.150000f, 0.980000f, 0.920000f, 0.990000f,
                    0.060000f, 0.060000f, -1.240000f, 0.010000f, -2f, 2f, 0.050000f, 1.150000f),
            },
            ["warrior/gloves"] = new[]
            {
                new ReferenceEquipmentMorph(
                    -0.600000f, 0.250000f, 1.000000f, 0.900000f, 1.000000f, 0.950000f, 0.980000f,
                    0.000000f, 0.000000f, -0.600000f, -0.250000f, -0.6f, 2f, 0.050000f, 0.900000f),
                new ReferenceEquipmentMorph(
                    -0.600000f, 0.250000f, 1.000000f, 1.000000f, 1.000000f, 1.050000f, 1.000000f,
                    0.000000f, 0.000000f, -0.600000f, -0.250000f, -0.6f, 2f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    -0.600000f, 0.250000f, 1.000000f, 1.100000f, 1.000000f, 1.100000f, 1.050000f,
                    0.000000f, 0.000000f, -0.600000f, -0.250000f, -0.6f, 2f, 0.050000f, 1.100000f),
                new ReferenceEquipmentMorph(
                    -0.600000f, 0.250000f, 1.000000f, 1.150000f, 1.000000f, 1.220000f, 1.080000f,
                    0.000000f, 0.000000f, -0.600000f, -0.250000f, -0.6f, 2f, 0.050000f, 1.150000f),
            },
            ["warrior/boots"] = new[]
            {
                new ReferenceEquipmentMorph(
                    -0.780000f, 0.380000f, 1.000000f, 0.880000f, 1.000000f, 0.940000f, 1.000000f,
                    0.000000f, 0.000000f, -0.780000f, -0.250000f, -0.66f, 2f, 0.100000f, 0.880000f),
                new ReferenceEquipmentMorph(
                    -0.780000f, 0.380000f, 1.000000f, 0.960000f, 1.000000f, 1.040000f, 1.010000f,
                    0.000000f, 0.000000f, -0.780000f, -0.250000f, -0.66f, 2f, 0.100000f, 0.960000f),
                new ReferenceEquipmentMorph(
                    -0.780000f, 0.380000f, 1.000000f, 1.040000f, 1.000000f, 1.100000f, 1.030000f,
                    0.000000f, 0.000000f, -0.780000f, -0.250000f, -0.66f, 2f, 0.100000f, 1.040000f),
                new ReferenceEquipmentMorph(
                    -0.780000f, 0.380000f, 1.000000f, 0.940000f, 1.000000f, 1.250000f, 1.080000f,
                    0.000000f, 0.000000f, -0.780000f, -0.250000f, -0.66f, 2f, 0.100000f, 0.940000f),
                new ReferenceEquipmentMorph(
                    -0.780000f, 0.380000f, 1.000000f, 1.180000f, 1.000000f, 1.020000f, 1.030000f,
                    0.000000f, 0.000000f, -0.780000f, -0.250000f, -0.66f, 2f, 0.100000f, 1.180000f),
            },
            ["duelist/helm"] = new[]
            {
                new ReferenceEquipmentMorph(
                    0.490000f, 0.300000f, 1.000000f, 0.870000f, 1.000000f, 0.970000f, 1.000000f,
                    0.000000f, 0.000000f, 0.300000f, 0.960000f, 0.480000f, 2f, 0.050000f, 0.870000f),
                new ReferenceEquipmentMorph(
                    0.490000f, 0.300000f, 1.000000f, 1.000000f, 0.990000f, 1.040000f, 1.010000f,
                    0.000000f, 0.000000f, 0.300000f, 0.960000f, 0.480000f, 2f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    0.490000f, 0.300000f, 1.000000f, 1.140000f, 1.030000f, 1.060000f, 1.040000f,
                    0.000000f, 0.000000f, 0.300000f, 0.960000f, 0.480000f, 2f, 0.050000f, 1.140000f),
                new ReferenceEquipmentMorph(
                    0.490000f, 0.300000f, 1.000000f, 0.980000f, 1.100000f, 1.130000f, 1.070000f,
                    0.000000f, 0.000000f, 0.300000f, 0.960000f, 0.480000f, 2f, 0.050000f, 0.980000f),
                new ReferenceEquipmentMorph(
                    0.490000f, 0.300000f, 1.000000f, 1.120000f, 0.980000f, 1.020000f, 1.020000f,
                    0.000000f, 0.000000f, 0.300000f, 0.960000f, 0.480000f, 2f, 0.050000f, 1.120000f),
            },
            ["duelist/chest_torso"] = new[]
            {
                new ReferenceEquipmentMorph(
                    0.560000f, 0.550000f, -1.000000f, 1.000000f, 0.950000f, 0.880000f, 0.980000f,
                    0.000000f, 0.000000f, -0.120000f, 0.700000f, -2f, 0.560000f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    0.560000f, 0.550000f, -1.000000f, 1.000000f, 1.000000f, 1.000000f, 1.000000f,
                    0.070000f, 0.000000f, -0.120000f, 0.700000f, -2f, 0.560000f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    0.560000f, 0.550000f, -1.000000f, 1.010000f, 1.100000f, 1.120000f, 1.040000f,
                    0.000000f, 0.000000f, -0.120000f, 0.700000f, -2f, 0.560000f, 0.050000f, 1.010000f),
                new ReferenceEquipmentMorph(
                    0.560000f, 0.550000f, -1.000000f, 1.000000f, 1.080000f, 1.160000f, 1.060000f,
                    0.000000f, 0.000000f, -0.120000f, 0.700000f, -2f, 0.560000f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    0.560000f, 0.550000f, -1.000000f, 1.040000f, 1.010000f, 1.040000f, 1.010000f,
                    0.025000f, 0.000000f, -0.120000f, 0.700000f, -2f, 0.560000f, 0.050000f, 1.040000f),
            },
            ["duelist/chest_hips"] = new[]
            {
                new ReferenceEquipmentMorph(
                    0.000000f, 0.680000f, -1.000000f, 0.780000f, 0.980000f, 0.900000f, 0.960000f,
                    0.000000f, 0.000000f, -0.800000f, 2.000000f, -2f, 2f, 0.050000f, 0.780000f),
                new ReferenceEquipmentMorph(
                    0.000000f, 0.680000f, -1.000000f, 1.000000f, 1.000000f, 0.980000f, 1.000000f,
                    0.300000f, 0.005000f, -0.800000f, 2.000000f, -2f, 2f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    0.000000f, 0.680000f, -1.000000f, 0.920000f, 1.040000f, 1.100000f, 1.040000f,
                    0.000000f, 0.025000f, -0.800000f, 2.000000f, -2f, 2f, 0.050000f, 0.920000f),
                new ReferenceEquipmentMorph(
                    0.000000f, 0.680000f, -1.000000f, 0.840000f, 1.100000f, 1.280000f, 1.050000f,
                    0.000000f, 0.040000f, -0.800000f, 2.000000f, -2f, 2f, 0.050000f, 0.840000f),
                new ReferenceEquipmentMorph(
                    0.000000f, 0.680000f, -1.000000f, 1.080000f, 0.980000f, 1.080000f, 0.990000f,
                    0.100000f, 0.065000f, -0.800000f, 2.000000f, -2f, 2f, 0.050000f, 1.080000f),
            },
            ["duelist/chest_arm"] = new[]
            {
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 0.720000f, 0.850000f, 0.900000f,
                    0.000000f, 0.000000f, -0.500000f, 0.320000f, -2f, 2f, 0.050000f, 0.650000f),
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 1.000000f, 0.980000f, 1.000000f,
                    0.000000f, 0.000000f, -0.500000f, 0.320000f, -2f, 2f, 0.050000f, 0.920000f),
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 1.080000f, 1.040000f, 1.040000f,
                    0.000000f, 0.000000f, -0.500000f, 0.320000f, -2f, 2f, 0.050000f, 1.100000f),
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 1.180000f, 1.130000f, 1.070000f,
                    0.000000f, 0.000000f, -0.500000f, 0.320000f, -2f, 2f, 0.050000f, 0.920000f),
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 0.830000f, 0.970000f, 1.020000f,
                    0.000000f, 0.000000f, -0.500000f, 0.320000f, -2f, 2f, 0.050000f, 1.250000f),
            },
            ["duelist/chest_arm_r"] = new[]
            {
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 0.720000f, 0.850000f, 0.900000f,
                    0.000000f, 0.000000f, -0.500000f, 0.320000f, -2f, 2f, 0.050000f, 0.650000f),
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 1.000000f, 0.980000f, 1.000000f,
                    0.000000f, 0.000000f, -0.500000f, 0.320000f, -2f, 2f, 0.050000f, 0.920000f),
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 1.080000f, 1.040000f, 1.040000f,
                    0.000000f, 0.000000f, -0.500000f, 0.320000f, -2f, 2f, 0.050000f, 1.100000f),
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 1.180000f, 1.130000f, 1.070000f,
                    0.000000f, 0.000000f, -0.500000f, 0.320000f, -2f, 2f, 0.050000f, 0.920000f),
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 0.830000f, 0.970000f, 1.020000f,
                    0.000000f, 0.000000f, -0.500000f, 0.320000f, -2f, 2f, 0.050000f, 1.250000f),
            },
            ["duelist/chest_arm_lower"] = new[]
            {
                new ReferenceEquipmentMorph(
                    -0.320000f, 0.170000f, -1.000000f, 1.000000f, 0.980000f, 0.900000f, 0.960000f,
                    0.000000f, 0.000000f, -0.490000f, -0.240000f, -2f, 2f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    -0.320000f, 0.170000f, -1.000000f, 1.000000f, 1.000000f, 0.980000f, 1.000000f,
                    0.000000f, 0.000000f, -0.490000f, -0.240000f, -2f, 2f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    -0.320000f, 0.170000f, -1.000000f, 1.000000f, 1.040000f, 1.100000f, 1.040000f,
                    0.000000f, 0.000000f, -0.490000f, -0.240000f, -2f, 2f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    -0.320000f, 0.170000f, -1.000000f, 1.000000f, 1.100000f, 1.280000f, 1.050000f,
                    0.000000f, 0.000000f, -0.490000f, -0.240000f, -2f, 2f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    -0.320000f, 0.170000f, -1.000000f, 1.000000f, 0.980000f, 1.080000f, 0.990000f,
                    0.000000f, 0.000000f, -0.490000f, -0.240000f, -2f, 2f, 0.050000f, 1.000000f),
            },
            ["duelist/chest_cape"] = new[]
            {
                new ReferenceEquipmentMorph(
                    -0.010000f, 1.000000f, -1.000000f, 0.820000f, 0.980000f, 0.920000f, 0.960000f,
                    0.000000f, 0.000000f, -1.340000f, 0.010000f, -2f, 2f, 0.050000f, 0.820000f),
                new ReferenceEquipmentMorph(
                    -0.010000f, 1.000000f, -1.000000f, 0.940000f, 1.000000f, 0.970000f, 1.000000f,
                    0.180000f, 0.010000f, -1.340000f, 0.010000f, -2f, 2f, 0.050000f, 0.940000f),
                new ReferenceEquipmentMorph(
                    -0.010000f, 1.000000f, -1.000000f, 0.940000f, 1.040000f, 1.080000f, 1.040000f,
                    0.000000f, 0.025000f, -1.340000f, 0.010000f, -2f, 2f, 0.050000f, 0.940000f),
                new ReferenceEquipmentMorph(
                    -0.010000f, 1.000000f, -1.000000f, 0.880000f, 1.100000f, 1.350000f, 1.050000f,
                    0.000000f, 0.025000f, -1.340000f, 0.010000f, -2f, 2f, 0.050000f, 0.880000f),
                new ReferenceEquipmentMorph(
                    -0.010000f, 1.000000f, -1.000000f, 1.100000f, 0.980000f, 0.920000f, 0.990000f,
                    0.060000f, 0.060000f, -1.340000f, 0.010000f, -2f, 2f, 0.050000f, 1.100000f),
            },
            ["duelist/gloves"] = new[]
            {
                new ReferenceEquipmentMorph(
                    -0.600000f, 0.250000f, 1.000000f, 0.900000f, 1.000000f, 0.950000f, 0.980000f,
                    0.000000f, 0.000000f, -0.600000f, -0.250000f, -0.6f, 2f, 0.050000f, 0.900000f),
                new ReferenceEquipmentMorph(
                    -0.600000f, 0.250000f, 1.000000f, 1.000000f, 1.000000f, 1.050000f, 1.000000f,
                    0.000000f, 0.000000f, -0.600000f, -0.250000f, -0.6f, 2f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    -0.600000f, 0.250000f, 1.000000f, 1.100000f, 1.000000f, 1.100000f, 1.050000f,
                    0.000000f, 0.000000f, -0.600000f, -0.250000f, -0.6f, 2f, 0.050000f, 1.100000f),
                new ReferenceEquipmentMorph(
                    -0.600000f, 0.250000f, 1.000000f, 1.150000f, 1.000000f, 1.220000f, 1.080000f,
                    0.000000f, 0.000000f, -0.600000f, -0.250000f, -0.6f, 2f, 0.050000f, 1.150000f),
            },
            ["duelist/boots"] = new[]
            {
                new ReferenceEquipmentMorph(
                    -0.865000f, 0.380000f, 1.000000f, 0.880000f, 1.000000f, 0.940000f, 1.000000f,
                    0.000000f, 0.000000f, -0.865000f, -0.250000f, -0.745f, 2f, 0.100000f, 0.880000f),
                new ReferenceEquipmentMorph(
                    -0.865000f, 0.380000f, 1.000000f, 0.960000f, 1.000000f, 1.040000f, 1.010000f,
                    0.000000f, 0.000000f, -0.865000f, -0.250000f, -0.745f, 2f, 0.100000f, 0.960000f),
                new ReferenceEquipmentMorph(
                    -0.865000f, 0.380000f, 1.000000f, 1.040000f, 1.000000f, 1.100000f, 1.030000f,
                    0.000000f, 0.000000f, -0.865000f, -0.250000f, -0.745f, 2f, 0.100000f, 1.040000f),
                new ReferenceEquipmentMorph(
                    -0.865000f, 0.380000f, 1.000000f, 0.940000f, 1.000000f, 1.250000f, 1.080000f,
                    0.000000f, 0.000000f, -0.865000f, -0.250000f, -0.745f, 2f, 0.100000f, 0.940000f),
                new ReferenceEquipmentMorph(
                    -0.865000f, 0.380000f, 1.000000f, 1.180000f, 1.000000f, 1.020000f, 1.030000f,
                    0.000000f, 0.000000f, -0.865000f, -0.250000f, -0.745f, 2f, 0.100000f, 1.180000f),
            },
            ["taoist/helm"] = new[]
            {
                new ReferenceEquipmentMorph(
                    0.330000f, 0.400000f, 1.000000f, 0.870000f, 1.000000f, 0.970000f, 1.000000f,
                    0.000000f, 0.000000f, 0.300000f, 0.960000f, 0.330000f, 2f, 0.050000f, 0.870000f),
                new ReferenceEquipmentMorph(
                    0.330000f, 0.400000f, 1.000000f, 1.000000f, 0.990000f, 1.040000f, 1.010000f,
                    0.000000f, 0.000000f, 0.300000f, 0.960000f, 0.330000f, 2f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    0.330000f, 0.400000f, 1.000000f, 1.140000f, 1.030000f, 1.060000f, 1.040000f,
                    0.000000f, 0.000000f, 0.300000f, 0.960000f, 0.330000f, 2f, 0.050000f, 1.140000f),
                new ReferenceEquipmentMorph(
                    0.330000f, 0.400000f, 1.000000f, 0.980000f, 1.100000f, 1.130000f, 1.070000f,
                    0.000000f, 0.000000f, 0.300000f, 0.960000f, 0.330000f, 2f, 0.050000f, 0.980000f),
                new ReferenceEquipmentMorph(
                    0.330000f, 0.400000f, 1.000000f, 1.120000f, 0.980000f, 1.020000f, 1.020000f,
                    0.000000f, 0.000000f, 0.300000f, 0.960000f, 0.330000f, 2f, 0.050000f, 1.120000f),
            },
            ["taoist/chest_torso"] = new[]
            {
                new ReferenceEquipmentMorph(
                    0.560000f, 0.550000f, -1.000000f, 1.000000f, 0.950000f, 0.880000f, 0.980000f,
                    0.000000f, 0.000000f, -0.120000f, 0.700000f, -2f, 0.560000f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    0.560000f, 0.550000f, -1.000000f, 1.000000f, 1.000000f, 1.000000f, 1.000000f,
                    0.070000f, 0.000000f, -0.120000f, 0.700000f, -2f, 0.560000f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    0.560000f, 0.550000f, -1.000000f, 1.010000f, 1.100000f, 1.120000f, 1.040000f,
                    0.000000f, 0.000000f, -0.120000f, 0.700000f, -2f, 0.560000f, 0.050000f, 1.010000f),
                new ReferenceEquipmentMorph(
                    0.560000f, 0.550000f, -1.000000f, 1.000000f, 1.080000f, 1.160000f, 1.060000f,
                    0.000000f, 0.000000f, -0.120000f, 0.700000f, -2f, 0.560000f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    0.560000f, 0.550000f, -1.000000f, 1.040000f, 1.010000f, 1.040000f, 1.010000f,
                    0.025000f, 0.000000f, -0.120000f, 0.700000f, -2f, 0.560000f, 0.050000f, 1.040000f),
            },
            ["taoist/chest_hips"] = new[]
            {
                new ReferenceEquipmentMorph(
                    0.000000f, 0.680000f, -1.000000f, 0.780000f, 0.980000f, 0.900000f, 0.960000f,
                    0.000000f, 0.000000f, -0.715000f, 2.000000f, -2f, 2f, 0.050000f, 0.780000f),
                new ReferenceEquipmentMorph(
                    0.000000f, 0.680000f, -1.000000f, 1.000000f, 1.000000f, 0.980000f, 1.000000f,
                    0.300000f, 0.005000f, -0.715000f, 2.000000f, -2f, 2f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    0.000000f, 0.680000f, -1.000000f, 0.920000f, 1.040000f, 1.100000f, 1.040000f,
                    0.000000f, 0.025000f, -0.715000f, 2.000000f, -2f, 2f, 0.050000f, 0.920000f),
                new ReferenceEquipmentMorph(
                    0.000000f, 0.680000f, -1.000000f, 0.840000f, 1.100000f, 1.280000f, 1.050000f,
                    0.000000f, 0.040000f, -0.715000f, 2.000000f, -2f, 2f, 0.050000f, 0.840000f),
                new ReferenceEquipmentMorph(
                    0.000000f, 0.680000f, -1.000000f, 0.980000f, 0.980000f, 1.080000f, 0.990000f,
                    0.045000f, 0.065000f, -0.715000f, 2.000000f, -2f, 2f, 0.050000f, 0.980000f),
            },
            ["taoist/chest_arm"] = new[]
            {
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 0.720000f, 0.850000f, 0.900000f,
                    0.000000f, 0.000000f, -0.550000f, 0.320000f, -2f, 2f, 0.050000f, 0.650000f),
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 1.000000f, 0.980000f, 1.000000f,
                    0.000000f, 0.000000f, -0.550000f, 0.320000f, -2f, 2f, 0.050000f, 0.920000f),
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 1.080000f, 1.040000f, 1.040000f,
                    0.000000f, 0.000000f, -0.550000f, 0.320000f, -2f, 2f, 0.050000f, 1.100000f),
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 1.180000f, 1.130000f, 1.070000f,
                    0.000000f, 0.000000f, -0.550000f, 0.320000f, -2f, 2f, 0.050000f, 0.920000f),
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 0.830000f, 0.970000f, 1.020000f,
                    0.000000f, 0.000000f, -0.550000f, 0.320000f, -2f, 2f, 0.050000f, 1.250000f),
            },
            ["taoist/chest_arm_r"] = new[]
            {
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 0.720000f, 0.850000f, 0.900000f,
                    0.000000f, 0.000000f, -0.550000f, 0.320000f, -2f, 2f, 0.050000f, 0.650000f),
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 1.000000f, 0.980000f, 1.000000f,
                    0.000000f, 0.000000f, -0.550000f, 0.320000f, -2f, 2f, 0.050000f, 0.920000f),
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 1.080000f, 1.040000f, 1.040000f,
                    0.000000f, 0.000000f, -0.550000f, 0.320000f, -2f, 2f, 0.050000f, 1.100000f),
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 1.180000f, 1.130000f, 1.070000f,
                    0.000000f, 0.000000f, -0.550000f, 0.320000f, -2f, 2f, 0.050000f, 0.920000f),
                new ReferenceEquipmentMorph(
                    0.040000f, 0.400000f, -1.000000f, 1.000000f, 0.830000f, 0.970000f, 1.020000f,
                    0.000000f, 0.000000f, -0.550000f, 0.320000f, -2f, 2f, 0.050000f, 1.250000f),
            },
            ["taoist/chest_arm_lower"] = new[]
            {
                new ReferenceEquipmentMorph(
                    -0.320000f, 0.170000f, -1.000000f, 1.000000f, 0.980000f, 0.900000f, 0.960000f,
                    0.000000f, 0.000000f, -0.490000f, -0.240000f, -2f, 2f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    -0.320000f, 0.170000f, -1.000000f, 1.000000f, 1.000000f, 0.980000f, 1.000000f,
                    0.000000f, 0.000000f, -0.490000f, -0.240000f, -2f, 2f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    -0.320000f, 0.170000f, -1.000000f, 1.000000f, 1.040000f, 1.100000f, 1.040000f,
                    0.000000f, 0.000000f, -0.490000f, -0.240000f, -2f, 2f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    -0.320000f, 0.170000f, -1.000000f, 1.000000f, 1.100000f, 1.280000f, 1.050000f,
                    0.000000f, 0.000000f, -0.490000f, -0.240000f, -2f, 2f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    -0.320000f, 0.170000f, -1.000000f, 1.000000f, 0.980000f, 1.080000f, 0.990000f,
                    0.000000f, 0.000000f, -0.490000f, -0.240000f, -2f, 2f, 0.050000f, 1.000000f),
            },
            ["taoist/chest_cape"] = new[]
            {
                new ReferenceEquipmentMorph(
                    -0.010000f, 1.000000f, -1.000000f, 0.820000f, 0.980000f, 0.920000f, 0.960000f,
                    0.000000f, 0.000000f, -1.240000f, 0.010000f, -2f, 2f, 0.050000f, 0.820000f),
                new ReferenceEquipmentMorph(
                    -0.010000f, 1.000000f, -1.000000f, 0.940000f, 1.000000f, 0.970000f, 1.000000f,
                    0.180000f, 0.010000f, -1.240000f, 0.010000f, -2f, 2f, 0.050000f, 0.940000f),
                new ReferenceEquipmentMorph(
                    -0.010000f, 1.000000f, -1.000000f, 0.940000f, 1.040000f, 1.080000f, 1.040000f,
                    0.000000f, 0.025000f, -1.240000f, 0.010000f, -2f, 2f, 0.050000f, 0.940000f),
                new ReferenceEquipmentMorph(
                    -0.010000f, 1.000000f, -1.000000f, 0.880000f, 1.100000f, 1.350000f, 1.050000f,
                    0.000000f, 0.025000f, -1.240000f, 0.010000f, -2f, 2f, 0.050000f, 0.880000f),
                new ReferenceEquipmentMorph(
                    -0.010000f, 1.000000f, -1.000000f, 1.150000f, 0.980000f, 0.920000f, 0.990000f,
                    0.060000f, 0.060000f, -1.240000f, 0.010000f, -2f, 2f, 0.050000f, 1.150000f),
            },
            ["taoist/gloves"] = new[]
            {
                new ReferenceEquipmentMorph(
                    -0.575000f, 0.170000f, 1.000000f, 0.900000f, 1.000000f, 0.950000f, 0.980000f,
                    0.000000f, 0.000000f, -0.600000f, -0.250000f, -0.575f, 2f, 0.050000f, 0.900000f),
                new ReferenceEquipmentMorph(
                    -0.575000f, 0.170000f, 1.000000f, 1.000000f, 1.000000f, 1.050000f, 1.000000f,
                    0.000000f, 0.000000f, -0.600000f, -0.250000f, -0.575f, 2f, 0.050000f, 1.000000f),
                new ReferenceEquipmentMorph(
                    -0.575000f, 0.170000f, 1.000000f, 1.100000f, 1.000000f, 1.100000f, 1.050000f,
                    0.000000f, 0.000000f, -0.600000f, -0.250000f, -0.575f, 2f, 0.050000f, 1.100000f),
                new ReferenceEquipmentMorph(
                    -0.575000f, 0.170000f, 1.000000f, 1.150000f, 1.000000f, 1.220000f, 1.080000f,
                    0.000000f, 0.000000f, -0.600000f, -0.250000f, -0.575f, 2f, 0.050000f, 1.150000f),
            },
            ["taoist/boots"] = new[]
            {
                new ReferenceEquipmentMorph(
                    -0.780000f, 0.380000f, 1.000000f, 0.880000f, 1.000000f, 0.940000f, 1.000000f,
                    0.000000f, 0.000000f, -0.780000f, -0.250000f, -0.66f, 2f, 0.100000f, 0.880000f),
                new ReferenceEquipmentMorph(
                    -0.780000f, 0.380000f, 1.000000f, 0.960000f, 1.000000f, 1.040000f, 1.010000f,
                    0.000000f, 0.000000f, -0.780000f, -0.250000f, -0.66f, 2f, 0.100000f, 0.960000f),
                new ReferenceEquipmentMorph(
                    -0.780000f, 0.380000f, 1.000000f, 1.040000f, 1.000000f, 1.100000f, 1.030000f,
                    0.000000f, 0.000000f, -0.780000f, -0.250000f, -0.66f, 2f, 0.100000f, 1.040000f),
                new ReferenceEquipmentMorph(
                    -0.780000f, 0.380000f, 1.000000f, 0.940000f, 1.000000f, 1.250000f, 1.080000f,
                    0.000000f, 0.000000f, -0.780000f, -0.250000f, -0.66f, 2f, 0.100000f, 0.940000f),
                new ReferenceEquipmentMorph(
                    -0.780000f, 0.380000f, 1.000000f, 1.180000f, 1.000000f, 1.020000f, 1.030000f,
                    0.000000f, 0.000000f, -0.780000f, -0.250000f, -0.66f, 2f, 0.100000f, 1.180000f),
            },
        };
        /// <summary>
        /// Submesh material order per authored model key. The array length must equal the
        /// renderer's submesh count, or QualityMaterialKey throws. FamilyInsertKey also uses the
        /// keys as an existence set: each class has family inserts for boots, chest and helm
        /// b01–b05 and gloves b01–b04. Quality weapon keys exist only for the magic and rare tiers,
        /// and cape keys only for ranger and duelist. These gaps line up with the null cases in
        /// QualityPartKey.
        /// </summary>
        static readonly Dictionary<string, string[]> qualitySourceMaterials = new Dictionary<string, string[]>
        {
            ["eq05_duelist_family_boots_b01"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_duelist_family_boots_b02"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_duelist_family_boots_b03"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_duelist_family_boots_b04"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_duelist_family_boots_b05"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_duelist_family_chest_b01"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_duelist_family_chest_b02"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_duelist_family_chest_b03"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_duelist_family_chest_b04"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_duelist_family_chest_b05"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_duelist_family_gloves_b01"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_duelist_family_gloves_b02"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_duelist_family_gloves_b03"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_duelist_family_gloves_b04"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_duelist_family_helm_b01"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_duelist_family_helm_b02"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_duelist_family_helm_b03"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_duelist_family_helm_b04"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_duelist_family_helm_b05"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_duelist_quality_legend_boots"] = new[]
            {
                "ref05_cloth_purple", "ref05_gold"
            },
            ["eq05_duelist_quality_legend_chest_arm"] = new[]
            {
                "ref05_cloth_purple", "ref05_gold"
            },
            ["eq05_duelist_quality_legend_chest_cape"] = new[]
            {
                "ref05_cloth_purple", "ref05_gold"
            },
            ["eq05_duelist_quality_legend_chest_hips"] = new[]
            {
                "ref05_gold", "ref05_cloth_purple"
            },
            ["eq05_duelist_quality_legend_chest_torso"] = new[]
            {
                "ref05_cloth_purple", "ref05_gold"
            },
            ["eq05_duelist_quality_legend_gloves"] = new[]
            {
                "ref05_cloth_purple", "ref05_gold"
            },
            ["eq05_duelist_quality_legend_helm"] = new[]
            {
                "ref05_hair_lavender", "ref05_gold", "ref05_cloth_purple"
            },
            ["eq05_duelist_quality_legend_offhand"] = new[]
            {
                "ref05_gold", "ref05_cloth_purple"
            },
            ["eq05_duelist_quality_magic_boots"] = new[]
            {
                "ref05_cloth_purple", "ref05_steel"
            },
            ["eq05_duelist_quality_magic_chest_arm"] = new[]
            {
                "ref05_cloth_purple", "ref05_steel"
            },
            ["eq05_duelist_quality_magic_chest_cape"] = new[]
            {
                "ref05_cloth_purple"
            },
            ["eq05_duelist_quality_magic_chest_hips"] = new[]
            {
                "ref05_steel", "ref05_cloth_purple"
            },
            ["eq05_duelist_quality_magic_chest_torso"] = new[]
            {
                "ref05_cloth_purple", "ref05_steel"
            },
            ["eq05_duelist_quality_magic_gloves"] = new[]
            {
                "ref05_steel", "ref05_cloth_purple"
            },
            ["eq05_duelist_quality_magic_helm"] = new[]
            {
                "ref05_hair_lavender", "ref05_cloth_purple", "ref05_steel"
            },
            ["eq05_duelist_quality_magic_offhand"] = new[]
            {
                "ref05_steel", "ref05_cloth_purple"
            },
            ["eq05_duelist_quality_magic_weapon"] = new[]
            {
                "ref05_steel", "ref05_cloth_purple"
            },
            ["eq05_duelist_quality_mythic_boots"] = new[]
            {
                "ref05_cloth_purple", "ref05_steel"
            },
            ["eq05_duelist_quality_mythic_chest_arm"] = new[]
            {
                "ref05_cloth_purple", "ref05_steel"
            },
            ["eq05_duelist_quality_mythic_chest_arm_r"] = new[]
            {
                "ref05_cloth_purple", "ref05_steel"
            },
            ["eq05_duelist_quality_mythic_chest_cape"] = new[]
            {
                "ref05_cloth_purple", "ref05_steel"
            },
            ["eq05_duelist_quality_mythic_chest_hips"] = new[]
            {
                "ref05_steel", "ref05_cloth_purple"
            },
            ["eq05_duelist_quality_mythic_chest_torso"] = new[]
            {
                "ref05_cloth_purple", "ref05_steel"
            },
            ["eq05_duelist_quality_mythic_gloves"] = new[]
            {
                "ref05_cloth_purple", "ref05_steel"
            },
            ["eq05_duelist_quality_mythic_helm"] = new[]
            {
                "ref05_hair_lavender", "ref05_steel", "ref05_cloth_purple"
            },
            ["eq05_duelist_quality_mythic_offhand"] = new[]
            {
                "ref05_steel", "ref05_cloth_purple"
            },
            ["eq05_duelist_quality_rare_boots"] = new[]
            {
                "ref05_cloth_purple", "ref05_quality_bronze"
            },
            ["eq05_duelist_quality_rare_chest_arm"] = new[]
            {
                "ref05_cloth_purple", "ref05_quality_bronze"
            },
            ["eq05_duelist_quality_rare_chest_cape"] = new[]
            {
                "ref05_cloth_purple"
            },
            ["eq05_duelist_quality_rare_chest_hips"] = new[]
            {
                "ref05_quality_bronze", "ref05_cloth_purple"
            },
            ["eq05_duelist_quality_rare_chest_torso"] = new[]
            {
                "ref05_cloth_purple", "ref05_quality_bronze"
            },
            ["eq05_duelist_quality_rare_gloves"] = new[]
            {
                "ref05_quality_bronze"
            },
            ["eq05_duelist_quality_rare_helm"] = new[]
            {
                "ref05_hair_lavender", "ref05_quality_bronze", "ref05_cloth_purple"
            },
            ["eq05_duelist_quality_rare_offhand"] = new[]
            {
                "ref05_quality_bronze", "ref05_cloth_purple"
            },
            ["eq05_duelist_quality_rare_weapon"] = new[]
            {
                "ref05_quality_bronze", "ref05_cloth_purple"
            },
            ["eq05_ranger_family_boots_b01"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_ranger_family_boots_b02"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_ranger_family_boots_b03"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_ranger_family_boots_b04"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_ranger_family_boots_b05"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_ranger_family_chest_b01"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_ranger_family_chest_b02"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_ranger_family_chest_b03"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_ranger_family_chest_b04"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_ranger_family_chest_b05"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_ranger_family_gloves_b01"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_ranger_family_gloves_b02"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_ranger_family_gloves_b03"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_ranger_family_gloves_b04"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_ranger_family_helm_b01"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_ranger_family_helm_b02"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_ranger_family_helm_b03"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_ranger_family_helm_b04"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_ranger_family_helm_b05"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_ranger_quality_legend_boots"] = new[]
            {
                "ref05_cloth_green", "ref05_gold"
            },
            ["eq05_ranger_quality_legend_chest_arm"] = new[]
            {
                "ref05_cloth_green", "ref05_gold"
            },
            ["eq05_ranger_quality_legend_chest_arm_lower"] = new[]
            {
                "ref05_cloth_green", "ref05_gold"
            },
            ["eq05_ranger_quality_legend_chest_cape"] = new[]
            {
                "ref05_cloth_green", "ref05_gold"
            },
            ["eq05_ranger_quality_legend_chest_hips"] = new[]
            {
                "ref05_gold", "ref05_cloth_green"
            },
            ["eq05_ranger_quality_legend_chest_torso"] = new[]
            {
                "ref05_cloth_green", "ref05_gold"
            },
            ["eq05_ranger_quality_legend_gloves"] = new[]
            {
                "ref05_cloth_green", "ref05_gold"
            },
            ["eq05_ranger_quality_legend_helm"] = new[]
            {
                "ref05_cloth_green", "ref05_gold"
            },
            ["eq05_ranger_quality_legend_offhand"] = new[]
            {
                "ref05_gold", "ref05_cloth_green"
            },
            ["eq05_ranger_quality_magic_boots"] = new[]
            {
                "ref05_cloth_green", "ref05_steel"
            },
            ["eq05_ranger_quality_magic_chest_arm"] = new[]
            {
                "ref05_cloth_green", "ref05_steel"
            },
            ["eq05_ranger_quality_magic_chest_arm_lower"] = new[]
            {
                "ref05_cloth_green"
            },
            ["eq05_ranger_quality_magic_chest_cape"] = new[]
            {
                "ref05_cloth_green"
            },
            ["eq05_ranger_quality_magic_chest_hips"] = new[]
            {
                "ref05_steel", "ref05_cloth_green"
            },
            ["eq05_ranger_quality_magic_chest_torso"] = new[]
            {
                "ref05_cloth_green", "ref05_steel"
            },
            ["eq05_ranger_quality_magic_gloves"] = new[]
            {
                "ref05_steel", "ref05_cloth_green"
            },
            ["eq05_ranger_quality_magic_helm"] = new[]
            {
                "ref05_cloth_green", "ref05_steel"
            },
            ["eq05_ranger_quality_magic_offhand"] = new[]
            {
                "ref05_steel", "ref05_cloth_green"
            },
            ["eq05_ranger_quality_magic_weapon"] = new[]
            {
                "ref05_steel", "ref05_cloth_green"
            },
            ["eq05_ranger_quality_mythic_boots"] = new[]
            {
                "ref05_cloth_green", "ref05_gold"
            },
            ["eq05_ranger_quality_mythic_chest_arm"] = new[]
            {
                "ref05_cloth_green", "ref05_gold"
            },
            ["eq05_ranger_quality_mythic_chest_arm_lower"] = new[]
            {
                "ref05_cloth_green", "ref05_gold"
            },
            ["eq05_ranger_quality_mythic_chest_cape"] = new[]
            {
                "ref05_cloth_green", "ref05_gold"
            },
            ["eq05_ranger_quality_mythic_chest_hips"] = new[]
            {
                "ref05_gold", "ref05_cloth_green"
            },
            ["eq05_ranger_quality_mythic_chest_torso"] = new[]
            {
                "ref05_cloth_green", "ref05_gold"
            },
            ["eq05_ranger_quality_mythic_gloves"] = new[]
            {
                "ref05_cloth_green", "ref05_gold"
            },
            ["eq05_ranger_quality_mythic_helm"] = new[]
            {
                "ref05_cloth_green", "ref05_gold"
            },
            ["eq05_ranger_quality_mythic_offhand"] = new[]
            {
                "ref05_cloth_green", "ref05_gold"
            },
            ["eq05_ranger_quality_rare_boots"] = new[]
            {
                "ref05_cloth_green", "ref05_quality_bronze"
            },
            ["eq05_ranger_quality_rare_chest_arm"] = new[]
            {
                "ref05_cloth_green", "ref05_quality_bronze"
            },
            ["eq05_ranger_quality_rare_chest_arm_lower"] = new[]
            {
                "ref05_cloth_green"
            },
            ["eq05_ranger_quality_rare_chest_cape"] = new[]
            {
                "ref05_cloth_green"
            },
            ["eq05_ranger_quality_rare_chest_hips"] = new[]
            {
                "ref05_quality_bronze", "ref05_cloth_green"
            },
            ["eq05_ranger_quality_rare_chest_torso"] = new[]
            {
                "ref05_cloth_green", "ref05_quality_bronze"
            },
            ["eq05_ranger_quality_rare_gloves"] = new[]
            {
                "ref05_quality_bronze"
            },
            ["eq05_ranger_quality_rare_helm"] = new[]
            {
                "ref05_cloth_green", "ref05_quality_bronze"
            },
            ["eq05_ranger_quality_rare_offhand"] = new[]
            {
                "ref05_quality_bronze", "ref05_cloth_green"
            },
            ["eq05_ranger_quality_rare_weapon"] = new[]
            {
                "ref05_quality_bronze", "ref05_cloth_green"
            },
            ["eq05_taoist_family_boots_b01"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_taoist_family_boots_b02"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_taoist_family_boots_b03"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_taoist_family_boots_b04"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_taoist_family_boots_b05"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_taoist_family_chest_b01"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_taoist_family_chest_b02"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_taoist_family_chest_b03"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_taoist_family_chest_b04"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_taoist_family_chest_b05"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_taoist_family_gloves_b01"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_taoist_family_gloves_b02"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_taoist_family_gloves_b03"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_taoist_family_gloves_b04"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_taoist_family_helm_b01"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_taoist_family_helm_b02"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_taoist_family_helm_b03"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_taoist_family_helm_b04"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_taoist_family_helm_b05"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_taoist_quality_legend_boots"] = new[]
            {
                "ref05_cloth_cream", "ref05_gold"
            },
            ["eq05_taoist_quality_legend_chest_arm"] = new[]
            {
                "ref05_cloth_cream", "ref05_gold"
            },
            ["eq05_taoist_quality_legend_chest_hips"] = new[]
            {
                "ref05_gold", "ref05_cloth_cream"
            },
            ["eq05_taoist_quality_legend_chest_torso"] = new[]
            {
                "ref05_cloth_cream", "ref05_gold"
            },
            ["eq05_taoist_quality_legend_gloves"] = new[]
            {
                "ref05_gold", "ref05_cloth_cream"
            },
            ["eq05_taoist_quality_legend_helm"] = new[]
            {
                "ref05_straw", "ref05_gold"
            },
            ["eq05_taoist_quality_legend_offhand"] = new[]
            {
                "ref05_gold", "ref05_cloth_cream"
            },
            ["eq05_taoist_quality_magic_boots"] = new[]
            {
                "ref05_cloth_cream", "ref05_steel"
            },
            ["eq05_taoist_quality_magic_chest_arm"] = new[]
            {
                "ref05_cloth_cream", "ref05_steel"
            },
            ["eq05_taoist_quality_magic_chest_hips"] = new[]
            {
                "ref05_steel", "ref05_cloth_cream"
            },
            ["eq05_taoist_quality_magic_chest_torso"] = new[]
            {
                "ref05_cloth_cream", "ref05_steel"
            },
            ["eq05_taoist_quality_magic_gloves"] = new[]
            {
                "ref05_steel", "ref05_cloth_cream"
            },
            ["eq05_taoist_quality_magic_helm"] = new[]
            {
                "ref05_straw", "ref05_steel"
            },
            ["eq05_taoist_quality_magic_offhand"] = new[]
            {
                "ref05_steel", "ref05_cloth_cream"
            },
            ["eq05_taoist_quality_magic_weapon"] = new[]
            {
                "ref05_steel", "ref05_cloth_cream"
            },
            ["eq05_taoist_quality_mythic_boots"] = new[]
            {
                "ref05_cloth_cream", "ref05_quality_jade"
            },
            ["eq05_taoist_quality_mythic_chest_arm"] = new[]
            {
                "ref05_cloth_cream", "ref05_quality_jade"
            },
            ["eq05_taoist_quality_mythic_chest_hips"] = new[]
            {
                "ref05_quality_jade", "ref05_cloth_cream"
            },
            ["eq05_taoist_quality_mythic_chest_torso"] = new[]
            {
                "ref05_cloth_cream", "ref05_quality_jade"
            },
            ["eq05_taoist_quality_mythic_gloves"] = new[]
            {
                "ref05_quality_jade", "ref05_cloth_cream"
            },
            ["eq05_taoist_quality_mythic_helm"] = new[]
            {
                "ref05_cloth_cream", "ref05_quality_jade"
            },
            ["eq05_taoist_quality_mythic_offhand"] = new[]
            {
                "ref05_cloth_cream", "ref05_quality_jade"
            },
            ["eq05_taoist_quality_rare_boots"] = new[]
            {
                "ref05_cloth_cream", "ref05_quality_bronze"
            },
            ["eq05_taoist_quality_rare_chest_arm"] = new[]
            {
                "ref05_cloth_cream", "ref05_quality_bronze"
            },
            ["eq05_taoist_quality_rare_chest_hips"] = new[]
            {
                "ref05_quality_bronze", "ref05_cloth_cream"
            },
            ["eq05_taoist_quality_rare_chest_torso"] = new[]
            {
                "ref05_cloth_cream", "ref05_quality_bronze"
            },
            ["eq05_taoist_quality_rare_gloves"] = new[]
            {
                "ref05_quality_bronze", "ref05_cloth_cream"
            },
            ["eq05_taoist_quality_rare_helm"] = new[]
            {
                "ref05_straw", "ref05_quality_bronze"
            },
            ["eq05_taoist_quality_rare_offhand"] = new[]
            {
                "ref05_quality_bronze", "ref05_cloth_cream"
            },
            ["eq05_taoist_quality_rare_weapon"] = new[]
            {
                "ref05_quality_bronze", "ref05_cloth_cream"
            },
            ["eq05_warrior_family_boots_b01"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_warrior_family_boots_b02"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_warrior_family_boots_b03"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_warrior_family_boots_b04"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_warrior_family_boots_b05"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_warrior_family_chest_b01"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_warrior_family_chest_b02"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_warrior_family_chest_b03"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_warrior_family_chest_b04"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_warrior_family_chest_b05"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_warrior_family_gloves_b01"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_warrior_family_gloves_b02"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_warrior_family_gloves_b03"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_warrior_family_gloves_b04"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_warrior_family_helm_b01"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_warrior_family_helm_b02"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_warrior_family_helm_b03"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_warrior_family_helm_b04"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_warrior_family_helm_b05"] = new[]
            {
                "ref05_steel"
            },
            ["eq05_warrior_quality_legend_boots"] = new[]
            {
                "ref05_cloth_red", "ref05_gold"
            },
            ["eq05_warrior_quality_legend_chest_arm"] = new[]
            {
                "ref05_cloth_red", "ref05_gold"
            },
            ["eq05_warrior_quality_legend_chest_hips"] = new[]
            {
                "ref05_gold", "ref05_cloth_red"
            },
            ["eq05_warrior_quality_legend_chest_torso"] = new[]
            {
                "ref05_cloth_red", "ref05_gold"
            },
            ["eq05_warrior_quality_legend_gloves"] = new[]
            {
                "ref05_cloth_red", "ref05_gold"
            },
            ["eq05_warrior_quality_legend_helm"] = new[]
            {
                "ref05_hair_brown", "ref05_gold", "ref05_cloth_red"
            },
            ["eq05_warrior_quality_legend_offhand"] = new[]
            {
                "ref05_gold", "ref05_cloth_red"
            },
            ["eq05_warrior_quality_magic_boots"] = new[]
            {
                "ref05_cloth_red", "ref05_quality_steel_blue"
            },
            ["eq05_warrior_quality_magic_chest_arm"] = new[]
            {
                "ref05_cloth_red", "ref05_quality_steel_blue"
            },
            ["eq05_warrior_quality_magic_chest_hips"] = new[]
            {
                "ref05_quality_steel_blue", "ref05_cloth_red"
            },
            ["eq05_warrior_quality_magic_chest_torso"] = new[]
            {
                "ref05_cloth_red", "ref05_quality_steel_blue"
            },
            ["eq05_warrior_quality_magic_gloves"] = new[]
            {
                "ref05_quality_steel_blue", "ref05_cloth_red"
            },
            ["eq05_warrior_quality_magic_helm"] = new[]
            {
                "ref05_hair_brown", "ref05_quality_steel_blue", "ref05_cloth_red"
            },
            ["eq05_warrior_quality_magic_offhand"] = new[]
            {
                "ref05_quality_steel_blue", "ref05_cloth_red"
            },
            ["eq05_warrior_quality_magic_weapon"] = new[]
            {
                "ref05_quality_steel_blue", "ref05_cloth_red"
            },
            ["eq05_warrior_quality_mythic_boots"] = new[]
            {
                "ref05_cloth_red", "ref05_quality_obsidian"
            },
            ["eq05_warrior_quality_mythic_chest_arm"] = new[]
            {
                "ref05_cloth_red", "ref05_quality_obsidian"
            },
            ["eq05_warrior_quality_mythic_chest_hips"] = new[]
            {
                "ref05_quality_obsidian", "ref05_cloth_red"
            },
            ["eq05_warrior_quality_mythic_chest_torso"] = new[]
            {
                "ref05_cloth_red", "ref05_quality_obsidian"
            },
            ["eq05_warrior_quality_mythic_gloves"] = new[]
            {
                "ref05_cloth_red", "ref05_quality_obsidian"
            },
            ["eq05_warrior_quality_mythic_helm"] = new[]
            {
                "ref05_hair_brown", "ref05_quality_obsidian", "ref05_cloth_red"
            },
            ["eq05_warrior_quality_mythic_offhand"] = new[]
            {
                "ref05_cloth_red", "ref05_quality_obsidian"
            },
            ["eq05_warrior_quality_rare_boots"] = new[]
            {
                "ref05_cloth_red", "ref05_quality_bronze"
            },
            ["eq05_warrior_quality_rare_chest_arm"] = new[]
            {
                "ref05_cloth_red", "ref05_quality_bronze"
            },
            ["eq05_warrior_quality_rare_chest_hips"] = new[]
            {
                "ref05_quality_bronze", "ref05_cloth_red"
            },
            ["eq05_warrior_quality_rare_chest_torso"] = new[]
            {
                "ref05_cloth_red", "ref05_quality_bronze"
            },
            ["eq05_warrior_quality_rare_gloves"] = new[]
            {
                "ref05_quality_bronze"
            },
            ["eq05_warrior_quality_rare_helm"] = new[]
            {
                "ref05_hair_brown", "ref05_quality_bronze", "ref05_cloth_red"
            },
            ["eq05_warrior_quality_rare_offhand"] = new[]
            {
                "ref05_quality_bronze", "ref05_cloth_red"
            },
            ["eq05_warrior_quality_rare_weapon"] = new[]
            {
                "ref05_quality_bronze", "ref05_cloth_red"
            },
        };

        /// <summary>
        /// Builds the dye palette in two stages: a fixed list of hex colours, then each power's
        /// colour, made opaque and skipped when already present. The hex list comes first, so its
        /// indices do not depend on the Power enum.
        /// </summary>
        static Color[] BuildPalette()
        {
            // A List rather than an array, so that power colours can be appended conditionally and
            // deduplicated with Contains before the final ToArray.
            var palette = new List<Color>();
            // The hex entries occupy indices 0 to 22 in the order written; index 0 is white.
            // Inserting or reordering an entry here shifts every later index that PaletteIndex
            // hands out, including all the power colours appended after it.
            foreach (var hex in new[]
            {
                "ffffff", "8a7a6a", "8a6a4a", "6a6a72", "a08a6a", "5a4a3a",
                "7a7060", "4a6ac0", "3a8ab0", "5a5ab0", "2a7a9a", "d0a020", "b02a2a",
                "2a9a5a", "8a3ab0", "d06a20", "b0c6dc", "ffe4a0", "a9815e", "3f7a45",
                "8a3a2a", "2a2438", "e8e0c8"
            })
                palette.Add(Art.Hex(hex));
            // Enum.GetValues returns values sorted by their underlying number, so power colours
            // are appended in ascending Power order. A new Power value placed in the middle of the
            // enum with a new colour moves the palette indices of every later power.
            foreach (Power power in Enum.GetValues(typeof(Power)))
            {
                // None has no colour entry in the palette; every other power is offered to the
                // palette.
                if (power == Power.None) continue;
                Color color = Loot.PowerColor(power);
                // Alpha is forced to 1 before the duplicate check, so a power colour that differs
                // from an existing entry only in alpha is treated as that entry. PaletteIndex
                // ignores alpha anyway.
                color.a = 1f;
                // Contains uses Color's Equals, which compares components exactly. Two powers that
                // share one opaque colour therefore add a single entry, and the later power has no
                // index of its own.
                if (!palette.Contains(color)) palette.Add(color);
            }
            // The result is the only palette storage; PaletteIndex, PaletteDye, PaletteCount and
            // PaletteColour all read it.
            return palette.ToArray();
        }

        /// <summary>RGB-nearest member of the equipment mask palette. A saved item may carry a
        /// raw RGB (grey back-compat dyes, any hex from older data); the mask cannot distinguish
        /// it from a stored index, so renderers snap to a UI-authored entry, the same consolidation
        /// the day colours went through.</summary>
        public static int PaletteIndex(Color dye)
        {
            // Starts at index 0 with an infinite best distance. A non-empty palette therefore
            // always yields some index, even for a NaN dye where every comparison fails, in which
            // case 0 (white) is returned.
            int best = 0;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < FinishPalette.Length; i++)
            {
                Color candidate = FinishPalette[i];
                // Compares only red, green and blue. Alpha plays no part, so a half-transparent
                // dye snaps to the same entry as its opaque version.
                float dr = dye.r - candidate.r, dg = dye.g - candidate.g, db = dye.b - candidate.b;
                // Squared Euclidean distance in RGB. Skipping the square root keeps the ordering
                // the same while saving work. Example: a dye of exact white scores 0 against entry
                // 0 and keeps that index.
                float distance = dr * dr + dg * dg + db * db;
                // The strict less-than keeps the earliest entry on a tie. A dye equidistant from a
                // hex colour and a power colour therefore resolves to the hex colour, because the
                // hex entries come first.
                if (distance < bestDistance) { bestDistance = distance; best = i; }
            }
            // Returns a position, not a colour. Callers that store it depend on the palette order
            // described at BuildPalette.
            return best;
        }

        /// <summary>The palette colour <see cref="PaletteIndex"/> snaps RGB to — what the avatar
        /// and the Appearance inspector must compare so a hand-entered hex resolves to the swatch
        /// it matches rather than reading as "no dye".</summary>
        public static Color PaletteDye(Color dye)
        {
            // Snaps a raw RGB to its nearest palette entry by index, so two dyes that resolve to
            // the same index compare equal afterwards. The alpha of the result is the palette
            // entry's, not the input's.
            return FinishPalette[PaletteIndex(dye)];
        }

        /// <summary>
        /// The bound for PaletteColour. It also lets callers iterate every selectable swatch
        /// without touching the array.
        /// </summary>
        public static int PaletteCount => FinishPalette.Length;
        public static Color PaletteColour(int index)
        {
            // Out-of-range indices, negative or too large, fall back to white rather than
            // throwing. A stale or corrupted stored index still renders, but as an undyed look.
            return (index >= 0 && index < FinishPalette.Length) ? FinishPalette[index] : Color.white;
        }

        /// <summary>
        /// Maps a class to the key fragment used in every asset key and table key. Soulreaper
        /// shares the ranger assets and Awakened the duelist assets. Any other value throws, and
        /// Resolve relies on that by calling this purely to validate the class.
        /// </summary>
        public static string ClassKey(PlayerClass cls)
        {
            switch (cls)
            {
                case PlayerClass.Ranger: return "ranger";
                case PlayerClass.Warrior: return "warrior";
                case PlayerClass.Duelist: return "duelist";
                case PlayerClass.Taoist: return "taoist";
                // Only the key string is redirected here. Callers such as ModelKey still switch on
                // the original enum value, so passing Soulreaper there produces ranger-prefixed
                // keys without the ranger named-weapon cases.
                case PlayerClass.Soulreaper: return "ranger";
                case PlayerClass.Awakened: return "duelist";
                default: throw new ArgumentOutOfRangeException(nameof(cls));
            }
        }

        /// <summary>
        /// Slot fragment used in asset and table keys. Slots outside the six equipment slots throw,
        /// unlike BaseCount, which returns 0 for them.
        /// </summary>
        public static string SlotKey(Slot slot)
        {
            switch (slot)
            {
                case Slot.Weapon: return "weapon";
                case Slot.Offhand: return "offhand";
                case Slot.Helm: return "helm";
                case Slot.Chest: return "chest";
                case Slot.Gloves: return "gloves";
                case Slot.Boots: return "boots";
                default: throw new ArgumentOutOfRangeException(nameof(slot));
            }
        }

        /// <summary>
        /// Key of the plain, non-quality model for a base. Example: (Warrior, Helm, 1) →
        /// "eq05_warrior_default_helm", while (Warrior, Helm, 3) → "eq05_warrior_helm_b03".
        /// </summary>
        public static string BaseModelKey(PlayerClass cls, Slot slot, int index)
        {
            string stem = "eq05_" + ClassKey(cls) + "_";
            // Base 1 of an armour slot reuses that slot's default model. This relies on every
            // armour slot having a value at or above Slot.Helm and weapon and offhand lying below
            // it. Weapons and offhands at base 1 still get "_b01" keys.
            if (index == 1 && slot >= Slot.Helm)
                return stem + "default_" + SlotKey(slot);
            // The invariant-culture "00" format always gives two digits (7 → "07"), so keys cannot
            // change with the machine's locale.
            return stem + SlotKey(slot) + "_b" + index.ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Tier fragment shared by model keys, part keys and table keys. Common is not listed and
        /// throws, so each caller either excludes Common first or reaches this only with a
        /// quality-replacement spec.
        /// </summary>
        static string QualityName(ReferenceEquipmentQuality quality)
        {
            switch (quality)
            {
                case ReferenceEquipmentQuality.Magic: return "magic";
                case ReferenceEquipmentQuality.Rare: return "rare";
                // Legendary is spelled "legend" in every key, including the
                // "<class>/<slot>/<tier>" keys of familyInsertOffsets.
                case ReferenceEquipmentQuality.Legendary: return "legend";
                case ReferenceEquipmentQuality.Mythic: return "mythic";
                default: throw new ArgumentOutOfRangeException(nameof(quality));
            }
        }

        /// <summary>
        /// Chooses the model asset for an item. Armour above Common uses the per-tier quality
        /// model. A weapon may use a dedicated named model. Everything else falls back to
        /// BaseModelKey.
        /// </summary>
        public static string ModelKey(
            PlayerClass cls, Slot slot, int index, ReferenceEquipmentQuality quality, Power power)
        {
            string stem = "eq05_" + ClassKey(cls) + "_";
            // Applies to any tier from Magic upward and ignores the base index and power
            // completely. Example: (Duelist, Gloves, any base, Rare) →
            // "eq05_duelist_quality_rare_gloves".
            if (quality >= ReferenceEquipmentQuality.Magic && slot >= Slot.Helm && slot <= Slot.Boots)
                return stem + "quality_" + QualityName(quality) + "_" + SlotKey(slot);
            // Named relics and the rare unique weapons ship dedicated authored models (unique
            // silhouettes), not generic family bases, on any base the picker can actually sample.
            if (slot == Slot.Weapon)
            {
                // Stays null for offhands, for Magic and Rare weapons with no listed power, and
                // for classes outside the four handled by the switch, including Soulreaper and
                // Awakened if passed here unresolved.
                string named = null;
                switch (cls)
                {
                    case PlayerClass.Ranger:
                        // Checks in priority order: the relic power, then the class's signature
                        // power, then the Mythic tier, then the Legendary tier. A relic therefore
                        // wins over any tier. The Stormcaller power on its own never selects a
                        // name; only the Mythic tier produces "stormcaller".
                        named = power == Power.RelicDawnstring ? "dawnstring"
                            : power == Power.Gale ? "gale"
                            : quality == ReferenceEquipmentQuality.Mythic ? "stormcaller"
                            : quality == ReferenceEquipmentQuality.Legendary ? "legend" : null;
                        break;
                    case PlayerClass.Warrior:
                        named = power == Power.RelicWorldsplitter ? "worldsplitter"
                            : power == Power.WarlordCleaver ? "cleaver"
                            : quality == ReferenceEquipmentQuality.Mythic ? "skybreaker"
                            : quality == ReferenceEquipmentQuality.Legendary ? "legend" : null;
                        break;
                    case PlayerClass.Duelist:
                        named = power == Power.RelicEclipseFang ? "eclipsefang"
                            : power == Power.TwinFangs ? "twinfangs"
                            : quality == ReferenceEquipmentQuality.Mythic ? "wintersbite"
                            : quality == ReferenceEquipmentQuality.Legendary ? "legend" : null;
                        break;
                    case PlayerClass.Taoist:
                        named = power == Power.RelicHeavensAxis ? "heavensaxis"
                            : power == Power.PhoenixStaff ? "phoenix"
                            : quality == ReferenceEquipmentQuality.Mythic ? "sunforge"
                            : quality == ReferenceEquipmentQuality.Legendary ? "legend" : null;
                        break;
                }
                // Every named weapon starts from "eq05_<class>_weapon_<name>". Whether it gains a
                // base suffix depends on relicCovered below.
                if (named != null)
                {
                    string model = stem + "weapon_" + named;
                    // True when the item's power belongs to the class's own trio of signature,
                    // Mythic and relic weapon powers. Those models are single assets with no
                    // per-base variants. Example: Warrior with Power.Skybreaker at Mythic →
                    // "eq05_warrior_weapon_skybreaker".
                    bool relicCovered = (cls == PlayerClass.Ranger && (
                        power == Power.Gale || power == Power.Stormcaller || power == Power.RelicDawnstring))
                        || (cls == PlayerClass.Warrior && (
                        power == Power.WarlordCleaver || power == Power.Skybreaker || power == Power.RelicWorldsplitter))
                        || (cls == PlayerClass.Duelist && (
                        power == Power.TwinFangs || power == Power.WintersBite || power == Power.RelicEclipseFang))
                        || (cls == PlayerClass.Taoist && (
                        power == Power.PhoenixStaff || power == Power.Sunforge || power == Power.RelicHeavensAxis));
                    // Tier-named weapons without a covered power get a per-base variant for bases
                    // 1–5. Example: Warrior, Mythic, no listed power, base 4 →
                    // "eq05_warrior_weapon_skybreaker_b04". At base 6 the index is not below 6, so
                    // the plain named key is used.
                    if (!relicCovered && quality >= ReferenceEquipmentQuality.Legendary && index < 6)
                        model += "_b" + index.ToString("00", CultureInfo.InvariantCulture);
                    return model;
                }
            }
            // Reached by Common armour, offhands and unnamed weapons. With base 1 on an armour
            // slot this yields the default model, as BaseModelKey shows.
            return BaseModelKey(cls, slot, index);
        }

        /// <summary>
        /// Names the quality submodel for one slot or chest part, or returns null when no such
        /// model exists. Common is always null. Chest needs a part and throws without one, while
        /// other slots ignore the part.
        /// </summary>
        public static string QualityPartKey(
            PlayerClass cls, Slot slot, ReferenceEquipmentQuality quality, string part = null)
        {
            if (quality == ReferenceEquipmentQuality.Common) return null;
            string tier = QualityName(quality);
            // The override lookup runs before normal identity selection. It uses the raw part
            // name, so "arm_r" can reach its own model while "arm_r_upper" and "arm_l" still share
            // chest_arm.
            if (slot == Slot.Chest && part != null)
            {
                // Example: Duelist, Mythic, part "arm_r" → key "duelist/mythic/chest_arm_r" →
                // "eq05_duelist_quality_mythic_chest_arm_r". At Legendary the same part misses the
                // override and becomes "..._quality_legend_chest_arm".
                if (qualityPartOverrides.TryGetValue(ClassKey(cls) + "/" + tier + "/chest_" + part, out string overridden))
                    return overridden;
            }
            string identity;
            switch (slot)
            {
                case Slot.Weapon:
                    // Legendary and Mythic weapons return null, because ModelKey gives them named
                    // models. This matches qualitySourceMaterials, which has weapon entries only
                    // for magic and rare.
                    if (quality >= ReferenceEquipmentQuality.Legendary) return null;
                    identity = "weapon";
                    break;
                case Slot.Offhand: identity = "offhand"; break;
                case Slot.Helm: identity = "helm"; break;
                case Slot.Gloves: identity = "gloves"; break;
                case Slot.Boots: identity = "boots"; break;
                case Slot.Chest:
                    if (part == "cape")
                    {
                        // Only ranger and duelist have quality capes. Returning null here, instead
                        // of throwing, lets callers ask about a cape for every class. Resolve adds
                        // Cape coverage for the same two classes.
                        if (cls != PlayerClass.Ranger && cls != PlayerClass.Duelist) return null;
                        identity = "chest_cape";
                        break;
                    }
                    if (part == "arm_r_lower" || part == "arm_l_lower")
                    {
                        // Only ranger has separate lower-sleeve quality models; other classes get
                        // null for either lower arm. Both lower arms share one "chest_arm_lower"
                        // identity.
                        if (cls != PlayerClass.Ranger) return null;
                        identity = "chest_arm_lower";
                        break;
                    }
                    // Upper-arm names and both plain arms collapse onto one "chest_arm" model. Any
                    // other part string, including null, throws ArgumentException with the bad
                    // part in the message.
                    if (part == "torso" || part == "hips") identity = "chest_" + part;
                    else if (part == "arm_l" || part == "arm_r" || part == "arm_r_upper") identity = "chest_arm";
                    else throw new ArgumentException("Invalid quality chest part: " + part, nameof(part));
                    break;
                default:
                    // Slots outside the six listed, which BaseCount reports as 0, have no quality
                    // parts.
                    return null;
            }
            // Example: Warrior, Chest, Rare, part "hips" → "eq05_warrior_quality_rare_chest_hips".
            return "eq05_" + ClassKey(cls) + "_quality_" + tier + "_" + identity;
        }


        /// <summary>Quality/legendary/relic renderers must change only their mapped submesh materials. An
        /// empty mapping is a deliberate ordinary-material case; a nonempty mapping that omits its key is
        /// an ambiguous asset and must not be mistaken for a request to recolour every source surface.</summary>
        public static bool IsQualityModelKey(ReferenceEquipmentSpec spec, string key)
        {
            // An absent spec or an empty key is never a quality model, so the check stays false
            // for specs with nothing equipped.
            if (!spec.Present || string.IsNullOrEmpty(key)) return false;
            // For chests the key is compared with each part key the spec itself reports for torso,
            // hips, both arms, cape and the right lower arm. A key matching any of these counts. A
            // spec part that returns null never equals a non-empty key.
            if (spec.Slot == Slot.Chest)
                return key == spec.QualityPartKey("torso") || key == spec.QualityPartKey("hips")
                    || key == spec.QualityPartKey("arm_l") || key == spec.QualityPartKey("arm_r")
                    || key == spec.QualityPartKey("cape") || key == spec.QualityPartKey("arm_r_lower");
            // Non-chest slots have one quality key, asked for without a part.
            return key == spec.QualityPartKey();
        }

        /// <summary>
        /// Converts a slot and optional chest part into the "&lt;part name&gt;" half of the
        /// qualityFamilyFits and qualityMorphs keys. It uses the same collapsing as QualityPartKey
        /// but never throws and ignores class restrictions.
        /// </summary>
        static string QualityPartName(ReferenceEquipmentSpec spec, string part)
        {
            // Non-chest slots use their slot key whatever part is passed, so "ranger/offhand" and
            // "taoist/gloves" come from here.
            if (spec.Slot != Slot.Chest) return SlotKey(spec.Slot);
            // Example: "arm_r_lower" → "chest_arm_lower", the key under which the lower-arm fits
            // and morphs are stored.
            if (part == "arm_r_lower" || part == "arm_l_lower") return "chest_arm_lower";
            if (part == "arm_l" || part == "arm_r" || part == "arm_r_upper") return "chest_arm";
            // Torso, hips and cape become "chest_torso", "chest_hips" and "chest_cape". A null
            // part gives "chest_", which no table key matches, so chest lookups without a part
            // find nothing.
            return "chest_" + part;
        }

        /// <summary>Authored quality archetypes cover the shared familiar torso family, while each legacy
        /// base keeps its exact UV envelope.</summary>
        public static Matrix4x4 QualityFamilyTransform(ReferenceEquipmentSpec spec, string part = null)
        {
            // Returns identity for an absent spec, for the Common tier, and when the class and
            // part name have no fit entry. Weapons and chests without a part always end here.
            if (!spec.Present || spec.Quality == ReferenceEquipmentQuality.Common
                || !qualityFamilyFits.TryGetValue(ClassKey(spec.Class) + "/" + QualityPartName(spec, part), out Matrix4x4[] fits))
                return Matrix4x4.identity;
            // The base index must fall inside the authored array, 1 through its length (four for
            // offhands and gloves, five for the rest). Anything else is treated as a data error
            // and throws, rather than silently falling back to identity.
            if (spec.BaseIndex < 1 || spec.BaseIndex > fits.Length)
                throw new InvalidOperationException("Equipment quality fit outside authored family range.");
            // Example: Taoist offhand, base 1 → the matrix translating by −0.14 along Z. Duelist
            // offhand, base 3 → 0.000305 along Z.
            return fits[spec.BaseIndex - 1];
        }

        /// <summary>The transform already includes the live archetype correction. These complementary
        /// root offsets are only the per-legacy seam inserts on the composite bodysuit. Returning a
        /// value separately avoids double-applying the five-base translation column embedded above.</summary>
        public static Vector3 FamilyInsertOffset(ReferenceEquipmentSpec spec)
        {
            // Specs that don't use the quality replacement get no seam offset, so plain and Common
            // gear are never shifted.
            if (!spec.UsesQualityReplacement) return Vector3.zero;
            // Key example: Ranger helm, Legendary, base 2 → "ranger/helm/legend"[1] → (0, 0,
            // 0.05036). The dictionary indexer throws KeyNotFoundException for a missing key, so
            // the table must hold every class, slot and tier combination for which the spec
            // reports a quality replacement. The array must reach BaseIndex.
            return familyInsertOffsets[
                ClassKey(spec.Class) + "/" + SlotKey(spec.Slot) + "/" + QualityName(spec.Quality)][spec.BaseIndex - 1];
        }

        /// <summary>The legacy family insert that is seamed into a quality replacement
        /// ("eq05_warrior_family_chest_b02"): one per class, armour slot and base; a chest's goes
        /// into its torso. Null when the spec has no quality replacement or its class has no family
        /// inserts.</summary>
        public static string FamilyInsertKey(ReferenceEquipmentSpec spec, string part = null)
        {
            // For chests only the torso call returns a key; every other part, and a null part,
            // gets null. Non-chest slots ignore the part.
            if (!spec.UsesQualityReplacement || (spec.Slot == Slot.Chest && part != "torso")) return null;
            // Example: Warrior chest torso, base 2 → "eq05_warrior_family_chest_b02". The
            // invariant-culture "00" keeps the suffix at two digits.
            string key = "eq05_" + ClassKey(spec.Class) + "_family_" + SlotKey(spec.Slot) + "_b"
                + spec.BaseIndex.ToString("00", System.Globalization.CultureInfo.InvariantCulture);
            // qualitySourceMaterials doubles as the list of existing inserts. A key with no
            // material entry returns null instead of naming a model with nothing to render. Gloves
            // b05, for instance, is never listed.
            return qualitySourceMaterials.ContainsKey(key) ? key : null;
        }

        public static string QualityPrimaryMetal(ReferenceEquipmentSpec spec)
        {
            // Null means "no quality metal". Non-replacement specs keep their ordinary materials.
            if (!spec.UsesQualityReplacement) return null;
            // Example: Warrior Helm at the tier with value 4 → "warrior/helm"[3] →
            // "ref05_quality_obsidian". Weapon and offhand keys are absent, so the indexer throws
            // KeyNotFoundException if the spec reports a replacement for those slots.
            return qualityPrimaryMetals[ClassKey(spec.Class) + "/" + SlotKey(spec.Slot)][(int)spec.Quality - 1];
        }

        public static bool TryQualityMorph(
            ReferenceEquipmentSpec spec, string part, out ReferenceEquipmentMorph profile)
        {
            // TryGetValue makes a missing class and part name a normal false result. For example,
            // a chest asked for with a null part finds nothing.
            if (spec.UsesQualityReplacement
                && qualityMorphs.TryGetValue(ClassKey(spec.Class) + "/" + QualityPartName(spec, part), out var profiles))
            {
                // Not range-checked. A base beyond the array (a base 5 gloves profile, say) throws
                // IndexOutOfRangeException, so base ranges must agree with the morph arrays.
                profile = profiles[spec.BaseIndex - 1];
                return true;
            }
            // On failure the out value is the default struct, so callers must check the return
            // value before using it.
            profile = default;
            return false;
        }

        /// <summary>Maps a renderer submesh to the male-export material identity. The shared UV island is
        /// still fitted to the legacy silhouette; this table chooses the production skin already filling it.</summary>
        public static string QualityMaterialKey(string modelKey, int submesh, int actualSubmeshCount)
        {
            // Fails loudly on three mismatches: an unknown model key, a renderer whose submesh
            // count differs from the authored list, or a submesh outside the list. All three throw
            // the same InvalidOperationException naming the model key.
            if (!qualitySourceMaterials.TryGetValue(modelKey, out string[] map)
                || map.Length != actualSubmeshCount || submesh < 0 || submesh >= map.Length)
                throw new InvalidOperationException(
                    "Quality source material order disagrees with authoring metadata: " + modelKey);
            // Example: "eq05_duelist_quality_legend_helm" with 3 submeshes, submesh 1 →
            // "ref05_gold". The same model with only 2 submeshes throws.
            return map[submesh];
        }

        /// <summary>
        /// Number of authored bases per slot. This sets the upper bound for appearanceBase clamping
        /// and the LegacyBase fallback, and it must equal the row lengths of the family and name
        /// tables.
        /// </summary>
        public static int BaseCount(Slot slot)
        {
            switch (slot)
            {
                case Slot.Weapon: return 6;
                case Slot.Offhand: return 4;
                case Slot.Helm:
                case Slot.Chest:
                case Slot.Boots: return 5;
                case Slot.Gloves: return 4;
                // Zero marks a slot with no bases. Resolve treats that as "nothing to render" and
                // returns an empty spec instead of indexing the tables.
                default: return 0;
            }
        }

        /// <summary>
        /// Key for one piece of the bare body under the equipment, such as AnatomyKey(Warrior,
        /// "arm_l") → "eq05_warrior_base_arm_l".
        /// </summary>
        public static string AnatomyKey(PlayerClass cls, string part)
        {
            // The part is checked before the class. An unknown part throws ArgumentException even
            // when the class is also invalid, and an unknown class throws only once the part is
            // valid.
            if (part != "head" && part != "torso" && part != "hips" && part != "arm_l"
                && part != "arm_r" && part != "leg_l" && part != "leg_r")
                throw new ArgumentException("Invalid anatomy module part: " + part, nameof(part));
            return "eq05_" + ClassKey(cls) + "_base_" + part;
        }

        /// <summary>
        /// Key of a default, unequipped module for a slot and part. The rules differ per slot. Helm
        /// takes no part, chest needs a named part, and gloves and boots need "l" or "r". Weapon
        /// and offhand always throw.
        /// </summary>
        public static string DefaultKey(PlayerClass cls, Slot slot, string part = null)
        {
            string stem = "eq05_" + ClassKey(cls) + "_default_" + SlotKey(slot);
            // A helm with a non-null part is not accepted here. It drops through to the final
            // throw, since no branch below handles Helm.
            if (slot == Slot.Helm && part == null) return stem;
            if (slot == Slot.Chest)
            {
                if (part == "cape")
                {
                    // Classes without a cape get null, not an exception, so callers can ask about
                    // capes for every class. Example: (Duelist, Chest, "cape") →
                    // "eq05_duelist_default_chest_cape".
                    if (cls != PlayerClass.Ranger && cls != PlayerClass.Duelist) return null;
                    return stem + "_cape";
                }
                // Ranger's right sleeve is split into upper and lower modules, so the single
                // "arm_r" is rejected for ranger with a message naming the two replacements.
                if (cls == PlayerClass.Ranger && part == "arm_r")
                    throw new ArgumentException("Ranger draw sleeve uses arm_r_upper and arm_r_lower.", nameof(part));
                // Example: (Ranger, Chest, "arm_r_upper") →
                // "eq05_ranger_default_chest_arm_r_upper". The upper and lower right-arm parts are
                // accepted only for ranger. A chest with a null or unknown part falls through to
                // the throw.
                if (part == "torso" || part == "hips" || part == "arm_l" || part == "arm_r" || part == "cape"
                    || (cls == PlayerClass.Ranger && (part == "arm_r_upper" || part == "arm_r_lower")))
                    return stem + "_" + part;
            }
            // Example: (Taoist, Boots, "r") → "eq05_taoist_default_boots_r". Gloves and boots with
            // no side, or with any other string, throw.
            if ((slot == Slot.Gloves || slot == Slot.Boots) && (part == "l" || part == "r"))
                return stem + "_" + part;
            // The message includes both slot and part, so "Chest/" reveals a chest asked for with
            // a null part.
            throw new ArgumentException("Invalid default module part: " + slot + "/" + part, nameof(part));
        }

        /// <summary>
        /// Builds the spec for one equipped item. The steps run in order: normalise the class,
        /// validate, pick the tier, pick the base, look up the family, then decide overlay,
        /// coverage and finish.
        /// </summary>
        public static ReferenceEquipmentSpec Resolve(Item item, PlayerClass cls, Slot slot)
        {
            // Soulreaper and Awakened are folded into Ranger and Duelist before any table is
            // indexed by (int)cls. The family and name arrays have only the four canonical rows.
            if (cls == PlayerClass.Soulreaper) cls = PlayerClass.Ranger;
            if (cls == PlayerClass.Awakened) cls = PlayerClass.Duelist; // legacy rows resolve to the canonical id
            // The result is discarded. The call exists to throw ArgumentOutOfRangeException for
            // any class ClassKey doesn't know, before an out-of-range row index could throw
            // instead.
            ClassKey(cls);
            // An empty slot, or a slot with no bases, produces the two-argument spec. No table
            // lookup happens, so a null item is a normal case, not an error.
            if (item == null || BaseCount(slot) == 0) return new ReferenceEquipmentSpec(cls, slot);
            // An item asked for in the wrong slot is rejected instead of being drawn with another
            // slot's family. The message names both slots.
            if (item.slot != slot)
                throw new ArgumentException(
                    "Equipment item belongs to " + item.slot + ", requested " + slot, nameof(item));

            // Rarity values are clamped into 0..4, so a value above 4 takes the tier whose value
            // is 4 and a negative value takes tier 0.
            ReferenceEquipmentQuality quality = (ReferenceEquipmentQuality)Mathf.Clamp((int)item.rarity, 0, 4);
            // A power that pins a base always wins. The saved appearance base and the legacy guess
            // are consulted only when PowerBase returns 0.
            int powerBase = PowerBase(item.power, slot);
            // Zero or negative appearanceBase marks an item saved before bases were stored. It is
            // passed on to the spec as the legacy flag as well as choosing the base below.
            bool legacy = item.appearanceBase <= 0;
            if (powerBase == 0)
            {
                // New-style items are clamped into the slot's range. Example: appearanceBase 7 on
                // gloves → 4, and a hypothetical 9 on a weapon → 6.
                powerBase = legacy ? LegacyBase(item, cls, slot) : Mathf.Clamp(item.appearanceBase, 1, BaseCount(slot));
            }
            string family;
            // powerBase − 1 always lands inside the row. PowerBase values stay within each slot's
            // base count, and the other two paths clamp to 1..BaseCount.
            switch (slot)
            {
                case Slot.Weapon: family = WeaponFamilies[(int)cls][powerBase - 1]; break;
                case Slot.Offhand: family = OffhandFamilies[(int)cls][powerBase - 1]; break;
                // Armour rows are chosen by slot, not class, so all classes share armour family
                // names. Only weapons and offhands vary by class.
                default: family = ArmorFamilies[(int)slot - (int)Slot.Helm][powerBase - 1]; break;
            }
            // The design value comes from GearStyle. Only the value 2 has meaning here, where it
            // enables the lore overlay test.
            int design = GearStyle.DesignOf(item, cls);
            // The overlay applies from Magic upward. When it applies, the era flag passed to the
            // spec is forced false, whatever EraGear says.
            bool loreOverlay = design == 2 && quality >= ReferenceEquipmentQuality.Magic;
            ReferenceEquipmentCoverage coverage = Coverage(slot);
            // The cape bit is added for the same two classes that QualityPartKey and DefaultKey
            // give cape models, so coverage and available cape assets stay in step.
            if (slot == Slot.Chest && (cls == PlayerClass.Ranger || cls == PlayerClass.Duelist))
                coverage |= ReferenceEquipmentCoverage.Cape;
            // Finish is looked up with the resolved base, not the saved appearance value. A
            // power-pinned base can therefore change the finish compared with the item's own
            // appearance choice.
            return new ReferenceEquipmentSpec(
                cls, slot, powerBase, family, quality, Finish(cls, slot, powerBase),
                coverage, DyeChannels(slot), item.power, legacy, EraGear && !loreOverlay,
                GearStyle.EraOf(item), design);
        }

        /// <summary>
        /// Guesses a base for items saved without one. It uses a display-name match for items below
        /// Magic rarity and otherwise falls back to item level.
        /// </summary>
        static int LegacyBase(Item item, PlayerClass cls, Slot slot)
        {
            // Items at Magic or above skip name matching, because their names need not contain a
            // base name. Unnamed items also go straight to the item-level rule.
            if (item.rarity < Rarity.Magic && !string.IsNullOrEmpty(item.name))
            {
                string[] names;
                // Weapons and offhands use the class's row and armour uses the shared slot row,
                // mirroring Resolve's family lookup so the index found here means the same family.
                switch (slot)
                {
                    case Slot.Weapon: names = WeaponNames[(int)cls]; break;
                    case Slot.Offhand: names = OffhandNames[(int)cls]; break;
                    default: names = ArmorNames[(int)slot - (int)Slot.Helm]; break;
                }
                // best stays 0 when nothing matches. Zero is never a valid base, so it doubles as
                // "no match".
                int best = 0, bestLength = 0;
                for (int i = 0; i < names.Length; i++)
                {
                    // Case-insensitive substring search. Only a strictly longer name replaces the
                    // current best, so the longest contained name wins and ties keep the earlier
                    // column. Example: "Rusty Composite Bow" matches "Composite Bow" (13
                    // characters) → base 4.
                    if (names[i].Length > bestLength
                        && item.name.IndexOf(names[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        best = i + 1;
                        bestLength = names[i].Length;
                    }
                }
                // Column i becomes base i + 1, giving the one-based range Resolve expects.
                if (best > 0) return best;
                // Fixed starter names that contain none of the class's base names still map to
                // base 1, instead of landing on whatever the item level would suggest.
                if (slot == Slot.Weapon && (item.name == "Training Bow" || item.name == "Rusty Sword"
                    || item.name == "Worn Dirk" || item.name == "Novice Staff")) return 1;
                if (slot == Slot.Offhand && (item.name == "Old Quiver" || item.name == "Wooden Buckler"
                    || item.name == "Chipped Dagger")) return 1;
            }
            // Item level divided by 6 for offhands and 4 otherwise, clamped to 0..BaseCount − 1,
            // plus one. Examples: chest ilvl 13 → 13/4 = 3 → base 4. Offhand ilvl 13 → 2 → base 3.
            // Weapon ilvl 40 → 10, clamped to 5 → base 6. Level 0 or below counts as 1 → base 1.
            return Mathf.Clamp(Mathf.Max(1, item.ilvl) / (slot == Slot.Offhand ? 6 : 4), 0, BaseCount(slot) - 1) + 1;
        }

        /// <summary>
        /// Fixed base for powers whose look is pinned, per slot. Zero means "not pinned". The
        /// mapping depends only on power and slot, not class, so the same power picks the same
        /// column for any class.
        /// </summary>
        static int PowerBase(Power power, Slot slot)
        {
            switch (slot)
            {
                // Every value returned must stay within BaseCount for its slot (helm 5, chest 5,
                // gloves 4, boots 5, weapon 6, offhand 4). Resolve indexes family rows with it
                // directly.
                case Slot.Helm:
                    switch (power)
                    {
                        case Power.HawkEye: return 2;
                        case Power.Perfectionist: return 4;
                        case Power.MirrorVeil: return 2;
                        case Power.GildedCrown: return 5;
                        case Power.FrozenCrown: return 5;
                        case Power.RelicUndyingCrown: return 5;
                    }
                    break;
                case Slot.Chest:
                    switch (power)
                    {
                        case Power.FoxCloak: return 2;
                        case Power.Shadowweave: return 3;
                        case Power.EquilibriumRobes: return 1;
                        case Power.CinderwingMantle: return 5;
                        case Power.AvalancheCore: return 5;
                        case Power.WeaversSilk: return 4;
                    }
                    break;
                case Slot.Gloves:
                    switch (power)
                    {
                        case Power.EternalRain: return 2;
                        case Power.Executioner: return 4;
                        case Power.WhirlingGauntlets: return 4;
                        case Power.MoltenGrip: return 4;
                    }
                    break;
                case Slot.Boots:
                    switch (power)
                    {
                        case Power.Windwalker: return 3;
                        case Power.Skaterunners: return 3;
                        case Power.TyrantHooves: return 5;
                        case Power.RelicRiftwalkers: return 4;
                    }
                    break;
                case Slot.Weapon:
                    switch (power)
                    {
                        case Power.Gale: return 4;
                        case Power.WarlordCleaver: return 5;
                        case Power.Stormcaller: return 6;
                        case Power.Skybreaker: return 6;
                        case Power.TwinFangs: return 5;
                        case Power.WintersBite: return 6;
                        case Power.PhoenixStaff: return 5;
                        case Power.Sunforge: return 6;
                        // All four relic weapons share base 6, the last weapon column, which holds
                        // the top family of each class row.
                        case Power.RelicDawnstring:
                        case Power.RelicWorldsplitter:
                        case Power.RelicEclipseFang:
                        case Power.RelicHeavensAxis: return 6;
                    }
                    break;
                // Offhand pins stop at base 4, the last column of the four-entry offhand rows.
                case Slot.Offhand:
                    switch (power)
                    {
                        case Power.OathBulwark: return 4;
                        case Power.LotusPetals: return 4;
                        case Power.TidecallerOrb: return 3;
                    }
                    break;
            }
            // A power not listed for this slot, including None, leaves the base to the appearance
            // or legacy rules in Resolve.
            return 0;
        }

        /// <summary>
        /// Body regions a slot's model covers. Weapons and offhands cover none. Resolve adds Cape
        /// for ranger and duelist chests on top of this.
        /// </summary>
        static ReferenceEquipmentCoverage Coverage(Slot slot)
        {
            switch (slot)
            {
                case Slot.Helm: return ReferenceEquipmentCoverage.Headwear;
                // Chest is the only multi-region slot, so its covered regions are combined as
                // flags.
                case Slot.Chest: return ReferenceEquipmentCoverage.Torso | ReferenceEquipmentCoverage.Waist
                    | ReferenceEquipmentCoverage.Sleeves;
                case Slot.Gloves: return ReferenceEquipmentCoverage.GloveShells;
                case Slot.Boots: return ReferenceEquipmentCoverage.BootShells;
                default: return ReferenceEquipmentCoverage.None;
            }
        }

        /// <summary>
        /// Dye channels a slot's model exposes: handheld items get Wood where worn items get Cloth,
        /// and Leather, Metal and Trim are shared by both.
        /// </summary>
        static ReferenceEquipmentDye DyeChannels(Slot slot)
        {
            if (slot == Slot.Weapon || slot == Slot.Offhand)
                return ReferenceEquipmentDye.Leather | ReferenceEquipmentDye.Wood | ReferenceEquipmentDye.Metal | ReferenceEquipmentDye.Trim;
            return ReferenceEquipmentDye.Cloth | ReferenceEquipmentDye.Leather | ReferenceEquipmentDye.Metal | ReferenceEquipmentDye.Trim;
        }

        /// <summary>Version-pinned base/finish pairs. The finish is a compute input; mask values remain optical.</summary>
        static ReferenceEquipmentFinish Finish(PlayerClass cls, Slot slot, int index)
        {
            // Chosen from slot, base and, for handheld items, class. Weapon finishes ignore the
            // base entirely.
            switch (slot)
            {
                case Slot.Helm:
                    // Helm bases step through the finishes one per base. Example: base 3 → Chain.
                    // Base 5, and any higher value, → Gold.
                    return index == 1 ? ReferenceEquipmentFinish.Cloth
                        : index == 2 ? ReferenceEquipmentFinish.Leather
                        : index == 3 ? ReferenceEquipmentFinish.Chain
                        : index == 4 ? ReferenceEquipmentFinish.Steel
                        : ReferenceEquipmentFinish.Gold;
                case Slot.Chest:
                    // Chest bases 2 and 3 share Leather. Example: base 4 → Chain, base 5 → Steel.
                    return index == 1 ? ReferenceEquipmentFinish.Cloth
                        : index < 4 ? ReferenceEquipmentFinish.Leather
                        : index == 4 ? ReferenceEquipmentFinish.Chain : ReferenceEquipmentFinish.Steel;
                case Slot.Gloves:
                    // Gloves have no Chain or Gold step. Example: base 1 → Cloth, bases 2–3 →
                    // Leather, base 4 → Steel.
                    return index == 1 ? ReferenceEquipmentFinish.Cloth
                        : index < 4 ? ReferenceEquipmentFinish.Leather : ReferenceEquipmentFinish.Steel;
                case Slot.Boots:
                    // Boots have no Cloth step; bases 1–3 are Leather and 4–5 Steel.
                    return index < 4 ? ReferenceEquipmentFinish.Leather : ReferenceEquipmentFinish.Steel;
                case Slot.Weapon:
                    // Bows and staves are Wood. Swords and daggers are Steel.
                    return cls == PlayerClass.Ranger || cls == PlayerClass.Taoist
                        ? ReferenceEquipmentFinish.Wood : ReferenceEquipmentFinish.Steel;
                case Slot.Offhand:
                    // The Taoist offhand is Paper at base 1 and Orb at every other base. This is
                    // the same base-1 distinction that the Anchors orb flag selects between.
                    if (cls == PlayerClass.Taoist)
                        return index == 1 ? ReferenceEquipmentFinish.Paper : ReferenceEquipmentFinish.Orb;
                    // Ranger quivers are Leather. Warrior and duelist offhands are Steel
                    // regardless of base.
                    return cls == PlayerClass.Ranger ? ReferenceEquipmentFinish.Leather
                        : ReferenceEquipmentFinish.Steel;
                // Any other slot gets Cloth rather than throwing, so the switch returns a finish
                // for every slot value.
                default: return ReferenceEquipmentFinish.Cloth;
            }
        }

        /// <summary>
        /// Attachment data per class and slot: a socket plus several vectors and a flag passed to
        /// the anchors constructor. The orb argument matters only for the Taoist offhand. Classes
        /// other than the four canonical ones fall through to the generic return at the end.
        /// </summary>
        public static ReferenceEquipmentAnchors Anchors(PlayerClass cls, Slot slot, bool orb = false)
        {
            if (slot == Slot.Weapon)
            {
                switch (cls)
                {
                    case PlayerClass.Ranger:
                        // Converts 70° to radians once. sin(70°) ≈ 0.9397 times the 0.58 limb
                        // gives about 0.545, the ± Y used by the two extra vectors below.
                        float draw = 70f * Mathf.Deg2Rad, limb = 0.58f;
                        // The only case here passing true as the last argument and non-default
                        // values for the fourth and fifth vectors. They are mirror images in Y at
                        // the same Z of −0.27.
                        return new ReferenceEquipmentAnchors(
                            ReferenceEquipmentSocket.ArmLeft,
                            new Vector3(0f, -0.61f, 0.09f), Vector3.forward * 0.10f, default,
                            new Vector3(0f, Mathf.Sin(draw) * limb, -0.27f),
                            new Vector3(0f, -Mathf.Sin(draw) * limb, -0.27f), true);
                    case PlayerClass.Warrior:
                        // Right-hand blade, not left-handed.
                        return new ReferenceEquipmentAnchors(
                            ReferenceEquipmentSocket.ArmRight,
                            new Vector3(0f, -0.64f, 0.09f), Vector3.forward * 0.76f, default, default, default, false);
                    // Same socket and first vector as the warrior blade. Only the second vector
                    // differs: 0.43 forward instead of 0.76.
                    case PlayerClass.Duelist:
                        return new ReferenceEquipmentAnchors(
                            ReferenceEquipmentSocket.ArmRight,
                            new Vector3(0f, -0.64f, 0.09f), Vector3.forward * 0.43f, default, default, default, false);
                    // The only weapon with an X offset (0.07) and an upward second vector of 1.42
                    // instead of a forward one.
                    case PlayerClass.Taoist:
                        return new ReferenceEquipmentAnchors(
                            ReferenceEquipmentSocket.ArmRight,
                            new Vector3(0.07f, -0.61f, 0.08f), Vector3.up * 1.42f, default, default, default, false);
                }
            }
            if (slot == Slot.Offhand)
            {
                switch (cls)
                {
                    case PlayerClass.Ranger:
                        // The ranger offhand sits on the torso socket rather than an arm, with a
                        // 16 value in the Z of its third vector.
                        return new ReferenceEquipmentAnchors(
                            ReferenceEquipmentSocket.Torso,
                            new Vector3(-0.51f, 0.44f, -0.31f), Vector3.up * 0.53f,
                            new Vector3(0f, 0f, 16f), default, default, false);
                    case PlayerClass.Warrior:
                        // A small outward tilt keeps the buckler's face readable without stealing the handle.
                        return new ReferenceEquipmentAnchors(
                            ReferenceEquipmentSocket.ArmLeft,
                            new Vector3(-0.08f, -0.42f, 0.16f), Vector3.forward * 0.17f,
                            new Vector3(0f, 0f, -5f), default, default, false);
                    // Uses exactly the duelist weapon's values on the left arm, so the two hands
                    // mirror each other by socket alone.
                    case PlayerClass.Duelist:
                        return new ReferenceEquipmentAnchors(
                            ReferenceEquipmentSocket.ArmLeft,
                            new Vector3(0f, -0.64f, 0.09f), Vector3.forward * 0.43f, default, default, default, false);
                    // The orb flag must match the equipped model. The caller decides it, since
                    // nothing here reads the item.
                    case PlayerClass.Taoist:
                        // The book and the orb each get their own holding attitude: the book hangs from
                        // the left wrist, the orb rides on the torso.
                        return orb
                            ? new ReferenceEquipmentAnchors(
                                ReferenceEquipmentSocket.Torso,
                                new Vector3(-0.55f, 0.55f, 0.38f), Vector3.zero, default, default, default, false)
                            : new ReferenceEquipmentAnchors(
                                ReferenceEquipmentSocket.ArmLeft,
                                new Vector3(0f, -0.78f, 0.08f), Vector3.down * 0.12f,
                                default, default, default, false);
                }
            }
            // Helms attach to the head socket. Chest, gloves, boots and any unhandled class or
            // slot use the torso socket with zero vectors and a false flag.
            return new ReferenceEquipmentAnchors(
                slot == Slot.Helm ? ReferenceEquipmentSocket.Head : ReferenceEquipmentSocket.Torso,
                Vector3.zero, Vector3.zero, default, default, default, false);
        }
    }
}
