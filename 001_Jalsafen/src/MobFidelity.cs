/*
 * Keeps mob weapons, bowstrings, arrows and cosmetic effects in step with each mob's animated
 * pose. MobBasePoseRestore resets a presentation to its base pose early in the frame. MobWeaponFit
 * snaps held items onto palm points, corrects blade wrists, blends the bow's rotation by attack
 * phase and rebuilds the bowstring as two segments that meet at a nock point. MobProjectileArt
 * starts bow arrows from that nock. MotionPresentation derives displayed speeds from position
 * deltas, while CosmeticEmissionClock and CosmeticFxBudget limit particle output per emitter and
 * across all emitters.
 */
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// The negative execution order makes this Update run before scripts with higher order values,
    /// so the base pose is restored before they change it this frame.
    /// </summary>
    [DefaultExecutionOrder(-200)]
    public sealed class MobBasePoseRestore : MonoBehaviour
    {
        public MobMotionPresentation presentation;

        private void Update()
        {
            if (presentation && presentation.isActiveAndEnabled && !presentation.IsStudy)
            {
                presentation.RestoreBase();
                presentation.CaptureFootstepCallback();
            }
        }

        private void OnDisable()
        {
            // Restores once more when disabled, since Update will no longer reset the pose; this
            // runs even if the presentation is inactive.
            if (presentation) presentation.RestoreBase();
        }
    }

    public static class MobProjectileArt
    {
        /// <summary>
        /// Built lazily on first use and then shared by every arrow visual; each later call only
        /// creates a new GameObject and requests its two materials.
        /// </summary>
        private static Mesh arrow;

        public static GameObject Arrow(Color glow)
        {
            if (!arrow)
            {
                var b = new MeshBuilder();
                // Sub picks the submesh that later shapes go into; the shaft goes into submesh 0,
                // which is drawn with the first (wood) material.
                b.Sub(0); b.Box(new Vector3(0, 0, -.10f), new Vector3(.04f, .04f, .65f));
                // The head prism is rotated 90° about x and moved forward to z .23, at the front
                // of the shaft.
                b.Sub(1); b.xf = Matrix4x4.TRS(new Vector3(0, 0, .23f), Quaternion.Euler(90, 0, 0), Vector3.one);
                b.Prism(Vector3.zero, .075f, 0, .18f, 4, Mathf.PI * .25f, true);
                // Resetting xf keeps the two crossed tail boxes unrotated; they stay in submesh 1,
                // so they use the glow-tinted material like the head. Their z of -.35 matches the
                // tail offset passed in Present.
                b.xf = Matrix4x4.identity; b.Box(new Vector3(0, .035f, -.35f), new Vector3(.018f, .09f, .14f));
                b.Box(new Vector3(.035f, 0, -.35f), new Vector3(.09f, .018f, .14f));
                arrow = b.Build("mobSharedArrow");
            }
            var g = new GameObject("Mob arrow visual");
            Art.MeshObject("arrow", arrow, new[]
            {
                Art.Mat("wood", Art.Hex("8b613b"), null, .05f),
                Art.Mat("metal", glow, glow * .4f, .05f)
            }, g.transform, Vector3.zero);
            return g;
        }

        public static void Present(Projectile projectile, Transform visual, MobWeaponFit fit)
        {
            // Only bow-wielding mobs get this presentation; for any other weapon the projectile is
            // left untouched.
            if (!projectile || !visual || !fit || fit.PrimaryKind != WeaponKind.Bow) return;
            ReferenceProjectilePresentation.Begin(
                projectile,
                visual,
                fit.GetBowNockPosition(),
                new Vector3(0f, 0f, -.35f),
                .090f);
        }
    }

    [DisallowMultipleComponent]
    public sealed class MobWeaponFit : MonoBehaviour
    {
        private HumanoidRig rig;
        private Vector3 primaryGrip, secondaryGrip;
        private MeshRenderer[] orbRenderers;
        private float bowHalfLength;
        private Transform stringUpper, stringLower;
        private Transform bowPalmLeft, bowPalmRight;
        private Vector3 bowNockLocal;
        /// <summary>
        /// Source rotations are the base that wrist corrections are applied on top of; last
        /// rotations record what FitWrist wrote, so a change made by something else can be
        /// detected.
        /// </summary>
        private Quaternion primarySourceRotation, secondarySourceRotation;
        private Quaternion primaryWristCorrection, secondaryWristCorrection;
        private Quaternion primaryLastRotation, secondaryLastRotation;
        private bool primaryWristApplied, secondaryWristApplied;
        private float scale = 1f;

        public EnemyKind Kind { get; private set; }
        public WeaponKind PrimaryKind { get; private set; }
        public OffhandKind SecondaryKind { get; private set; }
        public bool HasPrimaryWeapon => rig && rig.weapon;
        public bool HasHeldOffhand => rig && rig.offhand && SecondaryKind != OffhandKind.Orb;
        public bool HasOrb => rig && rig.orb;
        public int AddedStringJoints => stringUpper && stringLower ? 2 : 0;
        public bool BowStringReplaced => stringUpper && stringLower;
        public bool PrimaryWristAdjusted => PrimaryKind == WeaponKind.Sword || PrimaryKind == WeaponKind.Dagger;
        public bool OffhandWristAdjusted => SecondaryKind == OffhandKind.Dagger;
        public Vector3 PrimaryGripLocal => primaryGrip;
        public Vector3 OffhandGripLocal => secondaryGrip;
        /// <summary>
        /// Palm offset in arm-local space, scaled by body size; for example, scale 2 gives (0,
        /// -1.15, .04).
        /// </summary>
        public static Vector3 PalmLocal(float scale) => new Vector3(0, -.575f, .02f) * scale;
        public float   BowGrasp01    { get; private set; }   // 0 relaxed, 1 drawn, driven by attack phase
        public bool    BowDrawing     => BowGrasp01 >= .999f;
        public MobMotionPhase BowPosePhase { get; private set; }
        public float   BowWindupProgress { get; private set; }
        public float   BowSourceAim    => rig ? rig.aim : 0f;
        public float   BowSourceDraw   => rig ? rig.draw : 0f;

        public bool OrbVisible
        {
            get
            {
                if (orbRenderers == null) return false;
                for (int i = 0; i < orbRenderers.Length; i++)
                    if (orbRenderers[i] && orbRenderers[i].enabled && orbRenderers[i].gameObject.activeInHierarchy) return true;
                return false;
            }
        }

        public void Initialize(EnemyKind kind, HumanoidRig source, float bodyScale, MobArtBatch batch,
                               Transform leftPalm = null, Transform rightPalm = null)
        {
            // Scale is clamped to at least .1, so the later divisions by scale in normalized
            // distances and string scaling never divide by zero.
            Kind = kind; rig = source; scale = Mathf.Max(.1f, bodyScale);
            bowPalmLeft = leftPalm; bowPalmRight = rightPalm;
            PrimaryKind = rig && rig.weapon ? Weapon(rig.weapon.name) : WeaponKind.None;
            // Offhand type comes from the object's name; an offhand with any other name is None,
            // and Orb is reported only when there is no offhand object at all.
            SecondaryKind = rig && rig.offhand ? (rig.offhand.name == "shield" ? OffhandKind.Shield : rig.offhand.name == "dagger2" ? OffhandKind.Dagger : OffhandKind.None)
                                               : HasOrb ? OffhandKind.Orb : OffhandKind.None;
            // Bow grip z is cos(10°)·.22 − .12 ≈ .0967, times scale; clubs grip at .07 forward;
            // every other weapon grips at its origin.
            primaryGrip = PrimaryKind == WeaponKind.Bow
                ? new Vector3(0, 0, Mathf.Cos(10f * Mathf.Deg2Rad) * .22f - .12f) * scale
                : PrimaryKind == WeaponKind.Club ? new Vector3(0, 0, .07f) * scale : Vector3.zero;
            secondaryGrip = SecondaryKind == OffhandKind.Shield ? new Vector3(.13f, -.195f, -.03f) * scale
                                                                : Vector3.zero;
            primarySourceRotation = rig && rig.weapon ? rig.weapon.localRotation : Quaternion.identity;
            secondarySourceRotation = rig && rig.offhand ? rig.offhand.localRotation : Quaternion.identity;
            // The correction is stored relative to the starting rotation, so source × correction
            // equals Euler(25, 25, 0) at first. Later animated source rotations then carry the
            // same offset.
            primaryWristCorrection = PrimaryWristAdjusted
                ? Quaternion.Inverse(primarySourceRotation) * Quaternion.Euler(25, 25, 0) : Quaternion.identity;
            secondaryWristCorrection = OffhandWristAdjusted
                ? Quaternion.Inverse(secondarySourceRotation) * Quaternion.Euler(25, -25, 0) : Quaternion.identity;
            // Passing true also collects renderers on inactive children, so OrbVisible can see
            // them once they become active.
            orbRenderers = HasOrb ? rig.orb.GetComponentsInChildren<MeshRenderer>(true) : null;
            // Replaces the original string with two segments only if its mesh has a height and a
            // material and a batch is given; otherwise the string pivots stay null and the legacy
            // getters apply.
            if (PrimaryKind == WeaponKind.Bow && rig.bowString)
            {
                var old = rig.bowString.GetComponentInChildren<MeshFilter>(true);
                if (old && old.sharedMesh) bowHalfLength = old.sharedMesh.bounds.extents.y;
                var mr = old ? old.GetComponent<MeshRenderer>() : null;
                if (batch != null && mr && mr.sharedMaterial && bowHalfLength > 0f)
                {
                    var topPivot = batch.Pivot("bow_string_upper", rig.weapon);
                    var bottomPivot = batch.Pivot("bow_string_lower", rig.weapon);
                    // Each segment box is scale units tall along its pivot's y; FitStringSegment
                    // later scales y by length/scale so the segment spans exactly its two
                    // endpoints.
                    var cross = new Vector3(.014f, 1f, .014f) * scale;
                    batch.Box(topPivot, Vector3.zero, cross, mr.sharedMaterial);
                    batch.Box(bottomPivot, Vector3.zero, cross, mr.sharedMaterial);
                    stringUpper = topPivot;
                    stringLower = bottomPivot;
                    mr.enabled = false;
                }
            }
            // Aligns grips once with a default pose (progress 0) before any animated frame.
            Refresh();
        }

        private static WeaponKind Weapon(string name)
        {
            switch (name)
            {
                case "bow": return WeaponKind.Bow; case "sword": return WeaponKind.Sword;
                case "dagger": return WeaponKind.Dagger; case "staff": return WeaponKind.Staff;
                case "club": return WeaponKind.Club; default: return WeaponKind.None;
            }
        }

        /// <summary>
        /// Moves the item, without rotating it, so its grip point lands on the palm. The grip is
        /// scaled by the item's localScale and rotated by its localRotation, so a rotation change
        /// must come before this call. A given actualPalm transform overrides the arm-based palm
        /// offset.
        /// </summary>
        private static void Align(Transform item, Transform arm, Vector3 grip, Vector3 palm,
                                  Transform actualPalm = null)
        {
            if (!item || !arm) return;
            var palmWorld = actualPalm ? actualPalm.position : arm.TransformPoint(palm);
            var localTarget = item.parent
                ? item.parent.InverseTransformPoint(palmWorld)
                : palmWorld;
            item.localPosition = localTarget - item.localRotation * Vector3.Scale(item.localScale, grip);
        }

        /// <summary>
        /// If the current rotation differs from the last one written (|dot| &lt; .999999, which
        /// treats q and −q as equal), it was set elsewhere and becomes the new source. Otherwise
        /// the stored source is reused, so the correction is not stacked again every frame.
        /// </summary>
        private static void FitWrist(Transform item, Quaternion correction,
                                     ref Quaternion source, ref Quaternion last, ref bool applied)
        {
            if (!item) return;
            if (applied && Mathf.Abs(Quaternion.Dot(item.localRotation, last)) < .999999f)
                source = item.localRotation;
            last = source * correction;
            item.localRotation = last;
            applied = true;
        }

        /// <summary>
        /// Order matters: the bow rotation and wrist fixes come first because Align uses
        /// localRotation to place the grip, and the string update comes last because it reads the
        /// aligned weapon transform.
        /// </summary>
        public void Refresh(MobAnatomyPose pose = default)
        {
            if (!rig) return;
            if (PrimaryKind == WeaponKind.Bow && bowPalmLeft && bowPalmRight)
            {
                // The draw weight ramps up over the first 35% of windup (progress .175 → clamp .5
                // → smoothstep .5), holds at 1 through contact, eases back to 0 through recovery,
                // and is 0 in any other phase.
                var drawWeight = pose.phase == MobMotionPhase.Windup
                    ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(pose.progress / .35f))
                    : pose.phase == MobMotionPhase.Contact ? 1f
                    : pose.phase == MobMotionPhase.Recovery
                        ? 1f - Mathf.SmoothStep(0f, 1f, pose.progress) : 0f;
                // Corsairs get an extra −8° roll about z on the scripted bow orientation.
                var scripted = rig.transform.rotation
                    * Quaternion.Euler(0f, 0f, Kind == EnemyKind.Corsair ? -8 : 0);
                // The bow is never wrist-adjusted, so primarySourceRotation stays at its
                // Initialize value and each frame's blend starts from the same rest rotation.
                rig.weapon.localRotation = Quaternion.Slerp(
                    primarySourceRotation,
                    Quaternion.Inverse(rig.armL.rotation) * scripted,
                    drawWeight);
            }
            if (PrimaryWristAdjusted)
                FitWrist(rig.weapon, primaryWristCorrection, ref primarySourceRotation,
                         ref primaryLastRotation, ref primaryWristApplied);
            if (OffhandWristAdjusted)
                FitWrist(rig.offhand, secondaryWristCorrection, ref secondarySourceRotation,
                         ref secondaryLastRotation, ref secondaryWristApplied);
            AlignHeldGripsOnly();
            if (BowStringReplaced) UpdateBow(pose);
        }

        public void AlignHeldGripsOnly()
        {
            if (!rig) return;
            if (HasPrimaryWeapon)
                Align(rig.weapon, PrimaryKind == WeaponKind.Bow ? rig.armL : rig.armR,
                      primaryGrip, PalmLocal(scale), PrimaryKind == WeaponKind.Bow ? bowPalmLeft : null);
            if (HasHeldOffhand) Align(rig.offhand, rig.armL, secondaryGrip, PalmLocal(scale));
        }

        private void BowEnds(out Vector3 top, out Vector3 bottom)
        {
            // The string's mesh half-height becomes a half-span for the limbs at 70°: y =
            // sin70°·half ≈ .94·half, z = (−.12 + cos70°·.22)·scale ≈ −.045·scale. For a
            // half-height of .5, the tips are at y ≈ ±.50.
            float half = bowHalfLength / .935f;
            float angle = Mathf.Deg2Rad * 70f;
            float y = Mathf.Sin(angle) * half;
            float z = (-.12f + Mathf.Cos(angle) * .22f) * scale;
            top = new Vector3(0, y, z); bottom = new Vector3(0, -y, z);
        }

        private void UpdateBow(MobAnatomyPose pose)
        {
            BowEnds(out var top, out var bottom);
            var drawWorld = GetDrawPalmPosition();
            var rest = (top + bottom) * .5f;
            var draw = rig.weapon.InverseTransformPoint(drawWorld);
            BowPosePhase = pose.phase; BowWindupProgress = pose.progress;
            // Release snaps immediately; the next raised arrow begins a fresh draw.
            BowGrasp01 = pose.phase == MobMotionPhase.Windup
                ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(pose.progress * 2.5f)) : 0f;
            // The nock moves from the midpoint between the tips toward the drawing palm, both
            // expressed in the weapon's local space.
            bowNockLocal = Vector3.Lerp(rest, draw, BowGrasp01);
            FitStringSegment(stringUpper, top, bowNockLocal);
            FitStringSegment(stringLower, bottom, bowNockLocal);
        }

        /// <summary>
        /// Puts the segment at the midpoint and points its up axis along from→to, so its lower end
        /// lies on from. For example, a length of .3 at scale 1.5 gives a y scale of .2, i.e. a box
        /// .3 tall.
        /// </summary>
        private void FitStringSegment(Transform segment, Vector3 from, Vector3 to)
        {
            var d = to - from;
            segment.localPosition = (from + to) * .5f;
            segment.localRotation = Quaternion.FromToRotation(Vector3.up, d);
            segment.localScale = new Vector3(1, d.magnitude / scale, 1);
        }

        private static float Distance(Transform item, Transform arm, Vector3 grip, Vector3 palm)
        {
            return item && arm ? Vector3.Distance(item.TransformPoint(grip), arm.TransformPoint(palm)) : 0f;
        }

        /// <summary>
        /// Reports the gap left between the weapon grip and the palm after alignment; a bow with a
        /// left palm transform is measured against that transform.
        /// </summary>
        public float GetPrimaryGripDistance()
        {
            return rig ? (PrimaryKind == WeaponKind.Bow && bowPalmLeft
                ? Vector3.Distance(rig.weapon.TransformPoint(primaryGrip), bowPalmLeft.position)
                : Distance(rig.weapon, PrimaryKind == WeaponKind.Bow ? rig.armL : rig.armR,
                    primaryGrip, PalmLocal(scale))) : 0f;
        }

        public float GetOffhandGripDistance()
        {
            return HasHeldOffhand ? Distance(rig.offhand, rig.armL, secondaryGrip, PalmLocal(scale)) : 0f;
        }

        public float GetPrimaryGripDistanceNormalized()
        {
            return GetPrimaryGripDistance() / scale;
        }

        public float GetOffhandGripDistanceNormalized()
        {
            return GetOffhandGripDistance() / scale;
        }

        public float GetBowDrawHandDistance()
        {
            return PrimaryKind == WeaponKind.Bow && rig && rig.bowString && rig.armR
                ? Vector3.Distance(GetBowNockPosition(), GetDrawPalmPosition()) : 0f;
        }

        /// <summary>
        /// Falls back from the explicit right palm, to the right arm's palm offset, to the fit's
        /// own position.
        /// </summary>
        public Vector3 GetDrawPalmPosition()
        {
            return bowPalmRight ? bowPalmRight.position
                : rig && rig.armR ? rig.armR.TransformPoint(PalmLocal(scale)) : transform.position;
        }

        public Vector3 GetBowPalmPosition()
        {
            return bowPalmLeft ? bowPalmLeft.position
                : rig && rig.armL ? rig.armL.TransformPoint(PalmLocal(scale)) : transform.position;
        }

        public float GetBowDrawAimAngle()
        {
            if (!rig || PrimaryKind != WeaponKind.Bow) return 0f;
            // Angle between the character's forward and the pre-release direction from
            // the drawing palm to the bow palm. Aiming does not wait for bow grasp.
            return Vector3.Angle(rig.transform.forward, GetBowPalmPosition() - GetDrawPalmPosition());
        }

        /// <summary>
        /// With replaced segments the nock follows the animated draw; otherwise it is the original
        /// string's position, or the fit's own position when no string exists.
        /// </summary>
        public Vector3 GetBowNockPosition()
        {
            return BowStringReplaced ? rig.weapon.TransformPoint(bowNockLocal)
                : rig && rig.bowString ? rig.bowString.position : transform.position;
        }

        /// <summary>
        /// Unlike GetBowDrawHandDistance, this ignores the nock and any right palm transform and
        /// measures from the original string object to the right arm's palm offset.
        /// </summary>
        public float GetLegacyBowDrawHandDistance()
        {
            return PrimaryKind == WeaponKind.Bow && rig && rig.bowString && rig.armR
                ? Vector3.Distance(rig.bowString.position, rig.armR.TransformPoint(PalmLocal(scale))) : 0f;
        }

        public float GetBowStringEndpointDistance()
        {
            if (PrimaryKind != WeaponKind.Bow || !rig || !rig.weapon || !rig.bowString || bowHalfLength <= 0) return 0;
            if (!BowStringReplaced) return GetLegacyBowStringEndpointDistance();
            BowEnds(out var top, out var bottom);
            // Local down by scale/2 is each segment's lower end, which FitStringSegment placed on
            // the bow tip, so the result is the largest gap between a limb tip and the string.
            var a = stringUpper.TransformPoint(Vector3.down * scale * .5f);
            var b = stringLower.TransformPoint(Vector3.down * scale * .5f);
            return Mathf.Max(Vector3.Distance(rig.weapon.TransformPoint(top), a),
                             Vector3.Distance(rig.weapon.TransformPoint(bottom), b));
        }

        public float GetLegacyBowStringEndpointDistance()
        {
            if (PrimaryKind != WeaponKind.Bow || !rig || !rig.weapon || !rig.bowString || bowHalfLength <= 0) return 0;
            BowEnds(out var top, out var bottom);
            var topTip = rig.weapon.TransformPoint(top);
            var bottomTip = rig.weapon.TransformPoint(bottom);
            // Compares the tips with the ends of the original string mesh, ±bowHalfLength along
            // its y axis.
            var topString = rig.bowString.TransformPoint(Vector3.up * bowHalfLength);
            var bottomString = rig.bowString.TransformPoint(Vector3.down * bowHalfLength);
            return Mathf.Max(Vector3.Distance(topTip, topString), Vector3.Distance(bottomTip, bottomString));
        }
    }

    public static class MotionPresentation
    {
        public static float DrawnSpeed(Vector3 before, Vector3 after, float dt, bool discontinuity = false)
        {
            before.y = after.y = 0;
            var delta = after - before;
            // Uses horizontal distance only and reports 0 for a flagged discontinuity, a
            // non-positive frame time, a frame longer than .25 s, or a jump over 6 units (squared
            // 36). For example, .1 units in .02 s gives 5.
            if (discontinuity || dt <= 0f || dt > .25f || delta.sqrMagnitude > 36f) return 0f;
            return delta.magnitude / dt;
        }

        public static float LocomotionSpeed(Vector3 before, Vector3 after, Vector3 requestedVelocity,
                                            float dt, bool action)
        {
            requestedVelocity.y = 0f;
            float requested = requestedVelocity.magnitude;
            float drawn = DrawnSpeed(before, after, dt);
            // Reports no locomotion during actions, for near-zero requested or drawn speed, or for
            // movement that is not in the requested direction (dot ≤ 0). Otherwise it takes the
            // smaller value, so a request of 4 with drawn 5 gives 4.
            if (action || requested < .02f || drawn <= .02f) return 0f;
            var movement = after - before;
            movement.y = 0f;
            return Vector3.Dot(movement, requestedVelocity) <= 0f ? 0f : Mathf.Min(requested, drawn);
        }

        public static float LungeExtension(float elapsed, float windup, float active, float recovery)
        {
            if (elapsed < windup) return 0f;
            if (elapsed <= windup + active) return 1f;
            // Gives 0 during windup and 1 through the active window, then eases to 0 over
            // recovery; the recovery floor of .001 avoids division by zero. For windup .2, active
            // .1, recovery .4 and elapsed .5: t = .5, result .5.
            return 1f - Mathf.SmoothStep(0f, 1f, (elapsed - windup - active) / Mathf.Max(.001f, recovery));
        }
    }

    /// <summary>
    /// Accumulates fractional credit between frames; as a struct it must be updated in place,
    /// because credit spent through a copy is lost.
    /// </summary>
    public struct CosmeticEmissionClock
    {
        private float credit;
        public int Count(float ratePerSecond, float dt, int maxPerFrame = 2)
        {
            // Negative rates count as 0, dt is capped at .1, and credit is capped just under
            // maxPerFrame + 1, so a stall cannot build a backlog. For example, rate 30 at dt .05
            // adds 1.5, emits 1 and keeps .5.
            credit = Mathf.Min(maxPerFrame + .999f, credit + Mathf.Max(0f, ratePerSecond) * Mathf.Clamp(dt, 0f, .1f));
            int count = Mathf.Min(maxPerFrame, Mathf.FloorToInt(credit + 1e-5f));
            credit = Mathf.Max(0f, credit - count);
            return count;
        }
        public bool Due(float ratePerSecond, float dt) => Count(ratePerSecond, dt, 1) > 0;
    }

    /// <summary>One shared cosmetic budget prevents many NPCs from multiplying particles.</summary>
    public static class CosmeticFxBudget
    {
        /// <summary>
        /// Tokens refill at 160 per second up to 24, and requests more than 36 units from the
        /// player are refused.
        /// </summary>
        public const float PerSecond = 160f, Burst = 24f, Distance = 36f;
        /// <summary>
        /// State is static, so every caller draws from one pool; a lastTime of −1 marks that
        /// nothing has been spent yet.
        /// </summary>
        private static float tokens = Burst, lastTime = -1f;

        public static bool TrySpend(Vector3 position, int cost = 1)
        {
            // Distant requests are refused without touching the tokens; with no player instance,
            // no distance check is made.
            if (Player.I && (Player.I.Pos - position).sqrMagnitude > Distance * Distance) return false;
            float now = Time.unscaledTime;
            // The first call, or a clock that went backwards, resets to a full burst; otherwise
            // tokens refill with elapsed time, e.g. .05 s adds 8, capped at 24.
            tokens = lastTime < 0f || now < lastTime
                ? Burst : Mathf.Min(Burst, tokens + (now - lastTime) * PerSecond);
            lastTime = now;
            // Costs are clamped to 1–8, so a zero or negative cost still spends one token.
            cost = Mathf.Clamp(cost, 1, 8);
            if (tokens < cost) return false;
            tokens -= cost; return true;
        }
    }
}
