// Plain stand-in for the game's server (a game's server is not rebuilt): the store catalog, checkout tickets, the
// subscription portal, and `/api/store/go`, a plain billing stand-in (billing is not rebuilt) that answers unpaid and
// grants nothing. What an account owns changes only by a test's own in-process call (`Grant`, `GrantVip`).
namespace GameServer;

public sealed partial class Server
{
    /// The catalog (prices in cents, USD), as the client's `StoreCatalog.Product` reads it.
    static readonly Dictionary<string, Product> Products = new Dictionary<string, Product>
    {
        ["soulreaper"] = new Product(999, 999, 0, 0, "payment"),
        ["awakened"] = new Product(1999, 1999, 0, 0, "payment"),
        ["vip_month"] = new Product(499, 499, 30, 1, "subscription"),
        ["vip_quarter"] = new Product(1299, 1497, 90, 3, "subscription"),
        ["vip_year"] = new Product(3999, 5988, 365, 12, "subscription"),
        ["vip_pass"] = new Product(599, 599, 30, 0, "payment"),
        ["vip_gift"] = new Product(599, 599, 30, 0, "payment"),
    };

    sealed record Product(int price, int basePrice, int days, int intervalMonths, string mode)
    {
        public int discountPercent => 100 - price * 100 / basePrice;
        public bool enabled => true;
    }

    /// A checkout ticket or a portal visit, waiting at `/api/store/go`.
    sealed record StoreVisit(string what, Account account);
    readonly Dictionary<string, StoreVisit> visits = new Dictionary<string, StoreVisit>();

    class TicketQuote { public int price; public string currency; }
    class TicketReq { public string kind, platform, to; public TicketQuote quote; }

    /// A URL of the shape the client accepts: this server's own `/api/store/go?` (call under `gate`).
    string Visit(string what, Account a)
    {
        string id = Guid.NewGuid().ToString("N");
        visits[id] = new StoreVisit(what, a);
        return Url + "/api/store/go?v=" + id;
    }

    static IResult StoreError(string error, string detail, int status) => Reply(new { error, detail }, status);

    void MapStore(WebApplication app)
    {
        app.MapGet("/api/store/catalog", (HttpRequest req) =>
        {
            var a = Caller(req);
            lock (gate)
            {
                bool vip = a != null && Vip(a);
                return Reply(new
                {
                    open = true, currency = "USD", items = Products, vipDaysForSoulreaper = 90,
                    me = a == null ? null : new
                    {
                        name = a.Name, vipUntil = vip ? a.VipUntil.ToUnixTimeMilliseconds() : 0,
                        vipDays = vip ? (int)Math.Ceiling((a.VipUntil - DateTimeOffset.UtcNow).TotalDays) : 0,
                        soulreaperForever = a.Owned.Contains("class_soulreaper"), awakenedForever = a.Owned.Contains("class_awakened"),
                        subscription = vip && a.Plan != null ? new { status = "active", provider = "stripe", kind = a.Plan, endsAtPeriodEnd = false } : null, owned = a.Owned.ToArray(),
                    },
                });
            }
        });
        app.MapPost("/api/store/ticket", async (HttpRequest req) =>
        {
            var a = Caller(req);
            if (a == null) return Unauthorized();
            var t = await Body<TicketReq>(req);
            lock (gate)
            {
                if (t.kind == null || !Products.ContainsKey(t.kind)) return StoreError("kind", "No such product.", 400);
                if ((t.kind == "soulreaper" && a.Owned.Contains("class_soulreaper")) || (t.kind == "awakened" && a.Owned.Contains("class_awakened")))
                    return StoreError("owned", "You already own this.", 409);
                if (t.quote != null && (t.quote.currency != "USD" || t.quote.price != Products[t.kind].price))
                    return StoreError("price_changed", "The price changed. Check the new price.", 409);
                string what = t.kind;
                if (t.kind == "vip_gift")
                {
                    var friend = Find(t.to);
                    if (friend == null || friend == a) return StoreError("not_found", "No other player by that name.", 404);
                    what += " to " + friend.Name;
                }
                string url = Visit(what, a);
                Log("store: ticket for " + what + " (" + t.platform + ") by " + a.Name);
                return Reply(new { url });
            }
        });
        app.MapPost("/api/store/portal", (HttpRequest req) =>
        {
            var a = Caller(req);
            if (a == null) return Unauthorized();
            lock (gate) return Reply(new { url = Visit("the subscription portal", a) });
        });
        // The billing stand-in: what a browser would reach. Nothing is taken, so nothing is granted.
        app.MapGet("/api/store/go", (string v) =>
        {
            StoreVisit visit;
            lock (gate) if (v == null || !visits.TryGetValue(v, out visit)) return Results.NotFound();
            Log("billing: " + visit.what + " for " + visit.account.Name + " stays unpaid (billing is not here)");
            return Results.Text("Billing is not part of this stand-in: " + visit.what + " for " + visit.account.Name + " stays unpaid.\n",
                statusCode: 402);
        });
    }
}
