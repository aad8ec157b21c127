using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

/// Runs the game from its start through the host example, as a player drives it (an input file of
/// the README's format), and hands back the HUD text that it printed.
static class Play
{
    static readonly string Root = FindRoot();

    /// One printed line: the frame, where the text was drawn and the text.
    public record Line(int Frame, float X, float Y, float W, float H, string Text);

    /// Runs `frames` frames at 1280x720 with the given input (lines of the README's input format, or
    /// the name of a file in examples/JalsafenHost/input) and prints the HUD of the frames in `print`.
    /// `data` is the PlayerPrefs folder: a fresh one unless a test keeps one across two starts; `server` is the
    /// address of the game's server stand-in (JALSAFEN_SERVER), or null to play offline; `stdin` gives the lines
    /// that the input's `type-stdin` events type (read as the host asks for them, e.g. waiting for a mailed code);
    /// `options` are more of the host's options (`--realtime`, `--development`).
    public static List<Line> Run(string input, int frames, string print, string data = null, string server = null,
        IEnumerable<string> stdin = null, params string[] options)
    {
        string file = Path.Combine(Root, "examples/JalsafenHost/input", input);
        if (!File.Exists(file)) { file = Path.GetTempFileName(); File.WriteAllText(file, input); }
        data ??= Fresh();
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true,
            RedirectStandardInput = stdin != null };
        foreach (var a in new[] { Host(), "--frames", frames.ToString(), "--screen", "1280x720", "--input", file, "--print", print }.Concat(options))
            psi.ArgumentList.Add(a);
        psi.Environment["JALSAFEN_DATA"] = data;
        if (server != null) psi.Environment["JALSAFEN_SERVER"] = server;
        using var p = Process.Start(psi);
        if (stdin != null)
            Task.Run(() => { try { foreach (var l in stdin) p.StandardInput.WriteLine(l); } finally { p.StandardInput.Close(); } });
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0 || Regex.IsMatch(err.Result, "^Exception:", RegexOptions.Multiline))
            throw new Exception("the game failed:\n" + err.Result);
        var lines = new List<Line>();
        foreach (Match m in Regex.Matches(output, @"^frame (\d+) \[(-?\d+),(-?\d+) (\d+)x(\d+)\] (.*)$", RegexOptions.Multiline))
            lines.Add(new Line(int.Parse(m.Groups[1].Value), F(m.Groups[2].Value), F(m.Groups[3].Value),
                F(m.Groups[4].Value), F(m.Groups[5].Value), m.Groups[6].Value.TrimEnd('\r')));
        // The pages that the game opened (Application.OpenURL) come as lines of frame 0.
        foreach (Match m in Regex.Matches(output, @"^OpenURL: .*$", RegexOptions.Multiline))
            lines.Add(new Line(0, 0, 0, 0, 0, m.Value.TrimEnd('\r')));
        return lines;
    }

    /// The texts printed on one frame.
    public static List<string> At(this List<Line> lines, int frame) => lines.Where(l => l.Frame == frame).Select(l => l.Text).ToList();

    /// A new PlayerPrefs folder, as a player leaves it who closed this version's notes (the WHAT'S NEW panel that a
    /// first start shows until it is closed): `ps_notes` and the other `prefs` (JSON members) are stored. With
    /// `notesRead` false it is empty.
    public static string Fresh(string prefs = "", bool notesRead = true)
    {
        string dir = Path.Combine(Path.GetTempPath(), "jalsafen-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        if (notesRead)
            File.WriteAllText(Path.Combine(dir, "PlayerPrefs.json"), "{\"ps_notes\":[\"s\",\"notes-v1\"]" + (prefs == "" ? "" : ",") + prefs + "}");
        return dir;
    }

    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    static string Host()
    {
        // The host is built with the same configuration as the tests; take the newest build.
        return new[] { "Release", "Debug" }
            .Select(c => Path.Combine(Root, "examples/JalsafenHost/bin", c, "net10.0/JalsafenHost.dll"))
            .Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).First();
    }

    static string FindRoot()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "test.sh"))) return d.FullName;
        throw new DirectoryNotFoundException("repository root");
    }
}
