/*
 * Builds the props and ground rules for a generated map: a stock of procedural meshes for trees,
 * palms, pines, dead trees, rocks, tufts, flowers and crystals, each swapped for an imported asset
 * when ArtAssets has its key, plus special features such as the void pit and the toadstool ring.
 * It also answers spatial questions used during generation: the ground tile index at a point, the
 * distance to the nearest road, whether a point is in a bog, and whether it is free for
 * scattering. Place and Build put static props under Root, while animated or lit pieces go under
 * DynRoot. Lights either join the DayNight torch list or are registered with LightCuller.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Jalsafen
{
    public static partial class WorldGen
    {
        /// <summary>
        /// Lays a dark square quad 0.5 below the lake centre, wider than the lake by 2.5 on every
        /// side, then adds a ground field, a purple light, drifting motes and a map mark, all sized
        /// from the lake radius.
        /// </summary>
        static void BuildVoidPit(Lake l)
        {
            var mb = new MeshBuilder().Tex(32);
            // Half-width of the quad; a lake of radius 6 gives q = 8.5, so a 17 by 17 square.
            float q = l.r + 2.5f;
            mb.Quad(new Vector3(-q, 0, -q), new Vector3(-q, 0, q), new Vector3(q, 0, q), new Vector3(q, 0, -q));
            Art.MeshObject("VoidPit", mb.Build("voidPit"),
                Art.Mat("g_void", Art.Hex("6a4a9a"), new Color(0.25f, 0.05f, 0.4f), 0.05f),
                DynRoot, l.center + Vector3.down * 0.5f, false);
            // Uses the same World.AddCircle call as the toadstool stems, with a radius 0.6 inside
            // the lake edge.
            World.AddCircle(l.center, l.r - 0.6f);
            // Radius is r + 0.3 and the third argument grows with the lake, so r = 6 gives 37.
            GroundField.Spawn(l.center, l.r + 0.3f, 25f + l.r * 2f, 0f, Element.Arcane, Team.Enemy, null, true, false)
                .transform.SetParent(DynRoot, true);
            // Overrides the intensity of 2 that AddLight gives non-torch lights; the range of 2.4r
            // makes r = 6 reach 14.4.
            AddLight(l.center + Vector3.down * 0.5f, Art.Hex("b04aff"), l.r * 2.4f, DynRoot, false).intensity = 2.4f;
            var emo = new GameObject("VoidMotes");
            emo.transform.SetParent(DynRoot, false);
            emo.transform.position = l.center;
            var em = emo.AddComponent<AmbientEmitter>();
            em.kind = 2;
            em.radius = l.r;
            em.rate = l.r * 2.4f;
            em.color = Art.Hex("c86aff");
            // Packs centre x, z and radius, with 4 as the fourth component, where toadstools use
            // 8.
            mapMarks.Add(new Vector4(l.center.x, l.center.z, l.r, 4f));
        }

        /// <summary>
        /// Only lakes of kind 3 count, and a point must lie strictly within r − 0.5 of the centre
        /// horizontally. Squared distances avoid a square root: r = 4 gives a limit of 3.5,
        /// compared as 12.25. Returns on the first match, and returns false when there are no
        /// lakes.
        /// </summary>
        public static bool InBog(Vector3 p)
        {
            for (int i = 0; i < Lakes.Count; i++)
            {
                Lake l = Lakes[i];
                if (l.kind != 3) continue;
                float dx = p.x - l.center.x, dz = p.z - l.center.z;
                if (dx * dx + dz * dz < (l.r - 0.5f) * (l.r - 0.5f)) return true;
            }
            return false;
        }

        // The WITCHLIGHT: a toadstool ring around a glowing shrine in the mire.
        static void BuildWitchlight(Vector3 c)
        {
            // DressLandmark reads this position later and places the themed landmark model there.
            Landmark = c;
            Material capG = Art.Mat("cloth", Art.Hex("58e03c"), new Color(0.1f, 0.42f, 0.06f), 0.05f);
            Material capV = Art.Mat("cloth", Art.Hex("a866ee"), new Color(0.28f, 0.1f, 0.44f), 0.05f);
            // Up to 22 toadstools within 18 units, scaled 1.2 to 3.2, with lights; attempts that
            // land on blocked or safe ground are dropped, so fewer may appear.
            BuildToadstools(c, 18f, 22, capG, capV, 1.2f, 3.2f, true);
            var emo = new GameObject("Witchlights");
            emo.transform.SetParent(DynRoot, false);
            emo.transform.position = c;
            var em = emo.AddComponent<AmbientEmitter>();
            em.kind = 2;
            em.radius = 16f;
            em.rate = 14f;
            em.color = Art.Hex("8aff6a");
            // Shards use the green cap material and a pale emissive one whose colour exceeds 1, so
            // it glows brighter than plain white.
            RuinShards.Create(c, capG,
                Art.Mat("white", Art.Hex("e8b8ff"), new Color(1.6f, 0.8f, 2.4f), 0.05f),
                Art.Hex("b8ff8a"), 6f);
        }

        /// <summary>
        /// Each of count attempts picks a uniform random point in the disc and skips it, without
        /// retrying, if World reports it blocked or in the safe zone. The authored mushroom is
        /// tried first, stretched 1.35 times taller than wide; when that key is missing, the
        /// procedural stem-and-cap mesh is placed with uniform scale instead. Every fourth
        /// toadstool (t = 0, 4, 8…) takes cap2 and, when lights is set, a light that alternates: t
        /// = 0 and 8 purple, t = 4 and 12 green.
        /// </summary>
        static void BuildToadstools(Vector3 c, float radius, int count,
            Material cap, Material cap2, float minS, float maxS, bool lights)
        {
            Material stem = Art.Mat("plaster", Art.Hex("d8d0b8"));
            for (int t = 0; t < count; t++)
            {
                Vector2 ang = Random.insideUnitCircle * radius;
                Vector3 pos = c + new Vector3(ang.x, 0f, ang.y);
                if (World.Blocked(pos, 1.5f) || World.InSafeZone(pos)) continue;
                float s = Random.Range(minS, maxS);
                // A fresh builder each iteration; its Build runs only in the fallback path.
                var mb = new MeshBuilder().Tex(16);
                // Submesh 0 is the stem and submesh 1 the cap, matching the order of the material
                // array passed below.
                mb.Sub(0);
                mb.Prism(Vector3.zero, 0.22f, 0.18f, 1.4f, 6);
                mb.Sub(1);
                mb.Prism(new Vector3(0, 1.3f, 0), 0.9f, 0.15f, 0.45f, 8);
                float yaw = Random.value * 360f;
                GameObject shroom = Authored("env_mushroom", new[] { stem, t % 4 == 0 ? cap2 : cap },
                    pos, yaw, new Vector3(s, s * 1.35f, s), true);
                if (!shroom)
                    shroom = Place(mb.Build("toadstool"), new[] { stem, t % 4 == 0 ? cap2 : cap }, pos, yaw, s, true);
                // Occlusion and collision sizes scale with s, so a toadstool at s = 2 registers
                // 3.6 and 1.7 and a blocking circle of 0.5.
                Occlusion.Register(shroom, 1.8f * s, 0.85f * s, -1f);
                World.AddCircle(pos, 0.25f * s);
                mapMarks.Add(new Vector4(pos.x, pos.z, 0.5f * s, 8f));
                // The light sits at 1.6s above the base, just over the cap, and goes under Root.
                // Being a non-torch light it is culled by LightCuller, and its intensity is raised
                // from 2 to 1.8 here.
                if (lights && t % 4 == 0)
                    AddLight(pos + Vector3.up * 1.6f * s, t % 8 == 0 ? Art.Hex("c07aff") : Art.Hex("8aff6a"),
                        7f, Root, false).intensity = 1.8f;
            }
        }

        /// <summary>
        /// Projects p onto every segment of every road polyline with a clamped parameter, flattens
        /// both points to y = 0, and keeps the smallest horizontal distance. Example: a = (0,0,0),
        /// b = (10,0,0), p = (4,0,3) gives t = 0.4, nearest point (4,0,0) and distance 3. With no
        /// roads, or only single-point roads, 999 comes back.
        /// </summary>
        public static float RoadDist(Vector3 p)
        {
            float best = 999f;
            foreach (Vector3[] road in roads)
            {
                for (int i = 0; i < road.Length - 1; i++)
                {
                    Vector3 a = road[i], b = road[i + 1] - a;
                    // The projection uses the full 3D dot product, while the distance below
                    // ignores height.
                    float t = Mathf.Clamp01(Vector3.Dot(p - a, b) / b.sqrMagnitude);
                    Vector3 c = a + b * t; c.y = 0f;
                    Vector3 pp = p; pp.y = 0f;
                    best = Mathf.Min(best, (pp - c).magnitude);
                }
            }
            return best;
        }

        /// <summary>
        /// Horizontal distance only; a and b are struct copies, so the caller's vectors keep their
        /// y.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b)
        {
            a.y = 0f; b.y = 0f;
            return (a - b).magnitude;
        }

        /// <summary>
        /// Picks a ground tile index by checking regions in a fixed priority order, and the first
        /// rule that matches wins. The order is safe zone, lakes, map-specific tilers, arena,
        /// walkability mask, roads, LumenVale ruins, zones, then a noise threshold raised near
        /// woods and map borders. Reordering these checks changes which rule wins where regions
        /// overlap.
        /// </summary>
        public static int TileAt(Vector3 p)
        {
            // A square safe zone is tile 3 throughout.
            if (World.SafeIsSquare
                && Mathf.Abs(p.x - World.SafeCenter.x) < World.SafeHalf
                && Mathf.Abs(p.z - World.SafeCenter.z) < World.SafeHalf)
                return 3;
            // A round safe zone is tile 3 within 5 units of its centre and tile 2 out to 1.5
            // inside its edge.
            if (!World.SafeIsSquare && Flat(p, World.SafeCenter) < World.SafeHalf - 1.5f)
                return Flat(p, World.SafeCenter) < 5f ? 3 : 2;
            foreach (Lake l in Lakes)
            {
                // Noise jitters the lake edge: a noise value of 0.8 adds 0.9 to the distance,
                // shrinking the lake at that spot. The first lake in the list that matches decides
                // the tile.
                float d = Flat(p, l.center) + (Art.ValueNoise(p.x * 0.3f, p.z * 0.3f, 5, 999) - 0.5f) * 3f;
                if (d < l.r) return (l.kind == 1 || l.kind == 3) ? 6 : 4;
                // A 1.8-unit shore band beyond the jittered edge.
                if (d < l.r + 1.8f) return 5;
            }
            if (World.Map == MapId.Amberhold)
            {
                // The map-specific helpers return a negative value to defer to the general rules
                // below.
                int at = AmberTile(p);
                if (at >= 0) return at;
            }
            if (World.Map == MapId.LodestarReaches)
            {
                int lt = LodeTile(p);
                if (lt >= 0) return lt;
            }
            if (World.Map == MapId.Elysium)
            {
                int et = ElyTile(p);
                if (et >= 0) return et;
            }
            float da = Flat(p, ArenaCenter);
            // Arena: within 5 is 3, from 5 to 15 is 2, and a ring from 15 to 16.8 is 3 again.
            if (da < 15f) return da < 5f ? 3 : 2;
            if (da < 16.8f) return 3;
            if (World.HasMask)
            {
                bool holes = Layout != null && Layout.HoleStyle;
                // Unwalkable mask ground is 4 on hole-style layouts; otherwise it is 5 when
                // rockTop is set and 1 when not.
                if (!World.Walkable(p))
                {
                    if (!holes)
                        return (Layout != null && Layout.rockTop) ? 5 : 1;
                    return 4;
                }
                // On hole-style layouts, walkable ground with any unwalkable neighbour 1.6 units
                // away along x or z becomes a rim tile 5.
                if (holes && (!World.Walkable(p + new Vector3(1.6f, 0f, 0f))
                              || !World.Walkable(p - new Vector3(1.6f, 0f, 0f))
                              || !World.Walkable(p + new Vector3(0f, 0f, 1.6f))
                              || !World.Walkable(p - new Vector3(0f, 0f, 1.6f))))
                    return 5;
            }
            // Road bands have a noisy edge: the noise shifts the distance by up to about 0.6,
            // against a threshold of 2.
            if (RoadDist(p) + (Art.ValueNoise(p.x * 0.5f, p.z * 0.5f, 9, 999) - 0.5f) * 1.2f < 2f) return 2;
            if (World.Map == MapId.LumenVale && Flat(p, ruinsCenter) < 12f && Art.ValueNoise(p.x * 0.4f, p.z * 0.4f, 12, 999) > 0.55f) return 3;
            // Low-frequency base noise; values above 0.62 become tile 1 at the end.
            float n = Art.ValueNoise(p.x * 0.06f, p.z * 0.06f, 2, 999);
            var zn = World.ZoneAt(p);
            // Named woods add 0.3, so a base of 0.35 becomes 0.65 and turns to tile 1.
            if (zn != null && (zn.name == "Howling Woods" || zn.name == "Whitepine Woods" || zn.name == "Burning Grove")) n += 0.3f;
            if (zn != null && (zn.name == "Ashgrey Heath" || zn.name == "Obsidian Flats")
                && Art.ValueNoise(p.x * 0.2f, p.z * 0.2f, 21, 999) > 0.62f)
                return zn.name == "Obsidian Flats" ? 5 : 2;
            // Within 17 units of the map edge, 0.4 is added; a base of 0.3 becomes 0.7, which
            // gives tile 1.
            if (Mathf.Abs(p.x) > World.Half - 17f || Mathf.Abs(p.z) > World.Half - 17f) n += 0.4f;
            return n > 0.62f ? 1 : 0;
        }

        // Props must not hang in the holes of a circular/odd-shaped map, and must
        // keep a clear radius from any POINT OF INTEREST so the vague hints stay readable.
        static bool FreeForScatter(Vector3 p, float margin = 0f)
        {
            // margin is added to every clearance below, so larger props can ask for more room; a
            // margin of 1 widens the road clearance from 3.2 to 4.2.
            if (World.HasMask && !OpenAround(p, 1.5f + margin)) return false;
            if (World.SafeIsSquare)
            {
                if (Mathf.Abs(p.x - World.SafeCenter.x) < World.SafeHalf + 3f + margin
                    && Mathf.Abs(p.z - World.SafeCenter.z) < World.SafeHalf + 3f + margin)
                    return false;
            }
            else if (Flat(p, World.SafeCenter) < World.SafeHalf + 3f + margin) return false;
            foreach (Lake l in Lakes) if (Flat(p, l.center) < l.r + 2.5f + margin) return false;
            if (Flat(p, ArenaCenter) < 19f + margin) return false;
            // Each entry in pois stores its position in x and z and its clearance radius in y.
            foreach (Vector3 m in pois)
                if (Flat(p, new Vector3(m.x, 0f, m.z)) < m.y + margin) return false;
            if (RoadDist(p) < 3.2f + margin) return false;   // keep the road corridors clear
            return true;
        }

        /// <summary>
        /// Builds every procedural mesh set once; the null check on roundTrees makes later calls
        /// return at once. After building, each entry is replaced by the imported asset of the
        /// matching key where one exists, and then DetailTrees runs.
        /// </summary>
        static void BuildPropMeshes()
        {
            if (roundTrees != null) return;
            roundTrees = new Mesh[5];
            for (int i = 0; i < roundTrees.Length; i++)
            {
                var mb = new MeshBuilder().Tex(32);
                mb.Sub(0);
                // Trunk height grows with the variant, from 1.6 for i = 0 to 2.6 for i = 4.
                float h = 1.6f + i * 0.25f;
                mb.Prism(Vector3.zero, 0.38f, 0.26f, h, 6, i);
                // A branch stub sits at 60% of trunk height, turned 50° further for each variant.
                mb.Box(new Vector3(0.35f, h * 0.6f, 0f), new Vector3(0.7f, 0.18f, 0.18f),
                    Quaternion.Euler(0f, i * 50, 35f));
                mb.Sub(1);
                mb.Blob(new Vector3(0f, h + 1.0f, 0f), new Vector3(1.7f, 1.35f, 1.7f), i * 13, 0.22f);
                mb.Blob(new Vector3(0.9f, h + 0.5f, 0.4f), new Vector3(1.0f, 0.85f, 1.0f), i * 13 + 5, 0.25f, false);
                mb.Blob(new Vector3(-0.7f, h + 1.6f, -0.5f), new Vector3(1.0f, 0.8f, 1.0f), i * 13 + 9, 0.25f, false);
                roundTrees[i] = mb.Build("tree" + i);
            }
            palmTrees = new Mesh[3];
            for (int i = 0; i < palmTrees.Length; i++)
            {
                var mb = new MeshBuilder().Tex(32);
                mb.Sub(0);
                // Each trunk segment is offset along x by 0.12·curve·y², bending the palm. For i =
                // 0, the segment at y = 3 shifts by 0.194. Variants have 7, 8 and 9 segments, each
                // narrower than the last by 0.012.
                float curve = 0.18f + i * 0.08f;
                Vector3 top = Vector3.zero;
                int segments = 7 + i;
                for (int s = 0; s < segments; s++)
                {
                    float y = s * 0.5f;
                    float x = curve * y * y * 0.12f;
                    top = new Vector3(x, y, 0f);
                    mb.Prism(top, 0.24f - s * 0.012f, 0.20f - s * 0.012f,
                        0.52f, 6, i * 7 + s);
                }

                // top holds the base of the last segment; adding 0.5 puts the crown near that
                // segment's top, since each segment is 0.52 tall.
                top += Vector3.up * 0.5f;
                mb.Sub(1);
                // Seven fronds, each made of an inner box tilted 22° and an outer box lower and
                // further out, tilted 48°, so the tip droops. Every variant turns the whole crown
                // 20° further.
                for (int leaf = 0; leaf < 7; leaf++)
                {
                    float a = leaf / 7f * 360f + i * 20f;
                    Quaternion rot = Quaternion.Euler(0, a, 0);
                    mb.Box(top + rot * new Vector3(0f, 0.05f, 0.85f),
                        new Vector3(0.5f, 0.06f, 1.7f), rot * Quaternion.Euler(22, 0, 0));
                    mb.Box(top + rot * new Vector3(0f, -0.45f, 1.95f),
                        new Vector3(0.42f, 0.05f, 1.1f), rot * Quaternion.Euler(48, 0, 0));
                }

                // Coconuts go back into submesh 0 and share the trunk material.
                mb.Sub(0);
                for (int coco = 0; coco < 3; coco++)
                {
                    float a = coco * 2.1f;
                    mb.Blob(top + new Vector3(Mathf.Cos(a) * 0.22f, -0.2f, Mathf.Sin(a) * 0.22f),
                        Vector3.one * 0.2f, 300 + coco, 0.1f, false);
                }

                palmTrees[i] = mb.Build("palm" + i);
            }
            pines = new Mesh[3];
            for (int i = 0; i < pines.Length; i++)
            {
                var mb = new MeshBuilder().Tex(32);
                mb.Sub(0);
                mb.Prism(Vector3.zero, 0.3f, 0.2f, 1.2f, 5, i);
                mb.Sub(1);
                // Four tiers stacked 1.05 apart, each tier's radius 0.74 times the one below: for
                // i = 0 that is 1.7, 1.258, 0.931 and 0.689.
                float y = 0.9f, r = 1.7f + i * 0.15f;
                for (int k = 0; k < 4; k++)
                {
                    mb.Prism(new Vector3(0f, y, 0f), r, 0f, 1.9f, 7, k * 0.4f + i);
                    y += 1.05f;
                    r *= 0.74f;
                }
                pines[i] = mb.Build("pine" + i);
            }
            deadTrees = new Mesh[3];
            for (int i = 0; i < deadTrees.Length; i++)
            {
                var mb = new MeshBuilder().Tex(32);
                // No Sub call is made, so trunk and branches share the single default submesh.
                mb.Prism(Vector3.zero, 0.32f, 0.12f, 3.2f, 5, i);
                for (int k = 0; k < 4; k++)
                {
                    // Branches start at heights 1.6, 2.0, 2.4 and 2.8, each shorter than the last
                    // by 0.2 and angled more steeply.
                    mb.Box(new Vector3(0f, 1.6f + k * 0.4f, 0f), new Vector3(0.12f, 1.4f - k * 0.2f, 0.12f),
                        Quaternion.Euler(0, k * 95 + i * 30, 50 + k * 8));
                }
                deadTrees[i] = mb.Build("dead" + i);
            }
            rocks = new Mesh[6];
            for (int i = 0; i < rocks.Length; i++)
            {
                var mb = new MeshBuilder().Tex(32);
                // The final flag alternates between even and odd variants.
                mb.Blob(new Vector3(0f, 0.35f, 0f), new Vector3(1f + i * 0.12f, 0.75f, 0.85f), 100 + i, 0.3f, i % 2 == 0);
                rocks[i] = mb.Build("rock" + i);
            }
            tufts = new Mesh[3];
            for (int i = 0; i < tufts.Length; i++)
            {
                var mb = new MeshBuilder().Tex(32);
                for (int k = 0; k < 4; k++)
                {
                    float a = k * 47 + i * 20;
                    float h = 0.35f + k % 3 * 0.12f;
                    Quaternion q = Quaternion.Euler(0, a, 0);
                    Vector3 p0 = q * new Vector3(0.12f, 0f, 0f), side = q * new Vector3(0.07f, 0f, 0f);
                    Vector3 tip = p0 * 1.8f + Vector3.up * h;
                    // Each blade is emitted twice with opposite winding, so it shows from both
                    // sides.
                    mb.Tri(p0 - side, tip, p0 + side);
                    mb.Tri(p0 + side, tip, p0 - side);
                }
                tufts[i] = mb.Build("tuft" + i);
            }
            flowers = new Mesh[1];
            {
                var mb = new MeshBuilder().Tex(16);
                mb.Sub(0);
                // Three stems in submesh 0, with the heads above them in submesh 1.
                for (int k = 0; k < 3; k++) mb.Box(new Vector3((k - 1) * 0.18f, 0.12f, (k % 2) * 0.15f), new Vector3(0.04f, 0.24f, 0.04f));
                mb.Sub(1);
                for (int k = 0; k < 3; k++) mb.Box(new Vector3((k - 1) * 0.18f, 0.27f, (k % 2) * 0.15f), new Vector3(0.12f, 0.08f, 0.12f));
                flowers[0] = mb.Build("flower");
            }
            crystalMeshes = new Mesh[4];
            for (int i = 0; i < crystalMeshes.Length; i++)
            {
                // Unlike the other sets, this builder makes no Tex call.
                var mb = new MeshBuilder();
                mb.Blob(new Vector3(0f, 0.9f + i * 0.2f, 0f), new Vector3(0.3f, 1.0f + i * 0.25f, 0.3f), 200 + i, 0.1f, false);
                mb.Blob(new Vector3(0.45f, 0.5f, 0.2f), new Vector3(0.2f, 0.55f, 0.2f), 210 + i, 0.1f, false);
                mb.Blob(new Vector3(-0.35f, 0.4f, -0.25f), new Vector3(0.18f, 0.45f, 0.18f), 220 + i, 0.1f, false);
                crystalMeshes[i] = mb.Build("crystal" + i);
            }

            // Copies of the procedural trees are kept before the slots are overwritten, so the
            // biome sets below fall back to procedural meshes rather than imported ones.
            Mesh[] fallbackRound = (Mesh[])roundTrees.Clone();
            Mesh[] fallbackPines = (Mesh[])pines.Clone();
            for (int i = 0; i < roundTrees.Length; i++)
                roundTrees[i] = ImportedTreeMesh("env_tree_round_" + i, fallbackRound[i]);
            for (int i = 0; i < pines.Length; i++)
                pines[i] = ImportedTreeMesh("env_tree_pine_" + i, fallbackPines[i]);
            for (int i = 0; i < deadTrees.Length; i++)
                deadTrees[i] = ImportedTreeMesh("env_tree_dead_" + i, deadTrees[i]);
            for (int i = 0; i < rocks.Length; i++) rocks[i] = ImportedMesh("env_rock_" + i, rocks[i]);
            for (int i = 0; i < crystalMeshes.Length; i++) crystalMeshes[i] = ImportedMesh("env_crystal_" + i, crystalMeshes[i]);

            // New biomes reuse the same authored kits.
            mireTrees = new Mesh[3];
            gloomTrees = new Mesh[3];
            frostPines = new Mesh[3];
            stormPines = new Mesh[3];
            basaltRocks = new Mesh[3];
            for (int i = 0; i < 3; i++)
            {
                mireTrees[i] = ImportedTreeMesh("env_tree_mire_" + i, fallbackRound[i]);
                gloomTrees[i] = ImportedTreeMesh("env_tree_gloom_" + i, fallbackRound[i]);
                frostPines[i] = ImportedTreeMesh("env_tree_frost_" + i, fallbackPines[i]);
                stormPines[i] = ImportedTreeMesh("env_tree_storm_" + i, fallbackPines[i]);
                // Basalt falls back to rocks[i], which may already be the imported rock by this
                // point.
                basaltRocks[i] = ImportedMesh("env_rock_basalt_" + i, rocks[i]);
            }
            DetailTrees();
        }

        static Mesh ImportedMesh(string key, Mesh fallback)
        {
            return ArtAssets.TryMesh(key, out Mesh m) ? m : fallback;
        }

        // Fits an imported tree vertex into the fallback mesh's envelope: each side of
        // the horizontal axes is scaled to the target bounds, and height is rescaled too.
        static Vector3 TreeEnvelopeVertex(Vector3 p, Bounds source, Bounds target)
        {
            // Picks the source and target bound on the same side of the pivot as the vertex.
            // Example: source max.x 2, target max.x 1.5 and x = 1 gives 0.75. A side whose source
            // bound is near zero is left unscaled.
            float sx = p.x < 0f ? source.min.x : source.max.x;
            float sz = p.z < 0f ? source.min.z : source.max.z;
            float tx = p.x < 0f ? target.min.x : target.max.x;
            float tz = p.z < 0f ? target.min.z : target.max.z;
            if (Mathf.Abs(sx) > 0.0001f) p.x *= tx / sx;
            if (Mathf.Abs(sz) > 0.0001f) p.z *= tz / sz;
            // Height maps linearly from the source y-range onto the target's; the caller rejects
            // flat assets, so this division has a nonzero size.
            p.y = target.min.y + (p.y - source.min.y) * target.size.y / source.size.y;
            return p;
        }

        static Mesh ImportedTreeMesh(string key, Mesh fallback)
        {
            // Missing assets and assets with any bounds axis under 0.001 keep the procedural mesh.
            if (!ArtAssets.TryMesh(key, out Mesh asset)) return fallback;
            Bounds b = asset.bounds;
            Bounds t = fallback.bounds;
            if (b.size.x < 0.001f || b.size.y < 0.001f || b.size.z < 0.001f) return fallback;
            // Only positions and triangle indices carry over into the rebuilt mesh, submesh by
            // submesh; the asset's own normals and UVs are not copied.
            Vector3[] verts = asset.vertices;
            for (int i = 0; i < verts.Length; i++)
                verts[i] = TreeEnvelopeVertex(verts[i], b, t);
            var mb = new MeshBuilder().Tex(32);
            for (int sub = 0; sub < asset.subMeshCount; sub++)
            {
                mb.Sub(sub);
                int[] tris = asset.GetTriangles(sub);
                for (int i = 0; i < tris.Length; i += 3)
                    mb.Tri(verts[tris[i]], verts[tris[i + 1]], verts[tris[i + 2]]);
            }
            return mb.Build(key + "OriginalEnvelope");
        }

        // One themed landmark per named map; every other map uses the lumen theme.
        static string ArtTheme(MapId map) => map switch
        {
            MapId.Frostfang => "frost",
            MapId.Emberfall => "ember",
            MapId.SunkenMire => "mire",
            MapId.StarfallWastes => "starfall",
            MapId.GloomrootHollow => "gloom",
            MapId.StormspireHeights => "storm",
            MapId.ShatteredRift => "rift",
            MapId.LodestarReaches => "lodestar",
            MapId.Elysium => "elysium",
            _ => "lumen"
        };

        // Explicit exterior pieces may need a slightly larger silhouette than the
        // shared imported kits. Build the scaled mesh for that instance (cached per
        // key and scale) while preserving every other prefab/material/collision default.
        static Mesh AuthoredMesh(string key, Vector3 scale)
        {
            // Returns null when the key is missing, which callers treat as the cue to build their
            // own fallback.
            if (!ArtAssets.TryMesh(key, out Mesh asset)) return null;
            // At unit scale the shared asset itself is returned, so it must not be modified.
            if (scale == Vector3.one) return asset;
            // "R" formatting round-trips the floats, so scales that differ only slightly still get
            // separate cache entries.
            string cacheKey = key + "|" + scale.x.ToString("R") + "|" + scale.y.ToString("R")
                              + "|" + scale.z.ToString("R");
            if (authoredScaledMeshes.TryGetValue(cacheKey, out Mesh cached)) return cached;
            // Instantiate copies the mesh, leaving the shared asset untouched.
            var m = Object.Instantiate(asset);
            m.name = key + "Scaled";
            Vector3[] verts = m.vertices;
            for (int i = 0; i < verts.Length; i++) verts[i] = Vector3.Scale(verts[i], scale);
            m.vertices = verts;
            Vector3[] normals = m.normals;
            if (normals.Length == verts.Length)
            {
                // Normals take the inverse-transpose of the scale: scale (2,1,1) turns (1,1,0)
                // into (0.5,1,0) before normalising.
                Matrix4x4 inv = Matrix4x4.Scale(scale).inverse.transpose;
                for (int i = 0; i < normals.Length; i++)
                    normals[i] = inv.MultiplyVector(normals[i]).normalized;
                m.normals = normals;
            }
            else m.RecalculateNormals();
            m.RecalculateBounds();
            Vector3[] outNormals = m.normals;
            var uv = new Vector2[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                Vector3 p = verts[i], n = outNormals[i];
                n = new Vector3(Mathf.Abs(n.x), Mathf.Abs(n.y), Mathf.Abs(n.z));
                // UVs are replaced by a planar projection along the dominant normal axis at half
                // scale: an upward-facing vertex at (4, 0, 2) maps to (2, 1).
                uv[i] = n.y >= n.x && n.y >= n.z ? new Vector2(p.x, p.z) * 0.5f
                    : (n.x >= n.z ? new Vector2(p.z, p.y) * 0.5f : new Vector2(p.x, p.y) * 0.5f);
            }
            m.uv = uv;
            // Entries stay cached for the life of the dictionary and are reused by every later
            // request with the same key and scale.
            authoredScaledMeshes[cacheKey] = m;
            return m;
        }

        static GameObject Authored(string key, Material[] mats, Vector3 position,
            float yaw, Vector3 scale, bool shadows = true)
        {
            // The scale is baked into the mesh, so Place is given a uniform scale of 1; null comes
            // back when the asset is missing.
            Mesh mesh = AuthoredMesh(key, scale);
            return mesh ? Place(mesh, mats, position, yaw, 1f, shadows) : null;
        }
        /// <summary>
        /// Unit-scale shorthand, which returns the shared asset unscaled.
        /// </summary>
        static GameObject Authored(string key, Material[] mats, Vector3 position, float yaw)
            => Authored(key, mats, position, yaw, Vector3.one);

        static void DressLandmark(MapId map)
        {
            // Skips when Landmark.x exceeds 9000, and on three maps.
            if (Landmark.x > 9000f || map == MapId.Amberhold
                || map == MapId.LodestarReaches || map == MapId.Elysium) return;
            // The model is lifted 0.015 and turned 22.5°, scaled 1.6 on LumenVale and 2.1
            // elsewhere; the third material takes the region colour, with 12% of it as emission.
            Authored("env_landmark_" + ArtTheme(map),
                new[] { B.rock, Art.Metal("gold", Art.Hex("e9c785")),
                    Art.Mat("ice", Regions.Meta(map).color, Regions.Meta(map).color * 0.12f, 0.05f) },
                Landmark + Vector3.up * 0.015f, 22.5f,
                Vector3.one * (map == MapId.LumenVale ? 1.6f : 2.1f));
        }

        static Color MatCol(Material m)
        {
            // Falls back to a fixed green when the material is null or has no _BaseColor.
            return m != null && m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor") : Art.Hex("8ac870");
        }

        /// <summary>
        /// Clears the static flag and moves the object under DynRoot, keeping its world position.
        /// </summary>
        static GameObject Dyn(GameObject go)
        {
            go.isStatic = false;
            go.transform.SetParent(DynRoot, true);
            return go;
        }

        /// <summary>
        /// Yaw-only rotation with uniform scale under Root; marking it static lets batching treat
        /// it as fixed scenery.
        /// </summary>
        static GameObject Place(Mesh m, Material[] mats, Vector3 p, float yaw,
            float scale, bool shadows = true)
        {
            var go = Art.MeshObject(m.name, m, mats, Root, p, shadows);
            go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            go.transform.localScale = Vector3.one * scale;
            go.isStatic = true;                      // baked into the static batch
            return go;
        }

        static GameObject Build(MeshBuilder mb, Material[] mats, Vector3 pos, float yaw = 0f,
            string name = "prop", bool shadows = true)
        {
            // The mesh is built here and named after the object.
            var go = Art.MeshObject(name, mb.Build(name), mats, Root, pos, shadows);
            go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            go.isStatic = true;
            return go;
        }

        /// <summary>
        /// Torch lights start at 0 and are left to DayNight to switch; other lights start at 2 and
        /// go to LightCuller. Callers in this file overwrite the intensity afterwards.
        /// </summary>
        static Light AddLight(Vector3 p, Color c, float range, Transform parent, bool torch = true)
        {
            var go = new GameObject("light");
            go.transform.SetParent(parent, false);
            go.transform.position = p;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = c;
            l.range = range;
            l.intensity = torch ? 0f : 2f;       // flickering torches are switched with DayNight
            l.shadows = LightShadows.None;       // far too many shadow lights otherwise
            if (torch) DayNight.Torches.Add(l);
            else LightCuller.Register(l);
            return l;
        }
    }
}
