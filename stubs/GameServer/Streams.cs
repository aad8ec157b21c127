// Plain stand-in for the game's server (a game's server is not rebuilt): the Twitch and Kick channel links and the live
// list. The streaming sites are not rebuilt either: /start hands out the address of a plain stand-in of the site's
// sign-in page, which links the account's own name as its channel when it is opened; a linked channel goes live only by
// a test's own in-process call.
using System.IO.Compression;
using System.Security.Cryptography;

namespace GameServer;

public sealed partial class Server
{
    /// One account's channel on one site, and its stream while it is live.
    sealed class StreamLink
    {
        public int owner; public string site; public string login; public string name;
        public bool live; public string title; public string game;
    }

    readonly List<StreamLink> streamLinks = new List<StreamLink>();
    /// The sign-ins that /start handed out and the page has not completed: state -> (account, site).
    readonly Dictionary<string, (int owner, string site)> streamStarts = new Dictionary<string, (int owner, string site)>();

    class StartBody { public string lang; }

    /// Test hook, in-process only: the account's `site` ("twitch" or "kick") channel is linked, as the site's sign-in
    /// would complete it.
    public void LinkStream(string name, string site, string channel)
    {
        lock (gate)
        {
            var a = Find(name);
            streamLinks.RemoveAll(l => l.owner == a.Id && l.site == site);
            streamLinks.Add(new StreamLink { owner = a.Id, site = site, login = channel.ToLowerInvariant(), name = channel });
        }
    }

    /// Test hook, in-process only: the account's linked `site` channel is streaming `game` under `title`.
    public void GoLive(string name, string site, string title, string game)
    {
        lock (gate)
        {
            var l = streamLinks.Find(x => x.owner == Find(name).Id && x.site == site);
            l.live = true; l.title = title; l.game = game;
        }
    }

    partial void MapStreams(WebApplication app)
    {
        foreach (var site in new[] { "twitch", "kick" })
        {
            app.MapGet("/api/" + site + "/status", (HttpRequest req) =>
            {
                var a = Caller(req);
                if (a == null) return Unauthorized();
                lock (gate)
                {
                    var l = streamLinks.Find(x => x.owner == a.Id && x.site == site);
                    return Reply(new { linked = l != null, live = l?.live ?? false, ready = true, login = l?.login ?? "", name = l?.name ?? "" });
                }
            });
            app.MapPost("/api/" + site + "/start", async (HttpRequest req) =>
            {
                var a = Caller(req);
                if (a == null) return Unauthorized();
                var body = await Body<StartBody>(req);
                lock (gate)
                {
                    if (streamLinks.Exists(x => x.owner == a.Id && x.site == site))
                        return Reply(new { error = "linked", detail = "This channel is already connected." }, 409);
                    string state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                    streamStarts[state] = (a.Id, site);
                    return Reply(new { url = $"{req.Scheme}://{req.Host}/api/{site}/authorize?state={state}&lang={body.lang ?? "en"}" });
                }
            });
            // The site's sign-in page that /start points at, as a plain stand-in: opening it links the channel.
            app.MapGet("/api/" + site + "/authorize", (string state) =>
            {
                lock (gate)
                {
                    if (state == null || !streamStarts.Remove(state, out var start) || start.site != site)
                        return Results.Text("This sign-in link is not valid.", statusCode: 400);
                    string name = accounts.Find(x => x.Id == start.owner).Name;
                    streamLinks.Add(new StreamLink { owner = start.owner, site = site, login = name.ToLowerInvariant(), name = name });
                    return Results.Text("Linked " + site + " channel " + name + ". You can go back to the game.");
                }
            });
            app.MapPost("/api/" + site + "/unlink", (HttpRequest req) =>
            {
                var a = Caller(req);
                if (a == null) return Unauthorized();
                lock (gate)
                    return streamLinks.RemoveAll(x => x.owner == a.Id && x.site == site) > 0 ? Reply(new { ok = true })
                        : Reply(new { ok = false, error = "not_linked", detail = "No channel is connected." }, 404);
            });
        }

        // Every live channel: account, channel login, title, game, platform.
        app.MapGet("/api/stream/live", () =>
        {
            lock (gate)
                return Reply(new { live = streamLinks.Where(l => l.live).Select(l => new { a = accounts.Find(x => x.Id == l.owner).Name,
                    l = l.login, t = l.title ?? "", g = l.game ?? "", p = l.site }).ToArray() });
        });
        // A live channel's preview: the sites' pictures are not here, so a plain PNG in the site's colour.
        app.MapGet("/api/twitch/thumb", (string l) => Thumb("twitch", l, 0x91, 0x46, 0xff));
        app.MapGet("/api/kick/thumb", (string s) => Thumb("kick", s, 0x53, 0xfc, 0x18));
    }

    IResult Thumb(string site, string channel, byte r, byte g, byte b)
    {
        lock (gate)
            if (!streamLinks.Exists(x => x.site == site && x.live && x.login == (channel ?? "").ToLowerInvariant()))
                return Reply(new { error = "offline", detail = "This channel is not live." }, 404);
        return Results.Bytes(Png(64, 36, r, g, b), "image/png");
    }

    /// A PNG of one colour (8-bit RGB, no filter).
    static byte[] Png(int width, int height, byte r, byte g, byte b)
    {
        var rows = new MemoryStream();
        using (var z = new ZLibStream(rows, CompressionLevel.Optimal, true))
            for (int y = 0; y < height; y++)
            {
                z.WriteByte(0);
                for (int x = 0; x < width; x++) { z.WriteByte(r); z.WriteByte(g); z.WriteByte(b); }
            }
        var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var header = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; header[9] = 2;
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", rows.ToArray());
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    static void Chunk(Stream png, string kind, byte[] data)
    {
        var body = System.Text.Encoding.ASCII.GetBytes(kind).Concat(data).ToArray();
        var word = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
        png.Write(word);
        png.Write(body);
        uint crc = 0xFFFFFFFF;
        foreach (byte x in body)
        {
            crc ^= x;
            for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
        }
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(word, ~crc);
        png.Write(word);
    }
}
