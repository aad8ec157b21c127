using System.Linq;
using UnityEngine;

namespace Jalsafen {
/// <summary>
/// Elysium's identity, layered over the shared loot math without forking it:
/// the place something was killed decides a small name prefix, the cycle
/// decides what some drops yield, and per-cycle caps limit the region's
/// special rewards.
/// </summary>
public static class ElyLoot {
    /// <summary>
    /// Live-tunable values; the last two arguments appear to be the allowed range.
    /// </summary>
    public static float Luck       => LiveConfig.F("ely.luck", 1.3f, 1f, 1.6f);
    public static float NightLuck  => LiveConfig.F("ely.nightluck", 1f, 1f, 1.3f);
    static float AbsLeg1     => LiveConfig.F("ely.abs.leg1", 0.05f, 0f, 0.25f);
    static float AbsLeg2     => LiveConfig.F("ely.abs.leg2", 0.06f, 0f, 0.25f);
    static float AbsLeg3     => LiveConfig.F("ely.abs.leg3", 0.08f, 0f, 0.25f);
    static float AbsMythic   => LiveConfig.F("ely.abs.mythic", 0.02f, 0f, 0.06f);
    static float ColossusMythic => LiveConfig.F("ely.colossusMythic", 0.12f, 0f, 0.3f);
    static float DeepColossus   => LiveConfig.F("ely.deepColossus", 0.04f, 0f, 0.1f);
    /// <summary>
    /// Read as a float and rounded to a count. The default of 1 allows one royal chest per cycle.
    /// </summary>
    static int   Royal       => Mathf.RoundToInt(LiveConfig.F("ely.royal", 1f, 0f, 2f));
    static float AltarLeg    => LiveConfig.F("ely.altarLeg", 0.05f, 0f, 0.1f);
    static int   AltarCap    => Mathf.RoundToInt(LiveConfig.F("ely.altarCap", 3f, 0f, 5f));

    static bool Here => World.Map == MapId.Elysium;
    static bool noPrefix;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Boot(){ ElyRule.UnturnedItem = Unturned; }

    /// <summary>Which place a world point belongs to, -1 outside the map.
    /// A named zone answers by name; open walkable ground goes to the
    /// nearest zone centre.</summary>
    public static int AreaAt(Vector3 p){
        // Returns -1 for non-finite points and for safe zones, before any zone lookup.
        if(!Here || LiveConfig.Off("ely") || !float.IsFinite(p.x) || !float.IsFinite(p.y) || !float.IsFinite(p.z) || World.InSafeZone(p)) return -1;
        var z = World.ZoneAt(p);
        if(z != null) return ElyLootMath.AreaOfZone(z.name);
        // Open ground outside the map bounds or not walkable belongs to no area.
        if(Mathf.Abs(p.x) > World.Half || Mathf.Abs(p.z) > World.Half || !World.Walkable(p)) return -1;
        int best = 0; float bestD = float.MaxValue;
        var o = MapLayout.ElyZones;
        for(int i = 0; i < o.Length; i++){
            float dx = p.x - o[i].x, dz = p.z - o[i].z;
            // Compares squared distances, which is enough to find the nearest centre.
            float ds = dx*dx + dz*dz; if(ds < bestD){ bestD = ds; best = i; }
        }
        return best;
    }

    public static bool TryAffinity(int area, out Power power){
        power = Power.None;
        // Only areas 0 to 7 match the rows of Affinity. The chance is 25%, and then one of the
        // row's two powers is picked evenly.
        if(!Here || LiveConfig.Off("ely") || area < 0 || area > 7 || Random.value >= 0.25f) return false;
        power = Affinity[area, Random.Range(0, 2)]; return true;
    }

    public static string Prefix(int area, bool night) => ElyLootMath.Prefix(area, night);

    // Prefixes a normal item's name with the place (and hour) it dropped in
    public static void ApplyName(Item item, int area, Vector3 at){
        if(noPrefix || !Here || LiveConfig.Off("ely") || area < 0) return;
        // Only normal items of ilvl 225 or more get a prefix. Mythics keep their own names.
        if(item == null || item.power != Power.None || item.ilvl < 225 || string.IsNullOrEmpty(item.name)) return;
        // Skips names that already carry the prefix, so applying it twice cannot stack it.
        var pre = ElyLootMath.Prefix(area, ElyRule.On && ElyClock.Night(at)); if(pre == null || item.name.StartsWith(pre + " ", System.StringComparison.Ordinal)) return;
        item.name = pre + " " + item.name;
    }

    // The last death: its frame, spot and whether it fell at night. A drop
    // counts as a night drop only in that same frame and on that same spot.
    static int deathFrame = -1; static Vector3 deathPos; static bool deathNight;
    public static void NoteDeath(Enemy e){ if(!e) return; deathFrame = Time.frameCount; deathPos = e.Pos; deathNight = ElyRule.NightAtDeath(e); }
    public static bool NightDropAt(Vector3 pos){
        if(deathFrame != Time.frameCount || !deathNight || !ElyRule.On) return false;
        float dx = pos.x - deathPos.x, dz = pos.z - deathPos.z;
        // The drop must come from the same frame and lie within 0.1 units horizontally, since 0.1
        // squared is 0.01.
        return dx*dx + dz*dz < 0.01f;
    }

    // Absolution altars: the embers decide the tier; gold and items by tier,
    // and at the top tier a chance at a night mythic
    public static void Absolution(Vector3 pos, int level, int embers){
        // With the default thresholds, 50 embers give tier 1, 180 give tier 2 and 360 give tier 3.
        // Fewer than 50 give nothing.
        int tier = ElyLootMath.Tier(embers, (int)LiveConfig.F("ely.ember.t1", 50f, 20f, 100f), (int)LiveConfig.F("ely.ember.t2", 180f, 100f, 300f), (int)LiveConfig.F("ely.ember.t3", 360f, 200f, 600f)); if(tier <= 0) return;
        int ilvl = ElyLootMath.AbsLevel(level);
        PalePillar(pos, tier);
        // The drop runs inside the absolution activity scope keyed by cycle.
        using(Net.ActivityLootScope("absolution", ElyClock.Cycle)) { Loot.DropFrom(pos, ilvl, 6, absTier: tier); }
    }
    public static void AbsolutionContents(Vector3 pos, int level, int ilvl, int tier, float mf,
        string cause){
        for(int g = 0, n = ElyLootMath.GoldPiles(tier); g < n; g++) LootDrop.SpawnGold(pos, Loot.GoldAmount(level, 6, 10), cause);
        // 0 means Magic, 1 Rare and 2 Legendary. With leg1 0.05, rolls below 0.05 give Legendary
        // and rolls below 0.55 give Rare.
        int first = ElyLootMath.FirstItemRarity(Random.value, AbsLeg1);
        LootDrop.SpawnItem(pos, Loot.GenerateAt(pos, ilvl + 1, first == 2 ? Rarity.Legendary : first == 1 ? Rarity.Rare : Rarity.Magic), cause: cause);
        if(tier >= 2) LootDrop.SpawnItem(pos, Loot.GenerateAt(pos, ilvl + 1, Random.value < AbsLeg2 ? Rarity.Legendary : Rarity.Rare), cause: cause);
        if(tier >= 3){
            LootDrop.SpawnItem(pos, Loot.GenerateAt(pos, ilvl + 1, Random.value < AbsLeg3 ? Rarity.Legendary : Rarity.Rare), cause: cause);
            // The mythic is placed 1.2 units forward so it does not stack on the other drops.
            if(Random.value < AbsMythic * Loot.MythicMul) LootDrop.SpawnItem(pos + Vector3.forward*1.2f, Loot.Mythic(NightMythic(), ilvl), cause: cause);
        }
        Loot.MaybeRelic(pos, ilvl, 0.0015f, cause);
    }
    static readonly Color Pale = Art.Hex("fff4d6"), Aqua = Art.Hex("9fe0d8");
    static void PalePillar(Vector3 pos, int tier){
        if(ElyRule.Quiet) return; pos.y = 0;
        // Draws at least 4 glows even at a low effects scale. Tier 3 at full scale gives 15.
        int n = Mathf.Max(4, Mathf.RoundToInt((6 + tier*3) * MobilePerf.FxScale));
        for(int i = 0; i < n; i++) Fx.Glow(pos + Vector3.up*(0.4f + i*0.55f), i % 3 == 0 ? Aqua : Pale, 1, 0.12f, 0.8f, 0.14f + tier*0.02f, 1.1f);
        ImpactFlash.Spawn(pos + Vector3.up*1.2f, Pale, 1.2f + tier*0.3f);
        RingWave.Spawn(pos, Pale, 2.2f + tier*0.4f, 0.5f, 0.2f, 0.3f);
        Sfx.PlayAt("legendary", pos, 0.5f, 0.08f);
    }

    // Unturned: one unprefixed drop, named "Unturned" instead
    public static void Unturned(Vector3 pos, int level){
        if(!Here || Net.SharedLootScopeRequired) return;
        var p = Player.I; if(!p || p.ghost) return;
        // noPrefix stops ApplyName during this generation. The finally block clears it even if
        // generation throws.
        noPrefix = true; Item it; try { it = Loot.GenerateAt(pos, level + 1, Loot.RollRarity(p.MagicFind, Rarity.Rare, 20)); }
        finally { noPrefix = false; }
        // The place prefix is swapped for the fixed word "Unturned". Mythics are left as they are.
        if(it.power == Power.None && !string.IsNullOrEmpty(it.name) && !it.name.StartsWith("Unturned ", System.StringComparison.Ordinal)) it.name = "Unturned " + it.name;
        LootDrop.SpawnItem(pos, it, cause: "unturned");
    }

    /// <summary>One drop of at least Rare quality for the local hero, only in
    /// Elysium and never inside a shared loot scope.</summary>
    public static void RareFloor(Vector3 pos, int ilvl, string cause){
        if(!Here || Net.SharedLootScopeRequired) return;
        var p = Player.I; if(!p || p.ghost) return;
        LootDrop.SpawnItem(pos, Loot.GenerateAt(pos, ilvl, Loot.RollRarity(p.MagicFind, Rarity.Rare, 20)), cause: cause);
    }

    // One of the night pool's mythic powers
    public static Power NightMythic(){ return nightPool[ElyLootMath.NightPick(Random.value)]; }

    /// <summary>A rare's mythic: the Turning Gate stays only when its killer
    /// fell at night; otherwise it becomes a night-pool mythic. Any other
    /// mythic passes through untouched.</summary>
    public static Power RareMythic(Enemy e, Power mythic){
        if(mythic != Power.RelicTurningGate) return mythic;
        // A death noted this frame at this spot decides night. Any other case asks ElyRule, and a
        // null enemy counts as day.
        var night = e && ((deathFrame == Time.frameCount && (e.Pos - deathPos).sqrMagnitude < 0.01f)
            ? deathNight : ElyRule.NightAtDeath(e));
        return night ? mythic : NightMythic();
    }
    public static void Colossus(Vector3 pos, int level, bool nightWake, bool feeder, bool shared){
        var p = Player.I; if(!p || p.ghost || shared || !Here) return;
        float mf = p.MagicFind;
        if(Random.value < ElyLootMath.ColossusMythicChance(ColossusMythic, mf, Loot.MythicMul)) LootDrop.SpawnItem(pos + Vector3.right*2f, Loot.Mythic(ColossusPower(nightWake), level + 2), cause: "halcyon");
        // A second mythic is possible only on a night wake during an ember moon. The chance is
        // capped at 1.
        if(nightWake && ElyClock.EmberMoon && Random.value < Mathf.Min(1f, DeepColossus * Loot.MythicMul)) LootDrop.SpawnItem(pos - Vector3.right*2f, Loot.Mythic(ColossusPower(true), level + 2), cause: "halcyon_moon");
        if(nightWake) LootDrop.SpawnItem(pos + Vector3.forward*2f, Loot.GenerateAt(pos, level + 2, Loot.RollRarity(mf, Rarity.Rare, 20)), cause: "halcyon_night");
        if(feeder) LootDrop.SpawnItem(pos - Vector3.forward*2f, Loot.GenerateAt(pos, level + 2, Loot.RollRarity(mf, Rarity.Rare, 20)), cause: "vigil_share");
    }
    static Power ColossusPower(bool nightWake)
        => ElyLootMath.ColossusPick(nightWake, Random.value) == 99 ? Power.BothHoursLantern : Power.DawnwardHalo;

    // Per-cycle caps for the local hero: royal chests, altar champions and
    // the tally bounty. They reset when the cycle or the hero changes.
    static int capCycle = int.MinValue; static Player capHero; static int royalTaken, altarTaken, tallyTaken;
    static void CapReset(){
        int cy = ElyClock.Cycle; var hero = Player.I;
        if(cy == capCycle && hero == capHero) return;
        capCycle = cy; capHero = hero; royalTaken = altarTaken = tallyTaken = 0;
    }
    public static bool TakeRoyal(){ CapReset(); if(royalTaken >= Royal) return false; royalTaken++; return true; }
    public static void Chest(Vector3 pos, int level, bool wantRoyal){
        if(!Here) return;
        // A royal charge is used only when one is wanted. Without one the chest drops at 3 instead
        // of 4.
        Loot.DropFrom(pos, level, wantRoyal && TakeRoyal() ? 4 : 3);
    }
    public static bool TakeAltar(){ CapReset(); if(altarTaken >= AltarCap) return false; altarTaken++; return true; }
    public static void AltarChampion(Vector3 pos, int level){
        if(!Here || Net.SharedLootScopeRequired) return;
        Loot.DropFrom(pos, level, 1); LootDrop.SpawnItem(pos, Loot.GenerateAt(pos, level + 1, Random.value < AltarLeg ? Rarity.Legendary : Rarity.Rare), cause: "altar");
    }

    // Named Bounty: one rare-or-better floor per cycle.
    public static void TallyBounty(Vector3 pos, int level){
        if(!Here) return;
        // Allowed once per cycle. The count is taken before RareFloor runs, so it is used even if
        // RareFloor returns early.
        CapReset(); if(tallyTaken >= 1) return; tallyTaken++;
        RareFloor(pos, level + 1, "tally");
    }
    // Epitaph pay by the count read: 8 → 3 gold piles, 16 → a drop,
    // 28 → a bigger drop
    public static void Epitaphs(Vector3 pos, int level, int read){
        if(!Here) return;
        // Pays only at exactly 8, 16 or 28. Any other count pays nothing.
        if(read == 8) for(int i = 0; i < 3; i++) LootDrop.SpawnGold(pos, Loot.GoldAmount(level, 6, 10), "epitaph");
        else if(read == 16) Loot.DropFrom(pos, level, 3);
        else if(read == 28) Loot.DropFrom(pos, level, 4);
    }

    /// <summary>
    /// Row index is the area from AreaOfZone, 0 to 7. Each row has two powers.
    /// </summary>
    static readonly Power[,] Affinity = {   // one row per area
        { Power.Windwalker, Power.Perfectionist }, { Power.Skaterunners, Power.AlchemistsCharm },
        { Power.Executioner, Power.Earthbreaker }, { Power.VanguardPhial, Power.Stylebound },
        { Power.Eclipse, Power.Perfectionist }, { Power.Ember, Power.Executioner },
        { Power.Ember, Power.Stylebound }, { Power.Eclipse, Power.Ember } };
    /// <summary>
    /// NightPick indexes this array from 0 to 4, so it must keep five entries.
    /// </summary>
    static readonly Power[] nightPool = { Power.PruningShears, Power.GlasshuskMantle, Power.BrimstoneCovenant, Power.StillwaterStep, Power.PenumbraRing };
}

/// <summary>Pure formulas; the wrapper wires them to the world.</summary>
public static class ElyLootMath {
    public static int Tier(int embers, int t1, int t2, int t3) => embers < t1 ? 0 : embers < t2 ? 1 : embers < t3 ? 2 : 3;
    /// <summary>
    /// Three gold piles per tier, capped at 9 for tier 3 and above.
    /// </summary>
    public static int GoldPiles(int tier) => tier <= 0 ? 0 : Mathf.Min(3, tier) * 3;
    public static int Items(int tier) => tier <= 0 ? 0 : Mathf.Min(3, tier);
    public static int AbsLevel(int heroLevel) => Mathf.Clamp(heroLevel, 225, 247);
    /// <summary>
    /// Legendary below leg1, Rare for the next 0.50, Magic otherwise.
    /// </summary>
    public static int FirstItemRarity(float roll, float leg1) => roll < leg1 ? 2 : roll < leg1 + 0.50f ? 1 : 0;
    /// <summary>
    /// Adds 0.15 and caps at 1. For example, 0.5 late with 1.3 luck gives 0.8.
    /// </summary>
    public static float RareLegend(float late, float luck){ float c = late * luck + 0.15f; return c > 1 ? 1 : c; }
    public static float RareMythic(float late, float mythicMul, float regionMul) => (late < 1f ? late * 0.7f : 1f) * mythicMul * regionMul;
    /// <summary>
    /// Clamped to the range 0 to 1. A key of 0.12 with mf 100 and mul 1 gives 0.14.
    /// </summary>
    public static float ColossusMythicChance(float key, float mf, float mythicMul){ float c = (key + mf * 0.0002f) * mythicMul; return c > 1 ? 1 : c < 0 ? 0 : c; }
    /// <summary>
    /// A night wake gives 99 three times in four, and a day wake gives 99 one time in four.
    /// </summary>
    public static int ColossusPick(bool nightWake, float roll) => nightWake == (roll < 0.75f) ? 99 : 98;   // 99L, 98M
    /// <summary>
    /// The clamp keeps a roll of 1.0 at index 4.
    /// </summary>
    public static int NightPick(float roll) => Mathf.Clamp((int)(roll * 5f), 0, 4);
    public static int BrideMythic(bool nightFace, float roll) => nightFace ? 97 : 92 + NightPick(roll);
    /// <summary>Area index of a named zone, -1 for any other name.</summary>
    public static int AreaOfZone(string name) => name switch {
        "The Asphodel Meadows" => 0, "The Mirror Shallows" => 1, "The Unclaimed Blades" => 2,
        "The Lotus Garden" => 3, "The Lattice of Halos" => 4, "The Unlatched Door" => 5,
        "The Brink of Morning" => 6, "The Dais of First Light" => 7, _ => -1 };
    // The eight places' prefixes: by day, then by night
    static readonly string[] dayPrefix = { "Asphodel-white", "Mirror-clear", "Unclaimed",
        "Lotus-still", "Haloed", "Threshold-worn", "Morning-gilt", "Noonlit" };
    static readonly string[] nightPrefix = { "Ash-sown", "Blood-mirrored", "Grave-risen",
        "Crimson-crowned", "Fallen-halo", "Night-opened", "Hellmouth", "Sunless" };
    /// <summary>The day or night prefix of an area; null outside the eight.</summary>
    public static string Prefix(int area, bool night) =>
        area < 0 || area >= dayPrefix.Length ? null : (night ? nightPrefix[area] : dayPrefix[area]);
}
}
