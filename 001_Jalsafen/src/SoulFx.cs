using UnityEngine;

namespace Jalsafen
{
    /// <summary>Shared soul effects: a burst of soul light and the additive material the soul
    /// beams and circles are drawn with.</summary>
    public static class SoulFx
    {
        /// An additive fade material of its own, so the caller may animate and destroy it.
        public static Material NewMat(Color c, string tex) => Art.NewFadeMat(tex, c, true);

        /// A flash, a ring of motes and rising wisps, all sized by scale.
        public static void Burst(Vector3 at, Color c, float scale)
        {
            float s = Mathf.Max(0.1f, scale);
            float fx = MobilePerf.FxScale;
            ImpactFlash.Spawn(at + Vector3.up * 0.9f, c, 0.8f * s, 0.14f, s >= 1f);
            Fx.Ring(at + Vector3.up * 0.1f, c, 0.4f * s, Mathf.Max(6, Mathf.RoundToInt(16f * s * fx)), 4f * s, false, 0.12f);
            Fx.Glow(at + Vector3.up * 0.5f, Color.Lerp(c, Color.white, 0.35f), Mathf.Max(3, Mathf.RoundToInt(8f * s * fx)), 0.5f * s, 1.6f, 0.09f, 0.9f);
        }
    }
}
