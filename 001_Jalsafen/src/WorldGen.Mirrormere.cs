/*
 * Builds the Mirrormere map's scenery inside the WorldGen partial class: the cathedral landmark,
 * the boss arena, scattered props and per-map extras. Each structure fills MeshBuilder submeshes
 * whose indices line up with the material array handed to Build or Art.MeshObject. The structure
 * is then registered with the World blockers (AddBox, AddCircle), Occlusion, MirrorSurfaces,
 * mapMarks and pois. The random placement helpers RandomFree and SeaPoint signal failure with a
 * point whose x is above 9000, and every caller skips such points. The belfry and flamingo loops
 * space themselves from the points already in pois, so whatever was added there beforehand (the
 * cathedral centre, earlier belfries) pushes new pieces away.
 */
using UnityEngine;
using UnityEngine.Rendering;
using System;
using UnityEngine.Rendering.Universal;

namespace Jalsafen
{
    public static partial class WorldGen
    {
        // ------------------------------------------------------------------ Mirrormere

        // Mirrormere landmark: a marble cathedral with twin towers, a slate roof and a rose window.
        static void BuildMirrorCathedral(Vector3 c)
        {
            // Publishes the cathedral centre through the shared Landmark field before any geometry
            // is built.
            Landmark = c;
            // Parented with worldPositionStays false and then moved to c, so this root sits at c
            // in world space and can own the cathedral pieces.
            Transform rt = new GameObject("MirrorCathedral").transform; rt.SetParent(Root, false); rt.position = c;
            // Marble and slate pass null as their third argument, while the prism, lapis and gold
            // materials below pass a Color there.
            Material marble = Art.Mat("ashlar", Art.Hex("efe9e6"), null, .05f), slate = Art.Mat("slate", Art.Hex("7a6a98"), null, .05f);
            Material silver = Art.Metal("silver", Art.Hex("e8eef8")), prism = Art.Mat("white", Art.Hex("f2c8d8"), new Color(.9f, .55f, .7f), .05f),
                lapis = Art.Mat("white", Art.Hex("bcd8f4"), new Color(.5f, .75f, 1.1f), .05f), gold = Art.Mat("white", Art.Hex("f8e0b0"), new Color(1f, .8f, .45f), .05f)
                ;
            // marble body, colonnade and twin towers
            MeshBuilder envM = new MeshBuilder().Tex(32);
            // Submesh 0 maps to marble in the array at Build. The plinth is two stacked octagons:
            // the first is .5 high from y 0 and the second starts at y .5, so its top is at 1.0.
            envM.Sub(0); envM.Prism(Vector3.zero, 11.5f, 11.2f, .5f, 8, 22.5f, true); envM.Prism(new Vector3(0, .5f, 0), 10.4f, 10.1f, .5f, 8, 22.5f, true);
            // The nave box is centred at y 5.25 and is 8.5 tall, so its bottom is at 1.0 and rests
            // exactly on the plinth. Its front face is at z 1 - 13/2 = -5.5.
            envM.Box(new Vector3(0, 5.25f, 1), new Vector3(7f, 8.5f, 13));
            // Four bays along the nave at z -3.6, -0.2, 3.2 and 6.6, each with a pier on both
            // sides.
            for (int i = 0; i < 4; i++) { float zz = -3.6f + i * 3.4f;
                for (int side = -1; side <= 1; side += 2) { envM.Box(new Vector3(side * 4.8f, 3.2f, zz), new Vector3(.7f, 4.4f, .8f));
                    // Each bay gets a pier at x ±4.8, a buttress tilted 28° on z and a pinnacle at
                    // height CombSlab. Multiplying the tilt by side mirrors the two buttresses.
                    envM.Box(new Vector3(side * 4.2f, 6.6f, zz), new Vector3(1.6f, .5f, .6f), Quaternion.Euler(0, 0, side * 28f)); envM.Prism(new Vector3(side * 4.8f, CombSlab, zz), .32f, 0, 1.6f, 4, 45); } }
            // The towers stand at x ±4.6, z -6.4 with base y 1. The 15-tall shaft is centred 7.5
            // up, so it spans 0 to 15 above that base.
            for (int s = -1; s <= 1; s += 2) { Vector3 p = new Vector3(s * 4.6f, 1f, -6.4f); envM.Box(p + new Vector3(0, 7.5f, 0), new Vector3(3.2f, 15, 3.2f));
                // k = 0..3 gives dx signs -,+,-,+ and dz signs -,-,+,+, which covers all four
                // corners at ±1.25. Each 3-tall post centred at 16.5 runs from 15 to 18 and starts
                // on the shaft top.
                for (int k = 0; k < 4; k++) { float dx = ((k % 2 == 0) ? -1 : 1) * 1.25f, dz = ((k < 2) ? -1 : 1) * 1.25f; envM.Box(p + new Vector3(dx, 16.5f, dz), new Vector3(.6f, 3f, .6f)); }
                // The cap slab centred at 18.2 rests on the post tops at 18.
                envM.Box(p + new Vector3(0, 18.2f, 0), new Vector3(3.6f, .45f, 3.6f)); }
            envM.Box(new Vector3(0, 10.9f, -5.4f), new Vector3(6.4f, 2.8f, .6f)); // front lintel
            envM.Sub(1); envM.Gable(new Vector3(0, 9.5f, 1), 7.6f, 13.4f, 4.4f, .3f); // slate roof
            // The tower cap centre is at absolute 1 + 18.2 = 19.2 and its top at 19.425, so a
            // spire base at 19.4 slightly overlaps it and leaves no gap.
            for (int s = -1; s <= 1; s += 2) envM.Prism(new Vector3(s * 4.6f, 19.4f, -6.4f), 2.3f, .05f, 7.5f, 4, 45); // tower spires
            // The gable is placed at 9.5 with 4.4 as its fourth argument, and 9.5 + 4.4 = 13.9, so
            // this small spire sits on the ridge.
            envM.Prism(new Vector3(0, 13.9f, 1), .6f, .02f, 4f, 4, 45);
            // Submesh 2 is silver: one eight-sided prism in each tower between the corner posts,
            // and a thin door panel at z -5.75, just in front of the nave face at -5.5.
            envM.Sub(2); for (int s = -1; s <= 1; s += 2) envM.Prism(new Vector3(s * 4.6f, 16.6f, -6.4f), .7f, ShaftAlpha, 1.2f, 8); envM.Box(new Vector3(0, 2.6f, -5.75f), new Vector3(2.4f, 3.2f, .12f));
            // The material order must match the Sub indices used above: 0 marble, 1 slate, 2
            // silver.
            GameObject env = Build(envM, new Material[] { marble, slate, silver }, c, 0, "mirrorCathedral");
            // worldPositionStays true keeps the world position Build gave the object while moving
            // it under the cathedral root.
            env.transform.SetParent(rt, true);
            // rose window on the facade with a gold centre, and blue panes between the side bays
            MeshBuilder rwM = new MeshBuilder().Tex(16);
            rwM.Sub(0);
            // Twelve panes at 30° steps (PI/6) on a 1.2 radius circle centred at y 9.7, each
            // rolled to its own angle. At z -5.78 they sit in front of the nave face at -5.5.
            for (int i = 0; i < 12; i++) { float ang = i * Mathf.PI / 6f; rwM.Box(new Vector3(Mathf.Cos(ang) * 1.2f, 9.7f + Mathf.Sin(ang) * 1.2f, -5.78f), new Vector3(.62f, .62f, .06f), Quaternion.Euler(0f, 0f, ang * Mathf.Rad2Deg)); }
            // The gold diamond is at z -5.79, one hundredth further out than the petals, so it
            // stays in front where they overlap.
            rwM.Sub(1); rwM.Box(new Vector3(0, 9.7f, -5.79f), new Vector3(.9f, .9f, .06f), Quaternion.Euler(0, 0, 45));
            // The lapis panes sit at z offsets bay + 1.7 (-1.9, 1.5, 4.9, 8.3), halfway between
            // the piers. Their x of ±3.54 is just outside the nave's ±3.5 side walls.
            rwM.Sub(2); for (int i = 0; i < 4; i++) for (int side = -1; side <= 1; side += 2) rwM.Box(new Vector3(side * 3.54f, 4.6f, -3.6f + i * 3.4f + 1.7f), new Vector3(.06f, 3.2f, .7f));
            // This mesh is built in local coordinates around the origin, so the next line moves it
            // to c.
            GameObject rw = Art.MeshObject("roseWindow", rwM.Build("roseWindow"), new Material[] { prism, gold, lapis }, rt);
            rw.transform.position = c;
            // The movement blocker matches the nave: it is centred at z + 1 with the plinth-scale
            // footprint.
            World.AddBox(c + new Vector3(0f, 0f, 1f), new Vector2(9.6f, 13f));
            // The tower shafts are 3.2 square, with a half-diagonal of about 2.26, so a 2.4 circle
            // covers each one.
            World.AddCircle(c + new Vector3(-4.6f, 0f, -6.4f), 2.4f); World.AddCircle(c + new Vector3(4.6f, 0f, -6.4f), 2.4f);
            // MirrorSurfaces entries pack world x and z into the first two components and a
            // per-structure third value: 10 here, 2.2 for pillars and 2.8 for arches.
            Occlusion.Register(env, 26f, 9f); MirrorSurfaces.Add(new Vector3(c.x, c.z + 1f, 10f));
            // The effect component lives on the cathedral root and receives the same prism, lapis
            // and gold materials as the rose window.
            var cfx = rt.gameObject.AddComponent<MirrorCathedralFx>(); cfx.Build(c, 15f, prism, lapis, gold);
            // The facade light is parented to DynRoot rather than the cathedral root, and its
            // reference is handed to the effect through glow.
            Light wl = AddLight(c + new Vector3(0, 6f, -7.5f), Art.Hex("f8d8e8"), 22f, DynRoot); wl.intensity = 2.2f; cfx.glow = wl;
            Reflect(env); Reflect(rw);
            // Adding c to pois makes the belfry and flamingo placement loops keep their distance
            // from the cathedral.
            mapMarks.Add(new Vector4(c.x, c.z, 4.5f, 7)); pois.Add(c);
        }
        // Boss arena: a ring of mirror pillars, four hanging prisms on pedestals
        // and a twofold throne at the far end
        static void BuildMirrorArena()
        {
            Vector3 arenaC = ArenaCenter;
            Material stoneArena = Art.Mat("ashlar", Art.Hex("efe9e6"), null, .05f), metalArena = Art.Metal("silver", Art.Hex("e6ecf6")),
                saltArena = Art.Mat("ice", Art.Hex("dcecff"), new Color(.3f, .4f, .58f), 0.95f), prism = Art.Mat("white", Art.Hex("9cc7e8"), new Color(1.4f, 2f, 2.8f), .05f),
                onyxLit = Art.Mat("ice", Art.Hex("cfe4ff"), new Color(.25f, .35f, .55f), 0.95f);
            // Twelve slots 30° apart with index 9 skipped, so 11 pillars are built. Slot 9 is at
            // 270°, the -z side, opposite the throne at +12.8 z.
            for (int i = 0; i < 12; i++)
                if (i != 9) {
                    float a = i / 12f * Mathf.PI * 2f; Vector3 p = arenaC + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 17.2f;
                    MeshBuilder pillarM = new MeshBuilder().Tex(32);
                    // The base, shaft and capital stack exactly: .35, then .35 + 5.6 = 5.95, then
                    // 5.95 + .3 = 6.25, where the metal tip on the next line begins.
                    pillarM.Sub(0); pillarM.Prism(Vector3.zero, .95f, .85f, .35f, 8, 22.5f, true); pillarM.Prism(new Vector3(0, .35f, 0), .62f, .55f, 5.6f, 8, 22.5f, true); pillarM.Prism(new Vector3(0, 5.95f, 0), .85f, .8f, .3f, 8, 22.5f, true);
                    pillarM.Sub(1); pillarM.Prism(new Vector3(0, 6.25f, 0), .32f, 0, 1.1f, 4, 45); pillarM.Box(new Vector3(0, .36f, 0), new Vector3(1.4f, .06f, 1.4f)); pillarM.Sub(2);
                    // The salt panel sits on the local +z face at .62, just beyond the shaft
                    // radius.
                    pillarM.Box(new Vector3(0, 3.1f, .62f), new Vector3(.9f, 3.6f, .08f)); pillarM.Sub(3);
                    pillarM.Box(new Vector3(0, 5.2f, .66f), new Vector3(.5f, .12f, .04f)); pillarM.Box(new Vector3(0, 1, .66f), new Vector3(.5f, .12f, .04f));
                    // The yaw Atan2(dx, dz) turns each pillar's local +z, the side with the panel,
                    // toward the arena centre.
                    GameObject cg = Build(pillarM, new Material[] { stoneArena, metalArena, saltArena, prism }, p, Mathf.Atan2(arenaC.x - p.x, arenaC.z - p.z) * Mathf.Rad2Deg, "mirrorPillar");
                    Occlusion.Register(cg, 7.2f, 1.1f);
                    World.AddCircle(p, 1f); MirrorSurfaces.Add(new Vector3(p.x, p.z, 2.2f)); mapMarks.Add(new Vector4(p.x, p.z, 1, 6));
                }
            for (int i = 0; i < 4; i++) {
                // The (i + .5) offset puts the four pedestals at 45°, 135°, 225° and 315° on a
                // 13.5 ring.
                float a = (i + .5f) / 4f * Mathf.PI * 2f;
                Vector3 p = arenaC + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 13.5f;
                MeshBuilder pedestalM = new MeshBuilder().Tex(32);
                pedestalM.Sub(0); pedestalM.Prism(Vector3.zero, .45f, .35f, .9f, 6); pedestalM.Prism(new Vector3(0, .9f, 0), .55f, .5f, .12f, 6);
                Build(pedestalM, new Material[] { stoneArena }, p, 0, "prismPedestal", false);
                World.AddCircle(p, .5f);
                GameObject hp = new GameObject("arenaPrism"); hp.transform.SetParent(DynRoot, false); hp.transform.position = p;
                // The colour alternates with i: even slots get pink, odd slots get blue.
                hp.AddComponent<HangingPrism>().Build(i % 2 == 0 ? Art.Hex("f2c8d8") : Art.Hex("bcd8f4"), 2.1f, .9f);
                AddLight(p + Vector3.up * 2f, Art.Hex("bcd8f4"), 8f, Root, true);
            }
            Vector3 thAltar = arenaC + new Vector3(0, 0, 12.8f); // the throne at the arena's far end
            // The throne is built as two mirrored halves sharing the thAltar origin. The side sign
            // flips every x offset.
            for (int side = -1; side <= 1; side += 2) {
                MeshBuilder throneM = new MeshBuilder().Tex(32);
                throneM.Sub(0);
                throneM.Box(new Vector3(side * 1.1f, .25f, 0), new Vector3(2f, .5f, 2.2f)); throneM.Box(new Vector3(side * 1.1f, .85f, .2f), new Vector3(1.4f, .5f, 1.4f));
                throneM.Box(new Vector3(side * .25f, 2.2f, .2f), new Vector3(.3f, 3.4f, 1.6f));
                // Armrests on both edges of each seat, at z .2 ± .65.
                for (int s = -1; s <= 1; s += 2) throneM.Box(new Vector3(side * 1.1f, 1.35f, .2f + s * .65f), new Vector3(1.2f, .25f, .2f));
                throneM.Sub(1); throneM.Prism(new Vector3(side * .25f, 3.9f, .2f), .5f, 0, 1.3f, 4, 45);
                // The left half uses stone and the right half uses onyxLit. Both use prism for the
                // spire in submesh 1.
                GameObject twf = Build(throneM, new Material[] { side < 0 ? stoneArena : onyxLit, prism }, thAltar, 0, "twofoldThrone");
                Occlusion.Register(twf, 5.2f, 2f);
            }
            // Each seat spans x 0.1 to 2.1 from the centre, so one 4.4 by 2.4 box covers both
            // halves.
            World.AddBox(thAltar, new Vector2(4.4f, 2.4f));
            AddLight(thAltar + Vector3.up * 3f, Art.Hex("f2c8d8"), 12f, Root, true).intensity = 1.6f;
        }
        static void ScatterMirror()
        {
            Material marble = Art.Mat("ashlar", Art.Hex("e6e0de"), null, .05f), slate = Art.Mat("slate", Art.Hex("6e5e8a"), null, .05f),
                bronze = Art.Metal("bronze", Art.Hex("c8a070")), idolMat = Art.Mat("white", Art.Hex("2a2438"), null, .05f),
                saltMat = Art.Mat("ice", Art.Hex("dcecff"), new Color(.22f, .3f, .42f), 0.95f),
                prismL = Art.Mat("ice", Art.Hex("f4f0f4"), new Color(.08f, .08f, .1f), .6f), prismP = Art.Mat("ice", Art.Hex("f6dce6"), new Color(.16f, .1f, .13f), .6f), prismW = Art.Mat("ice", Art.Hex("f8f4f6"), new Color(.14f, .13f, .16f), .6f),
                chrome = Art.Metal("silver", Art.Hex("e0e6f0"));
            // drowned belfries half-submerged in the lake
            for (int made = 0, tries = 0; made < 9 && tries < 200; tries++) {
                // SeaPoint returns x above 9000 on failure. The 200-try cap ends the loop even
                // when fewer than 9 belfries fit.
                Vector3 p = SeaPoint(2, 5); if (p.x > 9000) continue;
                // Anything within 26 of a poi is rejected. Since each belfry adds itself to pois
                // below, belfries also space themselves from each other.
                bool near = false; foreach (var o in pois) if ((o - p).sqrMagnitude < 26f * 26f) { near = true; break; }
                if (near) continue; made++; float s = UnityEngine.Random.Range(8f, 14f);
                MeshBuilder belfryM = new MeshBuilder().Tex(32);
                // The tower body runs from y 0 to s, where s is the random height.
                belfryM.Sub(0); belfryM.Box(new Vector3(0, s * .5f, 0), new Vector3(2.4f, s, 2.4f));
                for (int k = 0; k < 4; k++) { float dx = ((k % 2 == 0) ? -1 : 1) * .95f, dz = ((k < 2) ? -1 : 1) * .95f; belfryM.Box(new Vector3(dx, s + 1.3f, dz), new Vector3(.5f, 2.6f, .5f)); }
                // The cap centred at s + 2.8 is .4 thick, so its top is at s + 3, where the spire
                // on the next line starts. The band at .35s rings the shaft.
                belfryM.Box(new Vector3(0, s + 2.8f, 0), new Vector3(2.8f, .4f, 2.8f)); belfryM.Box(new Vector3(0, s * .35f, 0), new Vector3(2.6f, .35f, 2.6f)); belfryM.Sub(1);
                belfryM.Prism(new Vector3(0, s + 3f, 0), 1.75f, 0.04f, 4.4f, 4, 45);
                belfryM.Sub(2); belfryM.Prism(new Vector3(0, s + .6f, 0), .75f, ShaftAlpha, 1.25f, 8); belfryM.Sub(3);
                // Four panels at 90° steps, each at 1.21 from the axis, just outside the 1.2
                // half-width of the shaft.
                for (int k = 0; k < 4; k++) { Quaternion rr = Quaternion.Euler(0, k * 90, 0); belfryM.Box(rr * new Vector3(0, s * .62f, 1.21f), rr * new Vector3(.36f, 1.3f, .04f) + new Vector3(0, 0, 0), rr); }
                // The belfry is sunk 1.6 to 3.2 below the sea point.
                GameObject rub = Build(belfryM, new Material[] { marble, slate, bronze, idolMat }, p + Vector3.down * UnityEngine.Random.Range(1.6f, 3.2f), UnityEngine.Random.value * 360, "drownedBelfry");
                // This replaces the yaw chosen at Build with a fresh random yaw plus up to ±9°
                // tilt on x and z.
                rub.transform.rotation = Quaternion.Euler(UnityEngine.Random.Range(-9f, 9f), UnityEngine.Random.value * 360, UnityEngine.Random.Range(-9f, 9f));
                Occlusion.Register(rub, s + 6, 2.4f); Reflect(rub);
                pois.Add(p);
            }
            // mirrored arches along the roads
            int n = 0;
            // n counts arches across all roads, so 14 is the total cap, not a per-road cap.
            foreach (var rd in roads)
            {
                for (int i = 0; i + 1 < rd.Length && n < 14; i++)
                {
                    // y is zeroed so only the flat direction and length of the segment count.
                    Vector3 a = rd[i]; Vector3 dir = rd[i + 1] - a; dir.y = 0; float len = dir.magnitude;
                    // Segments shorter than 20 are skipped. The side alternates with the parity of
                    // n, which only rises on success, so a rejected spot retries the same side on
                    // the next segment.
                    if (len < 20) continue; dir /= len; Vector3 nrm = Vector3.Cross(Vector3.up, dir) * ((n % 2 == 0) ? 1 : -1);
                    // The arch goes at the segment midpoint, pushed 6.5 to 9 off the road.
                    Vector3 p = a + dir * len * .5f + nrm * UnityEngine.Random.Range(6.5f, 9f);
                    if (!OpenAround(p, 2.2f) || World.InSafeZone(p)) continue;
                    MeshBuilder archM = new MeshBuilder().Tex(32);
                    archM.Sub(0);
                    for (int side = -1; side <= 1; side += 2) { archM.Box(new Vector3(side * 1.55f, 1.9f, 0), new Vector3(.55f, 3.8f, .55f)); archM.Box(new Vector3(side * 1.55f, .15f, 0), new Vector3(.8f, .3f, .8f)); }
                    // Nine blocks for t from 0 to PI trace a half-ellipse, 1.55 wide and 1.25
                    // high, starting at the pillar tops at 3.8. Rolling each block by t - 90°
                    // keeps it along the curve.
                    for (int q = 0; q <= 8; q++) { float t = q / 8f * Mathf.PI; archM.Box(new Vector3(Mathf.Cos(t) * 1.55f, 3.8f + Mathf.Sin(t) * 1.25f, 0), new Vector3(.52f, .5f, .56f), Quaternion.Euler(0, 0, t * Mathf.Rad2Deg - 90)); }
                    archM.Sub(1); archM.Box(new Vector3(0, 2.6f, 0), new Vector3(2.5f, 4.4f, .08f));
                    // The yaw from dir turns the arch's local z along the road, so the opening
                    // faces travellers.
                    GameObject arc = Build(archM, new Material[] { marble, saltMat }, p, Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg, "mirrorArch");
                    // Each pillar's plinth reaches 1.55 + .4 = 1.95 from the centre, so a 3.8-wide
                    // box rotated by the same yaw covers the arch.
                    World.AddBox(p, new Vector2(3.8f, .7f), Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg);
                    MirrorSurfaces.Add(new Vector3(p.x, p.z, 2.8f));
                    Occlusion.Register(arc, 5.4f, 2f);
                    // Only arches within 14 of the sea get reflections.
                    if (ByTheSea(p, 14f)) Reflect(arc);
                    n++;
                }
            }
            // hanging prisms (decor), outside the safe zone
            Color[] hangCols = new[] { Art.Hex("f2c8d8"), Art.Hex("bcd8f4"), Art.Hex("f8e0b0"), Art.Hex("d8c8f8") };
            // There are 18 attempts, not 18 prisms: rejected points are simply skipped.
            for (int i = 0; i < 18; i++) {
                Vector3 p = RandomFree(1.5f); if (p.x > 9000 || World.InSafeZone(p)) continue;
                GameObject hp = new GameObject("hangingPrism"); hp.transform.SetParent(DynRoot, false); hp.transform.position = p;
                // The colour cycles with i, not with a success count, so skipped attempts also
                // skip colours.
                hp.AddComponent<HangingPrism>().Build(hangCols[i % hangCols.Length], UnityEngine.Random.Range(2.8f, 4.6f), UnityEngine.Random.Range(.8f, 1.3f));
            }
            // salt crystal clusters of varying size
            for (int i = 0; i < DN; i++) {
                Vector3 p = RandomFree(1.2f);
                if (p.x > 9000 || World.InSafeZone(p)) continue;
                MeshBuilder crystalM = new MeshBuilder().Tex(32);
                float sc = UnityEngine.Random.Range(.6f, 1.6f);
                // Integer Random.Range excludes its upper bound, so each cluster has 3 to 6
                // spikes.
                int spikes = UnityEngine.Random.Range(3, 7);
                for (int s = 0; s < spikes; s++) {
                    // Spikes 0 and 3 go to submesh 1, the pink material. All others use the white
                    // one.
                    crystalM.Sub(s % 3 == 0 ? 1 : 0);
                    float hh = sc * UnityEngine.Random.Range(.45f, 1f);
                    Vector2 o = UnityEngine.Random.insideUnitCircle * sc * .7f;
                    // Spike 1 is lifted by an extra .6 of its height, so it stands above the
                    // others.
                    crystalM.Box(new Vector3(o.x, hh * .45f + ((s == 1) ? hh * .6f : 0f), o.y), Vector3.one * 1f * hh, Quaternion.Euler(UnityEngine.Random.Range(-18f, 18f), UnityEngine.Random.value * 90f, UnityEngine.Random.Range(-18f, 18f)));
                }
                Build(crystalM, new Material[] { prismW, prismP }, p, UnityEngine.Random.value * 360, "saltCrystals");
                // Only clusters scaled above 1 block movement, with radius .75 × sc.
                if (sc > 1.0f) World.AddCircle(p, sc * .75f);
            }
            // thin flat salt flakes lying on the ground
            for (int i = 0; i < 34; i++) {
                Vector3 p = RandomFree(2.5f);
                if (p.x > 9000 || World.InSafeZone(p)) continue;
                MeshBuilder crustM = new MeshBuilder().Tex(32);
                float sl = UnityEngine.Random.Range(0.55f, 0.8f);
                // f = 0 is the centre tile, and f = 1..6 form a ring at 60° steps at radius 1.8 ×
                // sl.
                for (int f = 0; f < 9; f++) { bool hex = f != 0; float ga = (f - 1) * Mathf.PI / 3f; Vector3 o = (!hex) ? Vector3.zero : new Vector3(Mathf.Cos(ga), 0, Mathf.Sin(ga)) * sl * 1.8f;
                    // Tiles 7 and 8 are moved further out, to 3.4 × sl at angles of 9.1 and 10.4
                    // radians.
                    if (f > 6) o = new Vector3(Mathf.Cos(f * 1.3f), 0, Mathf.Sin(f * 1.3f)) * sl * 3.4f;
                    // Each tile is dropped with a 25% chance, so flakes have uneven outlines, and
                    // a flake can end up empty.
                    if (UnityEngine.Random.value < .25f) continue;
                    crustM.Prism(o, sl * .96f, sl * .9f, UnityEngine.Random.Range(.06f, .24f), 6, 30, true); }
                // Yaw is limited to 0–60°, which already gives every distinct turn of the six-fold
                // ring.
                Build(crustM, new Material[] { prismL }, p, UnityEngine.Random.value * 60, "saltCrust", false);
            }
            // broken mirrors lying on the ground, with scattered shards
            for (int i = 0; i < 22; i++) {
                Vector3 p = RandomFree();
                if (p.x > 9000 || World.InSafeZone(p)) continue;
                MeshBuilder mirrorM = new MeshBuilder().Tex(16);
                // d is 1.2 to 1.6 times w, so every frame is longer than it is wide.
                float w = UnityEngine.Random.Range(.7f, 1.3f), d = w * UnityEngine.Random.Range(1.2f, 1.6f);
                mirrorM.Sub(0); // frame
                mirrorM.Box(new Vector3(0, .06f, -d * .5f), new Vector3(w, .1f, .1f));
                mirrorM.Box(new Vector3(0, .06f, d * .5f), new Vector3(w, .1f, .1f));
                mirrorM.Box(new Vector3(-w * .5f, .06f, 0), new Vector3(.1f, .1f, d));
                mirrorM.Box(new Vector3(w * .5f, .06f, 0), new Vector3(.1f, .1f, d));
                mirrorM.Sub(1); // the glass
                // Four tilted glass pieces stay within the frame bounds: ±.3 × w and ±.4 × d.
                for (int s = 0; s < 4; s++) mirrorM.Box(new Vector3(UnityEngine.Random.Range(-.3f, .3f) * w, .05f, UnityEngine.Random.Range(-.4f, .4f) * d), new Vector3(.3f * w, .03f, .35f * d), Quaternion.Euler(UnityEngine.Random.Range(-6f, 6f), UnityEngine.Random.value * 40f, 0));
                // Three shards land up to 1.4 × w and 1.2 × d out, which can fall outside the
                // frame.
                for (int s = 0; s < 3; s++) mirrorM.Box(new Vector3(UnityEngine.Random.Range(-1.4f, 1.4f) * w, .03f, UnityEngine.Random.Range(-1.2f, 1.2f) * d), new Vector3(.18f, .02f, .12f), Quaternion.Euler(0, UnityEngine.Random.value * 180f, 0));
                Build(mirrorM, new Material[] { chrome, saltMat }, p, UnityEngine.Random.value * 360, "brokenMirror", false);
            }
        }
        // ------------------------------------------------------------------ per-map extras

        static void BeyondFeatures(MapId map)
        {
            // Other maps hand off to their own routines and return. The code below runs only for
            // Mirrormere.
            if (map == MapId.Amberhold) { AmberFeatures(); return; }
            if (map == MapId.LodestarReaches) { LodeFeatures(); return; }
            if (map == MapId.Elysium) { ElyFeatures(); return; }
            if (map != MapId.Mirrormere) return;
            // salt flamingo flocks wading in the shallows
            for (int made = 0, tries = 0; made < 7 && tries < 120; tries++) {
                // Shallow sea points (1, 2) are used here, with the same above-9000 failure check
                // as the belfries.
                Vector3 p = SeaPoint(1, 2); if (p.x > 9000) continue;
                bool near = false; foreach (var o in pois) if ((o - p).sqrMagnitude < 14f * 14f) { near = true; break; }
                // Flocks keep 14 from any poi and 30 from the safe zone centre.
                if (near || (p - World.SafeCenter).sqrMagnitude < 30f * 30f) continue;
                made++; int flock = UnityEngine.Random.Range(3, 7);
                // Offsets landing on walkable ground are skipped. A flock can therefore have fewer
                // birds than drawn, even none, yet it still counts toward made.
                for (int f = 0; f < flock; f++) { Vector3 fp = p + new Vector3(UnityEngine.Random.Range(-3f, 3f), 0f, UnityEngine.Random.Range(-3f, 3f)); if (World.Walkable(fp)) continue;
                    var fl = new GameObject("SaltFlamingo"); fl.transform.SetParent(DynRoot, false); fl.AddComponent<SaltFlamingo>().Init(fp); }
            }
            // glints across the lake
            GameObject glints = new GameObject("MirrorGlints"); glints.transform.SetParent(DynRoot, false); glints.AddComponent<MirrorGlints>();
            // shrines
            Shrine.Kind[] sk = { Shrine.Kind.Fury, Shrine.Kind.Haste, Shrine.Kind.Fortune, Shrine.Kind.Renewal };
            for (int i = 0; i < 3; i++) {
                // FeaturePoint signals failure with Vector3.zero rather than the above-9000
                // sentinel.
                Vector3 sp = FeaturePoint();
                if (sp == Vector3.zero) continue;
                // (i + 1) % 4 for i = 0..2 picks Haste, Fortune and Renewal, so Fury is never
                // spawned here.
                Shrine.Spawn(sp, sk[(i + 1) % sk.Length]);
                // Each shrine gets a map mark with size 1.3.
                mapMarks.Add(new Vector4(sp.x, sp.z, 1.3f, 7));
            }
        }
    }
}
