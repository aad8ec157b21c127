// Plain stand-in for the game's server (a game's server is not rebuilt): the command line that starts it.
//   dotnet run --project stubs/GameServer -- [http://127.0.0.1:8787]
// Point the game at it with JALSAFEN_SERVER=<that address>. State lives in memory while it runs; each request is
// logged on stdout, and so is the mail that it would send (sign-up, verify and reset codes).
namespace GameServer;

static class Program
{
    static void Main(string[] args)
    {
        using var server = Server.Start(args.Length > 0 ? args[0] : "http://127.0.0.1:8787", Console.Out);
        Console.WriteLine("game server stand-in listening on " + server.Url);
        server.WaitForShutdown();
    }
}
