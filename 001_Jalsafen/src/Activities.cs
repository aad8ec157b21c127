/*
 * Keeps one static client-side ledger of a hero's daily missions, daily point tiers and attendance
 * rewards, synchronized with a server. Tick polls on a timer through Open and the Refresh
 * coroutine, which fetches state, accepts it through Accept and AcceptState, then posts up to 32
 * progress events queued by Record. Claim runs ClaimRoutine, or parks one claim while a refresh is
 * busy; Refresh's finally block then starts it. Server awards go to bag, gold and pets through
 * ApplyAwards, which advances a local revision one step per award. Bind and CheckIdentity reset
 * all shared state and bump bindingGeneration, so coroutines already running discard their
 * results.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Jalsafen {
public static class Activities {
    /// <summary>
    /// Goal per mission, matched by index with MissionKinds and MissionNames. ValidState requires
    /// the server's missions array to have exactly this length and scores 20 points per mission at
    /// its target.
    /// </summary>
    public static readonly int[] Targets = { 1, 40, 3, 1, 1, 1, 5 };
    /// <summary>
    /// Record accepts only the last six kinds, so progress for index 0 can only come from server
    /// state.
    /// </summary>
    static readonly string[] MissionKinds = { "login", "kills", "elites", "bounty", "rift", "event", "gear" };
    public static readonly string[] MissionNames = {
        "Enter DrariRa", "Defeat 40 monsters", "Defeat 3 elites",
        "Complete a contract", "Clear a Rift", "Join a biome event",
        "Find 5 pieces of gear"
    };
    /// <summary>
    /// Last accepted server state; null until the first accepted response and again after every
    /// rebind.
    /// </summary>
    public static State Current { get; private set; }
    public static bool Busy { get; private set; }
    public static bool Claiming { get; private set; }
    /// <summary>
    /// True while a claim request runs or a claim waits in queuedClaim for the current refresh to
    /// end.
    /// </summary>
    public static bool ClaimPending => Claiming || queuedClaim != null;
    /// <summary>
    /// Open uses this to choose the next poll delay: 6 seconds while set, otherwise 20.
    /// </summary>
    public static bool PanelOpen;
    static QueuedClaim queuedClaim;
    const string VerificationMessage = "Your hero's progress needs verification before receiving rewards.";
    /// <summary>
    /// Matches against the Error getter, so the verification text counts even when it comes from
    /// Current.verificationRequired and no error is stored.
    /// </summary>
    public static bool ErrorActionable => Error is "Make room in your bag, then retry." or "Make room in your bag to continue." or "This account is playing in another window." or VerificationMessage or "Progress synchronization needs support." or "Re-enter your hero to synchronize rewards.";
    static string error;
    /// <summary>
    /// A stored error takes precedence; with none stored, the verification flag on Current supplies
    /// the message.
    /// </summary>
    public static string Error { get {
        if (string.IsNullOrEmpty(error)) {
            return Current != null && Current.verificationRequired ? VerificationMessage : "";
        }
        return error;
    } private set { error = value; } }
    public static bool NeedsSync { get; private set; }
    public enum RewardSyncProblem { None, BagFull, HistoryGap, SessionExpired }
    static RewardSyncProblem syncProblem;
    /// <summary>
    /// syncProblem may still hold an old value, so it is reported only while NeedsSync is set.
    /// </summary>
    public static RewardSyncProblem SyncProblem => NeedsSync ? syncProblem : RewardSyncProblem.None;
    /// <summary>
    /// revision counts server awards applied to the bound hero; ApplyAwards accepts only revision +
    /// 1 next.
    /// </summary>
    static int revision, heroId;
    /// <summary>
    /// Every rebind increments this; coroutines capture it at start and compare it through Same
    /// before touching state.
    /// </summary>
    internal static int BindingGeneration => bindingGeneration;
    static int bindingGeneration;
    static string receipt, identity;
    static Player hero;
    static int refreshFailures;
    static float nextPoll;
    /// <summary>
    /// polledReset remembers which resetAt already forced a poll, so Tick polls once per day
    /// boundary rather than every frame afterwards.
    /// </summary>
    static long serverEpoch, polledReset;
    static float serverClockAt;
    static bool serverClockKnown;
    /// <summary>
    /// Estimates server time as the last server timestamp plus the unscaled seconds elapsed since
    /// then, in milliseconds. Example: serverNow 1000000 received at unscaledTime 50 gives 1002500
    /// at unscaledTime 52.5. Until a state carrying serverNow arrives, the local UTC clock is used.
    /// </summary>
    public static long ServerNow => !serverClockKnown ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() :
        serverEpoch + (long)Math.Max(0d, (Time.unscaledTime - serverClockAt) * 1000d);
    /// <summary>
    /// Gear notices are cleared here too, because they belong to the binding being dropped.
    /// </summary>
    static void ResetClock() {
        serverEpoch = polledReset = 0;
        serverClockAt = 0;
        serverClockKnown = false;
        gearCreditNotices.Clear();
    }
    /// <summary>
    /// Server snapshot read by JsonUtility; ValidState checks its shape before any of it is used.
    /// </summary>
    [Serializable] public class State {
        public string day;
        public long resetAt, stateVersion, serverNow;
        public int charId, points;
        public int cycle, presences, nextAttendance, heroRevision, rewardLevel;
        public int[] missions, claimedDays, dailyClaimed, elementalDays, dailyGold, attendanceGold;
        public bool vip, requiresCollection, allElementalsMaxed, verificationRequired;
        public int elementalFallback;
    }
    /// <summary>
    /// Client-side result handed to claim callbacks; ToReward folds petFallback into gold.
    /// </summary>
    public class Reward {
        public string id, kind;
        public int index, gold, bonusGold, petFallback;
        public int elemental = -1;
        public Item[] items;
        public bool duplicate, replayed;
    }
    /// <summary>
    /// Wire form of one award; charId and revision decide in ApplyAwards whether it applies to this
    /// hero.
    /// </summary>
    [Serializable] internal class Award {
        public string id, kind;
        public int index, gold, bonusGold, petFallback, charId, revision;
        public bool duplicate;
        public CharSave.SItem[] items;
        public int elemental = -1;
    }
    [Serializable] internal class Response {
        public bool ok, replayed;
        public string error, data;
        public int recipient, need;
        public State state;
        public Award reward;
        public Award[] awards;
    }
    [Serializable] internal class ProgressEvent { public string id, kind, day; public int value; }
    /// <summary>
    /// Body for both the progress and the claim POST; each call fills only the fields it needs.
    /// </summary>
    [Serializable] internal class Request {
        public int charId, revision, index, cycle;
        public string day, kind;
        public ProgressEvent[] events;
    }
    /// <summary>
    /// Progress not yet sent, capped at 128 entries, each with a value from 1 to 40.
    /// </summary>
    static readonly List<ProgressEvent> pending = new();
    /// <summary>
    /// Grant ids seen in ledger-only updates; ConfirmCanonicalGear consumes them, and the set is
    /// wiped once it reaches 32.
    /// </summary>
    static readonly HashSet<string> gearCreditNotices = new(StringComparer.Ordinal);

    /// <summary>
    /// Rejects a null state, a state for another character, an out-of-range presence count, or
    /// missing or mis-sized arrays.
    /// </summary>
    static bool ValidState(State state) {
        if (state == null || (state.charId != 0 && state.charId != Online.CharId) ||
            state.stateVersion < 0 || state.cycle < 1 || state.presences < 1 || state.presences > 28 ||
            state.missions == null || state.missions.Length != Targets.Length ||
            state.dailyClaimed == null || state.claimedDays == null) return false;
        // resetAt must equal the Unix milliseconds of the start of the UTC day after day, or the
        // state is refused.
        if (!DateTime.TryParseExact(state.day, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTime parsedDay) ||
            state.resetAt != new DateTimeOffset(DateTime.SpecifyKind(parsedDay.AddDays(1),
                DateTimeKind.Utc)).ToUnixTimeMilliseconds()) return false;
        // Points are recomputed from missions. Example: only the first two missions at their
        // targets gives 40, and any other stored value fails.
        int expectedPoints = 0;
        for (int i = 0; i < Targets.Length; i++) {
            if (state.missions[i] < 0 || state.missions[i] > Targets[i]) return false;
            if (state.missions[i] == Targets[i]) expectedPoints += 20;
        }
        if (state.points != expectedPoints || state.dailyClaimed.Length > 5 || state.claimedDays.Length > 28) return false;
        // Both claim lists need in-range, unique entries; a repeated index fails through
        // HashSet.Add returning false.
        HashSet<int> claimed = new();
        foreach (int n in state.dailyClaimed)
            if (n < 1 || n > 5 || !claimed.Add(n)) return false;
        claimed.Clear();
        foreach (int n in state.claimedDays)
            if (n < 1 || n > state.presences || !claimed.Add(n)) return false;
        return true;
    }

    /// <summary>
    /// Keeps state monotonic: an earlier day (ordinal order works for yyyy-MM-dd), a lower cycle,
    /// or a version not newer is refused. Examples: incoming 5 over current 5 is refused, 5 over 0
    /// is taken, 0 over 3 is refused, 0 over 0 is taken.
    /// </summary>
    static bool AcceptState(State state, bool ledgerOnly = false) {
        if (!ValidState(state)) return false;
        if (Current != null && (
            string.CompareOrdinal(state.day, Current.day) < 0 ||
            state.cycle < Current.cycle ||
            (state.stateVersion > 0 ? Current.stateVersion > 0 && state.stateVersion <= Current.stateVersion : Current.stateVersion > 0)))
            return false;
        // A ledger-only update lacks the fields below, so they are copied from Current. With no
        // Current there is nothing to copy from, so a refresh is scheduled and the update is
        // refused.
        if (ledgerOnly) {
            if (Current == null) {
                RefreshSoon();
                return false;
            }
            state.heroRevision = Current.heroRevision;
            state.rewardLevel = Current.rewardLevel;
            state.verificationRequired = Current.verificationRequired;
            state.vip = Current.vip;
            state.dailyGold = Current.dailyGold;
            state.attendanceGold = Current.attendanceGold;
            state.allElementalsMaxed = Current.allElementalsMaxed;
            state.elementalFallback = Current.elementalFallback;
        }
        // Gear notices are cleared when no state exists yet or the day changes.
        if (Current == null || Current.day != state.day) gearCreditNotices.Clear();
        Current = state;
        // The clock is rebased only when the server sent its time; otherwise the previous estimate
        // keeps running.
        if (state.serverNow > 0) {
            serverEpoch = state.serverNow;
            serverClockAt = Time.unscaledTime;
            serverClockKnown = true;
        }
        return true;
    }

    /// <summary>
    /// Entry point for state pushed outside Refresh. The grant id is recorded even when the state
    /// is not accepted, as long as Current is the same day and at least as new.
    /// </summary>
    public static void AcceptProgress(State state, bool ledgerOnly, string grantId = null) {
        if (!Available) return;
        CheckIdentity();
        if (!ValidState(state)) return;
        bool accepted = AcceptState(state, ledgerOnly);
        if (ledgerOnly && !string.IsNullOrEmpty(grantId) && grantId.Length == 32 && Current != null &&
            Current.day == state.day && Current.stateVersion >= state.stateVersion) {
            if (gearCreditNotices.Count >= 32) gearCreditNotices.Clear();
            gearCreditNotices.Add(grantId);
        }
        if (!accepted) return;
        // A server heroRevision above the local revision means awards have not been applied here
        // yet, so a poll is pulled forward to within 0.1 seconds.
        if (Current.heroRevision > revision) {
            NeedsSync = true;
            nextPoll = Mathf.Min(nextPoll, Time.unscaledTime + 0.1f);
        } else if (!ClaimPending && !NeedsSync) Error = "";
    }
    /// <summary>
    /// Nothing is needed when the gear mission is already complete or the grant id was already
    /// noticed; otherwise the server is asked for fresh state.
    /// </summary>
    public static void ConfirmCanonicalGear(string grantId) {
        if (Current?.missions != null && Current.missions.Length == Targets.Length && Current.missions[6] >= Targets[6])
            return;
        if (!string.IsNullOrEmpty(grantId) && gearCreditNotices.Remove(grantId)) return;
        RefreshSoon();
    }
    /// <summary>
    /// Attendance claims depend only on the cycle; other kinds also need the same day before
    /// resetAt. Daily tier n needs 20n points: with 60 points, tiers 1 to 3 are claimable.
    /// </summary>
    static bool ClaimContextCurrent(string kind, int index, string day, int cycle) {
        if (Current == null || Current.cycle != cycle) return false;
        if (kind != "attendance" && (Current.day != day || Current.resetAt <= ServerNow)) return false;
        if (Current.verificationRequired || NeedsSync || IsClaimed(kind, index)) return false;
        if (kind == "daily") return index >= 1 && index <= 5 && Current.points >= index * 20;
        return kind == "attendance" && index >= 1 && index <= Current.presences;
    }

    static bool Available => Online.SignedIn && Online.CharId > 0 && Player.I &&
        !Game.ChoosingClass && !Game.Trial && !Online.LocalArtReview &&
        !ArtAssets.ValidationMode && !Online.SeatLost;
    public static bool HasPendingRewards {
        get {
            return Available && hero == Player.I && heroId == Online.CharId &&
                identity == Online.Token && TryPendingReward(Current, ServerNow, out _, out _);
        }
    }
    /// <summary>
    /// Returns the lowest unclaimed daily tier inside the 24 hours before resetAt, and otherwise
    /// the lowest unclaimed attendance day. Example: 50 points with dailyClaimed {1} yields daily
    /// 2.
    /// </summary>
    public static bool TryPendingReward(State state, long now,
        out string kind, out int index) {
        kind = null;
        index = 0;
        if (state == null || state.verificationRequired) return false;
        if (state.resetAt > now && now >= state.resetAt - 86400000L) {
            int unlocked = Math.Min(5, Math.Max(0, state.points / 20));
            for (int n = 1; n <= unlocked; n++)
                if (state.dailyClaimed == null || Array.IndexOf(state.dailyClaimed, n) < 0) {
                    kind = "daily";
                    index = n;
                    return true;
                }
        }
        // Presences are clamped to 0..28, so a broken count cannot drive a long loop.
        int count = Math.Min(28, Math.Max(0, state.presences));
        for (int n = 1; n <= count; n++)
            if (state.claimedDays == null || Array.IndexOf(state.claimedDays, n) < 0) {
                kind = "attendance";
                index = n;
                return true;
            }
        return false;
    }
    /// <summary>
    /// Both return real values only for the bound hero while the character id is unchanged.
    /// </summary>
    public static int RevisionFor(Player p) => p == hero && Online.CharId == heroId ? revision : 0;
    public static string ReceiptFor(Player p) => p == hero && Online.CharId == heroId ? receipt : "";
    /// <summary>
    /// Seeds revision and receipt from saved data and clears everything else. A queued claim's
    /// callback receives null.
    /// </summary>
    public static void Bind(Player p, int value, string lastReceipt) {
        hero = p;
        heroId = Online.CharId;
        identity = Online.Token;
        revision = Mathf.Max(0, value);
        receipt = lastReceipt ?? "";
        bindingGeneration++;
        Current = null;
        pending.Clear();
        Error = "";
        NeedsSync = false;
        syncProblem = RewardSyncProblem.None;
        nextPoll = 0;
        ResetClock();
        DropQueuedClaim();
    }
    /// <summary>
    /// Resets the same state as Bind whenever hero, character or token changed, but without saved
    /// data revision starts at 0.
    /// </summary>
    static void CheckIdentity() {
        if (hero != Player.I || heroId != Online.CharId || identity != Online.Token) {
            bindingGeneration++;
            hero = Player.I;
            heroId = Online.CharId;
            identity = Online.Token;
            revision = 0;
            receipt = "";
            Current = null;
            pending.Clear();
            Error = "";
            NeedsSync = false;
            syncProblem = RewardSyncProblem.None;
            nextPoll = 0;
            ResetClock();
            DropQueuedClaim();
        }
    }
    /// <summary>
    /// The field is cleared before the callback runs, so a callback that calls Claim again finds no
    /// queued claim.
    /// </summary>
    static void DropQueuedClaim() {
        QueuedClaim q = queuedClaim;
        queuedClaim = null;
        q?.done?.Invoke(null);
    }
    /// <summary>
    /// When the server clock passes resetAt, the next poll is due immediately, once per resetAt
    /// value.
    /// </summary>
    public static void Tick() {
        if (!Available) return;
        CheckIdentity();
        ClearLocationError();
        if (Current != null && ServerNow >= Current.resetAt && polledReset != Current.resetAt) {
            polledReset = Current.resetAt;
            nextPoll = 0;
        }
        if (Busy || Time.unscaledTime < nextPoll) return;
        Open();
    }
    /// <summary>
    /// Only ever brings the next poll earlier, to at most 2.25 seconds away.
    /// </summary>
    public static void RefreshSoon() {
        if (!Available) return;
        CheckIdentity();
        nextPoll = Mathf.Min(nextPoll, Time.unscaledTime + 2.25f);
    }
    /// <summary>
    /// The day comes from the server clock. Progress is dropped once confirmed plus pending
    /// progress for that day already reaches the target.
    /// </summary>
    public static void Record(string kind, int value = 1) {
        if (!Available || value <= 0) return;
        CheckIdentity();
        if (kind != "kills" && kind != "elites" && kind != "bounty" && kind != "rift" && kind != "event" && kind != "gear") return;
        DateTimeOffset serverTime = DateTimeOffset.FromUnixTimeMilliseconds(ServerNow);
        string day = serverTime.UtcDateTime.ToString("yyyy-MM-dd");
        int mission = Array.IndexOf(MissionKinds, kind);
        if (mission >= 0) {
            int confirmed = Current != null && Current.day == day && Current.missions != null && mission < Current.missions.Length ?
                Current.missions[mission] : 0;
            foreach (ProgressEvent item in pending) if (item.kind == kind && item.day == day) confirmed += item.value;
            if (confirmed >= Targets[mission]) return;
        }
        // Merges into the last event when kind and day match and the sum stays within 40. Example:
        // a kills event at 38 plus 3 starts a new event instead.
        if (pending.Count > 0 && pending[^1].kind == kind && pending[^1].day == day && pending[^1].value + value <= 40)
            pending[^1].value += value;
        else {
            // Once 128 events are queued, further progress is discarded.
            if (pending.Count >= 128) return;
            // A single call worth more than 40 is clamped to 40.
            pending.Add(new ProgressEvent { id = System.Guid.NewGuid().ToString("N"), kind = kind, day = day, value = Mathf.Clamp(value, 1, 40) });
        }
        if (mission >= 0 && Current != null && Current.missions != null && mission < Current.missions.Length) {
            int projected = Current.missions[mission];
            foreach (ProgressEvent item in pending) if (item.kind == kind) projected += item.value;
            // When queued progress would complete the mission, a poll within 0.5 seconds lets the
            // server confirm it.
            if (projected >= Targets[mission]) nextPoll = Mathf.Min(nextPoll, Time.unscaledTime + 0.5f);
        }
    }
    public static void Open() {
        if (!Available || Busy || !Online.I) return;
        CheckIdentity();
        Busy = true;
        // The next poll is set before the request starts; Refresh can then only shorten it.
        nextPoll = Time.unscaledTime + (PanelOpen ? 6 : 20);
        Online.I.StartCoroutine(Refresh());
    }

    /// <summary>
    /// Runs during a hero exit without the Available checks, fetching state only so owed awards can
    /// still be applied.
    /// </summary>
    public static void RecoverForHeroExit() {
        if (!Online.HeroExitActive || !Online.SignedIn || Online.CharId <= 0 ||
            !Player.I || Game.Trial || Online.LocalArtReview || ArtAssets.ValidationMode ||
            Online.SeatLost || !Online.I) return;
        CheckIdentity();
        // A known sync problem such as an expired session stops these retries.
        if (!NeedsSync || SyncProblem != RewardSyncProblem.None || Busy ||
            Time.unscaledTime < nextPoll) return;
        Busy = true;
        nextPoll = Time.unscaledTime + 20;
        Online.I.StartCoroutine(Refresh(true));
    }

    /// <summary>
    /// Forces a sync and an immediate poll.
    /// </summary>
    public static void SaveConflict() {
        if (!Online.SignedIn || Online.CharId <= 0 || !Player.I || Online.SeatLost) return;
        CheckIdentity();
        NeedsSync = true;
        nextPoll = 0;
    }
    /// <summary>
    /// Captures token, character, binding generation and exit seat so that results arriving after
    /// any of them change are ignored.
    /// </summary>
    static IEnumerator Refresh(bool receiptsOnly = false) {
        string token = Online.Token;
        string exitSeat = Online.Seat;
        int id = Online.CharId, generation = bindingGeneration;
        int exitGeneration = Online.HeroExitGeneration;
        try {
            Response response = null;
            yield return Online.ActivitiesCall("GET", "/api/activities?charId=" + id + "&revision=" + revision, null, r => response = r);
            // A receipts-only run also needs the same hero exit still active on the same seat.
            bool heroExitStillOwnsRequest = !receiptsOnly ||
                (Online.HeroExitActive && Online.HeroExitGeneration == exitGeneration &&
                !Online.SeatLost && Online.Seat == exitSeat);
            if (!Same(token, id, generation) || !heroExitStillOwnsRequest) yield break;
            if (response == null || !response.ok) {
                if (receiptsOnly && response?.error == "seat_lost") Online.LoseSeat(null, false);
                // Marks the session as expired, which also stops RecoverForHeroExit from retrying.
                if (receiptsOnly && response?.error == "unauthorized") {
                    NeedsSync = true;
                    syncProblem = RewardSyncProblem.SessionExpired;
                }
                Error = Explain(response);
                // Backoff is 2.25 × 2^min(4, failures), capped at 30: 2.25, 4.5, 9, 18, then 30.
                // Taking the minimum with nextPoll means it only shortens the delay Open set.
                nextPoll = Mathf.Min(nextPoll, Time.unscaledTime + Mathf.Min(30, 2.25f * (1 << Mathf.Min(4, refreshFailures))));
                refreshFailures++;
                yield break;
            }
            refreshFailures = 0;
            // On failure, Accept has already set the error and any retry time.
            if (!Accept(response)) yield break;
            Error = "";
            if (receiptsOnly) yield break;
            // Events from another day are dropped, because the batch is sent under Current.day.
            pending.RemoveAll(e => e.day != Current.day);
            if (pending.Count > 0) {
                // At most 32 events are removed before sending. On failure they go back at the
                // front, keeping their order.
                ProgressEvent[] batch = pending.GetRange(0, Mathf.Min(32, pending.Count)).ToArray();
                pending.RemoveRange(0, batch.Length);
                yield return Online.ActivitiesCall("POST", "/api/activities/progress", JsonUtility.ToJson(new Request {
                    charId = id, revision = revision, day = Current.day, events = batch
                }), r => response = r);
                if (!Same(token, id, generation)) yield break;
                if (response != null && response.ok) Accept(response);
                else {
                    pending.InsertRange(0, batch);
                    Error = Explain(response);
                }
            }
        }
        finally {
            // Runs on every early exit as well, so Busy is cleared and a queued claim can start.
            Busy = false;
            StartQueuedClaim();
        }
    }
    /// <summary>
    /// Everything is rechecked because binding, state or location may have changed during the
    /// refresh; if the claim cannot start, its callback receives null.
    /// </summary>
    static void StartQueuedClaim() {
        QueuedClaim claim = queuedClaim;
        if (claim == null) return;
        queuedClaim = null;
        if (claim.generation != bindingGeneration || !Available || !Online.I ||
            !ClaimContextCurrent(claim.kind, claim.index, claim.day, claim.cycle) ||
            !RewardLocationReady()) {
            claim.done?.Invoke(null);
            return;
        }
        Claiming = Busy = true;
        Error = "";
        Online.I.StartCoroutine(ClaimRoutine(claim.kind, claim.index, claim.day, claim.cycle, claim.done));
    }
    /// <summary>
    /// True only while the sign-in, token, character, hero and binding generation captured at start
    /// are all unchanged.
    /// </summary>
    static bool Same(string token, int id, int generation) =>
        Online.SignedIn && token == Online.Token && id == Online.CharId &&
        Player.I == hero && generation == bindingGeneration;
    /// <summary>
    /// Any kind other than "daily" is checked against attendance days.
    /// </summary>
    public static bool IsClaimed(string kind, int index) {
        int[] claimed = Current == null ? null :
            kind == "daily" ? Current.dailyClaimed : Current.claimedDays;
        return claimed != null && Array.IndexOf(claimed, index) >= 0;
    }
    /// <summary>
    /// CanRequestClaim still allows a claim while a refresh is busy, in which case Claim queues it.
    /// </summary>
    public static bool CanClaim(string kind, int index) => !Busy && CanRequestClaim(kind, index);
    public static bool CanRequestClaim(string kind, int index) => Current != null &&
        !ClaimPending && ClaimContextCurrent(kind, index, Current.day, Current.cycle);
    /// <summary>
    /// Day and cycle are captured now, so the claim targets the state the caller saw.
    /// CanRequestClaim has already ruled out an existing queued claim, so none is replaced.
    /// </summary>
    public static void Claim(string kind, int index, Action<Reward> done) {
        if (!Available || !CanRequestClaim(kind, index)) return;
        if (!RewardLocationReady()) {
            done?.Invoke(null);
            return;
        }
        Error = "";
        string day = Current.day;
        int cycle = Current.cycle;
        if (Busy) {
            queuedClaim = new QueuedClaim { kind = kind, index = index, day = day, cycle = cycle, done = done, generation = bindingGeneration };
            return;
        }
        Claiming = Busy = true;
        Online.I.StartCoroutine(ClaimRoutine(kind, index, day, cycle, done));
    }

    /// <summary>
    /// Returns null when the hero may claim, otherwise the message explaining what blocks it.
    /// </summary>
    public static string ClaimLocationHint {
        get {
            Player p = Player.I;
            if (!p) return "Rewards are unavailable. Please try again.";
            if (p.dead) return "Revive to open your rewards.";
            if (Game.Traveling) return "Finish traveling to open your rewards.";
            return null;
        }
    }

    /// <summary>
    /// Reads the raw field and clears only location messages, once the blocking condition is gone.
    /// </summary>
    static void ClearLocationError() {
        if (error is "Return to town to open your rewards." or
            "Return to a safe zone to receive your rewards." or
            "Leave combat before opening your rewards." or
            "Revive to open your rewards." or
            "Finish traveling to open your rewards.") {
            if (ClaimLocationHint == null) Error = "";
        }
    }

    static bool RewardLocationReady() {
        string hint = ClaimLocationHint;
        if (hint == null) return true;
        Error = hint;
        return false;
    }
    /// <summary>
    /// Saves the hero first and stops if that fails. Context and location are rechecked after the
    /// save, because it can take time.
    /// </summary>
    static IEnumerator ClaimRoutine(string kind, int index, string day, int cycle, Action<Reward> done) {
        string token = Online.Token; int id = Online.CharId, generation = bindingGeneration; Reward reward = null;
        try {
            bool saved = false;
            yield return Online.SaveBeforeActivity(ok => saved = ok);
            if (!Same(token, id, generation)) yield break;
            if (!saved) {
                Error = "Rewards are unavailable. Please try again.";
                yield break;
            }
            if (!Available || !RewardLocationReady() || !ClaimContextCurrent(kind, index, day, cycle)) {
                RefreshSoon();
                yield break;
            }
            Response response = null;
            // Set before the request, so ClaimContextCurrent refuses other claims until an
            // accepted response clears it; after a failure it stays set until the next Accept
            // succeeds.
            NeedsSync = true;
            yield return Online.ActivitiesCall("POST", "/api/activities/claim", JsonUtility.ToJson(new Request {
                charId = id, revision = revision, kind = kind, index = index, day = day, cycle = cycle
            }), r => response = r);
            if (!Same(token, id, generation)) yield break;
            if (response == null || !response.ok) {
                Error = Explain(response);
                nextPoll = Time.unscaledTime + 2;
                yield break;
            }
            if (!Accept(response)) yield break;
            // The reward is returned only when the server names this character as recipient.
            if (response.reward != null && response.recipient == id) reward = ToReward(response.reward, response.replayed);
            // Replayed rewards are not reported again.
            if (reward != null && !reward.replayed) CorePush.NoteConfirmedReward();
            Error = "";
        }
        finally {
            // done always runs, with null on any failure or early exit.
            Claiming = Busy = false;
            done?.Invoke(reward);
        }
    }
    static Reward ToReward(Award a, bool replayed) {
        Item[] items = new Item[a.items?.Length ?? 0];
        for (int i = 0; i < items.Length; i++) items[i] = CharSave.UnpackLook(a.items[i]);
        return new Reward { id = a.id, kind = a.kind, index = a.index, gold = a.gold + a.petFallback,
            bonusGold = a.bonusGold, petFallback = a.petFallback, elemental = a.elemental,
            duplicate = a.duplicate, items = items, replayed = replayed };
    }
    /// <summary>
    /// Awards are applied before the state, so revision is current when heroRevision is compared
    /// below.
    /// </summary>
    static bool Accept(Response r) {
        if (r.state != null && !ValidState(r.state)) {
            Error = "Can't reach rewards. Please retry.";
            nextPoll = Time.unscaledTime + 2.25f;
            return false;
        }
        if (!ApplyAwards(r.awards)) return false;
        if (r.state != null) AcceptState(r.state);
        if (Current == null) {
            Error = "Can't reach rewards. Please retry.";
            nextPoll = Time.unscaledTime + 2.25f;
            return false;
        }
        // The server still reports awards this client has not applied, which means a gap in the
        // award history.
        if (Current.heroRevision > revision) {
            NeedsSync = true;
            syncProblem = RewardSyncProblem.HistoryGap;
            Error = "Progress synchronization needs support.";
            return false;
        }
        NeedsSync = false;
        syncProblem = RewardSyncProblem.None;
        return true;
    }
    /// <summary>
    /// Empty or null input succeeds without touching state.
    /// </summary>
    internal static bool AcceptBattlePassAwards(Award[] awards) {
        if (awards == null || awards.Length == 0) return true;
        if (!Available) return false;
        CheckIdentity();
        return ApplyAwards(awards);
    }
    /// <summary>
    /// Awards for another character, or with a revision already applied, are skipped, so replays do
    /// nothing. A null entry or a revision gap stops processing, and awards applied earlier in the
    /// array remain.
    /// </summary>
    static bool ApplyAwards(Award[] awards) {
        if (awards != null) foreach (Award reward in awards) {
            if (reward == null) return false;
            if (reward.charId == Online.CharId && reward.revision > revision) {
                if (reward.revision != revision + 1) {
                    NeedsSync = true;
                    syncProblem = RewardSyncProblem.HistoryGap;
                    Error = "Progress synchronization needs support.";
                    return false;
                }
                Player p = Player.I;
                if (!p) return false;
                Reward applied = ToReward(reward, false);
                // Append activity cosmetics without displacing existing owned gear.
                if (applied.items.Length > 0 && p.inv.bag.Count + applied.items.Length > Inventory.BagSize) {
                    NeedsSync = true;
                    syncProblem = RewardSyncProblem.BagFull;
                    Error = "Make room in your bag to continue.";
                    return false;
                }
                foreach (Item item in applied.items) {
                    p.inv.bag.Add(item); Wardrobe.Learn(p, item);
                    if (item.power != Power.None) p.codex.Add((int)item.power);
                    Telemetry.Record("drop_generated", 1, "activities_" + reward.kind, item);
                    Telemetry.Record("drop_collected", 1, "activities_" + reward.kind, item);
                }
                // Saturate at int.MaxValue.
                p.inv.gold = (int)Math.Min(int.MaxValue,
                    (long)p.inv.gold + reward.gold + reward.bonusGold + reward.petFallback);
                Telemetry.Record("gold_source", reward.gold + reward.bonusGold + reward.petFallback, "activities_" + reward.kind);
                // Each pet slot packs its level in the low 4 bits, capped at 5, and keeps bit
                // 0x10. Example: 0x13 becomes 0x14.
                if (reward.elemental >= 0 && reward.elemental < Pets.Count) {
                    if (p.pets == null || p.pets.Length < Pets.Count) Array.Resize(ref p.pets, Pets.Count);
                    int current = p.pets[reward.elemental];
                    p.pets[reward.elemental] = Mathf.Min(5, (current & 0xF) + 1)
                        | (current & 0x10);
                    // Labelled "new" when the old level was 0, "duplicate" when pet fallback gold
                    // was paid, and "upgrade" otherwise.
                    Telemetry.Record("elemental_collected", 1, "activities_" +
                        ((current & 0xF) == 0 ? "new" : reward.petFallback > 0 ? "duplicate" : "upgrade"),
                        item: null, objectId: Pets.All[reward.elemental].name, rarity: Pets.RarityName[Pets.All[reward.elemental].rarity]);
                    // Never override a manually chosen companion.
                    if (p.activePet < 0) p.activePet = reward.elemental;
                }
                // Advancing per award means the next award in the array must be exactly one
                // higher.
                revision = reward.revision;
                receipt = reward.id;
                p.RecalcStats();
                p.RebuildVisual();
            }
        }
        return true;
    }
    /// <summary>
    /// A null response means the request got no usable reply; unknown error codes fall through to a
    /// generic retry message.
    /// </summary>
    static string Explain(Response r) {
        if (r == null) return "Can't reach rewards. Your rewards remain saved.";
        return r.error switch {
            "bag_full" => "Make room in your bag, then retry.",
            "seat_lost" => "This account is playing in another window.",
            "not_available" => "This reward is not available yet.",
            "reward_pending" => "Synchronizing your reward. Please retry.",
            "activity_verification_required" => VerificationMessage,
            "activities_starting" => "The reward system is starting. Try again shortly.",
            "return_to_town" => "Your hero is still synchronizing. Try again in a moment.",
            "reward_sync_required" => "Re-enter your hero to synchronize rewards.",
            "slow_down" => "Please wait a moment before retrying.",
            _ => "Can't reach rewards. Please retry."
        };
    }
    /// <summary>
    /// generation ties the queued claim to the binding that created it; StartQueuedClaim drops it
    /// when they differ.
    /// </summary>
    sealed class QueuedClaim {
        public string kind, day;
        public int index, cycle, generation;
        public Action<Reward> done;
    }
}
}
