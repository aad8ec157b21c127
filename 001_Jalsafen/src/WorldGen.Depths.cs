/*
 * Generates a dungeon from a per-map seed. A recursive split carves rooms into a boolean floor
 * grid, and corridors link them. The grid then becomes batched floor meshes, combined wall chunks
 * with colliders, braziers, chests, an entry portal and a gate on the surface map. The floor grid,
 * room lists and landmark table are static state shared by these methods, so Split and Corridor
 * must run before PrepareDungeonLandmarks25, which must run before the wall loop reads its table.
 * OpenWardenExit adds the completion portal in the boss room once per build.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>Procedural dungeons.</summary>
    public static partial class WorldGen
    {
        // BuildDungeon — sub-dividing rectangle carve. Each leaf of the split tree becomes a room (at most
        // 12 cells a side); L-shaped corridors tie the rooms together, then floor, walls, corner braziers,
        // chests in about half the non-boss rooms, a portal at the start room and a surface gate are placed.
        // Rebuilt unconditionally on every call.
        static void BuildDungeon(MapId map)
        {
            // Resetting WardenSlain here lets OpenWardenExit open a fresh completion portal after
            // each rebuild.
            DungeonRooms.Clear(); drects.Clear(); WardenSlain = false;
            // The seed depends only on the map, so the same map always carves the same rooms,
            // corridors and chest choices. The gate search further down draws from
            // UnityEngine.Random instead, so it does not consume this stream.
            var rng = new System.Random(4242 + (int)map * 97);
            dfloor = new bool[DN, DN];
            Split(new RectInt(1, 1, 44, 44), 0, rng);
            // Split can discard leaves whose room would be under 4 cells, so the room count
            // varies. With fewer than 3 rooms the method stops here, leaving DungeonRooms empty
            // and building no geometry, zone or gate.
            if (drects.Count < 3)
            {
                return;
            }
            // Rooms are chained in the order Split appended them, which is depth-first with the
            // lower half of each split first.
            for (int i = 1; i < drects.Count; i++)
            {
                Corridor(Center(drects[i - 1]), Center(drects[i]), rng);
            }
            // Rooms beyond four get one extra corridor from the first room to the middle one,
            // which closes a loop. For example, with 6 rooms it links room 0 to room 3.
            if (drects.Count > 4)
            {
                Corridor(Center(drects[0]), Center(drects[drects.Count / 2]), rng);
            }
            foreach (var rr in drects)
            {
                // DungeonRooms is filled in the same order as drects, so index i refers to the
                // same room in both lists. The brazier, chest and landmark loops rely on that.
                DungeonRooms.Add(CellPos(Mathf.RoundToInt(rr.center.x), Mathf.RoundToInt(rr.center.y)));
            }
            DungeonStart = DungeonRooms[0];
            // The boss room is the room farthest from the start by squared distance. The strict
            // comparison keeps the earlier room on ties, and index 1 is kept if no room lies
            // farther than zero.
            int bm = 1; float bd = 0f;
            for (int i = 1; i < DungeonRooms.Count; i++)
            {
                Vector3 d = DungeonRooms[i] - DungeonStart; float m2 = d.sqrMagnitude;
                if (m2 > bd)
                {
                    bd = m2;
                    bm = i;
                }
            }
            DungeonBossRoom = DungeonRooms[bm];
            // This must follow the start and boss assignments because the landmark pass reads
            // both.
            PrepareDungeonLandmarks25();
            int maxParentLvl = 1;
            // Only levelled zones (minLvl differs from maxLvl) count. For example, zones topping
            // out at 8 and 12 give DepthsLevel 13. With no such zone the level is 2.
            foreach (var z in World.Zones) if (z.minLvl != z.maxLvl) maxParentLvl = Mathf.Max(maxParentLvl, z.maxLvl);
            DepthsLevel = maxParentLvl + 1;
            // For example, a map name of "The Hollow" gives "Hollow Depths".
            DepthsName = World.MapName.Replace("The ", "") + " Depths";
            var depthsCenter = DungeonOrigin + new Vector3(46f, 0f, 46f);
            // This zone is appended last, and the annex branch below overwrites it by assuming it
            // is still the last entry.
            World.Zones.Add(new Zone(DepthsName, depthsCenter, 69f, DepthsLevel, DepthsLevel + 2, Regions.Meta(map).color));

            var theme = DungeonLook24(map);
            var wallMat = DungeonMasonry24(map, false);
            var gateMat = DungeonMasonry24(map, true);
            ExpandDepthsAnnex(map);
            // W and H are read after ExpandDepthsAnnex, so they reflect the grid as it stands
            // after that step.
            int W = dfloor.GetLength(0), H = dfloor.GetLength(1);
            if (HasDepthsAnnex)
            {
                // Cells are 2 m wide, so red is the centre of the grid in world units and its
                // length is the half-diagonal. For a 48×48 grid, red is (48,0,48) and the radius
                // is about 67.9.
                var red = new Vector3(W * 2f * 0.5f, 0f, H * 2f * 0.5f);
                World.Zones[World.Zones.Count - 1] = new Zone(DepthsName, DungeonOrigin + red, red.magnitude,
                    DepthsLevel, DepthsLevel + 2, Regions.Meta(map).color);
            }

            // Under-floor plinth so gaps read as opaque rock, not sky.
            var under = new MeshBuilder();
            // The plinth overhangs the grid by 30 m on every side, 0.4 m below the floor.
            float uw = W * 2f + 30f, uh = H * 2f + 30f;
            under.Quad(new Vector3(-30f, -0.4f, -30f), new Vector3(-30f, -0.4f, uh), new Vector3(uw, -0.4f, uh),
                new Vector3(uw, -0.4f, -30f));
            Art.MeshObject("depthsUnder", under.Build("depthsUnder"), Art.UnlitMat("white", theme.under), Root, DungeonOrigin);

            var floorBatches = new Dictionary<int, MeshBuilder>();
            var wallEntries = new Dictionary<int, List<CombineInstance>>();
            var wallStyle = DungeonWallStyle(map, theme.crown);
            for (int x = 0; x < W; x++) for (int z = 0; z < H; z++)
            {
                var c = CellPos(x, z) - DungeonOrigin;
                // Floor quads are batched in 8×8-cell tiles and wall modules in 4×4-cell tiles.
                // The key packs both tile indices, so x=17, z=9 gives floor key 2*100+1 = 201.
                // Keys stay distinct while z/8 is below 100.
                int floorTier = x / 8 * 100 + z / 8;
                int ceiloTier = x / 4 * 100 + z / 4;
                // Floor on carved (or annex-covered) cells; wall modules on uncarved cells that touch the carve.
                bool carved = dfloor[x, z];
                bool covered = carved || IsDepthsAnnexCover(x, z);
                if (covered)
                {
                    if (!floorBatches.TryGetValue(floorTier, out var fm))
                    {
                        floorBatches[floorTier] = fm = new MeshBuilder().Tex(32);
                    }
                    // Each quad spans ±1 m around the cell centre, which covers the 2 m cell. It
                    // sits 0.02 m up, above the plinth.
                    fm.Quad(c + new Vector3(-1f, 0.02f, -1f), c + new Vector3(-1f, 0.02f, 1f),
                        c + new Vector3(1f, 0.02f, 1f), c + new Vector3(1f, 0.02f, -1f));
                }
                if (!carved)
                {
                    // The check covers all eight neighbours, so an uncarved cell touching floor
                    // only diagonally still gets a wall. Cells with no carved neighbour are
                    // skipped entirely.
                    bool adjacent = false;
                    for (int dx = -1; dx <= 1 && !adjacent; dx++)
                    {
                        for (int dz = -1; dz <= 1 && !adjacent; dz++)
                        {
                            int nx = x + dx, nz = z + dz;
                            if (nx >= 0 && nz >= 0 && nx < W && nz < H && dfloor[nx, nz]) adjacent = true;
                        }
                    }
                    if (!adjacent) continue;
                    // These flags test only the four orthogonal neighbours. A diagonal-only wall
                    // cell has all four false and falls through to yaw 270.
                    bool N = z + 1 < H && dfloor[x, z + 1], S = z > 0 && dfloor[x, z - 1],
                         E = x + 1 < W && dfloor[x + 1, z], Wn = x > 0 && dfloor[x - 1, z];
                    bool corner = (N || S) && (E || Wn);
                    int unit = N || S ? x : z;
                    // Corners are always irregular. Straight runs turn irregular every fourth
                    // cell, counted along the run and offset by the map id. For example, on map 0
                    // a wall facing north at x=8 is irregular.
                    bool irregular = corner || (unit + (int)map) % 4 == 0;
                    // The module is authored 2.9 tall and scaled to goal, so an irregular cell at
                    // 2.86 scales by about 0.986 in y.
                    float goal = 2.62f + (irregular ? 0.24f : 0f);
                    // The first carved side in the order N, E, S, W decides which way the module
                    // faces.
                    float yaw = N ? 0f : E ? 90f : S ? 180f : 270f;
                    if (!wallEntries.TryGetValue(ceiloTier, out var wallEntry))
                    {
                        wallEntries[ceiloTier] = wallEntry = new List<CombineInstance>();
                    }
                    wallEntry.Add(new CombineInstance { mesh = DungeonWallModule(wallStyle, irregular),
                        transform = Matrix4x4.TRS(c, Quaternion.Euler(0f, yaw, 0f),
                            new Vector3(1f, goal / 2.9f, 1f)) });
                    bool landmarkAccent = AddDungeonLandmark25(wallEntry, map, c, goal, x, z);
                    // A landmark relief takes the place of the crown on its cell, so a cell never
                    // gets both.
                    if (!landmarkAccent) AddDungeonCrown24(wallEntry, map, c, goal, x, z);
                    // Every wall cell gets a 2×2 m collision box at its world position.
                    World.AddBox(CellPos(x, z), new Vector2(2f, 2f));
                }
            }
            foreach (var tier in floorBatches)
            {
                Art.MeshObject($"depthsFloor{tier.Key}", tier.Value.Build($"depthsFloor{tier.Key}"),
                    wallMat, Root, DungeonOrigin).isStatic = true;
            }
            foreach (var ceiloTier in wallEntries)
            {
                var mesh = new Mesh { name = $"depthsWalls{ceiloTier.Key}" };
                int totalVertices = 0;
                foreach (var e in ceiloTier.Value) totalVertices += e.mesh.vertexCount;
                // 16-bit indices cap a mesh at 65535 vertices, so large chunks switch to 32-bit
                // indices before combining.
                if (totalVertices > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                // The call merges sub-meshes and applies each entry's TRS matrix, baking the
                // per-cell placement into one mesh.
                mesh.CombineMeshes(ceiloTier.Value.ToArray(), true, true);
                PlaceDungeonWallChunk(mesh, gateMat);
            }
            BuildDungeonInlays24(map);

            // Each room gets a brazier in two opposite corners; the boss room's burn in the map colour.
            for (int i = 0; i < DungeonRooms.Count; i++)
            {
                // The boss room is identified by comparing positions.
                bool boss = DungeonRooms[i] == DungeonBossRoom;
                var rr = drects[i];
                // Both corners lie inside the room, because xMax and yMax are exclusive bounds.
                Vector2Int[] idxs = {
                    new Vector2Int(rr.xMin, rr.yMin),
                    new Vector2Int(rr.xMax - 1, rr.yMax - 1),
                };
                foreach (var ci in idxs)
                {
                    var bp = CellPos(ci.x, ci.y);
                    var mb = new MeshBuilder().Tex(32);
                    mb.Prism(Vector3.zero, 0.30f, 0.22f, 1.1f, 6, 0f);
                    mb.Prism(new Vector3(0f, 1.1f, 0f), 0.45f, 0.35f, 0.25f, 8, 0f);
                    Build(mb, new[] { Art.Mat("metal", Art.Hex("3a3a44"), null, 0.05f) }, bp, 0f, "depthsBrazier");
                    World.AddCircle(bp, 0.4f);
                    var fg = new GameObject("fire"); fg.transform.SetParent(DynRoot, false);
                    fg.transform.position = bp + Vector3.up * 1.4f;
                    // Boss braziers use emitter kind 2, all other braziers kind 1.
                    var em = fg.AddComponent<AmbientEmitter>(); em.kind = boss ? 2 : 1; em.radius = 0.2f; em.rate = 10f;
                    em.color = Regions.Meta(map).color;
                    var light = AddLight(bp + Vector3.up * 1.8f, boss ? Regions.Meta(map).color : theme.light, 9f, DynRoot);
                    light.intensity = 1.6f;
                }
            }

            // Starting at 1 means the start room never gets a chest. The rng continues after the
            // Split and Corridor draws, so the chest picks are fixed per map.
            for (int i = 1; i < DungeonRooms.Count; i++)
            {
                if (DungeonRooms[i] == DungeonBossRoom) continue;
                if (rng.NextDouble() > 0.5) continue; // ~half the non-boss rooms hide chests
                var rr = drects[i];
                // The chest sits one cell in from the room's xMin/yMax corner. Atan2(x, z) turns
                // the offset to the room centre into a yaw measured from +z, so the chest faces
                // into the room.
                var cp = CellPos(rr.xMin + 1, rr.yMax - 2);
                var inward = DungeonRooms[i] - cp;
                float yaw = Mathf.Atan2(inward.x, inward.z) * Mathf.Rad2Deg;
                DepthsChest.Spawn(cp, yaw, Regions.Meta(map).color, DepthsLevel + 1, DynRoot);
            }

            BuildDepthsAnnexDetails(map);

            // ── Exits ──
            DungeonPortal(DungeonStart + new Vector3(0f, 0f, 0f), Art.Hex("8ff3ff"));

            // Surface gate into the depths: a fixed spot on Elysium, otherwise a random open
            // spot inside one of the levelled zones.
            var gatePos = Vector3.zero; bool gated = map == MapId.Elysium && !QaElyToy.On;
            if (gated)
            {
                gatePos = MapLayout.ElyDepthsGate;
            }
            for (int ai = 0; ai < 60 && !gated; ai++)
            {
                // Candidate zones: every levelled zone other than the depths' own ring.
                var wardenGates = World.Zones.FindAll(z => z.minLvl != z.maxLvl && z.name != DepthsName);
                if (wardenGates.Count == 0) break;
                // With n candidate zones this cycles through indices 1..n-1 and skips index 0. For
                // example, n=3 alternates 1, 2, 1, 2. When n=1, the clamp lands on 0.
                var parent = wardenGates[Mathf.Min(wardenGates.Count - 1,
                    1 + ai % Mathf.Max(1, wardenGates.Count - 1))];
                // The sample falls within half the zone radius of its centre.
                Vector2 a = UnityEngine.Random.insideUnitCircle *
                    parent.radius * 0.5f;
                var tryPos = parent.center + new Vector3(a.x, 0f, a.y);
                // A spot is rejected if it is blocked within 3 m, lies in a safe zone, sits on
                // tile type 4, or lacks 4.5 m of open space around it.
                if (World.Blocked(tryPos, 3f) || World.InSafeZone(tryPos) || TileAt(tryPos) == 4 ||
                    !OpenAround(tryPos, 4.5f)) continue;
                gatePos = tryPos; break;
            }
            // Fallback: scan the map on a 4 m grid for the first open spot.
            if (gatePos == Vector3.zero)
            {
                // The break only leaves the inner loop. The outer loop's gatePos test then ends
                // the scan.
                for (float x = -World.Half + 8f; x < World.Half - 8f && gatePos == Vector3.zero; x += 4f)
                for (float z = -World.Half + 8f; z < World.Half - 8f; z += 4f)
                {
                    Vector3 try2 = new Vector3(x, 0f, z);
                    if (World.InSafeZone(try2) || World.Blocked(try2, 3f) ||
                        TileAt(try2) == 4 || !OpenAround(try2, 4.5f)) continue;
                    gatePos = try2; break;
                }
            }
            // If no spot passes, the map gets no surface gate.
            if (gatePos != Vector3.zero)
            {
                BuildDungeonGate(gatePos, map);
            }
        }

        /// <summary>Re-centres a combined wall mesh on its footprint, places it as a static owned
        /// object and registers it for occlusion.</summary>
        static void PlaceDungeonWallChunk(Mesh mesh, Material material)
        {
            // The bounds are captured before the vertices shift, so b still gives the chunk's
            // footprint in dungeon-local space. Subtracting the anchor moves the object's pivot to
            // the footprint centre, which Occlusion uses as the chunk's position.
            mesh.RecalculateBounds();
            var b = mesh.bounds;
            var chunkAnchor = new Vector3(b.center.x, 0f, b.center.z); // anchor stays at ground level
            var verts = mesh.vertices;
            for (int i = 0; i < verts.Length; i++) verts[i] -= chunkAnchor;
            mesh.vertices = verts;
            mesh.RecalculateBounds();
            var dungeon = Art.MeshObject(mesh.name, mesh, material, Root, DungeonOrigin + chunkAnchor, true);
            dungeon.isStatic = true; Art.Owns(dungeon);
            // The radius is the horizontal half-diagonal of the chunk. Extents of 4×4 give about
            // 5.66, and 0.2 of margin is added when registering.
            float radius = new Vector2(b.extents.x, b.extents.z).magnitude;
            Occlusion.Register(dungeon, b.max.y + 0.1f, radius + 0.2f);
        }

        /// <summary>
        /// This is an integer midpoint: xMin 3 with width 7 gives 6.
        /// </summary>
        static Vector2Int Center(RectInt r) =>
            new Vector2Int(r.xMin + r.width / 2, r.yMin + r.height / 2);

        // Recursive split — see BuildDungeon for the room-size guarantee.
        static void Split(RectInt r, int depth, System.Random rng)
        {
            // A side must be at least 18 cells to split, so each half keeps room for a 5-cell room
            // plus margins.
            bool canH = r.width >= 18;
            bool canV = r.height >= 18;
            // Recursion stops at depth 4, which allows at most 16 leaves.
            if (depth >= 4 || (!canH && !canV))
            {
                // Next's upper bound is exclusive. The clamp keeps sizes between 5 and 12, and the
                // next lines enforce a one-cell margin on each side. A leaf narrower than 6 cells
                // yields a room under 4, which is dropped.
                int w = Mathf.Clamp(rng.Next(6, Mathf.Max(7, r.width - 2)), 5, 12);
                int h = Mathf.Clamp(rng.Next(6, Mathf.Max(7, r.height - 2)), 5, 12);
                w = Mathf.Min(w, r.width - 2);
                h = Mathf.Min(h, r.height - 2);
                if (w < 4 || h < 4) return;
                // The offset range keeps at least one uncarved cell on both sides. For example,
                // width 22 with w 12 gives an offset of 0..8, so the room ends by r.xMax-1 at
                // most.
                int x = r.xMin + 1 + rng.Next(0, Mathf.Max(1, r.width - w - 1));
                int y = r.yMin + 1 + rng.Next(0, Mathf.Max(1, r.height - h - 1));
                var rect = new RectInt(x, y, w, h);
                for (int cx = rect.xMin; cx < rect.xMax; cx++)
                for (int cy = rect.yMin; cy < rect.yMax; cy++) dfloor[cx, cy] = true;
                drects.Add(rect);
                return;
            }
            // The longer side is split, with width winning ties, unless only one direction is
            // allowed.
            bool splitH = canH && (!canV || r.width >= r.height);
            if (splitH)
            {
                // The cut falls between 40% and 60% along the side. For example, width 44 from
                // xMin 1 at the midpoint gives c = 23 and halves of 22 each.
                int c = r.xMin + (int)(r.width * (0.4f + (float)rng.NextDouble() * 0.2f));
                Split(new RectInt(r.xMin, r.yMin, c - r.xMin, r.height), depth + 1, rng);
                Split(new RectInt(c, r.yMin, r.xMax - c, r.height), depth + 1, rng);
            }
            else
            {
                int c = r.yMin + (int)(r.height * (0.4f + (float)rng.NextDouble() * 0.2f));
                Split(new RectInt(r.xMin, r.yMin, r.width, c - r.yMin), depth + 1, rng);
                Split(new RectInt(r.xMin, c, r.width, r.yMax - c), depth + 1, rng);
            }
        }

        // L-shaped corridor between two room centres with a randomly chosen elbow, two cells wide
        // for combat turning space.
        static void Corridor(Vector2Int a, Vector2Int b, System.Random rng)
        {
            // Either elbow makes both legs axis-aligned, so each CarveLine call moves along a
            // single axis.
            Vector2Int elbow = rng.NextDouble() < 0.5
                ? new Vector2Int(b.x, a.y)
                : new Vector2Int(a.x, b.y);
            CarveLine(a, elbow); CarveLine(elbow, b);
        }
        static void CarveLine(Vector2Int a, Vector2Int b)
        {
            int x = a.x, z = a.y;
            while (true)
            {
                // Each step stamps a 2×2 block toward +x/+z, so corridors are two cells wide. The
                // clamp keeps the outer ring of the grid uncarved.
                for (int dx = 0; dx < 2; dx++) for (int dz = 0; dz < 2; dz++) // 2-wide: skirmish turning space
                {
                    int cx = Mathf.Clamp(x + dx, 1, DN - 2), cz = Mathf.Clamp(z + dz, 1, DN - 2);
                    dfloor[cx, cz] = true;
                }
                if (x == b.x && z == b.y) break;
                // The walk is inclusive of both ends and finishes x before z, so it also
                // terminates on a diagonal input.
                if (x != b.x) x += b.x > x ? 1 : -1; else z += b.y > z ? 1 : -1;
            }
        }

        /// <summary>
        /// The completion flag is only forwarded to the frame builder. The ring, its 0.55 alpha
        /// fill and the point light are the same for both portal kinds.
        /// </summary>
        static void DungeonPortal(Vector3 at, Color c, bool completion = false)
        {
            BuildDungeonPortalFrame24(at, c, completion);
            var pm = Art.NewFadeMat("white", new Color(c.r, c.g, c.b, 0.55f), true);
            var go = Art.MeshObject("depthsPortal", AuraFx.RingMesh(14, 1.4f, 0.1f),
                pm, DynRoot, at + Vector3.up * 0.05f);
            var light = go.AddComponent<Light>(); light.type = LightType.Point; light.color = c;
            light.range = 6f; light.intensity = 1.6f;
            // Portal ring is animated by the spectacle pass.
            spectacles.Add(new Spectacle { t = go.transform, kind = SpectacleMotion.PortalRing, basePos = go.transform.position });
        }

        // Surface gate: twin pillars, lintel and a dark doorway, plus a return landing point,
        // a light, drifting motes and a map marker.
        static void BuildDungeonGate(Vector3 p, MapId map)
        {
            // DungeonGate records the surface position of the entrance.
            DungeonGate = p;
            var meta = Regions.Meta(map);
            var theme = DungeonLook24(map);
            var wallMat = Art.Mat(theme.wallTex, theme.wall);
            var mb = new MeshBuilder().Tex(32);
            // Sub-mesh 0 carries the stone parts and uses wallMat.
            mb.Sub(0);
            var column = AuthoredMesh("env_dungeon_column", new Vector3(0.77f, 1.2075472f, 0.77f));
            // If the authored column mesh is missing, two box pillars are built into the stone
            // sub-mesh at the same ±1.6 m offsets.
            if (column)
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    var pillar = Place(column, new[] { wallMat }, p + new Vector3(side * 1.6f, 0f, 0f), 0f, 1f, true);
                    Occlusion.Register(pillar, 3.4f, 0.5f);
                }
            }
            else
            {
                mb.Box(new Vector3(-1.6f, 1.6f, 0f), new Vector3(0.8f, 3.2f, 0.8f));
                mb.Box(new Vector3(1.6f, 1.6f, 0f), new Vector3(0.8f, 3.2f, 0.8f));
            }
            mb.Box(new Vector3(0f, 3.5f, 0f), new Vector3(4.2f, 0.7f, 0.9f));
            mb.Box(new Vector3(-2.3f, 0.6f, 0.6f), new Vector3(0.7f, 1.2f, 0.7f));
            mb.Box(new Vector3(2.3f, 0.6f, -0.4f), new Vector3(0.6f, 0.9f, 0.6f));
            // Sub-mesh 1 is the thin doorway panel, drawn with the near-black material.
            mb.Sub(1);
            mb.Box(new Vector3(0f, 1.55f, 0f), new Vector3(2.4f, 3.1f, 0.12f));
            AppendDungeonGateTrim24(mb, map);
            Occlusion.Register(Build(mb, new[] {
                wallMat, Art.Mat("white", new Color(0.035f, 0.028f, 0.055f),
                    meta.color * 0.08f, 0.05f), Art.Mat("metal", theme.trim, meta.color * 0.12f, 0.05f)
            }, p, 0f, "depthsGate"), 4.1f, 2.6f);
            // The pillar colliders are added whichever way the pillars were built.
            World.AddBox(p + new Vector3(-1.6f, 0f, 0f), new Vector2(0.8f, 0.8f));
            World.AddBox(p + new Vector3(1.6f, 0f, 0f), new Vector2(0.8f, 0.8f));
            // Return landing behind the gate; if it ends up too close, try two rings of
            // candidates around the gate instead.
            DungeonReturn24 = World.BodyLanding24(p + new Vector3(0f, 0f, -3.6f), p, ShaftAlpha);
            // A landing within 3.21 m of the gate triggers the fallback. It tries 16 angles, 22.5°
            // apart starting straight behind (-z), on a 3.6 m ring and then a 4.2 m ring. If no
            // candidate is clear, the first landing is kept.
            if ((DungeonReturn24 - p).sqrMagnitude < 3.21f * 3.21f)
            {
                for (int i = 0; i < 32; i++)
                {
                    float angle = -Mathf.PI * 0.5f + (i % 16) * Mathf.PI / 8f;
                    float ring = i < 16 ? 3.6f : 4.2f;
                    Vector3 cand = p + new Vector3(Mathf.Cos(angle) * ring, 0f, Mathf.Sin(angle) * ring);
                    if (!World.BodyClear24(cand, ShaftAlpha)) continue;
                    DungeonReturn24 = cand;
                    break;
                }
            }
            var gl = AddLight(p + new Vector3(0f, 2f, 1.5f), meta.color, 8f, DynRoot);
            gl.intensity = 1.4f;
            var gm = new GameObject("gateMotes"); gm.transform.SetParent(DynRoot, false);
            gm.transform.position = p + Vector3.up * 1.5f;
            var ge = gm.AddComponent<AmbientEmitter>(); ge.kind = 2; ge.radius = 1.3f; ge.rate = 6f;
            ge.color = meta.color;
            DungeonPortalPresence24.Create(p, DynRoot, meta.color, ge);
            mapMarks.Add(new Vector4(p.x, p.z, 2f, 7f));
        }

        // Opens the completion portal in the boss room once the warden falls.
        public static void OpenWardenExit()
        {
            // The flag makes the call idempotent: only the first call per build adds a portal.
            if (WardenSlain) return;
            WardenSlain = true;
            DungeonPortal(DungeonBossRoom, Art.Hex("ffe08a"), true);
        }

        static void PrepareDungeonLandmarks25()
        {
            dungeonLandmarks25.Clear();
            for (int r = 0; r < drects.Count; r++)
            {
                RectInt rect = drects[r];
                bool boss = DungeonRooms[r] == DungeonBossRoom;
                // Try the edge facing away from the start first, then walk outward from each
                // edge's midpoint to the first free uncarved cell just outside the room.
                int order = ((DungeonRooms[r] - DungeonStart).x >= 0 ? 1 : 3);
                bool placed = false;
                for (int turn = 0; turn < 4 && !placed; turn++)
                {
                    int edge = (order + turn) % 4;
                    int span = edge % 2 == 0 ? rect.width : rect.height;
                    for (int i = 0; i < span && !placed; i++)
                    {
                        // Cells along the edge are tried from the midpoint outward in the order
                        // mid, mid-1, mid+1, mid-2, and so on.
                        int offset = i % 2 == 0 ? 1 : -1;
                        int cell = (i + 1) / 2;
                        int outX = edge == 3 ? rect.xMin - 1 : (edge == 1 ? rect.xMax :
                            rect.xMin + rect.width / 2 + offset * cell);
                        int outZ = edge == 2 ? rect.yMax : (edge == 0 ? rect.yMin - 1 :
                            rect.yMin + rect.height / 2 + offset * cell);
                        // A candidate is skipped if it is on or past the grid border, already
                        // carved (for example by a corridor), claimed by another room, or outside
                        // the room's span. If every cell fails, the room gets no landmark.
                        if (outX <= 0 || outZ <= 0 || outX >= DN - 1 || outZ >= DN - 1 ||
                            dfloor[outX, outZ] || dungeonLandmarks25.ContainsKey(outX * DN + outZ) ||
                            (edge % 2 == 0 && (outX < rect.xMin || outX >= rect.xMax)) ||
                            (edge % 2 == 1 && (outZ < rect.yMin || outZ >= rect.yMax))) continue;
                        // Cells are keyed as x*DN+z, matching the lookup in AddDungeonLandmark25.
                        dungeonLandmarks25[outX * DN + outZ] = new DungeonLandmark25
                        {
                            yaw = -edge * 90f,
                            scale = boss ? 1.12f : 0.82f
                        };
                        placed = true;
                    }
                }
            }
        }
        static bool AddDungeonLandmark25(List<CombineInstance> entries, MapId map, Vector3 c, float height, int x, int z)
        {
            // This is only called for wall cells, and landmark cells sit directly outside a room,
            // so each landmark ends up on a wall module.
            if (!dungeonLandmarks25.TryGetValue(x * DN + z, out var landmark)) return false;
            entries.Add(new CombineInstance
            {
                mesh = DungeonRelief25(map),
                transform = Matrix4x4.TRS(c + Vector3.up * height, Quaternion.Euler(0f, landmark.yaw, 0f), Vector3.one * landmark.scale)
            });
            return true;
        }
        static void ReliefBar25(MeshBuilder m, float x, float y, float width, float height, float tilt = 0f)
        { m.Box(new Vector3(x, y, 0f), new Vector3(width, height, 0.22f), UnityEngine.Quaternion.Euler(0f, 0f, tilt)); }
        static void ReliefSpire25(MeshBuilder m, float x, float y, float width, float height, int sides = 4)
        { m.Prism(new Vector3(x, y, 0f), width, 0.025f, height, sides, 45f); }
        static void ReliefRing25(MeshBuilder m, float radius, int sides, float y, float tilt = 0f)
        {
            for (int i = 0; i < sides; i++)
            {
                float a = 360f * i / sides + tilt, rad = a * Mathf.Deg2Rad;
                // Rotating each bar by its own angle lays it along the tangent. Its length is the
                // polygon's chord plus 0.04 of overlap, so r=0.5 with 6 sides gives 0.54.
                ReliefBar25(m, Mathf.Cos(rad) * radius, y + Mathf.Sin(rad) * radius, 0.10f,
                    radius * 2f * Mathf.Sin(Mathf.PI / sides) + 0.04f, a);
            }
        }
    }
}
