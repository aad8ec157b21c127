// Plain stand-in for the game's server (a game's server is not rebuilt): each hero's activities — today's missions,
// the five daily chests, the 28-day attendance — and its award ledger (`Activities.Award`), numbered by the hero's
// revision and shared with the battle pass. A claim is paid once: the same claim again replays the award it made.
namespace GameServer;

public sealed partial class Server
{
    /// The missions in the client's order (`Activities.MissionKinds`, `Targets`).
    static readonly string[] MissionKinds = { "login", "kills", "elites", "bounty", "rift", "event", "gear" };
    static readonly int[] MissionTargets = { 1, 40, 3, 1, 1, 1, 5 };
    /// Attendance days whose chest holds an Elemental (the client's `ActElementalDays`).
    static readonly int[] ElementalDays = { 4, 11, 18, 25 };

    /// One award as the client's `Activities.Award` reads it.
    public sealed class Award
    {
        public string id, kind;
        public int index, gold, bonusGold, petFallback, charId, revision;
        public bool duplicate;
        public object[] items = Array.Empty<object>();
        public int elemental = -1;
        internal string day;
        internal int cycle;
    }

    /// A hero's activity state and its award ledger (its revision is the ledger's length).
    sealed class ActivityBook
    {
        public string day;
        public int cycle = 1, presences;
        public int[] missions = new int[7];
        public readonly List<int> dailyClaimed = new List<int>(), claimedDays = new List<int>();
        public long version;
        public readonly HashSet<string> events = new HashSet<string>();
        public readonly List<Award> awards = new List<Award>();
    }

    readonly Dictionary<int, ActivityBook> books = new Dictionary<int, ActivityBook>();

    class ActivityEvent { public string id, kind, day; public int value; }
    class ActivityRequest { public int charId, revision, index, cycle; public string day, kind; public ActivityEvent[] events; }

    /// The hero's book, turned over to today: a new day counts a presence (a full, collected cycle starts the next
    /// one) and entering the game completes the login mission (call under `gate`).
    ActivityBook Book(Hero h)
    {
        if (!books.TryGetValue(h.id, out var b)) books[h.id] = b = new ActivityBook();
        if (b.day != Today)
        {
            b.day = Today;
            b.missions = new int[7];
            b.missions[0] = 1;
            b.dailyClaimed.Clear();
            b.events.Clear();
            if (b.presences < 28) b.presences++;
            else if (b.claimedDays.Count == 28) { b.cycle++; b.presences = 1; b.claimedDays.Clear(); }
            b.version++;
        }
        return b;
    }

    static int Points(ActivityBook b) => Enumerable.Range(0, 7).Count(i => b.missions[i] >= MissionTargets[i]) * 20;

    /// Gold of the five daily chests and of the 28 attendance days, rising with the hero's level.
    static int[] DailyGold(int level) => new[] { 1, 2, 3, 4, 6 }.Select(n => n * (25 + 5 * level)).ToArray();
    static int[] AttendanceGold(int level) =>
        Enumerable.Range(1, 28).Select(d => (d == 28 ? 10 : d % 7 == 0 ? 4 : 2) * (25 + 5 * level)).ToArray();
    const int ElementalFallback = 500;

    static long NextMidnight => new DateTimeOffset(DateTime.UtcNow.Date.AddDays(1), TimeSpan.Zero).ToUnixTimeMilliseconds();

    object ActivityState(ActivityBook b, Hero h, Account a) => new
    {
        b.day, resetAt = NextMidnight, stateVersion = b.version, serverNow = Now, charId = h.id, points = Points(b),
        b.cycle, b.presences,
        nextAttendance = Enumerable.Range(1, b.presences).FirstOrDefault(d => !b.claimedDays.Contains(d)),
        heroRevision = b.awards.Count, rewardLevel = h.level, b.missions,
        claimedDays = b.claimedDays.ToArray(), dailyClaimed = b.dailyClaimed.ToArray(), elementalDays = ElementalDays,
        dailyGold = DailyGold(h.level), attendanceGold = AttendanceGold(h.level), vip = Vip(a),
        requiresCollection = b.presences == 28 && b.claimedDays.Count < 28, allElementalsMaxed = false,
        verificationRequired = false, elementalFallback = ElementalFallback,
    };

    /// Appends an award to the hero's ledger as its next revision (call under `gate`).
    static Award Pay(ActivityBook b, Award w)
    {
        w.id = Guid.NewGuid().ToString("N");
        w.revision = b.awards.Count + 1;
        b.awards.Add(w);
        return w;
    }

    /// The awards that a client at `revision` has not applied yet.
    static Award[] Unapplied(ActivityBook b, int revision) => b.awards.Where(w => w.revision > revision).ToArray();

    void MapActivities(WebApplication app)
    {
        app.MapGet("/api/activities", (int charId, int revision, HttpRequest req) =>
        {
            var a = Caller(req);
            if (a == null) return Reply(new { ok = false, error = "unauthorized" }, 401);
            lock (gate)
            {
                var h = OwnHero(a, charId);
                if (h == null) return Reply(new { ok = false, error = "not_found" }, 404);
                var b = Book(h);
                return Reply(new { ok = true, state = ActivityState(b, h, a), awards = Unapplied(b, revision) });
            }
        });
        app.MapPost("/api/activities/progress", async (HttpRequest req) =>
        {
            var a = Caller(req);
            if (a == null) return Reply(new { ok = false, error = "unauthorized" }, 401);
            var r = await Body<ActivityRequest>(req);
            lock (gate)
            {
                var h = OwnHero(a, r.charId);
                if (h == null) return Reply(new { ok = false, error = "not_found" }, 404);
                var b = Book(h);
                foreach (var e in r.events ?? Array.Empty<ActivityEvent>())
                {
                    // Each event counts once, on its own day, up to the mission's target.
                    if (e?.id == null || e.day != b.day || e.value < 1 || e.value > 40 || !b.events.Add(e.id)) continue;
                    int m = Array.IndexOf(MissionKinds, e.kind);
                    if (m <= 0) continue;
                    b.missions[m] = Math.Min(MissionTargets[m], b.missions[m] + e.value);
                    PassProgress(a, h, e.kind, e.value);
                }
                b.version++;
                return Reply(new { ok = true, state = ActivityState(b, h, a), awards = Unapplied(b, r.revision) });
            }
        });
        app.MapPost("/api/activities/claim", async (HttpRequest req) =>
        {
            var a = Caller(req);
            if (a == null) return Reply(new { ok = false, error = "unauthorized" }, 401);
            var r = await Body<ActivityRequest>(req);
            lock (gate)
            {
                var h = OwnHero(a, r.charId);
                if (h == null) return Reply(new { ok = false, error = "not_found" }, 404);
                var b = Book(h);
                bool daily = r.kind == "daily";
                if (!daily && r.kind != "attendance") return Reply(new { ok = false, error = "not_available" }, 400);
                // The same claim again replays the award it made; nothing is paid twice.
                var made = b.awards.Find(w => w.kind == r.kind && w.index == r.index && w.cycle == b.cycle && (!daily || w.day == b.day));
                if (made != null)
                    return Reply(new { ok = true, replayed = true, recipient = h.id, reward = made, state = ActivityState(b, h, a),
                        awards = Unapplied(b, r.revision) });
                bool open = r.cycle == b.cycle && (daily
                    ? r.day == b.day && r.index >= 1 && r.index <= 5 && Points(b) >= r.index * 20
                    : r.index >= 1 && r.index <= b.presences);
                if (!open) return Reply(new { ok = false, error = "not_available" }, 409);
                int gold = (daily ? DailyGold(h.level) : AttendanceGold(h.level))[r.index - 1];
                var w = new Award { kind = r.kind, index = r.index, charId = h.id, day = b.day, cycle = b.cycle, gold = gold,
                    bonusGold = Vip(a) ? gold / 2 : 0 };
                // An Elemental day's chest holds one of the first eight Elementals of the client's book.
                if (!daily && ElementalDays.Contains(r.index)) { w.elemental = Random.Shared.Next(8); w.gold = 0; w.bonusGold = 0; }
                Pay(b, w);
                (daily ? b.dailyClaimed : b.claimedDays).Add(r.index);
                b.version++;
                Log("activities: " + a.Name + " claimed " + r.kind + " " + r.index + " (revision " + w.revision + ", " + w.gold + " gold)");
                return Reply(new { ok = true, recipient = h.id, reward = w, state = ActivityState(b, h, a), awards = Unapplied(b, r.revision) });
            }
        });
    }
}
