/*
 * Builds a display-ready snapshot of one item for a tooltip, optionally compared with the item the
 * player wears in the same slot. Build fills the header text, then walks the item's stat rolls
 * once. It lifts one implicit stat into the Primary fields and turns every other roll into a Row
 * with its delta. Next it appends Lose rows for stats only the worn item has, then veteran,
 * power/relic, status, sell value and score text. The static helpers format numbers with the
 * culture chosen by Loc.Pt, so separators follow the current language.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Jalsafen
{
    using ItemSlot = Slot;

    // Deterministic, presentation-only snapshot; this code does not trigger
    // anything or change any value.
    public sealed class ItemTooltipData01
    {
        /// <summary>
        /// One tooltip line for one stat roll. Quality stays -1 when the roll has no rated quality.
        /// Delta stays empty without a comparison or when the difference is under 0.05. Lost marks
        /// a stat only the worn item has, and DeltaIsTotal marks a delta that covers a repeated
        /// stat rather than a single affix.
        /// </summary>
        public sealed class Row
        {
            public Stat Stat;
            public string Text = "";
            public string ShortText = "";
            public float Quality = -1f;
            public string Delta = "";
            public Color DeltaColor = Color.white;
            public bool Implicit;
            public bool Lost;
            public bool DeltaIsTotal;
        }

        static readonly CultureInfo English = CultureInfo.GetCultureInfo("en-US");
        static readonly CultureInfo Portuguese = CultureInfo.GetCultureInfo("pt-BR");
        /// <summary>
        /// Read on every formatting call, so a language switch shows up at the next Build without
        /// rebuilding these cultures.
        /// </summary>
        static CultureInfo Culture => Loc.Pt ? Portuguese : English;

        static readonly Color Gain = Art.Hex("6aff8a");
        static readonly Color Loss = Art.Hex("ff7b82");

        public string Name = "";
        public string Rarity = "";
        public string Slot = "";
        public string Meta = "";
        public string CompactMeta = "";
        public string Restriction = "";
        public string PrimaryLabel = "";
        public string PrimaryValue = "";
        public string PrimaryDelta = "";
        public string Veteran = "";
        public string QualityLabel = "";
        public string PowerName = "";
        public string PowerText = "";
        public string RelicTitle = "";
        public string RelicText = "";
        public string RelicCooldown = "";
        public string RelicAvailability = "";
        public string Status = "";
        public string ValueText = "";
        public string ScoreText = "";
        public string NewPower = "";
        public float Quality = -1f;
        public Color Accent;
        public Color PrimaryDeltaColor;
        public bool Primal;
        public bool Relic;
        public bool Worn;
        public Stat? PrimaryStat;
        public readonly List<Row> Rows = new List<Row>();

        public const string QualityHelp = "Average quality of this item's rolled affixes within their expected ranges. It is not rarity, durability or an effect's chance.";
        public const string GearPowerHelp =
            "The sum of the scores of your eight equipped items. This is an equipment score, not measured damage per second.";
        public const string PrimalHelp =
            "A Primal item has stronger affix values and an extra affix when available. Primal is a modifier, not a separate rarity.";

        /// <summary>
        /// A null item yields an all-default snapshot. The player is tested through its implicit
        /// bool conversion, so with no player the item counts as usable and the comparison, status
        /// and sell-value parts fall to their defaults. Passing compare=false suppresses the
        /// deltas, Lose rows and score text.
        /// </summary>
        public static ItemTooltipData01 Build(Item it, Player p, bool compare = true)
        {
            if (it == null) return new ItemTooltipData01();
            var d = new ItemTooltipData01();
            d.Name = it.name ?? "";
            d.Rarity = Loot.RarityName(it.rarity);
            // An any-class item is named for the viewer's class when a player is given, otherwise
            // for the item's own class.
            d.Slot = Loot.SlotName(it.slot, it.anyClass && p ? p.cls : it.forClass);
            d.Accent = it.Color;
            d.Primal = Loot.IsPrimal(it);
            d.Relic = Loot.IsRelic(it);
            d.Meta = Compose("Item Level {0}", Count(it.ilvl));
            // Only slots ordered up to Boots in the slot enum get the era suffix, so this depends
            // on that enum order.
            if (it.slot <= ItemSlot.Boots) d.Meta = Loc.Raw(Loc.T(d.Meta) + " · " + Loc.T(GearStyle.EraNames[(int)GearStyle.EraOf(it)] + " era"));
            Item worn = p && p.inv != null ? p.inv.Equipped(it.slot) : null;
            // Reference equality: an identical copy in the bag is not treated as the worn item.
            d.Worn = worn == it;
            d.CompactMeta = Loc.Raw(Loc.T(d.Rarity) + " · " + Loc.T(d.Slot) + " · " + Loc.T("Lv. ") + it.ilvl +
                (d.Worn ? " · " + Loc.T("Equipped") : ""));
            bool usable = !p || it.CanUse(p.cls);
            if (!usable) d.Restriction = Compose("Requires {0}", Loc.T(it.forClass.ToString()));
            // A comparison needs a different, usable item in a filled slot of the same kind;
            // otherwise every delta stays empty.
            Item comparison = compare && usable && worn != null && !d.Worn && worn.slot == it.slot ? worn : null;
            int primaryIndex = FindPrimary(it);
            var own = new HashSet<Stat>();
            var changed = new HashSet<Stat>();
            var itemCounts = new Dictionary<Stat, int>();
            // Counts how often each stat occurs, because one item can roll the same stat more than
            // once.
            foreach (var r in it.stats) { own.Add(r.stat); itemCounts.TryGetValue(r.stat, out int c); itemCounts[r.stat] = c + 1; }
            float qualitySum = 0f;
            int qualityCount = 0;

            for (int i = 0; i < it.stats.Count; i++)
            {
                var r = it.stats[i];
                float roll = Loot.RollQuality(it, r);
                // A negative roll means unrated and is left out of the average.
                if (roll >= 0f) { qualitySum += roll; qualityCount++; }
                string delta = "";
                Color deltaColor = Color.white;
                bool deltaIsTotal = false;
                // changed.Add lets only the first row of each stat carry a delta; later duplicates
                // of that stat get none. The comparison uses each item's Get value for the stat.
                // For example, a difference of 0.04 is hidden and 0.05 is shown. DeltaIsTotal is
                // set when either item repeats the stat.
                if (comparison != null && changed.Add(r.stat))
                {
                    float before = comparison.Get(r.stat);
                    float difference = it.Get(r.stat) - before;
                    if (Mathf.Abs(difference) >= 0.05f)
                    {
                        deltaIsTotal = itemCounts[r.stat] > 1 || CountStat(comparison, r.stat) > 1;
                        delta = Delta(r.stat, difference, deltaIsTotal);
                        deltaColor = difference > 0f ? Gain : Loss;
                    }
                }
                // The primary roll goes into the header fields instead of Rows. When FindPrimary
                // returns -1, every roll becomes a Row and PrimaryStat stays null.
                if (i == primaryIndex)
                {
                    d.PrimaryStat = r.stat;
                    d.PrimaryLabel = StatName(r.stat);
                    // Weapon damage is a base value and is shown without a plus sign; other
                    // primary values get one.
                    d.PrimaryValue = (r.stat == Stat.WeaponDamage ? "" : "+") + Numeric(r.stat, r.value);
                    d.PrimaryDelta = delta;
                    d.PrimaryDeltaColor = deltaColor;
                }
                else
                {
                    d.Rows.Add(new Row { Stat = r.stat, Text = Format(r), ShortText = CompactFormat(r),
                        Quality = roll, Delta = delta, DeltaColor = deltaColor, Implicit = r.implicitStat,
                        DeltaIsTotal = deltaIsTotal });
                }
            }
            // At least two rated rolls are needed. For example, rolls of 0.8 and 0.6 average to
            // 0.7 and show "Roll quality: 70%".
            if (qualityCount >= 2)
            {
                d.Quality = qualitySum / qualityCount;
                d.QualityLabel = Compose("Roll quality: {0}%", Mathf.RoundToInt(d.Quality * 100f).ToString(Culture));
            }
            if (comparison != null)
            {
                // Stats on the worn item that this item lacks become Lose rows, one per stat,
                // however many times the worn item repeats it.
                var lost = new HashSet<Stat>();
                foreach (var r in comparison.stats)
                {
                    if (!own.Contains(r.stat) && lost.Add(r.stat))
                    {
                        float before = comparison.Get(r.stat);
                        // Values under 0.05 in size would show as a zero loss, so they are
                        // skipped.
                        if (Mathf.Abs(before) < 0.05f) continue;
                        var lostRoll = new StatRoll { stat = r.stat, value = before, implicitStat = r.implicitStat };
                        // The delta is the negated worn value, so losing 40 Armor shows "-40" in
                        // the Loss colour.
                        d.Rows.Add(new Row { Stat = r.stat, Text = Compose("Lose: {0}", Loc.T(Format(lostRoll))),
                            ShortText = Compose("Lose: {0}", Loc.T(CompactFormat(lostRoll))), Quality = -1f,
                            Delta = Delta(r.stat, -before, false), DeltaColor = Loss, Lost = true,
                            DeltaIsTotal = CountStat(comparison, r.stat) > 1 });
                    }
                }
            }
            // Veteran text appears only on weapons that have kills. Tier 0 shows just the kill
            // count. A tier of 3 adds the tier name with "+6% damage".
            if (it.slot == ItemSlot.Weapon && it.kills > 0)
            {
                int tier = it.VetTier;
                string vetText = Loc.T(Compose("{0} kills", Count(it.kills)));
                if (tier > 0) vetText += " · " + Loc.T(Compose("{0} (+{1}% damage)", Loc.T(Item.VetName[tier]).ToUpperInvariant(),
                    (tier * 2).ToString(Culture)));
                // VetNeed[tier] is the next threshold while tier is below the table length; past
                // the end the weapon shows Maximum.
                if (tier < Item.VetNeed.Length) vetText += " · " + Loc.T(Compose("next at {0}", Count(Item.VetNeed[tier])));
                else vetText += " · " + Loc.T("Maximum");
                d.Veteran = Loc.Raw(vetText);
            }
            if (it.power != Power.None)
            {
                var power = Loot.Def(it.power);
                d.PowerName = power.name ?? "";
                d.PowerText = power.desc ?? "";
                // Only flagged when the player has a codex that lacks this power.
                if (p && p.codex != null && !p.codex.Contains((int)it.power)) d.NewPower = "New power - not in your Codex yet";
                if (d.Relic)
                {
                    // The relic counts as active only when it is worn and its power is the
                    // player's current relic power.
                    bool active = d.Worn && p && Relics.Active(p) == it.power;
                    d.RelicTitle = Compose("Relic skill: {0}", Loc.T(power.skill ?? ""));
                    // The key hint is added only when touch controls are off.
                    if (active && !TouchControls.Active) d.RelicTitle = Loc.Raw(Loc.T(d.RelicTitle) + " [" + Keybinds.Label(GameInput.K.V) + "]");
                    d.RelicText = power.skillDesc ?? "";
                    d.RelicCooldown = Compose("Base cooldown: {0}s", power.skillCd.ToString("0.#", Culture));
                    d.RelicAvailability = active ? "This equipped relic provides your active skill."
                        : d.Worn ? "Select this skill in the inventory." : "Equip this relic to select its active skill.";
                }
            }
            // Equipped wins over In stash, and an item with no player or inventory reads Not
            // equipped.
            d.Status = d.Worn ? "Equipped" : p && p.inv != null && p.inv.stash.Contains(it) ? "In stash" : "Not equipped";
            if (!d.Worn && p && p.inv != null) d.ValueText = Compose("Sell value: {0} gold", Count(p.inv.SalvageValue(it)));
            if (compare && !d.Worn && usable && p && p.inv != null)
            {
                if (worn == null) d.ScoreText = "Empty equipment slot";
                else
                {
                    // For example, a worn score of 200 and an item score of 230 give a difference
                    // of 30, which shows "+15% equipment score vs. equipped". A negative percent
                    // keeps its own minus sign.
                    float wornScore = worn.Score(), itemScore = it.Score(), difference = itemScore - wornScore;
                    // A zero or negative baseline is still comparable; publish
                    // the signed raw gear-score difference rather than hide it.
                    if (wornScore > 0f)
                    {
                        int percent = Mathf.RoundToInt((difference / wornScore) * 100f);
                        d.ScoreText = Compose("{0}% equipment score vs. equipped", (percent >= 0 ? "+" : "") + percent.ToString(Culture));
                    }
                    else d.ScoreText = Compose("{0} equipment score vs. equipped", Signed(difference));
                }
            }
            return d;
        }

        /// <summary>
        /// Prefers the implicit WeaponDamage roll on weapons and the implicit Armor roll elsewhere.
        /// Otherwise it takes the first implicit roll, and returns -1 if there is none.
        /// </summary>
        static int FindPrimary(Item it)
        {
            Stat wanted = it.slot == ItemSlot.Weapon ? Stat.WeaponDamage : Stat.Armor;
            for (int i = 0; i < it.stats.Count; i++) if (it.stats[i].implicitStat && it.stats[i].stat == wanted) return i;
            for (int i = 0; i < it.stats.Count; i++) if (it.stats[i].implicitStat) return i;
            return -1;
        }
        static int CountStat(Item it, Stat stat) { int c = 0; foreach (var r in it.stats) if (r.stat == stat) c++; return c; }
        /// <summary>
        /// The template goes through Loc.T before formatting, so the {0} placeholders must survive
        /// translation. Arguments are then formatted with Culture.
        /// </summary>
        static string Compose(string template, params object[] args) => Loc.Raw(string.Format(Culture, Loc.T(template), args));
        /// <summary>
        /// For example, 12345 becomes "12,345" in en-US and "12.345" in pt-BR.
        /// </summary>
        public static string Count(int value) => value.ToString("N0", Culture);
        /// <summary>
        /// Stats shown with a % suffix. WeaponDamage, MaxHp, Armor, LifeOnHit and HpRegen stay
        /// plain numbers.
        /// </summary>
        static bool Percent(Stat stat) => stat == Stat.DamagePct || stat == Stat.AttackSpeed
            || stat == Stat.CritChance || stat == Stat.CritDamage || stat == Stat.MoveSpeed
            || stat == Stat.Cdr || stat == Stat.EnergyGain || stat == Stat.FireDamage
            || stat == Stat.FrostDamage || stat == Stat.ArcaneDamage || stat == Stat.GoldFind
            || stat == Stat.MagicFind;
        /// <summary>
        /// CritChance and HpRegen keep one decimal, and every other stat is rounded to an integer.
        /// For example, CritChance 2.5 shows "2.5%" in English and "2,5%" in Portuguese, while 12.4
        /// Armor shows "12".
        /// </summary>
        static string Numeric(Stat stat, float value) =>
            (stat == Stat.CritChance || stat == Stat.HpRegen ?
                value.ToString("0.#", Culture) : Mathf.RoundToInt(value).ToString(Culture)) + (Percent(stat) ? "%" : "");
        static string Signed(float value) => (value >= 0f ? "+" : "") + Mathf.RoundToInt(value).ToString(Culture);
        static string Delta(Stat stat, float difference, bool total)
        {
            // Negative values already carry a minus from Numeric, so only zero and positive values
            // get a plus.
            string value = (difference >= 0f ? "+" : "") + Numeric(stat, difference);
            return total ? Loc.Raw(value + " " + Loc.T("total")) : value;
        }
        static string CompactFormat(StatRoll roll) => Loc.Raw((roll.value >= 0f ? "+" : "") + Numeric(roll.stat, roll.value) +
            " " + Loc.T(StatName(roll.stat)));
        /// <summary>
        /// Frost has its own wording. Every other stat uses Loot.Format's text, with the decimal
        /// number of CritChance and HpRegen re-localised afterwards.
        /// </summary>
        public static string Format(StatRoll roll)
        {
            if (roll.stat == Stat.FrostDamage)
                return Compose("+{0}% of damage as Frost (slows)", Mathf.RoundToInt(roll.value).ToString(Culture));
            string baseText = Loot.Format(roll);
            if (roll.stat == Stat.CritChance || roll.stat == Stat.HpRegen)
            {
                // a is the number formatted with the thread's current culture, and b is the same
                // number in Culture. When they differ, for example "2.5" against "2,5", the first
                // match of a in the text is swapped for b. If a is not found, the text is left as
                // it is.
                string a = roll.value.ToString("0.#");
                string b = roll.value.ToString("0.#", Culture);
                if (a != b)
                {
                    int at = baseText.IndexOf(a, System.StringComparison.Ordinal);
                    if (at >= 0) baseText = baseText.Substring(0, at) + b + baseText.Substring(at + a.Length);
                }
            }
            return baseText;
        }
        /// <summary>
        /// Any unlisted stat gets an empty name, which leaves CompactFormat with only the number.
        /// </summary>
        public static string StatName(Stat stat)
        {
            switch (stat)
            {
                case Stat.WeaponDamage: return "Weapon Damage";
                case Stat.DamagePct: return "Damage";
                case Stat.AttackSpeed: return "Attack Speed";
                case Stat.CritChance: return "Critical Chance";
                case Stat.CritDamage: return "Critical Damage";
                case Stat.MaxHp: return "Life";
                case Stat.Armor: return "Armor";
                case Stat.MoveSpeed: return "Movement Speed";
                case Stat.Cdr: return "Cooldown Reduction";
                case Stat.LifeOnHit: return "Life per Hit";
                case Stat.EnergyGain: return "Energy Generation";
                case Stat.HpRegen: return "Life per Second";
                case Stat.FireDamage: return "Fire";
                case Stat.FrostDamage: return "Frost";
                case Stat.ArcaneDamage: return "Arcane";
                case Stat.GoldFind: return "Gold Find";
                case Stat.MagicFind: return "Magic Find";
                default: return "";
            }
        }
        /// <summary>
        /// Help text for each stat; any unlisted stat returns an empty string.
        /// </summary>
        public static string StatHelp(Stat stat)
        {
            switch (stat)
            {
                case Stat.WeaponDamage: return "The weapon's base damage. Skills and damage bonuses use this value; it is not damage per second.";
                case Stat.DamagePct: return "Increases the damage dealt by your attacks and skills.";
                case Stat.AttackSpeed: return "Increases how quickly you can make basic attacks.";
                case Stat.CritChance: return "Increases the chance of a critical hit. Repeated affixes contribute to the same total.";
                case Stat.CritDamage: return "Increases the damage of critical hits.";
                case Stat.MaxHp: return "Adds to your maximum life.";
                case Stat.Armor: return "Adds armor, which reduces incoming damage.";
                case Stat.MoveSpeed: return "Increases your movement speed.";
                case Stat.Cdr: return "Reduces skill recharge time. Relic cooldowns use their own scaling.";
                case Stat.LifeOnHit: return "Restores life when you hit an enemy, at most once every 0.3 seconds.";
                case Stat.EnergyGain: return "Increases the energy you gain.";
                case Stat.HpRegen: return "Restores life over time, measured per second.";
                case Stat.FireDamage: return "Adds Fire damage and applies burning damage over time.";
                case Stat.FrostDamage: return "Adds Frost damage and normally slows enemies by 30% for 1.5 seconds. Freezing requires a separate effect or reaction.";
                case Stat.ArcaneDamage: return "Adds Arcane damage. Hits have a 30% chance to arc to one nearby enemy. This is separate from an item's chain-lightning power.";
                case Stat.GoldFind: return "Increases the gold gained from loot.";
                case Stat.MagicFind: return "Improves loot luck. It does not change a found item's roll quality.";
                default: return "";
            }
        }
    }
}
