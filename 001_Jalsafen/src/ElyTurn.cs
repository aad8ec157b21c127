using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// Elysium's turn between a saint's day face and its night face. A turn is a show that plays
    /// for the kind's window (ElyNightDef.window seconds; ShowU runs 0..1 over it); a turn to night
    /// also opens the turning window (Enemy.elyWindowEnd) in which ElyRule counts a break. When the
    /// show ends the face is set, the window closes and attacks stay held for a short grace. At each
    /// saint's own dusk (ElyClock.TurnAt of its home) it turns to night; at its dawn a night face is
    /// dawnstruck (frozen for ely.dawn.t seconds) and then turns back to day. Puppets only play the
    /// shows their host reports; their face follows the host.
    /// </summary>
    public static class ElyTurn
    {
        sealed class Turn
        {
            public bool show, toNight, seen, clockNight;
            public float start, end, graceUntil = -1f, dawnUntil = -1f;
            public int serial;
        }

        static readonly Dictionary<Enemy, Turn> turns = new Dictionary<Enemy, Turn>(256);
        static readonly List<Enemy> expired = new List<Enemy>(32);
        static float pruneAt;

        static float Grace => LiveConfig.F("ely.turn.grace", 0.6f, 0f, 2f);
        static float QuickShow => LiveConfig.F("ely.turn.quick", 0.6f, 0.3f, 1.5f);
        static float DawnT => LiveConfig.F("ely.dawn.t", 3f, 2f, 4f);

        static Turn Get(Enemy e)
        {
            if (!turns.TryGetValue(e, out Turn t)) { t = new Turn(); turns.Add(e, t); }
            return t;
        }

        static bool Showing(Enemy e, out Turn t) => turns.TryGetValue(e, out t) && t.show;

        /// The place whose dusk and dawn time this saint's turns: its pack's centre, else its home.
        public static Vector3 HomeOf(Enemy e) => e.pack != null ? e.pack.center : e.home;

        /// The turning window of this kind in seconds (0 for kinds that never open one).
        public static float Window(Enemy e)
        {
            if (!e) return 0f;
            return Enemy.ElyNightOf(e.kind, out ElyNightDef d) ? Mathf.Max(0f, d.window) : 0f;
        }

        /// A turn show is playing.
        public static bool Busy(Enemy e) => e && Showing(e, out _);

        /// Progress 0..1 of the playing show, or -1 when none plays.
        public static float ShowU(Enemy e)
        {
            if (!e || !Showing(e, out Turn t)) return -1f;
            return Mathf.Clamp01((Time.time - t.start) / Mathf.Max(0.01f, t.end - t.start));
        }

        /// Which way the playing show runs; with no show, the face the saint wears.
        public static bool ShowToNight(Enemy e)
        {
            if (!e) return false;
            return Showing(e, out Turn t) ? t.toNight : e.elyNight && !e.elyUnturned;
        }

        /// Counts the turns requested for this saint, so a caller can act once per window.
        public static int WindowSerial(Enemy e) => e && turns.TryGetValue(e, out Turn t) ? t.serial : 0;

        /// Seconds left of the hold that follows a finished turn.
        public static float GraceLeft(Enemy e) => e && turns.TryGetValue(e, out Turn t) ? Mathf.Max(0f, t.graceUntil - Time.time) : 0f;

        /// No attack starts while turning or in the grace after it.
        public static bool HoldsAttacks(Enemy e) => Busy(e) || GraceLeft(e) > 0f;

        /// Starts a turn toward night (or day). `now` is the ElyClock moment the turn began, so a
        /// turn requested late starts part way through its show.
        public static void Request(Enemy e, bool toNight, double now)
        {
            if (!e || e.dead || !e.IsEly) return;
            Turn t = Get(e);
            float win = Window(e);
            float dur = win > 0f ? win : QuickShow;
            float late = Mathf.Clamp((float)(ElyClock.Now() - now), 0f, dur);
            t.show = true;
            t.toNight = toNight;
            t.start = Time.time - late;
            t.end = t.start + dur;
            t.serial++;
            t.graceUntil = -1f;
            // Only a turn to night on the saint's own side opens the window a break is counted in.
            if (!e.puppet) e.elyWindowEnd = toNight && win > 0f ? t.end : -1f;
        }

        /// First light strikes a night face: it freezes for the dawn time, then turns to day.
        public static void Dawnstrike(Enemy e)
        {
            if (!e || e.dead || !e.IsEly) return;
            Turn t = Get(e);
            e.elyDawnstruck = true;
            t.dawnUntil = Time.time + DawnT;
            if (!e.puppet) ElyRule.ComposeTaken(e);
        }

        public static void Tick(float dt)
        {
            if (!ElyRule.On) return;
            double now = ElyClock.Now();
            float time = Time.time;
            List<Enemy> act = Enemy.Active;
            for (int i = 0; i < act.Count; i++)
            {
                Enemy e = act[i];
                if (!e || e.dead || !e.IsEly || e.isBoss || e.illusion) continue;
                Turn t = Get(e);
                if (t.show && time >= t.end) Finish(e, t);
                if (t.dawnUntil >= 0f && time >= t.dawnUntil)
                {
                    t.dawnUntil = -1f;
                    e.elyDawnstruck = false;
                    if (!e.puppet)
                    {
                        if (e.elyNight && !e.elyUnturned) Request(e, false, now);
                        ElyRule.ComposeTaken(e);
                    }
                }
                if (e.puppet || e.soulMode != SoulMode.None) continue;
                Vector3 home = HomeOf(e);
                bool night = now >= ElyClock.TurnAt(home, e.netId, now) && now < ElyClock.DawnAt(home, e.netId, now);
                // The first look only records the clock: the spawn face already follows it.
                if (!t.seen) { t.seen = true; t.clockNight = night; continue; }
                if (night == t.clockNight) continue;
                t.clockNight = night;
                if (night)
                {
                    // A broken saint keeps its day face; elyNight still records the hour.
                    if (e.elyUnturned) e.ElySetFace(true);
                    else if (!e.elyNight && !t.show) Request(e, true, ElyClock.TurnAt(home, e.netId, now));
                }
                else
                {
                    // Dawn ends the broken state; a night face is struck by the first light, and
                    // a turn still on its way to night goes back.
                    if (e.elyUnturned) { e.elyUnturned = false; e.ElySetFace(false); ElyRule.ComposeTaken(e); }
                    else if (e.elyNight) Dawnstrike(e);
                    else if (t.show && t.toNight) Request(e, false, now);
                }
            }
            if (time >= pruneAt)
            {
                pruneAt = time + 1f;
                expired.Clear();
                foreach (KeyValuePair<Enemy, Turn> kv in turns) if (!kv.Key || kv.Key.dead) expired.Add(kv.Key);
                for (int i = 0; i < expired.Count; i++) turns.Remove(expired[i]);
            }
        }

        static void Finish(Enemy e, Turn t)
        {
            t.show = false;
            t.graceUntil = Time.time + Grace;
            if (e.puppet) return;
            // The window closes with the show; ElyRule keeps the grace after it.
            e.elyWindowEnd = -1f;
            if (e.elyNight != t.toNight) e.ElySetFace(t.toNight);
            ElyRule.ComposeTaken(e);
        }

        public static void Clear() { turns.Clear(); pruneAt = 0f; }
    }
}
