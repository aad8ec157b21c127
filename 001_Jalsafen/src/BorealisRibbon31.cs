/*
 * Draws a two-layer light ribbon along recent timestamped points. Each frame a caller calls Begin
 * and then Point for up to 20 positions, each with the time it expires. Draw, which LateUpdate
 * calls unless it was already called for this frame, drops leading expired points and splits the
 * rest into connected runs. BuildRun then emits a wide lilac strip and a narrow cyan strip for
 * each run into one dynamic mesh. Points must arrive in rising expiry order, or Connected splits
 * the runs.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Jalsafen {
public sealed class BorealisRibbon31 : MonoBehaviour {
    const int Capacity = 20, Subdivisions = 3;
    /// <summary>
    /// Lifetime scales the fade, MaxGap is the largest horizontal step between linked points, and
    /// MaxSampleGap is the largest expiry gap, in seconds.
    /// </summary>
    const float Lifetime = 4f, MaxGap = 3.2f, MaxSampleGap = 0.45f;
    static readonly Color Lilac = new Color(0.64f,0.43f,1f,1f), Cyan = new Color(0.36f,0.85f,1f,1f);
    /// <summary>
    /// sides, distance and miters are per-point scratch arrays that BuildRun fills for the run it
    /// is building.
    /// </summary>
    readonly Vector3[] points = new Vector3[Capacity], sides = new Vector3[Capacity];
    readonly float[] until = new float[Capacity], distance = new float[Capacity], miters = new float[Capacity];
    readonly List<Vector3> vertices = new List<Vector3>(320), normals = new List<Vector3>(320), uv = new List<Vector3>(320);
    readonly List<Color> colors = new List<Color>(320);
    readonly List<int> triangles = new List<int>(768);
    Mesh mesh; Material material; MeshRenderer view; int count;
    bool banded; Vector3 origin;
    /// <summary>
    /// Records the time of the last Draw so LateUpdate does not build the mesh twice in one frame.
    /// </summary>
    float drawnAt = float.NegativeInfinity;
    public static BorealisRibbon31 Create(Transform parent) {
        GameObject go = new GameObject("Borealis ribbon");
        go.transform.SetParent(parent, false);
        BorealisRibbon31 r = go.AddComponent<BorealisRibbon31>();
        r.Initialize();
        return r;
    }
    void Initialize() {
        mesh = new Mesh { name = "Borealis ribbon31", hideFlags = HideFlags.DontSave };
        mesh.MarkDynamic();
        gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        view = gameObject.AddComponent<MeshRenderer>();
        view.shadowCastingMode = ShadowCastingMode.Off;
        view.receiveShadows = false;
        view.lightProbeUsage = LightProbeUsage.Off;
        view.reflectionProbeUsage = ReflectionProbeUsage.Off;
        view.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
        // When FxArt is ready, the banded trail material is used and uv.x carries age. Otherwise a
        // soft-disc glow is used with a constant uv.x of 0.5.
        banded = FxArt.Ready;
        if (banded) material = FxArt.Mat(FxArt.Trail, false, 5f, 0.12f, 1.35f, 1.05f, 0.18f, 0.38f, true);
        else {
            material = new Material(Art.ParticleUnlit);
            material.SetTexture("_BaseMap", Art.Tex("softdisc"));
            material.SetTexture("_MainTex", Art.Tex("softdisc"));
            material.SetColor("_BaseColor", Color.white);
            material.SetColor("_Color", Color.white);
            Art.MakeGlow(material);
        }
        material.name = "Borealis ribbon31 light";
        material.hideFlags = HideFlags.DontSave;
        material.renderQueue = (int)RenderQueue.Transparent + 10;
        view.sharedMaterial = material;
        // Stays hidden until Draw produces triangles.
        view.enabled = false;
    }
    /// <summary>
    /// Only resets the count. Old entries are overwritten, not cleared.
    /// </summary>
    public void Begin() { count = 0; }
    public void Point(Vector3 position, float expires) {
        // Points past capacity and points with NaN or infinite values are dropped silently.
        if (count == Capacity || !Finite(position.x) || !Finite(position.y) || !Finite(position.z) || !Finite(expires)) return;
        points[count] = position; until[count++] = expires;
    }
    static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    void LateUpdate() { if (drawnAt != Time.time) Draw(Time.time); }
    public void Draw(float now) {
        if (!mesh || !view) return;
        drawnAt = now;
        vertices.Clear(); normals.Clear(); uv.Clear(); colors.Clear(); triangles.Clear();
        // Only leading expired points are skipped. An expired point later in the list breaks the
        // connection through Connected instead.
        int first = 0; while (first < count && until[first] <= now) first++;
        if (first < count) {
            // Vertices are stored relative to the first live point, and the object sits there
            // unrotated.
            origin = points[first];
            transform.position = origin; transform.rotation = Quaternion.identity;
            for (int start = first; start + 1 < count; ) {
                int end = start;
                // A run ends at a gap or at a turn sharper than a dot product of -0.2 (about
                // 102°). The next run starts at that break point, so the two runs share it.
                while (end + 1 < count && Connected(end, end + 1, now)) {
                    if (end > start && Vector3.Dot(Direction(end - 1, end), Direction(end, end + 1)) < -.2f) break;
                    end++;
                }
                if (end > start) BuildRun(start, end, now);
                // A point that cannot connect to anything is stepped over.
                start = end > start ? end : start + 1;
            }
        }
        mesh.Clear(false);
        // An empty mesh hides the renderer rather than submitting nothing.
        view.enabled = triangles.Count != 0;
        if (!view.enabled) return;
        mesh.SetVertices(vertices); mesh.SetNormals(normals); mesh.SetColors(colors); mesh.SetUVs(0, uv);
        mesh.SetTriangles(triangles, 0, false); mesh.RecalculateBounds();
    }
    bool Connected(int a, int b, float now) {
        // Both points must be alive, and b must expire later than a by at most 0.45 s.
        if (until[a] <= now || until[b] <= now || until[b] - until[a] > MaxSampleGap || until[b] <= until[a]) return false;
        Vector3 d = points[b] - points[a];
        float flat = d.x * d.x + d.z * d.z;
        // The vertical step must be at most 0.6, and the horizontal step must lie between 0.015
        // and MaxGap.
        return Mathf.Abs(d.y) <= .6f && flat > .015f * .015f && flat <= MaxGap * MaxGap;
    }
    /// <summary>
    /// Direction on the ground plane only. Height is ignored.
    /// </summary>
    Vector3 Direction(int a, int b) { Vector3 d = points[b] - points[a]; d.y = 0; return d.normalized; }
    void BuildRun(int start, int end, float now) {
        distance[start] = 0f;
        for (int i = start; i <= end; i++) {
            Vector3 before = i == start ? Direction(i, i + 1) : Direction(i - 1, i);
            Vector3 after = i == end ? before : Direction(i, i + 1);
            Vector3 nb = new Vector3(-before.z, 0, before.x), na = new Vector3(-after.z, 0, after.x);
            // The side is the average of the incoming and outgoing normals. Run ends use their
            // single segment's normal.
            sides[i] = (nb + na).normalized;
            // Widens corners: a 90° turn gives 1 / cos 45° ≈ 1.41, which the cap cuts to 1.35.
            miters[i] = Mathf.Min(1.35f, 1f / Mathf.Max(.65f, Vector3.Dot(sides[i], na)));
            // Cumulative horizontal arc length, used for taper and weave.
            if (i > start) { Vector3 d = points[i] - points[i - 1]; d.y = 0f; distance[i] = distance[i - 1] + d.magnitude; }
        }
        float length = distance[end];
        // Layer 0 is the wide lilac base. Layer 1 is the thin cyan core, lifted 0.004 above it and
        // weaving sideways.
        for (int layer = 0; layer < 2; layer++) {
            int previous = -1;
            for (int seg = start; seg < end; seg++)
            for (int sub = seg == start ? 0 : 1; sub <= Subdivisions; sub++) {
                float u = sub / (float)Subdivisions;
                Vector3 p = Vector3.Lerp(points[seg], points[seg + 1], u) - origin;
                Vector3 side = Vector3.Lerp(sides[seg], sides[seg + 1], u).normalized;
                float p_pos = Mathf.Lerp(distance[seg], distance[seg + 1], u);
                // age is the time left until expiry, and left is that time as a fraction of
                // Lifetime.
                float age = Mathf.Max(0f, Mathf.Lerp(until[seg], until[seg + 1], u) - now);
                float left = Mathf.Clamp01(age / Lifetime), aged = 1f - left;
                // The width and alpha ramp up over 0.32 units from each end of the run.
                float taper = Mathf.SmoothStep(0f, 1f, Mathf.Min(p_pos, length - p_pos) / .32f);
                // Fades out over the last 0.7 s before expiry and dims with the square root of the
                // time left.
                float life = Mathf.SmoothStep(0f, 1f, age / .7f) * Mathf.Sqrt(left);
                float width = (layer == 0 ? .34f : .115f) * (.4f + .6f * Mathf.Sqrt(left)) * (.08f + .92f * taper);
                float miter = Mathf.Lerp(miters[seg], miters[seg + 1], u);
                // The weave phase moves in 1/15-second steps.
                float weave = layer == 0 ? 0f : Mathf.Sin(p_pos * 4.8f - Mathf.Floor(now * 15f) / 15f * 2f) * .022f * taper;
                p += side * weave + Vector3.up * (layer == 0 ? .18f : .184f);
                Color colour = layer == 0 ? Lilac : Cyan;
                colour.a = (layer == 0 ? .52f : .82f) * life * taper;
                int base0 = vertices.Count;
                Vector3 offset = side * (width * .5f * miter);
                vertices.Add(p - offset); vertices.Add(p + offset);
                normals.Add(Vector3.up); normals.Add(Vector3.up);
                float cross = banded ? aged : .5f;
                uv.Add(new Vector3(cross, 0, aged)); uv.Add(new Vector3(cross, 1, aged));
                colors.Add(colour); colors.Add(colour);
                // Two triangles join this sample pair to the previous one. previous is reset for
                // each layer so the two layers are never joined.
                if (previous >= 0) { triangles.Add(previous); triangles.Add(previous + 1); triangles.Add(base0 + 1); triangles.Add(previous); triangles.Add(base0 + 1); triangles.Add(base0); }
                previous = base0;
            }
        }
    }
    void OnDestroy() {
        // DestroyImmediate is used outside play mode, where Destroy is not allowed.
        if (mesh) { if (Application.isPlaying) Destroy(mesh); else DestroyImmediate(mesh); }
        if (material) {
            if (Application.isPlaying) Destroy(material);
            else DestroyImmediate(material);
        }
    }
}
}
