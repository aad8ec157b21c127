/*
 * Builds every loot item and drop. DropFromCore decides what a killed monster, chest or boss
 * spills and calls GenerateAt or Mythic for each item. GenerateCore then picks the power and slot,
 * adds the implicit stat, draws random affixes and fixed power bonuses, and sets the name, tier
 * and dye. Last it may turn the item Primal. Def is the catalogue of every power, and RollRarity
 * decides rarity using a legendary pity counter kept in SharedLootPity. DropFrom sets the static
 * depthsLuck before any roll and resets it in a finally block, and night drops do the same with
 * dropLuck, so the luck applies only within one drop.
 */
using System; using System.Collections.Generic; using UnityEngine;
namespace Jalsafen {
/// <summary>
/// A static class: all state lives in the static fields and in SharedLootPity, so every caller
/// shares it.
/// </summary>
public static class Loot {
 /// <summary>
 /// Every relic entry built through R in Def passes this colour, so all relics share one tint in
 /// place of a per-power hex colour.
 /// </summary>
 public static readonly Color RelicColor = new Color(1f,0.95f,0.78f);
 /// <summary>
 /// MaybeRelic draws only from this list, after dropping entries that the current class cannot use.
 /// </summary>
 public static readonly Power[] RelicsReady = { Power.RelicDawnstring, Power.RelicWorldsplitter,
  Power.RelicEclipseFang, Power.RelicHeavensAxis, Power.RelicUndyingCrown, Power.RelicRiftwalkers, Power.RelicAbyssHeart,
  Power.RelicEyeOfInstant };
 /// <summary>
 /// ClassMythicOr picks uniformly from these three when it swaps in an Awakened mythic.
 /// </summary>
 public static readonly Power[] AwakenedMythics = { Power.RisingSunEdge, Power.AwakenedSunCrown, Power.DawnHaori };
 /// <summary>
 /// When anyClass is true, GenerateCore, CodexFor and MaybeRelic ignore cls. The relic, skill,
 /// skillDesc and skillCd fields are filled only by R.
 /// </summary>
 public struct PowerDef { public string name, desc; public Slot slot; public bool anyClass; public PlayerClass cls;
  public bool mythic; public Color color; public bool relic; public string skill, skillDesc; public float skillCd; }
 /// <summary>
 /// Common, and any rarity not listed, falls through to the light grey default.
 /// </summary>
 public static Color RarityColor(Rarity r) { switch (r) { case Rarity.Magic: return Art.Hex("6f9bff");
  case Rarity.Rare: return Art.Hex("ffe156"); case Rarity.Legendary: return Art.Hex("ff9a2e");
  case Rarity.Mythic: return Art.Hex("ff3a7a"); } return Art.Hex("e8e8e8"); }
 /// <summary>
 /// Returns the enum member name unchanged, so renaming a Rarity member changes the displayed text.
 /// </summary>
 public static string RarityName(Rarity r) { return r.ToString(); }
 /// <summary>
 /// Only Weapon and Offhand names depend on the class. A slot not listed returns an empty string.
 /// </summary>
 public static string SlotName(Slot s, PlayerClass c) {
  switch (s) {
   // Taoist, and any other class not named here, falls to the default, so it gets Staff on the
   // weapon slot and Talisman Orb on the off-hand.
   case Slot.Weapon: switch (c) { case PlayerClass.Awakened: return "Riftblade"; case PlayerClass.Soulreaper: return "Scythe"; case PlayerClass.Duelist: return "Blade"; case PlayerClass.Warrior: return "Sword"; case PlayerClass.Ranger: return "Bow"; default: return "Staff"; }
   case Slot.Offhand: switch (c) { case PlayerClass.Awakened: return "Ki Bracer"; case PlayerClass.Soulreaper: return "Soul Lantern"; case PlayerClass.Duelist: return "Off-hand Blade"; case PlayerClass.Warrior: return "Shield"; case PlayerClass.Ranger: return "Quiver"; default: return "Talisman Orb"; }
   case Slot.Helm: return "Helm";
   case Slot.Chest: return "Chest";
   case Slot.Gloves: return "Gloves";
   case Slot.Boots: return "Boots";
   case Slot.Ring: return "Ring";
   case Slot.Amulet: return "Amulet"; }
  return ""; }
 /// <summary>
 /// Gives a relative weight for one point of each stat. The three elemental stats share 1.6, and
 /// any stat not listed counts as 1.
 /// </summary>
 public static float Weight(Stat s) { switch (s) {
  case Stat.WeaponDamage: return 3; case Stat.DamagePct: return 2; case Stat.AttackSpeed: return 2; case Stat.CritChance: return 2.5f;
  case Stat.CritDamage: return 0.6f; case Stat.MaxHp: return 0.25f; case Stat.Armor: return 0.4f; case Stat.MoveSpeed: return 1.5f;
  case Stat.Cdr: return 2; case Stat.LifeOnHit: return 1.5f; case Stat.EnergyGain: return 0.8f; case Stat.HpRegen: return 2;
  case Stat.FireDamage: case Stat.FrostDamage: case Stat.ArcaneDamage: return 1.6f; case Stat.GoldFind: return 0.4f; case Stat.MagicFind: return 0.8f; }
  return 1; }
 /// <summary>
 /// Most values go through Mathf.RoundToInt. CritChance and HpRegen use "0.#" because RollValue
 /// rounds them to halves and tenths, so 3.5 shows as "+3.5% Critical Chance" and 4 as "+4%". A
 /// stat not listed returns an empty string.
 /// </summary>
 public static string Format(StatRoll r) {
  float v = r.value; switch (r.stat) {
   // Weapon Damage is the only line printed without a leading plus sign.
   case Stat.WeaponDamage: return Mathf.RoundToInt(v) + " Weapon Damage";
   case Stat.DamagePct: return "+" + Mathf.RoundToInt(v) + "% Damage";
   case Stat.AttackSpeed: return "+" + Mathf.RoundToInt(v) + "% Attack Speed";
   case Stat.CritChance: return "+" + v.ToString("0.#") + "% Critical Chance";
   case Stat.CritDamage: return "+" + Mathf.RoundToInt(v) + "% Critical Damage";
   case Stat.MaxHp: return "+" + Mathf.RoundToInt(v) + " Life";
   case Stat.Armor: return "+" + Mathf.RoundToInt(v) + " Armor";
   case Stat.MoveSpeed: return "+" + Mathf.RoundToInt(v) + "% Movement Speed";
   case Stat.Cdr: return "+" + Mathf.RoundToInt(v) + "% Cooldown Reduction";
   case Stat.LifeOnHit: return "+" + Mathf.RoundToInt(v) + " Life per Hit";
   case Stat.EnergyGain: return "+" + Mathf.RoundToInt(v) + "% Energy Generation";
   case Stat.HpRegen: return "+" + v.ToString("0.#") + " Life per Second";
   case Stat.FireDamage: return "+" + Mathf.RoundToInt(v) + "% of damage as Fire (ignites)";
   case Stat.FrostDamage: return "+" + Mathf.RoundToInt(v) + "% of damage as Frost (chills)";
   case Stat.ArcaneDamage: return "+" + Mathf.RoundToInt(v) + "% of damage as Arcane (arcs)";
   case Stat.GoldFind: return "+" + Mathf.RoundToInt(v) + "% Gold Find";
   case Stat.MagicFind: return "+" + Mathf.RoundToInt(v) + "% Magic Find"; }
  return ""; }
 /// <summary>
 /// Builds an entry with the defaults any = true, cls = Ranger and mythic = false. Ranger is only a
 /// placeholder for any-class entries, because readers skip cls when anyClass is set.
 /// </summary>
 static PowerDef D(string n, Slot s, string d, Color c, bool any = true, PlayerClass cls = PlayerClass.Ranger, bool mythic = false) { return new PowerDef { name = n, slot = s, desc = d, color = c, anyClass = any, cls = cls, mythic = mythic }; }
 /// <summary>
 /// Every relic goes through D with mythic = true. Because of this, GenerateCore turns relic items
 /// into Mythic rarity, and CodexFor lists them among the mythics.
 /// </summary>
 static PowerDef R(string n, Slot s, string passive, Color c, bool any, PlayerClass cls, string skill, string skillDesc, float cd) { var d = D(n, s, passive, c, any, cls, true); d.relic = true; d.skill = skill; d.skillDesc = skillDesc; d.skillCd = cd; return d; }
 /// <summary>
 /// A null item, or one with Power.None, is not a relic. Def is consulted only for a real power.
 /// </summary>
 public static bool IsRelic(Item it) { return it != null && it.power != Power.None && Def(it.power).relic; }
 /// <summary>
 /// Only an Awakened hero can have the fallback swapped, at the rate set by LiveConfig key
 /// aw.mythicshare. Every other class gets the fallback back unchanged.
 /// </summary>
 public static Power ClassMythicOr(Power fallback) {
  return CurrentClass == PlayerClass.Awakened && UnityEngine.Random.value < LiveConfig.F("aw.mythicshare", 0.34f, 0, 1)
   ? AwakenedMythics[UnityEngine.Random.Range(0, AwakenedMythics.Length)] : fallback; }
 /// <summary>
 /// Does nothing when Net.SharedLootScopeRequired holds. The chance is multiplied by the drop.relic
 /// config, TwitchLink.MythicMul and the depthsLuck field, which is above 1 only while DropFrom is
 /// running in a dungeon. For example, a chance of 0.01 with all multipliers at 1 gives a 1% roll.
 /// </summary>
 public static void MaybeRelic(Vector3 pos, int ilvl, float chance, string cause = "relic") {
  if (Net.SharedLootScopeRequired) return;
  if (UnityEngine.Random.value >= chance * LiveConfig.F("drop.relic", 1f, 0, 5) * TwitchLink.MythicMul * depthsLuck) return;
  var pool = new List<Power>();
  // Keeps relics usable by any class, plus those whose cls matches the current class. If that
  // leaves nothing, no relic drops.
  foreach (var p in RelicsReady) { var d = Def(p); if (d.anyClass || d.cls == CurrentClass) pool.Add(p); }
  if (pool.Count == 0) return;
  // The relic lands 1.2 units forward of pos. Mythic adds 2 more levels on top of the +3 here, so
  // an ilvl 20 source yields an item level 25 relic.
  LootDrop.SpawnItem(pos + Vector3.forward * 1.2f, Mythic(pool[UnityEngine.Random.Range(0, pool.Count)], ilvl + 3), true, cause); }
 /// <summary>
 /// Maps each power to its name, slot, description, colour and class binding. Any power not listed,
 /// Power.None included, gets the "?" ring with an empty description, which is neither mythic nor
 /// relic.
 /// </summary>
 public static PowerDef Def(Power p) { switch (p) {
  // Plain D entries like this one usable by any class are the generic legendaries, and genericLegs
  // lists the ones that roll.
  case Power.Windwalker: return D("Windwalker Treads", Slot.Boots, "Your dash recharges 40% faster.", Art.Hex("b6ffb0"));
  case Power.Eclipse: return D("Ring of the Eclipse", Slot.Ring, "Slain enemies explode for 60% weapon damage.", Art.Hex("b48cff"));
  case Power.Executioner: return D("Executioner's Grips", Slot.Gloves, "You can Execute staggered enemies below 40% life (was 25%). Executions refund a dash charge.", Art.Hex("ff5a4a"));
  case Power.Earthbreaker: return D("Earthbreaker Band", Slot.Ring, "+60% poise damage. Staggering an enemy releases a shockwave that hits nearby foes.", Art.Hex("ffd34a"));
  case Power.Skaterunners: return D("Skaterunner Boots", Slot.Boots, "Full control and +25% speed on ice. Mud no longer slows you.", Art.Hex("bff0ff"));
  case Power.Stylebound: return D("Stylebound Pendant", Slot.Amulet, "Your Style rank drains half as fast, and getting hit only costs 25% of it.", Art.Hex("ff4a8a"));
  case Power.Perfectionist: return D("Mask of the Perfectionist", Slot.Helm, "Perfect Dodge window +0.15s. A Perfect Dodge releases a blast around you.", Art.Hex("e8f4ff"));
  case Power.Ember: return D("Heart of Embers", Slot.Amulet, "Your attacks ignite enemies (30% damage over 3s).", Art.Hex("ff7a2a"));
  // The class-bound relic weapons pass any = false with the owning class, so MaybeRelic offers
  // each only to that class.
  case Power.RelicDawnstring: return R("Aurora, the Dawnstring", Slot.Weapon, "+40% damage.", RelicColor, false, PlayerClass.Ranger, "Sunpiercer", "Draw the sun through your bow: a colossal beam of light pierces everything in a line (900% weapon damage) and scorches the ground.", 28);
  case Power.RelicWorldsplitter: return R("Worldsplitter", Slot.Weapon, "+40% damage.", RelicColor, false, PlayerClass.Warrior, "Fault Line", "Split the earth: a fissure erupts in a line, hurling enemies into the air.", 26);
  case Power.RelicEclipseFang: return R("Eclipse Fang", Slot.Weapon, "+40% damage.", RelicColor, false, PlayerClass.Duelist, "Thousand Cuts", "Become the eclipse: blink between up to 10 enemies, striking each.", 26);
  case Power.RelicHeavensAxis: return R("Heaven's Axis", Slot.Weapon, "+40% damage.", RelicColor, false, PlayerClass.Taoist, "Celestial Rite", "Five elemental spheres circle you and bombard every enemy near you for 6s.", 30);
  // Passes any = true, so the Ranger argument is ignored and every class can find this relic.
  case Power.RelicUndyingCrown: return R("Crown of the Undying", Slot.Helm, "+30% maximum life.", RelicColor, true, PlayerClass.Ranger, "Undying", "4s of invulnerability, heal 50% of your life and release a golden shockwave (500% weapon damage).", 45);
  case Power.RelicRiftwalkers: return R("Riftwalkers", Slot.Boots, "+20% movement speed.", RelicColor, true, PlayerClass.Ranger, "Rift Step", "Step through space to your cursor, leaving a rift that drags enemies in.", 22);
  case Power.RelicAbyssHeart: return R("Heart of the Abyss", Slot.Amulet, "+25% damage.", RelicColor, true, PlayerClass.Ranger, "Black Hole", "Open a singularity at your cursor: it drags enemies in for 3s, then collapses (600% weapon damage).", 32);
  case Power.AlchemistsCharm: return D("Alchemist's Charm", Slot.Amulet, "Your healing flask heals 60% of your life (was 35%) and grants Haste for 4s.", Art.Hex("ff7a9a"));
  case Power.VanguardPhial: return D("Vanguard's Phial", Slot.Ring, "Kills refill your healing flask twice as fast.", Art.Hex("e86a8a"));
  // Passes false for any but leaves cls at its Ranger default, which makes this a Ranger-only
  // item.
  case Power.Gale: return D("Whisper of the Gale", Slot.Weapon, "Quick Shot pierces 2 additional enemies.", Art.Hex("c8f0ff"), false);
  case Power.HawkEye: return D("Hawkeye Hood", Slot.Helm, "Fully charged Power Shots always crit and stun for 1s.", Art.Hex("7fd8ff"));
  case Power.FoxCloak: return D("Phantom Fox Cloak", Slot.Chest, "After Vault, your next 3 Quick Shots fire 3 arrows.", Art.Hex("ffb070"));
  case Power.EternalRain: return D("Gloves of Endless Rain", Slot.Gloves, "Volley fires a second wave.", Art.Hex("ffe08a"));
  case Power.OathBulwark: return D("Bulwark of the Oath", Slot.Offhand, "Shield Throw bounces twice more and stuns twice as long.", Art.Hex("ffd34a"), false, PlayerClass.Warrior);
  case Power.WarlordCleaver: return D("Warlord's Cleaver", Slot.Weapon, "The third Cleave releases a wave of fire.", Art.Hex("ff6a2a"), false, PlayerClass.Warrior);
  case Power.WhirlingGauntlets: return D("Whirling Gauntlets", Slot.Gloves, "Whirlwind lasts 50% longer and pulls enemies in.", Art.Hex("9ae0ff"));
  case Power.TwinFangs: return D("Twin Fangs", Slot.Weapon, "Bleeds deal double damage. Every 3rd strike is a guaranteed crit.", Art.Hex("ff3a4a"), false, PlayerClass.Duelist);
  case Power.Shadowweave: return D("Shadowweave Cloak", Slot.Chest, "Kills reset Shadow Step.", Art.Hex("9a7aff"));
  case Power.LotusPetals: return D("Lotus Petal Blade", Slot.Offhand, "Death Lotus hurls a ring of knives outward when it ends.", Art.Hex("ff8ad8"), false, PlayerClass.Duelist);
  case Power.PhoenixStaff: return D("Staff of the Phoenix", Slot.Weapon, "Fire spells split into 3 seeking embers on impact.", Art.Hex("ff8a2a"), false, PlayerClass.Taoist);
  case Power.TidecallerOrb: return D("Tidecaller Orb", Slot.Offhand, "Water spells heal you for 2% of max life per enemy hit.", Art.Hex("3aa8ff"), false, PlayerClass.Taoist);
  case Power.EquilibriumRobes: return D("Robes of Equilibrium", Slot.Chest, "Weaving two different elements deals 40% more damage.", Art.Hex("e8f4ff"));
  case Power.ReapersCrescent: return D("The Reaper's Crescent", Slot.Weapon, "A Harvest that strikes 3 or more foes binds the soul of the strongest one, kill or not.", Art.Hex("8fffe0"), false, PlayerClass.Soulreaper);
  case Power.DrownedLantern: return D("Lantern of the Drowned", Slot.Offhand, "+1 thrall at once. Thralls last 4s longer.", Art.Hex("5ec8ff"), false, PlayerClass.Soulreaper);
  case Power.GravewardShroud: return D("Graveward Shroud", Slot.Chest, "Soulshift lasts 3s longer. Bursting out early refunds half of its cooldown.", Art.Hex("c48cff"));
  // The named argument keeps anyClass true and cls at Ranger, so this is an any-class mythic.
  case Power.GildedCrown: return D("Glimmerback's Gilded Crown", Slot.Helm, "+60% Gold Find and +30% Magic Find. Enemies drop extra gold.", Art.Hex("ffd34a"), mythic: true);
  case Power.GreymawFang: return D("Greymaw's Fang", Slot.Amulet, "Hits make enemies bleed for 40% damage. +15% Movement Speed.", Art.Hex("c0202a"), mythic: true);
  case Power.FrozenCrown: return D("Crown of the Frozen King", Slot.Helm, "Every 5s your next hit freezes the target. Frost damage +25%.", Art.Hex("8fe0ff"), mythic: true);
  case Power.ShardmotherHeart: return D("Heart of the Shardmother", Slot.Amulet, "Every 4th ability fires 6 seeking arcane shards.", Art.Hex("c07aff"), mythic: true);
  case Power.CinderwingMantle: return D("Cinderwing Mantle", Slot.Chest, "You are wreathed in flame, burning nearby enemies every second.", Art.Hex("ff6a1a"), mythic: true);
  case Power.MoltenGrip: return D("Kragmaw's Molten Grip", Slot.Gloves, "Critical hits leave pools of lava under the target.", Art.Hex("ff4a1a"), mythic: true);
  case Power.TyrantHooves: return D("Bristleback's Tyrant Hooves", Slot.Boots, "Your dash tramples enemies: damage, knockback and a 0.8s stun. +10% Movement Speed.", Art.Hex("c88a4a"), mythic: true);
  case Power.SkragsFuse: return D("Skrag's Lucky Fuse", Slot.Ring, "Kills have a 35% chance to leave a lit bomb that explodes after 1s for 200% weapon damage.", Art.Hex("ffb04a"), mythic: true);
  case Power.AvalancheCore: return D("Heart of the Avalanche", Slot.Chest, "Your dashes freeze the ground into slick ice. On ice you skate freely and deal +25% damage.", Art.Hex("bff0ff"), mythic: true);
  case Power.GulpsGullet: return D("Old Gulp's Gullet", Slot.Ring, "Your hits soak enemies (25%: Wet). You deal +30% damage to Wet enemies.", Art.Hex("b0ff4a"), mythic: true);
  case Power.MirrorVeil: return D("Mirrorwraith's Veil", Slot.Helm, "Every dash leaves an arcane echo that detonates after 0.6s for 150% weapon damage.", Art.Hex("b48cff"), mythic: true);
  case Power.SerpentCoil: return D("Vharzul's Magma Coil", Slot.Amulet, "Dashing leaves a river of magma that burns enemies. +Fire Damage.", Art.Hex("ff6a1a"), mythic: true);
  case Power.WeaversSilk: return D("Arachna's Rime Silk", Slot.Chest, "Enemies that strike you have a 30% chance to be webbed (rooted 1.5s) and chilled.", Art.Hex("cfe8ff"), mythic: true);
  // Pairs any = false with the Ranger default, so Stormcaller is a Ranger-only mythic.
  // ElementalFor hands it to Ranger and to any class without a case of its own.
  case Power.Stormcaller: return D("Stormcaller", Slot.Weapon, "Hits have an 18% chance to call lightning from the sky that chains through up to 6 enemies.", Art.Hex("8fd8ff"), false, mythic: true);
  // Positional arguments here give a Warrior-only mythic. WintersBite and Sunforge below follow
  // the same pattern for Duelist and Taoist.
  case Power.Skybreaker: return D("Skybreaker", Slot.Weapon, "Critical hits call down a thunderstorm: 3 lightning strikes and a thunderclap that hurls enemies back.", Art.Hex("a8c8ff"), false, PlayerClass.Warrior, true);
  case Power.WintersBite: return D("Winter's Bite", Slot.Weapon, "Hits have a 15% chance to burst into a frost nova that freezes everything around the target.", Art.Hex("bff4ff"), false, PlayerClass.Duelist, true);
  case Power.Sunforge: return D("Sunforge Staff", Slot.Weapon, "Hits have a 15% chance to call a meteor that leaves the ground burning.", Art.Hex("ffa03a"), false, PlayerClass.Taoist, true);
  case Power.LeviathanTide: return D("Leviathan's Tide", Slot.Amulet, "Hits have a 12% chance to unleash a tidal wave: soaks, hurls back and heals you 2% per enemy.", Art.Hex("3ab8ff"), mythic: true);
  case Power.ReapersLantern: return D("Mor'Vael's Reaper Lantern", Slot.Amulet, "Every kill tears out a soul that hunts the nearest enemy (150% weapon damage). If the soul kills, it hunts again - up to 7 times.", Art.Hex("5ff0e0"), mythic: true);
  case Power.NarcissaFace: return D("Narcissa's Second Face", Slot.Helm, "Every 5th hit, your reflection steps out of the air on the far side of the target and repeats the blow (120% weapon damage, always critical).", Art.Hex("f2c8d8"), mythic: true);
  case Power.VitreaPrism: return D("Vitrea's Argent Prism", Slot.Amulet, "Hits have a 25% chance to refract: three beams of red, gold and blue light leap to the nearest enemies (70% weapon damage each - burn, dazzle, chill).", Art.Hex("bcd8ff"), mythic: true);
  case Power.TwinSuns: return D("The Twin Suns", Slot.Chest, "Kills raise a pair of suns, one real and one reflected, that circle you for 6s and burn what they pass (50% weapon damage every 0.4s). Up to 3 pairs.", Art.Hex("ffe8a0"), mythic: true);
  case Power.HivequeenCrown: return D("Hivequeen's Crown", Slot.Helm, "Every kill releases a royal bee that fights at your side for 8s (60% weapon damage per sting). Up to 6 bees.", Art.Hex("f6c453"), mythic: true);
  // A relic that RelicsReady does not list, so MaybeRelic never spawns it. CodexFor still shows
  // it, because R marks it mythic.
  case Power.HeartOfAmber: return R("Heart of Amber", Slot.Amulet, "+25% maximum life.", RelicColor, true, PlayerClass.Ranger, "Amber Seal", "Seal yourself in amber for 2s - nothing can hurt you - then burst it: a storm of amber shards (800% weapon damage) hurls everything around you back.", 32);
  case Power.RoyalJellyFang: return D("Royal Jelly Fang", Slot.Weapon, "Your hits splash royal jelly under the target: a pool of honey that slows enemies by 40% and holds them fast. Fire hardens your honey into caramel that burns whoever stands in it (80% weapon damage) - and you glide fast over it.", Art.Hex("ffb040"), mythic: true);
  case Power.Godfall: return D("Aurelion Godfall", Slot.Weapon, "Kills call pillars of divine light down on the 3 nearest enemies (200% weapon damage each, always critical, once per second).", Art.Hex("ffe08a"), mythic: true);
  case Power.Wyrmfire: return D("Ignaroth Wyrmfire", Slot.Chest, "Every 6th hit you breathe dragonfire: a 9m cone of flame (180% weapon damage) that sets everything ablaze.", Art.Hex("ff5a1a"), mythic: true);
  case Power.Forgeheart: return D("Vulkhar Forgeheart", Slot.Gloves, "Every 5th hit calls a spectral forge hammer down on the target: 220% weapon damage around it, always critical, burns and stuns.", Art.Hex("ff7a2a"), mythic: true);
  case Power.Hourglass: return D("Aeonarch Hourglass", Slot.Helm, "Kills freeze time around them: every enemy within 4.5m stops for 1.5s and takes +40% damage (every 2.5s).", Art.Hex("ffe08a"), mythic: true);
  case Power.Encore: return D("Grinwick Encore", Slot.Ring, "Every kill throws a fan of 8 blade-cards outward (60% weapon damage each). Every 10th kill sets off a firework grand finale (300% weapon damage).", Art.Hex("ff4a8a"), mythic: true);
  case Power.Thornheart: return D("Thornheart", Slot.Gloves, "Every 4th hit snares and bleeds the target. Kills burst into a bramble bloom (110% weapon damage, snares and bleeds everything near).", Art.Hex("ff6ad8"), mythic: true);
  case Power.Supernova: return D("Supernova Core", Slot.Amulet, "Every 7th kill collapses into a supernova: 350% weapon damage to everything within 7m, always critical, stuns.", Art.Hex("ffe08a"), mythic: true);
  case Power.MaelstromHeart: return D("Maelstrom Heart", Slot.Chest, "Kills open a whirlpool that drags nearby enemies into its eye for 1.4s, then bursts (180% weapon damage, stuns).", Art.Hex("3ad8e8"), mythic: true);
  case Power.FallingStars: return D("Crown of Falling Stars", Slot.Helm, "Every 6th hit calls a star down on the target: 250% weapon damage around it, always a critical hit.", Art.Hex("ffd870"), mythic: true);
  case Power.WakingMountain: return D("Gauntlets of the Waking Mountain", Slot.Gloves, "Your hits crack the ground. Kills burst into a ring of stone (120% weapon damage, knocks back and stuns).", Art.Hex("ffb04a"), mythic: true);
  case Power.VagrantPurse: return D("Vagrant's Bottomless Purse", Slot.Ring, "+100% Gold Find. Gold pickups heal you for 2% life.", Art.Hex("ffe9a0"), mythic: true);
  case Power.Moorbreaker: return D("Moorbreaker", Slot.Weapon, "Hits on a heavier enemy add an Anchor. Three within 6s moor it: root for 1.5s and +25% damage taken for 4s (bosses: no root, +15%). LODESTAR hits add two Anchors.", Art.Hex("b8c2d6"), mythic: true);
  case Power.UndertowMantle: return D("Undertow Mantle", Slot.Chest, "Your dash leaves an Undertow for 3s (3.5m): pulls enemies inward at 2m/s and deals 80% attack damage per second as Water. Up to two Undertows.", Art.Hex("7b9eb9"), mythic: true);
  // Also a relic outside RelicsReady. Its cooldown of 40 is stored in skillCd.
  case Power.RelicCoilgrove: return R("Relic of the Coilgrove", Slot.Amulet, "Enemies killed while arced grant +1 Ascent.", RelicColor, true, PlayerClass.Ranger, "Coilgrove Rod", "Plant a rod for 10s. Hits within 10m arc to the heaviest enemy within 12m for 35% of the hit as Arcane, up to six arcs per second.", 40);
  case Power.BorealisVeil: return D("Borealis Veil", Slot.Boots, "Moving trails an aurora ribbon for 4s. Enemies crossing it are slowed 35% for 2s and take 120% attack damage per second as Frost. Each enemy gives +1 Ascent, once per 4s.", Art.Hex("b48aff"), mythic: true);
  case Power.UpturnedCrown: return D("The Upturned Crown", Slot.Helm, "Ascent lasts 12s. Motes count double at two or fewer stacks. While LODESTAR, the first SHAKEN every 10s removes one stack without ending your crown. Crown-pulled enemies take +30% damage from you.", Art.Hex("efe3c8"), mythic: true);
  case Power.LeviathanSpine: return D("Leviathan Spine", Slot.Offhand, "Every 12s, your next kill swallows enemy corpses within 9m: each heals 2.5% life and grants +4% damage for 8s, up to ten stacks. Five corpses release a 300% attack-damage shockwave (6m).", Art.Hex("7fd8ff"), mythic: true);
  // The Awakened-only legendaries from here on are the ones ClassLegs returns for that class.
  case Power.SealedRiftblade: return D("The Sealed Riftblade", Slot.Weapon, "The blade sleeps under cloth and paper seals. When you AWAKEN they burn away: the true edge shows, Awakening lasts 2s longer, and your first River Edge looses a crescent wave.", Art.Hex("b48cff"), false, PlayerClass.Awakened);
  case Power.ThousandPetalEdge: return D("Thousand-Petal Edge", Slot.Weapon, "The water wheel of your third cut scatters 8 crystal petals that spiral out and come back, each striking for 30% weapon damage.", Art.Hex("e8a8ff"), false, PlayerClass.Awakened);
  case Power.RisingSunEdge: return D("Edge of the Rising Sun", Slot.Weapon, "Your cuts trail a gold flame. BLACK LIGHTNING has a 40ms wider window and sets the foe burning. While Awakened a sun burns at your back.", Art.Hex("ffc24a"), false, PlayerClass.Awakened, true);
  case Power.HundredBlows: return D("Gauntlet of a Hundred Blows", Slot.Offhand, "Your Spirit Guardian throws 16 blows instead of 8, and its last blow knocks foes down.", Art.Hex("c8a8ff"), false, PlayerClass.Awakened);
  case Power.SpiralCore: return D("The Spiral Core", Slot.Offhand, "Vortex Palm drags foes within 4m into its eye before it bursts.", Art.Hex("9a8cff"), false, PlayerClass.Awakened);
  case Power.WandererKasa: return D("Wanderer's Kasa", Slot.Helm, "+1 Thunder Step charge. The seals on its brim light up with every step.", Art.Hex("e6d8ff"), false, PlayerClass.Awakened);
  case Power.CalmOniMask: return D("Half-Mask of the Calm Oni", Slot.Helm, "Vital Point also marks up to 2 foes near the one you answer. Your eyes leave a red trail as you run.", Art.Hex("ff5a6e"), false, PlayerClass.Awakened);
  case Power.AwakenedSunCrown: return D("Crown of the Awakened Sun", Slot.Helm, "A ring of light floats behind your head; while Awakened it becomes a crown of gold rays. When the Awakening ends, 30 ki returns to you.", Art.Hex("ffd34a"), false, PlayerClass.Awakened, true);
  case Power.WhiteCaptainHaori: return D("White Captain's Haori", Slot.Chest, "AWAKEN grants a shield of 15% of your life. Its gold trims light up while you are Awakened.", Art.Hex("f4ecd8"), false, PlayerClass.Awakened);
  case Power.DawnHaori: return D("Haori of the Dawn", Slot.Chest, "Each Sakuga link grants +2% movement speed, up to +8%. Violet ki rises from its sunrise hem.", Art.Hex("ffb84a"), false, PlayerClass.Awakened, true);
  case Power.WeightedBands: return D("Weighted Training Bands", Slot.Gloves, "After 6s in combat you drop the weights: +15% attack and movement speed until you leave combat.", Art.Hex("b8c0cc"), false, PlayerClass.Awakened);
  case Power.FlashStepTabi: return D("Flash-Step Tabi", Slot.Boots, "Thunder Step leaves an afterimage behind that draws nearby monsters for 1s.", Art.Hex("8ff3ff"), false, PlayerClass.Awakened);
  case Power.LimiterRing: return D("The Limiter Ring", Slot.Ring, "Below 30% life the ring cracks open: ki fills twice as fast and a red aura flares around you.", Art.Hex("ff4a5a"), false, PlayerClass.Awakened);
  case Power.WanderingBeads: return D("Prayer Beads of the Wandering Monk", Slot.Amulet, "Each Vital Point burst heals you for 3% of your life.", Art.Hex("c8a070"), false, PlayerClass.Awakened);
  // The one class-bound relic in the helm slot, offered by MaybeRelic only to Awakened.
  case Power.RelicEyeOfInstant: return R("Eye of the Instant", Slot.Helm, "+15% critical damage.", RelicColor, false, PlayerClass.Awakened, "The Instant", "For 1.5s every monster within 14m moves at 30% speed: you see each blow before it lands.", 40);
  // Passes true, Ranger, true, so this is a mythic that any class can use. The Ranger argument has
  // no effect.
  case Power.MeridianNeedle: return D("Meridian Needle", Slot.Ring, "The heaviest enemy you damage becomes North. Hits on it add +2% damage, up to +30%, until it dies. Dashes end 1m closer. Its death releases an 8m shockwave for stacks x40% attack damage and Unmoors nearby enemies. LODESTAR knocks Bend toward North, up to 60 degrees.", Art.Hex("ffd34a"), true, PlayerClass.Ranger, true);
  case Power.PruningShears: return D("Pruning Shears", Slot.Weapon, "+30% damage to enemies below 35% life. By day a kill prunes: your next attack within 2s strikes twice, the second blow at 50%. By night a kill cuts out the foe's paper silhouette, which walks 3m on and bursts into flame for 200% attack damage. In the Elysian Fields your hits on a monster in its Turning count 25% more toward breaking it.", Art.Hex("d8f0a0"), true, PlayerClass.Ranger, true);
  case Power.GlasshuskMantle: return D("Glasshusk Mantle", Slot.Chest, "After a dash a glass shell absorbs 8% of your life for 2s, once every 6s. By day, when it breaks it throws a lane of light back at the attacker for 150% attack damage. By night it bursts into burning shards around you for 180% attack damage. In the Elysian Fields a perfect dodge against a night face raises the shell too.", Art.Hex("c8f0ff"), true, PlayerClass.Ranger, true);
  case Power.BrimstoneCovenant: return D("Brimstone Covenant", Slot.Gloves, "Your hits brand enemies, up to 3 brands for 4s. A branded enemy that dies raises a pillar of brimstone that deals 150% attack damage per brand around it. By day each enemy a pillar hits heals you 1% of your life, up to 5%. By night pillars brand everything they hit. In the Elysian Fields a pillar that kills a monster in its Turning counts as your Cut.", Art.Hex("ff9a34"), true, PlayerClass.Ranger, true);
  case Power.StillwaterStep: return D("Stillwater Step", Slot.Boots, "Hold still for 0.6s, attacks allowed, and a lotus 7m across blooms under you. It lasts while you stay on it, and 2s more. By day you regenerate 2% of your life per second on it and take 10% less damage. By night enemies on it burn for 90% attack damage per second. In the Elysian Fields Hushed monsters on your lotus do not drain your Dawnlight.", Art.Hex("9fe0d8"), true, PlayerClass.Ranger, true);
  case Power.PenumbraRing: return D("Penumbra Ring", Slot.Ring, "Every 12s your next hit casts a disc of penumbra under the target for 4s, 6m across: enemies on it take 20% more damage from you. By day they deal 15% less damage to you. By night they are slowed by 40%. In the Elysian Fields each kill on the disc gives you 1 Dawnlight.", Art.Hex("b8a0e0"), true, PlayerClass.Ranger, true);
  case Power.RelicTurningGate: return R("Relic of the Turning Gate", Slot.Amulet, "Kills inside your open gate take 2s off its cooldown.", RelicColor, true, PlayerClass.Ranger, "The Turning Gate", "Open a gate 8m across at your cursor for 8s that turns the hour inside it. By day it is a gate of night: enemies inside take 25% more damage from you and are slowed by 20%. By night it is a gate of day: you regenerate 2% of your life per second inside, enemies inside lose their night strength against you, and in the Elysian Fields it holds the dark back like your own light.", 40);
  case Power.DawnwardHalo: return D("Dawnward Halo", Slot.Helm, "Every 4th hit drops a white feather at the target, up to 5 for 8s each. By day stepping on one heals 3% of your life and grants +8% damage for 6s, stacking 5 times. By night the feathers turn black and burst when an enemy crosses them, for 150% attack damage. In the Elysian Fields a day feather also gives you 3 Dawnlight.", Art.Hex("fff4d6"), true, PlayerClass.Ranger, true);
  case Power.BothHoursLantern: return D("Lantern of Both Hours", Slot.Offhand, "It ignores the hour: every 10s in combat it swings between sun and ember by itself. Sun swing: critical hits heal 0.5% of your life, up to 5% a second. Ember swing: critical hits mark the enemy, and your next sun-swing critical hit on it releases a sunburst for 250% attack damage, once per enemy every 10s. In the Elysian Fields your Dawnlight does not drain during a sun swing.", Art.Hex("ffd88a"), true, PlayerClass.Ranger, true);
  // Power.None lands here too, so callers such as IsRelic and DyeFor check for None before relying
  // on Def.
  default: return D("?", Slot.Ring, "", Color.white); } }
 /// <summary>
 /// Reads the colour through a full Def lookup, so each call rebuilds the entry.
 /// </summary>
 public static Color PowerColor(Power p) { return Def(p).color; }
 /// <summary>
 /// Starts with the generic and class legendaries, then adds every mythic (relics included) that
 /// the class can use, in enum order. Contains skips any power already present, so no entry appears
 /// twice.
 /// </summary>
 public static List<Power> CodexFor(PlayerClass c) { var l = new List<Power>(genericLegs); l.AddRange(ClassLegs(c));
  foreach (Power p in Enum.GetValues(typeof(Power))) { if (p == Power.None || l.Contains(p)) continue; var d = Def(p); if (!d.mythic) continue; if (d.anyClass || d.cls == c) l.Add(p); }
  return l; }
 /// <summary>
 /// The default branch covers Taoist and any class without a case. GenerateCore draws from this
 /// list 75% of the time when it picks a legendary power at random.
 /// </summary>
 static Power[] ClassLegs(PlayerClass c) {
  switch (c) {
   case PlayerClass.Ranger: return new[] { Power.Gale, Power.HawkEye, Power.FoxCloak, Power.EternalRain };
   case PlayerClass.Warrior: return new[] { Power.OathBulwark, Power.WarlordCleaver, Power.WhirlingGauntlets };
   case PlayerClass.Duelist: return new[] { Power.TwinFangs, Power.Shadowweave, Power.LotusPetals };
   case PlayerClass.Soulreaper: return new[] { Power.ReapersCrescent, Power.DrownedLantern, Power.GravewardShroud };
   // Awakened has eleven class legendaries, so each one is rarer per roll than a Warrior's three.
   case PlayerClass.Awakened: return new[] { Power.SealedRiftblade, Power.ThousandPetalEdge, Power.HundredBlows, Power.SpiralCore, Power.WandererKasa, Power.CalmOniMask, Power.WhiteCaptainHaori, Power.WeightedBands, Power.FlashStepTabi, Power.LimiterRing, Power.WanderingBeads };
   default: return new[] { Power.PhoenixStaff, Power.TidecallerOrb, Power.EquilibriumRobes }; } }
 /// <summary>
 /// The any-class legendary pool, drawn 25% of the time in GenerateCore and always listed first by
 /// CodexFor.
 /// </summary>
 static readonly Power[] genericLegs = { Power.Windwalker, Power.Eclipse, Power.Ember, Power.Executioner, Power.Earthbreaker,
  Power.Skaterunners, Power.Stylebound, Power.Perfectionist, Power.AlchemistsCharm, Power.VanguardPhial };
 /// <summary>
 /// Affix candidates for each slot. The default branch serves Ring and Amulet with the widest list.
 /// Chest has only four, so a Mythic chest, which takes four affixes, uses the whole pool.
 /// </summary>
 static Stat[] Pool(Slot s) { switch (s) {
  case Slot.Weapon: return new[] { Stat.DamagePct, Stat.AttackSpeed, Stat.CritChance, Stat.CritDamage, Stat.LifeOnHit, Stat.EnergyGain, Stat.FireDamage, Stat.FrostDamage, Stat.ArcaneDamage };
  case Slot.Offhand: return new[] { Stat.DamagePct, Stat.CritChance, Stat.Armor, Stat.MaxHp, Stat.Cdr, Stat.EnergyGain, Stat.FireDamage, Stat.FrostDamage };
  case Slot.Helm: return new[] { Stat.MaxHp, Stat.CritChance, Stat.Cdr, Stat.HpRegen, Stat.Armor, Stat.MagicFind };
  case Slot.Chest: return new[] { Stat.MaxHp, Stat.Armor, Stat.HpRegen, Stat.DamagePct };
  case Slot.Gloves: return new[] { Stat.AttackSpeed, Stat.CritChance, Stat.CritDamage, Stat.DamagePct, Stat.LifeOnHit, Stat.FireDamage, Stat.FrostDamage, Stat.ArcaneDamage };
  case Slot.Boots: return new[] { Stat.MoveSpeed, Stat.MaxHp, Stat.Armor, Stat.Cdr, Stat.GoldFind };
  default: return new[] { Stat.DamagePct, Stat.AttackSpeed, Stat.CritChance, Stat.CritDamage, Stat.MaxHp, Stat.Cdr, Stat.LifeOnHit, Stat.EnergyGain, Stat.HpRegen, Stat.FireDamage, Stat.FrostDamage, Stat.ArcaneDamage, Stat.GoldFind, Stat.MagicFind }; } }
 /// <summary>
 /// Scores a random affix from 0 to 1 against its roll range at the item's level. Implicit stats,
 /// and stats RollValue has no range for, return -1, so averages skip them.
 /// </summary>
 public static float RollQuality(Item it, StatRoll s) {
  // inf starts as the item level and each case scales it by that stat's per-level growth in
  // RollValue. Stats with no level term set it to 0.
  if (s.implicitStat) return -1; float lo, hi, inf = it.ilvl;
  switch (s.stat) {
   case Stat.DamagePct: lo = 4; hi = 10; inf *= 0.6f; break;
   case Stat.AttackSpeed: lo = 4; hi = 9; inf *= 0.3f; break;
   case Stat.CritChance: lo = 2; hi = 4.5f; inf *= 0.15f; break;
   case Stat.CritDamage: lo = 10; hi = 25; inf *= 1.5f; break;
   case Stat.MaxHp: lo = 10; hi = 25; inf *= 6; break;
   case Stat.Armor: lo = 5; hi = 12; inf *= 3; break;
   case Stat.MoveSpeed: lo = 3; hi = 7; inf = 0; break;
   case Stat.Cdr: lo = 3; hi = 8; inf = 0; break;
   case Stat.LifeOnHit: lo = 1; hi = 3; inf *= 0.5f; break;
   case Stat.EnergyGain: lo = 6; hi = 15; inf = 0; break;
   case Stat.HpRegen: lo = 0.5f; hi = 1.5f; inf *= 0.2f; break;
   case Stat.FireDamage: case Stat.FrostDamage: case Stat.ArcaneDamage: lo = 6; hi = 14; inf *= 0.5f; break;
   case Stat.GoldFind: lo = 10; hi = 30; inf = 0; break;
   case Stat.MagicFind: lo = 5; hi = 15; inf = 0; break;
   default: return -1; }
  // Undoes the multipliers applied when the stat was rolled: 1.15 for Legendary and above, and 1.3
  // when the name marks the item Primal.
  float umul = (it.rarity >= Rarity.Legendary ? 1.15f : 1f) * (IsPrimal(it) ? 1.3f : 1f);
  // For example, DamagePct rolled 12 on a Rare ilvl 10 item gives umul 1 and inf 6, so (12 - 6 -
  // 4) / 6 ≈ 0.33. Values outside the range clamp to 0 or 1.
  return Mathf.Clamp01((s.value / umul - inf - lo) / (hi - lo)); }
 /// <summary>
 /// Rolls every non-implicit stat again at the item's level, using the same rarity and Primal
 /// multipliers as RollQuality. Implicit stats, which include fixed power bonuses, keep their
 /// value. Each new value is rounded and is at least 1.
 /// </summary>
 public static void RerollAffixes(Item it) {
  float umul = (it.rarity >= Rarity.Legendary ? 1.15f : 1f) * (IsPrimal(it) ? 1.3f : 1f);
  for (int i = 0; i < it.stats.Count; i++) { var s = it.stats[i]; if (s.implicitStat) continue;
   s.value = Mathf.Max(1, Mathf.Round(RollValue(s.stat, it.ilvl) * umul)); it.stats[i] = s; } }
 /// <summary>
 /// Averages the scores of the stats that can be scored. An item with only implicit stats, such as
 /// a Common, returns -1.
 /// </summary>
 public static float AvgRollQuality(Item it) {
  float sum = 0; int n = 0;
  foreach (var s in it.stats) { float q = RollQuality(it, s); if (q >= 0) { sum += q; n++; } }
  return n > 0 ? sum / n : -1; }
 /// <summary>
 /// Base range plus growth per level L, matching the lo, hi and inf table in RollQuality.
 /// CritChance snaps to halves: at L 10 a draw of 3.1 gives 4.6, then 9.2 rounds to 9, giving 4.5.
 /// HpRegen snaps to tenths. WeaponDamage, and any stat not listed, returns 1.
 /// </summary>
 static float RollValue(Stat s, int L) {
  switch (s) {
   case Stat.DamagePct: return UnityEngine.Random.Range(4f, 10f) + L * 0.6f;
   case Stat.AttackSpeed: return UnityEngine.Random.Range(4f, 9f) + L * 0.3f;
   case Stat.CritChance: return Mathf.Round((UnityEngine.Random.Range(2f, 4.5f) + L * 0.15f) * 2) / 2;
   case Stat.CritDamage: return UnityEngine.Random.Range(10f, 25f) + L * 1.5f;
   case Stat.MaxHp: return UnityEngine.Random.Range(10f, 25f) + L * 6f;
   case Stat.Armor: return UnityEngine.Random.Range(5f, 12f) + L * 3f;
   case Stat.MoveSpeed: return UnityEngine.Random.Range(3f, 7f);
   case Stat.Cdr: return UnityEngine.Random.Range(3f, 8f);
   case Stat.LifeOnHit: return UnityEngine.Random.Range(1f, 3f) + L * 0.5f;
   case Stat.EnergyGain: return UnityEngine.Random.Range(6f, 15f);
   case Stat.HpRegen: return Mathf.Round((UnityEngine.Random.Range(0.5f, 1.5f) + L * 0.2f) * 10) / 10;
   case Stat.FireDamage: case Stat.FrostDamage: case Stat.ArcaneDamage: return UnityEngine.Random.Range(6f, 14f) + L * 0.5f;
   case Stat.GoldFind: return UnityEngine.Random.Range(10f, 30f);
   case Stat.MagicFind: return UnityEngine.Random.Range(5f, 15f);
  }
  return 1; }
 /// <summary>
 /// An item with a power takes the power's colour. Otherwise a Magic or Rare item draws from its
 /// own palette, and everything else draws from commonDyes.
 /// </summary>
 static Color DyeFor(Item it) {
  if (it.power != Power.None) return PowerColor(it.power);
  if (it.rarity == Rarity.Magic) return magicDyes[UnityEngine.Random.Range(0, magicDyes.Length)];
  if (it.rarity == Rarity.Rare) return rareDyes[UnityEngine.Random.Range(0, rareDyes.Length)];
  return commonDyes[UnityEngine.Random.Range(0, commonDyes.Length)]; }
 /// <summary>
 /// The pity counter lives in SharedLootPity, so every read and write here goes through that shared
 /// store.
 /// </summary>
 public static int rollsSinceLegendary {
  get { return SharedLootPity.Value; }
  set { SharedLootPity.Value = value; }
 }
 /// <summary>
 /// Puts a saved counter value back into SharedLootPity.
 /// </summary>
 public static void RestorePity(int value) { SharedLootPity.Restore(value); }
 // natural drops thin out from level 60, and more from level 90
 public static float LateDropMul(int level) { return level >= 60 ? (level >= 90 ? 0.4f : 0.55f) : 1f; }
 // each world has its own luck on legendary rolls
 public static float RegionLuck { get {
  // The luck multiplies the Legendary chance in RollRarity and the colossus Legendary chance in
  // DropFromCore. Elysium defers to ElyLoot.Luck, and any other map gives 1.
  return World.Map == MapId.Amberhold ? LiveConfig.F("amber.luck", 1.2f, 1, 1.6f)
   : World.Map == MapId.LodestarReaches ? LiveConfig.F("lode.luck", 1.25f, 1, 1.6f)
   : World.Map == MapId.Elysium ? ElyLoot.Luck : 1f; } }
 // the luck bonus applied while dropping loot inside a dungeon
 public static float DepthsLuck { get { return LiveConfig.F("depths.luck", 1.2f, 1, 2f); } }
 /// <summary>
 /// Falls back to level 1 when no Player.I exists, which keeps LateDropMul at 1.
 /// </summary>
 static int HeroLevel { get { return Player.I ? Player.I.level : 1; } }
 /// <summary>
 /// Rolls Legendary first, using pity, and otherwise picks Common, Magic or Rare from a 0 to 100
 /// score. min raises only that second path. The bonus adds straight onto the score.
 /// </summary>
 public static Rarity RollRarity(float magicFind, Rarity min = Rarity.Common, float bonus = 0f) {
  // Counts every call, so the pity grows with each rarity roll and not only with drops that
  // produce items.
  rollsSinceLegendary++;
  float late = LateDropMul(HeroLevel);
  // Pity starts after 400 rolls, or 700 once LateDropMul drops below 1 at level 60. Each roll past
  // that adds 0.00005, so 600 rolls at level 30 give 0.01.
  float pity = Mathf.Max(0, rollsSinceLegendary - (late < 1 ? 700 : 400)) * 0.00005f;
  // For example, magic find 100 at level 30 gives (0.003 + 0.001) × 1 = 0.004, or 0.014 with that
  // pity, before the region, night and dungeon multipliers. A Legendary result resets the counter
  // to 0.
  if (UnityEngine.Random.value < ((0.003f + Mathf.Min(magicFind, 300) * 0.00001f) * late + pity)
   * RegionLuck * dropLuck * depthsLuck) { rollsSinceLegendary = 0; return Rarity.Legendary; }
  // Magic find adds up to 8 points: 0.12 per point, capped from about 67 upward.
  float r = UnityEngine.Random.value * 100f + Mathf.Min(magicFind * 0.12f, 8f) + bonus;
  // At depthsLuck 1, a score above 92 is Rare and above 67 is Magic. At 1.2 the cuts move to 90.4
  // and 60.4.
  Rarity roll = r > 100f - 8f * depthsLuck ? Rarity.Rare : r > 100f - 33f * depthsLuck ? Rarity.Magic : Rarity.Common;
  return roll >= min ? roll : min; }
 /// <summary>
 /// Falls back to Ranger when no Player.I exists.
 /// </summary>
 static PlayerClass CurrentClass { get { return Player.I ? Player.I.cls : PlayerClass.Ranger; } }
 /// <summary>
 /// Passes no position, so the Lodestar and Elysium area affinity and area names never apply.
 /// </summary>
 public static Item Generate(int ilvl, Rarity rarity, Slot? forced = null, Power forcedPower = Power.None) {
  return GenerateCore(ilvl, rarity, forced, forcedPower, null); }
 /// <summary>
 /// The position lets GenerateCore look up area affinity and names, but only when neither slot nor
 /// power is forced.
 /// </summary>
 public static Item GenerateAt(Vector3 dropPosition, int ilvl, Rarity rarity, Slot? forced = null, Power forcedPower = Power.None) {
  return GenerateCore(ilvl, rarity, forced, forcedPower, dropPosition); }
 /// <summary>
 /// Decides the power and slot, adds the implicit stat, draws affixes and fixed power bonuses, then
 /// sets the style, name, tier and dye. Area names and the Primal roll come last, so they see the
 /// final name.
 /// </summary>
 static Item GenerateCore(int ilvl, Rarity rarity, Slot? forced = null, Power forcedPower = Power.None, Vector3? dropPosition = null) {
  // Area lookups run only for a positioned drop with nothing forced. Otherwise -1 is passed on to
  // TryAffinity and ApplyName.
  var cls = CurrentClass; int lodeArea = dropPosition.HasValue && !forced.HasValue && forcedPower == Power.None ? LodeLoot.AreaAt(dropPosition.Value) : -1;
  int elyArea = dropPosition.HasValue && !forced.HasValue && forcedPower == Power.None ? ElyLoot.AreaAt(dropPosition.Value) : -1;
  var it = new Item { ilvl = Mathf.Max(1, ilvl), rarity = rarity };
  // A forced power, or a Legendary rarity, leads to a power. Otherwise a forced slot is used, or a
  // random slot: under 0.24 Weapon, under 0.36 Offhand, else Range(2, 8), one of enum values 2 to
  // 7.
  if (forcedPower != Power.None || rarity == Rarity.Legendary) { Power p = forcedPower;
   // Tries Lodestar area affinity, then Elysium, and only if both fail draws a class legendary
   // (75%) or a generic one (25%).
   if (p == Power.None && !LodeLoot.TryAffinity(lodeArea, out p) && !ElyLoot.TryAffinity(elyArea, out p)) { var lp = UnityEngine.Random.value < 0.75f ? ClassLegs(cls) : genericLegs; p = lp[UnityEngine.Random.Range(0, lp.Length)]; }
   // A mythic power lifts the rarity to Mythic. An any-class power is tagged for the current hero,
   // and a bound one for its defined class.
   var pd = Def(p); it.power = p; it.slot = pd.slot; if (pd.mythic) it.rarity = Rarity.Mythic; it.anyClass = pd.anyClass; it.forClass = pd.anyClass ? cls : pd.cls;
  } else if (forced.HasValue) it.slot = forced.Value;
  else { float r = UnityEngine.Random.value; it.slot = r < 0.24f ? Slot.Weapon : r < 0.36f ? Slot.Offhand : (Slot)UnityEngine.Random.Range(2, 8); }
  // Weapon and off-hand items are always class-bound. A powerless one goes to the current class
  // 80% of the time and otherwise to one of the first four PlayerClass values.
  if (it.slot == Slot.Weapon || it.slot == Slot.Offhand) { if (it.power == Power.None) { it.anyClass = false;
    it.forClass = UnityEngine.Random.value < 0.8f ? cls : (PlayerClass)UnityEngine.Random.Range(0, 4); }
   else if (it.anyClass) { it.anyClass = false; it.forClass = cls; } }
  // The rarity multiplier for implicit stats runs from 1 for Common to 1.55 for Mythic.
  float rm = it.rarity == Rarity.Magic ? 1.1f : it.rarity == Rarity.Rare ? 1.22f : it.rarity == Rarity.Legendary ? 1.38f : it.rarity == Rarity.Mythic ? 1.55f : 1f;
  int L = it.ilvl;
  switch (it.slot) {
   // The class scales weapon damage. For example, a Warrior Rare at L 10 gives 31 × spread × 1.22
   // × 1.1, which is about 42 at a spread of 1.
   case Slot.Weapon: { float cm = it.forClass == PlayerClass.Warrior ? 1.1f : it.forClass == PlayerClass.Duelist ? 0.8f : it.forClass == PlayerClass.Taoist ? 1.05f : it.forClass == PlayerClass.Awakened ? 0.95f : 1f;
    it.stats.Add(new StatRoll { stat = Stat.WeaponDamage, value = Mathf.Round((7f + L * 2.4f) * UnityEngine.Random.Range(0.88f, 1.12f) * rm * cm), implicitStat = true }); break; }
   case Slot.Offhand:
    // The off-hand implicit follows the item's class: Armor for Warrior, Energy Gain for Taoist,
    // Damage % otherwise. StarterOffhand uses the same pattern.
    if (it.forClass == PlayerClass.Warrior) it.stats.Add(new StatRoll { stat = Stat.Armor, value = Mathf.Round((8f + L * 3.5f) * rm), implicitStat = true });
    else if (it.forClass == PlayerClass.Taoist) it.stats.Add(new StatRoll { stat = Stat.EnergyGain, value = Mathf.Round((8f + L * 0.5f) * rm), implicitStat = true });
    else it.stats.Add(new StatRoll { stat = Stat.DamagePct, value = Mathf.Round((3f + L * 0.4f) * rm), implicitStat = true }); break;
   // Ring crit snaps to halves: L 10 Common gives 2.5 × 2 = 5, then 5 / 2 = 2.5.
   case Slot.Ring: it.stats.Add(new StatRoll { stat = Stat.CritChance, value = Mathf.Round((1.5f + L * 0.1f) * rm * 2) / 2, implicitStat = true }); break;
   case Slot.Amulet: it.stats.Add(new StatRoll { stat = Stat.DamagePct, value = Mathf.Round((3f + L * 0.4f) * rm), implicitStat = true }); break;
   // Helm, Chest, Gloves and Boots all get a randomised Armor implicit.
   default: it.stats.Add(new StatRoll { stat = Stat.Armor, value = Mathf.Round((4f + L * 2.2f) * UnityEngine.Random.Range(0.85f, 1.15f) * rm), implicitStat = true }); break; }
  // Common gets no affixes, Magic 1 or 2, Rare 3 or 4 (the integer Range excludes its top), Mythic
  // 4, and Legendary 3.
  int affixes = it.rarity == Rarity.Common ? 0 : it.rarity == Rarity.Magic ? UnityEngine.Random.Range(1, 3)
   : it.rarity == Rarity.Rare ? UnityEngine.Random.Range(3, 5) : it.rarity == Rarity.Mythic ? 4 : 3;
  // Draws affixes without replacement from the slot pool. The loop ends early if the pool runs
  // out.
  var pool = new List<Stat>(Pool(it.slot)); var chosen = new List<Stat>(); bool hadElem = false;
  for (int i = 0; i < affixes && pool.Count > 0; i++) { var s = pool[UnityEngine.Random.Range(0, pool.Count)]; pool.Remove(s);
   // Allows at most one elemental affix. A second one is discarded and i is stepped back, so the
   // count still reaches its target if the pool allows it.
   if (s == Stat.FireDamage || s == Stat.FrostDamage || s == Stat.ArcaneDamage) { if (hadElem) { i--; continue; } hadElem = true; }
   // Legendary and Mythic affixes get ×1.15, the factor that RollQuality and RerollAffixes divide
   // back out.
   chosen.Add(s); it.stats.Add(new StatRoll { stat = s, value = Mathf.Round(RollValue(s, L) * (it.rarity >= Rarity.Legendary ? 1.15f : 1f)) }); }
  // Marks where the fixed power bonuses start, so the loop that follows flags only those as
  // implicit.
  int bonusFrom = it.stats.Count;
  // Adds fixed stats tied to the power. Get checks keep an existing elemental affix from being
  // joined by a second one of the same element.
  switch (it.power) {
   case Power.Windwalker: case Power.TyrantHooves: it.stats.Add(new StatRoll { stat = Stat.MoveSpeed, value = 10 }); break;
   case Power.GreymawFang: it.stats.Add(new StatRoll { stat = Stat.MoveSpeed, value = 15 }); break;
   case Power.GildedCrown: it.stats.Add(new StatRoll { stat = Stat.GoldFind, value = 60 }); it.stats.Add(new StatRoll { stat = Stat.MagicFind, value = 30 }); break;
   case Power.VagrantPurse: it.stats.Add(new StatRoll { stat = Stat.GoldFind, value = 100 }); break;
   case Power.FrozenCrown: case Power.AvalancheCore: it.stats.Add(new StatRoll { stat = Stat.FrostDamage, value = 25 }); break;
   // The Arcane bonus is added only when no Arcane affix rolled, while the +5 crit is added in
   // both cases.
   case Power.Stormcaller: case Power.Skybreaker: if (it.Get(Stat.ArcaneDamage) <= 0) it.stats.Add(new StatRoll { stat = Stat.ArcaneDamage, value = Mathf.Round(18 + L * 0.6f) });
    it.stats.Add(new StatRoll { stat = Stat.CritChance, value = 5 }); break;
   case Power.WintersBite: if (it.Get(Stat.FrostDamage) <= 0) it.stats.Add(new StatRoll { stat = Stat.FrostDamage, value = Mathf.Round(18 + L * 0.6f) });
    it.stats.Add(new StatRoll { stat = Stat.AttackSpeed, value = 8 }); break;
   case Power.Sunforge: if (it.Get(Stat.FireDamage) <= 0) it.stats.Add(new StatRoll { stat = Stat.FireDamage, value = Mathf.Round(20 + L * 0.7f) }); break;
   case Power.LeviathanTide: it.stats.Add(new StatRoll { stat = Stat.HpRegen, value = Mathf.Round(4 + L * 0.3f) }); break;
   case Power.Ember: case Power.PhoenixStaff: case Power.CinderwingMantle: case Power.MoltenGrip: case Power.SerpentCoil:
    if (it.Get(Stat.FireDamage) <= 0) it.stats.Add(new StatRoll { stat = Stat.FireDamage, value = Mathf.Round(10 + L * 0.5f) }); break;
   case Power.TidecallerOrb: case Power.ShardmotherHeart: case Power.MirrorVeil:
    if (it.Get(Stat.ArcaneDamage) <= 0) it.stats.Add(new StatRoll { stat = Stat.ArcaneDamage, value = Mathf.Round(10 + L * 0.5f) }); break;
   // These powers get no fixed stat. They are listed explicitly, next to the powers that are
   // simply not listed.
   case Power.EquilibriumRobes: case Power.WeaversSilk: case Power.GulpsGullet: case Power.SkragsFuse: break; }
  // Fixed power bonuses are not random affixes, so they are marked implicit and keep their value.
  for (int k = bonusFrom; k < it.stats.Count; k++) { var b = it.stats[k]; b.implicitStat = true; it.stats[k] = b; }
  // From L 20, a Soulreaper item picks a random style in place of one tied to its level. Weapon
  // and off-hand items test their own class, and other slots test the hero's class.
  var kitCls = it.forClass; bool crescent = L >= 20 && (it.slot <= Slot.Offhand ? kitCls : cls) == PlayerClass.Soulreaper;
  int style; string baseName;
  // The style index is L / 4 plus -1 or 0. For example, L 13 gives index 2 or 3, which for a
  // Ranger is Longbow or Composite Bow, clamped to the table. Off-hands use L / 6 over four names.
  if (it.slot == Slot.Weapon) { var names = weaponNames[kitCls]; style = Mathf.Clamp(L / 4 + UnityEngine.Random.Range(-1, 1), 0, names.Length - 1); if (crescent) style = UnityEngine.Random.Range(0, names.Length); baseName = names[style]; }
  else if (it.slot == Slot.Offhand) { var names = offNames[kitCls]; style = Mathf.Clamp(L / 6 + UnityEngine.Random.Range(-1, 1), 0, names.Length - 1); if (crescent) style = UnityEngine.Random.Range(0, names.Length); baseName = names[style]; }
  else { bool rArmor = cls == PlayerClass.Soulreaper && it.slot <= Slot.Boots; var names = rArmor ? reaperArmorNames[(int)it.slot - 2] : armorNames[(int)it.slot - 2]; style = Mathf.Clamp(L / 4 + UnityEngine.Random.Range(-1, 1), 0, names.Length - 1); if (rArmor && crescent) style = UnityEngine.Random.Range(0, names.Length); baseName = names[style]; }
  // Stores the style one-based. The armor branch above indexed its tables with (int)slot - 2, so
  // Helm through Amulet follow Weapon and Offhand in the Slot enum.
  it.appearanceBase = style + 1;
  switch (it.rarity) {
   case Rarity.Common: it.name = baseName; break;
   // A Magic name takes a prefix from the first affix and a suffix from the second, for example
   // "Swift Longbow of the Bear". With no affixes it keeps the base name.
   case Rarity.Magic: it.name = baseName; if (chosen.Count > 0) it.name = prefix[chosen[0]] + " " + baseName; if (chosen.Count > 1) it.name += " " + suffix[chosen[1]]; break;
   // A Rare name ignores the base and stats and joins two random parts.
   case Rarity.Rare: it.name = rareA[UnityEngine.Random.Range(0, rareA.Length)] + " " + rareB[UnityEngine.Random.Range(0, rareB.Length)]; break;
   // Legendary and Mythic take the power's name from Def.
   default: it.name = Def(it.power).name; break; }
  // The tier is L / 5 clamped to 0–2, plus 1 for Rare and above. Legendary and above are set to 3.
  // A Rare at L 7 gives 1 + 1 = 2.
  it.tier = Mathf.Clamp(L / 5, 0, 2) + (it.rarity >= Rarity.Rare ? 1 : 0); if (it.rarity >= Rarity.Legendary) it.tier = 3;
  it.tier = Mathf.Clamp(it.tier, 0, 3);
  // Runs after the power and rarity are final, since both decide the dye.
  it.dye = DyeFor(it);
  LodeLoot.ApplyName(it, lodeArea);
  // With no position, Vector3.zero is passed along with the elyArea, which is -1 in that case.
  ElyLoot.ApplyName(it, elyArea, dropPosition ?? Vector3.zero);
  // Runs last, so the "Primal " prefix wraps the finished, area-adjusted name.
  MaybePrimal(it);
  return it; }
 /// <summary>
 /// Adds two item levels on top of whatever the caller passes.
 /// </summary>
 public static Item Mythic(Power p, int ilvl) { return Generate(ilvl + 2, Rarity.Mythic, null, p); }
 // past the first maps, Legendary and better items sometimes turn Primal
 static void MaybePrimal(Item it) {
  // Only maps at or past StarfallWastes in MapId order, and only Legendary or Mythic items,
  // qualify.
  if (World.Map < MapId.StarfallWastes || it.rarity < Rarity.Legendary) return;
  // Mythic items turn Primal 12% of the time, Legendary items 6%.
  if (UnityEngine.Random.value > (it.rarity == Rarity.Mythic ? 0.12f : 0.06f)) return;
  MakePrimal(it); }
 /// <summary>
 /// Calling this again has no effect, because IsPrimal reads the name prefix.
 /// </summary>
 public static void MakePrimal(Item it) {
  if (IsPrimal(it)) return;
  // Scales every stat, implicit ones included, by 1.3 and rounds to tenths, so 42 weapon damage
  // becomes 54.6.
  for (int i = 0; i < it.stats.Count; i++) { var s = it.stats[i]; s.value = Mathf.Round(s.value * 1.3f * 10) / 10; it.stats[i] = s; }
  // Adds one extra stat from the slot pool that the item does not already have, rolled at ×1.3. If
  // every pool stat is present, none is added.
  var cand = new List<Stat>(Pool(it.slot)); cand.RemoveAll(s => it.Get(s) > 0);
  if (cand.Count > 0) { var bonus = cand[UnityEngine.Random.Range(0, cand.Count)];
   it.stats.Add(new StatRoll { stat = bonus, value = Mathf.Round(RollValue(bonus, it.ilvl) * 1.3f) }); }
  // The prefix is the only Primal marker, so renaming an item changes what IsPrimal, RollQuality
  // and RerollAffixes see.
  it.name = "Primal " + it.name; it.tier = 3; }
 /// <summary>
 /// Null items and unnamed items count as not Primal.
 /// </summary>
 public static bool IsPrimal(Item it) { return it != null && it.name != null && it.name.StartsWith("Primal "); }
 /// <summary>
 /// A flat 25% gives Leviathan's Tide to anyone. Otherwise each class gets its elemental mythic,
 /// and Soulreaper and Awakened get the Tide again.
 /// </summary>
 public static Power ElementalFor(PlayerClass c) {
  if (UnityEngine.Random.value < 0.25f) return Power.LeviathanTide;
  switch (c) {
   case PlayerClass.Warrior: return Power.Skybreaker;
   case PlayerClass.Duelist: return Power.WintersBite;
   case PlayerClass.Taoist: return Power.Sunforge;
   case PlayerClass.Soulreaper: case PlayerClass.Awakened: return Power.LeviathanTide;
   default: return Power.Stormcaller; } }
 /// <summary>
 /// Builds a fixed level 1 Common weapon. Weapon damage is 7 for Duelist, 10 for Warrior and 9 for
 /// the other classes, with no random affixes.
 /// </summary>
 public static Item StarterWeapon(PlayerClass c) {
  var it = new Item { name = c == PlayerClass.Awakened ? "Practice Blade" : c == PlayerClass.Soulreaper ? "Notched Scythe"
    : c == PlayerClass.Duelist ? "Worn Dirk" : c == PlayerClass.Warrior ? "Rusty Sword" : c == PlayerClass.Ranger ? "Training Bow" : "Novice Staff",
   slot = Slot.Weapon, rarity = Rarity.Common, ilvl = 1, anyClass = false, forClass = c, dye = Art.Hex("8a7a6a"), appearanceBase = 1 };
  // The damage stat is implicit, so RollQuality skips it and RerollAffixes leaves it alone.
  it.stats.Add(new StatRoll { stat = Stat.WeaponDamage, value = c == PlayerClass.Duelist ? 7 : c == PlayerClass.Warrior ? 10 : 9, implicitStat = true });
  return it; }
 /// <summary>
 /// Uses the same class split as the GenerateCore off-hand implicit, at fixed values.
 /// </summary>
 public static Item StarterOffhand(PlayerClass c) {
  var it = new Item { name = c == PlayerClass.Awakened ? "Cloth Wraps" : c == PlayerClass.Soulreaper ? "Tallow Lantern"
    : c == PlayerClass.Duelist ? "Chipped Dagger" : c == PlayerClass.Warrior ? "Wooden Buckler" : c == PlayerClass.Ranger ? "Old Quiver" : "Paper Talisman",
   slot = Slot.Offhand, rarity = Rarity.Common, ilvl = 1, anyClass = false, forClass = c, dye = Art.Hex("8a7a6a"), appearanceBase = 1 };
  if (c == PlayerClass.Warrior) it.stats.Add(new StatRoll { stat = Stat.Armor, value = 10, implicitStat = true });
  else if (c == PlayerClass.Taoist) it.stats.Add(new StatRoll { stat = Stat.EnergyGain, value = 8, implicitStat = true });
  else it.stats.Add(new StatRoll { stat = Stat.DamagePct, value = 3, implicitStat = true });
  return it; }
 // kind 0 normal | 1 elite | 2 colossus | 3 boss | 4 royal chest | 5 rift chest | 6 absolution monster (tier in absTier)
 public static void DropFrom(Vector3 pos, int level, int kind, float gearMul = 1f, bool earlyNatural = false, bool earlyColossus = false, bool initialSource = false, int sourcePolicyVersion = 3, int absTier = 0) {
  // depthsLuck is raised for drops inside a dungeon. The finally block puts it back to 1 even if
  // generation throws, so later calls elsewhere are not boosted.
  if (Net.SharedLootScopeRequired) return;
  depthsLuck = WorldGen.InDungeon(pos) ? DepthsLuck : 1f;
  try { DropFromCore(pos, level, kind, gearMul, earlyNatural, earlyColossus, initialSource, sourcePolicyVersion, absTier); }
  finally { depthsLuck = 1f; } }
 /// <summary>
 /// Repeats the shared-loot guard so the body stays inert even when it is reached without DropFrom.
 /// </summary>
 static void DropFromCore(Vector3 pos, int level, int kind, float gearMul, bool earlyNatural, bool earlyColossus, bool initialSource, int sourcePolicyVersion, int absTier) {
  if (Net.SharedLootScopeRequired) return;
  // Night drops apply only to normal monsters in Elysium at a spot ElyLoot marks as night.
  bool night = kind == 0 && World.Map == MapId.Elysium && ElyLoot.NightDropAt(pos);
  // The cause tag passed to every spawn. Kind 3, and any kind not listed, ends in "chest". A
  // normal monster with gearMul above 1 gets "crown" while the hero is Lodestar on
  // LodestarReaches, and "sweet" otherwise.
  string cause = kind == 6 ? "absolution" : kind == 5 ? "rift_chest" : kind == 4 ? "royal_chest" : kind == 2 ? "colossus"
   : kind == 1 ? "elite" : kind == 0 ? (night ? "night" : gearMul > 1f ? (World.Map == MapId.LodestarReaches && Player.I != null && Player.I.Lodestar ? "crown" : "sweet") : "monster") : "chest";
  // Magic find is 0 without a player.
  float magicFind = Player.I != null ? Player.I.MagicFind : 0;
  // Marks an early colossus on a map that EarlyJourneyBalance01 includes. Such a colossus gets a
  // reduced loot level and fewer items.
  bool zeroGearWisp = kind == 2 && earlyColossus && EarlyJourneyBalance01.Includes(World.Map);
  // The Lumen Vale case of that colossus under source policy 3. It has its own capped level and
  // odds.
  bool earlySourceLive = zeroGearWisp && World.Map == MapId.LumenVale && sourcePolicyVersion == 3;
  // The first-source flag holds only on Lumen Vale with policy 3, and it cuts drops across several
  // kinds.
  bool firstSource = (initialSource || earlySourceLive) && World.Map == MapId.LumenVale && sourcePolicyVersion == 3;
  // The drop level gets 0 or 1 added. An early-source colossus on Lumen Vale is capped at level 6.
  int lvl = (earlySourceLive ? Mathf.Min(Mathf.Max(1, level), 6) : zeroGearWisp ? EarlyJourneyBalance01.ColossusLootLevel(World.Map, level) : level) + UnityEngine.Random.Range(0, 2);
  switch (kind) {
   // One gearRoll serves both checks: a low value gives gold and a high value gives gear. Neither,
   // one or both can happen, depending on the multipliers.
   case 0: float gearRoll = UnityEngine.Random.value;
    if (gearRoll < 0.28f * depthsLuck) LootDrop.SpawnGold(pos, GoldAmount(level, 2, 5), cause);
    // At the default gear chance of 0.24, gear drops when gearRoll is above 0.76. First-source
    // drops need a roll above 0.96.
    float chance = firstSource ? 0.04f : earlyNatural && EarlyJourneyBalance01.Includes(World.Map) ? 0.2f : 0.24f;
    if (gearRoll > 1f - chance * LiveConfig.F("drop.gear", 1f, 0, 3) * gearMul * SocialBonuses.NormalGearMultiplier * depthsLuck) {
     // Night luck is applied only while this one rarity roll runs and is reset in finally.
     if (night) { dropLuck = ElyLoot.NightLuck; try { LootDrop.SpawnItem(pos, GenerateAt(pos, lvl, RollRarity(magicFind), null, Power.None), cause: cause); } finally { dropLuck = 1f; } }
     else LootDrop.SpawnItem(pos, GenerateAt(pos, lvl, RollRarity(magicFind), null, Power.None), cause: cause); }
    // The relic chance is 0.000125 plus up to 0.00006 from magic find, which is capped at 300.
    MaybeRelic(pos, lvl, 0.000125f + Mathf.Min(magicFind, 300) * 0.0000002f, cause); break;
   // Elites always drop gold. A first-source elite gives one item half the time. Otherwise an
   // elite gives one item, or two with chance 0.5 × depthsLuck.
   case 1: LootDrop.SpawnGold(pos, GoldAmount(level, 8, 14), cause);
    if (firstSource) { if (UnityEngine.Random.value < 0.5f) LootDrop.SpawnItem(pos, GenerateAt(pos, lvl + 1, RollRarity(magicFind, Rarity.Common, 12f), null, Power.None), cause: cause); }
    else { int drops = UnityEngine.Random.value < 0.5f * depthsLuck ? 2 : 1;
     for (int d = 0; d < drops; d++) LootDrop.SpawnItem(pos, GenerateAt(pos, lvl + 1, RollRarity(magicFind, Rarity.Common, 12f), null, Power.None), cause: cause); }
    // The elite relic chance is fixed at 0.09%.
    MaybeRelic(pos, lvl, 0.0009f, cause); break;
   case 2:
    // Six separate gold piles.
    for (int i = 0; i < 6; i++) LootDrop.SpawnGold(pos, GoldAmount(level, 10, 20), cause);
    // The colossus always drops Rare or better. Legendary chance is 0.15 early-source, 0.5 for a
    // wisp, else LateDropMul × RegionLuck. At a factor of 1, the test fails only when Random.value
    // is exactly 1.
    LootDrop.SpawnItem(pos, GenerateAt(pos, lvl + 2, UnityEngine.Random.value < (earlySourceLive ? 0.15f : zeroGearWisp ? 0.5f : LateDropMul(level) * RegionLuck) * depthsLuck ? Rarity.Legendary : Rarity.Rare, null, Power.None), cause: cause);
    // Up to two more items with at least Magic rarity and a bonus of 20 on the rarity score.
    if (earlySourceLive) { if (UnityEngine.Random.value < 0.35f) LootDrop.SpawnItem(pos, GenerateAt(pos, lvl + 2, RollRarity(magicFind, Rarity.Magic, 20f), null, Power.None), cause: cause); }
    else for (int i = 0; i < 2; i++) LootDrop.SpawnItem(pos, GenerateAt(pos, lvl + 2, RollRarity(magicFind, Rarity.Magic, 20f), null, Power.None), cause: cause);
    // A fourth item for every colossus except the reduced wisp.
    if (!zeroGearWisp) LootDrop.SpawnItem(pos, GenerateAt(pos, lvl + 1, RollRarity(magicFind), null, Power.None), cause: cause);
    // Read once here, so every mythic check below shares the same dungeon boost.
    float mythicMul = MythicMul;
    // On Mirrormere the base chance is 12%, plus up to 2% from magic find capped at 100, spawned
    // 1.5 units to the left.
    if (World.Map == MapId.Mirrormere && UnityEngine.Random.value < (0.12f + Mathf.Min(magicFind,100)*0.0002f) * mythicMul)
     LootDrop.SpawnItem(pos + Vector3.left * 1.5f, Mythic(Power.TwinSuns, lvl), cause: cause);
    // Amberhold's Royal Jelly Fang uses the same 1.5 units to the left, so it and the Twin Suns
    // never stack on one map.
    if (World.Map == MapId.Amberhold && UnityEngine.Random.value < (LiveConfig.F("amber.fang", 0.12f, 0, 0.3f) + Mathf.Min(magicFind,100)*0.0002f) * mythicMul)
     LootDrop.SpawnItem(pos + Vector3.left * 1.5f, Mythic(Power.RoyalJellyFang, lvl), cause: cause);
    // Falling Stars can drop on maps at or past Mirrormere in MapId order and on the named later
    // maps, at 5% plus up to 1%.
    if (World.Map >= MapId.Mirrormere || World.Map == MapId.FallenHeaven || World.Map == MapId.WyrmspinePeaks
     || World.Map == MapId.HellforgeBastion || World.Map == MapId.SandsOfAeon || World.Map == MapId.MidnightCarnival || World.Map == MapId.ThornheartJungle
     || World.Map == MapId.StarweaveObservatory || World.Map == MapId.TidewreckShoals || World.Map == MapId.SleepingGiants || World.Map == MapId.HollowcrownNecropolis) {
      if (UnityEngine.Random.value < (0.05f + Mathf.Min(magicFind, 100) * 0.0001f) * mythicMul)
       LootDrop.SpawnItem(pos + Vector3.back * 1.5f, Mythic(Power.FallingStars, lvl), cause: cause); }
    // The base chance for an elemental mythic per map, from 0.26 in Elysium down to 0.015 for any
    // map not listed.
    float steep = World.Map == MapId.Elysium ? 0.26f : World.Map == MapId.LodestarReaches ? 0.25f : World.Map == MapId.Amberhold ? 0.24f : World.Map >= MapId.Mirrormere ? 0.23f : World.Map == MapId.FallenHeaven ? 0.22f : World.Map == MapId.WyrmspinePeaks ? 0.21f : World.Map == MapId.HellforgeBastion ? 0.20f : World.Map == MapId.SandsOfAeon ? 0.19f : World.Map == MapId.MidnightCarnival ? 0.18f : World.Map == MapId.ThornheartJungle ? 0.17f : World.Map == MapId.StarweaveObservatory ? 0.16f : World.Map == MapId.TidewreckShoals ? 0.15f : World.Map == MapId.SleepingGiants ? 0.14f : World.Map == MapId.HollowcrownNecropolis ? 0.13f : World.Map == MapId.PetalfallShrines ? 0.12f : World.Map == MapId.AurumSanctum ? 0.11f : World.Map == MapId.ShatteredRift ? 0.10f : World.Map == MapId.StormspireHeights ? 0.085f : World.Map == MapId.GloomrootHollow ? 0.075f : World.Map == MapId.StarfallWastes ? 0.065f : World.Map == MapId.SunkenMire ? 0.05f : World.Map == MapId.Emberfall ? 0.04f : World.Map == MapId.Frostfang ? 0.03f : 0.015f;
    // For example, Frostfang at level 50 with magic find 100 gives 0.03 + 0.01 = 0.04 before
    // mythicMul.
    if (UnityEngine.Random.value < (steep * LateDropMul(level) + Mathf.Min(magicFind, 100) * 0.0001f) * mythicMul)
     LootDrop.SpawnItem(pos + Vector3.forward * 1.5f, Mythic(ElementalFor(CurrentClass), lvl), cause: cause);
    // The colossus has the highest fixed relic chance of any kind, at 1%.
    MaybeRelic(pos, lvl, 0.01f, cause); break;
   case 3:
    // Three gold piles, then one graded item and usually a second one.
    for (int i = 0; i < 3; i++) LootDrop.SpawnGold(pos, GoldAmount(level, 6, 10), cause);
    // A single roll decides between the Legendary cut in rare and the Rare cut in leg.
    float roll = UnityEngine.Random.value;
    float rare = firstSource ? 0.01f : 0.05f, leg = firstSource ? 0.25f : 0.55f;
    // The dungeon boost scales the Legendary cut and the width of the Rare band. At 1.2, 0.05 and
    // 0.55 become 0.06 and 0.66.
    if (depthsLuck != 1f) { float span = leg - rare; rare *= depthsLuck; leg = rare + span * depthsLuck; }
    LootDrop.SpawnItem(pos, GenerateAt(pos, lvl + 1, roll < rare ? Rarity.Legendary : roll < leg ? Rarity.Rare : Rarity.Magic, null, Power.None), cause: cause);
    // First-source bosses skip the second item.
    if (!firstSource) LootDrop.SpawnItem(pos, GenerateAt(pos, lvl, RollRarity(magicFind, Rarity.Common, 12f), null, Power.None), cause: cause);
    MaybeRelic(pos, lvl, 0.0015f, cause); break;
   // Royal chests give a Rare or Legendary item. The Legendary chance comes from LiveConfig
   // amber.royalchest.
   case 4: for (int i = 0; i < 3; i++) LootDrop.SpawnGold(pos, GoldAmount(level, 6, 10), cause);
    float royalLegend = LiveConfig.F("amber.royalchest", 0.15f, 0.05f, 0.5f);
    LootDrop.SpawnItem(pos, GenerateAt(pos, lvl + 1, UnityEngine.Random.value < royalLegend ? Rarity.Legendary : Rarity.Rare, null, Power.None), cause: cause);
    // A second item with at least Magic rarity and a bonus of 20.
    LootDrop.SpawnItem(pos, GenerateAt(pos, lvl, RollRarity(magicFind, Rarity.Magic, 20f), null, Power.None), cause: cause);
    MaybeRelic(pos, lvl, 0.0015f, cause); break;
   // the rift's single reward chest, better the deeper the run goes
   case 5: for (int i = 0; i < 3; i++) LootDrop.SpawnGold(pos, GoldAmount(level, 6, 10), cause);
    // The main rift item's rarity comes from RiftChestRarity at the run level, not from magic
    // find.
    LootDrop.SpawnItem(pos, GenerateAt(pos, lvl + 1, RiftChestRarity(level), null, Power.None), cause: cause);
    LootDrop.SpawnItem(pos, GenerateAt(pos, lvl, RollRarity(magicFind, Rarity.Common, 12f), null, Power.None), cause: cause);
    MaybeRelic(pos, lvl, 0.0015f, cause); break;
   // an absolution horror: its loot goes by its tier
   case 6:
    // The whole drop is left to ElyLoot, with the tier forced into 1–3.
    ElyLoot.AbsolutionContents(pos, level, lvl, Mathf.Clamp(absTier, 1, 3), magicFind, cause); break; } }
 public static int NamedRareExtraBaseItems(MapId sourceMap, int sourcePolicyVersion = 3) {
  // Lumen Vale on source policy 3 gets no extra base items, and every other source gets 2.
  return sourceMap == MapId.LumenVale && sourcePolicyVersion == 3 ? 0 : 2; }
 // rift reward chest: Legendary odds climb with how deep the run goes;
 // from the configured floor level on, the chest is at least Rare
 public static float RiftChestLegend(int level) {
  // The base Legendary chance steps up with level, for example 0.09 at level 75. It is then scaled
  // by the rift.legend config and clamped to 0–1.
  return Mathf.Clamp01((level < 30 ? 0.05f : level < 60 ? 0.07f : level < 90 ? 0.09f : level < 140 ? 0.11f : level < 193 ? 0.13f : 0.15f)
   * LiveConfig.F("rift.legend", 1f, 0, 3)); }
 /// <summary>
 /// Shares one roll r between the Legendary test and the Rare test below it.
 /// </summary>
 public static Rarity RiftChestRarity(int level) {
  float legend = RiftChestLegend(level);
  float r = UnityEngine.Random.value;
  if (r < legend) return Rarity.Legendary;
  // At or above the rareFloor config level, 30 unless configured, anything short of Legendary
  // becomes Rare.
  if (level >= Mathf.RoundToInt(LiveConfig.F("rift.rareFloor", 30f, 1, 1000f))) return Rarity.Rare;
  // Below the floor, Rare needs r below legend + 0.5. At level 10 that is 0.55, and Magic comes
  // otherwise.
  return r < legend + 0.5f ? Rarity.Rare : Rarity.Magic; }
 // multiplier on the named-mythic drop chances
 public static float MythicMul { get {
  // Reads the depthsLuck field, so the dungeon boost applies only inside a DropFrom call.
  return LiveConfig.F("drop.mythic", 1f, 0, 5) * TwitchLink.MythicMul * depthsLuck; } }
 /// <summary>
 /// For example, level 10, a draw of 3 in the range 2–5 and 50% gold find give 10 × 3 × 1.5 + 1 =
 /// 46. The result is at least 1.
 /// </summary>
 public static int GoldAmount(int level, float min, float max) {
  float gf = Player.I != null ? Player.I.GoldFind : 0, streak = Player.I != null ? Player.I.StreakMul : 1,
   mul = LiveConfig.F("gold.mul", 1f, 0, 5);
  return Mathf.Max(1, Mathf.RoundToInt(level * UnityEngine.Random.Range(min, max) * (1 + gf / 100f) * streak * mul + 1)); }

 // --- tables ---
 static readonly Dictionary<PlayerClass, string[]> weaponNames = new Dictionary<PlayerClass, string[]> {
  { PlayerClass.Ranger, new[]{ "Shortbow", "Hunting Bow", "Longbow", "Composite Bow", "War Bow", "Elven Greatbow" } },
  { PlayerClass.Warrior, new[]{ "Short Sword", "Arming Sword", "Broadsword", "Bastard Sword", "Knight's Blade", "Runeblade" } },
  { PlayerClass.Duelist, new[]{ "Dirk", "Stiletto", "Kris", "Fang Knife", "Shadow Kukri", "Moonblade" } },
  { PlayerClass.Taoist, new[]{ "Oak Staff", "Bamboo Staff", "Jade Staff", "Crescent Staff", "Dragon Staff", "Celestial Staff" } },
  { PlayerClass.Soulreaper, new[]{ "Field Scythe", "Reaping Hook", "Grave Scythe", "Moon Sickle", "Wraith Scythe", "Requiem Scythe" } },
  { PlayerClass.Awakened, new[]{ "Practice Blade", "Wanderer's Edge", "Moonlit Blade", "Riftblade", "Echo Edge", "Blade of First Light" } } };
 /// <summary>
 /// Four names per class, matching the clamp to index 3 that off-hand styles reach from L 18
 /// onward.
 /// </summary>
 static readonly Dictionary<PlayerClass, string[]> offNames = new Dictionary<PlayerClass, string[]> {
  { PlayerClass.Ranger, new[]{ "Quiver", "Hunter's Quiver", "Deep Quiver", "Sky Quiver" } },
  { PlayerClass.Warrior, new[]{ "Buckler", "Kite Shield", "Tower Shield", "Aegis" } },
  { PlayerClass.Duelist, new[]{ "Parrying Dagger", "Main-Gauche", "Twin Kris", "Night Fang" } },
  { PlayerClass.Taoist, new[]{ "Paper Talisman", "Spirit Orb", "Jade Orb", "Yin-Yang Orb" } },
  { PlayerClass.Soulreaper, new[]{ "Tallow Lantern", "Wisp Lantern", "Grave Lantern", "Lantern of Echoes" } },
  { PlayerClass.Awakened, new[]{ "Cloth Wraps", "Ki Bracer", "Rift Bracer", "Bracer of Echoes" } } };
 /// <summary>
 /// Indexed by (int)slot - 2 in the order Helm, Chest, Gloves, Boots, Ring, Amulet.
 /// </summary>
 static readonly string[][] armorNames = {
  new[]{ "Cap", "Leather Cap", "Iron Coif", "Great Helm", "Crowned Helm" }, new[]{ "Tunic", "Jerkin", "Leather Armor", "Chainmail", "Plate Armor" },
  new[]{ "Gloves", "Bracers", "Leather Gauntlets", "Iron Gauntlets" }, new[]{ "Sandals", "Boots", "Traveler's Boots", "Greaves", "Plate Sabatons" },
  new[]{ "Ring", "Band", "Signet" }, new[]{ "Amulet", "Pendant", "Talisman" } };
 /// <summary>
 /// Soulreaper armor covers only Helm through Boots. Rings and amulets fall back to armorNames.
 /// </summary>
 static readonly string[][] reaperArmorNames = {
  new[]{ "Grave Cowl", "Veiled Hood", "Horned Hood", "Bone Crown", "Death Mask" },
  new[]{ "Tattered Shroud", "Chain Stole", "Bone Mantle", "Raven Mantle", "Reliquary Harness" },
  new[]{ "Grave Wraps", "Claw Gauntlets", "Chained Bracers", "Bone Hands" },
  new[]{ "Shroud Wraps", "Grave Greaves", "Spurred Boots", "Bone Sabatons", "Wraith Hems" } };
 /// <summary>
 /// Covers every stat that any affix pool can yield, so Magic naming never misses a key.
 /// </summary>
 static readonly Dictionary<Stat, string> prefix = new Dictionary<Stat, string> { { Stat.DamagePct, "Cruel" }, { Stat.AttackSpeed, "Swift" },
  { Stat.CritChance, "Precise" }, { Stat.CritDamage, "Deadly" }, { Stat.MaxHp, "Sturdy" }, { Stat.Armor, "Reinforced" }, { Stat.MoveSpeed, "Fleet" },
  { Stat.Cdr, "Runic" }, { Stat.LifeOnHit, "Vampiric" }, { Stat.EnergyGain, "Vibrant" }, { Stat.HpRegen, "Vital" },
  { Stat.FireDamage, "Blazing" }, { Stat.FrostDamage, "Frozen" }, { Stat.ArcaneDamage, "Arcane" }, { Stat.GoldFind, "Gilded" }, { Stat.MagicFind, "Lucky" } };
 /// <summary>
 /// The matching suffixes, used for the second affix of a Magic item.
 /// </summary>
 static readonly Dictionary<Stat, string> suffix = new Dictionary<Stat, string> { { Stat.DamagePct, "of Fury" }, { Stat.AttackSpeed, "of the Wind" },
  { Stat.CritChance, "of the Falcon" }, { Stat.CritDamage, "of Ruin" }, { Stat.MaxHp, "of the Bear" }, { Stat.Armor, "of the Wall" },
  { Stat.MoveSpeed, "of the Fox" }, { Stat.Cdr, "of the Sage" }, { Stat.LifeOnHit, "of the Leech" }, { Stat.EnergyGain, "of the Storm" }, { Stat.HpRegen, "of the Spring" },
  { Stat.FireDamage, "of Embers" }, { Stat.FrostDamage, "of Winter" }, { Stat.ArcaneDamage, "of Stars" }, { Stat.GoldFind, "of Greed" }, { Stat.MagicFind, "of Fortune" } };
 /// <summary>
 /// The first half of a Rare name.
 /// </summary>
 static readonly string[] rareA = { "Omen", "Lament", "Fury", "Whisper", "Howl", "Veil", "Ember", "Echo", "Oath", "Ruin", "Dawn", "Thorn", "Dirge", "Grasp" };
 /// <summary>
 /// The second half of a Rare name.
 /// </summary>
 static readonly string[] rareB = { "of the Storm", "of Dusk", "of Shadows", "of Kael", "of the Wolf", "of Stars", "of the Abyss", "of the Ancients", "of Frost", "of Lumen", "of Cinders", "of the Raven", "of the Peaks" };
 /// <summary>
 /// Palette for items with no power that are neither Magic nor Rare.
 /// </summary>
 static readonly Color[] commonDyes = { Art.Hex("8a6a4a"), Art.Hex("6a6a72"), Art.Hex("a08a6a"), Art.Hex("5a4a3a"), Art.Hex("7a7060") };
 /// <summary>
 /// Palette for Magic items with no power.
 /// </summary>
 static readonly Color[] magicDyes = { Art.Hex("4a6ac0"), Art.Hex("3a8ab0"), Art.Hex("5a5ab0"), Art.Hex("2a7a9a") };
 /// <summary>
 /// Palette for Rare items with no power.
 /// </summary>
 static readonly Color[] rareDyes = { Art.Hex("d0a020"), Art.Hex("b02a2a"), Art.Hex("2a9a5a"), Art.Hex("8a3ab0"), Art.Hex("d06a20") };
 /// <summary>
 /// Set to ElyLoot.NightLuck only around a night drop in DropFromCore and reset in finally.
 /// </summary>
 static float dropLuck = 1f; // extra luck for night drops in the Elysian Fields
 /// <summary>
 /// Raised only by DropFrom inside a dungeon. RollRarity, MaybeRelic, MythicMul and DropFromCore
 /// all read it.
 /// </summary>
 static float depthsLuck = 1f;
}
}
