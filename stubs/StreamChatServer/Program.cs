// Plain stand-in for the stream chat server (Twitch's chat, which StreamChat.cs reads anonymously over
// wss://irc-ws.chat.twitch.tv, is not rebuilt): a websocket on loopback that speaks the few IRC lines that the game
// sends and reads. It welcomes the NICK, echoes the JOIN as the chat does, then sends a PING (and prints the PONG that
// comes back) and the chat lines: those listed in the file given on the command line, sent to each channel as it is
// joined, and each line typed on stdin, sent to every joined channel. A line "nick: text" is said by that nick, any
// other by "viewer". Every line received and sent is printed (< from the game, > to it).
//   dotnet run --project stubs/StreamChatServer -- [http://127.0.0.1:8790] [LINES-FILE]
// Point the game at it with JALSAFEN_STREAM_CHAT=ws://127.0.0.1:8790.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

static class Program
{
    /// The open sockets and the channel each one joined ("" before its JOIN).
    static readonly ConcurrentDictionary<Client, string> clients = new ConcurrentDictionary<Client, string>();
    static readonly Regex Said = new Regex(@"^(\w{1,25}): (.*)$");

    sealed class Client
    {
        public WebSocket Socket;
        public string Nick = "";
        public readonly SemaphoreSlim Sending = new SemaphoreSlim(1);
    }

    static void Main(string[] args)
    {
        string url = args.Length > 0 ? args[0] : "http://127.0.0.1:8790";
        string[] listed = args.Length > 1 ? File.ReadAllLines(args[1]).Where(l => l.Trim().Length > 0).ToArray() : Array.Empty<string>();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        app.UseWebSockets();
        app.Run(async ctx =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            var client = new Client { Socket = await ctx.WebSockets.AcceptWebSocketAsync() };
            clients[client] = "";
            Say("connected");
            try { await Session(client, listed); }
            catch (WebSocketException) { }
            clients.TryRemove(client, out var channel);
            Say("closed" + (channel.Length > 0 ? " #" + channel : ""));
        });
        app.Start();
        Say("stream chat stand-in listening on " + app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First()
            .Replace("http://", "ws://"));
        string typed;
        while ((typed = Console.ReadLine()) != null)
            foreach (var (client, channel) in clients)
                if (channel.Length > 0) Chat(client, channel, typed).Wait();
        app.WaitForShutdown();
    }

    static async Task Session(Client client, string[] listed)
    {
        var buffer = new byte[8192];
        var message = new StringBuilder();
        while (client.Socket.State == WebSocketState.Open)
        {
            var got = await client.Socket.ReceiveAsync(buffer, CancellationToken.None);
            if (got.MessageType == WebSocketMessageType.Close) return;
            message.Append(Encoding.UTF8.GetString(buffer, 0, got.Count));
            if (!got.EndOfMessage) continue;
            foreach (var raw in message.ToString().Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                if (line.Length == 0) continue;
                Say("< " + line);
                if (line.StartsWith("NICK "))
                {
                    client.Nick = line.Substring(5).Trim();
                    await Send(client, ":tmi.twitch.tv 001 " + client.Nick + " :Welcome, GLHF!");
                }
                else if (line.StartsWith("JOIN #"))
                {
                    string channel = line.Substring(6).Trim().ToLowerInvariant();
                    clients[client] = channel;
                    await Send(client, ":" + client.Nick + "!" + client.Nick + "@" + client.Nick + ".tmi.twitch.tv JOIN #" + channel);
                    await Send(client, "PING :tmi.twitch.tv");
                    foreach (var said in listed) await Chat(client, channel, said);
                }
            }
            message.Clear();
        }
    }

    /// One chat line in the channel, as IRC carries it: ":nick!nick@nick.tmi.twitch.tv PRIVMSG #channel :text".
    static Task Chat(Client client, string channel, string said)
    {
        var m = Said.Match(said);
        string nick = m.Success ? m.Groups[1].Value.ToLowerInvariant() : "viewer", text = m.Success ? m.Groups[2].Value : said;
        return Send(client, ":" + nick + "!" + nick + "@" + nick + ".tmi.twitch.tv PRIVMSG #" + channel + " :" + text);
    }

    static async Task Send(Client client, string line)
    {
        await client.Sending.WaitAsync();
        try
        {
            await client.Socket.SendAsync(Encoding.UTF8.GetBytes(line + "\r\n"), WebSocketMessageType.Text, true, CancellationToken.None);
            Say("> " + line);
        }
        catch (WebSocketException) { }
        finally { client.Sending.Release(); }
    }

    static void Say(string line) { lock (clients) Console.WriteLine(line); }
}
