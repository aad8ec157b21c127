using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>The activity reward the mobile reveal last presented; null until one is shown.</summary>
        Activities.Reward actMobileRewardShown;
    }
}
