/*
 * Holds the fixed catalogue of companion elementals and the static rules around them. Ownership is
 * packed per species into Player.pets, which Stars, Owned and Shiny read. The active species, its
 * stars and its shiny flag feed Power and PerkValue; ApplyStats folds that value into player stats
 * and PerkText turns it into display text. NetCode packs the same state into one int for the
 * follower and the network, and Decode unpacks it. Tick keeps the local follower in step and runs
 * a countdown that spawns wild ones; OnWildKilled rolls the taming chance, and Grant adds a new
 * pet, a star or shine, or pays gold.
 */
using System; using System.Collections.Generic; using UnityEngine;
namespace Jalsafen {
/// <summary>
/// Static description of one species; the entry's position in All is the index used by Player.pets,
/// Player.activePet and the network code.
/// </summary>
public class PetDef {
  public string model, name, ability, blurb, shot;
  /// <summary>
  /// Used directly as an index into RarityName, RarityColor, RarityMul and SpawnWeight, so it must
  /// stay within 0 to 3.
  /// </summary>
  public int rarity; // 0 common,1 rare,2 epic,3 legendary
  public Element el; public PetPerk perk; public Color glow;
  /// <summary>
  /// home lists the maps where PickSpecies may choose this species; an empty array means it never
  /// spawns wild. discord marks the entry found by EchoIndex, and Grant words it differently and
  /// always makes it active.
  /// </summary>
  public MapId[] home; public bool discord;
}

// ELEMENTALS — companions that level with their owner.
// One per owner (switch freely). Each casts its own bolt at foes and grants
// a personality perk. Wild ones spawn in the world and must be weakened and
// tamed. Duplicates upgrade up to 5 stars.
public static class Pets {
  public static readonly string[] RarityName = {"Common","Rare","Epic","Legendary"};
  public static readonly Color[] RarityColor = { Art.Hex("d8d0c0"), Art.Hex("6f9bff"), Art.Hex("c07aff"), Art.Hex("ffb43a") };
  /// <summary>
  /// Scales perk strength by rarity in Power, so a legendary at one star is 2.3 times as strong as
  /// a common.
  /// </summary>
  static readonly float[] RarityMul = { 1f, 1.35f, 1.75f, 2.3f };
  /// <summary>
  /// Relative spawn weights: on a map housing one common and one legendary, the common is picked 50
  /// of 54 times, about 92.6%.
  /// </summary>
  static readonly float[] SpawnWeight = { 50f, 26f, 12f, 4f };
  /// <summary>
  /// Stars masks with 0xF, so the stored count can run to 15, but Grant never raises it past this
  /// cap.
  /// </summary>
  public const int MaxStars = 5; // stars live in the low 4 bits of Player.pets, bit 4 marks shiny
  /// <summary>
  /// OnWildKilled adds 2.5% per consecutive miss and caps at 60%, reached after 20 misses (0.10 +
  /// 20 × 0.025).
  /// </summary>
  public const float BaseChance = 0.10f;
  /// <summary>
  /// When set, every wild kill goes straight to the taming spawn, whatever the roll.
  /// </summary>
  public static bool QaForceTame;

  /// <summary>
  /// Order is significant: reordering or inserting would change which species each existing pets
  /// slot and activePet refer to. NetCode stores index+1 in 6 bits, so at most 63 entries fit.
  /// </summary>
  public static readonly PetDef[] All = {
    new PetDef{model="grass", shot="poison", name="Grass Elemental", rarity=0, el=Element.Poison, perk=PetPerk.Regen, glow=Art.Hex("8adf4a"),
      ability="Thorn Shot: poisons for 3s", blurb="A sleepy meadow sprout. Heals you a little every second.",
      home=new[]{MapId.LumenVale,MapId.SunkenMire,MapId.GloomrootHollow,MapId.PetalfallShrines,MapId.ThornheartJungle,MapId.TidewreckShoals}},
    new PetDef{model="stone", shot="daze", name="Stone Elemental", rarity=0, el=Element.Physical, perk=PetPerk.Armor, glow=Art.Hex("c8b89a"),
      ability="Pebble: knocks back and dazes", blurb="Stubborn as a boulder. Makes you tougher.",
      home=new[]{MapId.LumenVale,MapId.Frostfang,MapId.StormspireHeights,MapId.SleepingGiants,MapId.SandsOfAeon,MapId.WyrmspinePeaks,MapId.AurumSanctum}},
    new PetDef{model="water", shot="soak", name="Water Elemental", rarity=1, el=Element.Water, perk=PetPerk.Speed, glow=Art.Hex("3ac8ff"),
      ability="Bubble: soaks and slows", blurb="Always splashing about. You run faster with it.",
      home=new[]{MapId.Frostfang,MapId.SunkenMire,MapId.PetalfallShrines,MapId.TidewreckShoals,MapId.ThornheartJungle,MapId.StarweaveObservatory}},
    new PetDef{model="fire", shot="burn", name="Fire Elemental", rarity=1, el=Element.Fire, perk=PetPerk.Damage, glow=Art.Hex("ff8a2a"),
      ability="Ember: sets foes ablaze", blurb="A little flame with a big temper. Your hits land harder.",
      home=new[]{MapId.Emberfall,MapId.HellforgeBastion,MapId.SandsOfAeon,MapId.MidnightCarnival,MapId.WyrmspinePeaks}},
    new PetDef{model="skeleton", shot="pierce", name="Skeleton Elemental", rarity=1, el=Element.Physical, perk=PetPerk.Crit, glow=Art.Hex("e8e4d0"),
      ability="Bone Shard: pierces through 3 foes", blurb="Rattles when it laughs. Sharpens your critical strikes.",
      home=new[]{MapId.HollowcrownNecropolis,MapId.GloomrootHollow,MapId.ShatteredRift,MapId.MidnightCarnival,MapId.SleepingGiants,MapId.Emberfall,MapId.TidewreckShoals}},
    new PetDef{model="tnt", shot="bomb", name="TNT Elemental", rarity=2, el=Element.Fire, perk=PetPerk.Haste, glow=Art.Hex("ff4a3a"),
      ability="Blast: lobs a bomb that explodes in an area", blurb="Do not shake. Your skills come back faster.",
      home=new[]{MapId.StormspireHeights,MapId.AurumSanctum,MapId.MidnightCarnival,MapId.HellforgeBastion,MapId.StarfallWastes}},
    new PetDef{model="evil", shot="chain", name="Evil Elemental", rarity=2, el=Element.Arcane, perk=PetPerk.Leech, glow=Art.Hex("c050ff"),
      ability="Hex Bolt: arcs to 2 more foes", blurb="Grins at nothing in particular. Your hits drain life.",
      home=new[]{MapId.ShatteredRift,MapId.HollowcrownNecropolis,MapId.StarfallWastes,MapId.StarweaveObservatory,MapId.FallenHeaven}},
    new PetDef{model="good", shot="holy", name="Good Elemental", rarity=3, el=Element.Arcane, perk=PetPerk.Life, glow=Art.Hex("ffe08a"),
      ability="Halo: holy bolts, and a healing pulse every 10s", blurb="Radiant and kind. More life, and it mends you in a fight.",
      home=new[]{MapId.AurumSanctum,MapId.StarweaveObservatory,MapId.FallenHeaven,MapId.PetalfallShrines,MapId.LumenVale}},
    new PetDef{model="plains", shot="clod", name="Plains Elemental", rarity=0, el=Element.Physical, perk=PetPerk.Gold, glow=Art.Hex("9ad85a"),
      ability="Dirt Clod: knocks foes back", blurb="A patch of meadow with feet. Sniffs out extra gold.",
      home=new[]{MapId.LumenVale,MapId.PetalfallShrines,MapId.AurumSanctum,MapId.SleepingGiants}},
    new PetDef{model="swamp", shot="bog", name="Swamp Elemental", rarity=0, el=Element.Poison, perk=PetPerk.Armor, glow=Art.Hex("8aa83a"),
      ability="Bog Glob: poisons and slows", blurb="Squelches with every hop. Its muck hardens your guard.",
      home=new[]{MapId.SunkenMire,MapId.GloomrootHollow,MapId.TidewreckShoals,MapId.HollowcrownNecropolis}},
    new PetDef{model="desert", shot="sand", name="Desert Elemental", rarity=0, el=Element.Physical, perk=PetPerk.Magic, glow=Art.Hex("f0d890"),
      ability="Sand Blast: slows and pushes", blurb="Keeps a cactus for a hat. Finds better loot.",
      home=new[]{MapId.SandsOfAeon,MapId.StarfallWastes,MapId.Emberfall,MapId.AurumSanctum}},
    new PetDef{model="mushroom", shot="spore", name="Mushroom Elemental", rarity=1, el=Element.Poison, perk=PetPerk.Regen, glow=Art.Hex("ff5a4a"),
      ability="Spore Puff: a poison cloud that hits a small area", blurb="Spotted cap, sleepy eyes. Mends you a little every second.",
      home=new[]{MapId.GloomrootHollow,MapId.SunkenMire,MapId.ThornheartJungle,MapId.MidnightCarnival}},
    new PetDef{model="savanna", shot="burn", name="Savanna Elemental", rarity=1, el=Element.Fire, perk=PetPerk.CritDmg, glow=Art.Hex("e8843a"),
      ability="Sunflare: sets foes ablaze", blurb="Baked by the dry sun. Your critical hits bite deeper.",
      home=new[]{MapId.SandsOfAeon,MapId.Emberfall,MapId.HellforgeBastion,MapId.StormspireHeights}},
    new PetDef{model="snow", shot="frost", name="Snow Elemental", rarity=1, el=Element.Frost, perk=PetPerk.Haste, glow=Art.Hex("bfe8ff"),
      ability="Frost Shard: chills, freezes soaked foes", blurb="Never melts, never hurries. Your skills come back faster.",
      home=new[]{MapId.Frostfang,MapId.WyrmspinePeaks,MapId.StormspireHeights,MapId.StarweaveObservatory,MapId.FallenHeaven}},
    new PetDef{model="jungle", shot="root", name="Jungle Elemental", rarity=2, el=Element.Poison, perk=PetPerk.Damage, glow=Art.Hex("5ac85a"),
      ability="Vine Lash: roots foes in place", blurb="Swings in from the canopy. Your hits land harder.",
      home=new[]{MapId.ThornheartJungle,MapId.PetalfallShrines,MapId.TidewreckShoals,MapId.ShatteredRift}},
    new PetDef{model="lush", shot="berry", name="Lush Elemental", rarity=2, el=Element.Water, perk=PetPerk.Life, glow=Art.Hex("ff7ac8"),
      ability="Glow Berry: each hit heals you a little", blurb="Blooms in the dark. More life, and it keeps you topped up.",
      home=new[]{MapId.ThornheartJungle,MapId.StarweaveObservatory,MapId.ShatteredRift,MapId.FallenHeaven}},
    // ── the community elemental ──
    new PetDef{model="echo", shot="chain", name="Echo Elemental", rarity=3, el=Element.Arcane, perk=PetPerk.Xp, glow=Art.Hex("7c86ff"),
      ability="Echo Pulse: a sound wave that bounces to 2 more foes",
      blurb="Born from the voices of the DrariRa community. You learn faster with it.",
      home=new MapId[0], discord=true },
    new PetDef{model="prism", shot="prism", name="Prism Elemental", rarity=3, el=Element.Arcane, perk=PetPerk.CritDmg, glow=Art.Hex("c890ff"),
      ability="Refraction: a beam that pierces and splits to a second foe",
      blurb="A shard of the crystal that names this world, awake and curious. Your critical hits bite deeper.",
      home=new[]{MapId.ShatteredRift,MapId.Mirrormere,MapId.StarweaveObservatory,MapId.FallenHeaven,MapId.LodestarReaches,MapId.Elysium}},
    new PetDef{model="storm", shot="storm", name="Storm Elemental", rarity=2, el=Element.Arcane, perk=PetPerk.Speed, glow=Art.Hex("ffe14a"),
      ability="Thunderclap: lightning that stuns and arcs to 2 more foes",
      blurb="A grumpy little cloud riding its own bolt. You run faster with it.",
      home=new[]{MapId.StormspireHeights,MapId.WyrmspinePeaks,MapId.StarfallWastes,MapId.TidewreckShoals,MapId.LodestarReaches}},
    new PetDef{model="amber", shot="amber", name="Amber Elemental", rarity=1, el=Element.Poison, perk=PetPerk.Armor, glow=Art.Hex("ffc84a"),
      ability="Resin Glob: sticks foes in place, then slows them",
      blurb="Honey and resin with an old bug asleep inside. Its sticky shell hardens your guard.",
      home=new[]{MapId.Amberhold,MapId.PetalfallShrines,MapId.ThornheartJungle}},
    new PetDef{model="hourglass", shot="time", name="Hourglass Elemental", rarity=2, el=Element.Physical, perk=PetPerk.Haste, glow=Art.Hex("ffd27a"),
      ability="Stopped Moment: freezes a foe in time, then slows it",
      blurb="Flips itself over when you pet it. Your skills come back faster.",
      home=new[]{MapId.SandsOfAeon,MapId.MidnightCarnival,MapId.HollowcrownNecropolis,MapId.AurumSanctum,MapId.Elysium}}
  };

  /// <summary>
  /// Linear search for the first entry flagged discord; returns -1 if none is flagged.
  /// </summary>
  public static int EchoIndex { get { for (int i = 0; i < All.Length; i++) if (All[i].discord) return i; return -1; } }

  public static int Count => All.Length;

  /// <summary>
  /// spawnT is the seconds left before the next wild spawn attempt. Being static, it is shared by
  /// every call regardless of player. qaFast, once set, keeps it at 12 seconds or less.
  /// </summary>
  static float spawnT = 75f; static bool qaFast;
  /// <summary>
  /// Returns 0 for a missing or destroyed player (Unity's bool check), a null pets array or an
  /// out-of-range index. Otherwise it returns the low 4 bits, so any stored value above zero counts
  /// as owned.
  /// </summary>
  public static int Stars(Player p, int i) { return p && p.pets != null && i >= 0 && i < p.pets.Length ? (p.pets[i] & 0xF) : 0; }
  public static bool Owned(Player p, int i) { return Stars(p, i) > 0; }
  /// <summary>
  /// The shiny bit is read independently of stars, so it follows the same bounds checks but not the
  /// owned check.
  /// </summary>
  public static bool Shiny(Player p, int i) { return p && p.pets != null && i >= 0 && i < p.pets.Length && (p.pets[i] & 0x10) != 0; }
  public static int OwnedCount(Player p) { int n = 0; for (int i = 0; i < Count; i++) if (Owned(p, i)) n++; return n; }
  /// <summary>
  /// A stale activePet that is out of range or points at an unowned slot is treated as no pet at
  /// all.
  /// </summary>
  public static PetDef Active(Player p) => p && p.activePet >= 0 && p.activePet < Count && Owned(p, p.activePet) ? All[p.activePet] : null;

  // network code: 0 none, else bits0-5 kind+1, bits6-8 stars, bit9 shiny
  public static int NetCode(Player p) {
    // Example: Fire (index 3) at 4 stars, shiny, gives 4 | (4 << 6) | 0x200 = 4 + 256 + 512 = 772;
    // 0 means no active pet.
    var d = Active(p); if (d == null) return 0; int i = p.activePet;
    return (i + 1) | (Stars(p, i) << 6) | (Shiny(p, i) ? 0x200 : 0);
  }
  public static void Decode(int code, out int idx, out int stars, out bool shiny) {
    // For 772: 772 & 0x3F = 4, giving index 3; (772 >> 6) & 7 = 4 stars; bit 9 is set, so shiny.
    // Code 0 yields index -1. Stars are clamped to 1–5, so a bad value still gives a usable Power,
    // and an index past Count becomes -1.
    idx = (code & 0x3F) - 1; stars = Mathf.Clamp((code >> 6) & 0x7, 1, 5); shiny = (code & 0x200) != 0; if (idx >= Count) idx = -1;
  }
  public static float Power(int idx, int stars, bool shiny) {
    // Multiplies rarity × (1 + 0.25 per star above one) × 1.15 if shiny; an epic at 3 stars,
    // shiny, gives 1.75 × 1.5 × 1.15 ≈ 3.02. idx is not bounds-checked here, so callers must pass
    // a valid one.
    return RarityMul[All[idx].rarity] * (1f + 0.25f * (Mathf.Clamp(stars, 1, 5) - 1)) * (shiny ? 1.15f : 1f);
  }

  // perk values (modest; equal power, different flavour)
  public static float PerkValue(Player p, int idx, int stars, bool shiny) {
    // Without a player, level 1 is assumed for the level-scaled perks.
    float pw = Power(idx, stars, shiny), lvl = p ? p.level : 1;
    switch (All[idx].perk) {
      case PetPerk.Damage: return 4f * pw;
      case PetPerk.Life: return 5f * pw;
      case PetPerk.Crit: return 2f * pw;
      case PetPerk.Speed: return 4f * pw;
      // Regen grows with level as well as power: a level 10 common at one star heals (1.5 + 2.5) ×
      // 1 = 4 per second.
      case PetPerk.Regen: return (1.5f + 0.25f * lvl) * pw;
      case PetPerk.Armor: return 8f * pw;
      case PetPerk.Haste: return 3f * pw;
      // A level 20 rare at one star gives (1 + 7) × 1.35 = 10.8 life on hit.
      case PetPerk.Leech: return (1f + 0.35f * lvl) * pw;
      case PetPerk.Gold: return 12f * pw;
      case PetPerk.Magic: return 8f * pw;
      case PetPerk.CritDmg: return 10f * pw;
      // Ignores power, so stars, rarity and shine do not change the experience bonus.
      case PetPerk.Xp: return 5f; // flat
    } return 0f;
  }
  /// <summary>
  /// Mirrors the PerkValue switch; "0.#" keeps at most one decimal, so a one-star Fire shows 4 ×
  /// 1.35 = 5.4 as "+5.4% damage".
  /// </summary>
  public static string PerkText(Player p, int idx, int stars, bool shiny) {
    float v = PerkValue(p, idx, stars, shiny);
    switch (All[idx].perk) {
      case PetPerk.Damage: return "+" + v.ToString("0.#") + "% damage";
      case PetPerk.Life: return "+" + v.ToString("0.#") + "% max life";
      case PetPerk.Crit: return "+" + v.ToString("0.#") + "% critical chance";
      case PetPerk.Speed: return "+" + v.ToString("0.#") + "% move speed";
      case PetPerk.Regen: return "+" + v.ToString("0.#") + " life per second";
      case PetPerk.Armor: return "+" + v.ToString("0.#") + "% armor";
      case PetPerk.Haste: return "+" + v.ToString("0.#") + "% cooldown reduction";
      case PetPerk.Leech: return "+" + v.ToString("0.#") + " life on hit";
      case PetPerk.Gold: return "+" + v.ToString("0.#") + "% gold found";
      case PetPerk.Magic: return "+" + v.ToString("0.#") + " magic find";
      case PetPerk.CritDmg: return "+" + v.ToString("0.#") + "% critical damage";
      case PetPerk.Xp: return "+" + v.ToString("0.#") + "% experience";
    } return "";
  }
  /// <summary>
  /// Adds or multiplies the active perk into the player's stat fields, so it must run only after
  /// those fields hold base values; calling it twice stacks the bonus.
  /// </summary>
  public static void ApplyStats(Player p) {
    var d = Active(p); if (d == null) return;
    int idx = p.activePet; float v = PerkValue(p, idx, Stars(p, idx), Shiny(p, idx));
    switch (d.perk) {
      case PetPerk.Damage: p.DmgMul *= 1f + v / 100f; break;
      // Keeps the health fraction when max life grows: 50/100 with +10% becomes 55/110. Zero max
      // life counts as full, and hp never drops below 1.
      case PetPerk.Life: float r = p.maxHp > 0 ? p.hp / p.maxHp : 1f; p.maxHp *= 1f + v / 100f; p.hp = Mathf.Clamp(r * p.maxHp, 1, p.maxHp); break;
      case PetPerk.Crit: p.CritChance += v / 100f; break;
      case PetPerk.Speed: p.MoveMul += v / 100f; break;
      case PetPerk.Regen: p.Regen += v; break;
      case PetPerk.Armor: p.armor *= 1f + v / 100f; break;
      // The total cooldown reduction, including whatever is already in Cdr, is capped at 45%.
      case PetPerk.Haste: p.Cdr = Mathf.Min(0.45f, p.Cdr + v / 100f); break;
      case PetPerk.Leech: p.LifeOnHit += v; break;
      case PetPerk.Gold: p.GoldFind += v; break;
      case PetPerk.Magic: p.MagicFind += v; break;
      case PetPerk.CritDmg: p.CritMul += v / 100f; break;
      case PetPerk.Xp: p.XpBonus += v / 100f; break;
    }
  }

  /// <summary>
  /// Equipping the active species again unequips it, and any negative idx also unequips. An unowned
  /// non-negative idx is ignored. The name float and sound play only when a pet ends up active.
  /// </summary>
  public static void Equip(Player p, int idx) {
    if (!p) return;
    if (idx >= 0 && !Owned(p, idx)) return;
    p.activePet = p.activePet == idx ? -1 : idx;
    p.RecalcStats();
    if (p.activePet >= 0) {
      var d = All[p.activePet];
      Hud.Float(p.Pos + Vector3.up * 2.6f, d.name.ToUpperInvariant() + "!", d.glow, 1.0f);
      Sfx.Play("magic", 0.5f, 0.2f);
    }
    Online.SaveChar();
  }

  /// <summary>
  /// Chooses one of three outcomes from current stars: first taming, an upgrade (a star below the
  /// cap, or shine newly gained), or gold once fully upgraded.
  /// </summary>
  public static void Grant(Player p, int idx, bool shiny) {
    if (!p || idx < 0 || idx >= Count) return;
    var d = All[idx]; int st = Stars(p, idx); bool had = Shiny(p, idx);
    // Labelled "duplicate" only when already at 5 stars and this grant brings no new shine, which
    // matches the gold branch below.
    if (p == Player.I) Telemetry.Record("elemental_collected", 1, st == 0 ? "new" : ((st >= MaxStars && (!shiny || had)) ? "duplicate" : "upgrade"), null, d.name, ((Rarity)d.rarity).ToString());
    Color tint = shiny ? Art.Hex("fff0a0") : d.glow;
    if (st == 0) {
      // A new entry starts at 1 star, with the shiny bit taken from this grant.
      p.pets[idx] = 1 | (shiny ? 0x10 : 0);
      Hud.Banner(shiny ? "SHINY ELEMENTAL!" : (d.discord ? "ECHO JOINED YOU!" : "NEW ELEMENTAL TAMED!"), d.name + "  ·  " + RarityName[d.rarity] + "  ·  " + PerkText(p, idx, 1, shiny), tint);
      Hud.Log(d.discord ? d.name + " joined you for linking Discord!" : "You tamed a " + (shiny ? "shiny " : "") + d.name + "!", tint);
      // Otherwise a newly tamed pet does not replace one already active.
      if (p.activePet < 0 || d.discord) { p.activePet = idx; p.RecalcStats(); } // Echo follows (and levels) from the moment you check in
      Hud.Tip("petnew", "Your first Elemental", "Elementals float at your shoulder, shoot their element at your foes and give a bonus. Open the Elementals book (the icon next to the map) to switch. Taming the same kind again adds a star (up to 5).", "8ff3ff");
      DiscordLink.Feed("elemental", null, null, d.name, d.rarity, shiny);
    } else if (st < MaxStars || (shiny && !had)) {
      // The star count stops at 5, so a shiny copy of a 5-star pet only adds shine; a shine
      // already earned is never lost.
      int ns = Mathf.Min(MaxStars, st + 1); bool resh = (had || shiny);
      p.pets[idx] = ns | (resh ? 0x10 : 0);
      string what = (shiny && !had) ? "now SHINY" : ns.ToString() + " stars";
      if (shiny && !had) DiscordLink.Feed("elemental", null, null, d.name, d.rarity, true);
      Hud.Banner(d.name.ToUpperInvariant() + " GREW STRONGER", what + "  ·  " + PerkText(p, idx, ns, resh), tint);
      Hud.Log(d.name + " is now " + what + "!", tint);
      p.RecalcStats();
    } else {
      // The duplicate payout scales with level: at level 10 it is 150 + 250 = 400 gold.
      int g = 150 + p.level * 25; p.inv.gold += g; if (p == Player.I) Telemetry.Record("gold_source", g, "pet_duplicate");
      Hud.Float(p.Pos + Vector3.up * 2.8f, "+" + g + " gold", Art.Hex("ffd34a"), 1.1f);
      Hud.Log(d.name + " is already at " + MaxStars + " stars: it gives you " + g + " gold.", Art.Hex("ffd34a"));
    }
    // Flash, ring, glow, sound and save run for all three outcomes.
    ImpactFlash.Spawn(p.Pos + Vector3.up * 1.4f, tint, 2.2f, 0.25f, true);
    Fx.Ring(p.Pos + Vector3.up * 0.1f, tint, 0.5f, 30, 6f, true, 0.12f);
    Fx.Glow(p.Pos + Vector3.up, tint, 34, 0.8f, 2.2f, 0.12f, 1.2f);
    Sfx.Play("levelup", 0.6f);
    Online.SaveChar();
  }

  // ---------- wild taming ----------
  public static void OnWildKilled(WildPet w) {
    // Taming always credits the local player, whoever the wild pet was.
    var p = Player.I; if (!p) return;
    var d = All[w.idx];
    // Experience grows 30% per wild level and 60% per rarity step: a level 1 common gives 18, and
    // a level 5 epic gives 18 × 2.2 × 2.2 ≈ 87.
    p.GainXp((long)Mathf.RoundToInt(18f * (1f + 0.3f * (w.level - 1)) * (1f + 0.6f * d.rarity)));
    // The miss counter raises the odds; it is reset only on success.
    float chance = Mathf.Min(0.6f, BaseChance + 0.025f * p.petMiss);
    if (UnityEngine.Random.value < chance || QaForceTame) {
      p.petMiss = 0;
      Net.ActivityCapture(w.wid, w.idx, w.shiny); // if this is an online ambush, the whole world hears it was subdued
      PetCore.Spawn(p, w.Pos, w.idx, w.shiny); // it appears and asks you to tame it
    } else {
      p.petMiss++;
      Hud.Float(w.Pos + Vector3.up * 1.6f, "IT FADED AWAY...", Art.Hex("a8b8d8"), 1.0f);
      // Shows the chance for the next kill, using the miss count just increased.
      Hud.Log("The " + d.name + " faded into sparkles. (next taming chance: " + Mathf.RoundToInt(Mathf.Min(0.6f, BaseChance + 0.025f * p.petMiss) * 100) + "%)", Art.Hex("a8b8d8"));
      Hud.Tip("petmiss", "So close", "Wild Elementals are tamed 10% of the time. Every one that fades away makes the next a little likelier.", "a8b8d8");
    }
  }
  /// <summary>
  /// Nothing shown clears qaFast, so every later countdown is held at 12 seconds or less.
  /// </summary>
  public static void QaSoon() { qaFast = true; }

  public static void Tick(Player p, float dt) {
    if (!p) return;
    // Destroys the follower when there is no active pet, and rebuilds it whenever the packed code
    // changes, such as after a switch, a new star or shine.
    int code = NetCode(p);
    var pf = PetFollower.Local;
    if (code == 0) { if (pf) UnityEngine.Object.Destroy(pf.gameObject); }
    else if (!pf || pf.code != code) { if (pf) UnityEngine.Object.Destroy(pf.gameObject); PetFollower.Local = PetFollower.Spawn(code, p, null); }
    // wild spawner
    if (World.Map != lastMap) { lastMap = World.Map; spawnT = Mathf.Max(spawnT, 45f); }
    // While dead or traveling, the countdown pauses; the map-change check above still runs first.
    if (p.dead || Game.Traveling) return;
    if (qaFast) spawnT = Mathf.Min(spawnT, 12f);
    // Only one wild pet may be alive at a time, and the remote "wildpets" switch can stop spawning
    // entirely.
    if (WildPet.Live.Count > 0 || LiveConfig.Off("wildpets")) return;
    spawnT -= dt; if (spawnT > 0f) return;
    // A successful spawn waits 140–220 seconds; a failed attempt retries after 10.
    spawnT = TrySpawnWild(p, false) ? UnityEngine.Random.Range(140f, 220f) : 10f;
  }
  /// <summary>
  /// The -1 sentinel makes the first Tick count as a map change, raising the countdown to at least
  /// 45 seconds.
  /// </summary>
  static MapId lastMap = (MapId)(-1);

  /// <summary>
  /// Weighted draw among species whose home includes the map: the first pass sums weights, the
  /// second subtracts them until the roll is used up.
  /// </summary>
  public static int PickSpecies(MapId map) {
    float tot = 0f;
    for (int i = 0; i < Count; i++) if (Array.IndexOf(All[i].home, map) >= 0) tot += SpawnWeight[All[i].rarity];
    // A map no species calls home falls back to index 0, as does the final return if rounding
    // leaves the roll above zero.
    if (tot <= 0f) return 0;
    float r = UnityEngine.Random.value * tot;
    for (int i = 0; i < Count; i++) if (Array.IndexOf(All[i].home, map) >= 0) { r -= SpawnWeight[All[i].rarity]; if (r <= 0f) return i; }
    return 0;
  }

  /// <summary>
  /// Refuses to spawn if the player stands in a safe zone or dungeon. It then tries up to 16 random
  /// points on a ring 6–9 units out (near) or 15–23 units, at ground height.
  /// </summary>
  public static WildPet TrySpawnWild(Player p, bool near = false) {
    if (World.InSafeZone(p.Pos) || WorldGen.InDungeon(p.Pos)) return null;
    for (int t = 0; t < 16; t++) {
      float ang = UnityEngine.Random.value * Mathf.PI * 2f, d = near ? UnityEngine.Random.Range(6f, 9f) : UnityEngine.Random.Range(15f, 23f);
      Vector3 pos = p.Pos + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * d; pos.y = 0f;
      if (!World.Walkable(pos) || World.InSafeZone(pos) || World.Blocked(pos, 0.7f)) continue;
      // The wild level is the zone's maximum level, or the player's level (at least 1) outside any
      // zone.
      var z = World.ZoneAt(pos); int lvl = z != null ? z.maxLvl : Mathf.Max(1, p.level);
      // Each spawn has a 2.5% shiny chance.
      bool shiny = UnityEngine.Random.value < 0.025f;
      var w = WildPet.Spawn(PickSpecies(World.Map), shiny, pos, lvl);
      if (w) { w.Share(); return w; } // announce the appearance
    }
    return null;
  }

  /// <summary>
  /// Maps pet rarity to a loot tier; 3 and any other value give Mythic.
  /// </summary>
  public static Rarity LootRarity(int petRarity) { switch (petRarity) { case 0: return Rarity.Magic; case 1: return Rarity.Rare; case 2: return Rarity.Legendary; default: return Rarity.Mythic; } }
}
}
