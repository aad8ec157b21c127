/*
 * Records a beast's joints with their rest local transforms, then poses each registered joint
 * whose transform still exists. Each pose sets the joint's local rotation and scale to its rest
 * value plus procedural offsets driven by gait, clock, movement, wind-up, strike and death
 * weights. Add snapshots the current transform as rest, and CaptureRest can refresh that snapshot
 * later. Only listed joints move, so registration must come before posing, and PoseRiderOnly
 * limits posing to rider joints. A separate static entry point fills triangle and draw counts by
 * offering the enemy to the beast, humanoid and arcane builders in turn.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    // Beast skeleton: jaw, tail, wings, rider assembly,
    // and an arthropod mode with articulated knees/pincers.
    public sealed class MobBeastAnatomyRig : MobAnatomyRig
    {
        /// <summary>
        /// Rest snapshot for one bone. Role picks the motion formula, ordinal offsets its phase
        /// along a chain, and side signs the motion so mirrored joints bend opposite ways.
        /// </summary>
        private sealed class Joint
        {
            public Transform t;
            public Vector3 position, scale;
            public Quaternion rotation;
            public MobBeastJointRole role;
            public int ordinal;
            public float side;
        }

        private readonly List<Joint> joints = new List<Joint>(32);
        public EnemyKind kind;
        public Transform RiderWeaponArm, RiderSpear;
        public Vector3 RiderPalmLocal, RiderShaftCenterLocal, RiderShaftAxisLocal;
        public float RiderShaftGripFromCenter;
        public int JointCount { get { return joints.Count; } }

        /// <summary>
        /// World-space distance from the palm point on the weapon arm to the spear grip, which lies
        /// RiderShaftGripFromCenter units along the shaft axis from its centre; returns 0 if either
        /// transform is missing or destroyed.
        /// </summary>
        public float GetRiderGripDistance()
        {
            if (!RiderWeaponArm || !RiderSpear) return 0f;
            return Vector3.Distance(
                RiderWeaponArm.TransformPoint(RiderPalmLocal),
                RiderSpear.TransformPoint(RiderShaftCenterLocal + RiderShaftAxisLocal * RiderShaftGripFromCenter));
        }

        /// <summary>
        /// The bone's current local values become its rest pose, so call this before posing moves
        /// it; duplicate transforms are not checked.
        /// </summary>
        public void Add(Transform t, MobBeastJointRole role, int ordinal, float side)
        {
            joints.Add(new Joint
            {
                t = t,
                position = t.localPosition,
                rotation = t.localRotation,
                scale = t.localScale,
                role = role,
                ordinal = ordinal,
                side = side
            });
        }

        public void CaptureRest(Transform t)
        {
            // Only the first entry for t is refreshed, and an unregistered transform is ignored.
            for (int a = 0; a < joints.Count; a++)
                if (joints[a].t == t) { joints[a].position = t.localPosition; joints[a].rotation = t.localRotation; joints[a].scale = t.localScale; return; }
        }

        public override void Pose(MobAnatomyPose p) { PoseInternal(p, false); }
        // Poses only rider-owned joints; creature joints stay on their animation clips.
        public void PoseRiderOnly(MobAnatomyPose p) { PoseInternal(p, true); }

        private void PoseInternal(MobAnatomyPose p, bool riderOnly)
        {
            // Only move is clamped to 0..1. As death rises, alive fades the living motion out
            // while each role adds its own fixed death offset; a jaw at death 1 ends at 17
            // degrees.
            float move = Mathf.Clamp01(p.move), prep = p.Prepare, strike = p.Strike, death = p.Death;
            float alive = 1f - death;
            bool biped = kind == EnemyKind.DrakeRider || kind == EnemyKind.EmberWhelp;
            bool tailFish = biped || kind == EnemyKind.Salamander || kind == EnemyKind.SandShark;
            for (int a = 0; a < joints.Count; a++)
            {
                Joint j = joints[a];
                if (!j.t) continue;
                if (riderOnly && j.role != MobBeastJointRole.Rider && j.role != MobBeastJointRole.RiderArm)
                    continue;
                Vector3 r = Vector3.zero, o = Vector3.zero, s = Vector3.one;
                float swing = Mathf.Sin(p.gait + j.ordinal * 0.65f);
                switch (j.role)
                {
                    case MobBeastJointRole.Jaw:
                        // Bipeds gape wider: at prepare 1, strike 0 and death 0, a biped jaw opens
                        // 4 + 31 = 35 degrees, against 1 + 25 = 26 for other kinds.
                        r.x = ((biped ? 4f : 1f) + prep * (biped ? 31f : 25f) + strike * (biped ? 11f : 2f)) * alive + 17f * death;
                        break;
                    case MobBeastJointRole.Tail:
                        float speed = kind == EnemyKind.Salamander || kind == EnemyKind.SandShark ? 3.3f : 2.6f;
                        // Subtracting ordinal * 0.72 delays each segment so the sway travels down
                        // the tail. The amplitude keeps a quarter of its size at move 0 and
                        // reaches full size at move 1.
                        r.y = (Mathf.Sin(p.clock * speed - j.ordinal * 0.72f + j.side * 0.3f) * (tailFish ? 12f : 8f) * (0.25f + move * 0.75f) + j.side * prep * 6f) * alive;
                        r.x = (-prep * 7f + strike * 5f + Mathf.Sin(p.clock * 1.6f - j.ordinal) * 2f) * alive + 13f * death;
                        break;
                    case MobBeastJointRole.Wing:
                        r.z = j.side * (13f + Mathf.Sin(p.gait * 0.5f - 0.5f) * 7f * move + prep * 28f - strike * 17f) * alive + j.side * 51f * death;
                        r.y = j.side * (8f * prep - 13f * strike) * alive;
                        break;
                    case MobBeastJointRole.Rider:
                        r.x = (-9f * prep + 14f * strike - Mathf.Sin(p.gait) * 3.5f * move) * alive + 23f * death;
                        r.z = -Mathf.Sin(p.gait * 0.5f) * 3f * move * alive;
                        break;
                    case MobBeastJointRole.RiderArm:
                        r.x = (-24f * prep + 35f * strike) * alive + 38f * death;
                        r.y = -8f * prep * alive;
                        break;
                    case MobBeastJointRole.ArthropodKnee:
                        // Odd ordinals are shifted half a cycle so alternate legs step in
                        // opposition, with a small per-leg stagger; ordinal 3 gets pi + 0.54.
                        // Max(0, cos) lets a knee lift during only half of each cycle.
                        float phase = p.gait + (j.ordinal % 2) * Mathf.PI + (j.ordinal % 4) * 0.18f;
                        r.z = j.side * (Mathf.Max(0f, Mathf.Cos(phase)) * 14f * move + prep * 3f) * alive + j.side * 32f * death;
                        r.x = Mathf.Sin(phase) * 3f * move * alive;
                        break;
                    case MobBeastJointRole.ScorpionTail:
                        r.x = (-prep * (14f + j.ordinal * 7f) + strike * (20f + j.ordinal * 12f)) * alive + 18f * death;
                        r.z = Mathf.Sin(p.clock * 1.8f - j.ordinal * 0.5f) * 3f * alive;
                        break;
                    case MobBeastJointRole.Pincer:
                        r.y = j.side * (prep * 19f - strike * 23f) * alive;
                        r.x = (-prep * 7f + strike * 10f) * alive + 25f * death;
                        break;
                    case MobBeastJointRole.ClawFinger:
                        r.y = j.side * (7f + 24f * prep - 11f * strike) * alive + j.side * 20f * death;
                        break;
                    case MobBeastJointRole.Mandible:
                        r.y = j.side * (4f + prep * 19f - strike * 7f + Mathf.Sin(p.clock * 3f + j.side) * 2f) * alive;
                        r.x = death * 20f;
                        break;
                    case MobBeastJointRole.Antenna:
                        r.x = Mathf.Sin(p.clock * 2.8f + j.side) * 6f * alive - prep * 11f;
                        r.y = j.side * Mathf.Sin(p.clock * 1.6f + 0.6f) * 8f * alive;
                        break;
                    case MobBeastJointRole.Elytron:
                        r.z = j.side * (2f + move * 5f + prep * 15f) * alive;
                        break;
                    case MobBeastJointRole.Cap:
                        r.z = (Mathf.Sin(p.clock * 1.7f) * 1.8f + swing * move * 2f) * alive;
                        r.x = -prep * 8f + strike * 7f;
                        float pulse = Mathf.Sin(p.clock * 2.1f) * 0.012f * alive + prep * 0.055f;
                        s = new Vector3(1f + pulse, 1f - pulse * 0.45f, 1f + pulse);
                        break;
                }
                // Offsets apply in the bone's rest frame, with the rest rotation times the Euler
                // offset and per-axis scaling, so roles with no case return to rest.
                j.t.localPosition = j.position + o;
                j.t.localRotation = j.rotation * Quaternion.Euler(r);
                j.t.localScale = Vector3.Scale(j.scale, s);
            }
        }
    }

    public static class MobDesignSignatures
    {
        /// <summary>
        /// Zeroes both counts and stops there for totems. Otherwise the beast and humanoid builders
        /// claim the enemy by returning true, and whatever neither claims goes to the arcane
        /// builder.
        /// </summary>
        public static void Build(Enemy enemy, Transform visual, out int triangles, out int draws)
        {
            triangles = 0; draws = 0;
            if (enemy.kind == EnemyKind.Totem) return; // totem remains bespoke
            if (MobBeastAnatomy.Build(enemy, visual, out triangles, out draws)) return;
            if (MobHumanoidAnatomy.Build(enemy, visual, out triangles, out draws)) return;
            MobArcaneAnatomy.Build(enemy, visual, out triangles, out draws);
        }
    }
}
