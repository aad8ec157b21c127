using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

[CollectionDefinition("Two hosts", DisableParallelization = true)]
public class TwoHosts { }

/// The websocket rooms of the game's server stand-in: two hosts on one stand-in (frames paced at real time so that
/// they meet), or one host and a second client that speaks the game's own Net messages.
public class RoomTests
{
    /// Arin's sign-in and first hero (as in room-coop-arin.txt), NOT NOW on the VIP aura news, x on the Awakened offer.
    const string SignIn = "120 click 640 330\n130 type Arin\n200 click 650 381\n210 click 600 355\n220 type password1\n" +
        "230 click 650 414\n420 click 190 156\n500 click 600 545\n510 type Arin\n520 click 998 560\n" +
        "680 click 890 666\n860 click 1200 70\n";

    /// The two-host jobs run alone, after the others: both paced hosts must keep up with the wall clock to meet.
    [Collection("Two hosts")]
    public class Pairs
    {
        [Fact]
        public void TwoHeroesMeetChatWaveAndPart()
        {
            using var s = new StandIn();
            // Both run on after Arin leaves (frame 1960), so a late start of Arin's host still shows its leave.
            var (arin, bea) = Two(s, "room-coop-arin.txt", "room-coop-bea.txt", 2400, "every:10");
            var seen = bea.Where(l => l.Frame >= 1400).ToList();
            // Bea hears what was said before she came, sees Arin on the roster, then Arin's lines, wave and exit.
            Assert.Contains(seen, l => l.Text == "Arin: hello from Arin");
            Assert.Contains(seen, l => l.Text == "- earlier in this realm, above -");
            Assert.Contains(seen, l => l.Text == "LV 1  Arin");
            Assert.Contains(seen, l => l.Text == "Arin: welcome Bea");
            Assert.Contains(seen, l => l.Text == "Arin says good game!");
            // The bubble over Arin's head moves right as Arin walks east.
            Assert.True(seen.First(l => l.Text == "moved east").X > seen.First(l => l.Text == "welcome Bea").X + 100);
            Assert.Contains(seen, l => l.Text == "Arin left");
            var last = bea.At(2400);
            Assert.Contains("LV 1  Bea  (you)", last);
            Assert.DoesNotContain("LV 1  Arin", last);
            Assert.Contains("room LumenVale: Arin says hello from Arin", s.Log);
        }

        [Fact]
        public void KillsInTheMeadowLeaveItemsAndShareTheirXp()
        {
            using var s = new StandIn();
            var (arin, bea) = Two(s, "room-fight-arin.txt", "room-fight-bea.txt", 2460, "every:30");
            // Each slime slain leaves an item for the room, and its XP is signalled to both heroes.
            Assert.Matches(@"loot LumenVale: \w+ slew foe \d+ \(level \d+\): it leaves a Common (Ring|Band|Signet|Amulet|Pendant|Talisman)", s.Log);
            Assert.Matches(@"party LumenVale: the XP of foe \d+ \(reported by \w+\) signalled to Bea", s.Log);
            Assert.Matches(@"party LumenVale: the XP of foe \d+ \(reported by \w+\) signalled to Arin", s.Log);
            // An item of the room's that a hero picks up was claimed by that hero (a paid contract's reward is the hero's own).
            var (who, picked) = arin.Select(l => ("Arin", l.Text)).Concat(bea.Select(l => ("Bea", l.Text)))
                .First(p => Regex.IsMatch(p.Text, @"^You picked up: \[(Ring|Band|Signet|Amulet|Pendant|Talisman)\]$"));
            Assert.Matches("loot LumenVale: " + who + " claims the " + picked[16..^1], s.Log);
            Assert.Matches(@"metrics from Arin: \d+ events, acknowledged", s.Log);
        }
    }

    [Fact]
    public void AFoeSlainNearArinPaysItsXpAndItsItemGoesToTheFirstClaimer()
    {
        using var s = new StandIn();
        using var http = new HttpClient { BaseAddress = new Uri(s.Url) };
        Register(http, "Arin");
        string token = Register(http, "Cyra");
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        int charId = (int)Post(http, "/api/chars", new { name = "Cyra", cls = "Ranger" })["char"]["id"];
        string seat = Guid.NewGuid().ToString("N");
        using var cyra = new Peer(s.Url, "map=LumenVale&token=" + token + "&seat=" + seat + "&charId=" + charId);
        cyra.Send(new { t = "hello", name = "Cyra", cls = "Ranger", lv = 1 });
        string nonce = (string)cyra.Next("av")["n"], epoch = (string)cyra.Next("sl")["epoch"];
        var host = Task.Run(() => Play.Run(SignIn + "1400 key press Escape\n", 1450, "every:10", server: s.Url));
        // Cyra slays a slime of hers where Arin stands, in the citadel: Arin is paid its XP, and the item it leaves
        // lies at Arin's feet, so Arin's client claims it first.
        string arin = (string)cyra.Next("j")["p"]["id"];
        var at = cyra.Next("s", m => (string)m["id"] == arin && (int)m["mh"] > 0);
        float x = (float)at["x"], z = (float)at["z"];
        cyra.Send(new { t = "e", e = new[] { 77f, (float)Jalsafen.EnemyKind.Slime, 1, x, z, 0, 20, 20, 0, 0, 0, 0 } });
        cyra.Send(new { t = "av", v = 1, op = "hit", n = nonce, cid = charId, eid = 77, c = Guid.NewGuid().ToString("N"), d = 20f, hp = 0f });
        cyra.Send(new { t = "k", eid = 77 });
        string drop = (string)cyra.Next("sl", m => (string)m["op"] == "upsert")["drops"][0]["dropId"];
        cyra.Next("sl", m => (string)m["op"] == "remove");
        http.DefaultRequestHeaders.Add("X-Seat", seat);
        var late = http.PostAsJsonAsync("/api/loot/claim", new { v = 1, charId, disposition = 0, id = Guid.NewGuid().ToString("N"),
            dropId = drop, nonce, epoch, map = "LumenVale", catalog = "" }).Result;
        Assert.Equal(409, (int)late.StatusCode);
        Assert.Equal("claimed", (string)JsonNode.Parse(late.Content.ReadAsStringAsync().Result)["error"]);
        var lines = host.Result;
        Assert.Contains(lines, l => l.Text.StartsWith("You picked up: ["));
        Assert.Matches("loot LumenVale: Arin claims the .* \\(" + drop + "\\)", s.Log);
        // Arin never fought: the XP of its session is Cyra's kill.
        Assert.True(int.Parse(lines.Last(l => l.Frame == 1450 && l.X == 414 && l.Y == 130 && l.Text.StartsWith("+")).Text) > 0);
    }

    [Fact]
    public void AWindowThatLostItsSeatIsHeardNoMore()
    {
        using var s = new StandIn();
        using var http = new HttpClient { BaseAddress = new Uri(s.Url) };
        string token = Register(http, "Arin");
        // Arin's account plays in one window (a second client) and says something; then the host signs in as Arin.
        using var first = new Peer(s.Url, "map=LumenVale&token=" + token + "&seat=" + Guid.NewGuid().ToString("N"));
        first.Send(new { t = "hello", name = "Arin", cls = "Ranger", lv = 1 });
        first.Send(new { t = "m", m = "from the first window" });
        var host = Task.Run(() => Play.Run(SignIn + "1300 key press Return\n", 1320, "1320", server: s.Url));
        // The new window takes the seat: the first is kicked, and what it says afterwards reaches no one.
        first.Next("kick");
        first.Send(new { t = "m", m = "after the kick" });
        var chat = host.Result.At(1320);
        Assert.Contains("Arin: from the first window", chat);
        Assert.DoesNotContain("Arin: after the kick", chat);
        Assert.Contains("is kicked", s.Log);
        Assert.DoesNotContain("after the kick", s.Log);
    }

    [Fact]
    public void ASignedInHerosContractIsConfirmedByTheServerAndPaysOut()
    {
        using var s = new StandIn();
        using var http = new HttpClient { BaseAddress = new Uri(s.Url) };
        Register(http, "Orla");
        var lines = Play.Run("room-contract.txt", 11100, "every:30", server: s.Url);
        // The server's policy for the meadow contract is the one the client computes, so it pays what a guest's pays.
        Assert.Matches(@"contract LumenVale: Orla's contract \w+ \(kind 1, goal 12\) registered: version 3 in LumenVale, " +
            "source level 8, made at level 1, reward level 2, 253 XP, 1 item", s.Log);
        Assert.Contains(lines, l => l.Text == "Contract complete: Clear the Meadow: slay Slimes (+253 XP, +40 gold)");
        // The contract that takes its place is confirmed in turn, without an item (version 3, not a starting one).
        Assert.Contains(lines, l => Regex.IsMatch(l.Text, @"^\d+ XP, \d+ gold$"));
        // The reward, salvaged by the loot filter where it fell, is reported to the server.
        Assert.Matches(@"Orla collects the reward of contract \w+: .+ \(salvaged into \d+ gold\)", s.Log);
    }

    [Fact]
    public void AChestOpensOnceAndAFortuneIsSharedUntilItEnds()
    {
        using var s = new StandIn();
        using var cyra = Seated(s, "Cyra", out int cyraHero, out string cyraNonce, out _, out _);
        using var dorn = Seated(s, "Dorn", out int dornHero, out string dornNonce, out string dornToken, out string dornSeat);
        string Op() => Guid.NewGuid().ToString("N");
        // Cyra opens Lumen Meadow's chest first: it opens for her and leaves its loot; Dorn's open is refused.
        cyra.Send(new { t = "av", v = 1, op = "chest", n = cyraNonce, cid = cyraHero, id = Op(), x = 82.32f, z = 4.77f });
        var opened = cyra.Next("sl", m => (string)m["op"] == "chest");
        Assert.True((bool)opened["opened"]);
        Assert.Equal("chest:" + opened["chestId"], (string)cyra.Next("sl", m => (string)m["op"] == "upsert")["drops"][0]["sourceId"]);
        dorn.Send(new { t = "av", v = 1, op = "chest", n = dornNonce, cid = dornHero, id = Op(), x = 82.32f, z = 4.77f });
        Assert.False((bool)dorn.Next("sl", m => (string)m["op"] == "chest")["opened"]);
        // Dorn's world lists the chest as opened, which ends his client's retries.
        using var http = new HttpClient { BaseAddress = new Uri(s.Url) };
        http.DefaultRequestHeaders.Authorization = new("Bearer", dornToken);
        http.DefaultRequestHeaders.Add("X-Seat", dornSeat);
        var world = JsonNode.Parse(http.GetStringAsync("/api/loot/state?charId=" + dornHero + "&map=LumenVale&nonce=" + dornNonce).Result);
        Assert.True((bool)world["chests"][0]["opened"]);
        // The Fortune shrine's minute starts at Cyra's touch; Dorn, touching it later, shares what is left of it.
        cyra.Send(new { t = "av", v = 1, op = "fortune", n = cyraNonce, cid = cyraHero, id = Op(), x = 74.36f, z = 20.04f });
        var blessed = cyra.Next("sl", m => (string)m["op"] == "fortune");
        Assert.True((bool)blessed["accepted"]);
        Assert.InRange((long)blessed["expiresAt"] - (long)blessed["serverNow"], 59_000, 60_000);
        dorn.Send(new { t = "av", v = 1, op = "fortune", n = dornNonce, cid = dornHero, id = Op(), x = 74.36f, z = 20.04f });
        var shared = dorn.Next("sl", m => (string)m["op"] == "fortune");
        Assert.Equal((long)blessed["expiresAt"], (long)shared["expiresAt"]);
    }

    /// A signed-in hero in Lumen Vale's room as a second client, past its activity and shared-loot welcome.
    static Peer Seated(StandIn s, string name, out int hero, out string nonce, out string token, out string seat)
    {
        using var http = new HttpClient { BaseAddress = new Uri(s.Url) };
        token = Register(http, name); seat = Guid.NewGuid().ToString("N");
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        hero = (int)Post(http, "/api/chars", new { name, cls = "Ranger" })["char"]["id"];
        var peer = new Peer(s.Url, "map=LumenVale&token=" + token + "&seat=" + seat + "&charId=" + hero);
        peer.Send(new { t = "hello", name, cls = "Ranger", lv = 1 });
        nonce = (string)peer.Next("av")["n"];
        peer.Next("sl");
        return peer;
    }

    static string Register(HttpClient http, string name) => (string)Post(http, "/api/register", new { username = name, password = "password1" })["token"];

    static JsonNode Post(HttpClient http, string path, object body) =>
        JsonNode.Parse(http.PostAsJsonAsync(path, body).Result.Content.ReadAsStringAsync().Result);

    /// Runs two hosts side by side on the stand-in (accounts Arin and Bea), each with --realtime.
    static (List<Play.Line>, List<Play.Line>) Two(StandIn s, string a, string b, int frames, string print)
    {
        using var http = new HttpClient { BaseAddress = new Uri(s.Url) };
        Register(http, "Arin");
        Register(http, "Bea");
        var first = Task.Run(() => Play.Run(a, frames, print, server: s.Url, options: "--realtime"));
        var second = Task.Run(() => Play.Run(b, frames, print, server: s.Url, options: "--realtime"));
        return (first.Result, second.Result);
    }

    /// A second client in a room, speaking the game's Net messages as JSON.
    sealed class Peer : IDisposable
    {
        readonly ClientWebSocket socket = new ClientWebSocket();
        readonly BlockingCollection<JsonNode> inbox = new BlockingCollection<JsonNode>();

        public Peer(string url, string query)
        {
            socket.ConnectAsync(new Uri("ws" + url.Substring(4) + "/api/ws?" + query), default).Wait();
            Task.Run(async () =>
            {
                var buffer = new byte[1 << 16];
                while (socket.State == WebSocketState.Open)
                {
                    var r = await socket.ReceiveAsync(buffer, default);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    inbox.Add(JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, r.Count)));
                }
            });
        }

        public void Send(object message) =>
            socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, default).Wait();

        /// The next message of type `t` (that `match` accepts), within a minute.
        public JsonNode Next(string t, Func<JsonNode, bool> match = null)
        {
            while (inbox.TryTake(out var m, TimeSpan.FromMinutes(1)))
                if ((string)m["t"] == t && (match == null || match(m))) return m;
            throw new TimeoutException("no " + t);
        }

        public void Dispose() => socket.Abort();
    }
}
