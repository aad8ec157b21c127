/*
 * Holds push-notification client data: a snapshot of native device facts with its validity checks,
 * the payload of a tapped notification, and the per-account state that gates preference writes and
 * tap navigation. PushClientState is bound to one account and token at a time, and every rebind
 * bumps a generation. Callers capture a PushContext before asynchronous work and hand it back so
 * that results from an older binding are dropped. Local edits bump a separate counter so replies
 * about older edits are rejected, while acknowledged revisions only move forward. Taps are queued,
 * checked against the current scope and expiry, and remembered for a while once opened.
 */
using System;
using System.Collections.Generic;
#pragma warning disable 0649
using System.Text.RegularExpressions;
using UnityEngine;

namespace Jalsafen {
    // Native device facts live here; preference names, default shape, and the
    // server's notification contract live in PushState.cs.
    [Serializable] public sealed class PushNativeState {
        public bool supported;
        public bool configured;
        public bool enabled;
        public bool rewards;
        public bool returns;
        public bool news;
        public string permission;     // authorized, denied, notDetermined, provisional
        public string provider;       // apns, fcm
        public string addressKind;    // token, fid
        public string token;
        public string installationId;
        public string installationSecret;
        public string timezone;
        public string lastError;
        public string build;
        public string notificationScope;
        /// <summary>
        /// Accepts 32 hex digits, either bare or in 8-4-4-4-12 hyphen groups. \A and \z anchor the
        /// whole string, so a trailing newline fails.
        /// </summary>
        static readonly Regex Id = new Regex(@"\A(?:[a-fA-F0-9]{32}|[a-fA-F0-9]{8}(?:-[a-fA-F0-9]{4}){3}-[a-fA-F0-9]{12})\z");
        /// <summary>
        /// Exactly 64 lowercase hex digits.
        /// </summary>
        static readonly Regex Secret = new Regex(@"\A[a-f0-9]{64}\z");
        /// <summary>
        /// Null id or secret is tested as an empty string and therefore fails instead of throwing.
        /// </summary>
        public bool HasPrivateIdentity => supported && Id.IsMatch(installationId ?? "") && Secret.IsMatch(installationSecret ?? "");
        public bool PermissionGranted => permission == "authorized" || permission == "provisional";
        /// <summary>
        /// False for null or any value outside the four listed.
        /// </summary>
        public bool PermissionKnown => PermissionGranted || permission == "denied" || permission == "notDetermined";
        public bool ValidToken {
            get {
                // Checks shared by every provider: non-empty, at most 4096 chars, no CR, LF or
                // NUL.
                if (string.IsNullOrEmpty(token) || token.Length > 4096 || token.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0) return false;
                // Example: a 64-char hex token passes; a 63-char token fails on odd length.
                if (provider == "apns") return addressKind == "token" && token.Length >= 32 && token.Length <= 512 && token.Length % 2 == 0 && Regex.IsMatch(token, @"\A[0-9a-fA-F]+\z");
                // No character-set check beyond the shared one, only a minimum length of 20.
                if (provider == "fcm") return (addressKind == "token" || addressKind == "fid") && token.Length >= 20;
                // Null or unknown providers are rejected.
                return false;
            }
        }
    }

    [Serializable] public sealed class PushTap {
        public string ps_v, ps_id, ps_route, ps_tab, ps_category, ps_scope;
        public int ps_index;
        public long ps_exp;
        static readonly Regex Idp = new Regex(@"\A[a-f0-9]{32}\z");
        /// <summary>
        /// Expiry must be after now and at most 21600000 ahead, in the same unit as now. Valid
        /// routes: "home" needs an empty tab and index 0. "activities" with "today" allows index
        /// 0..5, with "attendance" allows 0..28, and with an empty tab needs index 0. Any other
        /// route or tab fails.
        /// </summary>
        public bool Valid(long now) {
            return ps_v == "1" && Idp.IsMatch(ps_id ?? "") && PushClientState.ValidScope(ps_scope) && ps_exp > now && ps_exp <= now + 21600000 &&
                (ps_category is "rewards" or "returns" or "news") &&
                (ps_route == "home" ? string.IsNullOrEmpty(ps_tab) && ps_index == 0 :
                ps_route == "activities" && ps_tab == "today" ? ps_index >= 0 && ps_index <= 5 : ps_route == "activities" && ps_tab == "attendance" ? ps_index >= 0 && ps_index <= 28 : ps_route == "activities" && string.IsNullOrEmpty(ps_tab) && ps_index == 0);
        }
    }

    /// <summary>
    /// Snapshot of the binding and edit counter. The token is internal, so code outside the
    /// assembly cannot read it back.
    /// </summary>
    public readonly struct PushContext {
        public readonly int account, generation, edit;
        internal readonly string token;
        public PushContext(int account, int generation, int edit, string token) { this.account = account; this.generation = generation; this.edit = edit; this.token = token; }
    }

    // One identity only.  Server-confirmed preferences are adopted for the
    // bound account, and local preference edits advance a separate counter.
    public sealed class PushClientState {
        int account, generation, edit, preferencesRevision;
        string token, notificationScope = "";
        PushPreferences preferences = new PushPreferences();
        /// <summary>
        /// Together with openedOrder, remembers at most 32 opened tap ids, oldest evicted first.
        /// </summary>
        readonly HashSet<string> opened = new HashSet<string>();
        readonly Queue<string> openedOrder = new Queue<string>();
        PushTap pendingTap;
        long tapReceived;
        public int Account => account;
        public int PreferencesRevision => preferencesRevision;
        public bool PreferencesReady { get; private set; }
        public bool Dirty { get; private set; }
        public bool NeedsReview { get; private set; }
        public string NotificationScope => notificationScope;
        /// <summary>
        /// Hands out a copy so callers cannot change stored preferences without going through Edit.
        /// </summary>
        public PushPreferences Preferences => preferences.Copy();
        public PushContext Capture() => new PushContext(account, generation, edit, token);
        /// <summary>
        /// The edit count is ignored here, so revision acknowledgements still apply after a local
        /// edit; only ApplyPreferences also compares edit.
        /// </summary>
        public bool Current(PushContext c) => account > 0 && c.account == account && c.generation == generation && c.token == token;
        public bool Bind(int nextAccount, string nextToken) {
            // An invalid account or empty token collapses to the unbound pair (0, null), so
            // Bind(5, "") behaves like Bind(0, null).
            if (nextAccount <= 0 || string.IsNullOrEmpty(nextToken)) { nextAccount = 0; nextToken = null; }
            // Rebinding to the same pair changes nothing, so contexts captured earlier stay
            // current.
            if (account == nextAccount && token == nextToken) return false;
            // A pending tap survives only the move from unbound to bound; leaving a bound account
            // drops it.
            if (account > 0) pendingTap = null;
            // The generation bump makes every earlier context fail Current. Preferences must be
            // adopted again before Edit is allowed.
            account = nextAccount; token = nextToken; generation++; edit = 0; preferencesRevision = 0; Dirty = NeedsReview = PreferencesReady = false;
            preferences = new PushPreferences(); notificationScope = "";
            return true;
        }
        // `revision` is the native acknowledgement number: store revision for
        // a successful write, or the current server revision (conflict /
        // stopped account).  It advances past a failed replay instead of
        // trapping behind it, while edit below still rejects obsolete user
        // intent.
        public bool ApplyPreferences(PushContext context, PushPreferences canonical, int revision) {
            // Example: a context captured at edit 2 is rejected if the user has since edited (edit
            // 3). A revision equal to the stored one is accepted, a lower one is not.
            if (!Current(context) || context.edit != edit || canonical == null || revision < preferencesRevision) return false;
            preferences = canonical.Normalized();
            preferencesRevision = revision;
            PreferencesReady = true;
            Dirty = false;
            return true;
        }
        /// <summary>
        /// Moves the revision forward without touching preferences, Dirty or the edit check.
        /// </summary>
        public bool AcknowledgeRevision(PushContext context, int revision) {
            if (!Current(context) || revision < preferencesRevision) return false;
            preferencesRevision = revision;
            return true;
        }
        public static bool ValidScope(string value) => Regex.IsMatch(value ?? "", @"\A[a-f0-9]{64}\z");
        public bool SetScope(PushContext context, string scope) {
            if (!Current(context) || !ValidScope(scope)) return false;
            notificationScope = scope;
            // A queued tap from another scope is dropped as soon as the scope changes.
            if (pendingTap != null && pendingTap.ps_scope != scope) pendingTap = null;
            return true;
        }
        public void ClearScope() { notificationScope = ""; pendingTap = null; }
        /// <summary>
        /// No context is taken: the edit applies to whatever is bound now. Incrementing edit makes
        /// in-flight replies for older edits fail ApplyPreferences.
        /// </summary>
        public bool Edit(PushPreferences choices) {
            if (account <= 0 || !PreferencesReady || choices == null) return false;
            preferences = choices.Normalized();
            edit++;
            Dirty = true;
            NeedsReview = false;
            return true;
        }
        public void RequireReview() { NeedsReview = true; }
        // Another installation record with unmatched preferences proves the
        // installation is registered, while this local preference edit must
        // stop before it can replace the other record or restore its token.
        public void ConflictingPreferences(PushContext context) {
            // Blocks further edits until ApplyPreferences sets PreferencesReady again. The edit
            // bump rejects replies already in flight.
            if (!Current(context)) return;
            preferences = new PushPreferences();
            PreferencesReady = Dirty = false;
            edit++;
            NeedsReview = true;
            ClearScope();
        }
        public bool QueueTap(PushTap tap, long now) {
            // Already-opened ids are refused. The scope is compared only once a valid scope is
            // known; otherwise it is checked again in PendingTap. A new tap replaces any queued
            // one.
            if (tap == null || !tap.Valid(now) || opened.Contains(tap.ps_id) || (ValidScope(notificationScope) && tap.ps_scope != notificationScope)) return false;
            pendingTap = tap; tapReceived = now; return true;
        }
        public PushTap PendingTap(long now, bool authenticatedHeroReady) {
            if (pendingTap == null) return null;
            // Rechecked on every poll: a tap queued more than 900000 ago, in the unit of now, is
            // discarded.
            if (!pendingTap.Valid(now) || now - tapReceived > 900000) { pendingTap = null; return null; }
            // The activation scope is write-only ordering state; its value
            // never becomes a navigable destination.  A mismatch therefore
            // drops the tap.
            if (ValidScope(notificationScope) && pendingTap.ps_scope != notificationScope) { pendingTap = null; return null; }
            // Returns null without dropping the tap while the hero is not ready, the account is
            // unbound or no scope is known, so a later poll can still deliver it.
            return authenticatedHeroReady && account > 0 && ValidScope(notificationScope) ? pendingTap : null;
        }
        public void Opened(PushTap tap) {
            // Reference equality: only the exact instance PendingTap handed out counts, not a copy
            // with the same id.
            if (tap == null || !ReferenceEquals(pendingTap, tap)) return;
            if (opened.Add(tap.ps_id)) openedOrder.Enqueue(tap.ps_id);
            while (openedOrder.Count > 32) opened.Remove(openedOrder.Dequeue());
            pendingTap = null;
        }
        // Ordering barrier for device mutations; exhaustion is an explicit
        // fault.
        public static int NextSequence(int previous) {
            // Example: NextSequence(0) returns 1. A negative value or int.MaxValue throws instead
            // of wrapping to a negative.
            if (previous < 0 || previous == int.MaxValue) throw new InvalidOperationException("Installation operation counter unavailable.");
            return previous + 1;
        }
        public static bool TryBuildNumber(string value, out int number) {
            number = 0;
            // NumberStyles.None rejects signs, spaces and separators. "0" fails the > 0 test, and
            // "2147483648" fits 10 chars but overflows, so it returns false.
            return !string.IsNullOrEmpty(value) && value.Length <= 10 && int.TryParse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out number) && number > 0;
        }
    }

    static class PushNativeBridge {
        public static string Platform => "";

        public static bool Initialize() { try { return false; } catch { return false; } }
        public static PushNativeState State() {
            try {
                var json = (string)null;
                return string.IsNullOrEmpty(json) || json.Length > 16384 ? null : JsonUtility.FromJson<PushNativeState>(json);
            } catch { return null; }
        }
        public static string ConsumeTap() { try { return null; } catch { return null; } }
        public static bool Policy(bool enabled, PushPreferences choices) {
            try {
                return false;
            } catch { return false; }
        }
        public static bool Scope(string scope) {
            if (scope != "" && !PushClientState.ValidScope(scope)) return false;
            try {
                return false;
            } catch { return false; }
        }
        static void Call(string operation) {}
        public static void Disable() { Call("disable"); }
        public static void Register() { Call("register"); }
        public static void RefreshAddress() { Call("refreshAddress"); }
        public static void RequestPermissionFromGesture() { Call("requestPermission"); }
        public static void OpenSettingsFromGesture() { Call("openSettings"); }
    }
}
