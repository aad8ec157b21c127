/*
 * Starts a projectile's visual at the launch point, then eases it back to its resting child
 * position over a short time while following the moving projectile.
 */
using UnityEngine;

namespace Jalsafen
{
    [DefaultExecutionOrder(40)]
    public sealed class ReferenceProjectilePresentation : MonoBehaviour
    {
        Transform visual;
        Vector3 baseLocal, initialOffset;
        float born, duration;
        public Vector3 LaunchWorld { get; private set; }

        public static void Begin(Projectile projectile, Transform visual,
            Vector3 launch, Vector3 visualLocalAnchor, float duration = .09f)
        {
            var p = projectile.gameObject.AddComponent<ReferenceProjectilePresentation>();
            p.visual = visual;
            p.baseLocal = visual.localPosition;
            // Origin is where the visual must sit for its anchor point to land exactly on the
            // launch point.
            Vector3 origin = launch - visual.TransformVector(visualLocalAnchor);
            p.initialOffset = origin - visual.position;
            p.LaunchWorld = launch;
            p.born = Time.time;
            // The floor keeps the division in LateUpdate away from zero.
            p.duration = Mathf.Max(.01f, duration);
            visual.position = origin;
        }

        void LateUpdate()
        {
            // baseLocal only means something in the projectile's space, so a lost or reparented
            // visual ends the effect.
            if (!visual || visual.parent != transform) { Destroy(this); return; }
            float u = Mathf.Clamp01((Time.time - born) / duration);
            // Smoothstep: at u=.25 eased is .156, so 84% of the offset remains.
            float eased = u * u * (3 - 2 * u);
            visual.position = transform.TransformPoint(baseLocal)
                + initialOffset * (1 - eased);
            if (u >= 1)
            {
                visual.localPosition = baseLocal;
                Destroy(this);
            }
        }
    }
}
