using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Jalsafen {

// A pooled burst of small chips for breakable props, plus ground grit, clippings and flakes. Chips wear the source prop's own
// materials where there is one, otherwise a tinted white material. Kinematic - no rigidbodies - and all parented under one root object.
public class Debris : MonoBehaviour {
    // A chunk (cube), a long thin splinter (plank), a triangular sliver (shard), or a thin drifting flake (flake).
    public enum Shape { Chunk, Plank, Shard, Flake }

    class Chip {
        public Transform t;
        public MeshFilter f;
        public MeshRenderer r;
        public bool on, rest, flutter;
        public Vector3 v, axis, size;
        public Quaternion restRot;
        public float spin, age, life, ground, grav, drag, seed;
        public int bounces;
    }
    /// <summary>
    /// Spawn never checks whether a slot is busy: past 200 live chips the oldest active chip is
    /// overwritten mid-flight.
    /// </summary>
    const int Max = 200;            // hard cap - oldest are reused when the pool wraps
    static Chip[] pool;
    static int next;
    static Debris I;
    static Mesh cube, shard;
    static Material tintMat;                 // chips without a prop material take a tint on this one
    static MaterialPropertyBlock mpb;
    // Scratch so a shatter doesn't allocate per chip.
    static readonly List<Material> mats = new List<Material>(8);
    static readonly List<Renderer> rends = new List<Renderer>(16);
    static readonly Dictionary<Color32, Material> tints = new Dictionary<Color32, Material>();

    static void Init() {
        // Lazily builds the root, meshes and all 200 inactive chips on first use; the root
        // survives scene loads.
        if (I) return;
        I = new GameObject("Debris").AddComponent<Debris>();
        DontDestroyOnLoad(I.gameObject);
        MeshBuilder cb = new MeshBuilder().Tex(16);
        cb.Box(Vector3.zero, Vector3.one);
        cube = cb.Build("debrisCube");
        MeshBuilder sh = new MeshBuilder().Tex(16);
        // The prism is shifted down half a unit so its pivot sits mid-height, like the unit cube.
        sh.Prism(new Vector3(0f, -0.5f, 0f), 0.6f, 0.1f, 1f, 3, 0f, true);
        shard = sh.Build("debrisShard");
        tintMat = Art.Mat("white", Color.white, null, 0.05f);   // the white tile - the tint does the work
        mpb = new MaterialPropertyBlock();
        pool = new Chip[Max];
        for (int i = 0; i < Max; i++) {
            GameObject go = new GameObject("chip");
            go.transform.SetParent(I.transform, false);
            Chip c = new Chip { t = go.transform, f = go.AddComponent<MeshFilter>(), r = go.AddComponent<MeshRenderer>() };
            c.r.receiveShadows = true;
            go.SetActive(false);
            pool[i] = c;
        }
    }

    public static void Clear() {
        if (pool == null) return;
        // Chips stay pooled and the write index is kept; only visibility and the live flag reset.
        for (int i = 0; i < pool.Length; i++) { pool[i].on = false; pool[i].t.gameObject.SetActive(false); }
    }

    static bool Near(Vector3 p) {
        Player pl = Player.I;
        if (!pl) return false;
        Vector3 d = p - pl.Pos; d.y = 0f;
        // 1156 = 34 squared; compared on the ground plane only, so height never rules a burst out.
        return d.sqrMagnitude < 1156f;             // 34u around the player
    }

    static Material Tinted(Color tint) {
        // Quantise each channel to steps of 8 so near-identical tints share one material.
        Color32 key = tint; key.r &= 248; key.g &= 248; key.b &= 248; key.a = 255;
        // The extra truthiness check catches a cached material that was destroyed.
        if (tints.TryGetValue(key, out Material m) && m) return m;
        // Caps distinct tint materials at 96; past that the caller falls back to a property block.
        if (tints.Count >= 96) return null;        // the caller's mpb path tints the SHARED material instead
        // Copies the shared white material, so the tint is baked per copy.
        m = new Material(tintMat) { name = "debrisTint" };
        m.SetColor("_BaseColor", key);
        tints[key] = m; return m;
    }

    public static void Spawn(Vector3 pos, Vector3 vel, Vector3 size, Shape shape, Material mat, Color tint,
                             float life, float ground, bool shadows = false) {
        Init();
        Chip c = pool[next]; next = (next + 1) % Max;
        // Only Shard uses the prism; Plank, Chunk and Flake are all the cube scaled by size.
        c.f.sharedMesh = shape == Shape.Shard ? shard : cube;
        // A prop material clears any property block left on this reused renderer.
        if (mat) { c.r.sharedMaterial = mat; c.r.SetPropertyBlock(null); }
        else {
            Material tm = Tinted(tint);
            if (tm) { c.r.sharedMaterial = tm; c.r.SetPropertyBlock(null); }
            else { c.r.sharedMaterial = tintMat; tint.a = 1f; mpb.SetColor("_BaseColor", tint); c.r.SetPropertyBlock(mpb); }  // keyed materials full - fall back
        }
        c.r.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
        c.size = size; c.t.localScale = size;
        c.t.SetPositionAndRotation(pos, Random.rotationUniform);
        // Flakes spin at 60 %, e.g. 900 °/s becomes 540 °/s.
        c.v = vel; c.axis = Random.onUnitSphere; c.spin = Random.Range(360f, 900f) * (shape == Shape.Flake ? 0.6f : 1f);
        c.age = 0f; c.life = life; c.ground = ground;
        c.bounces = 0; c.rest = false; c.seed = Random.value * 10f;
        c.flutter = shape == Shape.Flake;
        // A flake drifts - low gravity with a steep drag.
        c.grav = c.flutter ? 6f : 30f; c.drag = c.flutter ? 2.4f : 0.15f;
        // Random yaw at rest; shards also tip 90° so they lie flat.
        c.restRot = Quaternion.Euler(0f, Random.value * 360f, 0f) * (shape == Shape.Shard ? Quaternion.Euler(90f, 0f, 0f) : Quaternion.identity);
        // Every field above is reset, because the pooled chip may still hold a previous burst's
        // state.
        c.on = true; c.t.gameObject.SetActive(true);
    }

    // Burst out of `root` around `center`. `root` supplies the materials and the piece bounds; a no-op if the root is gone or the player is far.
    public static void Shatter(Transform root, Vector3 center, float ground, int count, float power, Vector3 push) {
        if (!root || !Near(center)) return;
        rends.Clear(); mats.Clear();
        root.GetComponentsInChildren(false, rends);
        // Starts as a 0.3-unit box at center so a root with no bounds still yields a spread.
        Bounds b = new Bounds(center, Vector3.one * 0.3f);
        foreach (Renderer r in rends) {
            if (!(r is MeshRenderer) || !r.enabled || r.gameObject.name == "outline") continue;   // the outline is a rim halo, not the object
            // Disabled renderers and the outline halo are left out of both bounds and materials.
            b.Encapsulate(r.bounds);
            foreach (Material m in r.sharedMaterials) if (m && m != Art.Outline && !mats.Contains(m)) mats.Add(m);
        }
        // No usable material means no burst; chips here always wear a prop material.
        if (mats.Count == 0) return;
        // Average edge length clamped to 0.3..2, e.g. a 1×2×3 prop gives scale 2.
        float scale = Mathf.Clamp((b.size.x + b.size.y + b.size.z) / 3f, 0.3f, 2f);
        push.y = 0f;
        for (int i = 0; i < count; i++) {
            // Each material gets at least one piece, then they are picked at random.
            Material m = mats[i < mats.Count ? i : Random.Range(0, mats.Count)];
            // Wood gives planks; ice, plaster, rock and metal mostly shards; anything else chunks.
            string mn = m.name;
            // Matching is by material name substring and case-sensitive, so "Wood" would not
            // count.
            bool plank = mn.Contains("wood");
            bool sliver = mn.Contains("ice") || mn.Contains("plaster") || mn.Contains("rock") || mn.Contains("metal");
            Shape shape = plank ? Shape.Plank : sliver && Random.value < 0.6f ? Shape.Shard : Shape.Chunk;
            float bit = Random.Range(0.13f, 0.24f) * scale;
            Vector3 size = shape == Shape.Shard ? new Vector3(bit * 0.7f, bit * Random.Range(1.1f, 1.8f), bit * 0.7f)
                         : shape == Shape.Plank ? new Vector3(bit * 0.45f, bit * 0.3f, bit * Random.Range(1.4f, 2.4f))
                         : Vector3.one * (bit * Random.Range(0.7f, 1.1f));
            // Start height skips the bottom 0.1 of the bounds so chips don't begin at floor level.
            Vector3 from = new Vector3(Random.Range(b.min.x, b.max.x), Random.Range(b.min.y + 0.1f, b.max.y), Random.Range(b.min.z, b.max.z));
            Vector3 radial = from - center; radial.y = 0f;
            // A start almost on the centre axis gets a random direction, flattened and normalised
            // below.
            if (radial.sqrMagnitude < 0.01f) radial = Random.insideUnitSphere;
            radial.y = 0f; radial.Normalize();
            // Upward speed scales with the square root of power, so doubling power gives about
            // 1.41× lift.
            Vector3 vel = radial * Random.Range(2.2f, 5.5f) * power + push * Random.Range(0.4f, 1f) + Vector3.up * Random.Range(4f, 8.5f) * Mathf.Sqrt(power);
            Spawn(from, vel, size, shape, m, Color.white, Random.Range(2.6f, 3.6f), ground, i < 6);   // the first few pieces cast a shadow
        }
    }

    // Grit with no prop at all, tinted by the ground's dust colour - good for a footstep or a landing.
    public static void Pebbles(Vector3 at, int count, float power, Color? tint = null) {
        if (!Near(at)) return;
        Color dust = tint ?? Game.CurrentMapDust;
        for (int i = 0; i < count; i++) {
            float k = Random.Range(0.5f, 0.85f);
            // Each pebble is 50-85 % as bright as the dust colour, so grit reads darker than the
            // ground.
            Color col = new Color(dust.r * k, dust.g * k, dust.b * k, 1f);
            Vector3 dir = Random.insideUnitSphere; dir.y = 0f;
            // A zero-length flattened vector can't be normalised, so forward stands in.
            if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
            dir.Normalize();
            // Size grows with power from 0.8× at power 0.5 or below to 1.3× at 1.5 or above.
            float bit = Random.Range(0.07f, 0.16f) * Mathf.Lerp(0.8f, 1.3f, Mathf.Clamp01(power - 0.5f));
            Vector3 vel = dir * Random.Range(1.5f, 4.5f) * power + Vector3.up * Random.Range(4f, 9f) * Mathf.Sqrt(power);
            Spawn(at + dir * Random.Range(0.1f, 0.5f) + Vector3.up * 0.08f, vel,
                  new Vector3(bit, bit * Random.Range(0.6f, 1f), bit * Random.Range(0.8f, 1.2f)),
                  Random.value < 0.3f ? Shape.Shard : Shape.Chunk, null, col, Random.Range(1.4f, 2.4f), at.y);
        }
    }

    // Thin flakes in colours picked from `palette`, thrown up and drifting down.
    public static void Clippings(Vector3 at, float radius, IList<Color> palette, int count, Vector3 push, float lift = 1f) {
        // An empty palette would make the random index fail, so it returns before spawning.
        if (palette == null || palette.Count == 0 || !Near(at)) return;
        push.y = 0f;
        for (int i = 0; i < count; i++) {
            Vector3 o = Random.insideUnitSphere * radius; o.y = 0f;
            Color c = palette[Random.Range(0, palette.Count)];
            float m = Random.Range(0.06f, 0.11f);
            // When o is nearly zero its normalized value is zero, and the flake gets no outward
            // push.
            Vector3 vel = push * Random.Range(0.3f, 1f) + o.normalized * Random.Range(0.5f, 2f) + Vector3.up * Random.Range(2.5f, 5.5f) * lift;
            Spawn(at + o + Vector3.up * Random.Range(0.1f, 0.4f), vel,
                  new Vector3(m * 1.8f, 0.02f, m * 0.6f), Shape.Flake, null, c, Random.Range(1.3f, 2.1f), at.y);
        }
    }

    // Flakes wearing the materials of `go`'s mesh renderers.
    public static void Flakes(GameObject go, Vector3 at, int count, Vector3 push) {
        if (!go || !Near(at)) return;
        rends.Clear(); mats.Clear();
        go.GetComponentsInChildren(false, rends);
        foreach (Renderer r in rends) {
            // Unlike Shatter, disabled renderers still contribute materials here.
            if (!(r is MeshRenderer) || r.gameObject.name == "outline") continue;
            foreach (Material m in r.sharedMaterials) if (m && m != Art.Outline && !mats.Contains(m)) mats.Add(m);
        }
        if (mats.Count == 0) return;
        push.y = 0f;
        for (int i = 0; i < count; i++) {
            Vector3 o = Random.insideUnitSphere * 0.25f; o.y = 0f;
            float s = Random.Range(0.06f, 0.1f);
            Vector3 vel = push * Random.Range(0.3f, 1f) + o.normalized * Random.Range(0.4f, 1.6f) + Vector3.up * Random.Range(2.5f, 5f);
            Spawn(at + o + Vector3.up * 0.25f, vel, new Vector3(s * 1.7f, 0.025f, s * 0.7f), Shape.Flake,
                  mats[Random.Range(0, mats.Count)], Color.white, Random.Range(1.3f, 2f), at.y);
        }
    }
    void Update() {
        if (pool == null) return;
        // A paused game with zero delta freezes chips instead of ageing them.
        float dt = Time.deltaTime; if (dt <= 0f) return;
        float now = Time.time;
        for (int i = 0; i < Max; i++) {
            Chip c = pool[i]; if (!c.on) continue;
            // Expiry is checked before movement, so a chip never moves on its final frame.
            c.age += dt; if (c.age >= c.life) { c.on = false; c.t.gameObject.SetActive(false); continue; }
            Transform t = c.t;
            if (!c.rest) {
                c.v.y -= c.grav * dt;
                // A flake wanders sideways as it falls, and falls slowly.
                if (c.flutter) {
                    c.v.x += Mathf.Sin(now * 7f + c.seed) * 6f * dt;
                    c.v.z += Mathf.Cos(now * 5.3f + c.seed) * 6f * dt;
                    // Flakes fall no faster than 1.6 u/s.
                    if (c.v.y < -1.6f) c.v.y = -1.6f;
                }
                // Damping is capped at 90 % per frame, so a long frame can't reverse velocity.
                c.v *= 1f - Mathf.Min(0.9f, c.drag * dt);
                Vector3 next = t.position + c.v * dt;
                t.rotation = Quaternion.AngleAxis(c.spin * dt, c.axis) * t.rotation;
                // The chip's centre sits half its height above ground, so it rests on the surface.
                float floor = c.ground + c.size.y * 0.5f;     // rests FLUSH on the floor, not inside it
                if (next.y <= floor) {
                    next.y = floor;
                    // A chunk bounces up to three times, then stays where it lands.
                    if (!c.flutter && c.v.y < -3f && c.bounces < 3) { c.v.y = -c.v.y * 0.35f; c.v.x *= 0.55f; c.v.z *= 0.55f; c.spin *= 0.5f; c.bounces++; }
                    else { c.rest = true; c.v = Vector3.zero; }
                }
                t.position = next;
            } else {
                // Resting chips only turn to their rest pose, at up to 720 °/s.
                t.rotation = Quaternion.RotateTowards(t.rotation, c.restRot, 720f * dt);
            }
            float ttl = c.life - c.age;
            // In the last 0.6 s, scale steps 1 → 2/3 → 1/3, e.g. 0.3 s left gives ceil(1.5)/3 =
            // 2/3.
            if (ttl < 0.6f) t.localScale = c.size * (Mathf.Ceil(ttl / 0.6f * 3f) / 3f);   // shrink out in three steps
        }
    }
}
}
