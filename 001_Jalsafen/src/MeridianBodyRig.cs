/*
 * Builds and poses the Meridian figure. Create makes a child holder, builds the body through
 * LodeKit and caches its named joints. After that, LateUpdate writes joint transforms on each
 * posed step, from public weights and a running clock. Other code drives the pose through Rise,
 * Strike, Sweep, Walk, StarInHands and Broken, and ResetBody restores their start values. Frames
 * accumulate time until Due allows a step, at a rate chosen by whether the player is near.
 */
using UnityEngine;
using static Jalsafen.AnimClock;

namespace Jalsafen
{
    /// <summary>
    /// Meridian's authored body: poses the biped parts and the three tether
    /// rings, which are reparented to the body root. Broken rings are hidden.
    /// </summary>
    public sealed class MeridianBodyRig : MonoBehaviour
    {
        public LodeBody Body { get; private set; }

        /// <summary>
        /// The holder is parented with worldPositionStays false, so it sits at the parent's local
        /// origin. If Build returns null, no joints are cached; every pose write has a Unity null
        /// test, so that rig simply skips them.
        /// </summary>
        public static MeridianBodyRig Create(Transform parent)
        {
            var holder = new GameObject("Meridian authored body");
            holder.transform.SetParent(parent, false);
            var rig = holder.AddComponent<MeridianBodyRig>();
            rig.Body = LodeKit.Build(holder.transform, "Meridian", 1f, 0);
            if (rig.Body == null)
                return rig;
            LodeKit.OrbitCluster(holder.transform, Vector3.zero, 300,
                11.2f, 6f, 91);
            rig.chest = rig.Body.Get("body");
            rig.pelvis = rig.Body.Get("pelvis");
            rig.head = rig.Body.Get("head");
            rig.left = rig.Body.Get("shoulderl");
            rig.right = rig.Body.Get("shoulderr");
            rig.elbowL = rig.Body.Get("elbowl");
            rig.elbowR = rig.Body.Get("elbowr");
            rig.handL = rig.Body.Get("handl");
            rig.handR = rig.Body.Get("handr");
            rig.core = rig.Body.Get("core");
            // Home positions are captured once; PoseStep adds offsets to them rather than to the
            // current position, so the lift never accumulates across steps.
            if (rig.chest)
                rig.chestHome = rig.chest.localPosition;
            if (rig.pelvis)
                rig.pelvisHome = rig.pelvis.localPosition;
            for (int i = 0; i < 3; i++)
            {
                rig.rings[i] = rig.Body.Get("ring" + i);
                // Reparenting with worldPositionStays true keeps each ring where it was built. Its
                // rotation then becomes relative to the body root, so chest sway and strike pitch
                // do not tilt it.
                if (rig.rings[i])
                    rig.rings[i].SetParent(rig.Body.root, true);
            }
            return rig;
        }

        /// <summary>Back to the starting pose: the star in the hands,
        /// tethers intact.</summary>
        public void ResetBody()
        {
            Rise = 0f;
            Strike = 0f;
            Sweep = 0f;
            Walk = 0f;
            StarInHands = true;
            for (int i = 0; i < 3; i++)
            {
                Broken[i] = false;
                if (rings[i])
                    rings[i].gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// At weight 1, Strike pitches the chest 18°, the shoulders -42°, the elbows 30° and the
        /// hands -18°. Rise lifts the pelvis 0.85 and the chest 0.25 above their homes.
        /// </summary>
        public float Rise;
        public float Strike;
        public float Sweep;
        public float Walk;
        public bool StarInHands = true;
        public Transform Core { get { return core; } }
        /// <summary>
        /// A broken ring is hidden on the next posed step, whereas ResetBody shows rings again at
        /// once.
        /// </summary>
        public readonly bool[] Broken = new bool[3];

        readonly Transform[] rings = new Transform[3];
        Transform chest, pelvis, head, left, right, elbowL, elbowR, handL, handR, core;
        Vector3 chestHome, pelvisHome;
        float elapsed;
        long beat;
        public float TimePose;

        void LateUpdate()
        {
            long t0 = 0;
            try
            {
                PoseStep();
            }
            finally
            {
                // Running Add in finally makes the profiler sample land even when PoseStep throws.
                QaProf.Add(QaProf.S.CreatureRig, t0);
            }
        }

        void PoseStep()
        {
            elapsed += Time.deltaTime;
            TimePose += Time.deltaTime;
            // The rig counts as near when there is no player, or the player is within 18 units;
            // comparing squared distance against 324 avoids a square root.
            float rate = LodeQuality.RigRate(
                !(Player.I && (Player.I.Pos - transform.position).sqrMagnitude > 18f * 18f));
            // elapsed keeps growing across skipped frames and resets only after a posed step.
            // TimePose never resets, so the motion's phase stays continuous at any step rate.
            if (!Due(elapsed, rate, ref beat, 0.07f)) return;
            // Idle bob with a period of 4 s and an amplitude of 0.035.
            float body = Mathf.Sin(TimePose * Mathf.PI * 0.5f) * 0.035f;
            if (pelvis)
                pelvis.localPosition = pelvisHome
                    + Vector3.up * (Rise * 0.85f + body);
            if (chest)
            {
                chest.localPosition = chestHome + Vector3.up * Rise * 0.25f;
                chest.localRotation = Quaternion.Euler(Strike * 18f - Rise * 8f, Sweep * 28f,
                    Mathf.Sin(TimePose * 4f) * Walk * 3f);
            }
            if (head)
                head.localRotation = Quaternion.Euler(Strike * 8f - Rise * 6f, -Sweep * 10f, 0f);
            if (left)
                left.localRotation = Quaternion.Euler(-Strike * 42f + Rise * 9f, 0f, Sweep * 18f);
            if (right)
                right.localRotation = Quaternion.Euler(-Strike * 42f + Rise * 9f, 0f, Sweep * 18f);
            if (elbowL)
                elbowL.localRotation = Quaternion.Euler(Strike * 30f, 0f, -Rise * 10f);
            if (elbowR)
                elbowR.localRotation = Quaternion.Euler(Strike * 30f, 0f, Rise * 10f);
            if (handL)
                handL.localRotation = Quaternion.Euler(Strike * -18f, Sweep * 12f, 0f);
            if (handR)
                handR.localRotation = Quaternion.Euler(Strike * -18f, Sweep * 12f, 0f);
            if (core)
            {
                core.gameObject.SetActive(StarInHands);
                core.localRotation = Quaternion.Euler(TimePose * 9f, TimePose * 21f, TimePose * 7f);
            }
            for (int i = 0; i < 3; i++)
            {
                if (!rings[i])
                    continue;
                rings[i].gameObject.SetActive(!Broken[i]);
                // Each ring has a fixed tilt: ring 0 has 65° roll, ring 1 has 70° pitch and ring 2
                // has -55° pitch. Their yaw spins at 8, 13 and 18°/s respectively, shifted 60° per
                // tide index.
                rings[i].localRotation = Quaternion.Euler(i == 2f ? -55f : (i == 1f ? 70f : 0f),
                    TimePose * (8f + i * 5f) + LodeWorld.TideIndex * 60f,
                    i == 0 ? 65f : 0f);
            }
            elapsed = 0f;
        }
    }
}
