/*
 * Builds and animates a jointed puppet for the Pipechoir, Ruewheel, Masquer and Pyrehowdah enemy
 * kinds, each with a day face and a night face. Build creates a pivot hierarchy and authored parts
 * from an ElySpec.Rig and records their day and night keys, and Animate then re-poses the rig at a
 * throttled rate. Each pose tick first writes a full base pose through PoseFace: a blend between
 * faces while a turn is showing, otherwise the current face's rest keys. A per-kind drive (Pipe,
 * Rue, Masq, Howdah) or Death then adds offsets on top through Add, AddPre, Scale, PartPose and
 * PartScale. The public flags, together with Hum, Flourish and SetHushed, feed those drives, while
 * QaPose and SnapDrives set a static pose or spring states directly.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    public sealed class ElyBrinkRig : FluidRig
    {
        /// <summary>
        /// Set after the first pose tick; once set, a tick with zero or negative dt does nothing
        /// unless qaSu holds a QA pose.
        /// </summary>
        bool elyPosed0;
        /// <summary>
        /// Selects the action shape the drives use, with 0 meaning none; Pipe reads 1 to 3, Rue 1
        /// to 4, Masq and Howdah 1 to 5, and each kind gives the same number its own meaning.
        /// </summary>
        public int act;
        public bool silenced;
        public bool topple;
        public bool spinning;
        public bool taunt;
        public bool reload;

        Enemy owner;
        EnemyKind kind;
        ElySpec.Rig spec;
        ElyBody body;

        Transform[] piv;            // index == pivot index in spec
        Vector3[] dP, nP, dE, nE, dS, nS;   // per-pivot day/night keys

        Transform[] part;           // index == part index in spec
        /// <summary>
        /// Snapshots taken right after ElyKit.PartAuthored: the final scale is partBase times the
        /// face scale, and partPos0/partRot0 are what PartPose offsets from and what PoseFace
        /// restores.
        /// </summary>
        Vector3[] partBase, partPos0;
        Quaternion[] partRot0;
        float[] partDay, partNight;         // Day-face and Night-face scale per part
        /// <summary>
        /// Mirrors each part's activeSelf so SetActive is only called on a change; PartPose and
        /// PartScale skip parts marked off.
        /// </summary>
        bool[] partOn;
        bool[] partTouch;                   // a pose moved this part; the next PoseFace puts it back

        Transform cDay, cNight;             // corruption overlays
        Transform hushCore, hushMouths;     // pipe choir: the core, and a glowing bar on the mouths
        /// <summary>
        /// hushNow is the last requested state and is also read by the Ruewheel rim drive and
        /// QaPose; hushShown is what the overlays currently show.
        /// </summary>
        bool hushShown, hushNow;

        Spring sBob, sLean;
        Spring sPipeX, sPipeZ, sExtL, sExtC, sExtR, sBellows;
        Spring sBed, sBedRoll, sFlip, sSleeveLx, sSleeveLz, sSleeveRx, sSleeveRz, sSkirt;
        Spring sEarL, sEarR, sHowdah;
        Spring sTower0, sTower1, sTower2;
        Spring sGutter, sHum, sSpin;

        /// <summary>
        /// top is the visual height in world scale, exposed through VisualTop and updated on every
        /// non-death tick.
        /// </summary>
        float phase, poseAcc, top;
        /// <summary>
        /// seed is a random phase that desyncs idle motion between rigs; rollL, rollR and spinY are
        /// accumulated angles wrapped to [0, 360); earAt counts down to the next ear flick;
        /// flourishT is the time left in a Flourish.
        /// </summary>
        float seed, travel, rollL, rollR, spinY, prevSpeed, wobAmp, earAt, danceT, flourishT;
        /// <summary>0..1, smoothed toward <see cref="topple"/>.</summary>
        float toppleK;
        /// <summary>
        /// Index of the last 1.7-unit road bed the day Ruewheel crossed; a change triggers a bump.
        /// </summary>
        int seamN;
        /// <summary>
        /// Beat counter owned by AnimClock.Due, passed by ref each tick.
        /// </summary>
        long poseBeat;
        /// <summary>
        /// True only when the spec carries enough samples to pose in-between faces; otherwise only
        /// the two rest keys are used.
        /// </summary>
        bool tracks;
        bool partTracks;

        /// <summary>
        /// Shared by every rig and created lazily by the first BuildHush call that needs them.
        /// </summary>
        static Material hushMat;
        static Mesh hushCoreMesh;
        static Mesh hushBarMesh;

        /// <summary>
        /// A negative value turns QA posing off; a value in 0..1 makes each pose tick call QaPose
        /// with it instead of running the drives.
        /// </summary>
        public float qaSu = -1f;
        /// <summary>
        /// Slots filled by Name and PartName; -1 means the spec has no such pivot or part, and
        /// every drive helper returns early for it.
        /// </summary>
        int iBody = -1, iBellows = -1, iLegs = -1, iMaskL = -1, iMaskR = -1;
        int iExtL = -1, iExtC = -1, iExtR = -1, iCart = -1, iFlowers = -1, iWheelL = -1, iWheelR = -1;
        int iTorso = -1, iHead = -1, iMask = -1, iSleeveL = -1, iSleeveR = -1, iFan = -1, iSkirt = -1;
        int iEarL = -1, iEarR = -1, iHowdah = -1;
        readonly int[] iTrunk = { -1, -1, -1, -1, -1 };
        readonly int[] iLeg = { -1, -1, -1, -1 };
        readonly int[] iTower = { -1, -1, -1 };
        int pPipes = -1, pRim = -1;
        readonly int[] pFire = { -1, -1, -1 };
        /// <summary>
        /// One spring per trunk segment, stepped in order 0 to 4 so each segment's output feeds the
        /// next.
        /// </summary>
        readonly Spring[] sTrunk = new Spring[5];
        /// <summary>
        /// su of the last turn-blend tick; it is reset to -1 by any normal tick, so Death can tell
        /// whether the rig died mid-turn.
        /// </summary>
        float lastSu = -1f;
        float scaleBase = 1f;
        /// <summary>
        /// su at which the corruption overlays, Death's cut choice and QaPose switch to the night
        /// look; by default 0.6, not the 0.5 that PoseFace uses for keys.
        /// </summary>
        float swapU = 0.6f;

        public float VisualTop => top;
        public EnemyKind Kind => kind;
        public float ScaleOf => scaleBase;
        public float TurnRate => turn;
        public float SpeedNow => speedNow;

        /// <summary>
        /// The steps run in a required order: pivots before parts, because parts find their host
        /// pivots by name; slot naming before Corrupt and BuildHush, which read iMaskL, iMaskR,
        /// iMask, iHead and iBody; and a final rest PoseFace that puts everything on the owner's
        /// current face.
        /// </summary>
        public static ElyBrinkRig Build(Transform parent, Enemy owner, ElySpec.Rig spec, float scale, bool corrupted)
        {
            var host = new GameObject("ElyBrinkRig");
            host.transform.SetParent(parent, false);
            var rig = host.AddComponent<ElyBrinkRig>();
            rig.owner = owner;
            rig.kind = spec.kind;
            rig.spec = spec;
            rig.s = scale;
            rig.scaleBase = scale;
            // seed lies in [0, 2π), and the first ear flick comes after 2 to 5 seconds.
            rig.seed = UnityEngine.Random.value * 6.2832f;
            rig.earAt = 2f + UnityEngine.Random.value * 3f;
            // A spec flash strictly between 0.3 and 0.95 becomes the swap point; for example 0.5
            // is kept, while 0.2 or 1 falls back to 0.6.
            rig.swapU = spec.flash > 0.3f && spec.flash < 0.95f ? spec.flash : 0.6f;
            rig.root = CreatureRig.Pivot(host.transform, Vector3.zero, "root");
            rig.root.localScale = Vector3.one * scale;
            int P = spec.pivots?.Length ?? 0;
            rig.piv = new Transform[P];
            rig.dP = new Vector3[P]; rig.nP = new Vector3[P];
            rig.dE = new Vector3[P]; rig.nE = new Vector3[P];
            rig.dS = new Vector3[P]; rig.nS = new Vector3[P];
            // The pivot track must hold at least P*21*9 entries; for example 4 pivots need 756,
            // and a shorter track leaves every pivot on its static keys.
            rig.tracks = P > 0 && spec.pivotTrack is { Length: var n } && n >= P * 21 * 9;
            for (int i = 0; i < P; ++i)
            {
                var pv = spec.pivots[i];
                Transform parRt = rig.root;
                // The parent is searched only among earlier pivots, so a parent listed after its
                // child, or not found, leaves the child under root.
                if (!string.IsNullOrEmpty(pv.parent))
                    for (int j = 0; j < i; ++j)
                        if (spec.pivots[j].name == pv.parent) { parRt = rig.piv[j]; break; }
                rig.piv[i] = CreatureRig.Pivot(parRt, pv.joint, pv.name);
                if (rig.tracks)
                {
                    // The day key is sampled at su 0 and the night key at su 1; PoseFace uses
                    // these cached keys for rest poses.
                    ElySpec.SamplePivot(ref spec, i, 0f, out rig.dP[i], out rig.dE[i], out rig.dS[i]);
                    ElySpec.SamplePivot(ref spec, i, 1f, out rig.nP[i], out rig.nE[i], out rig.nS[i]);
                }
                else
                {
                    // Without tracks, both faces share the authored joint position with no
                    // rotation and unit scale.
                    rig.dP[i] = rig.nP[i] = pv.joint; rig.dE[i] = rig.nE[i] = Vector3.zero; rig.dS[i] = rig.nS[i] = Vector3.one;
                }
                rig.Name(i, pv.name);
            }
            int PT = spec.parts?.Length ?? 0;
            rig.part = new Transform[PT];
            rig.partBase = new Vector3[PT]; rig.partPos0 = new Vector3[PT]; rig.partRot0 = new Quaternion[PT];
            rig.partDay = new float[PT]; rig.partNight = new float[PT];
            rig.partOn = new bool[PT]; rig.partTouch = new bool[PT];
            rig.partTracks = PT > 0 && spec.partTrack is { Length: var pn } && pn >= PT * 21;
            Transform[] piv = rig.piv;
            for (int i = 0; i < PT; ++i)
            {
                var pa = spec.parts[i];
                Transform host_ = null;
                // Unlike pivot parents, the host search covers all pivots because they already
                // exist; an unmatched pivot name puts the part under root.
                for (int j = 0; j < P; ++j) if (spec.pivots[j].name == pa.pivot) { host_ = piv[j]; break; }
                if (!host_) host_ = rig.root;
                Transform t = ElyKit.PartAuthored(host_, pa, spec.surface);
                rig.part[i] = t;
                rig.partBase[i] = t ? t.localScale : Vector3.one;
                rig.partPos0[i] = t ? t.localPosition : Vector3.zero;
                rig.partRot0[i] = t ? t.localRotation : Quaternion.identity;
                // Without a part track, group 2 parts get day scale 0 and group 1 parts get night
                // scale 0, so each shows on one face only; any other group shows on both.
                rig.partDay[i] = rig.partTracks ? ElySpec.SamplePart(ref spec, i, 0f) : pa.group == 2 ? 0f : 1f;
                rig.partNight[i] = rig.partTracks ? ElySpec.SamplePart(ref spec, i, 1f) : pa.group == 1 ? 0f : 1f;
                // Starts from the part's real active state, false when PartAuthored returned null,
                // so the first PoseFace only toggles parts that differ.
                rig.partOn[i] = t && t.gameObject.activeSelf;
                rig.PartName(i, pa.key);
            }
            if (corrupted) rig.Corrupt();
            if (rig.kind == EnemyKind.Pipechoir) rig.BuildHush();
            // With an owner the body comes from ElyKit.BodyOf; without one it is looked up in the
            // host's parents.
            rig.body = owner ? ElyKit.BodyOf(owner) : host.GetComponentInParent<ElyBody>();
            if (rig.body) rig.body.tracked = true;
            rig.top = spec.heightDay * scale;
            // Rests on the night face only when the owner is in night and not elyUnturned;
            // otherwise on the day face.
            rig.PoseFace(owner && owner.elyNight && !owner.elyUnturned ? 1f : 0f, true);
            return rig;
        }

        // ---- name → slot -------------------------------------------------

        void Name(int i, string n)
        {
            // Maps a pivot name to its slot; if two pivots share a name, the later one wins.
            switch (n)
            {
                case "body": iBody = i; break;       case "bellows": iBellows = i; break;  case "legs": iLegs = i; break;
                case "mask_l": iMaskL = i; break;    case "mask_r": iMaskR = i; break;      case "ext_l": iExtL = i; break;
                case "ext_c": iExtC = i; break;      case "ext_r": iExtR = i; break;        case "cart": iCart = i; break;
                case "flowers": iFlowers = i; break; case "wheel_l": iWheelL = i; break;    case "wheel_r": iWheelR = i; break;
                case "torso": iTorso = i; break;     case "head": iHead = i; break;         case "mask": iMask = i; break;
                case "sleeve_l": iSleeveL = i; break;case "sleeve_r": iSleeveR = i; break;  case "fan": iFan = i; break;
                case "skirt": iSkirt = i; break;     case "ear_l": iEarL = i; break;        case "ear_r": iEarR = i; break;
                case "howdah": iHowdah = i; break;
                case "leg_fl": iLeg[0] = i; break;   case "leg_fr": iLeg[1] = i; break;
                case "leg_hl": iLeg[2] = i; break;   case "leg_hr": iLeg[3] = i; break;
            }
            // k is the last character minus '0', and -1 for an empty name. For example "trunk3"
            // fills iTrunk[3], while "tower4" is ignored because k must be below 3, and "trunk12"
            // fails the length check.
            int d = n.Length - 1, k = d >= 0 ? n[d] - '0' : -1;
            if (k < 0 || k > 9) return;
            if (n.Length == 6 && n.StartsWith("trunk", StringComparison.Ordinal) && k < 5) iTrunk[k] = i;
            else if (n.Length == 6 && n.StartsWith("tower", StringComparison.Ordinal) && k < 3) iTower[k] = i;
        }

        void PartName(int i, string key)
        {
            // Suffixes are checked in order and the first match wins; a later part with the same
            // suffix overwrites the slot.
            if (string.IsNullOrEmpty(key)) return;
            if (key.EndsWith("_pipes", StringComparison.Ordinal)) { pPipes = i; return; }
            if (key.EndsWith("_n_rim", StringComparison.Ordinal)) { pRim = i; return; }
            // Compares the 7 characters that start 8 from the end, so "_n_fire" must be followed
            // by exactly one character. For example "ely_n_fire2" fills pFire[2], and digits
            // outside 0..2 are ignored.
            if (key.Length > 8 && string.CompareOrdinal(key, key.Length - 8, "_n_fire", 0, 7) == 0)
            {
                int k = key[key.Length - 1] - '0';
                if (k >= 0 && k < 3) pFire[k] = i;
            }
        }

        /// <summary>
        /// Attaches a ribbon as cDay and an eye as cNight to a pivot chosen per kind; Ruewheel puts
        /// both on mask_l, and every other kind not listed uses head. A missing pivot leaves that
        /// overlay null, and PoseFace then skips it.
        /// </summary>
        void Corrupt()
        {
            switch (kind)
            {
                case EnemyKind.Pipechoir:
                    if (iMaskL >= 0) cDay = ElyKit.Part(piv[iMaskL], "ely_corrupt_ribbon", 1f, "obsidian",
                        new Vector3(0.52f, 0.05f, 0.05f), new Vector3(0.03f, 0.08f, 0.09f));
                    if (iMaskR >= 0) cNight = ElyKit.Part(piv[iMaskR], "ely_corrupt_eye4", 1f, "core",
                        new Vector3(0.05f, 0.05f, 0.02f), new Vector3(-0.06f, -0.14f, 0.07f));
                    break;
                case EnemyKind.Ruewheel:
                    if (iMaskL >= 0) cDay = ElyKit.Part(piv[iMaskL], "ely_corrupt_ribbon", 1f, "obsidian",
                        new Vector3(0.05f, 0.05f, 0.52f), new Vector3(-0.04f, 0.03f, 0f));
                    if (iMaskL >= 0) cNight = ElyKit.Part(piv[iMaskL], "ely_corrupt_eye4", 1f, "core",
                        new Vector3(0.02f, 0.05f, 0.05f), new Vector3(0.04f, -0.14f, 0f));
                    break;
                case EnemyKind.Masquer:
                    if (iMask >= 0) cDay = ElyKit.Part(piv[iMask], "ely_corrupt_ribbon", 1f, "obsidian",
                        new Vector3(0.33f, 0.05f, 0.05f), new Vector3(0f, 0.02f, 0.04f));
                    if (iMask >= 0) cNight = ElyKit.Part(piv[iMask], "ely_corrupt_eye4", 1f, "core",
                        new Vector3(0.05f, 0.05f, 0.02f), new Vector3(0f, -0.07f, -0.045f));
                    break;
                default:
                    if (iHead >= 0) cDay = ElyKit.Part(piv[iHead], "ely_corrupt_ribbon", 1f, "obsidian",
                        new Vector3(0.94f, 0.06f, 0.06f), new Vector3(0f, 0.14f, 0.47f));
                    if (iHead >= 0) cNight = ElyKit.Part(piv[iHead], "ely_corrupt_eye4", 1f, "core",
                        new Vector3(0.06f, 0.06f, 0.03f), new Vector3(0f, -0.02f, 0.49f));
                    break;
            }
        }

        void BuildHush()
        {
            // The shared unlit material is created by the first rig that needs it and reused by
            // all later ones.
            if (!hushMat) hushMat = Art.UnlitMat("white", new Color(0.498f, 0.91f, 0.878f), false, false, false);
            if (iMaskR >= 0)
            {
                if (!hushCoreMesh)
                {
                    // Hexagon outline in the mask's plane.
                    var mb = new MeshBuilder().Tex(8);
                    // The vertices sit at 30° plus multiples of 60° on an ellipse 0.10 wide and
                    // 0.23 tall. Each edge is a 0.02-thick box centred on the edge and turned to
                    // its direction, and 0.02 longer than the edge so the corners overlap.
                    for (int e = 0; e < 6; ++e)
                    {
                        float a0 = e * Mathf.PI / 3f + Mathf.PI / 6f, a1 = (e + 1) * Mathf.PI / 3f + Mathf.PI / 6f;
                        var p0 = new Vector3(Mathf.Cos(a0) * 0.10f, Mathf.Sin(a0) * 0.23f, 0f);
                        var p1 = new Vector3(Mathf.Cos(a1) * 0.10f, Mathf.Sin(a1) * 0.23f, 0f);
                        mb.Box((p0 + p1) * 0.5f, new Vector3((p1 - p0).magnitude + 0.02f, 0.02f, 0.02f),
                            Quaternion.Euler(0f, 0f, Mathf.Atan2(p1.y - p0.y, p1.x - p0.x) * Mathf.Rad2Deg));
                    }
                    hushCoreMesh = mb.Build("elyPipeHushCore");
                }
                var hc = Art.MeshObject("ely_hush_core", hushCoreMesh, hushMat, piv[iMaskR],
                    new Vector3(-0.08f, 0f, 0.07f), false);
                // Both overlays start hidden, and only SetHushed shows them.
                hc.SetActive(false);
                hushCore = hc.transform;
            }
            if (iBody >= 0)
            {
                if (!hushBarMesh)
                {
                    var mb = new MeshBuilder().Tex(8);
                    mb.Box(Vector3.zero, new Vector3(1.68f, 0.022f, 0.022f));
                    hushBarMesh = mb.Build("elyPipeHushBar");
                }
                var m = Art.MeshObject("ely_hush_mouths", hushBarMesh, hushMat, piv[iBody],
                    new Vector3(0f, 0.795f, -0.105f), false);
                m.SetActive(false);
                hushMouths = m.transform;
            }
        }

        public void SetHushed(bool on)
        {
            // The request is recorded on every call even when nothing changes visually, because
            // the Ruewheel rim reads hushNow every tick.
            hushNow = on;
            if (on == hushShown) return;
            hushShown = on;
            if (hushCore) hushCore.gameObject.SetActive(on);
            if (hushMouths) hushMouths.gameObject.SetActive(on);
        }

        // ---- pose + progression ------------------------------------------

        void PoseFace(float su, bool rest)
        {
            // night only picks between cached key sets for a rest or untracked pose; a tracked
            // blend samples the spec at su itself.
            bool night = su >= 0.5f;
            for (int i = 0; i < piv.Length; ++i)
            {
                var t = piv[i];
                if (!t) continue;
                // Every pivot's position, rotation and scale are overwritten here, so offsets from
                // the previous tick's drives vanish and the drives must always run after this
                // call.
                if (rest || !tracks) { t.localPosition = night ? nP[i] : dP[i]; t.localRotation = Quaternion.Euler(night ? nE[i] : dE[i]); t.localScale = night ? nS[i] : dS[i]; }
                else { ElySpec.SamplePivot(ref spec, i, su, out var p, out var e, out var sc); t.localPosition = p; t.localRotation = Quaternion.Euler(e); t.localScale = sc; }
            }
            for (int i = 0; i < part.Length; ++i)
            {
                var t = part[i];
                if (!t) continue;
                // Only parts moved by PartPose get position and rotation back; other parts keep
                // theirs, and only their scale is written below.
                if (partTouch[i])
                {
                    partTouch[i] = false;
                    t.localPosition = partPos0[i];
                    t.localRotation = partRot0[i];
                }
                float v = rest || !partTracks ? (night ? partNight[i] : partDay[i]) : ElySpec.SamplePart(ref spec, i, su);
                // A face scale at or below 0.001 hides the part instead of shrinking it; for
                // example a tracked sample of 0.0005 deactivates it.
                bool on = v > 1e-3f;
                if (on != partOn[i])
                {
                    partOn[i] = on;
                    t.gameObject.SetActive(on);
                }
                // Scale is rebuilt from partBase every call, so PartScale multipliers from the
                // previous tick do not compound.
                if (on) t.localScale = partBase[i] * v;
            }
            // The overlays swap at swapU, not at 0.5, and SetActive is only called when the shown
            // state must change.
            bool night2 = su >= swapU;
            if (cDay) { bool show = night2; if (cDay.gameObject.activeSelf == show) cDay.gameObject.SetActive(!show); }
            if (cNight) { bool show = night2; if (cNight.gameObject.activeSelf != show) cNight.gameObject.SetActive(show); }
        }

        // ---- per-kind drives ----------------------------------------------

        protected override void Animate(float dt)
        {
            if (!root) return;
            if (dt <= 0f)
            {
                // Calm makes the running pose final; give it one deterministic settle, then leave it alone.
                if (elyPosed0 && qaSu < 0f) return;
                // That single settle tick steps everything by 1/60 s.
                dt = 1f / 60f;
            }
            elyPosed0 = true;
            float showU = owner && !deadPose ? ElyTurn.ShowU(owner) : -1f;
            bool turnBlend = showU >= 0f;
            bool night = owner && owner.elyNight && !owner.elyUnturned;
            poseAcc += dt;
            var pl = Player.I;
            // 324 is 18 squared, so the player counts as far beyond 18 units; the far rate is only
            // used when no turn blend is showing.
            bool far = pl && (pl.Pos - transform.position).sqrMagnitude > 324f;
            float hz = LodeQuality.Reduced ? LiveConfig.F("anim.elyHot", 15f, 10f, 60f)
                : far && !turnBlend ? LiveConfig.F("anim.elyFar", 30f, 10f, 60f) : LiveConfig.F("anim.ely", 60f, 10f, 60f);
            // When no tick is due, time keeps accumulating in poseAcc and the pose is left as it
            // is.
            if (!AnimClock.Due(poseAcc, hz, ref poseBeat, 0.07f)) return;
            // The tick steps all the time since the last tick, capped at 0.1 s; for example 0.25 s
            // of skipped time is stepped as 0.1 s.
            dt = Mathf.Min(poseAcc, 0.1f);
            poseAcc = 0f;
            // toppleK rises at 4.5 per second, going from 0 to 1 in about 0.22 s, and falls at 2.2
            // per second, taking about 0.45 s to recover.
            toppleK = Mathf.MoveTowards(toppleK, topple ? 1f : 0f, dt * (topple ? 4.5f : 2.2f));
            // A QA pose replaces everything below, including Track.
            if (qaSu >= 0f) { QaPose(qaSu); return; }
            Track(dt);

            if (turnBlend)
            {
                // su runs from 0 for day to 1 for night: a turn toward night uses showU as it is,
                // and a turn toward day uses 1 - showU.
                float su = ElyTurn.ShowToNight(owner) ? showU : 1f - showU;
                lastSu = su;
                PoseFace(su, false);
                // During a turn the root is neutral, with no drives and no squash.
                root.localPosition = Vector3.zero;
                root.localRotation = Quaternion.identity;
                root.localScale = Vector3.one * scaleBase;
                top = Mathf.Lerp(spec.heightDay, spec.heightNight, su) * scaleBase;
                return;
            }
            if (deadPose)
            {
                // twoFaced is true only if the last turn tick stopped strictly between faces.
                // Death then keeps that blend, uses the short cut animation, and decides the face
                // by comparing lastSu with swapU.
                bool twoFaced = lastSu > 0f && lastSu < 1f;
                if (twoFaced) PoseFace(lastSu, false);
                else PoseFace(night ? 1f : 0f, true);
                Death(twoFaced ? lastSu >= swapU : night, twoFaced);
                return;
            }
            // A normal tick clears lastSu, so a later death uses the resting face.
            lastSu = -1f;
            PoseFace(night ? 1f : 0f, true);
            top = (night ? spec.heightNight : spec.heightDay) * scaleBase;

            bool frozen = owner && owner.elyDawnstruck;
            // While dawnstruck, travel, gait phase and every drive's spring step run at 15%.
            float fm = frozen ? 0.15f : 1f;
            travel += speedNow * dt * fm;
            float rate = kind == EnemyKind.Pipechoir ? 5.5f : kind == EnemyKind.Pyrehowdah ? 4.8f : kind == EnemyKind.Masquer ? 9f : 7f;
            // The gait rate scales by clamp01(speed/2.2 + 0.12), which is 12% at rest and full at
            // about 1.94. For example a Masquer at speed 1.1 advances 9 × 0.62 ≈ 5.58 radians per
            // second.
            phase += dt * fm * rate * Mathf.Clamp01(speedNow / 2.2f + 0.12f);

            Vector3 rootPos = Vector3.zero, rootEul = Vector3.zero;
            float sq = 0f;
            // Kinds not listed get no drive, and their root stays neutral apart from the frozen
            // tremor.
            switch (kind)
            {
                case EnemyKind.Pipechoir:    Pipe(dt * fm, night, ref rootEul, ref sq); break;
                case EnemyKind.Ruewheel:     Rue(dt * fm, night, frozen, ref rootPos, ref rootEul, ref sq);  break;
                case EnemyKind.Masquer:      Masq(dt * fm, night, ref sq);  break;
                case EnemyKind.Pyrehowdah:   Howdah(dt * fm, night, ref sq);  break;
            }
            if (frozen) rootEul.z += Mathf.Sin(t * 37f) * 0.8f;
            root.localPosition = rootPos;
            root.localRotation = Quaternion.Euler(rootEul);
            // sq widens and flattens the root together; for example sq 0.04 gives 1.02 across and
            // 0.96 tall, and a negative sq stretches it instead.
            float xz = 1f + sq * 0.5f, y = 1f - sq;
            root.localScale = new Vector3(xz, y, xz) * scaleBase;
            // Stored after the drives so the next Rue tick can measure deceleration between ticks.
            prevSpeed = speedNow;
        }

        // ---- pivot drives ----

        void Add(int i, Vector3 dpos, Vector3 deul)
        {
            // The rotation is multiplied on the right, so deul turns about the pivot's own axes.
            if (i < 0) return;
            var t = piv[i];
            if (!t) return;
            t.localPosition += dpos;
            if (deul != Vector3.zero) t.localRotation = t.localRotation * Quaternion.Euler(deul);
        }

        /// <summary>A change to the parent's frame, before this pivot's own rotation.</summary>
        void AddPre(int i, Quaternion q)
        {
            if (i < 0) return;
            var t = piv[i];
            if (t) t.localRotation = q * t.localRotation;
        }

        void Scale(int i, Vector3 mul)
        {
            if (i < 0) return;
            var t = piv[i];
            // Multiplies component-wise onto the current scale, so calls within one tick compound
            // until PoseFace rewrites it.
            if (t) t.localScale = Vector3.Scale(t.localScale, mul);
        }

        /// <summary>Driven parts are written in full, position included.</summary>
        void PartPose(int i, Vector3 dpos, Vector3 deul)
        {
            if (i < 0 || !part[i] || !partOn[i]) return;
            // Hidden parts return before this flag, so PoseFace only restores parts that were
            // really moved.
            partTouch[i] = true;
            part[i].localPosition = partPos0[i] + dpos;
            part[i].localRotation = partRot0[i] * Quaternion.Euler(deul);
        }
        void PartScale(int i, Vector3 mul)
        {
            if (i < 0 || !part[i] || !partOn[i]) return;
            // Multiplies the current scale; PoseFace rewrites shown parts' scale every tick, so
            // this lasts one tick.
            part[i].localScale = Vector3.Scale(part[i].localScale, mul);
        }

        /// <summary>
        /// Cubic ease 3x² - 2x³ on the clamped input; for example 0.25 gives about 0.156 and 0.5
        /// gives 0.5.
        /// </summary>
        static float SmoothStep01(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }

        void Pipe(float dt, bool night, ref Vector3 rootEul, ref float sq)
        {
            // Stride strength is full from speed 2 upward.
            float st = Mathf.Clamp01(speedNow / 2f);
            float A = Preparation, Sh = StrikeWeight;
            float sp = Mathf.Sin(phase);
            Add(iLegs, new Vector3(0f, Mathf.Abs(sp) * 0.025f * st, 0f),
                new Vector3(Mathf.Cos(phase) * 2.5f * st, 0f, sp * 3.5f * st));
            // Only act 3 builds payoff, which sinks the body and flattens the bellows as
            // Preparation grows, while StrikeWeight lifts them back.
            float payoff = act == 3 ? A : 0f;
            // For example, silenced in act 3 with Preparation 1 and no strike gives a sink of 0.08
            // + 0.12 = 0.2.
            float sink = (silenced ? 0.08f : 0f) + payoff * 0.12f - Sh * (act == 3 ? 0.06f : 0f);
            Add(iBody, new Vector3(0f, Mathf.Abs(sp) * 0.035f * st - sink, 0f),
                new Vector3(st * 2f - A * 3f + Sh * 4f, 0f, sp * 2f * st));
            float lift = act == 1 ? A * 14f : 0f;
            // sHum is driven toward 0 and only moves after Hum kicks it; its output is added to
            // the pipes' z tilt.
            float hum = sHum.Step(0f, 6f, 0.3f, dt);
            // The pipe pitch target combines the stride, a lift of up to 14° in act 1, -9° while
            // silenced, and a 5° pull back on the strike in act 1.
            float px = sPipeX.Step(st * 3f + lift - (silenced ? 9f : 0f) - Sh * (act == 1 ? 5f : 0f), 2f, 0.5f, dt);
            float pz = sPipeZ.Step(-turn * 0.02f + sp * 1.6f * st + hum, 2f, 0.5f, dt);
            PartPose(pPipes, new Vector3(0f, silenced ? -0.06f : 0f, 0f), new Vector3(px, 0f, pz));
            // The three extension pivots are only driven on the night face.
            if (night)
            {
                float ext = (silenced ? -6f : 0f) + (act == 2 ? -A * 4f + Sh * 6f : 0f);
                float eL = sExtL.Step(px + ext, 1.4f, 0.45f, dt);
                float eC = sExtC.Step(px + ext, 1f, 0.45f, dt);
                float eR = sExtR.Step(px + ext, 1.2f, 0.45f, dt);
                Add(iExtL, Vector3.zero, new Vector3(eL, 0f, pz * 1.3f));
                Add(iExtC, Vector3.zero, new Vector3(eC, 0f, pz * 1.6f));
                Add(iExtR, Vector3.zero, new Vector3(eR, 0f, pz * 1.3f));
                // Silenced shortens the extensions to 0.85, and act 2 stretches them up to 1.1 at
                // full Preparation.
                float stretch = silenced ? 0.85f : 1f + (act == 2 ? A * 0.1f : 0f);
                Scale(iExtL, new Vector3(1f, stretch, 1f));
                Scale(iExtC, new Vector3(1f, stretch, 1f));
                Scale(iExtR, new Vector3(1f, stretch, 1f));
            }
            // An idle sway of ±0.08 at 0.3 cycles per second, a period of about 3.33 s.
            float sway = Mathf.Sin(t * 0.3f * 6.2832f + seed) * 0.08f;
            float bel = sBellows.Step(silenced ? 0.35f : 1f + sway - payoff * 0.35f + Sh * (act == 3 ? 0.3f : 0f), 3f, 0.6f, dt);
            // The bellows depth never drops below 0.2.
            Scale(iBellows, new Vector3(1f, silenced ? 0.9f : 1f, Mathf.Max(0.2f, bel)));
            rootEul.x += Sh * (act == 2 ? 2f : 0f);
            sq = Sh * 0.04f;
        }

        public void Hum()
        {
            // Kicks the hum spring by 60 in a random direction; Pipe turns the result into a brief
            // wobble of the pipes.
            sHum.Kick(UnityEngine.Random.value < 0.5f ? 60f : -60f);
        }

        void Rue(float dt, bool night, bool frozen, ref Vector3 rootPos, ref Vector3 rootEul, ref float sq)
        {
            float A = Preparation, Sh = StrikeWeight;
            if (!night)
            {
                // Every 1.7 units of travel counts as a new bed; crossing one kicks sBed down by
                // 0.6 to 1.1 and sBedRoll by up to ±20.
                int bed = Mathf.FloorToInt(travel / 1.7f);
                if (bed != seamN)
                {
                    seamN = bed;
                    sBed.Kick(-0.6f - UnityEngine.Random.value * 0.5f);
                    sBedRoll.Kick((UnityEngine.Random.value - 0.5f) * 40f);
                }
                float bx = sBed.Step(0f, 3f, 0.4f, dt), br = sBedRoll.Step(0f, 2.5f, 0.45f, dt);
                // Lean by act: act 1 and act 4 have their own shapes, and every other act,
                // including 0, takes the mild default.
                float lean = act == 1 ? -A * 6f + Sh * 9f : act == 4 ? A * 12f - Sh * 4f : -A * 3f + Sh * 5f;
                Add(iCart, new Vector3(0f, bx * 0.08f, 0f), new Vector3(lean + bx * 3f, 0f, br));
                Add(iFlowers, new Vector3(0f, act == 4 ? Sh * 0.25f : 0f, 0f), new Vector3(br * 0.5f, Mathf.Sin(t * 0.7f + seed) * 3f, 0f));
                // Wheel angle from forward speed on a radius of 1.1; for example lvel.z 2.2 at
                // 1/60 s gives 0.033 rad, about 1.91°.
                float spin = lvel.z * dt / 1.1f * Mathf.Rad2Deg;
                // Toppling adds up to 360° per second, and the right wheel is slowed by up to 40%
                // so the two wheels drift apart.
                if (toppleK > 0.01f) spin += 360f * dt * toppleK;
                rollL = Mathf.Repeat(rollL + spin, 360f);
                rollR = Mathf.Repeat(rollR + spin * (1f - toppleK * 0.4f), 360f);
                Add(iWheelL, Vector3.zero, new Vector3(rollL, 0f, 0f));
                Add(iWheelR, Vector3.zero, new Vector3(rollR, 0f, 0f));
                // Masks counter the roll on the wheel's own axis so they stay upright.
                AddPre(iMaskL, Quaternion.AngleAxis(-rollL, Vector3.right));
                AddPre(iMaskR, Quaternion.AngleAxis(-rollR, Vector3.right));
                // The root turns 72° about z, and the offset lands the rotated point pv on
                // lerp(pv, rel, ease), so the cart tips over that point while it sinks from 0.9 to
                // 0.75.
                if (toppleK > 0.001f)
                {
                    float ease = SmoothStep01(toppleK);
                    rootEul.z += 72f * ease;
                    Vector3 pv = new Vector3(0f, 0.9f, 0f), rel = new Vector3(0f, 0.75f, 0f);
                    rootPos += Vector3.Lerp(pv, rel, ease) - Quaternion.Euler(rootEul) * pv;
                }
                // bx goes negative after a bed kick, which makes sq positive and squashes the cart
                // on each bump.
                sq = -bx * 0.02f;
                return;
            }
            // The night face rolls a single wheel, with a radius of 1.2.
            float roll = lvel.z * dt / 1.2f * Mathf.Rad2Deg;
            float spinK = sSpin.Step(spinning && !frozen ? 1f : 0f, 1.5f, 0.8f, dt);
            // The spin spring adds up to 1080° per second, three turns, while spinning and not
            // frozen.
            roll += 1080f * dt * Mathf.Clamp01(spinK);
            if (act == 2) roll -= 90f * dt * A;
            if (toppleK > 0.01f) roll += 200f * dt * toppleK;
            rollL = Mathf.Repeat(rollL + roll, 360f);
            Add(iWheelL, Vector3.zero, new Vector3(rollL, 0f, 0f));
            AddPre(iMaskL, Quaternion.AngleAxis(-rollL, Vector3.right));
            // In act 3 the mask swells; for example Preparation 1 with no strike scales it by
            // 1.18.
            if (act == 3) Scale(iMaskL, Vector3.one * (1f + A * 0.18f - Sh * 0.06f));
            // Turn lean reaches full strength at speed 4 and is clamped to ±18°.
            float tilt = sLean.Step(Mathf.Clamp(-turn * 0.09f * Mathf.Clamp01(speedNow / 4f), -18f, 18f), 3f, 0.5f, dt);
            // latW is the deceleration per second. For example a speed drop from 3 to 2.8 in 0.02
            // s gives 10 and a wobble of 10/14 × 7 = 5°, which then decays by e^(-1.6 dt).
            float latW = Mathf.Max(0f, prevSpeed - speedNow) / Mathf.Max(dt, 0.001f);
            wobAmp = Mathf.Max(wobAmp * Mathf.Exp(-dt * 1.6f), Mathf.Clamp01(latW / 14f) * 7f);
            if (spinK > 0.05f) wobAmp = Mathf.Max(wobAmp, 2f * Mathf.Clamp01(spinK));
            float wob = Mathf.Sin(t * 11f + seed) * wobAmp;
            rootEul.z += tilt + wob;
            rootEul.y += Mathf.Cos(t * 11f + seed) * wobAmp * 0.4f;
            rootEul.x += act == 2 ? -A * 9f + Sh * 6f : act == 3 ? -A * 5f : 0f;
            // While hushed, the rim is thinned across its width every tick.
            if (pRim >= 0 && hushNow) PartScale(pRim, new Vector3(0.35f, 0.94f, 0.94f));
            if (toppleK > 0.001f)
            {
                float ease = SmoothStep01(toppleK);
                spinY = Mathf.Repeat(spinY + 300f * dt * toppleK, 360f);
                // The night topple fades out the x and z lean, spins about y at up to 300° per
                // second, and lays the wheel over by 88° about the same kind of fixed point as on
                // the day face.
                rootEul = new Vector3(rootEul.x * (1f - ease), rootEul.y + spinY * ease, rootEul.z * (1f - ease) + 88f * ease);
                Vector3 pv = new Vector3(0f, 1.2f, 0.25f), rel = new Vector3(0f, 0.14f, 0.25f);
                rootPos += Vector3.Lerp(pv, rel, ease) - Quaternion.Euler(rootEul) * pv;
            }
            else spinY = 0f;
            sq = Sh * 0.02f;
        }

        void Masq(float dt, bool night, ref float sq)
        {
            // Stride strength is full from speed 6 upward.
            float st = Mathf.Clamp01(speedNow / 6f), A = Preparation, Sh = StrikeWeight;
            // On the night face idle motion uses time held in 0.12 s steps, which gives a stepped,
            // frame-held look.
            float ph = night ? Mathf.Floor(t / 0.12f) * 0.12f : t;
            // calm means standing idle with no action, preparation or strike.
            bool calm = speedNow < 0.5f && act == 0 && A < 0.01f && Sh < 0.01f;
            danceT += dt;
            float dph = Mathf.Repeat(danceT + seed, 5f);
            // Every 5 s cycle, offset by seed, spins the torso during its first 0.8 s. The angle
            // is absolute and ends at 360° (720° at night), which equals 0, so no jump follows.
            float spin = calm && dph < 0.8f ? SmoothStep01(dph / 0.8f) * (night ? 720f : 360f) : 0f;
            // A flourish overrides the spin with a single 0.7 s turn that reaches 360° on its last
            // tick.
            if (flourishT > 0f) { flourishT -= dt; spin = SmoothStep01(1f - flourishT / 0.7f) * 360f; }
            float breath = calm ? Mathf.Sin(ph * 1.3f + seed) * 12f : 0f;
            Add(iTorso, new Vector3(0f, Mathf.Abs(Mathf.Sin(phase)) * 0.04f * st + (calm ? Mathf.Sin(ph * 2.6f) * 0.02f : 0f), 0f),
                new Vector3(st * 6f - A * 8f + Sh * 10f + (act == 5 ? A * 6f : 0f), spin + breath,
                    Mathf.Sin(phase) * 3f * st));
            // Above speed 8 the torso stretches in depth, up to 1.25 at speed 16.
            if (speedNow > 8f) Scale(iTorso, new Vector3(1f, 1f, 1f + Mathf.Clamp01((speedNow - 8f) / 8f) * 0.25f));
            float sway = calm ? Mathf.Sin(ph * 1.6f + seed) * 30f + 20f : 0f;
            float armL = 0f, armR = 0f, spreadL = 0f, spreadR = 0f;
            switch (act)
            {
                case 1: spreadL = -A * 55f + Sh * 70f; spreadR = A * 55f - Sh * 70f; break;
                case 2: armR = -A * 70f + Sh * 50f; break;
                case 4: armL = armR = -A * 60f + Sh * 80f; break;
                case 5: spreadL = -A * 70f; spreadR = A * 70f; break;
            }
            float swing = st * 28f;
            float dAL = sSleeveLx.Step(swing + armL - (calm ? sway * 0.4f : 0f), 2.5f, 0.3f, dt), dZL = sSleeveLz.Step(-sway + spreadL - turn * 0.02f, 2.5f, 0.3f, dt);
            float dAR = sSleeveRx.Step(swing + armR - (calm ? sway * 0.4f : 0f), 2.5f, 0.3f, dt), dZR = sSleeveRz.Step(sway + spreadR - turn * 0.02f, 2.5f, 0.3f, dt);
            if (night)
            {
                // On the night face the arm swing snaps to 6° steps.
                dAL = Mathf.Round(dAL / 6f) * 6f;
                dAR = Mathf.Round(dAR / 6f) * 6f;
            }
            Add(iSleeveL, Vector3.zero, new Vector3(dAL, 0f, dZL));
            Add(iSleeveR, Vector3.zero, new Vector3(dAR, 0f, dZR));
            Add(iFan, Vector3.zero, new Vector3(calm ? Mathf.Sin(ph * 3.1f) * 18f : 0f, 0f, act == 2 ? Sh * 30f : 0f));
            float skirtYaw = sSkirt.Step(st * 8f + Mathf.Sin(phase) * 4f * st - turn * 0.015f, 2f, 0.4f, dt);
            Add(iSkirt, Vector3.zero, new Vector3(skirtYaw, 0f, Mathf.Sin(ph * 1.3f) * 2f));
            // The flip spring targets 1 only while taunting on the night face, turning the mask
            // 180°.
            float flip = sFlip.Step(taunt && night ? 1f : 0f, 3.5f, 0.75f, dt);
            // In act 3 the mask spins three full turns at full Preparation.
            float spinN = act == 3 ? A * 1080f : 0f;
            Add(iMask, Vector3.zero, new Vector3(0f, 180f * flip, spinN));
            Add(iHead, Vector3.zero, new Vector3(-A * 6f + Sh * 8f, calm ? Mathf.Sin(ph * 0.9f + seed) * 10f : 0f, 0f));
            sq = Sh * 0.03f;
        }

        public void Flourish()
        {
            flourishT = 0.7f;
        }

        void Howdah(float dt, bool night, ref float sq)
        {
            // Stride strength is full from speed 2.6 upward.
            float st = Mathf.Clamp01(speedNow / 2.6f), A = Preparation, Sh = StrikeWeight;
            float p = phase;
            // Four sines a quarter cycle apart; the front legs use s1 and s3 and the hind legs s0
            // and s2, so each pair moves in opposition.
            float s0 = Mathf.Sin(p), s1 = Mathf.Sin(p - Mathf.PI / 2f), s2 = Mathf.Sin(p - Mathf.PI), s3 = Mathf.Sin(p - 3f * Mathf.PI / 2f);
            // fm is Preparation in act 4, which rears the front legs and body; fk is Preparation
            // in act 5.
            float fm = act == 4 ? A : 0f, fk = act == 5 ? A : 0f;
            // Legs only lift on the positive half of their sine.
            Add(iLeg[0], new Vector3(0f, Mathf.Max(0f, s1) * 0.08f * st + fm * 0.25f, 0f),
                new Vector3(s1 * 15f * st - fm * 34f - fk * 12f, 0f, 0f));
            Add(iLeg[1], new Vector3(0f, Mathf.Max(0f, s3) * 0.08f * st + fm * 0.25f, 0f),
                new Vector3(s3 * 15f * st - fm * 34f - fk * 12f, 0f, 0f));
            Add(iLeg[2], new Vector3(0f, Mathf.Max(0f, s0) * 0.06f * st, 0f),
                new Vector3(s0 * 13f * st + fm * 18f + fk * 10f, 0f, 0f));
            Add(iLeg[3], new Vector3(0f, Mathf.Max(0f, s2) * 0.06f * st, 0f),
                new Vector3(s2 * 13f * st + fm * 18f + fk * 10f, 0f, 0f));
            float bob = Mathf.Abs(Mathf.Sin(p * 2f)) * 0.04f * st;
            // Body roll follows the difference of the hind-leg sines, plus a small turn lean.
            float roll = sBob.Step((s0 - s2) * 2.2f * st - turn * 0.01f, 1.2f, 0.6f, dt);
            Add(iBody, new Vector3(0f, bob + fm * 0.35f - Sh * (act == 4 ? 0.08f : 0f), -fm * 0.2f),
                new Vector3(-fm * 16f + Sh * (act == 4 ? 5f : 0f) + fk * 6f + st * 1.5f, 0f, roll));
            float hH = act == 1 ? -A * 30f + Sh * 55f : 0f;
            Add(iHead, Vector3.zero, new Vector3(fk * 18f - (act == 2 ? A * 12f : 0f) + Mathf.Sin(p) * 1.5f * st, hH, 0f));
            float trStart = act == 2 ? A * 55f + Sh * 15f : act == 4 ? A * 30f : 0f, tv = 0f;
            for (int q = 0; q < 5; ++q)
            {
                // Segment 0 takes the full -trStart, and later segments take 35% of it plus 35% of
                // the previous segment's output, so motion trails down the trunk; the yaw grows
                // with q.
                float hr = (q == 0 ? -trStart : -trStart * 0.35f)
                    + Mathf.Sin(t * 0.8f + q * 0.55f + seed) * 4f + Mathf.Sin(p * 2f) * 3f * st + (q == 0 ? 0f : tv * 0.35f);
                float dg = sTrunk[q].Step(hr, 1.5f, 0.4f, dt);
                Add(iTrunk[q], Vector3.zero, new Vector3(dg, -turn * 0.006f * q, 0f));
                tv = dg;
            }
            earAt -= dt;
            // Every 3 to 5 s both ears are kicked in opposite directions.
            if (earAt <= 0f) { earAt = 3f + UnityEngine.Random.value * 2f; sEarL.Kick(-160f); sEarR.Kick(160f); }
            float earL = sEarL.Step(0f, 2.2f, 0.35f, dt), earR = sEarR.Step(0f, 2.2f, 0.35f, dt);
            Add(iEarL, Vector3.zero, new Vector3(0f, earL * 0.6f, earL));
            Add(iEarR, Vector3.zero, new Vector3(0f, earR * 0.6f, earR));
            // The day face only sways the howdah and returns before the tower and fire drives.
            if (!night)
            {
                float sway = sHowdah.Step(roll * 1.5f - turn * 0.02f, 1f, 0.6f, dt);
                Add(iHowdah, Vector3.zero, new Vector3(fm * -6f, 0f, sway));
                sq = Sh * 0.03f;
                return;
            }
            // Each tower spring follows 1.3 times the one below, and the pivots receive
            // differences, so the z offsets of the three tower pivots sum to tw2.
            float tw0 = sTower0.Step(roll * 1.2f - turn * 0.015f, 1.1f, 0.6f, dt);
            float tw1 = sTower1.Step(tw0 * 1.3f, 0.9f, 0.6f, dt);
            float tw2 = sTower2.Step(tw1 * 1.3f, 0.8f, 0.6f, dt);
            Add(iTower[0], Vector3.zero, new Vector3(act == 3 ? -A * 4f : 0f, 0f, tw0));
            Add(iTower[1], Vector3.zero, new Vector3(0f, 0f, tw1 - tw0));
            Add(iTower[2], Vector3.zero, new Vector3(act == 3 ? A * 6f - Sh * 8f : 0f, 0f, tw2 - tw1));
            // The gutter target is 0.42 while reloading and 1 otherwise.
            float gut = sGutter.Step(reload ? 0.42f : 1f, 3f, 0.7f, dt);
            // The fires are only scaled while the gutter is below 0.99 or swelling in act 3;
            // otherwise they keep the PoseFace scale.
            if (gut < 0.99f || act == 3)
            {
                // While reloading, the fires flicker by ±8% at 23 radians per second.
                float flick = reload ? 0.92f + 0.08f * Mathf.Sin(t * 23f + seed) : 1f;
                float swell = act == 3 ? 1f + A * 0.25f : 1f;
                for (int q = 0; q < 3; ++q)
                    PartScale(pFire[q], new Vector3(1f, Mathf.Max(0.05f, gut * flick * swell), 1f));
            }
            sq = Sh * 0.03f;
        }

        void Death(bool night, bool cut)
        {
            // k eases from 0 to 1 over the first 0.6 s of death.
            float k = SmoothStep01(deathT / 0.6f);
            root.localScale = Vector3.one * scaleBase;
            // A death in the middle of a turn skips the kind-specific fall and only sinks the rig
            // by 0.1 and tips it 6°.
            if (cut)
            {
                root.localPosition = new Vector3(0f, -0.1f * k, 0f);
                root.localRotation = Quaternion.Euler(6f * k, 0f, 0f);
                return;
            }
            switch (kind)
            {
                case EnemyKind.Pipechoir:
                    if (!night)
                    {
                        PartPose(pPipes, new Vector3(0f, -0.55f * k, 0f), Vector3.zero);
                        root.localPosition = new Vector3(0f, -0.25f * k, 0f);
                        root.localRotation = Quaternion.Euler(4f * k, 0f, 0f);
                        return;
                    }
                    Add(iExtL, Vector3.zero, new Vector3(0f, 0f, 46f * k));
                    Add(iExtR, Vector3.zero, new Vector3(0f, 0f, -46f * k));
                    Add(iExtC, Vector3.zero, new Vector3(-38f * k, 0f, 0f));
                    PartPose(pPipes, Vector3.zero, new Vector3(-12f * k, 0f, 0f));
                    Scale(iBellows, new Vector3(1f, 1f, Mathf.Lerp(1f, 0.25f, k)));
                    root.localPosition = new Vector3(0f, -0.3f * k, 0f);
                    root.localRotation = Quaternion.identity;
                    return;
                case EnemyKind.Ruewheel:
                    if (!night)
                    {
                        // Rolling 3 units on a radius of 1.1 gives about 156° at k = 1.
                        float wheelSpin = k * 3f / 1.1f * Mathf.Rad2Deg;
                        Add(iWheelL, new Vector3(-3f * k, -0.1f * k * k, 0f), Vector3.zero);
                        Add(iWheelR, new Vector3(3f * k, -0.1f * k * k, 0f), Vector3.zero);
                        // The wheels are yawed ±90° in the parent frame before their own spin, so
                        // the spin then turns about the yawed axle.
                        AddPre(iWheelL, Quaternion.AngleAxis(-90f * k, Vector3.up));
                        AddPre(iWheelR, Quaternion.AngleAxis(90f * k, Vector3.up));
                        Add(iWheelL, Vector3.zero, new Vector3(wheelSpin, 0f, 0f));
                        Add(iWheelR, Vector3.zero, new Vector3(wheelSpin, 0f, 0f));
                        Add(iCart, new Vector3(0f, -0.55f * k, 0f), new Vector3(-8f * k, 0f, 0f));
                        root.localPosition = Vector3.zero;
                        root.localRotation = Quaternion.identity;
                        return;
                    }
                    {
                        // The shake fades out over 0.35 s, reaching 9° at 24 radians per second;
                        // the fall starts at 0.2 s and completes at 0.7 s.
                        float shake = (1f - Mathf.Clamp01(deathT / 0.35f)) * 9f * Mathf.Sin(deathT * 24f);
                        float fall = SmoothStep01((deathT - 0.2f) / 0.5f);
                        Vector3 pv = new Vector3(0f, 1.2f, 0.25f), rel = new Vector3(0f, 0.14f, 0.25f);
                        root.localRotation = Quaternion.Euler(0f, 0f, shake + 86f * fall);
                        // Uses the same fixed-point relation as the night topple, lying at 86°.
                        root.localPosition = Vector3.Lerp(pv, rel, fall) - root.localRotation * pv;
                    }
                    return;
                case EnemyKind.Masquer:
                    if (!night)
                    {
                        Add(iTorso, new Vector3(0f, -0.85f * k, 0f), new Vector3(58f * k, 0f, 0f));
                        Scale(iSleeveL, new Vector3(1f, Mathf.Lerp(1f, 0.55f, k), 1f));
                        Scale(iSleeveR, new Vector3(1f, Mathf.Lerp(1f, 0.55f, k), 1f));
                        Add(iSleeveL, Vector3.zero, new Vector3(-40f * k, 0f, -30f * k));
                        Add(iSleeveR, Vector3.zero, new Vector3(-40f * k, 0f, 30f * k));
                        root.localPosition = Vector3.zero;
                        root.localRotation = Quaternion.identity;
                        return;
                    }
                    // The mask drops 1.9 units and moves forward from 0.35 to 1.0 while spinning
                    // 220°.
                    Add(iMask, new Vector3(0f, -1.9f * k, 0.35f + 0.65f * k), new Vector3(0f, 0f, 220f * k));
                    Scale(iTorso, new Vector3(1f + 0.2f * k, Mathf.Lerp(1f, 0.32f, k), 1f + 0.2f * k));
                    Add(iTorso, new Vector3(0f, -1.15f * k, 0f), Vector3.zero);
                    root.localPosition = Vector3.zero;
                    root.localRotation = Quaternion.identity;
                    return;
                // Covers Pyrehowdah and any other kind not listed.
                default:
                    if (!night)
                    {
                        Add(iLeg[0], new Vector3(0f, 0.3f * k, 0f), new Vector3(70f * k, 0f, 0f));
                        Add(iLeg[1], new Vector3(0f, 0.3f * k, 0f), new Vector3(70f * k, 0f, 0f));
                        Add(iLeg[2], new Vector3(0f, 0.3f * k, 0f), new Vector3(-60f * k, 0f, 0f));
                        Add(iLeg[3], new Vector3(0f, 0.3f * k, 0f), new Vector3(-60f * k, 0f, 0f));
                        Add(iTrunk[0], Vector3.zero, new Vector3(20f * k, 0f, 0f));
                        root.localPosition = new Vector3(0f, -0.95f * k, 0f);
                        root.localRotation = Quaternion.Euler(0f, 0f, 14f * k);
                        return;
                    }
                    // The towers drop by 0.55, 1.1 and 1.65 times k and tilt -18°, 0° and 18°,
                    // with the middle tower leaning the opposite way in z.
                    for (int q = 0; q < 3; ++q)
                        Add(iTower[q], new Vector3(0f, -0.55f * k * (q + 1), 0f),
                            new Vector3(18f * k * (q - 1), 0f, 24f * k * (q == 1 ? -1f : 1f)));
                    for (int q = 0; q < 3; ++q)
                        PartScale(pFire[q], Vector3.one * Mathf.Max(0.001f, 1f - k));
                    Add(iLeg[0], new Vector3(0f, 0.3f * k, 0f), new Vector3(70f * k, 0f, 0f));
                    Add(iLeg[1], new Vector3(0f, 0.3f * k, 0f), new Vector3(70f * k, 0f, 0f));
                    root.localPosition = new Vector3(0f, -0.7f * k, 0f);
                    root.localRotation = Quaternion.Euler(10f * k, 0f, 0f);
                    return;
            }
        }

        /// <summary>
        /// Sets a static pose for a given su: rest keys at exactly 0 or 1, sampled keys in between,
        /// and no springs or time involved.
        /// </summary>
        public void QaPose(float su)
        {
            su = Mathf.Clamp01(su);
            PoseFace(su, su <= 0f || su >= 1f);
            root.localPosition = Vector3.zero;
            root.localRotation = Quaternion.identity;
            root.localScale = Vector3.one * scaleBase;
            // Each flag state is then applied as a held pose, using the values its drive targets,
            // with night decided by swapU.
            bool night = su >= swapU;
            if (kind == EnemyKind.Pipechoir && silenced)
            {
                Scale(iBellows, new Vector3(1f, 0.9f, 0.35f));
                PartPose(pPipes, new Vector3(0f, -0.06f, 0f), new Vector3(-9f, 0f, 0f));
            }
            if (kind == EnemyKind.Masquer && taunt && night)
                Add(iMask, Vector3.zero, new Vector3(0f, 180f, 0f));
            if (kind == EnemyKind.Pyrehowdah && reload && night)
                for (int q = 0; q < 3; ++q) PartScale(pFire[q], new Vector3(1f, 0.42f, 1f));
            if (kind == EnemyKind.Ruewheel && night && pRim >= 0 && hushNow)
                PartScale(pRim, new Vector3(0.35f, 0.94f, 0.94f));
            // Toppling is shown fully laid over, using the same fixed-point pairs as the Rue
            // drive.
            if (kind == EnemyKind.Ruewheel && topple)
            {
                Vector3 pv = night ? new Vector3(0f, 1.2f, 0.25f) : new Vector3(0f, 0.9f, 0f);
                Vector3 rel = night ? new Vector3(0f, 0.14f, 0.25f) : new Vector3(0f, 0.75f, 0f);
                root.localRotation = Quaternion.Euler(0f, 0f, night ? 88f : 72f);
                root.localPosition = rel - root.localRotation * pv;
            }
            top = Mathf.Lerp(spec.heightDay, spec.heightNight, su) * scaleBase;
        }

        public void SnapDrives()
        {
            // Jumps toppleK and each flag-driven spring to the value its drive targets for the
            // current flag and zeroes its velocity; sFlip is set from taunt alone, whatever the
            // face.
            toppleK = topple ? 1f : 0f;
            sFlip.x = taunt ? 1f : 0f;
            sFlip.v = 0f;
            sGutter.x = reload ? 0.42f : 1f;
            sGutter.v = 0f;
            sBellows.x = silenced ? 0.35f : 1f;
            sBellows.v = 0f;
        }

        public void ResetDrives()
        {
            // Clears the action, any running flourish and the wobble amplitude; springs and
            // toppleK keep their state.
            act = 0;
            flourishT = 0f;
            wobAmp = 0f;
        }
    }
}
