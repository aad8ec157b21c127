using System.Linq;
using UnityEngine;

namespace Jalsafen {
/// <summary>
/// VIP automation: on each pickup sweep, items of the selected rarities and
/// slot types that aren't worth keeping are sold at pickup without ever
/// entering the bag (Inventory.SellUnbagged). The Wardrobe still learns every
/// item before it goes.
/// </summary>
public static class AutoSell {
    /// <summary>Rarities that may be sold automatically. The UI iterates this.</summary>
    public static readonly Rarity[] Rarities = { Rarity.Common, Rarity.Magic, Rarity.Rare, Rarity.Legendary };

    // What the engine will sell automatically: Rarities + slot-type
    // groups + keep-exceptions.
    public const int TypeWeapon  = 1 << 0;
    public const int TypeOffhand = 1 << 1;
    public const int TypeArmor   = 1 << 2;   // helm/chest/legs/boots
    public const int TypeJewelry = 1 << 3;   // ring/amulet
    public const int TypeAll     = TypeWeapon | TypeOffhand | TypeArmor | TypeJewelry;
    // Keep-exceptions (auto saves what still matters to you)
    public const int KeepUpgrades = 1 << 0;
    public const int KeepPerfect  = 1 << 1;
    public const int KeepCodex    = 1 << 2;

    static bool loaded;
    static bool on;
    static int mask;
    static int types;
    static int keep;
    static void Load(){
        if(loaded) return; loaded = true;
        on = false; mask = (1 << (int)Rarity.Common) | (1 << (int)Rarity.Magic);
        types = TypeAll; keep = KeepUpgrades | KeepPerfect | KeepCodex;
        try {
            if(PlayerPrefs.HasKey("ps_auto_on")){
                on = PlayerPrefs.GetInt("ps_auto_on", 0) == 1;
                // Stored masks are clamped to four bits, so rarities above Legendary can never be
                // enabled.
                mask = PlayerPrefs.GetInt("ps_auto_mask", mask) & TypeAll;
                types = PlayerPrefs.GetInt("ps_auto_types", types) & TypeAll;
                keep = PlayerPrefs.GetInt("ps_auto_keep", keep) & (KeepUpgrades | KeepPerfect | KeepCodex);
            } else if(PlayerPrefs.GetInt("ps_autosell", 0) == 1){ // legacy key
                on = true; mask = (1 << (int)Rarity.Common);
            }
        } catch {}
    }
    static void Save(){ try {
        PlayerPrefs.SetInt("ps_auto_on", on?1:0);
        PlayerPrefs.SetInt("ps_auto_mask", mask);
        PlayerPrefs.SetInt("ps_auto_types", types);
        PlayerPrefs.SetInt("ps_auto_keep", keep);
        PlayerPrefs.Save();
    } catch {} }
    /// <summary>
    /// Every accessor loads lazily. Setters write all four keys at once.
    /// </summary>
    public static bool On      { get { Load(); return on; }      set { Load(); on = value; Save(); } }
    /// <summary>
    /// Selling also needs VIP and at least one rarity and one type. Turning the switch on alone is
    /// not enough.
    /// </summary>
    public static bool Active  { get { Load(); return on && Entitlements.Vip && mask != 0 && types != 0; } }
    /// <summary>Bitmask over Rarity values (Common..Legendary).</summary>
    public static int Mask     { get { Load(); return mask; } set { Load(); mask = value & TypeAll; Save(); } }
    public static int Types    { get { Load(); return types; } set { Load(); types = value & TypeAll; Save(); } }
    public static int Keep     { get { Load(); return keep; } set { Load(); keep = value & (KeepUpgrades | KeepPerfect | KeepCodex); Save(); } }
    /// <summary>
    /// Rarities above Legendary are never sold, whatever bits are set.
    /// </summary>
    public static bool Sells(Rarity r){ Load(); return r <= Rarity.Legendary && (mask & (1 << (int)r)) != 0; }
    public static bool Keeps(int flag){ Load(); return (keep & flag) != 0; }
    /// <summary>Slot → type group for the type filter.</summary>
    public static int TypeOf(Slot s){
        switch(s){
            case Slot.Weapon:  return TypeWeapon;
            case Slot.Offhand: return TypeOffhand;
            case Slot.Ring: case Slot.Amulet: return TypeJewelry;
            default: return TypeArmor; // helm/chest/legs/boots
        }
    }

    // session summary: one calm floating line per pickup sweep, plus a count
    /// <summary>Lifetime totals for this run.</summary>
    public static int SessionCount;
    /// <summary>Sum of sell value for all auto-sold items this run.</summary>
    public static int SessionGold;
    /// <summary>
    /// Pending totals for the next Flush. They are grouped into one message per sweep.
    /// </summary>
    static int pendCount, pendGold; static float pendAt; static Item pendBest;

    /// <summary>Would this drop upgrade what the hero currently has in its slot?
    /// Slot-wise score comparison.</summary>
    public static bool IsUpgrade(Player p, Item it){
        var cur = p.inv.Equipped(it.slot);
        // A drop must beat the equipped item by more than 2%. If the equipped item scores 100, a
        // drop needs over 102.
        return it.CanUse(p.cls) && (cur == null || it.Score() > cur.Score()*1.02f);
    }

    /// <summary>The keep-reason for an item (null when it may be auto-sold).</summary>
    public static string KeptBecause(Player p, Item it){
        Load();
        // An empty string is not null, so a null item counts as kept.
        if(it == null) return "";
        // Relics, Primals and anything above Legendary are checked first, so no setting can sell
        // them.
        if(it.rarity > Rarity.Legendary || Loot.IsRelic(it) || Loot.IsPrimal(it)) return "always kept";
        if(!Sells(it.rarity)) return "rarity not selected";
        if((types & TypeOf(it.slot)) == 0) return "type not selected";
        if(Keeps(KeepUpgrades) && IsUpgrade(p, it)) return "an upgrade";
        if(Keeps(KeepPerfect) && Loot.AvgRollQuality(it) >= 0.9f) return "a near-perfect roll";
        if(Keeps(KeepCodex) && it.power != Power.None && !p.codex.Contains((int)it.power)) return "new to the Codex";
        return null;   // auto-sell
    }

    public static bool TrySell(Player p, Item it, string metricCause){
        if(!p || it == null || !Active) return false;       // off / not VIP: touch nothing
        // Runs the full keep check again, so callers cannot skip the filters.
        if(KeptBecause(p, it) != null) return false;
        // The Wardrobe learns the item before it is sold, so its appearance is not lost.
        Wardrobe.Learn(p, it);                              // transmog still learns the roll
        Session.Picked(it, true);
        Telemetry.Record("drop_collected", 1, metricCause, it);
        int v = p.inv.SellUnbagged(it);
        Net.RecordActivityDrop(it, 2, v);
        SessionCount++; SessionGold += v;
        pendCount++; pendGold += v; pendAt = Time.unscaledTime;
        if(pendBest == null || it.rarity > pendBest.rarity) pendBest = it;
        Fx.Glow(p.Pos + Vector3.up*1.2f, Art.Hex("ffd34a"), it.rarity >= Rarity.Rare ? 8 : 5, 0.30f, 0.9f, 0.12f, 1.2f);
        return true;
    }

    /// <summary>
    /// Counts a sale whose value is decided elsewhere. The counters saturate at int.MaxValue
    /// instead of wrapping around.
    /// </summary>
    public static void RecordCanonicalSale(Player p, Item it, int value){
        if(!p || it == null || value <= 0) return;
        SessionCount = SessionCount == int.MaxValue ? SessionCount : SessionCount + 1;
        SessionGold = (int)System.Math.Min((long)int.MaxValue, (long)SessionGold + value);
        pendCount = pendCount == int.MaxValue ? pendCount : pendCount + 1;
        pendGold = (int)System.Math.Min((long)int.MaxValue, (long)pendGold + value);
        pendAt = Time.unscaledTime;
        if(pendBest == null || it.rarity > pendBest.rarity) pendBest = it;
        Fx.Glow(p.Pos + Vector3.up*1.2f, Art.Hex("ffd34a"), it.rarity >= Rarity.Rare ? 8 : 5,
            0.30f, 0.9f, 0.12f, 1.2f);
    }

    public static void Flush(){
        // Waits until 0.3 s have passed since the last sale. A burst of pickups then produces one
        // summary.
        if(pendCount == 0 || Time.unscaledTime - pendAt < 0.30f) return;
        var p = Player.I;
        if(p){
            string msg = "+" + Hud.GroupedCount(pendGold) + " gold";
            // A single sale shows only the gold amount. Several sales add the count.
            Hud.Float(p.Pos + Vector3.up*2.2f, pendCount == 1 ? msg : msg + "  ("+pendCount+" sold)", Art.Hex("ffd34a"), 0.85f);
            if(pendCount == 1 && pendBest != null)
                Hud.Log("Auto-sold [" + pendBest.name + "] for " + Hud.GroupedCount(pendGold) + " gold", pendBest.Color);
            else Hud.Log("Auto-sold " + pendCount + " items for " + Hud.GroupedCount(pendGold) + " gold", Art.Hex("ffd34a"));
            Sfx.Play("gold", 0.55f, 0.10f);
        }
        // Pending totals reset even when there is no player, so they do not carry over.
        pendCount = 0; pendGold = 0; pendBest = null;
    }
}
}
