/*
 * Combines primitive anatomy shapes under a visual root into generated meshes and optional outline
 * shells. Box, Blob and Wedge append geometry to a group keyed by parent Transform, where each
 * distinct material gets its own submesh index; shapes large enough also go into that group's
 * silhouette builder. Finish builds one surface object per non-empty group, then ranks the
 * silhouettes and extrudes as many as a draw and triangle budget allows into outline objects. In
 * play mode, meshes are shared across instances through static caches keyed by content hash;
 * outside play mode, new meshes are handed to MobAnatomyMeshLifetime for destruction. Measure
 * counts renderers before and after, so Finish can report deltas; whether DisableOriginal runs
 * before Finish changes the outline budget, because Finish measures whichever renderers are
 * enabled at that moment.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Jalsafen
{
    /// <summary>
    /// Batches primitive-built enemy anatomy into one native mesh per rigid parent, with one submesh per material.
    /// </summary>
    public sealed class MobArtBatch
    {
        private readonly Transform visual;
        /// <summary>
        /// Captured at construction, so renderers added later, including the generated surfaces and
        /// outlines, are never disabled by DisableOriginal.
        /// </summary>
        private readonly Renderer[] original;
        private readonly int originalTriangles;
        private readonly int originalDraws;
        private readonly Dictionary<Transform, Group> groups = new Dictionary<Transform, Group>();
        /// <summary>
        /// Maps each hull handed out by this instance to its silhouette hash, letting Finish find
        /// the cache entry and the pre-extrusion size again.
        /// </summary>
        private readonly Dictionary<Mesh, ulong> hullKeys = new Dictionary<Mesh, ulong>();
        /// <summary>
        /// Static caches outlive every instance, so identical anatomy built by many mobs during
        /// play reuses one mesh.
        /// </summary>
        private static readonly Dictionary<ulong, Mesh> sharedSurfaces = new Dictionary<ulong, Mesh>();
        private static readonly Dictionary<ulong, Mesh> sharedHulls = new Dictionary<ulong, Mesh>();
        /// <summary>
        /// Bounds recorded before extrusion, because a cached hull's own bounds have already grown
        /// by the outline width.
        /// </summary>
        private static readonly Dictionary<ulong, Vector3> hullRawSize = new Dictionary<ulong, Vector3>();

        private sealed class Group
        {
            public Transform parent;
            public MeshBuilder mesh = new MeshBuilder().Tex(32);
            public MeshBuilder silhouette = new MeshBuilder();
            public readonly List<Material> materials = new List<Material>(4);
        }

        private sealed class OutlineCandidate
        {
            public GameObject surface;
            public Mesh hull;
        }

        public MobArtBatch(Transform visual)
        {
            this.visual = visual;
            original = visual.GetComponentsInChildren<Renderer>(true);
            Measure(visual, out originalTriangles, out originalDraws);
        }

        public void DisableOriginal() { DisableOriginalExcept(System.Array.Empty<Transform>()); }

        public void DisableOriginalExcept(params Transform[] retainedBranches)
        {
            foreach (var renderer in original)
            {
                if (!renderer) continue;
                // Only mesh and skinned renderers are touched; particle, line and other renderer
                // types stay on.
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) continue;
                bool retained = false;
                // Renderers with any material at queue 3000 or above (Unity's transparent range)
                // stay visible.
                foreach (var material in renderer.sharedMaterials)
                    if (material && material.renderQueue >= 3000) retained = true;
                if (renderer.name == "gear") retained = true;
                // A renderer is kept if it is a retained branch itself or lies anywhere beneath
                // one; null entries are ignored.
                for (int i = 0; i < retainedBranches.Length; i++)
                    if (retainedBranches[i] && (renderer.transform == retainedBranches[i] ||
                                               renderer.transform.IsChildOf(retainedBranches[i])))
                        retained = true;
                if (!retained) renderer.enabled = false;
            }
        }

        public Transform Pivot(string name, Transform parent, Vector3 local = default)
        {
            // The prefix is added only when missing, so "anatomy_head" and "head" both yield
            // "anatomy_head".
            var pivot = new GameObject(name.StartsWith("anatomy_") ? name : "anatomy_" + name).transform;
            pivot.SetParent(parent, false);
            pivot.localPosition = local;
            return pivot;
        }

        private MeshBuilder Use(Transform parent, Material material)
        {
            // Deduplication uses the material returned by CharacterArt.Surface, so inputs that map
            // to the same surface material share one submesh.
            material = CharacterArt.Surface(material);
            if (!groups.TryGetValue(parent, out var group))
            {
                group = new Group { parent = parent };
                groups.Add(parent, group);
            }
            // The submesh index equals the material's position in the group list, which keeps
            // submesh order matching the materials array that Finish passes to the renderer.
            int index = group.materials.IndexOf(material);
            if (index < 0)
            {
                index = group.materials.Count;
                group.materials.Add(material);
            }
            return group.mesh.Sub(index).Tex(CharacterArt.TextureSize(material));
        }

        public void Box(Transform parent, Vector3 center, Vector3 size, Material material,
            Vector3 angles = default, bool shade = true)
        {
            var rotation = Quaternion.Euler(angles);
            Use(parent, material).Box(center, size, rotation);
            if (shade && SilhouetteShape(size))
                groups[parent].silhouette.Box(center, size, rotation);
        }

        public void Blob(Transform parent, Vector3 center, Vector3 radius, int seed, Material material,
            float jitter = 0.06f, bool outline = true)
        {
            Use(parent, material).Blob(center, radius, seed, jitter, false);
            // The radius is doubled so the size test sees the blob's full extent, as Box and Wedge
            // do.
            if (outline && SilhouetteShape(radius * 2f))
                groups[parent].silhouette.Blob(center, radius, seed, jitter, false);
        }

        private static bool SilhouetteShape(Vector3 size)
        {
            size = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
            // A shape earns a silhouette if any face area reaches 0.012 or any side reaches 0.18.
            // For example, a 0.1 cube fails because its face area is 0.01 and its side is 0.1,
            // while a 0.2×0.02×0.02 rod passes on length.
            return Mathf.Max(size.x * size.y, Mathf.Max(size.y * size.z, size.x * size.z)) >= 0.012f ||
                   Mathf.Max(size.x, Mathf.Max(size.y, size.z)) >= 0.18f;
        }

        public void Wedge(Transform parent, Vector3 center, Vector3 size, float topScale,
            Material material, Vector3 angles = default, bool shade = true)
        {
            var builder = Use(parent, material);
            var rotation = Quaternion.Euler(angles);
            Vector3 h = size * 0.5f;
            var c = new Vector3[8];
            // Bit 0 of i chooses the x side, bit 1 the y side and bit 2 the z side; i = 7 gives
            // (h.x·s, h.y, h.z·s).
            for (int i = 0; i < 8; i++)
            {
                // Only top corners shrink in x and z, and the scale is clamped to at least 0.03 so
                // the top face never collapses to a point.
                float s = (i & 2) == 0 ? 1f : Mathf.Max(0.03f, topScale);
                c[i] = center + rotation * new Vector3(((i & 1) == 0 ? -h.x : h.x) * s,
                    (i & 2) == 0 ? -h.y : h.y, ((i & 4) == 0 ? -h.z : h.z) * s);
            }
            WedgeFaces(builder, c);
            if (shade && SilhouetteShape(size)) WedgeFaces(groups[parent].silhouette, c);
        }

        private static void WedgeFaces(MeshBuilder b, Vector3[] c)
        {
            b.Quad(c[2], c[6], c[7], c[3]);
            b.Quad(c[0], c[1], c[5], c[4]);
            b.Quad(c[0], c[2], c[3], c[1]);
            b.Quad(c[5], c[7], c[6], c[4]);
            b.Quad(c[4], c[6], c[2], c[0]);
            b.Quad(c[1], c[3], c[7], c[5]);
        }

        private static int OutlinePriority(OutlineCandidate candidate)
        {
            string n = candidate.surface.transform.parent.name.ToLowerInvariant();
            if (n.Contains("head") || n.Contains("body") || n.Contains("torso") || n.Contains("hips") ||
                n.Contains("core") || n.Contains("trunk") || n.Contains("canopy")) return 0;
            if (n.Contains("arm") || n.Contains("leg") || n.Contains("fist") || n.Contains("wing") ||
                n.Contains("segment")) return 1;
            return 2;
        }

        private static void ExtrudeSilhouette(Mesh hull, float halfWidth)
        {
            var vertices = hull.vertices;
            var normals = hull.normals;
            if (normals.Length != vertices.Length)
            {
                hull.RecalculateNormals();
                normals = hull.normals;
            }
            // Normals are summed per position rounded to 1e-5 units, so split vertices at hard
            // edges move together and the shell does not crack at seams.
            var sums = new Dictionary<Vector3Int, Vector3>(vertices.Length);
            for (int i = 0; i < vertices.Length; i++)
            {
                var key = Vector3Int.RoundToInt(vertices[i] * 100000f);
                sums[key] = sums.TryGetValue(key, out var n) ? n + normals[i] : normals[i];
            }
            float width = halfWidth * 1.35f;
            for (int i = 0; i < vertices.Length; i++)
            {
                var direction = sums[Vector3Int.RoundToInt(vertices[i] * 100000f)];
                // Opposing normals can cancel to near zero, so the vertex's own normal is used
                // instead.
                if (direction.sqrMagnitude < 0.000001f) direction = normals[i];
                vertices[i] += direction.normalized * width;
            }
            hull.vertices = vertices;
            hull.RecalculateBounds();
        }

        private Vector3 RawSize(Mesh hull)
        {
            return hullKeys.TryGetValue(hull, out ulong key) && hullRawSize.TryGetValue(key, out var raw)
                ? raw : hull.bounds.size;
        }

        public void Finish(out int triangleDelta, out int drawDelta, bool outline = true,
            int drawAllowance = 8, int triangleAllowance = 1200)
        {
            var anatomy = visual.gameObject.AddComponent<MobAnatomyMeshLifetime>();
            var meshes = new List<Mesh>(groups.Count);
            var wouldBeSurfaces = new List<OutlineCandidate>(groups.Count);
            bool playing = Application.isPlaying;
            foreach (var pair in groups.Values)
            {
                if (pair.mesh.VertexCount == 0) continue;
                ulong key = pair.mesh.ContentHash();
                // A cached mesh is reused only in play mode and only while it still exists; a
                // destroyed entry is rebuilt and replaces it.
                if (!playing || !sharedSurfaces.TryGetValue(key, out var mesh) || !mesh)
                {
                    mesh = pair.mesh.Build("mobAnatomy");
                    if (playing) sharedSurfaces[key] = mesh; else meshes.Add(mesh);
                }
                var surface = Art.MeshObject("anatomy_surface", mesh, pair.materials.ToArray(),
                    pair.parent, Vector3.zero, true);
                if (outline && pair.silhouette.VertexCount > 0)
                {
                    ulong hullKey = pair.silhouette.ContentHash();
                    Mesh hull;
                    if (!playing || !sharedHulls.TryGetValue(hullKey, out hull) || !hull)
                    {
                        hull = pair.silhouette.Build("mobAnatomyOutline");
                        // Size is stored before any extrusion so later sorting compares true shape
                        // sizes.
                        hullRawSize[hullKey] = hull.bounds.size;
                    }
                    hullKeys[hull] = hullKey;
                    wouldBeSurfaces.Add(new OutlineCandidate { surface = surface, hull = hull });
                }
            }
            if (outline)
            {
                Measure(visual, out int actualTriangles, out int actualDraws);
                // Remaining budget is the original count plus allowance minus what is enabled now,
                // for example 10 + 8 − 12 = 6 outlines, floored at zero.
                int drawsLeft = Mathf.Max(0, originalDraws + drawAllowance - actualDraws);
                int trianglesLeft = Mathf.Max(0, originalTriangles + triangleAllowance - actualTriangles);
                // Torso-like parents come first, then limbs, then the rest; ties put the larger
                // raw bounding diagonal first.
                wouldBeSurfaces.Sort((a, b) =>
                {
                    int priority = OutlinePriority(a).CompareTo(OutlinePriority(b));
                    if (priority != 0) return priority;
                    Vector3 ar = RawSize(a.hull);
                    Vector3 br = RawSize(b.hull);
                    float av = ar.sqrMagnitude;
                    float bv = br.sqrMagnitude;
                    return bv.CompareTo(av);
                });
                foreach (var candidate in wouldBeSurfaces)
                {
                    var hull = candidate.hull;
                    ulong key = hullKeys[hull];
                    // A hull counts as shared only if it is the exact cached object, which is
                    // already extruded and must be neither extruded again nor destroyed here.
                    bool shared = playing && sharedHulls.TryGetValue(key, out var known) && known == hull;
                    // Counts submesh 0 only, the single submesh a silhouette is built with here.
                    int hullTriangles = (int)hull.GetIndexCount(0) / 3;
                    // Once the budget runs out, later candidates are skipped, but a smaller hull
                    // further down may still fit the remaining triangle budget.
                    if (drawsLeft <= 0 || hullTriangles > trianglesLeft)
                    {
                        if (!shared) { if (Application.isPlaying) Object.Destroy(hull); else Object.DestroyImmediate(hull); }
                        continue;
                    }
                    drawsLeft--;
                    trianglesLeft -= hullTriangles;
                    if (!shared)
                    {
                        var bounds = hull.bounds.size;
                        // The 1.35 factor cancels the one inside ExtrudeSilhouette, so the final
                        // offset is min(0.0675, 0.6 × smallest side). For example, a smallest side
                        // of 0.1 gives an offset of 0.06.
                        float width = Mathf.Min(0.05f, Mathf.Min(bounds.x, Mathf.Min(bounds.y, bounds.z)) * 0.6f / 1.35f);
                        ExtrudeSilhouette(hull, width);
                        if (playing) sharedHulls[key] = hull;
                        else meshes.Add(hull);
                    }
                    var o = Art.MeshObject("outline", hull, Art.Outline, candidate.surface.transform,
                        Vector3.zero, false);
                    ((Renderer)o.GetComponent<MeshRenderer>()).receiveShadows = false;
                }
            }
            // Only meshes built outside play mode are listed; cached play-mode meshes are shared
            // and must outlive this mob.
            anatomy.meshes = meshes.ToArray();
            Measure(visual, out int triangles, out int draws);
            triangleDelta = triangles - originalTriangles;
            drawDelta = draws - originalDraws;
        }

        public static void Measure(Transform root, out int triangles, out int draws)
        {
            triangles = draws = 0;
            // Inactive objects are included, so an enabled renderer on a disabled GameObject still
            // counts.
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (!renderer || !renderer.enabled) continue;
                var filter = renderer.GetComponent<MeshFilter>();
                var skinned = renderer as SkinnedMeshRenderer;
                Mesh mesh = filter ? filter.sharedMesh : skinned ? skinned.sharedMesh : null;
                if (!mesh || !(renderer is MeshRenderer || renderer is SkinnedMeshRenderer)) continue;
                for (int submesh = 0; submesh < mesh.subMeshCount; submesh++)
                    triangles += (int)mesh.GetIndexCount(submesh) / 3;
                // Draws are counted as one per submesh, regardless of how many materials the
                // renderer lists.
                draws += mesh.subMeshCount;
            }
        }
    }

    /// <summary>
    /// Destroys the meshes it is given when its GameObject is destroyed, choosing Destroy in play
    /// mode and DestroyImmediate in the editor.
    /// </summary>
    public sealed class MobAnatomyMeshLifetime : MonoBehaviour
    {
        public Mesh[] meshes;

        private void OnDestroy()
        {
            if (meshes == null) return;
            foreach (var mesh in meshes)
            {
                if (!mesh) continue;
                if (Application.isPlaying) Object.Destroy(mesh); else Object.DestroyImmediate(mesh);
            }
        }
    }
}
