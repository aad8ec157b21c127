/*
 * Buffers gameplay events for the local player in a bounded queue and sends them in JSON batches
 * through Net.SendTelemetry. Record and InventoryEvent add events directly. Played and KillCredit
 * feed kill and active-time counters, which become events when the hero, map, class or level
 * changes or a threshold is reached. Each Tick flushes the counters every 30 seconds, expires old
 * events and copies the front of the queue into an in-flight batch. That batch is resent until
 * Acknowledge removes its ids or its attempts run out. A change of signed-in account discards all
 * queued and counted data.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace Jalsafen
{
    // First bounded product ledger. It records structural events only. No
    // screen path, chat text, account data, hardware identifier, or route.
    public static class Telemetry
    {
        /// <summary>
        /// Most string fields pass through Short, but map, cls and slot come straight from ToString
        /// of the caller's values.
        /// </summary>
        [Serializable] public class Event
        {
            public string id, kind, map, cls, item, rarity, slot, cause;
            public int level, value;
        }
        /// <summary>
        /// The enqueue time is in unscaled seconds and drives both the 30-second batching wait and
        /// the 300-second expiry.
        /// </summary>
        private class Pending { public Event data; public float at; }
        [Serializable] private class Packet { public string t = "metrics"; public int v = 1; public string build; public Event[] events; }
        private const int Capacity = 256;
        private const int BatchSize = 32;
        private const int MaxAttempts = 3;
        private const float FlushEvery = 30, RetryEvery = 60, MaxAge = 300;
        private static readonly List<Pending> pending = new List<Pending>(Capacity);
        /// <summary>
        /// The batch awaiting acknowledgment, taken from the front of pending. Enqueue protects
        /// that prefix when the queue is full.
        /// </summary>
        private static Event[] flight;
        private static string flightJson;
        /// <summary>
        /// The identity key is 0 when signed out, -1 when signed in without account data, and
        /// otherwise the account id.
        /// </summary>
        private static int attempts, identity;
        private static bool identitySet, counterSet;
        private static float sentAt, nextFlush, nextSend;
        private static Player counterHero;
        private static MapId counterMap;
        private static PlayerClass counterClass;
        private static int counterLevel, kills;
        private static double activeSeconds;
        /// <summary>
        /// Counts events discarded without acknowledgment, whether by overflow, expiry or exhausted
        /// retries.
        /// </summary>
        public static int Dropped { get; private set; }
        /// <summary>
        /// Unity runs this at subsystem registration, so the static state starts fresh each time
        /// play starts, even without a domain reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            pending.Clear(); flight = null; flightJson = null; counterHero = null;
            Dropped = kills = attempts = 0; activeSeconds = 0; identitySet = counterSet = false;
            nextFlush = FlushEvery; nextSend = sentAt = 0;
        }
        private static bool Available(Player p)
        {
            return p && p == Player.I && !ArtAssets.ValidationMode && !Online.LocalArtReview && !Online.Studio && !Game.ChoosingClass;
        }
        private static void CheckIdentity()
        {
            int id = Online.SignedIn ? (Online.Account != null ? Online.Account.id : -1) : 0;
            // On a change of account key, everything gathered under the previous key is discarded,
            // including the in-flight batch and the counters.
            if (identitySet && id != identity) { pending.Clear(); flight = null; flightJson = null; attempts = 0; counterHero = null; counterSet = false; kills = 0; activeSeconds = 0; }
            identity = id; identitySet = true;
        }
        private static string Short(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            if (s.Length > max) s = s.Substring(0, max);
            // The loop only decides whether to replace anything; carriage returns, newlines and
            // tabs then become spaces.
            for (int i = 0; i < s.Length; i++) if (char.IsControl(s[i])) return s.Replace('\r',' ').Replace('\n',' ').Replace('\t',' ');
            return s;
        }
        private static void Enqueue(Event e)
        {
            // Example: with 256 pending and a 32-event flight, pending[32], the oldest unsent
            // event, is removed to make room. If the flight covers the whole queue, the new event
            // is dropped instead.
            if (pending.Count >= Capacity) {
                // The oldest unsent structural event travels when bounded:
                // current presence and loss must not disappear forever just
                // because very old recovery history filled the queue first.
                int protectedPrefix = flight != null ? flight.Length : 0;
                if (protectedPrefix >= pending.Count) { Dropped++; return; }
                pending.RemoveAt(protectedPrefix); Dropped++;
            }
            pending.Add(new Pending { data = e, at = Time.unscaledTime });
        }
        private static Event Make(string kind, int value, string map, string cls, int level, string cause, Item item, string objectId, string rarity)
        {
            // The item field prefers objectId, then the item's power as text when nonzero, then
            // its name. The level is clamped to 1..240.
            return new Event { id = Guid.NewGuid().ToString("N"), kind = Short(kind,40), value = value, map = map, cls = cls,
                level = Mathf.Clamp(level,1,240), cause = Short(cause,80), item = Short(objectId ?? (item != null ? (item.power != 0 ? item.power.ToString() : item.name) : ""),80),
                rarity = Short(rarity ?? (item != null ? item.rarity.ToString() : ""),16), slot = item != null ? item.slot.ToString() : "" };
        }
        public static void Record(string kind, int value = 1, string cause = "", Item item = null, string objectId = null, string rarity = null)
        {
            if (Game.Trial) return;
            try {
                // Zero or negative values are ignored, and any exception is swallowed so recording
                // never fails the caller.
                Player p = Player.I; if (!Available(p) || value <= 0) return;
                CheckIdentity(); Enqueue(Make(kind, value, World.Map.ToString(), p.cls.ToString(), p.level, cause, item, objectId, rarity));
            } catch {}
        }
        public static void InventoryEvent(Inventory inv, string kind, Item item, int value = 1, string cause = "")
        {
            // Only changes to the local player's inventory are recorded.
            try { if (Player.I && Player.I.inv == inv) Record(kind, value, cause, item); } catch {}
        }
        private static void CounterContext(Player p)
        {
            // Counters belong to one hero, map, class and level. Any change flushes the totals
            // under the old context and discards the sub-second remainder of activeSeconds.
            if (counterHero == p && counterMap == World.Map && counterClass == p.cls && counterLevel == p.level) return;
            FlushCounters(); activeSeconds = 0; counterHero = p; counterMap = World.Map; counterClass = p.cls; counterLevel = p.level; counterSet = true;
        }
        public static void Played(Player p, float seconds)
        {
            try {
                if (!Available(p) || Game.Traveling || seconds <= 0 || float.IsNaN(seconds)) return;
                // Each call adds at most 0.25 seconds, so a long frame counts only a quarter
                // second. Travel time is not counted at all.
                CheckIdentity(); CounterContext(p); activeSeconds += Mathf.Min(seconds,0.25f);
                if (activeSeconds >= 60) FlushCounters();
            } catch {}
        }
        public static void KillCredit()
        {
            // Reaching 1000 kills flushes immediately, which bounds the value of a single
            // kill_credit event.
            try { Player p = Player.I; if (!Available(p)) return; CheckIdentity(); CounterContext(p); kills++; if (kills >= 1000) FlushCounters(); } catch {}
        }
        private static void FlushCounters()
        {
            if (!counterSet) { kills = 0; activeSeconds = 0; return; }
            string map = null, cls = null;
            // Map and class text are built only when an event may be emitted.
            if (kills > 0 || activeSeconds >= 1) { map = counterMap.ToString(); cls = counterClass.ToString(); }
            if (kills > 0) Enqueue(Make("kill_credit",kills,map,cls,counterLevel,"participation",null,null,null));
            kills = 0;
            int seconds = (int)activeSeconds;
            // Example: 60.7 accumulated seconds emits 60 and keeps 0.7, while 0.9 emits nothing
            // and carries over.
            if (seconds > 60) seconds = 60;
            if (seconds > 0) { Enqueue(Make("active_seconds",seconds,map,cls,counterLevel,"afk_guarded",null,null,null)); activeSeconds -= seconds; }
        }
        private static void ClearFlight() { flight = null; flightJson = null; attempts = 0; }
        private static void RemoveFlight(bool dropped)
        {
            if (flight == null) return;
            // Matching is by id, because Acknowledge may already have removed some of the flight's
            // events from pending.
            for (int i=pending.Count-1;i>=0;i--) for (int j=0;j<flight.Length;j++) if (pending[i].data.id == flight[j].id) { pending.RemoveAt(i); if (dropped) Dropped++; break; }
            ClearFlight();
        }
        public static void Acknowledge(string[] ids)
        {
            try {
                if (ids == null || flight == null) return;
                // Duplicate IDs are one durable event. The queue can contain
                // more than BatchSize, so removal must not follow flight[].
                for (int i=pending.Count-1;i>=0;i--) for (int j=0;j<ids.Length && j<BatchSize;j++) if (pending[i].data.id == ids[j]) { pending.RemoveAt(i); break; }
                // A restored snapshot may acknowledge the whole packet. The
                // full BatchSize pending queue has no distinct live prefix.
                var next = new List<Event>(BatchSize);
                // Keeps, in order, only the flight events still pending, and rebuilds the JSON so
                // a retry resends just the unacknowledged ones. The attempts count is kept.
                for (int i=0;i<flight.Length;i++) for (int j=0;j<pending.Count;j++) if (flight[i].id == pending[j].data.id) { next.Add(flight[i]); break; }
                if (next.Count == 0) ClearFlight();
                else { flight = next.ToArray(); flightJson = JsonUtility.ToJson(new Packet { build = Short(Application.version,40), events = flight }); }
            } catch {}
        }
        public static void Tick()
        {
            try {
                // The periodic branch runs at most once per 30 seconds.
                CheckIdentity(); float now = Time.unscaledTime; bool periodic = now >= nextFlush;
                if (periodic) FlushCounters();
                if (periodic) { nextFlush = now + FlushEvery;
                    // The flight is abandoned and counted as dropped when the oldest pending event
                    // is over 300 seconds old, or when three sends were made and 60 seconds have
                    // passed since the last one.
                    if (flight != null && ((pending.Count > 0 && now - pending[0].at > MaxAge) || (attempts >= MaxAttempts && now-sentAt>=RetryEvery))) RemoveFlight(true);
                    // With no flight, every pending event older than 300 seconds expires.
                    if (flight == null) for (int i=pending.Count-1;i>=0;i--) if (now - pending[i].at > MaxAge) { pending.RemoveAt(i); Dropped++; }
                }
                // Sends are spaced at least one second apart.
                if (now < nextSend || pending.Count == 0) return;
                // A sent flight is retried only after 60 seconds, and after three attempts it is
                // dropped.
                if (flight != null) { if (attempts > 0 && now-sentAt<RetryEvery) return; if (attempts >= MaxAttempts) { RemoveFlight(true); nextSend = now + 1; return; } }
                else {
                    // Without a flight, sending waits for the periodic tick, a full 32-event
                    // batch, or the oldest event reaching 30 seconds. Example: 5 events, the first
                    // queued 12 seconds ago, wait.
                    if (!periodic && pending.Count < BatchSize && now - pending[0].at < FlushEvery) return;
                    int count = Math.Min(BatchSize,pending.Count); flight = new Event[count]; for (int i=0;i<count;i++) flight[i]=pending[i].data;
                    flightJson = JsonUtility.ToJson(new Packet { build = Short(Application.version,40), events = flight });
                }
                // Only sends reported as accepted use up an attempt; a refused send is tried again
                // a second later.
                if (Net.SendTelemetry(flightJson)) { attempts++; sentAt = now; nextSend = now + 1; } else nextSend = now + 1;
            } catch {}
        }
    }
}
