/*
 * Runs an enemy's burrow-and-surface combat loop, its switch into chasing when aggroed, and the
 * start of each attack. Each BurrowTick call counts burrowT down by dt. Underground, the enemy
 * moves toward the target and, once close or out of time, places a circle telegraph whose callback
 * moves it to the marked spot and surfaces it. Above ground, it fires aimed orb volleys and
 * kind-specific specials until burrowT runs out, then burrows again. Aggro wakes a pack, while
 * ChasingLocal, EngageCap and CanJoinFight cap how many enemies chase near the player in
 * LumenVale. StartAttack sets Windup and picks a telegraph by archetype, and most telegraph
 * callbacks deal the damage and set Recover.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Jalsafen
{
    public partial class Enemy : Unit
    {
        void BurrowTick(float dt, Player target)
        {
            // Losing the target, or being more than three leash radii from home, surfaces a
            // burrowed enemy and switches to Return before anything else runs; with leashR 10 the
            // limit is 30 units.
            if (!target) { if (burrowed) Surface(false, true); st = S.Return; return; }
            if ((Pos - home).magnitude > leashR * 3) { if (burrowed) Surface(false, true); st = S.Return; return; }
            // emerge eases toward 0 while burrowed and toward 1 while surfaced at 4 per second, so
            // a full change takes a quarter second.
            if (ser) ser.emerge = Mathf.MoveTowards(ser.emerge, burrowed ? 0 : 1, dt * 4);
            MoundWobble();
            if (burrowed)
            {
                // invuln is refreshed to 0.15 on every burrowed tick, so it lapses shortly after
                // ticks stop or the enemy surfaces.
                invuln = 0.15f; burrowT -= dt;
                Vector3 dir = target.Pos - Pos; dir.y = 0;
                // While an eruption telegraph is pending in tg, the burrower neither moves nor
                // starts another; it waits for the callback.
                if (!tg)
                {
                    // A MireLurker inside a bog moves 1.6 times faster underground; every other
                    // case uses 1.
                    float boost = (kind == EnemyKind.MireLurker && WorldGen.InBog(Pos)) ? 1.6f : 1f;
                    // With Nav.SafeOn, the step follows BurrowDir through World.Move; otherwise it
                    // heads straight at the target and World.Resolve adjusts the result by radius.
                    if (Nav.SafeOn)
                    {
                        float sp = speed * boost;
                        transform.position = World.Move(Pos, BurrowDir(target, dir) * (sp * dt), radius, out _);
                    }
                    else transform.position = World.Resolve(Pos + dir.normalized * (speed * boost * dt), radius);
                    // Trail effects are spawned only on even frames, which halves their count.
                    if (Time.frameCount % 2 == 0)
                    {
                        Fx.Dust(Pos, 2, 2f, Game.CurrentMapDust);
                        // Fire burrowers leave fire, SandWraith leaves dust only, and all others
                        // leave poison particles if poison-element, frost otherwise.
                        if (def.element == Element.Fire) Fx.Fire(Pos, 1, 0.4f, 0.8f, 0.16f);
                        else if (kind != EnemyKind.SandWraith)
                            Fx.Element(def.element == Element.Poison ? Element.Poison : Element.Frost, Pos + Vector3.up * 0.2f, 1, 0.4f);
                    }
                    // An eruption is considered when the flattened distance is under TallyWalk or
                    // burrowT has run out; if BurrowMayErupt refuses, the same check repeats on
                    // the next tick.
                    if (dir.magnitude < TallyWalk || burrowT <= 0)
                    {
                        if (BurrowMayErupt(target, dir.magnitude))
                        {
                            // eruptAt holds the spot captured now, so the target moving during the
                            // 0.9 second warning does not shift where the enemy comes up.
                            Vector3 at = target.Pos;
                            eruptAt = at;
                            // Rare enemies get a 3.4 radius warning instead of 2.4; the callback
                            // snaps the enemy to eruptAt and surfaces it.
                            tg = Telegraph.Circle(at, rare ? 3.4f : 2.4f, 0.9f,
                                                  rare ? Telegraph.RareColor : TgColor,
                                                  () => { transform.position = World.Resolve(eruptAt, radius); Surface(true, true); }, this);
                            // Stunning the burrower does not cancel the eruption.
                            tg.cancelOnStun = false;
                        }
                    }
                }
                // The early return keeps the surfaced logic below from running in the same tick.
                return;
            }
            {
                Vector3 d = target.Pos - Pos; d.y = 0;
                // Turning is limited to 360 degrees per second and skipped when the target is
                // almost on top, which avoids a zero look direction.
                if (d.sqrMagnitude > 0.01f) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(d), 360 * dt);
                burrowT -= dt; surfaceShotT -= dt;
                // The cast pose ramps up during the last 0.3 seconds before a volley.
                if (ser) ser.cast = Mathf.MoveTowards(ser.cast, surfaceShotT < 0.3f ? 1 : 0, dt * 5);
                // A volley is armed only when the shot timer has elapsed and the target is within
                // 14 units; the timer restarts at TallyWalk.
                if (surfaceShotT <= 0 && d.magnitude < 14f)
                {
                    surfaceShotT = TallyWalk;
                    lockDir = d.normalized;
                    // Vharzul uses a spread of 2, giving five lanes (k from -2 to 2); everyone
                    // else gets three, each rotated k times RmWideAfter degrees.
                    int spread = rareId == RareId.Vharzul ? 2 : 1;
                    Vector3 aim = lockDir;
                    for (int k = -spread; k <= spread; k++)
                        Telegraph.Rect(Pos, Quaternion.Euler(0, k * RmWideAfter, 0) * aim, 13.6f, 0.6f, 0.6f, TgColor, null, this);
                    // The rect lanes have null callbacks and only warn; this small circle's
                    // callback fires the orbs after 0.6 seconds along the aim captured at warning
                    // time.
                    Telegraph.Circle(Pos, 0.6f, 0.6f, TgColor, () =>
                    {
                        if (dead) return;
                        for (int k = -spread; k <= spread; k++)
                            FireOrb(Quaternion.Euler(0, k * RmWideAfter, 0) * aim);
                    }, this);
                }
                // specialAtkCd is shared by the kind-specific blocks below, and only the block
                // matching kind can run.
                specialAtkCd -= dt;
                if (kind == EnemyKind.SandWraith && specialAtkCd <= 0 && d.magnitude > 3 && d.magnitude < 12)
                {
                    // Each special also delays the next orb volley, and Max keeps the enemy
                    // surfaced at least as long as its telegraphs so it cannot burrow mid-attack.
                    specialAtkCd = Random.Range(5.5f, 7.5f); surfaceShotT = 1.6f; burrowT = Mathf.Max(burrowT, 1.6f);
                    Vector3 c0 = Pos; Vector3 dd = d.normalized;
                    for (int i = 0; i < 4; i++)
                    {
                        // The four circles sit 2.5, 5.1, 7.7 and 10.3 units ahead and resolve at
                        // 0.65, 0.81, 0.97 and 1.13 seconds, so the blasts travel outward as a
                        // wave.
                        var c = c0 + dd * (2.5f + i * 2.6f);
                        Telegraph.Circle(c, 1.6f, 0.65f + i * .16f, rare ? Telegraph.RareColor : TgColor, () =>
                        {
                            if (dead) return;
                            Fx.Dust(c, 12, 4f, Game.CurrentMapDust);
                            ImpactFlash.Spawn(c + Vector3.up * 0.4f, Art.Hex("ffe08a"), 1.4f, 0.1f, false);
                            // c is declared inside the loop, so each callback hits its own circle
                            // rather than the last one.
                            foreach (var u in HostilesIn(c, 1.6f)) DealDamage(u, dmg * 1.0f, u.Pos - c + Vector3.up, 5f, 0.25f);
                            Snd("heavy", 0.35f, 0.08f);
                        }, this).cancelOnStun = false;
                    }
                }
                if (kind == EnemyKind.SandShark && specialAtkCd <= 0 && d.magnitude > 4 && d.magnitude < 12)
                {
                    specialAtkCd = Random.Range(5f, 7f); surfaceShotT = 1.6f; burrowT = Mathf.Max(burrowT, 2f);
                    // The lane runs 3 units past the target: a target 8 units away gives an
                    // 11-unit rect and dash.
                    Vector3 o = Pos; Vector3 dd = d.normalized; float len = d.magnitude + 3;
                    Fx.Dust(Pos, 10, 3f, Game.CurrentMapDust);
                    Telegraph.Rect(o, dd, len, 2f, 0.7f, rare ? Telegraph.RareColor : TgColor, () =>
                    {
                        if (dead) return;
                        // The dash uses the origin and direction captured at warning time, not
                        // where the shark stands when the telegraph ends.
                        StartCoroutine(Dash(o, dd, len, 1f, dmg * 1.3f, 9f, false));
                        Fx.Splash(o + dd * len, 14, 4);
                    }, this).cancelOnStun = false;
                }
                if (kind == EnemyKind.BoneCrawler && specialAtkCd <= 0 && d.magnitude < 5)
                {
                    specialAtkCd = Random.Range(6f, 8f); surfaceShotT = 1.4f; burrowT = Mathf.Max(burrowT, 1.2f);
                    Vector3 o2 = Pos;
                    Telegraph.Circle(o2, 3.4f, 0.8f, TgColor, () =>
                    {
                        if (dead) return;
                        for (int i = 0; i < 10; i++)
                        {
                            // Ten dust puffs at 36 degree steps form a full ring of radius 2.4
                            // around the slam point.
                            float a = i * 36 * Mathf.Deg2Rad;
                            Fx.Dust(o2 + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 2.4f, 3, 2.4f, new Color(0.9f, 0.88f, 0.8f, 0.9f));
                        }
                        ImpactFlash.Spawn(o2 + Vector3.up * 0.5f, Art.Hex("e8e0cc"), 1.8f, 0.12f, false);
                        foreach (var u in HostilesIn(o2, 3.4f)) DealDamage(u, dmg * 1.15f, u.Pos - o2 + Vector3.up, 6f, 0.25f);
                        Snd("boom", 0.45f, 0.08f);
                    }, this).cancelOnStun = false;
                }
                if (kind == EnemyKind.LanternAngler && specialAtkCd <= 0 && d.magnitude < 5)
                {
                    // LanternAngler has the longest cooldown, 8 to 10 seconds, and the widest
                    // blast at 4.6.
                    specialAtkCd = Random.Range(8f, 10f); surfaceShotT = 1.4f; burrowT = Mathf.Max(burrowT, 1.2f);
                    Vector3 o2 = Pos;
                    if (ser) ser.cast = 1;
                    Hud.Float(Pos + Vector3.up * (height + 0.6f), "!", Art.Hex("e0fff8"), 0.6f);
                    Telegraph.Circle(o2, 4.6f, 0.8f, TgColor, () =>
                    {
                        if (dead) return;
                        ImpactFlash.Spawn(o2 + Vector3.up * 1.5f, Art.Hex("e0fff8"), 4f, 0.25f, true);
                        foreach (var u in HostilesIn(o2, 4.6f))
                        {
                            DealDamage(u, dmg * 0.9f, u.Pos - o2, 3f, 0f);
                            // Max keeps any stronger or longer slow already on the unit instead of
                            // overwriting it.
                            u.slowT = Mathf.Max(u.slowT, 2f); u.slowAmt = Mathf.Max(u.slowAmt, 0.5f);
                        }
                        Snd("magic", 0.5f, 0.08f);
                    }, this).cancelOnStun = false;
                }
                // When burrowT runs out above ground the enemy burrows; the Max calls above make
                // this wait for any pending special.
                if (burrowT <= 0) Burrow();
            }
        }
        /// <summary>
        /// Only Idle or Return enemies react, so repeated calls during a fight do not replay alerts
        /// or reshuffle flanks.
        /// </summary>
        public void Aggro()
        {
            if (st == S.Idle || st == S.Return)
            {
                st = S.Chase;
                // Packmates join through AggroSilently, which skips alerts and pack spreading and
                // leaves members that are already fighting untouched.
                if (pack != null) foreach (var m in pack.alive) if (m && m != this && !m.dead) m.AggroSilently();
                if (pack != null)
                {
                    // n counts living members including this one, then flank angles spread evenly
                    // over -70 to 70 with up to 8 degrees of jitter; with n = 3 they get about
                    // -70, 0 and 70. A lone member gets 0, which avoids dividing by zero.
                    int n = 0; foreach (var m in pack.alive) if (m && !m.dead) n++;
                    int k = 0;
                    foreach (var m in pack.alive)
                    {
                        if (!m || m.dead) continue;
                        m.flankAngle = n <= 1 ? 0
                            : Mathf.Lerp(-70f, 70f, (float)k / (n - 1)) + Random.Range(-8f, 8f);
                        k++;
                    }
                }
                // Totems get no rush time; everyone else gets 0.7, raised to 0.95 for elites
                // below.
                rushT = (def.arch == Archetype.Totem) ? 0f : 0.7f;
                if (rare)
                {
                    Hud.Float(Pos + Vector3.up * (height + 0.6f), "!!", Art.Hex("ffd34a"), 1.6f);
                    // The rare alert ring is at least 5 wide and grows with radius times 4 for
                    // large enemies.
                    Fx.Ring(Pos, Art.Hex("ffd34a"), .45f, 22, Mathf.Max(5f, radius * 4f), false);
                    Fx.Dust(Pos, 10, 2.2f, Game.CurrentMapDust);
                }
                else if (elite)
                {
                    var ac = AffixColor(affix);
                    Hud.Float(Pos + Vector3.up * (height + 0.5f), "!", ac, 1.45f);
                    Fx.Ring(Pos, ac, .35f, 16, 3.4f, false);
                    Fx.Dust(Pos, 6, 1.8f, Game.CurrentMapDust);
                    rushT = (def.arch == Archetype.Totem) ? 0f : 0.95f;
                }
                else { Hud.Float(Pos + Vector3.up * (height + 0.4f), "!", Art.Hex("ff5a4a"), 1.2f); }
                if (wr) { wr.sniff = 0f; wr.flinch = 0.6f; }
                if (hr) { hr.flinch = 0.6f; hr.lookYaw = 0; }
                if (sr) sr.squash = 1f;
                hitShakeT = 0.1f; hitShakeDir = transform.forward;
                // A wolf that has a pack howls once, giving every living member, itself included,
                // howlT of 5.
                if (kind == EnemyKind.Wolf || kind == EnemyKind.FrostWolf)
                {
                    if (pack != null)
                    {
                        Hud.Float(Pos + Vector3.up * (height + 0.9f), "HOWL", Art.Hex("ffb060"), 1.2f);
                        Fx.Ring(Pos, Art.Hex("ffb060"), .5f, 18, 6f, false);
                        Snd("rare", 0.25f, 0.08f);
                        foreach (var m in pack.alive) if (m && !m.dead) { m.howlT = 5f; Fx.Glow(m.Pos + Vector3.up, Art.Hex("ffb060"), 4, 0.4f, 1f, 0.12f, 1.2f); }
                    }
                }
            }
        }
        /// <summary>
        /// Outside LumenVale, and for rare or elite enemies, sight is the full aggroR. In LumenVale
        /// ordinary enemies see 75 percent of it, and nothing at all when the target is 6 or more
        /// levels above; with aggroR 12, a level 4 enemy sees a level 8 target at 9 and ignores a
        /// level 10 target. A null target counts as not outleveled.
        /// </summary>
        float SightR(Player target)
        {
            if (rare || elite || World.Map != MapId.LumenVale) return aggroR;
            bool big = target && target.level - level >= 6;
            return big ? 0f : aggroR * 0.75f;
        }
        /// <summary>
        /// The count is cached per frame through chasingFrame, so only the first call in a frame
        /// scans Active. With no player the frame is still marked, so later calls that frame also
        /// return 0.
        /// </summary>
        static int ChasingLocal()
        {
            if (chasingFrame == Time.frameCount) return chasingCount;
            chasingFrame = Time.frameCount;
            chasingCount = 0;
            var p = Player.I;
            if (!p) return 0;
            // Counts living, non-puppet enemies in Chase, Windup, Lunge or Recover within 30 units
            // of the player; the squared comparison against 900 avoids a square root.
            foreach (var e in Active)
                if (e && !e.dead && !e.puppet
                    && (e.st == S.Chase || e.st == S.Windup || e.st == S.Lunge || e.st == S.Recover)
                    && (e.Pos - p.Pos).sqrMagnitude < 30 * 30) chasingCount++;
            return chasingCount;
        }
        public static int EngageCap
        {
            get
            {
                // The base cap is 6 below level 6, 8 below 12, 10 below 25 and 13 after, plus 3
                // per remote up to three remotes; level 15 with 2 remotes gives 10 + 6 = 16. With
                // no player the level counts as 1.
                int lv = Player.I ? Player.I.level : 1;
                int bonus = 3 * Mathf.Min(3, Net.Remotes.Count);
                return (lv < 6 ? 6 : lv < 12 ? 8 : lv < 25 ? 10 : 13) + bonus;
            }
        }
        bool CanJoinFight()
        {
            // giveUpT blocks rejoining until that time passes; rare enemies and maps other than
            // LumenVale ignore the engagement cap.
            if (Time.time < giveUpT) return false;
            return rare || World.Map != MapId.LumenVale || ChasingLocal() < EngageCap;
        }
        public static int HuntingLocal => ChasingLocal();
        /// <summary>
        /// Joins without alerts or pack handling; rushT is randomized between 0.5 and 0.8 so
        /// packmates do not rush in lockstep.
        /// </summary>
        void AggroSilently()
        {
            if (st != S.Idle && st != S.Return) return;
            st = S.Chase;
            rushT = 0.5f + Random.value * 0.3f;
            if (wr) wr.flinch = 0.4f;
            if (hr) hr.flinch = 0.4f;
            if (sr) sr.squash = 0.7f;
            hitShakeT = 0.07f; hitShakeDir = transform.forward;
        }
        /// <summary>
        /// The order of checks decides ties: poison and frost colours win over the rare colour,
        /// which wins over fire.
        /// </summary>
        Color TgColor => def.element == Element.Poison ? Elements.Color(Element.Poison)
                         : def.element == Element.Frost ? Telegraph.FrostColor
                         : rare ? Telegraph.RareColor
                         : def.element == Element.Fire ? Elements.Color(Element.Fire)
                         : Telegraph.EnemyColor;
        /// <summary>
        /// lockDir is flattened, falls back to facing when the target is almost on top, and is
        /// normalized for every archetype below. eb shortens windups by 10 percent for elite or
        /// rare enemies, though most are floored at 0.6 seconds.
        /// </summary>
        void StartAttack(Player target, bool chained = false)
        {
            lastFightT = Time.time;
            tellShown = false;
            // A Salamander restarts its circling timer and picks a random circling direction.
            if (kind == EnemyKind.Salamander) { circleT = 0; circleDir = Random.value < 0.5f ? 1 : -1; }
            st = S.Windup; t = 0;
            lockDir = target.Pos - Pos; lockDir.y = 0;
            if (lockDir.sqrMagnitude < 0.01f) lockDir = transform.forward;
            lockDir.Normalize();
            float eb = (elite || rare) ? 0.9f : 1f;
            switch (def.arch)
            {
                case Archetype.Hop:
                {
                    // Elite is checked before rare, so an enemy that is both gets 1.3 rather than
                    // 1.8; the hit uses Pos read when the telegraph resolves, not where it
                    // started.
                    float r = 1.8f * (elite ? 1.3f : rare ? 1.8f : 1f);
                    tg = Telegraph.Circle(Pos, r, Mathf.Max(0.6f, 0.65f * eb), TgColor, () =>
                    {
                        invuln = 0.35f;
                        var p = Player.I; if (p && (p.Pos - Pos).magnitude < r) DealDamage(p, dmg, p.Pos - Pos, 8f);
                        Fx.Dust(Pos, 12, 3, Game.CurrentMapDust);
                        Vector3 host = transform.position - Pos;
                        StartCoroutine(Arc(host, Vector3.up * (8.0f * (elite ? 1.15f : 1f)),
                            rare || kind != EnemyKind.Chicken, kind == EnemyKind.Skeleton, kind != EnemyKind.Chicken && kind != EnemyKind.Mushroom));
                        st = S.Recover; t = 0;
                    }, this);
                    break;
                }
                case Archetype.Lunge:
                {
                    // Greymaw gets one extra lunge and Bristleback two; chained calls skip this,
                    // so the remaining count is used up instead of refilled.
                    if (rareId == RareId.Greymaw && !chained) lungesLeft = 1;
                    if (rareId == RareId.Bristleback && !chained) lungesLeft = 2;
                    // Lane width is at least 1.8 for a boar or 1.3 for others, or the enemy's
                    // diameter plus 0.6: radius 1 gives 2.6.
                    tg = Telegraph.Rect(Pos, lockDir, LungeLenNav(), Mathf.Max(kind == EnemyKind.Boar ? 1.8f : 1.3f, (radius + 0.3f) * 2f),
                              Mathf.Max(0.6f, (kind == EnemyKind.Boar ? 0.8f : 0.6f) * eb), TgColor, () =>
                    {
                        st = S.Lunge; t = 0;
                        StartCoroutine(Dash(transform.position, lockDir, LungeLenNav(), kind == EnemyKind.Boar ? 0.35f : 0.25f, dmg, 16,
                            kind == EnemyKind.Boar));
                    }, this);
                    break;
                }
                case Archetype.Ranged:
                {
                    if (kind == EnemyKind.BogToad)
                    {
                        // Direction and origin are captured at windup, so the spit and its poison
                        // field go where the warning pointed.
                        var d = lockDir; var o = Pos;
                        if (sr) sr.squash = 1f;
                        tg = Telegraph.Rect(o, d, 9.5f, 0.9f, 0.75f * eb, TgColor, () =>
                        {
                            if (!dead)
                            {
                                var start = o + d * 0.6f;
                                Projectile.Spawn(start, d, 15, dmg, Element.Poison, Team.Enemy, null, this, false, false, true, new Color(0.45f, 0.25f, 0.6f));
                                GroundField.Spawn(start, 2.2f, dmg * 0.1f, 3f, Element.Poison, Team.Enemy, this, false, true);
                                Fx.Frost(start + Vector3.up * 0.5f, 6, 0.8f);
                                Fx.Dust(start, 8, 2f, Game.CurrentMapDust);
                                Snd("shoot", 0.5f, 0.08f);
                            }
                            // Recover is set even if the toad died, which ends the windup either
                            // way.
                            st = S.Recover; t = 0;
                        }, this);
                        break;
                    }
                    if (kind == EnemyKind.GoblinBomber)
                    {
                        // The landing point leads the target by half a second of velocity, and the
                        // lob's flight time equals the circle's duration, so the bomb visually
                        // lands as the blast resolves.
                        Vector3 cH = target.Pos + target.vel * 0.5f;
                        cH.y = 0;
                        if (hr) hr.Play(Pose.Throw, 0.4f);
                        const float Flight = 1.1f;
                        var clr = Art.Mat("white", Art.Hex("2a2a30"), new Color(0.6f, 0.25f, 0.05f), 0.05f);
                        Lob.Spawn(Pos + Vector3.up * 1.2f, cH, Flight * eb, clr, 0.28f, 4);
                        Snd("shoot", 0.4f, 0.08f);
                        tg = Telegraph.Circle(cH, 1.9f, Flight * eb, TgColor, () =>
                        {
                            if (dead) return;
                            invuln = 0.5f;
                            var p = Player.I;
                            if (p && (p.Pos - cH).magnitude < 1.9f) DealDamage(p, dmg * 1.3f, p.Pos - Pos + Vector3.up, 8f);
                            Fx.Explode(cH, 3f, Game.CurrentMapDust);
                            Snd("boom", 0.5f, 0.08f);
                            st = S.Recover; t = 0;
                        }, this);
                        // The bomb is already thrown, so a stun does not cancel the blast.
                        tg.cancelOnStun = false;
                        break;
                    }
                    // shotCount rises on every GoblinArcher attack; every third one becomes a
                    // five-arrow fan at 15 degree steps, from -30 to 30.
                    if (kind == EnemyKind.GoblinArcher && (++shotCount) % 3 == 0)
                    {
                        var dk = lockDir;
                        for (int k = -2; k <= 2; k++)
                            Telegraph.Rect(Pos, Quaternion.Euler(0, k * 15, 0) * dk, 10f, 0.35f, 0.85f * eb, TgColor, null, this);
                        tg = Telegraph.Circle(Pos, 0.6f, 0.85f * eb, TgColor, () =>
                        {
                            if (dead) return;
                            for (int k = -2; k <= 2; k++)
                                Projectile.Spawn(Pos + Vector3.up, Quaternion.Euler(0, k * 15, 0) * dk, 15, dmg, Element.Physical, Team.Enemy, null, this, false, true);
                            Snd("shoot", 0.55f);
                            Fx.Splash(Pos + Vector3.up + dk * 1.2f, 6, 3);
                            st = S.Recover; t = 0;
                        }, this);
                        break;
                    }
                    // IceWisp adds two warning-only side lanes at plus and minus 14 degrees, then
                    // continues into the normal single shot.
                    if (kind == EnemyKind.IceWisp)
                    {
                        for (int sd = -1; sd <= 1; sd += 2)
                            Telegraph.Rect(Pos, Quaternion.Euler(0, sd * 14f, 0) * lockDir, 13.6f, 0.6f, Mathf.Max(0.6f, 0.7f * eb), TgColor, null, this);
                    }
                    // IceSpider uses a shorter 11-unit lane, and fire shooters add a warning
                    // circle where the 13.6-unit lane ends.
                    bool frost = kind == EnemyKind.IceSpider;
                    bool fire = def.element == Element.Fire;
                    if (fire) Telegraph.Circle(Pos + lockDir * 13.6f, 1.8f, Mathf.Max(0.6f, 0.7f * eb), TgColor, null, this);
                    tg = Telegraph.Rect(Pos, lockDir, frost ? 11f : 13.6f, frost ? 0.8f : (fire ? 0.9f : 0.6f),
                                        Mathf.Max(0.6f, 0.7f * eb), frost ? new Color(0.92f, 0.95f, 1f, TgColor.a) : TgColor, () =>
                    {
                        var dir2 = lockDir;
                        // Fire reads Pos on each call, so burst shots leave from wherever the
                        // enemy stands at that moment, along the captured dir2.
                        void Fire()
                        {
                            if (dead) return;
                            Vector3 mz = Pos + dir2 * 1.35f + Vector3.up;
                            if (sr)
                            {
                                sr.squash = 1f;
                                // When sr is present, the shot's horizontal origin moves to a
                                // point on hr.head while keeping the muzzle height.
                                Vector3 beak = hr ? hr.head.TransformPoint(new Vector3(0, -0.05f, 0.18f)) : mz;
                                mz = new Vector3(beak.x, mz.y, beak.z);
                            }
                            Projectile.Spawn(mz, dir2, def.element == Element.Fire ? 16 : 18, dmg, def.element, Team.Enemy, null, this, def.element == Element.Frost, def.element == Element.Fire);
                            Fx.Dust(Pos + dir2, 4, 2, Game.CurrentMapDust);
                            if (ser) ser.cast = 1.3f;
                            Snd(kind == EnemyKind.Mushroom ? "poison" : kind == EnemyKind.Chicken ? "squish" : "shoot", 0.5f);
                        }
                        Fire();
                        // For bursts, Fire is handed to the Bursts coroutine, the state stays
                        // Windup and tg is cleared; Recover is not set on this path.
                        if (burstOfThree > 0 || rare) { StartCoroutine(Bursts(Fire, 2, 0.2f)); st = S.Windup; tg = null; return; }
                        st = S.Recover; t = 0;
                    }, this);
                    break;
                }
                case Archetype.Support:
                    SupportCast(target);
                    break;
                case Archetype.Kamikaze:
                {
                    Hud.Float(Pos + Vector3.up * (height + 0.5f), "!!!", Elements.Color(def.element), 0.8f);
                    Snd("charge", 0.4f, 0.08f);
                    tg = Telegraph.Circle(Pos, BlastR, 0.9f * eb, TgColor, () =>
                    {
                        if (dead) return;
                        Vector3 centre = Pos;
                        // The blast radius is computed apart from BlastR: maxHp 20 at level 10 and
                        // not elite gives (0.6 + 4) + 0.5 = 5.1.
                        float hr2 = (0.6f + maxHp / 5f) * (elite ? 1.4f : 1f) * (level >= 30 ? 1.3f : 1f) + level * 0.05f;
                        invuln = 0.5f;
                        var p = Player.I;
                        if (p && !p.dead && (p.Pos - centre).magnitude < hr2) DealDamage(p, dmg * 1.4f, p.Pos - centre + Vector3.up, 12f);
                        Fx.Explode(centre, hr2, Game.CurrentMapDust);
                        Snd("boom", 0.6f);
                        // Only elites drop loot, inside the network loot scope, and the enemy dies
                        // after exploding unless already dead.
                        if (elite) using (Net.ActivityLootScope("enemy", netId, null, SharedLootObserved)) Loot.DropFrom(Pos, level, 1);
                        Die(null);
                    }, this);
                    break;
                }
                case Archetype.Slam:
                {
                    // Slam radius 2.7 scales by 1.25 for elites or 1.5 for rares; the centre sits
                    // 1.6 ahead, 2.24 for rares.
                    float r = 2.7f * (elite ? 1.25f : rare ? 1.5f : 1f);
                    Vector3 c = Pos + lockDir * 1.6f * (rare ? 1.4f : 1f);
                    tg = Telegraph.Circle(c, r, 1f * eb, TgColor, () =>
                    {
                        invuln = 0.3f;
                        var p = Player.I; if (p && (p.Pos - c).magnitude < r) DealDamage(p, dmg, p.Pos - c, 9f);
                        Fx.Dust(c, 18, 5f, Game.CurrentMapDust);
                        st = S.Recover; t = 0;
                    }, this);
                    break;
                }
                // These archetypes start no telegraph here, so StartAttack leaves them in Windup
                // with t reset.
                case Archetype.Flee: break;
                case Archetype.Burrow: break;
                case Archetype.Totem: break;
            }
        }
        /// <summary>
        /// Builds an ice ball under the enemy, hides the normal visual, warns with a rect for 0.7
        /// seconds, then rolls at 13 units per second for up to 2.6 seconds, stopping early on
        /// death or a fourth bounce. The visual is restored and the state set to Recover once the
        /// loop exits.
        /// </summary>
        IEnumerator AvalancheRoll(Player target)
        {
            st = S.Windup; t = 0;
            Hud.Float(Pos + Vector3.up * (height + 0.8f), "AVALANCHE!", Art.Hex("bff0ff"), 1.1f);
            Snd("roar", 0.7f, 0.08f);
            var ballGo = new GameObject("AvalancheBall");
            ballGo.transform.SetParent(transform, false);
            var mb = new MeshBuilder().Tex(32);
            mb.Blob(Vector3.zero, Vector3.one * 1.3f, 444, VesselLungeTime, true);
            var ball = Art.MeshObject("ball", mb.Build("avalancheBall"),
                Art.Mat("ice", Color.white, new Color(0.3f, 0.9f, 1.5f), 0.7f), ballGo.transform, Vector3.up * 1.3f, true).transform;
            Art.AddOutline(ball.gameObject, 0.06f);
            if (visual) visual.gameObject.SetActive(false);
            // The roll direction is fixed at start; with no target it uses facing.
            Vector3 dir = target ? (target.Pos - Pos) : transform.forward;
            dir.y = 0; dir.Normalize();
            var tgr = Telegraph.Rect(Pos, dir, 18f, Mathf.Max(2.6f, (radius + 1.3f) * 2f), 0.7f, Telegraph.RareColor, null, this);
            yield return new WaitForSeconds(0.7f);
            if (tgr) Object.Destroy(tgr.gameObject);
            float rollT = 0; float trail = 0; float hitCd = 0; int bounces = 0;
            rolling = true;
            while (rollT < 2.6f && !dead && bounces < 4)
            {
                float dt = Time.deltaTime;
                rollT += dt; trail -= dt; hitCd -= dt;
                Vector3 next = Pos + dir * (13f * dt);
                Vector3 res = World.Resolve(next, radius);
                // If World.Resolve moved the step by more than 0.02 units, the ball counts as
                // having hit something and bounces.
                if ((res - next).sqrMagnitude > 0.0004f)
                {
                    bounces++;
                    Vector3 away = target ? target.Pos - Pos : -dir; away.y = 0;
                    // The new heading is 60 percent of the way from straight back toward the
                    // target, or just straight back when there is no target.
                    dir = Vector3.Slerp(-dir, away.normalized, 0.6f).normalized;
                    Fx.Frost(Pos + Vector3.up, 16, 1.2f);
                    Fx.Dust(Pos, 10, 4f, Game.CurrentMapDust);
                    Snd("boom", 0.6f, 0.08f);
                    PixelCamera.Shake(0.3f);
                }
                transform.position = res;
                ball.Rotate(Vector3.Cross(Vector3.up, dir), 400 * dt, Space.Self);
                // A slick frost field is dropped every 0.15 seconds along the path.
                if (trail <= 0) { trail = 0.15f;
                    var f = GroundField.Spawn(Pos, 1.6f, dmg * 0.1f, 7f, Element.Frost, Team.Enemy, this, false, true);
                    f.slick = true; f.slow = VesselLungeTime; }
                if (Time.frameCount % 2 == 0) Fx.Frost(Pos + Vector3.up * 0.3f, 2, 1f);
                var p = Player.I;
                // Contact is ball reach plus the player's radius; hitCd is set to 0.8 only when
                // Damage reports a hit, so an unsuccessful hit is retried on the next frame.
                if (hitCd <= 0 && p && !p.dead && (p.Pos - Pos).magnitude < radius + 1.3f + p.radius)
                {
                    if (p.Damage(new Hit { amount = dmg * 1.5f, source = this, element = Element.Frost, dir = (p.Pos - Pos) + dir,
                        knock = 16f, stun = 0.5f, slow = 0.5f, slowDur = 2f, sfx = "hurt" }))
                    {
                        hitCd = 0.8f; PixelCamera.Shake(0.4f);
                        ImpactFlash.Spawn(p.Pos + Vector3.up, Elements.Color(Element.Frost), 1.6f, 0.14f, true);
                    }
                }
                yield return null;
            }
            rolling = false;
            Object.Destroy(ballGo);
            if (visual) visual.gameObject.SetActive(true);
            Fx.Frost(Pos + Vector3.up, 24, 1.5f);
            ImpactFlash.Spawn(Pos + Vector3.up, Elements.Color(Element.Frost), 2f, 0.16f, true);
            st = S.Recover; t = 0;
        }
        /// <summary>
        /// Leaps to where the target will be in 0.4 seconds, staying hidden and invulnerable for
        /// 1.4 seconds, which covers the 1.3 second warning. On landing it hits everything in 4.2
        /// units, leaves a poison field and calls in tadpole adds.
        /// </summary>
        void BellyFlop(Player target)
        {
            st = S.Windup; t = 0;
            Vector3 c = target.Pos + target.vel * 0.4f; c.y = 0;
            c = World.Resolve(c, radius);
            Hud.Float(Pos + Vector3.up * (height + 0.8f), "BELLY FLOP!", Art.Hex("d0ff6a"), 1.1f);
            Snd("roar", 0.6f, 0.08f);
            Fx.Dust(Pos, 16, 5f, Game.CurrentMapDust);
            Fx.Smoke(Pos + Vector3.up * 0.4f, 14, 1.4f, new Color(0.4f, 0.5f, 0.3f, 0.7f));
            invuln = 1.4f;
            if (visual) visual.gameObject.SetActive(false);
            tg = Telegraph.Circle(c, 4.2f, 1.3f, Telegraph.RareColor, () =>
            {
                transform.position = c;
                if (visual) visual.gameObject.SetActive(true);
                if (sr) sr.squash = 1f;
                ImpactFlash.Spawn(c + Vector3.up, Elements.Color(Element.Poison), 2.8f, 0.22f, true);
                Fx.Ring(c, Elements.Color(Element.Poison), 1f, 32, 10f, true);
                Fx.Dust(c, 24, 6f, Game.CurrentMapDust);
                Fx.Smoke(c + Vector3.up * 0.5f, 26, 2.5f, new Color(0.45f, 0.85f, 0.25f, 0.7f));
                Snd("boom", 1f, 0.08f);
                Snd("water", 0.7f, 0.08f);
                if (Player.I && (Player.I.Pos - c).magnitude < 16f) PixelCamera.Shake(0.55f);
                Combat.Circle(c, 4.2f, Team.Enemy, u =>
                {
                    // Marked unblockable, with slow, stun and knockback away from the landing
                    // point.
                    u.Damage(new Hit { amount = dmg * 1.4f, source = this, element = Element.Poison, slow = 0.5f, slowDur = 2.5f, stun = 0.5f, dir = u.Pos - c, knock = 11f, unblockable = true });
                });
                GroundField.Spawn(c, 3f, dmg * 0.3f, 5f, Element.Poison, Team.Enemy, this, false, true);
                // Dead or destroyed adds are pruned first, then up to 3 spawn while fewer than 6
                // remain: with 5 alive only one spawns.
                riftAdds.RemoveAll(a => !a || a.dead);
                for (int i = 0; i < 3 && riftAdds.Count < 6; i++)
                {
                    var a = Spawn(EnemyKind.BogToad, c + Random.insideUnitSphere * 3f, level);
                    riftAdds.Add(a);
                    a.displayName = "Tadpole";
                    // Tadpoles get 3 percent of the boss's health, a quarter of its damage and a
                    // fortieth of its xp, at least 1.
                    a.maxHp = a.hp = maxHp * 0.03f; a.dmg = dmg * 0.25f; a.xpValue = Mathf.Max(1, xpValue / 40);
                    if (a.visual) a.visual.localScale = Vector3.one * .5f;
                    a.radius *= 0.5f; a.speed *= 1.4f;
                    // Each tadpole aggroes through Aggro, so it shows its own alert and joins the
                    // fight at once.
                    a.Aggro();
                }
                st = S.Recover; t = 0;
            }, this);
            // The landing proceeds even if the boss is stunned during the warning.
            tg.cancelOnStun = false;
        }
    }
}
