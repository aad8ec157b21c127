/*
 * Rift enemy attacks, rift damage rules and summoned souls for Enemy. Each attack sets riftAct,
 * calls BeginAttack and places a telegraph whose delegate deals the damage and then sets st to
 * Recover with t at or below zero. MawDash and HeraldPulseRun are coroutines that hold busy while
 * they run and clear it on their exit paths; HeraldPulseRun gives up whenever the caster dies, is
 * stunned or becomes a puppet. RiftOpening starts an open window, riftOpenT, that RiftDamage reads
 * to raise incoming hits and that RiftFlair counts down and reports to the RiftRig each frame.
 * SpawnSoul turns a normally spawned enemy into a player-side soul, and SoulTick then drives it as
 * a vessel, runner or thrall until SoulDismiss.
 */
using UnityEngine;

namespace Jalsafen
{
    public partial class Enemy : Unit
    {
        /// <summary>
        /// Strikes the whole lane at once, before the body moves: Combat.Rect runs immediately and
        /// hitHero records whether the player was among the units hit. That flag later chooses
        /// between the normal recover, a chained lunge and the punished miss. Damage is dmg scaled
        /// by TallyWalk, with d as the knock direction.
        /// </summary>
        System.Collections.IEnumerator MawDash(Vector3 o, Vector3 d, float len, float w)
        {
            busy = true;
            st = S.Lunge;
            t = 0;
            bool hitHero = false;
            Combat.Rect(o, d, len, w, Team.Enemy, delegate(Unit u)
            {
                if (u is Player)
                    hitHero = true;
                DealDamage(u, dmg * TallyWalk, d, 7, 0);
            });
            // The dash stops one body radius short of the full length.
            Vector3 end = o + d * Mathf.Max(0, len - radius);
            // With nav safety on, the landing point is passed through Nav.ClampTeleport from the
            // dash origin before the body slides.
            if (Nav.SafeOn)
                end = Nav.ClampTeleport(o, end, navSize, false);
            Vector3 from = Pos;
            float tt = 0;
            Snd("dash", 0.6f, 0.08f);
            // Slides for 0.16 s and stops early if the enemy dies or becomes a puppet. Each frame
            // lerps by the elapsed fraction, so at tt = 0.08 the candidate point is halfway from
            // the start to the end.
            while (tt < 0.16f && !dead && !puppet)
            {
                tt += Time.deltaTime;
                Vector3 cand = Vector3.Lerp(from, end, Mathf.Clamp01(tt / 0.16f));
                // With nav safety, World.Move is given the step from the current position, so
                // collisions along the way apply; otherwise only the candidate point is resolved.
                if (Nav.SafeOn)
                {
                    bool _b;
                    transform.position = World.Move(Pos, cand - Pos, radius, out _b);
                }
                else
                    transform.position = World.Resolve(cand, radius);
                // The trail glow is spawned on even frames only.
                if (Time.frameCount % 2 == 0)
                    Fx.Glow(Pos + Vector3.up * 0.8f, RiftArt.Violet, 1, 0.3f, 0.2f, 0.1f, 0.3f);
                yield return null;
            }
            // busy is cleared before every exit below, so a death or a seizure does not leave the
            // enemy locked as busy.
            busy = false;
            if (dead)
                yield break;
            if (puppet)           // a soul's seized body never resumes its own beats
            {
                st = S.Chase;
                yield break;
            }
            Fx.Dust(Pos, 8, 3, Game.CurrentMapDust);
            // The landing burst is telegraphed for 0.4 s at ground height and deals 0.6 × dmg
            // within 1.5 m of the landing point captured here.
            if (RiftTier >= 4)
            {
                // A small burst blooms where the Maw lands.
                Vector3 lp = Pos;
                lp.y = 0;
                Telegraph.Circle(lp, 1.5f, 0.4f, TgColor, delegate
                {
                    Fx.Burst(lp + Vector3.up * 0.4f, Color.Lerp(RiftArt.Violet, Color.white, 0.3f), 12, 6, 0.1f, 0.4f, 0.6f);
                    Combat.Circle(lp, 1.5f, Team.Enemy, delegate(Unit u) { DealDamage(u, dmg * 0.6f, u.Pos - lp, 4, 0); });
                    Snd("ice", 0.4f, 0.08f);
                }, this);
            }
            // A missed Maw may lunge again, once (riftChain).
            Player rch = Player.I;
            // A chain needs all of these: a miss, tier 2 or more, no chain already taken, and a
            // living player between 2 and 8.5 m away. riftChain is set to 1 first, so a later
            // MawDash ending with it still 1 skips this branch and falls through to reset it.
            // Example: a miss at 5 m chains; a second miss takes the punished recover.
            if (!hitHero && RiftTier >= 2 && riftChain == 0
                && rch != null && !rch.dead
                && (rch.Pos - Pos).magnitude < 8.5f
                && (rch.Pos - Pos).magnitude > 2f)
            {
                riftChain = 1;
                st = S.Chase;
                // atkCd is zeroed so the follow-up lunge is not held back by cooldown.
                atkCd = 0;
                MawLunge(rch, (rch.Pos - Pos).magnitude);
                yield break;
            }
            riftChain = 0;
            if (!hitHero)
            {
                // A miss pays three ways: it skids along the dash direction, stumbles for 0.4 s
                // and opens for 1 s.
                knockVel += d * 4f;   // skids past its prey
                stumbleT = 0.4f;
                RiftOpening(1f);
                st = S.Recover;
                t = -0.6f;   // a longer recover: the miss is the cost
                Hud.Tip("riftmaw", "Prism Maw", "It lunges down the marked lane. Step out of it: a Maw that bites nothing is left open for a moment.", "c8a8ff");
            }
            else
            {
                st = S.Recover;
                t = 0;
            }
        }

        /// <summary>
        /// Aims at where the target will be 0.35 s ahead, capped at attackRange from the herald.
        /// Example: a target 6 m away moving 4 m/s gets a 1.4 m lead. If the led point is 9 m out
        /// and attackRange is 7, it is pulled back to 7 m along the same line. Unlike the pulse,
        /// this sets no riftCd.
        /// </summary>
        void HeraldSlab(Player target)
        {
            riftAct = 1;
            BeginAttack(target.Pos - Pos);
            Vector3 slabAt = target.Pos + target.vel * 0.35f;   // slab leads the target by 0.35s
            slabAt.y = 0;
            Vector3 d0 = slabAt - Pos;
            d0.y = 0;
            if (d0.magnitude > attackRange)
                slabAt = Pos + d0.normalized * attackRange;
            // The clamp starts from the target's position, not the herald's.
            if (Nav.SafeOn)
                slabAt = Nav.ClampTeleport(target.Pos, slabAt, NavSize.S, true);

            // st and t change only when this 1 s telegraph's delegate fires. The 1.7 m radius is
            // the same for the warning and the hit.
            tg = Telegraph.Circle(slabAt, 1.7f, 1f, TgColor, delegate
            {
                ImpactFlash.Spawn(slabAt + Vector3.up * 0.5f, RiftArt.Violet,
                    1.3f, 0.12f, true);
                Fx.Dust(slabAt, 10, 3.5f, Game.CurrentMapDust);
                Fx.Burst(slabAt + Vector3.up * 0.4f, Art.Hex("3a4a66"), 8, 4, 0.14f, 0.5f, 0.6f);
                Combat.Circle(slabAt, 1.7f, Team.Enemy, delegate(Unit u)
                {
                    DealDamage(u, dmg * 0.9f, u.Pos - slabAt, 3, 0f);
                });
                Snd("thud", 0.6f, 0.08f);
                st = S.Recover;
                t = 0;
            }, this);
        }

        void HeraldPulse(Player target)
        {
            // riftCd is rolled between 8 and 10.5 s, and a heavy attack token is taken for 2.2.
            riftCd = UnityEngine.Random.Range(8f, 10.5f);
            riftAct = 2;
            BeginAttack(target.Pos - Pos);
            AttackTokens.TakeHeavy(this, 2.2f);
            StartCoroutine(HeraldPulseRun(Pos));   // centre locks HERE, not on the pulse
        }

        /// <summary>
        /// Two stages around a fixed centre: a 7 m pull telegraphed for 1.1 s, then a 3.1 m slam
        /// telegraphed for 1.1 s. Each waiting loop, on death, stun or seizure, destroys the live
        /// telegraph, clears busy and returns to Chase unless dead.
        /// </summary>
        System.Collections.IEnumerator HeraldPulseRun(Vector3 c)
        {
            busy = true;
            st = S.Windup;
            t = 0;
            c.y = 0;
            // Waits one frame before committing, so a death, stun or seizure arriving in the same
            // frame aborts the pulse before any telegraph exists.
            yield return null;
            if (dead || Stunned || puppet)
            {
                busy = false;
                if (!dead)
                    st = S.Chase;
                yield break;
            }
            bool pulled = false, slammed = false;
            Snd("magic", 0.7f, 0.08f);
            tg = Telegraph.Circle(c, 7f, 1.1f, TgColor, delegate
            {
                // The delegate checks again, since the caster may have been interrupted after the
                // wait loop last ran.
                if (dead || Stunned || puppet)
                    return;
                pulled = true;
                float k = LiveConfig.F("rift.pull", 1f, 0f, 1.5f);
                Combat.Circle(c, 7f, Team.Enemy, delegate(Unit u)
                {
                    Vector3 into = c - u.Pos;
                    into.y = 0;
                    // dd is the distance left to 2.2 m from the centre, times k, and the knock
                    // speed is sqrt(2·decel·dd). Example: 6 m out, k = 1, off ice: dd = 3.8 and
                    // speed ≈ 14.6; on ice ≈ 7.3.
                    float dd = Mathf.Max(0, into.magnitude - 2.2f) * k;
                    // v^2 = 2 * decel * dd, with less deceleration on ice.
                    float decel = WorldGen.OnIce(u.Pos) ? 7f : 28f;
                    // When a unit stands almost on the centre, Vector3.forward replaces the
                    // near-zero pull direction.
                    DealDamage(u, dmg * 0.3f,
                        into.sqrMagnitude > 0.01f ? into : Vector3.forward,
                        Mathf.Sqrt(2f * decel * dd), 0f);
                    if (u is Player)
                        Hud.Tip("riftherald", "Herald of Weight", "Its gravity pulse drags you in, then it slams the inner ring. Dash out as soon as you land - then hit it while it rests on the ground.", "c8a8ff");
                });
                Fx.Ring(c + Vector3.up * 0.2f, RiftArt.Violet, 7f, 18, -9f, true, 0.16f);
                Snd("magic", 0.9f, 0.08f);
            });
            // tg becomes false once the telegraph object is destroyed, so this loop ends either
            // when the pull fires or when the telegraph is removed by any other path.
            while (tg && !pulled)
            {
                if (dead || Stunned || puppet)
                {
                    if (tg)
                        Destroy(tg.gameObject);
                    busy = false;
                    if (!dead)
                        st = S.Chase;
                    yield break;
                }
                yield return null;
            }
            if (!pulled)               // the telegraph went away without pulling
            {
                busy = false;
                if (!dead)
                    st = S.Chase;
                yield break;
            }
            // t restarts for the slam stage and is advanced in the waiting loop below.
            t = 0;
            bool slabs = RiftTier >= 3;   // from tier 3 the slam also drops radial slabs
            tg = Telegraph.Circle(c, 3.1f, 1.1f, TgColor, delegate
            {
                slammed = true;
                ImpactFlash.Spawn(c + Vector3.up * 0.6f, RiftArt.Violet,
                    2f, 0.16f, true);
                RingWave.Spawn(c, RiftArt.Violet, 3.1f * 1.5f, 0.36f,
                    0.4f, 0.4f);
                Fx.Dust(c, 16, 5f, Game.CurrentMapDust);
                Combat.Circle(c, 3.1f, Team.Enemy, delegate(Unit u)
                {
                    DealDamage(u, dmg * 1.35f, u.Pos - c, 9, 0.2f);
                });
                Snd("heavy", 1f, 0.08f);
                PixelCamera.Shake(0.25f);
                if (slabs)
                {
                    // Four slabs sit 90° apart on a 4.6 m ring, outside the 3.1 m slam, rotated by
                    // a random offset in [0, 2π). A point that is not walkable or lies in a safe
                    // zone gets no slab. Each slab warns for 0.6 s and deals 0.6 × dmg within 1.2
                    // m.
                    float off = UnityEngine.Random.value * 6.2832f;
                    for (int i = 0; i < 4; i++)
                    {
                        float a = off + i * Mathf.PI * 0.5f;
                        Vector3 sp = c + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 4.6f;
                        if (World.Walkable(sp) && !World.InSafeZone(sp))
                        {
                            Telegraph.Circle(sp, 1.2f, 0.6f, TgColor, delegate
                            {
                                Fx.Burst(sp + Vector3.up * 0.4f, Art.Hex("3a4a66"), 6, 3, 0.14f, 0.4f, 0.6f);
                                Combat.Circle(sp, 1.2f, Team.Enemy, delegate(Unit u)
                                {
                                    DealDamage(u, dmg * 0.6f, u.Pos - sp, 3f, 0f);
                                });
                            }, this);
                        }
                    }
                }
            }, this);
            while (tg && !slammed)
            {
                if (dead || Stunned || puppet)
                {
                    // Never leave the telegraph burning after the caster died or was interrupted.
                    if (tg)
                        Destroy(tg.gameObject);
                    busy = false;
                    if (!dead)
                        st = S.Chase;
                    yield break;
                }
                t += Time.deltaTime;
                yield return null;
            }
            busy = false;
            // A puppet skips the opening and the recover: its seized body does not take them.
            if (dead || puppet)
                yield break;
            if (!slammed)
            {
                // The telegraph was torn down without the slam landing.
                st = S.Chase;
                yield break;
            }
            // The slam leaves a 1.6 s opening and a recover that starts at t = -1.
            RiftOpening(1.6f);
            st = S.Recover;
            t = -1f;
        }

        // Executioner's guillotine: a long rectangle along the locked lane.
        void ExecGuillotine(Player target)
        {
            // riftCd is rolled between 6.5 and 8.5 s. Origin and direction are copied now, so the
            // blade stays on the lane marked at cast time even if the enemy moves.
            riftCd = UnityEngine.Random.Range(6.5f, 8.5f);
            riftAct = 1;
            BeginAttack(target.Pos - Pos);
            AttackTokens.TakeHeavy(this, 1.3f);
            Vector3 o = Pos;
            Vector3 d = lockDir;
            float len = 9.5f;
            // Trim the blade to the open length along the committed lane.
            if (Nav.SafeOn)
                len = Mathf.Max(2f, Mathf.Min(len, Nav.OpenLength(o, d, len, NavSize.S)));
            // The tier is read once at cast time, so the delegate uses that value.
            int tier = RiftTier;
            tg = Telegraph.Rect(o, d, len, 1.9f, 1.3f, TgColor, delegate
            {
                // side is the horizontal perpendicular of the lane. Each victim is knocked toward
                // whichever side of the lane it stands on, and a unit exactly on the line goes to
                // the positive side.
                Vector3 side = Vector3.Cross(Vector3.up, d);
                // Bursts fall at five evenly spaced points, from the origin to the blade's end.
                for (int i = 0; i <= 4; i++)
                    Fx.Burst(o + d * (len * i / 4f) + Vector3.up * 0.3f, RiftArt.Violet, 5, 4, 0.1f, 0.4f, 0.6f);
                ImpactFlash.Spawn(o + d * 1.2f + Vector3.up * 0.8f,
                    Color.Lerp(RiftArt.Violet, Color.white, 0.5f), 2f, 0.16f, true);
                Combat.Rect(o, d, len, 1.9f, Team.Enemy, delegate(Unit u)
                {
                    DealDamage(u, dmg * 1.45f, side * (Vector3.Dot(u.Pos - o, side) >= 0f ? 1f : -1f), 6, 0);
                });
                Snd("heavy", 1f, 0.08f);
                Snd("slash", 0.6f, 0.08f);
                PixelCamera.Shake(0.3f);
                if (tier >= 2)        // arcane fields along the line
                {
                    // Three arcane ground fields are placed at one quarter, one half and three
                    // quarters of the blade length. slow is set only when GroundField.Spawn
                    // returns a field.
                    for (int i = 1; i <= 3; i++)
                    {
                        GroundField gf = GroundField.Spawn(o + d * (len * i / 4f),
                            0.9f, dmg * 0.12f, 3f, Element.Arcane, Team.Enemy,
                            this, false, true);
                        if (gf)
                            gf.slow = 0.3f;
                    }
                }
                if (tier >= 4)        // ...and a crossing strike through the middle
                {
                    // The crossing blade starts 3 m to one side of the lane's midpoint and runs 6
                    // m along side, so it is centred on the midpoint. It knocks each victim along
                    // d, toward the end of the lane nearer to it.
                    Vector3 mid = o + d * (len * 0.5f);
                    Vector3 co = mid - side * 3f;
                    Telegraph.Rect(co, side, 6f, 1.4f, 0.75f, TgColor, delegate
                    {
                        for (int i = 0; i <= 3; i++)
                            Fx.Burst(co + side * (2f * i) + Vector3.up * 0.3f, RiftArt.Violet, 4, 4, 0.1f, 0.4f, 0.6f);
                        Combat.Rect(co, side, 6f, 1.4f, Team.Enemy, delegate(Unit u)
                        {
                            DealDamage(u, dmg * 0.9f, d * (Vector3.Dot(u.Pos - mid, d) >= 0f ? 1f : -1f), 5, 0);
                        });
                        Snd("slash", 0.7f, 0.08f);
                    }, this);
                }
                RiftOpening(1.5f);          // the blade buries itself: an opening
                st = S.Recover;
                // t starts at -0.9, which lengthens the recover.
                t = -0.9f;
                if (target && !target.dead)
                    Hud.Tip("riftexecutioner", "Rift Executioner", "The guillotine falls along the marked line - step out of it, then punish: its blade sticks in the ground for a moment.", "c8a8ff");
            }, this);
        }

        /// <summary>
        /// A 150° cone 4 m deep, warned for 0.85 s along the locked direction. From tier 4 the
        /// first stroke's delegate places a second cone warned for 0.55 s, swept the other way
        /// (-1), dealing 0.8 × dmg. st becomes Recover as soon as the first stroke lands, while the
        /// return stroke is still pending.
        /// </summary>
        void ExecCleave(Player target)
        {
            riftAct = 2;
            BeginAttack(target.Pos - Pos);
            Vector3 o = Pos;
            Vector3 d = lockDir;
            bool back = RiftTier >= 4;   // from tier 4 a return stroke follows
            tg = Telegraph.Cone(o, d, 4f, 150f, 0.85f, TgColor,
                delegate {
                    SlashFx.Spawn(o, d, 3.6f, 150f, Color.Lerp(RiftArt.Violet, Color.white, 0.35f), 1, 0.16f, 1.6f, 0);
                    Combat.Cone(o, d, 4f, 150f, Team.Enemy, delegate(Unit u)
                        { DealDamage(u, dmg, u.Pos - o, 7, 0); });
                    Snd("slash", 0.8f, 0.08f);
                    if (back)
                    {
                        Telegraph.Cone(o, d, 4f, 150f, 0.55f, TgColor,
                            delegate {
                                SlashFx.Spawn(o, d, 3.6f, 150f, Color.Lerp(RiftArt.Violet, Color.white, 0.35f), -1, 0.16f, 1.4f, 0);
                                Combat.Cone(o, d, 4f, 150f, Team.Enemy,
                                    delegate(Unit u) { DealDamage(u, dmg * 0.8f, u.Pos - o, 6, 0); });
                                Snd("slash", 0.6f, 0.08f);
                            }, this);
                    }
                    st = S.Recover;
                    t = back ? -0.5f : 0;   // the doubled pass gets a longer recover
                }, this);
        }

        /// <summary>
        /// Modifies the hit in place. Order matters: while the enemy is open, the open multiplier
        /// applies and returns, so an open Bastion is never shielded.
        /// </summary>
        private void RiftDamage(ref Hit h)
        {
            if (h.isDot)
                return;               // damage over time is never modified

            // While open, every hit lands harder.
            if (riftOpenT > 0f)
            {
                h.amount *= LiveConfig.F("rift.open", 1.25f, 1f, 2f);
                return;
            }
            // Only a standing, ready Bastion blocks with its shield.
            if (kind != EnemyKind.RiftBastion || Stunned || staggerT > 0f || knockdownT > 0f)
                return;
            // The attack direction comes from the source's position, or from the reversed hit
            // direction when there is no source. It is flattened, and a near-zero result skips the
            // block.
            Vector3 fromSrc = h.source ? h.source.Pos - Pos : -h.dir;
            fromSrc.y = 0;
            if (fromSrc.sqrMagnitude < 0.01f)
                return;
            // Below 62° from facing counts as frontal, a 124° arc; above 120° counts as the rear,
            // and between the two the hit is unchanged. Example: a 100 blow from the front with
            // the block factor at 0.5 becomes 50, a shot at 0.1 becomes 10, and a rear hit becomes
            // 115.
            float off = Vector3.Angle(transform.forward, fromSrc);
            if (off < 62f)
            {
                // Frontal hits are blocked: shots mostly, blows by half.
                h.amount *= h.projectile ? LiveConfig.F("rift.shot", 0.1f, 0f, 1f)
                    : LiveConfig.F("rift.block", 0.5f, 0.1f, 1f);
                h.knock *= VesselLungeTime;
                h.stun *= 0.3f;
                h.sfx = "block";
                Fx.Burst(Pos + Vector3.up * 1.4f + transform.forward * 0.9f,
                    Art.Hex("e8dcc0"), 5, 3f, 0.08f, 0.3f, 0.6f);
                // riftMsgT throttles the floating warning to once every 1.6 s.
                if (Time.time > riftMsgT)
                {
                    riftMsgT = Time.time + 1.6f;
                    Hud.Float(Pos + Vector3.up * (height + 0.4f), "SHIELDED - flank it!", Art.Hex("e8dcc0"), 0.85f);
                }
                if (h.source is Player)
                    Hud.Tip("riftbastion", "Split Bastion", "Its shield stops shots and halves blows from the front, and it turns slowly: get around it. When its axe sticks in the ground, it is open.", "e8dcc0");
            }
            else if (off > 120f)
                h.amount *= 1.15f;   // vulnerable rear
        }

        /// <summary>
        /// Runs every frame. It counts down the open window and clears riftAct once the enemy is
        /// idle, returning, or chasing and not busy. It pushes act, open and stun to the rig; for a
        /// puppet these come from netCode, with 6 or 7 reading as stunned.
        /// </summary>
        void RiftFlair(float dt)
        {
            if (riftOpenT > 0f) riftOpenT -= dt;
            if (!puppet && !busy && (st == S.Chase || st == S.Idle || st == S.Return))
                riftAct = 0;
            if (st == S.Idle || st == S.Return)
                riftHeadingSet = false;
            RiftRig rr = RiftBody;
            if (rr)
            {
                rr.act = puppet ? 0 : riftAct;
                rr.open = !puppet && riftOpenT > 0f ? 1f : 0f;
                rr.stun = (puppet ? netCode == 6 || netCode == 7 : Stunned || staggerT > 0f || knockdownT > 0f) ? 1f : 0f;
            }
            // An active, hostile Bastion that is not a soul or a puppet calls RiftStopShots on
            // each frame it is not idle.
            if (!puppet && !dead && soulMode == SoulMode.None
                && team == Team.Enemy && kind == EnemyKind.RiftBastion && st != S.Idle)
                RiftStopShots();
        }

        private bool RiftDieEarly()
        {
            // Returns false in every case.
            return false;
        }

        private void RiftDie(bool credit)
        {
            // The open window is cleared on death. Elite enemies and Executioners also send a ring
            // of 3.5 × radius and a camera shake.
            riftOpenT = 0f;            // a dying rift enemy must not still read "open"
            if (elite || kind == EnemyKind.RiftExecutioner)
            {
                RingWave.Spawn(Pos, RiftArt.Violet, radius * 3.5f, 0.45f, 0.45f, 0.3f);
                PixelCamera.Shake(VesselLungeTime);
            }
        }

        public bool SharedLootObserved
        {
            get; private set;
        }

        public bool PersonalLootSource
        {
            get; private set;
        }

        /// <summary>
        /// Marks the enemy as a personal loot source and returns true. It refuses a networked enemy
        /// (netId not 0), a puppet, an enemy already seen as shared loot, or one with
        /// activitySharedIdentity.
        /// </summary>
        internal bool MarkPersonalDailySource()
        {
            if (netId != 0 || puppet || SharedLootObserved || activitySharedIdentity)
                return false;
            PersonalLootSource = true;
            return true;
        }

        public void ObserveSharedLoot()
        {
            // Does nothing for a personal source, for a local enemy (netId 0), or when shared loot
            // is neither available nor required. Since personal sources need netId 0 and this
            // needs a nonzero netId, the two flags never both come from these methods.
            if (PersonalLootSource || netId == 0 ||
                (!CoreSharedLoot.Available && !Net.SharedLootRequired))
                return;
            if (Net.Connected)
                SharedLootObserved = true;
        }

        // Soul mode: summoned souls fighting for a player.

        public static Color SoulColor(int tier)
        {
            // Tier 2 and above is violet, tier 1 gold, and anything lower, negatives included,
            // teal.
            return tier >= 2 ? SoulViolet : tier == 1 ? SoulGold : SoulTeal;
        }

        public Color SoulTint
        {
            get
            {
                return soulMode == SoulMode.Thrall
                    ? ThrallGreen(soulTier) : SoulColor(soulTier);
            }
        }

        public static Color ThrallGreen(int tier)
        {
            return tier >= 2 ? Art.Hex("b8ff72") : tier == 1 ? Art.Hex("5cff94") : Art.Hex("36e88a");
        }

        public bool SoulLeaving
        {
            get { return soulLeaving; }
        }

        public float SoulLeft
        {
            get { return soulLife; }
        }

        public float SoulLeft01
        {
            // A fraction of the remaining life: 3 s left of 12 gives 0.25. A zero maximum gives 0
            // instead of dividing.
            get { return soulLifeMax > 0f ? Mathf.Clamp01(soulLife / soulLifeMax) : 0f; }
        }

        public Archetype Arch { get { return def.arch; } }
        // The catalogued speed, not the run's.
        public float BaseSpeed { get { return def.speed; } }

        /// <summary>
        /// spawningSoul is raised only around Spawn, and finally lowers it even if Spawn throws.
        /// </summary>
        public static Enemy SpawnSoul(EnemyKind k, Vector3 pos, int level, int tier,
            SoulMode mode, SoulreaperKit kit, float life)
        {
            spawningSoul = true;
            Enemy e;
            try
            {
                e = Spawn(k, pos, level, false, false, RareId.None);
            }
            finally
            {
                spawningSoul = false;
            }
            // A soul is not a numbered world enemy: drop the netId Spawn gave it.
            ByNet.Remove(e.netId);
            e.netId = 0;
            e.ownerId = "";
            e.soulMode = mode;
            e.soulTier = tier;
            e.soulKit = kit;
            e.team = Team.Player;
            e.puppet = false;
            e.st = S.Chase;
            e.netCode = e.shownCode = 1;
            e.t = 0;
            e.soulLife = e.soulLifeMax = life;
            e.atkCd = 0.35f;
            e.home = e.transform.position;
            if (mode != SoulMode.Thrall)
            {
                e.emergeT = 0f;
            }
            // The tier makes the soul bigger; vessels are clamped to a narrower size range.
            float vh = Mathf.Max(0.4f, e.def.height);
            float sc = Mathf.Clamp(vh, mode == SoulMode.Vessel ? 1.35f : 1.0f,
                mode == SoulMode.Vessel ? 3.1f : 3.6f) / vh
                * (tier >= 2 ? 1.25f : tier == 1 ? 1.12f : 1f);
            e.transform.localScale = Vector3.one * sc;
            // radius and height are scaled with the transform, so reach, glow placement and
            // collision match the new size.
            e.radius *= sc;
            e.height *= sc;
            e.SoulLook();
            return e;
        }

        /// <summary>
        /// Applies the tint, glow and markings. A thrall's sigil lasts its full life plus 0.6 s, a
        /// vessel's lasts 60 s, and a runner gets none. The hit flash is the tint × 2.4, and the
        /// name gets an Exalted or Greater prefix by tier.
        /// </summary>
        void SoulLook()
        {
            Color c = SoulTint;
            SoulGlow();
            if (soulMode == SoulMode.Thrall)
            {
                ThrallAura.Dress(visual, soulTier);
                ThrallMark.Attach(this, soulTier);
            }
            if (soulMode == SoulMode.Thrall)
                SoulSigil.Spawn(Pos, 0.8f + radius, c, soulLifeMax + 0.6f, true, 1.1f, transform);
            else if (soulMode == SoulMode.Vessel)
                SoulSigil.Spawn(Pos, 1.1f + radius, c, 60f, true, 1.2f, transform);
            flashColor = new Color(c.r * 2.4f, c.g * 2.4f, c.b * 2.4f);
            displayName = (soulTier >= 2 ? "Exalted " : soulTier == 1 ? "Greater " : "")
                + def.name + " Soul";
        }

        void SoulGlow()
        {
            SetGlow(SoulTint * (soulMode == SoulMode.Vessel ? 0.3f
                : soulMode == SoulMode.Runner ? 0.5f : 0.5f));
        }

        /// <summary>
        /// Checks run in order: a leaving soul is skipped, status effects tick, and a broken bind
        /// is dismissed. A ghost owner keeps the soul invulnerable at full hp. Then life drains and
        /// knockdown recovery revives the rigs before the per-mode branch.
        /// </summary>
        void SoulTick(float dt)
        {
            if (soulLeaving)
                return;                // the dismissal animation owns this body
            TickStatus(dt);
            Player owner = soulKit != null ? soulKit.p : null;
            // The bind holds only while the kit's player exists and still has this exact kit.
            if (soulKit == null || !owner || owner.kit != soulKit)
            {
                SoulDismiss(true);     // the bind broke
                return;
            }
            if (owner.ghost)
            {
                invuln = 999;
                hp = maxHp;
            }
            soulLife -= dt;
            if (knockdownT > 0f)
            {
                knockdownT -= dt;
                if (knockdownT <= 0f)
                {
                    if (hr) hr.Revive();
                    if (wr) wr.Revive();
                    Fx.Dust(Pos, 6, 2.5f, Game.CurrentMapDust);
                }
            }

            if (soulMode == SoulMode.Vessel)
            {
                if (!owner || owner.dead)
                {
                    SoulDismiss(false);
                    return;
                }
                // A vessel is also dismissed once its life runs out, or while its owner is a ghost
                // and Ghosts.OthersFx is not zero.
                if (soulLife <= 0f || owner.ghost && Ghosts.OthersFx != 0)
                {
                    SoulDismiss(true);
                    return;
                }
                // The vessel rides with its owner and cannot be harmed.
                invuln = 999;
                hp = maxHp;
                knockVel = Vector3.zero;
                // Sits on the owner. The rotation eases by 1 - e^(-18·dt), about 26 % of the
                // remaining turn at 60 fps, and this holds the same at any frame rate. Velocity
                // copies the owner's horizontal speed, capped at 10.24.
                transform.position = owner.Pos;
                transform.rotation = Quaternion.Slerp(transform.rotation, owner.transform.rotation, 1f - Mathf.Exp(-18f * dt));
                Vector3 hv = new Vector3(owner.vel.x, 0f, owner.vel.z);
                float hs = hv.magnitude;
                vel = Vector3.ClampMagnitude(hv, 10.24f);
                // The animation blend reaches 1 at 1.4 × speed, and the stride cadence never drops
                // below 1.
                SetAnim(Mathf.Clamp01(hs / Mathf.Max(1f, speed * 1.4f)));
                if (hr) hr.cadence = Mathf.Max(1f, hs / Mathf.Max(0.5f, speed));
                if (wr) wr.cadence = Mathf.Max(1f, hs / Mathf.Max(0.5f, speed));
                PuppetPose(dt);
                t = codeT;
                if (Time.frameCount % 4 == 0)
                    Fx.Glow(Pos + Vector3.up * height * UnityEngine.Random.value,
                        SoulTint, 1, radius * 0.7f, 0.9f, 0.08f, 0.6f);
                return;
            }

            // Non-vessel souls are dismissed once life runs out or the owner is missing or dead.
            if (soulLife <= 0f || !owner || owner.dead)
            {
                SoulDismiss(true);
                return;
            }
            if (soulMode == SoulMode.Runner)
            {
                RunnerTick(dt, owner);
                return;
            }
            ThrallTick(dt, owner);
        }

        /// <summary>
        /// Reach is both radii plus a gap set by archetype, with 0.5 standing in for a missing foe.
        /// Example: a melee thrall of radius 0.5 against a foe of radius 0.6 gets 0.5 + 0.6 + 1.1 =
        /// 2.2.
        /// </summary>
        float ThrallReach(Unit foe)
        {
            float reach = def.arch == Archetype.Ranged || def.arch == Archetype.Support ? 7.5f
                : def.arch == Archetype.Slam ? 1.7f
                : def.arch == Archetype.Totem ? 6f : 1.1f;
            return radius + (foe ? foe.radius : 0.5f) + reach;
        }

        // ----- Soul Thrall: her ground unit -----
        void ThrallTick(float dt, Player owner)
        {
            atkCd -= dt;
            Vector3 mv = Vector3.zero;
            // Past 26m from the owner the thrall teleports back beside her.
            if ((owner.Pos - Pos).sqrMagnitude > 676f)
            {
                Fx.Glow(Pos + Vector3.up, SoulTint, 10, 0.5f, 1.4f, 0.12f, 1.2f);
                transform.position = World.Resolve(World.NearestWalkable(
                    owner.Pos - owner.transform.forward * 2f, 60), radius);
                Fx.Glow(Pos + Vector3.up, SoulTint, 10, 0.5f, 1.4f, 0.12f, 1.2f);
                soulFoe = null;
                st = S.Chase;
                t = 0;
            }

            // The strike fires only at the end of the windup and only if the foe is still alive.
            if (st == S.Windup)
            {
                t += dt;
                if (soulFoe && !soulFoe.dead)
                    FaceToward(soulFoe.Pos, dt);
                if (t >= soulStrikeDur)
                {
                    st = S.Recover;
                    t = 0;
                    if (soulKit != null && soulFoe && !soulFoe.dead)
                        soulKit.ThrallStrike(this, soulFoe);
                }
            }
            else if (st == S.Recover)
            {
                t += dt;
                if (t >= RecoverTime * 0.75f) { st = S.Chase; t = 0; }
            }
            else
            {
                // The foe is searched for again every 0.25 s, or at once when it is lost or dead.
                soulSearchT -= dt;
                if (soulSearchT <= 0 || !soulFoe || soulFoe.dead)
                {
                    soulSearchT = 0.25f;
                    soulFoe = soulKit != null ? soulKit.ThrallTarget(this) : null;
                }
                if (soulFoe)
                {
                    Vector3 to = soulFoe.Pos - Pos;
                    to.y = 0f;
                    float reach = ThrallReach(soulFoe);
                    if (to.magnitude > reach)
                        mv = to.normalized * ThrallSpeed;
                    else
                    {
                        FaceToward(soulFoe.Pos, dt);
                        if (atkCd <= 0f)
                        {
                            // The windup length and the next cooldown both come from the kit for
                            // this archetype.
                            st = S.Windup;
                            t = 0;
                            tellShown = false;
                            soulStrikeDur = SoulreaperKit.StrikeWindup(def.arch);
                            atkCd = SoulreaperKit.StrikeRate(def.arch);
                        }
                    }
                }
                else
                {
                    // With no foe, it heads for soulSlot turned by the owner's yaw, stops within
                    // 1.4 m and slows on approach. At 1.5 m away the speed is min(ThrallSpeed,
                    // 4.5).
                    Vector3 want = owner.Pos + Quaternion.Euler(0f,
                        owner.transform.eulerAngles.y, 0f) * soulSlot - Pos;
                    want.y = 0f;
                    if (want.magnitude > 1.4f)
                        mv = want.normalized * Mathf.Min(ThrallSpeed, want.magnitude * 3f);
                }
            }

            // netCode mirrors the state so the pose logic can read it.
            netCode = (int)st;
            PuppetPose(dt);
            // If the glow has been cleared to black, the soul glow is applied again.
            if (glowColor == Color.black)
                SoulGlow();
            ApplyMove(mv, dt);
            // An afterimage is left every 0.32 s while the thrall moves faster than 1 m/s and is
            // visible.
            if ((soulTrailT -= dt) <= 0f && mv.sqrMagnitude > 1f && visual && visual.gameObject.activeSelf)
            {
                soulTrailT = 0.32f;
                Afterimage.Spawn(visual, SoulTint, 0.3f);
            }
            if (Time.frameCount % 5 == 0)
                Fx.Glow(Pos + Vector3.up * height * (0.3f + UnityEngine.Random.value * 0.6f),
                    SoulTint, 1, radius * 0.6f, 0.8f, 0.07f, 0.55f);

            // In the last 2 s the body blinks 7 times a second, and 14 times under 0.8 s. It is
            // hidden while the cycle's fraction is at or below 0.18.
            if (soulLife < 2f && visual)
                visual.gameObject.SetActive((Mathf.Repeat(soulLife * (soulLife < 0.8f ? 14f : 7f), 1f) > 0.18f));
        }

        float ThrallSpeed
        {
            // Never slower than 5.2, otherwise 1.2 × the catalogued speed.
            get { return Mathf.Max(5.2f, def.speed * 1.2f); }
        }

        void FaceToward(Vector3 at, float dt)
        {
            // Turns at no more than 720° per second, and ignores points within 0.1 m, where the
            // direction is unreliable.
            Vector3 f = at - Pos;
            f.y = 0;
            if (f.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation,
                    Quaternion.LookRotation(f), 720f * dt);
        }

        /// <summary>
        /// The offset is held in the owner's yaw frame; ThrallTick uses it when there is no foe.
        /// </summary>
        public void SetEscortSlot(Vector3 local)
        {
            soulSlot = local;
        }

        // One charge in a world-space direction chosen by the caller.
        public void Run(Vector3 dir, float speed)
        {
            // The direction is normalized and the soul turns to face it at once; the speed is kept
            // in soulRunSpeed.
            soulDir = dir.normalized;
            soulRunSpeed = speed;
            st = S.Chase;
            netCode = 1;
            transform.rotation = Quaternion.LookRotation(soulDir);
        }
    }
}
