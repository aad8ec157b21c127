/*
 * Builds and drives a procedural pose rig for one of several rare creatures, each of which has a
 * day face and a night face. Build creates the pivots and parts from an ElySpec.Rig, caches their
 * pose at both ends of the turn, and maps known names to index fields. Each throttled Animate tick
 * first resets every pivot to its day, night or sampled pose. It then either plays the day/night
 * turn show, the death pose, or a per-creature idle routine that layers offsets onto that base
 * pose. The public float, bool and int fields are pose inputs that the routines read each tick;
 * lash is consumed and set back to zero.
 */
using UnityEngine;

namespace Jalsafen
{
    public sealed class ElyRareRig : FluidRig
    {
        /// <summary>
        /// Set after the first Animate pass, so that later zero-dt calls can skip re-posing unless
        /// a QA pose is requested.
        /// </summary>
        bool elyPosed0;

        /// <summary>
        /// Pose weights read by the per-creature routines. air lifts the root along arcHeight·air²,
        /// and lash is spent as a one-off spring kick and then zeroed.
        /// </summary>
        public float air, crouch, lie, bow, roar, contract, rear, kneel, lash;

        public bool inverted;

        /// <summary>
        /// Bitmask over the six doors: a set bit keeps that door shut at night.
        /// </summary>
        public int shut;
        /// <summary>
        /// Bitmask of the doors that follow the sprung swing value, which can open them up to -100
        /// degrees.
        /// </summary>
        public int swingMask;
        public float swing;
        public int plates;
        public bool coreOpen;

        /// <summary>
        /// Shrinks the whole root as it goes from 0 to 1. Above 0.5 it also zeroes VisualTop.
        /// </summary>
        public float veilGone;

        public bool shamed;

        Enemy owner;
        RareId id;
        ElySpec.Rig spec;
        ElyBody body;

        /// <summary>
        /// dP/dE/dS and nP/nE/nS hold each pivot's local position, Euler angles and scale at turn
        /// value 0 (day) and 1 (night), indexed like piv.
        /// </summary>
        Transform[] piv;
        Vector3[] dP, nP, dE, nE, dS, nS;
        /// <summary>
        /// Pivot indices resolved by name in NamePivot. -1 means the spec has no such pivot, and
        /// Add, Scale and the routines then skip it.
        /// </summary>
        int iBody = -1, iHead = -1, iMane = -1, iKoi = -1, iCoil = -1, iCore = -1, iHalo = -1,
            iMand = -1, iDisc = -1, iNdisc = -1, iVeil = -1;
        readonly int[] iLeg = { -1, -1, -1, -1 };
        readonly int[] iDoor = { -1, -1, -1, -1, -1, -1 };

        /// <summary>
        /// partBase is the authored scale of each part. partDay and partNight are its scale factor
        /// at each end of the turn, and partOn mirrors the part's active state so SetPart only
        /// toggles it on change.
        /// </summary>
        Transform[] part;
        Vector3[] partBase;
        float[] partDay, partNight;
        bool[] partOn;
        int pMane = -1, pDisc = -1, pNdisc = -1, pRim = -1, pCore = -1, pCocoon = -1,
            pRibbon = -1, pFire = -1;
        readonly int[] pWire = { -1, -1, -1, -1 };
        /// <summary>
        /// Current absolute swing angle of each door in degrees, eased toward its goal in Doors.
        /// doorInit re-seeds it to the face's resting angle after a show.
        /// </summary>
        readonly float[] doorAbs = new float[6];
        bool doorInit;

        Transform[] plateT;
        Transform spot;
        Transform hushAnchor;
        Vector3 hushPos;
        static Mesh hushMesh, spotMesh;
        static Material spotMat;

        // ---- Per-rare state ----
        Spring sMane = new Spring(), sManeR = new Spring();
        Spring sVeil = new Spring(), sVeilR = new Spring();
        Spring sLean = new Spring(), sHead = new Spring(), sBob = new Spring();
        Spring sDoorSwing = new Spring();
        float phase, travel;
        float haloAngle, coilAngle, discAngle;
        /// <summary>
        /// lastSu holds the turn value of the latest show tick, and -1 means no turn is in
        /// progress. regrowAt starts at -99 so the three-second mane regrowth ramp counts as
        /// already finished.
        /// </summary>
        float lastSu = -1f, regrowAt = -99f;
        float poseAcc;
        float top;
        /// <summary>
        /// Peak height in units reached at air = 1. For example, air 0.5 gives 14 × 0.25 = 3.5.
        /// </summary>
        public float arcHeight = 14f;
        public float discScale = 1f;
        /// <summary>
        /// A non-negative value switches Animate to QaPose at that turn value, bypassing all other
        /// animation.
        /// </summary>
        public float qaSu = -1f;
        float clock, seed, senseT;
        long poseBeat;
        bool tracks, partTracks, wasShow, wasToNight, lit;
        int beats, platesShown = -1;

        /// <summary>
        /// Gait offsets of the four legs as fractions of one cycle, so the two legs of each pair
        /// step half a cycle apart.
        /// </summary>
        static readonly float[] legPh = { 0.25f, 0.75f, 0f, 0.5f };

        /// <summary>
        /// Night resting swing of each door in degrees. Doors treats the posed night pivot as
        /// already at this angle.
        /// </summary>
        const float DoorOpen = -105f;

        /// <summary>
        /// Height of the creature's visible top, blended from the spec's day and night heights, and
        /// zero while it is airborne or veiled.
        /// </summary>
        public float VisualTop { get { return top; } }

        /// <summary>
        /// Builds the whole rig under parent. It creates pivots in spec order, attaching each to an
        /// earlier pivot whose name matches its parent (else the root), so a parent must precede
        /// its children. It caches the day and night pose ends, creates the parts on their host
        /// pivots, adds the per-creature extras, and snaps to the owner's current face.
        /// </summary>
        public static ElyRareRig Build(Transform parent, Enemy owner, ElySpec.Rig spec)
        {
            var go = new GameObject("ElyRareRig");
            go.transform.SetParent(parent, false);
            var c = go.AddComponent<ElyRareRig>();
            c.owner = owner;
            c.id = spec.rare;
            c.spec = spec;
            c.s = 1f;
            // Random phase in [0, 2π), used to desynchronize idle motion and sensing between
            // instances.
            c.seed = Random.value * 6.2832f;

            c.root = CreatureRig.Pivot(go.transform, Vector3.zero, "root");

            int n = spec.pivots != null ? spec.pivots.Length : 0;
            c.piv = new Transform[n];
            c.dP = new Vector3[n]; c.nP = new Vector3[n];
            c.dE = new Vector3[n]; c.nE = new Vector3[n];
            c.dS = new Vector3[n]; c.nS = new Vector3[n];
            // Sampled tracks are used only when the array holds at least 21 × 9 values per pivot.
            // For example, 3 pivots need 567. Otherwise every pivot keeps its joint position with
            // no rotation and unit scale at both ends.
            c.tracks = n > 0 && spec.pivotTrack != null && spec.pivotTrack.Length >= n * 21 * 9;
            for (int i = 0; i < n; i++)
            {
                var p = spec.pivots[i];
                Transform up = c.root;
                if (!string.IsNullOrEmpty(p.parent))
                {
                    // Only pivots earlier in the array are searched, so an unmatched or
                    // later-listed parent falls back to the root.
                    for (int k = 0; k < i; k++) if (spec.pivots[k].name == p.parent) { up = c.piv[k]; break; }
                }
                c.piv[i] = CreatureRig.Pivot(up, p.joint, p.name);
                if (c.tracks)
                {
                    ElySpec.SamplePivot(ref spec, i, 0f, out c.dP[i], out c.dE[i], out c.dS[i]);
                    ElySpec.SamplePivot(ref spec, i, 1f, out c.nP[i], out c.nE[i], out c.nS[i]);
                }
                else
                {
                    c.dP[i] = c.nP[i] = p.joint;
                    c.dE[i] = c.nE[i] = Vector3.zero;
                    c.dS[i] = c.nS[i] = Vector3.one;
                }
                c.NamePivot(i, p.name);
            }

            int m = spec.parts != null ? spec.parts.Length : 0;
            c.part = new Transform[m];
            c.partBase = new Vector3[m];
            c.partDay = new float[m];
            c.partNight = new float[m];
            c.partOn = new bool[m];
            // Part tracks need 21 values per part. Without them, group 2 parts are hidden by day,
            // group 1 parts are hidden by night, and all others are at full scale.
            c.partTracks = m > 0 && spec.partTrack != null && spec.partTrack.Length >= m * 21;
            for (int i = 0; i < m; i++)
            {
                var pn = spec.parts[i];
                Transform host = null;
                for (int k = 0; k < n; k++)
                    if (spec.pivots[k].name == pn.pivot) { host = c.piv[k]; break; }
                // A part whose pivot name matches no pivot hangs from the root.
                if (!host) host = c.root;
                Transform t = ElyKit.PartAuthored(host, pn, spec.surface);
                c.part[i] = t;
                c.partBase[i] = t ? t.localScale : Vector3.one;
                c.partDay[i] = c.partTracks ? ElySpec.SamplePart(ref spec, i, 0f) : (pn.group == 2 ? 0f : 1f);
                c.partNight[i] = c.partTracks ? ElySpec.SamplePart(ref spec, i, 1f) : (pn.group == 1 ? 0f : 1f);
                c.partOn[i] = t && t.gameObject.activeSelf;
                c.NamePart(i, pn.key);
            }

            // With an owner the body comes from ElyKit.BodyOf. Otherwise it is searched up the
            // hierarchy, and when found it is marked as tracked.
            c.body = owner ? ElyKit.BodyOf(owner) : go.GetComponentInParent<ElyBody>();
            if (c.body) c.body.tracked = true;
            c.top = spec.heightDay;
            c.Extras();
            // Starts on the night pose only when the owner is in its night state and not unturned.
            // rest = true uses the cached ends rather than sampling.
            c.PoseFace(owner && owner.elyNight && !owner.elyUnturned ? 1f : 0f, true);
            return c;
        }

        /// <summary>
        /// Maps a pivot name to its index field. "legN" with N 0–3 and "doorN" with N 0–5 fill the
        /// array slots. For example, "door5" sets iDoor[5], while "legx" yields a digit out of
        /// range and is ignored.
        /// </summary>
        void NamePivot(int i, string n)
        {
            switch (n)
            {
                case "body": iBody = i; break;
                case "head": iHead = i; break;
                case "mane": iMane = i; break;
                case "koi": iKoi = i; break;
                case "coil": iCoil = i; break;
                case "core": iCore = i; break;
                case "halo": iHalo = i; break;
                case "mandorla": iMand = i; break;
                case "disc": iDisc = i; break;
                case "ndisc": iNdisc = i; break;
                case "veil": iVeil = i; break;
            }
            if (n.Length == 4 && n.StartsWith("leg", System.StringComparison.Ordinal))
            {
                int k = n[3] - '0';
                if (k >= 0 && k < 4) iLeg[k] = i;
            }
            if (n.Length == 5 && n.StartsWith("door", System.StringComparison.Ordinal))
            {
                int k = n[4] - '0';
                if (k >= 0 && k < 6) iDoor[k] = i;
            }
        }

        void NamePart(int i, string key)
        {
            // Part keys must start with the spec's stem plus an underscore. The remainder selects
            // the field, and "n_wireN" with N 0–3 fills pWire[N].
            string pre = spec.stem + "_";
            if (string.IsNullOrEmpty(key) || !key.StartsWith(pre, System.StringComparison.Ordinal)) return;
            string rest = key.Substring(pre.Length);
            switch (rest)
            {
                case "mane": pMane = i; break;
                case "disc": pDisc = i; break;
                case "ndisc": pNdisc = i; break;
                case "n_rim": pRim = i; break;
                case "n_core": pCore = i; break;
                case "cocoon": pCocoon = i; break;
                case "n_ribbon": pRibbon = i; break;
                case "n_fire": pFire = i; break;
            }
            if (rest.Length == 7 && rest.StartsWith("n_wire", System.StringComparison.Ordinal))
            {
                int k = rest[6] - '0';
                if (k >= 0 && k < 4) pWire[k] = i;
            }
        }

        /// <summary>
        /// Adds the pieces that are not in the spec parts. A part keyed stem + "_n_eyes" sets the
        /// hush ring's anchor pivot and position, which is its box centre pushed 0.02 forward in z.
        /// StillwaterSaint also gets a ring of twelve hidden plates, and VesperBride gets a hidden
        /// floor spotlight disc.
        /// </summary>
        void Extras()
        {
            if (spec.parts != null)
            {
                for (int i = 0; i < spec.parts.Length; i++)
                {
                    if (spec.parts[i].key == spec.stem + "_n_eyes")
                    {
                        hushAnchor = root;
                        for (int k = 0; k < piv.Length; k++)
                            if (spec.pivots[k].name == spec.parts[i].pivot) { hushAnchor = piv[k]; break; }
                        hushPos = (spec.parts[i].min + spec.parts[i].max) * 0.5f + new Vector3(0, 0, 0.02f);
                        if (!hushMesh) hushMesh = BuildHushMesh();
                        break;
                    }
                }
            }
            switch (id)
            {
                case RareId.StillwaterSaint:
                    if (iBody >= 0)
                    {
                        plateT = new Transform[12];
                        // Plates sit every 30 degrees on an ellipse of radius 0.8 in x and 0.68 in
                        // z, at three stacked heights. For example, i = 4 gives 120 degrees and
                        // height -0.3 + 1 × 0.55 = 0.25.
                        for (int i = 0; i < 12; i++)
                        {
                            float a = i * 30f * Mathf.Deg2Rad;
                            float h = -0.3f + (i % 3) * 0.55f;
                            Transform tr = ElyKit.Part(piv[iBody], "ely_stillwatersaint_plate", 1f,
                                "obsidian",
                                new Vector3(0.26f, 0.34f, 0.06f), Vector3.zero);
                            if (!tr) continue;
                            tr.localPosition = new Vector3(Mathf.Sin(a) * 0.8f, h, Mathf.Cos(a) * 0.68f);
                            tr.localRotation = Quaternion.Euler(-12f, i * 30f, (i & 1) == 0 ? 8f : -8f);
                            tr.gameObject.SetActive(false);
                            plateT[i] = tr;
                        }
                        // Zero marks all plates as hidden, so Saint only touches them when the
                        // wanted count changes.
                        platesShown = 0;
                    }
                    break;
                case RareId.VesperBride:
                    // The mesh and material are static, so they are built once and shared by every
                    // instance.
                    if (!spotMesh) { var mb = new MeshBuilder(); mb.DiscUV(4f, 40, 0f); spotMesh = mb.Build("elyBrideSpot"); }
                    if (!spotMat) spotMat = Art.GlowMat("white", new Color(1f, 0.957f, 0.839f, 0.18f));
                    var so = Art.MeshObject("elyBrideSpot", spotMesh, spotMat, transform, new Vector3(0, 0.03f, 0), false);
                    so.SetActive(false);
                    spot = so.transform;
                    break;
            }
        }

        /// <summary>
        /// Builds a flat hexagonal ring between radius 0.205 and 0.24 from six segments. Each
        /// segment is emitted twice with reversed winding, so the ring shows from both sides.
        /// </summary>
        static Mesh BuildHushMesh()
        {
            var b = new MeshBuilder();
            for (int i = 0; i < 6; i++)
            {
                float a0 = i * Mathf.PI * 2f / 6f, a1 = (i + 1) * Mathf.PI * 2f / 6f;
                Vector3 p0 = new Vector3(Mathf.Cos(a0), Mathf.Sin(a0), 0);
                Vector3 p1 = new Vector3(Mathf.Cos(a1), Mathf.Sin(a1), 0);
                b.Quad(p0 * 0.205f, p0 * 0.24f, p1 * 0.24f, p1 * 0.205f); // one face
                b.Quad(p1 * 0.205f, p1 * 0.24f, p0 * 0.24f, p0 * 0.205f); // and its back
            }
            return b.Build("elyRareHush");
        }

        // ---- Pose ----

        void PoseFace(float su, bool rest)
        {
            bool night = su >= 0.5f;
            for (int i = 0; i < piv.Length; i++)
            {
                var p = piv[i];
                if (!p) continue;
                Vector3 jp, je, js;
                if (rest || !tracks)
                {
                    jp = night ? nP[i] : dP[i];
                    je = night ? nE[i] : dE[i];
                    js = night ? nS[i] : dS[i];
                }
                else ElySpec.SamplePivot(ref spec, i, su, out jp, out je, out js);
                p.localPosition = jp;
                p.localRotation = Quaternion.Euler(je);
                p.localScale = js;
            }
            for (int i = 0; i < part.Length; i++)
            {
                float k = rest || !partTracks ? (night ? partNight[i] : partDay[i]) : ElySpec.SamplePart(ref spec, i, su);
                SetPart(i, k);
            }
        }

        /// <summary>
        /// Shows part i at scale factor k relative to its authored scale. At or below 0.001 the
        /// part is hidden, and active state is only changed on a real transition. Indices outside
        /// the array, including -1, are ignored.
        /// </summary>
        void SetPart(int i, float k)
        {
            if (i < 0 || i >= part.Length) return;
            Transform t = part[i];
            if (!t) return;
            bool on = k > 0.001f;
            if (on != partOn[i]) { partOn[i] = on; t.gameObject.SetActive(on); }
            if (on) t.localScale = partBase[i] * k;
        }

        /// <summary>
        /// Resting scale factor of part i for the given face, or 0 for a missing index.
        /// </summary>
        float PartK(int i, bool night)
        {
            return i >= 0 && i < part.Length ? (night ? partNight[i] : partDay[i]) : 0f;
        }

        void ResetRoot()
        {
            root.localPosition = Vector3.zero;
            root.localRotation = Quaternion.identity;
            root.localScale = Vector3.one;
        }

        /// <summary>
        /// Per-frame driver. It throttles to a draw rate (15 reduced, 30 when the player is over 18
        /// units away outside a show, else 60, each tunable through LiveConfig) and accumulates
        /// time until AnimClock.Due fires. After that it picks, in order: the QA pose, the turn
        /// show, the death pose, or the per-creature idle pose.
        /// </summary>
        protected override void Animate(float dt)
        {
            if (!root) return;
            // A zero dt posts one 60 Hz step so the first pose and QA poses still render while
            // time is stopped.
            if (dt <= 0f)
            {
                if (elyPosed0 && qaSu < 0f) return;
                dt = 1f / 60f;
            }
            elyPosed0 = true;

            float showU = owner && !deadPose ? ElyTurn.ShowU(owner) : -1f;
            bool showing = showU >= 0f;
            poseAcc += dt;
            var pl = Player.I;
            bool far = pl && (pl.Pos - transform.position).sqrMagnitude > 18f * 18f;
            float draw = LodeQuality.Reduced ? LiveConfig.F("anim.elyHot", 15f, 10f, 60f)
                       : far && !showing ? LiveConfig.F("anim.elyFar", 30f, 10f, 60f)
                       : LiveConfig.F("anim.ely", 60f, 10f, 60f);
            if (!AnimClock.Due(poseAcc, draw, ref poseBeat, 0.07f)) return;
            // The accumulated time is capped at 0.1 s, so a long stall does not make springs and
            // angles jump.
            dt = Mathf.Min(poseAcc, 0.1f);
            poseAcc = 0f;
            clock += dt;

            if (qaSu >= 0f) { QaPose(qaSu); return; }

            Track(dt);
            travel += speedNow * dt;

            bool nightFace = owner && owner.elyNight && !owner.elyUnturned;
            if (showing)
            {
                bool toNight = ElyTurn.ShowToNight(owner);
                // One-shot beats are cleared when a show starts or reverses direction, so each
                // effect can fire once per run.
                if (!wasShow || toNight != wasToNight) { wasShow = true; wasToNight = toNight; beats = 0; }
                // Converts show progress into turn value. Toward night it runs 0→1, toward day
                // 1→0. For example, showU 0.25 toward day gives u = 0.75.
                float u = toNight ? showU : 1f - showU;
                lastSu = u;
                PoseFace(u, false);
                ResetRoot();
                top = Mathf.Lerp(spec.heightDay, spec.heightNight, u);
                // ShowBeats runs after ResetRoot, so any root motion it sets survives this tick.
                ShowBeats(showU, toNight, dt);
                return;
            }
            if (wasShow)
            {
                wasShow = false;
                if (spot && spot.gameObject.activeSelf) spot.gameObject.SetActive(false);
                // After a show that ended on day, the mane regrowth ramp in Thistle restarts from
                // now.
                if (!wasToNight) regrowAt = clock;
                doorInit = false;
            }

            if (deadPose)
            {
                // A death during an unfinished turn keeps the mid-turn pose. Its face counts as
                // night once lastSu reaches spec.flash (when above 0.3) or else 0.6. For example,
                // lastSu 0.7 with flash 0.2 gives night.
                bool mid = lastSu > 0f && lastSu < 1f;
                if (mid) PoseFace(lastSu, false); else PoseFace(nightFace ? 1f : 0f, true);
                Death(mid ? lastSu >= (spec.flash > 0.3f ? spec.flash : 0.6f) : nightFace);
                return;
            }
            lastSu = -1f;

            PoseFace(nightFace ? 1f : 0f, true);
            top = nightFace ? spec.heightNight : spec.heightDay;
            bool dawn = owner && owner.elyDawnstruck;
            float cad = dawn ? 0.15f : 1f;
            // Gait phase speed scales with the creature's cadence, is slowed to 15 % when
            // dawnstruck, and is multiplied by Clamp01(speed/2 + 0.15). This gives 0.15 while
            // standing still and full speed from 1.7 upward.
            phase += dt * cad * Cadence(nightFace) * Mathf.Clamp01(speedNow / 2f + 0.15f);

            Vector3 rootPos = Vector3.zero, rootEul = Vector3.zero;
            float sq = 0f;
            switch (id)
            {
                case RareId.Thistlemane: Thistle(dt * cad, nightFace, dawn, ref rootPos, ref rootEul, ref sq); break;
                case RareId.Riverbright: River(dt * cad, nightFace, ref rootEul, ref sq); break;
                case RareId.Myriad: Myriad(dt * cad, nightFace, dawn); break;
                case RareId.StillwaterSaint: Saint(nightFace); break;
                case RareId.Penumbra: Penumbra(dt * cad, nightFace, dawn); break;
                case RareId.ManyDoored: Doors(dt * cad, nightFace, dawn, ref rootPos, ref rootEul); break;
                case RareId.VesperBride: Bride(dt * cad, nightFace, ref rootPos, ref rootEul, ref sq); break;
            }
            // Dawnstruck adds a fast roll jitter of ±0.8 degrees.
            if (dawn) rootEul.z += Mathf.Sin(clock * 37f) * 0.8f;

            float lift = air > 0f ? arcHeight * air * air : 0f;
            root.localPosition = rootPos + Vector3.up * lift;
            root.localRotation = Quaternion.Euler(rootEul);
            // sq squashes the root. For example, sq 0.04 widens x and z to 1.02 and flattens y to
            // 0.96.
            float breath = 1f + sq * 0.5f;
            float breath2 = 1f - sq;
            // Kept at or above 0.001 so the scale never reaches zero.
            float emerge = Mathf.Max(0.001f, 1f - Mathf.Clamp01(veilGone));
            root.localScale = new Vector3(breath, breath2, breath) * emerge;
            if (air > 0.5f || veilGone > 0.5f) top = 0f;

            SenseWorld(dt, nightFace);
            // The hush ring is requested only at night, when SenseWorld found the creature lit,
            // while it is grounded and not veiled.
            if (lit && nightFace && hushAnchor && hushMesh && veilGone < 0.5f && air < 0.5f)
                ElyDoorHush.Want(this, hushAnchor, hushMesh, hushPos);
        }

        float Cadence(bool night)
        {
            switch (id)
            {
                case RareId.Thistlemane: return night ? 5.2f : 4.6f;
                case RareId.ManyDoored: return 3.6f;
                case RareId.VesperBride: return 4.2f;
                default: return 5f;
            }
        }

        /// <summary>
        /// Refreshes lit about every 0.25–0.30 s, offset by seed so instances do not sample on the
        /// same tick. lit stays false unless the night face is on, ElyRule.On holds, a hush anchor
        /// exists and the player is within 30 units.
        /// </summary>
        void SenseWorld(float dt, bool nightFace)
        {
            senseT -= dt;
            if (senseT > 0f) return;
            senseT = 0.25f + seed * 0.008f;
            lit = false;
            if (!nightFace || !ElyRule.On || !hushAnchor) return;
            var pl = Player.I;
            Vector3 fr = transform.position;
            if (!pl || (pl.Pos - fr).sqrMagnitude > 30f * 30f) return;
            lit = ElyLight.InLight(fr, out _, out _);
        }

        // ---- Pivot posing ----

        void Add(int i, Vector3 dpos, Vector3 deul)
        {
            if (i < 0) return;
            Transform t = piv[i];
            if (!t) return;
            t.localPosition += dpos;
            if (deul != Vector3.zero) t.localRotation = t.localRotation * Quaternion.Euler(deul);
        }

        void Scale(int i, Vector3 mul)
        {
            if (i < 0) return;
            Transform t = piv[i];
            if (t) t.localScale = Vector3.Scale(t.localScale, mul);
        }

        /// <summary>
        /// Returns true only the first time a bit is claimed since beats was last cleared, which
        /// makes the show effects fire once each.
        /// </summary>
        bool Beat(int bit)
        {
            if ((beats & (1 << bit)) != 0) return false;
            beats |= 1 << bit;
            return true;
        }

        /// <summary>
        /// Plays the show's timed effects and motion. A turn toward day fires one effect once past
        /// 15 % progress. A turn toward night maps progress to seconds using the owner's turn
        /// window, with at least 0.5 s, and runs a per-creature timeline against it.
        /// </summary>
        void ShowBeats(float u, bool toNight, float dt)
        {
            Vector3 at = transform.position;
            float fx = Mathf.Clamp(MobilePerf.FxScale, 0.35f, 1f);
            if (!toNight)
            {
                if (u < 0.15f || !Beat(0)) return;
                switch (id)
                {
                    case RareId.Thistlemane:
                        Fx.Burst(at + Vector3.up * 3.2f, Art.Hex("fbf6ea"), Mathf.RoundToInt(14f * fx), 2.4f, 0.09f, 0.9f, 0.6f);
                        break;
                    case RareId.Riverbright:
                        Fx.Splash(at + Vector3.up * 0.3f, Mathf.RoundToInt(14f * fx), 4f);
                        break;
                    case RareId.StillwaterSaint:
                        Fx.Glow(at + Vector3.up * 0.3f, Art.Hex("f2ead8"), 6, LotusProps.PondR, 0.4f, 0.08f, 0.9f);
                        break;
                    case RareId.ManyDoored:
                        Sfx.PlayAt("block", at, 0.25f, 0.08f);
                        break;
                    case RareId.VesperBride:
                        Fx.Burst(at + Vector3.up * 2.8f, Art.Hex("f2ead8"), 6, 1.2f, 0.07f, 0.8f, -0.3f);
                        break;
                }
                return;
            }
            float w = Mathf.Max(0.5f, ElyTurn.Window(owner));
            float sec = u * w;
            switch (id)
            {
                case RareId.Thistlemane:
                    if (sec >= 0.6f && sec < 1.4f)
                    {
                        if (Beat(0)) Sfx.PlayAt("dash", at, 0.3f, 0.08f);
                        Fx.Spray(at + Vector3.up * 3.3f + transform.forward * 1.7f, transform.right,
                            new Color(0.984f, 0.965f, 0.918f, 0.35f), Mathf.Max(1, Mathf.RoundToInt(3f * fx)), 9f, 0.35f, 0.07f, 0.8f);
                    }
                    break;
                case RareId.Riverbright:
                    // Riverbright spins at 900 degrees per second for 0.6 s, rises to 11 units by
                    // 1.0 s (q² easing), and falls back over 0.5 s from 1.3 s. For example, sec
                    // 0.8 gives q 0.5 and a height of 2.75.
                    if (sec < 0.6f) root.localRotation = Quaternion.Euler(0, sec * 900f, 0);
                    else if (sec < 1.3f)
                    {
                        float q = Mathf.Clamp01((sec - 0.6f) / 0.4f);
                        root.localPosition = Vector3.up * 11f * q * q;
                        if (Beat(0))
                        {
                            Fx.Splash(at + Vector3.up * 0.2f, Mathf.RoundToInt(18f * fx), 5f);
                            Sfx.PlayAt("dash", at, 0.35f, 0.08f);
                        }
                        Fx.Spray(at + Vector3.up * 0.3f, Vector3.up, new Color(1f, 0.957f, 0.839f, 0.3f),
                            2, 9f, 0.12f, 0.12f, 0.9f);
                    }
                    else
                    {
                        float q = Mathf.Clamp01((sec - 1.3f) / 0.5f);
                        root.localPosition = Vector3.up * 11f * (1f - q) * (1f - q);
                        if (q >= 1f && Beat(1)) Fx.Splash(at + Vector3.up * 0.2f, Mathf.RoundToInt(16f * fx), 4f);
                    }
                    break;
                case RareId.Myriad:
                    if (sec >= 1.5f && Beat(0)) Sfx.PlayAt("block", at, 0.3f, 0.08f);
                    break;
                case RareId.StillwaterSaint:
                    if (Beat(0))
                        RingWave.Spawn(new Vector3(at.x, 0.03f, at.z), new Color(0.75f, 0.85f, 0.95f) * 0.5f, LotusProps.PondR + 0.5f, 0.8f, 0.12f, 0.4f);
                    if (sec >= 0.4f && Beat(1))
                        RingWave.Spawn(new Vector3(at.x, 0.03f, at.z), new Color(0.75f, 0.85f, 0.95f) * 0.4f, LotusProps.PondR + 1.2f, 0.8f, 0.1f, 0.6f);
                    // Three parry chimes at 0.8, 0.98 and 1.16 s, using beat bits 2–4.
                    for (int i = 0; i < 3; i++)
                        if (sec >= 0.8f + i * 0.18f && Beat(2 + i)) Sfx.PlayAt("parry", at, 0.25f, 0.04f);
                    if (sec >= 1.4f && Beat(6))
                        Fx.Glow(at + Vector3.up * 0.4f, Art.Hex("c8384e"), Mathf.RoundToInt(10f * fx), LotusProps.PondR, 0.6f, 0.1f, 1.2f);
                    break;
                case RareId.Penumbra:
                    if (sec >= 1.5f && Beat(0)) Fx.Glow(at + Vector3.up * 0.1f, Art.Hex("ff9a34"), Mathf.RoundToInt(8f * fx), 4f, 0.3f, 0.07f, 0.7f);
                    break;
                case RareId.ManyDoored:
                    // Six knocks every 0.25 s from 0.1 s, one beat bit per door. From 1.6 s each
                    // door has a 30 % chance per tick to spray outward along its yaw.
                    for (int i = 0; i < 6; i++)
                        if (sec >= 0.1f + i * 0.25f && Beat(i)) Sfx.PlayAt("block", at, 0.18f, 0.1f);
                    if (sec >= 1.6f)
                        for (int i = 0; i < 6; i++)
                            if (Random.value <= 0.3f)
                            {
                                float y = (transform.eulerAngles.y + DoorYaw(i)) * Mathf.Deg2Rad;
                                Vector3 nrm = new Vector3(Mathf.Sin(y), 0, Mathf.Cos(y));
                                Fx.Spray(at + nrm * 1.3f + Vector3.up * 0.6f, nrm + Vector3.down * 0.3f,
                                    new Color(0.62f, 0.2f, 0.42f, 0.3f), 1, 3f, 0.3f, 0.16f, 0.9f);
                            }
                    break;
                case RareId.VesperBride:
                    BrideShow(sec, at, fx);
                    break;
            }
        }

        /// <summary>
        /// Yaw in degrees of door k, taken from its joint's x/z direction in the spec. Without a
        /// matching pivot it falls back to k × 60.
        /// </summary>
        public float DoorYaw(int k)
        {
            int p = k >= 0 && k < 6 ? iDoor[k] : -1;
            if (p < 0) return k * 60f;
            var jp = spec.pivots[p].joint;
            return Mathf.Atan2(jp.x, jp.z) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// VesperBride's night show timeline. Shamed, it thuds once, sinks and tips forward over
        /// 0.4 s, and hides the cocoon. Otherwise the spotlight grows from 0.6 to full over 0.4 s,
        /// the root lifts 0.30 and holds until 2.4 s then settles over 0.3 s, rising sparks appear
        /// between 0.4 and 1.2 s, and petals, fire and chimes fire once at 1.8, 2 and 2.4 s.
        /// </summary>
        void BrideShow(float sec, Vector3 at, float fx)
        {
            if (shamed)
            {
                if (Beat(0)) { Sfx.PlayAt("thud", at, 0.35f, 0.08f); Fx.Dust(at, 8, 2f, Game.CurrentMapDust); }
                float q0 = Mathf.Clamp01(sec / 0.4f);
                root.localPosition = Vector3.down * 0.5f * q0;
                root.localRotation = Quaternion.Euler(28f * q0, 0, 0);
                if (pCocoon >= 0) SetPart(pCocoon, 0);
                return;
            }
            if (spot)
            {
                bool on = sec < 2.4f;
                if (spot.gameObject.activeSelf != on) spot.gameObject.SetActive(on);
                float s = Mathf.Lerp(0.60f, 1f, Mathf.Clamp01(sec / 0.4f));
                spot.localScale = new Vector3(s, 1, s);
            }
            float dy = sec < 2.4f ? 0.30f * Mathf.Clamp01(sec / 0.4f) : 0.30f * (1f - Mathf.Clamp01((sec - 2.4f) / 0.3f));
            root.localPosition = Vector3.up * dy;
            if (sec >= 0.4f && sec < 1.2f && Random.value < 0.6f)
            {
                float q = (sec - 0.4f) / 0.8f;
                for (int k = 0; k < 3; k++)
                {
                    // Three sparks 120 degrees apart circle at radius 0.8 and climb with q to 3.4
                    // units.
                    float a = clock * 7f + k * 2.094f;
                    Fx.Glow(at + new Vector3(Mathf.Cos(a) * 0.8f, 0.2f + q * 3.2f, Mathf.Sin(a) * 0.8f),
                        Art.Hex("fff4d6"), 1, 0.05f, 0.2f, 0.06f, 0.35f);
                }
            }
            if (sec >= 1.8f && Beat(1)) { ElyTurnFx.Petals(at + Vector3.up * 1.8f, 0.6f, 12); Sfx.PlayAt("seal", at, 0.3f, 0.08f); }
            if (sec >= 2f && Beat(2)) Fx.Fire(at + Vector3.up * 1.6f, Mathf.Max(2, Mathf.RoundToInt(8f * fx)), 1.2f, 1.2f, 0.12f);
            if (sec >= 2.4f && Beat(3)) { Sfx.PlayAt("chime", at, 0.45f, 0.02f); Sfx.PlayAt("legendary", at, 0.18f, 0.02f); }
        }

        /// <summary>
        /// Thistlemane idle. Legs swing on the half-speed gait phase, and lie folds the front pair
        /// by -60 degrees and the rear pair by +55. crouch and lie lower the root. Head and mane
        /// follow sprung targets from roar, strike state and turning, and lash kicks a sprung roll.
        /// </summary>
        void Thistle(float dt, bool night, bool frozen, ref Vector3 rootPos, ref Vector3 rootEul, ref float sq)
        {
            float moving = Mathf.Clamp01(speedNow / 5f);
            float pp = Preparation, ss = StrikeWeight;
            for (int i = 0; i < 4; i++)
            {
                float a = phase * 0.5f + legPh[i] * 6.2832f;
                Add(iLeg[i],
                    new Vector3(0, Mathf.Max(0, Mathf.Sin(a)) * 0.12f * moving + lie * 0.6f, 0),
                    new Vector3(Mathf.Sin(a) * 24f * moving - lie * (i < 2 ? 60f : -55f), 0, 0));
            }
            rootPos.y += Mathf.Abs(Mathf.Sin(phase)) * 0.08f * moving - crouch * 0.45f - lie * 1.1f;
            rootEul.x += moving * 3f + crouch * 6f - pp * 4f + ss * 6f;
            float hd = sHead.Step(-roar * 28f + crouch * 10f - pp * 8f + ss * 12f + Mathf.Sin(phase * 0.5f) * 3f * moving, 3f, 0.5f, dt);
            Add(iHead, Vector3.zero, new Vector3(hd, Mathf.Sin(clock * 0.4f + seed) * 6f * (1f - moving), 0));
            float md = sMane.Step(-moving * 6f - turn * 0.012f + Mathf.Sin(clock * 0.8f * 6.2832f + seed) * 2.5f, 0.8f, 0.6f, dt);
            float mr = sManeR.Step(Mathf.Clamp(-turn * 0.02f, -10f, 10f), 0.8f, 0.6f, dt);
            Add(iMane, Vector3.zero, new Vector3(md, 0, mr));
            Add(iBody, Vector3.zero, new Vector3(0, 0, Mathf.Sin(phase * 0.5f) * 2f * moving));
            if (lash > 0f) { sLean.Kick(lash * 120f); lash = 0f; }
            rootEul.z += sLean.Step(0, 2.5f, 0.35f, dt) * 0.05f;
            // After a turn to day the mane scales back up over three seconds. For example, 1.5 s
            // after regrowAt it is at half its resting factor.
            if (!night && pMane >= 0 && clock - regrowAt < 3f) SetPart(pMane, PartK(pMane, false) * Mathf.Clamp01((clock - regrowAt) / 3f));
            if (night && frozen) for (int i = 0; i < 4; i++) SetPart(pWire[i], 0f);
            sq = ss * 0.04f;
        }

        /// <summary>
        /// Riverbright idle. By day it sways the koi pivot and pitches the root from -40 to +40
        /// degrees as air goes from 0 to 1. By night it slowly yaws the coil up to ±25 degrees,
        /// with rear pitching and stretching it.
        /// </summary>
        void River(float dt, bool night, ref Vector3 rootEul, ref float sq)
        {
            float moving = Mathf.Clamp01(speedNow / 4f);
            float pp = Preparation, ss = StrikeWeight;
            if (!night)
            {
                float swim = Mathf.Sin(clock * (2.2f + moving * 3f) + seed) * (6f + moving * 6f);
                Add(iKoi, new Vector3(0, Mathf.Sin(clock * 1.6f) * 0.06f, 0), new Vector3(0, swim, Mathf.Sin(clock * 1.1f) * 3f));
                if (air > 0.01f) rootEul.x += Mathf.Lerp(-40f, 40f, Mathf.Clamp01(air));
                sq = pp * 0.1f - ss * 0.05f;
                return;
            }
            coilAngle = Mathf.Sin(clock * (0.35f + moving * 0.4f) + seed) * 25f;
            Add(iCoil, new Vector3(0, Mathf.Sin(clock * 1.3f) * 0.05f, 0),
                new Vector3(-rear * 18f - pp * 6f + ss * 8f, coilAngle, 0));
            Scale(iCoil, new Vector3(1, 1f + Mathf.Sin(clock * 1.3f) * 0.02f + rear * 0.06f, 1));
        }

        /// <summary>
        /// Myriad idle. The halo spins at 240 degrees per second at night, or 400 × 0.15 = 60 when
        /// frozen, and by day at 35 + 300·contract. contract also narrows the halo width from 1
        /// toward 0.58, and bow tips the core and halo.
        /// </summary>
        void Myriad(float dt, bool night, bool frozen)
        {
            float pp = Preparation, ss = StrikeWeight;
            float hs = night ? (frozen ? 400f : 240f) : 35f + contract * 300f;
            haloAngle = Mathf.Repeat(haloAngle + hs * dt * (frozen ? 0.15f : 1f), 360f);
            Add(iCore, new Vector3(0, Mathf.Sin(clock * 1.4f + seed) * 0.07f, 0), new Vector3(bow * 38f - pp * 5f + ss * 6f, 0, 0));
            Add(iHalo, new Vector3(0, Mathf.Sin(clock * 1.4f + seed + 0.6f) * 0.05f - bow * 0.25f, 0), new Vector3(bow * 22f, haloAngle, 0));
            float w = Mathf.Lerp(1f, 0.58f, contract);
            Scale(iHalo, new Vector3(w, 1f, w));
        }

        void Saint(bool night)
        {
            float pp = Preparation, ss = StrikeWeight;
            Add(iBody, new Vector3(0, Mathf.Sin(clock * 0.9f + seed) * 0.03f, 0), new Vector3(-pp * 6f + ss * 8f, 0, Mathf.Sin(clock * 0.6f + seed) * 1.5f));
            Add(iMand, Vector3.zero, new Vector3(0, 0, Mathf.Sin(clock * 0.35f) * 4f));
            // At night an open core pulses at about 1.25× its authored scale, and otherwise it is
            // held at 1×.
            if (night && pCore >= 0 && partOn[pCore])
                part[pCore].localScale = partBase[pCore] * (coreOpen ? 1.25f + Mathf.Sin(clock * 6f) * 0.06f : 1f);
            // Shows the first plates count, clamped to 0–12, at night and none by day. The plates
            // are only toggled when that count changes.
            int k = night ? Mathf.Clamp(plates, 0, 12) : 0;
            if (plateT != null && k != platesShown)
            {
                platesShown = k;
                for (int i = 0; i < plateT.Length; i++)
                    if (plateT[i]) plateT[i].gameObject.SetActive(i < k);
            }
        }

        /// <summary>
        /// Penumbra idle. The day disc shows by day or when inverted, and the night disc and rim
        /// otherwise. At night the discs scale by discScale, held at 0.25 or above, and
        /// counter-rotate at 6 and 3 degrees per second, or 1 and 0.5 when frozen.
        /// </summary>
        void Penumbra(float dt, bool night, bool frozen)
        {
            discAngle = Mathf.Repeat(discAngle + (frozen ? 1f : 6f) * dt, 360f);
            bool day = !night || inverted;
            float k = Mathf.Max(0.25f, discScale);
            if (pDisc >= 0) SetPart(pDisc, day ? 1f : 0f);
            if (pNdisc >= 0) SetPart(pNdisc, day ? 0f : 1f);
            if (pRim >= 0) SetPart(pRim, day ? 0f : 1f + Mathf.Sin(clock * 0.5f * 6.2832f) * 0.02f);
            if (iDisc >= 0) { float s = night ? k : 1f; piv[iDisc].localScale = new Vector3(s, 1, s); Add(iDisc, Vector3.zero, new Vector3(0, discAngle, 0)); }
            if (iNdisc >= 0) { piv[iNdisc].localScale = new Vector3(k, 1, k); Add(iNdisc, Vector3.zero, new Vector3(0, -discAngle * 0.5f, 0)); }
        }

        /// <summary>
        /// ManyDoored idle. The root dips on the gait peak (|wave|⁶) and kneel lowers and pitches
        /// it. Each door eases its absolute angle toward its goal, which is open at night unless
        /// its shut bit is set, and pulled further open by swing when in swingMask. Doors close at
        /// 320 degrees per second and open at 110.
        /// </summary>
        void Doors(float dt, bool night, bool frozen, ref Vector3 rootPos, ref Vector3 rootEul)
        {
            float moving = Mathf.Clamp01(speedNow / 2.6f);
            float pp = Preparation, ss = StrikeWeight;
            float wave = Mathf.Sin(phase * 0.5f);
            rootPos.y += -Mathf.Pow(Mathf.Abs(wave), 6f) * 0.09f * moving - kneel * 0.9f;
            rootEul.x += moving * 2f - pp * 4f + ss * 6f + kneel * 8f;
            rootEul.z += sBob.Step(wave * 2.5f * moving, 2f, 0.5f, dt);

            float target = night ? DoorOpen : 0f;
            if (!doorInit) { doorInit = true; for (int i = 0; i < 6; i++) doorAbs[i] = target; }
            float swung = sDoorSwing.Step(swing, 5f, 0.45f, dt);
            for (int i = 0; i < 6; i++)
            {
                float goal = night && (shut & (1 << i)) == 0 ? DoorOpen : 0f;
                if ((swingMask & (1 << i)) != 0) goal = Mathf.Min(goal, -100f * Mathf.Clamp01(swung));
                doorAbs[i] = Mathf.MoveTowards(doorAbs[i], goal, (goal > doorAbs[i] ? 320f : 110f) * dt);
                // The posed pivot already sits at 0 by day and DoorOpen at night, so only the
                // difference is applied. For example, a shut door at night reaching 0 turns by
                // +105.
                RotateDoor(i, doorAbs[i] - (night ? DoorOpen : 0f));
            }
            if (pFire >= 0 && night && frozen) SetPart(pFire, 0f);
        }

        /// <summary>
        /// Turns door k's pivot by delta degrees about its local y axis. Changes below 0.01 degrees
        /// and missing doors are skipped.
        /// </summary>
        void RotateDoor(int k, float delta)
        {
            int p = iDoor[k];
            if (p < 0 || Mathf.Abs(delta) < 0.01f) return;
            piv[p].localRotation = piv[p].localRotation * Quaternion.Euler(0, delta, 0);
        }

        /// <summary>
        /// VesperBride idle. The root gets a slow bob and gait bounce, and kneel and bow lower and
        /// pitch it. The veil follows sprung pitch from movement and roll from turning, with lash
        /// as a one-off kick, and at night the ribbon part copies a share of that motion.
        /// </summary>
        void Bride(float dt, bool night, ref Vector3 rootPos, ref Vector3 rootEul, ref float sq)
        {
            float moving = Mathf.Clamp01(speedNow / 4f);
            float pp = Preparation, ss = StrikeWeight;
            rootPos.y += Mathf.Sin(clock * 2.4f + seed) * 0.03f + Mathf.Abs(Mathf.Sin(phase)) * 0.03f * moving - kneel * 0.6f;
            rootEul.x += moving * 4f - pp * 5f + ss * 8f + kneel * 24f + bow * 32f;
            if (lash > 0f) { sVeil.Kick(lash * 180f); lash = 0f; }
            float vd = sVeil.Step(moving * 22f + Mathf.Sin(clock * 1.7f) * 3f, 2.2f, 0.35f, dt);
            float vr = sVeilR.Step(Mathf.Clamp(-turn * 0.04f, -18f, 18f), 2.2f, 0.35f, dt);
            Add(iVeil, Vector3.zero, new Vector3(vd, 0, vr));
            if (night && pRibbon >= 0 && partOn[pRibbon])
                part[pRibbon].localRotation = Quaternion.Euler(vd * 0.4f, Mathf.Sin(clock * 0.9f) * 8f, vr * 0.6f);
            sq = ss * 0.03f;
        }

        /// <summary>
        /// Death pose over 0.9 s using smoothstep easing, e = t²(3 − 2t), so t 0.5 gives e 0.5.
        /// Root offsets are set absolutely, so they replace any idle offset.
        /// </summary>
        void Death(bool night)
        {
            float t = Mathf.Clamp01(deathT / 0.9f);
            float e = t * t * (3f - 2f * t);
            Vector3 rp = Vector3.zero, re = Vector3.zero;
            switch (id)
            {
                case RareId.Thistlemane:
                    if (!night && pMane >= 0) SetPart(pMane, PartK(pMane, false) * (1f - e));
                    // Night wires drop out one by one at t 0.15, 0.33, 0.51 and 0.69.
                    if (night) for (int i = 0; i < 4; i++) if (t > 0.15f + i * 0.18f) SetPart(pWire[i], 0f);
                    rp = new Vector3(0, -1.3f * e, 0);
                    re = new Vector3(0, 0, night ? 8f * e : 70f * e);
                    for (int i = 0; i < 4; i++) Add(iLeg[i], new Vector3(0, 0.7f * e, 0), new Vector3((i < 2 ? -60f : 55f) * e, 0, 0));
                    break;
                case RareId.Riverbright:
                    if (!night) { re = new Vector3(0, 0, 180f * e); rp = new Vector3(0, -0.9f * e, 0); }
                    else
                    {
                        Scale(iCoil, new Vector3(1f + 0.3f * e, Mathf.Lerp(1f, 0.25f, e), 1f + 0.3f * e));
                        rp = new Vector3(0, -0.6f * e, 0);
                    }
                    break;
                case RareId.Myriad:
                    Scale(iCore, new Vector3(1f, Mathf.Lerp(1f, 0.15f, e), 1f));
                    Scale(iHalo, Vector3.one * Mathf.Max(0.001f, 1f - e));
                    break;
                case RareId.StillwaterSaint:
                    rp = new Vector3(0, -0.9f * e, 0);
                    re = new Vector3(12f * e, 0, 0);
                    break;
                case RareId.Penumbra:
                    {
                        // Penumbra's discs shrink linearly over one second, and the scale stays at
                        // 0.001 or above.
                        float sk = Mathf.Max(0.001f, 1f - Mathf.Clamp01(deathT / 1f));
                        if (iDisc >= 0) { piv[iDisc].localScale = new Vector3(sk * (night ? discScale : 1f), 1, sk * (night ? discScale : 1f)); }
                        if (iNdisc >= 0) { piv[iNdisc].localScale = new Vector3(sk * discScale, 1, sk * discScale); }
                        break;
                    }
                case RareId.ManyDoored:
                    // Closes every door from the night open angle back to its day angle.
                    if (night) for (int i = 0; i < 6; i++) RotateDoor(i, -DoorOpen);
                    rp = new Vector3(0, -1.2f * e, 0);
                    re = new Vector3(10f * e, 0, 0);
                    break;
                case RareId.VesperBride:
                    if (night) { rp = new Vector3(0, -0.7f * e, 0); re = new Vector3(20f * e, 0, 0); if (pRibbon >= 0) SetPart(pRibbon, PartK(pRibbon, true) * (1f - e)); }
                    else re = new Vector3(42f * e, 0, 0);
                    break;
            }
            root.localPosition = rp;
            root.localRotation = Quaternion.Euler(re);
            root.localScale = Vector3.one;
            if (spot && spot.gameObject.activeSelf) spot.gameObject.SetActive(false);
        }

        // ---- QA ----

        public void QaPose(float su)
        {
            su = Mathf.Clamp01(su);
            PoseFace(su, su <= 0f || su >= 1f);
            ResetRoot();
            top = Mathf.Lerp(spec.heightDay, spec.heightNight, su);
        }
    }
}
