/*
 * Builds the town's fixed set pieces and street props as meshes from MeshBuilder shapes. Each
 * method fills a fresh builder and calls Sub before each group of shapes, so the index given to
 * Sub picks the slot in the material array later handed to Build. Build receives the world
 * position and a yaw. Most methods then register ground footprints with World.AddBox or
 * World.AddCircle, and some add map marks, lights or AmbientEmitter objects under Root or DynRoot.
 * HeroStatue also sets CrystalBase, and several props draw on UnityEngine.Random, so their layout
 * depends on the random state.
 */
using UnityEngine;

namespace Jalsafen
{
    /// <summary>Assembles the town from MeshBuilder pieces: cathedral, inn, hero statue,
    /// plaza inlay and street props.</summary>
    public static partial class WorldGen
    {
        /// <summary>The cathedral: buttressed nave, front facade with steps, a bell tower
        /// with spire and cross, a rose window and stained side windows.</summary>
        static void Cathedral(Vector3 c)
        {
            var m = new MeshBuilder().Tex(32);
            // sw is the nave's width along x, sd its depth along z and sh its wall height; the
            // front faces negative z, so facade pieces sit at -sd/2 or beyond.
            float sw = 7f, sd = 11f, sh = 8f;
            // 0 stone: nave walls, plinth and front facade
            m.Sub(0);
            // The nave is centred at half its height, so it stands on y 0 and its top is at y 8
            // (sh), where the roof Gable begins.
            m.Box(new Vector3(0, sh * 0.5f, 0), new Vector3(sw, sh, sd));
            m.Box(new Vector3(0, 0.25f, 0), new Vector3(sw + 0.6f, 0.5f, sd + 0.6f));
            // The facade centre is at z -5.5 - 0.2 = -5.7 and it is 0.4 deep, so it spans -5.9 to
            // -5.5 and meets the nave's front face; it rises 2 above the walls, and the block
            // above caps it from 10.0 to 10.6.
            m.Box(new Vector3(0, 5f, -sd * 0.5f - 0.2f), new Vector3(sw + 0.6f, 10f, 0.4f));
            m.Box(new Vector3(0, 10.3f, -sd * 0.5f - 0.2f), new Vector3(2f, 0.6f, 0.4f));
            // buttresses with caps along both sides
            for (int x = -1; x <= 1; x += 2)
                for (int z = 0; z < 4; z++)
                {
                    // Buttresses are spaced evenly from z -4.1 to 4.1: the step (11 - 2.8) / 3 ≈
                    // 2.73 gives -4.1, -1.37, 1.37 and 4.1.
                    float bz = -sd * 0.5f + 1.4f + z * (sd - 2.8f) / 3f;
                    // x = ±3.9 with a width of 0.8 puts each buttress from 3.5 to 4.3, against the
                    // side wall; it rises from the ground to 5.2, and the cap at 5.5 sits just
                    // over its top.
                    m.Box(new Vector3(x * (sw * 0.5f + 0.4f), 2.6f, bz), new Vector3(0.8f, 5.2f, 0.8f));
                    m.Box(new Vector3(x * (sw * 0.5f + 0.3f), 5.5f, bz), new Vector3(0.6f, 0.7f, 0.6f));
                }
            // entrance steps
            m.Box(new Vector3(0, 0.12f, -sd * 0.5f - 1.2f), new Vector3(4.4f, 0.24f, 1.4f));
            // The upper step spans z -6.75 to -5.95 and y 0.18 to 0.42, resting on the lower step
            // (top at 0.24) and against the facade front at -5.9.
            m.Box(new Vector3(0, 0.3f, -sd * 0.5f - 0.85f), new Vector3(3.6f, 0.24f, 0.8f));
            // bell tower
            Vector3 tower = new Vector3(-sw * 0.5f - 1.6f, 0, -sd * 0.5f + 1.6f);
            // tower is (-5.1, 0, -3.9), beside the nave's left front. The shaft runs from 0 to 14,
            // the cornice from 14.0 to 14.4, and every tower part is an offset from this one
            // point.
            m.Box(tower + new Vector3(0, 7f, 0), new Vector3(2.8f, 14f, 2.8f));
            m.Box(tower + new Vector3(0, 14.2f, 0), new Vector3(3.2f, 0.4f, 3.2f));
            // 1 slate: nave roof and tower spire
            m.Sub(1);
            // The Gable starts at the wall top y = sh, and its footprint is 0.4 larger than the
            // nave in each direction.
            m.Gable(new Vector3(0, sh, 0), sw + 0.4f, sd + 0.4f, 3.2f, 0.3f);
            // Radius 0 at the far end gives a four-sided point 6 tall from 14.4 up to 20.4;
            // 0.7853982 is π/4, half of the 2π/4 step between the four sides.
            m.Prism(tower + new Vector3(0, 14.4f, 0), 2.1f, 0, 6f, 4, 0.7853982f, true);
            // 2 wood: door and belfry louvres
            m.Sub(2);
            // The door sits at z -5.92, 0.02 in front of the facade face at -5.9, and spans y 0.2
            // to 3.3; the gold lintel at 3.45 lies on its top.
            m.Box(new Vector3(0, 1.75f, -sd * 0.5f - 0.42f), new Vector3(2.2f, 3.1f, 0.08f));
            // Louvres at ±1.42 from the tower axis, 0.06 deep, sit just outside the 2.8-wide
            // shaft's faces at ±1.4, one on each of the four sides.
            m.Box(tower + new Vector3(0, 12.6f, -1.42f), new Vector3(1f, 1.8f, 0.06f));
            m.Box(tower + new Vector3(0, 12.6f, 1.42f), new Vector3(1f, 1.8f, 0.06f));
            m.Box(tower + new Vector3(-1.42f, 12.6f, 0), new Vector3(0.06f, 1.8f, 1f));
            m.Box(tower + new Vector3(1.42f, 12.6f, 0), new Vector3(0.06f, 1.8f, 1f));
            // 3 stained glass: side windows and the rose window
            m.Sub(3);
            // z = -2.75 + i·2.75 gives -2.75, 0 and 2.75, between the buttresses; x = ±3.53 keeps
            // the 0.06-thick panes just outside the walls at ±3.5.
            for (int s = -1; s <= 1; s += 2)
                for (int i = 0; i < 3; i++)
                    m.Box(new Vector3(s * (sw * 0.5f + 0.03f), 4.6f, -sd * 0.5f + 2.75f + i * (sd - 5.5f) * 0.5f),
                        new Vector3(0.06f, 3.2f, 1.1f));
            // xf affects the shapes built next: the 90° turn about x stands the round prism
            // upright so it faces forward, 6.9 high and just in front of the facade.
            m.xf = Matrix4x4.TRS(new Vector3(0, 6.9f, -sd * 0.5f - 0.42f), Quaternion.Euler(90f, 0, 0), Vector3.one);
            // Twelve sides with equal radii make a flat disc of radius 1.25; the position is zero
            // because the matrix already carries the placement.
            m.Prism(Vector3.zero, 1.25f, 1.25f, 0.06f, 12, 0f, true);
            // Resetting to identity keeps the rotation out of the gold pieces below and out of
            // anything CathedralDetail adds.
            m.xf = Matrix4x4.identity;
            // 4 gold: cross atop the spire and the door lintel
            m.Sub(4);
            // The upright spans y 20.0 to 21.2, reaching down past the spire tip at 20.4; the arm
            // at 20.9 is 0.6 wide.
            m.Box(tower + new Vector3(0, 20.6f, 0), new Vector3(0.12f, 1.2f, 0.12f));
            m.Box(tower + new Vector3(0, 20.9f, 0), new Vector3(0.6f, 0.12f, 0.12f));
            m.Box(new Vector3(0, 3.45f, -sd * 0.5f - 0.44f), new Vector3(2.4f, 0.12f, 0.06f));
            // CathedralDetail gets the same builder before Build, so whatever it adds belongs to
            // this mesh and uses this material array.
            CathedralDetail(m, sw, sd, sh, tower);

            // Slots 0 to 4 match the Sub calls above: stone, slate, wood, stained glass and gold;
            // reordering the array would repaint the parts.
            Art.AddOutline(Build(m, new[] { cityStone, citySlate, Art.Mat("wood", Art.Hex("4a3020"), null, 0.05f), Art.Mat("white", Art.Hex("8a6ad8"), new Color(0.5f, 0.3f, 1.05f), 0.05f), Art.Metal("gold", Art.Hex("ffe3a0"), new Color(0.6f, 0.45f, 0.1f)), cityTrim, cityIron, cityCrystal }, c, 0f, "cathedral", true), 0.05f);
            // The footprint is 8.6 × 11.6: sw + 1.6 reaches the buttress faces at ±4.3, and sd +
            // 0.6 matches the plinth.
            World.AddBox(c, new Vector2(sw + 1.6f, sd + 0.6f), 0f);
            // Centred at z -6.6 and 1.4 deep, the steps' footprint spans -7.3 to -5.9, ending at
            // the facade front.
            World.AddBox(c + new Vector3(0f, 0f, -sd * 0.5f - 1.1f), new Vector2(4.4f, 1.4f), 0f);
            // The tower footprint is 2.9 square, slightly wider than the 2.8 shaft.
            World.AddBox(c + tower, new Vector2(2.9f, 2.9f), 0f);
            mapMarks.Add(new Vector4(c.x, c.z, 6f, 6f));
            // stained-glass glow beside the nave and in front of the rose window
            for (int s = -1; s <= 1; s += 2)
                AddLight(c + new Vector3(s * (sw * 0.5f + 1.2f), 4.6f, 0), Art.Hex("b48cff"), 7f, Root, true);
            // The side lights at x ±4.7 stand 1.2 outside each wall at window height; this one is
            // 1.5 in front of the facade at the rose window's height.
            AddLight(c + new Vector3(0, 6.9f, -sd * 0.5f - 1.5f), Art.Hex("ffd27a"), 8f, Root, true);
        }

        /// <summary>Two-story inn: timbered upper floor, framed windows, smoking chimneys,
        /// a hanging sign, a warm entrance light and outdoor tables.</summary>
        static void Inn(Vector3 c)
        {
            var m = new MeshBuilder().Tex(32);
            // w is the width along x and d the depth along z; the front again faces negative z.
            float w = 9f, d = 7f;
            m.Sub(0);
            // The ground storey spans y 0 to 3; the plinth is 0.3 tall and 0.15 wider on every
            // side.
            m.Box(new Vector3(0, 1.5f, 0), new Vector3(w, 3, d));
            m.Box(new Vector3(0, 0.15f, 0), new Vector3(w + 0.3f, 0.3f, d + 0.3f));
            m.Sub(1);
            // The upper storey spans y 3.0 to 5.6. Shifting it by -0.2 with 0.4 extra depth keeps
            // its back flush at z 3.5, while its front juts out to -3.9, 0.4 past the ground
            // floor.
            m.Box(new Vector3(0, 4.3f, -0.2f), new Vector3(w + 0.4f, 2.6f, d + 0.4f));
            m.Sub(2);
            // The outer posts at ±4.6, 0.2 wide, end flush with the upper sides at ±4.7; the inner
            // three split the front into four bays.
            float[] px = { -w / 2 - 0.1f, -2.27f, 0, 2.27f, w / 2 + 0.1f };
            foreach (float x in px)
                m.Box(new Vector3(x, 4.3f, -d / 2 - 0.42f), new Vector3(0.2f, 2.6f, 0.1f));
            // The rails at 3.05 and 5.55 mark the upper storey's bottom (3.0) and top (5.6).
            m.Box(new Vector3(0, 3.05f, -d / 2 - 0.42f), new Vector3(w + 0.5f, 0.22f, 0.12f));
            m.Box(new Vector3(0, 5.55f, -d / 2 - 0.42f), new Vector3(w + 0.5f, 0.22f, 0.12f));
            // The door spans y 0 to 2.4 just in front of the ground face at -3.5; the header at
            // 2.5 caps it.
            m.Box(new Vector3(0, 1.2f, -d / 2 - 0.06f), new Vector3(1.8f, 2.4f, 0.1f));
            m.Box(new Vector3(0, 2.5f, -d / 2 - 0.1f), new Vector3(2.2f, 0.18f, 0.14f));
            m.Sub(3);
            // The Gable starts at the upper storey's top, 5.6, and keeps its -0.2 shift.
            m.Gable(new Vector3(0, 5.6f, -0.2f), w + 1.0f, d + 1.2f, 2.8f, 0.35f);
            m.Sub(4);
            // The chimneys span y 6.2 to 8.6 and 6.2 to 9.0; the smoke emitters further down reuse
            // these x and z values.
            m.Box(new Vector3(-w * 0.3f, 7.4f, 1.4f), new Vector3(0.7f, 2.4f, 0.7f));
            m.Box(new Vector3(w * 0.32f, 7.6f, 1.6f), new Vector3(0.7f, 2.8f, 0.7f));
            // ridge beam with crystal finials at both ends
            m.Sub(6);
            // The beam's top is at 8.5 and its ends are at ±5.3, matching the cap and finial
            // positions below.
            m.Box(new Vector3(0, 8.42f, -0.2f), new Vector3(w + 1.6f, 0.16f, 0.32f));
            for (int s = -1; s <= 1; s += 2)
            {
                // The caps at ±5.25 span y 8.41 to 8.59, so the finials starting at 8.58 rest on
                // them.
                m.Box(new Vector3(s * (w / 2 + 0.75f), 8.5f, -0.2f), new Vector3(0.28f, 0.18f, 0.28f));
            }
            m.Sub(7);
            for (int s = -1; s <= 1; s += 2)
            {
                // Radius 0 at one end makes four-sided points 0.6 tall, turned π/4 like the
                // cathedral spire.
                m.Prism(new Vector3(s * (w / 2 + 0.75f), 8.58f, -0.2f), 0.13f, 0, 0.6f, 4, 0.7853982f, true);
            }
            m.Sub(5);
            for (int s = -1; s <= 1; s += 2)
            {
                // The ground panes at x ±2.8 sit 0.04 in front of the wall, one on each side of
                // the door.
                m.Box(new Vector3(s * 2.8f, 1.6f, -d / 2 - 0.04f), new Vector3(1.4f, 1.1f, 0.06f));
            }
            // The upper panes use the first four InnUpperX entries at z -3.94, just in front of
            // the timbered face.
            for (int i = 0; i < 4; i++)
                m.Box(new Vector3(InnUpperX[i], 4.4f, -d / 2 - 0.44f), new Vector3(0.9f, 1.0f, 0.06f));

            m.Sub(6);
            for (int s = -1; s <= 1; s += 2)
            {
                // The frames are 0.12 larger than the panes on each side; the sill spans y 0.93 to
                // 1.03, at the frame's lower edge (1.6 - 0.67).
                m.Box(new Vector3(s * 2.8f, 1.6f, -d / 2 - 0.03f), new Vector3(1.64f, 1.34f, 0.06f));
                m.Box(new Vector3(s * 2.8f, 0.98f, -d / 2 - 0.10f), new Vector3(1.74f, 0.10f, 0.20f));
            }
            for (int i = 0; i < 4; i++)
            {
                // The upper frames are 1.12 × 1.22 around 0.9 × 1.0 panes; the sill at 3.84 sits
                // under the frame bottom at 3.79.
                m.Box(new Vector3(InnUpperX[i], 4.4f, -d / 2 - 0.43f), new Vector3(1.12f, 1.22f, 0.06f));
                m.Box(new Vector3(InnUpperX[i], 3.84f, -d / 2 - 0.50f), new Vector3(1.20f, 0.09f, 0.18f));
            }
            m.Sub(2);
            for (int s = -1; s <= 1; s += 2)
            {
                // Glazing bars: a vertical bar through the pane centre and a crossbar 0.1 above
                // it, at z -3.59, in front of the glass at -3.54.
                m.Box(new Vector3(s * 2.8f, 1.6f, -d / 2 - 0.09f), new Vector3(0.06f, 1.1f, 0.03f));
                m.Box(new Vector3(s * 2.8f, 1.7f, -d / 2 - 0.09f), new Vector3(1.4f, 0.06f, 0.03f));
            }
            for (int i = 0; i < 4; i++)
            {
                m.Box(new Vector3(InnUpperX[i], 4.4f, -d / 2 - 0.49f), new Vector3(0.06f, 1.0f, 0.03f));
                m.Box(new Vector3(InnUpperX[i], 4.5f, -d / 2 - 0.49f), new Vector3(0.9f, 0.06f, 0.03f));
            }
            // Slots: 0 stone, 1 plaster, 2 timber, 3 roof, 4 brick, 5 glass, 6 trim, 7 crystal;
            // the Sub calls above pick among these by index.
            Art.AddOutline(Build(m, new[] { cityStone, Art.Mat("plaster", Art.Hex("f2e8d2"), null, 0.05f), cityTimber, Art.Mat("roof"), Art.Mat("brick"), cityGlass, cityTrim, cityCrystal }, c, 0f, "inn", true), 0.05f);
            // The footprint copies the upper storey's size and -0.2 offset, so it covers the front
            // overhang.
            World.AddBox(c + new Vector3(0f, 0f, -0.2f), new Vector2(w + 0.4f, d + 0.4f), 0f);

            mapMarks.Add(new Vector4(c.x, c.z, 4.5f, 6f));
            // k 0 and 1 choose the left and right chimney; these coordinates must follow the
            // chimney boxes if those move.
            for (int k = 0; k < 2; k++)
            {
                var s = new GameObject("InnSmoke");
                s.transform.SetParent(DynRoot, false);
                s.transform.position = c + new Vector3(k == 0 ? -w * 0.3f : w * 0.32f, 9.0f, k == 0 ? 1.4f : 1.6f);
                var sm = s.AddComponent<AmbientEmitter>();
                // This file uses kind 3 for chimney smoke and kind 1 for the brazier fire.
                sm.kind = 3; sm.radius = 0.15f; sm.rate = 3f;
            }
            // The sign hangs at (3.9, 3.4, -4.1) near the right front corner; trade 1 selects the
            // potion icon.
            ShopSign(c + new Vector3(w / 2 - 0.6f, 3.4f, -d / 2 - 0.6f), 0, 1);
            AddLight(c + new Vector3(0, 2, -d / 2 - 1.4f), Art.Hex("ffb35a"), 8f, Root, true);
            // outdoor bar tables with stools
            Material wood = Art.Mat("wood");
            for (int s = -1; s <= 1; s += 2)
            {
                // Each table is its own builder and object, so it can take its own random yaw.
                var t = new MeshBuilder().Tex(32);
                t.Prism(new Vector3(0, 0.75f, 0), 0.7f, 0.7f, 0.08f, 8, 0, true);
                t.Box(new Vector3(0, 0.37f, 0), new Vector3(0.14f, 0.75f, 0.14f));
                for (int k = 0; k < 3; k++)
                {
                    // a steps by 120°, spacing three stools evenly around the table.
                    float a = k * Mathf.PI * 2 / 3;
                    // (cos a, 0.22, sin a)·1.05 + 0.22 up puts the seat at radius 1.05 and height
                    // 0.451, resting on the stool leg whose top is at 0.4.
                    t.Prism(new Vector3(Mathf.Cos(a), 0.22f, Mathf.Sin(a)) * 1.05f + Vector3.up * 0.22f, 0.25f, 0.22f, 0.1f, 6, 0, true);
                    t.Box(new Vector3(Mathf.Cos(a) * 1.05f, 0.20f, Mathf.Sin(a) * 1.05f), new Vector3(0.1f, 0.40f, 0.1f));
                }
                // The tables stand at x ±2.6, 2.4 in front of the ground wall.
                Vector3 p = c + new Vector3(s * 2.6f, 0, -d / 2 - 2.4f);
                // Random.value·90 gives a yaw from 0 to 90.
                Build(t, new[] { wood }, p, Random.value * 90, "innTable", true);
                World.AddCircle(p, 1.2f);
            }
        }

        /// <summary>The hero: plinth, a figure with cloak, shield and raised sword.</summary>
        static void HeroStatue()
        {
            var m = new MeshBuilder().Tex(32);
            // Every part is offset from y, so changing it lifts the whole figure and CrystalBase
            // with it.
            float y = 2.65f;
            m.Sub(0);
            // The eight-sided plinth is 0.5 tall and turned π/8, half the step between its sides.
            m.Prism(new Vector3(0, y, 0), 0.75f, 0.7f, 0.5f, 8, 0.3926991f, true);
            m.Sub(1);
            // The legs span y+0.5 to y+1.4, the torso runs above them to y+2.125 and the head to
            // y+2.55.
            m.Box(new Vector3(-0.17f, y + 0.95f, 0f), new Vector3(0.22f, 0.9f, 0.26f));
            m.Box(new Vector3(0.17f, y + 0.95f, 0f), new Vector3(0.22f, 0.9f, 0.26f));
            m.Box(new Vector3(0f, y + 1.75f, 0f), new Vector3(0.62f, 0.75f, 0.36f));
            m.Box(new Vector3(0f, y + 2.35f, 0f), new Vector3(0.36f, 0.4f, 0.36f));
            // The cloak lies behind the torso, whose back face is at z 0.18.
            m.Box(new Vector3(0f, y + 1.7f, 0.24f), new Vector3(0.7f, 1.2f, 0.06f));
            m.Box(new Vector3(-0.45f, y + 1.75f, 0f), new Vector3(0.2f, 0.7f, 0.22f));
            m.Box(new Vector3(-0.62f, y + 1.6f, -0.08f), new Vector3(0.08f, 0.8f, 0.6f));
            // The raised right arm is at x 0.45; the blade above it spans y+2.65 to y+3.95, and
            // the crossguard is at y+2.85.
            m.Box(new Vector3(0.45f, y + 2.45f, 0f), new Vector3(0.2f, 0.75f, 0.22f));
            m.Box(new Vector3(0.45f, y + 3.3f, 0f), new Vector3(0.1f, 1.3f, 0.06f));
            m.Box(new Vector3(0.45f, y + 2.85f, 0f), new Vector3(0.36f, 0.08f, 0.1f));
            // The statue is built at the origin with yaw 0, so the offsets here are also usable
            // for CrystalBase.
            Art.AddOutline(Build(m, new[] { Art.Mat("brick", Art.Hex("dcd6ea"), null, 0.05f), Art.Metal("bronze", Art.Hex("d3b487"), new Color(0.15f, 0.1f, 0.03f)) }, Vector3.zero, 0f, "heroStatue", true), 0.04f);
            // ward crystal floats above the hand
            CrystalBase = new Vector3(0.45f, y + 4.5f, 0f);
        }

        /// <summary>Decorative concentric rings inlaid in the plaza floor.</summary>
        static void PlazaInlay()
        {
            var m = new MeshBuilder().Tex(32);
            m.Sub(0);
            // The four discs each sit 0.03 higher and are smaller than the one before, alternating
            // slots. What shows is a 0.5-wide ring in slot 0, a 2.1-wide ring in slot 1, a
            // 0.4-wide ring in slot 0 and a centre disc of radius 4.2 in slot 1.
            m.Prism(new Vector3(0, 0.02f, 0), 7.2f, 7.2f, 0.02f, 24, 0f, true);
            m.Sub(1);
            m.Prism(new Vector3(0, 0.05f, 0), 6.7f, 6.7f, 0.02f, 24, 0f, true);
            m.Sub(0);
            m.Prism(new Vector3(0, 0.08f, 0), 4.6f, 4.6f, 0.02f, 24, 0f, true);
            m.Sub(1);
            m.Prism(new Vector3(0, 0.11f, 0), 4.2f, 4.2f, 0.02f, 24, 0f, true);
            // No footprint is registered, and the inlay is built at the origin like the statue.
            Build(m, new[] { Art.Mat("cobble", Art.Hex("8a8296"), null, 0.05f), Art.Mat("cobble", Art.Hex("d8d0c4"), null, 0.05f) }, Vector3.zero, 0f, "plazaInlay", false);
        }

        /// <summary>Low stone planter with a leafy blob and tiny color accents.</summary>
        static void Planter(Vector3 p)
        {
            var m = new MeshBuilder().Tex(32);
            m.Sub(0);
            m.Box(new Vector3(0, 0.3f, 0), new Vector3(1.6f, 0.6f, 1.6f));
            m.Sub(1);
            // The blob's centre at 0.75 rests on the box top at 0.6.
            m.Blob(new Vector3(0, 0.75f, 0), new Vector3(0.75f, 0.4f, 0.75f), 880, 0.2f, false);
            m.Sub(2);
            // The six accents land at random within ±0.55, inside the box's half-width of 0.8.
            for (int i = 0; i < 6; i++)
                m.Box(new Vector3(Random.Range(-0.55f, 0.55f), 1.05f, Random.Range(-0.55f, 0.55f)),
                    Vector3.one * 0.14f);
            var cols = new[] { Art.Hex("ff6a8a"), Art.Hex("ffd34a"), Art.Hex("b48cff") };
            // The colour follows the position. For p = (3.7, 0, -8.2), the sum -4.5 truncates to
            // -4, Abs makes it 4 and 4 % 3 = 1; Abs prevents a negative index, since C#'s % keeps
            // the sign.
            Build(m, new[] { cityStone, Art.Mat("leaves", Art.Hex("5aa04a"), null, 0.05f), Art.Mat("cloth", cols[Mathf.Abs((int)(p.x + p.z)) % 3], null, 0.05f) }, p, 0f, "planter", true);
            World.AddBox(p, new Vector2(1.6f, 1.6f), 0f);
        }

        /// <summary>
        /// Three tilted legs, a bowl, a fire emitter and a light.
        /// </summary>
        static void Brazier(Vector3 p)
        {
            var m = new MeshBuilder().Tex(32);
            for (int i = 0; i < 3; i++)
            {
                // The legs stand at 0°, 120° and 240° on a circle of radius 0.3.
                float a = i * Mathf.PI * 2 / 3;
                // The tilt angles scale with sin a and cos a, so each leg leans by 12° along its
                // own direction from the centre.
                m.Box(new Vector3(Mathf.Cos(a) * 0.3f, 0.6f, Mathf.Sin(a) * 0.3f),
                    new Vector3(0.08f, 1.2f, 0.08f), Quaternion.Euler(Mathf.Sin(a) * 12, 0, -Mathf.Cos(a) * 12));
            }
            // The bowl sits at 1.15, near the leg tops at 1.2.
            m.Prism(new Vector3(0, 1.15f, 0), 0.5f, 0.35f, 0.35f, 8, 0, true);
            Build(m, new[] { Art.Mat("metal", Art.Hex("3a3a44"), null, 0.05f) }, p, 0f, "brazier", true);
            World.AddCircle(p, 0.5f);
            // flame object
            var f = new GameObject("BrazierFire");
            f.transform.SetParent(DynRoot, false);
            f.transform.position = p + Vector3.up * 1.5f;
            var em = f.AddComponent<AmbientEmitter>();
            em.kind = 1; em.radius = 0.25f; em.rate = 14f;
            // The light goes under DynRoot, unlike the Root lights elsewhere, and its intensity is
            // set on the returned light.
            AddLight(p + Vector3.up * 1.9f, Art.Hex("ff9a3a"), 7f, DynRoot, false).intensity = 1.8f;
        }

        /// <summary>
        /// trade 0 draws a sword icon; any other value draws a potion.
        /// </summary>
        static void ShopSign(Vector3 p, float yaw, int trade)
        {
            var m = new MeshBuilder().Tex(16);
            // bracket: arm + hook, then the hanging board
            m.Sub(0);
            // The arm spans z 0.05 to -0.85; the hook at -0.6 hangs under it above the board,
            // which spans y -0.275 to 0.275.
            m.Box(new Vector3(0, 0.35f, -0.4f), new Vector3(0.06f, 0.06f, 0.9f));
            m.Box(new Vector3(0, 0.3f, -0.6f), new Vector3(0.03f, 0.12f, 0.03f));
            m.Sub(1);
            m.Box(new Vector3(0, 0, -0.6f), new Vector3(0.08f, 0.55f, 0.7f));
            m.Sub(2);
            // The icons sit at x -0.06 and are 0.04 deep, spanning -0.08 to -0.04, on one face of
            // the 0.08-thick board (±0.04).
            if (trade == 0)
            {
                // weapon: blade + crossguard
                m.Box(new Vector3(-0.06f, 0f, -0.6f), new Vector3(0.04f, 0.42f, 0.08f));
                m.Box(new Vector3(-0.06f, -0.08f, -0.6f), new Vector3(0.04f, 0.06f, 0.26f));
            }
            else
            {
                // potion: bottle body + neck
                m.Box(new Vector3(-0.06f, -0.04f, -0.6f), new Vector3(0.04f, 0.26f, 0.26f));
                m.Box(new Vector3(-0.06f, 0.14f, -0.6f), new Vector3(0.04f, 0.12f, 0.10f));
            }
            // Slot 2's colours depend on trade; no footprint is registered for signs.
            Build(m, new[] { Art.Mat("metal", Art.Hex("3a3a44"), null, 0.05f), Art.Mat("wood", Art.Hex("c8a070"), null, 0.05f), Art.Mat("white", trade == 0 ? Art.Hex("d8e0f0") : Art.Hex("ff5a8a"), trade == 0 ? Color.black : new Color(0.8f, 0.1f, 0.3f), 0.05f)}, p, yaw, "shopSign", false);
        }

        static void Crates(Vector3 p, Material wood)
        {
            var m = new MeshBuilder().Tex(32);
            m.Sub(0);
            m.Box(new Vector3(0f, 0.35f, 0f), new Vector3(0.7f, 0.7f, 0.7f));
            m.Box(new Vector3(0.75f, 0.3f, 0.1f), new Vector3(0.6f, 0.6f, 0.6f), Quaternion.Euler(0, 15, 0));
            // The stacked crate spans y 0.7 to 1.2, sitting on the first crate's top at 0.7.
            m.Box(new Vector3(0.3f, 0.95f, 0.05f), new Vector3(0.55f, 0.5f, 0.55f), Quaternion.Euler(0, -10, 0));
            m.Sub(1);
            m.Blob(new Vector3(-0.6f, 0.25f, 0.3f), new Vector3(0.35f, 0.3f, 0.3f), 501, 0.2f, false);
            m.Blob(new Vector3(-0.55f, 0.20f, -0.3f), new Vector3(0.3f, 0.25f, 0.3f), 502, 0.2f, false);
            // Random.value·360 gives any yaw.
            Build(m, new[] { wood, Art.Mat("cloth", Art.Hex("c8b088"), null, 0.05f) }, p, Random.value * 360, "crates", true);
            // The footprint offset is along world x and does not turn with the random yaw.
            World.AddCircle(p + Vector3.right * 0.2f, 0.8f);
        }

        static void Cart(Vector3 p, float yaw, Material wood)
        {
            var m = new MeshBuilder().Tex(32);
            m.Sub(0);
            m.Box(new Vector3(0, 0.7f, 0), new Vector3(1.4f, 0.12f, 2.2f));
            m.Box(new Vector3(-0.68f, 0.95f, 0), new Vector3(0.08f, 0.45f, 2.2f));
            m.Box(new Vector3(0.68f, 0.95f, 0), new Vector3(0.08f, 0.45f, 2.2f));
            m.Box(new Vector3(0, 0.95f, -1.08f), new Vector3(1.4f, 0.45f, 0.08f));
            // The shafts span z 1.0 to 2.6, reaching past the bed's end at 1.1; the board at -1.08
            // closes the other end.
            m.Box(new Vector3(-0.3f, 0.55f, 1.80f), new Vector3(0.08f, 0.08f, 1.60f));
            m.Box(new Vector3(0.30f, 0.55f, 1.80f), new Vector3(0.08f, 0.08f, 1.60f));
            m.Sub(1);
            for (int s = -1; s <= 1; s += 2)
                m.Prism(new Vector3(s * 0.8f, 0.45f, -0.3f), 0.45f, 0.45f, 0.1f, 8, 0, true);
            m.Sub(2);
            // Seeds 520 to 526 give each load blob its own value, while the positions fall
            // randomly within the bed.
            for (int i = 0; i < 7; i++)
                m.Blob(new Vector3(Random.Range(-0.45f, 0.45f), 0.95f, Random.Range(-0.8f, 0.8f)),
                    Vector3.one * 0.16f, 520 + i, 0.1f, false);
            Build(m, new[] { wood, Art.Mat("wood", Art.Hex("6a4a30"), null, 0.05f), Art.Mat("white", Art.Hex("d83a2a"), new Color(0.15f, 0.02f, 0.01f), 0.05f)}, p, yaw, "cart", true);
            // This footprint turns with yaw, unlike the crates' offset circle.
            World.AddBox(p, new Vector2(1.6f, 2.4f), yaw);
        }

        static void Bench(Vector3 p, float yaw, Material wood)
        {
            var m = new MeshBuilder().Tex(32);
            m.Box(new Vector3(0, 0.45f, 0), new Vector3(1.8f, 0.1f, 0.5f));
            // The back rests at z 0.22, the rear edge of the 0.5-deep seat; the legs stand at x
            // ±0.75.
            m.Box(new Vector3(0, 0.8f, 0.22f), new Vector3(1.8f, 0.35f, 0.08f));
            for (int s = -1; s <= 1; s += 2)
                m.Box(new Vector3(s * 0.75f, 0.22f, 0), new Vector3(0.1f, 0.45f, 0.45f));
            Build(m, new[] { wood }, p, yaw, "bench", true);
            World.AddBox(p, new Vector2(1.8f, 0.5f), yaw);
        }

        /// <summary>Bunting: a sagging string of colored flags between two points.</summary>
        static void Bunting(Vector3 a, Vector3 b, float height)
        {
            var m = new MeshBuilder().Tex(16);
            var cols = new[] { Art.Hex("c24a3a"), Art.Hex("f0c14b"), Art.Hex("3a7fc2"), Art.Hex("5aa04a"), Art.Hex("b48cff") };
            // Roughly one flag every 0.7: a 7 m span gives 10, while a 2 m span rounds to 3 and is
            // raised to the minimum of 4.
            int flags = Mathf.Max(4, Mathf.RoundToInt((b - a).magnitude / 0.7f));
            var mats = new Material[cols.Length + 1];
            mats[0] = Art.Mat("cloth", Art.Hex("6a5a4a"), null, 0.05f);
            for (int i = 0; i < cols.Length; i++) mats[i + 1] = Art.Mat("cloth", cols[i], null, 0.05f);
            // The i values 0 to flags give flags + 1 points, flags strand segments and flags - 1
            // flags.
            for (int i = 0; i <= flags; i++)
            {
                float t = (float)i / flags;
                // The sag sin(tπ)·0.6 is 0 at both ends and 0.6 at the midpoint t = 0.5.
                Vector3 p = Vector3.Lerp(a, b, t) + Vector3.up * (height - Mathf.Sin(t * Mathf.PI) * 0.6f);
                m.Sub(0);
                if (i < flags)
                {
                    float t2 = (i + 1f) / flags;
                    Vector3 p2 = Vector3.Lerp(a, b, t2) + Vector3.up * (height - Mathf.Sin(t2 * Mathf.PI) * 0.6f);
                    // Each strand segment is centred between two points, rotated along them and
                    // shifted by -a, since the object is placed at a.
                    m.Box((p + p2) * 0.5f - a, new Vector3(0.03f, 0.03f, (p2 - p).magnitude), Quaternion.LookRotation(p2 - p)); // strand
                }
                // The end points only anchor the strand; flags hang from the interior points.
                if (i != 0 && i != flags)
                {
                    // The colour cycles with i: i = 1 uses slot 2 and i = 5 wraps to slot 1, while
                    // slot 0 stays the cord.
                    m.Sub(1 + (i % cols.Length));
                    // The extra 90° about y turns the flag's thin axis across the string, so its
                    // face runs along it; it hangs 0.18 below the point.
                    m.Box(p - a - Vector3.up * 0.18f, new Vector3(0.28f, 0.32f, 0.03f), Quaternion.LookRotation(b - a) * Quaternion.Euler(0, 90, 0));
                }
            }
            // The object is placed at a and marked static, which is why every shape above was
            // offset by -a.
            Art.MeshObject("bunting", m.Build("bunting"), mats, Root, a, false).isStatic = true;
        }
    }
}
