using Xunit;

/// Class selection as a guest: the free classes are played at once, the Taoist stays sealed and the
/// paid classes offer only their trial (the purchase check stays in force).
public class ClassTests
{
    [Theory]
    [InlineData("class-warrior.txt", "PLAY WARRIOR", "Warrior")]
    [InlineData("class-duelist.txt", "PLAY DUELIST", "Duelist")]
    public void GuestPlaysAFreeClass(string input, string button, string title)
    {
        var lines = Play.Run(input, 900, "229,900");
        Assert.Contains(button, lines.At(229));
        var hud = lines.At(900);
        Assert.Contains("Welcome to the Jalsafen Citadel, " + title + ".", hud);
        Assert.Contains("SAFE ZONE", hud);
    }

    [Fact]
    public void TaoistStaysSealedAndTheSoulreaperOffersOnlyItsTrial()
    {
        var lines = Play.Run("trial-soulreaper.txt", 1000, "259,289,1000");
        // The sealed button did nothing: still choosing, with the Taoist sealed.
        Assert.Contains("CHOOSE YOUR CLASS", lines.At(259));
        Assert.Contains("SEALED UNTIL LV 50", lines.At(259));
        var offer = lines.At(289);
        Assert.Contains("TEST MODE", offer);
        Assert.Contains("TRY IT AT LEVEL 40", offer);
        Assert.DoesNotContain("PLAY SOULREAPER", offer);
        var trial = lines.At(1000);
        Assert.Contains("The Soul Garden: waves keep coming, you cannot die and energy refills. Walk into the portal to leave.", trial);
        Assert.Contains("TRIAL  3/8", trial);
    }
}
