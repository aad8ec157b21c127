// Stand-in for the Unity engine: Mesh (real vertex and index data, bounds, normals, tangents, CombineMeshes), CombineInstance, SubMeshDescriptor.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    /// <summary>
    /// Vertex channels are kept as arrays; the index data is one buffer that the sub-meshes point into,
    /// as in Unity, so SetSubMesh can narrow a sub-mesh to a range of the indices set before.
    /// </summary>
    public sealed class Mesh : Object
    {
        Vector3[] vertexData = new Vector3[0];
        Vector3[] normalData;
        Vector4[] tangentData;
        Color[] colorData;
        readonly Vector4[][] uvData = new Vector4[8][];
        readonly List<int> indexBuffer = new List<int>();
        readonly List<SubMeshDescriptor> subMeshes = new List<SubMeshDescriptor> { new SubMeshDescriptor(0, 0) };
        Bounds meshBounds;

        public Mesh() { }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public bool isReadable { get; private set; } = true;
        public int vertexCount => vertexData.Length;

        public Bounds bounds { get => meshBounds; set => meshBounds = value; }

        public Vector3[] vertices
        {
            get => (Vector3[])vertexData.Clone();
            set => SetVertexData(value == null ? new Vector3[0] : (Vector3[])value.Clone());
        }

        public Vector3[] normals
        {
            get => normalData == null ? new Vector3[0] : (Vector3[])normalData.Clone();
            set => normalData = Channel(value, "normals");
        }

        public Vector4[] tangents
        {
            get => tangentData == null ? new Vector4[0] : (Vector4[])tangentData.Clone();
            set => tangentData = Channel(value, "tangents");
        }

        public Color[] colors
        {
            get => colorData == null ? new Color[0] : (Color[])colorData.Clone();
            set => colorData = Channel(value, "colors");
        }

        public Color32[] colors32
        {
            get
            {
                if (colorData == null) return new Color32[0];
                var r = new Color32[colorData.Length];
                for (int i = 0; i < r.Length; i++) r[i] = ToColor32(colorData[i]);
                return r;
            }
            set
            {
                if (value == null) { colorData = null; return; }
                var c = new Color[value.Length];
                for (int i = 0; i < c.Length; i++) c[i] = ToColor(value[i]);
                colorData = Channel(c, "colors32");
            }
        }

        public Vector2[] uv { get => GetUV2(0); set => SetUVChannel(0, Widen(value)); }
        public Vector2[] uv2 { get => GetUV2(1); set => SetUVChannel(1, Widen(value)); }
        public Vector2[] uv3 { get => GetUV2(2); set => SetUVChannel(2, Widen(value)); }
        public Vector2[] uv4 { get => GetUV2(3); set => SetUVChannel(3, Widen(value)); }

        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount can't be negative");
                if (value < subMeshes.Count)
                {
                    subMeshes.RemoveRange(value, subMeshes.Count - value);
                    int end = 0;
                    foreach (var s in subMeshes) end = Math.Max(end, s.indexStart + s.indexCount);
                    if (end < indexBuffer.Count) indexBuffer.RemoveRange(end, indexBuffer.Count - end);
                }
                while (subMeshes.Count < value) subMeshes.Add(new SubMeshDescriptor(indexBuffer.Count, 0));
            }
        }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                for (int s = 0; s < subMeshes.Count; s++)
                    if (subMeshes[s].topology == MeshTopology.Triangles) all.AddRange(Indices(s));
                return all.ToArray();
            }
            set
            {
                subMeshCount = 1;
                SetIndices(value ?? new int[0], MeshTopology.Triangles, 0, true, 0);
            }
        }

        // ---- vertex channels ----

        public void SetVertices(List<Vector3> inVertices) => SetVertexData(inVertices.ToArray());
        public void SetVertices(Vector3[] inVertices) => SetVertexData((Vector3[])inVertices.Clone());
        public void SetVertices(List<Vector3> inVertices, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) => SetVertexData(inVertices.GetRange(start, length).ToArray());
        public void SetVertices(Vector3[] inVertices, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) => SetVertexData(Slice(inVertices, start, length));

        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void SetNormals(List<Vector3> inNormals, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) => normals = inNormals.GetRange(start, length).ToArray();
        public void SetNormals(Vector3[] inNormals, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) => normals = Slice(inNormals, start, length);

        public void SetTangents(List<Vector4> inTangents) => tangents = inTangents.ToArray();
        public void SetTangents(Vector4[] inTangents) => tangents = inTangents;

        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        public void SetColors(Color[] inColors) => colors = inColors;
        public void SetColors(List<Color32> inColors) => colors32 = inColors.ToArray();
        public void SetColors(Color32[] inColors) => colors32 = inColors;
        public void SetColors(List<Color> inColors, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) => colors = inColors.GetRange(start, length).ToArray();
        public void SetColors(Color[] inColors, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) => colors = Slice(inColors, start, length);
        public void SetColors(List<Color32> inColors, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) => colors32 = inColors.GetRange(start, length).ToArray();
        public void SetColors(Color32[] inColors, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) => colors32 = Slice(inColors, start, length);

        public void SetUVs(int channel, List<Vector2> uvs) => SetUVChannel(channel, Widen(uvs.ToArray()));
        public void SetUVs(int channel, List<Vector3> uvs) => SetUVChannel(channel, Widen(uvs.ToArray()));
        public void SetUVs(int channel, List<Vector4> uvs) => SetUVChannel(channel, uvs.ToArray());
        public void SetUVs(int channel, Vector2[] uvs) => SetUVChannel(channel, Widen(uvs));
        public void SetUVs(int channel, Vector3[] uvs) => SetUVChannel(channel, Widen(uvs));
        public void SetUVs(int channel, Vector4[] uvs) => SetUVChannel(channel, uvs == null ? null : (Vector4[])uvs.Clone());

        public void GetUVs(int channel, List<Vector2> uvs) { uvs.Clear(); var d = UVChannel(channel); if (d != null) foreach (var v in d) uvs.Add(new Vector2(v.x, v.y)); }
        public void GetUVs(int channel, List<Vector3> uvs) { uvs.Clear(); var d = UVChannel(channel); if (d != null) foreach (var v in d) uvs.Add(new Vector3(v.x, v.y, v.z)); }
        public void GetUVs(int channel, List<Vector4> uvs) { uvs.Clear(); var d = UVChannel(channel); if (d != null) uvs.AddRange(d); }

        public void GetVertices(List<Vector3> outVertices) { outVertices.Clear(); outVertices.AddRange(vertexData); }
        public void GetNormals(List<Vector3> outNormals) { outNormals.Clear(); if (normalData != null) outNormals.AddRange(normalData); }
        public void GetTangents(List<Vector4> outTangents) { outTangents.Clear(); if (tangentData != null) outTangents.AddRange(tangentData); }
        public void GetColors(List<Color> outColors) { outColors.Clear(); if (colorData != null) outColors.AddRange(colorData); }
        public void GetColors(List<Color32> outColors) { outColors.Clear(); outColors.AddRange(colors32); }

        public bool HasVertexAttribute(VertexAttribute attr)
        {
            switch (attr)
            {
                case VertexAttribute.Position: return vertexData.Length > 0;
                case VertexAttribute.Normal: return normalData != null;
                case VertexAttribute.Tangent: return tangentData != null;
                case VertexAttribute.Color: return colorData != null;
                // Blend weights and blend indices always report false in this stub, because it
                // stores no skinning data; Unity reports true when the mesh has bone weights.
                case VertexAttribute.BlendWeight:
                case VertexAttribute.BlendIndices: return false;
                default: return uvData[attr - VertexAttribute.TexCoord0] != null;
            }
        }

        // ---- indices and sub-meshes ----

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(indices.ToArray(), topology, submesh, calculateBounds, baseVertex);

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= subMeshes.Count) throw new IndexOutOfRangeException("Mesh.SetIndices: submesh index out of bounds");
            indices = indices ?? new int[0];
            foreach (int i in indices)
                if (i + baseVertex < 0 || i + baseVertex >= vertexData.Length)
                {
                    Debug.LogError("Mesh.SetIndices: some indices are referencing out of bounds vertices.");
                    return;
                }
            // Rebuild the one index buffer with the sub-meshes laid out one after another.
            var lists = new List<int[]>();
            for (int s = 0; s < subMeshes.Count; s++) lists.Add(s == submesh ? indices : RawIndices(s));
            indexBuffer.Clear();
            for (int s = 0; s < subMeshes.Count; s++)
            {
                var d = subMeshes[s];
                d.indexStart = indexBuffer.Count;
                d.indexCount = lists[s].Length;
                if (s == submesh) { d.topology = topology; d.baseVertex = baseVertex; }
                indexBuffer.AddRange(lists[s]);
                subMeshes[s] = d;
            }
            subMeshes[submesh] = Measure(subMeshes[submesh]);
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetTriangles(int submesh) => GetTopology(submesh) == MeshTopology.Triangles ? Indices(submesh) : new int[0];
        public int[] GetIndices(int submesh) => Indices(submesh);
        public void GetTriangles(List<int> triangles, int submesh) { triangles.Clear(); triangles.AddRange(GetTriangles(submesh)); }
        public void GetIndices(List<int> indices, int submesh) { indices.Clear(); indices.AddRange(Indices(submesh)); }
        public uint GetIndexCount(int submesh) => (uint)Sub(submesh).indexCount;
        public MeshTopology GetTopology(int submesh) => Sub(submesh).topology;
        public SubMeshDescriptor GetSubMesh(int index) => Sub(index);

        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            Sub(index);
            if (desc.indexStart < 0 || desc.indexCount < 0 || desc.indexStart + desc.indexCount > indexBuffer.Count)
                throw new ArgumentException("Mesh.SetSubMesh: index range is outside the index buffer");
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0)
            {
                subMeshes[index] = Measure(desc);
                RecalculateBounds();
            }
            else subMeshes[index] = desc;
        }

        // ---- whole-mesh operations ----

        public void Clear() => Clear(true);

        /// <summary>
        /// keepVertexLayout is ignored here: every channel is dropped to null whatever is passed.
        /// Unity keeps the vertex attribute layout when this is true.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            vertexData = new Vector3[0];
            normalData = null; tangentData = null; colorData = null;
            for (int i = 0; i < uvData.Length; i++) uvData[i] = null;
            indexBuffer.Clear();
            subMeshes.Clear();
            subMeshes.Add(new SubMeshDescriptor(0, 0));
            meshBounds = default;
        }

        /// <summary>
        /// Empty in this stub, so it has no effect on how later updates behave. In Unity it marks
        /// the mesh to use dynamic buffers for frequent updates.
        /// </summary>
        public void MarkDynamic() { }

        /// <summary>Nothing is uploaded; markNoLongerReadable only clears isReadable, and the data stays readable here.</summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }

        public void RecalculateBounds() => RecalculateBounds(MeshUpdateFlags.Default);

        public void RecalculateBounds(MeshUpdateFlags flags)
        {
            for (int s = 0; s < subMeshes.Count; s++) subMeshes[s] = Measure(subMeshes[s]);
            meshBounds = BoundsOf(vertexData, 0, vertexData.Length);
        }

        /// <summary>Per-vertex normals: the area-weighted sum of the faces that use each vertex, normalized.</summary>
        public void RecalculateNormals() => RecalculateNormals(MeshUpdateFlags.Default);

        public void RecalculateNormals(MeshUpdateFlags flags)
        {
            var n = new Vector3[vertexData.Length];
            for (int s = 0; s < subMeshes.Count; s++)
            {
                if (subMeshes[s].topology != MeshTopology.Triangles) continue;
                var idx = Indices(s);
                for (int t = 0; t + 2 < idx.Length; t += 3)
                {
                    int a = idx[t], b = idx[t + 1], c = idx[t + 2];
                    Vector3 face = Vector3.Cross(vertexData[b] - vertexData[a], vertexData[c] - vertexData[a]);
                    n[a] += face; n[b] += face; n[c] += face;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normalData = n;
        }

        /// <summary>Per-vertex tangents from the positions, normals and first UV channel; w carries the bitangent sign.</summary>
        public void RecalculateTangents() => RecalculateTangents(MeshUpdateFlags.Default);

        public void RecalculateTangents(MeshUpdateFlags flags)
        {
            int count = vertexData.Length;
            var uv0 = uvData[0];
            var nrm = normalData ?? new Vector3[count];
            var tan = new Vector3[count];
            var bit = new Vector3[count];
            for (int s = 0; s < subMeshes.Count; s++)
            {
                if (subMeshes[s].topology != MeshTopology.Triangles || uv0 == null) continue;
                var idx = Indices(s);
                for (int t = 0; t + 2 < idx.Length; t += 3)
                {
                    int a = idx[t], b = idx[t + 1], c = idx[t + 2];
                    Vector3 e1 = vertexData[b] - vertexData[a], e2 = vertexData[c] - vertexData[a];
                    float s1 = uv0[b].x - uv0[a].x, s2 = uv0[c].x - uv0[a].x;
                    float t1 = uv0[b].y - uv0[a].y, t2 = uv0[c].y - uv0[a].y;
                    float det = s1 * t2 - s2 * t1;
                    if (Math.Abs(det) < 1e-12f) continue;
                    float r = 1f / det;
                    Vector3 sdir = (e1 * t2 - e2 * t1) * r;
                    Vector3 tdir = (e2 * s1 - e1 * s2) * r;
                    tan[a] += sdir; tan[b] += sdir; tan[c] += sdir;
                    bit[a] += tdir; bit[b] += tdir; bit[c] += tdir;
                }
            }
            var result = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                Vector3 nn = nrm[i];
                Vector3 tt = tan[i] - nn * Vector3.Dot(nn, tan[i]);
                if (tt.sqrMagnitude < 1e-12f) tt = Vector3.Cross(nn, Mathf.Abs(nn.x) < 0.9f ? Vector3.right : Vector3.up);
                tt = tt.normalized;
                float w = Vector3.Dot(Vector3.Cross(nn, tt), bit[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(tt.x, tt.y, tt.z, w);
            }
            tangentData = result;
        }

        /// <summary>
        /// Replaces this mesh with the given meshes: positions through each matrix (normals through its inverse
        /// transpose), channels present in any source are kept (absent ones are filled with zero, colours with white),
        /// and the indices land in one sub-mesh, or one sub-mesh per instance.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true, bool hasLightmapData = false)
        {
            // hasLightmapData is ignored in this stub, so the second UV channel is copied without
            // any lightmap scale and offset. Unity applies each instance's lightmap scale and
            // offset to that channel when the flag is true.
            var v = new List<Vector3>();
            var nrm = new List<Vector3>();
            var tan = new List<Vector4>();
            var col = new List<Color>();
            var uvs = new List<Vector4>[uvData.Length];
            bool anyN = false, anyT = false, anyC = false;
            var anyUV = new bool[uvData.Length];
            foreach (var ci in combine)
            {
                if (ci.mesh == null) continue;
                anyN |= ci.mesh.normalData != null; anyT |= ci.mesh.tangentData != null; anyC |= ci.mesh.colorData != null;
                for (int u = 0; u < uvData.Length; u++) anyUV[u] |= ci.mesh.uvData[u] != null;
            }
            for (int u = 0; u < uvData.Length; u++) uvs[u] = new List<Vector4>();
            var subs = new List<(int[] idx, MeshTopology topo)>();
            var merged = new List<int>();
            foreach (var ci in combine)
            {
                var m = ci.mesh;
                if (m == null) continue;
                int baseIndex = v.Count;
                Matrix4x4 mat = useMatrices ? ci.transform : Matrix4x4.identity;
                Matrix4x4 nmat = mat.inverse.transpose;
                int n = m.vertexData.Length;
                for (int i = 0; i < n; i++)
                {
                    v.Add(mat.MultiplyPoint3x4(m.vertexData[i]));
                    if (anyN) nrm.Add(m.normalData != null ? nmat.MultiplyVector(m.normalData[i]).normalized : Vector3.zero);
                    if (anyT)
                    {
                        Vector4 t = m.tangentData != null ? m.tangentData[i] : new Vector4(0f, 0f, 0f, 0f);
                        Vector3 d = mat.MultiplyVector(new Vector3(t.x, t.y, t.z)).normalized;
                        tan.Add(new Vector4(d.x, d.y, d.z, t.w));
                    }
                    if (anyC) col.Add(m.colorData != null ? m.colorData[i] : new Color(1f, 1f, 1f, 1f));
                    for (int u = 0; u < uvData.Length; u++)
                        if (anyUV[u]) uvs[u].Add(m.uvData[u] != null ? m.uvData[u][i] : new Vector4(0f, 0f, 0f, 0f));
                }
                int sub = Math.Max(0, Math.Min(ci.subMeshIndex, m.subMeshes.Count - 1));
                var src = m.Indices(sub);
                var idx = new int[src.Length];
                for (int i = 0; i < src.Length; i++) idx[i] = src[i] + baseIndex;
                if (mergeSubMeshes) merged.AddRange(idx);
                else subs.Add((idx, m.GetTopology(sub)));
            }
            Clear();
            vertexData = v.ToArray();
            if (anyN) normalData = nrm.ToArray();
            if (anyT) tangentData = tan.ToArray();
            if (anyC) colorData = col.ToArray();
            for (int u = 0; u < uvData.Length; u++) if (anyUV[u]) uvData[u] = uvs[u].ToArray();
            if (vertexData.Length > 65535) indexFormat = IndexFormat.UInt32;
            if (mergeSubMeshes) SetIndices(merged.ToArray(), MeshTopology.Triangles, 0, false);
            else
            {
                subMeshCount = Math.Max(1, subs.Count);
                for (int s = 0; s < subs.Count; s++) SetIndices(subs[s].idx, subs[s].topo, s, false);
            }
            RecalculateBounds();
        }

        // ---- helpers ----

        void SetVertexData(Vector3[] data)
        {
            int n = data.Length;
            if (n < vertexData.Length)
                for (int s = 0; s < subMeshes.Count; s++)
                    foreach (int i in Indices(s))
                        if (i >= n)
                        {
                            Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array.");
                            return;
                        }
            if (n != vertexData.Length)
            {
                // Other channels follow the new vertex count, as Unity resizes them.
                if (normalData != null) Array.Resize(ref normalData, n);
                if (tangentData != null) Array.Resize(ref tangentData, n);
                if (colorData != null) Array.Resize(ref colorData, n);
                for (int i = 0; i < uvData.Length; i++) if (uvData[i] != null) Array.Resize(ref uvData[i], n);
            }
            // As in Unity, new positions leave the bounds alone until RecalculateBounds or new triangles.
            vertexData = data;
        }

        T[] Channel<T>(T[] value, string what)
        {
            if (value == null || value.Length == 0) return null;
            if (value.Length != vertexData.Length)
            {
                Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return what == "normals" ? (T[])(object)normalData : what == "tangents" ? (T[])(object)tangentData : (T[])(object)colorData;
            }
            return (T[])value.Clone();
        }

        void SetUVChannel(int channel, Vector4[] data)
        {
            if (channel < 0 || channel >= uvData.Length) throw new ArgumentOutOfRangeException(nameof(channel));
            if (data == null || data.Length == 0) { uvData[channel] = null; return; }
            if (data.Length != vertexData.Length)
            {
                Debug.LogError("Mesh.uv is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return;
            }
            uvData[channel] = data;
        }

        Vector4[] UVChannel(int channel)
        {
            if (channel < 0 || channel >= uvData.Length) throw new ArgumentOutOfRangeException(nameof(channel));
            return uvData[channel];
        }

        Vector2[] GetUV2(int channel)
        {
            var d = uvData[channel];
            if (d == null) return new Vector2[0];
            var r = new Vector2[d.Length];
            for (int i = 0; i < r.Length; i++) r[i] = new Vector2(d[i].x, d[i].y);
            return r;
        }

        static Vector4[] Widen(Vector2[] a)
        {
            if (a == null) return null;
            var r = new Vector4[a.Length];
            for (int i = 0; i < a.Length; i++) r[i] = new Vector4(a[i].x, a[i].y, 0f, 0f);
            return r;
        }

        static Vector4[] Widen(Vector3[] a)
        {
            if (a == null) return null;
            var r = new Vector4[a.Length];
            for (int i = 0; i < a.Length; i++) r[i] = new Vector4(a[i].x, a[i].y, a[i].z, 0f);
            return r;
        }

        static T[] Slice<T>(T[] a, int start, int length)
        {
            var r = new T[length];
            Array.Copy(a, start, r, 0, length);
            return r;
        }

        SubMeshDescriptor Sub(int s)
        {
            if (s < 0 || s >= subMeshes.Count) throw new IndexOutOfRangeException("Mesh: sub-mesh index " + s + " out of range (" + subMeshes.Count + ")");
            return subMeshes[s];
        }

        int[] RawIndices(int s)
        {
            var d = subMeshes[s];
            return indexBuffer.GetRange(d.indexStart, d.indexCount).ToArray();
        }

        int[] Indices(int s)
        {
            var d = Sub(s);
            var r = indexBuffer.GetRange(d.indexStart, d.indexCount).ToArray();
            if (d.baseVertex != 0) for (int i = 0; i < r.Length; i++) r[i] += d.baseVertex;
            return r;
        }

        /// <summary>Fills firstVertex, vertexCount and bounds of a sub-mesh from the vertices its indices use.</summary>
        SubMeshDescriptor Measure(SubMeshDescriptor d)
        {
            if (d.indexCount == 0) { d.firstVertex = 0; d.vertexCount = 0; d.bounds = default; return d; }
            int lo = int.MaxValue, hi = -1;
            Vector3 min = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity), max = -min;
            for (int i = d.indexStart; i < d.indexStart + d.indexCount; i++)
            {
                int k = indexBuffer[i] + d.baseVertex;
                if (k < 0 || k >= vertexData.Length) continue;
                lo = Math.Min(lo, k); hi = Math.Max(hi, k);
                min = Vector3.Min(min, vertexData[k]); max = Vector3.Max(max, vertexData[k]);
            }
            if (hi < 0) { d.firstVertex = 0; d.vertexCount = 0; d.bounds = default; return d; }
            d.firstVertex = lo; d.vertexCount = hi - lo + 1;
            d.bounds = new Bounds((min + max) * 0.5f, max - min);
            return d;
        }

        internal static Bounds BoundsOf(Vector3[] points, int start, int count)
        {
            if (count == 0) return default;
            Vector3 min = points[start], max = points[start];
            for (int i = start + 1; i < start + count; i++) { min = Vector3.Min(min, points[i]); max = Vector3.Max(max, points[i]); }
            return new Bounds((min + max) * 0.5f, max - min);
        }

        static Color32 ToColor32(Color c) => new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
        static Color ToColor(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        static byte ToByte(float f) => (byte)Math.Round(Math.Clamp(f, 0f, 1f) * 255f);
    }
}

namespace UnityEngine.Rendering
{
    public struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology;
            bounds = default; baseVertex = 0; firstVertex = 0; vertexCount = 0;
        }

        public Bounds bounds { get; set; }
        public MeshTopology topology { get; set; }
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public int baseVertex { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
    }
}
