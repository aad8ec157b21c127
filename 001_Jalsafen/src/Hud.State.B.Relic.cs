using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// The equipment slots searched for relics, in paper-doll order; a relic may be worn in
        /// any of them.
        /// </summary>
        static readonly Slot[] relicSlots28 = { Slot.Weapon, Slot.Offhand, Slot.Helm, Slot.Chest, Slot.Gloves, Slot.Boots, Slot.Ring, Slot.Amulet };
    }
}
