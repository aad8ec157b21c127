/*
 * Rebuilds the whole world for one map in a fixed order. It first tears down the previous map's
 * scene roots, lists and materials, then reseeds Unity's random generator from the map id. One
 * per-map setup method then fills the shared WorldGen and World state: name, safe zone, spawn and
 * waystone points, biome, zones, lakes and roads. The later steps come after that state is set:
 * ground, lakes, structures, scatter, chests, features and critters. Static geometry goes under
 * the WorldStatic root, which is batched near the end, while chests are parented to WorldDynamic.
 */
using UnityEngine;

namespace Jalsafen
{
    // builds the world for a map: every zone gets its own look, prop shapes,
    // roads, lakes and feature structures. switch maps any time with Generate(map).
    public static partial class WorldGen
    {
        // ------------------------------------------------------------------
        // entry point: wipe the previous map's roots and state, set up the
        // map's zones and biome, then rebuild everything.
        // ------------------------------------------------------------------
        public static void Generate(MapId map)
        {
            // The reset steps run before anything is built so that nothing from the last map
            // carries over, since Generate runs again on every map switch.
            SharedLootInteractions.ResetWorld();
            ResetSharedHoneyEvidence();
            // The null-style checks skip the destroy on the first run, when no world exists yet.
            // Unity's Object.Destroy is deferred to the end of the frame, so the old hierarchy
            // briefly sits beside the new roots made below.
            if (Root) Object.Destroy(Root.gameObject);
            if (DynRoot) Object.Destroy(DynRoot.gameObject);
            // World.Half is set from the map before anything is placed, so every step below sees
            // the new map's value.
            World.Half = World.HalfFor(map);
            WaterArt.BeginRegion();
            World.ClearContactAO();
            flameLights.Clear();
            // Entries that were already destroyed elsewhere test false and are skipped, and the
            // list is then emptied so it never keeps dead references.
            paintedOwned.ForEach(o => { if (o) Object.Destroy(o); }); paintedOwned.Clear();
            // Seeding from the map id makes each map lay out the same way every time it is
            // generated; for example, enum value 2 seeds 1337 + 2 * 101 = 1539. Every random draw
            // below takes from this one sequence, so adding or reordering a draw shifts everything
            // after it.
            Random.InitState(1337 + (int)map * 101);
            World.Clear();
            World.Map = map;
            // These lists are filled again by the setup method chosen below, and clearing them
            // here keeps roads, lakes and torches from piling up across map switches.
            roads.Clear(); mapMarks.Clear(); pois.Clear(); Lakes.Clear(); Brushes.Clear(); HoneyPools.Clear(); DayNight.Torches.Clear();
            // The new roots are created after the clears, so every builder below parents its
            // objects into the new map's hierarchy.
            Root = new GameObject("WorldStatic").transform;
            DynRoot = new GameObject("WorldDynamic").transform;
            // Both crystal references are nulled and the base point is reset, so a map that never
            // sets them does not keep the previous map's values.
            Crystal = null;
            WaystoneCrystal = null;
            CrystalBase = Vector3.up * 3.9f;
            Foliage.Clear(); Occlusion.Clear(); spectacles.Clear(); shaftSpots.Clear();
            // Both materials are destroyed and their fields nulled, so neither field still points
            // to the old map's material.
            if (shaftMat) Object.Destroy(shaftMat); if (poolMat) Object.Destroy(poolMat);
            shaftMat = null; poolMat = null;
            // Landmark and DungeonGate start at a far-off point with x 9999, which is past the
            // 9000 cutoff used below for failed RandomFree picks, and they stay there unless a
            // later step sets them.
            Landmark = new Vector3(9999f, 0f, 9999f);
            DungeonGate = new Vector3(9999f, 0f, 9999f);
            BuildPropMeshes();
            BuildBiomePropMeshes();
            // Exactly one setup method runs; the three shown set the map name, safe zone, spawn,
            // waystone, arena center, biome B, zones, lakes and roads. Any map id not listed,
            // including LumenVale, falls through to SetupLumen.
            switch (map)
            {
                case MapId.Frostfang:       SetupFrost(); break;
                case MapId.Emberfall:       SetupEmber(); break;
                case MapId.SunkenMire:      SetupMire(); break;
                case MapId.StarfallWastes:  SetupStarfall(); break;
                case MapId.GloomrootHollow: SetupGloomroot(); break;
                case MapId.StormspireHeights: SetupStormspire(); break;
                case MapId.ShatteredRift:   SetupRift(); break;
                case MapId.AurumSanctum:    SetupAurum(); break;
                case MapId.PetalfallShrines: SetupPetal(); break;
                case MapId.HollowcrownNecropolis: SetupHollow(); break;
                case MapId.SleepingGiants:  SetupGiants(); break;
                case MapId.TidewreckShoals: SetupTide(); break;
                case MapId.StarweaveObservatory: SetupStars(); break;
                case MapId.ThornheartJungle: SetupJungle(); break;
                case MapId.MidnightCarnival: SetupCarnival(); break;
                case MapId.SandsOfAeon: SetupAeon(); break;
                case MapId.HellforgeBastion: SetupForge(); break;
                case MapId.WyrmspinePeaks: SetupWyrm(); break;
                case MapId.FallenHeaven: SetupHeaven(); break;
                case MapId.Mirrormere: SetupMirror(); break;
                case MapId.Amberhold: SetupAmber(); break;
                case MapId.LodestarReaches: SetupLodestar(); break;
                case MapId.Elysium: SetupElysium(); break;
                default:                    SetupLumen(); break;
            }
            // ApplyLayout runs after setup, so it sees the zones, roads and points that setup just
            // defined.
            ApplyLayout(map);
            // The three map-specific planning calls run after the layout and before the ground is
            // built.
            if (map == MapId.Amberhold) PlanAmberHoney();
            if (map == MapId.LodestarReaches) PlanLode();
            if (map == MapId.Elysium) PlanEly();

            // Ground and lakes are built only after the setup switch and layout have refilled B
            // and Lakes.
            BuildGround();
            BuildLakes();
            // Most maps get a camp at (0,0,-70), one feature structure and a tinted arena. For
            // Frostfang and Emberfall, the camp is the same point their setup passes to SetSafe,
            // and each feature sits on a zone center, e.g. the crystal hollow at (-50,0,40) is
            // Shard Hollow's center.
            switch (map)
            {
                case MapId.Frostfang:
                    BuildCamp(new Vector3(0, 0, -70f), false);
                    BuildCrystalHollow(new Vector3(-50f, 0, 40f));
                    BuildArena(Art.Hex("8fd8ff"), new Color(0.6f, 1.8f, 3f));
                    break;
                case MapId.SunkenMire:
                    BuildCamp(new Vector3(0, 0, -70f), false);
                    BuildWitchlight(new Vector3(-50f, 0, 40f));
                    BuildArena(Art.Hex("8aff6a"), new Color(0.8f, 2.6f, 0.6f));
                    break;
                case MapId.Emberfall:
                    // The camp's second argument is true only here and for ShatteredRift and
                    // HellforgeBastion.
                    BuildCamp(new Vector3(0, 0, -70f), true);
                    BuildObsidianSpires(new Vector3(-50f, 0, 40f));
                    BuildArena(Art.Hex("ff7a2a"), new Color(3f, 1f, 0.3f));
                    break;
                case MapId.StarfallWastes:
                    BuildCamp(new Vector3(0, 0, -70f), false);
                    BuildFallenStar(new Vector3(55f, 0, 50f));
                    BuildArena(Art.Hex("ffd06a"), new Color(3f, 2.2f, 0.6f));
                    break;
                case MapId.GloomrootHollow:
                    BuildCamp(new Vector3(0, 0, -70f), false);
                    BuildMotherShroom(new Vector3(-58f, 0, 29f));
                    BuildArena(Art.Hex("6affe0"), new Color(0.4f, 2.6f, 2.1f));
                    break;
                case MapId.StormspireHeights:
                    BuildCamp(new Vector3(0, 0, -70f), false);
                    BuildLightningSpire(new Vector3(55f, 0, 50f));
                    BuildArena(Art.Hex("8fd8ff"), new Color(1.2f, 2.2f, 3.2f));
                    break;
                case MapId.ShatteredRift:
                    BuildCamp(new Vector3(0, 0, -70f), true);
                    BuildRiftShard(new Vector3(-50f, 0, 40f));
                    BuildArena(Art.Hex("ff6aff"), new Color(2.6f, 0.6f, 3f));
                    break;
                case MapId.AurumSanctum:
                    BuildCamp(new Vector3(0, 0, -70f), false);
                    BuildSunAstrolabe(new Vector3(55f, 0, 50f));
                    BuildArena(Art.Hex("ffd34a"), new Color(3f, 2.3f, 0.7f));
                    break;
                case MapId.FallenHeaven:
                    BuildCamp(new Vector3(0, 0, -70f), false);
                    BuildGodcorpse(new Vector3(-50f, 0, 40f));
                    BuildArena(Art.Hex("ffe08a"), new Color(3f, 2.6f, 1.2f));
                    break;
                case MapId.Mirrormere:
                    // Mirrormere and Amberhold put their camp on the safe-zone center, take their
                    // feature position from MapLayout rather than a fixed vector, and use their
                    // own arena builders.
                    BuildCamp(World.SafeCenter, false);
                    BuildMirrorCathedral(MapLayout.MirrorCathedral);
                    BuildMirrorArena();
                    break;
                case MapId.Amberhold:
                    BuildCamp(World.SafeCenter, false);
                    BuildAmberHeart(MapLayout.AmberHeart);
                    BuildAmberArena();
                    break;
                case MapId.LodestarReaches:
                    // Lodestar Reaches and Elysium build only their site sets here, with no camp
                    // or arena call.
                    BuildLodestarSites();
                    break;
                case MapId.Elysium:
                    BuildElysiumSites();
                    break;
                case MapId.WyrmspinePeaks:
                    BuildCamp(new Vector3(0, 0, -70f), false);
                    BuildWyrmskull(new Vector3(55f, 0, 50f));
                    BuildArena(Art.Hex("ff5a1a"), new Color(3f, 0.9f, 0.2f));
                    break;
                case MapId.HellforgeBastion:
                    BuildCamp(new Vector3(0, 0, -70f), true);
                    BuildGreatFurnace(new Vector3(-50f, 0, 40f));
                    BuildArena(Art.Hex("ff7a2a"), new Color(3f, 1f, 0.2f));
                    break;
                case MapId.SandsOfAeon:
                    BuildCamp(new Vector3(0, 0, -70f), false);
                    BuildGreatHourglass(new Vector3(55f, 0, 50f));
                    BuildArena(Art.Hex("ffe08a"), new Color(2.8f, 2.3f, 0.8f));
                    break;
                case MapId.MidnightCarnival:
                    BuildCamp(new Vector3(0, 0, -70f), false);
                    BuildGrandCarousel(new Vector3(-50f, 0, 40f));
                    BuildArena(Art.Hex("d86aff"), new Color(2.4f, 0.8f, 2.8f));
                    break;
                case MapId.ThornheartJungle:
                    BuildCamp(new Vector3(0, 0, -70f), false);
                    BuildHeartwood(new Vector3(55f, 0, 50f));
                    BuildArena(Art.Hex("8aff6a"), new Color(1.0f, 2.8f, 0.8f));
                    break;
                case MapId.StarweaveObservatory:
                    BuildCamp(new Vector3(0, 0, -70f), false);
                    BuildGreatOrrery(new Vector3(-50f, 0, 40f));
                    BuildArena(Art.Hex("b8a8ff"), new Color(1.6f, 1.3f, 3.2f));
                    break;
                case MapId.TidewreckShoals:
                    BuildCamp(new Vector3(0, 0, -70f), false);
                    BuildLeviathanBones(new Vector3(55f, 0, 50f));
                    BuildArena(Art.Hex("3ad8e8"), new Color(0.4f, 2.4f, 2.8f));
                    break;
                case MapId.SleepingGiants:
                    BuildCamp(new Vector3(0, 0, -70f), false);
                    BuildSleepingGiant(new Vector3(-50f, 0, 40f));
                    BuildArena(Art.Hex("ffb04a"), new Color(3f, 1.6f, 0.4f));
                    break;
                case MapId.HollowcrownNecropolis:
                    BuildCamp(new Vector3(0, 0, -70f), false);
                    BuildSoulSpire(new Vector3(55f, 0, 50f));
                    BuildArena(Art.Hex("5ff0e0"), new Color(0.4f, 2.6f, 2.4f));
                    break;
                case MapId.PetalfallShrines:
                    BuildCamp(new Vector3(0, 0, -70f), false);
                    BuildBlossomTree(new Vector3(-50f, 0, 40f));
                    BuildArena(Art.Hex("ff9ac8"), new Color(3f, 1.1f, 2f));
                    break;
                default:
                    // Lumen Vale and any unlisted map get a city and ruins instead of a camp and
                    // feature.
                    BuildCity();
                    BuildRuins();
                    BuildArena(Art.Hex("b48cff"), new Color(1.4f, 0.6f, 3.2f));
                    break;
            }
            // These run after the per-map structures and use the World.Waystone point that the
            // setup method chose.
            BuildWaystone(World.Waystone);
            DressLandmark(map);
            Curio.SpawnNear(World.Waystone, DynRoot);
            // The border is skipped only when a layout exists and sets HoleStyle; with no layout
            // it is always built.
            if (Layout == null || !Layout.HoleStyle) BuildBorder();
            BuildLayoutEdges();

            // Scattering happens after roads, lakes and structures have all been placed.
            ScatterNature();
            ScatterBiomeProps();
            ScatterLateProps();
            // Brushes are built on just these seven maps; World.Map equals map here because it was
            // set at the start.
            if (World.Map == MapId.LumenVale || World.Map == MapId.SunkenMire || World.Map == MapId.GloomrootHollow ||
                World.Map == MapId.StormspireHeights || World.Map == MapId.PetalfallShrines || World.Map == MapId.SleepingGiants ||
                World.Map == MapId.ThornheartJungle)
                BuildBrushes();
            BuildDungeon(map);
            // up to three chests per map, placed in zones with a level range
            for (int t = 0, tries = 0; t < 3 && tries < 60; tries++)
            {
                Vector3 h = RandomFree(1.5f);
                if (h.x > 9000f || World.InSafeZone(h)) continue;
                Zone hz = World.ZoneAt(h);
                if (hz == null || hz.minLvl == hz.maxLvl) continue;
                // The chest takes its zone's top level, so a point in Ruins of Kael (levels 5 to
                // 8) gives a level 8 chest. It also gets a random yaw in degrees and the map's
                // region color.
                DepthsChest.Spawn(h, Random.value * 360f,
                    Regions.Meta(map).color, hz.maxLvl, DynRoot);
                t++;
            }
            SpawnFeatures(map);
            if (map == MapId.LodestarReaches) LodeWorks.Spawn();
            if (map == MapId.Elysium) ElyWorks.Spawn();
            // Maps whose enum value is below 4 always get 45 critter attempts, with no option
            // check and no random-state restore. Failed or safe-zone picks are skipped, not
            // retried, so fewer than 45 critters may spawn.
            if ((int)map < 4)
            {
                for (int i = 0; i < 45; i++)
                {
                    Vector3 cp = RandomFree(1f);
                    if (cp.x > 9000f || World.InSafeZone(cp)) continue;
                    Critter.Spawn(cp, map);
                }
            }
            else if (Critter.Lives(map) && EnvLook.On("critters"))
            {
                // the random state is restored afterwards so critters don't shift later rolls
                Random.State __ls = Random.state;
                // This uses the same skip rule with 30 attempts, and runs only when the map
                // supports critters and the critters option is on.
                for (int i = 0; i < 30; i++)
                {
                    Vector3 cp = RandomFree(1f);
                    if (cp.x > 9000f || World.InSafeZone(cp)) continue;
                    Critter.Spawn(cp, map);
                }
                Random.state = __ls;
            }
            BuildMinimap();
            // Batching runs once every static object is parented under Root; objects added to Root
            // after this call are not part of the combine, and batched objects are not meant to
            // move.
            StaticBatchingUtility.Combine(Root.gameObject);
            BakeContactShadows();
            GrassField.Rebuild();
            TorchGlow.Ensure();
            ContactShadows.Ensure();
            AmbientLife.Ensure();
        }

        /// <summary>
        /// Writes the safe zone into four World fields. SetupLumen passes a square of half 24,
        /// while SetupFrost and SetupEmber pass a non-square zone of half 13.
        /// </summary>
        static void SetSafe(Vector3 c, float half, bool square, string name)
        {
            World.SafeCenter = c;
            World.SafeHalf = half;
            World.SafeIsSquare = square;
            World.SafeName = name;
        }

        // ------------------------------------------------------------------
        // ZONE DEFINITIONS
        // ------------------------------------------------------------------
        static void SetupLumen()
        {
            // The spawn at z -13 and the waystone at z -16.5 both lie inside the square safe zone
            // of half 24 centered on the origin.
            World.MapName = "Lumen Vale";
            SetSafe(Vector3.zero, 24f, true, "Jalsafen Citadel");
            World.Spawn = new Vector3(0, 0, -13f);
            World.Waystone = new Vector3(0, 0, -16.5f);
            ArenaCenter = new Vector3(0, 0, 84f);
            ruinsCenter = new Vector3(-56f, 0, 40f);
            B = new Biome
            {
                ground = new[] { Art.Mat("g_grass"), Art.Mat("g_grassdark"), Art.Mat("dirt"), Art.Mat("cobble"),
                                 Art.Mat("dirt", Art.Hex("e8d8a8"), null, 0.05f), Art.Mat("ice") },
                minimapBase = Art.Hex("4d8a48"), minimapDark = Art.Hex("2f6b3a"), minimapPath = Art.Hex("9a7350"),
                minimapPlaza = Art.Hex("8a8c96"), minimapShore = Art.Hex("cbb98a"), minimapIce = Art.Hex("9ac4e4"),
                minimapLake = Art.Hex("3a7fae"), minimapBorder = Art.Hex("6a6878"),
                treeBark = Art.Mat("bark"), treeLeaves = Art.Mat("leaves"), pineLeaves = Art.Mat("pine"),
                deadBark = Art.Mat("bark", Art.Hex("9a8a7a"), null, 0.05f),
                rock = Art.Mat("rock"), cliff = Art.Mat("rock", Art.Hex("b8b4c8"), null, 0.05f),
                tuft = Art.Mat("leaves", Art.Hex("cfe89a"), null, 0.05f),
                flowers = true, treeDensity = 0.12f,
                dust = new Color(0.82f, 0.76f, 0.62f, 0.7f)
            };

            // The two ints are the zone's min and max level; Colossus Altar's equal 10 and 10 keep
            // chests out of it.
            World.Zones.Add(new Zone("Lumen Meadow", new Vector3(0, 0, -52f), 26f, 1, 3, Art.Hex("7dc263")));
            World.Zones.Add(new Zone("Mirror Lake", new Vector3(50f, 0, -52f), 22f, 2, 4, Art.Hex("6aaed6")));
            World.Zones.Add(new Zone("Howling Woods", new Vector3(62f, 0, 10f), 28f, 3, 5, Art.Hex("347443")));
            World.Zones.Add(new Zone("Ashgrey Heath", new Vector3(-56f, 0, -46f), 26f, 4, 7, Art.Hex("9a948b")));
            World.Zones.Add(new Zone("Ruins of Kael", ruinsCenter, 28f, 5, 8, Art.Hex("c9b99a")));
            World.Zones.Add(new Zone("Brute's Clearing", new Vector3(62f, 0, 68f), 24f, 6, 9, Art.Hex("ac4a36")));
            World.Zones.Add(new Zone("Colossus Altar", ArenaCenter, 22f, 10, 10, Art.Hex("a070ff")));

            // The map's only lake sits at (50,-56), 4 units south of the Mirror Lake zone center.
            Lakes.Add(new Lake { center = new Vector3(50f, 0, -56f), r = 11f, kind = 0 });

            // Each road is a list of points. The south, east, west and north roads start 20 units
            // from the origin, which is inside the 24-unit safe square.
            roads.Add(new Vector3[] { new Vector3(0f, 0, -20f), new Vector3(0, 0, -40f), new Vector3(-5f, 0, -62f), new Vector3(-3f, 0, -112f) });   // south road
            roads.Add(new Vector3[] { new Vector3(20, 0, 0), new Vector3(42f, 0, 4f), new Vector3(70f, 0, 12f), new Vector3(112f, 0, 8f) });        // east road
            roads.Add(new Vector3[] { new Vector3(-20, 0, 0), new Vector3(-40f, 0, 12f), new Vector3(-52f, 0, 34f) });                              // west road
            // The north road ends at ArenaCenter.z - ArenaR, so it stops where the arena begins
            // along z.
            roads.Add(new Vector3[] { new Vector3(0, 0, 20f), new Vector3(3f, 0, 48f), new Vector3(0, 0, ArenaCenter.z - ArenaR) });                  // north road
            // The forks start on points of earlier roads: the lake fork at (42,4) on the east
            // road, and the Howling Woods fork at (3,48) on the north road.
            roads.Add(new Vector3[] { new Vector3(42f, 0, 4f), new Vector3(46f, 0, -30f), new Vector3(44f, 0, -44f) });                              // lake fork
            roads.Add(new Vector3[] { new Vector3(3f, 0, 48f), new Vector3(40f, 0, 58f), new Vector3(60f, 0, 66f) });                                 // howling woods fork
        }

        static void SetupFrost()
        {
            World.MapName = "Frostfang Peaks";
            // c is both the safe-zone center and the camp point Generate uses. The spawn lands 3
            // units north at (0,0,-67) and the waystone 1.5 units south at (0,0,-71.5), both
            // inside the 13-unit safe zone.
            Vector3 c = new(0, 0, -70f);
            SetSafe(c, 13f, false, "Frostwatch Outpost");
            World.Spawn = c + new Vector3(0, 0, 3f);
            World.Waystone = c + new Vector3(0, 0, -1.5f);
            ArenaCenter = new Vector3(0, 0, 84f);
            B = new Biome
            {
                ground = new[] { Art.Mat("g_snow"), Art.Mat("g_snow", Art.Hex("b8c8e0"), null, 0.05f),
                                 Art.Mat("g_snow", Art.Hex("97a3ba"), null, 0.05f), Art.Mat("cobble", Art.Hex("c8d0e0"), null, 0.05f),
                                 Art.Mat("g_snow", Art.Hex("a6b9d2"), null, 0.05f), Art.Mat("ice", Color.white, Color.black, 0.5f) },
                minimapBase = Art.Hex("dfe8f5"), minimapDark = Art.Hex("b8c8e0"), minimapPath = Art.Hex("8a8a98"),
                minimapPlaza = Art.Hex("9aa4b8"), minimapShore = Art.Hex("7a879c"), minimapIce = Art.Hex("8ac4ec"),
                minimapLake = Art.Hex("4a8ac0"), minimapBorder = Art.Hex("5a6478"),
                groundTex = "snow", darkTex = "snow",
                treeBark = Art.Mat("bark", Art.Hex("a09080"), null, 0.05f), treeLeaves = Art.Mat("snowpine"), pineLeaves = Art.Mat("snowpine"),
                deadBark = Art.Mat("bark", Art.Hex("c8c8d8"), null, 0.05f),
                rock = Art.Mat("frostrock"), cliff = Art.Mat("frostrock", Art.Hex("e0e8f4"), null, 0.05f),
                tuft = Art.Mat("foliage", Art.Hex("d8e8ff"), null, 0.05f),
                treeDensity = 0.16f, pineChance = 1f, crystals = true, crystalColor = Art.Hex("8fe0ff"),
                dust = new Color(0.95f, 0.97f, 1f, 0.8f)
            };

            // Shard Hollow's center at (-50,0,40) is where Generate places Frostfang's crystal
            // hollow.
            World.Zones.Add(new Zone("Whitepine Woods", new Vector3(-50f, 0, -32f), 28f, 9, 11, Art.Hex("cfdcec")));
            World.Zones.Add(new Zone("Glacier Lake", new Vector3(46f, 0, -24f), 24f, 10, 12, Art.Hex("8ac4ec")));
            World.Zones.Add(new Zone("Shard Hollow", new Vector3(-50f, 0, 40f), 26f, 11, 13, Art.Hex("8fe0ff")));
            World.Zones.Add(new Zone("Howling Ridge", new Vector3(55f, 0, 50f), 26f, 12, 14, Art.Hex("9aa4b8")));
            // Throne of Rime has level 15 to 15, so the chest loop never places a chest in it.
            World.Zones.Add(new Zone("Throne of Rime", ArenaCenter, 22f, 15, 15, Art.Hex("bff0ff")));

            // This lake shares the Glacier Lake zone center (46,0,-24) exactly.
            Lakes.Add(new Lake { center = new Vector3(46f, 0, -24f), r = 15f, kind = 1 });
            Lakes.Add(new Lake { center = new Vector3(-20f, 0, 10f), r = 7f, kind = 1 });

            // The main road runs from the camp to the arena's near edge. The other roads branch
            // from its points (0,-40) and (2,10), and the last one ends on the Howling Ridge
            // center (55,50).
            roads.Add(new Vector3[] { c, new Vector3(0f, 0, -40f), new Vector3(2f, 0, 10f), new Vector3(0f, 0, ArenaCenter.z - ArenaR) });
            roads.Add(new Vector3[] { new Vector3(0, 0, -40f), new Vector3(-30f, 0, -36f), new Vector3(-60f, 0, -30f) });
            roads.Add(new Vector3[] { new Vector3(0, 0, -40f), new Vector3(28f, 0, -32f) });
            roads.Add(new Vector3[] { new Vector3(2f, 0, 10f), new Vector3(-30f, 0, 30f), new Vector3(-48f, 0, 38f) });
            roads.Add(new Vector3[] { new Vector3(2f, 0, 10f), new Vector3(30f, 0, 40f), new Vector3(55f, 0, 50f) });
        }

        static void SetupEmber()
        {
            World.MapName = "Emberfall Caldera";
            // The camp, spawn and waystone follow the same offsets as SetupFrost, giving the same
            // points and the same 13-unit safe zone.
            Vector3 c = new(0, 0, -70f);
            SetSafe(c, 13f, false, "Cinder Bastion");
            World.Spawn = c + new Vector3(0, 0, 3f);
            World.Waystone = c + new Vector3(0, 0, -1.5f);
            ArenaCenter = new Vector3(0, 0, 84f);
            B = new Biome
            {
                ground = new[] { Art.Mat("g_ash"), Art.Mat("g_ash", Art.Hex("c8a8a0"), null, 0.05f),
                                 Art.Mat("g_ash", Art.Hex("a3827a"), null, 0.05f), Art.Mat("cobble", Art.Hex("6a5a5a"), null, 0.05f),
                                 Art.Mat("obsidian", Color.white, new Color(0.25f, 0.06f, 0.02f), 0.05f), Art.Mat("ice") },
                minimapBase = Art.Hex("3a3134"), minimapDark = Art.Hex("5a4648"), minimapPath = Art.Hex("6a4a40"),
                minimapPlaza = Art.Hex("6a5a5a"), minimapShore = Art.Hex("201a26"), minimapIce = Art.Hex("8ac4ec"),
                minimapLake = Art.Hex("ff6a1a"), minimapBorder = Art.Hex("2a2024"),
                groundTex = "ash", darkTex = "ash",
                treeBark = Art.Mat("bark", Art.Hex("3a2a24"), null, 0.05f), treeLeaves = Art.Mat("foliage", Art.Hex("ff8a4a"), null, 0.05f),
                pineLeaves = Art.Mat("pinefoliage", Art.Hex("8a4a3a"), null, 0.05f), deadBark = Art.Mat("bark", Art.Hex("2a1e1a"), null, 0.05f),
                rock = Art.Mat("obsidian", Color.white, new Color(0.3f, 0.08f, 0.02f), 0.05f), cliff = Art.Mat("obsidian", Art.Hex("a08890"), new Color(0.2f, 0.05f, 0.01f), 0.05f),
                tuft = Art.Mat("foliage", Art.Hex("5a3a30"), null, 0.05f),
                treeDensity = 0.1f, pineChance = 0f, deadChance = 0.85f, embers = true,
                crystals = true, crystalColor = Art.Hex("ff6a2a"),
                dust = new Color(0.3f, 0.26f, 0.27f, 0.8f)
            };

            // Obsidian Flats at (-50,0,40) is where Generate builds the obsidian spires. Heart of
            // the Caldera has levels 22 to 22, so it gets no chests.
            World.Zones.Add(new Zone("Ashen Fields", new Vector3(-45f, 0, -36f), 28f, 15, 17, Art.Hex("5a4648")));
            World.Zones.Add(new Zone("Lava Rivers", new Vector3(42f, 0, -12f), 26f, 16, 18, Art.Hex("ff6a1a")));
            World.Zones.Add(new Zone("Burning Grove", new Vector3(55f, 0, 50f), 26f, 17, 19, Art.Hex("ff9a4a")));
            World.Zones.Add(new Zone("Obsidian Flats", new Vector3(-50f, 0, 40f), 26f, 18, 20, Art.Hex("463a52")));
            World.Zones.Add(new Zone("Heart of the Caldera", ArenaCenter, 22f, 22, 22, Art.Hex("ff3a1a")));

            // The largest lake, at (42,-14), lies 2 units from the Lava Rivers zone center
            // (42,-12).
            Lakes.Add(new Lake { center = new Vector3(42f, 0, -14f), r = 10f, kind = 2 });
            Lakes.Add(new Lake { center = new Vector3(-22f, 0, 8f), r = 6f, kind = 2 });
            Lakes.Add(new Lake { center = new Vector3(58f, 0, -40f), r = 6f, kind = 2 });

            // The main road again runs from the camp to the arena's near edge. The branches start
            // at (0,-40) and (4,12), and the last one ends on the Burning Grove center (55,50).
            roads.Add(new Vector3[] { c, new Vector3(0, 0, -40f), new Vector3(4f, 0, 12f), new Vector3(0f, 0, ArenaCenter.z - ArenaR) });
            roads.Add(new Vector3[] { new Vector3(0, 0, -40f), new Vector3(-40f, 0, -36f) });
            roads.Add(new Vector3[] { new Vector3(4f, 0, 12f), new Vector3(24f, 0, 2f), new Vector3(28f, 0, -20f) });
            roads.Add(new Vector3[] { new Vector3(4f, 0, 12f), new Vector3(-30f, 0, 32f), new Vector3(-48f, 0, 40f) });
            roads.Add(new Vector3[] { new Vector3(4f, 0, 12f), new Vector3(30f, 0, 40f), new Vector3(55f, 0, 50f) });
        }
    }
}
