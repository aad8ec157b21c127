/*
 * Keeps a per-account social client in sync with a game server and drives it from a per-frame
 * Tick. Tick binds the shared model to the signed-in account, character, token and seat, and wipes
 * all cached state whenever that binding changes. It then schedules three kinds of coroutine:
 * config reads, jittered state polls with backoff, and party bonus lease reads. User actions pass
 * through Send's validation into Mutate, which posts once and retries once on a lost or 5xx reply.
 * Every reply is checked against a captured SocialContext and the model's revision, so results
 * from an old session, an older page or an older revision are dropped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
namespace Jalsafen {
/// <summary>Durable social client: account-scoped state plus server-issued bonus leases.</summary>
public static class CoreSocial {
 /// <summary>
 /// Shared binding and revision tracker; Capture snapshots the current context, and Current and
 /// Accept compare later replies against it.
 /// </summary>
 static readonly SocialClientState model = new SocialClientState();
 /// <summary>
 /// Send refuses any op outside these twenty names, and some of them get extra argument checks
 /// there.
 /// </summary>
 static readonly HashSet<string> operations = new HashSet<string>{"party_create","party_invite","party_accept","party_reject","party_leave","party_chat","chat_clear","party_intent","party_loot_mode","friend_request","friend_accept","friend_decline","friend_remove","block","unblock","mute","unmute","settings","lookup","report"};
 /// <summary>
 /// Deadlines in Time.unscaledTime seconds; setting one to zero makes its work due on the next
 /// Tick.
 /// </summary>
 static float stateAt, configAt, bonusAt, visibleUntil;
 /// <summary>
 /// Each flag keeps a second coroutine of the same kind from starting while one is in flight.
 /// </summary>
 static bool reading, mutating, configuring, leasing, focusWasLost;
 /// <summary>
 /// pollJitter is a xorshift seed, forced odd when seeded because a zero seed would stay zero
 /// forever.
 /// </summary>
 static int stateFailures; static float stateBackoffUntil; static uint pollJitter;
 public static SocialState State { get; private set; }
 public static SocialProfile Profile { get; private set; }
 public static SocialConfig Config { get; private set; }
 /// <summary>
 /// Priority runs "Sending..." while a mutation is in flight, then any operation message, then the
 /// read status.
 /// </summary>
 static string readStatus, operationStatus; public static string Status => mutating ? "Sending..." : string.IsNullOrEmpty(operationStatus) ? readStatus : operationStatus;
 /// <summary>
 /// OperationStatusVersion changes on every confirmation, so a UI can spot a repeated identical
 /// message.
 /// </summary>
 public static string OperationStatus => operationStatus; public static int OperationStatusVersion { get; private set; } public static bool OperationSucceeded { get; private set; }
 public static string PendingOperation { get; private set; }
 public static string PendingEntityId { get; private set; }
 public static int PendingTargetAccountId { get; private set; }
 public static bool Busy => mutating;
 public static bool Reading => reading; public static bool ProfileLoading { get; private set; }
 /// <summary>
 /// Raising this makes every in-flight profile read discard its reply.
 /// </summary>
 static int profileSerial;
 public static int ChatConfirmedVersion { get; private set; }
 public static int PrivacyRevision { get; private set; }
 public static int LastBlockedAccountId { get; private set; }
 /// <summary>
 /// cursor is the requested page and stateCursor is the page that State came from. serverNow is the
 /// server clock in milliseconds, and serverClockAt is the local realtime when it arrived.
 /// </summary>
 static int cursor = 0; static int stateCursor = 0; static readonly Stack<int> previousCursors = new Stack<int>(); static long serverNow; static double serverClockAt;
 /// <summary>
 /// Either "id:N" or "handle:name", matching what the current profile request asked for.
 /// </summary>
 static string profileKey;
 static string inviteBlockNoticeId;
 /// <summary>
 /// Server stamp of the open Profile's data; a state reply stamped earlier cannot override its
 /// inspection flags.
 /// </summary>
 static long profileAuthorityNow;
 /// <summary>
 /// Accounts whose latest known flags deny inspection.
 /// </summary>
 static readonly HashSet<int> inspectionDenials = new HashSet<int>();
 public static int InspectionRevision { get; private set; }
 public static int[] InspectionDeniedAccounts { get; private set; } = Array.Empty<int>();
 /// <summary>
 /// Clears the list only if no newer invalidation was published since the caller read this
 /// revision.
 /// </summary>
 public static void AcknowledgeInspectionInvalidations(int revision) {
  if (revision == InspectionRevision) InspectionDeniedAccounts = Array.Empty<int>();
 }
 public static bool Ready => State != null;
 public static bool ContextCurrent => Current(model.Capture());
 public static bool Available => Config != null && Config.v == 1 && Config.available;
 public static int Actor => model.AccountId;
 public static bool HasParty => State?.party != null && !string.IsNullOrEmpty(State.party.id) && State.party.status != "none";
 /// <summary>
 /// Extrapolates server time. For example, serverNow 1,000,000 received 2.5 s ago gives 1,002,500.
 /// It stays 0 before the first sync.
 /// </summary>
 public static long ServerNow => serverNow + (serverNow > 0 ? (long)(Math.Max(0, Time.realtimeSinceStartupAsDouble - serverClockAt) * 1000) : 0);
 public static bool PreviousPageAvailable => previousCursors.Count > 0;
 /// <summary>
 /// True while a page change has been requested but State still shows the old page.
 /// </summary>
 public static bool PagePending => State != null && cursor != stateCursor;
 public static int PageCursor => cursor;
 static bool Fixture => ArtAssets.ValidationMode;
 /// <summary>
 /// Callers must keep calling this to stay in fast polling, since it lasts only 0.5 s.
 /// </summary>
 public static void Show() { visibleUntil = Time.unscaledTime + 0.5f; }
 /// <summary>
 /// A snapshot stays current only while the model agrees and the live session still has the same
 /// account, token, character and seat, and is signed in, not a guest and not seat-lost.
 /// </summary>
 static bool Current(SocialContext c) { return model.Current(c) && Online.SignedIn && !Online.Guest && !Online.SeatLost && Online.Account != null && Online.Account.id == c.accountId && Online.Token == c.token && Online.CharId == c.charId && Online.Seat == c.seat; }

 /// <summary>
 /// Losing focus drops the bonus lease. Regaining it makes the state and bonus reads due at once.
 /// </summary>
 public static void Foreground(bool active) {
  if (!active) { focusWasLost = true; SocialBonuses.Invalidate(); return; }
  focusWasLost = false;
  stateAt = 0; bonusAt = 0;
 }
 /// <summary>
 /// Runs the order: rebind or reset, then focus, then config, then state poll, then bonus lease.
 /// </summary>
 public static void Tick() {
  if (Fixture || Online.LocalArtReview) return;
  // Account 0 stands for signed out, guest or seat lost, which unbinds the model.
  int account = Online.SignedIn && !Online.Guest && !Online.SeatLost && Online.Account != null ? Online.Account.id : 0;
  // A changed binding clears every account-scoped value, so nothing from the prior account or seat
  // survives.
  if (model.Bind(account, account > 0 ? Online.CharId : 0, account > 0 ? Online.Token : null, account > 0 ? Online.Seat : null)) {
   State = null; Profile = null; ProfileLoading = false; profileSerial++; profileKey = null; profileAuthorityNow = 0; inspectionDenials.Clear(); InspectionDeniedAccounts = Array.Empty<int>(); cursor = stateCursor = 0; previousCursors.Clear(); stateAt = 0; bonusAt = 0; reading = mutating = leasing = false; serverNow = 0; SocialBonuses.Invalidate();
   stateFailures = 0; stateBackoffUntil = 0; pollJitter = unchecked((uint)(Guid.NewGuid().GetHashCode() | 1));
   operationStatus = ""; inviteBlockNoticeId = null; OperationSucceeded = false; PendingEntityId = null; PendingOperation = null; PendingTargetAccountId = 0;
   readStatus = account > 0 ? "Loading social features..." : "Sign in to use social features.";
  }
  // While unfocused, this runs on every tick, keeping the bonus invalid and skipping all polling.
  if (!Application.isFocused) { Foreground(false); return; }
  if (focusWasLost) Foreground(true);
  if (account <= 0 || !Online.I) return;
  // The next config read is pushed 60 s ahead before starting, so a hung read does not retry every
  // frame. ReadConfig resets it later.
  if (!configuring && Time.unscaledTime >= configAt) { configAt = Time.unscaledTime + 60; Online.I.StartCoroutine(ReadConfig()); }
  if (!Available) return;
  // reading is set here, before the coroutine starts, so the next Tick cannot start a duplicate.
  if (!reading && Time.unscaledTime >= stateAt && Time.unscaledTime >= stateBackoffUntil) { reading = true; stateAt = Time.unscaledTime + StatePollDelay(); Online.I.StartCoroutine(ReadState()); }
  // The lease is renewed no faster than every 5 seconds, even if the config asks for less.
  if (!leasing && HasParty && Online.CharId > 0 && Time.unscaledTime >= bonusAt) { bonusAt = Time.unscaledTime + Math.Max(5, Config.bonusSeconds); Online.I.StartCoroutine(ReadBonus()); }
 }
 /// <summary>
 /// Unbinds and clears the same account-scoped values as Tick's rebind, but leaves pollJitter's
 /// seed as it is.
 /// </summary>
 public static void Reset() {
  model.Bind(0, 0, null, null); State = null; Profile = null; ProfileLoading = false; profileSerial++; profileKey = null; profileAuthorityNow = 0; inspectionDenials.Clear(); InspectionDeniedAccounts = Array.Empty<int>(); SocialBonuses.Invalidate(); mutating = reading = leasing = false; cursor = stateCursor = 0; previousCursors.Clear(); serverNow = 0; stateFailures = 0; stateBackoffUntil = 0;
  operationStatus = ""; inviteBlockNoticeId = null; OperationSucceeded = false; PendingEntityId = null; PendingOperation = null; PendingTargetAccountId = 0; readStatus = "Sign in to use social features.";
 }
 /// <summary>
 /// Xorshift step. While visible, it returns 2 plus the low 10 bits divided by 1023, giving 2 to 3
 /// s; for example, bits 511 give about 2.5 s. Otherwise it uses the config's pollSeconds, never
 /// under 8.
 /// </summary>
 static float StatePollDelay() {
  pollJitter ^= pollJitter << 13; pollJitter ^= pollJitter >> 17; pollJitter ^= pollJitter << 5;
  return Time.unscaledTime <= visibleUntil ? 2f + (pollJitter & 1023u) / 1023f : Math.Max(8, Config?.pollSeconds ?? 8);
 }
 static void ConfirmOperation(string message, bool succeeded = false) { operationStatus = message ?? ""; OperationSucceeded = succeeded; unchecked { OperationStatusVersion++; } }
 public static void Refresh() { stateAt = 0; }
 public static void CancelProfile() { profileSerial++; profileKey = null; ProfileLoading = false; Profile = null; profileAuthorityNow = 0; }
 public static void FirstPage() { cursor = 0; previousCursors.Clear(); stateAt = 0; }
 /// <summary>
 /// Moves only forward, and only when no read is in flight; the current cursor is pushed so
 /// PreviousPage can return to it.
 /// </summary>
 public static void NextPage() { if (!reading && State != null && State.nextCursor > cursor) { previousCursors.Push(cursor); cursor = State.nextCursor; stateAt = 0; } }
 public static void PreviousPage() { if (!reading && previousCursors.Count > 0) { cursor = previousCursors.Pop(); stateAt = 0; } }
 /// <summary>
 /// Prefers the account id over the handle. In fixture mode no request is made and the result only
 /// says whether a Profile already exists.
 /// </summary>
 public static bool OpenProfile(int accountId, string account = "") {
  account = SocialClientState.Handle(account);
  if (accountId <= 0 && account.Length == 0) return false;
  if (Fixture) return Profile != null;
  var c = model.Capture();
  if (!Online.I || !Current(c)) return false;
  Profile = null; ProfileLoading = true; profileKey = accountId > 0 ? "id:" + accountId : "handle:" + account;
  // The fresh serial and key let ReadProfile ignore its reply if another profile request starts
  // first.
  int serial = unchecked(++profileSerial);
  Online.I.StartCoroutine(ReadProfile(c, serial, profileKey, accountId, account));
  return true;
 }
 public static bool Act(string op, int targetAccountId = 0, string entityId = null, string text = null, string reason = null) => Send(new SocialAction{op=op,targetAccountId=targetAccountId,entityId=entityId,text=text,reason=reason});
 /// <summary>
 /// Rejects invalid ids and inviting oneself before sending.
 /// </summary>
 public static bool Invite(int targetAccountId) => targetAccountId > 0 && targetAccountId != Actor && Send(new SocialAction { op = "party_invite", targetAccountId = targetAccountId });
 public static bool Find(string account) {
  account = SocialClientState.Handle(account);
  if (account.Length == 0) return false;
  return Send(new SocialAction { op = "lookup", account = account });
 }
 /// <summary>
 /// Only the party leader may change loot mode.
 /// </summary>
 public static bool SetLootMode(string mode) { return SocialClientState.LootMode(mode) && HasParty && State.party.leaderAccountId == Actor && Send(new SocialAction { op = "party_loot_mode", lootMode = mode }); }
 /// <summary>
 /// A null action from PreferencesAction makes this return false without sending.
 /// </summary>
 public static bool Preferences(SocialPrefs p) { var a = SocialClientState.PreferencesAction(State?.prefs, p); return a != null && Send(a); }
 /// <summary>
 /// Returns true only when a mutation actually starts; only one can be in flight at a time.
 /// </summary>
 static bool Send(SocialAction a) {
  if (a == null || !operations.Contains(a.op ?? "") || mutating || Fixture || !Online.I) return false;
  var c = model.Capture();
  if (!Current(c) || !Available) return false;
  if (a.op == "report") {
   // A report needs one of four reasons, and its missing text becomes empty.
   if (a.reason != "spam" && a.reason != "abuse" && a.reason != "cheat" && a.reason != "other") return false;
   a.text = a.text ?? "";
  }
  if (a.op == "party_chat" && string.IsNullOrWhiteSpace(a.text)) return false;
  // The party intent travels in text and must be one of four values.
  if (a.op == "party_intent" && a.text != "explore" && a.text != "rift" && a.text != "boss" && a.text != "help") return false;
  if (a.op == "party_loot_mode" && (!SocialClientState.LootMode(a.lootMode) || !HasParty || State.party.leaderAccountId != Actor)) return false;
  if ((a.op == "party_accept" || a.op == "party_reject") && string.IsNullOrEmpty(a.entityId)) return false;
  // Accepting an invite while already in a party posts a status message and sends nothing.
  if (a.op == "party_accept" && HasParty) { ConfirmOperation("You are already in a group. Leave it before joining another.", false); return false; }
  // Text is limited to 240 characters for chat and 280 for everything else.
  if (a.text != null && a.text.Length > (a.op == "party_chat" ? 240 : 280)) return false;
  // The id is made once per action, so Mutate's retry resends the same id.
  a.v = 1; a.id = Guid.NewGuid().ToString("N");
  // Stamps the party id and revision from current State. For an accept, the matching invite's
  // partyRevision replaces the revision.
  a.charId = c.charId; a.seat = c.seat; a.partyId = State?.party?.id ?? ""; a.revision = State?.party?.revision ?? 0;
  if (a.op == "party_accept" && State?.partyInvites != null) foreach (var i in State.partyInvites) if (i != null && i.id == a.entityId) { a.revision = i.partyRevision; break; }
  int profileRequestSerial = 0; string selectedProfileKey = null;
  // A lookup also starts a profile load. Find supplies only a handle, so its key is "handle:" plus
  // the normalized name.
  if (a.op == "lookup") { Profile = null; ProfileLoading = true; profileRequestSerial = unchecked(++profileSerial); selectedProfileKey = a.targetAccountId > 0 ? "id:" + a.targetAccountId : "handle:" + a.account; profileKey = selectedProfileKey; }
  // The Pending fields describe the action in flight until Mutate's finally clears them.
  operationStatus = ""; OperationSucceeded = false; mutating = true; PendingOperation = a.op; PendingEntityId = a.entityId ?? ""; PendingTargetAccountId = a.targetAccountId;
  Online.I.StartCoroutine(Mutate(c, a, profileRequestSerial, selectedProfileKey));
  return true;
 }
 /// <summary>
 /// Hands done the HTTP status and body text; UnityWebRequest reports status 0 when no response
 /// arrived. Auth headers are added only when authenticated, and X-Seat only for a positive
 /// character id.
 /// </summary>
 static IEnumerator Call(string verb, string path, object body, SocialContext c, Action<int,string> done, bool authenticated = true) {
  using (var r = new UnityWebRequest((Online.EditorForjaUrl() ?? "https://game-server.example") + path, verb)) {
   r.timeout = 12; r.downloadHandler = new DownloadHandlerBuffer();
   if (authenticated) { r.SetRequestHeader("Authorization", "Bearer " + c.token); if (c.charId > 0) r.SetRequestHeader("X-Seat", c.seat); }
   if (body != null) { r.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(JsonUtility.ToJson(body))); r.SetRequestHeader("Content-Type", "application/json"); }
   yield return r.SendWebRequest();
   done((int)r.responseCode, r.downloadHandler.text);
  }
 }
 /// <summary>
 /// Returns null for empty text, for text over 262,144 characters, and for JSON that fails to
 /// parse.
 /// </summary>
 static T Decode<T>(string text) where T : class => !string.IsNullOrEmpty(text) && text.Length <= 262144 ? Try<T>(text) : null;
 static T Try<T>(string t) where T : class { try { return JsonUtility.FromJson<T>(t); } catch { return null; } }
 /// <summary>
 /// Adopts a reply only if the context is current, the reply is v1 and ok, it is for this account,
 /// it has a server time, its state is canonical, and the model accepts its revision. The server
 /// clock is then resynced from it.
 /// </summary>
 static bool Accept(SocialContext c, SocialReply r) {
  if (!Current(c) || r == null || !r.ok || r.v != 1 || r.accountId != c.accountId || r.serverNow <= 0 || !SocialClientState.CanonicalState(r.state, c.accountId) || !model.Accept(c, r.state.revision)) return false;
  State = r.state; ObserveInspection(r.state, r.serverNow); serverNow = r.serverNow; serverClockAt = Time.realtimeSinceStartupAsDouble; readStatus = "";
  // Leaving the party also drops the bonus lease.
  if (!HasParty) SocialBonuses.Invalidate();
  return true;
 }
 /// <summary>
 /// Matches the account id exactly, or the handle without regard to case.
 /// </summary>
 static bool ProfileKeyMatches(SocialProfile profile) { return profile != null && (profileKey == "id:" + profile.accountId || (!string.IsNullOrEmpty(profile.account) && string.Equals(profileKey, "handle:" + profile.account, StringComparison.OrdinalIgnoreCase))); }
 /// <summary>
 /// Applies inspection flags from self and all six lists, then publishes any revocations. It then
 /// prunes denials for accounts the state no longer mentions, keeping those tied to the open or
 /// loading profile. While a handle lookup loads, nothing is pruned, because its account id is
 /// still unknown.
 /// </summary>
 static void ObserveInspection(SocialState state, long stamp) {
  var revoked = new List<int>();
  ObserveInspectionProfile(state.self, stamp, revoked);
  foreach (var values in new[] { state.friends, state.incoming, state.outgoing, state.members, state.blocked, state.muted })
   if (values != null) foreach (var v in values) ObserveInspectionProfile(v, stamp, revoked);
  PublishInspectionInvalidations(revoked);
  inspectionDenials.RemoveWhere(uid => Profile?.accountId != uid && profileKey != "id:" + uid &&
   !(ProfileLoading && (profileKey ?? "").StartsWith("handle:", StringComparison.Ordinal)) &&
   state.self.accountId != uid && !SocialClientState.Contains(state.friendIds, uid) && !SocialClientState.Contains(state.incomingIds, uid) &&
   !SocialClientState.Contains(state.outgoingIds, uid) && !SocialClientState.Contains(state.blockedIds, uid) && !SocialClientState.Contains(state.mutedIds, uid) &&
   !MemberAccount(state.members, uid));
 }
 static bool MemberAccount(SocialProfile[] values, int uid) {
  if (values != null) foreach (var value in values) if (value?.accountId == uid) return true;
  return false;
 }
 /// <summary>
 /// Adds new ids without duplicates and bumps the revision that consumers acknowledge.
 /// </summary>
 static void PublishInspectionInvalidations(List<int> revoked) {
  if (revoked.Count == 0) return;
  var values = new List<int>(InspectionDeniedAccounts);
  foreach (var uid in revoked) if (!values.Contains(uid)) values.Add(uid);
  InspectionDeniedAccounts = values.ToArray();
  unchecked { InspectionRevision++; }
 }
 /// <summary>
 /// Skips unknown flags, and skips the open profile when its data is newer than this stamp. A
 /// denial strips gear the open profile still shows, publishes a revocation when the denial is new
 /// or gear was cleared, and cancels a matching profile load by bumping the serial.
 /// </summary>
 static void ObserveInspectionProfile(SocialProfile value, long stamp, List<int> revoked) {
  if (value == null || value.accountId <= 0 || !value.inspectKnown) return;
  if (Profile?.accountId == value.accountId && profileAuthorityNow > stamp) return;
  if (value.inspectAllowed) { inspectionDenials.Remove(value.accountId); return; }
  bool added = inspectionDenials.Add(value.accountId), clear = Profile?.accountId == value.accountId && (Profile.inspectAllowed || (Profile.equipped?.Length ?? 0) > 0);
  if (added || clear) { if (!revoked.Contains(value.accountId)) revoked.Add(value.accountId); if (clear) { Profile.inspectAllowed = false; Profile.inspectKnown = true; Profile.equipped = Array.Empty<CharSave.SItem>(); profileAuthorityNow = stamp; } }
  if (clear || (ProfileLoading && ProfileKeyMatches(value))) { profileSerial++; profileKey = null; ProfileLoading = false; }
 }
 /// <summary>
 /// A known allow lifts a denial, and a known deny goes through ObserveInspectionProfile. Unknown
 /// flags on a previously denied account strip its gear. Equipment is always emptied when
 /// inspection is not allowed.
 /// </summary>
 static SocialProfile AdoptProfile(SocialProfile value, long stamp) {
  if (value.inspectKnown && value.inspectAllowed) inspectionDenials.Remove(value.accountId);
  else if (value.inspectKnown) { var revoked = new List<int>(); ObserveInspectionProfile(value, stamp, revoked); PublishInspectionInvalidations(revoked); }
  else if (inspectionDenials.Contains(value.accountId)) { value.inspectAllowed = false; value.equipped = Array.Empty<CharSave.SItem>(); }
  if (!value.inspectAllowed) value.equipped = Array.Empty<CharSave.SItem>();
  profileAuthorityNow = stamp;
  return value;
 }
 /// <summary>
 /// For actions the message goes to operation status, and for reads it goes to readStatus. State
 /// reads back off for 3, 6, 12, 24 and 48 s, then cap at 60 s, or wait 30 s on 429 and 60 s on
 /// 401, plus a fractional jitter. Other failures trigger a state refresh in 2 s, or in 30 s on
 /// 429.
 /// </summary>
 static void Failure(SocialContext c, SocialReply r, int code, string operation = null, bool stateRead = false) {
  if (!Current(c)) return;
  string e = r?.error ?? "";
  // Order matters: 401 wins first, and specific error and operation pairs are tested before the
  // generic ones.
  string message = code == 401 ? "Sign in again to use social features."
   : e == "stale_preferences" && operation == "settings" ? "Your privacy changes were not confirmed. Try again."
   : e == "already_in_party" && (operation == "party_accept" || operation == "party_create") ? "You are already in a group. Leave it before joining another."
   : e == "already_in_party" ? "This player is already in another group."
   : e == "not_found" && (operation == "party_accept" || operation == "party_reject") ? "This group invitation is no longer available."
   : e == "stale_revision" || e == "conflict" ? "The group changed. Refreshing..."
   : e == "not_found" ? "Player not found."
   : code == 429 ? "Please wait before trying again."
   : e == "forbidden" || (e == "unavailable" && code == 403) ? "This action is unavailable."
   : "Could not connect. Your changes were not confirmed.";
  if (operation != null) ConfirmOperation(message, false); else readStatus = message;
  if (stateRead) {
   stateFailures = Math.Min(6, stateFailures + 1);
   float delay = code == 429 ? 30 : code == 401 ? 60 : Math.Min(60, 3f * (1 << (stateFailures - 1)));
   stateBackoffUntil = Time.unscaledTime + delay + StatePollDelay() % 1;
   stateAt = stateBackoffUntil;
  } else stateAt = Time.unscaledTime + (code == 429 ? 30 : 2);
 }
 /// <summary>
 /// Unauthenticated. A failed or invalid read sets Config to null, which turns Available off until
 /// a later read succeeds.
 /// </summary>
 static IEnumerator ReadConfig() {
  configuring = true;
  try {
   int code = 0; string text = null;
   yield return Call("GET", "/api/social/config", null, default, (s, t) => { code = s; text = t; }, false);
   Config = code == 200 ? Decode<SocialConfig>(text) : null;
   // A valid config is reread every 5 minutes; otherwise it is retried every minute.
   configAt = Time.unscaledTime + (Config?.v == 1 ? 300 : 60);
   if (!Available) { readStatus = "Social features are temporarily unavailable."; SocialBonuses.Invalidate(); }
  } finally { configuring = false; }
 }
 /// <summary>
 /// The context and cursor are captured when the read starts, so the reply can be checked against
 /// both.
 /// </summary>
 static IEnumerator ReadState() => ReadStateRoutine(model.Capture(), cursor);
 static IEnumerator ReadStateRoutine(SocialContext c, int requestedCursor) {
  if (!Current(c)) yield break;
  reading = true;
  try {
   int code = 0; string text = null;
   yield return Call("GET", "/api/social/state?charId=" + c.charId + "&cursor=" + requestedCursor, null, c, (s, t) => { code = s; text = t; }, true);
   var r = Decode<SocialReply>(text);
   // A reply for a page that is no longer requested is dropped.
   if (!Current(c) || requestedCursor != cursor) yield break; // Current page supersedes this read.
   // An older revision is dropped quietly, with no failure and no backoff.
   if (code == 200 && r != null && r.ok && r.v == 1 && r.accountId == c.accountId && r.serverNow > 0 && SocialClientState.CanonicalState(r.state, c.accountId) && r.state.revision < model.Revision) yield break; // Never write back older replicated state.
   // A success clears the backoff and records which page State now shows.
   if (code != 200 || !Accept(c, r)) Failure(c, r, code, null, true);
   else { stateCursor = requestedCursor; stateFailures = 0; stateBackoffUntil = 0; stateAt = Time.unscaledTime + StatePollDelay(); }
  } finally { if (Current(c)) reading = false; }
 }
 /// <summary>
 /// Drops the reply if a newer profile request started or the key changed. The returned profile
 /// must match the requested id or handle and have a directed bond.
 /// </summary>
 static IEnumerator ReadProfile(SocialContext c, int serial, string key, int accountId, string account) {
  try {
   int code = 0; string text = null; string selector = accountId > 0 ? "accountId=" + accountId : "account=" + UnityWebRequest.EscapeURL(account);
   yield return Call("GET", "/api/social/profile?" + selector, null, c, (s, t) => { code = s; text = t; }, true);
   var r = Decode<SocialReply>(text);
   if (!Current(c) || serial != profileSerial || profileKey != key) yield break;
   if (code == 200 && r != null && r.ok && r.v == 1 && r.accountId == c.accountId && r.serverNow > 0 && SocialClientState.DirectedBond(r.profile) != null && ((accountId > 0 ? r.profile.accountId == accountId : string.Equals(r.profile.account, account, StringComparison.OrdinalIgnoreCase)))) { Profile = AdoptProfile(r.profile, r.serverNow); readStatus = ""; }
   else Failure(c, r, code);
  } finally { if (Current(c) && serial == profileSerial) ProfileLoading = false; }
 }
 /// <summary>
 /// Makes at most two attempts, retrying once after 0.7 s of realtime when there was no response or
 /// a 5xx; any other code stops the loop.
 /// </summary>
 static IEnumerator Mutate(SocialContext c, SocialAction action, int selectedProfileSerial, string selectedProfileKey) {
  try {
   int code = 0; string text = null;
   for (int attempt = 0; attempt < 2; attempt++) {
    if (!Current(c)) yield break;
    yield return Call("POST", "/api/social/action", action, c, (s,t)=>{code=s;text=t;});
    if (!Current(c)) yield break;
    if (attempt == 0 && (code == 0 || (code >= 500 && code <= 599))) yield return new WaitForSecondsRealtime(0.7f); else break;
   }
   var r = Decode<SocialReply>(text);
   // A reply that fails validation reports a failure tagged with the operation.
   if (code != 200 || r == null || !r.ok || r.v != 1 || r.accountId != c.accountId || r.serverNow <= 0 || !SocialClientState.CanonicalState(r.state, c.accountId)) { Failure(c,r,code,action.op); yield break; }
   // Computed before Accept, because Accept's inspection pass can bump profileSerial.
   bool profileRequestCurrent = action.op == "lookup" && selectedProfileSerial == profileSerial && selectedProfileKey == profileKey;
   bool adopted = Accept(c,r);
   // If not adopted, a fresh read is forced at once. If adopted, the action reply is taken as page
   // 0 and paging history is dropped.
   if (!adopted) stateAt = 0; else { cursor = stateCursor = 0; previousCursors.Clear(); }
   // Settings count as confirmed only if the state was adopted and its prefs match what was sent.
   if (action.op == "settings" && (!adopted || !SocialClientState.PreferencesConfirmed(r.state.prefs, action))) { ConfirmOperation("Your privacy changes were not confirmed. Try again.", false); stateAt = 0; yield break; }
   // Blocking records the target, bumps PrivacyRevision and closes the target's open profile.
   if (action.op == "block") { LastBlockedAccountId = action.targetAccountId; PrivacyRevision++; if (Profile?.accountId == action.targetAccountId) CancelProfile(); }
   if (profileRequestCurrent) {
    if (SocialClientState.DirectedBond(r.profile) == null || !(action.targetAccountId > 0 ? r.profile.accountId == action.targetAccountId : string.Equals(r.profile.account, action.account, StringComparison.OrdinalIgnoreCase))) { Failure(c,r,code,action.op); yield break; }
    // An explicit denial in the adopted state overrides the reply's own profile flags.
    if (adopted && SocialClientState.ExplicitInspectionDenied(r.state, r.profile.accountId)) { r.profile.inspectKnown = true; r.profile.inspectAllowed = false; r.profile.equipped = Array.Empty<CharSave.SItem>(); }
    ProfileLoading = false;
    Profile = AdoptProfile(r.profile, r.serverNow);
   }
   // A reject triggers cooling only if the server's invite block ends after its own current time.
   bool inviteCooling = adopted && action.op == "party_reject" && r.inviteBlockedUntil > r.serverNow;
   // Picks a per-op message; ops not listed confirm success with an empty message.
   string confirmation = action.op == "party_invite" ? r.inviteState == "pending" ? "This group invitation is still pending." : r.inviteState == "already_member" ? "This player is already in your group." : "Group invitation sent." : action.op == "party_accept" ? "You joined the group." : action.op == "party_reject" ? inviteCooling ? "Invitation declined. Invitations from this player are blocked for 1 hour." : "Group invitation declined." : action.op == "party_leave" ? "You left the group." : action.op == "report" ? "Report received." : "";
   // Makes the bonus lease due at once, since party membership may have changed.
   ConfirmOperation(confirmation, true); bonusAt = 0;
   // The cooling notice is written to the HUD log once per action id.
   if (inviteCooling && inviteBlockNoticeId != action.id) { inviteBlockNoticeId = action.id; Hud.Log(confirmation, Art.Hex("c9b6f2")); }
   if (action.op == "party_chat") unchecked { ChatConfirmedVersion++; }
  } finally { if (Current(c)) { if (selectedProfileSerial == profileSerial) ProfileLoading = false; mutating = false; PendingEntityId = null; PendingOperation = null; PendingTargetAccountId = 0; } }
 }
 /// <summary>
 /// Captures the context, map, activity nonce and request time before the call, so Apply checks the
 /// lease against what was true at request time. A bad reply, a failed Apply or lost focus drops
 /// the bonus.
 /// </summary>
 static IEnumerator ReadBonus() {
  leasing = true; var c = model.Capture(); string map = World.Map.ToString();
  string requestNonce = Net.SocialActivityNonce; double requestAt = Time.realtimeSinceStartupAsDouble;
  try {
   int code = 0; string text = null;
   yield return Call("GET", "/api/social/bonus?charId=" + c.charId + "&nonce=" + UnityWebRequest.EscapeURL(requestNonce ?? ""), null, c, (s, t) => { code = s; text = t; });
   var r = Decode<SocialReply>(text);
   if (!Current(c)) yield break;
   if (!Application.isFocused) { SocialBonuses.Invalidate(); yield break; }
   if (code == 200 && r != null && r.ok && r.v == 1 && r.accountId == c.accountId && r.serverNow > 0 && r.bonus != null) { if (!SocialBonuses.Apply(r.bonus, c.accountId, c.charId, c.token, c.seat, map, requestAt, requestNonce)) SocialBonuses.Invalidate(); }
   else SocialBonuses.Invalidate();
  } finally { if (Current(c)) leasing = false; }
 }
}
}
