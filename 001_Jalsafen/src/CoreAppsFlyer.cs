using UnityEngine;

namespace Jalsafen
{
    // A stand-in for the AppsFlyer integration: it reports itself unconfigured
    // and disabled, and its calls do nothing.
    public sealed class CoreAppsFlyer : MonoBehaviour
    {
        public const string ResourceName = "DrariRaAppsFlyerConfig";
        /// <summary>
        /// Every member is a fixed no-op, so callers can check Configured or Enabled without any
        /// platform setup.
        /// </summary>
        public static bool Configured => false;
        public static bool Enabled => false;
        public static bool NeedsSystemPermission => false;
        public static void SetEnabled(bool enabled) { }
        public static void EmailRegistrationConfirmed(int accountId) { }
    }
}
