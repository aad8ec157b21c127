// Plain stand-in for the game's server (a game's server is not rebuilt): the seat, the one device (`X-Seat`) that may
// play and save an account at a time.
namespace GameServer;

public sealed partial class Server
{
    /// Who holds an account's seat: the seat id, the device it was claimed from, when it was last heard from.
    sealed class Holder { public string seat; public string device; public DateTimeOffset seen; }

    readonly Dictionary<int, Holder> seats = new Dictionary<int, Holder>();

    class SeatClaim { public string seat; public bool take; }

    /// True when `seat` may act for the account: it holds the seat, or nobody does (call under `gate`).
    internal bool SeatHeld(Account a, string seat)
    {
        if (!seats.TryGetValue(a.Id, out var h)) return true;
        if (h.seat != seat) return false;
        h.seen = DateTimeOffset.UtcNow;
        return true;
    }

    /// The seat a request carries (`X-Seat`).
    static string SeatOf(HttpRequest req) => req.Headers["X-Seat"].ToString();

    /// The device as the client labels it ("name|platform"), from its User-Agent: "DrariRa/1.0 (Windows; App)".
    static string Device(HttpRequest req)
    {
        string ua = req.Headers.UserAgent.ToString();
        int open = ua.IndexOf('('), semi = ua.IndexOfAny(new[] { ';', ')' }, Math.Max(0, open));
        string name = ua.Split('/', ' ')[0];
        return open > 0 && semi > open ? name + "|" + ua.Substring(open + 1, semi - open - 1).Trim() : name;
    }

    /// Frees the account's seat if `seat` holds it (sign-out; call under `gate`).
    void ReleaseSeat(Account a, string seat)
    {
        if (seats.TryGetValue(a.Id, out var h) && h.seat == seat) seats.Remove(a.Id);
    }

    /// The seat endpoints (mapped with the accounts).
    void MapSeat(WebApplication app)
    {
        // Claim the seat: a free seat or our own is taken at once; another device's only with `take`, else the
        // answer says who holds it so the player is asked first.
        app.MapPost("/api/seat", async (HttpRequest req) =>
        {
            var a = Caller(req);
            if (a == null) return Unauthorized();
            var c = await Body<SeatClaim>(req);
            if (string.IsNullOrEmpty(c.seat)) return Reply(new { ok = false, error = "seat" }, 400);
            lock (gate)
            {
                if (seats.TryGetValue(a.Id, out var h) && h.seat != c.seat && !c.take)
                    return Reply(new { ok = false, busy = true, device = h.device, ago = (int)(DateTimeOffset.UtcNow - h.seen).TotalSeconds });
                seats[a.Id] = new Holder { seat = c.seat, device = Device(req), seen = DateTimeOffset.UtcNow };
                return Reply(new { ok = true });
            }
        });
        // Is this seat still the one that plays the account?
        app.MapGet("/api/seat", (string seat, HttpRequest req) =>
        {
            var a = Caller(req);
            if (a == null) return Unauthorized();
            lock (gate)
                return SeatHeld(a, seat) ? Reply(new { ok = true })
                    : Reply(new { ok = false, device = seats[a.Id].device, ago = (int)(DateTimeOffset.UtcNow - seats[a.Id].seen).TotalSeconds });
        });
    }
}
