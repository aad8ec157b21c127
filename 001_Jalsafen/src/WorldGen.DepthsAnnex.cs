/*
 * Builds decorative city props (compass inlay, lamp, well, planted green) as meshes whose Sub
 * index picks the material from the array passed to Build, and also keeps the depths floor grid
 * dfloor that the catacomb queries read. An optional authored annex widens that grid.
 * LoadDepthsAnnex reads and checks a JSON layout once. ExpandDepthsAnnex copies the fortress cells
 * into a wider array, opens the halls, links and approaches, seals the cover, and paints a minimap
 * texture. BuildDepthsAnnexDetails then adds inlays and a vault chest, so it must run after
 * ExpandDepthsAnnex has set currentAnnex for the same map. DepthsFloor and NearestDepthsFloor map
 * world positions to 2 m cells measured from DungeonOrigin.
 */
using System;
using UnityEngine;

namespace Jalsafen {
public static partial class WorldGen {
    /// <summary>
    /// Four flat concentric discs, then eight pointers whose Sub numbers index the seven materials
    /// on the Build call in order. The discs differ slightly in thickness, so their top faces sit
    /// at separate heights.
    /// </summary>
    static void ShardCompass() {
        var m = new MeshBuilder().Tex(32);
        m.Sub(2); m.Prism(Vector3.zero, 7.65f, 7.65f, .05f, 32, 0f, true);
        m.Sub(0); m.Prism(Vector3.zero, 7.35f, 7.35f, .056f, 32, 0f, true);
        m.Sub(1); m.Prism(Vector3.zero, 4.55f, 4.55f, .062f, 32, 0f, true);
        m.Sub(2); m.Prism(Vector3.zero, 4.75f, 4.75f, .059f, 32, 0f, true);
        for (int i = 0; i < 8; i++) {
            // Even pointers are the long, wide ones (outer 7.25, half-width .5); odd ones reach
            // 6.5 with half-width .34.
            bool matched = i % 2 == 0;
            // The angle starts at π/2, so i = 0 points along +z, and each step turns 45°.
            float a = i * Mathf.PI / 4f + Mathf.PI * .5f;
            var d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            var side = new Vector3(-d.z, 0f, d.x);
            float inner = 4.8f, outer = matched ? 7.25f : 6.5f;
            float half = matched ? .5f : .34f, y = .068f;
            var p1 = d * inner + Vector3.up * y;
            var p2 = d * outer + Vector3.up * y;
            // The widest point sits 35% of the way out. For a long pointer that is 4.8 + 2.45 ×
            // .35 ≈ 5.66.
            var ap = d * (inner + (outer - inner) * .35f) + Vector3.up * y;
            m.Sub(6);
            // The material-6 quad drops .003 below the others and grows .12 sideways and .14/.16
            // at the ends, so it shows only as a dark rim around the pointer.
            var low = Vector3.down * .003f;
            m.Quad(p1 - d * .14f + low, ap + side * (half + .12f) + low, p2 + d * .16f + low, ap - side * (half + .12f) + low);
            m.Sub(3); m.Quad(p1, ap + side * half, p2, ap - side * half);
            m.Sub(4);
            // The highlight is lifted .004 above the pointer and is a quarter of its width, inset
            // from both tips.
            var an = d * (inner + (outer - inner) * .35f) + Vector3.up * (y + .004f);
            m.Quad(p1 + d * .3f + Vector3.up * .004f, an + side * half * .25f, p2 - d * .35f + Vector3.up * .004f, an - side * half * .25f);
            m.Sub(5); m.Prism(d * (outer + .02f), .09f, 0f, .16f, 4, a);
        }
        Build(m, new[] { cityFlag, Art.Mat("cobble", Art.Hex("aaa3b6")), cityTrim,
            Art.Mat("ashlar", Art.Hex("7a68b0")), Art.Mat("ashlar", Art.Hex("b8a6ea")), cityCrystal, Art.Mat("ashlar", Art.Hex("2e2638")) }, Vector3.zero, 0f, "shardCompass", false);
    }
    static void CityLamp(Vector3 p, float height = 2.6f) {
        var m = new MeshBuilder().Tex(32);
        // A faceted stone base grounds it and the crown cage carries the pale flame.
        m.Sub(0); m.Prism(Vector3.zero, .32f, .26f, .42f, 8, Mathf.PI / 8f);
        m.Prism(new Vector3(0, .42f, 0), .2f, .16f, .1f, 8, Mathf.PI / 8f);
        m.Sub(1); m.Prism(new Vector3(0, .5f, 0), .07f, .06f, height - .5f, 6);
        m.Box(new Vector3(0, height - .02f, 0), new Vector3(.44f, .06f, .44f));
        for (int i = 0; i < 4; i++) {
            // The bars sit on the diagonals (45°, 135°, …) at radius .19, framing the .3-wide
            // glowing box.
            float a = i * Mathf.PI * .5f + Mathf.PI * .25f;
            m.Box(new Vector3(Mathf.Cos(a) * .19f, height + .24f, Mathf.Sin(a) * .19f),
                  new Vector3(.04f, .5f, .04f));
        }
        m.Sub(2); m.Box(new Vector3(0, height + .24f, 0), new Vector3(.3f, .44f, .3f));
        m.Sub(3); m.Prism(new Vector3(0, height + .48f, 0), .34f, .04f, .3f, 4, Mathf.PI * .25f);
        m.Sub(4); m.Prism(new Vector3(0, height + .76f, 0), .06f, 0f, .26f, 4, Mathf.PI * .25f);
        Build(m, new[] { cityTrim, cityIron, Art.Mat("white", Art.Hex("ffcf7a"), new Color(2.2f, 1.3f, .5f)), citySlate, cityCrystal }, p, 45, "cityLamp", true);
        // The point light sits at the middle of the lit box, height + .3.
        AddLight(p + Vector3.up * (height + .3f), Art.Hex("ffb35a"), 10.5f, Root, true);
        World.AddCircle(p, .3f);
    }
    static void CityWell(Vector3 p) {
        var m = new MeshBuilder().Tex(32);
        m.Sub(0); m.Prism(Vector3.zero, .95f, .95f, .75f, 10, .2f);
        m.Prism(new Vector3(0, .75f, 0), 1.02f, 1.02f, .12f, 10, .2f);
        // The water disc's top is at .62, below the .75 rim, so it reads as sunk inside the shaft.
        m.Sub(1); m.Prism(new Vector3(0, .6f, 0), .72f, .72f, .02f, 10, .2f);
        m.Sub(2); for (int i = -1; i <= 1; i += 2) m.Box(new Vector3(i * .82f, 1.45f, 0), new Vector3(.14f, 1.5f, .14f));
        m.Box(new Vector3(0, 1.75f, 0), new Vector3(1.6f, .12f, .12f));
        m.Prism(new Vector3(0, 1.0f, 0), .16f, .14f, .24f, 6, 0f, true); // wheel barrel
        m.Sub(3); m.Box(new Vector3(0, 1.38f, 0), new Vector3(.025f, .74f, .025f));
        m.Sub(4); m.Gable(new Vector3(0, 2.2f, 0), 1.8f, 1.2f, .7f, .12f);
        m.Sub(5); m.Prism(new Vector3(0, 2.86f, 0), .09f, 0f, .38f, 4, Mathf.PI * .25f);
        Build(m, new[] { cityStone, Art.Mat("water", Art.Hex("2a4a5a")), cityTimber, Art.Mat("cloth", Art.Hex("c8b088")), citySlate, cityCrystal }, p, 20, "cityWell", true);
        World.AddCircle(p, 1.05f); mapMarks.Add(new Vector4(p.x, p.z, 1, 7));
    }
    static void CityGreen(Vector3 p, float r, int seed) {
        var m = new MeshBuilder().Tex(32);
        m.Sub(0); m.Prism(Vector3.zero, r, r, .32f, 8, Mathf.PI / 8f);      // kerb
        m.Sub(1); m.Prism(new Vector3(0, .32f, 0), r - .14f, r - .14f, .02f, 8, Mathf.PI / 8f);
        m.Sub(2); for (int i = 0; i < 10; i++) {
            // The seed is added in radians, which rotates the ring of ten flower boxes per green.
            float a = i * Mathf.PI * 2f / 10 + seed;
            m.Box(new Vector3(Mathf.Cos(a) * (r - .38f), .42f, Mathf.Sin(a) * (r - .38f)), .14f * Vector3.one);
        }
        // Mathf.Abs(seed) modulo the palette length picks the flower colour; seed −7 with five
        // colours gives index 2. The emission is that same colour scaled by .2.
        Build(m, new[] { cityTrim, Art.Mat("g_grass"), Art.Mat("cloth", CityFlowers[Mathf.Abs(seed) % CityFlowers.Length], CityFlowers[Mathf.Abs(seed) % CityFlowers.Length] * .2f) }, p, 0, "cityGreen", true);
        Place(roundTrees[Mathf.Abs(seed) % roundTrees.Length], new[] { Art.Mat("bark"), Art.Mat("leaves") }, p + Vector3.up * .3f, seed * 47f, .62f);
        World.AddCircle(p, r);
    }
    internal static Texture2D DepthsAnnexMinimap { get; private set; }
    /// <summary>
    /// Reading this triggers the one-time load. It gives 0 while disabled or when the layout is
    /// missing or rejected.
    /// </summary>
    internal static int DepthsAnnexVersion => annexOff ? 0 : (LoadDepthsAnnex()?.version ?? 0);
    /// <summary>
    /// Only true after ExpandDepthsAnnex found an entry naming the current map.
    /// </summary>
    internal static bool HasDepthsAnnex => currentAnnex != null;
    internal static Vector3 DepthsAnnexVault => HasDepthsAnnex ? CellPos(annexLayout.vault.x, annexLayout.vault.z) : Vector3.zero;
    // Within eight metres of the start or the boss room, measured flat.
    internal static bool DepthsPvpSanctuary(Vector3 position) {
        Vector3 start = position - DungeonStart, boss = position - DungeonBossRoom;
        // Squared flat distances are compared against 64, so height is ignored and no square root
        // is needed.
        return start.x * start.x + start.z * start.z <= 64f || boss.x * boss.x + boss.z * boss.z <= 64f;
    }
    // An annex is deliberately authored as data rather than assembled ad hoc in code.
    // Load or disable the authored annex. Malformed data leaves the plain catacomb.
    static WorldGen.AnnexLayout LoadDepthsAnnex() {
        // annexLoaded is set before the asset is read, so a missing or rejected file is not
        // retried. Later calls return annexLayout, which only a successful parse assigns.
        if (annexLoaded) return annexLayout;
        annexLoaded = true;
        TextAsset asset = Resources.Load<TextAsset>("DepthsAnnex");
        if (!asset) return null;
        WorldGen.AnnexLayout parsed = JsonUtility.FromJson<WorldGen.AnnexLayout>(asset.text);
        // The annex must lie east of the DN-wide fortress (DN < width ≤ 96) and match its height
        // exactly. It needs exactly two halls, the north one at index 0 and the south one at 1.
        if (parsed == null || parsed.version != 1 || parsed.width <= DN || parsed.width > 96 || parsed.height != DN
            || parsed.entries == null || parsed.halls?.Length != 2 || parsed.links == null || parsed.cover == null || parsed.vault is null) return null;
        annexLayout = parsed;
        return annexLayout;
    }
    // Open or seal one physical rectangle. Coordinates are in the widened coordinate
    // range; x < DN remains the original fortress.
    static void SetAnnexFloor(WorldGen.AnnexRect rect, bool open) {
        // Rectangles must lie inside dfloor, or the array index throws. The loop variable y runs
        // over z.
        for (int x = rect.x; x < rect.x + rect.w; x++) for (int y = rect.z; y < rect.z + rect.h; y++) dfloor[x, y] = open;
    }
    static bool IsDepthsAnnexCover(int x, int z) {
        // Cover only applies on the annex side of the grid.
        if (currentAnnex == null || x < DN) return false;
        foreach (var rect in annexLayout.cover) if (x >= rect.x && x < rect.x + rect.w && z >= rect.z && z < rect.z + rect.h) return true;
        return false;
    }
    static void ExpandDepthsAnnex(MapId map) {
        // State is cleared first, so a map without an annex keeps no stale entry or minimap.
        currentAnnex = null;
        if (DepthsAnnexMinimap) UnityEngine.Object.Destroy(DepthsAnnexMinimap);
        DepthsAnnexMinimap = null;
        WorldGen.AnnexLayout layout = LoadDepthsAnnex();
        annexOff = LiveConfig.Off("depthsannex");
        // The annex is used only when it is enabled, the layout is valid and DepthsLevel is above
        // 100.
        if (annexOff || DepthsLevel <= 100 || layout == null) return;
        string mapName = map.ToString();
        currentAnnex = Array.Find(layout.entries, entry => entry.map == mapName);
        if (currentAnnex == null) return;
        var fortress = dfloor;
        dfloor = new bool[layout.width, layout.height];
        // The fortress grid is assumed to be at least DN × DN. Its cells keep their x, z positions
        // in the wider array.
        for (int x = 0; x < DN; x++) for (int y = 0; y < DN; y++) dfloor[x, y] = fortress[x, y];
        foreach (var hall in layout.halls) SetAnnexFloor(hall, true);
        foreach (var link in layout.links) SetAnnexFloor(link, true);
        // Each approach runs from the entry cell to the hall's x inclusive and is three cells
        // tall, centred on the entry row. For example, northX 40 and hall x 50 give w = 11.
        var approachNorth = new WorldGen.AnnexRect { x = currentAnnex.northX, z = currentAnnex.northZ - 1, w = layout.halls[0].x - currentAnnex.northX + 1, h = 3 };
        var approachSouth = new WorldGen.AnnexRect { x = currentAnnex.southX, z = currentAnnex.southZ - 1, w = layout.halls[1].x - currentAnnex.southX + 1, h = 3 };
        SetAnnexFloor(approachNorth, true);
        SetAnnexFloor(approachSouth, true);
        // The cover is sealed after all walkable segments are open.
        foreach (var rect in layout.cover) SetAnnexFloor(rect, false);
        var pixels = new Color32[layout.width * layout.height];
        Color32 fortressColor = new Color32(68, 59, 88, 255), annexColor = new Color32(116, 87, 137, 255);
        // Cells that are not floor keep the default transparent Color32. The row-major index y ×
        // width + x matches the order SetPixels32 expects.
        for (int y = 0; y < layout.height; y++) for (int x = 0; x < layout.width; x++) {
            if (dfloor[x, y]) pixels[y * layout.width + x] = x < DN ? fortressColor : annexColor;
        }
        DepthsAnnexMinimap = new Texture2D(layout.width, layout.height, TextureFormat.RGBA32, false);
        DepthsAnnexMinimap.name = "Depths Annex plan";
        DepthsAnnexMinimap.filterMode = FilterMode.Point;
        DepthsAnnexMinimap.wrapMode = TextureWrapMode.Clamp;
        DepthsAnnexMinimap.SetPixels32(pixels);
        // No mipmaps, and makeNoLongerReadable drops the CPU copy after upload.
        DepthsAnnexMinimap.Apply(false, true);
    }
    static void BuildDepthsAnnexDetails(MapId map) {
        if (!HasDepthsAnnex) return;
        var inlays = new MeshBuilder().Tex(32);
        // The accent is the region colour moved 46% toward lilac.
        Color accent = Color.Lerp(Regions.Meta(map).color, Art.Hex("ba95dc"), 0.46f);
        for (int index = 0; index < annexLayout.halls.Length; index++) {
            var hall = annexLayout.halls[index];
            // Local z at the centre of the entry row; + 1 is half the 2 m cell.
            float z = (index == 0 ? currentAnnex.northZ : currentAnnex.southZ) * DungeonCellSize24 + 1f;
            // One inlay per cell, from the annex edge (x = DN) to two cells past the hall's x, in
            // coordinates relative to DungeonOrigin because the mesh is placed there.
            for (int x = DN; x < hall.x + 3; x++) DungeonInlayQuad24(inlays, (x + .5f) * DungeonCellSize24, z, .72f, .22f);
        }
        // One inlay per link row, centred across the link's width.
        foreach (var link in annexLayout.links) for (int y = link.z; y < link.z + link.h; y++) DungeonInlayQuad24(inlays, (link.x + .5f * link.w) * DungeonCellSize24, (y + .5f) * DungeonCellSize24, .24f, .72f);
        var vault = DepthsAnnexVault;
        // Five dashes .54 apart, .95 south of the vault. Their lengths are .80 in the middle, .58
        // beside it and .36 at the ends, making a peaked row.
        for (int i = -2; i <= 2; i++) DungeonInlayQuad24(inlays, vault.x - DungeonOrigin.x + .54f * i, vault.z - DungeonOrigin.z - .95f, .34f, .36f + .22f * (2 - Mathf.Abs(i)));
        Art.MeshObject("depthsAnnexInlays", inlays.Build("depthsAnnexInlays"), Art.UnlitMat("white", accent, false, false, false), Root, DungeonOrigin, false);
        // Broader ornamentation distinguishes the vault reward from the normal-floor treasures.
        var vaultChest = DepthsChest.Spawn(vault, 180f, accent, DepthsLevel + 2, DynRoot, true);
        if (vaultChest) vaultChest.wardenVault = true;
    }

    // ------------- depths (procedurally generated catacomb) -------------
    internal static float DungeonCellSize24 => 2.0f;
    /// <summary>
    /// Before any grid exists, this falls back to the fortress size.
    /// </summary>
    internal static int DungeonCellCount24 => dfloor?.GetLength(0) ?? DN;
    public static Vector3 DungeonReturn24 { get; private set; }
    public static bool InDungeon(Vector3 p) { return p.x > DungeonOrigin.x - 20f; }
    // True only when the position is on the catacomb corridors/halls — the
    // inaccessible gaps between rooms are outside the level outline.
    public static bool DepthsFloor(Vector3 p) {
        if (dfloor == null) return false;
        // Floor division keeps positions just west or south of the origin at index −1, so they are
        // rejected.
        int x = Mathf.FloorToInt((p.x - DungeonOrigin.x) / DungeonCellSize24), z = Mathf.FloorToInt((p.z - DungeonOrigin.z) / DungeonCellSize24);
        return x >= 0 && z >= 0 && x < dfloor.GetLength(0) && z < dfloor.GetLength(1) && dfloor[x, z];
    }
    // The nearest catacomb floor with a footprint that the given clearance clears.
    // It keeps Y: which storey a point is on is the caller's information.
    public static Vector3 NearestDepthsFloor(Vector3 p, float clearance = 0.3f) {
        if (dfloor == null) return p;
        if (DepthsFloor(p) && !World.Blocked(p, clearance)) return p;
        // Never beyond the cell: a caller may ask for a large clearance, and an
        // unclamped centre could walk out of a one-cell hall and into a wall.
        float inset = Mathf.Min(DungeonCellSize24 / 2f - .02f, Mathf.Max(PoolAlpha, clearance));
        int cx = Mathf.FloorToInt((p.x - DungeonOrigin.x) / DungeonCellSize24), cz = Mathf.FloorToInt((p.z - DungeonOrigin.z) / DungeonCellSize24);
        int xLimit = dfloor.GetLength(0), zLimit = dfloor.GetLength(1);
        // Rings grow outward by Chebyshev distance. The first ring with any clear cell wins, and
        // within it the snap nearest to p is returned.
        for (int ring = 0; ring <= Mathf.Max(xLimit, zLimit); ring++) {
            float best = float.MaxValue; Vector3 found = p; bool ok = false;
            for (int dx = -ring; dx <= ring; dx++) for (int dz = -ring; dz <= ring; dz++) {
                // Interior cells were covered by earlier rings, so only the ring's border is
                // visited: one cell at ring 0, eight at ring 1.
                if (Mathf.Abs(dx) != ring && Mathf.Abs(dz) != ring) continue;
                int x = cx + dx, z = cz + dz;
                if (x < 0 || z < 0 || x >= xLimit || z >= zLimit || !dfloor[x, z]) continue;
                float ox = DungeonOrigin.x + x * DungeonCellSize24, oz = DungeonOrigin.z + z * DungeonCellSize24;
                var snap = new Vector3(Mathf.Clamp(p.x, ox + inset, ox + DungeonCellSize24 - inset), p.y, Mathf.Clamp(p.z, oz + inset, oz + DungeonCellSize24 - inset));
                if (World.Blocked(snap, clearance)) continue;
                float d = (snap - p).sqrMagnitude;
                if (d < best) { best = d; found = snap; ok = true; }
            }
            if (ok) return found;
        }
        // If no cell anywhere clears the footprint, the start is returned.
        return DungeonStart;
    }
    /// <summary>
    /// The centre of the cell at the origin's height, as used for the vault.
    /// </summary>
    static Vector3 CellPos(int x, int y) { return DungeonOrigin + new Vector3((x + .5f) * DungeonCellSize24, 0, (y + .5f) * DungeonCellSize24); }
}
}
