/*
 * Runs the boss every frame. Update ticks status, animation and state sync, then branches on the
 * state. While dormant it checks wake conditions, while fighting it handles movement, leaving and
 * attack timing, and while dead it waits to respawn. In a fight the boss strides toward its target
 * inside the arena and counts down nextAttack and summonT; ChooseAttack picks a move by phase and
 * variant, and RunAttack starts it. PrismBeams, RuneSanctuaries and GravityWell set busy and the
 * pose fields (raise, slamPose, lean) that Animate reads, then finish through EndAttack, which
 * clears busy and sets the next delay. QaAttack forces a chosen attack and phase after stopping
 * any running coroutines.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
public partial class Boss : Unit
{
    void Update()
    {
        float dt = Time.deltaTime;
        // A zero delta, as when the time scale is 0, skips everything below, so no timer, pose or
        // countdown moves while paused.
        if (dt <= 0) return;
        TickStatus(dt);
        if (meridian && st == S.Fight) TickLooseMeridian(dt);
        // Walk eases toward 0 at 3 per second every frame; while striding the line further down
        // pushes it toward 1 at 5 per second, so the net rise is 2 per second and a full walk
        // blend takes about half a second.
        walk = Mathf.MoveTowards(walk, 0f, dt * 3f);
        Animate(dt);
        SendState(dt);
        var p = Player.I;
        switch (st)
        {
            // The special dormant states are checked in order, and the first one that holds ticks
            // instead of waking; otherwise a living player within 14 units of the arena center
            // wakes the boss.
            case S.Dormant:
                if (amberHeart && amberSealed)
                {
                    AmberSealTick(dt);
                    break;
                }
                if (meridian && MeridianChained)
                {
                    TitheTick(dt);
                    break;
                }
                if (halcyon && HalcyonVigilHolds)
                {
                    VigilTick(dt);
                    break;
                }
                if (p && !p.dead && (p.Pos - center).magnitude < 14f)
                    Wake(p);
                break;
            case S.Fight:
                // A replica only runs its own watch and tick, skipping local movement, leave
                // checks and attack timing.
                if (Replica) { ReplicaWatch(); ReplicaTick(dt); break; }
                if (Net.Reconnecting && Net.RoomPv >= 3) break;
                if (Shared && netOwner.Length == 0) { OwnerlessTick(dt); break; }
                if (Shared) { p = PickTarget(); RunnerAway(p, dt); }
                // The target counts as gone when missing, dead or more than 23 units from the
                // center; leaveT grows only while gone and drops to 0 the moment it is not.
                bool gone = !p || p.dead || (p.Pos - center).magnitude > 23f;
                leaveT = gone ? leaveT + dt : 0f;
                // The reset comes after 1.5 s when the target is dead, or missing while
                // targetsDown holds, and after 4 s otherwise, for example a living player who
                // stands 25 units out for 4 s.
                if (leaveT > ((p && p.dead) || (!p && targetsDown) ? 1.5f : 4f))
                {
                    Hud.Log(TheName + " returns to its slumber...", accent);
                    ResetBoss();
                    break;
                }
                // While held or with no valid target, turning, stepping and both attack countdowns
                // freeze for this frame.
                if (Held || gone) break;
                // Phase 3 multiplies the speed of 2.3 by 1.3, giving about 2.99 units per second.
                float heroSpeed = 2.3f * (phase == 3 ? 1.3f : 1f);
                // While meridianLooseStar is set on a meridian boss, the boss walks toward that
                // star instead of the player.
                Vector3 toHero = meridian && meridianLooseStar ? meridianLooseStar.position - Pos : p.Pos - Pos;
                toHero.y = 0f;
                bool strode = false;
                // The boss only closes in from beyond 4 units, and a halcyon boss never walks; the
                // stride timer runs only inside this branch.
                if (toHero.magnitude > 4f && !halcyon)
                {
                    Vector3 next = Pos + toHero.normalized * heroSpeed * dt;
                    // A step that would end 14 or more units from the center is dropped, so the
                    // boss halts at the arena edge, while the footfall timer below keeps counting.
                    if ((next - center).magnitude < 14f)
                    {
                        if (meridian)
                        {
                            // A meridian boss passes its step through World.Move with its radius,
                            // which can shorten or redirect it.
                            Vector3 resolved = World.Move(Pos, next - Pos, radius, out _);
                            next = resolved;
                        }
                        transform.position = next;
                        strode = true;
                    }
                    strideT -= dt * (phase == 3 ? 1.3f : 1f);
                    // Footfalls come every 0.65 s, or 0.5 s in phase 3 because the timer drains
                    // 1.3 times faster, and they alternate sides.
                    if (strideT <= 0f)
                    {
                        strideT = 0.65f;
                        strideSide = -strideSide;
                        // Each footfall rolls the body 7 degrees toward the planted side; Animate
                        // eases this back at 18 degrees per second.
                        strideRoll = strideSide * 7f;
                        Vector3 footAt = Pos + transform.right * strideSide * 1.3f;
                        Fx.Dust(footAt, 10, 3.5f, Game.CurrentMapDust);
                        Fx.Ring(footAt, new Color(0.8f, 0.75f, 0.65f, 0.6f), 0.3f, 12, 3f, false, 0.1f);
                        Sfx.Play("heavy", 0.35f, 0.05f);
                        if (Player.I && (Player.I.Pos - Pos).magnitude < 16f) PixelCamera.Shake(0.09f);
                    }
                }
                if (strode)
                {
                    walk = Mathf.MoveTowards(walk, 1f, dt * 5f);
                    // The walk phase advances by pi per 0.65 s stride at the same phase 3 rate, so
                    // one full arm swing spans two footfalls.
                    walkPhase += dt * Mathf.PI / 0.65f * (phase == 3 ? 1.3f : 1f);
                }
                // This guard keeps LookRotation away from a near-zero vector; turning is capped at
                // 120 degrees per second.
                if (toHero.sqrMagnitude > 0.01f)
                    transform.rotation = Quaternion.RotateTowards(transform.rotation,
                        Quaternion.LookRotation(toHero), 120f * dt);
                nextAttack -= dt;
                summonT -= dt;
                // Outside meridian, from phase 2 a summon fires every 26 s and breaks out, so
                // ChooseAttack cannot also start a move in the same frame.
                if (!meridian && phase >= 2 && summonT <= 0f) { summonT = 26f; RunAttack(8, p); break; }
                if (nextAttack <= 0f) ChooseAttack(p);
                break;
            case S.Dead:
                // Respawn is measured against unscaled time, and the hidden visual is shown again
                // after the reset.
                if (Time.unscaledTime >= respawnAt)
                {
                    ResetBoss();
                    visual.gameObject.SetActive(true);
                }
                break;
        }
    }
    void Animate(float dt)
    {
        // A meridian boss drives its rig through the walk blend only and skips the procedural pose
        // below.
        if (meridian)
        {
            if (meridianRig) meridianRig.Walk = walk;
            return;
        }
        strideRoll = Mathf.MoveTowards(strideRoll, 0f, dt * 18f);
        bob += dt;
        stepAcc += dt;
        // bob and stepAcc advance every frame, but the pose is rewritten only when AnimClock
        // reports a beat, so each update jumps straight to the current bob time.
        if (!AnimClock.Due(stepAcc, AnimClock.MobRate(transform.position, 12f), ref stepBeat, 0.099f)) return;
        stepAcc = 0f;
        float f = Mathf.Sin(bob * 1.6f) * 0.12f;
        // The body rests at height 2.2 with a 0.12 bob, and a full slamPose lowers it by 0.4.
        body.localPosition = new Vector3(0f, 2.2f + f - slamPose * 0.4f, 0f);
        body.localRotation = Quaternion.Euler(lean * 25f + slamPose * 20f, 0f, strideRoll);
        // Rolling also sinks the body by 0.012 per degree, so the 7 degree footfall roll drops it
        // by 0.084.
        if (strideRoll != 0f) body.localPosition -= Vector3.up * Mathf.Abs(strideRoll) * 0.012f;
        armL.localRotation = Quaternion.Euler(-raise * 150f + Mathf.Sin(bob) * 5f, 0f, 10f);
        armR.localRotation = Quaternion.Euler(-raise * 150f - Mathf.Sin(bob) * 5f, 0f, -10f);
        head.localRotation = Quaternion.Euler(-raise * 15f, Mathf.Sin(bob * 0.7f) * 8f, 0f);
        // walking swing — skipped by raised poses, which set their own arm stance
        float swing = Mathf.Sin(walkPhase) * 10f * walk;
        // The swing is scaled by 1 - raise, so a full raise removes it and leaves the raised arm
        // angle alone.
        armL.localRotation *= Quaternion.Euler(-swing * (1f - raise), 0f, 0f);
        armR.localRotation *= Quaternion.Euler(swing * (1f - raise), 0f, 0f);
        // A full raise stretches floaters that sit below their origin by 1.25, and a full slam
        // squashes them to 0.85; floaters with a home y of 0 or more keep their height.
        float flatten = 1f + raise * 0.25f - slamPose * 0.15f;
        for (int i = 0; i < floaters.Count; i++)
        {
            var fl = floaters[i];
            // Floaters whose transform has been destroyed are skipped.
            if (!fl.t) continue;
            Vector3 hp = fl.home;
            if (hp.y < 0f) hp.y *= flatten;
            fl.t.localPosition = hp + Vector3.up * (Mathf.Sin(bob * 2.1f + fl.phase) * fl.amp);
            if (fl.spin != 0f) fl.t.localRotation = Quaternion.Euler(0f, bob * fl.spin, 0f);
        }
        // The ring turns at 60 degrees per second in 15 degree snaps, which is four snaps each
        // second.
        if (coreRing) coreRing.localRotation = Quaternion.Euler(90f, 0f, Mathf.Floor(bob * 60f / 15f) * 15f);
        for (int i = 0; i < orbiters.Count; i++)
        {
            // Each orbiter has its own speed of 0.8 + 0.15 per index and starts a quarter turn
            // after the one before, circling at radius 3.2 and height 3.4 plus or minus 0.5.
            float a = bob * (0.8f + i * 0.15f) + i * Mathf.PI / 2f;
            orbiters[i].localPosition = new Vector3(Mathf.Cos(a) * 3.2f,
                3.4f + Mathf.Sin(bob * 2f + i) * 0.5f, Mathf.Sin(a) * 3.2f);
            orbiters[i].localRotation = Quaternion.Euler(bob * 40f * (i + 1), bob * 30f, 0f);
        }
        // element particles on a fixed beat of twelve per second
        long fxb = (long)System.Math.Floor(Time.timeAsDouble * 12.0);
        if (st == S.Fight && fxb != fxBeat) { fxBeat = fxb;
            if (element == Element.Fire) Fx.Fire(core.position, 2, 0.4f, 1.5f, 0.2f);
            else if (element == Element.Frost) Fx.Frost(core.position, 1, 0.4f);
            else Fx.Magic(core.position, phase == 3 ? Art.Hex("ff4a3a") : accent, 2, 0.3f, 1.2f, 0.12f);
        }
    }
    IEnumerator Awaken()
    {
        // The Awakening state matches none of Update's branches, so the boss neither moves nor
        // attacks during the rise.
        st = S.Awakening;
        Hud.Banner(displayName.ToUpper(), "The guardian has awakened!", accent);
        Hud.Log(TheName + " has awakened!", accent);
        Sfx.Play("roar", 1f);
        // Over 1.6 s the lift rises from -1.2 to 0 and untilts from 20 degrees, shaking the camera
        // each frame.
        for (float t = 0f; t < 1.6f; t += Time.deltaTime)
        {
            float e = t / 1.6f;
            lift.localPosition = new Vector3(0f, Mathf.Lerp(-1.2f, 0f, e), 0f);
            lift.localRotation = Quaternion.Euler(Mathf.Lerp(20f, 0f, e), 0f, 0f);
            if (Random.value < 0.5f) Fx.Dust(Pos + Random.insideUnitSphere * 2f, 2, 2f, Game.CurrentMapDust);
            PixelCamera.Shake(0.05f);
            yield return null;
        }
        // The loop ends before e reaches 1, so the final pose is set exactly here.
        lift.localPosition = Vector3.zero;
        lift.localRotation = Quaternion.identity;
        st = S.Fight;
        // The first attack comes 1.2 s after waking, and the first summon can come 12 s after.
        nextAttack = 1.2f;
        summonT = 12f;
    }
    public void QaAttack(int a, int ph)
    {
        var p = Player.I; if (!p) return;
        if (st == S.Dormant) { StopAllCoroutines(); staggers = 0;   // wake PURE — no Banner/Shake
            lift.localPosition = Vector3.zero; lift.localRotation = Quaternion.identity; st = S.Fight; }
        // Any value outside 1 to 3 keeps the current phase.
        if (ph >= 1 && ph <= 3) phase = ph;   // forces the phase branches
        // An amber seal is broken so the forced attack is not blocked by the dormant seal branch.
        if (amberHeart && amberSealed)
        {
            amberSealed = false;
            if (sealGem) sealGem.gameObject.SetActive(false);
        }
        // Meridian and halcyon attack ids go to their own starters, with both timers pushed to 99
        // s so nothing follows on its own.
        if (meridian && a >= AtkMeridianFirst && a <= AtkMeridianLast)
        {
            StopAllCoroutines(); busy = false;
            nextAttack = 99f; summonT = 99f;
            MeridianStartAttack(a, p); return;
        }
        if (halcyon && a >= 50 && a <= 59)
        {
            StopAllCoroutines(); busy = false;
            nextAttack = 99f; summonT = 99f;
            HalcyonStartAttack(a, p); return;
        }
        // stop the running move and clear the stance it left behind
        StopAllCoroutines(); busy = false; staggers = 0;
        raise = 0f; slamPose = 0f; lean = 0f; aimSet = false;
        nextAttack = 99f; summonT = 99f;                 // no follow-up attack
        // A twofold boss maps ids 0, 1, 4 and 5 onto its twin moves; the other ids fall through to
        // the shared switch.
        if (twofold && (a == 0 || a == 1 || a == 4 || a == 5))
        {
            StartCoroutine(a == 4 ? TwinPrisms(p) : a == 1 ? ShatterRain(p)
                : a == 0 ? TwinSlam(p, false) : Inversion(p));
            return;
        }
        switch (a)
        {
            case 0: StartCoroutine(Slam(p)); break;
            case 1: StartCoroutine(RockRain(p)); break;
            case 2: StartCoroutine(Quake()); break;                 // no dir to face or aim
            case 3: StartCoroutine(Charge(p)); break;
            case 4: StartCoroutine(PrismBeams()); break;
            case 5: StartCoroutine(RuneSanctuaries(p)); break;
            case 6: StartCoroutine(GravityWell(p)); break;
            case 7: StartCoroutine(Signature(p)); break;
            case 8: StartCoroutine(Summon()); break;
        }
    }
    void ChooseAttack(Player p)
    {
        // Twofold and amber bosses choose entirely on their own, while meridian and halcyon fall
        // back to the shared pick when their chooser returns a negative id.
        if (twofold) { TwofoldChoose(p); return; }
        if (amberHeart) { AmberChoose(p); return; }
        if (meridian)
        {
            int mAttack = MeridianChoose();
            if (mAttack >= 0) { lastAttack = mAttack; RunAttack(mAttack, p); return; }
        }
        if (halcyon)
        {
            int hAttack = HalcyonChoose();
            if (hAttack >= 0) { lastAttack = hAttack; RunAttack(hAttack, p); return; }
        }
        // 0 slam, 1 rock rain, 2 quake; phase 2 adds 3 charge, 4 prisms and 5 sanctuaries
        // (prisms turn into sanctuaries there), phase 3 adds 6 gravity well.
        int a;
        // The upper bound is exclusive, so phase 1 draws 0 to 2, phase 2 draws 0 to 5 and phase 3
        // draws 0 to 6; a repeat of the last attack survives each draw only on the 30 percent side
        // of the roll.
        do { a = Random.Range(0, phase >= 3 ? 7 : phase >= 2 ? 6 : 3); } while (a == lastAttack && Random.value < 0.7f);
        if (phase == 2 && a == 4) a = 5;
        // from phase 2 the signature move can cut in, never twice in a row
        if (phase >= 2 && lastAttack != 7 && Random.value < 0.24f) a = 7;
        // lastAttack is recorded after the signature override, so the check above sees 7 next
        // time.
        lastAttack = a;
        RunAttack(a, p);
    }
    static Mesh BeamBox(float len, float w, float h)
    {
        // Meshes are cached per exact (len, w, h) key, and a cached mesh that Unity has destroyed
        // fails the check and is rebuilt.
        if (beamBoxes.TryGetValue((len, w, h), out Mesh mesh) && mesh) return mesh;
        var mb = new MeshBuilder();
        // The box is centered at half its length, so it runs from the beam origin out along +z and
        // turns around the boss.
        mb.Box(new Vector3(0f, 0f, len * 0.5f), new Vector3(w, h, len));
        mesh = mb.Build("bossBeam");
        beamBoxes[(len, w, h)] = mesh;
        return mesh;
    }
    IEnumerator PrismBeams()
    {
        busy = true;
        raise = 1f;
        Hud.Banner(element == Element.Frost ? "GLACIAL LANCES" : element == Element.Fire ? "INFERNO SWEEP"
            : element == Element.Poison ? "BLIGHT RAYS" : "PRISM BEAMS", "Keep moving with the beams!", accent);
        Sfx.Play("roar", 0.9f, 0.08f);
        // Arcane casts four beams and other elements three.
        int count = element == Element.Arcane ? 4 : 3;
        float len = 18f;
        Transform root = new GameObject("BossBeams").transform;
        root.position = Pos + Vector3.up * 1.2f;
        // This timed destroy cleans up the beams if the coroutine is stopped early; the normal run
        // lasts 1.3 s plus 3.6 s.
        Destroy(root.gameObject, 6f);
        var beams = new List<Transform>();
        ColossusFx13 visual13 = ColossusFx13.TryBeams(root, accent, count, len);
        ColossusIdentity14 identity14 = ColossusIdentity14.CreateRays(root, VisualBiome14, count, len);
        // The fallback material is only built when ColossusFx13 supplied no beam visuals.
        Material rayMat = visual13 ? null : FxArt.OrbShell(accent) ?? Art.Mat("white", Color.Lerp(Color.white, accent, 0.75f),
            new Color(accent.r * 2.2f, accent.g * 2.2f, accent.b * 2.2f), 0.05f);
        for (int i = 0; i < count; i++)
        {
            Transform beam = new GameObject("beam").transform;
            beam.SetParent(root, false);
            // Beams are spread 360/count degrees apart, 120 for three, plus an extra offset.
            beam.localRotation = Quaternion.Euler(0f, i * 360f / count + Dr(0f, 30f), 0f);
            if (visual13) visual13.BindBeam(i, beam);
            else
            {
                Art.MeshObject("ray", BeamBox(len, 1f, 0.5f), rayMat, beam, Vector3.zero, false);
                Art.MeshObject("halo", BeamBox(len, 1.7f, 0.8f),
                    Art.GlowMat("white", new Color(accent.r, accent.g, accent.b, 0.12f)), beam, Vector3.zero, false);
            }
            if (identity14) identity14.BindRay(i, beam);
            beam.localScale = new Vector3(0.12f, 0.3f, 1f);
            beams.Add(beam);
        }
        // The sweep direction is random, at 48 degrees per second for fire and 40 otherwise; the
        // wind-up turns at a quarter of that.
        float spin = (Dv() < 0.5f ? 1 : -1) * (element == Element.Fire ? 48f : 40f);
        float hitCd = 0f;
        // wind-up: thin flickering beams turning slowly
        for (float t = 0f; t < 1.3f; t += Time.deltaTime)
        {
            root.Rotate(0f, spin * 0.25f * Time.deltaTime, 0f);
            // The width toggles twelve times a second between 0.12 and 0.05 to show the beams are
            // not live yet.
            float thin = Mathf.Repeat(t * 12f, 1f) < 0.5f ? 0.12f : 0.05f;
            foreach (Transform b in beams) b.localScale = new Vector3(thin, 0.3f, 1f);
            if (visual13) visual13.PoseBeams(t);
            if (identity14) identity14.PoseRays(t, 0.24f);
            yield return null;
        }
        Sfx.Play("magic", 1f, 0.08f);
        Sfx.Play("boom", 0.6f, 0.08f);
        PixelCamera.Shake(0.3f);
        float dur = 3.6f, scorchT = 0f, flareT = 0f;
        // The sweep ends early if the boss dies or the beam root is destroyed, and the root
        // follows the boss each frame.
        for (float t = 0f; t < dur && !dead && root; t += Time.deltaTime)
        {
            root.position = Pos + Vector3.up * 1.2f;
            root.Rotate(0f, spin * Time.deltaTime, 0f);
            float pulse = 1f + Mathf.Sin(t * 30f) * 0.08f;
            foreach (Transform b in beams) b.localScale = new Vector3(pulse, 1f, 1f);
            if (visual13) visual13.PoseBeams(1.3f + t);
            if (identity14) identity14.PoseRays(1.3f + t, 1f);
            scorchT -= Time.deltaTime;
            flareT -= Time.deltaTime;
            if (scorchT <= 0f)
            {
                // Each beam leaves a scorch at a random distance every 0.22 s.
                scorchT = 0.22f;
                foreach (Transform b in beams)
                    GroundMark.Scorch(Pos + b.forward * Random.Range(3f, len * 0.85f), 0.7f,
                        new Color(accent.r * 0.3f, accent.g * 0.3f, accent.b * 0.3f, 0.5f), 2f);
            }
            if (flareT <= 0f)
            {
                flareT = 0.3f;
                ImpactFlash.Spawn(core.position, Color.Lerp(Color.white, accent, 0.4f), 1.4f, 0.1f, false);
            }
            hitCd -= Time.deltaTime;
            Player hero = Player.I;
            if (hero && !hero.dead && hitCd <= 0f)
            {
                Vector3 toHero = hero.Pos - Pos;
                toHero.y = 0f;
                foreach (Transform b in beams)
                {
                    Vector3 dir = b.forward;
                    dir.y = 0f;
                    dir.Normalize();
                    // The hero's offset is projected onto the beam: it must lie from 0 to len
                    // along it and within 0.55 plus the hero's radius sideways, so a hero of
                    // radius 0.5 is hit within 1.05.
                    float along = Vector3.Dot(toHero, dir);
                    if (along < 0f || along > len) continue;
                    if ((toHero - dir * along).magnitude > 0.55f + hero.radius) continue;
                    // Knockback points sideways in the sweep direction, pushing the hero along
                    // with the beam.
                    Hit hit = MakeHit(30f * DmgMul, Vector3.Cross(Vector3.up, dir) * Mathf.Sign(spin), 7f, true, 0.04f);
                    if (element == Element.Fire) { hit.burnDps = 8f * DmgMul; hit.burnDur = 3f; }
                    if (element == Element.Frost) { hit.slow = 0.5f; hit.slowDur = 1.5f; }
                    if (element == Element.Poison) { hit.slow = 0.35f; hit.slowDur = 2f; }
                    // The 0.45 s cooldown starts only when Damage reports a hit, and the loop
                    // stops at the first beam that overlaps the hero, whether or not damage
                    // landed.
                    if (hero.Damage(hit))
                    {
                        hitCd = 0.45f;
                        ImpactFlash.Spawn(hero.Pos + Vector3.up, accent, 1.2f, 0.1f, false);
                    }
                    break;
                }
            }
            // Ambient particles along each beam spawn every third frame.
            if (Time.frameCount % 3 == 0)
            {
                foreach (Transform b in beams)
                {
                    Vector3 at = Pos + b.forward * Random.Range(2f, len);
                    if (element == Element.Fire) Fx.Fire(at, 1, 0.3f, 1f, 0.15f);
                    else Fx.Element(element, at + Vector3.up * 0.4f, 1, 0.3f);
                }
            }
            yield return null;
        }
        if (root) Destroy(root.gameObject);
        raise = 0f;
        EndAttack(1.6f);
    }
    IEnumerator RuneSanctuaries(Player p)
    {
        busy = true;
        raise = 1f;
        Hud.Banner("RUNE SANCTUARIES", "Stand inside a glowing rune before the arena erupts!", accent);
        Sfx.Play("roar", 0.8f, 0.08f);
        // The warning time is scaled by Speed.
        float warn = 2.8f * Speed;
        var safe = new List<Vector3>();
        for (int s = 0; s < 3; s++)
        {
            // Each sanctuary gets up to 12 tries and rejects spots within 4.5 of the boss or
            // within 5 of another sanctuary, so if all tries fail fewer than three appear.
            for (int tries = 0; tries < 12; tries++)
            {
                Vector2 d = Dcircle() * 13f;
                Vector3 spot = center + new Vector3(d.x, 0f, d.y);
                if ((spot - Pos).magnitude < 4.5f) continue;
                bool apart = true;
                foreach (Vector3 other in safe)
                    if ((other - spot).magnitude < 5f) apart = false;
                if (apart) { safe.Add(spot); break; }
            }
        }
        var marks = new List<GameObject>();
        Material runeMat = Art.UnlitMat("white", new Color(0.9f, 1.4f, 1f, 0.75f), true, true, false);
        foreach (Vector3 spot in safe)
        {
            GameObject mark = Art.MeshObject("sanctuary", AuraFx.RingMesh(12, 2.2f, 0.09f), runeMat, null,
                spot + Vector3.up * 0.06f, false);
            Art.MeshObject("sanctuary2", AuraFx.RingMesh(6, 1.2f, 0.06f), runeMat, mark.transform, Vector3.up * 0.01f, false);
            Light glow = mark.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(0.7f, 1f, 0.8f);
            glow.range = 5f;
            glow.intensity = 2f;
            marks.Add(mark);
        }
        // cancelOnStun is off so the warning stays even if the boss is stunned.
        Telegraph.Circle(center, 16f, warn, TgCol, null, this).cancelOnStun = false;
        for (float t = 0f; t < warn && !dead; t += Time.deltaTime)
        {
            foreach (GameObject m in marks)
                if (m) m.transform.rotation = Quaternion.Euler(0f, Mathf.Floor(t * 90f / 15f) * 15f, 0f);
            yield return null;
        }
        if (!dead)
        {
            ImpactFlash.Spawn(center + Vector3.up, accent, 6f, 0.3f, true);
            Fx.Ring(center, accent, 1f, 48, 14f, true, 0.2f);
            Sfx.Play("boom", 1f, 0.08f);
            PixelCamera.Shake(0.6f);
            Player hero = Player.I;
            // Only a hero within 17 units of the center is checked; standing within 2.3 of any
            // rune, just past its 2.2 ring, shelters them, and otherwise the blow throws them away
            // from the center.
            if (hero && !hero.dead && (hero.Pos - center).magnitude < 17f)
            {
                bool sheltered = false;
                foreach (Vector3 spot in safe)
                {
                    Vector3 off = hero.Pos - spot;
                    off.y = 0f;
                    if (off.magnitude < 2.3f) sheltered = true;
                }
                if (sheltered) Hud.Callout(hero.Pos + Vector3.up * 3f, "SHELTERED", Art.Hex("8affc0"), 1f);
                else hero.Damage(MakeHit(HeaviestBlow * DmgMul, hero.Pos - center, 9f, true, 0.08f));
            }
        }
        foreach (GameObject m in marks)
            if (m) Destroy(m);
        raise = 0f;
        EndAttack(1.8f);
    }
    IEnumerator GravityWell(Player p)
    {
        busy = true;
        raise = 0.8f;
        Hud.Banner("GRAVITY WELL", "Dash to break free before it detonates!", accent);
        Sfx.Play("teleport", 0.9f, 0.08f);
        // The pull lasts 2.2 s scaled by Speed, and the timed destroy clears the well if the
        // coroutine stops early.
        float dur = 2.2f * Speed;
        float R = 5f;
        Telegraph.Circle(Pos, R, dur, TgCol, null, this).cancelOnStun = false;
        Material wellMat = Art.UnlitMat("white", new Color(accent.r * 1.8f, accent.g * 1.8f, accent.b * 1.8f, 0.7f), true, true, false);
        GameObject well = Art.MeshObject("gravityWell", AuraFx.RingMesh(20, 1f, 0.012f), wellMat, null,
            Pos + Vector3.up * 0.08f, false);
        GameObject well2 = Art.MeshObject("gravityWell2", AuraFx.RingMesh(10, 0.6f, 0.012f), wellMat, well.transform,
            Vector3.up * 0.01f, false);
        Destroy(well, dur + 0.2f);
        for (float t = 0f; t < dur && !dead; t += Time.deltaTime)
        {
            if (well)
            {
                float k = t / dur;
                // The ring shrinks from 12.8 to 1.2 along k squared, so it is still about 9.9 wide
                // halfway through and closes fastest at the end.
                float size = Mathf.Lerp(12.8f, 1.2f, k * k);
                well.transform.position = Pos + Vector3.up * 0.08f;
                well.transform.localScale = new Vector3(size, 1f, size);
                well.transform.rotation = Quaternion.Euler(0f, Mathf.Floor(t * 220f / 15f) * 15f, 0f);
                well2.transform.localRotation = Quaternion.Euler(0f, -Mathf.Floor(t * 400f / 15f) * 15f, 0f);
                if (Time.frameCount % 2 == 0)
                {
                    float ang = t * 9f;
                    Fx.Glow(Pos + new Vector3(Mathf.Cos(ang), 0.4f, Mathf.Sin(ang)) * size, accent, 1, 0.1f, 0.2f, 0.14f, 0.35f);
                }
            }
            Player hero = Player.I;
            if (hero && !hero.dead)
            {
                Vector3 pull = Pos - hero.Pos;
                pull.y = 0f;
                float dist = pull.magnitude;
                // A dashing hero is not pulled, nor one beyond 20 units or within 0.5; the pull
                // falls from 16 at the boss to 6 at 20 units, so at 10 units it adds 11 × 3 = 33
                // per second of knock velocity.
                if (dist < 20f && dist > 0.5f && !hero.IsDashing)
                    hero.knockVel += pull.normalized * Mathf.Lerp(16f, 6f, dist / 20f) * Time.deltaTime * 3f;
            }
            if (Random.value < 0.6f)
            {
                Vector2 r = Random.insideUnitCircle.normalized * Random.Range(4f, 12f);
                Fx.Magic(Pos + new Vector3(r.x, 0.5f, r.y), accent, 1, 0.05f, -0.4f, 0.1f);
            }
            yield return null;
        }
        if (!dead)
        {
            ImpactFlash.Spawn(Pos + Vector3.up * 2f, accent, 4f, 0.25f, true);
            Fx.Ring(Pos, accent, 0.8f, 36, 10f, true, 0.18f);
            Sfx.Play("boom", 1f, 0.08f);
            PixelCamera.Shake(0.5f);
            // The detonation only uses the 5 unit radius R, not the ring's shrinking size.
            Combat.Circle(Pos, R, Team.Enemy, (u) => u.Damage(MakeHit(60f * DmgMul, u.Pos - Pos, 12f, true, 0.07f)));
        }
        raise = 0f;
        EndAttack(1.6f);
    }
    void EndAttack(float wait)
    {
        busy = false;
        // Later phases shorten the pause, so a 1.6 s wait becomes 1.36 s in phase 2 and 1.04 s in
        // phase 3.
        nextAttack = wait * (phase == 3 ? 0.65f : phase == 2 ? 0.85f : 1f);
    }
}
}
