/*
 * Signature attacks and movement routines for several enemy kinds, written as methods on the
 * partial Enemy class. Most instant attacks call BeginAttack, then place a Telegraph whose
 * callback applies the damage and ends with st = S.Recover, t = 0. Coroutine attacks set busy and
 * S.Chase while they move the body themselves, and restore busy and the recover state at the end.
 * The Bound Twins routines share the twin link and the chordT flag across both enemies. The magpie
 * routines share stolen, fleeing and escaped.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
    public partial class Enemy : Unit {

        // ---------- shared pieces ----------

        void DeflectShots() { // Mirror Knight: bolts pointed at it bounce back the way they came
            // Iterates a snapshot, so ending a projectile inside the loop cannot disturb
            // enumeration of Projectile.All.
            if (puppet || dead || Projectile.All.Count == 0) return;
            foreach (var p in Projectile.All.ToArray()) {
                if (!p || p.team != Team.Player || !p.reflectable || Ghosts.Is(p.owner)) continue;
                Vector3 pd = p.transform.position - Pos; pd.y = 0;
                // Measured on the ground plane only. Bolts within 50° of the facing direction are
                // skipped and hit normally, so only bolts from the sides or behind are deflected:
                // one straight ahead (0°) passes, one at its flank (90°) bounces.
                if (pd.magnitude > radius + 0.7f || Vector3.Angle(transform.forward, pd) < 50f) continue;
                var owner = p.owner;
                // Aims back at the shooter while it exists, otherwise straight back along the
                // bolt's own velocity.
                Vector3 to = owner ? Flat(owner.Pos - Pos) : Flat(-p.vel);
                Vector3 at = p.transform.position;
                // Both handlers are cleared before End(), so ending the player's bolt leaves no
                // handler of its own to run.
                p.onEnd = null; p.onHit = null; p.End();
                ImpactFlash.Spawn(at + Vector3.up * 1f, Color.white, 0.9f, 0.08f, false);
                // The returned bolt deals half this enemy's damage and starts where the player's
                // bolt was removed.
                FireMirrorBolt(to, Element.Physical, dmg * 0.5f, 0, at);
                Snd("block", 0.5f);
                // Throttles the hint text to once per 1.6 s while many bolts are deflected.
                if (Time.time > reflectMsgT) { reflectMsgT = Time.time + 1.6f; Hud.Float(Pos + Vector3.up * (height + 0.4f), "DEFLECTED - hit its head!", Art.Hex("e6ecf6"), 0.85f); }
            }
        }

        /// <summary>
        /// Leads the target by 0.45 s of its velocity, then pulls the point back onto the
        /// attackRange circle. Example: with attackRange 8 and a predicted point 11 away, the bulb
        /// lands 8 away in the same direction.
        /// </summary>
        void MoltenBulb(Player target) { // Forge Reaver chain end: lobbed glass bulb bursting in flame
            BeginAttack(target.Pos - Pos);
            Vector3 pt = target.Pos + target.vel * 0.45f; pt.y = 0;
            Vector3 dif = pt - Pos;
            if (dif.magnitude > attackRange) pt = Pos + dif.normalized * attackRange;
            // The lob uses the same 1.05 s as the telegraph below, so the visual bulb arrives as
            // the circle resolves.
            StartCoroutine(LobBulb(pt, 1.05f));
            tg = Telegraph.Circle(pt, 1.9f, 1.05f, TgColor, () => {
                ImpactFlash.Spawn(pt + Vector3.up * 0.6f, Art.Hex("ffb070"), 1.5f, 0.12f, true);
                Fx.Fire(pt + Vector3.up * 0.4f, 10, 0.9f, 1.6f, 0.2f);
                Fx.Burst(pt + Vector3.up * 0.4f, Art.Hex("ffd8c8"), 16, 6f, 0.1f, 0.5f, 0.6f);
                Combat.Circle(pt, 1.9f, Team.Enemy, u => DealDamage(u, dmg, u.Pos - pt, 3f));
                // The glass storm damage is a small fraction (0.14) of the burst damage.
                GlassShards.Spawn(pt, 1.8f, 4.5f, dmg * 0.14f, this); // the lob ends in a glass storm on the spot
                Snd("ice", 0.6f); Snd("fire", 0.3f);
                st = S.Recover; t = 0;
            }, this);
            // A stun does not cancel this telegraph, because the bulb is already in flight and
            // will still land.
            tg.cancelOnStun = false;
        }
        /// <summary>
        /// Cosmetic only; the damage comes from the telegraph. Progress a runs 0→1 over dur, and
        /// height falls linearly from launch height to 0.3 plus a sine arc that peaks 4 units
        /// higher at a = 0.5.
        /// </summary>
        IEnumerator LobBulb(Vector3 to, float dur) {
            var bulb = new GameObject("moltenBulb");
            var mb = new MeshBuilder(); mb.Blob(Vector3.zero, Vector3.one * 0.24f, 1803, 0.08f, true);
            Art.MeshObject("glass", mb.Build("moltenBulb"), Art.Mat("ice", Art.Hex("ffb8a0"), new Color(2.6f, 1.2f, 0.6f), 0.9f), bulb.transform, Vector3.zero, false);
            Vector3 from = Pos + Vector3.up * 1.6f + transform.forward * 1f;
            // The loop also stops if something else destroys the bulb object.
            for (float a = 0; a < 1 && bulb;) {
                a += Time.deltaTime / dur;
                Vector3 pt = Vector3.Lerp(from, to, a); pt.y = Mathf.Lerp(from.y, 0.3f, a) + Mathf.Sin(a * Mathf.PI) * 4f;
                bulb.transform.position = pt;
                bulb.transform.rotation = Quaternion.Euler(a * 500, a * 300, 0);
                if (Random.value < 0.5f) Fx.Fire(pt, 1, 0.08f, 0.3f, 0.12f);
                yield return null;
            }
            if (bulb) Destroy(bulb);
        }

        /// <summary>
        /// Rolls its own 9–12 s signature cooldown. wallCasting stays set until the telegraph
        /// resolves.
        /// </summary>
        void GlassWall(Player target) { // Glasswright: a wall of opaque glassblown ground
            sigCd = Random.Range(9f, 12f);
            BeginAttack(target.Pos - Pos);
            wallCasting = true;
            Vector3 d = lockDir;
            Vector3 perp = Vector3.Cross(Vector3.up, d);
            // The wall centre sits halfway to the target, clamped to 2.5–6 units. Example: a
            // target 20 away gives 6, and one 3 away gives 2.5.
            Vector3 mid = Pos + d * Mathf.Clamp((target.Pos - Pos).magnitude * 0.5f, 2.5f, 6f);
            // The rect starts 3.4 units to one side along perp and runs 6.8, so it is centred on
            // mid.
            tg = Telegraph.Rect(mid - perp * 3.4f, perp, 6.8f, 0.9f, 0.9f, new Color(0.75f, 0.9f, 1f, TgColor.a), () => {
                // Five panes at offsets -2.8, -1.4, 0, 1.4 and 2.8, all inside the 6.8-wide band.
                // Any spot that is unwalkable or already blocked is left empty.
                for (int i = -2; i <= 2; i++) {
                    Vector3 pt = mid + perp * i * 1.4f;
                    if (World.Walkable(pt) && !World.Blocked(pt, 0.3f)) GlassPane.Spawn(pt, d, this);
                }
                Snd("ice", 0.7f);
                wallCasting = false;
                st = S.Recover; t = 0;
            }, this);
            Hud.Tip("glasswright", "Glasswright", "It blows walls of glass between you and it. They swallow your shots - break them, or walk around.", "ffb8a0");
        }

        /// <summary>
        /// The fork point sits 1.2 short of the target, clamped to 3–8 units. Example: a target 6
        /// away gives split 4.8.
        /// </summary>
        void RefractionShot(Player target) { // Prism Archer signature
            BeginAttack(target.Pos - Pos);
            Vector3 o = Pos, lateral = lockDir;
            float split = Mathf.Clamp((target.Pos - o).magnitude - 1.2f, 3f, 8f);
            Vector3 at = o + lateral * split;
            tg = Telegraph.Rect(o, lateral, split, 0.7f, 0.85f, new Color(1, 1, 1, TgColor.a), () => {
                FireRefraction(o, lateral, split);
                st = S.Recover; t = 0;
            }, this);
            // Fork telegraphs last 0.85 + split/26 s, which adds the white arrow's travel time at
            // 26 units/s. With split 4.8 that is about 1.03 s. The first argument to PrismColor
            // colours them by fork, -20°, 0° and +20°.
            for (int k = -1; k <= 1; k++) Telegraph.Rect(at, Quaternion.Euler(0, k * 20f, 0) * lateral, 8f, 0.6f, 0.85f + split / 26f, new Color(PrismColor(k).r, PrismColor(k).g, PrismColor(k).b, TgColor.a), null, this);
            Snd("charge", 0.4f);
            Hud.Tip("prismarcher", "Prism Archer", "Its white arrow splits into three where the lines fork: red burns, gold dazzles, blue chills. Stand between the colours.", "f8f0ff");
        }
        /// <summary>
        /// Maps fork index -1/0/1 to the three fork colours. FireRefraction uses the same index to
        /// pick fire, dazzle or frost.
        /// </summary>
        static Color PrismColor(int k) => k < 0 ? Art.Hex("ff6a7a") : k == 0 ? Art.Hex("ffd34a") : Art.Hex("7ac8ff");

        /// <summary>
        /// Spawned 0.6 ahead with range split - 0.6, so the white arrow's end lands on the fork
        /// point drawn by RefractionShot.
        /// </summary>
        void FireRefraction(Vector3 o, Vector3 lateral, float split) {
            var art = MobProjectileArt.Arrow(Color.white);
            if (Player.I) Player.I.NeonTrail(art, Color.white, 0.14f, 0.15f);
            var pr = Projectile.Spawn(art, o + lateral * 0.6f, lateral, 26f, split - 0.6f, Team.Enemy, this);
            pr.radius = 0.3f; pr.color = Color.white;
            // The enemy may be destroyed while the arrow flies, so the handler checks it still
            // exists first.
            pr.onHit = (g, p) => { if (this) DealDamage(g, dmg * 0.8f, p.vel, 3f); };
            pr.onEnd = p => {
                // No forks once the archer is dead or gone.
                if (!this || dead) return;
                Vector3 at = p.transform.position; at.y = 0;
                ImpactFlash.Spawn(at + Vector3.up * 1f, Color.white, 1.0f, 0.1f, false);
                for (int k = -1; k <= 1; k++) {
                    Color c = PrismColor(k);
                    // k is a single for-loop variable shared by every lambda, so each handler
                    // captures its own copy. Otherwise all three would see the final value.
                    int kk = k;
                    var rArt = MobProjectileArt.Arrow(c);
                    if (Player.I) Player.I.NeonTrail(rArt, c, 0.14f, 0.18f);
                    var r = Projectile.Spawn(rArt, at, Quaternion.Euler(0, k * 20f, 0) * lateral, 22f, 8f, Team.Enemy, this);
                    r.radius = 0.3f; r.color = c;
                    r.onHit = (g, pp) => {
                        if (!this) return;
                        // Index -1 deals Fire and +1 deals Frost. The middle arrow deals less
                        // plain damage with the extra 0.45 argument and shows the dazzle text.
                        if (kk < 0) DealEl(g, dmg * 0.7f, pp.vel, 3f, Element.Fire);
                        else if (kk == 0) { DealDamage(g, dmg * 0.6f, pp.vel, 2f, 0.45f); Hud.Float(g.Pos + Vector3.up * 2.4f, "DAZZLED", Art.Hex("ffd34a"), 0.8f); }
                        else DealEl(g, dmg * 0.7f, pp.vel, 3f, Element.Frost);
                    };
                }
                Snd("shoot", 0.4f);
            };
            Snd("shoot", 0.5f);
        }

        /// <summary>
        /// Vanishes for 0.13 s, then reappears about 6.5 units farther from the target. The
        /// direction is jittered by up to ±40°.
        /// </summary>
        IEnumerator RainbowStep(Player target) {
            var fr = Frig; if (fr) fr.vanishTarget = 1f;   // body scales to nothing as it is eaten by the light it bends
            Vector3 from = Pos;
            yield return new WaitForSeconds(0.13f);
            if (dead) yield break;
            Vector3 away = Flat(Pos - target.Pos);
            Vector3 dest = Pos + Quaternion.Euler(0, Random.Range(-40f, 40f), 0) * away * 6.5f;
            // When Nav.SafeOn is set, the destination is clamped along the path first. It is then
            // snapped to walkable ground and resolved for the body radius.
            if (Nav.SafeOn) dest = Nav.ClampTeleport(Pos, dest, navSize);
            Vector3 to = World.Resolve(World.NearestWalkable(dest), radius);
            transform.position = to;
            // Six glows from start to end at i/5 (0, 0.2 … 1). Their colours cycle through
            // PrismColor indices -1, 0, 1, -1, 0, 1.
            for (int i = 0; i < 6; i++) Fx.Glow(Vector3.Lerp(from, to, i / 5f) + Vector3.up * 1.1f, PrismColor(i % 3 - 1), 2, 0.25f, 0.4f, 0.1f, 0.5f);
            ImpactFlash.Spawn(to + Vector3.up * 1.2f, Art.Hex("f8f0ff"), 1f, 0.1f, false);
            Snd("teleport", 0.35f);
            if (fr) fr.vanishTarget = 0f;   // it fans back out in the spot it appeared
        }

        void SpinSlash() {
            BeginAttack(transform.forward);
            Vector3 at = Pos;
            // The circle is centred on the enemy's own position when the attack starts. The
            // variant with twinDark set uses the other ring colour.
            tg = Telegraph.Circle(at, 2.5f, 0.62f, TgColor, () => {
                Fx.Ring(at, twinDark ? Art.Hex("b8c8ff") : Art.Hex("ffe0a0"), 0.5f, 20, 7f, true, 0.12f);
                SlashFx.Spawn(at, transform.forward, 2.4f, 340f, Color.white, 1f, 0.18f);
                Combat.Circle(at, 2.5f, Team.Enemy, u => DealDamage(u, dmg, u.Pos - at, 4f));
                Snd("slash", 0.6f);
                st = S.Recover; t = 0;
            }, this);
        }

        /// <summary>
        /// Joint Bound Twins attack. Both twins line up 3.6 behind the target, 7.2 apart across its
        /// approach, then sweep 7.2 forward through it, damaging anything near the segment between
        /// them.
        /// </summary>
        IEnumerator SeveringChord(Player target) {
            var other = twin;
            // Without a living twin link there is nothing to sweep.
            if (!other) yield break;
            busy = true; other.busy = true;
            st = S.Chase; other.st = S.Chase;
            // fwd points from the pair's midpoint to the target. side is perpendicular on the
            // ground.
            Vector3 mid = (Pos + other.Pos) * 0.5f;
            Vector3 fwd = Flat(target.Pos - mid);
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            Vector3 center = target.Pos - fwd * 3.6f; center.y = 0;
            Vector3 endA = center - side * 3.6f, endB = center + side * 3.6f;
            if (Nav.SafeOn) {
                // The centre is clamped from the target's position using the small nav size. Each
                // end is clamped from the centre using that twin's own nav size.
                center = Nav.ClampTeleport(target.Pos, center, NavSize.S); center.y = 0;
                endA = Nav.ClampTeleport(center, center - side * 3.6f, navSize);
                endB = Nav.ClampTeleport(center, center + side * 3.6f, other.navSize);
            }
            Vector3 aEnd = World.Resolve(World.NearestWalkable(endA), radius);
            Vector3 bEnd = World.Resolve(World.NearestWalkable(endB), other.radius);
            Color tgc = new Color(1f, 0.85f, 0.95f, TgColor.a);
            // The band starts at the centre, runs 7.4 forward and is 7.6 wide, covering the 7.2
            // sweep and the 7.2-long thread.
            Telegraph.Rect(center, fwd, 7.4f, 7.6f, 1.15f, tgc, null, this);
            Snd("magic", 0.45f);
            Hud.Tip("boundtwins", "Bound Twins", "When the thread between them goes taut they sweep it across the marked band - step out past its ends or dash through it. Kill them close together: a twin left alone rebinds the other.", "f0c870");
            Vector3 a0 = Pos, b0 = other.Pos;
            // A 0.6 s eased slide into position. It ends early if either twin dies or the link is
            // lost.
            for (float k = 0; k < 1 && !dead && other && !other.dead; k += Time.deltaTime / 0.6f) {
                float e = Mathf.SmoothStep(0, 1, k);
                transform.position = World.Resolve(Vector3.Lerp(a0, aEnd, e), radius);
                other.transform.position = World.Resolve(Vector3.Lerp(b0, bEnd, e), other.radius);
                transform.rotation = other.transform.rotation = Quaternion.LookRotation(fwd);
                yield return null;
            }
            // The pause before the sweep does not check for death.
            yield return new WaitForSeconds(0.55f);
            chordT = 1f; if (other) other.chordT = 1f;
            // Each unit is damaged at most once per sweep.
            var hit = new HashSet<Unit>();
            Vector3 a1 = Pos, b1 = other ? other.Pos : Pos;
            Snd("slash", 0.7f);
            for (float k = 0; k < 1 && !dead && other && !other.dead; k += Time.deltaTime / 0.75f) {
                float e = Mathf.SmoothStep(0, 1, k);
                transform.position = World.Resolve(a1 + fwd * 7.2f * e, radius);
                other.transform.position = World.Resolve(b1 + fwd * 7.2f * e, other.radius);
                Vector3 sa = Pos, sb = other.Pos;
                foreach (var g in Unit.All.ToArray())
                    if (Combat.Hostile(Team.Enemy, g) && !hit.Contains(g) && SegDist(g.Pos, sa, sb) < 0.55f + g.radius) {
                        hit.Add(g);
                        DealDamage(g, dmg * 1.25f, fwd, 7f, VesselLungeTime);
                        ImpactFlash.Spawn(g.Pos + Vector3.up * 1f, Color.white, 1.2f, 0.1f, true);
                    }
                yield return null;
            }
            // Both twins are released even if one died mid-sweep. Only a surviving partner is put
            // into recovery.
            chordT = 0; if (other) other.chordT = 0;
            busy = false; if (other) other.busy = false;
            st = S.Recover; t = 0;
            if (other && !other.dead) { other.st = S.Recover; other.t = 0; }
        }

        /// <summary>
        /// Ground-plane distance from p to segment ab. The projection parameter is clamped to 0..1,
        /// and a near-zero segment measures to a. Example: a=(0,0,0), b=(4,0,0), p=(2,0,3) gives u
        /// 0.5 and distance 3. For p=(6,0,1), u clamps to 1 and the distance is about 2.24.
        /// </summary>
        static float SegDist(Vector3 p, Vector3 a, Vector3 b) {
            p.y = a.y = b.y = 0;
            Vector3 ab = b - a;
            float d2 = ab.sqrMagnitude;
            float u = d2 > 1e-4f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / d2) : 0;
            return (p - (a + ab * u)).magnitude;
        }

        // ---------- mini-boss: Bound Twins ----------

        void PairTwin() {
            // Runs only on frames where frameCount % 20 equals netId & 15, spreading the search
            // across frames so each enemy tries once every 20 frames.
            if (twin || (Time.frameCount % 20) != (netId & 15)) return;
            // Only unpaired Bound Twins within 14 units qualify, and both must be puppets or both
            // not.
            Enemy best = null; float bd = 14f * 14f;
            foreach (var e in Active) {
                if (e == this || e.dead || e.kind != EnemyKind.BoundTwin || e.twin || e.puppet != puppet) continue;
                float d = (e.Pos - Pos).sqrMagnitude;
                if (d < bd) { bd = d; best = e; }
            }
            if (!best) return;
            twin = best; best.twin = this;
            // The link is stored both ways. The non-dark twin of the pair owns the tether effect,
            // and it is created only once.
            var lead = twinDark ? best : this;
            if (!lead.tether) lead.tether = TetherFx.Create(lead, lead.twin);
        }

        void BladeSlam(Player target) {
            BeginAttack(target.Pos - Pos);
            // The slam lands 1.6 units ahead along the locked direction.
            Vector3 at = Pos + lockDir * 1.6f;
            tg = Telegraph.Circle(at, 2.7f, 0.9f, TgColor, () => {
                ImpactFlash.Spawn(at + Vector3.up * 0.5f, Art.Hex("e4dcff"), 2f, 0.14f, true);
                Fx.Ring(at, Art.Hex("e4dcff"), 0.4f, 20, 6f, true, 0.12f);
                Fx.Burst(at + Vector3.up * 0.3f, Art.Hex("f8f4ff"), 18, 7f, 0.1f, 0.4f, 0.6f);
                Combat.Circle(at, 2.7f, Team.Enemy, u => DealDamage(u, dmg * 1.3f, u.Pos - at, 8f, 0.3f));
                Snd("heavy", 0.8f);
                // Shakes the camera only when the player is within 12 units (compared squared,
                // 144).
                if (Player.I && (Player.I.Pos - at).sqrMagnitude < 12 * 12) PixelCamera.Shake(0.25f);
                st = S.Recover; t = 0;
            }, this);
        }

        IEnumerator PrismBeams(Player target) {
            // Sets its own 7–9 s signature cooldown before telegraphing.
            sigCd = Random.Range(7f, 9f);
            BeginAttack(target.Pos - Pos);
            Vector3 o = Pos, d = lockDir;
            // Each beam sweeps +40° over 1.8 s, so together they cover -50° to 70°. That matches
            // the 130° cone centred on +10°.
            float[] start = { -50f, -10f, 30f };
            Color c = new Color(0.85f, 0.75f, 1f, TgColor.a);
            Telegraph.Cone(o, Quaternion.Euler(0, 10f, 0) * d, 12.5f, 130f, 1.1f, c, null, this);
            Telegraph keep = null;
            foreach (float s in start) {
                var tg = Telegraph.Rect(o, Quaternion.Euler(0, s, 0) * d, 12.5f, 0.8f, 1.1f, c, null, this);
                // The first beam rect is kept in tg; the others are only shown.
                if (!keep) keep = tg;
            }
            tg = keep;
            Snd("charge", 0.6f);
            Hud.Tip("prismsentinel", "Prism Sentinel", "Its faceted armour turns most damage aside. After its three beams sweep the ground its petals open: that is the moment to strike.", "c49aff");
            // Hand-counted 1.1 s wind-up. Death or a stun aborts before any beam is built.
            for (float w = 0; w < 1.1f; w += Time.deltaTime) { if (dead || Stunned) yield break; yield return null; }
            busy = true; st = S.Chase;
            var beams = new Transform[3];
            var root = new GameObject("prismBeams").transform;
            root.position = o + Vector3.up * 0.9f;
            Color[] cols = { Art.Hex("ff9ac0"), Art.Hex("f8f0ff"), Art.Hex("9ad8ff") };
            for (int i = 0; i < 3; i++) {
                var tip = new GameObject("beam").transform;
                tip.SetParent(root, false);
                var body = GameObject.CreatePrimitive(PrimitiveType.Cube).transform;
                // The collider is removed so the visual cube does not collide with anything.
                Destroy(body.GetComponent<Collider>());
                body.SetParent(tip, false);
                // The cube is offset 6.25 with length 12.5, so it spans 0–12.5 from the tip,
                // matching the Combat.Rect length.
                body.localPosition = new Vector3(0, 0, 6.25f);
                body.localScale = new Vector3(0.34f, 0.34f, 12.5f);
                body.GetComponent<Renderer>().sharedMaterial = FxArt.OrbShell(cols[i]) ?? Art.UnlitMat("white", new Color(cols[i].r, cols[i].g, cols[i].b, 0.85f), transparent: true);
                body.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                beams[i] = tip;
            }
            // One 0.3 s hit cooldown per unit, shared by all three beams, so overlapping beams do
            // not stack damage.
            var hitT2 = new Dictionary<Unit, float>();
            Snd("magic", 0.6f); Snd("charge", 0.4f);
            for (float dur = 1.8f, e = 0; e < 1 && !dead; e += Time.deltaTime / dur) {
                for (int i = 0; i < 3; i++) {
                    Vector3 f = Quaternion.Euler(0, start[i] + 40f * e, 0) * d;
                    beams[i].rotation = Quaternion.LookRotation(f);
                    float pulse = 1f + Mathf.Sin(Time.time * 40f + i) * 0.15f;
                    // Pulses the beam thickness by ±15% while keeping its length.
                    beams[i].localScale = new Vector3(pulse, pulse, 1);
                    Combat.Rect(o, f, 12.5f, 0.8f, Team.Enemy, u => {
                        if (hitT2.TryGetValue(u, out float last) && Time.time - last < 0.3f) return;
                        hitT2[u] = Time.time;
                        DealDamage(u, dmg * 0.55f, f, 2f);
                    });
                    if (Random.value < 0.5f) Fx.Glow(o + f * Random.Range(1f, 12.5f) + Vector3.up * 0.9f, Art.Hex("f8f0ff"), 1, 0.2f, 0.4f, 0.1f, 0.35f);
                }
                yield return null;
            }
            // The loop has no early return, so the beam objects are always destroyed once it ends,
            // including on death.
            Destroy(root.gameObject);
            busy = false;
            if (!dead) {
                exposedT = 3.6f; // the petals open: brief window of reduced damage-taken
                Hud.Float(Pos + Vector3.up * (height + 0.4f), "EXPOSED!", Art.Hex("ffd34a"), 0.9f);
                ImpactFlash.Spawn(Pos + Vector3.up * 2.1f, Art.Hex("c49aff"), 2f, 0.15f, true);
                st = S.Recover; t = 0;
            }
        }

        void Peck(Player target) {
            BeginAttack(target.Pos - Pos);
            Vector3 o = Pos, d = lockDir;
            // Origin and direction are captured now, so the hit lands where the telegraph was
            // drawn even if the enemy turns.
            tg = Telegraph.Cone(o, d, 2.8f, 70f, 0.55f, TgColor, () => {
                Combat.Cone(o, d, 2.8f, 70f, Team.Enemy, u => DealDamage(u, dmg * 0.8f, u.Pos - o, 3f));
                Snd("hit", 0.5f);
                st = S.Recover; t = 0;
            }, this);
        }

        IEnumerator Swoop(Player target) {
            BeginAttack((target.Pos - Pos));
            Vector3 o = Pos, d = lockDir;
            // Dashes 2.5 past the target, capped at 12. Example: a target 5 away gives 7.5, and
            // one 15 away gives 12.
            float len = Mathf.Min(12f, (target.Pos - o).magnitude + 2.5f);
            tg = Telegraph.Rect(o, d, len, 1.4f, 0.7f, new Color(1f, 0.83f, 0.3f, TgColor.a), null, this);
            magFly = 1;
            // A 0.7 s wind-up that death or a stun aborts before the dash.
            for (float w = 0; w < 0.7f; w += Time.deltaTime) { if (dead || Stunned) yield break; yield return null; }
            busy = true;
            st = S.Chase;
            bool hit = false;
            Snd("dash", 0.5f);
            // The dash covers len in 0.32 s. The hit flag limits it to one contact hit and one
            // theft.
            for (float e = 0; e < 1 && !dead; e += Time.deltaTime / 0.32f) {
                transform.position = World.Resolve(o + d * len * e, radius);
                transform.rotation = Quaternion.LookRotation(d);
                if (Time.frameCount % 2 == 0) Fx.Glow(Pos + Vector3.up * 1.6f, Color.white, 1, 0.2f, 0.1f, 0.08f, 0.3f);
                var p = Player.I;
                if (!hit && p && !p.dead && (p.Pos - Pos).magnitude < radius + p.radius + 0.4f) {
                    hit = true;
                    DealDamage(p, dmg * 0.8f, d, 3f);
                    Steal(p);
                }
                yield return null;
            }
            busy = false;
            if (!dead) { st = S.Recover; t = 0; }
        }

        void Steal(Player p) {
            // Steals only once and never as a puppet.
            if (stolen > 0 || puppet) return;
            // Takes 3% of the player's gold, at least min(gold, level×4) and at most level×30.
            // Examples at level 5: 1000 gold gives 30, 200 gold gives 20, 10 gold gives 10, and 0
            // gold takes nothing.
            int take = Mathf.Clamp(Mathf.RoundToInt(p.inv.gold * 0.03f), Mathf.Min(p.inv.gold, level * 4), level * 30);
            take = Mathf.Min(take, p.inv.gold);
            if (take <= 0) { Hud.Float(Pos + Vector3.up * 2f, "...nothing shiny?", Art.Hex("ffd34a"), 0.7f); return; }
            p.inv.gold -= take;
            stolen = take;
            Hud.Float(p.Pos + Vector3.up * 2.6f, "-" + take + " GOLD", Art.Hex("ffd34a"), 1.1f);
            Hud.Float(Pos + Vector3.up * 2.2f, "STOLEN!", Art.Hex("ffd34a"), 1f);
            displayName = def.name + " (" + take + " gold)";
            // The speed boost applies once, because stolen blocks a second theft.
            fleeing = true; fleeT = 16f; speed *= 1.15f;
            Snd("gold", 0.6f);
            Hud.Tip("magpie", "Glintmagpie", "It stole your gold! Bring it down before it flies off - it drops everything it took, and as much again.", "ffd34a");
        }

        void MagpieEscape() {
            // Guarded by escaped so the escape runs once. It then kills the enemy through the
            // normal death path with no killer.
            if (escaped || dead) return;
            escaped = true;
            Fx.Glow(Pos + Vector3.up * 2f, Color.white, 14, 0.8f, 3f, 0.1f, 1f);
            Fx.Burst(Pos + Vector3.up * 2f, Art.Hex("1e1c2a"), 10, 5f, 0.1f, 0.6f);
            if (stolen > 0) Hud.Log("The Glintmagpie got away with " + stolen + " gold.", Art.Hex("ffd34a"));
            hp = 0; dead = true; Die(null);
        }
    }
}
