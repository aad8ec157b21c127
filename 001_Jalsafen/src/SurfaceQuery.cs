using UnityEngine;

namespace Jalsafen {
    /// <summary>Query-only floor sampling: one flat upward support plus walkability, bog and ice flags from the world.</summary>
    public static class SurfaceQuery {
        public static SurfaceSample Sample(Vector3 p) {
            // Normal is set before the guard, so a rejected point still reports an up normal.
            var sample = new SurfaceSample { Normal = Vector3.up };
            // NaN or infinite coordinates return no support, not walkable, neither bog nor ice.
            if (float.IsNaN(p.x) || float.IsNaN(p.z) || float.IsInfinity(p.x) || float.IsInfinity(p.z)) return sample;
            // Support is always a flat floor at height zero; terrain height is not sampled.
            sample.HasSupport = true; sample.SupportHeight = 0f;
            sample.Walkable = World.Walkable(p);
            // Bog and ice are reported only on walkable ground.
            sample.IsBog = sample.Walkable && WorldGen.InBog(p);
            sample.IsSlick = sample.Walkable && WorldGen.OnIce(p);
            return sample;
        }
    }
}
