/*
 * Looks up rare enemy definitions and affix colours, runs the timed special affixes, and handles
 * spawning, network ids, remote-driven puppet copies and early-game balance scaling for an enemy.
 * Spawn builds and registers every enemy. SpawnPuppet wraps Spawn with two static flags, then
 * takes over the id and owner sent by the remote side and seeds the snapshot buffer. NetState then
 * feeds each incoming position into PushSnap and applies host health. SetEarlyNaturalBalance
 * rescales maxHp and dmg and keeps the hp fraction, and DecayThreat ages the per-key threat table.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    public partial class Enemy
    {
        // ===== rare catalog and affix colours =====
        public static RareDef Rare(RareId r)
        {
            // Each listed id builds a new RareDef holding a display name, base kind, home map,
            // health and damage multipliers, scale, glow colour and mythic power. Some mythic
            // powers are shared: Sunforge appears for both Solaris and Ankharos. Glow components
            // above 1 are allowed because Unity Color values are not clamped.
            switch (r)
            {
                case RareId.Glimmerback: return new RareDef { name = "Glimmerback, the Golden Ooze", kind = EnemyKind.Slime, map = MapId.LumenVale, hpMul = RmWideAfter, dmgMul = 1.5f, scale = 2.3f, glow = new Color(TallyWalk, 0.9f, VesselLungeTime), mythic = Power.GildedCrown };
                case RareId.Greymaw: return new RareDef { name = "Old Greymaw, the Alpha", kind = EnemyKind.Wolf, map = MapId.LumenVale, hpMul = 10, dmgMul = 1.8f, scale = 1.8f, glow = new Color(0.8f, 0.15f, 0.15f), mythic = Power.GreymawFang };
                case RareId.Yorrik: return new RareDef { name = "Yorrik, the Frozen King", kind = EnemyKind.Yeti, map = MapId.Frostfang, hpMul = 10, dmgMul = 1.5f, scale = 1.7f, glow = new Color(0.3f, 0.9f, 1.4f), mythic = Power.FrozenCrown };
                case RareId.Shardmother: return new RareDef { name = "The Shardmother", kind = EnemyKind.IceWisp, map = MapId.Frostfang, hpMul = 10, dmgMul = 1.4f, scale = 2.1f, glow = new Color(0.8f, 0.4f, 1.6f), mythic = Power.ShardmotherHeart };
                case RareId.Ignis: return new RareDef { name = "Ignis Cinderwing", kind = EnemyKind.FireImp, map = MapId.Emberfall, hpMul = 9, dmgMul = 1.5f, scale = 1.9f, glow = new Color(1.6f, 0.5f, 0.1f), mythic = Power.CinderwingMantle };
                case RareId.Kragmaw: return new RareDef { name = "Kragmaw the Molten", kind = EnemyKind.ObsidianBrute, map = MapId.Emberfall, hpMul = 11, dmgMul = 1.5f, scale = 1.6f, glow = new Color(1.6f, 0.4f, 0.05f), mythic = Power.MoltenGrip };
                case RareId.Bristleback: return new RareDef { name = "Bristleback, the Tyrant Boar", kind = EnemyKind.Boar, map = MapId.LumenVale, hpMul = 10, dmgMul = 1.6f, scale = 1.7f, glow = new Color(1.1f, 0.5f, 0.15f), mythic = Power.TyrantHooves };
                case RareId.Arachna: return new RareDef { name = "Arachna, Queen of Rime", kind = EnemyKind.IceSpider, map = MapId.Frostfang, hpMul = 11, dmgMul = 1.4f, scale = 2, glow = new Color(0.5f, 0.9f, 1.4f), mythic = Power.WeaversSilk };
                case RareId.Vharzul: return new RareDef { name = "Vharzul, the Magma Wyrm", kind = EnemyKind.LavaSerpent, map = MapId.Emberfall, hpMul = 11, dmgMul = 1.5f, scale = 1.8f, glow = new Color(1.7f, VesselBlowTime, 0.05f), mythic = Power.SerpentCoil };
                case RareId.Mirrorwraith: return new RareDef { name = "The Mirrorwraith", kind = EnemyKind.Wraith, map = MapId.LumenVale, hpMul = 9, dmgMul = 1.4f, scale = 1.5f, glow = new Color(0.9f, 0.4f, 1.6f), mythic = Power.MirrorVeil };
                case RareId.Skrag: return new RareDef { name = "Skrag the Boom King", kind = EnemyKind.GoblinBomber, map = MapId.LumenVale, hpMul = RmWideAfter, dmgMul = 1.4f, scale = 1.7f, glow = new Color(1.6f, 0.7f, 0.15f), mythic = Power.SkragsFuse };
                case RareId.Glacius: return new RareDef { name = "Glacius, the Avalanche", kind = EnemyKind.GlacierGolem, map = MapId.Frostfang, hpMul = 10, dmgMul = 1.4f, scale = 1.6f, glow = new Color(0.4f, 1.1f, 1.8f), mythic = Power.AvalancheCore };
                case RareId.OldGulp: return new RareDef { name = "Old Gulp, the Toad King", kind = EnemyKind.BogToad, map = MapId.SunkenMire, hpMul = 11, dmgMul = 1.5f, scale = 2, glow = new Color(0.9f, 1.4f, VesselLungeTime), mythic = Power.GulpsGullet };
                case RareId.Solaris: return new RareDef { name = "Solaris, the Fallen Star", kind = EnemyKind.StarWisp, map = MapId.StarfallWastes, hpMul = 11, dmgMul = 1.6f, scale = 2.4f, glow = new Color(1.8f, 1.5f, 0.6f), mythic = Power.Sunforge };
                case RareId.Mycelia: return new RareDef { name = "Mycelia, the Hollow Mother", kind = EnemyKind.RootHorror, map = MapId.GloomrootHollow, hpMul = 11, dmgMul = 1.5f, scale = 1.6f, glow = new Color(0.3f, 1.6f, TallyWalk), mythic = Power.LeviathanTide };
                case RareId.Tempestus: return new RareDef { name = "Tempestus, the Living Storm", kind = EnemyKind.StormGolem, map = MapId.StormspireHeights, hpMul = 11, dmgMul = 1.6f, scale = 1.6f, glow = new Color(0.6f, TallyWalk, 2.0f), mythic = Power.Skybreaker };
                case RareId.Nullwyrm: return new RareDef { name = "Nullwyrm, Eater of Stars", kind = EnemyKind.VoidStalker, map = MapId.ShatteredRift, hpMul = RmWideAfter, dmgMul = 1.7f, scale = 2, glow = new Color(1.4f, 0.3f, 1.8f), mythic = Power.Stormcaller };
                case RareId.Ankharos: return new RareDef { name = "Ankharos, the Sun Engine", kind = EnemyKind.ClockworkSentinel, map = MapId.AurumSanctum, hpMul = RmWideAfter, dmgMul = 1.7f, scale = 1.8f, glow = new Color(1.8f, 1.4f, 0.4f), mythic = Power.Sunforge };
                case RareId.Akane: return new RareDef { name = "Akane, the Nine-Tailed", kind = EnemyKind.FoxSpirit, map = MapId.PetalfallShrines, hpMul = RmWideAfter, dmgMul = 1.7f, scale = 2.1f, glow = new Color(1.8f, 0.7f, TallyWalk), mythic = Power.CinderwingMantle };
                case RareId.MorVael: return new RareDef { name = "Mor'Vael, the Hollow King", kind = EnemyKind.GraveKnight, map = MapId.HollowcrownNecropolis, hpMul = RmWideAfter, dmgMul = 1.7f, scale = 1.9f, glow = new Color(0.4f, 1.6f, 1.8f), mythic = Power.ReapersLantern };
                case RareId.Gorrath: return new RareDef { name = "Gorrath, the Waking Mountain", kind = EnemyKind.StoneGiant, map = MapId.SleepingGiants, hpMul = RmWideAfter, dmgMul = 1.7f, scale = 1.6f, glow = new Color(1.8f, 0.9f, 0.3f), mythic = Power.WakingMountain };
                case RareId.Brinemaw: return new RareDef { name = "Captain Brinemaw, the Drowned", kind = EnemyKind.Corsair, map = MapId.TidewreckShoals, hpMul = RmWideAfter, dmgMul = 1.7f, scale = 1.8f, glow = new Color(0.3f, 1.4f, 1.8f), mythic = Power.MaelstromHeart };
                case RareId.Astrolos: return new RareDef { name = "Astrolos, the Living Orrery", kind = EnemyKind.OrreryWarden, map = MapId.StarweaveObservatory, hpMul = RmWideAfter, dmgMul = 1.7f, scale = 1.7f, glow = new Color(TallyWalk, 1.0f, 2.0f), mythic = Power.Supernova };
                case RareId.Veridia: return new RareDef { name = "Veridia, the Hungering Bloom", kind = EnemyKind.BloomMother, map = MapId.ThornheartJungle, hpMul = RmWideAfter, dmgMul = 1.7f, scale = 1.8f, glow = new Color(1.8f, 0.4f, 1.4f), mythic = Power.Thornheart };
                case RareId.Grinwick: return new RareDef { name = "Grinwick, the Endless Show", kind = EnemyKind.Puppeteer, map = MapId.MidnightCarnival, hpMul = RmWideAfter, dmgMul = 1.7f, scale = 1.7f, glow = new Color(1.8f, 0.6f, 1.8f), mythic = Power.Encore };
                case RareId.Aeonarch: return new RareDef { name = "Aeonarch, Keeper of Hours", kind = EnemyKind.ChronoSentry, map = MapId.SandsOfAeon, hpMul = RmWideAfter, dmgMul = 1.7f, scale = 1.7f, glow = new Color(1.8f, 1.5f, 0.6f), mythic = Power.Hourglass };
                case RareId.Vulkhar: return new RareDef { name = "Vulkhar, the Forge-King", kind = EnemyKind.HammerWarden, map = MapId.HellforgeBastion, hpMul = RmWideAfter, dmgMul = 1.7f, scale = 1.9f, glow = new Color(2.0f, 0.8f, VesselLungeTime), mythic = Power.Forgeheart };
                case RareId.Ignaroth: return new RareDef { name = "Ignaroth, the Last Wyrmlord", kind = EnemyKind.Scalebreaker, map = MapId.WyrmspinePeaks, hpMul = RmWideAfter, dmgMul = 1.7f, scale = 1.8f, glow = new Color(2.0f, 0.6f, VesselLungeTime), mythic = Power.Wyrmfire };
                case RareId.Aurelion: return new RareDef { name = "Aurelion, Hand of the Fallen God", kind = EnemyKind.SeraphKnight, map = MapId.FallenHeaven, hpMul = 13, dmgMul = 1.8f, scale = 2, glow = new Color(2.0f, 1.8f, 1.0f), mythic = Power.Godfall };
                // Unlike the other entries, hpMul is read through LiveConfig.F with the key
                // "goblin.hp" and 20 as its second argument, and dmgMul is 0.
                case RareId.Vagrant: return new RareDef { name = "The Treasure Goblin", kind = EnemyKind.Vagrant, map = MapId.LumenVale, hpMul = LiveConfig.F("goblin.hp", 20), dmgMul = 0, scale = 1.0f, glow = new Color(1.4f, 1.1f, 0.3f), mythic = Power.VagrantPurse };
            }
            // BeyondRare is tried only for ids the switch did not match; if it also fails,
            // default(RareDef) is returned, so callers must cope with that value.
            if (BeyondRare(r, out RareDef beyond)) return beyond;
            return default(RareDef);
        }
        public static Color AffixColor(string a)
        {
            // The match is exact and case-sensitive; any other name, including null, gets the
            // default blue. AffixTick also writes several of these hex strings directly, so a
            // colour change here does not reach those effects.
            switch (a)
            {
                case "Swift": return Art.Hex("8affc0");
                case "Vampiric": return Art.Hex("ff3a5a");
                case "Explosive": return Art.Hex("ff8a2a");
                case "Frozen": return Art.Hex("8fe0ff");
                case "Orbiting": return Art.Hex("b48cff");
                case "Vortex": return Art.Hex("9a6aff");
                case "Blinking": return Art.Hex("ff6ad8");
                case "Mortar": return Art.Hex("ffb04a");
                default: return Art.Hex("6f9bff");
            }
        }
        // ===== special affixes (Vortex / Blinking / Mortar / Orbiting) =====
        void BuildOrbs()
        {
            // Builds exactly three orb children; the Orbiting case in AffixTick moves them every
            // frame and spaces them by orbs.Length.
            orbs = new Transform[3];
            Color ocol = Elements.Color(Element.Arcane);
            for (int k = 0; k < 3; k++)
            {
                var o = new GameObject("affixOrb"); o.transform.SetParent(transform, false);
                // The orb mesh is built once, on first need, and then reused while affixOrbMesh
                // stays set.
                if (!affixOrbMesh) { var b = new MeshBuilder(); b.Blob(Vector3.zero, Vector3.one * 0.42f, 40, 0.1f); affixOrbMesh = b.Build("affixOrb"); }
                // If FxArt.OrbShell gives null, a white material is built instead, using the
                // arcane colour multiplied by three in each channel.
                Art.MeshObject("orb", affixOrbMesh, FxArt.OrbShell(ocol) ?? Art.Mat("white", Color.white, new Color(ocol.r * 3, ocol.g * 3, ocol.b * 3), 0.05f), o.transform);
                if (Player.I) Player.I.NeonTrail(o, ocol, 0.14f);
                orbs[k] = o.transform;
            }
        }
        void AffixTick(float dt, Player target)
        {
            // affixT counts down on every call, whatever the affix. Vortex, Blinking and Mortar
            // each fire only once it reaches 0 or below, and then reset it to their own period.
            // Orbiting uses the separate orbHitT instead.
            affixT -= dt;
            switch (affix)
            {
                case "Orbiting":
                    {
                        // orbs stays null until BuildOrbs has run, so the case does nothing before
                        // that.
                        if (orbs == null) break;
                        orbHitT -= dt;
                        float R = radius + 2.2f;
                        for (int k = 0; k < orbs.Length; k++)
                        {
                            // The orbs turn at 2.2 rad/s, with each one offset by 2π divided by
                            // the orb count. With three orbs, k = 1 sits 2.094 rad (120°) ahead of
                            // k = 0.
                            float ang = Time.time * 2.2f + k * Mathf.PI * 2f / orbs.Length;
                            var p = Pos + new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * R;
                            orbs[k].position = p + Vector3.up * 1.0f;
                            // Contact is tested only while the hit cooldown has run out and the
                            // enemy is neither Idle nor Returning. A hit sets orbHitT to 0.7, so
                            // the remaining orbs in the same loop cannot hit in that frame.
                            if (orbHitT <= 0 && target && st != S.Idle && st != S.Return)
                            {
                                // The distance is measured in full 3D from the orb's ground point.
                                // For a target radius of 0.5, contact happens within 0.95.
                                if ((target.Pos - p).magnitude < 0.45f + target.radius)
                                {
                                    orbHitT = 0.7f;
                                    // An orb hit deals half of dmg as arcane damage with knock 5,
                                    // pushed away from the orb.
                                    target.Damage(new Hit { amount = dmg * 0.5f, source = this, element = Element.Arcane, dir = target.Pos - p, knock = 5, sfx = "magic" });
                                    ImpactFlash.Spawn(p + Vector3.up, Elements.Color(Element.Arcane), 0.8f, 0.1f, false);
                                }
                            }
                        }
                        break;
                    }
                case "Vortex":
                    {
                        if (affixT > 0 || !target) break;
                        // cp freezes the cast position for the ring and telegraph, while the
                        // delegate below reads the live Pos and Player.I when it runs.
                        affixT = 6.5f; Vector3 cp = Pos;
                        Hud.Float(Pos + Vector3.up * (height + 0.5f), "VORTEX", Art.Hex("9a6aff"));
                        Fx.Ring(cp, Art.Hex("9a6aff"), 6f, 24, -8f, false, 0.16f);
                        Telegraph.Circle(cp, 7f, 0.8f, Art.Hex("9a6aff"), delegate
                        {
                            var pl = Player.I;
                            if (!pl || pl.dead || dead) return;
                            Vector3 d = Pos - pl.Pos; d.y = 0;
                            // Only a player whose horizontal distance is between 1.5 and 7 is
                            // pulled; one standing closer or farther is left alone.
                            if (d.magnitude > 7f || d.magnitude < 1.5f) return;
                            // The pull is added to knockVel, so it stacks with any knockback
                            // already in progress.
                            pl.knockVel += LodeVortexVelocity(Pos, pl.Pos);
                            Fx.Magic(pl.Pos + Vector3.up, Art.Hex("b48cff"), 16, 0.6f, 1f, 0.1f);
                            Snd("teleport", 0.5f, 0.08f);
                        }, this, IsLode ? LodeVisualAttack(1) : (Hit?)null);
                        break;
                    }
                case "Blinking":
                    {
                        // Blinking triggers only while chasing a target that is at least 4.5 units
                        // away horizontally, with a 5.5 s period.
                        if (affixT > 0 || !target || st != S.Chase) break;
                        Vector3 td = target.Pos - Pos; td.y = 0;
                        if (td.magnitude < 4.5f) break;
                        affixT = 5.5f;
                        // The destination is 2.2 units behind the direction the target faces. If
                        // that spot is blocked, a random 3D unit direction is used instead;
                        // because y is zeroed afterwards, the flat offset can end up shorter than
                        // 2.2.
                        Vector3 back = target.Pos - target.transform.forward * 2.2f;
                        if (World.Blocked(back, radius)) back = target.Pos + UnityEngine.Random.insideUnitSphere.normalized * 2.2f;
                        back.y = 0;
                        // When Nav.SafeOn is set, the destination is further limited by
                        // Nav.ClampTeleport relative to the target.
                        if (Nav.SafeOn) back = Nav.ClampTeleport(target.Pos, back, navSize);
                        Vector3 tc = back;
                        Telegraph.Circle(tc, radius + 0.6f, 0.75f, Art.Hex("ff6ad8"), delegate
                        {
                            // The enemy may have died between the telegraph starting and this
                            // delegate running, so nothing moves in that case.
                            if (dead) return;
                            Fx.Magic(Pos + Vector3.up, Art.Hex("ff6ad8"), 20, 0.8f, 1.5f, 0.1f);
                            transform.position = World.Resolve(back, radius);
                            Fx.Magic(Pos + Vector3.up, Art.Hex("b48cff"), 20, 0.8f, 1.5f, 0.1f);
                            ImpactFlash.Spawn(Pos + Vector3.up, Art.Hex("b48cff"), TallyWalk, 0.12f, false);
                            Snd("teleport", 0.6f);
                            var pl = Player.I;
                            if (pl && !pl.dead)
                            {
                                // After a blink, atkCd is capped at VesselBlowTime and the enemy
                                // turns to face the player.
                                atkCd = Mathf.Min(atkCd, VesselBlowTime);
                                // The tiny forward offset stops LookRotation from receiving a zero
                                // vector when the enemy lands exactly on the player's x and z.
                                transform.rotation = Quaternion.LookRotation(new Vector3(pl.Pos.x - Pos.x, 0, pl.Pos.z - Pos.z) + Vector3.forward * 0.001f);
                            }
                        }, this, IsLode ? LodeVisualAttack(2) : (Hit?)null);
                        break;
                    }
                case "Mortar":
                    {
                        if (affixT > 0 || !target) break;
                        affixT = 4.5f;
                        for (int q = 0; q < 3; q++)
                        {
                            // The first shell (q = 0) targets the exact aim point, and the other
                            // two land at random within 3.5 of it. All three lead the target by
                            // half a second of velocity: a vel of (4,0,0) shifts the aim 2 units
                            // along x.
                            Vector2 m = q == 0 ? Vector2.zero : UnityEngine.Random.insideUnitCircle * 3.5f;
                            Vector3 spot = target.Pos + new Vector3(m.x, 0, m.y) + target.vel * 0.5f;
                            // cp is declared inside the loop, so each delegate captures its own
                            // landing spot.
                            Vector3 cp = spot;
                            // The third argument grows by VesselLungeTime for each shell, so the
                            // three telegraphs differ in it. The alpha is taken from TgColor.
                            Telegraph.Circle(spot, 1.7f, TallyWalk + q * VesselLungeTime, new Color(1f, 0.69f, 0.29f, TgColor.a), delegate
                            {
                                ImpactFlash.Spawn(cp + Vector3.up, Art.Hex("ffb04a"), TallyWalk, 0.12f, false);
                                Fx.Burst(cp + Vector3.up * 0.3f, Art.Hex("ffb04a"), 12, 6f, 0.14f, 0.5f, 0.6f);
                                Fx.Dust(cp, 8, 3f, Game.CurrentMapDust);
                                Snd("boom", 0.4f, 0.08f);
                                // Everything caught in the 1.7 radius, as selected by
                                // Combat.Circle with Team.Enemy, takes 0.8 of dmg with knock 6,
                                // pushed away from the impact point.
                                Combat.Circle(cp, 1.7f, Team.Enemy, u => DealDamage(u, dmg * 0.8f, u.Pos - cp, 6f, 0f));
                            }, this, IsLode ? LodeDealAttackHit(0.8f, 6f, 0f, null, true) : (Hit?)null).cancelOnStun = false;
                        }
                        Snd("shoot", 0.5f);
                        break;
                    }
            }
        }
        // ===== factory / puppet proxies (multiplayer host authority) =====
        public static Enemy Spawn(EnemyKind kind, Vector3 pos, int level, bool elite = false, bool corrupted = false, RareId rare = RareId.None)
        {
            var go = new GameObject(Def(kind).name);
            // The requested position is snapped to the nearest walkable point, then resolved
            // against a 0.6 radius before the enemy is placed.
            Vector3 sp = World.NearestWalkable(pos);
            go.transform.position = World.Resolve(sp, 0.6f);
            go.transform.rotation = Quaternion.Euler(0, UnityEngine.Random.value * 360, 0);
            var e = go.AddComponent<Enemy>();
            // Setup runs before a net id is assigned, so anything it does cannot see netId or
            // ownerId.
            e.Setup(kind, level, elite, corrupted, rare);
            // The new id is registered in ByNet, which NextNetId checks to avoid reusing ids.
            e.netId = NextNetId(); ByNet[e.netId] = e;
            // When Net.MyId is null, ownerId becomes an empty string.
            e.ownerId = Net.MyId ?? "";
            // Organic spawns are counted here; puppets are counted in SpawnPuppet.
            if (!spawningPuppet) PartyXp32.Spawned(e);
            return e;
        }
        public bool EarlyNaturalBalanced { get { return earlyNaturalVersion > 0; } }
        public int EarlyNaturalVersion { get { return earlyNaturalVersion; } }
        public MapId RewardSourceMap { get { return rewardSourceMap; } }
        public int EnemyRewardVersion
        {
            // Personal-loot, echo-gold, illusion and depths sources always report version 2,
            // whatever rewardBalanceVersion holds.
            get { return PersonalLootSource || echoGold > 0 || illusion || rewardSourceDepths ? 2 : rewardBalanceVersion; }
        }
        public bool InitialRewardSource { get { return rewardSourceMap == MapId.LumenVale && !rewardSourceDepths && EnemyRewardVersion == 3; } }
        public bool InitialCombatSource { get { return earlyNaturalVersion == 3 && InitialRewardSource; } }
        public bool InitialCombatOpponent { get { return InitialCombatSource && !dead; } }
        /// <summary>
        /// Version 2 sets EarlyNaturalWireFlag and version 3 sets InitialNaturalWireFlag;
        /// InitialRewardWireFlag is OR-ed on top when InitialRewardSource is true.
        /// </summary>
        public int EarlyBalanceWireFlags { get { return (earlyNaturalVersion == 2 ? EarlyNaturalWireFlag : earlyNaturalVersion == 3 ? InitialNaturalWireFlag : 0) | (InitialRewardSource ? InitialRewardWireFlag : 0); } }
        public static int NaturalVersionFromWire(int flags)
        {
            // The initial flag wins when both are set, and the reward flag is ignored here.
            return (flags & InitialNaturalWireFlag) != 0 ? 3 :
                (flags & EarlyNaturalWireFlag) != 0 ? 2 : 0;
        }
        public void SetRewardSourceVersion(int version)
        {
            // Any value other than 3, including 0 or a negative number, is stored as 2.
            rewardBalanceVersion = version == 3 ? 3 : 2;
        }
        public void SetEarlyNaturalBalance(bool natural, int version = 3)
        {
            bool specialSource = PersonalLootSource || echoGold > 0 || illusion || kind == EnemyKind.Shard || kind == EnemyKind.Vagrant || def.arch == Archetype.Totem || selfDestruct || IsRiftKind(kind);
            // Version 3 tries the initial-encounter rule first. The legacy common rule is tried
            // only when that fails, and only for versions 2 and 3.
            bool initialEncounter = version == 3 &&
                EarlyJourneyBalance01.InitialEncounterEligible(World.Map, natural, isBoss, corrupted, WorldGen.InDungeon(Pos), specialSource);
            bool legacyCommon = !initialEncounter &&
                (version == 2 || version == 3) &&
                EarlyJourneyBalance01.NaturalCommonEligible(World.Map, natural, elite, rare, isBoss, corrupted, WorldGen.InDungeon(Pos), specialSource);
            int target = initialEncounter ? 3 : legacyCommon ? 2 : 0;
            // Calling again with the same outcome leaves the stats untouched, so repeated calls do
            // not compound the multipliers.
            if (target == earlyNaturalVersion) return;
            // The hp fraction is kept across rescaling; when maxHp is 0, the ratio is taken as 1.
            float ratio = maxHp > 0 ? hp / maxHp : 1f;
            if (earlyNaturalVersion > 0)
            {
                // This undoes the earlier scaling. If a stat still equals base × factor exactly,
                // the stored base is restored, which avoids float drift; if the stat changed
                // meanwhile, it is divided by the factor instead. For example, 100 × 1.15 = 115
                // goes back to exactly 100.
                maxHp = maxHp == earlyNaturalLifeBase * earlyNaturalLifeFactor ? earlyNaturalLifeBase : maxHp / earlyNaturalLifeFactor;
                dmg = dmg == earlyNaturalDamageBase * earlyNaturalDamageFactor ? earlyNaturalDamageBase : dmg / earlyNaturalDamageFactor;
            }
            if (target > 0)
            {
                earlyNaturalLifeBase = maxHp; earlyNaturalDamageBase = dmg;
                // The legacy common scaling is fixed at 1.15 for life and 1.08 for damage; the
                // initial-encounter factors depend on the archetype.
                earlyNaturalLifeFactor = initialEncounter
                    ? EarlyJourneyBalance01.InitialLifeMultiplier(def.arch)
                    : 1.15f;
                earlyNaturalDamageFactor = initialEncounter
                    ? EarlyJourneyBalance01.InitialDamageMultiplier(def.arch)
                    : 1.08f;
                maxHp *= earlyNaturalLifeFactor; dmg *= earlyNaturalDamageFactor;
            }
            // Example: hp 57.5 of 115 gives a ratio of 0.5; once maxHp drops back to 100, hp
            // becomes 50.
            hp = Mathf.Clamp(maxHp * ratio, 0f, maxHp);
            earlyNaturalVersion = target;
        }
        static bool HeroHit(Unit s) { return s is Player || Net.IsRemoteHand(s); }
        // Buffers one snapshot; stale stamped snapshots are dropped. Unstamped
        // snapshots (stamped <= 0) get a synthetic time after the previous one.
        void PushSnap(Vector3 p, Vector3 v, float yaw, float stamped = -1f)
        {
            // lth is the arrival time on the unscaled clock, and it is the default timestamp for
            // the snapshot.
            float lth = Time.unscaledTime, t = lth;
            if (stamped > 0)
            {
                if (!snapsStamped)
                {
                    // Latch on the first stamped snapshot.
                    snapCount = 0;
                    snapsStamped = true; coastCap = 0.15f;
                    // Insert a recovery vertex from the shown position when there is a real gap.
                    if ((lth - interpDelay) < stamped - 0.03f)
                    {
                        Vector3 od = p - transform.position;
                        if (od.sqrMagnitude < 36f)
                            snaps[snapCount++] = new NetSnap { t = lth - interpDelay, p = transform.position, v = vel, yaw = transform.eulerAngles.y };
                    }
                }
                // A stamped snapshot that is not newer than the last buffered one is discarded
                // without updating lastArrival.
                if (snapCount > 0 && stamped <= snaps[snapCount - 1].t) return;
                t = stamped;
            }
            else if (snapCount > 0)
            {
                float lt = snaps[snapCount - 1].t;
                // When unstamped snapshots arrive in a burst (under 0.03 s apart), each is placed
                // 0.1 after the last, capped at now + 0.1. For example, last t 10.00 and arrival
                // 10.02 gives min(10.1, 10.12) = 10.1. Otherwise the snapshot takes the current
                // time, but always at least 0.01 after the last.
                if (lth - lastArrival < 0.03f) t = Mathf.Min(lt + 0.1f, lth + 0.1f);
                else t = Mathf.Max(lth, lt + 0.01f);
            }
            lastArrival = lth;
            // When the buffer is full, the oldest entry is shifted out so the buffer stays in time
            // order.
            if (snapCount == snaps.Length)
            {
                for (int i = 1; i < snapCount; i++) snaps[i - 1] = snaps[i];
                snapCount--;
            }
            snaps[snapCount++] = new NetSnap { t = t, p = p, v = v, yaw = yaw };
        }
        void ResetSnaps(Vector3 p, float yaw)
        {
            snapCount = 0; snapsStamped = false; coastCap = 0.15f;
            // Clearing the buffer also returns it to unstamped mode, so the seed snapshot gets the
            // current time; its vertical velocity is dropped.
            PushSnap(p, new Vector3(vel.x, 0, vel.z), yaw);
            puppetPrev = p;
        }
        public Vector3 ShownVelocity => puppet ? shownVel : vel;
        /// <summary>
        /// NetAge reads as 999 until the first NetState sets netAt.
        /// </summary>
        public float NetAge { get { return netAt >= 0 ? Time.unscaledTime - netAt : 999f; } }
        // Random per-client prefix (1..3999 x 4096 ids); the scan skips ids already used locally.
        public static int NextNetId()
        {
            // The prefix is drawn once per process, between 1 and 3999. Every id is prefix × 4096
            // + counter, for example 5 × 4096 + 1 = 20481, so ids are at least 4096.
            if (netPrefix == 0) netPrefix = new System.Random(Guid.NewGuid().GetHashCode()).Next(1, 4000);
            for (int k = 0; k < 4096; k++)
            {
                // The counter wraps at 4096 and resumes after the last id handed out. The scan
                // stops after one full cycle.
                netCounter = (netCounter + 1) % 4096;
                int id = netPrefix * 4096 + netCounter;
                if (id != 0 && !ByNet.ContainsKey(id)) return id;
            }
            return netPrefix * 4096 + netCounter; // unreachable in practice, never 0
        }
        /// <summary>
        /// AffixIndex is -1 when the current affix is not found in affixes.
        /// </summary>
        public int AffixIndex { get { return Array.IndexOf(affixes, affix); } }
        public static Enemy SpawnPuppet(int id, EnemyKind kind, Vector3 pos, int lvl, bool isElite, bool isCorrupted, RareId rid, string owner, int affixIdx = -1, float yaw = -1f,
            bool earlyNatural = false, int earlyBalanceVersion = 2, int rewardVersion = 2)
        {
            // Both static flags are reset in finally, so they cannot leak into later spawns even
            // if Spawn throws.
            forcedAffix = affixIdx; spawningPuppet = true;
            Enemy e;
            try { e = Spawn(kind, pos, lvl, isElite, isCorrupted, rid); }
            finally { forcedAffix = -1; spawningPuppet = false; }
            // The reward version is applied before the balance step, and both use the values the
            // sender passed in.
            e.SetRewardSourceVersion(rewardVersion); e.SetEarlyNaturalBalance(earlyNatural, earlyBalanceVersion);
            // The locally allocated id is unregistered and replaced with the sender's id and
            // owner.
            ByNet.Remove(e.netId); e.netId = id; ByNet[id] = e; e.ownerId = owner;
            // Spawn skipped PartyXp32.Spawned because spawningPuppet was set, so the puppet is
            // counted here instead.
            e.puppet = true; e.st = S.Chase; PartyXp32.Spawned(e);
            if (yaw >= 0) e.transform.rotation = Quaternion.Euler(0, yaw, 0);
            // The spawn position becomes the first network sample, and the snapshot buffer is
            // seeded from it.
            e.netPos = e.transform.position; e.netAt = Time.unscaledTime; e.ownSince = Time.unscaledTime;
            e.ResetSnaps(e.netPos, e.transform.eulerAngles.y);
            return e;
        }
        public void NetState(Vector3 p, Vector3 v, float yaw, float hpv, float mh, float stamped = -1f, float delay = 0.12f)
        {
            // The state code rides in the fractional part of yaw.
            int incomingCode = Mathf.Clamp(Mathf.RoundToInt((yaw - Mathf.Floor(yaw)) * 10f), 0, 9);
            yaw = Mathf.Floor(yaw);
            netPos = p; netVel = v; netYaw = yaw; netAt = Time.unscaledTime;
            if (puppet)
            {
                interpDelay = delay;
                // Only puppets buffer snapshots and take the code; non-puppets just record the net
                // fields above.
                PushSnap(p, v, yaw, stamped);
                netCode = incomingCode;
            }
            if (mh > 0) maxHp = mh;
            if (puppet && !dead)
            {
                // A puppet's hp is kept at 1 or more here, so network values alone never bring it
                // to zero.
                hpv = Mathf.Clamp(hpv, 1, maxHp);
                // While the hold lasts, host HP may not raise the local value.
                if (Time.unscaledTime < hpHoldUntil) hpv = Mathf.Min(hpv, hp);
                else if (hpv < hp - Mathf.Max(1f, maxHp * 0.02f)) // damage arrived
                {
                    Flash(0.05f);
                    if (hr) hr.flinch = Mathf.Max(hr.flinch, 0.6f);
                    if (wr) wr.flinch = Mathf.Max(wr.flinch, 0.6f);
                    if (sr) sr.flinch = Mathf.Max(sr.flinch, 0.6f);
                    // The squash restarts only once the previous one has mostly run out; tall
                    // enemies (height 2.2 or more) squash at 60% strength.
                    if (squashT <= 0.088f) { squashT = SquashDur; squashAmt = 0.07f * (height >= 2.2f ? 0.6f : 1f); }
                }
                hp = hpv;
            }
        }
        public int NetCodeShown => puppet ? netCode : NetCodeOf();
        public int NetCodeOf()
        {
            // Codes 8, 6 and 7 take precedence, in that order, over the plain state value.
            if (burrowed && def.arch == Archetype.Burrow) return 8;
            if (knockdownT > 0) return 6;
            if (staggerT > 0) return 7;
            return (int)st;
        }
        /// <summary>
        /// An enemy hurt within the last 4 s counts as engaged whatever its state.
        /// </summary>
        public bool Engaged => st == S.Chase || st == S.Windup || st == S.Lunge || st == S.Recover || Time.time - lastHurtTime < 4f;
        public bool NetEngaged => netCode != 0 && netCode != (int)S.Idle;
        // Threat decays exponentially with a 6 s time constant; small entries are dropped.
        void DecayThreat()
        {
            float now = Time.time;
            if (threat != null && now > threatAt)
            {
                // Example: 6 s after the last decay the factor is e^-1 ≈ 0.368, so a threat of 10
                // becomes 3.68; entries that fall below 0.5 are removed.
                float factor = Mathf.Exp(-(now - threatAt) / 6f);
                // The keys are copied first because changing the dictionary while enumerating it
                // would throw.
                foreach (var k in new System.Collections.Generic.List<string>(threat.Keys))
                {
                    float v = threat[k] * factor; if (v < 0.5f) threat.Remove(k); else threat[k] = v;
                }
            }
            // threatAt advances even when the table is null, so elapsed time before it exists is
            // never applied later.
            threatAt = now;
        }
    }
}
