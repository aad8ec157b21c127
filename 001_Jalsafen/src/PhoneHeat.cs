/*
 * Tracks a device heat level from 0 to 3 through Tick, which polls at most every ten seconds of
 * unscaled time. When Read fails, every reading goes back to unknown and the level to 0. Otherwise
 * a higher or equal raw level is adopted at once. A lower one brings the level down one step at a
 * time, and each step needs its own calm period.
 */
using UnityEngine;

namespace Jalsafen
{
    public static class PhoneHeat
    {
        /// <summary>0 cool / 1 warm / 2 hot / 3 critical.</summary>
        public static int Level { get; private set; }

        public static void Tick()
        {
            float now = Time.unscaledTime;
            // Because nextPoll starts at 4, nothing is polled in the first four seconds.
            if (now < nextPoll) return;
            nextPoll = now + 10f;
            if (!Read()) { Level = 0; calmSince = -1f; Status = -1; Headroom = BatteryC = float.NaN; return; }
            int raw = RawLevel();
            // A worsening - or a read sustained at a higher level - acts immediately;
            // each step down restarts the clock until it holds too.
            if (raw >= Level) { Level = raw; calmSince = -1f; return; }
            // The first lower reading only starts the calm clock.
            if (calmSince < 0f) { calmSince = now; return; }
            // Example: Level is 3 and raw is 1. After one calm period Level becomes 2, which is
            // still above raw, so the clock restarts. After a second period Level becomes 1 and
            // the clock clears. Steps land on the first poll past the threshold.
            if (now - calmSince >= LiveConfig.F("perf.heat.calm", 90f, 20f, 600f))
            { Level -= 1; calmSince = Level > raw ? now : -1f; }
        }

        private static int RawLevel()
        {
            float h = Headroom, c = BatteryC;
            // NaN or non-positive readings are ignored. A Status of -1 (unknown) satisfies no
            // tier.
            bool oh = !float.IsNaN(h) && h > 0f, oc = !float.IsNaN(c) && c > 0f;
            // Tiers are checked from most severe down, and the first match wins. For example, with
            // hotC at 43 and severeC at 45, a 44 °C battery gives 2.
            if (Status >= 3 || (oh && h >= LiveConfig.F("perf.heat.severeH", 1f, 0.5f, 2f)) || (oc && c >= LiveConfig.F("perf.heat.severeC", 45f, 35f, 60f))) return 3;
            if (Status >= 2 || (oh && h >= LiveConfig.F("perf.heat.hotH", 0.95f, 0.5f, 2f)) || (oc && c >= LiveConfig.F("perf.heat.hotC", 43f, 35f, 60f))) return 2;
            if (Status >= 1 || (oh && h >= LiveConfig.F("perf.heat.warmH", 0.85f, 0.4f, 2f)) || (oc && c >= LiveConfig.F("perf.heat.warmC", 41f, 30f, 60f))) return 1;
            return 0;
        }

        private static bool Read() { return false; }

        public static float Headroom { get; private set; } = float.NaN;
        public static float BatteryC { get; private set; } = float.NaN;
        public static int Status { get; private set; } = -1;
        private static float nextPoll = 4f;
        private static float calmSince = -1f;
    }
}
