using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

/// The account jobs against the game's server stand-in, each from the start through the host with its input file:
/// sign-up by a mailed code and the token read back, sign-in by email, a forgotten password, an email linked, the
/// hero list and its slots, the paid classes, cloud save read back, the seat taken by a second device, a guest's
/// hero moved to a new account.
public class AccountTests
{
    [Fact]
    public void SignUpTakesTheMailedCodeAndTheNextStartReadsTheTokenBack()
    {
        using var s = new StandIn();
        string data = Play.Fresh();
        var lines = Play.Run("account-signup.txt", 2600, "2300,2390,2600", data, s.Url, Account.Codes(s, "cara@example.com", 2));
        Assert.Contains("A new code is on its way.", lines.At(2300));
        Assert.Contains("Wrong code - check the latest email.", lines.At(2390));
        Assert.Contains("Account: cara_vell", lines.At(2600));
        var again = Play.Run("account-again.txt", 300, "150,300", data, s.Url);
        Assert.Contains("Account: cara_vell", again.At(150));
        Assert.Contains("NEXT", again.At(300));
        Assert.Matches("GET /api/me -> 200(.|\n)*POST /api/logout -> 200", s.Log);
    }

    [Fact]
    public void SignInByEmailRefusesAWrongPassword()
    {
        using var s = new StandIn();
        Account.SignUp(s, "cara_vell", "cara@example.com", "secret123");
        var lines = Play.Run("account-signin.txt", 600, "190,410,600", server: s.Url);
        Assert.Contains("welcome back", lines.At(190));
        Assert.Contains("Wrong name or password.", lines.At(410));
        Assert.Contains("Account: cara_vell", lines.At(600));
    }

    [Fact]
    public void AForgottenPasswordIsResetByTheMailedCode()
    {
        using var s = new StandIn();
        Account.SignUp(s, "cara_vell", "cara@example.com", "secret123");
        var lines = Play.Run("account-forgot.txt", 650, "460,650", server: s.Url, stdin: Account.Codes(s, "cara@example.com", 2).Skip(1));
        Assert.Contains("c***@example.com", lines.At(460));
        Assert.Contains("Account: cara_vell", lines.At(650));
        Assert.Equal(200, HttpStatusCode(s, "cara_vell", "newsecret9"));
    }

    [Fact]
    public void AnEmailIsLinkedByTheMailedCode()
    {
        using var s = new StandIn();
        Account.Register(s, "bram", "bram-pass1");
        var lines = Play.Run("account-email.txt", 800, "550,660,800", server: s.Url, stdin: Account.Codes(s, "bram@example.com", 1));
        Assert.Contains("Protect your heroes", lines.At(550));
        Assert.Contains("bram@example.com", lines.At(660));
        Assert.Contains("Your heroes are protected", lines.At(800));
    }

    [Fact]
    public void HeroesAreCreatedUpToTheSlotLimitDeletedAndEntered()
    {
        using var s = new StandIn();
        Account.Register(s, "cole", "cole-pass1");
        var lines = Play.Run("account-heroes.txt", 3300, "1960,2340,2960,3040,3160,3300", server: s.Url);
        // After a switch the banner is the new hero's own, not the one queued for the hero before it.
        Assert.Contains("A new legend begins - Ranger", lines.At(1960));
        Assert.DoesNotContain("A new legend begins - Duelist", lines.At(1960));
        Assert.Contains("Welcome back - Level 1 Warrior", lines.At(3160));
        Assert.Equal(new[] { "Warrior", "Duelist", "Ranger" }, lines.At(2340).Where(t => t is "Warrior" or "Duelist" or "Ranger"));
        Assert.Contains("4 / 4 slots", lines.At(2960));
        Assert.Contains("All slots are taken", lines.At(2960));
        Assert.Contains("3 / 4 slots", lines.At(3040));
        Assert.Contains("1 slot available", lines.At(3040));
        Assert.Contains("Bramwall returns to Lumen Vale.", lines.At(3300));
        Assert.Contains("DELETE /api/chars/4 -> 200", s.Log);
    }

    [Fact]
    public void ThePaidClassesAreLockedWithTheirTrialsAndTheTaoistIsSealed()
    {
        using var s = new StandIn();
        Account.Register(s, "dena", "dena-pass1");
        var lines = Play.Run("account-classes.txt", 680, "590,630,680", server: s.Url);
        Assert.Contains("SEALED UNTIL LV 50", lines.At(590));
        Assert.Contains("TEST MODE", lines.At(630));
        Assert.Contains("BUY", lines.At(630));
        Assert.DoesNotContain("CREATE SOULREAPER", lines.At(630));
        Assert.Contains("TEST MODE", lines.At(680));
    }

    [Fact]
    public void TheHeroComesBackAsTheCloudSaveKeptIt()
    {
        using var s = new StandIn();
        Account.Register(s, "eryn", "eryn-pass1");
        string data = Play.Fresh();
        var first = Play.Run("account-save.txt", 2100, "1940,2100", data, s.Url);
        string gold = first.At(1940).Single(t => t.StartsWith("Gold  "));
        Assert.Contains("Account: eryn", first.At(2100));
        Assert.True(Regex.Matches(s.Log, "PUT /api/chars/1 -> 200").Count >= 3);   // new hero, autosave, final save
        var back = Play.Run("account-save-again.txt", 940, "840,940", data, s.Url);
        Assert.Contains("Bramble returns to Lumen Vale.", back.At(840));
        Assert.Contains("LV 1  ·  RANGER", back.At(840));
        Assert.Contains(gold, back.At(840));
        var hud = back.At(940);
        Assert.Equal("27", hud[hud.IndexOf("Gear Score") + 1]);
    }

    [Fact]
    public void ASecondDeviceTakesTheSeatAndTheFirstStopsSaving()
    {
        using var s = new StandIn();
        Account.Register(s, "fenn", "fenn-pass1");
        var first = Task.Run(() => Play.Run("account-seat.txt", 3300, "3300", server: s.Url));
        Account.Until(s, "POST /api/chars -> 200");
        var second = Play.Run("account-seat-2.txt", 1100, "550,1100", server: s.Url);
        Assert.Contains("Your account is playing on DrariRa · Windows right now.", second.At(550));
        Assert.Contains("Bramble returns to Lumen Vale.", second.At(1100));
        Assert.Contains("Your account was opened in another window.", first.Result.At(3300));
        // The first learns of it from its next autosave, refused, or from its room (the stand-in's kick), whichever comes
        // first, and stops saving: no save of it is refused twice.
        Assert.Matches(@"PUT /api/chars/1 -> 409|fenn plays from another seat; Bramble \(\w+\) is kicked", s.Log);
        Assert.True(Regex.Matches(s.Log, "PUT /api/chars/1 -> 409").Count <= 1);
    }

    [Fact]
    public void AGuestHeroMovesToANewAccount()
    {
        using var s = new StandIn();
        var lines = Play.Run("account-migrate.txt", 1400, "1400", server: s.Url, stdin: Account.Codes(s, "dara@example.com", 1));
        Assert.Contains("Your hero is linked to your account. Progress syncs automatically.", lines.At(1400));
        Assert.Matches("POST /api/auth/verify -> 200(.|\n)*POST /api/chars -> 200", s.Log);
    }

    static int HttpStatusCode(StandIn s, string name, string password) =>
        (int)Account.Http.PostAsJsonAsync(s.Url + "/api/login", new { username = name, password }).Result.StatusCode;
}

/// A second client of the stand-in's endpoints, as the game's own calls are (accounts made before a job starts),
/// and the codes that the stand-in mails, read from its log.
static class Account
{
    public static readonly HttpClient Http = new HttpClient();

    /// The account's token (POST /api/register: a name and a password, no email).
    public static string Register(StandIn s, string name, string password)
    {
        var r = Http.PostAsJsonAsync(s.Url + "/api/register", new { username = name, password }).Result;
        return JsonDocument.Parse(r.Content.ReadAsStringAsync().Result).RootElement.GetProperty("token").GetString();
    }

    /// A new hero of the account (POST /api/chars, no save yet).
    public static void Hero(StandIn s, string token, string name) =>
        Http.Send(Authorized(s, token, HttpMethod.Post, "/api/chars", new { name, cls = "Ranger" })).EnsureSuccessStatusCode();

    /// A request of the account (its token as the bearer), with `body` as JSON unless null.
    public static HttpRequestMessage Authorized(StandIn s, string token, HttpMethod method, string path, object body)
    {
        var m = new HttpRequestMessage(method, s.Url + path) { Content = body == null ? null : JsonContent.Create(body) };
        m.Headers.Add("Authorization", "Bearer " + token);
        return m;
    }

    /// A new PlayerPrefs folder holding a stored token, as a sign-in leaves it (read back at the start).
    public static string SignedIn(string token, string name)
    {
        return Play.Fresh("\"jalsafen_token_forja_local\": [\"s\", \"" + token + "\"], \"jalsafen_user_forja_local\": [\"s\", \"" + name + "\"]");
    }

    /// Signs up with an email and the code mailed to it.
    public static void SignUp(StandIn s, string name, string email, string password)
    {
        Http.PostAsJsonAsync(s.Url + "/api/auth/signup", new { username = name, email, password }).Result.EnsureSuccessStatusCode();
        string code = Codes(s, email, 1).Single();
        Http.PostAsJsonAsync(s.Url + "/api/auth/verify", new { email, code }).Result.EnsureSuccessStatusCode();
    }

    /// The first `count` codes mailed to `address`, each as soon as the stand-in has logged it.
    public static IEnumerable<string> Codes(StandIn s, string address, int count)
    {
        for (int i = 0; i < count; i++)
        {
            var mails = Until(s, "mail to " + address + ": code", i + 1);
            yield return Regex.Matches(mails, "mail to " + Regex.Escape(address) + @": code (\d{6})")[i].Groups[1].Value;
        }
    }

    /// Waits (up to 2 minutes) until the log holds `text` `times` times, and hands the log back.
    public static string Until(StandIn s, string text, int times = 1)
    {
        for (var end = DateTime.UtcNow.AddMinutes(2); DateTime.UtcNow < end; Thread.Sleep(100))
            if (Regex.Matches(s.Log, Regex.Escape(text)).Count >= times) return s.Log;
        throw new TimeoutException("the stand-in never logged " + text);
    }
}
