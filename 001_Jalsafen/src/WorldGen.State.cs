using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public static partial class WorldGen
    {
        /// <summary>Deterministic 0..1 hash of a seed, an index and a salt: the shared Art.Hash, so
        /// the grown shapes (HDir, the grove crowns) draw from the same stream as the rest of the art.</summary>
        static float Hh(int seed, int k, int salt) => Art.Hash(seed, k, salt);

        // ------------- depths: look, masonry, wall modules and ornament -------------

        /// <summary>The catacomb's look for a map: stone and colours drawn from the region's two
        /// colours, and the wall style its crown index names.</summary>
        static DungeonTheme24 DungeonLook24(MapId map)
        {
            var meta = Regions.Meta(map);
            var t = new DungeonTheme24 { floorTex = "cobble", wallTex = "ashlar" };
            switch (map)
            {
                case MapId.Frostfang: case MapId.WyrmspinePeaks: t.wallTex = "ice"; t.crown = (int)WallStyle.Crystal; break;
                case MapId.Emberfall: case MapId.HellforgeBastion: t.wallTex = "obsidian"; t.crown = (int)WallStyle.Furnace; break;
                case MapId.GloomrootHollow: case MapId.ThornheartJungle: case MapId.SunkenMire: t.wallTex = "bark"; t.crown = (int)WallStyle.Timber; break;
                case MapId.LodestarReaches: case MapId.TidewreckShoals: t.wallTex = "metal"; t.crown = (int)WallStyle.Metal; break;
                case MapId.Amberhold: case MapId.HollowcrownNecropolis: case MapId.AurumSanctum: t.crown = (int)WallStyle.Reliquary; break;
                default: t.crown = (int)WallStyle.Stone; break;
            }
            t.floor = Color.Lerp(Art.Hex("4a4650"), meta.color2, 0.35f);
            t.wall = Color.Lerp(Art.Hex("6a6472"), meta.color2, 0.3f);
            t.trim = Color.Lerp(Art.Hex("c9a36a"), meta.color, 0.3f);
            t.light = Color.Lerp(Art.Hex("ffb870"), meta.color, 0.4f);
            t.under = Color.Lerp(Art.Hex("0a080e"), meta.color2, 0.15f);
            return t;
        }

        /// <summary>The catacomb masonry: the floor stone, or (gate) the wall stone.</summary>
        static Material DungeonMasonry24(MapId map, bool gate)
        {
            int key = (int)map * 2 + (gate ? 1 : 0);
            if (dungeonMasonry24.TryGetValue(key, out Material m) && m) return m;
            var t = DungeonLook24(map);
            m = gate ? Art.Mat(t.wallTex, t.wall) : Art.Mat(t.floorTex, t.floor);
            dungeonMasonry24[key] = m;
            return m;
        }

        static WallStyle DungeonWallStyle(MapId map, int crown) =>
            crown >= 0 && crown <= (int)WallStyle.Reliquary ? (WallStyle)crown : WallStyle.Stone;

        /// <summary>One wall cell: a 2 x 2.9 x 2 block, open side toward +z, with the style's face
        /// detail; the irregular module is broken at the top. Cached per style and shape.</summary>
        static Mesh DungeonWallModule(WallStyle style, bool irregular)
        {
            int key = (int)style * 2 + (irregular ? 1 : 0);
            Mesh cached = dungeonWallModules[(int)style, irregular ? 1 : 0];
            if (cached) return cached;
            var mb = new MeshBuilder().Tex(32);
            mb.Box(new Vector3(0f, 1.45f, 0f), new Vector3(2f, 2.9f, 2f));
            switch (style)
            {
                case WallStyle.Crystal:
                    for (int i = -1; i <= 1; i++) mb.Prism(new Vector3(i * 0.6f, 0f, 1.02f), 0.18f, 0f, 1.1f + (i & 1) * 0.5f, 4, 45f);
                    break;
                case WallStyle.Timber:
                    for (int i = -1; i <= 1; i += 2) mb.Box(new Vector3(i * 0.8f, 1.45f, 1.04f), new Vector3(0.22f, 2.9f, 0.12f));
                    mb.Box(new Vector3(0f, 2.6f, 1.04f), new Vector3(2f, 0.2f, 0.12f));
                    break;
                case WallStyle.Metal:
                    mb.Box(new Vector3(0f, 1.1f, 1.03f), new Vector3(1.5f, 1.5f, 0.08f));
                    for (int i = -1; i <= 1; i += 2) mb.Box(new Vector3(i * 0.55f, 1.1f, 1.08f), new Vector3(0.08f, 1.3f, 0.06f));
                    break;
                case WallStyle.Furnace:
                    mb.Box(new Vector3(0f, 0.5f, 1.05f), new Vector3(1.2f, 0.22f, 0.14f));
                    mb.Box(new Vector3(0f, 2.2f, 1.05f), new Vector3(0.5f, 0.9f, 0.14f));
                    break;
                case WallStyle.Reliquary:
                    mb.Box(new Vector3(0f, 1.3f, 1.03f), new Vector3(0.9f, 1.4f, 0.08f));
                    mb.Box(new Vector3(0f, 2.1f, 1.06f), new Vector3(1.1f, 0.14f, 0.14f));
                    break;
                default:
                    mb.Box(new Vector3(0f, 0.25f, 1.06f), new Vector3(2f, 0.5f, 0.14f));
                    mb.Box(new Vector3(0f, 2.75f, 1.04f), new Vector3(2f, 0.2f, 0.1f));
                    break;
            }
            // The irregular module is broken along the top: three stepped blocks of rubble.
            if (irregular)
                for (int i = -1; i <= 1; i++)
                    mb.Box(new Vector3(i * 0.62f, 2.9f + 0.12f * (1 - Mathf.Abs(i)), 0f), new Vector3(0.6f, 0.24f + 0.18f * (1 - Mathf.Abs(i)), 1.8f),
                        Quaternion.Euler(0f, i * 9f, i * 4f));
            var mesh = mb.Build("depthsWall" + key);
            dungeonWallModules[(int)style, irregular ? 1 : 0] = mesh;
            return mesh;
        }

        /// <summary>A crown stone on roughly one wall cell in six, picked by a hash of the cell and
        /// the map so every client crowns the same cells; it sits on the module's top.</summary>
        static void AddDungeonCrown24(List<CombineInstance> entries, MapId map, Vector3 c, float height, int x, int z)
        {
            if (Art.Hash(x, z, 2400 + (int)map) > 0.17f) return;
            int crown = DungeonLook24(map).crown;
            Mesh mesh = dungeonCrowns24[crown];
            if (!mesh)
            {
                var mb = new MeshBuilder().Tex(32);
                mb.Box(new Vector3(0f, 0.08f, 0f), new Vector3(1.4f, 0.16f, 1.4f));
                if (crown == (int)WallStyle.Crystal || crown == (int)WallStyle.Reliquary) mb.Prism(new Vector3(0f, 0.16f, 0f), 0.32f, 0f, 0.7f, 4, 45f);
                else mb.Box(new Vector3(0f, 0.34f, 0f), new Vector3(0.7f, 0.36f, 0.7f), Quaternion.Euler(0f, 45f, 0f));
                mesh = mb.Build("depthsCrown" + crown);
                dungeonCrowns24[crown] = mesh;
            }
            float yaw = Art.Hash(x, z, 2401) * 360f;
            entries.Add(new CombineInstance { mesh = mesh, transform = Matrix4x4.TRS(c + Vector3.up * height, Quaternion.Euler(0f, yaw, 0f), Vector3.one) });
        }

        /// <summary>One flat inlay mark of size w x h centred at (x, z), just above the floor, in
        /// the dungeon's local coordinates.</summary>
        static void DungeonInlayQuad24(MeshBuilder mb, float x, float z, float w, float h)
        {
            float hw = w * 0.5f, hh = h * 0.5f, y = 0.035f;
            mb.Quad(new Vector3(x - hw, y, z - hh), new Vector3(x - hw, y, z + hh), new Vector3(x + hw, y, z + hh), new Vector3(x + hw, y, z - hh));
        }

        /// <summary>The rooms' floor inlays: a dashed border one cell inside each room, in the
        /// region's accent.</summary>
        static void BuildDungeonInlays24(MapId map)
        {
            var inlays = new MeshBuilder().Tex(32);
            foreach (RectInt r in drects)
            {
                float s = DungeonCellSize24;
                for (int x = r.xMin + 1; x < r.xMax - 1; x++)
                {
                    DungeonInlayQuad24(inlays, (x + .5f) * s, (r.yMin + 1f) * s, .72f, .16f);
                    DungeonInlayQuad24(inlays, (x + .5f) * s, (r.yMax - 1f) * s, .72f, .16f);
                }
                for (int z = r.yMin + 1; z < r.yMax - 1; z++)
                {
                    DungeonInlayQuad24(inlays, (r.xMin + 1f) * s, (z + .5f) * s, .16f, .72f);
                    DungeonInlayQuad24(inlays, (r.xMax - 1f) * s, (z + .5f) * s, .16f, .72f);
                }
            }
            Color accent = Color.Lerp(Regions.Meta(map).color, Art.Hex("ba95dc"), 0.46f);
            Art.MeshObject("depthsInlays", inlays.Build("depthsInlays"), Art.UnlitMat("white", accent, false, false, false), Root, DungeonOrigin, false);
        }

        /// <summary>The stone frame round a portal ring: two pillars and a lintel behind the ring,
        /// trimmed in gold when it is the completion portal.</summary>
        static void BuildDungeonPortalFrame24(Vector3 at, Color c, bool completion)
        {
            var mb = new MeshBuilder().Tex(32);
            mb.Sub(0);
            for (int side = -1; side <= 1; side += 2) mb.Box(new Vector3(side * 1.75f, 1.3f, -0.6f), new Vector3(0.5f, 2.6f, 0.5f));
            mb.Box(new Vector3(0f, 2.75f, -0.6f), new Vector3(4.1f, 0.4f, 0.6f));
            mb.Sub(1);
            mb.Box(new Vector3(0f, 3.0f, -0.6f), new Vector3(completion ? 1.2f : 0.6f, 0.2f, 0.64f));
            for (int side = -1; side <= 1; side += 2) mb.Box(new Vector3(side * 1.75f, 2.62f, -0.6f), new Vector3(0.6f, 0.12f, 0.6f));
            Color trim = completion ? Art.Hex("ffd27a") : c;
            Build(mb, new[] { Art.Mat("ashlar", Art.Hex("5a5462")), Art.Mat("metal", trim, trim * 0.4f, 0.05f) }, at, 0f, "depthsPortalFrame");
            World.AddBox(at + new Vector3(-1.75f, 0f, -0.6f), new Vector2(0.5f, 0.5f));
            World.AddBox(at + new Vector3(1.75f, 0f, -0.6f), new Vector2(0.5f, 0.5f));
        }

        /// <summary>The surface gate's metal trim (submesh 2): a band under the lintel, strips up
        /// the door edges and studs along the lintel, one per style step.</summary>
        static void AppendDungeonGateTrim24(MeshBuilder mb, MapId map)
        {
            mb.Sub(2);
            mb.Box(new Vector3(0f, 3.12f, 0.47f), new Vector3(3.0f, 0.12f, 0.06f));
            for (int side = -1; side <= 1; side += 2) mb.Box(new Vector3(side * 1.26f, 1.55f, 0.08f), new Vector3(0.1f, 3.1f, 0.1f));
            int studs = 3 + DungeonLook24(map).crown % 3;
            for (int i = 0; i < studs; i++)
                mb.Box(new Vector3(-1.8f + 3.6f * (i + .5f) / studs, 3.5f, 0.47f), new Vector3(0.14f, 0.14f, 0.06f), Quaternion.Euler(0f, 0f, 45f));
        }

        /// <summary>The landmark relief over a room's wall: a ring with a spire through it and
        /// crossed bars, its count of sides set by the map; cached per map.</summary>
        static Mesh DungeonRelief25(MapId map)
        {
            if (dungeonReliefs25.TryGetValue(map, out Mesh cached) && cached) return cached;
            var m = new MeshBuilder().Tex(32);
            int sides = 6 + (int)map % 3 * 2;
            ReliefRing25(m, 0.62f, sides, 0.8f);
            ReliefSpire25(m, 0f, 0f, 0.16f, 1.7f);
            ReliefBar25(m, 0f, 0.8f, 1.5f, 0.1f, 45f);
            ReliefBar25(m, 0f, 0.8f, 1.5f, 0.1f, -45f);
            var mesh = m.Build("depthsRelief" + (int)map);
            dungeonReliefs25[map] = mesh;
            return mesh;
        }

        // ------------- depths: camp placement -------------

        /// <summary>A camp member's canonical cave point: members stand on a ring round their room's
        /// centre, index by index, snapped to clear floor, so every client places them alike.
        /// Without a room the spawn point is only snapped to floor.</summary>
        public static Vector3 DungeonSpawnPoint25(Pack pack, Enemy e, int index, Vector3 fallback)
        {
            float clearance = e ? Mathf.Max(0.3f, e.radius) : 0.3f;
            if (pack == null || pack.depthsRoom25 < 0 || pack.depthsRoom25 >= drects.Count)
                return NearestDepthsFloor(fallback, clearance);
            RectInt r = drects[pack.depthsRoom25];
            Vector3 c = CellPos(r.xMin + r.width / 2, r.yMin + r.height / 2);
            int n = Mathf.Max(1, pack.kinds.Length);
            float ring = Mathf.Max(1f, Mathf.Min(r.width, r.height) * DungeonCellSize24 * 0.3f);
            float a = (index + 0.5f) * Mathf.PI * 2f / n;
            Vector3 p = c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (index == 0 && n > 2 ? 0f : ring);
            return NearestDepthsFloor(p, clearance);
        }

        /// <summary>Once a camp is complete it settles into its formation: each member takes its
        /// canonical point as home and faces the room's centre.</summary>
        public static void CompleteDungeonFormation25(Pack pack)
        {
            if (pack == null) return;
            bool room = pack.depthsRoom25 >= 0 && pack.depthsRoom25 < drects.Count;
            Vector3 c = room ? CellPos(drects[pack.depthsRoom25].xMin + drects[pack.depthsRoom25].width / 2,
                drects[pack.depthsRoom25].yMin + drects[pack.depthsRoom25].height / 2) : pack.center;
            for (int i = 0; i < pack.alive.Count; i++)
            {
                Enemy e = pack.alive[i];
                if (!e || e.dead) continue;
                e.transform.position = DungeonSpawnPoint25(pack, e, i, e.Pos);
                e.home = e.Pos;
                Vector3 look = c - e.Pos; look.y = 0f;
                if (look.sqrMagnitude > 0.01f) e.transform.rotation = Quaternion.LookRotation(look);
            }
        }

        /// <summary>Drops the submeshes that got no triangles, so each surviving submesh lines up
        /// with one surface; kept lists those surfaces in submesh order.</summary>
        static Mesh Compact(Mesh mesh, string[] surfaces, out string[] kept)
        {
            var keep = new List<int>();
            for (int i = 0; i < mesh.subMeshCount && i < surfaces.Length; i++)
                if (mesh.GetIndexCount(i) > 0) keep.Add(i);
            kept = new string[keep.Count];
            var tris = new int[keep.Count][];
            for (int k = 0; k < keep.Count; k++) { kept[k] = surfaces[keep[k]]; tris[k] = mesh.GetTriangles(keep[k]); }
            mesh.subMeshCount = keep.Count;
            for (int k = 0; k < keep.Count; k++) mesh.SetTriangles(tris[k], k);
            return mesh;
        }

        /// <summary>A landmark built as one mesh whose materials turn with the day (ElyWorld.Face),
        /// the single-mesh form of ElyLandmarkPair: occluding, and marked on the map.</summary>
        static void ElyLandmark(MeshBuilder mb, string[] surfaces, Vector3 pos, float yaw, string name, float occH, float occW)
        {
            mb.Sub(surfaces.Length - 1);
            var mesh = Compact(mb.Build(name), surfaces, out string[] kept);
            var go = Art.MeshObject(name, mesh, ElysiumArt.Set(0, kept), Root, pos, true);
            go.transform.rotation = Quaternion.Euler(0, yaw, 0);
            ElyWorld.Face(go.GetComponent<MeshRenderer>(), ElysiumArt.Set(0, kept), ElysiumArt.Set(1, kept), pos);
            Occlusion.Register(go, occH, occW);
            mapMarks.Add(new Vector4(pos.x, pos.z, 2f, 6f));
        }
    }
}
