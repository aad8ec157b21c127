using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>The VIP tab a locked feature opens on: the tab that lists the feature.</summary>
        static class VipFeature
        {
            internal const int ReforgeAuto = 1;
        }
    }
}
