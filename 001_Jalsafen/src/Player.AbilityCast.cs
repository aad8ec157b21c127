/*
 * Runs the player's cast state machine. TryStart checks a request against death, stun, cooldown,
 * energy and the cancel rules of the current state. Begin then spends energy, reports the cast to
 * Net, sets cooldowns and either runs an instant ability or moves the player into Charging,
 * Dashing, Countering or Windup. UpdateState advances the active state, calling the kit's Fire or
 * ReleaseCharge when a windup or charge completes, and returns to Free through Recover; kits can
 * take over the timeline with StartChannel. A Depths PvP intent captured at cast time in
 * depthsPvpAttack steers aim during windup and is sent as a hit request after firing, while a
 * confirmed root pins the body in place and is re-applied in LateUpdate.
 */
using UnityEngine;

namespace Jalsafen
{
    public partial class Player : Unit
    {
        /// <summary>
        /// Windup and recover durations are divided by this when an ability scales with attack
        /// speed; at 1.5, a 0.6s windup becomes 0.4s.
        /// </summary>
        public float CastSpeed => ghost ? ghostSpeed : AtkSpd * kit.AttackSpeedMul * BuffAtk;

        /// <summary>
        /// Returns true only when Begin ran. Slot 0 is the basic attack, 2 the dash, 5 the ultimate
        /// and 6 the counter. Every check runs before any cancel refund, so a rejected request
        /// leaves the current cast untouched.
        /// </summary>
        public bool TryStart(int slot, bool ex)
        {
            if (LodeFlying) return false;      // carried by the Sun Lodestone — everything is masked
            var a = abilities[slot];
            if (dead || Stunned) return false;
            // A dash may start while its cooldown runs if banked extra dashes remain; Begin then
            // spends one instead of restarting the cooldown.
            bool dashExtraUse = slot == 2 && !a.Ready && dashExtra > 0;
            // Kits that manage their own cooldown for a slot skip the Ready test.
            if (!a.Ready && !dashExtraUse && !kit.ManagesCooldown(slot)) return false;
            bool wantEx = ex;                              // player *intent* — EX slap fallback below sets ex=false,
            if (ex && a.exCost == 0 && !kit.KeepsExFlag(slot)) ex = false;     // but chargeT-attack kits need that flag through to ReleaseCharge
            // Example: with exCost 50, energyCost 20 and 30 energy, the block below downgrades to
            // a non-EX cast costing 20.
            int cost = ex ? a.exCost : a.energyCost;
            if (energy < cost)
            {
                // Not enough energy for EX but enough for the base cast:
                // fall back to a slap this cast rather than refusing outright.
                if (ex && energy >= a.energyCost) { ex = false; cost = a.energyCost; }
                else
                {
                    // The popup appears only when the R key or right mouse button went down this
                    // frame; other failed requests return silently.
                    if (GameInput.Down(GameInput.K.R) || GameInput.RMBDown) Hud.Float(Pos + Vector3.up * 2.4f, "Not enough energy", Art.Hex("ffd34a"), 0.7f);
                    return false;
                }
            }

            // cancel rules
            bool ok;
            switch (state)
            {
                case State.Free: ok = true; break;
                // During recovery, any slot other than a repeated basic may cancel; a basic after
                // a basic needs the kit's permission.
                case State.Recover: ok = slot != 0 || cur != 0 || kit.BasicCancelsOwnRecovery; break;
                case State.Windup: ok = slot == 2 || slot == 6 || kit.InstantSlot(slot); break;   // dash/block are the cancel verbs
                case State.Charging: ok = slot == 2 || slot == 6; break;        // dash/block cancel a charge
                case State.Channel: ok = (slot == 2 || slot == 6) && !chanInvuln; break;  // dash/block the *vulnerable* hold; invuln holds ignore both
                default: ok = false; break;
            }
            // Roots block the dash even where the state rules would allow it.
            if (slot == 2 && rootT > 0f) ok = false;
            if (slot == 2 && DepthsPvpRooted) ok = false;
            if (!ok) return false;
            // The kit sees wantEx, the original intent, not the possibly downgraded ex.
            if (!kit.CanStart(slot, wantEx)) return false;

            // cancelling a windup/charge refunds its energy and cooldown
            if ((state == State.Windup || state == State.Charging) && cur >= 0 && !kit.InstantSlot(slot))
            {
                abilities[cur].cdLeft = 0;      // cancelled cast — no cooldown
                // Refunds curCost, which the cancelled Begin recorded, capped at MaxEnergy. This
                // must happen before Begin overwrites cur and curCost. Instant slots skip it
                // because they leave the windup running.
                energy = Mathf.Min(MaxEnergy, energy + curCost);
                rig.StopPose();
            }
            // A channel interrupted by a new cast ends with natural=false, so the kit's end
            // callback is not invoked.
            if (state == State.Channel) EndChannel(false);

            Begin(slot, ex, cost);
            return true;
        }

        /// <summary>
        /// Expects TryStart to have validated the request; cost is deducted immediately, including
        /// for instant abilities.
        /// </summary>
        void Begin(int slot, bool ex, int cost)
        {
            var a = abilities[slot];
            // Clears any previous PvP intent so a stale target cannot be sent by the next Fire.
            depthsPvpAttack = default;
            depthsPvpChargeOpen = false;
            energy -= cost;
            Vector3 dashDirRaw = Vector3.zero;
            // The dash direction comes from movement input mapped through the camera axes, or from
            // ghostDashDir; it stays zero with no input, and the dash then falls back to aimDir.
            if (slot == 2)
            {
                if (ghost) dashDirRaw = ghostDashDir;
                else { var m = GameInput.Move; var cam = PixelCamera.I; dashDirRaw = cam ? cam.Right * m.x + cam.Forward * m.y : new Vector3(m.x, 0, m.y); }
            }
            // True only for a non-ghost touch dash whose stick is deflected at least 0.1.
            bool touchBlinkDir = slot == 2 && !ghost && GameInput.Touch && dashDirRaw.sqrMagnitude >= 0.01f;
            if (!ghost)
            {
                // A Warrior touch dash aims 8 units along the stick instead of at aimPoint.
                var castAim = touchBlinkDir && cls == PlayerClass.Warrior ? Pos + dashDirRaw.normalized * 8f : aimPoint;
                var cast = kit.CastVariant(slot);
                // Charge abilities defer PvP aiming until release, keeping the cast variant; EX
                // charges never open that aim.
                if (a.charge)
                {
                    depthsPvpChargeOpen = !ex && Net.DepthsPvpSkillsReady;
                    depthsPvpChargeVariant = cast;
                }
                else if (Net.TryAimDepthsPvp(this, castAim, slot, ex, cast, out depthsPvpAttack))
                    ApplyDepthsPvpAim(castAim = depthsPvpAttack.Aim);
                // Every non-ghost cast is reported, instant ones included, before cooldowns and
                // state are set.
                Net.Cast(slot, castAim, ex, CastSpeed, dashDirRaw, cast);
            }

            if (slot == 5 && !kit.InstantSlot(slot))
            {
                Juice.SlowMo(0.35f, 0.35f);
                PixelCamera.Punch(0.16f, 0.7f);
                var aff = Affinity.For(this);
                var col = cls == PlayerClass.Warrior ? aff.glow : a.color;
                Hud.Ultimate(cls == PlayerClass.Warrior ? aff.adj + " " + a.name : a.name, col);
                ImpactFlash.Spawn(Pos + Vector3.up * 1, col, 2.4f, 0.25f, true);
                Fx.Ring(Pos, col, 0.6f, 30, 7, false, 0.16f);
                Sfx.Play("legendary", 0.5f, 0.08f);
            }

            // Instant slots run at once and take their flat cooldown, with no Cdr, talents or dash
            // multipliers; cur and state are left alone, so a windup in progress continues.
            if (kit.InstantSlot(slot))
            {
                kit.Instant(slot, ex);
                if (a.cooldown > 0) { a.cdTotal = a.cooldown; a.cdLeft = a.cooldown; }
                return;
            }

            // UpdateState reads cur and curEx, and TryStart refunds curCost if this cast is later
            // cancelled.
            cur = slot; curEx = ex; curCost = cost; stateT = 0;
            lastCastSlot = slot;
            if (aura && slot != 0) aura.Flare(slot == 5 ? 1f : 0.7f);      // body flare on casts
            // Example: a 2s dash with DashCdMul 1 and Windwalker becomes 1.2s, and Cdr 0.25 gives
            // 0.9s. The Exalted refund below returns 20% of the cost (10 of a 50 exCost) but skips
            // EX costs that equal or exceed MaxEnergy.
            float cd = a.cooldown;
            if (slot == 2) cd *= Talents.DashCdMul(this);
            // EX perk — energy refund on EX casts
            if (ex && a.exCost > 0 && a.exCost < MaxEnergy && Talents.Has(this, TalentId.Exalted))
                energy = Mathf.Min(MaxEnergy, energy + cost * 0.2f);
            if (slot == 2 && Has(Power.Windwalker)) cd *= 0.60f;
            // Multi-dash: if dash is on cooldown and we have banked extra dashes, spending one starts its own refresh
            if (slot == 2 && a.cdLeft > 0 && dashExtra > 0)
            {
                // The extra dash refreshes on its own timer, 1.5× the reduced cooldown with a 0.5s
                // floor (0.9s becomes 1.35s); the main cooldown keeps running.
                dashExtra--;
                dashExtraTotal = Mathf.Max(0.5f, cd * (1f - Cdr) * 1.5f);
                dashExtraT = dashExtraTotal;
            }
            else
            {
                a.cdTotal = cd * (1f - Cdr); a.cdLeft = a.cdTotal;
            }

            if (ex && a.exCost > 0)
            {
                Fx.Magic(Pos + Vector3.up, Art.Hex("ffd34a"), 14, 0.6f, 2f);
                Sfx.Play("charge", 0.4f, 0.08f);
                if (a.exCost < MaxEnergy) Hud.Callout(Pos + Vector3.up * 2.8f, "EX " + a.name, Art.Hex("ffd34a"), 1.3f);
            }

            // Shardmother Heart: every 4th ability cast (basic and dash excluded), an orbital shard salvo.
            if (slot != 0 && slot != 2)
            {
                // Counts every non-instant cast except basics and dashes, charges included,
                // whether or not the power is held.
                abilityCasts++;
                if (Has(Power.ShardmotherHeart) && abilityCasts % 4 == 0) ShardmotherVolley();
            }

            // Charge abilities fire later, from UpdateState, through kit.ReleaseCharge.
            if (a.charge)
            {
                state = State.Charging; chargeT = 0;
                Sfx.Play("charge", 0.35f, 0.08f);
                kit.OnChargeStart(slot, ex);
                return;
            }
            switch (slot)
            {
                case 2:
                    dashEx = ex;
                    // When the kit handles the dash itself, state is not set to Dashing here and
                    // the dash hooks below are skipped; the cooldown is already set.
                    if (kit.CustomDash(ex)) { dashStartTime = Time.time; perfectUsed = false; return; }        // kit-handled dash
                    else
                    {
                        dash = kit.Dash();
                        dashStartTime = Time.time; perfectUsed = false;
                        // The extra 0.25s only matters when it exceeds dash.invuln, because the
                        // Max below keeps the larger value.
                        if (Talents.Has(this, TalentId.PhaseDash)) { invuln += 0.25f; var o = Pos; StartCoroutine(PhaseEcho(o)); }      // mid-dash echo
                    }
                    // Reads as (towardAim and not a touch-blink) or no input; either case uses
                    // aimDir, otherwise the normalized input direction.
                    dashDir = dash.towardAim && !touchBlinkDir || dashDirRaw.sqrMagnitude < 0.01f ? aimDir : dashDirRaw.normalized;
                    // The 0.05s floor keeps dashSpeed finite; a 6-unit dash over 0.2s moves at 30
                    // units/s.
                    state = State.Dashing; stateDur = Mathf.Max(0.05f, dash.time);
                    invuln = Mathf.Max(invuln, dash.invuln);
                    dashSpeed = dash.distance / stateDur;
                    transform.rotation = Quaternion.LookRotation(dashDir);
                    if (dash.blink) {
                        Vector3 from = Pos, to = Pos + dashDir * dash.distance;
                        // A blink moves the body at once, stopping at body contact, yet the player
                        // stays in Dashing for the full duration.
                        transform.position = World.DashBody24(from, to, radius); // blink lands at the body contact point
                        kit.OnBlink(from, Pos);
                        Sfx.Play("teleport", 0.7f, 0.08f);
                    }
                    else { Sfx.Play("dash", 0.7f); Fx.Dust(Pos, 10, 3f); }
                    // Clearing these per-dash sets lets each dash hit each enemy once;
                    // TyrantHooves skips units already in trampled.
                    trampled.Clear();
                    boonZapped.Clear();
                    if (!ghost) Boons.OnDashStart(this);
                    if (Has(Power.MirrorVeil))
                    {                                   // Mirage: afterimage holds the line
                        // For blinks the echo sits one dash distance behind the landing point;
                        // otherwise it sits at the position before moving.
                        var echo = dash.blink ? Pos - dashDir * dash.distance : Pos;
                        Fx.Magic(echo + Vector3.up, Elements.Color(Element.Arcane), 12, 0.5f, 1f);
                        Telegraph.Circle(echo, 2.4f, 0.6f, Elements.Color(Element.Arcane), () =>
                        {
                            ImpactFlash.Spawn(echo + Vector3.up, Elements.Color(Element.Arcane), 1.6f, 0.15f, false);
                            Fx.Ring(echo, Elements.Color(Element.Arcane), 0.4f, 18, 6f, false, 0.16f);
                            Sfx.Play("magic", 0.5f);
                            // After the 0.6s telegraph, everything hostile within 2.4 of the echo
                            // takes an arcane hit pushed away from it.
                            Combat.Circle(echo, 2.4f, Team.Player, u =>
                                HitEnemy(u, 1.5f, u.Pos - echo, 6f, Element.Arcane, false, 0, 0, 0, 0, 0, 3f));
                        }).cancelOnStun = false;
                    }
                    kit.DashStart(dashDir);
                    break;
                case 6:
                    state = State.Countering; stateDur = kit.CounterTime;
                    kit.CounterStart();
                    Sfx.Play("charge", 0.5f);
                    break;
                default:
                    // Example: a 0.6s windup with scalesWithAttackSpeed at CastSpeed 1.2 lasts
                    // 0.5s.
                    state = State.Windup; stateDur = a.windup / (a.scalesWithAttackSpeed ? CastSpeed : 1f);
                    kit.OnWindup(slot, ex, stateDur);
                    break;
            }
        }

        // ---- channel (kits call this for hold-to-do-X abilities) ----
        public void StartChannel(float duration, float moveMul, bool invulnerable = false, System.Action<float> tick = null, System.Action end = null)
        {
            // Replaces whatever state was active; cur is not changed, so UpdateState's Channel
            // branch never reads ability data.
            state = State.Channel; stateT = 0; stateDur = duration;
            chanMoveMul = moveMul; chanInvuln = invulnerable; chanTick = tick; chanEnd = end;
            // Invulnerability outlasts the channel by 0.05s so that it does not lapse on the final
            // frame.
            if (invulnerable) invuln = Mathf.Max(invuln, duration + 0.05f);
        }

        void EndChannel(bool natural)
        {
            // The callbacks are cleared before end runs, so a new channel started from inside end
            // keeps its own callbacks.
            var end = chanEnd; chanEnd = null; chanTick = null;
            if (natural) end?.Invoke();
            rig.StopPose();
            rig.transform.localRotation = Quaternion.identity;
        }

        internal bool TryGetDepthsPvpCastTarget(out Vector3 point) =>
            Net.TryGetDepthsPvpTarget(this, depthsPvpAttack, out point);

        internal Net.DepthsPvpAttack DepthsPvpCastIntent => depthsPvpAttack;

        /// <summary>
        /// Snaps the cast aim (point and facing) to a committed cast point.
        /// </summary>
        void ApplyDepthsPvpAim(Vector3 point)
        {
            aimPoint = point;
            // Height is ignored, and points within 0.1 horizontally leave aimDir unchanged rather
            // than normalizing a near-zero vector.
            var d = point - Pos; d.y = 0;
            if (d.sqrMagnitude > 0.01f) aimDir = d.normalized;
        }

        void UpdateState(float dt)
        {
            // stateT counts time in the current state; each branch resets it when switching,
            // except the switches to Free.
            stateT += dt;
            switch (state)
            {
                case State.Free:
                    rig.aim = Mathf.MoveTowards(rig.aim, 0, dt * 4);
                    rig.draw = 0;
                    // Lean rises with speed up to 0.22 at 8.96 units/s.
                    rig.lean = Mathf.Clamp01(vel.magnitude / 8.96f) * 0.22f;
                    break;

                case State.Windup:
                    // While a PvP intent exists, the aim is re-snapped every frame so moving does
                    // not drift the swing off the committed point.
                    if (depthsPvpAttack.Action.Id != null) ApplyDepthsPvpAim(depthsPvpAttack.Aim);
                    FaceAim(); rig.aim = 1; rig.draw = Mathf.Clamp01(stateT / Mathf.Max(0.01f, stateDur));
                    if (stateT >= stateDur)
                    {
                        state = State.Recover;
                        var a = abilities[cur];
                        // kits that call KeepBusy during Fire freeze the cast state
                        var sent = depthsPvpAttack;
                        kit.Fire(cur, curEx);
                        depthsPvpAttack = default;
                        if (sent.Target != null && !sent.Action.AtImpact) Net.RequestDepthsPvpHit(this, sent);
                        // Fire may change state itself (for example through KeepBusy), in which
                        // case the recover timing is not applied.
                        if (state == State.Recover)
                        {
                            stateT = 0;
                            stateDur = a.recover / (a.scalesWithAttackSpeed ? CastSpeed : 1f);
                        }
                        rig.draw = 0;
                    }
                    break;

                case State.Recover:
                    rig.aim = kit.Weapon == WeaponKind.Bow ? 1f : Mathf.MoveTowards(rig.aim, 0, dt * 6);   // bows hold full draw through the recovery
                    rig.draw = 0f;
                    if (stateT >= stateDur) state = State.Free;
                    break;

                case State.Charging:
                {
                    FaceAim();
                    var a = abilities[cur];
                    chargeT += dt;
                    // Progress p runs from 0 to 1 over maxCharge and then holds at 1.
                    float p = Mathf.Clamp01(chargeT / a.maxCharge);
                    rig.aim = 1; rig.draw = 0.3f + p * 0.7f;
                    kit.OnChargeTick(cur, p);
                    // True on exactly one frame: the one where chargeT crosses maxCharge.
                    if (chargeT >= a.maxCharge && chargeT - dt < a.maxCharge)
                    {
                        Sfx.Play("ui", 0.6f, 0f);
                        ImpactFlash.Spawn(Pos + Vector3.up * 1.4f + aimDir * 0.5f, a.color, 0.8f, 0.12f, false);
                    }
                    // Ghosts use ghostHeld, slot 1 follows the right mouse button, and other
                    // charge slots count as held, so they release only on the timeout.
                    bool still = ghost ? ghostHeld : cur == 1 ? GameInput.RMB : true;
                    // Release after at least 0.18s once the button is up, or force it at maxCharge
                    // plus 1.5s; with maxCharge 1, that is 2.5s.
                    if (!still && chargeT >= 0.18f || chargeT >= a.maxCharge + 1.5f)
                    {
                        var sent = default(Net.DepthsPvpAttack);
                        if (depthsPvpChargeOpen && (!GameInput.Touch || TouchControls.DepthsPvpChargeGestureReady) &&
                            Net.TryAimDepthsPvp(this, aimPoint, cur, curEx, depthsPvpChargeVariant, out sent, p))
                            ApplyDepthsPvpAim(sent.Aim);
                        depthsPvpChargeOpen = false;
                        if (!ghost) Net.CastRelease(cur, aimPoint);    // release the charge in multiplayer
                        // Unlike the windup path, charge recovery is not scaled by CastSpeed.
                        state = State.Recover; stateT = 0; stateDur = a.recover;
                        kit.ReleaseCharge(cur, p, curEx);
                        if (sent.Target != null) Net.RequestDepthsPvpHit(this, sent);
                    }
                    break;
                }

                case State.Dashing:
                    rig.lean = 1; rig.aim = 0;
                    // The Add test means each enemy is trampled once per dash.
                    if (Has(Power.TyrantHooves))
                        Combat.Circle(Pos, 1.4f, Team.Player, u => { if (!trampled.Add(u)) return; HitEnemy(u, 1, dashDir, 9f, Element.Physical, false, 0.04f, 0.8f, 0, 0, 0, 3f); Fx.Dust(u.Pos, 8, 4f, Game.CurrentMapDust); });
                    if (Has(Power.AvalancheCore)) {
                        coilT -= dt;
                        // Drops a slick frost patch every 0.07s while dashing.
                        if (coilT <= 0) { coilT = 0.07f; var f = GroundField.Spawn(Pos, 1.3f, WeaponDamage * 0.2f, 5f, Element.Frost, Team.Player, this); f.slick = true; f.slow = 0.3f; }
                    }
                    if (Has(Power.SerpentCoil)) {                  // leaves a little fire patch under every dash footfall
                        coilT -= dt;
                        if (coilT <= 0) { coilT = 0.06f; GroundField.Spawn(Pos, 1.1f, WeaponDamage * DmgMul * 0.6f, 3f, Element.Fire, Team.Player, this); }
                    }
                    kit.DashTick(Mathf.Clamp01(stateT / stateDur));
                    if (!ghost) Boons.OnDashTick(this, boonZapped);
                    // -1 marks a blink, which has no dash pose progress.
                    if (rig) rig.dashP = dash.blink ? -1 : Mathf.Clamp01(stateT / stateDur);
                    if (stateT >= stateDur)
                    {
                        state = State.Free; rig.lean = 0; rig.dashP = -1;
                        dashEndTime = Time.time; landT = 0.12f;
                        Fx.Dust(Pos, 6, ComboWindow, Game.CurrentMapDust);
                        kit.DashEnd();
                    }
                    break;

                case State.Countering:
                    rig.aim = 0.6f; rig.draw = 0;
                    if (Time.frameCount % 3 == 0) Fx.Ring(Pos, kit.CounterColor, 1.1f, FlaskKillsPerCharge, 0.3f, true, 0.08f);
                    // A counter that runs out ends with CounterEnd(false), followed by a fixed
                    // 0.25s recovery.
                    if (stateT >= stateDur) { state = State.Recover; stateT = 0; stateDur = 0.25f; kit.CounterEnd(false); }
                    break;

                case State.Channel:
                {
                    float p = Mathf.Clamp01(stateT / stateDur);
                    chanTick?.Invoke(p);
                    // The tick may have changed state already, so the natural end fires only if
                    // the channel is still active; state becomes Recover before the end callback
                    // runs.
                    if (state == State.Channel && stateT >= stateDur) { state = State.Recover; stateT = 0; stateDur = 0.15f; EndChannel(true); }
                    break;
                }
            }
        }

        public void FaceAim() { transform.rotation = Quaternion.LookRotation(aimDir); }

        /// <summary>
        /// Affinity is recomputed at most once every 31 frames and cached otherwise.
        /// </summary>
        public Affinity Aff { get { if (Time.frameCount - affFrame > 30) { affFrame = Time.frameCount; affCache = Affinity.For(this); } return affCache; } }
        /// <summary>
        /// Level counts for up to 55% (capped at 90) and tier for 45%; level 45 with tier 2 gives
        /// 0.275 + 0.225 = 0.5.
        /// </summary>
        public float Prowess => Mathf.Clamp01(Mathf.Min(level, 90) / 90f * 0.55f + Aff.tier / 4f * 0.45f);

        // ---- melee/cast hops: nudge forward, pull onto a nearby foe ----
        public Vector3 AttackStep(float baseDist, float magnetRange, float time = 0.10f, float coneDeg = 70f)
        {
            // Picks the nearest hostile within magnetRange and within coneDeg of aimDir, ignoring
            // units at the player's own position.
            Unit best = null;
            float bd = magnetRange;
            foreach (var u in All)
            {
                if (!Combat.Hostile(Team.Player, u)) continue;
                var d = u.Pos - Pos; d.y = 0;
                float m = d.magnitude;
                if (m > magnetRange || m < 0.01f) continue;
                if (Vector3.Angle(aimDir, d) > coneDeg) continue;
                if (m < bd) { bd = m; best = u; }
            }
            Vector3 dir = aimDir;
            float dist = baseDist;
            if (best)
            {
                var to = best.Pos - Pos; to.y = 0;
                stickTarget = best; stickUntil = Time.time + 0.4f;   // short window: "you're swinging at them"
                // Already within contact, so the step is cancelled rather than pushing into the
                // foe.
                if (to.magnitude < best.radius + radius * 0.6f) dist = 0;   // already touching — don't stack on top
                else
                {
                    dir = to.normalized;
                    // The step stops 0.6 short of body contact: at distance 4 with radii 1 and
                    // 0.5, it covers 1.9.
                    dist = Mathf.Max(0, to.magnitude - best.radius - radius - 0.6f);
                    aimDir = dir; transform.rotation = Quaternion.LookRotation(dir);
                }
            }
            Lunge(dir, dist, time);
            return dir;
        }

        public void Lunge(Vector3 dir, float dist, float time)
        {
            dir.y = 0;
            // No lunge while rooted, or when the distance or direction is negligible.
            if (DepthsPvpRooted || dist <= 0.01f || dir.sqrMagnitude < 0.001f) return;
            // Constant speed over the given time: 1.9 units in 0.1s is 19 units/s.
            lungeDir = dir.normalized; lungeT = time; lungeSpeed = dist / time;
            lungeAt = Time.time;
            if (rig && !AnimClock.Legacy) rig.StepLunge(time);       // the legs take the step now — feet follow the declared arc
        }

        /// <summary>
        /// A live swing target must not reshape the step while its own root motion is
        /// moving it. Preserve the original outward side: a same-point attacker or one
        /// crossing that side holds the nearest clear point at the body-contact ring,
        /// but a defender already on that ring can close behind/beside without being
        /// teleported through the polygon.
        /// </summary>
        Vector3 HoldAtStruckFoe(Vector3 next)
        {
            var h = stickTarget;
            // The hold ends when the target dies or its window expires, when a non-basic is
            // active, during a dash, or under knockback faster than 2 units/s.
            if (!h || h.dead || Time.time > stickUntil || cur != 0 ||
                state == State.Dashing || knockVel.sqrMagnitude > 4f) { stickTarget = null; return next; }

            // The stand-off distance is touching radii plus 0.15.
            float stand = h.radius + radius + 0.15f;
            var to = next - h.Pos; to.y = 0;
            if (to.sqrMagnitude >= stand * stand) return next;     // already clear-ish; leave it be

            var away = Pos - h.Pos; away.y = 0;
            Vector3 outward = away.sqrMagnitude > 0.0004f ? away.normalized
                              : aimDir.sqrMagnitude > 0.01f ? -aimDir.normalized : Vector3.back;

            // Hold the farthest clear point at the body-contact ring: the on-side tangential
            // component of next, plus the outward direction. Cross-side motion cancels; safe
            // circular motion passes through. A defender who is already on that ring may
            // close behind/beside (r >= stand), but any attempt through the body is held.
            var tangential = to - outward * Vector3.Dot(to, outward);
            // Example: foe at the origin, stand 1.5, outward +x, next (0.5, 0, 0.3): tangential is
            // (0, 0, 0.3), held is (1.5, 0, 0.3).
            var held = h.Pos + outward * stand + tangential;
            held.y = next.y;
            return held;
        }

        /// <summary>
        /// Starts trail emission for the given time; the offhand trail only when asked and present.
        /// </summary>
        public void SwingTrail(float time, bool offhand = false) { trailT = time; if (trailMain) trailMain.emitting = true; if (offhand && trailOff) trailOff.emitting = true; }

        /// <summary>
        /// The root holds only while unexpired in unscaled time, on the same map, outside travel,
        /// and on a depths floor.
        /// </summary>
        internal bool DepthsPvpRooted =>
            !dead && depthsRootUntil > Time.unscaledTime && depthsRootMap == World.Map &&
            !Game.Traveling && WorldGen.DepthsFloor(depthsRootPoint);

        internal void ConfirmDepthsPvpRoot(Vector3 point, float duration)
        {
            // Only the first confirmation chooses the point; a target within 4 units is reached
            // through a body move, otherwise the current position is used.
            if (!DepthsPvpRooted)
            {
                var delta = point - Pos;
                depthsRootPoint = delta.sqrMagnitude <= 16f
                    ? World.MoveBody24(Pos, delta, radius, out _, true) : Pos;
                depthsRootMap = World.Map;
                Hud.Callout(Pos + Vector3.up * 2.4f, "ROOTED", Art.Hex("ffb47c"), 1.6f);
                Fx.Ring(Pos, Art.Hex("ffb47c"), 0.45f, FlaskKillsPerCharge, 1.4f, true, 0.09f);
            }

            // Each confirmation sets a new expiry rather than adding to the old one.
            depthsRootUntil = Time.unscaledTime + duration;
            // An active dash is dropped to Free without calling kit.DashEnd.
            if (state == State.Dashing)
            {
                state = State.Free;
                if (rig) { rig.dashP = -1; rig.lean = 0; }
            }
            HoldDepthsPvpRoot();
        }

        void HoldDepthsPvpRoot()
        {
            transform.position = depthsRootPoint;
            // Zeroing every velocity and the lunge stops later movement from carrying the body off
            // the point.
            vel = prevVel = knockVel = Vector3.zero;
            lungeT = 0;
        }

        /// <summary>
        /// Runs after the frame's movement updates so the pin has the last word; ghosts are never
        /// pinned.
        /// </summary>
        void LateUpdate()
        {
            // Re-pin a rooted body after every movement writer has run.
            if (!ghost && DepthsPvpRooted) HoldDepthsPvpRoot();
        }
    }
}
