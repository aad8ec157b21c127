/*
 * Spawns a self-destroying object that, each frame until its lifetime runs out, emits six glow
 * points circling a centre that is the target's position while the target exists and the fixed
 * spawn point otherwise. Each point follows a repeating spiral, from the centre out to the radius
 * by default, or from the radius in to the centre when inward is set.
 */
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// The ULT style vortex effect: points spiral in from a radius toward, or out
    /// from, a follow target (or a fixed point) while it lives.
    /// </summary>
    public class SoulVortex : MonoBehaviour
    {
        Vector3 at;
        Transform target;
        float t, life, radius;
        Color col;
        bool inward;
        float ang;

        public static void Spawn(Vector3 at, float radius, Color c, float life,
            bool inward = false, Transform target = null)
        {
            var go = new GameObject("SoulVortex");
            var v = go.AddComponent<SoulVortex>();
            v.at = at; v.target = target; v.radius = radius; v.col = c;
            v.life = life; v.inward = inward;
        }

        void Update()
        {
            t += Time.deltaTime;
            if (t >= life)
            {
                Destroy(gameObject); return;
            }
            // Unity's bool test on a Transform is false once the target is destroyed, so the
            // vortex falls back to the stored point instead of throwing.
            var p0 = target ? target.position : at;
            ang += Time.deltaTime * 9f;
            int pts = 6;
            for (int i = 0; i < pts; i++)
            {
                // Each point has a phase in [0, 1) that wraps 2.2 times per second, offset by a
                // sixth per point; at t = 0.5, point 3 gives 1.1 + 0.5 = 1.6, which wraps to 0.6.
                float k = Mathf.Repeat(t * 2.2f + i / 6f, 1f);
                float r = radius * (inward ? 1f - k : k);
                float a = ang + i * Mathf.PI / 3f + k * 4f;
                var pos = p0 + new Vector3(Mathf.Cos(a) * r,
                    0.5f + k * (inward ? 1.2f : 0.6f), Mathf.Sin(a) * r);
                Fx.Glow(pos, col, 1, .02f, .05f, .10f + (1f - k) * .05f, .18f);
            }
        }
    }
}
