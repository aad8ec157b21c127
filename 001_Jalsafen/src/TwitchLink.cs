/*
 * Links the signed-in player's Twitch or Kick channel through the game server, and tracks which
 * accounts are streaming live. Each Account runs a cycle: RefreshStatus polls /status,
 * PrepareStart fetches a start URL, Connect opens it and switches to fast polling until status
 * reports linked, and Unlink posts /unlink. Every request runs as a coroutine on Online.I. Each
 * request carries the token and generation it began with, and drops its reply if the session
 * changed. Separately, Tick polls /api/stream/live once a minute into a shared map keyed by
 * lowercase account, which feeds live lookups, thumbnails, the streamer bonus and one-time chat
 * announcements.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Jalsafen
{
    public static class TwitchLink
    {
        /// <summary>
        /// Builds a request against Online.BaseUrl with an 8-second timeout. A body is sent as
        /// UTF-8 JSON. The bearer token is added only while signed in, so the thumbnail and
        /// live-list GETs are sent without it when signed out.
        /// </summary>
        internal static UnityEngine.Networking.UnityWebRequest Req(string method, string path, string body = null)
        {
            var r = new UnityEngine.Networking.UnityWebRequest(Online.BaseUrl + path, method);
            r.downloadHandler = new UnityEngine.Networking.DownloadHandlerBuffer();
            r.timeout = 8;
            if (body != null)
            {
                r.uploadHandler = new UnityEngine.Networking.UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(body));
                r.SetRequestHeader("Content-Type", "application/json");
            }
            if (Online.SignedIn) r.SetRequestHeader("Authorization", "Bearer " + Online.Token);
            return r;
        }

        // Opens the popup the player's own click asked for.
        static void OpenPopup(string url) => Application.OpenURL(url);

        /// <summary>
        /// One shared instance per site; all linking state for that site lives on it.
        /// </summary>
        public static readonly Account Twitch = new Account(Site.Twitch);
        public static readonly Account Kick   = new Account(Site.Kick);

        public sealed class Account
        {
            public readonly Site site;
            private readonly string api;   // "/api/twitch/" or "/api/kick/"
            /// <summary>
            /// Linked and Ready change only when a status reply is applied or an unlink succeeds.
            /// Once Checked, a false Ready blocks PrepareStart and clears any held start URL.
            /// </summary>
            public bool Linked;
            public bool Ready;
            public bool Checked { get; private set; }   // ready is unknown until this is true
            public bool Checking { get { return statusBusy; } }
            // "Unlinking" until the server confirms.
            public bool Unlinking { get; private set; }
            public bool Busy;                       // a /start round trip is in flight
            public bool Waiting;                    // a popup is open, and at most one is
            public string Channel = "";
            public string Error = "";
            private string startUrl;                 // handed over on press, for the popup window
            /// <summary>
            /// The negative starts keep the first RefreshStatus from being throttled and make
            /// HasStartUrl false until a /start succeeds.
            /// </summary>
            private float lastStatus = -99f, startAt = -999f;
            /// <summary>
            /// Doubles after each failed /start, from 10 s up to a cap of 120 s.
            /// </summary>
            private float startBackoff = BackoffStart;
            private bool statusBusy, unlinkFailed;
            /// <summary>
            /// The token this state belongs to; SyncSession wipes everything when Online.Token no
            /// longer matches it.
            /// </summary>
            private string accountFor;
            /// <summary>
            /// sessionGeneration invalidates every in-flight coroutine on a session change.
            /// statusRevision invalidates only older status replies, because each new status
            /// request and each Unlink bump it.
            /// </summary>
            private int sessionGeneration, statusRevision;
            /// <summary>
            /// startFor is the token the backoff applies to; startRetryAt is the earliest time the
            /// next /start may go out.
            /// </summary>
            private string startFor;
            private float startRetryAt;

            public Account(Site s)
            {
                site = s;
                api = s == Site.Kick ? "/api/kick/" : "/api/twitch/";
            }

            /// <summary>
            /// Every public action calls this first, so a token change (sign-out or another
            /// account) resets linking state before anything is read. Bumping both counters makes
            /// replies from the old session fail their checks.
            /// </summary>
            void SyncSession()
            {
                if (accountFor == Online.Token) return;
                accountFor = Online.Token;
                Linked = Ready = Checked = Busy = Waiting = Unlinking = statusBusy = unlinkFailed = false;
                Channel = Error = "";
                lastStatus = -99f;
                startAt = -999f;
                ++sessionGeneration;
                ++statusRevision;
                startUrl = null;
                startFor = null;
                startRetryAt = 0f;
                startBackoff = BackoffStart;
            }

            /// <summary>
            /// Without force, polls at most every 2 s while a popup is Waiting and every 20 s
            /// otherwise; it is skipped while a status call or unlink is in flight. E.g. lastStatus
            /// 100, now 110, not waiting: 10 &lt; 20, so it returns.
            /// </summary>
            public void RefreshStatus(bool force = false)
            {
                SyncSession();
                if (!Online.I || !Online.SignedIn || statusBusy || Unlinking
                    || !force && Time.unscaledTime - lastStatus < (Waiting ? StatusFast : StatusSlow))
                    return;
                lastStatus = Time.unscaledTime;
                statusBusy = true;
                Online target = Online.I;
                string token = Online.Token;
                // The revision is pre-incremented, so only this request's reply can match it.
                int generation = sessionGeneration, revision = ++statusRevision;
                target.StartCoroutine(DoStatus(token, generation, revision));
            }
            IEnumerator DoStatus(string token, int generation, int revision)
            {
                using (var r = TwitchLink.Req("GET", api + "status"))
                {
                    yield return r.SendWebRequest();
                    // The stale check comes before statusBusy is cleared, so a dropped reply
                    // leaves the flag to the request that replaced it.
                    if (token != Online.Token || generation != sessionGeneration || revision != statusRevision) yield break;
                    statusBusy = false;
                    // An unlink failure message is kept rather than overwritten by a status error.
                    if (r.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                    { if (!unlinkFailed) Error = "Could not check this channel. Please try again."; yield break; }
                    Status j = null;
                    try { j = UnityEngine.JsonUtility.FromJson<Status>(r.downloadHandler.text); } catch { }
                    if (j == null) { if (!unlinkFailed) Error = "Could not check this channel. Please try again."; yield break; }
                    var linked = j.linked;
                    var ready = j.ready;
                    // Prefers login, falls back to name, then to an empty string.
                    var channel = string.IsNullOrEmpty(j.login) ? (j.name ?? "") : j.login;
                    ApplyStatus(linked, ready, channel);
                }
            }

            /// <summary>
            /// Applies a parsed status reply and marks the account Checked, which StartReady
            /// requires.
            /// </summary>
            void ApplyStatus(bool linked, bool ready, string channel)
            {
                var wasLinked = Linked;
                var waited = Waiting;
                Checked = true; Linked = linked; Ready = ready;
                Channel = channel ?? "";
                if (!Linked) unlinkFailed = false;
                if (!unlinkFailed) Error = "";
                // A start URL is kept only while the server reports ready.
                if (!Ready) { startUrl = null; startAt = -999f; }
                if (Linked) Waiting = false;
                // The banner appears only on an unlinked-to-linked change that follows our own
                // popup, and only with a player in the world.
                if (Linked && !wasLinked && waited && Player.I)
                {
                    Hud.Banner(site == Site.Kick ? "KICK LINKED!" : "TWITCH LINKED!", ChannelLabel(site, Channel) + "  ·  stream to get the LIVE badge and the streamer bonus", SiteColor(site));
                }
                if (Linked) TwitchLink.nextPoll = 0f;  // refresh the live-hero map now, not in 60s
            }

            /// <summary>
            /// A start URL counts only for the current token and for 8 minutes (StartLifetime)
            /// after it arrived.
            /// </summary>
            bool HasStartUrl => !string.IsNullOrEmpty(startUrl) && startFor == Online.Token
                && accountFor == Online.Token
                && Time.unscaledTime - startAt < StartLifetime;
            /// <summary>
            /// Requires a completed status check, so Connect cannot open a popup before the first
            /// status reply.
            /// </summary>
            public bool StartReady => Checked && Ready && !Linked && !Unlinking && HasStartUrl;

            /// <summary>
            /// Safe to call repeatedly. A new token resets the URL and backoff. It returns early
            /// while a URL is held, already linked, the server is not ready, or inside the backoff
            /// window.
            /// </summary>
            public void PrepareStart()
            {
                SyncSession();
                if (startFor != Online.Token) { startFor = Online.Token; startUrl = null; startRetryAt = 0f; startBackoff = BackoffStart; }
                if (!Online.I || !Online.SignedIn || Busy || Unlinking || HasStartUrl || Linked
                    || Checked && !Ready || Time.unscaledTime < startRetryAt) return;
                Busy = true;
                Online.I.StartCoroutine(DoStart(Online.Token, sessionGeneration));
            }
            IEnumerator DoStart(string token, int generation)
            {
                // The start request tells the server the UI language, from Loc.Pt.
                var lang = Loc.Pt ? "pt" : "en";
                using (var r = TwitchLink.Req("POST", api + "start", "{\"lang\":\"" + lang + "\"}"))
                {
                    yield return r.SendWebRequest();
                    // Only the session is checked here, not statusRevision, so a status poll
                    // during /start does not discard it.
                    if (token != Online.Token || generation != sessionGeneration) yield break;
                    Busy = false;
                    // If the account linked, began unlinking or became not-ready during the
                    // request, the URL is not kept.
                    if (Linked || Unlinking || Checked && !Ready) yield break;
                    StartResp j = null;
                    try { j = UnityEngine.JsonUtility.FromJson<StartResp>(r.downloadHandler.text); } catch { }
                    if (j != null && !string.IsNullOrEmpty(j.url))
                    { startUrl = j.url; startAt = Time.unscaledTime; Error = ""; startBackoff = BackoffStart; }
                    else
                    {
                        // Back off before the next /start instead of retrying every frame.
                        startRetryAt = Time.unscaledTime + startBackoff;
                        // Successive failures wait 10, 20, 40, 80, then 120 s, and stay at 120; a
                        // success resets the wait to 10.
                        startBackoff = Mathf.Min(startBackoff * BackoffGrow, BackoffMax);
                        // A server-provided detail is shown in preference to the generic message.
                        Error = j != null && !string.IsNullOrEmpty(j.detail)
                            ? j.detail
                            : "Could not prepare the connection. Please try again.";
                    }
                }
            }

            /// <summary>
            /// Opens the held URL and consumes it, so a second click needs a fresh /start. Waiting
            /// switches RefreshStatus to 2 s polling, and setting lastStatus delays the first poll
            /// by 2 s.
            /// </summary>
            public void Connect()
            {
                SyncSession();
                if (!Online.SignedIn || Linked || Unlinking || !StartReady) return;
                TwitchLink.OpenPopup(startUrl);
                startUrl = null;   // one handoff per granted /start
                Waiting = true; unlinkFailed = false; Error = ""; lastStatus = Time.unscaledTime;
            }

            /// <summary>
            /// Bumping statusRevision and clearing statusBusy discards any status reply in flight,
            /// so it cannot mark the channel linked again. RefreshStatus stays blocked while
            /// Unlinking.
            /// </summary>
            public void Unlink()
            {
                SyncSession();
                if (!Online.I || !Online.SignedIn || !Linked || Unlinking) return;
                Unlinking = true; unlinkFailed = false; Error = "";
                ++statusRevision; statusBusy = false;
                Online.I.StartCoroutine(DoUnlink(Online.Token, sessionGeneration));
            }
            IEnumerator DoUnlink(string token, int generation)
            {
                using (var r = TwitchLink.Req("POST", api + "unlink", "{}"))
                {
                    yield return r.SendWebRequest();
                    if (token != Online.Token || generation != sessionGeneration) yield break;
                    Unlinking = false;
                    bool accepted = r.result == UnityEngine.Networking.UnityWebRequest.Result.Success;
                    // On failure the account stays Linked, and unlinkFailed keeps this message
                    // until a status reply shows it unlinked.
                    if (!accepted) { unlinkFailed = true; Error = "Could not disconnect this channel. Please try again."; yield break; }
                    Linked = Waiting = unlinkFailed = false; Channel = Error = "";
                    Checked = true;
                    // Zeroing nextPoll makes the next Tick refresh the live map at once.
                    TwitchLink.nextPoll = 0f;
                    startUrl = null; startAt = -999f; lastStatus = Time.unscaledTime;
                }
            }

            /// <summary>
            /// Field names must match the server's JSON keys for JsonUtility to fill them.
            /// </summary>
            [Serializable] class Status { public bool linked; public bool live; public bool ready; public string login; public string name; }
            [Serializable] class StartResp { public string url; public string error; public string detail; }
        }

        public enum Site { Twitch, Kick }

        /// <summary>
        /// These helpers treat any site other than Kick as Twitch.
        /// </summary>
        public static string SiteName(Site s)  => s == Site.Kick ? "Kick" : "Twitch";
        public static Color SiteColor(Site s)  => s == Site.Kick ? new Color(0.325f, 0.988f, 0.094f) : new Color(0.569f, 0.275f, 1.0f);
        public static string ChannelUrl(Site s, string channel)  => (s == Site.Kick ? "https://kick.com/" : "https://www.twitch.tv/") + channel;
        public static string ChannelLabel(Site s, string channel) => (s == Site.Kick ? "kick.com/" : "twitch.tv/") + channel;

        static bool QaLive() => false;
        static Site QaSite() => Site.Twitch;

        // Account scopes the lookup; an unknown account has no live badge.
        public static string LiveChannel(string account)
        {
            if (QaLive()) return "demo_channel";
            // Keys are stored lowercase by PollLive, so the lookup lowercases too.
            if (string.IsNullOrEmpty(account)) return null;
            Stream s;
            return live.TryGetValue(account.ToLowerInvariant(), out s) ? s.channel : null;
        }
        public static Site LiveSite(string account)
        {
            if (QaLive()) return QaSite();
            Stream s;
            // An unknown or empty account defaults to Twitch.
            return !string.IsNullOrEmpty(account) && live.TryGetValue(account.ToLowerInvariant(), out s) ? s.site : Site.Twitch;
        }

        // The rest of a live channel's row, found by channel rather than account.
        static bool FindChannel(string channel, out Stream found)
        {
            // Linear scan; if two accounts share a channel name, whichever the dictionary
            // enumerates first is returned.
            foreach (var s in live.Values)
                if (s.channel == channel) { found = s; return true; }
            found = default;
            return false;
        }
        public static string Title(string channel) { Stream s; return channel != null && FindChannel(channel, out s) ? s.title : ""; }
        public static string Game(string channel)  { Stream s; return channel != null && FindChannel(channel, out s) ? s.game : ""; }

        /// <summary>
        /// True when the player's own account appeared in the last successful live poll.
        /// </summary>
        public static bool MeLive => (Online.SignedIn || QaLive()) && LiveChannel(Online.UserName) != null;

        // Config, so the number can change without a build; clamped to a range.
        public static float XpBonus   => !MeLive ? 0f : LiveConfig.F("live.xp", 0.05f, 0f, 0.5f);
        /// <summary>
        /// With the defaults, a live streamer gets +5% XP and a 1.10 mythic multiplier, shown in
        /// Tick's banner as +5% and +10%.
        /// </summary>
        public static float MythicMul => !MeLive ? 1f : LiveConfig.F("live.mythic", 1.10f, 1.0f, 3f);

        // Fetched once per channel, then re-checked once a minute.
        public static Texture2D Thumb(string channel)
        {
            if (string.IsNullOrEmpty(channel) || !Online.I) return null;   // a GET needs the base's logged-in sender
            Texture2D t; thumbs.TryGetValue(channel, out t);
            // Refetches when no time is recorded or the last one is over 60 s old. The time is
            // stamped before the request, so a failing fetch retries at most once a minute.
            // Meanwhile the cached texture, or null, is returned.
            float at; if (!thumbAt.TryGetValue(channel, out at) || Time.unscaledTime - at > 60f)
            { thumbAt[channel] = Time.unscaledTime; Online.I.StartCoroutine(LoadThumb(channel)); }
            return t;
        }
        static readonly Dictionary<string, Texture2D> thumbs = new Dictionary<string, Texture2D>();
        static readonly Dictionary<string, float> thumbAt = new Dictionary<string, float>();
        static IEnumerator LoadThumb(string channel)
        {
            // The stored Site, not the string's shape, picks where the preview comes from.
            Stream st; var kick = FindChannel(channel, out st) && st.site == Site.Kick;
            using (var r = TwitchLink.Req("GET",
                (kick ? "/api/kick/thumb?s=" : "/api/twitch/thumb?l=") + UnityEngine.Networking.UnityWebRequest.EscapeURL(channel)))
            {
                yield return r.SendWebRequest();
                if (r.result != UnityEngine.Networking.UnityWebRequest.Result.Success) yield break;
                // Placeholder size; LoadImage replaces it with the decoded image's size.
                var t = new Texture2D(2, 2, TextureFormat.RGB24, false);
                if (!t.LoadImage(r.downloadHandler.data)) { UnityEngine.Object.Destroy(t); yield break; }
                t.filterMode = FilterMode.Bilinear;
                t.wrapMode = TextureWrapMode.Clamp;
                Texture2D old;
                // The old texture is destroyed only after a successful decode, so a failed fetch
                // keeps showing the previous image.
                if (thumbs.TryGetValue(channel, out old) && old) UnityEngine.Object.Destroy(old);
                thumbs[channel] = t;
            }
        }

        /// <summary>
        /// Shared with Account, which zeroes it after a link change to force an immediate poll.
        /// </summary>
        static float nextPoll = 0f;
        static bool wasLive;
        /// <summary>
        /// Meant to run every frame. The banner fires on a false-to-true change of MeLive. wasLive
        /// updates even without a player, so a change seen with no player shows no banner later.
        /// </summary>
        public static void Tick()
        {
            var nowLive = MeLive;
            if (nowLive && !wasLive && Player.I)
            {
                var badgeSite = LiveSite(Online.UserName);
                Hud.Banner("YOU'RE LIVE!",
                    "+" + Mathf.RoundToInt(XpBonus * 100f) + "% XP  ·  +" + Mathf.RoundToInt((MythicMul - 1f) * 100f) + "% mythic chance while you stream on " + SiteName(badgeSite),
                    SiteColor(badgeSite));
                Sfx.Play("legendary", 0.5f, 0.08f);
            }
            wasLive = nowLive;
            // nextPoll is advanced before the request, so polls go out at most once a minute
            // whatever the outcome.
            if (!Online.I || Online.LocalArtReview) return;
            if (Time.unscaledTime < nextPoll) return;
            nextPoll = Time.unscaledTime + 60f;
            Online.I.StartCoroutine(PollLive());
        }
        static IEnumerator PollLive()
        {
            using (var r = TwitchLink.Req("GET", "/api/stream/live"))
            {
                yield return r.SendWebRequest();
                if (r.result != UnityEngine.Networking.UnityWebRequest.Result.Success) yield break;
                LiveResp j = null;
                try { j = UnityEngine.JsonUtility.FromJson<LiveResp>(r.downloadHandler.text); } catch { }
                // A failed or malformed reply leaves the previous map. A valid one replaces it
                // whole, so accounts no longer listed lose their badge.
                if (j == null || j.live == null) yield break;
                live.Clear();
                foreach (var x in j.live)
                    if (x != null && !string.IsNullOrEmpty(x.a) && !string.IsNullOrEmpty(x.l))
                    {
                        var k = x.a.ToLowerInvariant();   // first row wins a duplicated signal
                        if (!live.ContainsKey(k))
                            live[k] = new Stream { channel = x.l, title = x.t ?? "", game = x.g ?? "",
                                                   site = x.p == "kick" ? Site.Kick : Site.Twitch };
                    }
                AnnounceLives();
            }
        }

        // Announced once per account, keyed lowercase as the map is. The transcript
        // line opens the channel page on a click.
        static readonly HashSet<string> announced = new HashSet<string>();
        static void AnnounceLives()
        {
            // Ourselves first, then every signed-in remote player.
            if (Online.SignedIn && !string.IsNullOrEmpty(Online.UserName))
                Announce(Online.UserName, !string.IsNullOrEmpty(Online.CharName) ? Online.CharName : Online.UserName);
            foreach (var kv in Net.Remotes)
            {
                var rp = kv.Value;
                // The check skips destroyed remote objects and guests.
                if (!rp || rp.guest) continue;
                Announce(rp.accountName, rp.heroName);
            }
        }
        static void Announce(string account, string hero)
        {
            var channel = LiveChannel(account);
            if (channel == null || string.IsNullOrEmpty(account)) return;
            // HashSet.Add returns false for an account already announced.
            if (!announced.Add(account.ToLowerInvariant())) return;
            var s = LiveSite(account);
            Net.AddLink(Loc.Raw(hero
                + Loc.T(s == Site.Kick ? " is live on Kick" : " is live on Twitch")
                + "  ·  " + ChannelLabel(s, channel)), ChannelUrl(s, channel));
        }
        static readonly Dictionary<string, Stream> live = new Dictionary<string, Stream>();
        struct Stream { public string channel, title, game; public Site site; }
        [Serializable] class LiveRow { public string a, l, t, g, p; }   // p = platform, missing for an old row
        [Serializable] class LiveResp { public LiveRow[] live; }
        /// <summary>
        /// All timings are in seconds; StartLifetime is 480 s.
        /// </summary>
        const float BackoffStart = 10f;
        const float BackoffMax = 120f;
        const float BackoffGrow = 2f;
        const float StatusFast = 2f;
        const float StatusSlow = 20f;
        const float StartLifetime = 8f * 60f;
    }
}
