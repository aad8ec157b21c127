// Plain stand-in for the game's server (a game's server is not rebuilt): the contract policy of a room's signed-in
// heroes. The server is authoritative on it: for each contract that the client reports (`av` contracts: slot, kind,
// foe, goal, id, balance version, source map, the level it was made at) the stand-in works out the policy from its own
// copy of the early-journey balance (the source map's level, the reward level, the XP and the item count, as the
// client's EarlyJourneyBalance01 and Game.FutureContract compute them from the contract's base XP), keeps it under the
// contract's id for the hero and answers all three rows; the client pays a versioned contract only when the policy
// matches its own. A paid contract's reward item is then reported (`sources` for the contract's source id, `loot`):
// one item per reward, acknowledged once.
using System.Text.Json.Nodes;

namespace GameServer;

public sealed partial class Server
{
    /// Each hero's contracts by id, as first registered: the policy row sent back.
    readonly Dictionary<(int charId, string id), JsonObject> contracts = new Dictionary<(int, string), JsonObject>();

    /// The reward sources handed out: the contract they belong to, how many items it pays and the loot reports taken.
    sealed class RewardSource { public string Contract; public int Items; public readonly HashSet<string> Loot = new HashSet<string>(); }
    readonly Dictionary<(int charId, string sid), RewardSource> rewardSources = new Dictionary<(int, string), RewardSource>();

    /// The early-journey maps and the level each one's contracts are made for (version 3 holds Lumen Vale at 8).
    static readonly Dictionary<string, int> SourceLevels = new Dictionary<string, int>
    {
        ["LumenVale"] = 10, ["Frostfang"] = 15, ["Emberfall"] = 22, ["SunkenMire"] = 30, ["StarfallWastes"] = 38,
    };

    /// The client's QuestKind members and EnemyKind.Slime, as numbered on the wire.
    const int KillAny = 0, KillKind = 1, EliteKind = 2, RiftKind = 3, BossKind = 4, Slime = 0;

    /// The base XP of the contracts the game offers (by kind, foe and goal), and whether it is one of the three the
    /// journey starts with; 0 for a contract of another shape.
    static (int baseXp, bool starting) ContractBase(int kind, int enemy, int goal) => kind switch
    {
        KillKind when enemy == Slime && goal == 12 => (220, true),
        KillKind when enemy != Slime && (goal == 5 || goal == 10) => (600, false),
        KillAny when goal == 25 => (350, true),
        KillAny when goal == 30 => (400, false),
        EliteKind when goal == 3 => (900, false),
        RiftKind when goal == 1 => (700, false),
        BossKind when goal == 1 => (2500, false),
        _ => (0, false),
    };

    /// Full value up to 3 levels above the source, 0.6 for 4 or 5, then 0.2.
    static float Trivial(int heroLevel, int sourceLevel)
    {
        int gap = heroLevel - sourceLevel;
        return gap <= 5 ? (gap <= 3 ? 1f : 0.6f) : 0.20f;
    }

    /// The hero's three contracts (under `gate`): each row is answered with the policy the server holds for it.
    void Contracts(Member me, JsonObject m)
    {
        if (m["qs"] is not JsonArray qs || qs.Count != 3) return;
        var rows = new JsonArray();
        foreach (var q in qs)
        {
            string id = (string)q?["c"];
            if (string.IsNullOrEmpty(id) || id.Length > 64) return;
            if (!contracts.TryGetValue((me.CharId, id), out var row))
            {
                row = Policy(me, q);
                if (row != null) contracts[(me.CharId, id)] = row;
            }
            var answer = row?.DeepClone().AsObject() ?? new JsonObject { ["c"] = id };
            answer["s"] = (int?)q["s"] ?? 0;
            if (row != null) row["s"] = answer["s"].DeepClone();
            rows.Add(answer);
        }
        me.Send(new JsonObject { ["t"] = "av", ["v"] = 1, ["op"] = "contracts", ["cid"] = me.CharId, ["n"] = me.Nonce, ["ok"] = 1, ["qs"] = rows });
    }

    /// A new contract's policy, or null where it has none (a contract outside the early journey, or of a shape the
    /// game doesn't offer).
    JsonObject Policy(Member me, JsonNode q)
    {
        int version = (int?)q["bv"] ?? 0, created = (int?)q["bc"] ?? 0, kind = (int?)q["k"] ?? -1, goal = (int?)q["g"] ?? 0;
        string map = (string)q["bm"] ?? "";
        var (baseXp, starting) = ContractBase(kind, (int?)q["e"] ?? -1, goal);
        if (baseXp == 0 || created < 1 || created > 400 || !SourceLevels.TryGetValue(map, out int source) ||
            !(version == 2 || version == 3 && map == "LumenVale")) return null;
        if (version == 3) source = 8;
        int rewardLevel = Math.Min(created + 1, source + 1);
        int xp = (int)Math.Round(baseXp * (1 + Math.Min(created, source) * 0.15f) * Trivial(created, source));
        int items = version == 3 && !starting && (kind == KillAny || kind == KillKind) ? 0 : 1;
        Log("contract " + me.Room.Map + ": " + me.Name + "'s contract " + (string)q["c"] + " (kind " + kind + ", goal " + goal +
            ") registered: version " + version + " in " + map + ", source level " + source + ", made at level " + created +
            ", reward level " + rewardLevel + ", " + xp + " XP, " + items + (items == 1 ? " item" : " items"));
        return new JsonObject
        {
            ["c"] = (string)q["c"], ["bv"] = version, ["bm"] = map, ["bl"] = source, ["bc"] = created, ["br"] = rewardLevel,
            ["bx"] = xp, ["bq"] = items,
        };
    }

    /// The source ids of paid contracts' rewards (under `gate`); the client asks for them before reporting the item.
    void Sources(Member me, JsonObject m)
    {
        if (m["srcs"] is not JsonArray srcs) return;
        foreach (var src in srcs.Take(16))
        {
            string c = (string)src?["c"];
            int slot = (int?)src?["eid"] ?? -1;
            if ((string)src?["sk"] != "contract" || c == null || !contracts.TryGetValue((me.CharId, c), out var row) ||
                (int?)row["s"] != slot) continue;
            string sid = rewardSources.FirstOrDefault(r => r.Key.charId == me.CharId && r.Value.Contract == c).Key.sid;
            if (sid == null) rewardSources[(me.CharId, sid = "contract:" + NewId())] = new RewardSource { Contract = c, Items = (int)row["bq"] };
            me.Send(new JsonObject { ["t"] = "av", ["v"] = 1, ["op"] = "source", ["cid"] = me.CharId, ["n"] = me.Nonce,
                ["sid"] = sid, ["sk"] = "contract", ["eid"] = slot, ["c"] = c });
        }
    }

    /// A contract reward's item reported (under `gate`): taken once, up to the items its contract pays, and acknowledged.
    void RewardLoot(Member me, JsonObject m)
    {
        string id = (string)m["id"], sid = (string)m["sid"];
        if (string.IsNullOrEmpty(id) || sid == null || !rewardSources.TryGetValue((me.CharId, sid), out var source) ||
            (string)m["c"] != source.Contract) return;
        if (!source.Loot.Contains(id))
        {
            if (source.Loot.Count >= source.Items)
            {
                Log("contract " + me.Room.Map + ": " + me.Name + "'s reward " + id + " refused: contract " + source.Contract + " has paid its item");
                return;
            }
            source.Loot.Add(id);
            int gold = (int?)m["gold"] ?? 0;
            // Kept in the bag (0), salvaged by the loot filter (1) or sold by auto-sell (2).
            string how = (int?)m["dk"] switch { 0 => "", 1 => " (salvaged into " + gold + " gold)", _ => " (sold for " + gold + " gold)" };
            Log("contract " + me.Room.Map + ": " + me.Name + " collects the reward of contract " + source.Contract + ": " + (string)m["it"]?["n"] + how);
        }
        me.Send(new JsonObject { ["t"] = "av", ["v"] = 1, ["op"] = "loot", ["cid"] = me.CharId, ["n"] = me.Nonce, ["ok"] = 1, ["id"] = id });
    }
}
