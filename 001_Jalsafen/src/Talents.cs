/*
 * Holds the talent tree data and the checks other systems call: 18 ids packed as tier·3+pick,
 * their display texts, tier unlock levels, names and colors. Has decodes an id into tier and pick
 * and compares the pick with the player's stored choice for that tier, gated by level. ApplyStats
 * changes the player's stat fields in place, while HpMul, DashCdMul and DamageMul return factors
 * for their callers to apply.
 */
using UnityEngine;

namespace Jalsafen
{
    // One character, builds: 6 tiers of three passives, 18 nodes, one pick per tier unlocked at levels 5/10/15/20/30/40.
    // Every effect is keyed off Talents.Has(p, node) by its system (stats, combat, movement, style).
    public static class Talents
    {
        public struct Def { public string name, desc; }
        public const int Tiers = 6;
        /// <summary>
        /// Indexed by tier, in step with TierName and TierColor; all three arrays have Tiers
        /// entries.
        /// </summary>
        public static readonly int[] UnlockLevel = { 5, 10, 15, 20, 30, 40 };
        public static readonly string[] TierName = { "MOVEMENT", "SUSTAIN", "ENERGY", "OFFENSE", "STYLE", "KEYSTONE" };
        public static readonly Color[] TierColor = { Art.Hex("8affd0"), Art.Hex("ff6a7a"), Art.Hex("ffd34a"), Art.Hex("ff9a4a"), Art.Hex("ff6ad8"), Art.Hex("b48cff") };

        /// <summary>
        /// Any id not matched below returns the name "?" with an empty description.
        /// </summary>
        public static Def Get(TalentId t)
        {
            switch (t)
            {
                case TalentId.Fleetfoot: return D("Fleetfoot", "+10% movement speed. Your dash recharges 15% faster.");
                case TalentId.PhaseDash: return D("Phase Dash", "Dashing grants 0.25s more invulnerability and leaves an echo that explodes for 60% weapon damage.");
                case TalentId.Momentum: return D("Momentum", "For 1.2s after a dash, your hits deal +30% damage.");
                case TalentId.Bloodthirst: return D("Bloodthirst", "Every kill heals 4% of your max life.");
                case TalentId.SecondWind: return D("Second Wind", "Dropping below 30% life grants a shield worth 25% of your max life (once every 30s).");
                case TalentId.VampiricEdge: return D("Vampiric Edge", "2% of all damage you deal heals you.");
                case TalentId.Overflow: return D("Overflow", "+25% energy gained from every source.");
                case TalentId.Exalted: return D("Exalted", "EX abilities refund 20% of their energy cost.");
                case TalentId.BattleTrance: return D("Battle Trance", "Every 10 hits in a combo restore 8 energy.");
                case TalentId.ExecutionersEye: return D("Executioner's Eye", "+20% damage to enemies below 35% life.");
                case TalentId.Precision: return D("Precision", "+8% critical chance and +25% critical damage.");
                case TalentId.ElementalAttunement: return D("Elemental Attunement", "+20% damage with fire, frost, arcane, water and poison hits.");
                case TalentId.Showstopper: return D("Showstopper", "Style drains 40% slower. At S rank you deal 10% more damage.");
                case TalentId.Perfectionist: return D("Flawless", "Perfect Dodge window +0.1s. A Perfect Dodge refunds a dash charge and 25 energy.");
                case TalentId.ComboEngine: return D("Combo Engine", "Combo milestones (10/25/50/100 hits) cut all your cooldowns by 2s.");
                case TalentId.GlassCannon: return D("Glass Cannon", "+35% damage, -25% max life. Live fast.");
                case TalentId.Juggernaut: return D("Juggernaut", "+30% max life and +40 armor, -10% movement speed.");
                case TalentId.Shardstorm: return D("Shardstorm", "Every 4th kill releases 6 seeking arcane shards.");
            }
            return D("?", "");
        }
        private static Def D(string n, string d) { return new Def { name = n, desc = d }; }

        /// <summary>
        /// Example: tier 2, pick 1 gives 7, which Has decodes back to tier 2, pick 1.
        /// </summary>
        public static TalentId At(int tier, int pick) { return (TalentId)(tier * 3 + pick); }

        public static bool Has(Player p, TalentId t)
        {
            // Returns false for a missing player or no talent array, so callers need no null
            // check.
            if (!p || p.talents == null) return false;
            int tier = (int)t / 3;
            // p.talents[tier] holds the chosen pick; id 10 means tier 3, pick 1, so it is true
            // only if talents[3] is 1 and the level is at least 20. A pick stored below its unlock
            // level has no effect.
            return tier < p.talents.Length && p.talents[tier] == ((int)t % 3) && p.level >= UnlockLevel[tier];
        }

        /// <summary>
        /// Counts thresholds reached, e.g. level 17 gives 3 (5, 10 and 15).
        /// </summary>
        public static int UnlockedTiers(int level) { int c = 0; foreach (int u in UnlockLevel) if (level >= u) c++; return c; }

        // ---- stat passives, applied at spawn ----
        public static void ApplyStats(Player p)
        {
            // Multiplies into the current values, so calling this twice on one spawn would
            // compound every bonus.
            if (Has(p, TalentId.Fleetfoot)) p.MoveMul *= 1.10f;
            // With Fleetfoot too, the move factor is 1.10·0.9 = 0.99.
            if (Has(p, TalentId.Juggernaut)) { p.MoveMul *= 0.9f; }
            if (Has(p, TalentId.Overflow)) p.EnergyMul *= 1.25f;
            // Crit values are added, not multiplied.
            if (Has(p, TalentId.Precision)) { p.CritChance += 0.08f; p.CritMul += 0.25f; }
            if (Has(p, TalentId.GlassCannon)) p.DmgMul *= 1.35f;
            if (Has(p, TalentId.Juggernaut)) p.armor += 40f;
        }
        /// <summary>
        /// Both keystones together would give 0.75·1.3 = 0.975.
        /// </summary>
        public static float HpMul(Player p) { return (Has(p, TalentId.GlassCannon) ? 0.75f : 1f) * (Has(p, TalentId.Juggernaut) ? 1.3f : 1f); }
        public static float DashCdMul(Player p) { return Has(p, TalentId.Fleetfoot) ? 0.85f : 1f; }

        // ---- combat hooks ----
        // The multipliers compound in order:
        //   Momentum(1.3) -> Executioner(1.2) -> Elemental(1.2) -> Showstopper(1.1)
        public static float DamageMul(Player p, Unit target, Element el, float sinceDash)
        {
            // With every bonus active the product is 1.3·1.2·1.2·1.1 ≈ 2.06.
            float m = 1f;
            if (Has(p, TalentId.Momentum) && sinceDash < 1.2f) m *= 1.3f;
            // Needs a target and strictly less than 35% health; exactly 0.35 gets no bonus.
            if (Has(p, TalentId.ExecutionersEye) && target && target.HpFrac < 0.35f) m *= 1.2f;
            // Any element other than Physical qualifies.
            if (Has(p, TalentId.ElementalAttunement) && el != Element.Physical) m *= 1.2f;
            // Applies at style rank 5 or higher.
            if (Has(p, TalentId.Showstopper) && p.StyleRank >= 5) m *= 1.1f;
            return m;
        }
    }
}
