/*
 * Turns item level, rarity and authored texture names into an era-specific look. It picks the era
 * from the item level, chooses per-era material names, glow colours and dye weights, selects
 * pixel-variant suffixes, and sets the seam-glow and ambient-effect strength. Each per-era array
 * is indexed by (int)GearEra and holds eight entries in EraStart order. A texture is usually
 * passed first through Remap, which picks the material, and then through PixelsFor, which compares
 * the authored name with the result to choose a suffix. Rarity20 switches Remap between the legacy
 * per-era tables and the craft-dependent choices.
 */
using UnityEngine;

namespace Jalsafen
{
    public static class GearStyle
    {
        public const int DesignA = 0;
        public const int DesignB = 1;
        public const int Heirloom = 2;

        /// <summary>
        /// When null, Rarity20 follows the live config. Setting a value overrides the config until
        /// it is changed again.
        /// </summary>
        private static bool? rarity20Set;

        /// <summary>
        /// The list is ascending, and entry i is the first item level of era i.
        /// </summary>
        public static readonly int[] EraStart = { 1, 25, 50, 75, 100, 130, 160, 211 };
        public static readonly string[] EraNames = { "Rustic", "Hunter", "Wilds", "Arcane", "Forged", "Noble", "Celestial", "Lodestar" };

        private static readonly string[] Hard = { "era_rawhide", "era_bone", "era_chitin", "era_runestone", "ref05_steel", "ref05_gold", "era_starmetal", "lode_magnetite" };
        private static readonly string[] Trim = { "ref05_wood", "era_horn", "era_bone", "era_crystal", "ref05_quality_bronze", "ref05_gold", "era_aurum", "lode_frostiron" };
        private static readonly string[] Fitting = { "ref05_wood", "era_horn", "era_bone", "era_crystal", "ref05_quality_bronze", "era_silver", "era_aurum", "lode_ivory" };
        private static readonly string[] Soft = { "era_rope", "era_fur", "era_fur", "era_spiritwood", "ref05_cloth_red", "ref05_cloth_purple", "ref05_cloth_cream", "lode_navycloth" };
        private static readonly string[] Blade = { "ref05_wood", "era_bone", "era_flint", "era_crystal", "ref05_steel", "era_silver", "era_starmetal", "lode_magnetite" };
        private static readonly string[] GlowHex = { "ffb45a", "8af0a8", "ff5a3a", "b48cff", "ff7a2a", "ffe08a", "c4f2ff", "b26eff" };

        public static GearEra EraOf(int ilvl)
        {
            // The scan runs from the highest start downward and never tests index 0, so any level
            // below 25, including zero and negatives, falls through to Rustic. Example: level 131
            // fails against 211 and 160, then passes at 130 and returns index 5.
            for (int i = EraStart.Length - 1; i > 0; i--)
                if (ilvl >= EraStart[i]) return (GearEra)i;
            return GearEra.Rustic;
        }

        /// <summary>
        /// A null item counts as level 1, and levels below 1 are raised to 1, so both give Rustic.
        /// </summary>
        public static GearEra EraOf(Item item) => EraOf(Mathf.Max(1, item != null ? item.ilvl : 1));

        /// <summary>
        /// Returns a level five above the era's start, for example 25 + 5 = 30 for index 1.
        /// </summary>
        public static int LevelOf(GearEra era) => EraStart[(int)era] + 5;

        public static bool Metal(GearEra era) => (int)era >= (int)GearEra.Forged;

        /// <summary>
        /// An explicit visualDesign that is 0 or more wins, reduced mod 3. Otherwise an FNV-1a hash
        /// of the name is mixed with appearanceBase, power and slot, and then xor-shifted. The same
        /// item therefore always gets the same design.
        /// </summary>
        public static int DesignOf(Item item, PlayerClass cls)
        {
            if (item == null) return DesignA;
            if (item.visualDesign >= 0) return item.visualDesign % 3;
            uint h = 2166136261u;
            string name = item.name ?? "";
            for (int i = 0; i < name.Length; i++)
            {
                h ^= name[i];
                h *= 16777619u;
            }
            h ^= (uint)(item.appearanceBase * 92821) + (uint)item.power * 68917u + (uint)item.slot * 7919u;
            h *= 16777619u;
            h ^= h >> 13;
            // For warriors, low bits of 2 or 3 pick DesignA or DesignB from bit 2. Low bits of 0
            // or 1 give Heirloom, so about half of warrior items are heirlooms.
            if (cls == PlayerClass.Warrior) return (h & 3) >= 2 ? (int)((h >> 2) & 1) : Heirloom;
            return (int)(h % 3u);
        }

        /// <summary>
        /// Rarity is clamped to the range 0–4, and a null item gives 0.
        /// </summary>
        public static int Craft(Item item) => item != null ? Mathf.Clamp((int)item.rarity, 0, 4) : 0;

        public static string HardOf(GearEra e) => Hard[(int)e];
        public static string TrimOf(GearEra e) => Trim[(int)e];
        public static string SoftOf(GearEra e) => Soft[(int)e];

        public static Color EraGlow(GearEra e) => Art.Hex(GlowHex[(int)e]);

        // Lodestar always shows its era glow; otherwise the item glow is
        // normalised to full brightness, falling back to the era glow when dark.
        public static Color GlowOf(GearEra era, Color itemGlow)
        {
            if (era == GearEra.Lodestar) return EraGlow(era);
            // Example: an item glow of (0.5, 0.25, 0) has a maximum of 0.5 and becomes (1, 0.5,
            // 0). Any glow whose brightest channel is 0.05 or less uses the era glow instead.
            if (itemGlow.maxColorComponent > 0.05f)
            {
                float m = itemGlow.maxColorComponent;
                return new Color(itemGlow.r / m, itemGlow.g / m, itemGlow.b / m, 1);
            }
            return EraGlow(era);
        }

        /// <summary>
        /// Returns true for the "era_" prefix or one of the four lode surfaces, and false for null.
        /// </summary>
        public static bool IsEraTexture(string t) => t != null && (t.StartsWith("era_", System.StringComparison.Ordinal) || IsLodestarSurface(t));

        public static bool IsLodestarSurface(string t) => t == "lode_magnetite" || t == "lode_frostiron" || t == "lode_ivory" || t == "lode_iron";

        public static bool Rarity20
        {
            get => rarity20Set ?? !LiveConfig.Off("items20.rarity");
            set => rarity20Set = value;
        }

        /// <summary>
        /// From Forged onward, craft 2 always gives silver. Craft 0–1 gives iron only after Forged,
        /// so Forged at low craft keeps its table material. Craft 3 and 4 use the table.
        /// </summary>
        private static string HardFor(GearEra era, int craft)
        {
            if ((int)era >= (int)GearEra.Forged)
            {
                if (craft == 2) return "era_silver";
                if (craft <= 1 && era != GearEra.Forged) return "era_iron";
            }
            return Hard[(int)era];
        }

        private static string FittingFor(GearEra era, int craft)
        {
            // Craft 0 and below uses the same material as the hard parts, so low-craft fittings
            // match the shell.
            if (craft <= 0) return HardFor(era, craft);
            // From Forged onward, craft 1 gives bronze and craft 2 gives silver. Noble at craft 3
            // and above gives aurum, and every other case uses the table.
            if ((int)era >= (int)GearEra.Forged)
            {
                if (craft == 1) return "ref05_quality_bronze";
                if (craft == 2) return "era_silver";
                if (era == GearEra.Noble) return "era_aurum";
            }
            return Fitting[(int)era];
        }

        // same tone key always lands on the same era material. craft -1 = legacy tables;
        // prop parts keep the wood/metal line either way.
        public static string Remap(string texture, GearEra era, bool prop, int craft = -1)
        {
            // The craft-dependent choice applies only when Rarity20 is on, a craft is given, the
            // part is not a prop and the era is not Lodestar. Everything else uses the legacy
            // per-era tables.
            bool c20 = Rarity20 && craft >= 0 && !prop && era != GearEra.Lodestar;
            switch (texture)
            {
                case "ref05_steel":
                case "ref05_quality_steel_blue":
                case "ref05_quality_obsidian":
                    // Example: "ref05_steel" with Forged, not a prop, and craft 2 gives era_silver
                    // when c20 is on. With craft -1 it gives Hard[(int)Forged], which is
                    // ref05_steel.
                    return prop ? Blade[(int)era] : (c20 ? HardFor(era, craft) : Hard[(int)era]);
                case "ref05_quality_jade": // Arcane keeps jade as authored
                    return era == GearEra.Arcane ? texture : (prop ? Blade[(int)era] : (c20 ? HardFor(era, craft) : Hard[(int)era]));
                case "ref05_gold":
                case "ref05_quality_bronze":
                    // Gold and bronze map to the trim table on props and to the fitting table on
                    // worn parts.
                    return prop ? Trim[(int)era] : (c20 ? FittingFor(era, craft) : Fitting[(int)era]);
                // Rustic worn leather becomes rawhide; props keep theirs.
                case "ref05_leather":
                    return (int)era == (int)GearEra.Rustic && !prop ? "era_rawhide" : texture;
                default:
                    return texture;
            }
        }

        // picks the pixel variant of a remapped texture from the authored one:
        // _s for steel/gold shells, _q for quality pieces wearing steel/gold, _h for
        // quality pieces wearing an era shell.
        public static string PixelsFor(string authored, string texture)
        {
            // A texture that Remap left unchanged needs no variant suffix.
            if (authored == texture) return texture;
            if (authored == "ref05_steel" || authored == "ref05_gold")
            {
                // Example: authored ref05_steel remapped to era_bone gives "era_bone_s". If it is
                // remapped to a texture without shell layout, such as era_rawhide, the name is
                // returned plain.
                if (ShellLayout(texture)) return texture + "_s";
            }
            if (authored != null && authored.StartsWith("ref05_quality_", System.StringComparison.Ordinal))
            {
                // Example: authored ref05_quality_jade remapped to ref05_steel gives
                // "ref05_steel_q", and remapped to era_chitin gives "era_chitin_h".
                if (texture == "ref05_steel" || texture == "ref05_gold") return texture + "_q";
                // The _h suffix needs both the shell layout and an era texture, so
                // ref05_quality_bronze gets no _h even though it has the shell layout.
                if (ShellLayout(texture) && IsEraTexture(texture)) return texture + "_h";
            }
            return texture;
        }

        // textures that carry the shell pixel variants
        private static bool ShellLayout(string t)
        {
            switch (t)
            {
                case "ref05_quality_bronze":
                case "era_aurum": case "era_flint": case "era_bone": case "era_horn":
                case "era_iron": case "era_chitin": case "era_silver": case "era_crystal":
                case "era_runestone": case "era_starmetal":
                case "lode_iron": case "lode_ivory": case "lode_magnetite": case "lode_frostiron":
                    return true;
                default: return false;
            }
        }

        public static bool IsEraMetal(string t) => t == "era_iron" || t == "era_silver" || t == "era_starmetal" || t == "era_aurum" || t == "lode_magnetite" || t == "lode_frostiron" || t == "lode_iron";

        /// <summary>
        /// Only era_aurum counts as gold, and every other texture counts as steel.
        /// </summary>
        public static string AlloyOf(string t) => t == "era_aurum" ? "gold" : "steel";

        public static float DyeWeight(GearEra era, bool leather)
        {
            switch (era)
            {
                case GearEra.Rustic: return leather ? 0.12f : 0.18f;
                case GearEra.Hunter: return leather ? 0.28f : 0.34f;
                case GearEra.Wilds: return leather ? 0.32f : 0.4f;
                case GearEra.Arcane: return leather ? 0.4f : 0.56f;
                case GearEra.Forged: return leather ? 0.38f : 0.44f;
                case GearEra.Noble: return leather ? 0.45f : 0.6f;
                case GearEra.Lodestar: return leather ? 0.18f : 0.22f;
                // Eras with no case of their own, such as Celestial, get 0.3 for both leather and
                // other parts.
                default: return leather ? 0.3f : 0.3f;
            }
        }

        /// <summary>
        /// Only the listed textures have a glow map named texture + "_glow". A null result means
        /// there is no glow map.
        /// </summary>
        public static string GlowMapOf(string texture)
        {
            switch (texture)
            {
                case "era_runestone": case "era_starmetal": case "era_crystal": case "era_aurum": case "era_redpaint":
                    return texture + "_glow";
                case "lode_iron": case "lode_magnetite": case "lode_ivory":
                    return texture + "_glow";
                default:
                    return null;
            }
        }

        // seam glow strength by craft; the last two eras glow a quarter brighter
        public static float SeamGlow(GearEra era, int craft)
        {
            // The cases are checked in order, so craft 4 and above reaches "> 0" and gets 1.6,
            // while zero or negative craft gets 0. Example: craft 4 at era index 6 gives 1.6 ×
            // 1.25 = 2.0.
            float w = craft switch { 3 => 1.1f, 2 => 0.55f, 1 => 0.25f, > 0 => 1.6f, _ => 0f };
            return w * ((int)era >= 6 ? 1.25f : 1f);
        }

        // ambient effect power: only craft 3 and above emit; later eras emit more
        public static float FxPower(GearEra era, int craft)
        {
            // Example: craft 4 in era index 7 gives 1.6 × (1 + 1.4) = 3.84, and craft 3 in era
            // index 0 gives 1.
            if (craft < 3) return 0f;
            return (craft == 3 ? 1f : 1.6f) * (1f + (int)era * 0.2f);
        }
    }
}
