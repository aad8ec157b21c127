using System.Collections.Generic;
using UnityEngine;

// The Hunt's map language. A map is not terrain data — it is a declaration of what is
// *open ground*, built out of Cell (hex floor), Disc (blob), Line (corridor)
// and a handful of features:
//
//   walls  — solid masonry (crypt walls, bastion walls). Impassable.
//   keeps  — protected islands: the arena, the camp, the zones, bridges. Always open.
//   blocks — open but impassable: lakes, lava, void, chasms. May split the land, so
//            reachability is checked by Bake.
//
// Authoring is just C#: a few shapes per map in MapLayout.For. Pure data, no
// UnityEngine.Object references, so the land can be baked offline and every map checked
// for what can actually be reached from the spawn.
namespace Jalsafen
{
    public static partial class MapLayout
    {
        public const float ArenaHex = 23f;
        public const float ElyToyRadius = 60f;
        public const float ElyToySanctuaryR = 12f;
        public const float LodeFallInner = 34f;
        public const float LodeFallOuter = 76f;

        // ------------------ shapes ------------------

        public enum Kind { Disc, Line, Rect, Hex }

        // r is the radius for Disc and Hex and the half-width for Line; rough scales the
        // rim jitter, so a ring of open ground reads as crazy paving instead of a circle.
        public struct Shape
        {
            public Kind kind;
            public Vector3[] pts; public float r; public float rough; public Vector2 half;
        }

        // The environment a map wants around and underneath it.
        //   Cliff  — drops at the edge of the land
        //   Forest — forested encroachment (always reads as "nature")
        //   Water  — a land of water (Marsh, Rivers, Archipelago)
        //   Void   — kept-out nothing (Void Isles, Lodestar Reaches)
        //   Sky    — open sky (Orbits, Sky Isles, the Elysian Fields)
        //   Lava   — Spine
        public enum Wild { Cliff, Forest, Water, Void, Sky, Lava }

        // ------------------ the Specification ------------------

        public class Spec
        {
            public string name;

            public readonly List<Shape> open   = new List<Shape>();
            public readonly List<Shape> block  = new List<Shape>();
            public readonly List<Shape> keep   = new List<Shape>();
            public readonly List<Shape> walls  = new List<Shape>();
            public readonly List<Vector3[]> roads = new List<Vector3[]>();
            public readonly List<Lake> lakes   = new List<Lake>();

            public Wild wild;
            public bool clearLakes; // hand the map-gen lakes back to the land
            public bool rockTop;    // Canyon reads as a shelf of rock from above, not jungle
            public int  seed;

            // 1. A cell of passable ground (hex half-width).
            public Spec Cell(Vector3 c, float r, float rough = 0.12f)
            {
                open.Add(new Shape { kind = Kind.Hex, pts = new[] { c }, r = r, rough = rough });
                return this;
            }
            // 2. A blob of passable ground — road stops, arena approaches, etc.
            public Spec Disc(Vector3 c, float r, float rough = 0.3f)
            {
                open.Add(new Shape { kind = Kind.Disc, pts = new[] { c }, r = r, rough = rough });
                return this;
            }
            // 3. A corridor. halfW is half its width.
            public Spec Line(float halfW, float rough, params Vector3[] p)
            {
                open.Add(new Shape { kind = Kind.Line, pts = p, r = halfW, rough = rough });
                return this;
            }
            // 4. A bridge across water/chasm — the land stays whole, so it needs no rough.
            public Spec Bridge(float halfW, params Vector3[] p)
            {
                keep.Add(new Shape { kind = Kind.Line, pts = p, r = halfW });
                return this;
            }
            // 5. Protected ground — open no matter what any wall or cut says.
            public Spec Keep(Vector3 c, float r) { keep.Add(new Shape { kind = Kind.Disc, pts = new[] { c }, r = r }); return this; }
            // 6. Open but impassable — lakes, lava, void, chasms.
            public Spec Hole(Vector3 c, float r, float rough = 0.3f) { block.Add(new Shape { kind = Kind.Disc, pts = new[] { c }, r = r, rough = rough }); return this; }
            public Spec Cut(float halfW, float rough, params Vector3[] p) { block.Add(new Shape { kind = Kind.Line, pts = p, r = halfW, rough = rough }); return this; }
            // 7. Solid masonry — a crypt's walls.
            public Spec Crypt(Vector3 c, Vector2 half) { walls.Add(new Shape { kind = Kind.Rect, pts = new[] { c }, half = half }); return this; }
            public Spec Wall(float halfW, params Vector3[] p) { walls.Add(new Shape { kind = Kind.Line, pts = p, r = halfW }); return this; }
            // 8. The walkable road.
            public Spec Road(params Vector3[] p) { roads.Add(p); return this; }

            // A hand-drawn pond: a rectangle of blocked ground.
            public Spec Pond(Vector3 c, Vector2 half) { block.Add(new Shape { kind = Kind.Rect, pts = new[] { c }, half = half }); return this; }

            // Maps whose blocked ground is water, void, sky or lava rather than rock.
            public bool HoleStyle => wild == Wild.Water || wild == Wild.Void || wild == Wild.Sky || wild == Wild.Lava;
        }

        // ------------------ sampling ------------------

        static Vector3 P(float x, float z) => new Vector3(x, 0f, z);

        static float Hash(int x, int y, int s)
        {
            // Integer multiply and add wrap silently in C#'s default unchecked context. The result
            // is reinterpreted as uint, so negative coordinates hash as well as positive ones.
            uint h = (uint)(x * 374761393 + y * 668265263 + s * int.MaxValue);
            h = (h ^ (h >> 13)) * 1274126177u;
            // Only the low 24 bits are kept and divided by 2^24 - 1, so the result lies in [0,1]
            // with both ends reachable.
            return ((h ^ (h >> 16)) & 0xFFFFFFu) / 16777215f;
        }

        // Smooth value noise in [0,1].
        public static float Noise(float x, float y, int s)
        {
            // Floor instead of a cast, so negative coordinates land in the lattice cell below them
            // and the noise stays seamless across zero.
            int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y);
            float fx = x - ix, fy = y - iy;
            // Smoothstep fade, 3t² - 2t³. It has zero slope at both lattice edges, so the noise
            // has no visible creases.
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            return Mathf.Lerp(Mathf.Lerp(Hash(ix, iy, s), Hash(ix + 1, iy, s), fx),
                              Mathf.Lerp(Hash(ix, iy + 1, s), Hash(ix + 1, iy + 1, s), fx), fy);
        }

        // Two octaves of noise centred on zero — the rim jitter of a rough shape.
        static float Wobble(Vector3 p, int s)
        {
            // Both octaves lie in [0,1] and the weights add to 1, so after subtracting 0.5 the
            // wobble stays in [-0.5, 0.5]. The second octave uses seed s+7 so the two layers don't
            // line up.
            return Noise(p.x * 0.07f, p.z * 0.07f, s) * 0.65f + Noise(p.x * 0.19f, p.z * 0.19f, s + 7) * 0.35f - 0.5f;
        }

        // Distance from p to the segment a-b, measured on the ground plane.
        static float SegDist(Vector3 p, Vector3 a, Vector3 b)
        {
            var q = new Vector2(p.x, p.z);
            var o = new Vector2(a.x, a.z);
            var d = new Vector2(b.x, b.z) - o;
            // A zero-length segment would divide by zero, so it falls back to t = 0 and measures
            // to point a.
            float t = d.sqrMagnitude > 0.0001f ? Mathf.Clamp01(Vector2.Dot(q - o, d) / d.sqrMagnitude) : 0f;
            // The y components are dropped, so height never affects any shape test.
            return (q - (o + d * t)).magnitude;
        }

        // Signed distance to the shape's edge: negative inside.
        public static float Inside(Shape s, Vector3 p, int seed)
        {
            float d;
            if (s.kind == Kind.Disc)
            {
                var v = p - s.pts[0];
                v.y = 0f;
                d = v.magnitude - s.r;
            }
            else if (s.kind == Kind.Hex)
            {
                var v = p - s.pts[0];
                float ax = Mathf.Abs(v.x), az = Mathf.Abs(v.z);
                // This is a hex distance with flat edges at |z| = r and corners on the x axis. For
                // r = 10, the point (0,10) sits exactly on the edge, and so does the corner at
                // (11.55, 0), since 11.55 × 0.866 = 10.
                d = Mathf.Max(az, ax * 0.8660254f + az * 0.5f) - s.r;
            }
            else if (s.kind == Kind.Rect)
            {
                var v = p - s.pts[0];
                // This returns before the rough step, so a Rect's rough value is never used, even
                // when one is set.
                return Mathf.Max(Mathf.Abs(v.x) - s.half.x, Mathf.Abs(v.z) - s.half.y); // rectangles are never rough
            }
            else
            {
                // A Line with no points stays at MaxValue and is never inside.
                d = float.MaxValue;
                for (int i = 0; i + 1 < s.pts.Length; i++) d = Mathf.Min(d, SegDist(p, s.pts[i], s.pts[i + 1]));
                // A one-point Line acts as a disc of radius r around that point.
                if (s.pts.Length == 1) d = SegDist(p, s.pts[0], s.pts[0]);
                d -= s.r;
            }
            // Wobble lies in [-0.5, 0.5], so the rim moves by up to ±0.6 × rough × max(6, r). For
            // rough 0.3 and r 20 that is ±3.6 units. The floor of 6 keeps thin corridors from
            // losing all their jitter.
            if (s.rough > 0f) d -= Wobble(p, seed) * s.rough * Mathf.Max(6f, s.r) * 1.2f;
            return d;
        }

        // Keeps win over everything, walls over open ground, blocks carve the open ground.
        public static bool OpenAt(Spec s, Vector3 p)
        {
            // Keeps are tested first and return straight away. A keep therefore opens ground under
            // walls and blocks, and even where no open shape reaches.
            foreach (var k in s.keep) if (Inside(k, p, s.seed) < 0f) return true;
            // Walls bite 0.6 units past their drawn edge, so a wall of half-width 1.6 closes a
            // band about 4.4 units wide.
            foreach (var w in s.walls) if (Inside(w, p, s.seed) < 0.6f) return false;
            bool open = false;
            foreach (var o in s.open) if (Inside(o, p, s.seed) < 0f) { open = true; break; }
            // A point is open only if some open shape covers it. Blocks can take ground away but
            // never add it.
            if (!open) return false;
            // Blocks use seed + 31, so a hole's rim jitters independently of the open ground
            // around it even when the shapes overlap.
            foreach (var b in s.block) if (Inside(b, p, s.seed + 31) < 0f) return false;
            return true;
        }

        // Samples the map on an n×n grid and returns the cells reachable from the spawn.
        public static bool[] Bake(Spec s, float half, float cell, Vector3 spawn, out int n)
        {
            // n is rounded up, so the grid can reach slightly past half. For example half 160 and
            // cell 3 give n = ceil(106.67) = 107 cells a side.
            n = Mathf.CeilToInt(half * 2f / cell);
            var open = new bool[n * n];
            // A cell counts only if its centre lies inside this inset square. Everything within 7
            // units of the grid rim stays closed whatever the spec says, so the flood can never
            // run off the edge of the land.
            float edge = half - 7f; // a border of closed ground all the way round
            for (int iz = 0; iz < n; iz++)
            {
                for (int ix = 0; ix < n; ix++)
                {
                    // Each sample is taken at the cell centre, so with half 160 and cell 2 the
                    // first sample sits at x = -159, not at -160.
                    var p = new Vector3(-half + (ix + 0.5f) * cell, 0f, -half + (iz + 0.5f) * cell);
                    // Cells outside the edge are never assigned and stay at the default false.
                    if (Mathf.Abs(p.x) <= edge && Mathf.Abs(p.z) <= edge) open[iz * n + ix] = OpenAt(s, p);
                }
            }
            var reached = new bool[n * n];
            // The spawn is clamped onto the grid, so a spawn outside the map still lands on a
            // border cell. That cell is always closed because of the edge border.
            int start = CellIndex(spawn, n, half, cell);
            // If the spawn cell is closed, nothing is flooded and the whole result is false.
            if (open[start]) Flood(open, reached, n, start);
            // This matches on the display name, so it depends on the exact string set in
            // LodeReaches. Renaming that map quietly turns off the sling islands.
            if (s.name == "Lodestar Reaches") PreserveLodeSlingIslands(open, reached, n, half, cell);
            // The result holds reachable cells only. Open ground that no flood touches comes back
            // false.
            return reached;
        }

        static int CellIndex(Vector3 p, int n, float half, float cell)
        {
            // FloorToInt followed by Clamp keeps any point, even one far outside ±half, on a valid
            // index.
            int x = Mathf.Clamp(Mathf.FloorToInt((p.x + half) / cell), 0, n - 1);
            int z = Mathf.Clamp(Mathf.FloorToInt((p.z + half) / cell), 0, n - 1);
            // Row-major order: z picks the row and x the column, the same layout Bake and Flood
            // index with.
            return z * n + x;
        }

        // Four-neighbour flood fill over open cells, starting from an open cell.
        static void Flood(bool[] open, bool[] reached, int n, int start)
        {
            // The caller must pass an open start cell. Flood marks it without checking.
            reached[start] = true;
            var q = new Queue<int>();
            q.Enqueue(start);
            while (q.Count > 0)
            {
                int c = q.Dequeue();
                int x = c % n, z = c / n;
                for (int k = 0; k < 4; k++)
                {
                    int nx = x + (k == 0 ? 1 : k == 1 ? -1 : 0);
                    int nz = z + (k == 2 ? 1 : k == 3 ? -1 : 0);
                    // Neighbours off the grid are skipped. There is no wrap-around between rows.
                    if (nx < 0 || nz < 0 || nx >= n || nz >= n) continue;
                    int j = nz * n + nx;
                    // A cell is marked as it is queued, not as it is dequeued, so no cell enters
                    // the queue twice.
                    if (open[j] && !reached[j]) { reached[j] = true; q.Enqueue(j); }
                }
            }
        }

        // The Reaches' outer islands are reached by slinging, not walking, so they count as
        // reachable even though no ground joins them to the spawn.
        static void PreserveLodeSlingIslands(bool[] open, bool[] reachable, int n, float half, float cell)
        {
            // These points must stay in step with the sling-island discs drawn in LodeReaches. An
            // island whose point lands on a closed cell is skipped.
            var islands = new[] { P(-132,-134), P(-150,40), P(-90.8f,128.9f), P(32,150), P(143,67), P(143,-67) };
            foreach (var isle in islands)
            {
                int c = CellIndex(isle, n, half, cell);
                // Islands already joined to the spawn are skipped, and each flood spreads over its
                // whole island, so islands that touch are filled only once.
                if (open[c] && !reachable[c]) Flood(open, reachable, n, c);
            }
        }

        // ------------------ dispatch ------------------

        public static Spec For(MapId map, Vector3 camp, Vector3 arena, Vector3[] z, float arenaR)
        {
            // Lumen Vale (the wilds round the citadel) has no layout. Fewer than four zone points also gives null, because every map
            // indexes z[0] to z[3].
            if (map == MapId.LumenVale || z == null || z.Length < 4) return null;
            // The seed is unique per map id. For example id 3 gives 9100 + 111 = 9211.
            var s   = new Spec { seed = 9100 + (int)map * 37 };

            // The two keeps every map owes its players: somewhere to stand, and somewhere to
            // fight. Everything an author draws is for the land in between.
            s.Keep(camp,  17f);
            // The arena keep reaches 5 units past arenaR, so walls and blocks can't crowd the
            // fight's edge.
            s.Keep(arena, arenaR + 5f);
            // The four zone keeps are laid before the map's own shapes, but order doesn't matter,
            // because OpenAt checks every keep first anyway.
            for (int i = 0; i < 4; i++) s.Keep(z[i], 9f);

            switch (map)
            {
                case MapId.Frostfang:      Terraces(s, camp, arena, z); break;
                case MapId.Emberfall:      Caldera(s, camp, arena, z);  break;
                case MapId.SunkenMire:     Marsh(s, camp, arena, z);    break;
                case MapId.StarfallWastes: Craters(s, camp, arena, z);  break;

                case MapId.GloomrootHollow:   Caverns(s, camp, arena, z);  break;
                case MapId.StormspireHeights: Canyon(s, camp, arena, z);   break;
                case MapId.ShatteredRift:     VoidIsles(s, camp, arena, z);break;
                case MapId.AurumSanctum:      Sanctum(s, camp, arena, z);  break;

                case MapId.PetalfallShrines:    Rivers(s, camp, arena, z);      break;
                case MapId.HollowcrownNecropolis: Necropolis(s, camp, arena, z);break;
                case MapId.SleepingGiants:      Steppe(s, camp, arena, z);      break;
                case MapId.TidewreckShoals:     Archipelago(s, camp, arena, z); break;
                case MapId.StarweaveObservatory:  Orbits(s, camp, arena, z);    break;
                case MapId.ThornheartJungle:  Thicket(s, camp, arena, z);  break;
                case MapId.MidnightCarnival:  Wheel(s, camp, arena, z);    break;
                case MapId.SandsOfAeon:       Dunes(s, camp, arena, z);    break;
                case MapId.HellforgeBastion:  Bastion(s, camp, arena, z);  break;
                case MapId.WyrmspinePeaks:    Spine(s, camp, arena, z);    break;
                case MapId.FallenHeaven:      SkyIsles(s, camp, arena, z); break;

                // Hand-authored maps with their own fixed coordinates.
                case MapId.Mirrormere:       MirrorFlats(s, camp, arena, z); break;
                case MapId.Amberhold:        AmberHive(s, camp, arena, z);   break;
                case MapId.LodestarReaches:  LodeReaches(s, camp, arena, z); break;
                case MapId.Elysium:          ElyFields(s, camp, arena, z);   break;
                // An id with no case gets null, like Wilds.
                default: return null;
            }

            return s;
        }

        // ------------------ generated maps ------------------

        static Vector3[] Circle(Vector3 c, float R, int seg, float a0 = 0f)
        {
            // There are seg+1 points, and the last one equals the first, so a Line through them
            // closes the loop.
            var p = new Vector3[seg + 1];
            for (int i = 0; i <= seg; i++)
            {
                // a0 is in radians and turns the whole ring. Circle(c, 68, 36, 0.1) starts about
                // 5.7° round.
                float t = a0 + i / (float)seg * Mathf.PI * 2f;
                p[i] = c + new Vector3(Mathf.Cos(t), 0f, Mathf.Sin(t)) * R;
            }
            return p;
        }

        static Vector3 OnCircle(Vector3 c, float R, float deg)
        {
            // OnCircle takes degrees, unlike Circle's a0, which is in radians.
            float t = deg * Mathf.Deg2Rad;
            return c + new Vector3(Mathf.Cos(t), 0f, Mathf.Sin(t)) * R;
        }

        // Frostfang: two bare shelves of rock between the camp and the arena, joined by
        // switchbacks. Everything between must be reachable.
        static void Terraces(Spec s, Vector3 camp, Vector3 A, Vector3[] z)
        {
            s.name = "Terraces";
            s.wild = Wild.Cliff;
            s.Line(15f, 0.35f, P(-84,-30), P(-40,-36), P(0,-28), P(40,-22), P(84,-26)); // lower shelf
            s.Line(15f, 0.35f, P(-86, 42), P(-40, 40), P(0, 46), P(40, 52), P(86, 46)); // upper shelf
            for (int i = 0; i < 4; i++) s.Disc(z[i], 18f, 0.4f);                // boss benches
            s.Line(5.5f, 0.2f, camp, P(0,-54), P(2,-42));                      // camp up to the lower shelf
            s.Line(4.5f, 0.2f, P(76,-12), P(82,8), P(76,30));                  // east switchback up
            s.Line(4.5f, 0.2f, P(-28,58), P(-22,70), A + P(-14,-4));           // west switchback to the arena
            s.Line(3f, 0.15f, P(-88,-14), P(-93,8), P(-88,28));                 // the west face traverse
            s.Disc(P(18,6), 8f, 0.4f).Line(3f, 0.2f, P(30,-10), P(18,6));       // the knoll between the shelves
            s.Road(camp, P(0,-44), P(40,-24), P(76,-12), P(82,8), P(76,30), P(40,50), P(0,46), P(-28,58), P(-22,70), A);
            s.Road(P(0,-40), P(-40,-36), z[0]);
        }

        // Emberfall: a caldera rim around a hot lake. The rim is the dry ground: its arc
        // to the wild four is one unbroken walk, and the road carries the whole climb.
        static void Caldera(Spec s, Vector3 camp, Vector3 A, Vector3[] z)
        {
            s.name = "Caldera";
            s.wild = Wild.Cliff;
            var c = P(0f, 10f);
            s.Line(13f, 0.4f, Circle(c, 58f, 28));                              // the rim
            for (int i = 0; i < 4; i++) s.Disc(z[i], 16f, 0.35f);               // rim stations
            s.Line(6.5f, 0.25f, camp, P(0,-54));                                // the way out
            s.Line(6.5f, 0.25f, P(0,66), A);                                   // the way up to the arena
            s.lakes.Add(new Lake { center = c, r = 24f, kind = 2 });
            s.Road(camp, P(0,-48), OnCircle(c,58,250), OnCircle(c,58,220), OnCircle(c,58,190), OnCircle(c,58,160), OnCircle(c,58,130), OnCircle(c,58,100), P(0,68), A);
            s.Road(P(0,-48), OnCircle(c,58,300), OnCircle(c,58,330), OnCircle(c,58,0), OnCircle(c,58,30), OnCircle(c,58,ElyToyRadius), OnCircle(c,58,80));
        }

        // The Sunken Mire: a boardwalk archipelago. Camp sits on a solid causeway pad, with
        // branches out to the stations and a boardwalk on to the arena.
        static void Marsh(Spec s, Vector3 camp, Vector3 A, Vector3[] z)
        {
            s.name = "Marsh";
            s.wild = Wild.Water;
            // The pad under the spawn makes sure the flood has an open start cell, since Bake
            // gives nothing if the spawn cell is closed.
            s.Disc(camp, 19f, 0.4f); // causeway pad — the land under the spawn is always whole
            for (int i = 0; i < 4; i++) s.Disc(z[i], 21f, 0.5f);
            Vector3 A2 = P(0, -38), B2 = P(-78, 4), C2 = P(80, 12), D2 = P(-8, 8), E2 = P(26, 24), F2 = P(14, 60);
            s.Disc(A2, 11f, 0.45f).Disc(B2, 10f, 0.45f).Disc(C2, 9f, 0.45f).Disc(D2, 13f, 0.45f).Disc(E2, 9f, 0.45f).Disc(F2, 9f, 0.45f);
            float w = 3.6f;
            s.Line(w, 0.25f, camp, A2);
            s.Line(w, 0.25f, A2, z[0]);
            s.Line(w, 0.25f, A2, z[1]);                                        // the south spur
            s.Line(w, 0.25f, z[0], B2, z[2]);                                  // south-west archipelago
            s.Line(w, 0.25f, z[1], C2, z[3]);                                  // south-east archipelago
            s.Line(w, 0.25f, z[2], D2, E2, z[3]);                              // the north branches
            s.Line(w, 0.25f, A2, P(-6,-14), D2);                               // north to the crossroads
            s.Line(w, 0.25f, E2, F2, A);                                       // the boardwalk to the arena
            s.clearLakes = true;
            s.lakes.Add(new Lake { center = z[1] + P(-4,2), r = 9f, kind = 3 });   // green
            s.lakes.Add(new Lake { center = z[2] + P(4,4), r = 8f, kind = 3 });
            s.Road(camp, A2, P(-6,-14), D2, E2, F2, A);
            s.Road(A2, z[0], B2, z[2]);
            s.Road(A2, z[1], C2, z[3]);
        }

        // Starfall Wastes: craters (blob holes) in a crust. Paths run from camp to arena
        // ducking crater to crater.
        static void Craters(Spec s, Vector3 camp, Vector3 A, Vector3[] z)
        {
            s.name = "Craters";
            s.wild = Wild.Cliff;
            s.Disc(P(0,4), 102f, 0.55f); // the crust
            float[] holes = { -22,-52,9, 24,-56,8, -84,-12,10, 6,-12,11, 82,14,9, -24,18,8, 22,34,9,
                              -84,66,9, 84,82,8, -18,62,7, 60,-60,8, -60,-78,7, 34,-6,6, -40,72,6 };
            // The holes array is read in threes: x, z and radius per crater.
            for (int i = 0; i < holes.Length; i += 3) s.Hole(P(holes[i], holes[i+1]), holes[i+2], 0.45f);
            s.Road(camp, P(-6,-36), P(14,-30), P(-8,2), P(6,50), A);
            s.Road(P(-6,-36), z[0]);
            s.Road(P(14,-30), z[1]);
            s.Road(P(-8,2), z[2]);
            s.Road(P(6,50), z[3]);
        }

        // Gloomroot: pocket vaults joined by passages (blob + line). Camp feeds the first
        // chamber; galleries run on to the gates and the arena.
        static void Caverns(Spec s, Vector3 camp, Vector3 A, Vector3[] z)
        {
            s.name = "Caverns";
            s.wild = Wild.Cliff;
            var hub = P(0,-44); var west = P(-20,-12); var east = P(16,8);
            var w1 = P(-80,-6); var e1 = P(80,-50); var w2 = P(-24,64); var e2 = P(84,20);
            var shrine = P(26,72); var warren = P(-84,-62);
            s.Disc(camp, 16f, 0.3f);
            for (int i = 0; i < 4; i++) s.Disc(z[i], 17f, 0.45f);
            s.Disc(hub,12f,0.4f).Disc(west,10f,0.4f).Disc(east,ElyToySanctuaryR,0.4f).Disc(w1,11f,0.4f).Disc(e1,11f,0.4f)
             .Disc(w2,11f,0.4f).Disc(e2,10f,0.4f).Disc(shrine,10f,0.4f).Disc(warren,9f,0.4f);
            float cw=3.1f, cr=0.5f;
            s.Line(cw,cr,camp,hub);
            s.Line(cw,cr,hub,P(-26,-46),z[0]);                                 // west gate gallery
            s.Line(cw,cr,hub,P(26,-42),z[1]);                                  // east gate gallery
            s.Line(cw,cr,z[0],west,east,z[1]);                                 // the gallery road under the hub
            s.Line(cw,cr,z[1],e1);                                             // the tusk vault
            s.Line(cw,cr,z[0],w1,z[2]);                                        // the root vault
            s.Line(cw,cr,z[0],warren);                                         // the warren crawl
            s.Line(cw,cr,east,P(-14,30),z[2]);                                 // the west cavern run
            s.Line(cw,cr,east,P(36,30),z[3]);                                  // the east cavern run
            s.Line(cw,cr,z[3],e2,z[1]);                                        // the crystal reeve
            s.Line(cw,cr,z[2],w2,A);                                           // the arena gallery
            s.Line(cw,cr,z[3],shrine,A);                                       // the crystal shrine pass
            s.Road(camp,hub,P(-26,-46),z[0],west,east,P(36,30),z[3],shrine,A);
        }

        // Stormspire: a climbing switchback (chunky lines) with station tables off every
        // bend, the same one-walk recipe as the terraces.
        static void Canyon(Spec s, Vector3 camp, Vector3 A, Vector3[] z)
        {
            s.name = "Canyon";
            s.wild = Wild.Cliff;
            s.rockTop = true;
            float w=7f, rough=0.28f;
            var spine = new[]{camp,P(-26,-62),z[0],P(-16,-24),P(20,-32),z[1],P(38,4),P(2,14),P(-30,18),z[2],P(-18,38),P(20,34),z[3],P(42,74),A};
            s.Line(w,rough,spine);
            for (int i = 0; i < 4; i++) s.Disc(z[i], 16f, 0.35f);              // switchback tables
            s.Disc(P(2,14),10f,0.3f);
            s.Road(spine);
        }

        // Shattered Rift: islands separated by void. Every bridge is a Keep line, so it
        // stays open whatever lies under it.
        static void VoidIsles(Spec s, Vector3 camp, Vector3 A, Vector3[] z)
        {
            s.name = "Void Isles";
            s.wild = Wild.Void;
            s.clearLakes = true;
            var camp2 = P(0,-42); var mid = P(0,0); var high = P(0,44);
            Vector3 L1 = z[0]+P(-8,-6), l1 = z[0]+P(12,8);
            Vector3 L2 = z[1]+P(-8,-6), l2 = z[1]+P(12,10);
            Vector3 R1 = z[2]+P(-8, 4), rr1 = z[2]+P(10,-8);
            Vector3 R2 = z[3]+P(-7,-6), rr2 = z[3]+P(9, 8);
            s.Disc(camp,18f,0.4f).Disc(camp2,10f,0.4f).Disc(mid,ElyToySanctuaryR,0.45f).Disc(high,9f,0.4f);
            foreach (var p in new[]{L1,L2,R1,R2}) s.Disc(p,ElyToySanctuaryR,0.45f);
            foreach (var p in new[]{l1,l2,rr1,rr2})s.Disc(p,9.5f,0.45f);
            float bw=2.4f;
            s.Bridge(bw,camp,camp2);
            s.Bridge(bw,camp2,l1);
            s.Bridge(bw,l1,L1);
            s.Bridge(bw,camp2,L2);
            s.Bridge(bw,L2,l2);
            s.Bridge(bw,l2,mid);
            s.Bridge(bw,mid,rr1);
            s.Bridge(bw,rr1,R1);
            s.Bridge(bw,mid,high);
            s.Bridge(bw,high,R2);
            s.Bridge(bw,R2,rr2);
            s.Bridge(bw,high,A);
            s.Bridge(bw,L1,P(-70,4),R1);
            s.Road(camp,camp2,L2,l2,mid,high,A);
        }

        // Aurum Sanctum: a hub-and-spoke colonnade around a still pool; every stop runs
        // through the pool so the player is always walking toward it, never around it.
        static void Sanctum(Spec s, Vector3 camp, Vector3 A, Vector3[] z)
        {
            s.name = "Sanctum";
            s.wild = Wild.Cliff;
            var pool = P(0,8);
            s.Disc(pool,24f,0.12f);
            s.Line(6.5f,0.1f,pool,camp);
            s.Line(6.5f,0.1f,pool,A);
            for (int i = 0; i < 4; i++) {
                s.Line(6f,0.1f,pool,z[i]);
                s.Disc(z[i],19f,0.25f);
                s.Disc(Vector3.Lerp(pool,z[i],0.55f)+P(0,6),8f,0.2f);
                s.Road(pool,z[i]);
            }
            s.Disc(Vector3.Lerp(pool,A,0.55f),9f,0.15f);
            s.Road(camp,pool,A);
        }

        // Petalfall: two rivers crossing wet grass, with bridges at the crossings. Camp is
        // on the southern bank, the arena on the northern.
        static void Rivers(Spec s, Vector3 camp, Vector3 A, Vector3[] z)
        {
            s.name = "Rivers";
            s.wild = Wild.Water;
            s.Disc(P(0,6),104f,0.4f);
            s.Cut(7.5f,0.3f,P(-130,-8),P(-70,4),P(-30,-6),P(10,6),P(50,-2),P(90,10),P(130,4));
            s.Cut(6f,0.3f,P(10,6),P(16,40),P(30,92),P(34,130));
            s.Bridge(3.4f,P(-62,-14),P(-62,18));
            s.Bridge(3.4f,P(26,-16),P(26,16));
            s.Bridge(3.4f,P(4,50),P(32,44));
            s.Bridge(3f,P(84,-6),P(84,22));
            s.Road(camp,P(4,-30),P(26,-12),P(26,16),P(18,30),P(-6,52),A);
            s.Road(P(4,-30),z[0],P(-62,-14),P(-62,18),z[2]);
            s.Road(P(26,-12),z[1]);
            s.Road(P(4,50),P(32,44),z[3]);
        }

        // Hollowcrown: a graveyard of crypt boxes on a hashed grid, with the odd open patch
        // to slalom through. The zone isles are kept clear and the camp has a causeway in.
        static void Necropolis(Spec s, Vector3 camp, Vector3 A, Vector3[] z)
        {
            s.name = "Necropolis";
            s.wild = Wild.Cliff;
            s.Disc(P(0,6),100f,0.35f);
            for (int ix=-4; ix<=4; ix++)
            {
                for (int iz=-4; iz<=4; iz++)
                {
                    // This is a 9×9 grid of crypts 23 units apart, centred on z = 8. Each crypt is
                    // nudged by up to ±2.5 units on each axis.
                    var p = P(ix*ArenaHex + (Hash(ix,iz,5)-.5f)*5f, iz*ArenaHex + 8f + (Hash(ix,iz,6)-.5f)*5f);
                    // About 18% of grid slots are left empty, chosen by hash, so the same map
                    // always gets the same gaps.
                    if (Hash(ix,iz,7)<0.18f) continue; // the odd patch of open ground in the graveyard
                    // Half extents run from 6.5 to 9 across and 6 to 8.5 deep. Paired with the
                    // 23-unit spacing, that leaves gaps roughly 5 to 10 units wide.
                    s.Crypt(p, new Vector2(6.5f + Hash(ix,iz,8)*2.5f, 6f + Hash(ix,iz,9)*2.5f));
                }
            }
            // These keeps widen the four standard zone keeps from 9 to 13, so no crypt can close
            // the ground around a zone.
            for (int i = 0; i < 4; i++) s.Keep(z[i], 13f); // the isles are never buried
            s.Bridge(4f,camp,P(0,-40));
            s.Road(camp,P(0,-40),P(0,ElyToyRadius),A);
        }

        // Sleeping Giants: a rolling field over a wide range, broken up by hollows.
        static void Steppe(Spec s, Vector3 camp, Vector3 A, Vector3[] z)
        {
            s.name = "Steppe";
            s.wild = Wild.Cliff;
            s.Disc(P(0,0),108f,0.6f); // a wide field
            float[] tussocks = {-8,-44,13, 72,-58,15, -86,-58,13, 18,12,17, -78,16,14, 88,14,11, -20,56,11, 60,86,10};
            // The tussocks array is read in threes: x, z and radius per hollow.
            for (int i=0;i<tussocks.Length;i+=3) s.Hole(P(tussocks[i],tussocks[i+1]),tussocks[i+2],0.35f);
            s.Road(camp,P(-28,-38),P(-30,0),P(-4,34),A);                       // the main crossing
            s.Road(P(-28,-38),z[0]);
            s.Road(P(-30,0),P(30,-20),z[1]);                                    // over the field to the east
            s.Road(P(-4,34),z[2]);
            s.Road(P(-4,34),P(40,40),z[3]);
        }

        // Tidewreck: one still lagoon holding the whole land — isles for the arena, camp
        // and the four zone pads, joined by causeways over the shallows.
        static void Archipelago(Spec s, Vector3 camp, Vector3 A, Vector3[] z)
        {
            s.name = "Archipelago";
            s.wild = Wild.Water;
            s.Disc(camp,20f,0.5f);
            for (int i = 0; i < 4; i++) s.Disc(z[i],ArenaHex,0.55f);
            Vector3 t1=P(0,-36), t2=P(32,14), t3=P(-12,24), bow=P(-34,72), rim=P(36,LodeFallOuter);
            s.Disc(t1,ElyToySanctuaryR,0.5f).Disc(t2,10f,0.5f).Disc(t3,11f,0.5f).Disc(bow,8f,0.5f).Disc(rim,8f,0.5f);
            float fw=5f;
            s.Line(fw,0.55f,camp,t1);
            s.Line(fw,0.55f,t1,z[0]);                                          // the churr causeway
            s.Line(fw,0.55f,t1,z[1]);                                          // the mudholes
            s.Line(fw,0.55f,z[0],P(-82,6),z[2]);                               // the west causeway
            s.Line(fw,0.55f,z[1],t2,t3,z[2]);                                 // the sail route
            s.Line(fw,0.55f,t2,z[3]);                                          // the rat-line
            s.Line(fw,0.55f,z[2],bow,A);                                      // pull for the arena
            s.Line(fw,0.55f,z[3],rim,A);
            s.clearLakes = true;
            s.Road(camp,t1,z[1],t2,z[3],rim,A);
            s.Road(t1,z[0],P(-82,6),z[2],bow,A);
        }

        // Starweave: a ring walk with spokes — the road is the circle, the zones its beads.
        static void Orbits(Spec s, Vector3 camp, Vector3 A, Vector3[] z)
        {
            s.name = "Orbits";
            s.wild = Wild.Sky;
            var hub=P(0,8);
            s.Line(8f,0.15f,Circle(hub,68f,36,0.1f));                          // the orbit road
            s.Line(4.6f,0.1f,Circle(hub,30f,24,0.3f));                         // the inner ring
            s.Disc(hub,10f,0.15f);
            s.Line(3.6f,0.1f,hub,OnCircle(hub,30f,90));                        // the hub spoke
            foreach(var d in new[]{30f,150f,270f}) s.Line(4f,0.1f,OnCircle(hub,30f,d),OnCircle(hub,68f,d));
            for (int i = 0; i < 4; i++) s.Disc(z[i],15f,0.3f);                 // one per orbit
            s.Line(5f,0.1f,camp,OnCircle(hub,68f,270));                        // the way in
            s.Line(5f,0.1f,OnCircle(hub,68f,90),A);                            // the step to the arena
            s.clearLakes = true;
            s.Road(camp,OnCircle(hub,68f,270),OnCircle(hub,30f,270),OnCircle(hub,30f,330),OnCircle(hub,30f,30),OnCircle(hub,68f,30),OnCircle(hub,68f,ElyToyRadius),OnCircle(hub,68f,90),A);
        }

        // Thornheart: a dense forest — a clump per zone around the arena and the camp clearing,
        // plus hashed groves, joined by thorn tunnels.
        static void Thicket(Spec s, Vector3 camp, Vector3 A, Vector3[] z)
        {
            s.name = "Thicket";
            s.wild = Wild.Forest;
            var holds = new List<Vector3> { camp, z[0], z[1], z[2], z[3], A };
            // extra groves on a hashed grid, kept clear of the main holds
            for (int ix=-2; ix<=2; ix++) for (int iz=-2; iz<=2; iz++) {
                var p = P(ix*38f+(Hash(ix,iz,21)-.5f)*18f, iz*36f+6f+(Hash(ix,iz,22)-.5f)*16f);
                // A grove within 26 units of any hold is dropped. The list grows as it goes, so
                // groves also keep apart from each other.
                bool near=false; foreach (var q in holds) if ((q-p).magnitude<26f) near=true;
                // Roughly 15% of the remaining grid slots are skipped by hash.
                if (!near && Hash(ix,iz,23)>0.15f) holds.Add(p);
            }
            s.Disc(camp,16f,0.35f);
            // Index 0 is the camp, already drawn at 16. Indices 1 to 4 are the zones at 18. The
            // arena at index 5 and every grove after it get 9 to 13.
            for (int i = 1; i < holds.Count; i++)
                s.Disc(holds[i], i<=4 ? 18f : 9f + Hash(i,3,24)*4f, 0.5f); // big clumps + small groves
            // wire each clump to its two nearest neighbours with a thorn tunnel
            for (int i = 0; i < holds.Count; i++)
            {
                int n1=-1,n2=-1; float d1=1e9f,d2=1e9f;
                // This keeps the nearest and second-nearest hold. When a closer one appears, the
                // old nearest moves down to second.
                for (int j=0;j<holds.Count;j++) if (j!=i){ float d=(holds[i]-holds[j]).magnitude; if(d<d1){d2=d1;n2=n1;d1=d;n1=j;} else if(d<d2){d2=d;n2=j;} }
                // Links can be drawn twice when two holds pick each other, which only overlaps
                // ground. The j >= 0 check covers lists too short to have two neighbours.
                foreach (int j in new[]{n1,n2}) if (j>=0)
                {
                    // The tunnel bends through a midpoint shifted by up to ±7 units on each axis.
                    // The hash of (i, j) keeps the bend the same on every bake.
                    var mid=(holds[i]+holds[j])*0.5f + P((Hash(i,j,25)-.5f)*14f,(Hash(i,j,26)-.5f)*14f);
                    s.Line(3.6f,0.45f,holds[i],mid,holds[j]);
                }
            }
            // Two fixed routes: down from the camp to the first zone, and up to the arena.
            s.Line(4f,0.4f,camp,P(-10,-40),z[0]);                               // the horn road
            s.Line(4f,0.4f,z[2],P(-20,66),A);                                   // the choir road
            s.Road(camp,P(-10,-40),z[0]);                                      // pilgrims walk the same roads
            s.Road(z[2],P(-20,66),A);
        }

        // Midnight Carnival: a ferris wheel — hub, rim, radial spokes. The road is the wheel,
        // so "which attraction" is a direction.
        static void Wheel(Spec s, Vector3 camp, Vector3 A, Vector3[] z)
        {
            s.name = "Wheel";
            s.wild = Wild.Cliff;
            var hub=P(0,6);
            s.Disc(hub,20f,0.1f);
            s.Line(6.5f,0.15f,Circle(hub,62f,36,0.2f));                        // the rim walk
            for (int i=0;i<6;i++) s.Line(4.6f,0.1f,hub,OnCircle(hub,62f,30+i*60)); // six spokes
            for (int i = 0; i < 4; i++) s.Disc(z[i],16f,0.3f);                 // the cars
            s.Line(5.5f,0.1f,camp,OnCircle(hub,62f,270));                      // up from the spawn
            s.Line(5.5f,0.1f,OnCircle(hub,62f,90),A);                          // the step to the arena
            s.Road(camp,OnCircle(hub,62f,270),hub,OnCircle(hub,62f,90),A);
            for (int i=0;i<6;i++) s.Road(hub,OnCircle(hub,62f,30+i*60f));
        }

        // Sands of Aeon: parallel dune ridges cut across the approach — each ridge is a run
        // of cuts whose gaps are the passes, offset per ridge by a hash.
        static void Dunes(Spec s, Vector3 camp, Vector3 A, Vector3[] z)
        {
            s.name = "Dunes";
            s.wild = Wild.Cliff;
            s.Disc(P(0,4),104f,0.5f);                                          // the land
            // This is the ridge direction, normalised so steps along it are in world units. tg is
            // the same vector turned 90° on the ground plane.
            var sn = new Vector3(1f, 0f, 0.42f).normalized;                    // along the ridges
            var tg = new Vector3(-sn.z, 0f, sn.x);                            // across the ridges
            for (int i=-3;i<=3;i++)
            {
                // Ridges are 27 units apart across the field, and the whole set is shifted 8
                // units.
                var ctr = tg*(i*27f + 8f);
                // pass shifts where each ridge's run starts by 0 to 40 units, so the gaps don't
                // line up from ridge to ridge.
                float pass = Hash(i,1,31)*40f;                               // the gap, walked along the ridge
                // Each cut covers 42 units of a 58-unit step, which leaves a 16-unit pass between
                // cuts. The middle point bows 4 units across the ridge.
                for (float g=-140f + pass; g < 140f; g += 58f)
                    s.Cut(4.2f,0.3f, ctr + sn*g, ctr + sn*(g+22f) + tg*4f, ctr + sn*(g+42f));
            }
            // Keeps win over cuts, so a ridge passing through a zone never closes it.
            for (int i=0;i<4;i++) s.Keep(z[i],15f);                           // wells and keeps in the field
            // A bridge is a keep line, so this causeway stays open even where a dune cut crosses
            // it.
            s.Bridge(4f,camp,P(0,-46));                                        // the pilgrim's causeway into the dunes
            s.Road(camp,P(0,-46),P(-20,-6),P(10,40),A);
        }

        // Hellforge Bastion: thick walls with gate gaps, a spine wall and three bays.
        static void Bastion(Spec s, Vector3 camp, Vector3 A, Vector3[] z)
        {
            s.name = "Bastion";
            s.wild = Wild.Cliff;
            s.Disc(P(0,4),104f,0.3f); // the quarry yard
            float thick=1.6f, span=70f;
            float t=-56f, b=ElyToyRadius;
            // Each long wall stops 7 units short of x = 0, leaving a 14-unit gate. Walls close 0.6
            // units past their half-width, so the walkable gap is a little narrower.
            s.Wall(thick,P(-span,t),P(-7,t)); s.Wall(thick,P(7,t),P(span,t));      // south wall (gate gap)
            s.Wall(thick,P(-span,b),P(-7,b)); s.Wall(thick,P(7,b),P(span,b));      // north wall (gate gap)
            s.Wall(thick,P(-span,t),P(-span,0)); s.Wall(thick,P(-span,14),P(-span,b));   // west wall (bay opens at z 0-14)
            s.Wall(thick,P(span,t),P(span,-6));  s.Wall(thick,P(span,8),P(span,b));       // east wall (bay opens at z -6..8)
            // The gaps at z -16 to -6 and 38 to 48 are the two doors through the spine wall.
            s.Wall(thick,P(0,-40),P(0,-16)); s.Wall(thick,P(0,-6),P(0,38)); s.Wall(thick,P(0,48),P(0,b)); // spine wall with two work doors
            s.Wall(thick,P(-span,8),P(-36,8));                                  // front fence: west bay
            s.Wall(thick,P(-26,8),P(26,8));                                     // middle bay
            s.Wall(thick,P(36,8),P(span,8));                                    // east bay
            s.Road(camp,P(0,-50),P(-30,-40),z[0],P(-31,8),z[2],P(0,43),z[3],P(31,8),z[1],P(0,-11));
            s.Road(P(0,54),A);
        }

        // Wyrmspine: a switchback up the spine with branches out to the benches, over lava.
        static void Spine(Spec s, Vector3 camp, Vector3 A, Vector3[] z)
        {
            s.name = "Spine";
            s.wild = Wild.Lava;
            s.clearLakes = true;
            const float rough = 0.3f;
            var spine = new[]{camp,P(6,-48),P(-6,-20),P(6,10),P(-4,40),P(2,64),A};
            s.Line(6f,rough,spine);
            s.Disc(camp,17f,0.4f);
            s.Line(4.4f,0.35f,P(-4,-26),P(-24,-36),z[0]);                       // the lava traverse south
            s.Line(4.4f,0.35f,P(4,-12),P(26,-22),z[1]);                         // the hoist reach east
            s.Line(4.4f,0.35f,P(-2,34),P(-26,42),z[2]);                         // the west shelf
            s.Line(4.4f,0.35f,P(0,46),P(30,54),z[3]);                           // the north ramp
            for (int i = 0; i < 4; i++) s.Disc(z[i],16f,0.45f);               // benches in the clear
            s.Road(spine);
        }

        // Fallen Heaven: isles in an open sky joined by plank bridges; every inter-stop
        // walk crosses a bridge.
        static void SkyIsles(Spec s, Vector3 camp, Vector3 A, Vector3[] z)
        {
            s.name = "Sky Isles";
            s.wild = Wild.Sky;
            s.clearLakes = true;
            Vector3 s1=P(0,-42), core=P(-2,-4), b2=P(-14,22), b3=P(22,66), bow=P(-74,2);
            s.Disc(camp,18f,0.35f).Disc(s1,11f,0.4f).Disc(core,10f,0.4f).Disc(b2,10f,0.4f).Disc(b3,9f,0.4f).Disc(bow,8f,0.4f);
            for (int i = 0; i < 4; i++) s.Disc(z[i], 19f,0.4f);
            float bw=2.8f;
            s.Bridge(bw,camp,s1);
            s.Bridge(bw,s1,z[0]);
            s.Bridge(bw,z[0],core,z[1]);                                      // over the core isle
            s.Bridge(bw,s1,z[1]);
            s.Bridge(bw,z[1],b2,z[2]);
            s.Bridge(bw,z[0],bow,z[2]);                                       // the western bypass
            s.Bridge(bw,z[2],P(0,52),z[3]);
            s.Bridge(bw,z[3],b3,A);                                           // the bridge to the arena
            s.Road(camp,s1,z[0],core,z[1],b2,z[2],P(0,52),z[3],b3,A);
        }

        // ------------------ hand-authored maps ------------------

        // Amberhold: hex cells of floor in two mirrored halves around the heart, with
        // the amber rivers running out from it.
        // Salt flats over the mirror sea: the pier camp, the six zone flats in mirrored pairs up
        // both shores, the cathedral on the centre line and the throne at the far end, joined by
        // salt causeways.
        static void MirrorFlats(Spec s, Vector3 camp, Vector3 A, Vector3[] z)
        {
            s.name = "Mirror Flats";
            s.wild = Wild.Water;
            s.clearLakes = true;
            var zones = MirrorZones;
            var nave = MirrorCathedral;
            s.Disc(camp, 18f, 0.2f);
            s.Cell(nave, 24f, 0.06f);
            s.Cell(A, 22f, 0.04f);
            foreach (var zc in zones) s.Cell(zc, 26f, 0.1f);
            for (int side = -1; side <= 1; side += 2)
            {
                // k is 0 for the west shore and 1 for the east, picking each mirrored pair.
                int k = side >= 0 ? 1 : 0;
                var low = zones[k]; var mid = zones[2 + k]; var high = zones[4 + k];
                s.Line(5.5f, 0.12f, camp, low, mid, high, A);
                s.Line(4.5f, 0.12f, low, nave, mid);
                s.Road(camp, low, mid, high, A);
            }
            s.Line(6f, 0.08f, camp, nave, A);
            s.Road(camp, nave, A);
        }

        static void AmberHive(Spec s, Vector3 camp, Vector3 A, Vector3[] z)
        {
            s.name = "Amber Hive";
            s.wild = Wild.Cliff;
            s.clearLakes = true;
            var zones = AmberZones;
            var heart = AmberHeart;
            s.Disc(camp, 19f, 0.15f);
            s.Cell(heart, 27f, 0.06f);
            s.Cell(A, ArenaHex, 0.04f);
            s.Cell(P(0,-62), 12f, 0.1f);
            s.Line(5.5f, 0.12f, camp, P(0,-62), heart);
            for (int side = -1; side <= 1; side += 2)
            {
                // k is 0 for the west side and 1 for the east. It picks the matching entry from
                // each mirrored pair in AmberZones.
                int k = side >= 0 ? 1 : 0;
                var low = zones[k]; var mid = zones[2 + k]; var high = zones[4 + k];
                s.Cell(low, ArenaHex, 0.1f);
                s.Cell(mid, ArenaHex, 0.1f);
                s.Cell(high, 22f, 0.1f);
                // Every stop mirrors across x = 0 through side = ±1.
                var stop1 = P(side * 32, -100); var stop2 = P(side * 106, -36);
                var stop3 = P(side * 102, 50);  var stop4 = P(side * 30, 110);
                s.Cell(stop1, 11f, 0.12f);
                s.Cell(stop2, 12f, 0.12f);
                s.Cell(stop3, 12f, 0.12f);
                s.Cell(stop4, 10f, 0.12f);
                s.Cell(P(side * 32, -32), 10f, 0.1f);
                s.Cell(P(side * 54, 9), 10f, 0.1f);
                s.Cell(P(side * 30, 44), 10f, 0.1f);
                s.Line(5.5f, 0.15f, camp, stop1, low);
                s.Line(5.5f, 0.15f, low, stop2, mid);
                s.Line(5.5f, 0.15f, mid, stop3, high);
                s.Line(5.5f, 0.15f, high, stop4, A);
                foreach (var river in AmberRivers)
                    if (Mathf.Sign(river[0].x) == side) s.Line(6.5f, 0.08f, river);
                s.Road(camp, stop1, low, stop2, mid, stop3, high, stop4, A);
            }
            s.Cell(P(-74,-112), 10f, 0.15f).Line(5f, 0.15f, P(-74,-112), P(-32,-100));
            s.Cell(P(74,-112), 10f, 0.15f).Line(5f, 0.15f, P(74,-112), P(32,-100));
            s.Cell(P(-124,30), 9f, 0.15f).Line(5f, 0.15f, P(-124,30), P(-102,50));
            s.Cell(P(124,30), 9f, 0.15f).Line(5f, 0.15f, P(124,30), P(102,50));
            s.Road(camp, P(0,-62), heart);
        }

        static void ElyPond(Spec s, Vector3 c, Vector2 half) { s.Pond(c, half); }

        // A road that is also walkable ground; wide roads get a rougher rim.
        static void ElyRoad(Spec s, float halfW, params Vector3[] p)
        {
            // Roads of half-width 5 or more get rough 0.25, narrower ones 0.2. The Line and the
            // Road always share the same points.
            s.Line(halfW, halfW >= 5f ? 0.25f : 0.2f, p);
            s.Road(p);
        }

        // A short bridge centred on c, laid along the given direction.
        static void ElyFord(Spec s, Vector3 c, Vector3 across)
        {
            // This lays a 16-unit bridge when across is a unit vector, 8 units either side of c. A
            // longer across stretches it.
            s.Bridge(4f, c - across * 8f, c + across * 8f);
        }

        // The Elysian Fields: seven zones on meadow ground, cut by two rivers and a canal,
        // with roads, fords and bridges between them.
        static void ElyFields(Spec s, Vector3 camp, Vector3 A, Vector3[] z)
        {
            // When QaElyToy.On is set, the small test layout replaces the whole map, and none of
            // the Fields shapes below are drawn.
            if (QaElyToy.On) { ElyToyFields(s); return; }
            s.name = "The Elysian Fields";
            s.wild = Wild.Sky;
            s.clearLakes = true;
            // The zone keeps come first, so water cuts and ponds drawn later can never close a
            // zone's 9-unit centre.
            foreach (var c in ElyZones) s.Keep(c, 9f);
            s.Keep(ElyLandmark, 9f).Keep(ElyHill, 8f).Keep(ElyDepthsGate, 6f).Keep(ElyHaltS, 4f).Keep(ElyHaltE, 4f).Keep(ElyHaltV, 4f);
            s.Disc(ElyCamp, 20f, 0.2f).Disc(P(-124,-136), 14f, 0.15f);
            s.Disc(ElyDepthsGate, 9f, 0.2f);
            for (int i = 0; i < 7; i++)
                s.Disc(ElyZones[i], i == 6 ? 28f : i == 1 ? 32f : 30f, i == 1 || i == 4 ? 0.2f : 0.3f);
            s.Disc(P(-58,-60), 16f, 0.25f);
            s.Disc(A, 32f, 0.1f).Disc(ElyHill, 14f, 0.25f).Disc(P(-35,-25), 8f, 0.25f);

            ElyRoad(s, 6f, ElyCamp, P(-95,-98), ElyZones[0], P(-42,-36), ElyZones[3], P(-8,12), P(6,13), ElyHill, P(44,44), ElyZones[6], P(84,90));
            ElyRoad(s, 4f, P(84,90), P(100,100), A);
            ElyRoad(s, 5.5f, ElyZones[0], P(-100,-45), P(-126,-18), ElyZones[2], P(-118,40), P(-98,72), ElyZones[4], P(-34,94), P(-15,92), P(12,86), P(35,75), ElyZones[6]);
            ElyRoad(s, 5f, ElyZones[0], P(-42,-100), ElyHaltS);
            ElyRoad(s, 5f, ElyHaltE, P(100,-68), P(110,-45), ElyZones[5]);
            ElyRoad(s, 3.5f, P(100,-68), ElyHaltV);
            ElyRoad(s, 5f, ElyZones[5], P(88,10), P(72,40), ElyZones[6]);
            ElyRoad(s, 5f, ElyHill, P(60,0), ElyZones[5]);
            ElyRoad(s, 5f, ElyZones[0], P(-30,-60), P(-5,-57), P(15,-66), P(20,-80));
            ElyRoad(s, 5f, ElyZones[2], P(-80,8), P(-50,10), ElyZones[3]);
            ElyRoad(s, 5f, ElyZones[3], P(-30,50), P(-48,75), ElyZones[4]);
            ElyRoad(s, 3.5f, P(146,-15), P(155,20), P(158,60), P(158,100), P(158,122));
            ElyRoad(s, 4.5f, ElyZones[6], P(100,62), P(140,62));
            ElyRoad(s, 4f, P(-30,47), P(-15,45), P(4,44), P(22,40), P(40,36));
            ElyRoad(s, 4f, P(-36,-30), P(-12,-25), P(10,-12), ElyHill);
            ElyRoad(s, 4f, P(-104,-112), ElyDepthsGate);
            ElyRoad(s, 4f, P(118,-18), P(138,-15));
            ElyRoad(s, 4f, P(-55,126), P(-55,139));

            s.Disc(P(-157,12), 5f, 0.15f).Disc(P(-55,151), 7f, 0.15f).Disc(P(159,124), 4.5f, 0.1f);
            s.Disc(P(-18,-132), 16f, 0.2f).Disc(P(55,-97), 14f, 0.2f).Disc(ElyHaltE, 8f, 0.15f).Disc(P(88,-86), 6f, 0.15f);
            s.Line(9f, 0.2f, P(-5,-150), P(40,-150), P(80,-138), P(105,-122));
            s.Disc(P(105,-122), 16f, 0.2f).Line(5f, 0.15f, P(100,-102), P(105,-118));
            s.Disc(ElyHaltV, 7f, 0.15f).Disc(P(-21,46), 5f, 0.15f).Disc(P(-22,-26), 5f, 0.15f);

            // water
            s.Cut(2.5f, 0f, Evenwater);
            s.Cut(2.5f, 0f, Morningwater);
            s.Cut(2f, 0f, LotusCanal);
            s.Hole(ElySpring, 5f, 0.15f).Hole(P(-128,-146), 6f, 0.1f);
            s.Hole(P(-46,112), 7f, 0.12f).Hole(P(-80,90), 8f, 0.12f).Hole(P(-58,79), 6f, 0.12f).Hole(P(-78,117), 5f, 0.12f);
            ElyPond(s, P(-22,24), new Vector2(3.5f, 3f));
            ElyPond(s, P(-38,-4), new Vector2(5f, 4f));
            ElyPond(s, P(-36,12), new Vector2(3f, 3f));
            ElyPond(s, P(-15,27), new Vector2(2.5f, 3f));
            s.Cut(1.5f, 0f, P(-8,-122.3f), P(8,-116.7f));
            s.Cut(1.5f, 0f, P(34,-106.1f), P(60,-97));

            // These crypts are walls, so they close ground even inside the meadow discs. Only
            // keeps can reopen it.
            s.Crypt(P(78,-6), new Vector2(5f, 3.5f)).Crypt(P(112,-6), new Vector2(5f, 3.5f)).Crypt(P(110,-36), new Vector2(4f, 3f)).Crypt(P(74,-28), new Vector2(3.5f, 3f)).Crypt(P(96,3), new Vector2(3f, 3f));

            // crossings
            ElyFord(s, P(-150.8f,10), P(1,0));
            ElyFord(s, P(-55,139), P(0,1));
            ElyFord(s, P(138,-15), P(1,0));
            // This across vector is about unit length, so this ford is also 16 units long, laid at
            // an angle across the water.
            ElyFord(s, P(95,-95), P(0.595f,-0.804f));
            ElyFord(s, P(-15,45), P(1,0));
            ElyFord(s, P(-12,-25), P(1,0));
            s.Bridge(3.5f, P(-23,92), P(-7,92)).Bridge(3.5f, P(-10,12), P(6,12)).Bridge(3.5f, P(-13,-57), P(4,-57)).Bridge(3.5f, P(140,62), P(158,62)).Bridge(3.5f, P(26,-120), P(26,-140));
            s.Bridge(2.5f, P(-46,104), P(-46,120)).Bridge(2.5f, P(-88,90), P(-72,90));
        }

        // A small test version of the Fields: one disc of land, a river with two fords.
        static void ElyToyFields(Spec s)
        {
            s.name = "The Elysian Fields (rule toy)";
            s.wild = Wild.Sky;
            s.clearLakes = true;
            // The toy land is one disc of radius 60, so everything in the toy layout must sit
            // within 60 units of the centre.
            s.Disc(ElyToyCenter, ElyToyRadius, 0.05f);
            s.Keep(ElyToySanctuary, ElyToySanctuaryR);
            foreach (var p in ElyToyPacks) s.Keep(p, 6f);
            s.Keep(ElyToyLantern, 4f);
            // The toy river runs the full height of the disc along x = 0, so the two fords are the
            // only ways across.
            s.Cut(2f, 0f, ElyToyRiver);
            // Fords are laid east-west, across the north-south river.
            foreach (var f in ElyToyFords) ElyFord(s, f, P(1,0));
            s.Road(P(0,-40), ElyToyFords[1], P(-20,-30));
            s.Road(ElyToyFords[1], P(25,0));
            s.Road(P(25,0), ElyToyFords[0], P(-25,20));
        }

        // Lodestar Reaches: a ring of six zone isles in the void around a central fall,
        // with bridges in to the arena and small outer islands.
        static void LodeReaches(Spec s, Vector3 camp, Vector3 A, Vector3[] z)
        {
            s.name = "Lodestar Reaches";
            s.wild = Wild.Void;
            s.clearLakes = true;
            // The camp keep makes sure the spawn cell is open, so Bake's flood always has
            // somewhere to start.
            s.Keep(P(0,-128), 17f);
            s.Keep(P(0,0), 27f);
            s.Keep(P(-76,-76), 9f);
            s.Keep(P(-108,9), 9f);
            s.Keep(P(-62,88), 9f);
            s.Keep(P(28,104), 9f);
            s.Keep(P(98,46), 9f);
            s.Keep(P(98,-46), 9f);
            s.Disc(P(0,-128), 20f, 0.2f);
            s.Disc(P(40,-108), 9f, 0.2f);

            // the ring
            s.Line(6.5f, 0.3f, P(0,-128), P(-76,-76));
            s.Line(6.5f, 0.3f, P(-76,-76), P(-108,9));
            s.Line(6.5f, 0.3f, P(-108,9), P(-62,88));
            s.Line(6.5f, 0.3f, P(-62,88), P(28,104));
            s.Line(6.5f, 0.3f, P(28,104), P(98,46));
            s.Line(6.5f, 0.3f, P(98,46), P(98,-46));
            s.Line(6.5f, 0.3f, P(98,-46), P(0,-128));
            s.Disc(P(-76,-76), 30f, 0.42f);
            s.Disc(P(-108,9), 30f, 0.42f);
            s.Disc(P(-62,88), 30f, 0.42f);
            s.Disc(P(28,104), 30f, 0.35f);
            s.Disc(P(98,46), 32f, 0.2f);
            s.Disc(P(98,-46), 30f, 0.42f);

            s.Line(8f, 0.3f, P(-76,-76), P(-44,-68));
            s.Line(8f, 0.3f, P(-76,-76), P(-66,-44));
            s.Disc(P(-68,-42), 9f, 0.2f);
            s.Disc(P(-125,-76), 9f, 0.3f);
            s.Disc(P(-110.6f,-110.6f), 9f, 0.3f);
            s.Disc(P(-76,-125), 9f, 0.3f);
            s.Bridge(2.4f, P(-102,-76), P(-118,-76));
            s.Bridge(2.4f, P(-95.1f,-95.1f), P(-105,-105));
            s.Bridge(2.4f, P(-76,-102), P(-76,-118));
            s.Bridge(2.4f, P(-121.5f,-84.3f), P(-114.1f,-102.3f));
            s.Bridge(2.5f, P(-134,4), P(-146,2));

            // the fall around the arena, and the bridges in
            s.Hole(P(0,0), LodeFallOuter, 0.15f);
            // This has to be a keep and not a disc, because a disc would still be carved out by
            // the hole.
            s.Keep(P(0,0), LodeFallInner);
            s.Keep(P(0,-30), 9f);
            // The bridges into the arena are keeps, so they cross the fall ring even though it is
            // blocked ground.
            s.Bridge(4f, P(27.2f,12.7f), P(74.3f,34.7f));
            s.Bridge(4f, P(-15.9f,-25.4f), P(-42.4f,-67.8f));
            s.Keep(P(-29.1f,-46.6f), 3.8f);
            s.Bridge(3.5f, P(-23.6f,-18.5f), P(-66.2f,-51.7f));
            s.Disc(P(-66.2f,-51.7f), 7f, 0.15f);
            s.Bridge(3.5f, P(-29.9f,2.6f), P(-83.7f,7.3f));
            s.Disc(P(-83.7f,7.3f), 7f, 0.15f);
            s.Bridge(3.5f, P(-17.2f,24.6f), P(-48.2f,68.8f));
            s.Disc(P(-48.2f,68.8f), 7f, 0.15f);
            s.Bridge(3.5f, P(7.8f,29), P(21.7f,81.1f));
            s.Disc(P(21.7f,81.1f), 7f, 0.15f);
            s.Bridge(3.5f, P(29,7.8f), P(81.1f,21.7f));
            s.Disc(P(81.1f,21.7f), 7f, 0.15f);
            s.Bridge(3.5f, P(27.2f,-12.7f), P(76.1f,-35.5f));
            s.Disc(P(76.1f,-35.5f), 7f, 0.15f);

            // outer ledges
            s.Disc(P(-46.3f,-124.5f), 6f, 0.3f);
            s.Bridge(2f, P(-39.9f,-107.2f), P(-44.9f,-120.8f));
            s.Disc(P(-114.6f,-41.7f), 6f, 0.3f);
            s.Bridge(2f, P(-97.2f,-35.4f), P(-110.8f,-40.3f));
            s.Disc(P(-105.9f,60.4f), 6f, 0.3f);
            s.Bridge(2f, P(-89.8f,51.2f), P(-102.4f,58.4f));
            s.Disc(P(-21.1f,119.6f), 6f, 0.3f);
            s.Bridge(2f, P(-17.9f,101.4f), P(-20.4f,115.7f));
            s.Disc(P(78.4f,93.4f), 6f, 0.3f);
            s.Bridge(2f, P(66.5f,79.2f), P(75.8f,90.4f));
            s.Disc(P(122,0), 6f, 0.3f);
            s.Bridge(2f, P(103.5f,0), P(118,0));

            // the sling islands (see PreserveLodeSlingIslands)
            s.Disc(P(-132,-134), 6f, 0.3f);
            s.Disc(P(-150,40), 6f, 0.3f);
            s.Disc(P(-90.8f,128.9f), 6f, 0.3f);
            s.Disc(P(32,150), 6f, 0.3f);
            s.Disc(P(143,67), 6f, 0.3f);
            s.Disc(P(143,-67), 6f, 0.3f);

            // the eastern compound
            s.Cut(2.5f, 0f, P(100,37), P(136,39));
            s.Cut(2.5f, 0f, P(98,57), P(136,59));
            s.Cut(2f, 0f, P(120,37), P(120,59));
            s.Crypt(P(88,22), new Vector2(5f, 3.5f));
            s.Crypt(P(110,22), new Vector2(5f, 3.5f));
            s.Crypt(P(84,46), new Vector2(3f, 4f));
            s.Crypt(P(88,68), new Vector2(5f, 3.5f));
            s.Crypt(P(110,70), new Vector2(5f, 3f));
            s.Crypt(P(126,47), new Vector2(2.5f, 3f));
            s.Bridge(3.5f, P(111,31), P(111,43));
            s.Bridge(3.5f, P(111,52), P(111,63));
            s.Bridge(3.5f, P(115,48), P(126,48));

            // This road closes the ring by ending where it starts.
            s.Road(P(0,-128), P(-76,-76), P(-108,9), P(-62,88), P(28,104), P(98,46), P(98,-46), P(0,-128));
            s.Road(P(27.2f,12.7f), P(74.3f,34.7f), P(98,46));
            s.Road(P(49,-87), P(40,-108));
        }

        // ------------------ fixed positions ------------------

        public static readonly Vector3 MirrorCamp = P(0,-118);
        public static readonly Vector3 MirrorArena = P(0,124);
        public static readonly Vector3 MirrorCathedral = P(0,26);
        public static readonly Vector3[] MirrorZones = { P(-72,-64), P(72,-64), P(-88,10), P(88,10), P(-50,82), P(50,82) };

        public static readonly Vector3 AmberCamp = P(0,-122);
        public static readonly Vector3 AmberArena = P(0,124);
        public static readonly Vector3 AmberHeart = P(0,8);
        public static readonly Vector3[] AmberZones = { P(-62,-72), P(62,-72), P(-100,4), P(100,4), P(-58,78), P(58,78) };
        public static readonly Vector3[][] AmberRivers =
        {
            new[] { P(-9,0), P(-22,-14), P(-30,-30), P(-40,-46), P(-50,-60) },
            new[] { P(9,0), P(22,-14), P(30,-30), P(40,-46), P(50,-60) },
            new[] { P(-12,8), P(-30,11), P(-52,8), P(-70,6), P(-84,5) },
            new[] { P(12,8), P(30,11), P(52,8), P(70,6), P(84,5) },
            new[] { P(-8,18), P(-20,32), P(-30,44), P(-40,58), P(-48,68) },
            new[] { P(8,18), P(20,32), P(30,44), P(40,58), P(48,68) },
        };

        public static readonly Vector3 ElyCamp = P(-122,-120);
        public static readonly Vector3 ElySpawn = P(-122,-117);
        public static readonly Vector3 ElyWaystone = P(-122,-121.5f);
        public static readonly Vector3 ElyArena = P(115,115);
        public static readonly Vector3 ElyHill = P(30,20);
        public static readonly Vector3 ElyDepthsGate = P(-92,-142);
        public static readonly Vector3 ElySpring = P(152,152);
        public static readonly Vector3 ElyGate = P(150,150);
        public static readonly Vector3 ElyLandmark = P(-58,-60);
        public static readonly Vector3[] ElyZones = { P(-62,-70), P(20,-110), P(-118,0), P(-20,10), P(-60,100), P(95,-20), P(55,65) };
        public static readonly Vector3 ElyHaltS = P(-24,-128);
        public static readonly Vector3 ElyHaltE = P(78,-92);
        public static readonly Vector3 ElyHaltV = P(88,-52);
        public static readonly Vector3[] Evenwater = { P(150,152), P(90,153), P(20,141), P(-40,142), P(-100,130), P(-140,95), P(-152,40), P(-150,-10), P(-166,-32) };
        public static readonly Vector3[] Morningwater = { P(153,150), P(154,90), P(145,30), P(138,-15), P(120,-75), P(95,-95), P(70,-112), P(40,-128), P(12,-132), P(2,-148), P(0,-166) };
        public static readonly Vector3[] LotusCanal = { P(-15,141), P(-15,45), P(-3,30), P(-2,-8), P(-12,-25), P(-10,-40), P(5,-85) };
        public static readonly Vector3[] ElyPackSlots =
        {
            P(-62,-70), P(-74,-58), P(-50,-82), P(-80,-76), P(-46,-62), P(-64,-90),
            P(20,-110), P(4,-100), P(36,-100), P(10,-128), P(-6,-136), P(46,-114),
            P(-118,0), P(-132,6), P(-104,-12), P(-106,22), P(-132,-14), P(-98,6),
            P(-20,10), P(-26,-12), P(-10,2), P(-44,16), P(-22,34),
            P(-60,100), P(-70,84), P(-46,92), P(-64,118), P(-36,106), P(-82,104),
            P(95,-20), P(82,-12), P(110,-22), P(82,-40), P(100,-38),
            P(55,65), P(42,66), P(64,52), P(62,80), P(46,50),
            P(96,100), P(106,98),
        };
        public static readonly Vector3[] ElyNightCamps = { P(120,-16), P(-143,-3) };
        public static readonly Vector3[] ElyRareSites = { P(-80,-52), P(98,-130), P(-128,22), P(-38,3), P(-36,86), P(112,-40), P(49,72) };
        public static readonly Vector3[] ElyLanterns =
        {
            P(-105,-106), P(-90,-94), P(-98,-48), P(-44,-36), P(-34,-118), P(18,-74), P(-115,-32), P(-118,40),
            P(-64,10), P(10,14), P(-94,70), P(-22,91), P(60,0), P(104,-58), P(22,82), P(98,62),
        };
        public static readonly Vector3[] ElyBells = { P(-70,-56), P(-2,-104), P(-104,16), P(-28,34), P(-64,86), P(84,-16), P(66,76) };
        public static readonly Vector3[] ElyDocks = { P(-8,30), P(-8,20), P(-8,10), P(-8,0), P(-11,-11), P(-16,-18) };
        public static readonly Vector3[] ElySunMirrors = { P(40,56), P(66,50), P(72,72), P(42,76) };
        public static readonly Vector3[] ElyOfferingStones =
        {
            P(-74,-82), P(-48,-78), P(10,-96), P(34,-124), P(-130,14), P(-106,-14), P(-8,-2),
            P(-30,36), P(-72,96), P(-48,92), P(84,-32), P(104,-28), P(48,54), P(64,80),
        };
        public static readonly Vector3[] ElySunlilies =
        {
            P(-78,-64), P(-66,-86), P(-50,-66), P(-60,-44), P(-84,-76), P(-6,-110),
            P(30,-92), P(44,-110), P(-30,0), P(-14,30), P(-40,18), P(-24,-12),
        };
        public static readonly Vector3[] ElyEpitaphs =
        {
            P(-45,-53), P(-79.7f,-52.3f), P(-79,-87), P(-44.3f,-87.7f),
            P(30.1f,-88.2f), P(-4.1f,-98.9f), P(4.3f,-134), P(40.8f,-120.1f),
            P(-115.9f,23.9f), P(-141.9f,2.1f), P(-120.1f,-23.9f), P(-94.1f,-2.1f),
            P(-29.9f,31.7f), P(-43.2f,3.8f), P(-13.8f,-13.2f), P(3.2f,16.2f),
            P(-72.3f,119.7f), P(-78.3f,89.5f), P(-46.2f,80.3f), P(-38.3f,113.8f),
            P(75.3f,-6.2f), P(75.9f,-34.4f), P(114.7f,-33.8f), P(108.8f,-0.3f),
            P(31.8f,71.2f), P(48.8f,41.8f), P(78.2f,58.8f), P(61.2f,88.2f),
        };
        public static readonly Vector3[] ElyEmberAltars = { P(-134,-10), P(-74,104) };
        public static readonly Vector3[] ElyLedgeCaches = { P(-157,12), P(-55,151), P(159,124), P(110,-118) };
        public static readonly Vector3[] ElyBurrows = { P(-80,-84), P(-44,-84), P(-76,-52) };
        public static readonly Vector3[] ElyBurrowkits = { P(-48,-70), P(-58,-84), P(-74,-66), P(-66,-52), P(-42,-54), P(-80,-64) };
        public static readonly Vector3[] ElyCogHubs = { P(-130,8), P(-104,-10), P(-104,22) };
        public static readonly Vector3 ElyHilt = P(-112,8);
        public static readonly Vector3 ElyDoor = P(105,-5);
        public static readonly Vector3 ElyDoorRing = P(105,-9);
        public static readonly Vector3 ElyLedger = P(30,24);
        public static readonly Vector3 ElyAltarOfVows = P(48,80);
        public static readonly Vector3 ElyPagoda = P(-36,30);
        public static readonly Vector3 ElySoundingLattice = P(-70,112);
        public static readonly Vector3 ElyCourtyard = P(82,-42);
        public static readonly Vector3 ElyGateArch = P(93,93);
        public static readonly Vector3 ElyGrazingHill = P(-35,-25);
        public static readonly Vector3 ElyGatesFoot = P(159,124);
        public static readonly Vector3 ElyEvenfall = P(-163,-30);
        public static readonly Vector3 ElyMirrorfall = P(0,-163);
        public static readonly Vector3 ElyInn = P(-122,-130);
        public static readonly Vector3 ElyVesperPond = P(-128,-146);
        public static readonly Vector3 ElyMemorialWall = P(-116,-128);
        public static readonly Vector3 ElyOrrin = P(-114,-118);
        public static readonly Vector3 ElyStash = P(-130,-118);
        public static readonly Vector3 ElyVesperBell = P(-130,-126);
        public static readonly Vector3[] ElyHalts = { P(-24,-128), P(78,-92), P(88,-52) };
        /// <summary>
        /// ElyFordCentres and ElyFordAcross repeat the ElyFord calls in ElyFields, in the same
        /// order. Change one and the others must change too.
        /// </summary>
        public static readonly Vector3[] ElyFordCentres = { P(-150.8f,10), P(-55,139), P(138,-15), P(95,-95), P(-15,45), P(-12,-25) };
        /// <summary>
        /// Each entry is the across direction for the ford at the same index in ElyFordCentres.
        /// </summary>
        public static readonly Vector3[] ElyFordAcross = { P(1,0), P(0,1), P(1,0), P(0.595f,-0.804f), P(1,0), P(1,0) };
        /// <summary>
        /// These are endpoint pairs, two entries per bridge, copying the 3.5-wide Bridge calls in
        /// ElyFields.
        /// </summary>
        public static readonly Vector3[] ElyBridges = { P(-23,92), P(-7,92), P(-10,12), P(6,12), P(-13,-57), P(4,-57), P(140,62), P(158,62), P(26,-120), P(26,-140) };
        /// <summary>
        /// These are endpoint pairs for the 2.5-wide bridges in ElyFields.
        /// </summary>
        public static readonly Vector3[] ElyPanelBridges = { P(-46,104), P(-46,120), P(-88,90), P(-72,90) };
        // x, z and radius of each hole
        public static readonly Vector3[] ElySkyHoles = { new Vector3(-46f, 112f, 7f), new Vector3(-80f, 90f, 8f), new Vector3(-58f, 79f, 6f), new Vector3(-78f, 117f, 5f) };
        // x, z and half extents of each pond
        public static readonly Vector4[] ElyPonds = { new Vector4(-22f, 24f, 3.5f, 3f), new Vector4(-38f, -4f, 5f, 4f), new Vector4(-36f, 12f, 3f, 3f), new Vector4(-15f, 27f, 2.5f, 3f) };
        public static readonly Vector3[] ElyGnomonRoute =
        {
            P(-117,33), P(-113,17), P(-105,13), P(-97,15), P(-93,11), P(-91,9), P(-47,9),
            P(-35,7), P(-29,13), P(-29,33), P(-27,35), P(-35,57), P(-49,75),
        };
        public static readonly Vector3[] ElyTallyWest =
        {
            P(-83,-55), P(-117,-27), P(-109,1), P(-103,15), P(-95,13), P(-91,9), P(-47,9), P(-35,7), P(-29,13),
            P(-29,33), P(-27,35), P(-35,57), P(-55,91), P(-51,99), P(-43,101), P(-35,97), P(13,87), P(41,75),
        };
        public static readonly Vector3[] ElyTallyEast =
        {
            P(-49,-95), P(-31,-113), P(-29,-117), P(-21,-125), P(-1,-127), P(5,-123), P(7,-121), P(19,-121), P(35,-141), P(55,-147),
            P(103,-123), P(99,-101), P(89,-85), P(103,-55), P(107,-31), P(85,15), P(69,43), P(59,45), P(55,53), P(59,55),
        };
        public static readonly Vector3[] ElyRoamerHomes = { P(-70,9), P(-29,25), P(55,-147) };
        public static readonly Vector3[] ElyNightLoop =
        {
            P(-35,-25), P(-58,-40), P(-94,-44), P(-96,-92), P(-62,-108), P(-42,-100), P(-14,-84), P(12,-72),
            P(56,-74), P(80,-80), P(100,-68), P(124,-52), P(126,-4), P(122,30), P(96,40), P(74,30),
            P(62,2), P(30,2), P(12,40), P(-6,58), P(-42,52), P(-60,22), P(-56,-6), P(-35,-25),
        };
        public static readonly Vector3[] ElyDayPath = { P(-35,-25), P(-58,-40), P(-94,-44), P(-96,-92), P(-62,-108), P(-42,-100), P(-30,-56), P(-35,-25) };

        /// <summary>
        /// The toy points must lie inside the toy disc of radius 60 around this centre.
        /// </summary>
        public static readonly Vector3 ElyToyCenter = P(0,0);
        public static readonly Vector3 ElyToySanctuary = P(0,-52);
        public static readonly Vector3 ElyToyLantern = P(20,-25);
        public static readonly Vector3 ElyToySpawn = P(0,-47);
        public static readonly Vector3 ElyToyWaystone = P(0,-56);
        public static readonly Vector3 ElyToyArena = P(28,30);
        public static readonly Vector3[] ElyToyPacks = { P(-25,20), P(25,0), P(-20,-30) };
        public static readonly Vector3[] ElyToyRiver = { P(0,60), P(0,-60) };
        /// <summary>
        /// The ford centres sit on the toy river at x = 0, one north and one south of the middle.
        /// </summary>
        public static readonly Vector3[] ElyToyFords = { P(0,25), P(0,-25) };

        public static readonly Vector3 LodeCamp = P(0,-128);
        public static readonly Vector3 LodeArena = P(0,0);
        public static readonly Vector3 LodeSpawn = P(0,-125);
        public static readonly Vector3 LodeWaystone = P(0,-129.5f);
        public static readonly Vector3 LodeLandmark = P(0,-30);
        public static readonly Vector3 LodeDepthsGate = P(40,-108);
        /// <summary>
        /// These match the ring isles and keeps drawn in LodeReaches.
        /// </summary>
        public static readonly Vector3[] LodeZones = { P(-76,-76), P(-108,9), P(-62,88), P(28,104), P(98,46), P(98,-46) };
    }
}
