/*
 * Implements the Duelist class kit: it sets the class's stats and visuals, fills seven entries of
 * `a` in Init, and runs each ability when Fire, the dash hooks, the counter hooks and the hit and
 * kill callbacks are invoked. Shared state ties these parts together. Landing hits raises a
 * momentum stack of up to 5, which speeds attacks and movement and drives the orbiting blades.
 * Ending a dash or teleport opens a short backstab window for guaranteed crits. A smoke field
 * grants stealth and arms a one-time doubled-damage Ambush. Tick must run every frame because it
 * decays the combo and momentum timers and ends the clone, the smoke and the Death Mark when their
 * timers run out.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public class DuelistKit : ClassKit
    {
        public override PlayerClass Class => PlayerClass.Duelist;

        public override string Title => "Duelist";
        public override string Role => "Melee · Assassin · Mobility";

        public override string Lore => "A shadowblade of the southern courts. Lunges through foes, blinks behind them, and fights beside a Living Shadow that mirrors every strike.";
        public override WeaponKind Weapon => WeaponKind.Dagger;
        public override OffhandKind Offhand => OffhandKind.Dagger;
        public override Color HitColor => Art.Hex("f0d8ff");
        /// <summary>
        /// The trail switches to the Edge colour at 4 or more momentum stacks, the same threshold
        /// used for slash colours in Strike and HitFx.
        /// </summary>
        public override Color TrailColor => momentum >= 4 ? Edge : Shadow;
        public override Color CounterColor => Shadow;

        public override float HpMul => 0.92f;
        public override float CritBonus => 8f;
        public override float MoveBonus => 10f;
        /// <summary>
        /// Each momentum stack adds 5% attack speed, so a full stack of 5 gives 1.25.
        /// </summary>
        public override float AttackSpeedMul => 1f + momentum * 0.05f;

        /// <summary>
        /// Each stack adds 4% movement, so 5 stacks give 1.2.
        /// </summary>
        public override float MoveMulExtra => 1f + momentum * 0.04f;
        // Whirlwind: building momentum lets slashes chain before recovering.
        public override float BasicMoveMul => 0.85f;
        /// <summary>
        /// Cancelling recovery is only allowed at the full 5 stacks.
        /// </summary>
        public override bool BasicCancelsOwnRecovery => momentum >= 5;

        public override float CounterTime => 0.6f;
        public override float CounterMoveMul => 0.4f;

        public override string Status
        {
            get
            {
                // Filled and empty squares always total 5 because momentum is clamped to 0..5; for
                // example, 2 stacks render as two filled squares followed by three empty ones.
                string s = "MOMENTUM " + new string('■', momentum) + new string('□', 5 - momentum);
                // The clone part appears only while a clone exists, showing its remaining life to
                // one decimal place.
                if (clone) s += "   SHADOW " + clone.life.ToString("0.0") + "s (Q: swap)";
                // The mark readout is hidden once the marked unit has died, even though markT
                // keeps counting down until Tick calls Detonate.
                if (marked && !marked.dead) s += "   MARK " + markT.ToString("0.0");
                if (stealthed) s += "   STEALTH";
                return s;
            }
        }

        /// <summary>
        /// A pending Ambush or an open backstab window makes the crit chance bonus 1, which is the
        /// guaranteed crit.
        /// </summary>
        public override float CritChanceExtra(Unit target) => ambushReady || BackstabWindow ? 1f : 0f;
        /// <summary>
        /// Damage is doubled only while ambushReady is set, and OnHitDealt clears the flag on the
        /// next hit dealt.
        /// </summary>
        public override float DamageMul => ambushReady ? 2f : 1f;

        /// <summary>
        /// The window stays open for 0.45s after p.dashEndTime, which Swap and DeathMark also set
        /// to the current time, so their teleports open it too.
        /// </summary>
        bool BackstabWindow => Time.time - p.dashEndTime < 0.45f;

        /// <summary>
        /// combo counts normal strikes 0..3; a value of 3 makes the next Strike an X-Cut, and
        /// comboT resets it to 0 after 0.8s without a strike.
        /// </summary>
        int combo;
        float comboT;
        /// <summary>
        /// momentum stays between 0 and 5; momentumT is the time left before the next one-stack
        /// decay.
        /// </summary>
        int momentum;
        float momentumT;
        /// <summary>
        /// stealthed follows whether p is inside the smoke; ambushReady is armed only when stealth
        /// begins and stays armed after leaving the smoke until a hit consumes it.
        /// </summary>
        bool stealthed;
        bool ambushReady;
        /// <summary>
        /// smokePos and smokeT describe the smoke field from EX Shadow Step; the field is active
        /// while smokeT is greater than 0.
        /// </summary>
        Vector3 smokePos;
        float smokeT;
        /// <summary>
        /// Only one clone exists at a time; EndClone destroys it and sets the field back to null.
        /// </summary>
        ShadowClone clone;
        Unit marked;
        /// <summary>
        /// markHp holds the target's hp from just before Death Mark's opening hit, so that hit
        /// counts toward the detonation bonus.
        /// </summary>
        float markT, markHp;
        /// <summary>
        /// sndFrame is static, so the once-per-frame slice sound limit in HitFx is shared by every
        /// DuelistKit instance.
        /// </summary>
        static int sndFrame;
        float bladeSpin;
        /// <summary>
        /// One blade per possible momentum stack; they are created lazily by TickBlades.
        /// </summary>
        readonly Transform[] blades = new Transform[5];
        /// <summary>
        /// The material and mesh are static, so they are built once and reused by every instance.
        /// </summary>
        static Material bladeMat;
        static Mesh bladeMesh;

        /// <summary>
        /// The getter builds a new style on every access, so SummonClone can recolour its copy
        /// without changing this one.
        /// </summary>
        public override HumanoidStyle Style => new HumanoidStyle
        {
            reference05 = true, scale = .97f,
            skin = Art.Hex("e6c0a0"), tunic = Art.Hex("2a2438"), pants = Art.Hex("1e1a28"),
            accent = Art.Hex("8a3ab0"), hair = Art.Hex("e8e0f0"),
            head = HeadKind.Mask, scarf = true
        };

        static readonly Color Shadow = new Color(.62f, .38f, 1f), Edge = new Color(1f, .45f, .75f);

        /// <summary>
        /// Entries 0..6 of `a` match the slot numbers handled by Fire, OnWindup, EndClone, Riposte
        /// and OnKill; the EX variants cost 25 and entry 5 costs 100 energy, which DeathMark
        /// refunds when it finds no target.
        /// </summary>
        public override void Init()
        {
            a[0] = Ab("Twin Strikes", "LMB", "daggers", Art.Hex("f0d8ff"),
                "Lightning-fast slashes that dash into the target. Every 4th strike is an X-Cut that causes Bleed.\nRight after Shadow Step: BACKSTAB (guaranteed crit).", 0f, .08f, .14f);
            a[0].scalesWithAttackSpeed = true;
            a[1] = Ab("Shadow Lunge", "RMB", "lunge", Edge, "Dash through enemies, slicing everything you pass and making them bleed.", 3.5f, .05f, .12f);
            a[1].exCost = 25; a[1].exDesc = "EX (Shift): lunge out and back again.";
            a[2] = Ab("Shadow Step", "Space", "blink", Shadow,
                "Blink. Attacking within 0.45s afterwards is a Backstab.", 3.5f, .15f, .2f);
            a[2].exCost = 25; a[2].exDesc = "EX (Shift): drop a Smoke Bomb where you land (stealth + Ambush).";
            a[3] = Ab("Living Shadow", "Q", "clone", Shadow,
                "Send a shadow to the target spot. For 5s it copies your Twin Strikes and Shadow Lunge. Press Q again to SWAP places with it.", 0f, .06f, .1f);
            a[4] = Ab("Blade Flurry", "E", "dance", Art.Hex("c8a0ff"), "Dash between up to 4 nearby enemies, striking each. Invulnerable while dancing.", 9f, .06f, .15f);
            a[4].exCost = 25; a[4].exDesc = "EX (Shift): up to 7 strikes.";
            a[5] = Ab("Death Mark", "R", "mark", Edge,
                "ULTIMATE: vanish, reappear behind the enemy nearest your cursor and MARK it. After 3s the mark detonates for 60% of all damage it took, plus a heavy burst.", 18f, .05f, .1f);
            a[5].energyCost = 100;
            a[6] = Ab("Riposte", "F", "parry", Shadow, "Parry stance: if struck, vanish, appear behind the attacker and strike three times.", 7f, .15f, .2f);
        }

        /// <summary>
        /// Builds the blade ring on first use and then positions the first `momentum` blades on a
        /// spinning circle of radius 0.85 around p.
        /// </summary>
        void TickBlades(float dt)
        {
            // No blades are created or moved while p.visual is missing.
            if (!p.visual) return;
            // Setup runs only once, when the first blade does not exist yet.
            if (!blades[0])
            {
                if (!bladeMat)
                    bladeMat = FxArt.Ready ? FxArt.Shell(Edge, .5f, 1.3f, 1.9f, .85f) : Art.Mat("white", Color.white, new Color(Edge.r * 2.5f, Edge.g * 2.5f, Edge.b * 2.5f), .05f);
                if (!bladeMesh)
                {
                    var mb = new MeshBuilder();
                    mb.Prism(Vector3.zero, .07f, 0f, .45f, 4, 0f, true);
                    bladeMesh = mb.Build("mBlade");
                }
                for (int i = 0; i < 5; i++)
                    blades[i] = Art.MeshObject("momentumBlade", bladeMesh, bladeMat, p.visual, Vector3.zero).transform;
            }
            // The spin speed grows with momentum, from 2.5 rad/s at 0 stacks up to 6.5 rad/s at 5.
            bladeSpin += dt * (2.5f + momentum * .8f);
            for (int i = 0; i < 5; i++)
            {
                // Blade i is visible only when i is below momentum, so the count of visible blades
                // equals the stack count, and each blade that turns on spawns a flash.
                bool on = i < momentum;
                if (blades[i].gameObject.activeSelf != on)
                {
                    blades[i].gameObject.SetActive(on);
                    if (on) ImpactFlash.Spawn(blades[i].position, Edge, .5f, .06f, false);
                }
                if (!on) continue;
                // The active blades are spaced evenly: 3 stacks put them 2π/3 (120°) apart. Max(1,
                // …) keeps the divisor from being zero, although no blade reaches this line when
                // momentum is 0.
                float ang = bladeSpin + i * Mathf.PI * 2f / Mathf.Max(1, momentum);
                Vector3 off = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * .85f;
                blades[i].position = p.Pos + off + Vector3.up * (1f + Mathf.Sin(ang * 2f) * .08f);
                // The blade faces along the tangent of the circle, then is tipped 90° about x.
                blades[i].rotation = Quaternion.LookRotation(Vector3.Cross(Vector3.up, off)) * Quaternion.Euler(90f, 0f, 0f);
            }
        }

        /// <summary>
        /// Lunge clears this set at the start of each pass, so every enemy can be struck once per
        /// pass and twice by the EX out-and-back.
        /// </summary>
        readonly HashSet<Unit> lungeHit = new HashSet<Unit>();

        /// <summary>
        /// Per-frame upkeep: decays the combo and momentum, updates the blades and the aura, runs
        /// the smoke and stealth logic, and ends the clone or the mark when their time runs out.
        /// </summary>
        public override void Tick(float dt)
        {
            // The combo resets only when a running timer crosses zero, so a strike within 0.8s
            // keeps the chain going.
            if (comboT > 0f) { comboT -= dt; if (comboT <= 0f) combo = 0; }
            // A new stack holds for 2.2s, then stacks drop one per 0.6s; a full 5-stack drains to
            // 0 in 2.2 + 4 × 0.6 = 4.6s without hits.
            if (momentum > 0) { momentumT -= dt; if (momentumT <= 0f) { momentum--; momentumT = .6f; } }
            TickBlades(dt);
            if (momentum >= 3 && Time.frameCount % 2 == 0)
                Fx.Magic(p.Pos + Vector3.up * 1.0f, momentum >= 5 ? Edge : Shadow, 1, .4f, .3f, .1f);
            if (smokeT > 0f)
            {
                smokeT -= dt;
                if (Time.frameCount % 2 == 0) Fx.Smoke(smokePos + Vector3.up * 0.4f, 2, 3.2f);
                // Enemies inside the smoke radius of 3.5 are slowed by at least 0.5 for 0.3s,
                // refreshed every frame; ghost instances skip this, as they do the static
                // Player.Stealthed write.
                if (!p.ghost) Combat.Circle(smokePos, 3.5f, Team.Player, u => { u.slowT = Mathf.Max(u.slowT, .3f); u.slowAmt = Mathf.Max(u.slowAmt, .5f); });
            }
            // The stealth radius of 3.6 is slightly larger than the slow radius.
            bool inSmoke = smokeT > 0f && (p.Pos - smokePos).magnitude < 3.6f;
            // Ambush is armed on the transition into the smoke only, so standing in the smoke does
            // not re-arm it after it is spent.
            if (inSmoke && !stealthed) { stealthed = true; ambushReady = true; }
            if (!inSmoke && stealthed) stealthed = false;
            if (!p.ghost) Player.Stealthed = stealthed;
            // A clone that runs out of life explodes, just as when it is swapped.
            if (clone && clone.life <= 0f) EndClone(true);
            if (marked)
            {
                markT -= dt;
                if (Time.frameCount % 3 == 0 && !marked.dead)
                    Fx.Ring(marked.Pos, Edge, .9f + Mathf.Sin(Time.time * 10f) * .1f, 12, .2f, true, .08f);
                // Detonate fires at 0 even if the marked unit died, and then returns early.
                if (markT <= 0f) Detonate();
            }
        }

        /// <summary>
        /// Each call adds one stack up to 5 and restarts the full 2.2s hold.
        /// </summary>
        void AddMomentum() { momentum = Mathf.Min(5, momentum + 1); momentumT = 2.2f; }

        /// <summary>
        /// Picks the windup animation: the X-Cut (combo 3) uses a thrust, normal strikes alternate
        /// slash side by combo parity, and slot 1 thrusts.
        /// </summary>
        public override void OnWindup(int slot, bool ex, float dur)
        {
            if (slot == 0)
            {
                if (combo == 3) p.rig.Play(Pose.Thrust, dur + .14f, 1f, dur);
                else p.rig.Play(Pose.Slash, dur + .12f, combo % 2 == 0 ? 1f : -1f, dur);
            }
            else if (slot == 1) p.rig.Play(Pose.Thrust, dur + .2f, 1f, dur);
        }

        /// <summary>
        /// Slot 2 has no action here. Slot 3 swaps with an existing clone or summons a new one up
        /// to 8 away.
        /// </summary>
        public override void Fire(int slot, bool ex)
        {
            switch (slot)
            {
                case 0: Strike(); break;
                // The clone copies the lunge toward the same aim point.
                case 1: p.StartCoroutine(Lunge(Aim, ex)); if (clone) clone.MirrorLunge(p.aimPoint, this); break;
                case 2: break;
                case 3:
                    if (clone) Swap(); else SummonClone(AimPoint(8f));
                    break;
                case 4: Flurry(ex ? 7 : 4); break;
                case 5: DeathMark(); break;
            }
        }

        /// <summary>
        /// Performs one Twin Strikes swing. A backstab window takes priority over the X-Cut, and
        /// both reset the combo to 0.
        /// </summary>
        void Strike()
        {
            bool backstab = BackstabWindow;
            bool xcut = combo == 3;
            bool fangs = p.Has(Power.TwinFangs);
            // Backstabs step forward further, 1.4 versus 0.8.
            Vector3 dir = p.AttackStep(backstab ? 1.4f : 0.8f, 4.2f, 0.07f, 80f);
            Vector3 fx = p.Pos + dir * 0.4f;
            int hits;
            if (backstab)
            {
                SlashFx.Spawn(fx, dir, 2.8f, 160f, Edge, 1f, .18f, tilt: 25f);
                EchoArc(fx, dir, 2.8f, 160f, 1f, 25f, 1f);
                SlashFx.Spawn(fx, dir, 2.6f, 160f, Shadow, -1f, .18f, tilt: -25f);
                // A backstab hits at coefficient 2.2 with a forced crit; the hit count drives the
                // feedback and momentum below.
                hits = Combat.Cone(fx - dir * 0.4f, dir, 2.8f, 120f, Team.Player, u =>
                    p.HitEnemy(u, 2.2f, dir, 3f, Element.Physical, true, .07f, 0f, 0f, 0f, 0f, 5f, .6f));
                if (hits > 0)
                {
                    Hud.Float(p.Pos + Vector3.up * 2.5f, "BACKSTAB!", Edge, 1.2f);
                    Sfx.Play("crit", .9f);
                    PixelCamera.Kick(dir, .4f);
                }
                // Because the combo resets here, a backstab also restarts the count toward the
                // next X-Cut.
                combo = 0;
            }
            else if (xcut)
            {
                SlashFx.Spawn(fx, dir, 2.6f, 120f, Edge, 1f, .16f, tilt: 30f);
                EchoArc(fx, dir, 2.6f, 120f, 1f, 30f, 1f);
                SlashFx.Spawn(fx, dir, 2.6f, 120f, Edge, -1f, .16f, tilt: -30f);
                ImpactFlash.Spawn(fx + Vector3.up + dir * 1.4f, Edge, 1.1f, .12f);
                // The X-Cut crits only when TwinFangs is owned; otherwise it relies on normal crit
                // chance.
                hits = Combat.Cone(fx - dir * 0.4f, dir, 2.7f, 110f, Team.Player, u =>
                    p.HitEnemy(u, 1.2f, dir, 4f, Element.Physical, fangs, .045f, 0f, 0f, 0f, 0f, 4f, .6f));
                Sfx.Play("crit", .6f);
                if (hits > 0) PixelCamera.Kick(dir, .3f);
                combo = 0;
            }
            else
            {
                float side = combo % 2 == 0 ? 1f : -1f;
                SlashFx.Spawn(fx, dir, 2.3f, 120f, momentum >= 4 ? Edge : Art.Hex("f0d8ff"), side, .12f, tilt: side * 10f);
                EchoArc(fx, dir, 2.3f, 120f, side, side * 10f, 1f);
                hits = Combat.Cone(fx - dir * 0.4f, dir, 2.4f, 110f, Team.Player, u =>
                    p.HitEnemy(u, 0.5f, u.Pos - p.Pos, 1.2f, Element.Physical, false, .025f));
                Sfx.Play("slash", .6f, .15f);
                if (hits > 0) PixelCamera.Kick(dir, .15f);
                // Normal strikes advance the combo, so the strike with combo 0, 1 or 2 leads to an
                // X-Cut on the fourth.
                combo++;
            }
            comboT = .8f;
            p.SwingTrail(.15f);
            // Each connecting Strike grants one stack, no matter how many enemies the cone hit.
            if (hits > 0) AddMomentum();
            // The clone mirrors a heavy version for X-Cuts and backstabs.
            if (clone) clone.MirrorStrike(p.aimPoint, xcut || backstab, this);
        }

        /// <summary>
        /// Entry point for the clone: a 110° cone that forwards each unit it hits to the per-unit
        /// overload.
        /// </summary>
        public void CloneHit(Vector3 origin, Vector3 dir, float range, float coef, bool heavy)
        {
            Combat.Cone(origin, dir, range, 110f, Team.Player, u => CloneHit(u, dir, coef, heavy));
        }

        /// <summary>
        /// Clone hits deal Arcane damage that never forces a crit; heavy hits add the extra 0.4
        /// value.
        /// </summary>
        public void CloneHit(Unit u, Vector3 dir, float coef, bool heavy)
        {
            p.HitEnemy(u, coef, dir, 1.5f, Element.Arcane, false, 0f, 0f, 0f, 0f, 0f, 1.5f, heavy ? 0.4f : 0f);
        }

        /// <summary>
        /// Coroutine that dashes 6 units over 0.16s, hitting each enemy within 1.3 once per pass;
        /// with twice set, it waits 0.08s and runs a second pass in the reverse direction.
        /// </summary>
        IEnumerator Lunge(Vector3 dir, bool twice)
        {
            for (int pass = 0; pass < (twice ? 2 : 1); pass++)
            {
                // Clearing the set per pass is what lets the return pass hit the same enemies
                // again.
                lungeHit.Clear();
                Vector3 d = pass == 0 ? dir : -dir;
                p.transform.rotation = Quaternion.LookRotation(d);
                p.invuln = Mathf.Max(p.invuln, .2f);
                p.SwingTrail(.25f);
                Sfx.Play("dash", .7f);
                Sfx.Play("slash", .5f);
                Vector3 start = p.Pos;
                float dist = 6f;
                float dur = .16f;
                // Progress follows elapsed time, so a slow frame moves p further in one step.
                for (float t = 0f; t < dur; t += Time.deltaTime)
                {
                    Vector3 goalPos = start + d * dist * (t / dur);
                    Vector3 next = World.DashBody24(p.Pos, goalPos, p.radius);
                    Vector3 delta = next - goalPos;
                    // DashBody24 returning a point more than 0.01 away from the goal counts as
                    // hitting a wall, and the pass stops after placing p there.
                    bool wall = delta.sqrMagnitude > .0001f;
                    p.transform.position = next;
                    if (wall) break;
                    Fx.Magic(p.Pos + Vector3.up, Edge, 2, .25f, .1f);
                    if (p.Prowess >= .4f && p.visual && Time.frameCount % 3 == 0)
                        Afterimage.Spawn(p.visual, p.Prowess >= .7f ? p.Aff.glow : Shadow);
                    Combat.Circle(p.Pos, 1.3f, Team.Player, u =>
                    {
                        // Add returns false for a unit already hit in this pass, so it is skipped.
                        if (!lungeHit.Add(u)) return;
                        // Lunge hits crit only while the backstab window is open.
                        p.HitEnemy(u, 1.1f, d, 2f, Element.Physical, BackstabWindow, .04f, 0f, 0f, 0f, 0f, 4f, .45f);
                        SlashFx.Spawn(u.Pos, d, 1.8f, 90f, Edge, Random.value < .5f ? 1f : -1f, .14f, tilt: Random.Range(-40f, 40f));
                        AddMomentum();
                    });
                    yield return null;
                }
                // p leaves the dash with a residual speed of 4 along the lunge.
                p.vel = d * 4f;
                Vector3 lungeSpan = p.Pos - start; lungeSpan.y = 0f;
                // A ground cut is only left when the pass covered more than 1 unit horizontally.
                if (lungeSpan.magnitude > 1f)
                    GroundMark.Cut(start + lungeSpan * .5f, lungeSpan, lungeSpan.magnitude, 2.2f, life: .32f + p.Prowess * .18f);
                if (lungeHit.Count > 0) PixelCamera.Kick(d, .35f);
                if (pass == 0 && twice) yield return new WaitForSeconds(.08f);
            }
        }

        /// <summary>
        /// A blink dash of 6.5 over 0.1s with 0.25s of invulnerability.
        /// </summary>
        public override DashInfo Dash() => new DashInfo { distance = 6.5f, time = .1f, invuln = .25f, blink = true };

        public override void OnBlink(Vector3 from, Vector3 to)
        {
            for (int i = 0; i <= 8; i++)
                Fx.Magic(Vector3.Lerp(from, to, i / 8f) + Vector3.up * 1f, Shadow, 2, .3f, .2f);
            Fx.Smoke(from + Vector3.up * .6f, 10, .5f, new Color(.25f, .15f, .35f, .8f));
            ImpactFlash.Spawn(to + Vector3.up, Shadow, 1.1f, .12f);
        }

        /// <summary>
        /// Only the EX dash drops the smoke field; it starts at the pre-dash position and lasts 5s.
        /// </summary>
        public override void DashStart(Vector3 dir)
        {
            if (p.dashEx)
            {
                smokePos = p.Pos; smokeT = 5f;
                Fx.Smoke(p.Pos + Vector3.up * 0.4f, 50, 2.5f);
                ImpactFlash.Spawn(Chest, Art.Hex("b0a8c8"), 1.5f);
                Sfx.Play("boom", .3f);
                Hud.Float(p.Pos + Vector3.up * 2.4f, "SMOKE BOMB", Art.Hex("c8c0e0"), 1f);
            }
        }

        /// <summary>
        /// Spawns a 5-second clone with a darker recoloured copy of Style, moving from p to the
        /// resolved target point.
        /// </summary>
        void SummonClone(Vector3 at)
        {
            var st = Style;
            st.tunic = Art.Hex("2a1840"); st.pants = Art.Hex("1a1028"); st.skin = Art.Hex("3a2850");
            st.accent = Shadow; st.bodyGlow = new Color(.35f, .15f, .7f);
            st.weapon = WeaponKind.Dagger; st.offhand = OffhandKind.Dagger;
            // World.Resolve adjusts the requested point with the 0.4 value before it is used as
            // the clone's destination.
            clone = ShadowClone.Spawn(p.Pos, World.Resolve(at, .4f), st, 5f);
            clone.owner = p;
            Sfx.Play("teleport", .6f);
            Hud.Float(p.Pos + Vector3.up * 2.4f, "LIVING SHADOW", Shadow, .9f);
        }

        /// <summary>
        /// Swaps positions with the clone, opens the backstab window, and ends the clone with an
        /// explosion.
        /// </summary>
        void Swap()
        {
            Vector3 mine = p.Pos, theirs = clone.transform.position;
            // p's landing is resolved by BodyLanding24 from its old spot, while the clone is
            // placed exactly on p's old position.
            p.transform.position = World.BodyLanding24(theirs, mine, p.radius);
            clone.transform.position = mine;
            for (int i = 0; i <= 8; i++) Fx.Magic(Vector3.Lerp(mine, theirs, i / 8f) + Vector3.up, Shadow, 2, .2f, .1f, .1f);
            ImpactFlash.Spawn(theirs + Vector3.up, Shadow, 1.4f, .14f);
            ImpactFlash.Spawn(mine + Vector3.up, Shadow, 1.4f, .14f);
            Sfx.Play("teleport", .8f);
            p.invuln = Mathf.Max(p.invuln, .3f);
            // Setting dashEndTime opens the 0.45s backstab window after the swap.
            p.dashEndTime = Time.time;
            PixelCamera.Shake(.1f);
            EndClone(true);
        }

        /// <summary>
        /// Destroys the clone, optionally exploding it for Arcane damage in a 2.4 radius, and
        /// starts the clone's cooldown.
        /// </summary>
        void EndClone(bool explode)
        {
            if (!clone) return;
            Vector3 at = clone.transform.position;
            if (explode)
            {
                ImpactFlash.Spawn(at + Vector3.up, Shadow, 2f, .16f, true);
                Fx.Smoke(at + Vector3.up * .5f, 16, 1f, new Color(.3f, .15f, .45f, .8f));
                Fx.Ring(at, Shadow, .5f, 24, 6f, true);
                Sfx.Play("boom", .5f);
                Combat.Circle(at, 2.4f, Team.Player, u =>
                    p.HitEnemy(u, 1f, u.Pos - at, 5f, Element.Arcane, false, .03f));
            }
            Object.Destroy(clone.gameObject);
            clone = null;
            // The cooldown starts only when the clone ends, not when it is summoned; with p.Cdr at
            // 0.2 it is 10 × 0.8 = 8s.
            a[3].cdTotal = 10f * (1f - p.Cdr); a[3].cdLeft = a[3].cdTotal;
        }

        /// <summary>
        /// Blade Flurry: chooses targets, then runs a channel that teleports p beside one target
        /// every 0.1s and strikes it.
        /// </summary>
        void Flurry(int maxHits)
        {
            var targets = new List<Unit>();
            // Candidates lie within 8 of the aim point and are sorted nearest to the aim point
            // first.
            var cands = Combat.InRange(p.aimPoint, Team.Player, 8f);
            cands.Sort((x, y) => (x.Pos - p.aimPoint).sqrMagnitude.CompareTo((y.Pos - p.aimPoint).sqrMagnitude));
            foreach (var u in cands)
            {
                if (targets.Count >= maxHits) break;
                // A candidate is only taken if it is also within 12 of p.
                if ((u.Pos - p.Pos).magnitude < 12f) targets.Add(u);
            }
            // With no targets, the fallback point from TryGetDepthsPvpCastTarget gets a
            // visual-only swing with no damage; otherwise the cooldown is cut to 0.5s.
            if (targets.Count == 0)
            {
                if (p.TryGetDepthsPvpCastTarget(out Vector3 pt))
                {
                    Vector3 fdir = pt - p.Pos;
                    fdir.y = 0f;
                    p.rig.Play(Pose.Slash, 0.3f, 1f, -1f);
                    p.SwingTrail(0.3f);
                    SlashFx.Spawn(p.Pos, fdir, 2.5f, 140f, Edge);
                    Sfx.Play("slash", .7f, .2f);
                }
                else
                {
                    Hud.Float(p.Pos + Vector3.up * 2.4f, "No targets", Color.white, .7f);
                    a[4].cdLeft = .5f;
                }
                return;
            }
            // Short lists are repeated in order up to maxHits; 2 targets with maxHits 4 become A,
            // B, A, B, because the index modulo count gives 0 and then 1.
            int count = targets.Count;
            while (targets.Count < maxHits) targets.Add(targets[targets.Count % count]);

            int idx = 0;
            float next = 0f;
            float step = .1f;
            // With 4 strikes the channel lasts 0.1 × 4 + 0.05 = 0.45s.
            float total = step * targets.Count + .05f;
            p.StartChannel(total, 0f, true, t =>
            {
                // This check treats t × total as elapsed channel time, so at most one strike fires
                // per callback and each fires once its 0.1s slot is reached.
                if (t * total < next || idx >= targets.Count) return;
                next += step;
                int i = idx++;
                Unit u = targets[i];
                // A dead or destroyed target still uses up its slot, so the flurry ends early
                // rather than retargeting.
                if (!u || u.dead) return;
                Quaternion off = Quaternion.Euler(0f, Random.Range(-70f, 70f), 0f);
                Vector3 start = p.Pos;
                // The landing point is on the near side of the target, rotated randomly by up to
                // 70°, at the target's radius plus 0.9.
                Vector3 intended = u.Pos + off * (p.Pos - u.Pos).normalized * (u.radius + .9f);
                Vector3 at = World.BodyLanding24(intended, start, p.radius);
                p.transform.position = at;
                Vector3 fd = u.Pos - at; fd.y = 0f;
                if (fd.sqrMagnitude > .01f) p.transform.rotation = Quaternion.LookRotation(fd);
                for (int s = 0; s <= 5; s++) Fx.Magic(Vector3.Lerp(start, at, s / 5f) + Vector3.up, Shadow, 1, .15f, .1f);
                SlashFx.Spawn(at, fd, 2f, 140f, Edge, idx % 2 == 0 ? 1f : -1f, .12f, tilt: idx % 2 == 0 ? 20f : -20f);
                Vector3 gDelta = at - start; gDelta.y = 0f;
                if (gDelta.magnitude > 1f) GroundMark.Cut(start + gDelta * .5f, gDelta, gDelta.magnitude, 1.6f, life: .22f);
                p.rig.Play(Pose.Slash, step, idx % 2 == 0 ? 1f : -1f, -1f);
                p.SwingTrail(step);
                // Each flurry hit has a 25% forced-crit roll and grants a momentum stack.
                p.HitEnemy(u, 0.95f, fd, 2f, Element.Physical, Random.value < .25f, .035f, 0f, 0f, 0f, 0f, 3f, .3f);
                Sfx.Play("slash", .7f, .2f);
                AddMomentum();
            });
        }

        /// <summary>
        /// Death Mark: teleports behind a target, strikes it, and marks it for 3s, leaving a clone
        /// at the start point.
        /// </summary>
        void DeathMark()
        {
            Unit target = Combat.Nearest(p.aimPoint, Team.Player, 6f);
            // The nearest enemy within 6 of the aim point is used only if it is within 12 of p;
            // otherwise the fallback is the nearest within 9 of p.
            if (!target || (target.Pos - p.Pos).magnitude > 12f)
                target = Combat.Nearest(p.Pos, Team.Player, 9f);
            if (!target)
            {
                Hud.Float(p.Pos + Vector3.up * 2.4f, "No target", Color.white, .7f);
                a[5].cdLeft = .5f;
                // A failed cast refunds 100 energy (capped at 100) and sets a 0.5s cooldown.
                p.energy = Mathf.Min(100f, p.energy + 100f);
                return;
            }
            Vector3 from = p.Pos;
            // A clone is summoned at the start point if none exists; an existing one is pulled
            // back there.
            if (!clone) SummonClone(from);
            if (clone) clone.transform.position = from;
            // The destination is 1 unit beyond the target's radius, opposite the way it faces,
            // then resolved by BodyLanding24.
            Vector3 to = target.Pos - target.transform.forward * (target.radius + 1f);
            p.invuln = Mathf.Max(p.invuln, .7f);
            Fx.Smoke(from + Vector3.up * .6f, 20, .6f, new Color(.2f, .1f, .3f, .85f));
            p.transform.position = World.BodyLanding24(to, from, p.radius);
            Vector3 fd = target.Pos - p.Pos; fd.y = 0f;
            if (fd.sqrMagnitude > .01f) { p.transform.rotation = Quaternion.LookRotation(fd); p.aimDir = fd.normalized; }
            Sfx.Play("teleport");
            Sfx.Play("roar", .25f);
            Juice.SlowMo(.35f, .3f);
            ImpactFlash.Spawn(target.Pos + Vector3.up, Edge, 2.4f, .2f, true);
            SlashFx.Spawn(p.Pos, fd, 2.6f, 170f, Edge, 1f, .2f, tilt: 30f);
            // hp is captured before the opening hit, so that hit adds to the detonation bonus.
            markHp = target.hp;
            p.HitEnemy(target, 1.5f, fd, 2f, Element.Physical, true, .08f, 0f, 0f, 0f, 0f, 0f, .5f);
            marked = target;
            markT = 3f;
            Hud.Banner("DEATH MARK", target.displayName, Edge);
            // Setting dashEndTime makes attacks in the next 0.45s backstabs.
            p.dashEndTime = Time.time;
        }

        /// <summary>
        /// Ends the mark: deals 60% of the damage taken since marking plus a heavy hit, then an
        /// affinity-scaled area burst, a ground field and, with storm, chained bolts.
        /// </summary>
        void Detonate()
        {
            Unit u = marked;
            // marked is cleared first so Tick does not call Detonate again, even when the unit is
            // gone.
            marked = null;
            if (!u || u.dead) return;
            // Bonus damage is the hp lost during the mark; if markHp was 500 and hp is now 200,
            // the bonus is 300 and the unblockable hit deals 180. Healing past markHp gives no
            // bonus.
            float bonus = Mathf.Max(0f, markHp - u.hp);
            Vector3 at = u.Pos;
            ImpactFlash.Spawn(at + Vector3.up, Edge, 3.5f, .3f, true);
            Fx.Ring(at, Edge, .6f, 36, 9f, true);
            Fx.Burst(at + Vector3.up, Edge, 40, 10f);
            GroundMark.Cut(at, new Vector3(1f, 0f, 1f), 4.2f, 2.2f, life: .6f);
            GroundMark.Cut(at, new Vector3(1f, 0f, -1f), 4.2f, 2.2f, life: .6f);
            Sfx.Play("boom"); Sfx.Play("crit", .8f);
            PixelCamera.Shake(.5f); Juice.Hitstop(.1f);
            if (bonus > 0f)
                u.Damage(new Hit { amount = bonus * .6f, source = p, unblockable = true, sfx = "" });
            // The heavy 3.0 hit is skipped if the bonus damage already killed the unit.
            if (!u.dead) p.HitEnemy(u, 3f, Vector3.forward, 6f, Element.Physical, true, .05f);
            Hud.Float(at + Vector3.up * 3f, "MARK DETONATED", Edge, 1.3f);
            Affinity aff = Affinity.For(p);
            // The burst radius scales with the affinity size; storm bolts reach 1.5 times that
            // radius.
            float R = 4f * aff.size;
            ImpactFlash.Spawn(at + Vector3.up, aff.core, 3f * aff.size, .25f, true);
            Fx.Ring(at + Vector3.up * .1f, aff.glow, .5f, 32, 9f, true);
            Combat.Circle(at, R, Team.Player, x =>
                p.HitEnemy(x, 2.5f * aff.power, x.Pos - at, 7f, aff.el, false, .04f,
                    aff.storm ? .5f : 0f, aff.el == Element.Frost ? .8f : 0f));
            var field = GroundField.Spawn(at, 2.2f * aff.size, p.WeaponDamage * p.DmgMul * .8f * aff.power, 3.5f, aff.el, Team.Player, p);
            if (field) field.Tint(aff.deep);
            // The marked unit itself is excluded from the storm bolts.
            if (aff.storm)
                foreach (var t in Enemy.Active)
                    if (t && !t.dead && t != u && (t.Pos - at).magnitude < R * 1.5f)
                    {
                        Bolt.Spawn(at + Vector3.up, t.Pos + Vector3.up, .14f);
                        p.HitEnemy(t, .8f * aff.power, t.Pos - at, 2f, Element.Arcane, false, 0f, .3f);
                    }
        }

        /// <summary>
        /// Plays the block pose for the full CounterTime of 0.6s.
        /// </summary>
        public override void CounterStart()
        {
            p.rig.Play(Pose.Block, CounterTime, 1f, -1f);
            p.SetGlow(new Color(.5f, .25f, 1f));
        }

        /// <summary>
        /// Counter success: resets entry 2's cooldown, then teleports behind a living attacker and
        /// starts three strikes.
        /// </summary>
        public override void Riposte(Unit attacker, Hit h)
        {
            p.CounterFeedback(Shadow, "RIPOSTE!");
            // The cooldown reset happens before the attacker check, so it applies even if the
            // attacker is already dead.
            a[2].cdLeft = 0f;
            if (!attacker || attacker.dead) return;
            // The landing point is 0.9 beyond the attacker's radius, opposite the way it faces.
            Vector3 behind = attacker.Pos - attacker.transform.forward * (attacker.radius + .9f);
            Vector3 from = p.Pos;
            p.transform.position = World.BodyLanding24(behind, from, p.radius);
            Fx.Smoke(from + Vector3.up * .6f, 12, .5f, new Color(.25f, .15f, .35f, .8f));
            Sfx.Play("teleport", .7f);
            p.StartCoroutine(RiposteStrikes(attacker));
        }

        /// <summary>
        /// Three forced-crit strikes 0.09s apart, alternating sides; the coroutine stops early if
        /// the target dies or is destroyed.
        /// </summary>
        IEnumerator RiposteStrikes(Unit target)
        {
            for (int i = 0; i < 3; i++)
            {
                if (!target || target.dead) yield break;
                Vector3 dir = target.Pos - p.Pos; dir.y = 0f;
                if (dir.sqrMagnitude > .01f) p.transform.rotation = Quaternion.LookRotation(dir);
                p.rig.Play(Pose.Slash, .1f, i % 2 == 0 ? 1f : -1f, -1f);
                p.SwingTrail(.1f);
                SlashFx.Spawn(p.Pos, dir, 2.2f, 140f, Shadow, i % 2 == 0 ? 1f : -1f, .13f, tilt: i * 15f);
                p.HitEnemy(target, 1.2f, dir, 2f, Element.Physical, true, .05f, 0f, 0f, 0f, 0f, 3f, .4f);
                Sfx.Play("slash", .8f, .08f);
                yield return new WaitForSeconds(.09f);
            }
        }

        /// <summary>
        /// Spends a pending Ambush on the first hit dealt, whatever it is; DamageMul and the crit
        /// bonus apply only up to that point.
        /// </summary>
        public override void OnHitDealt(Unit u, bool crit)
        {
            if (!ambushReady) return;
            ambushReady = false;
            Hud.Float(u.Pos + Vector3.up * (u.height + .9f), "AMBUSH!", Shadow, 1.3f);
            ImpactFlash.Spawn(u.Pos + Vector3.up, Shadow, 1.8f, .16f, true);
            Juice.Hitstop(.06f);
        }

        /// <summary>
        /// Static counters shared by all instances, limiting kill effects to three per frame.
        /// </summary>
        static int killCount;
        static int killFrame;

        /// <summary>
        /// Per-hit visuals: a slash whose length scales with power, extra crossed slashes on crits,
        /// and more layers as p.Prowess rises.
        /// </summary>
        public override void HitFx(Unit u, Vector3 at, Vector3 dir, bool crit, float power)
        {
            Vector3 d = dir;
            d.y = 0f;
            // A nearly vertical or zero direction falls back to p's facing.
            d = d.sqrMagnitude > 0.01f ? d.normalized : p.transform.forward;
            float prowess = p.Prowess;
            float rot = Random.Range(-60f, 60f);
            float length = 1f + power * 0.6f;
            Color edge = momentum >= 4 ? Edge : Art.Hex("f0d8ff");

            SlashFx.Spawn(u.Pos - d * 0.55f, d, length, 30f, edge, 1f, .08f, at.y, rot);
            if (crit)
            {
                // X-cut under the blade
                SlashFx.Spawn(u.Pos - d * 0.55f, d, length * 1.1f, 30f, Shadow, -1f, .1f, at.y, rot + 60f);
                SlashFx.Spawn(u.Pos - d * 0.55f, d, length * 1.1f, 30f, Color.white, 1f, .1f, at.y, rot - 60f);
            }
            Fx.Spray(at, d, Shadow, 3 + Mathf.RoundToInt(power * 4f), 8f, .22f, .07f, .25f);
            Fx.Magic(at, Edge, 1 + (crit ? 2 : 0), .2f, .4f, .08f);
            // The slice sound plays at most once per frame, however many hits land in that frame.
            if (Time.frameCount != sndFrame) { sndFrame = Time.frameCount; Sfx.Play("slice", .3f + power * .25f, .15f); }
            // Prowess below 0.3 gets only the basic effects.
            if (prowess < .3f) return;

            var aff = p.Aff;
            Fx.Glow(at, Shadow, 1 + Mathf.RoundToInt(prowess * 3f), .35f, .5f, .08f, .7f);

            // The third slash needs prowess of at least 0.6 and either a crit or power of at least
            // 0.4.
            if (prowess >= .6f && (crit || power >= .4f))
                SlashFx.Spawn(u.Pos - d * 0.55f, d, length * .9f, 30f, aff.glow, -1f, .13f, at.y, -rot);

            if (crit && aff.tier >= 4) ImpactFlash.Spawn(at, aff.core, .6f, .08f);
        }

        /// <summary>
        /// Kill reactions: up to three slash effects per frame, an optional Shadow Step cooldown
        /// reset, and a 1.5s cut to Shadow Lunge's cooldown.
        /// </summary>
        public override void OnKill(Unit u)
        {
            if (u && !u.isProp)
            {
                // The count restarts on a new frame, so the fourth and later kills in the same
                // frame skip the visuals but still get the cooldown effects below.
                if (Time.frameCount != killFrame) { killFrame = Time.frameCount; killCount = 0; }
                if (killCount++ < 3)
                {
                    Vector3 at = u.Pos + Vector3.up * u.height * .55f;
                    Vector3 d = u.Pos - p.Pos; d.y = 0f;
                    if (d.sqrMagnitude < .01f) d = p.transform.forward;
                    float len = 1.4f + u.radius * .4f;
                    SlashFx.Spawn(u.Pos - d.normalized * .7f, d, len, 30f, Color.white, 1f, .2f, at.y, 50f);
                    SlashFx.Spawn(u.Pos - d.normalized * .7f, d, len, 30f, Edge, -1f, .2f, at.y, -50f);

                    Fx.Smoke(at, 6, .4f, new Color(.22f, .12f, .32f, .75f));
                    if (p.Prowess >= .5f) Fx.Glow(at, p.Aff.glow, 4, .4f, 1.2f, .09f, .6f);
                }
            }
            // The Shadowweave reset and the lunge cooldown cut apply to props and null units as
            // well, since they sit outside the prop check.
            if (p.Has(Power.Shadowweave))
            {
                a[2].cdLeft = 0f; // kills reopen the door
                Fx.Magic(p.Pos + Vector3.up, Shadow, 10, .5f, 1f, .1f);
            }
            // The cut is clamped at 0, so a cooldown of 1.0 becomes 0, not negative.
            a[1].cdLeft = Mathf.Max(0f, a[1].cdLeft - 1.5f);
        }
    }
}
