/// The game's server stand-in (stubs/GameServer), started in-process on a free loopback port for one test, with
/// its log kept; the host reaches it through JALSAFEN_SERVER (`Play.Run(..., server: s.Url)`).
sealed class StandIn : IDisposable
{
    readonly StringWriter log = new StringWriter();

    public readonly GameServer.Server Server;

    public StandIn()
    {
        // Tests wait on host processes from pool threads; the stand-in's requests must not queue behind them.
        ThreadPool.SetMinThreads(64, 64);
        Server = GameServer.Server.Start("http://127.0.0.1:0", log);
    }

    public string Url => Server.Url;

    /// What the stand-in logged so far (requests, and the mail it would send).
    public string Log { get { lock (log) return log.ToString(); } }

    public void Dispose() => Server.Dispose();
}
