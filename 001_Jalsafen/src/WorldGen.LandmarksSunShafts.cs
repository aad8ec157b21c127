/*
 * Builds four showpiece landmarks, places sunlight shafts in forest clearings, animates those
 * shafts and sizes hourglass sand. Each landmark builder makes a root under DynRoot and bakes a
 * multi-submesh mesh whose submesh order matches its material array. It then adds World circles,
 * an Occlusion entry and a point light, and appends one entry each to spectacles, mapMarks and
 * pois. Sun shafts need an order: CanopyShaftSpots fills shaftSpots, BuildSunShafts turns the
 * spots into meshes and creates shaftMat and poolMat, and AnimateSunShafts does nothing until
 * shaftMat exists.
 */
using UnityEngine; 

namespace Jalsafen {
public static partial class WorldGen {

    // === NEVEZETESSÉGEK ===
    static void BuildLeviathanBones(Vector3 c) {
        // Each landmark builder overwrites the shared Landmark field, so only the position of the
        // last one built stays there.
        Landmark = c;
        Transform g = new GameObject("LeviathanBones").transform; g.SetParent(DynRoot, false);
        g.position = c; g.rotation = Quaternion.Euler(0, -35, 0);
        Material ivory = Art.Mat("rock", Art.Hex("f0e8d8")), iron = Art.Mat("wood", Art.Hex("6a4a30")), rope = Art.Mat("leather", Art.Hex("e8e0d0"));
        // Submesh 0 takes ivory, 1 takes iron and 2 takes rope, matching the material array passed
        // at the end.
        MeshBuilder mb = new MeshBuilder().Tex(32); mb.Sub(0);
        for (int i = 0; i < 14; i++) { // gerinc
            // The 14 vertebrae span x from -13 to 13 in equal steps, and y follows a half sine
            // that peaks at 6.4 in the middle.
            float f = i / 13f, x = -13f + f * 26f;
            float y = Mathf.Sin(f * Mathf.PI) * 6f + 0.4f; // ívben emelkedő gerinc
            // Each vertebra gets its own seed (9400 to 9413), so their shapes differ.
            mb.Blob(new Vector3(x, y, 0), new Vector3(0.9f, 0.8f, 0.8f), 9400 + i, 0.08f);
            // Ribs go only on the even inner vertebrae 2 to 12, which is 6 vertebrae times 2 sides
            // times 4 segments, or 48 boxes. Each segment drops lower and reaches farther out on
            // its side.
            if (i % 2 == 0 && i > 0 && i < 13) for (int s = -1; s <= 1; s += 2) for (int j = 0; j < 4; j++) {
                float th = j / 4f * Mathf.PI * 0.55f;
                mb.xf = Matrix4x4.TRS(new Vector3(x, y - Mathf.Sin(th) * 4f, s * (Mathf.Cos(th) * 1.2f + j * 0.9f)), Quaternion.Euler(s * (30 + j * 20), 0, 0), Vector3.one);
                mb.Box(Vector3.zero, new Vector3(0.35f, 0.35f, 1.6f));
            }
            // The transform is reset after every vertebra so the next Blob is not placed in the
            // last rib's frame.
            mb.xf = Matrix4x4.identity;
        }
        mb.Blob(new Vector3(-15f, 1.6f, 0), new Vector3(3f, 2f, 2.2f), 9420, 0.1f);
        mb.Blob(new Vector3(-18f, 0.8f, 0), new Vector3(2.2f, 0.9f, 1.4f), 9421, 0.1f); // súlyos koponya
        // The ship parts share one tilted frame that leans 18 degrees around Z.
        mb.Sub(1);
        mb.xf = Matrix4x4.TRS(new Vector3(3f, 1.2f, 0.5f), Quaternion.Euler(0, 0, -18f), Vector3.one);
        mb.Box(Vector3.zero, new Vector3(9f, 2.2f, 3.4f)); // oldalra dőlt fahajó
        mb.Box(new Vector3(-3.6f, 1.4f, 0), new Vector3(2.4f, 1.2f, 3f)); // orr
        mb.Prism(new Vector3(0.5f, 1.1f, 0), 0.22f, 0.18f, 8f, 6, 0, true); // árboc
        mb.xf = Matrix4x4.identity;
        // The sail uses a frame shifted 0.5 further along X than the hull's.
        mb.Sub(2);
        mb.xf = Matrix4x4.TRS(new Vector3(3.5f, 1.2f, 0.5f), Quaternion.Euler(0, 0, -18f), Vector3.one);
        mb.Box(new Vector3(1.6f, 6f, 0), new Vector3(0.05f, 3.4f, 2.8f)); // vitorla
        mb.xf = Matrix4x4.identity;
        Art.MeshObject("bones", mb.Build("leviathanBones"), new[] { ivory, iron, rope }, g);
        Transform pirate = HumanoidRig.Part(g, new Vector3(-15.5f, 5.6f, 0), new Vector3(0.7f, 0.9f, 0.7f),
            Art.Mat("white", Art.Hex("8ff3ff"), new Color(0.6f, 2.8f, 3f), 0.05f)).transform;
        // These circles repeat the spine's x formula for every other vertebra at ground height,
        // rotated into the landmark's -35 degree yaw.
        for (int i = 0; i < 14; i += 2) World.AddCircle(c + g.rotation * new Vector3(-13f + i / 13f * 26f, 0, 0), 1.2f);
        World.AddCircle(c + g.rotation * new Vector3(-15f, 0, 0), 2.6f);
        World.AddCircle(c + g.rotation * new Vector3(3f, 0, 0.5f), 3.2f);
        Occlusion.Register(g.gameObject, 9f, 8f);
        Light pl = new GameObject("lanternLight").AddComponent<Light>();
        pl.transform.SetParent(g, false); pl.transform.localPosition = new Vector3(-15.5f, 5f, 0);
        pl.type = LightType.Point; pl.color = Art.Hex("8ff3ff"); pl.range = 26f; pl.intensity = 2.4f; pl.shadows = LightShadows.None;
        // The glowing figure over the skull and the lantern light are handed to the spectacle,
        // with basePos keeping its starting local position.
        spectacles.Add(new Spectacle {
            t = pirate, kind = 10, basePos = pirate.localPosition, light = pl, center = c
        });
        // The map mark packs the world x and z with the values 3 and 7.
        mapMarks.Add(new Vector4(c.x, c.z, 3f, 7f)); pois.Add(c);
    }

    static void BuildSleepingGiant(Vector3 c) {
        Landmark = c;
        Transform g = new GameObject("SleepingGiant").transform; g.SetParent(DynRoot, false);
        g.position = c; g.rotation = Quaternion.Euler(0, 25, 0);
        Material stone = Art.Mat("rock", Art.Hex("9a9488")), gold = Art.Mat("g_steppe");
        MeshBuilder mb = new MeshBuilder().Tex(32);
        mb.Sub(0);
        // Submesh 0 (stone) holds the head, torso, legs and arm. Submesh 1 (the g_steppe material)
        // lays two flatter caps on the torso and head.
        mb.Blob(new Vector3(-7.5f, 2.2f, 0), new Vector3(3.2f, 3f, 3f), 9101, 0.12f); // fej
        mb.Blob(new Vector3(6f, 1.6f, 0.6f), new Vector3(4.5f, 2.4f, 3f), 9103, 0.12f); // törzs
        mb.Blob(new Vector3(12.5f, 1.1f, -1.2f), new Vector3(4.2f, 1.4f, 1.6f), 9104, 0.10f); // hosszú lábszár
        mb.Blob(new Vector3(12f, 1.1f, 1.8f), new Vector3(4f, 1.3f, 1.5f), 9105, 0.10f);
        mb.Blob(new Vector3(-1.5f, 1.2f, 4.2f), new Vector3(4.5f, 1.3f, 1.5f), 9106, 0.1f); // kar
        mb.Blob(new Vector3(-6.5f, 0.9f, 5.2f), new Vector3(1.8f, 1f, 1.6f), 9107, 0.10f);
        mb.Sub(1);
        mb.Blob(new Vector3(6f, 3.5f, 0.6f), new Vector3(3.6f, 0.9f, 2.4f), 9108, 0.15f);
        mb.Blob(new Vector3(-7.5f, 4.8f, 0), new Vector3(2.4f, 0.8f, 2.2f), 9109, 0.15f);
        Art.MeshObject("giant", mb.Build("sleepingGiant"), new[] { stone, gold }, g);
        // The chest is a separate child transform with its own mesh instead of part of the baked
        // body. This lets the spectacle take it as t and take the rune as its single orbit entry.
        Transform ch = new GameObject("chest").transform; ch.SetParent(g, false); ch.localPosition = new Vector3(-1.2f, 2.4f, 0);
        MeshBuilder cb = new MeshBuilder().Tex(32);
        cb.Blob(Vector3.zero, new Vector3(4.8f, 3.2f, 3.4f), 9102, 0.12f);
        Art.MeshObject("chestRock", cb.Build("giantChest"), stone, ch);
        Transform rune = HumanoidRig.Part(ch, new Vector3(0, 2.9f, 0), new Vector3(1.4f, 0.25f, 1.4f),
            Art.Mat("white", Art.Hex("ffc060"), new Color(3f, 1.6f, 0.30f), 0.05f)).transform;
        // The four circles lie along the body's length: head, chest, torso and legs, each rotated
        // by the 25 degree yaw.
        World.AddCircle(c + g.rotation * new Vector3(-7.5f, 0, 0), 3f); World.AddCircle(c + g.rotation * new Vector3(-1.2f, 0, 0), 4f);
        World.AddCircle(c + g.rotation * new Vector3(6f, 0, 0.6f), 3.8f); World.AddCircle(c + g.rotation * new Vector3(12f, 0, 0.3f), 3f);
        Occlusion.Register(g.gameObject, 7f, 9f);
        Light pl = new GameObject("runeLight").AddComponent<Light>();
        // The rune light is parented to the chest rather than to the root, so it goes with the
        // chest transform.
        pl.transform.SetParent(ch, false); pl.transform.localPosition = Vector3.up * 4f; pl.type = LightType.Point;
        pl.color = Art.Hex("ffb04a"); pl.range = 26f; pl.intensity = 2.4f; pl.shadows = LightShadows.None;
        spectacles.Add(new Spectacle { t = ch, kind = 9, basePos = ch.localPosition, light = pl, center = c, orbit = new[] { rune } });
        mapMarks.Add(new Vector4(c.x, c.z, 3f, 7f)); pois.Add(c);
    }

    // Soulreaper-torony: sötét obszidián-obeliszk, tetején fénygömb, körülötte lebegő sírkövek.
    static void BuildSoulSpire(Vector3 c) {
        Landmark = c;
        Transform g = new GameObject("SoulSpire").transform; g.SetParent(DynRoot, false); g.position = c;
        MeshBuilder mb = new MeshBuilder().Tex(32);
        mb.Sub(0);
        // The octagonal base is 1 unit tall. The four-sided shaft above it is rotated a quarter of
        // pi so its faces line up diagonally, and it tapers from 1.6 to 0.5 over 12 units, topping
        // out at 13.
        mb.Prism(Vector3.zero, 3.2f, 2.8f, 1f, 8, 0, true); // talapzat
        mb.Prism(new Vector3(0, 1f, 0), 1.6f, 0.5f, 12f, 4, Mathf.PI / 4f, true);
        mb.Sub(1);
        mb.Prism(new Vector3(0, 13f, 0), 0.9f, 0.9f, 0.30f, 8, 0, true); // arany csúcs, körben öt tüske
        // Five spikes sit 72 degrees apart on a 0.75 radius around the gold cap.
        for (int i = 0; i < 5; i++) {
            float th = i * 72 * Mathf.Deg2Rad;
            mb.Prism(new Vector3(Mathf.Cos(th) * 0.75f, 13.3f, Mathf.Sin(th) * 0.75f), 0.16f, 0.02f, 1.1f, 4);
        }
        Art.MeshObject("spire", mb.Build("soulSpire"), new[] { Art.Mat("obsidian", Art.Hex("2a3038")), Art.Mat("metal", Art.Hex("e8c860"), new Color(0.4f, 0.30f, 0.05f)) }, g);
        // The orb floats above the spikes at 14.6 and is the spectacle's moving transform.
        Transform orb = LightOrb(g, new Vector3(0, 14.6f, 0), new Vector3(0.8f, 1.3f, 0.8f), SoulreaperKit.Teal, Art.Hex("bffff8"), new Color(0.6f, 3f, 2.8f), 1265);
        Transform[] tombs = new Transform[10];
        Material stoneTomb = Art.Mat("rock", Art.Hex("d8d4c8"));
        // Each of the ten tombs gets its own mesh and object, so it can be moved on its own as an
        // orbit entry. All of them share one stone material.
        for (int i = 0; i < tombs.Length; i++) {
            MeshBuilder ms = new MeshBuilder().Tex(32);
            ms.Box(new Vector3(0, 0.7f, 0), new Vector3(0.9f, 1.4f, 0.25f));
            ms.Prism(new Vector3(0, 1.4f, 0), 0.45f, 0.45f, 0.25f, 6);
            tombs[i] = Art.MeshObject("tomb" + i, ms.Build("floatTomb" + i), stoneTomb, g).transform;
        }
        World.AddCircle(c, 3.2f);
        // The spire registers with a size of 15 by 4, much taller than it is wide, unlike the
        // other landmarks.
        Occlusion.Register(g.gameObject, 15f, 4f);
        Light pl = new GameObject("spireLight").AddComponent<Light>();
        pl.transform.SetParent(g, false); pl.transform.localPosition = Vector3.up * 13f;
        pl.type = LightType.Point; pl.color = Art.Hex("5ff0e0"); pl.range = 32f; pl.intensity = 2.8f; pl.shadows = LightShadows.None;
        AmbientEmitter em = g.gameObject.AddComponent<AmbientEmitter>();
        // The emitter settings (kind 2, radius 10, rate 10) are the same kind of emitter the sun
        // shafts use, with a teal color.
        em.kind = 2; em.radius = 10f; em.rate = 10f; em.color = Art.Hex("8ffff0");
        spectacles.Add(new Spectacle { t = orb, kind = 8, basePos = orb.localPosition, light = pl, center = c, orbit = tombs });
        mapMarks.Add(new Vector4(c.x, c.z, 3f, 7f)); pois.Add(c);
    }

    // Virágzó fa: vastag törzs, kilenc rózsaszín korona,
    // körülötte nyolc lebegő, világító lélek
    static void BuildBlossomTree(Vector3 c) {
        Landmark = c;
        Transform g = new GameObject("BlossomTree").transform; g.SetParent(DynRoot, false); g.position = c;
        Material barkRose = Art.Mat("bark", Art.Hex("5a3a3a"));
        MeshBuilder trunk = new MeshBuilder().Tex(32);
        trunk.Prism(Vector3.zero, 2.4f, 1.3f, 9f, 9, 0, true);
        // öt ág a lombok alá
        for (int i = 0; i < 5; i++) { float a5 = i * 72 * Mathf.Deg2Rad;
            trunk.xf = Matrix4x4.TRS(new Vector3(Mathf.Cos(a5) * 0.9f, 7.5f, Mathf.Sin(a5) * 0.9f), Quaternion.Euler(Mathf.Sin(a5) * 40f, 0, -Mathf.Cos(a5) * 40f), Vector3.one);
            trunk.Prism(Vector3.zero, 0.7f, 0.30f, 5f, 6);
        }
        trunk.xf = Matrix4x4.identity;
        // hat gyökér sugárirányban
        for (int k = 0; k < 6; k++) {
            float a = k * 60 * Mathf.Deg2Rad;
            // Six roots are spaced 60 degrees apart on a radius of 2. Each is yawed to its angle
            // and tipped 50 degrees so it splays out from the base.
            trunk.xf = Matrix4x4.TRS(new Vector3(Mathf.Cos(a) * 2f, 0, Mathf.Sin(a) * 2f), Quaternion.Euler(0, -k * 60f, 50), Vector3.one);
            trunk.Prism(Vector3.zero, 0.5f, 0.2f, 2.6f, 5);
        }
        Art.MeshObject("trunk", trunk.Build("blossomTrunk"), barkRose, g);
        Transform crowns = new GameObject("crown").transform; crowns.SetParent(g, false); crowns.localPosition = new Vector3(0, 12f, 0);
        Color[] blossom = { Art.Hex("ffa8cc"), Art.Hex("ffc0dc"), Art.Hex("ff8ab8"), Art.Hex("ffd8e8") }; // rózsaszínek, nem barackok vagy orgonák
        for (int i = 0; i < 9; i++) {
            // Crown 0 has dist 0 and a fixed 1.3 scale, so it sits centered and largest. The other
            // eight get random radii and scales, so the canopy differs on each run.
            float a = i / 9f * Mathf.PI * 2f; float dist = i == 0 ? 0f : Random.Range(3.5f, 6.5f); // az első középen ül, a többi nyolc sugarasan körülötte
            MeshBuilder cb = new MeshBuilder();
            cb.Blob(Vector3.zero, new Vector3(4.2f, 2.6f, 4.2f) * (i == 0 ? 1.3f : Random.Range(0.75f, 1f)), 8800 + i, 0.15f);
            // The four blossom colors repeat by i % 4. Each material lightens its color 30 percent
            // toward white and uses 15 percent of it as the second color.
            Art.MeshObject("blossom" + i, cb.Build("blossomCrown" + i), Art.Mat("blossom", Color.Lerp(Color.white, blossom[i % blossom.Length], 0.30f), blossom[i % blossom.Length] * 0.15f),
                crowns, new Vector3(Mathf.Cos(a) * dist, Random.Range(-1f, 1.5f), Mathf.Sin(a) * dist));
        }
        Transform[] spirits = new Transform[8];
        Material spiritMat = Art.Mat("white", Art.Hex("ffd8a0"), new Color(2.6f, 1.6f, 0.6f));
        for (int i = 0; i < spirits.Length; i++) {
            // The eight spirits sit every 45 degrees on a radius-6 ring at height 8.5, which is
            // below the crown group at 12.
            float a = i / (float)spirits.Length * Mathf.PI * 2f;
            spirits[i] = HumanoidRig.Part(g, new Vector3(Mathf.Cos(a) * 6f, 8.5f, Mathf.Sin(a) * 6f), new Vector3(0.6f, 0.8f, 0.6f), spiritMat).transform;
        }
        // Occlusion uses ArenaR here rather than a fixed number like the other landmarks.
        World.AddCircle(c, 2.6f); Occlusion.Register(g.gameObject, ArenaR, 6f);
        Light pl = new GameObject("treeLight").AddComponent<Light>();
        pl.transform.SetParent(g, false); pl.transform.localPosition = Vector3.up * 9f; pl.type = LightType.Point;
        pl.color = Art.Hex("ffc0d8"); pl.range = 30f; pl.intensity = 2.6f; pl.shadows = LightShadows.None;
        AmbientEmitter em = g.gameObject.AddComponent<AmbientEmitter>();
        em.kind = 2; em.radius = 12f; em.rate = 12f; em.color = Art.Hex("ffb0d0");
        spectacles.Add(new Spectacle { t = crowns, kind = 7, basePos = crowns.localPosition, light = pl, center = c, orbit = spirits });
        mapMarks.Add(new Vector4(c.x, c.z, 3f, 7f)); pois.Add(c);
    }

    // === NAPSUGARAK ===
    static void CanopyShaftSpots(float ext) {
        shaftPick.Clear();
        for (float x = -ext; x <= ext; x += 4.2f)
            for (float z = -ext; z <= ext; z += 4.2f) {
                Vector3 p = new Vector3(x, 0, z);
                if (TreeHash(p, 9) >= 0.1f) continue; // csak az erdő belsejében
                // Hashes 10 and 11 shift each grid point by up to 1.5 on X and Z, which breaks up
                // the grid look.
                Vector3 q = p + new Vector3((TreeHash(p, 10) - 0.5f) * 3f, 0, (TreeHash(p, 11) - 0.5f) * 3f);
                // Low-frequency noise above 0.70 keeps only patches, so spots form clusters rather
                // than covering every forest cell.
                if (Art.ValueNoise(q.x * 0.028f, q.z * 0.028f, 77, 999) <= 0.70f) continue;
                // The walkability test runs only when a mask exists. Without a mask this filter
                // lets every point through.
                if (World.HasMask && !World.Walkable(q)) continue;
                if (!FreeForScatter(q, 0.5f) || World.Blocked(q, 1.6f)) continue;
                shaftPick.Add(q);
            }
        // egyenletes ritkítás: a jelöltek közül legfeljebb 40, a teljes listán elosztva
        float step = Mathf.Max(1f, shaftPick.Count / 40f);
        for (float i = 0; i < shaftPick.Count && shaftSpots.Count < 40; i += step) shaftSpots.Add(shaftPick[(int)i]);
        shaftPick.Clear();
    }

    static void BuildSunShafts() {
        if (shaftSpots.Count == 0) return;
        // a fagyos és a viharos térképen nincs napsugár
        if (World.Map == MapId.Frostfang || World.Map == MapId.StormspireHeights) return;
        shaftCol = World.Map == MapId.GloomrootHollow ? new Color(0.75f, 1f, 0.95f) :
                   World.Map == MapId.StormspireHeights ? new Color(0.85f, 0.90f, 1f) :
                   World.Map == MapId.Frostfang       ? new Color(0.95f, 0.97f, 1f) :
                   World.Map == MapId.ThornheartJungle ? new Color(0.92f, 1f, 0.68f) :
                   World.Map == MapId.SleepingGiants   ? new Color(1f, 0.82f, 0.52f) :
                                                        new Color(1f, 0.90f, 0.62f);
        // Both materials use shaftCol with their base alphas. AnimateSunShafts later scales these
        // alphas each frame.
        shaftMat = Art.NewGlowMat("lightshaft", new Color(shaftCol.r, shaftCol.g, shaftCol.b, ShaftAlpha));
        poolMat = Art.NewGlowMat("softdisc", new Color(shaftCol.r, shaftCol.g, shaftCol.b, PoolAlpha));
        var tilt = Quaternion.Euler(-22f, 35f, 0f); // ferdén beeső fény
        int made = 0;
        foreach (var p in shaftSpots) {
            // made goes up for every spot visited, including ones skipped as blocked. The cap and
            // the every-third-shaft emitter rule below therefore count list position, not shafts
            // actually built.
            if (made++ > 70) break;
            if (World.Blocked(p, 0.5f)) continue;
            Transform g = new GameObject("SunShaft").transform;
            g.SetParent(DynRoot, false);
            g.position = p;
            float wr = Random.Range(0.5f, 1.1f), h = Random.Range(7f, 10f);
            MeshBuilder beam = new MeshBuilder();
            // Each beam is two vertical planes crossed at 90 degrees. Each plane is written twice
            // with opposite winding and mirrored UVs, so it shows from both sides. Width is 2
            // times wr and height is h.
            for ( int s = 0; s < 2; s++) {
                Quaternion rr = Quaternion.Euler(0, s * 90, 0);
                Vector3 A = rr * new Vector3(-wr, 0, 0), B = rr * new Vector3(wr, 0, 0);
                beam.QuadUV(A, A + Vector3.up * h, B + Vector3.up * h, B, new Vector2(0,0), new Vector2(0,1), new Vector2(1,1), new Vector2(1,0));
                beam.QuadUV(B, B + Vector3.up * h, A + Vector3.up * h, A, new Vector2(1,0), new Vector2(1,1), new Vector2(0,1), new Vector2(0,0));
            }
            Transform b = Art.MeshObject("beam", beam.Build("sunShaft"), shaftMat, g, Vector3.zero, false).transform;
            // Only the beam gets the shared tilt. The pool disc stays flat on the ground under the
            // shaft's root.
            b.localRotation = tilt;
            // The ground disc has 1.8 times the beam's half width as its radius and sits 0.02 up,
            // which keeps it clear of the terrain surface.
            MeshBuilder pool = new MeshBuilder(); pool.DiscUV(wr * 1.8f, 14, 0.02f);
            Art.MeshObject("pool", pool.Build("sunPool"), poolMat, g, Vector3.up * 0.02f, false);
            // Because made is already incremented, the first emitter goes on the third spot
            // visited.
            if (made % 3 == 0) { // minden harmadik sugárban lebegő részecskék
                AmbientEmitter em = g.gameObject.AddComponent<AmbientEmitter>();
                em.kind = 2; em.radius = wr * 1.4f; em.rate = 2.5f; em.color = shaftCol;
            }
        }
    }
    static void AnimateSunShafts(float t) {
        // The shaftMat check covers both materials, since BuildSunShafts creates them together. If
        // no shafts were built, nothing here is touched.
        if (!shaftMat) return;
        // Without a DayNight instance the shafts stay fully lit. Otherwise brightness is 1 minus
        // Darkness.
        float lit = DayNight.I ? 1f - DayNight.I.Darkness : 1f; // éjjel elhalványul
        // On GloomrootHollow, brightness is remapped to between 0.6 and 1, so full darkness still
        // leaves the shafts at 60 percent.
        if (World.Map == MapId.GloomrootHollow) lit = 0.6f + lit * 0.4f;
        // flick swings between 0.7 and 1.0 with a period of about 9 seconds.
        float flick = 0.85f + 0.15f * Mathf.Sin(t * 0.7f);
        shaftMat.SetColor("_BaseColor", new Color(shaftCol.r, shaftCol.g, shaftCol.b, ShaftAlpha * lit * flick));
        poolMat.SetColor("_BaseColor", new Color(shaftCol.r, shaftCol.g, shaftCol.b, PoolAlpha * lit * flick));
    }
        // === HOMOKÓRA ===
    static void HourglassSand(Transform sand, float amount, bool upper, bool draining) {
        if (!sand) return;
        amount = Mathf.Clamp01(amount);
        // Taking the cube root makes volume scale with amount: amount 0.125 gives lin 0.5, so the
        // scale becomes 0.81 by 1.8 by 0.81.
        float lin = Mathf.Pow(amount, 1f / 3f); // köbgyök: a térfogatból lineáris méret
        float cy = upper ? 0.02f : -0.22f, dir = upper ? 1f : -1f;
        // When draining, the offset from the neck shrinks with lin. Upper sand at lin 0.5 sits at
        // 0.02 plus 1.8, which is 1.82. When not draining, it stays at the full 3.62.
        sand.localPosition = new Vector3(0, cy + dir * 3.6f * (draining ? lin : 1f), 0);
        // Upper sand is flipped 180 degrees around X, so it mirrors the lower body through the
        // neck.
        sand.localRotation = upper ? Quaternion.Euler(180, 0, 0) : Quaternion.identity;
        sand.localScale = new Vector3(1.62f * lin, 3.6f * lin, 1.62f * lin);
        // An empty bulb, with amount clamped to 0, hides the object. SetActive is only called when
        // the state actually changes.
        bool show = amount > 0f;
        if (sand.gameObject.activeSelf != show) sand.gameObject.SetActive(show);
    }
}
}
