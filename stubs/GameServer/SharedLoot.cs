// Plain stand-in for the game's server (a game's server is not rebuilt): what a room does for its signed-in heroes.
// The activity binding (`av` ready, with party XP on), party XP (each foe's first kill is signalled to the room's
// heroes, whose clients pay it as PartyXp32 computes it) and shared loot: `sl` ready, each foe slain in the room
// leaves one plain Common ring or amulet of its level (the item shape the client's own Loot rolls), drops pushed
// to the room as `sl` upserts and removals, `/api/loot/state` (world snapshot and each hero's grant ledger),
// `/api/loot/claim` (a drop is claimed once, by the first claimer; `seat_lost` 409 where the account plays from
// another seat) and `/api/loot/drop` (player drops are not offered: `playerDrops` false). The room's catalog is the
// one the client's hello names, echoed as sent.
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
    }

    sealed partial class Member
    {
        /// The activity binding's nonce and the loot catalog from the hello (null for guests).
        public string Nonce, Catalog;
    }

    /// A foe as the room knows it from its owner's snapshots and hit reports.
    sealed class Foe { public int Kind, Level; public float X, Z; public string Identity; public long KilledAt; public bool Shared; }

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
        reply["drops"] = drops; reply["removed"] = removed; reply["chests"] = new JsonArray();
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
            case "hit": break;
            default: return;
        }
        string c = (string)m["c"];
        if (c == null || c.Length != 32 || !me.Room.Foes.TryGetValue((int?)m["eid"] ?? 0, out var foe)) return;
        foe.Identity ??= c;
        if (foe.KilledAt > 0) Share(me, (int)m["eid"], foe);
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
            int level = Math.Clamp(foe.Level, 1, 300);
            bool ring = Random.Shared.Next(2) == 0;
            var names = ring ? RingNames : AmuletNames;
            int style = Math.Clamp(level / 4 + Random.Shared.Next(-1, 1), 0, names.Length - 1);
            string id = NewId();
            var drop = new JsonObject
            {
                ["dropId"] = id, ["sourceId"] = "enemy:" + eid, ["sourceKind"] = "enemy", ["map"] = room.Map, ["mode"] = "free",
                ["revision"] = 1, ["expiresAt"] = Now + 600_000, ["policyRevision"] = 1, ["recipientAccountId"] = 0,
                ["recipientCharId"] = 0, ["gold"] = 0, ["x"] = foe.X, ["z"] = foe.Z, ["pickupRadius"] = 1.4f,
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
            Log("loot " + room.Map + ": " + me.Name + " slew foe " + eid + " (level " + foe.Level + "): it leaves a Common " + names[style] + " (" + id + ")");
        }
        if (foe.Identity != null) Share(me, eid, foe);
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
