using Xunit;

/// The game's start: the intro carries on without its missing assets, the login card offers the
/// guest path, and a guest who picks a class lands in the Jalsafen Citadel.
public class StartTests
{
    [Fact]
    public void BootShowsTheLoginCardWithTheGuestPath()
    {
        var hud = Play.Run("", 600, "600").At(600);
        Assert.Contains("play as guest", hud);
        Assert.Contains("NEXT", hud);
    }

    [Fact]
    public void GuestWhoPicksTheRangerLandsInTheCitadel()
    {
        var lines = Play.Run("guest-ranger.txt", 900, "199,900");
        Assert.Contains("CHOOSE YOUR CLASS", lines.At(199));
        var hud = lines.At(900);
        Assert.Contains("Welcome to the Jalsafen Citadel, Ranger.", hud);
        Assert.Contains("Jalsafen Citadel", hud);
        Assert.Contains("SAFE ZONE", hud);
    }
}
