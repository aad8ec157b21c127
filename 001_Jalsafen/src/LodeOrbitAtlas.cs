/*
 * Replaces a multi-material orbit mesh with a single-material copy whose UVs point into a baked
 * texture atlas. The swap happens only when the manifest has a profile for the body's owner, part
 * and variant, and that profile's fingerprint equals the hash of the current slot materials. The
 * manifest loads once, on first use. TryApply checks this gate, builds or reuses a material cached
 * per profile key and a mesh cached per key and source mesh, then puts both on the renderer and
 * repoints matching glow entries. Build clips each triangle to whole UV tiles with Clip and remaps
 * every piece into its slot's atlas cell.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Jalsafen
{
    /// <summary>
    /// Presenter-only swap of a painted multi-slot orbit mesh for one baked atlas material,
    /// applied only while the baked profile still matches the source look.
    /// </summary>
    public static class LodeOrbitAtlas
    {
        /// <summary>
        /// When set, TryApply refuses every swap.
        /// </summary>
        public static bool Bypass;
        static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
        static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
        static bool read, warned;
        static Manifest manifest;

        public static int AvailableProfiles
        {
            get { Read(); return manifest == null || manifest.entries == null ? 0 : manifest.entries.Length; }
        }

        static void Read()
        {
            // read is set before loading, so a missing manifest or one with the wrong version is
            // not retried; only version 2 is kept.
            if (read) return;
            read = true;
            var asset = Resources.Load<TextAsset>("JalsafenArt/LodestarAtlas/manifest");
            if (asset) manifest = JsonUtility.FromJson<Manifest>(asset.text);
            if (manifest != null && manifest.version != 2) manifest = null;
        }

        public static string Fingerprint(Material[] slots)
        {
            // Hashes slot by slot, in order: the shader name, two texture names, four colors and
            // three floats. Each character is xored into a 64-bit value, which is then multiplied.
            // Floats use round-trip invariant formatting with ";" separators, so the hash does not
            // vary with locale. The result is 16 lowercase hex digits.
            ulong h = 1469598103934665603ul;
            void Text(string s)
            {
                if (s == null) s = "";
                for (int i = 0; i < s.Length; i++) { h ^= s[i]; h *= 1099511628211ul; }
            }
            void F(float value)
            {
                Text(value.ToString("R", CultureInfo.InvariantCulture)); Text(";");
            }
            void C(Color c) { F(c.r); F(c.g); F(c.b); F(c.a); }
            for (int i = 0; i < slots.Length; i++)
            {
                var m = slots[i];
                // A null slot hashes as "missing", so it still shifts the positions of the later
                // slots.
                if (!m) { Text("missing"); continue; }
                Text(m.shader ? m.shader.name : "");
                foreach (var p in new[] { "_BaseMap", "_GlowMap" })
                {
                    var t = m.HasProperty(p) ? m.GetTexture(p) : null;
                    // A material named from "LodePaint|white" that has no base texture hashes as
                    // "white" instead of an empty name.
                    Text(t ? t.name : (p == "_BaseMap" && m.name.StartsWith("LodePaint|white", StringComparison.Ordinal) ? "white" : ""));
                }
                foreach (var p in new[] { "_BaseColor", "_LiftColor", "_EmissionColor", "_GlowColor" })
                    C(m.HasProperty(p) ? m.GetColor(p) : Color.black);
                foreach (var p in new[] { "_Lift", "_Unlit", "_RuleCoreEligible" })
                    F(m.HasProperty(p) ? m.GetFloat(p) : 0f);
            }
            return h.ToString("x16");
        }

        [Serializable]
        public sealed class Entry
        {
            public string owner;
            public string part;
            public string key;
            public string fingerprint;
            public int variant;
            public int slots;
            public int width, height, cell, pad;
            public Vector4[] constantEmission;
        }
        [Serializable]
        public sealed class Manifest
        {
            public int version;
            public Entry[] entries;
        }

        public static bool TryApply(LodeBody body, LodePart part, MeshFilter filter, MeshRenderer renderer,
            Material[] slots, List<LodeGlowSlot> glows)
        {
            if (Bypass || body == null || !filter || !filter.sharedMesh) return false;
            string owner = body.spec.name;
            // Only Ironshoal parts, or the ring0 part of WanderingMonolith, can take the atlas.
            if (owner != "Ironshoal" && !(owner == "WanderingMonolith" && part.name == "ring0")) return false;
            if (filter.sharedMesh.name.IndexOf("|GPUOrbit", StringComparison.Ordinal) < 0) return false;
            Read();
            if (manifest == null || manifest.entries == null) return false;
            // Variants 1 and 3 share the profile baked for variant 0; any other variant matches
            // its own number.
            int variant = body.variant == 1 || body.variant == 3 ? 0 : body.variant;
            Entry entry = null;
            for (int i = 0; i < manifest.entries.Length; i++)
            {
                var c = manifest.entries[i];
                if (c.owner == owner && c.part == part.name && c.variant == variant) { entry = c; break; }
            }
            // Stale or missing profile is a presenter fallback only: never destroy old slots first.
            if (entry == null || entry.slots != slots.Length || entry.fingerprint != Fingerprint(slots))
            {
                // warned is static, so one warning covers every body for the whole run.
                if (!warned) { warned = true; Debug.LogWarning("[LodeAtlas] Source look differs from bake; original painted slots retained."); }
                return false;
            }

            // The material is rebuilt when it is missing or destroyed. Its per-slot colors and
            // floats are neutralised, while Build stores each slot's emission, unlit and
            // eligibility values in the vertices.
            if (!materials.TryGetValue(entry.key, out var material) || !material)
            {
                string path = "JalsafenArt/LodestarAtlas/" + entry.key + "_";
                var paint = Resources.Load<Texture2D>(path + "paint");
                var emission = Resources.Load<Texture2D>(path + "emission");
                var rule = Resources.Load<Texture2D>(path + "rule");
                // If any of the three textures fails to load, nothing on the renderer changes.
                if (!paint || !emission || !rule) return false;
                // Copying slot 0 makes the shader and its remaining properties come from the first
                // slot.
                material = new Material(slots[0]) { name = "LodeAtlas|" + entry.key };
                material.SetTexture("_BaseMap", paint);
                material.SetColor("_BaseColor", Color.white);
                material.SetFloat("_Lift", 0f);
                material.SetColor("_EmissionColor", Color.black);
                material.SetColor("_GlowColor", Color.black);
                material.SetFloat("_Unlit", 0f);
                material.SetFloat("_RuleCoreEligible", 0f);
                material.SetFloat("_Atlas", 1f);
                material.SetTexture("_AtlasEmission", emission);
                material.SetTexture("_AtlasRule", rule);
                materials[entry.key] = material;
            }

            var source = filter.sharedMesh;
            // The source mesh's hash code is part of the key, so different source meshes under one
            // profile get separate builds.
            string meshKey = entry.key + "|" + source.GetHashCode();
            if (!meshes.TryGetValue(meshKey, out var mesh) || !mesh)
            {
                mesh = Build(source, slots, entry);
                if (!mesh) return false;
                meshes[meshKey] = mesh;
            }
            filter.sharedMesh = mesh;
            var mats = new Material[] { material };
            renderer.sharedMaterials = mats;
            // Glow entries on this renderer are pointed at slot 0 of the new array, and each
            // updated entry is written back into the list.
            for (int i = 0; i < glows.Count; i++)
            {
                var g = glows[i];
                if (g.renderer != renderer) continue;
                g.slot = 0; g.mats = mats; glows[i] = g;
            }
            return true;
        }

        struct Vertex
        {
            public Vector3 p, n, pivot, emission;
            public Vector2 uv;
            public Vector4 state;
            public Color color;
            public static Vertex Mix(Vertex a, Vertex b, float t)
            {
                return new Vertex {
                    p = Vector3.LerpUnclamped(a.p, b.p, t), n = Vector3.LerpUnclamped(a.n, b.n, t),
                    pivot = Vector3.LerpUnclamped(a.pivot, b.pivot, t), emission = Vector3.LerpUnclamped(a.emission, b.emission, t),
                    uv = Vector2.LerpUnclamped(a.uv, b.uv, t), state = Vector4.LerpUnclamped(a.state, b.state, t),
                    color = Color.LerpUnclamped(a.color, b.color, t)
                };
            }
        }

        static Mesh Build(Mesh source, Material[] slots, Entry entry)
        {
            // Also requires a cell of at least 34 pixels, a pad of at least 1, and one constant
            // emission value per slot.
            if (!source.isReadable || source.subMeshCount != slots.Length || entry.cell < 34 || entry.pad < 1 ||
                entry.constantEmission == null || entry.constantEmission.Length != slots.Length) return null;
            var vertices = source.vertices; var normals = source.normals; var uv = source.uv; var colors = source.colors;
            var pivots = new List<Vector3>(); var states = new List<Vector4>();
            source.GetUVs(1, pivots); source.GetUVs(2, states);
            // Normals, colors and the state channel may be short and then get defaults, but UVs
            // and pivots must match the vertex count.
            if (uv.Length != vertices.Length || pivots.Count != vertices.Length) return null;
            var nv = new List<Vector3>(); var nn = new List<Vector3>(); var np = new List<Vector3>(); var ne = new List<Vector3>();
            var nu = new List<Vector2>(); var ns = new List<Vector4>(); var nc = new List<Color>(); var idx = new List<int>();
            var inVertices = new List<Vertex>(10); var outVertices = new List<Vertex>(10);
            for (int submesh = 0; submesh < slots.Length; submesh++)
            {
                var m = slots[submesh];
                // Tiling or offset on any slot's _BaseMap aborts the whole build.
                if (!m || m.GetTextureScale("_BaseMap") != Vector2.one || m.GetTextureOffset("_BaseMap") != Vector2.zero) return null;
                var triangles = source.GetTriangles(submesh);
                float unlit = m.GetFloat("_Unlit"), eligible = m.GetFloat("_RuleCoreEligible");
                for (int t = 0; t < triangles.Length; t += 3)
                {
                    var tri = new Vertex[3];
                    for (int k = 0; k < 3; k++)
                    {
                        int vi = triangles[t + k];
                        // The slot's _Unlit and _RuleCoreEligible values overwrite y and z of the
                        // vertex state; a missing state starts at zero.
                        var st = vi < states.Count ? states[vi] : Vector4.zero; st.y = unlit; st.z = eligible;
                        tri[k] = new Vertex { p = vertices[vi], n = normals.Length > vi ? normals[vi] : Vector3.up,
                            pivot = pivots[vi], emission = (Vector3)entry.constantEmission[submesh], uv = uv[vi], state = st,
                            color = colors.Length > vi ? colors[vi] : Color.white };
                    }
                    // Split the face at whole UV cell boundaries so every piece lands in one atlas cell.
                    float u0 = Mathf.FloorToInt(Mathf.Min(tri[0].uv.x, Mathf.Min(tri[1].uv.x, tri[2].uv.x))), u1 = Mathf.FloorToInt(Mathf.Max(tri[0].uv.x, Mathf.Max(tri[1].uv.x, tri[2].uv.x)) - 1E-6f);
                    float v0 = Mathf.FloorToInt(Mathf.Min(tri[0].uv.y, Mathf.Min(tri[1].uv.y, tri[2].uv.y))), v1 = Mathf.FloorToInt(Mathf.Max(tri[0].uv.y, Mathf.Max(tri[1].uv.y, tri[2].uv.y)) - 1E-6f);
                    // The 1E-6 stops a maximum that lands on a whole number from opening an empty
                    // extra tile. UVs from 2 to 3 give u0 2 and u1 2.
                    u1 = Mathf.Max(u0, u1); v1 = Mathf.Max(v0, v1);
                    // A face spanning more than four tiles along either axis aborts the build.
                    if (u1 - u0 > 3 || v1 - v0 > 3) return null;
                    for (int cell_y = (int)v0; cell_y <= (int)v1; cell_y++) for (int cell_x = (int)u0; cell_x <= (int)u1; cell_x++)
                    {
                        inVertices.Clear(); inVertices.AddRange(tri); outVertices.Clear();
                        // Clipping against the tile's four edges keeps the part of the face inside
                        // [cell_x, cell_x+1] by [cell_y, cell_y+1]. The two lists swap roles
                        // between passes, so the result ends in inVertices.
                        Clip(inVertices, outVertices, 0, cell_x, true); Clip(outVertices, inVertices, 0, cell_x + 1, false);
                        Clip(inVertices, outVertices, 1, cell_y, true); Clip(outVertices, inVertices, 1, cell_y + 1, false);
                        // Fewer than three vertices means the face does not reach this tile.
                        if (inVertices.Count < 3) continue;
                        int baseIndex = nv.Count;
                        for (int i = 0; i < inVertices.Count; i++)
                        {
                            var q = inVertices[i];
                            nv.Add(q.p); nn.Add(q.n); np.Add(q.pivot); ne.Add(q.emission); ns.Add(q.state); nc.Add(q.color);
                            // Each slot owns a horizontal cell that is cell pixels wide, and
                            // tile-local UVs are scaled to 32 pixels after the pad, so every
                            // repeat of a tile samples the same cell. With cell 36, pad 2, width
                            // 144, slot 2 and u 5.25 in tile 5, the result is (72 + 2 + 8) / 144,
                            // about 0.569.
                            nu.Add(new Vector2((submesh * entry.cell + entry.pad + (q.uv.x - cell_x) * 32f) / entry.width,
                                (entry.pad + (q.uv.y - cell_y) * 32f) / entry.height));
                        }
                        // The clipped polygon is convex, so a fan from its first vertex
                        // triangulates it.
                        for (int i = 1; i < inVertices.Count - 1; i++) { idx.Add(baseIndex); idx.Add(baseIndex + i); idx.Add(baseIndex + i + 1); }
                    }
                }
            }
            // Indices switch to 32-bit once the vertex count passes 65535, and every piece goes
            // into a single submesh.
            var mesh = new Mesh { name = source.name + "|Atlas1", indexFormat = nv.Count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
            mesh.SetVertices(nv); mesh.SetNormals(nn); mesh.SetUVs(0, nu); mesh.SetUVs(1, np);
            // Clipped vertices interpolate inside the source triangles, so the source bounds still
            // enclose them.
            mesh.SetUVs(2, ns); mesh.SetUVs(3, ne); mesh.SetColors(nc); mesh.SetTriangles(idx, 0, false); mesh.bounds = source.bounds;
            return mesh;
        }

        /// <summary>
        /// Keeps the side of edge on the chosen axis (&gt;= or &lt;=) and inserts an interpolated
        /// vertex wherever a polygon edge crosses it. A crossing needs one end inside and one
        /// outside, so bv - av is never zero when it is divided.
        /// </summary>
        static void Clip(List<Vertex> input, List<Vertex> output, int axis, float edge, bool keepGreater)
        {
            output.Clear(); if (input.Count == 0) return;
            // Starting from the last vertex makes the closing edge back to the first vertex get
            // tested too.
            var a = input[input.Count - 1]; float av = axis == 0 ? a.uv.x : a.uv.y; bool ai = keepGreater ? av >= edge : av <= edge;
            for (int i = 0; i < input.Count; i++)
            {
                var b = input[i]; float bv = axis == 0 ? b.uv.x : b.uv.y; bool bi = keepGreater ? bv >= edge : bv <= edge;
                if (bi != ai) output.Add(Vertex.Mix(a, b, (edge - av) / (bv - av)));
                if (bi) output.Add(b); a = b; av = bv; ai = bi;
            }
        }
    }
}
