using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    // The Elysian Fields: the map's setup, its cell plan (what stands in each 2 m cell and which
    // floor it wears), the batched scatter, the sites and the edges.
    public static partial class WorldGen
    {
        // Floor of each of the seven zones, in MapLayout.ElyZones order.
        static readonly int[] ElyZoneFloor = { FMeadow, FShallows, FBlade, FGarden, FLattice, FRuin, FTerrace };
        // Scatter batches are cut into square chunks of this many metres, one object per set and chunk.
        const float ElyBatchCell = 24f;

        static void SetupElysium()
        {
            World.MapName = "The Elysian Fields";
            bool toy = QaElyToy.On;
            SetSafe(toy ? MapLayout.ElyToySanctuary : MapLayout.ElyCamp, toy ? MapLayout.ElyToySanctuaryR : 14f, false, "The Lantern House");
            World.Spawn = toy ? MapLayout.ElyToySpawn : MapLayout.ElySpawn;
            World.Waystone = toy ? MapLayout.ElyToyWaystone : MapLayout.ElyWaystone;
            ArenaCenter = toy ? MapLayout.ElyToyArena : MapLayout.ElyArena;
            // A new field: the below is built again, the batches, anchors and cell plan start
            // empty, and the day/night registry forgets the last region's renderers.
            elyBelowBuilt = false; elyBatches.Clear(); elyAnchors = null; elyCls = null; elyFloor = null;
            ElyWorld.BeginRegion();
            var b = new Biome();
            // The order follows the tiles ElyTile returns: meadow, dark, path, plaza, hole, bank, water.
            b.ground = new[] { Art.Mat("g_ely_meadow"), Art.Mat("g_ely_dark"), Art.Mat("g_ely_path"), Art.Mat("g_ely_dais"),
                               Art.Mat("g_ely_river"), Art.Mat("g_ely_bank"), Art.Mat("g_ely_shallows") };
            b.minimapBase = Art.Hex("4a9668"); b.minimapDark = Art.Hex("2e664c"); b.minimapPath = Art.Hex("b8aa90");
            b.minimapPlaza = Art.Hex("d4ccb8"); b.minimapShore = Art.Hex("9a8a72"); b.minimapIce = Art.Hex("3aa0a8");
            b.minimapLake = Art.Hex("9ac8ff"); b.minimapBorder = Art.Hex("5a5266");
            b.treeBark = Art.Mat("bark", Art.Hex("5e4430"), default, .05f);
            b.treeLeaves = Art.Mat("foliage", Art.Hex("4a8a5c"), default, .05f);
            b.pineLeaves = b.treeLeaves; b.deadBark = b.treeBark;
            b.rock = Art.Mat("rock", Art.Hex("c4bca8"), default, .05f); b.cliff = Art.Mat("rock", Art.Hex("a09a8c"), default, .05f);
            b.tuft = Art.Mat("foliage", Art.Hex("5eae7a"), default, .05f);
            // The field grows its own groves, plants and props, so the generic ones stay out.
            b.treeDensity = 0; b.pineChance = 0; b.deadChance = 0;
            b.crystals = false; b.crystalColor = Art.Hex("ffd27a");
            b.dust = new Color(1f, .96f, .88f, .6f);
            B = b;
            if (toy) return;
            Vector3[] z = MapLayout.ElyZones;
            World.Zones.Add(new Zone("The Asphodel Meadows", z[0], ElyZoneR[0], 225, 228, Art.Hex("f2eee2")));
            World.Zones.Add(new Zone("The Mirror Shallows", z[1], ElyZoneR[1], 228, 231, Art.Hex("9af0e8")));
            World.Zones.Add(new Zone("The Unclaimed Blades", z[2], ElyZoneR[2], 231, 234, Art.Hex("c8d0dc")));
            World.Zones.Add(new Zone("The Lotus Garden", z[3], ElyZoneR[3], 234, 237, Art.Hex("5eae7a")));
            World.Zones.Add(new Zone("The Lattice of Halos", z[4], ElyZoneR[4], 237, 240, Art.Hex("e0b04a")));
            World.Zones.Add(new Zone("The Unlatched Door", z[5], ElyZoneR[5], 240, 244, Art.Hex("ffe4c4")));
            World.Zones.Add(new Zone("The Brink of Morning", z[6], ElyZoneR[6], 243, 247, Art.Hex("ffb04a")));
            // The arena zone comes last, after the seven area zones.
            World.Zones.Add(new Zone("The Dais of First Light", ArenaCenter, 32, 248, 248, Art.Hex("fff8ec")));
        }

        // ------------------------------------------------------------------ the cell plan

        // Classes every 2 m cell of the baked mask: open ground, thicket (closed ground with no way
        // to the sky), sky (the void and the holes), water (rivers, canal and ponds) or wall (the
        // crypts); then its distance from open ground, the river banks and its floor.
        static void PlanEly()
        {
            int n = elyN = Mathf.CeilToInt(World.Half * 2f / 2f);
            elyCls = new byte[n * n]; elyNear = new byte[n * n]; elyFloor = new byte[n * n]; elyBank = new bool[n * n];
            elyAnchors = null;
            var s = Layout;
            var sky = new Queue<int>();
            for (int z = 0; z < n; z++) for (int x = 0; x < n; x++)
            {
                int k = z * n + x;
                Vector3 p = CellCenter(x, z);
                if (World.Walkable(p)) { elyCls[k] = ClsWalk; continue; }
                byte c = ClsThicket;
                if (s != null)
                {
                    foreach (var w in s.walls) if (MapLayout.Inside(w, p, s.seed) < 0f) { c = ClsWall; break; }
                    // Holes are discs open to the sky; cuts and ponds hold water.
                    if (c == ClsThicket)
                        foreach (var bl in s.block)
                            if (MapLayout.Inside(bl, p, s.seed) < 0f) { c = bl.kind == MapLayout.Kind.Disc ? ClsSky : ClsWater; break; }
                }
                // Closed ground on the map's rim opens onto the void.
                if (c == ClsThicket && (x == 0 || z == 0 || x == n - 1 || z == n - 1)) c = ClsSky;
                elyCls[k] = c;
                if (c == ClsSky) sky.Enqueue(k);
            }
            // Closed ground that reaches the void or a hole is sky too; only closed pockets
            // enclosed by the field stay thicket.
            while (sky.Count > 0)
            {
                int k = sky.Dequeue(), x = k % n, z = k / n;
                for (int r = 0; r < 4; r++)
                {
                    int nx = x + DirX[r], nz = z + DirZ[r];
                    if (nx < 0 || nz < 0 || nx >= n || nz >= n) continue;
                    int j = nz * n + nx;
                    if (elyCls[j] == ClsThicket) { elyCls[j] = ClsSky; sky.Enqueue(j); }
                }
            }
            // Rings from open ground, 8-connected, held at 255.
            var ring = new Queue<int>();
            for (int k = 0; k < n * n; k++)
            {
                if (elyCls[k] == ClsWalk) { elyNear[k] = 0; ring.Enqueue(k); }
                else elyNear[k] = 255;
            }
            while (ring.Count > 0)
            {
                int k = ring.Dequeue(), x = k % n, z = k / n; int d = elyNear[k] + 1;
                if (d > 254) continue;
                for (int oz = -1; oz <= 1; oz++) for (int ox = -1; ox <= 1; ox++)
                {
                    int nx = x + ox, nz = z + oz;
                    if ((ox == 0 && oz == 0) || nx < 0 || nz < 0 || nx >= n || nz >= n) continue;
                    int j = nz * n + nx;
                    if (elyNear[j] > d) { elyNear[j] = (byte)d; ring.Enqueue(j); }
                }
            }
            // Banks: open ground touching water.
            for (int z = 0; z < n; z++) for (int x = 0; x < n; x++)
            {
                int k = z * n + x;
                if (elyCls[k] != ClsWalk) continue;
                for (int oz = -1; oz <= 1 && !elyBank[k]; oz++) for (int ox = -1; ox <= 1; ox++)
                {
                    int nx = x + ox, nz = z + oz;
                    if (nx < 0 || nz < 0 || nx >= n || nz >= n) continue;
                    if (elyCls[nz * n + nx] == ClsWater) { elyBank[k] = true; break; }
                }
            }
            for (int z = 0; z < n; z++) for (int x = 0; x < n; x++)
                elyFloor[z * n + x] = (byte)ElyFloorOf(z * n + x, CellCenter(x, z));
            ElyLipPlan();
        }

        // The floor a planned cell wears.
        static int ElyFloorOf(int k, Vector3 p)
        {
            switch (elyCls[k])
            {
                case ClsWater: return FBed;
                case ClsWall: return FRuin;
                case ClsThicket: case ClsSky: return FDark;
            }
            if (QaElyToy.On) return elyBank[k] ? FBank : RoadDist(p) < 2.4f ? FPath : FMeadow;
            if (Flat(p, MapLayout.ElyCamp) < 18f || Flat(p, MapLayout.ElyInn) < 9f) return FCamp;
            if (Flat(p, ArenaCenter) < 24f) return FDais;
            if (elyBank[k]) return FBank;
            if (RoadDist(p) < 2.4f) return FPath;
            Vector3[] z = MapLayout.ElyZones;
            for (int i = 0; i < z.Length && i < ElyZoneFloor.Length; i++)
                if (Flat(p, z[i]) < ElyZoneR[i]) return ElyZoneFloor[i];
            // Between the zones the meadow darkens in broad patches.
            return Art.ValueNoise(p.x * .05f, p.z * .05f, 3, 999) > .6f ? FDark : FMeadow;
        }

        // The floor under any point: the floor of the planned cell it falls in (cells off the
        // grid take the nearest edge cell); meadow before the plan exists.
        static int ElyFloorAt(Vector3 p)
        {
            if (elyFloor == null) return FMeadow;
            int ix = Mathf.Clamp(Mathf.FloorToInt((p.x + World.Half) / 2f), 0, elyN - 1);
            int iz = Mathf.Clamp(Mathf.FloorToInt((p.z + World.Half) / 2f), 0, elyN - 1);
            return elyFloor[iz * elyN + ix];
        }

        // The generic tile of a point (0 ground, 1 dark, 2 path, 3 plaza, 4 hole, 5 bank, 6 water)
        // for the minimap and the grass; -1 before the plan exists.
        static int ElyTile(Vector3 p)
        {
            if (elyCls == null) return -1;
            int k = Idx(p, elyN);
            if (k < 0) return -1;
            switch (elyCls[k])
            {
                case ClsSky: return 4;
                case ClsWater: return 6;
                case ClsThicket: case ClsWall: return 1;
            }
            switch (elyFloor[k])
            {
                case FDark: return 1;
                case FPath: return 2;
                case FBank: return 5;
                case FShallows: return 6;
                case FLattice: case FRuin: case FTerrace: case FDais: case FCamp: return 3;
            }
            return 0;
        }

        // The points the field's works stand on (lanterns, bells, docks, the hilt, the door …):
        // nothing solid may be placed near them. Collected once per plan.
        static Vector3[] ElyAnchors()
        {
            if (elyAnchors == null)
            {
                elyAnchors = new List<Vector3>();
                foreach (var set in new[] { MapLayout.ElyLanterns, MapLayout.ElyBells, MapLayout.ElyDocks, MapLayout.ElySunMirrors,
                    MapLayout.ElyOfferingStones, MapLayout.ElySunlilies, MapLayout.ElyEpitaphs, MapLayout.ElyEmberAltars,
                    MapLayout.ElyLedgeCaches, MapLayout.ElyBurrows, MapLayout.ElyCogHubs, MapLayout.ElyHalts })
                    elyAnchors.AddRange(set);
                elyAnchors.Add(MapLayout.ElyHilt); elyAnchors.Add(MapLayout.ElyDoor); elyAnchors.Add(MapLayout.ElyDoorRing);
                elyAnchors.Add(MapLayout.ElyLedger); elyAnchors.Add(MapLayout.ElyLandmark);
            }
            return elyAnchors.ToArray();
        }

        // Room for a small plant or a flat piece: open ground all round within r, off the paths,
        // the camp and the dais, and clear of the works.
        static bool ElyDecorOK(Vector3 p, float r)
        {
            if (!OpenAround(p, r) || World.InSafeZone(p) || RoadDist(p) < 2.4f) return false;
            if (Flat(p, ArenaCenter) < 23f) return false;
            if (elyAnchors == null) ElyAnchors();
            foreach (var a in elyAnchors) if (Flat(p, a) < r + 1f) return false;
            return true;
        }

        // Room for something that blocks: a decor spot that also keeps the roads, the pack slots
        // and the works' feet clear and is free of every blocker already placed.
        static bool ElySolidOK(Vector3 p, float r)
        {
            return ElyDecorOK(p, r) && RoadDist(p) >= r + 2.5f && ElyFootOK(p) && !World.Blocked(p, r);
        }

        // ------------------------------------------------------------------ batches

        // The builder of the batch for this set in the chunk of key, its transform set to place
        // the next kit at `at`, turned by yaw and scaled by size. A collider piece is solid and
        // goes to the batch that casts shadows; the walk circle is the caller's.
        static MeshBuilder Batch(int set, Vector3 key, Vector3 at, float yaw, float size = 1f, bool collider = true)
        {
            int cx = Mathf.Clamp(Mathf.FloorToInt((key.x + World.Half) / ElyBatchCell), 0, 31);
            int cz = Mathf.Clamp(Mathf.FloorToInt((key.z + World.Half) / ElyBatchCell), 0, 31);
            int id = ((set * 32 + cx) * 32 + cz) * 2 + (collider ? 1 : 0);
            if (!elyBatches.TryGetValue(id, out ElyBatch b))
                elyBatches[id] = b = new ElyBatch { mb = new MeshBuilder().Tex(32), set = set, shadows = collider, name = "elyBatch" + id };
            b.sum += at; b.n++;
            b.mb.xf = Matrix4x4.TRS(at, Quaternion.Euler(0f, yaw, 0f), Vector3.one * size);
            return b.mb;
        }

        // Builds every open batch as one static object whose materials turn with the day at the
        // batch's mean position, then empties the list.
        static void FlushEly()
        {
            foreach (var b in elyBatches.Values)
            {
                if (b.n == 0 || b.mb.VertexCount == 0) continue;
                b.mb.xf = Matrix4x4.identity;
                string[] surf = ElySets[b.set];
                b.mb.Sub(surf.Length - 1);
                var mesh = Compact(b.mb.Build(b.name), surf, out string[] kept);
                if (kept.Length == 0) continue;
                var go = Art.MeshObject(b.name, mesh, ElysiumArt.Set(0, kept), Root, Vector3.zero, b.shadows);
                go.isStatic = true;
                ElyWorld.Face(go.GetComponent<MeshRenderer>(), ElysiumArt.Set(0, kept), ElysiumArt.Set(1, kept), b.sum / b.n);
            }
            elyBatches.Clear();
        }

        // One prop of its own, built from a builder in local space, with the set's surfaces and
        // its day and night materials.
        static void ElyProp(MeshBuilder mb, int set, Vector3 pos, float yaw, string name, bool shadows = true)
        {
            string[] surf = ElySets[set];
            mb.Sub(surf.Length - 1);
            var mesh = Compact(mb.Build(name), surf, out string[] kept);
            if (kept.Length == 0) return;
            var go = Art.MeshObject(name, mesh, ElysiumArt.Set(0, kept), Root, pos, shadows);
            go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            go.isStatic = true;
            ElyWorld.Face(go.GetComponent<MeshRenderer>(), ElysiumArt.Set(0, kept), ElysiumArt.Set(1, kept), pos);
        }

        // ------------------------------------------------------------------ sites, scatter, edges

        static void BuildElysiumSites()
        {
            if (QaElyToy.On) return;
            BuildElyCamp();
            Landmark = MapLayout.ElyLandmark;
            BuildKneelingHero(MapLayout.ElyLandmark);
            BuildElyDais();
            BuildElyRail();
            BuildElySpring();
            BuildPagoda(MapLayout.ElyPagoda);
            BuildSoundingLattice(MapLayout.ElySoundingLattice);
            BuildAltarOfVows(MapLayout.ElyAltarOfVows);
        }

        static void ScatterEly()
        {
            if (QaElyToy.On || elyCls == null) return;
            ScatterElyAreas();
            FlushEly();
        }

        // =================================================================== A2 porch
        // The ferry porch of the Mirror Shallows: a low deck on posts under a roof, with steps down
        // to the water and reeds round it, at the first open spot beside the zone's heart.
        static void ScatterElyA2Porch()
        {
            var c = MapLayout.ElyZones[1];
            foreach (var o in new[] { V(9, 4), V(-9, 5), V(6, -9), V(-8, -8), V(0, 11), V(12, 0), V(-12, 0) })
            {
                var q = c + o;
                if (!OpenAround(q, 3.6f) || !ElyFootOK(q) || RoadDist(q) < 3f) continue;
                // The steps face the zone's heart.
                var f = c - q; float yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
                var mb = new MeshBuilder().Tex(32);
                mb.Sub(4);
                mb.Box(new Vector3(0, .12f, 0), new Vector3(5.6f, .14f, 3.8f));
                for (int sx = -1; sx <= 1; sx += 2) for (int sz = -1; sz <= 1; sz += 2)
                    mb.Box(new Vector3(sx * 2.6f, 1.35f, sz * 1.7f), new Vector3(.2f, 2.5f, .2f));
                mb.Box(new Vector3(0, 2.66f, 0), new Vector3(6f, .12f, 4.2f));
                mb.Prism(new Vector3(0, 2.72f, 0), 3.6f, .3f, 1f, 4, Mathf.PI / 4f, true);
                mb.Box(new Vector3(-2.6f, .75f, 0), new Vector3(.08f, .08f, 3.4f));
                mb.Box(new Vector3(2.6f, .75f, 0), new Vector3(.08f, .08f, 3.4f));
                mb.Sub(3);
                mb.Box(new Vector3(0, .05f, 2.5f), new Vector3(2f, .1f, .8f));
                mb.Box(new Vector3(0, .02f, 3.2f), new Vector3(1.8f, .05f, .6f));
                ElyProp(mb, SetShallows, q, yaw, "elyShallowsPorch");
                var rot = Quaternion.Euler(0, yaw, 0);
                for (int sx = -1; sx <= 1; sx += 2) for (int sz = -1; sz <= 1; sz += 2)
                    World.AddCircle(q + rot * new Vector3(sx * 2.6f, 0, sz * 1.7f), .25f);
                for (int i = 0; i < 6; i++)
                {
                    float a = i * Mathf.PI / 3f + Hh(i, 7, 331);
                    var p = q + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (4.4f + Hh(i, 7, 332) * 1.2f);
                    if (ElyDecorOK(p, 1f)) KitReeds(Batch(SetShallows, p, p, Hh(i, 7, 333) * 360f, 1f, false), 5300 + i);
                }
                mapMarks.Add(new Vector4(q.x, q.z, 2f, 5f));
                return;
            }
        }

        // Dresses the field's edges: hanging skirts of earth under every shore that drops to the
        // sky, clouds far out in the void, and hedges, cypresses and broken walls in the closed
        // thickets. False before the plan exists, so the generic edges run instead.
        static bool BuildElyEdges()
        {
            if (QaElyToy.On || elyCls == null) return false;
            int n = elyN;
            for (int z = 0; z < n; z++) for (int x = 0; x < n; x++)
            {
                int k = z * n + x; byte c = elyCls[k];
                Vector3 p = CellCenter(x, z);
                if (c == ClsSky)
                {
                    if (elyNear[k] == 1)
                        for (int r = 0; r < 4; r++)
                        {
                            int nx = x + DirX[r], nz = z + DirZ[r];
                            if (nx < 0 || nz < 0 || nx >= n || nz >= n || elyCls[nz * n + nx] == ClsSky) continue;
                            // The skirt hangs on the shared edge, its length along the edge.
                            var e = p + new Vector3(DirX[r], 0, DirZ[r]);
                            float depth = 2.4f + Hh(x, z, 501 + r) * 3.2f;
                            var mb = Batch(SetRim, e, e, DirX[r] != 0 ? 0f : 90f, 1f, false);
                            mb.Sub(0); mb.Box(new Vector3(0, -.02f - depth * .5f, 0), new Vector3(.7f, depth, 2.1f));
                            mb.Box(new Vector3(-.15f, -.02f - depth - .5f, 0), new Vector3(.5f, 1f, 1.6f));
                            if (Hh(x, z, 505 + r) < .3f) { mb.Sub(1); mb.Blob(new Vector3(-.2f, -depth - 1.2f, 0), new Vector3(.8f, .7f, .9f), x * 31 + z * 17 + r, .3f, false); }
                        }
                    else if (elyNear[k] >= 4 && elyNear[k] < 40 && Hh(x, z, 511) < .012f)
                    {
                        float sz = 1f + Hh(x, z, 512) * 1.4f;
                        var mb = Batch(SetCloud, p, p + Vector3.down * (6f + Hh(x, z, 513) * 8f), Hh(x, z, 514) * 360f, sz, false);
                        mb.Sub(0); mb.Puff(Vector3.zero, new Vector3(3.2f, 1.1f, 2.4f), x * 131 + z, true);
                    }
                }
                else if (c == ClsThicket)
                {
                    // The ring on open ground is dressed densely, the pocket's heart sparsely.
                    float h = Hh(x, z, 521);
                    if (h > (elyNear[k] <= 1 ? .6f : .2f)) continue;
                    int seed = x * 389 + z * 977; float yaw = Hh(x, z, 522) * 360f;
                    float pick = Hh(x, z, 523);
                    var mb = Batch(SetThicket, p, p, yaw, .9f + Hh(x, z, 524) * .3f, true);
                    if (pick < .55f) KitHedge(mb, seed);
                    else if (pick < .85f) KitCypress(mb, seed, 3.6f + Hh(x, z, 525) * 2.4f);
                    else KitWallStub(mb, seed);
                }
            }
            return true;
        }

        // The field's features once it is built: batches still open are built, the field's
        // state (fronts, dawn, terrain bytes) is baked over the finished mask, then the rivers'
        // flowing skins, the falls where they pour into the sky and the dawn band are laid and
        // handed to ElyWorld, which colours and moves them by the clock.
        static void ElyFeatures()
        {
            FlushEly();
            ElyWorldState.Bake();
            if (QaElyToy.On) return;
            var flow = ElyFlowMat("elyRiverFlow", "ely_flow");
            float evenJoin = BuildElyRiver(MapLayout.Evenwater, 2.5f, 0f, flow);
            BuildElyRiver(MapLayout.Morningwater, 2.5f, 0f, flow);
            // The canal leaves the Evenwater where its first point lies, so its front arrives
            // from there.
            BuildElyRiver(MapLayout.LotusCanal, 2f, evenJoin, flow);
            var fall = ElyFlowMat("elyFall", "ely_fall");
            BuildElyFall(MapLayout.Evenwater, 2.5f, fall);
            BuildElyFall(MapLayout.Morningwater, 2.5f, fall);
            BuildElyDawnBand();
        }

        static Material ElyFlowMat(string name, string tex)
        {
            var m = new Material(Art.Unlit); m.name = name;
            Texture2D t = Art.Tex(tex); m.SetTexture("_BaseMap", t); m.mainTexture = t; m.SetColor("_BaseColor", Color.white);
            Art.MakeTransparent(m, false);
            paintedOwned.Add(m);
            return m;
        }

        // A river's skin: three vertices across every 2 m of its course (the two banks fade when
        // the water turns to lava), `along` counted from the gate's source plus `start`, and each
        // vertex's dawn delay from the clock. Returns the distance along this river to the point
        // nearest the canal's mouth.
        static float BuildElyRiver(Vector3[] line, float half, float start, Material mat)
        {
            var pts = new List<Vector3>(); var dist = new List<float>();
            float run = start;
            for (int i = 0; i + 1 < line.Length; i++)
            {
                Vector3 a = line[i], d = line[i + 1] - a; float len = d.magnitude;
                int steps = Mathf.Max(1, Mathf.CeilToInt(len / 2f));
                for (int k = 0; k < steps; k++) { pts.Add(a + d * (k / (float)steps)); dist.Add(run + len * k / steps); }
                run += len;
            }
            pts.Add(line[line.Length - 1]); dist.Add(run);
            int n = pts.Count;
            var v = new Vector3[n * 3]; var uv = new Vector2[n * 3]; var along = new float[n * 3];
            var dawn = new float[n * 3]; var outer = new bool[n * 3]; var tri = new int[(n - 1) * 12];
            for (int i = 0; i < n; i++)
            {
                Vector3 f = pts[Mathf.Min(i + 1, n - 1)] - pts[Mathf.Max(i - 1, 0)]; f.y = 0f;
                Vector3 side = new Vector3(-f.z, 0f, f.x).normalized * half;
                for (int c = 0; c < 3; c++)
                {
                    int j = i * 3 + c;
                    v[j] = pts[i] + side * (c - 1) + Vector3.up * -.15f;
                    uv[j] = new Vector2(c * .5f, dist[i] / 8f);
                    along[j] = dist[i];
                    dawn[j] = ElyClock.DawnSecs(v[j]);
                    outer[j] = c != 1;
                }
                if (i + 1 < n)
                    for (int c = 0; c < 2; c++)
                    {
                        int o = (i * 2 + c) * 6, a0 = i * 3 + c, b0 = a0 + 3;
                        tri[o] = a0; tri[o + 1] = a0 + 1; tri[o + 2] = b0;
                        tri[o + 3] = a0 + 1; tri[o + 4] = b0 + 1; tri[o + 5] = b0;
                    }
            }
            var mesh = new Mesh { name = "elyRiver" };
            mesh.vertices = v; mesh.uv = uv; mesh.triangles = tri; mesh.RecalculateBounds();
            Art.MeshObject("elyRiver", mesh, mat, Root, Vector3.zero, false).GetComponent<MeshRenderer>().receiveShadows = false;
            ElyWorld.River(mesh, mat, along, dawn, outer);
            // The canal's mouth: the sample of this river nearest the canal's first point.
            Vector3 mouth = MapLayout.LotusCanal[0]; float best = float.MaxValue, at = 0f;
            for (int i = 0; i < n; i++) { float d = Flat(pts[i], mouth); if (d < best) { best = d; at = dist[i]; } }
            return at;
        }

        // Where a river runs off the field's rim it pours down into the sky: a hanging ribbon
        // from its last point, as wide as the river.
        static void BuildElyFall(Vector3[] line, float half, Material mat)
        {
            Vector3 end = line[line.Length - 1], f = end - line[line.Length - 2]; f.y = 0f; f.Normalize();
            Vector3 side = new Vector3(-f.z, 0f, f.x) * half;
            var mb = new MeshBuilder();
            const float drop = 28f;
            mb.QuadUV(end - side, end + side, end + side + f * 1.5f + Vector3.down * drop, end - side + f * 1.5f + Vector3.down * drop,
                new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, drop / 8f), new Vector2(0, drop / 8f));
            Art.MeshObject("elyFall", mb.Build("elyFall"), mat, Root, Vector3.zero, false).GetComponent<MeshRenderer>().receiveShadows = false;
        }

        // The downstream dawn band: a flat ring of inner/outer vertex pairs round the camp,
        // rewritten by ElyWorld each frame of the 40 s after dawn.
        static void BuildElyDawnBand()
        {
            int seg = ElyWorld.DawnBandSegments;
            var v = new Vector3[(seg + 1) * 2]; var tri = new int[seg * 6];
            for (int k = 0; k < seg; k++)
            {
                int o = k * 6, a = k * 2;
                tri[o] = a; tri[o + 1] = a + 2; tri[o + 2] = a + 1;
                tri[o + 3] = a + 2; tri[o + 4] = a + 3; tri[o + 5] = a + 1;
            }
            var mesh = new Mesh { name = "elyDawnBand" };
            mesh.vertices = v; mesh.triangles = tri;
            var mat = Art.NewFadeMat("white", new Color(1f, .86f, .55f, .4f), true);
            paintedOwned.Add(mat);
            var go = Art.MeshObject("elyDawnBand", mesh, mat, DynRoot, MapLayout.ElyCamp + Vector3.up * .06f, false);
            ElyWorld.DawnBand(go.transform, mesh);
        }
    }
}
