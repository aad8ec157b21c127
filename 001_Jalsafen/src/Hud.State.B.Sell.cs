using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// The sell-all tiles, one per tier in Rarity order, so tile i is bit i of sellMask and
        /// index i of the per-rarity counts.
        /// </summary>
        static readonly Rarity[] SellRarities = { Rarity.Common, Rarity.Magic, Rarity.Rare, Rarity.Legendary, Rarity.Mythic };
    }
}
