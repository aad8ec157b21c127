using System.Collections.Generic;
using UnityEngine;
namespace Jalsafen {
public partial class Enemy : Unit {
    /// <summary>Applies an ownership change: taking a puppet over resumes the local AI from
    /// the host's last state, handing one of ours away turns it into a snapshot-driven puppet.</summary>
    public void SetOwner(string id)
    {
        var prev = ownerId;
        ownerId = id;
        if (id != prev) { ownSince = Time.unscaledTime; }
        bool mine = id == Net.MyId;
        if (mine && puppet)
        {
            int phase = netCode;
            puppet = false; hpHoldUntil = -1f; ClearNetPose(); netSentAt = -99f;
            var before = transform.position;
            // Dead-reckon a short way forward from the last snapshot before handing over, so
            // the AI does not resume exactly where the wire left off.
            var lead = netPos + Vector3.ClampMagnitude(netVel, Mathf.Max(1f, speed * TallyWalk))
                     * Mathf.Min(0.30f, NetAge + 0.05f);
            // More than 6 units (36 = 6²) from the last snapshot means the local body is out of
            // step, so jump straight to the resolved wire position instead of walking the lead.
            if (netAt > 0f && (netPos - transform.position).sqrMagnitude > 36f) { transform.position = World.Resolve(netPos, radius); }
            else if (netAt > 0f && World.Walkable(lead))
            { transform.position = World.Resolve(transform.position + Vector3.ClampMagnitude(lead - transform.position, TallyWalk), radius); }
            else { transform.position = World.Resolve(transform.position, radius); }
            // Hide how far that lead moved us behind the view lag below.
            var shift = before - transform.position; shift.y = 0f;
            // Only a correction under 2 units (4 = 2²) is hidden; a bigger jump is shown as is,
            // since bleeding it away would visibly drag the sprite across the ground.
            viewLag = shift.sqrMagnitude < 4f ? shift : Vector3.zero;
            vel = Vector3.ClampMagnitude(new Vector3(netVel.x, 0, netVel.z), Mathf.Max(1f, speed * TallyWalk));
            // Latch the phase the host published; a half-done attack restarts from Chase.
            var host = phase <= 5 ? (S)phase : S.Chase;
            // Windup, Lunge and Recover cannot be resumed midway because the local timers for them
            // were never run here; any phase code above 5 is not a state and falls back to Chase.
            st = host == S.Windup || host == S.Lunge || host == S.Recover ? S.Chase : host;
            if (st == S.Chase)
            {
                // The half-second attack cooldown floor keeps a freshly taken monster from
                // striking on its first owned frame.
                t = 0f; atkCd = Mathf.Max(atkCd, .5f);
                // Home tether: not hurt for a while and the target is gone or far away, so walk back.
                var tgt = Target;
                // Tether rule: no damage for 6 s, and the target is missing or farther than 1.5×
                // its sight range (at least 14 units), so the monster walks home instead of
                // chasing.
                if (Time.time - lastHurtTime > 6f
                    && (!tgt || (tgt.Pos - Pos).magnitude > Mathf.Max(SightR(tgt) * 1.5f, 14f)))
                { st = S.Return; searching = false; }
            }
            // The puppet pose may have been left mid-windup; these rigs are reset so the local AI
            // starts from a rest pose.
            if (hr) { hr.swing = -1f; hr.aim = 0f; hr.squash = 0f; }
            if (wr) { wr.lunge = 0f; wr.crouch = 0f; }
            if (sr) { sr.squash = 0f; }
            if (wsp) { wsp.cast = 0f; }
            if (spr) { spr.cast = 0f; }
            if (visual && def.arch == Archetype.Kamikaze)
            { visual.localScale = Vector3.one; SetGlow(elite ? new Color(0.12f, 0.25f, 0.9f) : Color.black); }
            // Remember who handed this over and refuse to give it back for 3.5 s, so ownership
            // does not bounce between two players.
            if (id != prev && !string.IsNullOrEmpty(prev))
            {
                gaveBy = prev; noGiveBackUntil = Time.unscaledTime + 3.5f;
            }
            NavReset(true);
            if (IsLode) { LodeTakeoverState(); }
        }
        else if (!mine && !puppet)
        {
            // Becoming a puppet: the local AI stops and the current position seeds the snapshot
            // buffer so the first frames do not jump.
            puppet = true; ClearNetPose(); NavReset(false);
            netPos = transform.position; netVel = vel; netAt = Time.unscaledTime;
            ResetSnaps(transform.position, transform.eulerAngles.y);
            // Backdating the first snapshot by the interpolation delay means it is already on
            // screen at the render time, not lerped in from nothing.
            snaps[0].t = Time.unscaledTime - interpDelay;     // arrives displaying, not walking in
            coastCap = 0.3f;
            // A puppet does not own its targeting marker; the owner shows its own.
            if (tg) { Destroy(tg.gameObject); }
        }
        else if (!mine && puppet && id != prev)               // handed on to ANOTHER follower
        {
            // Same reseed as above: the new owner's snapshots start fresh, and old ones from the
            // previous owner must not be mixed in.
            ResetSnaps(transform.position, transform.eulerAngles.y);
            snaps[0].t = Time.unscaledTime - interpDelay;     // arrives displaying, not walking in
            coastCap = 0.3f;
            netAt = Time.unscaledTime;
        }
    }

    // Damage dealt to us, per player, for the aggro pick.
    void NoteThreat(Hit h)
    {
        if (h.amount <= 0f || !h.source) { return; }
        // Remote hits are credited to the remote hand's player id, local player-team hits to us;
        // anything else (null id) adds no threat.
        string id = Net.IsRemoteHand(h.source) ? Net.HandFrom : h.source.team == Team.Player ? Net.MyId : null;
        if (string.IsNullOrEmpty(id)) { return; }
        // Decay before adding, so the new amount is not decayed along with stale threat.
        DecayThreat();
        if (threat == null) { threat = new Dictionary<string, float>(); }
        threat.TryGetValue(id, out var had);
        threat[id] = had + h.amount;
    }

    // Which player this monster goes for: closeness plus threat, with a bias towards the local player.
    public string AggroPick(Player me)
    {
        DecayThreat();
        // Threat is normalised to a 100-hp enemy: 50 damage on a 500-hp monster counts as 10.
        float hpScale = 100f / Mathf.Max(1f, maxHp);
        float Score(string id, float d)
        {
            float dealt = 0f;
            if (threat != null) { threat.TryGetValue(id, out dealt); }
            // Closeness is worth up to 21 (14 units → 0), threat at most 60. Example: at 4 units
            // with 20 normalised damage, 15 + 20 = 35.
            return Mathf.Max(0f, 14f - d) * 1.5f + Mathf.Min(60f, dealt * hpScale);
        }
        float mine = -1f;
        if (me && !me.dead && !World.InSafeZone(me.Pos) && !Player.Stealthed && !Boons.Choosing
            && (!Player.Hidden || (me.Pos - Pos).magnitude <= 3.5f))
        { mine = Score(Net.MyId, (me.Pos - Pos).magnitude) * 1.5f + 6f; }
        string best = null;
        float bestScore = mine;
        foreach (var kv in Net.Remotes)
        {
            var rp = kv.Value;
            if (!rp || rp.dead || rp.safe || rp.Silent) { continue; }
            float d = (rp.Pos - Pos).magnitude;
            // Remotes beyond RmSeen are ignored entirely, whatever threat they built up.
            if (d > RmSeen) { continue; }
            float s = Score(kv.Key, d);
            if (s > bestScore) { bestScore = s; best = kv.Key; }
        }
        if (best != null) { return best; }
        // Null means no eligible player at all.
        return mine >= 0f ? Net.MyId : null;
    }

    public bool NetAttacking => (puppet ? netCode : NetCodeOf()) is 2 or 5 or 6 or 7 or 8;

    // Snapshot-applied visual buffer, drained by ViewSnap.
    PixelSnap ViewSnap
    {
        get
        {
            // The cache is keyed on the visual object, so a swapped model refetches its PixelSnap.
            if (viewSnapOf != (Object)visual) { viewSnapOf = visual; viewSnap = visual ? visual.GetComponent<PixelSnap>() : null; }
            return viewSnap;
        }
    }

    // A phase or death change must not leave a model posed mid-something forever.  Only
    // the pose and GFX are cleared — `st` and the rest of the state machine are deliberately
    // left alone.
    void ClearNetPose()
    {
        if (!dead)
        {
            if (hr && hr.deadPose) { hr.Revive(); }
            if (wr && wr.deadPose) { wr.Revive(); }
        }
        knockdownT = 0f; staggerT = 0f;
        // The last received and the last shown phase both go back to the neutral code.
        netCode = shownCode = 1;
        if (emergeT > 0f)
        {
            emergeT = 0f;
            if (visual && visual.childCount > 0) { visual.GetChild(0).localPosition = Vector3.zero; }
        }
        if (burrowed) { Surface(false, true); }
        ClearViewLag();
    }

    // --- view lag ----- hide a position correction behind a render offset that bleeds away -----

    /// <summary>Bleeds the render offset towards zero.</summary>
    void TickViewLag(float dt)
    {
        if (viewLag == Vector3.zero && viewLagLocal == Vector3.zero) { return; }
        // With a rate of 14/s, about three quarters of the offset is gone after 0.1 s.
        viewLag *= Mathf.Exp(-14f * dt);
        // Snap to zero under 1 cm so the early-out above is reached.
        if (viewLag.sqrMagnitude < 0.0001f) { viewLag = Vector3.zero; }
        // Apply the offset INSIDE the quantization, so it is drained at the same time as
        // the rest of the sprite.
        var snap = ViewSnap;
        if (snap) { snap.offset = viewLag; viewLagLocal = viewLag; return; }
        // Everything under the render parent bobs on its own, so the apply and the
        // restore must be measured in the SAME transform.  `viewLag` stays in world space
        // and the drain is the difference between the two conversions.
        var want = viewLag == Vector3.zero ? Vector3.zero : transform.InverseTransformVector(viewLag);
        // Only the delta since last frame is applied, so the visual's own local motion is kept.
        if (visual) { visual.localPosition += want - viewLagLocal; }
        viewLagLocal = want;
    }

    void ClearViewLag()
    {
        viewLag = Vector3.zero;
        var snap = ViewSnap;
        if (snap) { snap.offset = Vector3.zero; }
        else if (visual && viewLagLocal != Vector3.zero) { visual.localPosition -= viewLagLocal; }
        viewLagLocal = Vector3.zero;
    }

    public void NetKill()                   // when the host says this one died
    {
        // A kill already predicted locally must not run Die twice.
        if (dead) { return; }
        hp = 0f; dead = true;
        Die(null);
    }

    public void NetUnkill()                 // when the host brings ours back
    {
        // Unregister before destroying, so OnDestroy finds nothing left to remove.
        ByNet.Remove(netId); netId = 0;
        Destroy(gameObject);
    }



    void PuppetTick(float dt)               // on a client: pure presentation, no AI, no decisions
    {
        float now = Time.unscaledTime, udt = Time.unscaledDeltaTime;

        if (netAt > 0f && snapCount > 0)
        {
            // Rendering interpDelay in the past keeps two snapshots around the render time in the
            // usual case.
            float render = now - interpDelay;
            Vector3 p; float yaw; Vector3 v;
            Vector3 extrapv = Vector3.zero;               // past-the-end velocity, for the blend-out below
            var last = snaps[snapCount - 1];
            if (render >= last.t)                         // ran past the end: coast a beat, then hold
            {
                // Coast on the velocity between the last two snapshots, falling back to the sent one.
                var vmate = netVel;
                if (snapCount >= 2)
                {
                    var prev = snaps[snapCount - 2];
                    float span = last.t - prev.t;
                    // Only a sane pair: a respawn teleport's `p` is not a velocity, and a
                    // gap beyond three ticks was not the one before this snapshot at all.
                    if (span > 0.02f && span < 0.5f) { vmate = (last.p - prev.p) / span; }
                }
                vmate = Vector3.ClampMagnitude(new Vector3(vmate.x, 0, vmate.z), Mathf.Max(1f, speed * TallyWalk));
                float gap = render - last.t;
                // Coasting stops after coastCap seconds; the monster then holds the extrapolated
                // spot.
                p = last.p + vmate * Mathf.Min(gap, coastCap);
                yaw = last.yaw; v = last.v;
                // Past the coast window the blend gets no velocity, so the body settles.
                if (gap < coastCap) { extrapv = vmate; }
            }
            else if (render <= snaps[0].t)                // before the oldest snapshot: hold it
            {
                p = snaps[0].p; yaw = snaps[0].yaw; v = snaps[0].v;
            }
            else
            {
                int hi = snapCount - 1;
                // Walk back from the newest snapshot to the first pair that brackets the render
                // time; hi ends ≥ 1 since render > snaps[0].t.
                while (hi > 0 && snaps[hi - 1].t > render) { hi--; }
                var a = snaps[hi - 1]; var b = snaps[hi];
                float span = b.t - a.t, f = span > 1e-4f ? Mathf.Clamp01((render - a.t) / span) : 1f;
                p = Vector3.Lerp(a.p, b.p, f); yaw = Mathf.LerpAngle(a.yaw, b.yaw, f); v = Vector3.Lerp(a.v, b.v, f);
                if (span > 1e-4f) { extrapv = (b.p - a.p) / span; }
            }

            // A long gap is a respawn (or a remote yank), not a walk.
            bool snap = (p - transform.position).sqrMagnitude > 100f;
            if (snap) { transform.position = p; }
            else
            {
                // Carry the velocity through the blend, so the body does not trail the path.
                var blend = extrapv * udt;
                // A single-frame step of 2 units or more is dropped rather than carried.
                if (blend.sqrMagnitude >= 4f) { blend = Vector3.zero; }   // never walk through a wall
                // Exponential smoothing at 16/s: roughly 23% of the remaining gap is closed per 60
                // Hz frame.
                transform.position = Vector3.Lerp(transform.position + blend, p, 1f - Mathf.Exp(-16f * udt));
            }

            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.Euler(0, yaw, 0), 1f - Mathf.Exp(-14f * udt));

            // Travel speed from how far the body actually moved this frame.
            Vector3 pv = transform.position - puppetPrev; pv.y = 0f;
            puppetPrev = transform.position;
            float speedNow = udt > 0f ? pv.magnitude / udt : 0f;

            v.y = 0f; shownVel = v;
            // Death and cast poses, or moving against the sent velocity, show no walk.
            if (netCode == 6 || netCode == 7 || (v.sqrMagnitude > 0.04f && Vector3.Dot(pv, v) < 0f)) { speedNow = 0f; }

            // A replica has no AI driving it, so the per-frame Move above snaps its legs
            // between walk and idle instead of blending. Smooth it before it drives the
            // clip blend, or the walk stride visibly strobes on a remote's monster.
            animSpeedS = snap ? 0f : Mathf.Lerp(animSpeedS, speedNow, 1f - Mathf.Exp(-10f * udt));
            // Normalised by speed, at least 0.5, so very slow monsters do not max out the blend.
            SetAnim(Mathf.Clamp01(animSpeedS / Mathf.Max(0.5f, speed)));
        }

        vel = new Vector3(netVel.x, 0, netVel.z);
        PuppetPose(udt);
        if (Time.time < burnFxUntil && Time.frameCount % 3 == 0)
        { Fx.Fire(Pos + Vector3.up * height * .45f, 1, radius * .8f, .9f, .2f); }
        TickStatus(dt);
    }

    void PuppetPose(float udt)           // on a client: show the host's state
    {
        int ph = netCode;
        if (ph != shownCode)
        {
            // Code 6 is the death pose; leaving it revives the rigs.
            if (shownCode == 6)    // leaving the death pose: stand back up
            {
                if (hr) { hr.Revive(); }
                if (wr) { wr.Revive(); }
                Fx.Dust(Pos, 6, 2.5f, Game.CurrentMapDust);
                if (hr) { hr.squash = .8f; }
            }
            if (ph == 6)
            {
                if (hr) { hr.deadPose = true; }
                if (wr) { wr.deadPose = true; }
                Fx.Dust(Pos, 10, 3f, Game.CurrentMapDust);
            }
            if (ph == 2) { tellShown = false; }      // a fresh wind-up owes its wedge / glow again
            if (def.arch == Archetype.Burrow)
            {
                // Apply on every CHANGE, and both directions.
                if (ph == 8 && !burrowed) { Burrow(); }
                else if (ph != 8 && burrowed) { Surface(ph != 0 && ph != 4, false); }   // host emerged or died below: fly up
            }
            shownCode = ph; codeT = 0f;
            // Codes 0–5 map to states; 6–8 stay pose-only.
            if (ph <= 5) { st = (S)ph; }
        }
        codeT += udt;    // time spent in the shown phase

        if (def.arch == Archetype.Burrow)
        {
            if (ser) { ser.emerge = Mathf.MoveTowards(ser.emerge, burrowed ? 0 : 1, udt * 4f); }
            if (burrowed) { invuln = Mathf.Max(invuln, .15f); MoundWobble(); }
        }

        switch (ph)
        {
            case 2:    // windup: telegraph, driven off codeT
                float w = codeT;
                if (hr)
                {
                    if (def.arch == Archetype.Ranged) { hr.swing = -1; hr.aim = 1; hr.draw = Mathf.Clamp01(w / .65f); }
                    else hr.swing = Mathf.Clamp01(w / .9f);
                }
                if (hr && def.arch != Archetype.Ranged && def.arch != Archetype.Support) hr.squash = Mathf.Clamp01(w / .6f) * .5f;
                if (wr) { wr.lunge = Mathf.Clamp01(w / .55f) * .4f; wr.crouch = Mathf.Clamp01(w / .4f); if (Time.frameCount % 6 == 0) { Fx.Dust(Pos - transform.forward * radius, 1, 2f, Game.CurrentMapDust); } }
                if (sr) sr.squash = Mathf.Clamp01(w / .6f);
                if (wsp) wsp.cast = Mathf.Clamp01(w / .6f);
                if (spr) spr.cast = Mathf.Clamp01(w / .6f);
                if (def.arch == Archetype.Kamikaze)
                {
                    float grow = Mathf.Clamp01(w / .9f);
                    if (visual) { visual.localScale = Vector3.one * (1f + grow * .45f); }
                    SetGlow(Mathf.Repeat(w * (4f + grow * 14f), 1f) < .5f ? Elements.Color(def.element) * 2f : Color.black);
                }
                // 0.45 s into the windup the single flash fires; tellShown is cleared on each new
                // code 2.
                if (!tellShown && w > 0.45f)            // one impact pop per wind-up, not one per frame
                {
                    tellShown = true;
                    bool big = def.arch == Archetype.Slam || def.arch == Archetype.Lunge || rare || elite;
                    ImpactFlash.Spawn(Pos + Vector3.up * height * .85f + transform.forward * radius * .6f,
                                      Color.Lerp(Color.white, TgColor, .3f), big ? .9f : .5f, .12f, false);
                }
                return;
            case 5:                                                 // lunge
                if (wr) { wr.lunge = 1; }
                if (hr) { hr.squash = Mathf.MoveTowards(hr.squash, 0, udt * 6); }
                if (kind == EnemyKind.Boar && Time.frameCount % 2 == 0)
                    Fx.Dust(Pos, 3, 3, Game.CurrentMapDust);
                return;
            case 7:                                                 // cast
                if (Time.frameCount % 3 == 0)
                { float ang0 = Time.time * 8f; Fx.Glow(Pos + Vector3.up * (height + .25f) + new Vector3(Mathf.Cos(ang0), 0, Mathf.Sin(ang0)) * .4f, Art.Hex("ffe08a"), 1, .02f, 0f, .09f, .25f); }
                break;
            case 6:                                                 // death throes
                return;
            default: break;    // rest
        }
        if (hr)
        {
            // Follow-through on a slam, then back to rest.
            if (ph == 3 && codeT < .3f && def.arch == Archetype.Slam) { hr.swing = 1 + codeT * 3.3f; }
            else if (hr.swing >= 0 && !(ph == 3 && codeT <= .3f)) { hr.swing = -1; }
            if (codeT > .2f && hr.aim > 0) { hr.aim = 0; }
            if (hr.squash > 0) hr.squash = Mathf.MoveTowards(hr.squash, 0, udt * 6);
        }
        if (wr) { wr.lunge = Mathf.MoveTowards(wr.lunge, 0, udt * 4); wr.crouch = Mathf.MoveTowards(wr.crouch, 0, udt * 4); }
        if (sr) sr.squash = Mathf.MoveTowards(sr.squash, 0, udt * 4);
        if (wsp) wsp.cast = Mathf.MoveTowards(wsp.cast, 0, udt * 3);
        if (spr) spr.cast = Mathf.MoveTowards(spr.cast, 0, udt * 3);
        if (def.arch == Archetype.Kamikaze && visual && visual.localScale.x > 1.01f)
        { visual.localScale = Vector3.one; SetGlow(elite ? new Color(0.12f, 0.25f, 0.9f) : Color.black); }
    }

    bool PuppetDamage(Hit h)              // a follower's hit: shown at once, confirmed by the host
    {
        if (dead || invuln > 0f || burrowed) { return false; }
        float w = h.amount * damageTakenMul;
        // Armor reduction is armor/(armor+120): 120 armor halves a hit. DoTs ignore armor.
        if (armor > 0f && !h.isDot) { w *= 1f - armor / (armor + 120f); }
        // Every hit deals at least 1 after rounding.
        float dealt = Mathf.Max(1f, Mathf.Round(w));
        float before = hp;
        if (Player.I && h.source == Player.I)
        { Session.Dealt(Mathf.Min(dealt, Mathf.Max(0f, before))); CombatLog.Record(h, this, Mathf.Min(dealt, Mathf.Max(0f, before))); }
        if (h.hitstop > 0f) { Juice.Hitstop(h.hitstop); }
        // Shown immediately, but trusted for only ~0.8 s: the host's hp inside the ack RTT
        // is its PRE-hit value and would snap the bar back up before it ticks down for real.
        hp -= dealt;
        // During this 0.8 s the host's hp updates are not applied.
        hpHoldUntil = Time.unscaledTime + 0.8f;
        lastHurtTime = Time.time;
        NoteThreat(h);
        if (!h.isDot)                                        // a DoT tick is not a flinch
        {
            Flash(0.08f);
            HurtVisuals(h, dealt);
            if (hr) { hr.flinch = 1; } if (wr) { wr.flinch = 1; }
            if (sr) { sr.flinch = 1; } if (wsp) { wsp.flinch = 1; }
            if (spr) { spr.flinch = 1; } if (ser) { ser.flinch = 1; } if (crig) { crig.flinch = 1; }
        }
        if (h.sfx == null) { Snd(h.crit ? "crit" : "hit", .7f, .08f); }
        else if (h.sfx != "") { Snd(h.sfx, .7f, .08f); }   // "" means silent
        // --- hit feedback ----------------------------------------------------------
        Hud.DamageNumber(Pos + Vector3.up * height, dealt, h.crit, false, h.element, h.isDot);
        if (h.source is Player) { localHitT = Time.time; lastHitDir = h.dir; }
        if (kind == EnemyKind.Vagrant) { GoblinStruck(h); }
        if (h.burnDur > 0f) { burnFxUntil = Time.time + h.burnDur; }
        if (h.root > 0f && h.element == Element.Frost && !isBoss)
        { Fx.Frost(Pos + Vector3.up * height * .5f, 14, radius); Snd("ice", .5f); }
        // The host is told before any local kill prediction, so it always gets the hit.
        Net.HitEnemy(netId, ownerId, h);
        if (hp <= 0f)
        {
            bool cull = h.source is Player && !h.isDot && !rare && !isBoss                 // player kills only
                        && !illusion && !Guarding && stanceT <= 0f && wardT <= 0f
                        && !(kind == EnemyKind.MarionetteKnight && PuppeteerNear());
            // A kill is predicted only when the hit beats remaining hp by 15% plus 1: at 40 hp, 47
            // or more.
            if (cull && Net.Connected && def.arch != Archetype.Totem && dealt >= before * 1.15f + 1f)
            {
                // A clearly lethal hit: predict the kill here and tell the host.
                hp = 0f; dead = true;                    // synchronous: later hits this frame see a goner
                Net.PredictKill(netId);
                Die(h.source);
                return true;
            }
            // Otherwise hold at 1 hp until the host's death event arrives.
            hp = 1f;
        }
        return true;
    }

    void Snd(string id, float vol = 1f, float pitchVar = .08f) { Sfx.PlayAt(id, Pos, vol, pitchVar); }

    /// <summary>
    /// Remove only our own registry entry; a replacement under the same netId is left alone.
    /// </summary>
    void OnDestroy() { if (netId != 0 && ByNet.TryGetValue(netId, out var e) && e == this) { ByNet.Remove(netId); } }








    // World-tier multiplier for enemy hp.
    public static float TierHp(MapId m)
    {
        switch (m)
        {
            case MapId.Elysium:               return 12.1f;
            case MapId.LodestarReaches:       return 11;
            case MapId.Amberhold:             return 9.9f;
            case MapId.Mirrormere:            return 8.8f;
            case MapId.FallenHeaven:          return 7.8f;
            case MapId.WyrmspinePeaks:        return 6.8f;
            case MapId.HellforgeBastion:      return 5.9f;
            case MapId.SandsOfAeon:           return 5.1f;
            case MapId.MidnightCarnival:      return 4.3f;
            case MapId.ThornheartJungle:      return 3.6f;
            case MapId.StarweaveObservatory:  return 3f;
            case MapId.TidewreckShoals:       return 2.4f;
            case MapId.SleepingGiants:        return 1.8f;
            default:                          return 1f;
        }
    }
    // World-tier multiplier for enemy damage.
    public static float TierDmg(MapId m)
    {
        switch (m)
        {
            case MapId.Elysium:               return 4.00f;
            case MapId.LodestarReaches:       return 3.75f;
            case MapId.Amberhold:             return 3.50f;
            case MapId.Mirrormere:            return 3.25f;
            case MapId.FallenHeaven:          return 3.00f;
            case MapId.WyrmspinePeaks:        return 2.75f;
            case MapId.HellforgeBastion:      return 2.50f;
            case MapId.SandsOfAeon:           return 2.28f;
            case MapId.MidnightCarnival:      return 2.08f;
            case MapId.ThornheartJungle:      return 1.88f;
            case MapId.StarweaveObservatory:  return 1.70f;
            case MapId.TidewreckShoals:       return 1.50f;
            case MapId.SleepingGiants:        return 1.30f;
            default:                          return 1f;
        }
    }

    public static float DamageScale(int lvl)
    {
        float L = lvl - 1;
        // Example: level 61 → (1 + 14.4) × 1.055 ≈ 16.25; the second factor only grows past level
        // 60.
        return (1f + 0.24f * L) * (1f + 0.055f * Mathf.Max(0, lvl - 60));
    }

    public static float TypicalHeroHit(float L)
    {
        // Levels below 1 are treated as 1.
        L = Mathf.Max(1f, L);
        return HeroHit(L);
    }

    // Linear up to level 30, then follows the hero's hit with an extra capped ramp.
    public static float LifeScale(int lvl)
    {
        float L = Mathf.Max(1, lvl);
        if (L <= 30f) { return ClassicLife(L); }
        // The extra ramp eases toward 4.75× with a 41-level scale: at level 71 it is about 3.36.
        float extra = 1f + 3.75f * (1f - Mathf.Exp(-(L - 30f) / 41f));
        // Continuous at level 30, where both branches give ClassicLife(30) = 13.18.
        return ClassicLife(30f) * HeroHit(L) / HeroHit(30f) * extra;
    }

    static float HeroHit(float L)
    {
        float f = (7f + 2.4f * L) * 1.12f * (1f + .07f * (L - 1f));
        float a = 2f * (3f + .4f * L) * 1.12f + 1.4f * (7f + .6f * L);
        float b = 5f + (1.5f + .1f * L) * 1.12f + .9f * (3.25f + .15f * L);
        float c = 50f + 0.9f * (17.5f + 1.5f * L);
        float d = 1f + Mathf.Min(b, 100f) / 100 * c / 100;
        float e = .6f * (10f + .5f * L);
        // The last factor shrinks with level: at L = 60 it is 0.5.
        return f * (1f + a / 100) * d * (1f + e / 100) * (1f - 2f * L / (2f * L + 120f));
    }
    static float ClassicLife(float L) { return 1f + .42f * (L - 1f); }
}
}
