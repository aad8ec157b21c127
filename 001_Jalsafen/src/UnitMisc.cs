/*
 * Builds and animates short-lived enemy-side props and ground effects. There are two destructible
 * units: a pillar that shoves the player out of its footprint and melts to fire, and a bulb that
 * arcs in, arms, and pops with poison. There are also three plain effects: a spike that snaps up
 * and sinks, a segmented progress ring, and a hexagonal ground fence. Each one is created by a
 * static Spawn or Create that builds its GameObject, procedural mesh and materials. Each is then
 * driven every frame in Update until it destroys its own GameObject. The ring and the fence read
 * public fields that other code sets (progress, centre), and they remove themselves once their
 * tracked enemy is gone or dead.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>Hardened-amber column. The player is always pushed out of it. Fire melts it.</summary>
    public class WaxPillar : Unit
    {
        /// <summary>
        /// Seconds left before the pillar melts on its own; it is counted down every frame after
        /// the dead check.
        /// </summary>
        float life;
        /// <summary>
        /// Grow-in progress from 0 to 1, advanced at 5 per second, so the pillar is fully up after
        /// 0.2 s.
        /// </summary>
        float rise;
        Transform model;
        /// <summary>
        /// Push-out radius and unit radius; the mesh is drawn 5% wider (0.945) so the visual
        /// slightly covers the blocking circle.
        /// </summary>
        const float R = 0.9f;

        public static WaxPillar Spawn(Vector3 p, Enemy owner)
        {
            var go = new GameObject("WaxPillar");
            go.transform.position = p;
            var w = go.AddComponent<WaxPillar>();
            w.team = Team.Enemy;
            w.isProp = true;
            w.level = owner.level;
            // HP is 8% of the owner's max HP, e.g. an owner with 5000 max HP gives a 400 HP
            // pillar; owner must be non-null here.
            w.maxHp = w.hp = owner.maxHp * 0.08f;
            w.radius = R;
            w.height = 2.6f;
            w.displayName = "Wax Pillar";
            w.life = LiveConfig.F("amber.wallLife", 6f, 2f, 15f);
            var visual = new GameObject("Visual").transform;
            visual.SetParent(go.transform, false);
            w.visual = visual;
            w.model = new GameObject("pillar").transform;
            w.model.SetParent(visual, false);
            var b = new MeshBuilder().Tex(64);
            // Writes one hex column of height 2.6 into submesh 5; the coin-flip variant and the
            // random value vary the look per pillar.
            b.Sub(5); WorldGen.HexColumnPublic(b, Vector3.zero, R * 1.05f, 2.6f, Random.value < 0.5f ? 0 : 1, Random.value);
            Art.Owns(Art.MeshObject("hex", b.Build("waxPillar"), WorldGen.CombMaterials(), w.model, Vector3.zero, true));
            // Starts squashed to 1% height so that Update can raise it.
            w.model.localScale = new Vector3(1, 0.01f, 1);
            w.CacheRenderers();
            Fx.Burst(p + Vector3.up * 0.3f, Art.Hex("f0d090"), 10, 4f, 0.12f, 0.4f, 0.6f);
            return w;
        }

        public override bool Damage(Hit h)
        {
            if (Ghosts.Is(h.source)) return false;   // ghost sources pass through
            // Fire sets the damage to hp + 1, so any fire hit kills whatever its amount; the !dead
            // check keeps a dead pillar from replaying the flame effect.
            if (h.element == Element.Fire && !dead) { h.amount = hp + 1; Fx.Fire(Pos + Vector3.up, 10, R, 1.6f, 0.2f); }
            return base.Damage(h);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            TickStatus(dt);
            if (dead) { return; }
            rise = Mathf.Min(1, rise + dt * 5);
            // Cubic ease-out: at rise 0.5, k = 1 - 0.5³ = 0.875, so most of the height arrives
            // early.
            float k = 1 - Mathf.Pow(1 - rise, 3);
            // The sine term widens x and z by up to 10% halfway through the rise and returns to 1
            // when rise reaches 1.
            if (model) { model.localScale = new Vector3(1 + Mathf.Sin(rise * Mathf.PI) * 0.1f, Mathf.Max(0.01f, k), 1 + Mathf.Sin(rise * Mathf.PI) * 0.1f); }
            life -= dt;
            // The last half second overrides the rise scale, e.g. life 0.25 gives width 1.25 and
            // height 0.5, so the pillar sinks while spreading.
            if (life < 0.5f && model) { model.localScale = new Vector3(1 + (0.5f - life), Mathf.Max(0.01f, life * 2), 1 + (0.5f - life)); }
            // hp and dead are set before Die so that other units' dead checks treat the pillar as
            // gone for the rest of this frame, before Destroy takes effect.
            if (life <= 0) { hp = 0; dead = true; Die(null); return; }
            // hard-block the player
            var pl = Player.I;
            if (pl && !pl.dead)
            {
                Vector3 d = pl.Pos - Pos; d.y = 0;
                float want = R + pl.radius;
                // Only horizontal overlap counts, e.g. R 0.9 plus a player radius of 0.5 blocks
                // anything closer than 1.4.
                if (d.sqrMagnitude < want * want)
                {
                    // Falls back to a fixed direction when the player stands exactly on the
                    // centre, which avoids normalizing a zero vector.
                    Vector3 n = d.sqrMagnitude > 0.0001f ? d.normalized : Vector3.forward;
                    // Places the player on the rim along the push direction, then passes that
                    // point through World.Resolve with the player's radius.
                    pl.transform.position = World.Resolve(Pos + n * want, pl.radius);
                }
            }
        }

        protected override void Die(Unit killer)
        {
            Fx.Burst(Pos + Vector3.up * 1.2f, Art.Hex("f0d090"), 18, 5f, 0.14f, 0.6f, 0.6f);
            Fx.Glow(Pos + Vector3.up * 1.2f, Art.Hex("ffc060"), 6, 0.6f, 0.8f, 0.1f, 0.5f);
            // The honey spill is slightly wider than the pillar's radius.
            WorldGen.SpillHoney(Pos, R + 0.2f, 3);
            Sfx.PlayAt("squelch", Pos, 0.6f, 0.08f);
            Object.Destroy(gameObject);
        }
    }

    /// <summary>Pollen Bulb: parabolic arc in, then arms; player proximity lights a short fuse — the pop damages + poisons.
    /// Left alone, it burns out harmlessly.</summary>
    public class PollenBulb : Unit
    {
        /// <summary>
        /// Start and landing points of the thrown arc; the bulb's position is interpolated between
        /// them while in flight.
        /// </summary>
        Vector3 from, at;
        /// <summary>
        /// t times the flight, then is reset on landing to drive settling and pulsing. fuse below 0
        /// means unlit; otherwise it holds the seconds left before the pop. life is armed time
        /// before a harmless burnout and counts down only after landing.
        /// </summary>
        float t; float fuse = -1, life = 14;
        Transform model;
        Material glow;
        Enemy owner;
        bool landed;

        public static PollenBulb Spawn(Vector3 from, Vector3 at, Enemy owner)
        {
            var go = new GameObject("PollenBulb");
            go.transform.position = from;
            var b = go.AddComponent<PollenBulb>();
            b.team = Team.Enemy; b.isProp = true; b.level = owner.level;
            b.maxHp = b.hp = 1; b.radius = 0.45f; b.height = 0.9f; b.displayName = "Pollen Bulb";
            b.from = from; b.at = at; b.owner = owner;
            var visual = new GameObject("Visual").transform; visual.SetParent(go.transform, false); b.visual = visual;
            b.model = new GameObject("bulb").transform; b.model.SetParent(visual, false);
            // A per-bulb material copy, so that emission changes do not alter the shared glow
            // material.
            b.glow = new Material(HiveKit.GlowM(Art.Hex("ffe070"), 1));
            var m = new MeshBuilder().Tex(16);
            m.Sub(0); m.Blob(new Vector3(0, 0.38f, 0), new Vector3(0.36f, 0.4f, 0.36f), 9751, 0.12f);
            m.Sub(1); for (int i = 0; i < 5; i++) { var rot = Quaternion.Euler(0, i * 72, 0); m.Box(rot * new Vector3(0, 0.12f, 0.3f), new Vector3(0.18f, 0.06f, 0.36f), rot * Quaternion.Euler(20, 0, 0)); }
            m.Sub(2); m.Box(new Vector3(0, 0.82f, 0), new Vector3(0.1f, 0.12f, 0.1f));
            // Submeshes 0, 1 and 2 (body, five leaves, tip) map in order to the three materials.
            Art.MeshObject("bulb", m.Build("pollenBulb"), new[] { Art.Mat("cloth", Art.Hex("e8dcff"), new Color(0.12f, 0.08f, 0.2f), 0.05f), Art.Mat("leaves", Art.Hex("8ab868"), null, 0.05f), b.glow }, b.model, Vector3.zero, true);
            b.CacheRenderers();
            return b;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            TickStatus(dt);
            if (dead) { return; }
            t += dt;
            if (!landed)
            {
                float k = Mathf.Clamp01(t / 0.6f);
                // Flight lasts 0.6 s, and sin(kπ)·2.4 lifts the bulb 2.4 above the straight line
                // at k 0.5 and 0 at both ends.
                transform.position = Vector3.Lerp(from, at, k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 2.4f;
                // t is reset so that the settle and idle pulse start counting from the landing.
                if (k >= 1) { landed = true; transform.position = at; Fx.Dust(at, 6, 2f, Game.CurrentMapDust); t = 0; }
                return;
            }
            float settle = Mathf.Clamp01(t / 0.6f);
            // Scale grows from 0.6 to 1 over 0.6 s. Once lit, it adds (0.5 - fuse)·0.8, reaching
            // 1.4 just before the pop; otherwise it wobbles by ±0.04.
            if (model) { model.localScale = Vector3.one * (0.6f + settle * 0.4f + (fuse >= 0 ? (0.5f - fuse) * 0.8f : Mathf.Sin(t * 3) * 0.04f)); }
            // Emission flickers quickly between 1.5 and 4.5 while lit, and breathes slowly between
            // 0.5 and 1.1 when idle.
            if (glow) { glow.SetColor("_EmissionColor", new Color(1.4f, 1.1f, 0.3f) * (fuse >= 0 ? 3 + Mathf.Sin(t * 40) * 1.5f : 0.8f + Mathf.Sin(t * 2.5f) * 0.3f)); }
            life -= dt;
            if (fuse < 0)
            {
                // player proximity — walk through it → light it (then BOOM)
                if (settle >= 1) { foreach (var u in Unit.All) { if (u is Player && !u.dead && (u.Pos - Pos).sqrMagnitude < 1.9f * 1.9f) { Light(); break; } } }
                // Running out of life only ends an unlit bulb; once the fuse is lit, this branch
                // is skipped and the pop always hurts.
                if (life <= 0) { hp = 0; dead = true; Burst(false); }   // burns out harmlessly
                return;
            }
            fuse -= dt;
            // The 0.5 s fuse ends in the damaging burst.
            if (fuse <= 0) { hp = 0; dead = true; Burst(true); }
        }

        void Light()
        {
            // Guards against a relight resetting a running fuse.
            if (fuse >= 0) { return; }
            fuse = 0.5f;
            // The telegraph radius of 2.6 matches the blast radius, and its 0.5 s matches the
            // fuse.
            Telegraph.Circle(Pos, 2.6f, 0.5f, new Color(1f, 0.88f, 0.35f, 0.45f));
            Sfx.PlayAt("telegraph", Pos, 0.4f, 0.08f);
        }

        public override bool Damage(Hit h)
        {
            if (Ghosts.Is(h.source)) { return false; }   // ghost sources pass through
            if (dead) { return false; }
            // Any non-ghost hit, of any amount, pops the bulb with damage straight away, even
            // mid-flight at its current position.
            hp = 0; dead = true; Burst(true);
            return true;
        }

        void Burst(bool hurt)
        {
            var c = Pos;
            Fx.Burst(c + Vector3.up * 0.5f, Art.Hex("ffe070"), 26, 7f, 0.12f, 0.6f, 1);
            Fx.Glow(c + Vector3.up * 0.5f, Art.Hex("cdb8ff"), 10, 1.4f, 1, 0.12f, 0.8f);
            ImpactFlash.Spawn(c + Vector3.up * 0.6f, Art.Hex("ffe070"), 1.4f, 0.12f, true);
            Sfx.PlayAt("boom", c, 0.5f, 0.08f);
            if (hurt)
            {
                // Base damage is 1.1× the owner's dmg, or 600 once the owner no longer exists.
                float dmg = owner ? owner.dmg * 1.1f : 600;
                // Iterates a snapshot so that the loop is unaffected if Unit.All changes while
                // damage is applied.
                foreach (var u in new List<Unit>(Unit.All))
                {
                    if (!u || u.dead || u == this || u.isProp) { continue; }
                    if ((u.Pos - c).sqrMagnitude > 2.6f * 2.6f) { continue; }
                    // Player-team units take the base damage with poison and a 35% slow for 1.5 s.
                    // Enemies take base·2.5 plus 6% of their max HP, credited to the player, e.g.
                    // base 1000 against 10000 max HP deals 3100.
                    if (u.team == Team.Player) { u.Damage(new Hit { amount = dmg, source = owner, dir = u.Pos - c, knock = 5, element = Element.Poison, slow = 0.35f, slowDur = 1.5f }); }
                    else if (u is Enemy) { u.Damage(new Hit { amount = dmg * 2.5f + u.maxHp * 0.06f, source = Player.I, dir = u.Pos - c, knock = 4, element = Element.Poison, sfx = "" }); }   // and it DOES hurt its own kind
                }
            }
            Destroy(gameObject);
        }
    }

    /// <summary>Amber spike — a short-lived burst of amber teeth out of the ground.</summary>
    public class AmberSpike : MonoBehaviour
    {
        /// <summary>
        /// Seconds since spawn; the spike lives for 2 s.
        /// </summary>
        float t;
        Transform model;

        public static void Spawn(Vector3 p)
        {
            var go = new GameObject("AmberSpike");
            // Pinned to ground height 0 whatever the spawn y.
            go.transform.position = new Vector3(p.x, 0, p.z);
            var s = go.AddComponent<AmberSpike>();
            var b = new MeshBuilder(); b.Sub(3);
            int count = 3;
            for (int i = 0; i < count; i++)                      // three teeth — one big, two smaller
            {
                Vector3 c = new Vector3(Random.Range(-0.5f, 0.5f), 0, Random.Range(-0.5f, 0.5f));
                // The first tooth is scaled 1.3× (1.56–2.86 tall) and the others 0.8× (0.96–1.76).
                float h = Random.Range(1.2f, 2.2f) * (i == 0 ? 1.3f : 0.8f);
                Quaternion tilt = Quaternion.Euler(Random.Range(-18f, 18f), Random.value * 360, Random.Range(-18f, 18f));
                // The apex follows the tooth's tilted up axis, so leaning teeth stay straight
                // cones.
                Vector3 apex = c + tilt * Vector3.up * h;
                for (int j = 0; j < 5; j++)                      // five-sided base
                {
                    float a0 = j * 72f * Mathf.Deg2Rad, a1 = (j + 1) * 72f * Mathf.Deg2Rad;
                    const float baseR = 0.32f;
                    Vector3 b0 = c + tilt * new Vector3(Mathf.Cos(a0) * baseR, 0, Mathf.Sin(a0) * baseR);
                    Vector3 b1 = c + tilt * new Vector3(Mathf.Cos(a1) * baseR, 0, Mathf.Sin(a1) * baseR);
                    // facet shade by sky angle
                    float sky = Vector3.Dot((Vector3.Cross(apex - b0, b1 - b0)).normalized, new Vector3(-0.45f, 0.75f, -0.5f).normalized);
                    float sh = sky * 0.5f + 0.5f;
                    // sh maps that to 0–1 and buckets it into four submeshes, from dark to pale,
                    // e.g. sky 0.2 → sh 0.6 → submesh 2.
                    b.Sub(sh < 0.3f ? 0 : sh < 0.55f ? 1 : sh < 0.78f ? 2 : 3);
                    b.Tri(b0, apex, b1);
                }
            }
            s.model = Art.Owns(Art.MeshObject("spike", b.Build("amberSpike"),
                new[] { Art.UnlitMat("white", new Color(0.62f, 0.26f, 0.03f, 0.85f), true),
                        Art.UnlitMat("white", new Color(0.86f, 0.44f, 0.06f, 0.85f), true),
                        Art.UnlitMat("white", new Color(1f, 0.66f, 0.16f, 0.8f), true),
                        Art.UnlitMat("white", new Color(1f, 0.86f, 0.5f, 0.8f), true) }, go.transform, Vector3.zero)).transform;   // warm amber, pale golden tops — no gray
            // Starts flattened so Update can snap it up.
            s.model.localScale = new Vector3(1, 0.01f, 1);
            Fx.Burst(p + Vector3.up * 0.5f, Art.Hex("ffb040"), 10, 5f, 0.12f, 0.5f, 0.6f);   // small — it's a spike, not a cloud
        }

        void Update()
        {
            t += Time.deltaTime;
            float grow = Mathf.Clamp01(t / 0.12f);               // SNAP up
            float shrink = Mathf.Clamp01((t - 1.6f) / 0.4f);     // sink away over the last 0.4s
            // Height overshoots by up to 15% midway through the 0.12 s grow and ends at 1. It then
            // scales down to 1% between 1.6 s and 2 s.
            if (model) { model.localScale = new Vector3(1, Mathf.Max(0.01f, grow * (1 + Mathf.Sin(grow * Mathf.PI) * 0.15f) * (1 - shrink)), 1); }
            // Removal at 2 s coincides with the end of the shrink.
            if (t > 2) { Destroy(gameObject); }
        }
    }

    /// <summary>Hound Golem build ring — a ring of amber segments lighting up as the build progresses,
    /// the ring slowly turning, sparks glowing around it. Removed when the golem dies.</summary>
    public class BuildRingFx : MonoBehaviour
    {
        /// <summary>
        /// Build progress is expected in 0 to 1 and is clamped before use.
        /// </summary>
        public float progress;
        Enemy golem;
        Transform[] segs;
        /// <summary>
        /// Two shared materials that are swapped per segment rather than recoloured.
        /// </summary>
        Material on, off;

        public static BuildRingFx Create(Enemy g)
        {
            var go = new GameObject("BuildRing");
            // Positioned once at the golem's ground point; the ring does not follow it afterwards.
            go.transform.position = new Vector3(g.Pos.x, 0.06f, g.Pos.z);
            var r = go.AddComponent<BuildRingFx>();
            r.golem = g;
            r.on = Art.UnlitMat("white", new Color(0.95f, 0.6f, 0.16f), true, true);
            r.off = Art.UnlitMat("white", new Color(0.4f, 0.25f, 0.1f, 0.4f), true);
            r.segs = new Transform[24];
            var sb = new MeshBuilder();
            sb.Quad(new Vector3(-0.22f, 0, -0.1f), new Vector3(-0.22f, 0, 0.1f), new Vector3(0.22f, 0, 0.1f), new Vector3(0.22f, 0, -0.1f));
            // A single quad mesh shared by all 24 segment objects on a circle of radius 2.8.
            var seg = sb.Build("buildSeg");
            for (int i = 0; i < 24; i++)
            {
                float a = (i / 24f) * Mathf.PI * 2;
                var t = Art.MeshObject("seg", seg, r.off, go.transform, new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a)) * 2.8f).transform;
                // Turns each segment tangent to the circle.
                t.localRotation = Quaternion.Euler(0, a * Mathf.Rad2Deg + 90, 0);
                r.segs[i] = t;
            }
            return r;
        }

        void Update()
        {
            if (!golem || golem.dead) { Destroy(gameObject); return; }
            // lit = floor(progress·24), e.g. 0.5 lights segments 0–11 and segment 12 pulses as the
            // frontier; at progress 1 no index equals 24, so none pulses.
            int lit = Mathf.FloorToInt(Mathf.Clamp01(progress) * segs.Length);
            for (int i = 0; i < segs.Length; i++)
            {
                var r = segs[i].GetComponent<MeshRenderer>();
                var want = i < lit ? on : off;
                // Material is assigned only on change.
                if (r.sharedMaterial != want) { r.sharedMaterial = want; }
                segs[i].localScale = Vector3.one * (i == lit ? 1.3f + Mathf.Sin(Time.time * 12) * 0.2f : 1);
            }
            transform.Rotate(0, Time.deltaTime * 10, 0);
            // About 30% of frames spawn a spark at a random point on the ring, so the spark rate
            // scales with frame rate.
            if (Random.value < 0.3f) { Fx.Glow(transform.position + Quaternion.Euler(0, Random.value * 360, 0) * Vector3.forward * 2.8f, Art.Hex("ffb040"), 1, 0.1f, 0.8f, 0.07f, 0.6f); }
        }
    }

    /// <summary>Hornet's territory ring — a hexagonal fence on the ground. It BREATHES and drifts
    /// with the Hornet's hunt centre. It dies with the Hornet.</summary>
    public class HexTerritoryFx : MonoBehaviour
    {
        /// <summary>
        /// Target position set by other code; the fence eases toward it rather than jumping.
        /// </summary>
        public Vector3 centre;
        Enemy hornet;
        Material mat;
        /// <summary>
        /// The last breath value written to the material; -1 forces a write on the first frame.
        /// </summary>
        float shown = -1;

        public static HexTerritoryFx Create(Enemy h)
        {
            var go = new GameObject("HornetTerritory");
            var f = go.AddComponent<HexTerritoryFx>();
            f.hornet = h;
            // A private material copy, so the breathing colour affects only this fence; OnDestroy
            // releases it.
            f.mat = new Material(Art.UnlitMat("white", new Color(0.45f, 0.34f, 0.09f), true, true)) { name = "hexTerritory" };   // dim gold — reads as a SUBTLE fence, not an alert
            var b = new MeshBuilder();
            // Radius r defaults to 9, and w is the half-width, so the band spans r ± 0.22.
            float r = LiveConfig.F("amber.territory", 9, 4, 20), w = 0.22f;   // balance knob — fence radius, 4-20u
            for (int i = 0; i < 6; i++)
            {
                float a0 = i * Mathf.PI / 3, a1 = (i + 1) * Mathf.PI / 3;
                var d0 = new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0));
                var d1 = new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1));
                // Each quad spans the band between two neighbouring hex corners.
                b.Quad(d0 * (r - w), d0 * (r + w), d1 * (r + w), d1 * (r - w));            // one segment per chord
                var mid = (d0 + d1) * 0.5f;                                                 // + a tick at each flat — hexagonal, the combs' geometry
                // mid has length cos 30° ≈ 0.866, so each 0.24-wide tick sits at the flat edge's
                // midpoint, e.g. r 9 puts it from 7.0 to 7.8 from the centre.
                b.Quad(mid * (r - 0.9f) + Vector3.Cross(Vector3.up, d1 - d0).normalized * 0.12f,
                       mid * (r - 0.9f) - Vector3.Cross(Vector3.up, d1 - d0).normalized * 0.12f,
                       mid * r - Vector3.Cross(Vector3.up, d1 - d0).normalized * 0.12f,
                       mid * r + Vector3.Cross(Vector3.up, d1 - d0).normalized * 0.12f);
            }
            Art.MeshObject("hex", b.Build("hexTerritory"), f.mat, go.transform, Vector3.up * 0.05f);
            return f;
        }

        void Update()
        {
            if (!hornet || hornet.dead) { Destroy(gameObject); return; }
            // Exponential smoothing, 1 - e^(-2·dt), is frame-rate independent at about 3.3% per
            // frame at 60 fps; the object is created at the world origin and drifts from there.
            transform.position = Vector3.Lerp(transform.position, centre, 1 - Mathf.Exp(-Time.deltaTime * 2));   // drifts WITH the hunt
            transform.Rotate(0, Time.deltaTime * 4, 0);
            // Brightness oscillates between 0.2 and 0.4 with a period of about 3.9 s.
            float breath = 0.3f + Mathf.Sin(Time.time * 1.6f) * 0.1f;       // slow breath — readable, never 60 flashes/s
            // The colour is written only when it moves by more than 0.01, which avoids a material
            // property write every frame.
            if (Mathf.Abs(breath - shown) > 0.01f) { shown = breath; mat.SetColor("_BaseColor", new Color(breath, 0.75f * breath, 0.2f * breath, 1)); }
        }

        /// <summary>
        /// Destroys the instanced material made in Create, which destroying the GameObject does not
        /// remove.
        /// </summary>
        void OnDestroy() { if (mat) { Destroy(mat); } }
    }
}
