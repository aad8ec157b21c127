/*
 * Spawns short-lived Ki visual effects as self-driving components: a glowing orb, a travelling
 * crescent wave, a jagged bolt, a rising crystal, and a ghost guardian with its fists. Every class
 * has a static Spawn that creates a GameObject, adds the component, fills its fields and builds
 * child pieces through the AwakenedFx helpers. From then on Update or LateUpdate advances a local
 * timer and animates scale, rotation or position each frame, and most of them destroy themselves
 * when their time, range or phase runs out. CrescentWave is the one with a gameplay effect: it
 * scans Unit.All every frame and invokes onHit once per hostile unit it touches.
 * SpiritGuardian.Punch spawns Fist instances, and the per-instance materials of the wave and bolt
 * are destroyed in OnDestroy, while the crystal and guardian materials are cached statically and
 * shared.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>A small sphere of Ki: a soft core with counter-spinning orbital
    /// bands of its own colour, lighter motes flickering off it.</summary>
    public class KiOrb : MonoBehaviour
    {
        /// <summary>
        /// Parallel per-band arrays: the loops index axes and spins with bands.Length, so all three
        /// must keep the same length.
        /// </summary>
        private readonly Transform[] bands = new Transform[4];
        private readonly Vector3[] axes = new Vector3[4];
        private readonly float[] spins = new float[4];
        private Transform coreT, glowT;
        /// <summary>
        /// Update eases size toward targetSize at 2.5 units per second, so setting targetSize from
        /// outside grows or shrinks the orb smoothly; for example 0.3 to 0.8 takes 0.2 s.
        /// </summary>
        public float size = 0.3f, targetSize = 0.3f;
        public Color ki = AwakenedFx.Ki;
        public bool spiral;
        /// <summary>Ride a mount so the whole orb moves as one with it.</summary>
        public Transform follow;
        /// <summary>
        /// Added to follow.position each frame; it is ignored while follow is unset.
        /// </summary>
        public Vector3 followOffset;
        /// <summary>
        /// Seconds of age before self-destruction; any value of zero or below (the default -1)
        /// keeps the orb until something else destroys it.
        /// </summary>
        public float life = -1f;
        private float t, motesT;

        /// <summary>The common form.</summary>
        public static KiOrb Spawn(Vector3 at, Color ki, float size, bool spiral)
        {
            var go = new GameObject(spiral ? "SpiralSphere" : "KiOrb");
            go.transform.position = at;
            var o = go.AddComponent<KiOrb>();
            o.ki = ki;
            o.size = o.targetSize = size;
            o.spiral = spiral;
            // Build reads ki and spiral for colours and spin rates, so it must run after they are
            // assigned.
            o.Build();
            return o;
        }

        private void Build()
        {
            // The core is tinted only 20% toward ki, so it reads near-white inside the plain-ki
            // glow shell, which Update scales larger so it surrounds the core.
            coreT = AwakenedFx.Piece("core", AwakenedFx.CoreUnit, AwakenedFx.Shell(Color.Lerp(Color.white, ki, 0.2f), 0.85f), transform, Vector3.zero).transform;
            glowT = AwakenedFx.Piece("glow", AwakenedFx.CoreUnit, AwakenedFx.Shell(ki, 0.32f), transform, Vector3.zero).transform;
            for (int i = 0; i < bands.Length; i++)
            {
                // Band 0 is lightened 35% toward white and the rest 10%, so one band stands out
                // from the others.
                bands[i] = AwakenedFx.Piece("band", AwakenedFx.RingUnit, AwakenedFx.Shell(Color.Lerp(ki, Color.white, i == 0 ? 0.35f : 0.1f), 0.5f), transform, Vector3.zero).transform;
                axes[i] = UnityEngine.Random.onUnitSphere;
                // The ring's up axis is turned onto its random axis, and Update later spins it
                // about that same axis.
                bands[i].localRotation = Quaternion.FromToRotation(Vector3.up, axes[i]);
                // Even bands spin positive and odd bands negative, faster for spirals; band 3 of a
                // plain orb gives -(300 + 270) = -570 degrees per second, band 0 of a spiral 720.
                spins[i] = (i % 2 == 0 ? 1f : -1f) * (spiral ? 720f + i * 180f : 300f + i * 90f);
            }
        }

        private void Update()
        {
            t += Time.deltaTime;
            if (follow) transform.position = follow.position + followOffset;
            // size moves by at most 2.5 per second, which keeps targetSize changes from popping.
            size = Mathf.MoveTowards(size, targetSize, Time.deltaTime * 2.5f);
            // A ±6% pulse on the core only; spirals breathe at 30 rad/s instead of 14.
            float breath = 1f + Mathf.Sin(t * (spiral ? 30f : 14f)) * 0.06f;
            coreT.localScale = Vector3.one * size * 0.62f * breath;
            glowT.localScale = Vector3.one * size * 1.05f;
            for (int i = 0; i < bands.Length; i++)
            {
                // Multiplying on the left applies the increment about the fixed parent-space axis,
                // which is the band's own normal after Build, so it keeps turning in its tilted
                // plane.
                bands[i].localRotation = Quaternion.AngleAxis(spins[i] * Time.deltaTime, axes[i]) * bands[i].localRotation;
                // Bands scale from 0.55 to 0.76 of size, so the four rings nest at slightly
                // different radii.
                bands[i].localScale = Vector3.one * size * (0.55f + i * 0.07f);
            }
            motesT -= Time.deltaTime;
            if (motesT <= 0f)
            {
                // The timer is reset rather than accumulated, so at most one mote appears per
                // frame even at low frame rates.
                motesT = spiral ? 0.02f : 0.04f;
                // Spiral motes stay close (1.3 × size) while plain orbs scatter them wider (3 ×
                // size).
                Vector3 off = UnityEngine.Random.onUnitSphere * size * (spiral ? 1.3f : 3f);
                Fx.Magic(transform.position + off, Color.Lerp(Color.white, ki, 0.6f), 1, 0.02f, 0f, 0.08f);
            }
            // Only a positive life ends the orb, measured against t from its first Update.
            if (life > 0f && t > life) Destroy(gameObject);
        }
    }

    /// <summary>A crescent crest of Ki: a swept disc-ring wave that travels
    /// forward fast, hits hostile units in its path and vanishes.</summary>
    public class CrescentWave : MonoBehaviour
    {
        public float speed = 30f;
        public float range = 9f;
        public float radius = 1.2f;
        /// <summary>
        /// Distance covered so far; it drives both the fade and the range cut-off.
        /// </summary>
        public float travelled;
        public Action<Unit> onHit;
        /// <summary>
        /// Spawn leaves team at its default value, so the caller must assign it before the first
        /// Update for Combat.Hostile to pick the intended targets.
        /// </summary>
        public Team team;
        /// <summary>
        /// Units already struck, so each unit is hit at most once per wave.
        /// </summary>
        private readonly HashSet<Unit> hit = new HashSet<Unit>();
        private Material m;
        private Transform body;
        private Color c;
        private float ghostT;
        private Vector3 start;

        public static CrescentWave Spawn(Vector3 from, Vector3 dir, Color c, float scale, float range, Action<Unit> onHit)
        {
            // The direction is flattened to the ground plane, and a near-zero vector falls back to
            // world forward so LookRotation and Normalize get a usable value.
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.001f) dir = Vector3.forward;
            dir.Normalize();
            var go = new GameObject("CrescentWave");
            // The wave root sits at y = 0; the visible body is raised 0.9 and set back by scale.
            go.transform.position = new Vector3(from.x, 0f, from.z);
            go.transform.rotation = Quaternion.LookRotation(dir);
            var w = go.AddComponent<CrescentWave>();
            w.c = c;
            w.range = range;
            // Only radius follows scale; speed stays at the 30 units per second field default.
            w.radius = 1.1f * scale;
            w.onHit = onHit;
            w.start = go.transform.position;
            w.m = AwakenedFx.Add(FxArt.Ready ? FxArt.Wave : null, c, 4f, 0.9f, 1.9f, 1.05f, 0.5f);
            // The body is a child of the root, so moving the root in Update carries the crescent
            // with it.
            w.body = AwakenedFx.Piece("crescent", AwakenedFx.CrescentUnit, w.m, go.transform, new Vector3(0, 0.9f, -1f * scale)).transform;
            w.body.localScale = new Vector3(1.3f, 1f, 1f) * scale;
            ImpactFlash.Spawn(go.transform.position + Vector3.up + dir * 0.6f, c, 1.2f, 0.1f, false);
            return w;
        }

        private void Update()
        {
            float step = speed * Time.deltaTime;
            transform.position += transform.forward * step;
            travelled += step;
            Vector3 p = transform.position;
            // The hit test is a flat XZ distance against radius + u.radius; with radius 1.1 and a
            // unit radius of 0.5, a unit is struck once its centre is within 1.6.
            for (int i = 0; i < Unit.All.Count; i++)
            {
                var u = Unit.All[i];
                if (!Combat.Hostile(team, u) || hit.Contains(u)) continue;
                Vector3 d = u.Pos - p;
                d.y = 0f;
                if (d.magnitude < radius + u.radius && hit.Add(u)) onHit?.Invoke(u);
            }
            ghostT -= Time.deltaTime;
            if (ghostT <= 0f)
            {
                // A trailing glow is emitted every 0.05 s, at most once per frame.
                ghostT = 0.05f;
                Fx.Glow(p + Vector3.up * 0.9f + UnityEngine.Random.insideUnitSphere * 0.4f, c, 1, 0.1f, 0.2f, 0.12f, 0.25f);
            }
            float k = travelled / range;
            // _Age stays 0 until 60% of the range, then ramps to 1 at the end; at 7.2 of 9 units,
            // k is 0.8 and age is 0.5.
            if (FxArt.Ready) m.SetFloat("_Age", Mathf.Clamp01((k - 0.6f) / 0.4f));
            // The wave ends on a blocked cell or at full range; a ground cut is drawn only if it
            // moved more than one unit, centred halfway along its path.
            if (World.Blocked(p, 0.2f) || travelled >= range)
            {
                Vector3 d = p - start;
                d.y = 0f;
                if (d.magnitude > 1f) GroundMark.Cut(start + d * 0.5f, d, d.magnitude, 0.35f, c, 1.6f);
                ImpactFlash.Spawn(p + Vector3.up, c, 1f, 0.1f, false);
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// The material was made for this wave alone, so it is released with it.
        /// </summary>
        private void OnDestroy() { if (m) Destroy(m); }
    }

    /// <summary>A searing zigzag strike / forked ki bolt: jagged plasma core
    /// floating in a rim-lit conduit.</summary>
    public class KiBolt : MonoBehaviour
    {
        private Vector3 a, b;
        /// <summary>
        /// jag scales the midpoint offsets against bolt length; recut counts down to the next
        /// reshaping.
        /// </summary>
        private float width, life, t, jag, recut;
        private bool darkCore;
        private Mesh mesh;
        private Material rimM, coreM;
        private Color rimC, coreC;
        private MeshFilter rimF, coreF;

        public static KiBolt Spawn(Vector3 from, Vector3 to, Color rim, Color core, bool darkCore, float width, float life, float jag = 0.35f)
        {
            var go = new GameObject("KiBolt");
            var b = go.AddComponent<KiBolt>();
            b.a = from;
            b.b = to;
            b.width = width;
            b.life = life;
            b.jag = jag;
            b.darkCore = darkCore;
            b.rimC = rim;
            b.coreC = core;
            b.rimM = AwakenedFx.Add(FxArt.Ready ? FxArt.Line : null, rim, 4f, 0.5f, 1.7f, 1.05f, 0.4f);
            // A dark core gets the covering material, and Update never sets _Age on it.
            b.coreM = darkCore ? AwakenedFx.Cover(FxArt.Ready ? FxArt.Line : null, core, 3f, 0.3f)
                               : AwakenedFx.Add(FxArt.Ready ? FxArt.Line : null, core, 4f, 0.95f, 2f, 1.1f, 0.4f);
            b.mesh = new Mesh { name = "awBolt" };
            // Marked dynamic because Cut rewrites this mesh every 0.05 s.
            b.mesh.MarkDynamic();
            // rim conduit: the full-width jagged band in its own colour
            var rimChild = new GameObject("rim");
            rimChild.transform.SetParent(go.transform, false);
            b.rimF = rimChild.AddComponent<MeshFilter>();
            var rr = rimChild.AddComponent<MeshRenderer>();
            rr.sharedMaterial = b.rimM;
            b.rimF.sharedMesh = b.mesh;
            // thinner plasma core floating inside (a dark core uses a covering material)
            var coreChild = new GameObject("core");
            coreChild.transform.SetParent(go.transform, false);
            // Both children share one mesh; this squashes the core's copy to 45% height, so its
            // upright ribbon and vertical jitter are thinner than the rim's.
            coreChild.transform.localScale = new Vector3(1f, 0.45f, 1f);
            b.coreF = coreChild.AddComponent<MeshFilter>();
            var cr = coreChild.AddComponent<MeshRenderer>();
            cr.sharedMaterial = b.coreM;
            b.coreF.sharedMesh = b.mesh;
            foreach (var r in go.GetComponentsInChildren<MeshRenderer>())
            {
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
            b.Cut();
            return b;
        }

        private void Cut()
        {
            // jagged polyline: recursive midpoint offsets, re-seeded as the bolt ages
            var line = new List<Vector3> { a, b };
            // The amplitude starts at a quarter of jag × length and halves each pass; an 8-unit
            // bolt with jag 0.35 gives 0.7, 0.35, then 0.175.
            float amp = jag * Vector3.Distance(a, b) * 0.25f;
            // Each pass inserts one midpoint per segment: 2 points become 3, 5, then 9, so the
            // bolt is drawn as 8 segments.
            for (int pass = 0; pass < 3; pass++)
            {
                var next = new List<Vector3>();
                for (int i = 0; i < line.Count - 1; i++)
                {
                    next.Add(line[i]);
                    Vector3 mid = (line[i] + line[i + 1]) * 0.5f;
                    Vector3 d = (line[i + 1] - line[i]);
                    Vector3 side = Vector3.Cross(d.normalized, Vector3.up);
                    // Midpoints wander sideways in the horizontal plane by the full amplitude and
                    // vertically by 40% of it.
                    mid += side * UnityEngine.Random.Range(-amp, amp) + Vector3.up * UnityEngine.Random.Range(-amp, amp) * 0.4f;
                    next.Add(mid);
                }
                next.Add(line[line.Count - 1]);
                line = next;
                amp *= 0.5f;
            }
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            for (int i = 0; i < line.Count - 1; i++)
            {
                // Vertices are made local to the root, which Spawn leaves at the origin, so they
                // match the world endpoints there.
                Vector3 p0 = line[i] - transform.position;
                Vector3 p1 = line[i + 1] - transform.position;
                Vector3 d = p1 - p0;
                Vector3 side = Vector3.Cross(d.normalized, Vector3.up) * width * 0.5f;
                Vector3 up = Vector3.up * width * 0.5f;
                int bi = verts.Count;
                // Each segment becomes two crossing quads, one flat and one upright, so the bolt
                // has width seen from above or from the side.
                verts.Add(p0 - side); verts.Add(p0 + side); verts.Add(p1 + side); verts.Add(p1 - side);
                verts.Add(p0 - up); verts.Add(p0 + up); verts.Add(p1 + up); verts.Add(p1 - up);
                // u runs 0 to 1 along the whole bolt, so the line texture stretches over its
                // length.
                float u0 = (float)i / (line.Count - 1), u1 = (float)(i + 1) / (line.Count - 1);
                for (int s = 0; s < 2; s++) { uvs.Add(new Vector2(u0, 0f)); uvs.Add(new Vector2(u0, 1f)); uvs.Add(new Vector2(u1, 1f)); uvs.Add(new Vector2(u1, 0f)); }
                for (int s = 0; s < 2; s++)
                {
                    int o = bi + s * 4;
                    // Every quad is emitted in both windings so it shows from either side; 8
                    // segments give 64 triangles.
                    tris.Add(o + 0); tris.Add(o + 1); tris.Add(o + 2); tris.Add(o + 0); tris.Add(o + 2); tris.Add(o + 3);
                    tris.Add(o + 2); tris.Add(o + 1); tris.Add(o + 0); tris.Add(o + 3); tris.Add(o + 2); tris.Add(o + 0);
                }
            }
            mesh.Clear();
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
        }

        private void Update()
        {
            t += Time.deltaTime;
            recut -= Time.deltaTime;
            // Reshaping every 0.05 s makes the bolt flicker while keeping its endpoints fixed.
            if (recut <= 0f) { recut = 0.05f; Cut(); }
            if (FxArt.Ready)
            {
                // _Age only reaches 0.9 when the bolt ends.
                float age = Mathf.Clamp01(t / life);
                rimM.SetFloat("_Age", age * 0.9f);
                if (!darkCore) coreM.SetFloat("_Age", age * 0.9f);
            }
            if (t >= life) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            if (mesh) Destroy(mesh);
            if (rimM) Destroy(rimM);
            if (coreM) Destroy(coreM);
        }
    }

    /// <summary>A crystal that rises from the ground, stands a beat, then either
    /// sinks away or shatters into a sparkle of shards.</summary>
    public class RiftCrystal : MonoBehaviour
    {
        /// <summary>
        /// delay is the wait before rising, hold the time spent standing after the 0.24 s settle,
        /// and t the total age.
        /// </summary>
        public float height = 1.5f, delay, hold = 1f, t;
        public Color ki = AwakenedFx.Ki;
        public bool shatter;
        public Action onRise, onShatter;
        private Transform body, inner;
        private bool risen, broke;
        private float tilt;
        /// <summary>
        /// Built once and shared by every crystal, so it is never destroyed here.
        /// </summary>
        private static Material crystalLit;

        public static RiftCrystal Spawn(Vector3 at, float height, float delay, float hold, Color ki, bool shatter)
        {
            var go = new GameObject("RiftCrystal");
            go.transform.position = new Vector3(at.x, 0f, at.z);
            var c = go.AddComponent<RiftCrystal>();
            c.height = height;
            c.delay = delay;
            c.hold = hold;
            c.ki = ki;
            c.shatter = shatter;
            c.tilt = UnityEngine.Random.Range(-14f, 14f);
            // A random yaw plus up to 10 and 14 degrees of lean keeps clustered crystals from
            // looking identical.
            go.transform.rotation = Quaternion.Euler(UnityEngine.Random.Range(-10f, 10f), UnityEngine.Random.Range(0f, 360f), c.tilt);
            // a shared crystal material for the body, with a translucent inner
            // crystal in the ki colour
            if (!crystalLit)
                crystalLit = Art.Mat("white", Art.Hex("6c35d3"), Art.Hex("3b1a7a") * 0.9f, 0.05f);
            c.body = AwakenedFx.Piece("crystal", AwakenedFx.CrystalUnit, crystalLit, go.transform, Vector3.zero).transform;
            c.inner = AwakenedFx.Piece("glow", AwakenedFx.CrystalUnit, AwakenedFx.Shell(Color.Lerp(ki, Color.white, 0.25f), 0.38f), go.transform, Vector3.zero).transform;
            // Zero scale hides the crystal until its delay elapses.
            c.body.localScale = c.inner.localScale = Vector3.zero;
            return c;
        }

        private void Update()
        {
            t += Time.deltaTime;
            float p = t - delay;
            if (p < 0f) return;
            // The first frame past the delay fires the dust, crack and onRise exactly once.
            if (!risen)
            {
                risen = true;
                Fx.Dust(transform.position, 6, 3f, Game.CurrentMapDust);
                GroundMark.Crack(transform.position, 0.6f + height * 0.25f);
                onRise?.Invoke();
            }
            // Overshoot-and-settle: 0 to 1.25 in 0.08 s, back to 0.95 by 0.16 s, then to 1 at 0.24
            // s; at p = 0.12 the rise is 1.1.
            float rise = p < 0.08f ? Mathf.Lerp(0f, 1.25f, p / 0.08f) : p < 0.16f ? Mathf.Lerp(1.25f, 0.95f, (p - 0.08f) / 0.08f) : p < 0.24f ? Mathf.Lerp(0.95f, 1f, (p - 0.16f) / 0.08f) : 1f;
            // Width swells from 60% to full over the first 0.16 s.
            float width = Mathf.Lerp(0.6f, 1f, Mathf.Clamp01(p / 0.16f));
            float dyingT = p - 0.24f - hold;
            if (dyingT > 0f)
            {
                // A shattering crystal ends on its first dying frame, before any sinking.
                if (shatter && !broke)
                {
                    broke = true;
                    Vector3 at = transform.position + Vector3.up * height * 0.6f;
                    Fx.Burst(at, Color.Lerp(ki, Color.white, 0.3f), 10, 7f, 0.12f, 0.45f, 0.9f);
                    ImpactFlash.Spawn(at, ki, 0.9f, 0.08f, false);
                    Sfx.PlayAt("ice", transform.position, 0.35f, 0.08f);
                    onShatter?.Invoke();
                    Destroy(gameObject);
                    return;
                }
                // Otherwise it sinks over 0.3 s, height falling to zero and width to 60%, then is
                // destroyed.
                float f = Mathf.Clamp01(dyingT / 0.3f);
                rise *= 1f - f;
                width *= 1f - f * 0.4f;
                if (f >= 1f) { Destroy(gameObject); return; }
            }
            body.localScale = new Vector3(width, rise * height, width);
            inner.localScale = new Vector3(width * 0.82f, rise * height * 0.86f, width * 0.82f);
        }
    }

    /// <summary>A ghostly guardian that materialises at the fighter's side,
    /// follows him and throws strikes alongside him before fading. Visual only.</summary>
    public class SpiritGuardian : MonoBehaviour
    {
        public Player owner;
        public float life = 1.2f;
        public float t;
        public Color ki = AwakenedFx.Ki;
        private HumanoidRig rig;
        private int side = 1;
        /// <summary>
        /// Set only by Anchor here.
        /// </summary>
        public bool detached;
        private Vector3 standAt;
        private bool anchored;
        /// <summary>
        /// Materials cached per ki colour and shared by every guardian of that colour.
        /// </summary>
        private static readonly Dictionary<Color, Material> guardianShells = new Dictionary<Color, Material>();

        public static SpiritGuardian Spawn(Player owner, Color ki, float scale, float life)
        {
            var go = new GameObject("SpiritGuardian");
            var g = go.AddComponent<SpiritGuardian>();
            g.owner = owner;
            g.ki = ki;
            g.life = life;
            g.transform.position = owner ? owner.Pos : Vector3.zero;
            g.transform.rotation = owner ? owner.transform.rotation : Quaternion.identity;
            // Falls back to a plain reference style when there is no owner or kit; the overrides
            // below force a katana and no offhand either way.
            var st = owner && owner.kit != null ? owner.kit.Style : new HumanoidStyle { reference05 = true, scale = 1f };
            st.weapon = WeaponKind.Katana;
            st.offhand = OffhandKind.None;
            st.scale *= scale;
            g.rig = HumanoidRig.Build(go.transform, st);
            g.rig.idleStyle = 5; // katana guard
            // entirely ghostly: every part becomes the same transparent glowing shell
            var shell = GuardianShell(ki);
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                // Outline renderers are hidden instead of recoloured, so only the glowing shell
                // shows.
                if (r.gameObject.name == "outline") { r.enabled = false; continue; }
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++) mats[i] = shell;
                r.sharedMaterials = mats;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // The weapon object is switched off; the katana choice still reaches Build and the
            // guard pose.
            if (g.rig.weapon) g.rig.weapon.gameObject.SetActive(false);
            Fx.Glow(go.transform.position + Vector3.up, ki, 14, 0.6f, 1.6f, 0.12f, 1.2f);
            ImpactFlash.Spawn(go.transform.position + Vector3.up * 1.4f, ki, 1.4f, 0.14f, false);
            return g;
        }

        /// <summary>One translucent glowing shell material per ki colour.</summary>
        private static Material GuardianShell(Color ki)
        {
            // Without FxArt a new shell is made on every call and not cached.
            if (!FxArt.Ready) return AwakenedFx.Shell(ki, 0.2f);
            // The !m test rebuilds a cached material that has since been destroyed.
            if (!guardianShells.TryGetValue(ki, out var m) || !m)
            {
                // The colour is pulled 35% toward Deep, darkened to 62%, with alpha forced back to
                // 1.
                var c = Color.Lerp(ki, AwakenedFx.Deep, 0.35f) * 0.62f;
                c.a = 1f;
                m = FxArt.Shell(c, 0.14f, 2.4f, 1.15f, 0.55f);
                guardianShells[ki] = m;
            }
            return m;
        }

        /// <summary>Let the ghost stand on its own.</summary>
        public void Anchor(Vector3 at)
        {
            standAt = at;
            anchored = true;
            detached = true;
            transform.position = at;
        }

        private void LateUpdate()
        {
            t += Time.deltaTime;
            // An owner that was assigned but is now a destroyed Unity object makes the ghost
            // vanish; an owner that was never set does not.
            if (owner != null && !owner) { Vanish(); return; }
            // It lasts 0.4 s past life before vanishing.
            if (t > life + 0.4f) { Vanish(); return; }
            if (!anchored && owner)
            {
                // beside and slightly behind, riding along
                Vector3 back = -owner.transform.forward, side = owner.transform.right;
                Vector3 want = owner.Pos + back * 0.55f + side * 0.35f + Vector3.up * 0.25f;
                // Exponential smoothing that holds across frame rates: at 60 fps it closes about
                // 26% of the gap per frame.
                transform.position = Vector3.Lerp(transform.position, want, 1f - Mathf.Exp(-18f * Time.deltaTime));
                transform.rotation = owner.transform.rotation;
            }
            else if (anchored)
            {
                // An anchored ghost bobs ±0.06 around its stand point and no longer turns with the
                // owner.
                transform.position = standAt + Vector3.up * (0.25f + Mathf.Sin(t * 3f) * 0.06f);
            }
            // Glow motes are emitted on every third frame, so their rate follows frame rate.
            if (Time.frameCount % 3 == 0)
                Fx.Glow(transform.position + Vector3.up * UnityEngine.Random.Range(0.4f, 2f) + UnityEngine.Random.insideUnitSphere * 0.3f,
                        ki, 1, 0.05f, 0.7f, 0.08f, 0.4f);
        }

        public void Punch(Vector3 dir, float range, bool big)
        {
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.001f) dir = transform.forward;
            dir.Normalize();
            transform.rotation = Quaternion.LookRotation(dir);
            // side flips each punch, alternating both the jab arm and the fist's start offset.
            side = -side;
            if (rig)
            {
                if (big) rig.Play(Pose.Punch, 0.3f, 1f, 0.12f);
                else rig.Play(Pose.Jab, 0.085f, side);
            }
            Vector3 start = transform.position + Vector3.up * 1.25f;
            // The target varies by ±18 degrees of yaw, 45–100% of range, and a little height.
            Vector3 end = start + Quaternion.Euler(0, UnityEngine.Random.Range(-18f, 18f), 0) * dir * UnityEngine.Random.Range(range * 0.45f, range)
                          + Vector3.up * UnityEngine.Random.Range(-0.35f, 0.25f);
            // Big punches launch a fist 2.2 times larger that takes twice as long to land.
            Fist.Spawn(start + transform.right * side * 0.3f, end, ki, big ? 2.2f : 1f, big ? 0.16f : 0.08f);
        }

        public void Vanish()
        {
            Fx.Glow(transform.position + Vector3.up, ki, 10, 0.5f, 1.2f, 0.12f, 1.2f);
            Destroy(gameObject);
        }
    }

    /// <summary>A ghostly fist that darts from the guardian to its target point
    /// and pops into a small ki impact.</summary>
    public class Fist : MonoBehaviour
    {
        public static void Spawn(Vector3 from, Vector3 to, Color c, float scale, float life)
        {
            var go = new GameObject("GuardianFist");
            var f = go.AddComponent<Fist>();
            f.a = from;
            f.b = to;
            f.life = life;
            f.scale = scale;
            f.c = c;
            go.transform.position = from;
            Vector3 d = to - from;
            if (d.sqrMagnitude > 0.0001f) go.transform.rotation = Quaternion.LookRotation(d);
            f.fist = AwakenedFx.Piece("fist", AwakenedFx.CoreUnit, AwakenedFx.Shell(Color.Lerp(c, Color.white, 0.3f) * 0.85f, 0.55f), go.transform, Vector3.zero).transform;
            f.fist.localScale = Vector3.one * 0.3f * scale;
            // smear trailing the strike
            f.smear = AwakenedFx.Piece("smear", AwakenedFx.TubeUnit, AwakenedFx.Shell(c * 0.8f, 0.22f), go.transform, Vector3.zero).transform;
        }

        private Vector3 a, b;
        private float life, t, scale;
        private Transform fist, smear;
        private Color c;

        private void Update()
        {
            t += Time.deltaTime;
            // k is clamped to 1, so the fist stops exactly on b on its last frame.
            float k = Mathf.Clamp01(t / life);
            // quick-out, slow-in approach
            Vector3 p = Vector3.Lerp(a, b, 1f - (1f - k) * (1f - k));
            transform.position = p;
            float span = Vector3.Distance(a, p);
            // The root faces b, so local -z stretches the smear back toward the start by the
            // distance covered.
            smear.localPosition = new Vector3(0f, 0f, -span);
            // The 0.05 floor keeps the smear's depth scale above zero on the first frame.
            smear.localScale = new Vector3(0.26f * scale, 0.26f * scale, Mathf.Max(0.05f, span));
            if (t >= life)
            {
                ImpactFlash.Spawn(b, c, 0.45f * scale, 0.07f, false);
                // Only big punches (scale 2.2) add the ground ring and spark burst.
                if (scale > 1.5f)
                {
                    RingWave.Spawn(new Vector3(b.x, 0.05f, b.z), c, 2.2f, 0.25f, 0.2f, 0.3f);
                    Fx.Burst(b, Color.Lerp(c, Color.white, 0.4f), 10, 9f, 0.12f, 0.35f, 0.4f);
                }
                Destroy(gameObject);
            }
        }
    }
}
