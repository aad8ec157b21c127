// Plain stand-in for the game's server (a game's server is not rebuilt): the Discord account link and the run feed.
// Discord's own site and bot are not rebuilt: a link started here is completed only by a test's own in-process call
// (`LinkDiscord`, standing for the bot that reads "/link CODE" or the OAuth return), and the feed is logged.
using System.Security.Cryptography;
using System.Text.Json;

namespace GameServer;

public sealed partial class Server
{
    sealed class DiscordState { public string name, code, oauthState; public long codeExpires; }

    readonly Dictionary<int, DiscordState> discord = new Dictionary<int, DiscordState>();

    DiscordState DiscordOf(Account a)
    {
        if (!discord.TryGetValue(a.Id, out var d)) discord[a.Id] = d = new DiscordState();
        return d;
    }

    /// Test hook, in-process only: Discord user `discordName` completes a pending link, by its code or its OAuth
    /// state. False when nothing waits under that code.
    public bool LinkDiscord(string codeOrState, string discordName)
    {
        lock (gate)
        {
            var (id, d) = discord.FirstOrDefault(x => x.Value.name == null && codeOrState != null &&
                ((x.Value.code == codeOrState && x.Value.codeExpires > Now) || x.Value.oauthState == codeOrState));
            if (d == null) return false;
            d.name = discordName; d.code = null; d.oauthState = null;
            Log("discord: " + accounts.Find(a => a.Id == id).Name + " linked as @" + discordName);
            return true;
        }
    }

    static string DiscordCode() => new string(Enumerable.Range(0, 6).Select(_ => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[RandomNumberGenerator.GetInt32(32)]).ToArray());

    void MapDiscord(WebApplication app)
    {
        IResult WithAccount(HttpRequest req, Func<Account, DiscordState, object> act)
        {
            var a = Caller(req);
            if (a == null) return Unauthorized();
            lock (gate) return Reply(act(a, DiscordOf(a)));
        }
        app.MapGet("/api/discord/status", (HttpRequest req) => WithAccount(req, (a, d) => new
        {
            linked = d.name != null, oauth = false, discord = d.name == null ? null : new { d.name },
            code = d.codeExpires > Now ? d.code : null, expires = d.codeExpires,
        }));
        app.MapPost("/api/discord/start", (HttpRequest req) => WithAccount(req, (a, d) =>
        {
            if (d.name != null) return new { url = (string)null, error = "linked", detail = "Your Discord account is already linked." };
            d.oauthState = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            return new { url = "https://discord.com/oauth2/authorize?response_type=code&scope=identify&state=" + d.oauthState,
                error = (string)null, detail = (string)null };
        }));
        app.MapPost("/api/discord/code", (HttpRequest req) => WithAccount(req, (a, d) =>
        {
            if (d.name != null) return new { code = (string)null, expires = 0L, error = "linked", detail = "Your Discord account is already linked." };
            d.code = DiscordCode(); d.codeExpires = Now + 900_000;
            Log("discord: link code " + d.code + " for " + a.Name);
            return new { d.code, expires = d.codeExpires, error = (string)null, detail = (string)null };
        }));
        app.MapPost("/api/discord/unlink", (HttpRequest req) => WithAccount(req, (a, d) =>
        {
            if (d.name != null) Log("discord: " + a.Name + " unlinked @" + d.name);
            d.name = null;
            return new { ok = true };
        }));
        app.MapPost("/api/feed", async (HttpRequest req) =>
        {
            var a = Caller(req);
            if (a == null) return Unauthorized();
            try
            {
                using var doc = await JsonDocument.ParseAsync(req.Body);
                Log("feed: " + a.Name + " " + doc.RootElement.GetProperty("kind").GetString() + " " + doc.RootElement.GetProperty("data").GetRawText());
                return Reply(new { ok = true });
            }
            catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
            {
                return Reply(new { ok = false, error = "body" }, 400);
            }
        });
    }
}
