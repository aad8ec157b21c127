/*
 * Builds the late-game regions and their centerpiece landmarks into shared world-generation state.
 * SetupHollow and SetupPetal follow one pattern: create a gate camp, replace the biome description
 * B, register five zones and some lakes, then lay roads from the gate to two fixed points. Each
 * Build* landmark method sets Landmark, creates a root under DynRoot at the given center, builds
 * meshes, adds blocking circles through World.AddCircle, adds a point light, and records a
 * Spectacle plus a map mark and a point of interest. Beam and LightOrb are helpers that check
 * FxArt.Ready and use simpler fallback materials when it is false. Since each landmark overwrites
 * Landmark, the one built last is what it holds.
 */
using UnityEngine;

namespace Jalsafen
{
    public static partial class WorldGen
    {
        // ---------------- Hollow: dead Kingdom Gate ----------------

        static void SetupHollow()
        {
            // The gate returned here is kept as the start point for LateRoads at the end of the
            // method.
            var gate = LateCamp("Candle Gate", "Hollowcrown Necropolis");
            // B is replaced as a whole object, so no setting from an earlier biome carries over.
            // Several minimap colors reuse the tints of ground materials: path and plaza match the
            // two cobble tints, shore matches the dirt, and ice matches the ice material.
            B = new Biome
            {
                ground = new[]
                {
                    Art.Mat("g_grave"), Art.Mat("g_grave", Art.Hex("d0dcd8")), Art.Mat("cobble", Art.Hex("b8b4ac")),
                    Art.Mat("cobble", Art.Hex("d8d4c8")), Art.Mat("dirt", Art.Hex("5a5450")),
                    Art.Mat("ice", Art.Hex("6ad8d0"), new Color(0.05f, 0.3f, 0.3f), 0.7f)
                },
                minimapBase = Art.Hex("566a5e"), minimapDark = Art.Hex("4a5a52"),
                minimapPath = Art.Hex("b8b4ac"), minimapPlaza = Art.Hex("d8d4c8"),
                minimapShore = Art.Hex("5a5450"), minimapIce = Art.Hex("6ad8d0"),
                minimapLake = Art.Hex("2a7a78"), minimapBorder = Art.Hex("1e2624"),
                treeBark = Art.Mat("bark", Art.Hex("3a3634")), treeLeaves = Art.Mat("leaves", Art.Hex("6a7a70")),
                pineLeaves = Art.Mat("pine", Art.Hex("4a5a54")), deadBark = Art.Mat("bark", Art.Hex("d0ccc0")),
                rock = Art.Mat("rock", Art.Hex("a8a49c")), cliff = Art.Mat("rock", Art.Hex("8a8680")),
                tuft = Art.Mat("foliage", Art.Hex("708478")),
                treeDensity = 0.04f, pineChance = 0.2f, deadChance = 0.6f, crystals = true,
                crystalColor = Art.Hex("5ff0e0"), dust = new Color(0.8f, 0.95f, 0.92f, 0.6f)
            };
            // The four outer zones sit at the same four centers in both setups. The fourth and
            // fifth arguments climb in pairs from zone to zone (80/82, 82/84, 84/86, 86/88) and
            // end at 90/90 for the zone at ArenaCenter.
            World.Zones.Add(new Zone("Weeping Fields", new Vector3(-48, 0, -34), 28, 80, 82, Art.Hex("bffff8")));
            World.Zones.Add(new Zone("Ossuary Rows", new Vector3(48, 0, -20), 26, 82, 84, Art.Hex("e8e0cc")));
            World.Zones.Add(new Zone("Lantern Crypts", new Vector3(-50, 0, 40), 26, 84, 86, Art.Hex("5ff0e0")));
            World.Zones.Add(new Zone("The King's Road", new Vector3(55, 0, 50), 26, 86, 88, Art.Hex("e8c860")));
            World.Zones.Add(new Zone("The Hollow Throne", ArenaCenter, 22, 90, 90, Art.Hex("8ffff0")));
            Lakes.Add(new Lake { center = new Vector3(-22, 0, 8), r = 6, kind = 0 });
            // Both road endpoints lie a few units from the Lantern Crypts and King's Road zone
            // centers.
            LateRoads(gate, new Vector3(-46, 0, 40), new Vector3(52, 0, 46));
        }

        // ---------------- Petalfall: the blossom belt (silk, very alive) ----------------

        static void SetupPetal()
        {
            var gate = LateCamp("Lantern Gate", "Petalfall Shrines");
            B = new Biome
            {
                ground = new[]
                {
                    Art.Mat("g_petal"), Art.Mat("g_petal", Art.Hex("d8e8d0")), Art.Mat("cobble", Art.Hex("b8b0b4")),
                    Art.Mat("cobble", Art.Hex("d8d0d4")), Art.Mat("dirt", Art.Hex("7a6a5a")),
                    Art.Mat("ice", Art.Hex("8ad0d8"), new Color(0.05f, 0.2f, 0.25f), 0.7f)
                },
                minimapBase = Art.Hex("4a8a52"), minimapDark = Art.Hex("3e7a48"),
                minimapPath = Art.Hex("b8b0b4"), minimapPlaza = Art.Hex("d8d0d4"),
                minimapShore = Art.Hex("7a6a5a"), minimapIce = Art.Hex("8ad0d8"),
                minimapLake = Art.Hex("3a8ab0"), minimapBorder = Art.Hex("1e3a24"),
                treeBark = Art.Mat("bark", Art.Hex("5a3a3a")), treeLeaves = Art.Mat("blossom"),
                pineLeaves = Art.Mat("blossom", Art.Hex("ffe8f0")), deadBark = Art.Mat("bark", Art.Hex("4a3030")),
                rock = Art.Mat("rock", Art.Hex("8a8a90")), cliff = Art.Mat("rock", Art.Hex("7a7a84")),
                tuft = Art.Mat("foliage", Art.Hex("6cbc6a")),
                treeDensity = 0.055f, pineChance = 0.3f, deadChance = 0f, crystals = false,
                crystalColor = Art.Hex("ffb0d0"), dust = new Color(1f, 0.75f, 0.85f, 0.7f)
            };
            // The numeric pattern matches SetupHollow, shifted down by ten (70/72 through 80/80).
            World.Zones.Add(new Zone("Blossom Terraces", new Vector3(-48, 0, -34), 28, 70, 72, Art.Hex("ffb0d0")));
            World.Zones.Add(new Zone("Koi Gardens", new Vector3(48, 0, -20), 26, 72, 74, Art.Hex("8ad0d8")));
            World.Zones.Add(new Zone("Thousand Gates", new Vector3(-50, 0, 40), 26, 74, 76, Art.Hex("ff4a5a")));
            World.Zones.Add(new Zone("Inkwash Hollow", new Vector3(55, 0, 50), 26, 76, 78, Art.Hex("6a6a8a")));
            World.Zones.Add(new Zone("The Last Petal", ArenaCenter, 22, 80, 80, Art.Hex("ffe0ec")));
            // The largest lake, radius 9, sits two units from the Koi Gardens zone center at (48,
            // -20).
            Lakes.Add(new Lake { center = new Vector3(46, 0, -22), r = 9, kind = 0 });
            Lakes.Add(new Lake { center = new Vector3(-24, 0, 6), r = 5, kind = 0 });
            Lakes.Add(new Lake { center = new Vector3(32, 0, 22), r = 5, kind = 0 });
            LateRoads(gate, new Vector3(-46, 0, 40), new Vector3(52, 0, 46));
        }

        // ---------------- Set pieces (gentle ambient spectacle) ----------------

        // light shaft beam: two crossed quads, so it reads from any angle
        static Transform Beam(Vector3 at, Color c, float width, float height, Transform parent)
        {
            // FxArt.Ready is read once, so the mesh shape and the material choice below always
            // come from the same branch.
            var bIt = FxArt.Ready;
            var b = new MeshBuilder();
            for (int i = 0; i < 2; i++)
            {
                // The two planes are yawed 45° and 135°, so they cross at right angles. Each spans
                // 2 × width across and rises height units from y = 0.
                var rq = Quaternion.Euler(0, 45 + i * 90, 0);
                Vector3 p0 = rq * new Vector3(-width, 0, 0), p1 = rq * new Vector3(width, 0, 0);
                // UVs run u 0→1 from p0 to p1 and v 0→1 from base to top.
                b.QuadUV(p0, p0 + Vector3.up * height, p1 + Vector3.up * height, p1,
                    new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0));
                // Without FxArt, each plane gets a second copy with reversed winding and mirrored
                // U, so it shows from both sides under the fallback glow material. The FxArt
                // branch builds only the single face.
                if (!bIt)
                    b.QuadUV(p1, p1 + Vector3.up * height, p0 + Vector3.up * height, p0,
                        new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1), new Vector2(0, 0));
            }
            Material mat;
            if (bIt)
            {
                mat = FxArt.Mat(FxArt.Beam, true, 3f, 0.3f, 1.1f);
                // Alpha is tripled and clamped to 1, while RGB above 1 passes through. The
                // callers' 0.2 becomes 0.6 and their 0.18 becomes 0.54.
                mat.SetColor("_BaseColor", new Color(c.r, c.g, c.b, Mathf.Clamp01(c.a * 3f)));
            }
            else mat = Art.GlowMat("beam", c);
            // All callers pass Vector3.zero, so the beam stands at the landmark root's origin.
            return Art.MeshObject("beam", b.Build("landmarkBeam"), mat, parent, at, false).transform;
        }

        // ---------------- Kingdom Median landmarks ----------------

        // Fallen star crater: a ring of ice rocks around a gold star with faceted crystal spines.
        static void BuildFallenStar(Vector3 c)
        {
            // This overwrites any earlier Landmark.
            Landmark = c;
            var t = new GameObject("FallenStar").transform;
            // The root is parented without keeping world pose, and the world position is set
            // afterwards.
            t.SetParent(DynRoot, false);
            t.position = c;
            var vein = Art.Mat("ice", Art.Hex("b0a0d8"), new Color(0.2f, 0.1f, 0.35f), 0.8f);
            // Twenty-two rocks at even steps of about 16.4°, each pushed out to a random radius
            // between 6.5 and 8.
            const int N = 22;
            for (int i = 0; i < N; i++)
            {
                float a = i / (float)N * Mathf.PI * 2f;
                var p = c + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * Random.Range(6.5f, 8f);
                // Rock meshes are cycled with i % rocks.Length, so the ring works with any
                // non-empty rocks array.
                Place(rocks[i % rocks.Length], new[] { vein }, p, Random.value * 360f,
                    Random.Range(1f, 1.8f), true);
                // Each rock adds its own small blocking circle, leaving gaps between rocks on the
                // ring.
                World.AddCircle(p, 0.8f);
            }
            var coreMb = new MeshBuilder();
            // The fixed seed keeps the core blob's shape the same between runs. Only the spine
            // angles below are random.
            coreMb.Blob(Vector3.zero, new Vector3(2.4f, 2.4f, 2.4f), 4242, 0.12f, false);
            for (int i = 0; i < 7; i++) // faceted crystal spines jutting out of the star
            {
                // Steps of 51° put the seven spines between 0° and 306°, spread round most of the
                // circle.
                float a = i * 51f;
                // xf is replaced for every spine, so each Prism call is rotated alone. Pitch and
                // roll are each up to ±60°.
                coreMb.xf = Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(Random.Range(-60f, 60f), a, Random.Range(-60f, 60f)), Vector3.one);
                coreMb.Prism(Vector3.zero, 0.5f, 0.02f, Random.Range(3.5f, 5f), 4, 0, true);
            }
            // The core sits 1.4 units above the crater floor. Its spectacle entry records that
            // local position.
            var core = Art.MeshObject("starCore", ImportedMesh("env_focal_starfall", coreMb.Build("fallenStar")), Art.Mat("white", Art.Hex("ffcf5a"), new Color(1.15f, 0.82f, 0.3f)), t, new Vector3(0, 1.4f, 0), false).transform;
            // A radius-3 circle blocks the core, well inside the rock ring at 6.5–8.
            World.AddCircle(c, 3f);
            // The beam is 60 tall and 0.7 wide. Its 0.2 alpha becomes 0.6 on the FxArt branch.
            Beam(Vector3.zero, new Color(1.3f, 1.1f, 0.6f, 0.2f), 0.7f, 60f, t);
            var star = new GameObject("starLight").AddComponent<Light>();
            star.transform.SetParent(t, false);
            star.transform.localPosition = new Vector3(0, 4f, 0);
            star.type = LightType.Point; star.color = Art.Hex("ffe8a0");
            star.range = 32f; star.intensity = 4f; star.shadows = LightShadows.None;
            var em = t.gameObject.AddComponent<AmbientEmitter>();
            em.kind = 2; em.radius = 10f; em.rate = 14f; em.color = Art.Hex("ffe08a");
            // The core transform and the light are given to the spectacle together, with the
            // core's resting local position as basePos.
            spectacles.Add(new Spectacle { t = core, kind = 0, basePos = core.localPosition, light = star, center = c });
            // The x and y components are the center's ground x and z. The same center also goes
            // into pois.
            mapMarks.Add(new Vector4(c.x, c.z, 3f, 7f)); pois.Add(c);
        }

        // Mother mushroom: a giant toadstool-in-a-tree whose cap glows with spores.
        static void BuildMotherShroom(Vector3 c)
        {
            Landmark = c;
            var t = new GameObject("MotherShroom").transform;
            t.SetParent(DynRoot, false);
            t.position = c;
            // the stem is the tree body: a fat faceted trunk with exposed roots at its base
            var stemMb = new MeshBuilder().Tex(32);
            // Trunk: nine sides, narrowing from radius 1.9 to 1.3 over 10 units of height.
            stemMb.Prism(Vector3.zero, 1.9f, 1.3f, 10f, 9, 0f, true);
            for (int i = 0; i < 6; i++)
            {
                // Six roots at 60° steps, each 1.6 out from the axis and tilted 40° about its
                // local z, with the yaw following its angle.
                float a = i * 60f * Mathf.Deg2Rad;
                stemMb.xf = Matrix4x4.TRS(new Vector3(Mathf.Cos(a) * 1.6f, 0, Mathf.Sin(a) * 1.6f),
                    Quaternion.Euler(0, -i * 60f, 40f), Vector3.one);
                stemMb.Prism(Vector3.zero, 0.35f, 0.15f, 2.4f, 5, 0f, true);
            }
            Art.MeshObject("stem", stemMb.Build("motherStem"), Art.Mat("plaster", Art.Hex("c8d8c8")), t,
                Vector3.zero, true);
            // cap: a wide flat dome glowing from within
            var capMb = new MeshBuilder();
            // The cap sits at 10.5, half a unit above the trunk top at 10, with an 8 × 2.6 × 8
            // blob.
            capMb.Blob(Vector3.zero, new Vector3(8f, 2.6f, 8f), 5151, 0.08f, true);
            var cap = Art.MeshObject("cap", ImportedMesh("env_focal_gloom_cap", capMb.Build("motherCap")),
                Art.Mat("cloth", Art.Hex("2aa890"), new Color(0.05f, 0.36f, 0.28f)), t,
                new Vector3(0, 10.5f, 0), true).transform;
            var spore = Art.Mat("white", Art.Hex("e0fff8"), new Color(1.6f, 2.6f, 2.4f));
            for (int i = 0; i < 18; i++) // spores along the underside
            {
                // Spore height falls as the radius grows: rr = 1 gives y = 1.42 and rr = 6.5 gives
                // y ≈ 0.43 in the cap's local space.
                float a = Random.value * Mathf.PI * 2;
                float rr = Random.Range(1f, 6.5f);
                var p = new Vector3(Mathf.Cos(a) * rr, 1.6f - rr * 0.18f, Mathf.Sin(a) * rr);
                // Spores are parented to the cap, so they follow its transform.
                HumanoidRig.Part(cap, p, Vector3.one * Random.Range(0.3f, 0.6f), spore, false);
            }
            // The radius-2.2 circle covers the trunk's 1.9 base radius. It is added before the
            // toadstool loop, so Blocked sees it.
            World.AddCircle(c, 2.2f);
            // cluster of small toadstools around it
            for (int i = 0; i < 14; i++)
            {
                float a = Random.value * Mathf.PI * 2;
                var p = c + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * Random.Range(5f, 14f);
                // Spots that are already blocked are skipped without a retry, so fewer than 14
                // toadstools may appear.
                if (World.Blocked(p, 1f)) continue;
                Place(mushroomMesh, new[] { Art.Mat("plaster", Art.Hex("c8d8c8")), Art.Mat("cloth", Art.Hex("2aa890"), new Color(0.15f, 1.1f, 0.9f)) },
                    p, Random.value * 360f, Random.Range(3f, 6f), false);
            }
            var glow = new GameObject("capLight").AddComponent<Light>();
            glow.transform.SetParent(t, false);
            glow.transform.localPosition = new Vector3(0, 8f, 0);
            glow.type = LightType.Point; glow.color = Art.Hex("6affe0");
            glow.range = 34f; glow.intensity = 3.4f; glow.shadows = LightShadows.None;
            var em = t.gameObject.AddComponent<AmbientEmitter>();
            em.kind = 2; em.radius = 12f; em.rate = 16f; em.color = Art.Hex("b0fff0");
            spectacles.Add(new Spectacle { t = cap, kind = 1, basePos = cap.localPosition, light = glow, center = c });
            // Registered on the root, so the stem, cap and spores are all covered.
            Occlusion.Register(t.gameObject, 14f, 8.5f, -1f); // the whole stem, opaque
            mapMarks.Add(new Vector4(c.x, c.z, 3f, 7f)); pois.Add(c);
        }

        // Lightning-rod spire: a stone finger around a steel rod over open stone.
        static void BuildLightningSpire(Vector3 c)
        {
            Landmark = c;
            var t = new GameObject("LightningSpire").transform;
            t.SetParent(DynRoot, false);
            t.position = c;
            // body: base prism plus a taper rising on top of it
            var mb = new MeshBuilder().Tex(32);
            // The base is 7 tall and tapers from 3.2 to 1.2. The upper taper starts at y = 7 with
            // that same 1.2 radius and rises 10 more to a tip at 17.
            mb.Prism(Vector3.zero, 3.2f, 1.2f, 7f, 7, 0f, true);
            mb.Prism(new Vector3(0, 7f, 0), 1.2f, 0.4f, 10f, 6, 0f, true);
            for (int i = 0; i < 5; i++) // rubble skirt
            {
                // Five rubble prisms at 72° steps, 3.4 from center, each a random height from 2.5
                // to 4.5.
                float a = i * 72f * Mathf.Deg2Rad;
                mb.Prism(new Vector3(Mathf.Cos(a) * 3.4f, 0, Mathf.Sin(a) * 3.4f), 0.9f, 0.1f,
                    Random.Range(2.5f, 4.5f), 5, 0f, true);
            }
            var spire = Art.MeshObject("spire", ImportedMesh("env_focal_storm_spire", mb.Build("stormSpire")), Art.Mat("rock", Art.Hex("5a6474")), t, Vector3.zero, true);
            Occlusion.Register(spire, 17.5f, 3.5f, -1f); // whole pillar, opaque
            var rodMesh = new MeshBuilder();
            rodMesh.Prism(Vector3.zero, 0.18f, 0.04f, 5f, 4, 0f, true);
            // The rod starts at y = 17, the taper's tip, and rises 5 more.
            Art.MeshObject("rod", rodMesh.Build("stormRod"), Art.Metal("steel", Art.Hex("b5cae3"), new Color(0.3f, 0.5f, 0.9f)), t, new Vector3(0, 17f, 0), false);
            // Both rings share this one material.
            var ring = Art.NewFadeMat("white", new Color(1.2f, 2f, 3f, 0.6f), true);
            // The rings hang at 15 and 18.5, below and above the rod's base at 17.
            var r1 = Art.MeshObject("ring1", AuraFx.RingMesh(14, 2.2f, 0.08f), ring, t, new Vector3(0, 15f, 0), false).transform;
            var r2 = Art.MeshObject("ring2", AuraFx.RingMesh(10, 1.4f, 0.06f), ring, t, new Vector3(0, 18.5f, 0), false).transform;
            World.AddCircle(c, 3.4f);
            var glow = new GameObject("rodLight").AddComponent<Light>();
            glow.transform.SetParent(t, false);
            glow.transform.localPosition = new Vector3(0, 16f, 0);
            glow.type = LightType.Point; glow.color = Art.Hex("8fd8ff");
            glow.range = 30f; glow.intensity = 1.5f; glow.shadows = LightShadows.None;
            // ring1 is the spectacle's main transform and ring2 goes in as its only orbit entry.
            // Timer starts at 1.
            spectacles.Add(new Spectacle { t = r1, kind = 2, basePos = r1.localPosition, light = glow, center = c,
                orbit = new[] { r2 }, timer = 1f });
            // This landmark adds no AmbientEmitter.
            mapMarks.Add(new Vector4(c.x, c.z, 3.4f, 6f)); pois.Add(c);
        }

        // Rift shard: a violet edge-piece of another world: faceted and cleaved, with calm clefts seeping light.
        static void BuildRiftShard(Vector3 c)
        {
            Landmark = c;
            var t = new GameObject("RiftShard").transform;
            t.SetParent(DynRoot, false);
            t.position = c;
            var mb = new MeshBuilder();
            // A tall main blob, 7 high against 2.2 wide, with a fixed seed.
            mb.Blob(Vector3.zero, new Vector3(2.2f, 7f, 2.2f), 6161, 0.06f, false);
            // The second, smaller blob is shifted to (1.2, -1, 0.4) and rolled -20° so it juts
            // from the side.
            mb.xf = Matrix4x4.TRS(new Vector3(1.2f, -1f, 0.4f), Quaternion.Euler(0, 0, -20f), Vector3.one);
            mb.Blob(Vector3.zero, new Vector3(0.8f, 3f, 0.8f), 6162, 0.06f, false);
            var shard = Art.MeshObject("shard", ImportedMesh("env_focal_rift_shard", mb.Build("riftShard")), Art.Mat("ice", Art.Hex("e0a0ff"), new Color(1.6f, 0.5f, 2.2f), 0.9f), t, new Vector3(0, 8f, 0), false).transform;
            // occluder: the shard hangs under its own parent, registered for occlusion
            var carap = new GameObject("ShardOccluder").transform;
            carap.SetParent(t, false);
            shard.SetParent(carap, true);
            Occlusion.Register(carap.gameObject, 15f, 2.8f, -1f);
            var crack = new MeshBuilder();
            // A disc of radius 4.5 drawn just 0.03 above the ground.
            crack.DiscUV(4.5f, 20, 0.02f);
            Art.MeshObject("crack", crack.Build("riftCrack"), Art.GlowMat("softdisc", new Color(1.4f, 0.3f, 1.8f, 0.7f)), t, Vector3.up * 0.03f, false);
            // The beam's 0.18 alpha becomes 0.54 on the FxArt branch.
            Beam(Vector3.zero, new Color(1.1f, 0.6f, 1.3f, 0.18f), 0.6f, 60f, t);
            var chips = new Transform[7];
            var chipMat = Art.Mat("obsidian", Art.Hex("4a3a6a"), new Color(0.2f, 0.05f, 0.3f));
            // All seven chips are placed at the same point, 5 units above center, with random yaw
            // and scale.
            for (int i = 0; i < chips.Length; i++)
                chips[i] = Place(rocks[i % rocks.Length], new[] { chipMat }, c + Vector3.up * 5f,
                    Random.value * 360f, Random.Range(0.8f, 1.6f), false).transform;
            // Reparenting keeps world pose, so each chip starts at local (0, 5, 0) under the root.
            // The array goes to the spectacle as its orbit list.
            foreach (var ct in chips) ct.SetParent(t, true);
            World.AddCircle(c, 3.5f);
            var glow = new GameObject("shardLight").AddComponent<Light>();
            glow.transform.SetParent(t, false);
            glow.transform.localPosition = new Vector3(0, 7f, 0);
            glow.type = LightType.Point; glow.color = Art.Hex("ff6aff");
            glow.range = 32f; glow.intensity = 3.6f; glow.shadows = LightShadows.None;
            var em = t.gameObject.AddComponent<AmbientEmitter>();
            em.kind = 2; em.radius = 10f; em.rate = 16f; em.color = Art.Hex("ff8aff");
            spectacles.Add(new Spectacle { t = shard, kind = 3, basePos = shard.localPosition, light = glow, center = c, orbit = chips });
            mapMarks.Add(new Vector4(c.x, c.z, 3.5f, 7f)); pois.Add(c);
        }

        // A light orb: glow halo, translucent body and bright core, all sharing one cached mesh.
        static Transform LightOrb(Transform parent, Vector3 at, Vector3 size, Color body, Color fallbackTint, Color fallbackEmission, int seed)
        {
            // Returns this empty holder. The caller keeps it for animation, and the orb meshes are
            // its children.
            var lamp = new GameObject("lightOrb").transform;
            lamp.SetParent(parent, false);
            lamp.localPosition = at;
            // Meshes are cached per (size, seed). A cached mesh that has since been destroyed
            // reads as null and is rebuilt.
            if (!lightOrbMeshes.TryGetValue((size, seed), out var orbMesh) || orbMesh == null)
            {
                var mb = new MeshBuilder();
                mb.Blob(Vector3.zero, size, seed, 0.05f, false);
                orbMesh = mb.Build("lightOrb");
                lightOrbMeshes[(size, seed)] = orbMesh;
            }
            if (!FxArt.Ready)
            {
                // The fallback path makes one body with an ordinary emissive material and returns
                // early, without halo or core.
                Art.MeshObject("body", orbMesh, Art.Mat("white", fallbackTint, fallbackEmission), lamp, Vector3.zero, false);
                return lamp;
            }
            // Materials are cached per body color. The !mats[0] test rebuilds the set if the first
            // material was destroyed.
            if (!lightOrbMats.TryGetValue(body, out var mats) || !mats[0])
            {
                // Three shells: halo, body, and a core whose color is 75% of the way to white.
                mats = new[] { FxArt.Shell(body, 0.15f, 1.6f, 1.4f, 0.4f), FxArt.Shell(body, 0.7f, 1.25f, 1.9f, 0.9f), FxArt.Shell(Color.Lerp(body, Color.white, 0.75f), 0.95f, 1.0f, 2.1f, 1f) };
                lightOrbMats[body] = mats;
            }
            // halo is the shell a little bigger
            var halo = Art.MeshObject("halo", orbMesh, mats[0], lamp, Vector3.zero, false).transform;
            // The halo draws at 1.45×, the body at 1×, and the core at 0.5×, all from the one
            // mesh.
            halo.localScale = Vector3.one * 1.45f;
            Art.MeshObject("body", orbMesh, mats[1], lamp, Vector3.zero, false);
            var core = Art.MeshObject("core", orbMesh, mats[2], lamp, Vector3.zero, false).transform;
            core.localScale = Vector3.one * 0.5f;
            return lamp;
        }

        // the Sun Astrolabe: three brass rings around a glowing sun on a stone pedestal
        static void BuildSunAstrolabe(Vector3 c)
        {
            Landmark = c;
            var t = new GameObject("SunAstrolabe").transform;
            t.SetParent(DynRoot, false);
            t.position = c;
            var stone = Art.Mat("plaster", Art.Hex("ece4d4"));
            var brass = Art.Mat("metal", Art.Hex("e8b84a"), new Color(0.5f, 0.35f, 0.08f));
            var stepMb = new MeshBuilder().Tex(32);
            // A stepped pedestal: a base from 0 to 0.8, a second step to 1.4, then a slim column
            // to 7.9, below the sun at 10.
            stepMb.Prism(Vector3.zero, 4.2f, 3.6f, 0.8f, 8, 0f, true);
            stepMb.Prism(new Vector3(0, 0.8f, 0), 3.2f, 2.8f, 0.6f, 8, 0f, true);
            stepMb.Prism(new Vector3(0, 1.4f, 0), 0.7f, 0.45f, 6.5f, 8, 0f, true);
            Art.MeshObject("pedestal", stepMb.Build("astroPedestal"), stone, t, Vector3.zero, true);
            // the sun: a glowing orb above the pedestal
            var sun = LightOrb(t, new Vector3(0, 10f, 0), new Vector3(1.8f, 1.8f, 1.8f), Art.Hex("ffc850"), Art.Hex("fff0b0"), new Color(3.2f, 2.5f, 1.0f), 9191);
            var rings = new Transform[3];
            // Ring radii are one unit apart.
            float[] rr = { 3.6f, 4.6f, 5.6f };
            for (int i = 0; i < 3; i++)
            {
                // Each pivot sits at the sun's height. The ring under it carries its own tilt.
                var pivot = new GameObject("ringPivot" + i).transform;
                pivot.SetParent(t, false);
                pivot.localPosition = new Vector3(0, 10f, 0);
                var ring = Art.MeshObject("ring" + i, AuraFx.RingMesh(32, rr[i], 0.22f), brass, pivot, Vector3.zero, false).transform;
                // Tilts are 90°, 60° and 20°, with yaw 0°, 45° and 90° by index.
                ring.localRotation = Quaternion.Euler(i == 0 ? 90 : i == 1 ? 60 : 20, i * 45f, 0);
                // raised beads at the cardinal points
                for (int b = 0; b < 4; b++)
                {
                    // Beads at 0°, 90°, 180° and 270° on the ring's radius, placed in the ring's
                    // local space so they follow its tilt.
                    float a = b * Mathf.PI / 2;
                    HumanoidRig.Part(ring, new Vector3(Mathf.Cos(a) * rr[i], 0, Mathf.Sin(a) * rr[i]), Vector3.one * 0.42f, Art.Mat("white", Art.Hex("fff4c0"), new Color(1.6f, 1.3f, 0.5f)), false);
                }
                // The pivot, not the tilted ring, goes into the array. Anything the spectacle
                // applies to it acts on top of the ring's fixed tilt.
                rings[i] = pivot;
            }
            // eight stone columns around the plaza
            for (int i = 0; i < 8; i++)
            {
                // Eight columns every 45° at radius 8.5, outside the pedestal circle.
                float a = i / 8f * Mathf.PI * 2, rr2 = 8.5f;
                var col = c + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * rr2;
                var mb = new MeshBuilder().Tex(32);
                mb.Prism(Vector3.zero, 0.55f, 0.5f, 4.2f, 8, 0f, true);
                mb.Box(new Vector3(0, 4.35f, 0), new Vector3(1.4f, 0.3f, 1.4f));
                Build(mb, new[] { stone }, col, 0f, "astroColumn", true);
                // Column radius is 0.55, so the 0.7 circle leaves a small margin.
                World.AddCircle(col, 0.7f);
            }
            // The 4.4 circle covers the base step's radius of 4.2.
            World.AddCircle(c, 4.4f);
            Beam(Vector3.zero, new Color(1.3f, 1.05f, 0.5f, 0.18f), 0.8f, 60f, t);
            var lamp = new GameObject("sunLight").AddComponent<Light>();
            lamp.transform.SetParent(t, false);
            lamp.transform.localPosition = new Vector3(0, 10f, 0);
            lamp.type = LightType.Point; lamp.color = Art.Hex("ffe8a0");
            lamp.range = 34f; lamp.intensity = 3.8f; lamp.shadows = LightShadows.None;
            var em = t.gameObject.AddComponent<AmbientEmitter>();
            em.kind = 2; em.radius = 11f; em.rate = 14f; em.color = Art.Hex("ffe08a");
            // The spectacle gets the orb holder from LightOrb and the three ring pivots as orbit.
            spectacles.Add(new Spectacle { t = sun, kind = 6, basePos = sun.localPosition, light = lamp, center = c, orbit = rings });
            mapMarks.Add(new Vector4(c.x, c.z, 4.4f, 7f)); pois.Add(c);
        }
    }
}
