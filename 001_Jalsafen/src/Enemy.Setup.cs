/*
 * Builds a freshly spawned enemy from its kind, level and status flags. Base stats come from the
 * kind's definition and are scaled by level and by the current map's tier. Elite, rare, corrupted
 * and vampire modifiers then multiply those stats in that order, and hp is filled only at the end.
 * The method then builds the visual hierarchy, caches renderers, hooks footstep effects for large
 * enemies and applies a glow or aura based on status. Enemies spawning near the player play an
 * emerge effect.
 */
using System;
using UnityEngine;
namespace Jalsafen {
public partial class Enemy : Unit {
    // ==========================================================
    //  Runtime setup
    // ==========================================================
    void Setup(EnemyKind k, int lvl, bool isElite, bool isCorrupted, RareId rid) {
        // The reward source fields record the map and dungeon state at spawn time, before any stat
        // scaling happens.
        rewardSourceMap = World.Map;
        rewardSourceDepths = WorldGen.InDungeon(Pos);
        rewardBalanceVersion = World.Map == MapId.LumenVale ? 3 : 2;
        kind = k; level = lvl;
        // Rares and totems can never be elite, so the elite and rare modifier blocks never both
        // apply to one enemy.
        elite = isElite && rid == RareId.None && k != EnemyKind.Totem;
        corrupted = isCorrupted;
        team = Team.Enemy;
        rareId = rid; rare = rid != RareId.None;
        def = Def(k);
        home = transform.position;
        speed = def.speed;
        attackRange = def.range;
        radius = def.radius; height = def.height;
        aggroR = def.aggro;
        // L is zero at level 1, so the xp level term starts at 1. For example, level 4 gives 1 +
        // 0.3 * 3 = 1.9 times base xp.
        float L = lvl - 1;
        maxHp = def.hp * LifeScale(lvl);
        dmg = def.dmg * DamageScale(lvl);
        float tierHp = TierHp(World.Map);           
        float tierDmg = TierDmg(World.Map);
        maxHp *= tierHp;
        dmg *= tierDmg;
        // An hp tier above 1 adds a 1.5x xp bonus. LodestarReaches and Elysium also apply
        // LiveConfig multipliers, with defaults of 1.8 and 3.0.
        xpValue = Mathf.RoundToInt(def.xp * (1f + .3f * L) *
            (tierHp > 1f ? 1.5f : 1f) *           
            (World.Map == MapId.LodestarReaches ? LiveConfig.F("lode.xp", 1.8f, 1f, 4f) : 1f) *
            (World.Map == MapId.Elysium ? LiveConfig.F("ely.xp", 3.0f, 1f, 3.6f) : 1f));
        armor = lvl * 2;
        float scale = 1f;
        displayName = def.name;

        // Totems take their element and name from the current map. Maps not listed fall back to
        // Physical and "Goblin War Drum".
        if (k == EnemyKind.Totem) {
            def.element = World.Map == MapId.Frostfang || World.Map == MapId.StormspireHeights ? Element.Frost :
                World.Map == MapId.Emberfall || World.Map == MapId.StarfallWastes || World.Map == MapId.AurumSanctum ? Element.Fire :
                World.Map == MapId.PetalfallShrines ? Element.Poison :
                World.Map == MapId.HollowcrownNecropolis || World.Map == MapId.SleepingGiants ? Element.Frost :
                World.Map == MapId.SunkenMire ? Element.Poison : Element.Physical;
            displayName = World.Map == MapId.Frostfang ? "Rime Totem" :
                World.Map == MapId.Emberfall ? "Pyre Totem" :
                World.Map == MapId.SunkenMire ? "Bog Idol" :
                World.Map == MapId.StarfallWastes ? "Star Obelisk" :
                World.Map == MapId.GloomrootHollow ? "Spore Mother" :
                World.Map == MapId.StormspireHeights ? "Storm Pylon" :
                World.Map == MapId.ShatteredRift ? "Void Monolith" :
                World.Map == MapId.AurumSanctum ? "Sun Dial" :
                World.Map == MapId.PetalfallShrines ? "Shrine Bell" :
                World.Map == MapId.HollowcrownNecropolis ? "Soul Brazier" :
                World.Map == MapId.SleepingGiants ? "Ward Stone" :
                World.Map == MapId.TidewreckShoals ? "Drowned Bell" :
                World.Map == MapId.StarweaveObservatory ? "Star Lens" :
                World.Map == MapId.ThornheartJungle ? "Thorn Idol" :
                World.Map == MapId.MidnightCarnival ? "Calliope" :
                World.Map == MapId.SandsOfAeon ? "Sundial Shard" :
                World.Map == MapId.HellforgeBastion ? "War Anvil" :
                World.Map == MapId.WyrmspinePeaks ? "Dragon Brazier" :
                World.Map == MapId.FallenHeaven ? "Broken Halo" : "Goblin War Drum";
        }
        if (elite) {
            // A forcedAffix inside the array bounds selects that affix. Any other value picks an
            // affix at random.
            affix = forcedAffix >= 0 && forcedAffix < affixes.Length ? affixes[forcedAffix]
                : affixes[UnityEngine.Random.Range(0, affixes.Length)];  
            // Elysium foes are never Vampiric
            while (affix == "Vampiric" && forcedAffix < 0 && IsElyKind(k))
                affix = affixes[UnityEngine.Random.Range(0, affixes.Length)];
            // Example: a base of 100 hp with tier 1 becomes 320 hp as an elite, and its xp is
            // multiplied by 4.
            maxHp *= 3.2f; dmg *= 1.4f; xpValue *= 4; scale = 1.3f;
            radius *= 1.25f; height *= 1.3f;
            displayName = affix + " " + displayName;
            if (affix == "Swift") speed *= 1.4f;
            if (affix == "Orbiting") BuildOrbs();
        }
        if (rare) {
            var rd = Rare(rid);
            // Rare values come from the Rare table. Xp is multiplied by 12, aggro radius grows by
            // 4, and the leash radius is set to 40.
            maxHp *= rd.hpMul; dmg *= rd.dmgMul; xpValue *= 12; scale = rd.scale;
            radius *= rd.scale * 0.85f; height *= rd.scale;
            displayName = rd.name;
            aggroR += 4f; leashR = 40f;
            speed *= k == EnemyKind.Vagrant ? 1.0f : 1.1f;   
        }
        if (corrupted) {
            // Corruption stacks on top of any elite or rare scaling. Xp is rounded again after the
            // 1.5x multiplier.
            maxHp *= 1.4f; dmg *= TallyWalk; xpValue = Mathf.RoundToInt(xpValue * 1.5f);
            if (!IsRiftKind(k)) displayName = "Corrupted " + displayName;
        }
        // The nav size is taken after every radius change. The vampire block below leaves the
        // radius unchanged.
        navSize = Nav.SizeOf(radius);
        // Only plain slimes qualify: not corrupted, not rare, and not on LumenVale. An elite
        // vampire keeps its affix prefix in the name.
        vampire = k == EnemyKind.Slime && !corrupted && rid == RareId.None && World.Map != MapId.LumenVale;
        if (vampire) {
            maxHp *= 2.2f; dmg *= 1.5f; speed *= 1.1f; xpValue = Mathf.RoundToInt(xpValue * 2.5f);
            displayName = elite ? affix + " Vampire Slime" : "Vampire Slime";
        }
        // Hp is set only after every multiplier, so the enemy always spawns at full health.
        hp = maxHp;
        var vis = new GameObject("Visual");
        vis.transform.SetParent(transform, false);
        // PixelSnap is anchored to the root transform, which the child visual follows.
        vis.AddComponent<PixelSnap>().anchor = transform;  
        visual = vis.transform;
        squashT = 0f; rigScaleSet = false;
        var setupProf = 0L;
        BuildVisual(scale);
        BuildLateParts(scale);
        BuildAurumParts(scale);
        // Rare art is built only for rares, after the shared visual parts, because it draws on the
        // same scale.
        if (rare) BuildRareArt(scale);
        QaProf.Add(QaProf.S.SpawnLegacy, setupProf);
        mobMotion = MobMotionPresentation.Attach(this, visual);
        mobWeaponFit = visual.GetComponent<MobWeaponFit>();
        var rendererProf = 0L;
        CacheRenderers();
        QaProf.Add(QaProf.S.SpawnRest, rendererProf);
        QaProf.Add(QaProf.S.Spawn, setupProf);
        // Footfall dust; only the burliest treads (ogre/golem/colossus class) thump,
        // and noise falls off sharply with distance so the deep doesn't drone.
        if (hr && height >= 2.2f)
            hr.onStep = left => {
                var wp = Player.I;
                if (!wp) return;
                float dd = (wp.Pos - Pos).magnitude;
                if (dd > 18f) return;
                Fx.Dust(Pos + transform.right * (left ? -0.3f : 0.3f) * Mathf.Max(1f, radius), 3, 2f * Mathf.Max(1f, radius), Game.CurrentMapDust);
                if (dd < 10f) {
                    // In Runner soul mode the enemy gets dust but no sound or shake. In Vessel
                    // mode it gets sound but no shake.
                    if (soulMode == SoulMode.Runner) return;
                    Snd("stepMud", 0.18f * (1 - dd / 10f) * (rare ? 1.6f : 1f), 0.1f);
                    if (soulMode != SoulMode.Vessel) PixelCamera.Shake((rare ? 0.08f : 0.035f) * (1 - dd / 10f));
                }
            };
        // Rares other than Vagrant get half their rare glow, unless they are Elysium kinds.
        // Corrupted enemies get purple unless they are rift or Elysium kinds. Non-corrupted,
        // non-Elysium elites get blue.
        if (rare) {
            if (rid != RareId.Vagrant && !IsEly) SetGlow(Rare(rid).glow * 0.5f);
            BuildBeam();
        } else if (corrupted && !IsRiftKind(kind) && !IsEly)
            SetGlow(new Color(0.35f, 0.1f, 0.6f));
        if (!rare && elite) {
            if (!corrupted && !IsEly) SetGlow(new Color(0.12f, 0.25f, 0.9f));
            // Every non-rare elite gets an aura tinted by its affix, whether or not it received a
            // glow.
            var aura = visual.gameObject.AddComponent<AuraFx>();
            aura.color = AffixColor(affix); aura.color2 = Art.Hex("6f9bff");
            aura.count = 1;
        }
        // Random initial timers spread out the first attack and first wander among enemies spawned
        // together.
        atkCd = UnityEngine.Random.Range(.5f, 1.5f); wanderT = UnityEngine.Random.Range(1f, 4f);
        specialT = 4f;
        var wpResumeScan = Player.I;
        // 900 is 30 squared, so the emerge effect plays only within 30 units of the player. It is
        // skipped for puppet spawns and for Burrow archetypes.
        if (!spawningPuppet && wpResumeScan && (wpResumeScan.Pos - transform.position).sqrMagnitude < 900f &&
            def.arch != Archetype.Burrow) {
            emergeT = EmergeDur;
            if (rare) {
                Vector3 rp = transform.position;
                ImpactFlash.Spawn(rp + Vector3.up * 1.5f, Rare(rid).glow, 3f, 0.3f, true);
                Fx.Ring(rp, Rare(rid).glow, 1f, 36, 10f, true, 0.16f);
                Fx.Dust(rp, 20, 5f, Game.CurrentMapDust);
                // A Vagrant rare giggles instead of roaring and does not shake the camera.
                if (rid == RareId.Vagrant) Snd("giggle", 0.9f, 0.04f);
                else { Snd("roar", 0.9f, 0.08f); PixelCamera.Shake(0.4f); }
            } else Fx.Dust(transform.position, 8, 2.5f, Game.CurrentMapDust);
        }
    }
}
}
