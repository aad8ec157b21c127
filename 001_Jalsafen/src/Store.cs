/*
 * Gets checkout URLs from the store ticket endpoint, opens them in the browser, then watches for
 * the resulting purchase. Tickets are cached per key: the plain kind, or kind:currency:price for a
 * quoted VIP plan. A ticket stays usable for ten minutes and is removed once it is opened. A
 * failed fetch blocks that key for ten seconds. Opening any link snapshots current entitlements
 * and starts a fifteen-minute watch, during which Tick refreshes the roster every five seconds and
 * sets Delivered when a new entitlement appears. Every entry point passes through EnsureSession,
 * which wipes all state whenever Online.Token changes. Coroutines drop replies that belong to an
 * earlier session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Jalsafen
{
    /// Opens checkout in the user's browser for the platform's web store.
    public static class Store
    {
        public const string Awakened = "awakened";
        public const string Soulreaper = "soulreaper";
        public const string VipMonth = "vip_month";
        public const string VipPass = "vip_pass";
        public const string VipQuarter = "vip_quarter";
        public const string VipYear = "vip_year";

        /// <summary>
        /// Four collections share the same ticket key. links holds URLs, linkAt holds when each URL
        /// arrived, retryAt holds when a failed key may be asked again, and asking holds keys with
        /// a request in flight.
        /// </summary>
        readonly static Dictionary<string, string> links = new Dictionary<string, string>();
        readonly static Dictionary<string, float> linkAt = new Dictionary<string, float>();
        readonly static Dictionary<string, float> retryAt = new Dictionary<string, float>();
        readonly static HashSet<string> asking = new HashSet<string>();
        /// <summary>
        /// watchUntil of -1 means no watch is running. lastCheck of -99 lets the first watched Tick
        /// pass the five-second gap at once.
        /// </summary>
        static float watchUntil = -1f, lastCheck = -99f;
        /// <summary>
        /// Entitlements as they stood when a link was opened; Tick reports only a change from false
        /// to true against these.
        /// </summary>
        static bool hadVip, hadSoul, hadAwakened;
        static float nextForegroundRefresh;
        static bool refreshAfterForeground;
        static string sessionToken;
        /// <summary>
        /// Incremented on each token change; DoTicket captures it before sending and discards its
        /// reply if it no longer matches.
        /// </summary>
        static int sessionVersion;
        /// The last ticket failure, for the store UI to show under the button it needs again.
        public static string Error = "";
        /// A success already verified in the current account's roster, waiting for its one notice.
        public static string Delivered = "";

        [Serializable]
        class TicketResp
        {
            public string url;
            public string error;
            public string detail;
        }

        /// Ready only when the endpoint is available for this account on this platform.
        public static bool Available
        {
            get
            {
                EnsureSession();
                return Entitlements.CanLinkToStore
                    && Online.I != null && Online.SignedIn && !Online.LocalArtReview;
            }
        }
        /// <summary>
        /// True for fifteen minutes after Open or OpenLink, or until Tick sees a delivery and sets
        /// watchUntil back to -1.
        /// </summary>
        public static bool Watching
        {
            get
            {
                EnsureSession();
                return Time.unscaledTime < watchUntil;
            }
        }

        /// <summary>
        /// A null token is treated as empty. sessionToken starts null, so the very first call
        /// always resets and bumps the version to 1.
        /// </summary>
        static void EnsureSession()
        {
            string token = Online.Token ?? "";
            if (sessionToken == token) return;
            sessionToken = token;
            sessionVersion++;
            links.Clear();
            linkAt.Clear();
            retryAt.Clear();
            asking.Clear();
            watchUntil = -1f;
            lastCheck = -99f;
            hadAwakened = hadSoul = hadVip = false;
            nextForegroundRefresh = 0f;
            refreshAfterForeground = false;
            Error = "";
            Delivered = "";
        }

        /// A prepared ticket is reused for up to 10 minutes.
        static bool Fresh(string kind)
        {
            EnsureSession();
            return links.ContainsKey(kind) && Time.unscaledTime - linkAt[kind] < 600f;
        }

        /// <summary>
        /// For example, kind vip_month, price 1990 and currency BRL give "vip_month:BRL:1990". The
        /// invariant culture keeps the digits free of locale separators.
        /// </summary>
        static string VipQuoteKey(string kind, int price, string currency)
        {
            return kind + ":" + currency + ":" + price.ToString(CultureInfo.InvariantCulture);
        }

        /// Prepare when the store panel opens, so the player's tap goes straight to
        /// checkout. Safe to call every frame; it only acts when there's no usable ticket.
        public static void Prepare(string kind)
        {
            PrepareTicket(kind, kind, "");
        }

        /// Starts (or reuses) the current VIP plan ticket. Returns true when a URL is ready;
        /// false while it is being prepared, failed, or the currency advertised no price.
        public static bool PrepareVipPlan(string kind, int price, string currency)
        {
            // Upper-casing first lets "brl" and "BRL" share one key and pass the currency check.
            currency = currency == null ? null : currency.ToUpperInvariant();
            if (!ValidVipQuote(kind, price, currency)) return false;
            string key = VipQuoteKey(kind, price, currency);
            if (Fresh(key)) return true;
            // The fragment begins with a comma because DoTicket splices it right after the
            // platform field. For example, price 1990 in USD becomes
            // ,"quote":{"price":1990,"currency":"USD"}.
            string quote = ",\"quote\":{\"price\":"
                + price.ToString(CultureInfo.InvariantCulture)
                + ",\"currency\":\"" + currency + "\"}";
            PrepareTicket(kind, key, quote);
            // The fetch is asynchronous, so the call that starts it reports false; a later call
            // returns true once Fresh sees the stored URL.
            return false;
        }

        /// Opens only a ready active-currency VIP plan. Callers keep their previously
        /// rendered plan on the same screen while this is being prepared.
        public static bool OpenVipPlan(string kind, int price, string currency)
        {
            currency = currency == null ? null : currency.ToUpperInvariant();
            if (!Available || !ValidVipQuote(kind, price, currency)) return false;
            string key = VipQuoteKey(kind, price, currency);
            if (!Fresh(key)) return false;
            // The URL is used once: removing it means the next open must wait for a new ticket.
            string url = links[key];
            links.Remove(key);
            linkAt.Remove(key);
            OpenLink(url);
            return true;
        }

        static bool ValidVipQuote(string kind, int price, string currency)
        {
            // Only the three recurring plans take a quote, with a positive price in BRL or USD;
            // vip_pass and any other kind are refused.
            return (kind == VipMonth || kind == VipQuarter || kind == VipYear)
                && price > 0 && (currency == "BRL" || currency == "USD");
        }

        static void PrepareTicket(string kind, string key, string quote)
        {
            // Skips if the store is unavailable, a fresh ticket already exists or a request is
            // already running, which makes calling it every frame cheap.
            if (!Available || Fresh(key) || asking.Contains(key)) return;
            float wait;
            if (retryAt.TryGetValue(key, out wait) && Time.unscaledTime < wait) return;
            // Marking the key before starting the coroutine stops later frames from launching a
            // duplicate request.
            asking.Add(key);
            Online.I.StartCoroutine(DoTicket(kind, key, quote));
        }

        static IEnumerator DoTicket(string kind, string key, string quote)
        {
            // The version and token are captured before the request, so a reply can be matched to
            // the session that asked for it.
            int version = sessionVersion;
            string token = sessionToken;
            string plat = Application.platform == RuntimePlatform.Android ? "android" : "web";
            // The body is built by string concatenation. Kind and platform come first, and then
            // the optional quote fragment is appended before the closing brace.
            string body = "{\"kind\":\"" + kind + "\",\"platform\":\"" + plat + "\"" + quote + "}";
            using (var req = new UnityWebRequest(Online.BaseUrl + "/api/store/ticket", "POST"))
            {
                req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                req.SetRequestHeader("Authorization", "Bearer " + token);
                req.timeout = 10;
                yield return req.SendWebRequest();
                EnsureSession();
                // If the token changed while waiting, EnsureSession has already cleared asking and
                // the other state, so the reply is dropped untouched.
                if (version != sessionVersion) yield break;
                asking.Remove(key);
                TicketResp r = null;
                try { r = JsonUtility.FromJson<TicketResp>(req.downloadHandler.text); }
                catch { }
                // Only a URL under this server's /api/store/go? path counts as a ticket. Anything
                // else, including a reply that failed to parse, goes to the failure branch.
                if (r != null && !string.IsNullOrEmpty(r.url)
                    && r.url.StartsWith(Online.BaseUrl + "/api/store/go?", StringComparison.Ordinal))
                {
                    links[key] = r.url;
                    linkAt[key] = Time.unscaledTime;
                    retryAt.Remove(key);
                    Error = "";
                }
                else
                {
                    Error = r != null && !string.IsNullOrEmpty(r.detail) ? r.detail
                        : "Could not reach the store. Try again.";
                    links.Remove(key); linkAt.Remove(key);
                    // After a failure, PrepareTicket ignores this key for ten seconds.
                    retryAt[key] = Time.unscaledTime + 10f;
                    // A quote on stale prices may have been overtaken by a price change.
                    // Refresh the catalog for the next open.
                    if (quote.Length > 0 && r != null && r.error == "price_changed")
                        StoreCatalog.Load(true);
                }
            }
        }

        /// Opens checkout in the system browser and starts watching for the result.
        public static void Open(string kind)
        {
            if (!Available) return;
            // Without a fresh ticket, the general store page opens instead, and the cached entry
            // for the kind is cleared either way.
            string url = Fresh(kind) ? links[kind] : "https://drarira.com/store/";
            links.Remove(kind);
            linkAt.Remove(kind);
            Application.OpenURL(url);
            // Snapshotting right before the watch starts means something already owned is never
            // reported as newly delivered.
            hadVip = Entitlements.Vip;
            hadSoul = Entitlements.SoulreaperForever;
            hadAwakened = Entitlements.AwakenedForever;
            watchUntil = Time.unscaledTime + 900f;   // 15 minutes
        }

        /// Opens a server-prepared account URL such as the Stripe billing portal.
        public static void OpenLink(string url)
        {
            // Unlike Open, OpenLink opens whatever URL it is given, subject only to Available. It
            // starts the same fifteen-minute watch.
            if (!Available || string.IsNullOrEmpty(url)) return;
            Application.OpenURL(url);
            hadVip = Entitlements.Vip;
            hadSoul = Entitlements.SoulreaperForever;
            hadAwakened = Entitlements.AwakenedForever;
            watchUntil = Time.unscaledTime + 900f;
        }

        /// <summary>
        /// Roster refreshes on returning to the foreground are allowed only while the player is
        /// choosing a class, signed in, not a guest, and the character list exists.
        /// </summary>
        static bool CanRefreshRoster
        {
            get
            {
                return Game.ChoosingClass && Online.SignedIn && !Online.Guest
                    && !Online.LocalArtReview && Online.I != null && Online.Chars != null;
            }
        }

        public static void ForegroundChanged(bool foreground)
        {
            EnsureSession();
            // Set only on a switch to foreground, and only when no watch is running, since a watch
            // already polls. nextForegroundRefresh limits this to once per twenty seconds.
            refreshAfterForeground = foreground && CanRefreshRoster
                && !Watching && Time.unscaledTime >= nextForegroundRefresh;
        }

        public static void Tick()
        {
            bool watching = Watching;
            if (refreshAfterForeground)
            {
                // A pending foreground refresh is dropped if a watch started meanwhile or the
                // conditions no longer hold.
                if (watching || !CanRefreshRoster) refreshAfterForeground = false;
            }
            // While a character load is in flight, the flag stays set and the refresh waits for a
            // later tick.
            if (refreshAfterForeground && !Online.CharsLoading)
            {
                refreshAfterForeground = false;
                nextForegroundRefresh = Time.unscaledTime + 20f;
                Online.RefreshChars();
            }
            if (!watching || !Online.SignedIn) return;
            // During a watch, the roster is refreshed at most every five seconds.
            if (Time.unscaledTime - lastCheck < 5f) return;
            lastCheck = Time.unscaledTime;
            Online.RefreshChars();     // keeps Entitlements fresh
            // Each newly gained entitlement sets Delivered and ends the watch. If several appear
            // in the same tick, the last one checked wins, so SOULREAPER overrides AWAKENED, which
            // overrides VIP.
            if (Entitlements.Vip && !hadVip)
            {
                Delivered = "VIP";
                hadVip = true;
                watchUntil = -1f;
            }
            if (!hadAwakened && Entitlements.AwakenedForever)
            {
                Delivered = "AWAKENED";
                hadAwakened = true;
                watchUntil = -1f;
            }
            if (Entitlements.SoulreaperForever && !hadSoul)
            {
                Delivered = "SOULREAPER";
                hadSoul = true;
                watchUntil = -1f;
            }
        }
    }
}
