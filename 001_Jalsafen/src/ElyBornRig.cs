/*
 * Builds and animates a jointed rig for five enemy kinds from authored spec data. Build creates
 * nested pivots from spec.pivots and hangs spec.parts on them, then adds the Seepling puddle, a
 * ring for some kinds and an optional corrupt eye. Animate, the base rig's override, throttles
 * posing to a rate set by distance and quality. Each beat it resets every pivot to its rest
 * offset, then layers the kind's motion, the departure pose started by Go, or the death pose. Add
 * and Scale only build on the current transform, so Rest must run first each beat; puddle and ring
 * meshes and tide materials are static and built once for all rigs.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>The rig for the Ely-born enemies. It builds nested pivots from an ElySpec rig and hangs the
    /// authored parts on them. Each enemy kind gets its own motion on a throttled posing clock. There is
    /// also a departure pose and a death pose, and both drop the enemy's leftover parts once. Night-only
    /// parts and the ring are shown or hidden with the owner's night state. Meshes and materials are
    /// shared between rigs.</summary>
    public sealed class ElyBornRig : FluidRig
    {
        /// <summary>
        /// Set after the first pose; from then on a call with dt &lt;= 0 returns early unless the
        /// QA pose is active.
        /// </summary>
        bool elyPosed0;
        /// <summary>
        /// Negative means off; at zero or above, each beat of Animate calls QaPose(qaSu) instead of
        /// motion, departure or death.
        /// </summary>
        public float qaSu = -1f;

        // ---- authored joints
        Transform[] piv;
        /// <summary>
        /// Authored joint offset per pivot, index-aligned with piv; Rest copies it back every beat.
        /// </summary>
        Vector3[] rest;
        /// <summary>
        /// One entry per spec part, index-aligned with spec.parts and partNight; an entry stays
        /// null when PartAuthored gives nothing.
        /// </summary>
        Transform[] part;
        /// <summary>
        /// True for parts in spec group 2; ShowNight toggles only these.
        /// </summary>
        bool[] partNight;
        /// <summary>
        /// Swing pivot per lantern, indexed by LanternIndex; all null for other kinds.
        /// </summary>
        readonly Transform[] hang = new Transform[3];
        /// <summary>
        /// Unmasked chain parts indexed by the digit ChainIndex reads from the key; DropChains
        /// walks all four slots.
        /// </summary>
        readonly Transform[] chainPart = new Transform[4];
        /// <summary>
        /// Indices into piv recorded by Name; -1 means the spec has no pivot of that name, and Add
        /// and Scale ignore -1, so pose terms for a missing joint do nothing.
        /// </summary>
        int iBody = -1, iMask = -1, iGauntlet = -1, iBlade = -1, iCuff = -1, iWingL = -1, iWingR = -1;
        int iTorso = -1, iVoid = -1, iArmL = -1, iArmR = -1, iLegL = -1, iLegR = -1, iRobe = -1, iHead = -1, iPole = -1;
        readonly Spring[] sHangX = new Spring[3], sHangZ = new Spring[3];
        /// <summary>
        /// Build scale; Animate and QaPose rewrite root.localScale every beat, so it is multiplied
        /// back in each time.
        /// </summary>
        float scaleBase = 1f;

        // ---- state
        public bool cling;                  // Seepling clinging to a wall
        /// <summary>
        /// Read only by the per-kind methods, each of which gives the three flags its own meaning.
        /// </summary>
        public bool tellA, tellB, tellC;    // each enemy's own three windup tells
        public float dive;                  // CinderFinch 0..1 dive-transition amount
        /// <summary>
        /// goStart stays -1 until Go sets it to Time.time; goDur is replaced by Go before it is
        /// ever read.
        /// </summary>
        float goStart = -1f, goDur = 0.6f;

        // ---- springs
        Spring sBob, sLean, sPoint, sCuffX, sCuffY;
        /// <summary>
        /// Per-rig springs, each Stepped by at most one kind's method.
        /// </summary>
        Spring sArmL, sArmR, sLift, sFlare, sPole;

        // ---- the two clocks
        float travel;       // the motion clock
        /// <summary>
        /// Time gathered since the last pose; each beat sets it back to zero.
        /// </summary>
        float poseAcc;      // the posing cadence accumulator
        // ---- rendering
        float top;
        /// <summary>
        /// Random phase of 0 to about 2π set in Build, added inside the sines so rigs of one kind
        /// are out of step.
        /// </summary>
        float seed;
        /// <summary>
        /// Counts only posed time, so the appear ramps start from the first beat, not from spawn.
        /// </summary>
        float age;
        /// <summary>
        /// Passed by ref to AnimClock.Due, which keeps the beat count for the cadence.
        /// </summary>
        long poseBeat;
        /// <summary>
        /// nightSet starts false so the first ShowNight call always applies, whatever nightShown
        /// holds.
        /// </summary>
        bool nightShown, nightSet;
        // departure mode and the one-shot drop latches
        bool goChest, goDropped, deathDropped;

        /// <summary>
        /// Optional transforms; each stays null when its kind or spec does not create it, and every
        /// use checks for that.
        /// </summary>
        Transform puddle, chains, ring, eye4, maskPart, bladePart;

        // owner may be null; without one the rig always shows its night parts.
        Enemy owner;
        EnemyKind kind;
        ElySpec.Rig spec;
        /// <summary>
        /// The ElyBody found in Build; Build sets its tracked flag.
        /// </summary>
        ElyBody body;

        /// <summary>
        /// Property ids are looked up once and shared by all tide materials.
        /// </summary>
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int ScrollId = Shader.PropertyToID("_Scroll");

        /// <summary>
        /// Height of the rig at its current death or departure scale, refreshed every beat.
        /// </summary>
        public float VisualTop => top;
        /// <summary>
        /// Stays true after Go, since goStart is never reset.
        /// </summary>
        public bool Going => goStart >= 0f;
        public EnemyKind Kind => kind;

        /// <summary>
        /// Callers pass the parent, owner (may be null), spec, uniform scale and whether to add the
        /// corrupt eye; the returned rig already shows the right night state.
        /// </summary>
        public static ElyBornRig Build(Transform parent, Enemy owner, ElySpec.Rig spec, float scale, bool corrupted)
        {
            var go = new GameObject("ElyBornRig");
            go.transform.SetParent(parent, false);
            var r = go.AddComponent<ElyBornRig>();
            r.owner = owner; r.kind = spec.kind; r.spec = spec;
            r.s = scale; r.scaleBase = scale;
            // 6.2832 is 2π, so the phase covers one full sine cycle.
            r.seed = UnityEngine.Random.value * 6.2832f;
            // Separate root pivot under the GameObject, so per-beat root bob, tilt and squash
            // leave the component's own transform alone.
            r.root = CreatureRig.Pivot(go.transform, Vector3.zero, "root");
            r.root.localScale = Vector3.one * scale;

            // Nested authored pivots, parents named by spec.
            int n = spec.pivots != null ? spec.pivots.Length : 0;
            // rest shares piv's index, so Rest can restore each pivot's authored offset.
            r.piv = new Transform[n]; r.rest = new Vector3[n];
            // A parent name is matched only against earlier pivots, so the spec must list a parent
            // before its children; a later or unknown parent falls back to root, and among
            // duplicates the first earlier match wins.
            for (int i = 0; i < n; i++)
            {
                var p = spec.pivots[i];
                Transform par = r.root;
                if (!string.IsNullOrEmpty(p.parent))
                    for (int j = 0; j < i; j++)
                        if (spec.pivots[j].name == p.parent) { par = r.piv[j]; break; }
                r.piv[i] = CreatureRig.Pivot(par, p.joint, p.name);
                r.rest[i] = p.joint;
                // Name overwrites, so if two pivots share a known name the later one gets the
                // index.
                r.Name(i, p.name);
            }

            // Unmasked's chain parts hang from their own pivot under the torso and are routed into it
            // below by key rather than by the spec's own pivot.
            if (r.kind == EnemyKind.Unmasked && r.iTorso >= 0)
                r.chains = CreatureRig.Pivot(r.piv[r.iTorso], Vector3.zero, "chains");

            // Parts.
            int np = spec.parts != null ? spec.parts.Length : 0;
            // Both arrays take the length of spec.parts even if some parts fail to build.
            r.part = new Transform[np]; r.partNight = new bool[np];
            for (int i = 0; i < np; i++)
            {
                var pi = spec.parts[i];
                Transform pivot = null;
                // Unlike the parent search, this scans every pivot; the first name match wins and
                // no match leaves the part on root.
                for (int j = 0; j < n; j++)
                    if (spec.pivots[j].name == pi.pivot) { pivot = r.piv[j]; break; }
                if (!pivot) pivot = r.root;
                // Any key containing "_chain" is moved under the chains pivot, overriding the
                // spec's pivot, but only when that pivot exists (an Unmasked with a torso).
                if (r.chains && pi.key.IndexOf("_chain", StringComparison.Ordinal) >= 0) pivot = r.chains;
                // Each lantern swings on its own pivot at its top; the part is offset back down by the
                // same amount.
                int lantern = r.kind == EnemyKind.Lanternbearer ? LanternIndex(pi.key) : -1;
                // at is the top of the part's bounds, centred in z; for max.y 0.5 and z from -0.1
                // to 0.3 it is (0, 0.5, 0.1). hang sits there and lantern_off at -at, so at rest
                // the lantern is where it would be without them, and rotating hang swings it about
                // its top.
                if (lantern >= 0)
                {
                    Vector3 at = new Vector3(0f, pi.max.y, (pi.min.z + pi.max.z) * 0.5f);
                    r.hang[lantern] = CreatureRig.Pivot(pivot, at, "hang" + lantern);
                    pivot = CreatureRig.Pivot(r.hang[lantern], -at, "lantern_off");
                }
                var t = ElyKit.PartAuthored(pivot, pi, spec.surface);
                // partNight is filled even when t is null, and ShowNight checks the part before
                // touching it.
                r.part[i] = t; r.partNight[i] = pi.group == 2;
                if (!t) continue;
                // Shrinks the authored scale of this one part per axis.
                if (pi.key == "ely_cinderfinch_n_breast")
                    t.localScale = Vector3.Scale(t.localScale, new Vector3(0.7f, 0.85f, 0.95f));
                if (pi.key == "ely_seepling_mask") r.maskPart = t;
                if (pi.key == "ely_unclaimedhand_blade") r.bladePart = t;
                // Only chain keys of an Unmasked rig with a chains pivot are recorded for
                // dropping.
                if (r.chains)
                {
                    int ch = ChainIndex(pi.key);
                    if (ch >= 0) r.chainPart[ch] = t;
                }
            }

            // Standing water under the Seepling.
            if (r.kind == EnemyKind.Seepling) r.BuildPuddle();

            // Called for every kind; BuildRing returns without a ring for kinds it does not
            // handle.
            r.BuildRing();
            if (corrupted) r.Corrupt();

            // With an owner, ElyKit.BodyOf looks the body up; without one the nearest ElyBody
            // among the parents is used.
            r.body = owner ? ElyKit.BodyOf(owner) : go.GetComponentInParent<ElyBody>();
            if (r.body) r.body.tracked = true;

            // Starting visual height; Animate updates it each beat with the death or departure
            // scale.
            r.top = spec.heightNight * scale;

            // Same night test Animate uses each beat: no owner, or an owner in night that is not
            // unturned.
            r.ShowNight(!owner || (owner.elyNight && !owner.elyUnturned));
            return r;
        }

        // ---------------- joint routing ----------------

        static int LanternIndex(string key)
        {
            // Only exact keys match; any other key is not a lantern and gets no hang pivot.
            if (key == "ely_lanternbearer_lantern0") return 0;
            if (key == "ely_lanternbearer_lantern1") return 1;
            if (key == "ely_lanternbearer_lantern2") return 2;
            return -1;
        }

        /// <summary>
        /// Reads the last character as a digit 0 to 3; "..._chain2" gives 2, while "..._chain9",
        /// "..._chainA" or a key whose second-to-last char is not 'n' give -1.
        /// </summary>
        static int ChainIndex(string key)
        {
            // ends in _chainN
            int end = key.Length;
            if (end < 2 || key[end - 2] != 'n' || key.IndexOf("_chain", StringComparison.Ordinal) < 0) return -1;
            int c = key[end - 1] - '0';
            return c >= 0 && c < 4 ? c : -1;
        }

        /// <summary>
        /// Maps the known joint names to their index fields; unknown names are ignored and leave
        /// the index at -1.
        /// </summary>
        void Name(int i, string n)
        {
            switch (n)
            {
                case "body": iBody = i; break;
                case "mask": iMask = i; break;
                case "gauntlet": iGauntlet = i; break;
                case "blade": iBlade = i; break;
                case "cuff": iCuff = i; break;
                case "wing_l": iWingL = i; break;
                case "wing_r": iWingR = i; break;
                case "torso": iTorso = i; break;
                case "void": iVoid = i; break;
                case "arm_l": iArmL = i; break;
                case "arm_r": iArmR = i; break;
                case "leg_l": iLegL = i; break;
                case "leg_r": iLegR = i; break;
                case "robe": iRobe = i; break;
                case "head": iHead = i; break;
                case "pole": iPole = i; break;
            }
        }

        // -------------------- standing water (Seepling) --------------------

        // Two shared tide discs with their own scrolling materials; the group starts collapsed and is
        // scaled in and breathed by Seep.
        static Mesh puddleOuter, puddleInner;
        /// <summary>
        /// Shared by every Seepling rig; built the first time a puddle is made and never rebuilt.
        /// </summary>
        static Material puddleMatA, puddleMatB;

        /// <summary>
        /// When FxArt is not Ready the puddle is skipped and stays null; Seep, GoPose and Death all
        /// check for that.
        /// </summary>
        void BuildPuddle()
        {
            if (!FxArt.Ready) return;
            if (!puddleOuter) { var m = new MeshBuilder(); m.DiscUV(0.62f, 14, 0.02f); puddleOuter = m.Build("elySeepTideA"); }
            if (!puddleInner) { var m = new MeshBuilder(); m.DiscUV(0.34f, 12, 0.026f); puddleInner = m.Build("elySeepTideB"); }
            if (!puddleMatA) puddleMatA = TideMat("6a3a6a", 0.42f, -0.12f, "ely_seep_tide_a");
            if (!puddleMatB) puddleMatB = TideMat("9a4a7a", 0.50f, -0.20f, "ely_seep_tide_b");

            puddle = new GameObject("ely_seep_tide").transform;
            puddle.SetParent(root, false);
            Art.MeshObject("tideOuter", puddleOuter, puddleMatA, puddle);
            Art.MeshObject("tideInner", puddleInner, puddleMatB, puddle);
            // Starts at 0.001 rather than zero; Seep grows it to full over the first 0.15 s of
            // age.
            puddle.localScale = Vector3.one * 0.001f;
        }

        /// <summary>
        /// Colour comes from hex with its alpha replaced by a; the scroll vector is (0.6·scroll,
        /// scroll), so -0.12 gives (-0.072, -0.12).
        /// </summary>
        static Material TideMat(string hex, float a, float scroll, string name)
        {
            var m = FxArt.Mat(FxArt.Wind, false, 3f, 0.3f, 1f, 1f, 0.3f, 0.6f);
            m.name = name;
            var c = Art.Hex(hex);
            m.SetColor(BaseColorId, new Color(c.r, c.g, c.b, a));
            m.SetVector(ScrollId, new Vector4(scroll * 0.6f, scroll, 0f, 0f));
            return m;
        }

        // ---------------------------- the ring ----------------------------

        // A band on the gauntlet, the finch body or the void, one shared mesh per kind.
        static Mesh ringHand, ringFinch, ringVoid;

        /// <summary>
        /// Each case returns early when its host pivot is missing, leaving ring null; Seepling and
        /// Lanternbearer get no ring, and ShowNight skips a null ring.
        /// </summary>
        void BuildRing()
        {
            Transform host; Mesh m;
            switch (kind)
            {
                case EnemyKind.UnclaimedHand:
                    if (iGauntlet < 0) return;
                    if (!ringHand) ringHand = RingMesh("elyHandRing",
                        new Vector3(0f, 0.095f, -0.184f), Vector3.right, Vector3.up, 0.088f, 0.068f, 0.020f, new Vector2(0.375f, 0.125f), 12, false);
                    host = piv[iGauntlet]; m = ringHand; break;
                case EnemyKind.CinderFinch:
                    if (iBody < 0) return;
                    if (!ringFinch) ringFinch = RingMesh("elyFinchRing",
                        new Vector3(0.078f, 0.020f, 0.170f), Vector3.forward, Vector3.up, 0.032f, 0.030f, 0.012f, new Vector2(0.0625f, 0.125f), 8, true);
                    host = piv[iBody]; m = ringFinch; break;
                case EnemyKind.Unmasked:
                    if (iVoid < 0) return;
                    if (!ringVoid) ringVoid = RingMesh("elyVoidRing",
                        new Vector3(0f, 0.020f, 0.052f), Vector3.right, Vector3.up, 0.270f, 0.290f, 0.028f, new Vector2(0.375f, 0.125f), 16, false);
                    host = piv[iVoid]; m = ringVoid; break;
                default: return;
            }
            // The ring uses material slot 1 of the spec's surface and hangs on the host pivot, so
            // it follows that joint's pose.
            var rg = Art.MeshObject("ely_hush_ring", m, ElyMats.Get(spec.surface, 1), host);
            var r = rg.GetComponent<MeshRenderer>();
            // Shadow receiving is turned off on the ring renderer.
            if (r) r.receiveShadows = false;
            ring = rg.transform;
        }

        // A flat elliptical band around c in the ux/uy plane, each segment drawn with both windings so it
        // shows from either side; mirrorX adds a second copy at -c.x.
        static Mesh RingMesh(string name, Vector3 c, Vector3 ux, Vector3 uy, float ax, float ay, float th, Vector2 uv,
            int seg, bool mirrorX)
        {
            // For the hand ring (ax 0.088, ay 0.068, th 0.02, 12 segments) each segment spans 30°,
            // from outer radii 0.088/0.068 to inner 0.068/0.048; every vertex shares one uv, so
            // the band samples a single point of the texture.
            var mb = new MeshBuilder();
            for (int i = 0; i < (mirrorX ? 2 : 1); i++)
            {
                // With mirrorX the second pass reflects the centre, so the finch ring at x 0.078
                // also appears at x -0.078.
                var cc = i == 0 ? c : new Vector3(-c.x, c.y, c.z);
                for (int j = 0; j < seg; j++)
                {
                    float a0 = j * Mathf.PI * 2f / seg, a1 = (j + 1) * Mathf.PI * 2f / seg;
                    Vector3 oL = cc + ux * (Mathf.Cos(a0) * ax) + uy * (Mathf.Sin(a0) * ay);
                    Vector3 oR = cc + ux * (Mathf.Cos(a1) * ax) + uy * (Mathf.Sin(a1) * ay);
                    Vector3 iL = cc + ux * (Mathf.Cos(a0) * (ax - th)) + uy * (Mathf.Sin(a0) * (ay - th));
                    Vector3 iR = cc + ux * (Mathf.Cos(a1) * (ax - th)) + uy * (Mathf.Sin(a1) * (ay - th));
                    // The second quad lists the same corners in reverse order, giving each segment
                    // both windings.
                    mb.QuadUV(oL, oR, iR, iL, uv, uv, uv, uv);
                    mb.QuadUV(iL, iR, oR, oL, uv, uv, uv, uv);
                }
            }
            return mb.Build(name);
        }

        // ---------------------------- corrupted ----------------------------

        void Corrupt()
        {
            // Host priority is mask, void, gauntlet, head, body, then root; the first pivot the
            // spec has wins.
            Transform host = iMask >= 0 ? piv[iMask] : iVoid >= 0 ? piv[iVoid] : iGauntlet >= 0 ? piv[iGauntlet] : iHead >= 0 ? piv[iHead] : iBody >= 0 ? piv[iBody] : root;
            // Offset under the host: Unmasked and UnclaimedHand each have their own, every other
            // kind shares the last.
            Vector3 at = kind == EnemyKind.Unmasked ? new Vector3(0.12f, -0.12f, 0.06f)
                       : kind == EnemyKind.UnclaimedHand ? new Vector3(0f, 0.17f, -0.185f)
                       : new Vector3(0f, -0.07f, 0.04f);
            // The eye is made through ElyKit.Part under the chosen host, so it follows that
            // joint's pose.
            eye4 = ElyKit.Part(host, "ely_corrupt_eye4", 1f, "core", new Vector3(0.05f, 0.05f, 0.02f), at);
        }

        // ---------------------------- night / death ----------------------------

        void ShowNight(bool on)
        {
            // Called every beat, so nothing is done unless the state changed since the last
            // applied call.
            if (nightSet && on == nightShown) return;
            nightSet = true; nightShown = on;
            for (int i = 0; i < part.Length; i++)
                if (partNight[i] && part[i] && part[i].gameObject.activeSelf != on) part[i].gameObject.SetActive(on);
            // The ring follows the night state like the night parts.
            if (ring && ring.gameObject.activeSelf != on) ring.gameObject.SetActive(on);
        }

        /// <summary>Starts the departure, once; later calls are ignored. chest picks the CinderFinch
        /// variant, dur is at least 0.2 seconds.</summary>
        public void Go(bool chest, float dur)
        {
            // Only the first call counts; goStart is never cleared.
            if (goStart >= 0f) return;
            // A shorter dur is raised: 0.1 becomes 0.2.
            goStart = Time.time; goDur = Mathf.Max(0.2f, dur);
            goChest = chest;
        }

        // ---------------------------- pose helpers ----------------------------

        void Rest()
        {
            // Add and Scale build on the current transform, so without this reset offsets and
            // rotations would pile up from beat to beat.
            for (int i = 0; i < piv.Length; i++)
            {
                var p = piv[i];
                if (!p) continue;
                p.localPosition = rest[i];
                p.localRotation = Quaternion.identity;
                p.localScale = Vector3.one;
            }
            // The chains pivot and lantern hangs are not in piv, so they are reset here.
            if (chains)
            {
                chains.localPosition = Vector3.zero;
                chains.localRotation = Quaternion.identity;
            }
            for (int i = 0; i < 3; i++)
                if (hang[i]) hang[i].localRotation = Quaternion.identity;
        }

        /// <summary>
        /// Position is added and rotation multiplied on the right, so deul turns in the pivot's own
        /// frame after earlier rotations; a missing index or destroyed pivot is skipped.
        /// </summary>
        void Add(int i, Vector3 dpos, Vector3 deul)
        {
            if (i < 0) return;
            var p = piv[i];
            if (!p) return;
            p.localPosition += dpos;
            if (deul != Vector3.zero) p.localRotation = p.localRotation * Quaternion.Euler(deul);
        }

        /// <summary>
        /// Multiplies per axis, so several Scale calls on one pivot compound.
        /// </summary>
        void Scale(int i, Vector3 mul)
        {
            if (i < 0) return;
            var p = piv[i];
            if (p) p.localScale = Vector3.Scale(p.localScale, mul);
        }

        /// <summary>
        /// Smoothstep of the clamped input: 0.25 gives 0.15625, 0.5 gives 0.5, and anything at or
        /// past 1 gives 1.
        /// </summary>
        static float Smooth(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        // ---------------------------- the motion clock ----------------------------

        /// <summary>Poses on a throttled clock: less often when the player is far away or quality is
        /// reduced.</summary>
        protected override void Animate(float dt)
        {
            if (!root) return;
            // A zero or negative dt still poses once at a 60 Hz step, so the rig leaves its spawn
            // layout; after that only the QA pose keeps posing.
            if (dt <= 0f)
            {
                if (elyPosed0 && qaSu < 0f) return;
                dt = 1f / 60f;
            }
            elyPosed0 = true;

            poseAcc += dt;
            var pl = Player.I;
            // Compares squared distance with 324, so far means more than 18 units from the player;
            // with no player it is false.
            bool far = pl && (pl.Pos - transform.position).sqrMagnitude > 18f * 18f;
            // Reduced quality overrides distance; otherwise far rigs use the elyFar setting and
            // near ones the ely setting, with 15, 30 and 60 as the coded fallbacks.
            float rate = LodeQuality.Reduced ? LiveConfig.F("anim.elyHot", 15f, 10f, 60f) :
                         far ? LiveConfig.F("anim.elyFar", 30f, 10f, 60f) : LiveConfig.F("anim.ely", 60f, 10f, 60f);
            // Off-beat calls return here with poseAcc still growing, so the next beat covers all
            // the time missed.
            if (!AnimClock.Due(poseAcc, rate, ref poseBeat, 0.07f)) return;

            // Capped so one long gap cannot jolt the springs: after a 0.25 s stall the beat
            // advances only 0.1 s.
            dt = Mathf.Min(poseAcc, 0.1f);
            poseAcc = 0f;

            age += dt;

            bool night = !owner || (owner.elyNight && !owner.elyUnturned);
            // Night state is checked each beat, before the QA branch, so QA posing also tracks it.
            ShowNight(night);

            if (qaSu >= 0f) { QaPose(qaSu); return; }

            // Track runs first so speedNow is current when travel advances.
            Track(dt);
            travel += speedNow * dt;

            // Rest must come before any pose layer.
            Rest();

            // Root position, tilt, squash and scale are rebuilt from these each beat; the pose
            // methods change rootPitch, squash and deathAlpha.
            Vector3 rooty = Vector3.zero;
            Vector3 rootPitch = Vector3.zero;
            float squash = 0f;
            float deathAlpha = 1f;

            // Death replaces both the kind's motion and the departure pose.
            if (deadPose)
            {
                // Latched so leftovers are spawned once, on the first death beat.
                if (!deathDropped) { deathDropped = true; DeathDrops(); }
                Death(ref deathAlpha);
            }
            else
            {
                // Dawn-struck enemies move at 0.15 speed and shake in place.
                bool han = owner && owner.elyDawnstruck;
                // The 0.15 factor reaches only the dt given to the kind's method, so its springs
                // settle slower; sines driven by t and travel run at the same rate.
                float rateMul = han ? 0.15f : 1f;

                switch (kind)
                {
                    case EnemyKind.Seepling: Seep(dt * rateMul); break;
                    case EnemyKind.UnclaimedHand: Hand(dt * rateMul); break;
                    case EnemyKind.CinderFinch: Finch(dt * rateMul); break;
                    case EnemyKind.Unmasked: Unm(dt * rateMul, ref squash); break;
                    case EnemyKind.Lanternbearer: Bearer(dt * rateMul); break;
                }

                if (han)
                {
                    // About 5.9 shakes per second of ±0.8° roll on the root.
                    rootPitch.z += Mathf.Sin(t * 37f) * 0.8f;
                }

                // Departure pose.
                float go = goStart >= 0f ? Mathf.Clamp01((Time.time - goStart) / goDur) : 0f;
                if (go > 0f)
                {
                    // Latched so departure leftovers are dropped once, on the first departure
                    // beat.
                    if (!goDropped) { goDropped = true; GoDrops(); }
                    GoPose(go, ref deathAlpha);
                }
            }

            root.localPosition = rooty;
            root.localRotation = Quaternion.Euler(rootPitch);
            // A squash of 0.05 gives a root scale of 1.025 wide by 0.95 tall before base and death
            // scale.
            float wide = 1f + squash * 0.5f, tall = 1f - squash;
            root.localScale = new Vector3(wide, tall, wide) * scaleBase * deathAlpha;
            // Follows the shrink so VisualTop drops with the rig.
            top = spec.heightNight * scaleBase * deathAlpha;
        }

        // ---------------- per-enemy motion ----------------

        void Seep(float dt)
        {
            // Full walk at speed 6; at speed 3 walk is 0.5.
            float walk = Mathf.Clamp01(speedNow / 6f);
            float prep = Preparation, strike = StrikeWeight;

            // Time snapped to 1/15 s steps, so the twist and cling wobble change in steps.
            float lapStep = Mathf.Floor(t * 15f) / 15f;
            float appear = Smooth(age / 0.4f);
            // Travel snapped to 0.08 steps; the absolute sine repeats every 0.32 units of travel
            // and peaks at 0.06·walk.
            float swim = Mathf.Abs(Mathf.Sin(Mathf.Floor(travel / 0.08f) * 0.08f / 0.32f * Mathf.PI)) * 0.06f * walk;

            // At walk 0.5 with no windup, strike or cling the lean target is 12°; clinging adds
            // 14°.
            float lean = sLean.Step(walk * 24f - prep * 14f + strike * 28f + (cling ? 14f : 0f), 5f, 0.6f, dt);
            float twist = Mathf.Sin(lapStep * 2.6f + seed) * (cling ? 5f : 3f);
            float hang = cling ? 0.11f : 0f;

            // At age 0 the body sits 0.45 lower and rises as appear reaches 1 after 0.4 s;
            // clinging lowers it a further 0.11.
            Add(iBody, new Vector3(0f, swim - hang - (1f - appear) * 0.45f, strike * 0.12f), new Vector3(lean, 0f, twist));
            // Height grows from 0.12 to full as the Seepling appears and dips up to 6% with
            // windup.
            Scale(iBody, new Vector3(1f + prep * 0.1f, Mathf.Lerp(0.12f, 1f, appear) * (1f - prep * 0.06f), 1f));
            // Clinging holds the mask at about -26° with a ±3° stepped wobble; otherwise windup
            // and strike tilt it.
            Add(iMask, Vector3.zero, new Vector3(cling ? -26f + Mathf.Sin(lapStep * 11f) * 3f : -prep * 10f + strike * 6f, 0f, 0f));

            if (puddle)
            {
                // The puddle reaches full size in 0.15 s, then breathes ±4%; the 0.001 floor keeps
                // its scale above zero.
                float sc = Mathf.Max(0.001f, Smooth(age / 0.15f) * (1f + Mathf.Sin(t * 1.7f + seed) * 0.04f));
                puddle.localScale = Vector3.one * sc;
            }
        }

        void Hand(float dt)
        {
            // Full walk at speed 5; appear takes 0.5 s.
            float walk = Mathf.Clamp01(speedNow / 5f);
            float prep = Preparation, strike = StrikeWeight;
            float appear = Smooth(age / 0.5f);

            // The sine runs at 0.75 cycles per second with 0.07 height.
            float bob = sBob.Step(Mathf.Sin(t * 1.5f * 6.2832f * 0.5f + seed) * 0.07f, 1.5f, 0.6f, dt);
            // Turning leans the hand up to ±25°, plus a slow ±6° sway.
            float lean = sLean.Step(Mathf.Clamp(-turn * 0.04f, -25f, 25f) + Mathf.Sin(t * 0.9f + seed) * 6f, 1.5f, 0.6f, dt);
            // Eases toward 1 while tellA or tellB is set and back to 0 otherwise.
            float point = sPoint.Step(tellA || tellB ? 1f : 0f, 6f, 0.8f, dt);

            // The gauntlet starts 1.25 below and rises as it appears; tellA thrusts it forward by
            // up to 0.28, tellB swings its yaw from -70·prep to +70 as strike goes from 0 to 1.
            Add(iGauntlet, new Vector3(0f, bob - (1f - appear) * 1.25f + strike * 0.04f, tellA ? strike * 0.28f : 0f), new Vector3(walk * 14f - prep * 10f * point + strike * 12f, tellB ? Mathf.Lerp(-70f * prep, 70f, strike) : 0f, lean));
            // The blade folds to -90° pitch at full point.
            Add(iBlade, Vector3.zero, new Vector3(-90f * point, 0f, 0f));

            // The cuff trails the walk and strike, and turns up to ±40° with turn.
            float cx = sCuffX.Step(-walk * 32f - strike * 22f + Mathf.Sin(t * 2.1f + seed) * 5f, 1.5f, 0.35f, dt);
            float cy = sCuffY.Step(Mathf.Clamp(-turn * 0.06f, -40f, 40f), 1.5f, 0.35f, dt);
            Add(iCuff, Vector3.zero, new Vector3(cx, cy, 0f));
        }

        void Finch(float dt)
        {
            float walk = Mathf.Clamp01(speedNow / 6f);
            float prep = Preparation;

            // The wings flap on a clock stepped at 15 per second.
            float lp = Mathf.Floor(t * 15f) / 15f;
            // Appear takes 0.35 s, the fastest of the kinds.
            float appear = Smooth(age / 0.35f);
            float d = Mathf.Clamp01(dive);
            // lp is a multiple of 1/15, so the sine's argument is kπ + seed and the wing flips
            // between +46·sin(seed) and -46·sin(seed) each step; dive blends it toward a fixed
            // 72°.
            float flap = Mathf.Lerp(Mathf.Sin(lp * 6.2832f * 7.5f + seed) * 46f, 72f, d);
            Add(iWingL, Vector3.zero, new Vector3(0f, 0f, -flap));
            Add(iWingR, Vector3.zero, new Vector3(0f, 0f, flap));

            float lean = sLean.Step(Mathf.Clamp(-turn * 0.06f, -35f, 35f), 4f, 0.5f, dt);
            float bob = Mathf.Sin(t * 4f + seed) * 0.05f * (1f - d);
            // The body drops in from 1.1 above while appearing, sinks 0.95 and pitches 48° at full
            // dive, and the bob fades as dive rises.
            Add(iBody, new Vector3(0f, bob - d * 0.95f + (1f - appear) * 1.1f, 0f), new Vector3(walk * 10f + d * 48f - prep * 8f, 0f, lean));
            // The body grows from 30% to full size over the appear ramp.
            Scale(iBody, Vector3.one * Mathf.Lerp(0.3f, 1f, appear));
        }

        void Unm(float dt, ref float squash)
        {
            // Full walk at speed 3; appear takes 0.8 s.
            float walk = Mathf.Clamp01(speedNow / 3f);
            float prep = Preparation, strike = StrikeWeight;
            float appear = Smooth(age / 0.8f);

            // The sine of phase completes a cycle every 3.4 units of travel, one kick each way.
            float phase = travel / 1.7f * Mathf.PI;
            float kick = Mathf.Sin(phase) * 22f * walk;
            // The absolute sine makes the torso dip twice per stride cycle, up to 0.09 at full
            // walk.
            float drop = -Mathf.Abs(Mathf.Sin(phase)) * 0.09f * walk;

            // Arms swing out of phase with the feet, and lift with the gesture.
            float armL = sArmL.Step(-Mathf.Sin(phase - 1f) * 26f * walk, 1.2f, 0.3f, dt);
            float armR = sArmR.Step(Mathf.Sin(phase - 1f) * 26f * walk, 1.2f, 0.3f, dt);
            // During tellB the lift target never drops below 0.35, so the arms rise before windup
            // starts.
            float lift = sLift.Step(tellB ? Mathf.Max(prep, 0.35f) : 0f, 3f, 0.7f, dt);

            float gestF = tellB ? strike : 0f;
            // tellA flares fully and tellC to 0.7; tellA wins if both are set.
            float flareF = sFlare.Step(tellA ? 1f : tellC ? 0.7f : 0f, 4f, 0.5f, dt);

            // While appearing the torso starts pitched 25° and 0.6 lower and eases upright.
            float pitch = walk * 5f + (tellC ? prep * 8f : 0f) + gestF * 14f + (1f - appear) * 25f;
            Add(iTorso, new Vector3(0f, drop - (1f - appear) * 0.6f - gestF * 0.1f, 0f), new Vector3(pitch, 0f, Mathf.Sin(phase * 0.5f) * 2f * walk));
            Add(iLegL, Vector3.zero, new Vector3(kick, 0f, 0f));
            Add(iLegR, Vector3.zero, new Vector3(-kick, 0f, 0f));

            // Arms roll outward up to 32°, with opposite signs on each side.
            float flareRad = flareF * 32f;
            // Full lift raises each arm 165°, on top of the counter-swing.
            Add(iArmL, Vector3.zero, new Vector3(armL - lift * 165f + gestF * 25f, 0f, -flareRad));
            Add(iArmR, Vector3.zero, new Vector3(armR - lift * 165f + gestF * 25f, 0f, flareRad));

            // The chains group lifts with the arms and dips on the gesture.
            if (chains) chains.localPosition = new Vector3(0f, lift * 0.55f - gestF * 0.25f, 0f);

            // The void takes the opposite of the torso's drop and pitch.
            Add(iVoid, new Vector3(0f, -drop, 0f), new Vector3(-pitch, 0f, 0f));
            Scale(iVoid, new Vector3(1f + flareF * 0.16f, 1f + flareF * 0.16f, 1f));

            // Only a tellB gesture squashes; Animate turns this into the root's wide and tall
            // scale.
            squash = gestF * 0.05f;
        }

        void Bearer(float dt)
        {
            float walk = Mathf.Clamp01(speedNow / 3f);
            float prep = Preparation, strike = StrikeWeight;

            // f counts half seconds; s flips sign each half second, so the robe and head rock side
            // to side.
            float f = t * 2f;
            float fl = f - Mathf.Floor(f);
            float s = (Mathf.FloorToInt(f) & 1) == 0 ? 1f : -1f;
            // The bounce decays quadratically through each half second; standing still, it starts
            // at 0.015 (walk floor 0.25).
            float squash = (1f - fl) * (1f - fl) * 0.06f * Mathf.Max(walk, 0.25f);

            // tellC twists the robe from -18·prep to +30 as strike grows; tellA adds a fixed 4°
            // lean.
            Add(iRobe, new Vector3(0f, -squash, 0f), new Vector3(walk * 3f + (tellA ? 4f : 0f) - prep * 5f + strike * 6f, tellC ? -prep * 18f + strike * 30f : 0f, s * 2.5f * Mathf.Max(walk, 0.3f)));
            Add(iHead, Vector3.zero, new Vector3(4f, 0f, s * 3f));

            // With tellC the pole turns from -55·prep to +60 as strike goes from 0 to 1, easing
            // back to 0 otherwise.
            float raise = sPole.Step(tellC ? Mathf.Lerp(-55f * prep, 60f, strike) : 0f, 4f, 0.55f, dt);
            Add(iPole, Vector3.zero, new Vector3(tellA ? 18f : 0f, raise, 0f));

            for (int i = 0; i < 3; i++)
            {
                if (!hang[i]) continue;
                // Each lantern has its own phase offsets and a smaller second spring argument
                // (1.2, 1.08, 0.96 for x), so the three swing apart.
                float x = sHangX[i].Step(-walk * 10f - strike * 14f + Mathf.Sin(t * 1.7f + i * 1.3f + seed) * 5f, 1.2f - i * 0.12f, 0.25f, dt);
                float z = sHangZ[i].Step(Mathf.Sin(t * 1.3f + i * 1.1f) * 4f + Mathf.Clamp(turn * 0.03f, -18f, 18f) - raise * 0.15f, 1.1f - i * 0.1f, 0.25f, dt);
                // Rotation is set outright, not through Add, and the pole's raise tilts the
                // lanterns the other way.
                hang[i].localRotation = Quaternion.Euler(x, 0f, z);
            }
        }

        // ---------------- departure ----------------
        //
        // One departure pose per enemy, layered on the rest pose; scale is left alone unless the kind
        // shrinks the whole rig.

        void GoPose(float go, ref float scale)
        {
            switch (kind)
            {
                case EnemyKind.Seepling:
                {
                    // The melt starts at go 0.1; at go 0.55 b is Smooth(0.5) = 0.5, so the body is
                    // half squashed.
                    float b = Smooth((go - 0.1f) / 0.9f);
                    Add(iBody, new Vector3(0f, -0.5f * b, 0f), Vector3.zero);
                    Scale(iBody, new Vector3(1f + b * 0.25f, Mathf.Lerp(1f, 0.06f, b), 1f + b * 0.25f));
                    if (puddle) puddle.localScale = Vector3.one * Mathf.Max(0.001f, 1f - 0.45f * b);
                    break;
                }
                case EnemyKind.UnclaimedHand:
                {
                    // Two phases: d sinks the gauntlet 0.36 over the first 45%, then e lifts it
                    // 0.5, tips it and shrinks it to 0.001; at go 1 the net offset is +0.14.
                    float d = Smooth(go / 0.45f), e = Smooth((go - 0.45f) / 0.55f);
                    Add(iGauntlet, new Vector3(0f, -0.36f * d + 0.50f * e, 0f), new Vector3(-40f * e, 0f, 0f));
                    Scale(iGauntlet, Vector3.one * Mathf.Max(0.001f, 1f - e));
                    break;
                }
                case EnemyKind.CinderFinch:
                {
                    float e = Smooth(go);
                    // The chest variant rises 0.9 and shrinks the whole rig to 0.15 at the end;
                    // the other flies 6 up as e² and ends at scale 0.4.
                    if (goChest)
                    {
                        Add(iBody, new Vector3(0f, 0.9f * e, 0f), new Vector3(-35f * e, 0f, 0f));
                        scale = Mathf.Max(0.15f, 1f - e * e * 0.85f);
                    }
                    else
                    {
                        Add(iBody, new Vector3(0f, 6f * e * e, 0f), new Vector3(-40f * e, 0f, 0f));
                        scale = Mathf.Max(0.05f, 1f - 0.6f * e);
                    }
                    break;
                }
                case EnemyKind.Unmasked:
                {
                    // The void closes over the first 60% while the torso sinks and flattens from
                    // go 0.2 on.
                    float e = Smooth(go / 0.6f), f = Smooth((go - 0.2f) / 0.8f);
                    Scale(iVoid, new Vector3(Mathf.Max(0.001f, 1f - e), Mathf.Max(0.001f, 1f - e), 1f));
                    Add(iTorso, new Vector3(0f, -1.1f * f, 0f), new Vector3(12f * f, 0f, 0f));
                    Scale(iTorso, new Vector3(1f, Mathf.Lerp(1f, 0.35f, f), 1f));
                    break;
                }
            }
        }

        /// <summary>
        /// Only Seepling, UnclaimedHand and Unmasked leave anything; each original part is hidden
        /// after its copy is dropped.
        /// </summary>
        void GoDrops()
        {
            switch (kind)
            {
                case EnemyKind.Seepling:
                    if (maskPart && maskPart.gameObject.activeSelf)
                    {
                        // The mask is laid at height 0.03 under its current position.
                        Vector3 t = maskPart.position; t.y = 0.03f;
                        ElyBornLeftovers.Drop(maskPart, t, Quaternion.Euler(-88f, transform.eulerAngles.y + 8f, 0f),
                            Vector3.one, 0.32f, 4f, 0.6f);
                        maskPart.gameObject.SetActive(false);
                    }
                    break;
                case EnemyKind.UnclaimedHand:
                    if (bladePart && bladePart.gameObject.activeSelf)
                    {
                        // The blade is planted 0.02 ahead of the rig.
                        Vector3 at = transform.position + transform.forward * 0.02f;
                        ElyBornLeftovers.DropPlanted(bladePart,
                            at, transform.eulerAngles.y, 0.4f, 0.45f, 2f, 0.5f);
                        bladePart.gameObject.SetActive(false);
                    }
                    break;
                case EnemyKind.Unmasked:
                    // Chains drop with hold 1.4 here, 1.6 at death.
                    DropChains(1.4f);
                    break;
            }
        }

        // ---------------- death ----------------

        void Death(ref float scale)
        {
            // Death eases in over 0.5 s, using the smoothstep Smooth uses.
            float p = Mathf.Clamp01(deathT / 0.5f);
            float e = p * p * (3f - 2f * p);
            switch (kind)
            {
                case EnemyKind.Seepling:
                    Add(iBody, new Vector3(0f, -0.42f * e, 0f), Vector3.zero);
                    Scale(iBody, new Vector3(1f + 0.3f * e, Mathf.Lerp(1f, 0.05f, e), 1f + 0.3f * e));
                    // The puddle shrinks from 0.15 s to 0.65 s after death.
                    if (puddle) puddle.localScale = Vector3.one * Mathf.Max(0.001f, 1f - Smooth((deathT - 0.15f) / 0.5f));
                    break;

                case EnemyKind.UnclaimedHand:
                    // e² makes the gauntlet fall slowly at first, then faster, up to 1.22.
                    Add(iGauntlet, new Vector3(0f, -1.22f * e * e, 0f), new Vector3(-55f * e, 0f, 72f * e));
                    break;

                case EnemyKind.CinderFinch:
                    Add(iBody, new Vector3(0f, -1.32f * e * e, 0f), new Vector3(30f * e, 0f, 55f * e));
                    Add(iWingL, Vector3.zero, new Vector3(0f, 0f, 80f * e));
                    Add(iWingR, Vector3.zero, new Vector3(0f, 0f, -80f * e));
                    break;

                case EnemyKind.Unmasked:
                    Scale(iVoid, new Vector3(Mathf.Max(0.001f, 1f - e), Mathf.Max(0.001f, 1f - e), 1f));
                    // The Unmasked's torso slumps over 0.8 s, longer than the void's 0.5 s close.
                    float f = Smooth(deathT / 0.8f);
                    Add(iTorso, new Vector3(0f, -0.95f * f, 0.4f * f), new Vector3(75f * f, 0f, 0f));
                    Add(iArmL, Vector3.zero, new Vector3(-30f * f, 0f, -10f * f));
                    Add(iArmR, Vector3.zero, new Vector3(-30f * f, 0f, 10f * f));
                    break;

                case EnemyKind.Lanternbearer:
                    // The Lanternbearer lies down over 1.1 s; its robe flattens in z during the
                    // first 40% of that.
                    float lay = Mathf.Clamp01(deathT / 1.1f), q = lay * lay;
                    Scale(iRobe, new Vector3(1f + 0.08f * lay, 1f, Mathf.Lerp(1f, 0.12f, Smooth(lay / 0.4f))));
                    Add(iRobe, new Vector3(0.6f * q, 1.6f * q, 0f), new Vector3(0f, 140f * lay, 18f * lay));
                    // Whole-rig shrink starts at lay 0.55; at deathT 0.8, lay is about 0.727 and
                    // scale about 0.66.
                    scale = Mathf.Max(0.001f, 1f - Smooth((lay - 0.55f) / 0.45f));
                    break;

            }
        }

        /// <summary>Drops each enemy's leftover parts once at death: the Seepling's mask as two halves,
        /// the hand's blade planted, the Unmasked's chains; the Lanternbearer's pole is hidden.</summary>
        void DeathDrops()
        {
            switch (kind)
            {
                case EnemyKind.Seepling:
                    // Two copies of the one mask part, each half width in x, land 0.12 to either
                    // side with different yaws.
                    if (maskPart && maskPart.gameObject.activeSelf)
                    {
                        Vector3 anchor = maskPart.position;
                        Vector3 side = transform.right;
                        float yaw = transform.eulerAngles.y;
                        ElyBornLeftovers.Drop(maskPart, new Vector3(anchor.x, 0.03f, anchor.z) - side * 0.12f,
                            Quaternion.Euler(-86f, yaw - 24f, 0f), new Vector3(0.5f, 1f, 1f), 0.3f, 1.5f, 0.5f);
                        ElyBornLeftovers.Drop(maskPart, new Vector3(anchor.x, 0.03f, anchor.z) + side * 0.12f,
                            Quaternion.Euler(-86f, yaw + 31f, 0f), new Vector3(0.5f, 1f, 1f), 0.34f, 1.5f, 0.5f);
                        maskPart.gameObject.SetActive(false);
                    }
                    break;
                case EnemyKind.UnclaimedHand:
                    if (bladePart && bladePart.gameObject.activeSelf)
                    {
                        // The blade is planted 0.25 ahead with a 12° yaw.
                        ElyBornLeftovers.DropPlanted(bladePart,
                            transform.position + transform.forward * 0.25f, transform.eulerAngles.y + 12f,
                            0.16f, 0.14f, 3f, 0.5f);
                        bladePart.gameObject.SetActive(false);
                    }
                    break;
                case EnemyKind.Unmasked:
                    DropChains(1.6f);
                    break;
                case EnemyKind.Lanternbearer:
                    // Deactivating the pole pivot hides everything under it; nothing is dropped
                    // for it.
                    if (iPole >= 0 && piv[iPole]) piv[iPole].gameObject.SetActive(false);
                    break;
            }
        }

        /// <summary>
        /// Each visible chain lands at a staggered height (0.06 to 0.18), alternating sides, 0.2
        /// back to 0.16 ahead, and turned 37° more per index.
        /// </summary>
        void DropChains(float hold)
        {
            for (int i = 0; i < 4; i++)
            {
                var ch = chainPart[i];
                // Already hidden chains are skipped, so a death after a departure drop spawns
                // nothing new.
                if (!ch || !ch.gameObject.activeSelf) continue;
                Vector3 at = ch.position; at.y = 0.06f + i * 0.04f;
                at += transform.right * ((i & 1) == 0 ? -0.18f : 0.2f) + transform.forward * (0.12f * i - 0.2f);
                ElyBornLeftovers.Drop(ch, at, Quaternion.Euler(0f, transform.eulerAngles.y + i * 37f, (i & 1) == 0 ? 8f : -6f),
                    new Vector3(1.05f, 0.45f, 1.05f), 0.22f + i * 0.05f, hold, 0.5f);
                ch.gameObject.SetActive(false);
            }
        }

        /// <summary>QA: poses the departure at 1 - su; su outside (0, 1) restores the neutral pose.</summary>
        public void QaPose(float su)
        {
            // su 0.25 poses departure at 0.75; motion, death and the drop latches are left alone,
            // so no leftovers spawn.
            Rest();
            float sc = 1f;
            if (su > 0f && su < 1f) GoPose(1f - su, ref sc);
            // At the neutral ends the puddle is set to full; within the range the Seepling's
            // GoPose sets it.
            if (puddle && (su <= 0f || su >= 1f)) puddle.localScale = Vector3.one;
            root.localPosition = Vector3.zero; root.localRotation = Quaternion.identity;
            // Root is set without squash, so only the departure's own scale applies.
            root.localScale = Vector3.one * scaleBase * sc;
            top = spec.heightNight * scaleBase * sc;
        }
    }
}
