// Plain stand-in for the Discord client (Discord is not rebuilt): it serves the rich presence pipe discord-ipc-0 that
// DiscordPresenceIpc (DiscordPresence.cs) looks for. A frame is an 8-byte header, opcode and body length as int32s in
// the host's byte order, then a JSON body of that length. It answers the handshake (opcode 0) with the READY dispatch
// that the game waits for, each command (opcode 1) with a reply that carries the command's nonce (SET_ACTIVITY
// accepted, any other an ERROR), a ping (3) with a pong (4) of the same body, and a close (2) by closing; and it
// prints each activity that it receives, as Discord would show it. One game at a time; Ctrl+C closes it.
//   dotnet run --project stubs/DiscordClient
// Under .NET on Linux the pipe is the Unix socket CoreFxPipe_discord-ipc-0 in $TMPDIR (else /tmp), where the game's
// NamedPipeClientStream finds it.
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;

static class Program
{
    const int MaxFrameBytes = 65536;

    static async Task Main()
    {
        Console.WriteLine("discord stand-in serving discord-ipc-0");
        while (true)
        {
            using var pipe = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync();
            Console.WriteLine("connected");
            try { await Session(pipe); }
            catch (EndOfStreamException) { }
            catch (Exception e) when (e is IOException || e is JsonException) { Console.WriteLine("dropped: " + e.Message); }
            Console.WriteLine("disconnected");
        }
    }

    static async Task Session(Stream pipe)
    {
        while (true)
        {
            var (opcode, body) = await Read(pipe);
            switch (opcode)
            {
                case 0:
                    var hello = JsonNode.Parse(body);
                    Console.WriteLine("handshake v" + hello?["v"] + " client_id " + hello?["client_id"]);
                    if (hello?["v"]?.GetValue<int>() != 1 || string.IsNullOrEmpty((string)hello["client_id"]))
                    {
                        await Write(pipe, 2, new { code = 4000, message = "Invalid handshake" });
                        return;
                    }
                    await Write(pipe, 1, new { cmd = "DISPATCH", evt = "READY", data = new { v = 1, user = new { id = "1", username = "player" } } });
                    break;
                case 1:
                    var command = JsonNode.Parse(body);
                    string cmd = (string)command?["cmd"], nonce = (string)command?["nonce"];
                    if (cmd != "SET_ACTIVITY")
                    {
                        await Write(pipe, 1, new { cmd, evt = "ERROR", nonce, data = new { code = 4000, message = "Unknown command " + cmd } });
                        break;
                    }
                    var activity = command["args"]?["activity"];
                    Console.WriteLine(activity == null ? "activity cleared" : "activity: " + Shown(activity));
                    await Write(pipe, 1, new { cmd, evt = (string)null, nonce, data = activity });
                    break;
                case 2:
                    return;
                case 3:
                    await WriteRaw(pipe, 4, body);
                    break;
            }
        }
    }

    /// The activity as Discord shows it: the two lines, the images' hover texts, the buttons.
    static string Shown(JsonNode a) =>
        a["details"] + " | " + a["state"] + " | images: " + a["assets"]?["large_text"] + ", " + a["assets"]?["small_text"] +
        " | buttons: " + string.Join(", ", (a["buttons"] as JsonArray ?? new JsonArray()).Select(b => (string)b?["label"]));

    static async Task<(int opcode, byte[] body)> Read(Stream pipe)
    {
        var header = await ReadAll(pipe, 8);
        int opcode = BitConverter.ToInt32(header, 0), length = BitConverter.ToInt32(header, 4);
        if (length < 0 || length > MaxFrameBytes) throw new IOException("frame length " + length);
        return (opcode, await ReadAll(pipe, length));
    }

    static async Task<byte[]> ReadAll(Stream pipe, int count)
    {
        var bytes = new byte[count];
        for (int at = 0; at < count;)
        {
            int n = await pipe.ReadAsync(bytes, at, count - at);
            if (n == 0) throw new EndOfStreamException("the game closed the pipe");
            at += n;
        }
        return bytes;
    }

    static Task Write(Stream pipe, int opcode, object body) => WriteRaw(pipe, opcode, JsonSerializer.SerializeToUtf8Bytes(body));

    static async Task WriteRaw(Stream pipe, int opcode, byte[] body)
    {
        var frame = new byte[8 + body.Length];
        BitConverter.GetBytes(opcode).CopyTo(frame, 0);
        BitConverter.GetBytes(body.Length).CopyTo(frame, 4);
        body.CopyTo(frame, 8);
        await pipe.WriteAsync(frame);
        await pipe.FlushAsync();
    }
}
