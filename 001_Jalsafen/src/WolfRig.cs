/*
 * Assembles a wolf from box parts under body, head, tail and four leg pivots, and animates it
 * along one of two paths chosen by enableReferenceLocomotion. The procedural path in AnimateWolf
 * swings the legs from a phase driven by move and throttled by AnimClock. The reference path
 * receives horizontal travel through SetReferenceTravel. StepReferenceMotion then consumes that
 * travel to advance a gait phase by distance covered, pin planted feet to ground anchors and aim
 * the legs at them. Both paths read the shared hitFreeze, deadPose, flinch, crouch and sniff
 * fields, and the reference path caches the current pose as its rest the first time it steps or
 * resets.
 */
using UnityEngine;

namespace Jalsafen
{
    public class WolfRig : MonoBehaviour
    {
        public Transform body, head, tail;
        public Transform[] legs = new Transform[4];
        public float move, lunge, flinch, crouch, sniff, hitFreeze;
        public bool deadPose;
        public float cadence = 1f;
        /// <summary>
        /// phase is the procedural gait angle in radians, acc is the time since the last procedural
        /// tick, and baseBodyY is the resting body height, treated as unset while it is 0.
        /// </summary>
        float phase, acc, deathT, baseBodyY;
        long beat;

        /// <summary>Builds a wolf from boxes: barrel body with belly and chest,
        /// a head with snout, nose, ears and glowing eyes, a tail and four legs.</summary>
        public static WolfRig Build(Transform parent, Color fur, Color belly,
                                    float scale, Color? eyeGlow = null)
        {
            var root = new GameObject("WolfRig");
            root.transform.SetParent(parent, false);
            var r = root.AddComponent<WolfRig>();
            float s = scale;
            var mFur = Art.Mat("fur", fur, null, 0.05f);
            var mBelly = Art.Mat("fur", belly, null, 0.05f);
            var mStripe = Art.Mat("white", Art.Hex("1a1420"), null, 0.05f);
            // Eyes default to a fixed amber hex and glow with an emission of 1.6 times their
            // color.
            var eye = eyeGlow ?? Art.Hex("ffcf4a");
            var mEye = Art.Mat("white", eye, new Color(eye.r * 1.6f, eye.g * 1.6f, eye.b * 1.6f), 0.05f);

            // --- body: barrel, belly and chest ---
            r.body = HumanoidRig.Pivot("body", root.transform, new Vector3(0f, 0.62f, 0f) * s);
            HumanoidRig.Part(r.body, Vector3.zero, new Vector3(0.50f, 0.45f, 1.10f) * s, mFur);
            HumanoidRig.Part(r.body, new Vector3(0f, -0.15f, 0.1f) * s, new Vector3(0.42f, 0.2f, 0.80f) * s, mBelly, false);
            HumanoidRig.Part(r.body, new Vector3(0f, 0.10f, 0.42f) * s, new Vector3(0.60f, 0.50f, 0.40f) * s, mFur);

            // --- head: skull, snout, nose, ears and eyes ---
            r.head = HumanoidRig.Pivot("head", r.body, new Vector3(0f, 0.2f, 0.6f) * s);
            HumanoidRig.Part(r.head, new Vector3(0f, 0f, 0.12f) * s,
                new Vector3(0.40f, 0.36f, 0.36f) * s, mFur);
            HumanoidRig.Part(r.head, new Vector3(0f, -0.06f, 0.38f) * s,
                new Vector3(0.22f, 0.20f, 0.30f) * s, mFur);
            HumanoidRig.Part(r.head, new Vector3(0f, -0.02f, 0.54f) * s,
                new Vector3(0.10f, 0.08f, 0.04f) * s, mStripe, false);
            HumanoidRig.Part(r.head, new Vector3(-0.12f,0.24f,0.05f)*s,
                new Vector3(0.10f,0.18f,0.08f)*s, mFur);
            HumanoidRig.Part(r.head, new Vector3(0.12f,0.24f,0.05f)*s,
                new Vector3(0.10f,0.18f,0.08f)*s, mFur);
            HumanoidRig.Part(r.head, new Vector3(-0.10f, 0.06f, 0.30f) * s,
                new Vector3(0.06f, 0.05f, 0.02f) * s, mEye, false);
            HumanoidRig.Part(r.head, new Vector3(0.10f, 0.06f, 0.30f) * s,
                new Vector3(0.06f, 0.05f, 0.02f) * s, mEye, false);

            // --- tail pivot at the rear of the body ---
            r.tail = HumanoidRig.Pivot("tail", r.body, new Vector3(0f, 0.12f, -0.55f) * s);
            HumanoidRig.Part(r.tail, new Vector3(0f, 0f, -0.25f) * s,
                new Vector3(0.14f, 0.14f, 0.5f) * s, mFur);

            // --- four chunky legs ---
            float[] lx = { -0.17f, 0.17f, -0.17f, 0.17f };
            float[] lz = { 0.38f, 0.38f, -0.38f, -0.38f };
            // Legs 0 and 1 sit at the front (z +0.38) and 2 and 3 at the rear, with even indices
            // on the left (x -0.17); AnimateWolf relies on this order to pair 0 with 3 and 1 with
            // 2.
            for (int i = 0; i < 4; i++)
            {
                r.legs[i] = HumanoidRig.Pivot("leg" + i, r.body, new Vector3(lx[i], -0.15f, lz[i]) * s);
                HumanoidRig.Part(r.legs[i], new Vector3(0f, -0.2f, 0f) * s,
                    new Vector3(0.13f, 0.42f, 0.15f) * s, mFur);
            }
            return r;
        }

        public bool enableReferenceLocomotion;
        WolfReferencePresentation referenceLateDriver;
        /// <summary>
        /// referenceRestReady is set once rest poses are cached, and the pending flag marks travel
        /// waiting for the next step. Discontinuity, wasFrozen and wasDead each force the next live
        /// step to reset motion.
        /// </summary>
        bool referenceRestReady, referenceTravelPending, referenceDiscontinuity,
             referenceWasFrozen, referenceWasDead;
        Vector3 referenceTravel, referenceBodyRest;
        Quaternion referenceHeadRest, referenceTailRest;
        /// <summary>
        /// These per-leg arrays stay null until CacheReferenceRest allocates four entries for each.
        /// </summary>
        Vector3[] referenceLegRest;
        Vector3[] referenceFootAnchor;
        float[] referenceFootYaw;
        bool[] referenceFootPlanted, referenceFootReleased;
        /// <summary>
        /// A referenceBiteAge of -1 means no bite is playing; otherwise it counts seconds since
        /// PlayReferenceBite.
        /// </summary>
        float referenceScale = 1f, referenceClock, referenceWeight, referenceBank,
              referenceBiteAge = -1f, referenceBitePrepare, referenceLastYaw;

        public float ReferencePhase { get; private set; }
        public float ReferenceSpeed { get; private set; }
        public float ReferenceRunBlend { get; private set; }
        public int ReferenceStanceMask { get; private set; }
        /// <summary>
        /// The two Max values are running maxima and ReferenceSamples counts steps;
        /// ResetReferenceMotion leaves all three unchanged.
        /// </summary>
        public float ReferenceMaxPlantError { get; private set; }
        public float ReferenceMaxHipOffset { get; private set; }
        public float ReferenceBiteAge => referenceBiteAge;
        public int ReferenceSamples { get; private set; }

        /// <summary>
        /// Undoes the death pose, which tilts and lifts the root transform, and restarts reference
        /// motion from rest when that path is on.
        /// </summary>
        public void Revive()
        {
            deadPose = false; deathT = 0;
            transform.localRotation = Quaternion.identity;
            transform.localPosition = Vector3.zero;
            if (enableReferenceLocomotion) ResetReferenceMotion();
        }
        public void SetReferenceTravel(Vector3 before, Vector3 after, float dt,
                                       bool discontinuity = false)
        {
            // Only ground-plane motion counts. Valid deltas accumulate across calls until
            // StepReferenceMotion consumes them. An invalid delta discards everything gathered so
            // far and flags a discontinuity, so the next step resets.
            var d = after - before; d.y = 0f;
            if (!WolfMotionProfile.ValidTravel(d, dt, discontinuity)){ referenceTravel = Vector3.zero; referenceDiscontinuity = true; }
            else referenceTravel += d;
            referenceTravelPending = true;
        }
        public void PrepareReferenceBite(float secondsToExistingBite, bool withinExistingRange)
        {
            // Ramps linearly over the last 0.13 s before a bite: 0.065 s left gives 0.5, 0.13 s or
            // more gives 0, and being out of range gives 0.
            referenceBitePrepare = withinExistingRange
                ? Mathf.Clamp01(1f - secondsToExistingBite / 0.13f) : 0f;
        }
        public void PlayReferenceBite()
        {
            // Starting the age at 0 makes StepReferenceMotion play bite contact, which it clears
            // back to -1 after 0.25 s.
            referenceBiteAge = 0f; referenceBitePrepare = 0f;
        }
        // Attaches the presentation component that steps reference motion.
        public void InstallReferencePresentation()
        {
            // Adds the driver only while the reference path is on, and only once.
            if (!enableReferenceLocomotion || referenceLateDriver) return;
            referenceLateDriver = gameObject.AddComponent<WolfReferencePresentation>();
            referenceLateDriver.rig = this;
        }
        public void SetReferenceEnabled(bool enabled)
        {
            // Does nothing before InstallReferencePresentation runs. Both paths restart from rest
            // so neither inherits the other's pose. baseBodyY takes the cached rest height, and
            // enabling flags a discontinuity so the first reference step resets again.
            if (!referenceLateDriver) return;
            ResetReferenceMotion();
            phase = 0f; acc = 0f;
            if (referenceRestReady) baseBodyY = referenceBodyRest.y;
            enableReferenceLocomotion = enabled;
            referenceLateDriver.enabled = enabled;
            referenceDiscontinuity = enabled;
        }
        void CacheReferenceRest()
        {
            // Runs once, and only when body, head and tail all exist, taking their current local
            // pose as rest.
            if (referenceRestReady || !body || !head || !tail) return;
            referenceBodyRest = body.localPosition;
            referenceHeadRest = head.localRotation;
            referenceTailRest = tail.localRotation;
            // Scale is recovered from body height against the 0.62 that Build uses: a body at 0.93
            // gives 1.5, with a floor of 0.1.
            referenceScale = Mathf.Max(0.1f, referenceBodyRest.y / 0.62f);
            referenceLegRest = new Vector3[4];
            referenceFootAnchor = new Vector3[4];
            referenceFootYaw = new float[4];
            referenceFootPlanted = new bool[4];
            referenceFootReleased = new bool[4];
            for (int i = 0; i < 4; i++) if (legs[i]) referenceLegRest[i] = legs[i].localPosition;
            referenceLastYaw = transform.eulerAngles.y;
            referenceRestReady = true;
        }
        public void ResetReferenceMotion()
        {
            CacheReferenceRest();
            ReferencePhase = ReferenceSpeed = ReferenceRunBlend = referenceWeight =
                referenceBank = referenceClock = 0f;
            referenceBiteAge = -1f; referenceBitePrepare = 0f;
            referenceTravel = Vector3.zero; referenceTravelPending = referenceDiscontinuity = false;
            referenceWasFrozen = referenceWasDead = false; ReferenceStanceMask = 0;
            referenceLastYaw = transform.eulerAngles.y;
            // Without a cached rest the arrays are null, so the transforms are left as they are.
            if (!referenceRestReady) return;
            for (int i = 0; i < 4; i++) referenceFootPlanted[i] = referenceFootReleased[i] = false;
            body.localPosition = referenceBodyRest; body.localRotation = Quaternion.identity;
            head.localRotation = referenceHeadRest; tail.localRotation = referenceTailRest;
            for (int i = 0; i < 4; i++) if (legs[i])
            { legs[i].localPosition = referenceLegRest[i]; legs[i].localRotation = Quaternion.identity; }
        }
        public void StepReferenceMotion(float dt)
        {
            // Zero, negative, NaN or infinite steps are ignored, and so is any step while the
            // reference path is off.
            if (!enableReferenceLocomotion || dt <= 0f || float.IsNaN(dt) ||
                float.IsInfinity(dt)) return;
            CacheReferenceRest(); if (!referenceRestReady) return;
            // Travel is cleared here before the freeze and death branches, so travel gathered
            // before a frozen or dead step is dropped.
            Vector3 travel = referenceTravelPending ? referenceTravel : Vector3.zero;
            referenceTravel = Vector3.zero; referenceTravelPending = false;
            if (hitFreeze > 0f && !deadPose)
            {
                // Counts hitFreeze down without going below 0, unplants all feet and marks the
                // freeze so the first unfrozen step resets.
                hitFreeze = Mathf.Max(0f, hitFreeze - dt);
                referenceWasFrozen = true;
                for (int i = 0; i < 4; i++) referenceFootPlanted[i] = false;
                return;
            }
            if (deadPose)
            {
                deathT += dt;
                float local = Mathf.Clamp01(deathT / 0.3f);
                // The fall is quantized into six steps over 0.3 s. At deathT 0.1, local is 0.333
                // and frozen is 2/6, which gives a 28.3 degree tilt and a 0.047 lift.
                float frozen = Mathf.Floor(local * 6f) / 6f;
                transform.localRotation = Quaternion.Euler(0f, 0f, 85f * frozen);
                transform.localPosition = new Vector3(0f, 0.14f * frozen, 0f);
                referenceWasDead = true; return;
            }
            // A discontinuity, a freeze or death that has just ended, or a step longer than 0.25 s
            // resets to rest and drops this step's travel.
            if (referenceDiscontinuity || referenceWasFrozen || referenceWasDead || dt > 0.25f)
            { ResetReferenceMotion(); referenceWasFrozen = referenceWasDead = false; travel = Vector3.zero; }
            float travelDistance = travel.magnitude;
            // For example, 0.05 of travel over a 0.02 s step measures 2.5 units per second.
            float measuredSpeed = travelDistance / dt;
            // Using 1 - exp(-k*dt) makes the smoothing converge at the same rate whatever the step
            // size.
            float speedResponse = 1f - Mathf.Exp(-14f * dt);
            ReferenceSpeed = Mathf.Lerp(ReferenceSpeed, measuredSpeed, speedResponse);
            // Run blend targets 0 at speed 2.5 or less and 1 at 6.5 or more; a speed of 4.5 maps
            // to 0.5 through both InverseLerp and SmoothStep.
            float targetRun = Mathf.SmoothStep(0f, 1f,
                Mathf.InverseLerp(2.5f, 6.5f, ReferenceSpeed));
            float runResponse = 1f - Mathf.Exp(-9f * dt);
            ReferenceRunBlend = Mathf.Lerp(ReferenceRunBlend, targetRun, runResponse);
            // Gait weight heads toward measured speed over 0.5, clamped to 1, or toward 0 below
            // 0.03. It moves at most 12 per second, so going from rest to full weight takes about
            // 0.083 s.
            referenceWeight = Mathf.MoveTowards(referenceWeight,
                measuredSpeed > 0.03f
                    ? Mathf.Clamp01(measuredSpeed / 0.5f) : 0f,
                12f * dt);
            if (travelDistance > 0.000001f)
            {
                // Phase advances by distance over stride, so the leg cycle follows ground covered
                // rather than time. The root's world z scale, floored at 0.01, joins
                // referenceScale in the stride.
                float trot = Mathf.Max(0.01f, Mathf.Abs(transform.lossyScale.z));
                float stride = WolfMotionProfile.StrideLength(referenceScale * trot,
                    ReferenceRunBlend);
                float travelledCycles = travelDistance / stride;
                ReferencePhase = Mathf.Repeat(ReferencePhase + travelledCycles, 1f);
            }
            // Bank into turns from the yaw rate, scaled by gait weight.
            float yaw = transform.eulerAngles.y;
            float yawDelta = Mathf.DeltaAngle(referenceLastYaw, yaw);
            referenceLastYaw = yaw;
            // Yaw rate over 110 degrees per second, clamped to ±1, times weight and 5 targets at
            // most 5 degrees of roll; turning 55 degrees per second at full weight targets 2.5.
            float turnTarget = Mathf.Clamp(yawDelta / dt / 110f, -1f, 1f) *
                               referenceWeight * 5f;
            referenceBank = Mathf.Lerp(referenceBank, turnTarget,
                1f - Mathf.Exp(-10f * dt));
            // Capping each increment at 0.1 s keeps a long step from jumping the idle
            // oscillations.
            referenceClock += Mathf.Min(dt, 0.1f);
            float biteContact = WolfMotionProfile.BiteContact(referenceBiteAge);
            float preparation = referenceBitePrepare;
            float walkCycle = ReferencePhase * Mathf.PI * 2f;
            // Walking pitches twice per cycle at 2.3 degrees, and running pitches once per cycle
            // at 7 degrees offset by 0.8 rad; both fade with weight.
            float gaitVerticalType = Mathf.Lerp(
                Mathf.Sin(walkCycle * 2f) * 2.3f, Mathf.Sin(walkCycle + .8f) * 7f,
                ReferenceRunBlend) * referenceWeight;
            float pitch = gaitVerticalType - biteContact * 8f + preparation * 6f -
                          flinch * 10f + crouch * 6f;
            // For vertical bounce, walking uses |sin| at 0.025 for two lifts per cycle, while
            // running uses only the positive half of the shifted sine at 0.065.
            float type = Mathf.Lerp(Mathf.Abs(Mathf.Sin(walkCycle)) * 0.025f,
                Mathf.Max(0f, Mathf.Sin(walkCycle + .8f)) * .065f,
                ReferenceRunBlend) * referenceWeight;
            // Moving lowers the body by up to 0.04, bite preparation and crouch lower it further,
            // and bite contact shifts it along z, all times referenceScale.
            body.localPosition = referenceBodyRest + new Vector3(
                0f, (type - .04f * referenceWeight - preparation * .045f - crouch * .12f)
                    * referenceScale, (biteContact * .065f - preparation * .025f) * referenceScale);
            body.localRotation = Quaternion.Euler(pitch, 0f, -referenceBank);
            // The head counters 88 percent of the body pitch, adds bite and sniff nods, and its
            // slow side sway appears only while weight is low.
            head.localRotation = referenceHeadRest *
                Quaternion.Euler(-5f - pitch * .88f + biteContact * 19f -
                                 preparation * 6f + sniff *
                                 (28f + Mathf.Sin(referenceClock * 11f) * 3f),
                                 Mathf.Sin(referenceClock * .7f) * 7f *
                                 (1f - referenceWeight),
                                 referenceBank * .8f);
            // Tail lift and wag speed rise with weight plus bite contact, while side sway narrows
            // from 22 to 9 degrees.
            float tailActivity = Mathf.Clamp01(referenceWeight + biteContact);
            tail.localRotation = referenceTailRest *
                Quaternion.Euler(-20f - tailActivity * 23f +
                                 Mathf.Sin(referenceClock *
                                           (7f + tailActivity * 5f)) *
                                 Mathf.Lerp(9f, 5f, tailActivity),
                                 Mathf.Sin(referenceClock *
                                           Mathf.Lerp(5f, 8f, tailActivity)) *
                                 Mathf.Lerp(22f, 9f, tailActivity), 0f);
            // Bit i of the stance mask is set while leg i is planted.
            ReferenceStanceMask = 0;
            for (int i = 0; i < 4; i++) if (legs[i])
            {
                float legPhase = WolfMotionProfile.LegPhase(ReferencePhase, i,
                        ReferenceRunBlend);
                Vector2 local = WolfMotionProfile.Foot(legPhase, referenceScale,
                        ReferenceRunBlend, out bool plant);
                // A leg released for straying stays unplanted until its profile leaves stance,
                // which clears the release flag.
                if (!plant) referenceFootReleased[i] = false; plant &= !referenceFootReleased[i];
                Vector3 restFoot = referenceLegRest[i];
                // The foot target in root space is hip height at rest minus 0.41 times scale,
                // offset by the profile's foot curve scaled by weight.
                Vector3 targetFoot = new Vector3(restFoot.x,
                    referenceBodyRest.y + restFoot.y - .41f * referenceScale + local.y *
                    referenceWeight, restFoot.z + local.x * referenceWeight);
                Vector3 world = transform.TransformPoint(targetFoot);
                // Feet plant only at full gait weight, with under 14 degrees of yaw change this
                // step and bite contact under 0.4.
                plant &= referenceWeight > .99f && Mathf.Abs(yawDelta) < 14f &&
                         biteContact < .4f;
                if (plant)
                {
                    // Anchors are captured at contact onset; a large turn ends
                    // the stance and captures a new contact.
                    if (referenceFootPlanted[i] &&
                        Mathf.Abs(Mathf.DeltaAngle(referenceFootYaw[i], yaw)) > 22f)
                        referenceFootPlanted[i] = false;
                    if (!referenceFootPlanted[i])
                    {
                        referenceFootAnchor[i] = world;
                        referenceFootYaw[i] = yaw;
                    }
                    referenceFootPlanted[i] = true;
                    // A planted foot keeps the anchor's ground position.
                    world.x = referenceFootAnchor[i].x;
                    world.z = referenceFootAnchor[i].z;
                    ReferenceStanceMask |= 1 << i;
                }
                else referenceFootPlanted[i] = false;
                // The foot point is brought into body space, and the leg is turned so its down
                // axis points from rest toward it. A near-zero offset keeps identity to avoid
                // normalizing a zero vector.
                Vector3 anchor = body.InverseTransformPoint(world);
                Vector3 toTarget = anchor - restFoot;
                Quaternion aim = toTarget.sqrMagnitude < .000001f ?
                    Quaternion.identity : Quaternion.FromToRotation(Vector3.down,
                        toTarget.normalized);
                // aimedFoot is where the leg pivot must sit for the point 0.41 times scale down
                // the aimed leg to land on the anchor.
                Vector3 aimedFoot = anchor - aim * (Vector3.down *
                    (.41f * referenceScale));
                if (plant)
                {
                    // A planted foot that strays too far from its rest releases
                    // instead of sliding.
                    if ((aimedFoot - restFoot).sqrMagnitude >
                        0.019460252f * referenceScale * referenceScale)
                    {
                        // After release, the leg is re-aimed at the unpinned profile target for
                        // this step.
                        plant = false; referenceFootReleased[i] = true;
                        referenceFootPlanted[i] = false;
                        ReferenceStanceMask &= ~(1 << i);
                        world = transform.TransformPoint(targetFoot);
                        anchor = body.InverseTransformPoint(world);
                        toTarget = anchor - restFoot;
                        aim = toTarget.sqrMagnitude < .000001f ? Quaternion.identity
                            : Quaternion.FromToRotation(Vector3.down, toTarget.normalized);
                        aimedFoot = anchor - aim * (Vector3.down *
                            (.41f * referenceScale));
                    }
                }
                // The pivot may move at most 0.14 times scale from rest, so a clamped leg can miss
                // its anchor; ReferenceMaxPlantError records that gap.
                Vector3 hip = Vector3.ClampMagnitude(aimedFoot - restFoot,
                    0.14f * referenceScale);
                legs[i].localPosition = restFoot + hip; legs[i].localRotation = aim;
                ReferenceMaxHipOffset = Mathf.Max(ReferenceMaxHipOffset, hip.magnitude);
                if (plant)
                {
                    // Measures the horizontal gap between the foot point the leg actually reaches
                    // and the pinned position.
                    Vector3 measured = legs[i].TransformPoint(Vector3.down * (.41f * referenceScale));
                    float off = new Vector2(measured.x - world.x, measured.z - world.z).magnitude;
                    ReferenceMaxPlantError = Mathf.Max(ReferenceMaxPlantError, off);
                }
            }
            if (referenceBiteAge >= 0f)
            {
                referenceBiteAge += dt;
                // Bite contact lasts 0.25 s, after which the age returns to the idle value of -1.
                if (referenceBiteAge > .25f) referenceBiteAge = -1f;
            }
            flinch = Mathf.MoveTowards(flinch, 0f, dt * 5.25f);
            ReferenceSamples++;
        }

        void LateUpdate()
        {
            // The finally block records the profiling bucket even when the animation throws.
            long prof = 0; try { AnimateWolf(); } finally { QaProf.Add(QaProf.S.BeastRig, prof); }
        }

        // Gallop above move 0.65, otherwise diagonal trot pairs. hitFreeze
        // holds the pose; dead pose tips over.
        void AnimateWolf()
        {
            if (enableReferenceLocomotion)
            {
                // The rig steps here only when the presentation driver is missing or inactive, so
                // each frame is stepped by one of the two.
                if (!referenceLateDriver || !referenceLateDriver.isActiveAndEnabled)
                    StepReferenceMotion(Time.deltaTime);
                return;
            }
            if (hitFreeze > 0f && !deadPose) { hitFreeze -= Time.deltaTime; return; }
            if (deadPose)
            {
                deathT += Time.deltaTime;
                // This is the same six-step, 0.3 s fall as in the reference path.
                float frozen = Mathf.Floor(Mathf.Clamp01(deathT / 0.3f) * 6f) / 6f;
                transform.localRotation = Quaternion.Euler(0f, 0f, 85f * frozen);
                transform.localPosition = new Vector3(0f, 0.14f * frozen, 0f);
                return;
            }
            acc += Time.deltaTime;
            // Phase accumulates every frame, even between ticks, at 14 rad/s times move, with
            // cadence clamped to 0.6–1.8.
            phase += Time.deltaTime * 14f * move * Mathf.Clamp(cadence, 0.6f, 1.8f);
            float rate = AnimClock.MobRate(transform.position, 15f);
            // Pose work runs only on ticks that AnimClock.Due allows; lr scales per-tick decay by
            // 15 over the tick rate.
            if (!AnimClock.Due(acc, rate, ref beat, 0.099f)) return;
            acc = 0f;
            float lr = 15f / rate;
            // A zero body height counts as not yet captured.
            if (baseBodyY == 0f) baseBodyY = body.localPosition.y;
            bool gallop = move > 0.65f;
            float pitch = 0f;
            if (gallop)
            {
                // Each leg gets its own offset: the front pair sits 0.35 rad apart and the rear
                // pair 0.35 rad apart near 2.25–2.6 rad. Lunge adds -50 degrees to the front legs
                // and +50 to the rear.
                float fl = Mathf.Sin(phase);
                float fr = Mathf.Sin(phase - 0.35f);
                float rl = Mathf.Sin(phase + 2.6f);
                float rr = Mathf.Sin(phase + 2.25f);
                float swing = 55f * move;
                legs[0].localRotation = Quaternion.Euler(fl * swing - lunge * 50f, 0f, 0f);
                legs[1].localRotation = Quaternion.Euler(fr * swing - lunge * 50f, 0f, 0f);
                legs[2].localRotation = Quaternion.Euler(rl * swing + lunge * 50f, 0f, 0f);
                legs[3].localRotation = Quaternion.Euler(rr * swing + lunge * 50f, 0f, 0f);
                pitch = Mathf.Sin(phase + 1.3f) * 9f;
                // The body rises only on the positive half of the sine, by up to 0.09 times move.
                body.localPosition = new Vector3(0f,
                    baseBodyY + Mathf.Max(0f, Mathf.Sin(phase + 1.3f)) * 0.09f * move, 0f);
            }
            else
            {
                // Legs 0 and 3 share the swing and legs 1 and 2 take its opposite, so diagonal
                // pairs move together.
                float swing = Mathf.Sin(phase) * 40f * move;
                legs[0].localRotation = Quaternion.Euler(swing - lunge * 50f, 0f, 0f);
                legs[3].localRotation = Quaternion.Euler(swing + lunge * 50f, 0f, 0f);
                legs[1].localRotation = Quaternion.Euler(-swing - lunge * 50f, 0f, 0f);
                legs[2].localRotation = Quaternion.Euler(-swing + lunge * 50f, 0f, 0f);
                pitch = Mathf.Sin(phase * 2f) * 3f * move;
                body.localPosition = new Vector3(0f,
                    baseBodyY + Mathf.Abs(Mathf.Cos(phase)) * 0.03f * move, 0f);
            }
            if (crouch > 0f) body.localPosition -= Vector3.up * crouch * 0.12f;
            body.localRotation = Quaternion.Euler(-lunge * 12f + pitch - flinch * 10f + crouch * 6f, 0f, 0f);
            // Round snaps the sniff wobble to -6, 0 or 6 degrees on top of a 35 degree nod.
            head.localRotation = Quaternion.Euler(
                lunge * 15f - 5f - pitch * 0.7f +
                sniff * (35f + Mathf.Round(Mathf.Sin(Time.time * 14f)) * 6f),
                Mathf.Sin(Time.time * 0.7f) * 8f * (1f - move), 0f);
            // Tail energy comes from move plus lunge, capped at 1. It doubles the wag speed from 8
            // to 16 and cuts side sway to 40 percent at full energy.
            float wag = Mathf.Clamp01(move + lunge);
            tail.localRotation = Quaternion.Euler(
                -20f - wag * 25f + Mathf.Sin(Time.time * (8f + wag * 8f)) * 10f,
                Mathf.Sin(Time.time * 6f) * 25f * (1f - wag * 0.6f), 0f);
            // Flinch eases back by 0.35 per tick, scaled by lr.
            flinch = Mathf.MoveTowards(flinch, 0f, 0.35f * lr);
        }
    }
}
