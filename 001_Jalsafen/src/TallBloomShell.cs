/*
 * Works out, from the world clock alone, where the Elysium story beast stands and which of its two
 * bodies shows, then poses it and applies its effects to the local player. Create keeps a single
 * instance, fills the static cumulative path tables, and Build assembles the day body, a dynamic
 * tall shell mesh with six leg tube slots, a flower and a world-space pool of ring decals. Each
 * Update runs Evaluate for mode, position, heading, unfold amount and path distance, blends the
 * bodies on a smoothstep, poses whichever is visible and fades the rings. For a living, non-ghost
 * player it then runs the dawnlight gift near the day walk, the night footfall telegraphs and
 * their harmless puffs. Gift and footfall bookkeeping resets whenever the clock's cycle number
 * changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Jalsafen;

namespace Jalsafen
{
    /// <summary>The story beast of the Elysium map: a small day body that walks its ward path, and a tall
    /// body that rises on the hill at night and walks the night loop.</summary>
    /// <remarks>Phases and poses are pure functions of the world clock: any player at any moment computes
    /// the same thing; nothing is saved. No colliders anywhere. One dynamic shell mesh with six posed leg
    /// tubes, a flower above it and a pool of ground rings. Trailborn dawnlight applies only near the day
    /// walk; night footfalls are telegraphed and hurt only outside the waymark and the camp.</remarks>
    public class TallBloomShell : MonoBehaviour
    {
        /// <summary>
        /// Metres of day path per clock second: Walk uses s = t * 1.2, so at t = 100 the body is
        /// 120 m along, wrapped at dayLen.
        /// </summary>
        private const float DaySpeed = 1.2f;
        /// <summary>
        /// Clock seconds within a cycle, read by Evaluate in order: Walk until 930, the ToHill
        /// glide until 970, then Lie; the night loop runs from 1065 to 1625, so one pass of the
        /// loop takes 560 seconds.
        /// </summary>
        private const float LieAt = 970f;
        private const float ToHillAt = 930f;
        private const float LoopAt = 1065f;
        private const float LoopEnd = 1625f;
        /// <summary>
        /// Durations of the Rise unfold and the Shrink fold; Evaluate turns elapsed time over these
        /// into u.
        /// </summary>
        private const float UnfoldSecs = 4f;
        private const float ShrinkSecs = 2f;
        /// <summary>
        /// PoseShell lerps the hip toward this and shifts static vertices by axis minus TallHip, so
        /// at full height the shell sits at its built positions.
        /// </summary>
        private const float TallHip = 10.5f; // the tall body's hip axis
        /// <summary>
        /// Height of the day body above the root; also the day leg prism's length and the base
        /// height of the moss tufts.
        /// </summary>
        private const float DayHip = 1.15f;

        // — The two pose paths, cumulative lengths —
        private static float[] dayCum, nightCum;
        /// <summary>
        /// Totals of the horizontal lengths; zero when a path has a single point, which makes At
        /// return that point.
        /// </summary>
        private static float dayLen, nightLen;

        /// <summary>
        /// The one live instance: Create destroys any earlier one and OnDestroy clears this only if
        /// it still points at the dying object.
        /// </summary>
        private static TallBloomShell I;
        // — The day body. One root holds both bodies.
        private Transform dayRoot, dayBody; private readonly Transform[] dayLeg = new Transform[6];
        // — The tall body
        private Transform shellRoot;                       // animated meshes hang here
        /// <summary>
        /// Its local position is flowerBase plus the same climb as the shell, set in PoseShell.
        /// </summary>
        private Transform flowerT;                         // rides with the body
        private MeshRenderer shellR, flowerR;
        private Mesh shellMesh;
        /// <summary>
        /// sBaseV keeps the unshifted static vertices; sV and sN are the full upload buffers, where
        /// the first sStatic entries get the climb offset and the rest are rewritten by Tube.
        /// </summary>
        private Vector3[] sBaseV, sV, sN;                  // full: static base + 6×16 leg slots
        /// <summary>
        /// Count of static shell vertices; leg slot l starts at index sStatic + l * 16.
        /// </summary>
        private int sStatic;
        private Material shellMat, flowerMat;
        /// <summary>
        /// Flower position at full height, relative to shellRoot.
        /// </summary>
        private Vector3 flowerBase;

        // — The flower rings
        private const int Decals = 24;
        private Mesh decalMesh;
        /// <summary>
        /// Four corners per ring, written by Stamp in world space.
        /// </summary>
        private Vector3[] dV;
        /// <summary>
        /// Per-vertex colours; only the alpha changes, driving each ring's fade.
        /// </summary>
        private Color32[] dC;
        private readonly float[] decalBorn = new float[Decals]; // Time.time or -999, never cleared
        /// <summary>
        /// Next pool slot, cycling modulo 24 so the oldest ring is overwritten; its parity also
        /// picks the left or right side in PoseDay.
        /// </summary>
        private int decalNext;
        private float lastStampS = -99f;                   // path-metres at the last stamp
        /// <summary>
        /// Time gathered toward the next 0.2 s decal fade pass.
        /// </summary>
        private float decalAcc;
        private Material decalMat;

        // — State
        private float yaw, shownU = -1f, animAcc;
        private float lastPhase;                           // the leg pose's last phase (frozen step)
        private float trailUsed;                           // the trailborn seconds this cycle
        /// <summary>
        /// Rewritten every frame by Evaluate; Trailborn and Footfalls act only in certain modes.
        /// </summary>
        private Mode mode;
        private Vector3 pos;
        /// <summary>
        /// pathS is metres along whichever path is current; tallU runs 0 (day body) to 1 (fully
        /// risen).
        /// </summary>
        private float pathS, tallU;
        /// <summary>
        /// Source tag passed with every dawnlight gift from the day walk.
        /// </summary>
        public const int TrailSource = 9100;
        private static Texture2D ringTex;               // art asset or the runtime ring fallback

        /// <summary>
        /// Listed in the order Evaluate moves through them over one cycle.
        /// </summary>
        private enum Mode : byte { Walk, ToHill, Lie, Rise, Stand, Loop, Kneel, Shrink, Rest, }

        /// <summary>
        /// Builds the beast under parent and returns it, or null off Elysium or without a parent.
        /// </summary>
        public static TallBloomShell Create(Transform parent)
        {
            if (World.Map != MapId.Elysium || !parent) return null;
            // Keeps a single beast alive when Create runs again.
            if (I) { Destroy(I.gameObject); I = null; }
            // Path tables are needed before the first Update calls Evaluate.
            Paths();
            var go = new GameObject("elyTallBloom");
            go.transform.SetParent(parent, false);
            var s = go.AddComponent<TallBloomShell>();
            s.Build(parent);
            I = s;
            return s;
        }
        /// <summary>
        /// Fills the static tables once; later calls return at once.
        /// </summary>
        private static void Paths()
        {
            if (dayCum != null) return;
            dayCum = Cum(MapLayout.ElyDayPath, out dayLen);
            nightCum = Cum(MapLayout.ElyNightLoop, out nightLen);
        }

        /// <summary>
        /// c[i] is the horizontal distance from pts[0] to pts[i], and c[0] stays 0. Points (0,0,0),
        /// (3,5,4), (3,0,10) give flat steps 5 and 6, so c = [0, 5, 11] and total = 11. The sum
        /// stops at the last point, so a wrap in At resumes at the first point.
        /// </summary>
        private static float[] Cum(Vector3[] pts, out float total)
        {
            var c = new float[pts.Length];
            total = 0f;
            for (int i = 1; i < pts.Length; i++) { total += Flat(pts[i] - pts[i - 1]).magnitude; c[i] = total; }
            return c;
        }

        /// <summary>
        /// Drops height so lengths and headings are measured on the ground plane.
        /// </summary>
        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        /// <summary>point `s` metres along a cycle path (wrapping at `total`) and its travel heading.</summary>
        private static Vector3 At(Vector3[] pts, float[] cum, float total, float s, out Vector3 dir)
        {
            // A zero-length path yields its first point and a +z heading.
            if (total <= 0f) { dir = Vector3.forward; return pts[0]; }
            // Repeat also wraps negative distances, as Trailborn's look-back samples produce, to
            // the end of the path.
            s = Mathf.Repeat(s, total);
            // The scan finds the first i with cum[i] >= s, capped at the last point. With cum [0,
            // 5, 11] and s = 7, i = 2, seg = 6 and f = 0.33, a third of the way along the second
            // segment.
            int i = 1;
            while (i < pts.Length - 1 && cum[i] < s) i++;
            // Guards against a zero-length segment from duplicate points.
            float seg = Mathf.Max(0.0001f, cum[i] - cum[i - 1]);
            float f = Mathf.Clamp01((s - cum[i - 1]) / seg);
            dir = Flat(pts[i] - pts[i - 1]);
            dir = dir.sqrMagnitude < 1e-6f ? Vector3.forward : dir.normalized;
            // Height is forced to 0, so the root always stands at ground zero.
            var p = Vector3.Lerp(pts[i - 1], pts[i], f); p.y = 0f;
            return p;
        }

        // ===================================================== build both bodies ==

        private void Build(Transform world)
        {
            // The day and tall bodies both hang under this transform, so Update's position and yaw
            // move both; the ring object goes under world so stamped rings stay put.
            var root = transform;
            // the day body with its six legs
            dayRoot = new GameObject("dayward").transform; dayRoot.SetParent(root, false);
            dayBody = new GameObject("body").transform; dayBody.SetParent(dayRoot, false);
            dayBody.localPosition = new Vector3(0f, DayHip, 0f);
            // A cached mesh wins, then an art asset, then BuildDayBody.
            var body = Cached("ely_works_dayward_body", BuildDayBody);
            // The fallback lists six material slots, one per submesh BuildDayBody creates.
            Art.MeshObject("dayBody", body, ElyWorks.ArtRow(body, "dayward", 0)
                               ?? ElysiumArt.Set(0, "porcelain", "moss", "blossom", "bud", "asphodel", "stem"),
                           dayBody, Vector3.zero, true);
            var legMesh = Cached("ely_works_dayward_leg", BuildDayLeg);
            // Two slots for the leg mesh's two submeshes.
            var legMat = ElyWorks.ArtRow(legMesh, "dayward", 0) ?? ElysiumArt.Set(0, "porcelain", "bone");
            for (int l = 0; l < 6; l++) {
                var leg = new GameObject("leg" + l).transform;
                leg.SetParent(dayBody, false);
                // Each leg pivots at its hip point, which PoseDay rotates about.
                leg.localPosition = HipDay[l];
                Art.MeshObject("legMesh", legMesh, legMat, leg, Vector3.zero, true);
                dayLeg[l] = leg;
            }

            shellRoot = new GameObject("tallBloom").transform; shellRoot.SetParent(root, false);
            BuildShell();
            BuildFlower();
            // Update activates it once the smoothstep weight passes 0.02.
            shellRoot.gameObject.SetActive(false);                        // shown once it rises
            BuildDecals(world);
        }

        private static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
        /// <summary>
        /// Static cache shared by every instance; an entry whose mesh was destroyed fails the Unity
        /// null test and is reloaded or rebuilt, then stored back.
        /// </summary>
        private static Mesh Cached(string key, Func<Mesh> build)
        {
            if (!meshes.TryGetValue(key, out var m) || !m)
                if (!ArtAssets.TryMesh(key, out m) || !m) m = build();
            return meshes[key] = m;
        }

        /// <summary>
        /// Six submeshes, 0 to 5, matching the six material slots given in Build.
        /// </summary>
        private static Mesh BuildDayBody()
        {
            var mb = new MeshBuilder().Tex(16);
            mb.Sub(0); // the living puff body
            mb.Blob(new Vector3(0f, 0.35f, 0f), new Vector3(0.95f, 0.55f, 1.9f), 1701, 0.08f); // puff body
            mb.Box(new Vector3(0f, 0.95f, 2.05f), new Vector3(0.36f, 1.25f, 0.36f), Quaternion.Euler(-28f, 0f, 0f)); // neck
            mb.Box(new Vector3(0f, 1.75f, 2.5f), new Vector3(0.30f, 0.70f, 0.3f), Quaternion.Euler(-8f, 0f, 0f)); // head
            mb.Sub(1);
            mb.Blob(new Vector3(0f, 0.85f, -0.15f), new Vector3(0.80f, 0.42f, 1.35f), 1702, 0.18f); // growth on the back
            mb.Sub(2);
            for (var i = 0; i < 5; i++) // moss tufts
            {
                float a = i * 1.3f;
                // Tufts step 0.32 m toward the head from z = -0.6 and alternate between two
                // heights with i % 2.
                var p = new Vector3(Mathf.Sin(a) * 0.45f, DayHip + 0.05f * (i % 2), -0.6f + i * 0.32f);
                mb.Blob(p, new Vector3(0.22f, 0.18f, 0.22f), 1710 + i, 0.2f);
            }
            mb.Sub(3);
            for (var i = 0; i < 6; i++) // the asphodel pinpricks
                mb.Box(new Vector3(-0.35f + i * 0.14f, 1.36f, -0.5f + (i % 3) * 0.4f), Vector3.one * 0.09f, Quaternion.Euler(0f, 45f, 0f));
            mb.Sub(4);
            mb.Prism(new Vector3(0f, 2.05f, 2.62f), 0.20f, 0.02f, 0.55f, 6, 0f, true);   // ear
            mb.Sub(5);
            mb.Prism(new Vector3(0f, 1.98f, 2.62f), 0.12f, 0.22f, 0.14f, 6, 0f, true);   // its stiff stem
            return mb.Build("elyDaywardBody");
        }
        /// <summary>
        /// The geometry hangs below the local origin, so rotating the leg transform swings it from
        /// the hip.
        /// </summary>
        private static Mesh BuildDayLeg()
        {
            var mb = new MeshBuilder().Tex(16);
            mb.Sub(0);
            mb.Prism(new Vector3(0f, -1.15f, 0f), 0.08f, 0.13f, DayHip, 5, 0f, true);
            mb.Sub(1);
            mb.Box(new Vector3(0f, -1.11f, 0.04f), new Vector3(0.20f, 0.08f, 0.26f));
            return mb.Build("elyDaywardLeg");
        }

        /// <summary>the tall body, one mesh, six 16-vertex tube slots posed every changed frame.</summary>
        private void BuildShell()
        {
            // Static part of the tall body; an art mesh replaces it when present.
            var mb = new MeshBuilder();
            mb.Blob(new Vector3(0f, 11.1f, 0f), new Vector3(1.50f, 1.00f, 3.00f), 1801, 0.06f);  // body
            mb.Blob(new Vector3(0f, 12.0f, -0.3f), new Vector3(1.10f, 0.60f, 1.90f), 1802, 0.12f); // dark spine line
            mb.Box(new Vector3(0f, 12.7f, 2.9f), new Vector3(0.55f, 2.8f, 0.55f), Quaternion.Euler(-24f, 0f, 0f)); // neck
            mb.Box(new Vector3(0f, 14.7f, 3.6f), new Vector3(0.45f, 1.8f, 0.45f), Quaternion.Euler(-6f, 0f, 0f));  // head
            if (!ArtAssets.TryMesh("ely_works_tallbloom", out shellMesh) || !shellMesh)
                shellMesh = mb.Build("elyTallBloomStatic");
            var sv = shellMesh.vertices; var sn = shellMesh.normals; var si = shellMesh.triangles;
            sStatic = sv.Length;
            // Six leg slots of 16 vertices each follow the static vertices.
            int total = sStatic + 6 * 16;
            sBaseV = new Vector3[sStatic]; System.Array.Copy(sv, sBaseV, sStatic);
            sV = new Vector3[total]; sN = new Vector3[total];
            System.Array.Copy(sv, sV, sStatic);
            // Static normals are copied only when their count matches; otherwise that part of sN
            // stays zero.
            if (sn != null && sn.Length == sStatic) System.Array.Copy(sn, sN, sStatic);

            // Each slot adds 4 quads of 2 triangles, 6 tubes * 4 * 6 = 144 indices.
            var idx = new int[si.Length + 6 * 24]; System.Array.Copy(si, idx, si.Length);
            int q = si.Length;
            for (int j = 0; j < 6; j++) for (int q2 = 0; q2 < 4; q2++)
            {
                // Quad q2 of tube j uses four consecutive vertices, the same order Tube writes
                // them.
                int v0 = sStatic + j * 16 + q2 * 4;
                idx[q++] = v0; idx[q++] = v0 + 1; idx[q++] = v0 + 2;
                idx[q++] = v0; idx[q++] = v0 + 2; idx[q++] = v0 + 3;
            }
            // A new mesh receives the working buffers, so the built or loaded source mesh is never
            // rewritten.
            shellMesh = new Mesh { name = "elyTallBloomShell" };
            shellMesh.MarkDynamic();                                    // re-posed per frame
            shellMesh.vertices = sV; shellMesh.normals = sN; shellMesh.triangles = idx;
            // Fixed bounds, since the vertices move every pose: centred at height 8, spanning -1
            // to 17.
            shellMesh.bounds = new Bounds(new Vector3(0f, 8f, 0.5f), new Vector3(12f, 18f, 12f));

            // one shared shell material; the soft translucency reads as light through petal cells
            shellMat = FxArt.Ready
                ? FxArt.Shell(new Color(0.94f, 0.84f, 0.70f), 0.16f, 1.6f, DayHip, 0.62f)
                : Art.NewGlowMat("white", new Color(0.94f, 0.84f, 0.70f, 0.30f)); // no FxArt on server
            shellMat.name = "ely_works_tallbloom_shell";
            var go = Art.MeshObject("shell", shellMesh, shellMat, shellRoot, Vector3.zero, false);
            shellR = go.GetComponent<MeshRenderer>(); shellR.receiveShadows = false;
            flowerBase = new Vector3(0f, 15.8f, 3.75f);
        }

        private static Mesh BuildFlowerMesh()
        {
            // six petals around a shining heart
            var mb = new MeshBuilder();
            // Six petals 60 degrees apart, each pushed out 0.75 m and tilted up by 35 degrees.
            for (var i = 0; i < 6; i++)
                mb.Box(Quaternion.Euler(0f, i * 60f, 0f) * new Vector3(0f, 0.1f, 0.75f),
                       new Vector3(0.5f, 0.12f, 1.2f), Quaternion.Euler(-35f, i * 60f, 0f));
            mb.Blob(new Vector3(0f, 0.25f, 0f), new Vector3(0.38f, 0.38f, 0.38f), 1803, 0.10f); // the shining heart
            return mb.Build("elyTallBloomFlower");
        }

        private void BuildFlower()
        {
            // own mesh above the shell, its brightness set with the shell's in PoseShell
            var flowerMesh = Cached("ely_works_tallbloom_flower", BuildFlowerMesh);
            flowerMat = FxArt.Ready
                ? FxArt.Shell(new Color(1.00f, 0.96f, 0.84f), 0.55f, DaySpeed, 1.6f, 0.85f)
                : Art.NewGlowMat("white", new Color(1f, 0.96f, 0.84f, 0.50f));
            flowerMat.name = "ely_works_tallbloom_flower";
            var go = Art.MeshObject("flower", flowerMesh, flowerMat, shellRoot, flowerBase, false);
            flowerT = go.transform;
            flowerR = go.GetComponent<MeshRenderer>(); flowerR.receiveShadows = false;
        }

        /// <summary>the flower rings: 24-pool over ONE MeshRenderer, world-space</summary>
        private void BuildDecals(Transform world)
        {
            // 24 independent quads in one mesh, drawn by a single renderer.
            decalMesh = new Mesh { name = "elyDaywardRings" };
            decalMesh.MarkDynamic();                                    // re-written on each stamp and fade
            dV = new Vector3[Decals * 4]; dC = new Color32[Decals * 4];
            var uv = new Vector2[Decals * 4]; var ti = new int[Decals * 6];
            for (int d = 0; d < Decals; d++)
            {
                // UVs 0,0 ; 0,1 ; 1,1 ; 1,0
                uv[d * 4] = new Vector2(0f, 0f); uv[d * 4 + 1] = new Vector2(0f, 1f); uv[d * 4 + 2] = new Vector2(1f, 1f); uv[d * 4 + 3] = new Vector2(1f, 0f);
                // Two triangles per quad: corners 0,1,2 and 0,2,3.
                ti[d * 6] = d * 4; ti[d * 6 + 1] = d * 4 + 1; ti[d * 6 + 2] = d * 4 + 2; ti[d * 6 + 3] = d * 4; ti[d * 6 + 4] = d * 4 + 2; ti[d * 6 + 5] = d * 4 + 3;
                // An age far above 20 s keeps every unused slot at alpha 0 in TickDecals.
                decalBorn[d] = -999f;                                   // nothing stamped: alpha byte 0
            }
            decalMesh.vertices = dV; decalMesh.uv = uv; decalMesh.colors32 = dC; decalMesh.triangles = ti;
            decalMesh.bounds = new Bounds(Vector3.zero, new Vector3(400f, 4f, 400f));

            var ring = RingTexture();
            decalMat = FxArt.Ready
                ? FxArt.Mat(ring, false, 3f, 0.35f, 1f, 1f, 0.2f, 0f, true)
                : Art.NewFadeMat("white", Color.white, false);
            decalMat.name = "ely_works_flowerring";
            // Parented to the world, not to the beast, so rings stay where they were stamped.
            var go = new GameObject("flowerRings"); go.transform.SetParent(world, false);
            go.AddComponent<MeshFilter>().sharedMesh = decalMesh;
            var mr = go.AddComponent<MeshRenderer>();               // NO collider
            mr.sharedMaterial = decalMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }

        /// <summary>ely_works_flowerring, 32x32 Point-filtered: seven distinct hollow petal rings,
        /// from the art assets or drawn at runtime.</summary>
        private static Texture2D RingTexture()
        {
            // Cached statically; an art texture is preferred, else one is drawn from RingTexel.
            if (ringTex) return ringTex;
            var art = ArtAssets.Texture("ely_works_flowerring");
            if (art) return ringTex = art;
            ringTex = Art.MakeTex("ely_works_flowerring", 32, 32, RingTexel, true);
            ringTex.filterMode = FilterMode.Point;
            return ringTex;
        }

        /// <summary>
        /// Seven petal centres sit on a circle of radius 0.34 around the texture centre. Red is 1
        /// within 0.06 of the nearest centre, 0.55 within 0.09, else 0; green is hash noise. Texel
        /// (26,16) gives px = 0.328, py = 0.016, about 0.02 from the first centre, so red = 1.
        /// </summary>
        private static Color RingTexel(int x, int y)
        {
            float px = (x + 0.5f) / 32f - 0.5f, py = (y + 0.5f) / 32f - 0.5f;
            float d = float.MaxValue;
            for (var i = 0; i < 7; i++)
            {
                float a = i * Mathf.PI * 2f / 7f;
                float dx = px - Mathf.Cos(a) * 0.34f, dy = py - Mathf.Sin(a) * 0.34f;
                d = Mathf.Min(d, dx * dx + dy * dy);       // the blossom centres — the brightest rings
            }
            return new Color(d < 0.0036f ? 1f : d < 0.0081f ? 0.55f : 0f, Art.Hash(x, y, 1890), 0f, 1f);
        }

        // ============================================================== per frame ==

        private void Evaluate(float t, out Mode m, out Vector3 p, out Vector3 dir, out float u, out float s)
        {
            // Maps the clock second t to mode, ground position, heading, unfold amount u and path
            // distance s; every output is set on each branch.
            Vector3 hill = MapLayout.ElyGrazingHill;
            u = 0f; s = 0f;
            // With the rule off the beast only walks, looping the day path forever.
            if (!ElyRule.On) { s = t * DaySpeed; m = Mode.Walk; p = At(MapLayout.ElyDayPath, dayCum, dayLen, s, out dir); return; }
            // Clamping keeps rise between 1020 and 1061, so even the latest Rise (1061 + 4) ends
            // by LoopAt.
            float rise = Mathf.Clamp(1020f + ElyClock.FrontSecs(hill), 1020f, 1061f);
            float kneel = 1680f + ElyClock.DawnSecs(hill);

            if (t < ToHillAt)                    // Walk the day path from the start
            { s = t * DaySpeed; m = Mode.Walk; p = At(MapLayout.ElyDayPath, dayCum, dayLen, s, out dir); return; }
            if (t < LieAt)                       // last seconds: the same day path up to the hill
            { m = Mode.ToHill; float s0 = Mathf.Repeat(930f * DaySpeed, dayLen); s = Mathf.Lerp(s0, dayLen, (t - ToHillAt) / (LieAt - ToHillAt));
              // Staying 0.01 short of the end keeps At from wrapping back to the start.
              p = At(MapLayout.ElyDayPath, dayCum, dayLen, Mathf.Min(s, dayLen - 0.01f), out dir); return; }

            // From here the body stands on the hill, facing along the day path's last segment.
            At(MapLayout.ElyDayPath, dayCum, dayLen, dayLen - 0.01f, out dir); p = hill; s = dayLen;
            if (t < rise) { m = Mode.Lie; return; }
            // With rise at 1030, t = 1032 gives u = 0.5.
            if (t < rise + UnfoldSecs) { m = Mode.Rise; u = (t - rise) / UnfoldSecs; return; }
            if (t < LoopAt) { m = Mode.Stand; u = 1f; return; }
            if (t < LoopEnd)                     // the night loop
            { m = Mode.Loop; u = 1f; s = (t - LoopAt) / (LoopEnd - LoopAt) * nightLen;
              p = At(MapLayout.ElyNightLoop, nightCum, nightLen, s, out dir); return; }
            At(MapLayout.ElyNightLoop, nightCum, nightLen, nightLen - 0.01f, out dir); p = hill;
            // After the loop it stands on the hill again until kneel, then Shrink takes u from 1
            // to 0 over 2 s and Rest leaves u at 0, so only the day body shows.
            if (t < kneel) { m = Mode.Kneel; u = 1f; return; }
            if (t < kneel + ShrinkSecs) { m = Mode.Shrink; u = 1f - (t - kneel) / ShrinkSecs; return; }
            m = Mode.Rest;
        }

        private void Update()
        {
            // Nothing runs off Elysium, so no pose or effect carries over.
            if (World.Map != MapId.Elysium) return;
            float dt = Time.deltaTime;
            double now = ElyClock.Now();
            float t = ElyClock.TAt(now);
            int cyc = ElyClock.CycleAt(now);
            Evaluate(t, out mode, out pos, out Vector3 dir, out tallU, out pathS);
            transform.position = pos;
            float want = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            // Turns toward the travel heading at 30 degrees per second on the loop and 90
            // otherwise.
            yaw = Mathf.MoveTowardsAngle(yaw, want, Mathf.Max(dt, 0f) * (mode == Mode.Loop ? 30f : 90f));
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);

            // the two bodies cross over on the one smoothstep
            float u = tallU, w = u * u * (3f - 2f * u);
            bool day = w < 0.55f, tall = w > 0.02f;
            if (dayRoot.gameObject.activeSelf != day) dayRoot.gameObject.SetActive(day);
            if (shellRoot.gameObject.activeSelf != tall) shellRoot.gameObject.SetActive(tall);
            if (day) PoseDay(t);
            if (tall) PoseShell(t, dt, w);
            // rendering filter only — the flower's light already fades with `u`.
            if (flowerR && tall) { bool need = MobilePerf.RenderTier < 3; if (flowerR.enabled != need) flowerR.enabled = need; }

            TickDecals(dt);

            // trailborn + night footfalls + their puffs
            var player = Player.I;
            // Resetting nextFoot makes Footfalls start fresh from the current time once the player
            // is alive again; puffs wait until then too.
            if (!player || player.ghost || player.dead) { nextFoot = int.MinValue; return; }
            Trailborn(player, cyc, dt);
            Footfalls(player, t, cyc);
            TickPuffs();
        }

        // — the day body poses ---------------------------------------
        private void PoseDay(float t)
        {
            bool walking = mode == Mode.Walk || mode == Mode.ToHill;
            // In Lie the body sinks over the first 3 s after 970; during Rise it stays fully sunk.
            float gone = mode == Mode.Lie ? Mathf.Clamp01((t - LieAt) / 3f) // the early shrink
                : mode == Mode.Rise ? 1f : 0f;
            // The walk bob is at most 0.04 m and repeats every 0.55 m of path.
            dayBody.localPosition = new Vector3(0f, DayHip - gone * 0.75f + (walking ? Mathf.Abs(Mathf.Sin(pathS / 0.55f * Mathf.PI)) * 0.04f : 0f), 0f);
            for (int l = 0; l < 6; l++)
            {
                // Legs swing up to 24 degrees either way, in the two groups set by LegPhase.
                float sw = walking ? Mathf.Sin(pathS / 0.55f * Mathf.PI + LegPhase[l]) * 24f : 0f;
                // Fully sunk adds 72 degrees, folding the legs under the body.
                dayLeg[l].localRotation = Quaternion.Euler(sw + gone * 72f, 0f, 0f); // folds its legs under
            }
            // the scale-Y fold into its body: scale, not a new mesh
            if (mode == Mode.Rise || mode == Mode.Shrink)
            {
                // During Rise, u = 0.3 gives k = 0.46; the 0.05 floor is reached once u passes
                // about 0.53.
                float k = 1f - Mathf.Clamp01(tallU * 1.8f);
                dayRoot.localScale = new Vector3(1f, Mathf.Max(0.05f, k), 1f);
            }
            else if (dayRoot.localScale.y != 1f) dayRoot.localScale = Vector3.one;

            // A ring every 1.6 m of walking; the absolute difference also fires when s jumps at a
            // path wrap.
            if ((walking) && Mathf.Abs(pathS - lastStampS) >= 1.6f)
            {
                lastStampS = pathS;
                // Alternates 0.6 m to the right and left of the root.
                Stamp(transform.position + transform.right * ((decalNext & 1) == 0 ? 0.6f : -0.6f));
            }
        }

        // — the tall body ----------------------------------
        private void PoseShell(float t, float dt, float e)
        {
            animAcc += dt;
            // Skips the rebuild unless 1/15 s has passed or the weight has changed since the last
            // colour write.
            if (animAcc < 1f / 15f && Mathf.Abs(e - shownU) < 0.001f) return;  // posed at 15 fps, not every frame
            animAcc = 0f;

            // (d) stand and grow — the whole body rides 1.35 → 10.5 on the one curve
            float axis = Mathf.Lerp(1.35f, TallHip, e);
            if (mode == Mode.Kneel) axis = 8.3f;
            float climb = axis - TallHip;
            for (int i = 0; i < sStatic; i++) { var v = sBaseV[i]; sV[i] = new Vector3(v.x, v.y + climb, v.z); }

            // (e) the gait clock, frozen outside the loop
            float ph = mode == Mode.Loop ? (t - LoopAt) / Cfg("ely.tall.every", 2.4f, 2.0f, 3.0f) * Mathf.PI : lastPhase;
            lastPhase = ph;
            for (int l = 0; l < 6; l++)
            {
                Vector3 h = HipDay[l];
                // The tall hips spread wider than the day ones, 1.6 times sideways and 1.3 times
                // lengthwise.
                var hip = new Vector3(h.x * 1.6f, axis, h.z * 1.3f);
                float step = mode == Mode.Loop ? Mathf.Sin(ph + LegPhase[l]) : 0f;
                // Feet lift only in the half of the cycle where the cosine is positive, up to 1.2
                // m.
                float lift = mode == Mode.Loop ? Mathf.Max(0f, Mathf.Cos(ph + LegPhase[l])) : 0f;
                // Feet splay outward as e grows; at e = 1 a front leg at x = -0.62 lands at x =
                // -2.98.
                var foot = new Vector3(h.x * 4.2f * e + h.x * 0.6f, lift * 1.2f, h.z * 2.1f + step * 1.6f);
                Tube(sStatic + l * 16, hip, foot, 0.32f, 0.14f);
            }
            shellMesh.vertices = sV;
            shellMesh.normals = sN;

            if (flowerT) flowerT.localPosition = flowerBase + new Vector3(0f, climb, 0f);

            // Colours are written only when e has moved, dimming the shell to 15 percent and the
            // flower to 10 percent as it folds.
            if (Mathf.Abs(e - shownU) > 0.001f)
            {
                shownU = e;
                Color cc = new Color(0.94f, 0.84f, 0.70f) * Mathf.Lerp(0.15f, 1f, e); // dims as it folds
                shellMat.SetColor("_BaseColor", new Color(cc.r, cc.g, cc.b, 1f));
                Color fc = new Color(1f, 0.96f, 0.84f) * Mathf.Lerp(0.10f, 1f, e);
                flowerMat.SetColor("_BaseColor", new Color(fc.r, fc.g, fc.b, 1f));
            }
        }

        /// <summary>one posed tube slot, 16 vertices</summary>
        private void Tube(int b0, Vector3 a, Vector3 b, float ra, float rb)
        {
            // A zero-length leg falls back to pointing straight down.
            Vector3 axis = (b - a); if (axis.sqrMagnitude < 1e-6f) axis = Vector3.down;
            Vector3 n = axis.normalized;
            Vector3 fwd = n;
            // Crosses with +x when the leg is near vertical, so the side vector never collapses.
            Vector3 side = Vector3.Cross(fwd, Mathf.Abs(fwd.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
            Vector3 up2 = Vector3.Cross(n, side);
            // Four flat faces around the axis; each face's four vertices share one normal, the
            // average of its two edge directions.
            for (int g = 0; g < 4; g++)
            {
                float ang = g * Mathf.PI * 0.5f, anh = ang + Mathf.PI * 0.5f;
                Vector3 s = side * Mathf.Cos(ang) + up2 * Mathf.Sin(ang), sh = side * Mathf.Cos(anh) + up2 * Mathf.Sin(anh);
                int q = b0 + g * 4;
                sV[q] = a + s * ra; sV[q + 1] = b + s * rb; sV[q + 2] = b + sh * rb; sV[q + 3] = a + sh * ra;
                Vector3 nn = (s + sh).normalized;
                sN[q] = nn; sN[q + 1] = nn; sN[q + 2] = nn; sN[q + 3] = nn;
            }
        }

        /// <summary>
        /// Front, middle and back pairs, left then right; used for both bodies, scaled for the tall
        /// one.
        /// </summary>
        private static readonly Vector3[] HipDay = { // the six leg attachments
            new Vector3(-0.62f, 0f, 1.25f), new Vector3(0.62f, 0f, 1.25f), new Vector3(-0.68f, 0f, 0f), new Vector3(0.68f, 0f, 0f),
            new Vector3(-0.62f, 0f, -1.25f), new Vector3(0.62f, 0f, -1.25f) };
        /// <summary>
        /// Legs 0, 3 and 4 step opposite legs 1, 2 and 5, forming two alternating tripods.
        /// </summary>
        private static readonly float[] LegPhase = { 0f, Mathf.PI, Mathf.PI, 0f, 0f, Mathf.PI };

        // — (c) decals ----------------------------------------------------------
        private static readonly Color32 Bloom = new Color32(232, 240, 255, 0);

        /// <summary>a rotated 1.8m ring quad on the ground at +0.035, fading out over 20s</summary>
        private void Stamp(Vector3 at)
        {
            // Takes the next slot, overwriting the oldest ring once all 24 are in use.
            int d = decalNext; decalNext = (decalNext + 1) % Decals;
            decalBorn[d] = Time.time;
            const float h = 0.90f;
            // Each slot gets its own fixed turn of d * 0.83 radians; h is half the quad's side.
            float cs = Mathf.Cos(d * 0.83f) * h, sn = Mathf.Sin(d * 0.83f) * h;
            // Set just above the ground plane at height 0.035.
            at.y = 0.035f;
            dV[d * 4]     = at + new Vector3(-cs + sn, 0f, -sn - cs);
            dV[d * 4 + 1] = at + new Vector3(-cs - sn, 0f, -sn + cs);
            dV[d * 4 + 2] = at + new Vector3( cs - sn, 0f,  sn + cs);
            dV[d * 4 + 3] = at + new Vector3( cs + sn, 0f,  sn - cs);
            decalMesh.vertices = dV;
        }

        private void TickDecals(float dt)                 // ~5 updates per second, world-space
        {
            // Fades run five times per second, not every frame.
            if ((decalAcc += dt) < 0.2f) return;
            decalAcc = 0f;
            float now = Time.time; bool dirty = false;
            for (int d = 0; d < Decals; d++)
            {
                float age = now - decalBorn[d];
                // Alpha ramps up over 0.25 s and falls linearly to 0 at 20 s: age 0.1 gives 80,
                // age 10 gives 100.
                byte a = age < 0f || age > 20f ? (byte)0
                         : (byte)Mathf.RoundToInt(200f * Mathf.Clamp01(1f - age / 20f) * Mathf.Clamp01(age * 4f)); // quick fade-in, slow fade-out
                // Only slots whose alpha changed are rewritten, and the mesh is uploaded only if
                // any did.
                if (dC[d * 4].a != a) { var c = new Color32(Bloom.r, Bloom.g, Bloom.b, a); dC[d * 4] = c; dC[d * 4 + 1] = c; dC[d * 4 + 2] = c; dC[d * 4 + 3] = c; dirty = true; }
            }
            if (dirty) decalMesh.colors32 = dC;
        }

        // — (f) Trailborn, day walk only ----------------------------
        private int trailCycle = int.MinValue;

        private void Trailborn(Player p, int cyc, float dt)
        {
            // Dawnlight is given only while the day body walks.
            if (mode != Mode.Walk && mode != Mode.ToHill) return;
            // A new cycle restores the full budget.
            if (trailCycle != cyc) { trailCycle = cyc; trailUsed = 0f; }
            float secs = Cfg("ely.ward.secs", 10f, 0f, 20f);
            // With the budget at 0 nothing is ever given.
            if (trailUsed >= secs) return;
            Vector3 pp = p.Pos;                 // inside a 4u radius of where it walked in the last metres
            bool near = false;
            // Checks seven points at 4 m steps behind the body, covering the last 24 m of its
            // walk.
            for (int i = 0; i < 7 && !near; i++)
            {
                Vector3 d; Vector3 at = At(MapLayout.ElyDayPath, dayCum, dayLen, pathS - i * 4f, out d);
                float dx = pp.x - at.x, dz = pp.z - at.z;
                near = dx * dx + dz * dz <= 4f * 4f;
            }
            if (!near) return;
            // Caps the last slice so the total never exceeds the budget.
            float give = Mathf.Min(dt, secs - trailUsed);
            trailUsed += give;
            // The rate is dl / secs per second, so a full budget adds up to dl per cycle: defaults
            // 10 / 10 give 1 per second.
            ElyRule.GiveDawnlight(p, Cfg("ely.ward.dl", 10f, 0f, 10f) / Mathf.Max(1f, secs) * give, TrailSource);
            // Heals 1 percent of max health per second while near.
            if (p.hp < p.maxHp) p.Heal(p.maxHp * 0.01f * give, false);
        }

        // — (g) footfalls, night loop only, no fall damage -
        private int nextFoot = int.MinValue;
        /// <summary>
        /// Cycle number that nextFoot belongs to.
        /// </summary>
        private int footCycle = int.MinValue;
        /// <summary>
        /// Four pending puff slots; a time of 0 marks a free slot.
        /// </summary>
        private readonly Vector3[] puffAt = new Vector3[4]; private readonly float[] puffT = new float[4];

        private void Footfalls(Player p, float t, int cyc)
        {
            // Leaving the loop resets nextFoot, so the next loop starts from its current time.
            if (mode != Mode.Loop) { nextFoot = int.MinValue; return; }
            float every = Cfg("ely.tall.every", 2.4f, 2.0f, 3.0f);
            float lead = Cfg("ely.tall.warn", 1.4f, 1.2f, 2.0f);
            // the last foot whose warning has started by `t`
            int need = Mathf.FloorToInt((t + lead - LoopAt) / every) - 1;
            // On the first pass of a cycle, feet whose warnings already began are skipped, not
            // fired late.
            if (footCycle != cyc || nextFoot == int.MinValue) { footCycle = cyc; nextFoot = need + 1; }
            while (nextFoot <= need)
            {
                int f = nextFoot++;
                float when = LoopAt + every * (f + 1);
                // Feet that would land after the loop ends are consumed without effect.
                if (when >= LoopEnd) continue;
                // where the left+right front pair stand at `when`: its travel tangent, offset sideways
                Vector3 dd; Vector3 c = At(MapLayout.ElyNightLoop, nightCum, nightLen, (when - LoopAt) / (LoopEnd - LoopAt) * nightLen, out dd);
                Vector3 perp = new Vector3(dd.z, 0f, -dd.x);
                c += perp * ((f & 1) == 0 ? 2.5f : -2.5f); c.y = 0f;
                // Feet more than 45 m from the player are consumed without any effect.
                float ddx = c.x - p.Pos.x, ddz = c.z - p.Pos.z; if (ddx * ddx + ddz * ddz > 45f * 45f) continue;
                // Warning time is at least 0.2 s.
                float wait = Mathf.Max(0.2f, when - t);
                if (Cfg("ely.tall", 1f, 0f, 1f) >= 0.5f && Hurts(c))    // never at the waymark or the camp
                {
                    float r = Cfg("ely.tall.r", 3.5f, 2.5f, 4.5f);
                    Zone z = World.ZoneAt(c);
                    // Damage scales with the zone's max level, or the player's level if no zone:
                    // level 10 gives (15 + 45) * 0.5 = 30.
                    float dmg = (15f + (z != null ? z.maxLvl : p.level) * 4.5f) * Cfg("ely.tall.dmg", 0.5f, 0f, 0.8f);
                    Vector3 at = c;
                    // The landing callback captures this foot's position, radius and damage.
                    Telegraph.Circle(at, r, wait, Telegraph.EnemyColor, () => Land(at, r, dmg)).cancelOnStun = false;
                }
                else QueuePuff(c, wait);   // wards & camp: visible, harmless, silent
            }
        }

        /// <summary>
        /// A foot hurts only on walkable ground more than 30 m from the first zone point and more
        /// than 22 m from the camp.
        /// </summary>
        private static bool Hurts(Vector3 c)
        {
            if (!World.Walkable(c)) return false;
            Vector3 w = MapLayout.ElyZones[0], camp = MapLayout.ElyCamp;
            float dw = (c.x - w.x) * (c.x - w.x) + (c.z - w.z) * (c.z - w.z);
            float dc = (c.x - camp.x) * (c.x - camp.x) + (c.z - camp.z) * (c.z - camp.z);
            return dw > 30f * 30f && dc > 22f * 22f;
        }

        /// <summary>
        /// Dust and sound always play on Elysium; damage needs a living player outside a safe zone
        /// within r horizontally.
        /// </summary>
        private static void Land(Vector3 c, float r, float dmg)
        {
            // Returns if the map changed before the telegraph finished.
            if (World.Map != MapId.Elysium) return;
            Fx.Dust(c, Mathf.Max(4, Mathf.RoundToInt(12 * MobilePerf.FxScale)), 3.5f, new Color(0.62f, 0.56f, 0.68f, 0.8f));
            Sfx.PlayAt("thud", c, 0.5f, 0.08f);
            var p = Player.I;
            if (!p || p.dead || p.ghost || World.InSafeZone(p.Pos)) return;
            float ddx = p.Pos.x - c.x, ddz = p.Pos.z - c.z;
            if (ddx * ddx + ddz * ddz > r * r || dmg <= 0f) return;
            p.Damage(new Hit { amount = dmg, unblockable = true, element = Element.Physical,
                dir = Vector3.up, knock = 3f, sfx = "" });
        }

        private void QueuePuff(Vector3 c, float lead)
        {
            // Uses the first free slot; if all four are busy the puff is dropped.
            for (int i = 0; i < puffT.Length; i++)
                if (puffT[i] <= 0f) { puffAt[i] = c; puffT[i] = Time.time + lead; return; }
        }

        private void TickPuffs()
        {
            float now = Time.time;
            // A due puff frees its slot and plays a smaller dust burst than a real landing.
            for (int i = 0; i < puffT.Length; i++)
                if (puffT[i] > 0f && now >= puffT[i])
                { puffT[i] = 0f; Fx.Dust(puffAt[i], Mathf.Max(3, Mathf.RoundToInt(8 * MobilePerf.FxScale)), 2.5f, new Color(0.62f, 0.56f, 0.68f, 0.7f)); }
        }

        /// <summary>
        /// Reads a live config value by key, passing the default and its low and high bounds.
        /// </summary>
        private static float Cfg(string k, float d, float lo, float hi) { return LiveConfig.F(k, d, lo, hi); }

        private void OnDestroy() { if (I == this) I = null; }
    }
}
