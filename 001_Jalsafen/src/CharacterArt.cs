/*
 * Builds character parts from baseline meshes stretched to each part's size, with normals and
 * box-projected UVs recomputed and cached per size and texture size. Materials are converted
 * through Surface, which turns names tagged "|metal|" or "|plate|" into metal materials.
 * TaoistSurface swaps cloth and leather materials onto the "character_cloth" texture and sends
 * everything else to Surface. Part, TaoistPart and SoftSquare convert the material, fetch or build
 * the mesh through TryScaledMesh and fall back to a box or rig part when no baseline exists. Model
 * re-projects the UVs of imported models in their root space.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Globalization;

namespace Jalsafen
{
    // 角色专用网格：按件尺寸缩放基线网格，重算法线与 UV，
    // 并按材质名把金属/布料表面换成对应材质。
    public static class CharacterArt
    {
        /// <summary>
        /// Keyed by baseline key, exact size and texture size; Model's re-projected meshes also
        /// live here under "modelUV|" keys. Nothing here removes entries, so each distinct size
        /// keeps its own mesh.
        /// </summary>
        static readonly Dictionary<string, Mesh> scaled = new Dictionary<string, Mesh>();
        static readonly Dictionary<Material, Material> surfaces = new Dictionary<Material, Material>();
        static readonly Dictionary<Material, Material> taoistSurfaces = new Dictionary<Material, Material>();
        /// <summary>
        /// Remembers materials already found to be non-metal; a weak table, so its entries do not
        /// keep those materials alive.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Material, object> plainSurfaces =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Material, object>();

        /// <summary>
        /// Reads _BaseMap, falling back to mainTexture. A missing texture or one narrower than 32
        /// counts as 16. Example: a width of 64 gives 64, a width of 24 gives 16.
        /// </summary>
        public static int TextureSize(Material material)
        {
            Texture tex = material && material.HasProperty("_BaseMap") ? material.GetTexture("_BaseMap") : null;
            if (!tex && material) tex = material.mainTexture;
            return tex && tex.width >= 32 ? tex.width : 16;
        }
        /// <summary>
        /// Gold needs hue 0.1–0.18 and saturation of at least 0.28; otherwise red and green clearly
        /// above blue give bronze, and anything else is steel. Example: (0.8,0.6,0.2) has hue 0.111
        /// and saturation 0.75, giving gold. (0.6,0.5,0.45) has hue 0.056, with red 0.6 &gt; 0.513
        /// and green 0.5 &gt; 0.486, giving bronze.
        /// </summary>
        public static string Alloy(Color dye)
        {
            Color.RGBToHSV(dye, out float h, out float s, out _);
            bool warmMetal = dye.r > dye.b * 1.14f && dye.g > dye.b * 1.08f;
            return h >= 0.1f && h <= 0.18f && s >= 0.28f ? "gold" : (warmMetal ? "bronze" : "steel");
        }
        /// <summary>
        /// Lookup order is the known-plain set, then the metal cache, then a name check. Untagged
        /// materials come back unchanged, while tagged ones get a metal tinted 22% toward their
        /// colour, with emission at 35%.
        /// </summary>
        public static Material Surface(Material source)
        {
            if (!source) return source;
            if (plainSurfaces.TryGetValue(source, out _)) return source;
            if (surfaces.TryGetValue(source, out Material cached)) return cached;
            string name = source.name;
            if (!name.Contains("|metal|") && !name.Contains("|plate|")) { plainSurfaces.AddOrUpdate(source, null); return source; }
            Color dye = source.HasProperty("_BaseColor") ? source.GetColor("_BaseColor") : source.color;
            Color emissive = source.HasProperty("_EmissionColor") ? source.GetColor("_EmissionColor") : Color.black;
            cached = Art.Metal(Alloy(dye), Color.Lerp(Color.white, dye, 0.22f), emissive * 0.35f);
            surfaces[source] = cached;
            return cached;
        }
        public static Material TaoistSurface(Material source)
        {
            if (!source) return source;
            // 只有布/皮材质换成道袍布料贴图，其余走普通表面
            if (!source.name.Contains("|cloth|") && !source.name.Contains("|leather|")) return Surface(source);
            if (taoistSurfaces.TryGetValue(source, out Material cached)) return cached;
            // Without the texture the source is returned uncached, so later calls try again.
            Texture2D tex = ArtAssets.Texture("character_cloth");
            if (!tex) return source;
            // The copy keeps the source's shader and settings, and the texture goes into both
            // _BaseMap and _MainTex so either property name picks it up.
            Material replacement = new Material(source) { name = source.name + "_FirstTaoist" };
            replacement.SetTexture("_BaseMap", tex);
            replacement.SetTexture("_MainTex", tex);
            taoistSurfaces[source] = replacement;
            return replacement;
        }

        // 用道袍布料材质铺设的部件
        public static GameObject TaoistPart(string key, Transform parent, Vector3 position,
            Vector3 size, Material material, bool outline = true)
        {
            Material usedMaterial = TaoistSurface(material);
            int textureSize = TextureSize(usedMaterial);
            // Without a baseline mesh, a plain box of the requested size is built, using the same
            // texture size.
            if (!TryScaledMesh(key, size, out Mesh mesh, textureSize))
            {
                var b = new MeshBuilder().Tex(textureSize);
                b.Box(Vector3.zero, size);
                mesh = b.Build("fallback_" + key);
            }
            GameObject part = Art.MeshObject(key, mesh, usedMaterial, parent, position, true);
            if (outline) Art.AddOutline(part, 0.035f);
            return part;
        }
        // 从基线网格按尺寸缩放并缓存
        public static bool TryScaledMesh(string key, Vector3 size, out Mesh mesh, int textureSize = 64)
        {
            // Round-trip "R" formatting under the invariant culture gives distinct floats distinct
            // keys, whatever the locale's decimal separator.
            string cacheKey = key + "|" + size.x.ToString("R", CultureInfo.InvariantCulture)
                + "|" + size.y.ToString("R", CultureInfo.InvariantCulture)
                + "|" + size.z.ToString("R", CultureInfo.InvariantCulture)
                + "|uv" + textureSize;
            // A cache hit returns through Unity's object-to-bool conversion, so a destroyed cached
            // mesh reports false and the caller builds its fallback box.
            if (scaled.TryGetValue(cacheKey, out mesh)) return mesh;
            if (!ArtAssets.TryMesh(key, out Mesh source)) { mesh = null; return false; }
            // Working on a copy leaves the baseline asset's vertices untouched.
            mesh = Object.Instantiate(source);
            mesh.name = cacheKey;
            Vector3[] vertices = mesh.vertices;
            for (int i = 0; i < vertices.Length; i++) vertices[i] = Vector3.Scale(vertices[i], size);
            mesh.vertices = vertices;
            Vector3[] normals = source.normals;
            if (normals.Length == vertices.Length)
            {
                // 法线按缩放的逆变换，再规范回单位向量
                Vector3 inverse = new Vector3(1f / Mathf.Max(0.00001f, size.x), 1f / Mathf.Max(0.00001f, size.y), 1f / Mathf.Max(0.00001f, size.z));
                for (int i = 0; i < normals.Length; i++) normals[i] = Vector3.Scale(normals[i], inverse).normalized;
                mesh.normals = normals;
            }
            else mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // The normals are read back because the RecalculateNormals branch left the local array
            // unfilled.
            normals = mesh.normals;
            Vector2[] uv = new Vector2[vertices.Length];
            // uvScale keeps 16 texels per world unit at any texture size: a 64-wide texture gives
            // 0.25, so it repeats every 4 units.
            float uvScale = 16f / textureSize;
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector3 p = vertices[i], n = normals[i];
                float ax = Mathf.Abs(n.x), ay = Mathf.Abs(n.y), az = Mathf.Abs(n.z);
                // Box projection: the dominant axis of the normal picks the plane, with ties going
                // to Y, then X.
                uv[i] = (ay >= ax && ay >= az ? new Vector2(p.x, p.z) : (ax >= az ? new Vector2(p.z, p.y) : new Vector2(p.x, p.y))) * uvScale;
            }
            mesh.uv = uv;
            scaled[cacheKey] = mesh;
            return true;
        }

        // 程序件（按件尺寸缩放基线网格）
        public static GameObject Part(string key, Transform parent, Vector3 position, Vector3 size,
            Material material, bool outline = true, float outlineWidth = 0.025f)
        {
            // Metal materials replace the rig_* baseline keys with the armor_* ones; other keys
            // pass through unchanged.
            if (material && (material.name.Contains("|metal|") || material.name.Contains("|plate|") || material.name.Contains("|metal_")))
            {
                // 金属材质换用 armor_* 基线
                if (key == "rig_chest") key = "armor_chest";
                else if (key == "rig_waist") key = "armor_waist";
                else if (key == "rig_shoulder") key = "armor_shoulder";
                else if (key == "rig_boot") key = "armor_boot";
                else if (key == "rig_bevel") key = "metal_bevel";
            }
            Material usedMaterial = Surface(material);
            if (!TryScaledMesh(key, size, out Mesh mesh, TextureSize(usedMaterial)))
            {
                var b = new MeshBuilder().Tex(TextureSize(usedMaterial));
                b.Box(Vector3.zero, size);
                mesh = b.Build("fallback_" + key);
            }
            GameObject part = Art.MeshObject(key, mesh, usedMaterial, parent, position, true);
            if (outline) Art.AddOutline(part, outlineWidth);
            return part;
        }

        // 圆角板件：无基线网格时退回人形骨架的方块件
        public static GameObject SoftSquare(string key, Transform parent, Vector3 position, Vector3 size, Material material, bool outline = true)
        {
            Material usedMaterial = Surface(material);
            // With no baseline, HumanoidRig.Part is given the unconverted material, not
            // usedMaterial.
            if (!TryScaledMesh(key, size, out Mesh mesh, TextureSize(usedMaterial))) return HumanoidRig.Part(parent, position, size, material, outline);
            GameObject part = Art.MeshObject(key, mesh, usedMaterial, parent, position, true);
            if (outline) Art.AddOutline(part, 0.025f);
            return part;
        }

        public static GameObject Model(string key, Transform parent, Vector3 position, float scale, params Material[] materials)
        {
            Material[] src = new Material[materials.Length];
            // Each material is converted through Surface before the model is requested.
            for (int i = 0; i < src.Length; i++) src[i] = Surface(materials[i]);
            GameObject go = ArtAssets.TryModel(key, parent, position, Quaternion.identity, Vector3.one * scale, src);
            if (!go) return null;
            // With no materials, meshes keep their imported UVs and only gain outlines.
            if (src.Length == 0)
            {
                foreach (MeshFilter f in go.GetComponentsInChildren<MeshFilter>())
                    if (f.sharedMesh) Art.AddOutline(f.gameObject, 0.025f);
                return go;
            }

            MeshFilter[] filters = go.GetComponentsInChildren<MeshFilter>();
            for (int filterIndex = 0; filterIndex < filters.Length; filterIndex++)
            {
                MeshFilter filter = filters[filterIndex];
                Mesh sourceMesh = filter.sharedMesh;
                if (!sourceMesh) continue;
                // The key covers model key, filter index, scale and each submesh's texture size,
                // because the UVs depend on all of them.
                string cacheKey = "modelUV|" + key + "|" + filterIndex + "|" + scale.ToString("R", CultureInfo.InvariantCulture);
                for (int subMesh = 0; subMesh < sourceMesh.subMeshCount; subMesh++)
                    cacheKey += "|" + TextureSize(src[Mathf.Min(subMesh, src.Length - 1)]);
                if (!scaled.TryGetValue(cacheKey, out Mesh model))
                {
                    model = Object.Instantiate(sourceMesh);
                    model.name = cacheKey;
                    Vector3[] vertices = sourceMesh.vertices, normals = sourceMesh.normals;
                    Vector2[] uvs = new Vector2[vertices.Length];
                    // Maps filter-local points into the model root's space, so projection and
                    // scaling happen in root coordinates.
                    Matrix4x4 transform = go.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                    // The inverse-transpose keeps normals perpendicular under non-uniform
                    // transforms; a mesh without normals uses forward, which projects onto XY.
                    Matrix4x4 normalMatrix = transform.inverse.transpose;
                    for (int subMesh = 0; subMesh < sourceMesh.subMeshCount; subMesh++)
                    {
                        float uvScale = 16f / TextureSize(src[Mathf.Min(subMesh, src.Length - 1)]);
                        // UVs are written per triangle index, so a vertex shared by several
                        // submeshes keeps the last submesh's value, and vertices in no triangle
                        // keep (0,0).
                        foreach (int vi in sourceMesh.GetTriangles(subMesh))
                        {
                            Vector3 p = transform.MultiplyPoint3x4(vertices[vi]) * scale;
                            Vector3 n = normalMatrix.MultiplyVector(normals.Length == vertices.Length ? normals[vi] : Vector3.forward);
                            float ax = Mathf.Abs(n.x), ay = Mathf.Abs(n.y), az = Mathf.Abs(n.z);
                            uvs[vi] = (ay >= ax && ay >= az ? new Vector2(p.x, p.z) : (ax >= az ? new Vector2(p.z, p.y) : new Vector2(p.x, p.y))) * uvScale;
                        }
                    }
                    model.uv = uvs;
                    scaled[cacheKey] = model;
                }
                // The instance's filter is switched to the cached re-projected mesh and then
                // outlined.
                filter.sharedMesh = model;
                Art.AddOutline(filter.gameObject, 0.025f);
            }
            return go;
        }
    }
}
