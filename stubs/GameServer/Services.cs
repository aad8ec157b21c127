// Plain stand-in for the game's server (a game's server is not rebuilt): part 2's areas, each in its own file —
// leaderboards (Boards.cs), activities (ActivityDesk.cs), the battle pass (BattlePass.cs), the store and its billing
// stand-in (Store.cs), the VIP aura (VipAura.cs), live config (Live.cs), telemetry (Telemetry.cs) and the Discord
// link and feed (DiscordLink.cs).
namespace GameServer;

public sealed partial class Server
{
    /// Today's UTC day as the client writes it.
    static string Today => DateTime.UtcNow.ToString("yyyy-MM-dd");

    /// The caller's own hero by id (call under `gate`).
    Hero OwnHero(Account a, int id) => heroes.Find(h => h.id == id && h.owner == a.Id);

    partial void MapServices(WebApplication app)
    {
        MapBoards(app);
        MapActivities(app);
        MapBattlePass(app);
        MapStore(app);
        MapVipAura(app);
        MapLive(app);
        MapTelemetry(app);
        MapDiscord(app);
    }
}
