using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// The player's choice to show the vital arc under the hero, persisted in PlayerPrefs
    /// ("ps_vital_arc06", on by default).
    /// </summary>
    public static class VitalArcSettings06
    {
        const string Key = "ps_vital_arc06";
        // -1 marks the value as not yet read, so PlayerPrefs is read once per session.
        static int enabled = -1;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetState() { enabled = -1; }

        public static bool Enabled
        {
            get { if (enabled < 0) enabled = PlayerPrefs.GetInt(Key, 1) != 0 ? 1 : 0; return enabled == 1; }
            set { enabled = value ? 1 : 0; PlayerPrefs.SetInt(Key, enabled); PlayerPrefs.Save(); }
        }
    }
}
