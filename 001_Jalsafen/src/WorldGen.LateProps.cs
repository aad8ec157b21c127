/*
 * Adds each map's last layer of decoration: a switch on the current map picks a block of loops
 * that scatter props over free ground. Each loop asks RandomFree for a spot and drops that attempt
 * when the returned x is past 9000. It then builds a mesh with MeshBuilder and Build, or places a
 * stock mesh, and records what the prop means for the world: blocking circles through
 * World.AddCircle, sight blockers through Occlusion.Register, lights, map marks and drifting
 * spectacles. Every size, tilt and yaw comes from Unity's shared Random state, so adding, removing
 * or reordering one draw shifts every prop placed after it.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Jalsafen
{
    public static partial class WorldGen
    {
        /// <summary>
        /// Builds and registers the late props for World.Map only. A map with no case here gets
        /// nothing, and four maps hand off to their own scatter methods. Loop bounds are attempt
        /// counts, not placement counts: any attempt whose RandomFree result is the far-off
        /// sentinel is skipped, so fewer props can appear.
        /// </summary>
        static void ScatterLateProps()
        {
            switch (World.Map)
            {
                case MapId.StarfallWastes:
                {
                    // Violet crystal clusters + scorch pits.
                    Material vio = Art.Mat("ice", Art.Hex("d8c8ff"), new Color(0.5f, 0.35f, 0.9f), 0.8f);
                    // 110 attempts; i % crystalMeshes.Length walks the crystal meshes in turn, so
                    // each mesh is used about equally however many attempts succeed.
                    for (int i = 0; i < 110; i++)
                    {
                        // A returned x above 9000 marks a failed search, and the attempt is
                        // dropped before any random draw for size or yaw is spent.
                        Vector3 p = RandomFree(0.6f); if (p.x > 9000) continue;
                        float s = Random.Range(0.6f, 1.8f);
                        // The blocking circle grows with the crystal's scale: s = 1.8 gives a
                        // radius of 0.35 * 1.8 = 0.63, s = 0.6 only 0.21.
                        Place(crystalMeshes[i % crystalMeshes.Length], new[] { vio }, p, Random.value * 360f, s,
                            true); World.AddCircle(p, 0.35f * s);
                    }
                    // One glow material is shared by every crater disc, so changing it recolours
                    // all of them.
                    var orange = Art.GlowMat("softdisc", new Color(1f, 0.5f, 0.18f, 0.4f));
                    for (int i = 0; i < 26; i++)
                    {
                        Vector3 p = RandomFree(2.0f); if (p.x > 9000) continue;
                        // A fresh MeshBuilder per crater, because each disc gets its own random
                        // radius between 1.6 and 3.0.
                        var db = new MeshBuilder();
                        db.DiscUV(Random.Range(1.6f, 3.0f), 14, 0.02f);
                        // The disc is raised 0.04 above the spot so it does not sit exactly on the
                        // ground surface.
                        Art.MeshObject("crater", db.Build("starCrater"), orange, DynRoot, p + Vector3.up * 0.04f, false);
                        for (int r = 0; r < 6; r++)
                        {
                            // Six rocks stepped 1.05 rad apart cover 6 * 1.05 = 6.3 rad, just over
                            // a full turn, so they ring the crater at radius 2.4 with the last one
                            // nearly meeting the first.
                            float a = r * 1.05f;
                            Place(rocks[r % rocks.Length], new[] { B.rock }, p + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 2.4f,
                                Random.value * 360f, Random.Range(0.4f, 0.8f));
                        }

                        // Lights go on attempts 0, 3, 6 … 24, at most 9 of the 26. The index
                        // counts attempts, so a skipped attempt on a multiple of three loses its
                        // light instead of passing it to the next crater.
                        if (i % 3 == 0) AddLight(p + new Vector3(0, 0.6f, 0), Art.Hex("ffc06a"), 6f, DynRoot).intensity =
                            1.4f;
                    }

                    break;
                }
                case MapId.GloomrootHollow:
                {
                    var cap = Art.Mat("plaster", Art.Hex("b8c8b8"), null, 0.05f);
                    // Four stalk colours chosen by i % 4, so attempts 0, 4, 8 … get the first
                    // colour, and skipped attempts still advance the cycle.
                    Color[] stalks = { Art.Hex("2aa890"), Art.Hex("6a4ab0"), Art.Hex("2a8ad0"), Art.Hex("8ac04a") };
                    for (int i = 0; i < 140; i++)
                    {
                        Vector3 p = RandomFree(1.0f); if (p.x > 9000) continue;
                        var col = stalks[i % stalks.Length];
                        float sc = Random.Range(1.6f, 5.5f);
                        // Second material: the stalk colour, plus that colour at 32% strength as
                        // the next argument, so each of the four hues keeps its own tint.
                        var mo = Place(mushroomMesh, new[] { cap, Art.Mat("cloth", col, col * 0.32f, 0.05f) }, p,
                            Random.value * 360f, sc);
                        // Only mushrooms above scale 2.4 block sight, with height 1.3 * sc and
                        // radius 0.75 * sc; sc = 4 gives 5.2 by 3.0.
                        if (sc > 2.4f) Occlusion.Register(mo, 1.3f * sc, 0.75f * sc);
                        // Every mushroom gets a ground contact mark sized by its scale, including
                        // the small ones that neither block sight nor movement.
                        GroundContact(p, PoolAlpha * sc, 0.24f);
                        // Only mushrooms above scale 3.5 block movement; a 4.0 mushroom gets a 1.0
                        // radius circle.
                        if (sc > 3.5f)
                        {
                            World.AddCircle(p, 0.25f * sc);
                            // Light only on large mushrooms whose index is a multiple of four. Its
                            // height and range both grow with scale: sc = 4 puts it 1.6 up with
                            // range 9.
                            if (i % 4 == 0) AddLight(p + Vector3.up * (sc * 0.4f), col, 5 + sc, DynRoot).intensity = 1.3f;
                        }
                    }

                    // One spore emitter per map under DynRoot. It is created after the mushroom
                    // loop, so it consumes no random draws the mushrooms depend on.
                    var drift = new GameObject("SporeDrift");
                    drift.transform.SetParent(DynRoot, false);
                    var em = drift.AddComponent<AmbientEmitter>();
                    // The spawn rate falls from 30 to 8 when the "motes" look option is on.
                    em.kind = 2; em.radius = 70; em.rate = EnvLook.On("motes") ? 8 : 30; em.color = Art.Hex("6affe0");
                    break;
                }
                case MapId.StormspireHeights:
                {
                    // All storm rocks share the map's cliff material.
                    var crag = B.cliff;
                    for (int i = 0; i < 70; i++)
                    {
                        Vector3 p = RandomFree(1.4f); if (p.x > 9000) continue;
                        // Each rock gets its own builder, because its height, sides and offsets
                        // are drawn per rock.
                        var m = new MeshBuilder().Tex(32);
                        float h = Random.Range(3f, 9f);
                        // Main crag: height h between 3 and 9, with a random 5 to 7 sides
                        // (Random.Range with ints excludes its upper bound).
                        m.Prism(Vector3.zero, Random.Range(0.8f, 1.5f), Random.Range(0.1f, 0.4f), h,
                            Random.Range(5, 8), Random.value * 3);
                        // Half the rocks get a smaller spur 0.9 to the side at 45% of the main
                        // height, built with one more argument than the main body.
                        if (Random.value < 0.5f)
                            m.Prism(new Vector3(0.9f, 0, PoolAlpha), 0.5f, 0.05f, h * 0.45f, 5, 0, true);
                        var o = Build(m, new[] { crag }, p, Random.value * 360f, "stormRock");
                        // Sight blocking uses the same random height as the mesh, so tall crags
                        // hide more than short ones.
                        Occlusion.Register(o, h, 1.3f);
                        World.AddCircle(p, 1f);
                        // Each rock also leaves a map mark at its x and z, with 1.1 and 6 as the
                        // mark's last two values.
                        mapMarks.Add(new Vector4(p.x, p.z, 1.1f, 6f));
                    }

                    break;
                }
                case MapId.Mirrormere: ScatterMirror(); break;
                case MapId.Amberhold: ScatterAmber(); break;
                case MapId.LodestarReaches: ScatterLode(); break;
                case MapId.Elysium: ScatterEly(); break;
                case MapId.FallenHeaven:
                {
                    // Marble and gold are shared by the columns, hands and heads below.
                    var marble = Art.Mat("rock", Art.Hex("f0e8dc"));
                    var gold = Art.Mat("metal", Art.Hex("e8c860"), new Color(0.4f, PoolAlpha, 0.06f));
                    for (int i = 0; i < 20; i++)
                    {
                        Vector3 p = RandomFree(1.2f); if (p.x > 9000) continue;
                        // Base drum and shaft, with a gold capital on the taller columns.
                        var cm = new MeshBuilder().Tex(32);
                        float h = Random.Range(1.6f, 5.5f);
                        // Sub picks which entry of the material array the following pieces use: 0
                        // is marble, 1 is gold.
                        cm.Sub(0);
                        // The column is stacked by height: a 0.35-tall base drum at y 0, the shaft
                        // from y 0.35 to 0.35 + h, and the capital placed at exactly 0.35 + h.
                        cm.Prism(Vector3.zero, 0.7f, 0.7f, 0.35f, 10, 0f, true);
                        cm.Prism(new Vector3(0, 0.35f, 0), 0.45f, ShaftAlpha, h, 12, 0f, true);
                        cm.Sub(1);
                        // Only columns taller than 3.5 get the gold capital. Shorter ones leave
                        // submesh 1 empty but still pass gold as the second material.
                        if (h > 3.5f) cm.Prism(new Vector3(0, 0.35f + h, 0), 0.7f, 0.7f, PoolAlpha, 10, 0f, true);
                        var go = Build(cm, new Material[] { marble, gold }, p, Random.value * 360f, "heavenColumn");
                        World.AddCircle(p, 0.6f); Occlusion.Register(go, h, 0.9f);
                    }
                    // Halo fragments use a bright tint passed as the third colour, unlike the
                    // marble.
                    var halo = Art.Mat("white", Art.Hex("ffe08a"), new Color(1.6f, 1.3f, 0.5f));
                    for (int i = 0; i < 24; i++)
                    {
                        Vector3 p = RandomFree(1.0f); if (p.x > 9000) continue;
                        var m = new MeshBuilder();
                        // 3 to 5 pieces (the int upper bound is exclusive) on a ring of radius 0.8
                        // to 1.4, starting at a random angle.
                        int n = Random.Range(3, 6); float R = Random.Range(0.8f, 1.4f); float a0 = Random.value * 6.28f;
                        for (int s = 0; s < n; s++)
                        {
                            // Pieces sit 0.45 rad apart, so a 5-piece fragment spans 4 * 0.45 =
                            // 1.8 rad, a broken slice of a ring and not a closed one.
                            float aa = a0 + s * 0.45f;
                            // Each box is long along local z and yawed by -angle, which turns its
                            // length along the tangent of the ring at that point.
                            m.Box(new Vector3(Mathf.Cos(aa) * R, 0, Mathf.Sin(aa) * R), new Vector3(0.14f, 0.14f, 0.5f),
                                Quaternion.Euler(0, -aa * Mathf.Rad2Deg, 0));
                        }

                        // The fragment floats 1.5 to 3 units above the ground and gets no blocking
                        // circle, since nothing stands on the floor.
                        var ring = Build(m, new[] { halo }, p + Vector3.up * Random.Range(1.5f, 3f), Random.value * 360f,
                            "haloFragment", false);
                        // Rotation is assigned, not multiplied, so the yaw passed to Build is
                        // replaced by a fresh random yaw with up to 30° of pitch and roll.
                        ring.transform.rotation = Quaternion.Euler(Random.Range(-30f, 30f), Random.value * 360f,
                            Random.Range(-30f, 30f));
                    }

                    for (int i = 0; i < 6; i++)
                    {
                        Vector3 p = RandomFree(2.0f); if (p.x > 9000) continue;
                        var m = new MeshBuilder().Tex(32);
                        // The palm is a 2.2 by 1.2 by 1.4 block resting on the ground at y 0.6.
                        m.Box(new Vector3(0, 0.6f, 0), new Vector3(2.2f, 1.2f, 1.4f));
                        // Four fingers at x = -0.8, -0.25, 0.3 and 0.85, each reaching out past
                        // the palm's front face at z 1.4.
                        for (int f = 0; f < 4; f++)
                            m.Box(new Vector3(-0.8f + f * 0.55f, 0.5f, 1.4f), new Vector3(0.38f, 0.38f, 1.6f));
                        // The thumb sits on the palm's side at x 1.4.
                        m.Box(new Vector3(1.4f, 0.5f, 0.4f), new Vector3(0.4f, 0.4f, 1.1f));
                        Build(m, new[] { marble }, p, Random.value * 360f, "statueHand");
                        World.AddCircle(p, 1.4f);
                    }

                    var feather = Art.Mat("white", Art.Hex("fff8ec"), new Color(0.35f, 0.32f, 0.22f));
                    for (int i = 0; i < 30; i++)
                    {
                        Vector3 p = RandomFree(1.0f); if (p.x > 9000) continue;
                        var m = new MeshBuilder();
                        // Feathers are flat on the ground and get no blocking circle, so they
                        // never hinder movement.
                        float len = Random.Range(1.6f, 2.8f);
                        m.Box(new Vector3(0, 0.04f, 0), new Vector3(0.05f, 0.05f, len));
                        for (int s = 0; s < 7; s++)
                        {
                            // Seven barbs from z = -0.4 len to -0.4 len + 6 * 0.13 len = 0.38 len,
                            // spread almost evenly along the quill.
                            float z = -len * 0.4f + s * len * 0.13f;
                            // Barb width peaks at the middle barb (s = 3) and drops 0.08 per step,
                            // so the end barbs are 0.24 narrower than the centre.
                            float w = ShaftAlpha - Mathf.Abs(s - 3) * 0.08f;
                            // Barbs alternate +8° and -8° of yaw so the vane looks ragged.
                            m.Box(new Vector3(0, 0.03f, z), new Vector3(w * 2, 0.03f, len * 0.12f),
                                Quaternion.Euler(0, s % 2 == 0 ? 8 : -8, 0));
                        }

                        Build(m, new[] { feather }, p, Random.value * 360f, "fallenFeather", false);
                    }

                    for (int i = 0; i < 20; i++)
                    {
                        Vector3 p = RandomFree(2.2f); if (p.x > 9000) continue;
                        // Fallen columns: a few drums laid end to end, then tipped over.
                        var m = new MeshBuilder().Tex(32);
                        // 2 or 3 drums (the int upper bound is exclusive).
                        int seg = Random.Range(2, 4);
                        for (int s = 0; s < seg; s++)
                        {
                            // Drums are stacked 1.35 apart along local y with up to 0.2 of jitter,
                            // leaving small gaps or overlaps between 1.1-tall pieces.
                            float y = s * 1.35f + Random.Range(-0.1f, 0.2f);
                            m.Prism(new Vector3(Random.Range(-0.15f, 0.15f), y, 0f),
                                0.45f, 0.45f, 1.1f, 12, 0f, true);
                        }
                        var go = Build(m, new[] { marble }, p, Random.value * 360f, "fallenColumn");
                        // Multiplying by a 90° X turn after Build's random yaw lays the stacked
                        // drums flat along the ground in that random direction.
                        go.transform.rotation *= Quaternion.Euler(90, 0, 0);
                        // Raising the object by 0.45, the drum radius, rests the fallen column on
                        // the ground instead of half sunk in it.
                        go.transform.position = p + Vector3.up * 0.45f;
                        World.AddCircle(p, 0.9f);
                    }

                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 p = RandomFree(1.8f); if (p.x > 9000) continue;
                        var m = new MeshBuilder().Tex(32);
                        m.Sub(0);
                        // The head is a blob whose fourth argument is 800 + i, a different value
                        // for each attempt, with a small nose box on its front.
                        m.Blob(new Vector3(0, 0.6f, 0), new Vector3(1.2f, 1.4f, 1.2f), 800 + i, 0.06f, false);
                        m.Box(new Vector3(0, 0.75f, 1.05f), new Vector3(PoolAlpha, 0.5f, PoolAlpha));
                        m.Sub(1);
                        // A gold crown of standing shards, so the picture reads as a statue's head.
                        for (int c = 0; c < 7; c++)
                        {
                            // Seven shards evenly spaced, 2π/7 apart, at radius 0.95 and height
                            // 1.85 around the top of the head.
                            float ca = (float)c / 7 * 3.1415927f * 2;
                            m.Box(new Vector3(Mathf.Cos(ca) * 0.95f, 1.85f, Mathf.Sin(ca) * 0.95f),
                                new Vector3(0.18f, 0.5f, 0.18f));
                        }

                        // The head is dropped by PoolAlpha and then tilted up to 25° on X and 10°
                        // to 30° on Z, so it lies toppled and part sunk.
                        Build(m, new[] { marble, gold }, p - Vector3.up * PoolAlpha, Random.value * 360f, "statueHead")
                            .transform.rotation *= Quaternion.Euler(Random.Range(-25f, 25f), 0, Random.Range(10f, 30f));
                        World.AddCircle(p, 1.2f);
                    }

                    break;
                }
                case MapId.WyrmspinePeaks:
                {
                    var bone = Art.Mat("rock", Art.Hex("e8dcc0"));
                    for (int i = 0; i < 22; i++)
                    {
                        Vector3 p = RandomFree(0.8f); if (p.x > 9000) continue;
                        var bm = new MeshBuilder().Tex(16);
                        float h = Random.Range(2.5f, 5.5f);
                        // xf transforms the pieces added while it is set. Here it gives each spire
                        // up to 18° of pitch and roll before the prism is added.
                        bm.xf = Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(Random.Range(-18f, 18f), 0,
                            Random.Range(-18f, 18f)), Vector3.one);
                        bm.Prism(Vector3.zero, 0.5f, 0.04f, h, 6);
                        // Reset to identity so nothing added to this builder afterwards inherits
                        // the tilt.
                        bm.xf = Matrix4x4.identity;
                        // The yaw comes from Build and the lean from xf, so spires lean in varied
                        // directions.
                        var go = Build(bm, new[] { bone }, p, Random.value * 360f, "boneSpire");
                        World.AddCircle(p, 0.45f);
                        Occlusion.Register(go, h, 0.8f);
                    }

                    // Nests: a straw ring with glowing eggs.
                    var straw = Art.Mat("foliage", Art.Hex("b08a4a")); var magma = Art.Mat("white", Art.Hex("ff9a3a"), new Color(1.4f, 0.5f, 0.08f));
                    for (int i = 0; i < 14; i++)
                    {
                        Vector3 p = RandomFree(1.8f); if (p.x > 9000) continue;
                        var m = new MeshBuilder().Tex(16); m.Sub(0);
                        // Twelve straw bundles 30° apart at radius 1.4. The -angle yaw turns each
                        // bundle's long z side along the ring's tangent, closing it into a wreath.
                        for (int s = 0; s < 12; s++) { float a = (float)s / 12 * 3.1415927f * 2; m.Box(new Vector3(Mathf.Cos(a) * 1.4f, PoolAlpha, Mathf.Sin(a) * 1.4f), new Vector3(PoolAlpha, 0.5f, 1.2f), Quaternion.Euler(0, -a * Mathf.Rad2Deg, 0)); }
                        // Three eggs about 2.1 rad (~120°) apart at radius 0.5 inside the ring.
                        // Their fourth blob argument, 9600 + e, is the same in every nest.
                        m.Sub(1); for (int e = 0; e < 3; e++) m.Blob(new Vector3(Mathf.Cos(e * 2.1f) * 0.5f, 0.45f, Mathf.Sin(e * 2.1f) * 0.5f), new Vector3(0.35f, 0.5f, 0.35f), 9600 + e, 0.04f);
                        Build(m, new[] { straw, magma }, p, Random.value * 360f, "dragonNest"); World.AddCircle(p, 1.5f);
                        // Each nest that is placed gets a warm light 0.8 above its centre.
                        AddLight(p + Vector3.up * 0.8f, Art.Hex("ff9a3a"), 5, DynRoot);
                    }

                    // Cult pennants.
                    var wood = Art.Mat("wood", Art.Hex("3a2a24")); var red = Art.Mat("leather", Art.Hex("a81a1a"));
                    for (int i = 0; i < 14; i++)
                    {
                        Vector3 p = RandomFree(0.5f); if (p.x > 9000) continue;
                        var m = new MeshBuilder().Tex(16); m.Sub(0);
                        // The pole is a five-sided prism 3.6 tall; the cloth hangs from 1.7 to 3.5
                        // on submesh 1.
                        m.Prism(Vector3.zero, 0.08f, 0.06f, 3.6f, 5);
                        m.Sub(1); m.Box(new Vector3(0, 2.6f, 0.08f), new Vector3(1.0f, 1.8f, 0.05f));
                        // Banners block a small 0.2 radius, just the pole.
                        Build(m, new[] { wood, red }, p, Random.value * 360f, "cultBanner"); World.AddCircle(p, 0.2f);
                    }

                    // Half-buried dragon ribs.
                    for (int i = 0; i < 12; i++)
                    {
                        Vector3 p = RandomFree(2.4f); if (p.x > 9000) continue;
                        var m = new MeshBuilder().Tex(16);
                        // 3 to 5 rib pairs (the int upper bound is exclusive).
                        int pairs = Random.Range(3, 6);
                        for (int s = 0; s < pairs; s++)
                        {
                            // Pairs are centred on the origin: with 4 pairs, z = -2.2, -1.1, 0 and
                            // 1.1.
                            float z = s * 1.1f - pairs * 0.55f;
                            // Ribs shrink away from the middle: with 4 pairs, shrink is 0.76,
                            // 0.88, 1.0, 0.88 for s = 0 to 3.
                            float shrink = 1f - Mathf.Abs(s - pairs * 0.5f) * 0.12f;
                            // side = -1 and +1 mirror each rib across x.
                            for (int side = -1; side <= 1; side += 2)
                                for (int r = 0; r < 5; r++)
                                {
                                    // Each rib is five boxes at 0°, 16°, 32°, 48° and 64°. At 0° a
                                    // box sits 0.2 out at ground level; at 64° it is about 1.1 out
                                    // and 2.3 up, so the rib curves outward as it rises.
                                    float a = r / 5f * 80f;
                                    var off = new Vector3(side * (1.6f - Mathf.Cos(a * Mathf.Deg2Rad) * 1.6f + 0.2f) * shrink,
                                        Mathf.Sin(a * Mathf.Deg2Rad) * 2.6f * shrink, z);
                                    // Each box is rolled by side * -a so it follows the curve, and
                                    // it is scaled by shrink like its position.
                                    m.Box(off, new Vector3(0.22f, 0.65f, 0.22f) * shrink,
                                        Quaternion.Euler(0, 0, side * -a));
                                }
                        }

                        var go = Build(m, new[] { bone }, p, Random.value * 360f, "dragonRibs");
                        // Rib cages are registered only for sight blocking, 2.6 high and 2.0 wide.
                        Occlusion.Register(go, 2.6f, 2f);
                    }

                    // Clawed boulders with glowing scratches.
                    var dark = Art.Mat("rock", Art.Hex("3a3034"));
                    var ember = Art.Mat("white", Art.Hex("ff7a2a"), new Color(1.6f, 0.5f, 0.1f));
                    for (int i = 0; i < 16; i++)
                    {
                        Vector3 p = RandomFree(1.4f); if (p.x > 9000) continue;
                        var m = new MeshBuilder().Tex(16); m.Sub(0);
                        // The boulder blob's fourth argument is 9900 + i, different for each
                        // attempt.
                        m.Blob(new Vector3(0, 0.6f, 0), new Vector3(1.3f, 1.0f, 1.1f), 9900 + i, 0.18f);
                        // Three ember slashes on the boulder's front face at z 0.98, stepped
                        // PoolAlpha apart in x and all rolled 22°.
                        m.Sub(1); for (int f = 0; f < 3; f++) m.Box(new Vector3(-0.3f + f * PoolAlpha, 0.75f, 0.98f), new Vector3(0.07f, 0.9f, 0.04f), Quaternion.Euler(0, 0, 22));
                        Build(m, new[] { dark, ember }, p, Random.value * 360f, "clawedBoulder"); World.AddCircle(p, 1.0f);
                    }

                    // Scales littering the ground.
                    var scale = Art.Mat("metal", Art.Hex("a83a2a"), new Color(0.25f, 0.05f, 0.02f));
                    for (int i = 0; i < 36; i++)
                    {
                        Vector3 p = RandomFree(0.5f); if (p.x > 9000) continue;
                        // Scales are 5-sided prisms 0.05 thick, shared geometry with no blocking
                        // circle.
                        var m = new MeshBuilder(); m.Prism(Vector3.zero, 0.35f, 0.28f, 0.05f, 5);
                        // Lifted 0.04 and tipped up to 12° so the scales lie unevenly on the
                        // ground.
                        Build(m, new[] { scale }, p + Vector3.up * 0.04f, Random.value * 360f, "dragonScale", false).transform.rotation *= Quaternion.Euler(Random.Range(-12f, 12f), 0, Random.Range(-12f, 12f));
                    }

                    break;
                }
                case MapId.HellforgeBastion:
                {
                    var iron = Art.Mat("metal", Art.Hex("3a3438"));
                    // The hot-seam material is shared by anvils and chimney tops below.
                    var elem = Art.Mat("white", Art.Hex("ff8a3a"), new Color(1.8f, 0.6f, 0.08f));
                    // Anvils with hot seams.
                    for (int i = 0; i < 18; i++)
                    {
                        Vector3 p = RandomFree(0.8f); if (p.x > 9000) continue;
                        var m = new MeshBuilder().Tex(16); m.Sub(0); m.Box(new Vector3(0, 0.35f, 0), new Vector3(0.8f, 0.7f, 0.6f));
                        m.Sub(1); m.Box(new Vector3(0, 0.8f, 0), new Vector3(1.2f, 0.22f, 0.45f));
                        // About 40% of anvils get the hot material on the top face; the rest use
                        // iron for both submeshes.
                        Build(m, new[] { iron, Random.value < 0.4f ? elem : iron }, p, Random.value * 360f, "anvil"); World.AddCircle(p, 0.55f);
                    }

                    // Slag chimneys & glow.
                    var slag = Art.Mat("obsidian", Art.Hex("2a2428"));
                    for (int i = 0; i < 12; i++)
                    {
                        Vector3 p = RandomFree(1.4f); if (p.x > 9000) continue;
                        var m = new MeshBuilder().Tex(16);
                        float h = Random.Range(4f, 7f);
                        // The chimney shaft is 4 to 7 tall, and the glowing rim sits at y h so it
                        // caps the shaft.
                        m.Sub(0); m.Prism(Vector3.zero, 0.9f, 0.7f, h, 8);
                        m.Sub(1); m.Prism(new Vector3(0, h, 0), 0.6f, 0.6f, 0.2f, 8);
                        var go = Build(m, new[] { slag, elem }, p, Random.value * 360f, "chimney");
                        World.AddCircle(p, 0.9f); Occlusion.Register(go, h, 1f);
                        // A light 0.5 above each chimney's rim.
                        AddLight(p + Vector3.up * (h + 0.5f), Art.Hex("ff8a3a"), 7, DynRoot);
                    }

                    // Siege gantries with dangling chains.
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 p = RandomFree(2.4f); if (p.x > 9000) continue;
                        var m = new MeshBuilder().Tex(16);
                        // Two 4-tall legs at x = ±2 and a 4.6-wide beam across their tops at y 4.
                        m.Box(new Vector3(-2f, 2f, 0), new Vector3(PoolAlpha, 4f, PoolAlpha));
                        m.Box(new Vector3(2f, 2f, 0), new Vector3(PoolAlpha, 4f, PoolAlpha));
                        m.Box(new Vector3(0, 4f, 0), new Vector3(4.6f, PoolAlpha, PoolAlpha));
                        // Three chains at x = -1.2, 0 and 1.2, each 2 long and centred at y 3, so
                        // they hang from the beam at y 4 down to y 2.
                        for (int r = 0; r < 3; r++) m.Box(new Vector3(-1.2f + r * 1.2f, 3, 0), new Vector3(0.08f, 2f, 0.08f));
                        // Yaw only spans 0° to 180°: the frame is symmetric about its centre, so
                        // the other half-turn would give the same shape.
                        var bed = Build(m, new[] { iron }, p, Random.value * 180f, "gantry");
                        // transform.right after Build points along the local x axis in the world,
                        // so the two circles land under the legs at ±2 whatever the yaw.
                        Vector3 end = bed.transform.right * 2f; World.AddCircle(p + end, PoolAlpha); World.AddCircle(p - end, PoolAlpha);
                        Occlusion.Register(bed, 4.2f, 2.4f);
                    }

                    break;
                }
                case MapId.SandsOfAeon:
                {
                    var sand = Art.Mat("rock", Art.Hex("d8c08a"));
                    var sand2 = Art.Mat("rock", Art.Hex("b89a68"));
                    // Floating stones, some with a faint glow.
                    for (int i = 0; i < 30; i++)
                    {
                        Vector3 p = RandomFree(1.0f); if (p.x > 9000) continue;
                        var m = new MeshBuilder().Tex(32);
                        // Each stone is a single box with random width, height and depth.
                        var s = new Vector3(Random.Range(0.8f, 1.8f), Random.Range(0.6f, 1.4f), Random.Range(0.8f, 1.8f));
                        m.Box(Vector3.zero, s);
                        // 60% sandstone and 40% the darker sand2; stones float 1.8 to 5 above the
                        // spot and get no blocking circle.
                        var go = Build(m, new[] { Random.value < 0.6f ? sand : sand2 },
                            p + Vector3.up * Random.Range(1.8f, 5f), Random.value * 360f, "hangingStone", false);
                        // Rotation replaces Build's yaw with a fresh yaw plus up to 25° of pitch
                        // and roll.
                        go.transform.rotation = Quaternion.Euler(Random.Range(-25f, 25f), Random.value * 360f, Random.Range(-25f, 25f));
                        // Half the stones get a glow at their lifted world position, read after
                        // Build has placed them.
                        if (Random.value < 0.5f) Fx.Glow(go.transform.position, Art.Hex("8ff3ff"), 1, 0.1f, 0f, 0.06f, 0.1f);
                    }

                    // Obelisk columns.
                    for (int i = 0; i < 14; i++)
                    {
                        Vector3 p = RandomFree(1.2f); if (p.x > 9000) continue;
                        var m = new MeshBuilder().Tex(32);
                        // Base slab of height PoolAlpha, with the shaft starting at y PoolAlpha so
                        // the two stack.
                        m.Prism(Vector3.zero, 0.6f, 0.6f, PoolAlpha, 8);
                        float h = Random.Range(2.4f, 4.6f);
                        m.Prism(new Vector3(0, PoolAlpha, 0), ShaftAlpha, 0.38f, h, 10);
                        var go = Build(m, new[] { sand }, p, Random.value * 360f, "aeonColumn");
                        World.AddCircle(p, 0.55f); Occlusion.Register(go, h, 0.8f);
                    }

                    // Glass shards.
                    var glassish = Art.Mat("white", Art.Hex("bff8f0"), new Color(PoolAlpha, 0.7f, 0.65f));
                    for (int i = 0; i < 20; i++)
                    {
                        Vector3 p = RandomFree(0.7f); if (p.x > 9000) continue;
                        // Four-sided prism with a near-zero second radius argument, 1 to 2.2 tall.
                        var m = new MeshBuilder(); m.Prism(Vector3.zero, 0.35f, 0.02f, Random.Range(1f, 2.2f), 4);
                        // Shards lean up to 20° after Build's yaw, multiplied on so the yaw is
                        // kept.
                        Build(m, new[] { glassish }, p, Random.value * 360f, "glassShard").transform.rotation *= Quaternion.Euler(Random.Range(-20f, 20f), 0, Random.Range(-20f, 20f));
                        World.AddCircle(p, PoolAlpha);
                    }

                    // Dunes.
                    var dune = Art.Mat("rock", Art.Hex("f4e2b4"));
                    for (int i = 0; i < 26; i++)
                    {
                        Vector3 p = RandomFree(2.5f); if (p.x > 9000) continue;
                        var m = new MeshBuilder().Tex(32);
                        // Dunes are flattened blobs, 2.4 to 4.2 long and 0.45 to 0.8 tall; the
                        // fourth argument 700 + i differs per attempt.
                        m.Blob(Vector3.zero, new Vector3(Random.Range(2.4f, 4.2f), Random.Range(0.45f, 0.8f), Random.Range(1.4f, 2.4f)), 700 + i, 0.12f);
                        // Sunk 0.05 and given no blocking circle, so dunes never hinder movement.
                        Build(m, new[] { dune }, p - Vector3.up * 0.05f, Random.value * 360f, "dune", false);
                    }

                    // Giant sundials: a wide disc with hour marks and a tilted gnomon.
                    var brass = Art.Mat("metal", Art.Hex("c8a060"), new Color(0.2f, 0.14f, 0.04f));
                    for (int i = 0; i < 6; i++)
                    {
                        Vector3 p = RandomFree(2.2f); if (p.x > 9000) continue;
                        var m = new MeshBuilder().Tex(32); m.Sub(0);
                        m.Prism(Vector3.zero, 1.6f, 1.5f, 0.35f, 12);
                        // Twelve hour marks 30° apart at radius 1.25 on top of the 0.35 disc. s %
                        // 3 == 0 makes four of them longer (0.32 against 0.18), at the quarter
                        // positions.
                        for (int s = 0; s < 12; s++) { float a = (float)s / 12 * 3.1415927f * 2; m.Box(new Vector3(Mathf.Cos(a) * 1.25f, 0.37f, Mathf.Sin(a) * 1.25f), new Vector3(0.1f, 0.05f, s % 3 == 0 ? 0.32f : 0.18f), Quaternion.Euler(0, -a * Mathf.Rad2Deg, 0)); }
                        // The gnomon is a thin blade pitched 35° on submesh 1, which takes brass.
                        m.Sub(1); m.Box(new Vector3(0, 0.75f, 0.25f), new Vector3(0.08f, 0.8f, 0.9f), Quaternion.Euler(35, 0, 0));
                        // The dial is sunk 0.1 and tipped up to 8° so it looks settled into the
                        // sand.
                        Build(m, new[] { sand2, brass }, p - Vector3.up * 0.1f, Random.value * 360f, "sundial").transform.rotation *= Quaternion.Euler(Random.Range(-8f, 8f), 0, Random.Range(-8f, 8f));
                        World.AddCircle(p, 1.4f);
                    }

                    // Broken hourglasses: two caps, three legs and the glass bulbs, tipped on their side.
                    for (int i = 0; i < 5; i++)
                    {
                        Vector3 p = RandomFree(1.6f); if (p.x > 9000) continue;
                        var m = new MeshBuilder().Tex(32);
                        // End caps at y -1.1 and y 1.0, with legs 2.2 long centred at y 0 joining
                        // them.
                        m.Sub(0); m.Prism(new Vector3(0, -1.1f, 0), 0.75f, 0.75f, 0.18f, 8); m.Prism(new Vector3(0, 1.0f, 0), 0.75f, 0.75f, 0.18f, 8);
                        // Three legs 2.1 rad (~120°) apart at radius 0.62.
                        for (int r = 0; r < 3; r++) { float a = r * 2.1f; m.Box(new Vector3(Mathf.Cos(a) * 0.62f, 0, Mathf.Sin(a) * 0.62f), new Vector3(0.1f, 2.2f, 0.1f)); }
                        // Two glass prisms, the lower starting wide and the upper narrow at the
                        // neck, on submesh 1 in glass.
                        m.Sub(1); m.Prism(new Vector3(0, -0.95f, 0), 0.55f, 0.06f, 0.95f, 8); m.Prism(new Vector3(0, 0f, 0), 0.06f, 0.4f, 0.7f, 8);
                        // A 78° roll lays the hourglass nearly on its side, and the 0.55 lift
                        // keeps the caps above ground.
                        Build(m, new[] { brass, glassish }, p + Vector3.up * 0.55f, Random.value * 360f, "brokenHourglass")
                            .transform.rotation *= Quaternion.Euler(0, 0, 78f);
                        World.AddCircle(p, 1.0f);
                    }

                    break;
                }
                case MapId.MidnightCarnival:
                {
                    // Three colour pairs, one per tent chosen by i % 3.
                    var strips = new Color[][] { new[] { Art.Hex("c83a4a"), Art.Hex("f0e8e0") }, new[] { Art.Hex("5a3a7a"), Art.Hex("ffd34a") }, new[] { Art.Hex("2a8a9a"), Art.Hex("f0e8e0") } };
                    for (int i = 0; i < 12; i++)
                    {
                        // Tents need a 3.5 clearance because their radius hr reaches 3.4.
                        Vector3 p = RandomFree(3.5f); if (p.x > 9000) continue;
                        var strip = strips[i % strips.Length]; var m = new MeshBuilder().Tex(16);
                        float hr = Random.Range(2.4f, 3.4f);
                        // Ten 36° segments alternate submesh by s % 2, so the colour pair gives
                        // stripes. Each segment adds a wall panel at radius hr * 0.92 and one
                        // slice of the roof from y 2.
                        for (int s = 0; s < 10; s++) { m.Sub(s % 2); float a = (float)s / 10 * 3.1415927f * 2; m.xf = Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0, -a * Mathf.Rad2Deg, 0), Vector3.one); m.Box(new Vector3(0, 1.0f, hr * 0.92f), new Vector3(hr * 0.62f, 2.0f, 0.1f)); m.Prism(new Vector3(0, 2.0f, 0), hr, 0.05f, 2.2f, 3); }
                        // xf goes back to identity after the segment loop so the build step sees
                        // no leftover rotation.
                        m.xf = Matrix4x4.identity;
                        // Built directly under Root with a mesh named per attempt index, and two
                        // new materials are made for each tent.
                        var @go = Art.MeshObject("tent", m.Build("carnivalTent" + i), new Material[] { Art.Mat("leather", strip[0]), Art.Mat("leather", strip[1]) }, Root, p, true);
                        @go.isStatic = true;
                        // The blocking circle matches the tent's random radius hr, and so does the
                        // occlusion width.
                        World.AddCircle(p, hr); Occlusion.Register(@go, 4.2f, hr); mapMarks.Add(new Vector4(p.x, p.z, 1f, 6f));
                    }

                    // Lantern poles.
                    var post = Art.Mat("wood", Art.Hex("3a2a3a"));
                    var glow = Art.Mat("white", Art.Hex("ffd34a"), new Color(2.2f, 1.6f, 0.4f));
                    for (int i = 0; i < 18; i++)
                    {
                        Vector3 p = RandomFree(0.6f); if (p.x > 9000) continue;
                        var m = new MeshBuilder().Tex(16); m.Sub(0); m.Prism(Vector3.zero, 0.08f, 0.06f, 3.6f, 5);
                        // Four lantern blobs hang off the pole, each 0.45 further out and 0.18
                        // lower, starting from x PoolAlpha near the top at y 3.4.
                        m.Sub(1); for (int k = 0; k < 4; k++) m.Blob(new Vector3(PoolAlpha + k * 0.45f, 3.4f - k * 0.18f, 0), Vector3.one * 0.13f, 70 + k, 0.03f);
                        Build(m, new[] { post, glow }, p, Random.value * 360f, "lanternPole"); World.AddCircle(p, 0.2f);
                        // One light per pole at 3.3 up, with a trailing true that the mushroom and
                        // crater lights leave out.
                        AddLight(p + Vector3.up * 3.3f, Art.Hex("ffd08a"), 6, DynRoot, true);
                    }

                    // Ticket booths.
                    var wood = Art.Mat("wood", Art.Hex("c83a4a"));
                    var metal = Art.Mat("metal", Art.Hex("e8c860"), new Color(PoolAlpha, 0.2f, 0.05f));
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 p = RandomFree(1.4f); if (p.x > 9000) continue;
                        var m = new MeshBuilder().Tex(16); m.Sub(0); m.Box(new Vector3(0, 1, 0), new Vector3(1.6f, 2, 1.2f));
                        // Booth body on submesh 0, then a wider roof and a thin counter panel on
                        // the front face (z 0.62) in metal.
                        m.Sub(1); m.Box(new Vector3(0, 2.2f, 0), new Vector3(1.9f, PoolAlpha, 1.5f)); m.Box(new Vector3(0, 1.2f, 0.62f), new Vector3(1.0f, 0.6f, 0.05f));
                        Build(m, new[] { wood, metal }, p, Random.value * 360f, "ticketBooth"); World.AddCircle(p, 1.0f);
                    }

                    break;
                }
                case MapId.ThornheartJungle:
                {
                    var frond = Art.Mat("leaves", Art.Hex("3aa84a")); var frond2 = Art.Mat("leaves", Art.Hex("2a7a34"));
                    // Giant ferns.
                    for (int i = 0; i < 40; i++)
                    {
                        Vector3 p = RandomFree(0.8f); if (p.x > 9000) continue;
                        // 5 to 7 fronds per fern (the int upper bound is exclusive).
                        var fm = new MeshBuilder().Tex(16); int n = Random.Range(5,8);
                        // Each frond is a box centred 1.1 along local z with length 2.2, so it
                        // starts at the origin. xf pitches it 55° and yaws it by its share of the
                        // full circle.
                        for (int s = 0; s < n; s++) { float a = s / (float)n * 3.1415927f * 2; fm.xf = Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(-55, a * Mathf.Rad2Deg, 0), Vector3.one); fm.Box(new Vector3(0, 0, 1.1f), new Vector3(0.45f, 0.05f, 2.2f)); }
                        fm.xf = Matrix4x4.identity;
                        // Ferns pick one of two greens at even odds and get no blocking circle.
                        Build(fm, new[] { Random.value < 0.5f ? frond : frond2 }, p, Random.value * 360f, "fern", false);
                    }

                    // Snap-bud totems: a jade stalk topped by a pink bud.
                    var jade = Art.Mat("leaves", Art.Hex("2a8a3a")); var lip = Art.Mat("white", Art.Hex("e85ab0"), new Color(0.6f, 0.1f, 0.45f));
                    for (int i = 0; i < 16; i++)
                    {
                        Vector3 p = RandomFree(0.8f); if (p.x > 9000) continue;
                        var m = new MeshBuilder().Tex(16); m.Sub(0); m.Prism(Vector3.zero, 0.18f, 0.12f, 1.8f, 6);
                        // The bud blob's fourth argument is 9970 + i, different for each attempt;
                        // it sits on top of the 1.8 stalk.
                        m.Sub(1); m.Blob(new Vector3(0, 2.1f, 0), new Vector3(0.6f, 0.8f, 0.6f), 9970 + i, 0.08f);
                        Build(m, new[] { jade, lip }, p, Random.value * 360f, "snapBud"); World.AddCircle(p, 0.35f);
                    }

                    // Vine arches.
                    var vine = Art.Mat("bark", Art.Hex("3a5a2a"));
                    for (int i = 0; i < 10; i++)
                    {
                        Vector3 p = RandomFree(2.4f); if (p.x > 9000) continue;
                        var m = new MeshBuilder().Tex(16);
                        // Nine blobs from angle 0 to π trace a half ellipse, 2 wide and 3.2 high,
                        // so the arch ends touch the ground at x = ±2. The fourth argument runs
                        // 9990 to 9998 and is the same in every arch.
                        for (int s = 0; s <= 8; s++) { float a = s / 8f * 3.1415927f; m.Blob(new Vector3(Mathf.Cos(a) * 2f, Mathf.Sin(a) * 3.2f, 0), Vector3.one * 0.32f, 9990 + s, 0.1f); }
                        // Yaw only spans 0° to 180° because the arch is symmetric.
                        var go = Build(m, new[] { vine }, p, Random.value * 180f, "vineArch");
                        // Circles go under the two feet, found through the arch's world right
                        // vector, while the open middle stays walkable.
                        Vector3 e = go.transform.right * 2f; World.AddCircle(p + e, 0.4f); World.AddCircle(p - e, 0.4f);
                        Occlusion.Register(go, 3.5f, 2.2f);
                    }

                    break;
                }
                case MapId.StarweaveObservatory:
                {
                    var marble = Art.Mat("rock", Art.Hex("d8d4ec"));
                    var brass = Art.Mat("metal", Art.Hex("d8b860"), new Color(PoolAlpha, 0.22f, 0.05f));
                    var star = Art.Mat("white", Art.Hex("ffe08a"), new Color(2.4f, 2.0f, 0.7f));
                    // Star columns.
                    for (int i = 0; i < 20; i++)
                    {
                        Vector3 p = RandomFree(1.2f); if (p.x > 9000) continue;
                        var m = new MeshBuilder().Tex(32);
                        float h = Random.Range(2.8f, 4.4f);
                        // Base slab of height PoolAlpha, a shaft of height h from y PoolAlpha,
                        // then a 0.25 cap at PoolAlpha + h.
                        m.Sub(0); m.Prism(Vector3.zero, 0.6f, 0.6f, PoolAlpha, 8); m.Prism(new Vector3(0, PoolAlpha, 0), 0.38f, 0.34f, h, 10); m.Prism(new Vector3(0, PoolAlpha + h, 0), 0.6f, 0.6f, 0.25f, 8);
                        // The star blob sits at 0.95 + h, above the cap; its fourth argument is
                        // 9700 + i.
                        m.Sub(1); m.Blob(new Vector3(0, 0.95f + h, 0), Vector3.one * 0.45f, 9700 + i, 0.05f);
                        // Made with Art.MeshObject under Root and marked static, with a
                        // per-attempt mesh name instead of going through Build.
                        var go = Art.MeshObject("starColumn", m.Build("starColumn" + i), new Material[] { marble, star }, Root, p, true);
                        go.isStatic = true;
                        // Occlusion height h + 1 includes the star on top.
                        World.AddCircle(p, 0.5f); Occlusion.Register(go, h + 1f, 0.8f);
                        // The light sits at the star's height and its result is handed to Flame.
                        Flame(AddLight(p + Vector3.up * (h + 1f), Art.Hex("ffe08a"), 6, DynRoot, true));
                    }

                    // Telescopes on tripods.
                    for (int i = 0; i < 18; i++)
                    {
                        Vector3 p = RandomFree(1.0f); if (p.x > 9000) continue;
                        var m = new MeshBuilder().Tex(16);
                        // Three legs 2.094 rad (120°) apart at radius 0.35. Each is tipped 14° on
                        // the axes set by sin and cos of its angle, so all three lean around the
                        // centre.
                        for (int s = 0; s < 3; s++) { float a = s * 2.094f; m.xf = Matrix4x4.TRS(new Vector3(Mathf.Cos(a) * 0.35f, 0, Mathf.Sin(a) * 0.35f), Quaternion.Euler(Mathf.Sin(a) * 14f, 0, -Mathf.Cos(a) * 14f), Vector3.one); m.Prism(Vector3.zero, 0.05f, 0.04f, 1.5f, 5); }
                        // The tube is pivoted at y 1.6 and pitched -35°; starting it at -0.6 local
                        // puts part of the tube behind the pivot.
                        m.xf = Matrix4x4.TRS(new Vector3(0, 1.6f, 0), Quaternion.Euler(-35, 0, 0), Vector3.one); m.Prism(new Vector3(0, -0.6f, 0), 0.16f, 0.24f, 1.8f, 8);
                        // xf is cleared before Build.
                        m.xf = Matrix4x4.identity;
                        Build(m, new[] { brass }, p, Random.value * 360f, "telescope"); World.AddCircle(p, 0.4f);
                    }

                    // Star shards.
                    var shard = Art.Mat("white", Art.Hex("e8e4ff"), new Color(1.2f, 1.1f, 2.6f));
                    for (int i = 0; i < 26; i++)
                    {
                        Vector3 p = RandomFree(0.8f); if (p.x > 9000) continue;
                        var m = new MeshBuilder();
                        // Two four-sided prisms; the second starts at y 0.7, where the first ends,
                        // with its two radius arguments swapped, so the shard is mirrored about
                        // that joint.
                        m.Prism(Vector3.zero, 0.01f, 0.35f, 0.7f, 4);
                        m.Prism(new Vector3(0, 0.7f, 0), 0.35f, 0.01f, 0.7f, 4);
                        // Shards float 1.2 to 2.2 up and block nothing.
                        Build(m, new[] { shard }, p + Vector3.up * Random.Range(1.2f, 2.2f), Random.value * 360f,
                            "starShard", false);
                    }

                    // Armillary spheres: a brass pedestal, three brass rings and a glowing core.
                    for (int i = 0; i < 12; i++)
                    {
                        Vector3 p = RandomFree(1.2f); if (p.x > 9000) continue;
                        var m = new MeshBuilder().Tex(16); m.Sub(0); m.Prism(Vector3.zero, 0.5f, 0.35f, 0.9f, 8);
                        for (int axis = 0; axis < 3; axis++)
                        {
                            // Three ring orientations: flat (0,0,0), upright (90,60,0), and
                            // upright turned 120° with a 23° roll (90,120,23).
                            var rot = Quaternion.Euler(axis == 0 ? 0 : 90, axis * 60f, axis == 2 ? 23f : 0);
                            // Sixteen segments per ring at radius 0.85. The circumference is about
                            // 5.34, so each gap is about 0.33 and the 0.36-long boxes overlap a
                            // little, closing the ring.
                            for (int s = 0; s < 16; s++)
                            {
                                float a = s / 16f * 3.1415927f * 2;
                                // The ring point is turned by the ring's rotation, and the box
                                // turns by the same rotation times a tangent yaw, so segments
                                // follow each tilted ring.
                                var o = rot * new Vector3(Mathf.Cos(a) * 0.85f, 0, Mathf.Sin(a) * 0.85f);
                                m.Box(new Vector3(0, 1.75f, 0) + o, new Vector3(0.07f, 0.07f, 0.36f), rot * Quaternion.Euler(0, -a * Mathf.Rad2Deg, 0));
                            }
                        }
                        // The glowing core at the ring centre goes on submesh 1, which takes the
                        // star material.
                        m.Sub(1); m.Blob(new Vector3(0, 1.75f, 0), Vector3.one * 0.32f, 9800 + i, 0.04f);
                        Build(m, new[] { brass, star }, p, Random.value * 360f, "armillary"); World.AddCircle(p, 0.6f);
                    }

                    // Constellation charts on the ground: brass lines between glowing stars.
                    for (int i = 0; i < 22; i++)
                    {
                        Vector3 p = RandomFree(2.0f); if (p.x > 9000) continue;
                        // 4 to 6 stars per chart (the int upper bound is exclusive), starting from
                        // the local origin.
                        var m = new MeshBuilder(); int wp = Random.Range(4, 7); Vector3 prev = Vector3.zero;
                        // The first star is placed before the loop, so the loop adds wp - 1 more.
                        m.Sub(1); m.Box(prev + Vector3.up * 0.04f, new Vector3(0.18f, 0.04f, 0.18f), Quaternion.Euler(0, 45, 0));
                        for (int s = 1; s < wp; s++)
                        {
                            var cur = prev + Quaternion.Euler(0, Random.Range(-70f, 70f) + s * 40f, 0) * Vector3.forward * Random.Range(0.9f, 1.6f);
                            var mid = (prev + cur) * 0.5f; var dir = cur - prev;
                            // A brass line is centred between the two stars, its length equal to
                            // the distance between them and pointed along it.
                            m.Sub(0); m.Box(mid + Vector3.up * 0.025f, new Vector3(0.05f, 0.02f, dir.magnitude), Quaternion.LookRotation(dir));
                            // prev moves to the new star so the next line starts where this one
                            // ended.
                            m.Sub(1); m.Box(cur + Vector3.up * 0.04f, new Vector3(0.16f, 0.04f, 0.16f), Quaternion.Euler(0, 45, 0)); prev = cur;
                        }
                        // Charts are flat and get no blocking circle.
                        Build(m, new[] { brass, star }, p, Random.value * 360f, "starChart", false);
                    }

                    break;
                }
                case MapId.TidewreckShoals:
                {
                    var ship = Art.Mat("wood", Art.Hex("6a4a30")); var ship2 = Art.Mat("wood", Art.Hex("4a3424"));
                    for (int i = 0; i < 10; i++)
                    {
                        Vector3 p = RandomFree(3.5f); if (p.x > 9000) continue;
                        var m = new MeshBuilder().Tex(32);
                        float len = Random.Range(5f, 8f);
                        // The hull is a box of random length 5 to 8, and a cabin is placed 0.38 of
                        // that length toward +x.
                        m.Sub(0); m.Box(new Vector3(0, 0.7f, 0), new Vector3(len, 1.4f, 2.4f));
                        m.Box(new Vector3(len * 0.38f, 1.5f, 0), new Vector3(1.6f, 0.9f, 2.0f));
                        m.Sub(1);
                        // 60% of wrecks get a mast on submesh 1.
                        if (Random.value < 0.6f) m.Prism(new Vector3(-len * 0.1f, 1.4f, 0), 0.16f, 0.12f, Random.Range(3f, 5.5f), 6);
                        var go = Build(m, new[] { ship, ship2 }, p, Random.value * 360f, "wreck");
                        // The wreck lists up to 8° in pitch and 15° in roll, and is then sunk 0.5.
                        go.transform.rotation *= Quaternion.Euler(Random.Range(-8f, 8f), 0, Random.Range(-15f, 15f));
                        go.transform.position += Vector3.down * 0.5f;
                        // Blocking circles go at the centre and at ±len * PoolAlpha along the
                        // wreck's local x, read after the tilt, to cover the long hull.
                        Vector3 axis = go.transform.right * (len * PoolAlpha);
                        World.AddCircle(p, 1.3f); World.AddCircle(p + axis, 1.2f); World.AddCircle(p - axis, 1.2f);
                        // Occlusion width is half the hull length.
                        Occlusion.Register(go, 4f, len * 0.5f);
                    }

                    // Coral heads.
                    var coralC = new Color[] { Art.Hex("ff8a7a"), Art.Hex("ffb0c8"), Art.Hex("ffd08a"), Art.Hex("b88aff") };
                    for (int i = 0; i < 30; i++)
                    {
                        Vector3 p = RandomFree(0.7f); if (p.x > 9000) continue;
                        var m = new MeshBuilder().Tex(16);
                        // 3 to 5 stalks evenly spaced at radius 0.25, each 0.6 to 1.4 tall with a
                        // blob on its tip. The tip blob's fourth argument, 9500 + s, is the same
                        // in every coral head.
                        int n = Random.Range(3, 6); for (int s = 0; s < n; s++) { float a = s / (float)n * 3.1415927f * 2; float h = Random.Range(0.6f, 1.4f); m.Prism(new Vector3(Mathf.Cos(a) * 0.25f, 0, Mathf.Sin(a) * 0.25f), 0.12f, 0.05f, h, 5); m.Blob(new Vector3(Mathf.Cos(a) * 0.25f, h, Mathf.Sin(a) * 0.25f), Vector3.one * 0.14f, 9500 + s, 0.05f); }
                        // Each coral gets a new material in one of four colours, with that colour
                        // at 25% strength as its third argument.
                        var col = coralC[Random.Range(0, coralC.Length)]; Build(m, new[] { Art.Mat("white", col, col * 0.25f) }, p, Random.value * 360f, "coral"); World.AddCircle(p, 0.35f);
                    }

                    // Barrels & crates.
                    var barrel = Art.Mat("wood", Art.Hex("a8805a"));
                    for (int i = 0; i < 18; i++)
                    {
                        Vector3 p = RandomFree(0.5f); if (p.x > 9000) continue;
                        var m = new MeshBuilder().Tex(16);
                        // Even odds of a barrel (an eight-sided prism) or a crate (a cube lifted
                        // 0.4 to sit on the ground).
                        if (Random.value < 0.5f) m.Prism(Vector3.zero, 0.4f, 0.4f, 0.9f, 8);
                        else m.Box(new Vector3(0, 0.4f, 0), new Vector3(0.8f, 0.8f, 0.8f));
                        Build(m, new[] { barrel }, p, Random.value * 360f, "flotsam"); World.AddCircle(p, 0.4f);
                    }

                    break;
                }
                case MapId.SleepingGiants:
                {
                    var stone = Art.Mat("rock", Art.Hex("8a8478"));
                    var rune = Art.Mat("white", Art.Hex("ffb04a"), new Color(0.9f, 0.45f, 0.05f));
                    for (int i = 0; i < 9; i++)
                    {
                        // RandomFree with 4.5 clearance picks only the circle's centre; each
                        // stone's spot is checked on its own below.
                        Vector3 c = RandomFree(4.5f); if (c.x > 9000) continue;
                        // 4 to 6 stones per circle (the int upper bound is exclusive); 5 stones
                        // sit 72° apart.
                        int n = Random.Range(4, 7);
                        for (int s = 0; s < n; s++)
                        {
                            float a = (float)s / n * 3.1415927f * 2;
                            // Stones ring the centre at radius 3.6.
                            Vector3 p = c + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 3.6f;
                            if (World.Blocked(p, 0.6f) || !FreeForScatter(p, 0f)) continue;
                            var m = new MeshBuilder().Tex(32);
                            float h = Random.Range(2.2f, 3.6f);
                            m.Sub(0); m.Prism(Vector3.zero, 0.55f, 0.38f, h, 5);
                            // Half the stones get a rune panel on their face at 55% of their
                            // height.
                            m.Sub(1); if (Random.value < 0.5f) m.Box(new Vector3(0, h * 0.55f, 0.4f), new Vector3(PoolAlpha, 0.5f, 0.06f));
                            // The yaw is -a in degrees, tied to the stone's place on the ring and
                            // not random.
                            var go = Build(m, new[] { stone, rune }, p, -a * Mathf.Rad2Deg, "standingStone");
                            // Up to 5° of random tilt after the ring yaw.
                            go.transform.rotation *= Quaternion.Euler(Random.Range(-5f, 5f), 0, Random.Range(-5f, 5f));
                            World.AddCircle(p, 0.55f); Occlusion.Register(go, h, 0.8f);
                        }

                        mapMarks.Add(new Vector4(c.x, c.z, 1f, 6f));
                    }

                    // Giant ribs.
                    var bone = Art.Mat("rock", Art.Hex("e8dcc0"));
                    for (int i = 0; i < 6; i++)
                    {
                        Vector3 p = RandomFree(5f); if (p.x > 9000) continue;
                        var m = new MeshBuilder().Tex(32);
                        for (int ri = 0; ri < 5; ri++)
                        {
                            // Five ribs at z = -3.2, -1.6, 0, 1.6 and 3.2.
                            float z = (ri - 2) * 1.6f;
                            for (int s = 0; s < 5; s++)
                            {
                                // Each rib is five boxes along an arc from 0 to 0.72π (about
                                // 130°): at a = 0 the box is at x 3.2 on the ground, at the last
                                // step about x -2.0 and 3.1 up.
                                float a = s / 5f * 3.1415927f * 0.9f;
                                var off = new Vector3(Mathf.Cos(a) * 3.2f, Mathf.Sin(a) * 4f, z);
                                // xf positions and rolls each box along the arc, so the box itself
                                // is added at the origin.
                                m.xf = Matrix4x4.TRS(off, Quaternion.Euler(0, 0, a * Mathf.Rad2Deg), Vector3.one);
                                m.Box(Vector3.zero, new Vector3(0.35f, 2.4f, 0.35f));
                            }
                        }

                        // xf is cleared before the mesh is built.
                        m.xf = Matrix4x4.identity;
                        var go = Art.MeshObject("giantRibs", m.Build("giantRibs" + i), bone, Root, p, true);
                        // Rotation is set after MeshObject places the object, because that call
                        // takes no yaw here.
                        go.transform.rotation = Quaternion.Euler(0, Random.value * 360f, 0);
                        go.isStatic = true;
                        // Circles go at ±3.2 along the rotated right vector, which matches the
                        // arc's start at x 3.2.
                        World.AddCircle(p + go.transform.right * 3.2f, 0.5f); World.AddCircle(p - go.transform.right * 3.2f, 0.5f);
                        Occlusion.Register(go, 4.5f, 3.5f);
                    }

                    var banner = Art.Mat("wood", Art.Hex("4a3424")); var band = Art.Mat("leather", Art.Hex("c83a2a"));
                    for (int i = 0; i < 16; i++)
                    {
                        Vector3 p = RandomFree(0.5f); if (p.x > 9000) continue;
                        var m = new MeshBuilder().Tex(32); m.Sub(0); m.Prism(Vector3.zero, 0.08f, 0.06f, 3.4f, 5);
                        m.Sub(1); m.Box(new Vector3(0.45f, 2.6f, 0), new Vector3(0.9f, 1.4f, 0.05f));
                        Build(m, new[] { banner, band }, p, Random.value * 360f, "clanBanner"); World.AddCircle(p, 0.2f);
                    }

                    break;
                }
                case MapId.HollowcrownNecropolis:
                {
                    var marble = Art.Mat("rock", Art.Hex("d8d4c8"));
                    var grim = Art.Mat("rock", Art.Hex("a8a49c"));
                    // Gravestones, crosses and tombs.
                    for (int i = 0; i < 70; i++)
                    {
                        Vector3 p = RandomFree(0.7f); if (p.x > 9000) continue;
                        var m = new MeshBuilder().Tex(32);
                        // kind is 0, 1 or 2: a headstone with a rounded top, a cross, or a flat
                        // tomb with a headstone at its end.
                        int kind = Random.Range(0, 3);
                        if (kind == 0) { m.Box(new Vector3(0, 0.55f, 0), new Vector3(0.75f, 1.1f, 0.2f)); m.Prism(new Vector3(0, 1.1f, 0), 0.38f, 0.38f, 0.2f, 6); }
                        else if (kind == 1) { m.Box(new Vector3(0, 0.7f, 0), new Vector3(0.16f, 1.4f, 0.16f)); m.Box(new Vector3(0, 1.05f, 0), new Vector3(0.75f, 0.16f, 0.16f)); }
                        else { m.Box(new Vector3(0, 0.2f, 0), new Vector3(0.9f, 0.4f, 1.8f)); m.Box(new Vector3(0, 0.75f, -0.75f), new Vector3(0.7f, 0.8f, 0.18f)); }
                        // Most graves face roughly the same way, and every stone leans a few degrees off plumb.
                        Build(m, new[] { Random.value < 0.6f ? marble : grim }, p, Random.value < 0.7f ? Random.Range(-8f, 8f) : Random.Range(0, 360f), "tomb")
                            .transform.rotation *= Quaternion.Euler(Random.Range(-6f, 6f), 0, Random.Range(-6f, 6f));
                        // Tombs (kind 2) block a 0.8 radius, headstones and crosses only 0.4.
                        World.AddCircle(p, kind == 2 ? 0.8f : 0.4f);
                    }

                    var blk = Art.Mat("obsidian", Art.Hex("3a4048"));
                    for (int i = 0; i < 16; i++)
                    {
                        Vector3 p = RandomFree(1.6f); if (p.x > 9000) continue;
                        var m = new MeshBuilder().Tex(32);
                        float h = Random.Range(2.5f, 5f);
                        // A 0.4-tall six-sided plinth, then the shaft from y 0.4 to 0.4 + h.
                        m.Sub(0); m.Prism(Vector3.zero, 0.75f, 0.75f, 0.4f, 6); m.Prism(new Vector3(0, 0.4f, 0), 0.5f, 0.45f, h, 8);
                        // The cap block sits at 0.4 + h on submesh 1, in the dark material.
                        m.Sub(1); m.Box(new Vector3(0, 0.4f + h, 0), new Vector3(1.2f, PoolAlpha, 1.2f));
                        // Built with Art.MeshObject under Root and marked static, with per-attempt
                        // mesh names.
                        var go = Art.MeshObject("mausoleumPillar", m.Build("mPillar" + i), new Material[] { marble, blk }, Root, p, true);
                        go.isStatic = true; World.AddCircle(p, 0.6f);
                        Occlusion.Register(go, h, 1.2f);
                    }

                    // The lamp glow uses a cyan tint with channels up to 2.
                    var metal = Art.Mat("metal", Art.Hex("3a4048")); var coal = Art.Mat("white", Art.Hex("8ffff0"), new Color(0.4f, 2f, 1.9f));
                    for (int i = 0; i < 22; i++)
                    {
                        Vector3 p = RandomFree(0.6f); if (p.x > 9000) continue;
                        // The post is 2.4 tall with a flat 0.5 square cap at its top.
                        var m = new MeshBuilder().Tex(32); m.Sub(0); m.Prism(Vector3.zero, 0.10f, 0.08f, 2.4f, 6); m.Box(new Vector3(0, 2.4f, 0), new Vector3(0.5f, 0.08f, 0.5f));
                        m.Sub(1); m.Box(new Vector3(0, 2.15f, 0), new Vector3(PoolAlpha, 0.4f, PoolAlpha));
                        // Yaw only spans 0° to 90°, since the square cap and the glow look the
                        // same after a quarter turn.
                        Build(m, new[] { metal, coal }, p, Random.value * 90f, "soulLamp"); World.AddCircle(p, 0.25f);
                        // A light at 2.1 up, about the height of the glowing box, handed to Flame.
                        Flame(AddLight(p + Vector3.up * 2.1f, Art.Hex("5ff0e0"), 7, DynRoot, true));
                    }

                    // Grave plots: stone kerbs and slabs behind an iron railing.
                    var iron = Art.Mat("metal", Art.Hex("2e3438"));
                    for (int i = 0; i < 18; i++)
                    {
                        Vector3 p = RandomFree(3f); if (p.x > 9000) continue;
                        // L and W are the plot's half length and half width: 2.2 and 1.5.
                        var m = new MeshBuilder().Tex(32); float L = 2.2f, W = 1.5f;
                        // Kerbs on both long sides and the +x end. The -x kerb is 1.2 shorter and
                        // shifted to z -0.6, so it spans -1.5 to 0.3 and leaves a gap from 0.3 to
                        // 1.5 on that end.
                        m.Sub(0); m.Box(new Vector3(0, 0.12f, W), new Vector3(L * 2, 0.24f, 0.2f)); m.Box(new Vector3(0, 0.12f, -W), new Vector3(L * 2, 0.24f, 0.2f)); m.Box(new Vector3(L, 0.12f, 0), new Vector3(0.2f, 0.24f, W * 2)); m.Box(new Vector3(-L, 0.12f, -0.6f), new Vector3(0.2f, 0.24f, W * 2 - 1.2f));
                        // Three graves at x = -1.3, 0 and 1.3, each a standing headstone at z 0.6
                        // and a slab in front of it.
                        for (int w = 0; w < 3; w++) { float x = -1.3f + w * 1.3f; m.Box(new Vector3(x, 0.5f, 0.6f), new Vector3(0.6f, 1, 0.16f)); m.Box(new Vector3(x, 0.1f, -0.2f), new Vector3(0.7f, 0.2f, 1.2f)); }
                        // Railing posts run from -2.2 in 0.73 steps up to 2.18, seven per long
                        // side; the 0.01 margin on the bound covers float drift in the sum.
                        m.Sub(1); for (float xx = -L; xx <= L + 0.01f; xx += 0.73f) { m.Box(new Vector3(xx, 0.55f, W), new Vector3(0.06f, 0.9f, 0.06f)); m.Box(new Vector3(xx, 0.55f, -W), new Vector3(0.06f, 0.9f, 0.06f)); }
                        // A top rail at y 0.95 along each long side joins the posts.
                        m.Box(new Vector3(0, 0.95f, W), new Vector3(L * 2, 0.05f, 0.05f)); m.Box(new Vector3(0, 0.95f, -W), new Vector3(L * 2, 0.05f, 0.05f));
                        Build(m, new[] { grim, iron }, p, Random.value * 360f, "gravePlot"); World.AddCircle(p, 1.8f);
                    }

                    // Dead trees.
                    for (int i = 0; i < 32; i++)
                    {
                        Vector3 p = RandomFree(1.2f); if (p.x > 9000) continue;
                        // Dead tree meshes cycle by i % deadTrees.Length.
                        var go = Place(deadTrees[i % deadTrees.Length], new[] { B.deadBark }, p,
                            Random.value * 360f, Random.Range(0.9f, 1.4f), true);
                        World.AddCircle(p, 0.4f);
                        // Place can give back no object, so the occlusion entry is only added when
                        // one exists; the blocking circle is added either way.
                        if (go) Occlusion.Register(go, 4f, 1.2f);
                    }

                    break;
                }
                case MapId.PetalfallShrines:
                {
                    var torii = Art.Mat("wood", Art.Hex("d8403a"));
                    var shime = Art.Mat("wood", Art.Hex("2a2226"));
                    for (int i = 0; i < 22; i++)
                    {
                        Vector3 p = RandomFree(2.4f); if (p.x > 9000) continue;
                        var m = new MeshBuilder().Tex(32);
                        // Two posts at x = ±1.6, 3.6 tall, with a tie beam at y 3.
                        m.Sub(0); m.Prism(new Vector3(-1.6f, 0, 0), 0.24f, 0.20f, 3.6f, 8); m.Prism(new Vector3(1.6f, 0, 0), 0.24f, 0.20f, 3.6f, 8); m.Box(new Vector3(0, 3f, 0), new Vector3(3.6f, 0.22f, PoolAlpha));
                        // The top beam at 3.75 is wider than the post span (4.4) and uses the
                        // second material.
                        m.Sub(1); m.Box(new Vector3(0, 3.75f, 0), new Vector3(4.4f, 0.26f, ShaftAlpha));
                        var go = Art.MeshObject("shrineGate", m.Build("shrineGate" + i), new[] { torii, shime }, Root, p, true);
                        // Gates face only along one of two axes, 0° or 90°, instead of a random
                        // yaw.
                        go.transform.rotation = Quaternion.Euler(0, Random.value < 0.5f ? 0 : 90, 0);
                        go.isStatic = true;
                        // Circles under each post follow the chosen rotation through
                        // transform.right.
                        Vector3 e = go.transform.right * 1.6f; World.AddCircle(p + e, 0.35f); World.AddCircle(p - e, 0.35f);
                        Occlusion.Register(go, 4.0f, 2.4f);
                        // Each gate leaves a map mark.
                        mapMarks.Add(new Vector4(p.x, p.z, 1f, 6f));
                    }

                    var stoneM = Art.Mat("rock", Art.Hex("9a9aa0"));
                    for (int i = 0; i < 26; i++)
                    {
                        Vector3 p = RandomFree(0.8f); if (p.x > 9000) continue;
                        var m = new MeshBuilder().Tex(32);
                        m.Prism(Vector3.zero, 0.4f, PoolAlpha, 0.9f, 6);
                        m.Box(new Vector3(0, 1.1f, 0), new Vector3(0.7f, 0.4f, 0.7f));
                        // A four-sided prism turned by π/4 makes a square roof aligned with the
                        // square box under it.
                        m.Prism(new Vector3(0, 1.3f, 0), 0.6f, 0.05f, 0.4f, 4, Mathf.PI * 0.25f);
                        // Yaw only spans 0° to 90° because the lantern is square.
                        Build(m, new[] { stoneM }, p, Random.value * 90f, "stoneLantern");
                        // The light is at 1.1, the height of the lantern box.
                        World.AddCircle(p, 0.45f); Flame(AddLight(p + Vector3.up * 1.1f, Art.Hex("ffc890"), 6, DynRoot, true));
                    }

                    break;
                }
                case MapId.AurumSanctum:
                {
                    var white = Art.Mat("plaster", Art.Hex("e6decc"));
                    var gold = Art.Mat("metal", Art.Hex("e8b84a"), new Color(0.35f, 0.24f, 0.05f));
                    for (int i = 0; i < 64; i++)
                    {
                        Vector3 p = RandomFree(1.2f); if (p.x > 9000) continue;
                        float h = Random.Range(2.2f, 6.5f);
                        // 45% of columns are broken: they lose the capital and are tilted.
                        bool broken = Random.value < 0.45f;
                        var m = new MeshBuilder().Tex(32);
                        m.Prism(Vector3.zero, 0.55f, 0.48f, h, 8);
                        // The capital sits just above the shaft top at h + 0.15, only on whole
                        // columns.
                        if (!broken) m.Box(new Vector3(0, h + 0.15f, 0), new Vector3(1.3f, PoolAlpha, 1.3f));
                        m.Box(new Vector3(0, 0.15f, 0), new Vector3(1.2f, PoolAlpha, 1.2f));
                        var go = Build(m, new[] { white }, p, Random.value * 360f, "marbleColumn");
                        // Broken columns get a new random yaw and up to 14° of pitch and roll,
                        // replacing Build's rotation.
                        if (broken) go.transform.rotation = Quaternion.Euler(Random.Range(-14f, 14f), Random.value * 360f, Random.Range(-14f, 14f));
                        Occlusion.Register(go, h, 0.9f);
                        World.AddCircle(p, 0.7f);
                        // Column map marks use 0.8 and 8, where the other maps' marks use 1 or 1.1
                        // and 6.
                        mapMarks.Add(new Vector4(p.x, p.z, 0.8f, 8f));
                    }

                    for (int i = 0; i < 16; i++)
                    {
                        Vector3 p = RandomFree(1.6f); if (p.x > 9000) continue;
                        var m = new MeshBuilder().Tex(32);
                        float h = Random.Range(5f, 8f);
                        // A square base, then a four-sided prism turned by π/4 so its faces line
                        // up with the base, tapering over a height of 5 to 8.
                        m.Sub(0); m.Box(new Vector3(0, PoolAlpha, 0), new Vector3(1.8f, 0.6f, 1.8f)); m.Sub(1); m.Prism(new Vector3(0, 0.6f, 0), 0.7f, 0.35f, h, 4, Mathf.PI * 0.25f);
                        // Obelisks are made under DynRoot with Art.MeshObject, not through Build,
                        // and are not marked static.
                        var go = Art.MeshObject("obelisk", m.Build("goldObelisk" + i), new[] { white, gold }, DynRoot, p, true);
                        // A glowing 0.5 cube is added as a part of the obelisk at h + 0.75, with
                        // its own new material each time.
                        HumanoidRig.Part(go.transform, new Vector3(0, h + 0.75f, 0), Vector3.one * 0.5f, Art.Mat("white", Art.Hex("fff0b0"), new Color(2.4f, 1.9f, 0.7f)), false);
                        Occlusion.Register(go, h, 1.0f); World.AddCircle(p, 1.1f);
                        // A light on every third attempt index, 0.6 above the shaft top.
                        if (i % 3 == 0) AddLight(p + Vector3.up * (h + 0.6f), Art.Hex("ffe08a"), 7, DynRoot).intensity = 1.2f;
                    }

                    // Offering braziers with glowing coals.
                    var lit = Art.Mat("white", Art.Hex("ffd870"), new Color(2.0f, 1.4f, 0.4f));
                    for (int i = 0; i < 16; i++)
                    {
                        Vector3 p = RandomFree(0.9f); if (p.x > 9000) continue;
                        var m = new MeshBuilder().Tex(32);
                        // A stand that widens at the top into a 0.35-tall bowl starting at y 0.9.
                        m.Sub(0); m.Prism(Vector3.zero, 0.38f, 0.22f, 0.9f, 8); m.Prism(new Vector3(0, 0.9f, 0), 0.22f, 0.55f, 0.35f, 10);
                        // The gold rim is on submesh 1, and submesh 2 holds the glowing coal blob;
                        // its fourth argument, 9950 + i, differs per attempt.
                        m.Sub(1); m.Prism(new Vector3(0, 1.18f, 0), 0.48f, 0.48f, 0.06f, 10);
                        m.Sub(2); m.Blob(new Vector3(0, 1.28f, 0), new Vector3(0.36f, 0.14f, 0.36f), 9950 + i, 0.08f);
                        // Three materials for the three submeshes, in order: white, gold, lit.
                        Build(m, new[] { white, gold, lit }, p, Random.value * 360f, "offeringBrazier");
                        World.AddCircle(p, 0.45f);
                    }

                    // Golden sun mosaics.
                    for (int i = 0; i < 18; i++)
                    {
                        Vector3 p = RandomFree(2f); if (p.x > 9000) continue;
                        var m = new MeshBuilder();
                        m.Prism(Vector3.zero, 0.7f, 0.7f, 0.04f, 12); // a thin disc
                        // Twelve rays alternate long (0.9) and short (0.55). The +90 added to the
                        // -angle yaw turns each box's long side outward from the centre, where the
                        // nest and sundial boxes lie along the tangent.
                        for (int r = 0; r < 12; r++) { float a = r / 12f * 3.1415927f * 2; m.Box(new Vector3(Mathf.Cos(a) * 1.25f, 0.02f, Mathf.Sin(a) * 1.25f), new Vector3(0.14f, 0.03f, r % 2 == 0 ? 0.9f : 0.55f), Quaternion.Euler(0, -a * Mathf.Rad2Deg + 90, 0)); }
                        // Raised 0.02 to sit on the ground, with no blocking circle.
                        Build(m, new[] { gold }, p + Vector3.up * 0.02f, Random.value * 360f, "sunMosaic", false);
                    }

                    break;
                }
                case MapId.ShatteredRift:
                {
                    // Pink crystals.
                    var pink = Art.Mat("ice", Art.Hex("ff8aff"), new Color(0.9f, PoolAlpha, 1.3f), 0.8f);
                    for (int i = 0; i < 90; i++)
                    {
                        Vector3 p = RandomFree(0.6f); if (p.x > 9000) continue;
                        float s = Random.Range(0.6f, 2.2f);
                        // Same pattern as the violet crystals: meshes cycle by index, and the
                        // blocking circle grows with scale.
                        Place(crystalMeshes[i % crystalMeshes.Length], new[] { pink }, p, Random.value * 360f, s,
                            true); World.AddCircle(p, 0.35f * s);
                    }

                    // Floating islands (drift).
                    var rockM = Art.Mat("obsidian", Art.Hex("4a3a6a"), new Color(0.12f, 0.02f, 0.18f));
                    // DN sets how many floating islands are tried.
                    for (int i = 0; i < DN; i++)
                    {
                        // Clearance 0 asks only for a free point, since the islands float above
                        // the ground.
                        Vector3 p = RandomFree(0f); if (p.x > 9000) continue;
                        float lift = Random.Range(2.5f, 9f);
                        var m = new MeshBuilder().Tex(32);
                        // The island body's fourth argument is 7000 + i, different for each
                        // attempt.
                        m.Blob(Vector3.zero, new Vector3(Random.Range(1f, 2.6f), 0.6f, Random.Range(1f, 2.6f)),
                            7000 + i, 0.2f, true);
                        // xf flips the next prism upside down and lowers it 0.9, so it hangs
                        // beneath the island as a spike.
                        m.xf = Matrix4x4.TRS(new Vector3(0, -0.9f, 0), Quaternion.Euler(180, 0, 0), Vector3.one);
                        m.Prism(Vector3.zero, 0.9f, 0.05f, 1.8f, 5);
                        var go = Art.MeshObject("isle", m.Build("floatIsle" + i), rockM, DynRoot,
                            p + Vector3.up * lift, false);
                        // Each island is added as a spectacle with kind 4, its spawn position as
                        // basePos and a random phase from 0 to 6. No blocking circle is added.
                        spectacles.Add(new Spectacle { t = go.transform, kind = 4, basePos = go.transform.position, phase = Random.value * 6 });
                        Occlusion.Register(go, 1.4f, 2.2f);
                        // Every fifth index gets a light passed the island's own transform, in the
                        // slot other lights fill with DynRoot.
                        if (i % 5 == 0) AddLight(go.transform.position, Art.Hex("ff6aff"), 7, go.transform).intensity =
                            1.2f;
                    }

                    // Monoliths.
                    var glyph = Art.Mat("white", Art.Hex("e08aff"), new Color(1.4f, 0.4f, 2.2f));
                    for (int i = 0; i < 18; i++)
                    {
                        Vector3 p = RandomFree(1.2f); if (p.x > 9000) continue;
                        var m = new MeshBuilder().Tex(32);
                        float h = Random.Range(2.6f, 4.6f);
                        // The slab is a box centred at h/2, so it stands on the ground with height
                        // h.
                        m.Sub(0); m.Box(new Vector3(0, h * 0.5f, 0), new Vector3(1.0f, h, 0.5f));
                        m.Sub(1);
                        // Four glyph bars at y = 0.6 + r * 0.2h; h = 4 puts them at 0.6, 1.4, 2.2
                        // and 3.0. At z 0.26 they sit just in front of the slab's 0.25 half-depth.
                        for (int r = 0; r < 4; r++)
                            m.Box(new Vector3(Random.Range(-0.25f, 0.25f), 0.6f + r * h * 0.2f, 0.26f),
                                new Vector3(Random.Range(0.18f, 0.4f), 0.08f, 0.02f));
                        var go = Build(m, new[] { rockM, glyph }, p, Random.value * 360f, "riftMonolith");
                        // The tilt is multiplied onto Build's yaw, up to 14° each way.
                        go.transform.rotation *= Quaternion.Euler(Random.Range(-14f, 14f), 0, Random.Range(-14f, 14f));
                        World.AddCircle(p, 0.6f); Occlusion.Register(go, h, 1f);
                    }

                    // Glowing rift tears.
                    var beam = Art.GlowMat("lightshaft", new Color(1.4f, 0.5f, 2.2f, 0.55f));
                    for (int i = 0; i < 16; i++)
                    {
                        Vector3 p = RandomFree(0.8f); if (p.x > 9000) continue;
                        var m = new MeshBuilder();
                        // Height 1.6 to 2.8 and half-width W2 from 0.12 to 0.22.
                        float h = Random.Range(1.6f, 2.8f); float W2 = Random.Range(0.12f, 0.22f);
                        // Two planes at 0° and 90° cross each other so the tear has width from any
                        // side.
                        for (int k = 0; k < 2; k++)
                        {
                            var q = Quaternion.Euler(0, k * 90f, 0);
                            var a = q * new Vector3(-W2, 0, 0);
                            var b = q * new Vector3(W2, 0, 0);
                            // Each plane gets two quads with the same corners in opposite order,
                            // one for each face, so it shows from both sides.
                            m.QuadUV(a, a + Vector3.up * h, b + Vector3.up * h, b, new Vector2(0, 0), new Vector2(0, 1),
                                new Vector2(1, 1), new Vector2(1, 0));
                            m.QuadUV(b, b + Vector3.up * h, a + Vector3.up * h, a, new Vector2(1, 0), new Vector2(1, 1),
                                new Vector2(0, 1), new Vector2(0, 0));
                        }

                        // Lifted 0.4 to 1.2 above the spot; the rotation replaces any default with
                        // a random yaw and up to 10° of tilt.
                        Art.MeshObject("riftTear", m.Build("riftTear" + i), beam, DynRoot,
                            p + Vector3.up * Random.Range(0.4f, 1.2f), false).transform.rotation =
                            Quaternion.Euler(Random.Range(-10f, 10f), Random.value * 360f, Random.Range(-10f, 10f));
                    }

                    break;
                }
            }
        }
    }
}
