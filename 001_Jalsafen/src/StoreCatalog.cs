/*
 * Loads the store catalog with a GET to /api/store/catalog, at most every twenty seconds unless
 * forced, and exposes the parsed result through Data along with price and subscription helpers.
 * Gift checkout and billing-portal URLs are requested through the shared DoPost. DoPost accepts
 * only this server's store go-links or billing.stripe.com URLs and reports either a URL or an
 * error message to a callback. OpenUrl then opens a URL only if it exactly equals the gift or
 * portal URL held at that moment. As in Store, EnsureSession clears everything when Online.Token
 * changes, and coroutines compare a captured sessionVersion to drop replies from an earlier
 * session.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Jalsafen
{
    /// The store catalog, loaded ahead of time so it's ready by the time the player looks.
    public static class StoreCatalog
    {
        [Serializable] public class Product
        {
            public int price, basePrice, discountPercent;
            public int days, intervalMonths;
            public string mode;
            public bool enabled;
        }
        [Serializable] public class Items
        {
            /// <summary>
            /// Field names are matched by JsonUtility to the JSON keys, which is why they keep
            /// their underscore spelling.
            /// </summary>
            public Product soulreaper, awakened, vip_month, vip_quarter, vip_year, vip_pass, vip_gift;
        }
        [Serializable] public class Sub
        {
            public string status, provider, kind;
            public bool endsAtPeriodEnd;
        }
        [Serializable] public class Me
        {
            public string name;
            public long vipUntil;
            public int vipDays;
            public bool soulreaperForever, awakenedForever;
            public Sub subscription;
            public string[] owned;
        }
        [Serializable] public class Cat
        {
            public bool open;
            public string currency;
            public Items items;
            public Me me;
            public int vipDaysForSoulreaper = 90;
        }
        [Serializable] class UrlResp
        {
            public string url;
            public string error;
            public string detail;
        }

        static Cat data;
        /// <summary>
        /// Both accessors run EnsureSession first, so after a token change Data reads as null
        /// rather than the previous account's catalog.
        /// </summary>
        public static Cat Data
        {
            get
            {
                EnsureSession();
                return data;
            }
            set
            {
                EnsureSession();
                data = value;
            }
        }
        static string sessionToken;
        static int sessionVersion;
        public static bool Loading = false;

        /// <summary>
        /// Starts far in the past so the first Load passes the twenty-second check.
        /// </summary>
        static float loadedAt = -999f;
        public static string GiftUrl;
        public static string GiftError = "";
        public static string GiftFriend = "";
        public static bool GiftAsking;

        public static string PortalUrl;
        public static string PortalError = "";
        /// <summary>
        /// portalAt records when the current portal URL arrived. portalRetryAt blocks automatic
        /// retries for ten seconds after a failure. Both start at -999 so nothing blocks at first.
        /// </summary>
        static float portalAt = -999f, portalRetryAt = -999f;
        static bool portalAsking;

        public static bool PortalLoading
        {
            get
            {
                EnsureSession();
                return portalAsking;
            }
        }

        /// The billing-portal URL is short-lived, so it is fetched again after four minutes.
        /// A failed fetch waits ten seconds before trying again unless a retry is asked for.
        public static void PreparePortal(bool retry = false)
        {
            EnsureSession();
            // A held portal URL younger than 240 seconds is reused as is.
            if (portalAsking || !Online.SignedIn || Online.I == null || Online.LocalArtReview
                || !Entitlements.CanLinkToStore
                || (PortalUrl != null && Time.unscaledTime - portalAt < 240f)) return;
            // A retry request skips the ten-second wait after a failure, but not the checks above
            // it.
            if (!retry && Time.unscaledTime < portalRetryAt) return;
            portalAsking = true;
            Online.I.StartCoroutine(DoPost("/api/store/portal", "{}", (url, err) =>
            {
                portalAsking = false;
                // A failure stores null here, so an older portal URL stops passing OpenUrl's
                // match.
                PortalUrl = url;
                if (url != null)
                {
                    PortalError = "";
                    portalAt = Time.unscaledTime;
                    portalRetryAt = -999f;
                }
                else
                {
                    PortalError = err ?? "Could not reach the store. Try again.";
                    portalRetryAt = Time.unscaledTime + 10f;
                }
            }));
        }

        public static void Load(bool force = false)
        {
            EnsureSession();
            // Skips while a load is running, so a forced call made during a load is not queued.
            if (Loading || Online.I == null || Online.LocalArtReview) return;
            if (!force && Time.unscaledTime - loadedAt < 20f) return;
            Loading = true;
            Online.I.StartCoroutine(DoLoad());
        }

        static IEnumerator DoLoad()
        {
            int version = sessionVersion;
            string token = sessionToken;
            using (var req = new UnityWebRequest(Online.BaseUrl + "/api/store/catalog", "GET"))
            {
                req.downloadHandler = new DownloadHandlerBuffer();
                req.timeout = 10;
                // The catalog is fetched even without a token; only then is the Authorization
                // header left off.
                if (!string.IsNullOrEmpty(token))
                    req.SetRequestHeader("Authorization", "Bearer " + token);
                yield return req.SendWebRequest();
                EnsureSession();
                if (version != sessionVersion) yield break;
                // Loading is cleared and the time stamped even on failure, so a failed load also
                // waits twenty seconds unless forced.
                Loading = false;
                loadedAt = Time.unscaledTime;
                Cat c = null;
                if (req.result == UnityWebRequest.Result.Success)
                {
                    try { c = JsonUtility.FromJson<Cat>(req.downloadHandler.text); }
                    catch { }
                }
                // A reply without items leaves the previous Data in place.
                if (c != null && c.items != null)
                {
                    Data = c;
                    if (!string.IsNullOrEmpty(token))
                    {
                        // When the catalog's owned list disagrees with Entitlements.Vip, the
                        // roster is refreshed. For example, owned contains "vip" while Vip is
                        // false.
                        if (c.me != null && c.me.owned != null
                            && (Array.IndexOf(c.me.owned, "vip") >= 0) != Entitlements.Vip)
                            Online.RefreshChars();
                    }
                }
            }
        }

        static void EnsureSession()
        {
            string token = Online.Token ?? "";
            if (sessionToken == token) return;
            sessionToken = token;
            sessionVersion++;
            data = null;
            Loading = false;
            loadedAt = -999f;
            GiftUrl = null;
            GiftError = "";
            GiftFriend = "";
            GiftAsking = false;
            PortalUrl = null;
            PortalError = "";
            portalAt = portalRetryAt = -999f;
            portalAsking = false;
        }
        public static string Price(Product p)
        {
            // Zero, negative or missing prices format as an empty string. A catalog without a
            // currency falls back to BRL.
            if (p == null || p.price <= 0) return "";
            string cur = Data != null && !string.IsNullOrEmpty(Data.currency)
                ? Data.currency.ToUpperInvariant() : "BRL";
            return UxFormat.Price(p.price, cur, Loc.Pt);
        }

        public static int VipDays
        {
            get { return Data == null || Data.me == null ? 0 : Data.me.vipDays; }
        }

        public static bool Subscribed
        {
            get
            {
                Sub s = Data != null && Data.me != null ? Data.me.subscription : null;
                // Subscribed counts past_due as subscribed. SubscriptionRenews excludes past_due
                // and also needs endsAtPeriodEnd to be false.
                return s != null && (s.status == "active" || s.status == "trialing"
                    || s.status == "past_due");
            }
        }

        public static bool SubscriptionPaymentPending
        {
            get
            {
                Sub s = Data != null && Data.me != null ? Data.me.subscription : null;
                return s != null && s.status == "past_due";
            }
        }

        public static bool SubscriptionRenews
        {
            get
            {
                Sub s = Data != null && Data.me != null ? Data.me.subscription : null;
                return s != null && !s.endsAtPeriodEnd &&
                    (s.status == "active" || s.status == "trialing");
            }
        }

        static string Escape(string s)
        {
            // Strips every backslash and double quote and trims the ends, so the friend name
            // cannot close the JSON string it is spliced into. For example, ` a"b ` becomes `ab`.
            return (s ?? "").Replace("\\", "").Replace("\"", "").Trim();
        }

        public static void PrepareGift(string friend)
        {
            EnsureSession();
            if (GiftAsking || !Online.SignedIn || Online.I == null || Online.LocalArtReview
                || !Entitlements.CanLinkToStore) return;
            GiftAsking = true;
            // The old gift URL is cleared before asking, so OpenUrl refuses it while the new
            // request runs or after it fails.
            GiftUrl = null;
            GiftError = "";
            // Records which friend the pending or ready gift URL was requested for.
            GiftFriend = friend;
            string plat = Application.platform == RuntimePlatform.Android ? "android" : "web";
            Online.I.StartCoroutine(DoPost("/api/store/ticket",
                "{\"kind\":\"vip_gift\",\"to\":\"" + Escape(friend) + "\",\"platform\":\"" + plat + "\"}",
                (url, err) =>
                {
                    GiftAsking = false;
                    GiftUrl = url;
                    // Success leaves GiftError empty, because DoPost passes a null error alongside
                    // a URL.
                    GiftError = err ?? "";
                }));
        }

        static IEnumerator DoPost(string path, string body, Action<string, string> done)
        {
            int version = sessionVersion;
            string token = sessionToken;
            using (var req = new UnityWebRequest(Online.BaseUrl + path, "POST"))
            {
                req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                req.SetRequestHeader("Authorization", "Bearer " + token);
                req.timeout = 10;
                yield return req.SendWebRequest();
                EnsureSession();
                // When the session changed, the callback never runs. The asking flags it would
                // clear were already reset by EnsureSession.
                if (version != sessionVersion) yield break;
                UrlResp r = null;
                try { r = JsonUtility.FromJson<UrlResp>(req.downloadHandler.text); }
                catch { }
                // A reply counts as valid only with a URL starting with this server's go path or
                // the billing.stripe.com portal prefix.
                bool ok = r != null && !string.IsNullOrEmpty(r.url) &&
                    (r.url.StartsWith(Online.BaseUrl + "/api/store/go?", StringComparison.Ordinal)
                    || r.url.StartsWith("https://billing.stripe.com/", StringComparison.Ordinal));
                // Exactly one of the two arguments is non-null: the URL on success, or the
                // server's detail text or a fixed message on failure.
                done(ok ? r.url : null,
                    ok ? null : r != null && !string.IsNullOrEmpty(r.detail) ? r.detail
                        : "Could not reach the store. Try again.");
            }
        }

        /// Only the store, and only the portal we asked this session for. Gift and portal
        /// links are exact; all other external URLs stay rejected.
        public static void OpenUrl(string url)
        {
            EnsureSession();
            // Store.OpenLink then applies its own Available check and starts the purchase watch.
            if (!Online.SignedIn || string.IsNullOrEmpty(url) || (url != GiftUrl && url != PortalUrl)) return;
            Store.OpenLink(url);
        }
    }
}
