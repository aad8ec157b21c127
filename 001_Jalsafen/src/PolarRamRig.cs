/*
 * Builds and animates a four-legged ram creature with a bell slung under its chest. Build makes a
 * root and takes a prebuilt body from TryBody when one exists; otherwise Concept builds every part
 * from cached procedural meshes. Either way, each pivot is captured with Rest, and Pose then
 * drives it every frame through spring-smoothed Rot offsets. Pose blends walk, dash, graze,
 * scrape, strike and recover weights into body, head, leg and bell angles. Once deadPose is set it
 * hands over to Dead. Dead topples the body and breaks the two horns off, using one-way flags so
 * the split, the reparenting and the impact effects each happen once.
 */
using UnityEngine;

namespace Jalsafen
{
    // POLAR RAM — a curled-horn constraint colossus bearing a great processional bell.
    public class PolarRamRig : AuroralRig
    {
        /// <summary>
        /// Read by Pose every frame and passed to SetBell; it also lowers the head's idle pitch
        /// target from 10 to 4 degrees.
        /// </summary>
        public bool bell;
        /// <summary>
        /// Scrape and stampede weights only act through the preparation value: shW takes the larger
        /// of the two and multiplies it by Preparation.
        /// </summary>
        public float scrape;
        public float stampede;
        /// <summary>
        /// Grazing is applied only while the ram is slow and not preparing, because grzW is scaled
        /// by (1 - draw) and (1 - pr).
        /// </summary>
        public float graze;

        /// <summary>
        /// Rest pose records: Pose and Dead add offsets to the stored p and steer t through Rot,
        /// and ok gates the pivots that are optional.
        /// </summary>
        Piv body, head, jaw, bellP;
        /// <summary>
        /// In the prebuilt path hornL starts as the jaw transform and is replaced by the split
        /// pieces at death; in the concept path both horns are real child objects of the jaw.
        /// </summary>
        Transform hornL, hornR, crest, bellObj;
        /// <summary>
        /// Local positions and rotations taken once, right after the horns are reparented to root;
        /// the whole death break lerps away from these values.
        /// </summary>
        Vector3 hornLW, hornRW;
        Quaternion hornLR, hornRR;
        /// <summary>
        /// One spring per smoothed channel, so each angle keeps its own lag between frames.
        /// </summary>
        Spring sY, sP, sR, hP, hY, recoil, bellSw, bellRl;
        /// <summary>
        /// Indexed by leg in LegName order: 0 front left, 1 front right, 2 hind left, 3 hind right.
        /// </summary>
        readonly Piv[] hip = new Piv[4], knee = new Piv[4];
        /// <summary>
        /// Gait angle in radians, advanced in proportion to speed; one full stride takes 2π.
        /// </summary>
        float phase;
        /// <summary>
        /// Countdown in seconds between scrape dust puffs.
        /// </summary>
        float scrapeFx;
        /// <summary>
        /// One-way latches for the death sequence; nothing in this class resets them.
        /// </summary>
        bool detached, clicked, splitFailed;
        /// <summary>
        /// Starts true so that the SetBell(false) call in Build really runs, hiding the bell and
        /// crest and setting the horn scale to 1.
        /// </summary>
        bool bellShown = true;
        /// <summary>
        /// Only ever set to -1 or 1, so it mirrors the death roll and the recover head yaw without
        /// changing their size.
        /// </summary>
        float side = 1f;                 // which side the torso levers off to

        // hip pivots of the four legs, front left/right then hind left/right
        static readonly Vector3[] LegAt =
        {
            new Vector3(-0.30f, -0.30f, 0.48f), new Vector3(0.30f, -0.30f, 0.48f),
            new Vector3(-0.30f, -0.30f, -0.56f), new Vector3(0.30f, -0.30f, -0.56f),
        };
        /// <summary>
        /// The same names serve to look up the prebuilt body's legs and to name the concept build's
        /// hip pivots.
        /// </summary>
        static readonly string[] LegName = { "legfl", "legfr", "leghl", "leghr" };

        // RAM CURLS — (angle around, position along, size, radius) on the body ellipsoid.
        static readonly Vector4[] Curls =
        {
            new Vector4(0f, 0.56f, 0.54f, 0.40f),
            new Vector4(0f, 0.04f, 0.58f, 0.42f),
            new Vector4(0f, -0.48f, 0.52f, 0.38f),
            new Vector4(0f, -0.92f, 0.40f, 0.30f),
            new Vector4(50f, 0.64f, 0.44f, 0.34f),
            new Vector4(-50f, 0.64f, 0.44f, 0.34f),
            new Vector4(52f, 0.16f, 0.48f, 0.36f),
            new Vector4(-52f, 0.16f, 0.48f, 0.36f),
            new Vector4(50f, -0.34f, 0.46f, 0.34f),
            new Vector4(-50f, -0.34f, 0.46f, 0.34f),
            new Vector4(104f, 0.46f, 0.44f, 0.32f),
            new Vector4(-104f, 0.46f, 0.44f, 0.32f),
            new Vector4(106f, -0.06f, 0.46f, 0.32f),
            new Vector4(-106f, -0.06f, 0.46f, 0.32f),
            new Vector4(104f, -0.56f, 0.42f, 0.30f),
            new Vector4(-104f, -0.56f, 0.42f, 0.30f),
            new Vector4(172f, 0.84f, 0.44f, 0.30f),
        };

        // Body ellipsoid: centre and radii.
        static readonly Vector3 RC = new Vector3(0f, 0.04f, -0.06f);
        /// <summary>
        /// Ell samples this ellipsoid with t along z in [-1, 1] and an angle measured from +y
        /// towards +x.
        /// </summary>
        static readonly Vector3 RR = new Vector3(0.52f, 0.50f, 0.84f);

        /// <summary>
        /// Order matters: root must exist before TryBody or Concept attach to it, and SetBell runs
        /// last so the freshly built bell and crest start hidden.
        /// </summary>
        public static PolarRamRig Build(Transform parent, float scale, bool elite, bool corrupt)
        {
            var go = new GameObject("PolarRamRig");
            go.transform.SetParent(parent, false);
            var rig = go.AddComponent<PolarRamRig>();
            rig.s = scale;
            rig.corruptLook = corrupt;
            rig.side = Random.value < 0.5f ? -1f : 1f;   // roughly half left, half right
            rig.root = NewRoot(go, scale);
            rig.lb = TryBody(rig.root, EnemyKind.PolarRam, elite, corrupt);
            if (rig.lb != null)
            {
                // A name missing from the prebuilt body leaves that Piv not ok, and the later
                // steps check ok before using it.
                rig.body   = Rest(rig.lb.Get("body"));
                rig.head   = Rest(rig.lb.Get("head"));
                rig.jaw    = Rest(rig.lb.Get("jaw"));
                rig.bellP  = Rest(rig.lb.Get("plate0"));
                for (int i = 0; i < 4; i++) rig.hip[i] = Rest(rig.lb.Get(LegName[i]));
                if (rig.bellP.ok) rig.bellObj = rig.bellP.t;
                if (rig.jaw.ok) rig.hornL = rig.jaw.t;   // the same refs the DYING seam splits
            }
            else rig.Concept(elite, corrupt);
            rig.Looks(new Vector3(0f, 2.55f, 0.9f), 1.2f, corrupt);
            // Because bellShown starts true, this call gets past SetBell's early return.
            rig.SetBell(false);
            return rig;
        }

        // the point and outward normal of a ring curl on the body ellipsoid
        static Vector3 Ell(float aDeg, float t, out Vector3 n)
        {
            // Worked case: aDeg 0 and t 0.56 give rr = sqrt(1 - 0.3136) ≈ 0.83, so p = (0, 0.04 +
            // 0.5·0.83, -0.06 + 0.84·0.56) ≈ (0, 0.45, 0.41). The Max clamp puts any |t| ≥ 1 at
            // the pole.
            float a = aDeg * Mathf.Deg2Rad;
            float rr = Mathf.Sqrt(Mathf.Max(0f, 1f - t * t));
            var p = new Vector3(RC.x + RR.x * Mathf.Sin(a) * rr, RC.y + RR.y * Mathf.Cos(a) * rr,
                                RC.z + RR.z * t);
            Vector3 g = p - RC;
            // Dividing by the squared radii gives the gradient of the ellipsoid equation, which is
            // the true surface normal rather than the direction from the centre.
            n = new Vector3(g.x / (RR.x * RR.x), g.y / (RR.y * RR.y), g.z / (RR.z * RR.z)).normalized;
            return p;
        }

        // ============================================================== the concept build
        void Concept(bool elite, bool corrupt)
        {
            // The meshes below pick materials by submesh index, so each Part call lists its
            // materials in Sub order.
            Material steel = AuroraKit.Surf("lode_frostiron", AuroraKit.Hx("9aa6c4", 1f), corrupt);
            Material steelR = AuroraKit.Surf("lode_frostiron", AuroraKit.Hx("f4f8ff", 1.22f), corrupt);
            Material hullW = AuroraKit.Surf("lode_frostiron", new Color(1.26f, 1.26f, 1.26f), corrupt);
            Material hullD = AuroraKit.Surf("lode_frostiron", new Color(1.05f, 1.05f, 1.05f), corrupt);
            Material snow = AuroraKit.Surf("lode_frostiron", AuroraKit.Hx("e4ecf8", 1.1f), corrupt);
            Material stone = AuroraKit.Surf("lode_frostiron", AuroraKit.Hx("b8c2d8", 1f), corrupt);
            Material iron = AuroraKit.Surf("lode_magnetite", AuroraKit.Hx("8c88a0", 1f), corrupt);
            Material iron2 = AuroraKit.Veined("lode_magnetite", AuroraKit.Hx("b0a8c8", 1f),
                AuroraKit.Lavender, 0.55f, corrupt);
            Material gold = AuroraKit.Surf("lode_gold", new Color(0.91f, 0.86f, 0.76f), false);
            Material iron3 = AuroraKit.Surf("lode_magnetite", AuroraKit.Hx("b4b0c8", 1f), corrupt);
            Material coEye = AuroraKit.Light(AuroraKit.Core, 1.05f, corrupt);
            Material icEye = AuroraKit.Light(AuroraKit.Ice, 1.05f, false);

            // ------------------------------------------------- the body
            Transform tb = CreatureRig.Pivot(root, new Vector3(0f, 1.10f, 0f), "body");
            Mesh m;
            // TryMesh finds meshes stored by an earlier Keep under the same key, so geometry is
            // built on the first miss only and every later ram reuses it.
            if (!AuroraKit.TryMesh("ram_body", out m))
            {
                var mb = new MeshBuilder().Tex(32);
                mb.Sub(0);   // PLATE
                // Radii shrunk to 97–98 % so the curls placed on the full ellipsoid stand slightly
                // proud of the shell.
                mb.Blob(RC, new Vector3(RR.x * 0.97f, RR.y * 0.97f, RR.z * 0.98f), 121, 0.04f, false);
                // the ram curls: towards 0 floats over the back, +/-50 the shoulders, +/-104 the lower shell
                for (int i = 0; i < Curls.Length; i++)
                {
                    Vector4 cu = Curls[i];
                    Vector3 n;
                    Vector3 p = Ell(cu.x, cu.y, out n);
                    // Curls at angle exactly 0 with position above -0.9 (0.56, 0.04 and -0.48)
                    // take submesh 2; the -0.92 tail curl and all angled curls take submesh 1.
                    mb.Sub(cu.x == 0f && cu.y > -0.9f ? 2 : 1);
                    // Each curl is lifted 12 % of its radius along the normal, and its spin comes
                    // from Art.Hash of its index. The ±angle pairs sit at even/odd indices, so
                    // mirrored curls fan in opposite directions.
                    AuroraKit.Curl(mb, p + n * cu.w * 0.12f, n, cu.z, cu.w, Art.Hash(i, 5, 121) * Mathf.PI,
                        i % 2 == 1 ? 0.42f : -0.42f);   // the curls fan alternate ways
                }
                mb.Sub(2);   // PLATE — the root knuckle spikes down the crest
                float[] sy = { 0.30f, -0.20f, -0.66f };
                float[] sl = { 0.20f, 0.25f, 0.18f };
                for (int i = 1; i < 3; i++)
                {
                    Vector3 n;
                    // Dividing by RR.z turns a z offset into Ell's t parameter, e.g. -0.20 / 0.84
                    // ≈ -0.24.
                    Vector3 p = Ell(0f, sy[i] / RR.z, out n);
                    AuroraKit.Spike(mb, p + n * 0.18f, new Vector3(0f, 1f, -0.55f), sl[i] + 0.06f, 0.06f, 3, i * 0.9f);
                }
                m = AuroraKit.Keep("ram_body", mb);
            }
            // The three materials match Sub indices 0, 1 and 2 used in the body mesh.
            AuroraKit.Part(tb, "body", m, new[] { steel, steelR, hullW }, 0.0675f, true);
            body = Rest(tb);
            // ------------------------------------------- the head — one chamfered mask
            Transform tHd = CreatureRig.Pivot(tb, new Vector3(0f, 0.56f, 0.98f), "head");
            if (!AuroraKit.TryMesh("ram_head", out m))
            {
                var mh = new MeshBuilder().Tex(32);
                // Every primitive added to mh after this is scaled by 1.2 about the head pivot.
                mh.xf = Matrix4x4.Scale(Vector3.one * 1.2f);
                // head rings (towards, centerline height, half width, half height), chin up to brim
                Vector4[] rings = {
                    new Vector4(-0.16f, 0.05f, 0.17f, 0.150f), new Vector4(0.06f, 0.08f, 0.19f, 0.170f),
                    new Vector4(0.33f, -0.04f, 0.15f, 0.125f), new Vector4(0.58f, -0.13f, 0.108f, 0.094f) };
                // Hexagon directions: ring[r, k] = (halfWidth·x, height + halfHeight·y, towards).
                // For ring 0 and k = 1 that is (0.085, 0.20, -0.16) before scaling.
                Vector2[] tg = { new Vector2(1f, 0f), new Vector2(0.5f, 1f), new Vector2(-0.5f, 1f),
                                 new Vector2(-1f, 0f), new Vector2(-0.5f, -1f), new Vector2(0.5f, -1f) };
                var ring = new Vector3[4, 6];
                for (int r = 0; r < 4; r++)
                    for (int k = 0; k < 6; k++)
                        ring[r, k] = new Vector3(rings[r].z * tg[k].x, rings[r].y + rings[r].w * tg[k].y, rings[r].x);
                // Each pass joins ring s to ring s + 1; only the last band (s = 2) goes to submesh
                // 1.
                for (int s = 0; s < 3; s++)
                {
                    mh.Sub(s >= 2 ? 1 : 0);   // mask vs brim greave
                    Vector3 hc = new Vector3(0f, (rings[s].y + rings[s + 1].y) * 0.5f, (rings[s].x + rings[s + 1].x) * 0.5f);
                    for (int k = 0; k < 6; k++)
                    {
                        Vector3 c0 = ring[s, k], c1 = ring[s, (k + 1) % 6];
                        Vector3 c2 = ring[s + 1, (k + 1) % 6], c3 = ring[s + 1, k];
                        // The outward hint is the quad centre minus the band's axis point hc, so
                        // every face is wound away from the head's middle.
                        AuroraKit.QuadOut(mh, c0, c1, c2, c3, (c0 + c1 + c2 + c3) * 0.25f - hc);
                    }
                }
                mh.Sub(2);   // the muzzle cap closing the last ring
                // Apex of the muzzle cap, just below and ahead of the last ring's centre: (0,
                // -0.14, 0.615) before scaling.
                Vector3 hn = new Vector3(0f, rings[3].y - 0.010f, rings[3].x + 0.035f);
                for (int k = 0; k < 6; k++) AuroraKit.TriOut(mh, ring[3, k], ring[3, (k + 1) % 6], hn, Vector3.forward);
                mh.Sub(3);   // the brow box
                mh.Box(new Vector3(0f, 0.225f, 0.17f), new Vector3(0.30f, 0.055f, 0.15f), Quaternion.Euler(-24f, 0f, 0f));
                // the constraint pad on the mask
                AuroraKit.Pad(mh, new Vector3(0f, 0.25f, 0.02f), new Vector3(0f, 1f, 0.18f), 0.22f, 0.20f, 0.15f, 0.34f);
                m = AuroraKit.Keep("ram_head", mh);
            }
            // Four materials for Sub indices 0 to 3: mask, brim, muzzle cap, then brow box and
            // pad.
            AuroraKit.Part(tHd, "head", m, new[] { snow, stone, iron, hullD }, 0.04f, true);
            if (!AuroraKit.TryMesh("ram_eyes", out m))
            {
                // the ICE eyes: two unlit rects on the sides of the mask
                var me = new MeshBuilder();
                me.xf = Matrix4x4.Scale(Vector3.one * 1.2f);
                // s = -1 and s = 1 mirror one eye quad to each side of the mask.
                for (int s = -1; s <= 1; s += 2)
                {
                    // The normal tilts about 29° up from the side, and up is its in-plane
                    // perpendicular. The quad is 0.124 long in z and 0.056 tall, and sits 0.018
                    // along the normal so it lies just off the mask.
                    Vector3 nrm = new Vector3(s * 0.871f, 0.49f, 0f);
                    Vector3 at = new Vector3(s * 0.134f, 0.136f, 0.130f) + nrm * 0.018f;
                    Vector3 along = new Vector3(0f, 0f, 0.062f);
                    Vector3 up = new Vector3(-0.49f * s, 0.871f, 0f) * 0.028f;
                    AuroraKit.QuadOut(me, at - along - up, at + along - up, at + along + up, at - along + up, nrm);
                }
                m = AuroraKit.Keep("ram_eyes", me);
            }
            AuroraKit.Light(tHd, "eyes", m, icEye);
            // ------------------------------------- the crest — three root knuckle spikes sweeping back
            if (!AuroraKit.TryMesh("ram_crest", out m))
            {
                var mr = new MeshBuilder().Tex(32);
                mr.xf = Matrix4x4.Scale(Vector3.one * 1.2f);
                // The two outer spikes lean outward because the direction's x is twice their
                // offset; the centre one is longer (0.3 against 0.2).
                float[] ccx = { -0.06f, 0.06f, 0f };
                float[] ch = { 0.2f, 0.2f, 0.3f };
                for (int i = 0; i < 3; i++)
                    AuroraKit.Spike(mr, new Vector3(ccx[i], 0.30f, 0f), new Vector3(ccx[i] * 2f, 1f, -0.35f), ch[i], 0.045f, 3, i);
                m = AuroraKit.Keep("ram_crest", mr);
            }
            // Kept so SetBell can show and hide the crest together with the bell.
            crest = AuroraKit.Part(tHd, "crest", m, hullD, 0.04f, true);
            head = Rest(tHd);

            // ------------------------------------------- the constraint horns
            // THE JAW carries the two HORNS; the DYING seam splits them off that pair.
            Transform tJaw = CreatureRig.Pivot(tHd, new Vector3(0f, 0f, -0.04f), "jaw");
            jaw = Rest(tJaw);
            for (int s = -1; s <= 1; s += 2)
            {
                // the horns are their own DYING pieces
                string hk = s < 0 ? "ram_hornL" : "ram_hornR";
                Mesh tip;
                if (!AuroraKit.TryMesh(hk, out m))
                {
                    var mh = new MeshBuilder().Tex(32);
                    var mt = new MeshBuilder();
                    // the horn spiral: side axis, start arc -20deg, sweep 285deg, cap 0.28
                    Vector3 a0 = new Vector3(s * 0.8f, 0.30f, 0.5f);
                    // Builds a frame for the spiral: ax is the spiral's axis, q is world up with
                    // its ax component removed, and r completes the frame. Negating r whenever r.z
                    // > 0 makes the curl always sweep backwards on both sides.
                    Vector3 ax = a0.normalized;
                    a0 = Vector3.up - ax * ax.y;
                    Vector3 q = a0.normalized;
                    Vector3 r = Vector3.Cross(ax, q);
                    if (r.z > 0f) r = -r;
                    float arc = -20f * Mathf.Deg2Rad, sweep = 285f * Mathf.Deg2Rad, cap = 0.28f;
                    // The origin is set so that the first sample (th = arc, radius = cap) lands
                    // exactly at (s·0.11, 0.24, -0.04) before the 1.2 scale.
                    Vector3 org = new Vector3(s * 0.11f, 0.24f, -0.04f) - cap * (Mathf.Cos(arc) * q + Mathf.Sin(arc) * r);
                    var crv = new Vector3[8];
                    var rad = new float[8];
                    for (int i = 0; i < 8; i++)
                    {
                        // Over the 8 samples the curl radius shrinks by 36 % and the point climbs
                        // 0.54 along ax. The tube radius tapers from 0.14 to 0.065, and odd
                        // samples are 15 % thinner to give ridges. At i = 7 the radius is
                        // 0.065·0.85·1.2 ≈ 0.066.
                        float t = i / 7f, th = arc + t * sweep;
                        float c = cap * (1f - 0.36f * t);
                        // The 1.2 scale is written out here because mh has no xf set.
                        crv[i] = (org + c * (Mathf.Cos(th) * q + Mathf.Sin(th) * r) + ax * (0.54f * Mathf.Pow(t, 0.8f))) * 1.2f;
                        rad[i] = (0.14f - 0.075f * t) * (1f - 0.15f * (i % 2)) * 1.2f;
                    }
                    // the crystal glint at the curl's tip
                    AuroraKit.Tube(mh, crv, rad, 4, 0f, false, false, false);
                    // Direction of the last tube segment, so the crystal continues straight off
                    // the tip.
                    Vector3 hd = (crv[7] - crv[6]).normalized;
                    AuroraKit.Crystal(mt, crv[7] + hd * 0.012f, hd, 0.080f, 0.200f, 0.035f, 4, 0f, 0f, 0.40f);
                    m = AuroraKit.Keep(hk, mh);
                    tip = AuroraKit.Keep(hk + "tip", mt);
                }
                else AuroraKit.TryMesh(hk + "tip", out tip);
                var h = new GameObject(s < 0 ? "hornL" : "hornR").transform;
                // Horns hang under the jaw pivot, the piece Dead later treats as the parent of the
                // horns.
                h.SetParent(tJaw, false);
                AuroraKit.Part(h, "horn", m, iron2, 0.04f, true);
                Core(AuroraKit.Light(h, "core", tip, coEye));
                if (s < 0) hornL = h; else hornR = h;
            }

            // ------------------------------------------- the feet — four knees
            for (int i = 0; i < 4; i++)
            {
                // The knee pivot below is placed at (0, -0.36, 0.02), the thigh tube's end point,
                // so the shin hinges at the thigh's tip.
                Transform tl = CreatureRig.Pivot(tb, LegAt[i], LegName[i]);
                if (!AuroraKit.TryMesh("ram_thigh", out m))
                {
                    var mt = new MeshBuilder().Tex(32);
                    AuroraKit.Tube2(mt, new Vector3(0f, 0.10f, 0f), new Vector3(0f, -0.36f, 0.02f),
                        0.120f, 0.095f, 3, 30f * Mathf.Deg2Rad, false, false);
                    m = AuroraKit.Keep("ram_thigh", mt);
                }
                AuroraKit.Part(tl, "thigh", m, iron3, 0.04f, true);
                Transform sh = CreatureRig.Pivot(tl, new Vector3(0f, -0.36f, 0.02f), "knee");
                if (!AuroraKit.TryMesh("ram_shin", out m))
                {
                    var mh = new MeshBuilder().Tex(32);
                    AuroraKit.Tube2(mh, new Vector3(0f, 0.04f, 0f), new Vector3(0f, -0.32f, 0f),
                        0.085f, 0.070f, 3, 30f * Mathf.Deg2Rad, false, false);
                    // Square hoof boss turned 45°; the sole corners below use the same 45° offset
                    // and 0.125 radius so the sole lines up with the boss.
                    mh.Prism(new Vector3(0f, -0.43f, 0.015f), 0.125f, 0.085f, 0.13f, 4, 45f * Mathf.Deg2Rad, false); // the HOOF BOSS
                    // the flat sole closing the hoof
                    var fpt = new Vector3[4];
                    for (int j = 0; j < 4; j++) fpt[j] = new Vector3(Mathf.Cos(45f * Mathf.Deg2Rad + j * Mathf.PI / 2f) * 0.125f,
                        -0.43f, 0.015f + Mathf.Sin(45f * Mathf.Deg2Rad + j * Mathf.PI / 2f) * 0.125f);
                    AuroraKit.QuadOut(mh, fpt[0], fpt[1], fpt[2], fpt[3], Vector3.down);
                    m = AuroraKit.Keep("ram_shin", mh);
                }
                AuroraKit.Part(sh, "shin", m, iron3, 0.04f, true);
                hip[i] = Rest(tl);
                knee[i] = Rest(sh);
            }
            // --------------------------- THE BELL — a great processional bell slung under the chest
            Transform tPl = CreatureRig.Pivot(tb, new Vector3(0f, 0.14f, 1.00f), "plate0");
            // the strap: a collar plate and one short sash
            if (!AuroraKit.TryMesh("ram_strap", out m))
            {
                var mt = new MeshBuilder().Tex(32);
                // Tilts only the collar prism towards (0, 0.35, 1); xf is reset afterwards so the
                // sash tube is not tilted with it.
                mt.xf = Matrix4x4.TRS(new Vector3(0f, 0.06f, -0.02f), AuroraKit.Basis(new Vector3(0f, 0.35f, 1f)), Vector3.one);
                mt.Prism(new Vector3(0f, -0.04f, 0f), 0.27f, 0.25f, 0.08f, 6, 0f, false);
                mt.xf = Matrix4x4.identity;
                AuroraKit.Tube2(mt, new Vector3(0f, 0.02f, 0.1f), new Vector3(0f, -0.30f, 0.14f), 0.045f, 0.04f, 3, 0f, false, false);
                m = AuroraKit.Keep("ram_strap", mt);
            }
            AuroraKit.Part(tPl, "strap", m, AuroraKit.Surf("lode_navycloth", AuroraKit.Hx("c8d0f0", 1f), false), 0.04f, true);
            if (!AuroraKit.TryMesh("ram_bell", out m))
            {
                var mh = new MeshBuilder().Tex(32);
                // Bell body, a top taper closing to radius 0, and a wider lip ring, all sharing
                // the same hexagon turn.
                mh.Prism(new Vector3(0f, -0.56f, 0.15f), 0.145f, 0.092f, 0.22f, 6, 30f * Mathf.Deg2Rad, false);
                mh.Prism(new Vector3(0f, -0.34f, 0.15f), 0.092f, 0f, 0.07f, 6, 30f * Mathf.Deg2Rad, false);
                mh.Prism(new Vector3(0f, -0.59f, 0.15f), 0.168f, 0.148f, 0.045f, 6, 30f * Mathf.Deg2Rad, false);
                m = AuroraKit.Keep("ram_bell", mh);
            }
            AuroraKit.Part(tPl, "bell", m, gold, 0.04f, true);
            if (!AuroraKit.TryMesh("ram_clapper", out m))
            {
                var mt = new MeshBuilder();
                AuroraKit.Crystal(mt, new Vector3(0f, -0.62f, 0.15f), Vector3.down, 0.05f, 0.04f, 0.07f, 4, 0f, 0f, 0f);   // clapper
                m = AuroraKit.Keep("ram_clapper", mt);
            }
            AuroraKit.Light(tPl, "clapper", m, LodeKit.Glow(AuroraKit.Gold, 0.95f));
            bellP = Rest(tPl);
            // In the concept path the bell pivot itself is what SetBell hides.
            bellObj = tPl;

            if (elite)
            {
                // the elite crown rides the back
                AuroraKit.Part(tb, "plate9", AuroraKit.EliteCrown(1f),
                    AuroraKit.Surf("lode_gold", Color.white, false), 0.04f, true).localPosition = new Vector3(0f, 0.66f, -0.1f);
            }
        }

        // carriage or bell on: transform it, no rebuild
        void SetBell(bool on)
        {
            // Acting only on changes lets Pose call this every frame at no cost.
            if (on == bellShown) return;
            bellShown = on;
            if (bellObj) bellObj.gameObject.SetActive(on);
            if (crest) crest.gameObject.SetActive(on);
            float j = on ? 1.12f : 1f;
            // The prebuilt rig scales the whole jaw, but only until the death split has moved the
            // horns off it.
            if (lb != null && jaw.ok && !detached) jaw.t.localScale = Vector3.one * j;
            else if (hornL && lb == null) hornL.localScale = Vector3.one * j;   // concept only
            if (hornR) hornR.localScale = Vector3.one * j;
        }

        // ============================================================== the motion
        protected override void Pose(float dt)
        {
            // Track runs first because sdt, read on the next line, comes from the base class.
            Track(dt);
            float sd = sdt;
            SetBell(bell);
            SpinCrown(dt);
            if (deadPose) { Dead(sd); return; }

            float pr = Preparation, sw = StrikeWeight;
            // Recovery weight: 1 at the start of the Recover phase, easing to 0 as the attack
            // finishes.
            float rcW = AttackPhase == CreatureAttackPhase.Recover
                ? 1f - Mathf.SmoothStep(0f, 1f, AttackProgress) : 0f;
            // draw reaches 1 at a speed of 6·s. dash runs from 0 at speed/s = 3.5 to 1 at 7.5; for
            // example, 5.5 gives 0.5.
            float draw = Mathf.Clamp01(speedNow / (6f * s));
            float dash = Mathf.Clamp01((speedNow / s - 3.5f) / 4f);
            // At s = 1 and a speed of 3 this adds 2π per second, one full stride every second.
            phase += dt * speedNow / (1.5f * s) * Mathf.PI;
            // A flinch above 0.95 kicks the recoil spring, and its output is added to the body
            // pitch as pitch.
            if (flinch > 0.95f) recoil.Kick(-70f);
            float pitch = recoil.Step(0f, 3f, 0.4f, sd);
            // Charge weight: a stampede during the strike, or simply dashing; it later keeps the
            // gait running through strikes.
            float chW = Mathf.Max(stampede * sw, dash);

            // ---- carriage: walk bob, graze dip, scrape and charge rock over the one draw value
            float grzW = graze * (1f - draw) * (1f - pr);
            float shW = Mathf.Max(scrape, stampede) * pr;
            // Walking at draw 1 with no dash gives 0.06 + |sin(phase)|·0.04, a bob between 0.06
            // and 0.10 that peaks twice per stride.
            float bodyY = 0.06f * draw + Mathf.Abs(Mathf.Sin(phase)) * (0.04f + 0.09f * dash) * draw
                        - 0.12f * pr - 0.06f * sw * (1f - chW) - 0.02f * grzW;
            body.t.localPosition = body.p + new Vector3(0f, sY.Step(bodyY, 3.2f, 0.55f, sd), 0f);
            // Standing idle leaves bx at 3, and the bx - 3 below turns that into zero pitch.
            float bx = 3f - 7f * draw + 9f * pr + 7f * sw - 11f * rcW + Mathf.Sin(phase * 2f) * 6f * dash + 6f * grzW + pitch;
            // The turn term is clamped to ±8 degrees of roll, so a turn of 200 or more gives the
            // full -8.
            float bz = Mathf.Sin(phase) * 2f * draw - 3f * rcW + Mathf.Clamp(-turn * 0.04f, -8f, 8f);
            Rot(ref body, new Vector3(sP.Step(bx - 3f, 2.4f, 0.5f, sd), 0f, sR.Step(bz, 2f, 0.5f, sd)));
            // Idle without the bell the target is 10 - 10 = 0; carrying the bell gives -6.
            float headX = (bell ? 4f : 10f) - 8f * draw + 44f * pr + 30f * sw - 20f * rcW + 45f * grzW
                        + Mathf.Sin(t * 7f) * 4f * grzW - 10f;
            // Slow idle scan of ±14° with a period of about 12.6 s, phase-shifted by side; it
            // fades out while moving, preparing or grazing.
            float hd = Mathf.Sin(t * 0.5f + side) * 14f * (1f - draw) * (1f - pr) * (1f - grzW)
                     + 6f * rcW * side;   // scanning off the carried flank
            Rot(ref head, new Vector3(hP.Step(headX, 2.6f, 0.5f, sd), hY.Step(hd, 1.4f, 0.6f, sd), 6f * rcW * side));

            // ---- stance — the walk pairs the diagonals, the dash staggers all four
            for (int leg = 0; leg < 4; leg++)
            {
                bool front = leg < 2;
                // Walking puts legs 0 and 3 at phase 0 and legs 1 and 2 at half a cycle, so
                // diagonal pairs move together. Above dash 0.5 the legs are offset 0, 0.15, 0.5
                // and 0.65 of a cycle.
                float phs = (dash > 0.5f ? (leg == 2 ? 0.5f : leg == 1 ? 0.15f : leg == 0 ? 0f : 0.65f)
                                         : (leg == 0 || leg == 3 ? 0f : 0.5f)) * Mathf.PI * 2f;
                float up = Mathf.Sin(phs + phase) * (22f + 14f * dash) * draw;
                // The knee folds only during half of each cycle, where -cos is positive; the sign
                // is flipped for the hind legs.
                float fwd = Mathf.Max(0f, -Mathf.Cos(phs + phase)) * (30f + 20f * dash) * draw * (front ? 1f : -1f);
                // set stance — eased in by pr
                float hipX, kneeX;
                if (leg == 0) { hipX = -6f; kneeX = 4f; }
                else if (leg == 1) { hipX = -52f + Mathf.Sin(t * 13.8f) * 30f * shW; kneeX = 92f - Mathf.Max(0f, Mathf.Sin(t * 13.8f)) * 40f * shW; }
                else if (leg == 2) { hipX = 22f; kneeX = -34f; }
                else { hipX = 28f; kneeX = -38f; }
                // strike pose — eased in by the strike weight
                float hipZ = leg == 0 ? -50f : leg == 1 ? -34f : leg == 2 ? 44f : 34f;
                float kneeZ = leg == 2 ? -20f : leg == 1 ? 16f : leg == 0 ? 26f : -26f;
                // Blending order is gait first, then the preparation stance, then the strike pose
                // on top.
                up = Mathf.Lerp(up, hipX, pr);
                fwd = Mathf.Lerp(fwd, kneeX, pr);
                // At full charge swI is 0, so the strike pose is not blended in.
                float swI = sw * (1f - chW);   // the charge keeps the gait
                up = Mathf.Lerp(up, hipZ, swI);
                fwd = Mathf.Lerp(fwd, kneeZ, swI);
                Rot(ref hip[leg], new Vector3(up, 0f, 0f));
                Rot(ref knee[leg], new Vector3(fwd, 0f, 0f));
            }
            // ---- scrape dust off the pawing front foot
            if (shW > 0.4f && hip[1].ok && (scrapeFx -= dt) <= 0f)
            {
                scrapeFx = 0.23f;
                // Subtracting up·y gives the foot's world x and z at height zero.
                Fx.Dust(hip[1].t.position - Vector3.up * hip[1].t.position.y, 2, 2.2f, Game.CurrentMapDust);
            }

            // ---- the bell counters the body's pitch and roll, swinging harder in the dash
            if (bellP.ok)
                Rot(ref bellP, new Vector3(
                    -bellSw.Step(bx - 3f + Mathf.Sin(phase * 2f) * 14f * dash, 2.2f, 0.25f, sd),
                    0f,
                    -bellRl.Step(bz + Mathf.Sin(phase) * 8f * dash, 2f, 0.25f, sd)));
        }

        // ---------------- the DEATH: topple the body over, then the horns break off the jaw, one piece a side
        void Dead(float sd)
        {
            // Topple progress eases from 0 to 1 over the first 0.7 s: the body sinks 0.55 and
            // rolls 78° towards side.
            float rp = Mathf.SmoothStep(0f, 1f, deathT / 0.7f);
            body.t.localPosition = body.p + new Vector3(0f, -0.55f * rp, 0f);
            Rot(ref body, new Vector3(-8f * rp, 0f, 78f * rp * side));
            for (int i = 0; i < 4; i++)
            {
                // Legs fold in mirrored pairs: the front hips go to -30° with their knees at 60°,
                // and the hind legs take the opposite signs.
                Rot(ref hip[i], new Vector3((i < 2 ? -30f : 30f) * rp, 0f, 0f));
                Rot(ref knee[i], new Vector3((i < 2 ? 60f : -60f) * rp, 0f, 0f));
            }
            Rot(ref head, new Vector3(30f * rp, 0f, 0f));   // the nod-off

            {
                // a prebuilt rig splits its jaw into the two horns
                if (lb != null && !detached)
                {
                    // After one failed split, every later frame still topples the body but returns
                    // here without touching the horns.
                    if (splitFailed) return;   // already known — no per-frame retry
                    // On success the split runs only once, because detached is set further down in
                    // the same frame.
                    if (LodeDeathParts.SplitSides(lb, "jaw", out Transform dl, out Transform dr, false))
                    { hornL = dl; hornR = dr; }
                    else { splitFailed = true; return; }
                }
            }

            // The concept rig already has both horns; the prebuilt rig has them only after a
            // successful split.
            if (!hornL || !hornR) return;   // the horns break off for the drops
            if (!detached)
            {
                // reparent AT DETACH: the hop reads in the root's space
                detached = true;
                // worldPositionStays keeps the horns where they are on screen while their local
                // values switch to root space.
                hornL.SetParent(root, true);
                hornR.SetParent(root, true);
                hornLW = hornL.localPosition;
                hornRW = hornR.localPosition;
                hornLR = hornL.localRotation;
                hornRR = hornR.localRotation;
            }
            // The break runs for deathT 0.1 to 0.55 with a smoothstep ease; deathT 0.325 gives t =
            // 0.5 and ph = 0.5.
            float t = Mathf.Clamp01((deathT - 0.1f) / 0.45f);   // the break
            float ph = t * t * (3f - 2f * t);
            // Meeting point: the average of the two start positions, lowered 0.15 and moved 0.45
            // forward.
            Vector3 mid = (hornLW + hornRW) * 0.5f + new Vector3(0f, -0.15f, 0.45f);
            float g = Mathf.Clamp01((deathT - 0.6f) / 0.35f);   // the fall
            // The fall runs for deathT 0.6 to 0.95 and lowers both horns quadratically. At g = 1
            // the midpoint has dropped to a height of 0.35; a mid.y of 1.35, for example, sinks by
            // 1.0.
            float sink = -Mathf.Max(0f, mid.y - 0.35f) * g * g;
            hornL.localPosition = Vector3.Lerp(hornLW, mid + new Vector3(-0.07f, 0f, 0f), ph) + new Vector3(0f, sink, 0f);   // 7cm parted
            hornR.localPosition = Vector3.Lerp(hornRW, mid + new Vector3(0.07f, 0f, 0f), ph) + new Vector3(0f, sink, 0f);   // 7cm parted
            hornL.localRotation = hornLR * Quaternion.Euler(0f, 0f, -25f * ph);   // ~25deg
            hornR.localRotation = hornRR * Quaternion.Euler(0f, 0f, 25f * ph);   // ~25deg
            // The break finishes at deathT 0.55; clicked makes the flash, glow and sound fire at
            // the horns' midpoint only once.
            if (!clicked && t >= 1f)   // once broken
            {
                clicked = true;
                Vector3 at = (hornL.position + hornR.position) * 0.5f;
                ImpactFlash.Spawn(at, AuroraKit.Core, 0.7f, 0.10f, false);
                Fx.Glow(at, AuroraKit.Lavender, 5, 0.25f, 0.6f, 0.08f, 0.4f);
                Sfx.PlayAt("clank", at, 0.7f, 0.08f);
            }
        }
    }
}
