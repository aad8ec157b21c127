/*
 * Builds and animates procedural meshes for two effects: a flat expanding shockwave ring and one
 * to four jagged lightning beams with a ground hazard band. TryWave or TryBeams creates a child
 * object carrying this component, tinted materials and preallocated buffers. Beam slots stay empty
 * until BindBeam fills them. Each frame, PoseWave or PoseBeams rewrites vertex positions and
 * alphas into each Buffer between Begin and Commit, while index and UV data stay fixed. The beam
 * jag comes from an integer hash and is rebuilt only when a 15 Hz tick changes, and OnDestroy
 * frees the meshes and materials this component made.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Jalsafen {
public sealed class ColossusFx13 : MonoBehaviour {
    static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    static readonly int AgeId = Shader.PropertyToID("_Age");
    /// <summary>
    /// Camera direction used by the one-argument PoseBeams when PixelCamera.I is absent.
    /// </summary>
    static readonly Vector3 DefaultView = Quaternion.Euler(38f, 45f, 0f) * Vector3.forward;
    /// <summary>
    /// Segments per ring, and also the quad capacity of both wave buffers.
    /// </summary>
    const int WaveSegments = 48;

    Material bodyMaterial, coreMaterial;
    /// <summary>
    /// Set only by TryWave, so PoseWave does nothing on a beam instance.
    /// </summary>
    Buffer waveBody, waveCore;
    /// <summary>
    /// Set only by TryBeams; each slot stays null until BindBeam fills it.
    /// </summary>
    Ray[] rays;
    float length, beamWarmupSeconds, beamHalfWidth;

    /// <summary>
    /// Passing false to SetParent keeps the identity local pose, so the child sits at the parent's
    /// origin; copying the layer keeps it under the same culling masks.
    /// </summary>
    static Transform Child(string name, Transform parent) {
        var g = new GameObject(name);
        g.transform.SetParent(parent, false);
        g.layer = parent.gameObject.layer;
        return g.transform;
    }

    /// <summary>
    /// When this is false, both factories return null and create nothing.
    /// </summary>
    static bool Ready { get { return FxArt.Ready && FxArt.Shader && FxArt.Shader.isSupported; } }

    /// <summary>
    /// The alpha argument ends up in the alpha channel of the base color.
    /// </summary>
    static Material Material(Texture2D shape, bool additive, Color color,
        float alpha, float core, float glow, bool vertexColor) {
        var m = FxArt.Mat(shape, additive, 4f, core, glow, 1f, .25f, .35f, vertexColor);
        m.SetColor(BaseColorId, new Color(color.r, color.g, color.b, alpha));
        m.SetFloat(AgeId, 0f); m.SetFloat("_Rim", 0f); m.SetFloat("_Cull", 0f);
        m.SetVector("_Scroll", Vector4.zero); m.SetFloat("_Frames", 1f);
        return m;
    }

    /// <summary>
    /// Value is forced to 1 and saturation to at least .86, so white (hue 0, saturation 0) comes
    /// out as (1, .14, .14).
    /// </summary>
    static Color EnergyColor(Color source) {
        float hue, saturation, value;
        Color.RGBToHSV(source, out hue, out saturation, out value);
        // Keep the player's family color, but keep white slightly outside the range.
        return Color.HSVToRGB(hue, Mathf.Max(.86f, saturation), 1f);
    }

    public static ColossusFx13 TryWave(Transform parent, Color tint) {
        if (!Ready) return null;
        var fx = Child("ColossusWaveFx13", parent).gameObject
            .AddComponent<ColossusFx13>();
        var color = EnergyColor(tint);
        fx.bodyMaterial = Material(FxArt.Ring, false, color, .62f, .04f, 1.35f, false);
        fx.coreMaterial = Material(Texture2D.whiteTexture, true, color, .9f, .09f, 2.15f, false);
        // PoseWave normalizes every vertex to within unit radius, so these fixed bounds cover the
        // mesh at any wave size.
        var bounds = new Bounds(Vector3.zero, new Vector3(2.05f, .1f, 2.05f));
        // This is one horizontal ribbon in local XZ.
        fx.waveBody = new Buffer(WaveSegments, "ColossusPressure13", bounds, true);
        fx.waveCore = new Buffer(WaveSegments, "ColossusFront13", bounds, true);
        Art.MeshObject("pressure", fx.waveBody.mesh, fx.bodyMaterial,
            fx.transform, Vector3.zero);
        Art.MeshObject("front", fx.waveCore.mesh, fx.coreMaterial,
            fx.transform, Vector3.up * .002f);
        fx.PoseWave(.5f, 22f, 1.1f);
        return fx;
    }

    /// <summary>
    /// Divides every distance by radius so the ring's outer edge sits at 1. For radius 5 and
    /// thickness 1.1, scale is .2, outer .78, inner .996 and coreOuter .948. Age is
    /// radius/maxRadius clamped to 0..1 and then times .25, so 11 of 22 gives .125.
    /// </summary>
    public void PoseWave(float radius, float maxRadius, float thickness) {
        if (waveBody == null) return;
        float scale = 1f / Mathf.Max(.001f, radius);
        float outer = Mathf.Max(0f, radius - thickness) * scale;
        float inner = Mathf.Max(.1f, radius - .02f) * scale;
        float coreOuter = Mathf.Max(0f, radius - .26f) * scale;
        waveBody.Begin(); waveCore.Begin();
        for (int i = 0; i < WaveSegments; i++) {
            // CCW in top-down XZ view, keeping thin faces upward.
            float a = i * Mathf.PI * 2f / WaveSegments;
            float b = (i + 1) * Mathf.PI * 2f / WaveSegments;
            var ao = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            var bo = new Vector3(Mathf.Cos(b), 0f, Mathf.Sin(b));
            waveBody.Quad(ao * outer, ao, bo, bo * outer, 1f);
            waveCore.Quad(ao * coreOuter, ao * inner, bo * inner, bo * coreOuter, 1f);
        }
        waveBody.Commit(); waveCore.Commit();
        float age = Mathf.Clamp01(radius / Mathf.Max(.001f, maxRadius)) * .25f;
        bodyMaterial.SetFloat(AgeId, age); coreMaterial.SetFloat(AgeId, age);
    }

    public static ColossusFx13 TryBeams(Transform parent, Color tint, int count, float range) {
        return TryBeams(parent, tint, count, range, 1.3f, 1.1f);
    }

    public static ColossusFx13 TryBeams(Transform parent, Color tint, int count,
        float range, float warmupSeconds, float groundBandWidth) {
        // Rejects counts outside 1..4, a non-positive range, and a non-finite or negative warmup
        // or band width; nothing is created in those cases.
        if (!Ready || count < 1 || count > 4 || range <= 0f) return null;
        if (float.IsNaN(warmupSeconds) || float.IsInfinity(warmupSeconds)
            || warmupSeconds < 0f || float.IsNaN(groundBandWidth)
            || float.IsInfinity(groundBandWidth) || groundBandWidth <= 0f) return null;
        var fx = Child("ColossusBeamsFx13", parent).gameObject.AddComponent<ColossusFx13>();
        var color = EnergyColor(tint);
        fx.rays = new Ray[count]; fx.length = range;
        fx.beamWarmupSeconds = warmupSeconds;
        fx.beamHalfWidth = groundBandWidth * .5f;
        // Beam buffers carry each quad's alpha in vertex colors, and these materials are built
        // with the vertexColor flag set.
        fx.coreMaterial = Material(Texture2D.whiteTexture, true, color, .94f, .1f, 2.2f, true);
        fx.bodyMaterial = Material(Texture2D.whiteTexture, true, color, .8f, .025f, 1.3f, true);
        return fx;
    }

    /// <summary>
    /// Does nothing on a wave instance or for an out-of-range index. Core needs 14 quads: 8 for the
    /// 9-point path plus 3 for each of 2 arcs. Aura needs 20: 8 path, 2 band, 2 for each edge line
    /// and 3 for each arc.
    /// </summary>
    public void BindBeam(int index, Transform pivot) {
        if (rays == null || index < 0 || index >= rays.Length) return;
        var r = new Ray { pivot = pivot, visual = Child("EnergyVisual13", pivot) };
        // The bounds span Z from -.2 to length+.2 around the beam, which runs along the pivot's
        // +Z.
        var b = new Bounds(new Vector3(0f, -.3f, length * .5f), new Vector3(2.2f, 2.2f, length + .4f));
        r.core = new Buffer(14, "ColossusLightning13", b);
        r.aura = new Buffer(20, "ColossusAura13", b);
        Art.MeshObject("lightning", r.core.mesh, coreMaterial, r.visual, Vector3.zero);
        Art.MeshObject("danger_arcs", r.aura.mesh, bodyMaterial, r.visual, Vector3.zero);
        rays[index] = r;
    }

    public void PoseBeams(float elapsed) {
        var cam = PixelCamera.I;
        PoseBeams(elapsed, cam ? cam.rot * Vector3.forward : DefaultView);
    }

    public void PoseBeams(float elapsed, Vector3 cameraForward) {
        if (rays == null) return;
        // At 15 ticks per second, an elapsed of 1.0 gives tick 15, and the jag stays the same
        // within one tick.
        int tick = Mathf.FloorToInt(elapsed * 15f);
        // During warmup the beam shows only a faint warning glow.
        float warmth = elapsed < beamWarmupSeconds ? .24f : 1f;
        for (int ri = 0; ri < rays.Length; ri++) {
            // Skips unbound slots and pivots that have been destroyed.
            Ray r = rays[ri]; if (r == null || !r.pivot) continue;
            Vector3 scale = r.pivot.localScale;
            // Cancels only the pivot's X and Y scale, so beam width stays constant while the Z
            // scale still stretches the length.
            r.visual.localScale = new Vector3(1f / Mathf.Max(.001f, scale.x),
                1f / Mathf.Max(.001f, scale.y), 1f);
            // Ribbon crosses each segment with this pivot-space view direction so the strips face
            // the camera.
            var travelView = r.pivot.InverseTransformDirection(cameraForward);
            // Recompute the jag only when the tick changes.
            if (r.tick != tick) {
                for (int i = 0; i < r.path.Length; i++) {
                    // Endpoints get no offset, so the path runs from the pivot to exactly length
                    // along Z; the 9 points are spaced length/8 apart.
                    float edge = i == 0 || i == r.path.Length - 1 ? 0 : 1;
                    r.path[i] = new Vector3(Crackle(i, tick, ri, 1) * .25f * edge,
                        Crackle(i, tick, ri, 2) * .15f * edge, i * length / 8f);
                }
                r.tick = tick;
            }
            // Flicker swings between .74 and 1, offset by ray index so the beams differ.
            float flicker = .87f + .13f * Mathf.Sin(elapsed * 24f + ri);
            r.core.Begin(); r.aura.Begin();
            r.core.Ribbon(r.path, 9, .24f, warmth * flicker, travelView);
            r.aura.Ribbon(r.path, 9, .55f, .31f * warmth * flicker, travelView);
            // For length 10, the rectangle ends at 9.35 and a triangle reaches the tip at 10.
            float footTop = Mathf.Max(0f, length - .65f);
            // Ground band marking the hazard footprint, ending in a point at the beam's reach.
            r.aura.Quad(
                new Vector3(-beamHalfWidth, -.96f, 0f),
                new Vector3(-beamHalfWidth, -.96f, footTop),
                new Vector3(beamHalfWidth, -.96f, footTop),
                new Vector3(beamHalfWidth, -.96f, 0f), .26f * warmth);
            // Two equal vertices make this quad a triangle.
            r.aura.Quad(
                new Vector3(-beamHalfWidth, -.96f, footTop),
                new Vector3(0f, -.96f, length),
                new Vector3(0f, -.96f, length),
                new Vector3(beamHalfWidth, -.96f, footTop), .26f * warmth);
            // Runs for edge -1 and +1, outlining both sides of the band with the shared edge
            // array.
            for (int edge = -1; edge <= 1; edge += 2) {
                r.edge[0] = new Vector3(edge * beamHalfWidth, -.94f, 0f);
                r.edge[1] = new Vector3(edge * beamHalfWidth, -.94f, Mathf.Max(0f, length - .65f));
                r.edge[2] = new Vector3(0f, -.94f, length);
                r.aura.Ribbon(r.edge, 3, .08f, .72f * warmth, travelView);
            }
            // Two side arcs branch off each beam.
            for (int a = 0; a < 2; a++) {
                // The arcs span path points 2 to 4 and 5 to 7 on opposite sides. Branch overwrites
                // the shared arc array, so each Ribbon must run before the next Branch call.
                int start = a == 0 ? 2 : 5, sign = a == 0 ? 1 : -1;
                Branch(r, start, sign, tick, ri, a, false);
                r.core.Ribbon(r.arc, 4, .105f, .9f * warmth, travelView);
                Branch(r, start, sign, tick, ri, a, true);
                r.aura.Ribbon(r.arc, 4, .15f, .65f * warmth, travelView);
            }
            r.core.Commit(); r.aura.Commit();
        }
    }

    /// <summary>
    /// Bends four points from path[start] toward path[start+2] along a sine bulge. At u=1 the lift
    /// is near zero, so the arc ends near path[start+2]. The aura flag only widens the bulge and
    /// keeps the same crackle, so both layers share one shape.
    /// </summary>
    static void Branch(Ray ray, int start, int sign, int tick, int index, int branch, bool aura) {
        ray.arc[0] = ray.path[start];
        for (int i = 1; i < 4; i++) {
            float u = i / 3f, lift = Mathf.Sin(u * Mathf.PI);
            float width = lift * (aura ? .43f : .29f);
            var p = Vector3.Lerp(ray.path[start], ray.path[start + 2], u)
                + new Vector3(sign * width, .25f * lift, 0);
            // Smaller crests than the beam's main jag, but still pattern-based.
            p.x += Crackle(i + branch * 4, tick, index, 3) * .1f * lift;
            ray.arc[i] = p;
        }
    }

    /// <summary>
    /// Gives the same value for the same inputs. Salt separates the X, Y and branch streams.
    /// </summary>
    static float Crackle(int point, int tick, int ray, int salt) {
        unchecked {
            // Deliberately avoid Unity's RNG state; the zigzag is deterministic
            // per simulation tick.
            int h = point * 374761393 + tick * 668265263
                + ray * 1274126177 + salt * 1442695041;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            h ^= (int)((uint)h >> 16);
            // The low 16 bits (0..65535) divided by 32767.5 give 0..2, so the result lies in [-1,
            // 1].
            return ((h & 65535) / 32767.5f) - 1f;
        }
    }

    static void Release(UnityEngine.Object value) {
        if (!value) return;
        // Destroy is used in play mode and DestroyImmediate in edit mode, where Destroy cannot be
        // used.
        if (Application.isPlaying) Destroy(value); else DestroyImmediate(value);
    }
    void OnDestroy() {
        if (waveBody != null) Release(waveBody.mesh);
        if (waveCore != null) Release(waveCore.mesh);
        if (rays != null) for (int i = 0; i < rays.Length; i++)
            if (rays[i] != null) { Release(rays[i].core.mesh); Release(rays[i].aura.mesh); }
        Release(bodyMaterial); Release(coreMaterial);
    }

    /// <summary>
    /// Starting tick at int.MinValue makes the first PoseBeams build the path.
    /// </summary>
    sealed class Ray {
        public Transform pivot, visual; public Buffer core, aura;
        public readonly Vector3[] path = new Vector3[9];
        public readonly Vector3[] arc = new Vector3[4];
        public readonly Vector3[] edge = new Vector3[3];
        public int tick = int.MinValue;
    }

    /// <summary>
    /// Topology, UVs and normals are set once. Later frames rewrite only vertex positions and
    /// colors, by quad index.
    /// </summary>
    sealed class Buffer {
        public readonly Mesh mesh;
        readonly Vector3[] vertices;
        readonly Color[] colors;
        int quad;

        public Buffer(int quads, string name, Bounds bounds, bool strip = false) {
            vertices = new Vector3[quads * 4];
            colors = new Color[vertices.Length];
            var uv = new Vector2[vertices.Length];
            var normals = new Vector3[vertices.Length];
            var ids = new int[quads * 6];
            for (int i = 0; i < quads; i++) {
                int v = i * 4, t = i * 6;
                // With strip set, u runs across the whole buffer (quad i of 48 covers
                // i/48..(i+1)/48); otherwise each quad spans 0..1.
                float u0 = strip ? i / (float)quads : 0, u1 = strip ? (i + 1f) / quads : 1;
                uv[v] = new Vector2(u0, 0); uv[v + 1] = new Vector2(u0, 1);
                uv[v + 2] = new Vector2(u1, 1); uv[v + 3] = new Vector2(u1, 0);
                ids[t] = v; ids[t + 1] = v + 1; ids[t + 2] = v + 2;
                ids[t + 3] = v; ids[t + 4] = v + 2; ids[t + 5] = v + 3;
            }
            for (int i = 0; i < vertices.Length; i++) { normals[i] = Vector3.up; colors[i] = Color.white; }
            mesh = new Mesh { name = name };
            mesh.MarkDynamic();
            mesh.vertices = vertices; mesh.normals = normals; mesh.uv = uv; mesh.colors = colors;
            mesh.triangles = ids; mesh.bounds = bounds;
        }

        /// <summary>
        /// Resets the write cursor. Quads not rewritten since Begin keep their old contents, and
        /// writing past capacity throws IndexOutOfRangeException.
        /// </summary>
        public void Begin() { quad = 0; }
        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float alpha) {
            int v = (quad++) * 4; vertices[v] = a; vertices[v + 1] = b;
            vertices[v + 2] = c; vertices[v + 3] = d;
            var color = new Color(1f, 1f, 1f, alpha);
            colors[v] = colors[v + 1] = colors[v + 2] = colors[v + 3] = color;
        }
        /// <summary>
        /// Turns count points into count-1 quads. The second-to-last point is narrowed to .65 and
        /// the last to zero, giving a pointed end. A segment parallel to the view falls back to a
        /// world-right side.
        /// </summary>
        public void Ribbon(Vector3[] points, int count, float width, float alpha, Vector3 view) {
            for (int i = 0; i + 1 < count; i++) {
                var side = Vector3.Cross(points[i + 1] - points[i], view).normalized;
                if (side.sqrMagnitude < .01f) side = Vector3.right;
                side *= width * .5f;
                float taper0 = i == count - 2 ? .65f : 1f;
                float taper1 = i + 1 == count - 1 ? 0f : i + 1 == count - 2 ? .65f : 1f;
                Quad(points[i] - side * taper0, points[i] + side * taper0,
                    points[i + 1] + side * taper1, points[i + 1] - side * taper1, alpha);
            }
        }
        /// <summary>
        /// Bounds are not recalculated, so the fixed bounds from the constructor stay in effect.
        /// </summary>
        public void Commit() {
            mesh.SetVertices(vertices, 0, vertices.Length,
                MeshUpdateFlags.DontRecalculateBounds | MeshUpdateFlags.DontValidateIndices);
            mesh.SetColors(colors, 0, colors.Length,
                MeshUpdateFlags.DontRecalculateBounds | MeshUpdateFlags.DontValidateIndices);
        }
    }
}
}
