// Plain stand-in for the game's server (a game's server is not rebuilt): each account's heroes and their saves.
namespace GameServer;

public sealed partial class Server
{
    /// One saved hero: the client's `CharRow`.
    public sealed class Hero
    {
        public int id; public int slot; public int level; public string name; public string cls; public string map;
        public int locked; public string data; public long updated;
        internal int owner;
    }

    readonly List<Hero> heroes = new List<Hero>();
    int nextHero = 1;
    int failSaves;

    /// Test hook, in-process only (no endpoint or setting reaches it): the next `count` saves answer 503, as a
    /// server under load does, so a test sees the client retry.
    public void FailSaves(int count)
    {
        lock (gate) failSaves = count;
    }

    class CharCreate { public string name; public string cls; public string data; public string map; public int level; }
    class CharPut { public string data; public string map; public string cls; public int level; }

    static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// How many heroes the account may keep: 4, 8 with VIP (call under `gate`).
    static int Slots(Account a) => Vip(a) ? 8 : 4;
    static bool Vip(Account a) => a.Owned.Contains("vip") && a.VipUntil > DateTimeOffset.UtcNow;

    /// Whether the account may play the class that `cls` names, as the client reads it (Enum.TryParse: a name or a
    /// number, comma-joined ones or'd), by the rules of its class screen (call under `gate`).
    bool MayPlay(Account a, string cls)
    {
        int c = 0;
        foreach (var part in (cls ?? "").Split(','))
        {
            int i = Array.IndexOf(Classes, part.Trim());
            if (i < 0 && !int.TryParse(part, out i)) return true;   // the client reads it as a Ranger
            c |= i;
        }
        return c switch
        {
            3 => Vip(a) || heroes.Any(h => h.owner == a.Id && h.level >= 50),
            4 => a.Owned.Contains("class_soulreaper") || Vip(a),
            5 => a.Owned.Contains("class_awakened"),
            _ => true,
        };
    }

    static IResult NotOwned() => Reply(new { ok = false, error = "class_locked", detail = "Your account doesn't own that class." }, 403);

    partial void MapHeroes(WebApplication app)
    {
        app.MapGet("/api/chars", (HttpRequest req) =>
        {
            var a = Caller(req);
            if (a == null) return Unauthorized();
            lock (gate)
            {
                var mine = heroes.Where(h => h.owner == a.Id).OrderBy(h => h.slot).ToArray();
                // A hero beyond the slots the account has now (VIP ran out) is kept, locked.
                foreach (var h in mine) h.locked = h.slot >= Slots(a) ? 1 : 0;
                return Reply(new { chars = mine, max = Slots(a),
                    owned = a.Owned.ToArray(), vip_until = a.VipUntil.ToUnixTimeMilliseconds(), now = Now });
            }
        });
        app.MapPost("/api/chars", async (HttpRequest req) =>
        {
            var a = Caller(req);
            if (a == null) return Unauthorized();
            var c = await Body<CharCreate>(req);
            lock (gate)
            {
                var mine = heroes.Where(h => h.owner == a.Id).ToList();
                if (mine.Count >= Slots(a))
                    return Reply(new { ok = false, error = "slots", detail = "All hero slots are taken." }, 409);
                if (string.IsNullOrWhiteSpace(c.name) || c.name.Trim().Length > 16)
                    return Reply(new { ok = false, error = "name", detail = "Give your hero a name (16 characters at most)." }, 400);
                if (!MayPlay(a, c.cls)) return NotOwned();
                int slot = Enumerable.Range(0, Slots(a)).First(s => mine.All(h => h.slot != s));
                var h = new Hero { id = nextHero++, slot = slot, level = Math.Max(1, c.level), name = c.name.Trim(), cls = c.cls,
                    map = c.map ?? "LumenVale", data = c.data ?? "{}", updated = Now, owner = a.Id };
                heroes.Add(h);
                return Reply(new { ok = true, @char = h });
            }
        });
        app.MapGet("/api/chars/{id:int}", (int id, HttpRequest req) =>
        {
            var a = Caller(req);
            if (a == null) return Unauthorized();
            lock (gate)
            {
                var h = heroes.Find(x => x.id == id && x.owner == a.Id);
                return h == null ? Reply(new { ok = false, error = "not_found", detail = "No such hero." }, 404) : Reply(new { ok = true, @char = h });
            }
        });
        app.MapPut("/api/chars/{id:int}", async (int id, HttpRequest req) =>
        {
            var a = Caller(req);
            if (a == null) return Unauthorized();
            var p = await Body<CharPut>(req);
            lock (gate)
            {
                var h = heroes.Find(x => x.id == id && x.owner == a.Id);
                if (h == null) return Reply(new { ok = false, error = "not_found" }, 404);
                // Only the device that holds the seat saves: another one took the account.
                if (!SeatHeld(a, SeatOf(req))) return Reply(new { ok = false, error = "seat_lost", detail = "Your account is playing elsewhere." }, 409);
                if (p.cls != null && p.cls != h.cls && !MayPlay(a, p.cls)) return NotOwned();
                if (failSaves > 0) { failSaves--; return Reply(new { ok = false, error = "busy", detail = "Try again soon." }, 503); }
                h.data = p.data ?? h.data; h.map = p.map ?? h.map; h.cls = p.cls ?? h.cls; h.level = p.level;
                h.updated = Now;
                return Reply(new { ok = true });
            }
        });
        app.MapDelete("/api/chars/{id:int}", (int id, HttpRequest req) =>
        {
            var a = Caller(req);
            if (a == null) return Unauthorized();
            lock (gate)
                return heroes.RemoveAll(x => x.id == id && x.owner == a.Id) > 0 ? Reply(new { ok = true })
                    : Reply(new { ok = false, error = "not_found" }, 404);
        });
    }
}
