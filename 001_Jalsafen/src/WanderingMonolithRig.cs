using UnityEngine;

namespace Jalsafen
{
// The Wandering Monolith — a tablet that walks on iron legs of its own. No head, no animal
// read, only a drift that hovers like lore has weight, and an eye that flares where the
// casing opens at the front. Three moods: drift (floating, still), a hover that lifts when it
// strafes or prepares, and a topple — upright then tipping forward until it is lying flat.
// The rig is odd on purpose: every other body here is a fluid blob you can imagine losing
// its bones; this one holds a keynote silhouette and keeps it.
//
// Procedural silhouette, hand-painted iridium paper and a violet drift glow.
public class WanderingMonolithRig : FluidRig
{
    const float FrontEdge = 0.66f;

    public LodeBody authoredBody;
    bool ascended;
    bool corePink;
    public void SetWeightState(bool asc, bool pink)
    {
        // Entering or leaving the ascended state forces corePink to match. Ascended always implies
        // pink, so the early return below only skips the call when nothing changed.
        if (ascended != asc) { ascended = asc; LodeKit.SetAscended(authoredBody, asc); corePink = asc; }
        pink |= asc;
        if (pink == corePink) return;
        corePink = pink;
        if (pink) LodeKit.SetCore(authoredBody, LodeKit.Pink, 1.15f);
        else LodeKit.ResetCore(authoredBody);
    }

    // Set by the Guardian (level) while it is raising one of its tablets into place; the
    // monolith trembles in proportion (0..1), then holds lifted.
    public float prepShake;
    // Hover height the Guardian wants this frame (world metres above home), and whether the
    // rig should drop back to the ground (false while it is being raised or carried).
    public float liftTarget;
    public bool dropping;

    // Topple: 0 upright, 1 tipped to lie flat on its long edge. Ease-in via a squared curve so
    // it looks like lore falling with weight, not a slab snapping over.
    public float topple;
    // How far the base slides back as it topples, set by the boss.
    public float shift;

    Transform lift;     // the hover group — its height is the single signal everything reads
    Transform body;      // the tilting/toppling group
    Transform ring;      // the drifting relic ring
    Transform shadow;
    Vector3 ringHome;
    bool authored;

    float liftNow, liftVel, toppleNow, ringAng;
    protected override bool Fluid => true;
    float shake, landKick;
    bool near = true; float nearT, poseAcc; long poseBeat;
    bool prewarming;
    bool facetsThrown;
    bool frozenSettled;
    bool wasLow = true;
    Spring tiltX, tiltZ, sq;

    static Mesh slabMesh;
    static Mesh seamMesh;
    static Mesh rubbleMesh;
    static Mesh shadowMesh;

    // Profile rows per tower: {y, xOuter, xInner, zMax, halfWidth, halfThickness}.
    static readonly float[,] Left = {
        { 0f, -0.1f, -1.3f, 0.62f, 0.22f, 0.05f },
        { 0.3f, -0.1f, -1.44f, 0.68f, 0.3f, 0.07f },
        { 3.2f, -0.1f, -1.32f, 0.62f, 0.3f, 0.07f },
        { 4.9f, -0.12f, -1.18f, 0.56f, 0.27f, 0.06f },
        { 5.8f, -0.14f, -1.06f, 0.5f, 0.24f, 0.05f },
    };
    static readonly float[,] Right = {
        { 0f, 0.1f, 1.28f, 0.6f, 0.22f, 0.05f },
        { 0.3f, 0.1f, 1.42f, 0.67f, 0.3f, 0.07f },
        { 2.9f, 0.1f, 1.3f, 0.61f, 0.3f, 0.07f },
        { 4.2f, 0.12f, 1.2f, 0.56f, 0.27f, 0.06f },
        { 4.95f, 0.14f, 1.1f, 0.52f, 0.24f, 0.05f },
    };

    public static WanderingMonolithRig Build(Transform parent, float scale, bool corrupted)
    {
        var go = new GameObject("WanderingMonolithRig"); go.transform.SetParent(parent, false);
        var r = go.AddComponent<WanderingMonolithRig>();
        r.s = scale;
        r.root = CreatureRig.Pivot(go.transform, Vector3.zero, "root");
        r.lift = CreatureRig.Pivot(r.root, Vector3.zero, "lift");
        r.body = CreatureRig.Pivot(r.lift, Vector3.zero, "body");
        // The authored body is used only when it really loaded as authored. Any partial result is
        // destroyed so the procedural meshes do not stack on top of it.
        LodeBody auth = ArtAssets.TryMesh("lodestar_wanderingmonolith_body", out _)
            ? LodeKit.Build(r.body, 133, scale, corrupted ? 4 : 0) : null;
        if (auth != null && auth.authored && auth.root)
        {
            r.authoredBody = auth;
            r.authored = true;
            r.ring = auth.Get("ring0");
            if (r.ring) r.ringHome = r.ring.localPosition;
        }
        else
        {
            if (auth != null && auth.root) Object.DestroyImmediate(auth.root.gameObject);
            BuildMeshes();
            Color tint = corrupted ? new Color(.8f, .64f, 1f) : Color.white;
            var slabMat = LodeKit.SurfaceGlow("lode_ivory", tint, Art.Hex("b26eff"), Keel);
            var ivoryMat = LodeKit.Surface("lode_porcelain", tint);
            var goldMat = Art.Mat("lode_gold", new Color(.91f, .86f, .76f), new Color(.2f, .15f, .04f), Keel);
            var ironMat = LodeKit.Surface("lode_iron", tint);
            var demonMat = LodeKit.Surface("lode_magnetite", tint);
            var seamMat = LodeKit.Glow(corrupted ? Art.Hex("7a3ad0") : Art.Hex("9466ff"), 1.2f);
            var eyeMat = LodeKit.Glow(corrupted ? Art.Hex("c08aff") : Art.Hex("cdbcff"), 1.6f);

            var slab = Art.MeshObject("slab", slabMesh, new[] { slabMat, goldMat, ironMat, ivoryMat }, r.body, Vector3.zero, true);
            slab.transform.localScale = Vector3.one * scale;
            // The outline width is divided by at least Keel, so small scales cannot inflate it. At
            // scale 1 it is 0.0675.
            var outlineMesh = Mathf.Max(Keel, scale);
            Art.AddOutline(slab, 0.18f * 0.375f / outlineMesh);
            Art.MeshObject("seam", seamMesh, new[] { seamMat, eyeMat }, r.body, Vector3.zero, false).transform.localScale = Vector3.one * scale;

            r.ring = CreatureRig.Pivot(r.body, new Vector3(0, 1.55f, 0) * scale, "ring0");
            r.ringHome = r.ring.localPosition;
            var rub = Art.MeshObject("rubble", MobilePerf.RenderTier >= 2 ? rubbleLite : rubbleMesh,
                new[] { ivoryMat, demonMat, seamMat }, r.ring, Vector3.zero, false);
            rub.transform.localScale = Vector3.one * scale;
        }

        if (!shadowMesh)
        {
            var m = new MeshBuilder(); m.DiscUV(1f, 20, 0f);
            shadowMesh = m.Build("lodeMonoShadow");
        }
        var sh = Art.MeshObject("shadow", shadowMesh, Art.UnlitMat("disc", new Color(.06f, .03f, .12f, .5f), true), r.root, new Vector3(0, 0.05f, 0), false);
        sh.GetComponent<Renderer>().receiveShadows = false; // disc sits under its own feet
        r.shadow = sh.transform;
        // The shadow starts at zero scale and is grown by Animate once the rig lifts.
        r.shadow.localScale = Vector3.zero;
        return r;
    }

    // --- Mesh construction — authored profiles lofted into a watertight slab ------------
    // Cross-sections ride x = width (to the flank), z = depth from back (-) to front (+),
    // about a foot axis at x,z = 0. Body mesh is local (feet at y = 0).
    // Each tower is splayed: rotated in the x/y plane about a point 0.1 off the centre line,
    // 2.5° for the left tower and -3.5° for the right one.
    static Vector3 Splay(Vector3 p, int side)
    {
        float a = (side < 0 ? 2.5f : -3.5f) * Mathf.Deg2Rad; // this leg's inward warp
        float c = Mathf.Cos(a), s = Mathf.Sin(a);
        // Rotation is about x = side*0.1, the inner edge of each tower, not about the centre line.
        float px = p.x - side * 0.1f;
        return new Vector3(px * c - p.y * s + side * 0.1f, px * s + p.y * c, p.z);
    }

    // One leg's cross-section ring for a profile row. Row data: {y, xOuter, xInner, zMax,
    // halfWidth, halfThickness}. The outer edge is bevelled; the front edge point sits a
    // Keel fraction of the way from the outer to the inner side.
    const float Keel = 0.30f;
    const float Bevel = 0.27f;

    static Vector3[] HalfRing(float[,] prof, int row, int side, float shrink = 1f)
    {
        float y = prof[row, 0], xO = prof[row, 1], xI = prof[row, 2], zMax = prof[row, 3];
        float hw = prof[row, 4], ht = prof[row, 5];
        // Points keep their orientation when the outline flips sides; only xO/xI and
        // their bevel corners trade places.
        float ioDir = xI > xO ? 1f : -1f;
        // With Keel = 0.3, for xO -0.1 and xI -1.3 the front point sits at x = -0.46.
        float mid = xO + (xI - xO) * Keel; // front edge moved onto the keel plane
        var ring = new[] {
            new Vector3(xO, y, zMax - Bevel), new Vector3(mid, y, zMax + ht),
            new Vector3(xI - ioDir * hw, y, zMax), new Vector3(xI, y, zMax - hw),
            new Vector3(xI, y, -(zMax - hw)), new Vector3(xI - ioDir * hw, y, -zMax),
            new Vector3(mid, y, -(zMax + ht)), new Vector3(xO, y, -(zMax - Bevel)),
        };
        // The shrink is applied before Splay so that the cap is scaled in unsplayed row space and
        // then splayed exactly like the other rows.
        if (shrink != 1f)
        {
            // Shrink about the stance centre.
            float cxx = (xO + xI) * 0.5f;
            for (int k = 0; k < 8; k++)
                ring[k] = new Vector3(cxx + (ring[k].x - cxx) * shrink, y, ring[k].z * shrink);
        }
        for (int k = 0; k < ring.Length; k++) ring[k] = Splay(ring[k], side);
        return ring;
    }

    static void Half(MeshBuilder m, float[,] prof, int side, float topInner, float topOuter)
    {
        int rows = prof.GetLength(0);
        var sect = new Vector3[rows + 1][];
        for (int i = 0; i < rows; i++)
        {
            sect[i] = HalfRing(prof, i, side);
        }
        // The cap reuses the top row at 84% size and is raised per point, so the top slopes from
        // topInner to topOuter.
        var cap = HalfRing(prof, rows - 1, side, 0.84f);
        for (int k = 0; k < 8; k++)
        {
            float e = (k == 0 || k == 7) ? 0f : ((k == 1 || k == 6) ? Keel : 1f);
            cap[k].y += Mathf.Lerp(topInner, topOuter, e) - prof[rows - 1, 0]
                + (k == 1 || k == 6 ? 0.06f : 0f); // knife-edge outer edges stay above the outer keel
        }
        sect[rows] = cap;
        float bx = (prof[rows - 1, 1] + prof[rows - 1, 2]) * 0.5f;
        LodeMonoGeo.Loft(m, sect, Splay(new Vector3(bx, 2.6f, 0f), side), 0, 3, 0.4f);
    }

    static void BuildMeshes()
    {
        // The meshes are shared across every instance. Every mesh, including both rubble meshes,
        // is built in this single pass.
        if (slabMesh) return;
        var sm = new MeshBuilder().Tex(32);
        Half(sm, Left, -1, 5.98f, 6.58f); // left tower stands a little taller
        Half(sm, Right, 1, 5.78f, 5.18f);
        sm.Sub(3);
        sm.Blob(new Vector3(-0.85f, 7.15f, Keel), new Vector3(0.26f, 0.20f, 0.26f), 50, 0.25f, false);
        sm.Blob(new Vector3(-1.75f, 6.85f, -0.20f), new Vector3(0.18f, 0.14f, 0.18f), 51, 0.25f, false);
        sm.Blob(new Vector3(0.95f, 6.10f, 0.25f), new Vector3(0.22f, 0.17f, 0.22f), 52, 0.25f, false);
        sm.Blob(new Vector3(1.80f, 5.50f, -0.15f), new Vector3(0.16f, 0.12f, 0.16f), 53, 0.25f, false);
        sm.Sub(1);
        // The truss where the two towers meet: a band across both towers under the
        // plateau, four keel fins at its corners and a post on each outer flank.
        LodeMonoGeo.Band(sm, -1.46f, 1.5f, -0.7f, 0.7f, Keel, 3.72f, 4.08f, 0.075f);
        // The fins sit at x = ±0.72 and z = ±0.84, one at each corner of the band.
        for (int side = -1; side <= 1; side += 2)
            for (int face = -1; face <= 1; face += 2)
                sm.Box(new Vector3(side * 0.72f, 3.9f, face * 0.84f), new Vector3(0.085f, 0.66f, 0.085f)); // keel fins
        sm.Box(new Vector3(-1.62f, 3.9f, 0f), new Vector3(0.085f, 0.46f, 0.085f));
        sm.Box(new Vector3(1.66f, 3.9f, 0f), new Vector3(0.085f, 0.46f, 0.085f));

        // --- Lore charm: an inscription hanging off the rig on a strap, a small plaque
        // under it and a punched eyelet below.
        var tagT = new Vector3(-0.72f, 3.7f, 0.86f); var tagB = tagT + Vector3.down * 1.05f;
        sm.Box((tagT + tagB) * 0.5f, new Vector3(0.045f, 1.05f, 0.045f)); // strap
        sm.Blob(tagB, new Vector3(0.17f, 0.11f, 0.17f), 4, 0f, false); // plaque, thin across the arc
        LodeMonoGeo.Spike(sm, tagB + Vector3.down * 0.05f, Vector3.down, 0.17f, 0.47f, 6, 0f); // punched eyelet
        // The eye: an eight-pointed star of alternating long and short rays on the right
        // tower's front face, each ray drawn back to a point behind the face.
        Vector3 ej = Splay(new Vector3(0.62f, 2.45f, FrontEdge), 1);
        Vector3 ea = ej - Vector3.forward * 0.8f;
        for (int k = 0; k < 8; k++)
        {
            float th = Mathf.PI * k / 4f;
            float r = (k % 2 == 0) ? 0.42f : 0.2f; // ray length
            float hw = (k % 2 == 0) ? 0.085f : 0.06f; // ray half width
            var er = new Vector3(Mathf.Sin(th), Mathf.Cos(th), 0); // star-centre space
            var et = new Vector3(Mathf.Cos(th), -Mathf.Sin(th), 0);
            var ec = ej + Vector3.forward * 0.07f; // clear of the casing's own outline faces
            var ep = ej + er * r + Vector3.forward * 0.02f;
            LodeMonoGeo.Tri(sm, ec, ej + et * hw + er * 0.07f, ep, ea);
            LodeMonoGeo.Tri(sm, ec, ep, ej - et * hw + er * 0.07f, ea);
        }

        // --- Shelf studs: a low band across both towers, studs up each tower's front
        // corners mirrored onto the back face, and one stud on each outer flank.
        sm.Sub(2);
        LodeMonoGeo.Band(sm, -1.46f, 1.46f, -0.7f, 0.7f, Keel, 0.96f, 1.22f, 0.06f);
        var studs = new[] {
            new Vector3(-0.55f, 2.2f, 0.76f), new Vector3(-0.6f, 2.95f, 0.74f), new Vector3(-0.66f, 4.75f, 0.68f), // left tower
            new Vector3(0.66f, 1.55f, 0.74f), new Vector3(0.62f, 3.35f, 0.72f),                                       // right tower
        };
        foreach (var h in studs)
        {
            int xs = h.x < 0 ? -1 : 1;
            LodeMonoGeo.Stud(sm, Splay(h, xs), Vector3.forward, 0.20f, 0.13f);
            // Each front stud is mirrored to the back face 0.2 higher so the two faces do not line
            // up.
            LodeMonoGeo.Stud(sm, Splay(new Vector3(h.x, h.y + 0.2f, -h.z), xs), Vector3.back, 0.20f, 0.13f);
        }
        LodeMonoGeo.Stud(sm, Splay(new Vector3(-1.38f, 2.6f, 0), -1), Vector3.left, 0.2f, 0.13f);
        LodeMonoGeo.Stud(sm, Splay(new Vector3(1.36f, 2.3f, 0), 1), Vector3.right, 0.2f, 0.13f);

        slabMesh = sm.Build("lodeMonolithSlab");

        var sym = new MeshBuilder().Tex(32);
        // Second mesh: a plateau lofted between the towers, a fan of spikes over it and
        // four spurs off its front and back.
        sym.Sub(0);
        var pl = new[] { 0.12f, 1.4f, 2.6f, 3.9f, 5.0f, 5.7f };
        var plateau = new Vector3[pl.Length][];
        for (int i = 0; i < pl.Length; i++)
        {
            float wx = Splay(new Vector3(-0.1f, pl[i], 0), -1).x + 0.04f;
            float wz = Splay(new Vector3(0.1f, pl[i], 0), 1).x - 0.04f;
            plateau[i] = new[] {
                new Vector3(wx, pl[i], -0.34f), new Vector3(wz, pl[i], -0.34f), // straight sides: the truss
                new Vector3(wz, pl[i], 0.34f), new Vector3((wx + wz) * 0.5f, pl[i], 0.39f), new Vector3(wx, pl[i], 0.34f), // keel notch — the line stays unbroken
            };
        }
        LodeMonoGeo.Loft(sym, plateau, new Vector3(0, 3.0f, 0), 0, 0, 2f); // a real shelf, not a sliver
        var spikes = new[] {
            new Vector3(-0.16f, 1f, 0.06f), new Vector3(0.5f, 1f, 0.3f), new Vector3(-0.55f, 0.9f, -0.3f),
            new Vector3(0.08f, 1f, 0.6f), new Vector3(0.75f, 1f, -0.2f), new Vector3(-0.7f, 1f, 0.25f),
        };
        var spikeLen = new float[] { 1.95f, 1.25f, 1.1f, 0.85f, 0.8f, 0.7f };
        var spikeR = new float[] { 0.32f, 0.23f, 0.21f, 0.18f, 0.17f, 0.16f };
        for (int i = 0; i < spikes.Length; i++) LodeMonoGeo.Spike(sym, new Vector3(0.05f, 5.3f, 0), spikes[i], spikeR[i], spikeLen[i], 5, 0.4f * i);
        LodeMonoGeo.Spike(sym, new Vector3(0.02f, 2.75f, 0.32f), new Vector3(-0.3f, 0.45f, 1f), 0.17f, 0.72f, 5, 0); // counterweight spur
        LodeMonoGeo.Spike(sym, new Vector3(0.02f, 1.35f, 0.32f), new Vector3(0.25f, 0.35f, 1f), 0.14f, 0.55f, 5, 0); // lower gilded brace spur
        LodeMonoGeo.Spike(sym, new Vector3(0.02f, 2.15f, -0.32f), new Vector3(0.25f, 0.4f, -1f), 0.15f, 0.62f, 5, 0f);
        LodeMonoGeo.Spike(sym, new Vector3(0.02f, 4.75f, -0.32f), new Vector3(-0.2f, 0.5f, -1f), 0.14f, 0.6f, 5, 0f);
        sym.Sub(1);
        // The seams: a zig-zag rib on the front and back of the plateau, one quad per span
        // between successive seam heights.
        var seam = new[] { 0.3f, 0.95f, 1.6f, 2.25f, 2.9f, 3.6f, 4.35f, 4.95f, 5.55f };
        for (int i = 0; i + 1 < seam.Length; i++)
        {
            for (int side = -1; side <= 1; side += 2)
            {
                // The rib's offset alternates sign each span and drifts from -0.02 to 0.06 with
                // height, which is what makes the zig-zag.
                float ra = Mathf.Lerp(-0.02f, 0.06f, seam[i] / 6f) + (i % 2 == 0 ? -0.05f : 0.05f);
                float rb = Mathf.Lerp(-0.02f, 0.06f, seam[i + 1] / 6f) + (i % 2 == 0 ? 0.05f : -0.05f);
                var a = new Vector3(ra, seam[i], side * 0.4f);
                var b = new Vector3(rb, seam[i + 1], side * 0.4f);
                var t = Vector3.Cross(b - a, Vector3.forward).normalized * 0.045f;
                LodeMonoGeo.QuadN(sym, a - t, a + t, b + t, b - t, new Vector3(0, 0, side));
            }
        }

        seamMesh = sym.Build("lodeMonolithSeam");

        // Rubble: ~40 tumbled blocks in a tight ring over the shelves (the sibling of the
        // wraith pearls). Lower render tiers swap in the 18-block mesh.
        rubbleMesh = Rubble(40, "lodeMonolithRubble");
        rubbleLite = Rubble(18, "lodeMonolithRubbleLite");
    }

    static Mesh rubbleLite;

    static Mesh Rubble(int n, string name)
    {
        var m = new MeshBuilder().Tex(32);
        for (int i = 0; i < n; i++)
        {
            float v = Art.Hash(i, 3, 41);
            float ang = Mathf.PI * 2 * i / n + (v - 0.5f) * 0.1f; // jittered ring: blocks orbit over everything
            float rad = 2.0f + 0.32f * Art.Hash(i, 4, 41);
            float yy = 0.26f * (Art.Hash(i, 5, 41) - 0.5f);
            float sz = 0.12f + 0.2f * Mathf.Pow(Art.Hash(i, 6, 41), 1.5f);
            // The lite mesh uses fewer blocks, so they are made 30% larger to keep the ring
            // reading as full.
            float sc = n < 30 ? 1.3f : 1f;
            sz *= sc;
            // Material shares are about 68% submesh 0, 27% submesh 1 and 5% submesh 2.
            m.Sub(v < 0.68f ? 0 : v < 0.95f ? 1 : 2);
            m.Blob(new Vector3(Mathf.Cos(ang) * rad, yy, Mathf.Sin(ang) * rad),
                new Vector3(sz * 1.15f, sz * .75f, sz), 700 + i, 0.25f, false);
        }
        return m.Build(name);
    }

    protected override void Animate(float dt)
    {
        // A zero or negative dt means the animation is frozen. Prewarm runs once per freeze, and
        // frozenSettled rearms it only after a positive dt arrives. The prewarming flag is cleared
        // in finally, so an exception cannot leave the pose throttle bypassed.
        if (dt <= 0)
        {
            if (!frozenSettled)
            {
                frozenSettled = true;
                prewarming = true;
                try { Prewarm(); }
                finally { prewarming = false; }
            }
            return;
        }
        if (!prewarming) frozenSettled = false;
        // Distance to the player is re-checked every 0.5 s, not every frame. 324 is 18 squared, so
        // "near" means within 18 m. With no player present the rig counts as near.
        if ((nearT -= dt) <= 0) { nearT = .5f; var pl = Player.I; near = !pl || (pl.Pos - transform.position).sqrMagnitude < 324f; }
        if (!prewarming)
        {
            poseAcc += dt;
            float rate = LodeQuality.RigRate(near);
            // Poses are only computed on beats that the quality rate allows. Skipped frames
            // accumulate in poseAcc, and the step that runs uses all of that time capped at 0.1 s,
            // so a long stall cannot throw the springs or the fall.
            if (!AnimClock.Due(poseAcc, rate, ref poseBeat, 0.07f)) return;
            dt = Mathf.Min(poseAcc, 0.1f);
            poseAcc = 0f;
        }
        // Track runs before the death check so shared state stays updated while shattering.
        Track(dt);
        if (deadPose) { Shatter(dt); return; }

        // --- Hover & drop — eases toward the target while rising or holding; a drop falls
        // under 46 m/s² until it reaches the ground.
        float target = Mathf.Max(0, liftTarget) * s;
        // Falling is only taken while above the target; once it is reached, or whenever dropping
        // is false, the eased branch takes over. Rising therefore always eases and never falls
        // upward.
        if (dropping && liftNow > target)
        {
            liftVel -= 46f * dt; liftNow += liftVel * dt;
            // Clamping here keeps the fall from overshooting below the target and zeroes the
            // velocity so the next drop starts from rest.
            if (liftNow <= target) { liftNow = target; liftVel = 0f; }
        }
        else
        {
            float lk = 1 - Mathf.Exp(-dt * 3.2f);
            float prev = liftNow; liftNow = Mathf.Lerp(liftNow, target, lk);
            // Velocity is back-derived from the eased step so that a later drop begins from the
            // current vertical speed instead of from zero. The floor of 1e-4 guards a near-zero
            // dt.
            liftVel = (liftNow - prev) / Mathf.Max(dt, 1e-4f);
        }
        bool low = liftNow < 0.15f * s;
        // The landing squash fires only on the frame the rig crosses under 0.15*s, never while it
        // stays low, because wasLow starts true. A rig that spawns on the ground does not kick.
        if (low && !wasLow) { landKick = 1; sq.Kick(-6f); }
        wasLow = low;
        if (landKick > 0) landKick = Mathf.Max(0, landKick - dt * 3f);
        float liftSq = sq.Step(0f, 2.4f, 0.35f, dt);
        // The idle bob only runs above 0.2*s, so a grounded rig does not bob through the floor.
        float hover = liftNow > .2f * s ? Mathf.Sin(t * 2.1f) * .12f * s : 0;

        // --- Prep shake (Guardian) — hashed jitter, stepped 30 times a second.
        shake = Mathf.MoveTowards(shake, Mathf.Clamp01(prepShake), dt * 6f);
        // The frame index changes 30 times a second, so both hashes, and with them the jitter,
        // hold steady for a full step instead of buzzing every frame. Below 0.01 the shake is
        // dropped entirely.
        int st = Mathf.FloorToInt(t * 30f);
        float sx = shake > 0.01f ? (Art.Hash(st, 7, 3) - 0.5f) * 0.08f * shake * s : 0;
        float sz = shake > 0.01f ? (Art.Hash(st, 9, 3) - 0.5f) * 0.08f * shake * s : 0;
        lift.localPosition = new Vector3(sx, liftNow + hover, sz);

        // Movement tilt: velocity leans the casing, damped to a fifth while it is near the
        // ground; the knockback flinch rides its own term.
        float poseK = liftNow > .3f * s ? 1f : .2f;
        float xDeg = tiltX.Step(Mathf.Clamp(lvel.z * 1.4f, -8f, 8f) * poseK, 1.1f, .5f, dt);
        float zDeg = tiltZ.Step(Mathf.Clamp(-lvel.x * 1.4f, -8f, 8f) * poseK + flinch * 3f, 1.1f, .5f, dt);

        // --- Topple — eases toward the wanted amount, tipping forward till flat.
        float want = Mathf.Clamp01(topple);
        // Rises at 4.5 per second but settles back at only 1.5 per second, so from flat (1) it
        // takes about 0.67 s to stand upright again while tipping over fully takes about 0.22 s.
        // The rotation squares the amount: at toppleNow 0.5 the forward lean is 22.5°, not 45°.
        toppleNow = want > toppleNow ? Mathf.Min(want, toppleNow + dt * 4.5f) : Mathf.Max(want, toppleNow - dt * 1.5f);
        var lean = Quaternion.Euler(toppleNow * toppleNow * 90f + xDeg, 0f, zDeg);
        // The forward lean pivots about the front edge; the base slides back by shift as
        // it comes down.
        Vector3 fwd = new Vector3(0, 0, FrontEdge * s);
        // Rotating about the origin would swing the front edge; subtracting the rotated offset
        // keeps the point at FrontEdge*s fixed, so the casing tips over that edge instead of its
        // feet. With s = 1 and a 90° lean, fwd (0,0,0.66) maps to (0,-0.66,0), giving ped =
        // (0,0.66,0.66).
        Vector3 ped = fwd - lean * fwd;
        ped.z -= shift * Mathf.SmoothStep(0, 1, toppleNow);
        body.localPosition = ped + Vector3.up * liftSq * 0.05f * s;
        body.localRotation = lean;
        body.localScale = new Vector3(1 - liftSq * 0.02f, 1 + liftSq * 0.03f, 1 - liftSq * 0.02f);

        // The relic ring counter-rotates to hold altitude; it tightens as it rises.
        if (ring)
        {
            // Reaches 1 at a height of 4*s. At full height the ring is 6% smaller and sits 0.6*s
            // lower.
            float up = Mathf.Clamp01(liftNow / (4f * s));
            // The authored ring only cancels the body lean and keeps its own authored spin, so
            // ringAng is left untouched.
            if (authored) ring.localRotation = Quaternion.Inverse(lean);
            else
            {
                // The angle wraps at 360 so it does not grow without bound. The spin speed is
                // 18°/s at rest, up to 108°/s at full height, plus 60°/s at full shake.
                ringAng = Mathf.Repeat(ringAng + (18f + up * 90f + shake * 60f) * dt, 360f);
                ring.localRotation = Quaternion.Inverse(lean) * Quaternion.Euler(13f + up * 8f, 0, 7f) * Quaternion.Euler(0, ringAng, 0);
            }
            ring.localScale = Vector3.one * (1f + landKick * .25f - up * .06f);
            // It sinks toward the slab the higher it drifts: the relic being spent on the
            // rising mass.
            ring.localPosition = ringHome + Vector3.down * up * 0.6f * s;
        }

        if (shadow)
        {
            float up = Mathf.Clamp01(liftNow / (1.2f * s));
            // The shadow grows in over the first 1.2*s of lift and is hidden under 1% of that. At
            // full lift with liftNow = 2 and s = 1 its scale is 2.44.
            shadow.localScale = Vector3.one * (up > 0.01f ? (2.2f + liftNow * 0.12f) * s * up : 0f);
        }
    }

    // No dissolve: the mass sinks, shrinks and throws its facets.
    void Shatter(float dt)
    {
        if (!facetsThrown)
        {
            facetsThrown = true;
            LodeDeathParts.IvoryFacets(authoredBody, transform.position);
        }
        // The shatter eases out over 1.1 s. Facets are thrown only once, and the ring swells to
        // 2.6 times its size while the body sinks 2.2*s.
        float e = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(deathT / 1.1f));
        liftNow = Mathf.MoveTowards(liftNow, 0f, dt * 12f);
        lift.localPosition = new Vector3(0f, liftNow - e * 2.2f * s, 0f);
        body.localRotation = Quaternion.Euler(toppleNow * 90f + e * 8f, 0f, e * 14f);
        body.localScale = Vector3.one * Mathf.Lerp(1f, 0.6f, e);
        if (ring) ring.localScale = Vector3.one * (1f + e * 1.6f);
        if (shadow) shadow.localScale = Vector3.zero;
    }
}
}
