using System;
using UnityEngine;
using UnityEngine.Networking;

namespace Jalsafen {

// Links the signed-in account to Discord, either with a short code typed into the bot
// or through the OAuth start link, and posts run events to the server feed.
public static class DiscordLink {

    /// <summary>
    /// JsonUtility leaves absent fields at defaults, so a missing linked flag reads false.
    /// </summary>
    [Serializable] class Status { public bool linked; public bool oauth; public Who discord; public string code; public string invite; public string error; public long expires; }
    [Serializable] class Who { public string name; }
    [Serializable] class CodeResp { public string code; public string error; public string detail; public long expires; }
    [Serializable] class StartResp { public string url; public string error; public string detail; }

    public static string Name = "";
    public static string Code = "";
    public static string Invite = "https://discord.gg/INVITE_CODE";
    public static string Error = "";
    public static bool Linked, Checked, Busy, OAuth, Waiting;
    static float codeUntil, lastPoll = -99f;
    static int checkedChar = -1;
    /// <summary>
    /// A code counts as fresh only while non-empty and inside its 870 s window.
    /// </summary>
    public static bool CodeFresh => !string.IsNullOrEmpty(Code) && Time.unscaledTime < codeUntil;
    public static float CodeLeft => Mathf.Max(0f, codeUntil - Time.unscaledTime);

    static UnityWebRequest Req(string method, string path, string body = null) {
        UnityWebRequest r = new UnityWebRequest(Online.BaseUrl + path, method);
        r.downloadHandler = new DownloadHandlerBuffer();
        r.timeout = 8;
        // A body is sent as UTF-8 JSON; a GET without a body has no upload handler.
        if (body != null) { r.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(body)); r.SetRequestHeader("Content-Type", "application/json"); }
        if (Online.SignedIn) r.SetRequestHeader("Authorization", "Bearer " + Online.Token);
        return r;
    }

    static bool CanTalk => Online.I && Online.SignedIn && !Online.LocalArtReview;

    // Once per character, to find out whether this login is already linked.
    public static void Tick(Player p) {
        if (!CanTalk || !p) return;
        // Keyed by character id, so switching characters triggers exactly one new status check.
        if (checkedChar != Online.CharId) { checkedChar = Online.CharId; Refresh(); }
    }

    // Keep checking while not linked, faster while waiting on the browser.
    public static void Poll() {
        if (!CanTalk || Busy || Linked) return;
        // Polls every 4 s, or every 2 s after Connect opened the browser.
        if (Time.unscaledTime - lastPoll < (Waiting ? 2f : 4f)) return;
        lastPoll = Time.unscaledTime;
        Refresh();
    }

    public static void Refresh() { if (CanTalk) Online.I.StartCoroutine(DoStatus()); }
    static System.Collections.IEnumerator DoStatus() {
        using (UnityWebRequest r = Req("GET", "/api/discord/status")) {
            yield return r.SendWebRequest();
            // A failed request changes nothing; the previous status stands.
            if (r.result != UnityWebRequest.Result.Success) yield break;
            Status s = null;
            try { s = JsonUtility.FromJson<Status>(r.downloadHandler.text); } catch { }
            if (s == null) yield break;
            bool was = Linked;
            Checked = true; Linked = s.linked; OAuth = s.oauth;
            // The name is empty when the server gives no discord object.
            Name = s.discord != null ? s.discord.name ?? "" : "";
            if (Linked) Waiting = false;
            if (!string.IsNullOrEmpty(s.invite)) Invite = s.invite;
            if (Linked) {
                Code = "";
                // A linked login always gets Echo; the banner only shows when the link is new.
                GiveEcho(Player.I, justLinked: !was);
            }
        }
    }

    // The OAuth start link is kept for 480 s and only for the token that fetched it.
    public static bool StartReady => !string.IsNullOrEmpty(startUrl) && startFor == Online.Token && Time.unscaledTime - startAt < 480f;
    static string startUrl, startFor;
    static bool starting;
    static float startAt = -999f;        // when this client last fetched the start link
    static float startRetryAt;           // back off while the start request keeps failing
    static float startBackoff = 10f;
    public static void PrepareStart() {
        // The cached link belongs to the current token; a different sign-in drops it.
        if (startFor != Online.Token) { startFor = Online.Token; startUrl = null; startRetryAt = 0; startBackoff = 10; }
        if (!CanTalk || starting || StartReady || Linked || Time.unscaledTime < startRetryAt) return;
        starting = true;
        Online.I.StartCoroutine(DoStart());
    }
    static System.Collections.IEnumerator DoStart() {
        string token = Online.Token;
        using (UnityWebRequest r = Req("POST", "/api/discord/start", "{\"lang\":\"" + (Loc.Pt ? "pt" : "en") + "\"}")) {
            yield return r.SendWebRequest();
            starting = false;
            // A slow start can outlive the session that started it. Never let it touch another session's state.
            if (token != Online.Token) yield break;
            StartResp s = null;
            try { s = JsonUtility.FromJson<StartResp>(r.downloadHandler.text); } catch { }
            // Success resets the backoff and clears any shown error.
            if (s != null && !string.IsNullOrEmpty(s.url)) { startUrl = s.url; startAt = Time.unscaledTime; Error = ""; startBackoff = 10f; }
            else {
                startRetryAt = Time.unscaledTime + startBackoff;         // retry less often while it fails
                // The wait grows 10 → 20 → 40 → 80 → 120 s and then stays at 120.
                startBackoff = Mathf.Min(startBackoff * 2f, 120f);       // 10 s / 20 / 40 / 80 / 120
                if (s != null && !string.IsNullOrEmpty(s.detail)) Error = s.detail;  // the server's reason
            }
        }
    }

    // Opens the cached start link in the browser and waits for the link to land.
    public static void Connect() { if (StartReady) { Application.OpenURL(startUrl); startUrl = null; Waiting = true; lastPoll = Time.unscaledTime; } }

    // `Busy` is cleared by the coroutine once the response arrives.
    public static void RequestCode() {
        if (!CanTalk || Busy) return;
        Error = "";
        Busy = true;
        Online.I.StartCoroutine(DoCode());
    }
    static System.Collections.IEnumerator DoCode() {
        using (UnityWebRequest r = Req("POST", "/api/discord/code", "{}")) {
            yield return r.SendWebRequest();
            // Busy clears on every outcome, including network failure, so another request can
            // follow.
            Busy = false;
            CodeResp c = null;
            try { c = JsonUtility.FromJson<CodeResp>(r.downloadHandler.text); } catch { }
            // The 870 s window is measured on this client, from when the response arrived.
            if (c != null && !string.IsNullOrEmpty(c.code)) { Code = c.code; codeUntil = Time.unscaledTime + 870f; }
            // The server's detail if it gave one, else a generic message.
            else Error = c != null && !string.IsNullOrEmpty(c.detail) ? c.detail : "Can't reach the rift - try again.";
        }
    }

    public static void Unlink() {
        if (!CanTalk) return;
        Online.I.StartCoroutine(DoUnlink());
    }
    static System.Collections.IEnumerator DoUnlink() {
        using (UnityWebRequest r = Req("POST", "/api/discord/unlink", "{}")) yield return r.SendWebRequest();
        // Local state clears whether or not the unlink request succeeded.
        Linked = false; Name = ""; Code = "";
    }

    // Echo, the companion for linked players: granted once, with a banner when the link is new.
    static void GiveEcho(Player p, bool justLinked) {
        // No Echo pet index, or a player who already owns it, means no grant and no banner.
        int e = Pets.EchoIndex; if (!p || e < 0 || Pets.Owned(p, e)) return;
        Pets.Grant(p, e, false);
        if (justLinked) Hud.Banner("DISCORD LINKED!", "Echo the Elemental joined you  ·  your roles are on their way", Art.Hex("7c86ff"));
    }

    // Posts a run event (item, power, name, rarity, shiny, region) to the server feed.
    public static void Feed(string kind, string item = null, string power = null, string name = null, int rarity = 0, bool shiny = false, string region = null) {
        Player p = Player.I;
        if (!CanTalk || !p || Game.Trial) return;
        // Every free string goes through Q; kind does not and is inserted as given.
        string body = "{\"kind\":\"" + kind + "\",\"data\":{\"char\":" + Q(Online.CharName ?? "") + ",\"cls\":" + Q(p.cls.ToString())
                    + ",\"level\":" + p.level + (item != null ? ",\"item\":" + Q(item) : "") + (power != null ? ",\"power\":" + Q(power) : "")
                    + (name != null ? ",\"name\":" + Q(name) : "") + ",\"rarity\":" + rarity
                    + ",\"shiny\":" + (shiny ? "true" : "false") + (region != null ? ",\"region\":" + Q(region) : "") + "}}";
        Online.I.StartCoroutine(Send(body));
    }
    static string Q(string s) {                  // JSON string: escape quotes and backslashes, replace control chars with spaces
        var sb = new System.Text.StringBuilder("\"");
        string v = s ?? "";
        // Control chars below 32 become spaces, so newlines and tabs never break the JSON string.
        for (int i = 0; i < v.Length; i++) { char c = v[i]; if (c == '"' || c == '\\') sb.Append('\\').Append(c); else if (c < 32) sb.Append(' '); else sb.Append(c); }
        return sb.Append('"').ToString();
    }
    static System.Collections.IEnumerator Send(string json) {
        // The response is ignored; a failed post isn't retried.
        using (UnityWebRequest r = Req("POST", "/api/feed", json)) yield return r.SendWebRequest();
    }

    public static void Copy(string text) { GUIUtility.systemCopyBuffer = text; }
}
}
