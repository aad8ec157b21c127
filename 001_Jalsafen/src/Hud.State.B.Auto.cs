using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Auto-reforge spend caps, as fractions of the gold held when a run starts. The chip
        /// cycles through them; autoBudgetStep starts at 1, i.e. half the gold.
        /// </summary>
        static readonly float[] AutoBudget = { 0.25f, 0.5f, 0.75f, 1f };
        /// <summary>
        /// The auto-sell type filter: one AutoSell type bit per tile, its label and the slot whose
        /// icon stands for it (the icon's int value indexes slotIcons).
        /// </summary>
        static readonly int[] AutoTypes = { AutoSell.TypeWeapon, AutoSell.TypeOffhand, AutoSell.TypeArmor, AutoSell.TypeJewelry };
        static readonly string[] AutoTypeNames = { "Weapons", "Off-hands", "Armor", "Jewelry" };
        static readonly Slot[] AutoTypeIcons = { Slot.Weapon, Slot.Offhand, Slot.Chest, Slot.Ring };
    }
}
