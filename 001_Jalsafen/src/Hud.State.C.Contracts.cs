using UnityEngine;

namespace Jalsafen
{
    public partial class Hud : MonoBehaviour
    {
        /// <summary>Screen pixels of the mobile contracts preference toggle; empty while none is drawn.</summary>
        Rect contractsPreferencePixels29;
    }
}
