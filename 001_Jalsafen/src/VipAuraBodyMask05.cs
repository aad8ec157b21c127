/*
 * Turns a set of body renderers into meshes that are used only to draw a silhouette mask. Collect
 * picks the enabled, active, opaque renderers under a rig. The constructor keeps each renderer's
 * solid submeshes and bakes their vertices into the space of a follow transform, producing one
 * merged mesh per follow. A renderer whose mesh is not readable, or whose vertices would push the
 * baked total past 250,000, becomes a direct part that redraws the source renderer's submeshes.
 * Dispose destroys the built meshes, and the constructor calls it before rethrowing any exception.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    internal sealed class VipAuraBodyMask05 : IDisposable
    {
        /// <summary>
        /// A part is either a baked mesh drawn at follow's matrix, or a direct renderer with the
        /// list of submesh indices to draw with it.
        /// </summary>
        internal sealed class Part
        {
            internal Transform follow;
            internal Mesh mesh;
            internal Renderer direct;
            internal int[] submeshes;
            /// <summary>
            /// A baked part costs one draw; a direct part costs one draw per kept submesh, so
            /// submeshes is non-null whenever mesh is absent.
            /// </summary>
            internal int Draws => mesh ? 1 : submeshes.Length;
        }

        internal int SourceRenderers { get; private set; }
        internal int SourceDraws { get; private set; }
        internal int Draws { get; private set; }
        internal int PrivateVertices { get; private set; }
        internal long PrivateBytes { get; private set; }
        internal int DirectFallbacks { get; private set; }
        /// <summary>
        /// Stays empty unless at least one renderer fell back to direct drawing.
        /// </summary>
        internal string Failure { get; private set; } = "";
        internal readonly List<Part> parts = new(24);

        internal VipAuraBodyMask05(Renderer[] body)
        {
            var build = new Dictionary<Transform, BuildPart>();
            try
            {
                foreach (var renderer in body)
                {
                    if (!renderer) continue;
                    var filter = renderer.GetComponent<MeshFilter>();
                    if (!filter || !filter.sharedMesh) continue;
                    var mesh = filter.sharedMesh;
                    var materials = renderer.sharedMaterials;
                    var submeshes = new List<int>();
                    for (var submesh = 0; submesh < mesh.subMeshCount; submesh++)
                    {
                        // When a renderer has fewer materials than submeshes, the extra submeshes
                        // reuse the last material; with 3 submeshes and 2 materials, submesh 2 is
                        // tested against materials[1].
                        var material = materials.Length == 0 ? null : materials[Mathf.Min(submesh, materials.Length - 1)];
                        if (Solid(renderer, material)) submeshes.Add(submesh);
                    }
                    if (submeshes.Count == 0) continue;
                    SourceRenderers++;
                    SourceDraws += submeshes.Count;
                    // The budget is checked against the running total before this mesh is added:
                    // with 240,000 baked vertices, a 12,000-vertex mesh falls back, while a later
                    // 5,000-vertex mesh is still baked.
                    if (!mesh.isReadable || PrivateVertices + mesh.vertexCount > 250_000)
                    {
                        DirectFallbacks++;
                        parts.Add(new Part
                        {
                            follow = renderer.transform,
                            direct = renderer,
                            submeshes = submeshes.ToArray()
                        });
                        Failure = "Mask has direct source fallbacks; native gear budget review required.";
                        continue;
                    }
                    var name = renderer.name;
                    // By operator precedence, a renderer named outline, or one whose name has a
                    // ref05_ or eq05_ prefix and contains "__", merges into its parent's part when
                    // it has a parent. Every other renderer follows its own transform.
                    var follow = (name == "outline"
                        || (name.StartsWith("ref05_", StringComparison.Ordinal)
                            || name.StartsWith("eq05_", StringComparison.Ordinal)) && name.Contains("__"))
                        && renderer.transform.parent ? renderer.transform.parent : renderer.transform;
                    if (!build.TryGetValue(follow, out var part))
                    {
                        part = new BuildPart { follow = follow };
                        build.Add(follow, part);
                    }
                    // Maps renderer space into follow space, so a baked mesh drawn with
                    // follow.localToWorldMatrix lands where the renderer was at build time. Later
                    // motion of the renderer relative to its follow is not reflected.
                    var local = follow.worldToLocalMatrix * renderer.localToWorldMatrix;
                    var vertices = mesh.vertices;
                    // Triangle indices are shifted by the part's existing vertex count, because
                    // several renderers append to the same vertex list.
                    var offset = part.vertices.Count;
                    foreach (var vertex in vertices) part.vertices.Add(local.MultiplyPoint3x4(vertex));
                    // Every vertex of the mesh is copied, but only the triangles of the solid
                    // submeshes are added, all into a single list that becomes submesh 0.
                    foreach (var submesh in submeshes)
                        foreach (var triangle in mesh.GetTriangles(submesh))
                            part.triangles.Add(offset + triangle);
                    PrivateVertices += vertices.Length;
                }
                foreach (var part in build.Values)
                {
                    var mesh = new Mesh
                    {
                        name = "VIP05 private rigid RGB mask",
                        hideFlags = HideFlags.HideAndDontSave,
                        indexFormat = part.vertices.Count > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16
                    };
                    mesh.SetVertices(part.vertices);
                    mesh.SetTriangles(part.triangles, 0);
                    mesh.RecalculateBounds();
                    // Estimated as 12 bytes per position plus 2 or 4 bytes per index; 1,000
                    // vertices and 3,000 indices at 16 bits give 12,000 + 6,000 = 18,000 bytes.
                    PrivateBytes += part.vertices.Count * 12L + part.triangles.Count * (part.vertices.Count > 65535 ? 4L : 2L);
                    // Passing true releases the CPU-side copy, so the baked mesh is no longer
                    // readable after upload.
                    mesh.UploadMeshData(true);
                    parts.Add(new Part { follow = part.follow, mesh = mesh });
                }
                foreach (var part in parts) Draws += part.Draws;
            }
            catch
            {
                // Destroys the meshes already added to parts before the exception propagates.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// A material counts as solid only if it exists, its name has no Fx_ prefix, and either the
        /// renderer is named outline or its queue is below 2500, which is under Unity's transparent
        /// range.
        /// </summary>
        private static bool Solid(Renderer renderer, Material material)
        {
            if (!material || material.name.StartsWith("Fx_", StringComparison.Ordinal)) return false;
            return renderer.name == "outline" || material.renderQueue < 2500;
        }

        /// <summary>
        /// Searches inactive children as well, then filters by name, by mesh name and by having at
        /// least one solid material. A renderer is kept only if it is enabled and every GameObject
        /// from it up to, but not including, the rig is active itself.
        /// </summary>
        internal static Renderer[] Collect(Transform rig)
        {
            var renderers = rig.GetComponentsInChildren<MeshRenderer>(true);
            var result = new List<Renderer>(renderers.Length);
            foreach (var renderer in renderers)
            {
                var filter = renderer.GetComponent<MeshFilter>();
                if (!filter || !filter.sharedMesh) continue;
                var name = renderer.name;
                var meshName = filter.sharedMesh.name;
                if (name.StartsWith("Fx_", StringComparison.Ordinal)
                    || name.StartsWith("aura", StringComparison.Ordinal)
                    || meshName == "weaponAura"
                    || meshName == "weaponShard") continue;
                var solid = false;
                foreach (var material in renderer.sharedMaterials)
                    if (Solid(renderer, material)) { solid = true; break; }
                var rendered = renderer.enabled;
                // The walk stops at the rig, so the rig's own active flag never excludes anything;
                // it also stops early once any inactive object is found.
                for (var transform = renderer.transform; rendered && transform && transform != rig;
                    transform = transform.parent)
                    rendered &= transform.gameObject.activeSelf;
                if (solid && rendered) result.Add(renderer);
            }
            return result.ToArray();
        }

        public void Dispose()
        {
            foreach (var part in parts)
            {
                if (!part.mesh) continue;
                // Edit mode does not allow deferred Destroy, so it needs DestroyImmediate.
                if (Application.isPlaying) UnityEngine.Object.Destroy(part.mesh);
                else UnityEngine.Object.DestroyImmediate(part.mesh);
            }
            // Clearing also drops the direct parts, so a mask that has been disposed reports no
            // parts to draw.
            parts.Clear();
        }

        private sealed class BuildPart
        {
            internal Transform follow;
            internal readonly List<Vector3> vertices = new();
            internal readonly List<int> triangles = new();
        }
    }
}
