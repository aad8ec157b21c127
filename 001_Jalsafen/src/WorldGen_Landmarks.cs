/*
 * Builds the honey-and-wax landmarks and scattered decor of the world. It runs in a fixed order:
 * ribbon meshes along each honey canal, then bridges, honey falls, wax towers at eight fixed
 * spots, fossil slabs beside long road segments, lanterns spaced along roads, and finally random
 * lilies, stalagmites, fallen comb plates and drone husks. State is shared through pois, mapMarks
 * and World.AddCircle. Falls and towers add to pois before the slab pass, and each slab checks
 * pois for spacing, so this order decides where slabs may go.
 */
using UnityEngine;

namespace Jalsafen
{
    public static partial class WorldGen
    {
        static void ScatterAmber()
        {
            Material wax = Art.Mat("wax", Art.Hex("f0d090"), null, 0.05f);
            Material waxD = Art.Mat("wax", Art.Hex("c09040"), null, 0.05f);
            Material rimMat = Art.Mat("wax", Art.Hex("fff4d8"), new Color(0.04f,0.03f,0.01f), 0.25f);
            // new Material makes a separate instance, so the name "resinProps" applies only to
            // this copy before it is handed to Glossy.
            Material resinBlk = new Material(Art.Mat("white", Art.Hex("5a2a08"), new Color(0.05f,0.015f,0f), 0.75f)); resinBlk.name = "resinProps";
            Material resin = Glossy(resinBlk);
            Material lampGlow = Art.Mat("white", Art.Hex("ffd27a"), new Color(2.2f,1.2f,0.28f), 0.05f);
            Material honey = CombFill(0);
            Material honeyW = new Material(Art.UnlitMat("honeyflow", new Color(0.55f,0.32f,0.1f,1f), true, true)); honeyW.name = "honeyFlow";

            // ===== canals & bridges & falls =====
            for (int ci = 0; ci < honeyCanals.Count; ci++)
            {
                // cw is a half width: each quad spans from -cw to +cw around the centre line, so
                // the ribbon is 1.6 times the stored canal width.
                Vector3[] pts = honeyCanals[ci]; float cw = canalWidth[ci] * 0.8f;
                MeshBuilder hm = new MeshBuilder();
                // A canal with fewer than three points gets no mesh at all.
                if (pts.Length >= 3)
                {
                    float vOff = 0f;
                    for (int i = 0; i + 1 < pts.Length; i++)
                    {
                        // The segment length is floored at 0.01 when normalising, so duplicate
                        // consecutive points do not divide by zero.
                        Vector3 a = pts[i], b = pts[i + 1]; Vector3 d = b - a; float sg = d.magnitude; d /= Mathf.Max(0.01f, sg);
                        // Side offsets use the direction across the neighbouring points (previous
                        // to next). The shared point between two segments therefore gets the same
                        // offset from both quads, and the ribbon has no gaps at bends. End points
                        // fall back to the segment's own direction.
                        Vector3 nA = Vector3.up; Vector3 n0 = Vector3.Cross(nA, i > 0 ? (b - pts[i - 1]).normalized : d) * cw;
                        Vector3 nB = Vector3.up; Vector3 n1 = Vector3.Cross(nB, i + 2 < pts.Length ? (pts[i + 2] - a).normalized : d) * cw;
                        // V advances by segment length over 6, so the flow texture repeats every 6
                        // units, and carrying vOff keeps it continuous across joints. For example,
                        // segments of 12 and 3 give V ranges 0 to 2 and 2 to 2.5.
                        float v1 = vOff + sg / 6f;
                        hm.QuadUV(a - n0 + Vector3.up * 0.05f, b - n1 + Vector3.up * 0.05f, b + n1 + Vector3.up * 0.05f, a + n0 + Vector3.up * 0.05f,
                            new Vector2(0f, vOff), new Vector2(0f, v1), new Vector2(1f, v1), new Vector2(1f, vOff));
                        vOff = v1;
                    }
                    Art.MeshObject("honeyFlow", hm.Build("honeyFlow"), honeyW, DynRoot);
                }
            }
            // One HoneyFlowFx is given the same honeyW instance that every canal mesh uses.
            GameObject fl = new GameObject("HoneyFlow"); fl.transform.SetParent(DynRoot, false);
            fl.AddComponent<HoneyFlowFx>().mat = honeyW;

            foreach (var br in honeyBridges)
            {
                // Each bridge record packs ground x and z in x/y, yaw in z and half span in w. The
                // deck runs along local z.
                Vector3 bp = new Vector3(br.x, 0f, br.y); MeshBuilder bm = new MeshBuilder().Tex(32);
                int shaftN = 7; bm.Sub(0);
                // Seven planks spread over plus or minus 0.9w follow a cosine arch, ShaftAlpha
                // high at the middle and near zero at the ends. Each plank tilts by -f/w*14
                // degrees. The end plank at f = -0.9w tilts 12.6 degrees and rises only cos(0.45π)
                // ≈ 0.16 of the peak.
                for (int s = 0; s < shaftN; s++) { float f = (s / (shaftN - 1f) - 0.5f) * 2f * br.w * 0.9f; float hh = Mathf.Cos(f / br.w * Mathf.PI * 0.5f) * ShaftAlpha; bm.Box(new Vector3(0f, 0.12f + hh, f), new Vector3(2.5f, 0.16f, br.w * 2f / shaftN * 0.92f), Quaternion.Euler(-f / br.w * 14f, 0f, 0f)); }
                bm.Sub(1);
                // Per side, four posts at x = ±1.2 follow the same arch, capped by a rail 1.8w
                // long.
                for (int side = -1; side <= 1; side += 2) { for (int s = 0; s < 4; s++) { float f = (s / 3f - 0.5f) * 2f * br.w * 0.85f; bm.Box(new Vector3(side * 1.2f, 0.55f + Mathf.Cos(f / br.w * Mathf.PI * 0.5f) * 0.4f, f), new Vector3(0.14f, 0.7f, 0.14f)); } bm.Box(new Vector3(side * 1.2f, 1.17f, 0f), new Vector3(0.12f, 0.1f, br.w * 1.8f)); }
                bm.Sub(2);
                // The two lamps sit on opposite sides at opposite ends (−x with −z, +x with +z).
                for (int side = -1; side <= 1; side += 2) bm.Prism(new Vector3(side * 1.2f, 1.1f, side * br.w * 0.85f), 0.16f, 0.16f, 0.24f, 6, 0f, true);
                // Submeshes 0, 1 and 2 map to waxD, resin and lampGlow, in that order.
                var brObj = Build(bm, new Material[] { waxD, resin, lampGlow }, bp, br.z, "honeyBridge", false);
                mapMarks.Add(new Vector4(bp.x, bp.z, 1.4f, 6f));
            }
            foreach (var fall in honeyFalls)
            {
                // Each fall record packs ground x and z in x/y, yaw in degrees in z and droop
                // height in w.
                Vector3 fp = new Vector3(fall.x, 0f, fall.y); float yaw = fall.z; float droop = fall.w;
                Vector3 fwd = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                Vector3 center = fp + fwd * 2.8f + Vector3.up * droop;
                MeshBuilder fm = new MeshBuilder().Tex(64); fm.Sub(5);
                // The columns are placed relative to basePos because the built mesh is positioned
                // there. The main column is 3.2 ahead, and two side columns are 4.6 ahead and 1.6
                // to either side, at droop+1.4 and droop-0.8.
                Vector3 basePos = fp + fwd * 3.6f;
                HexColumn(fm, fp + fwd * 3.2f - basePos, 1.75f, droop, 0, 0.5f);
                HexColumn(fm, fp + fwd * 4.6f + Quaternion.Euler(0f, 90f, 0f) * fwd * 1.6f - basePos, 1.4f, droop + 1.4f, 1, 0.2f);
                HexColumn(fm, fp + fwd * 4.6f - Quaternion.Euler(0f, 90f, 0f) * fwd * 1.6f - basePos, 1.4f, droop - 0.8f, 1, 0.7f);
                var fallRend = Build(fm, new Material[] { wax, rimMat, honey, CombFill(1), CombFill(2), CombFill(3) }, basePos, 0f, "honeyFallCell", true);
                // The registered height droop+1.4 matches the tallest of the three columns.
                Occlusion.Register(fallRend, droop + 1.4f, 3f);
                var flowGo = new GameObject("HoneyFall"); flowGo.transform.SetParent(DynRoot, false); flowGo.transform.position = fp;
                var ff = flowGo.AddComponent<HoneyFallFx>(); ff.Build(center, fp, fwd);
                AddLight(fp + Vector3.up * 1.2f - fwd * 0.6f, Art.Hex("ffa838"), 9f, DynRoot).intensity = 1.5f;
                // The y of a pois entry is extra clearance for the slab check (9 + y), so slabs
                // stay at least 13 units from a fall.
                pois.Add(new Vector3(fp.x, 4f, fp.z));
            }

            // ===== wax towers =====
            Vector3[] tSpots = { new Vector3(-32f, 0f, -100f), new Vector3(32f, 0f, -100f), new Vector3(-106f, 0f, -36f),
                new Vector3(106f, 0f, -36f), new Vector3(-102f, 0f, 50f), new Vector3(102f, 0f, 50f), new Vector3(-30f, 0f, 110f), new Vector3(30f, 0f, 110f) };
            for (int i = 0; i < tSpots.Length; i++)
            {
                // The first try pushes 3.5 outward along x and 2.5 along z. If that is blocked or
                // closer than 3.6 to a road, the second try moves 4 toward the centre line. If the
                // second spot is blocked too, that tower is skipped.
                Vector3 p = tSpots[i] + new Vector3(Mathf.Sign(tSpots[i].x) * 3.5f, 0f, 2.5f);
                if (!OpenAround(p, 3f) || RoadDist(p) < 3.6f) p = tSpots[i] + new Vector3(-Mathf.Sign(tSpots[i].x) * 4f, 0f, 4f);
                if (!OpenAround(p, 3f)) continue;
                // Heights cycle 13, 15.5 and 18 by i % 3.
                BuildWaxTower(p, 13f + (i % 3) * 2.5f, wax, rimMat, honey, lampGlow);
            }

            // ===== fossil slabs =====
            int fCount = 0;
            // At most 16 slabs in total, across every road and segment.
            foreach (var rd in roads)
                for (int i = 0; i + 1 < rd.Length && fCount < 16; i++)
                {
                    Vector3 a = rd[i], b = rd[i + 1] - a; b.y = 0f; float l = b.magnitude;
                    // Only flat segment lengths of at least ArenaR are used.
                    if (l < ArenaR) continue;
                    Vector3 d = b / l;
                    for (int sd = 0; sd < 2 && fCount < 16; sd++)
                    {
                        // The side alternates with fCount + sd. fCount only grows on success, so a
                        // failed candidate does not shift later sides.
                        Vector3 side = Vector3.Cross(Vector3.up, d) * ((fCount + sd) % 2 == 0 ? 1f : -1f);
                        // Candidates sit at 30% and 70% along the segment.
                        Vector3 p = a + d * l * (0.3f + sd * 0.4f); float off = 3.5f;
                        // off steps from 3.5 in 0.5 increments and stops at the first offset where
                        // a point 2.2 further out is not walkable. The slab then backs onto the
                        // edge, or it ends at 9 if no edge is found.
                        for (; off < 9f; off += 0.5f) if (!World.Walkable(p + side * (off + 2.2f))) break;
                        p += side * off;
                        if (!OpenAround(p, 1.4f) || World.InSafeZone(p) || HoneyUnder(p) || RoadDist(p) < 3f) continue;
                        // Spacing is measured flat against each poi with radius 9 + its stored y:
                        // 15 from towers, 13 from falls and 12 from earlier slabs.
                        bool taken = false; foreach (Vector3 q in pois) if (Flat(p, new Vector3(q.x,0,q.z)) < 9f + q.y) { taken = true; break; }
                        if (taken) continue;
                        // Atan2(side.x, side.z) is the yaw of the outward side direction. Adding
                        // 180 turns the slab back toward the road.
                        BuildFossilSlab(p, Mathf.Atan2(side.x, side.z) * Mathf.Rad2Deg + 180f, fCount, wax);
                        pois.Add(new Vector3(p.x, 3f, p.z));
                        fCount++;
                    }
                }

            // ===== resin lanterns =====
            int lampN = 0; Material lampMat = lampGlow;
            foreach (var rd in roads)
            {
                // carry holds the distance already walked since the last lantern. It resets for
                // each road but carries across segment joints.
                float carry = 0f;
                for (int i = 0; i + 1 < rd.Length; i++)
                {
                    Vector3 a = rd[i], b = rd[i + 1] - a; b.y = 0f; float l = b.magnitude;
                    if (l < 1f) continue;
                    Vector3 d = b / l, nrm = Vector3.Cross(Vector3.up, d);
                    // The first lantern on a segment lands where the 22-unit spacing from the
                    // previous segment's last lantern ends.
                    for (float s = 22f - carry; s < l; s += 22f)
                    {
                        // lampN only rises when a lantern is built, so sides alternate between
                        // built lanterns, not between candidates.
                        Vector3 p = a + d * s + nrm * (lampN % 2 == 0 ? 3.3f : -3.3f);
                        if (!OpenAround(p, 0.8f) || World.InSafeZone(p) || HoneyUnder(p)) continue;
                        MeshBuilder lm = new MeshBuilder().Tex(32);
                        lm.Sub(0);
                        lm.Prism(Vector3.zero, 0.32f, 0.22f, 2.3f, 6, 0f, true);
                        lm.Prism(new Vector3(0f, 2.3f, 0f), 0.4f, 0.4f, 0.12f, 6, 0f, true);
                        lm.Sub(1);
                        lm.Prism(new Vector3(0f, 2.42f, 0f), 0.3f, 0.36f, 0.3f, 6, 0f, true);
                        lm.Prism(new Vector3(0f, 2.72f, 0f), 0.36f, 0.12f, 0.3f, 6, 0f, true);
                        lm.Sub(2);
                        lm.Prism(new Vector3(0f, 3.02f, 0f), 0.1f, 0f, 0.3f, 6, 0f, true);
                        // Yaw steps 37 degrees per lantern so neighbours do not look identical.
                        Build(lm, new Material[] { waxD, lampMat, resin }, p, lampN * 37f, "resinLantern", true);
                        World.AddCircle(p, 0.35f);
                        AddLight(p + Vector3.up * 2.6f, Art.Hex("ffb850"), 9f, Root, true);
                        lampN++;
                    }
                    // Example: with carry 0 on a 30-long segment, the lantern sits at 22 and carry
                    // becomes 8. The next segment then starts at 14, keeping the 22 spacing.
                    carry = (l - (22f - carry)) % 22f;
                }
            }

            // ===== lily pads =====
            Material fol = Art.Mat("leaves", Art.Hex("9ab868"), null, 0.05f);
            Material br2 = Art.Mat("white", Art.Hex("e8dcff"), new Color(0.12f,0.08f,0.2f), 0.05f);
            Material stalk = Art.Mat("white", Art.Hex("fff6e8"), new Color(0.14f,0.12f,0.08f), 0.05f);
            Material flower = Art.Mat("white", Art.Hex("ffe070"), new Color(1.2f,0.85f,0.2f), 0.05f);
            for (int i = 0; i < 70; i++)
            {
                // RandomFree's result is discarded when x is above 9000, as well as in safe zones
                // or over honey.
                Vector3 p = RandomFree(0.4f); if (p.x > 9000f || World.InSafeZone(p) || HoneyUnder(p)) continue;
                MeshBuilder lm = new MeshBuilder().Tex(16);
                // Random.Range with ints excludes the maximum, giving 3 to 6 stalks.
                int petals = Random.Range(3, 7);
                for (int j = 0; j < petals; j++)
                {
                    Vector2 o = Random.insideUnitCircle * 0.9f; Vector3 c = new Vector3(o.x, 0f, o.y); float r = Random.Range(0.6f, 1.5f);
                    Quaternion rt = Quaternion.Euler(Random.Range(-14f, 14f), Random.value * 360f, 0f);
                    lm.Sub(0);
                    lm.Box(c + rt * new Vector3(0f, r * 0.5f, 0f), new Vector3(0.05f, r, 0.05f), rt);
                    lm.Box(c + rt * new Vector3(0.12f, r * 0.35f, 0f), new Vector3(0.22f, 0.03f, 0.1f), rt * Quaternion.Euler(0f, 0f, 30f));
                    Vector3 tip = c + rt * new Vector3(0f, r, 0f);
                    // Every third stalk (j = 0, 3) gets submesh 2 petals and the rest get submesh
                    // 1. Five petals are spaced 72 degrees apart around the tip.
                    lm.Sub(j % 3 == 0 ? 2 : 1);
                    for (int k = 0; k < 5; k++) { Quaternion rk = rt * Quaternion.Euler(0f, k * 72f, 0f); lm.Box(tip + rk * new Vector3(0f, 0.08f, 0.13f), new Vector3(0.13f,0.03f,0.24f), rk * Quaternion.Euler(-35f, 0f, 0f)); }
                    lm.Sub(3);
                    lm.Box(tip + Vector3.up * 0.1f, new Vector3(0.08f,0.08f,0.08f));
                }
                // Submesh indices 0 to 3 match fol, br2, stalk and flower.
                Foliage.Add(Dyn(Place(lm.Build("honeyLily"), new Material[] { fol, br2, stalk, flower }, p, Random.value * 360f, 1f, false)), 0, 1.4f, Art.Hex("e8dcff"));
            }

            // ===== wax stalagmites =====
            for (int i = 0; i < 90; i++)
            {
                Vector3 p = RandomFree(0f); if (p.x > 9000f || World.InSafeZone(p) || HoneyUnder(p)) continue;
                bool edge = false;
                // A spot is kept only if at least one of eight directions, 3.2 units out, is not
                // walkable, so stalagmites hug walkable edges.
                for (int k = 0; k < 8; k++)
                {
                    float a = k * Mathf.PI / 4f;
                    if (!World.Walkable(p + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 3.2f)) { edge = true; break; }
                }
                if (!edge) continue;
                MeshBuilder sm = new MeshBuilder().Tex(32);
                // Each spot gets 2 to 4 drips, each a short wide base of 30% height under a
                // tapering top of 70%.
                sm.Sub(1); int n = Random.Range(2, 5);
                for (int j = 0; j < n; j++)
                {
                    Vector2 o = Random.insideUnitCircle * 0.8f;
                    float h = Random.Range(0.5f, 1.8f), rr = Random.Range(0.18f, 0.38f);
                    sm.Sub(0);
                    sm.Prism(new Vector3(o.x, 0f, o.y), rr * 1.3f, rr * 0.9f, h * 0.3f, 6, 0f, true);
                    sm.Prism(new Vector3(o.x, h * 0.3f, o.y), rr * 0.9f, 0.02f, h * 0.7f, 6, 0f, true);
                    // A 40% chance adds a flat eight-sided puddle in submesh 1 (honey).
                    if (Random.value < 0.4f) { sm.Sub(1); sm.Prism(new Vector3(o.x, 0.02f, o.y), rr * 2.2f, rr * 2f, 0.04f, 8, 0f, true); }
                }
                Build(sm, new Material[] { wax, honey }, p, Random.value * 360f, "waxDrip", false);
            }

            // ===== fallen honeycomb plates =====
            for (int i = 0; i < 40; i++)
            {
                Vector3 p = RandomFree(1f); if (p.x > 9000f || World.InSafeZone(p) || HoneyUnder(p)) continue;
                MeshBuilder fm = new MeshBuilder().Tex(64);
                fm.Sub(5);
                int colN = Random.Range(3, 7);
                for (int j = 0; j < colN; j++)
                {
                    // Columns fill rows of three, and odd columns shift 0.45 in z for hex packing.
                    // Three to six columns give one or two rows.
                    int row = j / 3, col = j % 3;
                    Vector3 c = new Vector3(col * 0.78f, 0f, row * 0.9f + (col % 2) * 0.45f);
                    float h = Random.Range(0.3f, 0.75f);
                    // The fifth argument is 0 with probability 0.5, 1 with 0.3 and 2 with 0.2.
                    HexColumn(fm, c, 0.48f, h, Random.value < 0.5f ? 0 : (Random.value < 0.6f ? 1 : 2), Random.value);
                }
                var fr = Build(fm, new Material[] { wax, rimMat, honey, CombFill(1), CombFill(2), CombFill(3) }, p, Random.value * 360f, "fallenComb", false);
                // The final rotation is set to a random yaw with up to 12 and 18 degrees of tilt,
                // so plates lie askew.
                fr.transform.rotation = Quaternion.Euler(Random.Range(-12f, 12f), Random.value * 360f, Random.Range(-18f, 18f));
            }

            // ===== dried swarm-drone husks (decor corpses) =====
            Material husk = Art.Mat("white", Art.Hex("2a1a0e"), null, 0.05f);
            Material fuzz = Art.Mat("fur", Art.Hex("e8b440"), null, 0.05f);
            Material wingD = Art.UnlitMat("white", new Color(1f,0.95f,0.85f,0.32f), true);
            for (int i = 0; i < 12; i++)
            {
                Vector3 p = RandomFree(2f); if (p.x > 9000f || World.InSafeZone(p) || HoneyUnder(p)) continue;
                MeshBuilder dm = new MeshBuilder().Tex(32);
                dm.Sub(1);
                // Blob seeds 9100+i, 9120+i and 9140+i differ per husk and per body part (i < 12
                // keeps the ranges apart).
                dm.Blob(new Vector3(0f, 0.55f, 0f), new Vector3(0.9f, 0.75f, 0.85f), 9100 + i, 0.12f);
                dm.Sub(0);
                dm.Blob(new Vector3(0f, 0.6f, -1.3f), new Vector3(0.95f, 0.8f, 1.3f), 9120 + i, 0.1f);
                dm.Sub(1);
                // Three fuzz bands, each 12% smaller than the previous, wrap the abdomen.
                for (int k = 0; k < 3; k++) dm.Box(new Vector3(0f, 0.62f, -0.8f - k * 0.5f), new Vector3(1.75f, 1.45f, 0.18f) * (1f - k * 0.12f));
                dm.Sub(0);
                dm.Blob(new Vector3(0f, 0.5f, 0.85f), new Vector3(0.55f, 0.5f, 0.5f), 9140 + i, 0.1f);
                // Three legs per side fan from +20 to -20 degrees of yaw.
                for (int side = -1; side <= 1; side += 2)
                    for (int k = 0; k < 3; k++)
                        dm.Box(new Vector3(side * 0.85f, 0.25f, 0.3f - k * 0.4f), new Vector3(0.9f, 0.08f, 0.08f), Quaternion.Euler(0f, side * (20f - k * 20f), side * -25f));
                for (int side = -1; side <= 1; side += 2)
                    dm.Box(new Vector3(side * 0.25f, 0.95f, 1.2f), new Vector3(0.05f,0.05f,0.7f), Quaternion.Euler(-35f, side * 20f, 0f));
                dm.Sub(2);
                // The wings go to submesh 2, the translucent unlit wingD.
                for (int side = -1; side <= 1; side += 2)
                    dm.Box(new Vector3(side * 1.3f, 1.25f, -0.4f), new Vector3(1.9f,0.03f,0.9f), Quaternion.Euler(0f, side * 18f, side * 22f));
                var huskObj = Build(dm, new Material[] { husk, fuzz, wingD }, p, Random.value * 360f, "droneHusk", true);
                huskObj.transform.rotation = Quaternion.Euler(0f, Random.value * 360f, Random.Range(-25f, 25f));
                World.AddCircle(p, 1.1f);
            }
        }

        /// <summary>
        /// Stacks rings of outward-facing hex cells around a core prism, then registers the tower
        /// for occlusion, map marks, pois, collision, a top light and a bee formation.
        /// </summary>
        static void BuildWaxTower(Vector3 p, float height, Material wax, Material rimMat, Material honey, Material lampGlow)
        {
            MeshBuilder tw = new MeshBuilder().Tex(64);
            // Mathf.RoundToInt rounds halves to even, so heights 13, 15.5 and 18 give 6, 8 and 9
            // levels.
            int levels = Mathf.RoundToInt(height / 2f);
            for (int l = 0; l < levels; l++)
            {
                // Levels are 1.9 apart, while cores are 1.95 tall, so consecutive cores overlap
                // slightly.
                float y = l * 1.9f;
                // The radius shrinks from 3.1 toward 1.1 but never reaches it, because l stays
                // below levels.
                float r = Mathf.Lerp(3.1f, 1.1f, l / (float)levels);
                // Cell count tracks ring size: r = 3.1 gives round(7.44) = 7 cells, with a floor
                // of 3.
                int sides = Mathf.Max(3, Mathf.RoundToInt(r * 2.4f));
                tw.Sub(0);
                tw.Prism(new Vector3(0f, y, 0f), r * 0.75f, r * 0.7f, 1.95f, 6, l * PoolAlpha, true);
                for (int s = 0; s < sides; s++)
                {
                    // Each level is rotated 0.45 radians further, so the cells spiral up the
                    // tower.
                    float f = s / (float)sides * Mathf.PI * 2f + l * 0.45f;
                    Vector3 c = new Vector3(Mathf.Cos(f) * r, y, Mathf.Sin(f) * r);
                    float rr = Mathf.Lerp(0.85f, 0.5f, l / (float)levels);
                    // tw.xf is swapped to a per-cell frame whose local up points horizontally
                    // outward. LookRotation faces outward and the 90-degree pitch turns local up
                    // onto that direction. The saved pm is restored after the three prisms, so
                    // later geometry is unaffected.
                    Matrix4x4 pm = tw.xf; tw.xf = Matrix4x4.TRS(c + Vector3.up * 0.95f, Quaternion.LookRotation(new Vector3(Mathf.Cos(f), 0f, Mathf.Sin(f))) * Quaternion.Euler(90f, 0f, 0f), Vector3.one);
                    tw.Sub(0);
                    tw.Prism(Vector3.zero, rr, rr, 0.9f, 6, 0f, false);
                    tw.Sub(1);
                    tw.Prism(new Vector3(0f, 0.9f, 0f), rr * 1.06f, rr * 1.06f, 0.08f, 6, 0f, false);
                    // Cells with (s + l) % 3 == 0 get the glowing submesh 3 fill, and the others
                    // get honey.
                    tw.Sub((s + l) % 3 == 0 ? 3 : 2);
                    tw.Prism(new Vector3(0f, 0.82f, 0f), rr * 0.8f, rr * 0.8f, 0.02f, 6, 0f, true);
                    tw.xf = pm;
                }
            }
            tw.Sub(3);
            tw.Prism(new Vector3(0f, levels * 1.9f, 0f), 0.9f, 0.6f, 1.1f, 6, 0f, true);
            tw.Prism(new Vector3(0f, levels * 1.9f + 1.1f, 0f), 0.6f, 0f, 1.6f, 6, 0f, true);
            var tower = Build(tw, new Material[] { wax, rimMat, honey, lampGlow }, p, Random.value * 360f, "waxTower", true);
            // The occlusion height levels*1.9 + 2.7 reaches the tip of the spire (1.1 + 1.6 above
            // the last level).
            Occlusion.Register(tower, levels * 1.9f + 2.7f, 3.4f);
            World.AddCircle(p, 3.1f);
            mapMarks.Add(new Vector4(p.x, p.z, 3.0f, 6f));
            // A stored y of 6 keeps fossil slabs at least 15 units away.
            pois.Add(new Vector3(p.x, 6f, p.z));
            AddLight(p + Vector3.up * (levels * 1.9f + 1f), Art.Hex("ffc060"), 14f, DynRoot).intensity = 1.4f;

            GameObject sw = new GameObject("TowerBees"); sw.transform.SetParent(DynRoot, false); sw.transform.position = p;
            // The swarm radius grows by PoolAlpha per level and its height by 1.2 per level.
            BeeFormation form = sw.AddComponent<BeeFormation>(); form.Init(p, 4.5f + levels * PoolAlpha, levels * 1.2f, 5, true);
        }
    }
}
