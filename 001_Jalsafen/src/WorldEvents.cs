/*
 * Runs one timed world event at a time, and the current map decides which kind. Tick counts nextT
 * down while idle. On the host, or a solo player, it then calls Begin, which sets activeT, picks a
 * seed, sends it with Net.SendWorldEvent and runs the setup for that kind; other clients join
 * through StartShared with the host's seed and how long ago the event opened. While activeT is
 * positive, Tick sends each frame to the kind's tick routine, then to its end routine once the
 * time runs out, and rolls a 160-240s gap before the next event. Most hazards go through Hazard,
 * which builds them here and forwards them to the room; OnNetHazard rebuilds them elsewhere with
 * the replica flag set. The Thaw, the Drawing and Elysium's two events keep their own static
 * state, and a runner decides their outcomes.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
// Periodic world events, one kind per map. Meteor showers (and Aurum's sunfall), blizzards and tempests, toxic fog
// with warding lanterns, spirit/void/soul blooms, a walking titan, leviathan breaches, gravity collapse, showtime
// blade carousels, jungle maws, time stop, forge hammers, a strafing dragon, godfall swords, the Inversion, the
// Thaw, the Drawing and Elysium's Swallowed Noon / Night Parade. Hazards are mirrored to the room when it supports it.
public static class WorldEvents {
    /* ---- The Thaw: amber fossils crack open one by one around the player and each frees an old monster. Kill them
    all before the event ends and the hive rewards you; fail and a Primordial wakes nearby.

    On a shared server only the host rolls fossils; every other client receives the same positions and release
    times, and only the host decides the result. ---- */
    private static readonly List<AmberFossil> fossils = new List<AmberFossil>();
    /// <summary>
    /// Monsters freed from fossils that still count toward the outcome. ThawTick adds every monster
    /// that Release returns, and on the runner drops null or dead ones each frame, so a win needs
    /// this list empty.
    /// </summary>
    private static readonly List<Enemy> thawed = new List<Enemy>();
    /// <summary>
    /// Pool that each fossil's monster is drawn from with equal chance, on the host or solo only;
    /// replicas take the kind the host sent.
    /// </summary>
    private static readonly EnemyKind[] Ancients = {
        EnemyKind.Yeti, EnemyKind.ObsidianBrute, EnemyKind.GlacierGolem, EnemyKind.RootHorror, EnemyKind.StormGolem,
        EnemyKind.ShardHorror, EnemyKind.ClockworkSentinel, EnemyKind.MarionetteKnight, EnemyKind.HourglassGolem,
        EnemyKind.ForgeGolem, EnemyKind.Scalebreaker, EnemyKind.SeraphKnight, EnemyKind.Mirrorshell
    };
    /// <summary>
    /// The four kinds a failed Thaw can wake as its Primordial boss, picked with equal chance.
    /// </summary>
    private static readonly EnemyKind[] Primordials = { EnemyKind.GlacierGolem, EnemyKind.ForgeGolem, EnemyKind.HourglassGolem, EnemyKind.ObsidianBrute };
    /// <summary>
    /// Unscaled time at which a non-runner's local Thaw ended, read by OnNetThawResult's grace
    /// window. The -999 start makes that window false until an end has been recorded.
    /// </summary>
    private static float thawEndT = -999f;
    /// <summary>
    /// thawWon is set once by the runner on a win. thawNear latches when the player comes within
    /// 25m of any fossil. thawRunner is true on the machine that rolled the fossils.
    /// thawSharedLootObserved latches once shared loot is seen and then suppresses the reward
    /// chest.
    /// </summary>
    private static bool thawWon, thawNear, thawRunner, thawSharedLootObserved;
    /// <summary>
    /// Last Primordial spawned. A later failed Thaw spawns no new one while this one is alive.
    /// </summary>
    private static Enemy primordial;

    /// <summary>
    /// False when offline, so a solo player always becomes the runner. Online, the Thaw is shared
    /// only while Net.RoomPv is 3 or more.
    /// </summary>
    private static bool SharedThaw { get { return (Net.Connected || Net.Reconnecting) && !(Net.RoomPv < 3); } }

    /// <summary>
    /// The `if (f)` test skips fossils whose GameObject Unity has already destroyed, so a cleared
    /// list never throws.
    /// </summary>
    private static void ClearFossils() {
        foreach (AmberFossil f in fossils) if (f) Object.Destroy(f.gameObject);
        fossils.Clear();
    }

    /// <summary>
    /// Called from Reset. Returns every Thaw flag to idle; thawEndT goes back to -999 so a result
    /// that arrives late finds no open window.
    /// </summary>
    private static void ResetThaw() {
        ClearFossils();
        thawed.Clear();
        thawRunner = thawSharedLootObserved = false;
        thawWon = thawNear = false;
        thawEndT = -999f;
    }

    // A synced world is about to be replaced: the runner gives up the decision and its remaining amber becomes
    // visual-only.
    public static void OnStaleWorld() {
        // Replicas hold no decision, so there is nothing to give up.
        if (!thawRunner) return;
        thawRunner = false;
        thawWon = false;
        thawed.Clear();
        // Remaining fossils get the same visualOnly mark that replica fossils get in OnNetFossils.
        // With thawRunner false, ThawTick and EndThaw stop deciding a result here.
        foreach (AmberFossil f in fossils) if (f) f.visualOnly = true;
    }

    // The runner goes solo: forget the thawed monsters that are gone or only mirrored.
    public static void OnPlaySolo() {
        if (!thawRunner) return;
        // Keeps only monsters this machine still owns, so the win test in ThawTick waits only on
        // those.
        thawed.RemoveAll((Enemy e) => !e || e.dead || e.puppet);
    }

    /// <summary>
    /// Called from Begin for kind 14. Clears any earlier fossils, then either rolls and broadcasts
    /// new ones or returns and waits for OnNetFossils.
    /// </summary>
    private static void BeginThaw(Player p) {
        ClearFossils();
        thawed.Clear();
        thawWon = thawNear = false;
        thawRunner = false;
        // Latched at the start and kept true by ThawTick; when true, RewardThaw skips its chest.
        thawSharedLootObserved = CoreSharedLoot.Available || SharedLootInteractions.WorldObserved;
        // The host rolls the fossils once and sends the result; everyone else waits for it.
        if (SharedThaw && !Net.IsHost) return;
        // Reached when offline, when shared play is not supported, or on the host.
        thawRunner = true;
        // Fossil count from live config: default 6, clamped to 2..12.
        int n = Mathf.RoundToInt(LiveConfig.F("amber.thaw", 6f, 2f, 12f));
        // i only moves on after a fossil is placed, while guard counts every try. Rejected spots
        // are tried again, but never more than 60 times, so a crowded area can get fewer than n
        // fossils.
        for (int i = 0, guard = 0; i < n && guard < 60; guard++) {
            // The circle is split into n equal sectors, and fossil i sits in the first 60% of
            // sector i. Example: n = 6, i = 2 gives an angle between 2/6 and 2.6/6 of a turn, that
            // is 120 to 156 degrees.
            float a = (i + Random.value * 0.6f) / n * Mathf.PI * 2f;
            // The spot lies 7-12m from the player on the XZ plane.
            Vector3 want = p.Pos + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Random.Range(7f, 12f);
            // Rejects spots that are not walkable, are in a safe zone, or are blocked within 1.4m.
            if (!World.Walkable(want) || World.InSafeZone(want) || World.Blocked(want, 1.4f)) continue;
            want.y = 0f;
            // The third argument is a delay from now: 2.5s for the first fossil, then 3.2s more
            // for each one after it. The sixth (i = 5) opens after 2.5 + 16 = 18.5s.
            fossils.Add(AmberFossil.Spawn(want, Ancients[Random.Range(0, Ancients.Length)], PuppetGap + i * 3.2f));
            i++;
        }
        // Each fossil becomes three floats (x, z, remaining delay) plus its kind as an int. The
        // delay is sent relative to now, so receivers can add it to their own clocks.
        if (SharedThaw) {
            float[] pos = new float[fossils.Count * 3];
            int[] kinds = new int[fossils.Count];
            for (int k = 0; k < fossils.Count; k++) {
                AmberFossil f = fossils[k];
                pos[k * 3] = f.transform.position.x; pos[k * 3 + 1] = f.transform.position.z;
                pos[k * 3 + 2] = f.releaseAt - Time.time; kinds[k] = (int)f.Kind;
            }
            Net.ThawFossils(pos, kinds);
        }
    }

    // Replica side: the same fossils and release times, sent straight from the host (Net.ThawFossils).
    public static void OnNetFossils(float[] pos, int[] kinds) {
        // The runner ignores the message, so an echo of its own broadcast does not replace its
        // fossils. A null array drops the message.
        if (pos == null || kinds == null || thawRunner) return;
        ClearFossils();
        thawed.Clear();
        thawWon = thawNear = false;
        thawSharedLootObserved = CoreSharedLoot.Available || SharedLootInteractions.WorldObserved;
        // Stops at whichever runs out first: complete x/z/delay triples, kinds, or a hard cap of
        // 16 fossils.
        for (int k = 0; k * 3 + 2 < pos.Length && k < kinds.Length && k < 16; k++) {
            // Height is forced to 0 and the delay is clamped to 0..40s, so a bad value cannot
            // schedule a release in the past or far ahead.
            AmberFossil f = AmberFossil.Spawn(new Vector3(pos[k * 3], 0f, pos[k * 3 + 1]), (EnemyKind)kinds[k], Mathf.Clamp(pos[k * 3 + 2], 0f, 40f));
            f.visualOnly = true;
            fossils.Add(f);
        }
    }

    // Shared by the runner's own win and the replica's confirmed result.
    private static void RewardThaw(Player p) {
        Hud.Banner("THE THAW IS HELD", "The hive rewards you: Royal Jelly", Art.Hex("f6c453"));
        p.furyBuffT = Mathf.Max(p.furyBuffT, 60f);
        p.hasteBuffT = Mathf.Max(p.hasteBuffT, 60f);
        p.ApplyShrine(Shrine.Kind.Renewal);
        Fx.Glow(p.Pos + Vector3.up, Art.Hex("fff6e0"), 24, 1.4f, TouchBand, 0.12f, 1f);
        Vector3 c = World.Resolve(World.NearestWalkable(p.Pos + p.transform.forward * 3f, 60), 1f);
        if (!thawSharedLootObserved) DepthsChest.Spawn(c, Random.value * 360f, Art.Hex("f6c453"), p.level, WorldGen.DynRoot, false, true, true);
        Sfx.Play("legendary", 0.6f, 0.08f);
    }

    // Replica side of the result EndThaw reaches on the host. Only rewards a player who was near the fossils,
    // while the thaw is still running or shortly after it ended here.
    public static void OnNetThawResult(bool won) {
        // The runner reached its own result in EndThaw and has already rewarded itself there.
        if (thawRunner) return;
        Player p = Player.I;
        // The result counts while the Thaw is still running here, or within OmenSecs (20s) of
        // unscaled time after it ended. Example: ended locally at 100s, result at 115s: rewarded;
        // result at 125s: not.
        bool window = (Running && Kind(active) == 14) || Time.unscaledTime - thawEndT < OmenSecs;
        ClearFossils();
        if (won && p && thawNear && window) RewardThaw(p);
        // Clearing thawNear means a repeated result message cannot pay the reward a second time.
        thawNear = false;
    }

    private static void ThawTick(Player p, float dt) {
        // An OR-assign, so the shared-loot latch can turn on mid-event but never back off.
        thawSharedLootObserved |= CoreSharedLoot.Available || SharedLootInteractions.WorldObserved;
        // Amber motes drifting around the player.
        if (Random.value < 0.3f) Fx.Glow(p.Pos + new Vector3(Random.Range(-14f, 14f), 0.1f, Random.Range(-14f, 14f)), Art.Hex("ffc060"), 1, 0.05f, TouchBand, 0.08f, 1.2f);
        foreach (AmberFossil f in fossils) if (f) {
            // 625 is 25 squared, so being within 25m of any fossil counts as near. This also runs
            // on replicas, which later gate their reward on it.
            if ((f.transform.position - p.Pos).sqrMagnitude < 625f) thawNear = true;
            // Each fossil releases once, on the first frame after its releaseAt, on the runner and
            // on replicas alike.
            if (f.released || Time.time < f.releaseAt) continue;
            Enemy e = f.Release(p);
            if (e) thawed.Add(e);
        }
        // Only the runner decides the outcome.
        if (!thawRunner) return;
        // Dead or destroyed monsters leave the list; what remains is alive and still owed.
        thawed.RemoveAll((Enemy e) => !e || e.dead);
        bool done = true;
        // done stays true only when every living fossil has released.
        foreach (AmberFossil f in fossils) if (f && !f.released) { done = false; break; }
        // Every fossil released and every thawed monster dead: won, end the event now.
        if (done && thawed.Count == 0 && fossils.Count > 0 && !thawWon) {
            // fossils.Count > 0 keeps a Thaw that placed no fossils from winning on its first
            // frame.
            thawWon = true;
            // Setting activeT to a sliver means Tick's next decrement takes it to zero or below,
            // so EndThaw runs on the following frame with thawWon set.
            activeT = 0.01f;
        }
    }

    private static void EndThaw(Player p) {
        // Not the runner: just drop the local fossils.
        if (!thawRunner) { ClearFossils(); thawEndT = Time.unscaledTime; return; }
        thawRunner = false;
        // Copied before the flag is cleared, because the win path and the Primordial path below
        // both depend on it.
        bool near = thawNear;
        thawNear = false;
        ClearFossils();
        // The room hears the result (1 won, 0 lost) before any local reward or spawn.
        if (SharedThaw) Net.EventResult(thawWon ? 1 : 0);
        if (!p) return;
        // On a shared Thaw the runner, like replicas, must have been near a fossil to be rewarded;
        // solo, the win alone is enough.
        if (thawWon) { if (SharedThaw && !near) return; RewardThaw(p); return; }
        // Timed out: the thawed monsters crumble away.
        foreach (Enemy e in thawed) if (e && !e.dead) if (e.netId == 0 || !e.puppet) {
            Fx.Burst(e.Pos + Vector3.up, Art.Hex("ffb040"), 14, 5f, 0.12f, 0.5f, 0.6f);
            if (e.netId != 0) Net.EnemyKilled(e.netId, true);
            Object.Destroy(e.gameObject);
        }
        thawed.Clear();
        // When the runner was not near, the failed Thaw ends here without waking anything.
        if (!near) return;  // Only a runner who was near the fossils wakes the Primordial.
        // A random heading; the Primordial tries to appear 12m away at the nearest walkable spot.
        Vector3 a = Quaternion.Euler(0f, Random.value * 360f, 0f) * Vector3.forward;
        Vector3 ap = World.Resolve(World.NearestWalkable(p.Pos + a * 12f, 60), 2f);
        // No spawning inside a safe zone.
        if (World.InSafeZone(ap)) return;
        // A second Primordial while one is still alive just doesn't spawn.
        if (primordial && !primordial.dead) return;
        // Level is the player's plus 2. A null result, such as a refused spawn, ends the failure
        // quietly.
        Enemy boss = Enemy.Spawn(Primordials[Random.Range(0, Primordials.Length)], ap, p.level + 2, true, false, RareId.None);
        if (!boss) return;
        primordial = boss;
        // Health multiplier from live config: default 12, clamped 2..40. hp is then refilled so
        // the boss starts at full.
        boss.maxHp *= LiveConfig.F("amber.primordial", 12f, 2f, 40f);
        boss.hp = boss.maxHp;
        boss.dmg *= 1.5f;
        boss.displayName = "The Primordial";
        boss.xpValue *= 6;
        if (boss.visual) boss.visual.localScale *= 1.9f;
        // The collision radius grows by TouchBand (1.6) while the visual and the height grow 1.9
        // times.
        boss.radius *= TouchBand;
        boss.height *= 1.9f;
        boss.SetGlow(new Color(1.2f, 0.55f, 0.08f));
        // The level is captured now, so the death reward uses the level at spawn rather than the
        // player's level at the kill.
        int lv = p.level;
        boss.onDeath = (Enemy x) => {
            // The chest and four gold piles drop only when shared loot is not watching this
            // monster.
            if (!x.SharedLootObserved) {
                DepthsChest.Spawn(x.Pos, Random.value * 360f, Art.Hex("f6c453"), lv + 2, WorldGen.DynRoot, false, true, true);
                for (int k = 0; k < 4; k++) LootDrop.SpawnGold(x.Pos + Random.insideUnitSphere, Loot.GoldAmount(lv, 10f, 18f), "loot", 0);
            }
            Hud.Banner("THE PRIMORDIAL FALLS", "The hive is quiet again", Art.Hex("f6c453"));
        };
        boss.Aggro();
        ImpactFlash.Spawn(ap + Vector3.up * 3f, Art.Hex("ffb040"), 4f, 0.3f, true);
        Fx.Burst(ap + Vector3.up * 2f, Art.Hex("ffb040"), 50, 10f, 0.2f, 0.9f, 0.6f);
        Hud.Banner("A PRIMORDIAL AWAKENS", "Something older than the hive roams the Reliquary", Art.Hex("ffb040"));
        Sfx.Play("roar", 1f, 0.08f);
        PixelCamera.Shake(0.4f);
    }

    /* ---- Elysium: the Swallowed Noon by day, the Night Parade by night. The clock runs 0..1800; a day event can
    open from DayFrom across midnight to DayTo, a night event between NightFrom and NightTo. ---- */
    private const float OmenSecs = 20f;
    /// <summary>
    /// A day noon lasts 52s, 20 of them omen. NightDur (32s) also serves as the length of the Thaw
    /// and the Drawing.
    /// </summary>
    private const float DayDur = 52f, NightDur = 32f;
    /// <summary>
    /// DayFrom is greater than DayTo because the day window wraps midnight: clock 1745..1800, then
    /// 0..803.
    /// </summary>
    private const float DayFrom = 1745f, DayTo = 803f;
    private const float NightFrom = 1065f, NightTo = 1645f;
    /// <summary>
    /// Set from the clock face at the moment the event opened, not from ElyClock.Phase, so a late
    /// joiner runs the same kind as the host.
    /// </summary>
    private static bool ElyEventNight;
    /// <summary>
    /// elyEvRunner is true only for a host opening a fresh event, within its first second.
    /// elyEvShared latches whether shared loot was present at the start.
    /// </summary>
    private static bool elyEvLive, elyEvRunner, elyEvShared;
    /// <summary>
    /// elyEvStart is in unscaled time and drives the timeline. elyEvStartGame is in scaled time, to
    /// compare with enemies' localHitT.
    /// </summary>
    private static float elyEvStart, elyEvStartGame, elyEvDur;
    // Night parades opened so far this Ely night
    private static int elyParadesTonight;
    /// <summary>
    /// Cap on tracked noon monsters. NoonScan stops and NoonAdd refuses once it is reached.
    /// </summary>
    private const int NoonCap = 96;

    // THE SWALLOWED NOON per-turned-enemy state, in fixed arrays so nothing is allocated per day.
    private static readonly Enemy[] noonMk = new Enemy[NoonCap];
    /// <summary>
    /// noonFl holds bit flags per tracked monster: NfTurned when this client asked for the turn,
    /// NfReversed once it has been sent back.
    /// </summary>
    private static readonly byte[] noonFl = new byte[NoonCap];
    private static int noonN;
    private static int noonCleanGen;      // end-of-day cleanup coroutines cancel if a new day began since
    private const byte NfTurned = 1, NfReversed = 2;
    private static Vector3 noonC;
    /// <summary>
    /// Countdown timers for the scan, omen motes, death count and return passes.
    /// </summary>
    private static float noonScanT, noonFxT, noonDeathT, noonBackT;
    /// <summary>
    /// noonKills counts every tracked death while the noon is live. noonMine counts only those the
    /// local player hit within the assist window.
    /// </summary>
    private static int noonKills, noonMine;
    /// <summary>
    /// One-shot latches for the light falling, the reward running and the vigil being added.
    /// </summary>
    private static bool noonFell, noonPaid, noonVigil;
    private static ElyEvArt.Decal noonFill, noonFront, noonBack;
    /// <summary>
    /// One WaitForSeconds reused by every cleanup pass, so the coroutine allocates no new wait
    /// objects.
    /// </summary>
    private static readonly WaitForSeconds noonWait = new WaitForSeconds(0.5f);
    /// <summary>
    /// elyEvPlace is the picked noon point or road. elyEvLevel defaults to 225. elyParadeCycle
    /// starts at int.MinValue so the first CountTonight always resets the count.
    /// </summary>
    private static int elyEvPlace = -1, elyEvLevel = 225, elyParadeCycle = int.MinValue;

    // THE NIGHT PARADE runtime state: the road polyline, the puppets walking it, its lantern bearers and posts.
    private const int RoadMax = 12, ParadePuppets = 12, PostMax = 14, BearerCap = 8, BearerCount = 4;
    /// <summary>
    /// rdP holds the chosen road's vertices, copied in ParadeBegin; rdS[i] is the path length from
    /// vertex 0 to vertex i.
    /// </summary>
    private static readonly Vector3[] rdP = new Vector3[RoadMax];
    private static readonly float[] rdS = new float[RoadMax];
    private static int rdN;
    /// <summary>
    /// rdL is the road's total flat length. rdV is the walking speed that covers it in 28s.
    /// </summary>
    private static float rdL, rdV;
    /// <summary>
    /// pbDead marks bearers whose death has been counted. pbHeld marks bearers this code made
    /// dormant so it can release them.
    /// </summary>
    private static readonly Enemy[] pbE = new Enemy[BearerCap];
    private static readonly bool[] pbDead = new bool[BearerCap], pbHeld = new bool[BearerCap];
    // Frame each bearer was last steered by someone else (ElyParadeSteered)
    private static readonly int[] pbKit = new int[BearerCap];
    /// <summary>
    /// pbDeaths counts bearer deaths; four of them before 30s trigger Scatter.
    /// </summary>
    private static int pbN, pbDeaths;
    private static bool pbSpawned, paradeScattered, paradeJoined, paradeSeen, paradeTipped;
    private const float PuppetGap = 2.5f;
    private const float BearerGap = 2f;
    private const float TouchBand = 1.6f;
    /// <summary>
    /// paradeScatterAt stays -1 until a scatter. paradeTouchAt starts at -99 so the first contact
    /// with the procession can hurt at once.
    /// </summary>
    private static float paradeScatterAt = -1f, paradeTouchAt = -99f, paradeDrumT;
    private static float paradeScanT, paradeNearT;
    private static readonly GameObject[] puppets = new GameObject[ParadePuppets];
    /// <summary>
    /// Twelve entries, one per puppet, each 0..4. ParadeVisual uses it to pick bob height, bob rate
    /// and sway.
    /// </summary>
    private static readonly int[] puppetType = { 0, 1, 2, 3, 0, 1, 4, 2, 3, 0, 1, 2 };
    private static readonly GameObject[] posts = new GameObject[PostMax];
    private static readonly MeshRenderer[] postR = new MeshRenderer[PostMax];
    private static readonly bool[] postOn = new bool[PostMax];
    private static int postN, postLit;
    private static ElyEvArt.Decal paradeLane;

    private static Vector3 V(float x, float z) { return new Vector3(x, 0f, z); }

    /// <summary>
    /// Noon centres, 21 points. NoonBegin divides the index by 3 to get a zone index, so each group
    /// of three points shares one zone's level.
    /// </summary>
    private static readonly Vector3[] ElyNoonPoints = {
        V(-69f, -77f), V(-55f, -55f), V(-41f, -77f), V(27f, -117f), V(13f, -95f), V(1f, -129f), V(-125f, -7f),
        V(-115f, 17f), V(-97f, -5f), V(-27f, 3f), V(5f, 13f), V(-31f, 29f), V(-67f, 107f), V(-41f, 99f),
        V(-55f, 131f), V(91f, -29f), V(119f, -17f), V(85f, 15f), V(49f, 73f), V(55f, 51f), V(37f, 37f)
    };
    /// <summary>
    /// Seven road polylines. ParadeBegin uses the road index directly as the zone index for its
    /// level.
    /// </summary>
    private static readonly Vector3[][] ElyRoads = {
        new Vector3[] { V(-24.1f, 1.4f), V(-42f, -36f), V(-59f, -64.9f) },
        new Vector3[] { V(53.2f, -146.5f), V(35f, -141f), V(19f, -121f), V(7f, -121f), V(5f, -123f), V(-1f, -127f), V(-21f, -125f), V(-23.3f, -122.7f) },
        new Vector3[] { V(-103.1f, -38.5f), V(-117f, -27f), V(-109f, 1f), V(-103f, 15f), V(-95f, 13f), V(-91f, 9f), V(-77.3f, 9f) },
        new Vector3[] { V(-71.2f, 9f), V(-47f, 9f), V(-35f, 7f), V(-29f, 13f), V(-29f, 33f), V(-27f, 35f), V(-34.6f, 56f) },
        new Vector3[] { V(-10.3f, 91.9f), V(-35f, 97f), V(-43f, 101f), V(-51f, 99f), V(-55f, 91f), V(-35.4f, 57.7f) },
        new Vector3[] { V(80.6f, 22.6f), V(85f, 15f), V(107f, -31f), V(103f, -55f), V(100.5f, -60.3f) },
        new Vector3[] { V(124.9f, 62f), V(100f, 62f), V(65f, 64.3f) }
    };
    private static readonly Vector3 ElyToyNoon = V(15f, 15f);
    private static readonly Vector3[] ElyToyRoad = { V(-40f, 30f), V(0f, 25f), V(40f, 30f) };

    /// <summary>
    /// With QaElyToy on, only the single toy noon point and toy road exist, so every place index
    /// maps to 0.
    /// </summary>
    private static int ElyNoonCount { get { return QaElyToy.On ? 1 : ElyNoonPoints.Length; } }
    private static int ElyRoadCount { get { return QaElyToy.On ? 1 : ElyRoads.Length; } }
    private static string ElyEventName { get { return ElyEventNight ? "The Night Parade" : "The Swallowed Noon"; } }
    private static Color ElyEventTint { get { return ElyEventNight ? Art.Hex("ffb04a") : Art.Hex("fff4d6"); } }
    private static string ElyEventHint {
        get {
            return ElyEventNight ? "The Parade walks the old road. Don't stand in its way. Strike the lantern bearers at its tail."
                : "The noon is swallowed. For a moment, the night comes early.";
        }
    }
    // The first 20s of a noon are its omen: no XP bonus yet.
    private static bool ElyEventOmen {
        get { return elyEvLive && !ElyEventNight && World.Map == MapId.Elysium && Time.unscaledTime - elyEvStart < OmenSecs; }
    }

    /// <summary>
    /// Example with slack 4: clock 1063 is at or above 1065 - 4, so night is true and the window is
    /// open; clock 1050 matches neither the night nor the day ranges, so it returns false.
    /// </summary>
    private static bool InStartWindow(float t, float slack, out bool night) {
        night = t >= NightFrom - slack && t <= NightTo + slack;
        return night || t >= DayFrom - slack || t <= DayTo + slack;
    }

    /// <summary>
    /// The night face (1000..1700) is wider than the night start window (1065..1645), so an event
    /// that opens near a window edge still shows the right face.
    /// </summary>
    private static bool NightFaceAt(float t) { return t >= 1000f && t < 1700f; }

    private static bool ElyEventOff {
        // Any one of three live-config switches turns Elysium's events off.
        get { return LiveConfig.Off("ely") || LiveConfig.Off("elyevent") || LiveConfig.F("ely.event", 1f, 0f, 1f) < 0.5f; }
    }

    // A late resume is judged at the clock time the event opened on the host, with a little slack.
    private static bool ElyEventAllowed {
        get {
            if (World.Map != MapId.Elysium || ElyEventOff) return false;
            // elyResumeAgo is non-zero only inside StartShared, where it holds how long ago the
            // host opened the event.
            float ago = Mathf.Max(0f, elyResumeAgo);
            // The clock is wound back to the host's opening time, wrapping around 1800. Example:
            // clock 10 and 20s ago gives 1790, inside the day window.
            float t = Mathf.Repeat(ElyClock.T - ago, 1800f);
            // Only a host opening fresh is judged exactly; late joins get 4 clock units of slack
            // on each edge.
            bool exact = Net.IsHost && ago <= 0f;
            bool night;
            return InStartWindow(t, exact ? 0f : 4f, out night);
        }
    }

    /// <summary>
    /// The place index fills the bits from 20 up and a random non-zero 20-bit value fills the rest.
    /// Example: road 3 gives 3 &lt;&lt; 20 OR r; ElyEventBegin reads it back with (sd &gt;&gt; 20)
    /// &amp; 2047.
    /// </summary>
    private static int ElyEventSeed(Player p) {
        return ((NightFaceAt(ElyClock.T) ? PickRoad(p) : PickNoon(p)) << 20) | Random.Range(1, 1 << 20);
    }

    // The noon point nearest the player.
    private static int PickNoon(Player p) {
        // No player, or the toy layout, picks point 0.
        if (!p || QaElyToy.On) return 0;
        int bestI = 0;
        float bestD = float.MaxValue;
        // Compares squared flat distances, which picks the same point as true distances.
        for (int i = 0; i < ElyNoonPoints.Length; i++) { float d = Flat2(ElyNoonPoints[i] - p.Pos); if (d < bestD) { bestD = d; bestI = i; } }
        return bestI;
    }

    // The road with the most players within 60m, the nearer one on a tie.
    private static int PickRoad(Player p) {
        if (!p || QaElyToy.On) return 0;
        int bestI = 0, bestN = -1;
        float bestD = float.MaxValue;
        for (int i = 0; i < ElyRoads.Length; i++) {
            Vector3[] r = ElyRoads[i];
            float d = PolyDist(r, p.Pos);
            // The local player counts as one on a road within 60m; each remote player within 60m
            // adds one.
            int n = d <= 60f ? 1 : 0;
            foreach (KeyValuePair<string, RemotePlayer> kv in Net.Remotes)
                if (kv.Value && PolyDist(r, kv.Value.Pos) <= 60f) n++;
            // On a tie in player count, the road nearer the local player wins.
            if (n > bestN || (n == bestN && d < bestD)) { bestI = i; bestN = n; bestD = d; }
        }
        return bestI;
    }

    // Elysium's own countdown: forces a parade on certain nights and waits out the gaps between start windows.
    private static float ElyEventNext(float next) {
        if (World.Map != MapId.Elysium) return next;
        // While switched off, the countdown is held at no less than 30s.
        if (ElyEventOff) return Mathf.Max(next, 30f);
        float now = ElyClock.T;
        // Before the forced-parade checks read the count, it is reset if a new clock cycle began.
        CountTonight();
        bool held;
        if (now >= NightFrom && now <= NightTo) {
            int sign = ElyClock.Sign;
            // On sign 0 nights a parade is forced once the clock reaches 1320 if none has opened
            // yet. On sign 2 nights one is forced by 1200 and a second by 1500.
            if (sign == 0 && now >= 1320f && elyParadesTonight < 1) return 0f;
            if (sign == 2 && ((now >= 1200f && elyParadesTonight < 1) || (now >= 1500f && elyParadesTonight < 2))) return 0f;
        }
        // When the countdown is due outside a start window, it is pushed to the next window's
        // opening plus 5-30s. Example: clock 900 gives 1065 - 900 = 165s plus the random part;
        // clock 1700 gives 45s plus it.
        if (next <= 0.1f && !InStartWindow(now, 0f, out held))
            return (now > DayTo && now < NightFrom ? NightFrom - now : now > NightTo && now < DayFrom ? DayFrom - now : 0f) + Random.Range(5f, 30f);
        return next;
    }

    private static void CountTonight() {
        int cycle = ElyClock.Cycle;
        if (cycle != elyParadeCycle) {
            elyParadeCycle = cycle;
            elyParadesTonight = 0;
        }
    }

    /// <summary>
    /// Shared by the host's fresh start and every late join: the elapsed time backdates the
    /// timeline so all clients see the same moment of the event.
    /// </summary>
    private static void ElyEventBegin(int sd, bool night, float elapsed) {
        ElyEventHide();
        // A NaN, infinite or negative elapsed time is treated as a fresh start.
        if (!float.IsFinite(elapsed) || elapsed < 0f) elapsed = 0f;
        // Which face the clock showed when this event opened
        ElyEventNight = NightFaceAt(Mathf.Repeat(ElyClock.T - elapsed, 1800f));
        elyEvDur = ElyEventNight ? NightDur : DayDur;
        // With under 0.25s left there is nothing to show, so activeT is zeroed over the value
        // Begin set and the event never goes live.
        if (elapsed >= elyEvDur - 0.25f) { activeT = 0f; elyEvLive = false; return; }  // Already over
        // activeT becomes the time left. Example: a day noon joined 12s late gets 52 - 12 = 40s.
        activeT = elyEvDur - elapsed;
        elyEvLive = true;
        // Both start times are backdated by elapsed, so ElyEventTick and CheckBearers measure from
        // the host's opening.
        elyEvStart = Time.unscaledTime - elapsed;
        elyEvStartGame = Time.time - elapsed;
        // Only the host opening within the first second runs bearer spawns and vigils; late
        // joiners and non-hosts only observe.
        elyEvRunner = Net.IsHost && elapsed < 1f;
        elyEvShared = CoreSharedLoot.Available || SharedLootInteractions.WorldObserved;
        // Bits 20..30 of the seed carry the place index that the host picked.
        int area = (sd >> 20) & 2047;
        // Offline the place is picked fresh; online it comes from the host's seed.
        Player pl = Player.I;
        // Offline there is no host seed to agree on, so the place is picked again from the local
        // player.
        if (!Net.Connected && !Net.Reconnecting && pl) {
            area = ElyEventNight ? PickRoad(pl) : PickNoon(pl);
        }
        if (ElyEventNight) {
            CountTonight();
            // Counted here so ElyEventNext's forced-parade rules know how many parades opened on
            // this cycle.
            elyParadesTonight++;
            // The modulo keeps the index inside the road list, which matters when the toy layout
            // has a single road.
            elyEvPlace = area % ElyRoadCount;
            ParadeBegin();
            Hud.Banner("THE NIGHT PARADE", "The Parade walks the old road. Don't stand in its way.", Art.Hex("ffb04a"));
            Sfx.Play("heavy", 0.6f, 0.08f);
            Sfx.Play("magic", 0.35f, 0.08f);
            return;
        }
        elyEvPlace = area % ElyNoonCount;
        NoonBegin();
        Hud.Banner("THE SWALLOWED NOON", "The noon is swallowed. For a moment, the night comes early.", Art.Hex("fff4d6"));
        Sfx.Play("magic", 0.5f, 0.08f);
    }

    private static void ElyEventTick(Player p, float dt) {
        if (!elyEvLive || World.Map != MapId.Elysium) return;
        // When switched off mid-event, activeT drops to a sliver so Tick ends the event through
        // ElyEventEnd on the next frame.
        if (ElyEventOff) { if (activeT > 0.01f) activeT = 0.01f; return; }
        float e = Time.unscaledTime - elyEvStart;
        // activeT is recomputed from unscaled time every frame, which replaces Tick's scaled
        // decrement for this kind.
        activeT = Mathf.Max(0f, elyEvDur - e);
        if (ElyEventNight) ParadeTick(p, e, dt);
        else NoonTick(p, e, dt);
    }

    private static void ElyEventEnd(Player p) {
        // When nothing went live, such as a late join past the end, only the visuals are cleared.
        if (!elyEvLive) { ElyEventHide(); return; }
        if (ElyEventNight) ParadeEnd(p); else NoonEnd(p);
        elyEvLive = false;
        ElyEventHide();
    }

    /// <summary>
    /// Called from Reset. Clears the noon mark on every tracked monster and bumps noonCleanGen, so
    /// a pending NoonCleanup stops at its next check.
    /// </summary>
    static void ElyEventReset() {
        for (int i = 0; i < noonN; i++) {
            if (noonMk[i]) ElyRule.MarkNoon(noonMk[i], false);
            noonMk[i] = null;
        }
        noonN = 0; noonCleanGen++;
        for (int i = 0; i < pbE.Length; i++) pbE[i] = null;
        pbN = 0;
        elyEvLive = false;
        ElyEventNight = false;
        ElyEventHide();
    }

    /// <summary>
    /// Decals are hidden and puppets and posts deactivated, not destroyed, so the next event can
    /// reuse them.
    /// </summary>
    private static void ElyEventHide() {
        ElyEvArt.Hide(noonFill); ElyEvArt.Hide(noonFront); ElyEvArt.Hide(noonBack); ElyEvArt.Hide(paradeLane);
        for (int i = 0; i < ParadePuppets; i++)
            if (puppets[i] && puppets[i].activeSelf) puppets[i].SetActive(false);
        for (int i = 0; i < PostMax; i++)
            if (posts[i] && posts[i].activeSelf) posts[i].SetActive(false);
    }

    /// <summary>
    /// Noon radius from live config: default 40, clamped to 25..40.
    /// </summary>
    static float NoonR { get { return LiveConfig.F("ely.noon.r", 40f, 25f, 40f); } }

    private static void NoonBegin() {
        noonC = QaElyToy.On ? ElyToyNoon : ElyNoonPoints[Mathf.Clamp(elyEvPlace, 0, ElyNoonPoints.Length - 1)];
        // Point index / 3 selects the zone for the level; the toy layout passes -1, which falls
        // back to the toy centre.
        elyEvLevel = AreaLevel(QaElyToy.On ? -1 : elyEvPlace / 3, noonC);
        noonKills = noonMine = 0;
        noonVigil = noonPaid = noonFell = false;
        noonDeathT = noonBackT = noonFxT = noonScanT = 0f;
        // Bumping the generation cancels any cleanup still running from an earlier noon.
        noonCleanGen++;
    }

    // Timeline after the omen (u): the light falls at 0, the front sweeps out from 3s, monsters are sent back from 30s.
    private static void NoonTick(Player p, float e, float dt) {
        float u = e - OmenSecs, R = NoonR;
        // The front starts 3s after the omen and grows at 12m/s by default. Example: at u = 5 it
        // is 24m, and it reaches R = 40 at about u = 6.3.
        float frontR = u < 3f ? 0f : Mathf.Min(R, (u - 3f) * LiveConfig.F("ely.noon.front", 12f, 8f, 20f));
        // -1 means no return yet. From 30s it grows at 20m/s up to R + 1: 20m at u = 31, 40m at u
        // = 32.
        float backR = u < 30f ? -1f : Mathf.Min(R + 1f, (u - 30f) * 20f);
        // The visuals, motes and fall announcement show only within 130m of the noon centre.
        bool near = p && Flat2(p.Pos - noonC) < 130f * 130f;
        NoonVisual(e, u, R, frontR, backR, near);
        // During the omen, motes drift toward the centre. The interval widens on weaker devices:
        // 0.12 / 0.35 gives about 0.34s at the lowest FxScale.
        if (near && u < 0f && (noonFxT -= dt) <= 0f) {
            noonFxT = 0.12f / Mathf.Clamp(MobilePerf.FxScale, 0.35f, 1f);
            float a = Random.value * Mathf.PI * 2f, dist = Random.Range(10f, 34f);
            Vector3 from = noonC + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * dist;
            Vector3 d = noonC - from; d.y = 0f;
            Fx.Spray(from + Vector3.up * Random.Range(0.6f, 2.2f), d.normalized, Art.Hex("f2ead8"), 1, 2.4f, 0.25f, 0.08f, 1.8f);
        }
        // The fall happens once; far players get the latch without the flash and log.
        if (u >= 0f && !noonFell) {
            noonFell = true;
            if (near) {
                ImpactFlash.Spawn(noonC + Vector3.up * PuppetGap, Art.Hex("dcc4d4"), 3.2f, 0.3f, false);
                Fx.Ring(noonC, Art.Hex("dcc4d4"), 1f, 24, 9f, false, 0.14f);
                Sfx.PlayAt("magic", noonC, 0.8f, 0.08f);
                Sfx.PlayAt("seal", noonC, 0.5f, 0.08f);
                Hud.Log("The light falls - the night comes early.", Art.Hex("dcc4d4"));
            }
        }
        // Turning only happens while the front sweeps, between 3s and 30s, every 0.2s.
        if (u >= 3f && u < 30f && (noonScanT -= dt) <= 0f) { noonScanT = 0.2f; NoonScan(frontR); }
        // Deaths are counted every 0.2s for the whole event, omen included.
        if ((noonDeathT -= dt) <= 0f) { noonDeathT = 0.2f; NoonDeaths(); }
        // Once the return starts, it runs every 0.1s.
        if (backR >= 0f && (noonBackT -= dt) <= 0f) { noonBackT = 0.1f; NoonReturn(backR); }
        // NoonReward runs once, at the 30s mark, when monsters begin to be sent back.
        if (u >= 30f && !noonPaid) NoonReward(p, near);
    }

    // Turns whatever Ely monster is freshly inside the sweeping front.
    private static void NoonScan(float frontR) {
        // Nothing is turned before the front appears or while the Ely rule is off.
        if (frontR <= 0f || !ElyRule.On) return;
        // A 0.5m margin catches monsters standing right on the edge of the front.
        float scanR2 = (frontR + 0.5f) * (frontR + 0.5f);
        List<Enemy> actors = Enemy.Active;
        double now = ElyClock.Now();
        for (int i = 0; i < actors.Count; i++) {
            Enemy e = actors[i];
            // Skips dead, non-Ely, boss, illusion and soul-bound monsters, and any outside the
            // front.
            if (!e || e.dead || !e.IsEly || e.isBoss || e.illusion || e.soulMode != SoulMode.None || Flat2(e.Pos - noonC) > scanR2) continue;
            // Monsters already tracked are not turned twice.
            if (NoonIndex(e) >= 0) continue;
            if (e.puppet) {
                // A mirrored monster is tracked only when it already shows night (and is not
                // unturned), or its stance has bit 2 set.
                if ((e.elyNight && !e.elyUnturned) || (e.ElyStanceIn & 2) != 0)
                    NoonAdd(e, 0);   // A mirrored monster: only tracked here, its owner turns it
            } else {
                // Kinds from Seepling onward (the Born, night-only) are never turned.
                if (e.kind >= EnemyKind.Seepling) continue;
                if (e.elyNight || e.elyUnturned || e.elyDawnstruck) continue;
                if (e.pack != null && e.pack.Spawning) continue;
                if (ElyTurn.Busy(e)) continue;
                // Once the table is full, the whole scan stops rather than skipping one monster.
                if (noonN >= NoonCap) return;
                // MarkNoon comes before the turn request; NoonAdd marks it again, which leaves the
                // same state.
                ElyRule.MarkNoon(e, true);
                ElyTurn.Request(e, true, now);
                NoonAdd(e, NfTurned);
            }
        }
    }

    /// <summary>
    /// The object cast compares references directly and skips Unity's overloaded ==, so a destroyed
    /// monster still matches its entry.
    /// </summary>
    static int NoonIndex(Enemy e) { for (int i = 0; i < noonN; i++) if ((object)noonMk[i] == e) return i; return -1; }
    static void NoonAdd(Enemy e, byte f) {
        if (noonN >= NoonCap) return;
        ElyRule.MarkNoon(e, true);
        noonMk[noonN] = e; noonFl[noonN] = f; noonN++;
    }
    /// <summary>
    /// Swap-remove: the last entry moves into slot i and order is not kept. Callers that drop while
    /// looping walk backwards, so the moved entry has already been visited.
    /// </summary>
    static void NoonDrop(int i) { noonN--; noonMk[i] = noonMk[noonN]; noonFl[i] = noonFl[noonN]; noonMk[noonN] = null; }

    // Counts dead tracked monsters: all kills for the vigil, and the player's own recent hits for the cache.
    static void NoonDeaths() {
        // The assist window from live config: default 8s, clamped 4..12. A kill counts as the
        // player's own if they hit the monster within it.
        float assist = LiveConfig.F("ely.assist", 8f, 4f, 12f);
        for (int i = noonN - 1; i >= 0; i--) {
            Enemy e = noonMk[i];
            if (!e) { NoonDrop(i); continue; }
            if (!e.dead) continue;
            // Deaths while the noon is live score. Deaths after it ends, during cleanup, are only
            // dropped.
            if (elyEvLive && !ElyEventNight) {
                noonKills++;
                if (Time.time - e.localHitT <= assist) noonMine++;
            }
            // Whether counted or not, a dead monster leaves the table so it is never counted
            // twice.
            NoonDrop(i);
        }
    }

    // Sends turned monsters inside radius r back toward their day form, slowing them briefly.
    static void NoonReturn(float r) {
        // The slow strength comes from live config: default 0.3, clamped 0..0.5.
        float r2 = r * r;
        double now = ElyClock.Now();
        float slow = LiveConfig.F("ely.noon.slow", 0.3f, 0f, 0.5f);
        for (int i = 0; i < noonN; i++) {
            Enemy e = noonMk[i];
            if (!e || e.dead || e.puppet || (noonFl[i] & NfReversed) != 0) continue;
            // A radius below NoonR limits the pass to that circle. NoonR or larger, as NoonEnd's R
            // + 200, covers every tracked monster wherever it is.
            if (r < NoonR && Flat2(e.Pos - noonC) > r2) continue;
            // A monster already in day form is only flagged as reversed, and only once it no
            // longer holds its attacks.
            if (!e.elyNight || e.elyUnturned) {
                if (!ElyTurn.HoldsAttacks(e)) noonFl[i] |= NfReversed;
                continue;
            }
            // A monster still holding its attacks is skipped without a flag, so a later 0.1s pass
            // tries again.
            if (ElyTurn.HoldsAttacks(e)) continue;  // Tried again on a later pass
            ElyTurn.Request(e, false, now);
            // A stale slowAmt from an expired slow is cleared first, so the Max below compares
            // against zero.
            if (e.slowT <= 0f) e.slowAmt = 0f;
            // At least 2s at the configured strength, never weakening a stronger or longer slow
            // already in place.
            e.slowT = Mathf.Max(e.slowT, 2f); e.slowAmt = Mathf.Max(e.slowAmt, slow);
            noonFl[i] |= NfReversed;
        }
    }

    /// <summary>
    /// Runs once per noon, at 30s or from NoonEnd, whichever comes first.
    /// </summary>
    private static void NoonReward(Player p, bool near) {
        noonPaid = true;
        if (near) { ImpactFlash.Spawn(noonC + Vector3.up * PuppetGap, Art.Hex("fff4d6"), 2.6f, 0.25f, false); Sfx.PlayAt("teleport", noonC, 0.45f, 0.08f); }
        // The vigil needs the runner, at least 25 tracked kills by default (clamped 10..40), and a
        // noon centre within 110m of the arena centre.
        if (elyEvRunner && !noonVigil && noonKills >= Mathf.RoundToInt(LiveConfig.F("ely.noon.success", 25f, 10f, 40f)) && Flat2(noonC - WorldGen.ArenaCenter) <= 110f * 110f) {
            noonVigil = true;
            Boss.HalcyonAddVigil(LiveConfig.F("ely.noonVigil", 60f, 0f, 100f), null);
        }
        // The cache needs a living, non-ghost player with at least 10 own kills by default
        // (clamped 5..20).
        if (!p || p.dead || p.ghost || noonMine < Mathf.RoundToInt(LiveConfig.F("ely.noon.kills", 10f, 5f, 20f))) return;
        // Any sign of shared loot, at the start or now, means no local chest.
        if (elyEvShared || CoreSharedLoot.Available || SharedLootInteractions.WorldObserved) return;
        // The cache goes 2.5m ahead of the player at the nearest walkable spot, and is dropped if
        // that spot is in a safe zone.
        Vector3 want = World.Resolve(World.NearestWalkable(p.Pos + p.transform.forward * PuppetGap, 60), 1f);
        if (World.InSafeZone(want)) return;
        DepthsChest.Spawn(want, Random.value * 360f, Art.Hex("fff4d6"), elyEvLevel, WorldGen.DynRoot, false, false, true);
        Hud.Banner("NOON CACHE", "The noon's night faces fell to you", Art.Hex("fff4d6"));
        Sfx.Play("legendary", 0.4f, 0.08f);
    }

    private static void NoonEnd(Player p) {
        NoonDeaths();
        // Pays the reward if the event ends before the 30s mark, judging nearness the same way
        // NoonTick does.
        if (!noonPaid) NoonReward(p, p && Flat2(p.Pos - noonC) < 130f * 130f);
        NoonReturn(NoonR + 200f);   // Whatever's still out, send it home too
        // A new generation, so only this cleanup survives; NoonBegin or ElyEventReset bump it
        // again to stop it.
        int gen = ++noonCleanGen;
        // The coroutine runs on the player component and starts only while monsters remain
        // tracked.
        if (noonN > 0 && p) p.StartCoroutine(NoonCleanup(gen));
    }

    // Re-checks the stragglers every 0.5s for up to 20 passes, then clears the rest.
    static IEnumerator NoonCleanup(int gen) {
        for (int step = 0; step < 20; step++) {
            yield return noonWait;
            // Stops on a newer noon or a map change, leaving the table to whoever reset it.
            if (gen != noonCleanGen || World.Map != MapId.Elysium) yield break;
            double now = ElyClock.Now();
            NoonDeaths();
            for (int i = noonN - 1; i >= 0; i--) {
                Enemy e = noonMk[i];
                if (!e || e.dead) { NoonDrop(i); continue; }
                // turning means the monster still shows night. holding means it still holds its
                // attacks, read from stance bit 2 for mirrored monsters.
                bool turning = e.elyNight && !e.elyUnturned;
                bool holding = e.puppet ? (e.ElyStanceIn & 2) != 0 : ElyTurn.HoldsAttacks(e);
                // Settled in day form: the noon mark comes off and the entry is dropped.
                if (!turning && !holding) { ElyRule.MarkNoon(e, false); NoonDrop(i); continue; }
                // A monster this client owns that is still in night form and no longer holding is
                // asked again to return.
                if (!e.puppet && turning && !holding) ElyTurn.Request(e, false, now);
            }
            if (noonN == 0) yield break;
        }
        // After 20 passes (about 10s), any leftovers are unmarked and cleared unless a newer noon
        // has taken over.
        if (gen != noonCleanGen) yield break;
        for (int i = 0; i < noonN; i++) { if (noonMk[i]) ElyRule.MarkNoon(noonMk[i], false); noonMk[i] = null; }
        noonN = 0;
    }

    private static void NoonVisual(float e, float u, float R, float frontR, float backR, bool near) {
        // Far players see nothing, and everything hides once u reaches NightDur (32s after the
        // omen).
        if (!near || u >= NightDur) { ElyEvArt.Hide(noonFill); ElyEvArt.Hide(noonFront); ElyEvArt.Hide(noonBack); return; }
        if (noonFill == null || !noonFill.t) noonFill = ElyEvArt.Make("Noon pocket", false, false);
        if (noonFront == null || !noonFront.t) noonFront = ElyEvArt.Make("Noon front", true, false);
        if (noonBack == null || !noonBack.t) noonBack = ElyEvArt.Make("Noon return", true, false);
        float fillR, fillA;
        // During the omen the fill grows from 6m to R and fades in to 0.05 alpha. Example: e = 10,
        // R = 40 gives radius 6 + 34 × 0.5 = 23m at 0.025 alpha.
        if (u < 0f) { float f = Mathf.Clamp01(e / OmenSecs); fillR = 6f + (R - 6f) * f; fillA = 0.05f * f; }
        else if (u < 3f) { fillR = R; fillA = 0.05f + 0.09f * (u / 3f); }
        else if (u < 30f) { fillR = R; fillA = 0.14f; }
        else { fillR = R; fillA = 0.14f * Mathf.Clamp01(1f - (u - 30f) / 2f); }
        ElyEvArt.Disc(noonFill, noonC, fillR, 0.05f, WithA(Art.Hex("b8a8d0"), fillA));
        // The front is drawn brighter (0.55) while it is still growing, then at 0.3 once full,
        // fading out during the second after 30s.
        if (u >= 3f && u < 31f)
            ElyEvArt.Disc(noonFront, noonC, Mathf.Max(0.5f, frontR), 0.06f, WithA(Art.Hex("dcc4d4"), frontR < R - 0.1f ? 0.55f : 0.3f * Mathf.Clamp01(1f - Mathf.Max(0f, u - 30f))));
        else if (u < 0f) ElyEvArt.Disc(noonFront, noonC, fillR, 0.06f, WithA(Art.Hex("dcc4d4"), 0.22f * Mathf.Clamp01(e / OmenSecs)));
        else ElyEvArt.Hide(noonFront);
        // The return ring is drawn only while its radius lies within 0..R.
        if (backR >= 0f && backR <= R) ElyEvArt.Disc(noonBack, noonC, Mathf.Max(0.5f, backR), 0.07f, WithA(Art.Hex("fff4d6"), 0.6f));
        else ElyEvArt.Hide(noonBack);
    }

    /// <summary>
    /// Read from outside to shade the noon. The radius is 60 during the omen and NoonR after. dusk
    /// ramps 0 to 1 over u 0..3, holds, then falls over u 30..32. It returns false with zeroed
    /// outputs when no noon is live on Elysium.
    /// </summary>
    public static bool ElyNoonState(out Vector3 centre, out float radius, out float omen, out float dusk) {
        centre = noonC; radius = 0f; omen = 0f; dusk = 0f;
        if (!elyEvLive || ElyEventNight || World.Map != MapId.Elysium) return false;
        float elapsed = Time.unscaledTime - elyEvStart, u = elapsed - OmenSecs;
        radius = u < 0f ? 60f : NoonR;
        omen = Mathf.Clamp01(elapsed / OmenSecs);
        dusk = u < 0f ? 0f : u < 3f ? u / 3f : u < 30f ? 1f : Mathf.Clamp01(1f - (u - 30f) / 2f);
        return true;
    }

    /* ---- The Night Parade: puppets walk the road for 28s; four lantern bearers follow at its tail. Kill all four
    before it ends and it scatters into a Night Cache. ---- */
    private static void ParadeBegin() {
        // Out-of-range place indexes are clamped to a real road.
        Vector3[] road = QaElyToy.On ? ElyToyRoad : ElyRoads[Mathf.Clamp(elyEvPlace, 0, ElyRoads.Length - 1)];
        rdN = Mathf.Min(road.Length, RoadMax);
        rdL = 0f;
        for (int i = 0; i < rdN; i++) {
            rdP[i] = road[i];
            // Lengths are flat. Example, the toy road: each leg is sqrt(40² + 5²) ≈ 40.31, so rdL
            // ≈ 80.62 and rdV ≈ 2.88m/s.
            if (i > 0) rdL += Mathf.Sqrt(Flat2(rdP[i] - rdP[i - 1]));
            rdS[i] = rdL;
        }
        // The head walks the whole road in 28s, starting at 2s, so it arrives at 30s, when the
        // parade closes.
        rdV = rdL / 28f;
        // The level comes from the road's zone, falling back to the road's middle vertex.
        elyEvLevel = AreaLevel(QaElyToy.On ? -1 : elyEvPlace, rdP[rdN / 2]);
        // pbKit at -99 means no bearer counts as recently steered by someone else.
        for (int i = 0; i < pbE.Length; i++) { pbE[i] = null; pbDead[i] = false; pbHeld[i] = false; pbKit[i] = -99; }
        pbN = pbDeaths = 0;
        paradeSeen = paradeJoined = paradeScattered = pbSpawned = false;
        paradeScatterAt = -1f;
        paradeNearT = paradeScanT = paradeDrumT = 0f;
        // About one post per 6.5m, clamped to 8..14. The toy road gives round(80.62 / 6.5) = 12.
        postN = Mathf.Clamp(Mathf.RoundToInt(rdL / 6.5f), 8, PostMax);
        postLit = 0;
    }

    // Distance along the road the head has walked, starting 2s in.
    private static float HeadAt(float e) { return e < 2f ? 0f : rdV * (e - 2f); }

    private static void ParadeTick(Player p, float e, float dt) {
        float head = HeadAt(e);
        // The procession is 27.5m long; its tail stays at 0 until the head passes 27.5m.
        float tail = Mathf.Max(0f, head - 27.5f);
        // The procession can hurt and be joined only between 2s and 30s, and not after it
        // scatters.
        bool open = e >= 2f && e < 30f && !paradeScattered;
        // Distance to the whole road, used for visibility; contact uses only the live stretch
        // below.
        float dist = p ? PolyDistBuf(p.Pos, 0f, rdL) : float.MaxValue;
        bool near = dist < 120f;
        ParadeVisual(e, head, near);
        // Seeing the parade within 45m enables the tip, the scatter log and the end log.
        // paradeTipped is not reset by ParadeBegin, so the tip is asked for once per session.
        if (!paradeSeen && dist < 45f) paradeSeen = true;
        if (paradeSeen && !paradeTipped) {
            paradeTipped = true;
            ElyTips.Want("ely_parade", "THE NIGHT PARADE", "The procession hurts and shoves anyone in its way - step off its lane. Its four lantern bearers walk at the tail: kill all four before it ends and it scatters into a Night Cache.", "ffb04a");
        }
        // Only the runner spawns bearers, once, between 2s and 28s; other clients adopt them
        // through FindBearers.
        if (elyEvRunner && !pbSpawned && e >= 2f && e < 28f) SpawnBearers();
        // Every 0.5s, nearby Lanternbearers spawned elsewhere are picked up, so every client
        // tracks the same set.
        if ((paradeScanT -= dt) <= 0f) { paradeScanT = 0.5f; FindBearers(); }
        DriveBearers(e, head, dt);
        CheckBearers(p, e);
        if (!open || !p || p.dead || p.ghost) return;
        Vector3 nearest, tangent;
        // Only the stretch between tail and head, capped at the road's end, counts as the
        // procession.
        float d = PolyNearestBuf(p.Pos, tail, Mathf.Min(rdL, head), out nearest, out tangent);
        if ((paradeNearT -= dt) <= 0f) {
            paradeNearT = 0.25f;
            // Being within 30m of the procession at any 0.25s check counts as joining, which earns
            // the cache on a scatter.
            if (d <= 30f) paradeJoined = true;
        }
        // Standing on the procession hurts and shoves the player off it.
        if (d <= TouchBand + p.radius * 0.5f && Time.time - paradeTouchAt >= LiveConfig.F("ely.parade.cd", 1.5f, 1f, 3f) && !World.InSafeZone(p.Pos)) {
            paradeTouchAt = Time.time;
            // The push points away from the nearest road point. When the player stands exactly on
            // the line, it turns sideways from the road direction.
            Vector3 push = p.Pos - nearest; push.y = 0f;
            if (push.sqrMagnitude < 0.01f) push = Vector3.Cross(Vector3.up, tangent);
            push.Normalize();
            Zone z = World.ZoneAt(p.Pos);
            // Damage uses the player's zone level, or the event level outside any zone.
            int lvl = z != null ? z.maxLvl : elyEvLevel;
            float knock = LiveConfig.F("ely.parade.knock", 6f, 2f, 8f);
            // Example: level 225 gives 15 + 1012.5 = 1027.5 damage at the default multiplier. The
            // knock is sqrt(56 × 6) ≈ 18.3 by default.
            p.Damage(new Hit { amount = (15f + lvl * 4.5f) * LiveConfig.F("ely.parade.dmg", 1f, 0.5f, 1.5f), element = Element.Physical, dir = push, knock = Mathf.Sqrt(56f * knock), unblockable = true });
            Fx.Burst(p.Pos + Vector3.up, Art.Hex("f2eee2"), 10, 5f, 0.12f, 0.4f, 0.6f);
        }
        // A drum thud at the head once a second, heard only by near players.
        if ((paradeDrumT -= dt) <= 0f) {
            paradeDrumT = 1f;
            if (near) { Vector3 dir; Sfx.PlayAt("thud", RoadAtBuf(head, out dir), 0.35f, 0.08f); }
        }
    }

    private static void SpawnBearers() {
        // Flagged before the config check, so a disabled spawn is not retried every frame.
        pbSpawned = true;
        if (LiveConfig.Off("ely")) return;
        for (int i = 0; i < BearerCount; i++) {
            Vector3 dir;
            // The four bearers start stacked at 6, 4, 2 and 0m along the road, the first spawned
            // furthest ahead.
            Vector3 at = RoadAtBuf((3 - i) * BearerGap, out dir);
            Enemy e = Enemy.Spawn(EnemyKind.Lanternbearer, at, elyEvLevel, false, false, RareId.None);
            if (!e) continue;
            // Home and a 6m leash keep each bearer near its slot; DriveBearers moves home every
            // frame.
            e.home = e.Pos;
            e.leashR = 6f;
            e.transform.rotation = Quaternion.LookRotation(dir.sqrMagnitude > 0.01f ? dir : Vector3.forward);
            AddBearer(e);
        }
    }

    /// <summary>
    /// Duplicates are ignored and nothing is added beyond BearerCap.
    /// </summary>
    private static void AddBearer(Enemy e) {
        if (pbN >= BearerCap) return;
        for (int i = 0; i < pbN; i++) if ((object)pbE[i] == e) return;
        pbE[pbN] = e;
        pbDead[pbN] = false;
        pbHeld[pbN] = false;
        pbKit[pbN] = -99;
        pbN++;
    }

    // Picks up bearers spawned by someone else (mirrored from the host).
    private static void FindBearers() {
        if (pbN >= BearerCap) return;
        List<Enemy> all = Enemy.Active;
        for (int i = 0; i < all.Count; i++) {
            Enemy e = all[i];
            // Any living Lanternbearer within 20m of the road is adopted as a bearer of this
            // parade.
            if (!e || e.kind != EnemyKind.Lanternbearer || e.dead || PolyDistBuf(e.Pos, 0f, rdL) > 20f) continue;
            AddBearer(e);
            if (pbN >= BearerCap) return;
        }
    }

    /// <summary>
    /// The slot trails the tail by PuppetGap, plus BearerGap per rank. The clamp keeps early slots
    /// at the spawn stack. Example: head 40 puts rank 0 at 10m and rank 3 at 4m; head 20 puts rank
    /// 0 at its minimum, 6m.
    /// </summary>
    private static float BearerS(int rank, float head) {
        return Mathf.Clamp(head - 27.5f - PuppetGap - BearerGap * rank, (3 - Mathf.Min(rank, 3)) * BearerGap, rdL);
    }

    // Same order on every client: ranked by network id.
    private static int BearerRank(Enemy e) {
        int rank = 0;
        for (int i = 0; i < pbN; i++) {
            Enemy o = pbE[i];
            // Bearers without a netId never raise another's rank, and ranks above 3 are clamped to
            // 3.
            if (o && (object)o != e && o.netId != 0 && o.netId < e.netId) rank++;
        }
        return Mathf.Min(rank, 3);
    }

    // Walks each local bearer to its slot at the tail until it is hurt, attacking, or the parade is over.
    private static void DriveBearers(float e, float head, float dt) {
        // Bearers walk 1.6 times the parade speed plus 0.6 so they can catch up. Example: rdV 2.88
        // gives about 5.2m/s.
        float speed = rdV * TouchBand + 0.6f;
        for (int i = 0; i < pbN; i++) {
            Enemy b = pbE[i];
            if (!b || b.dead || b.puppet) continue;
            Vector3 dir;
            Vector3 slot = RoadAtBuf(BearerS(BearerRank(b), head), out dir);
            b.home = slot;
            b.leashR = 6f;
            // A bearer is left to its own AI while another client steered it within the last 2
            // frames, it was hurt in the last 4s, it is attacking, the parade has scattered, or
            // 30s have passed. Any dormancy this code set is lifted.
            if (pbKit[i] >= Time.frameCount - 2 || Time.time - b.lastHurtTime < 4f || b.NetAttacking || paradeScattered || e >= 30f) {
                if (pbHeld[i]) { b.elyDormant = false; pbHeld[i] = false; }
                continue;
            }
            // elyDormant is set only when it was off, and pbHeld remembers that this code set it.
            if (!b.elyDormant) { b.elyDormant = true; pbHeld[i] = true; }
            Vector3 to = slot - b.Pos; to.y = 0f;
            float len = to.magnitude;
            // More than 10m behind, the bearer teleports along the nav clamp, but only if that
            // lands at least 1m closer to its slot.
            if (len > 10f) {
                Vector3 jump = Nav.ClampTeleport(b.Pos, slot, NavSize.M, false);
                jump.y = b.Pos.y;
                if (Flat2(jump - slot) < (len - 1f) * (len - 1f)) { b.transform.position = jump; continue; }
            }
            if (len < 0.05f) continue;
            bool blocked;
            // One step of at most speed × dt toward the slot, through World.Move's collision.
            b.transform.position = World.Move(b.Pos, to * (Mathf.Min(len, speed * dt) / len), b.radius, out blocked);
            // It faces its slot while more than 0.4m away, then the road direction, turning at up
            // to 240 degrees a second.
            Vector3 face = len > 0.4f ? to : dir;
            if (face.sqrMagnitude > 0.01f) b.transform.rotation = Quaternion.RotateTowards(b.transform.rotation, Quaternion.LookRotation(face), 240f * dt);
        }
    }

    private static void CheckBearers(Player p, float e) {
        for (int i = 0; i < pbN; i++) {
            Enemy b = pbE[i];
            if (!b || pbDead[i]) continue;
            // Hitting any bearer since the parade opened also counts as joining; scaled start time
            // matches localHitT.
            if (!paradeJoined && p && b.localHitT >= elyEvStartGame) paradeJoined = true;
            if (b.dead) {
                // Each bearer's death is counted once, and a lantern is left where it fell.
                pbDead[i] = true;
                pbDeaths++;
                ElyParadeLantern.Create(b.Pos);
            }
        }
        // Four deaths before 30s scatter the parade. Bearers adopted beyond four also count toward
        // the four.
        if (!paradeScattered && pbDeaths >= BearerCount && e < 30f) Scatter(p, e);
        // The event closes 2.5s after a scatter by zeroing activeT.
        if (paradeScattered && paradeScatterAt >= 0f && e > paradeScatterAt + PuppetGap && activeT > 0f) activeT = 0f;
    }

    private static void Scatter(Player p, float e) {
        // paradeScatterAt anchors PostFade's 1.5s shrink and the delayed close in CheckBearers.
        paradeScattered = true;
        paradeScatterAt = e;
        float head = HeadAt(e);
        for (int i = 0; i < ParadePuppets; i++) {
            GameObject g = puppets[i];
            if (!g || !g.activeSelf) continue;
            Fx.Glow(g.transform.position + Vector3.up * 1.2f, Art.Hex("ffd27a"), 5, 0.6f, 1.8f, 0.12f, 1.4f);
            g.SetActive(false);
        }
        for (int i = 0; i < postN; i++)
            if (posts[i] && posts[i].activeSelf) Fx.Glow(posts[i].transform.position + Vector3.up * 1.4f, Art.Hex("ff9a34"), 3, 0.3f, TouchBand, 0.1f, 1.2f);
        ElyEvArt.Hide(paradeLane);
        Vector3 dir;
        Sfx.PlayAt("legendary", RoadAtBuf(Mathf.Min(head, rdL), out dir), 0.45f, 0.08f);
        // The vigil needs the runner and a road whose last vertex lies within 110m of the arena
        // centre.
        if (elyEvRunner && Flat2(rdP[rdN - 1] - WorldGen.ArenaCenter) <= 110f * 110f)
            Boss.HalcyonAddVigil(LiveConfig.F("ely.paradeVigil", 60f, 0f, 100f), null);
        if (!p || p.dead || p.ghost) return;
        // Players who never joined get at most a log line, and no banner or cache.
        if (!paradeJoined) {
            if (paradeSeen) Hud.Log("The Night Parade scatters into lights.", Art.Hex("ffb04a"));
            return;
        }
        Hud.Banner("THE PARADE SCATTERS", "Its lanterns are yours - a Night Cache at your feet", Art.Hex("ffb04a"));
        // Shared loot, at the start or now, means no local Night Cache.
        if (elyEvShared || CoreSharedLoot.Available || SharedLootInteractions.WorldObserved) return;
        Vector3 want = World.Resolve(World.NearestWalkable(p.Pos + p.transform.forward * PuppetGap, 60), 1f);
        if (World.InSafeZone(want)) return;
        // TakeRoyal is asked only on an Ember Moon night, because the && stops early otherwise.
        bool royal = ElyClock.EmberMoon && ElyLoot.TakeRoyal();
        DepthsChest.Spawn(want, Random.value * 360f, Art.Hex("ff9a34"), elyEvLevel, WorldGen.DynRoot, false, royal, true);
        Sfx.Play("legendary", 0.4f, 0.08f);
    }

    private static void ParadeEnd(Player p) {
        // After a scatter the bearers are already dead, so only the references are cleared.
        if (!paradeScattered) {
            // Not scattered in time: the surviving bearers vanish with the procession.
            for (int i = 0; i < pbN; i++) {
                Enemy b = pbE[i];
                if (!b || b.dead) continue;
                // Mirrored bearers are left to their owner.
                if (b.netId != 0 && b.puppet) continue;
                // Dormancy is lifted before destruction, as DriveBearers would do.
                if (pbHeld[i]) b.elyDormant = false;
                Fx.Smoke(b.Pos + Vector3.up, 6, 0.8f, null);
                if (b.netId != 0) Net.EnemyKilled(b.netId, true);
                Object.Destroy(b.gameObject);
            }
            if (paradeSeen && p) Hud.Log("The Night Parade walks on into the mist.", Art.Hex("c0b090"));
        }
        // Every slot is cleared, not just the first pbN, so no stale reference survives.
        for (int i = 0; i < pbE.Length; i++) pbE[i] = null;
        pbN = 0;
    }

    private static void ParadeVisual(float e, float head, bool near) {
        if (paradeScattered) {
            ElyEvArt.Hide(paradeLane);
            // After a scatter, posts shrink away through PostFade and puppets stay hidden.
            for (int i = 0; i < PostMax; i++) if (posts[i] && posts[i].activeSelf) PostFade(i, e);
            return;
        }
        // Far players hide every parade object.
        if (!near) { ElyEventHide(); return; }
        ElyEvArt.EnsureParade(puppets, puppetType, posts, postR);
        // Full size until 30s, then shrinking to nothing over 1.8s.
        float fade = e < 30f ? 1f : Mathf.Clamp01(1f - (e - 30f) / 1.8f);
        // Posts light one after another over the first 2s. Example: e = 1, postN = 12 gives
        // floor(6) + 1 = 7 lit.
        int lit = Mathf.Clamp(Mathf.FloorToInt(e / 2f * postN) + 1, 0, postN);
        for (int i = 0; i < PostMax; i++) {
            GameObject g = posts[i];
            if (!g) continue;
            // Posts beyond this road's count stay off.
            if (i >= postN) { if (g.activeSelf) g.SetActive(false); continue; }
            // Position, rotation and the unlit material are set only when a post is first switched
            // on.
            if (!g.activeSelf) {
                g.SetActive(true);
                g.transform.position = PostPos(i);
                g.transform.rotation = PostRot(i);
                postOn[i] = false;
                if (postR[i]) postR[i].sharedMaterials = ElyEvArt.Unlit;
            }
            // A post counts as lit only while the fade is still visible.
            bool on = i < lit && fade > 0.02f;
            if (on != postOn[i]) {
                postOn[i] = on;
                if (postR[i]) postR[i].sharedMaterials = on ? ElyEvArt.Lit : ElyEvArt.Unlit;
                if (on) Fx.Glow(g.transform.position + Vector3.up * 1.3f, Art.Hex("ffd27a"), 2, 0.2f, 1.2f, 0.1f, 0.8f);
            }
            g.transform.localScale = Vector3.one * (0.35f + 0.65f * fade);
        }
        // The chime plays on the first post lit and again when the last lights.
        if (lit > postLit) {
            if (postLit == 0 || lit == postN) { Vector3 d; Sfx.PlayAt("magic", RoadAtBuf(rdL * lit / postN, out d), 0.2f, 0.08f); }
            postLit = lit;
        }
        // Puppet sway steps at 15 fps for a stop-motion look.
        float step = Mathf.Floor(Time.time * 15f) / 15f;
        for (int j = 0; j < ParadePuppets; j++) {
            GameObject pup = puppets[j];
            if (!pup) continue;
            // Puppet j walks PuppetGap × j behind the head, so twelve puppets span 27.5m, matching
            // the procession length.
            float s = head - PuppetGap * j;
            // A puppet appears only once its place along the road is at or past the start, with a
            // smoke puff at the first vertex.
            if (e < 2f || s < 0f || fade <= 0.01f) { if (pup.activeSelf) pup.SetActive(false); continue; }
            if (!pup.activeSelf) {
                pup.SetActive(true);
                Fx.Smoke(rdP[0] + Vector3.up * 0.6f, 3, 0.6f, Art.Hex("8a82a0"));
            }
            Vector3 dir;
            // Puppets may walk up to 3m past the road's end, where RoadAtBuf carries on along the
            // last leg.
            Vector3 at = RoadAtBuf(Mathf.Min(s, rdL + 3f), out dir);
            int type = puppetType[j];
            // Type 2 bobs highest (0.26m), type 1 medium (0.14m), the others 0.08m; type 4 also
            // bobs more slowly.
            float bobH = type == 2 ? 0.26f : type == 1 ? 0.14f : 0.08f;
            float bob = Mathf.Abs(Mathf.Sin(s * (type == 4 ? 1.1f : 1.7f) + j * 1.3f)) * bobH;
            float sway = Mathf.Sin(step * 2.1f + j) * (type == 1 ? 5f : 3f);
            // Each puppet grows in over its first 1.5m and shrinks with the end fade.
            float scale = Mathf.Clamp01(s / 1.5f) * fade;
            pup.transform.position = new Vector3(at.x, at.y + bob, at.z);
            pup.transform.rotation = Quaternion.LookRotation(dir.sqrMagnitude > 0.01f ? dir : Vector3.forward) * Quaternion.Euler(0f, 0f, sway);
            pup.transform.localScale = Vector3.one * Mathf.Max(0.01f, scale);
            if (fade < 1f && Random.value < 0.05f) Fx.Smoke(at + Vector3.up * 0.8f, 1, 0.5f, Art.Hex("8a82a0"));
        }
        // A lane marker runs ahead of the head from 0.5s until 30s, while at least 0.5m of road
        // remains.
        if (e >= 0.5f && e < 30f && head < rdL - 0.5f) {
            if (paradeLane == null || !paradeLane.t) paradeLane = ElyEvArt.Make("Parade lane", false, true);
            // The lane shows about 2s of walking, never under 6m, cut off at the road's end.
            float laneLen = Mathf.Max(6f, rdV * 2f);
            Vector3 dir;
            Vector3 at = RoadAtBuf(head, out dir);
            ElyEvArt.Lane(paradeLane, at, dir, Mathf.Min(laneLen, rdL - head), 3.2f, 0.06f, WithA(Art.Hex("f2eee2"), 0.42f));
            return;
        }
        ElyEvArt.Hide(paradeLane);
    }

    /// <summary>
    /// Posts shrink from full size to 0.35 over 1.5s after the scatter, then switch off.
    /// </summary>
    private static void PostFade(int i, float e) {
        float a = Mathf.Clamp01(1f - (e - paradeScatterAt) / 1.5f);
        if (a <= 0.01f) { posts[i].SetActive(false); return; }
        posts[i].transform.localScale = Vector3.one * (0.35f + 0.65f * a);
    }

    // Posts alternate sides of the road, falling back to the other side or closer in when not walkable.
    private static Vector3 PostPos(int i) {
        Vector3 dir;
        // Post i stands at the middle of its 1/postN share of the road.
        Vector3 at = RoadAtBuf((i + 0.5f) / postN * rdL, out dir);
        Vector3 side = Vector3.Cross(Vector3.up, dir.sqrMagnitude > 0.01f ? dir : Vector3.forward).normalized;
        float sgn = (i & 1) == 0 ? 1f : -1f;
        Vector3 a = at + side * (2.6f * sgn);
        Vector3 b = at - side * (2.6f * sgn);
        if (World.Walkable(a)) return a;
        if (World.Walkable(b)) return b;
        // If neither side is walkable, the post goes 1.9m out on its first-choice side.
        return at + side * (1.9f * sgn);
    }

    /// <summary>
    /// Posts turn perpendicular to the road, even and odd posts in opposite directions, matching
    /// their sides in PostPos.
    /// </summary>
    private static Quaternion PostRot(int i) {
        Vector3 dir;
        RoadAtBuf((i + 0.5f) / postN * rdL, out dir);
        return Quaternion.LookRotation(dir.sqrMagnitude > 0.01f ? dir : Vector3.forward) * Quaternion.Euler(0f, (i & 1) == 0 ? -90f : 90f, 0f);
    }

    /// <summary>
    /// Lets an outside controller steer a bearer of this parade: its current slot, its direction,
    /// and the parade speed (0 after a scatter or 30s). Returns false, with the enemy's position,
    /// for any other enemy or when no parade is live.
    /// </summary>
    public static bool ElyParadeSlot(Enemy e, out Vector3 pos, out Vector3 dir, out float speed) {
        pos = e ? e.Pos : Vector3.zero;
        dir = Vector3.forward;
        speed = 0f;
        if (!e || !elyEvLive || !ElyEventNight || World.Map != MapId.Elysium) return false;
        for (int i = 0; i < pbN; i++) {
            if ((object)pbE[i] != e) continue;
            float t = Time.unscaledTime - elyEvStart;
            pos = RoadAtBuf(BearerS(BearerRank(e), HeadAt(t)), out dir);
            speed = paradeScattered || t >= 30f ? 0f : rdV;
            return true;
        }
        return false;
    }

    /// <summary>
    /// The frame stamp makes DriveBearers leave this bearer alone for the next two frames.
    /// </summary>
    public static void ElyParadeSteered(Enemy e) {
        for (int i = 0; i < pbN; i++) {
            if ((object)pbE[i] == e) { pbKit[i] = Time.frameCount; return; }
        }
    }

    /* ---- Flat (XZ) geometry along the road ---- */
    private static float Flat2(Vector3 d) { return d.x * d.x + d.z * d.z; }

    /// <summary>
    /// The point is projected onto the segment on XZ with t clamped to 0..1. A segment shorter than
    /// about 1mm measures from a. q always has y = 0.
    /// </summary>
    private static float SegDist(Vector3 p, Vector3 a, Vector3 b, out Vector3 q) {
        float dx = b.x - a.x, dz = b.z - a.z;
        float len2 = dx * dx + dz * dz;
        float t = len2 > 1e-6f ? Mathf.Clamp01(((p.x - a.x) * dx + (p.z - a.z) * dz) / len2) : 0f;
        q = new Vector3(a.x + dx * t, 0f, a.z + dz * t);
        float ex = p.x - q.x, ez = p.z - q.z;
        return Mathf.Sqrt(ex * ex + ez * ez);
    }

    /// <summary>
    /// A polyline with fewer than two points has no segment and returns float.MaxValue.
    /// </summary>
    private static float PolyDist(Vector3[] pts, Vector3 p) {
        float best = float.MaxValue;
        Vector3 q;
        for (int i = 1; i < pts.Length; i++) best = Mathf.Min(best, SegDist(p, pts[i - 1], pts[i], out q));
        return best;
    }

    /// <summary>
    /// The first segment whose end reaches s is used; the last segment also takes any overshoot,
    /// and a negative s extrapolates back from the first. Example, the toy road with s = 50: the
    /// second segment starts at 40.31, so the point is 9.69m along it.
    /// </summary>
    private static Vector3 RoadAtBuf(float s, out Vector3 dir) {
        dir = Vector3.forward;
        // No road gives the origin; a single vertex gives that vertex.
        if (rdN < 2) return rdN <= 0 ? Vector3.zero : rdP[0];
        for (int i = 1; i < rdN; i++) {
            if (s > rdS[i] && i < rdN - 1) continue;
            Vector3 a = rdP[i - 1], b = rdP[i];
            float len = rdS[i] - rdS[i - 1];
            if (len > 0.0001f) dir = (b - a) / len;
            return a + dir * (s - rdS[i - 1]);
        }
        return rdP[rdN - 1];
    }

    private static float PolyDistBuf(Vector3 p, float sa, float sb) {
        Vector3 nearest, tangent;
        return PolyNearestBuf(p, sa, sb, out nearest, out tangent);
    }

    // Nearest point of the road between distances sa and sb.
    private static float PolyNearestBuf(Vector3 p, float sa, float sb, out Vector3 nearest, out Vector3 tangent) {
        float best = float.MaxValue;
        nearest = p;
        tangent = Vector3.forward;
        for (int i = 1; i < rdN; i++) {
            float s0 = rdS[i - 1], s1 = rdS[i], len = s1 - s0;
            if (len < 0.0001f || s1 < sa || s0 > sb) continue;
            Vector3 a = rdP[i - 1];
            Vector3 dir = (rdP[i] - a) / len;
            Vector3 from = a + dir * Mathf.Max(0f, sa - s0);
            Vector3 to = a + dir * Mathf.Min(len, sb - s0);
            Vector3 q;
            float d = SegDist(p, from, to, out q);
            if (d < best) { best = d; nearest = q; tangent = dir; }
        }
        return best;
    }

    private static int AreaLevel(int area, Vector3 fallback) {
        // Indexes outside MapLayout.ElyZones fall back to the given point.
        Zone z = World.ZoneAt(area >= 0 && area < MapLayout.ElyZones.Length ? MapLayout.ElyZones[area] : fallback);
        if (z == null) z = World.ZoneAt(fallback);
        // With no zone found, the level is 225 plus 3 per area, clamped to 0..6. Example: area -1
        // gives 225.
        if (z == null) return 225 + Mathf.Clamp(area, 0, 6) * 3;
        return z.maxLvl;
    }

    private static Color WithA(Color c, float a) { c.a = a; return c; }

    public static void QaElyEvent(string v) { }

    // ---- The Drawing: Iron Rain falls on the heaviest unit near each player for 20s, then a Monolith lands at one
    // shared impact point. Only the host spawns the Monolith; others pick it up through LodeObserveObjective. ----
    private static Enemy drawingObjective;
    private static Transform drawingVisual;
    private static Vector3 drawingImpact;
    /// <summary>
    /// drawingResolved makes LodeObjectiveEnded act once per objective.
    /// </summary>
    private static bool drawingRunner, drawingWarned, drawingResolved;
    private static float drawingElapsed, drawingRainAt;
    /// <summary>
    /// Bumped on every reset; pending telegraph callbacks compare it and do nothing once it
    /// changes.
    /// </summary>
    private static int drawingGeneration;

    private static void DrawingBegin(Player p, System.Random shared) {
        // Resets but keeps a Monolith that is still alive from an earlier Drawing.
        DrawingReset(true);
        // A ghost, a missing player or the config switch ends the event at once with a 160-240s
        // wait.
        if (!p || p.ghost || LiveConfig.Off("lode") || LiveConfig.F("lode.event", 1f, 0f, 1f) < 0.5f) {
            activeT = 0f;
            nextT = Random.Range(160f, 240f);
            return;
        }
        drawingRunner = Net.IsHost;
        drawingElapsed = 0f;
        drawingRainAt = 0f;
        // The anchor is the zone picked by LodeWorld.TrueNorth, 1..6 mapped to indexes 0..5.
        Vector3 anchor = MapLayout.LodeZones[Mathf.Clamp(LodeWorld.TrueNorth - 1, 0, 5)];
        // The impact centres on the player when outside safe zones and at least 30m from the
        // anchor; otherwise on the anchor.
        Vector3 from = !World.InSafeZone(p.Pos) && (p.Pos - anchor).sqrMagnitude >= 900f ? p.Pos : anchor;
        float ang = (float)shared.NextDouble() * Mathf.PI * 2f;
        // Angle and 5-9m distance come from the seeded generator, so clients with the same seed
        // draw the same offset.
        float dist = 5f + (float)shared.NextDouble() * 4f;
        drawingImpact = World.Resolve(World.NearestWalkable(from + new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * dist, 60), 2f);
        // An impact that lands in a safe zone moves to the anchor's nearest walkable spot.
        if (World.InSafeZone(drawingImpact)) drawingImpact = World.Resolve(World.NearestWalkable(anchor, 60), 2f);
    }

    private static void DrawingTick(Player p, float dt) {
        if (LiveConfig.Off("lode")) return;
        // Read again every frame, so whoever is host now runs the impact.
        drawingRunner = Net.IsHost;
        drawingElapsed += dt;
        // Iron Rain falls every 1.6s during the first 20s, about 13 rings.
        if (drawingElapsed < OmenSecs && drawingElapsed >= drawingRainAt) {
            drawingRainAt += TouchBand;
            if (!World.InSafeZone(p.Pos)) {
                // Each ring targets the heaviest unit within 16m, or the player when there is
                // none.
                Unit heaviest = LodeRule.Heaviest(p.Pos, 16f, null);
                Hazard(8, heaviest ? heaviest.Pos : p.Pos, Vector3.zero, 0f, 0f);
            }
        }
        // At 20s the runner marks the impact. Its 6s telegraph makes it land at 26s.
        if (drawingElapsed >= OmenSecs && !drawingWarned && drawingRunner) {
            drawingWarned = true;
            Hazard(9, drawingImpact, Vector3.zero, 0f, 0f);
        }
        // The Satellite drops onto the impact point in the last 0.8s before it lands.
        if (drawingWarned && drawingElapsed >= 25.2f && drawingElapsed < 26f) {
            if (!drawingVisual) {
                // Built once, then dropped from 9.6m with smoothstep easing to reach the ground at
                // 26s.
                LodeBody body = LodeKit.Build(WorldGen.DynRoot, 136, 1f, 0);
                if (body != null) drawingVisual = body.root;
                LodeField.Focus(drawingImpact, 0.8f);
            }
            if (drawingVisual) drawingVisual.position = drawingImpact + Vector3.up * (9.6f * (1f - Mathf.SmoothStep(0f, 1f, (drawingElapsed - 25.2f) / 0.8f)));
        }
    }

    /// <summary>
    /// Only the falling visual goes; a spawned Monolith outlives the event.
    /// </summary>
    private static void DrawingEnd(Player p) {
        if (drawingVisual) Object.Destroy(drawingVisual.gameObject);
        drawingVisual = null;
    }

    /// <summary>
    /// For late joiners: clamps to the event length and sets activeT to the time left. Example:
    /// elapsed 10 schedules the next ring at (6 + 1) × 1.6 = 11.2s. Past 26s the impact is treated
    /// as already warned.
    /// </summary>
    private static void DrawingResume(float elapsed) {
        drawingElapsed = Mathf.Clamp(elapsed, 0f, NightDur);
        activeT = Mathf.Max(0f, NightDur - drawingElapsed);
        drawingRainAt = (Mathf.Floor(drawingElapsed / TouchBand) + 1f) * TouchBand;
        drawingWarned = drawingElapsed >= 26f;
    }

    private static void DrawingReset(bool keepLiveObjective = false) {
        drawingGeneration++;
        drawingRunner = drawingWarned = false;
        drawingElapsed = drawingRainAt = 0f;
        if (drawingVisual) Object.Destroy(drawingVisual.gameObject);
        drawingVisual = null;
        // A live Monolith is kept with its resolved flag, so a new Drawing does not destroy an
        // objective still in play.
        if (keepLiveObjective && drawingObjective && !drawingObjective.dead) return;
        drawingResolved = false;
        if (drawingObjective) Object.Destroy(drawingObjective.gameObject);
        drawingObjective = null;
    }

    // k 8 = an Iron Rain ring, k 9 = the Satellite's impact (6s telegraph, shortened by a late join).
    private static void LodeHazard(int k, Vector3 a, Vector3 b, float f1, float f2, bool replica, float elapsedSeconds = 0f) {
        // Does nothing off the Lodestar map or while switched off.
        if (World.Map != MapId.LodestarReaches || LiveConfig.Off("lode")) return;
        if (k == 9) {
            // Every client records the impact point; joining 6s or more after the mark means it
            // already landed, so no telegraph is made.
            drawingImpact = a;
            drawingWarned = true;
            if (!float.IsFinite(elapsedSeconds) || elapsedSeconds >= 6f) return;
        }
        // Damage is 15 + 4.5 per zone level, level 225 when outside any zone. Example: 225 gives
        // 1027.5.
        int zone = World.ZoneAt(a) != null ? World.ZoneAt(a).maxLvl : 225;
        float damage = 15f + zone * 4.5f;
        // The Satellite hits within 9m after a telegraph of 6s minus the late-join time. Example:
        // 2s late gives 4s. A rain ring hits within 2.2m after 1s.
        float radius = k == 9 ? 9f : 2.2f;
        float delay = k == 9 ? 6f - Mathf.Max(0f, elapsedSeconds) : 1f;
        // Captured so a reset before impact cancels this callback.
        int generation = drawingGeneration;
        LodePlumbTell.Show(a, delay);
        Telegraph.Circle(a, radius, delay, Telegraph.BossColor, () => {
            if (World.Map != MapId.LodestarReaches || generation != drawingGeneration) return;
            ImpactFlash.Spawn(a + Vector3.up, LodeKit.Needle, k == 9 ? 5f : TouchBand, 0.18f, true);
            Fx.Dust(a, k == 9 ? 36 : 8, k == 9 ? 9f : 3f, Game.CurrentMapDust);
            if (k == 9) LodeWorldState.Stamp(a, 9f, LodeStamp.Scorch, 60f);
            Player pl = Player.I;
            if (pl && !pl.dead && !pl.ghost && !World.InSafeZone(pl.Pos)) {
                Vector3 d = pl.Pos - a;
                // The player is hit when within the radius plus their own radius, outside safe
                // zones. Damage is capped at 1284.
                if (d.sqrMagnitude < (radius + pl.radius) * (radius + pl.radius))
                    pl.Damage(new Hit { amount = Mathf.Min(1284f, damage * (k == 9 ? 1.2f : 1f)), element = Element.Physical, dir = pl.Pos - a, knock = 6f, unblockable = true });
            }
            List<Unit> units = Combat.Snapshot();
            // Snapshot and Release are paired in finally, so the list goes back even if a Damage
            // call throws.
            try {
                for (int i = 0; i < units.Count; i++) {
                    Enemy en = units[i] as Enemy;
                    if (!en || en.dead || en.puppet || en.illusion || en.soulMode != SoulMode.None) continue;
                    if ((en.Pos - a).sqrMagnitude > radius * radius) continue;
                    // The Satellite takes 40% of max health, 15% from elites and rares; a rain
                    // ring deals triple the base damage.
                    en.Damage(new Hit { amount = k == 9 ? en.maxHp * (en.elite || en.rare ? 0.15f : 0.4f) : damage * 3f, element = Element.Physical, dir = en.Pos - a, knock = 6f, unblockable = true });
                }
            } finally {
                Combat.Release(units);
            }
            // Only the runner spawns the Monolith, once, and not in a safe zone; others adopt it
            // through LodeObserveObjective.
            if (k == 9 && drawingRunner && !drawingObjective && !World.InSafeZone(a)) {
                if (drawingVisual) Object.Destroy(drawingVisual.gameObject);
                drawingVisual = null;
                drawingObjective = Enemy.Spawn(EnemyKind.LodeMonolith, a, zone, false, false, RareId.None);
                Hud.Banner("LODE MONOLITH", "Break it before it hatches - become LODESTAR to claim its motes", LodeKit.Needle);
            }
            Sfx.PlayAt("boom", a, 0.7f, 0.08f);
            if (pl && (pl.Pos - a).sqrMagnitude < 900f) PixelCamera.Shake(k == 9 ? 0.55f : 0.15f);
        }).cancelOnStun = false;
    }

    public static void LodeObserveObjective(Enemy objective) {
        // Only a real, living Monolith on the Lodestar map is accepted.
        if (World.Map != MapId.LodestarReaches || !objective || objective.dead || objective.kind != EnemyKind.LodeMonolith || objective.illusion || objective.soulMode != SoulMode.None) return;
        if (drawingObjective == objective) return;
        // A second Monolith is ignored while one is live.
        if (!drawingObjective || drawingObjective.dead) {
            drawingObjective = objective;
            drawingResolved = false;
        }
    }

    public static bool LodeOvercharged(Player p) {
        // 144 is 12 squared: a player within 12m of a living Monolith counts as overcharged.
        return p && !p.dead && drawingObjective && !drawingObjective.dead && (drawingObjective.Pos - p.Pos).sqrMagnitude <= 144f;
    }

    public static bool LodePacked(Unit u) {
        // 36 is 6 squared: any other enemy-team unit within 6m of a living Monolith counts as
        // packed.
        return u && drawingObjective && !drawingObjective.dead && u != drawingObjective && u.team == Team.Enemy && (drawingObjective.Pos - u.Pos).sqrMagnitude <= 36f;
    }

    public static void LodeObjectiveEnded(Enemy objective, bool broken) {
        // Acts only for the tracked Monolith and only once, on the Lodestar map.
        if (!objective || objective != drawingObjective || drawingResolved || World.Map != MapId.LodestarReaches) return;
        drawingResolved = true;
        drawingObjective = null;
        Player p = Player.I;
        if (broken) {
            // A cache and tithe credit need a non-ghost local player whom LodeRule counts as an
            // assist.
            bool assisted = p && !p.ghost && LodeRule.Assist(objective);
            // Only the owner of a non-mirrored Monolith adds the tithe, so it is paid once per
            // room.
            if (!objective.puppet) Boss.LodeAddTithe(100f, assisted ? p : null);
            if (assisted) {
                DepthsChest.Spawn(World.Resolve(World.NearestWalkable(objective.Pos + Vector3.right * 3f, 60), 1f), 0f, LodeKit.Needle, objective.level, WorldGen.DynRoot, false, true, true);
                Hud.Banner("METEORIC CACHE", "The Monolith is broken - the Tithe gains one quarter", LodeKit.Needle);
            }
            return;
        }
        // Hatched: a Fallen of the nearest zone wakes and the next Meridian is Starfed.
        Boss.LodeSetStarfed(true);
        // The Fallen kind is chosen by the index of the nearest Lode zone; six kinds for six
        // zones.
        EnemyKind[] fallen = { EnemyKind.Anchorite, EnemyKind.BristleCrown, EnemyKind.DynamoOx, EnemyKind.PolarRam, EnemyKind.Counterpoise, EnemyKind.Ballastback };
        int nearestZone = 0;
        float bestD = float.MaxValue;
        for (int i = 0; i < MapLayout.LodeZones.Length; i++) {
            float d = (MapLayout.LodeZones[i] - objective.Pos).sqrMagnitude;
            if (d < bestD) { nearestZone = i; bestD = d; }
        }
        // Only the owner spawns the Fallen. It gets 1.5 times the health and a burden of 5.
        if (!objective.puppet) {
            Enemy e = Enemy.Spawn(fallen[nearestZone], World.Resolve(World.NearestWalkable(objective.Pos, 60), 1.5f), objective.level, true, false, RareId.None);
            e.lodeborn = true;
            e.maxHp = e.maxHp * 1.5f;
            e.hp = e.maxHp;
            LodeRule.AddBurden(e, 5);
            e.Aggro();
        }
        Hud.Banner("THE SATELLITE HATCHES", "A Fallen wakes - the next Meridian is Starfed", LodeKit.Pink);
    }

    /* ---- The Inversion: reflections of the player climb out of the lake ---- */
    public static bool Inverted { get { return Running && Kind(active) == 13; } }

    /// <summary>
    /// A new reflection every 4.5-6s, and none while three or more are out.
    /// </summary>
    private static void InversionTick(Player p, float dt) {
        stepT -= dt;
        if (Random.value < 0.25f) Fx.Glow(p.Pos + new Vector3(Random.Range(-16f, 16f), 0.1f, Random.Range(-16f, 16f)), Art.Hex("bcd8ff"), 1, 0.05f, 2.2f, 0.08f, 1.4f);
        if (stepT > 0f) return;
        stepT = Random.Range(4.5f, 6f);
        if (HeroReflection.Count >= 3) return;
        HeroReflection.Spawn(p);
    }

    /// <summary>
    /// stepT is each kind's step timer. gustT is a second timer, used by the blizzard's gusts and
    /// the fog's wards.
    /// </summary>
    private static float activeT, stepT, gustT;
    /// <summary>
    /// The first event comes 120s after load; Reset later sets 100-160s.
    /// </summary>
    private static float nextT = 120f;
    /// <summary>
    /// The map the event began on; Tick ends the event as soon as the map differs.
    /// </summary>
    private static MapId active;
    // How long ago the host opened the event being joined; only set around Begin in StartShared.
    private static float elyResumeAgo;
    // Time spent outside safe zones during the event, credited once as an activity.
    private static float activityParticipation;
    /// <summary>
    /// Latches after 5s outside safe zones, so one activity is recorded per event.
    /// </summary>
    private static bool activityCredited;
    /// <summary>
    /// Seeded per blizzard in Begin, then rotated 8 degrees a second by BlizzardTick.
    /// </summary>
    private static Vector3 wind = Vector3.right;
    // The forge's hammer line
    private static int beat;
    private static Vector3 beatStart, beatDir;
    /// <summary>
    /// True while a hazard from the network is being built, and inside the leviathan's callback for
    /// one.
    /// </summary>
    public static bool ReplicaSpawn;

    public static bool Running => activeT > 0f;
    public static bool VoidBloom => World.Map == MapId.ShatteredRift;
    public static bool SoulNight => World.Map == MapId.HollowcrownNecropolis;
    public static Color BloomColor => VoidBloom ? Art.Hex("e08aff") : (SoulNight ? Art.Hex("5ff0e0") : (World.Map == MapId.PetalfallShrines ? Art.Hex("ffa8d8") : Art.Hex("b6ffb0")));

    // The kind of event a given map rolls - shared by name, tint, hint, duration and the tick/begin switches.
    // 0 Meteor, 1 Blizzard, 2 Fog, 3 Bloom, 4 Titan, 5 Leviathan, 6 Gravity, 7 Jungle, 8 Showtime, 9 Time Stop,
    // 10 Forge, 11 Dragon, 12 Godfall, 13 Inversion, 14 Thaw, 15 Drawing, 16 Elysium
    private static int Kind(MapId m) {
        switch (m) {
            case MapId.Emberfall: case MapId.StarfallWastes: case MapId.AurumSanctum: return 0;
            case MapId.Frostfang: case MapId.StormspireHeights: return 1;
            case MapId.SunkenMire: case MapId.GloomrootHollow: return 2;
            case MapId.SleepingGiants: return 4;
            case MapId.TidewreckShoals: return 5;
            case MapId.StarweaveObservatory: return 6;
            case MapId.ThornheartJungle: return 7;
            case MapId.MidnightCarnival: return 8;
            case MapId.SandsOfAeon: return 9;
            case MapId.HellforgeBastion: return 10;
            case MapId.WyrmspinePeaks: return 11;
            case MapId.FallenHeaven: return 12;
            case MapId.Mirrormere: return 13;
            case MapId.Amberhold: return 14;
            case MapId.LodestarReaches: return 15;
            case MapId.Elysium: return 16;
        }
        return 3;
    }
    private static string EventName(MapId m) {
        switch (m) {
            case MapId.Emberfall: return "Meteor Shower";
            case MapId.Frostfang: return "Blizzard";
            case MapId.SunkenMire: return "Toxic Fog";
            case MapId.StarfallWastes: return "Star Shower";
            case MapId.GloomrootHollow: return "Spore Storm";
            case MapId.StormspireHeights: return "Tempest";
            case MapId.ShatteredRift: return "Void Bloom";
            case MapId.AurumSanctum: return "Sunfall";
            case MapId.PetalfallShrines: return "Blossom Festival";
            case MapId.HollowcrownNecropolis: return "Night of the Dead";
            case MapId.SleepingGiants: return "The Giants Stir";
            case MapId.TidewreckShoals: return "The Leviathan Breaches";
            case MapId.StarweaveObservatory: return "Gravity Collapse";
            case MapId.ThornheartJungle: return "The Jungle Wakes";
            case MapId.MidnightCarnival: return "Showtime";
            case MapId.SandsOfAeon: return "Time Stop";
            case MapId.HellforgeBastion: return "The Forge Awakens";
            case MapId.WyrmspinePeaks: return "The Dragon Wakes";
            case MapId.FallenHeaven: return "Godfall";
            case MapId.Amberhold: return "The Thaw";
            case MapId.Mirrormere: return "The Inversion";
            case MapId.LodestarReaches: return "The Drawing";
            case MapId.Elysium: return ElyEventName;
            default: return "Spirit Bloom";
        }
    }
    public static string Name => Running ? EventName(active) : null;
    public static float Remaining => activeT;
    // The current event's total length - the denominator for a "fraction remaining" read-back.
    public static float Duration {
        get {
            int k = Kind(active);
            if (k == 16) return ElyEventNight ? NightDur : DayDur;
            if (k == 14 || k == 15) return NightDur;
            if (k == 0) return 24f;
            return k < 3 ? 26f : 30f;
        }
    }

    public static Color Tint {
        get {
            switch (Kind(active)) {
                case 0: return Elements.Color(Element.Fire);
                case 1: return Elements.Color(Element.Frost);
                case 2: return Elements.Color(Element.Poison);
                case 4: return Art.Hex("ffb04a");
                case 5: return Art.Hex("3ad8e8");
                case 6: return Art.Hex("b8a8ff");
                case 7: return Art.Hex("ff6ad8");
                case 8: return Art.Hex("ffd34a");
                case 9: return Art.Hex("ffe08a");
                case 10: return Art.Hex("ff7a2a");
                case 11: return Art.Hex("ff5a1a");
                case 12: return Art.Hex("ffe08a");
                case 13: return Art.Hex("bcd8ff");
                case 14: return Art.Hex("f6c453");
                case 15: return Art.Hex("ffd34a");
                case 16: return ElyEventTint;
                default: return BloomColor;
            }
        }
    }
    public static string Hint {
        get {
            string h;
            switch (Kind(active)) {
                case 0: h = "Meteors hit monsters too - lure packs under them"; break;
                case 1: h = "Gusts shove everything - ride the wind or brace"; break;
                case 2: h = "Stay inside the witchlight wards"; break;
                case 4: h = "A titan walks the steppe - dodge its feet, let it crush the packs"; break;
                case 5: h = "The leviathan breaches through marked lanes - get off them, let it crush the packs"; break;
                case 6: h = "Gravity fails in pulses - monsters float helpless: hit them for +50%"; break;
                case 7: h = "Giant maws burst from the marked circles - lure packs in, never stand in one"; break;
                case 8: h = "Blade carousels spin up around you - dash through the gaps, let them shred the packs"; break;
                case 9: h = "Time stops in pulses - frozen monsters take +40%. When it resumes, they come back faster"; break;
                case 10: h = "Forge hammers fall in rhythm along marked lines - move between the beats"; break;
                case 11: h = "A dragon strafes the peaks - get off the marked lane before it breathes"; break;
                case 12: h = "Giant swords fall in a ring around you - find the gap, then leave the centre"; break;
                case 13: h = "Your reflections climb out of the lake and fight with your own moves - shatter them to heal"; break;
                case 14: h = "Old monsters thaw out of the amber - kill every one before time runs out, or a Primordial wakes"; break;
                case 15: h = "Iron falls toward the strongest - then a Satellite falls. Break the Lode Monolith before it hatches"; break;
                case 16: h = ElyEventHint; break;
                default: h = VoidBloom ? "Touch the void blooms: they heal you and burst against nearby monsters" : (SoulNight ? "Free the lost souls: they heal you and freeze nearby monsters" : "Touch the blossoms to heal and recharge"); break;
            }
            return h + "  ·  +25% XP";
        }
    }
    /// <summary>
    /// 25% more XP while any event runs, except during a noon's 20s omen.
    /// </summary>
    public static float XpMul { get { return Running && !ElyEventOmen ? 1.25f : 1f; } }

    /* ---- Replica side: the host's seed (and how long ago it opened) lands here on every other client ---- */
    public static void StartShared(int seed = 0, float elapsedSeconds = 0f) {
        Player p = Player.I;
        // Dropped while already running, dead, or in a dungeon.
        if (!p || p.dead || Running || WorldGen.InDungeon(p.Pos)) return;
        // An event that is already over by the time it arrives is dropped.
        if (World.Map == MapId.LodestarReaches && (!float.IsFinite(elapsedSeconds) || elapsedSeconds >= NightDur)) return;
        // Elysium's length is judged by the local phase: 32s at night, 52s by day.
        if (World.Map == MapId.Elysium && (!float.IsFinite(elapsedSeconds) || elapsedSeconds >= (ElyClock.Phase == ElyPhase.Night ? NightDur : DayDur))) return;
        // Handed to Begin through this one field and reset right after.
        elyResumeAgo = World.Map == MapId.Elysium ? Mathf.Max(0f, elapsedSeconds) : 0f;
        // The host's seed carries Elysium's place, the blizzard wind and the Drawing's offset.
        Begin(p, seed);
        elyResumeAgo = 0f;
        // The Drawing catches up to the host's clock after Begin reset it to zero.
        if (World.Map == MapId.LodestarReaches && elapsedSeconds > 0f) DrawingResume(elapsedSeconds);
        Hud.Log(World.InSafeZone(p.Pos) ? "A world event broke out in the wilds - head out and join everyone!" : "Everyone on this map shares this event.", Art.Hex("ffe08a"));
    }

    /// <summary>
    /// Clears every event's state and waits 100-160s before the next one.
    /// </summary>
    public static void Reset() { nextT = Random.Range(100f, 160f); activeT = 0f; ResetThaw(); DrawingReset(); ElyEventReset(); }
    /// <summary>
    /// The next idle Tick on the host or a solo player starts an event at once, subject to Begin's
    /// checks.
    /// </summary>
    public static void ForceStart() { nextT = 0f; }

    public static void Tick(float dt) {
        Player p = Player.I;
        if (!p || p.dead) return;
        if (WorldGen.InDungeon(p.Pos)) {
            // Entering a dungeon ends a running Drawing or Elysium event here, with the usual
            // 160-240s wait.
            if (World.Map == MapId.LodestarReaches && activeT > 0f && Kind(active) == 15) { DrawingEnd(p); activeT = 0f; nextT = Random.Range(160f, 240f); }
            if (World.Map == MapId.Elysium && activeT > 0f && Kind(active) == 16) { ElyEventEnd(p); activeT = 0f; nextT = Random.Range(160f, 240f); }
            return;
        }
        // Switching events off stops new events but lets a running one finish.
        if (activeT <= 0f && LiveConfig.Off("events")) return;
        if (activeT <= 0f) {
            // Only the host (or a solo player) starts events; the others receive them through StartShared.
            if (!Net.IsHost) return;
            // No event starts while the player is at the map's arena.
            if (World.Map == MapId.LodestarReaches && (p.Pos - MapLayout.LodeArena).sqrMagnitude < 34f * 34f) return;
            if (World.Map == MapId.Elysium && (p.Pos - WorldGen.ArenaCenter).sqrMagnitude < 34f * 34f) return;
            // A solo player in a safe zone pauses the countdown; online hosts keep counting.
            if (World.InSafeZone(p.Pos) && !Net.Connected) return;
            // Elysium's clock can force a start or hold the countdown before the decrement.
            if (World.Map == MapId.Elysium) nextT = ElyEventNext(nextT);
            nextT -= dt;
            if (nextT <= 0f) Begin(p);
            return;
        }
        activeT -= dt;
        // Changed map: the event is over for this player.
        if (World.Map != active) { activeT = 0f; return; }
        // Credits one activity per event after 5s outside safe zones.
        if (!activityCredited && !World.InSafeZone(p.Pos)) { activityParticipation += dt; if (activityParticipation >= 5f) { activityCredited = true; Activities.Record("event", 1); } }
        // The Drawing and Elysium events tick even inside safe zones, so their timelines keep
        // going.
        if (Kind(active) == 15) DrawingTick(p, dt);
        if (Kind(active) == 16) ElyEventTick(p, dt);
        if (!World.InSafeZone(p.Pos))
            switch (Kind(active)) {
                // The titan (kind 4) spawns once in Begin and needs no tick; 15 and 16 already
                // ticked above.
                case 4: case 15: case 16: break;
                case 0: MeteorTick(p, dt); break;
                case 1: BlizzardTick(p, dt); break;
                case 2: FogTick(p, dt); break;
                case 5: LeviathanTick(p, dt); break;
                case 6: GravityTick(p, dt); break;
                case 7: JungleTick(p, dt); break;
                case 8: ShowTick(p, dt); break;
                case 9: TimeTick(p, dt); break;
                case 10: ForgeTick(p, dt); break;
                case 11: DragonTick(p, dt); break;
                case 12: GodfallTick(p, dt); break;
                case 13: InversionTick(p, dt); break;
                case 14: ThawTick(p, dt); break;
                default: BloomTick(p, dt); break;
            }
        // Each kind with its own end routine runs it once, then the wait for the next event
        // begins.
        if (activeT <= 0f) {
            if (Kind(active) == 14) EndThaw(p);
            if (Kind(active) == 15) DrawingEnd(p);
            if (Kind(active) == 16) ElyEventEnd(p);
            nextT = Random.Range(160f, 240f);
            Hud.Log("The " + EventName(active).ToLowerInvariant() + " fades.", Art.Hex("c0b090"));
        }
    }

    private static void Begin(Player p, int seed = 0) {
        if (World.Map == MapId.LodestarReaches) {
            // A switched-off Lodestar or Elysium event never starts and waits 160-240s.
            if (LiveConfig.Off("lode") || LiveConfig.F("lode.event", 1f, 0f, 1f) < 0.5f) { activeT = 0f; nextT = Random.Range(160f, 240f); return; }
        }
        if (World.Map == MapId.Elysium) {
            if (LiveConfig.Off("ely") || LiveConfig.F("ely.event", 1f, 0f, 1f) < 0.5f || !ElyEventAllowed) { activeT = 0f; nextT = Random.Range(160f, 240f); return; }
        }
        active = World.Map;
        // gustT starts at 2.5s, which times the first blizzard gust and the first fog ward.
        stepT = 0f; gustT = PuppetGap;
        activityParticipation = 0f; activityCredited = false;
        // A zero seed means this client is starting the event. Elysium packs the place into the
        // seed; other maps take any positive random number.
        if (seed == 0) seed = World.Map == MapId.Elysium ? ElyEventSeed(p) : Random.Range(1, int.MaxValue);
        System.Random shared = new System.Random(seed);   // One seed, shared by every co-op client
        Net.SendWorldEvent((int)active, seed);
        switch (Kind(active)) {
            case 0:
                activeT = 24f;
                if (active == MapId.AurumSanctum) Hud.Banner(EventName(active).ToUpperInvariant(), "Shards of the sun rain down - lure the packs beneath them", Art.Hex("ffd34a"));
                else Hud.Banner(EventName(active).ToUpperInvariant(), "The sky is falling — and it burns monsters too", Elements.Color(Element.Fire));
                Sfx.Play("roar", 0.5f, 0.08f);
                break;
            case 1:
                activeT = 26f;
                wind = Quaternion.Euler(0f, (float)shared.NextDouble() * 360f, 0f) * Vector3.forward;  // Same wind on every client (seeded)
                if (active == MapId.StormspireHeights) {
                    Hud.Banner(EventName(active).ToUpperInvariant(), "Gale winds and wild lightning - the strikes hit monsters too", Art.Hex("8fd8ff"));
                    Sfx.Play("crit", 0.8f, 0.08f);
                } else {
                    Hud.Banner(EventName(active).ToUpperInvariant(), "Howling gusts shove everything in their path", Elements.Color(Element.Frost));
                    Sfx.Play("ice", 0.8f, 0.08f);
                }
                break;
            case 2:
                activeT = 26f;
                Hud.Banner(EventName(active).ToUpperInvariant(), "Choking fog rolls in - stay inside the witchlight wards", Elements.Color(Element.Poison));
                Sfx.Play("water", 0.8f, 0.08f);
                // One ward 3m away, then two about 7m away, each on the first clear spot of eight
                // tries.
                for (int i = 0; i < 3; i++) SpawnWard(p, i == 0 ? 3f : 7f);  // One near, two at range
                break;
            case 16:
                // Provisional; ElyEventBegin replaces activeT with the day or night length, or
                // zero.
                activeT = NightDur; stepT = 1f;
                ElyEventBegin(seed, ElyClock.Phase == ElyPhase.Night, elyResumeAgo);
                break;
            case 15:
                activeT = NightDur; stepT = 1f;
                Hud.Banner("THE DRAWING", "Iron falls toward the strongest - then a Satellite falls", Art.Hex("ffd34a"));
                Sfx.Play("roar", 0.6f, 0.08f); PixelCamera.Shake(0.15f);
                DrawingBegin(p, shared);
                break;
            case 14:
                activeT = NightDur; stepT = 1f;
                Hud.Banner("THE THAW", "Old monsters break out of the amber - kill them all before it closes", Art.Hex("f6c453"));
                Sfx.Play("roar", 0.7f, 0.08f); Sfx.Play("ice", 0.6f, 0.08f);
                PixelCamera.Shake(0.2f);
                BeginThaw(p);
                break;
            case 13:
                activeT = 30f; stepT = 1.5f;
                Hud.Banner("THE INVERSION", "The sky falls into the lake - and your reflection climbs out", Art.Hex("bcd8ff"));
                Sfx.Play("magic", 0.8f, 0.08f); Sfx.Play("legendary", 0.4f, 0.08f);
                PixelCamera.Shake(0.2f);
                break;
            case 12:
                activeT = 30f; stepT = 1.5f;
                Hud.Banner("GODFALL", "The dead god opens its eye - its swords fall from heaven", Art.Hex("ffe08a"));
                Sfx.Play("legendary", 0.8f, 0.08f);
                PixelCamera.Shake(0.3f);
                break;
            case 11:
                activeT = 30f; stepT = 2f;
                Hud.Banner("THE DRAGON WAKES", "It circles the peaks and burns everything below - get off its lane", Art.Hex("ff5a1a"));
                Sfx.Play("roar", 1f, 0.08f);
                PixelCamera.Shake(0.3f);
                break;
            case 10:
                activeT = 30f; stepT = 1.5f; gustT = 0f;
                beat = 99;   // Start a new hammer line on the first step
                Hud.Banner("THE FORGE AWAKENS", "Colossal hammers fall in rhythm - move between the beats", Art.Hex("ff7a2a"));
                Sfx.Play("roar", 0.9f, 0.08f);
                break;
            case 9:
                activeT = 30f; stepT = 2f;
                Hud.Banner("TIME STOP", "The hours stand still around you - strike while the world is frozen", Art.Hex("ffe08a"));
                Sfx.Play("legendary", 0.6f, 0.08f);
                break;
            case 8:
                activeT = 30f; stepT = 1f;
                Hud.Banner("SHOWTIME!", "Blade carousels rise out of the ground - dash through the gaps", Art.Hex("ffd34a"));
                Sfx.Play("legendary", 0.7f, 0.08f);
                break;
            case 7:
                activeT = 30f; stepT = 1.5f;
                Hud.Banner("THE JUNGLE WAKES", "Giant maws burst out of the ground - they devour monsters, and you", Art.Hex("ff6ad8"));
                Sfx.Play("roar", 1f, 0.08f);
                break;
            case 6:
                activeT = 30f; stepT = PuppetGap;
                Hud.Banner("GRAVITY COLLAPSE", "The stars lose their pull - monsters float helpless: strike for +50%", Art.Hex("b8a8ff"));
                Sfx.Play("legendary", 0.6f, 0.08f);
                break;
            case 5:
                activeT = 30f; stepT = 2f;
                Hud.Banner("THE LEVIATHAN BREACHES", "It bursts out of the shoals - get off the marked lanes", Art.Hex("3ad8e8"));
                Sfx.Play("roar", 1f, 0.08f);
                PixelCamera.Shake(0.3f);
                break;
            case 4:
                activeT = 30f;
                Hud.Banner("A TITAN WAKES", "It walks the steppe - every step crushes whatever is under it", Art.Hex("ffb04a"));
                Sfx.Play("roar", 1f, 0.08f); PixelCamera.Shake(0.35f);
                // One titan per room: spawned by the host (or solo) and mirrored to everyone else.
                if (!World.InSafeZone(p.Pos) && (!SharedHazards || Net.IsHost))
                    Hazard(7, p.Pos, Vector3.zero, Random.value < 0.5f ? 1f : -1f, 0f);
                break;
            default:
                activeT = 30f;
                Hud.Banner(EventName(active).ToUpperInvariant(), VoidBloom ? "Void flowers open - touch them to heal and blast nearby monsters" : (SoulNight ? "Lost souls drift between the graves - free them to heal and freeze the dead" : "Glowing blossoms sprout — touch them to heal and recharge"), BloomColor);
                Sfx.Play("legendary", 0.5f, 0.08f);
                break;
        }
    }

    // Nine god swords in a ring around the player with one gap, and a bigger one at the centre.
    private static void GodfallTick(Player p, float dt) {
        stepT -= dt;
        if (Random.value < 0.3f) Fx.Glow(p.Pos + new Vector3(Random.Range(-16f, 16f), 8f, Random.Range(-16f, 16f)), Art.Hex("fff4d0"), 1, 0.05f, -2f, 0.08f, 1.5f);
        if (stepT > 0f) return;
        stepT = Random.Range(4.5f, 5.5f);
        // The ring centres on where the player will be in 0.3s. Example: zone level 100 deals 465
        // per sword, 558 at the centre.
        Vector3 c = p.Pos + p.vel * 0.3f; c.y = 0f;
        int n = 9;
        // One of the nine ring slots is left empty as the way out.
        int gap = Random.Range(0, n);
        Zone z = World.ZoneAt(c);
        float dmg = 15f + (z != null ? z.maxLvl : p.level) * 4.5f;
        for (int i = 0; i < n; i++) {
            if (i == gap) continue;
            float a = (float)i / n * Mathf.PI * 2f;
            Vector3 at = c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 4.6f;
            if (!World.InSafeZone(at)) Hazard(1, at, Vector3.zero, 1.4f, dmg);
        }
        if (!World.InSafeZone(c)) Hazard(1, c, Vector3.zero, 2.4f, dmg * 1.2f);
    }

    private static void DragonTick(Player p, float dt) {
        stepT -= dt;
        if (stepT > 0f) return;
        // A new pass every 5-6.5s, along a random direction through the player's lead point,
        // jittered 2m sideways.
        stepT = Random.Range(5f, 6.5f);
        float a = Random.value * Mathf.PI * 2f;
        Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
        Vector3 side = Vector3.Cross(Vector3.up, dir);
        Vector3 c = p.Pos + p.vel * 0.6f + side * Random.Range(-2f, 2f);
        c.y = 0f;
        // If the centre or either end 12m out is in a safe zone, the pass is skipped and retried
        // in 1.5s.
        if (World.InSafeZone(c) || World.InSafeZone(c + dir * 12f) || World.InSafeZone(c - dir * 12f)) { stepT = 1.5f; return; }
        Hazard(2, c, dir, 0f, 0f);
    }

    // Six hammers fall one after another along a line across the player's path, then a new line is picked.
    private static void ForgeTick(Player p, float dt) {
        stepT -= dt;
        if (stepT > 0f) return;
        // After six hammers, a new line is picked and the first hammer falls 1.2s later.
        if (beat >= 6) {
            float a = Random.value * Mathf.PI * 2f;
            beatDir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            Vector3 side = Vector3.Cross(Vector3.up, beatDir);
            // The line starts 7m before the player's lead point, so six hammers 2.8m apart run
            // from -7m to +7m across it.
            beatStart = p.Pos + p.vel * 0.4f - beatDir * 7f + side * Random.Range(-1.5f, 1.5f);
            beatStart.y = 0f;
            beat = 0;
            stepT = 1.2f;
            return;
        }
        Vector3 at = beatStart + beatDir * (beat * 2.8f);
        beat++;
        // 0.5s between hammers, then 1.6s after the sixth before a new line.
        stepT = beat >= 6 ? TouchBand : 0.5f;
        // A hammer is skipped when its spot, the point 2.4m back toward the player, or the player
        // is in a safe zone.
        if (World.InSafeZone(at) || World.InSafeZone(at + (at - p.Pos).normalized * -2.4f) || World.InSafeZone(p.Pos)) return;
        Zone z = World.ZoneAt(at);
        float dmg = 15f + (z != null ? z.maxLvl : p.level) * 4.5f;
        Hazard(3, at, Vector3.zero, 1f, dmg);
    }

    private static void HammerImpact(Vector3 c, float dmg, bool replica) {
        Player p = Player.I;
        ImpactFlash.Spawn(c + Vector3.up, Art.Hex("ffb04a"), 2.4f, 0.12f, false);
        Fx.Dust(c, 16, 5f, new Color(0.5f, 0.42f, 0.38f, 0.9f));
        Fx.FireSpray(c, Vector3.up, 10, 6f, 0.25f, 0.2f);
        Sfx.PlayAt("heavy", c, 0.8f, 0.08f);
        if (p && (p.Pos - c).magnitude < 16f) PixelCamera.Shake(0.18f);
        // Bosses and training dummies are never hit; the reach is 2.2m plus half the unit's
        // radius.
        foreach (Unit u in Unit.All.ToArray()) {
            if (!u || u.dead || u.isBoss || u is TrainingDummy) continue;
            Vector3 d = u.Pos - c; d.y = 0f;
            if (d.magnitude > 2.2f + u.radius * 0.5f) continue;
            // The player takes 1.5 times the damage with a 0.4s stun.
            if (u == p) p.Damage(new Hit { amount = dmg * 1.5f, element = Element.Physical, dir = d, knock = 9f, stun = 0.4f, unblockable = true, sfx = "" });
            // Monsters are only hit by the original hammer, never by a replica's copy
            else if (!replica && u.team == Team.Enemy) u.Damage(new Hit { amount = u.rare ? u.maxHp * 0.06f : u.maxHp * 0.55f + dmg, source = p, element = Element.Physical, dir = d + Vector3.up, knock = 10f, stun = 1f, unblockable = true, sfx = "" });
        }
    }

    // Freezes nearby monsters; when time resumes they surge back faster.
    private static void TimeTick(Player p, float dt) {
        stepT -= dt;
        // During the last 0.8s before a pulse, a ring closes from 18m toward 2m as a warning.
        if (stepT > 0.8f) return;
        if (stepT > 0f) {
            if (Random.value < 0.6f) Fx.Ring(p.Pos, Art.Hex("ffe08a"), 18f - (0.8f - stepT) * 20f, 16, -4f, false, 0.09f);
            return;
        }
        // A pulse every 7-8.5s freezes non-puppet monsters within 18m for 2.5s.
        stepT = Random.Range(7f, 8.5f);
        int n = 0;
        foreach (Enemy e in Enemy.Active.ToArray()) {
            if (!e || e.dead || e.puppet) continue;
            if ((e.Pos - p.Pos).magnitude > 18f) continue;
            e.TimeLock(PuppetGap);
            n++;
            Fx.Glow(e.Pos + Vector3.up * e.height, Art.Hex("ffe08a"), 4, 0.4f, 0.4f, 0.1f, 2.3f);
        }
        ImpactFlash.Spawn(p.Pos + Vector3.up, Art.Hex("fff4d0"), 2.6f, 0.16f, true);
        Fx.Ring(p.Pos, Art.Hex("ffe08a"), 1f, 40, 16f, true, 0.12f);
        Sfx.Play("magic", 0.9f, 0.08f);
        if (n > 0) Hud.Float(p.Pos + Vector3.up * 3f, "TIME STOP  x" + n, Art.Hex("ffe08a"), 1f);
        // Runs on the player component; TimeResume fires 2.5s later, when the freeze ends.
        p.StartCoroutine(TimeResume());
    }

    private static IEnumerator TimeResume() {
        yield return new WaitForSeconds(PuppetGap);
        Player p = Player.I;
        if (!p) yield break;
        foreach (Enemy e in Enemy.Active)
            if (e && !e.dead && (e.Pos - p.Pos).magnitude < 22f) e.Surge(3f);
        Fx.Ring(p.Pos, Art.Hex("8ff3ff"), 16f, 30, 6f, false, 0.1f);
        Sfx.Play("dash", 0.6f, 0.08f);
    }

    private static void ShowTick(Player p, float dt) {
        if (Random.value < 0.3f) Fx.Glow(p.Pos + new Vector3(Random.Range(-14f, 14f), 4f, Random.Range(-14f, 14f)), Random.value < 0.5f ? Art.Hex("ffd34a") : Art.Hex("ff4a8a"), 1, 0.05f, -1.5f, 0.07f, 1.5f);
        stepT -= dt;
        if (stepT > 0f) return;
        // A blade carousel every 9-11s, 4m from the player in a random direction, unless that spot
        // is in a safe zone.
        stepT = Random.Range(9f, 11f);
        float a = Random.value * Mathf.PI * 2f;
        Vector3 at = p.Pos + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 4f;
        at.y = 0f;
        if (!World.InSafeZone(at)) Hazard(4, at, Vector3.zero, 0f, 0f);
    }

    // One maw under the densest monster pack near the player, one at the player's predicted position.
    private static void JungleTick(Player p, float dt) {
        stepT -= dt;
        if (stepT > 0f) return;
        stepT = Random.Range(2.4f, 3.2f);
        Enemy best = null;
        int bestN = 0;
        // For each monster within 16m, counts neighbours within sqrt(12) ≈ 3.46m, itself included;
        // the first monster with the highest count wins.
        foreach (Enemy e in Enemy.Active) {
            if (!e || e.dead || (e.Pos - p.Pos).magnitude > 16f) continue;
            int n = 0;
            foreach (Enemy o in Enemy.Active)
                if (o && !o.dead && (o.Pos - e.Pos).sqrMagnitude < 12f) n++;
            if (n > bestN) { bestN = n; best = e; }
        }
        Zone z = World.ZoneAt(p.Pos);
        // The 1.2 applies only to the level term. Example: zone level 100 gives 15 + 540 = 555.
        float dmg = 15f + (z != null ? z.maxLvl : p.level) * 4.5f * 1.2f;
        if (best && !World.InSafeZone(best.Pos)) Hazard(5, best.Pos, Vector3.zero, TouchBand, dmg);
        Vector3 at = p.Pos + p.vel * 0.8f + new Vector3(Random.Range(-3f, 3f), 0f, Random.Range(-3f, 3f));
        if (!World.InSafeZone(at)) Hazard(5, at, Vector3.zero, TouchBand, dmg);
    }

    private static void GravityTick(Player p, float dt) {
        stepT -= dt;
        if (Random.value < 0.35f) Fx.Glow(p.Pos + new Vector3(Random.Range(-14f, 14f), 0.2f, Random.Range(-14f, 14f)), Art.Hex("e8e4ff"), 1, 0.05f, PuppetGap, 0.07f, 1f);
        // During the last 0.7s before a pulse, a ring spreads out as a warning.
        if (stepT > 0.7f) return;
        if (stepT > 0f) {
            if (Random.value < 0.6f) Fx.Ring(p.Pos, Art.Hex("b8a8ff"), 2f + (0.7f - stepT) * 14f, 10, 0.5f, false, 0.08f);
            return;
        }
        // A pulse every 5-6.5s lifts non-puppet monsters within 15m by a random strength of 9-12.
        stepT = Random.Range(5f, 6.5f);
        int n = 0;
        foreach (Enemy e in Enemy.Active.ToArray()) {
            if (!e || e.dead || e.puppet) continue;
            if ((e.Pos - p.Pos).magnitude > 15f) continue;
            e.GravityLift(Random.Range(9f, 12f));
            n++;
            Fx.Magic(e.Pos + Vector3.up * 0.5f, Art.Hex("b8a8ff"), 6, 0.4f, 2f, 0.1f);
        }
        ImpactFlash.Spawn(p.Pos + Vector3.up, Art.Hex("e8e4ff"), 2.4f, 0.14f, false);
        Fx.Ring(p.Pos, Art.Hex("b8a8ff"), 1f, 36, 14f, true, 0.12f);
        Sfx.Play("magic", 0.8f, 0.08f);
        PixelCamera.Shake(0.15f);
        if (n > 0) Hud.Float(p.Pos + Vector3.up * 3f, "ZERO-G!  x" + n, Art.Hex("e8e4ff"), 1f);
    }

    private static void LeviathanTick(Player p, float dt) {
        stepT -= dt;
        if (Random.value < 0.3f) Fx.Glow(p.Pos + new Vector3(Random.Range(-16f, 16f), 0.1f, Random.Range(-16f, 16f)), Art.Hex("bff8ff"), 1, 0.05f, 0.4f, 0.08f, 0.8f);
        if (stepT > 0f) return;
        // A breach every 4-5s.
        stepT = Random.Range(4f, 5f);
        float a = Random.value * Mathf.PI * 2f;
        Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
        Vector3 side = Vector3.Cross(Vector3.up, dir);
        Vector3 c = p.Pos + p.vel * 0.5f + side * Random.Range(-2.5f, 2.5f);
        c.y = 0f;
        // The lane starts 15m back, so the 30m breach runs through the player's lead point at its
        // middle.
        Hazard(6, c - dir * 15f, dir, 0f, 0f);
    }

    private static void MeteorTick(Player p, float dt) {
        stepT -= dt;
        if (Random.value < 0.6f) Fx.Weather(p.Pos + new Vector3(Random.Range(-16f, 16f), 9f, Random.Range(-16f, 16f)), World.Map == MapId.AurumSanctum ? new Color(1f, 0.92f, 0.6f, 0.9f) : new Color(1f, 0.5f, 0.15f, 0.9f), 3f, 0.1f);
        if (stepT > 0f) return;
        // A meteor every 0.25-0.45s.
        stepT = Random.Range(0.25f, 0.45f);
        // A quarter of the meteors land right next to the player
        Vector2 off = Random.value < 0.25f ? Random.insideUnitCircle * PuppetGap : Random.insideUnitCircle * 15f;
        Vector3 at = p.Pos + new Vector3(off.x, 0f, off.y);
        // Meteors aimed into a safe zone or a blocked spot are dropped.
        if (World.InSafeZone(at) || World.Blocked(at, 0.5f)) return;
        Hazard(0, at, Vector3.zero, Random.Range(1.1f, 1.5f), 0f);
    }

    /* ===================== SHARED HAZARDS (mirrored to the room) ===================== */
    private static bool SharedHazards { get { return Net.Connected && !(Net.RoomPv < 3); } }
    private static void Hazard(int k, Vector3 a, Vector3 b, float f1, float f2) {
        // The local copy is built as the original (replica false); others receive it through
        // OnNetHazard.
        MakeHazard(k, a, b, f1, f2, false);
        if (SharedHazards) Net.EventHazard(k, a, b, f1, f2);
    }

    public static void OnNetHazard(int k, Vector3 a, Vector3 b, float f1, float f2, float elapsedSeconds = 0f) {
        Player p = Player.I;
        if (!p) return;
        // Titans and the Satellite's impact are map-wide; everything else only matters within 48m.
        if (k != 7 && k != 9 && (p.Pos - a).sqrMagnitude > 48f * 48f) return;
        // Hazards centred in a local safe zone are not built.
        if (World.InSafeZone(a)) return;
        // The Satellite's impact goes straight to LodeHazard with the late-join time, skipping the
        // damage cap.
        if (World.Map == MapId.LodestarReaches && k == 9) { LodeHazard(k, a, b, f1, f2, true, elapsedSeconds); return; }
        // Damage from the network is capped at what the map's highest zone could deal.
        int ml = p.level;
        foreach (Zone z in World.Zones) if (z.maxLvl > ml) ml = z.maxLvl;
        // The received damage is capped at 1.25 times the highest-zone formula. Example: level 225
        // gives (15 + 1012.5) × 1.25 ≈ 1284.
        f2 = Mathf.Min(f2, (15f + ml * 4.5f) * 1.25f);
        ReplicaSpawn = true;
        // ReplicaSpawn is raised around the build and lowered in finally even if a spawn throws.
        try { MakeHazard(k, a, b, f1, f2, true); } finally { ReplicaSpawn = false; }
    }

    private static void MakeHazard(int k, Vector3 a, Vector3 b, float f1, float f2, bool replica) {
        switch (k) {
            // For a meteor, f1 is the fall time, which is both the meteor's flight and the 2.1m
            // telegraph.
            case 0: Meteor.Spawn(a, f1); Telegraph.Circle(a, 2.1f, f1, Telegraph.RareColor, () => MeteorImpact(a, replica)).cancelOnStun = false; break;
            case 1: GodSword.Spawn(a, f1, f2); break;
            case 2: DragonFlight.Spawn(a, b); break;
            case 3: HammerDrop.Spawn(a, f1); Telegraph.Circle(a, 2.2f, f1, Art.Hex("ff7a2a"), () => HammerImpact(a, f2, replica)).cancelOnStun = false; break;
            case 4: BladeCarousel.Spawn(a); break;
            case 5: JungleMaw.Spawn(a, f1, f2, null); break;
            case 7: Titan.Spawn(a, f1); break;
            case 8: case 9: LodeHazard(k, a, b, f1, f2, replica); break;
            case 6: {
                Vector3 o = a; Vector3 dir = b;
                // The breach spawns when the 1.8s telegraph completes; the second 2.7s telegraph
                // only lingers as a marker with an empty callback.
                Telegraph.Rect(o, dir, 30f, 4.6f, 1.8f, Art.Hex("3ad8e8"), () => { ReplicaSpawn = replica; try { LeviathanBreach.Spawn(o, dir, 30f); } finally { ReplicaSpawn = false; } }).cancelOnStun = false;
                Telegraph.Rect(o, dir, 30f, 4.6f, 2.7f, Art.Hex("3ad8e8"), () => { }).cancelOnStun = false;
                // Dust is scattered every 3m along the 30m lane.
                for (int i = 0; i <= 30; i += 3) Fx.Dust(o + dir * i, 2, 1.5f, new Color(0.85f, 0.8f, 0.65f, 0.8f));
                Sfx.PlayAt("water", o + dir * 15f, 0.5f, 0.08f);
                break;
            }
        }
    }

    private static void MeteorImpact(Vector3 c, bool replica) {
        Player p = Player.I;
        bool aurum = World.Map == MapId.AurumSanctum;
        Color col = aurum ? Art.Hex("ffd34a") : Elements.Color(Element.Fire);
        if (aurum) { Fx.Glow(c + Vector3.up * 0.6f, Art.Hex("fff0b0"), 10, 1.2f, PuppetGap, 0.1f, 0.7f); Bolt.Spawn(c + Vector3.up * 16f, c + Vector3.up * 0.1f, 0.3f, 0.2f); }
        ImpactFlash.Spawn(c + Vector3.up * 1f, col, 2f, 0.16f, true);
        Fx.FireSpray(c, Vector3.up, 18, 9f, 0.35f, 0.3f);
        Fx.Dust(c, 10, 4f, Game.CurrentMapDust);
        Fx.Ring(c, col, 0.4f, 16, 6f, false, 0.16f);
        Sfx.PlayAt("boom", c, 0.45f, 0.08f);
        if (p && (p.Pos - c).magnitude < 12f) PixelCamera.Shake(0.18f);
        foreach (Unit u in Unit.All.ToArray()) {
            if (!u || u.dead || u is TrainingDummy) continue;
            // A replica's meteor hits only the local player, so monster damage and gold stay with
            // the original.
            if (replica && u != (Unit)p) continue;  // A replica's copy only hits the local player
            Vector3 d = u.Pos - c; d.y = 0f;
            // The reach is 2.1m plus the unit's radius.
            if (d.magnitude > 2.1f + u.radius) continue;
            bool e = u.team == Team.Enemy;
            // Example: player level 50 gives 168 to the player's side and 504 to monsters, plus
            // 20% of the base as burn per second for 2.5s.
            float baseDmg = 18f + (p ? p.level * 3f : 0f);
            // Monsters take triple damage, credited to the player
            Hit mh = new Hit { amount = e ? baseDmg * 3f : baseDmg, dir = d, knock = 7f, unblockable = true, element = Element.Fire, burnDps = baseDmg * 0.2f, burnDur = PuppetGap, sfx = "" };
            if (e && p) mh.source = p;
            u.Damage(mh);
        }
        // A 12% chance of gold, only from the original meteor.
        if (!replica && Random.value < 0.12f) LootDrop.SpawnGold(c, Loot.GoldAmount(p ? p.level : 15, 2f, 5f), "loot", 0);
    }

    private static void BlizzardTick(Player p, float dt) {
        wind = Quaternion.Euler(0f, dt * 8f, 0f) * wind;
        bool tempest = World.Map == MapId.StormspireHeights;
        // Snow at 240 a second scaled by FxScale, spread over 18m and shifted 6m upwind.
        for (int i = Due(ref snowAcc, 240f * MobilePerf.FxScale, dt); i > 0; i--) {
            float h = Random.Range(1f, 8f);
            Vector3 pos = p.Pos + new Vector3(Random.Range(-18f, 18f), h, Random.Range(-18f, 18f)) - wind * 6f;
            if (tempest) Fx.Weather(pos, new Color(0.62f, 0.72f, 0.88f, 0.75f), 2.6f, 0.06f, h / 2.6f + 0.1f);
            else Fx.Weather(pos, new Color(1f, 1f, 1f, 0.85f), 1.2f, 0.08f);
        }
        if (tempest) TempestLightning(p, dt);
        gustT -= dt;
        // The 0.9s before a gust show warning rings; nothing is pushed then.
        if (gustT <= 0.9f && gustT > 0f) { if (Random.value < 0.5f) Fx.Ring(p.Pos + wind * 3f, Art.Hex("e8f8ff"), 0.3f, 4, 2f, false, 0.1f); return; }
        if (gustT > 0f) return;
        // A gust every 3.5-5s.
        gustT = Random.Range(3.5f, 5f);
        Hud.Float(p.Pos + Vector3.up * 3f, "GUST!", Art.Hex("e8f8ff"), 0.9f);
        Sfx.Play("dash", 0.6f, 0.08f);
        for (int i = 0; i < 24; i++)
            Fx.Frost(p.Pos + wind * Random.Range(-10f, 10f) + Vector3.Cross(Vector3.up, wind) * Random.Range(-10f, 10f) + Vector3.up, 1, 0.3f);
        foreach (Unit u in Unit.All.ToArray()) {
            if (!u || u.dead || u is TrainingDummy || u.isBoss) continue;
            if ((u.Pos - p.Pos).magnitude > 26f) continue;
            // Within 26m, bosses and dummies excepted: the player is pushed at 11, rares at 8, and
            // other units at 16 along the wind.
            u.knockVel += wind * (u is Player ? 11f : (u.rare ? 8f : 16f));
        }
    }

    // Lightning in the storm: often on a nearby monster, otherwise somewhere around the player.
    private static void TempestLightning(Player p, float dt) {
        stepT -= dt;
        if (stepT > 0f) return;
        // A strike every 0.9-1.6s.
        stepT = Random.Range(0.9f, TouchBand);
        Enemy pick = null;
        if (Random.value < 0.45f)
            foreach (Unit u in Unit.All) if (u is Enemy en && !en.dead && !en.isBoss && (en.Pos - p.Pos).magnitude < 16f) { pick = en; if (Random.value < 0.5f) break; }
        Vector3 c;
        if (pick) c = pick.Pos;
        else { Vector2 off = Random.insideUnitCircle * 14f; c = p.Pos + new Vector3(off.x, 0f, off.y); }
        c.y = 0f;
        if (World.InSafeZone(c)) return;
        Telegraph.Circle(c, 1.9f, 1f, Art.Hex("8fd8ff"), () => {
            Player plr = Player.I;
            Bolt.Spawn(c + Vector3.up * 16f + Random.insideUnitSphere, c + Vector3.up * 0.1f, 0.26f, 0.25f);
            ImpactFlash.Spawn(c + Vector3.up * 0.6f, Art.Hex("e0f4ff"), 1.8f, 0.12f, true);
            Fx.Ring(c, Art.Hex("8fd8ff"), 0.3f, 14, 7f, true, 0.1f);
            Sfx.Play("crit", 0.4f, 0.08f);
            if (plr && (plr.Pos - c).magnitude < 12f) PixelCamera.Shake(0.12f);
            foreach (Unit u in Unit.All.ToArray()) {
                if (!u || u.dead || u is TrainingDummy || u.isBoss) continue;
                Vector3 d = u.Pos - c; d.y = 0f;
                // The reach is 1.9m plus the unit's radius. Monsters take triple damage credited
                // to the player and a 0.3s stun.
                if (d.magnitude > 1.9f + u.radius) continue;
                bool e = u.team == Team.Enemy;
                float baseDmg = 18f + (plr ? plr.level * 3f : 0f);
                Hit lh = new Hit { amount = e ? baseDmg * 3f : baseDmg, dir = d + Vector3.up, knock = 5f, stun = 0.3f, unblockable = true, element = Element.Arcane, sfx = "" };
                if (e && plr) lh.source = plr;
                u.Damage(lh);
            }
        }).cancelOnStun = false;
    }

    // A warding lantern at about `dist` from the player, on the first unblocked spot of eight tries.
    private static void SpawnWard(Player p, float dist) {
        for (int t = 0; t < 8; t++) {
            // A random direction at 80-120% of dist. With all eight tries blocked, no ward spawns.
            Vector2 d = Random.insideUnitCircle.normalized * dist * Random.Range(0.8f, 1.2f);
            Vector3 c = p.Pos + new Vector3(d.x, 0f, d.y);
            if (World.Blocked(c, 1f)) continue;
            WardLantern.Spawn(c);
            return;
        }
    }

    // Weather FX density scales with the device (MobilePerf); the accumulator keeps the long-run rate exact
    // even when a frame's share is below one particle.
    private static int Due(ref float acc, float perSecond, float dt) {
        // dt is capped at 1/60s. Example at 60fps: 240 a second gives 4 per frame; at FxScale 0.35
        // it gives 1.4 per frame, taking 1, 1, 2... with the remainder carried over.
        acc += perSecond * Mathf.Min(dt, 1f / 60f);
        if (acc < 1f) return 0;
        int due = (int)acc;
        acc -= due;
        return due;
    }
    /// <summary>
    /// Fractional particle remainders for snow and fog, carried from frame to frame by Due.
    /// </summary>
    private static float snowAcc, fogAcc;

    private static void FogTick(Player p, float dt) {
        // Fog puffs at 180 a second scaled by FxScale within 14m of the player.
        for (int i = Due(ref fogAcc, 180f * MobilePerf.FxScale, dt); i > 0; i--)
            Fx.Smoke(p.Pos + new Vector3(Random.Range(-14f, 14f), 0.3f, Random.Range(-14f, 14f)), 1, 0.5f,
                new Color(0.45f, 0.75f, 0.3f, 0.45f));
        gustT -= dt;
        // A new ward every 6.5s, 6-10m away; the first comes 2.5s in, from Begin's gustT.
        if (gustT <= 0f) { gustT = 6.5f; SpawnWard(p, Random.Range(6f, 10f)); }
        stepT -= dt;
        if (stepT > 0f) return;
        // The poison ticks once a second on every unit within 26m that no ward protects.
        stepT = 1f;
        foreach (Unit u in Unit.All.ToArray()) {
            if (!u || u.dead || u is TrainingDummy || u.isProp || u.isBoss) continue;
            if (u is Enemy es && es.puppet) continue;
            // Mirrored monsters and replica pets are skipped, so each unit is hurt only on the
            // client that owns it.
            if (u is WildPet wp && wp.IsReplica) continue;
            if ((u.Pos - p.Pos).magnitude > 26f) continue;
            if (WardLantern.Protects(u.Pos)) continue;
            bool enemy = u.team == Team.Enemy;
            float dmg = enemy ? u.maxHp * 0.06f : u.maxHp * 0.035f;   // Monsters take 6% a second, the player's side 3.5%
            u.Damage(new Hit { amount = dmg, source = enemy ? p : null, element = Element.Poison, isDot = true, slow = 0.25f, slowDur = 1.1f, sfx = "" });
        }
    }

    private static void BloomTick(Player p, float dt) {
        stepT -= dt;
        if (stepT > 0f) return;
        // A blossom every 2.2s, 4-11m away in a random direction, skipped when that spot is
        // blocked within 0.6m.
        stepT = 2.2f;
        Vector2 rnd = Random.insideUnitCircle.normalized * Random.Range(4f, 11f);
        Vector3 pos = p.Pos + new Vector3(rnd.x, 0f, rnd.y);
        if (World.Blocked(pos, 0.6f)) return;
        SpiritBlossom.Spawn(pos);
    }
}
}
