/*
 * Runs the day and night behaviour of three enemy kinds, LotusSaint, Vesperwing and Mandragore, as
 * partial methods on Enemy. Per-kind tick and chase methods pick attacks by distance, by the two
 * cooldowns ltCdA and ltCdB, by LtReady and by BeyondToken. Each attack builds a Telegraph whose
 * callback applies Combat hits through LtHit. By day a Vesperwing seeks a dormant saint to perch
 * on, and a Mandragore cycles between buried, popped, fleeing and reburrowing through coroutines
 * guarded by busy. At night a saint watches its pond and alarms nearby night Mandragores when the
 * hero steps in.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public partial class Enemy : Unit
    {

        private void LotusDie(bool credit)
        {
            // The night flag and the effect origin at half body height are read before the husk
            // release and perch reset, so the effects use the state at death.
            bool lt = LtNight;
            var pos = Pos + Vector3.up * height * 0.5f;
            LotusHusks.Release(this);
            // Clears this enemy's own perch target, so a dead Vesperwing holds no saint.
            ltPerchOn = null;
            // Each listed kind has a night branch and a day branch; any other kind uses the
            // default pair.
            switch (kind)
            {
                case EnemyKind.LotusSaint:
                    if (lt)
                    {
                        Fx.Burst(pos + Vector3.up * 0.4f, Art.Hex("5a5266"), 10, 3.2f, 0.11f, 0.7f, 0.9f);
                        Fx.Burst(pos + Vector3.up * 0.9f, Art.Hex("9a3456"), 3, 2.4f, 0.09f, 0.6f, 1f);
                        Fx.Glow(pos, Art.Hex("ffb04a"), 6, radius, 1.6f, 0.08f, 0.9f);
                        ElyTurnFx.Shatter(this, 6);
                        Snd("thud", 0.35f, 0.08f);
                    }
                    else
                    {
                        ElyTurnFx.CrossOfLight(Pos + Vector3.up * 0.2f, 1f);
                        ElyTurnFx.Petals(Pos, radius + 0.4f, 8);
                        Snd("chime", 0.2f, 0.08f);
                    }
                    break;
                case EnemyKind.Vesperwing:
                    if (lt)
                    {
                        Fx.Burst(pos, Art.Hex("3a3044"), 10, 3.0f, 0.1f, 0.7f, 0.2f);
                        Fx.Glow(pos, Art.Hex("ff8a2a"), 5, 0.4f, 1.4f, 0.07f, 0.8f);
                        Snd("thud", 0.3f, 0.08f);
                    }
                    else
                    {
                        Fx.Glow(pos, Art.Hex("e8f4ff"), 8, 0.6f, 0.4f, 0.08f, 0.5f);
                        Snd("hit", 0.25f, 0.08f);
                    }
                    break;
                case EnemyKind.Mandragore:
                    if (lt)
                    {
                        Fx.Smoke(pos, 8, 0.4f, new Color(0.2f, 0.18f, 0.2f, 0.8f));
                        Fx.Glow(pos + Vector3.up * 0.4f, Art.Hex("ff8a2a"), 3, 0.2f, 1.2f, 0.07f, 0.7f);
                        Snd("thud", 0.25f, 0.08f);
                    }
                    else
                    {
                        Fx.Burst(pos, Art.Hex("3a7e5a"), 6, 2f, 0.09f, 0.8f, 0.4f);
                        Snd("hit", 0.2f, 0.08f);
                    }
                    break;
                default:
                    if (lt)
                    {
                        Fx.Burst(pos, Art.Hex("2a2232"), 10, 3.5f, 0.12f, 0.8f, 0.6f);
                        Fx.Burst(pos, Art.Hex("ffb04a"), 4, 2.5f, 0.06f, 0.5f, 0.6f);
                        Snd("thud", 0.3f, 0.08f);
                    }
                    else
                    {
                        Fx.Burst(pos, Art.Hex("24302e"), 8, 3f, 0.13f, 0.9f, 0.5f);
                        Fx.Burst(pos, Art.Hex("f2ead8"), 6, 2.4f, 0.08f, 0.9f, 0.6f);
                        Snd("hit", 0.3f, 0.08f);
                    }
                    break;
            }
        }
        private void LotusEco(float dt)
        {
            // Only a daytime Vesperwing that is not busy looks for a perch.
            if (kind != EnemyKind.Vesperwing || LtNight || busy) return;
            var prince = ltPerchOn;
            // A kept perch is dropped once its saint dies, wakes or turns LtNight.
            if (prince && (prince.dead || !prince.elyDormant || prince.LtNight)) { prince = null; ltPerchOn = null; }
            if (!prince)
            {
                // A new saint must come from ElyEcoNearest with the Day and Calm needs within
                // RmWideAfter, and must still be dormant.
                prince = ElyEcoNearest(EnemyKind.LotusSaint, RmWideAfter, ElyEcoNeed.Day | ElyEcoNeed.Calm);
                if (prince == null || !prince.elyDormant) return;
                // Refuses a saint that another live enemy already perches on, so a newly chosen
                // saint gets one Vesperwing; this check runs only when searching, not for a kept
                // perch.
                foreach (var o in Active)
                    if (o && o != this && !o.dead && o.ltPerchOn == prince) return;
            }
            // The seat lies on the saint's side facing this enemy, 0.6 saint radii out; with saint
            // radius 1.5 and the Vesperwing due east, it is 0.9 east of the saint.
            var perch = prince.Pos + Flat(Pos - prince.Pos) * (prince.radius * 0.6f);
            // ltPerchOn is only set once ElyEcoGo reports true for the seat.
            if (ElyEcoGo(perch, 8f)) ltPerchOn = prince;
        }
        private bool LtInPondPoint(Vector3 p)
        {
            // A zero or negative pond radius means no pond, so every point is outside.
            if (ltPondR <= 0f) return false;
            float dx = p.x - ltPondC.x, dz = p.z - ltPondC.z;
            // Flat circle test on squared distances with height ignored; with ltPondR 4 and an
            // offset of (3, 2) in x and z, 9 + 4 = 13 ≤ 16, so the point is inside.
            return dx * dx + dz * dz <= ltPondR * ltPondR;
        }
        private void SaintTick(bool night)
        {
            var p = Player.I;
            // The hero counts only if present, alive and not a ghost.
            bool heroOk = p && !p.dead && !p.ghost;
            float now = Time.time;
            if (!night)
            {
                if (elyDormant)
                {
                    bool wake = false;
                    if (heroOk)
                    {
                        var dv = p.Pos - ltPondC; dv.y = 0;
                        // The ring is measured from the pond centre, not from the saint, and
                        // waking also needs an open nav line from saint to hero.
                        if (dv.sqrMagnitude < LtSaintRing * LtSaintRing
                            && Nav.LineOpen(Pos, p.Pos, navSize, false, true)) wake = true;
                    }
                    // A pack mate hurt within the last 0.6 s also wakes a dormant saint.
                    if (!wake && LtPackHurt(0.6f)) wake = true;
                    if (wake) LtSaintWake();
                }
                else
                {
                    if (heroOk)
                    {
                        var dv = p.Pos - ltPondC; dv.y = 0;
                        float rr = LtSaintRing + 2f;
                        // While the hero stays within the ring plus 2, the calm clock keeps
                        // restarting.
                        if (dv.sqrMagnitude < rr * rr) ltWakeAt = now;
                    }
                    // The saint calms 8 s after the latest of hurt, fight and wake times; hurt at
                    // 10, fight at 12 and wake at 15 give calm after 23, if not busy.
                    if (now - Mathf.Max(Mathf.Max(lastHurtTime, lastFightT), ltWakeAt) > 8f && !busy)
                    {
                        var hv = Pos - home; hv.y = 0;
                        // 2.25 is 1.5 squared: within 1.5 units of home the saint turns dormant
                        // again, else chase or idle switch to return.
                        if (hv.sqrMagnitude < 2.25f)
                        {
                            elyDormant = true;
                            st = S.Idle;
                        }
                        else if (st == S.Chase || st == S.Idle) st = S.Return;
                    }
                }
                return;
            }
            // During the 5 s alarm window aggroR is RmSeen; otherwise it is 15.
            aggroR = now < ltAlarmUntil ? RmSeen : 15f;
            if (heroOk)
            {
                // Edge-triggered: the alarm fires only on the update the hero enters the pond;
                // staying inside does not repeat it, but leaving and re-entering does.
                bool now2 = LtInPondPoint(p.Pos);
                if (now2 && !ltHeroInPond) SaintPondAlarm(p);
                ltHeroInPond = now2;
            }
        }
        private void LtSaintWake()
        {
            // Ignores a repeat wake, so ltWakeAt only resets on a real wake.
            if (!elyDormant) return;
            elyDormant = false;
            ltWakeAt = Time.time;
            // Aggro is called only from Idle or Return; other states are left as they are.
            if (st == S.Idle || st == S.Return) Aggro();
            Snd("chime", 0.16f, 0.08f);
        }
        private bool LtPackHurt(float secs)
        {
            // No pack means nobody can be hurt.
            if (pack == null) return false;
            float now = Time.time;
            for (int i = 0; i < pack.alive.Count; i++)
            {
                var o = pack.alive[i];
                // Self and dead mates are skipped; with secs 0.6 and now 20.0, a mate hurt at 19.5
                // counts (0.5 < 0.6).
                if (o && o != this && !o.dead && now - o.lastHurtTime < secs) return true;
            }
            return false;
        }
        private void SaintPondAlarm(Player p)
        {
            // SaintTick reads this window to hold aggroR at RmSeen for 5 s.
            ltAlarmUntil = Time.time + 5f;
            aggroR = RmSeen;
            if (st == S.Idle || st == S.Return) Aggro();
            // Mandragores count if within RmWideAfter beyond the pond edge, measured flat from the
            // pond centre.
            float ring = RmWideAfter + ltPondR;
            foreach (var o in Active)
            {
                // Only real, live, night Mandragores with soulMode None are alarmed; puppets,
                // illusions and props are skipped.
                if (o && !o.dead && !o.puppet && !o.illusion && !o.isProp
                    && o.kind == EnemyKind.Mandragore && o.LtNight && o.soulMode == SoulMode.None)
                {
                    var dv = o.Pos - ltPondC; dv.y = 0;
                    if (dv.sqrMagnitude <= ring * ring)
                        o.MandAlarm(p);
                }
            }
            Fx.Ring(ltPondC + Vector3.up * 0.05f, Art.Hex("fff4d6"), ltPondR, 18, 3f, false, 0.1f);
            Snd("chime", 0.35f, 0.08f);
        }
        private void SaintChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
        {
            // Movement is set before any attack check, so the saint keeps approaching while
            // cooldowns run or LtReady is false.
            desired = Approach(to, dist, attackRange, dt, ref spdMul);
            if (!LtReady) return;
            if (!LtNight)
            {
                // By day the heavy SaintCalm (ltCdB, within 5.5, heavy token free) takes
                // precedence over SaintPalm (ltCdA).
                if (ltCdB <= 0f && dist <= 5.5f && AttackTokens.HeavyFree(this) && BeyondToken()) SaintCalm();
                else if (ltCdA <= 0f && dist <= 3.0f + p.radius && BeyondToken()) SaintPalm(p);
            }
            else
            {
                // At night SaintWave at 3 to 9 units takes precedence over the close SaintTouch.
                if (ltCdB <= 0f && dist >= 3f && dist <= 9f && BeyondToken()) SaintWave(p);
                else if (ltCdA <= 0f && dist <= 3.5f + p.radius && BeyondToken()) SaintTouch(p);
            }
        }
        private void SaintPalm(Player p)
        {
            var dir = Flat(p.Pos - Pos);
            BeginAttack(dir);
            // The circle centre sits 1.4 units ahead on the ground and, with Nav.SafeOn, is
            // clamped toward reachable space from the saint.
            var center = Pos + dir * 1.4f;
            center.y = 0f;
            if (Nav.SafeOn) center = Nav.ClampTeleport(Pos, center, NavSize.S, false);
            float telegraph = 0.9f * ElyRule.WindupMul(this);
            tg = Telegraph.Circle(center, 2.2f, telegraph, LtCol, () =>
            {
                ImpactFlash.Spawn(center + Vector3.up * 0.6f, Art.Hex("fff4d6"), 1.1f, 0.12f, false);
                Combat.Circle(center, 2.2f, Team.Enemy, u =>
                {
                    // The direction passed to LtHit runs from the circle centre to each struck
                    // unit.
                    LtHit(u, 1f, u.Pos - center, 3f, 0f, 0f, 0, 0f);
                });
                Snd("hit", 0.4f, 0.08f); st = S.Recover; t = 0f;
            }, this);
            // atkCd covers the telegraph plus 0.4 s; with WindupMul 1.25 the telegraph is 1.125 s
            // and atkCd 1.525 s.
            ltCdA = 4f; atkCd = telegraph + 0.4f;
        }

        private void SaintCalm()
        {
            BeginAttack(transform.forward);
            // The safe circle is centred on the saint's own ground position at cast time.
            var safe = Pos; safe.y = 0f;
            float tell = 0.8f * ElyRule.WindupMul(this);
            // Holds the heavy token for the telegraph time, which SaintChase and MandShriek check
            // through HeavyFree.
            AttackTokens.TakeHeavy(this, tell);
            // Updating is cleared while the telegraph is built and restored in the finally block
            // even if building throws.
            var self = this; var prev = Updating; Updating = null;
            try
            {
                // The owner argument is null here, so the callback checks self before touching the
                // saint.
                tg = Telegraph.Circle(safe, 6f, tell, LtCol, () =>
                {
                    RingWave.Spawn(safe + Vector3.up * 0.06f, Art.Hex("cfe8f0"), 6f, 0.5f, 0.2f, 0.5f);
                    Combat.Circle(safe, 6f, Team.Enemy, u =>
                    {
                        // Max keeps any longer or stronger existing slow instead of shortening it.
                        u.slowT = Mathf.Max(u.slowT, 2f); u.slowAmt = Mathf.Max(u.slowAmt, 0.25f);
                    });
                    if (self) { self.Snd("chime", 0.3f, 0.08f); self.st = S.Recover; self.t = 0f; }
                }, null);
            }
            finally { Updating = prev; }
            ltCdB = 9f;
            atkCd = tell + 0.4f;
        }

        private void SaintTouch(Player p)
        {
            // Origin and direction are captured at cast time, so the cone lands where it was drawn
            // even if the saint moves.
            var origin = Pos;
            var dir = Flat(p.Pos - origin);
            BeginAttack(dir);
            float telegraph = 0.7f * ElyRule.WindupMul(this);
            Net.ElyMirrorStatus(this, 3, 0f, 0f);
            tg = Telegraph.Cone(origin, dir, 3.5f, 80f, telegraph, LtCol, () =>
            {
                SlashFx.Spawn(origin + Vector3.up * 1.6f, dir, 3.2f, 80f,
                    Art.Hex("e8c8d8"), 1f, 0.16f, 1.4f, 0f);
                Combat.Cone(origin, dir, 3.5f, 80f, Team.Enemy, u =>
                {
                    LtHit(u, 1f, dir, 2f, 0f, 0f, 3, 0f);
                });
                Snd("dash", 0.35f, 0.08f); st = S.Recover; t = 0f;
            }, this);
            ltCdA = 5f; atkCd = telegraph + 0.35f;
        }

        private void SaintWave(Player p)
        {
            var origin = Pos;
            var dir = Flat(p.Pos - origin);
            float range = 7.5f;
            // The wave length is capped by open nav ground along the direction.
            if (Nav.SafeOn) range = Mathf.Min(range, Nav.OpenLength(origin, dir, range, NavSize.S));
            // Too little room aborts before BeginAttack with a 1.5 s retry cooldown.
            if (range < 2f) { ltCdB = 1.5f; return; }
            BeginAttack(dir);
            float extra = ElyRule.WindupMul(this);
            // Hop count from length: 7.5 gives 3 circles, 5 gives 2, 3 gives 1.
            int hop = range >= 6.9f ? 3 : range >= 4.4f ? 2 : 1;
            for (int i = 0; i < hop; i++)
            {
                // Circles sit at 2.5, 5 and 7.5 units, with telegraphs of 0.9, 1.25 and 1.6 times
                // the windup, so they resolve in order outward.
                var c = origin + dir * (2.5f * (i + 1));
                c.y = 0f;
                // c and last are declared inside the loop body, so each callback captures its own
                // values.
                bool last = i == hop - 1;
                var one = Telegraph.Circle(c, 2.5f, (0.9f + 0.35f * i) * extra, LtCol, () =>
                {
                    Fx.Ring(c + Vector3.up * 0.05f, Art.Hex("e8c8d8"), 2.5f, 16, 4f, false, 0.1f);
                    Combat.Circle(c, 2.5f, Team.Enemy, u =>
                    {
                        LtHit(u, 1.1f, u.Pos - c, 2f, 0f, 0f, 0, 0f);
                    });
                    Snd("chime", 0.22f, 0.08f);
                    // Only the farthest circle ends the attack and sets ltCoreUntil two seconds
                    // ahead.
                    if (last) { st = S.Recover; t = 0f; ltCoreUntil = Time.time + 2f; }
                }, this);
                if (last) tg = one;
            }
            // atkCd follows the last circle: with 2 hops and windup 1 it is 1.25 + 0.3 = 1.55 s.
            ltCdB = 7f; atkCd = (0.9f + 0.35f * (hop - 1)) * extra + 0.3f;
        }

        private void VesperChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
        {
            // Chasing always breaks any perch.
            ltPerchOn = null;
            desired = Approach(to, dist, attackRange, dt, ref spdMul);
            // By day, beyond 3 units and while moving, the heading swings 32° left or right,
            // flipping every 0.45 to 0.75 s.
            if (!LtNight && dist > 3f && desired.sqrMagnitude > 0.0001f)
            {
                ltZigT -= dt;
                if (ltZigT <= 0f) { ltZigT = Random.Range(0.45f, 0.75f); ltZigSign = -ltZigSign; }
                desired = Quaternion.Euler(0f, 32f * ltZigSign, 0f) * desired;
            }
            if (!LtReady) return;
            if (!LtNight)
            {
                // By day VesperGust up close takes precedence over a dart at 3.5 to 8.5 units,
                // which uses EmergeDur as its windup.
                if (ltCdB <= 0f && dist <= 3.2f + p.radius && BeyondToken()) VesperGust(p);
                else if (ltCdA <= 0f && dist >= 3.5f && dist <= 8.5f && BeyondToken()) VesperDart(p, 8f, EmergeDur, 0.9f, false);
            }
            else
            {
                // At night the Sting coroutine takes precedence over a longer night dart.
                if (ltCdB <= 0f && dist <= 4.5f + p.radius && BeyondToken()) StartCoroutine(VesperSting(p));
                else if (ltCdA <= 0f && dist >= 3.5f && dist <= 9f && BeyondToken()) VesperDart(p, 8.5f, 0.6f, 1.1f, true);
            }
        }

        private void VesperDart(Player p, float len, float wind, float mul, bool night)
        {
            var origin = Pos;
            var dir = Flat(p.Pos - origin);
            float length = len;
            if (Nav.SafeOn) length = Mathf.Min(length, Nav.OpenLength(origin, dir, length, navSize));
            // A lane shorter than 3 after nav clipping aborts with a 1 s retry cooldown.
            if (length < 3f) { ltCdA = 1f; return; }
            BeginAttack(dir);
            float w = wind * ElyRule.WindupMul(this);
            // The rig's sting pose is held at 1 through a night windup and reset when the callback
            // runs.
            if (ltRig) ltRig.sting = night ? 1f : 0f;
            tg = Telegraph.Rect(origin, dir, length, 1f, w, LtCol, () =>
            {
                if (ltRig) ltRig.sting = 0f;
                Combat.Rect(origin, dir, length, 1f, Team.Enemy, u =>
                {
                    LtHit(u, mul, dir, 2f, 0f, 0f, 0, night ? 3f : 0f);
                });
                // After the hits the Vesperwing dashes the lane length less its own radius, never
                // below zero.
                StartCoroutine(LtDash(dir, Mathf.Max(0f, length - radius), 0.16f, false));
                Snd("dash", 0.4f, 0.08f); st = S.Recover; t = 0f;
            }, this);
            // A night dart costs 5 s of ltCdA, a day dart 4 s; atkCd is windup plus 0.35 s.
            ltCdA = night ? 5f : 4f;
            atkCd = w + 0.35f;
        }

        private void VesperGust(Player p)
        {
            var origin = Pos;
            var dir = Flat(p.Pos - origin);
            BeginAttack(dir);
            float w = 0.5f * ElyRule.WindupMul(this);
            // Cone of 3 units over 90°, captured from the cast position.
            tg = Telegraph.Cone(origin, dir, 3f, 90f, w, LtCol, () =>
            {
                Fx.Dust(origin + dir * 1.5f, 8, 3f, Game.CurrentMapDust);
                SlashFx.Spawn(origin + Vector3.up * 1.4f, dir, 2.6f, 90f, Art.Hex("c8e0e8"), 1f, 0.14f, 1.2f, 0f);
                Combat.Cone(origin, dir, 3f, 90f, Team.Enemy, u =>
                {
                    LtHit(u, 0.6f, dir, 4f, 0f, 0f, 0, 0f);
                });
                Snd("dash", 0.35f, 0.08f); st = S.Recover; t = 0f;
            }, this);
            // Gust uses ltCdB, leaving ltCdA free for darts.
            ltCdB = 5f; atkCd = w + 0.3f;
        }

        private IEnumerator VesperSting(Player p)
        {
            // busy blocks LotusEco for the whole sequence; ltCdB is charged at once.
            busy = true; ltCdB = 4f;
            BeginAttack(p.Pos - Pos);
            float wm = ElyRule.WindupMul(this);
            // Up to two strikes; the loop stops early on death, on a missing or dead player, or on
            // Stunned.
            for (int i = 0; i < 2 && !dead && p && !p.dead && !Stunned; i++)
            {
                var c = p.Pos; c.y = 0f;
                // Each strike targets the player's current ground position, clamped with
                // Nav.SafeOn.
                if (Nav.SafeOn) c = Nav.ClampTeleport(Pos, c, NavSize.S, false);
                var from = Pos;
                // The dive stops 0.8 units short of the target on the approach line.
                var over = c - Flat(c - from) * 0.8f;
                if (Nav.SafeOn) over = Nav.ClampTeleport(from, over, navSize, false);
                float w = 0.5f * wm;
                bool done = false;
                var tc = Telegraph.Circle(c, 1.6f, w, LtCol, () =>
                {
                    // done is set before the dead check, so the waiting loop ends even if the
                    // Vesperwing died.
                    done = true;
                    if (dead) return;
                    ImpactFlash.Spawn(c + Vector3.up * 0.4f, Art.Hex("ffd27a"), 0.9f, 0.1f, false);
                    Combat.Circle(c, 1.6f, Team.Enemy, u =>
                    {
                        LtHit(u, 0.9f, u.Pos - c, 2f, 0f, 0f, 0, 0f);
                    });
                    Snd("hit", 0.35f, 0.08f);
                }, this);
                float t = 0f;
                // Waits for this strike's callback; a null telegraph also ends the wait.
                while (!done && !dead && tc != null)
                {
                    t += Time.deltaTime;
                    float u = Mathf.Clamp01(t / w);
                    // u times 1.6 reaches the dive point at 62.5 % of the windup; World.Move
                    // applies each step with the body radius.
                    transform.position = World.Move(Pos, Vector3.Lerp(from, over, Mathf.Min(1f, u * 1.6f)) - Pos, radius, out _);
                    // dive ramps over the last 30 % of the windup: u 0.85 gives 0.5.
                    if (ltRig) { ltRig.sting = u; ltRig.dive = u > 0.7f ? (u - 0.7f) / 0.3f : 0f; }
                    yield return null;
                }
                if (ltRig) { ltRig.sting = 0f; ltRig.dive = 0f; }
                // A strike whose callback never ran cancels the second strike.
                if (!done) break;
            }
            // LtEnd runs after the strikes or a cancel.
            LtEnd();
        }
        public void LotusHuskStruck()
        {
            // Only live, non-puppet Vesperwings react.
            if (puppet || dead || kind != EnemyKind.Vesperwing) return;
            bool warm = Time.time < ltFragileUntil;
            // Each strike refreshes a 4 s fragile window: struck at 10 gives 14; struck again at
            // 12 gives 16.
            ltFragileUntil = Time.time + 4f;
            LotusKit();
            // The float text appears only when the window had lapsed, so repeat strikes do not
            // stack it.
            if (!warm) Hud.Float(Pos + Vector3.up * 2.6f, "FRAGILE", Art.Hex("fff4d6"), 0.9f);
        }

        private void VesperPerch(float dt)
        {
            var prince = ltPerchOn;
            bool perching = false;
            if (prince)
            {
                // The perch is dropped if the saint died, woke or turned LtNight, if this
                // Vesperwing turned LtNight, or if it is neither idle nor returning.
                if (prince.dead || !prince.elyDormant || prince.LtNight || LtNight || (st != S.Idle && st != S.Return))
                { prince = null; ltPerchOn = null; }
                else
                {
                    var dv = prince.Pos - Pos; dv.y = 0;
                    // RmLaneWide is compared with a squared distance, so it acts as a squared
                    // radius.
                    perching = dv.sqrMagnitude < RmLaneWide;
                    // The seat is the saint rig's visual top less 0.15, at least 1.6, or 3.2 with
                    // no rig.
                    float seatH = prince.ltRig
                        ? Mathf.Max(1.6f, prince.ltRig.VisualTop - 0.15f)
                        : 3.2f;
                    // ltRig is used without a check here, so this method needs the rig present.
                    ltRig.perchAt = prince.Pos + Vector3.up * seatH;
                }
            }
            // The perch blend rises at 1.2 per second and falls at 2.5: about 0.83 s to settle,
            // 0.4 s to leave.
            ltRig.perch = Mathf.MoveTowards(ltRig.perch, perching ? 1f : 0f,
                dt * (perching ? 1.2f : 2.5f));
        }

        private void MandTick(bool night)
        {
            // Night Mandragores skip this; MandChase handles them.
            if (night) return;
            var p = Player.I;
            if (ltBuried)
            {
                // HoldsAttacks pulls a buried Mandragore up but keeps it dormant.
                if (ElyTurn.HoldsAttacks(this)) { LtUnbury(true); return; }
                // ltPopCd drops a fixed 0.25 per call rather than by elapsed time, so 6 takes 24
                // calls.
                ltPopCd -= 0.25f;
                // Pops when the cooldown is spent, not busy and a live, non-ghost hero is within 3
                // units (9 is 3 squared).
                if (ltPopCd <= 0f && !busy && p && !p.dead && !p.ghost
                    && (p.Pos - Pos).sqrMagnitude < 9f)
                    StartCoroutine(MandPop());
            }
            else if (!busy && !ltUnder && (st == S.Idle || st == S.Return)
                && !ElyTurn.HoldsAttacks(this)) StartCoroutine(MandReburrow());
        }
        private void LtBuryNow(float popCd)
        {
            burrowed = true; ltBuried = true; elyDormant = true; ltFleeing = false;
            // Max keeps any longer invulnerability.
            invuln = Mathf.Max(invuln, 0.15f); ltPopCd = popCd;
            if (ltRig) { ltRig.buried = 1f; ltRig.dig = 0f; ltRig.flee = 0f; }
            // A chasing Mandragore drops to idle once buried.
            if (st == S.Chase) st = S.Idle;
        }
        private void LtUnbury(bool keepDormant)
        {
            // invuln is zeroed outright, including any longer value.
            burrowed = false; ltBuried = false; invuln = 0f;
            // keepDormant true leaves elyDormant set and marks the rig fromBuried; false wakes it.
            if (!keepDormant) elyDormant = false;
            else if (ltRig) ltRig.fromBuried = true;
        }

        private IEnumerator MandPop()
        {
            busy = true;
            // Unburies and wakes at once; only the rig eases out over 0.3 s.
            LtUnbury(false);
            if (ltRig) ltRig.dig = 1f;
            float t = 0f;
            while (t < 0.3f && !dead) { t += Time.deltaTime; if (ltRig) ltRig.buried = 1f - t / 0.3f; yield return null; }
            if (ltRig) { ltRig.buried = 0f; ltRig.dig = 0f; }
            // busy clears before the dead check, so a dead Mandragore does not stay busy.
            busy = false;
            if (dead) yield break;
            Fx.Dust(Pos, 8, 2f, Game.CurrentMapDust);
            Snd("hit", 0.22f, 0.3f);
            ltFleeing = true;
            // Fresh flee timers and position, so MandFlee starts clean.
            ltFleeT = 0f; ltFleeStuck = 0f;
            ltFleeLast = Pos;
            // Entering chase by day routes through MandChase into MandFlee.
            st = S.Chase;
            lastFightT = Time.time;
        }

        private IEnumerator MandReburrow()
        {
            busy = true;
            ltFleeing = false;
            if (ltRig) ltRig.dig = 1f;
            // The dig starts from the rig's current burial, so a half-risen body sinks without
            // jumping.
            float fromB = ltRig ? ltRig.buried : 0f;
            float tb = 0f;
            while (tb < 0.5f && !dead && !LtNight)
            { tb += Time.deltaTime; if (ltRig) ltRig.buried = Mathf.Lerp(fromB, 1f, tb / 0.5f); yield return null; }
            if (ltRig) ltRig.dig = 0f;
            busy = false;
            if (dead) yield break;
            // Night falling mid-dig aborts: the rig shows unburied and LtBuryNow never runs.
            if (LtNight) { if (ltRig) ltRig.buried = 0f; yield break; }
            // A completed dig buries with a 6 pop cooldown.
            LtBuryNow(6f);
            Fx.Dust(Pos, 6, 1.4f, Game.CurrentMapDust);
        }

        private void MandChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
        {
            // Daytime chasing is fleeing.
            if (!LtNight) { MandFlee(p, to, dist, dt, ref desired, ref spdMul); return; }
            Enemy saint = LtCampSaint();
            if (saint)
            {
                // The rally point is 6 units behind the saint, on the side away from the player.
                var rally = saint.Pos + Flat(saint.Pos - p.Pos) * 6f;
                if (Nav.SafeOn) rally = Nav.ClampTeleport(saint.Pos, rally, navSize, false);
                var d = rally - Pos; d.y = 0;
                // Stops within 0.6 units of the rally point (0.36 is 0.6 squared).
                desired = d.sqrMagnitude > 0.36f ? d : Vector3.zero;
                spdMul = 1f;
            }
            else desired = Kite(to, dist, 6f, 8f, dt, ref spdMul);
            if (!LtReady) return;
            // BurrowPop at 3.5 to 14 units takes precedence over a Shriek within 6.2, which needs
            // the heavy token free.
            if (ltCdB <= 0f && dist >= 3.5f && dist <= 14f && BeyondToken()) StartCoroutine(MandBurrowPop(p));
            else if (ltCdA <= 0f && dist <= 6.2f && AttackTokens.HeavyFree(this) && BeyondToken()) MandShriek(p);
        }
        private void MandFlee(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
        {
            // No movement while a pop or reburrow coroutine runs.
            if (busy) { desired = Vector3.zero; return; }
            if (!ltFleeing) { ltFleeing = true; ltFleeT = 0f; ltFleeStuck = 0f; ltFleeLast = Pos; }
            ltFleeT += dt;
            // Flees straight away from the player, or backward when the player is nearly on top of
            // it.
            var away = dist > 0.01f ? -to / dist : -transform.forward;
            var dirOk = away; bool open = true;
            if (Nav.SafeOn)
            {
                // Without Nav.SafeOn, open stays true and no probing happens.
                open = Nav.LineOpen(Pos, Pos + dirOk * 1.6f, navSize, false, false);
                for (int i = 1; i <= 4 && !open; i++)
                {
                    // Probes in order +45°, −45°, +90°, −90° and keeps the first open one.
                    float ang = ((i & 1) == 1 ? 45f * ((i + 1) / 2) : -45f * (i / 2));
                    var d2 = Quaternion.Euler(0, ang, 0) * away;
                    if (Nav.LineOpen(Pos, Pos + d2 * 1.6f, navSize, false, false)) { dirOk = d2; open = true; }
                }
            }
            var ahead = Pos + dirOk * 1.2f - home; ahead.y = 0;
            // The tether trips when a point 1.2 units ahead on the chosen heading is over 8 from
            // home.
            bool tether = ahead.magnitude > 8f;
            // Blocked, or the player within 1.5, turns the flee into a squeak when ready.
            if ((!open || dist < 1.5f)
                && LtReady && ltCdA <= 0f && BeyondToken()) { desired = Vector3.zero; MandSqueak(p); return; }
            desired = open && !tether ? dirOk : Vector3.zero;
            spdMul = 1.1f;
            float moved = (Pos - ltFleeLast).magnitude; ltFleeLast = Pos;
            // Counts as stuck when it covered under a quarter of a full step at its speed.
            if (moved < speed * dt * 0.25f) ltFleeStuck += dt; else ltFleeStuck = 0f;
            var fromHome = Pos - home; fromHome.y = 0;
            bool home2 = fromHome.magnitude >= 7.8f;
            // Reburrows at 7.8 from home, after 1 s stuck, with the player past 9, after 6 s of
            // fleeing, or when tethered past 0.4 s.
            if (home2 || ltFleeStuck >= 1f || dist > 9f || ltFleeT > 6f
                || (tether && ltFleeT > 0.4f))
                { desired = Vector3.zero; StartCoroutine(MandReburrow()); }
        }
        private void MandSqueak(Player p)
        {
            var origin = Pos;
            var dir = Flat(p.Pos - origin);
            BeginAttack(dir);
            float telegraph = 0.6f * ElyRule.WindupMul(this);
            // Squeak is the light attack, with a 0.6 windup and a 3 s ltCdA.
            Net.ElyMirrorStatus(this, 1, 0.3f, 1f);
            tg = Telegraph.Cone(origin, dir, 4f, 70f, telegraph, LtCol, () =>
            {
                RingWave.Spawn(origin + Vector3.up * 0.5f, Art.Hex("fff4d6"), 1.8f, 0.25f, 0.1f, 0.3f);
                Combat.Cone(origin, dir, 4f, 70f, Team.Enemy, u =>
                {
                    LtHit(u, 0.4f, dir, 1f, 0.3f, 1f, 0, 0f);
                });
                Snd("hit", 0.2f, 0.3f); st = S.Recover; t = 0f;
            }, this);
            ltCdA = 3f; atkCd = telegraph + 0.3f;
        }

        private void MandShriek(Player p)
        {
            var origin = Pos;
            var dir = Flat(p.Pos - origin);
            BeginAttack(dir);
            float telegraph = 0.8f * ElyRule.WindupMul(this);
            // Holds the heavy token through the telegraph, like SaintCalm.
            AttackTokens.TakeHeavy(this, telegraph);
            // ltShrieking and the rig scream are set for the windup and cleared in the callback.
            ltShrieking = true;
            if (ltRig) ltRig.scream = 1f;
            Net.ElyMirrorStatus(this, 4, 0f, 0f);
            tg = Telegraph.Cone(origin, dir, 6f, 60f, telegraph, LtCol, () =>
            {
                ltShrieking = false;
                if (ltRig) ltRig.scream = 0f;
                SlashFx.Spawn(origin + Vector3.up * 0.9f, dir, 5.6f, 60f, Art.Hex("fff4d6"), 1f, 0.2f, 0.9f, 0f);
                Combat.Cone(origin, dir, 6f, 60f, Team.Enemy, u =>
                {
                    LtHit(u, 0.7f, dir, 1f, 0f, 0f, 4, 0f);
                });
                Snd("roar", 0.3f, 0.08f); st = S.Recover; t = 0f;
            }, this);
            // The shriek's 6 s ltCdA is twice the squeak's.
            ltCdA = 6f; atkCd = telegraph + 0.4f;
        }
    }
}
