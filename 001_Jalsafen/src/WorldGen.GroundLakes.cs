/*
 * Builds the current map's ground, the scatter along its tile borders, a wolf cairn set piece and
 * the dressing for each lake. BuildGround walks a 2 m grid over the world and asks TileAt for each
 * cell's tile. It splits lake-bed cells into 25 cm squares and border cells into jittered 50 cm
 * facets, and batches the quads into one MeshBuilder per 16 m block. Border facets of tiles 0–2 go
 * into edgeBits, which DressGroundEdges reads once BuildGround has filled it. BuildLakes runs
 * through Lakes by kind: pits, mire, frozen tarn and water lakes, with every other kind built as
 * lava.
 */
using System.Collections.Generic;
using UnityEngine;
using static Jalsafen.Art;

namespace Jalsafen {
public static partial class WorldGen {
    static void BuildGround() {
        // Lodestar Reaches always uses its own ground. Elysium uses its own only when
        // BuildElyGround returns true, and otherwise falls through to the generic grid.
        if (World.Map == MapId.LodestarReaches) { BuildLodeGround(); return; }
        if (World.Map == MapId.Elysium && BuildElyGround()) return;
        // h is the world half-size plus a 24 m margin and t is the cell size. For example,
        // World.Half = 100 gives h = 124 and n = ceil(248 / 2) = 124 cells per side.
        float h = World.Half + 24, t = 2f;
        Material[] subs = new Material[B.ground.Length];
        // Builds one ground material per B.ground slot, with a seed that depends on the map and
        // the slot (map 2, slot 1: 101 + 346 + 29 = 476). The submesh indices chosen below index
        // into this array.
        for (int i = 0; i < subs.Length; i++) subs[i] = TerrainArt.Ground(B.ground[i], 101 + (int)World.Map * 173 + i * 29);
        var buckets = new Dictionary<int, MeshBuilder>();
        // Cleared here so that DressGroundEdges sees only the borders from this build.
        edgeBits.Clear();
        int n = Mathf.CeilToInt(h * 2 / t);
        for (int gx = 0; gx < n; gx++)
            for (int gz = 0; gz < n; gz++) {
                float x0 = -h + gx * t, z0 = -h + gz * t;
                // Groups 8×8 cells (16 m) into one mesh. For example, gx = 17, gz = 5 gives key 2
                // × 1000 + 0 = 2000. The key stays unique only while gz / 8 stays below 1000.
                int key = (gx / 8) * 1000 + gz / 8;
                if (!buckets.TryGetValue(key, out var mb)) buckets[key] = mb = new MeshBuilder();
                Vector3 c = new(x0 + t / 2, 0, z0 + t / 2);
                bool inLake = false;
                foreach (var l in Lakes)
                    if (l.kind is >= 0 and <= 3 && Flat(c, l.center) < l.r + 5) { inLake = true; break; }
                if (inLake) {
                    // liquid beds get a fine sub-grid, each cell with its own tile ...
                    for (float x = x0; x < x0 + t; x += 0.25f)
                        for (float z = z0; z < z0 + t; z += 0.25f) {
                            // The tile is sampled at the centre of each 25 cm square, so the lake
                            // edge follows TileAt closely.
                            int tile = TileAt(new Vector3(x + 0.125f, 0, z + 0.125f));
                            // Tile 4 gets no ground quad, which leaves a hole in the mesh.
                            if (tile == 4) continue;
                            // Maps tiles to submeshes: 6 → 5 and 5 → 4, while 0–3 stay as they
                            // are. Tile 4 never reaches this line, so slot 4 is free for tile 5.
                            int idx = tile == 6 ? 5 : tile == 5 ? 4 : tile;
                            Texture tx = B.ground[idx] ? B.ground[idx].mainTexture : null;
                            // Passes the texture's width, or 32 when the slot has no material or
                            // no main texture.
                            mb.Sub(idx).Tex(tx ? tx.width : 32);
                            mb.Quad(new(x, 0, z), new(x, 0, z + 0.25f), new(x + 0.25f, 0, z + 0.25f), new(x + 0.25f, 0, z));
                        }
                } else {
                    int ty = TileAt(c);
                    // A cell counts as a border when any of its four neighbours 2 m away has a
                    // different tile.
                    bool edge = TileAt(c + new Vector3(t, 0, 0)) != ty || TileAt(c - new Vector3(t, 0, 0)) != ty
                             || TileAt(c + new Vector3(0, 0, t)) != ty || TileAt(c - new Vector3(0, 0, t)) != ty;
                    if (edge) {
                        // ... while 2 m cells on a tile border break up into 50 cm facets with their own, jittered tile.
                        float s = t / 4;
                        for (int u = 0; u < 4; u++)
                            for (int v = 0; v < 4; v++) {
                                Vector3 p = new(x0 + (u + 0.5f) * s, 0, z0 + (v + 0.5f) * s);
                                // The jitter is hashed from global 50 cm grid indices, so a facet
                                // at a given world position always gets the same offset, whatever
                                // order the cells are built in.
                                int rgi = Mathf.FloorToInt(p.x / s), rgj = Mathf.FloorToInt(p.z / s);
                                // Moves each sample up to ±0.3 m on each axis (0.6 × ±0.5), so
                                // tile borders come out ragged instead of following the grid.
                                Vector3 jit = new Vector3(Hash(rgi, rgj, 71) - 0.5f, 0, Hash(rgi, rgj, 72) - 0.5f) * 0.6f;
                                int tile = TileAt(p + jit);
                                if (tile == 4) continue;
                                int use = tile == 6 ? 5 : tile == 5 ? 4 : tile;
                                Texture tx = B.ground[use] ? B.ground[use].mainTexture : null;
                                mb.Sub(use).Tex(tx ? tx.width : 32);
                                float sx = x0 + u * s, sz = z0 + v * s;
                                mb.Quad(new(sx, 0, sz), new(sx, 0, sz + s), new(sx + s, 0, sz + s), new(sx + s, 0, sz));
                                // Records only facets of tiles 0–2, with the tile number in w, for
                                // DressGroundEdges to place tufts or rocks on.
                                if (tile <= 2) edgeBits.Add(new(p.x, 0, p.z, tile));
                            }
                    } else {
                        // Interior tile-4 cells leave a 2 m hole.
                        if (ty == 4) continue;
                        int idx = ty == 6 ? 5 : ty == 5 ? 4 : ty;
                        Texture tx = B.ground[idx] ? B.ground[idx].mainTexture : null;
                        mb.Sub(idx).Tex(tx ? tx.width : 32);
                        Vector3 v0 = new(x0, 0, z0), v1 = new(x0, 0, z0 + t), v2 = new(x0 + t, 0, z0 + t), v3 = new(x0 + t, 0, z0);
                        mb.Quad(v0, v1, v2, v3);
                    }
                }
            }
        foreach (var kv in buckets) {
            var mb = kv.Value; mb.Sub(5);
            // Each 16 m block becomes its own static object named after its key.
            MeshObject("Ground" + kv.Key, mb.Build("ground" + kv.Key), subs, Root, Vector3.zero, false).isStatic = true;
        }
        // The dirt underlay sits 0.6 m down and shows through cells skipped for tile 4. It is
        // added when there is no layout, when the layout has no HoleStyle, or for water-wild
        // layouts on any map other than Mirrormere.
        if (Layout == null || !Layout.HoleStyle || (Layout.wild == MapLayout.Wild.Water && World.Map != MapId.Mirrormere)) {
            var under = new MeshBuilder().Tex(32);
            under.Quad(new(-h, -0.6f, -h), new(-h, -0.6f, h), new(h, -0.6f, h), new(h, -0.6f, -h));
            Build(under, new[] { Mat("dirt", Hex("5a5040")) }, Vector3.zero, 0, "bed", false);
        }
        // Must run after the grid loop, because it reads the edgeBits gathered there.
        DressGroundEdges();
    }

    /// <summary>A mound of frosted rocks with a wolf on top, ringed by three banner poles and drifting snow.</summary>
    static void BuildWolfCairn(Vector3 near) {
        Vector3 c = near;
        // Tries up to 12 random spots within 8 m while the current spot is blocked at radius 3.
        // The twelfth candidate is kept without being checked.
        for (int t = 0; t < 12 && World.Blocked(c, 3); t++) c = near + new Vector3(Random.Range(-8f, 8f), 0, Random.Range(-8f, 8f));
        var frost = Mat("frostrock", Hex("c8d4e4")); var pale = Mat("white", Hex("e8dcc0")); var eye = Mat("white", Hex("1a1e28"));
        var mb = new MeshBuilder().Tex(32);
        mb.Sub(0);
        // Nine blobs 0.7 rad apart. The first six make a low 1.4 m ring and the last three a
        // smaller, raised ring scaled by 0.85.
        for (int i = 0; i < 9; i++) {
            float a = i * 0.7f, r = i < 6 ? 1.4f : 0.6f;
            mb.Blob(new(Mathf.Cos(a) * r, i < 6 ? 0.45f : 1.15f, Mathf.Sin(a) * r), new Vector3(0.75f, 0.55f, 0.7f) * (i < 6 ? 1 : 0.85f), 6100 + i, 0.25f);
        }
        // Submeshes 0, 1 and 2 line up with the material array { frost, pale, eye } passed to
        // Build below.
        mb.Sub(1);
        mb.Box(new(0, 2.15f, 0), new(1.3f, 0.95f, 1.2f));
        mb.Box(new(0, 1.95f, 1.1f), new(0.75f, 0.55f, 1.3f));
        mb.Box(new(-0.42f, 2.62f, 0.2f), new(0.38f, 0.2f, 0.7f), Quaternion.Euler(0, 0, 12));
        mb.Box(new(0.42f, 2.62f, 0.2f), new(0.38f, 0.2f, 0.7f), Quaternion.Euler(0, 0, -12));
        // Runs twice, with s = −1 and s = 1, mirroring the box across x.
        for (int s = -1; s <= 1; s += 2) mb.Box(new(s * 0.26f, 1.56f, 1.62f), new(0.09f, 0.34f, 0.09f));
        mb.Sub(2);
        mb.Box(new(-0.32f, 2.22f, 0.62f), new(0.26f, 0.22f, 0.04f));
        mb.Box(new(0.32f, 2.22f, 0.62f), new(0.26f, 0.22f, 0.04f));
        mb.Box(new(0, 1.98f, 1.76f), new(0.3f, 0.16f, 0.04f));
        Occlusion.Register(Build(mb, new[] { frost, pale, eye }, c, Random.value * 360, "wolfCairn", true), 3f, 2f);
        // Blocks a 2.2 m circle around the mound and adds a map mark of kind 6.
        World.AddCircle(c, 2.2f); mapMarks.Add(new(c.x, c.z, 2.2f, 6));
        // The banners take Frostfang's region colour on every map.
        var mineColor = Regions.Meta(MapId.Frostfang).color;
        for (int i = 0; i < 3; i++) {
            // Three poles 120° apart, rotated 0.4 rad, on a 3.4 m ring.
            float a = i * Mathf.PI * 2 / 3 + 0.4f;
            Vector3 q = c + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 3.4f;
            var pole = new MeshBuilder().Tex(16); pole.Box(new Vector3(0, 1.6f, 0), new(0.14f, 3.2f, 0.14f));
            Build(pole, new[] { pale }, q, 0, "cairnPole", true);
            World.AddCircle(q, 0.25f);
            var banner = new GameObject("banner").transform; banner.SetParent(DynRoot, false);
            banner.position = q + Vector3.up * 3.05f;
            banner.rotation = Quaternion.Euler(0, a * Mathf.Rad2Deg + 90, 0);
            // The cloth hangs from a child transform that BannerSway is attached to, so the sway
            // is applied under the banner's fixed position and facing.
            var sway = new GameObject("sway").transform; sway.SetParent(banner, false);
            var cloth = new MeshBuilder().Tex(16);
            cloth.Box(new Vector3(0, -0.55f, 0.55f), new(0.04f, 1.1f, 1.1f));
            cloth.Box(new Vector3(0, -1.25f, 0.35f), new(0.04f, 0.3f, 0.5f));
            MeshObject("flag", cloth.Build("cairnFlag"), Mat("cloth", mineColor), sway, Vector3.zero, true);
            sway.gameObject.AddComponent<BannerSway>();
        }
        var snow = new GameObject("CairnSnow"); snow.transform.SetParent(DynRoot, false); snow.transform.position = c + Vector3.up * 1.5f;
        var ae = snow.AddComponent<AmbientEmitter>(); ae.kind = 2; ae.radius = 5; ae.rate = 4; ae.color = Hex("e8f4ff");
    }

    /// <summary>Scatters tufts and rocks in small clumps along the tile borders recorded while building the ground.</summary>
    static void DressGroundEdges() {
        if (edgeBits.Count == 0) return;
        Material[] tuftMats, rocksMat;
        // Lumen Vale, Frostfang, Emberfall and Sunken Mire have fixed palettes. Other maps use
        // B.tuft and B.rock when they are set, or else a foliage colour blended 35% toward the
        // region colour.
        if (World.Map == MapId.LumenVale) {
            tuftMats = new[] { Mat("leaves", Hex("8fbf5a")) }; rocksMat = new[] { Mat("rock", Hex("b8b0a0")) };
        } else if (World.Map == MapId.Frostfang) {
            tuftMats = new[] { Mat("foliage", Hex("c8d8e8")) }; rocksMat = new[] { Mat("frostrock", Hex("d8e4f4")) };
        } else if (World.Map == MapId.Emberfall) {
            tuftMats = new[] { Mat("foliage", Hex("6a5040")) }; rocksMat = new[] { Mat("obsidian", Color.white, new Color(0.25f, 0.06f, 0.02f)) };
        } else if (World.Map == MapId.SunkenMire) {
            tuftMats = new[] { Mat("leaves", Hex("5a7a40")) }; rocksMat = new[] { Mat("rock", Hex("6a7060")) };
        } else {
            Color foliage = Color.Lerp(Hex("6a7a50"), Regions.Meta(World.Map).color, 0.35f);
            tuftMats = new[] { B.tuft ? B.tuft : Mat("foliage", foliage) }; rocksMat = new[] { B.rock ? B.rock : Mat("rock", Hex("8a8478")) };
        }
        for (int i = 0; i < edgeBits.Count; i++) {
            Vector4 eb = edgeBits[i];
            // Hashes on a 1/3 m grid, so the random values depend only on the facet's position.
            int gi = Mathf.FloorToInt(eb.x * 3), gj = Mathf.FloorToInt(eb.z * 3);
            if (Hash(gi, gj, 77) > 0.12f) continue;   // ~12% of an edge's sub-cells, in small clumps
            // Moves the piece up to ±0.25 m on each axis.
            Vector3 p = new(eb.x + (Hash(gi, gj, 78) - 0.5f) * 0.5f, 0, eb.z + (Hash(gi, gj, 79) - 0.5f) * 0.5f);
            if (World.InSafeZone(p)) continue;
            float ry = Hash(gi, gj, 80) * 360f;
            // Tiles 0–1 get tufts (scale 0.9–1.5), except in Amberhold and Lodestar Reaches. Tile
            // 2, and those two maps, get small rocks (scale 0.12–0.24).
            if (eb.w <= 1 && World.Map != MapId.Amberhold && World.Map != MapId.LodestarReaches)
                Place(tufts[i % tufts.Length], tuftMats, p, ry, 0.9f + Hash(gi, gj, 81) * 0.6f);
            else
                Place(rocks[i % rocks.Length], rocksMat, p, ry, 0.12f + Hash(gi, gj, 82) * 0.12f);
        }
    }

    static Material EnvironmentLava() {
        // Built once and cached in LavaMat. The base lava material is copied, given a lava
        // emission map, and then passed through the ground material builder.
        if (!LavaMat) {
            var env = new Material(Mat("lava", Color.white, new Color(1.3f, 0.6f, 0.2f), 0.2f));
            env.SetTexture("_EmissionMap", Tex("lava"));
            LavaMat = TerrainArt.Ground(env, 739);
        }
        return LavaMat;
    }

    static void BuildLakes() {
        foreach (var l in Lakes) {
            // Adds LakeLife to Lumen Vale water lakes before the kind dispatch below, which then
            // dresses the same lake as usual.
            if (l.kind == 0 && World.Map == MapId.LumenVale) LakeLife.Create(l.center, l.r);
            if (l.kind == 4) { BuildVoidPit(l); continue; }
            if (l.kind == 3) {   // mire: reeds, duckweed, fallen logs and rising vapour
                var gas = new GameObject("BogVapour"); gas.transform.SetParent(DynRoot, false);
                gas.transform.position = l.center;
                // The vapour emitter covers 80% of the radius, and its rate grows with lake size.
                var ae = gas.AddComponent<AmbientEmitter>(); ae.kind = 3; ae.radius = l.r * 0.8f; ae.rate = l.r * 0.6f;
                for (int i = 0; i < 40; i++) {   // reed thickets around the rim
                    float a = Random.value * Mathf.PI * 2, rr = l.r + Random.Range(-1f, 1.2f);
                    Place(tufts[i % 3], new[] { Mat("leaves", Hex("8a9a5a")) }, l.center + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * rr,
                        Random.value * 360, Random.Range(1.6f, 2.6f));
                }
                var duck = new[] { Mat("leaves", Hex("6e9a3c")), Mat("leaves", Hex("587e34")) };
                // The clump count grows with the radius. For example, r = 10 gives 22 clumps, each
                // placed within r − 1.2 of the centre.
                for (int i = 0; i < Mathf.RoundToInt(l.r * 2.2f); i++) {   // floating duckweed: a cluster of flat lumps
                    Vector2 r = Random.insideUnitCircle * (l.r - 1.2f);
                    var mb = new MeshBuilder().Tex(16);
                    for (int k = 0; k < 4; k++) { Vector2 o = Random.insideUnitCircle * 0.55f; mb.Blob(new(o.x, 0.03f, o.y), new(Random.Range(0.25f, 0.5f), 0.025f, Random.Range(0.2f, 0.42f)), 7300 + i * 4 + k, 0.2f); }
                    MeshObject("duckweed", mb.Build("duckweed"), duck[i % 2], DynRoot, l.center + new Vector3(r.x, 0, r.y));
                }
                // At least one log. For r = 10, RoundToInt(2.5) rounds half to even and gives 2.
                int logs = Mathf.Max(1, Mathf.RoundToInt(l.r / 4));
                for (int i = 0; i < logs; i++) {
                    Vector2 r = Random.insideUnitCircle * (l.r - 2);
                    var mb = new MeshBuilder().Tex(16);
                    mb.Prism(new Vector3(0, -1.1f, 0), 0.26f, 0.22f, 2.2f, 6, 0, true);
                    MeshObject("bogLog", mb.Build("bogLog"), Mat("bark", Hex("4a4234")), DynRoot,
                        l.center + new Vector3(r.x, 0.08f, r.y)).transform.rotation = Quaternion.Euler(Random.Range(-8f, 8f), Random.value * 360, 90);
                }
                mapMarks.Add(new(l.center.x, l.center.z, l.r, 8));
                continue;
            }
            if (l.kind == 1) {   // frozen tarn: a ring of ice crystals
                for (int i = 0; i < 10; i++) {
                    // Crystals stand 0.5–2.5 m outside the rim, and each blocks a 0.5 m circle.
                    float a = Random.value * Mathf.PI * 2; Vector3 q = l.center + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (l.r + Random.Range(0.5f, 2.5f));
                    Place(crystalMeshes[i % crystalMeshes.Length], new[] { Mat("ice", Color.white, new Color(0.3f, 0.7f, 1f), 0.6f) }, q, Random.value * 360, Random.Range(0.6f, 1.1f), true);
                    World.AddCircle(q, 0.5f);
                }
                mapMarks.Add(new(l.center.x, l.center.z, l.r, 8));
                continue;
            }
            var b = new MeshBuilder().Tex(32);
            // The surface quad reaches 2.5 m past the radius, so it runs under the banks.
            float s = l.r + 2.5f;
            b.Quad(new(-s, 0, -s), new(-s, 0, s), new(s, 0, s), new(s, 0, -s));
            if (l.kind == 0) {
                // The water base material is created once and cached in WaterMat for every later
                // lake.
                if (!WaterMat) WaterMat = new Material(Mat("water", Color.white, Hex("0b2236"), 0.6f));
                // The surface sits 0.18 m below ground and the bed quad 0.52 m below it, which
                // leaves a visible depth.
                MeshObject("Lake", b.Build("lake"), WaterArt.Lake(l, WaterMat), DynRoot, l.center + Vector3.down * 0.18f);
                var floor = new MeshBuilder();
                floor.Quad(new(-s, 0, -s), new(-s, 0, s), new(s, 0, s), new(s, 0, -s));
                MeshObject("Lake bed", floor.Build("lakeBed"), TerrainArt.Ground(Mat("g_stone", Hex("bbd9cd")), 551 + (int)World.Map * 101), DynRoot, l.center + Vector3.down * 0.52f);
                for (int i = 0; i < 12; i++) {   // shallow shoals under the surface
                    // Steps of 2.399963 rad (the golden angle) spread the 12 shoals evenly. The
                    // radius cycles through 0.32r, 0.49r and 0.66r and the scale through 0.9, 1.25
                    // and 1.6.
                    float a = i * 2.399963f, r = l.r * (0.32f + (i % 3) * 0.17f);
                    var mesh = rocks[i % rocks.Length];
                    float sc = 0.9f + (i % 3) * 0.35f;
                    // The y value puts each rock's scaled top at −0.23 m, about 5 cm under the
                    // −0.18 m water surface.
                    Vector3 p = l.center + new Vector3(Mathf.Cos(a) * r, -0.23f - mesh.bounds.max.y * sc, Mathf.Sin(a) * r);
                    Place(mesh, new[] { Mat("rock", Hex("cedec1")) }, p, i * 67f, sc);
                }
                // The blocking circle ends 0.6 m inside the rim, so the very edge stays walkable.
                World.AddCircle(l.center, l.r - 0.6f);
                for (int i = 0; i < 70; i++) {   // grassy banks
                    float a = Random.value * Mathf.PI * 2, rr = l.r + Random.Range(-0.8f, 1.4f);
                    Place(tufts[i % 3], new[] { Mat("leaves", Hex("b8d77a")) }, l.center + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * rr, Random.value * 360, Random.Range(1.4f, 2.2f));
                }
                var dock = new MeshBuilder().Tex(32);
                dock.Box(new(0, 0.05f, 0), new(1.6f, 0.15f, 6)); // planks
                for (int i = 0; i < 4; i++) { dock.Box(new(-0.7f, -0.2f, -2.5f + i * 1.7f), new(0.2f, 0.7f, 0.2f)); dock.Box(new(0.7f, -0.2f, -2.5f + i * 1.7f), new(0.2f, 0.7f, 0.2f)); }
                // The pier has a fixed offset (−6, 0, 9) and a fixed 35° yaw, whatever the lake's
                // radius.
                Build(dock, new[] { Mat("wood") }, l.center + new Vector3(-6, 0, 9), 35, "pier", true);
                if (World.Map == MapId.LumenVale) {
                    var padMesh = new MeshBuilder().Tex(16);
                    padMesh.Prism(Vector3.zero, 0.42f, 0.42f, 0.02f, 9, 0, true); // a flat disc: lily pad
                    var padHi = padMesh.Build("lilypad");
                    var bloomMesh = new MeshBuilder().Tex(16);
                    bloomMesh.Blob(new(0, 0.08f, 0), new(0.13f, 0.1f, 0.13f), 4401, 0.3f); // pink flower bud on selected pads
                    var bloom = bloomMesh.Build("lilybloom");
                    var padMats = new[] { Mat("leaves", Hex("5f9a4a")) };
                    var bloomMats = new[] { Mat("white", Hex("f2a6c8"), new Color(0.25f, 0.1f, 0.15f)) };
                    for (int i = 0; i < 16; i++) {            // scattered over the surface
                        // Pads lie between 0.42r and 0.86r at y = −0.165, just above the water
                        // surface. Every third pad (i = 0, 3, … 15, six in all) also gets a bloom.
                        float a = i * 2.399963f + 0.4f, r = l.r * Random.Range(0.42f, 0.86f);
                        Vector3 pos = l.center + new Vector3(Mathf.Cos(a) * r, -0.165f, Mathf.Sin(a) * r);
                        float sc = Random.Range(0.7f, 1.25f);
                        Place(padHi, padMats, pos, Random.value * 360, sc);
                        if (i % 3 == 0) Place(bloom, bloomMats, pos, Random.value * 360, sc);
                    }
                }
            } else {   // lava lake
                MeshObject("Lava", b.Build("lavaLake"), EnvironmentLava(), DynRoot, l.center + Vector3.down * 0.12f);
                World.AddCircle(l.center, l.r - 1.2f);
                // Spawns a fire field for the enemy team, 0.4 m wider than the lake, while the
                // blocking circle stops 1.2 m short of the rim.
                var g = GroundField.Spawn(l.center, l.r + 0.4f, 30f + l.r, 0, Element.Fire, Team.Enemy, null, true, false);
                g.transform.SetParent(DynRoot, true);
                // The glow's range grows with the lake, at 2.2 × the radius.
                AddLight(l.center + Vector3.up * 2, Hex("ff6a1a"), l.r * 2.2f, DynRoot).intensity = 2.5f;
                var em = new GameObject("LavaEmbers"); em.transform.SetParent(DynRoot, false); em.transform.position = l.center;
                var ae = em.AddComponent<AmbientEmitter>(); ae.kind = 0; ae.radius = l.r; ae.rate = l.r * 2;
            }
            // Only water and lava lakes reach this line and get mark kind 4. Mire and tarn lakes
            // add kind 8 and continue, and pits add none here.
            mapMarks.Add(new(l.center.x, l.center.z, l.r, 4));
        }
    }
}
}
