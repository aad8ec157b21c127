/*
 * Keeps one device's push-notification registration in step with the signed-in account and a
 * remote push service, as a single component that persists across scenes. Update runs every frame
 * to bind the current account, then on a quarter-second tick starts at most one request coroutine,
 * in priority order: pending revoke, configuration, preference fetch, preference save,
 * registration, heartbeat. The shared working flag serialises those requests, and a PushContext
 * captured before each request lets replies be dropped if the account or token changed meanwhile.
 * ApplyPolicy pushes the enabled state and categories to the native bridge only when their
 * combined policy string changes. Static members give UI code read-only status and gesture-driven
 * actions.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Jalsafen {
/// <summary>
/// Single live instance: Boot creates the host object, and Awake destroys any second copy.
/// </summary>
public sealed class CorePush : MonoBehaviour {
    /// <summary>
    /// Read by every static member; each falls back to a default answer when it is null.
    /// </summary>
    private static CorePush instance;
    private readonly PushClientState model = new PushClientState();
    private PushNativeState native;
    private PushConfiguration config;
    private PushPreferences cached = new PushPreferences();
    /// <summary>
    /// working is set at the start of each request coroutine and cleared in its finally block, so
    /// early yield break paths also release it and Update can start the next request.
    /// </summary>
    private bool working, paused;
    /// <summary>
    /// Keeps RevokePending true for this session even when writing the persistent revoke flag
    /// failed.
    /// </summary>
    private bool memoryRevoke;
    /// <summary>
    /// Times are in Time.unscaledTime seconds, so they keep advancing while the game is
    /// time-scaled. Setting one to 0 makes that step due on the next tick; for example, nativeAt =
    /// 0 forces ReadNative.
    /// </summary>
    private float nativeAt, configAt, retryAt, heartbeatAt, providerAt, tickAt;
    private float addressRefreshAt;
    /// <summary>
    /// registeredStamp is the nativeStamp that the last successful Register sent, so a mismatch
    /// means the server holds stale device data. appliedPolicy is the last policy string sent to
    /// the bridge, and null forces a reapply.
    /// </summary>
    private string registeredStamp, nativeStamp, appliedPolicy;
    private string status = "Checking notification availability...";
    private PushTap opening;
    /// <summary>
    /// The reward reminder window belongs to one account, so after an account switch
    /// OfferRewardReminder stays false.
    /// </summary>
    private int offerAccount;
    private float offerUntil;
    /// <summary>
    /// These keys are prefixes: the revoke and sequence keys take the installation id, and the
    /// prefs and review keys take the account id.
    /// </summary>
    private const string RevokeKey = "ps_push_revoke_v1_";
    private const string SequenceKey = "ps_push_seq_v1_";
    private const string PrefsKey = "ps_push_prefs_v1_";
    private const string ReviewKey = "ps_push_review_v1_";

    /// <summary>
    /// Fixed UI values that the static members return instead of live state whenever Fixture is
    /// true.
    /// </summary>
    private sealed class UiFixture {
        public bool busy, review, configured = true, ready = true;
        public string permission = "notDetermined";
        public string status = "Choose which notifications you want.";
        public PushPreferences preferences = new PushPreferences();
    }

    private static UiFixture uiFixture;
    private static bool Fixture { get { return false; } }
    /// <summary>
    /// True when the native bridge reports a non-empty platform name.
    /// </summary>
    public static bool Supported { get { return Fixture || PushNativeBridge.Platform.Length > 0; } }
    public static bool Configured { get { return Fixture ? uiFixture.configured : instance && instance.Available; } }
    public static bool PreferencesReady { get { return Fixture ? uiFixture.ready : instance && instance.model.PreferencesReady; } }
    public static bool Busy { get { return Fixture ? uiFixture.busy : instance && instance.working; } }
    public static bool ReviewRequired { get { return Fixture ? uiFixture.review : instance && instance.model.NeedsReview; } }
    public static string Status {
        get {
            if (Fixture) return uiFixture.status;
            if (!instance) return "Notifications are available in the Android and iPhone apps.";
            if (instance.model.Account <= 0) return Online.SignedIn ? "Checking notification availability..." : "Sign in to choose your notification preferences.";
            return instance.status;
        }
    }
    public static PushPreferences Preferences {
        get {
            if (Fixture) return uiFixture.preferences.Copy();
            if (!instance) return new PushPreferences();
            // Before the server preferences arrive, this returns the copy cached on disk for the
            // account, so the UI shows the last saved choices.
            return instance.model.PreferencesReady ? instance.model.Preferences : instance.cached.Copy();
        }
    }
    public static string Permission { get { return Fixture ? uiFixture.permission : instance?.native?.permission ?? "notDetermined"; } }
    public static bool PermissionActionReady {
        get {
            if (Fixture)
                return uiFixture.configured && uiFixture.ready && uiFixture.preferences.Any && !uiFixture.busy && !uiFixture.review;
            // Mirrors the guard in RequestPermissionFromGesture, so the UI enables the button only
            // when that call would act. That method also requires a current session.
            return instance && instance.Available && instance.native.PermissionKnown &&
                instance.model.PreferencesReady && instance.model.Preferences.Any &&
                !instance.model.NeedsReview && PushClientState.ValidScope(instance.model.NotificationScope) &&
                !instance.RevokePending && !instance.working;
        }
    }
    public static bool OfferRewardReminder {
        get {
            // Offers the reminder only when no category is chosen, for the same account, and
            // inside the 180-second window that NoteConfirmedReward opens.
            return instance && instance.Available && instance.model.PreferencesReady &&
                !instance.model.Preferences.Any && instance.offerAccount == instance.model.Account &&
                Time.unscaledTime < instance.offerUntil;
        }
    }

    /// <summary>
    /// config is null until FetchConfig succeeds, so Available stays false before then, or while
    /// the service does not list this platform.
    /// </summary>
    private bool Available { get { return native != null && native.supported && native.configured && native.HasPrivateIdentity && config != null && config.Supports(PushNativeBridge.Platform); } }
    /// <summary>
    /// A captured context still counts only if the model agrees and the live session has the same
    /// account id and token. Every reply is checked this way before its data is used.
    /// </summary>
    private bool Current(PushContext context) {
        return model.Current(context) && Online.SignedIn && !Online.SeatLost && Online.Account != null &&
            Online.Account.id == context.account && Online.Token == context.token;
    }
    private bool RevokePending {
        get {
            if (native == null || !native.HasPrivateIdentity) return false;
            // If PlayerPrefs cannot be read, a revoke is treated as pending, so Update keeps
            // trying Revoke instead of registering.
            try { return memoryRevoke || PlayerPrefs.GetInt(RevokeKey + native.installationId, 0) != 0; }
            catch { return true; }
        }
    }
    /// <summary>
    /// Milliseconds since the Unix epoch, used to time queued taps.
    /// </summary>
    private static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); } }

    public static void Boot() {
        // Does nothing if an instance already exists, the platform is unsupported, or a review or
        // validation mode is active.
        if (instance || !Supported || Online.LocalArtReview || ArtAssets.ValidationMode) return;
        GameObject host = new GameObject("Push notifications");
        DontDestroyOnLoad(host); instance = host.AddComponent<CorePush>();
    }
    void Awake() {
        if (instance && instance != this) { Destroy(gameObject); return; }
        instance = this;
        // On failure native stays null, so Available and RevokePending stay false and Update skips
        // the account-bound branch.
        if (!PushNativeBridge.Initialize()) { status = "Notifications are not configured in this build."; return; }
        ReadNative();
        // Starts with no scope and notifications disabled until this account's scope and policy
        // are established.
        PushNativeBridge.Scope("");
        PushNativeBridge.Disable();
    }
    /// <summary>
    /// On resume, nativeAt and tickAt are zeroed so the next frame re-reads native state at once.
    /// </summary>
    void OnApplicationPause(bool value) { paused = value; if (!value) { nativeAt = 0; tickAt = 0; } }
    void ReadNative() {
        nativeAt = Time.unscaledTime + 2f;
        native = PushNativeBridge.State();
        // Joins every device field that registration sends. Any change, such as a new token or a
        // new permission, differs from registeredStamp and leads Update to call Register.
        nativeStamp = native == null ? "" : native.installationId + "|" + native.provider + "|" + native.addressKind +
            "|" + native.permission + "|" + native.token + "|" + native.build;
        string raw = PushNativeBridge.ConsumeTap();
        // Empty taps and taps over 2048 characters are ignored. A tap that fails to decode is
        // dropped.
        if (string.IsNullOrEmpty(raw) || raw.Length > 2048) return;
        PushTap tap = Decode<PushTap>(raw);
        if (tap != null) model.QueueTap(tap, Now);
    }
    void Update() {
        if (Online.LocalArtReview || ArtAssets.ValidationMode) return;
        // Account 0 stands for signed out or a lost seat.
        int account = Online.SignedIn && Online.Account != null && !Online.SeatLost ? Online.Account.id : 0;
        PushContext previous = model.Capture();
        // Bind reports an account or token change. The previous account's installation is then
        // queued for revoke, and the stamps, cache and native policy are reset for the new
        // binding.
        if (model.Bind(account, account > 0 ? Online.Token : null)) {
            if (previous.account > 0) QueueRevoke();
            registeredStamp = appliedPolicy = null;
            cached = LoadCached(account);
            // A review flag saved by Failure after a preferences conflict survives a restart.
            if (account > 0 && PlayerPrefs.GetInt(ReviewKey + account.ToString(), 0) != 0)
                model.RequireReview();
            PushNativeBridge.Disable();
        }
        // Binding above runs every frame, while the rest is throttled to one pass per 0.25 seconds
        // and skipped while paused.
        if (paused || Time.unscaledTime < tickAt) return;
        tickAt = Time.unscaledTime + 0.25f;
        if (Time.unscaledTime >= nativeAt) ReadNative();
        // Each branch that starts a coroutine returns at once, so only one request runs per tick
        // and TryNavigate waits until nothing was started.
        if (!working && Time.unscaledTime >= retryAt) {
            if (RevokePending) { StartCoroutine(Revoke()); return; }
            if (Time.unscaledTime >= configAt) { StartCoroutine(FetchConfig()); return; }
            if (model.Account > 0 && native != null && native.HasPrivateIdentity) {
                if (!model.PreferencesReady) { StartCoroutine(FetchPreferences()); return; }
                if (model.Dirty) { StartCoroutine(SavePreferences()); return; }
                ApplyPolicy();
                // Without a valid scope the device registers first. With permission not granted,
                // it registers only when device data changed, so the server learns the permission
                // state. With permission granted but no valid token, it asks the provider for one
                // at most every 30 seconds. Otherwise it re-registers on a changed stamp or sends
                // a heartbeat when one is due.
                if (!model.NeedsReview && Available && model.Preferences.Any && native.PermissionKnown) {
                    if (!PushClientState.ValidScope(model.NotificationScope)) {
                        StartCoroutine(Register()); return;
                    } else if (!native.PermissionGranted) {
                        if (registeredStamp != nativeStamp) { StartCoroutine(Register()); return; }
                    } else if (!native.ValidToken) {
                        if (Time.unscaledTime >= providerAt) {
                            providerAt = Time.unscaledTime + 30f;
                            PushNativeBridge.Register();
                            // Forces a native re-read on the next tick to pick up the token.
                            nativeAt = 0;
                        }
                    } else if (registeredStamp != nativeStamp) { StartCoroutine(Register()); return; }
                    else if (Time.unscaledTime >= heartbeatAt) { StartCoroutine(Heartbeat()); return; }
                }
            }
        }
        // Reached only on ticks where no request was started.
        TryNavigate();
    }
    void ApplyPolicy() {
        PushPreferences prefs = model.Preferences;
        // Notifications are enabled only when all conditions hold, including a current session, no
        // pending revoke or review, and at least one chosen category.
        bool enable = Available && Current(model.Capture()) && model.PreferencesReady && !model.NeedsReview && !RevokePending && prefs.Any &&
            PushClientState.ValidScope(model.NotificationScope);
        // Any change in account, enable state or category flips this string and causes exactly one
        // new bridge call. An unchanged string returns early.
        string policy = model.Account + ":" + enable + ":" + prefs.rewards + ":" + prefs.returns + ":" + prefs.news;
        if (policy == appliedPolicy) return;
        appliedPolicy = policy;
        // If the bridge rejects the scope, local scope is cleared and notifications are disabled.
        // appliedPolicy is already set, so this is not retried until something resets it.
        if (enable && !PushNativeBridge.Scope(model.NotificationScope)) {
            model.ClearScope();
            PushNativeBridge.Disable();
            status = "Notifications are not configured in this build.";
            return;
        }
        // When disabling, Disable runs before the policy is sent.
        if (!enable) PushNativeBridge.Disable();
        PushNativeBridge.Policy(enable, prefs);
    }
    /// <summary>
    /// Returns false with no current session, before preferences load, on null input, or when the
    /// model rejects the edit. Without a working configuration, only edits that withdraw categories
    /// are allowed, so users can still turn alerts off.
    /// </summary>
    public static bool EditPreferences(PushPreferences value) {
        if (Fixture) {
            if (!uiFixture.ready || value == null) return false;
            uiFixture.preferences = value.Normalized();
            uiFixture.review = false;
            return true;
        }
        if (!instance || !instance.Current(instance.model.Capture()) ||
            !instance.model.PreferencesReady || value == null) return false;
        PushPreferences next = value.Normalized();
        if (!instance.Available && !next.IsWithdrawalOf(instance.model.Preferences)) {
            instance.status = "Notifications are not configured in this build.";
            return false;
        }
        if (!instance.model.Edit(next)) return false;
        // The accepted choice is cached to disk at once, and retryAt is cleared so an earlier
        // failure backoff does not delay the save.
        instance.cached = next.Copy(); instance.SaveCached();
        instance.retryAt = 0;
        try {
            // Marks the reward offer as used for this account, so NoteConfirmedReward will not
            // open the reminder after the user has chosen. A storage error is ignored.
            PlayerPrefs.SetInt("ps_push_reward_offer_v1_" + instance.model.Account.ToString(), 1); PlayerPrefs.Save();
        } catch {}
        // Clearing appliedPolicy makes ApplyPolicy send the new categories to the bridge even when
        // its inputs look unchanged.
        instance.appliedPolicy = null; instance.ApplyPolicy();
        instance.status = "Saving notification choices...";
        return true;
    }
    /// <summary>
    /// Must be called from a user gesture. When permission is already denied or granted, it opens
    /// system settings instead of showing a prompt.
    /// </summary>
    public static void RequestPermissionFromGesture() {
        if (Fixture) {
            if (PermissionActionReady) uiFixture.permission = "authorized";
            return;
        }
        if (!instance || !instance.Current(instance.model.Capture()) || !instance.Available ||
            !instance.native.PermissionKnown || !instance.model.PreferencesReady || !instance.model.Preferences.Any ||
            instance.model.NeedsReview || instance.RevokePending || !PushClientState.ValidScope(instance.model.NotificationScope)) return;
        // Applies scope and policy before the prompt, so a granted permission finds the right
        // categories in place.
        instance.ApplyPolicy();
        if (instance.native.permission == "denied" || instance.native.PermissionGranted)
            PushNativeBridge.OpenSettingsFromGesture();
        else PushNativeBridge.RequestPermissionFromGesture();
        // Re-reads native state on the next tick to pick up the new permission.
        instance.nativeAt = 0;
    }
    /// <summary>
    /// Re-submits the shown preferences as an edit, which on a successful save clears the review
    /// requirement.
    /// </summary>
    public static void ConfirmPreferencesFromGesture() {
        if (!ReviewRequired || !PreferencesReady || Busy) return;
        EditPreferences(Preferences);
    }
    /// <summary>
    /// Opens the 180-second reminder window once per account, and only while no category is
    /// selected. If PlayerPrefs fails, no window is opened.
    /// </summary>
    public static void NoteConfirmedReward() {
        if (!instance || !instance.Current(instance.model.Capture()) || !instance.Available ||
            !instance.model.PreferencesReady || instance.model.Preferences.Any) return;
        string key = "ps_push_reward_offer_v1_" + instance.model.Account.ToString();
        try { if (PlayerPrefs.GetInt(key, 0) != 0) return; PlayerPrefs.SetInt(key, 1); PlayerPrefs.Save(); }
        catch { return; }
        instance.offerAccount = instance.model.Account;
        instance.offerUntil = Time.unscaledTime + 180f;
    }
    public static void DismissRewardReminder() { if (instance) instance.offerUntil = 0; }
    /// <summary>
    /// Queues the revoke while the installation identity is still known, then unbinds the account
    /// and clears cached choices.
    /// </summary>
    public static void BeforeLogout() {
        if (!instance) return;
        instance.QueueRevoke();
        instance.model.Bind(0, null); instance.cached = new PushPreferences(); instance.registeredStamp = null;
    }
    /// <summary>
    /// Local scope and native delivery stop at once. The server revoke is stored per installation,
    /// so Update retries it even after a restart.
    /// </summary>
    void QueueRevoke() {
        model.ClearScope();
        PushNativeBridge.Scope("");
        PushNativeBridge.Disable();
        if (native == null || !native.HasPrivateIdentity) return;
        memoryRevoke = true;
        try { PlayerPrefs.SetInt(RevokeKey + native.installationId, 1); PlayerPrefs.Save(); }
        catch { status = "Notifications disabled here. Server cleanup will retry."; }
        // Makes the revoke run on the next tick and forces the policy to be re-sent.
        retryAt = 0; appliedPolicy = null;
    }
    /// <summary>
    /// The sequence is stored per installation and saved before use, so no number is reused after a
    /// restart. Storage exceptions propagate to NewProof.
    /// </summary>
    int Sequence() {
        int next = PushClientState.NextSequence(PlayerPrefs.GetInt(SequenceKey + native.installationId, 0));
        PlayerPrefs.SetInt(SequenceKey + native.installationId, next); PlayerPrefs.Save(); return next;
    }
    /// <summary>
    /// On a storage failure it disables notifications, backs off 300 seconds and returns null.
    /// Every caller then stops without sending.
    /// </summary>
    Proof NewProof() {
        try {
            return new Proof { seq = Sequence(), installationId = native.installationId, installationSecret = native.installationSecret };
        } catch {
            model.ClearScope();
            appliedPolicy = null;
            PushNativeBridge.Disable();
            retryAt = Time.unscaledTime + 300f;
            status = "Notification device settings could not be saved. Please retry.";
            return null;
        }
    }
    PushPreferences LoadCached(int account) {
        // Signed-out, missing, unreadable or invalid cache entries all give default preferences.
        if (account <= 0) return new PushPreferences();
        try { return (Decode<PushPreferences>(PlayerPrefs.GetString(PrefsKey + account.ToString(), "")) ?? new PushPreferences()).Normalized(); }
        catch { return new PushPreferences(); }
    }
    void SaveCached() {
        if (model.Account <= 0) return;
        try { PlayerPrefs.SetString(PrefsKey + model.Account.ToString(), JsonUtility.ToJson(model.Preferences)); PlayerPrefs.Save(); }
        catch {}
    }
    static T Decode<T>(string json) where T : class {
        // Empty input, input over 32768 characters and invalid JSON all give null.
        if (string.IsNullOrEmpty(json) || json.Length > 32768) return null;
        try { return JsonUtility.FromJson<T>(json); } catch { return null; }
    }
    /// <summary>
    /// Accepts a scope only for a current context and the same installation that made the request.
    /// If the bridge rejects the scope, it rolls back and disables notifications.
    /// </summary>
    bool AcceptScope(PushContext context, string installation, string scope) {
        if (!Current(context) || native == null || native.installationId != installation ||
            !model.SetScope(context, scope)) return false;
        if (!PushNativeBridge.Scope(scope)) {
            model.ClearScope();
            PushNativeBridge.Disable();
            return false;
        }
        appliedPolicy = null; return true;
    }
    /// <summary>
    /// One reply shape shared by all endpoints. Fields missing from the JSON keep their defaults.
    /// </summary>
    [Serializable] class Reply {
        public bool ok, registered, enabled; public string error, consentVersion, permission, notificationScope; public int v, accountId, preferencesRevision;
        public PushPreferences preferences;
    }
    /// <summary>
    /// Installation credentials plus a sequence number attached to each device request. The derived
    /// request types add their fields to this.
    /// </summary>
    [Serializable] class Proof { public int v = 1; public int seq; public string installationId, installationSecret; }
    [Serializable] class Registration : Proof { public string platform, provider, addressKind, token, permission, lang, timeZone, appVersion; public int build; }
    [Serializable] class PreferencesRequest : Proof { public PushPreferences preferences; public int preferencesRevision; public string consentVersion = "push-v1"; }
    [Serializable] class HeartbeatRequest : Proof { public string timeZone, lang; public bool foreground = true; }
    [Serializable] class OpenRequest { public int v = 1; public string deliveryId; }
    /// <summary>
    /// Sends JSON only when a body is given and a bearer header only when a token is given. Uses a
    /// 12-second timeout and hands the status code and raw text to done.
    /// </summary>
    IEnumerator Call(string method, string path, object body, string accountToken, Action<int, string> done) {
        using (UnityWebRequest r = new UnityWebRequest("https://game.example" + path, method)) {
            r.downloadHandler = new DownloadHandlerBuffer(); r.timeout = 12;
            if (body != null) { r.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonUtility.ToJson(body))); r.SetRequestHeader("Content-Type", "application/json"); }
            if (!string.IsNullOrEmpty(accountToken)) r.SetRequestHeader("Authorization", "Bearer " + accountToken);
            // done runs before the using block disposes the request, while its text can still be
            // read.
            yield return r.SendWebRequest(); done((int)r.responseCode, r.downloadHandler.text);
        }
    }
    /// <summary>
    /// Replies for a stale context are ignored entirely. A 429 backs off 300 seconds and every
    /// other failure 30 seconds.
    /// </summary>
    void Failure(int code, Reply reply, PushContext context) {
        if (!Current(context)) return;
        if (reply?.error == "preferences_changed") {
            // A server conflict forces review, disables alerts, and saves the review flag so it
            // survives a restart.
            model.ConflictingPreferences(context);
            appliedPolicy = null; PushNativeBridge.Disable();
            try { PlayerPrefs.SetInt(ReviewKey + context.account.ToString(), 1); PlayerPrefs.Save(); }
            catch {}
            status = "Choices changed on another device. Review them before enabling alerts.";
        } else if (code == 401) status = "Sign in again to manage notifications.";
        else status = "Notification service unavailable. Check your saved choices before retrying.";
        retryAt = Time.unscaledTime + (code == 429 ? 300 : 30);
    }
    /// <summary>
    /// A non-200 reply or unreadable JSON leaves config null and retries after 60 seconds. A good
    /// config is refreshed after 900 seconds.
    /// </summary>
    IEnumerator FetchConfig() {
        working = true;
        try {
            int code = 0; string text = null;
            yield return Call("GET", "/api/push/config", null, null, (c, t) => { code = c; text = t; });
            config = code == 200 ? Decode<PushConfiguration>(text) : null;
            configAt = Time.unscaledTime + (config != null ? 900 : 60);
            status = Available ? "Choose which notifications you want." : "Notifications are not configured in this build.";
            appliedPolicy = null; ApplyPolicy();
        } finally { working = false; }
    }
    IEnumerator FetchPreferences() {
        // Context and installation are captured before the request, so the reply is judged against
        // the state that asked for it.
        working = true; PushContext context = model.Capture(); string installation = native.installationId;
        try {
            int code = 0; string text = null;
            yield return Call("GET", "/api/push/preferences?installationId=" + UnityWebRequest.EscapeURL(native.installationId), null, context.token, (c, t) => { code = c; text = t; });
            Reply reply = Decode<Reply>(text);
            // The reply belongs to another account, so the session account is refreshed and the
            // fetch retried after 2 seconds without applying anything.
            if (code == 200 && reply != null && reply.ok && reply.v == 1 && Current(context) &&
                reply.accountId > 0 && reply.accountId != context.account) {
                Online.RefreshAccount(); retryAt = Time.unscaledTime + 2f;
                yield break;
            }
            // The consent version must match the push-v1 value that PreferencesRequest sends.
            if (code == 200 && reply != null && reply.ok && reply.v == 1 && Current(context) && reply.accountId == context.account &&
                reply.consentVersion == "push-v1" &&
                model.ApplyPreferences(context, reply.preferences, reply.preferencesRevision)) {
                if (PushClientState.ValidScope(reply.notificationScope))
                    AcceptScope(context, installation, reply.notificationScope);
                // On success the server copy replaces the disk cache.
                cached = model.Preferences; SaveCached();
                status = model.NeedsReview ? "Choices changed on another device. Review them before enabling alerts." :
                    Available ? "Your notification choices are saved." :
                    "Notifications are not configured in this build.";
                appliedPolicy = null;
            } else Failure(code, reply, context);
        } finally { working = false; }
    }
    IEnumerator SavePreferences() {
        // sent and the current revision go with the request. A server-side change since that
        // revision comes back as preferences_changed, which Failure handles.
        working = true; PushContext context = model.Capture(); PushPreferences sent = model.Preferences;
        try {
            Proof proof = NewProof();
            if (proof == null) yield break;
            PreferencesRequest body = new PreferencesRequest {
                seq = proof.seq, installationId = proof.installationId, installationSecret = proof.installationSecret, preferences = sent,
                preferencesRevision = model.PreferencesRevision
            };
            int code = 0; string text = null;
            yield return Call("PUT", "/api/push/preferences", body, context.token, (c, t) => { code = c; text = t; });
            Reply reply = Decode<Reply>(text);
            if (code == 200 && reply != null && reply.ok && reply.v == 1 && Current(context) && reply.accountId == context.account &&
                model.AcknowledgeRevision(context, reply.preferencesRevision)) {
                AcceptScope(context, proof.installationId, reply.notificationScope);
                if (model.ApplyPreferences(context, reply.preferences, reply.preferencesRevision)) {
                    cached = model.Preferences; SaveCached();
                    status = "Your notification choices are saved.";
                    // The saved review flag is removed only after the server preferences were
                    // applied.
                    try { PlayerPrefs.DeleteKey(ReviewKey + context.account.ToString()); PlayerPrefs.Save(); }
                    catch {}
                }
                // Clearing registeredStamp makes Update register again with the new scope and
                // choices.
                registeredStamp = null; appliedPolicy = null;
            } else Failure(code, reply, context);
        } finally { working = false; }
    }
    IEnumerator Register() {
        // stamp records the device data being sent. A reply counts only if nativeStamp is
        // unchanged when it arrives; otherwise Update registers again.
        working = true; PushContext context = model.Capture(); string stamp = nativeStamp;
        try {
            // A build value that cannot be parsed stops registration and retries after 60 seconds.
            if (!PushClientState.TryBuildNumber(native.build, out int build)) {
                status = "Notifications are not configured in this build.";
                retryAt = Time.unscaledTime + 60f;
                yield break;
            }
            Proof proof = NewProof();
            if (proof == null) yield break;
            Registration body = new Registration {
                seq = proof.seq, installationId = proof.installationId, installationSecret = proof.installationSecret,
                platform = PushNativeBridge.Platform, provider = native.provider, addressKind = native.addressKind, token = native.PermissionGranted && native.ValidToken ? native.token : "", permission = native.permission,
                lang = Loc.Pt ? "pt" : "en", timeZone = native.timezone, appVersion = Application.version, build = build
            };
            int code = 0; string text = null;
            yield return Call("POST", "/api/push/register", body, context.token, (c, t) => { code = c; text = t; });
            Reply reply = Decode<Reply>(text);
            if (code == 200 && reply != null && reply.ok && reply.v == 1 && reply.accountId == context.account && Current(context) && stamp == nativeStamp) {
                // A scope the bridge rejects is handled like a 503, giving a 30-second backoff.
                if (!AcceptScope(context, proof.installationId, reply.notificationScope)) {
                    Failure(503, null, context);
                    yield break;
                }
                // The heartbeat interval is at least 300 seconds: a configured 120 gives 300,
                // while 600 stays 600.
                registeredStamp = stamp; heartbeatAt = Time.unscaledTime + Math.Max(300, config?.heartbeatSeconds ?? 300);
                status = !native.PermissionGranted ? "Choices saved. Enable notifications in your device settings." :
                    reply.registered && reply.enabled && config.Sends(PushNativeBridge.Platform) ?
                    "Notifications enabled for your selected categories." : "Your notification choices are saved.";
            } else Failure(code, reply, context);
        } finally { working = false; }
    }
    /// <summary>
    /// If the server reports the device as unregistered, it asks the provider for a fresh address.
    /// It does so at most every 300 seconds and forces re-registration.
    /// </summary>
    IEnumerator Heartbeat() {
        working = true; PushContext context = model.Capture();
        try {
            Proof proof = NewProof();
            if (proof == null) yield break;
            HeartbeatRequest body = new HeartbeatRequest {
                seq = proof.seq, installationId = proof.installationId, installationSecret = proof.installationSecret,
                lang = Loc.Pt ? "pt" : "en", timeZone = native.timezone
            };
            int code = 0; string text = null;
            yield return Call("POST", "/api/push/heartbeat", body, context.token, (c, t) => { code = c; text = t; });
            Reply reply = Decode<Reply>(text);
            if (code != 200 || reply == null || !reply.ok) Failure(code, reply, context);
            else if (reply.v == 1 && reply.accountId == context.account && Current(context) &&
                proof.installationId == native.installationId && !reply.registered &&
                Time.unscaledTime >= addressRefreshAt) {
                addressRefreshAt = providerAt = Time.unscaledTime + 300f;
                registeredStamp = null; PushNativeBridge.RefreshAddress(); nativeAt = 0;
                status = "Refreshing the notification connection...";
            }
            // The next heartbeat is scheduled after both success and failure.
            heartbeatAt = Time.unscaledTime + Math.Max(300, config?.heartbeatSeconds ?? 300);
        } finally { working = false; }
    }
    /// <summary>
    /// Sends only the installation proof without an account token, so a revoke still works after
    /// sign-out. Success clears both revoke flags, and failure retries after 30 seconds.
    /// </summary>
    IEnumerator Revoke() {
        working = true;
        try {
            Proof proof = NewProof();
            if (proof == null) yield break;
            int code = 0; string text = null;
            yield return Call("POST", "/api/push/revoke", proof, null, (c, t) => { code = c; text = t; });
            Reply reply = Decode<Reply>(text);
            if (code == 200 && reply != null && reply.ok) {
                memoryRevoke = false; registeredStamp = null;
                try { PlayerPrefs.DeleteKey(RevokeKey + proof.installationId); PlayerPrefs.Save(); }
                catch {}
            }
            else { retryAt = Time.unscaledTime + 30f; status = "Notifications disabled here. Server cleanup will retry."; }
        } finally { working = false; }
    }
    void TryNavigate() {
        // Taps are acted on only when gameplay and HUD allow navigation. PendingTap is still
        // called with the ready flag either way.
        bool ready = Current(model.Capture()) && Player.I && !Player.I.dead && !Player.I.InCombat && !Game.ChoosingClass &&
            !Game.Traveling && Hud.I && !Hud.BlockingInput;
        PushTap tap = model.PendingTap(Now, ready);
        if (tap == null || working || opening != null) return;
        // If the HUD cannot open the activities tab, the tap stays pending for a later tick.
        if (tap.ps_route == "activities" && !Hud.I.OpenActivitiesFromPush(tap.ps_tab, tap.ps_index)) return;
        // opening blocks a second tap until RecordOpen finishes. The open report's response is
        // ignored.
        model.Opened(tap); opening = tap; StartCoroutine(RecordOpen(tap, model.Capture()));
    }
    IEnumerator RecordOpen(PushTap tap, PushContext context) {
        working = true;
        try { yield return Call("POST", "/api/push/open",
                new OpenRequest { deliveryId = tap.ps_id }, context.token, (code, text) => { }); }
        finally { opening = null; working = false; }
    }
}
}
