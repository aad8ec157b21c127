// Plain stand-in for the game's server (a game's server is not rebuilt): the battle pass as `BattlePassClient`
// calls it. A season runs eight weeks from the first of each month (claims a week longer): 30 levels, the first at
// the start and each next one 1000 points on; missions advance on the hero's activity events (ActivityDesk.cs).
// Free-track gold is paid through the hero's award ledger. The premium track is quoted, but its checkout goes to
// billing, which is not here: nothing is paid or granted.
namespace GameServer;

public sealed partial class Server
{
    const int PassLevels = 30, PassLevelPoints = 1000, PassDailyLimit = 2;
    static readonly string[] PassSets = { "emerald", "violet", "ember", "reaper", "gold" };
    static readonly string[] PassSlots = { "helm", "gloves", "boots", "armor", "cape", "weapon", "offhand" };
    /// Prices in cents: the premium pass with one set, each extra set, and the level offers.
    static readonly (string id, int amount)[] PassPrices =
        { ("base", 999), ("extra", 499), ("skip1", 199), ("skip5", 799), ("skip10", 1399), ("finish", 2499) };

    /// A mission: scope daily, weekly (of one chapter) or season; the activity kind it counts.
    sealed record PassMission(string id, string scope, int chapter, string kind, int target, int points, string title, string titleEn);

    static readonly PassMission[] PassMissions = Enumerable.Range(1, 4).SelectMany(c => new[]
    {
        new PassMission("w" + c + "-kills", "weekly", c, "kills", 200, 1500, "Derrote 200 monstros", "Defeat 200 monsters"),
        new PassMission("w" + c + "-events", "weekly", c, "event", 3, 1000, "Participe de 3 eventos de bioma", "Join 3 biome events"),
    }).Concat(new[]
    {
        new PassMission("d-kills", "daily", 0, "kills", 40, 400, "Derrote 40 monstros", "Defeat 40 monsters"),
        new PassMission("d-elites", "daily", 0, "elites", 3, 400, "Derrote 3 elites", "Defeat 3 elites"),
        new PassMission("d-bounty", "daily", 0, "bounty", 1, 300, "Complete um contrato", "Complete a contract"),
        new PassMission("d-rift", "daily", 0, "rift", 1, 500, "Feche uma fenda", "Clear a Rift"),
        new PassMission("s-gear", "season", 0, "gear", 100, 3000, "Encontre 100 equipamentos", "Find 100 pieces of gear"),
        new PassMission("s-rift", "season", 0, "rift", 10, 3000, "Feche 10 fendas", "Clear 10 Rifts"),
    }).ToArray();

    /// One hero's pass in one season.
    sealed class PassBook
    {
        public string season;
        public int points, xpCharges, chapter = 1;
        public readonly List<int> claimedFree = new List<int>();
        /// Mission id (daily ones with their day) -> count, and the ones already scored.
        public readonly Dictionary<string, int> counts = new Dictionary<string, int>();
        public readonly HashSet<string> scored = new HashSet<string>();
        public readonly Dictionary<string, int> chapterPoints = new Dictionary<string, int>();
    }

    sealed class PassQuote { public string id, currency, displayPrice, offer; public int amount; public long expiresAt; public string[] sets; internal int owner; }

    readonly Dictionary<int, PassBook> passes = new Dictionary<int, PassBook>();
    readonly Dictionary<string, PassQuote> passQuotes = new Dictionary<string, PassQuote>();
    /// Account id -> the end of its XP boost.
    readonly Dictionary<int, long> passBoosts = new Dictionary<int, long>();

    class PassWrite { public int charId, revision, chapter, level; public string itemId, offer, quoteId; public string[] sets; }

    static long Ms(DateTime t) => new DateTimeOffset(t, TimeSpan.Zero).ToUnixTimeMilliseconds();
    static DateTime SeasonStart { get { var n = DateTime.UtcNow; return new DateTime(n.Year, n.Month, 1, 0, 0, 0, DateTimeKind.Utc); } }
    static string SeasonId => "s" + SeasonStart.ToString("yyyyMM");
    static long SeasonEnd => Ms(SeasonStart.AddDays(56));
    static long ClaimsEnd => Ms(SeasonStart.AddDays(63));
    static long ChapterUnlocks(int chapter) => Ms(SeasonStart.AddDays(7 * (chapter - 1)));

    static string MissionKey(PassMission m) => m.scope == "daily" ? m.id + "@" + Today : m.id;

    /// The hero's pass in the current season (call under `gate`).
    PassBook Pass(Hero h)
    {
        if (!passes.TryGetValue(h.id, out var p) || p.season != SeasonId) passes[h.id] = p = new PassBook { season = SeasonId };
        return p;
    }

    static int EarnedLevel(PassBook p) => Math.Min(PassLevels, 1 + p.points / PassLevelPoints);

    /// Free track: gold, an XP boost charge every fifth level. Premium track: a set piece for each slot in turn.
    static object PassReward(int level, bool premium) => premium
        ? new { id = "piece-" + level, kind = "piece", name = "Peça do set", slot = PassSlots[(level - 1) % PassSlots.Length], amount = 1, rarity = 0 }
        : level % 5 == 0
            ? new { id = "xp-" + level, kind = "xp", name = "Bônus de XP", slot = (string)null, amount = 1, rarity = 0 }
            : new { id = "gold-" + level, kind = "gold", name = FreeGold(level) + " de ouro", slot = (string)null, amount = FreeGold(level), rarity = 0 };

    static int FreeGold(int level) => 100 + 20 * level;

    /// Counts an activity event towards the pass missions; a completed mission scores its points (daily ones up to
    /// the daily limit) (call under `gate`).
    void PassProgress(Account a, Hero h, string kind, int value)
    {
        var p = Pass(h);
        long now = Now;
        if (now < Ms(SeasonStart) || now >= SeasonEnd) return;
        foreach (var m in PassMissions)
        {
            if (m.kind != kind || (m.scope == "weekly" && m.chapter != p.chapter)) continue;
            string key = MissionKey(m);
            p.counts[key] = Math.Min(m.target, p.counts.GetValueOrDefault(key) + value);
            if (p.counts[key] < m.target || p.scored.Contains(key)) continue;
            if (m.scope == "daily" && DailyScored(p) >= PassDailyLimit) continue;
            p.scored.Add(key);
            p.points += m.points;
            if (m.scope == "weekly") p.chapterPoints[m.id[..2]] = p.chapterPoints.GetValueOrDefault(m.id[..2]) + m.points;
            Log("battle pass: " + a.Name + "'s " + h.name + " completed " + m.id + " (+" + m.points + " points)");
        }
    }

    static int DailyScored(PassBook p) => PassMissions.Count(m => m.scope == "daily" && p.scored.Contains(MissionKey(m)));

    object PassState(PassBook p, Hero h, Account a)
    {
        long now = Now;
        int chapters = PassMissions.Max(m => m.chapter);
        return new
        {
            seasonId = p.season, title = "Eclipse da Forja", startsAt = Ms(SeasonStart), endsAt = SeasonEnd, claimsEndAt = ClaimsEnd,
            serverNow = now, boostUntil = passBoosts.GetValueOrDefault(a.Id),
            nextChapterAt = Enumerable.Range(1, chapters).Select(ChapterUnlocks).Where(t => t > now).DefaultIfEmpty(0L).Min(),
            charId = h.id, p.points, earnedLevel = EarnedLevel(p), premiumLevel = 0, dailyCompleted = DailyScored(p),
            dailyLimit = PassDailyLimit, pendingPoints = 0, p.xpCharges, p.chapter,
            active = now >= Ms(SeasonStart) && now < SeasonEnd, claimsOpen = now >= Ms(SeasonStart) && now < ClaimsEnd,
            ownedSets = Array.Empty<string>(), pendingCheckout = (object)null,
            missions = PassMissions.Where(m => m.scope != "weekly" || m.chapter == p.chapter).Select(m => new
            {
                m.id, m.title, m.titleEn, m.scope, m.target, count = p.counts.GetValueOrDefault(MissionKey(m)), m.points,
                claimed = p.scored.Contains(MissionKey(m)),
            }).ToArray(),
            chapters = Enumerable.Range(1, chapters).Select(c => new
            {
                number = c, points = p.chapterPoints.GetValueOrDefault("w" + c), unlocksAt = ChapterUnlocks(c),
                unlocked = ChapterUnlocks(c) <= now, selected = c == p.chapter,
            }).ToArray(),
            rewards = Enumerable.Range(1, PassLevels).Select(l => new { level = l, free = PassReward(l, false), premium = PassReward(l, true) }).ToArray(),
            claimedFree = p.claimedFree.ToArray(), pendingFree = Array.Empty<object>(),
            collection = Array.Empty<object>(), equipped = Array.Empty<object>(),
        };
    }

    static string Price(int cents) => "$" + (cents / 100) + "." + (cents % 100).ToString("00");

    void MapBattlePass(WebApplication app)
    {
        // Every call names the caller's hero; the answer carries its state and the awards it has not applied.
        IResult Call(HttpRequest req, int charId, int revision, Func<Account, Hero, PassBook, IResult> act)
        {
            var a = Caller(req);
            if (a == null) return Reply(new { ok = false, error = "unauthorized" }, 401);
            lock (gate)
            {
                var h = OwnHero(a, charId);
                if (h == null) return Reply(new { ok = false, error = "not_found" }, 404);
                var p = Pass(h);
                return act(a, h, p) ?? Reply(new { ok = true, state = PassState(p, h, a), awards = Unapplied(Book(h), revision) });
            }
        }
        static IResult Refuse(string error) => Reply(new { ok = false, error }, 409);

        app.MapGet("/api/battle-pass/state", (int charId, int revision, HttpRequest req) => Call(req, charId, revision, (a, h, p) => null));
        app.MapGet("/api/battle-pass/prices", (int charId, int revision, HttpRequest req) => Call(req, charId, revision, (a, h, p) =>
            Reply(new { ok = true, currency = "USD", prices = PassPrices.Select(x => new { x.id, displayPrice = Price(x.amount), x.amount }).ToArray() })));
        app.MapPost("/api/battle-pass/{action}", async (string action, HttpRequest req) =>
        {
            var w = await Body<PassWrite>(req);
            return Call(req, w.charId, w.revision, (a, h, p) =>
            {
                long now = Now;
                switch (action)
                {
                    case "claim":
                        if (now >= ClaimsEnd) return Refuse("claims_closed");
                        if (w.level < 1 || w.level > EarnedLevel(p)) return Refuse("level_locked");
                        if (p.claimedFree.Contains(w.level)) return Refuse("already_claimed");
                        p.claimedFree.Add(w.level);
                        if (w.level % 5 == 0) p.xpCharges++;
                        else Pay(Book(h), new Award { kind = "battle_pass", index = w.level, charId = h.id, gold = FreeGold(w.level) });
                        Log("battle pass: " + a.Name + "'s " + h.name + " claimed level " + w.level);
                        return null;
                    case "chapter":
                        if (w.chapter < 1 || w.chapter > 4 || ChapterUnlocks(w.chapter) > now) return Refuse("chapter_locked");
                        p.chapter = w.chapter;
                        return null;
                    case "boost":
                        if (passBoosts.GetValueOrDefault(a.Id) > now) return Refuse("boost_already_active");
                        if (p.xpCharges < 1) return Refuse("no_charges");
                        p.xpCharges--;
                        passBoosts[a.Id] = now + 30 * 60 * 1000;
                        return null;
                    case "equip":
                        // Only season cosmetics in the collection can be worn, and none are owned here.
                        return string.IsNullOrEmpty(w.itemId) ? null : Refuse("not_owned");
                    case "quote":
                        var sets = (w.sets ?? Array.Empty<string>()).Distinct().ToArray();
                        int offer = Array.FindIndex(PassPrices, x => x.id == w.offer);
                        if (sets.Length == 0 || sets.Any(s => !PassSets.Contains(s)) || (!string.IsNullOrEmpty(w.offer) && offer < 2))
                            return Refuse("bad_offer");
                        int amount = PassPrices[0].amount + PassPrices[1].amount * (sets.Length - 1) + (offer < 2 ? 0 : PassPrices[offer].amount);
                        var q = new PassQuote { id = Guid.NewGuid().ToString("N"), currency = "USD", amount = amount, displayPrice = Price(amount),
                            offer = w.offer ?? "", sets = sets, expiresAt = now + 10 * 60 * 1000, owner = a.Id };
                        passQuotes[q.id] = q;
                        return Reply(new { ok = true, quote = q, state = PassState(p, h, a) });
                    case "checkout":
                        if (w.quoteId == null || !passQuotes.TryGetValue(w.quoteId, out var quote) || quote.owner != a.Id) return Refuse("quote_expired");
                        if (quote.expiresAt <= now) return Refuse("quote_expired");
                        // Billing is not rebuilt: the checkout is not taken, so nothing is paid or granted.
                        Log("billing: battle pass checkout of " + quote.displayPrice + " for " + a.Name + " not taken (billing is not here)");
                        return Refuse("checkout_paused");
                    default:
                        return Reply(new { ok = false, error = "not_found" }, 404);
                }
            });
        });
    }
}
