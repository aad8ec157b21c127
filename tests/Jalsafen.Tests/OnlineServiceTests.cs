using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Xunit;

/// The game against its server stand-in, part 2: leaderboards, activities, the battle pass, the VIP hub and store
/// (billing unpaid; only the test's own call grants), a gift, live config, telemetry and the Discord link, each from
/// the start, signed in, through the host; then the rules they rest on.
public class OnlineServiceTests
{
    static readonly HttpClient Http = new HttpClient();

    /// Registers an account as a second client would and returns its token.
    static string Register(StandIn s, string name) => Account.Register(s, name, "password1");

    /// A fresh data folder whose PlayerPrefs hold the account's token, as the game stores it after signing in.
    static string SignedIn(StandIn s, string name) => Account.SignedIn(Register(s, name), name);

    /// Runs the host while watching the stand-in's log: once `when` matches it, `then` gets the match.
    static List<Play.Line> RunWhile(StandIn s, string input, int frames, string print, string data, string when, Action<Match> then)
    {
        var run = Task.Run(() => Play.Run(input, frames, print, data, s.Url));
        while (!run.IsCompleted)
        {
            var m = Regex.Match(s.Log, when);
            if (m.Success) { then(m); break; }
            Thread.Sleep(20);
        }
        return run.Result;
    }

    static int Count(string log, string text) => Regex.Matches(log, Regex.Escape(text)).Count;

    [Fact]
    public void LeaderboardsRankTwoAccountsWithTheHerosOwnRow()
    {
        using var s = new StandIn();
        // Another player's level 7 and three rares, posted as its game would.
        string rival = Register(s, "rival");
        foreach (var (board, value) in new[] { ("level", 7), ("rares", 3) })
            Http.Send(Account.Authorized(s, rival, HttpMethod.Post, "/api/score", new { board, value })).EnsureSuccessStatusCode();
        var lines = Play.Run("online-leaderboards.txt", 1080, "850,960,1080", SignedIn(s, "boardie"), s.Url);
        foreach (int frame in new[] { 850, 960 })
        {
            var rows = lines.Where(l => l.Frame == frame && (l.Text == "rival" || l.Text == "boardie")).OrderBy(l => l.Y).Select(l => l.Text);
            Assert.Equal(new[] { "rival", "boardie" }, rows);
            Assert.Contains("You: #2  ·  LV 1", lines.At(frame));
        }
        Assert.Contains("POST /api/score -> 200", s.Log);
        Assert.Contains("GET /api/leaderboard?board=level&period=daily -> 200", s.Log);
        // The Rare Hunter board: the rival's row alone (the new hero has found no rare).
        Assert.Contains("rival", lines.At(1080));
        Assert.DoesNotContain("boardie", lines.At(1080));
        Assert.Contains("GET /api/leaderboard?board=rares&period=daily -> 200", s.Log);
    }

    [Fact]
    public void ActivitiesPayEachChestOnceIntoTheHerosGold()
    {
        using var s = new StandIn();
        var lines = Play.Run("online-activities.txt", 1700, "1100,1150,1500,1700", SignedIn(s, "daily"), s.Url);
        Assert.Contains("+30 Gold", lines.At(1100));
        Assert.Contains("Reward received.", lines.At(1100));
        Assert.Contains("RECEIVED", lines.At(1150));     // the first chest again: claimed, not sent a second time
        Assert.Contains("+60 Gold", lines.At(1500));     // attendance, day 1
        Assert.Contains("116", lines.At(1700));          // 26 (the daily gift) + 30 + 60
        Assert.Equal(2, Count(s.Log, "POST /api/activities/claim -> 200"));
        Assert.Contains("activities: daily claimed daily 1 (revision 1, 30 gold)", s.Log);
        Assert.Contains("activities: daily claimed attendance 1 (revision 2, 60 gold)", s.Log);
    }

    [Fact]
    public void BattlePassPaysLevelOneLocksLevelTwoAndLeavesPremiumUnpaid()
    {
        using var s = new StandIn();
        var lines = Play.Run("online-battle-pass.txt", 1560, "1040,1120,1300,1450,1560", SignedIn(s, "passer"), s.Url);
        Assert.Contains("LV. 1", lines.At(1040));
        Assert.Contains("Collected", lines.At(1040));
        Assert.Contains("Free level locked", lines.At(1120));   // a level not reached offers no claim
        Assert.DoesNotContain("Collect", lines.At(1120));
        Assert.Contains("$9.99", lines.At(1300));
        Assert.Contains("Battle Pass purchases are temporarily paused.", lines.At(1450));
        Assert.Contains("146", lines.At(1560));          // 26 + level 1's 120 gold
        Assert.Equal(1, Count(s.Log, "POST /api/battle-pass/claim -> 200"));
        Assert.Contains("POST /api/battle-pass/quote -> 200", s.Log);
        Assert.Contains("billing: battle pass checkout of $9.99 for passer not taken", s.Log);
    }

    [Fact]
    public void VipStaysUnpaidUntilTheTestGrantsItAndThePollDeliversIt()
    {
        using var s = new StandIn();
        string before = null;
        // Granted after the purchase watch's first poll of /api/chars, which found nothing.
        var lines = RunWhile(s, "online-vip-store.txt", 2200, "every:30", SignedIn(s, "vipper"),
            @"ticket for vip_pass[\s\S]*GET /api/chars -> 200[\s\S]*GET /api/chars -> 200",
            m => { before = s.Log; s.Server.GrantVip("vipper", TimeSpan.FromDays(30)); });
        Assert.Contains("$5.99", lines.At(840));
        Assert.Contains("VIP days: 0 / 90", lines.At(840));
        Assert.NotNull(before);
        Assert.DoesNotContain("vip aura: vipper acquired", before);
        var delivered = lines.First(l => l.Text == "Thank you! Every VIP perk is on.");
        Assert.True(delivered.Frame > 840);
        Assert.Contains("VIP ACTIVE", lines.At(2190));
        Assert.Contains("VIP days: 30 / 90", lines.At(2190));
    }

    [Fact]
    public async Task ASubscriberOpensTheSubscriptionPortal()
    {
        using var s = new StandIn();
        string data = SignedIn(s, "subber");
        s.Server.GrantVip("subber", TimeSpan.FromDays(30), "vip_month");
        var lines = Play.Run("online-vip-manage.txt", 830, "790", data, s.Url);
        Assert.Contains("VIP - AUTO-RENEWS", lines.At(790));
        Assert.Contains("MANAGE SUBSCRIPTION", lines.At(790));
        // The page opened is the stand-in's portal visit, which a browser would follow.
        string url = lines.Single(l => l.Text.StartsWith("OpenURL: ")).Text[9..];
        Assert.StartsWith(s.Url + "/api/store/go?v=", url);
        var go = await Http.GetAsync(url);
        Assert.Equal(402, (int)go.StatusCode);
        Assert.Contains("the subscription portal for subber", await go.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task AGiftTicketIsTakenOnlyAsTheStoresOwnRedirect()
    {
        using var s = new StandIn();
        Register(s, "bran");
        var good = Task.Run(() => Play.Run("online-vip-gift.txt", 1000, "1000", SignedIn(s, "giver"), s.Url));
        // The same server reached by another name: its ticket URLs don't start with the client's BaseUrl.
        var other = Play.Run("online-vip-gift.txt", 1000, "1000", SignedIn(s, "giver2"), s.Url.Replace("127.0.0.1", "localhost"));
        var found = (await good).At(1000);
        Assert.Contains("Account found: bran. This account will receive 30 days of VIP.", found);
        Assert.Contains("PAY FOR THE GIFT", found);
        Assert.Contains("Could not reach the store. Try again.", other.At(1000));
        Assert.DoesNotContain("PAY FOR THE GIFT", other.At(1000));
        Assert.Contains("store: ticket for vip_gift to bran (web) by giver2", s.Log);
    }

    [Fact]
    public async Task VipFromTheServerOpensTheSoulreaperTheTaoistAndTheAura()
    {
        using var s = new StandIn();
        var plain = Task.Run(() => Play.Run("online-class-vip.txt", 400, "400", SignedIn(s, "plain"), s.Url));
        string data = SignedIn(s, "crowned");
        s.Server.GrantVip("crowned", TimeSpan.FromDays(30));
        var vip = Play.Run("online-vip-aura.txt", 1200, "400,1000,1090,1200", data, s.Url);
        var locked = (await plain).At(400);
        Assert.Contains("PLAY WITH VIP", locked);
        Assert.Contains("LEVEL 50", locked);
        Assert.Contains("CREATE SOULREAPER", vip.At(400));
        Assert.DoesNotContain("PLAY WITH VIP", vip.At(400));
        Assert.DoesNotContain("LEVEL 50", vip.At(400));
        Assert.Contains("VIP ACTIVE", vip.At(1000));
        // The aura campaign ends on January 3, 2027, as the game tells its players; until then a VIP acquires it.
        if (DateTime.UtcNow < new DateTime(2027, 1, 3))
        {
            Assert.Contains("0 / 20,000 account kills  -  UNEQUIPPED", vip.At(1090));
            Assert.Contains("0 / 20,000 account kills  -  EQUIPPED", vip.At(1200));
            Assert.Contains("POST /api/vip-aura/equip -> 200", s.Log);
        }
    }

    [Fact]
    public void LiveConfigShowsItsNoticeOnceAndCachesThePtText()
    {
        using var s = new StandIn();
        s.Server.LiveFile = Path.Combine(AppContext.BaseDirectory, "../../../../../examples/JalsafenHost/input/online-live-server.txt");
        string data = SignedIn(s, "watcher");
        var first = Play.Run("online-live.txt", 1300, "every:5", data, s.Url);
        Assert.Contains(first, l => l.Text == "Shadow Rifts are closed for maintenance tonight.");
        Assert.Contains(first, l => l.Text == "WELL RESTED");            // notices16 off: the titled toasts
        var cached = Directory.GetFiles(data, "loc_pt_*.txt").Single();
        Assert.Contains("GET /loc/pt.txt?v=" + Path.GetFileNameWithoutExtension(cached)[7..] + " -> 200", s.Log);
        var again = Play.Run("online-live-again.txt", 700, "every:5", data, s.Url);
        Assert.Contains(again, l => l.Text == "Arden returns to Lumen Vale.");
        Assert.DoesNotContain(again, l => l.Text == "Shadow Rifts are closed for maintenance tonight.");
        Assert.Equal(1, Count(s.Log, "GET /loc/pt.txt"));
    }

    [Fact]
    public void OnboardingAndMetaTrialStepsAreAcknowledgedOnce()
    {
        using var s = new StandIn();
        Play.Run("online-leaderboards.txt", 700, "700", SignedIn(s, "newbie"), s.Url);
        Assert.Equal(1, Count(s.Log, "onboard: meta_character_created (Ranger, level 1) from newbie: account"));
        Assert.Contains("onboard: start (Ranger, level 1, 0 s)", s.Log);
    }

    [Fact]
    public void DiscordLinkedByTheTestsOwnCallThenUnlinked()
    {
        using var s = new StandIn();
        var lines = RunWhile(s, "online-discord.txt", 1760, "every:30", SignedIn(s, "linker"), @"link code (\w+) for linker",
            m => Assert.True(s.Server.LinkDiscord(m.Groups[1].Value, "arden_dc")));
        Assert.Contains(lines, l => l.Text.StartsWith("The code works for "));
        Assert.Contains(lines, l => l.Text == "Echo the Elemental joined you  ·  your roles are on their way");
        Assert.Contains(lines, l => l.Text == "as @arden_dc" && l.Frame < 1700);
        Assert.Contains("POST /api/discord/start -> 200", s.Log);
        Assert.Contains("feed: linker elemental", s.Log);
        Assert.Contains("discord: linker unlinked @arden_dc", s.Log);
    }
}
