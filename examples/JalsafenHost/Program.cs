// Does Unity's part for the game: boots it through the stand-in (every [RuntimeInitializeOnLoadMethod] in load-type
// order), then runs frames at a fixed step, feeding input from a file and printing the text the HUD drew.
//   dotnet run --project examples/JalsafenHost -- [--frames N | --until-quit] [--screen WxH] [--input FILE] [--print LIST]
//       [--realtime] [--development]
// --realtime: no frame starts before its time on the wall clock (1/60 s a frame), so two hosts on one server meet in time.
// --development: a Unity development build (Debug.isDebugBuild).
// LIST: frame numbers and ranges, e.g. "600" or "100,200-210" or "every:60". Input file, one event a line
// ("#" starts a comment): FRAME key down|up|press KEYCODE · FRAME click X Y [BUTTON] · FRAME drag X1 Y1 X2 Y2 · FRAME type TEXT
// · FRAME touch FINGER down|move|up X Y · FRAME type-stdin (types the next line of standard input, waiting for it: e.g. a
// code the server stand-in mailed)
// An input waits (up to 10 s) until no web request is in flight, as a player waits for the answer on screen, so that a
// slow answer on a loaded machine doesn't come frames after the input that needs it.
// Coordinates are screen pixels from the top-left. A press or click lets go one frame later; a drag takes three frames.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        int frames = 600; bool untilQuit = false; int width = 1920, height = 1080;
        string inputFile = null, printList = null; bool realtime = false;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--frames": frames = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--until-quit": untilQuit = true; break;
                case "--screen": var wh = args[++i].Split('x'); width = int.Parse(wh[0]); height = int.Parse(wh[1]); break;
                case "--input": inputFile = args[++i]; break;
                case "--print": printList = args[++i]; break;
                case "--realtime": realtime = true; break;
                case "--development": Host.DevelopmentBuild = true; break;
                default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
            }
        }
        var events = new SortedDictionary<int, List<Action>>();
        void At(int frame, Action a) { if (!events.TryGetValue(frame, out var l)) events[frame] = l = new List<Action>(); l.Add(a); }
        if (inputFile != null)
            foreach (var raw in File.ReadAllLines(inputFile))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var p = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                int f = int.Parse(p[0], CultureInfo.InvariantCulture);
                string rest = p.Length > 2 ? p[2] : "";
                var n = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                float F(int k) => float.Parse(n[k], CultureInfo.InvariantCulture);
                switch (p[1])
                {
                    case "key":
                        var key = (KeyCode)Enum.Parse(typeof(KeyCode), n[1], true);
                        if (n[0] != "up") At(f, () => Host.KeyDown(key));
                        if (n[0] == "up") At(f, () => Host.KeyUp(key));
                        if (n[0] == "press") At(f + 1, () => Host.KeyUp(key));
                        break;
                    case "click":
                        float cx = F(0), cy = F(1); int b = n.Length > 2 ? int.Parse(n[2]) : 0;
                        At(f, () => { Host.MouseMove(cx, cy); Host.MouseDown(b, cx, cy); });
                        At(f + 1, () => Host.MouseUp(b, cx, cy));
                        break;
                    case "drag":
                        float x1 = F(0), y1 = F(1), x2 = F(2), y2 = F(3);
                        At(f, () => { Host.MouseMove(x1, y1); Host.MouseDown(0, x1, y1); });
                        At(f + 1, () => Host.MouseMove(x2, y2));
                        At(f + 2, () => Host.MouseUp(0, x2, y2));
                        break;
                    case "type": At(f, () => Host.Type(rest)); break;
                    case "touch":
                        int finger = int.Parse(n[0]); float hx = F(2), hy = F(3);
                        var phase = n[1] == "down" ? TouchPhase.Began : n[1] == "up" ? TouchPhase.Ended : TouchPhase.Moved;
                        At(f, () => Host.Touch(finger, phase, hx, hy));
                        break;
                    case "type-stdin": At(f, () => Host.Type(Console.In.ReadLine() ?? "")); break;
                    default: throw new FormatException("bad input line: " + raw);
                }
            }
        var print = Frames(printList);
        Host.SetScreen(width, height);
        Host.Boot(Assembly.Load("Jalsafen"));
        var clock = System.Diagnostics.Stopwatch.StartNew();
        for (int frame = 1; untilQuit ? !Host.QuitRequested : frame <= frames; frame++)
        {
            if (realtime && clock.Elapsed.TotalSeconds < frame / 60.0)
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(frame / 60.0 - clock.Elapsed.TotalSeconds));
            if (events.TryGetValue(frame, out var list)) { Host.Settle(TimeSpan.FromSeconds(10)); foreach (var a in list) a(); }
            Host.Frame();
            if (print(frame))
                // Text drawn more than once in a frame (shadows, outlines) is printed once, with its last rect.
                foreach (var (r, text) in Host.Drawn.GroupBy(d => d.text).Select(g => g.Last()))
                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "frame {0} [{1:0},{2:0} {3:0}x{4:0}] {5}",
                        frame, r.x, r.y, r.width, r.height, text.Replace("\n", "\\n")));
            if (Host.QuitRequested) break;
        }
        // The player closes the game: OnApplicationQuit runs and PlayerPrefs are written, as Unity does.
        if (!Host.QuitRequested) Host.Quit();
        return 0;
    }

    static Func<int, bool> Frames(string list)
    {
        if (string.IsNullOrEmpty(list)) return _ => false;
        if (list.StartsWith("every:")) { int k = int.Parse(list.Substring(6)); return f => f % k == 0; }
        var set = new HashSet<int>();
        foreach (var part in list.Split(','))
        {
            var ab = part.Split('-');
            int a = int.Parse(ab[0]), b = ab.Length > 1 ? int.Parse(ab[1]) : a;
            for (int f = a; f <= b; f++) set.Add(f);
        }
        return set.Contains;
    }
}
