// Plain stand-in for the game's server (a game's server is not rebuilt): what a room does for its signed-in heroes.
// The activity binding (`av` ready, with party XP on), party XP (each foe's first kill is signalled to the room's
// heroes, whose clients pay it as PartyXp32 computes it) and shared loot: `sl` ready, each foe slain in the room
// leaves one plain Common ring or amulet of its level (the item shape the client's own Loot rolls), drops pushed
// to the room as `sl` upserts and removals, `/api/loot/state` (world snapshot and each hero's grant ledger),
// `/api/loot/claim` (a drop is claimed once, by the first claimer; `seat_lost` 409 where the account plays from
// another seat) and `/api/loot/drop` (player drops are not offered: `playerDrops` false). The room's catalog is the
// one the client's hello names, echoed as sent. Chests and Fortune shrines (`av` chest/fortune, answered as `sl`): the
// server knows a chest from the first hero that opens it; it opens once, for that hero, leaves two plain Common items
// of the opener's level beside it and is listed opened in the world snapshots; a later open is refused. A Fortune
// shrine's blessing lasts a minute from the first touch, every hero that touches it meanwhile shares what is left,
// then it rests a minute.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace GameServer;

public sealed partial class Server
{
    sealed partial class Room
    {
        public readonly string Epoch = NewId();
        public long WorldRevision = 1;
        public int Signals;
        public readonly Dictionary<string, JsonObject> Drops = new Dictionary<string, JsonObject>();
        public readonly Dictionary<int, Foe> Foes = new Dictionary<int, Foe>();
        public readonly List<Chest> Chests = new List<Chest>();
        public readonly List<FortuneShrine> Shrines = new List<FortuneShrine>();
    }

    sealed partial class Member
    {
        /// The activity binding's nonce and the loot catalog from the hello (null for guests).
        public string Nonce, Catalog;
    }

    /// A foe as the room knows it from its owner's snapshots and hit reports.
    sealed class Foe { public int Kind, Level; public float X, Z; public string Identity; public long KilledAt; public bool Shared; }

    /// A chest the room's heroes opened: where it stands, its level and the operation that opened it.
    sealed class Chest { public string Id, OpenedBy; public float X, Z; public int Level; }

    /// A Fortune shrine: when its blessing ends, and the operations that share it.
    sealed class FortuneShrine { public float X, Z; public long ExpiresAt; public readonly HashSet<string> Ops = new HashSet<string>(); }

    /// Each hero's grants, in ledger order (revision = index + 1).
    readonly Dictionary<int, List<JsonObject>> ledgers = new Dictionary<int, List<JsonObject>>();

    static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    static readonly string[] RingNames = { "Ring", "Band", "Signet" }, AmuletNames = { "Amulet", "Pendant", "Talisman" };

    class LootClaim { public int v, charId, disposition; public string id, dropId, nonce, epoch, map, catalog; }
    class LootDropRequest { public string id; public int charId; }

    /// A signed-in hero's welcome (under `gate`): its activity binding, then the room's shared loot.
    void Joined(Member me, JsonObject hello)
    {
        if (me.Account == null || me.CharId <= 0) return;
        me.Nonce = NewId();
        me.Catalog = (string)hello["slc"] ?? "";
        // Where the hero stands, for its party bonus lease (SocialParty.cs).
        roomPresence[me.Account.Id] = new RoomPresence { charId = me.CharId, map = me.Room.Map, nonce = me.Nonce, peerId = me.Id };
        me.Send(new JsonObject { ["t"] = "av", ["v"] = 1, ["op"] = "ready", ["cid"] = me.CharId, ["n"] = me.Nonce,
            ["px"] = 1, ["pxe"] = me.Room.Epoch, ["serverNow"] = Now });
        var ready = Envelope(me);
        ready["t"] = "sl"; ready["op"] = "ready"; ready["ok"] = true; ready["available"] = true; ready["playerDrops"] = false;
        me.Send(ready);
    }

    /// The fields every shared-loot reply to this hero carries.
    static JsonObject Envelope(Member me) => new JsonObject
    {
        ["v"] = 1, ["accountId"] = me.Account.Id, ["charId"] = me.CharId, ["serverNow"] = Now, ["map"] = me.Room.Map,
        ["nonce"] = me.Nonce, ["epoch"] = me.Room.Epoch, ["catalog"] = me.Catalog, ["ld"] = 0,
    };

    /// The hero's ledger past `revision`, with the pity fields that leave its own journal as it is.
    JsonObject Ledger(JsonObject reply, int charId, long revision)
    {
        if (!ledgers.TryGetValue(charId, out var ledger)) ledgers[charId] = ledger = new List<JsonObject>();
        reply["lr"] = ledger.Count;
        reply["lq"] = ledger.Count > 0 ? (string)ledger[^1]["grantId"] : "";
        reply["grants"] = new JsonArray(ledger.Skip((int)Math.Clamp(revision, 0, ledger.Count)).Select(g => (JsonNode)g.DeepClone()).ToArray());
        reply["pity"] = 0; reply["pityRevision"] = 0; reply["pityReceipt"] = ""; reply["pityPersonalEpoch"] = ""; reply["pityPersonalSequence"] = 0;
        return reply;
    }

    /// The room's drops as a world reply: a snapshot, or a change on top of the previous revision.
    JsonObject World(Member me, string op, JsonArray drops, JsonArray removed)
    {
        var reply = Envelope(me);
        reply["t"] = "sl"; reply["op"] = op; reply["ok"] = true; reply["worldOnly"] = op != "snapshot";
        reply["revision"] = me.Room.WorldRevision; reply["baseRevision"] = me.Room.WorldRevision - 1;
        reply["drops"] = drops; reply["removed"] = removed;
        reply["chests"] = new JsonArray(me.Room.Chests.Select(c => (JsonNode)new JsonObject
            { ["chestId"] = c.Id, ["x"] = c.X, ["z"] = c.Z, ["level"] = c.Level, ["royal"] = false, ["opened"] = true }).ToArray());
        return reply;
    }

    /// A change to the room's drops, pushed to its signed-in heroes (under `gate`).
    void Push(Room room, string op, JsonObject drop, string removedId)
    {
        room.WorldRevision++;
        foreach (var m in room.Members)
            if (m.Nonce != null)
                m.Send(World(m, op, drop == null ? new JsonArray() : new JsonArray(drop.DeepClone()),
                    removedId == null ? new JsonArray() : new JsonArray(removedId)));
    }

    /// An activity report of the hero's binding (under `gate`): the contracts and their rewards (Contracts.cs), and
    /// hits, which name the foe's identity that party XP needs.
    void Activity(Member me, JsonObject m)
    {
        if (me.Nonce == null || (string)m["n"] != me.Nonce || (int?)m["cid"] != me.CharId) return;
        switch ((string)m["op"])
        {
            case "contracts": Contracts(me, m); return;
            case "sources": Sources(me, m); return;
            case "loot": RewardLoot(me, m); return;
            case "chest": OpenChest(me, m); return;
            case "fortune": Fortune(me, m); return;
            case "hit": break;
            default: return;
        }
        string c = (string)m["c"];
        if (c == null || c.Length != 32 || !me.Room.Foes.TryGetValue((int?)m["eid"] ?? 0, out var foe)) return;
        foe.Identity ??= c;
        if (foe.KilledAt > 0) Share(me, (int)m["eid"], foe);
    }

    /// A chest or shrine request's operation id and where the thing stands (two decimals), if they are of the client's shape.
    static bool Interaction(JsonObject m, out string id, out float x, out float z)
    {
        id = (string)m["id"];
        x = (float?)m["x"] ?? float.NaN; z = (float?)m["z"] ?? float.NaN;
        return id != null && id.Length == 32 && id.All(Uri.IsHexDigit) && Math.Abs(x) <= 4096f && Math.Abs(z) <= 4096f;
    }

    /// The one at a point, as near as the client places a chest's state on its own chest (0.06 units).
    static T Near<T>(List<T> things, Func<T, (float, float)> at, float x, float z) =>
        things.FirstOrDefault(t => { var (tx, tz) = at(t); return (tx - x) * (tx - x) + (tz - z) * (tz - z) <= 0.0036f; });

    /// A hero opens a chest (under `gate`): the first opener gets it and its loot, a later one is refused.
    void OpenChest(Member me, JsonObject m)
    {
        if (!Interaction(m, out string id, out float x, out float z)) return;
        var room = me.Room;
        var chest = Near(room.Chests, c => (c.X, c.Z), x, z);
        bool first = chest == null;
        if (first) room.Chests.Add(chest = new Chest { Id = NewId(), OpenedBy = id, X = x, Z = z, Level = Math.Clamp((int?)me.State["lv"] ?? 1, 1, 300) });
        var reply = Envelope(me);
        reply["t"] = "sl"; reply["op"] = "chest"; reply["id"] = id; reply["opened"] = chest.OpenedBy == id;
        if (chest.OpenedBy == id) reply["chestId"] = chest.Id; else reply["error"] = "already_opened";
        me.Send(reply);
        if (!first)
        {
            if (chest.OpenedBy != id) Log("loot " + room.Map + ": " + me.Name + "'s open of the chest " + chest.Id + " refused: already opened");
            return;
        }
        Expire(room);
        // The loot falls 0.9 units from the chest, on the opener's side.
        float dx = ((float?)me.State["x"] ?? x) - x, dz = ((float?)me.State["z"] ?? z) - z, d = MathF.Max(0.01f, MathF.Sqrt(dx * dx + dz * dz));
        var names = Enumerable.Range(0, 2).Select(_ => (string)Leave(room, "chest:" + chest.Id, "chest", chest.Level,
            x + dx / d * 0.9f, z + dz / d * 0.9f)["item"]["n"]).ToList();
        Log("loot " + room.Map + ": " + me.Name + " opens the chest at " + x + ", " + z + " (" + chest.Id + "): it leaves a Common " +
            names[0] + " and a Common " + names[1]);
    }

    /// A hero touches a Fortune shrine (under `gate`): blessed until the shrine's blessing ends, or refused while it rests.
    void Fortune(Member me, JsonObject m)
    {
        if (!Interaction(m, out string id, out float x, out float z)) return;
        var room = me.Room;
        long now = Now;
        var shrine = Near(room.Shrines, f => (f.X, f.Z), x, z);
        if (shrine == null) room.Shrines.Add(shrine = new FortuneShrine { X = x, Z = z });
        if (!shrine.Ops.Contains(id))
        {
            // Rested a minute after its last blessing, the shrine wakes for another minute.
            if (now >= shrine.ExpiresAt + 60_000) { shrine.ExpiresAt = now + 60_000; shrine.Ops.Clear(); }
            if (now < shrine.ExpiresAt) shrine.Ops.Add(id);
            Log("fortune " + room.Map + ": " + me.Name + " touches the Fortune shrine at " + x + ", " + z + ": " + (now < shrine.ExpiresAt
                ? "blessed for " + (shrine.ExpiresAt - now + 999) / 1000 + " s" : "it rests for " + (shrine.ExpiresAt + 60_000 - now + 999) / 1000 + " s"));
        }
        bool accepted = shrine.Ops.Contains(id) && now < shrine.ExpiresAt;
        var reply = Envelope(me);
        reply["t"] = "sl"; reply["op"] = "fortune"; reply["id"] = id; reply["accepted"] = accepted;
        if (accepted) reply["expiresAt"] = shrine.ExpiresAt; else reply["error"] = "resting";
        me.Send(reply);
    }

    /// A foe snapshot (under `gate`): rows of 12 numbers, of which id, kind, level, x and z are kept.
    void Foes(Member me, JsonObject m)
    {
        if (m["e"] is not JsonArray e) return;
        for (int i = 0; i + 11 < e.Count; i += 12)
        {
            int id = (int)(double)e[i];
            if (!me.Room.Foes.TryGetValue(id, out var foe)) me.Room.Foes[id] = foe = new Foe();
            if (foe.KilledAt > 0) continue;
            foe.Kind = (int)(double)e[i + 1]; foe.Level = (int)(double)e[i + 2]; foe.X = (float)e[i + 3]; foe.Z = (float)e[i + 4];
        }
    }

    /// Drops past their time are gone (the client refuses a world that lists one).
    static void Expire(Room room)
    {
        foreach (var old in room.Drops.Where(d => (long)d.Value["expiresAt"] <= Now).Select(d => d.Key).ToList()) room.Drops.Remove(old);
    }

    /// A foe's first kill report (under `gate`): it leaves one item for the room, and the others share its XP.
    void Killed(Member me, int eid)
    {
        var room = me.Room;
        if (!room.Foes.TryGetValue(eid, out var foe) || foe.KilledAt > 0 || foe.Level < 1) return;
        foe.KilledAt = Now;
        Expire(room);
        if (room.Members.Any(m => m.Nonce != null))
        {
            var drop = Leave(room, "enemy:" + eid, "enemy", foe.Level, foe.X, foe.Z);
            Log("loot " + room.Map + ": " + me.Name + " slew foe " + eid + " (level " + foe.Level + "): it leaves a Common " +
                (string)drop["item"]["n"] + " (" + (string)drop["dropId"] + ")");
        }
        if (foe.Identity != null) Share(me, eid, foe);
    }

    /// One plain Common ring or amulet of a source's level, left where it fell for the room's first claimer (under `gate`).
    JsonObject Leave(Room room, string sourceId, string sourceKind, int sourceLevel, float x, float z)
    {
        int level = Math.Clamp(sourceLevel, 1, 300);
        bool ring = Random.Shared.Next(2) == 0;
        var names = ring ? RingNames : AmuletNames;
        int style = Math.Clamp(level / 4 + Random.Shared.Next(-1, 1), 0, names.Length - 1);
        string id = NewId();
        var drop = new JsonObject
        {
            ["dropId"] = id, ["sourceId"] = sourceId, ["sourceKind"] = sourceKind, ["map"] = room.Map, ["mode"] = "free",
            ["revision"] = 1, ["expiresAt"] = Now + 600_000, ["policyRevision"] = 1, ["recipientAccountId"] = 0,
            ["recipientCharId"] = 0, ["gold"] = 0, ["x"] = x, ["z"] = z, ["pickupRadius"] = 1.4f,
            ["eligible"] = true, ["playerTransfer"] = false,
            ["item"] = new JsonObject
            {
                ["n"] = names[style], ["lootId"] = id, ["slot"] = ring ? 6 : 7, ["rar"] = 0, ["ilvl"] = level, ["pow"] = 0,
                ["fc"] = 0, ["tier"] = Math.Clamp(level / 5, 0, 2), ["k"] = 0, ["any"] = false, ["eq"] = false, ["sh"] = false,
                ["gr"] = false, ["appearanceBase"] = style + 1, ["r"] = 1f, ["g"] = 1f, ["b"] = 1f, ["a"] = 1f,
                // The implicit stat the client's own roll gives a Common ring (crit chance) or amulet (damage %).
                ["st"] = new JsonArray(new JsonObject { ["s"] = ring ? 3 : 1, ["imp"] = true,
                    ["v"] = ring ? MathF.Round((1.5f + level * 0.1f) * 2) / 2 : MathF.Round(3f + level * 0.4f) }),
            },
        };
        room.Drops[id] = drop;
        Push(room, "upsert", drop, null);
        return drop;
    }

    /// Signals a slain foe's XP to the room's heroes (under `gate`), once; a hero whose own kill it was has been paid
    /// already, and its client drops the signal.
    void Share(Member killer, int eid, Foe foe)
    {
        if (foe.Shared) return;
        foe.Shared = true;
        var room = killer.Room;
        foreach (var m in room.Members)
        {
            if (m.Nonce == null) continue;
            m.Send(new JsonObject { ["t"] = "av", ["v"] = 1, ["op"] = "entity", ["cid"] = m.CharId, ["n"] = m.Nonce, ["eid"] = eid, ["c"] = foe.Identity });
            m.Send(new JsonObject
            {
                ["t"] = "av", ["v"] = 1, ["op"] = "party_xp", ["cid"] = m.CharId, ["n"] = m.Nonce, ["pxe"] = room.Epoch,
                ["sid"] = room.Epoch + ":e" + eid + ":b" + ++room.Signals + ":u" + m.Account.Id + ":c" + m.CharId,
                ["c"] = foe.Identity, ["map"] = room.Map, ["eid"] = eid, ["kind"] = foe.Kind, ["level"] = foe.Level,
                ["at"] = foe.KilledAt, ["serverNow"] = Now,
            });
            Log("party " + room.Map + ": the XP of foe " + eid + " (reported by " + killer.Name + ") signalled to " + m.Name);
        }
    }

    /// The caller's hero in a room (under `gate`), or the 409 that tells it the account now plays from another seat.
    Member Seated(Account a, int charId, HttpRequest req, out IResult refusal)
    {
        refusal = null;
        var members = rooms.Values.SelectMany(r => r.Members).Where(m => m.Account == a && m.Nonce != null).ToList();
        if (members.Count > 0 && members.All(m => m.Seat != req.Headers["X-Seat"].ToString()))
        {
            refusal = Reply(new { v = 1, ok = false, error = "seat_lost" }, 409);
            return null;
        }
        return members.FirstOrDefault(m => m.CharId == charId);
    }

    void MapLoot(WebApplication app)
    {
        app.MapGet("/api/loot/state", (HttpRequest req) =>
        {
            var a = Caller(req);
            if (a == null) return Unauthorized();
            var q = req.Query;
            int charId = int.TryParse(q["charId"], out int c) ? c : 0;
            long revision = long.TryParse(q["revision"], out long r) ? r : 0;
            lock (gate)
            {
                var me = Seated(a, charId, req, out var refusal);
                if (refusal != null) return refusal;
                if (me == null) return Reply(new { v = 1, ok = false, error = "not_in_room" }, 404);
                bool world = q["recover"] != "1" && q["nonce"] == me.Nonce && q["map"] == me.Room.Map;
                Expire(me.Room);
                var reply = world
                    ? World(me, "snapshot", new JsonArray(me.Room.Drops.Values.Select(d => (JsonNode)d.DeepClone()).ToArray()), new JsonArray())
                    : Envelope(me);
                if (!world) { reply["op"] = "receipts"; reply["ok"] = true; }
                return Reply(Ledger(reply, charId, revision));
            }
        });
        app.MapPost("/api/loot/claim", async (HttpRequest req) =>
        {
            var a = Caller(req);
            if (a == null) return Unauthorized();
            var claim = await Body<LootClaim>(req);
            lock (gate)
            {
                var me = Seated(a, claim.charId, req, out var refusal);
                if (refusal != null) return refusal;
                if (me == null) return Reply(new { v = 1, ok = false, error = "not_in_room" }, 404);
                Expire(me.Room);
                var ledger = ledgers.TryGetValue(me.CharId, out var l) ? l : ledgers[me.CharId] = new List<JsonObject>();
                var reply = Envelope(me);
                reply["op"] = "claim"; reply["claimId"] = claim.id;
                // A claim sent again after its answer was lost gets the same grant back.
                var granted = ledger.FirstOrDefault(g => (string)g["claimId"] == claim.id);
                JsonObject drop = null;
                if (granted == null && (claim.nonce != me.Nonce || claim.epoch != me.Room.Epoch || claim.map != me.Room.Map ||
                    !me.Room.Drops.Remove(claim.dropId ?? "", out drop)))
                {
                    Log("loot " + me.Room.Map + ": " + me.Name + "'s claim of " + claim.dropId + " refused: already claimed");
                    reply["ok"] = false; reply["claimState"] = "rejected"; reply["error"] = "claimed";
                    return Reply(Ledger(reply, me.CharId, ledger.Count), 409);
                }
                if (granted == null)
                {
                    var item = drop["item"];
                    int salvage = 3 + (int)item["ilvl"] * 2;
                    string grantId = NewId();
                    granted = new JsonObject
                    {
                        ["recipientCharId"] = me.CharId, ["disposition"] = claim.disposition, ["gold"] = claim.disposition == 0 ? 0 : salvage,
                        ["revision"] = ledger.Count + 1, ["lr"] = ledger.Count + 1, ["at"] = Now, ["grantId"] = grantId, ["lq"] = grantId,
                        ["dropId"] = claim.dropId, ["sourceId"] = (string)drop["sourceId"], ["claimId"] = claim.id,
                        ["items"] = claim.disposition == 0 ? new JsonArray(item.DeepClone()) : new JsonArray(),
                        ["collectedItem"] = item.DeepClone(), ["playerTransfer"] = false,
                    };
                    ledger.Add(granted);
                    Push(me.Room, "remove", null, claim.dropId);
                    Log("loot " + me.Room.Map + ": " + me.Name + " claims the " + (string)item["n"] + " (" + claim.dropId + ")");
                }
                reply["ok"] = true; reply["claimState"] = "granted";
                return Reply(Ledger(reply, me.CharId, ledger.IndexOf(granted)));
            }
        });
        app.MapPost("/api/loot/drop", async (HttpRequest req) =>
        {
            var a = Caller(req);
            if (a == null) return Unauthorized();
            var drop = await Body<LootDropRequest>(req);
            lock (gate)
            {
                var me = Seated(a, drop.charId, req, out var refusal);
                if (refusal != null) return refusal;
                return Reply(new { v = 1, ok = false, accountId = a.Id, drop.charId, dropRequestId = drop.id,
                    dropTransferState = "discarded", error = "player_drops_off" }, 403);
            }
        });
    }
}
