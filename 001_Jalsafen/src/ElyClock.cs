/*
 * Maps wall-clock seconds since 1970 onto a repeating cycle of 1800 T units and derives the day
 * and night phases, the hour, a four-way sign, and per-place and per-player times from it. Now
 * comes from LodeWorld.Now until RefineOffset accepts a server reading; after that it is local UTC
 * plus the accepted offset. Frame turns a time into a frame start, a real period and a cycle
 * count, and TAt, UtcOf, CycleAt, NightAt and Sign all build on it. Static fields cache the clock
 * offset, the sign latched at the Turn and the local minutes of the next Turn and dawn.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// PhaseOf returns these in this order as T rises through one frame.
    /// </summary>
    public enum ElyPhase { Day, Omen, Vesper, Turning, Night, FirstLight, Morning }

    public static partial class ElyClock
    {
        public const double Period = 1800.0;
        public const double Epoch = 0.0;

        // T is the local parameter 0..Period inside the current frame; every timing below is a
        // point in that frame.
        public const float OmenAt = 795f;
        public const float CountdownAt = 930f;
        public const float VesperAt = 975f;
        public const float TurnSec = 1020f;
        public const float TurningEnd = 1065f;
        public const float DawnCountdownAt = 1590f;
        public const float FirstLightAt = 1680f;
        public const float MorningAt = 1740f;

        // Offset from the local clock to the server's clock, once a plausible reading arrived.
        // Non-persistent: resets on quit.
        private static bool refined;
        private static double refinedOffset;

        private static double LocalUtc()
        {
            return (DateTime.UtcNow - unixZero).TotalSeconds;
        }

        public static double RealNow()
        {
            // Until a server reading has been accepted, time comes from LodeWorld.Now instead of
            // the local clock.
            if (!refined) return LodeWorld.Now();
            return LocalUtc() + refinedOffset;
        }

        public static double Now()
        {
            return RealNow();
        }

        /// <summary>Takes the server's clock in milliseconds. Ignored if the value is not a
        /// clock reading, or if it claims to be off by more than 48 hours.</summary>
        public static void RefineOffset(double serverMs)
        {
            if (double.IsNaN(serverMs) || double.IsInfinity(serverMs)) return;
            // Readings outside 1e12..1e14 ms are not taken as clock readings.
            if (serverMs < 1e12 || serverMs > 1e14) return;
            double off = serverMs / 1000.0 - LocalUtc();
            if (double.IsNaN(off) || double.IsInfinity(off)) return;
            // 172800 s is 48 hours. Readings further off than that leave the previous offset, or
            // the unrefined state, untouched.
            if (off > 172800.0 || off < -172800.0) return;
            refinedOffset = off;
            refined = true;
        }

        /// <summary>
        /// Gate is where night spreads from and Camp is where dawn spreads from; only x and z are
        /// used.
        /// </summary>
        public static readonly Vector3 Gate = new Vector3(150f, 0f, 150f);
        public static readonly Vector3 Camp = new Vector3(-122f, 0f, -120f);

        // Toy room: local coordinates.
        private static readonly Vector3 toyGate = new Vector3(0f, 0f, 60f);
        /// <summary>
        /// These replace Gate and Camp while QaElyToy.On is set.
        /// </summary>
        private static readonly Vector3 toyCamp = new Vector3(0f, 0f, -52f);

        private static readonly DateTime unixZero = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// long.MinValue matches no real cycle, so the first read at or after a Turn always
        /// latches.
        /// </summary>
        private static long signCycle = long.MinValue;
        private static int signLatched = -1;

        /// <summary>
        /// A negative value forces RefreshLocal to compute on its first call.
        /// </summary>
        private static double localMinuteAt = -1.0;
        private static int localTurnMinute = 17;
        private static int localDawnMinute = 28;

        public static int SignOfCycle(long cycle)
        {
            // Adding 4 keeps negative cycles in 0..3; for example, cycle -1 gives -1 % 4 = -1,
            // then 3 % 4 = 3.
            return (int)(((cycle % 4) + 4) % 4);
        }

        /// <summary>Frame containing now. After the second epoch the frame is
        /// [epoch2 + k*period2), with cycles counted on from the first schedule.</summary>
        public static void Frame(double now, out double start, out double period, out long cycle)
        {
            // Once the second epoch has passed, frames start at Epoch2 and use the period read
            // from LiveConfig under "ely.period2". k0 counts the first-schedule cycles before
            // Epoch2, so cycle numbers carry on. Example: Epoch2 = 7200 and period2 = 2400 give k0
            // = ceil(7200/1800) = 4. With now = 10000, the local cycle is floor(2800/2400) = 1 and
            // start = 9600, so the cycle returned is 5.
            double e2 = Epoch2;
            if (e2 > 0.0 && now >= e2)
            {
                period = LiveConfig.F("ely.period2", (float)Period, 1200f, 3600f);
                long k0 = (long)Math.Ceiling((e2 - Epoch) / Period);
                cycle = (long)Math.Floor((now - e2) / period);
                start = e2 + cycle * period;
                cycle += k0;
                return;
            }
            period = Period;
            cycle = (long)Math.Floor((now - Epoch) / Period);
            start = Epoch + cycle * Period;
        }

        public static double Epoch2
        {
            get
            {
                double e = LiveConfig.F("ely.epoch2", 0f, 0f, 4.1e9f);
                // Values of zero or below turn the second epoch off. Others are rounded to the
                // nearest whole hour, so 7300 becomes 7200.
                return e <= 0.0 ? 0.0 : Math.Round(e / 3600.0) * 3600.0;
            }
        }

        /// <summary>Local T, scaled to Period units. Positions stay [0,1800).</summary>
        public static float TAt(double now)
        {
            double start, period;
            long cycle;
            Frame(now, out start, out period, out cycle);
            // Real seconds into the frame are scaled into T units. With a 2400 s period, 1200 s in
            // gives T = 900. The clamp keeps T just under 1800.
            return Mathf.Clamp((float)((now - start) * (Period / period)), 0f, 1800f - 0.0001f);
        }

        /// <summary>One cycle period is 1800 T.</summary>
        public static double UtcOf(double now, float t)
        {
            double start, period;
            long cycle;
            Frame(now, out start, out period, out cycle);
            // This is the inverse of TAt within the frame containing now; a t earlier than the
            // current T gives a time already past.
            return start + t * (period / Period);
        }

        public static int CycleAt(double now)
        {
            double start, period;
            long cycle;
            Frame(now, out start, out period, out cycle);
            return (int)cycle;
        }

        public static float T { get { return TAt(Now()); } }
        public static int Cycle { get { return CycleAt(Now()); } }

        public static ElyPhase Phase { get { return PhaseOf(T); } }

        public static ElyPhase PhaseOf(float t)
        {
            if (t < OmenAt) return ElyPhase.Day;
            if (t < VesperAt) return ElyPhase.Omen;
            if (t < TurnSec) return ElyPhase.Vesper;
            if (t < TurningEnd) return ElyPhase.Turning;
            if (t < FirstLightAt) return ElyPhase.Night;
            if (t < MorningAt) return ElyPhase.FirstLight;
            return ElyPhase.Morning;
        }

        public static float Hour { get { return HourOf(T); } }

        public static float HourOf(float t)
        {
            float h;
            // Each segment interpolates linearly between fixed hours. Past 24 the hours wrap, so
            // 28 is 04:00 and 31.5 is 07:30, which meets the next frame's start.
            if (t < VesperAt) h = Mathf.Lerp(7.5f, 16.8f, t / VesperAt);           // 07:30 -> 16:48
            else if (t < TurningEnd) h = Mathf.Lerp(16.8f, 20.5f, (t - VesperAt) / 90f);
            else if (t < FirstLightAt) h = Mathf.Lerp(20.5f, 28f, (t - TurningEnd) / 615f); // the night, to 04:00
            else if (t < MorningAt) h = Mathf.Lerp(28f, 31f, (t - FirstLightAt) / 60f);
            else h = Mathf.Lerp(31f, 31.5f, (t - MorningAt) / 60f);

            return Mathf.Repeat(h, 24f);
        }

        public static float SecsSinceTurn
        {
            get
            {
                float t = T;
                // Returns -1 outside the window from the Turn to first light.
                return (t >= TurnSec && t < FirstLightAt) ? t - TurnSec : -1f;
            }
        }

        public static float SecsSinceFirstLight
        {
            get
            {
                float t = T;
                return t < FirstLightAt ? -1f : t - FirstLightAt;
            }
        }

        /// <summary>Seconds after the Turn at which night reaches this spot, capped at 35 s.</summary>
        public static float FrontSecs(Vector3 p)
        {
            // A value from ElyWorldState in [0, 1000) wins. Otherwise the delay is the flat x/z
            // distance from the gate at 13 units/s (6 in the toy room). Example: (150, 0, 20) is
            // 130 from Gate, giving 10 s.
            float s = ElyWorldState.FrontSecs(p);
            if (s >= 0f && s < 1000f) return s;
            bool toy = QaElyToy.On;
            Vector3 g = toy ? toyGate : Gate;
            float d = Mathf.Sqrt((p.x - g.x) * (p.x - g.x) + (p.z - g.z) * (p.z - g.z));
            return Mathf.Min(35f, d / (toy ? 6f : 13f));
        }

        /// <summary>Seconds after first light at which dawn reaches this spot, capped at 40 s.</summary>
        public static float DawnSecs(Vector3 p)
        {
            float s = ElyWorldState.DawnSecs(p);
            if (s >= 0f && s < 1000f) return s;
            Vector3 c = QaElyToy.On ? toyCamp : Camp;
            float d = Mathf.Sqrt((p.x - c.x) * (p.x - c.x) + (p.z - c.z) * (p.z - c.z));
            // Dawn spreads from the camp at 10 units/s. Example: a spot 250 away would get 25 s.
            return Mathf.Min(40f, d / 10f);
        }

        /// <summary>Per-player spread of 0..1.5 s.</summary>
        public static float Jitter(int netId)
        {
            // Multiplying by 2654435761 wraps in 32 bits, and the shift keeps the top 10 bits
            // (0..1023), which are scaled to 0..1.5. For netId 1 this gives 632, and 632/1023*1.5
            // ≈ 0.93 s.
            return (float)(((uint)netId * 2654435761u) >> 22) / 1023f * 1.5f;
        }

        public static double TurnAt(Vector3 home, int netId)
        {
            return TurnAt(home, netId, Now());
        }

        public static double TurnAt(Vector3 home, int netId, double now)
        {
            // Sum of the frame's Turn time, the place's front delay and the player's jitter.
            return UtcOf(now, TurnSec) + FrontSecs(home) + Jitter(netId);
        }

        public static double DawnAt(Vector3 home, int netId)
        {
            return DawnAt(home, netId, Now());
        }

        public static double DawnAt(Vector3 home, int netId, double now)
        {
            return UtcOf(now, FirstLightAt) + DawnSecs(home) + Jitter(netId);
        }

        public static bool Night(Vector3 p) { return NightAt(p, Now()); }

        public static bool NightAt(Vector3 p, double now)
        {
            double start, period;
            long cycle;
            Frame(now, out start, out period, out cycle);
            double f = period / Period;
            // The literals 1020 and 1680 are TurnSec and FirstLightAt, scaled from T to real
            // seconds by f. A spot is in night from its own front arrival up to its own dawn
            // arrival.
            return now >= start + 1020.0 * f + FrontSecs(p)
                && now < start + 1680.0 * f + DawnSecs(p);
        }

        public static double PlaceDawnAt(Vector3 p, double now)
        {
            // Like DawnAt but without the per-player jitter.
            return UtcOf(now, FirstLightAt) + DawnSecs(p);
        }

        public static int Sign
        {
            get
            {
                double wall = Now();
                double start, period;
                long cycle;
                Frame(wall, out start, out period, out cycle);
                // -1 means signs are switched off via "elysigns".
                int raw = LiveConfig.Off("elysigns") ? -1 : SignOfCycle(cycle);
                // Before the Turn the sign is computed live. From the Turn on, the value first
                // read in that cycle is kept until the cycle number changes, so config changes
                // after that read do not alter it.
                if ((float)((wall - start) * (Period / period)) < TurnSec) return raw;   // LATCHED at the Turn
                if (signCycle != cycle) { signCycle = cycle; signLatched = raw; }
                return signLatched;
            }
        }

        public static bool EmberMoon { get { return Sign == 0; } }

        public static int LocalTurnMinute
        {
            get
            {
                RefreshLocal();
                return localTurnMinute;
            }
        }

        public static int LocalDawnMinute
        {
            get
            {
                RefreshLocal();
                return localDawnMinute;
            }
        }

        private static void RefreshLocal()
        {
            double now = Now();
            // Results are reused for 30 s of clock time; a jump of 30 s or more either way also
            // triggers a recompute.
            if (localMinuteAt >= 0.0 && Math.Abs(now - localMinuteAt) < 30.0) return;
            localMinuteAt = now;
            localTurnMinute = LocalMinuteOf(NextUtc(now, TurnSec));
            localDawnMinute = LocalMinuteOf(NextUtc(now, FirstLightAt));
        }

        // The minute of the local hour at which a UTC instant (seconds since 1970) falls; the
        // local offset may be a part hour, so the minute can differ from the UTC one.
        private static int LocalMinuteOf(double utc)
        {
            // Uses the machine's local time zone, so a zone with a half-hour offset shifts the
            // minute by 30.
            return (unixZero.AddSeconds(utc)).ToLocalTime().Minute;
        }

        private static double NextUtc(double now, float t)
        {
            double at = UtcOf(now, t);
            // A time at or before now moves to the next frame, so the result is always strictly in
            // the future.
            if (at <= now) at = UtcOf(now + Period, t);
            return at;
        }
    }
}
