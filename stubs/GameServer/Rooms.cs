// Plain stand-in for the game's server (a game's server is not rebuilt): the websocket rooms at /api/ws. One room per
// map (and per `ld` flag); each connection is given an 8-hex id. `hello` is answered with the welcome `w`, the host `h`
// and the chat history `hist`; joins `j` and leaves `l` go to the room; every other message a client sends is relayed
// to the others with its sender's `id` (and `from`; to one member when it names `to`), as Net.Handle reads it. Chat `m`
// goes to everyone, the sender too, with the sender's name; `metrics` is acknowledged. The client sends only between
// its own receives, so each member is sent its `rank` ten times a second. The activity binding and shared loot are in
// SharedLoot.cs. No Depths PvP is announced (`pvp` 0): the client turns it on only with its authored annex data.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace GameServer;

public sealed partial class Server
{
    sealed partial class Room
    {
        public string Map;
        public readonly List<Member> Members = new List<Member>();
        public string HostId = "";
        /// Who holds the boss fight (`bw`), and at what level.
        public string BossHolder = "";
        public int BossLevel;
        /// The last chat lines ({n, m}) for a new joiner.
        public readonly List<JsonObject> History = new List<JsonObject>();
    }

    sealed partial class Member
    {
        public string Id, Seat, Name = "Hero";
        public Room Room;
        public Account Account;
        public int CharId;
        public bool Welcomed, Kicked;
        public int Rank;
        /// What the others read of this hero (the client's PState): from `hello`, then `s` and `ap`.
        public JsonObject State = new JsonObject();
        public readonly Channel<string> Out = Channel.CreateUnbounded<string>();
        public void Send(JsonObject message) => Out.Writer.TryWrite(message.ToJsonString());
    }

    readonly Dictionary<string, Room> rooms = new Dictionary<string, Room>();

    /// Messages that also go back to their sender: its chat line, its kills and ownership.
    static readonly HashSet<string> Echoed = new HashSet<string> { "m", "k", "own" };

    partial void MapRooms(WebApplication app)
    {
        MapLoot(app);
        app.Map("/api/ws", async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            var q = ctx.Request.Query;
            string map = q["map"].ToString();
            Account account = null;
            lock (gate) if (tokens.TryGetValue(q["token"].ToString(), out var a)) account = a;
            if (map.Length == 0) { ctx.Response.StatusCode = 400; return; }
            using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
            if (q["token"].Count > 0 && account == null)
            {   // a token that no longer signs in: the client is told so, and the socket closes
                await socket.SendAsync(Encoding.UTF8.GetBytes("{\"t\":\"err\",\"error\":\"signin_required\"}"), WebSocketMessageType.Text, true, default);
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default);
                return;
            }
            var me = new Member { Id = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant(),
                Account = account, Seat = q["seat"].ToString(), CharId = int.TryParse(q["charId"], out int c) ? c : 0 };
            lock (gate)
            {
                string key = map + (q["ld"] == "1" ? ":ld" : "");
                if (!rooms.TryGetValue(key, out me.Room)) rooms[key] = me.Room = new Room { Map = map };
                // The same account from another seat: the older window is told it lost its seat.
                foreach (var room in rooms.Values)
                    foreach (var other in room.Members)
                        if (account != null && other.Account == account && other.Seat != me.Seat)
                        {
                            other.Send(new JsonObject { ["t"] = "kick" });
                            other.Kicked = true;
                            other.Out.Writer.TryComplete();
                            Log("room " + room.Map + ": " + account.Name + " plays from another seat; " + other.Name + " (" + other.Id + ") is kicked");
                        }
                me.Room.Members.Add(me);
            }
            var writer = Task.Run(async () =>
            {
                await foreach (string text in me.Out.Reader.ReadAllAsync())
                    try { await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default); }
                    catch (Exception) { break; }
                try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default); } catch { }
            });
            var beat = Task.Run(async () =>
            {
                for (int n = 0; !writer.IsCompleted; n++)
                {
                    // The place on the board is looked up again every 5 s.
                    if (n % 50 == 0) lock (gate) me.Rank = Rank(me);
                    me.Send(new JsonObject { ["t"] = "rank", ["id"] = me.Id, ["lr"] = me.Rank });
                    await Task.Delay(100);
                }
            });
            try
            {
                var buffer = new byte[64 * 1024];
                var text = new MemoryStream();
                while (socket.State == WebSocketState.Open && !writer.IsCompleted)
                {
                    var r = await socket.ReceiveAsync(buffer, ctx.RequestAborted);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    text.Write(buffer, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    string raw = Encoding.UTF8.GetString(text.ToArray());
                    text.SetLength(0);
                    JsonObject m = null;
                    try { m = JsonNode.Parse(raw) as JsonObject; } catch (System.Text.Json.JsonException) { }
                    // A message of another shape than the client's is dropped.
                    try { if (m != null) lock (gate) Receive(me, m); } catch (InvalidOperationException) { }
                }
            }
            catch (Exception e) when (e is WebSocketException || e is OperationCanceledException) { }
            lock (gate) Leave(me);
            me.Out.Writer.TryComplete();
            await Task.WhenAll(writer, beat);
        });
    }

    /// The account's place on the all-time level board (0 for a guest, when unranked or with no boards).
    int Rank(Member m) => m.Account == null ? 0
        : Board("level", false).FindIndex(r => string.Equals(r.name, m.Account.Name, StringComparison.OrdinalIgnoreCase)) + 1;

    /// One message from a member (under `gate`).
    void Receive(Member me, JsonObject m)
    {
        string t = (string)m["t"] ?? "";
        // A window that lost its seat is heard no more.
        if (me.Kicked) return;
        if (t == "hello") { Hello(me, m); return; }
        if (!me.Welcomed) return;
        switch (t)
        {
            case "metrics":
                var ids = new JsonArray();
                if (m["events"] is JsonArray events)
                    foreach (var e in events) ids.Add((string)e?["id"]);
                Log("room " + me.Room.Map + ": metrics from " + me.Name + ": " + ids.Count + " events, acknowledged");
                me.Send(new JsonObject { ["t"] = "metrics_ack", ["ids"] = ids });
                return;
            case "av":
                Activity(me, m);
                return;
            case "m":
                string line = ((string)m["m"] ?? "").Trim();
                if (line.Length == 0) return;
                if (line.Length > 120) line = line.Substring(0, 120);
                m["m"] = line; m["n"] = me.Name; m["vip"] = me.Account != null && Vip(me.Account) ? 1 : 0;
                // Emotes go as chat lines with a tag; only words are kept for later joiners.
                bool emote = line.StartsWith("§e:");
                Log("room " + me.Room.Map + ": " + me.Name + (emote ? " emotes " + line.Substring(3) : " says " + line));
                if (!emote)
                {
                    me.Room.History.Add(new JsonObject { ["n"] = me.Name, ["m"] = line });
                    if (me.Room.History.Count > 50) me.Room.History.RemoveAt(0);
                }
                break;
            case "s":
                foreach (string k in new[] { "x", "z", "vx", "vz", "y", "an", "hp", "mh", "lv" })
                    me.State[k] = m[k]?.DeepClone();
                m["lr"] = me.Rank;
                break;
            case "ap":
                foreach (string k in new[] { "av", "ap", "ia", "pet", "lo" })
                    me.State[k] = m[k]?.DeepClone();
                break;
            case "e":
                Foes(me, m);
                break;
            case "bw":
                Boss(me, (int?)m["rel"] == 1 ? -1 : (int?)m["lv"] ?? 0);
                return;
            case "bk": case "br":
                if (me.Room.BossHolder == me.Id) me.Room.BossHolder = "";
                break;
        }
        m["id"] = me.Id;
        string to = (string)m["to"];
        // A hit names its sender for the one it is aimed at.
        if (!string.IsNullOrEmpty(to) || t == "bh") m["from"] = me.Id;
        foreach (var other in me.Room.Members)
            if (other.Welcomed && (string.IsNullOrEmpty(to) ? other != me || Echoed.Contains(t) : other.Id == to))
                other.Send(m);
        // A foe's first kill report, after the room has heard it: its loot and the party's XP.
        if (t == "k") Killed(me, (int?)m["eid"] ?? 0);
    }

    /// The hello: the welcome with the heroes already here, the host, the chat history; the room hears of the join.
    void Hello(Member me, JsonObject hello)
    {
        if (me.Welcomed) return;
        string name = ((string)hello["name"] ?? "").Trim();
        me.Name = name.Length == 0 ? "Hero" : name.Length > 24 ? name.Substring(0, 24) : name;
        me.State = new JsonObject
        {
            ["id"] = me.Id, ["n"] = me.Name, ["cls"] = (string)hello["cls"], ["a"] = me.Account?.Name ?? "",
            ["g"] = me.Account == null ? 1 : 0, ["vip"] = me.Account != null && Vip(me.Account) ? 1 : 0, ["lr"] = me.Rank,
        };
        foreach (string k in new[] { "lv", "x", "z", "av", "ap", "ia", "pet", "lo", "eb", "pvc" })
            me.State[k] = hello[k]?.DeepClone();
        var room = me.Room;
        var here = new JsonArray();
        foreach (var other in room.Members)
            if (other.Welcomed) here.Add(other.State.DeepClone());
        me.Welcomed = true;
        me.Send(new JsonObject
        {
            ["t"] = "w", ["id"] = me.Id, ["pv"] = hello["pv"]?.DeepClone(), ["ps"] = here, ["lr"] = me.Rank,
            ["slRequired"] = 0, ["dc"] = 0, ["pvp"] = 0,
        });
        if (room.Members.All(o => o.Id != room.HostId || !o.Welcomed)) room.HostId = me.Id;
        me.Send(new JsonObject { ["t"] = "h", ["id"] = room.HostId });
        if (room.History.Count > 0)
            me.Send(new JsonObject { ["t"] = "hist", ["h"] = new JsonArray(room.History.Select(l => (JsonNode)l.DeepClone()).ToArray()) });
        foreach (var other in room.Members)
            if (other != me && other.Welcomed) other.Send(new JsonObject { ["t"] = "j", ["p"] = me.State.DeepClone() });
        // One of the board's top three arrives: the whole room is told, the hero too.
        if (me.Rank >= 1 && me.Rank <= 3)
            foreach (var other in room.Members)
                if (other.Welcomed)
                    other.Send(new JsonObject { ["t"] = "top", ["id"] = me.Id, ["n"] = me.Name, ["a"] = me.Rank, ["m"] = (string)hello["title"] ?? "" });
        Log("room " + room.Map + ": " + me.Name + " (" + me.Id + ", " + (string)hello["cls"] + ") joined, " +
            room.Members.Count(o => o.Welcomed) + " here, host " + room.HostId);
        Joined(me, hello);
    }

    /// The boss council (under `gate`): the first to claim the fight (`level` > 0) holds it until it lets go (-1) or
    /// leaves; the room hears who holds it, and a later claimer is told.
    void Boss(Member me, int level)
    {
        var room = me.Room;
        if (level < 0 ? room.BossHolder != me.Id : room.BossHolder.Length > 0 && room.BossHolder != me.Id)
        {
            if (level >= 0) me.Send(new JsonObject { ["t"] = "bw", ["id"] = room.BossHolder, ["lv"] = room.BossLevel });
            return;
        }
        room.BossHolder = level < 0 ? "" : me.Id;
        room.BossLevel = Math.Max(room.BossLevel, level);
        foreach (var other in room.Members)
            if (other.Welcomed) other.Send(new JsonObject { ["t"] = "bw", ["id"] = room.BossHolder, ["lv"] = room.BossLevel });
    }

    /// A member's socket closed (under `gate`): the room hears of it, and a new host is named if it was the host.
    void Leave(Member me)
    {
        var room = me.Room;
        if (me.Account != null && roomPresence.TryGetValue(me.Account.Id, out var p) && p.peerId == me.Id) roomPresence.Remove(me.Account.Id);
        if (!room.Members.Remove(me) || !me.Welcomed) return;
        foreach (var other in room.Members)
            if (other.Welcomed) other.Send(new JsonObject { ["t"] = "l", ["id"] = me.Id });
        if (room.BossHolder == me.Id) Boss(me, -1);
        if (room.HostId == me.Id)
        {
            room.HostId = room.Members.FirstOrDefault(o => o.Welcomed)?.Id ?? "";
            foreach (var other in room.Members)
                if (other.Welcomed) other.Send(new JsonObject { ["t"] = "h", ["id"] = room.HostId });
        }
        Log("room " + room.Map + ": " + me.Name + " (" + me.Id + ") left, " + room.Members.Count(o => o.Welcomed) + " here");
    }
}
