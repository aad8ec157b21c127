/*
 * Picks and starts a kind-specific special attack for an enemy, given its player target and the
 * distance to it, and returns true only when one began. Each case tests a distance band, and for
 * some kinds a flag such as puppet, burrowed or a nearby ally. When the test passes, the case
 * rolls a fresh specialAtkCd, usually sets st to S.Windup with t at 0, and schedules delayed
 * effects through Telegraph cones, circles and rects. Those callbacks find targets with
 * HostilesIn, apply DealDamage and status timers, then set st to S.Recover. Other kinds hand the
 * attack to a coroutine, or act at once by teleporting or spawning allies. Positions and
 * directions are copied into locals before the callbacks are built, so each blow lands where it
 * was aimed at cast time.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public partial class Enemy : Unit
    {
        // ---------------- Themed specials (cooldown-gated) ----------------

        // Returns true if it started a special; otherwise falls through to normal attacks.
        bool LateSpecial(Player target, float dist)
        {
            // Zeroing y keeps every lockDir taken from dirToT on the ground plane, so cones and
            // rects lie flat even when the target stands higher or lower. If the target is
            // straight above, the flattened vector is zero, and Unity's normalized then returns
            // zero.
            Vector3 dirToT = target.Pos - Pos; dirToT.y = 0;
            // A case that fails its range test falls to break and reaches the final return false.
            // Nothing has been changed by then, so specialAtkCd keeps its old value and the caller
            // can go on to ordinary attacks.
            switch (kind)
            {
                case EnemyKind.GlassScorpion:
                    // The trigger range of 4.6 is slightly longer than the 4.4 cone reach. A
                    // target standing between 4.4 and 4.6 can therefore start the sting without
                    // being inside the area it hits.
                    if (dist < 4.6f)
                    {
                        specialAtkCd = Random.Range(3.5f, 5.5f);
                        st = S.Windup; t = 0; lockDir = dirToT.normalized;
                        // o and d are struct copies taken now. The lambda reads them when it fires
                        // 0.6 later, so the cone stays where it was drawn even if the scorpion
                        // moves or turns during the windup.
                        Vector3 o = Pos, d = lockDir;
                        // Reach 4.4 matches the HostilesIn radius in the callback. The hit test
                        // then narrows that circle by angle from d, so only hostiles inside the
                        // wedge take damage.
                        tg = Telegraph.Cone(o, d, 4.4f, 60f, 0.6f, TgColor, () =>
                        {
                            Fx.Burst(o + d * 2f + Vector3.up * 0.6f, Art.Hex("e0c8ff"), 18, 7f, 0.10f, 0.4f, 0.6f);
                            ImpactFlash.Spawn(o + d * 2.2f + Vector3.up * 0.6f, Art.Hex("ff6aff"), TallyWalk, 0.10f, false);
                            foreach (var u in HostilesIn(o, 4.4f)) if (Vector3.Angle(d, u.Pos - o) < RmSeen)
                            {
                                DealDamage(u, dmg * 1.35f, u.Pos - o, 5f);
                                // bleedT is reset to 3, while bleedDps keeps the larger of the old
                                // and new rates, so a weaker hit never lowers a running bleed.
                                // Example: dmg 20 gives 3 per second; a target already bleeding at
                                // 5 stays at 5 but gets a fresh 3-second timer.
                                u.bleedT = 3f; u.bleedDps = Mathf.Max(u.bleedDps, dmg * 0.15f);
                            }
                            // st returns to S.Recover only here, when the blow lands. Until the
                            // callback runs, st stays at S.Windup.
                            Snd("hit", 0.6f); st = S.Recover; t = 0;
                        }, this);
                        return true;
                    }
                    break;
                case EnemyKind.StarWisp:
                    // Fires only between 3 and RmWideAfter, so a target in close combat does not
                    // get the lightning volley.
                    if (dist < RmWideAfter && dist > 3f)
                    {
                        specialAtkCd = Random.Range(6f, 8f);
                        st = S.Windup; t = 0f;
                        for (int k = 0; k < 3; k++)
                        {
                            // Each centre leads the target by its current velocity times 0.5, 0.75
                            // and 1.0, plus up to 1.5 of random jitter on x and z. Example: a
                            // target moving at (4,0,0) gets circles about 2, 3 and 4 ahead of it.
                            // y is zeroed so the circle sits on the ground.
                            Vector3 c = target.Pos + target.vel * (0.5f + k * 0.25f) + new Vector3(Random.Range(-1.5f, 1.5f), 0, Random.Range(-1.5f, 1.5f)); c.y = 0;
                            // A C# for loop shares one k across every closure made in it. Without
                            // this per-iteration copy, each callback would read k as 3 once the
                            // loop ended, and the kk == 2 test below would never pass.
                            int kk = k;
                            // Timing grows by 0.18 per circle (0.8, 0.98, 1.16), so the three
                            // strikes land one after another. Rare casters use RareColor; others
                            // use a fixed colour with the alpha of EnemyColor.
                            var tel = Telegraph.Circle(c, 1.6f, 0.8f + k * 0.18f, rare ? Telegraph.RareColor : new Color(1f, 0.82f, 0.38f, Telegraph.EnemyColor.a), () =>
                            {
                                Bolt.Spawn(c + Vector3.up * 14f + Random.insideUnitSphere, c + Vector3.up * 0.1f, 0.18f, VesselLungeTime);
                                ImpactFlash.Spawn(c + Vector3.up * 0.6f, Art.Hex("ffe08a"), 1.6f, 0.12f, true);
                                Fx.Ring(c, Art.Hex("ffe08a"), 0.3f, 14, 6f, true, 0.1f);
                                // u.Pos - c is the direction argument, pointing away from the
                                // centre of this circle, not from the wisp.
                                foreach (var u in HostilesIn(c, 1.6f)) DealDamage(u, dmg * 0.95f, u.Pos - c, 4f);
                                Snd("boom", VesselBlowTime);
                                // Only the last and latest strike ends the windup. If the first
                                // callback ended it instead, the wisp would move into recovery
                                // while two strikes were still pending.
                                if (kk == 2) { st = S.Recover; t = 0; }
                            }, this);
                            tel.cancelOnStun = false; // a nova that has flashed can't be staggered away
                            // Only the first circle is kept in tg, while all three keep
                            // cancelOnStun false. The other two run on without a reference being
                            // held here.
                            if (k == 0) tg = tel;
                        }
                        return true;
                    }
                    break;
                case EnemyKind.DuneStalker:
                    // DuneStalker neither sets st nor creates a telegraph here. SandAmbush
                    // receives the target and carries the whole attack, and this branch only gates
                    // it by range and cooldown.
                    if (dist > 4f && dist < 14f)
                    {
                        specialAtkCd = Random.Range(7f, 9f);
                        StartCoroutine(SandAmbush(target));
                        return true;
                    }
                    break;
                case EnemyKind.RootHorror:
                    // The 2.5 to 11 band lines up with the line of spikes, which reaches 10.5
                    // along d.
                    if (dist < 11f && dist > 2.5f)
                    {
                        specialAtkCd = Random.Range(6f, 8f);
                        st = S.Windup; t = 0f; lockDir = dirToT.normalized;
                        Vector3 o = Pos, d = lockDir;
                        // When hr is present, it plays Pose.Overhead over 0.8, close to the 0.85
                        // timing of the main rect.
                        if (hr) hr.Play(Pose.Overhead, 0.8f);
                        // The main rect deals no damage. Its callback only plays a sound and ends
                        // the windup at 0.85, and the spikes further along the line carry the
                        // damage.
                        tg = Telegraph.Rect(o, d, 11.6f, 1.9f, 0.85f, TgColor, () =>
                        {
                            st = S.Recover; t = 0;
                            Snd("boom", 0.45f);
                        }, this);
                        // A second rect with the same shape, a 1.35 timing and no callback. It
                        // keeps the lane marked until the last spike at 1.34, and its cancelOnStun
                        // is cleared like the spikes'.
                        Telegraph.Rect(o, d, 11.6f, 1.9f, 1.35f, TgColor, null, this).cancelOnStun = false;
                        // Seven points at 1.5, 3.0 … 10.5 along d, with timings from 0.92 to 1.34.
                        // The spikes therefore rise outward from the horror one after another.
                        for (int i = 1; i <= 7; i++)
                        {
                            Vector3 c = o + d * (i * 1.5f);
                            // The circles have radius 0.01 and serve as timed callbacks at each
                            // point. The hit test inside uses radius 0.95 around the same point.
                            var teln = Telegraph.Circle(c, 0.01f, 0.85f + i * 0.07f, TgColor, () =>
                            {
                                RiseSpike.Spawn(c, Art.Mat("wood", Art.Hex("5a4030"), null, 0.05f), 1.6f, 1.1f);
                                Fx.Dust(c, 6, 3f, Game.CurrentMapDust);
                                foreach (var u in HostilesIn(c, 0.95f))
                                {
                                    DealDamage(u, dmg * 0.75f, u.Pos - c + Vector3.up, 2f);
                                    // Mathf.Max keeps a longer root already running on the target
                                    // instead of cutting it to 0.9. The same pattern is used for
                                    // rootT, slowT, empowerT and the other timers below.
                                    u.rootT = Mathf.Max(u.rootT, 0.9f);
                                }
                            }, this);
                            teln.cancelOnStun = false;
                        }
                        return true;
                    }
                    break;
                case EnemyKind.LanternAngler:
                    if (dist < 6f)
                    {
                        // The pulse is centred on the angler's cast-time position with radius 4.6.
                        // It can only start when the target is within 6, so a target that stays
                        // out of the 4.6 ring during the 0.8 windup avoids it.
                        specialAtkCd = Random.Range(8f, 10f); st = S.Windup; t = 0;
                        Vector3 o = Pos;
                        tg = Telegraph.Circle(o, 4.6f, 0.8f, TgColor, () =>
                        {
                            ImpactFlash.Spawn(o + Vector3.up * 1.5f, Art.Hex("e0fff8"), 4f, 0.25f, true);
                            // The slow lasts at least 2 at a strength of at least 0.5. Both fields
                            // use Max, so an existing stronger or longer slow is kept.
                            foreach (var u in HostilesIn(o, 4.6f)) { DealDamage(u, dmg * 0.9f, u.Pos - o, 3f); u.slowT = Mathf.Max(u.slowT, 2f); u.slowAmt = Mathf.Max(u.slowAmt, 0.5f); }
                            st = S.Recover; t = 0;
                        }, this);
                        return true;
                    }
                    break;
                case EnemyKind.ThunderHarpy:
                    if (dist > 4f && dist < RmWideAfter)
                    {
                        specialAtkCd = Random.Range(6f, 8f); st = S.Windup; t = 0f; lockDir = dirToT.normalized;
                        // len overshoots the target by 2.5. Example: dist 8 gives a 10.5-long
                        // lane, so a target that steps back a little along the line is still
                        // covered.
                        Vector3 o = Pos, d = lockDir; float len = dist + 2.5f;
                        tg = Telegraph.Rect(o, d, len, 2.2f, 0.75f, Art.Hex("8fd8ff"), () =>
                        {
                            // The callback leaves st at S.Windup and only starts Dash with the
                            // cast-time origin, direction and length, and dmg × 1.3 as damage.
                            StartCoroutine(Dash(o, d, len, 0.65f, dmg * 1.3f, 6f, true));
                        }, this);
                        tg.cancelOnStun = false; // can't stop a dive
                        return true;
                    }
                    break;
                case EnemyKind.StormGolem:
                    if (dist < 5.5f)
                    {
                        specialAtkCd = Random.Range(6f, 8f); st = S.Windup; t = 0f;
                        Vector3 o = Pos;
                        // slamR feeds both the telegraph and the HostilesIn radius, so a rare's 5
                        // against 3.8 widens both the warning and the hit.
                        float slamR = rare ? 5f : 3.8f; // rares slam wider
                        if (hr) hr.Play(Pose.Overhead, 1.0f);
                        tg = Telegraph.Circle(o, slamR, 0.95f, rare ? Telegraph.RareColor : Art.Hex("8fd8ff"), () =>
                        {
                            for (int i = 0; i < 4; i++)
                            {
                                // Four bolt points, one per quarter turn (0, 90, 180, 270 degrees)
                                // each jittered by up to 20 degrees. Their distance from the
                                // centre is random between TallyWalk and slamR − VesselLungeTime.
                                Vector3 s = o + Quaternion.Euler(0, i * 90 + Random.Range(-20f, 20f), 0) * Vector3.forward * Random.Range(TallyWalk, slamR - VesselLungeTime);
                                Bolt.Spawn(s + Vector3.up * 16f, s, SquashDur, 0.25f);
                            }
                            ImpactFlash.Spawn(o + Vector3.up * 1f, Art.Hex("8fd8ff"), 3f, VesselLungeTime, true);
                            Fx.Ring(o, Art.Hex("e0f4ff"), 0.5f, 26, 9f, true, 0.12f);
                            foreach (var u in HostilesIn(o, slamR)) DealDamage(u, dmg * 1.3f, u.Pos - o, 6f, 0.5f);
                            Snd("boom", 0.7f); Snd("crit", 0.5f);
                            // Player.I is tested with Unity's object truth check before use. The
                            // camera shakes only when the player is within 14 of the slam centre.
                            if (Player.I && (Player.I.Pos - o).magnitude < 14f) PixelCamera.Shake(VesselBlowTime);
                            st = S.Recover; t = 0;
                        }, this);
                        return true;
                    }
                    break;
                case EnemyKind.GaleHound:
                    if (dist > 4.5f && dist < 11f)
                    {
                        specialAtkCd = Random.Range(5f, 7f); st = S.Windup; t = 0f; lockDir = dirToT.normalized;
                        // The lane is dist + 3 long. Example: dist 6 gives 9, so the hound's dash
                        // runs 3 past where the target stood at cast time.
                        Vector3 o = Pos, d = lockDir; float len = dist + 3f;
                        tg = Telegraph.Rect(o, d, len, 1.8f, 0.65f, TgColor, () =>
                        {
                            StartCoroutine(Dash(o, d, len, 0.5f, dmg * 1.1f, 11f, false));
                        }, this);
                        tg.cancelOnStun = false; // can't stop a dive
                        return true;
                    }
                    break;
                case EnemyKind.VoidStalker:
                    if (dist < RmWideAfter && dist > 2.5f)
                    {
                        specialAtkCd = Random.Range(5f, 7f); st = S.Windup; t = 0f;
                        ImpactFlash.Spawn(Pos + Vector3.up, Art.Hex("b04aff"), 1.4f, 0.12f, false);
                        Fx.Magic(Pos + Vector3.up, Art.Hex("b04aff"), 16, 0.6f, 1.5f, 0.10f);
                        // Behind the target means 1.9 opposite its transform.forward, flattened to
                        // y 0. World.Resolve then adjusts that point using the stalker's radius
                        // before it is applied.
                        Vector3 b2 = target.Pos - target.transform.forward * 1.9f; b2.y = 0;
                        // The teleport happens at cast time, before the telegraph. The first flash
                        // and magic burst mark the old spot and the second flash marks the new
                        // one.
                        transform.position = World.Resolve(b2, radius);
                        ImpactFlash.Spawn(Pos + Vector3.up, Art.Hex("ff6aff"), 1.4f, 0.12f, false);
                        Snd("dash", 0.5f);
                        // lockDir is recomputed from the new spot, so the stalker faces the target
                        // from behind. The rotation below flattens it again because target and
                        // stalker can differ in height.
                        lockDir = (target.Pos - Pos).normalized;
                        // o is taken after the teleport, so the strike is centred on the arrival
                        // point, 2 in radius.
                        Vector3 o = Pos;
                        transform.rotation = Quaternion.LookRotation(new Vector3(lockDir.x, 0, lockDir.z));
                        tg = Telegraph.Circle(o, 2f, 0.65f, rare ? Telegraph.RareColor : TgColor, () =>
                        {
                            Fx.Magic(o + Vector3.up, Art.Hex("b04aff"), 14, 0.5f, TallyWalk, 0.1f);
                            foreach (var u in HostilesIn(o, 2f)) DealDamage(u, dmg * 1.25f, u.Pos - o, 4f);
                            st = S.Recover; t = 0;
                        }, this);
                        return true;
                    }
                    break;
                case EnemyKind.EchoPhantom:
                    if (dist < 4.5f)
                    {
                        // This case never sets st. The phantom leaps away at once and leaves a
                        // delayed burst at its old position.
                        specialAtkCd = Random.Range(6f, 8f);
                        Vector3 o = Pos; o.y = 0;
                        // back points from the target to the phantom in the plane. It is the
                        // escape direction, later rotated by up to 50 degrees to either side.
                        Vector3 back = -dirToT.normalized; back.y = 0;
                        // Example: with back = (0,0,1) and a rotation of 30 degrees, the raw
                        // destination is o + (3,0,5.2), six units away. World.Resolve then adjusts
                        // it with the phantom's radius.
                        Vector3 to = World.Resolve(o + Quaternion.Euler(0, Random.Range(-50f, 50f), 0) * back * 6f, radius);
                        Fx.Magic(o + Vector3.up, Art.Hex("b8a0ff"), 14, 0.6f, TallyWalk, 0.1f);
                        ImpactFlash.Spawn(o + Vector3.up, Art.Hex("b8a0ff"), TallyWalk, 0.1f, false);
                        // The move happens before the burst is drawn. o still holds the pre-leap
                        // position, so the burst circle stays where the phantom stood.
                        transform.position = to;
                        Fx.Magic(Pos + Vector3.up, Art.Hex("b8a0ff"), 10, 0.5f, 1f, 0.1f);
                        Snd("magic", 0.4f);
                        // the echo left behind bursts where it stood
                        Telegraph.Circle(o, 2.2f, 0.75f, TgColor, () =>
                        {
                            ImpactFlash.Spawn(o + Vector3.up, Art.Hex("e8e0ff"), 1.8f, 0.12f, false);
                            Fx.Ring(o, Art.Hex("b8a0ff"), 0.3f, 14, 6f, true, 0.1f);
                            // This callback does not touch st, so the phantom does not wait on its
                            // echo.
                            foreach (var u in HostilesIn(o, 2.2f)) DealDamage(u, dmg * TallyWalk, u.Pos - o, 5f);
                            Snd("boom", 0.3f);
                        }, this).cancelOnStun = false;
                        return true;
                    }
                    break;
                case EnemyKind.RiftWeaver:
                    if (dist < 11f)
                    {
                        specialAtkCd = Random.Range(7f, 9f); st = S.Windup; t = 0f;
                        // The circle is centred on the target's current flattened position, with
                        // no lead for velocity as some other casters use.
                        Vector3 c = target.Pos; c.y = 0;
                        if (hr) hr.Play(Pose.Cast, 1.1f);
                        tg = Telegraph.Circle(c, 2.6f, 1.1f, Art.Hex("ff6aff"), () =>
                        {
                            ImpactFlash.Spawn(c + Vector3.up, Art.Hex("ff6aff"), 2.2f, 0.16f, true);
                            Fx.Magic(c + Vector3.up * 0.5f, Art.Hex("ff6aff"), 26, 2.6f, -1.5f, 0.1f);
                            // The direction argument is Pos − u.Pos, pointing from the target
                            // toward the weaver's position at fire time. Hits also root the target
                            // for at least 0.8.
                            foreach (var u in HostilesIn(c, 2.6f)) { DealDamage(u, dmg * 1.1f, Pos - u.Pos, 3f); u.rootT = Mathf.Max(u.rootT, 0.8f); }
                            // Puppet weavers skip the summon and only deal the blast.
                            if (!puppet)
                            {
                                // RemoveAll drops destroyed entries (Unity's false for destroyed
                                // objects) and dead ones, so the count below counts only living
                                // adds.
                                riftAdds.RemoveAll(a => !a || a.dead);
                                // Up to two Shards per cast, with at most three alive. Example:
                                // with two alive after the prune, the second pass of the loop
                                // stops at Count 3, so only one spawns.
                                for (int k = 0; k < 2 && riftAdds.Count < 3; k++)
                                {
                                    // Adds spawn within 2 of the circle centre at level − 3, never
                                    // below 1. Example: a level 2 weaver gives level 1 Shards.
                                    var add = Spawn(EnemyKind.Shard, c + Random.insideUnitSphere * 2f, Mathf.Max(1, level - 3), false, false);
                                    add.Aggro();
                                    riftAdds.Add(add);
                                }
                            }
                            st = S.Recover; t = 0;
                        }, this);
                        return true;
                    }
                    break;
                case EnemyKind.ClockworkSentinel:
                    if (dist < 6f)
                    {
                        specialAtkCd = Random.Range(6f, 8f); st = S.Windup; t = 0f; lockDir = dirToT.normalized;
                        Vector3 o = Pos, d = lockDir;
                        Hud.Float(Pos + Vector3.up * (height + 0.5f), "GEAR SWEEP", Art.Hex("ffd34a"), 0.8f);
                        // The cone is drawn 200 degrees wide. The hit test keeps Vector3.Angle
                        // under 100, half of that width, so it matches what is drawn, including
                        // hostiles slightly behind the sentinel.
                        tg = Telegraph.Cone(o, d, 6f, 200f, 1.05f, Art.Hex("ffd34a"), () =>
                        {
                            SlashFx.Spawn(o, d, 5.5f, 200f, Art.Hex("ffe08a"), 1f, 0.16f, TallyWalk);
                            Fx.Ring(o, Art.Hex("ffd34a"), 0.4f, 22, 7f, true, 0.12f);
                            foreach (var u in HostilesIn(o, 6f)) if (Vector3.Angle(d, u.Pos - o) < 100f) DealDamage(u, dmg * 1.35f, u.Pos - o, 7f);
                            Snd("boom", 0.6f); Snd("hit", 0.6f);
                            if (Player.I && (Player.I.Pos - o).magnitude < 14f) PixelCamera.Shake(0.3f);
                            // ventT is set only when the sweep lands, so cancelling the telegraph
                            // early also skips the vent.
                            ventT = 2.5f; // vents for a while after the sweep
                            Hud.Float(o + Vector3.up * (height + 0.6f), "VENTING - STRIKE NOW!", Art.Hex("fff0b0"), TallyWalk);
                            st = S.Recover; t = 0;
                        }, this);
                        return true;
                    }
                    break;
                case EnemyKind.GildedLancer:
                    if (dist > 4.5f && dist < 13f)
                    {
                        specialAtkCd = Random.Range(6f, 8f); st = S.Windup; t = 0f; lockDir = dirToT.normalized;
                        // len is dist + 3, which makes the charge lane overshoot the target by 3.
                        Vector3 o = Pos, d = lockDir; float len = dist + 3f;
                        tg = Telegraph.Rect(o, d, len, 1.6f, 0.8f, Art.Hex("ffd34a"), () =>
                        {
                            StartCoroutine(Dash(o, d, len, 0.8f, dmg * 1.35f, 9f, false));
                            // Fire fields are placed at len × 1/5 up to len × 4/5. Example: dist 7
                            // gives len 10 and fields at 2, 4, 6 and 8, none at the far end. They
                            // spawn in the same callback that starts Dash, so the whole line
                            // ignites at once.
                            for (int i = 1; i <= 4; i++) // fire left along the charge path
                                GroundField.Spawn(o + d * (len * i / 5f), 0.8f, dmg * VesselBlowTime, 2.5f, Element.Fire, Team.Enemy, this);
                        }, this);
                        tg.cancelOnStun = false; // can't stop a dive
                        return true;
                    }
                    break;
                case EnemyKind.SunPriest:
                    if (dist < 13f && dist > 3f)
                    {
                        specialAtkCd = Random.Range(5f, 7f); st = S.Windup; t = 0f; lockDir = dirToT.normalized;
                        Vector3 o = Pos, d = lockDir;
                        if (hr) hr.Play(Pose.Cast, 0.9f);
                        // The beam is a fixed 14 long regardless of distance. The trigger band, up
                        // to 13, keeps the target inside it.
                        tg = Telegraph.Rect(o, d, 14f, 1f, 0.75f, Art.Hex("ffe08a"), () =>
                        {
                            // Eleven glow points at 1.4 spacing cover 0 to 14 along the beam.
                            for (int i = 0; i <= 10; i++) Fx.Glow(o + d * (i * 1.4f) + Vector3.up * 1f, Art.Hex("fff0b0"), 2, 0.1f, VesselLungeTime, 0.10f, 0.4f);
                            ImpactFlash.Spawn(o + d * 7f + Vector3.up, Art.Hex("ffe08a"), 1.8f, 0.12f, false);
                            // HostilesIn(o, 14) is a coarse circle; the projection test below
                            // keeps only units on the beam.
                            foreach (var u in HostilesIn(o, 14f))
                            {
                                // s is the distance along the beam; r − d·s is the sideways
                                // offset. Example: a unit at r = (0.3,0,5) with d = (0,0,1) gives
                                // s 5 and offset 0.3, a hit when 0.3 < 0.5 + its radius.
                                Vector3 r = u.Pos - o; r.y = 0; float s = Vector3.Dot(r, d);
                                // The direction argument is d, so every hit pushes along the beam,
                                // not away from the origin. Burn uses the same keep-the-larger
                                // rule as bleed above.
                                if (s > 0 && s < 14f && (r - d * s).magnitude < 0.5f + u.radius) { DealDamage(u, dmg * 1.3f, d, 3f); u.burnT = 3f; u.burnDps = Mathf.Max(u.burnDps, dmg * 0.12f); }
                            }
                            Snd("magic", 0.6f); st = S.Recover; t = 0;
                        }, this);
                        return true;
                    }
                    break;
                case EnemyKind.OniWarden:
                    if (dist < 7f)
                    {
                        // Enraged wardens cool down 30% faster. Example: a roll of 7 becomes 4.9.
                        specialAtkCd = Random.Range(6f, 8f) * (enraged ? 0.7f : 1f); st = S.Windup; t = 0f; lockDir = dirToT.normalized;
                        Vector3 o = Pos, d = lockDir;
                        if (hr) hr.Play(Pose.Overhead, 1.0f);
                        for (int k = 0; k < 3; k++)
                        {
                            // Three stomps at 2.2, 4.4 and 6.6 along d, timed 0.85 + k ×
                            // SquashDur, so they march forward from the warden.
                            Vector3 c = o + d * (2.2f + k * 2.2f); int kk = k;
                            var telw = Telegraph.Circle(c, 1.7f, 0.85f + k * SquashDur, TgColor, () =>
                            {
                                ImpactFlash.Spawn(c + Vector3.up * 0.4f, Art.Hex("ff8a5a"), 1.6f, 0.12f, false);
                                Fx.Dust(c, 12, 4f, Game.CurrentMapDust);
                                Fx.Ring(c, Art.Hex("ffd0b0"), 0.4f, 18, 6f, false, 0.12f);
                                // u.Pos − c + up tilts the direction argument upward from each
                                // stomp centre.
                                foreach (var u in HostilesIn(c, 1.7f)) DealDamage(u, dmg * 1.15f, u.Pos - c + Vector3.up, 5f, 0.3f);
                                Snd("boom", 0.5f);
                                // The shake uses each stomp's own centre and RmWideAfter as the
                                // range, unlike the fixed 14 used elsewhere.
                                if (Player.I && (Player.I.Pos - c).magnitude < RmWideAfter) PixelCamera.Shake(SquashDur);
                                if (kk == 2) { st = S.Recover; t = 0; }
                            }, this);
                            telw.cancelOnStun = false;
                            // tg holds the first stomp, while the third stomp's callback is the
                            // one that ends the windup.
                            if (k == 0) tg = telw;
                        }
                        return true;
                    }
                    break;
                case EnemyKind.FoxSpirit:
                    if (dist > 3f && dist < RmWideAfter)
                    {
                        specialAtkCd = Random.Range(5f, 7f); st = S.Windup; t = 0f;
                        for (int k = 0; k < 3; k++)
                        {
                            // Lead times are 0.45, 0.70 and 0.95 of the target's velocity. The
                            // jitter runs from −1.2 to TallyWalk on each axis.
                            Vector3 c = target.Pos + target.vel * (0.45f + k * 0.25f) + new Vector3(Random.Range(-1.2f, TallyWalk), 0, Random.Range(-1.2f, TallyWalk)); c.y = 0;
                            int kk = k;
                            var telfx = Telegraph.Circle(c, 1.5f, 0.75f + k * 0.18f, Art.Hex("ffb04a"), () =>
                            {
                                Fx.Fire(c, 14, TallyWalk, 2f, VesselLungeTime);
                                ImpactFlash.Spawn(c + Vector3.up * 0.5f, Art.Hex("ffb04a"), 1.4f, 0.10f, false);
                                // Each fireball applies burn at dmg × 0.12 per second for 3.
                                // Overlapping blasts only refresh the timer, with the rate taken
                                // by Max.
                                foreach (var u in HostilesIn(c, 1.5f)) { DealDamage(u, dmg * 0.9f, u.Pos - c, 3f); u.burnT = 3f; u.burnDps = Mathf.Max(u.burnDps, dmg * 0.12f); }
                                Snd("fire", VesselBlowTime);
                                if (kk == 2) { st = S.Recover; t = 0; }
                            }, this);
                            telfx.cancelOnStun = false;
                            if (k == 0) tg = telfx;
                        }
                        return true;
                    }
                    break;
                case EnemyKind.InkShade:
                    if (dist < RmWideAfter && dist > 2.5f)
                    {
                        specialAtkCd = Random.Range(6f, 8f); st = S.Windup; t = 0f;
                        Fx.Smoke(Pos + Vector3.up, 14, 0.8f, new Color(0.05f, 0.05f, 0.08f, 0.85f));
                        // Same behind-the-target blink as VoidStalker, with smoke at the departure
                        // point and at the arrival point.
                        Vector3 b2 = target.Pos - target.transform.forward * 1.9f; b2.y = 0;
                        transform.position = World.Resolve(b2, radius);
                        Fx.Smoke(Pos + Vector3.up, 14, 0.8f, new Color(0.05f, 0.05f, 0.08f, 0.85f));
                        // poolAt and o are both read after the teleport, so the poison pool and
                        // the slash centre share the arrival point.
                        Vector3 poolAt = Pos; // the ink pools where it reappears
                        Snd("dash", 0.5f);
                        lockDir = (target.Pos - Pos).normalized;
                        Vector3 o = Pos; transform.rotation = Quaternion.LookRotation(new Vector3(lockDir.x, 0, lockDir.z));
                        tg = Telegraph.Circle(o, 2f, 0.7f, rare ? Telegraph.RareColor : TgColor, () =>
                        {
                            SlashFx.Spawn(o, lockDir, 1.6f, 160f, Art.Hex("8a8ab0"), 1f, 0.12f, 1f);
                            // The pool lasts 4 with radius 1.9 and dmg × 0.15 as its damage value.
                            // slow is set on the returned field to 0.4.
                            GroundField.Spawn(poolAt, 1.9f, dmg * 0.15f, 4f, Element.Poison, Team.Enemy, this).slow = 0.4f;
                            foreach (var u in HostilesIn(o, 2f)) DealDamage(u, dmg * 1.25f, u.Pos - o, 4f);
                            st = S.Recover; t = 0;
                        }, this);
                        return true;
                    }
                    break;
                case EnemyKind.MirrorMonk:
                    // The stanceT ≤ 0 check prevents a new stance while one is running. stanceT is
                    // set to 2.2, matching the telegraph timing, so it lasts as long as the circle
                    // is shown.
                    if (dist < 6f && stanceT <= 0f)
                    {
                        specialAtkCd = Random.Range(7f, 9f); st = S.Windup; t = 0; stanceT = 2.2f;
                        Hud.Float(Pos + Vector3.up * (height + 0.5f), "PARRY STANCE - WAIT!", Color.white, 1.0f);
                        Snd("magic", 0.45f);
                        // The circle's centre is the monk's position at cast time. The Hud text
                        // inside the callback reads Pos again when it fires.
                        tg = Telegraph.Circle(Pos, 1.8f, 2.2f, new Color(1, 1, 1, VesselBlowTime), () =>
                        {
                            // The stance ends when the callback fires, and openT gives 1.6 of the
                            // window announced as OPEN.
                            stanceT = 0; openT = 1.6f;
                            Hud.Float(Pos + Vector3.up * (height + 0.5f), "OPEN!", Art.Hex("ffd34a"), 0.9f);
                            st = S.Recover; t = 0;
                        }, this);
                        return true;
                    }
                    break;
                case EnemyKind.SeraphKnight:
                    if (dist > 3f && dist < 14f)
                    {
                        // Rare knights cool down 30% faster. c leads the target by 0.4 of its
                        // velocity, flattened to the ground.
                        specialAtkCd = Random.Range(6.5f, 8.5f) * (rare ? 0.7f : 1f); st = S.Windup; t = 0f;
                        Vector3 c = target.Pos + target.vel * 0.4f; c.y = 0;
                        Hud.Float(Pos + Vector3.up * (height + 0.5f), "JUDGMENT", Art.Hex("ffe08a"), 0.8f);
                        Fx.Glow(Pos + Vector3.up, Art.Hex("fff4d0"), 14, 0.5f, 6f, 0.12f, 0.6f);
                        // spin is random in [0, 90). The four beams are 90 apart, so this covers
                        // every orientation of the cross.
                        float spin = Random.value * 90f;
                        tg = Telegraph.Circle(c, 2.4f, 1.1f, TgColor, () =>
                        {
                            // The knight moves to the landing point only when the circle fires.
                            // Until then it stays where it cast.
                            transform.position = World.Resolve(c, radius);
                            ImpactFlash.Spawn(c + Vector3.up, Art.Hex("fff4d0"), 2.8f, 0.14f, true);
                            foreach (var u in HostilesIn(c, 2.4f)) DealDamage(u, dmg * 1.25f, u.Pos - c + Vector3.up, 6f, 0.3f);
                            Snd("magic", 0.7f); Snd("boom", 0.5f);
                            st = S.Recover; t = 0;
                        }, this);
                        tg.cancelOnStun = false;
                        // four beams cross out from the landing point
                        for (int k = 0; k < 4; k++)
                        {
                            // d is declared inside the loop, so each beam callback keeps its own
                            // direction. Example: spin 20 gives beams at 20, 110, 200 and 290
                            // degrees.
                            Vector3 d = Quaternion.Euler(0, spin + k * 90f, 0) * Vector3.forward;
                            // Beams use timing 1.5 against the circle's 1.1, so they land 0.4
                            // after the knight arrives, reaching 8 out from c.
                            Telegraph.Rect(c, d, 8f, 1.1f, 1.5f, Art.Hex("ffe08a"), () =>
                            {
                                for (int i = 1; i <= 8; i++) Fx.Glow(c + d * (float)i + Vector3.up * 0.8f, Art.Hex("fff4d0"), 2, 0.08f, 0.3f, 0.12f, VesselBlowTime);
                                foreach (var u in HostilesIn(c, 8f))
                                {
                                    Vector3 r = u.Pos - c; r.y = 0; float s = Vector3.Dot(r, d);
                                    // Same projection test as the sun beam, with a half-width of
                                    // EmergeDur plus the unit's radius.
                                    if (s > 0 && s < 8f && (r - d * s).magnitude < EmergeDur + u.radius) DealDamage(u, dmg * 0.9f, d, 4f);
                                }
                            }, this).cancelOnStun = false;
                        }
                        return true;
                    }
                    break;
                case EnemyKind.HaloSentinel:
                    if (dist < 9f)
                    {
                        specialAtkCd = Random.Range(6.5f, 8.5f); st = S.Windup; t = 0f;
                        Hud.Float(Pos + Vector3.up * (height + 0.5f), "HALO WAVE", Art.Hex("ffe08a"), 0.8f);
                        Vector3 o = Pos;
                        for (int ring = 0; ring < 3; ring++)
                        {
                            // The rings have radii 2.5, 5.1 and 7.7 and 8, 13 and 18 circles, 39
                            // in all. A circle of radius 1.3 on ring 0 is about 1.96 from its
                            // neighbour, so adjacent circles overlap.
                            float rr = 2.5f + ring * 2.6f;
                            int n = 8 + ring * 5;
                            for (int j = 0; j < n; j++)
                            {
                                // ring × 0.5 shifts each ring by half a step. Example: ring 1, j =
                                // 0 gives 0.5 / 13 of a turn, about 13.8 degrees, so its circles
                                // fall between those of the ring inside.
                                float ang = (j + ring * 0.5f) / n * Mathf.PI * 2f;
                                Vector3 c = o + new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * rr;
                                // first and rk are copied per iteration for the closures. Within a
                                // ring all circles share one timing, so one sound per ring plays
                                // from its first circle.
                                bool first = j == 0; int rk = ring;
                                var telh = Telegraph.Circle(c, 1.3f, 0.9f + ring * VesselBlowTime, TgColor, () =>
                                {
                                    Fx.Glow(c + Vector3.up * 0.5f, Art.Hex("fff4d0"), 2, VesselLungeTime, 1.5f, 0.12f, 0.4f);
                                    // The direction argument is u.Pos − o, pointing away from the
                                    // sentinel itself rather than from the circle, so every hit
                                    // pushes outward.
                                    foreach (var u in HostilesIn(c, 1.3f)) DealDamage(u, dmg * 0.75f, u.Pos - o, 4f);
                                    if (first)
                                    {
                                        Snd("magic", 0.4f);
                                        // Only ring 2, the outermost and latest, ends the windup.
                                        if (rk == 2) { st = S.Recover; t = 0; }
                                    }
                                }, this);
                                telh.cancelOnStun = false;
                                if (ring == 0 && j == 0) tg = telh;
                            }
                        }
                        return true;
                    }
                    break;
                case EnemyKind.Oracle:
                    if (dist < 14f)
                    {
                        specialAtkCd = Random.Range(7f, 9f); st = S.Windup; t = 0f;
                        // Oracle sets the windup and a floating label, then leaves the rest of the
                        // attack to Prophecy with the current target.
                        if (hr) hr.Play(Pose.Cast, TallyWalk);
                        Hud.Float(Pos + Vector3.up * (height + 0.5f), "PROPHECY", Art.Hex("b8a8ff"), 0.8f);
                        StartCoroutine(Prophecy(target));
                        return true;
                    }
                    break;
                case EnemyKind.DrakeRider:
                    if (dist > 3.5f && dist < 14f)
                    {
                        specialAtkCd = Random.Range(6.5f, 8.5f); st = S.Windup; t = 0f;
                        Hud.Float(Pos + Vector3.up * (height + 0.5f), "RIDE THEM DOWN", Art.Hex("ffb04a"), 0.8f);
                        // DrakeRider and SteppeLancer both run LancerCharges. They differ in
                        // trigger range, cooldown and label only.
                        StartCoroutine(LancerCharges(target));
                        return true;
                    }
                    break;
                case EnemyKind.Scalebreaker:
                    if (dist < 6f)
                    {
                        specialAtkCd = Random.Range(6f, 8f); st = S.Windup; t = 0f;
                        Hud.Float(Pos + Vector3.up * (height + 0.5f), "TAIL SWEEP", Art.Hex("ffb04a"), 0.8f);
                        Vector3 o = Pos;
                        // The sweep is a 5.2 ring around the scalebreaker's cast-time position,
                        // drawn as a full circle.
                        tg = Telegraph.Circle(o, 5.2f, 1f, TgColor, () =>
                        {
                            Fx.Ring(o, Art.Hex("e8d0a0"), 1f, 30, 9f, false, 0.14f);
                            Fx.Dust(o, 20, 6f, Game.CurrentMapDust);
                            // inner is measured from the centre. A hostile is hit only when its
                            // centre is further than inner plus its own radius. Example: radius
                            // 1.2 gives inner 2.1, so a unit of radius 0.5 must be beyond 2.6.
                            float inner = radius + 0.9f; // hugging its body is safe
                            foreach (var u in HostilesIn(o, 5.2f))
                            {
                                Vector3 r = u.Pos - o; r.y = 0;
                                // Cross(up, r̂) is r̂ turned a quarter turn in the plane; adding
                                // r̂ points the hit 45 degrees between sideways and outward.
                                // Example: r̂ = (1,0,0) gives (1,0,−1).
                                if (r.magnitude > inner + u.radius) DealDamage(u, dmg * 1.3f, Vector3.Cross(Vector3.up, r.normalized) + r.normalized, 9f, 0.4f);
                            }
                            Snd("boom", 0.7f);
                            if (Player.I && (Player.I.Pos - o).magnitude < 14f) PixelCamera.Shake(0.25f);
                            st = S.Recover; t = 0;
                        }, this);
                        tg.cancelOnStun = false;
                        return true;
                    }
                    break;
                case EnemyKind.EmberWhelp:
                    if (dist < 7f)
                    {
                        specialAtkCd = Random.Range(4f, 6f); st = S.Windup; t = 0f; lockDir = dirToT.normalized;
                        Vector3 o = Pos, d = lockDir;
                        // The cone is 45 degrees wide, and the hit test uses half of that, 22.5.
                        tg = Telegraph.Cone(o, d, 5f, 45f, 0.6f, TgColor, () =>
                        {
                            Fx.FireSpray(o + Vector3.up * 0.6f, d, 12, 9f, 0.25f, VesselLungeTime);
                            foreach (var u in HostilesIn(o, 5f)) if (Vector3.Angle(d, u.Pos - o) < 22.5f)
                            {
                                DealDamage(u, dmg * 0.9f, d, 2f);
                                // The burn here is a bit weaker than other fire sources, at dmg ×
                                // 0.1 per second for 3.
                                u.burnT = 3f; u.burnDps = Mathf.Max(u.burnDps, dmg * 0.1f);
                            }
                            Snd("fire", 0.3f); st = S.Recover; t = 0;
                        }, this);
                        return true;
                    }
                    break;
                case EnemyKind.WyrmCultist:
                    // The trigger depends on an ally being within 10, not on the target's
                    // distance. Puppets never cast it.
                    if (!puppet && NearestAlly(10f))
                    {
                        specialAtkCd = Random.Range(8f, 10f); st = S.Windup; t = 0f;
                        if (hr) hr.Play(Pose.Cast, 1.0f);
                        Hud.Float(Pos + Vector3.up * (height + 0.5f), "DRAGON FERVOR", Art.Hex("ff7a2a"), 0.8f);
                        Vector3 o = Pos;
                        tg = Telegraph.Circle(o, 10f, 0.9f, new Color(1f, 0.45f, 0.15f, SquashDur), () =>
                        {
                            // Loops over Active and buffs every living enemy other than this one
                            // within 10. The sqrMagnitude test against 100 avoids a square root
                            // and matches the circle radius.
                            foreach (var e in Active)
                                if (e && !e.dead && e != this && (e.Pos - o).sqrMagnitude < 100f)
                                {
                                    // empowerT and howlT are raised to at least 6, so a longer
                                    // buff already running is kept.
                                    e.empowerT = Mathf.Max(e.empowerT, 6f);
                                    e.howlT = Mathf.Max(e.howlT, 6f);
                                    Fx.Fire(e.Pos + Vector3.up * e.height, 6, 0.3f, TallyWalk, 0.1f);
                                }
                            Hud.Tip("fervor", "DRAGON FERVOR", "Wyrm Cultists drive the monsters around them into a frenzy (+30% damage, faster). Kill the cultist first.");
                            Snd("roar", 0.5f); st = S.Recover; t = 0;
                        }, this);
                        return true;
                    }
                    break;
                case EnemyKind.ForgeGolem:
                    if (dist < 10f)
                    {
                        specialAtkCd = Random.Range(6f, 8f); st = S.Windup; t = 0f; lockDir = dirToT.normalized;
                        Vector3 o = Pos, d = lockDir;
                        Hud.Float(Pos + Vector3.up * (height + 0.5f), "MOLTEN WAVE", Art.Hex("ff7a2a"), 0.8f);
                        // The wave lane is RmWideAfter long and 2.2 wide. The hit test below uses
                        // the same length, with a half-width of 1.1 plus the unit's radius.
                        tg = Telegraph.Rect(o, d, RmWideAfter, 2.2f, 1f, TgColor, () =>
                        {
                            // Fire sprays at 1, 3, 5, 7, 9 and 11 along d.
                            for (int i = 1; i <= 12; i += 2) Fx.FireSpray(o + d * (float)i, Vector3.up, 4, 5f, VesselLungeTime, VesselLungeTime);
                            foreach (var u in HostilesIn(o, RmWideAfter))
                            {
                                Vector3 r = u.Pos - o; r.y = 0; float s = Vector3.Dot(r, d);
                                if (s > 0 && s < RmWideAfter && (r - d * s).magnitude < 1.1f + u.radius) DealDamage(u, dmg * TallyWalk, d, 6f);
                            }
                            // Fire fields land at 2, 5, 8 and 11 along d, each with radius 1 for
                            // 3.5.
                            for (int i = 2; i <= 11; i += 3) GroundField.Spawn(o + d * (float)i, 1f, dmg * 0.25f, 3.5f, Element.Fire, Team.Enemy, this);
                            Snd("boom", 0.6f);
                            if (Player.I && (Player.I.Pos - o).magnitude < 14f) PixelCamera.Shake(SquashDur);
                            st = S.Recover; t = 0;
                        }, this);
                        tg.cancelOnStun = false;
                        return true;
                    }
                    break;
                case EnemyKind.HammerWarden:
                    if (dist > 3f && dist < 13f)
                    {
                        specialAtkCd = Random.Range(6f, 8f) * (rare ? 0.7f : 1f); st = S.Windup; t = 0f;
                        Hud.Float(Pos + Vector3.up * (height + 0.5f), "LEAPING SMASH", Art.Hex("ffb04a"), 0.8f);
                        // Rare wardens get three leaps instead of two and a 30% shorter cooldown
                        // from the roll above.
                        StartCoroutine(HammerLeaps(target, rare ? 3 : 2));
                        return true;
                    }
                    break;
                case EnemyKind.CinderDrake:
                    if (dist < 9f)
                    {
                        specialAtkCd = Random.Range(6f, 8f); st = S.Windup; t = 0f; lockDir = dirToT.normalized;
                        Vector3 o = Pos, d = lockDir;
                        tg = Telegraph.Cone(o, d, 7.5f, 60f, 0.9f, TgColor, () =>
                        {
                            // The cone is 60 degrees wide and 7.5 deep. Hits are limited to angle
                            // RmSeen from d.
                            Fx.FireSpray(o + Vector3.up, d, 30, RmWideAfter, VesselBlowTime, 0.3f);
                            foreach (var u in HostilesIn(o, 7.5f)) if (Vector3.Angle(d, u.Pos - o) < RmSeen)
                            {
                                DealDamage(u, dmg * 1.15f, u.Pos - o, 4f);
                                u.burnT = 4f; u.burnDps = Mathf.Max(u.burnDps, dmg * 0.14f);
                            }
                            for (int k = 0; k < 3; k++)
                                GroundField.Spawn(o + Quaternion.Euler(0, -15f + k * 15f, 0) * d * 5f, 1.1f, dmg * 0.25f, 3.5f, Element.Fire, Team.Enemy, this);
                            Snd("fire", 0.7f); st = S.Recover; t = 0;
                        }, this);
                        return true;
                    }
                    break;
                case EnemyKind.SlagPriest:
                    // Like WyrmCultist, this needs a nearby ally, within 9, not a target in range.
                    if (!puppet && NearestAlly(9f))
                    {
                        specialAtkCd = Random.Range(8f, 10f); st = S.Windup; t = 0f;
                        if (hr) hr.Play(Pose.Cast, 1.0f);
                        Hud.Float(Pos + Vector3.up * (height + 0.5f), "MOLTEN AEGIS", Art.Hex("ff7a2a"), 0.8f);
                        Vector3 o = Pos;
                        tg = Telegraph.Circle(o, 9f, 0.9f, new Color(1f, 0.5f, VesselLungeTime, 0.25f), () =>
                        {
                            foreach (var e in Active)
                                if (e && !e.dead && e != this && (e.Pos - o).sqrMagnitude < 81f)
                                {
                                    e.wardT = Mathf.Max(e.wardT, 5f);
                                    Fx.Fire(e.Pos + Vector3.up * e.height * 0.6f, 6, 0.4f, 1f, 0.1f);
                                }
                            Hud.Tip("aegis", "MOLTEN AEGIS", "Slag Priests plate the monsters around them in slag (-45% damage taken). Kill the priest first.");
                            Snd("fire", 0.5f); st = S.Recover; t = 0;
                        }, this);
                        return true;
                    }
                    break;
                case EnemyKind.ChronoSentry:
                    if (dist < 9f)
                    {
                        specialAtkCd = Random.Range(6f, 8f); st = S.Windup; t = 0f;
                        // The target is led by 0.3 of its velocity; both slams share this one
                        // point.
                        Vector3 c = target.Pos + target.vel * 0.3f; c.y = 0;
                        Hud.Float(Pos + Vector3.up * (height + 0.5f), "TIME LOOP", Art.Hex("ffe08a"), 0.8f);
                        // the slam repeats as an echo in the same spot
                        for (int k = 0; k < 2; k++)
                        {
                            // echo is copied per iteration, so each callback knows whether it is
                            // the first slam or the echo when it fires.
                            bool echo = k == 1;
                            // The first slam uses timing 1 and the echo 2.5, so the echo lands 1.5
                            // later on the same spot.
                            var telc = Telegraph.Circle(c, 2.6f, echo ? 2.5f : 1f, echo ? Art.Hex("8ff3ff") : TgColor, () =>
                            {
                                ImpactFlash.Spawn(c + Vector3.up * 0.5f, echo ? Art.Hex("8ff3ff") : Art.Hex("ffe08a"), 2.2f, 0.12f, false);
                                Fx.Ring(c, echo ? Art.Hex("8ff3ff") : Art.Hex("ffe08a"), 0.5f, 22, 7f, true, 0.12f);
                                Fx.Dust(c, 14, 4f, Game.CurrentMapDust);
                                foreach (var u in HostilesIn(c, 2.6f)) DealDamage(u, dmg * 1.25f, u.Pos - c + Vector3.up, 6f, 0.3f);
                                Snd(echo ? "magic" : "boom", 0.6f);
                                // Only the first slam ends the windup. The echo lands during or
                                // after recovery and leaves st alone.
                                if (!echo) { st = S.Recover; t = 0; }
                            }, this);
                            telc.cancelOnStun = false;
                            if (k == 0) tg = telc;
                        }
                        return true;
                    }
                    break;
                case EnemyKind.EchoBlade:
                    if (dist > 3f && dist < RmWideAfter)
                    {
                        specialAtkCd = Random.Range(5.5f, 7.5f); st = S.Windup; t = 0f; lockDir = dirToT.normalized;
                        // len is dist + 3. The lane, the dash and the afterimage all use it.
                        Vector3 o = Pos, d = lockDir; float len = dist + 3f;
                        tg = Telegraph.Rect(o, d, len, 1.8f, 0.65f, TgColor, () =>
                        {
                            StartCoroutine(Dash(o, d, len, 0.9f, dmg * 1.1f, 6f, false));
                        }, this);
                        tg.cancelOnStun = false;
                        // an afterimage cuts the same line again
                        Telegraph.Rect(o, d, len, 1.4f, 1.7f, Art.Hex("8ff3ff"), () =>
                        {
                            // Nine glow points from o to the end of the lane, spaced len / 8.
                            for (int i = 0; i <= 8; i++) Fx.Glow(o + d * (len * i / 8f) + Vector3.up, Art.Hex("8ff3ff"), 2, 0.1f, VesselLungeTime, 0.12f, VesselBlowTime);
                            // The slash effect is centred halfway along the lane with half its
                            // length.
                            SlashFx.Spawn(o + d * len * 0.5f, d, len * 0.5f, 20f, Art.Hex("8ff3ff"), 1f, 0.12f, TallyWalk);
                            foreach (var u in HostilesIn(o, len))
                            {
                                Vector3 r = u.Pos - o; r.y = 0; float s = Vector3.Dot(r, d);
                                // The afterimage's hit half-width is 0.7 plus the unit's radius,
                                // narrower than the 1.8-wide dash lane.
                                if (s > 0 && s < len && (r - d * s).magnitude < 0.7f + u.radius) DealDamage(u, dmg * 1f, d, 5f);
                            }
                            Snd("dash", 0.5f);
                        }, this).cancelOnStun = false;
                        return true;
                    }
                    break;
                case EnemyKind.HourglassGolem:
                    if (dist < RmWideAfter)
                    {
                        specialAtkCd = Random.Range(7f, 9f); st = S.Windup; t = 0f;
                        Vector3 c = target.Pos; c.y = 0;
                        Hud.Float(Pos + Vector3.up * (height + 0.5f), "SLOW FIELD", Art.Hex("8ff3ff"), 0.8f);
                        // The slow field is centred on the target's cast-time position, flattened,
                        // with radius 3.6.
                        tg = Telegraph.Circle(c, 3.6f, 1f, Art.Hex("8ff3ff"), () =>
                        {
                            Fx.Glow(c + Vector3.up * 3f, Art.Hex("ffe08a"), 20, 2f, -2f, 0.1f, 0.8f);
                            // The field lasts 4 with the same 3.6 radius as the circle. slow is
                            // set to 0.6 on the returned field.
                            GroundField.Spawn(c, 3.6f, dmg * VesselLungeTime, 4f, Element.Arcane, Team.Enemy, this).slow = 0.6f;
                            // The direct hit is weak (dmg × 0.8) and pushes straight up with force
                            // 1.
                            foreach (var u in HostilesIn(c, 3.6f)) DealDamage(u, dmg * 0.8f, Vector3.up, 1f);
                            Snd("magic", 0.5f); st = S.Recover; t = 0;
                        }, this);
                        return true;
                    }
                    break;
                case EnemyKind.SandWraith:
                    // Burrowed wraiths skip this case.
                    if (!burrowed && dist > 3f && dist < RmWideAfter)
                    {
                        specialAtkCd = Random.Range(5.5f, 7.5f); st = S.Windup; t = 0f; lockDir = dirToT.normalized;
                        Vector3 o = Pos, d = lockDir;
                        for (int k = 0; k < 4; k++)
                        {
                            // Four bursts at 2.5, 5.1, 7.7 and 10.3 along d, timed 0.6, 0.76, 0.92
                            // and 1.08.
                            Vector3 c = o + d * (2.5f + k * 2.6f); int kk = k;
                            var telsw = Telegraph.Circle(c, 1.6f, 0.6f + k * 0.16f, TgColor, () =>
                            {
                                Fx.Dust(c, 12, 4f, Game.CurrentMapDust);
                                ImpactFlash.Spawn(c + Vector3.up * 0.4f, Art.Hex("ffe08a"), 1.4f, 0.10f, false);
                                foreach (var u in HostilesIn(c, 1.6f)) DealDamage(u, dmg * 1.0f, u.Pos - c + Vector3.up, 5f, 0.25f);
                                Snd("heavy", VesselBlowTime);
                                // kk == 3 is the fourth and latest burst, the one that ends the
                                // windup.
                                if (kk == 3) { st = S.Recover; t = 0; }
                            }, this);
                            telsw.cancelOnStun = false;
                            if (k == 0) tg = telsw;
                        }
                        return true;
                    }
                    break;
                case EnemyKind.Jester:
                    // Puppets and illusions are excluded, so a decoy can never spawn more decoys.
                    if (!puppet && !illusion && dist < RmWideAfter)
                    {
                        specialAtkCd = Random.Range(8f, 10f); st = S.Windup; t = 0;
                        Hud.Float(Pos + Vector3.up * (height + 0.5f), "CARD TRICK", Art.Hex("ff4a8a"), 0.8f);
                        Fx.Magic(Pos + Vector3.up, Art.Hex("ff4a8a"), 16, 0.6f, 1.5f);
                        // three spots around the target: two get decoys, the real one takes the third
                        List<Vector3> spots = new List<Vector3>();
                        for (int k = 0; k < 3; k++)
                        {
                            // Each spot is k thirds of a turn around the target plus a random
                            // extra of up to VesselLungeTime of a turn. It lies 4 to 6 away and is
                            // resolved with the jester's radius.
                            float ang = (k / 3f + Random.value * VesselLungeTime) * Mathf.PI * 2f;
                            spots.Add(World.Resolve(target.Pos + new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * Random.Range(4f, 6f), radius));
                        }
                        // The int form of Random.Range excludes its upper bound, so real is 0, 1
                        // or 2.
                        int real = Random.Range(0, 3);
                        for (int k = 0; k < 3; k++) if (k != real)
                        {
                            var e = Spawn(EnemyKind.Jester, spots[k], level, false, false);
                            // Decoys have 1 hp, half damage, no XP, an 8 illusionLife and the real
                            // jester's displayName, so the label does not give them away.
                            e.illusion = true; e.illusionLife = 8f; e.maxHp = e.hp = 1f; e.dmg = dmg * 0.5f; e.xpValue = 0; e.displayName = displayName; e.Aggro();
                            Fx.Magic(spots[k] + Vector3.up, Art.Hex("ff4a8a"), 10, 0.5f, TallyWalk);
                        }
                        // The real jester moves to its spot at once. The case sets st to S.Recover
                        // right away because no telegraph is pending.
                        transform.position = spots[real];
                        Fx.Magic(Pos + Vector3.up, Art.Hex("ff4a8a"), 10, 0.5f, TallyWalk);
                        Snd("magic", 0.5f);
                        st = S.Recover; t = 0;
                        return true;
                    }
                    break;
                case EnemyKind.MarionetteKnight:
                    if (dist > 3.5f && dist < 11f)
                    {
                        specialAtkCd = Random.Range(5.5f, 7.5f); st = S.Windup; t = 0f; lockDir = dirToT.normalized;
                        // len is dist + 3. The lunge runs 1.1 with dmg × TallyWalk as damage.
                        Vector3 o = Pos, d = lockDir; float len = dist + 3f;
                        tg = Telegraph.Rect(o, d, len, 2.2f, 0.65f, TgColor, () =>
                        {
                            StartCoroutine(Dash(o, d, len, 1.1f, dmg * TallyWalk, 9f, false));
                        }, this);
                        tg.cancelOnStun = false; // the lunge already commits
                        return true;
                    }
                    break;
                case EnemyKind.BalloonBomber:
                    if (dist < 14f)
                    {
                        specialAtkCd = Random.Range(6f, 8f); st = S.Windup; t = 0;
                        Hud.Float(Pos + Vector3.up * (height + 0.5f), "BOMB RUN", Art.Hex("ff7a2a"), 0.8f);
                        // If the target is almost on top of the bomber (squared distance ≤ 0.01),
                        // fwd falls back to the bomber's own facing so normalizing never gets a
                        // zero vector.
                        Vector3 from = Pos, fwd = target.Pos - from; fwd.y = 0; fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : transform.forward;
                        // tgtDist includes height. The pass length is the target distance plus 5,
                        // so bombs carry past the target.
                        float tgtDist = (target.Pos - from).magnitude, passL = tgtDist + 5f;
                        for (int k = 0; k < 6; k++)
                        {
                            // Uses k + 1 so the first bomb lands a sixth of the way along and the
                            // last at the end. Example: passL 12 gives bombs at 2, 4, 6, 8, 10 and
                            // 12.
                            Vector3 c = from + fwd * (passL * (k + 1) / 6f); c.y = 0; int kk = k;
                            var telb = Telegraph.Circle(c, 1.8f, 0.7f + k * VesselLungeTime, Art.Hex("ff7a2a"), () =>
                            {
                                ImpactFlash.Spawn(c + Vector3.up * 0.5f, Art.Hex("ffb04a"), 1.8f, 0.10f, false);
                                Fx.FireSpray(c, Vector3.up, 12, 7f, 0.25f, 0.25f);
                                Fx.Glow(c + Vector3.up, Random.value < 0.5f ? Art.Hex("ff4a8a") : Art.Hex("ffd34a"), 8, 0.6f, 2f, 0.10f, 0.6f); // fireworks meet a bomb
                                foreach (var u in HostilesIn(c, 1.8f)) DealDamage(u, dmg * 1.05f, u.Pos - c, 5f);
                                Snd("boom", VesselBlowTime);
                                // kk == 5 is the last bomb, which ends the windup.
                                if (kk == 5) { st = S.Recover; t = 0; }
                            }, this);
                            telb.cancelOnStun = false;
                            if (k == 0) tg = telb;
                        }
                        // float along the bombing line
                        StartCoroutine(Drift(from + fwd * passL, 1.9000001f));
                        return true;
                    }
                    break;
                case EnemyKind.Puppeteer:
                    if (dist < RmWideAfter)
                    {
                        specialAtkCd = Random.Range(6f, 8f); st = S.Windup; t = 0f;
                        if (hr) hr.Play(Pose.Cast, 1.0f);
                        // baseD comes from the flattened dirToT, so all three lines lie on the
                        // ground.
                        Vector3 o = Pos, baseD = dirToT.normalized;
                        for (int i = -1; i <= 1; i++)
                        {
                            // Three lines fan out at −22, 0 and +22 degrees from baseD.
                            Vector3 d = Quaternion.Euler(0, i * 22f, 0) * baseD;
                            var telpu = Telegraph.Rect(o, d, 13f, 0.9f, 0.8f, Art.Hex("d86aff"), () =>
                            {
                                for (int k = 0; k <= 12; k += 2) Fx.Glow(o + d * (float)k + Vector3.up * 0.8f, Art.Hex("e8b8ff"), 1, 0.05f, 0.1f, 0.08f, 0.4f);
                                foreach (var u in HostilesIn(o, 13f))
                                {
                                    Vector3 r = u.Pos - o; r.y = 0; float s = Vector3.Dot(r, d);
                                    // A hit needs the unit within 0.45 plus its radius of one of
                                    // the lines. It is rooted for at least 1.1 and pushed along
                                    // that line with force 1.
                                    if (s > 0 && s < 13f && (r - d * s).magnitude < 0.45f + u.radius) { DealDamage(u, dmg * 0.9f, d, 1f); u.rootT = Mathf.Max(u.rootT, 1.1f); }
                                }
                                // Every line's callback sets st to S.Recover. All three share
                                // timing 0.8, so they fire together.
                                Snd("trap", 0.4f); st = S.Recover; t = 0;
                            }, this);
                            // Only the middle line is kept in tg.
                            if (i == 0) tg = telpu;
                        }
                        return true;
                    }
                    break;
                case EnemyKind.VineLasher:
                    if (dist > 3f && dist < 11f)
                    {
                        specialAtkCd = Random.Range(6f, 8f); st = S.Windup; t = 0f; lockDir = dirToT.normalized;
                        // len is fixed at 11, the top of the trigger band, rather than taken from
                        // dist.
                        Vector3 o = Pos, d = lockDir; const float len = 11f;
                        Hud.Float(Pos + Vector3.up * (height + 0.5f), "VINE GRAB", Art.Hex("8aff6a"), 0.8f);
                        tg = Telegraph.Rect(o, d, len, 1.3f, 0.75f, TgColor, () =>
                        {
                            for (int k = 0; k <= 10; k++) Fx.Glow(o + d * (float)k + Vector3.up * 0.6f, Art.Hex("6ac84a"), 2, 0.15f, VesselLungeTime, 0.12f, 0.4f);
                            foreach (var u in HostilesIn(o, len))
                            {
                                Vector3 r = u.Pos - o; r.y = 0; float s = Vector3.Dot(r, d);
                                // Skips units behind the lasher, past 11, or more than 0.65 plus
                                // their radius off the line.
                                if (s < 0 || s > len || (r - d * s).magnitude > 0.65f + u.radius) continue;
                                // The damage call passes force 0, so the pull comes from knockVel
                                // below.
                                DealDamage(u, dmg * 0.8f, -d, 0f);
                                // The pull grows with distance along the vine, capped at 22.
                                // Example: s 5 gives 13; s 9 gives 23.4, capped to 22.
                                u.knockVel += -d * Mathf.Min(22f, s * 2.6f);  // yank to it
                                u.rootT = Mathf.Max(u.rootT, 0.9f);
                                Hud.Float(u.Pos + Vector3.up * 2.2f, "GRABBED!", Art.Hex("8aff6a"), 0.8f);
                            }
                            Snd("trap", 0.6f); st = S.Recover; t = 0;
                        }, this);
                        return true;
                    }
                    break;
                case EnemyKind.SporeStrider:
                    if (dist < 13f)
                    {
                        specialAtkCd = Random.Range(6f, 8f); st = S.Windup; t = 0f;
                        // SporeStrider sets the windup and leaves the leaps to SporeLeaps with the
                        // target.
                        StartCoroutine(SporeLeaps(target));
                        return true;
                    }
                    break;
                case EnemyKind.MantisReaver:
                    if (dist < 9f)
                    {
                        specialAtkCd = Random.Range(6f, 8f); st = S.Windup; t = 0f; lockDir = dirToT.normalized;
                        Vector3 c = target.Pos; c.y = 0;
                        Hud.Float(Pos + Vector3.up * (height + 0.5f), "SCYTHE CROSS", Art.Hex("e8ff6a"), 0.8f);
                        for (int k = 0; k < 2; k++)
                        {
                            // Two lines at +45 and −45 degrees from lockDir cross at c, the
                            // target's flattened position.
                            Vector3 d = Quaternion.Euler(0, k == 0 ? 45f : -45f, 0) * lockDir;
                            // Each line starts 5 before c and runs 10, so c is its midpoint.
                            Vector3 from = c - d * 5f;
                            var would = Telegraph.Rect(from, d, 10f, 1.4f, 0.8f + k * 0.15f, TgColor, () =>
                            {
                                SlashFx.Spawn(c, d, 5f, 40f, Art.Hex("e8ff6a"), 1f, 0.14f, 1.4f);
                                foreach (var u in HostilesIn(c, 5f))
                                {
                                    // The projection is measured from each line's own start point,
                                    // while HostilesIn searches 5 around c.
                                    Vector3 r = u.Pos - from; r.y = 0; float s = Vector3.Dot(r, d);
                                    if (s > 0 && s < 10f && (r - d * s).magnitude < 0.7f + u.radius) { DealDamage(u, dmg * 1.1f, d, 4f); u.bleedT = 3f; u.bleedDps = Mathf.Max(u.bleedDps, dmg * 0.12f); }
                                }
                                Snd("hit", 0.6f);
                            }, this);
                            // The second line (k == 1) is kept in tg. Neither callback changes st.
                            would.cancelOnStun = false;
                            if (k == 1) tg = would;
                        }
                        StartCoroutine(MantisFollowUp(c, 1.15f)); // a scythe crosses back a beat behind the first
                        return true;
                    }
                    break;
                case EnemyKind.BloomMother:
                    if (!puppet && dist < 13f)
                    {
                        specialAtkCd = Random.Range(8f, 10f); st = S.Windup; t = 0f;
                        Hud.Float(Pos + Vector3.up * (height + 0.5f), "SNAP PODS", Art.Hex("ff6ad8"), 0.8f);
                        Vector3 o = Pos;
                        tg = Telegraph.Circle(o, 2.2f, 0.9f, Art.Hex("ff6ad8"), () =>
                        {
                            // Rares plant 5 pods, others 3, capped so that at most 6 living adds
                            // are listed in riftAdds.
                            int n = rare ? 5 : 3; // rares plant more pods
                            riftAdds.RemoveAll(a => !a || a.dead);
                            for (int k = 0; k < n && riftAdds.Count < 6; k++)
                            {
                                var u = Spawn(EnemyKind.Blastcap, o + Random.insideUnitSphere * 2.5f, level, false, false);
                                riftAdds.Add(u);
                                // pods give a quarter of the usual XP
                                u.risen = true; u.displayName = "Snap Pod";
                                // XP is divided by 4 with integer division, never below 1.
                                // Example: 10 gives 2; 3 gives 0, raised to 1.
                                u.xpValue = Mathf.Max(1, u.xpValue / 4);
                                u.Aggro();
                                Fx.Dust(u.Pos, 6, 2f, Game.CurrentMapDust);
                            }
                            Snd("trap", 0.6f); st = S.Recover; t = 0;
                        }, this);
                        return true;
                    }
                    break;
                case EnemyKind.StarHunter:
                    if (dist < RmWideAfter)
                    {
                        specialAtkCd = Random.Range(6f, 8f); st = S.Windup; t = 0f;
                        Hud.Float(Pos + Vector3.up * (height + 0.5f), "STARSTEP x3", Art.Hex("ffe08a"), 0.8f);
                        StartCoroutine(StarSteps(target));
                        return true;
                    }
                    break;
                case EnemyKind.CometWisp:
                    if (dist > 3f && dist < 14f)
                    {
                        specialAtkCd = Random.Range(6f, 8f); st = S.Windup; t = 0f;
                        // wsp is tested first and its cast is set to 1 only when it exists.
                        if (wsp) wsp.cast = 1f;
                        for (int k = 0; k < 6; k++)
                        {
                            // The first meteor (k == 0) lands on the pure lead point. The other
                            // five add up to 3.5 of jitter on each axis. The lead grows by 0.12 of
                            // velocity per meteor from 0.3.
                            Vector3 c = target.Pos + target.vel * (0.3f + k * 0.12f)
                                      + (k == 0 ? Vector3.zero : new Vector3(Random.Range(-3.5f, 3.5f), 0, Random.Range(-3.5f, 3.5f)));
                            c.y = 0; int kk = k;
                            // Meteor.Spawn gets the same 0.9 + 0.14k timing as its circle.
                            Meteor.Spawn(c, 0.9f + k * 0.14f);
                            var telcw = Telegraph.Circle(c, 1.7f, 0.9f + k * 0.14f, Art.Hex("ffb04a"), () =>
                            {
                                ImpactFlash.Spawn(c + Vector3.up * 0.5f, Art.Hex("ffe08a"), 1.7f, 0.10f, false);
                                Fx.Ring(c, Art.Hex("ffe08a"), 0.4f, 14, 6f, true, 0.1f);
                                foreach (var u in HostilesIn(c, 1.7f)) { DealDamage(u, dmg * 1.05f, u.Pos - c, 4f); u.burnT = 3f; u.burnDps = Mathf.Max(u.burnDps, dmg * 0.10f); }
                                Snd("boom", VesselBlowTime);
                                // kk == 5 is the sixth and latest meteor, which ends the windup.
                                if (kk == 5) { st = S.Recover; t = 0; }
                            }, this);
                            telcw.cancelOnStun = false;
                            if (k == 0) tg = telcw;
                        }
                        return true;
                    }
                    break;
                case EnemyKind.AstralSeer:
                    if (dist < RmWideAfter)
                    {
                        specialAtkCd = Random.Range(8f, 10f); st = S.Windup; t = 0f;
                        if (hr) hr.Play(Pose.Cast, TallyWalk);
                        Hud.Float(Pos + Vector3.up * (height + 0.5f), "GRAVITY WELL", Art.Hex("b8a8ff"), 0.9f);
                        Vector3 at = target.Pos; at.y = 0;
                        // The well is placed at the target's flattened cast-time position, and
                        // GravityWell runs the rest.
                        StartCoroutine(GravityWell(at));
                        return true;
                    }
                    break;
                case EnemyKind.ShellbackCrab:
                    if (dist > 3.5f && dist < RmWideAfter)
                    {
                        specialAtkCd = Random.Range(6f, 8f); st = S.Windup; t = 0f; lockDir = dirToT.normalized;
                        // The roll is dist + 4 long but capped at 13. Example: dist 6 gives 10;
                        // dist 11 gives 13.
                        Vector3 o = Pos, d = lockDir; float len = Mathf.Min(dist + 4f, 13f);
                        Hud.Float(Pos + Vector3.up * (height + 0.5f), "SHELL ROLL", Art.Hex("8ff3ff"), 0.8f);
                        tg = Telegraph.Rect(o, d, len, 2.2f, 0.85f, TgColor, () =>
                        {
                            StartCoroutine(Dash(o, d, len, 1.1f, dmg * 1.25f, 10f, false));
                            Fx.Splash(o, 10, 3f);
                        }, this);
                        tg.cancelOnStun = false; // can't stop a rolling shell
                        return true;
                    }
                    break;
                case EnemyKind.Siren:
                    if (dist < 9f)
                    {
                        specialAtkCd = Random.Range(7f, 9f); st = S.Windup; t = 0f;
                        if (hr) hr.Play(Pose.Cast, 1.5f);
                        Hud.Float(Pos + Vector3.up * (height + 0.5f), "SIREN SONG - GET OUT!", Art.Hex("8ff3ff"), 1.1f);
                        Snd("magic", 0.6f);
                        Vector3 o = Pos;
                        // The outer circle (radius 9, timing 1.4) only pulls. Its callback creates
                        // the inner damage circle afterward.
                        tg = Telegraph.Circle(o, 9f, 1.4f, new Color(0.3f, 0.9f, 1f, 0.30f), () =>
                        {
                            // the song drags everyone in before the water erupts
                            foreach (var u in HostilesIn(o, 9f)) { Vector3 away = o - u.Pos; away.y = 0; u.knockVel += away.normalized * Mathf.Min(16f, away.magnitude * 2.2f); }
                            Fx.Ring(o, Art.Hex("8ff3ff"), 9f, 36, -8f, true, 0.12f);
                            // The eruption is radius 2.8 with timing 0.75. Its cancelOnStun is
                            // cleared, while the outer circle keeps its own value.
                            var tsn = Telegraph.Circle(o, 2.8f, 0.75f, TgColor, () =>
                            {
                                Fx.Splash(o, 24, 6f);
                                ImpactFlash.Spawn(o + Vector3.up, Art.Hex("8ff3ff"), 2.4f, 0.14f, true);
                                foreach (var u in HostilesIn(o, 2.8f)) DealDamage(u, dmg * 1.6f, u.Pos - o + Vector3.up, 8f, 0.4f);
                                Snd("boom", 0.6f);
                                st = S.Recover; t = 0;
                            }, this);
                            tsn.cancelOnStun = false;
                            // tg is reassigned to the inner circle when the outer one fires.
                            tg = tsn;
                        }, this);
                        return true;
                    }
                    break;
                case EnemyKind.SandShark:
                    // Burrowed sharks skip this case. The lane overshoots the target by 3, like
                    // the other dashes.
                    if (!burrowed && dist > 4f && dist < RmWideAfter)
                    {
                        specialAtkCd = Random.Range(5f, 7f); st = S.Windup; t = 0f; lockDir = dirToT.normalized;
                        Vector3 o = Pos, d = lockDir; float len = dist + 3f;
                        Fx.Dust(Pos, 10, 3f, Game.CurrentMapDust);
                        tg = Telegraph.Rect(o, d, len, 2f, 0.7f, TgColor, () =>
                        {
                            StartCoroutine(Dash(o, d, len, 1.0f, dmg * 1.3f, 9f, false));
                            Fx.Splash(o + d * len, 14, 4f);
                        }, this);
                        tg.cancelOnStun = false; // can't stop a dive
                        return true;
                    }
                    break;
                case EnemyKind.Corsair:
                    if (dist > 4f && dist < 14f)
                    {
                        // Rare corsairs cool down 40% faster and fire 7 shots instead of 5.
                        specialAtkCd = Random.Range(6f, 8f) * (rare ? 0.6f : 1f); st = S.Windup; t = 0f; lockDir = dirToT.normalized;
                        Vector3 o = Pos, d = lockDir; if (hr) hr.Play(Pose.Cast, TallyWalk);
                        Hud.Float(Pos + Vector3.up * (height + 0.5f), "BROADSIDE!", Art.Hex("ffb04a"), 0.8f);
                        int shots = rare ? 7 : 5;
                        for (int k = 0; k < shots; k++)
                        {
                            // Shots fall at 3 + 2.4k along d: 3, 5.4, 7.8, 10.2 and 12.6, then 15
                            // and 17.4 for rares. Rares also weave sideways by sin(k × 1.3) × 1.5
                            // along Cross(up, d).
                            Vector3 c = o + d * (3f + k * 2.4f) + Vector3.Cross(Vector3.up, d) * (rare ? Mathf.Sin(k * 1.3f) * 1.5f : 0f); int kk = k;
                            var telcp = Telegraph.Circle(c, 1.6f, 0.8f + k * 0.16f, Art.Hex("ff7a2a"), () =>
                            {
                                ImpactFlash.Spawn(c + Vector3.up * 0.5f, Art.Hex("ffb04a"), 1.6f, 0.10f, false);
                                Fx.FireSpray(c, Vector3.up, 10, 6f, 0.25f, 0.25f);
                                Fx.Dust(c, 6, 3f, Game.CurrentMapDust);
                                foreach (var u in HostilesIn(c, 1.6f)) { DealDamage(u, dmg * 1.1f, u.Pos - c, 5f); u.burnT = 3f; u.burnDps = Mathf.Max(u.burnDps, dmg * 0.10f); }
                                Snd("boom", 0.4f);
                                // shots − 1 is the last shot for both counts, so the windup ends
                                // after the final impact.
                                if (kk == shots - 1) { st = S.Recover; t = 0; }
                            }, this);
                            telcp.cancelOnStun = false;
                            if (k == 0) tg = telcp;
                        }
                        return true;
                    }
                    break;
                case EnemyKind.StoneGiant:
                    // Fires only between 5 and 15. Closer targets are left to ordinary attacks.
                    if (dist > 5f && dist < 15f)
                    {
                        specialAtkCd = Random.Range(6f, 8f); st = S.Windup; t = 0f; lockDir = dirToT.normalized;
                        if (hr) hr.Play(Pose.Overhead, 1.3f);
                        // The boulder leads the target by 0.4 of its velocity and is flattened to
                        // the ground.
                        Vector3 c = target.Pos + target.vel * 0.4f; c.y = 0;
                        Hud.Float(Pos + Vector3.up * (height + 0.5f), "BOULDER!", Art.Hex("ffb04a"), 0.8f);
                        tg = Telegraph.Circle(c, 2.3f, 1.3f, TgColor, () =>
                        {
                            ImpactFlash.Spawn(c + Vector3.up * 0.6f, Art.Hex("e8c890"), 2.2f, 0.14f, false);
                            Fx.Dust(c, 22, 5f, Game.CurrentMapDust);
                            Fx.Ring(c, Art.Hex("e8d0a0"), 0.5f, 22, 7f, false, 0.14f);
                            foreach (var u in HostilesIn(c, 2.3f)) DealDamage(u, dmg * TallyWalk, u.Pos - c + Vector3.up, 7f, 0.4f);
                            Snd("boom", 0.7f);
                            if (Player.I && (Player.I.Pos - c).magnitude < 14f) PixelCamera.Shake(0.3f);
                            st = S.Recover; t = 0;
                        }, this);
                        tg.cancelOnStun = false;
                        return true;
                    }
                    break;
                case EnemyKind.SteppeLancer:
                    if (dist > 3.5f && dist < 13f)
                    {
                        specialAtkCd = Random.Range(7f, 9f); st = S.Windup; t = 0f;
                        Hud.Float(Pos + Vector3.up * (height + 0.5f), "RIDE DOWN x3", Art.Hex("ffd34a"), 0.9f);
                        StartCoroutine(LancerCharges(target));
                        return true;
                    }
                    break;
                case EnemyKind.CarrionRoc:
                    if (dist < 13f)
                    {
                        specialAtkCd = Random.Range(6f, 8f); st = S.Windup; t = 0f;
                        Hud.Float(Pos + Vector3.up * (height + 0.5f), "DIVE!", Art.Hex("ffb04a"), 0.8f);
                        StartCoroutine(RocDive(target));
                        return true;
                    }
                    break;
                case EnemyKind.Runeweaver:
                    // Runs only when no ward stone exists or the last one is dead, and never for
                    // puppets.
                    if (!puppet && (!wardStone || wardStone.dead))
                    {
                        // If no ally is within RmWideAfter, the case breaks without touching the
                        // cooldown.
                        Enemy ally = NearestAlly(RmWideAfter);
                        if (ally)
                        {
                            specialAtkCd = Random.Range(8f, 11f); st = S.Windup; t = 0f;
                            if (hr) hr.Play(Pose.Cast, TallyWalk);
                            // The stone goes near the midpoint between the weaver and its ally,
                            // jittered by up to 1.5 on each axis.
                            Vector3 c = Vector3.Lerp(Pos, ally.Pos, 0.5f) + new Vector3(Random.Range(-1.5f, 1.5f), 0, Random.Range(-1.5f, 1.5f)); c.y = 0;
                            tg = Telegraph.Circle(c, 1.4f, 1.1f, Art.Hex("ffb04a"), () =>
                            {
                                // wardStone is assigned only when the circle fires. Its level is
                                // two below the weaver's, at least 1.
                                wardStone = Spawn(EnemyKind.Totem, c, Mathf.Max(1, level - 2), false, false); // weak anchor: set up first
                                // Hp is set to 60% of max, and XP is divided by 3 with integer
                                // division, at least 1.
                                wardStone.maxHp *= 0.6f; wardStone.hp = wardStone.maxHp; wardStone.xpValue = Mathf.Max(1, wardStone.xpValue / 3);
                                wardStone.Aggro();
                                Fx.Dust(c, 14, 3f, Game.CurrentMapDust);
                                ImpactFlash.Spawn(c + Vector3.up * 1f, Art.Hex("ffb04a"), 1.6f, 0.12f, false);
                                Hud.Tip("wardstone", "WARD STONES", "Runeweavers raise rune stones that shield every monster near them. Break the stone, then the pack.");
                                Snd("boom", 0.4f);
                                st = S.Recover; t = 0;
                            }, this);
                            return true;
                        }
                    }
                    break;
                case EnemyKind.GraveKnight:
                    if (dist > 4f && dist < 11f)
                    {
                        specialAtkCd = Random.Range(6f, 8f); st = S.Windup; t = 0f; lockDir = dirToT.normalized;
                        // The rush lane is dist + 3 long and drawn in Telegraph.FrostColor.
                        Vector3 o = Pos, d = lockDir; float len = dist + 3f;
                        Hud.Float(Pos + Vector3.up * (height + 0.5f), "SHIELD RUSH", Art.Hex("8ffff0"), 0.8f);
                        tg = Telegraph.Rect(o, d, len, 1.8f, 0.85f, Telegraph.FrostColor, () =>
                        {
                            StartCoroutine(Dash(o, d, len, 0.75f, dmg * 1.3f, 11f, false));
                            Fx.Frost(o + Vector3.up, 10, 0.8f);
                        }, this);
                        tg.cancelOnStun = false; // can't stop a dive
                        return true;
                    }
                    break;
                case EnemyKind.Banshee:
                    if (dist < 9f)
                    {
                        specialAtkCd = Random.Range(5.5f, 7.5f); st = S.Windup; t = 0f; lockDir = dirToT.normalized;
                        Vector3 o = Pos, d = lockDir;
                        if (hr) hr.Play(Pose.Cast, 1.0f);
                        Hud.Float(Pos + Vector3.up * (height + 0.5f), "WAIL", Art.Hex("bffff8"), 0.8f);
                        tg = Telegraph.Cone(o, d, 8.5f, 70f, 0.95f, Art.Hex("8ffff0"), () =>
                        {
                            // expanding wail: several rings down the cone
                            for (int k = 0; k < 5; k++) Fx.Ring(o + d * (1.5f + k * 1.5f) + Vector3.up * TallyWalk, Art.Hex("bffff8"), VesselLungeTime + k * 0.25f, 10, 4f, false, 0.08f);
                            foreach (var u in HostilesIn(o, 8.5f))
                                if (Vector3.Angle(d, u.Pos - o) < 35f)
                                {
                                    DealDamage(u, dmg * TallyWalk, u.Pos - o, 6f);
                                    // If the old slow has run out, its strength is cleared first
                                    // so Max cannot bring a stale value back. Example: slowAmt 0.7
                                    // with slowT 0 becomes 0, then 0.45; without the reset it
                                    // would stay 0.7.
                                    if (u.slowT <= 0f) u.slowAmt = 0f;
                                    u.slowT = Mathf.Max(u.slowT, 2.2f); u.slowAmt = Mathf.Max(u.slowAmt, 0.45f);
                                }
                            Snd("magic", 0.7f); st = S.Recover; t = 0;
                        }, this);
                        return true;
                    }
                    break;
                case EnemyKind.Soulbinder:
                    // FindFallen returns an index, or a negative value when nothing lies within
                    // 11. It is called again below to get the same index.
                    if (!puppet && raisesLeft > 0 && FindFallen(Pos, 11f) >= 0)
                    {
                        // try a revive: nearest fallen foe within 11
                        int best = FindFallen(Pos, 11f);
                        // The fallen entry is removed at cast time, so no other caster can pick
                        // the same body while this one chants.
                        FallenFoe fallen = Fallen[best]; Fallen.RemoveAt(best);
                        // raisesLeft drops at cast time, whether or not the raise completes.
                        specialAtkCd = Random.Range(5f, 7f); st = S.Windup; t = 0f; raisesLeft--;
                        if (hr) hr.Play(Pose.Cast, 1.8f);
                        Hud.Float(Pos + Vector3.up * (height + 0.5f), "RAISING THE DEAD - STOP IT!", Art.Hex("5ff0e0"), TallyWalk);
                        Snd("magic", 0.6f);
                        Hud.Tip("raisedead", "SOULBINDERS raise the fallen", "Stun or knock back a Soulbinder while it chants, or kill it first - otherwise your kills get back up.");
                        Vector3 at = fallen.pos;
                        tg = Telegraph.Circle(at, 1.3f, 1.8f, Art.Hex("5ff0e0"), () =>
                        {
                            var z = Spawn(fallen.kind, at, fallen.level, false, false);
                            // The displayName is prefixed with "Risen ". The risen foe gets 60%
                            // hp, a third of its XP (at least 1) and a glow.
                            z.risen = true; z.displayName = "Risen " + z.displayName; // smaller reward
                            z.maxHp *= 0.6f; z.hp = z.maxHp; z.xpValue = Mathf.Max(1, z.xpValue / 3);
                            z.SetGlow(new Color(0.1f, 0.9f, 0.85f) * 0.5f);
                            z.Aggro();
                            Fx.Magic(at + Vector3.up * 0.5f, Art.Hex("5ff0e0"), 22, 1.6f, 2.4f, 0.10f);
                            ImpactFlash.Spawn(at + Vector3.up * 1f, Art.Hex("5ff0e0"), 1.8f, 0.14f, false);
                            st = S.Recover; t = 0;
                        }, this);
                        return true;
                    }
                    // Reached when no raise is possible (puppet, no raises left, nothing fallen
                    // nearby) or after a raise test fails.
                    if (dist < 11f)
                    {
                        // nothing to raise: bind the target in cyan chains
                        specialAtkCd = Random.Range(5f, 7f); st = S.Windup; t = 0f; Vector3 c = target.Pos + target.vel * 0.3f; c.y = 0;
                        if (hr) hr.Play(Pose.Cast, 1.0f);
                        tg = Telegraph.Circle(c, 2f, 1.0f, Art.Hex("5ff0e0"), () =>
                        {
                            Fx.Magic(c + Vector3.up * 0.3f, Art.Hex("5ff0e0"), 18, 2f, 2f, 0.10f);
                            // Hits deal plain dmg with force 1 and root for at least 1.0.
                            foreach (var u in HostilesIn(c, 2f)) { DealDamage(u, dmg, u.Pos - c, 1f); u.rootT = Mathf.Max(u.rootT, 1.0f); }
                            Snd("trap", 0.5f); st = S.Recover; t = 0;
                        }, this);
                        return true;
                    }
                    break;
                case EnemyKind.BoneCrawler:
                    // Burrowed crawlers skip this case.
                    if (!burrowed && dist < 5f)
                    {
                        specialAtkCd = Random.Range(6f, 8f); st = S.Windup; t = 0f;
                        Vector3 o = Pos;
                        tg = Telegraph.Circle(o, 3.4f, 0.8f, TgColor, () =>
                        {
                            // Ten dust puffs at 36-degree steps on a circle of radius 2.4 inside
                            // the 3.4 blast.
                            for (int k = 0; k < 10; k++) { float a = k * 36f * Mathf.Deg2Rad; Fx.Dust(o + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 2.4f, 3, 2.4f, new Color(0.9f, 0.88f, 0.8f, 0.9f)); }
                            ImpactFlash.Spawn(o + Vector3.up * 0.5f, Art.Hex("e8e0cc"), 1.8f, 0.12f, false);
                            foreach (var u in HostilesIn(o, 3.4f)) DealDamage(u, dmg * 1.15f, u.Pos - o + Vector3.up, 6f, 0.25f);
                            Snd("boom", 0.45f);
                            st = S.Recover; t = 0;
                        }, this);
                        return true;
                    }
                    break;
                case EnemyKind.ShardHorror:
                    if (dist < 8f)
                    {
                        specialAtkCd = Random.Range(6f, 8f); st = S.Windup; t = 0f; lockDir = dirToT.normalized;
                        Vector3 o = Pos, d = lockDir;
                        if (hr) hr.Play(Pose.Overhead, 1.1f);
                        tg = Telegraph.Cone(o, d, 7.5f, 70f, 1.0f, Art.Hex("c86aff"), () =>
                        {
                            // The material is built when the callback fires, once per cast.
                            Material ice = Art.Mat("ice", Art.Hex("c86aff"), new Color(TallyWalk, 0.4f, 1.8f), 0.7f);
                            for (int k = 0; k < 12; k++)
                                RiseSpike.Spawn(o + Quaternion.Euler(0, Random.Range(-33f, 33f), 0) * d * Random.Range(1.5f, 7f), ice, Random.Range(TallyWalk, 2.4f), TallyWalk);
                            foreach (var u in HostilesIn(o, 7.5f)) if (Vector3.Angle(d, u.Pos - o) < 35f) DealDamage(u, dmg * 1.4f, u.Pos - o, 5f);
                            Snd("ice", 0.7f); Snd("boom", 0.4f);
                            if (Player.I && (Player.I.Pos - o).magnitude < 14f) PixelCamera.Shake(0.3f);
                            st = S.Recover; t = 0;
                        }, this);
                        return true;
                    }
                    break;
            }
            // Reached when the kind has no case here or its conditions failed.
            return false;
        }

    }
}
