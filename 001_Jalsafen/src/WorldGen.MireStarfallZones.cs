/*
 * Sets up the Sunken Mire and six later realms. Each setup method names the map, places the safe
 * camp, spawn, waystone and arena, fills a new Biome with ground materials, minimap colours and
 * scatter settings, and publishes it to B. It then appends five zones, some lakes and a road
 * network to the shared World.Zones, Lakes and roads collections. The late realms get their camp
 * layout from LateCamp and their roads from LateRoads, and LateCamp must run first because
 * LateRoads reads the ArenaCenter it sets. Nothing here clears those collections, so each setup
 * only adds to what they already hold.
 */
using UnityEngine;

namespace Jalsafen
{
    public static partial class WorldGen
    {
        /* ---------------- The Sunken Mire (tier 3) ----------------- */
        /// <summary>Tier 3's own map: a murky swamp, roads to all four outposts.</summary>
        static void SetupMire()
        {
            World.MapName = "Sunken Mire";
            // Every outpost placement below is an offset from this point: the spawn lands at
            // (0,0,-67) and the waystone at (0,0,-71.5), so moving the camp moves them together.
            Vector3 camp = new Vector3(0, 0, -70);
            // The same SetSafe call, with the same arguments apart from the name, is made by
            // LateCamp for every late realm.
            SetSafe(camp, 13, false, "Mosswatch Hamlet");
            World.Spawn = camp + new Vector3(0, 0, 3);
            World.Waystone = camp + new Vector3(0, 0, -1.5f);
            // ArenaCenter has to be set here, before the arena zone and the end point of the spine
            // road below read it; both take its z of 84.
            ArenaCenter = new Vector3(0, 0, 84);
            // A fresh Biome is filled field by field and handed to B only once every field is set.
            Biome b = new Biome();
            // Six ground entries, as in every realm setup in this file; only the last one passes a
            // Color rather than null as its third argument.
            b.ground = new[] { Art.Mat("g_grassdark", Art.Hex("8aa088"), null, 0.05f), Art.Mat("g_grassdark", Art.Hex("6a7a5a"), null, 0.05f),
                Art.Mat("dirt", Art.Hex("6e8c98"), null, 0.05f), Art.Mat("cobble", Art.Hex("8a9a80"), null, 0.05f),
                Art.Mat("dirt", Art.Hex("5c7682"), null, 0.05f), Art.Mat("dirt", Art.Hex("4e6672"), new Color(0.015f, 0.045f, 0.02f), 0.05f) };
            b.minimapBase = Art.Hex("4a6a48"); b.minimapDark = Art.Hex("34503a"); b.minimapPath = Art.Hex("7a6a48");
            b.minimapPlaza = Art.Hex("7a8a78"); b.minimapShore = Art.Hex("5a5a40"); b.minimapIce = Art.Hex("4a4030");
            b.minimapLake = Art.Hex("2a5a4a"); b.minimapBorder = Art.Hex("3a4a3a");
            b.treeBark = Art.Mat("bark", Art.Hex("5a5040"), null, 0.05f);
            b.treeLeaves = Art.Mat("leaves", Art.Hex("6a9a6a"), null, 0.05f);
            b.pineLeaves = Art.Mat("pine", Art.Hex("5a7a5a"), null, 0.05f);
            b.deadBark = Art.Mat("bark", Art.Hex("6a6a5a"), null, 0.05f);
            b.rock = Art.Mat("rock", Art.Hex("8a9a88"), null, 0.05f);
            b.cliff = Art.Mat("rock", Art.Hex("7a8a78"), null, 0.05f);
            b.tuft = Art.Mat("foliage", Art.Hex("9ab86a"), null, 0.05f);
            // The densest trees in the file: 0.14, against 0.012 to 0.07 in the late realms, with
            // deadChance 0.45 and pineChance 0.1.
            b.treeDensity = 0.14f; b.pineChance = 0.1f; b.deadChance = 0.45f;
            b.crystals = true; b.crystalColor = Art.Hex("8aff6a");
            b.dust = new Color(0.42f, 0.4f, 0.3f, 0.7f);
            // Assigning B replaces the previous biome outright; nothing is merged from it.
            B = b;
            // Each zone takes a name, a center, three numbers and a tint; here the last two
            // numbers rise outpost by outpost, 22–24, 23–25, 25–27, 26–28, up to 30–30 for the
            // arena zone.
            World.Zones.Add(new Zone("Rotting Fen", new Vector3(-48, 0, -34), 28, 22, 24, Art.Hex("6a7a4a")));
            World.Zones.Add(new Zone("Drowned Grove", new Vector3(48, 0, -20), 26, 23, 25, Art.Hex("3a6a5a")));
            World.Zones.Add(new Zone("Witchlight Hollow", new Vector3(-50, 0, 40), 26, 25, 27, Art.Hex("8aff6a")));
            World.Zones.Add(new Zone("Toadstool Marsh", new Vector3(55, 0, 50), 26, 26, 28, Art.Hex("b07a4a")));
            // Centered on ArenaCenter rather than a literal, so it follows any change to the arena
            // point; 22 as its third argument matches the arena zone of every realm here.
            World.Zones.Add(new Zone("Maw of the Mire", ArenaCenter, 22, 30, 30, Art.Hex("6aff4a")));
            // Lakes take a center, a radius r and a kind; this map uses kind 3 for four lakes and
            // kind 0 for the camp marsh.
            Lakes.Add(new Lake { center = new Vector3(-40, 0, -40), r = 9f, kind = 3 });   // bog
            Lakes.Add(new Lake { center = new Vector3(48, 0, -24), r = 12f, kind = 3 });   // great bog
            Lakes.Add(new Lake { center = new Vector3(60, 0, 52), r = 8f, kind = 3 });     // toadstool swamp
            Lakes.Add(new Lake { center = new Vector3(-22, 0, 8), r = 6f, kind = 0 });     // the camp marsh
            Lakes.Add(new Lake { center = new Vector3(26, 0, 24), r = 7f, kind = 3 });
            // The spine road runs from the camp through a junction at z = -40 and a bend at
            // (-4,0,12), then stops at z = 84 - ArenaR, the arena's edge, not its center. The
            // branches below start exactly on these waypoints so that they join the spine.
            roads.Add(new[] { camp, new Vector3(0, 0, -40), new Vector3(-4, 0, 12), new Vector3(0, 0, ArenaCenter.z - ArenaR) });
            // Ends at (-30,0,-30), about 14.1 units from the bog at (-40,0,-40), which is outside
            // its 9-unit radius.
            roads.Add(new[] { new Vector3(0, 0, -40), new Vector3(-30, 0, -30) });          // to the bog
            // Ends at (26,0,-14), about 24.2 units from the great bog at (48,0,-24), which is well
            // outside its 12-unit radius.
            roads.Add(new[] { new Vector3(0, 0, -40), new Vector3(26, 0, -14) });           // to the grove
            // Ends at (-48,0,40), two units east of Witchlight Hollow's center at (-50,0,40).
            roads.Add(new[] { new Vector3(-4, 0, 12), new Vector3(-30, 0, 30), new Vector3(-48, 0, 40) });  // to the hollow
            // Ends at (52,0,46), which is 8 and 6 units off the toadstool swamp at (60,0,52). That
            // gives a distance of 10, just outside its 8-unit radius.
            roads.Add(new[] { new Vector3(-4, 0, 12), new Vector3(30, 0, 44), new Vector3(52, 0, 46) });    // to the marsh
        }
        /* ---------------- Late realms ------------------------------- */
        /// <summary>Names the map and places the camp, spawn, waystone and arena shared by
        /// the late realms; returns the camp position.</summary>
        static Vector3 LateCamp(string safeName, string mapName)
        {
            // This is the same layout SetupMire writes inline: camp at (0,0,-70), spawn +3 on z,
            // waystone -1.5 on z, and the arena at z 84.
            World.MapName = mapName;
            Vector3 camp = new Vector3(0, 0, -70);
            SetSafe(camp, 13, false, safeName);
            World.Spawn = camp + new Vector3(0, 0, 3);
            World.Waystone = camp + new Vector3(0, 0, -1.5f);
            // Setting ArenaCenter here lets each realm's arena zone and LateRoads be built after
            // this call. If LateRoads ran first, it would read whatever ArenaCenter held before.
            ArenaCenter = new Vector3(0, 0, 84);
            // Returned so that the caller can pass the same point to LateRoads as the start of the
            // spine.
            return camp;
        }
        /// <summary>
        /// Adds the five-road network shared by the late realms. It builds a spine from the camp to
        /// the arena edge, two branches from the z = -40 junction and two from the bend at
        /// (4,0,12). Only the west and east end points vary by realm.
        /// </summary>
        static void LateRoads(Vector3 camp, Vector3 west, Vector3 east)
        {
            // Unlike the Mire spine, this one bends to x = +4. It reads ArenaCenter and ArenaR, so
            // LateCamp must already have run.
            roads.Add(new[] { camp, new Vector3(0, 0, -40), new Vector3(4, 0, 12), new Vector3(0, 0, ArenaCenter.z - ArenaR) });
            roads.Add(new[] { new Vector3(0, 0, -40), new Vector3(-30, 0, -30) });          // to the south-west zone
            roads.Add(new[] { new Vector3(0, 0, -40), new Vector3(28, 0, -16) });           // to the south-east zone
            // The west and east branches pass a fixed midpoint before reaching the caller's end
            // point, so a realm moves only the final stretch.
            roads.Add(new[] { new Vector3(4, 0, 12), new Vector3(-28, 0, 30), west });      // then west
            roads.Add(new[] { new Vector3(4, 0, 12), new Vector3(30, 0, 42), east });       // then east
        }
        /// <summary>
        /// Each late realm follows the same order: LateCamp, the biome, B, five zones, its lakes,
        /// then LateRoads with its west and east end points.
        /// </summary>
        static void SetupStarfall()
        {
            Vector3 camp = LateCamp("Comet's Rest", "Starfall Wastes");
            Biome b = new Biome();
            // The first entry uses the one-argument Art.Mat overload, as the first ground entry
            // does in every late realm. The last entry is the only one in the file with 0.8 as its
            // final argument.
            b.ground = new[] { Art.Mat("g_glass"), Art.Mat("g_glass", Art.Hex("d8d0c8"), null, 0.05f),
                Art.Mat("g_glass", Art.Hex("a99aba"), null, 0.05f), Art.Mat("cobble", Art.Hex("b0a0d0"), null, 0.05f),
                Art.Mat("ice", Art.Hex("c8b8f0"), new Color(0.15f, 0.1f, 0.3f), 0.05f),
                Art.Mat("ice", Art.Hex("d8c8ff"), new Color(0.35f, 0.25f, 0.6f), 0.8f) };
            b.minimapBase = Art.Hex("6a5a8a"); b.minimapDark = Art.Hex("54487a"); b.minimapPath = Art.Hex("8a7aa0");
            b.minimapPlaza = Art.Hex("b0a0d0"); b.minimapShore = Art.Hex("a898d0"); b.minimapIce = Art.Hex("d8c8ff");
            b.minimapLake = Art.Hex("c8b8f0"); b.minimapBorder = Art.Hex("3a2a5a");
            b.treeBark = Art.Mat("ice", Art.Hex("a898d0"), new Color(0.2f, 0.1f, 0.35f), 0.05f);
            b.treeLeaves = Art.Mat("foliage", Art.Hex("8a7ab0"), null, 0.05f);
            // Reuses the treeLeaves value instead of building a second material with Art.Mat.
            b.pineLeaves = b.treeLeaves;
            b.deadBark = Art.Mat("ice", Art.Hex("b8a8e0"), new Color(0.25f, 0.15f, 0.45f), 0.05f);
            b.rock = Art.Mat("rock", Art.Hex("8a7aa8"), null, 0.05f);
            b.cliff = Art.Mat("rock", Art.Hex("6a5a88"), null, 0.05f);
            b.tuft = Art.Mat("foliage", Art.Hex("c8b8e8"), null, 0.05f);
            // pineChance 0 with deadChance 1 is the same pair the Rift uses; a density of 0.025
            // keeps trees sparse.
            b.treeDensity = 0.025f; b.pineChance = 0f; b.deadChance = 1f;
            b.crystals = true; b.crystalColor = Art.Hex("e0c8ff");
            b.dust = new Color(0.75f, 0.65f, 0.9f, 0.75f);                 // glittering violet meteor dust
            B = b;
            World.Zones.Add(new Zone("Glass Dunes", new Vector3(-48, 0, -34), 28, 30, 32, Art.Hex("a88cd8")));
            World.Zones.Add(new Zone("Crater Fields", new Vector3(48, 0, -20), 26, 31, 33, Art.Hex("ffd06a")));
            World.Zones.Add(new Zone("Shimmering Sea", new Vector3(-50, 0, 40), 26, 33, 35, Art.Hex("d8c8ff")));
            World.Zones.Add(new Zone("Comet's Grave", new Vector3(55, 0, 50), 26, 34, 36, Art.Hex("ffe08a")));
            World.Zones.Add(new Zone("Starfall Crown", ArenaCenter, 22, 38, 38, Art.Hex("fff0b0")));
            // The largest lake in the file, r = 14, centered exactly on Shimmering Sea's zone
            // center at (-50,0,40).
            Lakes.Add(new Lake { center = new Vector3(-50, 0, 40), r = 14f, kind = 1 });    // the shimmering sea
            Lakes.Add(new Lake { center = new Vector3(30, 0, -44), r = 6f, kind = 1 });
            LateRoads(camp, new Vector3(-46, 0, 40), new Vector3(52, 0, 46));
        }
        static void SetupGloomroot()
        {
            Vector3 camp = LateCamp("Lanternlight Refuge", "Gloomroot Hollow");
            Biome b = new Biome();
            b.ground = new[] { Art.Mat("g_moss"), Art.Mat("g_moss", Art.Hex("a0c8c0"), null, 0.05f),
                Art.Mat("dirt", Art.Hex("5c6e6c"), null, 0.05f), Art.Mat("cobble", Art.Hex("6a7a78"), null, 0.05f),
                Art.Mat("dirt", Art.Hex("2a2a26"), null, 0.05f), Art.Mat("dirt", Art.Hex("1e3430"), new Color(0.01f, 0.12f, 0.1f), 0.05f) };
            b.minimapBase = Art.Hex("1e3a34"); b.minimapDark = Art.Hex("162c28"); b.minimapPath = Art.Hex("4a3a30");
            b.minimapPlaza = Art.Hex("6a7a78"); b.minimapShore = Art.Hex("2a2a26"); b.minimapIce = Art.Hex("2a6a5a");
            b.minimapLake = Art.Hex("1a4a4a"); b.minimapBorder = Art.Hex("0e1a18");
            b.treeBark = Art.Mat("bark", Art.Hex("3a2e28"), null, 0.05f);
            b.treeLeaves = Art.Mat("leaves", Art.Hex("2a5a4a"), null, 0.05f);
            b.pineLeaves = Art.Mat("pine", Art.Hex("1e4a3e"), null, 0.05f);
            b.deadBark = Art.Mat("bark", Art.Hex("2a2420"), null, 0.05f);
            b.rock = Art.Mat("rock", Art.Hex("4a5a58"), null, 0.05f);
            b.cliff = Art.Mat("rock", Art.Hex("3a4a48"), null, 0.05f);
            b.tuft = Art.Mat("foliage", Art.Hex("3a8a70"), null, 0.05f);
            // A mixed forest: pineChance 0.4 and deadChance 0.6 at a density of 0.06.
            b.treeDensity = 0.06f; b.pineChance = 0.4f; b.deadChance = 0.6f;
            b.crystals = true; b.crystalColor = Art.Hex("6affe0");
            b.dust = new Color(0.25f, 0.4f, 0.36f, 0.7f);                  // spores
            B = b;
            // The arena zone's pair, 44–44, matches its equal-valued pattern in the other realms.
            World.Zones.Add(new Zone("Glowcap Forest", new Vector3(-48, 0, -34), 28, 36, 38, Art.Hex("6affe0")));
            World.Zones.Add(new Zone("Spore Wastes", new Vector3(48, 0, -20), 26, 37, 39, Art.Hex("b0ff8a")));
            World.Zones.Add(new Zone("Lantern Deep", new Vector3(-50, 0, 40), 26, 39, 41, Art.Hex("8affff")));
            World.Zones.Add(new Zone("Rootmaze", new Vector3(55, 0, 50), 26, 40, 42, Art.Hex("8a6a4a")));
            World.Zones.Add(new Zone("Heart of the Hollow", ArenaCenter, 22, 44, 44, Art.Hex("b0fff0")));
            Lakes.Add(new Lake { center = new Vector3(-46, 0, 44), r = 10f, kind = 3 });
            Lakes.Add(new Lake { center = new Vector3(44, 0, -22), r = 8f, kind = 3 });
            Lakes.Add(new Lake { center = new Vector3(-24, 0, 8), r = 6f, kind = 0 });      // camp pool
            // The west end is pulled back to (-46,0,30), 14 units from the lake at (-46,0,44) and
            // so outside its 10-unit radius; most other realms end this branch at z = 40.
            LateRoads(camp, new Vector3(-46, 0, 30), new Vector3(52, 0, 46));
        }
        static void SetupStormspire()
        {
            Vector3 camp = LateCamp("Stormbreak Watch", "Stormspire Heights");
            Biome b = new Biome();
            b.ground = new[] { Art.Mat("g_stone"), Art.Mat("g_grassdark", Art.Hex("8a9aa8"), null, 0.05f),
                Art.Mat("g_stone", Art.Hex("a7b0c0"), null, 0.05f), Art.Mat("cobble", Art.Hex("8a94a8"), null, 0.05f),
                Art.Mat("rock", Art.Hex("4a5264"), null, 0.05f), Art.Mat("ice", Art.Hex("8aa0c0"), Color.black, 0.6f) };
            b.minimapBase = Art.Hex("485264"); b.minimapDark = Art.Hex("4a5a5a"); b.minimapPath = Art.Hex("5a5a64");
            b.minimapPlaza = Art.Hex("8a94a8"); b.minimapShore = Art.Hex("4a5264"); b.minimapIce = Art.Hex("8aa0c0");
            b.minimapLake = Art.Hex("2a3a5a"); b.minimapBorder = Art.Hex("1e222c");
            b.treeBark = Art.Mat("bark", Art.Hex("3a3a40"), null, 0.05f);
            b.treeLeaves = Art.Mat("foliage", Art.Hex("4a6a6a"), null, 0.05f);
            b.pineLeaves = Art.Mat("pinefoliage", Art.Hex("3a5a5a"), null, 0.05f);
            b.deadBark = Art.Mat("bark", Art.Hex("4a4a50"), null, 0.05f);
            b.rock = Art.Mat("rock", Art.Hex("6a7484"), null, 0.05f);
            b.cliff = Art.Mat("rock", Art.Hex("5a6474"), null, 0.05f);
            b.tuft = Art.Mat("foliage", Art.Hex("7a9a90"), null, 0.05f);
            // The only realm here with pineChance at 1; deadChance is 0.25.
            b.treeDensity = 0.07f; b.pineChance = 1f; b.deadChance = 0.25f;
            b.crystals = true; b.crystalColor = Art.Hex("8fd8ff");
            b.dust = new Color(0.55f, 0.6f, 0.7f, 0.7f);                   // wind-blown sleet
            B = b;
            World.Zones.Add(new Zone("Windswept Steppe", new Vector3(-48, 0, -34), 28, 42, 44, Art.Hex("c8d8e8")));
            World.Zones.Add(new Zone("Thunderfield", new Vector3(48, 0, -20), 26, 43, 45, Art.Hex("8fd8ff")));
            World.Zones.Add(new Zone("Shattered Spires", new Vector3(-50, 0, 40), 26, 45, 47, Art.Hex("6a7484")));
            World.Zones.Add(new Zone("The Lightning Rod", new Vector3(55, 0, 50), 26, DN, 48, Art.Hex("e0f4ff")));
            World.Zones.Add(new Zone("Eye of the Storm", ArenaCenter, 22, 50, 50, Art.Hex("e0f4ff")));
            // All three lakes use kind 0, as do the lakes of Aurum and Heaven.
            Lakes.Add(new Lake { center = new Vector3(40, 0, -30), r = 7f, kind = 0 });
            Lakes.Add(new Lake { center = new Vector3(-26, 0, 10), r = 5f, kind = 0 });
            Lakes.Add(new Lake { center = new Vector3(-56, 0, -12), r = 6f, kind = 0 });
            LateRoads(camp, new Vector3(-46, 0, 40), new Vector3(52, 0, 46));
        }
        static void SetupRift()
        {
            Vector3 camp = LateCamp("The Last Lantern", "The Shattered Rift");
            Biome b = new Biome();
            b.ground = new[] { Art.Mat("g_void"), Art.Mat("g_void", Art.Hex("d0c8e0"), null, 0.05f),
                Art.Mat("cobble", Art.Hex("5a4a7a"), null, 0.05f), Art.Mat("cobble", Art.Hex("8a7ab0"), null, 0.05f),
                Art.Mat("obsidian", Art.Hex("4a3a6a"), new Color(0.3f, 0.05f, 0.4f), 0.05f),
                Art.Mat("ice", Art.Hex("6a4ab0"), new Color(0.5f, 0.15f, 0.8f), 0.7f) };
            b.minimapBase = Art.Hex("1c1430"); b.minimapDark = Art.Hex("261a40"); b.minimapPath = Art.Hex("5a4a7a");
            b.minimapPlaza = Art.Hex("8a7ab0"); b.minimapShore = Art.Hex("4a3a6a"); b.minimapIce = Art.Hex("6a4ab0");
            b.minimapLake = Art.Hex("05020a"); b.minimapBorder = Art.Hex("000000");
            b.treeBark = Art.Mat("obsidian", Art.Hex("3a2a5a"), new Color(0.2f, 0.05f, 0.3f), 0.05f);
            b.treeLeaves = Art.Mat("foliage", Art.Hex("6a4ab0"), null, 0.05f);
            // The Rift reuses materials heavily: pineLeaves takes treeLeaves, deadBark takes
            // treeBark and cliff takes rock, so each of those Art.Mat calls serves two fields.
            b.pineLeaves = b.treeLeaves;
            b.deadBark = b.treeBark;
            b.rock = Art.Mat("obsidian", Art.Hex("4a3a6a"), new Color(0.15f, 0.03f, 0.2f), 0.05f);
            b.cliff = b.rock;
            b.tuft = Art.Mat("foliage", Art.Hex("8a6ad0"), null, 0.05f);
            // Matches Starfall's pair of pineChance 0 and deadChance 1, at the second-lowest
            // density, 0.02.
            b.treeDensity = 0.02f; b.pineChance = 0f; b.deadChance = 1f;   // barren, withered trees
            b.crystals = true; b.crystalColor = Art.Hex("ff6aff");         // vivid rift violet
            b.dust = new Color(0.5f, 0.3f, 0.7f, 0.7f);                    // sparks of the rift
            B = b;
            World.Zones.Add(new Zone("Fractured Isles", new Vector3(-48, 0, -34), 28, 50, 52, Art.Hex("b48cff")));
            World.Zones.Add(new Zone("Void Shore", new Vector3(48, 0, -20), 26, 52, 54, Art.Hex("6a4ab0")));
            World.Zones.Add(new Zone("Crystal Labyrinth", new Vector3(-50, 0, 40), 26, 54, 56, Art.Hex("ff6aff")));
            World.Zones.Add(new Zone("The Severance", new Vector3(55, 0, 50), 26, 56, 58, Art.Hex("ff3aa8")));
            World.Zones.Add(new Zone("Throne of Nothing", ArenaCenter, 22, 60, 60, Art.Hex("ffd0ff")));
            // All four Rift lakes are kind 4, a kind no other realm in this file uses.
            Lakes.Add(new Lake { center = new Vector3(48, 0, -24), r = 11f, kind = 4 });    // starless sea
            Lakes.Add(new Lake { center = new Vector3(-26, 0, -2), r = 6f, kind = 4 });
            Lakes.Add(new Lake { center = new Vector3(31, 0, 21), r = 7f, kind = 4 });
            Lakes.Add(new Lake { center = new Vector3(-58, 0, -50), r = 6f, kind = 4 });
            LateRoads(camp, new Vector3(-46, 0, 40), new Vector3(52, 0, 46));
        }
        static void SetupAurum()
        {
            Vector3 camp = LateCamp("Dawnward Gate", "Aurum Sanctum");
            Biome b = new Biome();
            b.ground = new[] { Art.Mat("g_gold"), Art.Mat("g_gold", Art.Hex("e8dcc4"), null, 0.05f),
                Art.Mat("cobble", Art.Hex("e6cf98"), null, 0.05f), Art.Mat("cobble", Art.Hex("ece4d4"), null, 0.05f),
                Art.Mat("dirt", Art.Hex("b08c54"), null, 0.05f), Art.Mat("ice", Art.Hex("6ad8c8"), new Color(0.1f, 0.35f, 0.32f), 0.7f) };
            b.minimapBase = Art.Hex("b8924e"); b.minimapDark = Art.Hex("a07c40"); b.minimapPath = Art.Hex("e6cf98");
            b.minimapPlaza = Art.Hex("ece4d4"); b.minimapShore = Art.Hex("d8c088"); b.minimapIce = Art.Hex("6ad8c8");
            b.minimapLake = Art.Hex("2ab0a8"); b.minimapBorder = Art.Hex("4a3818");
            b.treeBark = Art.Mat("bark", Art.Hex("8a6a40"), null, 0.05f);
            b.treeLeaves = Art.Mat("leaves", Art.Hex("3a9a6a"), null, 0.05f);
            // pineLeaves shares treeLeaves, and with pineChance 0 set below, it is the same as in
            // Starfall and the Rift.
            b.pineLeaves = b.treeLeaves;
            b.deadBark = Art.Mat("bark", Art.Hex("d8c8a8"), null, 0.05f);
            b.rock = Art.Mat("rock", Art.Hex("d8bc84"), null, 0.05f);
            b.cliff = Art.Mat("rock", Art.Hex("c4a46c"), null, 0.05f);
            b.tuft = Art.Mat("foliage", Art.Hex("c8b45a"), null, 0.05f);
            b.treeDensity = 0.03f; b.pineChance = 0f; b.deadChance = 0.25f;
            b.crystals = true; b.crystalColor = Art.Hex("ffe08a");
            b.dust = new Color(0.95f, 0.82f, 0.5f, 0.75f);                 // drifting golden motes
            B = b;
            World.Zones.Add(new Zone("Gilded Dunes", new Vector3(-48, 0, -34), 28, 60, 62, Art.Hex("ffd34a")));
            World.Zones.Add(new Zone("Oasis of Mirrors", new Vector3(48, 0, -20), 26, 62, 64, Art.Hex("3fd8c8")));
            World.Zones.Add(new Zone("Hall of Gears", new Vector3(-50, 0, 40), 26, 64, 66, Art.Hex("e8b84a")));
            World.Zones.Add(new Zone("Sunward Causeway", new Vector3(55, 0, 50), 26, 66, 68, Art.Hex("fff0b0")));
            // The arena zone again takes ArenaCenter, which LateCamp set at the start of this
            // method.
            World.Zones.Add(new Zone("Throne of the Sun", ArenaCenter, 22, 70, 70, Art.Hex("fff4c0")));
            Lakes.Add(new Lake { center = new Vector3(46, 0, -24), r = 10f, kind = 0 });
            Lakes.Add(new Lake { center = new Vector3(-28, 0, 4), r = 6f, kind = 0 });
            LateRoads(camp, new Vector3(-46, 0, 40), new Vector3(52, 0, 46));
        }
        static void SetupHeaven()
        {
            Vector3 camp = LateCamp("Pilgrim Gate", "The Fallen Heaven");
            Biome b = new Biome();
            b.ground = new[] { Art.Mat("g_heaven"), Art.Mat("g_heaven", Art.Hex("fffaf0"), null, 0.05f),
                Art.Mat("cobble", Art.Hex("d8c8a8"), null, 0.05f), Art.Mat("cobble", Art.Hex("f0e0c0"), null, 0.05f),
                Art.Mat("dirt", Art.Hex("a8988a"), null, 0.05f), Art.Mat("ice", Art.Hex("fff4d0"), new Color(0.8f, 0.7f, 0.3f), 0.7f) };
            b.minimapBase = Art.Hex("e8e0d4"); b.minimapDark = Art.Hex("d8d0c4"); b.minimapPath = Art.Hex("d8c8a8");
            b.minimapPlaza = Art.Hex("f0e0c0"); b.minimapShore = Art.Hex("a8988a"); b.minimapIce = Art.Hex("fff4d0");
            b.minimapLake = Art.Hex("8ab0d8"); b.minimapBorder = Art.Hex("4a4030");
            b.treeBark = Art.Mat("bark", Art.Hex("d8d0c0"), null, 0.05f);
            b.treeLeaves = Art.Mat("foliage", Art.Hex("ffe8a8"), null, 0.05f);
            b.pineLeaves = Art.Mat("foliage", Art.Hex("f0d890"), null, 0.05f);
            b.deadBark = Art.Mat("bark", Art.Hex("c8c0b0"), null, 0.05f);
            b.rock = Art.Mat("rock", Art.Hex("e8e0d4"), null, 0.05f);
            b.cliff = Art.Mat("rock", Art.Hex("d8d0c4"), null, 0.05f);
            b.tuft = Art.Mat("foliage", Art.Hex("f0e0a0"), null, 0.05f);
            // The lowest treeDensity in the file at 0.012, with pineChance 0.2 and deadChance 0.4.
            b.treeDensity = 0.012f; b.pineChance = 0.2f; b.deadChance = 0.4f;
            b.crystals = true; b.crystalColor = Art.Hex("ffe08a");
            b.dust = new Color(1f, 0.97f, 0.88f, 0.7f);                    // slow falling feathers
            B = b;
            // The zone numbers here run from 170 to 180, far above the literal values of 22 to 70
            // used by the other realms.
            World.Zones.Add(new Zone("The Shattered Steps", new Vector3(-48, 0, -34), 28, 170, 172, Art.Hex("f0e0c0")));
            World.Zones.Add(new Zone("Halo Field", new Vector3(48, 0, -20), 26, 172, 174, Art.Hex("ffe08a")));
            World.Zones.Add(new Zone("The God Corpse", new Vector3(-50, 0, 40), 26, 174, 176, Art.Hex("fff4d0")));
            World.Zones.Add(new Zone("The Weeping Choir", new Vector3(55, 0, 50), 26, 176, 178, Art.Hex("b8a8ff")));
            World.Zones.Add(new Zone("The Empty Throne", ArenaCenter, 22, 180, 180, Art.Hex("ffffff")));
            // A single lake, the fewest of any realm in this file.
            Lakes.Add(new Lake { center = new Vector3(20, 0, 8), r = 6f, kind = 0 });
            // The west end (-39,0,32) differs from the (-46,0,40) used by Starfall, Stormspire,
            // the Rift and Aurum; the east end (52,0,46) is the same.
            LateRoads(camp, new Vector3(-39, 0, 32), new Vector3(52, 0, 46));
        }
    }
}
