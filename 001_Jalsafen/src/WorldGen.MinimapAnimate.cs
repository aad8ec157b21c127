/*
 * Builds the minimap texture once, and moves the animated scenery from the clock on every call to
 * Animate. BuildMinimap samples one world point at each pixel centre and colors it by its tile, by
 * whether it lies outside the world or on unwalkable ground, and by an ordered dither. It then
 * stamps the points of interest in mapMarks and the edge of a square safe area over those base
 * pixels before uploading the texture. Animate keeps no state of its own: each pose comes only
 * from Time.time, so the same time always gives the same water and lava offsets and crystal poses.
 * The rest of the file declares shared static tables, caches and small data types used by other
 * parts of WorldGen.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
public static partial class WorldGen {
    static void BuildMinimap() {
        float extent = MapExtent;
        // Every color comes from the world's own biome, so each realm's map shows
        // its own ground instead of the shared wasteland palette.
        Color[] wheel = {B.minimapBase, B.minimapDark, B.minimapPath, B.minimapPlaza,
            B.minimapLake, B.minimapShore, B.minimapIce};
        var px = new Color[MapRes * MapRes];
        for (int z = 0; z < MapRes; z++) {
            for (int x = 0; x < MapRes; x++) {
                // Pixel x maps to its centre in world space; with a resolution of 128 and an
                // extent of 200, x = 0 gives -200 + 0.5/128 × 400 = -198.4375.
                var p = new Vector3(-extent + (x + .5f) / MapRes * 2 * extent, 0,
                    -extent + (z + .5f) / MapRes * 2 * extent);
                // Anything past World.Half on either axis takes the border color; the extent can
                // reach beyond the world, so the map gets a frame.
                Color c = (Mathf.Abs(p.x) > World.Half || Mathf.Abs(p.z) > World.Half)
                    ? B.minimapBorder : wheel[TileAt(p)];
                // Unwalkable ground is drawn as the border color moved a quarter of the way toward
                // the dark color, unless the layout is a hole style.
                if (World.HasMask && !World.Walkable(p) && (Layout == null || !Layout.HoleStyle))
                    c = Color.Lerp(B.minimapBorder, B.minimapDark, .25f);
                // Each pixel is scaled by .92 plus .08 times the Bayer value at its position, a
                // fixed ordered pattern that keeps flat areas from looking uniform.
                c *= .92f + Art.Bayer(x, z) * .08f;
                // The scaling above also scaled alpha, so it is set back to fully opaque here.
                c.a = 1;
                px[x + z * MapRes] = c;
            }
        }
        Color dark = Color.Lerp(B.minimapDark, Color.black, .35f);
        var iceP = Art.Hex("d8d0c0");
        var bladeP = Art.Hex("8ff3ff");
        var skyP = Art.Hex("bff0ff");
        var mbwP = Art.Hex("e8c890");
        // Indexed by the type stored in a mark's w, so w must lie between 0 and 9; a clear entry
        // means that type is never drawn.
        Color[] mark = {
            Color.clear,                          // MUnderwater   — the straits, drawn as water
            dark, Art.Hex("6f7480"),              // MObelisk, MGlacier — worked by someone, maybe gone
            Color.clear,                          // MRelease      — a passage, not a place
            B.minimapLake,                        // MMirror       — the lake bottom, cool blue
            Color.clear,                          // MCrown        — the hidden niche, off the map
            iceP, bladeP, skyP, mbwP,             // the new realms: white / electrum / teal / stone
        };
        foreach (var poi in mapMarks) {
            // Each mark packs world x in x, world z in y, a radius in world units in z, and its
            // type in w.
            int t = (int)poi.w;
            Color mc = mark[t];
            // Marks whose color is fully transparent are skipped rather than drawn as holes.
            if (mc.a == 0) continue;
            var mp = WorldToMap(new Vector3(poi.x, 0, poi.y));
            int cx = (int)(mp.x * MapRes), cy = (int)(mp.y * MapRes);
            // The radius converts from world units to pixels; a radius of 10 with an extent of 200
            // at 128 pixels gives 10 / 400 × 128 = 3.2, rounded to 3.
            int r = Mathf.Max(0, Mathf.RoundToInt(poi.z / (2 * extent) * MapRes));
            // Type 9 is drawn as a ring rather than a filled disc.
            bool disc = t == 9;
            for (int dz = -r; dz <= r; dz++)
                for (int dx = -r; dx <= r; dx++) {
                    int d2 = dx * dx + dz * dz;
                    // The +1 rounds the disc's outline slightly. With r = 3 a ring keeps squared
                    // distances from 4 to 10. With r = 0 a ring draws nothing, and with r = 1 it
                    // fills the whole 3×3 block.
                    if (d2 > r * r + 1 || (disc && d2 < (r - 1) * (r - 1))) continue;
                    int px2 = cx + dx, py2 = cy + dz;
                    // Pixels falling off the texture are dropped, so marks near the edge are
                    // clipped instead of wrapping to the next row.
                    if (px2 < 0 || py2 < 0 || px2 >= MapRes || py2 >= MapRes) continue;
                    px[px2 + py2 * MapRes] = mc;
                }
        }
        // The square safe area's outline is drawn last, over the marks: one point per world unit
        // along each of its four sides.
        if (World.SafeIsSquare)
            for (int i = -(int)World.SafeHalf; i <= (int)World.SafeHalf; i++)
                foreach (var e in new[] { new Vector3(i, 0, World.SafeHalf), new Vector3(i, 0, -World.SafeHalf),
                             new Vector3(World.SafeHalf, 0, i), new Vector3(-World.SafeHalf, 0, i) }) {
                    // Skipping |i| < 4 leaves a gap of seven units (-3 to 3) in the middle of
                    // every side.
                    if (Mathf.Abs(i) < 4) continue;
                    var mp = WorldToMap(e);
                    int px2 = (int)(mp.x * MapRes), py2 = (int)(mp.y * MapRes);
                    if (px2 >= 0 && py2 >= 0 && px2 < MapRes && py2 < MapRes)
                        px[px2 + py2 * MapRes] = Art.Hex("e8e2d4");
                }
        // Destroying the previous texture first means a rebuild leaves only one minimap texture
        // alive.
        if (Minimap) Object.Destroy(Minimap);
        // Point filtering keeps the dithered pixels crisp, and clamping stops the edges from
        // bleeding into the opposite side.
        Minimap = new Texture2D(MapRes, MapRes, TextureFormat.RGBA32, false) {
            filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp
        };
        Minimap.SetPixels(px);
        // Apply uploads the pixels; without it the SetPixels changes stay only on the CPU copy.
        Minimap.Apply();
    }

    public static void Animate() {
        float t = Time.time;
        AnimateSpectacles(t);
        // Floor makes the water move in whole steps of 1/32. Sideways it steps 1.5 times a second,
        // so at t = 2 the x offset is 3/32. The other axis swings between -3/32 and 3/32.
        if (WaterMat)
            WaterMat.SetTextureOffset("_BaseMap", new Vector2(
                Mathf.Floor(t * 1.5f) / 32, Mathf.Floor(Mathf.Sin(t * .5f) * 3) / 32));
        // The lava scrolls with the same pixel steps: slow, downhill, hot.
        if (LavaMat) {
            // Lava steps 0.8 times a second on one axis and 0.5 on the other.
            var off = new Vector2(Mathf.Floor(t * .8f) / 32, Mathf.Floor(t * .5f) / 32);
            // The base and emission maps get the same offset so the glow stays aligned with the
            // texture.
            LavaMat.SetTextureOffset("_BaseMap", off);
            LavaMat.SetTextureOffset("_EmissionMap", off);
        }
        if (Crystal) {
            // Twelve steps a second of 7.5 degrees each turn the crystal 90 degrees a second in
            // visible ticks.
            Crystal.rotation = Quaternion.Euler(0, Mathf.Floor(t * 12) * 7.5f, 0);
            // The bob rounds sin × 4 to one of nine levels and divides by ArenaR, so the crystal
            // moves in steps of 1/ArenaR above CrystalBase.
            Crystal.position = CrystalBase + Vector3.up *
                (Mathf.Round(Mathf.Sin(t * 1.6f) * 4) / ArenaR);
        }
        if (WaystoneCrystal) {
            WaystoneCrystal.rotation = Quaternion.Euler(0, Mathf.Floor(t * 12) * 7.5f, 0);
            // The waystone crystal floats 3.4 above the waystone, with its bob rounded to seven
            // levels.
            WaystoneCrystal.position = World.Waystone + Vector3.up *
                (3.4f + Mathf.Round(Mathf.Sin(t * 2f) * 3) / ArenaR);
        }
    }

    static readonly Color AmberGold = Art.Hex("f6c453");
    static readonly Color AmberHoney = Art.Hex("e39b2d");
    static readonly Color AmberDeep = Art.Hex("b45a0a");
    static readonly Color AmberCream = Art.Hex("f4e2b0");
    static readonly Color AmberLilac = Art.Hex("cdb8ff");
    static readonly List<Material> glowMats = new List<Material>();
    static readonly List<Color> glowBase = new List<Color>();
    static readonly Material[] combFills = new Material[4];
    static readonly Vector3 FacetLight = new Vector3(-.45f, .75f, -.5f).normalized;
    static readonly List<Vector3[]> honeyCanals = new List<Vector3[]>();
    static readonly List<float> canalWidth = new List<float>();
    static readonly List<Vector4> honeyDiscs = new List<Vector4>();
    static readonly List<Vector4> honeyBridges = new List<Vector4>();
    static readonly List<Vector4> honeyFalls = new List<Vector4>();
    public static readonly List<HoneyPool> HoneyPools = new List<HoneyPool>();
    static readonly List<Vector4> hardened = new List<Vector4>();
    static readonly Color[] CityPaint = {Art.Hex("2f5a58"), Art.Hex("6e2b34"), Art.Hex("34406e"),
        Art.Hex("4f5e2e"), Art.Hex("5a3a6e"), Art.Hex("7a4a24"), Art.Hex("2e4a6a")};
    static readonly Color[] CityPlaster = {Art.Hex("f2e8d2"), Art.Hex("efdcc0"), Art.Hex("eadfd0"),
        Art.Hex("e6e2cc"), Art.Hex("f0e2d6"), Art.Hex("e9e4d2"), Art.Hex("efe2c8")};
    static readonly Color[] CityFlowers = {Art.Hex("ff7a96"), Art.Hex("ffd34a"), Art.Hex("b48cff"),
        Art.Hex("ff9a5a"), Art.Hex("f4f0ff"), Art.Hex("ff7a96"), Art.Hex("8fd0ff")};
    /// <summary>
    /// The shader property IDs are cached once so per-frame color updates avoid string lookups.
    /// </summary>
    static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
    static float windowsAt = -1;
    public static readonly Vector3 DungeonOrigin = new Vector3(640, 0, -46);
    public static Vector3 DungeonGate = new Vector3(9999, 0, 9999);
    public static string DepthsName = "";
    public static readonly List<Vector3> DungeonRooms = new List<Vector3>();
    static readonly List<RectInt> drects = new List<RectInt>();
    static readonly Dictionary<int, DungeonLandmark25> dungeonLandmarks25 = new Dictionary<int, DungeonLandmark25>();
    static readonly Dictionary<MapId, Mesh> dungeonReliefs25 = new Dictionary<MapId, Mesh>();
    static readonly Dictionary<int, Material> dungeonMasonry24 = new Dictionary<int, Material>();
    static readonly Mesh[,] dungeonWallModules = new Mesh[6, 2];
    static readonly Mesh[] dungeonCrowns24 = new Mesh[6];
    /// <summary>
    /// DirX and DirZ are read together by index: 0 is +x, 1 is -x, 2 is +z, 3 is -z.
    /// </summary>
    static readonly int[] DirX = {1, -1, 0, 0};
    static readonly int[] DirZ = {0, 0, 1, -1};
    static readonly Mesh[] groveTrunk = new Mesh[3];
    static readonly Mesh[] groveNight = new Mesh[3];
    static readonly Mesh[] groveDay = new Mesh[45];
    /// <summary>
    /// One material array for each of the five color rows in GroveHex.
    /// </summary>
    static readonly Material[][] groveDayMats = new Material[5][];
    public static readonly List<Vector4> ElyGrove = new List<Vector4>();
    public static readonly List<Transform> ElyBoughs = new List<Transform>();
    /// <summary>
    /// Five rows of three hex colors each.
    /// </summary>
    static readonly string[][] GroveHex = {
        new[] {"f08fb8", "ffd0e2", "fff6fa"},
        new[] {"e9e2d2", "ffffff", "f3cf74"},
        new[] {"a487e6", "d2c2ff", "7a5cd4"},
        new[] {"efb53c", "ffe394", "ff9a3c"},
        new[] {"6cc46f", "b0ea92", "ff9ec4"},
    };
    static readonly List<Round> groveRound = new List<Round>();
    /// <summary>
    /// 36 floats hold four values for each of the nine flags in elyLipFlag.
    /// </summary>
    static readonly float[] elyLipRect = new float[36];
    static readonly bool[] elyLipFlag = new bool[9];
    static readonly int ElyLipNightMapId = Shader.PropertyToID("_ElyNightMap");
    static readonly int ElyLipNightId = Shader.PropertyToID("_ElyNight");
    static readonly int ElyLipFloorId = Shader.PropertyToID("_ElyLip");
    static readonly string[] ElyFloorIds = {"g_ely_meadow", "g_ely_dark", "g_ely_path", "g_ely_bank",
        "g_ely_river", "g_ely_shallows", "g_ely_bladehill", "g_ely_garden", "g_ely_lattice", "g_ely_ruin",
        "g_ely_terrace", "g_ely_dais", "g_ely_camp"};
    static readonly float[] ElyZoneR = {30, 32, 30, 30, 30, 30, 28};
    /// <summary>
    /// Fourteen sets of part names.
    /// </summary>
    static readonly string[][] ElySets = {
        new[] {"stem", "asphodel", "lily", "bud", "foliage", "blossom"},
        new[] {"foliage", "foliage2", "asphodel", "bud", "marble", "bark", "stem"},
        new[] {"marble", "crack", "gold", "boulder"},
        new[] {"skirt", "boulder"},
        new[] {"steel", "hilt", "wood", "cloth", "boulder"},
        new[] {"tile", "seam", "gold"},
        new[] {"ruin", "wood", "paper", "moss", "marble", "glass"},
        new[] {"terrace", "seam", "wood", "gold", "bronze"},
        new[] {"marble", "pad", "blossom", "lily", "foliage", "moss", "bark", "stem"},
        new[] {"reed", "pad", "blossom", "marble", "wood", "boulder"},
        new[] {"cloud"},
        new[] {"skirt", "boulder"},
        new[] {"ivory", "gold", "aqua"},
        new[] {"pond", "marble"},
    };
    static readonly Dictionary<int, ElyBatch> elyBatches = new Dictionary<int, ElyBatch>();
    /// <summary>
    /// A marching-squares table: each of the 16 corner cases lists pairs of edge indices to join.
    /// Cases 0 and 15 have no edge, and the saddle cases 5 and 10 carry two segments.
    /// </summary>
    static readonly int[][] LodeRimSegments = {
        new int[0], new[] {3, 0}, new[] {0, 1}, new[] {3, 1},
        new[] {1, 2}, new[] {3, 2, 0, 1}, new[] {0, 2}, new[] {3, 2},
        new[] {2, 3}, new[] {2, 0}, new[] {0, 3, 1, 2}, new[] {2, 1},
        new[] {1, 3}, new[] {1, 0}, new[] {0, 3}, new int[0],
    };
    /// <summary>
    /// Twice the 16 cases in LodeRimSegments.
    /// </summary>
    static readonly Mesh[] lodeRimCases = new Mesh[32];
    /// <summary>
    /// Edge midpoints matching the indices in LodeRimSegments: 0 is -z, 1 is +x, 2 is +z, 3 is -x.
    /// </summary>
    static readonly Vector3[] LodeRimMid = {new Vector3(0, 0, -1), new Vector3(1, 0, 0),
        new Vector3(0, 0, 1), new Vector3(-1, 0, 0)};
    static readonly string[] LodeFloorIds = {"g_lode_camp", "g_lode_rust", "g_lode_filings", "g_lode_loam",
        "g_lode_rime", "g_lode_flagstone", "g_lode_hullplate", "g_lode_magnetite"};
    /// <summary>
    /// Preallocated for 256 sites so the list does not regrow while they are gathered.
    /// </summary>
    static readonly List<Vector3> lodeDecorSites = new List<Vector3>(256);
    static readonly Dictionary<string, LodeDecorMesh> lodeDecorMeshes = new Dictionary<string, LodeDecorMesh>();
    static readonly Dictionary<int, LodeDecorMesh> lodeFragments = new Dictionary<int, LodeDecorMesh>();
    static readonly Dictionary<Material, Material> lodeDepthMats = new Dictionary<Material, Material>();
    static readonly Vector3[] LodeCardinal = {Vector3.left, Vector3.right, Vector3.forward, Vector3.back};
    static readonly Vector4[] LodeFallSites = {
        new Vector4(10, 52, -9, 6), new Vector4(55, 60, -14, 5), new Vector4(100, 47, -7, 4),
        new Vector4(150, 58, -17, 6), new Vector4(200, 50, -11, 5), new Vector4(250, 62, -19, 7),
        new Vector4(290, 46, -8, 4), new Vector4(330, 57, -13, 5), new Vector4(30, 66, -22, 4),
        new Vector4(175, 41, -21, 3), new Vector4(120, 68, -24, 5), new Vector4(275, 40, -16, 3),
    };
    static readonly Color MirrorSky = Art.Hex("9cc7e8");
    static readonly Color MirrorRose = Art.Hex("e7a4b8");
    static readonly Color MirrorGold = Art.Hex("f3c77a");
    static readonly Color MirrorViolet = Art.Hex("6b3fa0");
    static readonly Dictionary<Material, Material> reflectMats = new Dictionary<Material, Material>();
    public static readonly List<Vector3> MirrorSurfaces = new List<Vector3>();
    static readonly List<Object> paintedOwned = new List<Object>();
    static readonly Color HeavenLow = Art.Hex("fff0dc");
    static readonly Color HeavenMid = Art.Hex("cfe2f6");
    static readonly Color HeavenHigh = Art.Hex("9cc4f0");
    static readonly Color HeavenGold = Art.Hex("ffe2b0");
    static readonly Color HeavenCloud = Art.Hex("f2e8e4");
    static readonly Color CrustDark = Art.Hex("3a2c28");
    static readonly Color CrustLight = Art.Hex("5a4640");
    static readonly Color CrustSeam = Art.Hex("241816");
    static readonly Color StarTop = Art.Hex("0e1230");
    static readonly Color StarLow = Art.Hex("1a1e4a");
    static readonly Color StarNebula = Art.Hex("3a3a86");
    static readonly Color StarWarm = Art.Hex("ffe8b0");
    static readonly Color VoidTop = Art.Hex("07030e");
    static readonly Color VoidLow = Art.Hex("2a0e3a");
    static readonly Color VoidNebula = Art.Hex("5a1a6a");
    static readonly Color VoidStar = Art.Hex("e0b8ff");
    static readonly Dictionary<Material, Material[]> leafShades = new Dictionary<Material, Material[]>();
    /// <summary>
    /// Four color multipliers for shade variants; the first is the identity, so variant 0 keeps the
    /// source material's color.
    /// </summary>
    static readonly Vector3[] ShadeMul = {new Vector3(1, 1, 1), new Vector3(.82f, .9f, .88f),
        new Vector3(1.14f, 1.1f, .82f), new Vector3(.92f, 1.03f, 1.1f)};
    static readonly Dictionary<Material, Material[]> rockShades = new Dictionary<Material, Material[]>();
    /// <summary>
    /// The same scheme as ShadeMul, with its own tints for rock.
    /// </summary>
    static readonly Vector3[] RockMul = {new Vector3(1, 1, 1), new Vector3(.9f, 1, .84f),
        new Vector3(.82f, .85f, .94f), new Vector3(1.1f, 1.07f, 1.02f)};
    public static Vector3 ArenaCenter = new Vector3(0, 0, 84);
    public static readonly List<Lake> Lakes = new List<Lake>();
    public static readonly List<Vector4> Brushes = new List<Vector4>();
    static readonly List<Vector3[]> roads = new List<Vector3[]>();
    static readonly List<Vector4> mapMarks = new List<Vector4>();
    static readonly List<Vector3> pois = new List<Vector3>();
    static readonly Dictionary<string, Mesh> authoredScaledMeshes = new Dictionary<string, Mesh>();
    /// <summary>
    /// The rest position that Animate bobs the crystal above.
    /// </summary>
    static Vector3 CrystalBase = Vector3.up * 3.9f;
    static readonly HashSet<Light> flameLights = new HashSet<Light>();
    public static Vector3 Landmark = new Vector3(9999, 0, 9999);
    static readonly List<Spectacle> spectacles = new List<Spectacle>();
    /// <summary>
    /// Keyed by a position and an integer together, so meshes are shared only when both match.
    /// </summary>
    static readonly Dictionary<(Vector3, int), Mesh> lightOrbMeshes = new Dictionary<(Vector3, int), Mesh>();
    static readonly Dictionary<Color, Material[]> lightOrbMats = new Dictionary<Color, Material[]>();
    static readonly List<Vector3> shaftSpots = new List<Vector3>();
    static readonly List<Vector3> shaftPick = new List<Vector3>();
    static readonly List<Vector4> edgeBits = new List<Vector4>();
    static readonly float[] InnUpperX = {-3.45f, -1.12f, 1.12f, 3.45f};

    /// <summary>
    /// These annex types are marked serializable with public fields, the form Unity's serializer
    /// reads; the field names must match the stored data.
    /// </summary>
    [System.Serializable]
    sealed class AnnexRect {
        public int x, z, w, h;
    }

    [System.Serializable]
    sealed class AnnexPoint {
        public int x, z;
    }

    [System.Serializable]
    sealed class AnnexEntry {
        public string map;
        public int northX, northZ, southX, southZ;
    }

    /// <summary>
    /// Width and height give the layout's size; halls, links and cover are rectangles inside it,
    /// with one vault point and the map entries.
    /// </summary>
    [System.Serializable]
    sealed class AnnexLayout {
        public int version;
        public int width, height;
        public AnnexRect[] halls;
        public AnnexRect[] links;
        public AnnexRect[] cover;
        public AnnexPoint vault;
        public AnnexEntry[] entries;
    }

    /// <summary>
    /// One batch of combined geometry, carrying its set index, whether it casts shadows, and a
    /// running position sum and count.
    /// </summary>
    sealed class ElyBatch {
        public MeshBuilder mb;
        public Vector3 sum;
        public int n;
        public int set;
        public bool shadows;
        public string name;
    }

    /// <summary>
    /// Holds what AnimateSpectacles needs to move one showpiece: its base position, centre, phase,
    /// timer, optional light and orbiting children.
    /// </summary>
    class Spectacle {
        public Transform t;
        public int kind;
        public Vector3 basePos;
        public Vector3 center;
        public float phase;
        public float timer;
        public Light light;
        public Transform[] orbit;
    }

    public enum CityTrade { Smith, Baker, Alchemist, Weaver, Jeweler, Herbalist, Scribe }

    struct DungeonLandmark25 {
        public float yaw;
        public float scale;
    }

    struct DungeonTheme24 {
        public string floorTex;
        public string wallTex;
        public Color floor, wall, trim, light, under;
        public int crown;
    }

    struct LodeDecorMesh {
        public Mesh mesh;
        public Material[] mats;
    }

    enum WallStyle { Stone, Crystal, Timber, Metal, Furnace, Reliquary }
}
}
