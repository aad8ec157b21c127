/*
 * Records three onboarding milestones (a character created, a first kill, entering the Frostfang
 * map) once per guest installation or per signed-in account, and posts each to the server's
 * onboarding endpoint until the server acknowledges it. Guest progress is kept in a GuestState
 * saved as JSON in PlayerPrefs, so it survives restarts. Account progress is held only in memory
 * and is wiped whenever the signed-in identity changes. The static hooks go through Get, which
 * builds one persistent host object, and then through Observe. Update expires stale entries, saves
 * dirty guest state outside combat, and starts at most one Post coroutine at a time, paced by
 * nextSend.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Jalsafen
{
    public sealed class MetaTrialTelemetry : MonoBehaviour
    {
        private const string Pref = "ps_mt2_guest";
        /// <summary>
        /// 48 × 3,600,000 = 172,800,000 ms, which is 48 hours.
        /// </summary>
        private const long EventTtl = 48L * 3600000L;
        /// <summary>
        /// 30 × 86,400,000 = 2,592,000,000 ms, which is 30 days.
        /// </summary>
        private const long CohortTtl = 30L * 86400000L;
        /// <summary>
        /// A step's index is also its bit in the seen and ack masks: created = 1, first kill = 2,
        /// second map = 4.
        /// </summary>
        private static readonly string[] Steps = { "meta_character_created", "meta_first_mob_killed", "meta_second_map_entered" };
        private static MetaTrialTelemetry instance;
        /// <summary>
        /// In-memory account entries, indexed like Steps and never persisted.
        /// </summary>
        private readonly Entry[] account = new Entry[3];
        /// <summary>
        /// Character ids created under the current account; signed-in milestones count only for
        /// these characters.
        /// </summary>
        private readonly HashSet<int> newCharacters = new HashSet<int>();
        private GuestState guest;
        private string device;
        /// <summary>
        /// identity is -1 until first checked, 0 for a guest, and the account id when signed in;
        /// accountSeen is the step bitmask for that identity.
        /// </summary>
        private int identity = -1, accountSeen;
        /// <summary>
        /// dirty means the guest state differs from the saved copy, and it holds back guest posts;
        /// sending means a Post is in flight.
        /// </summary>
        private bool dirty, sending;
        private float nextSend, nextPersist;

        /// <summary>
        /// owner is not serialized, so restored guest entries always come back as 0, which marks a
        /// guest entry.
        /// </summary>
        [Serializable] internal sealed class Entry { public string s, c; public int t, lv, tries; public long at; [NonSerialized] public int owner; }
        [Serializable] internal sealed class GuestState
        {
            public int v = 2, seen, ack;
            public string d;
            public long createdAt;
            public bool suppressed;
            public Entry[] pending = new Entry[3];
        }
        /// <summary>
        /// Request payload; g is true for guest entries.
        /// </summary>
        [Serializable] private sealed class Body { public int v = 2, t, lv; public string d, s, c; public long at; public bool g; }
        [Serializable] private sealed class Ack { public bool ok; public string metaAck, metaState; }

        static bool Enabled { get { return !Application.isEditor && !Debug.isDebugBuild && !ArtAssets.ValidationMode && !Online.LocalArtReview && !Online.Studio; } }
        static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); } }
        /// <summary>
        /// Returns 0 when signed out, and -1 when signed in without an account object.
        /// </summary>
        static int Identity { get { return Online.SignedIn ? (Online.Account == null ? -1 : Online.Account.id) : 0; } }
        /// <summary>
        /// Only a null or "{}" initial payload counts, so characters that start with data are not
        /// treated as new.
        /// </summary>
        internal static bool FreshPayload(string data) { return data == null || data.Trim() == "{}"; }
        internal static bool ExplicitAck(string json, string step, out bool suppressed)
        {
            suppressed = false;
            try
            {
                if (string.IsNullOrEmpty(json) || json.Length > 2048) return false;
                Ack a = JsonUtility.FromJson<Ack>(json);
                // Any other state, a wrong step name or ok=false counts as a failure and is
                // retried.
                if (a == null || !a.ok || a.metaAck != step || (a.metaState != "queued" && a.metaState != "duplicate" && a.metaState != "account" && a.metaState != "suppressed")) return false;
                suppressed = a.metaState == "suppressed";
                return true;
            }
            catch { return false; }
        }
        static bool ValidDevice(string value)
        {
            // Accepts 16 to 32 characters of lowercase hex only.
            if (value == null || value.Length < 16 || value.Length > 32) return false;
            foreach (char c in value) if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            return true;
        }
        /// <summary>
        /// Accepts stamps from the last 48 hours up to 5 minutes ahead of now, to allow for clock
        /// skew.
        /// </summary>
        static bool ValidAge(long at, long now) { return at > 0 && at >= now - EventTtl && at <= now + 5 * 60000L; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatic() { instance = null; }
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot() { Get(); }

        /// <summary>
        /// Returns null when disabled or when the device id is invalid, which makes every hook a
        /// no-op; a destroyed instance tests false and is rebuilt.
        /// </summary>
        static MetaTrialTelemetry Get()
        {
            if (!Enabled) return null;
            try
            {
                if (!instance)
                {
                    string value = Onboarding.TelemetryDevice;
                    if (!ValidDevice(value)) return null;
                    GameObject host = new GameObject("Meta trial observations");
                    DontDestroyOnLoad(host);
                    instance = host.AddComponent<MetaTrialTelemetry>();
                    instance.device = value;
                    instance.LoadGuest();
                }
                return instance;
            }
            catch { return null; }
        }

        void LoadGuest()
        {
            try
            {
                string raw = PlayerPrefs.GetString(Pref, "");
                // Oversized, unparsable or inconsistent saves are replaced by a fresh state for
                // this device. Inconsistent means another device, bits outside 0–7, acks that were
                // never seen, later steps without the create bit, or creation more than 5 minutes
                // ahead.
                if (raw.Length <= 4096) guest = JsonUtility.FromJson<GuestState>(raw);
            }
            catch { }
            // v1 is deliberately abandoned rather than converted.
            if (guest == null || guest.v != 2 || guest.d != device || guest.pending == null || guest.pending.Length != 3 || (guest.seen & ~7) != 0 || (guest.ack & ~guest.seen) != 0 || (guest.seen != 0 && (guest.seen & 1) == 0) || guest.createdAt > Now + 5 * 60000L)
                guest = new GuestState { d = device };
            // A kept entry must match its slot's step name, be seen but not acked, have level
            // 1–240, a non-negative time and a defined PlayerClass. Other entries are dropped and
            // dirty is set so the cleaned state gets saved.
            for (int i = 0; i < 3; i++)
            {
                Entry e = guest.pending[i];
                if (e == null) continue;
                if (e.s != Steps[i] || (guest.seen & (1 << i)) == 0 || (guest.ack & (1 << i)) != 0 || e.lv < 1 || e.lv > 240 || e.t < 0 || string.IsNullOrEmpty(e.c) || !Enum.IsDefined(typeof(PlayerClass), e.c))
                { guest.pending[i] = null; dirty = true; continue; }
                e.owner = 0;
                // Bounds the retry backoff computed in Post.
                e.tries = Mathf.Clamp(e.tries, 0, 30);
            }
            Expire();
        }
        /// <summary>
        /// Any identity change wipes all per-account state, so entries are only ever posted under
        /// the identity that created them.
        /// </summary>
        void CheckIdentity()
        {
            int now = Identity; if (now == identity) return;
            identity = now; accountSeen = 0; newCharacters.Clear();
            for (int i = 0; i < 3; i++) account[i] = null;
        }
        /// <summary>
        /// Signed-in players must be on a character created this session. Guests need the
        /// installation's own create step within 30 days and not suppressed.
        /// </summary>
        bool Eligible(Player p)
        {
            if (!p || p != Player.I || p.ghost || Game.Trial || Game.ChoosingClass) return false;
            CheckIdentity();
            if (Online.SignedIn) return identity > 0 && newCharacters.Contains(Online.CharId);
            // The core cohort must be this installation's first create.
            return !Game.AccountHero && !guest.suppressed && (guest.seen & 1) != 0 && guest.createdAt > 0 && guest.createdAt >= Now - CohortTtl;
        }
        /// <summary>
        /// Records each step once per owner. For example, guest seen=1 and index 1 gives mask 2, so
        /// seen becomes 3; a second kill then returns early.
        /// </summary>
        void Observe(int index, PlayerClass cls, int level, double played, int owner)
        {
            CheckIdentity();
            int mask = 1 << index;
            if ((((owner == 0 ? guest.seen : accountSeen) & mask) != 0) || (owner == 0 && guest.suppressed)) return;
            // Played time is clamped to 0–2,592,000 seconds (30 days), and level to the 1–240
            // range that LoadGuest checks.
            Entry e = new Entry { s = Steps[index], c = cls.ToString(), t = Mathf.Clamp((int)played, 0, 2592000), lv = Mathf.Clamp(level, 1, 240), at = Now, owner = owner };
            if (owner == 0)
            {
                // The create step starts the 30-day cohort window that Eligible checks.
                guest.seen |= mask; guest.pending[index] = e; if (index == 0) guest.createdAt = e.at; dirty = true;
            }
            else { accountSeen |= mask; account[index] = e; }
        }

        public static void GuestCreated(Player p)
        {
            try
            {
                MetaTrialTelemetry t = Get();
                if (!t || !p || p != Player.I || p.ghost || Online.SignedIn || Game.Trial) return;
                t.Observe(0, p.cls, p.level, p.played, 0);
            }
            catch { }
        }
        public static void AccountCreated(int id, PlayerClass cls, string initialData)
        {
            try
            {
                MetaTrialTelemetry t = Get();
                if (!t || id <= 0 || !Online.SignedIn || Identity <= 0 || !FreshPayload(initialData) || Game.Trial) return;
                // CheckIdentity runs before Add, so a pending identity reset cannot wipe the id
                // just added.
                t.CheckIdentity(); t.newCharacters.Add(id);
                // A new account character is always reported at level 1 with zero play time.
                t.Observe(0, cls, 1, 0, t.identity);
            }
            catch { }
        }
        public static void KillCredit(Enemy enemy)
        {
            try
            {
                MetaTrialTelemetry t = Get(); Player p = Player.I;
                // Kills of Shard and Totem enemies do not count.
                if (!t || !enemy || enemy.kind == EnemyKind.Shard || enemy.kind == EnemyKind.Totem || !t.Eligible(p)) return;
                t.Observe(1, p.cls, p.level, p.played, Online.SignedIn ? t.identity : 0);
            }
            catch { }
        }
        public static void Arrived(MapId previous, MapId destination)
        {
            try
            {
                MetaTrialTelemetry t = Get(); Player p = Player.I;
                // Counts only a real move into Frostfang once the world is already on that map and
                // not travelling.
                if (!t || previous == destination || destination != MapId.Frostfang || World.Map != destination || Game.Traveling || !t.Eligible(p)) return;
                t.Observe(2, p.cls, p.level, p.played, Online.SignedIn ? t.identity : 0);
            }
            catch { }
        }
        /// <summary>
        /// If the create entry expires, the cohort closes. Guests are marked suppressed, and
        /// accounts lose their new-character list, and the later steps are dropped.
        /// </summary>
        void Expire()
        {
            long now = Now;
            for (int i = 0; i < 3; i++)
            {
                if (guest.pending[i] != null && !ValidAge(guest.pending[i].at, now)) { guest.pending[i] = null; dirty = true; if (i == 0) { guest.suppressed = true; guest.pending[1] = guest.pending[2] = null; } }
                if (account[i] != null && !ValidAge(account[i].at, now)) { account[i] = null; if (i == 0) { newCharacters.Clear(); account[1] = account[2] = null; } }
            }
        }
        void Persist()
        {
            // dirty is cleared only after a successful save, so a failed write is retried later.
            if (!dirty || guest == null) return;
            try { PlayerPrefs.SetString(Pref, JsonUtility.ToJson(guest)); PlayerPrefs.Save(); dirty = false; }
            catch { }
        }
        void Update()
        {
            if (!Enabled) return;
            CheckIdentity(); Expire();
            // Saves at most every 2 seconds, and not while the player is in combat unless the game
            // is paused or choosing a class.
            if (dirty && Time.unscaledTime >= nextPersist && (!Player.I || Game.Paused || Game.ChoosingClass || !Player.I.InCombat)) { Persist(); nextPersist = Time.unscaledTime + 2f; }
            if (sending || Time.unscaledTime < nextSend || !Online.I || !Online.Ready) return;
            // Guest entries go out only once the saved state matches memory, lowest step first;
            // account entries go only for the current identity.
            if (!dirty) for (int i = 0; i < 3; i++) if (guest.pending[i] != null) { StartCoroutine(Post(guest.pending[i], i)); return; }
            for (int i = 0; i < 3; i++) if (account[i] != null && account[i].owner == identity) { StartCoroutine(Post(account[i], i)); return; }
        }
        IEnumerator Post(Entry e, int index)
        {
            sending = true; nextSend = Time.unscaledTime + 2f;
            try
            {
                // Guest entries carry the token when signed in. Account entries need the token of
                // the same identity, otherwise the post is dropped without counting a try.
                string token = e.owner == 0 ? (Online.SignedIn ? Online.Token : null) : (Identity == e.owner ? Online.Token : null);
                if (e.owner > 0 && string.IsNullOrEmpty(token)) { sending = false; yield break; }
                Body b = new Body { d = device, s = e.s, c = e.c, t = e.t, lv = e.lv, at = e.at, g = e.owner == 0 };
                bool ok = false, suppressed = false;
                using (UnityWebRequest r = new UnityWebRequest(Online.BaseUrl + "/api/onboard", "POST"))
                {
                    r.downloadHandler = new DownloadHandlerBuffer(); r.timeout = 8;
                    r.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(JsonUtility.ToJson(b)));
                    r.SetRequestHeader("Content-Type", "application/json");
                    if (!string.IsNullOrEmpty(token)) r.SetRequestHeader("Authorization", "Bearer " + token);
                    r.SetRequestHeader("User-Agent", "DrariRa/" + Application.version + " (Windows; App)");
                    r.SetRequestHeader("X-DrariRa-Device", device);
                    yield return r.SendWebRequest();
                    // Success needs transport success, HTTP 200 and an ack naming this step.
                    ok = r.result == UnityWebRequest.Result.Success && r.responseCode == 200 && ExplicitAck(r.downloadHandler.text, e.s, out suppressed);
                }
                if (e.owner == 0)
                {
                    // The result applies only if the slot still holds this same entry, since it
                    // may have expired meanwhile. A "suppressed" ack on the create step closes the
                    // guest cohort.
                    if (guest.pending[index] == e) { if (ok) { guest.ack |= 1 << index; guest.pending[index] = null; if (index == 0 && suppressed) { guest.suppressed = true; guest.pending[1] = guest.pending[2] = null; } } else e.tries = Mathf.Min(e.tries + 1, 30); dirty = true; }
                }
                else if (Identity == e.owner && account[index] == e)
                {
                    if (ok) { account[index] = null; if (index == 0 && suppressed) { newCharacters.Clear(); account[1] = account[2] = null; } }
                    else e.tries = Mathf.Min(e.tries + 1, 30);
                }
                // After a failure, the delay is 2·2^min(tries−1,5) seconds capped at 60: tries 1→2
                // s, 3→8 s, 6 or more→60 s. Success waits 0.25 s.
                nextSend = Time.unscaledTime + (ok ? .25f : Mathf.Min(60f, 2f * Mathf.Pow(2, Mathf.Min(e.tries - 1, 5))));
            }
            finally { sending = false; }
        }
        /// <summary>
        /// Saves when focus is lost, on pause and on quit.
        /// </summary>
        void OnApplicationFocus(bool focused) { if (!focused) Persist(); }
        void OnApplicationPause(bool paused) { if (paused) Persist(); }
        void OnApplicationQuit() { Persist(); }
    }
}
