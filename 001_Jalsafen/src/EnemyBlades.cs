/*
 * Runs the death effects, idle ecology and combat for the Sheathling, Tallykeeper, Sheafback and
 * WrathTally kinds as part of Enemy, with most choices branching on BlNight. The chase methods set
 * desired movement and spdMul by ref and then start at most one attack once BlReady and the
 * blCdA–blCdD cooldowns allow. Each attack faces its target, opens a Telegraph whose callback
 * deals the hit and moves st to Recover, then sets its cooldown and atkCd. Planted blades keyed by
 * the keeper's netId link the kinds: Tallykeepers plant them, raise hands from them at night, and
 * Sheafback rolls count them. A Sheathling's night throw starts a reload cycle that
 * SheathReloadFrame advances each frame.
 */
using System.Collections;
using UnityEngine;

namespace Jalsafen
{
    public partial class Enemy
    {
        // Blades family: Sheathling, Tally Keeper, Sheafback, Wrath Tally.

        private void BladesDie(bool credit)
        {
            // BlNight is read once, so every effect in this death uses the same day or night look.
            bool dark = BlNight;
            // m is the mid-height point of the body, where the shared burst and glow appear.
            Vector3 m = Pos + Vector3.up * height * 0.5f;
            if (dark) { Fx.Burst(m, Art.Hex("3a3044"), 8, 3.5f, 0.12f, 0.6f, 0.5f); Fx.Glow(m, Art.Hex("ffb04a"), 6, radius, 1.6f, 0.08f, 0.9f); Snd("thud", 0.35f); }
            else { Fx.Burst(m, Art.Hex("f2ead8"), 6, 2f, 0.1f, TallyWalk, 0.25f); }
            // Extra per-kind effects layered on the shared burst; any other kind gets only the
            // burst above.
            switch (kind)
            {
                case EnemyKind.Sheathling:
                    // At night a standing blade card is left ahead of the body, turned 40 degrees
                    // from its facing.
                    if (dark) ElyBladeCards.Stand(Pos + transform.forward * VesselBlowTime, transform.eulerAngles.y + 40f, 6f, 0.5f);
                    else Fx.Glow(Pos + Vector3.up * VesselLungeTime - transform.forward * 0.3f, Art.Hex("fff4d6"), 3, 0.15f, 0.4f, 0.07f, 0.9f);
                    break;
                case EnemyKind.Tallykeeper:
                    // Runs on every Tallykeeper death, day or night; a puppet copy passes false as
                    // the second argument.
                    ElyPlantedBlades.ClearKeeper(netId, !puppet, Pos);
                    if (dark)
                    {
                        Vector3 p = Pos + Vector3.up * 2.4f;
                        Fx.Glow(p, Art.Hex("ffd27a"), 8, 0.3f, 2.2f, 0.09f, 0.9f);
                        ImpactFlash.Spawn(p + Vector3.up * 0.8f, Art.Hex("ffd27a"), 0.7f, 0.12f, false);
                    }
                    else { Fx.Burst(Pos + Vector3.up * 1.6f, Art.Hex("e8e0c8"), 8, 1.6f, 0.11f, 1.4f, -0.2f); ElyBladeCards.Spill(Pos + Vector3.up * 1.4f - transform.forward * 0.4f, 5); }
                    break;
                case EnemyKind.Sheafback:
                    // Night gives only a sound, day scatters petals just outside the body radius.
                    if (dark) Snd("block", 0.3f); else ElyTurnFx.Petals(Pos, radius + 0.3f, 10);
                    break;
                case EnemyKind.WrathTally:
                    Fx.Burst(Pos + Vector3.up * 2.4f, dark ? Art.Hex("5a5266") : Art.Hex("d8cfbc"), 8, 2.6f, 0.13f, 0.7f, VesselLungeTime);
                    // Resets the rig's displayed number to 0 when the WrathTally dies.
                    if (blRig) blRig.SetNumber(0);
                    break;
            }
        }
        private void BladesEco(float dt)
        {
            // Throttles ecology to one check per 0.25 s; the timer is refilled rather than
            // accumulated, so leftover dt is dropped.
            blEcoT -= dt; if (blEcoT > 0f) return; blEcoT = 0.25f;
            // Only a daytime Sheathling that is not busy tends a keeper.
            if (kind != EnemyKind.Sheathling || BlNight || busy) return;
            SheathTend();
        }
        private void SheathTend()
        {
            float now = Time.time; if (now < blTendAt) return;
            // Looks for the nearest Tallykeeper within RmWideAfter that meets ElyEcoNeed.Day; with
            // none found it waits 8 s before searching again.
            Enemy k = ElyEcoNearest(EnemyKind.Tallykeeper, RmWideAfter, ElyEcoNeed.Day);
            if (!k) { blTendAt = now + 8f; return; }
            Vector3 aw = Pos - k.Pos; aw.y = 0f;
            // The spot sits on the keeper's edge facing the Sheathling, radius + 0.7 from the
            // keeper's centre; the keeper's forward is used when the two are under 0.1 apart.
            // Example: keeper radius 1, Sheathling due east, so the spot is 1.7 east of the
            // keeper.
            Vector3 spot = k.Pos + (aw.sqrMagnitude > 0.01f ? aw.normalized : k.transform.forward) * (k.radius + 0.7f);
            Vector3 dd = spot - Pos; dd.y = 0f;
            // Under about 0.95 units (squared 0.9) counts as arrived. Otherwise it walks there,
            // and a failed ElyEcoGo waits 5 s before the next try.
            if (dd.sqrMagnitude < 0.9f)
            {
                // A card is stood at a random angle, then tending pauses 25–45 s.
                ElyBladeCards.Stand(spot, Random.value * 360f, 6f, 0.42f);
                blTendAt = now + Random.Range(25f, 45f);
            }
            else if (!ElyEcoGo(spot, 1.5f)) blTendAt = now + 5f;
        }
        private void SheathChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
        {
            if (!BlNight)
            {
                // Day: walk in and poke once within 1.8 + p.radius + 0.3, the poke's 1.8 length
                // plus a small margin.
                desired = Approach(to, dist, attackRange, dt, ref spdMul);
                if (BlReady && blCdA <= 0f && dist <= 1.8f + p.radius + 0.3f && BeyondToken()) SheathPoke(p);
                return;
            }
            // Reload state 1 with a found hilt: run to blHilt and stop inside 0.2 units (squared
            // 0.04).
            if (blReload == 1 && blHasHilt)
            {
                Vector3 hd = blHilt - Pos; hd.y = 0f;
                desired = hd.sqrMagnitude > 0.04f ? hd : Vector3.zero; spdMul = 1f; // jog to the hilt
                return;
            }
            // Reload state 2 is the timed draw, so the Sheathling stands still.
            if (blReload != 0) { desired = Vector3.zero; spdMul = 0f; return; } // drawing: hold still
            desired = Kite(to, dist, 8f, 10f, dt, ref spdMul);
            if (!BlReady) return;
            // The dash takes priority when close, and sheathDashUntil blocks a new dash while one
            // is still running. The ember blade needs 2.5..RmWideAfter range and blNextShotAt,
            // which SheathReloadFrame sets 1.5 s after a draw finishes.
            if (blCdB <= 0f && dist <= 3f + p.radius && Time.time >= sheathDashUntil && BeyondToken()) SheathDash(p);
            else if (Time.time >= blNextShotAt && dist >= 2.5f && dist <= RmWideAfter && ElyRule.SignatureAllowed(this) && BeyondToken()) SheathEmberBlade(p);
        }
        private void SheathPoke(Player p)
        {
            // Length is clipped to the open nav lane but never below 0.8, so the poke always has
            // an area.
            Vector3 o = Pos; Vector3 d = Flat(p.Pos - o); float len = 1.8f;
            if (Nav.SafeOn) len = Mathf.Max(0.8f, Mathf.Min(len, Nav.OpenLength(o, d, len, navSize)));
            BeginAttack(d); float ws = 0.45f * ElyRule.WindupMul(this);
            // o, d and len are captured at windup, so the hit lands where the telegraph showed
            // even if the player has moved.
            tg = Telegraph.Rect(o, d, len, 0.8f, ws, BlCol, () => { Combat.Rect(o, d, len, 0.8f, Team.Enemy, u => BlHit(u, 0.7f, d, 2f)); Snd("hit", 0.3f, 0.08f); st = S.Recover; t = 0f; }, this);
            // atkCd covers the windup plus 0.3 s; the poke cooldown is a separate 2 s.
            blCdA = 2f; atkCd = ws + 0.3f;
        }
        private void SheathEmberBlade(Player p)
        {
            Vector3 tp = p.Pos; tp.y = 0f;
            BeginAttack(tp - Pos);                       // face it BEFORE the blade leaves the hand
            float ws = 0.8f * ElyRule.WindupMul(this);
            // Burn damage is dmg times the ely.sheath.burn setting (0.3 in the call) times
            // DamageMul. For dmg 20 that is 6 before the multiplier.
            float burn = dmg * LiveConfig.F("ely.sheath.burn", 0.3f, 0.1f, 0.5f) * ElyRule.DamageMul(this);
            // land is the player's flat position at throw time, and keep is this enemy's netId,
            // used as the hazard's owner.
            int keep = netId; Vector3 land = tp;
            Telegraph tele = Telegraph.Circle(land, 1.6f, ws, BlCol, () =>   // the blade lands at the last seen spot
            {
                Combat.Circle(land, 1.6f, Team.Enemy, u => BlHit(u, 1f, u.Pos - land, 2f));
                // After the circle hit, a lingering hazard of radius 0.8 is left at the landing
                // point.
                ElyBladeHazards.Add(keep, land, 0.8f, 3f, burn, true);   // burns, wherever it landed
                Snd("hit", 0.35f); st = S.Recover; t = 0f;
            }, this);
            // tg holds the telegraph, and the flying card is passed the same telegraph and lasts
            // ws seconds, so it arrives as the hit resolves.
            tg = tele;
            ElyBladeCards.Fly(Pos + Vector3.up * 0.9f + transform.right * 0.2f, land, ws, 3.2f, tele);
            blRecoilUntil = Time.time + 0.18f;           // the throw kicks the hand back first
            if (blRig) blRig.recoil = 1f;
            // Every throw starts a reload, so another ember blade waits until the reload cycle
            // finishes.
            SheathBeginReload();
            Snd("dash", VesselBlowTime);
            atkCd = ws + 0.3f;
        }
        private void SheathBeginReload()
        {
            blReload = 1; blReloadT = 0f;
            // Search radius is speed × 2, at least 3 and at most RmWideAfter. Example: speed 4
            // gives 8, or RmWideAfter if that is smaller.
            Vector3 hilt; float jr = Mathf.Min(RmWideAfter, Mathf.Max(3f, speed * 2f));
            // When nav is on, a hilt only counts if a clear line reaches it. blHilt is written
            // even when none is found, but it is read only while blHasHilt is true.
            blHasHilt = ElyBladeHilts.Nearest(Pos, jr, out hilt) && (!Nav.SafeOn || Nav.LineOpen(Pos, hilt, navSize, false, true)); blHilt = hilt;
            // With no hilt the cycle skips straight to state 2 with the full self-draw time (3 in
            // the call).
            if (!blHasHilt) { blReload = 2; blReloadLeft = LiveConfig.F("ely.sheath.drawSelf", 3f, 1.5f, 5f); }
        }
        private void SheathReloadFrame(float dt, bool night)
        {
            // Daytime cancels any reload at once.
            if (!night) { blReload = 0; return; }                 // day: nothing to reload
            if (blReload == 0) return;
            if (blReload == 1)                                    // jogging back / giving up the hike for drawing
            {
                // The hike pauses while an attack is in windup, lunge or recovery, so those frames
                // don't use up the 2 s limit.
                if (st == S.Windup || st == S.Recover || st == S.Lunge) return; // mid-attack: wait
                blReloadT += dt;
                Vector3 hd = blHilt - Pos; hd.y = 0f; float near = radius + 0.9f;
                // Reaching within radius + 0.9 of the hilt (1.4 for radius 0.5) switches to a 0.5
                // s draw. Taking 2 s, or leaving Chase, falls back to the full self-draw instead.
                if (hd.sqrMagnitude <= near * near)              // back at the hilt: a beat before the drawn clock
                {
                    blReload = 2; blReloadLeft = 0.5f;
                    Fx.Glow(blHilt + Vector3.up * 1.1f, Art.Hex("ffb04a"), 4, VesselLungeTime, 0.6f, 0.08f, 0.5f);
                }
                else if (blReloadT >= 2f || st != S.Chase)       // too slow, or something else took the hand
                { blReload = 2; blReloadLeft = LiveConfig.F("ely.sheath.drawSelf", 3f, 1.5f, 5f); }
                return;
            }
            // State 2 counts blReloadLeft down. At zero the blade is loaded, and the next ember
            // blade may come 1.5 s later.
            blReloadLeft -= dt;
            if (blReloadLeft > 0f) return;
            blReload = 0; blHasHilt = false; blNextShotAt = Time.time + 1.5f; // drawn: loaded, the clock starts
            Fx.Glow(Pos + Vector3.up * 0.8f, Art.Hex("ffd27a"), 3, 0.15f, 0.5f, 0.07f, 0.4f);
            Snd("block", VesselLungeTime);
        }
        private void SheathDash(Player p)
        {
            Vector3 o = Pos; Vector3 d = Flat(p.Pos - o); float len = 6f;
            // Dash length is up to 6, clipped to the open nav lane.
            if (Nav.SafeOn) len = Mathf.Min(len, Nav.OpenLength(o, d, len, navSize));
            // A lane under 2 cancels the dash without attacking and retries after 1.5 s.
            if (len < 2f) { blCdB = 1.5f; return; }
            BeginAttack(d); float ws = 0.5f * ElyRule.WindupMul(this);
            // sheathDashUntil spans the windup plus 0.45 s, the window SheathChase checks before
            // starting a new dash.
            sheathDashUntil = Time.time + ws + 0.45f;
            if (blRig) blRig.crouch = 1f;
            tg = Telegraph.Rect(o, d, len, 1f, ws, BlCol, () =>
            {
                if (blRig) blRig.crouch = 0f;
                SlashFx.Spawn(o + Vector3.up * 0.8f + d * (len * 0.5f), d, 1.4f, RmSeen, Art.Hex("fff4d6"), 1f, 0.1f, 1.2f, 0f);
                Combat.Rect(o, d, len, 1f, Team.Enemy, u => BlHit(u, 1f, d, 3f));
                // The landing point stops one radius short of the rect's end. Example: len 6 and
                // radius 0.5 land 5.5 along d, clamped by nav and reached by BlDashTo over 0.14 s.
                Vector3 la = o + d * Mathf.Max(0f, len - radius);
                if (Nav.SafeOn) la = Nav.ClampTeleport(o, la, navSize, false);
                StartCoroutine(BlDashTo(la, 0.14f));
                Snd("dash", 0.45f);
                st = S.Recover; t = 0f;
            }, this);
            blCdB = 4f; atkCd = ws + 0.4f;
        }
        private void KeeperTick(bool night)  // day: plants a blade now and then
        {
            // Planting happens only by day while idle or returning, and never while busy,
            // dawnstruck or in a turn.
            if (night || busy || elyDawnstruck || ElyTurn.Busy(this) || st != S.Idle && st != S.Return) return;
            if (Time.time < blPlantAt) return;
            Vector3 home = ElyTurn.HomeOf(this); home.y = 0f;
            Vector3 q = Pos + transform.forward * 1.1f; q.y = 0f;
            Vector3 od = q - home; od.y = 0f;
            // The plant point is 1.1 ahead and must be within 6 of home with no planted blade
            // within 1.5.
            if (od.sqrMagnitude > 6f * 6f || ElyPlantedBlades.NearestAny(q, 1.5f) != null)
            { blPlantAt = Time.time + 3f; return; }              // off-leash or crowded: retry soon
            if (Nav.SafeOn) q = Nav.ClampTeleport(Pos, q, NavSize.S, false);
            // The next plant is scheduled before the bow starts, so KeeperTick can't start a
            // second bow during this one.
            blPlantAt = Time.time + PlantSecs;
            StartCoroutine(KeeperBow(q));
        }
        /// <summary>
        /// busy is held for 0.7 s, which blocks KeeperTick. The bow weight rises 0→1 over 0.4 s and
        /// falls back to 0 at 0.7 s; dying earlier ends the loop, and before 0.42 s nothing is
        /// planted.
        /// </summary>
        private IEnumerator KeeperBow(Vector3 spot)
        {
            busy = true; float e = 0f; bool planted = false;
            while (e < 0.7f && !dead)
            {
                e += Time.deltaTime;
                if (blRig) blRig.bow = Mathf.Clamp01(e < 0.4f ? e / 0.4f : (0.7f - e) / 0.3f);
                if (!planted && e >= 0.42f) { planted = true; KeeperPlant(spot); }   // the steel settles at the low point of the bow
                yield return null;
            }
            if (blRig) blRig.bow = 0f;
            busy = false;
        }
        private void KeeperPlant(Vector3 p)
        {
            if (dead || puppet) return;                  // only the real Keeper plants
            // The slot comes from ElyPlantedBlades.SlotFor for this keeper's netId, and the height
            // is flattened to 0.
            p.y = 0f; int slot = ElyPlantedBlades.SlotFor(netId);
            ElyPlantedBlades.Plant(netId, slot, p, Random.value * 360f, this, true);
            Fx.Dust(p, 6, 1.6f, Game.CurrentMapDust); Snd("block", 0.25f);
        }
        private void KeeperChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
        {
            // blRaiseUntil is set by KeeperRaise and cleared when the raise resolves.
            if (Time.time < blRaiseUntil) { desired = Vector3.zero; spdMul = 0f; return; } // the raise wind-up: stopped
            desired = Kite(to, dist, 8f, 10f, dt, ref spdMul);
            // Finds the nearest own blade at any range (999). If it is over 10 away while the
            // player is over 5 away, the keeper heads to it at 0.8 speed instead of kiting.
            ElyPlantedBlade own = ElyPlantedBlades.NearestOf(netId, Pos, 999f);
            if (own)                                    // pull toward your own steel, don't run past it
            {
                Vector3 stl = own.Pos - Pos; stl.y = 0f;
                if (stl.sqrMagnitude > 10f * 10f && dist > 5f) { desired = stl; spdMul = 0.8f; }
            }
            if (!BlReady) return;
            if (!BlNight)
            {
                // Day order: lash in close, otherwise grave-plant from up to 11 away.
                if (blCdB <= 0f && dist <= 5.5f + p.radius && BeyondToken()) KeeperLash(p);                 // close: lash
                else if (blCdA <= 0f && dist <= 11f && BeyondToken()) KeeperGravePlant(p);                  // far: plant one at you
                return;
            }
            // Night order: toll, then raise a hand if fewer than 2 live, then fan. The empty block
            // is there because KeeperRaise does its own work and only a true result stops the
            // chain.
            if (blCdC <= 0f && dist <= 3.2f + p.radius && BeyondToken()) KeeperToll();                      // up close: toll
            else if (blCdD <= 0f && KeeperHandsAlive() < 2 && KeeperRaise(p)) { }                          // raise a hand from a planted blade
            else if (blCdB <= 0f && dist >= 2.5f && dist <= 11f && AttackTokens.HeavyFree(this) && BeyondToken()) KeeperFan(p);        // five lines fan forward
        }
        private void KeeperGravePlant(Player p)
        {
            Vector3 tp = p.Pos; tp.y = 0f;
            BeginAttack(tp - Pos);
            float ws = 0.7f * ElyRule.WindupMul(this);
            if (blRig) blRig.lash = 0.6f;
            // The circle is centred on the player's flat position at windup.
            tg = Telegraph.Circle(tp, 1.4f, ws, BlCol, () =>
            {
                if (blRig) blRig.lash = 0f;
                Combat.Circle(tp, 1.4f, Team.Enemy, u => BlHit(u, 0.9f, u.Pos - tp, 2f));
                // The plant is skipped for a puppet or a dead keeper, because KeeperPlant checks
                // that itself.
                KeeperPlant(tp);                                                // the steel stays to hurt your footwork
                Snd("hit", 0.35f); st = S.Recover; t = 0f;
            }, this);
            blCdA = 6f; atkCd = ws + 0.4f;
        }
        private void KeeperLash(Player p)
        {
            Vector3 o = Pos; Vector3 d = Flat(p.Pos - o); float len = 5f;
            // The lash is clipped to the open lane with a floor of 1.
            if (Nav.SafeOn) len = Mathf.Max(1f, Mathf.Min(len, Nav.OpenLength(o, d, len, NavSize.S)));
            BeginAttack(d); float ws = 0.6f * ElyRule.WindupMul(this);
            if (blRig) blRig.lash = 1f;
            tg = Telegraph.Rect(o, d, len, 1f, ws, BlCol, () =>
            {
                if (blRig) blRig.lash = 0f;
                SlashFx.Spawn(o + Vector3.up * 1.8f, d, len * 0.8f, 26f, Art.Hex("e8e0c8"), 1f, 0.14f, 1.2f, 0f);
                Combat.Rect(o, d, len, 1f, Team.Enemy, u => BlHit(u, 0.8f, d, 2f));
                Snd("dash", VesselBlowTime);
                st = S.Recover; t = 0f;
            }, this);
            blCdB = 3f; atkCd = ws + 0.3f;
        }
        private void KeeperFan(Player p)
        {
            Vector3 o = Pos; Vector3 fwd = Flat(p.Pos - o);
            BeginAttack(fwd); float ws = 0.9f * ElyRule.WindupMul(this);
            // The heavy token is held for the windup.
            AttackTokens.TakeHeavy(this, ws);              // others hold still while the fan is wound
            if (blRig) blRig.fan = 1f;
            for (int k = 0; k < 5; k++)                    // 5 lines at -30..30 deg
            {
                // Rotates fwd to −30, −15, 0, 15 and 30 degrees.
                Vector3 dir = Quaternion.Euler(0f, -30f + 15f * k, 0f) * fwd;
                float len = 10f;
                if (Nav.SafeOn) len = Mathf.Max(2f, Mathf.Min(len, Nav.OpenLength(o, dir, len, NavSize.S)));
                // All five share ws, so they fire together. Only the last callback resets the rig
                // and moves to Recover, and only its telegraph goes into tg.
                bool last = k == 4;
                Telegraph tele = Telegraph.Rect(o, dir, len, 0.8f, ws, BlCol, () =>
                {
                    Combat.Rect(o, dir, len, 0.8f, Team.Enemy, u => BlHit(u, 0.9f, dir, 2f));
                    if (last) { if (blRig) blRig.fan = 0f; Snd("dash", 0.5f); st = S.Recover; t = 0f; }
                }, this);
                if (last) tg = tele;
            }
            blCdB = 7f; atkCd = ws + 0.5f;
        }
        private void KeeperToll()
        {
            // The toll keeps the current facing and is centred on the keeper itself, radius 3.
            BeginAttack(transform.forward);
            Vector3 c = Pos; c.y = 0f;
            float ws = 0.8f * ElyRule.WindupMul(this);
            tg = Telegraph.Circle(c, 3f, ws, BlCol, () =>
            {
                Fx.Ring(c, Art.Hex("b8a8d0"), 3f, 18, 4f, false, 0.1f);
                Combat.Circle(c, 3f, Team.Enemy, u => BlHit(u, 1f, u.Pos - c, 3f));
                Snd("chime", VesselBlowTime);
                st = S.Recover; t = 0f;
            }, this);
            blCdC = 6f; atkCd = ws + 0.4f;
        }
        private int KeeperHandsAlive()
        {
            // A null array reports 2, so the night check `< 2` never raises a hand.
            if (blHands == null) return 2;               // no tracked hands: count as full
            int n = 0;
            // Destroyed or dead hands leave their slot free.
            for (int i = 0; i < blHands.Length; i++) if (blHands[i] && !blHands[i].dead) n++;
            return n;
        }
        private bool KeeperRaise(Player p)
        {
            // Uses the own blade nearest the player within RmSeen, which must also lie within 10
            // of the keeper. Failure retries after 2 s, and a lack of room retries after 3 s.
            ElyPlantedBlade b = ElyPlantedBlades.NearestOf(netId, p.Pos, RmSeen);  // the steel that can still see you
            if (!b || (b.Pos - Pos).sqrMagnitude > 10f * 10f) { blCdD = 2f; return false; }
            if (!BladesSpawnRoom(b.Pos)) { blCdD = 3f; return false; }            // no room to raise a hand
            BeginAttack(b.Pos - Pos);
            // The keeper stands still for TallyWalk while the raise telegraph runs.
            blRaiseUntil = Time.time + TallyWalk;            // stand still through the raise
            blCdD = 8f; atkCd = 1.3f;
            Vector3 at = b.Pos; at.y = 0f; int bladeId = b.id;
            // Updating is cleared only while this telegraph is created, and the finally block
            // restores it even if creation throws. Unlike the other telegraphs, this one gets no
            // owner argument.
            Enemy saved = Updating; Updating = null;
            try
            {
                // Only the blade id is captured, and the blade is looked up again when the
                // telegraph ends.
                Telegraph.Circle(at, 1f, TallyWalk, new Color(1f, 0.957f, 0.839f, 0.5f), () => KeeperRaised(bladeId));
            }
            finally { Updating = saved; }
            // tg is left null and st goes straight to Recover, so the keeper isn't tied to the
            // pending raise.
            tg = null; st = S.Recover; t = 0f;
            Snd("magic", 0.3f);
            return true;
        }
        private void KeeperRaised(int bladeId)
        {
            blRaiseUntil = 0f;
            // Time has passed since the raise, so the keeper must still be alive, not a puppet,
            // and it must still be night.
            if (!this || dead || puppet || !BlNight) return;
            ElyPlantedBlade b = ElyPlantedBlades.ById(bladeId);
            if (!b || b.keeper != netId) return;                                     // steel removed: nothing wakes
            Vector3 bp = b.Pos; bp.y = 0f;
            if (!BladesSpawnRoom(bp)) return;
            // The blade is consumed before the spawn, so it is used up even if Spawn returns
            // nothing.
            ElyPlantedBlades.Consume(b);
            if (Nav.SafeOn) bp = Nav.ClampTeleport(Pos, bp, NavSize.S, false);
            Enemy e = Spawn(EnemyKind.UnclaimedHand, bp, level, false, false, RareId.None);
            if (!e) return;
            ElyRule.MarkBorn(e);
            e.blKeeper = this;
            // The hand joins the fight at once if the keeper is chasing, winding up or recovering.
            if (st == S.Chase || st == S.Recover || st == S.Windup) e.Aggro();
            // The hand fills the first free or dead slot; if every slot is full, the hand is not
            // tracked.
            for (int i = 0; i < blHands.Length; i++)
                if (!blHands[i] || blHands[i].dead) { blHands[i] = e; break; }
            Fx.Glow(bp + Vector3.up * 0.8f, Art.Hex("ffd27a"), 6, 0.4f, TallyWalk, 0.08f, 0.6f);
            Fx.Dust(bp, 8, 2f, Game.CurrentMapDust);
        }
        private static bool BladesSpawnRoom(Vector3 p) { return ElyBornRoom(p); }
        private void SheafChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
        {
            bool night = BlNight;
            desired = Approach(to, dist, attackRange, dt, ref spdMul);       // walks in
            // At night the speed is multiplied by about 5/6 when not hushed and not in the window.
            // Example: 1.2 becomes 1.0.
            if (night && ElyRule.Hushed(this) == false && !ElyRule.InWindow(this)) spdMul *= 0.8333334f;       // night: slower unless hushed or in the window
            // Dizziness after a night roll overrides movement completely.
            if (Time.time < blDizzyUntil) { desired = Vector3.zero; spdMul = 0f; return; }
            if (!BlReady) return;
            if (!night)
            {
                // Day: a roll at 4–10 is tried first, and a tail swipe follows only if no roll
                // happened.
                if (blCdA <= 0f && dist >= 4f && dist <= 10f && AttackTokens.HeavyFree(this) && SheafRoll(p, false)) return;
                if (blCdB <= 0f && dist <= 3.5f + p.radius && BeyondToken()) SheafTail(p);
                return;
            }
            if (blCdA <= 0f && dist >= 4.5f && dist <= 14f && AttackTokens.HeavyFree(this) && SheafRoll(p, true)) return;
            // Hug reach grows with the Sheafback's own radius.
            if (blCdC <= 0f && dist <= 2.4f + radius + p.radius && BeyondToken()) SheafHug();
            else if (blCdB <= 0f && dist <= 7f && BeyondToken()) SheafVolley(p);
        }
        private bool SheafRoll(Player p, bool night)
        {
            Vector3 o = Pos; Vector3 d = Flat(p.Pos - o);
            float reach = night ? 14f : 10f, width = night ? 2.6f : 2.2f, len = reach;
            if (Nav.SafeOn) len = Mathf.Min(len, Nav.OpenLength(o, d, len, navSize));
            // A lane under 6 skips the roll with a 2 s cooldown and tries a melee fallback with
            // 0.5 extra reach. It returns true only if that fallback fired.
            if (len < 6f)
            {
                blCdA = 2f;
                float dd = (p.Pos - o).magnitude;
                if (night && blCdC <= 0f && dd <= 2.4f + radius + p.radius + 0.5f && BeyondToken()) { SheafHug(); return true; }
                if (!night && blCdB <= 0f && dd <= 3.5f + p.radius + 0.5f && BeyondToken()) { SheafTail(p); return true; }
                return false;
            }
            if (!BeyondToken()) return false;
            BeginAttack(d);
            float ws = (night ? 1.1f : 1f) * ElyRule.WindupMul(this);
            AttackTokens.TakeHeavy(this, ws);            // others hold still while the roll is wound
            // mul is used for both the player hit and the friendly fire, 1.5 at night and 1.1 by
            // day.
            float mul = night ? 1.5f : 1.1f;
            if (blRig) blRig.curl = 1f;
            tg = Telegraph.Rect(o, d, len, width, ws, BlCol, () =>
            {
                Combat.Rect(o, d, len, width, Team.Enemy, u => BlHit(u, mul, d, 5f));
                Fx.Dust(o + d * 1.5f, 12, 3.5f, Game.CurrentMapDust); Snd("heavy", 0.55f);
                // Damage is applied across the whole lane first, and then the body rolls through
                // it.
                StartCoroutine(SheafRollGo(o, d, len, width, mul, night));
            }, this);
            blCdA = night ? 9f : 7f; atkCd = ws + 0.8f;
            return true;
        }
        private IEnumerator SheafRollGo(Vector3 o, Vector3 d, float len, float width, float mul, bool night)
        {
            busy = true;
            if (blRig) { blRig.curl = 1f; blRig.wheel = 1f; }   // the visual curls in now, not late
            // The end point stops one radius short of the lane's end, clamped by nav.
            Vector3 end = o + d * Mathf.Max(0f, len - radius);
            if (Nav.SafeOn) end = Nav.ClampTeleport(o, end, navSize, false);
            float far = (end - o).magnitude;
            // Duration is distance / 6.5 clamped to [VesselLungeTime, 0.6]. Example: 9.5 units
            // gives 1.46 s, capped to 0.6.
            float secs = Mathf.Clamp(far / 6.5f, VesselLungeTime, 0.6f);          // reads as heavy, never as a dash
            float e = 0f;
            // Friendly fire is dealt once across the whole lane at the start, not as the body
            // passes.
            if (night) SheafFriendlyFire(o, d, len, width, mul);                 // kin in its path get hit too
            Vector3 from = Pos;
            while (e < secs && !dead && !Stunned)
            {
                e += Time.deltaTime;
                Vector3 s = Vector3.Lerp(from, end, Mathf.Clamp01(e / secs));
                bool blocked;
                // World.Move moves toward the lerped point and reports blocked, which ends the
                // roll early.
                transform.position = World.Move(Pos, s - Pos, radius, out blocked);
                if (night) SheafSharpen();
                if (blocked) break;                                              // wall ended the roll
                yield return null;
            }
            if (blRig) { blRig.wheel = 0f; blRig.curl = 0f; }
            // A night roll leaves it dizzy for the ely.sheaf.dizzySecs time, waiting at most 1 s,
            // with BladesKit called at both ends.
            if (night && !dead)
            {
                blDizzyUntil = Time.time + LiveConfig.F("ely.sheaf.dizzySecs", 1f, 0.6f, 1.6f);
                BladesKit();
                Fx.Glow(Pos + Vector3.up * 2.4f, Art.Hex("fff4d6"), 4, 0.5f, 0.6f, 0.08f, 0.8f);
                float wait = 0f; while (wait < 1f && !dead && Time.time < blDizzyUntil) { wait += Time.deltaTime; yield return null; }
                BladesKit();
            }
            // BlEnd runs after both day and night rolls, and after a death or stun breaks the
            // loop.
            BlEnd();
        }
        private void SheafFriendlyFire(Vector3 o, Vector3 d, float len, float width, float mul)
        {
            // side is d turned 90 degrees in the XZ plane, used to measure distance across the
            // lane.
            Vector3 side = new Vector3(d.z, 0f, -d.x);                           // across the run
            float bite = dmg * mul * ElyRule.DamageMul(this);
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                // Iterates from the end of Active; puppets, illusions, props and soul-mode enemies
                // are skipped.
                Enemy k = Active[i]; if (!k || k == this || k.dead || k.puppet || k.illusion || k.isProp || k.soulMode != SoulMode.None) continue;
                // Only Sheathlings and UnclaimedHands are hit.
                if (k.kind != EnemyKind.Sheathling && k.kind != EnemyKind.UnclaimedHand) continue;
                Vector3 off = k.Pos - o; off.y = 0f;
                float along = Vector3.Dot(off, d), across = Mathf.Abs(Vector3.Dot(off, side));
                // The lane box is widened by the target's radius. Example: len 14, width 2.6 and
                // radius 0.5 accept along −0.5..14.5 and across ≤ 1.8.
                if (along < -k.radius || along > len + k.radius || across > width * 0.5f + k.radius) continue;
                // unblockable: it goes through a guard.
                k.Damage(new Hit { amount = bite, source = this, dir = d, knock = 4f, element = Element.Physical, unblockable = true });
            }
        }
        private void SheafSharpen()
        {
            // blSharpIds records the ids of up to three blades, each giving one bite per roll.
            if (blSharp >= 3 || ElyPlantedBlades.Count == 0) return;     // 3 bites per roll
            float look = radius + LiveConfig.F("ely.sheaf.sharpR", 1.5f, 0.5f, 2.5f);
            ElyPlantedBlade b = ElyPlantedBlades.NearestAny(Pos, look);
            if (!b) return;
            for (int i = 0; i < 3; i++) if (blSharpIds[i] == b.id) return;   // one bite a steel
            blSharpIds[blSharp] = b.id; blSharp++;
            Fx.Burst(b.Pos + Vector3.up * 0.9f, Art.Hex("ffd27a"), 8, 4f, 0.06f, VesselBlowTime, 0.6f);
            Snd("block", VesselBlowTime);
        }
        /// <summary>
        /// The 3.5-reach, 120-degree cone matches the 3.5 + p.radius trigger range in SheafChase.
        /// </summary>
        private void SheafTail(Player p)
        {
            Vector3 o = Pos; Vector3 d = Flat(p.Pos - o);
            BeginAttack(d); float ws = 0.6f * ElyRule.WindupMul(this);
            if (blRig) blRig.swipe = 1f;
            tg = Telegraph.Cone(o, d, 3.5f, 120f, ws, BlCol, () =>
            {
                if (blRig) blRig.swipe = 0f;
                SlashFx.Spawn(o + Vector3.up * 0.7f, d, 3.2f, 120f, Art.Hex("f2ead8"), 1f, 0.16f, TallyWalk, 0f);
                Combat.Cone(o, d, 3.5f, 120f, Team.Enemy, u => BlHit(u, 0.9f, d, 3f));
                Snd("dash", 0.4f);
                st = S.Recover; t = 0f;
            }, this);
            blCdB = 3f; atkCd = ws + 0.3f;
        }
    }
}
