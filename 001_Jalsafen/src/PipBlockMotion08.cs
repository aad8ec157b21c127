/*
 * Drives one or more tail bone chains with damped angle springs, then rotates bones so no tail
 * mesh vertex sinks below a ground height; a static class of named tuning values sits beside it.
 * The constructor snapshots rest poses, derives per-segment pitch and yaw axes, and gathers
 * deduplicated vertices of meshes under each chain, shared through a static cache keyed by mesh.
 * Each frame Pose or PosePreview turns motion into rates for Advance, which restores rest poses,
 * steps the springs, writes rotations, levels paws and calls ProjectGround. ProjectGround lifts
 * the lowest vertex, stores the lift as a correction that decays next step, and fills telemetry.
 * CloneFor rebuilds an instance on copied transforms and carries state across, re-expressed in the
 * copy's frame.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Jalsafen
{
    // Projects Pip's real tail mesh through local-space spring angles. Every
    // mesh vertex under a tail segment is measured in world space, then any
    // ground penetration is removed by twisting segments about their
    // world-space pivots.
    public sealed class PipBlockMotion08
    {
        /// <summary>
        /// Underdamped oscillator advanced by its exact closed-form solution over dt rather than by
        /// integration, so long steps stay stable; p is an angle in degrees, later used directly in
        /// AngleAxis, and v is its rate.
        /// </summary>
        private struct Spring
        {
            internal float p, v;
            internal void Step(float target, float frequency, float damping, float dt)
            {
                float omega = frequency * 2f * Mathf.PI;
                // Damping is clamped below 1, so 1 - k*k stays positive and wd is never zero when
                // dividing; e.g. frequency 1 and damping 0.5 give omega ≈ 6.283 and wd ≈ 5.441.
                float k = Mathf.Clamp(damping, 0.05f, 0.99f);
                float wd = omega * Mathf.Sqrt(1f - k * k);
                float e = Mathf.Exp(-k * omega * dt);
                float c = Mathf.Cos(wd * dt);
                float s = Mathf.Sin(wd * dt);
                // The state is solved relative to the target: x is the offset, y the velocity,
                // both shrunk by the decay envelope e and rotated by the damped phase c, s.
                float x = p - target;
                float y = v;
                p = target + e * (x * c + (y + k * omega * x) * s / wd);
                v = e * (y * c - (omega * omega * x + k * omega * y) * s / wd);
            }
        }
        /// <summary>
        /// Key that matches vertex positions only when all three floats are bit-identical, so 0 and
        /// -0 count as different positions.
        /// </summary>
        private struct VertexKey : IEquatable<VertexKey>
        {
            private int x, y, z;
            internal VertexKey(Vector3 p)
            {
                FloatBits a, b, c;
                // The int field is written before the float overlays it, so C# definite-assignment
                // rules allow reading a.i afterwards.
                a.i = 0; b.i = 0; c.i = 0;
                a.f = p.x; b.f = p.y; c.f = p.z;
                x = a.i; y = b.i; z = c.i;
            }
            public bool Equals(VertexKey other) { return x == other.x && y == other.y && z == other.z; }
            public override bool Equals(object other) { return other is VertexKey && Equals((VertexKey)other); }
            /// <summary>
            /// Multiplies by 397 and XORs; overflow wraps in the default unchecked context.
            /// </summary>
            public override int GetHashCode() { return (x * 397 ^ y) * 397 ^ z; }
        }
        /// <summary>
        /// A mesh under a chain: its transform, its shared deduplicated local-space vertices, a
        /// bitmask with bit s set when segment s is the mesh transform or an ancestor of it, and
        /// the localToWorld matrix last cached by Lowest.
        /// </summary>
        private sealed class Part
        {
            internal Transform transform;
            internal Vector3[] vertices;
            internal int ancestors;
            internal Matrix4x4 world;
        }
        /// <summary>
        /// Both fields sit at offset 0, so writing f and reading i yields the float's raw bit
        /// pattern with no numeric conversion.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct FloatBits
        {
            [FieldOffset(0)] internal float f;
            [FieldOffset(0)] internal int i;
        }

        /// <summary>
        /// Per-tail diagnostics: tip world position and its running bounds since Reset, lowest
        /// vertex height, largest correction angle, root and tip yaw spring angles, vertex count,
        /// ground rotations applied, and flags for clamping and remaining penetration.
        /// </summary>
        public struct TailTelemetry
        {
            public Vector3 tip, tipMin, tipMax;
            public float minimumY, correctionDegrees, rootYaw, tipYaw;
            public int probes, projections;
            public bool limited, unresolved;
        }

        private readonly Transform[][] chains;
        private readonly Transform[] paws;
        private readonly Transform actorFrame;
        private readonly Transform tailRoot;
        private readonly Part[][] parts;
        private readonly Part[] tipParts;
        private readonly Vector3[] tipPoints;
        /// <summary>
        /// Rest local position, scale and axes per tail and segment; both axes are in the segment's
        /// own local space.
        /// </summary>
        private readonly Vector3[][] restP, restS, pitchAxis, yawAxis;
        /// <summary>
        /// candidate is the spring-driven local rotation before ground lifting; correction is the
        /// extra local rotation ground projection added, carried into the next Advance where it
        /// decays.
        /// </summary>
        private readonly Quaternion[][] restQ, candidate, correction;
        private readonly Spring[][] pitch, yaw;
        private readonly TailTelemetry[] telemetry;
        private readonly float actualScale;
        private Quaternion rootRest, previousRoot;
        private Vector3 previousPosition, previousVelocity, acceleration;
        private float previousYaw;
        private double clock;
        private bool tracked, previewStarted, measured;
        private float previewTime;
        private int evaluations, unresolved;
        /// <summary>
        /// Keyed by the shared mesh asset, so repeated meshes, other tails and clones reuse one
        /// deduplicated array; the first instance to see a mesh fixes its contents.
        /// </summary>
        private static readonly Dictionary<Mesh, Vector3[]> vertexCache = new Dictionary<Mesh, Vector3[]>();

        public int TailCount { get { return chains.Length; } }
        public int UniqueProbeCount { get; private set; }
        public int ProbeEvaluations { get { return evaluations; } }
        public int UnresolvedTails { get { return unresolved; } }
        public float Clock { get { return (float)clock; } }
        /// <summary>
        /// The index is clamped, so out-of-range values return the first or last tail.
        /// </summary>
        public TailTelemetry Tail(int index) { return telemetry[Mathf.Clamp(index, 0, telemetry.Length - 1)]; }

        public PipBlockMotion08(Transform[][] tailChains, MeshFilter[] bodyMeshes, float scale,
            Transform[] pawNodes = null, Transform frame = null)
        {
            if (tailChains == null || tailChains.Length == 0 || bodyMeshes == null)
                throw new ArgumentException("Pip08 requires real tail chains and meshes.");
            // Scale is floored at 0.01 because it scales the ground thresholds and acceleration
            // divisor below.
            actualScale = Mathf.Max(0.01f, scale);
            actorFrame = frame;
            chains = new Transform[tailChains.Length][];
            parts = new Part[chains.Length][];
            tipParts = new Part[chains.Length];
            tipPoints = new Vector3[chains.Length];
            restP = new Vector3[chains.Length][];
            restS = new Vector3[chains.Length][];
            pitchAxis = new Vector3[chains.Length][];
            yawAxis = new Vector3[chains.Length][];
            restQ = new Quaternion[chains.Length][];
            candidate = new Quaternion[chains.Length][];
            correction = new Quaternion[chains.Length][];
            pitch = new Spring[chains.Length][];
            yaw = new Spring[chains.Length][];
            telemetry = new TailTelemetry[chains.Length];
            // The paw array is copied, so later edits to the caller's array do not reach this
            // instance.
            paws = pawNodes != null ? (Transform[])pawNodes.Clone() : new Transform[0];

            // Gathers each given filter with a mesh, plus any descendant filter named "outline";
            // the set stops a filter from being added twice when listed again or found as a child.
            List<MeshFilter> meshes = new List<MeshFilter>();
            HashSet<MeshFilter> unique = new HashSet<MeshFilter>();
            for (int i = 0; i < bodyMeshes.Length; i++)
            {
                MeshFilter mesh = bodyMeshes[i];
                if (!mesh || !mesh.sharedMesh) continue;
                if (unique.Add(mesh)) meshes.Add(mesh);
                MeshFilter[] childMeshes = mesh.GetComponentsInChildren<MeshFilter>(true);
                for (int c = 0; c < childMeshes.Length; c++)
                {
                    MeshFilter child = childMeshes[c];
                    if (child && child.sharedMesh && child.name == "outline" && unique.Add(child))
                        meshes.Add(child);
                }
            }

            for (int t = 0; t < chains.Length; t++)
            {
                // Each chain needs three or four segments, each a descendant of the previous one;
                // the minimum of three keeps s - 1 valid for the last segment and the along
                // divisor in Advance nonzero.
                if (tailChains[t] == null || tailChains[t].Length < 3 || tailChains[t].Length > 4)
                    throw new ArgumentException("Pip08 expects three or four segments per tail.");
                chains[t] = (Transform[])tailChains[t].Clone();
                int c = chains[t].Length;
                restP[t] = new Vector3[c]; restS[t] = new Vector3[c]; restQ[t] = new Quaternion[c];
                candidate[t] = new Quaternion[c]; correction[t] = new Quaternion[c];
                pitch[t] = new Spring[c]; yaw[t] = new Spring[c];
                pitchAxis[t] = new Vector3[c]; yawAxis[t] = new Vector3[c];
                for (int s = 0; s < c; s++)
                {
                    Transform transform = chains[t][s];
                    if (!transform || (s > 0 && !transform.IsChildOf(chains[t][s - 1])))
                        throw new ArgumentException("Pip08 tail hierarchy is invalid.");
                    restP[t][s] = transform.localPosition;
                    restS[t][s] = transform.localScale;
                    restQ[t][s] = transform.localRotation;
                    // Direction toward the next segment, or for the last segment the continuation
                    // from its parent.
                    Vector3 toward = s + 1 < c ? chains[t][s + 1].position - transform.position
                        : transform.position - chains[t][s - 1].position;
                    // Pitch axis is horizontal and perpendicular to the segment; normalized gives
                    // a zero vector only for a near-zero cross product, meaning a segment pointing
                    // straight up or down or coincident bones, and then the bone's right axis is
                    // used.
                    Vector3 axis = Vector3.Cross(toward.normalized, Vector3.up);
                    Vector3 world = axis.normalized;
                    if (world.sqrMagnitude < .1f) world = transform.right;
                    // Both axes are stored in the segment's local frame at rest, matching how
                    // Advance applies them after restQ.
                    pitchAxis[t][s] = transform.InverseTransformDirection(world).normalized;
                    yawAxis[t][s] = transform.InverseTransformDirection(Vector3.up).normalized;
                }

                List<Part> tailParts = new List<Part>();
                foreach (MeshFilter mesh in meshes)
                {
                    // Because segments nest, a mesh under segment 2 of four gets bits 0, 1 and 2,
                    // mask 0b0111; meshes with no bit set belong to another tail or none.
                    int mask = 0;
                    for (int s = 0; s < c; s++)
                        if (mesh.transform == chains[t][s] || mesh.transform.IsChildOf(chains[t][s])) mask |= 1 << s;
                    if (mask == 0) continue;
                    Vector3[] vertices;
                    if (!vertexCache.TryGetValue(mesh.sharedMesh, out vertices))
                    {
                        HashSet<VertexKey> seen = new HashSet<VertexKey>();
                        List<Vector3> unique3 = new List<Vector3>();
                        Vector3[] source = mesh.sharedMesh.vertices;
                        for (int v = 0; v < source.Length; v++) if (seen.Add(new VertexKey(source[v]))) unique3.Add(source[v]);
                        vertices = unique3.ToArray();
                        vertexCache.Add(mesh.sharedMesh, vertices);
                    }
                    tailParts.Add(new Part { transform = mesh.transform, vertices = vertices, ancestors = mask });
                    // Counts per tail, so a mesh lying under two tails is counted twice.
                    UniqueProbeCount += vertices.Length;
                }
                if (tailParts.Count == 0) throw new ArgumentException("Pip08 tail has no actual mesh vertices.");
                parts[t] = tailParts.ToArray();
                // The tip probe is the vertex, among meshes under the last segment, farthest from
                // the chain root at construction; it is kept in mesh-local space so telemetry
                // follows it as bones move.
                float best = -1f;
                for (int p = 0; p < parts[t].Length; p++)
                {
                    if ((parts[t][p].ancestors & (1 << (c - 1))) == 0) continue;
                    for (int v = 0; v < parts[t][p].vertices.Length; v++)
                    {
                        Vector3 delta = parts[t][p].transform.TransformPoint(parts[t][p].vertices[v]) - chains[t][0].position;
                        float score = delta.sqrMagnitude;
                        if (score > best)
                        {
                            best = score; tipParts[t] = parts[t][p]; tipPoints[t] = parts[t][p].vertices[v];
                        }
                    }
                }
                if (tipParts[t] == null) throw new ArgumentException("Pip08 last segment has no visible tip geometry.");
            }

            // Only the first tail's parent serves as the tail root for root rotation rates and
            // preview swing.
            tailRoot = chains[0][0].parent;
            rootRest = tailRoot ? tailRoot.localRotation : Quaternion.identity;
            Reset();
        }

        /// <summary>
        /// Clears spring states, corrections, telemetry, counters and tracking flags; transforms
        /// and previous position, yaw and root are left for the caller to set.
        /// </summary>
        public void Reset()
        {
            clock = 0d; tracked = previewStarted = measured = false;
            evaluations = unresolved = 0; previousVelocity = acceleration = Vector3.zero;
            for (int t = 0; t < chains.Length; t++)
            {
                telemetry[t] = new TailTelemetry();
                for (int s = 0; s < chains[t].Length; s++)
                {
                    pitch[t][s] = new Spring(); yaw[t][s] = new Spring();
                    correction[t][s] = Quaternion.identity;
                }
            }
        }

        public void Pose(float dt, WolfRig rig)
        {
            // Ground height falls back in order: the actor's parent y, the actor's y plus 0.06
            // times scale, then 0.
            Transform actor = actorFrame ? actorFrame : rig ? rig.transform : null;
            float ground = actor && actor.parent ? actor.parent.position.y
                : actor ? actor.position.y + .06f * actualScale : 0f;
            Pose(dt, rig, ground);
        }

        public void Pose(float dt, WolfRig rig, float groundY)
        {
            // Does nothing without an enabled rig, with a non-positive dt, or during a hit freeze
            // unless the rig is in its dead pose.
            if (!rig || !rig.enableReferenceLocomotion || dt <= 0f || (rig.hitFreeze > 0f && !rig.deadPose)) return;
            Transform actor = actorFrame ? actorFrame : rig.transform;
            Vector3 position = actor.position;
            float yaw = actor.eulerAngles.y;
            Quaternion root = tailRoot ? tailRoot.localRotation : Quaternion.identity;
            // A step over 0.25 s or a move over 6 units (squared 36) counts as a jump: state
            // resets, bones snap to rest and are lifted, and no spring step runs, so the next
            // frame differences against this one.
            if (dt > .25f || (tracked && (position - previousPosition).sqrMagnitude > 36f))
            {
                Reset(); previousPosition = position; previousYaw = yaw; previousRoot = root; tracked = true;
                Restore(); LevelPaws(yaw); ProjectGround(groundY); return;
            }
            // Rates come from finite differences and are zero on the first tracked frame;
            // DeltaAngle wraps, so 359° to 1° is +2°, and root rates are capped at ±360 °/s.
            Vector3 velocity = tracked ? (position - previousPosition) / dt : Vector3.zero;
            float turn = tracked ? Mathf.DeltaAngle(previousYaw, yaw) / dt : 0f;
            Vector3 from = previousRoot.eulerAngles, to = root.eulerAngles;
            float pitchRate = tracked ? Mathf.Clamp(Mathf.DeltaAngle(from.x, to.x) / dt, -360f, 360f) : 0f;
            float headingRate = tracked ? Mathf.Clamp(Mathf.DeltaAngle(from.y, to.y) / dt, -360f, 360f) : 0f;
            previousPosition = position; previousYaw = yaw; previousRoot = root; tracked = true;
            Advance(dt, velocity, turn, pitchRate, headingRate, actor.rotation, yaw, groundY);
        }

        /// <summary>
        /// Animates without a rig from an absolute time source; NaN or infinite time is ignored.
        /// </summary>
        public void PosePreview(float absoluteUnscaledTime, float groundY)
        {
            if (float.IsNaN(absoluteUnscaledTime) || float.IsInfinity(absoluteUnscaledTime)) return;
            float delta = previewStarted ? absoluteUnscaledTime - previewTime : -1f;
            // On first use, time going backwards or a gap over 0.25 s, it resets and prewarms 120
            // steps of 1/60 s from 2 s earlier, so time 10.0 starts the clock at 8.0 and ends near
            // 10.0; an unchanged time steps nothing.
            if (!previewStarted || delta < 0f || delta > .25f)
            {
                Reset(); clock = absoluteUnscaledTime - 2.0;
                for (int i = 0; i < 120; i++) PreviewStep(1f / 60f, groundY);
            }
            else if (delta > 0f) PreviewStep(delta, groundY);
            previewTime = absoluteUnscaledTime; previewStarted = true;
        }

        /// <summary>
        /// Swings the tail root around its rest rotation and passes matching root rates: the rate
        /// of 9·sin(7t) is 63·cos(7t) and of 22·sin(5t) is 110·cos(5t), in degrees per second.
        /// </summary>
        private void PreviewStep(float dt, float groundY)
        {
            // Evaluated at clock + dt, matching the clock value after Advance adds dt.
            double t = clock + dt;
            if (tailRoot) tailRoot.localRotation = rootRest * Quaternion.Euler(-20f + Sin(t * 7.0) * 9f, Sin(t * 5.0) * 22f, 0f);
            // Without an actor frame the tail root's grandparent supplies heading and frame
            // rotation.
            Transform actor = actorFrame ? actorFrame : tailRoot && tailRoot.parent ? tailRoot.parent.parent : null;
            Advance(dt, Vector3.zero, 0f, Cos(t * 7.0) * 63f, Cos(t * 5.0) * 110f,
                actor ? actor.rotation : Quaternion.identity, actor ? actor.eulerAngles.y : 0f, groundY);
        }
        /// <summary>
        /// Double arguments keep precision as the clock grows large.
        /// </summary>
        private static float Sin(double a) { return (float)Math.Sin(a); }
        private static float Cos(double a) { return (float)Math.Cos(a); }

        /// <summary>
        /// Advance calls this first, so spring angles are applied from rest each frame instead of
        /// accumulating on the previous pose.
        /// </summary>
        private void Restore()
        {
            for (int t = 0; t < chains.Length; t++)
                for (int s = 0; s < chains[t].Length; s++)
                {
                    Transform transform = chains[t][s];
                    transform.localPosition = restP[t][s];
                    transform.localScale = restS[t][s];
                    transform.localRotation = restQ[t][s];
                    candidate[t][s] = restQ[t][s];
                }
        }

        private void Advance(float dt, Vector3 velocity, float turn, float rootPitchRate,
            float rootYawRate, Quaternion frameRotation, float heading, float groundY)
        {
            clock += dt; evaluations = unresolved = 0; Restore();
            // Acceleration is divided by scale so larger rigs react alike, and capped at magnitude
            // 18.
            Vector3 rawAcceleration = Vector3.ClampMagnitude(
                (velocity - previousVelocity) / (Mathf.Max(.0001f, dt) * actualScale), 18f);
            previousVelocity = velocity;
            // Exponential smoothing at rate 10 per second; at dt = 1/60 each step moves about
            // 15.4% toward the raw value.
            acceleration = Vector3.Lerp(acceleration, rawAcceleration, 1f - Mathf.Exp(-10f * dt));
            // Expressed in the actor's frame, so x drives yaw and z drives pitch relative to the
            // body.
            Vector3 localAcceleration = Quaternion.Inverse(frameRotation) * acceleration;
            for (int t = 0; t < chains.Length; t++)
            {
                ref TailTelemetry tt = ref telemetry[t];
                tt.limited = tt.unresolved = false; tt.projections = 0;
                // A per-tail phase offset keeps several tails from swinging in unison.
                float phase = t * 2.399963f;
                // Frequency factor ranges over 0.9 to 1.1: tail 0 gives 0.9, tail 1 (7 % 11 = 7)
                // gives 1.04, tail 2 (14 % 11 = 3) gives 0.96.
                float frequency = .9f + .2f * ((t * 7 % 11) / 10f);
                for (int s = 0; s < chains[t].Length; s++)
                {
                    // along runs from 0 at the root segment to 1 at the tip, and every amplitude,
                    // frequency, damping and limit below is interpolated by it.
                    float along = s / (float)(chains[t].Length - 1);
                    float segmentPhase = s * .48f;
                    // Segment s - 1 was already stepped this frame, so 28% of its yaw and 22% of
                    // its pitch cascade down the chain.
                    float parentYaw = s > 0 ? yaw[t][s - 1].p : 0f;
                    float parentPitch = s > 0 ? pitch[t][s - 1].p : 0f;
                    // Main sway grows from 0.9° at the root to 2.9° at the tip, plus a slow 0.35°
                    // drift, minus terms for body turn, lateral acceleration and root yaw rate.
                    float yawTarget = Sin(clock * (1.15f * frequency) - segmentPhase + phase)
                        * Mathf.Lerp(.9f, 2.9f, along)
                        + .35f * Sin(clock * .47 - segmentPhase * 1.3 + phase) - turn * .012f - localAcceleration.x * .3f
                        - rootYawRate * Mathf.Lerp(.003f, .015f, along) + parentYaw * .28f;
                    float pitchTarget = Sin(clock * (.83f * frequency) - segmentPhase + phase + 1.1)
                        * Mathf.Lerp(.5f, 1.5f, along) - localAcceleration.z * .3f
                        - rootPitchRate * Mathf.Lerp(.003f, .014f, along) + parentPitch * .22f;
                    // Spring frequency falls from 4 Hz at the root to 2 Hz at the tip and damping
                    // from about 0.9 to 0.7, so the tip lags and overshoots more.
                    float response = Mathf.Lerp(4f, 2f, along) * frequency;
                    yaw[t][s].Step(yawTarget, response, Mathf.Lerp(.88f, .68f, along), dt);
                    pitch[t][s].Step(pitchTarget, response * .93f, Mathf.Lerp(.9f, .7f, along), dt);
                    float yawLimit = Mathf.Lerp(4f, 9f, along), pitchLimit = Mathf.Lerp(3f, 7f, along);
                    // limited is set before clamping; Limit clamps the angle and zeroes only
                    // velocity pushing further out.
                    if (Mathf.Abs(yaw[t][s].p) > yawLimit || Mathf.Abs(pitch[t][s].p) > pitchLimit) tt.limited = true;
                    Limit(ref yaw[t][s], yawLimit); Limit(ref pitch[t][s], pitchLimit);
                    // Pitch then yaw are applied in the bone's local frame after its rest
                    // rotation.
                    candidate[t][s] = restQ[t][s] * Quaternion.AngleAxis(pitch[t][s].p, pitchAxis[t][s])
                        * Quaternion.AngleAxis(yaw[t][s].p, yawAxis[t][s]);
                    // The previous ground correction decays by exp(-5·dt), about 92% kept per step
                    // at 60 Hz, so a lifted tail eases down instead of snapping into the ground.
                    correction[t][s] = Quaternion.Slerp(Quaternion.identity, correction[t][s], Mathf.Exp(-5f * dt));
                    chains[t][s].localRotation = candidate[t][s] * correction[t][s];
                }
            }
            // Paws are set before projection; ProjectGround then measures vertices from the final
            // bone transforms.
            LevelPaws(heading); ProjectGround(groundY);
        }

        private static void Limit(ref Spring spring, float limit)
        {
            if (spring.p > limit) { spring.p = limit; if (spring.v > 0f) spring.v = 0f; }
            else if (spring.p < -limit) { spring.p = -limit; if (spring.v < 0f) spring.v = 0f; }
        }

        /// <summary>
        /// Gives each paw a world rotation of pure heading, dropping any pitch and roll from the
        /// body; null paws are skipped.
        /// </summary>
        private void LevelPaws(float heading)
        {
            Quaternion pawRotation = Quaternion.Euler(0f, heading, 0f);
            for (int i = 0; i < paws.Length; i++)
                if (paws[i]) paws[i].rotation = pawRotation;
        }

        /// <summary>
        /// Refreshes every part's localToWorld matrix and scans all its vertices, computing only
        /// world y from matrix row 1; the matrix stays in part.world so ProjectGround can map the
        /// chosen vertex.
        /// </summary>
        private bool Lowest(int tail, out Part part, out Vector3 local, out float low)
        {
            part = null; local = Vector3.zero; low = float.MaxValue;
            for (int p = 0; p < parts[tail].Length; p++)
            {
                Part item = parts[tail][p];
                item.world = item.transform.localToWorldMatrix; Matrix4x4 M = item.world;
                for (int v = 0; v < item.vertices.Length; v++)
                {
                    Vector3 q = item.vertices[v];
                    float y = M.m10 * q.x + M.m11 * q.y + M.m12 * q.z + M.m13;
                    evaluations++;
                    if (y < low) { low = y; part = item; local = q; }
                }
            }
            return part != null;
        }

        /// <summary>
        /// Lifts toward groundY + 0.0025·scale and stops once the lowest vertex is within
        /// 0.0002·scale of that target, trying at most 3 passes.
        /// </summary>
        private void ProjectGround(float groundY)
        {
            unresolved = 0; float penetration = .0025f * actualScale;
            for (int t = 0; t < chains.Length; t++)
            {
                Part part; Vector3 local; float low;
                Lowest(t, out part, out local, out low);
                for (int pass = 0; pass < 3 && low < groundY + penetration - .0002f * actualScale; pass++)
                {
                    bool advanced = false;
                    // Each pass walks from tip segment toward root, skipping segments that are not
                    // ancestors of the part holding the lowest vertex.
                    for (int c = chains[t].Length - 1; c >= 0 && low < groundY + penetration - .0002f * actualScale; c--)
                    {
                        if ((part.ancestors & (1 << c)) == 0) continue;
                        Transform bone = chains[t][c];
                        Vector3 pivot = bone.position;
                        Vector3 world = part.world.MultiplyPoint3x4(local);
                        // Crossing the lever arm with up gives a horizontal axis whose length is
                        // the horizontal distance from pivot to vertex, so rotating by θ radians
                        // lifts the vertex by about length·θ.
                        Vector3 axis = Vector3.Cross(world - pivot, Vector3.up);
                        float moment = axis.magnitude;
                        if (moment < 1e-5f * actualScale) continue;
                        // Aims for 90% of the needed lift, capped at 9°: lift 0.02 with lever 0.4
                        // is 0.05 rad ≈ 2.86°, giving about 2.58°.
                        float angle = Mathf.Min(9f, (groundY + penetration - low) / moment * Mathf.Rad2Deg * .9f);
                        Quaternion before = bone.localRotation;
                        bone.rotation = Quaternion.AngleAxis(angle, axis / moment) * bone.rotation;
                        // Total deviation from the spring candidate is capped at 35° by scaling
                        // the twist back, which also flags the tail as limited.
                        Quaternion localTwist = Quaternion.Inverse(candidate[t][c]) * bone.localRotation;
                        float twistAngle = Quaternion.Angle(Quaternion.identity, localTwist);
                        if (twistAngle > 35f) { bone.localRotation = candidate[t][c] * Quaternion.Slerp(Quaternion.identity, localTwist, 35f / twistAngle); telemetry[t].limited = true; }
                        // A pass in which no bone actually moved ends the loop early.
                        advanced |= Quaternion.Angle(before, bone.localRotation) > .0001f;
                        telemetry[t].projections++;
                        // Lowest runs again after each rotation, because the lowest point may move
                        // to another vertex or part.
                        Lowest(t, out part, out local, out low);
                    }
                    if (!advanced) break;
                }
                // Unresolved uses a looser threshold, groundY - 0.0005·scale, than the lift
                // target.
                telemetry[t].minimumY = low; telemetry[t].unresolved = low < groundY - .0005f * actualScale;
                if (telemetry[t].unresolved) unresolved++;
                float maximum = 0f;
                for (int c = 0; c < chains[t].Length; c++)
                {
                    // Correction is whatever rotation ground lifting added over the candidate;
                    // Advance decays it next step.
                    correction[t][c] = Quaternion.Inverse(candidate[t][c]) * chains[t][c].localRotation;
                    maximum = Mathf.Max(maximum, Quaternion.Angle(Quaternion.identity, correction[t][c]));
                }
                telemetry[t].correctionDegrees = maximum;
                telemetry[t].rootYaw = yaw[t][0].p;
                telemetry[t].tipYaw = yaw[t][chains[t].Length - 1].p;
                int probes = 0;
                foreach (Part item in parts[t]) probes += item.vertices.Length;
                telemetry[t].probes = probes;
                Vector3 tip = tipParts[t].transform.TransformPoint(tipPoints[t]);
                telemetry[t].tip = tip;
                // Tip bounds start at the first measurement after Reset and grow from there.
                if (!measured) { telemetry[t].tipMin = telemetry[t].tipMax = tip; }
                else { telemetry[t].tipMin = Vector3.Min(telemetry[t].tipMin, tip); telemetry[t].tipMax = Vector3.Max(telemetry[t].tipMax, tip); }
            }
            measured = true;
        }

        /// <summary>
        /// Builds an instance on copied transforms; its constructor reads the copies' current pose
        /// as rest, then rest data, axes, springs, candidates, corrections and telemetry are
        /// overwritten with this instance's values.
        /// </summary>
        public PipBlockMotion08 CloneFor(Transform[][] copiedChains, MeshFilter[] copiedMeshes, Transform[] copiedPaws = null, Transform copiedFrame = null)
        {
            PipBlockMotion08 clone = new PipBlockMotion08(copiedChains, copiedMeshes, actualScale, copiedPaws, copiedFrame);
            if (clone.chains.Length != chains.Length) throw new ArgumentException("Pip08 clone tail count differs.");
            for (int t = 0; t < chains.Length; t++)
            {
                if (clone.chains[t].Length != chains[t].Length) throw new ArgumentException("Pip08 clone segment count differs.");
                Array.Copy(restP[t], clone.restP[t], restP[t].Length); Array.Copy(restS[t], clone.restS[t], restS[t].Length); Array.Copy(restQ[t], clone.restQ[t], restQ[t].Length);
                Array.Copy(pitchAxis[t], clone.pitchAxis[t], pitchAxis[t].Length); Array.Copy(yawAxis[t], clone.yawAxis[t], yawAxis[t].Length);
                Array.Copy(pitch[t], clone.pitch[t], pitch[t].Length); Array.Copy(yaw[t], clone.yaw[t], yaw[t].Length);
                Array.Copy(candidate[t], clone.candidate[t], candidate[t].Length); Array.Copy(correction[t], clone.correction[t], correction[t].Length);
                clone.telemetry[t] = telemetry[t];
            }
            clone.clock = clock; clone.rootRest = rootRest; clone.previousRoot = previousRoot; clone.previousYaw = previousYaw;
            Transform sourceFrame = actorFrame ? actorFrame : tailRoot && tailRoot.parent ? tailRoot.parent.parent : null;
            Transform copiedSourceFrame = copiedFrame ? copiedFrame : clone.tailRoot && clone.tailRoot.parent ? clone.tailRoot.parent.parent : null;
            // frameDelta rotates source-frame directions into the copy's frame, so previous
            // position, velocity and acceleration keep their meaning and the copy's next velocity
            // difference stays continuous.
            Quaternion frameDelta = sourceFrame && copiedSourceFrame ? copiedSourceFrame.rotation * Quaternion.Inverse(sourceFrame.rotation) : Quaternion.identity;
            clone.previousPosition = sourceFrame && copiedSourceFrame ? copiedSourceFrame.position + frameDelta * (previousPosition - sourceFrame.position) : previousPosition;
            clone.previousVelocity = frameDelta * previousVelocity; clone.acceleration = frameDelta * acceleration;
            if (sourceFrame && copiedSourceFrame)
            {
                clone.previousYaw += Mathf.DeltaAngle(sourceFrame.eulerAngles.y, copiedSourceFrame.eulerAngles.y);
                // Maps world points from the source frame to the same place relative to the copy's
                // frame.
                Matrix4x4 mapping = copiedSourceFrame.localToWorldMatrix * sourceFrame.worldToLocalMatrix;
                for (int i = 0; i < chains.Length; i++)
                {
                    clone.telemetry[i].tip = mapping.MultiplyPoint3x4(telemetry[i].tip);
                    Vector3 mn = Vector3.positiveInfinity, mx = Vector3.negativeInfinity;
                    // Tip bounds are remapped by transforming all 8 box corners and taking min and
                    // max, since a rotated box no longer fits its old extents.
                    for (int corner = 0; corner < 8; corner++)
                    {
                        Vector3 point = new Vector3((corner & 1) == 0 ? telemetry[i].tipMin.x : telemetry[i].tipMax.x,
                            (corner & 2) == 0 ? telemetry[i].tipMin.y : telemetry[i].tipMax.y,
                            (corner & 4) == 0 ? telemetry[i].tipMin.z : telemetry[i].tipMax.z);
                        Vector3 mapped = mapping.MultiplyPoint3x4(point); mn = Vector3.Min(mn, mapped); mx = Vector3.Max(mx, mapped);
                    }
                    clone.telemetry[i].tipMin = mn; clone.telemetry[i].tipMax = mx;
                }
            }
            // Tracking flags carry over, so a tracked copy differences its first Pose against the
            // mapped previous position.
            clone.tracked = tracked; clone.previewStarted = previewStarted; clone.previewTime = previewTime; clone.measured = measured;
            clone.evaluations = evaluations; clone.unresolved = unresolved;
            return clone;
        }
    }

    /// <summary>
    /// Global pose tuning values shared by every user of this class.
    /// </summary>
    public static class PoseTune
    {
        public static float BowDown = 35f, BowCant = -40f, BowArmPitch = -24f, BowArmOut = 16f,
            ShieldYaw = -90f, ShieldRoll = -5f, ShieldOut = .1f, ShieldBack = -.12f, ShieldArmPitch = -6f, ShieldArmOut = 14f;
        /// <summary>
        /// Matches names case-insensitively and returns false for unknown names; a null name
        /// throws.
        /// </summary>
        public static bool Set(string name, float v)
        {
            switch (name.ToLowerInvariant())
            {
                case "bowdown": BowDown = v; return true;
                case "bowcant": BowCant = v; return true;
                case "bowarmpitch": BowArmPitch = v; return true;
                case "bowarmout": BowArmOut = v; return true;
                case "shieldyaw": ShieldYaw = v; return true;
                case "shieldroll": ShieldRoll = v; return true;
                case "shieldout": ShieldOut = v; return true;
                case "shieldback": ShieldBack = v; return true;
                case "shieldarmpitch": ShieldArmPitch = v; return true;
                case "shieldarmout": ShieldArmOut = v; return true;
            }
            return false;
        }
        /// <summary>
        /// Uses invariant culture so decimals print with a dot, and keys match Set's names so the
        /// output can be fed back.
        /// </summary>
        public static string State()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "bowdown={0} bowcant={1} bowarmpitch={2} bowarmout={3} shieldyaw={4} shieldroll={5} shieldout={6} shieldback={7} shieldarmpitch={8} shieldarmout={9}",
                BowDown, BowCant, BowArmPitch, BowArmOut, ShieldYaw, ShieldRoll, ShieldOut, ShieldBack, ShieldArmPitch, ShieldArmOut);
        }
    }
}
