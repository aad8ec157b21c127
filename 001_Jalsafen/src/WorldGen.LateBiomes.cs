/*
 * Builds the eight late-game biomes, one private static setup method each, all following the same
 * recipe. Each method gets a camp position from LateCamp, replaces the shared static B with a
 * fresh Biome and fills its ground, minimap, foliage and density fields. It then appends five
 * zones and any lakes to World.Zones and Lakes, and finally calls LateRoads with the camp position
 * and two points. Nothing here clears those lists, so every call adds to whatever they already
 * hold. The zone number pairs chain across methods: Giants covers 90–100, Tide 100–110, and so on
 * up to Wyrm at 160–170, so each method's last value equals the next method's first.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Jalsafen
{
    public static partial class WorldGen
    {
        // ---- Late / post-game biomes ----
        private static void SetupWyrm()
        {
            // LateCamp runs before B is replaced, and its returned position is kept in lc only to
            // serve as the first argument of LateRoads at the end of the method.
            Vector3 lc = LateCamp("Ember Watch", "Wyrmspine Peaks"); B = new Biome();
            // The ground array keeps a fixed order shared by every biome here: base, base with a
            // light tint, two cobble tints, dirt, then ice. Only the ice entry passes a second
            // Color and 0.7.
            B.ground = new[] { Art.Mat("g_wyrm"), Art.Mat("g_wyrm", Art.Hex("f0f0f8")), Art.Mat("cobble", Art.Hex("7a7a84")), Art.Mat("cobble", Art.Hex("9a9aa4")), Art.Mat("dirt",Art.Hex("4a4246")), Art.Mat("ice",Art.Hex("c8e0f0"),new Color(0.1f,0.2f,0.3f),0.7f) };
            // Wyrm and Forge both use the orange ff6a1a for minimapLake, and they are also the
            // only two biomes here whose lakes use kind 2.
            B.minimapBase = Art.Hex("6e6e76"); B.minimapDark = Art.Hex("5a5a62"); B.minimapPath = Art.Hex("7a7a84"); B.minimapPlaza = Art.Hex("9a9aa4"); B.minimapShore = Art.Hex("4a4246"); B.minimapIce = Art.Hex("c8e0f0"); B.minimapLake = Art.Hex("ff6a1a"); B.minimapBorder = Art.Hex("1e1c20");
            B.treeBark = Art.Mat("bark", Art.Hex("3a3034")); B.treeLeaves = Art.Mat("pine", Art.Hex("3a5a4a")); B.pineLeaves = Art.Mat("pine", Art.Hex("2a4a3a")); B.deadBark = Art.Mat("bark", Art.Hex("5a5050")); B.rock = Art.Mat("rock", Art.Hex("6e6e76")); B.cliff = Art.Mat("rock", Art.Hex("5a5a62")); B.tuft = Art.Mat("foliage", Art.Hex("7a8a6a"));
            // The crystal colour is assigned even though crystals is false, so turning the flag on
            // later needs no other change.
            B.treeDensity = 0.02f; B.pineChance = 0.8f; B.deadChance = 0.3f; B.crystals = false; B.crystalColor = Art.Hex("ff7a2a"); B.dust = new Color(0.8f, 0.78f, 0.8f, 0.7f);
            // All eight methods reuse the same four zone centres and radii: the first zone has
            // radius 28 and the next three have 26. Each number pair rises by 2, here 160–162,
            // 162–164, 164–166 and 166–168.
            World.Zones.Add(new Zone("Ash Slopes", new Vector3(-48, 0, -34), 28f, 160, 162, Art.Hex("ff9a3a")));
            World.Zones.Add(new Zone("The Bone Nests", new Vector3(48, 0, -20), 26f, 162, 164, Art.Hex("e8dcc0")));
            World.Zones.Add(new Zone("Cult Terraces", new Vector3(-50, 0, 40), 26f, 164, 166, Art.Hex("c83a2a")));
            World.Zones.Add(new Zone("The Wyrm Throne", new Vector3(55, 0, 50), 26f, 166, 168, Art.Hex("ff5a1a")));
            // The fifth zone always sits at ArenaCenter with the smaller radius 22, and its two
            // numbers are equal. Here that is 170, which is two past the fourth zone's upper value
            // of 168.
            World.Zones.Add(new Zone("The Last Roost", ArenaCenter, 22f, 170, 170, Art.Hex("ffd08a")));
            // A single kind 2 lake of radius 5 at (20, 0, 6), well inside the central area and
            // away from the four fixed zone centres.
            Lakes.Add(new Lake { center = new Vector3(20, 0, 6), r = 5f, kind = 2 });
            // The two road points lie inside the third and fourth zones. (-46, 0, 40) is 4 units
            // from the centre (-50, 0, 40), and (43, 0, 40) is about 15.6 units from (55, 0, 50),
            // both within radius 26.
            LateRoads(lc, new Vector3(-46, 0, 40), new Vector3(43, 0, 40));
        }

        private static void SetupForge()
        {
            Vector3 lc = LateCamp("Anvil Gate", "Hellforge Bastion"); B = new Biome();
            // The ice entry's second Color has a red channel of 1.2. Unity's Color does not clamp,
            // so the value above 1 is passed to Art.Mat unchanged.
            B.ground = new[] { Art.Mat("g_forge"), Art.Mat("g_forge", Art.Hex("e8d8d0")), Art.Mat("cobble", Art.Hex("6a5a58")), Art.Mat("cobble", Art.Hex("8a7a78")), Art.Mat("dirt",Art.Hex("3a2a24")), Art.Mat("ice",Art.Hex("ff8a3a"),new Color(1.2f,0.4f,0.05f),0.7f) };
            B.minimapBase = Art.Hex("443c40"); B.minimapDark = Art.Hex("3a3438"); B.minimapPath = Art.Hex("6a5a58"); B.minimapPlaza = Art.Hex("8a7a78"); B.minimapShore = Art.Hex("3a2a24"); B.minimapIce = Art.Hex("ff8a3a"); B.minimapLake = Art.Hex("ff6a1a"); B.minimapBorder = Art.Hex("1a1214");
            B.treeBark = Art.Mat("bark", Art.Hex("2a2224")); B.treeLeaves = Art.Mat("foliage", Art.Hex("5a3a2a")); B.pineLeaves = Art.Mat("foliage", Art.Hex("4a2a1a")); B.deadBark = Art.Mat("bark", Art.Hex("3a3034")); B.rock = Art.Mat("obsidian", Art.Hex("3a3034")); B.cliff = Art.Mat("obsidian", Art.Hex("2a2428")); B.tuft = Art.Mat("foliage", Art.Hex("6a4a3a"));
            // At 0.006, Forge has the lowest treeDensity of the eight biomes, paired with the
            // highest deadChance of 0.9.
            B.treeDensity = 0.006f; B.pineChance = 0.2f; B.deadChance = 0.9f; B.crystals = true; B.crystalColor = Art.Hex("ff7a2a"); B.dust = new Color(0.6f, 0.45f, 0.4f, 0.7f);
            // The range 150–160 ends exactly where Wyrm's 160 begins.
            World.Zones.Add(new Zone("Slag Fields", new Vector3(-48, 0, -34), 28f, 150, 152, Art.Hex("ff9a3a")));
            World.Zones.Add(new Zone("The Anvil Halls", new Vector3(48, 0, -20), 26f, 152, 154, Art.Hex("8a7a78")));
            World.Zones.Add(new Zone("The Great Furnace", new Vector3(-50, 0, 40), 26f, 154, 156, Art.Hex("ff5a1a")));
            World.Zones.Add(new Zone("Ember Bridges", new Vector3(55, 0, 50), 26f, 156, 158, Art.Hex("ffd34a")));
            World.Zones.Add(new Zone("The Forge-King Throne", ArenaCenter, 22f, 160, 160, Art.Hex("ffe0a0")));
            // Forge is the only biome with two kind 2 lakes, placed on opposite sides of the
            // centre at (22, 0, -4) and (-22, 0, 14).
            Lakes.Add(new Lake { center = new Vector3(22, 0, -4), r = 6f, kind = 2 });
            Lakes.Add(new Lake { center = new Vector3(-22, 0, 14), r = 5f, kind = 2 });
            // (-39, 0, 33) is about 13 units from the third zone centre and (52, 0, 46) is 5 units
            // from the fourth, so both points fall inside their zones.
            LateRoads(lc, new Vector3(-39, 0, 33), new Vector3(52, 0, 46));
        }

        private static void SetupAeon()
        {
            // Aeon, like Carnival and Stars, adds no lakes, so only its zones and roads go into
            // the shared lists.
            Vector3 lc = LateCamp("Sundial Camp", "Sands of Aeon"); B = new Biome();
            B.ground = new[] { Art.Mat("g_aeon"), Art.Mat("g_aeon", Art.Hex("fff4e0")), Art.Mat("cobble", Art.Hex("c8a878")), Art.Mat("cobble", Art.Hex("e0c898")), Art.Mat("dirt",Art.Hex("a8885a")), Art.Mat("ice",Art.Hex("9ae8e0"),new Color(0.1f,0.35f,0.32f),0.7f) };
            B.minimapBase = Art.Hex("dcc080"); B.minimapDark = Art.Hex("c8a868"); B.minimapPath = Art.Hex("c8a878"); B.minimapPlaza = Art.Hex("e0c898"); B.minimapShore = Art.Hex("a8885a"); B.minimapIce = Art.Hex("9ae8e0"); B.minimapLake = Art.Hex("3a8a9a"); B.minimapBorder = Art.Hex("4a3a20");
            B.treeBark = Art.Mat("bark", Art.Hex("8a6a40")); B.treeLeaves = Art.Mat("leaves", Art.Hex("8a9a4a")); B.pineLeaves = Art.Mat("leaves", Art.Hex("7a8a3a")); B.deadBark = Art.Mat("bark", Art.Hex("c8b08a")); B.rock = Art.Mat("rock", Art.Hex("c8a878")); B.cliff = Art.Mat("rock", Art.Hex("b89a68")); B.tuft = Art.Mat("foliage", Art.Hex("b8a860"));
            // Crystals are enabled here, and the pale cyan crystal colour matches the Glass Dunes
            // zone tint.
            B.treeDensity = 0.008f; B.pineChance = 0.2f; B.deadChance = 0.8f; B.crystals = true; B.crystalColor = Art.Hex("8ff3ff"); B.dust = new Color(1f, 0.9f, 0.7f, 0.7f);
            World.Zones.Add(new Zone("Glass Dunes", new Vector3(-48, 0, -34), 28f, 140, 142, Art.Hex("8ff3ff")));
            World.Zones.Add(new Zone("The Stopped Market", new Vector3(48, 0, -20), 26f, 142, 144, Art.Hex("ffe08a")));
            World.Zones.Add(new Zone("Hanging Ruins", new Vector3(-50, 0, 40), 26f, 144, 146, Art.Hex("e0c898")));
            World.Zones.Add(new Zone("The Last Hour", new Vector3(55, 0, 50), 26f, 146, 148, Art.Hex("ffb04a")));
            World.Zones.Add(new Zone("The Eternal Noon", ArenaCenter, 22f, 150, 150, Art.Hex("fff4d0")));
            // The second road point (48, 0, 43) is about 9.9 units from the fourth zone centre
            // (55, 0, 50).
            LateRoads(lc, new Vector3(-46, 0, 40), new Vector3(48, 0, 43));
        }

        private static void SetupCarnival()
        {
            // Carnival fills the same fields in the same order as every other setup method, so a
            // new biome can be added by copying any one of them.
            Vector3 lc = LateCamp("Ticket Gate", "The Midnight Carnival"); B = new Biome();
            B.ground = new[] { Art.Mat("g_carnival"), Art.Mat("g_carnival", Art.Hex("e8e0f0")), Art.Mat("cobble", Art.Hex("a890c0")), Art.Mat("cobble", Art.Hex("c8b0d8")), Art.Mat("dirt",Art.Hex("6a4a3a")), Art.Mat("ice",Art.Hex("8ff3ff"),new Color(0.1f,0.4f,0.45f),0.7f) };
            B.minimapBase = Art.Hex("5a3a7a"); B.minimapDark = Art.Hex("3a2a5a"); B.minimapPath = Art.Hex("a890c0"); B.minimapPlaza = Art.Hex("c8b0d8"); B.minimapShore = Art.Hex("6a4a3a"); B.minimapIce = Art.Hex("8ff3ff"); B.minimapLake = Art.Hex("2a2a5a"); B.minimapBorder = Art.Hex("1a1028");
            B.treeBark = Art.Mat("bark", Art.Hex("3a2a3a")); B.treeLeaves = Art.Mat("foliage", Art.Hex("6a4a9a")); B.pineLeaves = Art.Mat("foliage", Art.Hex("5a3a8a")); B.deadBark = Art.Mat("bark", Art.Hex("5a4a5a")); B.rock = Art.Mat("rock", Art.Hex("7a6a8a")); B.cliff = Art.Mat("rock", Art.Hex("5a4a6a")); B.tuft = Art.Mat("foliage", Art.Hex("8a6aaa"));
            // deadChance 0.5 sits midway, and crystals are off although a gold crystal colour is
            // still set.
            B.treeDensity = 0.012f; B.pineChance = 0.2f; B.deadChance = 0.5f; B.crystals = false; B.crystalColor = Art.Hex("ffd34a"); B.dust = new Color(1f, 0.85f, 0.95f, 0.7f);
            World.Zones.Add(new Zone("Ticket Row", new Vector3(-48, 0, -34), 28f, 130, 132, Art.Hex("ffd34a")));
            World.Zones.Add(new Zone("The Puppet Stage", new Vector3(48, 0, -20), 26f, 132, 134, Art.Hex("d86aff")));
            World.Zones.Add(new Zone("Hall of Mirrors", new Vector3(-50, 0, 40), 26f, 134, 136, Art.Hex("8ff3ff")));
            World.Zones.Add(new Zone("The Big Top", new Vector3(55, 0, 50), 26f, 136, 138, Art.Hex("ff4a8a")));
            World.Zones.Add(new Zone("The Final Act", ArenaCenter, 22f, 140, 140, Art.Hex("fff4c8")));
            // (-40, 0, 35) is about 11.2 units from the third zone centre, and (52, 0, 46) matches
            // the point used by Forge, Stars and Giants.
            LateRoads(lc, new Vector3(-40, 0, 35), new Vector3(52, 0, 46));
        }

        private static void SetupJungle()
        {
            Vector3 lc = LateCamp("Canopy Camp", "Thornheart Jungle"); B = new Biome();
            B.ground = new[] { Art.Mat("g_jungle"), Art.Mat("g_jungle", Art.Hex("e0f0d0")), Art.Mat("cobble", Art.Hex("8a9a78")), Art.Mat("cobble", Art.Hex("a8b890")), Art.Mat("dirt",Art.Hex("5a4028")), Art.Mat("ice",Art.Hex("4ac8a0"),new Color(0.05f,0.3f,0.2f),0.7f) };
            B.minimapBase = Art.Hex("327a3c"); B.minimapDark = Art.Hex("2a6a34"); B.minimapPath = Art.Hex("8a9a78"); B.minimapPlaza = Art.Hex("a8b890"); B.minimapShore = Art.Hex("5a4028"); B.minimapIce = Art.Hex("4ac8a0"); B.minimapLake = Art.Hex("2a8a8a"); B.minimapBorder = Art.Hex("122a14");
            B.treeBark = Art.Mat("bark", Art.Hex("4a3424")); B.treeLeaves = Art.Mat("leaves", Art.Hex("3aa84a")); B.pineLeaves = Art.Mat("leaves", Art.Hex("2a8a3a")); B.deadBark = Art.Mat("bark", Art.Hex("6a5a40")); B.rock = Art.Mat("rock", Art.Hex("6a7a68")); B.cliff = Art.Mat("rock", Art.Hex("5a6a58")); B.tuft = Art.Mat("foliage", Art.Hex("5aba4a"));
            // 0.05 is the highest treeDensity here, and the deadChance of 0.05 is the lowest.
            B.treeDensity = 0.05f; B.pineChance = 0.3f; B.deadChance = 0.05f; B.crystals = false; B.crystalColor = Art.Hex("ff6ad8"); B.dust = new Color(0.8f, 1f, 0.6f, 0.7f);
            World.Zones.Add(new Zone("Fern Shallows", new Vector3(-48, 0, -34), 28f, 120, 122, Art.Hex("8aff6a")));
            World.Zones.Add(new Zone("The Snapping Grove", new Vector3(48, 0, -20), 26f, 122, 124, Art.Hex("ff6ad8")));
            World.Zones.Add(new Zone("Mantis Hollow", new Vector3(-50, 0, 40), 26f, 124, 126, Art.Hex("e8ff6a")));
            World.Zones.Add(new Zone("The Heartwood", new Vector3(55, 0, 50), 26f, 126, 128, Art.Hex("ff4ad8")));
            World.Zones.Add(new Zone("The Green Throne", ArenaCenter, 22f, 130, 130, Art.Hex("d8ff6a")));
            // Jungle's two lakes use kind 0, like every lake outside Wyrm and Forge, with
            // minimapLake set to a teal.
            Lakes.Add(new Lake { center = new Vector3(20, 0, -2), r = 6f, kind = 0 });
            Lakes.Add(new Lake { center = new Vector3(-24, 0, 12), r = 5f, kind = 0 });
            // The second road point (46, 0, 43) is about 11.4 units from the fourth zone centre.
            LateRoads(lc, new Vector3(-46, 0, 40), new Vector3(46, 0, 43));
        }

        private static void SetupStars()
        {
            Vector3 lc = LateCamp("Lens Gate", "Starweave Observatory"); B = new Biome();
            B.ground = new[] { Art.Mat("g_star"), Art.Mat("g_star", Art.Hex("e0dcff")), Art.Mat("cobble", Art.Hex("8a86b8")), Art.Mat("cobble", Art.Hex("b8b0e0")), Art.Mat("dirt",Art.Hex("3a3866")), Art.Mat("ice",Art.Hex("b8a8ff"),new Color(0.2f,0.15f,0.5f),0.7f) };
            B.minimapBase = Art.Hex("54548f"); B.minimapDark = Art.Hex("4a4a86"); B.minimapPath = Art.Hex("8a86b8"); B.minimapPlaza = Art.Hex("b8b0e0"); B.minimapShore = Art.Hex("3a3866"); B.minimapIce = Art.Hex("b8a8ff"); B.minimapLake = Art.Hex("1e1e44"); B.minimapBorder = Art.Hex("12122a");
            // pineLeaves uses the "pinefoliage" material name, unlike the "pine", "leaves" or
            // "foliage" names chosen by the other biomes.
            B.treeBark = Art.Mat("bark", Art.Hex("3a3458")); B.treeLeaves = Art.Mat("foliage", Art.Hex("8a80d0")); B.pineLeaves = Art.Mat("pinefoliage", Art.Hex("6a68b0")); B.deadBark = Art.Mat("bark", Art.Hex("b8b0d8")); B.rock = Art.Mat("rock", Art.Hex("7a76a8")); B.cliff = Art.Mat("rock", Art.Hex("5a5688")); B.tuft = Art.Mat("foliage", Art.Hex("9a90e0"));
            B.treeDensity = 0.02f; B.pineChance = 0.2f; B.deadChance = 0.3f; B.crystals = true; B.crystalColor = Art.Hex("ffe08a"); B.dust = new Color(0.85f, 0.82f, 1f, 0.7f);
            World.Zones.Add(new Zone("Comet Terrace", new Vector3(-48, 0, -34), 28f, 110, 112, Art.Hex("ffb04a")));
            World.Zones.Add(new Zone("Lens Gardens", new Vector3(48, 0, -20), 26f, 112, 114, Art.Hex("ffe08a")));
            World.Zones.Add(new Zone("The Orrery", new Vector3(-50, 0, 40), 26f, 114, 116, Art.Hex("b8a8ff")));
            World.Zones.Add(new Zone("The Event Horizon", new Vector3(55, 0, 50), 26f, 116, 118, Art.Hex("8a6aff")));
            // The final zone pair 120, 120 follows the fourth zone's 116–118 by the same gap of 2
            // seen in every biome.
            World.Zones.Add(new Zone("The Last Star", ArenaCenter, 22f, 120, 120, Art.Hex("fff4c8")));
            LateRoads(lc, new Vector3(-46, 0, 40), new Vector3(52, 0, 46));
        }

        private static void SetupTide()
        {
            Vector3 lc = LateCamp("Driftwood Harbor", "Tidewreck Shoals"); B = new Biome();
            // Index 3 of the ground array is wood rather than a second cobble, and minimapPlaza
            // below reuses the same 8a6a4a tint.
            B.ground = new[] { Art.Mat("g_sand"), Art.Mat("g_sand", Art.Hex("f4f0e0")), Art.Mat("cobble", Art.Hex("c8b898")), Art.Mat("wood", Art.Hex("8a6a4a")), Art.Mat("dirt",Art.Hex("b8a080")), Art.Mat("ice",Art.Hex("6ae0e0"),new Color(0.05f,0.3f,0.3f),0.7f) };
            B.minimapBase = Art.Hex("e4d4ac"); B.minimapDark = Art.Hex("d8c8a0"); B.minimapPath = Art.Hex("c8b898"); B.minimapPlaza = Art.Hex("8a6a4a"); B.minimapShore = Art.Hex("b8a080"); B.minimapIce = Art.Hex("6ae0e0"); B.minimapLake = Art.Hex("2ab8c8"); B.minimapBorder = Art.Hex("1a5a6a");
            B.treeBark = Art.Mat("bark", Art.Hex("8a6a48")); B.treeLeaves = Art.Mat("leaves", Art.Hex("4aa858")); B.pineLeaves = Art.Mat("pine", Art.Hex("3a9a68")); B.deadBark = Art.Mat("bark", Art.Hex("d8d0c0")); B.rock = Art.Mat("rock", Art.Hex("b8b0a0")); B.cliff = Art.Mat("rock", Art.Hex("a8a090")); B.tuft = Art.Mat("foliage", Art.Hex("6ab868"));
            B.treeDensity = 0.022f; B.pineChance = 0.2f; B.deadChance = 0.35f; B.crystals = true; B.crystalColor = Art.Hex("ff9a8a"); B.dust = new Color(0.95f, 0.9f, 0.8f, 0.7f);
            World.Zones.Add(new Zone("Glass Shallows", new Vector3(-48, 0, -34), 28f, 100, 102, Art.Hex("8ff3ff")));
            World.Zones.Add(new Zone("Wreck Row", new Vector3(48, 0, -20), 26f, 102, 104, Art.Hex("c8966a")));
            World.Zones.Add(new Zone("Siren Reef", new Vector3(-50, 0, 40), 26f, 104, 106, Art.Hex("ff9a8a")));
            World.Zones.Add(new Zone("Leviathan Spine", new Vector3(55, 0, 50), 26f, 106, 108, Art.Hex("3ad8e8")));
            World.Zones.Add(new Zone("The Drowned Throne", ArenaCenter, 22f, 110, 110, Art.Hex("bff8ff")));
            // Tide has the most lakes: four of kind 0 with radii 7, 6, 5 and 5. The one at (30, 0,
            // -44) lies 30 units from the second zone centre, just outside its radius 26.
            Lakes.Add(new Lake { center = new Vector3(-26, 0, -6), r = 7f, kind = 0 });
            Lakes.Add(new Lake { center = new Vector3(22, 0, 14), r = 6f, kind = 0 });
            Lakes.Add(new Lake { center = new Vector3(-12, 0, 52), r = 5f, kind = 0 });
            Lakes.Add(new Lake { center = new Vector3(30, 0, -44), r = 5f, kind = 0 });
            // (40, 0, 40) is about 18 units from the fourth zone centre, the farthest road point
            // from its zone among these biomes, yet still within radius 26.
            LateRoads(lc, new Vector3(-46, 0, 40), new Vector3(40, 0, 40));
        }

        private static void SetupGiants()
        {
            // Giants starts the chain of zone numbers: its first zone begins at 90 and its final
            // zone ends at 100, where Tide begins.
            Vector3 lc = LateCamp("Hearthstone Camp", "The Sleeping Giants"); B = new Biome();
            B.ground = new[] { Art.Mat("g_steppe"), Art.Mat("g_steppe", Art.Hex("f0e0c8")), Art.Mat("cobble", Art.Hex("b8a890")), Art.Mat("cobble", Art.Hex("d8c8a8")), Art.Mat("dirt",Art.Hex("7a5a40")), Art.Mat("ice",Art.Hex("8ac8d8"),new Color(0.05f,0.2f,0.25f),0.7f) };
            B.minimapBase = Art.Hex("b8823c"); B.minimapDark = Art.Hex("a06a34"); B.minimapPath = Art.Hex("b8a890"); B.minimapPlaza = Art.Hex("d8c8a8"); B.minimapShore = Art.Hex("7a5a40"); B.minimapIce = Art.Hex("8ac8d8"); B.minimapLake = Art.Hex("3a7a9a"); B.minimapBorder = Art.Hex("3a2418");
            B.treeBark = Art.Mat("bark", Art.Hex("4a3424")); B.treeLeaves = Art.Mat("foliage", Art.Hex("d86a2a")); B.pineLeaves = Art.Mat("pine", Art.Hex("4a6a3a")); B.deadBark = Art.Mat("bark", Art.Hex("8a7a68")); B.rock = Art.Mat("rock", Art.Hex("9a9488")); B.cliff = Art.Mat("rock", Art.Hex("8a8478")); B.tuft = Art.Mat("foliage", Art.Hex("c89a48"));
            // deadChance 0.15 and treeDensity 0.03 give this biome the second highest tree
            // density, after Jungle.
            B.treeDensity = 0.03f; B.pineChance = 0.25f; B.deadChance = 0.15f; B.crystals = false; B.crystalColor = Art.Hex("ffb04a"); B.dust = new Color(0.85f, 0.7f, 0.5f, 0.7f);
            World.Zones.Add(new Zone("Ember Grass", new Vector3(-48, 0, -34), 28f, 90, 92, Art.Hex("e8a040")));
            World.Zones.Add(new Zone("Ribcage Hollow", new Vector3(48, 0, -20), 26f, 92, 94, Art.Hex("e8d8b0")));
            World.Zones.Add(new Zone("Standing Stones", new Vector3(-50, 0, 40), 26f, 94, 96, Art.Hex("ffb04a")));
            World.Zones.Add(new Zone("The Giant's Spine", new Vector3(55, 0, 50), 26f, 96, 98, Art.Hex("c83a2a")));
            World.Zones.Add(new Zone("The Elder's Seat", ArenaCenter, 22f, 100, 100, Art.Hex("ffe0a0")));
            // A single kind 0 lake of radius 7 at (24, 0, 10), east of the centre.
            Lakes.Add(new Lake { center = new Vector3(24, 0, 10), r = 7f, kind = 0 });
            // (-40, 0, 32) is about 12.8 units from the third zone centre (-50, 0, 40), so this
            // road also ends inside that zone.
            LateRoads(lc, new Vector3(-40, 0, 32), new Vector3(52, 0, 46));
        }
    }
}
