using Xunit;

/// The development build's tools (GameInput.Dev): with the host's --development the test panel (F5), the
/// pixel modes (F2, F7), the clean HUD (F9) and the help that names them; a release player keeps them dead.
public class DevBuildTests
{
    [Fact]
    public void ADevelopmentBuildOpensItsTools()
    {
        var lines = Run(true);
        Assert.Contains("TEST PANEL  (F5)", lines.At(770));
        Assert.DoesNotContain("TEST PANEL  (F5)", lines.At(790));
        Assert.Contains("F2 cycles the render style", lines.At(820));
        Assert.Contains("Adds a hand-picked palette with world-anchored dithering", lines.At(860));
        Assert.Empty(lines.At(920));
        Assert.Contains("Jalsafen Citadel", lines.At(960));
        Assert.Contains("Mouse wheel  ·  zoom    F2/F7  ·  pixel filter    F3  ·  +3h", lines.At(1000));
    }

    [Fact]
    public void TheDevKeysAreDeadInAReleaseRun()
    {
        var lines = Run(false);
        Assert.DoesNotContain("TEST PANEL  (F5)", lines.At(770));
        Assert.DoesNotContain("F2 cycles the render style", lines.At(820));
        Assert.Contains("Jalsafen Citadel", lines.At(920));
        Assert.Contains("Mouse wheel  ·  zoom    Esc > Settings  ·  rebind keys", lines.At(1000));
    }

    /// Play.Run's run of dev.txt, with --development when asked.
    static List<Play.Line> Run(bool development) =>
        Play.Run("dev.txt", 1000, "770,790,820,860,920,960,1000", options: development ? new[] { "--development" } : new string[0]);
}
