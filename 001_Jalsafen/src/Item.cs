using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {

public class Item {
    public string name;
    public string lootId;   // portable identity
    public Slot slot;
    public Rarity rarity;
    public int ilvl;
    public Power power;          // Mythic power (None for normal)
    public PlayerClass forClass; // ignored if anyClass
    public int tier;
    public int appearanceBase;   // transmog base mesh id
    public int kills;            // vetted-gear kill count

    // Vetted gear: kills made with the item notch it up to Blooded / Feared /
    // Dreaded / Mythbreaker (+2% score each).
    public static readonly int[] VetNeed = { 100, 500, 1500, 5000 };
    public static readonly string[] VetName = { "", "Blooded", "Feared", "Dreaded", "Mythbreaker" };
    /// <summary>
    /// Counts the thresholds reached. For example, 1500 kills give tier 3 and 5000 or more give 4.
    /// </summary>
    public int VetTier { get { int t = 0; while(t < VetNeed.Length && kills >= VetNeed[t]) t++; return t; } }
    /// <summary>
    /// Each tier adds 2%, so tier 4 multiplies the score by 1.08.
    /// </summary>
    public float VetBonus => 1f + VetTier * 0.02f;

    public bool anyClass = true; // false = class-locked drop
    public Color dye = Color.white;  // per-item recolor
    public int visualDesign = -1;    // set-piece design (VisualDesigns idx)
    public readonly List<StatRoll> stats = new List<StatRoll>();

    public float Get(Stat s) { float v = 0f; foreach (var r in stats) if (r.stat == s) v += r.value; return v; }
    // Highest elemental damage roll wins.
    public Element ElementOf {
        get { float f = Get(Stat.FireDamage), c = Get(Stat.FrostDamage), a = Get(Stat.ArcaneDamage);
              if (f <= 0 && c <= 0 && a <= 0) return Element.Physical;
              // Ties go to Fire, then Frost. Physical applies only when no elemental roll is above
              // zero.
              if (f >= c && f >= a) return Element.Fire; if (c >= a) return Element.Frost; return Element.Arcane; }
    }

    // Item glow for the loot beacon: mythic power > element > none.
    public Color Glow {
        get {
            // A power's colour takes priority over element. Mythics glow brighter at 1.6.
            if (power != Power.None) return Loot.PowerColor(power) * (rarity == Rarity.Mythic ? 1.6f : 1.1f);
            Element e = ElementOf;
            // Below Magic, and for physical items, there is no glow, shown as black.
            return e != Element.Physical && rarity >= Rarity.Magic
                ? Elements.Color(e) * (rarity >= Rarity.Rare ? 1.2f : 0.7f)
                : Color.black;
        }
    }
    public bool CanUse(PlayerClass c) => anyClass || forClass == c;

    // Item score: weighted stats, plus power, level and relic bonuses,
    // scaled by the vetting bonus.
    public float Score() {
        float s = 0f;
        foreach (var r in stats) s += r.value * Loot.Weight(r.stat);
        // A power adds a flat bonus. A mythic at ilvl 230 adds 80 + 690, plus 120 more if it is a
        // relic.
        if (power != Power.None) s += (rarity == Rarity.Mythic ? 80 : 40) + ilvl * 3 + (Loot.IsRelic(this) ? 120 : 0);
        return s * VetBonus;
    }

    /// <summary>
    /// Relic colour overrides rarity colour.
    /// </summary>
    public Color Color => Loot.IsRelic(this) ? Loot.RelicColor : Loot.RarityColor(rarity);
}
}
