/*
 * Runs the attacks and pacing of the Sheafback and the Born kinds, and the wrath gauge that builds
 * toward a Sheafback's big blow. Most attacks follow one pattern: BeginAttack, a windup scaled by
 * ElyRule.WindupMul, a rig flag, and a Telegraph whose callback deals the damage through Combat
 * and puts the body into S.Recover, then cooldowns and atkCd. WrathFrame and WrathDeaths feed
 * blNumber from lost HP and nearby deaths, and a full gauge starts the WrathPeal coroutine, which
 * holds busy and blPealing until BlEnd. Born kinds take their stats from BornDef and their rig
 * from BornVisual, and BornChase hands each kind to its own brain.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
    public partial class Enemy : Unit {
        // ---- shared sheaf volley and hug ------------
        void SheafVolley(Player p) {
            // The origin, each direction and each length are captured per lane, so every strike
            // lands where its telegraph was drawn even if the body moves during the windup.
            Vector3 o = Pos;
            Vector3 dir = Flat(p.Pos - o);
            BeginAttack(dir);
            float wt = 0.8f * ElyRule.WindupMul(this);
            if (blRig) blRig.volley = 1f;
            for (int i = 0; i < 6; i++) {
                // Six lanes at 60 degree steps cover the full circle; lane 0 points straight at
                // the player.
                Vector3 d = Quaternion.Euler(0f, 60f * i, 0f) * dir;
                float len = 7f;
                // With nav safety on, a lane is cut to its open length but never below 1.5: a wall
                // at 3 gives 3, and a wall at 0.5 still gives 1.5.
                if (Nav.SafeOn) len = Mathf.Max(1.5f, Mathf.Min(len, Nav.OpenLength(o, d, len, NavSize.S)));
                // Only the sixth lane's callback resets the rig, plays the burst and sound, and
                // ends the attack in Recover.
                bool last = i == 5;
                Telegraph rect = Telegraph.Rect(o, d, len, 0.6f, wt, BlCol, () => {
                    Combat.Rect(o, d, len, 0.6f, Team.Enemy, (Unit u) => BlHit(u, 0.7f, d, 2f));
                    if (last) {
                        if (blRig) blRig.volley = 0f;
                        Fx.Burst(o + Vector3.up * 1.8f, Art.Hex("5a5266"), 10, 7f, 0.09f, 0.4f,  0.2f);
                        Snd("dash", 0.45f, 0.08f);
                        st = S.Recover; t = 0f;
                    }
                });
                // tg keeps only the sixth rectangle.
                if (last) tg = rect;
            }
            // The volley uses the same blCdB slot that WrathSweep sets, so either one delays the
            // other.
            blCdB = 6f;
            // atkCd outlasts the windup by 0.4 s; with a WindupMul of 1 that is 0.8 + 0.4 = 1.2 s.
            atkCd = wt + 0.4f;
        }

        void SheafHug() {
            BeginAttack(transform.forward);
            // The hug circle is centred 0.8 ahead of the body, flattened to the ground.
            Vector3 c = Pos + transform.forward * 0.8f; c.y = 0f;
            // ClampTeleport pulls the centre back to a reachable point when it would fall past a
            // wall.
            if (Nav.SafeOn) c = Nav.ClampTeleport(Pos, c, NavSize.S);
            float wt = 0.9f * ElyRule.WindupMul(this);
            if (blRig) blRig.hug = 1f;
            tg = Telegraph.Circle(c, 2.4f, wt, BlCol, () => {
                if (blRig) blRig.hug = 0f;
                ImpactFlash.Spawn(c + Vector3.up * 1.2f, Art.Hex("ffb04a"), 1.2f, 0.12f);
                // Knockback points from the circle's centre to each unit hit, so everyone is
                // pushed outward.
                Combat.Circle(c, 2.4f, Team.Enemy, u => BlHit(u, 1.3f, u.Pos - c, 4f));
                Snd("heavy", 0.5f, 0.08f);
                st = S.Recover; t = 0f;
            });
            // The hug is the only attack here that sets blCdC.
            blCdC = 5f;
            atkCd = wt + 0.4f;
        }

        // ---- [HOLLOW NUMBER] and the blow ----------------------------------
        /// <summary>Count toward the blow, and cash a full one.</summary>
        void WrathFrame(float dt, bool night) {
            // A negative blHpSeen means nothing has been seen yet, so the first frame counts no
            // loss; healing gives a negative loss, which is never added.
            float lost = blHpSeen < 0f ? 0f : blHpSeen - hp;
            blHpSeen = hp;
            bool veil = night && ElyRule.Hushed(this);   // the count stands still on a kept night; only the hold lapses
            if (night && !veil) {
                // Loss is counted as a percentage of max HP: with maxHp 2000, losing 100 adds 5.
                // Max(1, maxHp) keeps a zero max from dividing by zero.
                if (lost > 0f) blNumber += lost / Mathf.Max(1f, maxHp) * 100f;   // landing a hit on it building toward the blow
                // After the delay with no hurt (default 2 s, range 1 to 4), the gauge drains at
                // the decay rate per second (default 5), so a full 100 empties in 20 s. By day
                // this frame neither builds nor drains it.
                if (Time.time - lastHurtTime > LiveConfig.F("ely.wrath.delay", 2f, 1f, 4f)) blNumber -= LiveConfig.F("ely.wrath.decay", 5f, 2f, 10f) * dt;
            }
            // The clamp runs every frame, so even a gauge raised elsewhere stays within 0 to 100.
            blNumber = Mathf.Clamp(blNumber, 0f, 100f);
            // Only a gauge at exactly 100 goes on, and blPealing stops a second peal from starting
            // while one runs.
            if (blNumber < 100f || blPealing) return;
            // Each return below leaves blNumber at 100, so the blow fires on the first frame when
            // every check passes.
            if (busy || st == S.Windup || st == S.Lunge) return;   // never mid-commit; the count holds
            if (elyDawnstruck) return;                   // this one stood at the dawn
            if (!ElyRule.CanStartAttack(this)) return;
            if (ElyTurn.HoldsAttacks(this)) return;              // revived and not yet seem: no blow
            Player p = Target;
            // only when engaging — not home, not patrolling, not mid-swing. The count holds until then.
            if (!p || (p.Pos - Pos).sqrMagnitude >= 14f * 14f) {
                // With no target, or a target 14 units or more away, the peal may start only while
                // chasing; a target nearer than 14 lets it start from any state that passed the
                // checks above.
                if (st != S.Chase) return;
            }
            // a second heavy may not queue behind another's
            // 0.3s+1.4s telegraph. The count holds.
            if (!AttackTokens.HeavyFree(this)) return;
            // Unity runs the coroutine up to its first yield at once, so busy and blPealing are
            // already set when this call returns.
            StartCoroutine(WrathPeal());
        }

        /// <summary>Stamp a corpse's published markers onto the level when the body finishes going down. The
        /// gathering is the only thing that stamps bodies, so it holds the per-tick scan apart from the death.</summary>
        void WrathDeaths() {
            // Without a tracking array there is nothing to stamp and no rescan.
            if (blTrack == null) return;
            int n = 0;
            // Each body tracked last time is consumed and cleared; it counts only if it is now
            // dead and its corpse rig has reached deadPose.
            for (int i = 0; i < blTrackN; i++) {
                Enemy e = blTrack[i]; blTrack[i] = null;
                if (e != null && e.dead && e.crig && e.crig.deadPose) n++;
            }
            if (n > 0) {
                bool night = BlNight;
                if (!night || !ElyRule.Hushed(this)) {
                    // a held night keeps what it has counted; it cannot add a new body or kick the breath off
                    blNumber = Mathf.Min(100f, blNumber + n * (night ? LiveConfig.F("ely.wrath.deathNight", 10f, 5f, 20f) : LiveConfig.F("ely.wrath.death", 20f, 10f, 34f)));
                    if (blRig) blRig.mantleKick = 1f;
                }
            }
            // The list is rebuilt from scratch for the next call, up to the array's capacity.
            blTrackN = 0;
            Vector3 pos = Pos;
            for (int i = 0; i < Active.Count && blTrackN < blTrack.Length; i++) {
                Enemy e = Active[i];
                // Props, illusions, bosses, dead ones, any enemy with a soul mode and this enemy
                // itself are never tracked.
                if (!e || e == this || e.dead || e.isProp || e.illusion || e.isBoss || e.soulMode != SoulMode.None) continue;
                Vector3 d = e.Pos - pos; d.y = 0f;
                // 100 is 10 squared, so only enemies within 10 units on the ground plane are
                // tracked.
                if (d.sqrMagnitude > 100f) continue;
                blTrack[blTrackN++] = e;
            }
        }
        /// <summary>
        /// Approach runs first, so desired movement is set even on frames when an attack starts.
        /// </summary>
        void WrathChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul) {
            desired = Approach(to, dist, attackRange, dt, ref spdMul);
            if (!BlReady) return;
            if (blPealing) return;
            // At night the sweep comes first, within 4 units plus the player's radius; otherwise
            // the slam takes a slightly longer reach of 4.2.
            if (BlNight && blCdB <= 0f && dist <= 4f + p.radius && BeyondToken()) {
                WrathSweep(p); return;
            }
            if (blCdA <= 0f && dist <= 4.2f + p.radius) {
                // A slam that is ready but cannot get past BeyondToken leaves the body to keep
                // approaching.
                if (!BeyondToken()) return;
                WrathSlam(p);
            }
        }

        IEnumerator WrathPeal() {
            busy = true;
            blPealing = true;
            Player p = Target;
            BeginAttack(p ? p.Pos - Pos : transform.forward);
            bool night = BlNight;
            // The heavy token covers the 0.3 s tell plus the ring's scaled windup: with a
            // WindupMul of 1 it is held for 1.7 s.
            float wm = ElyRule.WindupMul(this);    // 0.3 s floor + 1.4 s window
            AttackTokens.TakeHeavy(this, 0.3f + 1.4f * wm);
            Snd("chime", 0.45f, 0.08f);
            float held = 0f;
            // The tell fills pealTell from 0 to 1 over 0.3 s and ends early on death or stun.
            while (held < 0.3f && !dead && !Stunned) {
                held += Time.deltaTime;
                if (blRig) blRig.pealTell = Mathf.Clamp01(held / 0.3f);
                yield return null;
            }
            // A death or stun during the tell skips the ring, but the cleanup below still runs.
            if (!dead && !Stunned) {
                const float R = 6f;
                Vector3 c = Pos; c.y = 0f;
                // The ring hits at 2.5 times damage at night and 2 times by day, before BlDealMul.
                float mul = night ? 2.5f : 2f;            // [solve reward] the loud answer is NIGHT 2.5
                bool done = false;
                var ring = Telegraph.Circle(c, R, 1.4f * wm, BlCol, () => {
                    done = true;
                    if (dead) return;
                    ImpactFlash.Spawn(c + Vector3.up * 1.5f, night ? Art.Hex("ffb04a") : Art.Hex("fff4d6"), 2.4f, 0.16f);
                    Fx.Ring(c, night ? Art.Hex("ff8a2a") : Art.Hex("fff4d6"), R, 26, 7f, true, 0.14f);
                    Fx.Dust(c, 20, 5f, Game.CurrentMapDust);
                    Combat.Circle(c, R, Team.Enemy, u => BlHit(u, mul, u.Pos - c, 6f));
                    // After the blow the gauge falls to 0 by day, or at night to the after value,
                    // 40 by default.
                    blNumber = night ? LiveConfig.F("ely.wrath.after", 40f, 0f, 60f) : 0f;
                    Snd("boom", EmergeDur, 0.08f);
                });
                tg = ring;
                // The wait ends when the callback has fired, the body dies, or the ring reference
                // tests false.
                while (!done && !dead && ring) {
                    if (blRig) blRig.pealTell = 1f;
                    yield return null;
                }
            }
            if (blRig) blRig.pealTell = 0f;
            blPealing = false;
            // Whatever came before, at least 0.8 s must pass before the next attack.
            atkCd = Mathf.Max(atkCd, 0.8f);
            BlEnd();
        }

        void WrathSlam(Player p) {
            Vector3 dir = Flat(p.Pos - Pos);
            BeginAttack(dir);
            // The slam centre sits 1.9 units toward the player.
            Vector3 c = Pos + dir * 1.9f; c.y = 0f;
            if (Nav.SafeOn) c = Nav.ClampTeleport(Pos, c, NavSize.S);
            float wt = 0.9f * ElyRule.WindupMul(this);
            if (blRig) blRig.slam = 1f;
            tg = Telegraph.Circle(c, 3f, wt, BlCol, () => {
                if (blRig) blRig.slam = 0f;
                ImpactFlash.Spawn(c + Vector3.up * 0.5f, BlNight ? Art.Hex("ffb04a") : Art.Hex("fff4d6"), 1.5f, 0.12f);
                Fx.Dust(c, 14, 4f, Game.CurrentMapDust);
                Combat.Circle(c, 3f, Team.Enemy, u => BlHit(u, 1.2f, u.Pos - c, 5f));
                Snd("heavy", 0.55f, 0.08f);
                st = S.Recover; t = 0f;
            });
            // blCdA is the slam's own slot, separate from the sweep and volley.
            blCdA = 5f;
            atkCd = wt + 0.5f;
        }

        void WrathSweep(Player p) {
            Vector3 o = Pos;
            Vector3 dir = Flat(p.Pos - o);
            BeginAttack(dir);
            float wt = 0.8f * ElyRule.WindupMul(this);
            if (blRig) blRig.sweep = 1f;
            // A 180 degree cone of radius 4 from the captured origin covers the whole front half.
            tg = Telegraph.Cone(o, dir, 4f, 180f, wt, BlCol, () => {
                if (blRig) blRig.sweep = 0f;
                SlashFx.Spawn(o + Vector3.up * 1.6f, dir, 3.8f, 180f, Art.Hex("ffb04a"), 1f, 0.18f, 1.2f, 0f);
                // Every unit hit is knocked along the swing direction, not away from the body.
                Combat.Cone(o, dir, 4f, 180f, Team.Enemy, u => BlHit(u, 1.1f, dir, 4f));
                Snd("dash", 0.5f, 0.08f);
                st = S.Recover; t = 0f;
            });
            blCdB = 5f;
            atkCd = wt + 0.4f;
        }
        // ---- END SHEAFBACK shared ---------------------------------

        float BlDealMul {
            get {
                // Only Sheafbacks are scaled; every other kind deals plain damage.
                if (kind != EnemyKind.Sheafback) return 1f;
                // Each counts up to 3 in 5% steps: rows 2 and sharp 3 give 0.9 × 1.15 = 1.035 at
                // night; by day the result is always 1.
                float rows=1f-0.05f*Mathf.Min(3, blRows), sharp=1f+0.05f*Mathf.Min(3, blSharp);
                return BlNight? rows*sharp : 1f;
            }
        }

        /// <summary>Every Sheafback hit carries its own multiplier.</summary>
        bool BlHit(Unit u, float mul, Vector3 dir, float knock) {
            if (!u) return false;
            // The total is dmg × the attack's mul × BlDealMul; h.dir is then set again from the
            // direction the attack passed in.
            var h = BuildDealDamageHit(u, dmg * mul * BlDealMul, dir, knock, 0f);
            h.dir = dir;
            return u.Damage(h);
        }

        IEnumerator BlDashTo(Vector3 end, float secs) {
            busy = true;
            float e = 0f; Vector3 from = Pos;
            while (e < secs && !dead) {
                e += Time.deltaTime;
                // The step asked for each frame is the lerped point minus the current position, so
                // a blocked frame does not add to the error on later ones.
                Vector3 want = Vector3.Lerp(from, end, Mathf.Clamp01(e / secs)) - Pos;
                bool hit;
                transform.position = World.Move(Pos, want, radius, out hit);
                // Any collision ends the dash where it stands, and busy is still cleared below.
                if (hit) break;
                yield return null;
            }
            busy = false;
        }

        void BlEnd() {
            busy = false;
            // Every rig pose the peal and dashes may leave on is zeroed together.
            if (blRig) { blRig.curl = 0f; blRig.wheel = 0f; blRig.crouch = 0f; blRig.pealTell = 0f; }
            if (!dead) { st = S.Recover; t = 0f; }
        }

        bool BladesQaFire(string attack) {
            // Always answers false; the attack name is not read.
            return false;
        }

        // ===================================================================
        // Born creatures.
        // ===================================================================

        static bool IsBornKindOf(EnemyKind k) { return k >= EnemyKind.Seepling && k <= EnemyKind.Lanternbearer; }
        /// <summary>
        /// The range test relies on enum order: every kind from Seepling to Lanternbearer counts as
        /// Born.
        /// </summary>
        bool IsBornKind { get { return IsBornKindOf(kind); } }
        /// <summary>
        /// The mech range is narrower, ending at CinderFinch.
        /// </summary>
        static bool IsBornMechOf(EnemyKind k) { return k >= EnemyKind.Seepling && k <= EnemyKind.CinderFinch; }
        UnityEngine.Color BnCol { get { return rare ? Telegraph.RareColor : Telegraph.EnemyColor; } }

        /// <summary>
        /// Squared distance on the ground plane; height is ignored.
        /// </summary>
        static float BnFlat2(Vector3 d) { return d.x * d.x + d.z * d.z; }

        /// <summary>
        /// Held is always false, so it never blocks BnReady or BornChase.
        /// </summary>
        bool BnHeld { get { return false; } }
        /// <summary>
        /// Every condition must hold; one open cooldown, the busy flag or any dawn phase other than
        /// 0 keeps a Born body from starting an attack.
        /// </summary>
        bool BnReady { get { return !BnHeld && atkCd <= 0f && !busy && !bnGoing && bnDawnPhase == 0 && !elyDawnstruck && !Stunned && ElyRule.CanStartAttack(this) && !ElyTurn.HoldsAttacks(this); } }
        /// <summary>The Born kinds' stats.</summary>
        static bool BornDef(EnemyKind k, out EnemyDef d) {
            // Five kinds are defined; any other kind leaves d at its default and returns false.
            switch (k) {
            case EnemyKind.Seepling: d = new EnemyDef { name = "Seepling", arch = Archetype.Hop, hp = 420f, dmg = 70f, speed = 7.5f, range = 1.6f, xp = 110f, radius = 0.45f, height = 0.8f, aggro = 16f, element = Element.Fire }; return true;
            case EnemyKind.UnclaimedHand: d = new EnemyDef { name = "Unclaimed Hand", arch = Archetype.Lunge, hp = 900f, dmg = 100f, speed = 6f, range = 2.6f, xp = 200f, radius = 0.6f, height = 1.6f, aggro = 18f, element = Element.Physical }; return true;
            case EnemyKind.CinderFinch: d = new EnemyDef { name = "Cinder Finch", arch = Archetype.Hop, hp = 240f, dmg = 50f, speed = 8f, range = TallyWalk, xp = 55f, radius = 0.3f, height = 1.4f, aggro = 16f, element = Element.Fire }; return true;
            case EnemyKind.Unmasked: d = new EnemyDef { name = "Unmasked", arch = Archetype.Slam, hp = 4200f, dmg = 168f, speed = 3f, range = 3.4f, xp = 650f, radius = 1.4f, height = 3.6f, aggro = 14f, element = Element.Fire }; return true;
            case EnemyKind.Lanternbearer: d = new EnemyDef { name = "Lanternbearer", arch = Archetype.Slam, hp = 2400f, dmg = 90f, speed = 3.2f, range = 2.4f, xp = 300f, radius = 0.8f, height = 2.4f, aggro = 0f, element = Element.Fire }; return true;
            }
            d = default(EnemyDef); return false;
        }
        static bool BornNight(EnemyKind k, out ElyNightDef n) {
            EnemyDef d;
            // The night entry is built from the same stats, so it fails for exactly the kinds
            // BornDef does not know.
            if (!BornDef(k, out d)) { n = default(ElyNightDef); return false; }
            n = new ElyNightDef {
                name = d.name, overlay = ElySpec.KindStem(k),
                speed = 1f, window = 0f, role = ElyRole.Born, element = d.element,
            };
            return true;
        }

        /// <summary>Born: the stackable rig, and its birthplace. Returns false to keep the plain enemy
        /// capsule.</summary>
        bool BornVisual(float scale) {
            if (!IsBornKind) return false;
            // Only elyUnturned bodies keep their night flag unset.
            if (!elyUnturned) elyNight = true;   // every nonturned one, whatever the kind
            bnBirth = transform.position; bnBirth.y = 0f;
            // The static counter is pre-incremented, so the first Born body gets serial 1.
            bnSerial = ++bnSerialNext;
            Vector3 hc; float hr, hcut, hpart;
            // Noon holds only when Ely rules are on, the birthplace is not in night, the noon
            // state reports a part above 0.01, and the birthplace lies within radius hr of centre
            // hc on the ground plane.
            bnNoon = ElyRule.On && !ElyClock.Night(bnBirth) && WorldEvents.ElyNoonState(out hc, out hr, out hcut, out hpart) && hpart > 0.01f && BnFlat2(bnBirth - hc) <= hr * hr;   // the noon threshold cannot revive the night
            switch (kind) {
            // Lanternbearers get no leash here and keep the one they had.
            case EnemyKind.Seepling: leashR = RmSeen; break;
            case EnemyKind.UnclaimedHand: leashR = 22f; break;
            case EnemyKind.CinderFinch: leashR = RmSeen; break;
            case EnemyKind.Unmasked: leashR = 22f; break;
            }
            ElyBornWatch.Ensure();
            bnRig = ElyRigs.BuildBorn(visual, this, kind, scale, corrupted);
            // A failed rig returns false before crig and overlays are set, though the birthplace,
            // serial and night flag are already written.
            if (!bnRig) return false;
            crig = bnRig;
            ElyKit.PrebuildOverlays(this, ElySpec.KindStem(kind));
            return true;
        }

        /// <summary>The Born brain, by kind. Held, leaving or dawn-bound bodies stand still.</summary>
        void BornChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul) {
            // the rig failed to seat: keep the old hunt, as every non-Born is hunted
            if (!bnRig) { ElyPlaceholderChase(p, to, dist, dt, ref desired, ref spdMul); return; }
            // Movement and speed are both zeroed, so the body stands rather than drifting on an
            // old vector.
            if (BnHeld || bnGoing || bnDawnPhase != 0) { desired = Vector3.zero; spdMul = 0f; return; }
            switch (kind) {
            case EnemyKind.Seepling: SeepChase(p, to, dist, dt, ref desired, ref spdMul); break;
            case EnemyKind.UnclaimedHand: HandChase(p, to, dist, dt, ref desired, ref spdMul); break;
            case EnemyKind.CinderFinch: FinchChase(p, to, dist, dt, ref desired, ref spdMul); break;
            case EnemyKind.Unmasked: UnmChase(p, to, dist, dt, ref desired, ref spdMul); break;
            case EnemyKind.Lanternbearer: BearerChase(p, to, dist, dt, ref desired, ref spdMul); break;
            }
        }

        bool BnHit(Unit u, float mul, Vector3 dir, float knock, float slow = 0f, float slowDur = 0f) {
            if (!u) return false;
            var h = BuildDealDamageHit(u, dmg * mul, dir, knock, 0f);
            h.dir = dir;
            // The slow applies only when a duration is given, and it takes the stronger of what
            // the hit already carries and what is asked for.
            if (slowDur > 0f) { h.slow = Mathf.Max(h.slow, slow); h.slowDur = Mathf.Max(h.slowDur, slowDur); }
            return u.Damage(h);
        }

        // ---- seepling ----------------------------------------------------

        void SeepChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul) {
            // The grasp starts from VesselLungeTime further out than the plain attack range plus
            // the player's radius.
            if (BnReady && dist <= attackRange + p.radius + VesselLungeTime) {
                if (BeyondToken()) { SeepGrasp(p); return; }
            }
            if (bnGoalOn) {   // the light feeds it
                Vector3 g = bnGoal - Pos; g.y = 0f;
                float gd = g.magnitude;
                // Within 0.45 of its goal it stops; within 2 it moves at the EmergeDur multiplier
                // instead of full speed.
                if (gd < 0.45f) { desired = Vector3.zero; spdMul = 0f; return; }   // leans, at pace
                desired = g;
                spdMul = gd < 2f ? EmergeDur : 1f;   // a slow last step, easing home
                return;
            }
            // it has lost the light: it goes to the counted hero
            Vector3 ah;
            // 4 is 2 squared: it heads for the counted hero only when that hero stands more than 2
            // units from its current target.
            if (ElyCountedHero(Pos, RmSeen, out ah) && BnFlat2(ah - p.Pos) > 4f) { desired = ah - Pos; desired.y = 0f; return; }
            desired = Approach(to, dist, attackRange, dt, ref spdMul);
        }

        void SeepGrasp(Player p) {
            Vector3 dir = Flat(p.Pos - Pos);
            BeginAttack(dir);
            // The grasp circle sits 0.6 ahead with radius 1.6, and by default slows by 0.3 for 1
            // s.
            Vector3 c = Pos + dir * 0.6f; c.y = 0f;
            if (Nav.SafeOn) c = Nav.ClampTeleport(Pos, c, NavSize.S);
            float wt = 0.5f * ElyRule.WindupMul(this);
            bnAct = 6;
            tg = Telegraph.Circle(c, 1.6f, wt, BnCol, () => {
                Fx.Burst(c + Vector3.up * 0.4f, Art.Hex("9a4a7a"), 8, 2.5f, 0.08f, 0.4f,  0.4f);
                Combat.Circle(c, 1.6f, Team.Enemy, u => BnHit(u, 0.8f, u.Pos - c, 1.5f, LiveConfig.F("ely.seep.slow", 0.3f, 0f, 0.5f), 1f));
                Snd("squelch", 0.35f, 0.08f);
                st = S.Recover; t = 0f;
            });
            atkCd = wt + 0.9f;
        }

        /// <summary>Too far from its maker or birthplace, it goes home; otherwise it takes the lit
        /// ward-pool as its goal and notes when it steps into or out of the light.</summary>
        void SeepTick() {
            // The living maker anchors it; otherwise its birthplace does. 1600 is 40 squared, so
            // beyond 40 units it goes home.
            Vector3 anchor = (drMaker && !drMaker.dead) ? drMaker.Pos : bnBirth;
            if (BnFlat2(Pos - anchor) > 1600f) { BornGoHome(); return; }
            Vector3 spot; float pitch;
            bnGoalOn = SeepLight(out spot, out pitch);
            if (bnGoalOn) {
                Vector3 away = Pos - spot; away.y = 0f;
                if (away.sqrMagnitude < 0.01f) away = transform.forward;
                away.Normalize();
                bnGoalC = spot;
                // The goal lies on the seepling's side of the lit spot, half a unit inside the
                // light's reach but at least 0.3 out: a reach of 6 puts it 5.5 from the spot.
                bnGoal = spot + away * Mathf.Max(0.3f, pitch - 0.5f);
                // A goal that is not walkable, lies in a safe zone or has a blocked line is
                // dropped for this tick.
                if (!World.Walkable(bnGoal) || World.InSafeZone(bnGoal) || (Nav.SafeOn && !Nav.LineOpen(Pos, bnGoal, navSize))) bnGoalOn = false;
            }
            // 0.49 is 0.7 squared: within 0.7 of its goal it counts as clinging, which ElySeepDim
            // reads.
            bnCling = bnGoalOn && BnFlat2(bnGoal - Pos) < 0.49f;
            // While idle, both home and the wander target are pinned to the goal, so idle
            // wandering leads back to it.
            if (bnGoalOn && st == S.Idle && !busy) { home = bnGoal; wanderTarget = bnGoal; wanderT = 2f; }
            bool lit = ElyRule.On && ElyLight.InPlacedLight(Pos);
            // BornKit runs only when the lit state changes, not every tick.
            if (lit != bnInLight) { bnInLight = lit; BornKit(); }
        }

        /// <summary>The ward-pool it clings to, if one ward is lit. Nearest first, the Warden's door last,
        /// and unlit wardwork gives it nothing. The pool is where the light ground is, so an unlit ward by the
        /// door is no pool at all.</summary>
        bool SeepLight(out Vector3 spot, out float pitch) {
            spot = Vector3.zero; pitch = 0f;
            if (!ElyRule.On) return false;
            Vector3 s = Pos;
            // 900 is 30 squared: only lit lanterns within 30 units count, and the nearest wins.
            float best = 900f;
            bool found = false;
            Vector3[] L = MapLayout.ElyLanterns;
            for (int i = 0; i < L.Length; i++) {
                if (!ElyWorks.LanternLit(i)) continue;
                float d = BnFlat2(L[i] - s);
                if (d < best) { best = d; spot = L[i]; found = true; }
            }
            Vector3 D = MapLayout.ElyDoor;
            // The door replaces a lantern only when it is nearer than the best one and is itself
            // in light.
            if (BnFlat2(D - s) < best && ElyLight.InPlacedLight(D)) { spot = D; found = true; }
            if (!found) return false;
            spot.y = 0f;
            // Even a lit lantern gives nothing unless light lies on the ground at its spot.
            if (!ElyLight.InPlacedLight(spot)) return false;
            Vector3 away = s - spot; away.y = 0f;
            if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
            away.Normalize();
            // the reach of the light from its ward
            float lo = 0f, hi = 18f;
            // Seven halvings of 0 to 18 find how far the light reaches along the away direction,
            // to about 0.14 units; lo always keeps a distance found lit.
            for (int i = 0; i < 7; i++) {
                float m = 0.5f * (lo + hi);
                if (ElyLight.InPlacedLight(spot + away * m)) lo = m; else hi = m;
            }
            pitch = lo;
            // A reach under 1 unit is too small to count as a pool.
            return pitch >= 1f;
        }

        /// <summary>How much the clinging seeplings near a spot dim it: 0.5 each, to a cap of 2.5.</summary>
        public static float ElySeepDim(Vector3 c, float r) {
            if (!ElyRule.On) return 0f;
            int n = 0;
            // Seeplings are counted within r plus 1.2; three clinging ones at the default 0.5 give
            // 1.5, and six still give only 2.5.
            float r2 = (r + 1.2f) * (r + 1.2f);
            List<Enemy> A = Active;
            for (int i = 0; i < A.Count; i++) {
                Enemy e = A[i];
                if (!e || e.dead || e.kind != EnemyKind.Seepling) continue;
                if (!e.bnCling) continue;
                if (BnFlat2(e.Pos - c) <= r2) n++;
            }
            return Mathf.Min(2.5f, n * LiveConfig.F("ely.seep.dim", 0.5f, 0.25f, 1f));
        }

        // ---- hand --------------------------------------------------------

        void HandChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul) {
            if (BnReady) {
                // The thrust is tried only between 3 and 7.5 units; a lane shorter than 3 sets
                // only the thrust cooldown, so the slash check below still runs.
                if (bnCdA <= 0f && dist >= 3f && dist <= 7.5f) {
                    float len = HandLane(p);
                    if (len < 3f) bnCdA = 1.5f;           // a wall in its lane: wait for the lane, not for the enemy
                    else if (BeyondToken()) { HandThrust(p, len); return; }
                }
                // The slash reaches 3 units plus the player's radius.
                if (bnCdB <= 0f && dist <= 3f + p.radius && BeyondToken()) {
                    HandSlash(p);
                    return;
                }
            }
            desired = Approach(to, dist, attackRange, dt, ref spdMul);
        }

        /// <summary>How long an open lane the Unclaimed Hand has in line with the hero.</summary>
        float HandLane(Player p) {
            Vector3 dir = Flat(p.Pos - Pos);
            float len = 7f;
            // The lane is capped at 7, and with nav safety on it is cut to the open length toward
            // the player.
            if (Nav.SafeOn) len = Mathf.Min(len, Nav.OpenLength(Pos, dir, len, navSize));
            return len;
        }

        /// <summary>A telegraphed lunge down the open lane, then a dash along it. It starts where its body is, not
        /// where the hero is standing at the moment the lane is taken.</summary>
        void HandThrust(Player p, float len) {
            Vector3 o = Pos;
            Vector3 dir = Flat(p.Pos - o);
            BeginAttack(dir);
            float wt = 0.6f * ElyRule.WindupMul(this);
            bnAct = 1;
            // The rectangle is 1 unit wide and as long as the open lane found by HandLane.
            tg = Telegraph.Rect(o, dir, len, 1f, wt, BnCol, () => {
                Combat.Rect(o, dir, len, 1f, Team.Enemy, u => BnHit(u, 1.1f, dir, 5f));
                Snd("dash", 0.5f, 0.08f);
                StartCoroutine(HandDash(o, dir, len));
            });
            // The thrust cooldown is 4.5 s, set whether or not the telegraph ever fires.
            bnCdA = 4.5f;
            atkCd = wt + 0.5f;
        }

        IEnumerator HandDash(Vector3 o, Vector3 dir, float len) {
            busy = true;
            // The dash stops one body radius short of the lane's end, never behind the origin, and
            // nav safety may pull it shorter.
            Vector3 end = o + dir * Mathf.Max(0f, len - radius);
            if (Nav.SafeOn) end = Nav.ClampTeleport(o, end, navSize);
            Vector3 from = Pos;
            // The dash moves at about 28 units per second, clamped to 0.08–0.22 s: 5 units take
            // about 0.18 s, and 7 units are held to 0.22 s.
            float secs = Mathf.Clamp((end - from).magnitude / 28f, 0.08f, 0.22f);
            float e = 0f;
            while (e < secs && !dead && !Stunned) {
                e += Time.deltaTime;
                bool hit;
                transform.position = World.Move(Pos, Vector3.Lerp(from, end, Mathf.Clamp01(e / secs)) - Pos, radius, out hit);
                if (hit) break;
                yield return null;
            }
            // Clearing bnAct here, not in the telegraph callback, keeps the thrust pose on through
            // the dash.
            busy = false; bnAct = 0;
            if (!dead) { st = S.Recover; t = 0f; }
        }

        void HandSlash(Player p) {
            Vector3 o = Pos;
            Vector3 dir = Flat(p.Pos - o);
            BeginAttack(dir);
            float wt = 0.6f * ElyRule.WindupMul(this);
            bnAct = 2;
            // A 140 degree cone of radius 3, with knockback along the swing.
            tg = Telegraph.Cone(o, dir, 3f, 140f, wt, BnCol, () => {
                SlashFx.Spawn(o + Vector3.up * 1.3f, dir, 2.8f, 140f, Art.Hex("ffd27a"), 1f, 0.16f, 1.3f, 0f);
                Combat.Cone(o, dir, 3f, 140f, Team.Enemy, u => BnHit(u, 1f, dir, 4f));
                Snd("dash", 0.4f, 0.08f);
                st = S.Recover; t = 0f;
            });
            bnCdB = 3f;
            atkCd = wt + 0.4f;
        }

        /// <summary>It keeps its place by its keeper: when idle it steps around it, four units off.</summary>
        void HandTick() {
            // Only a living keeper counts; without one the hand does nothing here.
            Enemy k = (blKeeper && !blKeeper.dead) ? blKeeper : null;
            if (!k) return;
            // Home follows the keeper every tick, even while the hand is busy.
            home = k.Pos;                                          // the leash, turned back home
            if (st != S.Idle || busy || BnHeld) return;                     // busy with another thing, asleep, or held in its lantern's scene
            Vector3 away = Pos - k.Pos; away.y = 0f;
            // Within 0.2 of the keeper (0.04 squared) no angle can be read, so the stored orbit
            // angle is reused.
            float a0 = away.sqrMagnitude > 0.04f ? Mathf.Atan2(away.z, away.x) : bnOrbitA;
            // Each tick that gets this far moves the angle on by 0.7 radians, about 40 degrees, so
            // the hand circles.
            bnOrbitA = a0 + 0.7f;
            Vector3 want = k.Pos + new Vector3(Mathf.Cos(bnOrbitA), 0f, Mathf.Sin(bnOrbitA)) * 4f; want.y = 0f;
            // An unwalkable, safe-zone or blocked point leaves the wander target unchanged for
            // this tick.
            if (!World.Walkable(want) || World.InSafeZone(want) || (Nav.SafeOn && !Nav.LineOpen(Pos, want, navSize))) return;
            wanderTarget = want;                                   // the idle run toward it; the Guard owns the return
            wanderT = 1f;
        }

        // ---- finch -------------------------------------------------------

        Enemy BnMaker {
            get {
                // Only Cinder Finches have a maker.
                if (kind != EnemyKind.CinderFinch) return null;
                if (bnMaker && !bnMaker.dead) return bnMaker;
                // Once its maker has died it is marked lost and never scans again.
                if (bnMaker) { bnMaker = null; bnMakerLost = true; }   // the keeper that birthed it is gone: idle
                // Scans run at most once a second.
                if (bnMakerLost || Time.time < bnMakerScanT) return null;   // None found, but keep scanning
                bnMakerScanT = Time.time + 1f;
                Enemy best = null; float bd = 8f * 8f;   // the pack hangs around its Mossward, only that close
                List<Enemy> A = Active;
                for (int i = 0; i < A.Count; i++) {
                    Enemy e = A[i];
                    // A Mossward that lists this finch in mdFinches claims it with that index as
                    // its rank, at any distance.
                    if (!e || e.dead || e.kind != EnemyKind.Mossward) continue;
                    if (e.mdFinches != null)  // a section keeper's own native tally fixes who answers it
                        for (int r = 0; r < e.mdFinches.Length; r++)
                            if (e.mdFinches[r] == this) { bnMaker = e; bnRank = r; bnMakerHitSeen = e.localHitT; return e; }
                    float d = BnFlat2(e.Pos - Pos);
                    // Otherwise the nearest night Mossward that is not unturned, within 8 units,
                    // is taken.
                    if (d >= bd || !e.elyNight || e.elyUnturned) continue;
                    bd = d; best = e;
                }
                // The fallback rank comes from netId, made non-negative and taken mod 3, so it is
                // 0, 1 or 2.
                if (best) { bnMaker = best; bnRank = (netId & int.MaxValue) % 3; bnMakerHitSeen = best.localHitT; }
                return bnMaker;
            }
        }
    }
}
