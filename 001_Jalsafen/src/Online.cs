using UnityEngine;
using UnityEngine.Networking;
using System.Collections;
using System.Collections.Generic;
using System;

namespace Jalsafen {
// Online: login/signup, cloud save, leaderboards.
public class Online : MonoBehaviour {
    /// <summary>
    /// UI status text written by Boot, Login, Auth and Adopt, for example "Signing in..." followed
    /// by a welcome line or the server's detail message.
    /// </summary>
    public static string Status = "";

    /// <summary>
    /// JsonUtility maps public fields to JSON keys by name, so these DTO field names must match the
    /// server's keys; a key the reply lacks leaves the field at its default.
    /// </summary>
    [Serializable] class Cred { public string username; public string password; }
    [Serializable] public class UserDto { public int id; public string name; public string email; public bool google; public bool password; }
    [Serializable] class AuthResp { public string token; public UserDto user; public string error; public string detail; }
    [Serializable] class MeResp { public UserDto user; }
    /// <summary>
    /// Filled by FetchConfig from /api/auth/config; google gates PrepareGoogleLink and country is
    /// passed to Loc.FromCountry.
    /// </summary>
    [Serializable] public class AuthConfig { public bool google; public bool email; public string country; public LookConfig look; }
    [Serializable] public class LookConfig { public DisplayLook ios; }
    [Serializable] public class DisplayLook { public float pow; public float sat; }
    /// <summary>
    /// Starts as an empty instance so readers such as PrepareGoogleLink see false flags instead of
    /// null before the config request answers.
    /// </summary>
    public static AuthConfig Config = new AuthConfig();
    /// <summary>
    /// Reply of DoLookup for an identifier; the caller receives null instead when the request or
    /// the parse fails.
    /// </summary>
    [Serializable] public class Lookup {
        public string kind; public string name; public bool valid;
        public bool exists; public bool google; public bool password; public bool email;
        public bool blocked;
    }
    /// <summary>
    /// Shared reply shape for Call, also parsed by the save helpers to read ok and error after a
    /// PUT.
    /// </summary>
    [Serializable] public class Resp {
        public string token; public UserDto user; public string error; public string detail;
        public bool ok; public bool verify; public string email; public string url;
    }
    [Serializable] public class Body {
        public string username; public string email; public string password; public string code;
        public string id; public string purpose; public string current;
    }
    [Serializable] class ScoreReq { public string board; public long value; }
    [Serializable] class ScoreResp { public bool ok; public long best; public int rank; public string error; }
    [Serializable] public class Row { public int rank; public int vip; public string name; public long value; }
    [Serializable] public class Board { public string board; public string label; public string period; public Row[] top; public Row me; public string error; }

    /// <summary>
    /// Set once by Boot; static entry points check it and do nothing, or report failure, when it is
    /// still null.
    /// </summary>
    public static Online I;
    /// <summary>
    /// Bearer token; a non-empty value is what SignedIn means, and Save persists it to PlayerPrefs.
    /// </summary>
    public static string Token;
    public static string UserName;
    /// <summary>
    /// Set by PlayAsGuest so Ready is true without a token; sign-in and Logout clear it.
    /// </summary>
    public static bool Guest;
    public static bool Studio;
    /// <summary>
    /// Query flags parsed from localReviewUrl; LocalReviewFlag rebuilds them whenever the page URL
    /// string changes.
    /// </summary>
    static Dictionary<string, bool> localReviewFlags;
    static string localReviewUrl;

    // set by /api/daily ping on boot - drives the "server is waking up" hint on the title
    public static bool ServerUp;

    // the stable production origin
    public const string ProductionUrl = "https://play.example";

    /// <summary>
    /// Profile from /api/me or from an auth reply; Protected reads its email and google fields.
    /// </summary>
    public static UserDto Account;

    public static bool GoogleWaiting;
    public static bool GoogleLinking;
    /// <summary>
    /// googleStarted marks when ArmGoogle opened the browser (for the 600 s timeout), and
    /// googlePoll is the next time PollGoogle may act.
    /// </summary>
    static float googleStarted;
    static float googlePoll;
    static string googleLinkUrl;
    /// <summary>
    /// Starting far in the past makes GoogleLinkReady false and lets the first PrepareGoogleLink
    /// pass its 80 s rate limit.
    /// </summary>
    static float googleLinkAt = -999f;

    /// <summary>
    /// True while DoCall or Auth has a request in flight.
    /// </summary>
    public static bool Busy;
    public static float LastPost;
    /// <summary>
    /// Start time of the latest PUT attempt; -99 lets the first save pass the 2.1–2.6 s spacing
    /// checks at startup.
    /// </summary>
    static float lastSave = -99f;
    /// <summary>
    /// Time of the latest acknowledged save; BindSaveStatus resets it when the hero or account
    /// changes.
    /// </summary>
    public static float LastSaveAt = -99f;

    // ---- characters (cloud heroes) ----
    public static int CharId;          // current hero id (0 = local only)
    public static string CharName;
    /// <summary>
    /// Hero list from ListChars; null until loaded and after Logout, and CreateChar and Del edit it
    /// in place.
    /// </summary>
    public static List<CharRow> Chars;
    public static bool CharsLoading;
    public static string CharsError = "";

    // ---- cloud-save state (UI shows it so the player knows progress is safe;
    //      a HUD line also SPEAKS when a save fails) ----
    static bool savePending;          // change detected, save after the queue settles
    /// <summary>
    /// Serializes Put and PutFinal: each waits for or skips past the other so that only one PUT of
    /// the hero is in flight.
    /// </summary>
    static bool saving;               // a PUT is in flight
    public static bool LastSaveOk;
    /// <summary>
    /// Earliest time a background save may try again after a retryable failure; Update and SaveChar
    /// both respect it.
    /// </summary>
    static float saveRetryAt;
    /// <summary>
    /// Consecutive retryable background failures, capped at 8 by Put; drives SaveRetryDelay and the
    /// HUD log.
    /// </summary>
    static int saveFailures;
    /// <summary>
    /// Marks a failure that retrying the same snapshot cannot fix; SyncState then reports Attention
    /// instead of Reconnecting.
    /// </summary>
    static bool saveNeedsAttention;
    /// <summary>
    /// Token, seat and hero the current save status belongs to; see BindSaveStatus.
    /// </summary>
    static string saveBindingToken;
    static string saveBindingSeat;
    static int saveBindingHero;
    public enum ProgressSyncState { Connected, Syncing, Reconnecting, Attention }
    // True while a save has failed and hasn't been confirmed since - the UI
    // shows a "reconnecting" badge so the player never logs out thinking
    // their progress already made it to the cloud
    public static bool SaveFailed { get; private set; }
    /// <summary>
    /// Counts a queued change, a background PUT in flight and any final save still outstanding.
    /// </summary>
    public static bool SaveInProgress {
        get { return saving || savePending || finalSaves > 0; }
    }
    /// <summary>
    /// Checked in priority order: reward or shared-loot problems give Attention, then reward
    /// syncing gives Syncing, then a failed save gives Attention or Reconnecting. Only after that
    /// does an active hero exit or any save give Syncing; otherwise the state is Connected.
    /// </summary>
    public static ProgressSyncState SyncState {
        get {
            if (Activities.SyncProblem != Activities.RewardSyncProblem.None ||
                CoreSharedLoot.NeedsReentry) return ProgressSyncState.Attention;
            if (Activities.Claiming || Activities.NeedsSync ||
                CoreSharedLoot.BlocksSaves) return ProgressSyncState.Syncing;
            if (SaveFailed)
                return saveNeedsAttention ? ProgressSyncState.Attention
                    : ProgressSyncState.Reconnecting;
            return HeroExitActive || SaveInProgress
                ? ProgressSyncState.Syncing : ProgressSyncState.Connected;
        }
    }
    /// <summary>
    /// Resets only when the token, seat or hero differs from the last binding. Repeated SaveChar
    /// calls for one hero therefore keep their failure count and backoff, while switching hero or
    /// account starts with a clean status instead of an old failure badge.
    /// </summary>
    static void BindSaveStatus(string token, string currentSeat, int hero) {
        if (saveBindingToken == token && saveBindingSeat == currentSeat &&
            saveBindingHero == hero) return;
        saveBindingToken = token;
        saveBindingSeat = currentSeat;
        saveBindingHero = hero;
        saveRetryAt = 0f;
        saveFailures = 0;
        SaveFailed = saveNeedsAttention = false;
        LastSaveOk = false;
        LastSaveAt = -99f;
    }
    // A 2xx with an explicit false body (catalog/integrity rejection) is
    // attempted work, not evidence that an idempotent request should repeat.
    static bool SaveAcknowledged(UnityWebRequest r) {
        // Needs both a transport success and a 2xx code; the body must then parse with ok true, so
        // a reply without an ok key counts as not acknowledged.
        if (r.result != UnityWebRequest.Result.Success || r.responseCode < 200 ||
            r.responseCode >= 300) return false;
        try {
            Resp parsed = JsonUtility.FromJson<Resp>(r.downloadHandler.text);
            return parsed != null && parsed.ok;
        } catch { return false; }
    }
    static string SaveError(UnityWebRequest r) {
        // Returns the server's error code, or an empty string when the body is not JSON; callers
        // compare it with the 409 codes seat_lost and the *_sync_required family.
        try { return JsonUtility.FromJson<Resp>(r.downloadHandler.text)?.error ?? ""; }
        catch { return ""; }
    }
    static bool SaveMayRetry(UnityWebRequest r) {
        // Retryable cases are connection errors, 408, 429, any 5xx, and a transport success whose
        // body SaveAcknowledged rejects; other 4xx results return false.
        return r.result == UnityWebRequest.Result.ConnectionError ||
            r.responseCode == 408 || r.responseCode == 429 ||
            (r.responseCode >= 500 && r.responseCode < 600) ||
            (r.result == UnityWebRequest.Result.Success && !SaveAcknowledged(r));
        // 4xx validation/auth errors are deterministic; repeating the same
        // snapshot cannot succeed. 429 and 5xx are explicitly transient.
    }
    static float SaveRetryDelay(int failure, float jitter) {
        // The base delay doubles per failure and is capped: failure 0 or 1 gives 5 s, 2 gives 10
        // s, 3 gives 20 s, and 4 or more would give 40 s but is capped at 30 s. Up to 1 s of
        // jitter is then added.
        return Mathf.Min(30f, 5f * Mathf.Pow(2f, Mathf.Clamp(failure - 1, 0, 3))) +
            Mathf.Clamp01(jitter);
    }
    static bool CurrentSave(string token, string currentSeat, int hero, Player player) {
        // Checked after every wait in the save paths, so a reply that lands after a sign-out, seat
        // change, hero switch or new Player object changes no status. Trial mode and a lost seat
        // also count as not current.
        return !Game.Trial && SignedIn && Token == token && Seat == currentSeat &&
            CharId == hero && Player.I == player && !SeatLost;
    }
    // Long map completion and the next class choice share one resumable exit.
    // Only matching confirmed finals can enter the class picker.
    public static bool HeroExitActive { get; private set; }
    /// <summary>
    /// True while the exit's PutFinal is in flight; RetryHeroExit and CheckHeroExitContext will not
    /// start another one.
    /// </summary>
    public static bool HeroExitSaving { get; private set; }
    public static string HeroExitStatus { get; private set; } = "";
    internal static int HeroExitGeneration { get { return heroExitGeneration; } }
    /// <summary>
    /// Incremented on begin, success and cancel, so callbacks and coroutines holding an older
    /// generation fail HeroExitContext and leave the current attempt alone.
    /// </summary>
    static int heroExitGeneration;
    static int heroExitId;
    /// <summary>
    /// Failures of the exit save (capped at 8), the time the next attempt is allowed, and whether
    /// retrying is allowed at all after a non-retryable failure.
    /// </summary>
    static int heroExitFailures;
    static float heroExitRetryAt;
    static bool heroExitRetryAllowed;
    static bool heroExitStarted;
    /// <summary>
    /// Identity captured by BeginHeroExit; the exit stays valid only while CurrentSave still
    /// matches it.
    /// </summary>
    static string heroExitToken;
    static string heroExitSeat;
    static Player heroExitPlayer;
    static Action heroExitDone;
    /// <summary>
    /// PutFinal coroutines not yet finished: SaveCharFinal increments it and PutFinal's finally
    /// block decrements it. ListChars, Load, LogoutAfterSaves and the save paths wait for it to
    /// reach zero.
    /// </summary>
    static int finalSaves;
    static bool HeroExitContext(int generation) {
        return HeroExitActive && heroExitGeneration == generation &&
            CurrentSave(heroExitToken, heroExitSeat, heroExitId, heroExitPlayer);
    }
    /// <summary>
    /// Does nothing if an exit is already active. With no instance, no session, no cloud hero, no
    /// player or a lost seat there is nothing to save, so the confirmed action runs at once.
    /// Otherwise the identity is captured, the class picker flag is raised and the first attempt is
    /// deferred by one frame.
    /// </summary>
    public static void BeginHeroExit(Action confirmed) {
        if (HeroExitActive) return;
        if (I == null || !SignedIn || CharId <= 0 || Player.I == null || SeatLost) {
            if (confirmed != null) confirmed();
            return;
        }
        HeroExitActive = true;
        HeroExitSaving = heroExitStarted = false;
        heroExitGeneration++;
        heroExitToken = Token;
        heroExitSeat = Seat;
        heroExitId = CharId;
        heroExitPlayer = Player.I;
        heroExitDone = confirmed;
        HeroExitFailuresReset();
        HeroExitStatus = "Just a moment.";
        Game.ChoosingClass = true;
        Game.Paused = false;
        I.StartCoroutine(I.StartHeroExit(heroExitGeneration));
    }
    // Let reward-history verification observe its current pending state
    // before a stale idle failure permanently disables an exit attempt.
    IEnumerator StartHeroExit(int generation) {
        // Waits one frame before the first attempt.
        yield return null;
        // If the identity still matches, the exit is marked started and tried; if this same
        // generation is active but the identity changed, it is cancelled; a newer generation is
        // left untouched.
        if (HeroExitContext(generation)) {
            heroExitStarted = true;
            RetryHeroExit();
        } else if (HeroExitActive && heroExitGeneration == generation) {
            CancelHeroExit();
        }
    }
    static void HeroExitFailuresReset() {
        heroExitFailures = 0;
        heroExitRetryAt = 0f;
        heroExitRetryAllowed = true;
    }
    public static void RetryHeroExit() {
        int generation = heroExitGeneration;
        // An identity mismatch cancels whatever exit is active, because its captured hero can no
        // longer be confirmed.
        if (!HeroExitContext(generation)) {
            if (HeroExitActive) CancelHeroExit(); return;
        }
        // Waits until the one-frame start has run, no exit save is in flight, retrying is still
        // allowed and the backoff time has passed.
        if (!heroExitStarted || HeroExitSaving || !heroExitRetryAllowed ||
            Time.unscaledTime < heroExitRetryAt) return;
        // A full bag can only be cleared by the player, so the exit waits with a hint and a later
        // tick tries again.
        if (Activities.SyncProblem == Activities.RewardSyncProblem.BagFull) {
            HeroExitStatus = "Make room in your bag to continue."; return;
        }
        // A history gap, an expired reward session or a shared-loot re-entry cannot be resolved by
        // this loop, so the status says so and nothing is sent.
        if (Activities.SyncProblem == Activities.RewardSyncProblem.HistoryGap ||
            Activities.SyncProblem == Activities.RewardSyncProblem.SessionExpired ||
            CoreSharedLoot.NeedsReentry) {
            HeroExitStatus = "Progress synchronization needs support."; return;
        }
        // While rewards are syncing, the save would be refused by SaveCharFinal, so recovery is
        // requested and the next tick retries.
        if (Activities.Claiming || Activities.NeedsSync || CoreSharedLoot.BlocksSaves) {
            HeroExitStatus = "Synchronizing rewards...";
            Activities.RecoverForHeroExit(); return;
        }
        HeroExitSaving = true;
        HeroExitStatus = "Just a moment.";
        // Written by PutFinal's retryable callback, which its finally block runs before done, so
        // the value is current when the lambda below reads it.
        bool mayRetry = false;
        // Only an exact server acknowledgement of the sent immutable snapshot
        // advances; live edits during upload retain their fresh dirty outbox.
        SaveCharFinal((ok, sentBody) => {
            if (!HeroExitContext(generation)) {
                if (HeroExitActive && heroExitGeneration == generation) CancelHeroExit();
                return;
            }
            HeroExitSaving = false;
            if (!ok) {
                // A non-retryable failure stops all further attempts until something resets the
                // failures, for example a new BeginHeroExit.
                heroExitRetryAllowed = mayRetry;
                if (mayRetry) {
                    // Example: the first retryable failure schedules the next attempt 5–6 s later
                    // and the third one 20–21 s later.
                    heroExitFailures = Math.Min(8, heroExitFailures + 1);
                    heroExitRetryAt = Time.unscaledTime + SaveRetryDelay(
                        heroExitFailures, UnityEngine.Random.value);
                    HeroExitStatus = Activities.NeedsSync ||
                        CoreSharedLoot.BlocksSaves ? "Synchronizing rewards..." : "Reconnecting...";
                } else {
                    LastSaveOk = false; SaveFailed = saveNeedsAttention = true;
                    // Keeps the update-required message that PutFinal set on a 426 instead of
                    // overwriting it with the generic one.
                    if (HeroExitStatus != "Update DrariRa to continue.")
                        HeroExitStatus = "Connection needs attention.";
                }
                return;
            }
            // The server confirmed a snapshot, but the live hero has changed since it was taken,
            // so the exit retries after 2.6 s. Only a confirmed snapshot that equals the live
            // state may open the class picker.
            if (sentBody == null || PutBody(heroExitPlayer) != sentBody) {
                HeroExitFailuresReset();
                heroExitRetryAt = Time.unscaledTime + 2.6f;
                HeroExitStatus = "Just a moment.";
                return;
            }
            // The callback is cleared before it runs and the generation is bumped, so a late
            // callback cannot fire it twice; savePending is dropped because the confirmed snapshot
            // already holds the live state.
            var done = heroExitDone; heroExitDone = null; HeroExitActive = false;
            heroExitGeneration++; savePending = false;
            if (done != null) done();
        }, () => HeroExitContext(generation),
           retryable => mayRetry = retryable);
    }
    public static void CancelHeroExit() {
        // The class picker is closed only when the captured identity still matches the live one;
        // otherwise the game flags are left untouched.
        bool returnChoice = Token == heroExitToken && Seat == heroExitSeat &&
            CharId == heroExitId && Player.I == heroExitPlayer;
        heroExitGeneration++;
        heroExitStarted = HeroExitSaving = HeroExitActive = false; heroExitDone = null;
        HeroExitStatus = "";
        if (returnChoice) { Game.ChoosingClass = false; Game.Paused = false; }
    }
    // Recheck on every loop; fresh attempts may still be spaced by heroExitRetryAt.
    static void CheckHeroExitContext() {
        if (!HeroExitActive) return;
        if (!HeroExitContext(heroExitGeneration)) { CancelHeroExit(); return; }
        // The same gates as RetryHeroExit; this is the per-frame driver that fires attempts once
        // the backoff has passed.
        if (heroExitStarted && !HeroExitSaving && heroExitRetryAllowed &&
            Time.unscaledTime >= heroExitRetryAt) RetryHeroExit();
    }

    /// <summary>
    /// Thin request helper for Activities. The body is parsed whatever the HTTP status is, so error
    /// bodies also reach done; done receives null when signed out or when parsing throws.
    /// </summary>
    internal static IEnumerator ActivitiesCall(string method, string path,
        string body, Action<Activities.Response> done) {
        if (I == null || !SignedIn) { done(null); yield break; }
        using (var r = I.Req(method, path, body)) {
            yield return r.SendWebRequest();
            Activities.Response response = null;
            try { response = JsonUtility.FromJson<Activities.Response>(r.downloadHandler.text); }
            catch { }
            done(response);
        }
    }

    struct ActivitySaveBinding {
        public int id;
        public string token;
        public Player player;
        public int generation;
    }
    /// <summary>
    /// Also requires the Activities binding generation captured at the start, so a change of
    /// activity binding ends the wait.
    /// </summary>
    static bool ActivitySaveCurrent(ActivitySaveBinding b) {
        return I != null && SignedIn && !SeatLost && b.id > 0 && b.id == CharId &&
            b.token == Token && b.player != null && b.player == Player.I &&
            b.generation == Activities.BindingGeneration;
    }
    // Saves the open hero before an activity starts; reports whether a save
    // for the same account, hero and activity binding was confirmed.
    internal static IEnumerator SaveBeforeActivity(Action<bool> done) {
        // The identity is captured once; every wait below rechecks it and reports false as soon as
        // it changes.
        var binding = new ActivitySaveBinding {
            token = Token, id = CharId,
            generation = Activities.BindingGeneration, player = Player.I };
        // One 40 s deadline covers both attempts, including waiting for other saves.
        float deadline = Time.unscaledTime + 40f;
        for (int attempt = 0; attempt < 2; attempt++) {
            while (true) {
                if (!ActivitySaveCurrent(binding) || Time.unscaledTime >= deadline) { done(false); yield break; }
                // Waits for any background or final PUT to finish so the attempt below sends the
                // newest state after it.
                while (saving || finalSaves > 0) {
                    if (!ActivitySaveCurrent(binding) || Time.unscaledTime >= deadline) { done(false); yield break; }
                    yield return null;
                }
                if (!ActivitySaveCurrent(binding)) { done(false); yield break; }
                // Keeps PUTs at least 2.15 s apart, for example 1.0 s after the last start it
                // waits another 1.15 s.
                float wait = 2.15f - (Time.unscaledTime - lastSave);
                if (wait <= 0f) break;
                yield return new WaitForSecondsRealtime(wait);
                if (!ActivitySaveCurrent(binding)) { done(false); yield break; }
            }
            if (!ActivitySaveCurrent(binding)) { done(false); yield break; }
            // Calls Put directly, bypassing SaveChar's debounce; Put writes LastSaveOk only while
            // its identity still matches, which the check after it relies on.
            yield return I.Put();
            if (!ActivitySaveCurrent(binding)) { done(false); yield break; }
            if (LastSaveOk) { done(true); yield break; }
        }
        done(false);
    }

    internal static IEnumerator SharedLootCall(string verb, string path, object body,
        SharedLootContext context, Action<int, string> done) {
        // Reports status 0 and null text without sending when the loot context is no longer
        // current.
        if (I == null || !CoreSharedLoot.Current(context)) { done(0, null); yield break; }
        using (var request = I.Req(verb, path, body == null ? null : JsonUtility.ToJson(body))) {
            yield return request.SendWebRequest();
            string text = request.downloadHandler.text;
            // A 409 whose body says seat_lost means another device holds the account, so saving
            // stops here; the raw code and text still go to the caller.
            if (request.responseCode == 409 && CoreSharedLoot.Current(context) &&
                !string.IsNullOrEmpty(text)) {
                SharedLootReply reply = null;
                try { reply = JsonUtility.FromJson<SharedLootReply>(text); } catch { }
                if (reply != null && reply.error == "seat_lost") LoseSeat(null, false);
            }
            done((int)request.responseCode, text);
        }
    }

    public static bool LocalArtReview { get { return false; } }

    /// <summary>
    /// Reads feature flags from the page URL's query string. Only a loopback http or https origin
    /// yields flags, and a flag is true only as key=1: for "?grid=1&amp;fog=0", grid is true and
    /// fog is false. Pairs without a name before the "=" are skipped.
    /// </summary>
    internal static bool LocalReviewFlag(string key) {
        string url = Application.absoluteURL;
        if (string.IsNullOrEmpty(url)) return false;
        bool enabled;
        if (localReviewFlags == null ||
            !string.Equals(localReviewUrl, url, StringComparison.Ordinal)) {
            // An unparsable URL returns false without caching, so a later call parses again.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri)) return false;
            var parsed = new Dictionary<string, bool>();
            // A file: URL can declare localhost, so the scheme is mandatory.
            if (uri.IsLoopback &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)) {
                foreach (string part in uri.Query.TrimStart('?').Split('&')) {
                    int split = part.IndexOf('=');
                    if (split > 0 && part.Substring(split + 1) == "1")
                        parsed[part.Substring(0, split)] = true;
                }
            }
            // The dictionary is cached even when empty, so non-loopback pages skip parsing on
            // later calls.
            localReviewFlags = parsed; localReviewUrl = url;
        }
        return localReviewFlags.TryGetValue(key, out enabled) && enabled;
    }

    public static bool Ready { get { return Guest || !string.IsNullOrEmpty(Token); } }
    public static bool SignedIn { get { return !string.IsNullOrEmpty(Token); } }
    public static bool GoogleSignInSupported { get { return false; } }
    /// <summary>
    /// An account counts as protected once it has an email or a linked Google sign-in.
    /// </summary>
    public static bool Protected { get { return Account != null && (!string.IsNullOrEmpty(Account.email) || Account.google); } }

    // A local development server is selected by the JALSAFEN_SERVER environment variable (its address).
    internal static string EditorForjaUrl() {
        string url = Environment.GetEnvironmentVariable("JALSAFEN_SERVER");
        // The trailing slash is trimmed so that BaseUrl plus "/api/..." does not produce a double
        // slash.
        return string.IsNullOrEmpty(url) ? null : url.TrimEnd('/');
    }

    public static void Boot() {
        if (I) return;
        GameObject g = new GameObject("Online");
        I = g.AddComponent<Online>();
        DontDestroyOnLoad(g);
        AppUpdate.Boot();
        CorePush.Boot();
        if (LocalArtReview) {
            // Local review performs no account, leaderboard, or cloud-save network request.
            Guest = true; Token = null; UserName = null; CharId = 0; CharName = null;
            Studio = false; ServerUp = false; Status = "Local visual review"; return;
        }
        // Validation mode acts as a guest with no credentials and returns before any request
        // starts.
        if (ArtAssets.ValidationMode) {
            // Asset validation never needs remote credentials.
            Guest = true; Token = null; UserName = null; return;
        }
        string devBase = EditorForjaUrl();
        // The suffix stores dev-server credentials under separate PlayerPrefs keys, so a
        // development token never replaces the production one.
        string pfx = devBase == null ? "" : "_forja_local";
        try { Token = PlayerPrefs.GetString("jalsafen_token" + pfx, ""); UserName = PlayerPrefs.GetString("jalsafen_user" + pfx, ""); } catch {}
        // Ping, the auth config and live config start in parallel; Me runs only when a token was
        // stored, to verify it and load the profile.
        I.StartCoroutine(I.Ping());
        I.StartCoroutine(I.FetchConfig());
        LiveConfig.Boot(I);
        if (!string.IsNullOrEmpty(Token)) I.StartCoroutine(I.Me());
    }
    // Retry a few times so a single failed call doesn't hide linking for this session
    IEnumerator FetchConfig() {
        // Up to five attempts, waiting 2, 5, 10 and 20 s between them (37 s at most) and stopping
        // at the first transport success.
        float[] waits = { 2f, 5f, 10f, 20f };
        for (int attempt = 0; attempt <= waits.Length; attempt++) {
            bool got = false;
            using (UnityWebRequest r = Req("GET", "/api/auth/config", null)) {
                yield return r.SendWebRequest();
                if (r.result == UnityWebRequest.Result.Success) {
                    // A null parse result keeps the previous Config, and Loc.FromCountry runs
                    // after every transport success, even when parsing threw.
                    try { Config = JsonUtility.FromJson<AuthConfig>(r.downloadHandler.text) ?? Config; got = true; } catch {}
                    Loc.FromCountry(Config != null ? Config.country : null);
                }
            }
            if (got) break;
            if (attempt < waits.Length) yield return new WaitForSecondsRealtime(waits[attempt]);
        }
    }

    public static string BaseUrl {
        get {
            // When the integrity check fails, requests go to an unresolvable host, so every call
            // fails at the network layer.
            if (!Integrity.Genuine) return "https://offline.invalid";
            string dev = EditorForjaUrl();
            if (dev != null) return dev;
            // Deliberately the stable, pinned production origin.
            if (!string.IsNullOrEmpty(ProductionUrl)) return ProductionUrl.TrimEnd('/');
            // WebGL builds served from the worker itself just use their own origin
            if (Application.platform == RuntimePlatform.WebGLPlayer && !string.IsNullOrEmpty(Application.absoluteURL))
                return new Uri(Application.absoluteURL).GetLeftPart(UriPartial.Authority);
            return "http://127.0.0.1:8787"; // local fallback only
        }
    }

    /// <summary>
    /// Builds a request with a UTF-8 JSON body when one is given, the bearer token and seat headers
    /// when signed in, client and device headers, and an 8 s timeout. The token and seat are read
    /// now, at creation, and callers dispose the request with using.
    /// </summary>
    UnityWebRequest Req(string method, string path, string body = null) {
        var r = new UnityWebRequest(BaseUrl + path, method);
        r.downloadHandler = new DownloadHandlerBuffer();
        if (body != null) {
            r.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(body));
            r.SetRequestHeader("Content-Type", "application/json");
        }
        if (SignedIn) {
            r.SetRequestHeader("Authorization", "Bearer " + Token);
            r.SetRequestHeader("X-Seat", Seat);
        }
        r.SetRequestHeader("User-Agent", "DrariRa/" + Application.version + " (Windows; App)");
        string telemetryDevice = Onboarding.TelemetryDevice;
        if (!string.IsNullOrEmpty(telemetryDevice))
            r.SetRequestHeader("X-DrariRa-Device", telemetryDevice);
        r.timeout = 8;
        return r;
    }

    IEnumerator Ping() {
        using (var r = Req("GET", "/api/daily", null)) {
            yield return r.SendWebRequest();
            // Drives ServerUp, which the title screen reads for its hint that the server is waking
            // up.
            ServerUp = r.result == UnityWebRequest.Result.Success;
        }
    }

    IEnumerator Me() {
        // The token is captured so a reply that lands after a logout or re-login is ignored.
        string requestToken = Token;
        using (var r = Req("GET", "/api/me", null)) {
            yield return r.SendWebRequest();
            if (!SignedIn || Token != requestToken) yield break;
            // A 401 means the stored token is dead: dependent services are told first, then the
            // session is cleared and the empty token persisted so the next boot starts signed out.
            if (r.responseCode == 401) {
                CorePush.BeforeLogout();
                CoreSocial.Reset();
                Token = null; Account = null; Save(); yield break;
            }
            if (r.result == UnityWebRequest.Result.Success) {
                // On a parse failure or a reply without a user, the previous Account is kept.
                try { var m = JsonUtility.FromJson<MeResp>(r.downloadHandler.text); if (m != null && m.user != null) Account = m.user; } catch {}
            }
        }
    }
    // Keep the identity card fresh so the email/username row toggles as soon as
    // the player changes theirs.
    public static void RefreshAccount() {
        if (I != null && SignedIn) I.StartCoroutine(I.Me());
    }

    static void Save() {
        if (LocalArtReview) return;
        try {
            string pfx = EditorForjaUrl() == null ? "" : "_forja_local";
            // Uses the same suffix as Boot; a null token is written as empty, which Boot reads
            // back as signed out.
            PlayerPrefs.SetString("jalsafen_token" + pfx, Token ?? "");
            PlayerPrefs.SetString("jalsafen_user" + pfx, UserName ?? "");
            PlayerPrefs.Save();
        } catch {}
    }

    public static void Login(string user, string pass, bool register) {
        if (LocalArtReview) { Status = "Accounts are unavailable in local visual review."; return; }
        if (I) I.StartCoroutine(I.Auth(user, pass, register));
    }
    public static void PlayAsGuest() { Guest = true; Status = ""; }

    /// <summary>
    /// Order matters: push and social are told while the session is still set, and LogoutAfterSaves
    /// gets copies of the token and seat because both are cleared just below.
    /// </summary>
    public static void Logout() {
        if (LocalArtReview) { Guest = true; return; }
        CorePush.BeforeLogout();
        CoreSocial.Reset();
        // Tell the server this seat is gone once any final save has landed; the
        // token and seat are captured here because they are cleared below.
        if (I != null && SignedIn)
            I.StartCoroutine(I.LogoutAfterSaves(Token, Seat));
        Token = null; UserName = null; Guest = false;
        CharId = 0; CharName = null; Chars = null; Account = null;
        Save();
        SeatReset();
        // Entitlement-derived speed is scoped to the authenticated account and
        // must not leak across Logout/Login.
        Entitlements.Set(null, 0);
        Game.ForgetAccountHero();
    }

    public static void LookupId(string id, Action<Lookup> done) { if (I) I.StartCoroutine(I.DoLookup(id, done)); }

    /// <summary>
    /// ServerUp becomes true on success and false only on a connection error; a protocol error
    /// leaves it unchanged. done always runs, with null on failure.
    /// </summary>
    IEnumerator DoLookup(string id, Action<Lookup> done) {
        using (var r = Req("GET", "/api/auth/lookup?id=" + UnityWebRequest.EscapeURL(id), null)) {
            yield return r.SendWebRequest();
            Lookup l = null;
            if (r.result == UnityWebRequest.Result.Success) {
                try { l = JsonUtility.FromJson<Lookup>(r.downloadHandler.text); } catch {}
                ServerUp = true;
            } else if (r.result == UnityWebRequest.Result.ConnectionError) ServerUp = false;
            done(l);
        }
    }

    public static void Call(string path, Body b, Action<Resp> done) { if (I) I.StartCoroutine(I.DoCall(path, b, done)); }

    /// <summary>
    /// Always hands done a non-null Resp: a connection error becomes "offline" and an unparsable
    /// body becomes "server", so callers can read error and detail without null checks.
    /// </summary>
    IEnumerator DoCall(string path, Body b, Action<Resp> done) {
        Busy = true;
        using (var r = Req("POST", path, JsonUtility.ToJson(b ?? new Body()))) {
            yield return r.SendWebRequest();
            Busy = false;
            Resp resp = null;
            if (r.result == UnityWebRequest.Result.ConnectionError) {
                ServerUp = false;
                resp = new Resp() { error = "offline", detail = "Can't reach the rift - check your connection." };
            } else {
                ServerUp = true;
                try { resp = JsonUtility.FromJson<Resp>(r.downloadHandler.text); } catch {}
                if (resp == null) resp = new Resp() { error = "server", detail = "The rift answered strangely - try again." };
            }
            // a normal sign-in carries a token; likewise for the verification
            // flow (signup pending / verify success).
            if (!string.IsNullOrEmpty(resp.token)) {
                Adopt(resp.token, resp.user);
                if (path == "/api/auth/verify" && r.result == UnityWebRequest.Result.Success && resp.user != null)
                    CoreAppsFlyer.EmailRegistrationConfirmed(resp.user.id);
            } else if (resp.user != null && resp.ok) {
                // successful no-session response: email change, password
                // reset, or password establish/change.
                Account = resp.user;
            }
            if (done != null) done(resp);
        }
    }

    /// <summary>
    /// Keeps the previous UserName when the reply has no user; Status, ServerUp and the saved
    /// PlayerPrefs are updated in one step.
    /// </summary>
    static void Adopt(string token, UserDto user) {
        Token = token; UserName = user != null ? user.name : UserName; Account = user;
        Guest = false; ServerUp = true;
        Status = "Welcome, " + UserName + "!"; Save();
        // post the current hero level to the Hero Level board right away
        if (Player.I != null) Submit("level", Player.I.level);
    }

    // Opens the Google sign-in or link page in the system browser.
    public static void ArmGoogle(bool link) {
        // Sign-in mode requires GoogleSignInSupported; link mode needs the URL prepared by
        // PrepareGoogleLink and opens nothing without it.
        if (!link && !GoogleSignInSupported) return;
        string path = link ? (string.IsNullOrEmpty(googleLinkUrl) ? null : googleLinkUrl + "&next=popup") : "/api/auth/google?next=popup";
        if (string.IsNullOrEmpty(path)) return;
        Application.OpenURL(BaseUrl + path);
        GoogleWaiting = !link;
        GoogleLinking = link;
        googleStarted = Time.unscaledTime;
        // A prepared authorization request is deliberately single-use.
        if (link) googleLinkAt = -999f;
    }
    public static void CancelGoogle() { GoogleWaiting = GoogleLinking = false; }

    public static void OpenLink(string url) { Application.OpenURL(url); }
    // Opening a link can't be blocked on this platform.
    public static bool PopupBlocked() { return false; }
    public static bool GoogleLinkReady {
        // A prepared link counts as usable for 90 s after it was requested.
        get { return !string.IsNullOrEmpty(googleLinkUrl) && Time.unscaledTime - googleLinkAt < 90f; }
    }
    // Keep an authorization request prepared so the link button opens at once.
    public static void PrepareGoogleLink() {
        // Rate-limited to one request per 80 s, which refreshes the URL before its 90 s readiness
        // window runs out.
        if (I == null || !SignedIn || !Config.google ||
            Time.unscaledTime - googleLinkAt < 80f) return;
        googleLinkAt = Time.unscaledTime;
        Call("/api/auth/google/link", new Body(), r => {
            googleLinkUrl = r != null ? r.url : null;
            // On failure the timestamp is moved back 60 s, so the next attempt is allowed 20 s
            // later instead of 80 s.
            if (string.IsNullOrEmpty(googleLinkUrl)) googleLinkAt = Time.unscaledTime - 60f;
        });
    }
    void PollGoogle() {
        if (!GoogleWaiting && !GoogleLinking) return;
        // Gives up after 600 s of waiting on the browser.
        if (Time.unscaledTime - googleStarted > 600f) { CancelGoogle(); return; }
        if (Time.unscaledTime < googlePoll) return;
        if (GoogleLinking) {
            // Connecting needs no session adoption; /api/me refreshes the profile.
            googlePoll = Time.unscaledTime + 2.5f;
            // Account is checked before this Me reply arrives, so a completed link is noticed on a
            // later poll, about 2.5 s behind.
            StartCoroutine(Me());
            if (Account != null && Account.google) GoogleLinking = false;
            return;
        }
        googlePoll = Time.unscaledTime + 0.7f;
    }

    /// <summary>
    /// Posts the credentials to login or register. A connection error suggests guest play; a reply
    /// without a token shows the server's detail or a generic failure; success sets the session the
    /// way Adopt does.
    /// </summary>
    IEnumerator Auth(string user, string pass, bool register) {
        Busy = true; Status = register ? "Creating account..." : "Signing in...";
        string body = JsonUtility.ToJson(new Cred { username = user, password = pass });
        using (var r = Req("POST", register ? "/api/register" : "/api/login", body)) {
            yield return r.SendWebRequest();
            Busy = false;
            if (r.result == UnityWebRequest.Result.ConnectionError) {
                Status = "Server unreachable - you can still play as a guest."; ServerUp = false; yield break;
            }
            AuthResp resp = null;
            try { resp = JsonUtility.FromJson<AuthResp>(r.downloadHandler.text); } catch {}
            if (resp == null || string.IsNullOrEmpty(resp.token)) {
                Status = resp != null && !string.IsNullOrEmpty(resp.detail) ? resp.detail : "Login failed."; yield break;
            }
            Token = resp.token; UserName = resp.user != null ? resp.user.name : user; Account = resp.user;
            Guest = false; ServerUp = true; Status = "Welcome, " + UserName + "!";
            Save();
            if (Player.I != null) Submit("level", Player.I.level);
        }
    }

    public static void CheckName(string name, Action<NameCheck> done) {
        if (LocalArtReview) { if (done != null) done(null); return; }
        if (I) I.StartCoroutine(I.Check(name, done)); }
    IEnumerator Check(string name, Action<NameCheck> done) {
        using (var r = Req("GET", "/api/check?name=" + UnityWebRequest.EscapeURL(name), null)) {
            yield return r.SendWebRequest();
            NameCheck nc = null;
            // Unlike DoLookup, any non-success result here, including a 4xx, sets ServerUp to
            // false.
            if (r.result == UnityWebRequest.Result.Success) {
                try { nc = JsonUtility.FromJson<NameCheck>(r.downloadHandler.text); } catch {}
                ServerUp = true;
            } else ServerUp = false;
            done(nc);
        }
    }
    [Serializable] public class NameCheck { public bool valid; public bool exists; public string name; }

    IEnumerator Post(string path, string body) {
        using (var r = Req("POST", path, body)) yield return r.SendWebRequest();
    }

    // Waits for any final save to finish, then releases the seat with the
    // token and seat the logout captured.
    IEnumerator LogoutAfterSaves(string token, string seat) {
        while (finalSaves > 0) yield return null;
        using (var r = new UnityWebRequest(BaseUrl + "/api/logout", "POST")) {
            r.downloadHandler = new DownloadHandlerBuffer();
            r.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes("{}"));
            r.SetRequestHeader("Content-Type", "application/json");
            r.SetRequestHeader("Authorization", "Bearer " + token);
            r.SetRequestHeader("X-Seat", seat);
            r.timeout = 8;
            yield return r.SendWebRequest();
        }
    }

    // fire-and-forget score submit - only improvements count (server keeps the best)
    public static void Submit(string board, long value, bool lowerIsBetter = false) {
        if (LocalArtReview || Game.Trial) return;
        if (!I || !SignedIn) return;
        // suppress re-sending an equal/worse value within a session
        long prev;
        // Example: after 12 was sent to "level", a later 12 or 11 is skipped and 13 is sent;
        // lowerIsBetter reverses the comparison.
        if (submitted.TryGetValue(board, out prev)) {
            if (lowerIsBetter ? value >= prev : value <= prev) return;
        }
        float lastAt;
        // Each board except "daily" is throttled to one send per 6 s. The value is recorded before
        // the request, so a send that fails still suppresses equal or worse values later in the
        // process.
        if (lastSubmit.TryGetValue(board, out lastAt) && Time.unscaledTime - lastAt < 6f && board != "daily") return;
        submitted[board] = value; lastSubmit[board] = Time.unscaledTime;
        I.StartCoroutine(I.SendScore(board, value));
    }
    static Dictionary<string, long> submitted = new Dictionary<string, long>();
    static Dictionary<string, float> lastSubmit = new Dictionary<string, float>();

    IEnumerator SendScore(string board, long value) {
        using (var r = Req("POST", "/api/score", JsonUtility.ToJson(new ScoreReq() { board = board, value = value }))) {
            yield return r.SendWebRequest();
            if (r.result != UnityWebRequest.Result.Success) yield break;
            ScoreResp sr = null;
            try { sr = JsonUtility.FromJson<ScoreResp>(r.downloadHandler.text); } catch {}
            // LastPost records the latest acknowledged score; ranks 1 to 10 also show a callout
            // above the player.
            if (sr != null && sr.ok) LastPost = Time.unscaledTime;
            if (sr != null && sr.ok && sr.rank > 0 && sr.rank <= 10 && Player.I) {
                Hud.Callout(Player.I.Pos + Vector3.up * 3.2f, "TOP " + sr.rank + " - " + BoardTitle(board),
                    Art.Hex("ffd34a"), 1.3f);
            }
        }
    }

    /// <summary>
    /// Unknown board ids are returned unchanged as their own title.
    /// </summary>
    public static string BoardTitle(string b) {
        switch (b) { case "level": return "Hero Level"; case "rares": return "Rare Hunter"; case "style": return "Style Master";
            case "daily": return "Daily Gauntlet"; case "bosses": return "Colossus Slayer"; case "feats": return "Feat Hunter"; default: return b; }
    }

    public static void FetchBoard(string board, bool daily, Action<Board> done) {
        if (LocalArtReview) { if (done != null) done(new Board() { error = "Leaderboards are unavailable in local visual review." }); return; }
        if (I) I.StartCoroutine(I.Fetch(board, daily, done)); }
    IEnumerator Fetch(string board, bool daily, Action<Board> done) {
        // The period is "daily" or "all"; the parsed board, or null on any failure, goes to done.
        using (var r = Req("GET", "/api/leaderboard?board=" + board + "&period=" + (daily ? "daily" : "all"), null)) {
            yield return r.SendWebRequest();
            Board b = null;
            if (r.result == UnityWebRequest.Result.Success) {
                try { b = JsonUtility.FromJson<Board>(r.downloadHandler.text); } catch {}
                ServerUp = true;
            } else ServerUp = false;
            done(b);
        }
    }

    // ---- cloud save (per-character) ----
    // Characters: list row (metadata + the full `data` blob)
    [Serializable] public class CharRow { public int id; public int slot; public int level; public string name; public string cls; public string map; public int locked; public string data; public long updated; }
    /// <summary>
    /// owned and vip_until minus now feed Entitlements; for example vip_until 5000 and now 3000
    /// pass 2000, in whatever unit the server uses.
    /// </summary>
    [Serializable] class CharList { public CharRow[] chars; public int max; public string[] owned; public long vip_until; public long now; }
    [Serializable] class CharOne { public CharRow @char; public bool ok; public string error; public string detail; }
    [Serializable] class CharCreate { public string name; public string cls; public string data; public string map; public int level; }
    [Serializable] class CharPut { public string data; public string map; public string cls; public int level; }

    /// <summary>
    /// CharsLoading stops a second list request from starting while one is pending.
    /// </summary>
    public static void RefreshChars() { if (!LocalArtReview && I && SignedIn && !CharsLoading) I.StartCoroutine(I.ListChars()); }
    IEnumerator ListChars() {
        string requestToken = Token;
        CharsLoading = true; CharsError = "";
        // Hold the account request until any final save of this session has
        // answered, so the list reflects it.
        while (finalSaves > 0) yield return null;
        using (var r = Req("GET", "/api/chars", null)) {
            yield return r.SendWebRequest();
            // Cleared before the token check so that a reply to a stale session still unblocks
            // RefreshChars.
            CharsLoading = false;
            if (!SignedIn || Token != requestToken) yield break;
            // A 401 here runs the full Logout, including the seat release and entitlement reset.
            if (r.responseCode == 401) { Logout(); yield break; }
            if (r.result != UnityWebRequest.Result.Success) { CharsError = "Can't reach the rift - retrying..."; ServerUp = false; yield break; }
            ServerUp = true;
            CharList parsed = null;
            try { parsed = JsonUtility.FromJson<CharList>(r.downloadHandler.text); } catch {}
            // A parse failure yields an empty list rather than null, so the picker shows no heroes
            // instead of staying in a loading state.
            Chars = new List<CharRow>((parsed != null && parsed.chars != null) ? parsed.chars : new CharRow[0]);
            Entitlements.Set(parsed != null ? parsed.owned : null,
                parsed != null && parsed.vip_until > 0 && parsed.now > 0
                    ? parsed.vip_until - parsed.now : 0);
        }
    }

    public static void CreateChar(string name, PlayerClass cls, string data, int level, string map, Action<CharRow, string> done) {
        if (Game.Trial) { if (done != null) done(null, "Trial heroes are not saved."); return; }
        if (LocalArtReview) { if (done != null) done(null, "Characters are not saved in local visual review."); return; }
        if (I) I.StartCoroutine(I.Create(name, cls, data, level, map, done));
    }
    IEnumerator Create(string name, PlayerClass cls, string data, int level, string map, Action<CharRow, string> done) {
        string requestToken = Token;
        // A missing save blob becomes an empty JSON object and a missing map becomes LumenVale.
        string body = JsonUtility.ToJson(new CharCreate { name = name, cls = cls.ToString(), data = data ?? "{}", level = level, map = map ?? "LumenVale" });
        using (var r = Req("POST", "/api/chars", body)) {
            yield return r.SendWebRequest();
            // A reply that arrives after the session changed belongs to another account, so it is
            // reported as a session change and not added to Chars.
            if (!SignedIn || Token != requestToken) {
                if (done != null) done(null, "Your session changed. Please sign in again.");
                yield break;
            }
            CharOne o = null;
            try { o = JsonUtility.FromJson<CharOne>(r.downloadHandler.text); } catch {}
            if (o != null && o.ok && o.@char != null) {
                if (Chars == null) Chars = new List<CharRow>();
                Chars.Add(o.@char);
                MetaTrialTelemetry.AccountCreated(o.@char.id, cls, data);
                done(o.@char, null);
            }
            else done(null, o != null && !string.IsNullOrEmpty(o.detail) ? o.detail : (r.result == UnityWebRequest.Result.Success ? "Could not create" : "Can't reach the rift"));
        }
    }

    public static void LoadChar(int id, Action<CharRow> done) { if (LocalArtReview) { if (done != null) done(null); return; } if (I) I.StartCoroutine(I.Load(id, done)); }
    IEnumerator Load(int id, Action<CharRow> done) {
        // Refused while a hero exit is active, because loading would change the hero the exit is
        // confirming.
        if (HeroExitActive) { if (done != null) done(null); yield break; }
        string loadToken = Token, loadSeat = Seat;
        // Wait for any final save so the loaded hero reflects it.
        while (finalSaves > 0) yield return null;
        // Checked again after waiting for final saves and again after the request, since either
        // wait can span a logout, seat change or exit.
        if (HeroExitActive || !SignedIn || Token != loadToken || Seat != loadSeat) {
            if (done != null) done(null);
            yield break;
        }
        using (var r = Req("GET", "/api/chars/" + id, null)) {
            yield return r.SendWebRequest();
            if (HeroExitActive || !SignedIn || Token != loadToken || Seat != loadSeat) {
                if (done != null) done(null);
                yield break;
            }
            CharOne o = null;
            try { o = JsonUtility.FromJson<CharOne>(r.downloadHandler.text); } catch {}
            // The reply must name the same id that was asked for; on success the save status is
            // rebound to this hero and the shared session is told it was restored.
            if (r.result == UnityWebRequest.Result.Success && o != null && o.@char != null && o.@char.id == id) {
                BindSaveStatus(loadToken, loadSeat, id);
                Net.SharedSessionRestored(loadToken, id, loadSeat);
                if (done != null) done(o.@char);
            }
            else if (done != null) done(null);
        }
    }
    public static void DeleteChar(int id, Action<bool> done) { if (LocalArtReview) { if (done != null) done(false); return; } if (I) I.StartCoroutine(I.Del(id, done)); }
    IEnumerator Del(int id, Action<bool> done) {
        using (var r = Req("DELETE", "/api/chars/" + id, null)) {
            yield return r.SendWebRequest();
            bool ok = r.result == UnityWebRequest.Result.Success;
            // On success the cached row is removed so the picker updates without another list
            // request.
            if (ok && Chars != null) Chars.RemoveAll(c => c.id == id);
            done(ok);
        }
    }
    // Final save of the open hero (logout, quit, hero exit); reports whether
    // the server acknowledged it and which snapshot was sent.
    public static void SaveCharFinal(Action<bool, string> done = null,
                                     Func<bool> allowed = null,
                                     Action<bool> retryable = null) {
        // An armed hero exit owns its own in-flight PUT; a plain final save
        // must not launch a second one.
        if (HeroExitActive && done == null) return;
        // When nothing can be sent, the failure is reported with a null snapshot; the hero exit
        // treats that as failed, with the retry decision left as last set.
        if (LocalArtReview || Game.Trial || Activities.Claiming || Activities.NeedsSync ||
            CoreSharedLoot.BlocksSaves || I == null || !SignedIn || CharId <= 0 ||
            Player.I == null || SeatLost || (allowed != null && !allowed())) {
            if (done != null) done(false, null);
            return;
        }
        // The snapshot is taken now, so retries resend the same bytes and the hero exit can
        // compare them with the live hero.
        string body = PutBody(Player.I);
        if (body == null) { if (done != null) done(false, null); return; }
        // The captured pity state is acknowledged only if this PUT is confirmed.
        var pitySave = SharedLootPity.Capture();
        savePending = false;
        // Incremented before the coroutine starts, so waiters such as Load see the outstanding
        // save at once.
        finalSaves++;
        I.StartCoroutine(I.PutFinal(body, CharId, Token, Seat, pitySave, Player.I,
                                    done, allowed, retryable));
    }
    // Retries transient failures with backoff, resending the same snapshot,
    // and stops early if the account, seat or hero changed under the request.
    IEnumerator PutFinal(string body, int id, string token, string seat,
                         SharedLootPitySave pitySave, Player player,
                         Action<bool, string> done = null,
                         Func<bool> allowed = null, Action<bool> retryable = null) {
        // started records that this coroutine set saving, so the finally block clears only a flag
        // it owns.
        bool sent = false, started = false, mayRetry = true;
        try {
            // Waits for a background Put; if the identity changes meanwhile, it ends early and the
            // finally block still reports failure and decrements finalSaves.
            while (saving) {
                if (!CurrentSave(token, seat, id, player) || (allowed != null && !allowed()))
                    yield break;
                yield return null;
            }
            saving = started = true;
            // Three attempts for a plain final save; a single attempt when allowed is given,
            // because the caller (the hero exit) runs its own backoff.
            for (int attempt = 0; attempt < (allowed == null ? 3 : 1); attempt++) {
                // Keeps at least 2.1 s between PUT starts, counting background saves.
                float wait = 2.1f - (Time.unscaledTime - lastSave);
                if (wait > 0f) yield return new WaitForSecondsRealtime(wait);
                // Extra backoff before retries: attempt 1 waits 5–6 s and attempt 2 waits 10–11 s.
                if (attempt > 0)
                    yield return new WaitForSecondsRealtime(SaveRetryDelay(attempt, UnityEngine.Random.value));
                if (!CurrentSave(token, seat, id, player) || (allowed != null && !allowed()))
                    yield break;
                lastSave = Time.unscaledTime;
                // Builds its own request rather than using Req so the headers carry the captured
                // token and seat even if the live ones have changed.
                using (var r = new UnityWebRequest(BaseUrl + "/api/chars/" + id, "PUT")) {
                r.downloadHandler = new DownloadHandlerBuffer();
                r.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(body));
                r.SetRequestHeader("Content-Type", "application/json");
                r.SetRequestHeader("Authorization", "Bearer " + token);
                r.SetRequestHeader("X-Seat", seat);
                r.SetRequestHeader("User-Agent", "DrariRa/" + Application.version + " (Windows; App)");
                string telemetryDevice = Onboarding.TelemetryDevice;
                if (!string.IsNullOrEmpty(telemetryDevice))
                    r.SetRequestHeader("X-DrariRa-Device", telemetryDevice);
                r.timeout = 8;
                yield return r.SendWebRequest();
                sent = SaveAcknowledged(r);
                mayRetry = SaveMayRetry(r);
                string error = SaveError(r);
                // These 409 codes mean the server wants loot, pity or reward state synced first;
                // the save can succeed after that sync.
                bool rewardConflict = r.responseCode == 409 &&
                    (error == "loot_sync_required" || error == "pity_sync_required" ||
                     error == "reward_sync_required");
                // Status fields are written only while the identity still matches, so a late reply
                // for an old hero leaves the new hero's badge alone.
                if (CurrentSave(token, seat, id, player)) {
                    LastSaveOk = sent; SaveFailed = !sent;
                    saveNeedsAttention = !sent && !mayRetry && !rewardConflict;
                    // The matching sync flow is started and mayRetry is forced true, so the hero
                    // exit keeps retrying instead of stopping for good.
                    if (rewardConflict) {
                        if (error == "reward_sync_required") Activities.SaveConflict();
                        else CoreSharedLoot.SaveConflict();
                        mayRetry = true;
                    }
                    if (r.responseCode == 426 && HeroExitActive)
                        HeroExitStatus = "Update DrariRa to continue.";
                    if (sent) { LastSaveAt = Time.unscaledTime; saveFailures = 0; saveRetryAt = 0f;
                        SharedLootPity.AcknowledgeSave(pitySave);
                        // A plain final save that went through but no longer matches the live hero
                        // queues a background save for the changes made during the upload.
                        if (allowed == null && PutBody(player) != body) savePending = true; }
                    if (r.responseCode == 409 && error == "seat_lost")
                        LoseSeat(null, false);
                }
                if (r.responseCode == 426 && Token == token)
                    Hud.Log("Update DrariRa to continue.", Art.Hex("ffd34a"));
                // Re-reads the response rather than mayRetry, so a reward conflict ends this loop
                // while the caller is still told it may retry later.
                if (sent || !SaveMayRetry(r)) break;
                }
            }
        } finally {
            // Only plain final saves log here; the hero exit reports its own status text.
            if (!sent && CurrentSave(token, seat, id, player) && allowed == null)
                Hud.Log(mayRetry ? "Reconnecting..." : "Connection needs attention.", Art.Hex("ff9a5a"));
            if (started) saving = false;
            finalSaves--;
            // retryable runs before done, which RetryHeroExit depends on to read mayRetry inside
            // its done callback.
            if (retryable != null) retryable(mayRetry);
            if (done != null) done(sent, body);
        }
    }
    // Debounced background save of the open hero.
    public static void SaveChar() {
        if (LocalArtReview || Game.Trial) return;
        // During a hero exit, only the exit's PUT may run; the change is queued for afterwards.
        if (HeroExitActive) { savePending = true; return; }
        // While rewards are being synchronized, queue the change and retry later.
        if (Activities.Claiming || Activities.NeedsSync || CoreSharedLoot.BlocksSaves) {
            savePending = true; return;
        }
        // With no instance, no session, no cloud hero, no player or a lost seat, the change is
        // dropped and nothing is queued.
        if (!I || !SignedIn || CharId <= 0 || Player.I == null || SeatLost) return;
        BindSaveStatus(Token, Seat, CharId);
        // Preserve the first local mutation through the explicit retry delay.
        if (saving || finalSaves > 0 || Time.unscaledTime - lastSave < 2.5f ||
            Time.unscaledTime < saveRetryAt) { savePending = true; return; }
        I.StartCoroutine(I.Put());
    }
    // Serializes the live hero for a PUT; null when it can't be saved.
    static string PutBody(Player p) {
        if (Game.Trial) return null;
        try {
            // Two PutBody results are compared as strings elsewhere to detect edits made during an
            // upload, so both sides must come from this function.
            return JsonUtility.ToJson(new CharPut {
                data = CharSave.ToJson(p), level = p.level,
                map = World.Map.ToString(), cls = p.cls.ToString() });
        } catch (Exception e) { Debug.LogException(e); return null; }
    }
    IEnumerator Put() {
        // saving and lastSave are set before the first wait, so SaveChar and PutFinal see the PUT
        // as in flight at once, and clearing savePending lets edits made during the upload queue
        // again.
        saving = true; savePending = false; lastSave = Time.unscaledTime;
        string saveToken = Token, saveSeat = Seat;
        int saveHero = CharId;
        Player savePlayer = Player.I;
        try {
        string body = PutBody(savePlayer);
        var pitySave = SharedLootPity.Capture();
        // A snapshot that cannot be serialized cannot be sent at all, so the status goes straight
        // to Attention without a request.
        if (body == null) { LastSaveOk = false; SaveFailed = saveNeedsAttention = true; yield break; }
        using (var r = Req("PUT", "/api/chars/" + saveHero, body)) {
            yield return r.SendWebRequest();
            // A stale reply changes nothing; the finally block still clears saving.
            if (!CurrentSave(saveToken, saveSeat, saveHero, savePlayer)) yield break;
            bool sent = SaveAcknowledged(r);
            string error = SaveError(r);
            LastSaveOk = sent;
            SaveFailed = !sent;
            saveNeedsAttention = !sent && !SaveMayRetry(r);
            if (sent) {
                LastSaveAt = Time.unscaledTime; saveFailures = 0; saveRetryAt = 0f;
                SharedLootPity.AcknowledgeSave(pitySave);
                Net.SharedSessionRestored(saveToken, saveHero, saveSeat);
            } else {
                // Example: the second retryable failure in a row sets saveRetryAt 10–11 s ahead
                // and queues the change again for Update.
                if (SaveMayRetry(r)) {
                    saveFailures = Math.Min(8, saveFailures + 1);
                    saveRetryAt = Time.unscaledTime + SaveRetryDelay(
                        saveFailures, UnityEngine.Random.value);
                    savePending = true;
                }
                // Speak only on transitions so a flaky link doesn't spam chat
                if (saveFailures <= 1) Hud.Log(saveNeedsAttention ? "Connection needs attention." : "Reconnecting...", Art.Hex("ff9a5a"));
                // the server fences a PUT whose seat isn't the live one - this
                // device just lost the account, so say so
                if (r.responseCode == 409 && error == "seat_lost")
                    LoseSeat(null, false);
                // Sync conflicts hand off to their own recovery flows and clear the attention
                // flag, so the badge shows Reconnecting meanwhile.
                if (r.responseCode == 409 && (error == "loot_sync_required" ||
                        error == "pity_sync_required")) {
                    CoreSharedLoot.SaveConflict();
                    saveNeedsAttention = false;
                }
                if (r.responseCode == 409 && error == "reward_sync_required") {
                    Activities.SaveConflict();
                    saveNeedsAttention = false;
                }
                if (r.responseCode == 426)
                    Hud.Log("Update DrariRa to continue.", Art.Hex("ffd34a"));
            }
        }
        } finally {
            // Cleared in finally so that an early return or an exception cannot leave later saves
            // blocked.
            saving = false;
        }
    }

    void Update() {
        // The hero exit is checked first so that a cancelled exit stops blocking saves in the same
        // frame.
        CheckHeroExitContext();
        CoreSharedLoot.Tick();
        // The 2.6 s gap is just over SaveChar's 2.5 s spacing, so the call is not bounced straight
        // back into the queue.
        if (savePending && !saving && Time.unscaledTime - lastSave > 2.6f &&
            Time.unscaledTime >= saveRetryAt) SaveChar();
        PollGoogle();
        SeatTick();
    }

    // ---- local per-account stats ----
    static string Key(string stat) {
        // Local stats are keyed per account name, with "guest" used when no name is set.
        return "jalsafen_stat_" + (UserName ?? "guest") + "_" + stat;
    }
    /// <summary>
    /// Returns the new total; Trial mode returns the amount without storing it, and a parse or
    /// storage failure returns 0.
    /// </summary>
    public static long AddStat(string stat, long amount) {
        if (LocalArtReview || Game.Trial) return amount;
        long total = 0;
        try {
            total = long.Parse(PlayerPrefs.GetString(Key(stat), "0")) + amount;
            PlayerPrefs.SetString(Key(stat), total.ToString());
        } catch {}
        return total;
    }
    // Same seed for everyone on the same UTC day (FNV-1a of the date).
    public static int DailySeed(out string date) {
        // The UTC date formatted as yyyy-MM-dd is the hashed input, so every client gets the same
        // seed on the same UTC day.
        date = DateTime.UtcNow.ToString("yyyy-MM-dd");
        uint hash = 2166136261u;
        foreach (char c in date) {
            hash ^= c;
            hash *= 16777619u;
        }
        // Masking off the sign bit keeps the seed non-negative.
        return (int)hash & int.MaxValue;
    }

    // ---- seat: the server tracks which device currently plays the account.
    // Claimed before play; asking for a live account opens a question instead
    // of a silent grab.
    static string seat;
    /// <summary>
    /// Set by LoseSeat to stop every save path and cleared by a successful Claim.
    /// </summary>
    public static bool SeatLost;
    public static string SeatLostDevice;
    public static bool SeatSameBrowser;
    /// <summary>
    /// SeatAsking shows the "playing elsewhere" question, with the other device's label and how
    /// long ago it was active.
    /// </summary>
    public static bool SeatAsking;
    public static string SeatAskDevice;
    public static int SeatAskAgo;
    /// <summary>
    /// True while a seat claim is in flight; SeatPlayHere ignores presses until it ends.
    /// </summary>
    public static bool SeatBusy;
    /// <summary>
    /// Pending actions for the seat question; a Claim that goes through runs seatGo, and
    /// SeatCancelAsk runs seatCancel.
    /// </summary>
    static Action seatGo;
    static Action seatCancel;
    /// <summary>
    /// A 32-character hex GUID created on first read and reused for the life of the process; Req
    /// sends it with each signed-in request.
    /// </summary>
    public static string Seat {
        get {
            if (!string.IsNullOrEmpty(seat)) return seat;
            // A normal per-process seat; reconnect recovery is unaffected.
            if (string.IsNullOrEmpty(seat) || seat.Length != 32)
                seat = Guid.NewGuid().ToString("N");
            return seat;
        }
    }
    // Labels telemetry payloads with the platform family.
    public static string Platform { get { return "windows"; } }
    /// <summary>
    /// Turns "id|description" into "id · description"; any other shape is returned unchanged, and
    /// an empty input gives null.
    /// </summary>
    public static string SeatDeviceLabel(string device) {
        if (string.IsNullOrEmpty(device)) return null;
        string[] kp = device.Split('|');        // "deviceId|Chrome · Windows"
        return kp.Length == 2 ? kp[0] + " · " + kp[1] : device;
    }
    /// <summary>
    /// Uses a 15 s timeout instead of Req's 8 s, and parses the body only on a transport success.
    /// </summary>
    internal static System.Collections.IEnumerator VipAuraCall05(string method,
        string route, string body, Action<VipAuraAccount05.Response> done) {
        if (I == null || !SignedIn) { done(null); yield break; }
        using (var request = I.Req(method, route, body)) {
            request.timeout = 15;
            yield return request.SendWebRequest();
            VipAuraAccount05.Response response = null;
            if (request.result == UnityWebRequest.Result.Success) {
                try { response = JsonUtility.FromJson<VipAuraAccount05.Response>(request.downloadHandler.text); }
                catch { }
            }
            done(response);
        }
    }
    /// <summary>
    /// Parses the body whatever the HTTP status is, so error replies reach done as parsed objects.
    /// </summary>
    internal static System.Collections.IEnumerator BattlePassCall(string method, string path,
        string body, Action<BattlePassClient.Response> done) {
        if (I == null || !SignedIn) { done(null); yield break; }
        using (var request = I.Req(method, path, body)) {
            yield return request.SendWebRequest();
            BattlePassClient.Response response = null;
            try { response = JsonUtility.FromJson<BattlePassClient.Response>(request.downloadHandler?.text); }
            catch (ArgumentException) { }
            done(response);
        }
    }
    [Serializable] class SeatClaim { public string seat; public bool take; }
    [Serializable] class SeatRelease { public string token; public string seat; }
    [Serializable] public class SeatReply { public bool ok; public bool busy; public string device; public string error; public int ago; }

    // Claims the seat before play; if another device holds it, the player is
    // asked first and `go` runs only once the seat is ours.
    public static void WithSeat(Action go, Action cancel = null) {
        if (go == null) return;
        if (LocalArtReview || !I || !SignedIn) { go(); return; }
        seatGo = go; seatCancel = cancel;
        I.StartCoroutine(I.Claim(false));       // a shared device is normal - ask it first
    }
    // The player already chose to play here, so just take the seat.
    public static void TakeSeat() {
        if (LocalArtReview || !I || !SignedIn) return;
        seatGo = null; seatCancel = null;
        I.StartCoroutine(I.Claim(true));
    }
    // From the "playing elsewhere" question: take this account back.
    public static void SeatPlayHere() {
        if (!I || SeatBusy) return;
        if (SeatLost) {
            // Only an already-open character can restore itself; otherwise
            // take the seat and return to characters.
            int id = CharId;
            CharId = 0; savePending = false;
            seatGo = () => {
                if (id <= 0) { Game.SwitchCharacter(); return; }
                LoadChar(id, full => {
                    if (full != null && CharSave.Readable(full.data))
                        Game.EnterCharacter(full);
                    else Game.SwitchCharacter();
                });
            };
            seatCancel = null;
        }
        I.StartCoroutine(I.Claim(true));
    }
    // Back out of the question: the pending request is dropped.
    public static void SeatCancelAsk() {
        SeatAsking = false;
        var c = seatCancel; seatGo = null; seatCancel = null;
        if (c != null) c();
    }
    /// <summary>
    /// The token and seat are captured for the shared-session notice sent after the claim.
    /// </summary>
    IEnumerator Claim(bool take) {
        string claimToken = Token, claimSeat = Seat;
        SeatBusy = true;
        using (var r = Req("POST", "/api/seat", JsonUtility.ToJson(new SeatClaim { seat = Seat, take = take }))) {
            yield return r.SendWebRequest();
            SeatBusy = false;
            SeatReply s = null;
            try { s = JsonUtility.FromJson<SeatReply>(r.downloadHandler.text); } catch {}
            // Busy without take means another device is active: the question is raised and seatGo
            // is kept for when the player decides.
            if (s != null && s.busy && !take) {             // someone else is SIGNED IN here
                SeatAsking = true;
                SeatAskDevice = s.device;
                SeatAskAgo = s.ago;
                Sfx.Play("ui", .5f, .08f);
                yield break;
            }
            // Every other outcome, including an unparsable or failed reply, is handled as a
            // granted seat.
            SeatAsking = false;                             // a clean seat: go
            bool wasLost = SeatLost;
            SeatLost = false; SeatLostDevice = null; SeatSameBrowser = false;
            AnnounceSeat();
            if (wasLost) Hud.Log("You are playing here now.", Art.Hex("8affc0"));
            // The actions are cleared before go runs, so a claim started from inside go cannot run
            // it again.
            var go = seatGo; seatGo = null; seatCancel = null;   // a door fires once
            if (go != null) go();
            // Advisory revision only: save safety remains server enforcement.
            if (s != null && s.ok)
                Net.SharedSessionRestored(claimToken, CharId, claimSeat);
        }
    }
    static void AnnounceSeat() {
    }
    // This account opened somewhere else: stop saving here and say so.
    public static void LoseSeat(string device, bool sameBrowser) {
        // Ignored when already lost, signed out, or no cloud hero is open; clearing savePending
        // drops the queued save.
        if (SeatLost || !SignedIn || CharId <= 0) return;
        SeatLost = true;
        SeatLostDevice = device; SeatSameBrowser = sameBrowser;
        savePending = false;
        Hud.Log("Your account is now playing in another window.", Art.Hex("ffb08a"));
    }
    static void SeatReset() { SeatLost = false; SeatAsking = false; seatGo = null; seatCancel = null; }

    float seatCheckAt;
    void SeatTick() {
    }

    void OnApplicationFocus(bool focus) { CheckSeatOnFocus(focus); }
    void CheckSeatOnFocus(bool focus) { if (focus) CheckSeat(); }   // the normal way to come back
    void OnApplicationPause(bool paused) { if (!paused) CheckSeat(); }
    // Only meaningful while signed in and playing a hero.
    void CheckSeat() {
        if (LocalArtReview || !SignedIn || CharId <= 0 || SeatLost ||
            Time.unscaledTime < seatCheckAt) return;
        seatCheckAt = Time.unscaledTime + 5f;
        StartCoroutine(Check());
    }
    IEnumerator Check() {
        using (var r = Req("GET", "/api/seat?seat=" + Seat, null)) {
            yield return r.SendWebRequest();
            // Network failures never mark the seat as lost; only a clean reply that says not ours
            // does.
            if (r.result != UnityWebRequest.Result.Success) yield break;
            SeatReply s = null;
            try { s = JsonUtility.FromJson<SeatReply>(r.downloadHandler.text); } catch {}
            // not ours and no error: another device holds the account
            if (s != null && !s.ok && string.IsNullOrEmpty(s.error))
                LoseSeat(s.device, false);
        }
    }
}
}
