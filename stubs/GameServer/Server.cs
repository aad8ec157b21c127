// Plain stand-in for the game's server (a game's server is not rebuilt): the host, the request log, the JSON answers
// and who is calling. Each area of the API is a part of this class in its own file (Accounts.cs, Heroes.cs, …); the
// areas keep their state in memory, behind `gate`.
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace GameServer;

public sealed partial class Server : IDisposable
{
    readonly WebApplication app;
    readonly TextWriter log;
    /// Guards every area's state: requests run on many threads.
    readonly object gate = new object();

    /// The address it listens on (with the real port when it was started on port 0).
    public string Url { get; }

    /// The answers' JSON keeps the names as the client's [Serializable] classes spell them.
    /// (No HTML escaping: the answers go to the game, and a URL in them reads as it is.)
    internal static readonly JsonSerializerOptions Json = new JsonSerializerOptions { PropertyNamingPolicy = null, IncludeFields = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    Server(string url, TextWriter log)
    {
        this.log = log ?? TextWriter.Null;
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        app = builder.Build();
        app.UseWebSockets();
        app.Use(async (ctx, next) =>
        {
            await next();
            Log(ctx.Request.Method + " " + ctx.Request.Path + ctx.Request.QueryString + " -> " + ctx.Response.StatusCode);
        });
        MapAccounts(app);
        MapHeroes(app);
        MapServices(app);
        MapRooms(app);
        MapSocial(app);
        MapStreams(app);
        app.StartAsync().GetAwaiter().GetResult();
        Url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
    }

    /// Starts the stand-in on `url` (an http://127.0.0.1:PORT address; port 0 takes a free one), logging to `log`.
    public static Server Start(string url, TextWriter log = null) => new Server(url, log);

    public void WaitForShutdown() => app.WaitForShutdown();

    public void Dispose() => app.StopAsync().GetAwaiter().GetResult();

    /// One line on the log (stdout when run as a program).
    internal void Log(string line) { lock (log) { log.WriteLine(line); log.Flush(); } }

    // The areas, one file each.
    partial void MapAccounts(WebApplication app);
    partial void MapHeroes(WebApplication app);
    partial void MapServices(WebApplication app);
    partial void MapRooms(WebApplication app);
    partial void MapSocial(WebApplication app);
    partial void MapStreams(WebApplication app);

    /// A JSON answer with the given status.
    internal static IResult Reply(object body, int status = 200) => Results.Json(body, Json, statusCode: status);

    /// The request's JSON body as T (a new T when it is empty or unreadable).
    internal static async Task<T> Body<T>(HttpRequest request) where T : new()
    {
        try { return await JsonSerializer.DeserializeAsync<T>(request.Body, Json) ?? new T(); }
        catch (JsonException) { return new T(); }
    }

    /// The account whose token the request carries (`Authorization: Bearer …`), or null.
    internal Account Caller(HttpRequest request)
    {
        string auth = request.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        lock (gate) return tokens.TryGetValue(auth.Substring(7).Trim(), out var a) ? a : null;
    }

    /// The answer to a request without a live token.
    internal static IResult Unauthorized() => Reply(new { error = "unauthorized", detail = "Please sign in again." }, 401);
}
