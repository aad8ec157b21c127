/*
 * Moves the registered floater transforms around a circle each frame and, once Setup has given a
 * nonzero rate, spawns at most one era-styled particle per frame near the torso anchor. Setup
 * stores the anchor, era, colour and scale, and turns craft into a spawn rate through
 * GearStyle.FxPower. Because of that, craft below 3 leaves the component dormant. AddFloater can
 * be called at any time, and LateUpdate reads the list every frame.
 */
using UnityEngine;

namespace Jalsafen
{
    // Ambient effect of worn gear: floaters orbit the rig root and, when the
    // worn set has enough craft, era-specific particles spawn around the torso.
    public sealed class GearAura : MonoBehaviour
    {
        /// <summary>
        /// The phase offsets both the orbit angle and the bob, so floaters that share one clock
        /// stay spread apart.
        /// </summary>
        private struct Floater { public Transform t; public float phase; }
        private readonly System.Collections.Generic.List<Floater> floaters = new System.Collections.Generic.List<Floater>();
        private Transform anchor;
        private GearEra era;
        private Color light;
        private float rate; // particles per second; 0 = dormant
        /// <summary>
        /// acc holds fractional particles and never exceeds 1. scale multiplies every radius and
        /// height, with 1 as the default before Setup runs.
        /// </summary>
        private float acc, scale = 1f;
        /// <summary>
        /// Counts spawned particles. It drives the spiral placement and the colour alternation for
        /// Noble and the default case.
        /// </summary>
        private int seq;

        public GearEra Era => era;
        public int FloaterCount => floaters.Count;

        public void Setup(Transform torso, GearEra e, int craft, Color glow, float s)
        {
            anchor = torso; era = e; light = glow; scale = s;
            // Example: craft 3 in era index 0 gives FxPower 1, so the rate is 2.2 particles per
            // second. Craft 4 at index 4 gives 1.6 × 1.8 = 2.88, so the rate is about 6.34.
            rate = GearStyle.FxPower(e, craft) * 2.2f;
        }

        public void AddFloater(Transform t, float phase) => floaters.Add(new Floater { t = t, phase = phase });

        private void LateUpdate()
        {
            float now = Time.time;
            for (int i = 0; i < floaters.Count; i++)
            {
                Floater f = floaters[i];
                // A destroyed floater is skipped but stays in the list.
                if (!f.t) continue;
                float a = now * 0.7f + f.phase;
                float r = 0.78f * scale;
                float y = (0.72f + Mathf.Sin(now * 1.6f + f.phase * 2f) * 0.05f) * scale;
                // The position is local to the floater's parent. The radius is 0.78 × scale and
                // the height is 0.72 × scale, varying by ±0.05 × scale.
                f.t.localPosition = new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r);
                f.t.localRotation = Quaternion.Euler(0f, now * 90f + f.phase * 57f, 0f);
            }

            // particles accumulate at the given rate; the era picks the effect
            if (rate <= 0f || !anchor) return;
            Vector3 p = anchor.position + Vector3.up * (0.45f * scale);
            // Resetting the accumulator while far from the viewer stops a burst when the player
            // comes back into view.
            if (!ReferenceEquipmentFx.NearViewer(p)) { acc = 0f; return; }
            // Clamping deltaTime to 0.2 and capping acc at 1 means a long frame adds at most one
            // particle. At 2.2 per second and 60 fps, each frame adds about 0.037, so it takes
            // about 27 frames to reach 1.
            acc = Mathf.Min(1f, acc + Mathf.Min(Time.deltaTime, 0.2f) * rate);
            if (acc < 1f) return;
            // The unit is used up even when the budget check below refuses, so that particle is
            // dropped and not retried.
            acc--;
            if (!ReferenceEquipmentFx.TryBudget(p)) return;
            seq++;
            // Each spawn turns 2.399963 radians further round than the last, and the height
            // follows 0.7 of that angle. This spreads successive spawns over a shell 0.38 wide and
            // 0.35 high (times scale) around the point p.
            float th = seq * 2.399963f;
            Vector3 at = p + new Vector3(Mathf.Cos(th) * 0.38f, Mathf.Sin(th * 0.7f) * 0.35f, Mathf.Sin(th) * 0.38f) * scale;
            switch (era)
            {
                case GearEra.Rustic: Fx.Glow(at, light, 1, 0.05f, 0.35f, 0.045f, 1.3f); break;
                case GearEra.Hunter: Fx.Glow(at, light, 1, 0.05f, 0.55f, 0.05f, 1f); break;
                case GearEra.Wilds: Fx.Glow(at, light, 1, 0.04f, 1f, 0.04f, 0.8f); break;
                case GearEra.Arcane: Fx.Glow(at, light, 1, 0.03f, 0.18f, 0.06f, 0.7f); break;
                case GearEra.Forged: Fx.Spray(at, Vector3.down, light, 1, 1.2f, 0.5f, 0.04f, 0.45f); break; // downward drip
                // Noble alternates the glow colour with white on each spawn. The default case,
                // which covers every era not listed, makes every third spawn white.
                case GearEra.Noble: Fx.Glow(at, seq % 2 == 0 ? light : Color.white, 1, 0.03f, 0.25f, 0.05f, 0.6f); break;
                default: Fx.Glow(at, seq % 3 == 0 ? Color.white : light, 1, 0.04f, 0.8f, 0.06f, 1.1f); break;
            }
        }
    }
}
