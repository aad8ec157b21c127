/*
 * Builds a hierarchy of pivots and authored parts from an ElySpec.Rig and poses it on each
 * animation tick for four enemy kinds, blending between a day form and a night form. Build creates
 * the pivots in spec order and caches each pivot's day and night frame, sampled from the pivot
 * track when it is long enough and otherwise the joint itself. It also weights the form-gated
 * parts and records named pivot indices through Name. Animate throttles itself, then either holds
 * a QA blend, samples the tracks while the owner is turning, plays a death pose, or resets to the
 * committed form's rest frame and layers the kind's procedural motion on top. Because PoseFace
 * rewrites every pivot first, the offsets added by Add and Scale do not pile up across ticks.
 */
namespace Jalsafen
{
    // One of these stands on every Ely meadow enemy. Built once from the enemy's
    // spec, then driven each frame: the species' idle, run, its signature
    // attack, and the walk the body does into its form change. Both forms are
    // built side by side and crossfaded.
    public sealed class ElyMeadowRig : FluidRig
    {
        /// <summary>
        /// Set on the first Animate call, so later zero-dt calls return early unless a QA pose is
        /// being held.
        /// </summary>
        bool elyPosed0;
        /// <summary>
        /// Public drivers read by the kind methods on every posed tick; within this class only ring
        /// is written, and Chime zeroes it after one use.
        /// </summary>
        public float crouch;
        public float air;
        public float spin;
        public float raise;
        public float pound;
        public float water;
        public float bow;
        public float shake;
        public float stand;
        public float sleep;
        public float ring;
        public bool silenced;

        Enemy owner;
        EnemyKind kind;
        ElySpec.Rig spec;
        ElyBody body;

        UnityEngine.Transform[] piv;            // animatables, created in this order
        UnityEngine.Vector3[] dP, nP;           // frame 0/1 pivot position
        UnityEngine.Vector3[] dE, nE;           // frame 0/1 pivot euler
        UnityEngine.Vector3[] dS, nS;           // frame 0/1 pivot scale
        UnityEngine.Transform[] part;           // form-gated parts
        UnityEngine.Vector3[] partBase;         // each part's authored local scale
        float[] partDay, partNight;             // unit drift weight per form
        bool[] partOn;                          // last visibility we set, to change once
        UnityEngine.Transform cDay, cNight;     // the corruption marks
        UnityEngine.Transform[] plates;         // mossward's misplaced burrs
        /// <summary>
        /// Added to the mallet's pound phase before wrapping, so two hares given different offsets
        /// strike out of step.
        /// </summary>
        float poundOffset;
        /// <summary>
        /// A random angle between 0 and about 2π, used only to shift the day puffseed's sway so
        /// that rigs built together do not sway in unison.
        /// </summary>
        float seed;
        // indices of parts reached by name, -1 if a species does not have one
        int iBody = -1, iHead = -1, iMask = -1, iEarL = -1, iEarR = -1,
            iMallet = -1, iPestle = -1, iBlades = -1, iShell = -1, iClapper = -1,
            iStalk = -1, iBurr = -1, iUrn = -1, iArmL = -1, iArmR = -1,
            iLegL = -1, iLegR = -1, iBirds = -1, iLegsLong = -1, iEyes = -1;
        /// <summary>
        /// Each stays null unless Name sees a matching mesh name, and any slot whose name never
        /// appears stays -1, which Add skips.
        /// </summary>
        int[] iFeet, iLegs6, iLegs4;            // the mesh's own names: foot0..3, n_leg0..5, leg_f/hl...

        /// <summary>
        /// Springs keep their state across ticks; sEarL, sShell and sMace each serve one form's
        /// motion by day and another's by night.
        /// </summary>
        Spring sBob;
        Spring sLean, sEarL, sEarR, sClap, sMace, sShell, sSquash, sStalk;

        float phase;            // walk cycle, advanced by speed
        float travel;           // distance this form has run
        float spinAngle;
        float poundPh;

        /// <summary>
        /// Collects real time between posed ticks; AnimClock.Due decides when enough has built up,
        /// and poseBeat is its running counter.
        /// </summary>
        float poseAcc;                  // the posing clock
        float top;                      // body height, for readers
        long poseBeat;
        bool tracks;
        bool partTracks;
        /// <summary>
        /// -1 outside a turn; during a turn it keeps the last blend so a death mid-turn can hold
        /// it.
        /// </summary>
        float lastSu = -1f;
        float scaleBase = 1f;
        public float VisualTop { get { return top; } }

        // ---------------------------------------------------------- Build ----

        public static ElyMeadowRig Build(UnityEngine.Transform parent, Enemy owner,
                                         ElySpec.Rig spec, float scale, bool corrupted)
        {
            // Parents the new object without keeping world position, then creates a root pivot
            // that carries the uniform scale.
            var go = new UnityEngine.GameObject("ElyMeadowRig");
            go.transform.SetParent(parent, false);
            var r = go.AddComponent<ElyMeadowRig>();
            r.owner = owner;
            r.kind = spec.kind;
            r.spec = spec;
            r.s = scale;
            r.scaleBase = scale;
            // Random.value is in [0,1], so seed lands between 0 and about 6.2832 radians.
            r.seed = UnityEngine.Random.value * 6.2832f;
            r.root = CreatureRig.Pivot(go.transform, UnityEngine.Vector3.zero, "root");
            r.root.localScale = UnityEngine.Vector3.one * scale;

            int np = spec.pivots != null ? spec.pivots.Length : 0;
            r.piv = new UnityEngine.Transform[np];
            r.dP = new UnityEngine.Vector3[np]; r.nP = new UnityEngine.Vector3[np];
            r.dE = new UnityEngine.Vector3[np]; r.nE = new UnityEngine.Vector3[np];
            r.dS = new UnityEngine.Vector3[np]; r.nS = new UnityEngine.Vector3[np];
            // Tracks are used only when the array holds at least 21 × 9 values per pivot; for
            // example, 4 pivots need 756 values.
            r.tracks = np > 0 && spec.pivotTrack != null &&
                       spec.pivotTrack.Length >= np * 21 * 9;

            for (int i = 0; i < np; i++)
            {
                var pv = spec.pivots[i];
                UnityEngine.Transform par = r.root;
                if (!string.IsNullOrEmpty(pv.parent))
                {
                    // Only earlier pivots are searched, so a parent must come before its child in
                    // spec.pivots; otherwise the child hangs from root.
                    for (int j = 0; j < i; j++)
                        if (spec.pivots[j].name == pv.parent) { par = r.piv[j]; break; }
                }
                r.piv[i] = CreatureRig.Pivot(par, pv.joint, pv.name);
                // Every field is indexed, so a short track is refused rather
                // than read past the end.
                if (r.tracks)
                {
                    // Caches the day (0) and night (1) ends of the track so that rest poses never
                    // resample it.
                    ElySpec.SamplePivot(ref spec, i, 0f, out r.dP[i], out r.dE[i], out r.dS[i]);
                    ElySpec.SamplePivot(ref spec, i, 1f, out r.nP[i], out r.nE[i], out r.nS[i]);
                }
                else
                {
                    // With no usable track, both forms share the joint position, zero rotation and
                    // unit scale.
                    r.dP[i] = r.nP[i] = pv.joint;
                    r.dE[i] = r.nE[i] = UnityEngine.Vector3.zero;
                    r.dS[i] = r.nS[i] = UnityEngine.Vector3.one;
                }
                r.Name(i, pv.name);
            }

            // Parts attach to the first pivot whose name matches pf.pivot and fall back to root
            // when none matches.
            int npart = spec.parts != null ? spec.parts.Length : 0;
            r.part = new UnityEngine.Transform[npart];
            r.partBase = new UnityEngine.Vector3[npart];
            r.partDay = new float[npart]; r.partNight = new float[npart];
            r.partOn = new bool[npart];
            r.partTracks = npart > 0 && spec.partTrack != null &&
                           spec.partTrack.Length >= npart * 21;
            for (int i = 0; i < npart; i++)
            {
                var pf = spec.parts[i];
                UnityEngine.Transform under = null;
                for (int j = 0; j < np; j++)
                    if (spec.pivots[j].name == pf.pivot) { under = r.piv[j]; break; }
                if (under == null) under = r.root;
                var p = ElyKit.PartAuthored(under, pf, spec.surface);
                r.part[i] = p;
                r.partBase[i] = p ? p.localScale : UnityEngine.Vector3.one;
                // Without part tracks, group 2 parts weigh 0 by day, group 1 parts weigh 0 by
                // night, and every other group weighs 1 in both forms.
                r.partDay[i] = r.partTracks ? ElySpec.SamplePart(ref spec, i, 0f)
                                            : pf.group == 2 ? 0f : 1f;
                r.partNight[i] = r.partTracks ? ElySpec.SamplePart(ref spec, i, 1f)
                                              : pf.group == 1 ? 0f : 1f;
                // Seeded from the real active state, so PoseFace calls SetActive only when
                // visibility actually changes.
                r.partOn[i] = p != null && p.gameObject.activeSelf;
            }

            // Corrupt runs after every pivot is named, because it picks its parents through iMask,
            // iHead, iShell and iEyes.
            if (corrupted) r.Corrupt();

            r.body = owner != null ? ElyKit.BodyOf(owner) : go.GetComponentInParent<ElyBody>();
            if (r.body != null) r.body.tracked = true;

            r.top = spec.heightDay * scale;
            // The first pose uses the committed form's rest frame: night only when the owner is in
            // night form and not unturned.
            r.PoseFace(owner != null && owner.elyNight && !owner.elyUnturned ? 1f : 0f,
                       rest: true);
            return r;
        }

        // Name every part this rig poses explicitly, so a missing part is
        // nothing and not a guess.
        void Name(int i, string n)
        {
            // Records the index of each pivot the kind methods address; names that match no case
            // leave the index at -1.
            switch (n)
            {
                case "body": iBody = i; break;
                case "head": iHead = i; break;
                case "mask": iMask = i; break;
                case "earl": iEarL = i; break;
                case "earr": iEarR = i; break;
                case "d_mallet": iMallet = i; break;
                case "n_pestle": iPestle = i; break;
                case "n_earblades": iBlades = i; break;
                case "shell": iShell = i; break;
                case "clapper": iClapper = i; break;
                case "stalk": iStalk = i; break;
                case "burr": iBurr = i; break;
                case "urn": iUrn = i; break;
                case "arml": iArmL = i; break;
                case "armr": iArmR = i; break;
                case "legl": iLegL = i; break;
                case "legr": iLegR = i; break;
                case "d_birds": iBirds = i; break;
                case "n_legs_long": iLegsLong = i; break;
                // "legs" counts as the long limb only for puffseed; for other kinds it is ignored
                // here.
                case "legs":                        // puffseed: one limb
                    if (kind == EnemyKind.Puffseed) iLegsLong = i;
                    break;
                case "eyes": case "n_eyes": iEyes = i; break;
            }
            // Every name is also tested against the numbered patterns after the switch. "foot2"
            // gives k = 2; a non-digit fifth character gives k outside 0..3 and is dropped.
            if (n.Length == 5 && n.StartsWith("foot", System.StringComparison.Ordinal))
            {
                if (iFeet == null) { iFeet = new int[] { -1, -1, -1, -1 }; }
                int k = n[4] - '0';
                if (k >= 0 && k < 4) iFeet[k] = i;
            }
            // "n_leg4" gives k = 5th-index digit 4; as with feet, only digits 0 to 5 are stored.
            if (n.Length == 6 && n.StartsWith("n_leg", System.StringComparison.Ordinal))
            {
                if (iLegs6 == null) { iLegs6 = new int[] { -1, -1, -1, -1, -1, -1 }; }
                int k = n[5] - '0';
                if (k >= 0 && k < 6) iLegs6[k] = i;
            }
            // Five-letter names starting with "leg" and a fourth letter f or h map front to slots
            // 0–1 and hind to slots 2–3, with l as +0 and anything else as +1; "leghr" lands in
            // slot 3.
            if (n.Length == 5 && n.StartsWith("leg", System.StringComparison.Ordinal))     // leg_f/hl, leg_f/hr
                if (n[3] == 'f' || n[3] == 'h')
                {
                    if (iLegs4 == null) iLegs4 = new[] { -1, -1, -1, -1 };
                    iLegs4[(n[3] == 'f' ? 0 : 2) + (n[4] == 'l' ? 0 : 1)] = i;
                }
        }

        /// <summary>
        /// The ribbon's parent is chosen as mask, then head, then shell, then root; the eye uses
        /// the eyes pivot when present, otherwise that same parent.
        /// </summary>
        void Corrupt()
        {
            // one Ely ribbon and one Ely eye on the form
            UnityEngine.Transform parent =
                iMask >= 0 ? piv[iMask] : iHead >= 0 ? piv[iHead] : iShell >= 0 ? piv[iShell] : root;
            // Ribbon width depends on kind: 0.26 for puffseed, 0.66 for mossward, and 0.42 for the
            // others.
            float rw = kind == EnemyKind.Puffseed ? 0.26f
                     : kind == EnemyKind.Mossward ? 0.66f : 0.42f;
            cDay = ElyKit.Part(parent, "ely_corrupt_ribbon", 1f, "obsidian",
                               new UnityEngine.Vector3(rw, 0.05f, 0.05f),
                               new UnityEngine.Vector3(0f, 0.02f, 0.06f));
            UnityEngine.Transform eyeAt = iEyes >= 0 ? piv[iEyes] : parent;
            cNight = ElyKit.Part(eyeAt, "ely_corrupt_eye4", 1f, "core",
                                 new UnityEngine.Vector3(0.05f, 0.05f, 0.02f),
                                 new UnityEngine.Vector3(0f, -0.08f, 0.03f));
        }

        // ---------------------------------------------------------- Pose -----

        // Position and part presence taken from both forms. At rest the
        // committed form's frame is used as is; otherwise the tracks are
        // sampled at su.
        void PoseFace(float su, bool rest)
        {
            // At rest the blend is cut at 0.5, so su = 0.5 already selects the night frame.
            bool night = su >= 0.5f;
            for (int i = 0; i < piv.Length; i++)
            {
                UnityEngine.Transform p = piv[i];
                if (p == null) continue;
                UnityEngine.Vector3 pos, eul, scl;
                // Sampling happens only mid-turn with tracks; otherwise the cached day or night
                // frame is copied, so every pivot is fully overwritten on each call.
                if (rest || !tracks)
                {
                    pos = night ? nP[i] : dP[i];
                    eul = night ? nE[i] : dE[i];
                    scl = night ? nS[i] : dS[i];
                }
                else ElySpec.SamplePivot(ref spec, i, su, out pos, out eul, out scl);
                p.localPosition = pos;
                p.localRotation = UnityEngine.Quaternion.Euler(eul);
                p.localScale = scl;
            }

            // A drifting part is shown for exactly as long as it has any weight.
            for (int i = 0; i < part.Length; i++)
            {
                UnityEngine.Transform p = part[i];
                if (p == null) continue;
                float w = rest || !partTracks
                    ? (night ? partNight[i] : partDay[i])
                    : ElySpec.SamplePart(ref spec, i, su);
                // A weight of 0.001 or less hides the part. Above that, the scale is the authored
                // scale times the weight, so w = 0.5 halves the part.
                bool on = w > 0.001f;
                if (on != partOn[i]) { partOn[i] = on; p.gameObject.SetActive(on); }
                if (on) p.localScale = partBase[i] * w;
            }

            // The corruption marks switch at the spec's flash point, or at 0.6
            // when the spec has none.
            bool corr = su >= (spec.flash > 0.3f ? spec.flash : 0.6f);
            if (cDay  && cDay.gameObject.activeSelf == corr)  cDay.gameObject.SetActive(!corr);
            if (cNight && cNight.gameObject.activeSelf != corr) cNight.gameObject.SetActive(corr);
        }

        protected override void Animate(float dt)
        {
            if (root == null) return;
            // With zero or negative dt the rig still poses once (or keeps holding a QA pose),
            // using a 1/60 step.
            if (dt <= 0f)
            {
                if (elyPosed0 && qaSu < 0f) return;
                dt = 1f / 60f;
            }
            elyPosed0 = true;
            // bu is -1 when there is no owner or during the death pose; otherwise ElyTurn supplies
            // it, and a value of 0 or more means a turn is on.
            float bu = owner != null && !deadPose ? ElyTurn.ShowU(owner) : -1f;
            bool turning = bu >= 0f;
            poseAcc += dt;
            Player pl = Player.I;
            // Distance is compared squared: beyond 18 units means sqrMagnitude above 324.
            bool far = pl != null &&
                       (pl.Pos - transform.position).sqrMagnitude > 18f * 18f;
            // The reduced-quality rate wins first, then the far rate (never while turning), then
            // the default rate.
            float rdr = LodeQuality.Reduced ? LiveConfig.F("anim.elyHot", 15f, 10f, 60f)
                      : far && !turning ? LiveConfig.F("anim.elyFar", 30f, 10f, 60f)
                      : LiveConfig.F("anim.ely", 60f, 10f, 60f);
            // When the clock is not due, time keeps collecting in poseAcc and nothing is posed.
            if (!AnimClock.Due(poseAcc, rdr, ref poseBeat, 0.07f)) return;
            // The step is the time collected since the last pose, capped at 0.1 so that a long
            // pause cannot cause a large jump in springs or phases.
            dt = UnityEngine.Mathf.Min(poseAcc, 0.1f); poseAcc = 0f;

            // A QA pose takes priority and skips tracking and travel entirely.
            if (qaSu >= 0f)
            {
                QaPose(qaSu);
                return;
            }
            Track(dt);
            travel += speedNow * dt;

            bool nightForm = owner != null && owner.elyNight && !owner.elyUnturned;
            if (turning)
            {
                // su always runs from day (0) to night (1); when turning back to day, bu 0.3 gives
                // su 0.7.
                float su = ElyTurn.ShowToNight(owner) ? bu : 1f - bu;
                lastSu = su;
                PoseFace(su, rest: false);
                root.localPosition = UnityEngine.Vector3.zero;
                root.localRotation = UnityEngine.Quaternion.identity;
                root.localScale = UnityEngine.Vector3.one * scaleBase;
                // Height blends with su; for example, heightDay 1, heightNight 2, su 0.25 and
                // scaleBase 1.5 give top = 1.25 × 1.5 = 1.875.
                top = UnityEngine.Mathf.Lerp(spec.heightDay, spec.heightNight, su) * scaleBase;
                return;
            }
            // The death pose starts from the same rest or blended frame before Death moves the
            // root, so its Scale calls multiply a fresh pose.
            if (deadPose)
            {
                // A body that died mid turn keeps the blend it had.
                if (lastSu > 0f && lastSu < 1f)
                    PoseFace(lastSu, rest: false);
                else
                    PoseFace(nightForm ? 1f : 0f, rest: true);
                Death(lastSu > 0f && lastSu < 1f
                    ? lastSu >= (spec.flash > 0.3f ? spec.flash : 0.6f)
                    : nightForm);
                return;
            }
            // Clearing lastSu here means only a death that directly follows a turning tick keeps a
            // blend.
            lastSu = -1f;
            // This rest pose must come before the kind method, because Add and Scale work on top
            // of whatever the pivots hold.
            PoseFace(nightForm ? 1f : 0f, rest: true);
            top = (nightForm ? spec.heightNight : spec.heightDay) * scaleBase;

            bool dawnstruck = owner != null && owner.elyDawnstruck;
            // Dawnstruck slows both the walk phase and the dt given to the kind methods to 15%.
            float stun = dawnstruck ? 0.15f : 1f;
            float rate = kind == EnemyKind.Chimeback ? (nightForm ? 10.5f : 7.5f)
                       : kind == EnemyKind.Mossward  ? 5.5f : 9f;
            // The speed factor is speedNow/2 + 0.15, clamped to [0,1]: 0.15 when still and 1 from
            // about 1.7 upward. A night chimeback at speed 1 advances 10.5 × 0.65 ≈ 6.8 per
            // second.
            phase += dt * stun * rate * UnityEngine.Mathf.Clamp01(speedNow / 2f + 0.15f);

            UnityEngine.Vector3 rootPos = UnityEngine.Vector3.zero;
            UnityEngine.Vector3 rootEul = UnityEngine.Vector3.zero;
            float squash = 0f;

            switch (kind)
            {
                case EnemyKind.Puffseed:     Puff(dt * stun, nightForm, ref rootPos, ref rootEul, ref squash); break;
                case EnemyKind.Mochihare:    Hare(dt * stun, nightForm, ref rootPos, ref rootEul, ref squash); break;
                case EnemyKind.Chimeback:    Chime(dt * stun, nightForm, ref rootPos, ref rootEul, ref squash); break;
                case EnemyKind.Mossward:     Moss(dt * stun, nightForm, ref rootPos, ref rootEul, ref squash); break;
            }

            // Dawnstruck adds a fast side shake of up to 0.8 degrees on top of the kind's roll.
            if (dawnstruck) rootEul.z += UnityEngine.Mathf.Sin(t * 37f) * 0.8f;

            // Spin advances the angle, wrapped at 360; without spin, or while dawnstruck, the
            // angle returns to 0 at up to 720 degrees per second.
            spinAngle = spin > 0f && !dawnstruck
                ? UnityEngine.Mathf.Repeat(spinAngle + spin * dt, 360f)
                : UnityEngine.Mathf.MoveTowardsAngle(spinAngle, 0f, 720f * dt);
            rootEul.y += spinAngle;

            // The lift grows with the square of air: arcHeight 14 and air 0.5 give 3.5.
            float armc = air > 0f ? arcHeight * air * air : 0f;
            root.localPosition = rootPos + UnityEngine.Vector3.up * armc;
            root.localRotation = UnityEngine.Quaternion.Euler(rootEul);
            // Squash widens by half of what it takes off the height: squash 0.2 gives 1.1 across
            // and 0.8 tall; a negative squash stretches instead.
            float sxz = 1f + squash * 0.5f;
            float sy = 1f - squash;
            root.localScale = new UnityEngine.Vector3(sxz, sy, sxz) * scaleBase;
            // While air is above 0.5, top reads 0.
            if (air > 0.5f) top = 0;
        }

        /// <summary>
        /// The rotation is multiplied on the right, so deul turns around the pivot's own posed
        /// axes. Index -1 and destroyed pivots are skipped.
        /// </summary>
        void Add(int i, UnityEngine.Vector3 dpos, UnityEngine.Vector3 deul)
        {
            if (i < 0) return;
            UnityEngine.Transform p = piv[i];
            if (p == null) return;
            p.localPosition += dpos;
            if (deul != UnityEngine.Vector3.zero)
                p.localRotation = p.localRotation * UnityEngine.Quaternion.Euler(deul);
        }

        /// <summary>
        /// Multiplies the current local scale per axis, so it stacks on the rest scale that
        /// PoseFace just set.
        /// </summary>
        void Scale(int i, UnityEngine.Vector3 mul)
        {
            if (i < 0) return;
            UnityEngine.Transform p = piv[i];
            if (p != null) p.localScale = UnityEngine.Vector3.Scale(p.localScale, mul);
        }

        // ------------------------------------------------- the four kinds ----

        void Puff(float dt, bool night, ref UnityEngine.Vector3 rootPos,
                  ref UnityEngine.Vector3 rootEul, ref float sq)
        {
            // Full movement weight is reached at speed 5; the day form's motion fades as sleep
            // rises toward 1.
            float mv = UnityEngine.Mathf.Clamp01(speedNow / 5f);
            float pr = Preparation;
            float hi = StrikeWeight;

            if (!night)
            {
                float sleep = this.sleep;
                float sway = (UnityEngine.Mathf.Sin(t * 0.6f * 6.2832f + seed) * 0.09f + 0.05f) * (1f - sleep);
                float bob = UnityEngine.Mathf.Abs(UnityEngine.Mathf.Sin(phase * 0.5f)) * 0.22f * mv * (1f - sleep);
                // The squash spring targets 0.12 only while the bob is near its floor and the seed
                // is moving, giving a small landing squash.
                float squash = sSquash.Step(bob < 0.03f && mv > 0.2f ? 0.12f : 0f, 3f, 0.4f, dt);
                float snore = UnityEngine.Mathf.Sin(t * 1.9f) * 0.025f * sleep;
                Add(iBody, new UnityEngine.Vector3(0f, sway + bob - sleep * 0.1f, 0f),
                           new UnityEngine.Vector3(mv * 8f - pr * 6f, 0f, UnityEngine.Mathf.Sin(t * 0.6f * 6.2832f) * 5f * (1f - sleep) - turn * 0.01f));
                Scale(iBody, new UnityEngine.Vector3(1f + squash * 0.6f + pr * 0.12f + snore, 1f - squash + pr * 0.15f + snore, 1f + squash * 0.6f + pr * 0.12f + snore));
                Add(iLegsLong, new UnityEngine.Vector3(0f, bob * 0.6f - sleep * 0.05f, 0f),
                               new UnityEngine.Vector3(UnityEngine.Mathf.Sin(phase) * 22 * mv, 0, 0));
                Add(iMask, UnityEngine.Vector3.zero, new UnityEngine.Vector3(sleep * 18f, 0f, 0f));
                // A strike stretches the root: hi = 1 gives sq = -0.1, so the root is 0.95 wide
                // and 1.1 tall.
                sq = hi * -0.1f;
                return;
            }

            // The night form rolls: the burr turns by a fixed step per stride.
            float path = travel / 0.37f;
            int leg = UnityEngine.Mathf.FloorToInt(path);
            float frac = path - leg;
            float planted = frac > 0.86f ? (frac - 0.86f) / 0.14f : 0f;

            // Travel 1.0 gives path 2.70 with no turning, so roll = 120. Travel 1.1 gives frac
            // 0.973, planted 0.81, so roll ≈ 168.
            float roll = UnityEngine.Mathf.Repeat((leg + planted) * 60f, 360f);
            // The hop peaks at mid-stride and reaches its full 0.08 from speed 1.5 upward.
            float hop = UnityEngine.Mathf.Sin(frac * UnityEngine.Mathf.PI) * 0.08f * UnityEngine.Mathf.Clamp01(speedNow / 1.5f);
            float lean = sLean.Step(UnityEngine.Mathf.Clamp(-turn * 0.02f, -14f, 14f), 4f, 0.5f, dt);

            Add(iBurr, new UnityEngine.Vector3(0f, hop + raise * 0.12f, 0f), new UnityEngine.Vector3(roll, 0f, lean));
            Scale(iBurr, UnityEngine.Vector3.one * (1f + pr * 0.12f));
            // When it stops, the seed wobbles in place.
            if (speedNow < 0.4f)
                Add(iBurr, UnityEngine.Vector3.zero, new UnityEngine.Vector3(UnityEngine.Mathf.Sin(t * 2.3f) * 4f, UnityEngine.Mathf.Sin(t * 0.7f) * 12f, 0));
        }

        void Hare(float dt, bool night, ref UnityEngine.Vector3 rootPos,
                  ref UnityEngine.Vector3 rootEul, ref float sq)
        {
            // Full movement weight is reached at speed 6; bound runs at 0.55 of the phase rate.
            float mv = UnityEngine.Mathf.Clamp01(speedNow / 6f);
            float pr = Preparation;
            float hi = StrikeWeight;

            if (!night)
            {
                float bound = UnityEngine.Mathf.Sin(phase * 0.55f);
                float up = UnityEngine.Mathf.Abs(bound) * 0.42f * mv;
                // legs takes the sign of bound, so it flips at each bound and drives the ear swing
                // and a slight body stretch.
                float legs = UnityEngine.Mathf.Cos(phase * 0.55f) * UnityEngine.Mathf.Sign(bound) * mv;
                // A 0.16 landing squash is targeted only near the ground while moving.
                float squash = sSquash.Step(up < 0.05f && mv > 0.2f ? 0.16f : 0f, 4f, 0.4f, dt);

                rootPos.y += up;
                Scale(iBody, new UnityEngine.Vector3(1f + squash * 0.5f, 1f - squash + UnityEngine.Mathf.Clamp01(legs) * 0.08f, 1f + squash * 0.5f));

                float earL = sEarL.Step(-legs * 22f - squash * 30f + crouch * 25f, 3f, 0.3f, dt);
                float earR = sEarR.Step(-legs * 22f - squash * 30f + crouch * 25f, 2.8f, 0.3f, dt);
                Add(iEarL, UnityEngine.Vector3.zero, new UnityEngine.Vector3(earL, 0f, -4f));
                Add(iEarR, UnityEngine.Vector3.zero, new UnityEngine.Vector3(earR, 0f, 4f));
                // Front slots 0–1 swing by -28 and hind slots 2–3 by +28 once up reaches 0.25, so
                // the pairs spread apart in the air.
                if (iLegs4 != null)
                    for (int k = 0; k < 4; k++)
                        Add(iLegs4[k], UnityEngine.Vector3.zero, new UnityEngine.Vector3(((k < 2) ? -1f : 1f) * UnityEngine.Mathf.Clamp01(up * 4f) * 28f, 0f, 0f));

                // The tamping mallet: hangs at rest, rises, and drives down.
                float drive = 0f;
                // The mallet pounds only while pound is above 0.01 and the hare is nearly still;
                // otherwise poundPh holds where it was.
                if (pound > 0.01f && mv < 0.2f)
                {
                    poundPh += dt * poundRate;
                    float ph = UnityEngine.Mathf.Repeat(poundPh + poundOffset, 1f);
                    // Each unit of poundPh is one cycle, 1.2 s at the default poundRate. The
                    // mallet rises to -85 by 0.6, then drives to +30 by 1. For example, ph 0.3
                    // gives about -60 and ph 0.7 gives -27.5.
                    drive = ph < 0.6f
                        ? -UnityEngine.Mathf.Sin(ph / 0.6f * UnityEngine.Mathf.PI * 0.5f) * 85f
                        : -85f + UnityEngine.Mathf.Sqrt((ph - 0.6f) / 0.4f) * 115f;
                    drive *= pound;
                    if (ph > 0.9f) rootEul.x += 4f * pound;   // a little back-snap on landing
                }
                // Preparation pulls the mallet back and strike weight throws it forward, whether
                // or not pounding is on.
                drive += -pr * 95f + hi * 120f;
                Add(iMallet, UnityEngine.Vector3.zero, new UnityEngine.Vector3(0f, 0f, drive));
                Add(iHead, UnityEngine.Vector3.zero, new UnityEngine.Vector3(-pr * 6f + hi * 10f, 0f, 0f));
                return;
            }

            float run = UnityEngine.Mathf.Sin(phase * 0.7f);
            // Crouch lowers and pitches the night root and also reaches the long leg and the root
            // squash below.
            rootPos.y += UnityEngine.Mathf.Abs(run) * 0.12f * mv - crouch * 0.38f;
            rootEul.x += mv * 6f + crouch * 12f - pr * 10f + hi * 14f;
            // sEarL drives the ear blades by night, since the day ears are not posed in this form.
            float up2 = sEarL.Step(mv * 26f + run * 6f, 5f, 0.5f, dt);
            Add(iBlades, UnityEngine.Vector3.zero, new UnityEngine.Vector3(up2, 0f, 0f));
            if (iLegs4 != null)
            {
                // Only the hind slots (2 and 3) swing by night, in opposite directions.
                Add(iLegs4[2], UnityEngine.Vector3.zero, new UnityEngine.Vector3(run * 30f * mv, 0f, 0f));
                Add(iLegs4[3], UnityEngine.Vector3.zero, new UnityEngine.Vector3(-run * 30f * mv, 0f, 0f));
            }
            Add(iLegsLong, new UnityEngine.Vector3(0f, -crouch * 0.12f, 0f), new UnityEngine.Vector3(run * 18f * mv, 0f, 0f));
            // The pestle darts back on preparation and forward on strike, smoothed by sMace.
            float dart = sMace.Step(-UnityEngine.Mathf.Abs(run) * 8f * mv - pr * 35f + hi * 55f, 4f, 0.45f, dt);
            Add(iPestle, UnityEngine.Vector3.zero, new UnityEngine.Vector3(dart, 0f, 0f));
            sq = crouch * 0.12f;
        }

        void Chime(float dt, bool night, ref UnityEngine.Vector3 rootPos,
                   ref UnityEngine.Vector3 rootEul, ref float sq)
        {
            // Full movement weight is reached at speed 2.5; the clapper is handled before the form
            // split, so it moves in both forms.
            float mv = UnityEngine.Mathf.Clamp01(speedNow / 2.5f);
            float pr = Preparation;
            float hi = StrikeWeight;

            // A ring kicks the clapper once and is consumed.
            if (ring > 0f) { sClap.Kick(ring * 220f); ring = 0f; }
            // Silenced: the clapper settles still.
            float clap = silenced
                ? sClap.Step(0f, 6f, 1f, dt)
                : sClap.Step(UnityEngine.Mathf.Sin(t * 1.3f) * 4f + (night ? -mv * 10f : mv * 8f), 2f, 0.25f, dt);
            Add(iClapper, UnityEngine.Vector3.zero, new UnityEngine.Vector3(clap, 0f, 0f));

            if (!night)
            {
                if (iFeet != null)
                    for (int i = 0; i < 4; i++)
                    {
                        // Feet are staggered by 1.1 radians each and cycle faster with movement;
                        // only the upper half of the sine lifts a foot, by up to 0.035.
                        float ph = t * 1.2f * 6.2832f * (0.5f + mv) - i * 1.1f;
                        Add(iFeet[i], new UnityEngine.Vector3(0f, UnityEngine.Mathf.Max(0f, UnityEngine.Mathf.Sin(ph)) * 0.035f, UnityEngine.Mathf.Sin(ph) * 0.02f * mv), UnityEngine.Vector3.zero);
                    }
                float dip = sStalk.Step(UnityEngine.Mathf.Sin(t * 0.9f) * 9f - mv * 12f + pr * 14f, 2.5f, 0.3f, dt);
                Add(iStalk, UnityEngine.Vector3.zero, new UnityEngine.Vector3(dip, UnityEngine.Mathf.Sin(t * 0.55f) * 14f, 0f));
                float shell = sShell.Step(mv * 3f - pr * 8f + hi * 12f, 2f, 0.35f, dt);
                Add(iShell, new UnityEngine.Vector3(0f, UnityEngine.Mathf.Sin(t * 1.2f * 6.2832f) * 0.012f, 0f),
                            new UnityEngine.Vector3(shell, 0f, UnityEngine.Mathf.Sin(t * 0.8f) * 1.5f));
                return;
            }

            // The night walk: six legs in two alternating sets.
            float raise = this.raise * 0.5f - hi * 0.12f;
            if (iLegs6 != null)
                for (int i = 0; i < 6; i++)
                {
                    // Even and odd legs are π apart, so each set lifts while the other is planted.
                    float ph = phase * 0.55f + ((i & 1) == 0 ? 0f : UnityEngine.Mathf.PI);
                    float hop = UnityEngine.Mathf.Max(0f, UnityEngine.Mathf.Sin(ph)) * 0.16f * mv;
                    Add(iLegs6[i], new UnityEngine.Vector3(0f, hop + raise * 0.9f, 0f), new UnityEngine.Vector3(UnityEngine.Mathf.Cos(ph) * 9f * mv, 0, 0));
                }
            // sShell also drives the day shell; by night it gives a small side rock that also
            // leans with turn.
            float foot = sShell.Step(UnityEngine.Mathf.Sin(phase * 0.55f) * 3.5f * mv - turn * 0.01f, 2f, 0.35f, dt);
            Add(iShell, new UnityEngine.Vector3(0f, raise + UnityEngine.Mathf.Abs(UnityEngine.Mathf.Sin(phase * 0.55f)) * 0.04f * mv, 0f),
                        new UnityEngine.Vector3(foot * 0.5f, 0f, foot));
            sq = hi * 0.06f;
        }

        void Moss(float dt, bool night, ref UnityEngine.Vector3 rootPos,
                  ref UnityEngine.Vector3 rootEul, ref float sq)
        {
            // Full movement weight is reached at speed 2.6; the springed lope rolls the body in
            // both forms.
            float mv = UnityEngine.Mathf.Clamp01(speedNow / 2.6f);
            float pr = Preparation;
            float hi = StrikeWeight;
            float lope = UnityEngine.Mathf.Sin(phase * 0.5f);
            float lope2 = sBob.Step(lope * 3f * mv, 2f, 0.5f, dt);

            if (!night)
            {
                // The day body rises with whichever is greater, stand or movement.
                float rise = UnityEngine.Mathf.Max(stand, mv);
                Add(iBody, new UnityEngine.Vector3(0f, rise * 0.18f - water * 0.05f, 0f),
                           new UnityEngine.Vector3(bow * 24f + water * 6f - pr * 8f + hi * 10f, 0f, lope2));
                Add(iHead, UnityEngine.Vector3.zero,
                           new UnityEngine.Vector3(bow * 22f + water * 12f, shake * UnityEngine.Mathf.Sin(t * 14f) * 16f, 0f));
                // Preparation lifts the urn and tips it back by 75 degrees; water tilts it forward
                // and nudges it ahead.
                Add(iUrn, new UnityEngine.Vector3(0f, rise * 0.12f + pr * 0.5f, water * 0.08f),
                          new UnityEngine.Vector3(water * 38f - pr * 75f + hi * 40f, 0f, 0f));
                Add(iArmL, UnityEngine.Vector3.zero, new UnityEngine.Vector3(water * 18f - pr * 45f + hi * 25f, 0f, 0f));
                Add(iArmR, UnityEngine.Vector3.zero, new UnityEngine.Vector3(water * 18f - pr * 45f + hi * 25f, 0f, 0f));
                Add(iLegL, new UnityEngine.Vector3(0f, rise * 0.1f, 0f), new UnityEngine.Vector3(lope * 12f * mv, 0f, 0f));
                Add(iLegR, new UnityEngine.Vector3(0f, rise * 0.1f, 0f), new UnityEngine.Vector3(-lope * 12f * mv, 0f, 0f));
                Add(iBirds, new UnityEngine.Vector3(0f, UnityEngine.Mathf.Abs(UnityEngine.Mathf.Sin(t * 3.1f)) * 0.03f, 0f),
                            new UnityEngine.Vector3(0f, UnityEngine.Mathf.Sin(t * 0.8f) * 25f, 0f));
                return;
            }

            // A sixth power keeps the dip near zero except at lope peaks: |lope| 1 with mv 1 gives
            // -0.07, while |lope| 0.7 gives only about -0.008.
            float wobble = -UnityEngine.Mathf.Pow(UnityEngine.Mathf.Abs(lope), 6f) * 0.07f * mv;
            Add(iBody, new UnityEngine.Vector3(0f, wobble, 0f), new UnityEngine.Vector3(mv * 4f - pr * 10f + hi * 16f, 0f, lope2));
            // By night the urn's rotation goes through a spring, so a wind-up and strike reach it
            // smoothed.
            float lift = sMace.Step(-mv * 6f - pr * 80f + hi * 70f, 2f, 0.4f, dt);
            Add(iUrn, new UnityEngine.Vector3(0f, pr * 0.6f - hi * 0.2f, 0f), new UnityEngine.Vector3(lift, 0f, 0f));
            Add(iArmL, UnityEngine.Vector3.zero, new UnityEngine.Vector3(-pr * 50f + hi * 30f, 0f, 0f));
            Add(iArmR, UnityEngine.Vector3.zero, new UnityEngine.Vector3(-pr * 50f + hi * 30f, 0f, 0f));
            Add(iLegL, UnityEngine.Vector3.zero, new UnityEngine.Vector3(lope * 14f * mv, 0f, 0f));
            Add(iLegR, UnityEngine.Vector3.zero, new UnityEngine.Vector3(-lope * 14f * mv, 0f, 0f));
            Add(iHead, UnityEngine.Vector3.zero, new UnityEngine.Vector3(0f, shake * UnityEngine.Mathf.Sin(t * 14f) * 12f, 0f));
            sq = hi * 0.05f;
        }

        // --------------------------------------------------------- death -----

        void Death(bool night)
        {
            // Smoothstep over 0.6 s: deathT 0.15 gives k ≈ 0.156, 0.3 gives 0.5, and from 0.6
            // onward k stays 1.
            float k = UnityEngine.Mathf.Clamp01(deathT / 0.6f);
            k = k * k * (3f - 2f * k);
            float h = night ? spec.heightNight : spec.heightDay;
            switch (kind)
            {
                case EnemyKind.Puffseed:
                    // The day puffseed body shrinks toward 0.001 rather than zero.
                    if (!night) Scale(iBody, UnityEngine.Vector3.one * UnityEngine.Mathf.Max(0.001f, 1f - k));
                    root.localPosition = new UnityEngine.Vector3(0, -0.15f * k, 0);
                    root.localRotation = UnityEngine.Quaternion.Euler(night ? 30 * k : 0, 0, night ? 22 * k : 0);
                    break;
                case EnemyKind.Mochihare:
                    root.localPosition = new UnityEngine.Vector3(0, -h * 0.1f * k, 0);
                    root.localRotation = UnityEngine.Quaternion.Euler(-12 * k, 0, 70 * k);
                    if (night) Scale(iBody, new UnityEngine.Vector3(1, UnityEngine.Mathf.Lerp(1f, 0.62f, k), 1));
                    break;
                case EnemyKind.Chimeback:
                    root.localPosition = new UnityEngine.Vector3(0, night ? -0.9f * k : -0.1f * k, 0);
                    root.localRotation = UnityEngine.Quaternion.Euler(0, 0, night ? 8 * k : 80 * k);
                    // By night the chimeback lowers its root by 0.9 while its six leg pivots rise
                    // by 0.5.
                    if (night && iLegs6 != null)
                        for (int i = 0; i < 6; i++) Add(iLegs6[i], new UnityEngine.Vector3(0, 0.5f * k, 0), UnityEngine.Vector3.zero);
                    break;
                // Mossward and any other kind share this sink-and-tip pose.
                default:
                    root.localPosition = new UnityEngine.Vector3(0, -0.55f * k, 0);
                    root.localRotation = UnityEngine.Quaternion.Euler(14 * k, 0, 0);
                    break;
            }
            // The squash scale is never applied here; the root keeps only its base scale.
            root.localScale = UnityEngine.Vector3.one * scaleBase;
        }

        // ------------------------------------------------------- extras ------

        public float arcHeight = 14f;
        /// <summary>
        /// At 5/6 cycles per second, one pound takes 1.2 seconds.
        /// </summary>
        public float poundRate = 5f / 6f;
        /// <summary>
        /// Any value of 0 or more makes Animate hold QaPose at that blend instead of normal posing.
        /// </summary>
        public float qaSu = -1f;

        /// <summary>
        /// -1 until BuildPlates runs, so SetPlates does nothing before that.
        /// </summary>
        int platesShown = -1;

        public void SetPoundPhase(float offset) { poundOffset = offset; }

        /// <summary>
        /// Runs once and needs a body pivot. It adds three hidden burrs at fixed body positions,
        /// each with its own rotation; a slot stays null if its part could not be made.
        /// </summary>
        public void BuildPlates()
        {
            if (plates != null || iBody < 0) return;
            plates = new UnityEngine.Transform[3];
            UnityEngine.Vector3[] at = new UnityEngine.Vector3[]
            {
                new UnityEngine.Vector3(-0.72f, 0.95f, 0.05f), new UnityEngine.Vector3(0.72f, 0.95f, 0.05f),
                new UnityEngine.Vector3(0f, 1.05f, -0.45f)
            };
            for (int i = 0; i < 3; i++)
            {
                UnityEngine.Transform p = ElyKit.Part(piv[iBody], "ely_puffseed_n_burr", 0.42f, "kind_puffseed",
                                                      new UnityEngine.Vector3(0.3f, 0.3f, 0.3f), UnityEngine.Vector3.zero);
                if (p == null) continue;
                p.localPosition = at[i];
                p.localRotation = UnityEngine.Quaternion.Euler(i * 37f, i * 71f, 0f);
                p.gameObject.SetActive(false);
                plates[i] = p;
            }
            platesShown = 0;
        }

        /// <summary>
        /// Shows the first n plates and hides the rest: n of 3 or more shows all, and 0 or less
        /// hides all. A repeated n is ignored.
        /// </summary>
        public void SetPlates(int n)
        {
            if (plates == null || n == platesShown) return;
            platesShown = n;
            for (int i = 0; i < plates.Length; i++)
                if (plates[i] != null) plates[i].gameObject.SetActive(i < n);
        }

        // Holds the form blend at su, with the root at rest.
        public void QaPose(float su)
        {
            // At or past either end the cached rest frame is used; in between the tracks are
            // sampled at the clamped blend. The root's motion is cleared each time.
            PoseFace(UnityEngine.Mathf.Clamp01(su), rest: su <= 0f || su >= 1f);
            root.localPosition = UnityEngine.Vector3.zero;
            root.localRotation = UnityEngine.Quaternion.identity;
            root.localScale = UnityEngine.Vector3.one * scaleBase;
        }
    }
}
