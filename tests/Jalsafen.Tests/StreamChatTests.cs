using Xunit;

/// Stream chat to Pip (StreamChat.cs): the signed-in player's Twitch channel is live, so the game reads its chat (here
/// the stream chat stand-in, through JALSAFEN_STREAM_CHAT) and `!pip` lines become Pip's words.
[Collection("Outside programs")]
public class StreamChatTests
{
    [Fact]
    public void PipHearsTheChatsCommandsUntilHerVoiceIsOff()
    {
        using var s = new StandIn();
        string token = Account.Register(s, "pipstreamer", "password123");
        Account.Hero(s, token, "Streamy");
        // The streaming site isn't here: the link and the live stream are the test's own calls.
        s.Server.LinkStream("pipstreamer", "twitch", "PipChannel");
        s.Server.GoLive("pipstreamer", "twitch", "Pip talks", "DrariRa");
        string data = Account.SignedIn(token, "pipstreamer");
        using var chat = new Outside("StreamChatServer", "http://127.0.0.1:0",
            Path.Combine(Outside.Root, "examples/JalsafenHost/input/stream-chat-lines.txt"));
        string url = chat.WaitFor("listening on ").Split(' ', '\n').First(w => w.StartsWith("ws://")).Trim();
        Environment.SetEnvironmentVariable("JALSAFEN_STREAM_CHAT", url);
        List<Play.Line> lines;
        try { lines = Play.Run("stream-chat.txt", 1400, "every:25", data, s.Url); }
        finally { Environment.SetEnvironmentVariable("JALSAFEN_STREAM_CHAT", null); }

        // The live list and the streamer's banner; the LIVE tab: the linked channel, Pip listening, the line she heard.
        Assert.Contains(lines, l => l.Text == "Streamy is live on Twitch  ·  twitch.tv/pipchannel");
        Assert.Contains(lines, l => l.Text == "+5% XP  ·  +10% mythic chance while you stream on Twitch");
        var voice = lines.At(1100);
        Assert.Contains("twitch.tv/pipchannel", voice);
        Assert.Contains("Listening to #pipchannel", voice);
        Assert.Contains("@mira: hello Pip, nice fox!", voice);
        Assert.Contains("Off", lines.At(1200));
        Assert.Contains("Listening to #pipchannel", lines.At(1400));
        string said = chat.WaitFor("closed #pipchannel\n");
        Assert.Matches("< NICK justinfan\\d{5}\\n", said);
        Assert.Contains("< PONG :tmi.twitch.tv", said);
        // Off closed the first socket while the game ran: the game joined again once Pip's voice was back on.
        Assert.Matches("closed #pipchannel\\n(.*\\n)*< JOIN #pipchannel\\n", said);
    }
}
