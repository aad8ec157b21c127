/*
 * Fills the current map with procedural props and gameplay features, and converts world positions
 * to minimap coordinates. ScatterBiomeProps switches on World.Map and places meshes at random free
 * points for the four biomes it lists; Frostfang rocks also add blocking circles, and Emberfall
 * craters also get smoke emitters. SpawnFeatures takes a map id and spawns shrines, hazard vents,
 * breakable clusters and ambient effects, drawing most positions from FeaturePoint, which samples
 * leveled zones outside dungeons. Both methods append to the shared mapMarks list as they place
 * things. MapRes, MapExtent and WorldToMap derive the minimap's resolution and covered area from
 * World.Half.
 */
using UnityEngine;

namespace Jalsafen
{
    // Procedural world construction: per-biome props, per-map features
    // (shrines, vents, breakables, ambient life) and minimap coordinates.
    public static partial class WorldGen
    {
        /// <summary>
        /// Maps whose MapId has an underlying value of 20 or more get zero vents from the count
        /// table in SpawnFeatures, and get extra features through BeyondFeatures instead.
        /// </summary>
        const int BeyondMapStart = 20;   // maps from here on get their features from BeyondFeatures

        // ---------------- procedural biome props ----------------
        static void ScatterBiomeProps()
        {
            // Mesh building runs before the switch, so every Place call below comes after it. Maps
            // not named in the switch get no props, since there is no default case.
            BuildBiomePropMeshes();
            switch (World.Map)
            {
                case MapId.LumenVale:
                    {
                        // The two leaf shades differ only in colour; the alternate shade is used
                        // when i is a multiple of five, so bushes 0, 5, 10 and so on get it.
                        var bushMats = new[] { Art.Mat("leaves", Art.Hex("8ac870")) };
                        var bushAltMats = new[] { Art.Mat("leaves", Art.Hex("7ab860")) };
                        var capMats = new[] { Art.Mat("plaster", Art.Hex("f0e8d0")), Art.Mat("cloth", Art.Hex("d03a2a"), emission: new Color(0.15f, 0.02f, 0.01f)) };
                        // Glowing caps are used only for mushrooms standing in the two zones named
                        // below; every other mushroom gets the red capMats.
                        var glowMats = new[] { Art.Mat("plaster", Art.Hex("e0f0ff")), Art.Mat("cloth", Art.Hex("6ae0ff"), emission: new Color(PoolAlpha, 1.2f, 1.6f)) };
                        // GroveCap sets how many placements are attempted. Each skipped point
                        // lowers the final count, because the loop index still advances.
                        for (int i = 0; i < GroveCap; i++)
                        {
                            Vector3 p = RandomFree();
                            // A point with x above 9000 is dropped rather than placed. Every
                            // scatter loop in this method makes the same check before using the
                            // point.
                            if (p.x > 9000f) continue;
                            float rot = Random.value * 360f;
                            float s = Random.Range(0.7f, 1.3f);
                            Place(bushMesh, i % 5 == 0 ? bushAltMats : bushMats, p, rot, s, shadows: true);
                            // The contact radius scales with the prop. At s = 1.3 it is 0.75 * 1.3
                            // = 0.975.
                            GroundContact(p, 0.75f * s, 0.26f);
                        }
                        for (int i = 0; i < 140; i++)
                        {
                            Vector3 p = RandomFree();
                            if (p.x > 9000f) continue;
                            // ZoneAt can give null outside any zone. The null check sends those
                            // points to the plain red caps instead of failing on z.name.
                            var z = World.ZoneAt(p);
                            // Zone names must match exactly. A zone with a differently spelled
                            // name gets the plain caps.
                            bool glow = z != null && (z.name == "Howling Woods" || z.name == "Ruins of Kael");
                            float rot = Random.value * 360f;
                            float s = Random.Range(0.8f, 1.6f);
                            Place(mushroomMesh, glow ? glowMats : capMats, p, rot, s, shadows: false);
                            GroundContact(p, 0.32f * s, 0.2f);
                        }
                        break;
                    }
                case MapId.Frostfang:
                    {
                        // Snow drifts hug the ground.
                        var snowMats = new[] { Art.Mat("snow", Art.Hex("dce6f4")) };
                        // There are 220 drift attempts with scales from 0.6 to 1.6. Drifts cast no
                        // shadows and get no blocking circle, so they stay walk-through.
                        for (int i = 0; i < 220; i++)
                        {
                            Vector3 p = RandomFree();
                            if (p.x > 9000f) continue;
                            float rot = Random.value * 360f;
                            float s = Random.Range(0.6f, 1.6f);
                            Place(driftMesh, snowMats, p, rot, s, shadows: false);
                            GroundContact(p, 1.1f * s, 0.16f);
                        }
                        // Solid icicle rocks, each with a blocking circle and a map mark.
                        var rockMats = new[] { Art.Mat("frostrock"), Art.Mat("ice", Color.white, emission: new Color(PoolAlpha, 0.8f, 1.2f), smooth: 0.7f) };
                        for (int i = 0; i < 80; i++)
                        {
                            // Rocks pass a margin of 0.5 to RandomFree, which the drift loop does
                            // not, because rocks become solid obstacles.
                            Vector3 p = RandomFree(0.5f);
                            if (p.x > 9000f) continue;
                            float s = Random.Range(0.8f, 1.6f);
                            Place(icicleRockMesh, rockMats, p, Random.value * 360f, s, shadows: true);
                            // The blocking circle and the map mark share the radius 0.8 * s. At s
                            // = 1.5, both are 1.2.
                            World.AddCircle(p, 0.8f * s);
                            mapMarks.Add(new Vector4(p.x, p.z, 0.8f * s, 2f));
                        }
                        break;
                    }
                case MapId.SunkenMire:
                    {
                        var canopyMats = new[] { Art.Mat("leaves", Art.Hex("5a7a4a")) };
                        var capMats = new[] { Art.Mat("plaster", Art.Hex("e0f0d0")), Art.Mat("cloth", Art.Hex("8aff6a"), emission: new Color(0.6f, 2f, 0.4f)) };
                        var stumpMats = new[] { Art.Mat("bark", Art.Hex("4a4030")) };
                        // The bush, mushroom and stump loops run in sequence, so points taken by
                        // earlier props are placed first and later loops search around them.
                        for (int i = 0; i < 200; i++)
                        {
                            Vector3 p = RandomFree();
                            if (p.x > 9000f) continue;
                            float rot = Random.value * 360f;
                            float s = Random.Range(0.7f, 1.3f);
                            Place(bushMesh, canopyMats, p, rot, s, shadows: true); // bushes solid, 0.75 at s=1
                            GroundContact(p, 0.75f * s, 0.26f);
                        }
                        for (int i = 0; i < 160; i++)
                        {
                            Vector3 p = RandomFree();
                            if (p.x > 9000f) continue;
                            float rot = Random.value * 360f;
                            // Mire mushrooms use a wider scale range, up to 1.8, than the vale's
                            // 1.6.
                            float s = Random.Range(0.8f, 1.8f);
                            Place(mushroomMesh, capMats, p, rot, s, shadows: false); // mushrooms walk-through
                            GroundContact(p, 0.32f * s, 0.2f);
                        }
                        for (int i = 0; i < 70; i++)
                        {
                            Vector3 p = RandomFree();
                            if (p.x > 9000f) continue;
                            float rot = Random.value * 360f;
                            float s = Random.Range(0.8f, 1.4f);
                            // A stump's contact radius is 0.45 * s, so a stump at s = 1.4 reaches
                            // 0.63.
                            Place(stumpMesh, stumpMats, p, rot, s, shadows: true);
                            GroundContact(p, 0.45f * s, 0.28f);
                        }
                        break;
                    }
                case MapId.Emberfall:
                    {
                        var stumpMats = new[] { Art.Mat("bark", Art.Hex("2a1e1a")) };
                        // Emberfall stumps share the mesh and contact values of the mire stumps
                        // and differ only in bark colour.
                        for (int i = 0; i < 120; i++)
                        {
                            Vector3 p = RandomFree();
                            if (p.x > 9000f) continue;
                            float rot = Random.value * 360f;
                            float s = Random.Range(0.8f, 1.4f);
                            Place(stumpMesh, stumpMats, p, rot, s, shadows: true);
                            GroundContact(p, 0.45f * s, 0.28f);
                        }
                        // Blast craters: glowing obsidian rims with rising smoke.
                        var rockMats = new[] { Art.Mat("obsidian", Color.white, emission: new Color(0.4f, 0.1f, 0.02f)) };
                        for (int i = 0; i < 24; i++)
                        {
                            // Craters ask RandomFree for the largest margin in this method, 1.5,
                            // because their rims are the widest prop, about 1.3 * s.
                            Vector3 p = RandomFree(1.5f);
                            if (p.x > 9000f) continue;
                            float rot = Random.value * 360f;
                            float s = Random.Range(0.9f, 1.4f);
                            Place(craterMesh, rockMats, p, rot, s, shadows: true);   // r ~1.3 scaled
                            GroundContact(p, 1.3f * s, 0.18f);
                            // A smoke object is created only after its crater has been placed,
                            // since the skip check continues before this point. Crater and smoke
                            // counts therefore always match.
                            var smoke = new GameObject("CraterSmoke");
                            // SetParent with false keeps the local transform. The world position
                            // is then set explicitly to the crater point, so the result does not
                            // depend on where DynRoot sits.
                            smoke.transform.SetParent(DynRoot, false);
                            smoke.transform.position = p;
                            var ec = smoke.AddComponent<AmbientEmitter>();
                            // The emitter is configured right after AddComponent, in the same step
                            // that creates it.
                            ec.kind = 3; ec.radius = 0.8f; ec.rate = 6f;
                        }
                        break;
                    }
            }
        }

        // Free-point search restricted to zones with a level range outside dungeons,
        // clear for scatter and not blocked. Vector3.zero once the search gives up.
        static Vector3 FeaturePoint(float margin = 0f)
        {
            // Only zones whose level range is not a single value and whose centre lies outside a
            // dungeon qualify. If none qualify, the method returns Vector3.zero at once, without
            // sampling.
            var pool = World.Zones.FindAll(z => z.minLvl != z.maxLvl && !InDungeon(z.center));
            if (pool.Count == 0) return Vector3.zero;
            // There are up to 60 random tries. Each try picks a qualifying zone uniformly, so a
            // small zone is as likely to be chosen as a large one.
            for (int t = 0; t < 60; t++)
            {
                var z = pool[Random.Range(0, pool.Count)];
                // The sampling radius is the zone radius minus 5, which keeps candidates 5 units
                // inside the rim. For a 30-unit zone, the point lies within 25 units of the
                // centre.
                Vector2 r = Random.insideUnitCircle * (z.radius - 5f);
                Vector3 p = z.center + new Vector3(r.x, 0, r.y);
                // A candidate must itself be outside a dungeon, clear for scatter with the
                // caller's margin, and not blocked within 2.5 units. The first candidate passing
                // all three checks is returned.
                if (!InDungeon(p) && FreeForScatter(p, margin) && !World.Blocked(p, 2.5f)) return p;
            }
            // Callers test for Vector3.zero to skip a placement, so a point lying exactly at the
            // origin would be skipped as well.
            return Vector3.zero;
        }

        // Per-map shrines, environmental hazard vents, and map-specific breakables and ambient life.
        static void SpawnFeatures(MapId map)
        {
            // Five shrines cycle through the four kinds by i % 4: Fury, Haste, Fortune, Renewal,
            // then Fury again.
            var shrineKinds = new[] { Shrine.Kind.Fury, Shrine.Kind.Haste, Shrine.Kind.Fortune, Shrine.Kind.Renewal };
            for (int i = 0; i < 5; i++)
            {
                // Shrines use a margin of 1, larger than the 0.5 used for vents and breakables.
                Vector3 p = FeaturePoint(1f);
                // A failed search only skips this shrine, so a crowded map can end with fewer than
                // five.
                if (p == Vector3.zero) continue;
                Shrine.Spawn(p, shrineKinds[i % shrineKinds.Length]);
                // Shrine marks use size 1.3 and put 7 in the last slot. Vents and icicle rocks put
                // 2 there.
                mapMarks.Add(new Vector4(p.x, p.z, 1.3f, 7f));
            }
            // Any map not listed here gets plain Physical vents.
            Element vent = map switch
            {
                MapId.Emberfall or MapId.StarfallWastes or MapId.AurumSanctum or MapId.SleepingGiants
                    or MapId.HellforgeBastion or MapId.WyrmspinePeaks => Element.Fire,
                MapId.Frostfang or MapId.StormspireHeights or MapId.HollowcrownNecropolis => Element.Frost,
                MapId.ShatteredRift or MapId.PetalfallShrines or MapId.StarweaveObservatory
                    or MapId.MidnightCarnival or MapId.SandsOfAeon or MapId.FallenHeaven => Element.Poison,
                MapId.TidewreckShoals => Element.Poison,
                _ => Element.Physical,
            };
            // Beyond maps get no vents. Emberfall, SunkenMire and Frostfang get fixed counts. Any
            // other map gets 14 if ordered at or after ShatteredRift, and 6 if ordered before it.
            // For example, a map below 20 that comes before ShatteredRift and is not one of the
            // three gets 6 vents of force 18.
            int vents = (int)map >= BeyondMapStart ? 0 : map switch { MapId.Emberfall => 16, MapId.SunkenMire => 14, MapId.Frostfang => 10,
                _ => map >= MapId.ShatteredRift ? 14 : 6 };
            // Force follows the same ordering. It is computed for beyond maps too, but it goes
            // unused there because the vent loop runs zero times.
            float force = map switch { MapId.Emberfall => 60f, MapId.SunkenMire => 70f, MapId.Frostfang => 40f,
                _ => map >= MapId.ShatteredRift ? 80f : 18f };
            // All vents on a map share one element and one force, so a map with 14 vents has 14
            // identical hazards placed at different points.
            for (int i = 0; i < vents; i++)
            {
                Vector3 p = FeaturePoint(0.5f);
                if (p == Vector3.zero) continue;
                Vent.Spawn(p, vent, force);
                mapMarks.Add(new Vector4(p.x, p.z, 0.9f, 2f));
            }

            // Wyrmspine Peaks gets its piles here, before BeyondFeatures, so they are placed first
            // whatever the map's number is.
            if (map == MapId.WyrmspinePeaks)
            {
                // The Bone Nests get watching eyes; rock and crate piles around the peaks.
                WatchingEyes.Create("The Bone Nests", Art.Hex("ff7a2a"));
                for (int k = 0; k < 12; k++)
                {
                    Vector3 c = FeaturePoint(0.5f);
                    if (c == Vector3.zero) continue;
                    // Random.Range with ints excludes the upper bound, so each pile has 2 or 3
                    // pieces.
                    int n = Random.Range(2, 4);
                    for (int j = 0; j < n; j++)
                    {
                        // The first piece has zero offset and sits on the pile centre. Each later
                        // piece sits 1.05 units out, at j * 2.1 radians plus up to 1 radian of
                        // jitter, which spreads the pieces roughly a third of a turn apart.
                        float a = j * 2.1f + Random.value;
                        Breakable.Spawn(c + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (j == 0 ? 0 : 1.05f),
                                        Random.value < 0.5f ? Breakable.Style.Rock : Breakable.Style.DryCrate);
                    }
                }
            }

            // BeyondFeatures runs after shrines and the Wyrmspine block and before the blocks
            // below. The map-id checks below still run for beyond maps, so those maps can receive
            // both sets of features.
            if ((int)map >= BeyondMapStart) BeyondFeatures(map);

            if (map == MapId.FallenHeaven)
            {
                // Fallen Heaven pairs its shooting stars with single urns. Each urn takes a whole
                // FeaturePoint rather than a pile.
                ShootingStars.Create(Art.Hex("fff4d0"));
                for (int k = 0; k < 12; k++)
                {
                    Vector3 c = FeaturePoint(0.5f);
                    if (c == Vector3.zero) continue;
                    Breakable.Spawn(c, Breakable.Style.Urn);
                }
            }

            // Powder kegs are shared by three maps. Hellforge Bastion also receives rock and crate
            // piles in the next block.
            if (map == MapId.HellforgeBastion || map == MapId.TidewreckShoals || map == MapId.SleepingGiants)
            {
                for (int k = 0; k < 10; k++)
                {
                    Vector3 c = FeaturePoint(0.5f);
                    if (c == Vector3.zero) continue;
                    Breakable.Spawn(c, Breakable.Style.PowderKeg);
                }
            }

            if (map == MapId.HellforgeBastion)
            {
                for (int k = 0; k < 12; k++)
                {
                    Vector3 c = FeaturePoint(0.5f);
                    if (c == Vector3.zero) continue;
                    // The Hellforge piles follow the same layout as the Wyrmspine ones: 2 or 3
                    // pieces, with an even chance of rock or dry crate.
                    int n = Random.Range(2, 4);
                    for (int j = 0; j < n; j++)
                    {
                        float a = j * 2.1f + Random.value;
                        Breakable.Spawn(c + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (j == 0 ? 0 : 1.05f),
                                        Random.value < 0.5f ? Breakable.Style.Rock : Breakable.Style.DryCrate);
                    }
                }
            }

            if (map == MapId.SandsOfAeon)
            {
                // Crate piles in the sand; watching eyes over the Hanging Ruins.
                for (int k = 0; k < 14; k++)
                {
                    Vector3 c = FeaturePoint(0.5f);
                    if (c == Vector3.zero) continue;
                    // Piles here hold 1 or 2 pieces. The centre piece is always a Crate, and the
                    // second one, when present, is a DryCrate.
                    int n = Random.Range(1, 3);
                    for (int j = 0; j < n; j++)
                    {
                        float a = j * 2.2f + Random.value;
                        Breakable.Spawn(c + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (j == 0 ? 0 : 1.0f),
                                        j == 0 ? Breakable.Style.Crate : Breakable.Style.DryCrate);
                    }
                }
                // The eyes are created after the crates, unlike the other maps that create them
                // first.
                WatchingEyes.Create("Hanging Ruins", Art.Hex("ffe08a"));
            }

            if (map == MapId.MidnightCarnival)
            {
                // Watching eyes in the Hall of Mirrors, lanterns, and crate pairs.
                WatchingEyes.Create("Hall of Mirrors", Art.Hex("ff4a8a"));
                for (int k = 0; k < 12; k++)
                {
                    Vector3 c = FeaturePoint(0.5f);
                    if (c == Vector3.zero) continue;
                    // Lanterns stand alone, one per feature point.
                    Breakable.Spawn(c, Breakable.Style.Lantern);
                }
                for (int k = 0; k < 8; k++)
                {
                    Vector3 c = FeaturePoint(0.5f);
                    if (c == Vector3.zero) continue;
                    // Each pair lies side by side along world x, 1.05 units apart, with no
                    // rotation or jitter.
                    for (int j = 0; j < 2; j++) Breakable.Spawn(c + new Vector3(j * 1.05f, 0, 0), Breakable.Style.Crate);
                }
            }

            if (map == MapId.ThornheartJungle)
            {
                // Butterflies, watching eyes over the Snapping Grove, and puffball clusters.
                Butterflies.Create(new[] { "Fern Shallows", "Mantis Hollow" });
                WatchingEyes.Create("The Snapping Grove", Art.Hex("ffd34a"));
                for (int k = 0; k < 16; k++)
                {
                    Vector3 c = FeaturePoint(0.5f);
                    if (c == Vector3.zero) continue;
                    // Puffball clusters hold 1 or 2 pieces, spaced 1.1 units apart at steps of
                    // about 2.3 radians.
                    int n = Random.Range(1, 3);
                    for (int j = 0; j < n; j++)
                    {
                        float a = j * 2.3f + Random.value;
                        Breakable.Spawn(c + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (j == 0 ? 0 : 1.1f), Breakable.Style.Puffball);
                    }
                }
            }

            if (map == MapId.StarweaveObservatory)
            {
                // Shooting stars and geodes.
                ShootingStars.Create(Art.Hex("c8b8ff"));
                for (int i = 0; i < 14; i++)
                {
                    Vector3 c = FeaturePoint(0.5f);
                    if (c == Vector3.zero) continue;
                    Breakable.Spawn(c, Breakable.Style.Geode);
                }
            }

            if (map == MapId.TidewreckShoals)
            {
                // Fish in two shallow pools, watching eyes over the reef.
                LakeLife.Create(new Vector3(-26f, 0, -6f), 7f);
                LakeLife.Create(new Vector3(22f, 0, 14f), 6f);
                WatchingEyes.Create("Siren Reef", Art.Hex("ff9a8a"));
                for (int i = 0; i < 14; i++)        // wash-up crates and rocks
                {
                    Vector3 c = FeaturePoint(0.5f);
                    if (c == Vector3.zero) continue;
                    int n = Random.Range(2, 4);
                    for (int j = 0; j < n; j++)
                    {
                        float a = j * 2.1f + Random.value;
                        Breakable.Spawn(c + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (j == 0 ? 0 : 1.05f),
                                        Random.value < 0.6f ? Breakable.Style.Rock : Breakable.Style.DryCrate);
                    }
                }
            }

            if (map == MapId.SleepingGiants)
            {
                // Butterflies over the grass and stones; rock and crate piles.
                Butterflies.Create(new[] { "Ember Grass", "Standing Stones" });
                for (int i = 0; i < 12; i++)
                {
                    Vector3 c = FeaturePoint(0.5f);
                    if (c == Vector3.zero) continue;
                    int n = Random.Range(2, 4);
                    for (int j = 0; j < n; j++)
                    {
                        float a = j * 2.1f + Random.value;
                        Breakable.Spawn(c + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (j == 0 ? 0 : 1.05f),
                                        Random.value < 0.4f ? Breakable.Style.Rock : Breakable.Style.DryCrate);
                    }
                }
            }

            if (map == MapId.HollowcrownNecropolis)
            {
                // Both named zones get eyes of the same colour.
                WatchingEyes.Create("Lantern Crypts", Art.Hex("5ff0e0"));
                WatchingEyes.Create("Weeping Fields", Art.Hex("5ff0e0"));
                for (int i = 0; i < 16; i++)
                {
                    Vector3 c = FeaturePoint(0.5f);
                    if (c == Vector3.zero) continue;
                    // Coffins stand alone, up to 16 of them.
                    Breakable.Spawn(c, Breakable.Style.Coffin);
                }
            }

            if (map == MapId.PetalfallShrines)
            {
                // Butterflies over the terraces and koi gardens, watching eyes in the
                // hollow, pond life, and lanterns.
                Butterflies.Create(new[] { "Blossom Terraces", "Koi Gardens" });
                WatchingEyes.Create("Inkwash Hollow", Art.Hex("e8e8f8"));
                // The pond has a fixed centre and a radius of 9.
                LakeLife.Create(new Vector3(46f, 0, -22f), 9f);
                for (int i = 0; i < 16; i++)
                {
                    Vector3 c = FeaturePoint(0.5f);
                    if (c == Vector3.zero) continue;
                    Breakable.Spawn(c, Breakable.Style.Lantern);
                }
            }

            if (map == MapId.AurumSanctum)
            {
                // Sandstone urn clusters.
                for (int i = 0; i < 14; i++)
                {
                    Vector3 c = FeaturePoint(0.5f);
                    if (c == Vector3.zero) continue;
                    // Urn clusters hold 2 or 3 urns, spaced 1.0 unit apart at steps of about 2.2
                    // radians.
                    int n = Random.Range(2, 4);
                    for (int j = 0; j < n; j++)
                    {
                        float a = j * 2.2f + Random.value;
                        Breakable.Spawn(c + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (j == 0 ? 0 : 1.0f), Breakable.Style.Urn);
                    }
                }
            }
            if (map == MapId.ShatteredRift)
            {
                for (int i = 0; i < 16; i++)       // glowing crystal caches
                {
                    Vector3 c = FeaturePoint(0.5f);
                    if (c == Vector3.zero) continue;
                    Breakable.Spawn(c, Breakable.Style.Geode);
                }
                // Rift eyes are created after its geode caches.
                WatchingEyes.Create("Crystal Labyrinth", Art.Hex("e08aff"));
            }
            if (map == MapId.StormspireHeights)
            {
                for (int i = 0; i < 16; i++)       // coils of storm crystal on the peaks
                {
                    Vector3 c = FeaturePoint(0.5f);
                    if (c == Vector3.zero) continue;
                    // Storm crystals stand alone, one per successful feature point.
                    Breakable.Spawn(c, Breakable.Style.StormCrystal);
                }
            }
            if (map == MapId.GloomrootHollow)
            {
                // Watching eyes over the glowcap forest; puffball clusters.
                WatchingEyes.Create("Glowcap Forest", Art.Hex("6affc0"));
                for (int i = 0; i < 16; i++)
                {
                    Vector3 c = FeaturePoint(0.5f);
                    if (c == Vector3.zero) continue;
                    // Gloomroot puffball clusters hold 2 or 3 pieces, where Thornheart's hold 1 or
                    // 2.
                    int n = Random.Range(2, 4);
                    for (int j = 0; j < n; j++)
                    {
                        float a = j * 2.3f + Random.value;
                        Breakable.Spawn(c + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (j == 0 ? 0 : 1.1f), Breakable.Style.Puffball);
                    }
                }
            }
            if (map == MapId.StarfallWastes)
            {
                ShootingStars.Create(Art.Hex("ffe8a8"));
                for (int i = 0; i < 18; i++)       // star-fragment caches strewn over the glass
                {
                    Vector3 c = FeaturePoint(0.5f);
                    if (c == Vector3.zero) continue;
                    // Star-fragment piles hold 1 or 2 geodes, the second 1.2 units out at about
                    // 2.4 radians plus jitter.
                    int n = Random.Range(1, 3);
                    for (int j = 0; j < n; j++)
                    {
                        float a = j * 2.4f + Random.value;
                        Breakable.Spawn(c + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (j == 0 ? 0 : 1.2f), Breakable.Style.Geode);
                    }
                }
            }

            if (map == MapId.SunkenMire)
            {
                // Gas bulbs stand alone, up to 18 of them.
                WatchingEyes.Create("Drowned Grove", Art.Hex("b8ff6a"));
                for (int i = 0; i < 18; i++)
                {
                    Vector3 c = FeaturePoint(0.5f);
                    if (c == Vector3.zero) continue;
                    Breakable.Spawn(c, Breakable.Style.GasBulb);
                }
                // Giant toadstools ring the Toadstool Marsh.
                var toadZone = World.Zones.Find(z => z.name == "Toadstool Marsh");
                if (toadZone != null)
                    BuildToadstools(toadZone.center, toadZone.radius * 0.7f, 16,
                        Art.Mat("cloth", Art.Hex("c8603a"), emission: new Color(0.1f, 0.03f, 0.01f)),
                        Art.Mat("cloth", Art.Hex("e0bc54"), emission: new Color(0.1f, 0.08f, 0.02f)),
                        minS: 1f, maxS: 2.6f, lights: false);
            }

            if (map == MapId.Emberfall)
            {
                WatchingEyes.Create("Burning Grove", Art.Hex("ff5a2a"));
                for (int i = 0; i < 10; i++)       // salvage caches in the tar and ash
                {
                    Vector3 c = FeaturePoint(0.5f);
                    if (c == Vector3.zero) continue;
                    int n = Random.Range(2, 4);
                    // Emberfall salvage piles use the 2-or-3 layout, with each piece 40 percent
                    // likely to be a rock.
                    for (int j = 0; j < n; j++)
                    {
                        float a = j * 2.1f + Random.value;
                        Breakable.Spawn(c + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (j == 0 ? 0 : 1.05f),
                                        Random.value < 0.4f ? Breakable.Style.Rock : Breakable.Style.DryCrate);
                    }
                }
            }

            if (map == MapId.Frostfang)
            {
                // Skate spray, icicle stacks, two ice holes, the wolf cairn on the ridge.
                IceSkateSpray.Create();
                for (int i = 0; i < 18; i++)       // fragile icicle stacks along the floes
                {
                    Vector3 c = FeaturePoint(0.5f);
                    if (c == Vector3.zero) continue;
                    Breakable.Spawn(c, Breakable.Style.Icicles);
                }
                // Both ice holes sit at fixed world coordinates, independent of zone sampling.
                BuildIceHole(new Vector3(40f, 0f, -19f));
                BuildIceHole(new Vector3(51f, 0f, -29f));
                var ridge = World.Zones.Find(z => z.name == "Howling Ridge");
                // The wolf cairn is built on the ridge centre only when a zone named Howling Ridge
                // exists.
                if (ridge != null) BuildWolfCairn(ridge.center);
                WatchingEyes.Create("Whitepine Woods", Art.Hex("8fe8ff"));
            }

            // This second Frostfang block runs after the first, so snowmen and piles are placed
            // after the ice holes and the cairn have been built.
            if (map == MapId.Frostfang)
            {
                for (int i = 0; i < 12; i++)       // snowmen
                {
                    Vector3 c = FeaturePoint(0.5f);
                    if (c == Vector3.zero) continue;
                    Breakable.Spawn(c, Breakable.Style.Snowman);
                }
                for (int i = 0; i < 6; i++)       // a rock between two crates
                {
                    Vector3 c = FeaturePoint(0.5f);
                    if (c == Vector3.zero) continue;
                    for (int j = 0; j < 3; j++)
                    {
                        // There is no jitter here, so every pile has the same shape. The j = 0
                        // crate sits on the centre. The j = 1 rock sits at 2.1 rad, about (-0.53,
                        // 0, 0.91). The j = 2 crate sits at 4.2 rad, about (-0.51, 0, -0.92).
                        float a = j * 2.1f;
                        Breakable.Spawn(c + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (j == 0 ? 0 : 1.05f),
                                        j == 1 ? Breakable.Style.Rock : Breakable.Style.DryCrate);
                    }
                }
            }

            if (map == MapId.LumenVale)
            {
                WatchingEyes.Create("Howling Woods", Art.Hex("ffb84a"));
                Butterflies.Create(new[] { "Lumen Meadow", "Mirror Lake" });
                for (int i = 0; i < 12; i++)
                {
                    Vector3 c = FeaturePoint(0.5f);
                    if (c == Vector3.zero) continue;
                    // Beehives stand alone, up to 12 of them.
                    Breakable.Spawn(c, Breakable.Style.Beehive);
                }
                for (int i = 0; i < 14; i++)       // rock and crate piles
                {
                    Vector3 c = FeaturePoint(0.5f);
                    if (c == Vector3.zero) continue;
                    // Lumen Vale piles are the only ones drawing 2 to 4 pieces, because the upper
                    // bound 5 is excluded.
                    int n = Random.Range(2, 5);
                    for (int j = 0; j < n; j++)
                    {
                        float a = j * 2.1f + Random.value;
                        Breakable.Spawn(c + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (j == 0 ? 0 : 1.05f), Random.value < 0.4f ? Breakable.Style.Rock : Breakable.Style.DryCrate);
                    }
                }
            }
        }

        // Minimap texture resolution: larger worlds get a finer map.
        public static int MapRes => World.Half > 120f ? 320 : 256;

        // Half-width of the area the minimap covers.
        public static float MapExtent => World.Half + 8f;

        // World position to normalized minimap coordinates.
        public static Vector2 WorldToMap(Vector3 p)
        {
            // WorldToMap maps x and z linearly from [-ext, ext] to [0, 1]. With World.Half at 100,
            // ext is 108, so x = 0 gives 0.5 and x = 54 gives 162 / 216 = 0.75.
            float ext = MapExtent;
            // Results are not clamped, so points beyond the extent fall outside 0 to 1. World z
            // becomes the second coordinate, and height is ignored.
            return new Vector2((p.x + ext) / (2f * ext), (p.z + ext) / (2f * ext));
        }
    }
}
