using Jalsafen;
using Xunit;

/// The hero's state as CharSave writes and reads it: the trial keeps the hero as CharSave's record and
/// brings it back from that record (the save to the server is a later issue).
public class SaveTests
{
    [Fact]
    public void TheHeroComesBackFromTheTrialAsCharSaveKeptIt()
    {
        var lines = Play.Run("hero-state.txt", 1440, "1140,1440");
        var trial = lines.At(1140);
        Assert.Contains("LV 40  ·  SOULREAPER", trial);
        Assert.Contains("Gold  0", trial);
        var back = lines.At(1440);
        Assert.Contains("LV 1  ·  RANGER", back);
        Assert.Contains("Gold  26", back);
        Assert.Contains("Jalsafen Citadel", back);
    }
}

/// How CharSave reads a record: none at all is a first login, a broken one reads as none but is not
/// readable (callers must not write over it), and a map this build lacks falls back to the start map.
[Collection("Game statics")]
public class CharSaveRuleTests
{
    [Theory]
    [InlineData("")]
    [InlineData("{}")]
    public void NoRecordParsesToNothingAndIsReadable(string json)
    {
        Assert.Null(CharSave.Parse(json));
        Assert.True(CharSave.Readable(json));
    }

    [Theory]
    [InlineData("{\"level\":7,")]
    [InlineData("[1,2]")]
    public void ABrokenRecordParsesToNothingAndIsNotReadable(string json)
    {
        Assert.Null(CharSave.Parse(json));
        Assert.False(CharSave.Readable(json));
    }

    [Fact]
    public void ARecordReadsBackAndAnUnknownMapFallsBackToTheStart()
    {
        var d = CharSave.Parse("{\"v\":4,\"cls\":2,\"level\":12,\"gold\":300,\"map\":\"Frostfang\"}");
        Assert.Equal(2, d.cls);
        Assert.Equal(12, d.level);
        Assert.Equal(300, d.gold);
        Assert.True(CharSave.Readable("{\"level\":12}"));
        Assert.Equal(MapId.Frostfang, CharSave.MapOf(d));
        Assert.Equal(MapId.LumenVale, CharSave.MapOf(CharSave.Parse("{\"level\":3,\"map\":\"Atlantis\"}")));
        Assert.Equal(MapId.LumenVale, CharSave.MapOf(null));
    }
}
