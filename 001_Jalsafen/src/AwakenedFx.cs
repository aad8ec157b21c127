/*
 * Procedural meshes, materials and two self-running MonoBehaviours for glowing ki effects.
 * AwakenedFx lazily builds each unit mesh once and caches it in a static field, rebuilding only if
 * Unity has destroyed it; it also picks FxArt materials when FxArt.Ready and plain Art materials
 * otherwise. KiBeam stacks several scaled copies of the shared tube and helix meshes under one
 * root, then animates their scales through a swell, wobble and dissolve timeline before destroying
 * itself and its orb. ShockRing scales a shared torus outward and flattens it over a fixed
 * duration, then destroys itself. Unit meshes are shared, so callers scale or tint their instances
 * rather than editing a mesh.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
/// <summary>
/// Primitive builders behind the Awakened forms — kiai ring walls, sacred water fields,
/// dragon beams and the dharma-crafted automata. Geometry is assembled from helper
/// primitives so every limb can animate on its own.
/// </summary>
public static class AwakenedFx
{
    /// <summary>
    /// Shared palette, created once at type initialisation; KiBeam uses Ki as its default tint and
    /// mixes in Deep and Amber.
    /// </summary>
    public static readonly Color Ki     = Art.Hex("a46bff");
    public static readonly Color KiPale = Art.Hex("e6d8ff");
    public static readonly Color Ivory  = Art.Hex("f1e9d8");
    public static readonly Color Deep   = Art.Hex("3b1a7a");
    public static readonly Color Amber  = Art.Hex("f1b24a");
    public static readonly Color Red    = Art.Hex("ff3b4e");
    public static readonly Color Ink    = Art.Hex("120a18");
    public static readonly Color Spark  = Art.Hex("8ff3ff");

    // ---- Meshes (each built once and shared) -------------------------------

    static Mesh beamUnit, ringUnit, crescentUnit, fistUnit, crystalUnit, shardUnit, coreUnit, flameUnit, dummyPost, dummyHead, dummyArms;

    /// <summary>
    /// Dragon body for a spirit beam: a tapered profile (narrow start, full width in the middle,
    /// rounded off at the end), extruded along +Z. Half-width ~0.5 at full swell; scale by beam width.
    /// </summary>
    public static Mesh BeamUnit
    {
        get
        {
            // Unity's bool conversion treats a destroyed mesh as false, so a mesh lost on scene
            // teardown is rebuilt on the next access.
            if (beamUnit) return beamUnit;
            var m = new MeshBuilder();
            // three crossed double-sided ribbons, 60° apart
            const int tri = 3;
            // Three ribbons are rotated 0°, 60° and 120° about +Z. Each of the 28 rows spans from
            // -side*r to +side*r, with r from BeamProfile. Each quad is emitted twice with
            // reversed winding, so both faces render.
            for (int f = 0; f < tri; f++)
            {
                Vector3 side = Quaternion.AngleAxis(f * 60f, Vector3.forward) * new Vector3(0.5f, 0, 0);
                const int rows = 28;
                for (int i = 0; i < rows; i++)
                {
                    float u0 = i / (float)rows, u1 = (i + 1) / (float)rows;
                    float r0 = BeamProfile(u0), r1 = BeamProfile(u1);
                    Vector3 p(float f_, float r) => -side * r + Vector3.forward * f_;
                    Vector3 p1 = p(u0, r0), p2 = p(u1, r1), p3 = side * r1 + Vector3.forward * u1, p4 = side * r0 + Vector3.forward * u0;
                    m.QuadUV(p1, p2, p3, p4,
                             new Vector2(u0, 0), new Vector2(u1, 0), new Vector2(u1, 1), new Vector2(u0, 1));
                    m.QuadUV(p4, p3, p2, p1,
                             new Vector2(u0, 1), new Vector2(u1, 1), new Vector2(u1, 0), new Vector2(u0, 0));
                }
            }
            return beamUnit = m.Build("awBeamUnit");
        }
    }

    /// <summary>
    /// Width multiplier along a normalised length u. It eases from 0.07 up to 1 over the first 40%,
    /// stays at 1, then closes as a quarter circle over the last 12%. For example, u=0.2 gives
    /// sin(π/4)≈0.707, so 0.07+0.93·0.707≈0.73. u=0.94 gives √0.75≈0.87, and u=1 gives 0.
    /// </summary>
    static float BeamProfile(float u)
    {
        if (u < 0.4f)
        {
            float t = u / 0.4f;
            return Mathf.Lerp(0.07f, 1f, Mathf.Sin(t * Mathf.PI * 0.5f));
        }
        if (u > 0.88f)
        {
            // Clamp01 keeps u slightly above 1 at 0 instead of taking the root of a negative
            // number.
            float t = Mathf.Clamp01((u - 0.88f) / 0.12f);
            return Mathf.Sqrt(Mathf.Max(0f, 1f - t * t));
        }
        return 1f;
    }

    /// <summary>Closed circular tube along +Z (u ~0..1, radius ~0.5 — fully sealed, beam never shows gaps).</summary>
    public static Mesh TubeUnit
    {
        get
        {
            if (tubeUnit) return tubeUnit;
            const int rows = 40, segs = 18;
            // There are 41 rings of 19 vertices each, 780 in all: the last vertex of each ring
            // duplicates the first so the v seam can run 0→1. One extra vertex is kept for the
            // start cap.
            var vs = new Vector3[(rows + 1) * (segs + 1) + 1];
            var uvs = new Vector2[vs.Length];
            var tris = new List<int>();
            for (int i = 0; i <= rows; i++)
            {
                // The radius follows BeamProfile, so the ring at u=1 collapses to a point and
                // closes the far end without a cap.
                float u = i / (float)rows, r = 0.5f * BeamProfile(u);
                for (int s = 0; s <= segs; s++)
                {
                    float a = s / (float)segs * Mathf.PI * 2f;
                    vs[i * (segs + 1) + s] = new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, u);
                    uvs[i * (segs + 1) + s] = new Vector2(u, s / (float)segs);
                }
            }
            for (int i = 0; i < rows; i++)
                for (int s = 0; s < segs; s++)
                {
                    // a0/a1 are neighbours on ring i and b0/b1 the same positions on ring i+1; the
                    // two triangles form one quad of the sleeve.
                    int a0 = i * (segs + 1) + s, a1 = a0 + 1, b0 = a0 + segs + 1, b1 = b0 + 1;
                    tris.Add(a0); tris.Add(b0); tris.Add(a1);
                    tris.Add(a1); tris.Add(b0); tris.Add(b1);
                }
            // Fan the first ring (indices 0..18) to a centre vertex just behind z=0, which seals
            // the narrow start of the tube.
            int capA = vs.Length - 1;
            vs[capA] = new Vector3(0f, 0f, -0.01f); uvs[capA] = new Vector2(0f, 0.5f);
            for (int s = 0; s < segs; s++) { tris.Add(capA); tris.Add(s); tris.Add(s + 1); }
            var mesh = new Mesh { name = "awBeamTube", vertices = vs, uv = uvs };
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            tubeUnit = mesh;
            return mesh;
        }
    }
    static Mesh tubeUnit;

    /// <summary>Two spiralling strands along +Z (u~0..1, radius ~0.5) — the DNA streaming inside the beam.</summary>
    public static Mesh HelixUnit
    {
        get
        {
            if (helixUnit) return helixUnit;
            var m = new MeshBuilder();
            const int rows = 90;
            for (int strand = 0; strand < 2; strand++)
                for (int i = 0; i < rows; i++)
                {
                    float u0 = i / (float)rows, u1 = (i + 1) / (float)rows;
                    // There are 2.6 turns over the length, and the second strand is offset by π so
                    // the two strands stay opposite each other.
                    Vector3 p0 = Helix(u0, 2.6f, strand), p1 = Helix(u1, 2.6f, strand);
                    float w0 = 0.07f * Taper(u0), w1 = 0.07f * Taper(u1);
                    // side0/side1 are the radial directions in XY. Crossing with +Z gives the
                    // tangential direction along which each flat ribbon is widened, so the ribbon
                    // lies on the tube surface.
                    Vector3 side0 = new Vector3(p0.x, p0.y, 0).normalized;
                    Vector3 side1 = new Vector3(p1.x, p1.y, 0).normalized;
                    Vector3 s0 = Vector3.Cross(Vector3.forward, side0), s1 = Vector3.Cross(Vector3.forward, side1);
                    Vector3 a = p0 - s0 * w0 * 0.5f, b = p0 + s0 * w0 * 0.5f, c = p1 + s1 * w1 * 0.5f, d = p1 - s1 * w1 * 0.5f;
                    // Both windings are emitted so the strand is visible from inside and outside
                    // the tube.
                    m.QuadUV(a, d, c, b,
                             new Vector2(u0, 0), new Vector2(u1, 0), new Vector2(u1, 1), new Vector2(u0, 1));
                    m.QuadUV(b, c, d, a,
                             new Vector2(u0, 1), new Vector2(u1, 1), new Vector2(u1, 0), new Vector2(u0, 0));
                }
            return helixUnit = m.Build("awHelix");
        }
    }
    static Mesh helixUnit;
    static Vector3 Helix(float u, float turns, int strand)
    {
        // The strands follow the same BeamProfile radius as TubeUnit, so they hug the tube shape
        // along its whole length.
        float a = u * turns * Mathf.PI * 2f + strand * Mathf.PI;
        float r = 0.5f * BeamProfile(u);
        return new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, u);
    }
    /// <summary>
    /// Ramps strand width from 0 over the first 8% and back to 0 over the last 12%. For example,
    /// u=0.04 gives 0.5 and u=0.94 gives 0.5.
    /// </summary>
    static float Taper(float u) => Mathf.Clamp01(u / 0.08f) * Mathf.Clamp01((1f - u) / 0.12f);

    /// <summary>
    /// Thin torus in the XY plane around +Z, with centre-line radius 0.46 and tube radius 0.04, so
    /// its outer edge sits at 0.5. It has no UVs. ShockRing aligns its +Z with the ring axis.
    /// </summary>
    public static Mesh TorusUnit
    {
        get
        {
            if (torusUnit) return torusUnit;

            const int seg = 40, rings = 8;
            var vs = new Vector3[(seg + 1) * (rings + 1)];
            var tris = new List<int>();
            for (int i = 0; i <= seg; i++)
                for (int j = 0; j <= rings; j++)
                {
                    float a = i / (float)seg * Mathf.PI * 2f;
                    float b = j / (float)rings * Mathf.PI * 2f;
                    Vector3 center = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                    // a walks around the main circle and b around the tube cross-section; the
                    // cross-section offset is split between the radial direction and +Z.
                    vs[i * (rings + 1) + j] = center * (0.46f + 0.04f * Mathf.Cos(b)) + Vector3.forward * (0.04f * Mathf.Sin(b));
                }
            for (int i = 0; i < seg; i++)
                for (int j = 0; j < rings; j++)
                {
                    // Same grid indexing as TubeUnit: c/d are the next segment's vertices at the
                    // same tube angles as a/b.
                    int a = i * (rings + 1) + j, b = a + 1, c = a + rings + 1, d = c + 1;
                    tris.Add(a); tris.Add(c); tris.Add(b);
                    tris.Add(b); tris.Add(c); tris.Add(d);
                }
            var mesh = new Mesh { name = "awTorus", vertices = vs };
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            torusUnit = mesh;
            return mesh;
        }
    }
    static Mesh torusUnit;

    /// <summary>Flat faceted ring in the XZ plane (radius ~1), built once.</summary>
    public static Mesh RingUnit
    {
        get
        {
            if (ringUnit) return ringUnit;
            var m = new MeshBuilder();
            const int n = 16;
            for (int i = 0; i < n; i++)
            {
                float a = i / (float)n * Mathf.PI * 2f;
                // Sixteen boxes are placed at radius 1 in the XZ plane, each turned by its angle
                // so the segments chain around the circle.
                m.Box(new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)), new Vector3(0.42f, 0.08f, 0.10f),
                      Quaternion.Euler(0f, -a * Mathf.Rad2Deg + 90f, 0f));
            }
            return ringUnit = m.Build("awRingUnit");
        }
    }

    /// <summary>Flat crescent arc in the XZ plane centred on +Z: thickest in the middle, thin at both tips (outer radius ~1).</summary>
    public static Mesh CrescentUnit
    {
        get
        {
            if (crescentUnit) return crescentUnit;
            var m = new MeshBuilder();
            const int n = 16;
            for (int i = 0; i < n; i++)
            {
                float t0 = i / (float)n, t1 = (i + 1) / (float)n;
                // The arc spans −75° to +75°. x uses sin and z uses cos, so the middle of the arc
                // points along +Z.
                float a0 = Mathf.Lerp(-75f, 75f, t0) * Mathf.Deg2Rad;
                float a1 = Mathf.Lerp(-75f, 75f, t1) * Mathf.Deg2Rad;
                // Thickness is 0.32·sin(πt)^0.7+0.02, which gives 0.34 at t=0.5 and 0.02 at both
                // tips. The inner edge sits at radius 1−thickness.
                float th0 = 0.32f * Mathf.Pow(Mathf.Sin(Mathf.PI * t0), 0.7f) + 0.02f;
                float th1 = 0.32f * Mathf.Pow(Mathf.Sin(Mathf.PI * t1), 0.7f) + 0.02f;
                Vector3 o0 = new Vector3(Mathf.Sin(a0), 0f, Mathf.Cos(a0));
                Vector3 o1 = new Vector3(Mathf.Sin(a1), 0f, Mathf.Cos(a1));
                Vector3 in0 = o0 * (1f - th0), in1 = o1 * (1f - th1);
                // two-sided flat quad (winding differs per side so the normal always faces the viewer)
                m.QuadUV(in0, o0, o1, in1,
                         new Vector2(t0, 0), new Vector2(t0, 1), new Vector2(t1, 1), new Vector2(t1, 0));
                m.QuadUV(in1, o1, o0, in0,
                         new Vector2(t1, 0), new Vector2(t1, 1), new Vector2(t0, 1), new Vector2(t0, 0));
            }
            return crescentUnit = m.Build("awCrescentUnit");
        }
    }

    /// <summary>A clenched gauntlet along +Z: knuckle block, thumb and wrist.</summary>
    public static Mesh FistUnit
    {
        get
        {
            if (fistUnit) return fistUnit;
            var m = new MeshBuilder();
            m.Box(new Vector3(0f, 0f, 0f),   new Vector3(0.24f, 0.22f, 0.26f));
            m.Box(new Vector3(0f, 0.02f, 0.14f), new Vector3(0.26f, 0.12f, 0.06f));   // thumb
            m.Box(new Vector3(0f, 0f, -0.22f), new Vector3(0.14f, 0.14f, 0.24f));     // wrist
            return fistUnit = m.Build("awFist");
        }
    }

    /// <summary>Faceted hex prism along +Y with a pointed top — pillar crystal.</summary>
    public static Mesh CrystalUnit
    {
        get
        {
            if (crystalUnit) return crystalUnit;
            var m = new MeshBuilder();
            m.Prism(new Vector3(0f, 0f, 0f), 0.16f, 0.22f, 0.62f, 6, Mathf.PI / 6f, true);
            // The tip prism starts at y=0.62, where the body prism's height ends.
            m.Prism(new Vector3(0f, 0.62f, 0f), 0.22f, 0f, 0.38f, 6, Mathf.PI / 6f, true);   // tapered tip
            return crystalUnit = m.Build("awCrystal");
        }
    }

    /// <summary>Small double-pointed needle shard along +Y.</summary>
    public static Mesh ShardUnit
    {
        get
        {
            if (shardUnit) return shardUnit;
            var m = new MeshBuilder();
            m.Prism(new Vector3(0f, -0.07f, 0f), 0f, 0.05f, 0.07f, 4, Mathf.PI / 4f, true);
            m.Prism(Vector3.zero, 0.05f, 0f, 0.11f, 4, Mathf.PI / 4f, true);
            return shardUnit = m.Build("awShard");
        }
    }

    public static Mesh CoreUnit
    {
        get
        {
            if (coreUnit) return coreUnit;
            var m = new MeshBuilder();
            m.Blob(Vector3.zero, Vector3.one * 0.5f, 7, 0.06f, true);
            return coreUnit = m.Build("awCore");
        }
    }

    /// <summary>Double-sided unit quad in the XY plane, rising from y=0 to 1.</summary>
    public static Mesh FlameUnit
    {
        get
        {
            if (flameUnit) return flameUnit;
            var m = new MeshBuilder();
            m.QuadUV(new Vector3(-0.5f, 0, 0), new Vector3(-0.5f, 1, 0), new Vector3(0.5f, 1, 0), new Vector3(0.5f, 0, 0),
                     new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
            m.QuadUV(new Vector3(0.5f, 0, 0), new Vector3(0.5f, 1, 0), new Vector3(-0.5f, 1, 0), new Vector3(-0.5f, 0, 0),
                     new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1), new Vector2(0, 0));
            return flameUnit = m.Build("awFlame");
        }
    }

    // ---- Materials: forge materials and cached shells, with plain Art fallbacks when the forge isn't ready ----
    static readonly Dictionary<Color, Material> shells = new Dictionary<Color, Material>();

    /// <summary>
    /// Additive material for FxArt. The base colour alpha is forced to 1 because the colour is the
    /// additive amount. Without the forge, a plain glow material is returned with the colour
    /// doubled. Each call returns a new material, not a cached one.
    /// </summary>
    public static Material Add(Texture2D tex, Color c, float steps = 4, float core = 0.7f, float glow = 1.6f,
                               float body = 1f, float erode = 0.7f)
    {
        if (!FxArt.Ready) return Art.NewGlowMat("white", c * 2f);
        var m = FxArt.Mat(tex, true, steps, core, glow, body, 0f, erode, false);
        m.SetColor("_BaseColor", new Color(c.r, c.g, c.b, 1f));   // Add ink is the colour, not transparency
        return m;
    }

    /// <summary>
    /// Like Add but non-additive. The fallback is a fade material with the colour unchanged.
    /// </summary>
    public static Material Cover(Texture2D tex, Color c, float steps = 3, float erode = 0.6f)
    {
        if (!FxArt.Ready) return Art.NewFadeMat("white", c, false);
        var m = FxArt.Mat(tex, false, steps, 0f, 0.6f, 0.9f, 0f, erode, false);
        m.SetColor("_BaseColor", new Color(c.r, c.g, c.b, 1f));
        return m;
    }

    /// <summary>Solid, self-luminous scale/plate mat, cached per colour and fill.</summary>
    public static Material Shell(Color c, float fill = 0.42f)
    {
        // The fallback path is not cached, so each call returns whatever Art.Mat produces.
        if (!FxArt.Ready) return Art.Mat("white", c, c * 1.4f, 0.05f);   // forge missing (bare unit tests) — keep the old mat
        c.a = 1f;   // the alpha channel of the cache key carries the fill
        Material m;
        // Packs fill into the alpha channel of the key, so the same colour with a different fill
        // gets its own cached shell.
        var key = new Color(c.r, c.g, c.b, fill);
        // A cached material that has been destroyed tests false and is replaced. Because cached
        // shells are shared by every caller with the same key, callers must not destroy them.
        if (!shells.TryGetValue(key, out m) || !m)
        {
            m = FxArt.Shell(c, fill, 1.35f, 1.8f, 0.85f);
            shells[key] = m;
        }
        return m;
    }

    // ---- Assembly -----------------------------------------------------------

    public static GameObject Piece(string name, Mesh mesh, Material mat, Transform parent, Vector3 pos)
        => Art.MeshObject(name, mesh, mat, parent, pos, false);

    public static Mesh DummyPost
    {
        get
        {
            if (dummyPost) return dummyPost;
            var m = new MeshBuilder();
            // The three dummy meshes share one origin: box centres sit at y 0.55 (post), 1.0
            // (yoke) and 1.38 (head), so placing them at the same position stacks them into one
            // figure.
            m.Box(new Vector3(0f, 0.55f, 0f), new Vector3(0.22f, 1.1f, 0.22f));          // post
            m.Box(new Vector3(0f, 0.05f, 0f), new Vector3(0.50f, 0.1f, 0.5f));           // base
            return dummyPost = m.Build("awDummyPost");
        }
    }

    public static Mesh DummyArms
    {
        get
        {
            if (dummyArms) return dummyArms;
            var m = new MeshBuilder();
            m.Box(new Vector3(0f, 1.0f, 0f), new Vector3(0.9f, 0.12f, 0.12f));           // yoke bar
            m.Box(new Vector3(0f, 0.62f, 0.12f), new Vector3(0.30f, 0.36f, 0.04f));      // body cloth
            return dummyArms = m.Build("awDummyArms");
        }
    }

    public static Mesh DummyHead
    {
        get
        {
            if (dummyHead) return dummyHead;
            var m = new MeshBuilder();
            m.Box(new Vector3(0f, 1.38f, 0f), new Vector3(0.38f, 0.4f, 0.36f));          // wrapped head
            m.Box(new Vector3(0f, 1.6f, 0f), new Vector3(0.12f, 0.08f, 0.12f));          // tuft
            return dummyHead = m.Build("awDummyHead");
        }
    }
}

/// <summary>Sacred spirit beam: layered glowing tubes with spiralling strands, a riding orb and a light.</summary>
[DefaultExecutionOrder(60)]
public class KiBeam : MonoBehaviour
{
    /// <summary>
    /// Used only while follow is set: the followed point's y is raised to at least this value.
    /// </summary>
    public float minHeight = 0.8f; // follow: keep the beam off the ground (above slopes)
    /// <summary>
    /// length scales the tubes along local +Z, width scales their radius, and life is the time in
    /// seconds before a timed beam starts dissolving.
    /// </summary>
    public float length = 14f, width = 1.2f, life = 0.55f;
    public Color ki = AwakenedFx.Ki;

    Transform core, sheath, rim, outline, strands;
    Material coreM, sheathM, rimM, outlineM, strandM;
    Light light;
    KiOrb cap;
    public Transform follow;

    /// <summary>
    /// Seconds since spawn. It drives both the swell curve and the timed dissolve.
    /// </summary>
    public float t;
    /// <summary>
    /// A sustained beam ignores life: it dissolves only after Release, which Update calls by itself
    /// once 2.5 s have passed.
    /// </summary>
    public bool sustained;
    bool releasing;
    float releaseT, spin;

    /// <summary>
    /// Builds the beam root at origin facing dir, copies the parameters, and only then calls Build,
    /// because Build reads width, length, ki, life and sustained.
    /// </summary>
    public static KiBeam Spawn(Vector3 origin, Vector3 dir, float length, float width, Color ki, float life,
                               bool sustained)
    {
        // The aim is flattened to the horizontal plane. A near-vertical or zero direction falls
        // back to world forward so LookRotation never gets a zero vector.
        dir.y = 0f;
        if (dir.sqrMagnitude < 1e-3f) dir = Vector3.forward;
        var go = new GameObject("KiBeam") { transform = { position = origin, rotation = Quaternion.LookRotation(dir.normalized) } };
        var b = go.AddComponent<KiBeam>();
        b.length = length;
        b.width = width;
        b.ki = ki;
        b.life = life;
        b.sustained = sustained;
        b.Build();
        return b;
    }

    /// <summary>
    /// Creates one material per layer for this beam, so OnDestroy can free them when FxArt.Ready.
    /// It then spawns five child pieces, the orb, two shock rings and a point light.
    /// </summary>
    void Build()
    {
        Color core_ = Color.Lerp(Color.white, ki, 0.2f);
        // dark Ki outline goes FIRST so it roughly draws behind the pale core
        outlineM = FxArt.Ready ? FxArt.Mat(null, false, 3, 0f, 0.6f, 0.95f, 0f, 0f, false) : Art.NewFadeMat("white", Color.Lerp(AwakenedFx.Deep, ki * 0.25f, 0.35f), false);
        // Render queue 2995 places the outline before ordinary transparent objects at 3000, so it
        // tends to draw behind the pale layers.
        if (FxArt.Ready) { outlineM.SetColor("_BaseColor", new Color(Color.Lerp(AwakenedFx.Deep, ki * 0.25f, 0.35f).r, Color.Lerp(AwakenedFx.Deep, ki * 0.25f, 0.35f).g, Color.Lerp(AwakenedFx.Deep, ki * 0.25f, 0.35f).b, 1f)); outlineM.renderQueue = 2995; }
        // With the forge, each layer gets its own FxArt.Shell rather than the shared AwakenedFx
        // cache, which is why destroying them later does not affect other beams.
        rimM     = FxArt.Ready ? FxArt.Shell(ki * 0.45f, 0.10f, 2.2f, 1f, 0.4f) : AwakenedFx.Shell(ki * 0.45f, 0.10f);
        sheathM  = FxArt.Ready ? FxArt.Shell(ki, 0.32f, 1.35f, 1.8f, 0.85f) : AwakenedFx.Shell(ki, 0.32f);
        coreM    = FxArt.Ready ? FxArt.Shell(Color.Lerp(core_, ki, 0.25f) * 0.9f, 0.5f, 1.6f, 1.6f, 0.75f) : AwakenedFx.Shell(core_, 0.5f);
        strandM  = FxArt.Ready ? FxArt.Mat(FxArt.Line, true, 4, 0.8f, 1.7f, 1.05f, 0f, 0f, false) : Art.NewGlowMat("white", Color.Lerp(ki, AwakenedFx.Amber, 0.5f) * 2f);
        if (FxArt.Ready) strandM.SetColor("_BaseColor", Color.Lerp(Color.Lerp(ki, Color.white, 0.3f), AwakenedFx.Amber, 0.3f) * 0.8f);

        outline = AwakenedFx.Piece("outline", AwakenedFx.TubeUnit, outlineM, transform, Vector3.zero).transform;
        rim   = AwakenedFx.Piece("glow",   AwakenedFx.TubeUnit,  rimM,    transform, Vector3.zero).transform;
        sheath = AwakenedFx.Piece("shell", AwakenedFx.TubeUnit,  sheathM, transform, Vector3.zero).transform;
        core   = AwakenedFx.Piece("heart", AwakenedFx.TubeUnit,  coreM,   transform, Vector3.zero).transform;
        strands = AwakenedFx.Piece("strands", AwakenedFx.HelixUnit, strandM, transform, Vector3.zero).transform;
        // Shadow casting is turned off for every child renderer built so far, which covers the
        // tubes and strands.
        foreach (var r in GetComponentsInChildren<Renderer>()) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        // Orb riding the beam origin; it outlives a timed beam briefly
        cap = KiOrb.Spawn(transform.position, ki, width * 0.42f, false);
        // A timed beam's orb is given 0.3 s more life than the beam. A sustained beam's orb gets 4
        // s, and the beam destroys it when it finishes dissolving.
        cap.life = sustained ? 4f : life + 0.3f;

        // Two quick rings are spawned: a small one at the muzzle and a wider one about a quarter
        // of the way along the beam.
        ShockRing.Spawn(transform.position + transform.forward * 0.35f, transform.forward, width * 0.35f, width * 1.15f, 0.24f,
                        Color.Lerp(ki, Color.white, 0.3f));
        ShockRing.Spawn(transform.position + transform.forward * length * 0.24f, transform.forward, width * 0.45f, width * 1.4f, 0.30f, ki * 0.85f);

        var lightGo = new GameObject("light");
        lightGo.transform.SetParent(transform, false);
        lightGo.transform.localPosition = new Vector3(0f, 0f, length * 0.3f);
        light = lightGo.AddComponent<Light>();
        light.type = LightType.Point;
        light.shadows = LightShadows.None;
        light.color = ki;
        light.range = 9f;
        light.intensity = 4f;

        // The first frame starts collapsed: the outer layers and strands have zero radius, and the
        // heart is only its 0.03 floor until Update applies the swell.
        Apply(0f, 0f, 1f);
    }

    /// <summary>
    /// Moves the beam and its orb. Rotation only changes when dir has a horizontal component, so a
    /// vertical aim keeps the last heading.
    /// </summary>
    public void Aim(Vector3 origin, Vector3 dir)
    {
        transform.position = origin;
        dir.y = 0f;
        if (dir.sqrMagnitude > 1e-3f) transform.rotation = Quaternion.LookRotation(dir.normalized);
        if (cap) cap.transform.position = origin;
    }

    /// <summary>
    /// The guard keeps a second call from restarting the release timer. For timed beams, dissolving
    /// depends only on t &gt; life.
    /// </summary>
    public void Release()
    {
        if (releasing) return;
        releasing = true;
        releaseT = 0f;
    }

    /// <summary>
    /// LateUpdate runs after Update in the same frame, so following overrides any Aim position with
    /// the target's position. Rotation is left as it was.
    /// </summary>
    void LateUpdate()
    {
        if (!follow) return;
        Vector3 p = follow.position;
        p.y = Mathf.Max(minHeight, p.y);
        transform.position = p;
        if (cap) cap.transform.position = p;
    }

    /// <summary>
    /// r = width·0.62, and the tube's own radius is 0.5·profile. With width 1.2, the sheath's
    /// full-swell radius is about 0.37 and the rim's, at 1.28×, about 0.48. The slightly different
    /// Z scales help the layers avoid drawing at exactly the same depth at the ends.
    /// </summary>
    void Apply(float outer, float heart, float strand)
    {
        float r = width * 0.62f;
        // Children extend along local +Z. Inner white-ish core shows when the outer field shrinks.
        outline.localScale = new Vector3(r * outer * 1.16f, r * outer * 1.16f, length * 1.01f);
        rim.localScale    = new Vector3(r * outer * 1.28f, r * outer * 1.28f, length * 1.02f);
        sheath.localScale = new Vector3(r * outer, r * outer, length);
        // The heart's 0.03 floor keeps a thin core visible even when heart reaches 0.
        core.localScale   = new Vector3(r * heart * 0.26f + 0.03f, r * heart * 0.26f + 0.03f, length * 0.96f);
        strands.localScale   = new Vector3(r * outer * 1.08f * strand, r * outer * 1.08f * strand, length * 0.98f);
    }

    void Update()
    {
        float dt = Time.deltaTime;
        t += dt;

        // Charge swell: quick overshoot, settle, then a light wobble
        float swell;
        // The swell rises from 0.15 to 1.4 over 60 ms, settles back to 1 by 160 ms, and then
        // wobbles by at most ±0.075 from two sine waves.
        if (t < 0.06f) swell = Mathf.Lerp(0.15f, 1.4f, t / 0.06f);                    // outward SWELL
        else if (t < 0.16f) swell = Mathf.Lerp(1.4f, 1f, Mathf.SmoothStep(0f, 1f, (t - 0.06f) / 0.1f));
        else swell = 1f + Mathf.Sin(t * 26f) * 0.05f + Mathf.Sin(t * 41f) * 0.025f;   // wave disturbance

        if (sustained && !releasing && t > 2.5f) Release();
        // releaseT only advances inside the dissolve branch, so the dissolve timeline starts
        // counting from the frame dissolving first becomes true.
        bool dissolving = sustained ? releasing : t > life;

        float outer = swell, heart = swell, strand = 1f, k = 0f;
        if (dissolving)
        {
            releaseT += dt;
            k = Mathf.Clamp01(releaseT / 0.3f);
            // The outer layers reach zero by 0.18 s; for example, at 0.09 s the factor is
            // 0.5^1.5≈0.35. The heart shrinks linearly to zero by 0.3 s, while the strands widen
            // up to 1.6×.
            outer = swell * Mathf.Pow(1f - Mathf.Clamp01(releaseT / 0.18f), 1.5f);    // outer field dies first (dragon jaw shut)
            heart = swell * (1f - k);                                                  // pale core pinches out = cannon sealed
            strand = 1f + k * 0.6f;                                                    // strands flare outward as the beam fades
            if (cap) cap.targetSize = 0f;
            // Destruction comes 60 ms after the heart fully closes. The orb is destroyed
            // explicitly because it is not a child of the beam.
            if (releaseT > 0.36f)
            {
                if (cap) Destroy(cap.gameObject);
                Destroy(gameObject);
                return;
            }
        }

        // fast spin of the spiralling strands
        spin += dt * 600f;
        // The spin is 600°/s around the beam axis. It is set on the strands child only, so the
        // root's aim is untouched.
        strands.localRotation = Quaternion.Euler(0f, 0f, spin);  // spin the strands child, not the root

        Apply(outer, heart, strand);
        // The light fades with the same k as the heart and is off by the time the beam is
        // destroyed.
        if (light) light.intensity = 4f * (1f - k);

        // While the beam is active, every other frame spawns a glow at the tip and one bead at a
        // random distance along the beam, within 0.3·width of its axis.
        if (!dissolving && Time.frameCount % 2 == 0)
        {
            // glow at the beam tip and beads spilling off along the beam
            Fx.Glow(transform.position + transform.forward * length, ki, 1, width * 0.4f, 0.6f, 0.18f, 0.25f);
            Fx.Magic(transform.position + transform.forward * Random.Range(0.5f, length) + Random.insideUnitSphere * width * 0.3f,
                     Color.Lerp(Color.white, ki, 0.5f), 1, 0.05f, 0.3f, 0.09f);
        }
    }

    /// <summary>
    /// This also runs when the scene unloads, so the orb never outlives its beam. Materials are
    /// destroyed only when FxArt.Ready, matching the branch where Build created them per beam.
    /// </summary>
    void OnDestroy()
    {
        if (cap) Destroy(cap.gameObject);
        if (!FxArt.Ready) return;
        if (coreM) Destroy(coreM);
        if (sheathM) Destroy(sheathM);
        if (rimM) Destroy(rimM);
        if (outlineM) Destroy(outlineM);
        if (strandM) Destroy(strandM);
    }
}

/// <summary>Expanding world-space kiai/water ring that fades and thins.</summary>
public class ShockRing : MonoBehaviour
{
    /// <summary>
    /// from and to are uniform scale values. The torus's outer edge is at 0.5, so the visible
    /// radius is about half of the scale.
    /// </summary>
    float from, to, dur, t;
    Material m;
    public static ShockRing Spawn(Vector3 at, Vector3 axis, float from, float to, float dur, Color c)
    {
        var go = new GameObject("ShockRing");
        go.transform.position = at;
        // LookRotation puts the torus axis (+Z) along axis, so the ring faces along it. A zero
        // axis falls back to world forward.
        go.transform.rotation = Quaternion.LookRotation(axis.sqrMagnitude > 1e-3f ? axis : Vector3.forward);
        var sr = go.AddComponent<ShockRing>();
        sr.from = from;
        sr.to = to;
        // The 0.05 s floor keeps t/dur finite even when dur is zero or negative.
        sr.dur = Mathf.Max(0.05f, dur);
        // With the forge the ring owns its material and destroys it later. Otherwise it borrows a
        // fallback material and leaves it alone.
        sr.m = FxArt.Ready ? FxArt.Shell(c, 0.4f, 1.3f, 1.9f, 0.9f) : AwakenedFx.Shell(c, 0.4f);
        var ring = AwakenedFx.Piece("ring", AwakenedFx.TorusUnit, sr.m, go.transform, Vector3.zero);
        var rend = ring.GetComponent<Renderer>();
        if (rend) rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // Applies the start scale immediately, so the ring never shows at unit size for a frame.
        sr.Tick(0);
        return sr;
    }

    void Update()
    {
        t += Time.deltaTime;
        // The ring is destroyed as soon as t reaches dur, so Tick only ever receives k below 1.
        if (t >= dur) { Destroy(gameObject); return; }
        Tick(t / dur);
    }

    // ease-out expansion while the ring flattens along its axis
    void Tick(float k)
    {
        // e = 1−(1−k)²; for example, k=0.5 gives e=0.75, so three quarters of the growth is done
        // at half time. The flattening along the axis is linear in k, going from 1 to 0.15.
        float e = 1f - (1f - k) * (1f - k);                 // ease-out
        float r = Mathf.Lerp(from, to, e);
        float squash = Mathf.Lerp(1f, 0.15f, k);
        transform.localScale = new Vector3(r, r, r * squash);
        // Each tick resets the torus child to unit scale, so only the root's scale shapes the
        // ring.
        if (transform.childCount > 0) transform.GetChild(0).localScale = new Vector3(1f, 1f, 1f);
    }

    /// <summary>
    /// Destroys the material only in the forge case, where Spawn created it for this ring.
    /// </summary>
    void OnDestroy()         { if (FxArt.Ready && m) Destroy(m); }
}
}
