/*
 * Builds the amber-themed world geometry. StampSegment marks the cells of honeyGrid that lie near
 * a line segment. BuildAmberComb places wax hex columns on a staggered lattice over shallow wild
 * ground, batches them into one mesh per 8-unit chunk, then calls BuildCombSlab to tile the deep
 * wild and the ground past the map edge. BuildAmberHeart and BuildAmberArena build the landmark
 * chamber and the arena props. The code also adds to the shared collision shapes, occluders,
 * lights, mapMarks and pois. HexColumnPublic and CombMaterials let other code build columns whose
 * six submeshes line up with the six materials returned.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public static partial class WorldGen
    {
        static void StampSegment(Vector3 a, Vector3 b, float w)
        {
            // The segment's XZ bounding box is padded by w + 1.1 on every side, and only grid
            // cells inside it are tested.
            float pad = w + 1.1f;
            float minX = Mathf.Min(a.x, b.x) - pad, maxX = Mathf.Max(a.x, b.x) + pad;
            float minZ = Mathf.Min(a.z, b.z) - pad, maxZ = Mathf.Max(a.z, b.z) + pad;
            // A world x becomes a cell index on 0.5-unit cells that start at -World.Half, clamped
            // to 0..honeyN-1. For example, x = -World.Half + 1.2 gives floor(2.4) = 2.
            int i0 = Mathf.Max(0, Mathf.FloorToInt((minX + World.Half) / 0.5f)), i1 = Mathf.Min(honeyN - 1, Mathf.FloorToInt((maxX + World.Half) / 0.5f));
            int j0 = Mathf.Max(0, Mathf.FloorToInt((minZ + World.Half) / 0.5f)), j1 = Mathf.Min(honeyN - 1, Mathf.FloorToInt((maxZ + World.Half) / 0.5f));
            // The direction is flattened to XZ, so the segment's height is ignored. l2 is its
            // squared length, used in the projection below.
            Vector3 d = b - a; d.y = 0f; float l2 = d.sqrMagnitude;
            for (int j = j0; j <= j1; j++) for (int i = i0; i <= i1; i++)
            {
                Vector3 p = new Vector3(-World.Half + (i + 0.5f) * 0.5f, 0f, -World.Half + (j + 0.5f) * 0.5f);
                // t is the projection of the cell centre onto the segment, clamped to 0..1, so q
                // is the nearest point on the segment. A near-zero-length segment (l2 ≤ 1e-3) uses
                // endpoint a instead.
                float t = l2 > 1e-3f ? Mathf.Clamp01(Vector3.Dot(p - a, d) / l2) : 0f;
                Vector3 q = a + d * t; float dist = new Vector2(p.x - q.x, p.z - q.z).magnitude;
                // The stamp radius is w scaled by 0.85 plus 0.3 times a noise sample at the cell,
                // which makes the edge wobble.
                float rr = w * (0.85f + 0.3f * MapLayout.Noise(p.x * 0.15f, p.z * 0.15f, 91));
                int k = j * honeyN + i;
                // Bits are ORed in, so several segments add up and a cell can carry both bits.
                // Example: w = 2 with noise 0.5 gives rr = 2; dist 1.5 sets bit 2, dist 2.8 sets
                // bit 1, and dist 3.2 sets nothing.
                if (dist < rr) honeyGrid[k] |= 2; else if (dist < rr + 1.1f) honeyGrid[k] |= 1;
            }
        }
        // open honey: a field of flat-topped honeycomb columns, taller with distance and taller into the wilds.
        static void BuildAmberComb()
        {
            // The order of the material array built later must match HexColumn's submeshes: 0 is
            // the wall, 1 is the rim and inner wall, and 2 to 5 are the fill variants chosen by
            // fill.
            Material wax = Art.Mat("wax", Art.Hex("f0d8a0"), null, 0.05f);
            Material waxRim = Art.Mat("wax", Art.Hex("fff4d8"), new Color(0.04f, 0.03f, 0.01f), 0.25f);
            var fill = new Material[] { CombFill(0), CombFill(1), CombFill(2), CombFill(3) };
            // d is the hex radius that sets the lattice spacing. Each column is drawn slightly
            // smaller than d.
            float d = 1.6743158f;
            var part = new Dictionary<int, MeshBuilder>(); var hi = new Dictionary<int, float>(); var cen = new Dictionary<int, Vector3>();
            const int S = 8;
            // Lattice columns are 1.5·d apart in x and rows are 2.9 apart in z. Odd columns are
            // shifted by 1.45 in z, giving staggered hex packing. The loops use <=, so one extra
            // column and row past the computed counts are visited.
            float rm = World.Half - 0.5f; int cols = Mathf.CeilToInt(rm * 2f / (1.5f * d)), rows = Mathf.CeilToInt(rm * 2f / (2.0f * 1.45f));
            for (int j = 0; j <= cols; j++) for (int i = 0; i <= rows; i++)
            {
                Vector3 so = new Vector3(-rm + j * 1.5f * d, 0f, -rm + i * 2f * 1.45f + ((j & 1) != 0 ? 1.45f : 0f));
                // Columns are placed only on ground that is not walkable and has a wild depth of
                // at most 3.
                if (World.Walkable(so) || WildDepth(so) > 3) continue;
                int dp = WildDepth(so); float push = 1f;
                // If any of six points at 0.95·d around the centre is walkable, the column shrinks
                // to 0.82 of its width, which opens a gap along walkable ground.
                for (int k = 0; k < 6; k++) { float ang = k * Mathf.PI / 3f; if (World.Walkable(so + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * (d * 0.95f))) { push = 0.82f; break; } }
                float n = MapLayout.Noise(so.x * 0.09f, so.z * 0.09f, 404);
                // Height band by depth. Depth 1 gives 2.4 + 1.8n and depth 2 gives 3.7 + 1.8n. Any
                // other depth, including 3, gives 4.9 + 1.2n. With n = 0.5 these are 3.3, 4.6 and
                // 5.5.
                float h = dp == 1 ? 2.4f + n * 1.8f : dp == 2 ? 3.7f + n * 1.8f : 4.9f + n * 1.2f;
                // Columns whose hash exceeds 0.94 get an extra 1.6 of height.
                if (Art.Hash(j, i, 405) > 0.94f) h += 1.6f;
                // Walkable ground 3.2 or 5.6 units toward +z caps the height, to 1.5 + 0.8n at
                // depth 1 or 2.8 + n otherwise.
                if (World.Walkable(so + new Vector3(0f, 0f, 3.2f)) || World.Walkable(so + new Vector3(0f, 0f, 5.6f)))
                    h = Mathf.Min(h, dp == 1 ? 1.5f + n * 0.8f : 2.8f + n);
                // The hash picks the fill variant: below 0.42 gives 0, below 0.8 gives 1, below
                // 0.985 gives 2, and anything higher gives 3.
                float rr = Art.Hash(j, i, 406); int dh = rr < 0.42f ? 0 : rr < 0.8f ? 1 : rr < 0.985f ? 2 : 3;
                // The key packs the 8-unit chunk coordinates as (cx + 100)·1000 + (cz + 100). For
                // example, x = -12 and z = 5 give 98·1000 + 100 = 98100. Keys stay distinct while
                // cz + 100 stays within 0..999.
                int key = (Mathf.FloorToInt(so.x / S) + 100) * 1000 + Mathf.FloorToInt(so.z / S) + 100;
                // The first column in a chunk creates its builder and records the chunk centre,
                // floor(coord/8)·8 + 4 on each axis. The mesh object is later placed at that
                // centre.
                if (!part.TryGetValue(key, out var mb)) { part[key] = mb = new MeshBuilder().Tex(64); mb.Sub(5); hi[key] = 0f; cen[key] = new Vector3(Mathf.FloorToInt(so.x / S) * S + S * 0.5f, 0f, Mathf.FloorToInt(so.z / S) * S + S * 0.5f); }
                // hi keeps the tallest column per chunk. Only the chunk's occlusion registration
                // uses it.
                hi[key] = Mathf.Max(hi[key], h);
                // Vertices are given relative to the chunk centre because the chunk's object sits
                // there. The 0.97 factor leaves a thin seam between neighbouring columns.
                HexColumn(mb, so - cen[key], d * push * 0.97f, h, dh, Art.Hash(j, i, 407));
            }
            foreach (var kv in part)
            {
                var go = Art.MeshObject("comb", kv.Value.Build("comb"), new Material[] { wax, waxRim, fill[0], fill[1], fill[2], fill[3] }, Root, cen[kv.Key], true);
                go.isStatic = true;
                // Only chunks whose tallest column exceeds 2.6 become occluders, registered with
                // that height and 4.8 for both size arguments.
                if (hi[kv.Key] > 2.6f) Occlusion.Register(go, hi[kv.Key], S * 0.6f, S * 0.6f);
            }
            // The slab reuses the column wax as the material for its side walls.
            BuildCombSlab(wax);
        }

        /// <summary>
        /// Exposes HexColumn outside this class. Callers should use CombMaterials, whose six
        /// entries match the submesh indices HexColumn writes.
        /// </summary>
        public static void HexColumnPublic(MeshBuilder mb, Vector3 c, float R, float h, int fill, float jitter)
        {
            HexColumn(mb, c, R, h, fill, jitter);
        }
        /// <summary>
        /// Returns six materials in the same submesh order as BuildAmberComb's array. The first wax
        /// material here is built with fewer arguments than the one in BuildAmberComb.
        /// </summary>
        public static Material[] CombMaterials()
        {
            return new[] { Art.Mat("wax", Art.Hex("f0d8a0")), Art.Mat("wax", Art.Hex("fff4d8"), new Color(0.04f, 0.03f, 0.01f), 0.25f),
                CombFill(0), CombFill(1), CombFill(2), CombFill(3) };
        }
        static void HexColumn(MeshBuilder mb, Vector3 c, float R, float h, int fill, float jitter)
        {
            // ri is the inner radius of the rim. b is the height of the cell floor: 0.04 below the
            // top for fill 1, 0.45 for fill 2, and 0.12 otherwise. For example, h = 3 with fill 2
            // gives b = 2.55.
            float ri = R * 0.78f, b = h - (fill == 1 ? 0.04f : fill == 2 ? 0.45f : 0.12f);
            // The outer wall has six side quads from y = 0 to h. It has no bottom face.
            mb.Sub(0);
            for (int k = 0; k < 6; k++)
            {
                float a0 = k * Mathf.PI / 3f, a1 = (k + 1) * Mathf.PI / 3f;
                Vector3 u0 = new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0)), u1 = new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1));
                mb.Quad(c + u0 * R, c + u0 * R + Vector3.up * h, c + u1 * R + Vector3.up * h, c + u1 * R);
            }
            // Each of the six sectors adds a top rim quad between R and ri and an inner wall quad
            // dropping from h to b.
            mb.Sub(1);
            for (int k = 0; k < 6; k++)
            {
                float a0 = k * Mathf.PI / 3f, a1 = (k + 1) * Mathf.PI / 3f;
                Vector3 u0 = new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0)), u1 = new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1));
                Vector3 up = c + Vector3.up * h;
                mb.Quad(up + u0 * R, up + u0 * ri, up + u1 * ri, up + u1 * R);
                mb.Quad(up + u0 * ri, up + u0 * ri + Vector3.down * (h - b), up + u1 * ri + Vector3.down * (h - b), up + u1 * ri);
            }
            // Fill geometry goes to submesh 2 + fill, so fill must be 0 to 3 to land in the
            // six-material arrays.
            mb.Sub(2 + fill);
            Vector3 t = c + Vector3.up * b;
            // Fill 1 is a low six-sided cone whose apex sits 0.2 + 0.1·jitter above the floor. The
            // other fills get a flat hexagon at b.
            if (fill == 1) for (int k = 0; k < 6; k++)
                {
                    float a0 = k * Mathf.PI / 3f, a1 = (k + 1) * Mathf.PI / 3f;
                    Vector3 u0 = new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0)), u1 = new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1));
                    mb.Tri(t + Vector3.up * (0.2f + jitter * 0.1f), t + u1 * ri, t + u0 * ri); // one-sided wedge: looks into the cell
                }
            else
                for (int k = 0; k < 6; k++)
                {
                    float a0 = k * Mathf.PI / 3f, a1 = (k + 1) * Mathf.PI / 3f;
                    mb.Tri(t, t + new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1)) * ri, t + new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0)) * ri);
                }
        }
        // flat comb slab over the deep wild and beyond the map edge, merged into runs per chunk, with side walls.
        static void BuildCombSlab(Material side)
        {
            var top = new Material[] { CombTopMat(0), CombTopMat(1), CombTopMat(2) };
            // The slab grid runs 22 units past the map half-size on each side, in 2-unit cells, so
            // it covers ground beyond the map edge.
            float ext = World.Half + 22f, cell = 2f;
            int n = Mathf.CeilToInt(ext * 2f / cell);
            var on = new bool[n * n]; var tone = new int[n * n]; var hgt = new float[n * n];
            for (int j = 0; j < n; j++) for (int i = 0; i < n; i++)
            {
                Vector3 p = new Vector3(-ext + (i + 0.5f) * cell, 0f, -ext + (j + 0.5f) * cell);
                bool inside = Mathf.Abs(p.x) < World.Half && Mathf.Abs(p.z) < World.Half;
                // Inside the map, walkable cells and cells with wild depth below 3 are skipped.
                // Every cell outside the map is filled.
                if (inside && (World.Walkable(p) || WildDepth(p) < 3)) continue;
                int k = j * n + i;
                on[k] = true;
                float t = MapLayout.Noise(p.x * 0.035f, p.z * 0.035f, 515);
                tone[k] = t < 0.38f ? 0 : t < 0.64f ? 1 : 2;
                // The height input is noise plus a depth bonus inside the map, 0.12 per level past
                // depth 3 capped at 1, or plus 0.3 outside. For example, noise 0.4 at depth 5
                // gives 0.64, which falls in the middle band and yields CombSlab.
                float u = MapLayout.Noise(p.x * 0.06f, p.z * 0.06f, 616) + (inside ? Mathf.Min(1f, (WildDepth(p) - 3) * 0.12f) : 0.3f);
                hgt[k] = u < 0.55f ? 4.5f : u < 0.95f ? CombSlab : 6.6000004f;
            }
            // Each 16×16 block of cells becomes one mesh object. The last blocks are clipped to n.
            for (int j0 = 0; j0 < n; j0 += 16) for (int i0 = 0; i0 < n; i0 += 16)
            {
                var mb = new MeshBuilder().Tex(96);
                int j1 = Mathf.Min(n, j0 + 16), i1 = Mathf.Min(n, i0 + 16);
                for (int j = j0; j < j1; j++)
                {
                    int i = i0;
                    // Greedy run merge along x: neighbouring filled cells with the same tone and
                    // the same height become one quad. A run stops at the block's edge i1. For
                    // example, five matching cells become one 10-unit-wide quad.
                    while (i < i1)
                    {
                        int k = j * n + i;
                        if (!on[k]) { i++; continue; }
                        int v = tone[k]; float y = hgt[k]; int e = i;
                        while (e < i1 && on[j * n + e] && tone[j * n + e] == v && hgt[j * n + e] == y) e++;
                        float x0 = -ext + i * cell, x1 = -ext + e * cell, z0 = -ext + j * cell, z1 = z0 + cell;
                        mb.Sub(v);
                        mb.Quad(new Vector3(x0, y, z0), new Vector3(x0, y, z1), new Vector3(x1, y, z1), new Vector3(x1, y, z0));
                        i = e;
                    }
                }
                // Side walls go in submesh 3, the side material passed in.
                mb.Sub(3);
                for (int j = j0; j < j1; j++) for (int i = i0; i < i1; i++)
                {
                    int k = j * n + i;
                    if (!on[k]) continue;
                    float y = hgt[k], x0 = -ext + i * cell, z0 = -ext + j * cell, x1 = x0 + cell, z1 = z0 + cell;
                    // Each of the four faces gets a wall from the neighbour's height up to y when
                    // the neighbour is lower. Neighbours that are off, or outside the grid, count
                    // as height 0. The lookups use the whole grid, so equal heights across a block
                    // edge produce no wall.
                    float nb = j > 0 && on[k - n] ? hgt[k - n] : 0f;
                    if (nb < y) mb.Quad(new Vector3(x0, nb, z0), new Vector3(x0, y, z0), new Vector3(x1, y, z0), new Vector3(x1, nb, z0));
                    nb = j < n - 1 && on[k + n] ? hgt[k + n] : 0f;
                    if (nb < y) mb.Quad(new Vector3(x1, nb, z1), new Vector3(x1, y, z1), new Vector3(x0, y, z1), new Vector3(x0, nb, z1));
                    nb = i > 0 && on[k - 1] ? hgt[k - 1] : 0f;
                    if (nb < y) mb.Quad(new Vector3(x0, nb, z1), new Vector3(x0, y, z1), new Vector3(x0, y, z0), new Vector3(x0, nb, z0));
                    nb = i < n - 1 && on[k + 1] ? hgt[k + 1] : 0f;
                    if (nb < y) mb.Quad(new Vector3(x1, nb, z0), new Vector3(x1, y, z0), new Vector3(x1, y, z1), new Vector3(x1, nb, z1));
                }
                // Blocks with no filled cells create no object.
                if (mb.VertexCount != 0)
                    Art.MeshObject("combSlab", mb.Build("combSlab"), new Material[] { top[0], top[1], top[2], side }, Root, Vector3.zero, true).isStatic = true;
            }
        }
        static Material CombTopMat(int v)
        {
            // A new Material built from the Art.Mat result gets its own name and the emission map
            // for variant v before NightGlow is applied to it.
            var m = new Material(Art.Mat("combtop" + v, Art.Hex("e8dcc8"), new Color(0.42f, 0.16f, 0.015f), 0.55f)) { name = "combTop" + v };
            Texture2D glow = Art.Tex("combtop" + v + "_glow");
            m.SetTexture("_EmissionMap", glow);
            NightGlow(m);
            return m;
        }
        // ── THE AMBER HEART: central chamber with the sealed queen cocoon and the amber crystal ────────
        static void BuildAmberHeart(Vector3 center)
        {
            // The root is parented with worldPositionStays false and then moved to center.
            // Children placed at a local zero therefore sit on the landmark.
            Landmark = center;
            var root = new GameObject("AmberHeart").transform; root.SetParent(Root, false); root.position = center;
            Material wax = Art.Mat("wax", Art.Hex("e8c070"));
            Material resin = new Material(Art.Mat("white", Art.Hex("5a2a08"), new Color(0.05f, 0.015f, 0f), 0.75f)) { name = "resin" };
            Material resinG = Glossy(resin);
            Material combF = Art.Mat("combfloor", Art.Hex("fff0d0"));
            // 1) RESIN well: stepped honeycomb floor, ribs sloping down toward the middle,
            //    resin blobs around the centre.
            var wb = new MeshBuilder().Tex(32);
            // Two stacked six-sided prisms, each 0.45 tall, form the stepped floor, the upper one
            // narrower.
            wb.Sub(0); wb.Prism(Vector3.zero, 8.6f, 8.2f, 0.45f, 6, Mathf.PI / 6f, true);
            wb.Prism(new Vector3(0f, 0.45f, 0f), 7.4f, 7.1f, 0.45f, 6, Mathf.PI / 6f, true);
            wb.Sub(1);
            // Twelve ribs each have six boxes running from radius 5.2 outward by rr, which cycles
            // through 5.5, 7.1 and 8.7 with k % 3. The boxes sink from height 3.2 to 0.15 along a
            // Pow(t, 0.7) curve while shrinking and pitching from -40 to 8 degrees.
            for (int k = 0; k < 12; k++)
            {
                float a = k / 12f * Mathf.PI * 2f + 0.13f, rr = 5.5f + (k % 3) * 1.6f;
                Vector3 u = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                for (int s = 0; s < 6; s++)
                {
                    float tt = s / 5f;
                    wb.Box(u * Mathf.Lerp(5.2f, 5.2f + rr, tt) + Vector3.up * Mathf.Lerp(3.2f, 0.15f, Mathf.Pow(tt, 0.7f)),
                        new Vector3(Mathf.Lerp(1.3f, 0.45f, tt), Mathf.Lerp(1.3f, 0.45f, tt) * 0.9f, 1.9f),
                        Quaternion.LookRotation(u) * Quaternion.Euler(Mathf.Lerp(-40f, 8f, tt), 0f, k * 9f));
                }
            }
            wb.Sub(2);
            // Eighteen blobs step 2.39 radians apart. Their radius cycles 4.2 to 6.3 with i % 4
            // and their scale cycles 0.7 to 1.2 with i % 3. Each uses its own seed, 8800 + i.
            for (int i = 0; i < 18; i++)
            {
                float a = i * 2.39f; Vector3 u = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                wb.Blob(u * (4.2f + (i % 4) * 0.7f) + Vector3.up * 0.9f, new Vector3(0.7f, 0.5f, 0.7f) * (0.7f + (i % 3) * 0.25f), 8800 + i, 0.25f);
            }
            var cradle = Build(wb, new[] { combF, wax, resinG }, center, 0f, "amberCradle", true);
            // The cradle is built at center and reparented with worldPositionStays true, so it
            // keeps its world position under root.
            cradle.transform.SetParent(root, true); Occlusion.Register(cradle, 3.5f, 9f);
            // 2) THE COCOON: a crystallized queen SILHOUETTE — cathedral shell + head + crown,
            //    wings and wing roots, eyes and embryo lit from within.
            Material titanM = new Material(Art.Mat("white", Art.Hex("2a1206"), new Color(0.06f, 0.02f, 0f), 0.4f)) { name = "titanShell" };
            Material core = Art.Mat("white", Art.Hex("ffe8a0"), new Color(2.4f, 1.6f, 0.5f));
            Material rot = Art.Mat("white", Art.Hex("ffd27a"), new Color(4f, 1.8f, 0.3f));
            var tb = new MeshBuilder().Tex(32);
            // Every cocoon part is offset from shellC, relative to root.
            Vector3 shellC = new Vector3(0f, 1.4f, -0.6f);
            tb.Sub(0);
            tb.Blob(shellC + new Vector3(0f, 4.2f, 0.9f), new Vector3(2.6f, 3.0f, 2.2f), 8901, 0.18f, true);   // cathedral body
            tb.Blob(shellC + new Vector3(0f, 6.4f, -0.400f), new Vector3(1.5f, 1.3f, 1.5f), 8902, 0.12f, true);   // head + crown
            // s takes only the values -1 and +1, so each part inside is mirrored across x.
            for (int s = -1; s <= 1; s += 2)
            {
                tb.Box(shellC + new Vector3(s * 0.9f, 7.5f, -0.6f), new Vector3(0.35f, 1.8f, 0.35f), Quaternion.Euler(-30f, 0f, s * -28f));      // crown spike
                tb.Box(shellC + new Vector3(s * 1.45f, 8.1f, -0.2f), new Vector3(0.25f, 1.1f, 0.25f), Quaternion.Euler(-60f, 0f, s * -55f));      // tiara point
                tb.Blob(shellC + new Vector3(s * 2.2f, 3.2f, -0.9f), new Vector3(1.0f, 2.2f, 1.0f), 8903 + s, 0.15f, false);                     // great wing
                tb.Blob(shellC + new Vector3(s * 1.4f, 1.3f, -1.400f), new Vector3(1.2f, 1.1f, 1.6f), 8905 + s, 0.15f, false);                   // rotted wing root
                tb.Box(shellC + new Vector3(s * 0.55f, 5.6f, -1.75f), new Vector3(0.25f, 0.9f, 0.2f), Quaternion.Euler(20f, 0f, s * 14f));        // shoulder armour plate
            }
            for (int i = 0; i < 5; i++) // ovipositor: five cascading plates
                tb.Box(shellC + new Vector3(0f, 2.2f + i * 1.1f, 2.6f - i * 0.15f), new Vector3(2.2f - i * 0.2f, 0.25f, 0.6f), Quaternion.Euler(-20f + i * 8f, 0f, 0f));
            // Submesh 1 uses the core material for the eyes, and submesh 2 uses the rot material
            // for the embryo.
            tb.Sub(1);
            for (int s = -1; s <= 1; s += 2)
                tb.Box(shellC + new Vector3(s * 0.48f, 6.45f, -1.82f), new Vector3(0.28f, 0.16f, 0.06f));                                       // compound eyes, amber-lit from within
            tb.Sub(2);
            tb.Blob(shellC + new Vector3(0f, 4.2f, 2.3f), new Vector3(2.6f, 3.2f, 1.2f), 8910, 0.20f, false);                                  // embryo ghost, front only
            Art.MeshObject("sealedTitan", tb.Build("sealedTitan"), new[] { titanM, core, rot }, root, Vector3.zero);
            // 3) AMBER HEART: a faceted crystal shell with a smaller inner crystal.
            var hb = new MeshBuilder();
            GemFacets(hb, Vector3.zero, new Vector2[] { new Vector2(0.5f, 0f), new Vector2(2.6f, 5.1f), new Vector2(7.0f, 6.1f), new Vector2(12.5f, 5.6f), new Vector2(16.5f, 3.6f), new Vector2(20.5f, 0f) }, 8, 0.5f);
            var heart = Art.MeshObject("amberHeart", hb.Build("amberHeart"), AmberShell(0.48f), root);
            var hb2 = new MeshBuilder();
            GemFacets(hb2, new Vector3(0f, 0.4f, 0f), new Vector2[] { new Vector2(1.2f, 0f), new Vector2(3.2f, 4.2f), new Vector2(11.5f, 4.6f), new Vector2(15.5f, 2.6f), new Vector2(18.5f, 0f) }, 7, 0.3f);
            Art.MeshObject("amberHeartInner", hb2.Build("amberHeartInner"), AmberShell(0.14f), root);
            // Adds a collision circle of radius 7.8 at center and registers the outer crystal as
            // an occluder with arguments 20 and 6.
            World.AddCircle(center, 7.8f); Occlusion.Register(heart, 20f, 6f);
            // 4) controller and its moving lights (heart glow + foot).
            var fx = root.gameObject.AddComponent<AmberHeartFx>();
            // The controller receives the rot and core materials and, after this, both lights. The
            // lights go under DynRoot, not the landmark root.
            fx.Build(center, rot, core);
            var heartL = AddLight(center + new Vector3(0f, 6.0f, -4.0f), Art.Hex("ffb048"), 30f, DynRoot, false);
            heartL.intensity = 2.6f; fx.glow = heartL;
            var foot = AddLight(center + new Vector3(0f, 1.2f, 0f), Art.Hex("ff9a30"), 18f, DynRoot, false);
            foot.intensity = 1.8f; fx.foot = foot;
            mapMarks.Add(new Vector4(center.x, center.z, 7.5f, 7f));
            pois.Add(new Vector3(center.x, 14f, center.z));
        }
        static void BuildAmberArena()
        {
            Vector3 c = ArenaCenter;
            Material wax = Art.Mat("wax", Art.Hex("f0d090")), waxRim = Art.Mat("wax", Art.Hex("fff4d8"), new Color(0.05f, 0.04f, 0.01f), 0.25f), topM = Art.Mat("white", Art.Hex("ffd27a"), new Color(2.4f, 1.3f, 0.3f));
            Material resinP = new Material(Art.Mat("white", Art.Hex("5a2a08"), new Color(0.05f, 0.015f, 0f), 0.75f)) { name = "resinArena" };
            Material resinPG = Glossy(resinP);
            Material fill = CombFill(3);
            // Twelve pillars stand 30 degrees apart on a 17.6-unit ring. The skipped k = 9 sits at
            // 270 degrees, the ring's -z side.
            for (int k = 0; k < 12; k++)
            {
                if (k == 9) continue; // gate -> approach corridor
                float a = k / 12f * Mathf.PI * 2f;
                Vector3 p = c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 17.6f;
                var pb = new MeshBuilder().Tex(64);
                pb.Sub(0); pb.Prism(Vector3.zero, 1.25f, 1.15f, 0.4f, 6, Mathf.PI / 6f, true);
                // Pillar stack from the ground: a 0.4 base, a 5.4 shaft ending at 5.8, a bezel,
                // then a dome from 6.15 with a cone cap up to 7.35. A mid band sits at 2.2.
                pb.Prism(new Vector3(0f, 0.4f, 0f), 0.85f, 0.78f, 5.4f, 6, Mathf.PI / 6f, true); // shaft
                pb.Sub(1); pb.Prism(new Vector3(0f, 5.8f, 0f), 1.1f, 1.05f, 0.35f, 6, Mathf.PI / 6f, true); // bezel ring
                pb.Prism(new Vector3(0f, 2.2f, 0f), 0.92f, 0.92f, 0.22f, 6, Mathf.PI / 6f, true);
                pb.Sub(2); pb.Prism(new Vector3(0f, 6.15f, 0f), 0.55f, 0.62f, 0.5f, 6, Mathf.PI / 6f, true); pb.Prism(new Vector3(0f, 6.65f, 0f), 0.62f, 0f, 0.7f, 6, Mathf.PI / 6f, true); // amber dome
                var go = Build(pb, new[] { wax, waxRim, topM }, p, 0f, "royalPillar", true); Occlusion.Register(go, 7.2f, 1.2f);
                World.AddCircle(p, 1.15f); mapMarks.Add(new Vector4(p.x, p.z, 1.1f, 6f));
                // k % 3 == 0 with k = 9 skipped leaves lights only on pillars 0, 3 and 6.
                if (k % 3 == 0) AddLight(p + Vector3.up * 6.600f, Art.Hex("ffc060"), 11f, Root, true).intensity = 1.6f;
            }
            var cr = new MeshBuilder().Tex(32);
            cr.Sub(0); cr.Prism(Vector3.zero, 4.1f, 3.9f, 0.35f, 6, Mathf.PI / 6f, true);
            cr.Sub(1);
            // Six sloped buttresses with small four-sided spikes surround the sealed cradle, 60
            // degrees apart.
            for (int i = 0; i < 6; i++)
            {
                float a = i / 6f * Mathf.PI * 2f; Vector3 u = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                cr.Box(u * 3.6f + Vector3.up * 0.9f, new Vector3(0.6f, 1.6f, 0.9f), Quaternion.LookRotation(u) * Quaternion.Euler(-24f, 0f, 0f));
                cr.Prism(u * 3.9f + Vector3.up * 1.6f, 0.28f, 0f, 1f, 4, 0f, true);
            }
            Build(cr, new[] { resinPG, wax }, c, 0f, "sealedCradle", false);
            Vector3 baseP = c + new Vector3(0f, 0f, 13.4f);    // queen throne on the north side
            var tp = new MeshBuilder().Tex(64);
            tp.Sub(0);
            tp.Box(new Vector3(0f, 0.3f, 0f), new Vector3(5.2f, 0.6f, 2.8f));
            tp.Box(new Vector3(0f, 0.95f, 0.2f), new Vector3(2.6f, 0.7f, 1.8f));
            // Cells are stacked in three rows, with odd rows shifted by 0.52. Any cell whose |lx|
            // exceeds 2.4 is dropped; in row 1, u = 2 gives 2.62 and is cut. That leaves 5 + 4 + 5
            // = 14 cells.
            for (int u = -2; u <= 2; u++)
                for (int s = 0; s < 3; s++)
                {
                    float lx = u * 1.05f + (s % 2) * 0.52f;
                    if (Mathf.Abs(lx) > 2.4f) continue;
                    tp.Prism(new Vector3(lx, 1.3f + s * 0.92f, 1.15f), 0.55f, 0.55f, 0.9f, 6, 0f, true);
                }
            tp.Sub(1);
            // Five spikes, with heights of 1.6 plus 1.1 for each step toward the centre: 3.8 in
            // the middle, 2.7 beside it, and 1.6 at the ends.
            for (int u = -2; u <= 2; u++) tp.Prism(new Vector3(u * 0.95f, 4.1f, 1.15f), 0.3f, 0f, 1.6f + (2 - Mathf.Abs(u)) * 1.1f, 6, 0f, true);
            tp.Sub(2);
            for (int u = -1; u <= 1; u++) tp.Prism(new Vector3(u * 1.05f, 2.25f, 0.68f), 0.4f, 0.4f, 0.06f, 6, 0f, true);
            var throne = Build(tp, new[] { wax, waxRim, fill }, baseP, 180f, "queenThrone", true);
            Occlusion.Register(throne, 7.5f, 2.8f);
            // The collision box is 5.4 by 3.0, slightly larger than the 5.2 by 2.8 throne base.
            World.AddBox(baseP, new Vector2(5.4f, 3.0f), 0f);
            // warm light over the throne
            AddLight(baseP + new Vector3(0f, 3f, -1.5f), Art.Hex("fff0c8"), 12f, Root, true).intensity = 1.6f;
        }
    }
}
