using UnityEngine;

namespace Jalsafen
{
    public static partial class WorldGen
    {
        // A carved fossil tile set in a block of amber; every other one gets a warm lamp.
        // kind: 0 sunflower-with-trilobite, 1 milkweed, 2 swallowtail (caterpillar), 3 wheat trilobite.
        private static void BuildFossilSlab(Vector3 p, float yaw, int kind, Material wax)
        {
            Transform t = new GameObject("FossilSlab").transform;
            t.SetParent(Root, false);
            t.position = p;
            t.rotation = Quaternion.Euler(0f, yaw, 0f);
            // Only width and height vary per slab. Depth stays fixed at 1.3, so the collider and
            // occlusion depth below stay predictable.
            float w = Random.Range(3.6f, 5f), h = Random.Range(3.2f, 4.4f), d = 1.3f;
            // Low plinth: a ground-bevel hexagon.
            MeshBuilder plinth = new MeshBuilder().Tex(64);
            plinth.Prism(Vector3.zero, w * 0.55f, w * 0.5f, 0.45f, 6, Mathf.PI / 6f);
            Art.MeshObject("plinth", plinth.Build("fossilPlinth"), wax, t, Vector3.zero, true);
            Material matrix = Art.Mat("white", Art.Hex("3a1a08"), new Color(0.04f, 0.015f, 0f), 0.05f);
            MeshBuilder etch = new MeshBuilder().Tex(32);
            // The plinth is 0.45 tall, so the etching is centred halfway up the amber block. For h
            // = 4, that puts it at y = 2.45.
            Vector3 c = new Vector3(0f, 0.45f + h * 0.5f, -0.1f); // centre of the honey under the amber
            // A negative kind gives a negative remainder in C#, so it never matches 0, 1 or 2 and
            // always falls through to the wheat design.
            if (kind % 4 == 0)
            {   // Trilobite blazoning a sunflower, arms flung above it.
                etch.Blob(c, new Vector3(1.1f, 0.7f, 0.25f), 9301);
                etch.Blob(c + new Vector3(0f, 0.75f, 0f), new Vector3(0.45f, 0.35f, 0.2f), 9302);
                for (int s = -1; s <= 1; s += 2)
                    for (int k = 0; k < 3; k++)
                        etch.Box(c + new Vector3(s * (1.05f + k * 0.0f), 0.3f - k * 0.4f, 0f), new Vector3(0.8f, 0.07f, 0.07f), Quaternion.Euler(0f, 0f, s * (25f - k * 25f)));
                etch.Box(c + new Vector3(0f, 1.15f, 0f), new Vector3(0.06f, 0.5f, 0.06f), Quaternion.Euler(0f, 0f, 25f));
            }
            else if (kind % 4 == 1)
            {   // Trilobite against a single tall stemmed flower: the milkweed clade.
                etch.Blob(c + new Vector3(0f, 0.5f, 0f), new Vector3(0.45f, 0.45f, 0.22f), 9311);
                etch.Blob(c + new Vector3(0f, -0.45f, 0f), new Vector3(0.4f, 0.8f, 0.2f), 9312);
                for (int s = -1; s <= 1; s += 2)
                    etch.Box(c + new Vector3(s * 0.9f, 0.75f, 0f), new Vector3(1.4f, 0.5f, 0.03f), Quaternion.Euler(0f, 0f, s * 18f));
                etch.Box(c + new Vector3(0f, -1.35f, 0f), new Vector3(0.06f, 0.4f, 0.06f));
            }
            else if (kind % 4 == 2)
            {   // Swallowtail caterpillar curling round a branch.
                for (int k = 0; k < 9; k++)
                {
                    float a = k * 0.32f;
                    Vector3 seg = c + new Vector3(Mathf.Sin(a) * 1.1f - 0.4f, 0.9f - k * 0.24f, 0f);
                    etch.Box(seg, new Vector3(0.16f, 0.16f, 0.12f));
                    if (k > 1 && k < 6) etch.Box(seg, new Vector3(0.9f - k * 0.08f, 0.06f, 0.06f));
                }
                etch.Box(c + new Vector3(-0.6f, 1.2f, 0f), new Vector3(0.5f, 0.28f, 0.14f), Quaternion.Euler(0f, 0f, -20f));
            }
            else
            {   // Wheat trilobite with two ripe stalks flanking it.
                for (int k = 0; k < 10; k++)
                {
                    Vector3 stalk = c + new Vector3(-0.8f + k * 0.04f, -1f + k * 0.22f, 0f);
                    etch.Box(stalk, new Vector3(0.04f, 0.24f, 0.04f));
                    for (int s = -1; s <= 1; s += 2)
                        etch.Box(stalk + new Vector3(s * 0.25f, 0.04f, 0f), new Vector3(0.45f - k * 0.03f, 0.04f, 0.04f), Quaternion.Euler(0f, 0f, s * 25f));
                }
                etch.Blob(c + new Vector3(0.7f, 0.2f, 0f), new Vector3(0.35f, 0.3f, 0.18f), 9321);
                etch.Blob(c + new Vector3(0.7f, -0.3f, 0f), new Vector3(0.3f, 0.45f, 0.16f), 9322);
            }
            Art.MeshObject("fossil", etch.Build("fossil"), matrix, t, Vector3.zero, false);
            // The slab itself: an irregular amber block with a flat underside and a sloping top.
            MeshBuilder stone = new MeshBuilder();
            stone.Sub(3);
            Vector3 hc = new Vector3(0f, 0.45f, 0f);
            float hx = w * 0.5f, hz = d * 0.5f, bevel = 0.35f;
            // The first four corners are the flat base at plinth height and the last four are the
            // uneven top. Each top corner is pulled in by a share of the bevel and dropped or
            // raised a little, so the top slopes.
            Vector3[] q =
            {
                hc + new Vector3(-hx, 0f, -hz), hc + new Vector3(hx, 0f, -hz),
                hc + new Vector3(hx, 0f, hz),   hc + new Vector3(-hx, 0f, hz),
                hc + new Vector3(-hx + bevel, h,               -hz + 0.1f),
                hc + new Vector3(hx - bevel * 0.4f, h - bevel, -hz + 0.1f),
                hc + new Vector3(hx - bevel,        h - 0.2f,   hz - 0.1f),
                hc + new Vector3(-hx + bevel * 0.5f, h + 0.15f, hz - 0.1f),
            };
            // The side faces run round the block as pairs of triangles from each bottom corner up
            // to the two top corners above it. The last pair closes the top. No underside is built
            // because the block sits on the plinth. Keep this vertex order when editing, or faces
            // will turn inward and be culled.
            Facet(stone, q[0], q[4], q[5]); Facet(stone, q[0], q[5], q[1]);
            Facet(stone, q[1], q[5], q[6]); Facet(stone, q[1], q[6], q[2]);
            Facet(stone, q[2], q[6], q[7]); Facet(stone, q[2], q[7], q[3]);
            Facet(stone, q[3], q[7], q[4]); Facet(stone, q[3], q[4], q[0]);
            Facet(stone, q[4], q[7], q[6]); Facet(stone, q[4], q[6], q[5]);
            GameObject slab = Art.MeshObject("amberSlab", stone.Build("amberSlab"), AmberShell(0.58f), t, Vector3.zero, false);
            // Low enough to hop on.
            World.AddBox(p, new Vector2(w, d + 0.3f), yaw);
            Occlusion.Register(slab, h + 0.5f, w * 0.5f, d);
            mapMarks.Add(new Vector4(p.x, p.z, 1.6f, 6f));
            // Every other slab is kept honest by Bee Park's lamp above it.
            if (kind % 2 == 0) AddLight(p + Vector3.up * 1.2f + t.forward * -1.4f, Art.Hex("ff9a30"), 6f, DynRoot, false).intensity = 1.1f;
        }

        // Second wind: amber-in-amber hospitality. Not new regions, new things to find inside
        // the ones that exist — formations, honey pools, landmarks and calmer shrines.
        private static void AmberFeatures()
        {
            Vector3[] formationAt =
            {
                MapLayout.AmberHeart,
                MapLayout.AmberZones[0], MapLayout.AmberZones[1], MapLayout.AmberZones[2],
                MapLayout.AmberZones[3], MapLayout.AmberZones[4], MapLayout.AmberZones[5],
                new Vector3(0f, 0f, -62f), new Vector3(0f, 0f, -100f),
            };
            for (int i = 0; i < formationAt.Length; i++)
            {
                GameObject f = new GameObject("BeeFormation");
                f.transform.SetParent(DynRoot, false);
                f.transform.position = formationAt[i];
                // 18..30 n, 7..10 w, 5..8 bees.
                f.AddComponent<BeeFormation>().Init(formationAt[i], Random.Range(18f, 30f), Random.Range(7f, 10f),
                    Random.Range(5, 9), false);
            }
            // Honey vats at free feature points, clear of honey, roads and other landmarks.
            for (int i = 0, tries = 0; i < 16 && tries < 200; tries++)
            {
                Vector3 q = FeaturePoint(1.2f);
                // A zero vector from FeaturePoint is treated as "no point found" and skipped,
                // along with points over honey or within 2.5 of a road.
                if (q == Vector3.zero || HoneyUnder(q) || RoadDist(q) < 2.5f) continue;
                bool free = true;
                foreach (Vector3 m in pois)
                    if (Flat(q, new Vector3(m.x, 0f, m.z)) < m.y + 4f) { free = false; break; }
                if (!free) continue;
                HoneyVat.Spawn(q);
                // Each vat claims a radius of 2, so later vats and landmarks keep clear of it.
                pois.Add(new Vector3(q.x, 2f, q.z));
                i++;
            }
            GameObject glints = new GameObject("HoneyGlints"); glints.transform.SetParent(DynRoot, false);
            glints.AddComponent<HoneyGlints>();
            GameObject mood = new GameObject("AmberWorld"); mood.transform.SetParent(DynRoot, false);
            mood.AddComponent<AmberWorldFx>();
            // Up to three more shrines over buffs the bees strip (Fury, Haste) or that nobody brings in
            // on purpose (Fortune, Renewal).
            Shrine.Kind[] rare = { Shrine.Kind.Fury, Shrine.Kind.Haste, Shrine.Kind.Fortune, Shrine.Kind.Renewal };
            for (int i = 0; i < 3; i++)
            {
                Vector3 q = FeaturePoint(1f);
                if (q == Vector3.zero || HoneyUnder(q)) continue;
                // The index starts at 2, so the shrines come in the order Fortune, Renewal, Fury.
                // If an attempt finds no point, that kind is left out and is not retried.
                Shrine.Spawn(q, rare[(i + 2) % rare.Length]);
                mapMarks.Add(new Vector4(q.x, q.z, 1.3f, 7f));
            }
        }

        // The Lumen palette: pale ashlar, ivory trim, dark timber and iron, and one shared
        // window glass that glows after dark.
        private static void CityPalette()
        {
            cityStone = Art.Mat("ashlar", Art.Hex("e6ddcc"), null); // soft stone walls
            cityStoneDark = Art.Mat("ashlar", Art.Hex("b3a894"), null);
            cityTrim = Art.Mat("ashlar", Color.white);          // quoins, cornices, frames
            cityTimber = Art.Mat("wood", Art.Hex("8a5e3e"), null);
            cityIron = Art.Mat("metal", Art.Hex("4a4654"), null);
            // Window glass is dark by day; after dusk it glows warm in every frame.
            // Emission only — no extra light sources.
            if (!cityGlass) cityGlass = new Material(Art.Mat("white", Art.Hex("ffd08a"), Art.Hex("ff9a3a") * 0.75f, 0.05f)) { name = "LumenWindowGlass" };
            // Resetting to -1 puts every real value (0 to 1) at least 1 away. That makes the next
            // CityWindows call always apply, even if the night value is unchanged.
            windowsAt = -1f;
            // Darkness below 0.15 keeps the windows fully day-lit, and darkness above 0.7 makes
            // them fully lit. In between it eases along a smoothstep, so 0.425 gives 0.5. With no
            // DayNight, the windows start in day colours.
            CityWindows(DayNight.I ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.15f, 0.7f, DayNight.I.Darkness)) : 0f);
            cityCrystal = Art.Mat("white", Art.Hex("b89aff"), new Color(0.45f, 0.28f, 1.05f)); // Living node glow-core
            cityFlag = Art.Mat("flagstone", Art.Hex("f2ece0"), null);
            cityFlagDark = Art.Mat("flagstone", Art.Hex("9a92a8"), null);
            citySlate = Art.Mat("slate");
        }

        // Keeps the one shared window-glass material in step with the time of day: slate
        // blue by day, a warm gold glow once dusk sets in. Changes smaller than 0.01 are
        // skipped, so repeated calls are cheap.
        public static void CityWindows(float night)
        {
            // This also returns early before the glass exists, so callers can run it every frame
            // from load onward.
            if (!cityGlass || Mathf.Abs(night - windowsAt) < 0.01f) return;
            windowsAt = night;
            cityGlass.SetColor(BaseColorId, Color.Lerp(Art.Hex("7f93a8"), Art.Hex("ffd08a"), night));
            cityGlass.SetColor(EmissionId, Color.Lerp(Art.Hex("1a2230"), Art.Hex("ff9a3a") * 0.85f, night));
        }

        // ---- Lumen houses -------------------------------------------------
        // One house per plan, shape from idx: every third one is a single tall
        // storey with a dormer in its roof, the rest carry a jettied, half-timbered
        // upper floor. Each gets bay windows, a painted door, a smoking chimney,
        // a warm lamp by the door and the dressing of its trade.
        private static void LumenHouse(Vector3 p, float w, float d, float yaw, int idx, CityTrade trade)
        {
            // The idx remainder of 1 gives the single-storey form and 2 gives the cottage, whose
            // only difference is the roof material. Every other index gets a slate roof.
            bool isPagoda = idx % 3 == 1;
            bool isCottage = idx % 3 == 2;
            // The ternary binds before the addition only on the false side. Single-storey houses
            // get 2.7, and the others alternate between 2.35 and 2.55.
            float fh = isPagoda ? 2.7f : 2.35f + (idx % 2) * 0.2f; // taller ground floor when there is no upper storey
            // w1 is the upper-floor height: 0 when there is no upper floor, 2, or 2.25 for every
            // fourth idx.
            float w1 = isPagoda ? 0f : 2f + (idx % 4 == 0 ? 0.25f : 0f);
            float setBack = isPagoda ? 0f : 0.16f;
            // h1 is where the roof starts. For fh 2.35 and w1 2, the ground floor plus its 0.16
            // cornice gives 4.51. A single-storey house gets 2.86. The upper floor and roof are
            // set back 0.16 on each side to overhang as a jetty.
            float w2 = w + setBack * 2f, d2 = d + setBack * 2f, h1 = fh + 0.16f + w1;
            float upperH = isPagoda ? 2.9f : 2.25f + (idx % 2) * 0.35f;
            float eave = 0.32f;
            Color paint = CityPaint[idx % CityPaint.Length];
            MeshBuilder mb = new MeshBuilder().Tex(32);
            float nz0 = -d / 2f;
            // Base course: a dark plinth stepping out a touch under the ashlar walls.
            mb.Sub(1);
            mb.Box(new Vector3(0f, 0.16f, 0f), new Vector3(w + 0.34f, 0.32f, d + 0.34f));
            // Solid ashlar up to the top of the ground floor.
            mb.Sub(0);
            mb.Box(new Vector3(0f, fh / 2f, 0f), new Vector3(w, fh, d));
            // Quoins at the four corners, long and short faces alternating, then a cornice band.
            mb.Sub(7);
            for (int sx = -1; sx <= 1; sx += 2)
                for (int sz = -1; sz <= 1; sz += 2)
                    for (int k = 0; 0.32f + k * 0.42f + 0.38f <= fh + 0.01f; k++)
                    {
                        // Alternating which face is long makes the blocks interlock around the
                        // corner.
                        bool wide = k % 2 == 0;
                        Vector3 sz2 = new Vector3(wide ? 0.56f : 0.34f, 0.38f, wide ? 0.34f : 0.56f);
                        mb.Box(new Vector3(sx * (w / 2f - sz2.x / 2f + 0.04f), 0.32f + k * 0.42f + 0.19f, sz * (d / 2f - sz2.z / 2f + 0.04f)), sz2);
                    }
            mb.Box(new Vector3(0f, fh + 0.08f, 0f), new Vector3(w + 0.24f, 0.16f, d + 0.24f));
            if (!isPagoda) // jettied plaster upper floor in a timber frame
            {
                float plateY = fh + 0.16f, midY = plateY + w1 / 2f;
                mb.Sub(2);
                mb.Box(new Vector3(0f, midY, 0f), new Vector3(w2, w1, d2));
                mb.Sub(3); // joist ends carrying the jetty
                for (int k = -2; k <= 2; k++)
                    mb.Box(new Vector3(k * w / 4.6f, plateY - 0.1f, nz0 - 0.06f), new Vector3(0.14f, 0.2f, 0.3f));
                for (int sx = -1; sx <= 1; sx += 2)
                    for (int k = -1; k <= 1; k++)
                        mb.Box(new Vector3(sx * (w / 2f + 0.06f), plateY - 0.1f, k * d / 3.2f), new Vector3(0.3f, 0.2f, 0.14f));
                TimberFace(mb, new Vector3(0f, midY, -d2 / 2f - 0.03f), w2, w1, Vector3.right, Vector3.back, true);
                TimberFace(mb, new Vector3(-w2 / 2f - 0.03f, midY, 0f), d2, w1, Vector3.forward, Vector3.left, false);
                TimberFace(mb, new Vector3(w2 / 2f + 0.03f, midY, 0f), d2, w1, Vector3.back, Vector3.right, false);
                for (int k = -1; k <= 1; k += 2) // two upper windows on the street, each with a flower box, and one in each side
                {
                    Vector3 win = new Vector3(k * w2 / 3f, midY + 0.05f, -d2 / 2f - 0.05f);
                    SmallWindow(mb, win, Vector3.back, 0.56f, 0.76f, false);
                    mb.Sub(3);
                    mb.Box(win + new Vector3(0f, -0.5f, -0.12f), new Vector3(0.74f, 0.16f, 0.24f));
                    mb.Sub(9);
                    for (int n = 0; n < 4; n++)
                        mb.Box(win + new Vector3(-0.27f + n * 0.18f, -0.36f + (n % 2) * 0.05f, -0.14f), new Vector3(0.13f, 0.13f, 0.13f));
                    SmallWindow(mb, new Vector3(k * (w2 / 2f + 0.05f), midY + 0.05f, 0f), k < 0 ? Vector3.left : Vector3.right, 0.56f, 0.76f, false);
                }
            }
            else // a trim band at the eaves of the single tall storey
            {
                mb.Sub(7);
                mb.Box(new Vector3(0f, h1 - 0.02f, 0f), new Vector3(w + 0.1f, 0.12f, d + 0.1f));
            }
            // Bay windows either side of the door: trim frame, sill and a keystone with a
            // crystal jewel, glazed in LumenWindowGlass — the one material whose emission
            // tracks the clock. Wide fronts get painted shutters too.
            float bayWidth = w / 2f - 0.56f - 0.71f;
            bool isBay = bayWidth >= 1.3f;
            float bayHalf = Mathf.Min(0.84f, bayWidth - 0.04f);
            for (int k = -1; k <= 1; k += 2)
            {
                // The window centre sits 48% of the way up the wall above the plinth.
                float bx = k * (0.71f + bayWidth / 2f), bc = 0.32f + (fh - 0.32f) * 0.48f;
                Vector3 o = new Vector3(bx, bc, nz0);
                mb.Sub(7);
                mb.Box(o + new Vector3(0f, 0f, -0.03f), new Vector3(bayHalf, 1.12f, 0.06f));
                mb.Box(o + new Vector3(0f, -0.6f, -0.09f), new Vector3(bayHalf + 0.1f, 0.09f, 0.18f));                       // sill
                mb.Box(o + new Vector3(0f, 0.74f, -0.04f), new Vector3(0.36f, 0.36f, 0.08f), Quaternion.Euler(0f, 0f, 45f)); // keystone
                mb.Sub(6);
                mb.Box(o + new Vector3(0f, 0.74f, -0.09f), new Vector3(0.12f, 0.12f, 0.04f), Quaternion.Euler(0f, 0f, 45f)); // keystone jewel
                mb.Sub(5);
                // Sub 5 maps to cityGlass in the materials below. This is why these panes follow
                // CityWindows.
                mb.Box(o + new Vector3(0f, 0f, -0.07f), new Vector3(bayHalf - 0.26f, 0.86f, 0.04f));                        // glass
                mb.Sub(3);
                mb.Box(o + new Vector3(0f, 0f, -0.1f), new Vector3(0.05f, 0.86f, 0.03f));                                   // mullion
                mb.Box(o + new Vector3(0f, 0.1f, -0.1f), new Vector3(bayHalf - 0.26f, 0.05f, 0.03f));                        // transom
                if (isBay) // painted shutters
                {
                    mb.Sub(8);
                    mb.Box(o + new Vector3(-0.53f, 0f, -0.05f), new Vector3(0.2f, 0.9f, 0.05f));
                    mb.Box(o + new Vector3(0.53f, 0f, -0.05f), new Vector3(0.2f, 0.9f, 0.05f));
                }
            }
            // The door stays 0.45 below the cornice and never exceeds 1.9.
            float groundH = Mathf.Min(1.9f, fh - 0.45f); // door height
            mb.Sub(8); // painted door leaf
            mb.Box(new Vector3(0f, 0.32f + groundH / 2f, nz0 - 0.04f), new Vector3(0.96f, groundH, 0.06f));
            mb.Sub(3);
            mb.Box(new Vector3(0f, 0.32f + groundH / 2f, nz0 - 0.08f), new Vector3(0.05f, groundH, 0.03f));
            mb.Box(new Vector3(0f, 0.32f + groundH * 0.3f, nz0 - 0.08f), new Vector3(0.9f, 0.06f, 0.03f));
            mb.Box(new Vector3(0f, 0.32f + groundH * 0.75f, nz0 - 0.08f), new Vector3(0.9f, 0.06f, 0.03f));
            mb.Sub(10);
            mb.Box(new Vector3(0.3f, 0.32f + groundH * 0.5f, nz0 - 0.1f), new Vector3(0.08f, 0.08f, 0.05f)); // iron door pull
            mb.Sub(7); // door surround and lintel
            mb.Box(new Vector3(-0.6f, 0.32f + groundH / 2f, nz0 - 0.05f), new Vector3(0.22f, groundH, 0.12f));
            mb.Box(new Vector3(0.6f, 0.32f + groundH / 2f, nz0 - 0.05f), new Vector3(0.22f, groundH, 0.12f));
            mb.Box(new Vector3(0f, 0.32f + groundH + 0.09f, nz0 - 0.05f), new Vector3(1.42f, 0.2f, 0.12f));
            mb.Box(new Vector3(0f, 0.32f + groundH + 0.14f, nz0 - 0.1f), new Vector3(0.3f, 0.3f, 0.1f), Quaternion.Euler(0f, 0f, 45f));
            mb.Sub(6);
            mb.Box(new Vector3(0f, 0.32f + groundH + 0.14f, nz0 - 0.16f), new Vector3(0.12f, 0.12f, 0.04f), Quaternion.Euler(0f, 0f, 45f)); // lintel jewel
            mb.Sub(1); // doorstep
            mb.Box(new Vector3(0f, 0.1f, nz0 - 0.42f), new Vector3(1.5f, 0.2f, 0.6f));
            for (int k = -1; k <= 1; k += 2) // two ground-floor windows at the back
                SmallWindow(mb, new Vector3(k * w * 0.28f, 0.32f + (fh - 0.32f) * 0.55f, d / 2f + 0.02f), Vector3.forward, 0.56f, 0.8f, true);
            if (!isPagoda) // back wall of the upper floor
            {
                float southY = fh + 0.16f + w1 / 2f;
                TimberFace(mb, new Vector3(0f, southY, d2 / 2f + 0.03f), w2, w1, Vector3.left, Vector3.forward, true);
                for (int k = -1; k <= 1; k += 2)
                    SmallWindow(mb, new Vector3(k * w2 / 3f, southY + 0.05f, d2 / 2f + 0.05f), Vector3.forward, 0.56f, 0.76f, false);
            }
            for (int sx = -1; sx <= 1; sx += 2) // one ground-floor window in each side wall
                SmallWindow(mb, new Vector3(sx * (w / 2f + 0.02f), 0.32f + (fh - 0.32f) * 0.55f, 0f), sx < 0 ? Vector3.left : Vector3.right, 0.56f, 0.8f, true);
            // Two pitched roof slabs meeting at the ridge, overhanging the walls by the eave.
            float a1 = Mathf.Atan2(upperH, d2 / 2f + eave), t1 = Mathf.Sqrt((d2 / 2f + eave) * (d2 / 2f + eave) + upperH * upperH);
            mb.Sub(4);
            for (int sz = -1; sz <= 1; sz += 2)
            {
                Vector3 rc = new Vector3(0f, h1 + upperH / 2f, sz * (d2 / 2f + eave) / 2f);
                mb.Box(rc + new Vector3(0f, 0.07f, 0f), new Vector3(w2 + eave * 2f, 0.14f, t1 + 0.04f),
                    Quaternion.Euler(sz * a1 * Mathf.Rad2Deg, 0f, 0f));
            }
            for (int sx = -1; sx <= 1; sx += 2) // gable ends
            {
                float ex = sx * w2 / 2f;
                Vector3 lo = new Vector3(ex, h1, -(d2 / 2f + eave)), lo2 = new Vector3(ex, h1, d2 / 2f + eave), pk = new Vector3(ex, h1 + upperH, 0f);
                mb.Sub(isPagoda ? 0 : 2);
                // The vertex order is mirrored on the left gable so both triangles face outward.
                if (sx < 0) mb.Tri(lo2, pk, lo);
                else mb.Tri(lo, pk, lo2);
                mb.Sub(3); // kingpost
                // This is the roof height at the wall line, not at the eave, so the kingpost and
                // gable light stay inside the triangle.
                float pkShift = upperH * (d2 / 2f) / (d2 / 2f + eave);
                mb.Box(new Vector3(ex + sx * 0.03f, h1 + pkShift * 0.45f, 0f), new Vector3(0.05f, pkShift * 0.9f, 0.14f));
                mb.Sub(5); // diamond gable light
                mb.Box(new Vector3(ex + sx * 0.05f, h1 + pkShift * 0.62f, 0f), new Vector3(0.04f, 0.34f, 0.34f), Quaternion.Euler(45f, 0f, 0f));
                mb.Sub(3); // bargeboards
                for (int sz = -1; sz <= 1; sz += 2)
                {
                    Vector3 fp = new Vector3(sx * (w2 / 2f + eave - 0.02f), h1 + upperH / 2f, sz * (d2 / 2f + eave) / 2f);
                    mb.Box(fp, new Vector3(0.08f, 0.26f, t1 + 0.1f), Quaternion.Euler(sz * a1 * Mathf.Rad2Deg, 0f, 0f));
                }
                Vector3 apex = new Vector3(sx * (w2 / 2f + eave - 0.05f), h1 + upperH + 0.1f, 0f); // finial with a crystal point
                mb.Sub(7);
                mb.Box(apex + new Vector3(0f, 0.02f, 0f), new Vector3(0.26f, 0.16f, 0.26f));
                mb.Sub(6);
                mb.Prism(apex + new Vector3(0f, 0.1f, 0f), 0.12f, 0f, 0.55f, 4, Mathf.PI / 4f);
                // A near-zero-height prism caps the open base of the crystal point.
                mb.Prism(apex + new Vector3(0f, 0.1f, 0f), 0.12f, 0.12f, 0.001f, 4, Mathf.PI / 4f);
            }
            mb.Sub(7); // ridge cap hides the joint between the two slabs
            mb.Box(new Vector3(0f, h1 + upperH + 0.06f, 0f), new Vector3(w2 + eave * 2f - 0.1f, 0.14f, 0.3f));
            if (isPagoda) // a dormer on the front slope
            {
                // The dormer sits 42% of the way out from the ridge. Its height is read off the
                // roof line at that spot, so it rests on the slope.
                float sn = -(d2 / 2f + eave) * 0.42f, xn = h1 + upperH * (1f - Mathf.Abs(sn) / (d2 / 2f + eave));
                Vector3 b = new Vector3(-w * 0.18f, xn, sn);
                mb.Sub(2);
                mb.Box(b + new Vector3(0f, 0.38f, 0.5f), new Vector3(0.95f, 0.95f, 1.1f));
                mb.Sub(3);
                mb.Box(b + new Vector3(-0.44f, 0.38f, -0.06f), new Vector3(0.08f, 0.95f, 0.06f));
                mb.Box(b + new Vector3(0.44f, 0.38f, -0.06f), new Vector3(0.08f, 0.95f, 0.06f));
                SmallWindow(mb, b + new Vector3(0f, 0.4f, -0.07f), Vector3.back, 0.5f, 0.56f, false);
                mb.Sub(4);
                // This transform turns the dormer gable to face the street. It must go back to
                // identity, or all later geometry would be moved too.
                mb.xf = Matrix4x4.TRS(b + new Vector3(0f, 0.84f, 0.45f), Quaternion.Euler(0f, 90f, 0f), Vector3.one);
                mb.Gable(Vector3.zero, 1.3f, 1f, 0.62f, 0.12f);
                mb.xf = Matrix4x4.identity;
                mb.Sub(6);
                mb.Prism(b + new Vector3(0f, 1.48f, -0.2f), 0.08f, 0f, 0.36f, 4, Mathf.PI / 4f);
            }
            // Chimney through the back slope, off to one side.
            float clx = (idx % 2 == 0 ? 1 : -1) * w * 0.26f, clz = d * 0.2f;
            // The chimney starts 0.4 below the roof surface at its depth, so no gap shows where it
            // meets the slope. It rises 0.75 above the ridge.
            float clY = h1 + upperH * (1f - clz / (d2 / 2f + eave)) - 0.4f, topY = h1 + upperH + 0.75f;
            mb.Sub(1);
            mb.Box(new Vector3(clx, (clY + topY) / 2f, clz), new Vector3(0.56f, topY - clY, 0.56f));
            mb.Sub(7);
            mb.Box(new Vector3(clx, topY + 0.06f, clz), new Vector3(0.7f, 0.12f, 0.7f));
            mb.Sub(3);
            mb.Prism(new Vector3(clx, topY + 0.12f, clz), 0.14f, 0.12f, 0.24f, 6, 0f);
            // The order must match the Sub numbers used above: 0 stone, 1 dark stone, 2 plaster, 3
            // timber, 4 roof, 5 glass, 6 crystal, 7 trim, 8 door paint, 9 flowers, 10 iron.
            Material[] mats =
            {
                cityStone, cityStoneDark, Art.Mat("plaster", CityPlaster[idx % CityPlaster.Length], null), cityTimber,
                isCottage ? Art.Mat("roof") : citySlate, cityGlass, cityCrystal, cityTrim,
                Art.Mat("wood", paint, null),
                Art.Mat("cloth", CityFlowers[idx % CityFlowers.Length], CityFlowers[idx % CityFlowers.Length] * 0.2f),
                cityIron,
            };
            GameObject house = BuildTrim(mb, mats, p, yaw, "lumenHouse");
            float radius = Mathf.Max(w2, d2) * 0.5f + 0.45f;
            // The house is registered to the ridge plus 1.2 so the chimney and finials count too.
            // The radius adds 0.45 for the eaves.
            Occlusion.Register(house, h1 + upperH + 1.2f, radius, -1f);
            // Collision uses the plinth footprint, not the overhanging upper floor or roof.
            World.AddBox(p, new Vector2(w + 0.34f, d + 0.34f), yaw);
            mapMarks.Add(new Vector4(p.x, p.z, Mathf.Max(w, d) * 0.5f, 6f));
            Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
            GameObject smoke = new GameObject("ChimneySmoke"); smoke.transform.SetParent(DynRoot, false);
            smoke.transform.position = p + rot * new Vector3(clx, topY + 0.4f, clz);
            AmbientEmitter em = smoke.AddComponent<AmbientEmitter>(); em.kind = 3; em.radius = 0.12f;
            // Houses with no trade and bakers smoke twice as fast as the rest.
            em.rate = trade == default(CityTrade) || trade == CityTrade.Baker ? 4f : 2f;

            AddLight(p + rot * new Vector3(0f, 1.4f, nz0 - 1.2f), Art.Hex("ffb35a"), 6f, Root, true); // warm lamplight by the door
            TradeDressing(p, rot, yaw, w, d, h1, upperH, trade, idx);
        }

        // Half-timbering for one wall of an upper floor: sole plate and top rail, four
        // posts, and one diamond brace panel (front) or two (sides).
        //   front      => posts at the ends and thirds, one central diamond; else posts
        //                 nearer the middle and a diamond either side.
        //   along,outward: axes along the wall and out of it.
        private static void TimberFace(MeshBuilder mb, Vector3 c, float len, float h,
            Vector3 along, Vector3 outward, bool front)
        {
            mb.Sub(3);
            Vector3 o = outward * 0f;
            WallBeam(mb, c + Vector3.up * (-h / 2f + 0.08f) + o, along, outward, len + 0.04f, 0.16f, 0.07f);
            WallBeam(mb, c + Vector3.up * (h / 2f - 0.07f) + o, along, outward, len + 0.04f, 0.14f, 0.07f);
            // The fractions are positions along the wall length. On the front, the posts fall at
            // the ends and the thirds.
            float[] bayS = front ? new float[] { -0.5f, -1f / 6f, 1f / 6f, 0.5f } : new float[] { -0.5f, -0.2f, 0.2f, 0.5f };
            foreach (float cu in bayS)
            {
                // Only the end posts (about ±0.5) are pulled in 0.06, so adjacent faces do not
                // double up at the corners.
                float off = Mathf.Sign(cu) * (Mathf.Abs(cu) > 0.49f ? 0.06f : 0f); // corners between the two faces
                WallBeam(mb, c + along * (cu * len - off), along, outward, 0.14f, h, 0.07f);
            }
            if (front)
                Diamond(mb, c, along, outward, len / 3f * ShaftAlpha, h * 0.36f);
            else
            {
                Diamond(mb, c - along * len * 0.35f, along, outward, len * 0.15f * 0.7f, h * 0.34f);
                Diamond(mb, c + along * len * 0.35f, along, outward, len * 0.15f * 0.7f, h * 0.34f);
            }
        }
    }
}
