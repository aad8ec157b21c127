/*
 * Builds and animates one rig shared by four Ely enemy kinds, each with a day form and a night
 * form. Build makes a pivot hierarchy and authored parts from an ElySpec.Rig. It caches each
 * pivot's transform and each part's weight at the day end (su 0) and the night end (su 1), then
 * adds the corruption accents and the hush ring. Each Animate beat, throttled by distance and
 * quality, steps the plate and bloom drives and then takes one path: a QA-held cross-section, a
 * turn timed by ElyTurn, a death pose, or the rest form plus per-kind procedural motion. PoseFace
 * writes absolute pivot transforms first, so the Add and Scale offsets layered after it never pile
 * up across beats, and lastSu, recorded while turning, lets a death caught mid-turn keep the shown
 * cross-section.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>Rig for the four Ely creature kinds. Each kind has a day and a
    /// night form; a turn crossfades pivots and parts between them, swapping
    /// the corruption accents at swapU, while each kind runs its own procedural
    /// motion and death pose.</summary>
    public sealed class ElyLotusRig : FluidRig
    {
        Enemy owner; EnemyKind kind;
        ElySpec.Rig spec; ElyBody body;
        /// <summary>
        /// Per-pivot arrays share the indexing of spec.pivots: the created Transform, plus the
        /// day-end and night-end local position, Euler angles and scale that PoseFace snaps to at
        /// rest or when the spec has no pivot track.
        /// </summary>
        Transform[] piv; Vector3[] dP, nP, dE, nE, dS, nS;
        /// <summary>
        /// Pivot indices resolved by Name from the authored pivot names; -1 means the spec has no
        /// pivot of that name, and Add and Scale then do nothing, so each kind's motion quietly
        /// skips absent joints.
        /// </summary>
        int iBody=-1, iHead=-1, iMask=-1, iEyes=-1, iSleeveL=-1, iSleeveR=-1,
            iThorax=-1, iLegs=-1, iNThorax=-1, iStinger=-1, iWingsF=-1, iWingsH=-1,
            iLeaves=-1, iArms=-1, iHair=-1, iMouth=-1, iNLegs=-1, iCard=-1, iCardHead=-1, iScissors=-1;
        /// <summary>
        /// Indexed by the single trailing digit of the pivot name, e.g. "abdomen2" fills iAbd[2];
        /// unmatched slots stay -1.
        /// </summary>
        int[] iAbd = { -1, -1, -1 }, iNAbd = { -1, -1, -1 }, iWing = { -1, -1, -1, -1 },
            iDLeg = { -1, -1, -1, -1 }, iCLeg = { -1, -1, -1, -1 };
        /// <summary>
        /// Arrays parallel to spec.parts: the part Transform, its authored scale, its weight at
        /// each end, whether it is currently active, and whether it belongs to the day bundle.
        /// </summary>
        Transform[] part; Vector3[] partBase; float[] partDay, partNight; bool[] partOn, partDayGroup;
        /// <summary>
        /// cDay and cNight exist only on corrupted rigs; hush exists only when BuildHush found an
        /// eyes pivot and one of the four kinds.
        /// </summary>
        Transform cDay, cNight, hush; bool hushShown;
        public float inPond = 1f;           // 1 on solid ground; eased out in the pond
        // Perch weight and world-space perch target.
        public float perch;
        public Vector3 perchAt;
        public bool huskOut;                // hides the day parts mid-turn (Vesperwing)
        public float sting;                 // stinger strike
        public float dive;                  // dive depth
        public float qaSu = -1f;            // QA-held cross-section (-1 off)
        Spring sHead, sLean, sPitch, sSleeveL, sSleeveR, sAbd0, sAbd1, sAbd2, sBounce, sTail;
        int[] iPlatePart = { -1, -1, -1, -1, -1, -1 }, iPlatePiv = { -1, -1, -1, -1, -1, -1 };
        /// <summary>
        /// plateK holds each of the six plates' reveal weight in 0..1, eased by StepDrives and
        /// applied as a part scale once the turn passes swapU; sPlate springs the plate pivot's
        /// flinch angle.
        /// </summary>
        float[] plateK = new float[6]; Spring[] sPlate = new Spring[6];
        int iBloomPart = -1; float bloomK;
        /// <summary>
        /// phase is the gait angle advanced each rest beat at a kind- and speed-dependent rate;
        /// poseAcc sums time since the last pose beat.
        /// </summary>
        float phase, poseAcc;
        /// <summary>
        /// Public drive inputs read by the motions: headYaw by Saint, flee, dig and scream by
        /// Mandra, bound and snip by Stag, bloom by StepDrives and SnapDrives.
        /// </summary>
        public float headYaw, flee, dig, scream, bound, snip, bloom;
        /// <summary>
        /// plates is how many of the six Saint plates are revealed (indices below it); card picks
        /// the CardYaw mode for the night stag's card.
        /// </summary>
        public int plates, card;
        /// <summary>
        /// Read only by ShowExtras, which raises a Mandragore out of its burial depth during a turn
        /// to night.
        /// </summary>
        public bool fromBuried;
        public float buried;                 // eased visible burial depth: -0.6 * k
        float lastSu = -1f;                  // holding cross-section; -1 off
        float top,                           // Rig.VisualTop = heightDay/Night * scaleBase
              scaleBase = 1f, seed, cardYaw, swapU = 0.6f;
        /// <summary>
        /// bobT is Vesper's own bob clock, advancing only while Vesper runs; poseBeat is the beat
        /// counter AnimClock.Due updates by reference.
        /// </summary>
        float bobT; long poseBeat;
        /// <summary>
        /// True only when the spec's track arrays are long enough to sample; otherwise PoseFace
        /// falls back to the cached end values even mid-turn.
        /// </summary>
        bool tracks, partTracks;
        public float VisualTop { get { return top; } }
        public EnemyKind Kind { get { return kind; } }
        public float ScaleOf { get { return scaleBase; } }
        /// <summary>
        /// One ring mesh per kind, shared by every rig and built on first use, indexed by the
        /// kind's offset from LotusSaint; the material is likewise shared.
        /// </summary>
        static readonly Mesh[] hushMesh = new Mesh[4];
        static Material hushMat;
        /// <summary>
        /// MinLean does double duty: it is the smallest card hinge angle in CardYaw and a windup
        /// gain in the Mandragore and stag motions.
        /// </summary>
        const float PaperFps = 8f, ViewYaw = 45f, MinLean = 20f;

        /// <summary>
        /// Order matters here: pivots must exist and be named before parts look up their pivot, and
        /// Name must have run before Corrupt and BuildHush read iMask, iEyes and the rest.
        /// </summary>
        public static ElyLotusRig Build(Transform parent, Enemy owner, ElySpec.Rig spec,
                                        float scale, bool corrupted)
        {
            GameObject go = new GameObject("ElyLotusRig");
            go.transform.SetParent(parent, false);
            var r = go.AddComponent<ElyLotusRig>();
            r.owner = owner; r.kind = spec.kind; r.spec = spec; r.s = scale; r.scaleBase = scale;
            // A random phase in radians (0 to 2π) added to the sway and bob sines, so several
            // holders built together do not move in step.
            r.seed = UnityEngine.Random.value * 6.2832f;
            // The turn's swap fraction: the authored flash when it lies in
            // (0.3, 0.95), otherwise 0.6.
            r.swapU = (spec.flash > 0.3f && spec.flash < 0.95f) ? spec.flash : 0.6f;
            // All pivots hang under root, whose scale carries the rig size, so the pivot data
            // stays in unscaled units.
            r.root = CreatureRig.Pivot(go.transform, Vector3.zero, "root");
            r.root.localScale = Vector3.one * scale;
            int n = spec.pivots == null ? 0 : spec.pivots.Length;
            r.piv = new Transform[n];
            r.dP = new Vector3[n]; r.nP = new Vector3[n];
            r.dE = new Vector3[n]; r.nE = new Vector3[n];
            r.dS = new Vector3[n]; r.nS = new Vector3[n];
            // Sampling is enabled only when the pivot track holds at least n*21*9 values, e.g. 756
            // for 4 pivots; a shorter track uses the joint position with zero rotation and unit
            // scale.
            r.tracks = n > 0 && spec.pivotTrack != null && spec.pivotTrack.Length >= n * 21 * 9;
            for (int i = 0; i < n; i++)
            {
                var p = spec.pivots[i];
                Transform parentT = r.root;
                // The parent is searched only among earlier pivots, so a parent listed later, or a
                // name not found, leaves the pivot under root; with duplicate names the first
                // match wins.
                if (!string.IsNullOrEmpty(p.parent))
                    for (int j = 0; j < i; j++)
                        if (spec.pivots[j].name == p.parent) { parentT = r.piv[j]; break; }
                r.piv[i] = CreatureRig.Pivot(parentT, p.joint, p.name);
                if (r.tracks)
                {
                    // The day and night ends are sampled once here, so rest poses never sample the
                    // track again.
                    ElySpec.SamplePivot(ref spec, i, 0f, out r.dP[i], out r.dE[i], out r.dS[i]);
                    ElySpec.SamplePivot(ref spec, i, 1f, out r.nP[i], out r.nE[i], out r.nS[i]);
                }
                else
                { r.dP[i] = r.nP[i] = p.joint; r.dE[i] = r.nE[i] = Vector3.zero;
                  r.dS[i] = r.nS[i] = Vector3.one; }
                r.Name(i, p.name);
            }
            // Part weights at the day and night ends come from the part track
            // when present, otherwise from the authored group.
            int pc = spec.parts == null ? 0 : spec.parts.Length;
            // Each part attaches to the first pivot whose name equals its pivot key, or to root
            // when none matches.
            r.part = new Transform[pc]; r.partBase = new Vector3[pc];
            r.partDay = new float[pc]; r.partNight = new float[pc];
            r.partOn = new bool[pc]; r.partDayGroup = new bool[pc];
            // Part tracks need at least one value per part times 21, e.g. 63 for 3 parts.
            r.partTracks = pc > 0 && spec.partTrack != null && spec.partTrack.Length >= pc * 21;
            for (int i = 0; i < pc; i++)
            {
                var pi = spec.parts[i];
                Transform pivotT = null;
                for (int j = 0; j < n; j++)
                    if (spec.pivots[j].name == pi.pivot) { pivotT = r.piv[j]; break; }
                if (!pivotT) pivotT = r.root;
                var part = ElyKit.PartAuthored(pivotT, pi, spec.surface);
                // The authored scale is kept because SetPart sets localScale to partBase times the
                // weight, never compounding the previous scale.
                r.part[i] = part; r.partBase[i] = part ? part.localScale : Vector3.one;
                // Without tracks the group decides: a group-1 part weighs 1 by day and 0 by night,
                // a group-2 part the reverse, and any other group 1 at both ends.
                r.partDay[i] = r.partTracks ? ElySpec.SamplePart(ref spec, i, 0f)
                               : pi.group == 2 ? 0f : 1f; // group 2 is night-only
                r.partNight[i] = r.partTracks ? ElySpec.SamplePart(ref spec, i, 1f)
                                 : pi.group == 1 ? 0f : 1f; // group 1 is day-only
                // partOn mirrors the active flag so SetPart calls SetActive only when the weight
                // crosses its threshold.
                r.partOn[i] = part && part.gameObject.activeSelf;
                r.partDayGroup[i] = pi.group != 2; // every group but night is day's
                r.PartName(i, pi.key);
            }
            // Corruption accents are created before the first PoseFace, which then shows only the
            // one matching the starting side.
            if (corrupted) r.Corrupt();
            r.BuildHush();
            // When owner is null, the body is looked up among the rig's parents instead.
            r.body = owner ? ElyKit.BodyOf(owner) : go.GetComponentInParent<ElyBody>();
            if (r.body) r.body.tracked = true; // the rig now owns this holder's motion
            r.top = spec.heightDay * scale;
            // The first pose is the rest pose of the owner's current side; a null owner or an
            // unturned owner starts on the day side.
            r.PoseFace(owner != null && owner.elyNight && !owner.elyUnturned ? 1f : 0f, true);
            return r;
        }
        /// <summary>
        /// Maps a pivot name to its index field; names outside the switch can still match the
        /// numbered families below.
        /// </summary>
        void Name(int i, string n)
        {
            switch (n)
            {
                case "body": iBody = i; break; case "head": iHead = i; break;
                case "mask": iMask = i; break; case "n_eyes": iEyes = i; break;
                case "sleevel": iSleeveL = i; break; case "sleever": iSleeveR = i; break;
                case "thorax": iThorax = i; break; case "legs": iLegs = i; break;
                case "n_thorax": iNThorax = i; break; case "n_stinger": iStinger = i; break;
                case "n_wingsF": iWingsF = i; break; case "n_wingsH": iWingsH = i; break;
                case "d_leaves": iLeaves = i; break; case "arms": iArms = i; break;
                case "n_hair": iHair = i; break; case "n_mouth": iMouth = i; break;
                case "n_legs": iNLegs = i; break; case "n_card_body": iCard = i; break;
                case "n_card_head": iCardHead = i; break; case "n_scissors": iScissors = i; break;
            }
            // The last character is read as a digit, e.g. "n_plate5" gives ix 5; a name ending in
            // a non-digit gives ix outside 0..9 and stops here, as does an empty name, where ix is
            // -1.
            int dg = n.Length - 1, ix = dg >= 0 ? n[dg] - '0' : -1;
            if (ix < 0 || ix > 9) return;
            // Each length check allows exactly one character after the prefix, so "wing3" matches
            // but "wing10" does not, and ix is further capped by the size of the target array.
            if (n.Length == 8 && n.StartsWith("abdomen", StringComparison.Ordinal) && ix < 3) iAbd[ix] = i;
            else if (n.Length == 6 && n.StartsWith("n_abd", StringComparison.Ordinal) && ix < 3) iNAbd[ix] = i;
            else if (n.Length == 5 && n.StartsWith("wing", StringComparison.Ordinal) && ix < 4) iWing[ix] = i;
            else if (n.Length == 6 && n.StartsWith("d_leg", StringComparison.Ordinal) && ix < 4) iDLeg[ix] = i;
            else if (n.Length == 11 && n.StartsWith("n_card_leg", StringComparison.Ordinal) && ix < 4) iCLeg[ix] = i;
            else if (n.Length == 8 && n.StartsWith("n_plate", StringComparison.Ordinal) && ix < 6) iPlatePiv[ix] = i;
        }
        void PartName(int i, string key)
        {
            if (string.IsNullOrEmpty(key)) return;
            // A key ending in "_n_corebloom" marks the single bloom part; a later match overwrites
            // an earlier one.
            if (key.EndsWith("_n_corebloom", StringComparison.Ordinal)) { iBloomPart = i; return; }
            // The key must end with "_n_plate" plus a digit 0..5 and have at least one character
            // before that, e.g. "body_n_plate3" sets iPlatePart[3]; CompareOrdinal checks the 8
            // characters that start 9 from the end.
            int ix = key[key.Length - 1] - '0';
            if (ix >= 0 && ix < 6 && key.Length > 9 && string.CompareOrdinal(key, key.Length - 9, "_n_plate", 0, 8) == 0)
                iPlatePart[ix] = i;
        }
        void Corrupt()       // corruption ribbon (day) and eye (night)
        {
            // The ribbon anchors to the first pivot found in the order mask, head, thorax, body,
            // else root.
            Transform head = iMask >= 0 ? piv[iMask] : iHead >= 0 ? piv[iHead]
                           : iThorax >= 0 ? piv[iThorax] : iBody >= 0 ? piv[iBody] : root;
            // Ribbon width depends on kind: 0.32 for the Saint, 0.18 for the Mandragore, 0.27
            // otherwise.
            float s2 = kind == EnemyKind.LotusSaint ? 0.32f
                     : kind == EnemyKind.Mandragore ? 0.18f : 0.27f;
            cDay = ElyKit.Part(head, "ely_corrupt_ribbon", 1f, "obsidian",
                new Vector3(s2, 0.05f, 0.05f), new Vector3(0f, 0.02f, 0.06f));
            // The night eye sits on the eyes pivot when there is one, else on the ribbon's anchor.
            Transform eyes = iEyes >= 0 ? piv[iEyes] : head;
            cNight = ElyKit.Part(eyes, "ely_corrupt_eye4", 1f, "core",
                new Vector3(0.05f, 0.05f, 0.02f), new Vector3(0f, -0.08f, 0.03f));
        }
        // One thin wireframe ring around the holder's eyes, hidden until SetHushed.
        void BuildHush()
        {
            // With no eyes pivot, or a kind whose offset from LotusSaint falls outside 0..3, no
            // ring is built, hush stays null and SetHushed does nothing.
            if (iEyes < 0) return;
            int k = (int)kind - (int)EnemyKind.LotusSaint;
            if (k < 0 || k > 3) return;
            if (!hushMat) hushMat = Art.Mat("white", Art.Hex("7fe8e0"), new Color(0.35f, 0.8f, 0.76f), 0.05f);
            if (!hushMesh[k])
            {
                var mb = new MeshBuilder().Tex(8);
                if (kind == EnemyKind.TopiaryStag)
                {
                    // The stag's ring stands in the YZ plane.
                    Vector3 pv = new Vector3(0f, 0.03f, 0.02f); float dy = 0.14f, dx = 0.13f, wd = 0.22f;
                    // Top and bottom bars run along Z, each 2*0.13+0.014 = 0.274 long and 0.22
                    // wide in X; the two side bars run vertically at z = ±0.13.
                    mb.Box(pv + new Vector3(0f, dy, 0f), new Vector3(wd, 0.014f, dx * 2f + 0.014f));
                    mb.Box(pv - new Vector3(0f, dy, 0f), new Vector3(wd, 0.014f, dx * 2f + 0.014f));
                    mb.Box(pv + new Vector3(0f, 0f, dx), new Vector3(wd, dy * 2f, 0.014f));
                    mb.Box(pv - new Vector3(0f, 0f, dx), new Vector3(wd, dy * 2f, 0.014f));
                }
                else
                {
                    // 4-rect cartouche around the eyes.
                    Vector3 pv; float dx, dy;
                    // For the Saint the horizontal bars are 2*0.15+0.014 = 0.314 wide at y =
                    // 0.02±0.055, and the side bars stand at x = ±0.15, 0.11 tall.
                    if (kind == EnemyKind.LotusSaint) { pv = new Vector3(0f, 0.02f, 0.016f); dx = 0.15f; dy = 0.055f; }
                    else if (kind == EnemyKind.Vesperwing) { pv = new Vector3(0f, 0.038f, 0.13f); dx = 0.135f; dy = 0.095f; }
                    else { pv = new Vector3(0f, 0.025f, 0.032f); dx = 0.13f; dy = 0.065f; }
                    mb.Box(pv + new Vector3(0f, dy, 0f), new Vector3(dx * 2f + 0.014f, 0.014f, 0.014f));
                    mb.Box(pv - new Vector3(0f, dy, 0f), new Vector3(dx * 2f + 0.014f, 0.014f, 0.014f));
                    mb.Box(pv + new Vector3(dx, 0f, 0f), new Vector3(0.014f, dy * 2f, 0.014f));
                    mb.Box(pv - new Vector3(dx, 0f, 0f), new Vector3(0.014f, dy * 2f, 0.014f));
                }
                hushMesh[k] = mb.Build("elyLotusHush" + k);
            }
            // Parenting the ring to the eyes pivot makes it follow every head motion and pivot
            // pose applied later.
            var go = Art.MeshObject("ely_hush_ring", hushMesh[k], hushMat, piv[iEyes], Vector3.zero, false);
            go.SetActive(false); hush = go.transform;
        }
        public void SetHushed(bool on)
        {
            // Repeated calls with the same value skip SetActive.
            if (on == hushShown || !hush) return;
            hushShown = on; hush.gameObject.SetActive(on);
        }

        // --- the shared pose field: holding cross-section [0..1] ---
        void PoseFace(float su, bool rest)
        {
            bool na = su >= 0.5f;
            for (int i = 0; i < piv.Length; i++)
            {
                var t = piv[i];
                if (!t) continue;
                Vector3 p, e, sc;
                if (rest || !tracks) { p = na ? nP[i] : dP[i]; e = na ? nE[i] : dE[i]; sc = na ? nS[i] : dS[i]; }
                else ElySpec.SamplePivot(ref spec, i, su, out p, out e, out sc);
                t.localPosition = p; t.localRotation = Quaternion.Euler(e); t.localScale = sc;
            }
            for (int i = 0; i < part.Length; i++) if (part[i])
                SetPart(i, rest || !partTracks ? (na ? partNight[i] : partDay[i])
                                               : ElySpec.SamplePart(ref spec, i, su));
            // Saint plates and bloom override the part weight just set: below swapU they are
            // hidden, from swapU on they show their eased drive weight.
            if (kind == EnemyKind.LotusSaint)
            {
                bool sw = su >= swapU;
                for (int i = 0; i < 6; i++) if (iPlatePart[i] >= 0) SetPart(iPlatePart[i], sw ? plateK[i] : 0f);
                if (iBloomPart >= 0) SetPart(iBloomPart, sw ? bloomK : 0f);
            }
            // Vesperwing: once the husk is out, the day bundle is hidden mid-turn.
            else if (kind == EnemyKind.Vesperwing && huskOut && su >= 0.3f && su < 1.001f)
                for (int i = 0; i < part.Length; i++) if (partDayGroup[i]) SetPart(i, 0f);
            // The day ribbon shows below swapU and the night eye from swapU on; comparing against
            // activeSelf first avoids a SetActive call on every beat.
            bool sv = su >= swapU;
            if (cDay && cDay.gameObject.activeSelf == sv) cDay.gameObject.SetActive(!sv);
            if (cNight && cNight.gameObject.activeSelf != sv) cNight.gameObject.SetActive(sv);
        }
        void SetPart(int i, float k)
        {
            var t = part[i];
            if (!t) return;
            // Weights at or below 0.001 deactivate the part instead of scaling it to nearly
            // nothing; the scale is left untouched while off.
            bool on = k > 0.001f;
            if (on != partOn[i]) { partOn[i] = on; t.gameObject.SetActive(on); }
            if (on) t.localScale = partBase[i] * k;
        }

        /// <summary>
        /// Only the Saint has drives. Plates below the plates count ease in at 6 per second (about
        /// 0.17s to full), and the rest drop to 0 at once. The bloom rises at 4 per second and
        /// falls at 8, i.e. 0.25s in and 0.125s out.
        /// </summary>
        void StepDrives(float dt)
        {
            if (kind != EnemyKind.LotusSaint) return;
            for (int i = 0; i < 6; i++)
            {
                bool on = i < plates;
                // The kick fires only on the beat a plate starts from 0, because plateK is above 0
                // afterwards; even plates swing +90 and odd ones -90.
                if (on && plateK[i] <= 0f) sPlate[i].Kick((i & 1) == 0 ? 90f : -90f);
                plateK[i] = on ? Mathf.MoveTowards(plateK[i], 1f, dt * 6f) : 0f;
            }
            bloomK = Mathf.MoveTowards(bloomK, bloom > 0.5f ? 1f : 0f, dt * (bloom > 0.5f ? 4f : 8f));
        }

        // --- face at sim rate; a turn overrides with the clock's own u ---
        bool elyPosed0;
        protected override void Animate(float dt)
        {
            if (!root) return;
            if (dt <= 0f)
            {
                // Frozen time: animate once, then hold. A QA-held pose keeps
                // re-targeting, so it still poses while frozen.
                if (elyPosed0 && qaSu < 0f) return;
                dt = 1f / 60f;
            }
            elyPosed0 = true;
            // ShowU is read only when there is an owner and no death pose; a value of 0 or more
            // means a turn is on screen.
            float show = owner && !deadPose ? ElyTurn.ShowU(owner) : -1f;
            bool turning = show >= 0f;
            bool night = owner && owner.elyNight && !owner.elyUnturned;
            poseAcc += dt;
            // Pose rate: reduced quality and far holders (not turning) use
            // cheaper configured rates.
            {
                Player pl = Player.I;
                // Far means farther than 18 units from the player, compared squared (324) to avoid
                // a square root.
                bool far = pl && (pl.Pos - transform.position).sqrMagnitude > 18f * 18f;
                // The rate is chosen in priority order: reduced quality first, then far and not
                // turning, else the full rate.
                float fps = LodeQuality.Reduced ? LiveConfig.F("anim.elyHot", 15f, 10f, 60f)
                          : far && !turning ? LiveConfig.F("anim.elyFar", 30f, 10f, 60f)
                          : LiveConfig.F("anim.ely", 60f, 10f, 60f);
                // The stag's night scuttle poses at 8 fps.
                bool stagFar = kind == EnemyKind.TopiaryStag && night && !turning
                               && !deadPose && qaSu < 0f;
                if (stagFar) fps = 8f;
                // When no beat is due the method returns and the previous pose stays on screen.
                // Otherwise the whole accumulated time becomes this beat's dt, capped at 0.1s
                // (0.2s for the stag scuttle), so a long hitch does not overshoot the springs.
                if (!AnimClock.Due(poseAcc, fps, ref poseBeat, stagFar ? 0.2f : 0.07f)) return;
                dt = Mathf.Min(poseAcc, stagFar ? 0.2f : 0.1f); poseAcc = 0f;
            }
            // Drives step before the QA branch, so plates and bloom still settle while a
            // cross-section is held.
            StepDrives(dt);

            // QA holds the cross-section still; it overrides the turn tween too.
            if (qaSu >= 0f) { QaPose(qaSu); return; }
            Track(dt);

            if (turning)
            {
                // lastSu tracks the clock so a death caught mid-turn holds the
                // shown cross-section.
                bool toNight = ElyTurn.ShowToNight(owner);
                // su always measures from day toward night: toward night su equals show, toward
                // day it is 1 - show, e.g. show 0.25 heading to day gives su 0.75.
                float su = toNight ? show : 1f - show;
                lastSu = su;
                PoseFace(su, false);
                ShowExtras(su, toNight);
                // During a turn the root carries no procedural motion or squash, only the rig
                // scale.
                root.localPosition = Vector3.zero;
                root.localRotation = Quaternion.identity;
                root.localScale = Vector3.one * scaleBase;
                // The crest height follows the cross-section, e.g. heights 1 and 2 at su 0.75 give
                // 1.75 times scale.
                top = Mathf.Lerp(spec.heightDay, spec.heightNight, su) * scaleBase;
                return;
            }
            if (deadPose)
            {
                // Death holds the last shown face/silhouette.
                bool holding = lastSu > 0f && lastSu < 1f;
                if (holding) PoseFace(lastSu, false); else PoseFace(night ? 1f : 0f, true);
                // A held cross-section picks the collapse by swapU, e.g. lastSu 0.7 with swapU 0.6
                // plays the night collapse.
                Death(holding ? lastSu >= swapU : night);
                return;
            }
            // Cleared so a later death outside a turn uses the rest side, not an old
            // cross-section.
            lastSu = -1f;
            PoseFace(night ? 1f : 0f, true);
            top = (night ? spec.heightNight : spec.heightDay) * scaleBase;  // crest follows the form
            bool dawn = owner && owner.elyDawnstruck;
            // A dawnstruck holder runs its motions and gait at 15% speed.
            float ds = dawn ? 0.15f : 1f;
            float spd = kind == EnemyKind.LotusSaint ? (night ? 4.5f : 3.5f)
                      : kind == EnemyKind.TopiaryStag ? 12.6f
                      : kind == EnemyKind.Mandragore ? 14f : 8f;
            // The gait rate is scaled by Clamp01(speed/2 + 0.15): standing still gives 0.15 of the
            // kind's rate, and speeds of 1.7 or more give all of it.
            phase += dt * ds * spd * Mathf.Clamp01(speedNow / 2f + 0.15f);
            // Each kind's method adds into these root offsets and sets sq; they are applied to
            // root only after the switch.
            Vector3 rootPos = Vector3.zero, rootEul = Vector3.zero;
            float sq = 0f;
            switch (kind)
            {
                case EnemyKind.LotusSaint: Saint(dt * ds, night, ref rootPos, ref rootEul, ref sq); break;
                case EnemyKind.Vesperwing: Vesper(dt * ds, night, ref rootPos, ref rootEul, ref sq); break;
                case EnemyKind.Mandragore: Mandra(dt * ds, night, ref rootPos, ref rootEul, ref sq); break;
                case EnemyKind.TopiaryStag: Stag(dt * ds, night, ref rootPos, ref rootEul, ref sq); break;
            }
            // A dawnstruck holder also trembles in roll by up to 0.8°.
            if (dawn) rootEul.z += Mathf.Sin(t * 37f) * 0.8f;
            root.localPosition = rootPos;
            root.localRotation = Quaternion.Euler(rootEul);
            // Squash keeps volume roughly even: sq 0.04 gives a height of 0.96 and a width and
            // depth of 1.02.
            float soften = 1f + sq * 0.5f;
            root.localScale = new Vector3(soften, 1f - sq, soften) * scaleBase;
            // A day Mandragore buried past half depth reports a low crest of 0.45 times scale.
            if (kind == EnemyKind.Mandragore && !night && buried > 0.5f) top = 0.45f * scaleBase;
        }

        /// <summary>
        /// Turn-only offsets added after PoseFace. A Mandragore that started buried and is turning
        /// to night rises over the first 30% of su, e.g. su 0.15 gives k 0.5, leaving the body 0.3
        /// down and the arms 15° back.
        /// </summary>
        void ShowExtras(float su, bool toNight)
        {
            if (kind == EnemyKind.Mandragore && fromBuried && toNight)
            {
                float k = SmoothStep01(su / 0.3f);
                Add(iBody, new Vector3(0f, -0.6f * (1f - k), 0f), Vector3.zero);
                Add(iArms, Vector3.zero, new Vector3(-30f * (1f - k), 0f, 0f));
            }
            // Past swapU the stag's card is hinged face-on to the view yaw using mode 0.
            if (kind == EnemyKind.TopiaryStag && su >= swapU && iCard >= 0)
            { cardYaw = CardYaw(0); Add(iCard, Vector3.zero, new Vector3(0f, cardYaw, 0f)); }
        }
        /// <summary>
        /// Adds to the pose PoseFace already set; the rotation is post-multiplied, so it turns
        /// about the pivot's own posed axes. Index -1 or a destroyed pivot is ignored.
        /// </summary>
        void Add(int i, Vector3 dpos, Vector3 deul)
        {
            if (i < 0) return;
            var t = piv[i]; if (!t) return;
            t.localPosition += dpos;
            if (deul != Vector3.zero) t.localRotation *= Quaternion.Euler(deul);
        }
        /// <summary>
        /// Multiplies the current local scale per axis, so it must follow PoseFace on the same beat
        /// to avoid compounding.
        /// </summary>
        void Scale(int i, Vector3 mul)
        {
            if (i < 0) return;
            var t = piv[i];
            if (t) t.localScale = Vector3.Scale(t.localScale, mul);
        }
        static float SmoothStep01(float x)   // smoothstep(0..1, x)
        { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }

        // --- LOTUS SAINT: drifting mourning silhouette; at night every plate
        // flinches individually while the body rocks ---
        void Saint(float dt, bool night, ref Vector3 rootPos, ref Vector3 rootEul, ref float sq)
        {
            // Each kind normalises speed against its own top speed; the Saint reaches full at 3.
            float speedU = Mathf.Clamp01(speedNow / 3f);
            // goUmph grows from 0 as inPond eases below 1, raising the day form and sinking the
            // night form by up to 0.15.
            float prep = Preparation, windup = StrikeWeight, goUmph = 1f - Mathf.Clamp01(inPond);
            rootPos.y += goUmph * (night ? -0.15f : 0.15f);
            // Head yaw, clamped to +-70deg and sprung.
            float hYaw = sHead.Step(Mathf.Clamp(headYaw, -70f, 70f), 1.4f, 0.75f, dt);
            Add(iHead, Vector3.zero, new Vector3(-prep * 6f + windup * 8f, hYaw, 0f));
            if (!night)
            {
                // A slow sway of 0.6 cycles per unit of t and ±3°, mirrored at 80% on the right
                // sleeve so the sleeves do not move as one.
                float sway = Mathf.Sin(t * 0.6f * 6.2832f + seed) * 3f;
                float sl = sSleeveL.Step(sway + speedU * 10f - prep * 34f + windup * 48f, 0.9f, 0.5f, dt);
                float sr = sSleeveR.Step(-sway * 0.8f + speedU * 10f - prep * 34f + windup * 48f, 0.85f, 0.5f, dt);
                Add(iSleeveL, Vector3.zero, new Vector3(sl, 0f, -2f * speedU));
                Add(iSleeveR, Vector3.zero, new Vector3(sr, 0f, 2f * speedU));
                Add(iBody, new Vector3(0f, Mathf.Sin(t * 0.9f + seed) * 0.008f, 0f),
                    new Vector3(speedU * 3f - prep * 4f + windup * 6f, 0f, 0f));
            }
            else
            {
                float rock = Mathf.Sin(phase);
                // The night Saint bobs on the absolute rock value, twice per phase cycle, up to
                // 0.05 at full speed.
                rootPos.y += Mathf.Abs(rock) * 0.05f * speedU;
                Add(iBody, Vector3.zero, new Vector3(speedU * 5f - prep * 9f + windup * 13f, 0f, rock * 2f * speedU));
                float sl = sSleeveL.Step(speedU * 24f + rock * 6f - prep * 36f + windup * 52f, 1.2f, 0.45f, dt);
                float sr = sSleeveR.Step(speedU * 24f - rock * 6f - prep * 36f + windup * 52f, 1.1f, 0.45f, dt);
                Add(iSleeveL, Vector3.zero, new Vector3(sl, 0f, -3f));
                Add(iSleeveR, Vector3.zero, new Vector3(sr, 0f, 3f));
                // A flinch above 0.95 kicks every visible plate on each such beat; the frame-count
                // parity alternates the sign between neighbouring plates.
                bool flinched = flinch > 0.95f;
                for (int i = 0; i < 6; i++) if (iPlatePiv[i] >= 0 && plateK[i] > 0f)
                {
                    if (flinched) sPlate[i].Kick((i + Time.frameCount) % 2 == 0 ? 70f : -70f);
                    // Each plate springs back toward 0, adding its angle about X and 60% of it
                    // about Z.
                    float f = sPlate[i].Step(0f, 7f, 0.3f, dt);
                    Add(iPlatePiv[i], Vector3.zero, new Vector3(f, 0f, f * 0.6f));
                }
                sq = windup * 0.04f;
            }
        }

        // --- VESPERWING: huge insectile mantid; wings flutter, the abdomen
        // trails the turn, the tail whips into a strike ---
        void Vesper(float dt, bool night, ref Vector3 rootPos, ref Vector3 rootEul, ref float sq)
        {
            float speedU = Mathf.Clamp01(speedNow / 8f);
            float prep = Preparation, windup = StrikeWeight;
            float pc = Mathf.Clamp01(perch);
            bobT += dt;
            // A bob of 0.15 at 1.6 cycles per second of bobT, cut to 20% when fully perched.
            float bob = Mathf.Sin(bobT * 1.6f * 6.2832f + seed) * 0.15f * (1f - pc * 0.8f);
            // Dive lowers the root by up to 0.9 on top of the bob.
            rootPos.y += bob - Mathf.Clamp01(dive) * 0.9f;   // dive
            // Body lean clamped to +-24deg; the soft spring reads as the bank's laziness.
            float lean = sLean.Step(Mathf.Clamp(-turn * 0.03f, -24f, 24f), 4f, 0.5f, dt);
            float pitch = sPitch.Step(speedU * 12f - prep * 16f + windup * 22f, 4f, 0.5f, dt);
            rootEul.z += lean * (1f - pc);
            if (pc > 0.001f)   // pull the root toward the perch target
            {
                // The world-space offset to the perch is turned into the rig's local space and
                // lowered by the standing height (1.6, or 1.62 at night, times scale), then
                // blended in by perch weight, so perch 0.5 moves halfway.
                var lp = base.transform.InverseTransformVector(perchAt - base.transform.position);
                float standing = (night ? 1.62f : 1.6f) * scaleBase;
                rootPos = rootPos + new Vector3(lp.x, lp.y - standing, lp.z) * pc;
            }
            // Wing beat stretch starts above speed 6.5 and is full at 12.5.
            float beat = speedNow > 6.5f ? Mathf.Clamp01((speedNow - 6.5f) / 6f) : 0f;
            // The flutter steps through four poses at 15 per second; the hind wings run two steps
            // behind the front, e.g. front step 2 (-18°) is hind step 0.
            int fs = Mathf.FloorToInt(t * 15f) & 3;
            float L1 = 1f - pc * 0.85f;     // a perched mantis folds its wings away
            float fl = (fs == 0 ? 24f : fs == 1 ? 8f : fs == 2 ? -18f : -6f) * L1;
            float flH = (fs == 0 ? -18f : fs == 1 ? -6f : fs == 2 ? 24f : 8f) * L1;
            // The three abdomen springs chain, each chasing the previous one's output, so the lag
            // grows down the abdomen.
            float abd0 = sAbd0.Step(-turn * 0.018f, 5f, 0.5f, dt);
            float abd1 = sAbd1.Step(abd0, 5f, 0.5f, dt);
            float abd2 = sAbd2.Step(abd1, 5f, 0.5f, dt);
            // The tail droops with speed and follows the bob, 18° per unit of bob.
            float tailLag = -speedU * 5f + bob * 18f;
            if (!night)
            {
                Add(iThorax, Vector3.zero, new Vector3(pitch, 0f, 0f));
                // The day thorax stretches along Z up to 1.25 at full beat.
                Scale(iThorax, new Vector3(1f, 1f, 1f + beat * 0.25f));
                Add(iWing[0], Vector3.zero, new Vector3(0f, 0f, fl));
                Add(iWing[1], Vector3.zero, new Vector3(0f, 0f, -fl));
                Add(iWing[2], Vector3.zero, new Vector3(0f, 0f, flH));
                Add(iWing[3], Vector3.zero, new Vector3(0f, 0f, -flH));
                Add(iAbd[0], Vector3.zero, new Vector3(tailLag, abd0, 0f));
                Add(iAbd[1], Vector3.zero, new Vector3(tailLag * 0.7f, abd1, 0f));
                Add(iAbd[2], Vector3.zero, new Vector3(tailLag * 0.5f, abd2, 0f));
                Add(iLegs, Vector3.zero, new Vector3(Mathf.Sin(t * 2.1f) * 6f + speedU * 14f, 0f, 0f));
            }
            else
            {
                Add(iNThorax, Vector3.zero, new Vector3(pitch, 0f, 0f));
                Scale(iNThorax, new Vector3(1f, 1f, 1f + beat * 0.25f));
                // At night the wing sets pitch by 45% of the flutter and stretch in Y by 0.004 per
                // degree, e.g. 24° gives 1.096.
                Add(iWingsF, Vector3.zero, new Vector3(fl * 0.45f, 0f, 0f));
                Scale(iWingsF, new Vector3(1f, 1f + Mathf.Abs(fl) * 0.004f, 1f));
                Add(iWingsH, Vector3.zero, new Vector3(flH * 0.45f, 0f, 0f));
                Scale(iWingsH, new Vector3(1f, 1f + Mathf.Abs(flH) * 0.004f, 1f));
                Add(iNAbd[0], Vector3.zero, new Vector3(tailLag, abd0, 0f));
                Add(iNAbd[1], Vector3.zero, new Vector3(tailLag * 0.7f, abd1, 0f));
                Add(iNAbd[2], Vector3.zero, new Vector3(tailLag * 0.5f, abd2, 0f));
                // A full sting pulls the stinger back 46° through its spring.
                float tail = sTail.Step(-Mathf.Clamp01(sting) * 46f - prep * 10f + windup * 18f, 6f, 0.45f, dt);
                Add(iStinger, Vector3.zero, new Vector3(tail, 0f, 0f));
            }
        }

        // --- MANDRAGORE: walking turnip, 0.15s waddle; the night form
        // scuttles and shrieks ---
        void Mandra(float dt, bool night, ref Vector3 rootPos, ref Vector3 rootEul, ref float sq)
        {
            float speedU = Mathf.Clamp01(speedNow / 5f);
            float prep = Preparation, windup = StrikeWeight;
            if (!night)
            {
                // The day pose always rests at its burial depth.
                float von = Mathf.Clamp01(buried);
                // Full burial sinks the body 0.6 and folds the arms 30° back.
                Add(iBody, new Vector3(0f, -0.6f * von, 0f), Vector3.zero);
                Add(iArms, Vector3.zero, new Vector3(-30f * von, 0f, 0f));
                if (dig > 0.01f) rootEul.z += Mathf.Sin(t * 42f) * 7f * dig;
                Add(iLeaves, Vector3.zero, new Vector3(Mathf.Sin(t * 1.3f + seed) * 6f,
                    Mathf.Sin(t * 0.7f) * 10f, 0f));
                // Nearly full burial (above 0.98) skips the waddle.
                if (von > 0.98f) return;
                // The waddle runs on the greater of speed and 80% of flee, faded out by burial.
                float u = Mathf.Max(speedU, Mathf.Clamp01(flee) * 0.8f) * (1f - von);
                // One waddle cycle every 0.15s of t; the bounce uses its absolute value, so it
                // peaks twice per cycle.
                float ph = Mathf.Sin(t * 6.2832f / 0.15f);     // the named cadence
                float bounce = sBounce.Step(Mathf.Abs(ph) * 0.07f * u, 5f, 0.3f, dt);
                rootPos.y += bounce;
                Add(iLegs, Vector3.zero, new Vector3(ph * 32f * u, 0f, 0f));
                Add(iArms, Vector3.zero, new Vector3(Mathf.Sin(t * 31f) * 34f * u - prep * 25f + windup * 30f,
                    0f, Mathf.Cos(t * 27f) * 14f * u));
                Add(iBody, Vector3.zero, new Vector3(u * 10f - prep * 16f + windup * MinLean, 0f, ph * 5f * u));
            }
            else
            {
                // Eight steps per unit of t; d flips sign each step, so legs and body twitch in
                // alternating directions.
                int step = Mathf.FloorToInt(t * 8f);
                float d = ((step & 1) == 0 ? 1f : -1f) * speedU;
                Add(iNLegs, new Vector3(0f, Mathf.Abs(d) * 0.03f, 0f), new Vector3(d * 16f, 0f, 0f));
                Add(iBody, Vector3.zero, new Vector3(speedU * 8f - prep * 15f + windup * MinLean, d * 4f, d * 3f));
                // hair ruffles with a fixed pseudo-random pattern per step
                float r = ((step * 7919) % 13) / 13f;
                Scale(iHair, new Vector3(1f + r * 0.03f, 1f + r * 0.08f, 1f + r * 0.03f));
                // The scream opens at least 35% of its strength even without preparation.
                float scrm = Mathf.Clamp01(scream) * Mathf.Max(prep, 0.35f);
                Scale(iMouth, new Vector3(1f + scrm * 0.35f, 1f + scrm * 0.5f, 1f));
                Add(iArms, Vector3.zero, new Vector3(-scrm * 30f + windup * MinLean, 0f, 0f));
                sq = windup * 0.05f;   // the slam is the shape's edge
            }
        }

        // --- TOPIARY STAG: card-mask taunter, the card face anchored at a FIXED
        // world yaw of 45deg (sim camera is always there, so only the card hinges) ---
        void Stag(float dt, bool night, ref Vector3 rootPos, ref Vector3 rootEul, ref float sq)
        {
            float speedU = Mathf.Clamp01(speedNow / 7f);
            float prep = Preparation, windup = StrikeWeight;
            if (!night)
            {
                // A bound arcs on sin(bound·π), peaking at half the bound with 0.6 of lift and 8°
                // of nose-up lean.
                float p = phase, bd = Mathf.Clamp01(bound);
                float arc = Mathf.Sin(bd * Mathf.PI);
                float bob = Mathf.Abs(Mathf.Sin(p)) * 0.24f * speedU + arc * 0.6f;
                rootPos.y += bob;
                float lean = sPitch.Step(Mathf.Cos(p) * 9f * speedU - prep * 10f + windup * 12f - arc * 8f, 3f, 0.4f, dt);
                rootEul.x += lean;
                // The squash springs toward 0.05 only while the body is near the ground (bob under
                // 0.03) and moving above 30% speed.
                float squash = sBounce.Step(bob < 0.03f && speedU > 0.3f ? 0.05f : 0f, 6f, 0.35f, dt);
                Scale(iBody, new Vector3(1f + squash, 1f - squash * 0.6f, 1f + squash));
                // Diagonal legs swing together: legs 0 and 1 forward while 2 and 3 go back, the
                // second of each pair at 80%.
                float l = Mathf.Sin(p) * 30f * speedU;
                Add(iDLeg[0], Vector3.zero, new Vector3(l, 0f, 0f));
                Add(iDLeg[1], Vector3.zero, new Vector3(l * 0.8f, 0f, 0f));
                Add(iDLeg[2], Vector3.zero, new Vector3(-l, 0f, 0f));
                Add(iDLeg[3], Vector3.zero, new Vector3(-l * 0.8f, 0f, 0f));
                Add(iHead, Vector3.zero, new Vector3(prep * 26f - windup * 34f + Mathf.Sin(p) * 3f * speedU, 0f, 0f));
            }
            else
            {
                // The night card legs step at 8 per unit of t in diagonal pairs, lifting the root
                // 0.05 on even steps.
                int step = Mathf.FloorToInt(t * 8f);
                float fwd = ((step & 1) == 0 ? 1f : -1f) * 18f * speedU;
                Add(iCLeg[0], Vector3.zero, new Vector3(fwd, 0f, 0f));
                Add(iCLeg[1], Vector3.zero, new Vector3(-fwd, 0f, 0f));
                Add(iCLeg[2], Vector3.zero, new Vector3(-fwd, 0f, 0f));
                Add(iCLeg[3], Vector3.zero, new Vector3(fwd, 0f, 0f));
                rootPos.y += ((step & 1) == 0 ? 0.05f : 0f) * speedU;
                // The card turns toward the fixed view yaw.
                float tgt = CardYaw(card);
                // The hinge turns at most 640° per second toward the target, so a mode change
                // swings instead of snapping.
                cardYaw = Mathf.MoveTowardsAngle(cardYaw, tgt, 640f * dt);
                Add(iCard, Vector3.zero, new Vector3(-prep * 6f + windup * 8f, cardYaw, 0f));
                Add(iCardHead, Vector3.zero, new Vector3(prep * 14f - windup * MinLean, 0f, 0f));
                Add(iScissors, Vector3.zero, new Vector3(-prep * 16f + Mathf.Clamp01(snip) * 26f + windup * 10f, 0f, 0f));
            }
        }
        // Hinge angle that turns the card relative to the fixed view yaw.
        float CardYaw(int mode)
        {
            // d is the holder's world yaw relative to the view yaw, folded into [-90, 90) so both
            // faces of the card count alike. For a yaw of 100: DeltaAngle gives 55, +90 is 145,
            // Repeat keeps 145, -90 gives d 55. Mode 0 then returns 0, mode 1 gives 20 - 55 = -35
            // and mode 2 gives 90 - 55 = 35; a yaw of 45 gives d 0 and mode 0 returns 20.
            float d = Mathf.Repeat(Mathf.DeltaAngle(ViewYaw, base.transform.eulerAngles.y) + 90f, 180f) - 90f;
            float sgn = d >= 0f ? 1f : -1f;
            float req;
            switch (mode)
            {
                case 1: req = MinLean * sgn; break;         // edge face toward camera
                case 2: req = 90f * sgn; break;             // flat card: naked blade
                default: req = Mathf.Abs(d) < MinLean ? MinLean * sgn : d; break;  // face on
            }
            return req - d;
        }

        // --- death: eased collapse over 0.6s of deathT. The holding
        // cross-section (lastSu) fixes which half is visible. ---
        void Death(bool night)
        {
            // e is a smoothstep over the first 0.6s of deathT, e.g. deathT 0.3 gives 0.5, and from
            // 0.6s on the pose stays fully collapsed.
            float t01 = Mathf.Clamp01(deathT / 0.6f), e = t01 * t01 * (3f - 2f * t01);
            // Resetting root scale drops any squash left from the last live beat.
            root.localScale = Vector3.one * scaleBase;
            switch (kind)
            {
                case EnemyKind.LotusSaint:
                    if (!night)
                    {
                        root.localPosition = new Vector3(0f, -0.95f * e, 0f);
                        root.localRotation = Quaternion.Euler(4f * e, 0f, 0f);
                        Add(iHead, Vector3.zero, new Vector3(14f * e, 0f, 0f));
                    }
                    else
                    {
                        root.localPosition = new Vector3(0f, -1.3f * e, 0f);
                        root.localRotation = Quaternion.Euler(10f * e, 0f, 6f * e);
                    }
                    break;
                case EnemyKind.Vesperwing:   // the body slumps and rolls; wings shrink away
                    // The wobble's amplitude fades with 1 - e while the body sinks 1.35 and rolls
                    // to 60°.
                    root.localPosition = new Vector3(Mathf.Sin(deathT * 9f) * 0.12f * (1f - e), -1.35f * e, 0f);
                    root.localRotation = Quaternion.Euler(night ? 40f * e : 20f * e, 0f,
                        Mathf.Sin(deathT * 9f) * 28f * (1f - e) + 60f * e);
                    if (night)
                    { Scale(iWingsF, new Vector3(Mathf.Max(0.001f, 1f - e), 1f, 1f)); Scale(iWingsH, new Vector3(Mathf.Max(0.001f, 1f - e), 1f, 1f)); }
                    else for (int i = 0; i < 4; i++) Scale(iWing[i], new Vector3(Mathf.Max(0.001f, 1f - e), 1f, 1f));
                    break;
                case EnemyKind.Mandragore:   // day: the body squats and the leaves droop;
                    // night: the hair withers and the body topples.
                    if (!night)
                    {
                        // The day body flattens to 35% height and widens by 25%.
                        Scale(iBody, new Vector3(1f + 0.25f * e, Mathf.Lerp(1f, 0.35f, e), 1f + 0.25f * e));
                        root.localPosition = new Vector3(0f, -0.1f * e, 0f);
                        root.localRotation = Quaternion.identity;
                        Add(iLeaves, Vector3.zero, new Vector3(50f * e, 0f, 0f));
                    }
                    else
                    {
                        // The hair shrinks uniformly, floored at 0.001.
                        Scale(iHair, Vector3.one * Mathf.Max(0.001f, 1f - e));
                        root.localPosition = new Vector3(0f, -0.35f * e, 0f);
                        root.localRotation = Quaternion.Euler(70f * e, 0f, 0f);
                    }
                    break;
                default:  // TopiaryStag: the dead card lies flat
                    if (!night)
                    {
                        root.localPosition = new Vector3(0f, -0.9f * e, 0f);
                        root.localRotation = Quaternion.identity;
                        Scale(iBody, new Vector3(1f + 0.2f * e, Mathf.Lerp(1f, 0.4f, e), 1f + 0.1f * e));
                    }
                    else
                    {
                        // The flop decays as e rises while the roll settles at 80°.
                        float flop = Mathf.Sin(deathT * 12f) * 26f * (1f - e);
                        root.localPosition = new Vector3(0f, -1.1f * e, 0f);
                        root.localRotation = Quaternion.Euler(0f, 0f, flop + 80f * e);
                        // Mode 2 turns the card to lie flat at 90° from the view yaw.
                        Add(iCard, Vector3.zero, new Vector3(0f, CardYaw(2), 0f));
                    }
                    break;
            }
        }

        /// <summary>Holds the rig at one cross-section for QA; the ends use the
        /// rest poses.</summary>
        public void QaPose(float su)
        {
            // Only the exact ends use the rest poses; any interior value samples the tracks as a
            // turn would.
            su = Mathf.Clamp01(su);
            PoseFace(su, su <= 0f || su >= 1f);
            if (kind == EnemyKind.TopiaryStag && su >= swapU && iCard >= 0)
                Add(iCard, Vector3.zero, new Vector3(0f, CardYaw(card), 0f));
            // At su 0 a buried Mandragore shows its burial depth; root motion, squash and
            // procedural motion are left out.
            if (kind == EnemyKind.Mandragore && su <= 0f && buried > 0f)
                Add(iBody, new Vector3(0f, -0.6f * Mathf.Clamp01(buried), 0f), Vector3.zero);
            root.localPosition = Vector3.zero;
            root.localRotation = Quaternion.identity;
            root.localScale = Vector3.one * scaleBase;
            top = Mathf.Lerp(spec.heightDay, spec.heightNight, su) * scaleBase;
        }

        /// <summary>Snap the plate/bloom drives to their targets so the plates
        /// read settled, not mid-settle.</summary>
        public void SnapDrives()
        {
            // Plates below plates and the bloom jump straight to their targets; no spring kick
            // fires, since StepDrives kicks only from 0.
            for (int i = 0; i < 6; i++) plateK[i] = i < plates ? 1f : 0f;
            bloomK = bloom > 0.5f ? 1f : 0f;
        }

        // Poses the rig at a given cross-section of the turn.
        public void PoseForHusk(float su) { PoseFace(Mathf.Clamp01(su), false); }
        // Day-group parts with their meshes, for effects that walk the day geometry.
        public int PartCount { get { return part == null ? 0 : part.Length; } }
        /// <summary>
        /// Returns null for night-only parts (group 2), out-of-range or destroyed parts, and parts
        /// without a shared mesh; subs is at least 1 even for a mesh reporting no submeshes.
        /// </summary>
        public Transform DayPart(int i, out Mesh mesh, out int subs)
        {
            mesh = null; subs = 1;
            if (part == null || i < 0 || i >= part.Length || !part[i] || !partDayGroup[i]) return null;
            var mf = part[i].GetComponent<MeshFilter>();
            if (!mf || !mf.sharedMesh) return null;
            mesh = mf.sharedMesh;
            subs = Mathf.Max(1, mesh.subMeshCount);
            return part[i];
        }

        // A part's surface, falling back to the rig's own.
        public string Surface(int i)
        {
            // An out-of-range index, or a spec with no parts, gets the rig's own surface.
            if (part == null || i < 0 || i >= part.Length || spec.parts == null) return spec.surface;
            return string.IsNullOrEmpty(spec.parts[i].surface) ? spec.surface : spec.parts[i].surface;
        }

        /// <summary>
        /// Parts marked noOutline, and indices out of range, report a hull of 0.
        /// </summary>
        public float PartHull(int i)
        {
            return spec.parts != null && i >= 0 && i < spec.parts.Length && !spec.parts[i].noOutline
                ? spec.parts[i].hull
                : 0f;
        }
    }
}
