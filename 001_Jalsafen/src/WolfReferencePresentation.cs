/*
 * Steps the assigned rig's reference locomotion each late update, but only when that rig enables
 * it.
 */
using UnityEngine;

namespace Jalsafen
{
    /// <summary>Steps a wolf rig's reference locomotion each frame.</summary>
    [DefaultExecutionOrder(1100)]
    public sealed class WolfReferencePresentation : MonoBehaviour
    {
        public WolfRig rig;

        public void Tick(float dt)
        {
            if (rig && rig.enableReferenceLocomotion) rig.StepReferenceMotion(dt);
        }

        private void LateUpdate()
        {
            Tick(Time.deltaTime);
        }
    }
}
