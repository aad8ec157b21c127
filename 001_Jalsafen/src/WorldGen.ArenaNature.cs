using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public static partial class WorldGen
    {
        // ---- structures ----------------------------------------------------
        static void BuildArena(Color runeCol, Color runeGlow)
        {
            Vector3 c = ArenaCenter;
            Material stoneM = World.Map == MapId.Emberfall ? Art.Mat("obsidian", Color.white, new Color(0.3f, 0.08f, 0.02f), 0.05f)
                            : World.Map == MapId.Frostfang ? Art.Mat("brick", Art.Hex("d8e4f4")): Art.Mat("brick", Art.Hex("a49cb8"));
            Material runeM = Art.Mat("white", runeCol, runeGlow, 0.05f);
            for (int i = 0; i < 12; i++)
            {
                float a = i / 12f * Mathf.PI * 2f;
                Vector3 p = c + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 17.2f;
                // Slot 9 of the twelve is skipped so the ring has an opening. Its angle is still
                // computed so the other eleven obelisks stay on the same 30-degree spacing, e.g.
                // slot 3 sits at 90 degrees.
                if (i == 9) continue;
                MeshBuilder mb = new MeshBuilder().Tex(32);
                mb.Sub(0);
                mb.Box(new Vector3(0, 3f, 0), new Vector3(1.4f, 6f, 1.4f));
                mb.Box(new Vector3(0, 6.2f, 0), new Vector3(1.8f, 0.5f, 1.8f));
                mb.Sub(1);
                mb.Box(new Vector3(0, 3.5f, -0.72f), new Vector3(0.4f, 1.6f, 0.06f));
                mb.Box(new Vector3(0, 3.5f, 0.72f), new Vector3(0.4f, 1.6f, 0.06f));
                // Turns each obelisk so its local z axis points toward the center, which puts the
                // two rune plates at z = ±0.72 on the faces toward and away from the arena. For
                // example, slot 0 (a = 0) gets ry = 90.
                float ry = -a * Mathf.Rad2Deg + 90f;
                var obGo = Authored("env_arena_obelisk_" + ArtTheme(World.Map), new[] { stoneM, runeM }, p, ry);
                // The procedural obelisk is built only when no authored prefab exists for this
                // map's theme. Both paths get the same two materials, so the stone and rune look
                // stays consistent.
                if (!obGo) obGo = Build(mb, new[] { stoneM, runeM }, p, ry, "obelisk", true);
                Occlusion.Register(obGo, 6.9f, 1f, -1f);
                World.AddCircle(p, 1f);
                mapMarks.Add(new Vector4(p.x, p.z, 1f, 6f));
            }
            for (int i = 0; i < 4; i++)
            {
                // The half-step offset puts the four braziers at 45, 135, 225 and 315 degrees. At
                // radius 13.5 they sit inside the obelisk ring at 17.2, between the ring and the
                // center.
                float a = (i + 0.5f) / 4f * Mathf.PI * 2f;
                Vector3 p = c + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 13.5f;
                MeshBuilder mb = new MeshBuilder().Tex(32);
                mb.Sub(0);
                mb.Prism(Vector3.zero, 0.3f, 0.2f, 1.2f, 6, 0, true);
                mb.Prism(new Vector3(0, 1.2f, 0), 0.4f, 0.7f, 0.4f, 6, 0, true);
                Build(mb, new[] { Art.Mat("metal", Art.Hex("4a4450")) }, p, 0, "brazier", false);
                World.AddCircle(p, 0.5f);
                var fire = new GameObject("BrazierFire");
                fire.transform.SetParent(DynRoot, false); fire.transform.position = p + Vector3.up * 1.6f;
                var em = fire.AddComponent<AmbientEmitter>();
                em.kind = World.Map == MapId.Frostfang ? 2 : 1;
                em.radius = 0.3f; em.rate = 20;
                em.color = runeCol;
                Flame(AddLight(p + Vector3.up * 2f, runeCol, 9f, Root, true));
            }
            MeshBuilder pd = new MeshBuilder().Tex(32);
            pd.Sub(0);
            pd.Prism(Vector3.zero, 2.4f, 2f, 0.18f, 8);
            pd.Sub(1);
            pd.Prism(new Vector3(0, 0.18f, 0), 1.6f, 1.6f, 0.03f, 8);
            Build(pd, new[] { stoneM, runeM }, c + new Vector3(0, 0, 6f), 0, "altar", false);
        }
        static void BuildWaystone(Vector3 p)
        {
            MeshBuilder mb = new MeshBuilder().Tex(32);
            mb.Sub(0);
            mb.Prism(Vector3.zero, 1.9f, 1.75f, 0.18f, 6, 0, true);
            mb.Prism(new Vector3(0, 0.18f, 0), 1.35f, 1.25f, 0.16f, 6, 0, true);
            for (int i = 0; i < 4; i++) { float a = i * Mathf.PI / 2 + Mathf.PI / 4; mb.Prism(new Vector3(Mathf.Cos(a) * 1.75f, 0, Mathf.Sin(a) * 1.75f), 0.16f, 0.12f, 0.9f, 4, Mathf.PI / 4); }
            mb.Sub(1);
            for (int i = 0; i < 6; i++) { float a = i * Mathf.PI / 3; mb.Box(new Vector3(Mathf.Cos(a) * 1.55f, 0.19f, Mathf.Sin(a) * 1.55f), new Vector3(0.28f, 0.02f, 0.08f), Quaternion.Euler(0, -a * Mathf.Rad2Deg, 0)); }
            for (int i = 0; i < 4; i++) { float a = i * Mathf.PI / 2 + Mathf.PI / 4; mb.Box(new Vector3(Mathf.Cos(a) * 1.75f, 0.98f, Mathf.Sin(a) * 1.75f), new Vector3(0.14f, 0.14f, 0.14f)); }
            var mats = new[] { Art.Mat("brick", Art.Hex("c8c4d8")), Art.Metal("gold", Art.Hex("ffe1a1")), Art.Mat("white", Art.Hex("8ff3ff"), new Color(0.6f, 2.4f, 3f), 0.05f) };
            // The authored landmark gets all three materials, including gold. The procedural dais
            // uses only the brick and glow materials.
            if (!Authored("env_landmark_lumen", mats, p, 0, new Vector3(1.9f, 0.55f, 1.9f)))
                Build(mb, new[] { mats[0], mats[2] }, p, 0, "waykeeperDais", true);
            World.AddCircle(p, 0.6f);
            Waykeeper.Spawn(p + Vector3.up * 0.34f, DynRoot);
            // The waystone no longer has a crystal object, so the reference is cleared. That way
            // nothing keeps a reference to a crystal from a previous build.
            WaystoneCrystal = null;
            AddLight(p + Vector3.up * 0.6f, Art.Hex("8ff3ff"), 5f, DynRoot, false).intensity = 1.2f;
            mapMarks.Add(new Vector4(p.x, p.z, 1.6f, 7f));
        }
        static void BuildBorder()
        {
            float h = World.Half;
            for (int side = 0; side < 4; side++)
                for (float t = -h - 10; t <= h + 10; t += 6.5f)
                {
                    Vector3 p;
                    // Cliffs stand 5 to 9 units outside the playable edge, so their jitter never
                    // pushes them into the map.
                    float d = h + 5 + Random.Range(0f, 4f);
                    if (side == 0) p = new Vector3(t, 0, d);
                    else if (side == 1) p = new Vector3(t, 0, -d);
                    else if (side == 2) p = new Vector3(d, 0, t);
                    else p = new Vector3(-d, 0, t);
                    var cm = new MeshBuilder().Tex(32);
                    float sz = Random.Range(4f, 7.5f);
                    // The blob seed comes from the grid step and the side, so each cliff gets its
                    // own shape. t * 7 is truncated to int, and the side * 1000 offset keeps the
                    // four sides from sharing seeds at the same t.
                    cm.Blob(new Vector3(0, sz * 0.35f, 0), new Vector3(sz, sz * 0.9f, sz), (int)(t * 7) + side * 1000, PoolAlpha, true);
                    Build(cm, new[] { B.cliff }, p, Random.value * 360, "cliff", true);
                }
        }
        static void ScatterNature()
        {
            // Lodestar Reaches and Elysium get no nature scatter at all. Amberhold skips most
            // branches further down.
            if (World.Map == MapId.LodestarReaches || World.Map == MapId.Elysium) return;
            var trees = World.Map == MapId.SunkenMire ? mireTrees : World.Map == MapId.GloomrootHollow ? gloomTrees :
                        World.Map == MapId.TidewreckShoals ? palmTrees : roundTrees;
            var pn = World.Map == MapId.TidewreckShoals ? palmTrees : World.Map == MapId.Frostfang ? frostPines : World.Map == MapId.StormspireHeights ? stormPines :
                     World.Map == MapId.SunkenMire ? mireTrees : World.Map == MapId.GloomrootHollow ? gloomTrees : pines;
            var rk = World.Map == MapId.Emberfall ? basaltRocks : rocks;
            Material[] treeMats = { B.treeBark, B.treeLeaves };
            Material[] autumnMats = { B.treeBark, Art.Mat("leaves", Art.Hex("ffb070")) };
            Material[] pineMats = { B.treeBark, B.pineLeaves };
            Material[] deadMats = { B.deadBark };
            Material[] rockMats = { B.rock };
            Foliage.RegisterLeaves(B.treeLeaves); Foliage.RegisterLeaves(B.pineLeaves); Foliage.RegisterLeaves(autumnMats[1]);
            float half = World.Half + 4;
            var burning = new List<Vector3>();
            for (float gx = -half; gx <= half; gx += 4.2f)
                for (float gz = -half; gz <= half; gz += 4.2f)
                {
                    Vector3 p = new Vector3(gx + Random.Range(-1.8f, 1.8f), 0, gz + Random.Range(-1.8f, 1.8f));
                    // Layout realms: forests/hollows along the land mask, plain rock outside
                    if (World.HasMask && !World.Walkable(p) && Mathf.Abs(p.x) <= World.Half && Mathf.Abs(p.z) <= World.Half)
                    {
                        bool holeOpen = Layout != null && Layout.HoleStyle;
                        if (!holeOpen && World.Map != MapId.Amberhold)
                        {
                            int dh = WildDepth(p);
                            bool forest = Layout != null && Layout.wild == MapLayout.Wild.Forest;
                            // In the forest layout, trees are dense within 3 cells of the walkable
                            // edge and sparse deeper in. Otherwise the base density is capped at
                            // 0.5 and drops with depth: full at 2 cells or less, half at 4 or
                            // less, 15% beyond that.
                            float tc = forest ? (dh <= 3 ? 0.85f : 0.2f) : Mathf.Min(0.5f, B.treeDensity * 3f + 0.06f) * (dh <= 2 ? 1f : dh <= 4 ? 0.5f : 0.15f);
                            if (Random.value < tc)
                            {
                                float ts = Random.Range(0.9f, 1.45f);
                                if (B.deadChance >= 0.9f || (!forest && Random.value < B.deadChance))
                                { var m = deadTrees[Random.Range(0, deadTrees.Length)]; Foliage.Add(Dyn(Place(m, deadMats, p, Random.value * 360, ts, true)), 3, m.bounds.max.y * ts, Art.Hex("8a7a6a")); }
                                else if (Random.value < B.pineChance || (forest && Random.value < 0.5f)) Tree(pn[Random.Range(0, pn.Length)], pineMats, p, Random.value * 360, ts, 2, MatCol(B.pineLeaves));
                                else Tree(trees[Random.Range(0, trees.Length)], treeMats, p, Random.value * 360, ts, 1, MatCol(B.treeLeaves));
                            }
                            else if (!forest && Random.value < 0.45f) Place(rk[Random.Range(0, rk.Length)], RockShade(rockMats, p), p, Random.value * 360, Random.Range(1.2f, 2.6f), true);
                        }
                        continue;
                    }
                    if (!FreeForScatter(p) || World.Map == MapId.Amberhold || World.Map == MapId.LodestarReaches) continue;
                    var z = World.ZoneAt(p);
                    string zn = z != null ? z.name : "";
                    float dens = B.treeDensity * 0.7f + Art.ValueNoise(p.x * 0.05f, p.z * 0.05f, 33, 1024) * B.treeDensity;
                    dens *= 0.7f;
                    if (zn == "Howling Woods" || zn == "Whitepine Woods" || zn == "Burning Grove") dens = 0.36f;
                    if (zn == "Lumen Meadow" || zn == "Glacier Lake") dens = 0.04f;
                    if (zn == "Ruins of Kael" || zn == "Shard Hollow" || zn == "Obsidian Flats") dens = 0.03f;
                    // A 15-unit band along the map edge is always dense (0.85). This overrides
                    // every zone setting above.
                    if (Mathf.Abs(p.x) > World.Half - 15 || Mathf.Abs(p.z) > World.Half - 15) dens = 0.85f;   // forested open world
                    bool shaftRealm = World.Map == MapId.LumenVale || World.Map == MapId.Frostfang || World.Map == MapId.SunkenMire || World.Map == MapId.GloomrootHollow ||
                                      World.Map == MapId.StormspireHeights || World.Map == MapId.PetalfallShrines;
                    float sh = Art.ValueNoise(p.x * 0.028f, p.z * 0.028f, 77, 1024);
                    if (shaftRealm && sh > 0.66f && zn != "Lumen Meadow" && zn != "Glacier Lake" && zn != "Ruins of Kael")
                    {
                        // Where the noise marks deep woods in these realms, density is raised to
                        // at least ShaftAlpha. About 9% of those cells give up their tree to
                        // become a light-shaft spot; PetalfallShrines keeps its trees instead.
                        dens = Mathf.Max(dens, ShaftAlpha);   // deep woods: light columns where canopy breaks
                        if (Random.value < 0.09f && World.Map != MapId.PetalfallShrines) { shaftSpots.Add(p + new Vector3(Random.Range(-1.5f, 1.5f), 0, Random.Range(-1.5f, 1.5f))); continue; }
                    }
                    // Zones with a level range thin trees near their center so there is open space
                    // to fight. At r = 0 the multiplier is 0.15, and it rises linearly to 1 at r =
                    // 0.45. Max(1, radius) avoids dividing by zero.
                    if (z != null && z.minLvl != z.maxLvl && Mathf.Abs(p.x) <= World.Half - 15 && Mathf.Abs(p.z) <= World.Half - 15)
                    {
                        // r is the planar distance from the zone center as a fraction of the zone
                        // radius.
                        float r = new Vector2(p.x - z.center.x, p.z - z.center.z).magnitude / Mathf.Max(1, z.radius);   // safe pockets (Ark/fort) stay forested
                        if (r < 0.45f) dens *= Mathf.Lerp(0.15f, 1f, r / 0.45f);
                    }
                    if (Random.value > dens) continue;
                    float s = Random.Range(0.85f, 1.35f);
                    if (zn == "Ashgrey Heath" || Random.value < B.deadChance)
                    {
                        var m = deadTrees[Random.Range(0, deadTrees.Length)];
                        Foliage.Add(Dyn(Place(m, deadMats, p, Random.value * 360, s, true)), 3, m.bounds.max.y * s, B.embers ? Art.Hex("ff8a3a") : Art.Hex("8a7a6a"));
                        World.AddCircle(p, 0.35f * s);
                        if (B.embers && (zn == "Burning Grove" || Random.value < 0.08f)) burning.Add(p);
                    }
                    else if (Random.value < B.pineChance || zn == "Howling Woods" || p.z > 60)
                    { Tree(pn[Random.Range(0, pn.Length)], pineMats, p, Random.value * 360, s, 2, World.Map == MapId.Frostfang ? Color.white : Art.Hex("5a8a4a")); World.AddCircle(p, 0.45f * s); }
                    else
                    {
                        bool autumn = Random.value < 0.15f;
                        Tree(trees[Random.Range(0, trees.Length)], autumn ? autumnMats : treeMats, p, Random.value * 360, s, 1, autumn ? Art.Hex("ffb070") : MatCol(B.treeLeaves));
                        World.AddCircle(p, 0.5f * s);
                    }
                    mapMarks.Add(new Vector4(p.x, p.z, 1.2f * s, 1));
                }
            if ((World.Map == MapId.ThornheartJungle || World.Map == MapId.SleepingGiants) && EnvLook.On("shafts"))
            {
                // Canopy shaft spot picking draws from the shared Random stream; saving and
                // restoring its state keeps every later scatter draw (burning trees, rocks,
                // crystals, lava, tufts) the same whether or not shafts are on for these two maps.
                var save = Random.state;
                CanopyShaftSpots(half);
                BuildSunShafts();
                Random.state = save;
            }
            else BuildSunShafts();
            // At most 40 burning trees get emitters, and only every third one gets a light, which
            // limits how many lights are added.
            for (int i = 0; i < burning.Count && i < 40; i++)
            {
                var go = new GameObject("BurningTree");
                go.transform.SetParent(DynRoot, false); go.transform.position = burning[i] + Vector3.up * 2.4f;
                var em = go.AddComponent<AmbientEmitter>();
                em.kind = 1; em.radius = 0.8f; em.rate = 14;
                if (i % 3 == 0)
                {
                    var l = AddLight(go.transform.position, Art.Hex("ff7a2a"), 7f, go.transform, false);
                    l.intensity = 1.6f;
                    go.AddComponent<Flicker>().l = l;
                }
            }
            // rocks/rubble anywhere
            for (int i = 0; i < GroveCap; i++)
            {
                Vector3 p = new Vector3(Random.Range(-half, half), 0, Random.Range(-half, half));
                if (!FreeForScatter(p)) continue;
                // Outside any zone, half of the candidate rocks are dropped, so rubble gathers in
                // zones.
                if (World.ZoneAt(p) == null && Random.value < 0.5f) continue;
                float s = Random.Range(0.5f, 1.6f);
                Place(rk[Random.Range(0, rk.Length)], RockShade(rockMats, p), p, Random.value * 360, s, true);
                // Large rocks block movement with a collision circle. Small ones only get a
                // ground-contact mark, so they can be walked over.
                if (s > 0.8f) World.AddCircle(p, 0.8f * s); else GroundContact(p, 0.6f * s, 0.22f);
                mapMarks.Add(new Vector4(p.x, p.z, 0.8f * s, 2));
            }
            if (B.crystals)
            {
                Material cm = World.Map == MapId.Frostfang || World.Map == MapId.StarfallWastes ? Art.Mat("ice", Color.Lerp(Color.white, B.crystalColor, 0.8f), new Color(B.crystalColor.r * 0.35f, B.crystalColor.g * 0.35f, B.crystalColor.b * 0.35f), 0.6f)
                    : Art.Mat("white", Color.Lerp(Color.white, B.crystalColor, 0.5f), new Color(B.crystalColor.r * 1.6f, B.crystalColor.g * 1.6f, B.crystalColor.b * 1.6f), 0.6f);
                for (int i = 0; i < 60; i++)
                {
                    Vector3 p = new Vector3(Random.Range(-half, half), 0, Random.Range(-half, half));
                    if (!FreeForScatter(p)) continue;
                    float s = Random.Range(0.4f, 0.9f);
                    // The crystal shape cycles by index rather than being drawn at random, which
                    // uses one less random draw per crystal.
                    Place(crystalMeshes[i % crystalMeshes.Length], new[] { cm }, p, Random.value * 360, s);
                    GroundContact(p, 0.4f * s, 0.2f);
                }
            }
            // lava cracks + ground fields in the burning/volcanic realm
            if (B.embers)
                for (int i = 0; i < 26; i++)
                {
                    // Lava cracks stay out of the 15-unit forested edge band.
                    Vector3 p = new Vector3(Random.Range(-(World.Half - 15), World.Half - 15), 0, Random.Range(-(World.Half - 15), World.Half - 15));
                    if (!FreeForScatter(p, 2)) continue;
                    float r = Random.Range(1f, 2f);
                    var mb = new MeshBuilder(); mb.DiscUV(r, 10, 0.02f);
                    Art.MeshObject("LavaCrack", mb.Build("crack"), EnvironmentLava(), DynRoot, p);
                    // Each crack also spawns a fire ground field of the same radius on the enemy
                    // team. That makes it a hazard as well as a decal.
                    var g = GroundField.Spawn(p, r, 20, 0, Element.Fire, Team.Enemy);
                    g.transform.SetParent(DynRoot, true);
                    mapMarks.Add(new Vector4(p.x, p.z, r, 4));
                }
            // grass tufts / wildflowers anywhere outside zone structures
            var tuftMats = new[] { new[] { B.tuft }, new[] { B.tuft } };
            var flowerCols = new Color[] { Art.Hex("fff6e0"), Art.Hex("ffd54a"), Art.Hex("ff8fb0"), Art.Hex("9ab8ff"), Art.Hex("ff6a5a") };
            for (int i = 0; i < 3800; i++)
            {
                Vector3 p = new Vector3(Random.Range(-half, half), 0, Random.Range(-half, half));
                // Only tiles 0 and 1 get tufts or flowers. The tile value also picks the tuftMats
                // entry, which has only two entries.
                int t = TileAt(p);
                if (t <= 1 && !World.InSafeZone(p) && World.Map != MapId.Amberhold && World.Map != MapId.LodestarReaches)
                {
                    if (B.flowers && Random.value < 0.15f)
                        Foliage.Add(Dyn(Place(flowers[0], new Material[] { Art.Mat("leaves"), Art.Mat("white", flowerCols[Random.Range(0, flowerCols.Length)]) }, p, Random.value * 360, Random.Range(0.8f, 1.3f))), 0, 0.4f, Color.white);
                    else if (World.Map == MapId.LumenVale || Random.value < 0.35f)
                        Foliage.Add(Dyn(Place(tufts[Random.Range(0, 3)], tuftMats[t], p, Random.value * 360, Random.Range(0.8f, 1.6f))), 0, 0.4f, MatCol(B.tuft));
                }
            }
        }
        // ---- biome strangeness: shader-free variety meshes ---
        static Vector3 RandomFree(float margin = 0f)
        {
            // A 4-unit inset keeps results away from the edge. After 12 failed tries the function
            // returns (9999, 0, 9999), far outside the map, so callers must treat that as "no spot
            // found".
            float half = World.Half - 4;
            for (int a = 0; a < 12; a++)
            {
                Vector3 p = new Vector3(Random.Range(-half, half), 0, Random.Range(-half, half));
                if (FreeForScatter(p, margin) && !World.Blocked(p, margin)) return p;
            }
            return new Vector3(9999, 0, 9999);
        }
        static void BuildBiomePropMeshes()
        {
            // The meshes are built once. bushMesh acts as the already-built flag, so it must stay
            // non-null after this method runs.
            if (bushMesh) return;
            var bm = new MeshBuilder().Tex(32);
            bm.Blob(new Vector3(0, 0.35f, 0), new Vector3(0.7f, 0.5f, 0.7f), 950, 0.25f, false);
            bm.Blob(new Vector3(0.5f, 0.25f, 0.2f), new Vector3(0.45f, 0.35f, 0.45f), 951, 0.25f, false);
            bm.Blob(new Vector3(-0.4f, 0.22f, -0.2f), new Vector3(0.4f, 0.3f, 0.4f), 952, 0.25f, false);
            bushMesh = bm.Build("bush");
            var sh = new MeshBuilder().Tex(16);
            sh.Sub(0);
            for (int i = 0; i < 3; i++) sh.Prism(new Vector3(i * 0.22f - 0.2f, 0, (i % 2) * 0.18f), 0.05f, 0.05f, 0.2f + i * 0.06f, 5);
            sh.Sub(1);
            for (int i = 0; i < 3; i++) sh.Prism(new Vector3(i * 0.22f - 0.2f, 0.2f + i * 0.06f, (i % 2) * 0.18f), 0.16f + i * 0.02f, 0.02f, 0.12f, 6);
            mushroomMesh = sh.Build("mushrooms");
            var dm = new MeshBuilder().Tex(64);
            dm.Blob(Vector3.zero, new Vector3(1.6f, 0.35f, 1f), 960, 0.15f, true);
            driftMesh = dm.Build("snowdrift");
            var im = new MeshBuilder().Tex(32);
            im.Sub(0);
            im.Blob(new Vector3(0, 0.6f, 0), new Vector3(1f, 0.8f, 0.9f), 961, 0.25f, false);
            im.Sub(1);
            for (int i = 0; i < 6; i++)
            {
                float a = i * Mathf.PI / 3;
                var p2 = new Vector3(Mathf.Cos(a) * 0.8f, 0.9f, Mathf.Sin(a) * 0.7f);
                // Each icicle prism is flipped 180 degrees around x so it hangs down from the rock
                // at height 0.9. The transform is reset to identity before Build so later geometry
                // isn't flipped.
                im.xf = Matrix4x4.TRS(p2, Quaternion.Euler(180, 0, 0), Vector3.one);
                im.Prism(Vector3.zero, 0.09f, 0, 0.5f + (i % 3) * 0.2f, 4);
            }
            im.xf = Matrix4x4.identity;
            icicleRockMesh = im.Build("icicleRock");
            var stm = new MeshBuilder().Tex(32);
            stm.Prism(Vector3.zero, 0.38f, 0.3f, 0.5f, 6);
            stm.Box(new Vector3(0.3f, 0.1f, 0), new Vector3(0.5f, 0.15f, 0.15f), Quaternion.Euler(0, 20, 0));
            stumpMesh = stm.Build("stump");
            var cm = new MeshBuilder().Tex(32);
            for (int i = 0; i < 9; i++)
            {
                float a = i * Mathf.PI * 2 / 9;
                cm.Blob(new Vector3(Mathf.Cos(a), 0.1f, Mathf.Sin(a)) * 1.3f, new Vector3(0.5f, 0.3f, 0.5f), 970 + i, 0.3f, false);
            }
            craterMesh = cm.Build("crater");
            // Imported or authored meshes replace the procedural ones when they exist, and the
            // procedural mesh is passed in as the fallback. The mushroom one is scaled to 0.32.
            bushMesh = ImportedMesh("env_bush", bushMesh);
            var auMush = AuthoredMesh("env_mushroom", Vector3.one * 0.32f);
            if (auMush) mushroomMesh = auMush;
            stumpMesh = ImportedMesh("env_stump", stumpMesh);
        }
    }
}
