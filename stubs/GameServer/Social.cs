// Plain stand-in for the game's server (a game's server is not rebuilt): the social area that the game's CoreSocial
// calls — friends and their requests, blocks, mutes, privacy settings, profiles and look-ups, reports (logged on
// stdout), and the parties with their invites, chat, plan and loot mode (SocialParty.cs), the shapes of SocialState.cs.
using System.Text.Json;

namespace GameServer;

public sealed partial class Server
{
    /// One account's social side (its friends, requests, blocks, mutes and privacy settings).
    sealed class SocialUser
    {
        public readonly List<int> friends = new List<int>(), incoming = new List<int>(), outgoing = new List<int>(),
            blocked = new List<int>(), muted = new List<int>();
        public bool inspect, friendRequests = true, partyInvites = true, presence = true;
        public long prefsRevision = 1;
        /// The hero it plays (the charId of its last call) and when it last called.
        public int charId;
        public long seenAt;
        public string partyId;
        /// Inviters whose group invitations it declined, and when; those it declined twice within the hour, until when.
        public readonly Dictionary<int, long> declinedAt = new Dictionary<int, long>(), invitesBlockedUntil = new Dictionary<int, long>();
        /// Action ids already applied, so the client's one retry of an action is answered and not applied twice.
        public readonly HashSet<string> applied = new HashSet<string>();
    }

    const int PageSize = 30, MaxFriends = 100, MaxRequests = 30, MaxListed = 100;
    static readonly string[] Classes = { "Ranger", "Warrior", "Duelist", "Taoist", "Soulreaper", "Awakened" };
    static readonly string[] Reasons = { "spam", "abuse", "cheat", "other" };

    readonly Dictionary<int, SocialUser> socialUsers = new Dictionary<int, SocialUser>();
    /// Goes up by one at every social change: the revision of every account's state, which the client never sees go back.
    long socialRevision = 1;

    class SocialAction
    {
        public int v; public int targetAccountId; public int charId; public string id; public string op; public string account;
        public string entityId; public string partyId; public string seat; public string text; public string reason;
        public string lootMode; public long revision; public long preferencesRevision;
        public bool inspect; public bool friendRequests; public bool partyInvites; public bool presence;
    }

    /// An answer the client refuses with the message it keeps for `error`.
    sealed class Refusal : Exception
    {
        public readonly string Error; public readonly int Status;
        public Refusal(string error, int status) { Error = error; Status = status; }
    }

    /// The account's social side (call under `gate`).
    SocialUser Social(int id)
    {
        if (!socialUsers.TryGetValue(id, out var s)) socialUsers[id] = s = new SocialUser();
        return s;
    }

    Account AccountById(int id) => accounts.Find(a => a.Id == id);

    /// Either side has blocked the other (call under `gate`).
    bool Blocked(int a, int b) => Social(a).blocked.Contains(b) || Social(b).blocked.Contains(a);

    /// The hero that the account plays: the one of its last call, else its latest save (call under `gate`).
    Hero Playing(Account a)
    {
        int id = Social(a.Id).charId;
        return heroes.Find(h => h.owner == a.Id && h.id == id) ?? heroes.Where(h => h.owner == a.Id).OrderByDescending(h => h.updated).FirstOrDefault();
    }

    /// The client's `SocialProfile` of `who` as `viewer` sees it (call under `gate`).
    object Profile(Account viewer, Account who)
    {
        var s = Social(who.Id);
        var hero = Playing(who);
        bool self = viewer.Id == who.Id, inspect = self || s.inspect, shown = self || s.presence;
        bool online = shown && Now - s.seenAt < 60_000;
        var equipped = new List<JsonElement>();
        if (inspect && hero != null)
            try
            {
                using var doc = JsonDocument.Parse(hero.data ?? "{}");
                if (doc.RootElement.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
                    foreach (var item in items.EnumerateArray())
                        if (item.TryGetProperty("eq", out var eq) && eq.ValueKind == JsonValueKind.True) equipped.Add(item.Clone());
            }
            catch (JsonException) { }
        return new
        {
            accountId = who.Id, charId = hero?.id ?? 0, account = who.Name, heroName = hero?.name ?? "",
            classId = Math.Max(0, Array.IndexOf(Classes, hero?.cls)), level = hero?.level ?? 0, rank = 0,
            map = online ? hero?.map ?? "" : "", online, away = false, vip = Vip(who), live = false,
            inspectAllowed = inspect, inspectKnown = true, powerKnown = false, equipped = equipped.ToArray(),
            bond = Bond(viewer.Id, who.Id),
        };
    }

    object[] Profiles(Account viewer, IEnumerable<int> ids) =>
        ids.Select(AccountById).Where(a => a != null).Select(a => Profile(viewer, a)).ToArray();

    /// The client's `SocialState` of the account, at page `cursor` of its friends and bonds (call under `gate`).
    object State(Account a, int cursor)
    {
        var s = Social(a.Id);
        var party = PartyOf(s);
        var bonds = BondsOf(a.Id);
        cursor = Math.Max(0, cursor);
        bool more = s.friends.Count > (cursor + 1) * PageSize || bonds.Count > (cursor + 1) * PageSize;
        return new
        {
            revision = socialRevision,
            prefs = new { s.inspect, s.friendRequests, s.partyInvites, s.presence, revision = s.prefsRevision },
            self = Profile(a, a),
            friends = Profiles(a, s.friends.Skip(cursor * PageSize).Take(PageSize)),
            incoming = Profiles(a, s.incoming), outgoing = Profiles(a, s.outgoing),
            blocked = Profiles(a, s.blocked), muted = Profiles(a, s.muted),
            members = party == null ? Array.Empty<object>() : Profiles(a, party.members),
            friendIds = s.friends.ToArray(), incomingIds = s.incoming.ToArray(), outgoingIds = s.outgoing.ToArray(),
            blockedIds = s.blocked.ToArray(), mutedIds = s.muted.ToArray(),
            recents = Array.Empty<object>(),
            party = party?.Dto(),
            partyInvites = InvitesTo(a.Id),
            bonds = bonds.Skip(cursor * PageSize).Take(PageSize).ToArray(),
            history = Array.Empty<object>(), achievements = Array.Empty<object>(),
            chat = party == null ? Array.Empty<object>() : party.ChatFor(a.Id),
            nextCursor = more ? cursor + 1 : 0,
        };
    }

    /// A `SocialReply` that carries the account's state (page 0 unless given).
    IResult Answer(Account a, object extra = null, int cursor = 0, bool replayed = false)
    {
        var body = new Dictionary<string, object>
        {
            ["v"] = 1, ["accountId"] = a.Id, ["ok"] = true, ["replayed"] = replayed, ["revision"] = socialRevision,
            ["serverNow"] = Now, ["state"] = State(a, cursor),
        };
        if (extra != null)
            foreach (var p in extra.GetType().GetProperties()) body[p.Name] = p.GetValue(extra);
        return Reply(body);
    }

    static IResult Refuse(Account a, string error, int status) =>
        Reply(new { v = 1, accountId = a?.Id ?? 0, ok = false, error, serverNow = Now }, status);

    /// The account's social side as its call finds it: the hero it plays now and that it is online (call under `gate`).
    SocialUser Seen(Account a, int charId)
    {
        var s = Social(a.Id);
        if (charId > 0 && !heroes.Exists(h => h.id == charId && h.owner == a.Id)) throw new Refusal("forbidden", 403);
        if (charId > 0) s.charId = charId;
        s.seenAt = Now;
        return s;
    }

    partial void MapSocial(WebApplication app)
    {
        app.MapGet("/api/social/config", () => Reply(new { v = 1, maxParty = MaxParty, maxFriends = MaxFriends, pollSeconds = 8, bonusSeconds = 5, available = true }));

        app.MapGet("/api/social/state", (HttpRequest req, int charId, int cursor) =>
        {
            var a = Caller(req);
            if (a == null) return Unauthorized();
            lock (gate)
                try { Seen(a, charId); return Answer(a, cursor: cursor); }
                catch (Refusal r) { return Refuse(a, r.Error, r.Status); }
        });

        app.MapGet("/api/social/profile", (HttpRequest req, int? accountId, string account) =>
        {
            var a = Caller(req);
            if (a == null) return Unauthorized();
            lock (gate)
            {
                Seen(a, 0);
                var who = accountId > 0 ? AccountById(accountId.Value) : accounts.Find(x => string.Equals(x.Name, account?.Trim(), StringComparison.OrdinalIgnoreCase));
                if (who == null) return Refuse(a, "not_found", 404);
                return Reply(new { v = 1, accountId = a.Id, ok = true, serverNow = Now, profile = Profile(a, who) });
            }
        });

        app.MapPost("/api/social/action", async (HttpRequest req) =>
        {
            var a = Caller(req);
            if (a == null) return Unauthorized();
            var act = await Body<SocialAction>(req);
            lock (gate)
            {
                string said = "social: " + a.Name + " " + act.op + (act.targetAccountId > 0 ? " #" + act.targetAccountId : "") +
                    (string.IsNullOrEmpty(act.account) ? "" : " " + act.account) + " -> ";
                try
                {
                    var s = Seen(a, act.charId);
                    if (act.v != 1 || string.IsNullOrEmpty(act.id) || act.id.Length > 64) throw new Refusal("bad_request", 400);
                    if (s.applied.Contains(act.id)) { Log(said + "replayed"); return Answer(a, replayed: true); }
                    object extra = Apply(a, s, act);
                    s.applied.Add(act.id);
                    socialRevision++;
                    Log(said + "ok");
                    return Answer(a, extra);
                }
                catch (Refusal r) { Log(said + r.Error); return Refuse(a, r.Error, r.Status); }
            }
        });

        app.MapGet("/api/social/bonus", (HttpRequest req, int charId, string nonce) =>
        {
            var a = Caller(req);
            if (a == null) return Unauthorized();
            lock (gate)
                try
                {
                    Seen(a, charId);
                    return Reply(new { v = 1, accountId = a.Id, ok = true, serverNow = Now, bonus = Lease(a, charId, req.Headers["X-Seat"].ToString(), nonce ?? "") });
                }
                catch (Refusal r) { return Refuse(a, r.Error, r.Status); }
        });
    }

    /// Applies one action of the caller; what it answers beside the state (call under `gate`).
    object Apply(Account a, SocialUser s, SocialAction act)
    {
        switch (act.op)
        {
            case "friend_request":
            {
                var t = Target(a, act);
                var ts = Social(t.Id);
                if (Blocked(a.Id, t.Id) || !ts.friendRequests) throw new Refusal("forbidden", 403);
                if (s.friends.Contains(t.Id) || s.outgoing.Contains(t.Id)) return null;
                if (s.incoming.Contains(t.Id)) { Befriend(s, a.Id, ts, t.Id); return null; }
                if (s.friends.Count >= MaxFriends || s.outgoing.Count >= MaxRequests || ts.incoming.Count >= MaxRequests) throw new Refusal("forbidden", 403);
                s.outgoing.Add(t.Id); ts.incoming.Add(a.Id);
                return null;
            }
            case "friend_accept":
            {
                var t = Target(a, act);
                if (!s.incoming.Contains(t.Id)) throw new Refusal("not_found", 404);
                var ts = Social(t.Id);
                if (s.friends.Count >= MaxFriends || ts.friends.Count >= MaxFriends) throw new Refusal("forbidden", 403);
                Befriend(s, a.Id, ts, t.Id);
                return null;
            }
            case "friend_decline":
            {
                var t = Target(a, act);
                if (!s.incoming.Remove(t.Id)) throw new Refusal("not_found", 404);
                Social(t.Id).outgoing.Remove(a.Id);
                return null;
            }
            case "friend_remove":
            {
                // A friendship ended, or a request of its own taken back.
                var t = Target(a, act);
                var ts = Social(t.Id);
                if (!s.friends.Remove(t.Id) && !s.outgoing.Remove(t.Id)) throw new Refusal("not_found", 404);
                ts.friends.Remove(a.Id); ts.incoming.Remove(a.Id);
                return null;
            }
            case "block":
            {
                var t = Target(a, act);
                var ts = Social(t.Id);
                if (!s.blocked.Contains(t.Id))
                {
                    if (s.blocked.Count >= MaxListed) throw new Refusal("forbidden", 403);
                    s.blocked.Add(t.Id);
                }
                foreach (var (x, y) in new[] { (s, t.Id), (ts, a.Id) }) { x.friends.Remove(y); x.incoming.Remove(y); x.outgoing.Remove(y); }
                invites.RemoveAll(i => (i.from == a.Id && i.to == t.Id) || (i.from == t.Id && i.to == a.Id));
                return null;
            }
            case "unblock": Target(a, act); if (!s.blocked.Remove(act.targetAccountId)) throw new Refusal("not_found", 404); return null;
            case "mute":
                Target(a, act);
                if (!s.muted.Contains(act.targetAccountId))
                {
                    if (s.muted.Count >= MaxListed) throw new Refusal("forbidden", 403);
                    s.muted.Add(act.targetAccountId);
                }
                return null;
            case "unmute": Target(a, act); if (!s.muted.Remove(act.targetAccountId)) throw new Refusal("not_found", 404); return null;
            case "settings":
                // Built on the settings that the client last read, or refused.
                if (act.preferencesRevision != s.prefsRevision) throw new Refusal("stale_preferences", 409);
                s.inspect = act.inspect; s.friendRequests = act.friendRequests; s.partyInvites = act.partyInvites; s.presence = act.presence;
                s.prefsRevision++;
                return null;
            case "lookup":
            {
                // By account name (never by mail), or by id.
                var t = act.targetAccountId > 0 ? AccountById(act.targetAccountId)
                    : accounts.Find(x => string.Equals(x.Name, act.account?.Trim(), StringComparison.OrdinalIgnoreCase));
                if (t == null) throw new Refusal("not_found", 404);
                return new { profile = Profile(a, t) };
            }
            case "report":
            {
                var t = Target(a, act);
                if (!Reasons.Contains(act.reason) || (act.text ?? "").Length > 280) throw new Refusal("bad_request", 400);
                Log("report: " + a.Name + " (#" + a.Id + ") reported " + t.Name + " (#" + t.Id + ") for " + act.reason +
                    (string.IsNullOrEmpty(act.text) ? "" : ": " + act.text));
                return null;
            }
            default:
                return ApplyParty(a, s, act);
        }
    }

    /// The account that the action names by id; not itself (call under `gate`).
    Account Target(Account a, SocialAction act)
    {
        var t = AccountById(act.targetAccountId);
        if (t == null) throw new Refusal("not_found", 404);
        if (t.Id == a.Id) throw new Refusal("forbidden", 403);
        return t;
    }

    static void Befriend(SocialUser s, int id, SocialUser ts, int tid)
    {
        s.incoming.Remove(tid); s.outgoing.Remove(tid); ts.incoming.Remove(id); ts.outgoing.Remove(id);
        if (!s.friends.Contains(tid)) s.friends.Add(tid);
        if (!ts.friends.Contains(id)) ts.friends.Add(id);
    }
}
