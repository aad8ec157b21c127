/*
 * Builds a WolfRig whose body comes from a per-stage JSON text asset, and falls back to
 * WolfRig.Build with a recorded reason whenever the scale, stage, asset or build is rejected.
 * Create asks TryResource for a Resource; on the first request for a stage, TryResource loads the
 * JSON, Validate checks its nodes, meshes, surfaces and triangles, and BuildResource turns it into
 * shared Mesh objects plus optional outline hulls from BuildHull. Successes and failures are kept
 * in static tables, so each stage is loaded at most once while those tables live. Create then
 * instantiates the handle and authored transforms, attaches meshes with palette materials from
 * MaterialFor, finds paws and tail chains by name, and hands them to a PipBlockMotion08 that
 * StepMotion advances once per new rig reference sample.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;

namespace Jalsafen
{
    /// <summary>Recorded presentation of every node in a production Pip mesh (concept 04 Akari).</summary>
    public sealed class PipBlockArt08 : MonoBehaviour
    {
        /// <summary>
        /// JSON node record: p and s must hold 3 finite floats and q 4 floats forming a near-unit
        /// quaternion; parent must name a handle or an earlier node.
        /// </summary>
        [Serializable] public sealed class NodeData { public string name; public string parent; public float[] p; public float[] q; public float[] s; }
        [Serializable] public sealed class SurfaceData { public string name; public int[] triangles; }
        /// <summary>
        /// Flattened vertex streams: p and n hold xyz triples and uv holds pairs, all for the same
        /// vertex count; each surface's triangles index into this mesh only, and outline asks
        /// BuildResource for a hull.
        /// </summary>
        [Serializable] public sealed class MeshData
        {
            public string name, node;
            public float[] p, n, uv;
            public SurfaceData[] surfaces;
            public bool outline;
        }
        /// <summary>
        /// Root of one stage asset, read by JsonUtility; Validate pins version, stage, key, concept
        /// fields, tail count and ground offset before anything is built.
        /// </summary>
        [Serializable] public sealed class StageData
        {
            public int version; public int stage; public int tailCount;
            public string key, conceptId, conceptName, conceptSource;
            public float referenceScale, groundOffset, outlineWidth;
            public NodeData[] nodes; public MeshData[] meshes;
            public float[] boundsMin, boundsMax;
        }
        /// <summary>
        /// Shared per-stage build result: meshes and hulls are parallel to data.meshes, a hull
        /// entry may be null, and bounds are in reference units before any instance scale.
        /// </summary>
        sealed class Resource
        {
            internal StageData data;
            internal Mesh[] meshes;
            internal Mesh[] hulls;
            internal Bounds bounds;
            internal int triangles, vertices, hullTriangles;
        }

        /// <summary>
        /// Indexed by stage 0 to 3; the key must match the asset's key field and forms the
        /// Resources path.
        /// </summary>
        static readonly string[] Keys = { "kit", "fox", "spirit", "kitsune" };
        /// <summary>
        /// Required tail chain count per stage; the largest, 9, matches the nine chain digits
        /// TailName accepts.
        /// </summary>
        static readonly int[] TailCounts = { 1, 2, 3, 9 };
        /// <summary>
        /// Order matters: body must come first because every later handle is parented to it, both
        /// in Create and in BuildResource's matrix table.
        /// </summary>
        static readonly string[] HandleNames = { "body", "head", "tail", "leg0", "leg1", "leg2", "leg3" };
        /// <summary>
        /// Parallel to HandleNames, in reference units; Create multiplies them by the instance
        /// scale, BuildResource uses them unscaled.
        /// </summary>
        static readonly Vector3[] HandlePositions = {
            new Vector3(0f, .62f, 0f), new Vector3(0f, .2f, .6f), new Vector3(0f, .12f, -.55f),
            new Vector3(-.17f, -.15f, .38f), new Vector3(.17f, -.15f, .38f), new Vector3(-.17f, -.15f, -.38f), new Vector3(.17f, -.15f, -.38f)
        };
        /// <summary>
        /// The seven palette surfaces; each one has a case in MaterialFor.
        /// </summary>
        static readonly HashSet<string> SurfaceNames = new HashSet<string>(new[] { "fur", "belly", "dark", "eye", "inner", "tip", "furLight" }, StringComparer.Ordinal);
        /// <summary>
        /// Matches tail node names such as tail3_b, capturing one chain digit 0 to 8 and one
        /// segment letter a to d.
        /// </summary>
        static readonly Regex TailName = new Regex("^tail([0-8])_([a-d])$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Static caches shared by all instances; a stage present in FailedByStage is never
        /// reloaded.
        /// </summary>
        static readonly Dictionary<int, Resource> ResourcesByStage = new Dictionary<int, Resource>();
        static readonly Dictionary<int, string> FailedByStage = new Dictionary<int, string>();
        /// <summary>
        /// Keys of stage plus reason, so each distinct fallback warning is logged only once.
        /// </summary>
        static readonly HashSet<string> Warned = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Name-to-transform map for this instance, filled by Create with handles first and then
        /// authored nodes; it stays empty on fallback rigs.
        /// </summary>
        readonly Dictionary<string, Transform> nodes = new Dictionary<string, Transform>(StringComparer.Ordinal);
        PipBlockMotion08 motion;
        /// <summary>
        /// Last rig.ReferenceSamples value consumed, so StepMotion poses at most once per sample.
        /// </summary>
        int lastMotionSample;

        /// <summary>
        /// IsAuthored is false on fallback rigs, where Status carries the rejection reason and the
        /// authored fields keep their defaults.
        /// </summary>
        public bool IsAuthored { get; private set; }
        public string Status { get; private set; }
        public string ResourceKey { get; private set; }
        public string ConceptId { get; private set; }
        public int Stage { get; private set; }
        public int TailCount { get; private set; }
        public int TriangleCount { get; private set; }
        public int VertexCount { get; private set; }
        public int OutlineTriangles { get; private set; }
        public float ActualScale { get; private set; }
        public float ReferenceScale { get; private set; }
        public float GroundOffset { get; private set; }
        public Bounds ModelBounds { get; private set; }
        /// <summary>
        /// Empty arrays are the defaults that fallback rigs keep, except Legs, which Fallback fills
        /// from the rig.
        /// </summary>
        public Transform[][] TailChains { get; private set; } = Array.Empty<Transform[]>();
        public Transform[] Paws { get; private set; } = Array.Empty<Transform>();
        public Transform[] Legs { get; private set; } = Array.Empty<Transform>();
        public MeshFilter[] BodyMeshes { get; private set; } = Array.Empty<MeshFilter>();
        public MeshRenderer[] BodyRenderers { get; private set; } = Array.Empty<MeshRenderer>();
        public PipBlockMotion08 Motion { get { return motion; } }
        public float GroundPlaneY
        {
            // With a parent, the ground is the parent's height; otherwise the offset applied by
            // RestorePresentationOffset is added back, so for offset .06 and scale 2 a root at y
            // -.12 reports 0.
            get { return transform.parent ? transform.parent.position.y : transform.position.y + (GroundOffset * ActualScale); }
        }
        /// <summary>
        /// A null name returns null instead of reaching the dictionary.
        /// </summary>
        public Transform FindNode(string name) { Transform t; return name != null && nodes.TryGetValue(name, out t) ? t : null; }
        /// <summary>
        /// Out-of-range stages yield a marker string rather than throwing, so fallback status text
        /// can still include a path.
        /// </summary>
        public static string PathForStage(int stage) { return stage >= 0 && stage < 4 ? "JalsafenArt/Pip08/" + Keys[stage] : "invalid-stage"; }
        public static PipBlockArt08 View(WolfRig rig) { return rig ? rig.GetComponent<PipBlockArt08>() : null; }

        public static WolfRig Create(Transform parent, Color fur, Color belly, float scale, Color? eyeGlow, int stage)
        {
            // Accepts scales above .01 up to 8; anything else becomes 1 and is also reported,
            // since NaN compares unequal even to itself and still triggers the invalid-scale path.
            float actualScale = Finite(scale) && scale > .01f && scale <= 8f ? scale : 1f;
            Resource resource; string status;
            if (actualScale != scale || stage < 0 || stage > 3 || !TryResource(stage, out resource, out status))
            {
                status = actualScale != scale ? "invalid production scale" : stage < 0 || stage > 3 ? "invalid stage " + stage : FailedByStage[stage];
                return Fallback(parent, fur, belly, actualScale, eyeGlow, stage, status);
            }

            GameObject go = null;
            try
            {
                // The object stays inactive while components and children are added, and is
                // activated only at the end, after layers are set.
                go = new GameObject("WolfRig");
                go.SetActive(false);
                go.transform.SetParent(parent, false);
                WolfRig rig = go.AddComponent<WolfRig>();
                PipBlockArt08 authored = go.AddComponent<PipBlockArt08>();
                authored.Stage = stage;
                authored.ActualScale = actualScale;
                authored.ReferenceScale = resource.data.referenceScale;
                authored.GroundOffset = resource.data.groundOffset;
                authored.ResourceKey = PathForStage(stage);
                authored.ConceptId = resource.data.conceptId;
                authored.TailCount = resource.data.tailCount;
                authored.TriangleCount = resource.triangles;
                authored.VertexCount = resource.vertices;
                authored.OutlineTriangles = resource.hullTriangles;

                // Handle 0 is body, parented to the root; the rest hang under body, which exists
                // by then because it was added first.
                for (int h = 0; h < HandleNames.Length; h++)
                {
                    Transform p = h == 0 ? go.transform : authored.nodes["body"];
                    authored.nodes.Add(HandleNames[h], HumanoidRig.Pivot(HandleNames[h], p, HandlePositions[h] * actualScale));
                }
                rig.body = authored.nodes["body"]; rig.head = authored.nodes["head"]; rig.tail = authored.nodes["tail"];
                for (int leg = 0; leg < 4; leg++) rig.legs[leg] = authored.nodes["leg" + leg];
                authored.Legs = rig.legs;
                // Validate guarantees each parent is a handle or an earlier node, so the parent
                // lookup always finds an already created transform; only positions are scaled,
                // rotations and local scales come straight from the asset.
                for (int i = 0; i < resource.data.nodes.Length; i++)
                {
                    NodeData n = resource.data.nodes[i];
                    Transform t = HumanoidRig.Pivot(n.name, authored.nodes[n.parent], V(n.p) * actualScale);
                    t.localRotation = Q(n.q); t.localScale = V(n.s);
                    authored.nodes.Add(n.name, t);
                }

                // One mesh object per MeshData, sharing the cached Mesh; the object's local scale
                // applies the instance scale to vertices kept in reference units.
                var bodyMeshes = new MeshFilter[resource.meshes.Length];
                var bodyRenderers = new MeshRenderer[bodyMeshes.Length];
                for (int i = 0; i < bodyMeshes.Length; i++)
                {
                    MeshData d = resource.data.meshes[i];
                    Material[] materials = new Material[d.surfaces.Length];
                    for (int s = 0; s < materials.Length; s++) materials[s] = MaterialFor(d.surfaces[s].name, fur, belly, eyeGlow);
                    GameObject mesh = Art.MeshObject("geo_" + d.name, resource.meshes[i], materials, authored.nodes[d.node], Vector3.zero, true);
                    mesh.transform.localScale = Vector3.one * actualScale;
                    bodyMeshes[i] = mesh.GetComponent<MeshFilter>(); bodyRenderers[i] = mesh.GetComponent<MeshRenderer>();
                    // Hull entries are null when outline is off or every surface is eye; the
                    // outline child inherits the mesh object's scale and gets no shadows or
                    // probes.
                    if (resource.hulls[i])
                    {
                        MeshRenderer outline = Art.MeshObject("outline", resource.hulls[i], Art.Outline, mesh.transform, Vector3.zero, false).GetComponent<MeshRenderer>();
                        outline.receiveShadows = false;
                        outline.lightProbeUsage = LightProbeUsage.Off;
                        outline.reflectionProbeUsage = ReflectionProbeUsage.Off;
                    }
                }
                authored.BodyMeshes = bodyMeshes; authored.BodyRenderers = bodyRenderers;
                // Paw and tail lookups throw on duplicate or broken names, which the catch below
                // turns into a fallback.
                authored.Paws = FindPaws(go.transform);
                authored.TailChains = FindTailChains(go.transform);
                // Cached bounds are in reference units, so center and size are scaled to match
                // this instance.
                authored.ModelBounds = new Bounds(resource.bounds.center * actualScale, resource.bounds.size * actualScale);
                authored.RestorePresentationOffset();
                authored.motion = new PipBlockMotion08(authored.TailChains, authored.BodyMeshes, actualScale, authored.Paws, rig.transform);
                // Starting from the rig's current sample means the first StepMotion poses only
                // after the rig produces a new one.
                authored.lastMotionSample = rig.ReferenceSamples;
                authored.IsAuthored = true;
                authored.Status = "authored08/04-Akari";

                // Every descendant, including inactive ones, takes the parent's layer, or layer 0
                // with no parent.
                int layer = parent ? parent.gameObject.layer : 0;
                foreach (Transform t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
                go.SetActive(true);
                return rig;
            }
            catch (Exception e)
            {
                // A partly built object is deactivated and destroyed, deferred in play mode and
                // immediate in edit mode, before the fallback rig is built in its place.
                if (go)
                {
                    go.SetActive(false);
                    if (Application.isPlaying) UnityEngine.Object.Destroy(go); else UnityEngine.Object.DestroyImmediate(go);
                }
                return Fallback(parent, fur, belly, actualScale, eyeGlow, stage, "build failed: " + e.Message);
            }
        }

        /// <summary>
        /// Builds the stock rig and attaches a marker component recording stage, scale, key and
        /// reason, so callers can check IsAuthored and Status either way.
        /// </summary>
        static WolfRig Fallback(Transform parent, Color fur, Color belly, float scale, Color? eyeGlow, int stage, string reason)
        {
            WolfRig rig = WolfRig.Build(parent, fur, belly, scale, eyeGlow);
            PipBlockArt08 a = rig.gameObject.AddComponent<PipBlockArt08>();
            a.Stage = stage; a.ActualScale = scale; a.ResourceKey = PathForStage(stage);
            a.Status = "production fallback: " + reason; a.IsAuthored = false;
            a.Legs = rig.legs;
            if (Warned.Add(stage + ":" + reason)) Debug.LogWarning("[PipBlockArt08] " + a.ResourceKey + ": " + a.Status);
            return rig;
        }

        /// <summary>
        /// Lowers the root by the ground offset times scale, for example -.06 at scale 1;
        /// GroundPlaneY relies on this to recover the ground height.
        /// </summary>
        public void RestorePresentationOffset()
        {
            Vector3 p = transform.localPosition;
            p.y = -GroundOffset * ActualScale;
            transform.localPosition = p;
        }

        /// <summary>
        /// Skips fallback rigs, disabled components, rigs without reference locomotion,
        /// non-positive steps and repeated calls within the same rig sample.
        /// </summary>
        public void StepMotion(float dt, WolfRig rig)
        {
            if (!IsAuthored || !enabled || !rig || !rig.enabled || !rig.enableReferenceLocomotion || motion == null || dt <= 0f || rig.ReferenceSamples == lastMotionSample) return;
            lastMotionSample = rig.ReferenceSamples;
            motion.Pose(dt, rig, GroundPlaneY);
        }
        public void ResetMotion() { if (motion != null) motion.Reset(); }

        /// <summary>
        /// Looks for descendants named paw0 to paw3, inactive ones included; missing paws stay null
        /// in their slot and a second node with the same name throws.
        /// </summary>
        public static Transform[] FindPaws(Transform root)
        {
            Transform[] feet = new Transform[4];
            if (root)
            {
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                    for (int leg = 0; leg < 4; leg++)
                        if (t.name == "paw" + leg) { if (feet[leg]) throw new InvalidOperationException("Duplicate authored paw node " + t.name); feet[leg] = t; }
            }
            return feet;
        }

        /// <summary>
        /// Groups matching descendants by chain digit and segment letter in sorted dictionaries, so
        /// ascending keys come out in order regardless of hierarchy traversal order.
        /// </summary>
        public static Transform[][] FindTailChains(Transform root)
        {
            SortedDictionary<int, SortedDictionary<int, Transform>> chains = new SortedDictionary<int, SortedDictionary<int, Transform>>();
            if (root)
            {
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                {
                    Match m = TailName.Match(t.name);
                    if (!m.Success) continue;
                    // Digits and letters are turned into zero-based indices by character
                    // subtraction, so tail2_c becomes chain 2, segment 2.
                    int chain = m.Groups[1].Value[0] - '0'; int segment = m.Groups[2].Value[0] - 'a';
                    SortedDictionary<int, Transform> byIndex;
                    if (!chains.TryGetValue(chain, out byIndex)) { byIndex = new SortedDictionary<int, Transform>(); chains.Add(chain, byIndex); }
                    if (byIndex.ContainsKey(segment)) throw new InvalidOperationException("Duplicate tail node " + t.name);
                    byIndex.Add(segment, t);
                }
            }
            var ordered = new Transform[chains.Count][];
            int index = 0;
            foreach (var chain in chains)
            {
                // Chains must run 0, 1, 2 and so on without gaps, and each needs at least three
                // segments; tail0_a, tail0_b and tail0_d pass the count test but fail below
                // because the third key is 3, not 2.
                if (chain.Key != index || chain.Value.Count < 3) throw new InvalidOperationException("Non-contiguous or incomplete tail chain.");
                var segments = new Transform[chain.Value.Count]; int s = 0;
                foreach (var segment in chain.Value) { if (segment.Key != s) throw new InvalidOperationException("Missing tail segment."); segments[s++] = segment.Value; }
                ordered[index++] = segments;
            }
            return ordered;
        }

        /// <summary>
        /// Returns cached data when all its meshes are alive; a destroyed mesh turns the stage into
        /// a recorded failure, so later calls fail fast instead of rebuilding.
        /// </summary>
        static bool TryResource(int stage, out Resource resource, out string status)
        {
            resource = null; status = "invalid stage";
            if (stage < 0 || stage > 3) return false;
            if (ResourcesByStage.TryGetValue(stage, out resource))
            {
                // Only body meshes are checked here; hulls are not.
                foreach (Mesh mesh in resource.meshes)
                    if (!mesh)
                    {
                        status = "cached authored mesh was destroyed"; FailedByStage[stage] = status; ResourcesByStage.Remove(stage); resource = null; return false;
                    }
                status = "authored08"; return true;
            }
            // Earlier failures are returned with their stored message without touching the asset
            // again.
            if (FailedByStage.TryGetValue(stage, out status)) return false;
            try
            {
                TextAsset text = Resources.Load<TextAsset>(PathForStage(stage));
                if (!text) throw new FormatException("missing authored JSON");
                StageData data = JsonUtility.FromJson<StageData>(text.text);
                Validate(data, stage);
                resource = BuildResource(data);
                ResourcesByStage.Add(stage, resource);
                status = "authored08";
                return true;
            }
            catch (Exception e) { status = e.Message; FailedByStage[stage] = status; return false; }
        }

        // Resource validation
        static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        /// <summary>
        /// Every validation rule throws FormatException with its reason, which TryResource stores
        /// as the stage status.
        /// </summary>
        static void Need(bool passed, string reason) { if (!passed) throw new FormatException(reason); }
        static Vector3 V(float[] values, int offset = 0) { return new Vector3(values[offset], values[offset + 1], values[offset + 2]); }
        /// <summary>
        /// Normalizes the stored quaternion; Validate has already required its squared length
        /// within .002 of 1.
        /// </summary>
        static Quaternion Q(float[] values) { return new Quaternion(values[0], values[1], values[2], values[3]).normalized; }
        /// <summary>
        /// Requires exactly the given length and only finite values; a null array fails the length
        /// check.
        /// </summary>
        static void Floats(float[] values, int length, string field)
        {
            Need(values != null && values.Length == length, field + " length");
            foreach (float v in values) Need(Finite(v), field + " nonfinite");
        }
        static void Validate(StageData d, int stage)
        {
            // A null document fails here before any field is read.
            Need(d != null && d.version == 1 && d.stage == stage && d.key == Keys[stage], "stage/version/key mismatch");
            Need(d.conceptId == "04" && d.conceptName == "Akari" && d.conceptSource == "04-akari.png", "asset is not the selected 04 Akari concept");
            Need(d.tailCount == TailCounts[stage], "production tail count mismatch");
            // The ground offset must equal .06 within 1e-5.
            Need(Finite(d.referenceScale) && d.referenceScale > 0f && Mathf.Abs(d.groundOffset - .06f) <= 1e-5f, "invalid reference scale/production ground offset");
            // At least seven nodes are needed, matching the handle count, with at most 128 nodes
            // and between 1 and 128 meshes.
            Need(d.nodes != null && d.nodes.Length >= HandleNames.Length && d.nodes.Length <= 128 && d.meshes != null && d.meshes.Length > 0 && d.meshes.Length <= 128, "node/mesh count");
            // Zero means use BuildResource's default width; otherwise the width must lie in (0,
            // .08].
            Need(d.outlineWidth == 0f || (Finite(d.outlineWidth) && d.outlineWidth > 0f && d.outlineWidth <= .08f), "outline width");
            Floats(d.boundsMin, 3, "boundsMin"); Floats(d.boundsMax, 3, "boundsMax");
            for (int i = 0; i < 3; i++) Need(d.boundsMax[i] > d.boundsMin[i], "empty model bounds");
            // Starts as the handle names and grows with each accepted node, so a parent must be a
            // handle or appear earlier in the list, and Add rejects any name reused from a handle
            // or earlier node.
            var handles = new HashSet<string>(HandleNames, StringComparer.Ordinal);
            var names = new Dictionary<string, NodeData>(StringComparer.Ordinal);
            foreach (NodeData n in d.nodes)
            {
                Need(n != null && !string.IsNullOrEmpty(n.name) && handles.Contains(n.parent) && handles.Add(n.name), "duplicate node or parent not preceding child");
                Floats(n.p, 3, n.name + ".p"); Floats(n.q, 4, n.name + ".q"); Floats(n.s, 3, n.name + ".s");
                float qmag = 0f; foreach (float v in n.q) qmag += v * v;
                Need(Mathf.Abs(qmag - 1f) <= .002f && n.s[0] > 0f && n.s[1] > 0f && n.s[2] > 0f, "node quaternion/scale");
                names.Add(n.name, n);
            }
            // Each paw must hang directly under its leg at (0, -.41, 0) with identity rotation and
            // unit scale.
            for (int leg = 0; leg < 4; leg++)
            {
                NodeData paw; Need(names.TryGetValue("paw" + leg, out paw), "missing paw" + leg);
                Need(paw.parent == "leg" + leg && Vector3.Distance(V(paw.p), new Vector3(0f, -.41f, 0f)) <= 1e-5f && Quaternion.Angle(Q(paw.q), Quaternion.identity) <= .01f && Vector3.Distance(V(paw.s), Vector3.one) <= 1e-5f, "production paw pivot changed");
            }
            int tailNodes = 0;
            // For each chain, segments a to c are required and d is optional; a present segment
            // must be parented to tail for a, or to the previous letter otherwise.
            for (int c = 0; c < d.tailCount; c++) for (int s = 0; s < 4; s++)
            {
                string name = "tail" + c + "_" + (char)('a' + s);
                NodeData node;
                if (!names.TryGetValue(name, out node)) { Need(s == 3, "missing tail segment " + name); continue; }
                Need(node.parent == (s == 0 ? "tail" : "tail" + c + "_" + (char)('a' + s - 1)), "tail segment parent mismatch"); tailNodes++;
            }
            // Counting every name that matches TailName catches extra tail nodes beyond tailCount,
            // such as tail2_a when only two chains are declared.
            int tailCount = 0; foreach (string name in names.Keys) if (TailName.IsMatch(name)) tailCount++;
            Need(tailCount == tailNodes, "unexpected tail index");

            var seen = new HashSet<string>(StringComparer.Ordinal);
            int totalVertices = 0, totalTriangles = 0;
            foreach (MeshData m in d.meshes)
            {
                // Mesh names must be unique and each must attach to a handle or an authored node.
                Need(m != null && !string.IsNullOrEmpty(m.name) && seen.Add(m.name) && handles.Contains(m.node), "mesh name/node");
                Need(m.p != null && m.p.Length >= 9 && m.p.Length % 3 == 0, "mesh positions");
                int count = m.p.Length / 3; totalVertices += count;
                // Vertex and triangle totals add up across all meshes of the stage, so the caps of
                // 32768 vertices and 16384 triangles apply to the whole model.
                Need(totalVertices <= 32768, "authored vertex safety bound");
                Floats(m.p, count * 3, m.name + ".p"); Floats(m.n, count * 3, m.name + ".n"); Floats(m.uv, count * 2, m.name + ".uv");
                // This runs after Floats has confirmed the normal array length, so each indexed
                // triple exists.
                for (int v = 0; v < count; v++) Need(Mathf.Abs(V(m.n, v * 3).magnitude - 1f) <= .02f, "nonunit mesh normal");
                Need(m.surfaces != null && m.surfaces.Length > 0 && m.surfaces.Length <= SurfaceNames.Count, "mesh surfaces");
                var surfaces = new HashSet<string>(StringComparer.Ordinal);
                foreach (SurfaceData s in m.surfaces)
                {
                    // A mesh may use each palette surface once, and each surface needs a non-empty
                    // triangle list whose length is a multiple of 3.
                    Need(s != null && SurfaceNames.Contains(s.name) && surfaces.Add(s.name) && s.triangles != null && s.triangles.Length > 0 && s.triangles.Length % 3 == 0, "invalid palette surface/triangles");
                    totalTriangles += s.triangles.Length / 3;
                    Need(totalTriangles <= 16384, "authored triangle safety bound");
                    foreach (int i in s.triangles) Need(i >= 0 && i < count, "triangle index");
                    for (int ti = 0; ti < s.triangles.Length; ti += 3)
                    {
                        int a = s.triangles[ti], b = s.triangles[ti + 1], c = s.triangles[ti + 2];
                        // The cross product of the two edges from a gives the face direction; a
                        // near-zero result means a degenerate triangle, and the face must point
                        // within about 37 degrees of the averaged vertex normals, so a reversed
                        // winding fails.
                        Vector3 geo = Vector3.Cross(V(m.p, b * 3) - V(m.p, a * 3), V(m.p, c * 3) - V(m.p, a * 3));
                        Need(geo.sqrMagnitude > 1e-14f && Vector3.Dot(geo.normalized, (V(m.n, a * 3) + V(m.n, b * 3) + V(m.n, c * 3)).normalized) > .8f, "degenerate triangle or normal/winding mismatch");
                    }
                }
            }
        }

        static Resource BuildResource(StageData data)
        {
            // Meshes created here are tracked in owned so that a failure anywhere destroys all of
            // them.
            var resource = new Resource { data = data, meshes = new Mesh[data.meshes.Length], hulls = new Mesh[data.meshes.Length] };
            var owned = new List<Mesh>();
            try
            {
                // World matrices are built in reference units, handles first, so bounds can be
                // compared against the asset's recorded bounds; parents resolve because Validate
                // enforced their order.
                var world = new Dictionary<string, Matrix4x4>(StringComparer.Ordinal);
                for (int i = 0; i < HandleNames.Length; i++)
                    world.Add(HandleNames[i], (i == 0 ? Matrix4x4.identity : world["body"]) * Matrix4x4.Translate(HandlePositions[i]));
                foreach (NodeData n in data.nodes) world.Add(n.name, world[n.parent] * Matrix4x4.TRS(V(n.p), Q(n.q), V(n.s)));
                bool hasBounds = false; Bounds bounds = default(Bounds);
                for (int i = 0; i < data.meshes.Length; i++)
                {
                    MeshData d = data.meshes[i];
                    int count = d.p.Length / 3; Vector3[] pos = new Vector3[count], nor = new Vector3[count]; Vector2[] uv = new Vector2[count];
                    for (int v = 0; v < count; v++)
                    {
                        pos[v] = V(d.p, v * 3); nor[v] = V(d.n, v * 3); uv[v] = new Vector2(d.uv[v * 2], d.uv[v * 2 + 1]);
                        Vector3 authored = world[d.node].MultiplyPoint3x4(pos[v]);
                        // The first vertex seeds a zero-size box and every later one expands it.
                        if (hasBounds) bounds.Encapsulate(authored); else { bounds = new Bounds(authored, Vector3.zero); hasBounds = true; }
                    }
                    var mesh = new Mesh { name = "PipBlock08_" + data.key + "_" + d.name, vertices = pos, normals = nor, uv = uv, subMeshCount = d.surfaces.Length };
                    owned.Add(mesh);
                    resource.meshes[i] = mesh; resource.vertices += count;
                    // Triangles are set without recalculating bounds, and bounds are recalculated
                    // once after all surfaces are added.
                    for (int s = 0; s < d.surfaces.Length; s++) { mesh.SetTriangles(d.surfaces[s].triangles, s, false); resource.triangles += d.surfaces[s].triangles.Length / 3; }
                    mesh.RecalculateBounds();
                    if (d.outline)
                    {
                        // An outlineWidth of 0 falls back to .025.
                        Mesh hull = BuildHull(d, pos, nor, data.outlineWidth > 0f ? data.outlineWidth : .025f, mesh.name);
                        resource.hulls[i] = hull;
                        if (hull) { owned.Add(hull); resource.hullTriangles += hull.triangles.Length / 3; }
                    }
                }
                // Actual vertex bounds must lie inside the recorded bounds with a .003 tolerance;
                // recorded bounds larger than the geometry are allowed.
                Need(hasBounds && bounds.min.x >= data.boundsMin[0] - .003f && bounds.min.y >= data.boundsMin[1] - .003f && bounds.min.z >= data.boundsMin[2] - .003f
                    && bounds.max.x <= data.boundsMax[0] + .003f && bounds.max.y <= data.boundsMax[1] + .003f && bounds.max.z <= data.boundsMax[2] + .003f, "metadata bounds do not contain actual authored vertices");
                resource.bounds = bounds;
                // Meshes are handed to KeepForSession only after the whole stage succeeds.
                foreach (Mesh mesh in owned) HumanoidRig.KeepForSession(mesh);
                return resource;
            }
            catch
            {
                // Partly built meshes are destroyed, then the exception is rethrown so TryResource
                // records its message.
                foreach (Mesh mesh in owned) if (mesh) { if (Application.isPlaying) UnityEngine.Object.Destroy(mesh); else UnityEngine.Object.DestroyImmediate(mesh); }
                throw;
            }
        }

        /// <summary>
        /// Returns null when every surface is eye, so outline-enabled meshes can end up without a
        /// hull.
        /// </summary>
        static Mesh BuildHull(MeshData source, Vector3[] p, Vector3[] normals, float width, string name)
        {
            var ordinary = new List<int>();
            foreach (SurfaceData s in source.surfaces) if (s.name != "eye") ordinary.AddRange(s.triangles);
            if (ordinary.Count == 0) return null;
            var used = new bool[p.Length]; foreach (int i in ordinary) used[i] = true;
            // Sum the normals of coincident ordinary vertices so split UV seams share one offset; eye triangles are left out of the hull.
            var group = new Dictionary<Vector3Int, Vector3>();
            for (int i = 0; i < p.Length; i++) if (used[i])
            {
                // Positions are bucketed at a 0.0001 grid, so x values 0.12341 and 0.12344 both
                // land in cell 1234.
                Vector3Int key = Vector3Int.RoundToInt(p[i] * 10000f);
                Vector3 sum; group.TryGetValue(key, out sum); group[key] = sum + normals[i];
            }
            var hull = new Vector3[p.Length];
            bool plantar = source.node == "paw0" || source.node == "paw1" || source.node == "paw2" || source.node == "paw3";
            for (int i = 0; i < p.Length; i++)
            {
                // Each used vertex moves outward along its bucket's summed normal by width;
                // opposite normals that cancel yield a zero vector and no offset, and unused
                // vertices stay in place but are not referenced.
                hull[i] = used[i] ? p[i] + group[Vector3Int.RoundToInt(p[i] * 10000f)].normalized * width : p[i];
                // On paw meshes the hull is kept at local y 0 or above, so a vertex at y .01 with
                // a downward normal and width .025 ends at 0 rather than -.015.
                if (plantar) hull[i].y = Mathf.Max(0f, hull[i].y);
            }
            var mesh = new Mesh { name = name + "_outline", vertices = hull, triangles = ordinary.ToArray() };
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Every name accepted by Validate has a case here, so the final throw is reached only by
        /// names outside the palette.
        /// </summary>
        static Material MaterialFor(string surface, Color fur, Color belly, Color? glow)
        {
            switch (surface)
            {
                case "fur": return Art.Mat("fur", fur, null, .05f);
                case "tip": case "belly": return Art.Mat("fur", belly, null, .05f);
                // furLight is 35 percent of the way from fur to belly, so fur (1,0,0) and belly
                // (0,0,1) give (.65,0,.35); inner is 20 percent from belly toward fur.
                case "furLight": return Art.Mat("fur", Color.Lerp(fur, belly, .35f), null, .05f);
                case "inner": return Art.Mat("fur", Color.Lerp(belly, fur, .2f), null, .05f);
                case "dark": return Art.Mat("white", Art.Hex("1a1420"), null, .05f);
                // Uses the supplied glow or a fixed default colour, and passes that colour scaled
                // by 1.6 as the third argument.
                case "eye": { Color c = glow ?? Art.Hex("ffcf4a"); return Art.Mat("white", c, new Color(c.r * 1.6f, c.g * 1.6f, c.b * 1.6f), .05f); }
            }
            throw new FormatException("Unknown authored palette surface " + surface);
        }
    }
}
