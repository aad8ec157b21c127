/*
 * Records transforms with their rest local position, rotation and scale, then on each Pose call
 * rebuilds every recorded transform's local pose from that rest state plus procedural motion. The
 * motion is driven by the pose's clock, gait, move and three phase weights. Add fills a builder
 * list, and Seal must follow, because Pose does nothing until the array exists. Each frame starts
 * from the stored rest values, so offsets never pile up across frames.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public sealed class MobArcaneArtRig : MobAnatomyRig
    {
        public enum JointKind
        {
            Jaw,
            Fan,
            Petal,
            Lid,
            Orbital,
            FloatPlate,
            Leg
        }

        /// <summary>
        /// Holds the rest pose captured at Add time, plus the kind and the tuning values used by
        /// Pose's formulas.
        /// </summary>
        private struct Joint
        {
            public Transform t;
            public Vector3 p;
            public Vector3 s;
            public Quaternion q;
            public JointKind kind;
            public int side;
            public int index;
            public float size;
        }

        private readonly List<Joint> building = new List<Joint>(16);
        private Joint[] joints;

        /// <summary>
        /// The transform's current local values become its rest pose, so add it before anything has
        /// moved it.
        /// </summary>
        public void Add(Transform t, JointKind kind, int side = 1, int index = 0, float size = 1f)
        {
            building.Add(new Joint
            {
                t = t,
                p = t.localPosition,
                q = t.localRotation,
                s = t.localScale,
                kind = kind,
                side = side,
                index = index,
                size = size
            });
        }

        public void Seal()
        {
            // Holds only the joints added since the last Seal, so sealing again replaces earlier
            // joints rather than extending them.
            joints = building.ToArray();
            building.Clear();
            ExtraBones = joints.Length;
        }

        public override void Pose(MobAnatomyPose p)
        {
            if (joints == null) return;
            float strike = p.Prepare, recover = p.Strike, close = p.Death;
            for (int bone = 0; bone < joints.Length; bone++)
            {
                Joint j = joints[bone];
                // Skips transforms Unity has destroyed, using the object's boolean conversion.
                if (!j.t) continue;
                Vector3 offset = j.p;
                Vector3 angle = Vector3.zero;
                Vector3 scale = j.s;
                // Index staggers the phase: index 1 lags index 0 by 0.7 radians.
                float wave = Mathf.Sin(p.clock * 3.1f - j.index * 0.7f);
                // At Death 1, alive is 0, so only the death terms remain.
                float alive = 1f - close;
                switch (j.kind)
                {
                    case JointKind.Jaw:
                        // Prepare 1 with the other weights and wave at 0 gives 34 degrees, and
                        // full Death gives 18.
                        angle.x = (4f + strike * 30f + recover * 12f + wave * 2f) * alive + close * 18f;
                        break;

                    case JointKind.Fan:
                        angle = new Vector3(
                            wave * (4f + p.move * 6f) - strike * 14f + recover * 9f,
                            Mathf.Sin(p.clock * 2f - j.index) * 4f,
                            j.side * (strike * 13f - recover * 8f + wave * 3f));
                        angle *= alive;
                        // Added after the scaling by alive, so the death tilt survives it.
                        angle.z += j.side * close * 37f;
                        break;

                    case JointKind.Petal:
                        angle.x = (wave * 5f - strike * 43f + recover * 18f) * alive + close * 48f;
                        break;

                    case JointKind.Lid:
                        // With side 1 and size 1 at full Death, the offset drops by 0.32.
                        offset.y -= j.side * (0.05f + strike * 0.08f + close * 0.27f) * j.size;
                        angle.x = j.side * (strike * 12f + close * 30f);
                        break;

                    case JointKind.Orbital:
                        // Index times 2π/3 spaces three orbitals 120 degrees apart, and a higher
                        // index orbits faster.
                        float orbit = p.clock * (1f + j.index * 0.3f) + j.index * Mathf.PI * 2f / 3f;
                        // Replaces the rest position outright instead of adding to it.
                        offset = new Vector3(Mathf.Cos(orbit) * 0.7f, Mathf.Sin(orbit * 1.3f) * 0.4f, Mathf.Sin(orbit) * 0.7f) * j.size;
                        offset.y -= close * 0.5f * j.size;
                        // At full Death the scale shrinks to 30 percent of rest.
                        scale *= 1f - close * 0.7f;
                        break;

                    case JointKind.FloatPlate:
                        offset.y += (wave * 0.035f + strike * 0.12f - recover * 0.08f - close * 0.18f) * j.size;
                        angle.z = j.side * (wave * 3f + strike * 16f + close * 35f);
                        break;

                    case JointKind.Leg:
                        // Max keeps the gait swing one-directional, and side shifts its phase in
                        // radians.
                        angle.x = Mathf.Max(0f, Mathf.Sin(p.gait + j.side)) * p.move * 32f + strike * 25f - recover * 15f + close * 55f;
                        break;
                }

                j.t.localPosition = offset;
                // Multiplying on the right applies the angles in the joint's own rest frame.
                j.t.localRotation = j.q * Quaternion.Euler(angle);
                j.t.localScale = scale;
            }
        }
    }
}
