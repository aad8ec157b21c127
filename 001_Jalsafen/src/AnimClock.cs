using System;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// The swarm's animation clock.
    ///
    /// Creatures read `Tick` instead of their own Time.time accumulator, so the swarm
    /// steps on one shared beat. Separate rates are kept for the local hero, the other
    /// heroes and mobs; mobs further from the hero than a configurable distance drop
    /// to a lower rate, and a hot phone lowers the rates further.
    ///
    /// Two LAB sliders override the rates: `LabRate` for heroes and `LabMobRate` for
    /// mobs (0 = as configured).
    /// </summary>
    public static class AnimClock
    {
        public const float Rate = 15f;
        /// <summary>
        /// Read once when the type loads; changing it needs a restart.
        /// </summary>
        public static readonly bool Legacy = ReadLegacy();
        private static long tick;

        private static bool ReadLegacy()
        {
            return false;
        }
        /// <summary>Slider-set hero rate in ticks/s; 0 = the configured rate.</summary>
        public static float LabRate;
        public static float LabMobRate;
        private static int frame = -1;
        public static long Tick
        {
            get
            {
                int f = Time.frameCount;
                // The beat is computed once per frame, so every caller in a frame sees the same
                // tick.
                if (f != frame) { frame = f; tick = BeatOf(Rate); }
                return tick;
            }
        }
        private static long BeatOf(float rate)
        {
            // Floor, not (long) - toward zero puts one negative beat on either side of it.
            return (long)Math.Floor(Time.timeAsDouble * rate);
        }

        private static float localRate = 15f;
        private static float otherRate = 15f;
        private static int heroFrame = -1;
        public static float HeroRate
        {
            get { RefreshHeroes(); return localRate; }
        }
        public static float OtherHeroRate
        {
            get { RefreshHeroes(); return otherRate; }
        }
        private static void RefreshHeroes()
        {
            int f = Time.frameCount;
            if (f == heroFrame) return;
            heroFrame = f;
            // A slider value sets both hero rates and skips the config and the heat cap entirely.
            if (LabRate > 0f) { localRate = otherRate = LabRate; return; }
            localRate = LiveConfig.F("anim.hero", 60, 10, 60);
            // Others never animate faster than the local hero, whatever the config says.
            otherRate = Mathf.Min(localRate, TouchControls.Active ? LiveConfig.F("anim.heroOthersPhone", 30, 10, 60) : LiveConfig.F("anim.heroOthers", 60, 10, 60));
            if (PhoneHeat.Level >= 2f)
            {
                float hot = LiveConfig.F("anim.heroHot", 30, 10, 60);
                localRate = Mathf.Min(localRate, hot);
                otherRate = Mathf.Min(otherRate, hot);
            }
        }

        // Cached per frame: the answer cannot change within a frame.
        private static int mobFrame = -1;
        private static float mobNear = 15f, mobFar = 15f, mobFarSq = 18f * 18f;
        public static float MobRate(UnityEngine.Vector3 at, float baseRate = Rate)
        {
            int f = Time.frameCount;
            if (f != mobFrame)
            {
                mobFrame = f;
                mobNear = LabMobRate > 0f ? LabMobRate : LiveConfig.F("anim.mob", 30, 10, 60);
                if (LabMobRate <= 0f && PhoneHeat.Level >= 2f) mobNear = Mathf.Min(mobNear, LiveConfig.F("anim.mobHot", Rate, 10, 60));
                // Far mobs are capped to the near rate, so distance can only lower the rate.
                mobFar = Mathf.Min(mobNear, LiveConfig.F("anim.mobFar", Rate, 10, 60));
                float cut = LiveConfig.F("anim.mobFarAt", 18f, 0f, 400f);
                mobFarSq = cut * cut;
                // Without a player the last known hero position is kept, starting at the origin.
                if (Player.I) heroAt = Player.I.Pos;
            }
            float dx = at.x - heroAt.x, dz = at.z - heroAt.z;
            // `baseRate` is the beat unless the owner steps less often.
            return baseRate * (dx * dx + dz * dz <= mobFarSq ? mobNear : mobFar) / Rate;
        }
        private static UnityEngine.Vector3 heroAt;

        /// <summary>
        /// A caller that steps by delta may refine only on a beat boundary, waiting
        /// otherwise. `beat` is only ever written when the beat actually arrived.
        /// </summary>
        /// <param name="stall">Accumulated time after which the caller steps even without a new beat.</param>
        public static bool Due(float acc, float rate, ref long beat, float stall = 0.099f)
        {
            // The legacy path just compares accumulated time to one period, with no shared beat.
            if (Legacy) return acc >= 1f / rate;
            // Only the shared rate reuses the cached tick; any other rate computes its own beat
            // from time.
            long b = Mathf.Approximately(rate, Rate) ? Tick : BeatOf(rate);
            if (b != beat) { beat = b; return true; }
            return acc >= stall;   // guard: a dropped beat must not freeze the body
        }
    }
}
