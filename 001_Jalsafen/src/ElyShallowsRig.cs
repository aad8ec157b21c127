/*
 * Builds a layered transform rig for a shallows enemy and poses it on a throttled beat. Build
 * creates pivots and parts from the spec and caches each pivot's day and night pose and each
 * part's day and night weight. On every due beat, Animate first resets the rig to a base pose
 * through PoseFace. It then layers the kind's motion (Strider, Koi, Ferry or Hippo) through Add
 * and Scale, and finally shared offsets on the root. The reset must come first, because Add
 * accumulates onto the current local transforms and would otherwise compound from beat to beat. A
 * playing turn show, a death pose or a non-negative qaSu each replace the kind motion.
 */
using UnityEngine;

namespace Jalsafen
{
    // One of these stands on every Ely shallows enemy (Skimstrider, Gatekoi, FerryWarden,
    // Lilyhippo). Built once from the enemy's spec like the meadow rig, both forms side by side
    // and crossfaded through a turn; then driven each frame by the enemy's drives: the leap arc
    // (air, arcHeight), going under (sink, dive) and coming up (surface), the stumble (trip), the
    // hippo's yawn and rear (jawOpen, rear), the ferryman's gagged mask and lantern (gag, glint),
    // and how many scute rows the night hippo shows.
    public sealed class ElyShallowsRig : FluidRig
    {
        /// <summary>
        /// Drives written from outside and read on each pose beat; nothing here resets them, so a
        /// value stays in effect until its writer changes it.
        /// </summary>
        public float jawOpen, air, sink, rear, trip, surface, gag, glint, dive;
        /// <summary>
        /// Height of the leap arc at air 1; the arc scales with air squared.
        /// </summary>
        public float arcHeight = 2.4f;
        /// <summary>
        /// While zero or more, Animate holds QaPose at this blend and skips all motion, even when
        /// paused; negative turns the hold off.
        /// </summary>
        public float qaSu = -1f;

        Enemy owner;
        EnemyKind kind;
        /// <summary>
        /// Kept so PoseFace can sample the pivot and part tracks after Build.
        /// </summary>
        ElySpec.Rig spec;
        ElyBody body;

        /// <summary>
        /// Pivot transforms in spec order; d* arrays hold the day pose (position, euler, scale) and
        /// n* the night pose, sampled at blends 0 and 1.
        /// </summary>
        Transform[] piv;
        Vector3[] dP, nP, dE, nE, dS, nS;
        Transform[] part;
        /// <summary>
        /// Authored part scales, which PoseFace multiplies by the part's current weight.
        /// </summary>
        Vector3[] partBase;
        float[] partDay, partNight;
        /// <summary>
        /// Mirrors each part's active state, so SetActive is called only when visibility flips.
        /// </summary>
        bool[] partOn;
        int[] partScute;                 // scute row of a part (0..2), -1 for other parts
        /// <summary>
        /// False when the spec's track arrays are missing or too short; posing then falls back to
        /// the cached values or the group defaults.
        /// </summary>
        bool tracks, partTracks;
        /// <summary>
        /// Number of scute rows shown, 0..3, set by SetScutes.
        /// </summary>
        int scutes;

        // Pivots reached by name; -1 when the species has none.
        int iBody = -1, iHead = -1, iHeadN = -1, iJaw = -1, iEarL = -1, iEarR = -1, iMask = -1, iMaskL = -1, iMaskR = -1,
            iPole = -1, iArmUp = -1, iArmLo = -1, iGaff = -1, iKnob = -1, iProw = -1, iParasol = -1, iCone = -1,
            iLegsF = -1, iLegsH = -1;
        /// <summary>
        /// Each family array stays null until a pivot of that family is named, so callers must
        /// check for null.
        /// </summary>
        int[] iLegs6, iStilts6, iFins4, iSegs4, iLegs4;

        Spring sBob, sLean, sJaw, sRear, sFin;
        /// <summary>
        /// phase drives the gait cycles, poseAcc collects time between beats, lastSu holds the
        /// blend of the last turn beat (-1 when not turning) and top is the visual height.
        /// </summary>
        float phase, travel, poseAcc, lastSu = -1f, scaleBase = 1f, top, seed;
        /// <summary>
        /// Beat state handed to AnimClock.Due.
        /// </summary>
        long poseBeat;
        /// <summary>
        /// Set after the first beat, so a paused rig is posed once and then left alone.
        /// </summary>
        bool posed0;
        public float VisualTop { get { return top; } }

        // ---------------------------------------------------------- Build ----

        public static ElyShallowsRig Build(Transform parent, Enemy owner, ElySpec.Rig spec, float scale, bool corrupted)
        {
            var go = new GameObject("ElyShallowsRig");
            go.transform.SetParent(parent, false);
            var r = go.AddComponent<ElyShallowsRig>();
            r.owner = owner; r.kind = spec.kind; r.spec = spec;
            r.s = scale; r.scaleBase = scale;
            // Random phase in 0..2π that offsets idle motion so that rigs of the same kind do not
            // move in step.
            r.seed = Random.value * 6.2832f;
            r.root = Pivot(go.transform, Vector3.zero, "root");
            // The scale sits on root; Animate writes it back from scaleBase on every beat.
            r.root.localScale = Vector3.one * scale;

            int np = spec.pivots != null ? spec.pivots.Length : 0;
            r.piv = new Transform[np];
            r.dP = new Vector3[np]; r.nP = new Vector3[np];
            r.dE = new Vector3[np]; r.nE = new Vector3[np];
            r.dS = new Vector3[np]; r.nS = new Vector3[np];
            // A pivot must have a parent listed earlier, or it lands under root.
            r.tracks = np > 0 && spec.pivotTrack != null && spec.pivotTrack.Length >= np * 21 * 9;
            for (int i = 0; i < np; i++)
            {
                var pv = spec.pivots[i];
                Transform par = r.root;
                // Parents are listed before their children; an unknown parent leaves the pivot
                // under root.
                if (!string.IsNullOrEmpty(pv.parent))
                    for (int j = 0; j < i; j++)
                        if (spec.pivots[j].name == pv.parent) { par = r.piv[j]; break; }
                // Placed at the authored joint; PoseFace overwrites this with the sampled pose.
                r.piv[i] = Pivot(par, pv.joint, pv.name);
                if (r.tracks)
                {
                    // Sampled once here, so that rest poses read the cached arrays instead of
                    // sampling the tracks on every beat.
                    ElySpec.SamplePivot(ref spec, i, 0f, out r.dP[i], out r.dE[i], out r.dS[i]);
                    ElySpec.SamplePivot(ref spec, i, 1f, out r.nP[i], out r.nE[i], out r.nS[i]);
                }
                else
                {
                    // Without tracks both forms share the joint and an identity rotation, so
                    // blending between them changes nothing.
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
            r.partOn = new bool[npart];
            r.partScute = new int[npart];
            r.partTracks = npart > 0 && spec.partTrack != null && spec.partTrack.Length >= npart * 21;
            for (int i = 0; i < npart; i++)
            {
                var pf = spec.parts[i];
                Transform under = null;
                for (int j = 0; j < np; j++)
                    if (spec.pivots[j].name == pf.pivot) { under = r.piv[j]; break; }
                // A part whose pivot name matches no pivot hangs under root.
                if (under == null) under = r.root;
                var p = ElyKit.PartAuthored(under, pf, spec.surface);
                r.part[i] = p;
                // A null part keeps a unit base scale; PoseFace skips null parts anyway.
                r.partBase[i] = p ? p.localScale : Vector3.one;
                // Without part tracks, group 2 parts are night-only (day weight 0) and group 1
                // parts are day-only (night weight 0); any other group shows in both forms.
                r.partDay[i] = r.partTracks ? ElySpec.SamplePart(ref spec, i, 0f) : pf.group == 2 ? 0f : 1f;
                r.partNight[i] = r.partTracks ? ElySpec.SamplePart(ref spec, i, 1f) : pf.group == 1 ? 0f : 1f;
                r.partOn[i] = p != null && p.gameObject.activeSelf;
                // "..._n_scutes2" is the third scute row.
                int at = pf.key != null ? pf.key.LastIndexOf("n_scutes", System.StringComparison.Ordinal) : -1;
                // The character after "n_scutes" gives the row: in "hip_n_scutes2", at points to
                // the 'n', and at + 8 is '2', so the row is 2. A key that ends in "n_scutes" has
                // no character there and gets -1.
                r.partScute[i] = at >= 0 && at + 8 < pf.key.Length ? pf.key[at + 8] - '0' : -1;
            }

            // Runs before the first PoseFace, which then sets which corruption marker shows.
            if (corrupted) r.Corrupt();
            r.body = owner != null ? ElyKit.BodyOf(owner) : go.GetComponentInParent<ElyBody>();
            if (r.body != null) r.body.tracked = true;
            // Provisional; Animate recomputes top on every beat.
            r.top = spec.heightDay * scale;
            // The first pose is a rest pose in the form the owner wears now; with no owner it is
            // the day form.
            r.PoseFace(owner != null && owner.elyNight && !owner.elyUnturned ? 1f : 0f, true);
            return r;
        }

        /// <summary>
        /// Records the index of each recognised pivot name; if two names map to one slot (for
        /// example "body" and "hull"), the later pivot wins.
        /// </summary>
        void Name(int i, string n)
        {
            switch (n)
            {
                case "body": case "d_body": case "hull": case "hub": iBody = i; break;
                case "head": case "d_head": iHead = i; break;
                case "n_head": iHeadN = i; break;
                case "jaw": iJaw = i; break;
                case "earl": iEarL = i; break;
                case "earr": iEarR = i; break;
                case "mask": iMask = i; break;
                case "n_maskhalfl": iMaskL = i; break;
                case "n_maskhalfr": iMaskR = i; break;
                case "pole": iPole = i; break;
                case "arm_up": iArmUp = i; break;
                case "arm_lo": iArmLo = i; break;
                case "n_gaff": iGaff = i; break;
                case "d_knob": iKnob = i; break;
                case "prow": iProw = i; break;
                case "d_parasol": iParasol = i; break;
                case "n_cone": iCone = i; break;
                case "n_legsF": iLegsF = i; break;
                case "n_legsH": iLegsH = i; break;
            }
            // Numbered families: d_leg0..5, n_stilt0..5, d_fin0..3, n_seg0..3, legfl/legfr/leghl/leghr.
            Slot(ref iLegs6, n, "d_leg", 6, i);
            Slot(ref iStilts6, n, "n_stilt", 6, i);
            Slot(ref iFins4, n, "d_fin", 4, i);
            Slot(ref iSegs4, n, "n_seg", 4, i);
            // Exactly five characters, for example "leghr": 'h' gives base 2 and a fourth
            // character other than 'l' adds 1, so the index is 3. The order is fl, fr, hl, hr,
            // which lets Hippo pair 0 with 3 as a diagonal.
            if (n.Length == 5 && n.StartsWith("leg", System.StringComparison.Ordinal) && (n[3] == 'f' || n[3] == 'h'))
            {
                if (iLegs4 == null) iLegs4 = new[] { -1, -1, -1, -1 };
                iLegs4[(n[3] == 'f' ? 0 : 2) + (n[4] == 'l' ? 0 : 1)] = i;
            }
        }

        static void Slot(ref int[] slots, string n, string stem, int count, int i)
        {
            // The name must be the stem plus exactly one character: "d_leg3" fills slot 3,
            // "d_leg10" fails the length check and "d_leg7" fails the range check for a count of
            // 6.
            if (n.Length != stem.Length + 1 || !n.StartsWith(stem, System.StringComparison.Ordinal)) return;
            int k = n[stem.Length] - '0';
            if (k < 0 || k >= count) return;
            // Allocated lazily and filled with -1, so slots without a pivot are skipped by Add.
            if (slots == null) { slots = new int[count]; for (int j = 0; j < count; j++) slots[j] = -1; }
            slots[k] = i;
        }

        void Corrupt()
        {
            // The markers hang on the first pivot present among mask, head and body, else on root.
            Transform parent = iMask >= 0 ? piv[iMask] : iHead >= 0 ? piv[iHead] : iBody >= 0 ? piv[iBody] : root;
            cDay = ElyKit.Part(parent, "ely_corrupt_ribbon", 1f, "obsidian", new Vector3(0.42f, 0.05f, 0.05f), new Vector3(0f, 0.02f, 0.06f));
            cNight = ElyKit.Part(parent, "ely_corrupt_eye4", 1f, "core", new Vector3(0.05f, 0.05f, 0.02f), new Vector3(0f, -0.08f, 0.03f));
        }

        Transform cDay, cNight;

        /// Shows the first n scute rows of the night hippo (0 hides them all).
        public void SetScutes(int n)
        {
            // Takes effect on the next PoseFace, which Animate calls on every due beat.
            n = Mathf.Clamp(n, 0, 3);
            if (n == scutes) return;
            scutes = n;
        }

        // ---------------------------------------------------------- Pose -----

        void PoseFace(float su, bool rest)
        {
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
                // Overwrites all local transforms, which clears the offsets the kind motions added
                // on the previous beat.
                p.localPosition = pos; p.localRotation = Quaternion.Euler(eul); p.localScale = scl;
            }
            for (int i = 0; i < part.Length; i++)
            {
                Transform p = part[i];
                if (p == null) continue;
                float w = rest || !partTracks ? (night ? partNight[i] : partDay[i]) : ElySpec.SamplePart(ref spec, i, su);
                // A scute row shows only while the hippo carries that many.
                if (partScute[i] >= 0 && partScute[i] >= scutes) w = 0f;
                // A weight at or below 0.001 deactivates the part instead of scaling it to nearly
                // nothing.
                bool on = w > 0.001f;
                if (on != partOn[i]) { partOn[i] = on; p.gameObject.SetActive(on); }
                // Scaling by the weight lets a part grow or shrink across a turn.
                if (on) p.localScale = partBase[i] * w;
            }
            // The flip point is spec.flash when it is above 0.3, else 0.6. For example, flash 0.2
            // gives 0.6: the day marker shows below that blend and the night marker at or above
            // it.
            bool corr = su >= (spec.flash > 0.3f ? spec.flash : 0.6f);
            if (cDay && cDay.gameObject.activeSelf == corr) cDay.gameObject.SetActive(!corr);
            if (cNight && cNight.gameObject.activeSelf != corr) cNight.gameObject.SetActive(corr);
        }

        protected override void Animate(float dt)
        {
            if (root == null) return;
            // A zero or negative step still poses once at 1/60 s, so a paused rig is not left
            // unposed.
            if (dt <= 0f)
            {
                if (posed0 && qaSu < 0f) return;
                dt = 1f / 60f;
            }
            posed0 = true;
            // ShowU gives -1 when no show plays; a dying rig ignores any show.
            float bu = owner != null && !deadPose ? ElyTurn.ShowU(owner) : -1f;
            bool turning = bu >= 0f;
            poseAcc += dt;
            Player pl = Player.I;
            // Compares squared distances, so this means farther than 18 units (324 squared).
            bool far = pl != null && (pl.Pos - transform.position).sqrMagnitude > 18f * 18f;
            // Pose rate in beats per second: reduced quality takes the anim.elyHot setting, far
            // rigs that are not turning take anim.elyFar, and all others take anim.ely.
            float rdr = LodeQuality.Reduced ? LiveConfig.F("anim.elyHot", 15f, 10f, 60f)
                      : far && !turning ? LiveConfig.F("anim.elyFar", 30f, 10f, 60f)
                      : LiveConfig.F("anim.ely", 60f, 10f, 60f);
            // Between due beats the rig keeps its last pose while poseAcc grows.
            if (!AnimClock.Due(poseAcc, rdr, ref poseBeat, 0.07f)) return;
            // The step is the whole time since the last beat, capped at 0.1 s, so a long gap does
            // not overshoot the springs.
            dt = Mathf.Min(poseAcc, 0.1f); poseAcc = 0f;

            // The QA hold returns before Track, so travel and phase stay frozen.
            if (qaSu >= 0f) { QaPose(qaSu); return; }
            Track(dt);
            travel += speedNow * dt;

            bool nightForm = owner != null && owner.elyNight && !owner.elyUnturned;
            if (turning)
            {
                // For a turn to day the blend runs backward: at bu 0.25 su is 0.75, still mostly
                // night.
                float su = ElyTurn.ShowToNight(owner) ? bu : 1f - bu;
                lastSu = su;
                PoseFace(su, false);
                // The root rests and the kind motion is skipped for the whole show.
                root.localPosition = Vector3.zero;
                root.localRotation = Quaternion.identity;
                root.localScale = Vector3.one * scaleBase;
                top = Mathf.Lerp(spec.heightDay, spec.heightNight, su) * scaleBase;
                return;
            }
            if (deadPose)
            {
                // A rig that dies mid-turn keeps its last blend; otherwise it shows its rest form.
                if (lastSu > 0f && lastSu < 1f) PoseFace(lastSu, false);
                else PoseFace(nightForm ? 1f : 0f, true);
                Death(nightForm);
                return;
            }
            lastSu = -1f;
            PoseFace(nightForm ? 1f : 0f, true);
            float h = nightForm ? spec.heightNight : spec.heightDay;
            top = h * scaleBase;

            bool dawnstruck = owner != null && owner.elyDawnstruck;
            // A dawnstruck rig runs its gait and kind motion at 15% speed.
            float stun = dawnstruck ? 0.15f : 1f;
            // The gait rate is 8 × clamp01(speed/2 + 0.15) radians per second: 1.2 when standing
            // and the full 8 from a speed of 1.7 upward.
            phase += dt * stun * 8f * Mathf.Clamp01(speedNow / 2f + 0.15f);

            // Root offsets start at zero on every beat and gather the kind terms and shared terms
            // below.
            Vector3 rootPos = Vector3.zero, rootEul = Vector3.zero;
            switch (kind)
            {
                case EnemyKind.Skimstrider: Strider(dt * stun, nightForm, ref rootPos, ref rootEul); break;
                case EnemyKind.Gatekoi: Koi(dt * stun, nightForm, ref rootPos, ref rootEul); break;
                case EnemyKind.FerryWarden: Ferry(dt * stun, nightForm, ref rootPos, ref rootEul); break;
                // Every other kind, Lilyhippo included, takes the hippo motion.
                default: Hippo(dt * stun, nightForm, ref rootPos, ref rootEul); break;
            }

            // Shared: the stumble pitches forward and drops a little; going under lowers the
            // body (a dive goes deeper than a sink); surfacing bobs it up.
            float stumble = sLean.Step(trip * 18f, 3f, 0.4f, dt);
            rootEul.x += stumble;
            rootPos.y -= trip * 0.08f * h;
            // Offsets are in units of form height: with h 2, a full sink lowers the body by 1.1
            // and a full dive by 1.7.
            rootPos.y -= sink * 0.55f * h + dive * 0.85f * h;
            rootPos.y += surface * (0.2f + Mathf.Sin(t * 3f) * 0.05f) * h;
            // A fast sideways shake while dawnstruck.
            if (dawnstruck) rootEul.z += Mathf.Sin(t * 37f) * 0.8f;
            // The leap arc grows with the square of air: at air 0.5 and arcHeight 2.4 it is 0.6.
            float arc = air > 0f ? arcHeight * air * air : 0f;
            root.localPosition = rootPos + Vector3.up * arc;
            root.localRotation = Quaternion.Euler(rootEul);
            root.localScale = Vector3.one * scaleBase;
            // High in a leap or deep in a dive the rig reports no visual top.
            if (air > 0.5f || dive > 0.5f) top = 0f;
        }

        /// <summary>
        /// A negative index (a pivot the species lacks) is ignored. The rotation is multiplied on
        /// after the base rotation, so the angles act in the pivot's own frame.
        /// </summary>
        void Add(int i, Vector3 dpos, Vector3 deul)
        {
            if (i < 0) return;
            Transform p = piv[i];
            if (p == null) return;
            p.localPosition += dpos;
            if (deul != Vector3.zero) p.localRotation = p.localRotation * Quaternion.Euler(deul);
        }

        void Scale(int i, Vector3 mul)
        {
            if (i < 0) return;
            Transform p = piv[i];
            // Multiplies the current scale per axis, on top of the PoseFace scale.
            if (p != null) p.localScale = Vector3.Scale(p.localScale, mul);
        }

        // ------------------------------------------------- the four kinds ----

        void Strider(float dt, bool night, ref Vector3 rootPos, ref Vector3 rootEul)
        {
            // Movement weight reaches 1 at speed 4.
            float mv = Mathf.Clamp01(speedNow / 4f);
            float pr = Preparation, hi = StrikeWeight;
            // Day legs or night stilts; a form without them skips the stroke.
            int[] legs = night ? iStilts6 : iLegs6;
            if (legs != null)
                for (int i = 0; i < 6; i++)
                {
                    // Alternating tripods, half a stroke apart.
                    float ph = phase * 0.9f + ((i & 1) == 0 ? 0f : Mathf.PI);
                    float stroke = Mathf.Sin(ph) * 16f * mv;
                    // A leg lifts only while the cosine is positive, by up to 0.04. Preparation
                    // leans the legs by -12 degrees and a strike by +16.
                    Add(legs[i], new Vector3(0f, Mathf.Max(0f, Mathf.Cos(ph)) * 0.04f * mv, 0f), new Vector3(0f, stroke, -pr * 12f + hi * 16f));
                }
            float skim = Mathf.Sin(t * 2.2f + seed) * 0.03f;
            Add(iBody, new Vector3(0f, skim - pr * 0.08f, 0f), new Vector3(mv * 5f - pr * 8f + hi * 10f, 0f, -turn * 0.01f));
            // The parasol spins 40 degrees per second of t by day and stays still at night.
            Add(iParasol, Vector3.zero, new Vector3(Mathf.Sin(t * 1.4f) * 4f, t * 40f * (night ? 0f : 1f), 0f));
            Add(iCone, Vector3.zero, new Vector3(-pr * 20f + hi * 30f, 0f, 0f));
            Add(iMask, Vector3.zero, new Vector3(-pr * 10f, 0f, 0f));
        }

        void Koi(float dt, bool night, ref Vector3 rootPos, ref Vector3 rootEul)
        {
            // Movement weight reaches 1 at speed 5.
            float mv = Mathf.Clamp01(speedNow / 5f);
            float pr = Preparation, hi = StrikeWeight;
            float swim = Mathf.Sin(phase * 0.8f + seed);
            float bite = sJaw.Step(jawOpen * 28f - pr * 10f + hi * 18f, 4f, 0.5f, dt);
            if (!night)
            {
                Add(iBody, new Vector3(0f, Mathf.Sin(t * 1.6f) * 0.03f, 0f), new Vector3(0f, swim * 10f * (0.3f + mv), 0f));
                Add(iHead, Vector3.zero, new Vector3(-bite, -swim * 6f, 0f));
                if (iFins4 != null)
                    for (int i = 0; i < 4; i++)
                    {
                        float flap = sFin.Step(Mathf.Sin(t * 5f + i) * 12f * (0.4f + mv), 3f, 0.5f, dt);
                        // Fins 0 and 1 take the flap, fin 2 takes it mirrored, and fin 3 swings
                        // with the body's swim.
                        Add(iFins4[i], Vector3.zero, new Vector3(0f, 0f, i == 3 ? swim * 18f : (i == 2 ? -flap : flap)));
                    }
                // At air 1 the body pitches by 25 degrees.
                rootEul.x -= air * 25f;
                return;
            }
            // The night dragon walks on two leg pairs and its segments follow the head.
            Add(iHeadN >= 0 ? iHeadN : iHead, Vector3.zero, new Vector3(-bite, 0f, 0f));
            if (iSegs4 != null)
                for (int i = 0; i < 4; i++)
                    Add(iSegs4[i], new Vector3(0f, Mathf.Sin(phase * 0.8f - i * 0.7f) * 0.04f * mv, 0f), new Vector3(0f, Mathf.Sin(phase * 0.8f - i * 0.9f) * 9f * (0.3f + mv), 0f));
            Add(iLegsF, Vector3.zero, new Vector3(swim * 24f * mv, 0f, 0f));
            Add(iLegsH, Vector3.zero, new Vector3(-swim * 24f * mv, 0f, 0f));
            rootPos.y += Mathf.Abs(swim) * 0.05f * mv;
            rootEul.x -= air * 20f;
        }

        void Ferry(float dt, bool night, ref Vector3 rootPos, ref Vector3 rootEul)
        {
            // Movement weight reaches 1 at speed 3.
            float mv = Mathf.Clamp01(speedNow / 3f);
            float pr = Preparation, hi = StrikeWeight;
            // Poling: the arm reaches forward, plants and draws back once per stroke.
            float pole = Mathf.Sin(phase * 0.45f);
            float reach = sRear.Step(pole * 30f * (0.3f + mv) - pr * 40f + hi * 60f, 2.5f, 0.45f, dt);
            Add(iArmUp, Vector3.zero, new Vector3(-reach, 0f, 0f));
            Add(iArmLo, Vector3.zero, new Vector3(-reach * 0.5f, 0f, 0f));
            // The pole dips only in the positive half of the stroke.
            Add(iPole, new Vector3(0f, -Mathf.Max(0f, pole) * 0.1f * mv, 0f), new Vector3(reach * 0.3f, 0f, 0f));
            Add(iGaff, Vector3.zero, new Vector3(-pr * 30f + hi * 50f, 0f, 0f));
            // The hull rocks on the water.
            Add(iBody, new Vector3(0f, Mathf.Sin(t * 1.3f + seed) * 0.03f, 0f), new Vector3(Mathf.Sin(t * 0.9f) * 2f, 0f, Mathf.Sin(t * 1.1f) * 3f));
            Add(iProw, Vector3.zero, new Vector3(Mathf.Sin(t * 1.3f) * 2f, 0f, 0f));
            // The gag pulls the mask halves shut; unbound they part a little at night.
            float apart = night ? (1f - gag) * 14f : 0f;
            Add(iMaskL, Vector3.zero, new Vector3(0f, -apart, 0f));
            Add(iMaskR, Vector3.zero, new Vector3(0f, apart, 0f));
            // The lantern knob swells and flickers while the ferry is on offer.
            float g = 1f + glint * (0.25f + 0.1f * Mathf.Sin(t * 9f));
            Scale(iKnob, new Vector3(g, g, g));
        }

        void Hippo(float dt, bool night, ref Vector3 rootPos, ref Vector3 rootEul)
        {
            float mv = Mathf.Clamp01(speedNow / 3f);
            float pr = Preparation, hi = StrikeWeight;
            float walk = Mathf.Sin(phase * 0.6f);
            if (iLegs4 != null)
                for (int k = 0; k < 4; k++)
                {
                    // Diagonal pairs step together.
                    float s = (k == 0 || k == 3) ? walk : -walk;
                    // Rearing lifts the front legs (k < 2) by up to 40 degrees and tips the hind
                    // legs 10 degrees the other way.
                    Add(iLegs4[k], Vector3.zero, new Vector3(s * 22f * mv + (k < 2 ? -rear * 40f : rear * 10f), 0f, 0f));
                }
            float yawn = sJaw.Step(jawOpen * 38f, 3f, 0.5f, dt);
            Add(iJaw, Vector3.zero, new Vector3(yawn, 0f, 0f));
            float rise = sRear.Step(rear * 28f, 2.2f, 0.45f, dt);
            rootEul.x -= rise;
            // At the full rear target of 28 degrees the root rises by 0.25.
            rootPos.y += rise / 28f * 0.25f;
            // The idle head sway fades out as the movement weight reaches 1.
            Add(iHead, Vector3.zero, new Vector3(-yawn * 0.4f - rise * 0.3f + hi * 12f, Mathf.Sin(t * 0.7f) * 6f * (1f - mv), 0f));
            float bob = sBob.Step(Mathf.Abs(walk) * 0.05f * mv, 3f, 0.5f, dt);
            Add(iBody, new Vector3(0f, bob - pr * 0.05f, 0f), new Vector3(0f, 0f, walk * 2f * mv));
            Add(iEarL, Vector3.zero, new Vector3(0f, 0f, -8f + Mathf.Sin(t * 3f) * 6f));
            Add(iEarR, Vector3.zero, new Vector3(0f, 0f, 8f - Mathf.Sin(t * 3f + 1f) * 6f));
        }

        void Death(bool night)
        {
            // Smoothstep over 0.6 s: a deathT of 0.15 gives k 0.25, which eases to about 0.16; a
            // deathT of 0.3 gives 0.5.
            float k = Mathf.Clamp01(deathT / 0.6f);
            k = k * k * (3f - 2f * k);
            float h = night ? spec.heightNight : spec.heightDay;
            switch (kind)
            {
                case EnemyKind.Gatekoi:
                    // The koi turns belly up and settles.
                    root.localPosition = new Vector3(0f, -0.25f * h * k, 0f);
                    root.localRotation = Quaternion.Euler(0f, 0f, 170f * k);
                    break;
                case EnemyKind.Skimstrider:
                    root.localPosition = new Vector3(0f, -0.4f * h * k, 0f);
                    root.localRotation = Quaternion.Euler(20f * k, 0f, 12f * k);
                    break;
                // FerryWarden and the hippo sink and roll 75 degrees.
                default:
                    root.localPosition = new Vector3(0f, -0.35f * h * k, 0f);
                    root.localRotation = Quaternion.Euler(10f * k, 0f, 75f * k);
                    break;
            }
            root.localScale = Vector3.one * scaleBase;
        }

        /// Holds the form blend at su, with the root at rest.
        public void QaPose(float su)
        {
            // The cached form is used at either end: su 1.3 clamps to 1 and shows the stored night
            // pose. Values in between sample the tracks.
            PoseFace(Mathf.Clamp01(su), su <= 0f || su >= 1f);
            root.localPosition = Vector3.zero;
            root.localRotation = Quaternion.identity;
            root.localScale = Vector3.one * scaleBase;
        }
    }
}
