/*
 * Rebuilds the tree meshes with seeded leaf tufts and root skirts, and tints leaf and rock
 * materials per ground position from a sine hash, caching the tinted copies per source material.
 * It also places brush patches and records them in Brushes for InBrush, answers whether a point is
 * slick under OnIce, and builds ice fishing holes. It bakes a contact-shadow texture, optionally
 * with a damp band along water, and publishes it as global shader values. Flame lights are tracked
 * in flameLights for HasFlame.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// Tree detailing and shading, brush patches, ice, and the baked contact shadows.
    /// </summary>
    public static partial class WorldGen
    {
        // --- trees ------------------------------------------------------

        // Copies the tree mesh and grows leaf tufts over its canopy submesh — conifers tip theirs
        // downward, broadleaves lean theirs up and outward — plus an optional skirt of roots at the base.
        // Deterministic in the seed.
        private static Mesh Leafy(Mesh src, int seed, int tufts, float size, bool needles, bool roots)
        {
            // Meshes with fewer than two submeshes are returned as the same instance, because
            // submesh 1 is read below as the canopy.
            if (src == null || src.subMeshCount < 2) return src;
            // A seeded System.Random makes the tufts and roots repeat exactly for the same seed;
            // rand wraps NextDouble as a float in 0..1.
            var rng = new System.Random(seed);
            Func<float> rand = () => (float)rng.NextDouble();
            var verts = src.vertices;
            var mb = new MeshBuilder().Tex(32);
            // Every source triangle is copied into the matching builder submesh first, so the
            // result keeps the original shape and submesh layout. Only vertex positions are read
            // from the source.
            for (int s = 0; s < src.subMeshCount; s++)
            {
                mb.Sub(s);
                var tris = src.GetTriangles(s);
                for (int i = 0; i + 2 < tris.Length; i += 3)
                    mb.Tri(verts[tris[i]], verts[tris[i + 1]], verts[tris[i + 2]]);
            }

            var leaf = src.GetTriangles(1);
            int leafTris = leaf.Length / 3;
            if (leafTris > 0)
            {
                // The centre averages the index list, so a vertex shared by several triangles
                // counts once per use; leafTris > 0 already guarantees at least three entries.
                var centre = Vector3.zero;
                foreach (var idx in leaf) centre += verts[idx];
                centre /= Mathf.Max(1, leaf.Length);
                mb.Sub(1);
                int placed = 0;
                // There are at most tufts * 3 draws, and rejected samples spend a draw without
                // placing anything, so fewer than tufts may appear. For example, 46 tufts allow
                // 138 draws.
                for (int tries = 0; tries < tufts * 3 && placed < tufts; tries++)
                {
                    // The triangle is picked uniformly by index rather than by area, so a small
                    // triangle gets as many tufts on average as a large one.
                    int t = rng.Next(leafTris) * 3;
                    var a = verts[leaf[t]];
                    var b = verts[leaf[t + 1]];
                    var c = verts[leaf[t + 2]];
                    float u = rand(), v = rand();
                    // Folding u and v back when their sum passes 1 keeps the point inside the
                    // triangle; for example, (0.8, 0.6) becomes (0.2, 0.4).
                    if (u + v > 1f) { u = 1f - u; v = 1f - v; }
                    var at = a + (b - a) * u + (c - a) * v;
                    var normal = Vector3.Cross(b - a, c - a);
                    if (normal.sqrMagnitude < 1e-8f) continue;
                    normal.Normalize();
                    // The normal is flipped to point away from the canopy centre, whatever the
                    // triangle's winding.
                    if (Vector3.Dot(normal, at - centre) < 0f) normal = -normal;
                    // Broadleaf tufts skip spots whose outward normal points steeply down (y below
                    // -0.55), which leaves canopy undersides bare.
                    if (!needles && normal.y < -0.55f) continue;
                    if (needles)
                        normal = (normal + Vector3.down * 0.55f).normalized;
                    else
                        normal = (normal + Vector3.up * 0.15f + (at - centre).normalized * 0.25f).normalized;
                    // The length spans size times 0.65 to 1.35; at size 0.42 that is about 0.27 to
                    // 0.57.
                    float len = size * (0.65f + 0.7f * rand());
                    // The base is set back along the normal by len times PoolAlpha, and needle
                    // tufts are narrower (width ratio 0.32 against 0.55).
                    Tuft(mb, at - normal * len * PoolAlpha, normal, len, needles ? 0.32f : 0.55f, rand() * 360f);
                    placed++;
                }
            }

            if (roots)
            {
                // Roots go into submesh 0, so they take the first material rather than the leaf
                // one.
                mb.Sub(0);
                // Next(3) returns 0 to 2, so 3 to 5 roots are made.
                int count = 3 + rng.Next(3);
                float start = rand() * 360f;
                for (int i = 0; i < count; i++)
                {
                    // The roots are spread evenly around a random start with ±15° jitter; with 4
                    // roots the spacing is 90°.
                    float yaw = start + i * 360f / count + (rand() - 0.5f) * 30f;
                    var rot = Quaternion.Euler(0f, yaw, 0f);
                    float len = ShaftAlpha + rand() * 0.25f;
                    // Each box sits 0.22 + len*0.35 out along its yaw and is pitched 16° about its
                    // own x axis after the yaw.
                    mb.Box(rot * new Vector3(0f, 0.06f, 0.22f + len * 0.35f), new Vector3(0.15f, 0.13f, len),
                        rot * Quaternion.Euler(16f, 0f, 0f));
                }
            }
            return mb.Build(src.name + "Leafy");
        }

        // A four-sided pyramid from p along n, each face wound to point away from the base centre.
        private static void Tuft(MeshBuilder mb, Vector3 p, Vector3 n, float len, float width, float spinDeg)
        {
            // Up is used as the reference axis unless n is nearly vertical (|y| ≥ 0.9), where the
            // cross product would collapse, and then right is used instead.
            var side = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            side = Quaternion.AngleAxis(spinDeg, n) * side;
            var fwd = Vector3.Cross(n, side).normalized;
            // The rim radius is len times width; for example, len 0.5 and width 0.55 give 0.275.
            float r = len * width;
            var tip = p + n * len;
            var rim = new[] { p + side * r, p + fwd * r, p - side * r, p - fwd * r };
            for (int i = 0; i < 4; i++)
            {
                var a = rim[i];
                var b = rim[(i + 1) % 4];
                var mid = (a + b + tip) / 3f;
                // The face normal is compared with the direction from p to the face centroid, and
                // the winding is swapped when it points inward. This makes each face point outward
                // whatever the handedness of side and fwd.
                if (Vector3.Dot(Vector3.Cross(b - a, tip - a), mid - p) >= 0f) mb.Tri(a, b, tip);
                else mb.Tri(b, a, tip);
            }
        }

        /// <summary>
        /// Each mesh in the six arrays is replaced in place, with seeds offset 100 apart per family
        /// plus the index. Running this again would add a second set of tufts and roots to the
        /// meshes that were already detailed.
        /// </summary>
        private static void DetailTrees()
        {
            for (int i = 0; i < roundTrees.Length; i++) roundTrees[i] = Leafy(roundTrees[i], 500 + i, 46, 0.42f, false, true);
            for (int i = 0; i < pines.Length; i++) pines[i] = Leafy(pines[i], 600 + i, 40, 0.36f, true, true);
            for (int i = 0; i < mireTrees.Length; i++) mireTrees[i] = Leafy(mireTrees[i], 700 + i, 40, 0.44f, false, true);
            for (int i = 0; i < gloomTrees.Length; i++) gloomTrees[i] = Leafy(gloomTrees[i], 800 + i, 40, 0.4f, false, true);
            for (int i = 0; i < frostPines.Length; i++) frostPines[i] = Leafy(frostPines[i], 900 + i, 36, 0.34f, true, true);
            for (int i = 0; i < stormPines.Length; i++) stormPines[i] = Leafy(stormPines[i], 1000 + i, 36, 0.34f, true, true);
        }

        // A stable 0..1 value per ground position, so the same spot always gets the same look.
        private static float TreeHash(Vector3 p, int salt)
        {
            // Only x and z feed the hash, so points that differ only in height share a value;
            // subtracting the floor leaves a fraction in [0, 1). Salts 1 to 4 give independent
            // values for leaf shade, proportion, rock shade and blossom.
            float h = Mathf.Sin(p.x * 12.9898f + p.z * 78.233f + salt * 37.719f) * 43758.547f;
            return h - Mathf.Floor(h);
        }

        // Swaps the leaf material for one of three brightness steps; on the default map a few trees blossom.
        private static Material[] Shade(Material[] mats, Vector3 p)
        {
            // Only arrays with at least two materials are tinted, and the last one is taken as the
            // leaves.
            if (mats == null || mats.Length < 2) return mats;
            var leaves = mats[mats.Length - 1];
            if (!leaves) return mats;
            // The cached set is rebuilt when slot 1 is missing, for example after a material was
            // destroyed; slot 0 always holds the untinted source.
            if (!leafShades.TryGetValue(leaves, out var shades) || shades[1] == null)
            {
                shades = new Material[4];
                shades[0] = leaves;
                // Each channel is scaled by ShadeMul[i] and clamped to 0..1, and alpha is kept.
                var baseCol = leaves.HasProperty("_BaseColor") ? leaves.GetColor("_BaseColor") : Color.white;
                for (int i = 1; i < 4; i++)
                {
                    var m = new Material(leaves) { name = leaves.name + "_shade" + i };
                    m.SetColor("_BaseColor", new Color(Mathf.Clamp01(baseCol.r * ShadeMul[i].x),
                        Mathf.Clamp01(baseCol.g * ShadeMul[i].y), Mathf.Clamp01(baseCol.b * ShadeMul[i].z), baseCol.a));
                    shades[i] = m;
                }
                leafShades[leaves] = shades;
            }
            // Every call registers all four shades with Foliage, including cached ones.
            foreach (var m in shades) Foliage.RegisterLeaves(m);

            // A blossom needs the default map, the B.treeLeaves material and a hash below 0.07,
            // which is roughly 7% of positions. The blossom material is created once and shared.
            if (World.Map == default(MapId) && leaves == B.treeLeaves && TreeHash(p, 4) < 0.07f)
            {
                if (!blossom) blossom = Art.Mat("leaves", Art.Hex("f4b6cf"), null, 0.05f);
                Foliage.RegisterLeaves(blossom);
                // The array is cloned so the caller's array is left untouched.
                var bloom = (Material[])mats.Clone();
                bloom[bloom.Length - 1] = blossom;
                return bloom;
            }

            // The level is the hash times 4, truncated; a hash of 0.6 gives level 2. Level 0 keeps
            // the original array, which happens for about a quarter of positions.
            int level = Mathf.Min(3, (int)(TreeHash(p, 1) * 4f));
            if (level == 0) return mats;
            var shaded = (Material[])mats.Clone();
            shaded[shaded.Length - 1] = shades[level];
            return shaded;
        }

        // The same for single-material rocks; the cool level only on the default map, the mire and the hollow.
        private static Material[] RockShade(Material[] mats, Vector3 p)
        {
            // Only single-material rocks are tinted; anything else passes through.
            if (mats == null || mats.Length != 1 || !mats[0]) return mats;
            var rock = mats[0];
            if (!rockShades.TryGetValue(rock, out var shades) || shades[1] == null)
            {
                shades = new Material[4];
                shades[0] = rock;
                var baseCol = rock.HasProperty("_BaseColor") ? rock.GetColor("_BaseColor") : Color.white;
                for (int i = 1; i < 4; i++)
                {
                    var m = new Material(rock) { name = rock.name + "_shade" + i };
                    m.SetColor("_BaseColor", new Color(Mathf.Clamp01(baseCol.r * RockMul[i].x),
                        Mathf.Clamp01(baseCol.g * RockMul[i].y), Mathf.Clamp01(baseCol.b * RockMul[i].z), baseCol.a));
                    shades[i] = m;
                }
                rockShades[rock] = shades;
            }
            int level = Mathf.Min(3, (int)(TreeHash(p, 3) * 4f));
            bool coolMap = World.Map == default(MapId) || World.Map == MapId.SunkenMire || World.Map == MapId.GloomrootHollow;
            // Away from the default map, the mire and the hollow, level 1 becomes 2, so those maps
            // use only levels 0, 2 and 3. A hash of 0.3 gives level 1 on a cool map and level 2
            // elsewhere.
            if (level == 1 && !coolMap) level = 2;
            if (level != 0) return new[] { shades[level] };
            return mats;
        }

        // Taller trees come a little slimmer. Returns the height factor.
        private static float Proportion(GameObject go, Vector3 p)
        {
            // One hash drives both factors in opposite directions: h 0 gives tall 0.88 and wide
            // 1.08, while h 0.5 gives 1.02 and 1.01.
            float h = TreeHash(p, 2);
            float tall = Mathf.Lerp(0.88f, 1.16f, h);
            float wide = Mathf.Lerp(1.08f, 0.94f, h);
            var s = go.transform.localScale;
            // The factors multiply the existing scale, so calling this twice would compound them.
            go.transform.localScale = new Vector3(s.x * wide, s.y * tall, s.z * wide);
            return tall;
        }

        private static GameObject Tree(Mesh mesh, Material[] mats, Vector3 p, float yaw, float scale, int kind, Color leaf)
        {
            var go = Dyn(Place(mesh, Shade(mats, p), p, yaw, scale, true));
            float tall = Proportion(go, p);
            // The height passed on is the mesh top times scale times tall; for example, max y 4,
            // scale 1.2 and tall 1.1 give 5.28.
            Foliage.Add(go, kind, mesh.bounds.max.y * scale * tall, leaf);
            return go;
        }

        // --- brush ------------------------------------------------------

        public static bool InBrush(Vector3 p)
        {
            // The test is horizontal only and strict, with w holding the radius, so a point
            // exactly on the rim is outside.
            for (int i = 0; i < Brushes.Count; i++)
            {
                var b = Brushes[i];
                float dx = p.x - b.x, dz = p.z - b.z;
                if (dx * dx + dz * dz < b.w * b.w) return true;
            }
            return false;
        }

        // Round patches of upright blades, kept out of the safe zones; each is recorded as {x, y, z, r}.
        private static void BuildBrushes()
        {
            var mats = new[] { Art.Mat("leaves", Art.Hex("5a9a48"), null, 0.05f) };
            for (int n = 0; n < 26; n++)
            {
                // A point with x above 9000 or inside a safe zone is skipped; with 26 attempts,
                // fewer than 26 patches may be placed.
                var at = RandomFree(3f);
                if (at.x > 9000f || World.InSafeZone(at)) continue;
                float r = UnityEngine.Random.Range(2.4f, 3.8f);
                var mb = new MeshBuilder().Tex(16);
                // The blade count grows with area, about 9r²; r = 3 gives 81 blades.
                int blades = Mathf.RoundToInt(r * r * 9f);
                for (int i = 0; i < blades; i++)
                {
                    var off = UnityEngine.Random.insideUnitCircle * r;
                    // Blades are 0.8 to 1.35 tall and shrink by up to 35% toward the rim.
                    float h = UnityEngine.Random.Range(0.8f, 1.35f) * (1f - off.magnitude / r * 0.35f);
                    mb.Box(new Vector3(off.x, h * 0.5f, off.y), new Vector3(0.09f, h, 0.05f),
                        Quaternion.Euler(UnityEngine.Random.Range(-14f, 14f), UnityEngine.Random.Range(0f, 180f), UnityEngine.Random.Range(-14f, 14f)));
                }
                Place(mb.Build("brush"), mats, at, 0f, 1f, false).AddComponent<BrushPatch>().r = r;
                // Each patch is recorded as it is placed so that InBrush sees it.
                Brushes.Add(new Vector4(at.x, at.y, at.z, r));
            }
        }

        // --- ice --------------------------------------------------------

        public static bool OnIce(Vector3 p)
        {
            // Only lakes of kind 1 count as ice.
            for (int i = 0; i < Lakes.Count; i++)
            {
                var lake = Lakes[i];
                if (lake.kind != 1) continue;
                float dx = p.x - lake.center.x, dz = p.z - lake.center.z;
                // The radius is reduced by 0.6, so the outer edge is not slick; a lake of radius 5
                // is ice within 4.4.
                float r = lake.r - 0.6f;
                if (dx * dx + dz * dz < r * r) return true;
            }
            // After frozen lakes come OnCaramel and then slick ground fields; fields that are
            // destroyed or whose owner passes Ghosts.Is are ignored.
            if (OnCaramel(p)) return true;
            foreach (var field in GroundField.All)
            {
                if (!field || !field.slick || Ghosts.Is(field.owner)) continue;
                var d = p - field.transform.position;
                d.y = 0f;
                // The distance is horizontal because y is zeroed first.
                if (d.sqrMagnitude < field.radius * field.radius) return true;
            }
            return false;
        }

        // A fishing hole cut in the ice: dark water, a ring of snow chunks, a rod with its line, a bucket.
        private static void BuildIceHole(Vector3 c)
        {
            var water = Art.Mat("white", Art.Hex("1c3a58"), new Color(0.02f, 0.06f, 0.1f), 0.05f);
            var mb = new MeshBuilder();
            // The dark water disc has radius 0.75, 12 segments and sits 0.04 up.
            mb.DiscUV(0.75f, 12, 0.04f);
            Art.MeshObject("iceHole", mb.Build("iceHole"), water, DynRoot, c, false);

            var snow = Art.Mat("white", Art.Hex("eef4ff"), new Color(0.08f, 0.1f, 0.14f), 0.05f);
            for (int i = 0; i < 7; i++)
            {
                // Seven snow chunks ring the hole at radius 0.95, each nudged by up to 0.3
                // radians.
                float ang = i / 7f * Mathf.PI * 2f + UnityEngine.Random.value * 0.3f;
                HumanoidRig.Part(DynRoot, c + new Vector3(Mathf.Cos(ang), 0.08f, Mathf.Sin(ang)) * 0.95f,
                        new Vector3(0.3f, 0.16f, 0.22f), snow, true).transform.rotation =
                    Quaternion.Euler(UnityEngine.Random.Range(-12f, 12f), ang * Mathf.Rad2Deg, UnityEngine.Random.Range(-10f, 10f));
            }

            var wood = Art.Mat("wood", Art.Hex("6a4a32"), null, 0.05f);
            // The rod leans -38° about z, with a thin line beside it and a cube bucket behind.
            HumanoidRig.Part(DynRoot, c + new Vector3(-0.9f, 0.6f, 0.4f), new Vector3(0.04f, 1.6f, 0.04f), wood, false)
                .transform.rotation = Quaternion.Euler(0f, 0f, -38f);
            HumanoidRig.Part(DynRoot, c + new Vector3(-0.35f, 0.55f, 0.4f), new Vector3(0.01f, 1.1f, 0.01f),
                Art.Mat("white", Art.Hex("e8e8e8"), null, 0.05f), false);
            HumanoidRig.Part(DynRoot, c + new Vector3(-1.4f, 0.2f, 0.6f), new Vector3(0.4f, 0.4f, 0.4f), wood, true);
            Breakable.Spawn(c + new Vector3(1.6f, 0f, 0.9f), true);
            LakeLife.Create(c + Vector3.up * 0.17f, 0.4f);
            // A circle of radius 0.7 is registered with World at the hole.
            World.AddCircle(c, 0.7f);
        }

        // --- contact shadows --------------------------------------------

        private static void BakeContactShadows()
        {
            // The previous texture is destroyed before rebaking, so repeated bakes do not pile up
            // textures.
            if (contactAO) UnityEngine.Object.Destroy(contactAO);
            float extent = World.Half + 8f;
            // The baked square spans the map plus an 8-unit margin. With a Half of 100, extent is
            // 108 and res 512, so each cell is about 0.42 wide.
            int res = World.Half > 120f ? 640 : 512;
            // When "ao" is off, the accumulated contact shadows are cleared first, but a texture
            // is still baked and published.
            if (!EnvLook.On("ao")) World.ClearContactAO();
            byte[] wet = EnvLook.On("wet") ? WetBand(res, extent) : null;
            contactAO = World.BakeContactAO(res, extent, wet);
            Shader.SetGlobalTexture("_JalsafenAO", contactAO);
            // x is the reciprocal of the baked width and y the half-width, matching the grid
            // WetBand samples; w flags whether a wet band was included.
            Shader.SetGlobalVector("_JalsafenAOParams", new Vector4(1f / (extent * 2f), extent, 1f, wet != null ? 1f : 0f));
        }

        private static void GroundContact(Vector3 p, float r, float strength)
        {
            World.AddContactAO(p, r, strength);
        }

        // A damp band along the water's edge: full strength on the cells touching water, weaker one cell out.
        // Null when the map has neither a wild sea nor an open lake.
        private static byte[] WetBand(int res, float extent)
        {
            // Sea counts only on wild-water layouts, and not on Mirrormere.
            bool sea = Layout != null && Layout.wild == MapLayout.Wild.Water && World.Map != MapId.Mirrormere;
            bool lake = false;
            // Lakes of kind 0 are the open ones.
            foreach (var l in Lakes)
                if (l.kind == 0) { lake = true; break; }
            if (!sea && !lake) return null;

            float cell = extent * 2f / res;
            var water = new bool[res * res];
            if (sea)
            {
                // For the sea, any cell that World.Walkable rejects counts as water, not only sea
                // cells.
                for (int z = 0; z < res; z++)
                    for (int x = 0; x < res; x++)
                        water[z * res + x] = !World.Walkable(new Vector3(-extent + (x + 0.5f) * cell, 0f, -extent + (z + 0.5f) * cell));
            }
            foreach (var l in Lakes)
            {
                if (l.kind != 0) continue;
                // Each open lake scans only its bounding box widened by 2.5 and clamped to the
                // grid, and marks cells whose tile is 4.
                float reach = l.r + 2.5f;
                int x0 = Mathf.Max(0, Mathf.FloorToInt((l.center.x - reach + extent) / cell));
                int x1 = Mathf.Min(res - 1, Mathf.CeilToInt((l.center.x + reach + extent) / cell));
                int z0 = Mathf.Max(0, Mathf.FloorToInt((l.center.z - reach + extent) / cell));
                int z1 = Mathf.Min(res - 1, Mathf.CeilToInt((l.center.z + reach + extent) / cell));
                for (int z = z0; z <= z1; z++)
                    for (int x = x0; x <= x1; x++)
                        if (TileAt(new Vector3(-extent + (x + 0.5f) * cell, 0f, -extent + (z + 0.5f) * cell)) == 4)
                            water[z * res + x] = true;
            }

            var band = new byte[res * res];
            // A two-cell border is skipped so the ±1 and ±2 neighbour indices stay in range;
            // border cells stay 0.
            for (int z = 2; z < res - 2; z++)
            {
                for (int x = 2; x < res - 2; x++)
                {
                    int i = z * res + x;
                    if (water[i]) continue;
                    // Any of the eight neighbours being water gives 255. Otherwise the four
                    // straight neighbours two cells away give 110, while diagonal cells two away
                    // are not checked.
                    if (water[i - 1] || water[i + 1] || water[i - res] || water[i + res] ||
                        water[i - res - 1] || water[i - res + 1] || water[i + res - 1] || water[i + res + 1])
                        band[i] = 255;
                    else if (water[i - 2] || water[i + 2] || water[i - 2 * res] || water[i + 2 * res])
                        band[i] = 110;
                }
            }
            return band;
        }

        // --- lighting ---------------------------------------------------

        public static bool HasFlame(Light l) =>
            l && (flameLights.Contains(l) || Mathf.Abs(l.range - 10.5f) < 0.01f);

        /// <summary>
        /// Only non-null lights are added, and the argument is returned so the call can wrap a
        /// light as it is created.
        /// </summary>
        private static Light Flame(Light l)
        {
            if (l) flameLights.Add(l);
            return l;
        }
    }
}
