/*
 * Moves an enemy through its soul modes and scales every incoming hit before passing it to the
 * base unit's damage handling. A runner travels in a straight line each tick and hits each
 * player-team unit at most once, tracked through soulRunHit. Vessel and thrall modes share netCode
 * as a pose code, which CoilProgress and VesselCoiling read. Dismissal either melts the body in a
 * coroutine or vanishes at once, and both end in SoulVanish, which notifies the kit and destroys
 * the object. A static Fallen list of corpse records is pruned and searched by position.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
    public partial class Enemy : Unit {
        /// <summary>
        /// Position is set directly instead of integrated from a velocity. The same per-second
        /// vector is stored in vel so Velocity still reports the real motion; for example, speed 10
        /// with dt 0.02 moves the runner 0.2 units.
        /// </summary>
        void RunnerTick(float dt, Player p) {
            Vector3 step = soulDir * soulRunSpeed * dt;
            transform.position += step;
            vel = soulDir * soulRunSpeed;
            SetAnim(1f);
            if (hr) {
                hr.cadence = 2.2f;
            }
            if (wr) {
                wr.cadence = 2.2f;
            }
            // The trail timer counts down every tick, even with no visual. An afterimage spawns
            // only at zero with a visual present, then the timer rearms to 0.07 s, which gives
            // about 14 afterimages per second.
            if ((soulTrailT -= dt) <= 0f && visual) {
                soulTrailT = .07f;
                Afterimage.Spawn(visual, SoulTint, SquashDur);
            }
            netCode = 1;
            PuppetPose(dt);
            // soulRunHit.Add returns false for a unit already recorded. Each unit within radius
            // plus 0.9 therefore reaches RunnerHit once per run, not once per frame.
            if (soulKit != null) {
                Combat.Circle(Pos, radius + .9f, Team.Player, u => {
                    if (soulRunHit.Add(u)) {
                        soulKit.RunnerHit(this, u, soulDir);
                    }
                });
            }
            // Glow appears on alternate frames and dust on every third frame. The glow sits at
            // mid-height behind the runner, opposite soulDir.
            if (Time.frameCount % 2 == 0) {
                Fx.Glow(Pos + Vector3.up * height * .5f - soulDir * radius, SoulTint, 1, radius * .6f, .5f, .1f, .5f);
            }
            if (Time.frameCount % 3 == 0) {
                Fx.Dust(Pos, 1, 1.6f, Game.CurrentMapDust);
            }
            // A wall just past the leading edge does not stop the motion. It clamps the remaining
            // life to at most 0.05 s, so the runner expires almost at once, and any shorter
            // remaining life is kept.
            if (World.Blocked(Pos + soulDir * (radius + .4f), .3f)) {
                soulLife = Mathf.Min(soulLife, .05f);
            }
        }

        /// <summary>
        /// Only in Vessel mode, this pins the enemy to its kit owner's position. With no kit or no
        /// owner, the position is left alone.
        /// </summary>
        void SoulLateGlue() {
            if (soulMode != SoulMode.Vessel) {
                return;
            }
            Player owner = soulKit != null ? soulKit.p : null;
            if (owner) {
                transform.position = owner.Pos;
            }
        }

        /// <summary>
        /// A positive secs with code 2 sets the strike length that CoilProgress divides by. Code 3
        /// always sets the recover duration and falls back to VesselBlowTime when secs is zero or
        /// negative.
        /// </summary>
        public void VesselPose(int code, float secs = 0f) {
            if (code == 2 && secs > 0f) {
                soulStrikeDur = secs;
            }
            if (code == 3) {
                soulRecoverDur = secs > 0f ? secs : VesselBlowTime;
            }
            if (netCode != code) {
                netCode = code;
            }
        }

        public bool VesselCoiling { get { return netCode == 2; } }

        /// <summary>
        /// Returns the elapsed fraction of a wind-up in 0..1, with the tg.duration divisor floored
        /// at 0.01. With no soul mode or no positive strike duration, it reports 1. For example, t
        /// of 0.3 in a 0.6 s strike gives 0.5.
        /// </summary>
        float CoilProgress {
            get {
                if (!puppet && tg) {
                    return tg.t / Mathf.Max(.01f, tg.duration);
                }
                if (soulMode == SoulMode.None || !(soulStrikeDur > 0f)) {
                    return 1f;
                }
                return Mathf.Clamp01(t / soulStrikeDur);
            }
        }

        /// <summary>
        /// Vessels show the duration set by VesselPose code 3. Thralls show three quarters of
        /// RecoverTime, so 2 s becomes 1.5 s.
        /// </summary>
        float ShownRecoverTime {
            get {
                if (soulMode == SoulMode.Vessel) {
                    return soulRecoverDur;
                }
                if (soulMode == SoulMode.Thrall) {
                    return RecoverTime * .75f;
                }
                return RecoverTime;
            }
        }

        /// <summary>
        /// !this catches a destroyed Unity object, and soulLeaving turns repeat calls during a melt
        /// into no-ops. The melt needs four things: a thrall whose owner still holds this kit, a
        /// visual child to sink, and an active object, since coroutines cannot start on an inactive
        /// one. Without any of them, the enemy vanishes at once.
        /// </summary>
        public void SoulDismiss(bool fade) {
            if (!this || soulLeaving) {
                return;
            }
            Player owner = soulKit != null ? soulKit.p : null;
            if (soulMode == SoulMode.Thrall && owner && owner.kit == soulKit && visual && visual.childCount > 0 && gameObject.activeInHierarchy) {
                soulLeaving = true;
                soulKit.SoulGone(this);
                // A fading dismissal melts over 0.75 s, otherwise over 0.45 s.
                StartCoroutine(SoulMelt(fade ? .75f : .45f));
                return;
            }
            SoulVanish(false);
        }

        /// <summary>
        /// The enemy is made effectively invulnerable and motionless, then the first visual child
        /// sinks by height times progress squared. Progress is quantised to tenths, so t/dur of
        /// 0.57 becomes 0.5 and sinks a quarter of the height; the glow brightens in the same
        /// steps.
        /// </summary>
        IEnumerator SoulMelt(float dur) {
            Color c = SoulTint;
            invuln = 999f;
            vel = Vector3.zero;
            knockVel = Vector3.zero;
            SetAnim(0f);
            SoulPillar.Spawn(Pos, height * 1.6f + 1f, Mathf.Max(VesselBlowTime, radius * .7f), c, dur + VesselBlowTime);
            Fx.Glow(Pos + Vector3.up * height * .5f, c, 8, Mathf.Max(.4f, radius), TallyWalk, .12f, .7f);
            Transform body = visual.GetChild(0);
            // Time.deltaTime is added after each yielded frame, so t/dur stays below 1 inside the
            // loop and progress peaks at 0.9 before SoulVanish runs.
            for (float t = 0f; t < dur; t += Time.deltaTime) {
                float progress = Mathf.Floor(Mathf.Clamp01(t / dur) * 10f) / 10f;
                float sink = progress * progress;
                if (body) {
                    body.localPosition = Vector3.down * height * sink;
                }
                SetGlow(c * Mathf.Lerp(.46f, 1.4f, progress));
                // On about half of the frames, a spark appears within the radius and below the
                // sunken top.
                if (Random.value < .5f) {
                    Fx.Glow(Pos + new Vector3(Random.Range(-1f, 1f) * radius, height * (1f - sink) * Random.value, Random.Range(-1f, 1f) * radius), c, 1, .08f, TallyWalk, .08f, .5f);
                }
                yield return null;
            }
            SoulVanish(true);
        }

        /// <summary>
        /// Position and tint are captured first. A melt ends in a smaller low burst, while an
        /// instant vanish uses a larger mid-body burst with white sparks.
        /// </summary>
        void SoulVanish(bool melted) {
            Color tint = SoulTint;
            Vector3 at = Pos;
            if (melted) {
                Fx.Glow(at + Vector3.up * .3f, tint, 10, Mathf.Max(VesselBlowTime, radius * .8f), 1.6f, .1f, .7f);
                ImpactFlash.Spawn(at + Vector3.up * .25f, tint, .45f + radius * .3f, .12f, false);
            } else {
                Fx.Glow(at + Vector3.up * height * .5f, tint, 16, Mathf.Max(.4f, radius), 2.2f, .14f, 1f);
                Fx.Magic(at + Vector3.up * height * .5f, Color.white, 8, radius * .6f, 1.6f, .1f);
                ImpactFlash.Spawn(at + Vector3.up * height * .6f, tint, .6f + radius * .4f, .14f, false);
            }
            if (soulKit != null) {
                soulKit.SoulGone(this);
            }
            // Unity destroys the object at frame end, so clearing soulKit first makes later
            // soulKit checks this frame see no owner.
            soulKit = null;
            Destroy(gameObject);
        }

        /// <summary>
        /// Only the Vagrant rare reports a countdown. Every other enemy returns -1.
        /// </summary>
        public float EscapesIn {
            get {
                if (rareId != RareId.Vagrant) {
                    return -1f;
                }
                return GoblinEscapesIn;
            }
        }

        public Vector3 Velocity { get { return vel; } }

        float LungeLen {
            get {
                if (kind == EnemyKind.Boar) {
                    return 9f;
                }
                if (kind == EnemyKind.Rimeguard) {
                    return 6.5f;
                }
                return 5.5f;
            }
        }

        /// <summary>
        /// Only these three kinds guard, and only while chasing, winding up or idle, and while
        /// neither stunned nor frozen.
        /// </summary>
        bool Guarding {
            get {
                if (kind == EnemyKind.Rimeguard || kind == EnemyKind.GraveKnight || kind == EnemyKind.ShellbackCrab) {
                    if (st == S.Chase || st == S.Windup || st == S.Idle) {
                        if (!Stunned) {
                            return !frozen;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Each early return rejects the hit and skips threat notes and base.Damage. Later
        /// multipliers compound, so an airborne hit inside the zero-gravity window takes 1.15 × 1.5
        /// = 1.725 times damage, and blocks scale whatever the earlier steps produced.
        /// </summary>
        public override bool Damage(Hit h) {
            if (Net.DepthsTerminalPending25(this)) {
                return false;
            }
            if (Ghosts.Is(h.source)) {
                return false;
            }
            ObserveSharedLoot();
            if (IsLode && !LodeAcceptsHit(h)) {
                return false;
            }
            // From map index 11 up, a lower-level player deals 8% less per level of gap, capped at
            // 40%. A 3-level gap gives 0.76 times damage, and a gap of 5 or more gives 0.6.
            if ((int)World.Map >= 11 && h.source is Player attacker && attacker.level < level) {
                h.amount *= 1f - Mathf.Min(.4f, .08f * (level - attacker.level));
            }
            // During ltCycle 1, a puppet TopiaryStag ignores direct projectiles, while damage over
            // time still reaches PuppetDamage.
            if (puppet && kind == EnemyKind.TopiaryStag && ltCycle == 1 && h.projectile && !h.isDot) {
                return false;
            }
            // Puppets skip every modifier below.
            if (puppet) {
                return PuppetDamage(h);
            }
            NoteThreat(h);
            if (Beyond) {
                BeyondDamage(ref h);
            }
            if (h.source is Player) {
                localHitT = Time.time;
            }
            // An illusion's amount is set past its current hp, so any direct hit kills it whatever
            // the earlier scaling was.
            if (illusion && !dead && !h.isDot) {
                h.amount = hp + 999f;
                h.sfx = "magic";
            }
            if (staggerT > 0f && !h.isDot) {
                h.amount *= TallyWalk;
            }
            if (airborne && !h.isDot) {
                h.amount *= 1.15f;
            }
            if (airborne && Time.time < zeroGUntil && !h.isDot) {
                h.amount *= 1.5f;
                h.crit = true;
            }
            if (Time.time < timeLockUntil && !h.isDot) {
                h.amount *= 1.4f;
            }
            // An execution sets the amount to three times hp plus 10, so 20 hp becomes 70. Later
            // steps, such as the stance block, can still scale it.
            if (Executable && !h.isDot && HeroHit(h.source)) {
                executed = true;
                h.amount = hp * 3f + 10f;
                h.crit = true;
            }
            if (ventT > 0f && !h.isDot) {
                h.amount *= 1.6f;
                h.crit = true;
            }
            // A stanced enemy takes a tenth of the damage with no knockback or stun. It counters a
            // source within 4.5 units at most once per 0.6 s. The open-window bonus applies only
            // without a stance.
            if (stanceT > 0f && !h.isDot) {
                h.amount *= .1f;
                h.knock = 0f;
                h.stun = 0f;
                h.crit = false;
                h.sfx = "block";
                if (h.source) {
                    if ((h.source.Pos - Pos).magnitude < 4.5f && Time.time > counterCd) {
                        counterCd = Time.time + .6f;
                        // The height difference is flattened out so the counter slash and its
                        // knockback stay horizontal.
                        Vector3 toSource = h.source.Pos - Pos;
                        toSource.y = 0f;
                        SlashFx.Spawn(Pos, toSource.normalized, 1.8f, 120f, Color.white, 1f, .12f, TallyWalk, 0f);
                        DealDamage(h.source, dmg * .8f, toSource, 5f, 0f);
                        Hud.Float(Pos + Vector3.up * (height + .4f), "COUNTERED - wait for the opening!", Color.white, .9f);
                    }
                }
            } else if (openT > 0f && !h.isDot) {
                h.amount *= 1.4f;
                h.crit = true;
            }
            // blockMsgT is shared with the rune and guard messages, so at most one of these labels
            // shows per cooldown.
            if (kind == EnemyKind.MarionetteKnight && !h.isDot && PuppeteerNear()) {
                h.amount *= .15f;
                h.knock *= .3f;
                h.stun = 0f;
                h.crit = false;
                h.sfx = "block";
                if (Time.time > blockMsgT) {
                    blockMsgT = Time.time + 1.4f;
                    Hud.Float(Pos + Vector3.up * (height + .4f), "ON STRINGS - kill the Puppeteer!", Art.Hex("d86aff"), 1f);
                }
            }
            // A dot product below -0.35 means the attacker is more than about 110 degrees off the
            // facing, that is, behind. Without a source, the reversed hit direction stands in, and
            // near-zero offsets are skipped to avoid normalising a zero vector.
            if (kind == EnemyKind.StoneGiant && !h.isDot) {
                Vector3 fromHit = h.source ? h.source.Pos - Pos : -h.dir;
                fromHit.y = 0f;
                if (fromHit.sqrMagnitude > .01f && Vector3.Dot(transform.forward, fromHit.normalized) < -.35f) {
                    h.amount *= 1.8f;
                    h.crit = true;
                    if (Time.time > blockMsgT) {
                        blockMsgT = Time.time + TallyWalk;
                        Hud.Float(Pos + Vector3.up * (height + .4f), "RUNE STRUCK!", Art.Hex("ffb04a"), .8f);
                    }
                }
            }
            if (wardT > 0f && !h.isDot) {
                h.amount *= EmergeDur;
                if (Random.value < .3f) {
                    Fx.Frost(Pos + Vector3.up * height * .6f, 3, radius);
                }
            }
            // A dot product above 0.3 means the hit came within about 72 degrees of the facing,
            // and that hit is blocked. Any other direction, including a near-zero offset, counts
            // as a flank at 1.25 times damage.
            if (Guarding && !h.isDot) {
                Vector3 fromHit = h.source ? h.source.Pos - Pos : -h.dir;
                fromHit.y = 0f;
                if (fromHit.sqrMagnitude > .01f && Vector3.Dot(transform.forward, fromHit.normalized) > .3f) {
                    h.amount *= .15f;
                    h.knock *= VesselLungeTime;
                    h.stun = 0f;
                    h.root = 0f;
                    h.crit = false;
                    h.sfx = "block";
                    if (hr && hr.offTip) {
                        Fx.Frost(hr.offTip.position, 4, VesselLungeTime);
                    }
                    ImpactFlash.Spawn(Pos + transform.forward * .7f + Vector3.up * TallyWalk, Elements.Color(Element.Frost), .7f, .08f, false);
                    if (Time.time > blockMsgT) {
                        blockMsgT = Time.time + TallyWalk;
                        Hud.Float(Pos + Vector3.up * (height + .4f), "BLOCKED - flank it!", Art.Hex("bff0ff"), .9f);
                    }
                } else {
                    h.amount *= 1.25f;
                    if (Time.time > blockMsgT) {
                        blockMsgT = Time.time + TallyWalk;
                        Hud.Float(Pos + Vector3.up * (height + .4f), "FLANKED!", Art.Hex("ffd34a"), .7f);
                    }
                }
            }
            return base.Damage(h);
        }

        /// <summary>
        /// The Fallen list is walked backwards so RemoveAt does not skip the entry after each
        /// removal. ReferenceEquals matches by identity even for an already destroyed enemy.
        /// </summary>
        public static void ConsumeLodeCorpse(Enemy e) {
            if (ReferenceEquals(e, null)) {
                return;
            }
            e.lodeCorpseConsumed = true;
            for (int i = Fallen.Count - 1; i >= 0; i--) {
                if (ReferenceEquals(Fallen[i].corpse, e)) {
                    Fallen.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Records older than 15 s or from another map are dropped first. The search then returns
        /// the first record strictly inside r using squared distances, so r of 2 accepts squared
        /// distances under 4; -1 means none.
        /// </summary>
        static int FindFallen(Vector3 c, float r) {
            Fallen.RemoveAll(f => Time.time - f.t > 15f || f.map != World.Map);
            for (int i = 0; i < Fallen.Count; i++) {
                if ((Fallen[i].pos - c).sqrMagnitude < r * r) {
                    return i;
                }
            }
            return -1;
        }
    }
}
