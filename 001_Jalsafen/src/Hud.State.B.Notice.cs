using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// The local notice queue (region, zone, arrival, progress and feat banners); it is
        /// emptied when the local player changes and scoped to the current map.
        /// </summary>
        static readonly HudNoticeQueue10<Notice10> notices10 = new HudNoticeQueue10<Notice10>();
    }
}
