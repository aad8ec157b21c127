/*
 * Seven builders each raise one giant landmark at a world position c, and all follow the same
 * sequence. Each sets Landmark, creates a root under DynRoot and builds textured meshes with
 * MeshBuilder, where Sub groups line up with the material array given to Art.MeshObject. It then
 * registers a collision circle with World and an entry with Occlusion, and adds a shadowless point
 * light. Finally it appends a Spectacle record carrying a distinct kind number from 11 to 17, its
 * moving transform, that transform's start position, the light, c and an optional orbit array. The
 * shared mapMarks and pois lists get the same entry from every builder, and Landmark holds only
 * the position of the most recent call.
 */
using UnityEngine;

namespace Jalsafen {
    public static partial class WorldGen {
        // ─── MEGASCALE LANDMARKS ───
        static void BuildGodcorpse(Vector3 c) {
            // Landmark is overwritten here, so when several builders run, only the last one's c
            // remains.
            Landmark = c;
            var root = new GameObject("Godcorpse").transform;
            root.SetParent(DynRoot, false); root.position = c;
            // The 30° yaw turns the whole corpse, and every mesh and the halo are children of
            // root, so they all inherit it.
            root.rotation = Quaternion.Euler(0, 30, 0);
            var bone = Art.Mat("rock", Art.Hex("f0e8dc"));
            var gild = Art.Mat("metal", Art.Hex("e8c860"), new Color(0.6f, 0.45f, 0.1f));
            var mb = new MeshBuilder().Tex();
            // Slain face LYING on the ground: a big skull dome + jaw on its side,
            // meant to be walked up and climbed over.
            mb.Sub(0);
            // Rolling 70° about Z tips the skull dome and jaw onto their side, and the 3.5 lift
            // keeps them from sinking into the ground. xf stays in force until it is reset, which
            // is why it goes back to identity before the spikes get their own frame.
            mb.xf = Matrix4x4.TRS(new Vector3(0, 3.5f, 0), Quaternion.Euler(0, 0, 70), Vector3.one);
            mb.Blob(Vector3.zero, new Vector3(4.6f, 5.6f, 4.6f), 9700, 0.08f);
            // jaw hanging forward
            mb.Blob(new Vector3(0, -0.6f, 4.2f), new Vector3(1.0f, 1.6f, 1.2f), 9701, 0.06f);
            mb.Box(new Vector3(-1.6f, 1.2f, 3.8f), new Vector3(1.6f, 0.5f, 0.6f));
            mb.Box(new Vector3(1.6f, 1.2f, 3.8f), new Vector3(1.6f, 0.5f, 0.6f));
            mb.xf = Matrix4x4.identity;
            // Geometry from here on belongs to group 1 and so takes gild, the second material in
            // the array at the MeshObject call.
            mb.Sub(1);
            // an off-centre gilded spike row
            mb.xf = Matrix4x4.TRS(new Vector3(-1.5f, 7.8f, 0), Quaternion.Euler(0, 0, 70), Vector3.one);
            // Inside the tilted spike frame, i = 0..6 sets x from -3 to 3 in unit steps, all at
            // height 4.6, which gives seven spikes in a row.
            for (int i = 0; i < 7; i++) mb.Prism(new Vector3(-3.0f + i, 4.6f, 0), 0.40f, 0.05f, 2.4f, 4);
            mb.xf = Matrix4x4.identity;
            Art.MeshObject("head", mb.Build("godcorpse"), new[] { bone, gild }, root);
            // halo above
            var halo = new GameObject("halo").transform; halo.SetParent(root, false); halo.localPosition = new Vector3(0, 13f, 0);
            // The array has 12 slots, but indices 4 and 5 are skipped below, so those entries stay
            // null when the array is passed as orbit.
            var shards = new Transform[12];
            var shMat = Art.Mat("white", Art.Hex("ffe08a"), new Color(2.4f, 2.0f, 0.8f));
            for (int i = 0; i < 12; i++) {
                if (i == 4 || i == 5) continue;   // gap in the halo
                var smb = new MeshBuilder(); smb.Box(Vector3.zero, new Vector3(0.5f, 0.5f, 2.2f));
                // Every shard is built at the halo's origin. Nothing here spreads them out, so
                // their placement comes only from whatever later reads orbit.
                shards[i] = Art.MeshObject("haloShard" + i, smb.Build("haloShard" + i), shMat, halo, Vector3.zero, false).transform;
            }
            // The collision circle is only 5.6 wide around c, while the halo sits 13 units up and
            // is not covered by it.
            World.AddCircle(c, 5.6f);
            Occlusion.Register(root.gameObject, 14, 7);
            var l = new GameObject("haloLight").AddComponent<Light>(); l.transform.SetParent(halo, false);
            l.type = LightType.Point; l.color = Art.Hex("ffe08a"); l.range = 34f; l.intensity = 2.8f; l.shadows = LightShadows.None;
            // The halo transform is the moving part. basePos captures its local offset of (0, 13,
            // 0) before anything moves it.
            spectacles.Add(new Spectacle { t = halo, kind = 17, basePos = halo.localPosition, light = l, center = c, orbit = shards });
            mapMarks.Add(new Vector4(c.x, c.z, 3f, 7f));
            pois.Add(c);
        }

        static void BuildWyrmskull(Vector3 c) {
            Landmark = c;
            var root = new GameObject("Wyrmskull").transform;
            root.SetParent(DynRoot, false); root.position = c;
            // The 200° yaw also matters for the second collision circle further down, which must
            // be rotated to follow the snout.
            root.rotation = Quaternion.Euler(0, 200, 0);
            var bone = Art.Mat("rock", Art.Hex("e8dcc0"));
            var mb = new MeshBuilder().Tex();
            // flat skull: dome, snout and jaw line
            mb.Blob(new Vector3(0, 3.2f, 0), new Vector3(5.5f, 4.0f, 6.0f), 9500, 0.10f);
            mb.Blob(new Vector3(0, 1.6f, 6.2f), new Vector3(3.6f, 1.8f, 4.6f), 9501, 0.10f);
            mb.Blob(new Vector3(0, 0.4f, 5.4f), new Vector3(3.2f, 0.9f, 4.2f), 9502, 0.10f);   // jaw line
            // s takes only -1 and 1, mirroring each horn and tooth row to the left and right
            // sides.
            for (int s = -1; s <= 1; s += 2) {
                mb.xf = Matrix4x4.TRS(new Vector3(s * 3f, 6f, -2), Quaternion.Euler(-35, 0, s * -25), Vector3.one);
                mb.Prism(Vector3.zero, 0.9f, 0.05f, 7f, 6);
                mb.xf = Matrix4x4.identity;
                // The four teeth per side sit at x = s·(0.6, 1.3, 2.0, 2.7) and z = 8.4, 7.5, 6.6,
                // 5.7. They run back from the snout tip as they spread sideways.
                for (int i = 0; i < 4; i++) mb.Prism(new Vector3(s * (0.6f + i * 0.7f), -0.2f, 8.4f - i * 0.9f), 0.2f, 0.02f, 1.0f, 4);
            }
            // This reset keeps the last tooth's frame from leaking into anything added to mb
            // later.
            mb.xf = Matrix4x4.identity;
            Art.MeshObject("skull", mb.Build("wyrmskull"), bone, root);
            // Eye sockets on the forehead, facing forward
            var eyeMat = Art.Mat("white", Art.Hex("ff9a3a"), new Color(3.0f, 1.2f, 0.2f));
            var eyes = new Transform[2];
            // The k == 0 check picks -2.2 for the left socket and 2.2 for the right, both at the
            // same height and forward offset.
            for (int k = 0; k < 2; k++) eyes[k] = HumanoidRig.Part(root, new Vector3(k == 0 ? -2.2f : 2.2f, 4.4f, 3.6f), new Vector3(1.1f, 0.8f, 0.5f), eyeMat).transform;
            World.AddCircle(c, 5.5f);
            // Rotating the local (0, 0, 6) by root.rotation places this second circle over the
            // snout in world space. A plain c + (0, 0, 6) would miss it after the 200° yaw.
            World.AddCircle(c + root.rotation * new Vector3(0, 0, 6.0f), 3.5f);
            Occlusion.Register(root.gameObject, 10, 8);
            var l = new GameObject("skullLight").AddComponent<Light>(); l.transform.SetParent(root, false);
            l.transform.localPosition = new Vector3(0, 4.4f, 5.0f);
            l.type = LightType.Point; l.color = Art.Hex("ff7a2a"); l.range = 26f; l.intensity = 2.6f; l.shadows = LightShadows.None;
            // Here the whole root is the moving transform, and basePos is root's local position
            // under DynRoot rather than c itself.
            spectacles.Add(new Spectacle { t = root, kind = 16, basePos = root.localPosition, light = l, center = c, orbit = eyes });
            mapMarks.Add(new Vector4(c.x, c.z, 3f, 7f));
            pois.Add(c);
        }

        static void BuildGreatFurnace(Vector3 c) {
            Landmark = c;
            var root = new GameObject("GreatFurnace").transform;
            root.SetParent(DynRoot, false); root.position = c;
            var dark = Art.Mat("metal", Art.Hex("3a3438"));
            var obs = Art.Mat("obsidian", Art.Hex("2a2428"));
            var glow = Art.Mat("white", Art.Hex("ffd08a"), new Color(3.0f, 1.4f, 0.30f));
            var mb = new MeshBuilder().Tex();
            mb.Sub(0);
            // Prisms appear to rise from their given position by their height, since the chimney
            // starts at y 9, exactly where the 9-tall crucible ends.
            mb.Prism(Vector3.zero, 4.2f, 3.2f, 9f, 10);                 // base crucible
            mb.Prism(new Vector3(0, 9f, 0), 2.0f, 1.4f, 4f, 8);          // chimney
            for (int b = 0; b < 6; b++) { // 6 charred irons
                // Each iron's angle is b/6 of a full turn. For example, b = 1 gives 60° and lands
                // at (2, 0, 3.46) on the radius-4 ring.
                float bt = b / 6f * Mathf.PI * 2f;
                mb.Prism(new Vector3(Mathf.Cos(bt) * 4f, 0, Mathf.Sin(bt) * 4f), 0.5f, 0.4f, 8f, 6);
            }
            mb.Sub(1);
            // The door faces -z, which is the same side as the pour slab at z -5.6 and the light
            // at z -5. Door, pour and glow therefore sit together at the front.
            mb.Box(new Vector3(0, 2.2f, -3.5f), new Vector3(2.6f, 2.4f, 0.6f)); // molten door
            Art.MeshObject("furnace", mb.Build("greatFurnace"), new[] { obs, glow }, root);
            // two bellows on the sides
            var bells = new Transform[2];
            for (int k = 0; k < 2; k++) {
                var bm = new MeshBuilder().Tex(16); bm.Box(Vector3.zero, new Vector3(1.8f, 1.2f, 2.6f));
                // The bellows sit at x = -4.8 and 4.8, just outside the 4.2-radius crucible. They
                // are kept as separate objects so they can be listed in orbit.
                bells[k] = Art.MeshObject("bellows" + k, bm.Build("bellows" + k), dark, root,
                    new Vector3(k == 0 ? -4.8f : 4.8f, 1.2f, 0)).transform;
            }
            var pour = HumanoidRig.Part(root, new Vector3(0, 0.30f, -5.6f), new Vector3(1.4f, 0.25f, 3f), glow).transform;
            World.AddCircle(c, 4.6f);
            Occlusion.Register(root.gameObject, 13, 5);
            var l = new GameObject("furnaceLight").AddComponent<Light>(); l.transform.SetParent(root, false);
            l.transform.localPosition = new Vector3(0, 3f, -5f);
            l.type = LightType.Point; l.color = Art.Hex("ff9a3a"); l.range = 30f; l.intensity = 3f; l.shadows = LightShadows.None;
            // The glowing pour slab is the moving transform here, and the two bellows go into
            // orbit.
            spectacles.Add(new Spectacle { t = pour, kind = 15, basePos = pour.localPosition, light = l, center = c, orbit = bells });
            mapMarks.Add(new Vector4(c.x, c.z, 3f, 7f));
            pois.Add(c);
        }

        static void BuildGreatHourglass(Vector3 c) {
            Landmark = c;
            var root = new GameObject("GreatHourglass").transform;
            root.SetParent(DynRoot, false); root.position = c;
            var stone = Art.Mat("rock", Art.Hex("d8c08a"));
            var dark = Art.Mat("metal", Art.Hex("d8b860"), new Color(0.35f, 0.26f, 0.06f));
            // sun-dial base (a ring + radial ticks)
            var mb = new MeshBuilder().Tex(32);
            mb.Prism(Vector3.zero, 5.0f, 5.0f, 0.5f, 24);
            // The twelve ticks are 30° apart on a radius of 4.2, which puts them inside the 5.0
            // dial rim.
            for (int i = 0; i < 12; i++) {
                float a = i / 12f * Mathf.PI * 2f;
                mb.Box(new Vector3(Mathf.Cos(a) * 4.2f, 0.6f, Mathf.Sin(a) * 4.2f), new Vector3(0.3f, 0.2f, 0.9f));
            }
            Art.MeshObject("dial", mb.Build("aeonDial"), stone, root);
            // the glass, held in a cage
            var glass = new GameObject("glass").transform; glass.SetParent(root, false);
            // All cage and sand parts are built relative to this pivot 7.5 units up, so moving
            // glass carries them all.
            glass.localPosition = new Vector3(0, 7.5f, 0);
            var gm = new MeshBuilder().Tex(16);
            gm.Sub(0);
            gm.Prism(new Vector3(0, -4.4f, 0), 2.4f, 2.4f, 0.4f, 8);
            gm.Prism(new Vector3(0, 4.0f, 0), 2.4f, 2.4f, 0.4f, 8);
            for (int p = 0; p < 4; p++) {
                float a = p * Mathf.PI * 0.5f + 0.4f;
                // The four posts are 90° apart, offset by 0.4 rad. Each rises 8 units from -4.0,
                // which brings it to 4.0 and the underside of the top cap.
                gm.Prism(new Vector3(Mathf.Cos(a) * 2.1f, -4.0f, Mathf.Sin(a) * 2.1f), 0.14f, 0.14f, 8f, 6);
            }
            gm.Sub(1);
            // The lower bulb tapers from radius 1.8 at -4.0 to 0.12 at -0.1. The upper bulb starts
            // at -0.1 and widens back to 1.8 at 3.8, so the two meet at a narrow neck at -0.1.
            gm.Prism(new Vector3(0, -4.0f, 0), 1.8f, 0.12f, 3.9f, 10);
            gm.Prism(new Vector3(0, -0.1f, 0), 0.12f, 1.8f, 3.9f, 10);
            var glassMat = Art.GlowMat("white", new Color(0.7f, 0.95f, 1.0f, 0.35f));
            Art.MeshObject("hourglass", gm.Build("aeonHourglass"), new[] { dark, glassMat }, glass, Vector3.zero, false);
            var sandMat = Art.Mat("white", Art.Hex("ffe8b0"), new Color(1.2f, 0.95f, 0.4f));
            var cone = new MeshBuilder();
            // This single cone, radius 1 at the base and 0 at the tip with height 1, is shared by
            // both sand piles. Any difference between them must come from their own transforms.
            cone.Prism(Vector3.zero, 1f, 0f, 1f, 10);
            var coneMesh = cone.Build("aeonSandCone");
            var sT = Art.MeshObject("sandTop", coneMesh, sandMat, glass, Vector3.zero, false).transform;
            var sB = Art.MeshObject("sandBottom", coneMesh, sandMat, glass, Vector3.zero, false).transform;
            // central spindle
            var spin = HumanoidRig.Part(glass, new Vector3(0, -1.0f, 0), new Vector3(0.12f, 3.6f, 0.12f), sandMat).transform;
            World.AddCircle(c, 5.0f);
            Occlusion.Register(root.gameObject, 13, 4);
            // The top pile is called with 1f and true flags and the bottom with 0f and false
            // flags, so the two copies of the shared cone start from opposite settings.
            HourglassSand(sT, 1f, true, true);
            HourglassSand(sB, 0f, false, false);
            var l = new GameObject("hourLight").AddComponent<Light>(); l.transform.SetParent(root, false);
            l.transform.localPosition = Vector3.up * 6;
            l.type = LightType.Point; l.color = Art.Hex("ffe08a"); l.range = 30f; l.intensity = 2.6f; l.shadows = LightShadows.None;
            // The glass pivot is the moving part. Both sand piles and the spindle go into orbit,
            // in that order.
            spectacles.Add(new Spectacle { t = glass, kind = 14, basePos = glass.localPosition, light = l, center = c, orbit = new[] { sT, sB, spin } });
            mapMarks.Add(new Vector4(c.x, c.z, 3f, 7f));
            pois.Add(c);
        }

        static void BuildGrandCarousel(Vector3 c) {
            Landmark = c;
            var root = new GameObject("GrandCarousel").transform;
            root.SetParent(DynRoot, false); root.position = c;
            var gold = Art.Mat("metal", Art.Hex("e8c860"), new Color(0.4f, 0.30f, 0.06f));
            var wood = Art.Mat("wood", Art.Hex("c83a4a"));
            var wood2 = Art.Mat("wood", Art.Hex("f0e8e0"));
            var hid = Art.Mat("wood", Art.Hex("5a3a7a"));
            var mb = new MeshBuilder().Tex();
            mb.Sub(0);
            // The dais and pole are built on root rather than spin, so only the canopy and horses
            // belong to the rotating group.
            mb.Prism(Vector3.zero, 6, 6, 0.6f, 16);                     // wide dais (hidden machinery)
            mb.Sub(1);
            // The pole rises from the dais top at 0.6 by 6.4, ending at 7.0, which is the height
            // where the canopy panels are placed.
            mb.Prism(new Vector3(0, 0.6f, 0), 0.6f, 0.6f, 6.4f, 10);     // central pole up through canopy
            Art.MeshObject("base", mb.Build("carouselBase"), new[] { hid, gold }, root);
            var spin = new GameObject("spin").transform; spin.SetParent(root, false);
            // canopy of 16 alternating panels
            var cnp = new MeshBuilder().Tex(16);
            for (int p = 0; p < 16; p++) {
                // p % 2 alternates the panels between group 0 and group 1, so wood and wood2
                // stripe around the canopy.
                cnp.Sub(p % 2);
                float a = p / 16f * Mathf.PI * 2f;
                // Each panel is yawed by -a. The canopy builder's frame is reset after the loop,
                // so it does not carry into anything else.
                cnp.xf = Matrix4x4.TRS(new Vector3(0, 7f, 0), Quaternion.Euler(0, -a * Mathf.Rad2Deg, 0), Vector3.one);
                cnp.Prism(Vector3.zero, 6.6f, 0.05f, 2.6f, 3);
            }
            cnp.xf = Matrix4x4.identity;
            Art.MeshObject("canopy", cnp.Build("grandCanopy"), new[] { wood, wood2 }, spin);
            // 8 animals
            var horses = new Transform[8];
            // cols[k % 4] gives horse k and horse k + 4 the same colour. Four steps of 45° is
            // 180°, so matching horses face each other across the ring.
            var cols = new Color[] { Art.Hex("f0e8e0"), Art.Hex("ffd34a"), Art.Hex("8ff3ff"), Art.Hex("ff8ae0") };
            for (int k = 0; k < 8; k++) {
                float a = k / 8f * Mathf.PI * 2f;
                var hm = new MeshBuilder().Tex(16);
                hm.Sub(0);
                hm.Box(new Vector3(0, 0, 0), new Vector3(0.5f, 0.6f, 1.4f));
                hm.Box(new Vector3(0, 0.55f, 0.6f), new Vector3(0.35f, 0.7f, 0.4f));
                hm.Box(new Vector3(0, -0.6f, 0.45f), new Vector3(0.12f, 0.7f, 0.12f));
                hm.Box(new Vector3(0, -0.6f, -0.45f), new Vector3(0.12f, 0.7f, 0.12f));
                hm.Sub(1);
                // Each horse's pole runs from -3.4 to 5.6 in the horse's own space. With the horse
                // mounted at y 2.2, that reaches into the canopy band that starts at 7.
                hm.Prism(new Vector3(0, -3.4f, 0), 0.06f, 0.06f, 9f, 6);
                var hObj = Art.MeshObject("horse" + k, hm.Build("carouselHorse" + k),
                    new[] { Art.Mat("wood", cols[k % 4]), gold }, spin, new Vector3(Mathf.Cos(a) * 4.4f, 2.2f, Mathf.Sin(a) * 4.4f));
                // Yawing by -a, the same rule the canopy panels use, keeps each horse lined up
                // with its angle around the ring.
                hObj.transform.localRotation = Quaternion.Euler(0, -a * Mathf.Rad2Deg, 0);
                horses[k] = hObj.transform;
            }
            World.AddCircle(c, 6.2f);
            Occlusion.Register(root.gameObject, 9, 7);
            var l = new GameObject("carouselLight").AddComponent<Light>(); l.transform.SetParent(root, false);
            l.transform.localPosition = Vector3.up * 5;
            l.type = LightType.Point; l.color = Art.Hex("ffd34a"); l.range = 28f; l.intensity = 2.6f; l.shadows = LightShadows.None;
            // spin is the moving part. Because the canopy and all eight horses are its children,
            // the horses in orbit move with it.
            spectacles.Add(new Spectacle { t = spin, kind = 13, basePos = spin.localPosition, light = l, center = c, orbit = horses });
            mapMarks.Add(new Vector4(c.x, c.z, 3f, 7f));
            pois.Add(c);
        }

        static void BuildHeartwood(Vector3 c) {
            Landmark = c;
            var root = new GameObject("Heartwood").transform;
            root.SetParent(DynRoot, false); root.position = c;
            var bark = Art.Mat("bark", Art.Hex("4a3424"));
            var leaf = Art.Mat("leaves", Art.Hex("3aa84a"));
            // gnarled multi-trunk: center pillar + 7 lean trunks around it
            var mb = new MeshBuilder().Tex();
            mb.Sub(0);
            mb.Prism(Vector3.zero, 3.0f, 1.8f, 12f, 10);                 // center trunk
            for (int i = 0; i < 7; i++) { // leaning, gnarled trunks around it
                float a = i / 7f * Mathf.PI * 2f;
                // Each of the seven trunks is first yawed to its angle around the radius-3 ring,
                // then tipped 65° about Z, so all of them lean at the same pitch relative to their
                // own angle.
                mb.xf = Matrix4x4.TRS(new Vector3(Mathf.Cos(a) * 3f, 0.6f, Mathf.Sin(a) * 3f),
                    Quaternion.Euler(0, -a * Mathf.Rad2Deg, 65), Vector3.one);
                mb.Prism(Vector3.zero, 0.9f, 0.4f, 5.0f, 6);
            }
            for (int r = 0; r < 5; r++) { // branches spreading up and out
                float a = r / 5f * Mathf.PI * 2f + 0.4f;
                mb.xf = Matrix4x4.TRS(new Vector3(Mathf.Cos(a) * 1.2f, 10f, Mathf.Sin(a) * 1.2f),
                    Quaternion.Euler(Mathf.Sin(a) * 55f, 0, -Mathf.Cos(a) * 55f), Vector3.one);
                mb.Prism(Vector3.zero, 0.8f, 0.30f, 6.0f, 6);
            }
            mb.xf = Matrix4x4.identity;
            mb.Sub(1);
            // canopy clusters
            for (int i = 0; i < 8; i++) {
                float a = i / 8f * Mathf.PI * 2f;
                // Cluster 0 gets radius 0 and sits at the centre. Clusters 1 to 7 ring at radius
                // 5, so the angle-0 spot on that ring stays empty.
                float rr = i == 0 ? 0f : 5f;
                // (i % 2) · 1.2 raises the odd clusters to 16.2 while the even ones stay at 15,
                // giving the canopy an uneven top.
                mb.Blob(new Vector3(Mathf.Cos(a) * rr, 15f + (i % 2) * 1.2f, Mathf.Sin(a) * rr),
                    new Vector3(4.6f, 2.6f, 4.6f), 9900 + i, 0.14f);
            }
            Art.MeshObject("heartwood", mb.Build("heartwood"), new[] { bark, leaf }, root);
            // the heart: a bloom of six petals around a glowing core
            var heart = new GameObject("heart").transform; heart.SetParent(root, false);
            heart.localPosition = new Vector3(0, 3.2f, -3.4f);
            var hMat = Art.Mat("white", Art.Hex("ff6ad8"), new Color(1.6f, 0.30f, 1.3f));
            for (int i = 0; i < 6; i++) {
                var pm = new MeshBuilder();
                pm.Blob(new Vector3(0, 0, 0.9f), new Vector3(0.9f, 0.25f, 1.3f), 9950 + i, 0.08f, false);
                var pObj = Art.MeshObject("petal" + i, pm.Build("heartPetal" + i), hMat, heart, Vector3.zero, false);
                // Each petal blob is offset 0.9 along z, then pitched -35° and yawed i·60°, which
                // fans the six petals evenly around the core.
                pObj.transform.localRotation = Quaternion.Euler(-35, i * 60, 0);
            }
            HumanoidRig.Part(heart, Vector3.zero, Vector3.one * 0.9f, Art.Mat("white", Art.Hex("ffe04a"), new Color(2.6f, 2.0f, 0.4f)));
            World.AddCircle(c, 3.6f);
            Occlusion.Register(root.gameObject, 18, 7);
            var hl = new GameObject("heartLight").AddComponent<Light>(); hl.transform.SetParent(heart, false);
            hl.type = LightType.Point; hl.color = Art.Hex("ff6ad8"); hl.range = 26f; hl.intensity = 2.6f; hl.shadows = LightShadows.None;
            // No orbit is set here, so this spectacle carries only the heart transform and its
            // light.
            spectacles.Add(new Spectacle { t = heart, kind = 12, basePos = heart.localPosition, light = hl, center = c });
            mapMarks.Add(new Vector4(c.x, c.z, 3f, 7f));
            pois.Add(c);
        }

        static void BuildGreatOrrery(Vector3 c) {
            Landmark = c;
            var root = new GameObject("GreatOrrery").transform;
            root.SetParent(DynRoot, false); root.position = c;
            var stone = Art.Mat("rock", Art.Hex("d8d4ec"));
            var gold = Art.Mat("metal", Art.Hex("d8b860"), new Color(0.30f, 0.22f, 0.05f));
            var mb = new MeshBuilder().Tex();
            mb.Prism(Vector3.zero, 3.0f, 2.6f, 0.8f, 10);               // stepped mount
            mb.Prism(new Vector3(0, 0.8f, 0), 1.0f, 0.7f, 5f, 8);
            // The mount spans 0 to 0.8, the column 0.8 to 5.8, and the cap 5.8 to 6.2, so each
            // piece starts where the one below ends.
            mb.Prism(new Vector3(0, 5.8f, 0), 1.6f, 1.6f, 0.4f, 10);    // crown cap
            Art.MeshObject("pillar", mb.Build("orreryPillar"), stone, root);
            // central sun
            var sun = LightOrb(root, new Vector3(0, 8.6f, 0), Vector3.one * 2.0f, Art.Hex("ffc04a"), Art.Hex("ffe08a"), new Color(3.0f, 2.4f, 0.8f), 1149);
            // 3 tilted gold rings, a planet on each
            var rings = new Transform[3];
            var planMat = new[] { Art.Hex("ff9a5a"), Art.Hex("8ad8ff"), Art.Hex("b8a8ff") };
            for (int i = 0; i < 3; i++) {
                var ro = new GameObject("ring" + i).transform; ro.SetParent(root, false);
                ro.localPosition = new Vector3(0, 8.6f, 0);
                // The ring radii are 3.4, 5.2 and 7.0 for i = 0, 1, 2.
                float r = 3.4f + i * 1.8f;
                var rm = new MeshBuilder().Tex(16);
                for (int s = 0; s < 24; s++) {
                    float a = s / 24f * Mathf.PI * 2f;
                    rm.xf = Matrix4x4.TRS(new Vector3(Mathf.Cos(a) * r, 0, Mathf.Sin(a) * r), Quaternion.Euler(0, -a * Mathf.Rad2Deg, 0), Vector3.one);
                    // Segment length is r · 0.28, so with 24 segments per ring the gaps scale with
                    // the radius.
                    rm.Box(Vector3.zero, new Vector3(0.18f, 0.18f, r * 0.28f));
                }
                rm.xf = Matrix4x4.identity;
                var ringObj = Art.MeshObject("band", rm.Build("orreryRing" + i), gold, ro);
                // The tilt goes on the band child and not on ro. This leaves ro an untilted
                // holder, centred on the sun at 8.6, that carries its tilted band.
                ringObj.transform.localRotation = Quaternion.Euler(18f + i * 22f, i * 40, 0);
                var pm = new MeshBuilder();
                pm.Blob(Vector3.zero, Vector3.one * (0.7f + i * 0.2f), 9600 + i, 0.08f, false); // faceted, not round
                var planObj = Art.MeshObject("planet", pm.Build("orreryPlanetBig" + i),
                    Art.Mat("white", planMat[i], planMat[i] * 1.2f), ringObj.transform, new Vector3(r, 0, 0));
                rings[i] = ro;
            }
            World.AddCircle(c, 3.0f);
            Occlusion.Register(root.gameObject, 14, 8);
            var l = new GameObject("sunLight").AddComponent<Light>(); l.transform.SetParent(root, false);
            l.transform.localPosition = Vector3.up * 8.6f;
            l.type = LightType.Point; l.color = Art.Hex("ffe08a"); l.range = 34f; l.intensity = 2.8f; l.shadows = LightShadows.None;
            // The sun is the moving transform, and the three untilted ring holders go into orbit.
            spectacles.Add(new Spectacle { t = sun, kind = 11, basePos = sun.localPosition, light = l, center = c, orbit = rings });
            mapMarks.Add(new Vector4(c.x, c.z, 3f, 7f));
            pois.Add(c);
        }
    }
}
