using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>Decides once per run whether the VIP-aura campaign news may open.</summary>
        static readonly AuraEntryNewsPolicy05 auraEntryPolicy05 = new AuraEntryNewsPolicy05();
    }
}
