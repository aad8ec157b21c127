namespace Jalsafen
{
    using System;
    using UnityEngine;
    using Random = UnityEngine.Random;

    /// <summary>Hero's tiny sidekick, who grows with them. Pip's coat, aura and attack element follow the
    /// active weapon's affinity. She's procedurally built (no external rig), runs a small heel/chase/bite
    /// brain, kicks up life, and can sniff out gold.</summary>
    public class Companion : MonoBehaviour
    {
        /// <summary>Kit → Fox → Spirit Fox → Kitsune.</summary>
        public static readonly string[] StageName = { "Kit", "Fox", "Spirit Fox", "Kitsune" };

        /// <summary>Level thresholds — the single source of truth for stages: the current stage is
        /// whichever last one the hero has reached (0 at level 1). Adjust the rungs here, not at the call sites.</summary>
        public static readonly int[] StageLevel = { 1, 10, 25, 40 };

        /// <summary>Stage index (0..3) for a hero level — derived from <see cref="StageLevel"/>.</summary>
        public static int StageFor(int level)
        {
            int s = 0;
            // Scans every rung and keeps the last one reached, so levels below 1 still give stage
            // 0, and levels past 40 stay at 3. For example, level 24 gives 1 and level 25 gives 2.
            for (int i = 1; i < StageLevel.Length; i++) if (level >= StageLevel[i]) s = i;
            return s;
        }

        static readonly float[] StageScale = { 0.55f, 0.72f, 0.88f, 1.05f };
        static readonly int[] StageTails = { 1, 2, 3, 9 };        // fox stays twintailed (classic kitsune), grows up to nine
        static readonly float[] StageBite = { 0.35f, 0.5f, 0.7f, 1f };

        enum Mode { Heel, Engage, Recoil, Fetch }

        float biteCd = 1f, barkT = 8f;
        public static Companion I;
        public int stage = -1;
        string sig = "";
        float breathCd = 6f;
        float heelSide = 1f;

        public Player owner;
        bool remote;          // true = render for a multiplayer ghost

        WolfRig rig;
        Vector3 vel;
        LootDrop fetching;
        float idleT; Color glow; float sigT;
        Affinity aff;
        Transform visual, halo, auraRing;
        Mode mode;
        Unit foe;
        float modeT;
        float stuckT;
        float heroSpeed;
        Vector3 recoilFrom;
        Vector3 heelSpot;                 // persistent heel target — it eases toward a moving point instead of latching onto one
        Vector3 lastHeroPos, heroDir;     // hero's recent line for heel (never trail exactly behind at a sprint)
        readonly Vector3[] trail = new Vector3[40];   // recent hero path (~0.7 m spacing)
        int trailN, trailHead; bool heelReady;

        static void Coat(Affinity a, out Color fur, out Color belly, out Color glow)
        {
            if (a.storm) { fur = Art.Hex("6a7a90"); belly = Art.Hex("e8f0ff"); glow = Art.Hex("8fd8ff"); }
            else if (a.plasma) { fur = Art.Hex("ff9a4a"); belly = Art.Hex("fff0e0"); glow = Art.Hex("ff5ae0"); }
            else switch (a.el)
                {
                    case Element.Fire: fur = Art.Hex("ff7a2a"); belly = Art.Hex("fff0d0"); glow = Art.Hex("ffb04a"); break;
                    case Element.Frost: fur = Art.Hex("e8f4ff"); belly = Art.Hex("ffffff"); glow = Art.Hex("8fe8ff"); break;
                    case Element.Water: fur = Art.Hex("3aa8c8"); belly = Art.Hex("d8f8ff"); glow = Art.Hex("3ac8ff"); break;
                    default: fur = Art.Hex("8a5ac8"); belly = Art.Hex("f0e0ff"); glow = Art.Hex("c07aff"); break; // physical / weaponized
                }
        }

        /// <summary>Pure presentation coat for screenshots and isolated avatars: affinity first, then
        /// owner-only cosmetics like the Premium ribbon. Never use this for combat or progression state.</summary>
        public static void PresentationCoat(Affinity affinity, bool vipCoat, out Color fur, out Color belly, out Color glow)
        {
            Coat(affinity, out fur, out belly, out glow);
            if (vipCoat && VipLook.PipCoat(out Color vf, out Color vb, out Color vg)) { fur = vf; belly = vb; glow = vg; }
        }

        string Signature(Player p)
        {
            Affinity a = Affinity.For(p);
            // Build is redone only when this string changes, so every field that alters her look
            // belongs here. The VIP variant counts only for the local pet, matching the vipCoat:
            // !remote passed to BuildVisual.
            return StageFor(p.level) + "|" + a.adj + "|" + (a.tier >= 3 ? 1 : 0) + "|" + (Relics.Active(p) != Power.None ? 1 : 0) + "|" + (!remote && Entitlements.Vip ? VipLook.Variant : 0);
        }

        /// <summary>Bring the fox out if she isn't here yet.</summary>
        public static void Ensure(Player p)
        {
            if (I || !p) return;
            var o = new GameObject("Pip"); o.transform.position = p.Pos + new Vector3(1.5f, 0, -1f);
            I = o.AddComponent<Companion>(); I.Build(p);
        }

        /// <summary>Spawn a locally-driven copy of another player's pet next to their ghost (multiplayer).</summary>
        public static Companion SpawnFor(Player ghost)
        {
            if (!ghost) return null;
            var o = new GameObject("Pip (other)"); o.transform.position = ghost.Pos + new Vector3(1.5f, 0, -1f);
            var c = o.AddComponent<Companion>(); c.owner = ghost; c.remote = true; c.Build(ghost);
            return c;
        }

        public static void Toggle(Player p)   // pip off a while / call her back
        {
            if (I) { Fx.Magic(I.transform.position + Vector3.up * 0.5f, I.glow, 20, .5f, 1.5f); Destroy(I.gameObject); I = null; Hud.Float(p.Pos + Vector3.up * 2.6f, "Pip rests", Art.Hex("ffd0a0"), .8f); }
            else { Ensure(p); Hud.Float(p.Pos + Vector3.up * 2.6f, "Pip returns!", Art.Hex("ffd0a0"), .8f); }
        }

        void Build(Player p)
        {
            // The stage is captured before it is overwritten. prev stays -1 on the first build, so
            // spawning never plays the evolve fanfare.
            int prev = stage;
            if (visual) Destroy(visual.gameObject);
            aff = Affinity.For(p);
            stage = StageFor(p.level);              // 0 Kit · 1 Fox (lvl 10) · 2 Spirit Fox (25) · 3 Kitsune (40)
            sig = Signature(p);
            var vis = new GameObject("Visual"); vis.transform.SetParent(transform, false);
            vis.AddComponent<PixelSnap>().anchor = transform; visual = vis.transform;
            rig = BuildVisual(visual, p.level, aff, Relics.Active(p) != Power.None, out glow, out auraRing, out halo,
                              vipCoat: !remote);
            rig.enableReferenceLocomotion = true;
            rig.InstallReferencePresentation();
            Fx.Magic(transform.position + Vector3.up * 0.5f, glow, 20, 0.5f, 1.5f);
            // Fires only on a rise in stage for the local pet; rebuilds for a weapon change or a
            // ghost's pet stay quiet.
            if (prev >= 0 && stage > prev && !remote)
            {
                if (!Game.Trial)
                {
                    Hud.Banner("PIP EVOLVED", "Pip is now a " + StageName[stage] + "  ·  bigger, stronger bites" + (stage == 3 ? ", spirit-fire breath" : ""), glow);
                    Hud.Log("Pip evolved into a " + StageName[stage] + "!", glow);
                    Hud.Tip("pip", "Pip evolves", "Pip grows with your level (10, 25, 40) and takes the element of your weapon. Hover Pip to see the next form.", "ffd0a0");
                }
                ImpactFlash.Spawn(transform.position + Vector3.up * 0.6f, glow, 2.4f, 0.25f, withLight:false);
                Fx.Ring(transform.position, glow, 0.4f, 28, 6, true, 0.12f);
                Fx.Glow(transform.position + Vector3.up * 0.5f, glow, 30, 0.8f, 2f, 0.12f);
                Sfx.Play("levelup", 0.6f, 0f);
            }
        }

        public static WolfRig BuildVisual(Transform parent, int level, Affinity affinity, bool relic,
            out Color glow, out Transform auraRing, out Transform halo, bool vipCoat = true)
        {
            int stage = StageFor(level);
            PresentationCoat(affinity, vipCoat, out Color fur, out Color belly, out glow);
            float s = StageScale[stage];
            WolfRig rig = WolfRig.Build(parent, fur, belly, s, glow);
            auraRing = null; halo = null;
            var glow0 = Art.Mat("white", glow, new Color(glow.r * 2f, glow.g * 2f, glow.b * 2f));
            Material tmat = stage >= 2 ? glow0 : Art.Mat("fur", belly);
            // Sizes are scaled by s / 0.55, where 0.55 is the Kit scale, so these parts match the
            // Kit at stage 0 and grow in proportion from there.
            HumanoidRig.Part(rig.tail, new Vector3(0, 0, -0.32f * s / 0.55f), new Vector3(0.12f, 0.12f, 0.14f) * s / 0.55f, tmat);
            HumanoidRig.Part(rig.head, new Vector3(0, -0.12f, -0.02f) * s / 0.55f, new Vector3(0.26f, 0.05f, 0.20f) * s / 0.55f, glow0);
            int tails = StageTails[stage];
            Material ftail = Art.Mat("fur", fur);
            for (int i = 1; i < tails; i++)
            {
                // Spreads the extra tails alternately to each side at growing distance: i = 1, 2,
                // 3, 4 gives offsets -1, +1, -2, +2.
                float off = (i % 2 == 0 ? 1f : -1f) * Mathf.Ceil(i / 2f);
                var tt = HumanoidRig.Pivot("tail" + i, rig.tail, Vector3.zero);
                tt.localRotation = Quaternion.Euler(-8f - Mathf.Abs(off) * 4f, off * (tails > 3 ? 16f : 22f), 0);
                HumanoidRig.Part(tt, new Vector3(0, 0, -0.25f) * s, new Vector3(0.12f, 0.12f, 0.48f) * s, stage >= 2 ? Art.Mat("fur", Color.Lerp(fur, glow, 0.35f)) : ftail);
                HumanoidRig.Part(tt, new Vector3(0, 0, -0.52f) * s, new Vector3(0.10f, 0.10f, 0.12f) * s, tmat);
            }
            // High-tier affinity aura — a whisper of this element's colour around her feet
            if (affinity.tier >= 3)
                auraRing = Art.MeshObject("petAura", AuraFx.RingMesh(20, 0.75f * s / 0.55f, 0.05f),
                    Art.UnlitMat("white", new Color(glow.r, glow.g, glow.b, 0.5f), transparent: true, additive: true), parent, Vector3.up * 0.05f).transform;
            if (relic)   // a gilt halo like a miniature toy crown — the Relic visit card
                halo = Art.MeshObject("petHalo", AuraFx.RingMesh(16, 0.18f * s / 0.55f, 0.03f),
                    Art.UnlitMat("white", new Color(1.4f, 1.3f, 1f, 1f), transparent: true, additive: true), parent, Vector3.up * (1.05f * s / 0.55f)).transform;
            return rig;
        }

        void Update()
        {
            Player owner = remote ? this.owner : Player.I;
            if (!owner) { if (!remote) Destroy(gameObject); return; }
            // Pip's mesh, colour and aura follow the GHOST's owner on a remote replica — read
            // that owner's mats and sizes, not our own.
            if (remote)
            {
                long t0 = 0L;
                using (Ghosts.Enter(owner)) Tick(owner);
                QaProf.Add(QaProf.S.RemotePip, t0);
                return;
            }
            Tick(owner);
        }

        void Tick(Player p)
        {
            float dt = Time.deltaTime; if (dt <= 0f) return;
            sigT -= dt;
            // The signature is rebuilt once a second rather than every frame, so an evolve or a
            // weapon change can take up to 1 s to show.
            if (sigT <= 0f) { sigT = 1f; if (Signature(p) != sig) Build(p); }     // evolve / new weapon kind → remake
            if (auraRing) auraRing.localRotation = Quaternion.Euler(0, Mathf.Floor(Time.time * 15f) * 6f, 0);
            if (halo) halo.localPosition = new Vector3(0, halo.localPosition.y, 0) + Vector3.up * (Mathf.Round(Mathf.Sin(Time.time * 3f) * 3f) / 3f * 0.02f);
            if (visual && stage >= 3) visual.localPosition = Vector3.up * (0.18f + Mathf.Round(Mathf.Sin(Time.time * 2.2f) * 4f) / 4f * 0.06f);  // the hovering one
            Vector3 here = transform.position;
            var langPhysicalPos = here;
            TrackHero(p, dt);
            float heroGap = Flat(p.Pos - here).magnitude;

            // Teleport home if she's gotten 30m away (portal upheaval, scene reset, etc) or is stuck.
            if (heroGap > 30f || (stuckT > 2.5f && heroGap > 9f)) {
                Fx.Magic(here + Vector3.up * 0.4f, glow, 10, .35f, 1f);
                // Uses her own heel spot behind the hero rather than the trail, because the trail
                // may be stale after a hero teleport.
                transform.position = World.Resolve(BehindHero(p, 1.6f), 0.3f);   // her own heel spot (trail can be stale)
                Fx.Magic(transform.position + Vector3.up * 0.4f, glow, 14, .4f, 1.2f);
                // All state that points at the old position is cleared, so she does not dash back
                // toward a foe or loot she left behind.
                vel = Vector3.zero; heelSpot = transform.position; stuckT = 0f; mode = Mode.Heel; foe = null; fetching = null; ResetTrail(p);
                rig.SetReferenceTravel(langPhysicalPos, transform.position, dt, discontinuity: true);
                return;
            }
            biteCd -= dt; breathCd -= dt; modeT += dt;

            Vector3 target; float spd; Vector3 face = Vector3.zero;   // face the threat (else the way she moves)
            switch (mode)
            {
                case Mode.Engage:   // dash at the foe for a bite, then fall back
                    // Gives up the chase if the foe wanders over 8.5 m from the hero, the dash
                    // runs past 2.6 s, or she falls 11 m behind. Heel then runs in the same frame
                    // through goto.
                    if (!foe || foe.dead || Flat(foe.Pos - p.Pos).magnitude > 8.5f || modeT > 2.6f || heroGap > 11f) { EndEngage(); goto default; }
                    Vector3 away = Flat(foe.Pos - here); float dd = away.magnitude;
                    float hit = foe.radius + 0.75f + stage * 0.08f;
                    // Aims 0.25 m inside the bite range so she actually reaches dd <= hit.
                    // transform.forward stands in when she already overlaps the foe, to avoid
                    // dividing by zero.
                    target = foe.Pos - (dd > .01f ? away / dd : transform.forward) * (hit - 0.25f);   // stop just outside the foe
                    spd = 10.5f + heroSpeed * 0.30f;   // a sprinting hero speeds up her dash too
                    face = away;
                    rig.PrepareReferenceBite(Mathf.Max(0f, (dd - hit) / Mathf.Max(1f, spd)), dd < hit + 1.2f);
                    rig.crouch = Mathf.MoveTowards(rig.crouch, dd < hit + 1.4f ? .6f : 0f, dt * 5f);   // crouch as she closes in
                    if (dd <= hit) { Bite(p, away); mode = Mode.Recoil; modeT = 0; recoilFrom = foe.Pos; }
                    break;
                case Mode.Recoil:   // back off a couple metres first, THEN seek the hero — no glued-on chase
                    rig.crouch = Mathf.MoveTowards(rig.crouch, 0f, dt * 6f);
                    Vector3 outv = Flat(here - recoilFrom); if (outv.sqrMagnitude < .01f) outv = Flat(p.Pos - here);
                    Vector3 heel = Heel(p, dt);
                    // Blends from a 2.2 m back-off point to the heel over 0.5 s, and the mode ends
                    // at 0.55 s, so the heel is fully weighted before the switch.
                    target = Vector3.Lerp(here + outv.normalized * 2.2f, heel, Mathf.Clamp01(modeT / 0.5f));
                    spd = 8.5f + heroSpeed * 0.6f; face = Flat(foe ? foe.Pos - here : heel - here);   // keep ONE eye on the foe / the hero
                    if (modeT > 0.55f) { mode = Mode.Heel; modeT = 0f; foe = null; }
                    break;
                case Mode.Fetch:    // run to gold, scoop it, come back
                    if (!fetching || modeT > 3.5f || heroGap > 10f) { fetching = null; mode = Mode.Heel; modeT = 0f; goto default; }
                    target = fetching.transform.position; spd = 9f + heroSpeed * 0.4f;
                    if (Flat(target - here).sqrMagnitude < 0.5f)
                    {
                        fetching.transform.position = p.Pos + Flat(here - p.Pos).normalized * .4f;   // drop it at the hero's feet
                        Fx.Glow(here + Vector3.up * .4f, Art.Hex("ffd34a"), 4, .2f, 1, 0.12f);
                        fetching = null; mode = Mode.Heel; modeT = 0f;
                    }
                    break;
                default:            // Heel — steer to a point beside and behind the hero
                    target = Heel(p, dt);
                    float tgap = Flat(target - here).magnitude;
                    // Example: a hero at 5 m/s with a 3.2 m gap gives max(5.5, 5.4) + 2 × 1.8 =
                    // 9.1 m/s. The speed is capped at 17.
                    spd = Mathf.Min(17f, Mathf.Max(5.5f, heroSpeed * 1.08f) + Mathf.Max(0f, tgap - 1.2f) * 1.8f);   // matches the hero's pace; urgency closes a gap she fell behind
                    rig.crouch = Mathf.MoveTowards(rig.crouch, 0f, dt * 6f);
                    if (heroGap < 7f && biteCd <= 0f)
                    {
                        Unit near = Combat.Nearest(p.Pos, Team.Player, 6f);
                        // Switching out with break skips the gold search this frame, so engaging a
                        // foe takes priority over fetching.
                        if (near && !near.dead && LineClear(here, near.Pos)) { foe = near; mode = Mode.Engage; modeT = 0; break; }
                    }
                    if (heroGap < 6f && !remote && FindGold(p, here)) { mode = Mode.Fetch; modeT = 0f; }
                    break;
            }
            // This runs outside the switch, so breath can hit any foe still held, including one
            // she is recoiling from.
            if (stage >= 3 && foe && !foe.dead && breathCd <= 0f && Flat(foe.Pos - here).magnitude < 5f)   // baby breath at a real foe
            {
                breathCd = 6f; Vector3 fwd = Flat(foe.Pos - here).normalized;
                for (int i = 0; i < 14; i++) Fx.Spray(here + Vector3.up * .7f, Quaternion.Euler(0, Random.Range(-22f, 22f), 0) * fwd, Random.value < .5f ? glow : Color.white, 1, 9, .05f, .12f, .45f);
                Combat.Circle(here + fwd * 2.5f, 2.6f, Team.Player, u => u.Damage(new Hit { amount = p.WeaponDamage * p.DmgMul * 1.2f, source = p, dir = fwd, knock = 3f, sfx = "", element = aff.el }));
                ImpactFlash.Spawn(here + fwd * 2f + Vector3.up * .6f, glow, 1.4f, .12f); Sfx.Play("magic", .5f, .1f);
            }
            if (!LineClear(here, target))
                target = TrailPoint(here, target);   // path around the corner along the hero's trail
            Vector3 to = Flat(target - here); float d = to.magnitude;
            // Speed is capped at d × 6 so she slows on arrival; for example, 0.5 m from the target
            // she moves at most 3 m/s.
            Vector3 want = d > .3f ? to / d * Mathf.Min(spd, d * 6f) : Vector3.zero;   // ease in — no overshoot/jitter near target
            vel = Vector3.MoveTowards(vel, want, (mode == Mode.Heel ? 34f : 60f) * dt);   // accelerate, decelerate gently
            Vector3 nextPos = World.Resolve(here + vel * dt, 0.3f);
            // A resolved step of over 3 m (9 = 3²) in one frame means World.Resolve pushed her
            // elsewhere, so on walkable ground she holds still instead of popping through a wall.
            if (World.Walkable(here) && Flat(nextPos - here).sqrMagnitude > 9f)
                nextPos = here;   // never stride through an overworld wall
            transform.position = nextPos;
            Vector3 moved = Flat(nextPos - here);
            vel = dt > 0f ? Vector3.Lerp(vel, (moved / dt), .5f) : vel;   // track real travel, incl. wall slides
            // Blocked? Build up stuck time (a long stall sends her home).
            stuckT = (want.sqrMagnitude > 4f && moved.magnitude < want.magnitude * dt * .25f) ? stuckT + dt : Mathf.Max(0f, stuckT - dt * 2f);
            rig.SetReferenceTravel(langPhysicalPos, nextPos, dt, discontinuity: false);

            if (face.sqrMagnitude < .01f) face = moved.sqrMagnitude > .0004f && vel.magnitude > 1.2f ? vel : Vector3.zero;   // else face the way she moved
            if (face.sqrMagnitude < .01f)                                              // Idle: alive — turn about, then settle
            {
                face = Flat(p.transform.forward); idleT -= dt;
                if (idleT <= 0f) idleT = Random.Range(2f, 5f);
                rig.sniff = Mathf.MoveTowards(rig.sniff, idleT < 1.2f ? 1f : 0f, dt * 3f);
            }
            else rig.sniff = Mathf.MoveTowards(rig.sniff, 0f, dt * 4f);
            if (face.sqrMagnitude > .01f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(Flat(face)), (vel.magnitude > 3f ? 540f : 300f) * dt);

            rig.move = Mathf.Clamp01(vel.magnitude / 6.5f);
            rig.cadence = Mathf.Max(1f, vel.magnitude / 6.5f);
            rig.lunge = Mathf.MoveTowards(rig.lunge, 0f, dt * 4f);

            if (Random.value < 0.08f) Fx.Glow(transform.position + Vector3.up * .5f, glow, 1, .15f, .6f, 0.06f, 0.6f);   // kicked-up pixel motes
            barkT -= dt;
            if (!remote && barkT <= 0f) { barkT = Random.Range(12f, 25f); Hud.PipBark(rig && rig.head ? rig.head.position + Vector3.up * .36f : transform.position + Vector3.up * 1.2f, Random.value < .5f ? "Yip!" : "Arf!"); }
        }

        static Vector3 Flat(Vector3 v) { v.y = 0; return v; }

        // ---- Heel: steer toward where her HERO was, and sit just off that line ----
        void TrackHero(Player p, float dt)
        {
            Vector3 now = p.Pos;
            // A jump of over 6 m (36 = 6²) in one frame counts as a teleport, so the trail
            // restarts instead of linking the old and new spots with one long segment.
            if (trailN == 0 || Flat(now - lastHeroPos).sqrMagnitude > 36f) ResetTrail(p);   // fresh / teleported: don't stretch the line
            Vector3 dlt = Flat(now - lastHeroPos);
            // Frame-rate-independent smoothing: the blend factor 1 - e^(-8·dt) gives about 0.125
            // at 60 fps and about 0.23 at 30 fps, so the smoothing settles at the same rate
            // whatever the frame rate.
            heroSpeed = Mathf.Lerp(heroSpeed, dlt.magnitude / Mathf.Max(0.001f, dt), 1f - Mathf.Exp(-8f * dt));
            // When there is no previous direction, the current step seeds the slerp so it never
            // starts from a zero vector.
            if (dlt.sqrMagnitude > 0.0001f) heroDir = Vector3.Slerp(heroDir.sqrMagnitude > .01f ? heroDir : dlt.normalized, dlt.normalized, 1f - Mathf.Exp(-6f * dt));
            lastHeroPos = now;
            // The head slot is compared, so a sample is added only after the hero moves more than
            // 0.7 m (0.49 = 0.7²) from the newest point; standing still never fills the ring
            // buffer.
            if (Flat(now - trail[trailHead]).sqrMagnitude > 0.49f)   // ~0.7m of travel per sample — a deep trail of where he WAS
            {
                trailHead = (trailHead + 1) % trail.Length; trail[trailHead] = now; trailN = Mathf.Min(trailN + 1, trail.Length);
            }
        }

        void ResetTrail(Player p)
        {
            trailN = 1; trailHead = 0; trail[0] = p.Pos; lastHeroPos = p.Pos; heroSpeed = 0f; heelReady = false;
        }

        Vector3 Heel(Player p, float dt)
        {
            PixelCamera cam = PixelCamera.I;
            Vector3 camF = Flat(cam ? cam.Forward : -p.transform.forward).normalized;
            Vector3 camR = Flat(cam ? cam.Right : p.transform.right).normalized;
            // Follow the line HE was recently on — directly behind while running, so she doesn't
            // chase a camera-yaw heel point.
            Vector3 back = heroSpeed > 1.5f && heroDir.sqrMagnitude > .01f ? -Flat(heroDir).normalized : camF;
            // which side of his line she's been running on — keep it (no drive-by-crossing) until he's swept past her
            Vector3 side = Vector3.Cross(Vector3.up, back).normalized; if (side.sqrMagnitude < .01f) side = camR;
            float curSide = Vector3.Dot(transform.position - p.Pos, side);
            // She switches sides only once she is clearly, over 1.1 m, on the other side of his
            // line. This hysteresis stops her flipping back and forth near the centre.
            if (Mathf.Abs(curSide) > 1.1f && Mathf.Sign(curSide) != heelSide) heelSide = Mathf.Sign(curSide);
            // her own line is ~1.5m behind the hero at a run, only ~0.9m when he's near the standstill
            float heelBack = heroSpeed > 1.5f ? 1.5f : 0.9f;
            Vector3 t = p.Pos + back * heelBack + side * (1.15f * heelSide);
            // If the side spot is blocked, she falls back to straight behind the hero rather than
            // crossing over to the other side.
            if (!World.Walkable(t) || World.Blocked(t, 0.3f)) t = p.Pos + back * heelBack;   // don't cross for it
            // The first call after a trail reset snaps heelSpot to the target so she does not ease
            // in from an outdated point.
            if (!heelReady) { heelSpot = t; heelReady = true; }
            heelSpot = Vector3.Lerp(heelSpot, t, 1f - Mathf.Exp(-5f * dt));   // she follows a reeling line, not every tremor
            return heelSpot;
        }

        /// <summary>A point `dist` directly behind the hero (when leaving), or the hero's spot if that target is off the floor.</summary>
        Vector3 BehindHero(Player p, float dist)
        {
            Vector3 b = heroDir.sqrMagnitude > .01f ? -Flat(heroDir).normalized : Flat(-p.transform.forward).normalized;
            Vector3 t = p.Pos + b * dist;
            return (!World.Walkable(t) || World.Blocked(t, 0.3f)) ? p.Pos : t;
        }

        /// <summary>Clear when a few probe points along a->b all sample walkable and unblocked.</summary>
        static bool LineClear(Vector3 a, Vector3 b)
        {
            Vector3 line = Flat(b - a);
            float dist = line.magnitude;
            if (dist < 0.6f) return true;
            // Probes run about every 0.6 m and are capped at 24, so for lines over 14.4 m the
            // probes spread wider apart. Point a itself is never probed.
            int probes = Mathf.Min(24, Mathf.CeilToInt(dist / 0.6f));
            for (int i = 1; i <= probes; i++)
            {
                Vector3 p = a + line * (i / (float)probes);
                if (!World.Walkable(p) || World.Blocked(p, 0.28f)) return false;
            }
            return true;
        }

        /// <summary>When the direct line is cut, walk to the most recent point along the hero's own path the Pip can SEE.</summary>
        Vector3 TrailPoint(Vector3 pos, Vector3 fallback)
        {
            Vector3 best = fallback; float bestD = float.MaxValue;
            for (int i = 0; i < trailN; i++)
            {
                // Walks newest to oldest: i = 0 is trailHead, and adding trail.Length keeps the
                // index non-negative before the modulo, e.g. head 2, i 5 gives (2 - 5 + 40) % 40 =
                // 37.
                Vector3 t = trail[(trailHead - i + trail.Length) % trail.Length];
                // The first visible point in recency order wins, even if an older one is nearer;
                // the nearest-distance fallback applies only when no trail point has a clear line.
                if (LineClear(pos, t)) return t;               // closest-in-time point it still has line to
                float d = Flat(t - pos).sqrMagnitude; if (d < bestD) { bestD = d; best = t; }
            }
            return best;
        }

        bool FindGold(Player p, Vector3 pos)
        {
            // Both limits are squared distances: 64 = 8². Shrinking best to each new hit keeps the
            // nearest visible drop.
            float best = 64f;                                   // 8 m
            foreach (var g in LootDrop.All)
            {
                if (!g || g.gold <= 0) continue;
                Vector3 gp = g.transform.position;
                float d = Flat(gp - pos).sqrMagnitude;
                if (d >= best) continue;
                if (Flat(gp - p.Pos).sqrMagnitude >= 64f) continue;   // only drops near the hero
                if (!LineClear(pos, gp)) continue;                    // never chase a scoop through a wall
                best = d; fetching = g;
            }
            // Returns true only when some drop was chosen, relying on Unity's bool conversion of
            // the component.
            return fetching;
        }

        void EndEngage() { foe = null; mode = Mode.Heel; modeT = 0; rig.crouch = 0f; }

        void Bite(Player p, Vector3 to)
        {
            biteCd = 1.5f; rig.lunge = 1f; rig.crouch = 0f; rig.PlayReferenceBite(); transform.rotation = Quaternion.LookRotation(to.sqrMagnitude > .01f ? to : transform.forward);
            vel = to.normalized * 4f;                                   // a lunge
            Element el = aff.el;                                        // her fur's element
            // Max guards against stage -1, the value before the first Build.
            var hit = new Hit { amount = p.WeaponDamage * p.DmgMul * StageBite[Mathf.Max(0, stage)],
                source = p, dir = to, knock = 2f, sfx = "slash", element = el };
            // The conditions keep the effects exclusive: storm replaces fire and frost effects,
            // and plasma replaces burn.
            if (el == Element.Fire && !aff.storm && !aff.plasma) { hit.burnDps = hit.amount * .2f; hit.burnDur = 3f; }
            if (el == Element.Frost && !aff.storm) { hit.slow = .4f; hit.slowDur = 1.5f; }
            if (aff.storm) { hit.stun = .25f; Bolt.Spawn(transform.position + Vector3.up * .6f, foe.Pos + Vector3.up * .6f); }
            foe.Damage(hit);
            if (el == Element.Water && !remote) foe.wetT = Mathf.Max(foe.wetT, 3f);   // leaves the foe wet
            ImpactFlash.Spawn(foe.Pos + Vector3.up * .6f, glow, 0.6f + stage * 0.15f, 0.08f);
        }
    }
}
