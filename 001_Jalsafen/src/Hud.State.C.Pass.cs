using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>Basket signature (unowned sets in key order, then the offer) of the last live quote.</summary>
        string passAutoSignature;
    }
}
