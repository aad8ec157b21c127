using Jalsafen;
using UnityEngine;
using Xunit;

/// Touch controls, as a player with a touch screen has them (PlayerPrefs ps_touch = 1): the stick, the
/// ATTACK, DASH and skill buttons, the mobile contracts drawer and settings, and the button layout editor,
/// whose layout the next start reads back.
public class TouchTests
{
    static string TouchData(string data = null)
    {
        data ??= Play.Fresh();
        string file = Path.Combine(data, "PlayerPrefs.json");
        string kept = File.Exists(file) ? File.ReadAllText(file).Trim().Substring(1).TrimStart() : "}";
        File.WriteAllText(file, "{\"ps_touch\":[\"i\",1]" + (kept == "}" ? "" : ",") + kept);
        return data;
    }

    [Fact]
    public void TheStickAndTheButtonsPlayTheFirstChapter()
    {
        var lines = Play.Run("touch.txt", 1400, "110,930,1000,1150,1310,1400", TouchData());
        Assert.Contains("tap to type", lines.At(110));
        Assert.Contains("Drag your left thumb anywhere on the left side to walk.", lines.At(930));
        Assert.Contains("Hold ATTACK - it aims at the nearest target by itself.", lines.At(1000));
        Assert.Contains("Tap DASH - you go where your thumb points.", lines.At(1150));
        Assert.Contains("Drag a skill button to aim it and release to cast.", lines.At(1310));
        Assert.Contains("CHAPTER I COMPLETE", lines.At(1400));
    }

    [Fact]
    public void TheContractsTabOpensTheDrawerOnceTheJourneyCardIsFolded()
    {
        string data = Play.Fresh();
        Play.Run("touch-contracts-fold.txt", 740, "740", data);
        var lines = Play.Run("touch-contracts.txt", 860, "750,800,860", TouchData(data));
        Assert.DoesNotContain("Contracts", lines.At(750));
        var open = lines.At(800);
        Assert.Contains("Contracts", open);
        Assert.Equal("0/12", open[open.IndexOf("Defeat Slime") + 1]);
        Assert.DoesNotContain("Contracts", lines.At(860));
    }

    [Fact]
    public void TheLayoutEditorMovesAButtonAndTheNextStartKeepsIt()
    {
        string data = TouchData();
        var lines = Play.Run("touch-layout.txt", 1000, "860,930,980", data);
        Assert.Contains("EDIT BUTTON LAYOUT", lines.At(860));
        Assert.Contains("Drag a control. Changes apply only when you save.", lines.At(930));
        Assert.Contains("Quick Shot", lines.At(980));
        Assert.Contains("Quick Shot", Play.Run("touch-layout-again.txt", 980, "980", data).At(980));
        Assert.DoesNotContain("Quick Shot", Play.Run("touch-layout-again.txt", 980, "980", TouchData()).At(980));
    }
}

/// The stored touch layout (TouchLayout26.Model over its storage): a moved control is clamped into the
/// screen, its size to the largest step, and a new read of the storage places it there again; a control
/// set for the other orientation is refused.
public class TouchLayoutRuleTests
{
    sealed class Memory : TouchLayout26.IStorage
    {
        public string Text;
        public string Read() => Text;
        public void Write(string value) => Text = value;
        public void Flush() { }
    }

    [Fact]
    public void AControlIsClampedIntoTheScreenAndReadBack()
    {
        var store = new Memory();
        var layout = new TouchLayout26.Model(store);
        Assert.True(layout.Begin(1280));
        Assert.False(layout.Set((int)TouchControls.B.Attack, new Vector2(300, 300), 64, 1f, 600));
        Assert.True(layout.Set((int)TouchControls.B.Attack, new Vector2(5000, -300), 64, 2f, 1280));
        Assert.True(layout.Save());
        var back = new TouchLayout26.Model(store).Resolve((int)TouchControls.B.Attack, new Vector2(1130, 580), 64, 1280);
        Assert.True(back.customized);
        Assert.Equal(102.4f, back.radius, 3);
        Assert.Equal(1280 - 116.4f, back.center.x, 3);
        Assert.Equal(116.4f, back.center.y, 3);
    }
}
