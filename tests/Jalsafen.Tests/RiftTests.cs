using Xunit;

/// Rifts as a guest Ranger meets them: the Daily Rift Gauntlet started at the Waystone opens its rift
/// in Lumen Meadow, the first wave pours out when the hero comes near, and a fallen hero fails it.
public class RiftTests
{
    [Fact]
    public void TheDailyGauntletsFirstWaveFellsALevelOneHero()
    {
        var lines = Play.Run("rift.txt", 2100, "every:30");
        Assert.Contains(lines, l => l.Text == "Same rift for every player today - seal it");
        Assert.Contains(lines, l => l.Text == "Corrupted creatures pour out of the rift!");
        Assert.Contains(lines, l => l.Text == "You fell - try again from the waystone");
    }
}
