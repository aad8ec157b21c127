// Plain stand-in for the game's server (a game's server is not rebuilt): the leaderboards. Each account's best per
// board is kept all time and per UTC day; the Daily Gauntlet is timed (lowest first) and is one board a day.
namespace GameServer;

public sealed partial class Server
{
    static readonly Dictionary<string, string> BoardTitles = new Dictionary<string, string>
    {
        ["level"] = "Hero Level", ["rares"] = "Rare Hunter", ["style"] = "Style Master",
        ["daily"] = "Daily Gauntlet", ["bosses"] = "Colossus Slayer", ["feats"] = "Feat Hunter",
    };

    sealed class Score { public Account account; public long value; public long at; }

    /// "board|all" or "board|yyyy-MM-dd" -> each account's best.
    readonly Dictionary<string, Dictionary<int, Score>> scores = new Dictionary<string, Dictionary<int, Score>>();

    class ScoreReq { public string board; public long value; }

    static bool LowerIsBetter(string board) => board == "daily";

    static string BoardKey(string board, bool daily) => board + "|" + (daily || board == "daily" ? Today : "all");

    /// A board best first; ties go to the earlier score (call under `gate`).
    List<Score> Ranked(string board, bool daily)
    {
        if (!scores.TryGetValue(BoardKey(board, daily), out var rows)) return new List<Score>();
        var ordered = LowerIsBetter(board) ? rows.Values.OrderBy(s => s.value) : rows.Values.OrderByDescending(s => s.value);
        return ordered.ThenBy(s => s.at).ToList();
    }

    /// A board best first, for the rooms: the account's name, its best and whether it is VIP.
    internal List<(string name, long value, int vip)> Board(string board, bool daily)
    {
        lock (gate) return Ranked(board, daily).Select(s => (s.account.Name, s.value, Vip(s.account) ? 1 : 0)).ToList();
    }

    /// Keeps `value` when it beats the account's best under `key` (call under `gate`).
    void Keep(string key, string board, Account a, long value)
    {
        if (!scores.TryGetValue(key, out var rows)) scores[key] = rows = new Dictionary<int, Score>();
        if (rows.TryGetValue(a.Id, out var s) && (LowerIsBetter(board) ? value >= s.value : value <= s.value)) return;
        rows[a.Id] = new Score { account = a, value = value, at = Now };
    }

    static object Row(Score s, int rank) => new { rank, vip = Vip(s.account) ? 1 : 0, name = s.account.Name, s.value };

    void MapBoards(WebApplication app)
    {
        app.MapPost("/api/score", async (HttpRequest req) =>
        {
            var a = Caller(req);
            if (a == null) return Unauthorized();
            var s = await Body<ScoreReq>(req);
            if (s.board == null || !BoardTitles.ContainsKey(s.board)) return Reply(new { ok = false, error = "board" }, 400);
            if (s.value <= 0) return Reply(new { ok = false, error = "value" }, 400);
            lock (gate)
            {
                Keep(BoardKey(s.board, false), s.board, a, s.value);
                Keep(BoardKey(s.board, true), s.board, a, s.value);
                var ranked = Ranked(s.board, false);
                int at = ranked.FindIndex(r => r.account == a);
                return Reply(new { ok = true, best = ranked[at].value, rank = at + 1 });
            }
        });
        app.MapGet("/api/leaderboard", (string board, string period, HttpRequest req) =>
        {
            if (board == null || !BoardTitles.ContainsKey(board)) return Reply(new { board, error = "No such board." }, 404);
            bool daily = period == "daily";
            var a = Caller(req);
            lock (gate)
            {
                var ranked = Ranked(board, daily);
                int mine = a == null ? -1 : ranked.FindIndex(r => r.account == a);
                return Reply(new
                {
                    board, label = BoardTitles[board], period = daily ? "daily" : "all",
                    top = ranked.Take(50).Select((s, i) => Row(s, i + 1)).ToArray(),
                    me = mine < 0 ? null : Row(ranked[mine], mine + 1),
                });
            }
        });
    }
}
