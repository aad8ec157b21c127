using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// The Gardener's Favour a Mossward grants to a hero who stood still by its bed until it
    /// bowed: bonus kill XP (ElyRule.KillXpMul) for a while, once per Elysium day cycle.
    /// </summary>
    public static class MeadowFavour
    {
        static int grantedCycle = int.MinValue;

        /// When the running favour ends (Time.time); in the past when none runs.
        public static float Until { get; private set; } = -1f;

        /// The XP bonus fraction while the favour runs, else 0.
        public static float XpBonus => Time.time < Until ? LiveConfig.F("ely.favour.xp", 0.06f, 0f, 0.2f) : 0f;

        /// No favour runs and none was granted this cycle.
        public static bool Available => Time.time >= Until && grantedCycle != ElyClock.Cycle;

        public static bool Grant()
        {
            if (!Available) return false;
            grantedCycle = ElyClock.Cycle;
            Until = Time.time + LiveConfig.F("ely.favour.secs", 300f, 60f, 900f);
            return true;
        }
    }
}
