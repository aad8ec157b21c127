/*
 * Builds and animates a two-part creature: a crawler on the ground and a diamond kite tied to it
 * by a sagging tether. Build takes parts from a loaded body when TryBody returns one and otherwise
 * builds the crawler itself. It then adds the kite, a tail ribbon with three bows, the tether
 * strips and a ground shadow, storing each generated mesh under a string key so later rigs reuse
 * it. Each frame Pose chooses a kite target from the death, sweep, goal or idle state, springs the
 * kite there within the line's reach and turns it toward the winch ring. It then drives the tail,
 * tether and shadow from that result and finishes by calling Crawl for the walker. The public
 * goal, hasGoal, reel, sweep and bristle fields are the inputs Pose reads.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    // A crystal crawler that flies a frost kite on a tethered line. While alive the kite
    // trails behind or hovers over its goal and the crawler walks below it with a spinning
    // winch drum; on death the line snaps and the kite tumbles away.
    public class AuroraKiteRig : AuroralRig
    {
        /// <summary>
        /// Target the kite hovers over; Pose reads it only while hasGoal is true.
        /// </summary>
        public Vector3 goal;
        public bool hasGoal;
        /// <summary>
        /// Winch input, smoothed by reelS; it blends the line's reach from 9 down to 3 units times
        /// scale, and the idle trail and sway shorten with it.
        /// </summary>
        public float reel;
        /// <summary>
        /// Sweep input, smoothed by sweepS; above .05 with a goal it pulls the kite from over the
        /// goal back toward the winch, stiffens the spring and spins the drum faster.
        /// </summary>
        public float sweep;
        /// <summary>
        /// Spine extension read by Pose; values below zero count as zero, and 1 stretches the
        /// spines to 1.4 times their length.
        /// </summary>
        public float bristle;
        /// <summary>
        /// Indexed in KiteLegs order; in the built crawler the even entries sit at negative x and
        /// the odd ones at positive x.
        /// </summary>
        readonly Piv[] legs = new Piv[4];
        /// <summary>
        /// Three bows that Pose places along the tail ribbon at points 3, 6 and 9.
        /// </summary>
        readonly Transform[] bows = new Transform[3];
        Piv body;
        Piv armL, armR, drum;
        Transform kite, spines, shadow, ringAt;
        AuroraStrips tail, tether;
        Spring3 kp;
        Spring kRoll, kPitch;
        Spring bY, bP, bR;
        Spring armS, reelS, sweepS;
        /// <summary>
        /// phase drives the crawler's gait, fly the idle kite's sway in radians (seeded randomly in
        /// Build, so rigs start at different points), and spin the drum angle in degrees.
        /// </summary>
        float phase, fly, spin;
        /// <summary>
        /// Countdown timers that space out the death effects.
        /// </summary>
        float snapFx, glowFx;
        /// <summary>
        /// Set on the first dead frame so deadFrom is captured only once.
        /// </summary>
        bool snapped;
        /// <summary>
        /// lastKite is the previous spring position used to derive velocity; deadFrom is where the
        /// kite was when the line snapped.
        /// </summary>
        Vector3 lastKite, deadFrom;

        /// <summary>
        /// Corners of the kite diamond in its local space (top, right, bottom, left) plus the
        /// centre C; the frame, spines, membrane, bridle, shadow and tail knot are all laid out
        /// from them.
        /// </summary>
        static readonly Vector3 T = new Vector3(0f, 1.0f, 0f);
        static readonly Vector3 R = new Vector3(1.05f, 0.2f, 0f);
        static readonly Vector3 B = new Vector3(0f, -1.25f, 0f);
        static readonly Vector3 L = new Vector3(-1.05f, 0.2f, 0f);
        static readonly Vector3 C = new Vector3(0f, 0.2f, 0f);
        /// <summary>
        /// Point in front of the kite where the four bridle lines meet and where the tether
        /// attaches.
        /// </summary>
        static readonly Vector3 Bridle = new Vector3(0f, 0.15f, 0.55f);
        /// <summary>
        /// Ring position in the mount's local space; the anchor mesh puts its torus here, and Pose
        /// hangs the tether from the same point.
        /// </summary>
        static readonly Vector3 Ring = new Vector3(0f, 0.93f, -0.26f);
        /// <summary>
        /// Body part names for the four legs, in the same order as the legs Crawler builds.
        /// </summary>
        static readonly string[] KiteLegs = { "legfl", "legfr", "leghl", "leghr" };

        // Where the kite's shadow lies. Falls back to the body ground when there is no shadow.
        public Vector3 GroundShadow => shadow ? shadow.position : Ground;

        /// <summary>
        /// Creates the rig under parent and fills its parts from a loaded body or from Crawler,
        /// then adds the kite extras. The kite, tail, bows, tether and shadow all sit under root,
        /// so Pose can place them in world space apart from the body's motion.
        /// </summary>
        public static AuroraKiteRig Build(Transform parent, float scale, bool elite, bool corrupt)
        {
            var go = new GameObject("AuroraKiteRig");
            go.transform.SetParent(parent, false);
            var r = go.AddComponent<AuroraKiteRig>();
            r.s = scale; r.corruptLook = corrupt;
            // Random start for the idle sway, just under one full turn in radians.
            r.fly = UnityEngine.Random.value * 6.28f;
            r.root = NewRoot(go, scale);
            r.lb = TryBody(r.root, EnemyKind.AuroraKite, elite, corrupt);
            var frost = AuroraKit.Surf("lode_frostiron", Color.white, corrupt);
            if (r.lb != null)
            {
                r.body = Rest(r.lb.Get("body"));
                for (int i = 0; i < 4; i++) r.legs[i] = Rest(r.lb.Get(KiteLegs[i]));
                r.armL = Rest(r.lb.Get("arml")); r.armR = Rest(r.lb.Get("armr"));
                r.kite = r.lb.Get("wingl");
                // The loaded kite part is moved under root so Pose can set its world position
                // without the body pivot dragging it.
                if (r.kite) r.kite.SetParent(r.root, false);
                // The body's own tail pieces are hidden; the ribbon built below takes their place.
                for (int i = 0; i < 2; i++) { var tl = r.lb.Get("tail" + i); if (tl) tl.gameObject.SetActive(false); }
                // The tether mounts on the body when there is one.
                r.ringAt = r.body.ok ? r.body.t : r.root;
            }
            else { r.Crawler(elite, corrupt); }
            // Build a kite when the body has none; give the body's kite a membrane when it lacks one.
            if (!r.kite) r.kite = r.KiteBody(frost, corrupt);
            else if (r.lb == null || !r.lb.Get("wingr_fx")) r.Membrane(r.kite);
            // Pose treats this as one strip whose points run from 0 to 11, reading tail.p for the
            // bows.
            r.tail = new AuroraStrips(r.root, "kiteTail", 1, 12, AuroraKit.Ribbon(Color.white));
            r.tail.Style(0, corrupt ? LodeKit.CorruptViolet : AuroraKit.Lavender, 0.17f * scale, 0.08f * scale);
            MeshBuilder mb;
            // Each generated mesh is looked up by key first and only built and stored on a miss,
            // so every rig of this kind shares it.
            if (!AuroraKit.TryMesh("kite_bow", out var bowM))
            {
                mb = new MeshBuilder().Tex(32);
                // Two spikes pointing left and right, tilted slightly up, form each bow.
                AuroraKit.Spike(mb, Vector3.zero, new Vector3(1, 0.15f, 0), 0.14f, 0.05f, 4, 0);
                AuroraKit.Spike(mb, Vector3.zero, new Vector3(-1, 0.15f, 0), 0.14f, 0.05f, 4, 0);
                bowM = AuroraKit.Keep("kite_bow", mb);
            }
            for (int i = 0; i < 3; i++) r.bows[i] = AuroraKit.Part(r.root, "bow", bowM, frost, 0f, false);
            r.tether = new AuroraStrips(r.root, "kiteTether", 1, 12, AuroraKit.Line(Color.white));
            r.tether.Style(0, corrupt ? LodeKit.CorruptViolet : AuroraKit.Lavender, 0.06f * scale, 0.05f * scale);
            if (!AuroraKit.TryMesh("kite_shadow", out var shM))
            {
                mb = new MeshBuilder();
                // The same diamond as T, R, B and L laid flat, with height moved into z, so the
                // shadow matches the kite's outline seen from above.
                var sp = new Vector3[] { new Vector3(0, 0, 1), new Vector3(1.05f, 0, 0.2f), new Vector3(0, 0, -1.25f), new Vector3(-1.05f, 0, 0.2f) };
                var c = new Vector3(0, 0, 0.05f);
                // Each quad repeats the centre as its first and last corner, so the four quads act
                // as a fan of triangles from the centre to each rim edge, with v running from .5
                // at the middle to .12 at the rim.
                for (int i = 0; i < 4; i++)
                    mb.QuadUV(c, sp[i], sp[(i + 1) % 4], c,
                        new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.12f), new Vector2(0.5f, 0.12f), new Vector2(0.5f, 0.5f));
                shM = AuroraKit.Keep("kite_shadow", mb);
            }
            r.shadow = AuroraKit.Light(r.root, "kiteShadow", shM, AuroraKit.Shadow());
            r.Looks(new Vector3(0f, 1.55f, 0.1f), 0.95f, corrupt);
            return r;
        }

        // ---- Down: the crawler -----------------------------------------------------------
        void Crawler(bool elite, bool corrupt)
        {
            // Builds the crawler when no loaded body exists; every part hangs from a body pivot
            // .42 above root, and ringAt points to that pivot so the tether starts at the pack's
            // ring.
            var slate = AuroraKit.Surf("lode_slate", AuroraKit.Hx("b8c0d4", 1f), corrupt);
            var dark = AuroraKit.Surf("lode_slate", AuroraKit.Hx("8890a8", 1f), corrupt);
            var frost = AuroraKit.Surf("lode_frostiron", Color.white, corrupt);
            var iron = AuroraKit.Veined("lode_iron", AuroraKit.Hx("e0e6f2", 1f), AuroraKit.Ice, .7f, corrupt);
            var body = CreatureRig.Pivot(root, new Vector3(0, .42f, 0), "body");
            this.body = Rest(body);
            ringAt = body;
            Mesh shared;
            // Scales z by .86 to squash the belly and shell front to back; it is set on each
            // builder before its prism is added.
            var teapot = Matrix4x4.Scale(new Vector3(1f, 1f, .86f));
            if (!AuroraKit.TryMesh("kite_belly", out shared)) { var mb = new MeshBuilder().Tex(32); mb.xf = teapot; mb.Prism(new Vector3(0, -.22f, 0), .38f, .5f, .17f, 6, 0, true); shared = AuroraKit.Keep("kite_belly", mb); }
            AuroraKit.Part(body, "belly", shared, dark, .04f);
            if (!AuroraKit.TryMesh("kite_shell", out shared))
            {
                var mb = new MeshBuilder().Tex(32);
                mb.xf = teapot;
                mb.Prism(new Vector3(0, -.05f, 0), .55f, .34f, .23f, 6);
                mb.Box(new Vector3(0, .19f, -.02f), new Vector3(.16f, .07f, .62f));
                var dirs = new float[] { 35f, 145f, 215f, 325f };
                // Four spikes at 35, 145, 215 and 325 degrees stick out diagonally from the shell
                // rim, each tilted upward by the .35 added to its direction's y.
                for (int i = 0; i < 4; i++) { float a = dirs[i] * Mathf.Deg2Rad; var d = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)); AuroraKit.Spike(mb, new Vector3(0, -.04f, 0) + d * .50f, d + new Vector3(0, .35f, 0), .20f, .065f, 4, a); }
                shared = AuroraKit.Keep("kite_shell", mb);
            }
            AuroraKit.Part(body, "body", shared, frost, .0675f);
            if (!AuroraKit.TryMesh("kite_core", out shared)) { var mb = new MeshBuilder(); AuroraKit.Crystal(mb, new Vector3(0, .2f, .2f), new Vector3(0, 1, .35f), .12f, .08f, .02f, 6, .03f); shared = AuroraKit.Keep("kite_core", mb); }
            Core(AuroraKit.Light(body, "core", shared, AuroraKit.Light(AuroraKit.Core, 1f, corrupt)));
            if (!AuroraKit.TryMesh("kite_anchor", out shared))
            {
                var mb = new MeshBuilder().Tex(32);
                AuroraKit.Bar(mb, new Vector3(0, .08f, -.1f), new Vector3(0, .8f, -.24f), .11f, .11f);
                AuroraKit.Bar(mb, new Vector3(-.32f, .62f, -.2f), new Vector3(.32f, .62f, -.2f), .075f, .085f);
                // The ring torus sits at Ring, the same local point Pose uses as the tether mount.
                AuroraKit.Torus(mb, Ring, .13f, .035f, 6, 3, Vector3.right);
                shared = AuroraKit.Keep("kite_anchor", mb);
            }
            AuroraKit.Part(body, "pack", shared, iron, .04f);
            if (!AuroraKit.TryMesh("kite_stock", out shared))
            {
                var mb = new MeshBuilder();
                for (int side = -1; side <= 1; side += 2) AuroraKit.Crystal(mb, new Vector3(side * .36f, .62f, -.2f), new Vector3(side, 0, 0), .06f, .08f, .02f, 4);
                shared = AuroraKit.Keep("kite_stock", mb);
            }
            AuroraKit.Light(body, "stockTips", shared, AuroraKit.Light(AuroraKit.Lavender, .85f, corrupt));
            var drum = CreatureRig.Pivot(body, new Vector3(0, .14f, -.42f), "drum");
            // Crawl spins this pivot about its local y, so this rotation sets which way the drum
            // axle points.
            drum.localRotation = AuroraKit.Basis(Vector3.right);
            if (!AuroraKit.TryMesh("kite_drum", out shared)) { var mb = new MeshBuilder().Tex(32); mb.Prism(new Vector3(0, -.17f, 0), .15f, .15f, .04f, 8, 0, true); mb.Prism(new Vector3(0, .13f, 0), .15f, .15f, .04f, 8, 0, true); shared = AuroraKit.Keep("kite_drum", mb); }
            AuroraKit.Part(drum, "drum", shared, iron, .04f);
            if (!AuroraKit.TryMesh("kite_thread", out shared)) { var mb = new MeshBuilder(); mb.Prism(new Vector3(0, -.13f, 0), .1f, .1f, .26f, 8); shared = AuroraKit.Keep("kite_thread", mb); }
            AuroraKit.Light(drum, "thread", shared, AuroraKit.Light(AuroraKit.Lavender, .85f, corrupt));
            this.drum = Rest(drum);
            if (!AuroraKit.TryMesh("kite_stalks", out shared))
            {
                var mb = new MeshBuilder().Tex(32);
                for (int side = -1; side <= 1; side += 2) mb.Tube(new[] { new Vector3(side * .12f, .06f, .34f), new Vector3(side * .15f, .22f, .4f), new Vector3(side * .17f, .31f, .42f) }, new[] { .04f, .034f, .03f }, 4, 0f, true, true);
                shared = AuroraKit.Keep("kite_stalks", mb);
            }
            AuroraKit.Part(body, "head", shared, slate, .04f);
            if (!AuroraKit.TryMesh("kite_eyes", out shared)) { var mb = new MeshBuilder(); for (int side = -1; side <= 1; side += 2) AuroraKit.Crystal(mb, new Vector3(side * .17f, .35f, .43f), new Vector3(0, 1, .3f), .055f, .05f, .03f, 4); shared = AuroraKit.Keep("kite_eyes", mb); }
            AuroraKit.Light(body, "eyes", shared, AuroraKit.Light(AuroraKit.Ice, 1.05f, false));
            for (int side = -1; side <= 1; side += 2)
            {
                // Arms sit at x = ±.32 and are yawed outward by 16 degrees per side.
                var piv = CreatureRig.Pivot(body, new Vector3(side * .32f, -.06f, .3f), side < 0 ? "arml" : "armr"); piv.localRotation = Quaternion.Euler(0, side * 16f, 0);
                // The claw geometry is mirrored by side, so each side needs its own mesh key.
                var key = "kite_claw" + (side < 0 ? "L" : "R");
                // Submesh 0 is the arm tube and submesh 1 the pincer slab, matching the two
                // materials passed to Part below.
                if (!AuroraKit.TryMesh(key, out shared)) { var mb = new MeshBuilder().Tex(32); mb.Sub(0); mb.Tube(new[] { Vector3.zero, new Vector3(side * .07f, .07f, .16f), new Vector3(side * .03f, .02f, .32f) }, new[] { .07f, .06f, .05f }, 4, 0f, true, true); mb.Sub(1); var tip = new Vector3(side * .02f, -.34f, .44f); mb.Slab(new[] { tip, new Vector3(side * .02f + .17f, -.06f, .38f), new Vector3(side * .02f + .08f, -.10f, .36f), new Vector3(side * .03f, .04f, .32f), new Vector3(side * .02f - .08f, -.10f, .36f), new Vector3(side * .02f - .17f, -.06f, .38f) }, new Vector3(0, .2f, 1), .06f); shared = AuroraKit.Keep(key, mb); }
                AuroraKit.Part(piv, "claw", shared, new[] { slate, frost }, .04f);
                if (side < 0) armL = Rest(piv); else armR = Rest(piv);
            }
            var legPos = new[] { new Vector3(-.38f, -.08f, .08f), new Vector3(.38f, -.08f, .08f), new Vector3(-.35f, -.08f, -.22f), new Vector3(.35f, -.08f, -.22f) };
            var legNames = new[] { "legfl", "legfr", "leghl", "leghr" };
            for (int i = 0; i < 4; i++)
            {
                // Side and fore come from the signs of the leg position, so each leg's mesh bends
                // outward and toward its own end of the body.
                float side = legPos[i].x < 0 ? -1f : 1f, fore = legPos[i].z > 0 ? 1f : -1f;
                var piv = CreatureRig.Pivot(body, legPos[i], legNames[i]);
                // Keyed per index because each leg's shape depends on both its side and its end.
                var key = "kite_leg" + i;
                if (!AuroraKit.TryMesh(key, out shared)) { var mb = new MeshBuilder().Tex(32); var knee = new Vector3(side * .3f, .22f, .05f * fore); var tip = new Vector3(side * .58f, -.26f, .16f * fore); mb.Tube(new[] { Vector3.zero, knee, tip }, new[] { .055f, .045f, .025f }, 4, 0, false, false, true, tip + (tip - knee).normalized * .10f); shared = AuroraKit.Keep(key, mb); }
                AuroraKit.Part(piv, "leg", shared, slate, .04f);
                legs[i] = Rest(piv);
            }
            if (elite) AuroraKit.Part(body, "plate9", AuroraKit.EliteCrown(.7f), AuroraKit.Surf("lode_gold", Color.white, false), .04f).localPosition = new Vector3(0f, .30f, .10f);
        }

        // ---- Aloft: the kite -------------------------------------------------------------
        Transform KiteBody(Material frost, bool corrupt)
        {
            // Builds the kite when the body has none, under root and with the same name as the
            // loaded kite part; the spines get their own child so Pose can stretch them alone.
            var kt = new GameObject("wingl").transform; kt.SetParent(root, false);
            Mesh shared;
            if (!AuroraKit.TryMesh("kite_frame", out shared))
            {
                var mb = new MeshBuilder().Tex(32);
                // The cross bar bends back to this point behind C, so its two halves sweep
                // backward from the tips.
                var mid = new Vector3(0, .2f, -.14f);
                // Spar, cross bar and diamond rim.
                AuroraKit.Bar(mb, T + new Vector3(0, .1f, 0), B - new Vector3(0, .1f, 0), 0.065f, 0.065f);
                AuroraKit.Bar(mb, L - new Vector3(.08f, 0, 0), mid, 0.06f, 0.06f);
                AuroraKit.Bar(mb, mid, R + new Vector3(.08f, 0, 0), 0.06f, 0.06f);
                AuroraKit.Bar(mb, T, R, 0.042f, 0.042f);
                AuroraKit.Bar(mb, R, B, 0.042f, 0.042f);
                AuroraKit.Bar(mb, B, L, 0.042f, 0.042f);
                AuroraKit.Bar(mb, L, T, 0.042f, 0.042f);
                // A square plate turned 45 degrees forms a small diamond over the centre.
                mb.Box(C + new Vector3(0, 0, .03f), new Vector3(.28f, .28f, .07f), Quaternion.Euler(0, 0, 45));
                AuroraKit.Spike(mb, T, (T - C).normalized, .18f, .05f, 4, 0);
                AuroraKit.Spike(mb, R, (R - C).normalized, .18f, .05f, 4, 0);
                AuroraKit.Spike(mb, L, (L - C).normalized, .18f, .05f, 4, 0);
                shared = AuroraKit.Keep("kite_frame", mb);
            }
            AuroraKit.Part(kt, "frame", shared, frost, .04f);
            spines = new GameObject("spines").transform; spines.SetParent(kt, false);
            // Four spikes on each lower edge (R to B and B to L) at fifths along it, alternating
            // .30 and .22 long and pointing down and back; a longer .44 spike hangs from the
            // bottom tip.
            if (!AuroraKit.TryMesh("kite_spines", out shared)) { var mb = new MeshBuilder().Tex(32); for (int side = 0; side < 2; side++) { var p1 = side == 0 ? R : B; var p2 = side == 0 ? B : L; for (int i = 1; i <= 4; i++) AuroraKit.Spike(mb, Vector3.Lerp(p1, p2, i / 5f), new Vector3(0, -1, -.35f), .22f + .08f * (i % 2), .05f, 4, i); } AuroraKit.Spike(mb, B, new Vector3(0, -1, -.20f), .44f, .065f, 4); shared = AuroraKit.Keep("kite_spines", mb); }
            AuroraKit.Part(spines, "spines", shared, frost, .04f);
            if (!AuroraKit.TryMesh("kite_heart", out shared))
            {
                var mb = new MeshBuilder();
                AuroraKit.Crystal(mb, C + new Vector3(0, 0, .10f), Vector3.forward, .11f, .13f, .02f, 4, 0, 0, Mathf.PI / 4f);
                shared = AuroraKit.Keep("kite_heart", mb);
            }
            Core(AuroraKit.Light(kt, "core", shared, AuroraKit.Light(AuroraKit.Core, .95f, corrupt)));
            if (!AuroraKit.TryMesh("kite_bridle", out shared))
            {
                var mb = new MeshBuilder();
                var apexes = new[] { T, B, L, R };
                // Thin lines from the bridle point to each of the four corners.
                for (int i = 0; i < 4; i++) AuroraKit.Bar(mb, Bridle, apexes[i], .018f, .018f);
                shared = AuroraKit.Keep("kite_bridle", mb);
            }
            AuroraKit.Light(kt, "bridle", shared, AuroraKit.Light(AuroraKit.Lavender, .8f, corrupt));
            Membrane(kt);
            return kt;
        }

        /// <summary>
        /// Adds the sail as four triangles from C to each rim edge, each coloured by the height of
        /// its edge. h maps y from -1.25..1 onto 0..1, so T gives 1, R and L .644, and B 0. On the
        /// upper edges h1+h2 is 1.644: the inner blend is .644 toward the top colour, and the outer
        /// blend clamps to 1, giving the inner colour alone. On the lower edges the sum is .644:
        /// the inner blend clamps to the bottom colour, and the outer blend of .45 mixes in the rim
        /// colour.
        /// </summary>
        void Membrane(Transform kt)
        {
            if (!AuroraKit.TryMesh("kite_membrane", out var shared))
            {
                var mb = new MeshBuilder();
                var verts = new[] { T, R, B, L };
                var uvs = new[] { new Vector2(.5f, .95f), new Vector2(.95f, .5f), new Vector2(.5f, .05f), new Vector2(.05f, .5f) };
                var top = AuroraKit.Lavender;
                var bottom = Art.Hex("c8a8ff");
                var rim = AuroraKit.Ice;
                for (int i = 0; i < 4; i++)
                {
                    int n = (i + 1) % 4;
                    float h1 = (verts[i].y + 1.25f) / 2.25f;
                    float h2 = (verts[n].y + 1.25f) / 2.25f;
                    mb.color = Color.Lerp(rim, Color.Lerp(bottom, top, Mathf.Clamp01(h1 + h2 - 1f)), Mathf.Clamp01((h1 + h2) * 0.5f * 1.4f));
                    mb.QuadUV(C, verts[i], verts[n], C, new Vector2(.5f, .5f), uvs[i], uvs[n], new Vector2(.5f, .5f));
                }
                shared = AuroraKit.Keep("kite_membrane", mb);
            }
            AuroraKit.Light(kt, "wingr", shared, AuroraKit.Membrane());
        }

        /// <summary>
        /// Runs every frame after Track. The tail, bows, tether and shadow read pos, toMount, mount
        /// and reach computed earlier in this method, so the kite must be placed before them, and
        /// Crawl runs last with the smoothed reel and sweep.
        /// </summary>
        protected override void Pose(float dt)
        {
            Track(dt);
            float sd = sdt; SpinCrown(dt);
            var up = Vector3.up; var fwd = root.forward; fwd.y = 0f;
            // Flattened facing; if root points almost straight up or down, it falls back to world
            // forward so the cross product below stays valid.
            if (fwd.sqrMagnitude < 1e-4f) fwd = Vector3.forward; fwd.Normalize();
            var right = Vector3.Cross(up, fwd);
            // Without a mount transform, the line starts 1.3 scaled units above root.
            var mount = ringAt ? ringAt.TransformPoint(Ring) : root.position + up * 1.3f * s;
            float tr = reelS.Step(reel, 1.5f, .8f, sd), sw = sweepS.Step(sweep, 4f, .9f, sd);
            float prep = Preparation, strike = StrikeWeight;
            // Line length runs from 9 units at no reel to 3 at full reel, times scale; for
            // example, a smoothed reel of .5 gives 6.
            float reach = Mathf.Lerp(9f, 3f, tr) * s;
            Vector3 want;
            if (deadPose)
            {
                // Captures the kite's position on the first dead frame only.
                if (!snapped) { snapped = true; deadFrom = kite.position; }
                // Over 1.6 seconds the freed kite climbs from .8 to 3.4 units above that point and
                // drifts 2.4 units back, while a sine sways it from side to side.
                float u = Mathf.Clamp01(deathT / 1.6f);
                want = deadFrom + up * (.8f + 2.6f * u) * s - fwd * 2.4f * u * s + right * Mathf.Sin(deathT * 3.1f) * .9f * s;
            }
            else if (sw > .05f && hasGoal) want = Vector3.Lerp(goal + up * 2.4f * s, mount + up * 1.1f * s, sw);
            else if (hasGoal) want = goal + up * (3.2f - .5f * prep) * s;
            else
            {
                // Idle: fly advances .33 cycles per second. The trail grows with speed (speedNow 4
                // adds 1.4 to the base 3, capped at 2.5 extra), and full reel pulls it in to 1
                // unit, all times scale.
                fly += dt * 6.2832f * .33f;
                float trail = Mathf.Lerp((3f + Mathf.Min(speedNow * .35f, 2.5f)) * s, 1f * s, tr);
                float rise = Mathf.Lerp(3.2f, 2.2f, tr) * s + Mathf.Sin(fly * 2f) * .45f * s;
                // The side-to-side arc shrinks to 30 percent of its width at full reel.
                float arc = Mathf.Sin(fly) * 1.5f * s * (1f - .7f * tr);
                want = mount - fwd * trail + right * arc + up * rise;
            }
            if (!deadPose)
            {
                // Living targets are pulled back onto a sphere of radius reach around the mount,
                // then kept at least .9 scaled units above root; for example, a target 12 away
                // with reach 9 moves to 9 along the same direction.
                var off = want - mount; float d = off.magnitude;
                if (d > reach) want = mount + off * (reach / d);
                if (want.y < root.position.y + .9f * s) want.y = root.position.y + .9f * s;
            }
            // The spring is stiffest while sweeping, firmer over a goal, and loosest when dead, so
            // the free drift lags most.
            float stiff = deadPose ? .8f : sw > .05f ? 3.2f : hasGoal ? 1.6f : 1.2f;
            var pos = kp.Step(want, stiff, .55f, sd);
            // Velocity comes from the spring output, not kite.position, so the wind-up shake added
            // later never enters it; speeds above 30 (900 squared) are zeroed so a big jump cannot
            // spike the roll.
            var vel = (pos - lastKite) / Mathf.Max(dt, .001f); lastKite = pos;
            if (vel.sqrMagnitude > 900f) vel = Vector3.zero;
            kite.position = pos;
            // Face the winch, pitch with the wind-up and the sweep, roll with the drift.
            var toMount = mount - pos; toMount.y = 0f;
            // When the kite is within .1 of the mount horizontally, it faces along the body
            // instead.
            if (toMount.sqrMagnitude < .01f) toMount = fwd;
            toMount.Normalize();
            var sideways = Vector3.Cross(up, toMount);
            // Pitch lifts with wind-up or strike only when there is a goal: -35 at rest, -6 at
            // full; for example, prep .5 gives -20.5, and a full sweep subtracts another 25.
            float targetPitch = Mathf.Lerp(-35f, -6f, Mathf.Max(prep * (hasGoal ? 1f : 0f), strike * (hasGoal ? 1f : 0f))) - 25f * sw;
            float pitch = kPitch.Step(targetPitch, 2f, .5f, sd);
            // Roll leans against sideways drift at 5 degrees per unit of speed, clamped to ±32.
            float roll = kRoll.Step(Mathf.Clamp(-Vector3.Dot(vel, sideways) * 5f, -32f, 32f), 1.6f, .45f, sd);
            // Dead kites tumble, adding 260 degrees of pitch and 170 of roll per second of deathT
            // on top of the springs.
            if (deadPose) { pitch += deathT * 260f; roll += deathT * 170f; }
            kite.rotation = Quaternion.LookRotation(toMount, up) * Quaternion.Euler(pitch, 0f, roll);
            // A small shake during wind-up over a goal, scaled by prep; it is added after the
            // spring, so it never builds up from frame to frame.
            if (prep > .2f && hasGoal) kite.position += new Vector3(Mathf.Sin(t * 47f), 0, Mathf.Cos(t * 41f)) * .03f * s * prep;
            float targetLen = 1f + .4f * Mathf.Max(bristle, 0f);
            if (spines) spines.localScale = new Vector3(1f, targetLen, 1f);
            // From deathT 1 to 1.6 the kite shrinks to a floor of .01, and lavender glows spawn
            // every .12 seconds until 1.6.
            if (deadPose) { float w = Mathf.Clamp01((deathT - 1f) / .6f); kite.localScale = Vector3.one * Mathf.Max(.01f, 1f - w); if ((glowFx -= dt) <= 0f && deathT < 1.6f) { glowFx = .12f; Fx.Glow(kite.position, AuroraKit.Lavender, 2, .6f * s, .6f, .09f, .6f); } }
            // The tail ribbon from the kite's bottom tip, with three bows along it.
            var knot = kite.TransformPoint(B);
            // The tail hangs mostly along the kite's down axis, partly away from the mount and
            // partly straight down.
            var ornAngle = (-kite.up * .7f - toMount * .45f + Vector3.down * .25f).normalized;
            tail.Step(0, knot, ornAngle, .27f * s, sideways, .55f, t * 5f, 260f, dt);
            // While dead, the tail fades from full at deathT .6 to nothing at 1.6.
            tail.alpha = deadPose ? Mathf.Clamp01(1f - (deathT - .6f)) : 1f;
            tail.Upload();
            for (int i = 0; i < 3; i++)
            {
                var bw = bows[i]; if (!bw) continue;
                // Bows sit at tail points 3, 6 and 9 and face the next point; the tiny up offset
                // keeps LookRotation from getting a zero vector when two points coincide.
                int k = 3 + i * 3; Vector3 pLo = tail.p[k], pHi = tail.p[Mathf.Min(11, k + 1)];
                bw.position = pLo; bw.rotation = Quaternion.LookRotation(pHi - pLo + Vector3.up * .0001f, up);
                // Dead bows shrink to .01 by deathT 1.
                bw.localScale = Vector3.one * (deadPose ? Mathf.Max(.01f, 1f - deathT) : 1f);
            }
            // Tether to the winch, sagging when the line is slack.
            var hold = kite.TransformPoint(Bridle);
            // Slack is how far the kite sits inside its reach; dip adds .12 per unit of slack to a
            // base of .15 scaled units. For example, with scale 1, reach 9 and span 5, slack is 4
            // and dip is .63.
            var line = hold - mount; float span = line.magnitude;
            float slack = Mathf.Max(0f, reach - span);
            float dip = .15f * s + slack * .12f;
            for (int i = 0; i < 12; i++)
            {
                float f = i / 11f;
                // 4f(1-f) is 0 at both ends and 1 midway, so the ends stay exactly on mount and
                // hold while the middle sags by nearly the full dip (i=5 gives .99).
                var l = Vector3.Lerp(mount, hold, f); l.y -= dip * 4f * f * (1f - f);
                tether.Set(0, i, l);
            }
            // snapFx starts at zero, so the first dead frame flashes at the line's midpoint;
            // resetting it to 1 second outlasts the .2 window, so the snap fires at most once
            // while deathT is under .2.
            if (deadPose) { if ((snapFx -= dt) <= 0f && deathT < .2f) { snapFx = 1f; var cp = Vector3.Lerp(mount, hold, .5f); ImpactFlash.Spawn(cp, AuroraKit.Lavender, .6f, .1f, false); Fx.Glow(cp, AuroraKit.Lavender, 6, .4f, .8f, .08f, .5f); } }
            // The tether is hidden as soon as the line snaps.
            tether.alpha = deadPose ? 0f : 1f;
            tether.Upload();
            // The shadow lies under the spring position just above the ground, yawed toward the
            // mount, and disappears after deathT 1.2.
            if (shadow) { var g = Ground; shadow.position = new Vector3(pos.x, g.y + .035f, pos.z); shadow.rotation = Quaternion.Euler(0, Quaternion.LookRotation(toMount).eulerAngles.y, 0); shadow.gameObject.SetActive(!deadPose || deathT < 1.2f); }
            Crawl(dt, sd, prep, strike, tr, sw);
        }

        // The crawler's gait below the kite, and its slump on death.
        void Crawl(float dt, float sd, float prep, float strike, float rl, float sw)
        {
            // Without a body pivot nothing is animated, including the legs, arms and drum.
            if (!body.ok) return;
            // The recovery weight eases from 1 to 0 across the Recover phase and is zero in every
            // other phase.
            float recover = AttackPhase == CreatureAttackPhase.Recover ? 1f - Mathf.SmoothStep(0f, 1f, AttackProgress) : 0f;
            if (deadPose)
            {
                // Over half a second the body sinks .2 and rolls 24 degrees, and the legs splay 50
                // degrees, with even and odd indices turning opposite ways.
                float u = Mathf.SmoothStep(0f, 1f, deathT / .5f);
                body.t.localPosition = body.p + new Vector3(0f, -.2f * u, 0f);
                Rot(ref body, new Vector3(0f, 0f, 24f * u));
                for (int i = 0; i < 4; i++) Rot(ref legs[i], new Vector3(0f, 0f, (i % 2 == 0 ? -1f : 1f) * -50f * u));
                return;
            }
            // Gait is 0 standing still and 1 at 6.5 scaled units per second; phase keeps ticking
            // at .5 per second even at rest.
            float gait = Mathf.Clamp01(speedNow / (6.5f * s));
            phase += dt * (speedNow / (.45f * s) + .5f);
            // A fresh flinch kicks the body's pitch spring backward.
            if (flinch > .95f) bP.Kick(-60f);
            // Two bobs per cycle of phase, crouching by .12 for prep and .11 for strike, with a
            // slight rise during recovery.
            float bob = Mathf.Abs(Mathf.Sin(phase * 2f)) * .025f * gait - .12f * prep - .11f * strike + .02f * recover;
            body.t.localPosition = body.p + new Vector3(0f, bY.Step(bob, 4f, .6f, sd), 0f);
            Rot(ref body, new Vector3(bP.Step(16f * prep + 10f * strike - 6f * recover, 3f, .5f, sd), 0f, bR.Step(Mathf.Sin(phase) * 4f * gait, 3f, .5f, sd)));
            // The claws rise with the wind-up and the strike and settle through recovery.
            float arm = armS.Step(Mathf.Lerp(8f - 20f * gait, 64f, prep) + 6f * strike + 12f * recover, 3f, .5f, sd);
            Rot(ref armL, new Vector3(arm, 0, 0)); Rot(ref armR, new Vector3(arm, 0, 0));
            for (int i = 0; i < 4; i++)
            {
                // Legs 0 and 3 share a phase while 1 and 2 run half a cycle later, so diagonally
                // opposite legs swing together; prep tilts the first two legs by +12 and the last
                // two by -10.
                float fore = i % 2 == 0 ? -1f : 1f, pg = i is 0 or 3 ? 0f : Mathf.PI;
                float amp = Mathf.Sin(phase + pg) * 20f * gait + (i < 2 ? 12f : -10f) * prep;
                Rot(ref legs[i], new Vector3(0f, Mathf.Cos(phase + pg) * 14f * gait, fore * amp));
            }
            // The winch drum spins with the reel and the sweep.
            spin += dt * (rl * 540f + sw * 900f + 20f);
            Rot(ref drum, new Vector3(0f, spin, 0f));
        }
    }
}
