/*
 * Builds a walled, square city around the origin, plus the props and creatures inside it. Each
 * piece follows the same steps: box and prism geometry goes into a MeshBuilder, with one sub-mesh
 * slot for each entry of the material array. Build or Art.MeshObject turns it into an object,
 * which is usually registered with Occlusion and given a World.AddBox or AddCircle footprint.
 * BuildCity places every element, using the Barrel and Tower helpers and others. Because the
 * clutter loop checks World.Blocked, any footprints it must avoid have to be registered before
 * that loop runs. Sizes come from Random, and so do some yaws, so results vary from one call to
 * the next.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;
namespace Jalsafen
{
    public static partial class WorldGen
    {
        /// <summary>
        /// Everything is laid out relative to World.SafeHalf, which is the distance from the centre
        /// to each wall line. The four gates sit where the avenues meet the walls.
        /// </summary>
        static void BuildCity()
        {
            float half = World.SafeHalf;
            CityPalette();
            var wall = Art.Mat("brick");
            Material stone = citySlate;
            var roofM = Art.Mat("roof");
            var wood = Art.Mat("wood");
            // ---- outer wall: 2 segments per side, gate passage in the middle ----
            var trades = new[] { CityTrade.Alchemist, CityTrade.Baker, CityTrade.Weaver, CityTrade.Jeweler, CityTrade.Smith, CityTrade.Herbalist, CityTrade.Scribe };
            // Each side is the +z wall (at z = half) turned by 0, 90, 180 or 270 degrees about the
            // centre, so every local +z offset below points outward from the city.
            for (int side = 0; side < 4; side++)
            {
                float yaw = side * 90f;
                var rot = Quaternion.Euler(0, yaw, 0);
                for (int seg = -1; seg <= 1; seg += 2)
                {
                    // Each segment runs from the gate edge at 3.6 out to the corner at half, which
                    // leaves a 7.2-wide passage. For example, with half = 20 the length is 16.4
                    // and the centre sits at 3.6 + 8.2 = 11.8, so the segment spans 3.6 to 20.
                    float len = half - 3.6f;
                    var p = rot * new Vector3(seg * (3.6f + len / 2f), 0, half);
                    var b = new MeshBuilder().Tex(32);
                    b.Box(new Vector3(0, 1.8f, 0), new Vector3(len, 3.6f, 1.4f));
                    b.Box(new Vector3(0, 0.25f, 0), new Vector3(len + 0.2f, 0.5f, 1.7f)); // plinth overhang
                    // Merlons are spaced 1.3 apart, in two rows at z ±0.5, one on each face of the
                    // 1.4-thick wall. The loop starts 0.4 in from one end and stops 0.3 short of
                    // the other, so no merlon hangs past the ends.
                    for (float x = -len / 2 + 0.4f; x < len / 2 - 0.3f; x += 1.3f)
                    {
                        b.Box(new Vector3(x, 3.85f, 0.5f), new Vector3(0.6f, 0.5f, 0.4f));
                        b.Box(new Vector3(x, 3.85f, -0.5f), new Vector3(0.6f, 0.5f, 0.4f));
                    }
                    var obj = Build(b, new[] { wall }, p, yaw, "wall", true);
                    Occlusion.Register(obj, 4.2f, len * 0.5f, 1f);
                    // The blocker covers the wall body (len by 1.4) at the same yaw. The slightly
                    // wider plinth is not included.
                    World.AddBox(p, new Vector2(len, 1.4f), yaw);
                    // pendants
                    var pb = new MeshBuilder().Tex(16);
                    // Sub-mesh 0 is the purple cloth. Sub-mesh 1 is the gold emblem, set 0.05
                    // toward the wall so it is not coplanar with the cloth.
                    pb.Sub(0); pb.Box(new Vector3(0, 0, 0), new Vector3(1.0f, 1.8f, 0.06f));
                    pb.Sub(1); pb.Box(new Vector3(0, 0.1f, -0.05f), new Vector3(0.4f, 0.4f, 0.04f));
                    var ban = Build(pb, new[] { Art.Mat("cloth", Art.Hex("4b2a7a")), Art.Mat("cloth", Art.Hex("f0c14b"), Art.Hex("3a2a00") * 1f) },
                                    rot * new Vector3(seg * (3.6f + len * 0.5f), 2.4f, half + 0.75f), yaw, "banner", false);
                    Occlusion.Register(ban, 3.4f, len * 0.5f, 1f);
                }
                // towers either side of the gate
                for (int s = -1; s <= 1; s += 2)
                    Tower(rot * new Vector3(s * (3.6f + 0.9f), 0, half), 1.7f, 5.8f, roofM);
                // gate arch over the passage
                var a = new MeshBuilder().Tex(32);
                // The arch is 7.2 wide, matching the gap between the two segments. It spans
                // heights 4.2 to 5.6, sitting on top of the 3.6-high walls.
                a.Box(new Vector3(0, 4.9f, 0), new Vector3(7.2f, 1.4f, 1.6f));
                Build(a, new[] { wall }, rot * new Vector3(0, 0, half), yaw, "arch", true);
                // lamps either side of the street
                for (int s = -1; s <= 1; s += 2) CityLamp(rot * new Vector3(s * 3.1f, 0, half - 1.5f), 2.2f);
            }
            // corner towers
            for (int x = -1; x <= 1; x += 2)
                for (int z = -1; z <= 1; z += 2)
                    Tower(new Vector3(x * half, 0, z * half), 2.7f, 7.4f, stone);
            // central plaza fountain
            var fb = new MeshBuilder().Tex(32);
            // The basin is an octagon of radius 3.4 and height 0.8, turned by π/8. Above it come a
            // tapering stem from 0.8 to 2.4 and a bowl at 2.3.
            fb.Prism(Vector3.zero, 3.4f, 3.4f, 0.8f, 8, Mathf.PI / 8f, true);
            fb.Prism(new Vector3(0, 0.8f, 0), 0.6f, 0.45f, 1.6f, 6, 0f, true);
            fb.Prism(new Vector3(0, 2.3f, 0), 1.2f, 1.4f, 0.35f, 8, 0, true);
            Build(fb, new[] { Art.Mat("brick", Art.Hex("dcd6ea"), default, 0.05f) }, Vector3.zero, 0, "fountain", true);
            // water surface
            var fw = new MeshBuilder().Tex(32);
            // The water disc has radius 3.0, fitting inside the basin. It is lifted to 0.81, just
            // above the basin top at 0.8.
            fw.Prism(Vector3.zero, 3.0f, 3.0f, 0.02f, 8, Mathf.PI / 8f, true);
            // WaterMat is created only once and then kept. It is a new Material instance, so
            // changes made to it do not touch the material Art.Mat returned.
            if (!WaterMat) WaterMat = new Material(Art.Mat("water", Color.white, Art.Hex("0b2236"), 0.6f));
            Art.MeshObject("fountainWater", fw.Build("fw"), WaterArt.Fountain(Vector3.zero, 3.0f, WaterMat), DynRoot, Vector3.up * 0.81f);
            // The blocker radius 3.5 reaches slightly past the 3.4 basin.
            World.AddCircle(Vector3.zero, 3.5f);
            // Shard of Meridian (the hero set-piece)
            var cb = new MeshBuilder();
            // Two hexagonal cones meet point-out at y = 0: the lower one spans -0.85 to 0 and the
            // upper one 0 to 1.15, forming a double-pointed crystal. The object is then raised to
            // 3.9.
            cb.Prism(new Vector3(0, -0.85f, 0), 0f, 0.44f, 0.85f, 6, 0.524f, true);
            cb.Prism(Vector3.zero, 0.44f, 0f, 1.15f, 6, 0.524f, true);
            var crystal = Art.MeshObject("Crystal", cb.Build("crystal"),
                Art.Mat("white", Art.Hex("c2a8ff"), new Color(0.75f, 0.5f, 1.9f), 0.05f), DynRoot, Vector3.up * 3.9f);
            Crystal = crystal.transform;
            // The light is parented to the crystal transform, so it follows the crystal if the
            // crystal is moved.
            AddLight(crystal.transform.position, Art.Hex("c8b0ff"), 12f, crystal.transform).intensity = 2.5f;
            mapMarks.Add(new Vector4(0, 0, 3.4f, 7f));
            // residential quarters in the four mid-quadrants
            int qhouse = 0;
            // The loops cover four quadrants times four slots, but every zs > 0 pass is skipped.
            // Only the two -z quadrants receive houses, so at most eight are placed.
            for (int xs = -1; xs <= 1; xs += 2) for (int zs = -1; zs <= 1; zs += 2)
                foreach (var c in new[] { new Vector2(8.5f, 8f), new Vector2(ArenaR, 7.5f), new Vector2(8f, ArenaR), new Vector2(16.5f, 16.5f) })
                {
                    // In the (-,-) quadrant, any slot with x above 15 and z below 9 is left empty.
                    if (xs < 0 && zs < 0 && c.x > 15f && c.y < 9f) continue; // slot at the -,- spoke corner stays free
                    if (zs > 0) continue; // northern half stays clear
                    var p = new Vector3(xs * c.x, 0, zs * c.y);
                    float hw = Random.Range(4.2f, 5.6f), hd = Random.Range(3.8f, 4.8f);
                    // A slot that lies further out along z than along x faces sideways: 270
                    // degrees on the +x side, 90 on the -x side. Otherwise it faces 0, because zs
                    // is always negative by this point. For example, (8.5, 8) gives yaw 0.
                    float yaw = Mathf.Abs(c.x) < Mathf.Abs(c.y) ? (xs > 0 ? 270 : 90) : (zs > 0 ? 180 : 0);
                    float hh = Random.Range(2.8f, 3.6f);
                    // qhouse counts only the houses actually placed, so the seven trades repeat in
                    // order across them.
                    LumenHouse(p, hw, hd, yaw, qhouse, trades[qhouse % trades.Length]);
                    qhouse++;
                }
            // market stalls in the spoke arms
            var awnCols = new[] { Art.Hex("a8443c"), Art.Hex("4a4f8f"), Art.Hex("d6a347"), Art.Hex("6f8f58") };
            Vector3[] stalls = { new Vector3(-6.5f, 0, 4.5f), new Vector3(6.5f, 0, 4.5f), new Vector3(6.5f, 0, -5f), new Vector3(-6.5f, 0, -5.5f) };
            for (int i = 0; i < stalls.Length; i++)
            {
                var b = new MeshBuilder().Tex(32);
                b.Sub(0);
                // Four posts stand at (±1.2, ±0.8), with k below 2 on the -z side.
                for (int k = 0; k < 4; k++) b.Box(new Vector3((k % 2 == 0 ? -1 : 1) * 1.2f, 1.1f, k < 2 ? -0.8f : 0.8f), new Vector3(0.15f, 2.2f, 0.15f));
                b.Box(new Vector3(0, 0.8f, -0.3f), new Vector3(2.5f, 0.15f, 1.2f)); // counter
                b.Sub(1);
                // The awning is tipped 10 degrees about x so it slopes over the counter.
                b.Box(new Vector3(0, 2.3f, 0), new Vector3(2.9f, 0.15f, 2.2f), Quaternion.Euler(10, 0, 0));
                b.Sub(2);
                // The seed 600 + k + 7i is different for each of the 20 goods blobs, so no two
                // stalls show the same shapes. Sub-mesh 2 takes the colour two places along from
                // the awning colour.
                for (int k = 0; k < 5; k++) b.Blob(new Vector3(-0.9f + k * 0.45f, 1.0f, -0.3f), new Vector3(0.2f, 0.16f, 0.2f), 600 + k + i * 7, 0.15f);
                Build(b, new[] { wood, Art.Mat("cloth", awnCols[i]), Art.Mat("cloth", awnCols[(i + 2) % 4]) }, stalls[i], i < 2 ? 180f : 0f, "stall", true);
                // The 2.6 by 1.8 footprint covers the 2.4 by 1.6 post spread and is placed at yaw
                // 0. The post layout looks the same after a 180-degree turn, so it matches both
                // stall facings.
                World.AddBox(stalls[i], new Vector2(2.6f, 1.8f), 0f);
            }
            // streets
            CityAvenues(half);
            // This places four lamps at each end of the avenues, 12 from the centre and 3.1 to
            // either side of each street.
            for (int k = -1; k <= 1; k += 2)
            {
                CityLamp(new Vector3(3.1f, 0, k * 12f), 2.6f); CityLamp(new Vector3(-3.1f, 0, k * 12f), 2.6f);
                CityLamp(new Vector3(k * 12f, 0, 3.1f), 2.6f); CityLamp(new Vector3(k * 12f, 0, -3.1f), 2.6f);
            }
            // clutter: barrels, sacks
            for (int i = 0; i < 26; i++)
            {
                Vector3 q = new Vector3(Random.Range(-21f, 21f), 0, Random.Range(-21f, 21f));
                // A spot is rejected if it is within 4 of either axis (the avenues), within 9 of
                // the centre, or already blocked. Each placed barrel adds its own 0.45 circle, so
                // later draws keep clear of it.
                if (Mathf.Abs(q.x) < 4 || Mathf.Abs(q.z) < 4 || q.magnitude < 9f || World.Blocked(q, 0.8f)) continue;
                // Round or square follows the parity of the attempt index, not the number of
                // barrels actually placed.
                Barrel(q, wood, i % 2 == 0);
            }
            // landmarks: Cathedral, Inn
            Cathedral(new Vector3(14.5f, 0, 15));
            Inn(new Vector3(-14f, 0, 15.2f));
            // extra life: hero statue, compass, planters, well, braziers
            HeroStatue();
            ShardCompass();
            // Four planters are placed at (±4.4, ±7.6).
            for (int x = -1; x <= 1; x += 2) for (int z = -1; z <= 1; z += 2) Planter(new Vector3(x * 4.4f, 0, z * 7.6f));
            CityWell(new Vector3(-8.2f, 0, 7.2f));
            // green verges
            CityGreen(new Vector3(-19.6f, 0, 6.4f), 1.3f, 3); CityGreen(new Vector3(18.6f, 0, 5.6f), 1.3f, 5);
            CityGreen(new Vector3(-20.6f, 0, -3.6f), 1.15f, 7); CityGreen(new Vector3(20.6f, 0, -3.4f), 1.15f, 2);
            for (int s = 0; s < 4; s++)
            {
                var rot = Quaternion.Euler(0, s * 90f, 0);
                // Two braziers stand 2.4 outside each gate, 2.6 to either side of the passage.
                for (int ex = -1; ex <= 1; ex += 2) Brazier(rot * new Vector3(ex * 2.6f, 0, half + 2.4f));
            }
            NoticeBoard(new Vector3(0, 0, -5.4f), 0f, wood);
            Cart(new Vector3(-10.8f, 0, -4.3f), 75f, wood);
            Crates(new Vector3(10.4f, 0, 4.6f), wood); Crates(new Vector3(-9f, 0, 8.6f), wood); Crates(new Vector3(8.6f, 0, -8.6f), wood);
            Bench(new Vector3(4.6f, 0, 0.2f), 270f, wood); Bench(new Vector3(-4.6f, 0, 0.2f), 90f, wood); Bench(new Vector3(0.2f, 0, 4.6f), 180f, wood);
            // banner strings
            Bunting(new Vector3(-2.8f, 0, 12), new Vector3(2.8f, 0, 12), 3.0f);
            Bunting(new Vector3(-2.8f, 0, -12), new Vector3(2.8f, 0, -12), 3.0f);
            Bunting(new Vector3(12, 0, -2.8f), new Vector3(12, 0, 2.8f), 3.0f);
            Bunting(new Vector3(-12, 0, -2.8f), new Vector3(-12, 0, 2.8f), 3.0f);
            Bunting(new Vector3(-6.5f, 0, 4.5f), new Vector3(6.5f, 0, 4.5f), 3.4f);
            // fountain centrepiece
            var sprayObj = new GameObject("FountainSpray");
            // The object is parented first and then given a world position of 2.6, so the height
            // does not depend on where DynRoot is.
            sprayObj.transform.SetParent(DynRoot, false);
            sprayObj.transform.position = Vector3.up * 2.6f;
            sprayObj.AddComponent<FountainSpray>();
            PlazaPigeons.Create(Vector3.zero, 4.6f, 8.5f, 10);

            // Critters get random spots within ±18 on each axis, with no World.Blocked check.
            for (int i = 0; i < 6; i++)
                Critter.Spawn(new Vector3(Random.Range(-18f, 18f), 0f, Random.Range(-18f, 18f)), MapId.LumenVale, true);

            // avenue trees
            foreach (var t in new[] { new Vector3(-12, 0, -12), new Vector3(12, 0, 12), new Vector3(-12, 0, 13), new Vector3(13, 0, -12) })
            {
                // Random.Range with integer limits excludes the upper one, so the index is 0 to 4
                // and roundTrees must hold at least five meshes.
                Place(roundTrees[Random.Range(0, 5)], new[] { Art.Mat("bark"), Art.Mat("leaves") }, t, Random.value * 360, 0.85f, true);
                World.AddCircle(t, 0.5f);
            }
            // fencing along the west strip
            var fb2 = new MeshBuilder().Tex(32);
            // Six posts stand 1.4 apart, from x = 0 to x = 7.0. The two 7.2-long rails are centred
            // at 3.5, so they span -0.1 to 7.1 and overlap both end posts.
            for (int k = 0; k <= 5; k++) fb2.Box(new Vector3(k * 1.4f, 0.5f, 0), new Vector3(0.15f, 1.0f, 0.15f));
            fb2.Box(new Vector3(3.5f, 0.75f, 0), new Vector3(7.2f, 0.12f, 0.08f));
            fb2.Box(new Vector3(3.5f, 0.4f, 0), new Vector3(7.2f, 0.12f, 0.08f));
            Build(fb2, new[] { wood }, new Vector3(-20.5f, 0, -12.5f), 0, "fence", true);
        }

        /// <summary>
        /// Both shapes have a 0.45 footprint radius.
        /// </summary>
        static void Barrel(Vector3 p, Material wood, bool round)
        {
            var b = new MeshBuilder().Tex(32);
            if (round)
            {
                b.Prism(Vector3.zero, 0.42f, 0.42f, 0.9f, 8, 0, true);
                b.Prism(new Vector3(0, 0.3f, 0), 0.45f, 0.45f, 0.08f, 8, 0, false); // lid tone on top
            }
            else b.Box(new Vector3(0, 0.4f, 0), new Vector3(0.8f, 0.8f, 0.8f));
            // The octagon repeats every 45 degrees and the box every 90, so a random yaw from 0 to
            // 90 covers every distinct facing of both.
            Build(b, new[] { wood }, p, Random.value * 90, "barrel", true);
            World.AddCircle(p, 0.45f);
        }
        /// <summary>
        /// Material slots: 0 brick wall and modillions, 1 roof for the cap, 2 dark glowing quoins,
        /// 3 metal pole, 4 purple pennant.
        /// </summary>
        static void Tower(Vector3 p, float r, float h, Material roof)
        {
            var b = new MeshBuilder().Tex(32);
            b.Sub(0);
            // The wall flares from 1.08r at ground level to r at the top.
            b.Prism(Vector3.zero, r * 1.08f, r, h, 8, Mathf.PI / 8f, true); // wall, flared base
            // modillions under the cap
            for (int k = 0; k < 8; k++)
            {
                float ya = k * Mathf.PI / 4f;
                // Eight cubes sit at radius 0.95r, one every 45 degrees. Each is turned by -ya so
                // it faces outward.
                b.Box(new Vector3(Mathf.Cos(ya) * r * 0.95f, h + 0.3f, Mathf.Sin(ya) * r * 0.95f), new Vector3(0.6f, 0.6f, 0.6f), Quaternion.Euler(0, -ya * Mathf.Rad2Deg, 0));
            }
            b.Sub(2);
            // quoins
            for (int k = 0; k < 4; k++)
            {
                // The 45-degree offset puts the four quoins between the cap's faces, at 0.62 of
                // the height.
                float ya = k * Mathf.PI / 2f + Mathf.PI / 4f;
                b.Box(new Vector3(Mathf.Cos(ya) * r * 1.01f, h * 0.62f, Mathf.Sin(ya) * r * 1.01f), new Vector3(0.25f, 0.8f, 0.25f));
            }
            b.Sub(1);
            b.Prism(new Vector3(0, h + 0.55f, 0), r * 1.2f, 0f, r * 1.5f, 8, Mathf.PI / 8f, true); // conical cap
            // For example, a gate tower (r = 1.7, h = 5.8) has its cap top at 5.8 + 0.55 + 2.55 =
            // 8.9. The pole then runs from 8.9 to 10.5, and the pennant is centred at 10.2.
            float capTop = h + 0.55f + r * 1.5f; // flag above the conical cap so it doesn't get swallowed
            b.Sub(3);
            b.Box(new Vector3(0, capTop + 0.8f, 0), new Vector3(0.08f, 1.6f, 0.08f)); // flag pole
            b.Sub(4);
            b.Box(new Vector3(0.5f, capTop + 1.3f, 0), new Vector3(0.9f, 0.5f, 0.04f)); // pennant
            var obj = Build(b, new[] { Art.Mat("brick"), roof, Art.Mat("white", Art.Hex("1c1a24"), Art.Hex("ffb347") * 0.6f),
                                       Art.Mat("metal", Art.Hex("3a3a44")), Art.Mat("cloth", Art.Hex("4b2a7a")) }, p, 0, "tower", true);
            // The height passed is the cap top plus 0.45 (9.35 in the gate example).
            Occlusion.Register(obj, h + r * 1.5f + 1f, r + 0.6f, -1f);
            World.AddCircle(p, r + 0.1f);
            mapMarks.Add(new Vector4(p.x, p.z, r, 6f));
        }
        /// <summary>
        /// The front is local -z: the door, mat, porch, braces, shutters and flowerboxes are all
        /// offset to -d/2. Material slots: 0 plaster, 1 wood, 2 roof, 3 glowing windows, 4 brick
        /// chimney and mat, 5 tinted shutters, 6 blooms.
        /// </summary>
        static void House(Vector3 p, float w, float d, float h, float yaw, Material roof)
        {
            var b = new MeshBuilder().Tex(32);
            b.Sub(0);
            b.Box(new Vector3(0, h / 2f, 0), new Vector3(w, h, d)); // plaster wall
            b.Sub(1);
            float t = 0.2f;
            for (int k = 0; k < 4; k++)
                b.Box(new Vector3((k % 2 == 0 ? -1 : 1) * (w / 2f), h / 2f, (k < 2 ? -1 : 1) * (d / 2f)), new Vector3(t * 1.4f, h, t * 1.4f));
            b.Box(new Vector3(0, h - 0.1f, -d / 2f - 0.02f), new Vector3(w, t, t));
            b.Box(new Vector3(0, h * 0.5f, -d / 2f - 0.02f), new Vector3(w, t * 0.8f, t));
            b.Box(new Vector3(0, 0.15f, 0), new Vector3(w + 0.2f, 0.3f, d + 0.2f)); // plinth
            b.Box(new Vector3(0, 0.9f, -d / 2f - 0.05f), new Vector3(1f, 1.8f, 0.12f));
            b.Sub(2);
            // authored roof mesh, picked by position and tilted to its slope; kit gable if absent.
            int roofV = Mathf.Abs((int)(p.x * 3f + p.z * 7f)) % 3;
            float slope = 0.36f + roofV * 0.05f;
            // The authored roof is placed at yaw + 90 further down, so its x scale follows the
            // depth d and its z scale follows the width w. The y scale of 1.6 / slope grows as the
            // slope gets smaller.
            var roofMesh = AuthoredMesh("env_city_roof_" + roofV, new Vector3(((d + 0.7f) / 1.10f), (1.6f / slope), ((w + 0.7f) / 1.16f)));
            // The gable is only added into slot 2 when there is no authored mesh. That way a house
            // never gets both roofs.
            if (!roofMesh) b.Gable(new Vector3(0, h, 0), w, d, 1.6f, 0.35f); // gap → the original kit gable
            // windows
            b.Sub(3);
            b.Box(new Vector3(-w * 0.3f, h * 0.62f, -d / 2f - 0.04f), new Vector3(0.6f, 0.6f, 0.08f));
            b.Box(new Vector3(w * 0.3f, h * 0.62f, -d / 2f - 0.04f), new Vector3(0.6f, 0.6f, 0.08f));
            b.Box(new Vector3(w / 2f + 0.04f, h * 0.62f, 0), new Vector3(0.08f, 0.6f, 0.6f));
            b.Sub(4);
            // chimney
            b.Box(new Vector3(w * 0.28f, h + 1.4f, d * 0.15f), new Vector3(0.5f, 1.6f, 0.5f));
            b.Box(new Vector3(w * 0.28f, h + 2.25f, d * 0.15f), new Vector3(0.62f, 0.12f, 0.62f));
            // cross-braced timbers on the front wall
            b.Sub(1);
            for (int side = -1; side <= 1; side += 2)
            {
                float x = side * w * 0.3f;
                // Each brace spans 0.3w across and about 0.45h up, crossed as an X. For example,
                // with w = 5 and h = 3 the angle is atan2(1.35, 1.5) ≈ 42 degrees and the length
                // is √(2.25 + 1.8) ≈ 2.0.
                float dh = Mathf.Atan2(h * 0.45f, w * 0.3f) * Mathf.Rad2Deg;
                b.Box(new Vector3(x, h * 0.27f, -d / 2f - 0.05f), new Vector3(Mathf.Sqrt(w * w * 0.09f + h * h * 0.2f), 0.12f, 0.08f), Quaternion.Euler(0, 0, dh));
                b.Box(new Vector3(x, h * 0.27f, -d / 2f - 0.05f), new Vector3(Mathf.Sqrt(w * w * 0.09f + h * h * 0.2f), 0.12f, 0.08f), Quaternion.Euler(0, 0, -dh));
            }
            // porch posts, canopy and a welcome mat
            b.Box(new Vector3(-0.58f, 0.95f, -d / 2f - 0.08f), new Vector3(0.14f, 1.9f, 0.14f));
            b.Box(new Vector3(0.58f, 0.95f, -d / 2f - 0.08f), new Vector3(0.14f, 1.9f, 0.14f));
            b.Box(new Vector3(0, 1.92f, -d / 2f - 0.08f), new Vector3(1.3f, 0.14f, 0.14f));
            b.Box(new Vector3(0, 2.25f, -d / 2f - 0.45f), new Vector3(1.6f, 0.08f, 0.8f), Quaternion.Euler(-18, 0, 0));
            b.Sub(4);
            b.Box(new Vector3(0, 0.08f, -d / 2f - 0.45f), new Vector3(1.4f, 0.16f, 0.6f)); // mat
            b.Sub(5);
            for (int side = -1; side <= 1; side += 2)
            {
                float x = side * w * 0.3f;
                b.Box(new Vector3(x - 0.42f, h * 0.62f, -d / 2f - 0.06f), new Vector3(0.22f, 0.66f, 0.05f)); // shutters
                b.Box(new Vector3(x + 0.42f, h * 0.62f, -d / 2f - 0.06f), new Vector3(0.22f, 0.66f, 0.05f));
                b.Box(new Vector3(x, h * 0.62f - 0.4f, -d / 2f - 0.16f), new Vector3(0.75f, 0.14f, 0.22f)); // flowerbox
            }
            b.Sub(6);
            for (int side = -1; side <= 1; side += 2)
                for (int k = 0; k < 3; k++)
                    b.Box(new Vector3(side * w * 0.3f - 0.22f + k * 0.22f, h * 0.62f - 0.28f, -d / 2f - 0.16f), new Vector3(0.12f, 0.12f, 0.12f)); // blooms

            var shutterCols = new[] { Art.Hex("3a6a4a"), Art.Hex("4a5a8a"), Art.Hex("8a3a3a"), Art.Hex("6a4a7a") };
            var bloomCols = new[] { Art.Hex("ff6a8a"), Art.Hex("ffd34a"), Art.Hex("b48cff"), Art.Hex("ff8a4a") };
            // For example, p = (8.5, 0, -8) gives 59.5 - 104 = -44.5, which becomes -44, then 44 %
            // 4 = 0. That picks the first shutter and bloom colours, and since 0 is even the house
            // also gets a shop sign.
            int variant = Mathf.Abs((int)(p.x * 7f + p.z * 13f)) % 4;
            var obj = Build(b, new[] { Art.Mat("plaster"), Art.Mat("wood"), roof,
                                       Art.Mat("white", Art.Hex("ffd27a"), Art.Hex("ff9e3a") * 0.9f), Art.Mat("brick"), Art.Mat("wood", shutterCols[variant]), Art.Mat("cloth", bloomCols[variant], bloomCols[variant] * 0.25f) }, p, yaw, "house", true);
            // The radius is half the longer side plus 0.4. The separate roof object is registered
            // with the same radius.
            float capR = Mathf.Max(w, d) * 0.5f + 0.4f;
            Occlusion.Register(obj, h + 2.4f, capR, -1f);
            // the authored roof mesh
            if (roofMesh)
                Occlusion.Register(Place(roofMesh, new[] { roof }, p + Vector3.up * h, yaw + 90f, 1f, true), 2.4f, capR, -1f);
            // The footprint matches the plinth, which is 0.2 larger than the walls on each axis.
            World.AddBox(p, new Vector2(w + 0.2f, d + 0.2f), yaw);
            mapMarks.Add(new Vector4(p.x, p.z, Mathf.Max(w, d) * 0.5f, 6f));

            // hearth smoke, and a shop sign on alternate facades
            var rot = Quaternion.Euler(0, yaw, 0);
            var smokeObj = new GameObject("ChimneySmoke");
            smokeObj.transform.SetParent(DynRoot, false);
            // The smoke starts 0.15 above the chimney cap at h + 2.25. It is turned with the
            // house's yaw so it stays on the chimney whichever way the house faces.
            smokeObj.transform.position = p + rot * new Vector3(w * 0.28f, h + 2.4f, d * 0.15f);
            var se = smokeObj.AddComponent<AmbientEmitter>();
            se.kind = 3; se.radius = 0.15f; se.rate = 2.5f;
            if (variant % 2 == 0)
                ShopSign(p + rot * new Vector3(w / 2f - 0.2f, 2.6f, -d / 2f - 0.3f), yaw, variant);
        }
    }
}
