using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using Xunit;

/// Tests that start a plain stand-in of an outside program (stubs/DiscordClient, stubs/StreamChatServer) or serve the
/// Discord pipe themselves. They point the game at them through this process's environment (the Discord pipe's folder,
/// TMPDIR; the chat address), so they run one at a time, after the other tests.
[CollectionDefinition("Outside programs", DisableParallelization = true)]
public class OutsidePrograms { }

/// A stand-in of an outside program run as its own process (`dotnet stubs/NAME/bin/…/NAME.dll ARGS`), its output kept.
sealed class Outside : IDisposable
{
    readonly Process process;
    readonly StringBuilder output = new StringBuilder();
    bool closed;

    /// The repository's root.
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);

    static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "test.sh")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));

    public Outside(string name, params string[] args)
    {
        string dll = new[] { "Release", "Debug" }.Select(c => Path.Combine(Root, "stubs", name, "bin", c, "net10.0", name + ".dll"))
            .Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).First();
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true };
        psi.ArgumentList.Add(dll);
        foreach (var a in args) psi.ArgumentList.Add(a);
        process = Process.Start(psi);
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
    }

    public string Output { get { lock (output) return output.ToString(); } }

    /// Waits until the output holds `text` (a minute at most).
    public string WaitFor(string text)
    {
        for (var clock = Stopwatch.StartNew(); !Output.Contains(text) && clock.Elapsed.TotalSeconds < 60;) Thread.Sleep(50);
        Assert.Contains(text, Output);
        return Output;
    }

    /// Closes the program (again: nothing happens).
    public void Dispose()
    {
        if (closed) return;
        closed = true;
        if (!process.HasExited) process.Kill();
        process.WaitForExit();
        process.Dispose();
    }
}

/// Discord rich presence: the game finds the Discord client on its pipe and sends its activity (DiscordPresence.cs). The
/// pipe is a Unix socket in TMPDIR: each test gives the game a folder of its own, so no other Discord is found.
[Collection("Outside programs")]
public class DiscordTests : IDisposable
{
    readonly string tmp = Environment.GetEnvironmentVariable("TMPDIR");

    public DiscordTests() { Environment.SetEnvironmentVariable("TMPDIR", Play.Fresh()); }

    public void Dispose() { ipc?.Dispose(); Environment.SetEnvironmentVariable("TMPDIR", tmp); }

    // About 30 s: after a lost Discord the game scans the pipes again 10 s later.
    [Fact]
    public async Task ThePresenceFollowsTheHeroAndComesBackWithDiscord()
    {
        using var discord = new Outside("DiscordClient");
        discord.WaitFor("serving discord-ipc-0");
        Outside again = null;
        const string choosing = "activity: Choosing a hero | Voxel action RPG | images: DrariRa,  | buttons: Play DrariRa, Join the Discord";
        // guest-ranger.txt, with the game held on the class screen (frame 150) until Discord shows it there.
        IEnumerable<string> Held() { discord.WaitFor(choosing); yield return ""; }
        var run = Task.Run(() => Play.Run("120 click 761 458\n150 type-stdin\n200 click 998 560\n700 click 890 666\n", 12000, "12000",
            stdin: Held()));
        try
        {
            Assert.Contains("handshake v1 client_id 123456789012345678", discord.WaitFor(choosing));
            // Discord is closed while the guest picks the Ranger, and started again.
            discord.Dispose();
            again = new Outside("DiscordClient");
            again.WaitFor("activity: Sanctuary · Jalsafen Citadel | Ranger · Lv 1 | images: Ranger, DrariRa | buttons: Play DrariRa, Join the Discord");
            Assert.Contains("Jalsafen Citadel", (await run).At(12000));
        }
        finally { again?.Dispose(); }
    }

    static readonly Type Ipc = typeof(Jalsafen.Game).Assembly.GetType("Jalsafen.DiscordPresenceIpc");

    // The game's own IPC client (DiscordPresenceIpc) in this process, against the pipe that the test serves.
    IDisposable ipc;

    async Task<NamedPipeServerStream> Serve()
    {
        var pipe = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        ipc = (IDisposable)Activator.CreateInstance(Ipc, "123456789012345678");
        await pipe.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(10));
        return pipe;
    }

    static (int opcode, string body) Read(Stream pipe)
    {
        var header = new byte[8];
        pipe.ReadExactly(header);
        var body = new byte[BitConverter.ToInt32(header, 4)];
        pipe.ReadExactly(body);
        return (BitConverter.ToInt32(header, 0), Encoding.UTF8.GetString(body));
    }

    static void Write(Stream pipe, int opcode, string body, int length = -1)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        pipe.Write(BitConverter.GetBytes(opcode).Concat(BitConverter.GetBytes(length < 0 ? bytes.Length : length)).Concat(bytes).ToArray());
        pipe.Flush();
    }

    [Fact]
    public async Task TheHandshakePingAndActivityTravelAsFrames()
    {
        using var pipe = await Serve();
        Assert.Equal((0, "{\"v\":1,\"client_id\":\"123456789012345678\"}"), Read(pipe));
        Write(pipe, 3, "ping-42");
        Assert.Equal((4, "ping-42"), Read(pipe));
        Write(pipe, 1, "{\"cmd\":\"DISPATCH\",\"evt\":\"READY\"}");
        Ipc.GetMethod("SetActivity").Invoke(ipc, new object[] { "{\"details\":\"Sanctuary\"}" });
        var (opcode, frame) = Read(pipe);
        Assert.Equal(1, opcode);
        Assert.Matches("^\\{\"cmd\":\"SET_ACTIVITY\",\"args\":\\{\"pid\":" + Environment.ProcessId +
            ",\"activity\":\\{\"details\":\"Sanctuary\"\\}\\},\"nonce\":\"[0-9a-f]{32}\"\\}$", frame);
    }

    // A header whose length is past 64 KiB, or a body that isn't JSON, ends the session: the game closes the pipe.
    [Theory]
    [InlineData(65537, "")]
    [InlineData(-1, "not json!")]
    public async Task AnOversizedOrMalformedFrameClosesThePipe(int length, string body)
    {
        using var pipe = await Serve();
        Assert.Equal(0, Read(pipe).opcode);
        Write(pipe, 1, body, length);
        Assert.Equal(0, await pipe.ReadAsync(new byte[1]).AsTask().WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
