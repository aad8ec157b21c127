/*
 * Tells the owning weapon pose to end its offhand flight when destroyed, if that owner still
 * exists.
 */
using UnityEngine;

namespace Jalsafen
{
    public sealed class ReferenceOffhandFlight : MonoBehaviour
    {
        public ReferenceWeaponPose owner;
        void OnDestroy() { if (owner) owner.EndOffhandFlight(); }
    }
}
