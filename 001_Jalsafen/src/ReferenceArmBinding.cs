/*
 * Solves a two-bone arm so a palm point reaches a world target, then blends the result by a
 * weight. Configure must run first: it records the elbow and hand rest poses and fixes the palm
 * point in the hand's space. Solve resets the lower arm to that rest pose and bends shoulder and
 * elbow toward the target with the law of cosines. It then turns the hand to a requested wrist
 * rotation while keeping the palm in place, and leaves the remaining miss in ReachError.
 */
using UnityEngine;

namespace Jalsafen
{
    public sealed class ReferenceArmBinding : MonoBehaviour
    {
        public Transform shoulder;
        public Transform elbow;
        public Transform hand;
        /// <summary>
        /// Rest poses and palm offsets captured by Configure; RestoreLower writes the rest values
        /// back before every solve.
        /// </summary>
        Vector3 elbowRest, handRestPosition, palmInHand, palmInElbow;
        Quaternion elbowRestRotation, handRestRotation;

        /// <summary>
        /// World distance between the palm and the target after the last Solve. It is nonzero when
        /// the target was out of reach or weight was below 1, and RestoreLower sets it to 0.
        /// </summary>
        public float ReachError { get; private set; }
        public Vector3 TargetWorld { get; private set; }
        public Vector3 PalmWorld => hand ? hand.TransformPoint(palmInHand) : Vector3.zero;

        public void Configure(Transform shoulderPivot, Transform elbowPivot,
            Transform handContainer, Vector3 authoredPalmInShoulder, float scale)
        {
            shoulder = shoulderPivot;
            elbow = elbowPivot;
            hand = handContainer;
            elbowRest = elbow.localPosition;
            elbowRestRotation = elbow.localRotation;
            handRestPosition = hand.localPosition;
            handRestRotation = hand.localRotation;
            // The authored palm is given in shoulder space and scaled, then stored relative to the
            // hand so PalmWorld follows the hand as it moves.
            Vector3 palmWorld = shoulder.TransformPoint(authoredPalmInShoulder * scale);
            palmInHand = hand.InverseTransformPoint(palmWorld);
            palmInElbow = elbow.InverseTransformPoint(palmWorld);
        }

        public void RestoreLower()
        {
            if (!elbow || !hand) return;
            elbow.localPosition = elbowRest; elbow.localRotation = elbowRestRotation;
            hand.localPosition = handRestPosition; hand.localRotation = handRestRotation;
            ReachError = 0f;
        }

        public void Solve(Vector3 target, Vector3 pole, Quaternion wristWorld, float weight)
        {
            if (!shoulder || !elbow || !hand || weight <= 0f) return;
            // Measuring the bone lengths from the rest pose keeps each solve independent of the
            // previous frame's result.
            RestoreLower();
            TargetWorld = target;
            Quaternion shoulder0 = shoulder.localRotation, elbow0 = elbow.localRotation;
            Vector3 p0 = shoulder.position;
            float upper = Vector3.Distance(p0, elbow.position), lower = Vector3.Distance(elbow.position, PalmWorld);
            Vector3 toTarget = target - p0; float distance = toTarget.magnitude;
            // On a degenerate distance or bone length the arm stays at its rest pose with
            // ReachError 0.
            if (distance < 0.0001f || upper < 0.0001f || lower < 0.0001f) return;
            Vector3 axis = toTarget / distance;
            // Keeping reach just inside the range the two bones can span keeps the triangle valid,
            // so the square root below never sees a negative value.
            float reach = Mathf.Clamp(distance, Mathf.Abs(upper - lower) + 0.0001f, upper + lower - 0.0001f);
            Vector3 desiredPalm = p0 + axis * reach;
            // along is the elbow's distance along the shoulder-target axis and height is its
            // offset from that axis; for example upper 0.3, lower 0.3 and reach 0.4 give along 0.2
            // and height about 0.224.
            float along = (upper * upper - lower * lower + reach * reach) / (2f * reach);
            float height = Mathf.Sqrt(Mathf.Max(0f, upper * upper - along * along));
            // The elbow bends toward the pole. If the pole lies on the axis it falls back to the
            // shoulder's right, then to a horizontal side.
            Vector3 bendAxis = Vector3.ProjectOnPlane(pole - p0, axis);
            if (bendAxis.sqrMagnitude < 0.0001f) bendAxis = Vector3.ProjectOnPlane(shoulder.right, axis);
            if (bendAxis.sqrMagnitude < 0.0001f) bendAxis = Vector3.Cross(axis, Vector3.up);
            bendAxis.Normalize();
            Vector3 desiredElbow = p0 + axis * along + bendAxis * height;
            shoulder.rotation = Quaternion.FromToRotation(elbow.position - p0, desiredElbow - p0) * shoulder.rotation;
            elbow.rotation = Quaternion.FromToRotation(PalmWorld - elbow.position, desiredPalm - elbow.position) * elbow.rotation;
            Quaternion fullShoulder = shoulder.localRotation, fullElbow = elbow.localRotation;
            // The full solve rotations are slerped from the pre-solve local rotations by weight.
            shoulder.localRotation = Quaternion.Slerp(shoulder0, fullShoulder, weight);
            elbow.localRotation = Quaternion.Slerp(elbow0, fullElbow, weight);
            // Turning the hand about its own pivot would move the palm, so the palm is recorded
            // first and the hand is shifted back onto it.
            Vector3 palm = PalmWorld;
            hand.rotation = Quaternion.Slerp(hand.rotation, wristWorld, weight);
            hand.position += palm - PalmWorld;
            ReachError = Vector3.Distance(PalmWorld, target);
        }
    }
}
