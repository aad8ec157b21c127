/*
 * Builds and animates a procedural rig for four enemy kinds (a chest, a door, a paper crane and a
 * statue), each with a day form and a night form authored as pivot poses and part amounts in an
 * ElySpec.Rig. Build creates the pivot hierarchy and parts, caches each pivot's transform at su 0
 * and su 1, resolves named pivot and part indices, then adds kind-specific extras such as rivets,
 * a tide strip, a ground shadow and outline meshes. Animate runs at a throttled rate and picks one
 * of three poses: a reveal pose sampled along su, a death pose, or the live pose. For the live
 * pose, a per-kind method adds gait and reaction offsets on top of a freshly reset pose, and
 * Animate then writes the root position, rotation and squash. The public fields are inputs read
 * while posing; knock and lash are consumed once used.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    public sealed class ElyDoorRig : FluidRig
    {
        /// <summary>
        /// Set after the first pose is written; from then on, Animate ignores zero-dt calls unless
        /// qaSu is active.
        /// </summary>
        bool elyPosed0;

        /// <summary>
        /// Inputs read on posed frames. The chest reads wake, swallow and stacks. The door reads
        /// shut, fallen, seeps, knock and lash. The crane reads rising and diving. The statue reads
        /// frozen, stand, dashing and crouch. Every kind reads hop through the root arc.
        /// </summary>
        public bool  wake;
        public bool  swallow;
        public float hop;
        public int   stacks;
        public bool  shut;
        public bool  fallen;
        public int   seeps;
        /// <summary>
        /// Consumed by Door, which kicks the swing spring by knock * 260 and then zeroes it.
        /// </summary>
        public float knock;
        /// <summary>
        /// Consumed by Door while the tide is visible: it stretches the tide to 9.5 m, which then
        /// eases back toward 6 m.
        /// </summary>
        public float lash;
        public bool  rising;
        public bool  diving;
        public bool  frozen;
        public bool  halved;
        public bool  stand;
        public bool  dashing;
        public float crouch;

        /// <summary>
        /// Peak root lift for hop at 1. For example, hop 0.5 gives 1.2 * sin(45°) ≈ 0.85.
        /// </summary>
        public float arcHeight = 1.2f;
        /// <summary>
        /// Negative means off. At any value of 0 or more, Animate hands that su to QaPose and skips
        /// all live posing, even on zero-dt calls.
        /// </summary>
        public float qaSu = -1f;

        Enemy     owner;
        EnemyKind kind;
        ElySpec.Rig spec;
        ElyBody   body;

        // ---- pivots ----------------------------------------------------------
        Transform[] piv;
        /// <summary>
        /// When the spec carries no pivot track, both copies hold the authored joint with zero
        /// euler and unit scale, so the day and night poses match.
        /// </summary>
        Vector3[] dP; Vector3[] nP;          // joint at su 0 and su 1
        Vector3[] dE; Vector3[] nE;          // euler at su 0 and su 1
        Vector3[] dS; Vector3[] nS;          // scale at su 0 and su 1

        // ---- parts -----------------------------------------------------------
        Transform[] part;
        /// <summary>
        /// Scale each part returns to, multiplied by its amount. An amount of 0.5 halves the part
        /// on all axes.
        /// </summary>
        Vector3[]   partBase;                // authored local scale
        float[]     partDay;                 // part amount at each plateau
        float[]     partNight;
        /// <summary>
        /// Mirrors the part's activeSelf so SetPart calls SetActive only when visibility actually
        /// changes.
        /// </summary>
        bool[]      partOn;                  // last activeSelf we set

        Transform cDay;
        /// <summary>
        /// True only when pivotTrack holds at least n * 21 * 9 values; otherwise PoseFace never
        /// samples and always uses the cached endpoints.
        /// </summary>
        bool      tracks;                    // the pivot block is a form we sample
        bool      partTracks;                // likewise the parts block
        Transform cNight;

        /// <summary>
        /// Anchor, outline mesh and local offset handed to ElyDoorHush.Want on frames when the rig
        /// stands lit in its night form.
        /// </summary>
        Transform hushAnchor;
        Mesh      hushMesh;
        Vector3   hushPos;

        /// <summary>
        /// seed lies in [0, 2π). It offsets sine phases and Hash inputs so neighbouring rigs do not
        /// move in step.
        /// </summary>
        float seed, poseAcc;
        float top;        // visual height, this frame
        float phase;      // gait phase
        float travel;     // distance travelled, metres
        float senseT;     // next world query
        /// <summary>
        /// Grows only while the owner is dawnstruck and drops to 0 otherwise. The chest fades its
        /// awake amount out over the first 3 s.
        /// </summary>
        float dawnT;      // seconds since ElyDawnstruck latched
        float flickerT;
        /// <summary>
        /// Passed by reference to AnimClock.Due together with poseAcc to decide which calls
        /// actually pose.
        /// </summary>
        long  poseBeat;

        // What Hush needs this frame, cached by the query.
        bool lit, placed;

        bool fromStand;

        /// <summary>
        /// Holds the su of the reveal in progress and is reset to -1 by each live frame. A death
        /// whose lastSu is strictly between 0 and 1 freezes that reveal pose.
        /// </summary>
        float lastSu = -1f;
        float scaleBase = 1f;
        /// <summary>
        /// Stays -1 outside a reveal, so the first ShowFx call of the next reveal clears fxBits.
        /// </summary>
        float lastShowU = -1f;
        /// <summary>
        /// Bit 1 and bit 2 mark the one-shot reveal effects that have already fired in the current
        /// reveal.
        /// </summary>
        int   fxBits;

        // ===================================================================
        // Build
        // ===================================================================

        public static ElyDoorRig Build(Transform parent, Enemy owner, ElySpec.Rig spec, float scale, bool corrupted)
        {
            // The rig object keeps its local transform under parent. The root pivot below it
            // carries the scale, so pivots stay in authored, unscaled units.
            var go = new GameObject("ElyDoorRig");
            go.transform.SetParent(parent, false);
            var rig = go.AddComponent<ElyDoorRig>();

            rig.owner   = owner;
            rig.kind    = spec.kind;
            rig.spec    = spec;
            rig.s       = scale;
            rig.scaleBase = scale;
            // A random phase in [0, 2π), shared by every sine and Hash that should differ between
            // rigs.
            rig.seed    = UnityEngine.Random.value * 6.2832f;
            // The first chest breath comes when t reaches a value between 1 and 4.
            rig.breathNext = 1f + UnityEngine.Random.value * 3f;

            rig.root = CreatureRig.Pivot(go.transform, Vector3.zero, "root");
            rig.root.localScale = Vector3.one * scale;

            // Every per-pivot array is sized n. A spec without pivots yields empty arrays, and the
            // later loops do nothing.
            int n = spec.pivots != null ? spec.pivots.Length : 0;
            rig.piv  = new Transform[n];
            rig.dP = new Vector3[n]; rig.nP = new Vector3[n];
            rig.dE = new Vector3[n]; rig.nE = new Vector3[n];
            rig.dS = new Vector3[n]; rig.nS = new Vector3[n];

            // The track is sampled only if it is long enough for every pivot; a short array falls
            // back to the authored joints for the whole rig.
            rig.tracks = n > 0 && spec.pivotTrack != null && spec.pivotTrack.Length >= n * 21 * 9;

            for (int i = 0; i < n; i++)
            {
                var pv = spec.pivots[i];
                Transform par = rig.root;
                // Only earlier pivots are searched. A parent listed after its child, or a name
                // that matches nothing, leaves the pivot on root.
                if (!string.IsNullOrEmpty(pv.parent))
                    for (int j = 0; j < i; j++)
                        if (spec.pivots[j].name == pv.parent) { par = rig.piv[j]; break; }

                rig.piv[i] = CreatureRig.Pivot(par, pv.joint, pv.name);

                // Both endpoints are sampled once here. Rest poses, death and the statue head
                // later read these caches instead of resampling.
                if (rig.tracks)
                {
                    ElySpec.SamplePivot(ref spec, i, 0f, out rig.dP[i], out rig.dE[i], out rig.dS[i]);
                    ElySpec.SamplePivot(ref spec, i, 1f, out rig.nP[i], out rig.nE[i], out rig.nS[i]);
                }
                else
                {
                    rig.dP[i] = rig.nP[i] = pv.joint;
                    rig.dE[i] = rig.nE[i] = Vector3.zero;
                    rig.dS[i] = rig.nS[i] = Vector3.one;
                }
            }

            // ---------------- parts ------------------------------------------
            int np = spec.parts != null ? spec.parts.Length : 0;
            rig.part      = new Transform[np];
            rig.partBase  = new Vector3[np];
            rig.partDay   = new float[np];
            rig.partNight = new float[np];
            rig.partOn    = new bool[np];

            // The parts track needs at least np * 21 values; otherwise the fixed group rule below
            // sets the amounts.
            rig.partTracks = np > 0 && spec.partTrack != null && spec.partTrack.Length >= np * 21;

            for (int i = 0; i < np; i++)
            {
                var pi = spec.parts[i];
                Transform host = null;
                // A part whose pivot name matches no pivot is hosted on root.
                for (int j = 0; j < n; j++)
                    if (spec.pivots[j].name == pi.pivot) { host = rig.piv[j]; break; }
                if (!host) host = rig.root;

                var g = ElyKit.PartAuthored(host, pi, spec.surface);

                rig.part[i]     = g;
                rig.partBase[i] = g ? g.localScale : Vector3.one;
                // Without a track, group 2 starts hidden by day and group 1 hidden by night, and
                // every other part shows at amount 1 in both forms.
                rig.partDay[i]  = rig.partTracks ? ElySpec.SamplePart(ref spec, i, 0f) : (pi.group == 2 ? 0f : 1f);
                rig.partNight[i]= rig.partTracks ? ElySpec.SamplePart(ref spec, i, 1f) : (pi.group == 1 ? 0f : 1f);
                // Seeded from the real activeSelf, so the first SetPart compares against what
                // PartAuthored actually produced.
                rig.partOn[i]   = g && g.gameObject.activeSelf;
            }

            // Index must run before CrackAnchor, Corrupt and BuildExtras, because they all read
            // the pivot and part indices it fills.
            rig.Index();
            rig.CrackAnchor();
            if (corrupted) rig.Corrupt();
            rig.BuildExtras();

            // With no owner, the body is found on a parent instead.
            rig.body = owner ? ElyKit.BodyOf(owner) : go.GetComponentInParent<ElyBody>();
            if (rig.body) rig.body.tracked = true;

            rig.top = spec.heightDay * scale;
            // The night form is chosen when the owner is in night and not unturned. The chest
            // instead starts closed through ChestApply, with its keyhole at amount 1.
            bool nightFace = owner && owner.elyNight && !owner.elyUnturned;
            if (rig.kind == EnemyKind.SleepingCoffer) rig.ChestApply(0f, 0f, 0f, 0f, 0f, 1f);
            else rig.PoseFace(nightFace ? 1f : 0f, true);
            return rig;
        }

        // ---------------- hookups ---------------------------------------------

        int P(string n)
        {
            // Linear search that returns the first pivot with that exact name, or -1 when there is
            // none or the spec has no pivots.
            if (spec.pivots != null)
                for (int i = 0; i < spec.pivots.Length; i++)
                    if (spec.pivots[i].name == n) return i;
            return -1;
        }

        /// <summary>
        /// Part keys are prefixed with the spec stem, so Pa("keyhole") matches the part keyed
        /// spec.stem followed by "_keyhole".
        /// </summary>
        int Pa(string suffix)
        {
            if (spec.parts == null) return -1;
            string k = spec.stem + "_" + suffix;
            for (int i = 0; i < spec.parts.Length; i++)
                if (spec.parts[i].key == k) return i;
            return -1;
        }

        void Index()
        {
            // Kinds not listed leave every index at -1, and every reader checks for a value of 0
            // or more before use.
            switch (kind)
            {
                case EnemyKind.SleepingCoffer:
                    iBody   = P("body");    iLid = P("lid");
                    iLegs   = P("n_legs");  iTongue = P("n_tongue");
                    pKeyhole = Pa("keyhole"); pLegs = Pa("n_legs"); pSeam = Pa("n_seam"); pTongue = Pa("n_tongue");
                    break;
                case EnemyKind.Doorwarden:
                    iFootL = P("foot_l"); iFootR = P("foot_r"); iDoor = P("door"); iKey = P("keystone");
                    pSky = Pa("n_sky");
                    break;
                case EnemyKind.Papercrane:
                    // The pivot named "nr" is both iNR and the second neck entry, so the neck
                    // hinge also moves the crane's hush anchor and night eye.
                    iSheet = P("sheet"); iNR = P("nr");
                    iEast  = new[]{ P("el"), P("er") }; iWest = new[]{ P("wl"), P("wr") };
                    iNeck  = new[]{ P("nl"), P("nr") }; iTail = new[]{ P("sl"), P("sr") };
                    pFire  = new[]{ Pa("n_fire_n"), Pa("n_fire_e"), Pa("n_fire_s"), Pa("n_fire_w") };
                    break;
                case EnemyKind.VigilStatue:
                    iHips = P("hips");  iTorso = P("body");  iHead = P("head");
                    iArmL = P("arm_l"); iArmR = P("arm_r");
                    iThighL = P("thigh_l"); iThighR = P("thigh_r");
                    iShinL  = P("shin_l");  iShinR  = P("shin_r");
                    break;
            }
        }

        // A "mask" hook the form didn't author is added on a pivot of its own.
        void CrackAnchor()
        {
            // The hook is added only when the spec lacks a "mask" pivot and the host pivot exists.
            // The statue never gets one.
            if (P("mask") >= 0) return;
            if (kind == EnemyKind.SleepingCoffer && iLid >= 0)
                CreatureRig.Pivot(piv[iLid], new Vector3(0f, 0.12f, 0.77f), "mask");
            else if (kind == EnemyKind.Doorwarden && iDoor >= 0)
                CreatureRig.Pivot(piv[iDoor], new Vector3(0.56f, 0.65f, -0.0059999973f), "mask");
            else if (kind == EnemyKind.Papercrane && iSheet >= 0)
                CreatureRig.Pivot(piv[iSheet], new Vector3(0f, 0.05f, 0.044f), "mask");
        }

        // Corruption marks: a ribbon for the day form, an eye for the night form.
        void Corrupt()
        {
            // Each mark falls back to root when its host pivot is missing. The statue places both
            // marks on its head pivot.
            Transform a, b; Vector3 pa, pb; float wide;
            switch (kind)
            {
                case EnemyKind.SleepingCoffer:
                    a = iLid >= 0 ? piv[iLid] : root; pa = new Vector3(0f, 0.12f, 0.93f); wide = 1f;
                    b = iBody >= 0 ? piv[iBody] : root; pb = new Vector3(0.12f, 0.15f, 0.48f); break;
                case EnemyKind.Doorwarden:
                    a = iDoor >= 0 ? piv[iDoor] : root; pa = new Vector3(0.56f, 0.65f, 0.16f); wide = 0.52f;
                    b = iKey >= 0 ? piv[iKey] : root; pb = new Vector3(0f, -0.06f, 0.25f); break;
                case EnemyKind.Papercrane:
                    a = iSheet >= 0 ? piv[iSheet] : root; pa = new Vector3(0f, 0.04f, 0.18f); wide = 0.26f;
                    b = iNR >= 0 ? piv[iNR] : root; pb = new Vector3(0.05f, 0.016f, 0.1f); break;
                default:
                    a = iHead >= 0 ? piv[iHead] : root; pa = new Vector3(0f, 0.02f, 0.21f); wide = 0.3f;
                    b = a; pb = new Vector3(0f, -0.08f, 0.21f); break;
            }
            // Both marks are created active. Corruption later shows exactly one of them once it
            // runs with an su.
            cDay   = ElyKit.Part(a, "ely_corrupt_ribbon", 1f, "obsidian",
                                 new Vector3(wide, 0.05f, 0.05f), pa);
            cNight = ElyKit.Part(b, "ely_corrupt_eye4", 1f, "core",
                                 new Vector3(0.05f, 0.05f, 0.02f), pb);
        }

        // ---------------- extras the pivots don't cover ----------------------

        // The chest's three rivets, shown one per stack.
        Transform[] rivets;
        /// <summary>
        /// Mesh and material are static, so all chests share one rivet mesh and material, built by
        /// the first chest with a lid.
        /// </summary>
        static Mesh rivetMesh;
        static Material rivetMat;
        /// <summary>
        /// -1 means no rivets were built. ChestRest touches the rivets only when the wanted count
        /// differs from this.
        /// </summary>
        int rivetsShown = -1;
        /// <summary>
        /// Starting at -9 puts breath far above 1 for small t, so the lid stays still until
        /// breathNext first fires.
        /// </summary>
        float breathAt = -9f;
        const float ChestRise = 0.24f;
        /// <summary>
        /// Lid opening in degrees for a fully awake chest; ChestShow also settles to it when a
        /// reveal does not end dormant.
        /// </summary>
        const float LidAwake = 34f;
        float breathNext;
        float aw;                   // 0 absent, 1 awake
        float puffNext;

        Spring sFlap, sChew;
        Spring sDoor, sSway;
        Spring sBank;

        // Door — the tide and the shut lid, on top of the shared pose.
        float shutK;
        float fallK, tideLen, tideYaw;
        Transform tideT; MeshRenderer tideOuter, tideInner;
        static Mesh tideOuterMesh, tideInnerMesh;
        /// <summary>
        /// 20 slots cover 2 layers × 5 levels × moving or still, indexed by TideMat.
        /// </summary>
        static readonly Material[] tideMats = new Material[20];
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int ScrollId    = Shader.PropertyToID("_Scroll");

        // Crane — hinges, flap timing, bank.
        int[] iEast, iWest, iNeck, iTail;
        int[] pFire;
        /// <summary>
        /// spinA is the night sheet spin in degrees; airY is the night height offset; glideT and
        /// flapT alternate the day gliding and flapping.
        /// </summary>
        float spinA, airY, glideT, flapT;
        float flicker = 1f;

        // Statue — shadow, stand-up, crouch and lean.
        Transform shadowT;
        static Mesh shadowMesh;
        static Material shadowMat;
        float standK;
        float crouchK;
        float leanX;
        float dustNext;
        Spring sLean;

        /// <summary>
        /// One outline per kind, built lazily in HushMesh and indexed 0 to 3.
        /// </summary>
        static Mesh[] hushMeshes;

        /// <summary>
        /// Height of the visual body this frame, scaled. Death reports 0.
        /// </summary>
        public float VisualTop { get { return top; } }

        /// <summary>
        /// Every index starts at -1 so that all guards treat pivots a kind does not use as absent.
        /// </summary>
        int iBody = -1, iLid = -1, iLegs = -1, iTongue = -1;
        int pKeyhole = -1, pLegs = -1, pSeam = -1, pTongue = -1;
        int iFootL = -1, iFootR = -1, iDoor = -1, iKey = -1, pSky = -1;
        int iSheet = -1, iNR = -1;
        int iHips = -1, iTorso = -1, iHead = -1, iArmL = -1, iArmR = -1;
        int iThighL = -1, iThighR = -1, iShinL = -1, iShinR = -1;

        /// <summary>
        /// Last level * 2 + still pair applied to the tide renderers; -1 forces the first
        /// assignment.
        /// </summary>
        int tideKey = -1;

        void BuildExtras()
        {
            // Each case sets hushAnchor, hushPos and hushMesh. A kind not listed keeps a null
            // anchor, and Hush then does nothing.
            switch (kind)
            {
                case EnemyKind.SleepingCoffer:
                    if (iLid >= 0)
                    {
                        // Rivets are created only when the lid pivot exists, so rivets stays null
                        // otherwise and ChestRest skips it.
                        if (!rivetMesh) rivetMesh = ElyKit.BoxMesh(new Vector3(0.07f, 0.07f, 0.03f));
                        if (!rivetMat) rivetMat = FluidRig.Glow(Art.Hex("e0b04a"), 0.9f);
                        rivets = new Transform[3];
                        for (int i = 0; i < 3; i++)
                        {
                            // The rivets sit at x -0.2, 0 and 0.2 across the lid front and start
                            // hidden.
                            var g = Art.MeshObject("ely_chest_rivet" + i, rivetMesh, rivetMat, piv[iLid],
                                new Vector3(-0.2f + 0.2f * i, 0.16f, 0.935f), false);
                            g.SetActive(false);
                            rivets[i] = g.transform;
                        }
                        rivetsShown = 0;
                    }
                    // hushPos is in the anchor's local space; a missing pivot puts the outline
                    // relative to root.
                    hushAnchor = iBody >= 0 ? piv[iBody] : root;
                    hushPos = new Vector3(0f, 0.41f, -0.016f);
                    hushMesh = HushMesh(0);
                    break;
                case EnemyKind.Doorwarden:
                    BuildTide();
                    hushAnchor = iKey >= 0 ? piv[iKey] : root;
                    hushPos = new Vector3(0f, 0.09f, 0.249f);
                    hushMesh = HushMesh(1);
                    break;
                case EnemyKind.Papercrane:
                    hushAnchor = iNR >= 0 ? piv[iNR] : root;
                    hushPos = new Vector3(0.0525f, 0f, 0.18f);
                    hushMesh = HushMesh(2);
                    break;
                case EnemyKind.VigilStatue:
                    BuildShadow();
                    hushAnchor = iHead >= 0 ? piv[iHead] : root;
                    hushPos = new Vector3(0f, 0.01f, 0.205f);
                    hushMesh = HushMesh(3);
                    break;
            }
        }

        // Outline planks: a rectangle for the chest, a hexagon for the others.
        static Mesh HushMesh(int k)
        {
            // The first caller builds each outline; later rigs of any kind reuse the cached mesh.
            if (hushMeshes == null) hushMeshes = new Mesh[4];
            if (hushMeshes[k]) return hushMeshes[k];

            var mb = new MeshBuilder().Tex(32);
            const float plank = 0.022f;
            // The chest outline is four planks 0.022 thick framing a rectangle of about 1.32 by
            // 0.93 in the XZ plane.
            if (k == 0)
            {
                mb.Box(new Vector3(0f, 0f, 0.465f),  new Vector3(1.3219999f, plank, plank));
                mb.Box(new Vector3(0f, 0f, -0.465f), new Vector3(1.3219999f, plank, plank));
                mb.Box(new Vector3(0.65f, 0f, 0f),   new Vector3(plank, plank, 0.93f));
                mb.Box(new Vector3(-0.65f, 0f, 0f),  new Vector3(plank, plank, 0.93f));
            }
            else
            {
                // Hexagon radii per kind: 0.2 by 0.17 for the door, 0.085 by 0.1 for the crane,
                // and 0.085 by 0.21 for the statue.
                float rx = k == 1 ? 0.2f : 0.085f;
                float ry = k == 2 ? 0.1f : k == 1 ? 0.17f : 0.21f;
                bool flat = k == 2;
                for (int i = 0; i < 6; i++)
                {
                    // Vertices lie every 60°. Each edge becomes a plank lengthened by one plank
                    // width so the corners close.
                    float a0 = i * Mathf.PI / 3f;
                    float a1 = (i + 1) * Mathf.PI / 3f;
                    var p0 = new Vector3(Mathf.Cos(a0) * rx, Mathf.Sin(a0) * ry, 0f);
                    var p1 = new Vector3(Mathf.Cos(a1) * rx, Mathf.Sin(a1) * ry, 0f);
                    var mid = (p0 + p1) * 0.5f;
                    var edge = p1 - p0;
                    float ang = Mathf.Atan2(edge.y, edge.x) * Mathf.Rad2Deg;
                    // The crane's hexagon lies in the XZ plane. Its y is moved to z, and the yaw
                    // is negated so a +x plank turns onto the edge direction.
                    if (flat)
                        mb.Box(new Vector3(mid.x, 0f, mid.y), new Vector3(edge.magnitude + plank, plank, plank), Quaternion.Euler(0f, -ang, 0f));
                    else
                        mb.Box(mid, new Vector3(edge.magnitude + plank, plank, plank), Quaternion.Euler(0f, 0f, ang));
                }
            }
            // The mesh is named by kind and cached before returning.
            hushMeshes[k] = mb.Build("elyDoorHush" + k);
            return hushMeshes[k];
        }

        void BuildTide()
        {
            // When FxArt is not ready, tideT stays null. Tide then returns at once, and Door skips
            // the material updates.
            if (!FxArt.Ready) return;

            if (!tideOuterMesh) tideOuterMesh = Strip(1.3f, 0.03f);
            if (!tideInnerMesh) tideInnerMesh = Strip(0.6f, 0.036f);

            tideT = new GameObject("ely_tide").transform;
            // The strip hangs on the rig transform rather than root, so root tilt, hop and squash
            // do not move it; Tide sets its scale instead.
            tideT.SetParent(transform, false);
            var a = Art.MeshObject("tideOuter", tideOuterMesh, TideMat(0, 0, false), tideT, Vector3.zero, false);
            var b = Art.MeshObject("tideInner", tideInnerMesh, TideMat(1, 0, false), tideT, Vector3.zero, false);
            tideOuter = a.GetComponent<MeshRenderer>();
            tideInner = b.GetComponent<MeshRenderer>();
            // It starts hidden, and Tide shows it only when it has a length.
            tideT.gameObject.SetActive(false);
        }

        // A tapering, wavering strip running 6 m back from the door.
        static Mesh Strip(float width, float y)
        {
            var mb = new MeshBuilder();
            // Six quads run from z 0.25 to 6.25, so a z scale of 1 equals 6 m. The half width
            // tapers to 65%; for width 1.3, it goes from 0.65 to 0.4225. The x wobble grows to at
            // most 0.12, and v spans 0 to 4.
            for (int i = 0; i < 6; i++)
            {
                float z0 = 0.25f + 6f * i / 6f;
                float z1 = 0.25f + 6f * (i + 1) / 6f;
                float w0 = width * (1f - 0.35f * i / 6f) * 0.5f;
                float w1 = width * (1f - 0.35f * (i + 1) / 6f) * 0.5f;
                float x0 = Mathf.Sin(i * 1.5f) * 0.12f * i / 6f;
                float x1 = Mathf.Sin((i + 1) * 1.5f) * 0.12f * (i + 1) / 6f;
                mb.QuadUV(new Vector3(x0 - w0, y, z0), new Vector3(x1 - w1, y, z1),
                          new Vector3(x1 + w1, y, z1), new Vector3(x0 + w0, y, z0),
                          new Vector2(0f, 4f * i / 6f), new Vector2(0f, 4f * (i + 1) / 6f),
                          new Vector2(1f, 4f * (i + 1) / 6f), new Vector2(1f, 4f * i / 6f));
            }
            return mb.Build("elyDoorTide");
        }

        static Material TideMat(int layer, int level, bool still)
        {
            // For example, layer 1, level 2 and still gives ((5 + 2) * 2) + 1 = 15. Levels are
            // clamped, so the key stays within 0 to 19.
            int k = ((layer * 5 + Mathf.Clamp(level, 0, 4)) * 2) + (still ? 1 : 0);
            var m = tideMats[k];
            if (m) return m;
            m = FxArt.Mat(FxArt.Wind, false, 3f, 0.3f, 1f, 1f, 0.30f, 0.60f, false);
            m.name = "ely_door_tide" + k;
            var c = layer == 0 ? Art.Hex("6a3a6a") : Art.Hex("9a4a7a");
            // Alpha rises from 0.26 at level 0 to 0.38 at level 3; level 4 drops it to 0.12.
            float strength = level >= 4 ? 0.12f : 0.26f + 0.04f * level;
            m.SetColor(BaseColorId, new Color(c.r, c.g, c.b, strength));
            // A still tide gets zero scroll. Otherwise v scrolls at -0.16 - 0.03 per level, or
            // -0.05 at level 4; level 2, for example, scrolls at -0.22.
            m.SetVector(ScrollId, still ? Vector4.zero
                : new Vector4(0f, level >= 4 ? -0.05f : -0.16f - 0.03f * level, 0f, 0f));
            tideMats[k] = m;
            return m;
        }

        // The statue's ground shadow: an oval body with the claws in front.
        void BuildShadow()
        {
            // Built once for all statues: a 12-segment fan oval with radii 0.62 and 0.7, centred
            // at z 0.05, plus four claws and a pad per side.
            if (!shadowMesh)
            {
                var mb = new MeshBuilder();
                var centre = new Vector3(0f, 0f, 0.05f);
                for (int i = 0; i < 12; i++)
                {
                    float a0 = i * Mathf.PI * 2f / 12f;
                    float a1 = (i + 1) * Mathf.PI * 2f / 12f;
                    mb.Tri(centre,
                        new Vector3(Mathf.Cos(a1) * 0.62f, 0f, Mathf.Sin(a1) * 0.7f + 0.05f),
                        new Vector3(Mathf.Cos(a0) * 0.62f, 0f, Mathf.Sin(a0) * 0.7f + 0.05f));
                }
                // side is -1 or 1. The claws fan from -25° to 26° mirrored per side, and their
                // tips alternate between z 1.25 and 1.3.
                for (int side = -1; side <= 1; side += 2)
                {
                    for (int c = 0; c < 4; c++)
                    {
                        float ang = (-25f + 17f * c) * side * Mathf.Deg2Rad;
                        float x = side * 0.3f + side * 0.05f * c;
                        var l = new Vector3(x - 0.06f, 0f, 0.8f);
                        var r = new Vector3(x + 0.06f, 0f, 0.8f);
                        var tip = new Vector3(x + Mathf.Sin(ang) * 0.3f, 0f, 1.25f + 0.05f * (c % 2));
                        // Mirroring flips the winding, so the left side swaps the order of l and r
                        // to keep all triangles facing the same way.
                        if (side > 0) mb.Tri(l, tip, r);
                        else mb.Tri(r, tip, l);
                    }
                    if (side > 0)
                        mb.Quad(new Vector3(0.18f, 0f, 0.55f), new Vector3(0.18f, 0f, 0.85f), new Vector3(0.44f, 0f, 0.85f), new Vector3(0.44f, 0f, 0.55f));
                    else
                        mb.Quad(new Vector3(-0.44f, 0f, 0.55f), new Vector3(-0.44f, 0f, 0.85f), new Vector3(-0.18f, 0f, 0.85f), new Vector3(-0.18f, 0f, 0.55f));
                }
                shadowMesh = mb.Build("elyStatueShadow");
            }
            if (!shadowMat) shadowMat = Art.UnlitMat("white", new Color(0.165f, 0.133f, 0.196f, 0.35f), true, false, false);
            // The shadow sits under the rig transform, outside root's scale, so its scale is set
            // explicitly from scaleBase.
            var g = Art.MeshObject("ely_claw_shadow", shadowMesh, shadowMat, transform,
                new Vector3(0f, 0.02f, 0f), false);
            g.transform.localScale = Vector3.one * scaleBase;
            shadowT = g.transform;
        }

        // ===================================================================
        // Pose
        // ===================================================================

        void PoseFace(float su, bool rest)
        {
            // With rest set, or without a pivot track, each pivot takes the cached night endpoint
            // when su is 0.5 or more and the day endpoint otherwise. Otherwise su is sampled.
            bool face = su >= 0.5f;
            for (int i = 0; i < piv.Length; i++)
            {
                var t = piv[i];
                if (!t) continue;

                Vector3 pos, eul, scl;
                if (rest || !tracks) { pos = face ? nP[i] : dP[i]; eul = face ? nE[i] : dE[i]; scl = face ? nS[i] : dS[i]; }
                else ElySpec.SamplePivot(ref spec, i, su, out pos, out eul, out scl);
                // Writes a full local transform, undoing any offsets Add, Hinge or the sheet spin
                // applied on the previous posed frame.
                t.localPosition = pos;
                t.localRotation = Quaternion.Euler(eul);
                t.localScale = scl;
            }

            for (int i = 0; i < part.Length; i++)
            {
                // Part amounts follow the same rule as the pivots, using partTracks instead of
                // tracks.
                float k = (rest || !partTracks)
                        ? (face ? partNight[i] : partDay[i])
                        : ElySpec.SamplePart(ref spec, i, su);
                SetPart(i, k);
            }

            // The marks switch at the flash threshold, not at 0.5 like the rest pose.
            Corruption(su);
        }

        void Corruption(float su)
        {
            // A flash above 0.3 becomes the threshold; otherwise 0.6 is used. With flash 0.2, for
            // example, night begins at su 0.6.
            bool night = su >= (spec.flash > 0.3f ? spec.flash : 0.6f);
            // Each mark is touched only when its activeSelf disagrees with the wanted state.
            if (cDay   && cDay.gameObject.activeSelf   == night) cDay.gameObject.SetActive(!night);
            if (cNight && cNight.gameObject.activeSelf != night) cNight.gameObject.SetActive(night);
        }

        void SetPart(int i, float k)
        {
            // Out-of-range indices, including the -1 from a missing Pa lookup, are ignored.
            if (i < 0 || i >= part.Length) return;
            var g = part[i];
            if (!g) return;

            // Any amount at or below 0.001 hides the part instead of shrinking it to nothing.
            bool on = k > 0.001f;
            if (on != partOn[i]) { partOn[i] = on; g.gameObject.SetActive(on); }
            if (on) g.localScale = partBase[i] * k;
        }

        // ===================================================================
        // Animate
        // ===================================================================

        protected override void Animate(float dt)
        {
            // Until Build has created root, nothing is posed.
            if (!root) return;
            // A zero-dt call poses once with 1/60 s. This lets a fresh rig, or a QA pose, appear
            // without time passing.
            if (dt <= 0f)
            {
                if (elyPosed0 && qaSu < 0f) return;
                dt = 1f / 60f;
            }
            elyPosed0 = true;

            // Negative means no reveal is running; a dead rig never counts as revealing.
            float showU = (owner != null && !deadPose) ? ElyTurn.ShowU(owner) : -1f;
            bool showing = showU >= 0f;
            poseAcc += dt;

            // Posing rate: lower on reduced quality, and for far bodies outside a reveal.
            Player hero = Player.I;
            // A far body is one more than 18 m from the player, compared using squared distances.
            bool farClaw = hero != null && (hero.Pos - transform.position).sqrMagnitude > 18f * 18f;
            // The passed rates are 15 on reduced quality, 30 for far bodies outside a reveal, and
            // 60 otherwise, each with the bounds 10 and 60.
            float reassess = LodeQuality.Reduced ? LiveConfig.F("anim.elyHot", 15f, 10f, 60f)
                : farClaw && !showing ? LiveConfig.F("anim.elyFar", 30f, 10f, 60f)
                : LiveConfig.F("anim.ely", 60f, 10f, 60f);
            // Skipped calls leave poseAcc growing, so the next posed frame receives the whole
            // elapsed time.
            if (!AnimClock.Due(poseAcc, reassess, ref poseBeat, 0.07f))
            {
                return;
            }
            // The accumulated time is capped at 0.1 s, so springs and MoveTowards rates never take
            // a larger single step after a long gap.
            dt = Mathf.Min(poseAcc, 0.1f);
            poseAcc = 0f;

            if (qaSu >= 0f) { QaPose(qaSu); return; }

            bool nightFace = owner && owner.elyNight && !owner.elyUnturned;

            // Dawnstruck keeps the dawn timer running; losing it resets the timer.
            bool stayAwake = owner && owner.elyDawnstruck;
            dawnT = stayAwake ? dawnT + dt : 0f;

            // Runs before the statue's early return, so a frozen night statue still refreshes lit
            // for Hush.
            SenseWorld(dt, nightFace, showing);

            // A night statue that is frozen or dawnstruck keeps whatever pose it last had and only
            // requests its outline.
            if (kind == EnemyKind.VigilStatue && !showing && !deadPose && nightFace && (frozen || stayAwake))
            { Hush(nightFace); return; }

            Track(dt);
            // travel feeds the chest's step rhythm.
            travel += speedNow * dt;

            // The same threshold Corruption uses; it decides which form the tide and a mid-reveal
            // death treat as night.
            float claim = spec.flash > 0.3f ? spec.flash : 0.6f;

            if (showing)
            {
                bool toNight = ElyTurn.ShowToNight(owner);
                // A night-to-day reveal runs the same track backwards. For example, showU 0.25
                // becomes u 0.75.
                float u = toNight ? showU : 1f - showU;              // day 0..1 -> night
                lastSu = u;

                PoseShow(u, toNight);

                // During a reveal, the root carries no gait, tilt or squash, only the base scale.
                root.localPosition = Vector3.zero;
                root.localRotation = Quaternion.identity;
                root.localScale = Vector3.one * scaleBase;
                // The chest keeps its day height throughout a reveal; other kinds blend toward
                // their night height.
                top = Mathf.Lerp(spec.heightDay, kind == EnemyKind.SleepingCoffer
                    ? spec.heightDay : spec.heightNight, u) * scaleBase;

                ShowFx(showU, toNight);
                // Toward night, the tide grows to 6 m between showU 0.36 and 0.714; showU 0.537
                // gives 3 m. Toward day, it shrinks to 0 by showU 0.7.
                Tide(dt, u >= claim ? 1f : 0f,
                    toNight ? 6f * SS(0.36f, 0.714f, showU) : 6f * (1f - SS(0f, 0.7f, showU)), true);
                // The statue shadow shows only while u is 0.33 or less.
                if (shadowT && shadowT.gameObject.activeSelf != (u <= 0.33f)) shadowT.gameObject.SetActive(u <= 0.33f);
                return;
            }

            // Leaving a reveal clears the one-shot effect bits, so the next reveal fires its
            // effects again.
            lastShowU = -1f;
            fxBits = 0;

            if (deadPose)
            {
                // A death caught inside a reveal keeps that reveal's pose.
                bool winding = lastSu > 0f && lastSu < 1f;
                // Winding replays the reveal pose at the stored su with toNight true, since lastSu
                // already holds the day-to-night value.
                if (winding) PoseShow(lastSu, true);
                else if (kind == EnemyKind.SleepingCoffer) ChestRest(dt, nightFace, false);
                else PoseFace(nightFace ? 1f : 0f, true);
                // Death overrides the root transform set above and reports top 0.
                Death(winding ? lastSu >= claim : nightFace);
                // With deadPose set, Tide ignores the passed values and shrinks the strip from its
                // current length.
                Tide(dt, 0f, 0f, false);
                return;
            }
            lastSu = -1f;

            Vector3 rootPos = Vector3.zero, rootEul = Vector3.zero;
            float sq = 0f;
            // While dawnstruck, the per-kind motion runs at 15% of dt, slowing springs, gait and
            // easing.
            float dawnL = stayAwake ? 0.15f : 1f;
            switch (kind)
            {
                case EnemyKind.SleepingCoffer: ChestRest(dt * dawnL, nightFace, stayAwake); Chest(nightFace, ref rootPos, ref rootEul, ref sq); break;
                case EnemyKind.Doorwarden: PoseFace(nightFace ? 1f : 0f, true); Door(dt * dawnL, nightFace, stayAwake, ref rootPos, ref rootEul, ref sq); break;
                case EnemyKind.Papercrane: PoseFace(nightFace ? 1f : 0f, true); Crane(dt * dawnL, nightFace, stayAwake, ref rootPos, ref rootEul, ref sq); break;
                case EnemyKind.VigilStatue: Statue(dt * dawnL, nightFace, ref rootPos, ref rootEul, ref sq); break;
            }
            // A fast tremble of ±0.8° roll while dawnstruck.
            if (stayAwake) rootEul.z += Mathf.Sin(t * 37f) * 0.8f;

            // hop 1 reaches arcHeight; values above 1 are clamped.
            float arc = hop > 0f ? arcHeight * Mathf.Sin(Mathf.Clamp01(hop) * Mathf.PI * 0.5f) : 0f;
            root.localPosition = rootPos + Vector3.up * arc;
            root.localRotation = Quaternion.Euler(rootEul);
            // Squash keeps the footprint wider as the height drops; sq 0.04 gives 1.02 wide and
            // 0.96 tall.
            float wide = 1f + sq * 0.5f, tall = 1f - sq;

            root.localScale = new Vector3(wide, tall, wide) * scaleBase;

            // Called after posing, so the outline follows the pivots posed this frame.
            Hush(nightFace);
        }

        // ---------------- per-frame query -------------------------------------

        // Light query four times a second, only for night forms near the player.
        void SenseWorld(float dt, bool nightFace, bool show)
        {
            // Queries roughly every 0.25 to 0.30 of dt, with the period offset by seed.
            senseT -= dt;
            if (senseT > 0f) return;
            senseT = 0.25f + seed * 0.008f;       // desynchronised so neighbours don't agree

            // Cleared before any early return, so day forms, reveals, a disabled ElyRule and
            // players beyond 30 m all read as unlit.
            lit = placed = false;

            if (!nightFace || show || !ElyRule.On) return;
            Player p = Player.I;
            Vector3 pos = transform.position;
            if (p == null || (p.Pos - pos).sqrMagnitude > 30f * 30f) return;

            // placed is true only for positions InLight already reported as lit.
            lit = ElyLight.InLight(pos, out _, out _);
            placed = lit && ElyLight.InPlacedLight(pos);
        }

        void Hush(bool nightFace)
        {
            // Skipped when the anchor or mesh is missing, which is the case for kinds BuildExtras
            // does not handle.
            if (!lit || !nightFace || deadPose || !hushAnchor || !hushMesh) return;

            ElyDoorHush.Want(this, hushAnchor, hushMesh, hushPos);
        }

        // ===================================================================
        // Helpers
        // ===================================================================

        void Add(int i, Vector3 dpos, Vector3 deul)
        {
            // Offsets a pivot on top of its current pose. Callers rely on PoseFace or ChestApply
            // having reset the pivot this frame; otherwise offsets would accumulate.
            if (i < 0) return;
            var t = piv[i];
            if (!t) return;
            t.localPosition = t.localPosition + dpos;
            // The rotation is post-multiplied, so deul turns the pivot about its own posed axes.
            if (deul != Vector3.zero) t.localRotation = t.localRotation * Quaternion.Euler(deul);
        }

        bool NearHero(float m)
        {
            Player p = Player.I;
            // Effects also need LodeQuality.Tier below 3, on top of the distance check.
            return p != null && (p.Pos - transform.position).sqrMagnitude < m * m && LodeQuality.Tier < 3;
        }

        static float SS(float a, float b, float x)
        {
            // Smoothstep over [a, b], for example SS(0, 0.3, 0.15) = 0.5. The Max keeps a
            // zero-width range from dividing by zero.
            float v = Mathf.Clamp01((x - a) / Mathf.Max(0.0001f, b - a));
            return v * v * (3f - 2f * v);
        }

        // Eased rise with a slight overshoot; its unsaturated peak is 0.9298.
        static float SpringIn(float a, float b, float x) { float y = (x - a) / Mathf.Max(0.0001f, b - a); return y <= 0 ? 0 : y >= 1 ? 1 : Mathf.Sin(y * Mathf.PI * 0.62f) / 0.9298f; }

        /// <summary>
        /// Returns the fractional part of a scaled sine, in [0, 1), used for repeatable jitter.
        /// </summary>
        static float Hash(float x)
        {
            float h = Mathf.Sin(x * 12.9898f + 78.233f) * 43758.547f;
            return h - Mathf.Floor(h);
        }

        void PoseShow(float su, bool toNight)
        {
            // The chest's reveal comes from ChestShow curves rather than the spec track, with the
            // marks switched separately.
            if (kind == EnemyKind.SleepingCoffer) { ChestShow(su, true); Corruption(su); return; }

            // A statue already standing from day starts its night reveal at su 0.7, so it does not
            // drop back to the crouched start.
            if (kind == EnemyKind.VigilStatue && fromStand && toNight) su = Mathf.Max(su, 0.7f);
            PoseFace(su, false);
        }

        void ShowFx(float u, bool toNight)
        {
            // At the first call of a reveal, lastShowU is still -1, and the fired bits are
            // cleared.
            if (lastShowU < 0f) fxBits = 0;
            lastShowU = u;
            // Bits are set only when effects actually play, so effects skipped while the player
            // was beyond 32 m can still fire later in the same reveal.
            if (!toNight || !NearHero(32f)) return;

            Vector3 pos = transform.position;
            float height = spec.heightDay * scaleBase;
            switch (kind)
            {
                case EnemyKind.SleepingCoffer:
                    // Each effect fires once per reveal, when u first passes its threshold.
                    if (u >= 0.5f && (fxBits & 1) == 0)
                    {
                        fxBits |= 1;
                        Fx.Burst(pos + Vector3.up * 0.7f, Art.Hex("e0b04a"), 6, 2.2f, 0.06f, 0.5f, 0.3f);
                        Fx.Glow(pos + Vector3.up * 0.4f, Art.Hex("fff4d6"), 8, 0.6f, 0.6f, 0.06f, 0.5f);
                    }
                    break;
                case EnemyKind.Doorwarden:
                    if (u >= 0.714f && (fxBits & 1) == 0)
                    {
                        fxBits |= 1;
                        Fx.Glow(pos + Vector3.up * 0.15f, Art.Hex("ff9a34"), 10, 0.5f, 1.2f, 0.06f, 0.8f);
                    }
                    break;
                case EnemyKind.Papercrane:
                    // The crane uses bit 2 for the early paper burst at u 0.05 and bit 1 for the
                    // glow at 0.3.
                    if (u >= 0.05f && (fxBits & 2) == 0)
                    {
                        fxBits |= 2;
                        Fx.Burst(pos + Vector3.up * 1.4f, Art.Hex("fbf6ea"), 4, 1.6f, 0.06f, 0.5f, -0.2f);
                    }
                    if (u >= 0.3f && (fxBits & 1) == 0)
                    {
                        fxBits |= 1;
                        Fx.Glow(pos + Vector3.up * 1.5f, Art.Hex("ff9a34"), 8, 0.5f, 0.4f, 0.05f, 0.6f);
                    }
                    break;
                case EnemyKind.VigilStatue:
                    // The statue's burst needs no threshold, so it fires on the first near call of
                    // the reveal.
                    if ((fxBits & 1) == 0)
                    {
                        fxBits |= 1;
                        Fx.Burst(pos + Vector3.up * height * 0.85f, Art.Hex("c4bca8"), 12, 1.8f, 0.07f, 0.6f, -0.6f);
                    }
                    if (u >= 0.33f && (fxBits & 2) == 0)
                    {
                        fxBits |= 2;
                        Fx.Dust(pos, 12, 2.2f, new Color(0.77f, 0.74f, 0.66f, 0.8f));
                    }
                    break;
            }
        }

        // ==== the chest ====

        void ChestShow(float u, bool dormantEnd)
        {
            // The lid eases to 60° by u 0.3 and holds there through u 0.7.
            float raise;
            if (u <= 0.7f) raise = 60f * SS(0f, 0.3f, u);
            else
            {
                float settle = SS(0.72f, 1f, u);
                // After u 0.7, a 10° bounce peaks at u 0.775 and ends at 0.85 while the lid
                // settles. With dormantEnd, u 0.775 gives 60 - 6.0 + 10 ≈ 64°.
                float bounce = u < 0.85f ? 10f * Mathf.Sin(Mathf.PI * Mathf.Min(1f, (u - 0.7f) / 0.15f)) : 0f;
                raise = 60f + ((dormantEnd ? 0f : LidAwake) - 60f) * settle + bounce;
            }

            // SpringIn peaks near 1.075 before reaching 1. With dormantEnd, legs retract between u
            // 0.74 and 0.9, and the tongue retracts between 0.86 and 1.
            float legs = SpringIn(0.3f, 0.5f, u) * (dormantEnd ? 1f - SS(0.74f, 0.9f, u) : 1f);
            float tongue = SpringIn(0.5f, 0.7f, u) * (dormantEnd ? 1f - SS(0.86f, 1f, u) : 1f);
            // The seam appears only for a reveal that ends awake, from u 0.72.
            float seam = !dormantEnd && u >= 0.72f ? 1f : 0f;
            // The body rises by ChestRise times the tongue curve, which is 0.24 at full.
            ChestApply(raise, tongue, legs, seam, ChestRise * Mathf.Min(tongue, 1.1f), 1f);
        }

        void ChestApply(float lidDeg, float legs, float tongue, float seam, float rise, float keyhole)
        {
            // Each chest pivot is rebuilt from its day endpoint, so only the body rise and the lid
            // angle vary.
            if (iBody >= 0)
            {
                var b = piv[iBody];
                b.localPosition = dP[iBody] + new Vector3(0f, rise, 0f);
                b.localRotation = Quaternion.identity;
                b.localScale = Vector3.one;
            }
            if (iLid >= 0)
            {
                var l = piv[iLid];
                l.localPosition = dP[iLid];
                // Positive lidDeg rotates about negative x; 110° is the widest ChestRest allows.
                l.localRotation = Quaternion.Euler(-lidDeg, 0f, 0f);
                l.localScale = Vector3.one;
            }
            if (iLegs >= 0)
            {
                var g = piv[iLegs];
                g.localPosition = dP[iLegs];
                g.localRotation = Quaternion.identity;
                g.localScale = Vector3.one;
            }
            if (iTongue >= 0)
            {
                var tg = piv[iTongue];
                tg.localPosition = dP[iTongue];
                tg.localRotation = Quaternion.identity;
                tg.localScale = Vector3.one;
            }

            for (int i = 0; i < part.Length; i++)
            {
                // Named parts take their given amounts; every other part shows at 1.
                float k = i == pLegs ? legs : i == pTongue ? tongue : i == pSeam ? seam : i == pKeyhole ? keyhole : 1f;
                SetPart(i, k);
            }
        }

        void ChestRest(float dt, bool nightFace, bool dawn)
        {
            // aw climbs toward 1 only when wake is set in night form. It moves at 4 per unit when
            // wake is set and 1.6 otherwise, so a day wake closes quickly.
            aw = Mathf.MoveTowards(aw, wake && nightFace ? 1f : 0f, dt * (wake ? 4f : 1.6f));
            // While dawnstruck, the awake amount fades linearly to 0 over 3 of dawnT.
            float awake = aw * (dawn ? 1f - Mathf.Clamp01(dawnT / 3f) : 1f);

            // Breaths start 3 to 4 apart in t; each lasts 1.2 and twitches the lid up to 4°,
            // scaled by 1 - aw.
            if (t >= breathNext)
            {
                breathAt = t;
                breathNext = t + 3f + Hash(t + seed);
            }
            float breath = (t - breathAt) / 1.2f;
            float breathLid = breath >= 0f && breath < 1f ? Mathf.Sin(breath * Mathf.PI) * 4f * (1f - aw) : 0f;

            float prep = Preparation;
            float strike = StrikeWeight;
            float lid;
            if (swallow)
            {
                // Swallowing holds the lid near 22° with a spring-smoothed chew of ±7°.
                lid = 22f + sChew.Step(Mathf.Sin(t * 8f) * 7f, 6f, 0.4f, dt);
            }
            else
            {
                float flap = aw > 0.05f ? sFlap.Step(-Mathf.Clamp(speedNow, 0f, 6f) * 2.5f + Mathf.Sin(t * 5.5f) * 3f, 3f, 0.3f, dt) : 0f;
                float open = aw * LidAwake;
                // Preparation blends the lid toward 70°, and a strike closes 90% of the awake
                // opening. For example, aw 1 and strike 1 with no other terms gives 34 - 30.6 =
                // 3.4°.
                lid = breathLid + open + aw * flap + prep * (70f - open) - strike * open * 0.9f;
                // A hop forces the lid open to at least 14 * sin(hop * π), peaking at 14° at hop
                // 0.5.
                if (hop > 0.05f) lid = Mathf.Max(lid, 14f * Mathf.Sin(Mathf.Clamp01(hop) * Mathf.PI));
            }

            float keyhole = 1f;
            // An unlit, mostly asleep night chest blinks its keyhole between 1 and 0.3, switching
            // every 0.25 of t.
            if (nightFace && aw < 0.5f && !lit) keyhole = Mathf.Repeat(t * 2f, 1f) < 0.5f ? 1f : 0.3f;

            // The lid is clamped to -2° to 110° before it is applied.
            ChestApply(Mathf.Clamp(lid, -2f, 110f), awake, swallow ? aw * 0.25f : aw, aw > 0.5f ? 1f : 0f, ChestRise * awake, keyhole);
            // Outside a reveal, the marks follow the face directly: su 1 at night and 0 by day.
            Corruption(nightFace ? 1f : 0f);

            if (rivets != null)
            {
                // stacks is clamped to 0 to 3; day hides every rivet.
                int shown = nightFace ? Mathf.Clamp(stacks, 0, 3) : 0;
                if (shown != rivetsShown)
                {
                    rivetsShown = shown;
                    for (int i = 0; i < 3; i++)
                        if (rivets[i]) rivets[i].gameObject.SetActive(i < shown);
                }
            }

            // The visual height switches to night height once the chest is more than half awake.
            top = (aw > 0.5f ? spec.heightNight : spec.heightDay) * scaleBase;

            // A day, sleeping chest puffs during the first 0.2 of a breath, at most once per 2.5
            // of t, and only near the player.
            if (!nightFace && !deadPose && aw < 0.05f && t >= puffNext && breath >= 0f && breath < 0.2f)
            {
                puffNext = t + 2.5f;
                if (NearHero(20f))
                    Fx.Glow(transform.position + Vector3.up * 1.1f * scaleBase, new Color(0.95f, 0.93f, 0.88f, 0.3f), 2, 0.15f, 0.6f, 0.06f, 1.2f);
            }
        }

        void Chest(bool nightFace, ref Vector3 rootPos, ref Vector3 rootEul, ref float sq)
        {
            if (aw > 0.5f && speedNow > 0.3f)
            {
                // The step flips every 0.18 m of travel. Odd steps lift 0.03 and roll +3.5°; even
                // steps roll -3.5°.
                bool step = (Mathf.FloorToInt(travel / 0.18f) & 1) != 0;
                rootPos.y += step ? 0.03f : 0f;
                rootEul.z += step ? 3.5f : -3.5f;
                rootEul.x += Mathf.Clamp(lvel.z * 1.2f, -6f, 6f);
            }
            if (swallow)
            {
                rootEul.z += Mathf.Sin(t * 13f) * 2.5f;
                sq = Mathf.Sin(t * 8f) * 0.04f;
            }
            // A strike squashes and preparation stretches; this is added to any chewing squash.
            sq = sq + (StrikeWeight * 0.06f - Preparation * 0.04f);
        }

        // ==== the door ====

        void Door(float dt, bool nightFace, bool dawn, ref Vector3 rootPos, ref Vector3 rootEul, ref float sq)
        {
            // move reaches 1 at a speed of 3; gait counts as walking from move 0.1, or speed 0.3,
            // unless fallen.
            float move = Mathf.Clamp01(speedNow / 3f);
            float prep = Preparation;
            float strike = StrikeWeight;

            // Phase still creeps at 5% of its rate when standing, so the sway side keeps
            // alternating.
            phase += dt * 5.2f * Mathf.Clamp01(speedNow / 1.5f + 0.05f);
            bool left = (Mathf.FloorToInt(phase) & 1) == 0;
            float walk = move > 0.1f && !fallen ? 1f : 0f;
            // The body bobs 0.05 during the first half of each phase unit.
            rootPos.y += (Mathf.Repeat(phase, 1f) < 0.5f ? 0.05f : 0f) * walk;
            float sway = sSway.Step((left ? 4f : -4f) * walk, 2f, 0.4f, dt);
            rootEul.z += sway;
            // Each foot lifts, steps forward and pitches -10° on its own half of the cycle.
            Add(iFootL, new Vector3(0f, left ? 0.08f * walk : 0f, left ? 0.06f * walk : 0f), new Vector3(left ? -10f * walk : 0f, 0f, 0f));
            Add(iFootR, new Vector3(0f, !left ? 0.08f * walk : 0f, !left ? 0.06f * walk : 0f), new Vector3(!left ? -10f * walk : 0f, 0f, 0f));

            if (knock > 0f)
            {
                sDoor.Kick(knock * 260f);
                knock = 0f;
            }

            // shutK closes at 9 per unit when shut, slowly at 0.35 (about 2.9) when dawnstruck,
            // and reopens at 2.5.
            shutK = Mathf.MoveTowards(shutK, shut || dawn ? 1f : 0f, dt * (shut ? 9f : dawn ? 0.35f : 2.5f));
            float swingK = nightFace ? 0.4f : 1f;
            // Sway feeds the swing. In day form, preparation pulls the door 95° open and a strike
            // adds 25°; at night, both are zeroed and the sway is scaled by 0.4.
            float swing = sDoor.Step(sway * 3.5f * swingK - prep * (nightFace ? 0f : 95f) + strike * (nightFace ? 0f : 25f), 2f, 0.4f, dt);
            if (iDoor >= 0)
            {
                // At night, the authored night yaw is scaled down by shutK, so a fully shut door
                // sits at yaw 0 before the swing.
                float yaw = (nightFace ? nE[iDoor].y * (1f - shutK) : dE[iDoor].y) - swing;
                piv[iDoor].localRotation = Quaternion.Euler(0f, yaw, 0f);
            }
            // The sky part disappears once the door is 55% shut.
            if (nightFace && pSky >= 0) SetPart(pSky, shutK < 0.55f ? partNight[pSky] : 0f);

            // The door falls at 5.5 per unit and rises at 1.6.
            fallK = Mathf.MoveTowards(fallK, fallen ? 1f : 0f, dt * (fallen ? 5.5f : 1.6f));
            float tip = fallK * 84f - (nightFace && !fallen ? prep * 9f : 0f);
            if (Mathf.Abs(tip) > 0.01f)
            {
                // The tip is rotated about a hinge at the front edge (z 0.45) or the back edge (z
                // -0.3). At tip 84°, the front hinge shifts the root by about (0, 0.45, 0.40).
                var hinge = new Vector3(0f, 0f, tip >= 0f ? 0.45f : -0.3f);
                var rot = Quaternion.Euler(tip, 0f, 0f);
                rootPos = rootPos + (hinge - rot * hinge);
                rootEul.x += tip;
            }
            else rootEul.x += prep * (nightFace ? 0f : 4f);

            // Assignment rather than addition, so the door's squash comes from the strike alone.
            sq = strike * 0.04f;

            // Passing show false lets the tide length ease toward 6 m instead of snapping.
            Tide(dt, nightFace ? 1f : 0f, nightFace ? 6f : 0f, false);
            if (tideT && tideT.gameObject.activeSelf)
            {
                if (lash > 0f)
                {
                    tideLen = 9.5f;
                    lash = 0f;
                }
                // Dawn selects level 4; otherwise seeps chooses levels 0 to 3.
                int level = dawn ? 4 : Mathf.Clamp(seeps, 0, 3);
                bool still = placed || shut;
                int key = level * 2 + (still ? 1 : 0);
                // Renderer materials are swapped only when the level or stillness changes.
                if (key != tideKey)
                {
                    tideKey = key;
                    tideOuter.sharedMaterial = TideMat(0, level, still);
                    tideInner.sharedMaterial = TideMat(1, level, still);
                }
            }
        }

        void Tide(float dt, float vis, float len, bool show)
        {
            if (!tideT) return;
            // The strip shows only when vis exceeds 0.5 and len exceeds 0.05.
            bool on = vis > 0.5f && len > 0.05f;
            if (deadPose)
            {
                // Dead rigs shrink the current length at 12 per unit, whatever len was passed.
                len = Mathf.MoveTowards(tideLen, 0f, dt * 12f);
                on = len > 0.05f;
            }
            if (tideT.gameObject.activeSelf != on) tideT.gameObject.SetActive(on);
            // Hiding resets the length, so the next appearance grows from 0.
            if (!on) { tideLen = 0f; return; }

            // Reveals and deaths apply the length directly; live frames ease toward it at 7 per
            // unit, so a 9.5 m lash returns to 6 m in about 0.5.
            tideLen = show || deadPose ? len : Mathf.MoveTowards(tideLen, len, dt * 7f);
            float yaw = transform.eulerAngles.y;
            // tideYaw trails the body yaw at 70° per unit. The local rotation cancels the part of
            // the turn not yet caught up, so the strip swings behind turns.
            tideYaw = Mathf.MoveTowardsAngle(tideYaw, yaw, dt * 70f);
            tideT.localRotation = Quaternion.Euler(0f, Mathf.DeltaAngle(yaw, tideYaw), 0f);
            // The strip mesh spans 6 m, so the length divides by 6; the Max keeps the scale from
            // reaching 0.
            tideT.localScale = new Vector3(scaleBase, 1f, Mathf.Max(0.01f, tideLen / 6f) * scaleBase);
        }

        // ==== the crane ====

        void Crane(float dt, bool nightFace, bool dawn, ref Vector3 rootPos, ref Vector3 rootEul, ref float sq)
        {
            // move reaches 1 at a speed of 6.
            float move = Mathf.Clamp01(speedNow / 6f);
            float prep = Preparation;
            float strike = StrikeWeight;

            if (!nightFace)
            {
                glideT -= dt;
                // When glideT runs out, a flap of 0.8 to 1.4 starts, with glideT set to the same
                // length. At the next expiry, a glide of 1.4 to 2.8 follows.
                if (glideT <= 0f)
                {
                    if (flapT <= 0f)
                    {
                        flapT = 0.8f + Hash(t + seed) * 0.6f;
                        glideT = flapT;
                    }
                    else
                    {
                        flapT = 0f;
                        glideT = 1.4f + Hash(t * 1.7f + seed) * 1.4f;
                    }
                }
                flapT -= dt;

                // Snapping t to steps of 1/12 makes the flap jerky rather than smooth.
                float stepped = Mathf.Floor(t * 12f) / 12f;
                float wing = flapT > 0f ? 30f * Mathf.Sin(stepped * 6.2832f * 2.3f) : 7f + Mathf.Sin(t * 1.3f + seed) * 2f;
                // Preparation pulls the wings toward -18° and a strike adds 10°; the east and west
                // hinges get mirrored angles.
                wing = Mathf.Lerp(wing, -18f, prep) + strike * 10f;
                Hinge(iEast, new Vector3(0.155f, 0f, 0f), new Vector3(0f, 0f, wing));
                Hinge(iWest, new Vector3(-0.155f, 0f, 0f), new Vector3(0f, 0f, -wing));
                float nod = Mathf.Sin(t * 2.1f + seed) * 4f;
                Hinge(iNeck, new Vector3(0f, 0f, 0.2f), new Vector3(nod - prep * 8f, 0f, 0f));
                Hinge(iTail, new Vector3(0f, 0f, -0.2f), new Vector3(-nod * 0.6f, 0f, 0f));

                // Banking springs toward -turn * 0.06, clamped to ±28°.
                float bank = sBank.Step(Mathf.Clamp(-turn * 0.06f, -28f, 28f), 2.5f, 0.6f, dt);
                rootEul.z += bank;
                rootEul.x += move * 6f + prep * 8f - strike * 14f;
                rootPos.y += Mathf.Sin(t * 1.3f + seed) * 0.06f - prep * 0.25f;
                // In day form, any leftover night altitude drains at 2 per unit.
                airY = Mathf.MoveTowards(airY, 0f, dt * 2f);
                top = spec.heightDay * scaleBase;
            }
            else
            {
                // The sheet spins at 540° per unit, 864° while rising or diving, and stops while
                // dawnstruck.
                if (!dawn) spinA = Mathf.Repeat(spinA + 540f * dt * (rising || diving ? 1.6f : 1f), 360f);
                // The spin is post-multiplied onto the pose PoseFace just reset, so it is not
                // compounded over frames.
                if (iSheet >= 0) piv[iSheet].localRotation = piv[iSheet].localRotation * Quaternion.Euler(0f, spinA, 0f);
                rootEul.x += Mathf.Clamp(lvel.z * 2f, -12f, 12f);
                rootEul.z += Mathf.Clamp(-lvel.x * 2f, -12f, 12f);

                flickerT -= dt;
                if (flickerT <= 0f)
                {
                    flickerT = 0.125f;
                    // Fire flicker is re-rolled every 0.125 into [0.85, 1.15) and scales each fire
                    // part's night amount; dawn hides the fire.
                    flicker = 0.85f + Hash(t * 8f + seed) * 0.3f;
                }
                if (pFire != null)
                    for (int i = 0; i < pFire.Length; i++)
                    {
                        int k = pFire[i];
                        if (k >= 0) SetPart(k, dawn ? 0f : partNight[k] * flicker);
                    }

                // Rising targets 2.6 at about 2.17 per unit, which takes about 1.2 from the
                // ground. Diving targets -1 at 4, and otherwise the target is 0 at 2.
                float target = rising ? 2.6f : diving ? -1f : 0f;
                float rate = rising ? 2.1666665f : diving ? 4f : 2f;
                airY = Mathf.MoveTowards(airY, target, dt * rate);
                rootPos.y += airY + Mathf.Sin(t * 2.2f + seed) * 0.05f;
                if (diving) rootEul.x += 35f;
                // Only positive altitude adds to the visual height.
                top = (spec.heightNight + Mathf.Max(0f, airY)) * scaleBase;
            }
            sq = 0f;
        }

        // Rotates a set of pivots about a shared hinge point in their parent's space.
        void Hinge(int[] plates, Vector3 h, Vector3 euler)
        {
            // Plates missing from the spec, or pivots never created, are skipped.
            if (plates == null) return;
            var q = Quaternion.Euler(euler);
            for (int i = 0; i < plates.Length; i++)
            {
                int k = plates[i];
                if (k < 0) continue;
                var p = piv[k];
                if (!p) continue;
                // Position is rotated about h and rotation is pre-multiplied, so the turn happens
                // in the parent's space, about the shared hinge.
                p.localPosition = h + q * (p.localPosition - h);
                p.localRotation = q * p.localRotation;
            }
        }

        // ==== the statue ====

        void Statue(float dt, bool nightFace, ref Vector3 rootPos, ref Vector3 rootEul, ref float sq)
        {
            // Night snaps standK to 1; by day, it eases toward stand over 1.2.
            bool up = nightFace || stand;
            standK = nightFace ? 1f : Mathf.MoveTowards(standK, stand ? 1f : 0f, dt / 1.2f);
            // Mid-transition by day, the stand track is sampled at standK; otherwise the cached
            // standing or crouched endpoint is used.
            if (!nightFace && standK > 0.001f && standK < 0.999f) PoseFace(standK, false);
            else PoseFace(up && standK >= 0.999f ? 1f : 0f, true);
            // Read by PoseShow to start a night reveal from the standing part of the track.
            fromStand = !nightFace && stand;

            if (shadowT)
            {
                // The ground shadow shows only by day while the statue is nearly crouched.
                bool showShadow = !nightFace && standK < 0.05f;
                if (shadowT.gameObject.activeSelf != showShadow) shadowT.gameObject.SetActive(showShadow);
            }

            // Until fully standing, the statue only blends height and sheds dust every 3 to 7 of t
            // when near the player; the gait below is skipped.
            if (!up || standK < 0.999f)
            {
                top = Mathf.Lerp(spec.heightDay, spec.heightNight, standK) * scaleBase;
                if (t >= dustNext)
                {
                    dustNext = t + 3f + Hash(t + seed) * 4f;
                    if (NearHero(18f))
                        Fx.Dust(transform.position + Vector3.up * 0.4f, 2, 0.4f, new Color(0.77f, 0.74f, 0.66f, 0.5f));
                }
                return;
            }

            top = spec.heightNight * scaleBase;
            float prep = Preparation;
            float strike = StrikeWeight;

            Player hero = Player.I;
            // The head tracks the player within 20 m, with yaw limited to ±80°; pitch and roll
            // keep the night endpoint.
            if (iHead >= 0 && hero != null && (hero.Pos - transform.position).sqrMagnitude < 20f * 20f)
            {
                Vector3 local = transform.InverseTransformDirection(hero.Pos - transform.position);
                local.y = 0f;
                float yaw = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -80f, 80f);
                piv[iHead].localRotation = Quaternion.Euler(nE[iHead].x, yaw, nE[iHead].z);
            }

            crouchK = Mathf.MoveTowards(crouchK, crouch, dt * 12f);
            // Dashing springs the lean toward 22° with stiffer settings; otherwise it springs back
            // to 0.
            leanX = sLean.Step(dashing ? 22f : 0f, dashing ? 6f : 5f, dashing ? 0.8f : 0.32f, dt);
            Add(iHips, new Vector3(0f, -0.16f * crouchK, 0f), Vector3.zero);
            Add(iTorso, Vector3.zero, new Vector3(leanX + crouchK * 14f - prep * 10f + strike * 16f, 0f, 0f));
            // Both arms share one pitch: preparation raises them, a strike swings them, and
            // dashing adds a further -25°.
            float arm = -prep * 55f + strike * 45f - (dashing ? 25f : 0f);
            Add(iArmL, Vector3.zero, new Vector3(arm, 0f, 0f));
            Add(iArmR, Vector3.zero, new Vector3(arm, 0f, 0f));

            if (!dashing && speedNow > 0.2f)
            {
                // The stride advances only while walking and not dashing, up to a speed of 1.5.
                phase += dt * 4.2f * Mathf.Clamp01(speedNow / 1.5f);
                float stride = Mathf.Sin(phase) * 8f;
                Add(iThighL, Vector3.zero, new Vector3(stride, 0f, 0f));
                Add(iThighR, Vector3.zero, new Vector3(-stride, 0f, 0f));
                // Each shin bends only while its thigh swings the way that makes its own stride
                // term positive, at 0.8 times the stride.
                Add(iShinL, Vector3.zero, new Vector3(-Mathf.Max(0f, stride) * 0.8f, 0f, 0f));
                Add(iShinR, Vector3.zero, new Vector3(-Mathf.Max(0f, -stride) * 0.8f, 0f, 0f));
                rootPos.y += Mathf.Abs(Mathf.Sin(phase)) * 0.03f;
            }
            sq = strike * 0.03f;
        }

        // ===================================================================
        // Death
        // ===================================================================

        void Death(bool night)
        {
            // e is a smoothstep over the first 0.6 of deathT.
            float k = Mathf.Clamp01(deathT / 0.6f);
            float e = k * k * (3f - 2f * k);
            Vector3 pos = Vector3.zero;
            Vector3 eul = Vector3.zero;
            Vector3 scl = Vector3.one;

            switch (kind)
            {
                case EnemyKind.SleepingCoffer:
                    if (iLid >= 0)
                        piv[iLid].localRotation = Quaternion.Euler(night ? -Mathf.Lerp(30f, 115f, Mathf.Clamp01(deathT / 0.15f)) : -40f * e, 0f, 0f);
                    if (night && iTongue >= 0)
                        piv[iTongue].localRotation = Quaternion.Euler(45f * e, 0f, 0f);
                    pos.y = -0.12f * e;
                    break;
                case EnemyKind.Doorwarden:
                    if (night)
                    {
                        if (iDoor >= 0)
                            piv[iDoor].localRotation = Quaternion.Euler(0f, Mathf.Lerp(nE[iDoor].y, 0f, Mathf.Clamp01(deathT / 0.15f)), 0f);
                        if (pSky >= 0) SetPart(pSky, 0f);
                        pos.y = -0.4f * e;
                        eul.x = 8f * e;
                        eul.z = 5f * e;
                    }
                    else
                    {
                        // A day door topples backward about its rear edge, -86° about z -0.3.
                        var hinge = new Vector3(0f, 0f, -0.3f);
                        var rot = Quaternion.Euler(-86f * e, 0f, 0f);
                        pos = hinge - rot * hinge;
                        eul.x = -86f * e;
                    }
                    break;
                case EnemyKind.Papercrane:
                    if (night)
                    {
                        float burn = Mathf.Clamp01(deathT / 0.4f);
                        // A night crane burns down to near-zero scale within 0.4, with a floor of
                        // 0.001, while sinking 0.6.
                        scl = Vector3.one * Mathf.Max(0.001f, 1f - burn);
                        pos.y = -0.6f * burn;
                    }
                    else
                    {
                        float fold = Mathf.Clamp01(deathT / 0.3f);
                        for (int i = 0; i < piv.Length; i++)
                        {
                            if (i == iSheet || !piv[i]) continue;
                            // A day crane folds every pivot except the sheet to a quarter of its
                            // position and 0.45 scale within 0.3.
                            piv[i].localPosition = Vector3.Lerp(dP[i], dP[i] * 0.25f, fold);
                            piv[i].localScale = Vector3.Lerp(dS[i], Vector3.one * 0.45f, fold);
                        }
                        float drop = Mathf.Clamp01((deathT - 0.3f) / 0.7f);
                        // After the fold, over the next 0.7, the crane drifts 1 forward while
                        // flipping 300° about x.
                        pos = new Vector3(0f, -1.1f * fold, drop * drop * (3f - 2f * drop));
                        eul.x = 300f * drop;
                    }
                    break;
                default:
                    pos.y = -0.9f * e;
                    // Any other kind sinks 0.9 and squashes to at most 35% height, widening 15%.
                    scl = new Vector3(1f + 0.15f * e, Mathf.Max(0.2f, 1f - 0.65f * e), 1f + 0.15f * e);
                    if (iHead >= 0)
                    {
                        float roll = Mathf.Clamp01((deathT - 0.15f) / 0.6f);
                        // The head starts rolling at 0.15 and finishes 0.6 later: 1 sideways, 0.6
                        // down, 0.2 forward, with -270° roll.
                        piv[iHead].localPosition = (night ? nP[iHead] : dP[iHead]) + new Vector3(roll, -0.6f * roll, 0.2f * roll);
                        piv[iHead].localRotation = Quaternion.Euler(0f, 0f, -270f * roll);
                    }
                    break;
            }

            // Death owns the root each frame, replacing any hop, gait or squash.
            root.localPosition = pos;
            root.localRotation = Quaternion.Euler(eul);
            root.localScale = Vector3.Scale(scl, Vector3.one * scaleBase);
            top = 0f;
        }

        // ===================================================================
        // QA
        // ===================================================================

        public void QaPose(float su)
        {
            // su outside 0 to 1 is clamped first.
            su = Mathf.Clamp01(su);
            // QA chests use the reveal curve that ends awake. Other kinds use rest endpoints at 0
            // and 1 and sample the track in between.
            if (kind == EnemyKind.SleepingCoffer) { ChestShow(su, false); Corruption(su); }
            else PoseFace(su, su <= 0f || su >= 1f);

            root.localPosition = Vector3.zero;
            root.localRotation = Quaternion.identity;
            root.localScale = Vector3.one * scaleBase;

            if (tideT)
            {
                // The tide appears at full 6 m length from su 0.714, without easing or trailing
                // yaw.
                bool on = su >= 0.714f;
                if (tideT.gameObject.activeSelf != on) tideT.gameObject.SetActive(on);
                tideT.localRotation = Quaternion.identity;
                tideT.localScale = new Vector3(scaleBase, 1f, scaleBase);
            }
            if (shadowT)
            {
                bool on = su <= 0.33f;
                if (shadowT.gameObject.activeSelf != on) shadowT.gameObject.SetActive(on);
            }
            // Every kind blends height from day to night here, the chest included.
            top = Mathf.Lerp(spec.heightDay, spec.heightNight, su) * scaleBase;
        }
    }
}
