/*
 * Holds the tuning numbers and pure helpers for early-game balance. They decide which encounters
 * count as initial or natural-common, give life and damage multipliers per archetype, and scale
 * experience by level. They also cap contracts and colossus loot by a map's source level. Nothing
 * here keeps state: callers pass the map, flags, levels and a stored version, and the
 * version-aware helpers apply the initial rules only when that version equals Version. A positive
 * SourceLevel marks a map as included and drives every cap.
 */
using UnityEngine;

namespace Jalsafen
{
    public static class EarlyJourneyBalance01
    {
        /// <summary>
        /// Saved versions other than this skip the version-gated rules in ScaleInitialOriginXp and
        /// the two-argument SourceLevel.
        /// </summary>
        public const int Version = 3;
        public const int LegacyVersion = 2;
        public const float CommonGearChance = 0.20f;
        public const float CommonLifeMultiplier = 1.15f;
        public const float CommonDamageMultiplier = 1.08f;
        public const float ColossusLegendChance = 0.50f;
        public const int ColossusBaseItems = 3;
        public const float InitialOriginXpMultiplier = 0.40f;
        public const float InitialSustainMultiplier = 0.35f;
        public const float InitialCommonGearChance = 0.04f;
        public const float InitialEliteGearChance = 0.50f;
        public const float InitialChestLegendChance = 0.01f;
        public const float InitialChestRareChance = 0.24f;
        public const float InitialColossusExtraChance = 0.35f;
        public const float InitialColossusLegendChance = 0.15f;
        public const int InitialColossusSourceCap = 6;
        public const int JourneySourceItemCap = 8;
        public const int InitialContractSourceCap = 8;

        public static bool InitialEncounterEligible(MapId map, bool natural, bool boss, bool corrupted, bool depths,
            bool excluded)
        { return map == MapId.LumenVale && natural && !boss && !corrupted && !depths && !excluded; }

        public static float InitialLifeMultiplier(Archetype archetype)
        {
            // Archetypes without a case, including Hop and Ranged, get the 2.50 default.
            switch (archetype)
            {
                case Archetype.Slam: return 1.50f;
                case Archetype.Support: return 2.00f;
                case Archetype.Kamikaze: return 1.25f;
                default: return 2.50f;
            }
        }

        public static float InitialDamageMultiplier(Archetype archetype)
        {
            // Kamikaze reuses CommonLifeMultiplier, giving 1.15; archetypes without a case get
            // 2.50.
            switch (archetype)
            {
                case Archetype.Hop: return 2.75f;
                case Archetype.Ranged: return 2.25f;
                case Archetype.Slam: return 1.80f;
                case Archetype.Support: return 2.00f;
                case Archetype.Kamikaze: return CommonLifeMultiplier;
                default: return 2.50f;
            }
        }

        public static float SustainMultiplier(bool initialOpponent, bool exemptCombat, bool outOfCombat)
        { return initialOpponent && !exemptCombat && !outOfCombat ? InitialSustainMultiplier : 1f; }

        public static long ScaleInitialOriginXp(long amount, MapId sourceMap, int version)
        {
            // Applies only to positive LumenVale amounts at the current Version. For example, 10
            // becomes round(4.0) = 4, and 1 becomes round(0.4) = 0, which is raised to the floor
            // of 1.
            return amount <= 0 || version != Version || sourceMap != MapId.LumenVale
                ? amount : System.Math.Max(1L, (long)System.Math.Round(amount * (double)InitialOriginXpMultiplier));
        }

        public static bool NaturalCommonEligible(MapId map, bool fromPack, bool elite, bool rare, bool boss,
            bool corrupted, bool depths, bool excluded)
        { return Includes(map) && fromPack && !elite && !rare && !boss && !corrupted && !depths && !excluded; }

        public static int SourceLevel(MapId map)
        {
            // Zero marks a map outside the journey; Includes and the capping helpers rely on that.
            switch (map)
            {
                case MapId.LumenVale: return 10;
                case MapId.Frostfang: return 15;
                case MapId.Emberfall: return 22;
                case MapId.SunkenMire: return 30;
                case MapId.StarfallWastes: return 38;
                default: return 0;
            }
        }

        public static bool Includes(MapId map) => SourceLevel(map) > 0;

        public static int SourceLevel(MapId map, int version)
        {
            // At the current version LumenVale is capped at 8 instead of 10; other maps and
            // versions use the one-argument value.
            return map == MapId.LumenVale && version == Version ? InitialContractSourceCap : SourceLevel(map);
        }

        public static int ColossusLootLevel(MapId map, int fightLevel)
        {
            int source = SourceLevel(map);
            // On an included map the fight level is clamped to 1..source, so Frostfang gives 15
            // for a fight level of 25 and 1 for a fight level of 0. Other maps return the fight
            // level unchanged.
            return source > 0 ? Mathf.Min(Mathf.Max(1, fightLevel), source) : fightLevel;
        }

        public static float XpMultiplier(int level)
        {
            // This factor is piecewise and reuses the 0.5 constant. It is 1 up to level 3, then
            // falls linearly (level 5 gives 1 − 0.5·2/7 ≈ 0.857), stays at 0.85 for levels 10 to
            // 30, rises again (level 36 gives 0.75) and is 1 from level 42.
            if (level <= 3 || level >= 42) return 1f;
            if (level < 10) return 1f - InitialColossusLegendChance * (level - 3) / 7f;
            if (level <= 30) return 0.85f;
            return 1f - InitialColossusLegendChance * (42 - level) / 12f;
        }

        public static long ScaleXp(long amount, int level)
        {
            // Uses the same level bounds as XpMultiplier, so unscaled levels keep the exact
            // amount; scaled results are rounded and never drop below 1.
            return amount <= 0 || level <= 3 || level >= 42 ? amount
                : System.Math.Max(1L, (long)System.Math.Round(amount * (double)XpMultiplier(level)));
        }

        public static float TrivialMultiplier(int heroLevel, int sourceLevel)
        {
            int gap = heroLevel - sourceLevel;
            // The gap is hero level minus source level. Up to 3 gives 1, 4 or 5 gives 0.6, and
            // more gives 0.20 (CommonGearChance); negative gaps give 1.
            return gap <= 5 ? (gap <= 3 ? 1f : 0.6f) : CommonGearChance;
        }

        public static int ContractXp(int baseXp, int createdLevel, MapId map)
        {
            int source = SourceLevel(map);
            // With base 100 and created level 12 on LumenVale (source 10), the result is 100 · (1
            // + 10·0.5) · 1 = 600, because the gap is 2. Maps outside the journey use the uncapped
            // level and no trivial penalty.
            return source > 0
                ? Mathf.RoundToInt(baseXp * (1 + Mathf.Min(createdLevel, source)
                    * InitialColossusLegendChance) * TrivialMultiplier(createdLevel, source))
                : Mathf.RoundToInt(baseXp * (1 + createdLevel * InitialColossusLegendChance));
        }

        public static int ContractRewardLevel(int createdLevel, MapId map)
        {
            int source = SourceLevel(map);
            // The reward is one level above the created level, at least 2 and capped at source +
            // 1, so level 12 on LumenVale gives 11.
            return source > 0 ? Mathf.Min(Mathf.Max(1, createdLevel) + 1, source + 1) : createdLevel + 1;
        }

        public static int ContractXp(int baseXp, int createdLevel, MapId map, int version)
        {
            int source = SourceLevel(map, version);
            // Same formula with the version-aware source. At the current version the LumenVale
            // example becomes 100 · (1 + 8·0.5) · 0.6 = 300, because the cap is 8 and the gap is
            // 4.
            return source > 0
                ? Mathf.RoundToInt(baseXp * (1 + Mathf.Min(createdLevel, source)
                    * InitialColossusLegendChance) * TrivialMultiplier(createdLevel, source))
                : Mathf.RoundToInt(baseXp * (1 + createdLevel * InitialColossusLegendChance));
        }

        public static int ContractRewardLevel(int createdLevel, MapId map, int version)
        {
            int source = SourceLevel(map, version);
            // With the version cap, LumenVale rewards top out at 9 instead of 11.
            return source > 0 ? Mathf.Min(Mathf.Max(1, createdLevel) + 1, source + 1) : createdLevel + 1;
        }
    }
}
