/*
 * Accumulates flat-shaded procedural geometry in parallel per-vertex lists and turns it into a
 * Unity Mesh. Each shape method ends in Tri or QuadUV, which transform points by xf, stamp the
 * current color and append vertices plus indices to the submesh chosen by Sub. Box, Prism, Gable,
 * Blob and DiscUV are built from these calls; Leaf and Puff call them and then overwrite the
 * normals they just appended, starting from the vertex count recorded beforehand. Changes to xf,
 * color, uvScale or the active submesh affect only geometry added afterwards, and Build or
 * ContentHash read whatever has accumulated so far.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>Vertex-color mesh builder for procedural models.</summary>
    public class MeshBuilder
    {
        /// <summary>
        /// Positions, normals, UVs and colors are parallel lists: entry k of each describes vertex
        /// k, so every add path must append to all four together.
        /// </summary>
        readonly List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
        readonly List<Vector2> uv = new List<Vector2>(); readonly List<Color> col = new List<Color>();
        /// <summary>
        /// One index list per submesh; cur selects the list that new triangles go into, starting at
        /// submesh zero.
        /// </summary>
        readonly List<List<int>> subs = new List<List<int>> { new List<int>() }; int cur = 0;
        public float uvScale = 0.5f; public Matrix4x4 xf = Matrix4x4.identity; public Color color = Color.white;
        /// <summary>
        /// Grows the submesh list so index i exists, which can leave empty intermediate submeshes,
        /// then routes later triangles to i; returns this for chaining.
        /// </summary>
        public MeshBuilder Sub(int i) { while (subs.Count <= i) subs.Add(new List<int>()); cur = i; return this; }
        /// <summary>
        /// Sets how many UV units one world unit spans: the default 32 gives 0.5, while 64 gives
        /// 0.25, so one texture repeat covers four units.
        /// </summary>
        public MeshBuilder Tex(int texSize = 32) { uvScale = 16f / texSize; return this; }
        /// <summary>
        /// Projects the point onto the plane facing the normal's dominant axis, with ties going to
        /// y and then x; for example, normal (0.6, 0.8, 0) is mostly y, so it maps to (p.x, p.z) *
        /// uvScale.
        /// </summary>
        Vector2 PlanarUV(Vector3 p, Vector3 nn)
        {
            var a = new Vector3(Mathf.Abs(nn.x), Mathf.Abs(nn.y), Mathf.Abs(nn.z));
            if (a.y >= a.x && a.y >= a.z) return new Vector2(p.x, p.z) * uvScale;
            if (a.x >= a.z) return new Vector2(p.z, p.y) * uvScale;
            return new Vector2(p.x, p.y) * uvScale;
        }
        public void Tri(Vector3 a, Vector3 b, Vector3 c)
        {
            // Points are transformed before the normal is taken, so normals and planar UVs are in
            // output space.
            a = xf.MultiplyPoint3x4(a); b = xf.MultiplyPoint3x4(b); c = xf.MultiplyPoint3x4(c);
            var nrm = Vector3.Cross(b - a, c - a);
            // Near-zero-area triangles are dropped before normalizing, so they add no vertices or
            // indices.
            if (nrm.sqrMagnitude < 1e-12f) return;
            nrm.Normalize();
            // Each triangle gets its own three vertices rather than sharing any, which is what
            // keeps the shading flat.
            int i = v.Count;
            v.Add(a); v.Add(b); v.Add(c); n.Add(nrm); n.Add(nrm); n.Add(nrm);
            uv.Add(PlanarUV(a, nrm)); uv.Add(PlanarUV(b, nrm)); uv.Add(PlanarUV(c, nrm));
            col.Add(color); col.Add(color); col.Add(color);
            var s = subs[cur]; s.Add(i); s.Add(i + 1); s.Add(i + 2);
        }
        /// <summary>
        /// Splits along the a–c diagonal; a non-planar quad gets two different face normals.
        /// </summary>
        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d) { Tri(a, b, c); Tri(a, c, d); }
        /// <summary>Quad with explicitly given corner UVs.</summary>
        public MeshBuilder QuadUV(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud)
        {
            // Unlike Tri, the caller's UVs are kept and no area check is made; four vertices are
            // shared by the two triangles a-b-c and a-c-d, with the normal taken from the first.
            a = xf.MultiplyPoint3x4(a); b = xf.MultiplyPoint3x4(b); c = xf.MultiplyPoint3x4(c); d = xf.MultiplyPoint3x4(d);
            var nrm = Vector3.Cross(b - a, c - a).normalized;
            int i = v.Count;
            v.Add(a); v.Add(b); v.Add(c); v.Add(d);
            for (int k = 0; k < 4; k++) { n.Add(nrm); col.Add(color); }
            uv.Add(ua); uv.Add(ub); uv.Add(uc); uv.Add(ud);
            var s = subs[cur]; s.Add(i); s.Add(i + 1); s.Add(i + 2); s.Add(i); s.Add(i + 2); s.Add(i + 3);
            return this;
        }
        public void Box(Vector3 center, Vector3 size) { Box(center, size, Quaternion.identity); }
        public void Box(Vector3 center, Vector3 size, Quaternion rot)
        {
            var h = size * 0.5f;
            var p = new Vector3[8];
            for (int i = 0; i < 8; i++)
                p[i] = center + rot * new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
            Quad(p[2], p[6], p[7], p[3]); // +y
            Quad(p[0], p[1], p[5], p[4]); // -y
            Quad(p[0], p[2], p[3], p[1]); // -z
            Quad(p[5], p[7], p[6], p[4]); // +z
            Quad(p[4], p[6], p[2], p[0]); // -x
            Quad(p[1], p[3], p[7], p[5]); // +x
        }
        /// <summary>Lower-poly cone/cylinder with optional caps (for tapers, cups, plant organs).</summary>
        public void Prism(Vector3 baseCenter, float rBottom, float rTop, float height, int seg, float angleOffset = 0f, bool caps = true)
        {
            for (int i = 0; i < seg; i++)
            {
                // angleOffset rotates every segment; with seg 4 and no offset, the first segment
                // runs from d0 = (1,0,0) to d1 = (0,0,1).
                float a0 = angleOffset + i * Mathf.PI * 2f / seg;
                float a1 = angleOffset + (i + 1) * Mathf.PI * 2f / seg;
                var d0 = new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0));
                var d1 = new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1));
                Vector3 b0 = baseCenter + d0 * rBottom, b1 = baseCenter + d1 * rBottom;
                Vector3 t0 = baseCenter + d0 * rTop + Vector3.up * height, t1 = baseCenter + d1 * rTop + Vector3.up * height;
                // A top radius at or below 0.0001 turns the side into a cone triangle, and the top
                // cap is skipped as well.
                if (rTop > 0.0001f) Quad(b0, t0, t1, b1); else Tri(b0, t0, b1);
                if (caps)
                {
                    Tri(baseCenter, b0, b1);
                    if (rTop > 0.0001f) Tri(baseCenter + Vector3.up * height, t1, t0);
                }
            }
        }
        /// <summary>Two-sided gable (triangular) roof over a rectangle with eave overhang.</summary>
        public void Gable(Vector3 baseCenter, float lenX, float widthZ, float height, float overhang = 0.25f)
        {
            // Overhang extends both half extents: lenX 4, widthZ 2 and overhang 0.25 give hx 2.25
            // and hz 1.25.
            float hx = lenX * 0.5f + overhang, hz = widthZ * 0.5f + overhang;
            var a = baseCenter + new Vector3(-hx, 0, -hz); var b = baseCenter + new Vector3(hx, 0, -hz);
            var c = baseCenter + new Vector3(hx, 0, hz); var d = baseCenter + new Vector3(-hx, 0, hz);
            // The ridge runs along x at z = 0, height above the base, so the two slopes meet over
            // the middle of the z extent.
            var ridge1 = baseCenter + new Vector3(-hx, height, 0); var ridge2 = baseCenter + new Vector3(hx, height, 0);
            Quad(a, ridge1, ridge2, b); Quad(c, ridge2, ridge1, d);
            Tri(d, ridge1, a); Tri(b, ridge2, c);
            Quad(a, b, c, d); // bottom
        }
        /// <summary>Lumpy irregular sphere (jittered icosphere) for organic masses.</summary>
        public void Blob(Vector3 center, Vector3 radius, int seed, float jitter = 0.2f, bool subdivide = true)
        {
            // The golden ratio gives the 12 corners of an icosahedron, and the index list below
            // forms its 20 faces.
            float tPhi = (1f + Mathf.Sqrt(5f)) / 2f;
            var pts = new List<Vector3>
            {
                new Vector3(-1, tPhi, 0), new Vector3(1, tPhi, 0), new Vector3(-1, -tPhi, 0), new Vector3(1, -tPhi, 0),
                new Vector3(0, -1, tPhi), new Vector3(0, 1, tPhi), new Vector3(0, -1, -tPhi), new Vector3(0, 1, -tPhi),
                new Vector3(tPhi, 0, -1), new Vector3(tPhi, 0, 1), new Vector3(-tPhi, 0, -1), new Vector3(-tPhi, 0, 1)
            };
            var tris = new List<int>
            {
                0,11,5, 0,5,1, 0,1,7, 0,7,10, 0,10,11, 1,5,9, 5,11,4, 11,10,2, 10,7,6, 7,1,8,
                3,9,4, 3,4,2, 3,2,6, 3,6,8, 3,8,9, 4,9,5, 2,4,11, 6,2,10, 8,6,7, 9,8,1
            };
            if (subdivide)
            {
                // Maps each edge to its midpoint index so that triangles sharing an edge reuse one
                // midpoint; one subdivision yields 42 points and 80 triangles.
                var mid = new Dictionary<long, int>();
                Func<int, int, int> half = (i0, i1) =>
                {
                    // Ordering the pair puts the smaller index in the high 32 bits, so edges (3,7)
                    // and (7,3) produce the same key.
                    long key = i0 < i1 ? ((long)i0 << 32) | (uint)i1 : ((long)i1 << 32) | (uint)i0;
                    if (mid.TryGetValue(key, out int found)) return found;
                    // Midpoints are pushed back out to the length of the original corners, so they
                    // stay on the same sphere.
                    pts.Add(((pts[i0] + pts[i1]) * 0.5f).normalized * pts[0].magnitude);
                    mid[key] = pts.Count - 1;
                    return pts.Count - 1;
                };
                var next = new List<int>();
                for (int i = 0; i < tris.Count; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    int ab = half(a, b), bc = half(b, c), ca = half(c, a);
                    // Each triangle becomes three corner triangles plus the central triangle
                    // ab-bc-ca, all keeping the parent's winding.
                    next.AddRange(new[] { a, ab, ca, b, bc, ab, c, ca, bc, ab, bc, ca });
                }
                tris = next;
            }
            var world = new Vector3[pts.Count];
            for (int i = 0; i < pts.Count; i++)
            {
                Vector3 dir = pts[i].normalized;
                // Per-point radial scale comes from Art.Hash keyed by point index and seed,
                // centered on 1 and scaled by jitter; radius then stretches it per axis into an
                // ellipsoid.
                float j = 1f + (Art.Hash(i, seed, 7) - 0.5f) * 2f * jitter;
                world[i] = center + Vector3.Scale(dir * j, radius);
            }
            // Triangles go through Tri, so the blob is flat-shaded with three unshared vertices
            // per face.
            for (int i = 0; i < tris.Count; i += 3) Tri(world[tris[i]], world[tris[i + 1]], world[tris[i + 2]]);
        }
        /// <summary>Disc (UVs centered in the texture tile) for plant ends.</summary>
        public void DiscUV(float radius, int seg, float y = 0f)
        {
            for (int i = 0; i < seg; i++)
            {
                float a0 = i * Mathf.PI * 2f / seg, a1 = (i + 1) * Mathf.PI * 2f / seg;
                Vector3 d0 = new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0)), d1 = new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1));
                var centerUV = new Vector2(0.5f, 0.5f);
                // The center is both the first and the last corner, so each quad folds to a wedge
                // whose a-c-d half has zero area; going from d1 to d0 makes the normal point along
                // +y.
                QuadUV(new Vector3(0, y, 0), d1 * radius + Vector3.up * y, d0 * radius + Vector3.up * y, new Vector3(0, y, 0),
                    centerUV, new Vector2(0.5f + d1.x * 0.5f, 0.5f + d1.z * 0.5f), new Vector2(0.5f + d0.x * 0.5f, 0.5f + d0.z * 0.5f), centerUV);
            }
        }
        public Mesh Build(string name = "mesh")
        {
            var m = new Mesh { name = name };
            // Beyond this count the default 16-bit indices, limited to 65535, would overflow, so
            // 32-bit indices are used.
            if (v.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.SetVertices(v); m.SetNormals(n); m.SetUVs(0, uv); m.SetColors(col);
            m.subMeshCount = subs.Count;
            // Submesh i of the mesh matches Sub(i), so material slot i on a renderer lines up with
            // it.
            for (int i = 0; i < subs.Count; i++) m.SetTriangles(subs[i], i);
            m.RecalculateBounds();
            return m;
        }
        public int VertexCount { get { return v.Count; } }
        /// <summary>Leaf quad, optionally double-sided, whose normals all point along
        /// the given shade direction.</summary>
        public void Leaf(Vector3 stem, Vector3 left, Vector3 tip, Vector3 right, Vector3 shade, bool both)
        {
            // Vertices appended from here on belong to this leaf, so only they get the shade
            // normal.
            int first = v.Count;
            Quad(stem, left, tip, right);
            if (both) Quad(stem, right, tip, left);
            // Shade is a direction, so it goes through the transform without translation to match
            // the already transformed vertices.
            Vector3 sv = xf.MultiplyVector(shade).normalized;
            for (int i = first; i < v.Count; i++) n[i] = sv;
        }
        /// <summary>Cloud lobe: a slightly jittered blob whose normals follow the
        /// ellipsoid's surface normal for smooth shading.</summary>
        public void Puff(Vector3 center, Vector3 radius, int seed, bool fine = true)
        {
            int first = v.Count;
            Blob(center, radius, seed, 0.05f, fine);
            // Vertices are already in output space, so the center is transformed and the offsets
            // taken back to local space with the inverse.
            Vector3 o = xf.MultiplyPoint3x4(center);
            Matrix4x4 inv = xf.inverse;
            for (int i = first; i < v.Count; i++)
            {
                Vector3 d = inv.MultiplyVector(v[i] - o);
                // Dividing by the squared radii gives the ellipsoid's gradient: with radius
                // (2,1,1), an offset of (2,0,0) becomes (0.5,0,0), a +x normal.
                d = new Vector3(d.x / (radius.x * radius.x), d.y / (radius.y * radius.y), d.z / (radius.z * radius.z));
                d = xf.MultiplyVector(d);
                // A zero-length result keeps the flat normal from Blob.
                if (d.sqrMagnitude > 1e-10f) n[i] = d.normalized;
            }
        }
        /// <summary>FNV-1a hash of the vertex, normal, UV, color and triangle data;
        /// meshes with equal hashes hold identical geometry.</summary>
        public ulong ContentHash()
        {
            // 64-bit FNV-1a offset basis; every value is XORed into h and then multiplied by the
            // FNV prime.
            ulong h = 1469598103934665603UL;
            // Floats are hashed by their bit pattern, so 0 and -0 hash differently.
            void F(float x) { unchecked { h ^= (uint)BitConverter.SingleToInt32Bits(x); h *= 1099511628211UL; } }
            void I(int x) { unchecked { h ^= (uint)x; h *= 1099511628211UL; } }
            // List lengths are folded in ahead of their contents so data cannot shift between
            // lists without changing the hash; the normal list shares the vertex count.
            I(v.Count);
            for (int i = 0; i < v.Count; i++) { F(v[i].x); F(v[i].y); F(v[i].z); }
            for (int i = 0; i < n.Count; i++) { F(n[i].x); F(n[i].y); F(n[i].z); }
            I(uv.Count);
            for (int i = 0; i < uv.Count; i++) { F(uv[i].x); F(uv[i].y); }
            I(col.Count);
            for (int i = 0; i < col.Count; i++) { F(col[i].r); F(col[i].g); F(col[i].b); F(col[i].a); }
            I(subs.Count);
            for (int s = 0; s < subs.Count; s++) { var t = subs[s]; I(t.Count); for (int i = 0; i < t.Count; i++) I(t[i]); }
            return h;
        }
    }
}
