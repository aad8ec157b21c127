// Plain stand-in for the game's server (a game's server is not rebuilt): live config. `/api/live` serves what the
// operator's file says (none by default; `--live FILE` on the command line), read again on every request:
//   tune KEY VALUE          a tuning value (LiveConfig.F)
//   off SYSTEM              a switched-off system (LiveConfig.Off)
//   notice ID | EN | PT     the service notice, shown once per id
//   pt FILE                 the Portuguese text table (relative to the operator file), served at /loc/pt.txt
// Lines starting with # are comments.
using System.Globalization;
using System.Security.Cryptography;

namespace GameServer;

public sealed partial class Server
{
    /// The operator's file, or null for none.
    public string LiveFile { get; set; }

    sealed class LiveTable
    {
        public readonly List<object> tune = new List<object>();
        public readonly List<string> off = new List<string>();
        public object notice;
        public byte[] pt;
    }

    LiveTable ReadLive()
    {
        var t = new LiveTable();
        string file = LiveFile;
        if (file == null) return t;
        foreach (string raw in File.ReadAllLines(file))
        {
            string line = raw.Trim();
            int sp = line.IndexOf(' ');
            if (line.Length == 0 || line[0] == '#' || sp < 0) continue;
            string word = line[..sp], rest = line[(sp + 1)..].Trim();
            if (word == "tune")
            {
                var kv = rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                t.tune.Add(new { k = kv[0], v = float.Parse(kv[1], CultureInfo.InvariantCulture) });
            }
            else if (word == "off") t.off.Add(rest);
            else if (word == "notice")
            {
                var p = rest.Split('|').Select(s => s.Trim()).ToArray();
                t.notice = new { id = p[0], en = p.ElementAtOrDefault(1) ?? "", pt = p.ElementAtOrDefault(2) ?? "" };
            }
            else if (word == "pt") t.pt = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file)), rest));
        }
        return t;
    }

    /// The text's name as the client computes it: the first 8 bytes of its SHA-1, in hex.
    static string TextHash(byte[] text) => Convert.ToHexString(SHA1.HashData(text), 0, 8).ToLowerInvariant();

    void MapLive(WebApplication app)
    {
        app.MapGet("/api/live", () =>
        {
            var t = ReadLive();
            return Reply(new { tune = t.tune, off = t.off, t.notice, locPt = t.pt == null ? "" : TextHash(t.pt) });
        });
        app.MapGet("/loc/pt.txt", (string v) =>
        {
            var t = ReadLive();
            if (t.pt == null || (v != null && v != TextHash(t.pt))) return Results.NotFound();
            return Results.Bytes(t.pt, "text/plain; charset=utf-8");
        });
    }
}
