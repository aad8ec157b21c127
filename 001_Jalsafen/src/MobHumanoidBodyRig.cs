using UnityEngine;

namespace Jalsafen
{
    /// Articulated humanoid body: two-bone arms and legs bent by the walk cycle and
    /// the attack phases, swaying cloth, an opening jaw and a bouncing sack, plus a
    /// bow draw pose for archers.
    ///
    /// Every motion is scaled by the death fade so a dead body stops moving.
    public sealed class MobHumanoidBodyRig : MobAnatomyRig
    {
        /// <summary>
        /// One authored two-bone limb: its element transforms, native anchors for the
        /// start, hinge and end, the authored segment lengths and how far the hinge
        /// may flex.
        /// </summary>
        public struct Chain
        {
            public Transform upper, lower;
            public Vector3 start, hinge, end;
            public float upperLength, lowerLength;
            public float flexibility;
            public int side;
            public bool leg;
        }

        public struct Cloth
        {
            public Transform joint;
            public Quaternion rest;
            public float side, swing;
        }

        public Chain[] chains;
        public Cloth[] cloth;
        public Transform jaw;
        public float jawOpen;
        public Transform sack;
        public Vector3 sackRest;
        public float chatter;
        public MobWeaponFit equipmentFit;
        public HumanoidRig bowSource;
        public Transform bowPalmLeft;
        public Transform bowPalmRight;
        public bool BowPoseActive { get; private set; }
        public float BowPoseWeight { get; private set; }
        public float BowAimYawCorrection { get; private set; }
        public float BowReachCorrectionNormalized { get; private set; }
        public Vector3 BowCheekAnchorLocal { get; private set; }

        public float GetBowCheekDistanceNormalized()
        {
            if (!bowSource || !bowPalmRight) return 0f;
            // The result is divided by scale, so it is in native units and comparable across
            // skeleton sizes.
            return Vector3.Distance(bowPalmRight.position,
                bowSource.head.TransformPoint(
                    BowCheekAnchorLocal * scale)) / scale;
        }

        /// <summary>The skeleton's own linear metric scale, so every authored anchor
        /// (native units) resolves to world extent. Distances and lengths scale by it;
        /// angles do not.</summary>
        public float scale = 1f;

        public override void Pose(MobAnatomyPose p)
        {
            float death = 1f - p.Death;
            // The bow frame is posed before the arms because the arm solve reads the spine and
            // head turns it sets.
            BowPoseActive = PoseBowFrame(p);
            float move = p.move, clk = p.clock;
            if (chains != null)
            {
                for (int i = 0; i < chains.Length; i++)
                {
                    var c = chains[i];
                    if (c.upper == null || c.lower == null) continue;
                    // During the bow pose the arms are solved toward grip and cheek instead of
                    // following the gait; legs keep walking.
                    if (!c.leg && BowPoseActive)
                    {
                        PoseBowArm(c, p);
                        continue;
                    }

                    // The knee counter-phases the arm; wind-up and strike bend the
                    // limb further by pushing its hinge forward along Z.
                    float reach = Mathf.Sin(p.gait + (c.side < 0 ? 0f : Mathf.PI));
                    Vector3 hinge = c.hinge;
                    // reach is in [-1, 1]; legs bend only on the forward half of the stride, arms
                    // on both halves.
                    var bend = (c.leg ? 0.022f + (float)Mathf.Max(0, reach) * (float)move * 0.065f
                                      + p.Prepare * 0.032f + p.Strike * 0.018f
                             : 0.015f + (float)Mathf.Abs(reach) * (float)move * 0.020f
                                      + p.Prepare * 0.095f + p.Strike * 0.050f);
                    // death is 1 while alive and 0 when fully dead, so every offset below
                    // collapses to the rest pose on death.
                    hinge.z += bend * c.flexibility * scale * death;
                    if (!c.leg)
                    {
                        // The elbows spread sideways while preparing.
                        hinge.x += c.side * p.Prepare * 0.018f * scale * death;
                    }
                    SetSegment(c.upper, c.start, hinge, c.upperLength);
                    SetSegment(c.lower, hinge, c.end, c.lowerLength);
                }
            }
            // The aim correction runs after the arm pass. The arms this frame used the cheek
            // anchor before the correction.
            if (BowPoseActive) AlignBowAim();
            if (jaw != null)
            {
                float open = (p.Prepare * 0.38f + p.Strike * 0.82f
                              + (p.phase == MobMotionPhase.Hit ? 0.35f : 0f)) * death;
                // The chatter oscillation only ever opens the jaw wider than the attack does,
                // never less.
                if (chatter > 0f)
                    open = Mathf.Max(open,
                        chatter * Mathf.Abs(Mathf.Sin((float)clk * 26f)) * death);
                jaw.localRotation = Quaternion.Euler(jawOpen * open, 0f, 0f);
            }
            if (cloth != null)
            {
                for (int i = 0; i < cloth.Length; i++)
                {
                    var c = cloth[i];
                    if (c.joint == null) continue;
                    float idle = Mathf.Sin((float)clk * 2.2f + c.side * 0.7f) * 1.1f;
                    float gait = Mathf.Sin(p.gait + c.side * 1.7f) * p.move * 7f;
                    c.joint.localRotation = c.rest * Quaternion.Euler(
                        (idle + gait + p.Prepare * 7f - p.Strike * 11f) * c.swing * death,
                        Mathf.Sin(p.gait * 0.5f + c.side) * (float)move * 2f * c.swing * death,
                        c.side * p.Strike * 3f * c.swing * death);
                }
            }
            if (sack != null)
            {
                // The sack bobs with the stride and squashes as it lands.
                float stride = Mathf.Abs(Mathf.Sin(p.gait + 0.9f));
                sack.localPosition = sackRest
                    + new Vector3(0f, (stride - 0.5f) * 0.07f * (float)move * scale * death, 0f);
                // Squash is greatest where the bob is lowest. The 0.6 side bulge only partly
                // offsets the vertical squash, so volume is not exactly kept.
                float slam = (1f - stride) * (float)move * 0.06f * death;
                sack.localScale = new Vector3(1f + slam * 0.6f, 1f - slam, 1f + slam * 0.6f);
            }
            if (equipmentFit != null)
                equipmentFit.Refresh(p);
        }

        private bool PoseBowFrame(MobAnatomyPose p)
        {
            // The outputs are reset first so a frame with no bow, or outside the draw phases,
            // reports zero.
            BowPoseWeight = 0f;
            BowReachCorrectionNormalized = 0f;
            BowAimYawCorrection = 0f;
            if (!bowSource || !bowPalmLeft || !bowPalmRight) return false;
            // Both palms start at the grip point of the weapon fit.
            bowPalmLeft.localPosition = bowPalmRight.localPosition = MobWeaponFit.PalmLocal(scale);
            bowPalmLeft.localRotation = bowPalmRight.localRotation = Quaternion.identity;
            bowPalmLeft.localScale = bowPalmRight.localScale = Vector3.one;
            bool corsair = equipmentFit && equipmentFit.Kind == EnemyKind.Corsair;
            BowCheekAnchorLocal = corsair
                ? new Vector3(0.445f, 0.140f, 0.030f)
                : new Vector3(0.430f, 0.150f, -0.060f);
            // The draw reaches full weight in the first 35% of the wind-up, eased by SmoothStep;
            // Contact holds it and Recovery eases it back to zero.
            if (p.phase == MobMotionPhase.Windup)
                BowPoseWeight = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(p.progress / 0.35f));
            else if (p.phase == MobMotionPhase.Contact)
                BowPoseWeight = 1f;
            else if (p.phase == MobMotionPhase.Recovery)
                BowPoseWeight = 1f - Mathf.SmoothStep(0f, 1f, p.progress);
            else
                return false;
            // The spine turns with the draw while the head turns back to keep facing
            // the target.
            bowSource.torso.localRotation = Quaternion.Euler(0f, 65f * BowPoseWeight, 0f);
            bowSource.head.localRotation = Quaternion.Euler(0f, -65f * BowPoseWeight, 0f);
            return true;
        }

        private void AlignBowAim()
        {
            // A small extra yaw places the aim line from the grip hand on the rear
            // cheek without tilting the archer's spine.
            bool corsair = equipmentFit && equipmentFit.Kind == EnemyKind.Corsair;
            // The grip is rotated by the full 65° spine turn, not the weighted one, so the
            // correction angle is the same at every draw weight before being scaled.
            Vector3 hand = Quaternion.Euler(0f, 65f, 0f) *
                (corsair ? new Vector3(-0.30f, 0.76f, 0.40f)
                         : new Vector3(-0.25f, 0.77f, 0.43f));
            Vector3 cheek = new Vector3(0f, 0.62f, 0f) + BowCheekAnchorLocal;
            // Yaw that turns the grip-to-cheek line onto the forward axis. It is weighted by the
            // draw so it fades in and out with the pose.
            BowAimYawCorrection = Mathf.Atan2(cheek.x - hand.x, hand.z - cheek.z)
                             * Mathf.Rad2Deg * BowPoseWeight;
            bowSource.torso.localRotation = Quaternion.Euler(0f, 65f * BowPoseWeight + BowAimYawCorrection, 0f);
            bowSource.head.localRotation = Quaternion.Euler(0f, -65f * BowPoseWeight - BowAimYawCorrection, 0f);
            // The cheek anchor is turned by the same correction so later reads of it agree with
            // the corrected spine.
            BowCheekAnchorLocal = Quaternion.Euler(0f, BowAimYawCorrection, 0f) * BowCheekAnchorLocal;
        }

        private void PoseBowArm(Chain c, MobAnatomyPose p)
        {
            var source = c.side < 0 ? bowSource.armL : bowSource.armR;
            var palm = c.side < 0 ? bowPalmLeft : bowPalmRight;
            bool corsair = equipmentFit && equipmentFit.Kind == EnemyKind.Corsair;
            float w = BowPoseWeight;
            Vector3 hand;
            if (c.side < 0)
            {
                // The support hand travels from its shoulder node to the authored
                // grip, swinging a little outward on the way.
                var restShoulder = source.localPosition / scale;
                Vector3 grip = corsair
                    ? new Vector3(-0.30f, 0.76f, 0.40f)
                    : new Vector3(-0.25f, 0.77f, 0.43f);
                hand = Vector3.Lerp(
                    restShoulder + MobWeaponFit.PalmLocal(1f),
                    grip, w) * scale;
                hand += new Vector3(-0.14f, 0f, 0.06f) * Mathf.Sin(w * Mathf.PI) * scale;
            }
            else
            {
                // The draw hand travels from its shoulder node to the cheek anchor,
                // pulled slightly back once the string is released.
                Vector3 face = bowSource.hips.InverseTransformPoint(
                    bowSource.head.TransformPoint(
                        BowCheekAnchorLocal * scale)) / scale;
                if (p.phase == MobMotionPhase.Contact || p.phase == MobMotionPhase.Recovery)
                    face += new Vector3(0.025f, 0f, -0.025f);
                Vector3 shoulder = Vector3.Lerp(
                    source.localPosition / scale +
                    MobWeaponFit.PalmLocal(1f), face, w);
                shoulder += new Vector3(0.13f, 0f, 0.05f) * Mathf.Sin(w * Mathf.PI);
                hand = bowSource.torso.InverseTransformPoint(bowSource.hips.TransformPoint(shoulder * scale));
            }
            // The shoulder root sits slightly below the source node; the target is raised by the
            // same small lift that is taken back off when placing the palm.
            Vector3 rootNative = source.localPosition + new Vector3(0f, -0.035f, 0f) * scale;
            Vector3 target = hand + Vector3.up * (0.005f * scale);
            var toTarget = target - rootNative;
            float distance = toTarget.magnitude;
            float upper = Vector3.Distance(c.start, c.hinge), lower = Vector3.Distance(c.hinge, c.end);
            // The reach is held just inside the two-bone range so the elbow triangle always
            // exists; the 1e-5 margin scales with the skeleton.
            float solvableDistance = Mathf.Clamp(distance, Mathf.Abs(upper - lower) + 1e-5f * scale,
                upper + lower - 1e-5f * scale);
            // Records the largest distance, in native units, that any arm this frame had to be
            // shortened or lengthened to stay solvable.
            BowReachCorrectionNormalized = Mathf.Max(BowReachCorrectionNormalized,
                Mathf.Abs(distance - solvableDistance) / scale);
            // A zero-length reach has no direction, so straight down is used as the arm axis.
            Vector3 basis = distance > 1e-6f ? toTarget / distance : Vector3.down;
            target = rootNative + basis * solvableDistance;
            Vector3 preferred = c.side < 0 ? new Vector3(-0.85f, 0.48f, 0.10f)
                                           : new Vector3(0.85f, 0.62f, -0.12f);
            // For the non-corsair draw arm the preferred elbow direction is set in hips space and
            // undone by the torso turn, so the elbow stays put while the spine rotates.
            if (!corsair && c.side > 0)
                preferred = Quaternion.Inverse(bowSource.torso.localRotation) *
                    new Vector3(0.85f, 0.35f, -0.35f);
            var pole = preferred * scale - rootNative;
            // The pole is made perpendicular to the reach line so the elbow offset bends the arm
            // without changing where the hand lands.
            pole = pole - basis * Vector3.Dot(pole, basis);
            pole = pole.normalized;
            // Law of cosines: root is the distance from the shoulder to the elbow's foot along the
            // reach line. Example: upper 0.3, lower 0.3, reach 0.4 gives root 0.2 and bend
            // sqrt(0.09 - 0.04) ≈ 0.224.
            float root = (upper * upper - lower * lower + solvableDistance * solvableDistance)
                / (2f * solvableDistance);
            // Clamping to zero keeps the square root defined when rounding puts root a hair past
            // the upper length.
            float bend = Mathf.Sqrt(Mathf.Max(0f, upper * upper - root * root));
            Vector3 elbow = rootNative + basis * root + pole * bend;
            Vector3 elbowLocal = source.InverseTransformPoint(
                bowSource.torso.TransformPoint(elbow));
            Vector3 handLocal = source.InverseTransformPoint(
                bowSource.torso.TransformPoint(target));
            Vector3 root2 = source.InverseTransformPoint(
                bowSource.torso.TransformPoint(rootNative));
            SetSegment(c.upper, root2, elbowLocal, c.upperLength);
            SetSegment(c.lower, elbowLocal, handLocal, c.lowerLength);
            palm.localPosition = source.InverseTransformPoint(
                bowSource.torso.TransformPoint(target -
                    Vector3.up * (0.005f * scale)));
            // The non-corsair draw palm follows the hips' orientation instead of the forearm's.
            palm.localRotation = !corsair && c.side > 0
                ? Quaternion.Inverse(source.rotation) *
                  bowSource.hips.rotation
                : c.lower.localRotation;
        }

        private static void SetSegment(Transform joint, Vector3 start, Vector3 end, float authoredLength)
        {
            // Place the segment at its start, point it toward its end and stretch it
            // along its own Y to the distance between them.
            var dir = end - start;
            joint.localPosition = start;
            joint.localRotation = Quaternion.FromToRotation(Vector3.down, dir);
            // The authored length is floored at 0.001 so a zero length cannot divide by zero; a Y
            // scale of 1 means the authored length.
            joint.localScale = new Vector3(1f, dir.magnitude / Mathf.Max(0.001f, authoredLength), 1f);
        }

    }
}
