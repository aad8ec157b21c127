/*
 * Builds enemy visuals and hazards. A creature rig tries to build a LodeKit body and falls back to
 * primitive blocks, then moves one root pivot each frame from values the base class supplies. A
 * glass wall unit grows upward, pushes a walking player back out of its slab, breaks when the
 * player dashes into it, and expires after nine seconds. A shard field damages units every half
 * second, and a chain of beads is drawn between two enemies until either one dies.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    // ---- Visual: generic lode creature rig, with a blockout fallback ----
    public class LodeGenericRig : CreatureRig
    {
        public static LodeGenericRig Build(Transform parent, EnemyKind kind, float defRadius, float defHeight,
                                           float scale, int variant)
        {
            var go = new GameObject("LodeGenericRig");
            go.transform.SetParent(parent, false);
            var rig = go.AddComponent<LodeGenericRig>();
            // Scaled sizes have floors, so defHeight 0.3 at scale 1 gives h 0.4, not 0.3, and
            // defRadius 0.1 gives r 0.2.
            rig.s = scale; rig.h = Mathf.Max(0.4f, defHeight * scale); rig.r = Mathf.Max(0.2f, defRadius * scale);
            // side sets which way the death pose rolls, and phase offsets the idle timing so rigs
            // built in the same frame do not bob in step.
            rig.side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            rig.phase = UnityEngine.Random.value * 6.2832f;
            rig.root = Pivot(go.transform, Vector3.zero, "root");
            LodeBody body = null;
            // An exception from LodeKit.Build is logged and handled like a missing body, so the
            // blockout below runs and the enemy still gets a visual.
            try { body = LodeKit.Build(rig.root, (int)kind, scale, variant); }
            catch (Exception e) { Debug.LogException(e); body = null; }
            rig.body = body;
            // The fallback also runs when a body is returned but its root object no longer exists.
            if (body == null || !body.root) Blockout(rig.root, kind, rig.r, rig.h, variant);
            return rig;
        }

        public LodeBody body;
        float h = 1f, r = 0.5f, side = 1f, phase;

        /// <summary>
        /// Returns three colors for each family, and any family without a case gets the default
        /// set.
        /// </summary>
        static void Palette(LodeFamily f, out Color body, out Color dark, out Color glow)
        {
            switch (f)
            {
                case LodeFamily.Moorings: body = Art.Hex("5d6676"); dark = Art.Hex("2e333b"); glow = Art.Hex("ffb440"); break;
                case LodeFamily.Filing: body = Art.Hex("4c485e"); dark = Art.Hex("22252e"); glow = Art.Hex("b26eff"); break;
                case LodeFamily.Coil: body = Art.Hex("4fb08c"); dark = Art.Hex("c87a3a"); glow = Art.Hex("b8a8ff"); break;
                case LodeFamily.Aurora: body = Art.Hex("d8e4f4"); dark = Art.Hex("3a4458"); glow = Art.Hex("8ab8ff"); break;
                case LodeFamily.City: body = Art.Hex("efe3c8"); dark = Art.Hex("16142a"); glow = Art.Hex("b26eff"); break;
                case LodeFamily.Wreck: body = Art.Hex("4a7a7a"); dark = Art.Hex("2f5a5e"); glow = Art.Hex("7fd8ff"); break;
                case LodeFamily.Monolith: body = Art.Hex("efe3c8"); dark = Art.Hex("c8b89a"); glow = Art.Hex("b26eff"); break;
                default: body = Art.Hex("6a6680"); dark = Art.Hex("2a2836"); glow = Art.Hex("e8f0ff"); break;
            }
        }

        static void Blockout(Transform root, EnemyKind kind, float r, float h, int variant)
        {
            Palette(Enemy.FamilyOf(kind), out Color bodyC, out Color darkC, out Color glowC);
            // Variant 4 blends the body color halfway toward purple and replaces the glow color.
            if (variant == 4) { bodyC = Color.Lerp(bodyC, Art.Hex("6a3a8a"), 0.5f); glowC = Art.Hex("c07aff"); }
            var m = Art.Mat("metal", bodyC, null, 0.05f);
            var d = Art.Mat("metal", darkC, null, 0.05f);
            var g = LodeKit.Glow(glowC, 1.6f);
            var core = LodeKit.Glow(Art.Hex("e8f0ff"), 1.8f);
            // A shape counts as flat when its height is under 1.3 radii: r 0.5 and h 0.6 gives 0.6
            // < 0.65. The main block then deepens to 2.2r, putting its front face at 1.1r, and the
            // core moves to 1.11r so it stays just in front of that face. Otherwise the face is at
            // 0.9r and the core sits at 0.91r.
            bool flat = h < r * 1.3f;
            P(root, new Vector3(0, h * 0.42f, 0), new Vector3(r * 1.8f, h * 0.62f, r * (flat ? 2.2f : 1.8f)), m);
            P(root, new Vector3(0, h * 0.84f, r * 0.35f), new Vector3(r * 1.1f, h * 0.3f, r), d);
            P(root, new Vector3(0, h * 0.86f, r * 0.86f), new Vector3(r * 0.8f, Mathf.Max(0.05f, h * 0.06f), 0.05f), g);
            P(root, new Vector3(0, h * 0.42f, r * (flat ? 1.11f : 0.91f)), Vector3.one * Mathf.Max(0.12f, r * 0.34f), core);
            // Variants 1 and 3 add a wide, thin gold plate at 0.74 of the height.
            if (variant == 1 || variant == 3)
                P(root, new Vector3(0, h * 0.74f, 0), new Vector3(r * 1.9f, Mathf.Max(0.05f, h * 0.05f), r * 1.9f), Art.Metal("gold", Art.Hex("e8b840")));
        }

        protected override void Animate(float dt)
        {
            if (!root) return;
            if (deadPose)
            {
                // The death pose eases in quadratically over 0.55 s. For example, deathT 0.275
                // gives p 0.25, which sinks the root by 0.03h and rolls it 20.5 degrees toward
                // side.
                float p = Mathf.Clamp01(deathT / 0.55f); p *= p;
                root.localPosition = new Vector3(0, -h * 0.12f * p, 0);
                root.localRotation = Quaternion.Euler(-10f * p, 0, 82f * p * side);
                root.localScale = Vector3.one;
                return;
            }
            float tt = t + phase;
            float a = Preparation, s = StrikeWeight;
            float bob = Mathf.Sin(tt * (2.4f + move * 7f)) * (0.02f + move * 0.03f) * h;
            // Moving and striking tip the root forward, while wind-up and flinch tip it back. With
            // move 1 and every other value 0, the lean is 7 degrees.
            float lean = move * 7f - a * 13f + s * 17f - flinch * 10f;
            float sway = Mathf.Sin(tt * 1.3f) * (1.5f + move * 2.5f);
            root.localPosition = new Vector3(0, bob, (s * 0.2f - a * 0.08f) * r);
            root.localRotation = Quaternion.Euler(lean, 0, sway);
            // The squash widens x and z by the same amount it shortens y, so flinch 1 gives a
            // scale of 1.07, 0.93, 1.07.
            float sq = flinch * 0.07f + a * 0.04f;
            root.localScale = new Vector3(1f + sq, 1f - sq, 1f + sq);
        }
    }

    // Glass wall summoned by an enemy: blocks the player, shatters when dashed through.
    public class GlassPane : Unit
    {
        public static GlassPane Spawn(Vector3 p, Vector3 facing, Enemy owner)
        {
            var go = new GameObject("GlassPane");
            go.transform.position = p; go.transform.rotation = Quaternion.LookRotation(facing);
            var gp = go.AddComponent<GlassPane>();
            gp.team = Team.Enemy; gp.isProp = true; gp.level = owner.level;
            // The wall's hit points are one tenth of the owner's maximum, and it takes the owner's
            // level.
            gp.maxHp = gp.hp = owner.maxHp * 0.1f;   // 10% of owner hp
            gp.radius = 0.75f; gp.height = 2.2f;
            gp.displayName = "Glass Wall";
            // The normal is flattened onto the ground plane, so the push against the player stays
            // horizontal even when facing tilts.
            gp.normal = Vector3.ProjectOnPlane(facing, Vector3.up).normalized;
            var model = new GameObject("Visual").transform; model.SetParent(go.transform, false);
            gp.visual = model;
            gp.model = new GameObject("pane").transform; gp.model.SetParent(model, false);
            var glass = Art.Mat("ice", Art.Hex("cfe8ff"), new Color(0.25f, 0.35f, 0.5f), 0.95f);
            var frame = Art.Metal("silver", Art.Hex("e6ecf6"));
            HumanoidRig.Part(gp.model, new Vector3(0, 1.1f, 0), new Vector3(1.36f, 2.2f, 0.1f), glass);
            HumanoidRig.Part(gp.model, new Vector3(0, 0.08f, 0), new Vector3(1.5f, 0.16f, 0.3f), frame);
            for (int i = 0; i < 3; i++)
                HumanoidRig.Part(gp.model,
                    new Vector3(UnityEngine.Random.Range(-0.5f, 0.5f), UnityEngine.Random.Range(0.5f, 1.9f), 0.06f),
                    new Vector3(0.03f, UnityEngine.Random.Range(0.3f, 0.7f), 0.02f),
                    Art.Mat("white", Color.white, new Color(0.8f, 0.9f, 1f), 0.05f), false).transform
                    .localRotation = Quaternion.Euler(0, 0, UnityEngine.Random.Range(-40f, 40f));
            // The pane starts almost flat, and Update grows its height scale.
            gp.model.localScale = new Vector3(1, 0.01f, 1);   // rises up
            gp.CacheRenderers();
            Fx.Burst(p + Vector3.up * 0.3f, Art.Hex("e8f4ff"), 8, 4f, 0.1f, 0.4f, 0.6f);
            return gp;
        }

        /// <summary>
        /// life counts down to expiry, and rise tracks growth progress from 0 to 1.
        /// </summary>
        float life = 9f, rise;
        Transform model;
        Vector3 normal;

        void Update()
        {
            float dt = Time.deltaTime;
            TickStatus(dt);
            if (dead) return;
            // rise reaches 1 after 0.25 s. The cubic ease plus the sine term overshoot during
            // growth, then settle at 1: at rise 0.5, e is 0.875 and the height scale is 0.875 ×
            // 1.12 = 0.98.
            rise = Mathf.Min(1f, rise + dt * 4f);
            float e = 1f - Mathf.Pow(1f - rise, 3f);
            if (model) model.localScale = new Vector3(1, Mathf.Max(0.01f, e * (1f + Mathf.Sin(rise * Mathf.PI) * 0.12f)), 1);
            // Scaling the chance by dt gives about 1.5 sparkles per second at any frame rate.
            if (UnityEngine.Random.value < dt * 1.5f)
                Fx.Glow(Pos + Vector3.up * UnityEngine.Random.Range(0.4f, 2f) +
                        transform.right * UnityEngine.Random.Range(-0.6f, 0.6f),
                        Color.white, 1, 0.05f, 0.1f, 0.08f, 0.3f);
            life -= dt;
            // On expiry the code sets hp and dead itself before calling Die, which destroys the
            // object.
            if (life <= 0f) { hp = 0f; dead = true; Die(null); return; }
            // The player is stopped at the pane's plane.
            var pl = Player.I;
            if (pl && !pl.dead)
            {
                Vector3 d = pl.Pos - Pos; d.y = 0;
                float along = Vector3.Dot(d, transform.right);
                float perp = Vector3.Dot(d, normal);
                // The overlap test works along the pane's own axes. The half-width is 0.68 and the
                // half-thickness is 0.05, and both are widened by the player's radius.
                if (Mathf.Abs(along) < 0.68f + pl.radius && Mathf.Abs(perp) < 0.05f + pl.radius)
                {
                    if (pl.IsDashing) // dashing through shatters the pane
                        Damage(new Hit { amount = hp + 1f, source = pl, sfx = "" });
                    else
                    {
                        // A player exactly on the plane counts as being on the front side. push
                        // moves the player to the face on their side: with radius 0.4 and perp
                        // 0.1, push is 0.45 − 0.1 = 0.35, so the player ends at perp 0.45 before
                        // World.Resolve adjusts the position.
                        float side = Mathf.Sign(perp == 0 ? 1 : perp);
                        float push = (0.05f + pl.radius) * side - perp;
                        pl.transform.position = World.Resolve(pl.Pos + normal * push, pl.radius);
                    }
                }
            }
        }

        /// <summary>
        /// Plays break effects and a sound, then destroys the whole object without calling the base
        /// Die.
        /// </summary>
        protected override void Die(Unit killer)
        {
            Fx.Burst(Pos + Vector3.up * 1.1f, Art.Hex("e8f4ff"), 26, 7f, 0.12f, 0.6f, 0.9f);
            Fx.Glow(Pos + Vector3.up * 1.1f, Art.Hex("bcd8f4"), 10, 0.8f, 1.4f, 0.1f, 0.6f);
            ImpactFlash.Spawn(Pos + Vector3.up * 1.1f, Color.white, 1.2f, 0.1f);
            Sfx.PlayAt("ice", Pos, 0.7f, 0.08f);
            Destroy(gameObject);
        }
    }

    // Shard field: damages, slows and bleeds units standing in it.
    public class GlassShards : MonoBehaviour
    {
        /// <summary>
        /// tick starts at 0, so the first Update applies damage immediately.
        /// </summary>
        float life, radius, dps, tick;
        Unit owner;
        readonly List<Transform> bits = new List<Transform>();

        public static void Spawn(Vector3 at, float r, float life, float dps, Unit owner)
        {
            var go = new GameObject("GlassShards");
            go.transform.position = at;
            var gs = go.AddComponent<GlassShards>();
            gs.life = life; gs.radius = r; gs.dps = dps; gs.owner = owner;
            var mat = Art.Mat("ice", Art.Hex("ffd8c8"), new Color(0.6f, 0.3f, 0.2f), 0.9f);
            // Scatters 16 cubes with their colliders removed inside a circle of radius r, all
            // sharing one material.
            for (int i = 0; i < 16; i++)
            {
                var b = UnityEngine.Random.insideUnitCircle * r;
                var s = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(s.GetComponent<Collider>());
                s.transform.SetParent(go.transform, false);
                s.transform.localPosition = new Vector3(b.x, 0.05f, b.y);
                s.transform.localScale = new Vector3(UnityEngine.Random.Range(0.06f, 0.14f),
                                                     UnityEngine.Random.Range(0.08f, 0.26f), UnityEngine.Random.Range(0.03f, 0.06f));
                s.transform.localRotation = Quaternion.Euler(UnityEngine.Random.Range(-30f, 30f), UnityEngine.Random.value * 360f, UnityEngine.Random.Range(-30f, 30f));
                s.GetComponent<Renderer>().sharedMaterial = mat;
                gs.bits.Add(s.transform);
            }
        }

        void Update()
        {
            float dt = Time.deltaTime;
            life -= dt; tick -= dt;
            // During the last 0.6 s, each shard shrinks by a factor of 1 − 4dt every frame.
            if (life < 0.6f) foreach (var b in bits) if (b) b.localScale *= 1f - dt * 4f;
            if (life <= 0f) { Destroy(gameObject); return; }
            if (tick > 0f) return;
            // Every 0.5 s, each unit in the circle takes half of dps, so direct damage adds up to
            // dps per second, on top of a slow and a bleed. The expression owner ? owner : null
            // passes a destroyed owner on as a real null.
            tick = 0.5f;
            Combat.Circle(transform.position, radius, Team.Enemy, u =>
            {
                u.Damage(new Hit { amount = dps * 0.5f, source = owner ? owner : null, isDot = true,
                                   unblockable = true, sfx = "", slow = 0.35f, slowDur = 0.7f,
                                   bleedDps = dps * 0.5f, bleedDur = 1.5f });
                Fx.Burst(u.Pos + Vector3.up * 0.3f, Art.Hex("ffd8c8"), 3, 2f, 0.06f, 0.3f, 0.6f);
            });
        }
    }

    // Twin-link tether between two enemies.
    public class TetherFx : MonoBehaviour
    {
        /// <summary>
        /// The two enemies are the tether's ends, and the per-instance material is released in
        /// OnDestroy.
        /// </summary>
        Enemy a, b;
        Transform[] beads;
        Material mat;

        public static TetherFx Create(Enemy a, Enemy b)
        {
            var go = new GameObject("TwinTether");
            var t = go.AddComponent<TetherFx>();
            t.a = a; t.b = b;
            t.mat = Art.NewGlowMat("white", new Color(1f, 0.92f, 0.8f, 0.6f));
            t.beads = new Transform[16];
            for (int i = 0; i < t.beads.Length; i++)
            {
                var s = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(s.GetComponent<Collider>());
                s.transform.SetParent(go.transform, false);
                var r = s.GetComponent<Renderer>(); r.sharedMaterial = t.mat; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                t.beads[i] = s.transform;
            }
            return t;
        }

        void LateUpdate()
        {
            // The tether destroys itself as soon as either end is missing or dead.
            if (!a || !b || a.dead || b.dead) { Destroy(gameObject); return; }
            var pa = a.Pos + Vector3.up * 1.25f; var pb = b.Pos + Vector3.up * 1.25f;
            bool taut = a.ChordTaut || b.ChordTaut;
            float len = (pb - pa).magnitude;
            // A slack tether sags by 12% of its length, clamped to between 0.2 and 1.4. A 5 m span
            // sags 0.6 and a 1 m span sags 0.2. When either end is taut the sag is zero and the
            // beads are twice as thick.
            float sag = taut ? 0 : Mathf.Clamp(len * 0.12f, 0.2f, 1.4f);
            float thick = taut ? 0.12f : 0.06f;
            for (int i = 0; i < beads.Length; i++)
            {
                // Beads sit at half steps, so none lands on an endpoint. The sine makes the sag
                // deepest at the middle bead.
                float u = (i + 0.5f) / beads.Length;
                var p = Vector3.Lerp(pa, pb, u) + Vector3.down * Mathf.Sin(u * Mathf.PI) * sag;
                p += Vector3.up * Mathf.Sin(Time.time * 3f + i * 0.7f) * (taut ? 0.02f : 0.06f);
                beads[i].position = p;
                beads[i].localScale = Vector3.one * thick * (1f + Mathf.Sin(Time.time * 9f + i) * 0.25f);
            }
            // The taut color has channels above 1 for a brighter glow, while the slack color's
            // alpha pulses between 0.35 and 0.55.
            if (mat) mat.SetColor("_BaseColor",
                taut ? new Color(1.6f, 1.3f, 1.4f, 0.95f) : new Color(1f, 0.92f, 0.8f, 0.45f + Mathf.Sin(Time.time * 2f) * 0.1f));
        }

        /// <summary>
        /// The material was created by Create for this tether alone, so it is destroyed together
        /// with the tether.
        /// </summary>
        void OnDestroy() { if (mat) Destroy(mat); }
    }

    /// <summary>
    /// Holds only public fields and has no behavior, and Serializable marks it for field-based
    /// serialization.
    /// </summary>
    [Serializable]
    internal sealed class PartyXpSignal32
    {
        public string t, op, n, sid, c, map, pxe;
        public int v, cid, eid, kind, level;
        public long at, serverNow;
    }
}
