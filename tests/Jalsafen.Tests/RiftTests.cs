using Jalsafen;
using UnityEngine;
using Xunit;

/// Rifts and world events as a guest Ranger meets them: the Daily Rift Gauntlet started at the
/// Waystone opens its rift in Lumen Meadow, the first wave pours out when the hero comes near, and a
/// fallen hero fails it; the ordinary Shadow Rift tears open a minute into the world; Lumen Vale's
/// world event, the Spirit Bloom, starts while the hero is out of the safe zone and fades.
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

    // Lumen Vale's zones with a level range, the only ones a rift opens in (the Colossus Altar has none).
    static readonly string[] RiftZones =
        { "Lumen Meadow", "Mirror Lake", "Howling Woods", "Ashgrey Heath", "Ruins of Kael", "Brute's Clearing", "Lumen Vale Depths" };

    // About 15 s.
    [Fact]
    public void AShadowRiftTearsOpenAMinuteIntoTheWorld()
    {
        var lines = Play.Run("rift-open.txt", 3900, "3780,3900");
        Assert.DoesNotContain(lines.At(3780), t => t.StartsWith("A rift has torn open in "));
        var opened = lines.At(3900);
        string banner = Assert.Single(opened, t => t.StartsWith("A rift has torn open in "));
        string zone = banner["A rift has torn open in ".Length..^1];
        Assert.Contains(zone, RiftZones);
        Assert.Contains($"A Shadow Rift opened in {zone} (see the map).", opened);
    }

    // About 35 s: the event's countdown (100-160 s) runs only while the hero is out of the safe zone.
    [Fact]
    public void TheSpiritBloomStartsOutsideTheSafeZoneAndFades()
    {
        var lines = Play.Run("world-event.txt", 12600, "every:30");
        var bloom = lines.First(l => l.Text == "Glowing blossoms sprout - touch them to heal and recharge");
        Assert.Contains(lines, l => l.Frame == bloom.Frame && l.Text == "Touch the blossoms to heal and recharge  ·  +25% XP");
        // The hero leaves the safe zone after frame 900.
        Assert.True(bloom.Frame >= 900 + 100 * 60, "the bloom started at frame " + bloom.Frame);
        var fade = lines.First(l => l.Text == "The spirit bloom fades.");
        Assert.InRange(fade.Frame - bloom.Frame, 30 * 60 - 30, 30 * 60 + 30);
    }
}

/// The rules of a rift's waves and of its sealing, run through the rift's own Update in this process:
/// the Daily Rift Gauntlet's three waves and its seal; a Shadow Rift's opening, its waves with their
/// Riven, a blessing after each wave, and its seal. The share of Riven in a wave grows with the rift's
/// level up to its cap, each wave keeps at least one Riven and two of the region's own creatures, and
/// a gauntlet's time shows as m:ss.ff.
[Collection("Game statics")]
public class RiftRuleTests
{
    // About 300 frames after Lumen Vale is built: the gauntlet started as the Waystone's board starts
    // it, each wave's foes struck down as they pour out, 10 m from a level-1 Ranger.
    [Fact]
    public void TheGauntletIsSealedWhenItsThirdWaveFallsAndPaysOnSealing()
    {
        WorldGen.Generate(MapId.LumenVale);
        var hero = Player.Create(new Vector3(0, 0, -30), PlayerClass.Ranger);
        Rift.StartDaily();
        var rift = Rift.Current;
        Assert.True(rift.daily);
        var waves = new List<int>();
        int drops = 0, level = 0; long xp = 0;
        for (int f = 0; f < 900 && !rift.Completed; f++)
        {
            drops = LootDrop.All.Count; level = hero.level; xp = hero.xp;
            Host.Frame();
            if (rift.Wave > waves.Count) waves.Add(rift.Alive);
            foreach (var e in Enemy.Active.ToArray())
                if (e && !e.dead && (e.Pos - rift.transform.position).magnitude < 7f)
                    e.Damage(new Hit { amount = 1e7f, source = hero, sfx = "" });
        }
        Assert.Equal(new[] { 6, 8, 10 }, waves);
        Assert.True(rift.Completed);
        Assert.Null(Rift.Current);
        Assert.False(hero.dead);
        // The sealing frame, with no foe struck on it, drops the reward and pays the seal's XP.
        Assert.True(LootDrop.All.Count > drops);
        Assert.True(hero.level > level || hero.xp > xp);
        // The gauntlet's clock stops at the seal.
        float time = rift.dailyT;
        Assert.True(time > 0f);
        Host.Frame();
        Assert.Equal(time, rift.dailyT);
        foreach (var d in LootDrop.All.ToArray()) UnityEngine.Object.Destroy(d.gameObject);
        UnityEngine.Object.Destroy(hero.gameObject);
        Host.Frame();
    }

    // About 300 frames after Lumen Vale is built: the game's own calls (Game.Update ticks the rift
    // timer and drains the deferred spawns, the HUD's draft picks a blessing), each foe struck down as
    // it pours out, 10 m from a level-1 Ranger.
    [Fact]
    public void AShadowRiftOpensAtAMinuteAndItsThreeWavesEachEarnABlessingBeforeTheSeal()
    {
        WorldGen.Generate(MapId.LumenVale);
        Rift.ResetTimer();
        Rift.Tick(59f);
        Assert.Null(Rift.Current);
        Rift.Tick(1f);
        var rift = Rift.Current;
        Assert.False(rift.daily);
        Assert.NotEqual(rift.zone.minLvl, rift.zone.maxLvl);
        Assert.Equal(rift.zone.maxLvl, rift.Level);
        var hero = Player.Create(rift.transform.position + new Vector3(0, 0, 10), PlayerClass.Ranger);
        var foes = new int[4]; var riven = new int[4]; bool executioner = false; int blessings = 0;
        int drops = 0, level = 0; long xp = 0;
        for (int f = 0; f < 900 && !rift.Completed; f++)
        {
            drops = LootDrop.All.Count; level = hero.level; xp = hero.xp;
            Host.Frame();
            Spawner.DrainLater();
            if (Boons.Choosing) { Assert.Equal(blessings + 1, rift.Wave); blessings++; Boons.Pick(0); }
            foreach (var e in Enemy.Active.ToArray())
                if (e && !e.dead && (e.Pos - rift.transform.position).magnitude < 7f
                    && e.Damage(new Hit { amount = 1e7f, source = hero, sfx = "" }))
                {
                    foes[rift.Wave]++;
                    Assert.True(e.corrupted);
                    if (e.kind >= EnemyKind.RiftBastion && e.kind <= EnemyKind.RiftExecutioner) riven[rift.Wave]++;
                    executioner |= rift.Wave == 3 && e.kind == EnemyKind.RiftExecutioner;
                }
        }
        Assert.Equal(new[] { 0, 5, 7, 9 }, foes);
        for (int w = 1; w <= 3; w++) Assert.Equal(Rift.RivenCount(foes[w], rift.Level), riven[w]);
        Assert.True(executioner);
        Assert.Equal(3, blessings);
        Assert.True(rift.Completed);
        Assert.Null(Rift.Current);
        Assert.True(LootDrop.All.Count > drops);
        Assert.True(hero.level > level || hero.xp > xp);
        Boons.Clear(null);
        foreach (var d in LootDrop.All.ToArray()) UnityEngine.Object.Destroy(d.gameObject);
        UnityEngine.Object.Destroy(hero.gameObject);
        Host.Frame();
    }

    [Fact]
    public void TheRivenShareGrowsWithTheRiftsLevelUpToItsCap()
    {
        Assert.Equal(0.25f, Rift.RivenShare(1), 4);
        Assert.Equal(0.5f, Rift.RivenShare(210), 4);
        Assert.Equal(0.75f, Rift.RivenShare(1000), 4);
    }

    [Theory]
    [InlineData(12, 1, 3)]   // a quarter of the wave, rounded
    [InlineData(1, 1, 1)]    // never fewer than one
    [InlineData(4, 1000, 2)] // at the cap, two regional foes stay
    public void AWaveKeepsItsRivenBetweenOneAndAllButTwo(int foes, int level, int riven)
    {
        Assert.Equal(riven, Rift.RivenCount(foes, level));
    }

    [Fact]
    public void TheSealedGauntletsTimeShowsMinutesSecondsAndHundredths()
    {
        Assert.Equal("1:07.25", Rift.FormatTime(67.25f));
        Assert.Equal("0:05.50", Rift.FormatTime(5.5f));
    }
}
