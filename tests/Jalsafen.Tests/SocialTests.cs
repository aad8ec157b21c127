using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using Jalsafen;
using Xunit;

/// The social jobs through the host and the server stand-in: alice1 plays the input files; bobby1's side is made as a
/// second client of the same endpoints, between alice1's runs.
public class SocialTests
{
    /// An account of the stand-in with one hero, driven through the endpoints that the game calls.
    sealed class Client
    {
        /// <summary>
        /// After the constructor this client carries the account's Authorization header, so every
        /// later Post, Act and State call is made as that account.
        /// </summary>
        readonly HttpClient http;
        public readonly int Id;

        public Client(StandIn s, string name, string hero, string cls, int level)
        {
            http = new HttpClient { BaseAddress = new Uri(s.Url) };
            // Registering is sent before the header is set; its reply supplies both the account id
            // and the token.
            var me = Post("/api/register", new { username = name, password = "password1" });
            // Id is the target of friend, block and party actions and is what friendIds and
            // members are compared against.
            Id = me.GetProperty("user").GetProperty("id").GetInt32();
            Token = me.GetProperty("token").GetString();
            http.DefaultRequestHeaders.Authorization = new("Bearer", Token);
            // The reply is not read; the class and level given here are what the other account
            // later sees, as in "Warrior · LV 3".
            Post("/api/chars", new { name = hero, cls, data = "{}", map = "LumenVale", level });
        }

        public readonly string Token;

        /// <summary>
        /// Waits on .Result, so each request has completed before the test's next step runs.
        /// </summary>
        JsonElement Post(string path, object body) =>
            JsonDocument.Parse(http.PostAsJsonAsync(path, body).Result.Content.ReadAsStringAsync().Result).RootElement;

        /// A social action as CoreSocial sends it; the whole reply.
        public JsonElement Act(string op, int target = 0, string entity = null, string text = null, string party = null, long revision = 0) =>
            Post("/api/social/action", new { v = 1, id = Guid.NewGuid().ToString("N"), op, targetAccountId = target, entityId = entity, text, partyId = party, revision });

        /// <summary>
        /// Returns only the "state" object of the reply, which holds friendIds, partyInvites and
        /// members.
        /// </summary>
        public JsonElement State() => JsonDocument.Parse(http.GetStringAsync("/api/social/state?charId=0&cursor=0").Result).RootElement.GetProperty("state");

        /// A fresh PlayerPrefs folder holding this account's token, as the game stores it after a sign-in.
        public string Prefs(string name)
        {
            // The same folder can be passed to several runs, so a later run starts signed in as
            // this account again.
            return Play.Fresh("\"jalsafen_token_forja_local\":[\"s\",\"" + Token + "\"],\"jalsafen_user_forja_local\":[\"s\",\"" + name + "\"]");
        }
    }

    /// <summary>
    /// An empty array gives an empty int[], which is what Assert.Empty expects after a removal.
    /// </summary>
    static int[] Ids(JsonElement e) => e.EnumerateArray().Select(x => x.GetInt32()).ToArray();

    [Fact]
    public void AFriendRequestAcceptedOnTheOtherSideListsBothUntilRemoved()
    {
        using var s = new StandIn();
        var a = new Client(s, "alice1", "Alia", "Ranger", 1);
        var b = new Client(s, "bobby1", "Bodo", "Warrior", 3);
        string data = a.Prefs("alice1");
        var first = Play.Run("social-friends.txt", 800, "600,800", data, s.Url);
        Assert.Contains("Add someone you enjoyed playing with.", first.At(600));
        Assert.Contains("Warrior · LV 3", first.At(800));
        Assert.Contains("REQUEST SENT", first.At(800));
        // bobby1 accepts alice1's request between runs; the reply's state already lists alice1 as
        // his only friend.
        Assert.Equal(new[] { a.Id }, Ids(b.Act("friend_accept", a.Id).GetProperty("state").GetProperty("friendIds")));
        // Reusing data keeps alice1 signed in; this run removes the friend, which is why bobby1's
        // list is empty afterwards.
        var again = Play.Run("social-friends-again.txt", 1220, "700,770,940,1100,1220", data, s.Url);
        Assert.Contains("Online · Lumen Vale", again.At(700));
        Assert.Contains("FRIENDS", again.At(770));
        Assert.Contains("ADD FRIEND", again.At(940));
        Assert.Contains("Add someone you enjoyed playing with.", again.At(1100));
        Assert.Contains("Player not found.", again.At(1220));
        Assert.Empty(Ids(b.State().GetProperty("friendIds")));
        Assert.Contains("social: alice1 friend_remove #" + b.Id + " -> ok", s.Log);
    }

    [Fact]
    public void AGroupInvitationAcceptedChatsChangesItsLootAndIsLeft()
    {
        using var s = new StandIn();
        var a = new Client(s, "alice1", "Alia", "Ranger", 1);
        var b = new Client(s, "bobby1", "Bodo", "Warrior", 3);
        string data = a.Prefs("alice1");
        Assert.Contains("Group invitation sent.", Play.Run("social-party.txt", 800, "800", data, s.Url).At(800));
        var invite = b.State().GetProperty("partyInvites")[0];
        // Accepting needs the invite's id and the party revision it was made at.
        var joined = b.Act("party_accept", entity: invite.GetProperty("id").GetString(), revision: invite.GetProperty("partyRevision").GetInt64());
        var party = joined.GetProperty("state").GetProperty("party");
        // The chat carries the revision from the join reply, and lands before alice1's second run,
        // so it shows at frame 820.
        b.Act("party_chat", text: "Ready when you are", party: party.GetProperty("id").GetString(), revision: party.GetProperty("revision").GetInt64());
        var lines = Play.Run("social-party-again.txt", 1320, "820,1170,1220,1320", data, s.Url);
        var group = lines.At(820);
        Assert.Contains("GROUP 2 / 4", group);
        Assert.Contains("Bodo", group);
        Assert.Contains(group, l => l.EndsWith("Ready when you are"));
        Assert.Contains(group, l => l.EndsWith("On my way"));
        Assert.Contains("Loot: Round robin", group);
        Assert.Contains("1 / 10", lines.At(1170));
        Assert.Contains("Current group: Bonus inactive", lines.At(1170));
        Assert.Contains("Loot: Random loot", lines.At(1220));
        Assert.Contains("Choose companions for your next adventure.", lines.At(1320));
        Assert.Matches(@"GET /api/social/bonus\?charId=\d+&nonce=[0-9a-f]* -> 200", s.Log);
        // alice1 has left by the end of her run, so bobby1's party has only himself.
        Assert.Equal(new[] { b.Id }, b.State().GetProperty("members").EnumerateArray().Select(m => m.GetProperty("accountId").GetInt32()));
    }

    /// Runs alone, after the others: bobby1's paced host must keep up with the wall clock to stay in the room.
    [Collection("Two hosts")]
    public class PartyBonus
    {
        [Fact]
        public void FriendsInOneGroupAndOneRoomHaveThePartyBonus()
        {
            using var s = new StandIn();
            var a = new Client(s, "alice1", "Alia", "Ranger", 1);
            var b = new Client(s, "bobby1", "Bodo", "Warrior", 3);
            b.Act("friend_request", a.Id);
            // Bobby1's own host stands in Lumen Vale's room past alice1's run; he accepts her invitation as it comes.
            var bobby = Task.Run(() => Play.Run("120 key press Return\n", 1800, "1800", b.Prefs("bobby1"), s.Url, options: "--realtime"));
            var alice = Task.Run(() => Play.Run("social-bonus.txt", 1320, "1320", a.Prefs("alice1"), s.Url, options: "--realtime"));
            JsonElement invites;
            while ((invites = b.State().GetProperty("partyInvites")).GetArrayLength() == 0 && !alice.IsCompleted) Thread.Sleep(200);
            b.Act("party_accept", entity: invites[0].GetProperty("id").GetString(), revision: invites[0].GetProperty("partyRevision").GetInt64());
            var bond = alice.Result.At(1320);
            Assert.Contains("1 / 10", bond);
            Assert.Contains("+2%", bond);
            Assert.Contains("Current group: Bonus active", bond);
            bobby.Wait();
        }
    }

    [Fact]
    public void ABlockedPlayersInviteIsRefusedAndMuteReportAndBlockGoThrough()
    {
        using var s = new StandIn();
        var a = new Client(s, "alice1", "Alia", "Ranger", 1);
        var b = new Client(s, "bobby1", "Bodo", "Warrior", 3);
        // The block comes before alice1's run, so her invite is refused at frame 770 and logged as
        // forbidden.
        b.Act("block", a.Id);
        var lines = Play.Run("social-block.txt", 1360, "770,840,900,1020,1280,1360", a.Prefs("alice1"), s.Url);
        Assert.Contains("This action is unavailable.", lines.At(770));
        Assert.Contains("Unmute player", lines.At(840));
        Assert.Contains("Mute player", lines.At(900));
        Assert.Contains("Report received.", lines.At(1020));
        Assert.Contains("@bobby1", lines.At(1280));
        Assert.Contains("No blocked players.", lines.At(1360));
        Assert.Contains("social: alice1 party_invite #" + b.Id + " -> forbidden", s.Log);
        Assert.Contains("report: alice1 (#" + a.Id + ") reported bobby1 (#" + b.Id + ") for spam", s.Log);
        Assert.Contains("social: alice1 block #" + b.Id + " -> ok", s.Log);
    }

    [Fact]
    public void PrivacySettingsAreKeptByTheServer()
    {
        using var s = new StandIn();
        var a = new Client(s, "alice1", "Alia", "Ranger", 1);
        string data = a.Prefs("alice1");
        var first = Play.Run("social-privacy.txt", 760, "670,760", data, s.Url);
        Assert.Contains("Off", first.At(670));
        Assert.DoesNotContain("Off", first.At(760));
        Assert.Contains("Changes confirmed", first.At(760));
        // A new run with the same account shows the settings the first run saved, read back from
        // the server.
        var again = Play.Run("social-privacy-again.txt", 780, "780", data, s.Url).At(780);
        Assert.Contains("Equipment inspection", again);
        Assert.Contains("On", again);
        Assert.DoesNotContain("Off", again);
    }
}

/// The rules that the social jobs rest on, as the client applies them to the server's replies.
public class SocialRuleTests
{
    /// <summary>
    /// Every list is empty and the party is active; members are consecutive account ids from actor,
    /// so State(7, 4) gives 7, 8, 9 and 10.
    /// </summary>
    static SocialState State(int actor, int members) => new SocialState
    {
        revision = 3, prefs = new SocialPrefs { revision = 1 }, self = new SocialProfile { accountId = actor },
        friends = new SocialProfile[0], incoming = new SocialProfile[0], outgoing = new SocialProfile[0], blocked = new SocialProfile[0], muted = new SocialProfile[0],
        friendIds = new int[0], incomingIds = new int[0], outgoingIds = new int[0], blockedIds = new int[0], mutedIds = new int[0],
        party = new SocialParty { id = "p1", revision = 1, status = "active" },
        members = Enumerable.Range(actor, members).Select(id => new SocialProfile { accountId = id }).ToArray(),
    };

    [Fact]
    public void AStateBehindTheLastOneOrAPartyPastFourIsRefused()
    {
        var model = new SocialClientState();
        model.Bind(7, 1, "token", "seat");
        var c = model.Capture();
        // With capture c, revision 5 is taken, 4 is then refused as older, and 5 again is taken,
        // so an equal revision is not refused.
        Assert.True(model.Accept(c, 5));
        Assert.False(model.Accept(c, 4));
        Assert.True(model.Accept(c, 5));
        // Four members pass as canonical, five do not.
        Assert.True(SocialClientState.CanonicalState(State(7, 4), 7));
        Assert.False(SocialClientState.CanonicalState(State(7, 5), 7));
        // Settings count as saved only on a newer revision than the one they were built on.
        var sent = SocialClientState.PreferencesAction(new SocialPrefs { revision = 2 }, new SocialPrefs { inspect = true });
        Assert.False(SocialClientState.PreferencesConfirmed(new SocialPrefs { revision = 2, inspect = true }, sent));
        Assert.True(SocialClientState.PreferencesConfirmed(new SocialPrefs { revision = 3, inspect = true }, sent));
    }

    [Fact]
    public void AnEmptyReplyOrOneOver256KiBIsRefused()
    {
        // Decode is private, static and generic, so it is fetched by reflection and closed over
        // SocialConfig.
        var decode = typeof(CoreSocial).GetMethod("Decode", BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(typeof(SocialConfig));
        string config = "{\"v\":1,\"available\":true}";
        Assert.NotNull(decode.Invoke(null, new object[] { config }));
        Assert.Null(decode.Invoke(null, new object[] { "" }));
        // Spaces pad the reply to 262145 characters, all ASCII, so 262145 bytes: one past 256 KiB
        // (262144), and Decode returns null.
        Assert.Null(decode.Invoke(null, new object[] { config + new string(' ', 262145 - config.Length) }));
    }
}
