// Plain stand-in for the game's server (a game's server is not rebuilt): the command line that starts it.
//   dotnet run --project stubs/GameServer -- [http://127.0.0.1:8787] [--live FILE]
// Point the game at it with JALSAFEN_SERVER=<that address>. State lives in memory while it runs; each request is
// logged on stdout, and so is the mail that it would send (sign-up, verify and reset codes).
namespace GameServer;

static class Program
{
    static void Main(string[] args)
    {
        // [URL] [--live FILE]: the operator's live-config file (Live.cs).
        int live = Array.IndexOf(args, "--live");
        string url = args.Where((a, i) => live < 0 || (i != live && i != live + 1)).FirstOrDefault() ?? "http://127.0.0.1:8787";
        using var server = Server.Start(url, Console.Out);
        if (live >= 0 && live + 1 < args.Length) server.LiveFile = args[live + 1];
        Console.WriteLine("game server stand-in listening on " + server.Url);
        server.WaitForShutdown();
    }
}
