using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public static class World
    {
        public static float Half = 115f;
        public static MapId Map = MapId.LumenVale;
        public static Vector3 Spawn = new Vector3(0, 0, -4f);
        public static Vector3 Waystone = new Vector3(0, 0, -9f);
        public static string MapName = "Lumen Vale";
        public static string SafeName = "Jalsafen Citadel";
        public static readonly List<Zone> Zones = new List<Zone>();
        public static Vector3 SafeCenter = Vector3.zero;
        public static float SafeHalf = 24f;
        public static bool SafeIsSquare = true;

        private const float BodySkin24 = 0.003f;

        private static bool BodyFinite24(Vector3 p)
        {
            // IEEE infinities are comparable but not usable world coordinates. A caller
            // can poison a request even when the canonical position is still safe.
            return float.IsFinite(p.x) && float.IsFinite(p.y) && float.IsFinite(p.z);
        }

        private static bool BodyFloorGrid24(Vector3 p, out Vector2 origin,
            out float cell, out int count)
        {
            if (WorldGen.InDungeon(p))
            {
                // Dungeon floors are not the surface pathing mask. Every floor in the
                // descent is a cell of this deterministic grid, so destinations,
                // sliding, dash stops, and multiple-cast resolution follow the same
                // authority instead of falling back to disconnected flat rectangles.
                origin = new Vector2(WorldGen.DungeonOrigin.x, WorldGen.DungeonOrigin.z);
                cell = WorldGen.DungeonCellSize24;
                count = WorldGen.DungeonCellCount24;
                return true;
            }
            origin = new Vector2(-Half, -Half);
            cell = 2f;
            count = maskN;
            return mask != null && Mathf.Abs(p.x) <= Half + 30f &&
                Mathf.Abs(p.z) <= Half + 30f;
        }

        private static bool BodyFloorCell24(Vector3 from, Vector2 origin, float cell,
            int x, int z)
        {
            Vector3 q = new Vector3(origin.x + (x + 0.5f) * cell, from.y,
                origin.y + (z + 0.5f) * cell);
            if (!WorldGen.InDungeon(from))
            {
                // Use the same traversal reachability in body authority that the nav uses.
                return MaskOpen(x, z);
            }
            return WorldGen.DepthsFloor(q);
        }

        // Exact body overlap for spawn, loot, recall/revive, side switch/setup, and
        // gameplay teleports. This is intentionally stricter than Blocked: positions
        // that overlap but are not currently swept into a wall are still forbidden.
        public static bool BodyClear24(Vector3 p, float radius)
        {
            if (!BodyFinite24(p) || !float.IsFinite(radius) || radius <= 0f || !Walkable(p))
                return false;
            Vector2 q = new Vector2(p.x, p.z);
            Query(gridC, q, radius);
            foreach (int i in tmp)
            {
                Circle c = circles[i];
                float r = c.r + radius;
                if ((q - c.c).sqrMagnitude < r * r - 1e-7f)
                    return false;
            }
            Query(gridB, q, radius);
            foreach (int i in tmp)
            {
                OBox b = boxes[i];
                if (BodySweep24.OverlapsBox(p.x, p.z, b.c.x, b.c.y,
                    b.h.x, b.h.y, b.cos, b.sin, radius))
                    return false;
            }
            if (Map == MapId.LodestarReaches && !WorldGen.InDungeon(p) &&
                LodeGate.DeckClearance(p) >= radius)
                return true;
            if (BodyFloorGrid24(p, out Vector2 origin, out float floorCell,
                out int floorCount))
            {
                // Cell span of the body's bounding square. Example: p.x = 3, radius = 0.5,
                // origin.x = -115, cell 2 gives minX = 58 and maxX = 59.
                int minX = Mathf.FloorToInt((p.x - radius - origin.x) / floorCell);
                int maxX = Mathf.FloorToInt((p.x + radius - origin.x) / floorCell);
                int minZ = Mathf.FloorToInt((p.z - radius - origin.y) / floorCell);
                int maxZ = Mathf.FloorToInt((p.z + radius - origin.y) / floorCell);
                // Indices outside the grid are not clamped here: on the surface MaskOpen reports
                // them closed, so a body overlapping past the mask edge counts as blocked.
                for (int x = minX; x <= maxX; x++)
                    for (int z = minZ; z <= maxZ; z++)
                    {
                        if (BodyFloorCell24(p, origin, floorCell, x, z))
                            continue;
                        // A closed cell is treated as a solid axis-aligned box the size of one
                        // cell (cos 1, sin 0).
                        Vector2 c = new Vector2(origin.x + (x + 0.5f) * floorCell,
                            origin.y + (z + 0.5f) * floorCell);
                        if (BodySweep24.OverlapsBox(p.x, p.z, c.x, c.y,
                            floorCell * 0.5f, floorCell * 0.5f, 1f, 0f, radius))
                            return false;
                    }
            }
            else if (!WorldGen.InDungeon(p) &&
                Mathf.Abs(p.x) <= Half + 30f && Mathf.Abs(p.z) <= Half + 30f)
            {
                // When a gameplay map has no sampled traversal mask, keep every
                // connected body volume inside the traversal boundary.
                return Mathf.Abs(p.x) <= Half - radius && Mathf.Abs(p.z) <= Half - radius;
            }
            // Positions beyond Half + 30 outside the dungeon, and surface positions when the map
            // has no mask, pass once colliders are clear.
            return true;
        }

        // Resolve an arbitrary requested landing point to the nearest clear body
        // position. If the whole neighborhood is invalid, keep the current body.
        public static Vector3 BodyLanding24(Vector3 desired, Vector3 fallback, float radius)
        {
            if (!BodyFinite24(desired))
                return fallback;
            if (BodyClear24(desired, radius))
                return desired;
            // A raw request that is only displaced by Walkable's in-body authority
            // may not be the nearest clear contact point. Recover deterministically
            // toward the collider side from which that request entered the body.
            bool recoveredFromFallback = (desired - fallback).sqrMagnitude < 1e-7f;
            Vector3 resolved = Resolve(desired, radius);
            if (BodyClear24(resolved, radius) &&
                WorldGen.InDungeon(resolved) == WorldGen.InDungeon(desired))
            {
                // Otherwise Resolve's answer is kept only within 2 units (squared distance 4) of
                // the request, so a far push-out does not teleport the body.
                if (recoveredFromFallback || (resolved - desired).sqrMagnitude <= 4f)
                    return resolved;
            }

            // Ring search: 8 rings at 0.25-unit spacing (out to 2 units), 16 directions each at
            // 22.5 degrees, nearest ring first.
            Vector3 origin = recoveredFromFallback ? resolved : desired;
            for (int step = 1; step <= 8; step++)
                for (int i = 0; i < 16; i++)
                {
                    float a = i * (Mathf.PI / 8f);
                    float d = step * 0.25f;
                    Vector3 c = origin + new Vector3(Mathf.Cos(a) * d, 0f,
                        Mathf.Sin(a) * d);
                    // Candidates never cross between dungeon and surface, so a landing cannot
                    // switch worlds.
                    if (WorldGen.InDungeon(c) != WorldGen.InDungeon(desired))
                        continue;
                    if (BodyClear24(c, radius))
                        return c;
                }
            if (BodyClear24(fallback, radius))
                return fallback;
            if (WorldGen.InDungeon(desired))
            {
                // The skin keeps the floor point just inside the edge so the BodyClear24 check
                // that follows can succeed.
                Vector3 floor = WorldGen.NearestDepthsFloor(desired, radius + BodySkin24);
                if (BodyClear24(floor, radius))
                    return floor;
            }
            return fallback;
        }

        // Shape-sweep the agent disc through every collider the grid already gathers
        // (circles + boxes) plus the arena boundary, against the (already partially
        // resolved) displacement. Returns the earliest impact on the unit displacement
        // interval and the outward unit normal of the blocking face. This is what makes
        // diagonal motion slide along a wall instead of dead-ending flush in it.
        private static bool BodySweepWorld24(Vector3 from, Vector3 delta, float radius,
            out float time, out Vector3 normal)
        {
            time = 1f;
            float nx = 0f, nz = 0f;
            bool hit = false;
            // The broadphase query is a circle around the midpoint of the move whose radius covers
            // half the travel plus the body, so it covers the whole swept capsule.
            Vector2 qc = new Vector2(from.x + delta.x * 0.5f, from.z + delta.z * 0.5f);
            float qr = new Vector2(delta.x, delta.z).magnitude * 0.5f + radius;
            Query(gridC, qc, qr);
            foreach (int i in tmp)
            {
                Circle c = circles[i];
                // Each circle is grown by the body radius so that the body can be swept as a
                // point; time holds the earliest hit so far across all primitives.
                hit |= BodySweep24.Circle(from.x, from.z, delta.x, delta.z,
                    c.c.x, c.c.y, c.r + radius, ref time, ref nx, ref nz);
            }
            Query(gridB, qc, qr);
            foreach (int i in tmp)
            {
                OBox b = boxes[i];
                hit |= BodySweep24.Box(from.x, from.z, delta.x, delta.z,
                    b.c.x, b.c.y, b.h.x, b.h.y, b.cos, b.sin, radius,
                    ref time, ref nx, ref nz);
            }
            if (Map == MapId.LodestarReaches && !WorldGen.InDungeon(from) && mask != null)
            {
                // The reaches deck is not a grid of cells: march the move in short
                // steps and bisect the first step that leaves clear ground.
                int minSamples = 1;
                Vector2 moveXZ = new Vector2(delta.x, delta.z);
                int steps2 = Mathf.Max(minSamples, Mathf.CeilToInt(moveXZ.magnitude /
                    Mathf.Max(0.05f, Mathf.Min(0.2f, radius * 0.5f))));
                float clearAt = 0f;
                for (int s = 1; s <= steps2; s++)
                {
                    // Samples never pass an earlier collider hit; once the clamped sample reaches
                    // it, the loop stops without a deck contact.
                    float t = Mathf.Min(time, (float)s / steps2);
                    if (BodyClear24(from + delta * t, radius))
                    {
                        if (t >= time)
                            break;
                        clearAt = t;
                        continue;
                    }
                    float lo = clearAt, hiT = t;
                    // Twelve bisections narrow the bracket to 1/4096 of one step; lo always stays
                    // on a clear pose.
                    for (int it = 0; it < 12; it++)
                    {
                        float mid = (lo + hiT) * 0.5f;
                        if (BodyClear24(from + delta * mid, radius)) lo = mid;
                        else hiT = mid;
                    }
                    time = lo;
                    Vector2 dxz = new Vector2(delta.x, delta.z);
                    float ll = dxz.magnitude;
                    // The deck gives no face normal, so the reverse of the move is used; the slide
                    // step then removes the whole remaining motion, ending the move at the deck
                    // edge.
                    if (ll > 1e-4f) { nx = -delta.x / ll; nz = -delta.z / ll; }
                    hit = true;
                    break;
                }
            }
            else if (BodyFloorGrid24(from, out Vector2 origin, out float floorCell,
                out int floorCount))
            {
                // The scan is clamped to one cell past each grid edge, so the edge ring (index -1
                // or count) is closed and acts as a wall. Without the clamp a long move would loop
                // over cells far off the map.
                int minX = Mathf.Max(-1, Mathf.FloorToInt((Mathf.Min(from.x,
                    from.x + delta.x) - radius - origin.x) / floorCell));
                int maxX = Mathf.Min(floorCount, Mathf.FloorToInt((Mathf.Max(from.x,
                    from.x + delta.x) + radius - origin.x) / floorCell));
                int minZ = Mathf.Max(-1, Mathf.FloorToInt((Mathf.Min(from.z,
                    from.z + delta.z) - radius - origin.y) / floorCell));
                int maxZ = Mathf.Min(floorCount, Mathf.FloorToInt((Mathf.Max(from.z,
                    from.z + delta.z) + radius - origin.y) / floorCell));
                for (int x = minX; x <= maxX; x++)
                    for (int z = minZ; z <= maxZ; z++)
                    {
                        if (BodyFloorCell24(from, origin, floorCell, x, z))
                            continue;
                        Vector2 c = new Vector2(origin.x + (x + 0.5f) * floorCell,
                            origin.y + (z + 0.5f) * floorCell);
                        hit |= BodySweep24.Box(from.x, from.z, delta.x, delta.z,
                            c.x, c.y, floorCell * 0.5f, floorCell * 0.5f, 1f, 0f, radius,
                            ref time, ref nx, ref nz);
                    }
            }
            else if (!WorldGen.InDungeon(from) &&
                Mathf.Abs(from.x) <= Half + 30f && Mathf.Abs(from.z) <= Half + 30f)
            {
                // Without a gameplay traversal mask, the outer valley ring is a solid
                // world boundary. Its first axis-aligned contact is already exact.
                float wall = Half - radius;
                float t;
                // The boundary is the square shrunk by the radius. Only the wall the move heads
                // toward is tested per axis, and t in [0, time] keeps the earlier hit when both
                // axes would cross.
                if (delta.x > 0f)
                {
                    t = (wall - from.x) / delta.x;
                    if (t >= 0f && t <= time) { time = t; nx = -1f; nz = 0f; hit = true; }
                }
                else if (delta.x < 0f)
                {
                    t = (-wall - from.x) / delta.x;
                    if (t >= 0f && t <= time) { time = t; nx = 1f; nz = 0f; hit = true; }
                }
                if (delta.z > 0f)
                {
                    t = (wall - from.z) / delta.z;
                    if (t >= 0f && t <= time) { time = t; nx = 0f; nz = -1f; hit = true; }
                }
                else if (delta.z < 0f)
                {
                    t = (-wall - from.z) / delta.z;
                    if (t >= 0f && t <= time) { time = t; nx = 0f; nz = 1f; hit = true; }
                }
            }
            normal = new Vector3(nx, 0f, nz);
            return hit;
        }

        // Quake-style collide-and-slide: sweep to first contact, advance just shy of it
        // along the surface, then remove the into-surface component of the remaining
        // displacement and repeat. Net result along a wall is the tangent component, so a
        // held diagonal keeps its forward progress and just stops against the face.
        public static Vector3 MoveBody24(Vector3 from, Vector3 delta, float radius,
            out bool hitWall, bool slide = true)
        {
            hitWall = false;
            if (!BodyFinite24(from) || !BodyFinite24(delta) ||
                !float.IsFinite(radius) || radius <= 0f)
            {
                // Non-finite input or a radius that is not positive is reported as a wall and the
                // body does not move.
                hitWall = true;
                return from;
            }
            // A body that starts embedded is first moved to the nearest clear pose;
            // if none is found it stays where it is.
            if (!BodyClear24(from, radius))
            {
                hitWall = true;
                // The current pose is passed as the fallback too, which makes BodyLanding24 accept
                // a Resolve result however far it moves.
                from = BodyLanding24(from, from, radius);
                if (!BodyClear24(from, radius))
                    return from;
            }
            // Bound the per-frame travel on the XZ magnitude the sweep actually sees so the
            // outer extent cannot be hidden by a large vertical component in a swept volume.
            float flat = new Vector2(delta.x, delta.z).magnitude;
            if (flat > 128f)
            {
                // Example: a flat move of 256 with a vertical part is scaled by 0.5 on every axis,
                // so the direction is kept and the XZ length becomes 128.
                delta *= 128f / flat;
                hitWall = true;
            }
            Vector3 pos = from;
            Vector3 remaining = delta;
            // Three iterations let a corner of two faces stop the motion; any movement left after
            // the third is dropped.
            for (int iter = 0; iter < 3; iter++)
            {
                if (!BodySweepWorld24(pos, remaining, radius,
                    out float t, out Vector3 n))
                {
                    Vector3 next0 = pos + remaining;
                    // No primitive was hit, yet the end pose is checked again because the sweeps
                    // can miss overlap that only BodyClear24 detects.
                    if (BodyClear24(next0, radius))
                        pos = next0; // genuine navigable air gap: no spurious stop
                    else
                        hitWall = true;
                    break;
                }
                hitWall = true; // any primitive contact is a wall worth reporting
                // Advance to skin before the contact; keep the old pose if that spot is not clear.
                float restFlat = new Vector2(remaining.x, remaining.z).magnitude;
                // The skin is converted from distance to a fraction of this move. Example: rest
                // length 2 gives a back-off of 0.0015 in t.
                float backT = Mathf.Max(0f, t - BodySkin24 /
                    Mathf.Max(restFlat, 1e-4f));
                Vector3 anchor = pos + remaining * backT;
                // If the pose just short of contact is still not clear, pos stays put and only the
                // sliding continues.
                if (BodyClear24(anchor, radius)) pos = anchor;
                if (!slide) break;
                // The remaining part after the impact loses only its component into the surface; a
                // component pointing away from the surface is left untouched.
                Vector3 rest = remaining * (1f - t);
                rest -= n * Mathf.Min(0f, Vector3.Dot(rest, n));
                remaining = rest;
                if (new Vector2(remaining.x, remaining.z).sqrMagnitude < 1e-7f)
                    break;
            }
            return pos;
        }

        // Body-aware dash: one sweep toward the target without sliding; stops at the first contact.
        public static Vector3 DashBody24(Vector3 from, Vector3 target, float radius)
        {
            // slide: false stops MoveBody24 after the first contact, so the dash ends short of the
            // blocker and never slides along it.
            return MoveBody24(from, target - from, radius,
                out bool hit, slide: false);
        }

        public static float HalfFor(MapId m)
        {
            switch (m)
            {
                case MapId.LodestarReaches:
                case MapId.Elysium:
                    return 170f;
                default:
                    // Maps listed before this switch use the 115 half-size that Half starts with;
                    // maps numbered 20 and up use 150.
                    return (int)m < 20 ? 115f : 150f;
            }
        }

        public static void Clear()
        {
            circles.Clear();
            boxes.Clear();
            gridC.Clear();
            gridB.Clear();
            Zones.Clear();
            // Dropping the mask makes MaskOpen and Walkable treat every cell as open until SetMask
            // runs again.
            mask = null;
            Nav.Clear();
        }

        // ---- pathing mask (cached by the map builder on a real mesh) ----
        private static bool[] mask;
        private static int maskN;
        public static bool HasMask => mask != null;
        /// <summary>
        /// OpenArea counts open cells times the cell area. Example: 5500 open 2 m cells give 22000
        /// m², which is an AreaMul of 1.
        /// </summary>
        public static void SetMask(bool[] m, int n) { mask = m; maskN = n; int c = 0; foreach (bool b in m) if (b) c++; OpenArea = c * MaskCell * MaskCell; }

        public const float MaskCell = 2f;

        // Open ground area of the loaded mask, in square metres.
        public static float OpenArea = 40000f;

        // How much bigger/smaller this map's open ground is than the reference area, clamped to 0.72–1.15.
        public static float AreaMul => mask != null ? Mathf.Clamp(Mathf.Sqrt(OpenArea / 22000f), 0.72f, 1.15f) : 1f;

        /// Cell containing (x,z), or -1 off the mask grid.
        public static int MaskIndex(float x, float z)
        {
            // The grid's corner is at (-Half, -Half) with 2 m cells, stored row-major by z.
            int ix = Mathf.FloorToInt((x + Half) / MaskCell), iz = Mathf.FloorToInt((z + Half) / MaskCell);
            return (ix < 0 || iz < 0 || ix >= maskN || iz >= maskN) ? -1 : iz * maskN + ix;
        }

        public static int MaskN => mask == null ? 0 : maskN;
        /// Traversal-open cell (x,z). With no mask loaded every cell is open.
        public static bool MaskOpen(int ix, int iz) => mask == null || (ix >= 0 && iz >= 0 && ix < maskN && iz < maskN && mask[iz * maskN + ix]);

        // Runtime destruction punches a real hole in the walking surface (a collapsed span, a fallen
        // slab) instead of forging a phantom overhead blocker — Nav picks it up off the dirty AABB.
        public static void SetWalkable(Rect r, bool open)
        {
            if (mask == null) return;
            // Cells are clamped to the grid, so parts of a rect off the map are ignored. Every
            // cell the rect touches, even partly, is set.
            int x0 = Mathf.Max(0, Mathf.FloorToInt((r.xMin + Half) / MaskCell)), x1 = Mathf.Min(maskN - 1, Mathf.FloorToInt((r.xMax + Half) / MaskCell));
            int z0 = Mathf.Max(0, Mathf.FloorToInt((r.yMin + Half) / MaskCell)), z1 = Mathf.Min(maskN - 1, Mathf.FloorToInt((r.yMax + Half) / MaskCell));
            for (int z = z0; z <= z1; z++) for (int x = x0; x <= x1; x++) mask[z * maskN + x] = open;
            Nav.MarkDirty(new Vector2(r.xMin, r.yMin), new Vector2(r.xMax, r.yMax));
        }

        public static bool Walkable(Vector3 p)
        {
            // More than 30 beyond Half on either axis is the dungeon area; other far-out points
            // outside the dungeon count as walkable.
            if (Mathf.Abs(p.x) > Half + 30f || Mathf.Abs(p.z) > Half + 30f)
                return !WorldGen.InDungeon(p) || WorldGen.DepthsFloor(p); // in the descent only its floor is walkable
            if (mask == null) return true;
            // On Lodestar Reaches the deck decides when it has an answer; otherwise the mask cell
            // decides.
            if (Map == MapId.LodestarReaches &&
                LodeGate.TryDeckWalkable(p, out bool onDeck))
                return onDeck;
            int idx = MaskIndex(p.x, p.z);
            return idx >= 0 && mask[idx];
        }

        public static Vector3 NearestWalkable(Vector3 p, int maxRing = 60)
        {
            if (Walkable(p)) return p;
            if (WorldGen.InDungeon(p)) return WorldGen.NearestDepthsFloor(p, 0.3f);
            int sx = Mathf.FloorToInt((p.x + Half) / MaskCell), sz = Mathf.FloorToInt((p.z + Half) / MaskCell);
            // Rings grow one cell at a time and the closest point within the first ring that has
            // any open cell wins. A nearer cell in a later ring is never considered.
            for (int ring = 1; ring <= maxRing; ring++)
            {
                float best = float.MaxValue; Vector3 bp = p; bool found = false;
                for (int dz = -ring; dz <= ring; dz++)
                    for (int dx = -ring; dx <= ring; dx++)
                    {
                        if (Mathf.Abs(dx) != ring && Mathf.Abs(dz) != ring) continue; // ring perimeter only
                        int x = sx + dx, z = sz + dz;
                        // With no mask, Walkable has already returned true above, so mask is not
                        // null here.
                        if (x < 0 || z < 0 || x >= maskN || z >= maskN || !mask[z * maskN + x]) continue;
                        float minX = -Half + x * MaskCell, minZ = -Half + z * MaskCell;
                        // The candidate is clamped 0.05 inside the cell so it lands strictly
                        // within the open cell and not on a shared border.
                        Vector3 cand = new Vector3(Mathf.Clamp(p.x, minX + 0.05f, minX + MaskCell - 0.05f), p.y, Mathf.Clamp(p.z, minZ + 0.05f, minZ + MaskCell - 0.05f));
                        float d = (cand - p).sqrMagnitude;
                        if (d < best) { best = d; bp = cand; found = true; }
                    }
                if (found) return bp;
            }
            return p; // nothing nearby (degenerate mask) — leave the snap alone
        }

        // ---- broadphase: uniform grid of cell 8m ----
        private const float Cell = 8f;
        private struct Circle { public Vector2 c; public float r; }
        private struct OBox { public Vector2 c; public Vector2 h; public float cos; public float sin; }
        private static readonly List<Circle> circles = new List<Circle>();
        private static readonly List<OBox> boxes = new List<OBox>();
        private static readonly Dictionary<int, List<int>> gridC = new Dictionary<int, List<int>>();
        private static readonly Dictionary<int, List<int>> gridB = new Dictionary<int, List<int>>();

        /// <summary>
        /// Packs a cell pair into one int; unique while y + 1000 stays within 0..3999, which the 8
        /// m cells cover for any map here.
        /// </summary>
        private static int Key(int x, int y) { return (x + 1000) * 4000 + (y + 1000); }

        private static void Insert(Dictionary<int, List<int>> g, int idx, Vector2 min, Vector2 max)
        {
            int x0 = Mathf.FloorToInt(min.x / Cell), x1 = Mathf.FloorToInt(max.x / Cell);
            int y0 = Mathf.FloorToInt(min.y / Cell), y1 = Mathf.FloorToInt(max.y / Cell);
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                {
                    int k = Key(x, y);
                    // An object is listed in every cell its bounding square touches, so Query must
                    // deduplicate.
                    if (!g.TryGetValue(k, out List<int> l)) { l = new List<int>(); g[k] = l; }
                    l.Add(idx);
                }
        }

        public static void AddCircle(Vector3 p, float r)
        {
            circles.Add(new Circle { c = new Vector2(p.x, p.z), r = r });
            Insert(gridC, circles.Count - 1, new Vector2(p.x - r, p.z - r), new Vector2(p.x + r, p.z + r));
            if (Nav.Ready) Nav.MarkDirty(new Vector2(p.x - r, p.z - r), new Vector2(p.x + r, p.z + r));
        }

        // ---- baked ambient occlusion (contact + static props) ----
        // Gameplay authors splats as they place pillars; the bake composites them with the
        // static colliders into one texture under the ground.

        // x,z = center, z = radius, w = strength
        private static readonly List<Vector4> aoSplats = new List<Vector4>();

        /// The visible pillar's contact ring. strength = its max darkness at r.
        public static void AddContactAO(Vector3 p, float r, float strength)
        {
            aoSplats.Add(new Vector4(p.x, p.z, r, strength));
        }

        public static void ClearContactAO() => aoSplats.Clear();

        /// Bakes the occlusion of the queued splats, circles and boxes into a texture
        /// (R = occlusion, 1 = open); a wet mask of matching size goes into G.
        public static Texture2D BakeContactAO(int res, float extent, byte[] wet = null)
        {
            var fieldBlank = new float[res * res];
            for (int i = 0; i < fieldBlank.Length; i++) fieldBlank[i] = 1f;
            // Texel size in world units; the texture covers -extent..extent on both axes.
            float texelx = extent * 2f / res;
            foreach (var s in aoSplats)
            {
                float rr = s.z;
                // Penumbra width grows with radius, clamped between 0.4 and 1.1.
                float ring = Mathf.Clamp(0.35f + rr * 0.5f, 0.4f, 1.1f);
                Vector2 sc = new Vector2(s.x, s.y);
                SplatRange(sc, rr + ring, res, extent, texelx, out int ix0, out int ix1, out int iz0, out int iz1);
                for (int tz = iz0; tz <= iz1; tz++)
                {
                    for (int tx = ix0; tx <= ix1; tx++)
                    {
                        Vector2 tp = new Vector2(-extent + (tx + 0.5f) * texelx, -extent + (tz + 0.5f) * texelx);
                        // Distance is measured from 0.7 of the radius, so darkening starts
                        // slightly inside the pillar edge.
                        Occlude(fieldBlank, tz * res + tx, (tp - sc).magnitude - rr * 0.7f, ring, s.w);
                    }
                }
            }
            // Splats are used by one bake only; they must be queued again before the next one.
            aoSplats.Clear();

            foreach (Circle c in circles)
            {
                float ring = Mathf.Clamp(0.5f + c.r * 0.6f, 0.7f, 2.4f);
                float st = Mathf.Clamp(0.25f + c.r * 0.15f, 0.25f, 0.5f);
                float reach = c.r + ring;
                SplatRange(c.c, reach, res, extent, texelx, out int x0, out int x1, out int z0, out int z1);
                for (int tz = z0; tz <= z1; tz++)
                    for (int tx = x0; tx <= x1; tx++)
                    {
                        Vector2 tp = new Vector2(-extent + (tx + 0.5f) * texelx, -extent + (tz + 0.5f) * texelx);
                        Occlude(fieldBlank, tz * res + tx, (tp - c.c).magnitude - c.r, ring, st);
                    }
            }

            foreach (OBox b in boxes)
            {
                float ring = Mathf.Clamp(0.6f + Mathf.Min(b.h.x, b.h.y) * 0.5f, 0.8f, 2.4f);
                float st = Mathf.Clamp(0.3f + Mathf.Min(b.h.x, b.h.y) * 0.1f, 0.3f, 0.5f);
                float reach = b.h.magnitude + ring;
                SplatRange(b.c, reach, res, extent, texelx, out int x0, out int x1, out int z0, out int z1);
                for (int tz = z0; tz <= z1; tz++)
                    for (int tx = x0; tx <= x1; tx++)
                    {
                        // Texel center relative to the box, rotated into box space with the same
                        // convention used in Blocked and ResolveNoSnap.
                        Vector2 p = new Vector2(-extent + (tx + 0.5f) * texelx, -extent + (tz + 0.5f) * texelx) - b.c;
                        Vector2 t = new Vector2(p.x * b.cos - p.y * b.sin, p.x * b.sin + p.y * b.cos);
                        // Distance from the box outline; zero anywhere inside the box, giving full
                        // strength there.
                        Vector2 q = new Vector2(Mathf.Max(0f, Mathf.Abs(t.x) - b.h.x), Mathf.Max(0f, Mathf.Abs(t.y) - b.h.y));
                        Occlude(fieldBlank, tz * res + tx, q.magnitude, ring, st);
                    }
            }

            // With a wet mask, channel G carries it beside the occlusion in R.
            if (wet != null && wet.Length == res * res)
            {
                bool rg16Wet = SystemInfo.SupportsTextureFormat(TextureFormat.RG16);
                // RG16 packs two bytes per texel; the RGBA32 fallback copies occlusion into B and
                // uses opaque alpha, so each pixel is four bytes.
                int bw = rg16Wet ? 2 : 4;
                var bufw = new byte[res * res * bw];
                for (int i = 0; i < fieldBlank.Length; i++)
                {
                    byte rByte = (byte)Mathf.RoundToInt(fieldBlank[i] * 255f);
                    bufw[i * bw] = rByte;
                    bufw[i * bw + 1] = wet[i];
                    if (!rg16Wet)
                    {
                        bufw[i * bw + 2] = rByte;
                        bufw[i * bw + 3] = 255;
                    }
                }
                // Linear (the final true) because occlusion is data and not colour; raw bytes must
                // match the format exactly for LoadRawTextureData.
                var texW = new Texture2D(res, res, rg16Wet ? TextureFormat.RG16 : TextureFormat.RGBA32, false, true)
                {
                    name = "ContactAO+Wet",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                };
                texW.LoadRawTextureData(bufw);
                // makeNoLongerReadable true frees the CPU copy, so these textures cannot be read
                // or edited after baking.
                texW.Apply(false, true);
                return texW;
            }

            bool r8 = SystemInfo.SupportsTextureFormat(TextureFormat.R8);
            var tex = new Texture2D(res, res, r8 ? TextureFormat.R8 : TextureFormat.RGBA32, false, true)
            {
                name = "ContactAO",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            if (r8)
            {
                var buf = new byte[res * res];
                for (int i = 0; i < buf.Length; i++) buf[i] = (byte)Mathf.RoundToInt(fieldBlank[i] * 255f);
                tex.LoadRawTextureData(buf);
                tex.Apply(false, true);
                return tex;
            }
            var px = new Color32[res * res];
            for (int i = 0; i < px.Length; i++)
            {
                byte v = (byte)Mathf.RoundToInt(fieldBlank[i] * 255f);
                px[i] = new Color32(v, v, v, 255);
            }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return tex;
        }

        /// Texel range covered by a spot of the given reach, clamped to the texture.
        private static void SplatRange(Vector2 c, float reach, int res, float extent, float texel,
            out int x0, out int x1, out int y0, out int y1)
        {
            x0 = Mathf.Max(0, Mathf.FloorToInt((c.x - reach + extent) / texel));
            // Ceil on the upper bound adds a texel of margin so the edge of the soft ring is not
            // cut.
            x1 = Mathf.Min(res - 1, Mathf.CeilToInt((c.x + reach + extent) / texel));
            y0 = Mathf.Max(0, Mathf.FloorToInt((c.y - reach + extent) / texel));
            y1 = Mathf.Min(res - 1, Mathf.CeilToInt((c.y + reach + extent) / texel));
        }

        public static bool MaskBlocksShots = true;

        /// Keeps the darkest occlusion any spot casts on a texel.
        /// ring = soft penumbra beyond the shape.
        static void Occlude(float[] ao, int i, float dist, float ring, float st)
        {
            if (dist >= ring) return;
            // Quadratic falloff: at dist 0 the texel darkens by st, at half the ring by st/4, and
            // at the ring edge not at all.
            float t = 1f - Mathf.Clamp01(dist / ring);
            float v = 1f - st * t * t;
            // Minimum blend: overlapping spots do not stack, the darkest one wins.
            if (v < ao[i]) ao[i] = v;
        }

        public static void AddBox(Vector3 center, Vector2 size, float yawDeg = 0f)
        {
            float yaw = yawDeg * Mathf.Deg2Rad;
            // Half extents come from the full size; cos/sin of yaw are cached for every rotation
            // test.
            var b = new OBox { c = new Vector2(center.x, center.z), h = size * 0.5f, cos = Mathf.Cos(yaw), sin = Mathf.Sin(yaw) };
            boxes.Add(b);
            // The box is registered by its circumscribed square, which is loose but covers any
            // yaw.
            float rad = Mathf.Sqrt(b.h.x * b.h.x + b.h.y * b.h.y);
            Insert(gridB, boxes.Count - 1, b.c - Vector2.one * rad, b.c + Vector2.one * rad);
            if (Nav.Ready) Nav.MarkDirty(b.c - Vector2.one * rad, b.c + Vector2.one * rad);
        }

        private static readonly List<int> tmp = new List<int>();
        private static readonly HashSet<int> seen = new HashSet<int>();

        private static void Query(Dictionary<int, List<int>> g, Vector2 p, float r)
        {
            // Results go into the shared tmp list, which the next Query overwrites; it is not
            // re-entrant or thread-safe.
            tmp.Clear(); seen.Clear();
            int x0 = Mathf.FloorToInt((p.x - r) / Cell), x1 = Mathf.FloorToInt((p.x + r) / Cell);
            int y0 = Mathf.FloorToInt((p.y - r) / Cell), y1 = Mathf.FloorToInt((p.y + r) / Cell);
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                    if (g.TryGetValue(Key(x, y), out List<int> l))
                        foreach (int i in l)
                            if (seen.Add(i)) tmp.Add(i);
        }

        public static Vector3 Resolve(Vector3 pos, float r)
        {
            // Already-embedded position (e.g. Mark/Teleport setting an arbitrary pos, or a body
            // shoved into a collider at setup): first get clear of the geometry, then invisible-
            // wall snap only if that left it off the traversal surface. On the ordinary path the
            // embedded position IS the walkable one, so the snap never drags players off
            // collider-adjacent ground. Resolve stays the single
            // entry point; ResolveNoSnap is the unconditional primitive it builds on.
            var free = ResolveNoSnap(pos, r);
            // Far-out positions skip the mask snap because ResolveNoSnap already applied the
            // dungeon floor rule.
            if (Mathf.Abs(pos.x) > Half + 30f || Mathf.Abs(pos.z) > Half + 30f) return free;
            // The snap is limited to 8 rings (16 m); past that the collider-free point is returned
            // even if off the mask.
            if (mask != null && !Walkable(free)) free = NearestWalkable(free, 8);
            return free;
        }

        public static Vector3 Move(Vector3 from, Vector3 delta, float r, out bool hitWall)
        {
            return MoveBody24(from, delta, r, out hitWall);
        }
        public static Vector3 FlowDir(Vector3 p, float radius)
        {
            // No flow direction gives a zero vector, which callers can read as stand still.
            if (!HeroField.Dir(p, Nav.SizeOf(radius), out Vector3 dir, out _))
                return Vector3.zero;
            return dir;
        }
        public static void RasterizeObstacles(byte[] clear, int n, float cell, float half,
            float capM, int x0, int z0, int x1, int z1)
        {
            float inv = 1f / cell;
            for (int ci = 0; ci < circles.Count; ci++)
            {
                Circle c = circles[ci];
                float reach = c.r + capM;
                // Cells are indexed from -half with size cell; the ranges are clamped to the
                // caller's window x0..x1, z0..z1.
                int ax = Mathf.Max(x0, Mathf.FloorToInt((c.c.x - reach + half) * inv));
                int bx = Mathf.Min(x1, Mathf.FloorToInt((c.c.x + reach + half) * inv));
                int az = Mathf.Max(z0, Mathf.FloorToInt((c.c.y - reach + half) * inv));
                int bz = Mathf.Min(z1, Mathf.FloorToInt((c.c.y + reach + half) * inv));
                for (int z = az; z <= bz; z++)
                {
                    float oz = -half + (z + 0.5f) * cell - c.c.y;
                    for (int x = ax; x <= bx; x++)
                    {
                        float ox = -half + (x + 0.5f) * cell - c.c.x;
                        float d = Mathf.Sqrt(ox * ox + oz * oz) - c.r;
                        // Clearance is stored in tenths of a unit and only lowered. Example: 0.37
                        // units stores 3; inside the shape it is 0. Cells farther out than capM
                        // are not scanned, so their value stays as passed in.
                        int cl = d <= 0f ? 0 : (int)(d * 10f);
                        int k = z * n + x;
                        if (cl < clear[k]) clear[k] = (byte)cl;
                    }
                }
            }

            for (int bi = 0; bi < boxes.Count; bi++)
            {
                OBox b = boxes[bi];
                float reach = Mathf.Sqrt(b.h.x * b.h.x + b.h.y * b.h.y) + capM;
                int ax = Mathf.Max(x0, Mathf.FloorToInt((b.c.x - reach + half) * inv));
                int bx = Mathf.Min(x1, Mathf.FloorToInt((b.c.x + reach + half) * inv));
                int az = Mathf.Max(z0, Mathf.FloorToInt((b.c.y - reach + half) * inv));
                int bz = Mathf.Min(z1, Mathf.FloorToInt((b.c.y + reach + half) * inv));
                for (int z = az; z <= bz; z++)
                {
                    float oz = -half + (z + 0.5f) * cell - b.c.y;
                    for (int x = ax; x <= bx; x++)
                    {
                        float ox = -half + (x + 0.5f) * cell - b.c.x;
                        float tx = ox * b.cos - oz * b.sin;
                        float ty = ox * b.sin + oz * b.cos;
                        float qx = Mathf.Max(0f, Mathf.Abs(tx) - b.h.x);
                        float qy = Mathf.Max(0f, Mathf.Abs(ty) - b.h.y);
                        // Unlike the circle, the inside of the box is not checked separately: the
                        // clamped distance is zero there.
                        int cl = (int)(Mathf.Sqrt(qx * qx + qy * qy) * 10f);
                        int k = z * n + x;
                        if (cl < clear[k]) clear[k] = (byte)cl;
                    }
                }
            }
        }

        public static Vector3 ResolveNoSnap(Vector3 pos, float r)
        {
            var p = new Vector2(pos.x, pos.z);
            // Two relaxation passes so a corner pinch never ends embedded in a neighbour.
            for (int pass = 0; pass < 2; pass++)
            {
                Query(gridC, p, r);
                foreach (int i in tmp)
                {
                    Circle c = circles[i];
                    Vector2 d = p - c.c;
                    float min = c.r + r;
                    float m = d.sqrMagnitude;
                    if (m < min * min)
                    {
                        float mag = Mathf.Sqrt(m);
                        // A center exactly on the circle's center has no direction, so +X is used.
                        p = mag > 0.0001f ? c.c + d / mag * min : c.c + Vector2.right * min;
                    }
                }
                Query(gridB, p, r);
                foreach (int i in tmp)
                {
                    OBox b = boxes[i];
                    Vector2 rel = p - b.c;
                    Vector2 local = new Vector2(rel.x * b.cos - rel.y * b.sin, rel.x * b.sin + rel.y * b.cos);
                    Vector2 near = new Vector2(Mathf.Clamp(local.x, -b.h.x, b.h.x), Mathf.Clamp(local.y, -b.h.y, b.h.y));
                    Vector2 delta = local - near;
                    float mag = delta.magnitude;
                    Vector2 outward;
                    if (mag > 0.0001f)
                    {
                        // Box contacts are pushed to exactly r from the nearest face point; one at
                        // or beyond r is left alone.
                        if (mag >= r) continue;
                        outward = near + delta / mag * r;
                    }
                    else
                    {
                        // Center is inside the box: push out along the closest axis.
                        float px = b.h.x - Mathf.Abs(local.x);
                        float py = b.h.y - Mathf.Abs(local.y);
                        outward = local;
                        // Pushed out along the axis with least penetration, to the face plus r.
                        if (px < py) outward.x = Mathf.Sign(local.x) * (b.h.x + r);
                        else outward.y = Mathf.Sign(local.y) * (b.h.y + r);
                    }
                    // Inverse rotation back to world space, the transpose of the one used on the
                    // way in.
                    p = b.c + new Vector2(outward.x * b.cos + outward.y * b.sin, -outward.x * b.sin + outward.y * b.cos);
                }
            }

            if (Mathf.Abs(pos.x) > Half + 30f || Mathf.Abs(pos.z) > Half + 30f)
            {
                // Dungeon: no valley square - "safe" on the descent is the floor rule.
                // A position outside every floor lands on the nearest one instead of
                // being shoved toward the valley square.
                var x2 = new Vector3(p.x, pos.y, p.y);
                if (!WorldGen.InDungeon(x2) || WorldGen.DepthsFloor(x2)) return x2;
                return WorldGen.NearestDepthsFloor(x2, r + BodySkin24);
            }
            // The surface result is clamped to ±Half only; any mask check is left to Resolve.
            p.x = Mathf.Clamp(p.x, -Half, Half);
            p.y = Mathf.Clamp(p.y, -Half, Half);
            return new Vector3(p.x, pos.y, p.y);
        }

        public static bool Blocked(Vector3 pos, float r)
        {
            var p = new Vector2(pos.x, pos.z);
            if (Mathf.Abs(p.x) > Half + 30f || Mathf.Abs(p.y) > Half + 30f)
            {
                // Dungeon valley: only the descent tread is open ground.
                if (WorldGen.InDungeon(pos) && !WorldGen.DepthsFloor(pos)) return true;
            }
            else
            {
                // The 2-unit margin past Half lets shots near the edge pass but blocks anything
                // farther out.
                if (Mathf.Abs(p.x) > Half + 2f || Mathf.Abs(p.y) > Half + 2f) return true;
                // MaskBlocksShots lets the caller choose whether closed mask cells stop shots,
                // apart from the boundary checks above.
                if (mask != null && MaskBlocksShots && !Walkable(pos)) return true;
            }
            Query(gridC, p, r);
            foreach (int i in tmp)
            {
                Circle c = circles[i];
                if ((p - c.c).sqrMagnitude < (c.r + r) * (c.r + r)) return true;
            }
            Query(gridB, p, r);
            foreach (int i in tmp)
            {
                OBox b = boxes[i];
                Vector2 rel = p - b.c;
                Vector2 l = new Vector2(rel.x * b.cos - rel.y * b.sin, rel.x * b.sin + rel.y * b.cos);
                // The test uses the box grown by r on each axis, which overestimates near the
                // corners compared with the true rounded box.
                if (Mathf.Abs(l.x) < b.h.x + r && Mathf.Abs(l.y) < b.h.y + r) return true;
            }
            return false;
        }

        // ---- safe zone ----
        public static bool InSafeZone(Vector3 p)
        {
            Vector3 d = p - SafeCenter;
            // The square test is strict and inset by 1 unit; the circle test uses the full radius.
            if (SafeIsSquare) return Mathf.Abs(d.x) < SafeHalf - 1f && Mathf.Abs(d.z) < SafeHalf - 1f;
            d.y = 0;
            return d.magnitude < SafeHalf;
        }

        public static Zone ZoneAt(Vector3 p)
        {
            // Inside the safe zone no zone applies, even if one overlaps it.
            if (InSafeZone(p)) return null;
            Zone best = null;
            float bd = float.MaxValue;
            foreach (Zone z in Zones)
            {
                float d = (p - z.center).sqrMagnitude;
                // Among zones containing the point, the one with the nearest center wins, not the
                // smallest one.
                if (d < z.radius * z.radius && d < bd) { bd = d; best = z; }
            }
            return best;
        }

        public static string ZoneName(Vector3 p)
        {
            if (InSafeZone(p)) return SafeName;
            Zone z = ZoneAt(p);
            return z != null ? z.name : MapName + " Wilds";
        }
    }
}
