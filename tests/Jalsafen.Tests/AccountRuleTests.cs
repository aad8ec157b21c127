using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Xunit;

/// The rules the account jobs rest on, through the host against the stand-in: a taken name, the seat held by
/// another device, a dead token cleared at the start, a failed save retried, what the account owns opening classes (and
/// bounding the classes of the heroes that the server keeps).
public class AccountRuleTests
{
    [Fact]
    public void ATakenNameCannotBeClaimedAtSignUp()
    {
        using var s = new StandIn();
        Account.Register(s, "bram", "bram-pass1");
        // An email that has no account leads to the sign-up form, whose name field has the focus.
        var hud = Play.Run("120 click 600 320\n130 type new@example.com\n200 click 653 381\n260 type bram\n", 340, "340",
            server: s.Url).At(340);
        Assert.Contains("taken", hud);
        Assert.DoesNotContain("POST /api/auth/signup", s.Log);
    }

    [Fact]
    public void TheSeatHeldElsewhereIsAskedForAndCancelStaysOnTheList()
    {
        using var s = new StandIn();
        string token = Account.Register(s, "bram", "bram-pass1");
        Account.Hero(s, token, "Bramble");
        var claim = Account.Authorized(s, token, HttpMethod.Post, "/api/seat", new { seat = "phone", take = false });
        claim.Headers.Add("User-Agent", "DrariRa/1.0 (Android; App)");
        Account.Http.Send(claim).EnsureSuccessStatusCode();
        var lines = Play.Run("200 click 640 632\n300 click 449 443\n", 420, "290,420", Account.SignedIn(token, "bram"), s.Url);
        Assert.Contains("Your account is playing on DrariRa · Android right now.", lines.At(290));
        Assert.Contains("Manage heroes", lines.At(420));
        Assert.DoesNotContain("PLAY HERE", lines.At(420));
        Assert.DoesNotContain(lines.At(420), t => t.Contains("returns to"));
        Assert.DoesNotContain("PUT /api/chars", s.Log);
    }

    [Fact]
    public void ADeadTokenIsClearedAtTheStart()
    {
        using var s = new StandIn();
        string data = Account.SignedIn("0badc0de", "bram");
        var hud = Play.Run("", 300, "300", data, s.Url).At(300);
        Assert.Contains("NEXT", hud);
        Assert.Contains("GET /api/me -> 401", s.Log);
        Assert.Contains("\"jalsafen_token_forja_local\":[\"s\",\"\"]", File.ReadAllText(Path.Combine(data, "PlayerPrefs.json")));
    }

    [Fact]
    public void AFailedSaveIsRetried()
    {
        using var s = new StandIn();
        string token = Account.Register(s, "bram", "bram-pass1");
        Account.Hero(s, token, "Bramble");
        s.Server.FailSaves(1);
        // A new hero is saved as it enters; the 503 is retried 5-6 s later. NOT NOW and x dismiss the VIP aura news and
        // the Awakened offer that follows it (as in account-save.txt); Esc opens the pause menu ("Connected").
        var lines = Play.Run("200 click 640 632\n400 click 890 666\n640 click 1200 70\n1000 key press Escape\n", 1040, "every:20",
            Account.SignedIn(token, "bram"), s.Url);
        Assert.Contains(lines, l => l.Text == "Reconnecting...");
        Assert.Matches("PUT /api/chars/1 -> 503(.|\n)*PUT /api/chars/1 -> 200", s.Log);
        Assert.Contains("Connected", lines.At(1040));
    }

    [Fact]
    public void WhatTheAccountOwnsOpensTheClasses()
    {
        using var s = new StandIn();
        // The server keeps to them too: with nothing owned no paid hero is made, nor a Ranger turned into one.
        string token = Account.Register(s, "skarn", "skarn-pass1");
        Assert.Equal(403, Send(s, token, HttpMethod.Post, "/api/chars", new { name = "Skarn", cls = "Soulreaper" }));
        Assert.Equal(403, Send(s, token, HttpMethod.Post, "/api/chars", new { name = "Skarn", cls = "Awakened" }));
        Account.Hero(s, token, "Bramble");
        Assert.Equal(403, Send(s, token, HttpMethod.Put, "/api/chars/1", new { data = "{}", cls = "Soulreaper", level = 1 }));
        Assert.Contains("\"cls\":\"Ranger\"", Account.Http.Send(Account.Authorized(s, token, HttpMethod.Get, "/api/chars/1", null)).Content.ReadAsStringAsync().Result);
        s.Server.Grant("skarn", "class_soulreaper");
        Assert.Equal(200, Send(s, token, HttpMethod.Post, "/api/chars", new { name = "Skarn", cls = "Soulreaper" }));
        Account.Register(s, "dena", "dena-pass1");
        s.Server.Grant("dena", "class_soulreaper");
        s.Server.GrantVip("dena", TimeSpan.FromDays(30));
        var lines = Play.Run("account-classes.txt", 680, "590,630,680", server: s.Url);
        Assert.Contains("CREATE TAOIST", lines.At(590));
        Assert.Contains("CREATE SOULREAPER", lines.At(630));
        Assert.DoesNotContain("CREATE AWAKENED", lines.At(680));   // VIP does not open the Awakened
    }

    static int Send(StandIn s, string token, HttpMethod method, string path, object body) =>
        (int)Account.Http.Send(Account.Authorized(s, token, method, path, body)).StatusCode;
}
