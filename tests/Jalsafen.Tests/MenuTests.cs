using Jalsafen;
using UnityEngine;
using Xunit;

/// The intro and its skip, the pause menu, settings, keybinds, help and language, each from the game's
/// start; the settings, keybinds and language are read back by a second start on the same PlayerPrefs.
public class MenuTests
{
    [Fact]
    public void IntroCarriesOnAtOnceAndItsSkipInputsLeaveTheLoginCard()
    {
        var lines = Play.Run("intro-skip.txt", 60, "1,60");
        var first = lines.At(1);
        Assert.Contains("play as guest", first);
        Assert.Contains("NEXT", first);
        Assert.Equal(first, lines.At(60));
    }

    [Fact]
    public void EscPausesAndResumesAndAMenuRowOpensTheHelp()
    {
        var lines = Play.Run("pause-menu.txt", 960, "800,860,960");
        var menu = lines.At(800);
        Assert.Contains("RESUME", menu);
        Assert.Contains("LV 1  ·  RANGER", menu);
        Assert.Contains("Gold  26", menu);
        Assert.Contains("CHANGE CLASS", menu);
        Assert.DoesNotContain("RESUME", lines.At(860));
        var help = lines.At(960);
        Assert.Contains("CONTROLS", help);
        Assert.DoesNotContain("RESUME", help);
    }

    [Fact]
    public void HOpensAndClosesTheHelp()
    {
        var lines = Play.Run("help.txt", 860, "800,860");
        var help = lines.At(800);
        Assert.Contains("I  ·  inventory    M  ·  map    ALT  ·  show loot", help);
        Assert.Contains("LMB  ·  Quick Shot", help);
        Assert.DoesNotContain("CONTROLS", lines.At(860));
    }

    [Fact]
    public void AFirstStartShowsTheNotesUntilTheyAreClosedAndTheNextStartNoMore()
    {
        // As guest-ranger.txt, then LET'S GO on the WHAT'S NEW panel.
        string data = Play.Fresh(notesRead: false);
        var first = Play.Run("120 click 761 458\n200 click 998 560\n700 click 890 666\n760 click 640 341\n", 800, "750,800", data);
        Assert.Contains("New: Awakened class, fighting with ki alone.", first.At(750));
        Assert.DoesNotContain("LET'S GO", first.At(800));
        Assert.DoesNotContain("LET'S GO", Play.Run("guest-ranger.txt", 750, "750", data).At(750));
    }

    [Fact]
    public void MusicVolumeIsKeptForTheNextStart()
    {
        string data = Play.Fresh();
        var first = Play.Run("settings.txt", 900, "850,870", data);
        Assert.Contains("Music", first.At(850));
        Assert.Contains("70%", first.At(850));
        Assert.Contains("30%", first.At(870));
        var again = Play.Run("settings-again.txt", 860, "860", data).At(860);
        Assert.Contains("Music", again);
        Assert.Contains("30%", again);
        Assert.DoesNotContain("70%", again);
    }

    [Fact]
    public void ARebindIsKeptForTheNextStart()
    {
        string data = Play.Fresh();
        Assert.Contains("U", Play.Run("keybinds.txt", 960, "960", data).At(960));
        var lines = Play.Run("keybinds-again.txt", 940, "790,870,940", data);
        Assert.Contains("U", lines.At(790));
        Assert.DoesNotContain("I", lines.At(790));
        Assert.Contains("U  ·  inventory    M  ·  map    ALT  ·  show loot", lines.At(870));
        Assert.Contains("Gear Score", lines.At(940));
    }

    [Fact]
    public void StoredBindingsLoadPairByPair()
    {
        // Inventory on U; a pair without a key, one without an action, the pinned Esc and a key
        // number that KeyCode lacks (for Talents) are each dropped.
        string data = Play.Fresh("\"ps_binds\":[\"s\",\"10=117;junk;=5;15=97;31=999999;\"]");
        var menu = Play.Run("keybinds-again.txt", 790, "790", data).At(790);
        Assert.Contains("U", menu);
        Assert.Contains("ESCAPE", menu);
        Assert.Contains("T", menu);
        Assert.DoesNotContain("A", menu);
    }

    [Fact]
    public void PortugueseIsKeptForTheNextStart()
    {
        // The buy button is written in both languages by the code; the heading comes from the table.
        string data = Play.Fresh();
        var first = Play.Run("language.txt", 960, "960", data).At(960);
        Assert.Contains("ENTRAR PARA COMPRAR", first);
        Assert.Contains("ESCOLHA SUA CLASSE", first);
        var again = Play.Run("language-again.txt", 230, "230", data).At(230);
        Assert.Contains("ENTRAR PARA COMPRAR", again);
        Assert.Contains("ESCOLHA SUA CLASSE", again);
        Assert.DoesNotContain("SIGN IN TO BUY", again);
        Assert.DoesNotContain("CHOOSE YOUR CLASS", again);
    }
}

/// How Keybinds stores a player's bindings: only the changes, swapped rather than doubled, and a
/// fixed action gives way to a binding that takes its key (except Esc and Enter).
[Collection("Game statics")]
public class KeybindRuleTests : IDisposable
{
    // The game's PlayerPrefs in this process go to a folder of their own, never to a player's.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void OwnData()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("JALSAFEN_DATA")))
            Environment.SetEnvironmentVariable("JALSAFEN_DATA", Play.Fresh());
    }

    public KeybindRuleTests() { Keybinds.ResetAll(); }
    public void Dispose() { Keybinds.ResetAll(); }

    static string Stored => PlayerPrefs.GetString("ps_binds", "");

    [Fact]
    public void ATakenKeySwapsAndOnlyTheChangesAreStored()
    {
        Assert.Equal("", Stored);
        Assert.Equal(GameInput.K.E, Keybinds.Set(GameInput.K.Q, KeyCode.E));
        Assert.Equal(KeyCode.E, Keybinds.Get(GameInput.K.Q));
        Assert.Equal(KeyCode.Q, Keybinds.Get(GameInput.K.E));
        Assert.Contains("5=101;", Stored);
        Assert.Contains("6=113;", Stored);
        Assert.Equal(12, Stored.Length);
        Assert.Null(Keybinds.Set(GameInput.K.I, KeyCode.U));
        Assert.Contains("10=117;", Stored);
    }

    [Fact]
    public void ResetUndoesASwapAndLeavesNoEntry()
    {
        Keybinds.Set(GameInput.K.Q, KeyCode.E);
        Keybinds.Reset(GameInput.K.Q);
        Assert.Equal(KeyCode.Q, Keybinds.Get(GameInput.K.Q));
        Assert.Equal(KeyCode.E, Keybinds.Get(GameInput.K.E));
        Assert.False(Keybinds.AnyCustom);
        Assert.Equal("", Stored);
    }

    [Fact]
    public void AFixedActionGivesWayButEscAndEnterKeepTheirKeys()
    {
        Keybinds.Set(GameInput.K.I, KeyCode.B);
        Assert.Equal(KeyCode.None, Keybinds.Get(GameInput.K.B));
        Keybinds.Set(GameInput.K.H, KeyCode.Escape);
        Keybinds.Set(GameInput.K.J, KeyCode.Return);
        Assert.Equal(KeyCode.Escape, Keybinds.Get(GameInput.K.Esc));
        Assert.Equal(KeyCode.Return, Keybinds.Get(GameInput.K.Enter));
        Assert.Equal(KeyCode.Escape, Keybinds.Get(GameInput.K.H));
    }
}
