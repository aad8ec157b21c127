/*
 * Static per-run counters bound to one Player instance. Ensure resets the counters whenever a
 * different player arrives; Restart also empties the damage window and resets even for the same
 * player. Kills, levels, deaths and loot advance only while a player is bound. Damage goes into a
 * timed queue whose running sum drives Dps and the session peak.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
    // Per-run performance counters.  The bookkeeping binds to the player
    // instance and restarts with each new player object.
    public static class Session {
        static Player hero;
        public static float startT;
        public static int kills, levels, deaths, rares, legendaries, goldStart;
        public static long xp;
        public static Item best;           // most exciting loot found this session
        static float dealtSum;
        public static float peakDps;
        static readonly Queue<Vector2> dealt = new Queue<Vector2>();
        public static float lastDealtT = -99f;

        public static void Ensure(Player p) {
            // Ignores a repeat of the current player and a null or destroyed one, using Unity's
            // object test.
            if (p == hero || !p) return;
            hero = p;
            startT = Time.unscaledTime;
            kills = levels = deaths = rares = legendaries = 0;
            // Gold baseline for the run; zero when the player has no inventory.
            goldStart = p.inv != null ? p.inv.gold : 0;
            xp = 0; best = null;
            peakDps = 0f;
        }

        // Restart for a new run: fresh clock, fresh counters.
        public static void Restart(Player p) {
            // Clearing hero first makes Ensure reset even when p is the current player.
            hero = null;
            dealt.Clear();
            dealtSum = 0;
            Ensure(p);
        }
        public static void Kill() { if (hero) { kills++; Telemetry.KillCredit(); } }
        // Damage dealt
        public static void Dealt(float amount) {
            if (amount <= 0) return;
            // Each hit is stored as (time, amount) in x and y.
            dealt.Enqueue(new Vector2(Time.time, amount));
            dealtSum += amount;
            lastDealtT = Time.time;
        }
        // Recent damage-per-second, judged over up to the last 5 seconds
        public static float Dps {
            get {
                while (dealt.Count > 0 && Time.time - dealt.Peek().x > 5f) dealtSum -= dealt.Dequeue().y;
                // Resetting to exactly 0 sheds float drift left by the subtractions.
                if (dealt.Count == 0) { dealtSum = 0; return 0; }
                // Example: a single 30-point hit 0.2 s ago divides by the 1.5 s floor, giving 20
                // dps instead of 150.
                float span = Mathf.Clamp(Time.time - dealt.Peek().x, 1.5f, 5f);
                float dps = dealtSum / span;
                // The peak moves only while Dps is read, a player is bound and at least 4 hits are
                // in the window.
                if (hero && dps > peakDps && dealt.Count >= 4) peakDps = dps;
                return dps;
            }
        }
        public static void Xp(long amount, int levelUps) { if (hero) { xp += amount; levels += levelUps; if (levelUps > 0) Telemetry.Record("level_up", levelUps); } }
        public static void Death() { if (hero) deaths++; }
        public static void Picked(Item it, bool resetPity = true) {
            if (!hero || it == null) return;
            hero.Discover(it);
            if ((int)it.rarity >= (int)Rarity.Legendary) {
                legendaries++;
                // Only the caller's regular drop reward resets the streak
                if (resetPity) Loot.rollsSinceLegendary = 0;
            }
            else if (it.rarity == Rarity.Rare) rares++;
            // Higher rarity wins; on equal rarity only a strictly higher Score replaces, so the
            // earlier item keeps a tie.
            if (best == null || (int)it.rarity > (int)best.rarity || (it.rarity == best.rarity && it.Score() > best.Score())) best = it;
        }
        public static string Duration() {
            int s = Mathf.FloorToInt(Time.unscaledTime - startT);
            // Example: 125 s gives "2m 05s", 3725 s gives "1h 02m".
            return s < 3600 ? $"{s / 60}m {s % 60:00}s" : $"{s / 3600}h {s / 60 % 60:00}m";
        }
    }
}
