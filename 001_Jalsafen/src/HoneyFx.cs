/*
 * Drives the honey-themed visuals and one honey hazard. Most behaviours animate in Update: they
 * scroll texture offsets, spawn particles from Fx, or ease meshes toward computed targets. Several
 * skip their work when the player is far away. HoneyFallFx and BeeFormation build their meshes in
 * Build and Init, which must run before Update has anything to animate. HoneyPuddle and
 * CaramelPatch share static meshes and reuse deactivated objects through static queues, and
 * CaramelPatch also keeps a static list it scans to merge nearby patches. HoneyVat is a one-hit
 * Unit whose burst spills honey and damages nearby Player-team units, with a stronger fire
 * variant, then refills on a timer.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Jalsafen
{
    /// <summary>Scrolls the honey material's texture so the flow reads as moving.</summary>
    public class HoneyFlowFx : MonoBehaviour
    {
        /// <summary>
        /// Assigned from outside; Update does nothing until it is set.
        /// </summary>
        public Material mat;
        float v;
        void Update()
        {
            if (!mat) return;
            // The offset falls 0.16 per second and accumulates without wrapping.
            v -= Time.deltaTime * 0.16f;
            mat.mainTextureOffset = new Vector2(0, v);
            // Shaders that expose _BaseMap get the same offset there as well, so both texture slot
            // conventions scroll.
            if (mat.HasProperty("_BaseMap")) mat.SetTextureOffset("_BaseMap", new Vector2(0, v));
        }
    }

    /// <summary>Amber worlds boost the honey glow as night falls (WorldGen.SetAmberGlow).</summary>
    public class AmberWorldFx : MonoBehaviour
    {
        /// <summary>
        /// Starts at -1, so on the first frame a darkness of 0 still differs by 1 and pushes a glow
        /// value.
        /// </summary>
        float shown = -1;
        void Update()
        {
            float dk = DayNight.I ? DayNight.I.Darkness : 0;
            // Changes under 0.02 are ignored, so SetAmberGlow is not called every frame.
            if (Mathf.Abs(dk - shown) < 0.02f) return;
            shown = dk;
            // Darkness 0 gives a glow of 1, and darkness 1 gives 2.3.
            WorldGen.SetAmberGlow(1f + dk * 1.3f);
        }
    }

    /// <summary>Poured honey rolling down a surface: a curving, widening ribbon of honey flowing by UV, bowing out
    /// near the lip, with a glow, bubbles and ripples where it lands.</summary>
    public class HoneyFallFx : MonoBehaviour
    {
        Material mat;
        Vector3 land;
        Vector3 top;
        /// <summary>
        /// v is the scroll offset; t times the landing ripple.
        /// </summary>
        float v, t;
        /// <summary>
        /// Builds a double-sided ribbon of ten segments from world point from to world point to,
        /// bowed against the horizontal direction dir.
        /// </summary>
        public void Build(Vector3 from, Vector3 to, Vector3 dir)
        {
            top = from;
            land = to;
            // new Material copies the shared material, so scrolling this fall's offset leaves
            // other users of that material alone.
            mat = new Material(Art.UnlitMat("honeyfall", Color.white, true, false, false)) { name = "honeyFall" };
            var mb = new MeshBuilder();
            // dir needs a horizontal component; a vertical dir gives a zero cross product and
            // collapses the ribbon's width.
            Vector3 side = Vector3.Cross(Vector3.up, dir).normalized;
            const int SEG = 10;
            float arcLen = 0;
            Vector3 prev = from;
            float hw0 = 0.35f;
            for (int i = 1; i <= SEG; i++)
            {
                float f = i / (float)SEG;
                Vector3 p = Vector3.Lerp(from, to, f);
                // The ribbon bows back against dir and returns to the line at the end: at f = 0.5
                // it sits sin(π/4)·0.6·0.5 ≈ 0.21 units back.
                p += -dir * Mathf.Sin(f * Mathf.PI * 0.5f) * 0.6f * (1 - f);
                // Height eases in: at f = 0.5 the blend is 0.075 + 0.35 = 0.425, and at f = 1 it
                // reaches to.y + 0.05.
                p.y = Mathf.Lerp(from.y, to.y + 0.05f, f * f * 0.3f + f * 0.7f);
                float hw = Mathf.Lerp(0.35f, 0.55f, f);
                // V advances half the segment length, so the texture repeats once every 2 world
                // units along the arc.
                float l = (p - prev).magnitude * 0.5f;
                // The second quad repeats the first with reversed winding, so the ribbon shows
                // from both sides.
                mb.QuadUV(prev - side * hw0, p - side * hw, p + side * hw, prev + side * hw0,
                    new Vector2(0, arcLen), new Vector2(0, arcLen + l), new Vector2(1, arcLen + l), new Vector2(1, arcLen));
                mb.QuadUV(prev + side * hw0, p + side * hw, p - side * hw, prev - side * hw0,
                    new Vector2(1, arcLen), new Vector2(1, arcLen + l), new Vector2(0, arcLen + l), new Vector2(0, arcLen));
                prev = p;
                hw0 = hw;
                arcLen += l;
            }
            // The vertices are world positions, so the ribbon object is placed at the world origin
            // to line them up.
            Art.MeshObject("honeyFallRibbon", mb.Build("honeyFall"), mat, transform, Vector3.zero).transform.position = Vector3.zero;
        }
        void Update()
        {
            Player p = Player.I;
            // Skipped when the player is more than 50 units from the landing point; with no player
            // it always runs.
            if (p && (p.Pos - land).sqrMagnitude > 50 * 50) return;
            v += Time.deltaTime * 1.4f;
            t += Time.deltaTime;
            if (mat)
            {
                mat.mainTextureOffset = new Vector2(0, v);
                if (mat.HasProperty("_BaseMap")) mat.SetTextureOffset("_BaseMap", new Vector2(0, v));
            }
            // This is a per-frame chance, so the rate follows the frame rate: at 60 fps about 21
            // bursts per second.
            if (Random.value < 0.35f) Fx.Burst(land + Vector3.up * 0.15f, Art.Hex("f6b13a"), 1, 2.2f, 0.09f, 0.45f, 1.2f);
            if (Random.value < 0.08f) Fx.Glow(land + new Vector3(Random.Range(-1.2f, 1.2f), 0.1f, Random.Range(-1.2f, 1.2f)),
                Art.Hex("ffd27a"), 1, 0.1f, 0.25f, 0.07f, 1.1f);
            // A ripple ring fires about every 1.6 seconds.
            if (t > 1.6f) { t = 0; Fx.Ring(land + Vector3.up * 0.06f, Art.Hex("ffc060"), 2.2f, 10, 1.6f, false, 0.12f); }
        }
    }

    /// <summary>A swarm of mesh bees with fluttering wings: towers get bees orbiting the core, otherwise they fly in a V.</summary>
    public class BeeFormation : MonoBehaviour
    {
        readonly List<Transform> bees = new List<Transform>();
        /// <summary>
        /// Holds two wings per bee, added mirrored first; Update relies on that parity.
        /// </summary>
        readonly List<Transform> wings = new List<Transform>();
        Vector3 centre;
        float radius, height, t, speed;
        bool orbit;
        /// <summary>
        /// The body mesh and materials are shared by every formation and built on the first Init.
        /// </summary>
        static Mesh body;
        static Material[] mats;
        /// <summary>
        /// Bees start at random spots in a 2r square at height h; tower selects orbit mode.
        /// </summary>
        public void Init(Vector3 c, float r, float h, int count, bool tower)
        {
            centre = c; radius = r; height = h;
            orbit = tower;
            speed = tower ? 0.55f : Random.Range(0.18f, 0.28f);
            // A random phase keeps separate swarms out of step.
            t = Random.value * 10;
            if (!body)
            {
                var mb = new MeshBuilder().Tex(16);
                mb.Sub(0); mb.Blob(new Vector3(0, 0, -0.08f), new Vector3(0.22f, 0.20f, 0.3f), 9401, 0.05f);
                mb.Sub(1); for (int s = 0; s < 2; s++) mb.Box(new Vector3(0, 0, -0.06f - s * 0.16f), new Vector3(0.46f, 0.41f, 0.06f));
                mb.Box(new Vector3(0, 0, 0.2f), new Vector3(0.24f, 0.22f, 0.20f));
                body = mb.Build("bee");
                mats = new[] { Art.Mat("fur", Art.Hex("f2bc3a"), new Color(0.2f, 0.12f, 0.02f), 0.05f), Art.Mat("white", Art.Hex("2a1a0e"), null, 0.05f),
                    Art.UnlitMat("white", new Color(1, 0.98f, 0.92f, 0.5f), true, false, false) };
            }
            // The wing mesh is rebuilt on every Init and is not shared.
            Mesh wingMesh;
            {
                var mb = new MeshBuilder();
                mb.Box(new Vector3(0.2f, 0, 0), new Vector3(0.4f, 0.01f, 0.18f));
                wingMesh = mb.Build("beeWing");
            }
            for (int i = 0; i < count; i++)
            {
                // The body uses the first two materials; the third, translucent one goes on the
                // wings.
                var bee = Art.MeshObject("bee", body, new[] { mats[0], mats[1] }, transform, Vector3.zero).transform;
                bee.position = c + new Vector3(Random.Range(-r, r), h, Random.Range(-r, r));
                bee.localScale = Vector3.one * (tower ? 0.9f : 1.25f);
                bees.Add(bee);
                for (int s = -1; s <= 1; s += 2)
                {
                    var w = Art.MeshObject("wing", wingMesh, mats[2], bee, Vector3.zero).transform;
                    w.localPosition = new Vector3(0, 0.18f, 0);
                    // An x scale of -1 mirrors the wing onto the other side of the bee.
                    w.localScale = new Vector3(s, 1, 1);
                    wings.Add(w);
                }
            }
        }
        void Update()
        {
            Player p = Player.I;
            // The formation freezes when the player is farther than radius + 55 from the centre.
            if (p && (p.Pos - centre).sqrMagnitude > (radius + 55) * (radius + 55)) return;
            t += Time.deltaTime * speed;
            // In orbit mode the lead point circles; otherwise z runs at 0.73× frequency and 0.8×
            // radius, tracing a looping path, and y bobs by 0.8.
            Vector3 mid = centre + new Vector3(Mathf.Cos(t) * radius, height + Mathf.Sin(t * 2.3f) * 0.8f,
                Mathf.Sin(t * (orbit ? 1f : 0.73f)) * radius * (orbit ? 1f : 0.8f));
            // the swarm's lead point and its heading; the others trail it in a V
            Vector3 headF = centre + new Vector3(Mathf.Cos(t + 0.05f) * radius, height,
                Mathf.Sin((t + 0.05f) * (orbit ? 1f : 0.73f)) * radius * (orbit ? 1f : 0.8f)) - mid;
            // The heading is flattened; if the look-ahead point coincides with mid, forward is
            // used.
            headF.y = 0; headF = headF.sqrMagnitude > 1e-4f ? headF.normalized : Vector3.forward;
            Vector3 side = Vector3.Cross(Vector3.up, headF);
            for (int i = 0; i < bees.Count; i++)
            {
                Vector3 dst;
                // Orbiting bees are spaced 1.25 radians apart; height uses (i·0.37)%1, so bee 1
                // flies at 0.622·height and bee 3 at 0.466·height.
                if (orbit)
                    dst = centre + new Vector3(Mathf.Cos(t + i * 1.25f) * radius, height * (0.4f + 0.6f * ((i * 0.37f) % 1)) + Mathf.Sin(Time.time * 3 + i) * 0.25f,
                        Mathf.Sin(t + i * 1.25f) * radius);
                else
                {
                    // V slots: bee 0 leads; bees 1 and 2 form row 1 on either side; bees 3 and 4
                    // form row 2. Each row sits 1.5 back and 1.25·row to the side.
                    int row = (i + 1) / 2;
                    int file = i == 0 ? 0 : (i % 2 == 0 ? 1 : -1);
                    dst = mid - headF * row * 1.5f + side * file * row * 1.25f + Vector3.up * Mathf.Sin(Time.time * 2.6f + i * 1.7f) * 0.22f;
                }
                Transform bee = bees[i];
                // The gap is taken before moving, and its vertical part drives the pitch below.
                Vector3 delta = dst - bee.position;
                // The blend factor is capped at 1; at 60 fps each frame closes about 6.7% of the
                // gap.
                bee.position = Vector3.Lerp(bee.position, dst, Mathf.Min(1, Time.deltaTime * 4));
                // An orbiting bee faces along its circle's tangent, the derivative of (cos, sin).
                Vector3 heading = orbit ? new Vector3(-Mathf.Sin(t + i * 1.25f), 0, Mathf.Cos(t + i * 1.25f)) : headF;
                if (heading.sqrMagnitude > 0.001f) bee.rotation = Quaternion.LookRotation(heading) *
                    Quaternion.Euler(Mathf.Clamp(delta.y * 20, -20, 20), 0, 0);
            }
            // ±35° at sin(60t), about 9.5 flaps per second.
            float flap = Mathf.Sin(Time.time * 60) * 35;
            // Even (mirrored) wings get +flap+15 and odd wings the negation, so each pair beats
            // symmetrically.
            for (int i = 0; i < wings.Count; i++)
                wings[i].localRotation = Quaternion.Euler(0, 0, (i % 2 == 0 ? flap : -flap) + (i % 2 == 0 ? 15 : -15));
        }
    }

    /// <summary>Sweet glints: honey tiles around the player occasionally twinkle.</summary>
    public class HoneyGlints : MonoBehaviour
    {
        float t;
        void Update()
        {
            Player p = Player.I;
            if (!p) return;
            t -= Time.deltaTime;
            // Runs every 0.08 s and tries three random points ±18 units across and from 12 behind
            // to 16 ahead of the player.
            if (t > 0) return;
            t = 0.08f;
            for (int i = 0; i < 3; i++)
            {
                Vector3 at = p.Pos + new Vector3(Random.Range(-18f, 18), 0, Random.Range(-12f, 16f));
                if (!WorldGen.HoneyUnder(at)) continue;
                // 70% of glints are pale gold; the rest are white.
                Fx.Glow(at + Vector3.up * 0.06f, Random.value < 0.7f ? Art.Hex("fff0c0") : Color.white, 1, 0.02f, 0, 0.07f, 0.5f);
            }
        }
    }

    /// <summary>A pooled honey puddle: it spreads out, then shrinks away and goes back to the pool.</summary>
    public class HoneyPuddle : MonoBehaviour
    {
        /// <summary>
        /// Holds deactivated puddles for reuse; a puddle joins it when its life runs out.
        /// </summary>
        static readonly Queue<HoneyPuddle> pool = new Queue<HoneyPuddle>();
        static Mesh disc;
        float r, life, age;
        public static void Spawn(Vector3 p, float r, float life)
        {
            // Dequeues until a usable entry turns up; destroyed objects test false and are
            // dropped.
            HoneyPuddle puddle = null;
            while (pool.Count > 0 && !puddle) puddle = pool.Dequeue();
            if (!puddle)
            {
                if (!disc)
                {
                    var mb = new MeshBuilder().Tex(64);
                    mb.Prism(Vector3.zero, 1, 0.96f, 0.05f, 12, 0, true);
                    disc = mb.Build("honeyPuddle");
                }
                puddle = Art.MeshObject("honeyPuddle", disc, WorldGen.HoneyMaterial, WorldGen.DynRoot, p).AddComponent<HoneyPuddle>();
            }
            puddle.gameObject.SetActive(true);
            // Height is fixed just above the ground, and p.y is ignored.
            puddle.transform.position = new Vector3(p.x, 0.015f, p.z);
            puddle.transform.rotation = Quaternion.Euler(0, Random.value * 360, 0);
            puddle.r = r; puddle.life = life; puddle.age = 0;
            puddle.transform.localScale = new Vector3(0.1f, 1, 0.1f);
        }
        void Update()
        {
            age += Time.deltaTime;
            // s reaches 1 over 0.35 s; g falls from 1 to 0 over the last 0.8 s. With r = 2 and
            // life = 3, size is 2 at 0.35 s, 1.2 at 2.6 s and 0.4 at 3 s, when the puddle is
            // pooled.
            float s = Mathf.Clamp01(age / 0.35f), g = Mathf.Clamp01((life - age) / 0.8f);
            float d = r * Mathf.SmoothStep(0, 1, s) * Mathf.Lerp(0.2f, 1, g);
            transform.localScale = new Vector3(d, 1, d);
            // The object is disabled before it is enqueued, so it stops updating and is queued
            // once per life.
            if (age >= life) { gameObject.SetActive(false); pool.Enqueue(this); }
        }
    }

    /// <summary>Honey Vat: a one-hit honey cauldron; bursting it spills a sticky pool that slows the pack, fire turns it
    /// into a burning blast, and the vat refills after a minute.</summary>
    public class HoneyVat : Unit
    {
        Transform model;
        float refillT;
        bool empty;
        public static HoneyVat Spawn(Vector3 p)
        {
            var go = new GameObject("HoneyVat");
            go.transform.SetParent(WorldGen.DynRoot, false);
            go.transform.position = p;
            var v = go.AddComponent<HoneyVat>();
            // As a 1-hp enemy prop, any hit that reaches Damage bursts it.
            v.team = Team.Enemy; v.isProp = true;
            v.maxHp = v.hp = 1; v.radius = 0.85f; v.height = 1.5f; v.displayName = "Honey Vat";
            var vis = new GameObject("Visual").transform;
            vis.SetParent(go.transform, false);
            v.visual = vis;
            v.model = new GameObject("vat").transform;
            v.model.SetParent(vis, false);
            var mb = new MeshBuilder().Tex(64);
            // Submesh index picks from the material array below: 0 wax, 1 wood, 2 honey.
            mb.Sub(0);
            mb.Prism(Vector3.zero, 0.62f, 0.78f, 0.7f, 6, Mathf.PI / 6, true);
            mb.Prism(new Vector3(0, 0.7f, 0), 0.78f, 0.66f, 0.55f, 6, Mathf.PI / 6, true);
            mb.Sub(1);
            mb.Prism(new Vector3(0, 0.32f, 0), 0.74f, 0.74f, 0.10f, 6, Mathf.PI / 6, true);
            mb.Prism(new Vector3(0, 0.95f, 0), 0.76f, 0.75f, 0.10f, 6, Mathf.PI / 6, true);
            mb.Prism(new Vector3(0, 1.25f, 0), 0.70f, 0.72f, 0.08f, 6, Mathf.PI / 6, true);
            mb.Sub(2);
            mb.Prism(new Vector3(0, 1.24f, 0), 0.6f, 0.6f, 0.03f, 6, Mathf.PI / 6, true);
            mb.Box(new Vector3(0.45f, 0.9f, 0.42f), new Vector3(0.12f, 0.5f, 0.06f), Quaternion.Euler(0, -45, 0));
            Art.MeshObject("vat", mb.Build("honeyVat"), new[]
            {
                Art.Mat("wax", Art.Hex("e8c070"), null, 0.05f), Art.Mat("wood", Art.Hex("7a4a24"), null, 0.05f), WorldGen.HoneyMaterial
            }, v.model, Vector3.zero, true);
            World.AddCircle(p, 0.75f);
            v.CacheRenderers();
            return v;
        }
        /// <summary>
        /// Ghost sources, empty vats and dead vats are ignored; Damage returns true only when it
        /// bursts. A fire-element hit picks the fire variant.
        /// </summary>
        public override bool Damage(Hit h)
        {
            if (Ghosts.Is(h.source)) return false;
            if (empty || dead) return false;
            Burst(h.element == Element.Fire);
            return true;
        }
        void Burst(bool fire)
        {
            // Marks the vat empty for 60 s, so further hits are ignored until the refill.
            empty = true; refillT = 60;
            Vector3 c = Pos; c.y = 0;
            Player player = Player.I;
            // With no player, 100 stands in for weapon damage in every figure below.
            float wd = player ? player.WeaponDamage : 100;
            if (model) model.gameObject.SetActive(false);
            Fx.Burst(c + Vector3.up * 0.8f, Art.Hex("e8901c"), 30, 7, 0.14f, 0.7f, 1.2f);
            Fx.Burst(c + Vector3.up * 0.8f, Art.Hex("e8c070"), 16, 5, 0.12f, 0.5f, 0.6f);
            Sfx.PlayAt("squelch", c, 0.9f);
            Sfx.PlayAt("clank", c, 0.5f);
            if (fire)
            {
                ImpactFlash.Spawn(c + Vector3.up, Art.Hex("ffb040"), 3f, 0.25f);
                Fx.Fire(c + Vector3.up * 0.4f, 24, 2.4f, 2.4f);
                Fx.Ring(c + Vector3.up * 0.2f, Art.Hex("ff9a30"), 0.6f, 30, 8, true, 0.14f);
                /* The blast scales with the player's weapon damage. */
                Combat.Circle(c, 5f, Team.Player, u => u.Damage(new Hit { amount = wd * 4f, source = player, dir = u.Pos - c,
                    knock = 6f, element = Element.Fire, burnDps = wd * 0.5f, burnDur = 4f, sfx = "" }));
                WorldGen.SpillHoney(c, 4.2f, 12);
                WorldGen.Caramelize(c, 4.2f);
                // With wd = 100, the blast deals 400 plus a 50-per-second burn for 4 s, and the
                // ground field uses 60 over 6 s with radius 3.4.
                var fire2 = GroundField.Spawn(c, 3.4f, wd * 0.6f, 6f, Element.Fire, Team.Player, player, false, true);
                // Spawn may return nothing, so the reparent is guarded; it keeps the field's world
                // position.
                if (fire2) fire2.transform.SetParent(WorldGen.DynRoot, true);
                Sfx.PlayAt("boom", c, 0.8f);
                PixelCamera.Shake(0.25f);
                Hud.Float(c + Vector3.up * 2.4f, "BURNING HONEY!", Art.Hex("ffb040"), 1);
            }
            else
            {
                // The spill radius comes from the amber.vat LiveConfig key, read with 4.6, 1 and
                // 10; the slowing circle below stays at 4.6.
                WorldGen.SpillHoney(c, LiveConfig.F("amber.vat", 4.6f, 1f, 10f), 14);
                // With wd = 100, each unit in range takes 80 damage and a 0.4 slow for 3 s.
                Combat.Circle(c, 4.6f, Team.Player, u => u.Damage(new Hit { amount = wd * 0.8f, source = player, dir = u.Pos - c, slow = 0.4f, slowDur = 3, sfx = "squelch" }));
                Hud.Float(c + Vector3.up * 2.4f, "STICKY!", Art.Hex("f6c453"), 0.9f);
            }
            Hud.Tip("honeyvat", "Honey Vat", "Burst a honey vat where the pack stands: the pool holds them fast. Hit it with fire and it explodes in burning honey!", "f6c453");
        }
        void Update()
        {
            // The refill countdown runs only while the vat is empty.
            if (!empty) return;
            refillT -= Time.deltaTime;
            if (refillT > 0) return;
            // Damage never lowers hp, so the refilled vat bursts again on its next hit.
            empty = false;
            if (model)
            {
                model.gameObject.SetActive(true);
                Fx.Glow(Pos + Vector3.up, Art.Hex("ffd27a"), 8, 0.6f, 0.6f, 0.1f, 0.6f);
            }
        }
    }

    /// <summary>Caramelized honey: a glossy, steaming patch; a new one close to a live patch just extends that patch.</summary>
    public class CaramelPatch : MonoBehaviour
    {
        static readonly Queue<CaramelPatch> pool = new Queue<CaramelPatch>();
        /// <summary>
        /// Every patch ever created stays here, pooled ones included; the merge scan checks
        /// activeSelf to skip them.
        /// </summary>
        static readonly List<CaramelPatch> live = new List<CaramelPatch>();
        static Mesh disc;
        static Material mat;
        float r, life, age;
        public static void Spawn(Vector3 p, float r, float life)
        {
            // The first active patch within 1.2 units absorbs the spawn: its age is capped at 0.35
            // and its life is raised to cover the new life. With age 5 and life 6, a new life of 8
            // gives age 0.35 and life 8.35, so 8 s remain. The new radius and effects are dropped.
            foreach (var l in live)
                if ((bool)l && l.gameObject.activeSelf && (l.transform.position - p).sqrMagnitude < 1.2f * 1.2f)
                {
                    l.age = Mathf.Min(l.age, 0.35f);
                    l.life = Mathf.Max(l.life, life + l.age);
                    return;
                }
            // Same dequeue as the puddle pool; destroyed entries are skipped.
            CaramelPatch c = null;
            while (pool.Count > 0 && !c) c = pool.Dequeue();
            if (!c)
            {
                if (!disc)
                {
                    var mb = new MeshBuilder().Tex(64);
                    mb.Prism(Vector3.zero, 1, 0.94f, 0.06f, 10, 0, true);
                    disc = mb.Build("caramel");
                }
                // The lit material is copied once and given specular highlights and environment
                // reflections for a glossy look.
                if (!mat) mat = Glossy(new Material(Art.Mat("honey", Art.Hex("8a4410"), new Color(0.32f, 0.1f, 0.01f), 0.95f)) { name = "caramel" });
                c = Art.MeshObject("caramel", disc, mat, WorldGen.DynRoot, p).AddComponent<CaramelPatch>();
                // Only new patches are added; reused ones are already in the list.
                live.Add(c);
            }
            c.gameObject.SetActive(true);
            c.transform.position = new Vector3(p.x, 0.03f, p.z);
            c.transform.rotation = Quaternion.Euler(0, Random.value * 360, 0);
            c.r = r; c.life = life; c.age = 0;
            Fx.Steam(p + Vector3.up * 0.2f, 4, r * 0.6f);
            Fx.Glow(p + Vector3.up * 0.1f, Art.Hex("ffb040"), 4, r * 0.7f, 0.6f, 0.08f, 0.7f);
        }
        /// <summary>
        /// Turns the specular and reflection floats on and clears the matching off keywords, then
        /// returns the same material.
        /// </summary>
        static Material Glossy(Material m)
        {
            m.SetFloat("_SpecularHighlights", 1); m.DisableKeyword("_SPECULARHIGHLIGHTS_OFF");
            m.SetFloat("_EnvironmentReflections", 1); m.DisableKeyword("_ENVIRONMENTREFLECTIONS_OFF"); return m;
        }
        void Update()
        {
            age += Time.deltaTime;
            // The patch grows to full size in 0.2 s and shrinks to 60% over its final second.
            float s = Mathf.Clamp01(age / 0.2f), g = Mathf.Clamp01((life - age) / 1f);
            float d = r * s * Mathf.Lerp(0.6f, 1, g);
            transform.localScale = new Vector3(d, 1, d);
            // A 4% chance each frame of a small puff within 0.6 r of the centre.
            if (Random.value < 0.04f) Fx.Steam(transform.position + new Vector3(Random.Range(-r, r) * 0.6f, 0.2f, Random.Range(-r, r) * 0.6f), 1, 0.2f);
            if (age >= life) { gameObject.SetActive(false); pool.Enqueue(this); }
        }
    }

    internal static class CityVecExt
    {
        /// <summary>
        /// Returns the vector with each component replaced by its absolute value.
        /// </summary>
        public static Vector3 Abs(this Vector3 v)
        {
            return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
        }
    }
}
