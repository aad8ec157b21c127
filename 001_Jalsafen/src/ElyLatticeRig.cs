/*
 * Poses the lattice enemies' rigs. Build makes the pivot tree and parts from an ElySpec.Rig and
 * caches each pivot's day and night pose and each part's day and night weight; Animate then poses
 * at a throttled rate. Each pose step first rewrites every pivot from the form blend in PoseFace,
 * so the per-kind drives can add offsets and turns on top without piling up across frames. The
 * public fields are inputs that this class only reads. The blend su runs from 0 for the day form
 * to 1 for the night form, and a turn, the death pose or a QA hold each take over from the kind
 * drives.
 */
using UnityEngine;

namespace Jalsafen
{
    // One of these stands on every Ely lattice enemy (Tessera, Stellate, LivingHalo, Cairnwyrm).
    // Built once from the enemy's spec like the meadow rig, both forms side by side and crossfaded
    // through a turn; then driven each frame by the enemy: the Tessera's line, disc and split; the
    // Stellate's fold shape, ward face, phase-out, charge, aim and beam; the Halo's crown over an
    // ally and its orbit roll; the Cairnwyrm's exposed head, its toss and return and the cubes
    // that topple and restack, which it gives up to LatticeCairns when it dies.
    public sealed class ElyLatticeRig : FluidRig
    {
        public int atk;
        public float line, disc, split;
        public int shape;                // 0 solo, 1 Wall, 2 Skewer, 3 Cage
        public float wardYaw, phaseOut, charge;
        public bool aim;
        public Vector3 aimDir, beamDir, tossAt;
        /// <summary>
        /// Beam length in world units; below 0.1 it is drawn at 0.1.
        /// </summary>
        public float beam, beamLen = 20f;
        public bool crowning, allyWard;
        public Enemy crownAlly;
        public float orbitRoll, expose, topple, restack, toss, tossBack;
        /// <summary>
        /// Set to 0 or above to hold the blend at that value in place of every other pose; a
        /// negative value leaves normal animation on.
        /// </summary>
        public float qaSu = -1f;

        Enemy owner;
        EnemyKind kind;
        ElySpec.Rig spec;
        ElyBody body;

        /// <summary>
        /// Cached rest poses per pivot: the d arrays for su 0 and the n arrays for su 1, each as
        /// position, Euler angles and scale.
        /// </summary>
        Transform[] piv;
        Vector3[] dP, nP, dE, nE, dS, nS;
        Transform[] part;
        Vector3[] partBase;
        /// <summary>
        /// Part weights at su 0 and su 1; a part shows when its weight is above 0.001 and is then
        /// scaled by it.
        /// </summary>
        float[] partDay, partNight;
        /// <summary>
        /// partTaken marks parts handed to the cairn so PoseFace never turns them back on.
        /// </summary>
        bool[] partOn, partTaken;
        bool tracks, partTracks;

        /// <summary>
        /// Pivot indices found by name in Name; -1 means the spec has no such pivot, and the
        /// helpers skip negatives.
        /// </summary>
        int iCore = -1, iStar = -1, iEye = -1, iEyeN = -1, iRing = -1, iTeeth = -1, iHead = -1, iJaw = -1;
        int[] iTetra3, iFace8, iSpike6, iEyes3, iLink3, iCube3;

        Transform beamT;
        Spring sSpin, sRoll, sHead;
        Vector3 headAt;                  // the tossed head's last world position
        /// <summary>
        /// lastSu keeps the blend of the last turn frame so a death mid-turn holds it; it is -1
        /// when no turn was showing.
        /// </summary>
        float poseAcc, lastSu = -1f, scaleBase = 1f, top, spin, wardSmoothed;
        long poseBeat;
        /// <summary>
        /// cairnTaken makes TakeCairn a one-time hand-over.
        /// </summary>
        bool posed0, cairnTaken;

        public float VisualTop { get { return top; } }
        public float RigScale { get { return scaleBase; } }

        // ---------------------------------------------------------- Build ----

        public static ElyLatticeRig Build(Transform parent, Enemy owner, ElySpec.Rig spec, float scale, bool corrupted)
        {
            var go = new GameObject("ElyLatticeRig");
            go.transform.SetParent(parent, false);
            var r = go.AddComponent<ElyLatticeRig>();
            r.owner = owner; r.kind = spec.kind; r.spec = spec;
            r.s = scale; r.scaleBase = scale;
            r.root = Pivot(go.transform, Vector3.zero, "root");
            r.root.localScale = Vector3.one * scale;

            int np = spec.pivots != null ? spec.pivots.Length : 0;
            r.piv = new Transform[np];
            r.dP = new Vector3[np]; r.nP = new Vector3[np];
            r.dE = new Vector3[np]; r.nE = new Vector3[np];
            r.dS = new Vector3[np]; r.nS = new Vector3[np];
            // Sampled tracks are used only when the track array holds at least np*21*9 values,
            // e.g. 756 for four pivots; otherwise both forms keep the authored joint, no rotation
            // and unit scale.
            r.tracks = np > 0 && spec.pivotTrack != null && spec.pivotTrack.Length >= np * 21 * 9;
            for (int i = 0; i < np; i++)
            {
                var pv = spec.pivots[i];
                // A parent is searched only among earlier pivots, so a parent listed later or not
                // at all falls back to root.
                Transform par = r.root;
                if (!string.IsNullOrEmpty(pv.parent))
                    for (int j = 0; j < i; j++)
                        if (spec.pivots[j].name == pv.parent) { par = r.piv[j]; break; }
                r.piv[i] = Pivot(par, pv.joint, pv.name);
                if (r.tracks)
                {
                    // Samples at 0 and 1 give the rest poses reused whenever no turn is blending.
                    ElySpec.SamplePivot(ref spec, i, 0f, out r.dP[i], out r.dE[i], out r.dS[i]);
                    ElySpec.SamplePivot(ref spec, i, 1f, out r.nP[i], out r.nE[i], out r.nS[i]);
                }
                else
                {
                    r.dP[i] = r.nP[i] = pv.joint;
                    r.dE[i] = r.nE[i] = Vector3.zero;
                    r.dS[i] = r.nS[i] = Vector3.one;
                }
                r.Name(i, pv.name);
            }

            int npart = spec.parts != null ? spec.parts.Length : 0;
            r.part = new Transform[npart];
            r.partBase = new Vector3[npart];
            r.partDay = new float[npart]; r.partNight = new float[npart];
            r.partOn = new bool[npart]; r.partTaken = new bool[npart];
            r.partTracks = npart > 0 && spec.partTrack != null && spec.partTrack.Length >= npart * 21;
            for (int i = 0; i < npart; i++)
            {
                var pf = spec.parts[i];
                Transform under = null;
                // A part hangs under the first pivot with the named name, or under root when none
                // matches.
                for (int j = 0; j < np; j++)
                    if (spec.pivots[j].name == pf.pivot) { under = r.piv[j]; break; }
                if (under == null) under = r.root;
                var p = ElyKit.PartAuthored(under, pf, spec.surface);
                r.part[i] = p;
                r.partBase[i] = p ? p.localScale : Vector3.one;
                // Without part tracks, group 2 parts are night-only and group 1 parts day-only;
                // any other group shows in both forms.
                r.partDay[i] = r.partTracks ? ElySpec.SamplePart(ref spec, i, 0f) : pf.group == 2 ? 0f : 1f;
                r.partNight[i] = r.partTracks ? ElySpec.SamplePart(ref spec, i, 1f) : pf.group == 1 ? 0f : 1f;
                r.partOn[i] = p != null && p.gameObject.activeSelf;
            }

            // Corrupt runs after all pivots are named, since it picks its parent from the found
            // indices.
            if (corrupted) r.Corrupt();
            // Without an owner, the body is looked up among the parents instead.
            r.body = owner != null ? ElyKit.BodyOf(owner) : go.GetComponentInParent<ElyBody>();
            if (r.body != null) r.body.tracked = true;
            r.top = spec.heightDay * scale;
            // Posed at once in the current form so the rig looks right before its first Animate
            // call.
            r.PoseFace(owner != null && owner.elyNight && !owner.elyUnturned ? 1f : 0f, true);
            return r;
        }

        void Name(int i, string n)
        {
            switch (n)
            {
                case "core": iCore = i; break;
                case "star": iStar = i; break;
                case "eye": iEye = i; break;
                case "n_eye": iEyeN = i; break;
                case "ring": iRing = i; break;
                case "teeth": iTeeth = i; break;
                case "head": iHead = i; break;
                case "jaw": iJaw = i; break;
            }
            Slot(ref iTetra3, n, "tetra", 3, i);
            Slot(ref iFace8, n, "face", 8, i);
            Slot(ref iSpike6, n, "spike", 6, i);
            Slot(ref iEyes3, n, "eye", 3, i);
            Slot(ref iLink3, n, "link", 3, i);
            Slot(ref iCube3, n, "cube", 3, i);
        }

        static void Slot(ref int[] slots, string n, string stem, int count, int i)
        {
            // Matches only the stem plus one digit, so eye0 to eye2 fill the eye slots while a
            // plain eye or n_eye does not; the array is made on the first match with every slot at
            // -1.
            if (n.Length != stem.Length + 1 || !n.StartsWith(stem, System.StringComparison.Ordinal)) return;
            int k = n[stem.Length] - '0';
            if (k < 0 || k >= count) return;
            if (slots == null) { slots = new int[count]; for (int j = 0; j < count; j++) slots[j] = -1; }
            slots[k] = i;
        }

        Transform cDay, cNight;

        void Corrupt()
        {
            // The marks go on the first present pivot of eye, core, head or ring, else on root.
            Transform parent = iEye >= 0 ? piv[iEye] : iCore >= 0 ? piv[iCore] : iHead >= 0 ? piv[iHead] : iRing >= 0 ? piv[iRing] : root;
            cDay = ElyKit.Part(parent, "ely_corrupt_ribbon", 1f, "obsidian", new Vector3(0.42f, 0.05f, 0.05f), new Vector3(0f, 0.02f, 0.06f));
            cNight = ElyKit.Part(parent, "ely_corrupt_eye4", 1f, "core", new Vector3(0.05f, 0.05f, 0.02f), new Vector3(0f, -0.08f, 0.03f));
        }

        /// The Cairnwyrm's death: the world poses of its three cubes and its head go to the
        /// cairn pile, and the rig stops drawing them. False when there is nothing to give.
        public bool TakeCairn(Vector3[] pos, Quaternion[] rot)
        {
            // Writes cubes 0 to 2 into slots 0 to 2 and the head into slot 3, so both arrays need
            // at least four entries; a second call returns false.
            if (cairnTaken || pos == null || rot == null || pos.Length < 4 || rot.Length < 4) return false;
            if (iCube3 == null || iHead < 0) return false;
            for (int k = 0; k < 4; k++)
            {
                int pi = k < 3 ? iCube3[k] : iHead;
                Transform p = pi >= 0 ? piv[pi] : null;
                if (p == null) return false;
                pos[k] = p.position; rot[k] = p.rotation;
            }
            cairnTaken = true;
            // Hiding the parts on head, jaw, eye and any cube pivot and marking them taken keeps
            // PoseFace from showing them again.
            for (int i = 0; i < part.Length; i++)
            {
                if (part[i] == null) continue;
                string pv = spec.parts[i].pivot;
                if (pv == "head" || pv == "jaw" || pv == "eye" || pv.StartsWith("cube", System.StringComparison.Ordinal))
                {
                    partTaken[i] = true;
                    partOn[i] = false;
                    part[i].gameObject.SetActive(false);
                }
            }
            return true;
        }

        // ---------------------------------------------------------- Pose -----

        void PoseFace(float su, bool rest)
        {
            // Rest poses switch wholesale at su 0.5; sampled tracks blend smoothly in between.
            bool night = su >= 0.5f;
            for (int i = 0; i < piv.Length; i++)
            {
                Transform p = piv[i];
                if (p == null) continue;
                Vector3 pos, eul, scl;
                if (rest || !tracks)
                {
                    pos = night ? nP[i] : dP[i]; eul = night ? nE[i] : dE[i]; scl = night ? nS[i] : dS[i];
                }
                else ElySpec.SamplePivot(ref spec, i, su, out pos, out eul, out scl);
                p.localPosition = pos; p.localRotation = Quaternion.Euler(eul); p.localScale = scl;
            }
            for (int i = 0; i < part.Length; i++)
            {
                Transform p = part[i];
                if (p == null || partTaken[i]) continue;
                // For example, a weight of 0.5 shows the part at half its built scale.
                float w = rest || !partTracks ? (night ? partNight[i] : partDay[i]) : ElySpec.SamplePart(ref spec, i, su);
                bool on = w > 0.001f;
                if (on != partOn[i]) { partOn[i] = on; p.gameObject.SetActive(on); }
                if (on) p.localScale = partBase[i] * w;
            }
            // The ribbon shows below the switch point and the corrupt eye at or above it; the
            // point is spec.flash when that is above 0.3, else 0.6.
            bool corr = su >= (spec.flash > 0.3f ? spec.flash : 0.6f);
            if (cDay && cDay.gameObject.activeSelf == corr) cDay.gameObject.SetActive(!corr);
            if (cNight && cNight.gameObject.activeSelf != corr) cNight.gameObject.SetActive(corr);
        }

        protected override void Animate(float dt)
        {
            if (root == null) return;
            // With no time passing, the rig is posed once with a 1/60 step, and after that only
            // while a QA hold is set.
            if (dt <= 0f)
            {
                if (posed0 && qaSu < 0f) return;
                dt = 1f / 60f;
            }
            posed0 = true;
            float bu = owner != null && !deadPose ? ElyTurn.ShowU(owner) : -1f;
            bool turning = bu >= 0f;
            poseAcc += dt;
            Player pl = Player.I;
            // The rate is read from anim.elyHot on reduced quality, from anim.elyFar when the
            // player is over 18 units away and no turn shows, else from anim.ely; skipped frames
            // keep adding to poseAcc.
            bool far = pl != null && (pl.Pos - transform.position).sqrMagnitude > 18f * 18f;
            float rdr = LodeQuality.Reduced ? LiveConfig.F("anim.elyHot", 15f, 10f, 60f)
                      : far && !turning ? LiveConfig.F("anim.elyFar", 30f, 10f, 60f)
                      : LiveConfig.F("anim.ely", 60f, 10f, 60f);
            if (!AnimClock.Due(poseAcc, rdr, ref poseBeat, 0.07f)) return;
            // The step is all the time since the last pose, capped at 0.1, e.g. about 0.067 at a
            // 15 Hz rate in a 60 fps game.
            dt = Mathf.Min(poseAcc, 0.1f); poseAcc = 0f;

            // A QA hold overrides turns, death and the kind drives.
            if (qaSu >= 0f) { QaPose(qaSu); return; }
            Track(dt);

            bool nightForm = owner != null && owner.elyNight && !owner.elyUnturned;
            if (turning)
            {
                // su is always the night weight: when the shown turn goes toward day, bu is
                // flipped.
                float su = ElyTurn.ShowToNight(owner) ? bu : 1f - bu;
                lastSu = su;
                PoseFace(su, false);
                // During a turn the root sits at rest and the beam is hidden, so no kind drive
                // acts mid-crossfade.
                Rest();
                top = Mathf.Lerp(spec.heightDay, spec.heightNight, su) * scaleBase;
                ShowBeam(0f);
                return;
            }
            if (deadPose)
            {
                // A death during a turn freezes the blend where the turn left it.
                if (lastSu > 0f && lastSu < 1f) PoseFace(lastSu, false);
                else PoseFace(nightForm ? 1f : 0f, true);
                Death(nightForm);
                ShowBeam(0f);
                return;
            }
            lastSu = -1f;
            // This rewrite of every pivot must come before the kind drives, because Add and Scale
            // work relative to the current pose and would otherwise accumulate from frame to
            // frame.
            PoseFace(nightForm ? 1f : 0f, true);
            top = (nightForm ? spec.heightNight : spec.heightDay) * scaleBase;

            bool dawnstruck = owner != null && owner.elyDawnstruck;
            // Dawnstruck slows every drive to 15 percent and adds a fast roll jitter of up to 0.8
            // degrees.
            float stun = dawnstruck ? 0.15f : 1f;
            Vector3 rootPos = new Vector3(0f, Mathf.Sin(t * 1.7f) * 0.05f, 0f), rootEul = Vector3.zero;
            float rootScale = 1f;
            switch (kind)
            {
                case EnemyKind.Tessera: Tessera(dt * stun, nightForm, ref rootEul); break;
                case EnemyKind.Stellate: Stellate(dt * stun, nightForm, ref rootEul, ref rootScale); break;
                case EnemyKind.LivingHalo: Halo(dt * stun, nightForm, ref rootPos, ref rootEul); break;
                default: Cairn(dt * stun, nightForm, ref rootPos, ref rootEul); break;
            }
            if (dawnstruck) rootEul.z += Mathf.Sin(t * 37f) * 0.8f;
            root.localPosition = rootPos;
            root.localRotation = Quaternion.Euler(rootEul);
            root.localScale = Vector3.one * scaleBase * rootScale;
        }

        void Rest()
        {
            root.localPosition = Vector3.zero;
            root.localRotation = Quaternion.identity;
            root.localScale = Vector3.one * scaleBase;
        }

        /// <summary>
        /// Offsets a pivot from its current local pose; negative indices and missing pivots are
        /// ignored.
        /// </summary>
        void Add(int i, Vector3 dpos, Vector3 deul)
        {
            if (i < 0) return;
            Transform p = piv[i];
            if (p == null) return;
            p.localPosition += dpos;
            if (deul != Vector3.zero) p.localRotation = p.localRotation * Quaternion.Euler(deul);
        }

        void Scale(int i, float k)
        {
            if (i < 0) return;
            Transform p = piv[i];
            if (p != null) p.localScale *= k;
        }

        // Turns pivot i to face a world direction in the rig's yaw plane.
        void Face(int i, Vector3 worldDir, float weight)
        {
            // Only the horizontal part of the direction counts, and a near-vertical or zero
            // direction leaves the pivot as it is; weight 1 turns it fully.
            if (i < 0 || weight <= 0f) return;
            Transform p = piv[i];
            Vector3 d = worldDir; d.y = 0f;
            if (p == null || d.sqrMagnitude < 1e-5f) return;
            Quaternion want = Quaternion.LookRotation(d.normalized, Vector3.up);
            p.rotation = Quaternion.Slerp(p.rotation, want, Mathf.Clamp01(weight));
        }

        // ------------------------------------------------- the four kinds ----

        void Tessera(float dt, bool night, ref Vector3 rootEul)
        {
            float pr = Preparation, hi = StrikeWeight;
            // spin is in degrees: 60 per second by day and 140 at night, tripled at full
            // preparation, e.g. 420 per second at night with preparation 1.
            spin += dt * (night ? 140f : 60f) * (1f + pr * 2f);
            Add(iCore, Vector3.zero, new Vector3(0f, spin, 0f));
            Add(iStar, Vector3.zero, new Vector3(spin * 0.5f, -spin, 0f));
            if (iTetra3 == null) return;
            for (int k = 0; k < 3; k++)
            {
                float a = k * 120f + spin * 0.6f;
                // Orbit slots; the line drive stacks them along the facing, the disc drive lays
                // them flat on a wide ring, and the split throws them apart.
                Vector3 orbit = Quaternion.Euler(0f, a, 0f) * new Vector3(0f, 0f, 0.35f);
                // Line slots sit at -0.7, 0 and +0.7 along forward.
                Vector3 lineAt = new Vector3(0f, 0f, (k - 1) * 0.7f);
                Vector3 discAt = Quaternion.Euler(0f, k * 120f, 0f) * new Vector3(0f, -0.3f, 0.9f);
                Vector3 off = Vector3.Lerp(orbit, lineAt, line);
                off = Vector3.Lerp(off, discAt, disc);
                // The split pushes each tetra outward along its orbit direction, 0.8 units at
                // split 1.
                off += (orbit.sqrMagnitude > 1e-5f ? orbit.normalized : Vector3.forward) * split * 0.8f;
                Add(iTetra3[k], off + Vector3.up * Mathf.Sin(t * 2f + k) * 0.04f, new Vector3(spin * 0.8f + hi * 90f, a, disc * 90f));
            }
        }

        void Stellate(float dt, bool night, ref Vector3 rootEul, ref float rootScale)
        {
            float pr = Preparation;
            // The faces fold into the shape: Wall spreads them in a flat row facing the ward yaw,
            // Skewer draws them into a spear along it, Cage closes them round the body.
            float yawLocal = Mathf.DeltaAngle(transform.eulerAngles.y, wardYaw);
            // The faces turn toward the ward yaw at up to 360 degrees per second rather than
            // jumping.
            wardSmoothed = Mathf.MoveTowardsAngle(wardSmoothed, yawLocal, 360f * dt);
            if (iFace8 != null)
                for (int k = 0; k < 8; k++)
                {
                    Vector3 off; Vector3 eul = Vector3.zero;
                    // At night the shape is ignored and the faces keep the solo drift.
                    switch (night ? 0 : shape)
                    {
                        // Wall spreads the eight faces from -0.98 to +0.98 across, 0.6 out.
                        case 1: off = Quaternion.Euler(0f, wardSmoothed, 0f) * new Vector3((k - 3.5f) * 0.28f, 0f, 0.6f); eul = new Vector3(0f, wardSmoothed, 0f); break;
                        // Skewer stacks them from 0.3 to 1.84 out along the ward yaw, tipped 90
                        // degrees.
                        case 2: off = Quaternion.Euler(0f, wardSmoothed, 0f) * new Vector3(0f, 0f, 0.3f + k * 0.22f); eul = new Vector3(90f, wardSmoothed, 0f); break;
                        case 3: off = Quaternion.Euler(0f, k * 45f, 0f) * new Vector3(0f, 0f, 0.15f); eul = new Vector3(0f, k * 45f, 0f); break;
                        default: off = Quaternion.Euler(0f, k * 45f + t * 20f, 0f) * new Vector3(0f, Mathf.Sin(t * 1.3f + k) * 0.05f, 0.05f); break;
                    }
                    Add(iFace8[k], off, eul);
                }
            // Spikes draw in while charging and burst out on the strike.
            if (iSpike6 != null)
                for (int k = 0; k < 6; k++) Scale(iSpike6[k], Mathf.Lerp(1f, 0.4f, charge) * (1f + StrikeWeight * 0.5f));
            int eye = night && iEyeN >= 0 ? iEyeN : iEye;
            // Aim weight runs from 0.5 at no charge to 1 at full charge.
            if (aim) Face(eye, aimDir, 0.5f + 0.5f * charge);
            // At full charge the eye grows by 35 percent, plus 10 percent at full preparation.
            Scale(eye, 1f + charge * 0.35f + pr * 0.1f);
            // Phasing out shrinks the whole body toward a point.
            rootScale = Mathf.Lerp(1f, 0.15f, phaseOut);
            ShowBeam(beam);
        }

        // The Skewer's line: a thin glowing bar from the eye along beamDir, beamLen long.
        void ShowBeam(float k)
        {
            // The bar is hidden when the strength or beamDir is near zero; otherwise it is built
            // on first show and then reused.
            if (k <= 0.001f || beamDir.sqrMagnitude < 1e-5f)
            {
                if (beamT) beamT.gameObject.SetActive(false);
                return;
            }
            if (!beamT)
            {
                var mb = new MeshBuilder();
                // The box spans z 0 to 1, so the bar starts at the eye and its z scale is its
                // length.
                mb.Box(new Vector3(0f, 0f, 0.5f), new Vector3(1f, 1f, 1f));
                var go = Art.MeshObject("stellateBeam", mb.Build("stellateBeam"), Art.GlowMat("white", Art.Hex("ffe8a8")), transform, Vector3.zero, false);
                beamT = go.transform;
            }
            beamT.gameObject.SetActive(true);
            int eye = iEyeN >= 0 && owner != null && owner.elyNight ? iEyeN : iEye;
            // Without an eye pivot, the beam starts at 60 percent of the visual top above the rig.
            Vector3 from = eye >= 0 && piv[eye] ? piv[eye].position : transform.position + Vector3.up * top * 0.6f;
            Vector3 d = beamDir; d.y = 0f;
            beamT.position = from;
            beamT.rotation = Quaternion.LookRotation(d.normalized, Vector3.up);
            float w = 0.12f * k;
            // The mesh is a unit box, so lossy parent scale is divided out.
            Vector3 ps = transform.lossyScale;
            beamT.localScale = new Vector3(w / Mathf.Max(1e-4f, ps.x), w / Mathf.Max(1e-4f, ps.y), Mathf.Max(0.1f, beamLen) / Mathf.Max(1e-4f, ps.z));
        }

        void Halo(float dt, bool night, ref Vector3 rootPos, ref Vector3 rootEul)
        {
            float pr = Preparation, hi = StrikeWeight;
            // Orbiting, the ring rolls on edge; otherwise it spins flat.
            float roll = sRoll.Step(orbitRoll != 0f ? 90f : 0f, 2f, 0.6f, dt);
            spin += dt * (60f + Mathf.Abs(orbitRoll) * 8f + pr * 180f);
            Add(iRing, Vector3.zero, new Vector3(0f, spin, 0f));
            rootEul.z += roll * Mathf.Sign(orbitRoll == 0f ? 1f : orbitRoll);
            Add(iTeeth, Vector3.zero, new Vector3(0f, -spin * 1.5f, 0f));
            Scale(iTeeth, 1f + hi * 0.2f);
            // With allyWard, each eye pulses between 1.15 and 1.35 times its size.
            if (iEyes3 != null)
                for (int k = 0; k < 3; k++) Scale(iEyes3[k], 1f + (allyWard ? 0.25f + 0.1f * Mathf.Sin(t * 6f + k) : 0f));
            // Crowning: the halo rides above its ally's head, tilted toward it.
            if (crowning && crownAlly && !crownAlly.dead)
            {
                Vector3 over = crownAlly.Pos + Vector3.up * (crownAlly.height + 0.3f);
                // The point above the ally is taken into the rig's space, since rootPos is a local
                // position.
                Vector3 local = transform.InverseTransformPoint(over);
                // sHead eases the pull in; it is stepped toward 0 when not crowning, so the next
                // crown eases in again.
                float k = sHead.Step(1f, 2f, 0.7f, dt);
                rootPos = Vector3.Lerp(rootPos, local, k);
                rootEul.x += 10f;
            }
            else sHead.Step(0f, 2f, 0.7f, dt);
        }

        void Cairn(float dt, bool night, ref Vector3 rootPos, ref Vector3 rootEul)
        {
            float pr = Preparation, hi = StrikeWeight;
            // mv is the move speed over 3, capped at 1, e.g. 0.5 at speed 1.5; it widens the sway
            // and the bob.
            float mv = Mathf.Clamp01(speedNow / 3f);
            // The links sway like a slow snake.
            if (iLink3 != null)
                for (int k = 0; k < 3; k++)
                    Add(iLink3[k], new Vector3(0f, Mathf.Sin(t * 2f - k) * 0.04f, 0f), new Vector3(0f, Mathf.Sin(t * 1.4f - k * 0.8f) * 10f * (0.4f + mv), 0f));
            // The cubes topple out on a fall and climb back one after another on the restack.
            if (iCube3 != null)
                for (int k = 0; k < 3; k++)
                {
                    // Each cube returns over its own third of restack: at topple 1 and restack
                    // 0.5, cube 0 is home, cube 1 half fallen and cube 2 fully fallen.
                    float fall = topple * (1f - Mathf.Clamp01(restack * 3f - k));
                    Vector3 side = Quaternion.Euler(0f, k * 120f + 30f, 0f) * Vector3.forward;
                    // Later cubes drop deeper: 0.3, 0.6 and 0.9 units at a full fall.
                    Add(iCube3[k], side * fall * 0.9f + Vector3.down * fall * (0.3f + k * 0.3f), new Vector3(fall * 70f, k * 40f * fall, fall * 35f));
                }
            // Exposed, the head lifts high and the jaw hangs.
            float lift = sSpin.Step(expose, 3f, 0.5f, dt);
            // lift follows expose through the sSpin spring.
            Add(iHead, new Vector3(0f, lift * 0.5f, lift * 0.2f), new Vector3(-lift * 25f - pr * 15f + hi * 25f, 0f, 0f));
            Add(iJaw, Vector3.zero, new Vector3(lift * 20f + hi * 25f, 0f, 0f));
            // The toss throws the head on an arc to tossAt; tossBack flies it home the same way.
            if (iHead >= 0 && piv[iHead])
            {
                Transform h = piv[iHead];
                if (toss > 0f)
                {
                    // home is the head's place after this frame's pose, so the arc follows the
                    // body; it peaks 2.2 units up at toss 0.5 and spins the head 540 degrees over
                    // the toss.
                    Vector3 home = h.position;
                    Vector3 p = Vector3.Lerp(home, tossAt, toss) + Vector3.up * (Mathf.Sin(toss * Mathf.PI) * 2.2f);
                    h.position = p;
                    h.rotation = h.rotation * Quaternion.Euler(toss * 540f, 0f, 0f);
                    // The last tossed point is kept so tossBack starts from where the head landed.
                    headAt = p;
                }
                else if (tossBack > 0f)
                {
                    Vector3 home = h.position;
                    // If no toss was ever posed, the return starts from tossAt.
                    Vector3 from = headAt.sqrMagnitude > 0f ? headAt : tossAt;
                    h.position = Vector3.Lerp(from, home, Mathf.SmoothStep(0f, 1f, tossBack)) + Vector3.up * (Mathf.Sin(tossBack * Mathf.PI) * 1.5f);
                }
            }
            rootPos.y += Mathf.Abs(Mathf.Sin(t * 3f)) * 0.03f * mv;
        }

        void Death(bool night)
        {
            // k reaches 1 after 0.6 seconds of deathT and is eased with a smoothstep.
            float k = Mathf.Clamp01(deathT / 0.6f);
            k = k * k * (3f - 2f * k);
            switch (kind)
            {
                case EnemyKind.LivingHalo:
                    // The ring drops flat and rolls over.
                    root.localPosition = new Vector3(0f, -0.8f * k, 0f);
                    root.localRotation = Quaternion.Euler(0f, 0f, 90f * k);
                    break;
                case EnemyKind.Tessera:
                case EnemyKind.Stellate:
                    root.localPosition = new Vector3(0f, -0.5f * k, 0f);
                    root.localRotation = Quaternion.Euler(25f * k, 0f, 15f * k);
                    root.localScale = Vector3.one * scaleBase * Mathf.Lerp(1f, 0.7f, k);
                    // These kinds return early to keep their shrink to 0.7; the others reset to
                    // full scale below.
                    return;
                default:
                    root.localPosition = new Vector3(0f, -0.3f * k, 0f);
                    root.localRotation = Quaternion.Euler(8f * k, 0f, 30f * k);
                    break;
            }
            root.localScale = Vector3.one * scaleBase;
        }

        /// Holds the form blend at su, with the root at rest.
        public void QaPose(float su)
        {
            // The end values use the cached rest poses; anything between samples the tracks.
            PoseFace(Mathf.Clamp01(su), su <= 0f || su >= 1f);
            Rest();
        }
    }
}
