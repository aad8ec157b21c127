/*
 * Builds the static scenery of the Elysium areas: the arena dais with its gate landmark, the rail
 * posts and halt stands with a clock tower, the spring pond with its mist, and a per-cell scatter
 * of props chosen by floor zone. ScatterElyAreas walks the grid first and then runs six fixed
 * passes for walls, lotus ponds, sky-hole lips and bridges, roofless houses, terrace curbs and the
 * porch. Most props go into shared batches through Batch and take an index, position and yaw.
 * Anything a walker should bump into is also registered with World.AddCircle or World.AddBox at
 * the same spot, so changing one without the other leaves geometry and collision out of step.
 */
using UnityEngine;

namespace Jalsafen
{
    public static partial class WorldGen
    {
        // The arena floor: an inlaid ring with spokes, rocks and lamps round the rim,
        // and the gate landmark.
        static void BuildElyDais()
        {
            // Two thin rings and every fifth spoke, laid just above the floor.
            var p = MapLayout.ElyArena;
            var mb = new MeshBuilder().Tex(32);
            // The ring is cut into 40 segments of 9 degrees each; a0 and a1 bound segment i on the
            // unit circle.
            for (int i = 0; i < 40; i++)
            {
                float a0 = i * Mathf.PI * 2f / 40, a1 = (i + 1) * Mathf.PI * 2f / 40;
                var u = new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0));
                var w = new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1));
                // Submesh 0 is the outer band from radius 22 to 22.6, lifted .06. Submesh 1 is the
                // inner band from 20.6 to 21, lifted .03. All vertices are relative to p because
                // the mesh object is placed at p.
                mb.Sub(0); mb.Quad(u * 22 + Vector3.up * .06f, u * 22.6f + Vector3.up * .06f, w * 22.6f + Vector3.up * .06f, w * 22 + Vector3.up * .06f);
                mb.Sub(1); mb.Quad(u * 20.6f + Vector3.up * .03f, u * 21f + Vector3.up * .03f, w * 21f + Vector3.up * .03f, w * 20.6f + Vector3.up * .03f);
                // Eight spokes, at i = 0, 5, ... 35, so 45 degrees apart, run from radius 8 out to
                // the inner band at 20.6. The width offset is a fraction of the unit chord (w -
                // u), about .157 long, so a spoke is roughly .04 wide inside and .09 wide outside,
                // and it does not grow with radius.
                if (i % 5 == 0) { mb.Sub(1); mb.Quad(u * 8f + Vector3.up * .03f, u * 20.6f + Vector3.up * .03f, u * 20.6f + (w - u) * .6f + Vector3.up * .03f, u * 8f + (w - u) * .25f + Vector3.up * .03f); }
            }
            var dl = Art.MeshObject("elyDaisInlay", mb.Build("elyDaisInlay"), ElysiumArt.Set(0, "marble", "inlay"), Root, p, false);
            dl.isStatic = true;
            ElyWorld.Face(dl.GetComponent<MeshRenderer>(), ElysiumArt.Set(0, "marble", "inlay"), ElysiumArt.Set(1, "marble", "inlay"), p);
            // Unit direction from the arena centre toward the gate arch, used to keep the rim
            // clear on that side.
            var dir = (MapLayout.ElyGateArch - p).normalized;
            // Sixteen rim slots, offset half a step, so they sit at 11.25 + 22.5k degrees.
            for (int i = 0; i < 16; i++)
            {
                float a = (i + .5f) * Mathf.PI * 2 / 16; var d = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                // A dot above .82 means within about 35 degrees of the gate, so three or four
                // slots are skipped depending on where the gate falls between slots. The continue
                // also drops the lamp those slots would carry.
                if (Vector3.Dot(d, dir) > .82f) continue;             // the gate's way stays open
                var q = p + d * 27f;
                if (World.Walkable(q) && ElyDecorOKNear(q))
                {
                    // Rocks sit at radius 27 and turn with their slot; 57.29578 converts radians
                    // to degrees.
                    var mb2 = Batch(8, q, q, a * 57.29578f, size: 1f, collider: true);
                    // Seeding the blob with i*7+3 gives each rock its own repeatable shape.
                    mb2.Sub(5); mb2.Blob(new Vector3(0, 0.15f, 0), new Vector3(2.4f, 0.35f, 1.1f), i * 7 + 3, 0.25f, false);
                    mb2.Sub(2);
                    // Four small studs turned 45 degrees run from x = -1.2 to 1.2 along the rock,
                    // with z alternating between 0 and .1.
                    for (int j = 0; j < 4; j++) mb2.Box(new Vector3(-1.2f + j * .8f, .42f, .1f * (j % 2)), Vector3.one * .16f, Quaternion.Euler(0, 45, 0));
                }
                // Even slots only, so at most eight lamps at radius 29, just outside the rocks.
                if (i % 2 == 0)
                {
                    // Lamp on every other spoke of the outer ring.
                    var q2 = p + d * 29f;
                    if (World.Walkable(q2) && OpenAround(q2, 1.2f))
                    {
                        var lb = new MeshBuilder().Tex(16);
                        // The post is 2.4 tall, and the head box centred at 2.6 sits on top of it.
                        lb.Sub(0); lb.Prism(Vector3.zero, .22f, .16f, 2.4f, 6, 0, true);
                        lb.Sub(2); lb.Box(new Vector3(0, 2.6f, 0), new Vector3(.32f, .4f, .32f));
                        ElyProp(lb, 2, q2, 0, "elyDaisLamp");
                        // The lamp's collision circle has radius PoolAlpha.
                        World.AddCircle(q2, PoolAlpha);
                    }
                }
            }

            // The gate landmark: an arch by day and a fence by night, at the gate.
            var gpos = MapLayout.ElyGateArch;
            // The facing comes from two fixed map points, not from gpos, so moving the gate does
            // not turn it.
            var frontCtr = (V(100, 100) - V(84, 90)).normalized;
            // side is frontCtr turned 90 degrees in the ground plane: (x, z) becomes (z, -x).
            var side = new Vector3(frontCtr.z, 0, -frontCtr.x);
            // This yaw makes the landmark's local +Z run along side, so posts at local z = ±4.6
            // stand across the front direction.
            float yaw = Mathf.Atan2(side.x, side.z) * Mathf.Rad2Deg;
            var gate = new MeshBuilder().Tex(32);   // two posts + an arc of blocks
            gate.Sub(0);
            // For s = -1 and 1 a plinth spans y 0 to .7, and a post 12 tall centred at 6.5 spans
            // .5 to 12.5.
            for (int s = -1; s <= 1; s += 2) { gate.Box(new Vector3(0, .35f, s * 4.6f), new Vector3(1.6f, .7f, 1.6f)); gate.Box(new Vector3(0, 6.5f, s * 4.6f), new Vector3(1.1f, 12f, 1.1f)); }
            // Nine blocks step a from 0 to π in eighths. At a = 0 the block is at z -4.6, y 12.5,
            // on the left post top; at π/2 it is at z 0, y 15.7; at π it is at z 4.6. The X
            // rotation tilts each block along the arc.
            for (int i = 0; i < 9; i++) { float a = i * Mathf.PI / 8f; gate.Box(new Vector3(0, 12.5f + Mathf.Sin(a) * 3.2f, -Mathf.Cos(a) * 4.6f), new Vector3(1f, .9f, 1.4f), Quaternion.Euler(-a * Mathf.Rad2Deg + 90, 0, 0)); }
            gate.Sub(1); gate.Prism(new Vector3(0, 15.6f, 0), .45f, .05f, .8f, 6, 0, true);
            // A crossbar 7.2 long at y 12.4 bridges the two post tops.
            gate.Box(new Vector3(0, 12.4f, 0), new Vector3(1.2f, .3f, 7.2f));
            var fence = new MeshBuilder().Tex(32);   // two leaning posts and a panel
            fence.Sub(0);
            // The night posts share the day plinths at ±4.6, but their centres move in to ±2.6 and
            // lean ±18 degrees about X.
            for (int s = -1; s <= 1; s += 2) { fence.Box(new Vector3(0, .35f, s * 4.6f), new Vector3(1.6f, .7f, 1.6f)); fence.Box(new Vector3(0, 6.2f, s * 2.6f), new Vector3(1f, 12.6f, 1f), Quaternion.Euler(s * 18, 0, 0)); }
            fence.Prism(new Vector3(0, 11.6f, 0), 1.3f, .06f, 4.6f, 6, 0, true);
            fence.Sub(1); fence.Box(new Vector3(.52f, 8, 0), new Vector3(.05f, 6, .05f)); fence.Box(new Vector3(-.52f, 6, .3f), new Vector3(.05f, 4, .05f));
            // The day surfaces are marble for submesh 0 and gold for 1; the night surfaces are
            // obsidian and crack. ArenaR and 5.5 go through as occlusion height and width.
            ElyLandmarkPair(gate, new[] { "marble", "gold" }, fence, new[] { "obsidian", "crack" }, gpos, yaw, "elyGateArch", ArenaR, 5.5f);
            // These circles sit at the world positions of the plinths at local z = ±4.6, turned by
            // the same side axis as the yaw.
            for (int s = -1; s <= 1; s += 2) World.AddCircle(gpos + side * (s * 4.6f), .9f);
        }

        // A position off any packed ground or road.
        static bool ElyDecorOKNear(Vector3 p)
        {
            // Fails within 5 of any pack slot, as Flat measures it, before the road test is tried.
            foreach (var c in MapLayout.ElyPackSlots) if (Flat(p, c) < 5) return false;
            return RoadDist(p) > 3;
        }

        // A landmark built as a day mesh and a night mesh under one root.
        static void ElyLandmarkPair(MeshBuilder dayMb, string[] daySurf, MeshBuilder nightMb, string[] nightSurf,
            Vector3 pos, float yaw, string name, float occH, float occW)
        {
            // Each builder is switched to the highest submesh index its surface list names before
            // building, so the mesh reaches one index per named surface.
            dayMb.Sub(daySurf.Length - 1); nightMb.Sub(nightSurf.Length - 1);
            string[] spara, npara;
            // Compact takes the built mesh and the surface names, and returns the mesh plus the
            // parameter list for ElysiumArt.Set.
            var dm = Compact(dayMb.Build(name + "Day"), daySurf, out spara);
            var nm = Compact(nightMb.Build(name + "Night"), nightSurf, out npara);
            // Both child meshes sit at the root's origin, so the root's position and yaw alone
            // place and turn the landmark.
            var root = new GameObject(name).transform; root.SetParent(Root, false); root.position = pos; root.rotation = Quaternion.Euler(0, yaw, 0);
            var d = Art.MeshObject(name + "Day", dm, ElysiumArt.Set(0, spara), root, Vector3.zero, true);
            var n = Art.MeshObject(name + "Night", nm, ElysiumArt.Set(1, npara), root, Vector3.zero, true);
            // The day and night renderers are registered separately, each tied to the landmark
            // position.
            ElyWorld.DayPart(d.GetComponent<MeshRenderer>(), pos); ElyWorld.NightPart(n.GetComponent<MeshRenderer>(), pos);
            Occlusion.Register(root.gameObject, occH, occW);
            // Adds a map mark at the landmark's x and z.
            mapMarks.Add(new Vector4(pos.x, pos.z, 2f, 6f));
        }

        // --- The rail: posts along the halts, the ruined halt stands and a clock tower. ---
        static void BuildElyRail()
        {
            // Indexes up to h[2] are read below, so ElyHalts must hold at least three halts.
            var h = MapLayout.ElyHalts;
            for (int i = 0; i < 2; i++)
            {
                // f is the unit direction from halt i to halt i+1, and len is the gap between
                // them.
                var a = h[i]; var d = h[i + 1] - a; float len = d.magnitude; var f = d / len;
                float yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
                // Posts stand every 6, starting 5 from the first halt and stopping before len - 4.
                // For len 30 that gives t = 5, 11, 17 and 23.
                for (float t = 5f; t < len - 4f; t += 6f)
                {
                    var q = a + f * t;
                    var mb = Batch(9, q, q, yaw);
                    mb.Sub(4); mb.Box(new Vector3(0, .55f, 0), new Vector3(.22f, 1.1f, .22f)); mb.Box(new Vector3(0, 1.12f, 0), new Vector3(.7f, .1f, .24f));
                    // Each rail is 6.05 long on a post 6 from the next, so neighbouring rails
                    // overlap by .05 and read as one line.
                    mb.Sub(3); mb.Box(new Vector3(0, 1.22f, 0), new Vector3(.14f, .1f, 6.05f));
                }
            }
            // ruins: three halt stands, a floor slab with two posts and a crossbar
            for (int i = 0; i < 3; i++)
            {
                var ru = new MeshBuilder().Tex(32);
                ru.Sub(3); ru.Box(new Vector3(0, .04f, 0), new Vector3(6f, .08f, 3f));
                ru.Sub(4);
                for (int s = -1; s <= 1; s += 2) ru.Box(new Vector3(s * 2.4f, 1.3f, 1), new Vector3(.18f, 2.6f, .18f));
                ru.Box(new Vector3(0, 2.7f, 1), new Vector3(CombSlab, .16f, 1.6f));
                // Stands 0 and 1 face the next halt; stand 2 faces back toward halt 1. The +90
                // below turns each stand side-on to the track.
                var d = i < 2 ? h[i + 1] : h[1]; Vector3 f = d - h[i];
                ElyProp(ru, 9, h[i], Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg + 90, "elyHalt");
            }
            // the clock tower: pedestal, shaft, cap, four faces and a pointed roof,
            // at the first open spot around the middle halt
            foreach (var o in new[] { V(-6, 6), V(6, 7), V(-7, -5), V(7, -6), V(0, 8), V(-8, 0), V(9, 0) })
            {
                // The offsets are tried in listed order around the middle halt, and only the first
                // that passes every check gets the tower. If none pass, no tower is built.
                var q = h[1] + o;
                if (OpenAround(q, 2.6f) && Flat(q, h[1]) >= 5 && RoadDist(q) >= 2.8f && ElyFootOK(q))
                {
                    var mb = new MeshBuilder().Tex(32);
                    mb.Sub(0);
                    // The pedestal spans 0 to .6, the shaft .3 to 8.9 and the cap 8.9 to 9.9.
                    mb.Box(new Vector3(0, .3f, 0), new Vector3(3f, .6f, 3f));
                    mb.Box(new Vector3(0, 4.6f, 0), new Vector3(2.2f, 8.6f, 2.2f));
                    mb.Box(new Vector3(0, 9.4f, 0), new Vector3(2.6f, 1f, 2.6f));
                    mb.Sub(1);
                    for (int s = 0; s < 4; s++)
                    {
                        var r = Quaternion.Euler(0, s * 90f, 0);
                        // Each face sits 1.12 out on the 2.2-wide shaft, just proud of its side at
                        // 1.1, and turns with its side.
                        mb.Box(r * new Vector3(0, 7.6f, 1.12f), new Vector3(1.4f, 1.4f, .06f), r);
                    }
                    mb.Sub(2);
                    // Four sides turned π/4 square the roof with the cap.
                    mb.Prism(new Vector3(0, 9.9f, 0), 1.8f, .1f, 2.1f, 4, Mathf.PI / 4, true);
                    // The three surfaces feed submeshes 0, 1 and 2 in order: stone, clock faces,
                    // roof.
                    ElyLandmark(mb, new[] { "ivory", "gold", "roof" }, q, 0f, "elyClockTower", 12f, 1.6f);
                    // An unrotated 2.6 square, the same footprint as the cap.
                    World.AddBox(q, new Vector2(2.6f, 2.6f), 0);
                    break;
                }
            }
        }

        // --- The spring: a pond with a standing mist over it. ---
        static void BuildElySpring()
        {
            BuildPond(MapLayout.ElySpring, 5f, "elySpring");
            // The mist: one emitter on a blank object, no mesh.
            var mist = new GameObject("elySpringMist");
            // The mist goes under DynRoot, not Root, with the static scenery.
            mist.transform.SetParent(DynRoot, false);
            mist.transform.position = MapLayout.ElySpring + Vector3.up * .6f;
            var em = mist.AddComponent<AmbientEmitter>();
            em.kind = 2; em.radius = 4.5f; em.rate = 6f;
            em.color = Art.Hex("e8fffb");
        }

        // =================================================================== scatter

        static void ScatterElyAreas()
        {
            // The grid is N by N, and k is the row-major cell index.
            int N = elyN;
            for (int j = 0; j < N; j++) for (int i = 0; i < N; i++)
            {
                int k = j * N + i;
                // Only cells of class 0 get scattered props.
                if (elyCls[k] != 0) continue;
                // Each prop is jittered off its cell centre by two hash draws, each shifted by .5
                // and scaled by 1.2, so the placement repeats from run to run.
                var q = CellCenter(i, j) + new Vector3(Hh(i, j, 201) - .5f, 0, Hh(i, j, 202) - .5f) * 1.2f;
                int zone = ElyFloorAt(q);
                float r = Hh(i, j, 203), r2 = Hh(i, j, 204);
                // The per-cell seed passed to every kit, so the same cell always gets the same
                // shape.
                int s = i * 389 + j * 977;
                float yaw = r2 * 360f;
                switch (zone)
                {
                    case 0: case 6: case 7:
                        {   // plants everywhere, denser in the court
                            var inCourt = Flat(q, MapLayout.ElyZones[0]) < 40;
                            // Plant chance by zone: .04 in zone 6, .16 in zone 0 inside the court,
                            // .09 in zone 0 outside it, and .05 in zone 7.
                            float p = zone == 6 ? .04f : (zone == 0 ? (inCourt ? .16f : .09f) : .05f);
                            // A low r2 sets the kit's flag, independent of the chance roll.
                            if (r < p && ElyDecorOK(q, 1.4f)) KitAsphodel(Batch(0, q, q, yaw, 1f, false), s, r2 < .16f);
                            if (zone == 6)
                            {   // blades and shields
                                // The branches are tried in order. A cell with r above .985 whose
                                // ElyDecorOK check fails at the first branch falls through to the
                                // third, which uses the narrower solid check and adds a collision
                                // circle.
                                if (r > 0.93f && ElyDecorOK(q, 1.6f)) { KitBlades(Batch(4, q, q, yaw, 1f, true), s, false); ElyBladeHilts.Add(q); }
                                else if (r > 0.9f && r < .915f && ElyDecorOK(q, 1.2f)) KitShield(Batch(4, q, q, yaw, 1f, false), s);
                                else if (r > 0.985f && ElySolidOK(q, 0.7f)) { KitBlades(Batch(4, q, q, yaw, 1f, true), s, true); World.AddCircle(q, .7f); ElyBladeHilts.Add(q); }
                                // Zone 6 stops here and never reaches the trees and hedges below.
                                break;
                            }
                            if (zone == 7)
                            {
                                // Lanterns take r between .97 and .985. Above .978 a tree is tried
                                // next, which also catches lantern cells that failed their solid
                                // check.
                                if (r > 0.97f && r < .985f && ElySolidOK(q, .45f)) { KitStoneLantern(Batch(8, q, q, yaw, 1f, true), s); World.AddCircle(q, .4f); }
                                else if (r > 0.978f && ElySolidOK(q, .8f)) { if (!ElyTree(q, s, .92f + r2 * PoolAlpha)) break; World.AddCircle(q, .5f); }
                                else if (r > 0.92f && r < 0.94f && ElyDecorOK(q, 1.4f)) { var wt = Batch(8, q, q, yaw, 1f, false); wt.Sub(5); wt.Blob(new Vector3(0, .1f, 0), new Vector3(.9f, .25f, .7f), s, PoolAlpha, false); }
                                // Zone 7 also ends here.
                                break;
                            }
                            // trees at 3% in the court and 1.2% elsewhere; hedges in the court.
                            if (zone != 7 && Hh(i, j, 205) < (zone == 0 ? 0.03f : 0.012f) && ElySolidOK(q, 1.1f)) { if (!ElyTree(q, s, .95f + r2 * .35f)) break; World.AddCircle(q, .5f); }
                            else if (inCourt && r > .988f && ElySolidOK(q, .9f)) { KitHedge(Batch(1, q, q, yaw, 1f, true), s); World.AddCircle(q, .9f); }
                            break;
                        }
                    case 8:   // panels and posts
                        // Panels with heights from 3.2 to 3.2 + 3*r2, or a post bearing a 3.4
                        // panel at r above .99.
                        if (r < 0.035f && ElyDecorOK(q, 1.2f)) KitPanel(Batch(5, q, q, yaw, 1f, true), s, 3.2f + r2 * 3f);
                        else if (r > 0.99f && ElySolidOK(q, 0.5f)) { var mb = Batch(5, q, q, yaw, 1f, true); mb.Sub(0); mb.Box(new Vector3(0, 1.4f, 0), new Vector3(.5f, 2.8f, .5f)); KitPanel(mb, s, 3.4f); World.AddCircle(q, .4f); }
                        break;
                    case 9:   // rubble, door frames, lion dogs, street lamps and wells
                        if (r < 0.04f && ElyDecorOK(q, 1.4f)) KitRubble(Batch(6, q, q, yaw, 1f, false), s);
                        else if (r > 0.975f && ElySolidOK(q, 1.4f))
                        {
                            // The yaw snaps to the nearest quarter turn, for example 130 becomes
                            // 90, so these props line up with the grid.
                            var mb = Batch(6, q, q, Mathf.Round(yaw / 90) * 90, 1f, true);
                            // r2 picks the prop: below .45 a door frame, .45 to .7 a lion dog, .7
                            // to .9 a lamp, otherwise a well. The door frame gets two circles one
                            // unit either side along the snapped right axis.
                            if (r2 < .45f) { KitDoorFrame(mb, s); var f90 = Quaternion.Euler(0, Mathf.Round(yaw / 90) * 90, 0) * Vector3.right; World.AddCircle(q + f90, .32f); World.AddCircle(q - f90, .32f); }
                            else if (r2 < .7f) { KitLionDog(mb, s); World.AddCircle(q, .6f); }
                            else if (r2 < .9f) { KitStreetLamp(mb, s); World.AddCircle(q, .2f); }
                            else { KitWell(mb, s); World.AddCircle(q, 1f); }
                        }
                        break;
                    case 10:   // carts and organs, plants
                        if (r > 0.985f && ElySolidOK(q, 1.4f))
                        {
                            var mb = Batch(7, q, q, yaw, 1f, true);
                            // The collision boxes turn with the prop's yaw.
                            if (r2 < .6f) { KitCart(mb, s); World.AddBox(q, new Vector2(2.4f, 1.6f), yaw); }
                            else { KitOrgan(mb, s); World.AddBox(q, new Vector2(2.6f, 1.2f), yaw); }
                        }
                        else if (r < 0.03f && ElyDecorOK(q, 1.4f)) KitAsphodel(Batch(0, q, q, yaw, 1f, false), s, false);
                        break;
                    case 5:      // reeds and lilies, clear of the halts
                        // Keeps 4 clear around halts 0 and 1 only.
                        if (Flat(q, MapLayout.ElyHalts[0]) < 4f || Flat(q, MapLayout.ElyHalts[1]) < 4f) break;
                        // Reeds for r under .045, lilies from .045 to .09, and a stone blob above
                        // .992.
                        if (r < 0.045f && ElyDecorOK(q, 1.2f)) KitReeds(Batch(9, q, q, yaw, 1f, false), s);
                        else if (r < .09f && ElyDecorOK(q, 1.0f)) KitLilyPad(Batch(9, q, q, yaw, 1f, false), s, 1, 2, .02f);
                        else if (r > .992f && ElyDecorOK(q, 1.0f)) { var mb = Batch(9, q, q, yaw, 1f, false); mb.Sub(5); mb.Blob(new Vector3(0, .02f, 0), new Vector3(0.7f, 0.18f, 0.6f), s, .2f, false); }
                        break;
                    case 3:       // ash
                        // Ash mounds in about one cell in twenty by r, with no collision.
                        if (r < 0.05f) { var a = Batch(11, q, q, yaw, 1f, false); a.Sub(1); a.Blob(new Vector3(0, .05f, 0), new Vector3(.45f, .22f, .4f), s, .25f, false); }
                        break;
                }
            }
            // The special passes run after the grid scatter, in this fixed order.
            ScatterElyA1Walls();
            ScatterElyA4Ponds();
            ScatterElyA5Holes();
            ScatterElyA6Houses();
            ScatterElyA7Terraces();
            ScatterElyA2Porch();
        }

        // =================================================================== A1 walls

        // low walls with a coping, fourteen round the court
        static void ScatterElyA1Walls()
        {
            var c = MapLayout.ElyZones[0];
            for (int i = 0; i < 14; i++)
            {
                // Fourteen walls, about 25.7 degrees apart and offset .2 radians, on a ring of
                // radius 25.
                float a = i * Mathf.PI * 2 / 14 + .2f;
                var q = c + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 25f;
                // With yaw = -a, d works out to (-sin a, 0, cos a), the ring's tangent, so each
                // wall lies along the ring.
                float yaw = -a * Mathf.Rad2Deg; var d = Quaternion.Euler(0, yaw, 0) * Vector3.forward;
                // The centre and both ends, 2 along the tangent, must pass, so a wall is never
                // half-buried in something solid.
                if (ElySolidOK(q, 1.2f) && ElySolidOK(q + d * 2f, .6f) && ElySolidOK(q - d * 2f, .6f))
                {
                    var mb = Batch(2, q, q, yaw);
                    mb.Sub(0); mb.Box(new Vector3(0, .45f, 0), new Vector3(.6f, .9f, 4.4f)); mb.Box(new Vector3(0, .96f, 0), new Vector3(.75f, .14f, 4.6f));
                    mb.Sub(1); mb.Box(new Vector3(.31f, .5f, .8f), new Vector3(.03f, .7f, .05f), Quaternion.Euler(18, 0, 0));
                    // .7 by 4.5, matching the wall and its coping.
                    World.AddBox(q, new Vector2(.7f, 4.5f), yaw);
                }
            }
        }

        // =================================================================== A4 lotus ponds
        // A basin cut in the stone -- floor and curb -- with pads.
        static void ScatterElyA4Ponds()
        {
            // n numbers the ponds so that each gets its own hash stream.
            int n = 0;
            foreach (var q4 in MapLayout.ElyPonds)
            {
                // Each entry packs the centre in x and y and the half sizes in z and w.
                var c = V(q4.x, q4.y); float sx = q4.z, sz = q4.w;
                var mb = new MeshBuilder().Tex(32);
                // The floor sits below ground at -.18, so the curbs read as a sunken basin.
                mb.Sub(0); mb.Box(new Vector3(0, -.18f, 0), new Vector3(sx * 2 + 1, .06f, sz * 2 + 1));
                mb.Sub(1);       // curb: four rims around the basin
                // Each rim is .7 thick at ±(sz + .6), spanning sz + .25 to sz + .95, so it covers
                // the floor edge at sz + .5. The long rims are 2.4 wider to close the corners.
                mb.Box(new Vector3(0, .08f, sz + .6f), new Vector3(sx * 2 + 2.4f, .2f, .7f));
                mb.Box(new Vector3(0, .08f, -sz - .6f), new Vector3(sx * 2 + 2.4f, .2f, .7f));
                mb.Box(new Vector3(sx + .6f, .08f, 0), new Vector3(.7f, .2f, sz * 2 + 1));
                mb.Box(new Vector3(-sx - .6f, .08f, 0), new Vector3(.7f, .2f, sz * 2 + 1));
                ElyProp(mb, 13, c, 0f, "elyLotusPond", false);
                // The pad count is 6 plus the truncated area product; with sx 3 and sz 2 that
                // makes 12.
                for (int i = 0; i < 6 + (int)(sx * sz); i++)
                {
                    var p = c + new Vector3((Hh(n, i, 301) - .5f) * sx * 1.7f, 0, (Hh(n, i, 302) - .5f) * sz * 1.7f);
                    // Pads sit at -.12, just above the basin floor, which tops out at -.15.
                    KitLilyPad(Batch(8, p, p, Hh(n, i, 303) * 360, 1f, false), n * 31 + i, 1, Hh(n, i, 304) < .12f ? 3 : 2, -.12f);   // pads on the water
                }
                n++;
            }
        }

        /// <summary>
        /// Lines each sky hole with a lip of segments and drifted panels, then lays plank bridges
        /// between paired points.
        /// </summary>
        static void ScatterElyA5Holes()
        {
            int n = 0;
            foreach (var hl in MapLayout.ElySkyHoles)
            {
                // The lip ring sits .6 outside the hole's own radius, hl.z.
                var c = V(hl.x, hl.y); float r = hl.z + .6f;
                // the lip segments round the hole, where the ground beside them is walkable
                int cnt = Mathf.CeilToInt(r * 2.2f);
                for (int a = 0; a < cnt; a++)
                {
                    float w = a * Mathf.PI * 2 / cnt; var p = c + new Vector3(Mathf.Cos(w), 0, Mathf.Sin(w)) * r;
                    // A segment is kept if its point or a point 1.5 further out is walkable.
                    if (World.Walkable(p) || World.Walkable(p + new Vector3(Mathf.Cos(w), 0, Mathf.Sin(w)) * 1.5f))
                    {
                        var mb = Batch(5, p, p, -w * Mathf.Rad2Deg, 1f, false);
                        // Each segment is one arc step long plus .05, about 2.68 for r = 4.6 and
                        // 11 segments, so neighbours overlap. The -w yaw lays it along the
                        // tangent.
                        mb.Sub(0); mb.Box(new Vector3(0, -.2f, 0), new Vector3(.5f, .5f, r * 2 * Mathf.PI / cnt + .05f));
                        mb.Sub(1); mb.Box(new Vector3(-.2f, .06f, 0), new Vector3(.1f, .06f, r * 2 * Mathf.PI / cnt + .05f));
                    }
                }
                for (int i = 0; i < 3; i++)   // drifted panels
                {
                    // Panels drift within half a radius-sized square around the centre.
                    var q = c + new Vector3(Hh(n, i, 311) - .5f, 0, Hh(n, i, 312) - .5f) * hl.z;
                    KitPanel(Batch(5, q, q, Hh(n, i, 313) * 360, 1f, true), n * 7 + i, 1.5f + Hh(n, i, 314) * 3f);
                }
                n++;
            }
            // spans across the holes
            var brs = MapLayout.ElyPanelBridges;
            // The entries are read as start and end pairs; an unpaired last entry is ignored.
            for (int i = 0; i + 1 < brs.Length; i += 2)
            {
                var a = brs[i]; var d = brs[i + 1] - a; float len = d.magnitude; var f = d / len;
                float yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
                // Planks 1.45 deep every 1.6 leave .15 gaps. Each gets a small yaw wobble from the
                // hash, scaled by 6.
                for (float t = .8f; t < len; t += 1.6f)
                {
                    var q = a + f * t;
                    var mb = Batch(5, q, q, yaw + (Hh(i, (int)(t * 10), 321) - .5f) * 6, 1f, false);
                    mb.Sub(0); mb.Box(new Vector3(0, 0, 0), new Vector3(4.6f, .18f, 1.45f));
                    mb.Sub(1); mb.Box(new Vector3(2.35f, .04f, 0), new Vector3(.1f, .1f, 1.5f)); mb.Box(new Vector3(-2.35f, .04f, 0), new Vector3(.1f, .1f, 1.5f));
                }
            }
        }

        // =================================================================== A6 ruined houses + courtyard
        static void ScatterElyA6Houses()
        {
            // With no Layout, the houses are skipped but the courtyard pumps are still placed.
            if (Layout != null)
            {
                foreach (var sh in Layout.walls)
                {
                    // Only rectangle shapes become houses: pts[0] is the centre, h.x the half
                    // width on x and h.y the half depth on z.
                    if (sh.kind != MapLayout.Kind.Rect) continue;
                    var c = sh.pts[0]; var h = sh.half;
                    // The wall height is 3 plus up to 1.4 from a hash of the truncated centre, so
                    // it is fixed per house.
                    float wallH = 3f + Hh((int)c.x, (int)c.z, 401) * 1.4f;
                    var mb = new MeshBuilder().Tex(32);
                    mb.Sub(0);
                    // The back wall is full height; the side walls are cut to .85 and .7 of it for
                    // a ruined look.
                    mb.Box(new Vector3(0, wallH * .5f, h.y), new Vector3(h.x * 2, wallH, .4f));
                    mb.Box(new Vector3(h.x, wallH * .5f, 0), new Vector3(.4f, wallH * .85f, h.y * 2));
                    mb.Box(new Vector3(-h.x, wallH * .5f, 0), new Vector3(.4f, wallH * .7f, h.y * 2));
                    float d = 1.6f;   // the door gap in the front wall
                    // The front is two pieces, each h.x - .8 long, centred at ±(h.x/2 + .8). For
                    // h.x = 4 they span -4.4 to -1.2 and 1.2 to 4.4.
                    mb.Box(new Vector3(-(h.x + d * .5f) * .5f - d * .25f, wallH * .4f, -h.y), new Vector3(h.x - d * .5f, wallH * .8f, .4f));
                    mb.Box(new Vector3((h.x + d * .5f) * .5f + d * .25f, wallH * .45f, -h.y), new Vector3(h.x - d * .5f, wallH * .9f, .4f));
                    mb.Sub(3);   // low interior slab, no roof
                    mb.Box(new Vector3(0, .25f, 0), new Vector3(h.x * 1.6f, .5f, h.y * 1.6f));
                    mb.Sub(1);   // a strip of pigment on the front wall
                    mb.Box(new Vector3(h.x * .4f, wallH * .6f, -h.y - .3f), new Vector3(1f, .25f, .3f));
                    // The house surfaces come from ElySets[6]. Occlusion uses the wall height and
                    // the larger half size.
                    ElyLandmark(mb, ElySets[6], c, 0f, "elyRoofless", wallH, Mathf.Max(h.x, h.y));
                    // One unrotated box covers the whole footprint.
                    World.AddBox(c, new Vector2(h.x * 2, h.y * 2), 0);
                }
            }
            var p = MapLayout.ElyCourtyard;
            for (int i = 0; i < 4; i++)
            {
                // Four pumps, a quarter turn apart and offset .7 radians, on a ring of radius 5.6
                // around the courtyard.
                float a = i * Mathf.PI * .5f + .7f;
                var q = p + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 5.6f;
                if (World.Walkable(q))
                {
                    var mb = Batch(6, q, q, -a * Mathf.Rad2Deg);
                    mb.Sub(1); mb.Box(new Vector3(0, .35f, 0), new Vector3(1.1f, .7f, .75f)); mb.Box(new Vector3(0, .8f, 0), new Vector3(1.12f, .24f, .77f));
                    mb.Sub(4); mb.Box(new Vector3(0, .55f, .39f), new Vector3(0.18f, 0.22f, 0.04f));   // the pump's face
                }
            }
        }

        // =================================================================== A7 terraces
        static void ScatterElyA7Terraces()
        {
            var c = MapLayout.ElyZones[6];
            foreach (float r in new[] { 13f, 20f })   // two rings of curbs
            {
                // Segment counts grow with the radius: 21 for radius 13 and 32 for radius 20.
                int cnt = Mathf.CeilToInt(r * 1.6f);
                for (int i = 0; i < cnt; i++)
                {
                    float a = i * Mathf.PI * 2 / cnt;
                    var q = c + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * r;
                    // Each curb needs walkable ground, 2.5 clear of roads and room for decor.
                    if (World.Walkable(q) && RoadDist(q) >= 2.5f && ElyDecorOK(q, 1.6f))
                    {
                        var mb = Batch(7, q, q, -a * Mathf.Rad2Deg, 1f, false);
                        // One arc step plus .05, about 3.94 on the inner ring, so neighbouring
                        // curbs overlap.
                        float bw = r * 2 * Mathf.PI / cnt + .05f;
                        mb.Sub(0); mb.Box(new Vector3(0, .07f, 0), new Vector3(.9f, .14f, bw));
                        mb.Sub(1); mb.Box(new Vector3(.46f, .12f, 0), new Vector3(.04f, .04f, bw));
                    }
                }
            }
        }
    }
}
