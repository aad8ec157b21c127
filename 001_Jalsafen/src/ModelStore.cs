/*
 * Loads art from Resources under a fixed root and caches each result, including misses, so each
 * key is loaded at most once per kind. TryMesh flattens a model prefab into one combined mesh with
 * a separate submesh for every source submesh and caches that mesh for reuse. TryModel
 * instantiates the prefab under a parent and can replace its renderers' materials. OwnedMesh ties
 * a runtime mesh's lifetime to its GameObject.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>Destroys its mesh when the object is destroyed.</summary>
    public sealed class OwnedMesh : MonoBehaviour
    {
        public Mesh mesh;
        /// <summary>
        /// Unity's implicit bool check skips a missing or already destroyed mesh.
        /// </summary>
        private void OnDestroy() { if (mesh) Destroy(mesh); }
    }

    /// <summary>Cached loader for textures, models and meshes under Resources.</summary>
    public static class ArtAssets
    {
        const string Root = "JalsafenArt/";
        static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        static readonly Dictionary<string, GameObject> models = new Dictionary<string, GameObject>();
        static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();

        public static bool ValidationMode { get { return false; } }

        public static Texture2D Texture(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            // A failed load stores null too, so later calls return null without touching Resources
            // again.
            if (!textures.TryGetValue(key, out var t))
            {
                t = Resources.Load<Texture2D>(Root + "Textures/" + key);
                textures[key] = t;
            }
            return t;
        }

        static GameObject Model(string key)
        {
            if (!models.TryGetValue(key, out var m))
            {
                m = Resources.Load<GameObject>(Root + "Models/" + key);
                models[key] = m;
            }
            return m;
        }

        /// <summary>Combine authored mesh/submesh pieces into one mesh (cached).</summary>
        public static bool TryMesh(string key, out Mesh mesh)
        {
            // A cached null records an earlier failure and returns false without retrying.
            if (meshes.TryGetValue(key, out mesh)) return mesh != null;
            var prefab = Model(key);
            if (prefab == null) { meshes[key] = null; return false; }

            // Passing true includes filters on inactive children.
            var filters = prefab.GetComponentsInChildren<MeshFilter>(true);
            var combines = new List<CombineInstance>();
            // Renderer material assignment requires one submesh per material, so
            // keep every submesh instead of taking only submesh zero.
            foreach (var f in filters)
            {
                if (!f.sharedMesh) continue;
                for (int submesh = 0; submesh < f.sharedMesh.subMeshCount; submesh++)
                    combines.Add(new CombineInstance
                    {
                        mesh = f.sharedMesh,
                        subMeshIndex = submesh,
                        transform = prefab.transform.worldToLocalMatrix * f.transform.localToWorldMatrix,
                    });
            }
            if (combines.Count == 0) { meshes[key] = null; mesh = null; return false; }

            long verts = 0;
            foreach (var c in combines) verts += c.mesh.vertexCount;
            // Combined vertex count chooses the index width: above 65535, the 16-bit limit, the
            // mesh uses 32-bit indices.
            mesh = new Mesh { name = "Authored_" + key, indexFormat = verts > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
            // mergeSubMeshes false keeps one output submesh per combined entry, in
            // filter-then-submesh order; the cached mesh is shared by every caller using this key.
            mesh.CombineMeshes(combines.ToArray(), false, true);
            mesh.RecalculateBounds();
            meshes[key] = mesh;
            return true;
        }

        /// <summary>Instantiates a model from Resources; material overrides fill
        /// each submesh slot in order, repeating the last one.</summary>
        public static GameObject TryModel(string key, Transform parent, Vector3 localPos,
            Quaternion localRotation, Vector3 localScale, Material[] overrides = null)
        {
            var p = Model(key);
            if (p == null) return null;
            var go = Object.Instantiate(p, parent, false);
            go.name = key;
            go.transform.localPosition = localPos;
            go.transform.localRotation = localRotation;
            go.transform.localScale = localScale;
            if (overrides != null && overrides.Length > 0)
                foreach (var r in go.GetComponentsInChildren<MeshRenderer>(true))
                {
                    var mf = r.GetComponent<MeshFilter>();
                    // Slot count follows the mesh's submeshes when a mesh exists, otherwise the
                    // existing material count, and is at least one.
                    int count = mf && mf.sharedMesh ? mf.sharedMesh.subMeshCount : r.sharedMaterials.Length;
                    var mats = new Material[Mathf.Max(1, count)];
                    // Two overrides on a three-submesh mesh give slots [o0, o1, o1].
                    for (int i = 0; i < mats.Length; i++) mats[i] = overrides[Mathf.Min(i, overrides.Length - 1)];
                    r.sharedMaterials = mats;   // shared asset is assigned, never mutated
                }
            return go;
        }
    }
}
